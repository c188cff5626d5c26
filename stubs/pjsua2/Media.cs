// Stand-in for the media side of PJSIP's pjsua2 C# binding and for the sound device: the device
// manager, the conference bridge ports (AudioMedia) and the tone generator. This machine has no
// sound card, so the device list is empty and the device is silent; startTransmit/stopTransmit link
// ports in the bridge, which FarEnd reads (whether the operator's microphone reaches a call).
// The native exports SipEngine opens a real device with (PjNative.absgo_snd_set/_is_active) are not
// stood in for: with no device listed the engine stays on the null sound device and never calls them.
namespace pjsua2;

public sealed class AudDevManager
{
    private readonly AudioMedia _device = new(0);

    public AudioMedia getCaptureDevMedia() => _device;

    public AudioMedia getPlaybackDevMedia() => _device;

    public void setEcOptions(uint tail_msec, uint options) => Library.Log(4, $"echo canceller tail={tail_msec} options={options}");

    public void setNullDev() => Library.Log(3, "sound device: null device");

    public void setNoDev() => Library.Log(3, "sound device: none");

    public void refreshDevs() { }

    public AudioDevInfoVector2 enumDev2() => new();
}

public sealed class AudioDevInfo
{
    public string name { get; set; } = "";
    public uint inputCount { get; set; }
    public uint outputCount { get; set; }
}

/// <summary>A port of the conference bridge. Slot 0 is the sound device.</summary>
public class AudioMedia : IDisposable
{
    internal int Slot;

    internal AudioMedia(int slot) => Slot = slot;

    public void startTransmit(AudioMedia sink)
    {
        lock (Library.Gate)
        {
            if (Slot < 0 || sink.Slot < 0) throw new InvalidOperationException("the port is not in the bridge");
            Library.Links.Add((Slot, sink.Slot));
        }
    }

    public void stopTransmit(AudioMedia sink)
    {
        lock (Library.Gate) Library.Links.Remove((Slot, sink.Slot));
    }

    /// <summary>The level heard from this port: the sound device here is silent.</summary>
    public uint getRxLevel() => 0;

    public virtual void Dispose() { }
}

public sealed class ToneGenerator : AudioMedia
{
    public ToneGenerator() : base(-1) { }

    public void createToneGenerator(uint clock_rate = 16000, uint channel_count = 1)
    {
        lock (Library.Gate) Slot = Library.NewSlot();
    }

    public override void Dispose()
    {
        lock (Library.Gate) Library.Links.RemoveWhere(l => l.Source == Slot || l.Sink == Slot);
    }
}
