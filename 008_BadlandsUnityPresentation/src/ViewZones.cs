/*
 * Turns a wire view of the game into a flat list of zone contents, each tagged with a ZoneAddress
 * of owner, kind and slot. Each Fill overload passes one list and one set of placed card ids
 * through its helpers: the arena first, then each side's fixed and counted zones, then the
 * revealed zones, which skip any id already placed, so the revealed steps must run after the
 * sides. A card the wire hides becomes a blank entry with no card view. Negative counts, and an
 * opponent Reserve naming more face-up cards than it counts, throw InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using Badlands.Client.Wire;

namespace Badlands.Unity.Presentation
{
    /// <summary>Every card a view names, seated in the zone the rules give it.</summary>
    /// <remarks>
    /// Equipment stands over the card wearing it, so every card here is named with its equipment
    /// along.
    /// </remarks>
    internal static class ViewZones
    {
        /// <summary>
        /// Army zones are made for all five slots whether or not a card stands in each.
        /// </summary>
        internal const int ArmySlots = 5;

        /// <summary>
        /// Trap zones are made for all three slots, so an empty slot still has a zone with no
        /// cards.
        /// </summary>
        internal const int TrapSlots = 3;

        internal const int LegendZones = 1;

        internal const int ArenaZones = 1;

        internal const int PileZones = 1;

        /// <returns>Every card the controller view names; never null, zone per head.</returns>
        internal static List<ZoneContents> Fill(PlayerView view, ControllerReveal reveal)
        {
            // The viewer's side is filled in full and the opponent's through the partial view,
            // which seats blanks for what the viewer cannot see.
            PlayerId viewer = view.Viewer;
            PlayerId opponent = Opponent(viewer);
            var filled = new List<ZoneContents>();
            var placed = new HashSet<int>();

            // The arena has no owner and is always added, even when the view names no arena card.
            ZoneContents arena = Zone(filled, null, ZoneKind.Arena, 0);
            if (view.Arena != null) Put(arena, placed, view.Arena);

            FillOwnSide(filled, placed, viewer, view.Own);
            FillOpponentSide(filled, placed, opponent, view.Opponent);

            FillRevealed(filled, placed, opponent, view.Opponent);

            // The viewer's revealed zone is added even when no reveal is given, and then stays
            // empty.
            ZoneContents revealedCards = Zone(filled, viewer, ZoneKind.Revealed);
            if (reveal != null)
            {
                foreach (CardView card in reveal.Cards)
                {
                    // Checked against placed so a revealed card already seated on the board, or
                    // worn as equipment by one, is not listed twice.
                    if (!placed.Contains(card.Id.Value)) Put(revealedCards, placed, card);
                }
            }
            return filled;
        }

        /// <returns>
        /// Both sides from the seat's view: <c>Near</c> is the seat's own, <c>Far</c> its
        /// opponent's.
        /// </returns>
        internal static List<ZoneContents> Fill(SpectatorView view)
        {
            // A spectator sees both seats through the partial view, so each side's hand, face-down
            // traps and decks become blanks.
            PlayerId seat = view.Seat;
            PlayerId opponent = Opponent(seat);
            var filled = new List<ZoneContents>();
            var placed = new HashSet<int>();

            ZoneContents arena = Zone(filled, null, ZoneKind.Arena, 0);
            if (view.Arena != null) Put(arena, placed, view.Arena);

            FillOpponentSide(filled, placed, seat, view.Near);
            FillOpponentSide(filled, placed, opponent, view.Far);

            FillRevealed(filled, placed, seat, view.Near);
            FillRevealed(filled, placed, opponent, view.Far);
            return filled;
        }

        /// <returns>Every card, with both seats' sides in full.</returns>
        internal static List<ZoneContents> Fill(OmniscientView view)
        {
            PlayerId seat = view.Seat;
            PlayerId opponent = Opponent(seat);
            var filled = new List<ZoneContents>();
            var placed = new HashSet<int>();

            ZoneContents arena = Zone(filled, null, ZoneKind.Arena, 0);
            if (view.Arena != null) Put(arena, placed, view.Arena);

            // Both sides go through FillOwnSide, so hands, reserves and the nexus deck are named
            // in full rather than counted.
            FillOwnSide(filled, placed, seat, view.Near.Own);
            FillOwnSide(filled, placed, opponent, view.Far.Own);

            FillRevealed(filled, placed, seat, view.Near);
            FillRevealed(filled, placed, opponent, view.Far);
            return filled;
        }

        private static void FillRevealed(
            List<ZoneContents> filled, HashSet<int> placed, PlayerId owner, OmniscientSideView side)
        {
            ZoneContents cards = Zone(filled, owner, ZoneKind.Revealed);
            foreach (CardView card in side.Revealed)
            {
                if (!placed.Contains(card.Id.Value)) Put(cards, placed, card);
            }
            // Shown cards follow revealed ones in the same zone; a card in both lists is placed
            // once, because the first Put names it.
            foreach (CardView card in side.Shown)
            {
                if (!placed.Contains(card.Id.Value)) Put(cards, placed, card);
            }
        }

        private static void FillRevealed(
            List<ZoneContents> filled, HashSet<int> placed, PlayerId owner, OpponentSideView side)
        {
            ZoneContents cards = Zone(filled, owner, ZoneKind.Revealed);

            // As in the full view, a card already seated on the board is not placed again here.
            foreach (CardView card in side.Revealed)
            {
                if (!placed.Contains(card.Id.Value)) Put(cards, placed, card);
            }
        }

        // Which player stands across from a seat.
        internal static PlayerId Opponent(PlayerId player)
        {
            // Any value other than One maps to One, so only two seats are told apart.
            return player == PlayerId.One ? PlayerId.Two : PlayerId.One;
        }

        private static void FillOwnSide(
            List<ZoneContents> filled, HashSet<int> placed, PlayerId viewer, OwnSideView own)
        {
            // One hand zone per card, at slots 0 upward; an empty hand adds no hand zones.
            for (int slot = 0; slot < own.Hand.Count; slot++)
            {
                Put(Zone(filled, viewer, ZoneKind.Hand, slot), placed, own.Hand[slot]);
            }

            FillArmy(filled, placed, viewer, own.Board.Army);
            for (int slot = 0; slot < TrapSlots; slot++)
            {
                ZoneContents card = Zone(filled, viewer, ZoneKind.TrapZone, slot);
                CardView trap = At(own.TrapZones, slot);
                if (trap != null) Put(card, placed, trap);
            }

            for (int slot = 0; slot < own.Reserve.Count; slot++)
            {
                ReserveCardView held = own.Reserve[slot];
                // Only reserve entries carry a spent flag; every other Put leaves it null.
                Put(Zone(filled, viewer, ZoneKind.Reserve, slot), placed, held.Card, held.Spent);
            }

            FillBoard(filled, placed, viewer, own.Board);

            ZoneContents nexus = Zone(filled, viewer, ZoneKind.NexusDeck);
            // The nexus deck is one zone holding every card, with no count passed, unlike the
            // opponent's.
            foreach (CardView card in own.NexusDeck) Put(nexus, placed, card);
        }

        private static void FillOpponentSide(
            List<ZoneContents> filled, HashSet<int> placed, PlayerId opponent, OpponentSideView them)
        {
            int handCount = Counted(them.HandCount, "the opponent's hand");
            for (int slot = 0; slot < handCount; slot++)
            {
                // Each hidden hand card gets its own zone at its own slot, holding one blank.
                Blank(Zone(filled, opponent, ZoneKind.Hand, slot));
            }

            FillArmy(filled, placed, opponent, them.Board.Army);
            for (int slot = 0; slot < TrapSlots; slot++)
            {
                ZoneContents card = Zone(filled, opponent, ZoneKind.TrapZone, slot);
                // A slot past the end of the list gives null, which matches neither case, so that
                // zone stays empty rather than blank.
                switch (At(them.TrapZones, slot))
                {
                    case TrapSlotView.Known known: Put(card, placed, known.Card); break;
                    case TrapSlotView.Hidden _: Blank(card); break;
                }
            }

            // A count short of the face-up list would ask for a negative number of blanks.
            int reserveCount = Counted(them.ReserveCount, "the opponent's Reserve");
            if (reserveCount < them.FaceUpReserve.Count)
            {
                throw new InvalidOperationException(
                    "this view counts " + Number(reserveCount) + " cards in the opponent's Reserve and names "
                    + Number(them.FaceUpReserve.Count) + " of them face up, so the blanks it asks for are a"
                    + " negative number of cards");
            }

            // The named faces sit from slot zero; the rest of the zone is blank.
            for (int slot = 0; slot < reserveCount; slot++)
            {
                ZoneContents card = Zone(filled, opponent, ZoneKind.Reserve, slot);
                // With a count of 4 and one face-up card, slot 0 holds that card and slots 1 to 3
                // each hold a blank.
                if (slot < them.FaceUpReserve.Count) Put(card, placed, them.FaceUpReserve[slot]);
                else Blank(card);
            }
            FillBoard(filled, placed, opponent, them.Board);

            int nexusCount = Counted(them.NexusDeckCount, "the opponent's Nexus deck");
            // The opponent's nexus deck is one zone that carries its count and also holds one
            // blank per card, so 12 cards give a count of 12 and 12 blanks.
            ZoneContents nexus = Zone(filled, opponent, ZoneKind.NexusDeck, slot: 0, count: nexusCount);
            for (int slot = 0; slot < nexusCount; slot++) Blank(nexus);
        }

        private static void FillBoard(
            List<ZoneContents> filled, HashSet<int> placed, PlayerId owner, BoardView board)
        {
            // The legend zone is added even when the board names no legend card.
            ZoneContents legend = Zone(filled, owner, ZoneKind.Legend);
            if (board.LegendZone != null) Put(legend, placed, board.LegendZone);

            ZoneContents discard = Zone(filled, owner, ZoneKind.Discard);
            foreach (CardView card in board.Discard) Put(discard, placed, card);

            ZoneContents exile = Zone(filled, owner, ZoneKind.Exile);
            foreach (CardView card in board.Exile) Put(exile, placed, card);

            // The main deck is never named card by card on either side; a size of 40 gives one
            // zone with count 40 and 40 blanks.
            int mainDeckCount = Counted(board.MainDeckSize, "a main deck");
            ZoneContents mainDeck = Zone(filled, owner, ZoneKind.MainDeck, slot: 0, count: mainDeckCount);
            for (int slot = 0; slot < mainDeckCount; slot++) Blank(mainDeck);
        }

        private static void FillArmy(
            List<ZoneContents> filled, HashSet<int> placed, PlayerId owner,
            IReadOnlyList<CardView> army)
        {
            for (int slot = 0; slot < ArmySlots; slot++)
            {
                ZoneContents card = Zone(filled, owner, ZoneKind.Army, slot);
                CardView head = At(army, slot);
                if (head != null) Put(card, placed, head);
            }
        }

        /// <summary>
        /// Always appends a new zone and never looks up an earlier one, so each address must be
        /// asked for once per fill or it appears twice in the list.
        /// </summary>
        private static ZoneContents Zone(List<ZoneContents> filled, PlayerId? owner, ZoneKind kind, int slot = 0,
            int? count = null)
        {
            var found = new ZoneContents(new ZoneAddress(owner, kind, slot), count);
            filled.Add(found);
            return found;
        }

        /// <summary>
        /// The card is added once, but its equipment is only named, not seated as separate cards,
        /// so later revealed lists skip the equipment too.
        /// </summary>
        private static void Put(ZoneContents zone, HashSet<int> placed, CardView card, bool? spent = null)
        {
            zone.Cards.Add(new PlacedCard(card, spent));
            Name(placed, card);
        }

        private static void Blank(ZoneContents zone)
        {
            // A face-down card's identity is exactly what the wire withheld: nothing else about it.
            zone.Cards.Add(new PlacedCard(null, null));
        }

        private static void Name(HashSet<int> placed, CardView card)
        {
            placed.Add(card.Id.Value);
            // Recursion follows equipment attached to equipment, naming every card down the chain.
            foreach (CardView equipment in card.AttachedEquipment) Name(placed, equipment);
        }

        private static T At<T>(IReadOnlyList<T> slots, int slot) where T : class
        {
            // Lets a short list stand for fixed slots, leaving the missing tail as null.
            return slot < slots.Count ? slots[slot] : null;
        }

        // Failing for a count below zero, where a silent model would carry the gap forward.
        private static int Counted(int count, string what)
        {
            if (count < 0)
            {
                throw new InvalidOperationException(
                    "this view counts " + Number(count) + " cards in " + what);
            }
            return count;
        }

        private static string Number(int value)
        {
            // Invariant culture keeps the digits in these messages the same under every locale.
            return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>One zone slot: its owner, if any, its kind, and its slot counted from zero.</summary>
    public readonly struct ZoneAddress : IEquatable<ZoneAddress>
    {
        private readonly PlayerId? owner;
        private readonly ZoneKind kind;
        private readonly int slot;

        public ZoneAddress(PlayerId? owner, ZoneKind kind, int slot)
        {
            // A negative slot throws here, so every address in the list holds a slot of zero or
            // more.
            if (slot < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(slot), slot,
                    "a zone stands at a slot of its own kind, counted from 0");
            }
            this.owner = owner;
            this.kind = kind;
            this.slot = slot;
        }

        public PlayerId? Owner => owner;
        public ZoneKind Kind => kind;
        public int Slot => slot;

        public static bool operator ==(ZoneAddress left, ZoneAddress right) => left.Equals(right);

        public static bool operator !=(ZoneAddress left, ZoneAddress right) => !left.Equals(right);

        public bool Equals(ZoneAddress other)
        {
            // Nullable equality makes two ownerless addresses equal and an ownerless one unequal
            // to any owned one.
            return owner == other.owner && kind == other.kind && slot == other.slot;
        }

        public override bool Equals(object other) => other is ZoneAddress && Equals((ZoneAddress)other);

        public override int GetHashCode()
        {
            // An owner adds one to its enum value so that an absent owner, mapped to 0, hashes
            // apart from an owner whose value is 0.
            return (((owner.HasValue ? (int)owner.Value + 1 : 0) * 31 + (int)kind) * 31) + slot;
        }
    }
}
