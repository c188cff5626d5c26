using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using ObsaTia.Core.Infra;

namespace ObsaTia.Core.Telephony;

/// <summary>
/// Watches the machine for a network change or a resume from sleep and tells the phone service to rebuild its
/// transports. An address change, a Wi Fi roam, a VPN up or down, and waking from sleep all leave SIP
/// transports in a state that reads as registered while no inbound call is possible, so it has to be rebuilt.
/// </summary>
internal sealed class NetworkWatcher : IDisposable
{
    readonly Action<string> onChange;

    // .NET fires these in a burst (several per address and per interface change), and a transport rebuild is
    // itself network activity. Coalesce the burst into one rebuild after the churn has settled.
    readonly Timer debounce;

    public NetworkWatcher(Action<string> onChange)
    {
        this.onChange = onChange;
        // Bound here rather than at each use so the delegate passed to native code is created once
        // and lives as long as this watcher; a temporary delegate could be collected while the OS
        // still calls it.
        powerCallback = OnPower;

        // Created disarmed; only Fire arms it, and each Fire pushes the due time back, so a burst
        // of events yields one call to onChange.
        debounce = new Timer(_ => Run(), null, Timeout.Infinite, Timeout.Infinite);

        NetworkChange.NetworkAddressChanged += OnAddressChanged;
        NetworkChange.NetworkAvailabilityChanged += OnAvailabilityChanged;

        // Runs after the timer exists, because a resume callback calls Fire, which needs the
        // timer.
        RegisterResume();
    }

    public void Dispose()
    {
        // Unhooked first so no new change event can re-arm the timer while the rest is being torn
        // down.
        NetworkChange.NetworkAddressChanged -= OnAddressChanged;
        NetworkChange.NetworkAvailabilityChanged -= OnAvailabilityChanged;

        try
        {
            if (powerHandle != nint.Zero)
            {
                PowerUnregisterSuspendResumeNotification(powerHandle);
            }
        }
        catch
        {
            // ignore
        }
        // Cleared even when unregistering threw, so a second Dispose does not try to unregister
        // again.
        powerHandle = nint.Zero;

        // The pinned block is freed only after the OS registration is gone, since the OS holds a
        // pointer into it until then.
        if (powerParams.IsAllocated)
            powerParams.Free();

        debounce.Dispose();
    }

    /// <summary>
    /// Only the last reason before the timer fires survives; earlier reasons in the same burst are
    /// overwritten.
    /// </summary>
    string reason = "";

    void Run()
    {
        // Runs on a timer thread, so an exception here would have no caller to reach; it is logged
        // instead.
        try { onChange(reason); }
        catch (Exception ex) { Log.Error("network: change handler failed", ex); }
    }

    void OnAddressChanged(object? sender, EventArgs e) => Fire("address changed");
    /// <summary>
    /// Losing the network needs no rebuild; only its return does.
    /// </summary>
    void OnAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e) { if (e.IsAvailable) Fire("network available"); }

    void Fire(string reason)
    {
        this.reason = reason;
        // 1500 ms with no period: each event restarts the countdown, so the rebuild happens 1.5 s
        // after the last event of a burst.
        try { debounce.Change(1500, Timeout.Infinite); }
        catch (ObjectDisposedException) { /* shutting down */ }
    }

    // Resume from sleep. PowerRegisterSuspendResumeNotification is exported by powrprof.dll on every
    // supported Windows version this project runs on. AddressesChanged normally follows a resume, but
    // an explicit rebuild is the only guarantee, because a transport that has a dead socket still reports
    // itself as registered.
    private nint powerHandle;

    // Delegate and parameter block kept alive for the lifetime of the registration: the OS holds a raw
    // pointer into the parameter block, so it and the delegate behind it must never move or be collected.
    readonly DeviceNotifyCallback powerCallback;
    GCHandle powerParams;

    private const int DEVICE_NOTIFY_CALLBACK = 2;
    private const int PBT_APMRESUMESUSPEND = 7;      // resumed; user may or may not see it
    private const int PBT_APMRESUMEAUTOMATIC = 18;   // resumed on its own, nobody at the keyboard

    [StructLayout(LayoutKind.Sequential)]
    struct DeviceNotifySubscribeParameters
    {
        public nint Callback;
        public nint Context;
    }

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    delegate int DeviceNotifyCallback(nint context, int type, nint setting);

    [DllImport("powrprof.dll")]
    static extern uint PowerRegisterSuspendResumeNotification(int flags, nint recipient, out nint handle);

    [DllImport("powrprof.dll")]
    static extern uint PowerUnregisterSuspendResumeNotification(nint handle);

    void RegisterResume()
    {
        try
        {
            // The resume hook exists only on Windows; elsewhere only the NetworkChange events
            // drive rebuilds.
            if (!OperatingSystem.IsWindows())
                return;

            var parameters = new DeviceNotifySubscribeParameters
            {
                Callback = Marshal.GetFunctionPointerForDelegate(powerCallback),
            };
            // Pinned so the address handed to the OS stays fixed for the whole registration.
            powerParams = GCHandle.Alloc(parameters, GCHandleType.Pinned);

            // The callback parameter travels as a pointer to the parameter block, not as the block itself.
            var rc = PowerRegisterSuspendResumeNotification(
                DEVICE_NOTIFY_CALLBACK, powerParams.AddrOfPinnedObject(), out powerHandle);
            // A non-zero code leaves powerHandle at zero, so Dispose skips unregistering.
            if (rc != 0)
                Log.Warn($"network: resume notification not registered (error {rc})");
        }
        catch (Exception ex)
        {
            Log.Warn("network: resume notification not registered: " + ex.Message);
        }
    }

    int OnPower(nint context, int type, nint setting)
    {
        try
        {
            if (type == PBT_APMRESUMESUSPEND || type == PBT_APMRESUMEAUTOMATIC)
                Fire("resumed from sleep");
        }
        catch
        {
            // never let a managed exception cross the native boundary
        }
        // Returning 0 acknowledges the notification, including for power events that are ignored
        // here.
        return 0;
    }
}
