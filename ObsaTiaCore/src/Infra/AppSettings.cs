using System.Text.Json;
using System.Text.Json.Serialization;
using ObsaTia.Core.Logic;

namespace ObsaTia.Core.Infra;

/// <summary>
/// Local per-user settings, JSON with enums written as names so the file survives enum reordering.
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// Defaults to the enum's first member when absent from the file.
    /// </summary>
    public Appearance Appearance { get; set; }
    public string Lang { get; set; } = "uz";
    public int WrapUpSeconds { get; set; } = WrapUpText.AutoReturnSeconds;
    public bool KeepRunningInTray { get; set; } = true;
    public bool StartWithWindows { get; set; } = true;
    public bool DialpadOpen { get; set; }
    public HotkeySettings Hotkeys { get; set; } = new();
    public bool RingAllOutputs { get; set; } = true;
    public bool Toasts { get; set; } = true;

    /// Audio devices this operator chose by NAME. Kept by name because Windows re-numbers
    /// devices across reboots, unplugs and driver updates — a stored index would select the
    /// wrong thing, or a device that is not there at all.
    public string? Microphone { get; set; }
    public string? Speaker { get; set; }

    /// A shift that was open when the operator closed the app is still the same shift — the
    /// clock is not reset by a restart. START is stored; seconds are recounted from it.
    public DateTimeOffset? ShiftStart { get; set; }

    /// <summary>
    /// Null in a file without it, which gives the default placement.
    /// </summary>
    public WindowPlace? Window { get; set; }

    /// True for THIS launch only: never read from the JSON, and while set, Save writes nothing.
    [JsonIgnore]
    public bool Transient { get; set; }

    static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public static AppSettings Load(string? path = null)
    {
        path ??= AppPaths.SettingsFile;
        try
        {
            // A file holding "null" deserialises to null and falls back to defaults; missing
            // properties keep their initialisers.
            if (File.Exists(path)) return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), Json) ?? new();
        }
        catch (Exception ex) { Log.Warn("settings: unreadable, using defaults: " + ex.Message); }
        return new();
    }

    public void Save(string? path = null)
    {
        // Transient is JsonIgnore, so a loaded instance always starts false.
        if (Transient) return;
        path ??= AppPaths.SettingsFile;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Written to a temp file and then moved over the target, so a crash mid-write leaves
            // the old settings readable.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception ex) { Log.Warn("settings: could not save: " + ex.Message); }
    }
}
