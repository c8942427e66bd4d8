namespace Badlands.Unity.Presentation
{
    using System;
    using UnityEngine;

    /// <summary>
    /// The pose a battlefield card takes, as a reusable piece so rest positions never drift
    /// apart. At rest the card sits at its local origin with no rotation. While fighting it is
    /// offset by fractions of its own height: raised by the lean fraction and moved forward by
    /// the rise fraction.
    /// </summary>
    [Serializable]
    public sealed class CardStance
    {
        private const float DefaultRiseFraction = 0.6f;
        private const float DefaultLeanFraction = 0.1f;

        /// <summary>
        /// Unity keeps serialized values per instance, so these initializers only seed new or reset
        /// objects.
        /// </summary>
        [SerializeField] private float riseFraction = DefaultRiseFraction;
        [SerializeField] private float leanFraction = DefaultLeanFraction;

        public float RiseFraction => riseFraction;

        public float LeanFraction => leanFraction;

        /// <summary>
        /// Pose a card in local space: when fighting it is offset upward and forward by
        /// fractions of the card height; otherwise it sits at the origin. Rotation is always reset.
        /// </summary>
        internal void LayOut(CardEntity standing, float cardHeight, bool fighting)
        {
            Transform t = standing.transform;
            // Fighting with card height 2 gives (0, 0.2, -1.2). leanFraction sets the lift on y,
            // and riseFraction sets the forward push along negative z.
            t.localPosition = fighting
                ? new Vector3(0, cardHeight * leanFraction, -cardHeight * riseFraction)
                : Vector3.zero;
            // Rotation resets in both states, so a card leaving a fight always returns upright.
            t.localRotation = Quaternion.identity;
        }
    }
}
