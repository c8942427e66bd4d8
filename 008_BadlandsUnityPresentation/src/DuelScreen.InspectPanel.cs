using System;
using System.Collections.Generic;
using System.Text;
using Badlands.Client.Session;
using Badlands.Client.Wire;
using UnityEngine;
using UnityEngine.UIElements;

namespace Badlands.Unity.Presentation
{
    public sealed partial class DuelScreen : IDisposable
    {
        /// <summary>
        /// One printed effect in the inspect panel. Only an effect with an affordance waiting
        /// on it can be clicked, and clicking it declares that affordance.
        /// </summary>
        private Button Row(PrintedEffect span, PrintedEffect printed, PlayAffordance declaring, Func<string, string> shown)
        {
            // Each row gets a fresh number from the running rows counter, so no two effect rows
            // share a name.
            var row = new Button { name = "inspect-effect-" + Number(rows++) };
            row.AddToClassList("btn");
            row.AddToClassList("btn--glass");
            row.AddToClassList(InspectEffectClass);
            row.Add(Plated("plate--glass-edge"));
            var body = Plated("plate--glass");
            body.AddToClassList("plate--inset-1");
            row.Add(body);
            // A row with nothing to declare ignores the pointer entirely, so clicks fall through
            // to whatever lies beneath rather than landing on a dead button.
            if (declaring != null)
            {
                row.AddToClassList(InspectLiveClass);
                var wash = new VisualElement();
                wash.AddToClassList("inspect-effect__wash");
                // The wash, tag and text layers ignore picking so a click anywhere on a live row
                // reaches the button itself.
                wash.pickingMode = PickingMode.Ignore;
                row.Add(wash);
                var tag = new VisualElement();
                tag.AddToClassList("chip");
                tag.AddToClassList("chip--cut");
                tag.AddToClassList("inspect-effect__tag");
                tag.pickingMode = PickingMode.Ignore;
                tag.Add(Plated("plate--primary"));
                var label = new Label(Narration.Say(Phrase.InspectDeclare));
                label.AddToClassList("t-display");
                label.AddToClassList(InspectTagLabelClass);
                label.pickingMode = PickingMode.Ignore;
                tag.Add(label);
                row.Add(tag);
                // The affordance rides on userData so code that walks the rows can find what each
                // one declares without the closure.
                row.userData = declaring;
                row.clicked += () => Declare(declaring);
            }
            else
            {
                row.pickingMode = PickingMode.Ignore;
            }
            var text = new VisualElement();
            text.AddToClassList("inspect-effect__text");
            text.pickingMode = PickingMode.Ignore;
            // Text falls back to the span's own lines where no printed effect is given, since
            // printed may be null here.
            var lines = QuestText.Written(printed?.Lines, span.Lines, shown);
            for (var i = 0; i < lines.Length; i++)
            {
                var label = new Label(lines[i].Text);
                label.AddToClassList("t-body");
                label.AddToClassList(InspectEffectLineClass);
                label.pickingMode = PickingMode.Ignore;
                text.Add(QuestText.Set(lines[i].Part, label));
            }
            row.Add(text);
            return row;
        }

        private void Declare(PlayAffordance declaring)
        {
            // The panel closes before the choice is raised, so a handler that opens another view
            // does not find the inspect panel still up.
            CloseInspect();
            Chosen?.Invoke(declaring.Offered);
        }

        /// <summary>The one affordance on the card for this trigger, or nothing — if two effects are
        /// waiting on the same window there is no single thing the card can be declared for, so it
        /// is not declared at all.</summary>
        private static PlayAffordance Declaring(CardEntity card, Badlands.Client.Wire.Trigger trigger)
        {
            // Two matches return null at once instead of picking one. With no match the result is
            // also null, and a card with no plays yields null as well.
            PlayAffordance found = null;
            foreach (var play in card.Plays)
            {
                var waiting = Waiting(play.Action);
                if (waiting == null || waiting.Trigger != trigger) continue;
                if (found != null) return null;
                found = play;
            }
            return found;
        }

        /// <summary>
        /// Only these two actions wait on a trigger. Any other action is skipped by Declaring,
        /// however it is timed.
        /// </summary>
        private static PendingTrigger Waiting(DuelAction action)
        {
            if (action is DuelAction.FireTrigger fire) return fire.Trigger;
            if (action is DuelAction.UseQuickEffect hotkey) return hotkey.Effect;
            return null;
        }

