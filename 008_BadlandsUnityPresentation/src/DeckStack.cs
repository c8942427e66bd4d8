using System.Collections.Generic;
using UnityEngine;

namespace Badlands.Unity.Presentation
{
    /// <summary>Lays a deck's cards one on another, as one pile.</summary>
    internal static class DeckStack
    {
        /// <summary>
        /// The first card stands at the zone's own place and each later one a card's thickness
        /// nearer the camera, so the last card is the top of the pile.
        /// </summary>
        internal static void LayOut(IReadOnlyList<CardEntity> cards, float thickness)
        {
            for (int i = 0; i < cards.Count; i++)
            {
                Transform card = cards[i].transform;
                card.localPosition = new Vector3(0f, 0f, -i * thickness);
                card.localRotation = Quaternion.identity;
            }
        }
    }
}
