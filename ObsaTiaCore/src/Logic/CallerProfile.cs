using ObsaTia.Core.Api;
using ObsaTia.Core.Text;
using System.Collections.Concurrent;

namespace ObsaTia.Core.Logic;

/// <summary>One past call &mdash; trimmed to what the card shows.</summary>
public sealed record PastCall(string Id, bool Outbound, bool Missed, DateTimeOffset At,
    double? TalkSeconds, string OperatorName, int? Score, string Summary);

/// <summary>One open deal as the card shows it, with its stage's place on the pipeline rail
/// (StagePos of StageCount; -1 and 0 when the stage is off the rail).</summary>
public sealed record DealView(string Id, string Title, long Amount, string Currency, string StageId,
    string StageName, string StageColor, string PipelineId, int StagePos, int StageCount);

/// <summary>
/// Everything the operator sees about who is on the line &mdash; gathered once per
/// call (or once per click), then rendered many times. Builds instantly from a
/// phone number; enriches asynchronously when the contact resolves, so a known
/// caller's name and deal appear without the card waiting on the network.
/// </summary>
public sealed class CallerProfile
{
    /// <summary>Who the sellers' CRM says this number belongs to, if anyone.</summary>
    public ContactDto? Contact { get; init; }

    /// <summary>The dialed number, always &mdash; even when nobody matched.</summary>
    public string Number { get; init; } = "";

    /// <summary>
    /// True whenever a CRM contact matched; an unknown caller has only Number.
    /// </summary>
    public bool Known => Contact is not null;

    /// <summary>The contact's name — or the formatted number for someone unknown.</summary>
    public string Title => Contact?.Name is { Length: > 0 } n ? n : Phone.Pretty(Number);

    /// <summary>Always a phone number, formatted — the subtitle under the name.</summary>
    public string NumberText => Phone.Pretty(Contact?.Phone ?? Number);

    /// <summary>
    /// Empty rather than null for an unknown caller, so the card can render it directly.
    /// </summary>
    public string Company => Contact?.Company ?? "";

    /// <summary>The open deals of this contact.</summary>
    public IReadOnlyList<DealView> OpenDeals { get; init; } = Array.Empty<DealView>();

    /// <summary>Recent calls &mdash; newest first.</summary>
    public IReadOnlyList<PastCall> Calls { get; init; } = Array.Empty<PastCall>();

    /// <summary>What this lead is worth in play: the sum of open deals.</summary>
    public long OpenAmount => OpenDeals.Sum(d => d.Amount);

    /// <summary>The most recent call, for the one-line "last time" in the card head.</summary>
    public PastCall? LastCall => Calls.FirstOrDefault(c => !c.Missed) ?? Calls.FirstOrDefault();

    /// <summary>The most recent conversation &mdash; newest first comes from the server, but
    /// sorted anyway so a reader can never be wrong about which channel is live.</summary>
    public ConversationDto? LastChat => Chats.OrderByDescending(c => c.LastMessageAt).FirstOrDefault();

    /// <summary>The newest non-empty call summary &mdash; the one line that most changes
    /// what the operator says in the first thirty seconds.</summary>
    public string LastSummary => Calls.Select(c => c.Summary)
        .FirstOrDefault(s => !string.IsNullOrWhiteSpace(s)) ?? "";

    /// <summary>
    /// Newest first by last message, at most three.
    /// </summary>
    public IReadOnlyList<ConversationDto> Chats { get; init; } = Array.Empty<ConversationDto>();

    /// <summary>The latest remarks people left on this contact &mdash; newest first.</summary>
    public IReadOnlyList<NoteDto> Notes { get; init; } = Array.Empty<NoteDto>();

    /// <summary>Who owns the contact in the CRM &mdash; the person you would call back.</summary>
    public string OwnerName { get; init; } = "";

    /// <summary>
    /// Falls back to the number when the contact has no name.
    /// </summary>
    public string Initials => Fmt.Initials(Contact?.Name, Number);

    /// <summary>
    /// A card with only the number; every list stays empty and Known is false.
    /// </summary>
    public static CallerProfile Unknown(string number) => new() { Number = number };

