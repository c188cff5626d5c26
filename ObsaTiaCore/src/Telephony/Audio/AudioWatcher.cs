using System.Runtime.InteropServices;
using ObsaTia.Core.Infra;
using static ObsaTia.Core.Coach.VoiceCaptureDsp;

namespace ObsaTia.Core.Telephony.Audio;

/// <summary>
/// Tells the phone when a sound device arrives, goes, changes state or becomes the default, through
/// Windows Core Audio's endpoint notifications. Windows reports one plug-in as several events, so they
/// are gathered into one call of the callback once they settle. Where Windows audio is absent it
/// watches nothing.
/// </summary>
[ComVisible(true), ClassInterface(ClassInterfaceType.None)]
internal sealed class AudioWatcher : AudioEndpoints.IMMNotificationClient, IDisposable
{
    private readonly Action<string> _onChange;
    private readonly Timer _settle;
    private readonly AudioEndpoints.IMMDeviceEnumerator? _enumerator;
    private string _reason = "";

    public AudioWatcher(Action<string> onChange)
    {
        _onChange = onChange;
        _settle = new Timer(_ => Run(), null, Timeout.Infinite, Timeout.Infinite);
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            var enumerator = AudioEndpoints.Enumerator();
            Marshal.ThrowExceptionForHR(enumerator.RegisterEndpointNotificationCallback(this));
            _enumerator = enumerator;
        }
        catch (Exception ex) { Log.Warn("audio: device changes are not watched: " + ex.Message); }
    }

    public void OnDeviceStateChanged(string id, int newState) => Fire("device state changed");
    public void OnDeviceAdded(string id) => Fire("device added");
    public void OnDeviceRemoved(string id) => Fire("device removed");
    public void OnDefaultDeviceChanged(int dataFlow, int role, string? defaultId) => Fire("default device changed");

    /// <summary>Volume, name and format changes need no new device.</summary>
    public void OnPropertyValueChanged(string id, PropertyKey key) { }

    /// <summary>Called on Core Audio's thread, which must not be held: only the timer is pushed back.</summary>
    private void Fire(string reason)
    {
        _reason = reason;
        try { _settle.Change(700, Timeout.Infinite); }
        catch (ObjectDisposedException) { /* stopping */ }
    }

    private void Run()
    {
        try { _onChange(_reason); }
        catch (Exception ex) { Log.Error("audio: device change handler failed", ex); }
    }

    public void Dispose()
    {
        try { _enumerator?.UnregisterEndpointNotificationCallback(this); } catch { /* ignore */ }
        _settle.Dispose();
    }
}
