using System;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
using ObsaTia.Core.Infra;

namespace ObsaTia.Services;

/// <summary>
/// Windows toasts through the App SDK's app notifications: the incoming-call toast with Answer and
/// Decline, and a plain one for news. A click comes back as <see cref="Invoked"/>(action, line).
/// </summary>
internal static class Toasts
{
    const string RingGroup = "ring";
    static bool _on;

    /// <summary>(action, line): "answer", "decline", or "open" for a click on the toast itself.
    /// Raised off the UI thread.</summary>
    public static event Action<string, string>? Invoked;

    public static void Init()
    {
        try
        {
            // The handler goes on before Register, as the App SDK asks.
            AppNotificationManager.Default.NotificationInvoked += (_, e) =>
                Invoked?.Invoke(e.Arguments.TryGetValue("action", out var a) ? a : "open",
                                e.Arguments.TryGetValue("line", out var l) ? l : "");
            AppNotificationManager.Default.Register();
            _on = true;
        }
        catch (Exception e) { Log.Warn("toasts: " + e.Message); }
    }

    public static void Unregister()
    {
        if (!_on) return;
        _on = false;
        try { AppNotificationManager.Default.Unregister(); }
        catch (Exception e) { Log.Warn("toasts: " + e.Message); }
    }

    /// <summary>The ring on a line, tagged with it so <see cref="Remove"/> takes it away.</summary>
    public static void Incoming(int lineId, string number, string carrier, string answer, string decline)
    {
        var line = lineId.ToString();
        var b = new AppNotificationBuilder()
            .SetScenario(AppNotificationScenario.IncomingCall)
            .AddArgument("action", "open").AddArgument("line", line)
            .AddText(number);
        // An unknown carrier is an empty text, which gets no line of its own.
        if (carrier.Length > 0) b.AddText(carrier);
        Show(b.AddButton(new AppNotificationButton(answer).AddArgument("action", "answer").AddArgument("line", line))
            .AddButton(new AppNotificationButton(decline).AddArgument("action", "decline").AddArgument("line", line))
            .SetTag(line).SetGroup(RingGroup)
            .BuildNotification());
    }

    public static void Remove(int lineId)
    {
        if (!_on) return;
        try { _ = AppNotificationManager.Default.RemoveByTagAndGroupAsync(lineId.ToString(), RingGroup); }
        catch (Exception e) { Log.Warn("toasts: " + e.Message); }
    }

    public static void Info(string title, string body) =>
        Show(new AppNotificationBuilder().AddArgument("action", "open").AddText(title).AddText(body).BuildNotification());

    static void Show(AppNotification n)
    {
        if (!_on) return;
        try { AppNotificationManager.Default.Show(n); }
        catch (Exception e) { Log.Warn("toasts: " + e.Message); }
    }
}
