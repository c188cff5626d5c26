/*
 * Tests voice practice through PracticeCall, with a fake headset, against StandInServer's voice
 * agent. Each test starts a server, signs in a workspace and starts a practice scenario through
 * the API. The test then wraps the signed URL, variables, first message, time limit and language
 * in a PracticeCall that uses FakePracticeAudio. Transcript lines gather in a queue, and the
 * Connected event yields the conversation id later compared with the end result. The tests cover
 * the turn order, the time limit and scoring after the end.
 */
using System.Collections.Concurrent;
using ObsaTia.Core.Api;
using ObsaTia.Core.Coach;

namespace ObsaTia.Core.Tests;

/// <summary>Voice practice through PracticeCall with a fake headset against the stand-in's voice agent.</summary>
public class PracticeJobsTests
{
    /// <summary>One second of a steady voice: PCM16, 16 kHz.</summary>
    static readonly byte[] Speech = Enumerable.Range(0, 16000)
        .SelectMany(i => BitConverter.GetBytes((short)(8000 * Math.Sin(2 * Math.PI * 300 * i / 16000.0)))).ToArray();

    /// <summary>
    /// Everything a test needs about one started practice, including a task that completes with the
    /// conversation id once connected.
    /// </summary>
    sealed record Practice(PracticeStartDto Start, PracticeCall Call, FakePracticeAudio Audio, ConcurrentQueue<PracticeLine> Lines, Task<string> Connected);

    /// <summary>A scenario started as the practice screen starts it.</summary>
    static async Task<Practice> StartAsync(Session.Workspace ws)
    {
        var start = await ws.Api.StartPracticeAsync("price", "uz");
        var audio = new FakePracticeAudio();
        var call = new PracticeCall(new PracticeStartInfo(start.SignedUrl, start.DynamicVariables, start.FirstMessage, start.MaxSeconds, start.Language), audio);
        var lines = new ConcurrentQueue<PracticeLine>();
        call.Transcript += lines.Enqueue;
        var connected = Wait.For<string>(f => call.Connected += f);
        // StartAsync must report success before the practice counts as started.
        Assert.True(await call.StartAsync());
        return new(start, call, audio, lines, connected);
    }

    /// <summary>
    /// Polls every 50 ms, at most 200 times, roughly 10 s, then asserts so that a timeout fails the
    /// test.
    /// </summary>
    static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }

    [Fact]
    public async Task The_customer_speaks_hears_the_operator_answers_and_a_hang_up_ends_the_call()
    {
        await using var server = await StandInServer.StartAsync();
        using var ws = await server.SignedInAsync();
        var p = await StartAsync(ws);
        var conversation = await p.Connected;

        // The customer speaks first, with the scenario's first message, before any microphone
        // input.
        await Until(() => p.Lines.Count == 1 && p.Audio.Played.Count > 0);
        p.Audio.Mic(Speech);
        // One burst of speech produces two more lines: the operator's, shown as its length, and
        // the customer's reply.
        await Until(() => p.Lines.Count == 3);
        Assert.Equal(new[] { PracticeRole.Customer, PracticeRole.Operator, PracticeRole.Customer }, p.Lines.Select(l => l.Role));
        Assert.Equal(p.Start.FirstMessage, p.Lines.First().Text);
        Assert.Equal("[1.0 s]", p.Lines.ElementAt(1).Text);

        p.Call.HangUp();
        var ended = await p.Call.Completion;
        // A hang-up ends with no error and with the conversation id from Connected, and releases
        // the audio.
        Assert.Equal((PracticeEndReason.HangUp, conversation, null), (ended.Reason, ended.ConversationId, ended.Error));
        Assert.True(p.Audio.Disposed);
    }

    [Fact]
    public async Task The_time_limit_ends_the_call_as_a_timeout()
    {
        // PracticeMaxSeconds 2 makes the server cap the session, so it ends as a Timeout within
        // the 20 s wait.
        await using var server = await StandInServer.StartAsync("--PracticeMaxSeconds", "2");
        using var ws = await server.SignedInAsync();
        var p = await StartAsync(ws);

        var ended = await p.Call.Completion.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Equal(PracticeEndReason.Timeout, ended.Reason);
        Assert.Equal(await p.Connected, ended.ConversationId);
    }

    [Fact]
    public async Task An_ended_session_is_scored_and_read_back()
    {
        await using var server = await StandInServer.StartAsync();
        using var ws = await server.SignedInAsync();
        var p = await StartAsync(ws);
        await p.Connected;
        // Three seconds of speech in one burst still yields a single operator turn.
        p.Audio.Mic([.. Speech, .. Speech, .. Speech]);
        await Until(() => p.Lines.Count == 3);
        p.Call.HangUp();
        var ended = await p.Call.Completion;

        var result = await ws.Api.EndPracticeAsync(p.Start.Id, ended.ConversationId);
        // The scored transcript has two customer turns, the first message and one reply. The same
        // score is then read back both by id and as the newest session in the practice state.
        Assert.Equal(("done", 2), (result.Status, result.Transcript.Count(t => t.Role == "customer")));
        Assert.NotNull(result.Score);
        Assert.Equal(result.Score, (await ws.Api.PracticeAsync(p.Start.Id)).Score);
        var state = await ws.Api.PracticeStateAsync();
        Assert.Equal((p.Start.Id, result.Score), (state.Sessions[0].Id, state.Sessions[0].Score));
    }
}