        private static List<PrintedEffect> Under(PrintedText printed, Badlands.Client.Wire.Trigger trigger)
        {
            var found = new List<PrintedEffect>();
            foreach (var span in printed.Effects)
                if (span.Trigger == trigger) found.Add(span);
            return found;
        }

        /// <summary>
        /// Everything currently on the card: its equipment, its statuses, the statuses held on it,
        /// the stat contributions and the abilities it has.
        /// </summary>
        private List<string> OnThisCard(CardEntity card, CardView view, EffectiveView effective)
        {
            var said = new List<string>();
            foreach (var worn in card.AttachedEquipment)
                said.Add(Narration.Say(Phrase.InspectEquippedWith, "card", Narration.Card(worn.DisplayName)));
            foreach (var status in view.Statuses)
                said.Add(Status(status, held: false));
            // Equipment and the card's own statuses are listed even without an effective view.
            // Held statuses, contributions and abilities need one.
            if (effective == null) return said;
            foreach (var status in effective.HeldStatuses)
                said.Add(Status(status, held: true));
            var stats = effective.Stats;
            if (stats == null) return said;
            foreach (var share in stats.Contributions)
            {
                // Contributions that change nothing come back null and are left out, so a zero
                // share adds no empty line.
                var line = Contribution(share);
                if (line != null) said.Add(line);
            }
            if (stats.Abilities.Count > 0)
                said.Add(Narration.Say(Phrase.InspectAbilities, "list", Joined(stats.Abilities)));
            return said;
        }

        private string Status(StatusInstance status, bool held)
        {
            // A status whose source is no longer found reads as having left play, not as a blank
            // name.
            var line = new StringBuilder(Narration.Say(Phrase.InspectStatus, "status", Narration.Word(status.Name), "n", Number(status.Value), "source", SourceName(status.Source)));
            if (status.Permanent) line.Append(Narration.Say(Phrase.InspectPermanent));
            if (held) line.Append(Narration.Say(Phrase.InspectHeldByPassive));
            return line.ToString();
        }

        private string Contribution(StatContribution share)
        {
            var effect = Effect(share);
            if (effect == null) return null;
            if (share.Source is ContributionSource.PrintedOn printed)
                return Narration.Say(Phrase.InspectEffect, "card", SourceName(printed.Card), "effect", effect);
            if (share.Source is ContributionSource.GrantedBy granted)
                return Narration.Say(Phrase.InspectEffectFor, "card", Granter(granted), "effect", effect, "duration", Lasting(granted));
            // Any other source kind falls back to its type name, spaced into words.
            return Narration.Say(Phrase.InspectEffect, "card", PlayWords.Spaced(share.Source.GetType().Name), "effect", effect);
        }

        private static string Effect(StatContribution share)
        {
            var read = new List<string>();
            if (share.AtkDelta != 0) read.Add(Narration.Say(Phrase.InspectAtkChange, "n", Signed(share.AtkDelta)));
            if (share.MaxHpDelta != 0) read.Add(Narration.Say(Phrase.InspectMaxHpChange, "n", Signed(share.MaxHpDelta)));
            if (share.Abilities != null)
                foreach (var flag in share.Abilities) read.Add(Narration.Word(flag));
            // Null when the share has no attack change, no max HP change and no abilities, which
            // is the signal Contribution uses to drop it.
            return read.Count == 0 ? null : string.Join(Narration.Say(Phrase.InspectListSeparator), read);
        }

        /// <summary>
        /// Whoever granted it: the granting card while it is still known on the table, otherwise
        /// the name recorded with the grant.
        /// </summary>
        private string Granter(ContributionSource.GrantedBy granted)
        {
            // A grant with no source id, or a source that is gone or blank, uses the name stored
            // with the grant.
            if (granted.Source.HasValue && presenter != null)
            {
                var card = presenter.EntityFor(granted.Source.Value);
                if (card != null && !card.IsBlank) return Narration.Card(card.DisplayName);
            }
            return Narration.Card(granted.Name);
        }

        private string Lasting(ContributionSource.GrantedBy granted)
        {
            // int.MaxValue marks a grant that never expires, so it is tested before any turn
            // arithmetic that would otherwise read it as a huge count.
            if (granted.ExpiresAfterTurn == int.MaxValue) return Narration.Say(Phrase.InspectLastsForever);
            if (granted.EndsWithBattle) return Narration.Say(Phrase.InspectUntilEndOfBattle);
            // With no presenter the turn is taken as 0, so the count runs from the start of the
            // duel.
            var remaining = TurnsLeft(granted.ExpiresAfterTurn, presenter == null ? 0 : presenter.TurnNumber);
            if (remaining <= 0) return Narration.Say(Phrase.InspectUntilEndOfTurn);
            if (remaining == 1) return Narration.Say(Phrase.InspectUntilEndOfNextTurn);
            return Narration.Counted(Phrase.InspectForMoreTurns, remaining, Number(remaining));
        }

