namespace ObsaTia.Core.Infra;

/// <summary>
/// Every path is built from DataRoot, so moving it moves the token, settings and logs together.
/// </summary>
public static class AppPaths
{
    /// Where every file the APP writes lives — login, settings, logs. LocalApplicationData on
    /// purpose and NOT Roaming: the token and the app authorisation are machine secrets
    /// bound to this machine, and must not be sync-copied into a roaming profile.
    public static readonly string DataRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Product.DataCompany, Product.DataFolder);

    public static string LogDir => Path.Combine(DataRoot, "logs");
    public static string TokenFile => Path.Combine(DataRoot, "login.bin");
    public static string ConfigCacheFile => Path.Combine(DataRoot, "config.bin");
    public static string SettingsFile => Path.Combine(DataRoot, "settings.json");

    /// Folder of the RUNNING binary.
    public static string AppDir => AppContext.BaseDirectory.TrimEnd('\\', '/');
    /// <summary>
    /// ProcessPath can be null in some hosts; then the exe is assumed next to the base directory.
    /// </summary>
    public static string ExePath => Environment.ProcessPath ?? Path.Combine(AppDir, Product.ExeName);

    /// <summary>
    /// Settable so the API host can be changed at startup; the default is only a fallback.
    /// </summary>
    public static string ApiBase { get; set; } = "https://app.dialdesk.example";

    /// <summary>
    /// CreateDirectory does nothing for folders that exist, so this can run on every start.
    /// </summary>
    public static void EnsureDataDirs()
    {
        Directory.CreateDirectory(DataRoot);
        Directory.CreateDirectory(LogDir);
    }
}
