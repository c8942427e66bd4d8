using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Badlands.Client;
using Badlands.Client.Session;
using Badlands.Client.Wire;
using UnityEngine;
using UnityEngine.UIElements;

namespace Badlands.Unity.Presentation
{
    public sealed partial class DuelScreen : IDisposable
    {
        // The chooser over an acting object that offers more than one effect. Built once and rebuilt only when
        // the list it was built from changes; shown while a declare site of the same shape is still on screen.
        void Chooser()
        {
            // the site being declared at keeps the chooser only while a shown mark still stands for it
            DeclareSite target = null;
            // The chosen site is kept only while a shown mark carries a matching site with more
            // than one effect. Otherwise declaringAt is dropped here, so a stale chooser cannot
            // outlive its mark.
            if (declaringAt != null)
                foreach (var kept in declareShown)
                    if (kept.userData is DeclareSite site && site.Same(declaringAt) && site.Entries.Count > 1) target = site;
            declaringAt = target;
            // All marks are made visible again before the covering test below hides them afresh.
            // Without this, a mark hidden under an earlier placement would stay hidden.
            Uncovered();
            if (target == null)
            {
                if (DeclareChooser != null) DeclareChooser.style.display = DisplayStyle.None;
                declareChoices.Clear(); chosenFrom = null;
                return;
            }
            if (DeclareChooser == null)
            {
                DeclareChooser = new VisualElement { name = "declare-chooser" };
                DeclareChooser.AddToClassList(DeclareChooserClass);
                declareLayer.Add(DeclareChooser);
            }
            DeclareChooser.style.display = DisplayStyle.Flex;
            // Rebuilding is skipped while the entries match by card, trigger kind and action. That
            // keeps the buttons, and any press in progress on them, across repeated layouts.
            if (!Same(chosenFrom, target.Entries))
            {
                DeclareChooser.Clear();
                declareChoices.Clear();
                foreach (var (_, declaring, mark) in target.Entries)
                {
                    // Each iteration's values are copied into locals that the click closure
                    // captures.
                    var declare = declaring; var declared = mark;
                    // The index in the name is the count before this button is added, so names run
                    // 0, 1, 2 in entry order.
                    var pick = new Button(() => { declaringAt = null; Declare(declare); }) { name = DeclareChoiceName + declareChoices.Count.ToString(CultureInfo.InvariantCulture) };
                    pick.AddToClassList(DeclareChoiceClass);
                    var badge = new VisualElement { pickingMode = PickingMode.Ignore };
                    badge.AddToClassList("duel-declare-chooser__mark");
                    badge.style.backgroundImage = Resources.Load<Texture2D>(CardActivation.TriggerMarkResource(declared));
                    pick.Add(badge);
                    var heading = new Label(Waiting(declaring.Action).CardName) { pickingMode = PickingMode.Ignore };
                    heading.AddToClassList("t-display");
                    heading.AddToClassList("duel-declare-chooser__name");
                    pick.Add(heading);
                    // the timing word tells two effects of the same card apart
                    var kind = new Label(Upper(Narration.Word(declared))) { pickingMode = PickingMode.Ignore };
                    kind.AddToClassList("t-display");
                    kind.AddToClassList("duel-declare-chooser__word");
                    pick.Add(kind);
                    DeclareChooser.Add(pick);
                    declareChoices.Add(pick);
                }
                chosenFrom = target.Entries;
            }
            var frame = screenRoot.panel.visualTree.layout;
            // Before the first layout pass the resolved size is 0, so a guessed size is used. With
            // three entries the guessed height is 66 * 3 = 198.
            var width = DeclareChooser.resolvedStyle.width > 0f ? DeclareChooser.resolvedStyle.width : 240f;
            // This guess depends on the entry count, so a chooser with more effects is still
            // placed high enough on its first frame.
            var height = DeclareChooser.resolvedStyle.height > 0f ? DeclareChooser.resolvedStyle.height : 66f * target.Entries.Count;
            // The Max keeps the clamp range valid on a screen narrower than the chooser plus two
            // 8-pixel margins. In that case left stays at 8 and the chooser runs off the right
            // edge rather than the left.
            var left = Mathf.Clamp(target.Seen.center.x - width / 2f, 8f,
                Mathf.Max(8f, frame.width - width - 8f));
            // above the site it belongs to unless that runs off the screen, where it goes below
            var top = Mathf.Min(target.Seen.yMin, Mathf.Min(target.Top, target.ButtonTop)) - height - TransportGap;
            if (top < 8f) top = target.Seen.yMax + 6f; // no room above: below the card
            var local = declareLayer.WorldToLocal(new Vector2(left, top));
            DeclareChooser.style.left = local.x;
            DeclareChooser.style.top = local.y;
            DeclareChooser.BringToFront();
            // a mark of another site the chooser would cover is hidden while the chooser is up
            var covering = new Rect(left - 4f, top - 4f, width + 8f, height + 8f);
            foreach (var mark in declareShown)
            {
                var size = mark.resolvedStyle.width > 0f ? mark.resolvedStyle.width : 34f;
                var at = declareLayer.LocalToWorld(new Vector2(mark.style.left.value.value, mark.style.top.value.value));
                // The chooser's own site keeps its marks; only marks of other sites are hidden.
                if (!ReferenceEquals(mark.userData, target) && new Rect(at, new Vector2(size, size)).Overlaps(covering))
                    mark.style.visibility = Visibility.Hidden;
            }
        }

