/*
 * Turns one pointer's per-frame hardware state into presses, drags, long-press inspections and
 * release answers on the duel screen. Frame runs every frame: on a fresh press it clears old
 * state, asks DuelUi.Press for a drag and a possibly pending card, and records where and when the
 * press began. Held then watches the pending card for travel or a long press. DuelUi.Carry moves
 * the drag. Covered must run when the layout is replaced, so no grip outlives its elements.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Badlands.Unity.Presentation
{
    /// This is one player's click made on the field. Built on the new Input System, and read from what
    /// the hardware says this frame.
    public sealed class BoardPointer
    {
        /// Long enough to mean "I meant to" rather than an arm caught on the way past.
        public const double LongPressSeconds = 0.5;
        private CardDrag gripped;
        private CardEntity waiting;
        /// <summary>
        /// True only when the pending card came from DuelUi.Press; a touch-only choice from
        /// TakePressedChoice leaves it false, so release never answers with that card.
        /// </summary>
        private bool waitingOnTheBoard;
        private Vector2 downAt;
        private double downSince;
        private float slop;
        private bool travelled;
        private bool wasDown;

        public bool HoldingTheArena { get; private set; }
        public CardDrag Gripped => gripped;
        public CardEntity Waiting => waiting;

        public void Frame(DuelScreen shown, VisualElement root, Camera camera, Pointer pointer, bool takenByAControl, double now, bool focused, float seconds, float dpi)
        {
            if (shown == null || pointer == null)
            {
                return;
            }
            var at = pointer.position.ReadValue();
            var down = pointer.press.isPressed;
            // The second test treats a held press not seen last frame as new; Covered sets wasDown
            // so a press held across a layout change is not restarted.
            if (pointer.press.wasPressedThisFrame || (down && !wasDown))
            {
                Press(shown, root, camera, at, takenByAControl, pointer is Touchscreen, CardDrag.ThresholdFor(pointer, dpi), now);
            }
            wasDown = down;
            Held(shown, at, down, now);
            gripped = DuelUi.Carry(shown, gripped, camera, at, down, focused, seconds);
        }

        private void Press(DuelScreen shown, VisualElement root, Camera camera, Vector2 at, bool takenByAControl, bool finger, float threshold, double now)
        {
            // Releases any earlier grip before DuelUi.Press hands back a new one.
            LetGo();
            gripped = DuelUi.Press(shown, root, camera, at, takenByAControl, finger, threshold, out waiting, out var holding);
            HoldingTheArena = holding;
            waitingOnTheBoard = waiting != null;
            if (finger && waiting == null)
            {
                waiting = shown.TakePressedChoice();
            }
            downAt = at;
            downSince = now;
            slop = threshold;
            travelled = false;
        }

        private void Held(DuelScreen shown, Vector2 at, bool down, double now)
        {
            if (!down)
            {
                HoldingTheArena = false;
            }
            if (waiting == null)
            {
                return;
            }
            // Travel sticks until the next press: with slop 10, moving 12 pixels and back still
            // blocks both inspection and answering.
            if ((at - downAt).magnitude >= slop)
            {
                travelled = true;
            }
            var card = waiting;
            // Long press wins over release in the same frame: pressed at 1.0, still at 1.5, the
            // card is inspected and the drag dropped.
            if (!travelled && now - downSince >= LongPressSeconds)
            {
                waiting = null;
                if (gripped != null)
                {
                    gripped.LetGo();
                    gripped = null;
                }
                shown.InspectChoice(card);
            }
            else if (!down)
            {
                waiting = null;
                if (waitingOnTheBoard && !travelled)
                {
                    shown.AnswerWith(card);
                }
            }
        }

        public void LetGo()
        {
            if (gripped != null)
            {
                gripped.LetGo();
                gripped = null;
            }
            waiting = null;
            HoldingTheArena = false;
        }

        /// <summary>Adopting a layout can destroy the elements a grip points at: let go first.</summary>
        public void Covered(Pointer pointer)
        {
            LetGo();
            // Remembers the current press state so the next Frame sees no fresh press edge.
            wasDown = pointer != null && pointer.press.isPressed;
        }
    }
}
