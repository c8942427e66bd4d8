/*
 * Handles the duel screen's choices: picking cards in a set order, paying with several cards,
 * confirming or conceding, building the menu and tray tiles that carry each option, and the pile
 * panel that lists a zone, a reserve, looked-at cards or revealed cards. Clicks on tiles feed
 * shared selection state (paying, handPicks, picked, ordering). Marks repaints the picked class
 * from that state, and Confirm turns the state into one Play or answer call. Ordered picks are
 * committed through Order, which walks the presenter's offer and its follow-up PickedCard
 * questions, answering from the ordering list. Viewed rebuilds the pile panel and, through
 * Unordered, drops an ordering that is finished.
 */
using System;
using System.Collections.Generic;
using Badlands.Client.Session;
using Badlands.Client.Wire;
using static Badlands.Client.Wire.Asking;
using static Badlands.Client.Wire.DuelAction;
using static Badlands.Client.Wire.OfferedOption;
using UnityEngine;
using UnityEngine.UIElements;

namespace Badlands.Unity.Presentation
{
    public sealed partial class DuelScreen : IDisposable
    {
        /// <summary>
        /// Sends the collected payment: one card goes out through Answered, and several go out
        /// together through AnsweredAll. The set is cleared and repainted before either callback
        /// runs, so it ends up empty even when the matching callback is unset.
        /// </summary>
        private void FlipPicked()
        {
            if (paying.Count == 0) return;

            var cards = new List<OfferedAnswer>(paying.Count);
            foreach (AnswerAffordance offered in paying) cards.Add(offered.Offered);
            paying.Clear();
            Marks();

            if (cards.Count == 1)
            {
                Action<OfferedAnswer> answered = Answered;
                if (answered != null)
                {
                    Noted(cards[0]);
                    answered(cards[0]);
                }
                return;
            }

            var batch = AnsweredAll;
            if (batch != null) batch(cards);
        }

        /// <summary>
        /// Number of cards to choose in order, or null when no ordered pick is pending. A pending
        /// PickedCard question takes precedence and gives its Of; with no question, the first
        /// PickCardsInOrder play gives its Picks.
        /// </summary>
        public int? OrderedPick
        {
            get
            {
                if (presenter == null) return null;

                QuestionOffer asking = presenter.Question;
                if (asking != null)
                {
                    var pick = asking.Question.Asks as PickedCard;
                    return pick == null ? (int?)null : pick.Of;
                }

                PlayAffordance taking = Picks(presenter.Plays);
                return taking == null ? (int?)null : ((PickCardsInOrder)taking.Action).Picks;
            }
        }

        public IReadOnlyList<CardEntity> PickedInOrder
        {
            get { return ordering; }
        }

        /// <summary>
        /// Toggles a card in the ordered choice: a card already chosen is removed, otherwise it is
        /// appended if there is room. It refuses a null card, a card not on a pile tile, no pending
        /// ordered pick, or an ordering already committed. With a count of 3 and two cards chosen,
        /// a third choice fills the list and commits at once unless ConfirmMultipleChoice is set; a
        /// fourth choice plays the error cue and is refused.
        /// </summary>
        public bool PickInOrder(CardEntity card)
        {
            int? count = OrderedPick;
            if (card == null || !count.HasValue || ordered) return false;
            if (!Shows(card)) return false;

            if (!ordering.Remove(card))
            {
                if (ordering.Count >= count.Value)
                {
                    Sounds.Play(SoundCue.Error);
                    return false;
                }

                ordering.Add(card);
            }

            Sounds.Play(SoundCue.OptionPick);
            // Every pile tile is renumbered, since removing a card shifts the positions of the
            // cards after it.
            foreach (Button tile in pileItems) Numbered(tile);
            Marks();
            SurfaceLine.text = Happening(presenter.Question);

            if (ordering.Count == count.Value && !DuelPreferences.ConfirmMultipleChoice) Order();
            return true;
        }

        private static PlayAffordance Picks(IReadOnlyList<PlayAffordance> plays)
        {
            foreach (PlayAffordance play in plays)
            {
                if (play.Action is PickCardsInOrder)
                {
                    return play;
                }
            }
            return null;
        }

