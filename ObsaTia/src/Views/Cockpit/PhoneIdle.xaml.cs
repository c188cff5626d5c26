using System;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Shapes;
using Windows.System;
using ObsaTia.Core;
using ObsaTia.Core.Telephony;
using ObsaTia.Core.Text;
using ObsaTia.UI;
using ObsaTia.ViewModels;
using ObsaTia.Views.Parts;

namespace ObsaTia.Views.Cockpit;

/// <summary>The waiting room.</summary>
public sealed partial class PhoneIdle
{
    public DayVm Vm { get; }
    public PhoneIdle(DayVm vm)
    {
        // Vm is set before InitializeComponent so the x:Bind expressions on Vm in the markup see
        // it when the bindings first run.
        Vm = vm;
        InitializeComponent();

        // The one to call, stated like a phone bar rather than a scheduler:
        // name, why, how long they've waited.
        if (vm.Next is { } n)
        {
            NextFace.Initials = n.Initials; NextFace.Seed = n.Seed; NextFace.Unknown = n.Unknown;
            NextName.Text = n.Title; NextNumber.Text = n.Number;
            NextReason.Text = n.Reason; NextIcon.Kind = n.Icon; NextIcon.Style = n.KindIconStyle;
            NextWait.Text = n.Waiting;
        }
        else
        {
            // Nothing left in the queue — the card goes away and the listening
            // card takes its place.
            NextCard.Visibility      = Visibility.Collapsed;
            ListenCard.Visibility = Visibility.Visible;
        }

        // Keypad. The dialer below still takes a number typed at the keyboard;
        // the keypad is there so the dial code can be pressed in too.
        Dialpad.Fill(Keys, height: 40, press: d =>
        {
            // Each key press appends and moves the caret to the end, so digits always land after
            // what is already typed.
            DialBox.Text += d;
            DialBox.SelectionStart = DialBox.Text.Length;
        });
        DialBox.PlaceholderText           = L.T("dial.field");
        RegText.Text            = L.T("phone.ready");
        ToolTipService.SetToolTip(Later,     L.T("next.skip"));
        ToolTipService.SetToolTip(DialBox,   L.T("dial.paste"));
        ToolTipService.SetToolTip(PadToggle, L.T("dial.keypad") + "   Ctrl+D");
        ToolTipService.SetToolTip(DialCall,  L.T("next.call") + "   Enter");

        // Pasting a number into the dialer drops it in normalised, so the box
        // on screen is the number that will be dialled.
        DialBox.Paste         += (_, e) => PasteNumber(e);
        PadToggle.Click       += (_, _) => ToggleDialpad();
        DialCall.Click        += (_, _) => DialTyped();
        DialBox.KeyDown       += (_, e) =>
        { if (e.Key == VirtualKey.Enter) { e.Handled = true; DialTyped(); } };
        NextCall.Click        += (_, _) =>
        {
            // Only a queue entry marked CanCall raises the dial, and then with its own phone
            // rather than the displayed text.
            if (vm.Next is { CanCall: true } q) DialRequested?.Invoke(q.Q.Phone);
        };

        // The keypad starts in the last remembered state; toggling saves before redrawing, so the
        // setting survives a restart.
        ShowDialpad(App.Settings.DialpadOpen);
        TeamHost.Content = new Team(vm);
    }

    /// <summary>Keypad shrunk to a slim toggle, or kept open — remembered.</summary>
    public void ToggleDialpad()
    {
        App.Settings.DialpadOpen = !App.Settings.DialpadOpen;
        App.Settings.Save(); ShowDialpad(App.Settings.DialpadOpen);
        if (App.Settings.DialpadOpen) DialBox.Focus(FocusState.Programmatic);
    }
    void ShowDialpad(bool open)
    {
        Keys.Visibility  = open ? Visibility.Visible : Visibility.Collapsed;
        PadToggle.Style  = (Style)Application.Current.Resources[open ? "B.ChipOn" : "B.Line"];
    }

    /// <summary>
    /// Paste puts a recognised number into the dialer in its pretty form;
    /// anything else goes in trimmed.
    /// </summary>
    async void PasteNumber(TextControlPasteEventArgs e)
    {
        try
        {
            var data = Clipboard.GetContent();
            if (!data.Contains(StandardDataFormats.Text)) return;
            // Handled is set only once the clipboard is known to hold text, so a paste of anything
            // else falls through to the default behaviour.
            e.Handled = true;
            string text = await data.GetTextAsync();
            string? n   = Phone.Normalize(text);
            // If the number can't be normalised, the raw text goes in trimmed; MaxLength is not
            // applied to text set in code, so a long paste still lands whole.
            DialBox.Text = n is null ? text.Trim() : Phone.Pretty(n);
            DialBox.SelectionStart = DialBox.Text.Length;
        }
        catch { /* a paste that can't be read in is just a paste that doesn't */ }
    }

    public event Action<string>? DialRequested;
    void DialTyped()
    {
        // Whitespace-only input dials nothing and leaves the box unchanged; the box clears only
        // after a dial was raised.
        string n = DialBox.Text.Trim(); if (n.Length == 0) return;
        DialRequested?.Invoke(n);
        DialBox.Text = "";
    }

    /// <summary>Whether number entry is possible, from the phone's own report.</summary>
    public void SetRegistration(PhoneReg reg, string detail)
    {
        bool ready = reg == PhoneReg.Registered;
        RegPulse.Visibility = ready ? Visibility.Visible   : Visibility.Collapsed;
        RegDot.Visibility   = ready ? Visibility.Collapsed : Visibility.Visible;
        // Starting and Registering show a warm dot, every other unregistered state a hot one; when
        // registered the dot is hidden behind the pulse.
        RegDot.Style        = (Style)Application.Current.Resources[
            reg is PhoneReg.Starting or PhoneReg.Registering  ? "Dot.Warm" : "Dot.Hot"];
        RegText.Style       = (Style)Application.Current.Resources[ready ? "X.Good" : "X.Bad"];
        RegText.Text        = reg switch
        {
            PhoneReg.Registered                                  => L.T("phone.ready"),
            PhoneReg.Starting or PhoneReg.Registering            => L.T("phone.connecting"),
            PhoneReg.Off                                         => L.T("phone.off"),
            PhoneReg.Disabled                                    => L.T("phone.disabled"),
            PhoneReg.NoAccount                                   => L.T("phone.noAccount"),
            PhoneReg.EngineError                                 => L.T("phone.engine"),
            _                                                    => L.T("phone.failed"),
        };
        // The phone's own account message, when there is one, sits in the tooltip.
        ToolTipService.SetToolTip(RegText, detail.Length > 0 ? detail : null);
    }

    public TextBox DialField  => DialBox;
    public Button  DialButton => DialCall;
}
