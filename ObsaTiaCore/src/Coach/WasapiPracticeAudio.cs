using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace ObsaTia.Core.Coach;

/// <summary>
/// The headset for a practice call on Windows, through WASAPI: the customer's voice plays on the
/// chosen speaker, and the microphone comes through the Voice Capture DSP with echo cancellation,
/// or, where that cannot be had, straight from the device without it. Devices are picked by their
/// saved names; an unknown or empty name takes the default communications device.
/// </summary>
public sealed class WasapiPracticeAudio : IPracticeAudio
{
    private readonly string? _microphone;
    private readonly string? _speaker;
    private readonly bool _echoCancellation;
    private readonly MMDeviceEnumerator _devices = new();
    private readonly BufferedWaveProvider _queue = new(new WaveFormat(PracticeCall.SampleRate, 16, 1))
    {
        BufferDuration = TimeSpan.FromMinutes(2), DiscardOnBufferOverflow = true,
    };
    private WasapiOut? _out;
    private WasapiCapture? _capture;
    private VoiceCaptureDsp? _dsp;
    private Thread? _pump;
    private volatile bool _stopping;

    public WasapiPracticeAudio(string? microphone, string? speaker, bool echoCancellation)
    {
        _microphone = microphone;
        _speaker = speaker;
        _echoCancellation = echoCancellation;
    }

    public bool EchoCancellation => _dsp != null;

    public TimeSpan Pending => _queue.BufferedDuration;

    public event Action<string>? Failed;

    public void Start(PracticeMicFrame onMicFrame)
    {
        var (speakerIndex, speaker) = Find(DataFlow.Render, _speaker);
        var (micIndex, mic) = Find(DataFlow.Capture, _microphone);

        _out = new WasapiOut(speaker, AudioClientShareMode.Shared, true, 60);
        _out.PlaybackStopped += (_, e) => { if (e.Exception != null) Fail(e.Exception); };
        _out.Init(_queue);
        _out.Play();

        if (_echoCancellation)
        {
            // The DSP captures the microphone itself and hears the speaker as its echo reference.
            try { _dsp = new VoiceCaptureDsp(micIndex, speakerIndex, PracticeCall.SampleRate); }
            catch (Exception ex) { Infra.Log.Warn("practice: no echo cancellation: " + ex.Message); }
        }
        if (_dsp != null)
        {
            var dsp = _dsp;
            _pump = new Thread(() =>
            {
                try
                {
                    while (!_stopping)
                    {
                        dsp.Pump(onMicFrame);
                        Thread.Sleep(10);
                    }
                }
                catch (Exception ex) { Fail(ex); }
            }) { IsBackground = true, Name = "practice mic" };
            _pump.Start();
            return;
        }

        // Without the DSP the device's mix format is folded to mono and brought to 16 kHz here.
        _capture = new WasapiCapture(mic, true);
        var f = _capture.WaveFormat;
        var isFloat = f.Encoding == WaveFormatEncoding.IeeeFloat || (f as WaveFormatExtensible)?.SubFormat == NAudio.Dmo.AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT;
        var resampler = new LinearResampler(f.SampleRate, PracticeCall.SampleRate);
        _capture.DataAvailable += (_, e) =>
        {
            var mono = PracticePcm.ToMono(e.Buffer.AsSpan(0, e.BytesRecorded), f.Channels, f.BitsPerSample / 8, isFloat);
            onMicFrame(PracticePcm.ToBytes(resampler.Process(mono)));
        };
        _capture.RecordingStopped += (_, e) => { if (e.Exception != null) Fail(e.Exception); };
        _capture.StartRecording();
    }

    public void Play(ReadOnlySpan<byte> pcm16)
    {
        var bytes = pcm16.ToArray();
        _queue.AddSamples(bytes, 0, bytes.Length);
    }

    public void StopPlayback() => _queue.ClearBuffer();

    public void Dispose()
    {
        _stopping = true;
        _pump?.Join(1000);
        try { _capture?.StopRecording(); } catch { }
        _capture?.Dispose();
        _dsp?.Dispose();
        try { _out?.Stop(); } catch { }
        _out?.Dispose();
        _devices.Dispose();
    }

    /// <summary>
    /// The active device with the saved name, with its place in the list (the index the DSP takes),
    /// or the default communications device and -1.
    /// </summary>
    private (int Index, MMDevice Device) Find(DataFlow flow, string? name)
    {
        var all = _devices.EnumerateAudioEndPoints(flow, DeviceState.Active).ToList();
        var i = DeviceMatch.Find(all.Select(d => d.FriendlyName).ToList(), name ?? "");
        return i >= 0 ? (i, all[i]) : (-1, _devices.GetDefaultAudioEndpoint(flow, Role.Communications));
    }

    private void Fail(Exception ex)
    {
        if (!_stopping) Failed?.Invoke(ex.Message);
    }
}
