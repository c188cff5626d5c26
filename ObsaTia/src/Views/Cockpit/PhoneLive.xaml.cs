/*
 * Shows one live call: caller identity, a recording row, notes, call controls and a consult card.
 * The constructor fills the labels and wires each button to an IPhone command on the call's line.
 * It then subscribes Render to the call's property changes, so the timer, button styles, wave
 * indicators and consult card follow the call state; Unloaded removes that subscription. Choosing
 * a colleague in the embedded team list opens a menu for a blind transfer or a consult, and the
 * consult card's buttons join or cancel that consult.
 */
using ObsaTia.Core;
using ObsaTia.Core.Telephony;
using ObsaTia.UI;
using ObsaTia.ViewModels;
using ObsaTia.Views.Parts;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using System;
using System.ComponentModel;

namespace ObsaTia.Views.Cockpit;

public sealed partial class PhoneLive : UserControl
{
    private readonly LiveCall _call;
    private readonly IPhone _phone;

    /// <summary>
    /// Casts the application resource under key k to a Style; Render uses it to swap button looks.
    /// </summary>
    static Style S(string k) => (Style)Application.Current.Resources[k];

    public PhoneLive(DayVm vm, LiveCall call, IPhone phone, bool recording, Action? saveContact = null)
    {
        _call = call; _phone = phone;
        InitializeComponent();

        var c = call.Caller;
        RecText.Text = L.T("call.recording");
        RecRow.Visibility = recording ? Visibility.Visible : Visibility.Collapsed;
        Face.Initials = c.Initials; Face.Seed = c.Seed; Face.Unknown = !c.Known;
        Who.Text = c.Title; Number.Text = c.Number;
        CustomerLane.Text = L.T("call.customer"); YouLane.Text = L.T("call.you");
        NotesTitle.Text = L.T("call.notesTitle");
        Notes.PlaceholderText = L.T("call.notes"); Notes.Text = call.Notes;
        Notes.TextChanged += (_, _) => _call.Notes = Notes.Text;
        JoinButton.Content = L.T("transfer.join"); CancelConsultButton.Content = L.T("transfer.cancel");

        // The save-contact button is made visible here only when a callback is supplied.
        if (saveContact is not null)
        {
            SaveContact.Visibility = Visibility.Visible;
            SaveContactText.Text = L.T("call.addContact");
            SaveContact.Click += (_, _) => saveContact();
        }

        Tip(MuteButton, L.T("call.mute"), "Num *");
        Tip(HoldButton, L.T("call.hold"), "Num /");
        Tip(KeysButton, L.T("call.keypad"));
        Tip(TransferButton, L.T("call.transfer"));
        Tip(EndButton, L.T("call.end"), "Num −");

        MuteButton.Click += (_, _) => _phone.ToggleMute();
        HoldButton.Click += (_, _) => _phone.ToggleHold(_call.LineId);
        EndButton.Click += (_, _) => _phone.Hangup(_call.LineId);
        KeysButton.Flyout = Keypad();

        // This button only scrolls the team list into view; the transfer itself starts from Pick.
        TransferButton.Click += (_, _) => TeamHost.StartBringIntoView();
        JoinButton.Click += (_, _) => _phone.CompleteConsult(_call.LineId);
        CancelConsultButton.Click += (_, _) => _phone.CancelConsult(_call.LineId);

        // Every team member's pick handler is pointed at this panel before the Team view is built,
        // so a pick reaches Pick below.
        foreach (var m in vm.Team) m.OnPick = Pick;
        TeamHost.Content = new Team(vm, transferHint: true);

        void OnChange(object? s, PropertyChangedEventArgs e) => Render();
        _call.PropertyChanged += OnChange;
        // The panel is rebuilt, not reused, so a discarded one lets go of the call.
        Unloaded += (_, _) => _call.PropertyChanged -= OnChange;
        Render();
    }

    /// <summary>
    /// With a key, the shortcut follows the text after three spaces, so text T and key "Num *" give
    /// "T   Num *".
    /// </summary>
    static void Tip(Button b, string text, string? key = null)
        => ToolTipService.SetToolTip(b, key is null ? text : $"{text}   {key}");

    void Render()
    {
        Timer.Text = _call.Timer;
        LiveText.Text = _call.StateText;

        // An active mute or hold shows the "B.CtlOn" style; otherwise "B.Ctl".
        MuteButton.Style = S(_call.Muted ? "B.CtlOn" : "B.Ctl");
        HoldButton.Style = S(_call.Held ? "B.CtlOn" : "B.Ctl");

        // The customer's wave runs only while neither side holds; yours only while you neither
        // hold nor mute.
        WaveCustomer.Live = !_call.Held && !_call.RemoteHold;
        WaveYou.Live = !_call.Held && !_call.Muted;

        if (_call.Consult is { } k)
        {
            ConsultCard.Visibility = Visibility.Visible;
            // Falls back to the number when the consulted party has no display name, and adds a
            // calling suffix until the consult leg is connected.
            ConsultText.Text = L.T("transfer.consulting", ("who", k.Display.Length > 0 ? k.Display : k.Number))
                + (k.State == CallState.Connected ? "" : " · " + L.T("call.calling"));
            // Joining is allowed only once the consult leg is connected.
            JoinButton.IsEnabled = k.State == CallState.Connected;
        }
        else ConsultCard.Visibility = Visibility.Collapsed;
    }

    /// Offers a blind or an attended transfer to the picked colleague.
    void Pick(MateVm m)
    {
        if (string.IsNullOrEmpty(m.Ext)) return;   // no number to call
        var f = new MenuFlyout();
        var blind = new MenuFlyoutItem
            { Text = L.T("transfer.blind", ("who", m.Name)), Icon = new FontIcon { Glyph = "\uE8AB" } };
        blind.Click += (_, _) => _phone.BlindTransfer(_call.LineId, m.Ext);
        var attended = new MenuFlyoutItem
            { Text = L.T("transfer.attended", ("who", m.Name)), Icon = new FontIcon { Glyph = "\uE717" } };
        attended.Click += (_, _) => _phone.StartConsult(_call.LineId, m.Ext);
        f.Items.Add(blind); f.Items.Add(attended);
        // The menu opens anchored to the team list the colleague was picked from.
        f.ShowAt(TeamHost);
    }

    /// Tone keypad for the running call.
    Flyout Keypad()
    {
        var grid = new Grid();
        grid.ColumnSpacing = grid.RowSpacing = 6; grid.Width = 200;
        // The callback sends each digit it reports as DTMF on this call's line.
        Dialpad.Fill(grid, 40, d => _phone.Dtmf(_call.LineId, d));
        return new Flyout { Content = grid };
    }
}
