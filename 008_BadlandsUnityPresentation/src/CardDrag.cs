using Badlands.Client.Wire;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Badlands.Unity.Presentation
{
    /// <summary>
    /// One drag gesture on a card. Once the press has travelled past its threshold, the card is lifted
    /// and follows the pointer, and marks show where it may be put down, until it is let go.
    /// </summary>
    public sealed class CardDrag
    {
        /// <summary>How far a pointer may wander while still counting as a tap, in pixels.</summary>
        public const float Threshold = 10f;

        readonly DuelPresenter board;
        readonly CardEntity card;
        readonly Vector2 pressedAt;

        /// <summary>The tap threshold for a pointer: the touch slop on a touchscreen, else <see cref="Threshold"/>.</summary>
        public static float ThresholdFor(Pointer pointer, float dpi)
        {
            return pointer is Touchscreen ? TouchLayout.SlopPixels(dpi) : Threshold;
        }
        public float Travel { get; }

        internal CardDrag(DuelPresenter board, CardEntity card, Vector2 pressedAt, float threshold = Threshold)
        {
            this.board = board;
            this.card = card;
            this.pressedAt = pressedAt;
            Travel = threshold;
        }

        public CardEntity Card => card;
        public bool Lifted { get; private set; }

        readonly System.Collections.Generic.List<ArmySlotMark> marks = new System.Collections.Generic.List<ArmySlotMark>();

        /// <summary>The slot marks this gesture put up.</summary>
        public System.Collections.Generic.IReadOnlyList<ArmySlotMark> Marks => marks;

        internal DuelPresenter Board => board;

        Vector3 liftedFrom;
        Quaternion turned;
        ArmySlotMark.Kit kit;
        Vector3 grip;
        Vector3 pin;
        Vector3 pinBefore;
        Vector3 velocity;
        Quaternion upright;
        float swing;
        bool following;
        bool arena;
        float overturn;

        const float StraightenRate = 10f;
        const float HalfTurn = 180f;
        const float CarryFraction = 0.25f; // a quarter of a card, off the surface it is lifted from
        const float TurnedOver = 0.5f;

        const float SwingRate = 12f;
        const float VelocityRate = 20f;
        const float Trail = 0.06f; // seconds of velocity the swing trails behind
        internal void Follow(Camera camera, Vector2 screenPosition)
        {
            if (card == null || camera == null)
            {
                return;
            }

            if (!Lifted)
            {
                // Until the pointer has travelled the threshold from the press, and the board
                // agrees to hold the card, nothing moves, so a short tap never lifts a card.
                if ((screenPosition - pressedAt).magnitude < Travel || !board.Hold(card))
                {
                    return;
                }

                var lift = card.transform;
                liftedFrom = lift.position;
                turned = lift.rotation;

                overturn = 0f;
                // A card taken off a face-down pile, or one the board turns up while it faces
                // away, is given an extra half turn about its own up axis so its front shows while
                // carried.
                if (OffAFaceDownPile() || (board.TurnsUpWhenLifted(card) && FacesAway(turned)))
                {
                    turned *= Quaternion.Euler(0f, HalfTurn, 0f);
                    // The half turn is kept apart in overturn so Advance can unwind it smoothly
                    // toward zero instead of snapping.
                    overturn = HalfTurn;
                }

                // Upright keeps the card's facing but takes the board's up, so straightening only
                // rolls the card and never tips it.
                upright = Quaternion.LookRotation(turned * Vector3.forward, board.transform.up);
                // The grip is read once, at lift, from the original press point, so the card hangs
                // from where it was pressed for the whole gesture.
                grip = Gripped(camera, lift);
                swing = 0f;
                velocity = Vector3.zero;
                // Following stays false until the pointer ray first meets the carry plane, so
                // Place never runs with a stale pin.
                following = false;
                Lifted = true;
                Mark();
            }

            // A held card is drawn at full size and fully opaque.
            card.transform.localScale = Vector3.one;
            if (card.Model != null)
            {
                card.Model.Fade(1f);
            }

            // The plane parallel to the board, a quarter of a card's height above where it was
            // lifted from; a ray that misses it leaves the card where it is.
            var up = -board.transform.forward;
            // With the scaled card height h, the plane sits 0.25 * h above the lift point; a card
            // of height 2 at scale 1 floats 0.5 above.
            var height = board.CardHeight * CarryFraction * card.transform.lossyScale.y;
            var floating = new Plane(up, liftedFrom + up * height);
            var ray = camera.ScreenPointToRay(screenPosition);
            if (floating.Raycast(ray, out var meets))
            {
                pin = ray.GetPoint(meets);
                if (!following)
                {
                    // On the first hit pinBefore is set equal to pin, so the first velocity sample
                    // is zero rather than a jump from the old position.
                    pinBefore = pin;
                    following = true;
                }
            }

            if (following)
            {
                Place();
            }
            if (marks.Count > 0)
            {
                Point(camera, screenPosition);
            }
        }

        /// <summary>One frame's settling while the card is held.</summary>
        public void Advance(float seconds)
        {
            // A zero or negative step is skipped, because velocity divides by seconds.
            if (Lifted == false || following == false || card == null || seconds <= 0f)
            {
                return;
            }

            // Velocity is the pin's travel per second, smoothed: at 60 frames per second each
            // frame moves it by 1 - e^(-20/60), about 28%, of the way to the new sample.
            velocity = Vector3.Lerp(velocity, (pin - pinBefore) / seconds, Eased(VelocityRate, seconds));
            pinBefore = pin;

            // Straightens toward upright and unwinds any half turn it was lifted with.
            turned = Quaternion.Slerp(turned, upright, Eased(StraightenRate, seconds));
            overturn = Mathf.Lerp(overturn, 0f, Eased(StraightenRate, seconds));
            // Below half a degree the leftover turn is dropped to exactly zero, so Place can tell
            // a turned card from a settled one by overturn > 0.
            if (overturn < TurnedOver)
            {
                overturn = 0f;
            }

            var facing = turned * Vector3.forward;
            var point = -card.transform.TransformVector(grip); // from the pin straight to the card's middle
            var height = board.CardHeight * card.transform.lossyScale.y / 2f;
            // A grip closer than a quarter of half a card to the middle gives no useful lever, so
            // a default hang straight below is used instead.
            if (point.magnitude < height / 4f)
            {
                point = -(turned * Vector3.up) * height; // gripped near its middle: hang below it by default
            }

            // Trailing the lever by 0.06 seconds of velocity leans the card against its motion;
            // only the part in the card's own plane counts toward the swing.
            var carried = Vector3.ProjectOnPlane(point - velocity * Trail, facing);
            // A lever with almost no length has no angle, so the swing target falls back to zero.
            var target = carried.sqrMagnitude < 1e-8f
                ? 0f
                : Mathf.Clamp(Vector3.SignedAngle(point, carried, facing), -MostSwing, MostSwing);
            swing = Mathf.Lerp(swing, target, Eased(SwingRate, seconds));
            Place();
        }

        const float MostSwing = 30f; // degrees
        /// <summary>
        /// Frame-rate independent easing: 1 - e^(-rate * seconds) gives the same settling per
        /// second at any frame rate; rate 10 over 0.1 s gives about 0.63.
        /// </summary>
        static float Eased(float rate, float seconds)
        {
            return 1f - Mathf.Exp(-rate * seconds);
        }

        void Place()
        {
            var place = card.transform;
            // Swing rolls about the card's facing after the turn, and the half turn is applied
            // last in the card's own frame, so unwinding it never disturbs the swing.
            place.rotation = Quaternion.AngleAxis(swing, turned * Vector3.forward) * turned
                * Quaternion.Euler(0f, overturn, 0f);
            // The card is placed so the gripped point sits on the pin.
            place.position = pin - place.TransformVector(grip);
            if (card.Model != null)
            {
                // While the card is still turned over its model is given priority; LetGo always
                // clears it.
                card.Model.Prioritise(overturn > 0f);
            }
        }

        /// <summary>Where the press met the card, in the card's own plane; its middle where the
        /// press missed the card or the card has no size.</summary>
        Vector3 Gripped(Camera camera, Transform place)
        {
            var scale = place.lossyScale;
            // A card scaled to almost nothing gives no usable frame for the inverse transform, so
            // the middle is used.
            if (Mathf.Abs(scale.x) < 1e-4f || Mathf.Abs(scale.y) < 1e-4f)
            {
                return Vector3.zero;
            }

            // The press, cast onto the card's plane and read back out in its own frame; a press
            // further from the middle than half a card is taken as the middle.
            var plane = new Plane(place.forward, place.position);
            var tapped = camera.ScreenPointToRay(pressedAt);
            if (!plane.Raycast(tapped, out var meets))
            {
                return Vector3.zero;
            }

            var grip = tapped.GetPoint(meets);
            if (Vector3.Distance(grip, place.position) > board.CardHeight * scale.y / 2f)
            {
                return Vector3.zero;
            }

            var local = place.InverseTransformPoint(grip);
            // Depth is dropped so the grip lies in the card's plane.
            local.z = 0f;
            return local;
        }

        /// <summary>Let go: takes down the marks and hands the card back to the board.</summary>
        internal void LetGo()
        {
            // The marks come down even when the card was never lifted, since a gesture that ends
            // as a tap still ends here.
            Unmark();
            if (Lifted)
            {
                Lifted = false;
                overturn = 0f;
                if (card != null && card.Model != null)
                {
                    card.Model.Prioritise(false);
                }
                // The board is handed the card back only when it was held, pairing each successful
                // Hold with one LetGo.
                board.LetGo();
            }
        }

        bool OffAFaceDownPile()
        {
            var zone = StandingIn();
            return zone != null && DuelPresenter.Stacked(zone.Address.Kind);
        }

        bool FacesAway(Quaternion facing)
        {
            // True when the card's back points away from the board's up, which is when its front
            // is turned toward the board.
            return Vector3.Dot(facing * Vector3.back, -board.transform.forward) < 0f;
        }

        CardZone StandingIn()
        {
            return card.transform.parent == null ? null : card.transform.parent.GetComponent<CardZone>();
        }

        /// <summary>Whether the card is taken from the viewer's own Nexus deck.</summary>
        bool OutOfTheNexusDeck()
        {
            var zone = StandingIn();
            return zone != null && zone.Address.Kind == ZoneKind.NexusDeck && zone.Address.Owner == board.Viewer;
        }

        bool OutOfTheHand()
        {
            var zone = card.transform.parent == null ? null : card.transform.parent.GetComponent<CardZone>();
            return zone != null && zone.Address.Kind == ZoneKind.Hand && zone.Address.Owner == board.Viewer;
        }

        bool Carries<TArm>() where TArm : DuelAction
        {
            foreach (var play in card.Plays)
            {
                if (play.Action is TArm)
                {
                    return true;
                }
            }
            return false;
        }

        bool ACreatureOutOfTheHand()
        {
            if (card.Printing == null || card.Printing.Kind != CardKind.Creature)
            {
                return false;
            }
            var zone = card.transform.parent == null ? null : card.transform.parent.GetComponent<CardZone>();
            if (zone == null || zone.Address.Kind != ZoneKind.Hand || zone.Address.Owner != board.Viewer)
            {
                return false;
            }
            return Carries<DuelAction.PlayCard>();
        }

        /// <summary>Puts up drop marks where this card may go: the slots a pending question asks for,
        /// else, for a card taken from your hand or Nexus deck, the places its kind may be played to.</summary>
        void Mark()
        {
            // A question asking for a slot: mark where the answer may go.
            var asking = Asked();
            // A pending slot question takes precedence over the card's own plays.
            if (asking != null)
            {
                MarkSlots(asking.Value);
                return;
            }

            // Only cards taken from the viewer's own hand or Nexus deck get play marks; other
            // cards may still be dragged but show none.
            if (OutOfTheHand() == false && OutOfTheNexusDeck() == false)
            {
                return;
            }
            if (ACreatureOutOfTheHand())
            {
                MarkSlots(ZoneKind.Army);
                return;
            }
            // A card that may be set as a trap goes to the trap zone.
            if (Carries<DuelAction.SetTrap>())
            {
                MarkSlots(ZoneKind.TrapZone);
                return;
            }
            if (card.Printing != null && card.Printing.Kind == CardKind.LegendaryCreature && Carries<DuelAction.PlayCard>())
            {
                MarkSlots(ZoneKind.Legend);
                return;
            }
            // An arena goes to the shared arena slot, whatever is already there.
            if (card.Printing != null && card.Printing.Kind == CardKind.Arena && Carries<DuelAction.PlayCard>())
            {
                // Marks the gesture as an arena drop so Point treats the occupied arena slot as a
                // landing place.
                arena = true;
                MarkSlots(ZoneKind.Arena);
                return;
            }
            // A spell or an artefact is played by putting it anywhere over the play area.
            if (card.Printing != null
                && (card.Printing.Kind == CardKind.Spell || card.Printing.Kind == CardKind.Artefact)
                && Carries<DuelAction.PlayCard>())
            {
                // A spell or artefact gets one mark over the whole play area, sized to it, rather
                // than slot marks.
                if (DuelUi.PlayArea(board, out var area))
                {
                    kit = new ArmySlotMark.Kit(board, area.size);
                    marks.Add(ArmySlotMark.Over(board, area, kit));
                }
            }
        }

        ZoneKind? Asked()
        {
            var offered = board.Question;
            if (offered == null)
            {
                return null;
            }
            if (offered.Question.Asks is Asking.ArmySlot)
            {
                return ZoneKind.Army;
            }
            if (offered.Question.Asks is Asking.TrapZone)
            {
                return ZoneKind.TrapZone;
            }
            return null;
        }

        /// <summary>Marks every slot of one kind, empty or not: on your side, or the shared one for
        /// an arena.</summary>
        void MarkSlots(ZoneKind kind)
        {
            // The arena group is looked up with no owner, being shared; every other kind is on the
            // viewer's side.
            var group = board.Group(kind == ZoneKind.Arena ? null : board.Viewer, kind);
            if (group == null)
            {
                return;
            }
            kit = new ArmySlotMark.Kit(board);
            foreach (var slot in group.Zones)
            {
                marks.Add(ArmySlotMark.On(slot, board, kit));
            }
        }

        void Point(Camera camera, Vector2 screenPosition)
        {
            var meant = DuelUi.Meant(board, card, camera, screenPosition, out var slot);
            // Letting go here answers when a slot is asked for, or when what is meant is playing
            // or setting the card.
            var answers = Asked() != null || (meant != null
                && (meant.Action is DuelAction.PlayCard || meant.Action is DuelAction.SetTrap));
            foreach (var mark in marks)
            {
                if (mark.Zone == null)
                {
                    // The play-area mark has no zone and is always shown, lit whenever letting go
                    // would answer.
                    mark.Shows(true, answers);
                    continue;
                }
                // An empty slot, or the arena slot for an arena, where the board lets it land; it is
                // lit as the target when it is the slot under the pointer.
                var empty = (arena || mark.Zone.Cards.Count == 0) && board.Lands(mark.Zone);
                mark.Shows(empty, empty && answers && mark.Zone == slot);
            }
        }

        void Unmark()
        {
            foreach (var mark in marks)
            {
                if (mark != null)
                {
                    mark.Retire();
                }
            }
            marks.Clear();
            // The arena flag and the kit belong to one gesture and are reset with the marks.
            arena = false;
            if (kit != null)
            {
                kit.Dispose();
                kit = null;
            }
        }

    }
}
