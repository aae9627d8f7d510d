using System.Text.Json;
using Draveria.Desktop.Configuration;

namespace Draveria.Desktop.Services;

/// <summary>Small user preferences kept across launches in DataRoot/prefs.json.</summary>
internal sealed class Prefs
{
    private static readonly object Gate = new();
    private static string FilePath => Path.Combine(AppConfig.DataRoot, "prefs.json");

    public double Zoom { get; set; } = 1.0;

    /// <summary>A missing or unreadable file gives the defaults.</summary>
    public static Prefs Load()
    {
        lock (Gate)
        {
            try
            {
                if (File.Exists(FilePath))
                    return JsonSerializer.Deserialize<Prefs>(File.ReadAllText(FilePath)) ?? new Prefs();
            }
            catch (Exception ex) { AppLog.Error("Prefs.Load", ex); }
            return new Prefs();
        }
    }

    public static void SaveZoom(double zoom)
    {
        lock (Gate)
        {
            try
            {
                // Load takes Gate again on the same thread, which a Monitor lock allows. Reloading
                // keeps any other stored preferences as they are in the file.
                var prefs = Load();
                prefs.Zoom = zoom;
                Directory.CreateDirectory(AppConfig.DataRoot);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(prefs));
            }
            catch (Exception ex) { AppLog.Error("Prefs.SaveZoom", ex); }
        }
    }
}
