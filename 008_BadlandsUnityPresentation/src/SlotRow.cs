using System;
using System.Collections.Generic;
using UnityEngine;

namespace Badlands.Unity.Presentation
{
    /// <summary>
    /// Lays one row of card slots along a board: every slot has the same width and the same gap
    /// to its neighbours, so a card that comes back stands where it left.
    /// </summary>
    [Serializable]
    public sealed class SlotRow
    {
        const float DefaultSlotSpacing = 0.5f;
        const float HalfTurn = 180f;

        [SerializeField]
        float heightOffset;

        [SerializeField]
        float slotSpacing = DefaultSlotSpacing;

        public SlotRow()
        {
        }

        public float SlotSpacing => slotSpacing;
        public float HeightOffset => heightOffset;

        internal static SlotRow At(float height) => new SlotRow { heightOffset = height };

        /// <summary>
        /// Lays the slots out along the board's x, centred, each turned to show its face or its
        /// back and flipped as a whole when the row is mirrored.
        /// </summary>
        internal void LayOut(
            IReadOnlyList<CardZone> slots, float slotWidth, bool mirrored, ICollection<CardEntity> turnedUp = null)
        {
            for (int place = 0; place < slots.Count; place++)
            {
                Pose pose = PlaceOf(place, slots.Count, slotWidth, ShowsItsFace(slots[place], turnedUp), mirrored);
                Transform transform = slots[place].transform;
                transform.localPosition = pose.position;
                transform.localRotation = pose.rotation;
            }
        }

        /// <summary>
        /// One slot's place and turn as pure arithmetic, so arranging a board can be decided
        /// without touching a transform.
        /// </summary>
        internal Pose PlaceOf(int place, int places, float slotWidth, bool showsItsFace, bool mirrored)
        {
            float slotPitch = slotWidth + slotSpacing;
            // Centred on zero: with 3 slots, width 1 and spacing 0.5 the pitch is 1.5 and the
            // slots sit at -1.5, 0 and 1.5.
            Vector3 position = new Vector3(-(places - 1) * slotPitch / 2f + place * slotPitch, 0f, 0f);
            Quaternion turn = Quaternion.Euler(
                0f,
                // a slot whose card shows its back is turned half around
                showsItsFace ? 0f : HalfTurn,
                // a mirrored row is turned half around as a whole
                mirrored ? HalfTurn : 0f);
            return new Pose(position, turn);
        }

        internal static bool ShowsItsFace(CardZone slot, ICollection<CardEntity> turnedUp)
        {
            IReadOnlyList<CardEntity> rests = slot.Cards;
            // An empty slot, a face-up top card or an opened one shows its face; only the first
            // card decides.
            if (rests.Count == 0 || rests[0].FaceDown == false || rests[0].Opened) return true;
            // A face-down card shows its face only when the caller passes it in turnedUp; a null
            // set turns nothing up.
            return turnedUp != null && turnedUp.Contains(rests[0]);
        }
    }
}
