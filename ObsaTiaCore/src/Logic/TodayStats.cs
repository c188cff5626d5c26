using System.Linq;
using ObsaTia.Core.Api;
using ObsaTia.Core.Text;

namespace ObsaTia.Core.Logic;

/// Today's numbers, built from the history rows the operator handled.
public sealed record TodayStats(int Calls, int Inbound, int Outbound, int Answered,
    double TalkSeconds, int Sales, long SalesAmount, DateTimeOffset? LastAnswered)
{
    /// Calls with talk time — the divisor for the average.
    public int TalkedCalls { get; init; }

    /// Talk over the talked calls, not over every call made today.
    public double AverageTalk => TalkedCalls == 0 ? 0 : TalkSeconds / TalkedCalls;

    /// <summary>
    /// Callers pass calls and won deals already filtered to this operator; only today's rows are
    /// counted here.
    /// </summary>
    public static TodayStats Compute(IEnumerable<CallDto> myCalls, IEnumerable<DealDto> myWonDeals, DateTimeOffset now)
    {
        var start = Fmt.TodayStart(now);
        var today = myCalls.Where(c => c.StartedAt >= start).ToList();

        var inbound = today.Count(c => !c.Outbound);
        var outbound = today.Count(c => c.Outbound);
        // "Answered" means an inbound call a human picked up.
        var answered = today.Where(c => !c.Outbound && c.AnsweredAt != null).ToList();
        // Both directions, like the talked-call count the average divides by.
        var talk = today.Sum(c => c.TalkSeconds ?? 0);
        // Null or zero talk time is excluded, so missed calls do not lower the average.
        var talked = today.Count(c => c.TalkSeconds is > 0);
        // Deals won since the start of the operator's local day.
        var won = myWonDeals.Where(d => d.ClosedAt is { } t && t >= start && d.StageKind == "won").ToList();
        // LastAnswered is null when no inbound call was picked up today, since Max would have
        // nothing to compare.
        return new(today.Count, inbound, outbound, answered.Count, talk, won.Count, won.Sum(d => d.Amount),
            answered.Count == 0 ? null : answered.Max(c => c.AnsweredAt))
        { TalkedCalls = talked };
    }
}
