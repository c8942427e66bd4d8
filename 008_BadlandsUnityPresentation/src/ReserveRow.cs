using System.Collections.Generic;
using UnityEngine;

namespace Badlands.Unity.Presentation
{
    /// <summary>
    /// The player's reserve row across one edge of the screen: the duel's rule for placing the
    /// reserve's places, kept here where the numbers can be tuned.
    /// </summary>
    [System.Serializable]
    public sealed class ReserveRow
    {
        const float DefaultAvailableWidth = 10f;
        const float DefaultHeightOffset = -3.5f;
        const float HalfTurn = 180f;
        // How far a hovered place's card is pulled toward the viewer, as a fraction of a card's width.
        internal const float LiftFraction = 0.6f;

        /// <summary>The width the row spreads its cards across; more cards overlap rather than
        /// widen the row past it.</summary>
        public float AvailableWidth => availableWidth;
        /// <summary>How far the row sits below the middle's own y.</summary>
        public float HeightOffset => heightOffset;

        /// <summary>
        /// Lays the row's places across the available width, each turned face-up or face-down as
        /// <see cref="ShowsItsFace"/> decides and turned half a turn when mirrored. The place whose
        /// top card is <paramref name="lifted"/> is pulled toward the viewer.
        /// </summary>
        internal void LayOut(System.Collections.Generic.IReadOnlyList<CardZone> reserve, float cardWidth,
            float cardThickness, bool mirrored,
            System.Collections.Generic.ICollection<CardEntity> turnedUp = null,
            CardEntity lifted = null)
        {
            for (int place = 0; place < reserve.Count; place++)
            {
                var pose = PlaceOf(place, reserve.Count, cardWidth, cardThickness,
                    ShowsItsFace(reserve[place], turnedUp), mirrored);
                // The card behind the cursor: a place's top card stands for the whole place.
                if (lifted != null
                    && reserve[place].Cards.Count > 0 && reserve[place].Cards[0] == lifted)
                    pose.position += Vector3.back * (cardWidth * LiftFraction);
                Transform card = reserve[place].transform;
                card.localPosition = pose.position;
                card.localRotation = pose.rotation;
            }
        }

        /// <summary>The pose of the <paramref name="place"/>th of <paramref name="places"/> places'
        /// cards across the available width, each place a card's thickness nearer than the last.</summary>
        internal Pose PlaceOf(int place, int places, float cardWidth, float cardThickness,
            bool showsItsFace, bool mirrored)
        {
            float step = cardWidth + SpacingOver(places, cardWidth);
            // The first card's centre sits half a card in from the left edge of a row centred on x
            // zero. With width 10, cards 2 wide and 3 places, the step is 2 and the x values are
            // -4, -2 and 0.
            var position = new Vector3((cardWidth - availableWidth) / 2f + place * step,
                0f, -place * cardThickness);
            // A place showing its back turns half a turn about y; a mirrored row also turns half a
            // turn about z.
            var rotation = Quaternion.Euler(0f, showsItsFace ? 0f : HalfTurn, mirrored ? HalfTurn : 0f);
            return new Pose(position, rotation);
        }

        /// <summary>The spacing between one card and the next: never positive, so cards overlap
        /// when the row is too full for <see cref="availableWidth"/> and otherwise sit edge to
        /// edge.</summary>
        float SpacingOver(int cards, float cardWidth)
        {
            if (cards < 2) return 0f;
            // A full row overlaps: 6 cards 2 wide in a width of 10 give (10 - 12) / 5 = -0.4. A
            // row with room still sits edge to edge, starting from the left.
            return Mathf.Min((availableWidth - cards * cardWidth) / (cards - 1), 0f);
        }

        /// <summary>Whether a reserve place's card shows its print or its back. An empty place,
        /// an opened card and a card in <paramref name="turnedUp"/> show their face; otherwise a
        /// card shows its face when it is spent, and when that is unknown, when it is not blank.</summary>
        internal static bool ShowsItsFace(CardZone place, System.Collections.Generic.ICollection<CardEntity> turnedUp)
        {
            System.Collections.Generic.IReadOnlyList<CardEntity> cards = place.Cards;
            if (cards.Count == 0) return true;
            if (cards[0].Opened || (turnedUp != null && turnedUp.Contains(cards[0]))) return true;
            // A known spent flag wins; when it is null, a non-blank card shows its face.
            return cards[0].Spent ?? !cards[0].IsBlank;
        }

        [UnityEngine.SerializeField]
        float availableWidth = DefaultAvailableWidth;

        [UnityEngine.SerializeField]
        float heightOffset = DefaultHeightOffset;
    }
}
