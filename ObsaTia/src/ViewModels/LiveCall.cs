/*
 * Holds the bindable state of one call on a line. It is built from a PhoneCall, and each newer
 * snapshot passed to Update copies mute, hold and state while raising change notifications. Tick
 * formats the elapsed time into Timer. ConnectedUtc and CallId are overwritten only with non-null
 * values, so later snapshots without them keep the earlier values. TalkSeconds runs from
 * connection until EndedUtc, which is set from outside.
 */
using ObsaTia.Core;
using ObsaTia.Core.Telephony;
using ObsaTia.Core.Text;
using System;

namespace ObsaTia.ViewModels;

/// <summary>One connection on a line.</summary>
public sealed class LiveCall : Bindable
{
    private string _timer = "00:00";
    private bool _muted;
    private bool _held;
    private bool _remoteHold;
    private PhoneCall? _consult;
    private CallState _state;
    private string _notes = "";

    public LiveCall(PhoneCall c, CallerVm caller)
    {
        LineId = c.LineId;
        Inbound = c.Inbound;
        // Phone is preferred over Number when it is present.
        Number = c.Phone ?? c.Number;
        Caller = caller;
        StartedUtc = c.StartedUtc;
        // Reusing Update sets the first state and connection time the same way later snapshots do.
        Update(c, null);
    }

    public int LineId { get; }
    public bool Inbound { get; }
    public string Number { get; }
    public CallerVm Caller { get; set; }
    public DateTime StartedUtc { get; }
    public DateTime? ConnectedUtc { get; private set; }
    public DateTime? EndedUtc { get; set; }
    public string? CallId { get; set; }

    public string Timer
    {
        get => _timer;
        private set => Set(ref _timer, value);
    }

    public bool Muted
    {
        get => _muted;
        private set => Set(ref _muted, value);
    }

    public bool Held
    {
        get => _held;
        private set => Set(ref _held, value);
    }

    public bool RemoteHold
    {
        get => _remoteHold;
        private set => Set(ref _remoteHold, value);
    }

    public CallState State
    {
        get => _state;
        private set
        {
            // Set returns true only on a real change, and StateText is then re-raised because it
            // is derived from State.
            if (Set(ref _state, value))
                Raise(nameof(StateText));
        }
    }

    public PhoneCall? Consult
    {
        get => _consult;
        private set => Set(ref _consult, value);
    }

    public string Notes
    {
        get => _notes;
        set => Set(ref _notes, value);
    }

    /// <summary>The 5-step outcome bar.</summary>
    public bool[] Steps { get; } = new bool[5];

    /// <summary>
    /// Every other state shows as live, or as remote hold when the far side has held the call.
    /// </summary>
    public string StateText => State switch
    {
        CallState.Ringing => L.T("call.ringing"),
        CallState.Calling => L.T("call.calling"),
        CallState.Connecting => L.T("call.connecting"),
        CallState.Held => L.T("call.onHold"),
        _ => RemoteHold ? L.T("call.remoteHold") : L.T("call.live"),
    };

    /// <summary>Seconds of talk. Frozen once the call ends.</summary>
    public double TalkSeconds =>
        ConnectedUtc is { } from ? ((EndedUtc ?? DateTime.UtcNow) - from).TotalSeconds : 0;

    public void Update(PhoneCall c, PhoneCall? consult)
    {
        // A snapshot without a connection time keeps the one already recorded.
        if (c.ConnectedUtc is { } connected)
            ConnectedUtc = connected;
        if (c.CallId != null)
            CallId = c.CallId;
        Muted = c.Muted;
        Held = c.State == CallState.Held;
        RemoteHold = c.RemoteHold;
        State = c.State;
        Consult = consult;
        // This is raised even when State is unchanged, because RemoteHold can change on its own
        // and StateText reads it.
        Raise(nameof(StateText));
    }

    public void Tick(DateTime utcNow)
    {
        // Before connection the timer counts from StartedUtc, and after connection it counts from
        // ConnectedUtc.
        var from = ConnectedUtc ?? StartedUtc;
        // Negative spans clamp to 0, and PadLeft adds leading zeros until the text is at least
        // five characters, so a four-character duration gains one zero.
        Timer = Fmt.Duration(Math.Max(0, (utcNow - from).TotalSeconds)).PadLeft(5, '0');
    }
}
