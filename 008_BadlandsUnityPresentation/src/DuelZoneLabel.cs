using Badlands.Client.Wire;
using UnityEngine;
using UnityEngine.UIElements;

namespace Badlands.Unity.Presentation
{
    /// <summary>
    /// A label that names the stacked pile it marks. Each frame it stands just in front of the topmost card of
    /// its pile. It reads only the pile's bottom-most card and that pile's card count, never every card.
    /// </summary>
    [AddComponentMenu("Badlands/Duel Zone Label")]
    [RequireComponent(typeof(UIDocument))]
    [ExecuteAlways]
    public sealed class DuelZoneLabel : MonoBehaviour
    {
        /// <summary>
        /// The extra distance, towards the camera, between the topmost card of the pile and the label in front of it.
        /// </summary>
        public const float Clearance = 0.05f;

        /// <summary>The pile this label reads its position from.</summary>
        [SerializeField]
        private CardZoneGroup zone;

        /// <summary>The pile this label reads its position from.</summary>
        public CardZoneGroup Zone => zone;

        /// <summary>This label's own document root, or null when it has no <see cref="UIDocument"/>.</summary>
        public VisualElement Root
        {
            get
            {
                // GetComponent runs on every read, so a caller inside a frame loop should keep the
                // root rather than ask again.
                UIDocument document = GetComponent<UIDocument>();
                return document != null ? document.rootVisualElement : null;
            }
        }

        /// <summary>Point the label at a pile.</summary>
        public void Reads(CardZoneGroup group)
        {
            zone = group;
        }

        /// <summary>Keep standing on the pile it marks, every frame while playing.</summary>
        private void LateUpdate()
        {
            if (Application.isPlaying)
            {
                OnThePile();
            }
        }

        /// <summary>
        /// Stand on whatever pile it reads right now. This runs every frame, so it reads nothing but the first
        /// zone of the pile and its card count, and only the label's depth is touched.
        /// </summary>
        public void OnThePile()
        {
            // Only stacked piles get a depth; a label with no pile, an empty group or no parent
            // keeps its current place.
            if (zone == null || !DuelPresenter.Stacked(zone.Kind) || zone.Zones.Count == 0 || transform.parent == null)
            {
                return;
            }

            DuelPresenter presenter = zone.GetComponentInParent<DuelPresenter>();
            if (presenter == null)
            {
                return;
            }

            // Only the first zone of the group is read, so a group of several zones is placed by
            // its first pile alone.
            CardZone pile = zone.Zones[0];

            // Past the topmost card of the pile, towards the camera, by half a card and the clearance.
            float size = presenter.CardThickness;
            // With 3 cards, thickness 0.02 and clearance 0.05 this gives -(2*0.02) - 0.01 - 0.05 =
            // -0.10. An empty pile counts as one card, so the label never sits behind the pile's
            // origin.
            float front = -(Mathf.Max(pile.Cards.Count, 1) - 1) * size - size / 2f - Clearance;

            // An unmoved label does not write its position again.
            float depth = transform.parent.InverseTransformPoint(pile.transform.TransformPoint(new Vector3(0f, 0f, front))).z;
            Vector3 t = transform.localPosition;
            // Skipping writes below a tenth of a millimetre avoids dirtying the transform every
            // frame while the pile is still.
            if (Mathf.Abs(t.z - depth) > 0.0001f)
            {
                // Only z changes; x and y stay wherever the label was placed.
                transform.localPosition = new Vector3(t.x, t.y, depth);
            }
        }
    }
}