        /// <summary>Turns left on a grant before it wears off.</summary>
        internal static int TurnsLeft(int expiresAfterTurn, int viewTurnNumber)
            => expiresAfterTurn - (viewTurnNumber + 1);

        private string SourceName(CardInstanceId source)
        {
            var card = presenter == null ? null : presenter.EntityFor(source);
            return card == null ? Narration.Say(Phrase.InspectLeftPlay) : Narration.Card(card.DisplayName);
        }

        /// <summary>
        /// The section is hidden when it has no lines, so an empty title never shows on its own.
        /// </summary>
        private void Said(string section, IReadOnlyList<string> said)
        {
            var body = sections[section];
            var lines = body.Q(InspectLinesName);
            lines.Clear();
            foreach (var line in said)
            {
                var label = new Label(line);
                label.AddToClassList("t-body");
                label.AddToClassList(InspectLineClass);
                label.AddToClassList(InspectPanelLineClass);
                label.pickingMode = PickingMode.Ignore;
                lines.Add(label);
            }
            body.style.display = said.Count == 0 ? DisplayStyle.None : DisplayStyle.Flex;
        }

        private void Section(string called, string title)
        {
            var body = Found<VisualElement>(InspectSections, called);
            // This fails fast at setup if the markup lacks the lines element, rather than failing
            // later when Said writes into a null.
            if (body.Q(InspectLinesName) == null)
                throw new InvalidOperationException(
                    "the section " + called
                    + " of Assets/UI/components/InspectCard.uxml has no element named lines to write its lines into. The names this controller reads"
                    + " are the constants on DuelScreen");
            Found<Label>(body, InspectSectionTitleName).text = title;
            sections[called] = body;
        }

        /// <summary>The section named for the window a card is inspected under. Lower-cased so the
        /// name survives into USS unchanged.</summary>
        public static string SectionFor(Badlands.Client.Wire.Trigger trigger)
            => InspectSectionPrefix + trigger.ToString().ToLowerInvariant();

        /// <summary>
        /// Zero shows as "+0". Negatives already carry their own sign.
        /// </summary>
        private static string Signed(int value) => value >= 0 ? "+" + Number(value) : Number(value);

        private static string Joined(IReadOnlyList<AbilityFlag> flags)
        {
            var line = new StringBuilder();
            foreach (var flag in flags)
            {
                if (line.Length > 0) line.Append(Narration.Say(Phrase.InspectListSeparator));
                line.Append(Narration.Word(flag));
            }
            return line.ToString();
        }

        private void Decided(GameResult result)
        {
            // Any result other than won or draw leaves headline null, which hides the result line
            // below.
            string headline = null;
            string duelist = null;
            if (result is GameResult.Won won)
            {
                duelist = Named(won.Player);
                headline = Narration.Say(Phrase.ResultWins, OutcomeDuelistName, duelist);
            }
            else if (result is GameResult.Draw)
            {
                headline = Narration.Say(Phrase.ResultDraw);
            }
            // The result is worked out first but only written while Turning holds.
            if (!Turning) return;
            // The duelist's name is a part spelled inside the sentence rather than a separately
            // placed label, so the sentence keeps its own word order in every language.
            Spell(Result, headline ?? string.Empty, duelist, ResultPartClass);
            Result.style.display = headline == null ? DisplayStyle.None : DisplayStyle.Flex;
        }

        private void Counts()
        {
            for (var i = 0; i < markers.Count; i++)
            {
                var group = markers[i].Group;
                // A marker with no group or no zones shows a blank count instead of a stale
                // number.
                if (group == null || group.Zones.Count == 0)
                {
                    markers[i].Number.text = string.Empty;
                    continue;
                }
                var zone = group.Zones[0];
                // A count sent for the zone takes priority over the number of cards known, so
                // hidden piles still show their size.
                markers[i].Number.text = Number(zone.Count ?? zone.Cards.Count);
            }
        }

