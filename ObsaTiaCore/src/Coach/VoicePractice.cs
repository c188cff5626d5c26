/*
 * Provides two implementations of the practice session's I/O. One is an in-memory audio object: it
 * records each played PCM buffer, tracks how much playback is queued, and forwards frames pushed
 * through Mic to the callback that Start registered. The other is a ClientWebSocket transport that
 * sends and receives whole UTF-8 text messages. The audio object guards its state with one lock,
 * and after Dispose it ignores Play and stops forwarding mic frames.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;

namespace ObsaTia.Core.Coach;

public sealed class FakePracticeAudio : IPracticeAudio, IDisposable
{
    /// <summary>
    /// Every member that touches the played list, the callback or the byte count takes this one
    /// lock.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<byte[]> _played = new();
    private PracticeMicFrame? _mic;
    private int _queuedBytes;
    public bool EchoCancellation { get; set; } = true;
    public bool Started { get; private set; }
    public bool Disposed { get; private set; }
    public int StopPlaybackCount { get; private set; }
    public IReadOnlyList<byte[]> Played { get { lock (_gate) return _played.ToArray(); } }
    /// <summary>
    /// Converts queued bytes to time at 32000 bytes per second, so 64000 queued bytes reports two
    /// seconds. StopPlayback, Drain and Dispose reset the count to zero.
    /// </summary>
    public TimeSpan Pending { get { lock (_gate) return TimeSpan.FromSeconds(_queuedBytes / 32000.0); } }
    public Exception? StartError { get; set; }
    public event Action<string>? Failed;

    public void Start(PracticeMicFrame onMicFrame)
    {
        // Throws before taking the lock, so a failed start leaves Started false and registers no
        // callback.
        if (StartError is not null) throw StartError;
        lock (_gate) { _mic = onMicFrame; Started = true; }
    }

    public void Play(ReadOnlySpan<byte> pcm16)
    {
        lock (_gate)
        {
            if (Disposed) return;
            _played.Add(pcm16.ToArray());
            _queuedBytes += pcm16.Length;
        }
    }

    public void StopPlayback() { lock (_gate) { StopPlaybackCount++; _queuedBytes = 0; } }
    public void Drain() { lock (_gate) _queuedBytes = 0; }

    public void Mic(ReadOnlySpan<byte> pcm16)
    {
        // Reads the callback under the lock but invokes it after the lock is released, so caller
        // code never runs while the gate is held.
        PracticeMicFrame? mic; lock (_gate) mic = Disposed ? null : _mic;
        mic?.Invoke(pcm16);
    }

    public void Fail(string why) => Failed?.Invoke(why);
    public void Dispose() { lock (_gate) { Disposed = true; _mic = null; _queuedBytes = 0; } }
}

public sealed class WebSocketPracticeSocket : IPracticeSocket, IDisposable
{
    private readonly ClientWebSocket _ws = new();
    private readonly System.IO.MemoryStream _message = new();
    public WebSocketPracticeSocket() => _ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
    public int? CloseStatus { get; private set; }
    public string? CloseDescription { get; private set; }
    public Task ConnectAsync(Uri uri, CancellationToken ct) => _ws.ConnectAsync(uri, ct);

    public Task SendAsync(string text, CancellationToken ct)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(text);
        return _ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct);
    }

    public async Task<string?> ReceiveAsync(CancellationToken ct)
    {
        // Frames of up to 16 KB are read into a pooled buffer and appended to _message. _message
        // is cleared first, so each call returns only the current message's text.
        byte[] buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(16 * 1024);
        try
        {
            _message.SetLength(0);
            WebSocketReceiveResult r;
            do
            {
                r = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
                if (r.MessageType == WebSocketMessageType.Close)
                {
                    // A close frame ends the read with null. A close without a status code is
                    // recorded as 1005.
                    CloseStatus = (int?)r.CloseStatus ?? 1005;
                    CloseDescription = r.CloseStatusDescription;
                    return null;
                }
                _message.Write(buffer, 0, r.Count);
            } while (!r.EndOfMessage);
            // GetBuffer avoids a copy but may be longer than the data, so only Length bytes are
            // decoded.
            return System.Text.Encoding.UTF8.GetString(_message.GetBuffer(), 0, (int)_message.Length);
        }
        finally { System.Buffers.ArrayPool<byte>.Shared.Return(buffer); }
    }

    public async Task CloseAsync(CancellationToken ct)
    {
        try
        {
            // Only sends a close from Open or CloseReceived, and swallows any exception so
            // shutdown continues.
            if (_ws.State is WebSocketState.Open or WebSocketState.CloseReceived)
                await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", ct).ConfigureAwait(false);
        }
        catch { }
    }

    public void Dispose()
    {
        try { _ws.Abort(); } catch { }
        _ws.Dispose();
    }
}