        // Every mark comes back before the chooser decides afresh which of them it covers.
        void Uncovered()
        {
            foreach (var spare in declarePool)
                if (spare.style.visibility.keyword != StyleKeyword.Null)
                    spare.style.visibility = StyleKeyword.Null;
        }

        static bool Same(List<(CardEntity card, PlayAffordance play, Trigger kind)> was, List<(CardEntity card, PlayAffordance play, Trigger kind)> now)
        {
            // A null previous list means the chooser was never built, or was cleared when it was
            // hidden, so it is always rebuilt.
            if (was == null || was.Count != now.Count) return false;
            for (var i = 0; i < was.Count; i++)
                if (was[i].card != now[i].card || was[i].kind != now[i].kind || !Equals(was[i].play.Action, now[i].play.Action)) return false;
            return true;
        }

        // what part of this zone the eye can see, on the screen
        Rect Seen(CardZone zone, Rect whole)
        {
            var frame = zone.transform;
            // The zone is treated as a square 0.84 card widths across, centred on the zone's
            // origin.
            var half = presenter.CardWidth * 0.42f;
            var gap = half;
            return Screened(new[]
            {
                frame.TransformPoint(new Vector3(-half, 0, -gap)), frame.TransformPoint(new Vector3(half, 0, -gap)),
                frame.TransformPoint(new Vector3(-half, 0, gap)), frame.TransformPoint(new Vector3(half, 0, gap))
            }, whole);
        }
        Rect Screened(Vector3[] points, Rect whole)
        {
            var left = float.MaxValue; var bottom = float.MaxValue; var right = float.MinValue; var top = float.MinValue;
            foreach (var point in points)
            {
                var screen = Eye.WorldToViewportPoint(point);
                // Viewport y grows upward while panel y grows downward, hence the flip. After it,
                // "bottom" holds the smallest panel y, which is the top edge on screen.
                var x = screen.x * whole.width; var y = (1f - screen.y) * whole.height;
                left = Mathf.Min(left, x); right = Mathf.Max(right, x);
                bottom = Mathf.Min(bottom, y); top = Mathf.Max(top, y);
            }
            return Rect.MinMaxRect(left, bottom, right, top);
        }

