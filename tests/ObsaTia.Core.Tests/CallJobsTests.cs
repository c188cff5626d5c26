/*
 * Tests caller lookup, saving a contact, phone book search, recordings, wrap-ups, notifications
 * and live sale events of a signed-in workspace. Each test starts its own server with
 * StandInServer.StartAsync, signs in a workspace and disposes both through using declarations. The
 * assertions rely on data the server is seeded with, such as contact ct-sardor, deals d-1 and d-2,
 * call call-0 and five unread notifications.
 */
using ObsaTia.Core.Api;
using ObsaTia.Core.Logic;

namespace ObsaTia.Core.Tests;

/// <summary>Caller cards, contacts, wrap-ups, notifications and celebrations, against the API stand-in.</summary>
public class CallJobsTests
{
    /// <summary>
    /// Builds the wrap-up the tests send: a fixed note and a task due two hours from now, whose
    /// title the task assertions search for. A stage id is set only when one is given.
    /// </summary>
    static WrapupRequest Wrap(string outcome, string? stage = null) => new()
    {
        Outcome = outcome, Note = "ring back after five", DealStageId = stage,
        Task = new WrapupTask { Title = "Narxni yuborish", DueAt = DateTimeOffset.UtcNow.AddHours(2) },
    };

    [Fact]
    public async Task A_caller_is_matched_by_the_last_nine_digits_and_an_unknown_one_gets_an_empty_card()
    {
        await using var server = await StandInServer.StartAsync();
        using var ws = await server.SignedInAsync();

        // The number has a +7 prefix and spaces; its last nine digits, 901234567, still match the
        // seeded contact.
        var known = await ws.CallerAsync("+7 901234567");
        Assert.True(known.Known);
        Assert.Equal("Sardor Rahimov", known.Title);
        Assert.Equal(new[] { "d-1", "d-2" }, known.OpenDeals.Select(d => d.Id));

        var unknown = await ws.CallerAsync("93 555 12 12");
        Assert.False(unknown.Known);
        // The nine digits 935551212 come back with 998 in front, as 998935551212.
        Assert.Equal("998935551212", unknown.Number);
    }

    [Fact]
    public async Task An_unknown_caller_saved_as_a_contact_is_known_from_then_on()
    {
        await using var server = await StandInServer.StartAsync();
        using var ws = await server.SignedInAsync();

        Assert.False((await ws.CallerAsync("998935551212")).Known);
        var contact = await ws.Api.CreateContactAsync(new ContactInput { Name = "Aziz Karimov", Phone = "+998 93 555 12 12" });
        // The card is built from the new contact, and the phone comes back as 998935551212, digits
        // only, though it was sent as +998 93 555 12 12.
        var card = await CallerProfile.ForContactAsync(ws.Api, "998935551212", contact, ws.OperatorNames, ws.Pipelines);
        Assert.Equal(("Aziz Karimov", "998935551212"), (card.Title, contact.Phone));

        // The next ring from the same number finds the saved contact.
        var again = await ws.CallerAsync("998935551212");
        Assert.Equal((true, "Aziz Karimov"), (again.Known, again.Title));
    }

