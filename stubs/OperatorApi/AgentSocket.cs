// Stand-in for the hosted voice-agent service that plays the practice customer, at the signed URL
// that practice start hands out. It speaks the protocol PracticeCall speaks: after the client's
// init message the conversation metadata (pcm_16000 both ways), then the scenario's customer lines
// as agent_response text with audio chunks (a synthetic voice, not speech), a user_transcript for
// each turn of the operator's audio it heard (a voice-activity measure, not recognition), a ping
// now and then; it closes with 1000 when the client closes or the scenario's time is up.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using ObsaTia.Core.Api;
using ObsaTia.Core.Coach;

namespace ObsaTia.Stubs.OperatorApi;

/// <summary>What the agent heard and said in one practice conversation.</summary>
sealed class PracticeConversation(string id, string sessionId, DateTimeOffset startedAt)
{
    public string Id { get; } = id;
    public string SessionId { get; } = sessionId;
    public DateTimeOffset StartedAt { get; } = startedAt;
    public DateTimeOffset? EndedAt { get; set; }
    public List<TranscriptTurn> Transcript { get; } = new();
    /// <summary>Seconds of each operator turn.</summary>
    public List<double> OperatorTurns { get; } = new();
    public int CustomerLines => Transcript.Count(t => t.Role == "customer");
    public double Seconds => Math.Round(((EndedAt ?? Store.Now) - StartedAt).TotalSeconds, 1);
}

static class AgentSocket
{
    const int Rate = 16000;
    static readonly TimeSpan TurnGap = TimeSpan.FromMilliseconds(600), PingEvery = TimeSpan.FromSeconds(5);