        // The card's collider in the given frame: the screened box of its eight corners.
        Rect Seen(CardEntity card, Rect whole) => Seen(card, card.transform.localToWorldMatrix, whole);
        Rect Seen(CardEntity card, Matrix4x4 frame, Rect whole)
        {
            var drawn = card.GetComponent<BoxCollider>();
            // A card without a BoxCollider gives zero-size corners, so its rect collapses to the
            // single screen point of its origin.
            var center = drawn == null ? Vector3.zero : drawn.center;
            var size = drawn == null ? Vector3.zero : drawn.size;
            var points = new Vector3[8];
            // Bits 0, 1 and 2 of i pick the minus or plus half-size along x, y and z, which yields
            // all eight box corners.
            for (var i = 0; i < 8; i++)
                points[i] = frame.MultiplyPoint3x4(new Vector3(
                    center.x + ((i & 1) == 0 ? -0.5f : 0.5f) * size.x,
                    center.y + ((i & 2) == 0 ? -0.5f : 0.5f) * size.y,
                    center.z + ((i & 4) == 0 ? -0.5f : 0.5f) * size.z));
            return Screened(points, whole);
        }

        // Lays the action card out by what the presenter holds: the items of the cards in the zones, the
        // answers a several-pick may flip, the hand cards that may be played together, the worded plays and
        // answers, then Pass, End phase and the fold state.
        void Distributed(bool asking)
        {
            // Every layout starts from nothing, which also drops the single pick and the hand-set
            // pick.
            Emptied();
            PlayAffordance pass = null;
            PlayAffordance ending = null;
            // OpenSet clears what was offered to pay when the question has changed since the last
            // call. It must run before the zones are walked.
            var severalPick = OpenSet();
            payingWith.Clear();
            foreach (var zone in presenter.Zones)
                foreach (var held in zone.Cards)
                {
                    Dealt(held, zone);
                    if (severalPick != null && held.Answers.Count > 0) Flippable(held, zone, held.Answers[0], severalPick);
                }
            // One id can appear in several hand-play options, but it gets one item only.
            var handFlip = new HashSet<CardInstanceId>();
            foreach (var play in presenter.Plays)
            {
                if (Paneled(play.Action)) { Item(play, null, null); continue; }
                // hand cards that may be played together, each offered once
                if (play.Action is DuelAction.ChooseHandPlays several && several.Cards.Count > 0)
                {
                    foreach (var id in several.Cards)
                        if (handFlip.Add(id)) HandPlayable(id);
                    continue;
                }
                // An activatable play gets no line in the panel, because it is reached through the
                // mark drawn on its card.
                if (Activation(play.Action)) continue; // the mark on the card reaches it
                if (play.Action is DuelAction.Pass) pass = play;
                else if (play.Action is DuelAction.Concede) continue;
                else if (play.Action is DuelAction.EndPhase && Turning) ending = play;
                else if (!(play.Action is DuelAction.DeclineTrigger) && !Shown(play)) Worded(play);
            }
            foreach (var answer in presenter.Answers) Worded(answer);
            // Card items always come before worded items in the list.
            for (var i = 0; i < cardItems.Count; i++) SurfaceItems.Add(cardItems[i]);
            for (var i = 0; i < wordItems.Count; i++) SurfaceItems.Add(wordItems[i]);
            Controls(pass, asking);
            Ending(ending);
            Folded();
        }

        // An option that shows cards of its own — a card found, a card scried, or cards to put in order —
        // while any revealed card shows a face.
        bool Shown(PlayAffordance play)
        {
            if (!(play.Action is DuelAction.TakeFoundCard) && !(play.Action is DuelAction.TakeScriedCard)
                && !(play.Action is DuelAction.PickCardsInOrder)) return false;
            foreach (var card in presenter.Revealed)
                if (card != null && !card.IsBlank) return true;
            return false;
        }

        // A card and each equipment attached to it carry their own lines.
        void Dealt(CardEntity card, CardZone zone)
        {
            foreach (var play in card.Plays) if (Paneled(play.Action)) Item(play, card, zone);
            foreach (var onto in card.AttachedEquipment) Dealt(onto, zone);
        }