        /// <summary>
        /// Locks the ordering so later taps are refused, then starts answering.
        /// </summary>
        private void Order()
        {
            ordered = true;
            Ordered();
        }

        /// <summary>
        /// Answers the ordered pick step by step. With no question it plays the PickCardsInOrder
        /// offer once; with a PickedCard question it answers with the ordering entry at the 1-based
        /// Position, so for ordering [A, B, C] and Position 2 the answer names B. The loop goes on
        /// only while the presenter moves to a new offer or question.
        /// </summary>
        private void Ordered()
        {
            while (ordered && presenter != null)
            {
                QuestionOffer asking = presenter.Question;
                if (asking == null)
                {
                    ActionOffer offer = presenter.Offer;
                    PlayAffordance taking = Picks(presenter.Plays);
                    // orderedFrom stops the loop from playing the same offer twice when the
                    // presenter still holds the same offer after Play.
                    if (taking == null || ReferenceEquals(orderedFrom, offer)) return;
                    orderedFrom = offer;
                    Play(taking);
                    continue;
                }

                var pick = asking.Question.Asks as PickedCard;
                Action<OfferedAnswer> answered = Answered;
                // orderAnswered guards the same question object in the same way, and a Position
                // past the chosen count ends the walk.
                if (pick == null || answered == null || ReferenceEquals(orderAnswered, asking)
                    || pick.Position > ordering.Count) return;

                OfferedAnswer answer = Naming(asking, ordering[pick.Position - 1]);
                if (answer == null) return;

                orderAnswered = asking;
                Noted(answer);
                answered(answer);
            }
        }

        /// <summary>
        /// Finds the option naming this card's Id; returns null when the card has no Id or no
        /// option matches.
        /// </summary>
        private static OfferedAnswer Naming(QuestionOffer asking, CardEntity card)
        {
            foreach (OfferedAnswer candidate in asking.Options)
            {
                var named = candidate.Option as NamedCard;
                if (named != null && card.Id.HasValue && named.Card.Equals(card.Id.Value))
                {
                    return candidate;
                }
            }
            return null;
        }

        /// <summary>
        /// Resets the ordering state, except while the presenter sits idle with neither offer nor
        /// question, or while an ordered pick is still pending. With no presenter at all, the state
        /// is reset.
        /// </summary>
        private void Unordered()
        {
            if ((presenter != null && presenter.Offer == null && presenter.Question == null)
                || OrderedPick.HasValue)
            {
                return;
            }

            ordering.Clear();
            ordered = false;
            orderedFrom = null;
            orderAnswered = null;
        }

        /// <summary>
        /// Confirms by priority: a pending ordered pick, then an open payment set, then a picked
        /// hand set, then the single picked affordance. The first two also require Confirmable; the
        /// last two clear their selection before Play.
        /// </summary>
        private void Confirm()
        {
            if (OrderedPick.HasValue)
            {
                if (!Confirmable()) return;
                Sounds.Play(SoundCue.ConfirmOk);
                Order();
                return;
            }

            if (OpenSet() != null)
            {
                if (!Confirmable()) return;
                Sounds.Play(SoundCue.ConfirmOk);
                FlipPicked();
                return;
            }

            PlayAffordance handSet = HandSetPicked();
            if (handSet != null)
            {
                handPicks.Clear();
                Marks();
                Sounds.Play(SoundCue.ConfirmOk);
                Play(handSet);
                return;
            }

            Affordance action = picked;
            if (action == null) return;

            picked = null;
            Marks();
            Sounds.Play(SoundCue.ConfirmOk);
            Play(action);
        }

        /// <summary>
        /// A pending question is dropped first; then the concede action kept in the concede
        /// button's userData goes to Chosen.
        /// </summary>
        private void Concede()
        {
            if (presenter != null && presenter.Question != null) Drop();

            var offered = SurfaceConcede.userData as OfferedAction;
            Action<OfferedAction> chose = Chosen;
            if (offered != null && chose != null)
            {
                Sounds.Play(SoundCue.Concede);
                chose(offered);
            }
        }

        /// <summary>
        /// Repaints the picked mark on every card and word tile, and enables OK only when
        /// Confirmable.
        /// </summary>
        private void Marks()
        {
            for (int at = 0; at < cardItems.Count; at++) Marks(cardItems[at]);
            for (int at = 0; at < wordItems.Count; at++) Marks(wordItems[at]);
            SurfaceOk.SetEnabled(Confirmable());
        }

