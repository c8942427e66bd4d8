using System.Collections.Generic;
using UnityEngine;

namespace Badlands.Unity.Presentation
{
    /// <summary>One card zone on the table, holding the cards the last snapshot put there.</summary>
    /// <remarks>
    /// Every zone a player owns — Arena, Legend, Army, TrapZone, the two decks,
    /// Discard and Exile — is one of these; its cards are parented under it in
    /// zone order.
    /// </remarks>
    public sealed class CardZone : MonoBehaviour
    {
        // The cards the last snapshot put here, in zone order, and the blanks
        // that stood here before the current pass.
        private readonly List<CardEntity> cards = new List<CardEntity>();
        /// <summary>
        /// Blanks seen in the zone at Begin, reused by TakeBlank in order; blanksTaken marks how
        /// many have been handed out this pass.
        /// </summary>
        private readonly List<CardEntity> spareBlanks = new List<CardEntity>();
        private int blanksTaken;

        // The address this zone stands at on the table, set by StandAt.
        private ZoneAddress address;
        public ZoneAddress Address => address;

        // The cards the last snapshot put here, in order.
        public IReadOnlyList<CardEntity> Cards => cards;

        // The answers the last snapshot says are open to mark up to this zone:
        // each one's slot, kind, and card. The presenter draws what this
        // declares and declares nothing itself.
        private readonly List<AnswerAffordance> answers = new List<AnswerAffordance>();
        public IReadOnlyList<AnswerAffordance> Answers => answers;

        // The card count the last snapshot states for this zone; null where
        // none is stated. Recorded, not drawn.
        private int? count;
        public int? Count => count;

        internal void StandAt(ZoneAddress at) => address = at;
        // The writable list behind Answers.
        internal List<AnswerAffordance> AnswerEntries => answers;

        // Starts a pass: parks the blanks already standing here as spares for
        // TakeBlank, then empties the zone.
        internal void Begin()
        {
            // Spares from an earlier pass that End did not clear are dropped here, so only blanks
            // standing now can be reused.
            spareBlanks.Clear();
            foreach (var blank in cards)
                if (blank.IsBlank) spareBlanks.Add(blank);
            blanksTaken = 0;
            // Cleared after the walk, since the loop reads the old cards to find the blanks.
            cards.Clear();
        }

        // One of the blanks this zone held before it was emptied for the pass,
        // each handed out at most once; null once every spare has been claimed.
        internal CardEntity TakeBlank()
        {
            // Once every spare has been handed out the caller gets null and must make its own
            // entity.
            if (blanksTaken >= spareBlanks.Count) return null;
            return spareBlanks[blanksTaken++];
        }

        // Lays one drafted entity as this zone's newest card.
        internal void Place(CardEntity entity)
        {
            cards.Add(entity);
            entity.transform.SetParent(transform, false);
            // The sibling index follows the list index, so the child order under the zone matches
            // Cards.
            entity.transform.SetSiblingIndex(cards.Count - 1);
        }

        // Seals a pass: records the stated count and hands every spare blank
        // left unclaimed to the caller.
        internal void End(int? stated, List<CardEntity> into)
        {
            // A null stated count is stored as is, so a snapshot that states none clears the
            // earlier count.
            count = stated;
            // Only spares from blanksTaken on were never claimed; those before it already stand in
            // cards again.
            for (int index = blanksTaken; index < spareBlanks.Count; index++)
                into.Add(spareBlanks[index]);
            blanksTaken = 0;
            // Emptied so a later End without a Begin cannot hand the same blanks out twice.
            spareBlanks.Clear();
        }
    }
}