        void Emptied()
        {
            SurfaceItems.Clear(); cardItems.Clear(); wordItems.Clear(); picked = null; handPicks.Clear();
        }

        void Folded()
        {
            SurfacePanel.EnableInClassList(CollapsedClass, collapsed);
            var more = cardItems.Count + wordItems.Count > 0;
            SurfaceItems.style.display = more && !collapsed ? DisplayStyle.Flex : DisplayStyle.None;
            SurfaceScroll.style.display = SurfaceItems.style.display;
            var question = SurfacePass.style.display.value == DisplayStyle.Flex || SurfaceCancel.style.display.value == DisplayStyle.Flex;
            SurfaceChevron.style.display = more || question ? DisplayStyle.Flex : DisplayStyle.None;
            var pickingEnough = OrderedPick.HasValue;
            // The && binds first. OK is shown when the question takes a single option and no
            // ordering is in progress, or whenever the player has asked to confirm multiple
            // choices.
            var several = OpenSet() == null && !pickingEnough || DuelPreferences.ConfirmMultipleChoice;
            SurfaceOk.style.display = (more || pickingEnough) && !collapsed && several ? DisplayStyle.Flex : DisplayStyle.None;
            SurfaceOk.SetEnabled(Confirmable());
            var pressing = !collapsed && (SurfaceOk.style.display.value == DisplayStyle.Flex || SurfacePass.style.display.value == DisplayStyle.Flex || SurfaceCancel.style.display.value == DisplayStyle.Flex);
            SurfaceActions.style.display = pressing ? DisplayStyle.Flex : DisplayStyle.None;
            SurfacePanel.pickingMode = more && !collapsed || pressing ? PickingMode.Position : PickingMode.Ignore;
        }

        // Collapses or restores the card.
        public void Fold()
        {
            Sounds.Play(SoundCue.PanelFold);
            collapsed = !collapsed;
            Folded();
        }

        // Picks the option to be confirmed, or unpicks it when it was already picked.
        public void Pick(Affordance option)
        {
            // Choosing a single option drops any hand-set pick, so the two kinds of pick never
            // stand together.
            picked = ReferenceEquals(picked, option) ? null : option;
            handPicks.Clear();
            Sounds.Play(SoundCue.OptionPick);
            Marks();
        }

        // Adds or takes one answer out of what is offered to pay. An answer that would take the total past what
        // is owed only sounds the error. Once the total is met and no confirmation is asked for, the pick is
        // flipped at once. False when the pick did not stand.
        public bool PickToFlip(AnswerAffordance candidate)
        {
            var several = OpenSet();
            if (candidate == null || several == null) return false;
            payingWith.TryGetValue(candidate, out var pickedCard);
            // Taking a card out is always allowed. Only adding a card is checked against what is
            // owed.
            if (paying.Remove(candidate)) presenter.Unkeep(pickedCard);
            else
            {
                // For example, with 2 already offered, a flip worth 2 and 3 owed, 4 > 3 is refused
                // and nothing changes.
                if (PickedSoFar + WorthOf(candidate.Option) > Owed(several)) { Sounds.Play(SoundCue.Error); return false; }
                paying.Add(candidate);
                presenter.Keep(pickedCard);
            }
            Sounds.Play(SoundCue.OptionPick);
            Marks();
            SurfaceLine.text = Happening(presenter.Question);
            // Once the total exactly meets what is owed, the pick flips without waiting for OK,
            // unless confirmation is preferred.
            if (PickedSoFar == Owed(several) && !DuelPreferences.ConfirmMultipleChoice) FlipPicked();
            return true;
        }

        // Adds or takes a hand card out of the set to be played together. A set no offered option holds
        // whole is refused with the error sound, and what is picked already is left as it is.
        public bool PickHandPlay(CardInstanceId card)
        {
            // The change is made on a copy, so a refused pick leaves handPicks untouched.
            var picks = new List<CardInstanceId>(handPicks);
            if (!picks.Remove(card)) picks.Add(card);
            // An empty pick is always accepted, so the last card can always be taken out.
            if (picks.Count > 0 && !HandSetWithin(picks)) { Sounds.Play(SoundCue.Error); return false; }
            handPicks.Clear();
            handPicks.AddRange(picks);
            picked = null;
            Sounds.Play(SoundCue.OptionPick);
            Marks();
            if (presenter != null) SurfaceLine.text = Happening(presenter.Question);
            return true;
        }