    public static void Map(WebApplication app, Store s)
    {
        app.UseWebSockets();
        app.Map("/agent/practice", async (HttpContext ctx, string? token) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest) return Results.BadRequest();
            PracticeSessionDto? session;
            lock (s.Gate)
            {
                // The signed URL opens one conversation.
                session = s.Practice.FirstOrDefault(p => p.Token == token && token != null).Session;
                if (session is null || s.Conversations.Values.Any(c => c.SessionId == session.Id)) return Results.StatusCode(403);
            }
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            await RunAsync(ws, s, session, app.Configuration.GetValue("PracticeMaxSeconds", 300), ctx.RequestAborted);
            return Results.Empty;
        });
    }

    static async Task RunAsync(WebSocket ws, Store s, PracticeSessionDto session, int maxSeconds, CancellationToken ct)
    {
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var sending = new SemaphoreSlim(1, 1);
        async Task Send(object message)
        {
            await sending.WaitAsync(stop.Token);
            try { await ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, stop.Token); }
            finally { sending.Release(); }
        }
        // Once, and nothing is sent after it.
        var closed = 0;
        async Task Close(string why)
        {
            if (Interlocked.Exchange(ref closed, 1) == 1) return;
            await sending.WaitAsync(stop.Token);
            await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, why, stop.Token);
        }

        using var init = await ReceiveAsync(ws, ct);
        if (init is null || !init.RootElement.TryGetProperty("type", out var type) || type.GetString() != "conversation_initiation_client_data")
        {
            await ws.CloseAsync(WebSocketCloseStatus.PolicyViolation, "expected conversation_initiation_client_data", ct);
            return;
        }
        var lines = PracticeApi.Scenarios.First(x => x.Key == session.Scenario).Lines.ToList();
        if (init.RootElement.TryGetProperty("conversation_config_override", out var o) && o.TryGetProperty("agent", out var agent)
            && agent.TryGetProperty("first_message", out var first))
            lines[0] = first.GetString() ?? lines[0];

        var conv = new PracticeConversation(Guid.NewGuid().ToString("N"), session.Id, Store.Now);
        lock (s.Gate) s.Conversations[conv.Id] = conv;
        await Send(new
        {
            type = "conversation_initiation_metadata",
            conversation_initiation_metadata_event = new { conversation_id = conv.Id, agent_output_audio_format = "pcm_16000", user_input_audio_format = "pcm_16000" },
        });

        var next = 0;
        async Task SayNext()
        {
            if (next >= lines.Count) return;
            var text = lines[next++];
            lock (s.Gate) conv.Transcript.Add(new TranscriptTurn { Role = "customer", Text = text, At = conv.Seconds });
            await Send(new { type = "agent_response", agent_response_event = new { agent_response = text } });
            var voice = Voice(text);
            for (var i = 0; i < voice.Length; i += Rate / 2)
                await Send(new { type = "audio", audio_event = new { audio_base_64 = Convert.ToBase64String(voice, i, Math.Min(Rate / 2, voice.Length - i)), event_id = next } });
        }
        await SayNext();

        // The operator's turn: voiced audio since it began, ended by a pause.
        var gate = new object();
        double voiced = 0;
        var lastVoice = DateTimeOffset.MinValue;
        var clock = Task.Run(async () =>
        {
            var pingAt = DateTimeOffset.UtcNow + PingEvery;
            var ping = 0;
            using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(100));
            while (await timer.WaitForNextTickAsync(stop.Token))
            {
                double turn = 0;
                lock (gate)
                    if (voiced > 0 && DateTimeOffset.UtcNow - lastVoice > TurnGap) (turn, voiced) = (voiced, 0);
                if (turn > 0)
                {
                    lock (s.Gate)
                    {
                        conv.OperatorTurns.Add(turn);
                        conv.Transcript.Add(new TranscriptTurn { Role = "operator", Text = $"[{turn:0.0} s]", At = conv.Seconds - turn });
                    }
                    await Send(new { type = "user_transcript", user_transcription_event = new { user_transcript = $"[{turn:0.0} s]" } });
                    await SayNext();
                }
                if (DateTimeOffset.UtcNow >= pingAt)
                {
                    await Send(new { type = "ping", ping_event = new { event_id = ++ping } });
                    pingAt += PingEvery;
                }
                // The client's own clock gets a second to end the call first.
                if (conv.Seconds >= maxSeconds + 1)
                {
                    await Close("time is up");
                    return;
                }
            }
        });

        try
        {
            while (await ReceiveAsync(ws, stop.Token) is { } msg)
                using (msg)
                    if (msg.RootElement.TryGetProperty("user_audio_chunk", out var chunk) && Loud(Convert.FromBase64String(chunk.GetString() ?? "")))
                        lock (gate) { voiced += 0.1; lastVoice = DateTimeOffset.UtcNow; }
            if (ws.State == WebSocketState.CloseReceived) await Close("");
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
        finally
        {
            lock (s.Gate) conv.EndedAt = Store.Now;
            stop.Cancel();
            try { await clock; } catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
        }
    }

    /// <summary>The next JSON object the client sends, or null once it closes; anything else is skipped.</summary>
    static async Task<JsonDocument?> ReceiveAsync(WebSocket ws, CancellationToken ct)
    {
        var buffer = new byte[16 * 1024];
        while (true)
        {
            using var message = new MemoryStream();
            WebSocketReceiveResult r;
            do
            {
                r = await ws.ReceiveAsync(buffer, ct);
                if (r.MessageType == WebSocketMessageType.Close) return null;
                message.Write(buffer, 0, r.Count);
            } while (!r.EndOfMessage);
            try
            {
                var doc = JsonDocument.Parse(message.ToArray());
                if (doc.RootElement.ValueKind == JsonValueKind.Object) return doc;
                doc.Dispose();
            }
            catch (JsonException) { }
        }
    }

    /// <summary>A chunk of PCM16 whose level is above a quiet room.</summary>
    static bool Loud(byte[] pcm)
    {
        var (energy, samples) = PracticePcm.Energy(pcm);
        return samples > 0 && Math.Sqrt(energy / samples) > 0.02;
    }

    /// <summary>A voice-like hum as long as the line takes to say: PCM16, 16 kHz.</summary>
    static byte[] Voice(string text)
    {
        var n = (int)(Rate * Math.Clamp(text.Length * 0.06, 0.5, 4));
        var pcm = new byte[n * 2];
        for (var i = 0; i < n; i++)
        {
            var t = (double)i / Rate;
            var v = (short)(6000 * Math.Abs(Math.Sin(Math.PI * 4 * t)) * Math.Sin(2 * Math.PI * 180 * t));
            (pcm[2 * i], pcm[2 * i + 1]) = ((byte)v, (byte)(v >> 8));
        }
        return pcm;
    }
}
