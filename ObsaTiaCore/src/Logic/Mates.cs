using ObsaTia.Core.Api;

namespace ObsaTia.Core.Logic;

/// <summary>
/// Reduces team-mate rows to a gauge state, a board label and a sort rank.
/// </summary>
public static class Mates
{
    /// One of my team reduced to its gauge colour. A mate off the bench is Offline, not silently
    /// Free — a dark cell must not read as an operator ready to be called.
    public static MateState StateOf(OperatorDto o)
    {
        // Offline is checked first, so an offline mate flagged busy or paused still reads as
        // Offline.
        if (!o.Online || o.Status == "offline") return MateState.Offline;
        // Busy outranks a pause: a mate on a call while paused shows as Busy.
        if (o.Busy) return MateState.Busy;
        if (o.Paused || o.Status == "break") return MateState.Break;
        return MateState.Free;
    }

    /// The label the board shows for a mate's state.
    public static string Label(this MateState s) => L.T(s switch
    {
        MateState.Free => "mate.free",
        MateState.Busy => "mate.busy",
        MateState.Break => "mate.break",
        _ => "mate.offline",
    });

    /// Free first, then the line that is speaking, then break, then away.
    public static int Order(MateState s) => s switch
    {
        MateState.Free => 0,
        MateState.Busy => 1,
        MateState.Break => 2,
        _ => 3,
    };
}
