/*
 * Row models for a home screen. Most of them are built once in a constructor from one data
 * transfer object and expose ready-to-bind text, flags, brushes and styles. Their values do not
 * change after construction. Styles resolves style keys from the application's resources each time
 * a style property is read, both here and in DayVm.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using ObsaTia.Core;
using ObsaTia.Core.Api;
using ObsaTia.Core.Logic;
using ObsaTia.Core.Text;
using ObsaTia.UI;

namespace ObsaTia.ViewModels;

internal static class Styles
{
    /// <summary>
    /// The resource under the key must be a Style, or the cast throws.
    /// </summary>
    public static Style Get(string key) => (Style)Application.Current.Resources[key];
}

public sealed class CallbackItem
{
    public CallbackItem(TaskDto t, DateTimeOffset now)
    {
        Task = t;
        Phone = t.ContactPhone ?? "";
        // Without a contact name, the formatted phone becomes the title and Meta shows the
        // unknown-caller label instead of the phone. With a name, Meta carries the formatted
        // phone.
        Title = string.IsNullOrWhiteSpace(t.ContactName) ? Core.Text.Phone.Pretty(Phone) : t.ContactName!;
        var at = L.T("home.missedAt", ("t", Fmt.Clock(t.CreatedAt)));
        Meta = string.IsNullOrWhiteSpace(t.ContactName) ? L.T("incoming.unknown") + " · " + at : Core.Text.Phone.Pretty(Phone) + " · " + at;
        Initials = Fmt.Initials(t.ContactName, Phone);
        // Seed is the contact name when one is present, otherwise the raw phone.
        Seed = string.IsNullOrWhiteSpace(t.ContactName) ? Phone : t.ContactName!;
        Known = !string.IsNullOrWhiteSpace(t.ContactName);
    }
    public TaskDto Task { get; }
    public string Phone { get; }
    public string Title { get; }
    public string Meta { get; }
    public string Initials { get; }
    public string Seed { get; }
    public bool Known { get; }
    public string CallLabel => L.T("action.callBack");
}

public sealed class TaskItem
{
    public TaskItem(TaskDto t, DateTimeOffset now)
    {
        Task = t;
        Title = t.Title;
        // A due time exactly equal to now is not overdue. A missing due time is never overdue and
        // gives an empty Due.
        Overdue = t.DueAt is { } d && d < now;
        Due = t.DueAt switch
        {
            null => "",
            var d2 when !Overdue => L.T("home.due", ("t", Fmt.Clock(d2.Value))),
            var d2 => L.T("home.overdue") + " · " + Fmt.Clock(d2.Value),
        };
        Who = t.ContactName;
        Phone = t.ContactPhone ?? "";
    }
    public TaskDto Task { get; }
    public string Title { get; }
    public string Who { get; }
    public string Due { get; }
    public string Phone { get; }
    public bool Overdue { get; }
    public bool HasPhone => Phone.Length > 0;
    public Style? DueStyle => Overdue ? Styles.Get("T.CaptionDanger") : Styles.Get("T.Caption");
}

public sealed class CampaignItem
{
    public CampaignItem(CampaignDto c)
    {
        Name = c.Name;
        Waiting = L.T("home.campaign.waiting", ("n", Fmt.Int(c.Stats.Pending)));
        Done = Fmt.Int(c.Stats.Done) + " / " + Fmt.Int(c.Stats.Total);
        // Gives a percentage from 0 to 100 when Done is at most Total: 30 done of 120 gives 25.0.
        // The 100.0 factor forces double division, and a zero Total gives 0 instead of dividing by
        // zero.
        Progress = c.Stats.Total == 0 ? 0.0 : 100.0 * c.Stats.Done / c.Stats.Total;
    }
    public string Name { get; }
    public string Waiting { get; }
    public string Done { get; }
    public double Progress { get; }
}

public sealed record Metric(string Icon, string Label, string Value, string Sub);

public sealed class DealItem
{
    public DealItem(DealView d)
    {
        Title = d.Title;
        Stage = d.StageName;
        Amount = Fmt.Money(d.Amount, d.Currency);
        StageBrush = Ui.Solid(d.StageColor);
    }
    public string Title { get; }
    public string Stage { get; }
    public string Amount { get; }
    public Brush StageBrush { get; }
}

public sealed class PastCallItem
{
    public PastCallItem(PastCall c)
    {
        // A missed call gets the missed icon even when it was outbound, and its Who and Duration
        // are replaced or blank. Otherwise the direction picks the icon.
        Icon = c.Missed ? "phone-x" : c.Outbound ? "phone-outgoing" : "phone-incoming";
        When = Fmt.When(c.At);
        Who = c.Missed ? L.T("history.missedCall") : c.OperatorName;
        Duration = c.Missed ? "" : Fmt.Duration(c.TalkSeconds);
        Score = c.Score?.ToString() ?? "";
        HasScore = c.Score != null;
        Missed = c.Missed;
        // A missing score counts as 0. Only scores of 80 and above are good, so 80 is good and 79
        // is fair.
        ScoreGood = (c.Score ?? 0) >= 80;
    }

    public string Icon { get; }
    public string When { get; }
    public string Who { get; }
    public string Duration { get; }
    public string Score { get; }
    public bool HasScore { get; }
    public bool ScoreGood { get; }
    public bool Missed { get; }

    public Style? IconStyle => Styles.Get(Missed ? "Icon.Danger" : "Icon.Muted");
    public Style? ScoreStyle => Styles.Get(ScoreGood ? "T.ScoreGood" : "T.ScoreFair");
    public Visibility ScoreVisibility => HasScore ? Visibility.Visible : Visibility.Collapsed;
}

public sealed class ChatItem
{
    public ChatItem(ConversationDto c)
    {
        // Channel kinds must match these exact lowercase strings. Any other value gets a generic
        // icon and an empty Channel name.
        Icon = c.ChannelKind switch
        {
            "telegram" => "telegram-logo",
            "instagram" => "instagram-logo",
            "whatsapp" => "whatsapp-logo",
            "messenger" => "messenger-logo",
            _ => "chat-circle-text"
        };
        Channel = c.ChannelKind switch
        {
            "telegram" => "Telegram",
            "instagram" => "Instagram",
            "whatsapp" => "WhatsApp",
            "messenger" => "Messenger",
            _ => ""
        };
        Text = "«" + c.LastMessage + "»";
        // The assignee is appended only when it is not blank.
        Meta = Channel + " · " + Fmt.When(c.LastMessageAt)
               + (string.IsNullOrWhiteSpace(c.AssigneeName) ? "" : " · " + c.AssigneeName);
    }

    public string Icon { get; }
    public string Channel { get; }
    public string Text { get; }
    public string Meta { get; }
}

public sealed class NoteItem
{
    public NoteItem(NoteDto n)
    {
        Body = n.Body;
        When = Fmt.When(n.CreatedAt);
    }
    public string Body { get; }
    public string When { get; }
}
