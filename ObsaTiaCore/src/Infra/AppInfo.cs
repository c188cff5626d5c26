using System.Reflection;

namespace ObsaTia.Core.Infra;

/// <summary>
/// Version and User-Agent, fixed once per process from the assembly version.
/// </summary>
public static class AppInfo
{
    // MAJOR.MINOR.MAX(PATCH,0) — an unset patch ("1.0") is build -1, which must not reach a
    // version string that goes into HTTP headers, file names and log tags as-is.
    static string Format(Version? v) =>
        v is null ? "0.0.0" : $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}";

    /// <summary>
    /// Read once at type load; e.g. assembly 1.2 gives "1.2.0".
    /// </summary>
    public static readonly string Version = Format(typeof(AppInfo).Assembly.GetName().Version);

    // User-Agent identifies the client and its version.
    public static string UserAgent => $"ObsaTia/{Version} (Windows)";
}
