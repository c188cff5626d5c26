using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using ObsaTia.Core.Infra;

namespace ObsaTia.Core.Coach;

/// <summary>
/// One practice conversation with an ElevenLabs agent. It keeps ElevenLabs' interruption
/// semantics: when the operator speaks over the customer, playback stops and customer audio
/// from before the interruption is dropped.
/// </summary>
public sealed class PracticeCall : IDisposable
{
    public const int SampleRate = 16000;
    internal const int ChunkBytes = 3200; // 100 ms of 16 kHz mono PCM16.

    internal TimeSpan Tick { get; set; } = TimeSpan.FromMilliseconds(100);
    internal TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(15);
    internal TimeSpan MetadataTimeout { get; set; } = TimeSpan.FromSeconds(15);
    internal TimeSpan SilenceTimeout { get; set; } = TimeSpan.FromSeconds(45);
    internal TimeSpan SpeakingHold { get; set; } = TimeSpan.FromMilliseconds(250);
    internal TimeSpan LastWords { get; set; } = TimeSpan.FromSeconds(8);

    private const int LevelSamples = 800; // 50 ms at 16 kHz.

    private readonly PracticeStartInfo _info;
    private readonly IPracticeAudio _audio;
    private readonly IPracticeSocket _socket;
    private readonly Uri _uri;

    private readonly object _gate = new();
    private readonly object _micGate = new();
    private readonly CancellationTokenSource _life = new();
    private readonly CancellationTokenSource _receive = new();
    private readonly Channel<string> _outbox = Channel.CreateUnbounded<string>(
        new UnboundedChannelOptions { SingleReader = true });
    private readonly Channel<Action> _events = Channel.CreateUnbounded<Action>(
        new UnboundedChannelOptions { SingleReader = true });
    private readonly TaskCompletionSource<PracticeEnded> _completion =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly byte[] _chunk = new byte[ChunkBytes];

    private bool _started;
    private bool _ending;
    private bool _socketOpen;
    private bool _conversing;
    private bool _aiSpeaking;
    private bool _muted;
    private string? _conversationId;
    private int _lastInterruptId = -1;
    private long _openedAt;
    private long _conversingAt;
    private long _lastAudioAt;
    private long _lastHeardAt;
    private int _chunkFill;
    private double _levelSum;
    private double _level;
    private int _levelCount;
    private CancellationTokenRegistration _callerCancel;

    private AgentAudioDecoder _decoder = new(AgentAudioFormat.Pcm16k);
    private MicEncoder _encoder = new(AgentAudioFormat.Pcm16k);

    private Task _sendLoop = Task.CompletedTask;
    private Task _receiveLoop = Task.CompletedTask;

    public PracticeCall(PracticeStartInfo info, IPracticeAudio audio, IPracticeSocket? socket = null)
    {
        _info = info ?? throw new ArgumentNullException(nameof(info));
        _audio = audio ?? throw new ArgumentNullException(nameof(audio));

        if (!Uri.TryCreate(info.SignedUrl, UriKind.Absolute, out Uri? parsed)
            || (parsed.Scheme != "wss" && parsed.Scheme != "ws"))
        {
            throw new ArgumentException("signedUrl is not a WebSocket address", nameof(info));
        }

        _uri = parsed;
        _socket = socket ?? new WebSocketPracticeSocket();
        // A zero or negative limit falls back to 300 seconds.
        MaxSeconds = info.MaxSeconds > 0 ? info.MaxSeconds : 300;

        // The event pump starts in the constructor so events posted during StartAsync are
        // delivered in order.
        _ = Task.Run(PumpEventsAsync);
    }

    public int MaxSeconds { get; }

    /// <summary>
    /// Raised when the conversation opens, on a background thread.
    /// </summary>
    public event Action<string>? Connected;

    /// <summary>
    /// Raised with each line of text as it comes, on a background thread.
    /// </summary>
    public event Action<PracticeLine>? Transcript;

