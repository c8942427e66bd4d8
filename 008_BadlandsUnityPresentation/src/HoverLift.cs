using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Badlands.Unity.Presentation
{
    /// <summary>
    /// Lifts the element under the pointer by a class, for any root and any rule of which of its
    /// elements may take a lift.
    /// </summary>
    public sealed class HoverLift
    {
        public const string LiftedClass = "hover-lift--on";
        private readonly VisualElement root;
        private readonly Func<VisualElement, bool> lifts;
        // The last pointer position, so a scroll can restate the lift for a pointer that never moved
        // again.
        private Vector2 lastPosition;
        private string lastPointer;

        private HoverLift(VisualElement root, Func<VisualElement, bool> lifts)
        {
            this.root = root;
            this.lifts = lifts;
        }

        /// <summary>The element the pointer has lifted — for a tooltip to measure, null at rest.</summary>
        public VisualElement Lifted
        {
            get;
            private set;
        }

        /// <param name="lifts">Which of the root's own elements may take a lift, by its own rule.</param>
        public static HoverLift Attach(VisualElement root, Func<VisualElement, bool> lifts)
        {
            if (root == null)
            {
                throw new ArgumentNullException(nameof(root));
            }
            if (lifts == null)
            {
                throw new ArgumentNullException(nameof(lifts));
            }

            HoverLift lift = new HoverLift(root, lifts);
            // At the root, in the trickle-down phase, so events aimed at any element below still reach
            // the lift.
            root.RegisterCallback<PointerMoveEvent>(moved => lift.At(
                moved.position,
                moved.pointerType), TrickleDown.TrickleDown);
            // PointerOver alongside the move, so re-entering an element lifts it with no move at all.
            root.RegisterCallback<PointerOverEvent>(over => lift.At(
                over.position,
                over.pointerType), TrickleDown.TrickleDown);
            // Leaving the root drops any lift, since no move events follow.
            root.RegisterCallback<PointerLeaveEvent>(_ => lift.Drop());
            // The lift is restated one scheduler tick later, after the scroll has moved content
            // under a still pointer.
            root.RegisterCallback<WheelEvent>(_ => root.schedule.Execute(lift.Again), TrickleDown.TrickleDown);
            return lift;
        }

        /// <summary>Lifts the element under the pointer, or the lifting ancestor it rides in.</summary>
        public void At(Vector2 position, string pointerType)
        {
            lastPosition = position;
            lastPointer = pointerType;
            // Pointer types that do not hover never hold a lift.
            if (!InterfaceSounds.Hovers(pointerType))
            {
                Drop();
                return;
            }
            // The lifted element stays lifted while it is still attached, enabled and holds the pointer
            // at either its lifted or its resting place.
            VisualElement lifted = Lifted;
            // A detached or disabled element loses its lift even if the pointer is still over it.
            if (lifted != null && lifted.panel != null && lifted.enabledInHierarchy && Holds(lifted, position))
            {
                return;
            }
            // Pick only when the lift would move.
            VisualElement under = root.panel == null ? null : LiftingAt(root.panel.Pick(position));
            if (under == lifted && under != null)
            {
                return;
            }
            Drop();
            if (under != null)
            {
                Lifted = under;
                under.AddToClassList(LiftedClass);
            }
        }

        /// <summary>Lets the lift fall, for a surface whose pointer outruns its events.</summary>
        public void Drop()
        {
            Lifted?.RemoveFromClassList(LiftedClass);
            Lifted = null;
        }

        private void Again()
        {
            // Before any pointer event there is no position to restate.
            if (lastPointer != null)
            {
                At(lastPosition, lastPointer);
            }
        }

        private VisualElement LiftingAt(VisualElement picked)
        {
            // The walk stops at the root, so ancestors outside it never take a lift.
            for (VisualElement element = picked; element != null; element = element.parent)
            {
                if (lifts(element) && element.enabledInHierarchy)
                {
                    return element;
                }
                // The root itself may lift when its rule allows it, checked before the stop.
                if (element == root)
                {
                    break;
                }
            }
            return null;
        }

        private static bool Holds(VisualElement tile, Vector2 position)
        {
            Rect scaled = tile.worldBound;
            if (scaled.Contains(position))
            {
                return true;
            }
            // worldBound carries the lift's own translation, so the resting rect is reconstructed by
            // taking it back off, scaled to world space.
            Rect rest = tile.layout;
            Vector3 leap = tile.resolvedStyle.translate;
            // For example, a 100-wide layout showing 150 wide in world space scales a 10 translate
            // to 15.
            float scaleX = rest.width > 0f ? scaled.width / rest.width : 1f;
            float scaleY = rest.height > 0f ? scaled.height / rest.height : 1f;
            // Only the offset is undone; the size stays the scaled one.
            Rect unlifted = new Rect(
                scaled.x - (leap.x * scaleX),
                scaled.y - (leap.y * scaleY),
                scaled.width,
                scaled.height);
            return unlifted.Contains(position);
        }
    }
}