        /// <summary>
        /// A tile counts as picked when its userData is the picked affordance itself, a candidate
        /// in the payment set, or a card whose Id is among the hand picks.
        /// </summary>
        private void Marks(Button tile)
        {
            var candidate = tile.userData as AnswerAffordance;
            var card = tile.userData as CardEntity;
            tile.EnableInClassList(PickedClass,
                ReferenceEquals(tile.userData, picked)
                || (candidate != null && paying.Contains(candidate))
                || (card != null && card.Id.HasValue && handPicks.Contains(card.Id.Value)));
        }

        /// <summary>
        /// The pass button carries its affordance in userData and is hidden when there is none;
        /// cancel shows only while a question is asked.
        /// </summary>
        private void Controls(PlayAffordance passing, bool asking)
        {
            SurfacePass.userData = passing;
            SurfacePass.style.display = passing == null ? DisplayStyle.None : DisplayStyle.Flex;
            SurfaceCancel.style.display = asking ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>
        /// Builds one menu tile for a play. Activated throws for actions other than FireTrigger,
        /// UseQuickEffect and PlayCard, so only those may reach here. The zone marker is hidden
        /// when the zone is null or its texture fails to load. The tile is named after the count of
        /// tiles already in cardItems.
        /// </summary>
        private void Item(PlayAffordance play, CardEntity card, CardZone zone)
        {
            if (menuTemplate == null) return;

            TemplateContainer cell = menuTemplate.Instantiate();
            Button button = InEntry<Button>(cell, "duel-menu-item", MenuItemComponent);
            Marked(InEntry<VisualElement>(button, MenuTriggerName, MenuItemComponent),
                TriggerIconResource(Activated(play.Action)), InkStrong);
            Face(InEntry<VisualElement>(button, "face", MenuItemComponent), card);
            VisualElement place = InEntry<VisualElement>(button, MenuPlaceName, MenuItemComponent);
            string mark = zone == null ? null : ZoneMarkResource(zone.Address);
            bool placed = mark != null && Pictured(place, Resources.Load<Texture2D>(mark));
            place.style.display = placed ? DisplayStyle.Flex : DisplayStyle.None;

            button.name = "duel-menu-item-" + Number(cardItems.Count);
            button.userData = play;
            button.clicked += () => { Pick(play); };
            cardItems.Add(button);
        }

        /// <summary>
        /// Builds a tile for one payment candidate. The candidate-to-card entry is recorded even
        /// when no template exists. Resource payments show the candidate's worth, while other asks
        /// hide the badge. Unlike Item, zone must not be null here.
        /// </summary>
        private void Flippable(CardEntity card, CardZone zone, AnswerAffordance candidate, Asking several)
        {
            payingWith[candidate] = card;
            if (menuTemplate == null) return;

            TemplateContainer cell = menuTemplate.Instantiate();
            Button button = InEntry<Button>(cell, "duel-menu-item", MenuItemComponent);
            InEntry<VisualElement>(button, MenuTriggerName, MenuItemComponent).style.display = DisplayStyle.None;
            if (several is ResourcePayment)
            {
                var worth = InEntry<Label>(button, MenuWorthName, MenuItemComponent);
                worth.text = Number(WorthOf(candidate.Option));
                worth.style.display = DisplayStyle.Flex;
            }
            else
            {
                InEntry<VisualElement>(button, MenuBadgeName, MenuItemComponent).style.display = DisplayStyle.None;
            }

            Face(InEntry<VisualElement>(button, "face", MenuItemComponent), card);
            VisualElement place = InEntry<VisualElement>(button, MenuPlaceName, MenuItemComponent);
            string mark = ZoneMarkResource(zone.Address);
            bool placed = mark != null && Pictured(place, Resources.Load<Texture2D>(mark));
            place.style.display = placed ? DisplayStyle.Flex : DisplayStyle.None;

            button.name = "duel-menu-item-" + Number(cardItems.Count);
            button.userData = candidate;
            button.EnableInClassList(PickedClass, paying.Contains(candidate));
            // Registered in the trickle-down phase so the press is recorded before the click is
            // handled.
            button.RegisterCallback<PointerDownEvent>(down => { PressedOn(button, card); },
                TrickleDown.TrickleDown);
            button.clicked += () =>
            {
                // A click that ends a press-and-hold which opened the inspector is swallowed once
                // instead of picking.
                if (!Swallowed(button)) PickToFlip(candidate);
            };
            cardItems.Add(button);
        }

        /// <summary>
        /// Start of a press-and-hold: remembers the card and its tile only when the card is a live
        /// choice, and clears any leftover swallow.
        /// </summary>
        private void PressedOn(Button tile, CardEntity card)
        {
            swallowing = null;
            pressedChoice = Choice(card) ? card : null;
            pressedTile = pressedChoice == null ? null : tile;
        }

        public bool Choice(CardEntity card)
        {
            return card != null && !card.IsBlank && presenter != null && presenter.Question != null
                && card.Answers.Count > 0;
        }

        /// <summary>
        /// Hands out the pressed card once and moves its tile to heldTile, so a following
        /// InspectChoice knows which tile's click to swallow.
        /// </summary>
        public CardEntity TakePressedChoice()
        {
            CardEntity pressed = pressedChoice;
            pressedChoice = null;
            heldTile = pressed == null ? null : pressedTile;
            pressedTile = null;
            return pressed;
        }

        /// <summary>
        /// Arms the swallow for the held tile, then opens the inspector.
        /// </summary>
        public void InspectChoice(CardEntity card)
        {
            swallowing = heldTile;
            heldTile = null;
            Inspect(card);
            opening = false;
        }

        /// <summary>
        /// Returns true only once for the armed tile, because the arm is cleared on that first
        /// match.
        /// </summary>
        private bool Swallowed(Button tile)
        {
            if (swallowing == null || swallowing != tile) return false;

            swallowing = null;
            return true;
        }

        /// <summary>
        /// Builds a tray entry for an affordance; the detail line is hidden when empty.
        /// </summary>
        private void Worded(Affordance affordance)
        {
            if (trayTemplate == null) return;

            Button button = InEntry<Button>(trayTemplate.Instantiate(), "duel-tray-entry",
                TrayEntryComponent);
            InEntry<Label>(button, EntryLabelName, TrayEntryComponent).text =
                Upper(affordance.Label);
            var detail = InEntry<Label>(button, EntryDetailName, TrayEntryComponent);
            detail.text = affordance.Detail ?? string.Empty;
            detail.style.display = string.IsNullOrEmpty(affordance.Detail)
                ? DisplayStyle.None : DisplayStyle.Flex;

            button.name = "duel-tray-entry-" + Number(wordItems.Count);
            button.userData = affordance;
            button.clicked += () => { Pick(affordance); };
            wordItems.Add(button);
        }

        public static bool Activation(DuelAction action)
        {
            return action is FireTrigger || action is UseQuickEffect;
        }

        /// <summary>
        /// Decides which actions go on the panel. Triggers always do; quick effects do when a
        /// window is open or when their trigger is not Active, Quick or Played; PlayCard does only
        /// while a window is open; anything else never does.
        /// </summary>
        private bool Paneled(DuelAction action)
        {
            if (action is FireTrigger) return true;

            bool windowOpen = presenter != null && presenter.Window != null;
            var quick = action as UseQuickEffect;
            if (quick != null) return windowOpen || !ActivatedSort(quick.Effect.Trigger);

            return windowOpen && action is PlayCard;
        }

        public static bool ActivatedSort(Trigger trigger)
        {
            return trigger == Trigger.Active || trigger == Trigger.Quick
                || trigger == Trigger.Played;
        }

        /// <summary>
        /// Gives the trigger shown as the menu icon, with PlayCard mapped to Played.
        /// </summary>
        public static Trigger Activated(DuelAction action)
        {
            var fired = action as FireTrigger;
            if (fired != null) return fired.Trigger.Trigger;

            var quick = action as UseQuickEffect;
            if (quick != null) return quick.Effect.Trigger;

            if (action is PlayCard) return Trigger.Played;

            throw new ArgumentException("a menu item is about one of the two activation arms and "
                + action + " is neither, so it has no trigger to be marked with", nameof(action));
        }

        public static string ZoneMarkResource(ZoneAddress at)
        {
            string mark = ZoneMark(at);
            return mark == null ? null : ZoneMarkFolder + mark;
        }

        /// <summary>
        /// Army and trap zone slots are 0-based, so slot 0 gives the prefix followed by Number(1).
        /// Kinds without a marker, such as NexusDeck, give null, which callers treat as no picture.
        /// </summary>
        public static string ZoneMark(ZoneAddress at)
        {
            switch (at.Kind)
            {
                case ZoneKind.Army: return ArmyMarkPrefix + Number(at.Slot + 1);
                case ZoneKind.TrapZone: return TrapMarkPrefix + Number(at.Slot + 1);
                case ZoneKind.Legend: return LegendMark;
                case ZoneKind.Arena: return ArenaMark;
                case ZoneKind.Reserve: return ReserveMark;
                case ZoneKind.Discard: return ArchiveMark;
                case ZoneKind.Exile: return ExileMark;
                case ZoneKind.Hand: return HandMark;
                default: return null;
            }
        }

        /// <summary>
        /// Clears any background, then shows the card back when there is no card or printing, or
        /// the whole live card otherwise. Each branch removes the other element first.
        /// </summary>
        private static void Face(VisualElement mark, CardEntity card)
        {
            mark.style.backgroundImage = StyleKeyword.Null;
            if (card == null || card.Printing == null)
            {
                LiveCard.LiveCardElement.Out(mark);
                LiveCard.CardBackElement.In(mark).Picture = CardArt.Load("CardBack").Texture;
                return;
            }

            LiveCard.CardBackElement.Out(mark);
            LiveCard.LiveCardElement live = LiveCard.LiveCardElement.In(mark);
            live.Whole = true;
            live.Show(card.Printing, card.Finish);
        }

        /// <summary>
        /// Returns whether a picture was set; a null texture clears the background instead.
        /// </summary>
        private static bool Pictured(VisualElement mark, Texture2D picture)
        {
            if (picture == null)
            {
                mark.style.backgroundImage = StyleKeyword.Null;
                return false;
            }

            mark.style.backgroundImage = new StyleBackground(picture);
            return true;
        }

        /// <summary>
        /// Zones treated as piles: the presenter's stacked kinds plus Discard and Exile.
        /// </summary>
        public static bool Piled(ZoneKind kind)
        {
            return DuelPresenter.Stacked(kind) || kind == ZoneKind.Discard || kind == ZoneKind.Exile;
        }

        /// <summary>
        /// Returns the first piled zone holding this exact card object, or null if none does.
        /// </summary>
        public CardZone PileOf(CardEntity card)
        {
            if (card == null || presenter == null) return null;

            foreach (CardZone zone in presenter.Zones)
            {
                if (!Piled(zone.Address.Kind)) continue;

                foreach (CardEntity held in zone.Cards)
                {
                    if (held == card) return zone;
                }
            }
            return null;
        }

        /// <summary>
        /// Opens a Discard, Exile or own NexusDeck pile, and refuses it when the pile is empty or
        /// every card in it is blank. The open cue plays only when Looking is false, and any
        /// reserve or looked-at list is dropped.
        /// </summary>
        public bool View(CardZone pile)
        {
            if (pile == null || !Viewable(pile.Address) || !Identifiable(pile)) return false;

            if (!Looking) Sounds.Play(SoundCue.InspectOpen);
            viewing = pile;
            viewingReserve = null;
            lookedAt.Clear();
            Viewed();
            return true;
        }

        public bool ViewReserve()
        {
            return presenter != null && presenter.HasView && ViewReserve(presenter.Viewer);
        }

        /// <summary>
        /// Another owner's reserve opens only in replays, and an empty reserve is refused. Asking
        /// again for the reserve already shown closes the view and still returns true.
        /// </summary>
        public bool ViewReserve(PlayerId owner)
        {
            if (presenter == null || !presenter.HasView
                || (owner != presenter.Viewer && !presenter.Replaying)) return false;
            if (ReserveCards(owner).Count == 0) return false;

            if (viewingReserve == owner)
            {
                CloseView();
                return true;
            }

            if (!Looking) Sounds.Play(SoundCue.InspectOpen);
            viewing = null;
            viewingReserve = owner;
            lookedAt.Clear();
            Viewed();
            return true;
        }

        /// <summary>
        /// Flattens every zone of the owner's reserve group, skipping null slots; the list is empty
        /// when no group exists.
        /// </summary>
        private List<CardEntity> ReserveCards(PlayerId owner)
        {
            var cards = new List<CardEntity>();
            CardZoneGroup group = presenter == null ? null : presenter.Group(owner, ZoneKind.Reserve);
            if (group == null) return cards;

            foreach (CardZone zone in group.Zones)
            {
                foreach (CardEntity card in zone.Cards)
                {
                    if (card != null) cards.Add(card);
                }
            }
            return cards;
        }

        /// <summary>
        /// Clears all view targets. Viewed may still show revealed or found cards when the current
        /// question or plays call for them.
        /// </summary>
        public void CloseView()
        {
            if (Looking) Sounds.Play(SoundCue.InspectClose);
            viewing = null;
            viewingReserve = null;
            lookedAt.Clear();
            Viewed();
        }

        private bool Viewable(ZoneAddress at)
        {
            switch (at.Kind)
            {
                case ZoneKind.Discard:
                case ZoneKind.Exile:
                    return true;
                case ZoneKind.NexusDeck:
                    return presenter != null && at.Owner.HasValue && at.Owner.Value == presenter.Viewer;
                default:
                    return false;
            }
        }

        /// <summary>
        /// When Looking is false, a takeable card is chosen directly; otherwise it is inspected,
        /// and opening is cleared when the card was on a pile tile.
        /// </summary>
        public void Opened(CardEntity card)
        {
            if (!Looking && Takeable(card))
            {
                Chose(card);
                return;
            }

            bool shown = Shows(card);
            Inspect(card);
            if (shown) opening = false;
        }

        /// <summary>
        /// Handles a card dropped on a zone. Placeable cards answer with the zone. With no
        /// question, the card goes into the zone through the take play. A placement question
        /// answers with the zone; any other question answers with the card, remembering the zone
        /// only when it is an Army or TrapZone slot, along with the offer it was made under.
        /// </summary>
        public bool Placed(CardEntity card, CardZone into)
        {
            if (Placeable(card)) return into != null && AnswerWith(into);
            if (card == null || into == null || presenter == null || Looking || !Takeable(card)) return false;

            bool onBoard = into.Address.Kind == ZoneKind.Army || into.Address.Kind == ZoneKind.TrapZone;
            QuestionOffer asking = presenter.Question;
            if (asking == null)
            {
                PlayAffordance taking = Takes(presenter.Plays);
                if (taking == null) return false;

                this.Found(card);
                Take(taking, into);
                return true;
            }

            if (Placement(asking)) return AnswerWith(into);

            placing = onBoard ? into : null;
            placingFrom = presenter.Offer;
            return AnswerWith(card);
        }

        /// <summary>
        /// Hands out the gripped card once and clears it.
        /// </summary>
        public CardEntity TakeGrip()
        {
            CardEntity gripped = gripping;
            gripping = null;
            return gripped;
        }

        /// <summary>
        /// Rebuilds the pile panel. Sources are tried in order: a reserve, looked-at ids, the
        /// viewed pile, then revealed found cards, and a source that yields nothing is cleared. The
        /// viewed pile is listed from the last card in the zone's list back to the first, skipping
        /// blanks. The panel stays hidden when nothing is left to show, and also while the
        /// inspector is open or the presenter holds something.
        /// </summary>
        private void Viewed()
        {
            Unviewed();
            Unordered();

            if (presenter == null || !presenter.HasView)
            {
                viewing = null;
                viewingReserve = null;
                lookedAt.Clear();
                PileEntrance.Set(false);
                return;
            }

            // A pile that has become all blank is dropped, so the fallback sources are tried.
            if (viewing != null && !Identifiable(viewing))
                viewing = null;

            var cards = new List<CardEntity>();
            if (viewingReserve.HasValue)
            {
                var reserveAt = viewingReserve.Value;
                cards.AddRange(ReserveCards(reserveAt));

                if (cards.Count == 0)
                    viewingReserve = null;
            }
            else if (lookedAt.Count > 0)
            {
                foreach (CardInstanceId id in lookedAt)
                {
                    CardEntity found = presenter.EntityFor(id);
                    if (found != null) cards.Add(found);
                }

                if (cards.Count == 0)
                    lookedAt.Clear();
            }
            else if (viewing != null)
            {
                for (int i = viewing.Cards.Count - 1; i >= 0; i--)
                {
                    CardEntity card = viewing.Cards[i];
                    if (!card.IsBlank)
                        cards.Add(card);
                }
            }
            else
            {
                FoundCards(cards);
            }

            if (cards.Count == 0)
            {
                PileEntrance.Set(false);
                return;
            }

            PileRows.Clear();
            // The title follows the same source order; the reserve title names its owner only in
            // replays.
            PileTitle.text = viewingReserve.HasValue ? presenter.Replaying ? Narration.Say(Phrase.PileReserveOf, OutcomeDuelistName, Account(viewingReserve.Value)) : Narration.Say(Phrase.PileYourReserve)
                : lookedAt.Count > 0 ? Narration.Say(Phrase.PileLookedAt) : viewing != null ? Titled(viewing.Address) : FoundTitle();

            bool lookedAtShowing = lookedAt.Count > 0;
            // Only the looked-at list needs an OK, and the close button shows only while Looking
            // is true.
            PileConfirm.style.display = lookedAtShowing ? DisplayStyle.Flex : DisplayStyle.None;
            if (lookedAtShowing)
                PileConfirm.Q<Label>(PileConfirmLabelName).text = Upper(Narration.Say(Phrase.ButtonOk));
            PileClose.style.display = Looking ? DisplayStyle.Flex : DisplayStyle.None;

            foreach (CardEntity card in cards) PileItem(card);

            PileEntrance.Set(!inspectOpen && presenter.Held == null);
        }

        /// <summary>
        /// Drops per-view tile and grip state; the row elements themselves are left in place here.
        /// </summary>
        private void Unviewed()
        {
            pileItems.Clear();
            gripping = null;
            pointedTile = null;
            heldPeek = null;
        }

        /// <summary>
        /// Clears the rows only when no tiles are tracked, so a built panel is kept.
        /// </summary>
        private void Unrowed()
        {
            if (pileItems.Count == 0)
                PileRows.Clear();
        }

        /// <summary>
        /// True when at least one card is not blank; an empty pile gives false.
        /// </summary>
        private static bool Identifiable(CardZone pile)
        {
            foreach (CardEntity card in pile.Cards)
            {
                if (!card.IsBlank) return true;
            }

            return false;
        }

        private bool Shows(CardEntity card)
        {
            foreach (Button tile in pileItems)
            {
                if (ReferenceEquals(tile.userData, card)) return true;
            }

            return false;
        }

        /// <summary>
        /// For a placement question, shows only the card being placed, and only until its target
        /// zone is chosen. Otherwise, revealed non-blank cards are listed only when the question
        /// asks FoundCard, RevealedCard or PickedCard, or, with no question, when a take or
        /// pick-in-order play is offered.
        /// </summary>
        private void FoundCards(List<CardEntity> cards)
        {
            QuestionOffer asking = presenter.Question;
            if (asking != null && Placement(asking))
            {
                if (finding != null && placing == null) cards.Add(finding);
                return;
            }

            if (asking != null ? (!(asking.Question.Asks is FoundCard) && !(asking.Question.Asks is RevealedCard) && !(asking.Question.Asks is PickedCard))
                : Takes(presenter.Plays) == null && Picks(presenter.Plays) == null) return;

            foreach (CardEntity revealed in presenter.Revealed)
            {
                if (revealed != null && !revealed.IsBlank) cards.Add(revealed);
            }
        }

        /// <summary>
        /// Ordered picks title the panel as the main deck. A RevealedCard question or a
        /// TakeScriedCard take gets the revealed title, and anything else gets the found title.
        /// </summary>
        private string FoundTitle()
        {
            if (OrderedPick.HasValue) return Narration.Say(Phrase.PileMainDeck);

            QuestionOffer asking = presenter.Question;
            bool taken = asking != null ? asking.Question.Asks is RevealedCard : Takes(presenter.Plays) is PlayAffordance { Action: TakeScriedCard };
            return Narration.Say(taken ? Phrase.PileRevealedCards : Phrase.PileFoundCards);
        }
    }
}
