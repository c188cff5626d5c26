/*
 * Flattens one CallerProfile into read-only display strings and item lists for the call cockpit.
 * Everything is computed once in the constructor, so a changed profile needs a new CallerVm. Text
 * comes from L.T resource keys with named arguments and from Fmt for times, durations and money.
 * Optional parts such as the last call, the last chat and the owner become empty strings when they
 * are missing, and the Has properties test for that.
 */
using ObsaTia.Core;
using ObsaTia.Core.Api;
using ObsaTia.Core.Logic;
using ObsaTia.Core.Text;
using ObsaTia.UI;
using System.Collections.Generic;
using System.Linq;

namespace ObsaTia.ViewModels;

/// <summary>
/// Everything the cockpit shows about the person on the line.
/// </summary>
public sealed class CallerVm
{
    public CallerVm(CallerProfile p)
    {
        Profile = p;
        Title = p.Title;
        Number = p.NumberText;
        Company = p.Company;
        Initials = p.Initials;
        // The contact name takes priority over the number as the avatar seed, so a named contact
        // keeps one colour.
        Seed = p.Contact?.Name ?? p.Number;
        Known = p.Known;

        // The key is built from the stage value; a stage of "customer" looks up "stage.customer".
        Stage = p.Contact is null ? L.T("incoming.unknown") : L.T($"stage.{p.Contact.Stage}");
        // A null contact or any unlisted stage gets the violet fallback.
        StageColor = p.Contact?.Stage switch
        {
            "customer" => "#14A06B",
            "interested" => "#E08A00",
            "contacted" => "#0B8FD6",
            "lost" => "#9A9EB3",
            _ => "#8B7BFF"
        };

        Deals = [.. p.OpenDeals.Select(d => new DealItem(d))];
        // With 2 open deals this reads as the deals text for n=2, then " · ", then the open amount
        // in UZS.
        DealsLine = p.OpenDeals.Count == 0
            ? L.T("card.noDeals")
            : L.T("incoming.deals", ("n", p.OpenDeals.Count)) + " · " + Fmt.Money(p.OpenAmount, "UZS");

        if (p.LastCall is { } last)
        {
            // The operator and talk-time parts are added only when the name is not blank and the
            // talk seconds are positive.
            LastCallLine = L.T("incoming.lastCall", ("t", Fmt.When(last.At)))
                + (string.IsNullOrWhiteSpace(last.OperatorName) ? "" : " · " + L.T("incoming.handled", ("name", last.OperatorName)))
                + (last.TalkSeconds > 0 ? " · " + Fmt.Duration(last.TalkSeconds) : "");
        }
        else
        {
            LastCallLine = L.T("incoming.firstTime");
        }

        if (p.LastChat is { } chat)
        {
            LastChatLine = L.T("incoming.lastChat", ("t", Fmt.When(chat.LastMessageAt)));
            LastChatText = "«" + chat.LastMessage + "»";
            LastChatIcon = new ChatItem(chat).Icon;
        }
        else
        {
            // An empty chat text makes HasChat false, which is how the view hides the chat block.
            LastChatLine = "";
            LastChatText = "";
            LastChatIcon = "chat-circle-text";
        }

        Summary = p.LastSummary;
        // The meta line depends on LastCall, not on Summary, so a summary with no last call gets
        // an empty meta line.
        SummaryMeta = p.LastCall is { } l
            ? Fmt.When(l.At)
              + (string.IsNullOrWhiteSpace(l.OperatorName) ? "" : " · " + l.OperatorName)
              + (l.Score is { } sc ? " · " + L.T("history.score") + " " + sc : "")
            : "";

        Calls = [.. p.Calls.Select(c => new PastCallItem(c))];
        Chats = [.. p.Chats.Select(c => new ChatItem(c))];
        Notes = [.. p.Notes.Select(n => new NoteItem(n))];
        Owner = string.IsNullOrWhiteSpace(p.OwnerName)
            ? "" : L.T("card.owner", ("name", p.OwnerName));
    }

    public CallerProfile Profile { get; }
    public string Title { get; }
    public string Number { get; }
    public string Company { get; }
    public string Initials { get; }
    public string Seed { get; }
    public bool Known { get; }
    public string Stage { get; }
    public string StageColor { get; }
    /// <summary>
    /// Reading this property builds a brush from StageColor each time.
    /// </summary>
    public Microsoft.UI.Xaml.Media.Brush StageBrush => Ui.Solid(StageColor);

    public IReadOnlyList<DealItem> Deals { get; }
    public string DealsLine { get; }
    public string LastCallLine { get; }
    public string LastChatLine { get; }
    public string LastChatText { get; }
    public string LastChatIcon { get; }
    public string Summary { get; }
    public string SummaryMeta { get; }
    public IReadOnlyList<PastCallItem> Calls { get; }
    public IReadOnlyList<ChatItem> Chats { get; }
    public IReadOnlyList<NoteItem> Notes { get; }
    public string Owner { get; }

    /// <summary>
    /// An empty string counts as absent for each of these flags.
    /// </summary>
    public bool HasCompany => Company.Length > 0;
    public bool HasChat => LastChatText.Length > 0;
    public bool HasSummary => Summary.Length > 0;
    public bool HasDeals => Deals.Count > 0;
}
