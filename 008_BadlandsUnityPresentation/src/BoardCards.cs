using UnityEngine;

namespace Badlands.Unity.Presentation
{
    /// <summary>What every object drawn as part of a board card shares with the card it is made under.</summary>
    internal static class BoardCards
    {
        /// <summary>
        /// Puts an object just made under <paramref name="parent"/> on the parent's layer, so a
        /// card's plates and marks are seen by the same cameras as the card, on the board or on
        /// a stage.
        /// </summary>
        internal static void Under(GameObject made, Transform parent)
        {
            if (made == null || parent == null) return;
            made.layer = parent.gameObject.layer;
        }
    }
}