        public IReadOnlyList<CardInstanceId> HandPicks => handPicks;

        // Whether any option offers hand cards to be played together.
        bool HandSetOpen
        {
            get
            {
                if (presenter == null) return false;
                foreach (var play in presenter.Plays) if (play.Action is DuelAction.ChooseHandPlays) return true;
                return false;
            }
        }

        // Whether some offered hand-play option holds every id in this pick.
        bool HandSetWithin(IReadOnlyList<CardInstanceId> picks)
        {
            foreach (var play in presenter.Plays)
            {
                // An offer holding fewer cards than the pick cannot contain it.
                if (!(play.Action is DuelAction.ChooseHandPlays offer) || offer.Cards.Count < picks.Count) continue;
                var all = true;
                foreach (var id in picks) if (!Holds(offer.Cards, id)) { all = false; break; }
                if (all) return true;
            }
            return false;
        }

        // The option whose cards are exactly the current pick, or null.
        PlayAffordance HandSetPicked()
        {
            if (presenter == null || handPicks.Count == 0) return null;
            foreach (var play in presenter.Plays)
                if (play.Action is DuelAction.ChooseHandPlays offer && offer.Cards.Count == handPicks.Count
                    && HandSetWithin(handPicks) && Same(offer.Cards, handPicks)) return play;
            return null;
        }

        static bool Same(IReadOnlyList<CardInstanceId> one, IReadOnlyList<CardInstanceId> other)
        {
            if (one.Count != other.Count) return false;
            foreach (var card in one) if (!Holds(other, card)) return false;
            return true;
        }
        static bool Holds(IReadOnlyList<CardInstanceId> cards, CardInstanceId card)
        {
            foreach (var held in cards) if (held.Equals(card)) return true;
            return false;
        }

        // What a card is printed to be worth, or nothing when it is not known.
        int PrintedCost(CardInstanceId id)
        {
            var card = presenter == null ? null : presenter.EntityFor(id);
            // A card that is unknown, or has no printing, counts 0 towards the total.
            return card == null || card.Printing == null ? 0 : card.Printing.ResourceValue;
        }
        public int HandPicksCost { get { var total = 0; foreach (var id in handPicks) total += PrintedCost(id); return total; } }

        // How much the chosen hand set may total, read off the text of the newest pending effect on the
        // stack, or else off the newest pending effect pushed in the history; null when none says.
        public int? HandSetBudget
        {
            get
            {
                if (presenter == null) return null;
                var stack = presenter.Stack;
                // The end of the stack is searched first, so the newest pending effect that names
                // a budget wins.
                for (var i = (stack == null ? 0 : stack.Count) - 1; i >= 0; i--)
                {
                    var left = stack[i] is Resolvable.PendingEffect pending ? BudgetOf(pending.Card) : null;
                    if (left.HasValue) return left;
                }
                var history = presenter.History;
                // History is also searched from newest to oldest. A pushed effect that names no
                // budget is passed over.
                for (var i = history.Count - 1; i >= 0; i--)
                {
                    var left = history[i] is EventView.Disclosed shown && shown.Event is DisclosedEvent.StackPushed cast
                        && cast.Entry is Resolvable.PendingEffect effect ? BudgetOf(effect.Card) : null;
                    if (left.HasValue) return left;
                }
                return null;
            }
        }
        // The budget a card's rules text names, or null when its text names none.
        int? BudgetOf(CardInstanceId card)
        {
            var entity = presenter.EntityFor(card);
            var text = entity == null || entity.Printing == null ? null : entity.Printing.RulesText;
            var was = text == null ? null : HandBudget.Match(text);
            // Group 1 of HandBudget is read as an invariant-culture integer. A text with no match
            // yields null.
            return was != null && was.Success ? (int?)int.Parse(was.Groups[1].Value, CultureInfo.InvariantCulture) : null;
        }

