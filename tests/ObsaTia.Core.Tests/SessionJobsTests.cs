/*
 * Exercises the Workspace session against an operator API that StandInServer runs in-process for
 * each test. Each test builds its own server and workspace, then checks what reaches the server,
 * the FakePhone and the workspace's events. Outcomes that arrive by event, such as SignedOut and
 * Changed, are awaited through Wait.For. Wait.For must subscribe before the triggering call so the
 * event is not missed. Server behaviour is switched through App.Configuration, either as start
 * arguments or while the server runs.
 */
using ObsaTia.Core.Api;
using ObsaTia.Core.Logic;
using ObsaTia.Core.Session;

namespace ObsaTia.Core.Tests;

/// <summary>Sign-in, sign-out, the workspace's start and status, against the API stand-in.</summary>
public class SessionJobsTests
{
    [Fact]
    public async Task Sign_in_takes_an_operator_and_refuses_a_wrong_password_or_an_account_without_extension()
    {
        await using var server = await StandInServer.StartAsync();
        using var ws = server.Workspace();
        string? signedOut = null;
        // Recording SignedOut lets the test show that failed sign-ins raise no sign-out.
        ws.SignedOut += why => signedOut = why;

        // A wrong password surfaces as an ApiException carrying HTTP status 401.
        var wrong = await Assert.ThrowsAsync<ApiException>(() => ws.SignInAsync("demo.operator", "nope", false));
        Assert.Equal(401, wrong.Status);
        // The right password for an account that is not an operator is still refused, and this
        // case is told apart by the code not_operator.
        var manager = await Assert.ThrowsAsync<ApiException>(() => ws.SignInAsync("demo.manager", "manager-pass-1", true));
        Assert.Equal("not_operator", manager.Code);
        Assert.False(ws.SignedIn);
        Assert.Null(signedOut);

        // The login has surrounding spaces and still succeeds. Afterwards Me and Company hold the
        // signed-in operator's extension and company.
        await ws.SignInAsync(" demo.operator ", "operator-pass-1", false);
        Assert.True(ws.SignedIn);
        Assert.Equal(("101", "Milano Mebel"), (ws.Me.Ext, ws.Company.Name));
    }

    [Fact]
    public async Task Sign_out_revokes_the_token_and_a_later_401_signs_a_resumed_session_out()
    {
        await using var server = await StandInServer.StartAsync();
        var remembered = new MemoryTokenStore();
        // Passing a token store makes SignedInAsync ask to remember the session, so remembered is
        // expected to be emptied by sign-out.
        using var ws = await server.SignedInAsync(remembered);
        var token = ws.Api.Client.Token!;

        // Resumed from the token store, the session works without signing in again.
        var old = new MemoryTokenStore();
        old.Save(token, ws.Me, ws.Company);
        using var resumed = server.Workspace(old);
        Assert.True(resumed.Resume());
        await resumed.Api.OperatorsAsync();

        // A sign-out the user asks for is reported with the reason "user".
        var user = Wait.For<string?>(f => ws.SignedOut += f);
        await ws.SignOutAsync();
        Assert.Equal("user", await user);
        Assert.Null(remembered.Load());
        // A fresh client holding the old token now gets 401, so the token was revoked on the
        // server, not only forgotten locally.
        Assert.Equal(401, (await Assert.ThrowsAsync<ApiException>(() => server.Api(token).OperatorsAsync())).Status);

        var expired = Wait.For<string?>(f => resumed.SignedOut += f);
        // Start makes the resumed workspace call the server with the revoked token. The 401 signs
        // it out with the reason "401" and clears its store.
        resumed.Start();
        Assert.Equal("401", await expired);
        Assert.False(resumed.SignedIn);
        Assert.Null(old.Load());
    }

    [Fact]
    public async Task Start_loads_the_phone_status_and_every_list_then_raises_Changed()
    {
        await using var server = await StandInServer.StartAsync();
        using var ws = await server.SignedInAsync();
        // Changed carries no value, so the handler completes the wait with true.
        var changed = Wait.For<bool>(f => ws.Changed += () => f(true));
        ws.Start();
        await changed;
        ws.Stop();

        // The phone gets the extension as its auth user and is enabled, matching the Available
        // status checked next.
        Assert.Equal(("101", true), (server.Phone.Config?.AuthUser, server.Phone.Enabled));
        Assert.Equal(OperatorStatus.Available, ws.StatusKind);
        Assert.Equal("op-101", ws.MyOperatorId);
        Assert.Single(ws.Pipelines);
        Assert.NotEmpty(ws.MyCalls);
        Assert.Equal(9, ws.Tasks.Count);
        Assert.Single(ws.Campaigns);
        Assert.NotNull(ws.Coach);
        Assert.NotNull(ws.Leaderboard);
        Assert.NotNull(ws.Brief);
        Assert.Equal(5, ws.Unread);

        // BuildDay turns the loaded lists into a day plan, and the seeded campaign must appear in
        // its queue.
        var day = ws.BuildDay(DateTimeOffset.UtcNow);
        Assert.Contains(day.Queue, q => q.Kind == QueueKind.Campaign);
    }

    [Fact]
    public async Task A_status_change_reaches_the_server_and_switches_the_phone()
    {
        await using var server = await StandInServer.StartAsync();
        using var ws = await server.SignedInAsync();

        // Break keeps the phone enabled and stores the reason. Offline disables the phone and
        // drops the reason even though one is passed.
        await ws.SetStatusAsync(OperatorStatus.Break, "lunch");
        Assert.Equal(("break", "lunch", true), (ws.Status.Status, ws.Status.Reason, server.Phone.Enabled));
        await ws.SetStatusAsync(OperatorStatus.Offline, "lunch");
        Assert.Equal((OperatorStatus.Offline, null, false), (ws.StatusKind, ws.Status.Reason, server.Phone.Enabled));

        // Reading back through the API confirms the server stored offline through the new
        // endpoint. The operator list also shows op-101 as not online.
        var stored = await ws.Api.GetStatusAsync();
        Assert.Equal("offline", stored.Status);
        Assert.False(ws.Api.StatusFallback);
        Assert.Contains(await ws.Api.OperatorsAsync(), o => o.Id == "op-101" && !o.Online);
    }

    [Fact]
    public async Task A_404_on_the_status_endpoint_turns_to_the_legacy_one_for_good()
    {
        // OldServer makes the status endpoint answer 404, so the first status read turns to the
        // legacy endpoint.
        await using var server = await StandInServer.StartAsync("--OldServer", "true");
        using var ws = await server.SignedInAsync();

        // The seeded operator is available, so not paused.
        Assert.Equal("available", (await ws.Api.GetStatusAsync()).Status);
        Assert.True(ws.Api.StatusFallback);
        // Offline reads back as break, so the legacy endpoint does not tell offline apart from
        // break.
        foreach (var (status, readBack) in new[] { (OperatorStatus.Break, "break"), (OperatorStatus.Available, "available"), (OperatorStatus.Offline, "break") })
        {
            await ws.SetStatusAsync(status);
            Assert.Equal(readBack, (await ws.Api.GetStatusAsync()).Status);
        }

        // Once turned, the legacy endpoint is asked even when the new one would answer again.
        server.App.Configuration["OldServer"] = "false";
        // With OldServer off, the legacy endpoint answers 404, and SetStatusAsync fails with it
        // rather than trying the new endpoint.
        Assert.True((await Assert.ThrowsAsync<ApiException>(() => ws.SetStatusAsync(OperatorStatus.Break))).NotFound);
    }
}
