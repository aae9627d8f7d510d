namespace Draveria.Desktop.Configuration;

/// <summary>
/// Process-wide settings: where data lives, which origin the workspace is served from and where
/// updates come from. Read once; a debug build may point the origin and feed elsewhere.
/// </summary>
internal static class AppConfig
{
#if DEBUG
    public static readonly bool IsDebug = true;
#else
    public static readonly bool IsDebug = false;
#endif

    public static readonly string DataRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Draveria");

    public static readonly string LogFolder = Path.Combine(DataRoot, "logs");

    /// <summary>
    /// The informational version, read from the file's version resource: reading the assembly's
    /// attributes would load every attribute type, the WPF theme attribute among them.
    /// </summary>
    public static readonly string Version = ReadVersion();

    public static readonly string BaseUrl = DesktopEndpointPolicy.ResolveOrigin(
        Environment.GetEnvironmentVariable("DRAVERIA_BASE_URL"), IsDebug);

    public static readonly Uri BaseUri = new(BaseUrl);

    public static readonly Uri StartUri = new(BaseUri, "/app");

    public static readonly string? UpdateFeed = DesktopEndpointPolicy.ResolveUpdateFeed(
        DesktopEndpointPolicy.ProductionOrigin + "/desktop/releases",
        Environment.GetEnvironmentVariable("DRAVERIA_UPDATE_FEED"), IsDebug);

    private static string ReadVersion()
    {
        var location = typeof(AppConfig).Assembly.Location;
        return string.IsNullOrEmpty(location) ? "0.0.0"
            : System.Diagnostics.FileVersionInfo.GetVersionInfo(location).ProductVersion ?? "0.0.0";
    }
}