        private void Label(IReadOnlyList<DuelZoneLabel> zones)
        {
            if (zones == null) return;
            for (var i = 0; i < zones.Count; i++)
            {
                var label = zones[i];
                // Labels missing any of the marker, circle or count parts are skipped and never
                // become markers. The pill and word are optional.
                if (label == null || label.Zone == null) continue;
                var marker = label.Root?.Q(ZoneMarkerName);
                var round = label.Root?.Q(CountCircleName);
                var number = label.Root?.Q<Label>(CountName);
                if (marker == null || round == null || number == null) continue;
                round.EnableInClassList(UnheldClass, !Counting);
                var pill = label.Root.Q(WordPillName);
                var word = label.Root.Q<Label>(WordName);
                var named = WordFor(label.Zone.Kind);
                marker.EnableInClassList(BareClass, named == null);
                if (pill != null && word != null)
                {
                    word.text = named ?? string.Empty;
                    pill.style.display = named == null ? DisplayStyle.None : DisplayStyle.Flex;
                }
                // The word label is kept only for piles that have a noun. Bare markers carry null.
                markers.Add(new ZoneMarker(label.Zone, marker, round, number, named == null ? null : word));
            }
        }

        /// <summary>The noun a pile marker carries, or none for any other pile.</summary>
        public static string WordFor(ZoneKind kind)
        {
            switch (kind)
            {
                case ZoneKind.Discard: return Narration.Say(Phrase.PileArchive);
                case ZoneKind.Exile: return Narration.Say(Phrase.PileExile);
                default: return null;
            }
        }

        /// <summary>
        /// The marker's key in the presentation's own language — side, then kind, lower-cased.
        /// </summary>
        private static string Called(CardZoneGroup group)
            => group.Side.ToString().ToLowerInvariant() + "-" + group.Kind.ToString().ToLowerInvariant();

        /// <summary>
        /// The portrait on a chair's face. The account's own portrait outranks the
        /// chair default, and a portrait file the seat names but the build does not
        /// ship leaves the default in place rather than an empty plate.
        /// </summary>
        private void Faced(VisualElement face, PlayerId chair)
        {
            var badge = presenter == null ? null : presenter.BadgeOf(chair);
            Texture2D portrait = null;
            // An empty avatar string is treated as no portrait and goes straight to the seat
            // default.
            if (badge != null && !string.IsNullOrEmpty(badge.Avatar))
                portrait = Resources.Load<Texture2D>(AvatarFolder + badge.Avatar);
            if (portrait == null)
                portrait = Resources.Load<Texture2D>(chair == PlayerId.One
                    ? FirstAvatarResource
                    : SecondAvatarResource);
            // With neither image found, the style is reset to its keyword rather than left showing
            // the previous duelist's face.
            face.style.backgroundImage = portrait == null
                ? (StyleBackground)StyleKeyword.Null
                : new StyleBackground(portrait);
        }

        private void Badged(VisualElement ring, VisualElement pips, PlayerId chair)
        {
            var badge = presenter == null ? null : presenter.BadgeOf(chair);
            // A missing badge and an empty tier both clear the ring and hide the pips, so a
            // previous rank never lingers.
            if (badge == null || string.IsNullOrEmpty(badge.Tier))
            {
                Unbadged(ring, pips);
                return;
            }
            RankBadges.Ring(ring, badge.Tier);
            RankBadges.Pips(pips, badge.Tier, badge.Division);
            pips.style.display = DisplayStyle.Flex;
        }

