using ObsaTia.Core.Coach;

namespace ObsaTia.Core.Telephony.Audio;

/// <summary>
/// The names the operator sees and the settings keep for sound devices. Windows re-numbers devices,
/// so a choice is kept by name; two devices of the same name are told apart as "Name #2", "Name #3".
/// </summary>
internal static class DeviceNames
{
    /// <summary>A label for each name, index-aligned: the first of a name keeps it, the n-th gets " #n".</summary>
    public static IReadOnlyList<string> Label(List<string> deviceNames)
    {
        var seen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        return deviceNames.Select(n =>
        {
            var count = seen[n] = seen.GetValueOrDefault(n) + 1;
            return count == 1 ? n : $"{n} #{count}";
        }).ToList();
    }

    /// <summary>The position of <paramref name="wanted"/> among the labels, or -1 (none wanted, or not there).</summary>
    public static int Resolve(IReadOnlyList<string> labels, string? wanted) => DeviceMatch.Find(labels, wanted ?? "");
}
