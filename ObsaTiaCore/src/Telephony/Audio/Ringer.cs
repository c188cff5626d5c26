using System.Runtime.InteropServices;
using ObsaTia.Core.Infra;

namespace ObsaTia.Core.Telephony.Audio;

/// <summary>
/// The phone's own sounds, played through Windows waveOut (winmm) beside the call's audio: the ring,
/// on the default output or on every output (<see cref="RingAllDevices"/>); the call-waiting beep on
/// the device playing the call; one attention beep. Where Windows audio is absent it stays quiet.
/// Asking again for what already plays changes nothing, so the ring follows every engine change.
/// </summary>
internal sealed class Ringer : IDisposable
{
    private const int Rate = 8000, WaveMapper = -1, BeginLoop = 4, EndLoop = 8;

    // 400+450 Hz double ring every 3 s; a 440 Hz beep every 5 s while a call waits; one 880 Hz beep.
    private static readonly short[] RingTone = Tone((0.4, 400, 450), (0.2, 0, 0), (0.4, 400, 450), (2.0, 0, 0));
    private static readonly short[] WaitingTone = Tone((0.3, 440, 440), (4.7, 0, 0));
    private static readonly short[] Beep = Tone((0.25, 880, 880));

    private readonly object _gate = new();
    private readonly List<(IntPtr Wave, IntPtr Header, IntPtr Data)> _open = [];
    /// <summary>What loops now ("ring", or the waiting beep and its device); null when nothing loops.</summary>
    private string? _looping;

    /// <summary>Ring on every output device, not only the default one.</summary>
    public bool RingAllDevices { get; set; }

    public void Ring() => Loop("ring", RingTone, null);

    /// <summary>The waiting-call beep on <paramref name="playbackDevice"/> (a pjsip device label; null: the default output).</summary>
    public void CallWaiting(string? playbackDevice) => Loop("waiting " + playbackDevice, WaitingTone, playbackDevice ?? "");

    /// <summary>One attention beep where the phone rings; nothing while something already plays.</summary>
    public void Alert()
    {
        lock (_gate)
        {
            if (_looping is not null) return;
            Close();
            Play(Beep, null, loops: 1);
        }
    }

    public void Stop()
    {
        lock (_gate)
            if (_looping is not null) Close();
    }

    public void Dispose()
    {
        lock (_gate) Close();
    }

    /// <param name="device">The label of the one device to play on (blank: the default output), or null for where the phone rings.</param>
    private void Loop(string what, short[] tone, string? device)
    {
        lock (_gate)
        {
            if (_looping == what) return;
            Close();
            _looping = what;
            Play(tone, device, loops: int.MaxValue);
        }
    }

    private void Play(short[] tone, string? device, int loops)
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            var count = waveOutGetNumDevs();
            int[] devices = device is not null ? [DeviceOf(device, count)]
                        : RingAllDevices && count > 0 ? Enumerable.Range(0, count).ToArray() : [WaveMapper];
            var format = new WaveFormat { Tag = 1, Channels = 1, Rate = Rate, BytesPerSec = Rate * 2, BlockAlign = 2, Bits = 16 };
            var size = Marshal.SizeOf<WaveHeader>();
            foreach (var d in devices)
            {
                if (waveOutOpen(out var wave, d, ref format, IntPtr.Zero, IntPtr.Zero, 0) != 0) continue;
                var data = Marshal.AllocHGlobal(tone.Length * 2);
                Marshal.Copy(tone, 0, data, tone.Length);
                var header = Marshal.AllocHGlobal(size);
                Marshal.StructureToPtr(new WaveHeader { Data = data, Length = tone.Length * 2, Flags = loops > 1 ? BeginLoop | EndLoop : 0, Loops = loops }, header, false);
                _open.Add((wave, header, data));
                if (waveOutPrepareHeader(wave, header, size) == 0) waveOutWrite(wave, header, size);
            }
        }
        catch (Exception ex) { Log.Warn("ringer: " + ex.Message); }
    }

    /// <summary>The waveOut device of a pjsip playback label: the same names, labelled the same way.</summary>
    private static int DeviceOf(string label, int count)
    {
        var names = new List<string>();
        for (var i = 0; i < count; i++)
        {
            var caps = new WaveOutCaps();
            names.Add(waveOutGetDevCapsW(i, ref caps, Marshal.SizeOf<WaveOutCaps>()) == 0 ? caps.Name : "");
        }
        var at = DeviceNames.Resolve(DeviceNames.Label(names), label);
        return at < 0 ? WaveMapper : at;
    }

    private void Close()
    {
        _looping = null;
        if (_open.Count == 0) return;
        var size = Marshal.SizeOf<WaveHeader>();
        foreach (var (wave, header, data) in _open)
        {
            try
            {
                waveOutReset(wave);
                waveOutUnprepareHeader(wave, header, size);
                waveOutClose(wave);
            }
            catch (Exception ex) { Log.Warn("ringer: " + ex.Message); }
            Marshal.FreeHGlobal(header);
            Marshal.FreeHGlobal(data);
        }
        _open.Clear();
    }

    /// <summary>16-bit PCM at 8 kHz: each part is a length in seconds and two frequencies (0: silence).</summary>
    private static short[] Tone(params (double Sec, double Hz1, double Hz2)[] parts)
    {
        var pcm = new List<short>();
        foreach (var (sec, hz1, hz2) in parts)
            for (var i = 0; i < (int)(sec * Rate); i++)
            {
                var t = (double)i / Rate;
                pcm.Add(hz1 == 0 ? (short)0 : (short)(4000 * (Math.Sin(2 * Math.PI * hz1 * t) + Math.Sin(2 * Math.PI * hz2 * t))));
            }
        return pcm.ToArray();
    }

    // ---- winmm (mmeapi.h) ----

    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    private struct WaveFormat { public short Tag, Channels; public int Rate, BytesPerSec; public short BlockAlign, Bits, Size; }

    [StructLayout(LayoutKind.Sequential)]
    private struct WaveHeader { public IntPtr Data; public int Length, Recorded; public IntPtr User; public int Flags, Loops; public IntPtr Next, Reserved; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WaveOutCaps
    {
        public short Mid, Pid; public int DriverVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Name;
        public int Formats; public short Channels, Reserved; public int Support;
    }

    [DllImport("winmm.dll")] private static extern int waveOutGetNumDevs();
    [DllImport("winmm.dll", CharSet = CharSet.Unicode)] private static extern int waveOutGetDevCapsW(IntPtr device, ref WaveOutCaps caps, int size);
    [DllImport("winmm.dll")] private static extern int waveOutOpen(out IntPtr wave, int device, ref WaveFormat format, IntPtr callback, IntPtr instance, int flags);
    [DllImport("winmm.dll")] private static extern int waveOutPrepareHeader(IntPtr wave, IntPtr header, int size);
    [DllImport("winmm.dll")] private static extern int waveOutWrite(IntPtr wave, IntPtr header, int size);
    [DllImport("winmm.dll")] private static extern int waveOutReset(IntPtr wave);
    [DllImport("winmm.dll")] private static extern int waveOutUnprepareHeader(IntPtr wave, IntPtr header, int size);
    [DllImport("winmm.dll")] private static extern int waveOutClose(IntPtr wave);
}
