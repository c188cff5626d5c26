/*
 * Builds the card for a ringing call from a CallerVm. The constructor fills the fixed texts and
 * key hints through L.T and sets the avatar. It then branches on c.Known: a known caller fills the
 * company, stage, first open deal, last call and summary rows, while an unknown number collapses
 * those rows and shows the carrier panel instead. The two buttons raise Answer and Decline, the
 * Enter storyboard starts on Loaded, and SetRingTime updates the ringing time afterwards.
 */
using ObsaTia.Core;
using ObsaTia.Core.Logic;
using ObsaTia.Core.Text;
using ObsaTia.UI;
using ObsaTia.ViewModels;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System.Linq;

namespace ObsaTia.Views.Parts
{
    /// <summary>
    /// Shown when a call arrives, before it is answered.
    ///
    /// <para>A known caller gets the full treatment — who they are, their company and stage, what
    /// is open with them, the last contact and the last thing said. An unknown number is said
    /// plainly, with the carrier.</para>
    /// </summary>
    public sealed partial class IncomingCard : UserControl
    {
        /// <summary>The call is answered.</summary>
        public event System.Action? Answer;

        /// <summary>The call is declined.</summary>
        public event System.Action? Decline;

        public IncomingCard(CallerVm c, string line, string answerKey, string declineKey)
        {
            // This must run first, because the named elements used below are only created by it.
            InitializeComponent();

            Kind.Text = L.T("incoming.title");
            LineText.Text = L.T("incoming.line", ("line", line));
            AnswerText.Text = L.T("incoming.answer");
            DeclineText.Text = L.T("incoming.decline");
            AnswerKey.Text = answerKey;
            DeclineKey.Text = declineKey;

            Face.Initials = c.Initials;
            Face.Seed = c.Seed;
            Face.Unknown = !c.Known;

            // The carrier is looked up once from the profile number and is shared by both
            // branches; an empty result means no carrier is known.
            var carrier = Phone.Carrier(c.Profile.Number);

            if (c.Known)
            {
                CallerName.Text = c.Title;
                Company.Text = c.Company;
                Company.Visibility = c.HasCompany ? Visibility.Visible : Visibility.Collapsed;
                StageDot.Fill = c.StageBrush;
                Stage.Text = c.Stage;
                Number.Text = c.Number;
                // The separator dot is added only for a non-empty carrier, so an unknown carrier
                // leaves no stray "·".
                Carrier.Text = carrier.Length > 0 ? $"· {carrier}" : "";

                // This is null when there are no open deals, and each deal field below falls back
                // on that null.
                var deal = c.Profile.OpenDeals.FirstOrDefault();
                // For example, 3 open deals give the deal.count text with n = 3, while zero or one
                // deal gives the single open-deal label.
                DealLabel.Text = c.Profile.OpenDeals.Count > 1
                    ? L.T("deal.count", ("n", c.Profile.OpenDeals.Count))
                    : L.T("incoming.openDeal");
                DealTitle.Text = deal?.Title ?? L.T("card.noDeals");
                // The amount is the profile-wide OpenAmount, not the first deal's own amount, and
                // it is formatted as UZS.
                DealAmount.Text = deal != null ? Fmt.Money(c.Profile.OpenAmount, "UZS") : "";
                DealStage.Text = deal?.StageName ?? "";
                // Without a deal, DealDot keeps whatever fill it already has.
                if (deal != null)
                    DealDot.Fill = Ui.Solid(deal.StageColor);

                var last = c.Profile.LastCall;
                // Each part after the time is optional: the operator appears only when its name is
                // non-empty, and the duration only when TalkSeconds is above zero. For example, an
                // empty operator with 0 seconds shows just the time.
                LastTouch.Text = last == null
                    ? L.T("incoming.firstTime")
                    : $"{Fmt.When(last.At)}{(string.IsNullOrEmpty(last.OperatorName) ? "" : $" · {last.OperatorName}")}" +
                      (last.TalkSeconds is > 0 ? $" · {Fmt.Duration(last.TalkSeconds)}" : "");

                Summary.Text = c.Summary;
                // One HasSummary check sets both the icon and the text through a chained
                // assignment.
                SummaryIcon.Visibility = Summary.Visibility = c.HasSummary ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                CallerName.Text = L.T("incoming.unknown");
                WhoRow.Visibility = Visibility.Collapsed;
                Number.Text = c.Number;
                // With no name to lead, the number takes the strong style at size 16.
                Number.Style = (Style)Application.Current.Resources["N.Strong"];
                Number.FontSize = 16;
                // The carrier moves to CarrierLine below, so it is cleared here.
                Carrier.Text = "";

                KnownPart.Visibility = Visibility.Collapsed;
                UnknownPart.Visibility = Visibility.Visible;
                // A known carrier gets a mobile tag only when Phone.IsMobile is true; otherwise
                // the unknown-carrier text is shown.
                CarrierLine.Text = carrier.Length > 0
                    ? carrier + (Phone.IsMobile(c.Profile.Number) ? " · " + L.T("incoming.mobile") : "")
                    : L.T("incoming.unknownCarrier");
                FirstLine.Text = L.T("incoming.firstTime");
                SaveHint.Text = L.T("incoming.saveHint");
            }

            // Loaded can fire again if the card is re-added to the tree, which replays the
            // entrance.
            Loaded += (_, _) => ((Storyboard)Resources["Enter"]).Begin();
            // The ?. calls make a click without subscribers do nothing.
            AnswerButton.Click += (_, _) => Answer?.Invoke();
            DeclineButton.Click += (_, _) => Decline?.Invoke();
        }

        /// <summary>Shows how long the call has been ringing.</summary>
        public void SetRingTime(string text) => RingTime.Text = text;
    }
}
