/*
 * Declares the practice-call audio contract: mic frames pushed to a PracticeMicFrame callback,
 * PCM16 playback with pending duration, an echo-cancellation flag, a failure event, plus related
 * enums.
 */
namespace ObsaTia.Core.Coach;

public interface IPracticeAudio : System.IDisposable
{
    void Start(PracticeMicFrame onMicFrame);

    void Play(System.ReadOnlySpan<byte> pcm16);

    void StopPlayback();

    System.TimeSpan Pending { get; }

    bool EchoCancellation { get; }

    event System.Action<string>? Failed;
}

public delegate void PracticeMicFrame(System.ReadOnlySpan<byte> pcm16);

public enum PracticeEndReason { HangUp, Timeout, Server, Error }

public enum PracticeRole { Operator, Customer }
