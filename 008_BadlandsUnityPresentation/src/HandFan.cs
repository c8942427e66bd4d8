using System;
using System.Collections.Generic;
using UnityEngine;

namespace Badlands.Unity.Presentation
{
    /// <summary>
    /// Lays an owner's hand of cards out on an arc.
    /// </summary>
    [Serializable]
    public sealed class HandFan
    {
        private const float DefaultHandRadius = 20f;
        private const float DefaultMaxCardSpreadAngle = 7f;
        private const float DefaultTotalHandArcLimit = 30f;
        private const float DefaultHeightOffset = -7.5f;
        private const float DefaultDepthStep = 0.05f;
        private const float DefaultFanConcavity = 1;
        private const float DefaultCardYRotation = 0f;
        private const bool DefaultInvertFanOrder = true;
        private const float HalfTurn = 180f;

        [SerializeField]
        private float handRadius = DefaultHandRadius;

        [SerializeField]
        private float maxCardSpreadAngle = DefaultMaxCardSpreadAngle;

        [SerializeField]
        private float totalHandArcLimit = DefaultTotalHandArcLimit;

        [SerializeField]
        private float heightOffset = DefaultHeightOffset;

        [SerializeField]
        private float depthStep = DefaultDepthStep;

        [SerializeField]
        private float fanConcavity = DefaultFanConcavity;

        [SerializeField]
        private float cardYRotation = DefaultCardYRotation;

        [SerializeField]
        private bool invertFanOrder = DefaultInvertFanOrder;

        /// <summary>Gets the radius of the hand's arc, in world units.</summary>
        public float HandRadius
        {
            get
            {
                return handRadius;
            }
        }

        /// <summary>Gets the widest angle between two neighbouring cards, in degrees.</summary>
        public float MaxCardSpreadAngle
        {
            get
            {
                return maxCardSpreadAngle;
            }
        }

        /// <summary>Gets the widest arc the whole hand is allowed, in degrees.</summary>
        public float TotalHandArcLimit
        {
            get
            {
                return totalHandArcLimit;
            }
        }

        /// <summary>Gets the hand's height offset, in world units.</summary>
        public float HeightOffset
        {
            get
            {
                return heightOffset;
            }
        }

        /// <summary>Gets the depth step between neighbouring cards, in world units.</summary>
        public float DepthStep
        {
            get
            {
                return depthStep;
            }
        }

        /// <summary>Gets how much each card rolls with its angle on the arc.</summary>
        public float FanConcavity
        {
            get
            {
                return fanConcavity;
            }
        }

        /// <summary>Gets the added yaw of every card, in degrees.</summary>
        public float CardYRotation
        {
            get
            {
                return cardYRotation;
            }
        }

        /// <summary>Gets whether the fan order is reversed.</summary>
        public bool InvertFanOrder
        {
            get
            {
                return invertFanOrder;
            }
        }

        /// <summary>
        /// Lays the hand out in one pass: cards spread at the widest angle between neighbours unless
        /// the whole hand would then exceed the arc limit, in which case they share that limit.
        /// </summary>
        /// <param name="hand">The owner's hand, in order.</param>
        /// <param name="mirrored">Whether the hand is mirrored.</param>
        /// <param name="turnedBack">Whether this hand's cards are turned over.</param>
        internal void LayOut(
            IReadOnlyList<CardZone> hand,
            bool mirrored,
            bool turnedBack = false)
        {
            for (int place = 0; place < hand.Count; place++)
            {
                Pose pose = PlaceOf(place, hand.Count, mirrored, turnedBack);
                Transform card = hand[place].transform;
                card.localPosition = pose.position;
                card.localRotation = pose.rotation;
            }
        }

        internal Pose PlaceOf(int place, int places, bool mirrored, bool turnedBack = false)
        {
            float spread = SpreadOver(places);
            // For example, 5 cards at 7° have spread 7 and leftmost 14, giving angles 14, 7, 0,
            // −7, −14.
            float leftmost = ((places - 1) * spread) / 2f;

            // Inverting and mirroring cancel each other out: with both set, the arc order follows
            // the hand order.
            int arcIndex = invertFanOrder != mirrored ? places - 1 - place : place;
            float cardAngle = leftmost - (arcIndex * spread);
            float angle = cardAngle * Mathf.Deg2Rad;

            // The hand turns WITH the side it is laid over, so a mirrored row stands its own way up.
            Vector3 position = new Vector3(
                -Mathf.Sin(angle) * handRadius,
                (mirrored ? -1f : 1f) * ((Mathf.Cos(angle) * handRadius) - handRadius),
                place * depthStep);
            // The roll scales the card's arc angle; a concavity of 1 tilts each card by its full
            // angle.
            float rollAngle = cardAngle * fanConcavity;
            if (turnedBack)
            {
                // Turned over by a half turn about y.
                return new Pose(
                    position,
                    Quaternion.Euler(
                        0f,
                        cardYRotation + HalfTurn,
                        mirrored ? HalfTurn + rollAngle : -rollAngle));
            }
            return new Pose(
                new Vector3(position.x, position.y, -place * depthStep),
                Quaternion.Euler(0f, cardYRotation, mirrored ? HalfTurn - rollAngle : rollAngle));
        }

        private float SpreadOver(int cards)
        {
            // For example, 8 cards at 7° would need 49°, over the 30° limit, so each gap becomes
            // 30/7 ≈ 4.29°.
            bool capped = (cards - 1) * maxCardSpreadAngle > totalHandArcLimit;
            // Max(1, …) keeps a single card from dividing by zero; it is never capped anyway.
            return capped ? totalHandArcLimit / Mathf.Max(1, cards - 1) : maxCardSpreadAngle;
        }
    }
}
