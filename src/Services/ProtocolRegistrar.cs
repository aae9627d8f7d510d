using Microsoft.Win32;

namespace Draveria.Desktop.Services;

/// <summary>Registers the per-user draveria:// protocol so the shell hands its links to this executable.</summary>
internal static class ProtocolRegistrar
{
    private const string KeyPath = @"Software\Classes\draveria";

    public static void EnsureRegistered()
    {
        var executable = Environment.ProcessPath;
        // Without an executable path no command can be written, so nothing is registered.
        if (string.IsNullOrEmpty(executable)) return;
        using var key = Registry.CurrentUser.CreateSubKey(KeyPath);
        key.SetValue("", "URL:Draveria Protocol");
        // The empty "URL Protocol" value marks the key as a URL scheme handler for the shell.
        key.SetValue("URL Protocol", "");
        using var command = key.CreateSubKey(@"shell\open\command");
        // %1 becomes the link. The quotes keep a path or link with spaces as one argument.
        command.SetValue("", $"\"{executable}\" \"%1\"");
    }

    public static void Unregister()
    {
        try { Registry.CurrentUser.DeleteSubKeyTree(KeyPath, throwOnMissingSubKey: false); }
        catch (Exception ex) { AppLog.Error("Protocol unregistration", ex); }
    }
}
