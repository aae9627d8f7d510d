using System.IO;
using System.Reflection;

namespace Draveria.Desktop.Services;

/// <summary>
/// Loads the embedded web bridge script (<see cref="Load"/>) and the embedded page readiness relay
/// (<see cref="LoadSurface"/>) once per process.
/// </summary>
internal static class BridgeScript
{
    private const string ResourceName = "Draveria.Desktop.Web.bridge.js";
    /// <summary>
    /// Each script is read once and then served from these fields.
    /// </summary>
    private static string? _cached;
    private static string? _surfaceCached;

    /// <summary>
    /// The page readiness relay (<c>surface-ready.js</c>); its <c>surfaceReady</c> message is
    /// handled by <see cref="DesktopBridge"/>.
    /// </summary>
    public static string LoadSurface() => _surfaceCached ??= ReadTemplate("Draveria.Desktop.Web.surface-ready.js");

    /// <summary>
    /// The bridge script (<c>bridge.js</c>).
    /// </summary>
    public static string Load() => _cached ??= ReadTemplate();

    private static string ReadTemplate(string resourceName = ResourceName)
    {
        // A missing resource throws rather than yielding an empty script.
        using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException($"Embedded resource '{resourceName}' not found.");
        using var r = new StreamReader(s);
        return r.ReadToEnd();
    }
}
