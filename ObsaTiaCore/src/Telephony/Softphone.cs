/*
 * Declares the softphone surface: two sound-device entry points imported from the pjsua2 native
 * library with the Cdecl convention, the IPhone contract through which callers read a snapshot,
 * subscribe to change and event notifications and drive calls by line id, and enums for call,
 * line, registration, ring, microphone and stall states. Several public enums have an internal
 * twin with members in the same order, so their numeric values line up.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using ObsaTia.Core.Api;

namespace ObsaTia.Core.Telephony
{
    internal static class PjNative
    {
        /// <summary>
        /// Parameters cross as plain ints and a uint, with forceReopen passed as an int rather than
        /// a bool.
        /// </summary>
        [DllImport("pjsua2", CallingConvention = CallingConvention.Cdecl)]
        public static extern int absgo_snd_set(int captureDev, int playbackDev, uint mode, int forceReopen);

        [DllImport("pjsua2", CallingConvention = CallingConvention.Cdecl)]
        public static extern int absgo_snd_is_active();
    }

    internal enum CallDir { In, Out }

    public enum CallState { Ringing, Calling, Connecting, Connected, Held }

    public interface IPhone : IDisposable
    {
        PhoneSnapshot Snapshot { get; }
        event Action<PhoneSnapshot>? Changed;
        event Action<PhoneEvent>? Event;
        void Start();
        void Apply(DesktopConfigDto? config);
        void SetEnabled(bool on);
        void Answer(int lineId);
        void AnswerRinging();
        void Decline(int lineId);
        void Hangup(int lineId);
        void HangupCurrent();
        void Dial(string number);
        void ToggleMute();
        void ToggleHold(int lineId);
        void Dtmf(int lineId, string digit);
        void BlindTransfer(int lineId, string target);
        void StartConsult(int lineId, string target);
        void CompleteConsult(int lineId);
        void CancelConsult(int lineId);
        void SetAudio(string? microphone, string? speaker, bool ringAllOutputs);
        void RefreshAudio();
    }

    internal enum LineState { Ringing, Calling, Connecting, Connected, Held }

    internal enum MicCheck { None, Reopen, Warn }

    public enum PhoneEventKind { Incoming, Answered, Ended, TransferDone, TransferFailed, Error }

    public enum PhoneReg { Starting, NoAccount, Registering, Registered, Failed, Disabled, EngineError, Off }

    /// <summary>
    /// Same members in the same order as PhoneReg, so a cast by value carries each state across.
    /// </summary>
    internal enum RegState { Starting, NoAccount, Registering, Registered, Failed, Disabled, EngineError, Off }

    internal enum RingMode { Silent, Ring, Waiting }

    internal enum SipEventKind { IncomingCall, Answered, CallEnded, TransferDone, TransferFailed, Error }

    internal enum StaleAction { None, EndRing, EndNoMedia }

    internal enum StallAction { None, Warn, Restart }
}
