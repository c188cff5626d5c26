/*
 * A sign-in screen whose host supplies the actual login through the Submit delegate. The
 * constructor wires the language switch, the remember toggle and the keyboard shortcuts, then
 * fills every label from L.T once. SendAsync guards against overlapping attempts with _busy,
 * checks the fields, locks the button, awaits Submit and shows any returned message. Choosing a
 * language saves it, applies it with L.Set and raises LanguageChanged; the labels here are
 * assigned only in the constructor, so this handler does not refresh them.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ObsaTia.Core;
using ObsaTia.Services;
using ObsaTia.UI;
using ObsaTia.ViewModels;
using ObsaTia.Views.Cockpit;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace ObsaTia.Views.Parts;

public sealed partial class SignInStage : UserControl, IComponentConnector
{
    /// <summary>
    /// Starts true in the constructor, flips on each toggle click, and is passed as the third
    /// argument to Submit.
    /// </summary>
    bool _remember;
    /// <summary>
    /// True only while Submit is being awaited, so a second click or Enter press cannot start
    /// another attempt.
    /// </summary>
    bool _busy;

    // Login is asynchronous: the stage stays up until the server answers.
    // Returns null when signed in or a message to show here.
    public Func<string, string, bool, Task<string>> Submit { get; set; }

    /// <summary>The UZ/RU switch in the corner: the stage raises it after
    /// pushing the new language into App.Settings + L.Set.</summary>
    public event Action? LanguageChanged;

    public SignInStage(CallerVm caller, bool dark, bool shots)
    {
        _remember = true;
        RequestedTheme = dark ? ElementTheme.Dark : ElementTheme.Light;
        InitializeComponent();

        // The handler saves the setting before calling L.Set and raising the event, so listeners
        // already see the new language.
        LangHost.Content = SettingsView.Segments(
            new[] { ("uz", "Oʻzbekcha"), ("ru", "Русский") }, L.Lang, lang =>
            {
                App.Settings.Lang = lang;
                App.Settings.Save();
                L.Set(lang);
                LanguageChanged?.Invoke();
            });

        // On, the check is visible with the RememberOn brush and no border; off, the check is
        // collapsed with no background and a 1.5 border.
        RememberToggle.Click += (_, _) =>
        {
            _remember = !_remember;
            RememberCheck.Visibility = _remember ? Visibility.Visible : Visibility.Collapsed;
            RememberBox.Background = _remember
                ? (Microsoft.UI.Xaml.Media.Brush)Resources["RememberOn"] : null;
            RememberBox.BorderThickness = new Microsoft.UI.Xaml.Thickness(_remember ? 0 : 1.5);
        };

        SubmitButton.Click += async (_, _) => await SendAsync();
        // Enter in the password box submits, while Enter in the login box only moves focus to the
        // password box.
        PasswordBox.KeyDown += async (_, e) => { if (e.Key == Windows.System.VirtualKey.Enter) await SendAsync(); };
        LoginBox.KeyDown += (_, e) =>
        {
            if (e.Key == Windows.System.VirtualKey.Enter) PasswordBox.Focus(FocusState.Programmatic);
        };

        // Screenshot runs only — prefill the demo account and keep focus off the fields.
        if (shots) { LoginBox.Text = "demo.operator"; PasswordBox.Password = "operator-pass-1"; }
        // Focus is requested in Loaded, once the box is in the visual tree.
        Loaded += (_, _) => { if (!shots) LoginBox.Focus(FocusState.Programmatic); };

        // The left caption is window chrome: only a shots pass draws stand-ins for it.
        CaptionStandIns.Visibility = shots ? Visibility.Visible : Visibility.Collapsed;
        Headline.Text = L.T("signin.a.title");
        Lede.Text = L.T("signin.a.text");
        Title.Text = L.T("signin.title");
        Subtitle.Text = L.T("signin.subtitle");
        LoginLabel.Text = L.T("signin.login");
        PasswordLabel.Text = L.T("signin.password");
        Remember.Text = L.T("signin.remember");
        SubmitText.Text = L.T("signin.submit");
        StatLabel1.Text = L.T("kpi.calls") + " · " + L.T("period.today").ToLowerInvariant();
        StatLabel2.Text = L.T("kpi.sales");
        StatValue2.Text = L.T("mot.streak", ("n", 4));
        PreviewSpark.Values = new List<double> { 4, 7, 9, 6, 8, 4 };
        if (!dark)
        {
            // In the light theme both glows are replaced; the first argument is alpha, so 38 of
            // 255 is faint.
            GlowA.Color = Color.FromArgb(38, 91, 61, 245);
            GlowB.Color = Color.FromArgb(28, 14, 167, 101);
        }
        // The incoming call card as a preview.
        Preview.Content = new IncomingCard(caller, L.T("line.sales"), "Num +", "Num −");
    }

    /// <summary>The region the window drags by.</summary>
    public FrameworkElement DragRegion => TitleBar;

    async Task SendAsync()
    {
        // Returns silently when an attempt is already running or no Submit handler is set.
        if (_busy || Submit == null) return;
        // The login is trimmed, so a login of only spaces counts as empty, but the password is not
        // trimmed.
        if (LoginBox.Text.Trim().Length == 0 || PasswordBox.Password.Length == 0)
        {
            ShowError(L.T("signin.fill")); return;
        }
        _busy = true;
        SubmitButton.IsEnabled = false;
        Error.Visibility = Visibility.Collapsed;
        SetSubmitBusy(true);
        // A null result means success and leaves the stage as it is; any string is shown as the
        // error.
        var err = await Submit(LoginBox.Text, PasswordBox.Password, _remember);
        _busy = false;
        SetSubmitBusy(false);
        SubmitButton.IsEnabled = true;
        if (err != null) ShowError(err);
    }

    void SetSubmitBusy(bool busy)
    {
        SubmitText.Text = busy ? L.T("signin.busy") : L.T("signin.submit");
    }

    void ShowError(string text)
    {
        Error.Text = text;
        Error.Visibility = Visibility.Visible;
    }
}