    [Fact]
    public async Task The_phone_book_is_searched_by_name_or_phone_and_a_call_plays_its_recording()
    {
        await using var server = await StandInServer.StartAsync();
        using var ws = await server.SignedInAsync();

        // The directory sends what the search box holds, folded.
        Assert.Equal("ct-sardor", (await ws.Api.ContactsAsync(Text.Fold.SearchQuery("  RAHIMOV "))).Items.Single().Id);
        // Plus, spaces and dashes must fold into a query that finds the same contact as the name
        // search.
        Assert.Equal("ct-sardor", (await ws.Api.ContactsAsync(Text.Fold.SearchQuery("+998 90 123-45-67"))).Items.Single().Id);

        var call = await ws.Api.CallAsync("call-0");
        var wav = await ws.Api.RecordingAsync(call.Recordings![0].Name);
        // A WAV file begins with the ASCII bytes RIFF, so the first four bytes show that audio
        // data came back.
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(wav, 0, 4));
    }

    [Fact]
    public async Task A_wrap_up_is_stored_on_its_call_with_its_task_and_an_unknown_call_is_refused()
    {
        await using var server = await StandInServer.StartAsync();
        using var ws = await server.SignedInAsync();

        await ws.Api.WrapUpAsync("call-0", Wrap("interested"), "ct-sardor", "d-2");
        var call = await ws.Api.CallAsync("call-0");
        Assert.Equal(("interested", "ring back after five", "Dilnoza Karimova"), (call.Wrapup!.Outcome, call.Wrapup.Note, call.Wrapup.ByName));
        Assert.Contains(await ws.Api.TasksAsync(mine: true), t => t.CallId == "call-0" && t.Title == "Narxni yuborish");

        // A call id the server does not know is refused with code not_found_call.
        var missing = await Assert.ThrowsAsync<ApiException>(() => ws.Api.WrapUpAsync("call-x", Wrap("sold"), "ct-sardor", null));
        Assert.Equal("not_found_call", missing.Code);
        // Neither wrap-up wrote a note of its own.
        Assert.Single(await ws.Api.ActivityAsync("ct-sardor"), a => a.Kind == "note");
    }

    [Fact]
    public async Task Without_the_wrap_up_endpoint_the_note_task_and_stage_move_are_written_instead()
    {
        // With --OldServer the wrap-up endpoint is absent, so WrapUpAsync writes the note, the
        // task and the deal move itself.
        await using var server = await StandInServer.StartAsync("--OldServer", "true");
        using var ws = await server.SignedInAsync();

        await ws.Api.WrapUpAsync("call-0", Wrap("callback", "s-won"), "ct-sardor", "d-2");
        // A wrap-up with no call id and no deal still ends up as a note on the contact.
        await ws.Api.WrapUpAsync(null, Wrap("interested"), "ct-bekzod", null);

        Assert.Null((await ws.Api.CallAsync("call-0")).Wrapup);
        var notes = (await ws.Api.ActivityAsync("ct-sardor")).Where(a => a.Kind == "note").Select(a => a.Note!.Body).ToList();
        // The expected text is built without the stage, so the note body does not depend on the
        // stage move.
        Assert.Equal(WrapUpText.NoteFor(Wrap("callback")), notes[0]);
        Assert.Contains(await ws.Api.ActivityAsync("ct-bekzod"), a => a.Kind == "note");
        // One task comes from each of the two wrap-ups above.
        Assert.Equal(2, (await ws.Api.TasksAsync(mine: true)).Count(t => t.Title == "Narxni yuborish"));
        // Stage s-won must have moved the deal into a stage of kind won.
        Assert.Equal("won", (await ws.Api.DealsAsync("ct-sardor", "won")).Single().StageKind);
    }

    [Fact]
    public async Task Notifications_are_listed_and_read()
    {
        await using var server = await StandInServer.StartAsync();
        using var ws = await server.SignedInAsync();

        var list = await ws.Api.NotificationsAsync();
        // Five notifications are seeded unread; the count of unread items and the reported Unread
        // must agree.
        Assert.Equal((5, 5), (list.Items.Count(n => !n.Read), list.Unread));
        // An empty list marks nothing read, so five stay unread; a call with no argument marks all
        // of them read, and UnreadAsync then reports zero too.
        Assert.Equal(5, (await ws.Api.ReadNotificationsAsync([])).Unread);
        Assert.Equal(0, (await ws.Api.ReadNotificationsAsync()).Unread);
        Assert.Equal(0, (await ws.Api.UnreadAsync()).Unread);
    }

    [Fact]
    public async Task A_sale_reaches_the_workspace_as_a_celebration_and_a_refresh_and_an_earlier_one_does_not()
    {
        await using var server = await StandInServer.StartAsync();
        // Posts run later on another thread, as on the app's dispatcher.
        using var ws = await server.SignedInAsync(post: a => Task.Delay(50).ContinueWith(_ => a()));
        var calls = await ws.Api.MyCallsAsync();
        var earlier = calls.First();
        var now = calls.First(c => c.ContactName != earlier.ContactName);
        // This sale is made before Start, so it must not be celebrated; only the sale after Start
        // is.
        await ws.Api.WrapUpAsync(earlier.Id, Wrap("sold"), null, null);
        // Subscribing before Start means the first Changed is not missed; awaiting it makes sure
        // the workspace has loaded before the second sale.
        var started = Wait.For<bool>(f => ws.Changed += () => f(true));
        ws.Start();
        await started;

        var celebrate = Wait.For<CoachEvent>(f => ws.Celebrate += f);
        // The first Changed after this point must show five conversions today, a count that
        // includes the new sale.
        var refreshed = Wait.For<bool>(f => ws.Changed += () => f(ws.Coach!.Today.Conversions == 5));
        await ws.Api.WrapUpAsync(now.Id, Wrap("sold"), null, null);
        var sale = await celebrate;
        Assert.True(await refreshed);
        ws.Stop();

        // The celebration must be a sale by this operator, on the contact of the second call.
        Assert.Equal(("sale", true, now.ContactName), (sale.Kind, sale.Mine, sale.Detail.Title));
    }
}
