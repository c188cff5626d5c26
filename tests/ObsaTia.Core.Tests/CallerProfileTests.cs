/*
 * Checks how CallerProfile gathers a contact's open deals, calls, notes and chats into one caller
 * card. The first test reads the card built from DemoData. The second calls CallerProfile.Build
 * directly, with a hand-made pipeline and empty call and note lists, to cover deals whose stage is
 * missing or closed, an unknown owner and an empty name. The last test covers how Text.Phone
 * formats service codes and foreign numbers.
 */
using ObsaTia.Core.Api;
using ObsaTia.Core.Demo;
using ObsaTia.Core.Logic;

namespace ObsaTia.Core.Tests;

public class CallerProfileTests
{
    [Fact]
    public void Profile_gathers_deals_calls_notes_and_chats_of_a_contact()
    {
        // StagePos is zero-based among the open stages only, so the offer stage comes out as 2 of
        // 5.
        var p = new DemoData().Caller();

        Assert.True(p.Known);
        Assert.Equal("Sardor Rahimov", p.Title);
        Assert.Equal("Jasur Toshmatov", p.OwnerName);
        // Stage places count the open rail only: new, contact, offer, talk, won.
        Assert.Equal(new[] { ("d-1", "Taklif yuborildi", 2, 5), ("d-2", "Muzokara", 3, 5) },
            p.OpenDeals.Select(d => (d.Id, d.StageName, d.StagePos, d.StageCount)));
        Assert.Equal(33_400_000, p.OpenAmount);
        Assert.Equal(new[] { "h-1", "h-2", "h-3" }, p.Calls.Select(c => c.Id));
        // LastCall is null-forgiven here because a known demo contact is expected to have a last
        // call.
        Assert.Equal(("Jasur Toshmatov", 86), (p.LastCall!.OperatorName, p.LastCall.Score));
        Assert.StartsWith("Ofisi uchun", p.LastSummary);
        Assert.Single(p.Notes);
        Assert.Equal("telegram", p.LastChat!.ChannelKind);
    }

    [Fact]
    public void Deals_off_the_pipeline_still_show_and_closed_ones_do_not()
    {
        // Only the two "open" stages form the rail: "a" at Position 5 ranks 0 and "b" at Position
        // 9 ranks 1, giving count 2. The "lost" stage "x" is left out even though its Position is
        // lower.
        var pipe = new PipelineDto { Stages = [
            new() { Id = "a", Kind = "open", Position = 5 }, new() { Id = "x", Kind = "lost", Position = 1 },
            new() { Id = "b", Kind = "open", Position = 9, Name = "B", Color = "#111111" }] };
        DealDto Deal(string id, string stage, string kind = "open") => new() { Id = id, StageId = stage, StageKind = kind, Amount = 10 };

        // An empty contact name and an OwnerId that matches no operator give a title and owner
        // built without them.
        var p = CallerProfile.Build("998901234567", new ContactDto { Name = "", OwnerId = "nobody" },
            [Deal("on", "b"), Deal("off", "gone"), Deal("won", "b", "won")], [], [],
            new Dictionary<string, string>(), [pipe]);

        // "on" sits at rank 1 of 2 with its stage's name and color. "off" points at a stage the
        // pipeline lacks, so it still shows, with an empty name, the color #8B7BFF, position -1
        // and count 0. The "won" deal is dropped.
        Assert.Equal(new[] { ("on", "B", "#111111", 1, 2), ("off", "", "#8B7BFF", -1, 0) },
            p.OpenDeals.Select(d => (d.Id, d.StageName, d.StageColor, d.StagePos, d.StageCount)));
        Assert.Equal("", p.OwnerName);
        // With no name, the title falls back to the formatted phone number.
        Assert.Equal(Text.Phone.Pretty("998901234567"), p.Title);
    }

    [Fact]
    public void A_service_code_shows_as_stored_and_only_a_home_number_is_mobile()
    {
        // A string that is not a plain number comes back unchanged.
        Assert.Equal("*160#", Text.Phone.Pretty("*160#"));
        // A number outside the home country code gets no carrier and is not mobile, while the
        // spaced home number below is mobile.
        Assert.Equal(("", false), (Text.Phone.Carrier("+380901234567"), Text.Phone.IsMobile("+380901234567")));
        Assert.True(Text.Phone.IsMobile("+998 90 123 45 67"));
    }
}