    /// <summary>Assemble a profile from already-fetched parts &mdash; the pure half of
    /// <see cref="LoadAsync"/>. Exposed so it can be verified without a server.</summary>
    public static CallerProfile Build(string number, ContactDto contact,
        IEnumerable<DealDto> deals, IEnumerable<ActivityDto> activity,
        IEnumerable<ConversationDto> chats,
        IReadOnlyDictionary<string, string> operatorNames, IEnumerable<PipelineDto> pipelines)
    {
        // Stage ids that appear in several pipelines keep the first occurrence, so a duplicate
        // never throws in ToDictionary.
        var stages = pipelines.SelectMany(p => p.Stages)
            .GroupBy(s => s.Id).ToDictionary(g => g.Key, g => g.First());

        // Position within the pipeline, in play-stages only —
        // lost sits beside the rail, not on it.
        var order = pipelines.SelectMany(p =>
            {
                // Lost stages are dropped before numbering, so a pipeline with stages at positions
                // 1, 2, 5 and a lost one yields positions 0, 1, 2 with a count of 3.
                var steps = p.Stages.Where(s => s.Kind != "lost").OrderBy(s => s.Position).ToList();
                return steps.Select((s, i) => (id: s.Id, pos: i, count: steps.Count));
            })
            .GroupBy(x => x.id).ToDictionary(g => g.Key, g => g.First());

        // Materialised once because both calls and notes enumerate the activity.
        var acts = activity.ToList();

        // Only the eight newest calls are kept; the score falls back to the first analysis that
        // carries one.
        var pastCalls = acts
            .Where(a => a.Kind == "call" && a.Call is not null)
            .Select(a => a.Call!)
            .OrderByDescending(c => c.StartedAt)
            .Take(8)
            .Select(c => new PastCall(c.Id, c.Outbound, c.Missed, c.StartedAt,
                c.TalkSeconds, c.OperatorId is not null && operatorNames.TryGetValue(c.OperatorId, out var n) ? n : "",
                // The card wants a number; the call may only carry an analysis.
                c.Score ?? c.Analyses?.FirstOrDefault(x => x.Score is not null)?.Score,
                c.Analyses?.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.Summary))?.Summary ?? ""))
            .ToList();

        // Contact here is always the non-null argument, so Known is true for every built profile.
        return new CallerProfile
        {
            Number = number,
            Contact = contact,
            OpenDeals = deals
                .Where(d => d.StageKind == "open")
                .Select(d =>
                {
                    // A deal whose stage is in no known pipeline still shows, with an empty stage
                    // name, a fixed colour and no rail position.
                    if (!stages.TryGetValue(d.StageId, out var st))
                        return new DealView(d.Id, d.Title, d.Amount, d.Currency, d.StageId, "", "#8B7BFF", d.PipelineId, -1, 0);
                    // A stage missing from the order map leaves o as default with a null id, which
                    // becomes position -1 and count 0.
                    order.TryGetValue(d.StageId, out var o);
                    return new DealView(d.Id, d.Title, d.Amount, d.Currency, d.StageId,
                        st.Name, st.Color, d.PipelineId, o.id is null ? -1 : o.pos, o.id is null ? 0 : o.count);
                })
                .ToList(),
            Calls = pastCalls,
            Notes = acts.Where(a => a.Kind == "note" && a.Note is not null)
                .Select(a => a.Note!)
                .OrderByDescending(n => n.CreatedAt)
                .Take(5)
                .ToList(),
            Chats = chats.OrderByDescending(c => c.LastMessageAt).Take(3).ToList(),
            OwnerName = contact?.OwnerId is not null
                        && operatorNames.TryGetValue(contact.OwnerId, out var o)
                ? o : "",
        };
    }

    /// <summary>
    /// Pull the CRM card for a dialed number. A caller the bridge has never seen
    /// still gets a usable card, just without the company around them.
    /// </summary>
    public static async Task<CallerProfile> LoadAsync(OperatorApi api, string number,
        IReadOnlyDictionary<string, string> operatorNames,
        IReadOnlyList<PipelineDto> pipelines, CancellationToken ct)
    {
        // Falls back to the raw input when normalisation yields nothing.
        var digits = Phone.Normalize(number) ?? number;
        ContactDto? contact = null;
        try
        {
            // Seven digits is the shortest number worth searching; anything shorter stays an
            // unknown caller without hitting the server.
            if (Phone.DigitsOf(digits).Length >= 7)
            {
                // Only three candidates are fetched; matching on the last nine digits ignores
                // country-code and trunk-prefix differences, and the first hit is the fallback
                // when none ends that way.
                var hits = await api.ContactsAsync(Phone.DigitsOf(digits), limit: 3, offset: 0, ct).ConfigureAwait(false);
                // Prefer the caller whose own number is exactly this one.
                contact = hits.Items.FirstOrDefault(c => Phone.DigitsOf(c.Phone).EndsWith(
                              Phone.DigitsOf(digits)[Math.Max(0, Phone.DigitsOf(digits).Length - 9)..]))
                          ?? hits.Items.FirstOrDefault();
            }
        }
        catch (ApiException) { /* unknown caller — render an empty card, never fail the call path */ }

        // The unknown card carries the normalised number, not the raw input.
        if (contact is null) return Unknown(digits);
        return await ForContactAsync(api, digits, contact, operatorNames, pipelines, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Profile for a contact already in hand &mdash; the tap-to-load path, where the
    /// operator picked a person rather than a number and there is nothing to normalise
    /// or search. API failures leave parts empty: a half-empty card beats a modal error.
    /// </summary>
    public static async Task<CallerProfile> ForContactAsync(OperatorApi api, string number, ContactDto contact,
        IReadOnlyDictionary<string, string> operatorNames, IReadOnlyList<PipelineDto> pipelines,
        CancellationToken ct = default)
    {
        // Each task carries its own empty fallback, so one failed request does not sink the card.
        static async Task<T> soft<T>(Task<T> t, T fallback)
        {
            // Only ApiException becomes the fallback; cancellation and other failures still
            // propagate out of WhenAll.
            try { return await t.ConfigureAwait(false); }
            catch (ApiException) { return fallback; }   // not our cancellation — that propagates
        }

        // All three requests start here, before anything is awaited, so they run in parallel
        // rather than one after another.
        var deals    = soft(api.DealsAsync(contact.Id, "open", false, 100, ct), new List<DealDto>());
        var activity = soft(api.ActivityAsync(contact.Id, limit: 40, ct), new List<ActivityDto>());
        var chats    = soft(api.ConversationsAsync(contact.Id, ct), new List<ConversationDto>());

        // Every task has completed after this, so reading Result below cannot block.
        await Task.WhenAll(deals, activity, chats).ConfigureAwait(false);

        return Build(number, contact, deals.Result, activity.Result, chats.Result,
            operatorNames, pipelines);
    }
}