    /// <summary>
    /// Raised when the customer starts and stops speaking, on a background thread.
    /// </summary>
    public event Action<bool>? AiSpeaking;

    /// <summary>
    /// Raised about twenty times a second with the latest microphone level, 0 to 1.
    /// </summary>
    public event Action<float>? Level;

    /// <summary>
    /// Raised once when the call ends, on a background thread.
    /// </summary>
    public event Action<PracticeEnded>? Ended;

    public Task<PracticeEnded> Completion => _completion.Task;

    /// <summary>
    /// ElevenLabs' conversation id, or null before the conversation opens.
    /// </summary>
    public string? ConversationId
    {
        get { lock (_gate) return _conversationId; }
    }

    public bool IsLive { get { lock (_gate) return _conversing && !_ending; } }

    public TimeSpan Elapsed
    {
        get { lock (_gate) return _conversing ? Stopwatch.GetElapsedTime(_conversingAt) : TimeSpan.Zero; }
    }

    public bool EchoCancellation => _audio.EchoCancellation;

    public bool Muted
    {
        get { lock (_gate) return _muted; }
        set { lock (_gate) _muted = value; }
    }

    /// <summary>
    /// Opens the microphone and then the conversation. Returns false when the call ended without
    /// opening: either the microphone, the network, or the connect failed, or the caller hung up
    /// while it was connecting.
    /// </summary>
    public async Task<bool> StartAsync(CancellationToken ct = default)
    {
        lock (_gate)
        {
            if (_started) throw new InvalidOperationException("A practice call starts once.");
            _started = true;
            // Finish may already have run from Dispose or HangUp before StartAsync; then nothing
            // is opened.
            if (_ending) return false; // A hang-up raced ahead of this call.
        }

        // The registration may fire at once if ct is already cancelled, ending the call before the
        // microphone opens.
        CancellationTokenRegistration caller = ct.Register(HangUp);
        lock (_gate) _callerCancel = caller;

        Log.Info("practice: starting");
        try
        {
            // The microphone callback is attached before the socket opens, but OnMic ignores audio
            // until metadata marks the call as conversing.
            await Task.Run(() => _audio.Start(OnMic), _life.Token).ConfigureAwait(false);
            // Failed is hooked only after Start returns, so a failure raised during Start is not
            // reported here.
            _audio.Failed += OnAudioFailed;
        }
        catch (Exception ex)
        {
            if (!IsEnding()) Finish(PracticeEndReason.Error, "audio: " + ex.Message);
            return false;
        }

        if (IsEnding()) return false;

        try
        {
            using var connect = CancellationTokenSource.CreateLinkedTokenSource(_life.Token);
            connect.CancelAfter(ConnectTimeout);
            await _socket.ConnectAsync(_uri, connect.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            if (!IsEnding())
            {
                Finish(PracticeEndReason.Error, ex is OperationCanceledException
                    ? "connect: timed out"
                    : "connect: " + ex.Message);
            }
            return false;
        }

        lock (_gate)
        {
            // A hang-up during connect leaves the socket unmarked, so cleanup disposes it without
            // a close handshake.
            if (_ending) return false;
            _socketOpen = true;
            _openedAt = _lastHeardAt = Stopwatch.GetTimestamp();
        }

        // The init message is queued before the send loop starts, so it is always the first
        // message sent.
        _outbox.Writer.TryWrite(InitMessage(_info));

        _sendLoop = Task.Run(SendLoopAsync);
        _receiveLoop = Task.Run(ReceiveLoopAsync);
        _ = Task.Run(ClockAsync);

        // The loops may already have ended the call, for example on an immediate server close.
        return !IsEnding();
    }

    /// <summary>
    /// Ends the call cleanly: the line closes, the microphone stops, and Completion finishes.
    /// </summary>
    public void HangUp() => Finish(PracticeEndReason.HangUp, null);

    public void Dispose() => HangUp();

    // ---- Messages from the server ----

    private void Handle(string text)
    {
        JsonDocument doc;
        try { doc = JsonDocument.Parse(text); }
        catch (JsonException) { return; }

        using (doc)
        {
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return;

            switch (Str(root, "type"))
            {
                case "conversation_initiation_metadata":
                    OnMetadata(Obj(root, "conversation_initiation_metadata_event"));
                    break;
                case "audio":
                    OnAudio(Obj(root, "audio_event"));
                    break;
                case "agent_response":
                {
                    // Empty or blank replies are not reported, though an empty correction still
                    // is, so a corrected line can be cleared.
                    string? reply = Str(Obj(root, "agent_response_event"), "agent_response")?.Trim();
                    if (!string.IsNullOrEmpty(reply)) Say(PracticeRole.Customer, reply, correction: false);
                    break;
                }
                case "agent_response_correction":
                {
                    string? reply = Str(Obj(root, "agent_response_correction_event"), "corrected_agent_response");
                    if (reply != null) Say(PracticeRole.Customer, reply.Trim(), correction: true);
                    break;
                }
                case "user_transcript":
                {
                    string? said = Str(Obj(root, "user_transcription_event"), "user_transcript")?.Trim();
                    if (!string.IsNullOrEmpty(said)) Say(PracticeRole.Operator, said, correction: false);
                    break;
                }
                case "interruption":
                    OnInterruption(Int(Obj(root, "interruption_event"), "event_id"));
                    break;
                case "client_tool_call":
                    // We register no tools, so this should not arrive; answer rather than leave
                    // the agent waiting for a callback.
                    Send(Json(w =>
                    {
                        w.WriteString("type", "client_tool_result");
                        JsonElement call = Obj(root, "client_tool_call");
                        if (call.ValueKind == JsonValueKind.Object
                            && call.TryGetProperty("tool_call_id", out JsonElement id))
                        {
                            // The id is copied as raw JSON so a string or number id comes back in
                            // the same form.
                            id.WriteTo(w.Raw("tool_call_id"));
                        }
                        w.WriteString("result", "Not available here.");
                        w.WriteBoolean("is_error", true);
                    }));
                    break;
                case "ping":
                    Send(Json(w =>
                    {
                        w.WriteString("type", "pong");
                        JsonElement ping = Obj(root, "ping_event");
                        if (ping.ValueKind == JsonValueKind.Object && ping.TryGetProperty("event_id", out JsonElement id))
                            id.WriteTo(w.Raw("event_id"));
                    }));
                    break;
            }
        }
    }

    private void OnMetadata(JsonElement meta)
    {
        string id = Str(meta, "conversation_id") ?? "";
        AgentAudioFormat playout = AgentAudioFormat.Parse(Str(meta, "agent_output_audio_format"));
        AgentAudioFormat mic = AgentAudioFormat.Parse(Str(meta, "user_input_audio_format"));

        // The encoder is replaced under the mic lock and the partial chunk discarded, so no 100 ms
        // chunk mixes bytes encoded for two input formats. This runs before the _ending and
        // _conversing check, so a repeated metadata message still resets the encoder.
        lock (_micGate) { _encoder = new MicEncoder(mic); _chunkFill = 0; }

        lock (_gate)
        {
            // Only the first metadata message opens the conversation; a repeat keeps the first id,
            // decoder and start time, so Elapsed and the timeout are not restarted.
            if (_ending || _conversing) return;
            _conversationId = id;
            _decoder = new AgentAudioDecoder(playout);
            _conversing = true;
            _conversingAt = Stopwatch.GetTimestamp();
        }

        Log.Info($"practice: conversation {id} (out {playout.Rate}{(playout.Ulaw ? " ulaw" : "")}, in {mic.Rate})");
        Post(() => Connected?.Invoke(id));
    }

    private void OnAudio(JsonElement audio)
    {
        string? base64 = Str(audio, "audio_base_64");
        if (string.IsNullOrEmpty(base64)) return;

        int eventId = Int(audio, "event_id");
        byte[] plain;
        bool started;

        lock (_gate)
        {
            if (_ending) return;
            // The customer can have more audio already queued than the operator needed to cut
            // them off; playing that out would make the agent talk over the operator.
            if (eventId >= 0 && eventId <= _lastInterruptId) return;

            // The decoder is used under _gate because OnMetadata may swap it from the receive
            // thread.
            try { plain = _decoder.Decode(Convert.FromBase64String(base64)); }
            catch (FormatException) { return; } // One bad packet must not end the call.

            started = !_aiSpeaking;
            _aiSpeaking = true;
            _lastAudioAt = Stopwatch.GetTimestamp();
        }

        if (plain.Length > 0) _audio.Play(plain);
        if (started) Post(() => AiSpeaking?.Invoke(true));
    }

    private void OnInterruption(int eventId)
    {
        bool wasSpeaking;
        lock (_gate)
        {
            if (eventId > _lastInterruptId) _lastInterruptId = eventId;
            wasSpeaking = _aiSpeaking;
            _aiSpeaking = false;
        }

        // Playback is stopped even if the customer was not speaking, so audio still queued on the
        // device is cut.
        try { _audio.StopPlayback(); }
        catch (Exception ex) { Log.Warn("practice: stop playback: " + ex.Message); }

        if (wasSpeaking) Post(() => AiSpeaking?.Invoke(false));
    }

    private void Say(PracticeRole role, string text, bool correction)
    {
        // Time is seconds since the conversation opened, to one decimal; lines before opening read
        // 0.
        var line = new PracticeLine(role, text, Math.Round(Elapsed.TotalSeconds, 1), correction);
        Post(() => Transcript?.Invoke(line));
    }

    // ---- Everything that leaves the call ----

    /// <summary>
    /// Called on the microphone's thread with raw PCM. Turns it into fixed 100 ms chunks for
    /// ElevenLabs and reports the level, so neither the network nor the eye waits on the speaker.
    /// </summary>
    private void OnMic(ReadOnlySpan<byte> pcm)
    {
        bool muted;
        lock (_gate)
        {
            if (!_conversing || _ending) return;
            muted = _muted;
        }

        List<float>? levels = null;
        lock (_micGate)
        {
            // Silence fills the chunk instead of being dropped, or the timeline would compress.
            for (int i = 0; i + 1 < pcm.Length; i += 2)
            {
                if (muted)
                {
                    _chunk[_chunkFill] = 0;
                    _chunk[_chunkFill + 1] = 0;
                }
                else
                {
                    _chunk[_chunkFill] = pcm[i];
                    _chunk[_chunkFill + 1] = pcm[i + 1];
                    // Little-endian PCM16 to a float in [-1, 1); for example bytes 0x00,0x40 give
                    // 16384 / 32768 = 0.5.
                    double sample = (short)(pcm[i] | (pcm[i + 1] << 8)) / 32768.0;
                    _levelSum += sample * sample;
                }
                _chunkFill += 2;

                if (++_levelCount == LevelSamples)
                {
                    // Follow the voice closely enough to watch, never flickering.
                    double now = Math.Min(1.0, Math.Sqrt(_levelSum / LevelSamples) * 5.0);
                    // Rises jump straight to the new value; falls decay by 14% per 50 ms step, so
                    // a drop from 1 to 0 leaves about 0.86^20, or roughly 0.05, after one second.
                    _level = now > _level ? now : _level * 0.86 + now * 0.14;
                    (levels ??= []).Add((float)_level);
                    _levelSum = 0;
                    _levelCount = 0;
                }

                // ChunkBytes is even and _chunkFill only grows by 2, so it lands exactly on
                // ChunkBytes and never overruns _chunk.
                if (_chunkFill == ChunkBytes)
                {
                    // TryWrite on the unbounded outbox only fails once it is completed, so chunks
                    // made after teardown are quietly dropped.
                    _outbox.Writer.TryWrite(AudioChunkMessage(_encoder.Encode(_chunk)));
                    _chunkFill = 0;
                }
            }
        }

        // Levels are posted after the mic lock is released so handlers never run under it; one
        // large buffer can yield several level events.
        if (levels != null) foreach (float value in levels) Post(() => Level?.Invoke(value));
    }

    private void OnAudioFailed(string why) => Finish(PracticeEndReason.Error, "audio: " + why);

    private void Send(string message)
    {
        if (IsEnding()) return;
        _outbox.Writer.TryWrite(message);
    }

    private async Task SendLoopAsync()
    {
        try
        {
            while (await _outbox.Reader.WaitToReadAsync(_life.Token).ConfigureAwait(false))
            {
                // After _life is cancelled the remaining queued messages are left unsent.
                while (!_life.IsCancellationRequested && _outbox.Reader.TryRead(out string? message))
                    await _socket.SendAsync(message, _receive.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // A send failure after the server has closed is left for the receive loop to report.
            if (!IsEnding() && !ServerClosed()) Finish(PracticeEndReason.Error, "send: " + ex.Message);
        }
    }

    private async Task ReceiveLoopAsync()
    {
        while (true)
        {
            string? message;
            try { message = await _socket.ReceiveAsync(_receive.Token).ConfigureAwait(false); }
            catch (Exception ex)
            {
                if (!IsEnding()) Finish(PracticeEndReason.Error, "lost: " + ex.Message);
                return;
            }

            if (message == null)
            {
                await OnServerClosedAsync().ConfigureAwait(false);
                return;
            }

            // Any message, even one that fails to parse, counts as hearing from the server for the
            // silence timeout.
            lock (_gate) _lastHeardAt = Stopwatch.GetTimestamp();
            try { Handle(message); }
            catch (Exception ex) { Log.Warn("practice: message skipped: " + ex.Message); }
        }
    }

    /// <summary>
    /// The server ended the call. If it ran the time out it may still be speaking; a close before
    /// the conversation opened or with an abnormal close code is an error.
    /// </summary>
    private async Task OnServerClosedAsync()
    {
        int? status = _socket.CloseStatus;
        bool conversing;
        double seconds;
        lock (_gate)
        {
            if (_ending) return;
            conversing = _conversing;
            seconds = conversing ? Stopwatch.GetElapsedTime(_conversingAt).TotalSeconds : 0;
        }

        // 1000 is a normal close and 1005 means no status was sent; any other code, or a close
        // before metadata arrived, ends as an error.
        if (!conversing || (status != 1000 && status != 1005))
        {
            Finish(PracticeEndReason.Error, $"closed {status} {_socket.CloseDescription}".Trim());
            return;
        }

        // A clean close within 3 s of MaxSeconds is counted as the time limit; with 300 s, a close
        // at 297 s or later reports Timeout.
        var reason = seconds >= MaxSeconds - 3 ? PracticeEndReason.Timeout : PracticeEndReason.Server;

        // Let the last words finish, but never play out an unbounded backlog, and stop at once on
        // any other end requested meanwhile.
        var waited = Stopwatch.StartNew();
        try
        {
            // Waits for queued playback to drain, checking every 50 ms, for at most LastWords; a
            // hang-up or other end meanwhile cancels _life and stops the wait at once.
            while (!IsEnding() && waited.Elapsed < LastWords && _audio.Pending > TimeSpan.Zero)
                await Task.Delay(50, _life.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        catch (Exception) { }

        Finish(reason, null);
    }

    private async Task ClockAsync()
    {
        try
        {
            using var timer = new PeriodicTimer(Tick);
            while (await timer.WaitForNextTickAsync(_life.Token).ConfigureAwait(false))
            {
                PracticeEndReason? reason = null;
                string? error = null;
                bool aiStopped = false;

                // Pending is read before taking _gate so the audio device is never queried while
                // the lock is held.
                TimeSpan pending = _audio.Pending;
                lock (_gate)
                {
                    if (_ending) return;

                    // The time limit takes priority over the silence checks, so a call that both
                    // ran long and went quiet ends as Timeout.
                    if (_conversing && Stopwatch.GetElapsedTime(_conversingAt).TotalSeconds >= MaxSeconds)
                        reason = PracticeEndReason.Timeout;
                    else if (!_conversing && _socketOpen
                        && Stopwatch.GetElapsedTime(_openedAt) > MetadataTimeout)
                    {
                        reason = PracticeEndReason.Error;
                        error = "no conversation_initiation_metadata";
                    }
                    else if (_socketOpen && Stopwatch.GetElapsedTime(_lastHeardAt) > SilenceTimeout)
                    {
                        reason = PracticeEndReason.Error;
                        error = "the server went silent";
                    }
                    else if (_aiSpeaking && pending <= TimeSpan.Zero
                        && Stopwatch.GetElapsedTime(_lastAudioAt) > SpeakingHold)
                    {
                        // Puts the waveform down once the last of a voice has played out.
                        _aiSpeaking = false;
                        aiStopped = true;
                    }
                }

                if (aiStopped) Post(() => AiSpeaking?.Invoke(false));
                if (reason != null) { Finish(reason.Value, error); return; }
            }
        }
        catch (OperationCanceledException) { }
    }

    private bool IsEnding() { lock (_gate) return _ending; }

    private bool ServerClosed() => _socket.CloseStatus != null;

    /// <summary>
    /// Moves to the ended state, once. It does not wait: it must be callable from the receive
    /// loop, which the teardown is about to cancel.
    /// </summary>
    private void Finish(PracticeEndReason reason, string? error)
    {
        lock (_gate)
        {
            // Only the first caller sets _ending; every later hang-up, timeout or error is
            // ignored, so the end reason is whichever came first.
            if (_ending) return;
            _ending = true;
        }

        // Cancelling _life stops the clock, the send loop and any last-words wait; the receive
        // loop uses the separate _receive token so it can keep reading during a clean close.
        _life.Cancel();
        _ = Task.Run(() => CleanupAsync(reason, error));
    }

    private async Task CleanupAsync(PracticeEndReason reason, string? error)
    {
        string? conversationId;
        double seconds;
        bool wasSpeaking;
        bool socketOpen;
        lock (_gate)
        {
            conversationId = _conversationId;
            seconds = _conversing ? Math.Round(Stopwatch.GetElapsedTime(_conversingAt).TotalSeconds, 1) : 0;
            wasSpeaking = _aiSpeaking;
            _aiSpeaking = false;
            socketOpen = _socketOpen;
        }

        if (error != null) Log.Warn($"practice: ended ({reason}): {error}");
        else Log.Info($"practice: ended ({reason}) after {seconds:0.#} s");

        CancellationTokenRegistration caller;
        // The caller's registration is read under the lock because StartAsync may store it from
        // another thread; disposing a default registration does nothing.
        lock (_gate) caller = _callerCancel;
        caller.Dispose();

        _audio.Failed -= OnAudioFailed;

        try { _audio.StopPlayback(); } catch { }
        try { _audio.Dispose(); } catch (Exception ex) { Log.Warn("practice: audio dispose: " + ex.Message); }

        _outbox.Writer.TryComplete();

        if (socketOpen)
        {
            // Give the send loop a moment to stop, then stop the receive loop and close cleanly,
            // so ElevenLabs hears the call end.
            if (await Task.WhenAny(_sendLoop, Task.Delay(1000)).ConfigureAwait(false) != _sendLoop)
                _receive.Cancel();

            // Errors skip the close handshake; a clean close lets the server see the call end
            // normally.
            if (reason != PracticeEndReason.Error && !_receive.IsCancellationRequested)
            {
                using var close = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                try { await _socket.CloseAsync(close.Token).ConfigureAwait(false); }
                catch { }
            }

            _receive.Cancel();
            await Task.WhenAny(_receiveLoop, Task.Delay(1000)).ConfigureAwait(false);
        }

        try { _socket.Dispose(); } catch { }

        var ended = new PracticeEnded(reason, string.IsNullOrEmpty(conversationId) ? null : conversationId,
            seconds, error);

        if (wasSpeaking) Post(() => AiSpeaking?.Invoke(false));
        // Completion is set in finally so it still finishes if an Ended handler throws; posting it
        // last keeps it after every earlier event in the queue.
        Post(() =>
        {
            try { Ended?.Invoke(ended); }
            finally { _completion.TrySetResult(ended); }
        });
        // Completing the event channel lets PumpEventsAsync drain the queued events and then exit;
        // later Posts are dropped.
        _events.Writer.TryComplete();
    }

    // ---- Event queue ----

    private void Post(Action raise) => _events.Writer.TryWrite(raise);

    private async Task PumpEventsAsync()
    {
        // A single reader runs handlers in order on one background thread, so events never overlap
        // and a slow handler delays the ones after it.
        await foreach (Action raise in _events.Reader.ReadAllAsync().ConfigureAwait(false))
        {
            try { raise(); }
            catch (Exception ex) { Log.Error("practice: event handler failed", ex); }
        }
    }

    // ---- Messages ----

    /// <summary>
    /// The message that opens the conversation: the scenario as the agent's beliefs (dynamic
    /// variables fill its prompt), the opening line as an override, and the language fixed.
    /// </summary>
    internal static string InitMessage(PracticeStartInfo info)
    {
        using var sink = new MemoryStream();
        using var w = new Utf8JsonWriter(sink);

        w.WriteStartObject();
        w.WriteString("type", "conversation_initiation_client_data");

        w.WriteStartObject("dynamic_variables");
        if (info.DynamicVariables != null)
            foreach (KeyValuePair<string, string> v in info.DynamicVariables) w.WriteString(v.Key, v.Value ?? "");
        w.WriteEndObject();

        w.WriteStartObject("conversation_config_override");
        w.WriteStartObject("agent");
        if (!string.IsNullOrEmpty(info.FirstMessage)) w.WriteString("first_message", info.FirstMessage);
        if (!string.IsNullOrEmpty(info.Language)) w.WriteString("language", info.Language);
        w.WriteEndObject();
        w.WriteEndObject();

        w.WriteEndObject();
        w.Flush();
        return Encoding.UTF8.GetString(sink.ToArray());
    }

    internal static string AudioChunkMessage(ReadOnlySpan<byte> pcm)
        => "{\"user_audio_chunk\":\"" + Convert.ToBase64String(pcm) + "\"}";

    private static string Json(Action<JsonWriterScope> write)
    {
        using var sink = new MemoryStream();
        using var w = new Utf8JsonWriter(sink);
        w.WriteStartObject();
        write(new JsonWriterScope(w));
        w.WriteEndObject();
        w.Flush();
        return Encoding.UTF8.GetString(sink.ToArray());
    }

    private readonly struct JsonWriterScope(Utf8JsonWriter w)
    {
        public void WriteString(string name, string value) => w.WriteString(name, value);
        public void WriteBoolean(string name, bool value) => w.WriteBoolean(name, value);

        /// <summary>
        /// Writes a property and hands back the writer to fill its value, so a client supplied
        /// value round-trips without being re-encoded.
        /// </summary>
        public Utf8JsonWriter Raw(string name) { w.WritePropertyName(name); return w; }
    }

    // ---- JSON reading ----

    private static JsonElement Obj(JsonElement m, string name)
        => m.ValueKind == JsonValueKind.Object && m.TryGetProperty(name, out JsonElement v)
           && v.ValueKind == JsonValueKind.Object ? v : default;

    private static string? Str(JsonElement m, string name)
        => m.ValueKind == JsonValueKind.Object && m.TryGetProperty(name, out JsonElement v)
           && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Returns -1 when absent, not a number or out of int range; OnAudio treats -1 as having no id.
    /// </summary>
    private static int Int(JsonElement m, string name)
        => m.ValueKind == JsonValueKind.Object && m.TryGetProperty(name, out JsonElement v)
           && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int n) ? n : -1;
}