        private static void Unbadged(VisualElement ring, VisualElement pips)
        {
            RankBadges.Ring(ring, null);
            RankBadges.Pips(pips, null, 0);
            pips.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// What a chair is called on screen: the seat's name, or the seat upper-cased.
        /// </summary>
        private string Named(PlayerId chair)
        {
            var name = chairs == null ? null : chairs.Name(chair);
            // Named upper-cases only the fallback seat, while Account below keeps it as it is. A
            // name the seat supplies is shown unchanged in both.
            return name ?? Upper(Seat(chair));
        }

        /// <summary>
        /// What an account is called: the seat's name, or the seat as it is.
        /// </summary>
        private string Account(PlayerId chair)
        {
            var name = chairs == null ? null : chairs.Name(chair);
            return name ?? Seat(chair);
        }

        public CoinTossOverlay TossOverlay { get; }

        /// <summary>
        /// Called once a frame while the coin toss is on screen. Refreshes the duel once the
        /// toss has come down.
        /// </summary>
        public void Tossing(double now)
        {
            // Up is read before the tick so the refresh fires exactly once, on the frame the toss
            // goes from up to down.
            var wasUp = TossOverlay.Up;
            TossOverlay.Tick(now);
            if (wasUp && !TossOverlay.Up && presenter != null && presenter.HasView) Refresh();
        }

        private void TossSide(VisualElement side, PlayerId chair)
        {
            Faced(Found<VisualElement>(side, "face"), chair);
            var badge = presenter == null ? null : presenter.BadgeOf(chair);
            RankBadges.Ring(Found<VisualElement>(side, TossRingName), badge == null ? null : badge.Tier);
        }

        public event Action ReturningToMatchmaking;
        public event Action ReturningToMainMenu;
        public event Action Exiting;

        /// <summary>The panel shown over a decided duel.</summary>
        public VisualElement Outcome { get; }
        /// <summary>The two sides of the panel: this client's duelist and the opponent.</summary>
        public VisualElement OutcomeNear { get; }
        public VisualElement OutcomeFar { get; }
        public Label OutcomeTitle { get; }
        public Label OutcomeReason { get; }
        public Button OutcomeReturn { get; }
        public Button OutcomeMenu { get; }
        public Button OutcomeBoard { get; }
        public Button OutcomeExit { get; }
        /// <summary>
        /// The way back onto the panel from a concluded duel's board — see <seealso cref="ShowOutcome"/>.
        /// </summary>
        public Button OutcomeReopen { get; }
        /// <summary>
        /// The bursts drawn on the panel as it opens.
        /// </summary>
        public OutcomeSparks Sparks { get; }

        /// <summary>The duel's verdict is known.</summary>
        public bool Concluding => presenter != null && presenter.HasView && !(presenter.Result is GameResult.Ongoing);
        /// <summary>The panel is up and the duel under it is decided; gone while the
        /// board is being looked at.</summary>
        public bool OutcomeShown => Concluding && !lookingAtTheBoard;
        /// <summary>
        /// Lift the panel off a concluded duel so the finished board underneath can be looked at.
        /// </summary>
        public void ViewBoard()
        {
            lookingAtTheBoard = true;
            Concluded(heard: true);
        }

        /// <summary>Bring the decided result back after <seealso cref="ViewBoard"/>.</summary>
        public void ShowOutcome()
        {
            lookingAtTheBoard = false;
            Concluded(heard: true);
        }

        /// <summary>
        /// Runs on every refresh as well as on panel toggles. Effects that must happen once are
        /// gated on fresh, which is true only on the call that brings the panel up from hidden.
        /// </summary>
        private void Concluded(bool heard = true)
        {
            var concluding = Concluding;
            // A duel that is not concluded clears the board-viewing flag, so the next verdict
            // always opens the panel.
            if (!concluding) lookingAtTheBoard = false;
            var showing = concluding && !lookingAtTheBoard;
            var fresh = showing && !outcomeUp;
            outcomeUp = showing;
            Outcome.style.display = showing ? DisplayStyle.Flex : DisplayStyle.None;
            // In the tutorial the return button is forced hidden. Otherwise the inline value is
            // cleared so the stylesheet decides.
            OutcomeReturn.style.display = tutorial ? new StyleEnum<DisplayStyle>(DisplayStyle.None) : new StyleEnum<DisplayStyle>(StyleKeyword.Null);
            OutcomeReopen.style.display = concluding && lookingAtTheBoard ? DisplayStyle.Flex : DisplayStyle.None;
            ChronicleRoot.EnableInClassList(ChronicleDecidedClass, concluding && lookingAtTheBoard);
            this.Cogged();
            if (!showing) Sparks.Stop();
            // Below this point the presenter is known to be present with a view, since Concluding
            // checked both.
            if (!concluding) return;
            var me = presenter.Viewer;
            var opponent = presenter.Opponent;
            var won = presenter.Result as GameResult.Won;
            // A concluded result that is not a win is treated as a draw here.
            var draw = won == null;
            var victory = won != null && won.Player == me;
            OutcomeTitle.text = Narration.Say(draw ? Phrase.ResultDraw : victory ? Phrase.OutcomeVictory : Phrase.OutcomeDefeat);
            OutcomeTitle.EnableInClassList(VictoryClass, !draw && victory);
            OutcomeTitle.EnableInClassList(DefeatClass, !draw && !victory);
            OutcomeReason.text = Reason(won, me, opponent);
            // The near side is always this client's duelist; a draw scores half to each side.
            var near = draw ? 0.5 : victory ? 1.0 : 0.0;
            var placed = Side(OutcomeNear, me, opponent, draw, near);
            // The far side gets the complementary score, so the two scores always add up to 1.
            Side(OutcomeFar, opponent, me, draw, 1.0 - near);
            // One entrance per opening: only the frame the panel is brought up on.
            if (fresh) Enter(victory, draw);
            // The sounds play only when the panel opens, never on a repaint of the open one.
            if (fresh && heard)
            {
                Sounds.Play(draw ? SoundCue.Draw : victory ? SoundCue.Victory : SoundCue.Defeat);
                // The rating sound comes from the near side only, and none plays when that side is
                // unrated or unmoved.
                if (placed != 0)
                    // The rating's sound waits out the verdict's fanfare.
                    Outcome.schedule.Execute(() => Sounds.Play(
                        placed > 0 ? SoundCue.RatingUp : SoundCue.RatingDown)).StartingIn(RatingSoundDelayMs);
            }
        }

        /// <summary>
        /// The growth-in and its bursts. The entering class comes off again the first time the
        /// panel's geometry changes, so the panel moves to its target from the next layout on.
        /// </summary>
        private void Enter(bool victory, bool draw)
        {
            Outcome.AddToClassList(OutcomeEnteringClass);
            // The callback is unregistered before it is registered so that a second opening before
            // layout cannot attach it twice.
            Outcome.UnregisterCallback<GeometryChangedEvent>(Entered);
            Outcome.RegisterCallback<GeometryChangedEvent>(Entered);
            Sparks.Start(victory, draw);
        }

        private void Entered(GeometryChangedEvent laid)
        {
            // The callback removes itself, so only the first geometry change after opening ends
            // the entrance.
            Outcome.UnregisterCallback<GeometryChangedEvent>(Entered);
            Outcome.RemoveFromClassList(OutcomeEnteringClass);
        }

        /// <summary>
        /// One side of the panel: the duelist's portrait, name, rating, rating move and verdict.
        /// </summary>
        /// <remarks>
        /// Returns the rating's direction for this side — positive up, negative down, zero none
        /// or not rated.
        /// </remarks>
        private int Side(VisualElement side, PlayerId chair, PlayerId against, bool draw, double score)
        {
            Faced(Found<VisualElement>(side, "face"), chair);
            Found<Label>(side, OutcomeDuelistName).text = Named(chair);
            var duelist = DuelStakes.In(chair);
            var other = DuelStakes.In(against);
            // A ranked seat wears its tier; otherwise the duelist's own dress, if any.
            var badge = presenter.BadgeOf(chair);
            if (badge != null && !string.IsNullOrEmpty(badge.Tier))
                RankBadges.Dress(side, badge.Tier, badge.Division);
            else if (duelist != null && duelist.Dress != null)
                duelist.Dress(side);
            var eloLabel = Found<Label>(side, OutcomeEloName);
            var shiftLabel = Found<Label>(side, OutcomeShiftName);
            eloLabel.text = duelist != null && duelist.Rating.HasValue ? Rating(duelist.Rating.Value) : string.Empty;
            var placed = 0;
            // A settled move is shown as it is; otherwise it is worked out from both ratings.
            var settled = duelist != null && duelist.Moved.HasValue;
            // A computed move needs both ratings. A settled move needs only this side's rating,
            // and nothing shows when the duel is unrated.
            var reads = DuelStakes.Rated && duelist != null && duelist.Rating.HasValue && (settled || other != null && other.Rating.HasValue);
            if (reads)
            {
                placed = settled
                    ? duelist.Moved.Value
                    : RatingShift.Moved(duelist.Rating.Value, duelist.RatedDuels, other.Rating.Value, score);
            }
            shiftLabel.text = reads ? Signed(placed) : string.Empty;
            shiftLabel.style.display = reads ? DisplayStyle.Flex : DisplayStyle.None;
            shiftLabel.EnableInClassList(ShiftUpClass, reads && placed > 0);
            shiftLabel.EnableInClassList(ShiftDownClass, reads && placed < 0);
            var verdict = Found<Label>(side, OutcomeVerdictName);
            // Score above one half means this side won. Under a draw both sides score 0.5 and
            // neither is styled as winner or loser.
            var won = !draw && score > 0.5;
            verdict.text = draw ? Narration.Say(Phrase.OutcomeDraw) : Narration.Say(won ? Phrase.OutcomeWinner : Phrase.OutcomeLoser);
            verdict.EnableInClassList(WinnerClass, !draw && won);
            verdict.EnableInClassList(LoserClass, !draw && !won);
            return reads ? placed : 0;
        }
    }
}