        // A hand card that may be played with others: its face, its printed worth, the mark of the zone
        // holding it, and a click that adds it to or takes it out of the pick.
        void HandPlayable(CardInstanceId id)
        {
            var card = presenter.EntityFor(id);
            if (menuTemplate == null || card == null) return;
            var panel = menuTemplate.Instantiate();
            var item = InEntry<Button>(panel, "duel-menu-item", MenuItemComponent);
            InEntry<VisualElement>(item, MenuTriggerName, MenuItemComponent).style.display = DisplayStyle.None;
            var worth = InEntry<Label>(item, MenuWorthName, MenuItemComponent);
            worth.text = Number(PrintedCost(id));
            worth.style.display = DisplayStyle.Flex;
            Face(InEntry<VisualElement>(item, "face", MenuItemComponent), card);
            var where = InEntry<VisualElement>(item, MenuPlaceName, MenuItemComponent);
            var held = ZoneHolding(card);
            var mark = held == null ? null : ZoneMarkResource(held.Address);
            var shown = mark != null && Pictured(where, Resources.Load<Texture2D>(mark));
            where.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
            item.name = "duel-menu-item-" + Number(cardItems.Count);
            item.userData = card;
            item.EnableInClassList(PickedClass, handPicks.Contains(id));
            // the press is recorded on its way down, for the click made of it
            item.RegisterCallback<PointerDownEvent>(_ => PressedOn(item, card), TrickleDown.TrickleDown);
            item.clicked += () => { if (!Swallowed(item)) PickHandPlay(id); };
            cardItems.Add(item);
        }

        CardZone ZoneHolding(CardEntity card)
        {
            foreach (var zone in presenter.Zones)
                foreach (var held in zone.Cards)
                    if (ReferenceEquals(held, card)) return zone;
            return null;
        }

        // What has been offered to pay for the current question.
        public IReadOnlyList<AnswerAffordance> PickedToFlip { get { OpenSet(); return paying; } }

        public int PickedSoFar { get { OpenSet(); var total = 0; foreach (var candidate in paying) total += WorthOf(candidate.Option); return total; } }

        // What an option counts towards what is owed: a flip its own worth, any other option one.
        public static int WorthOf(OfferedOption option) => (option as OfferedOption.Flip)?.Worth ?? 1;

        // What the current question asks while it takes several options, or null while it takes just one.
        // The pick is forgotten whenever the question changes.
        Asking OpenSet()
        {
            var question = presenter == null ? null : presenter.Question;
            // A new question is detected by reference, not by value, and resets what was offered
            // to pay.
            if (!ReferenceEquals(question, payingFor)) { paying.Clear(); payingFor = question; }
            return question == null || !question.TakesSeveral ? null : question.Question.Asks;
        }
        /// <summary>
        /// Any asking that is not a refund is cast to ResourcePayment. Another kind would throw an
        /// InvalidCastException here.
        /// </summary>
        static int Owed(Asking several) => several is Asking.RefundedCard refunds ? refunds.Count : ((Asking.ResourcePayment)several).Owed;

        bool Confirmable()
        {
            var picking = OrderedPick;
            // While ordering, OK needs exactly the requested number of cards, and is refused once
            // the order has been sent.
            if (picking.HasValue) return !ordered && ordering.Count == picking.Value;
            var several = OpenSet();
            // A hand-set pick counts only when some option holds exactly those cards.
            if (several == null && handPicks.Count > 0) return HandSetPicked() != null;
            // For a several-pick, OK needs a non-empty pick whose worth meets what is owed
            // exactly.
            return several == null ? picked != null : paying.Count > 0 && PickedSoFar == Owed(several);
        }
    }
}
