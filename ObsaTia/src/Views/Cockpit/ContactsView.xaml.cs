using ObsaTia.Core;
using ObsaTia.Core.Api;
using ObsaTia.Core.Infra;
using ObsaTia.Core.Logic;
using ObsaTia.Core.Session;
using ObsaTia.Core.Text;
using ObsaTia.UI;
using ObsaTia.ViewModels;
using ObsaTia.Views.Parts;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.Linq;

namespace ObsaTia.Views.Cockpit;

/// <summary>
/// The browsable phone book: every known customer, searchable. Picking one
/// opens the same 360 the call screen uses — the window is already up, so the
/// only missing piece is a profile, and the profile is one phone number away.
/// </summary>
public sealed partial class ContactsView : UserControl
{
    private readonly Workspace _ws;
    private readonly Action<string> _dial;
    private CancellationTokenSource? _cts;
    private List<ContactDto> _items = [];
    private string? _selected;

    private static Style S(string k) => (Style)Application.Current.Resources[k];

    public ContactsView(Workspace ws, Action<string> dial)
    {
        _ws = ws;
        _dial = dial;
        InitializeComponent();

        Title.Text = L.T("nav.contacts");
        Search.PlaceholderText = L.T("contacts.search");
        Empty.Text = L.T("contacts.empty");
        Pick.Text = L.T("contacts.pick");
        // The returned task is discarded. SearchAsync catches its own failures, so nothing escapes
        // to the handler.
        Search.TextChanged += (_, _) => SearchAsync(Search.Text);
        // On load the list fills for the box's text, empty unless a query was handed in, before
        // the operator types anything.
        Loaded += (_, _) => { Search.Focus(FocusState.Programmatic); SearchAsync(Search.Text); };
    }

    /// <summary>Replace the search text; the list follows it.</summary>
    public void SetQuery(string text) => Search.Text = text;

    /// <summary>The server's definition of "text to search".</summary>
    public static string Query(string text) => Fold.SearchQuery(text);

    // ── list ────────────────────────────────────────────────────────────

    private async Task SearchAsync(string text)
    {
        // Each search owns its own token. Cancelling the previous one ends its delay or request,
        // and that path exits silently through the OperationCanceledException catch.
        _cts?.Cancel();
        var cts = _cts = new CancellationTokenSource();
        try
        {
            // A keystroke-paced search: wait out the burst, then ask once.
            await Task.Delay(250, cts.Token);
            var q = Query(text);
            // An empty folded query is sent as null and asks for an unfiltered list. Only the
            // first 50 contacts are fetched (offset 0).
            var page = await _ws.Api.ContactsAsync(q.Length == 0 ? null : q, 50, 0, cts.Token);
            // A reply that lands after a newer keystroke is dropped here, so a slow older search
            // can never overwrite the list of a later one.
            if (cts.IsCancellationRequested) return;
            _items = page.Items;
            Render();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Log.Warn("contacts: " + ex.Message); }
    }

    private void Render()
    {
        List.Children.Clear();
        foreach (var c in _items) List.Children.Add(Row(c));
        // The empty notice sits in the same grid cell as the list. It is shown only when the
        // current page has no items.
        Empty.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private FrameworkElement Row(ContactDto c)
    {
        var g = new Grid { ColumnSpacing = 10, Height = 50 };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.Children.Add(new Avatar
        {
            Initials = Fmt.Initials(c.Name, c.Phone), Seed = c.Name, Size = 32,
            VerticalAlignment = VerticalAlignment.Center,
        });

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock
        {
            Text = c.Name.Length > 0 ? c.Name : Phone.Pretty(c.Phone),
            Style = S("X.Strong"), FontSize = 13.5,
        });
        // Blank company or phone parts are filtered out so the line never starts, ends or doubles
        // with a separator.
        text.Children.Add(new TextBlock
        {
            Text = string.Join(" · ", new[] { c.Company, Phone.Pretty(c.Phone) }
                .Where(x => !string.IsNullOrWhiteSpace(x))),
            Style = S("X.Lo"),
        });
        Grid.SetColumn(text, 1);
        g.Children.Add(text);

        // A Button, not a border: it carries focus and the pointer-enter the
        // other rows get for free, and it is the same control they use.
        var row = new Button
        {
            Style = S(c.Id == _selected ? "B.SideOn" : "B.Side"),
            Content = g,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(10, 0, 10, 0),
            CornerRadius = new CornerRadius(9),
        };
        row.Click += (_, _) => OpenAsync(c);
        return row;
    }

    private async Task OpenAsync(ContactDto c)
    {
        // The selection is recorded before re-rendering so the clicked row takes the "on" style at
        // once, before the profile loads.
        _selected = c.Id;
        Render();
        Pick.Visibility = Visibility.Collapsed;
        try
        {
            // The number falls back from its normalized form to the raw phone, then to an empty
            // string, so the profile lookup never receives null.
            var phone = Phone.Normalize(c.Phone) ?? c.Phone ?? "";
            var caller = await CallerProfile.ForContactAsync(
                _ws.Api, phone, c, _ws.OperatorNames, _ws.Pipelines, CancellationToken.None);
            if (_selected != c.Id) return; // a newer pick owns the detail pane
            // The same 360 the live-call screen renders — one implementation,
            // several callers.
            var vm = new DayVm(new Day(), _ws.Me, _ws.Company, Clock.UtcNow(),
                new CallerVm(caller));
            // The call button is offered only when the phone normalizes; otherwise null is passed
            // and the pane gets no dial action.
            var n = Phone.Normalize(c.Phone);
            Detail.Content = new Customer360(vm, false, false, false,
                n == null ? null : () => _dial(n));
        }
        catch (Exception ex) { Log.Warn("contact: " + ex.Message); }
    }
}
