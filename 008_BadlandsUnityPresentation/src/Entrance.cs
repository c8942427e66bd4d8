using System;
using UnityEngine.UIElements;

namespace Badlands.Unity.Presentation
{
    /// <summary>
    /// The small movement that brings an overlay onto the table and takes it off. The caller pushes a clock in
    /// through <see cref="Tick"/>. Setting it again mid-transition carries on from the current progress.
    /// </summary>
    public sealed class Entrance
    {
        /// <summary>The largest clock step the entrance believes, in seconds (four frames at sixty).</summary>
        private const double LongestStep = 4.0 / 60.0;

        private readonly VisualElement holder;

        /// <summary>The element the transition moves.</summary>
        private readonly VisualElement moving;

        /// <summary>The pixels the moving element starts away from where it rests.</summary>
        private readonly UnityEngine.Vector2 away;

        private readonly double inSeconds;

        private readonly double outSeconds;

        /// <summary>
        /// False until the first Tick; until then Set jumps straight to fully shown or hidden with
        /// no transition.
        /// </summary>
        private bool clocked;
        private double last;

        /// <summary>How far from rest the element is, 0.0 when taken, 1.0 when resting at home.</summary>
        private float progress;

        /// <summary>
        /// The side the caller asked for, which can differ from what is drawn while leaving.
        /// </summary>
        private bool wanted;

        /// <summary>True while the element is still being drawn, including while it leaves.</summary>
        private bool drawn;

        /// <param name="shownBy">The element made visible and hidden. Presses on it are swallowed while the overlay leaves.</param>
        /// <param name="panel">The element the transition moves.</param>
        /// <param name="from">The pixels the moving element starts away from where it rests.</param>
        /// <param name="enteringSeconds">How long one coming in takes.</param>
        /// <param name="leavingSeconds">How long one going out takes.</param>
        public Entrance(VisualElement shownBy, VisualElement panel, UnityEngine.Vector2 from, double enteringSeconds, double leavingSeconds)
        {
            holder = shownBy ?? throw new ArgumentNullException(nameof(shownBy));
            moving = panel ?? throw new ArgumentNullException(nameof(panel));
            away = from;
            inSeconds = enteringSeconds;
            outSeconds = leavingSeconds;

            // Registered in the trickle-down phase so the stop runs before any descendant's handlers.
            holder.RegisterCallback<PointerDownEvent>(Stopped, TrickleDown.TrickleDown);
            holder.RegisterCallback<PointerUpEvent>(Stopped, TrickleDown.TrickleDown);
            holder.RegisterCallback<ClickEvent>(Stopped, TrickleDown.TrickleDown);
        }

        /// <summary>Raised once the overlay has finished leaving and is hidden.</summary>
        public event Action Gone;

        /// <summary>True when the entrance is, or is moving to be, shown.</summary>
        public bool Shown => wanted;

        /// <summary>True while the overlay is on its way out: still drawn, but told no.</summary>
        public bool Leaving => !wanted && drawn;

        /// <summary>How far from rest the element is, 0.0 when taken, 1.0 when resting at home.</summary>
        public float Progress => progress;

        /// <summary>Show or hide the overlay. Before the first tick the change is immediate.</summary>
        public void Set(bool shown)
        {
            if (shown)
            {
                wanted = true;
                drawn = true;
                holder.style.display = DisplayStyle.Flex;

                // Before any clock there is nothing to animate from, so showing lands at rest at
                // once.
                if (!clocked)
                {
                    progress = 1f;
                }

                Posed();
                return;
            }

            wanted = false;

            // With no clock, nothing drawn, or progress already at zero, there is no exit to play,
            // so it hides at once and raises Gone.
            if (!clocked || !drawn || progress <= 0f)
            {
                Down();
            }
            else
            {
                Posed();
            }
        }

        /// <summary>
        /// The clock the transition runs on, pushed in by the caller in seconds. A step is clamped to
        /// <see cref="LongestStep"/>, so a slow frame does not jump the transition.
        /// </summary>
        public void Tick(double now)
        {
            // The first tick only sets the reference time; measuring from zero would count the
            // whole time since start as one step.
            if (!clocked)
            {
                clocked = true;
                last = now;
                return;
            }

            // A clock running backwards gives a zero step, and a stall longer than four frames at
            // sixty counts as 4/60 s. Zero or negative durations are not guarded here.
            double dt = Math.Min(Math.Max(now - last, 0d), LongestStep);
            last = now;

            if (wanted && progress < 1f)
            {
                // Entering at 0.5 s with a 1/60 s step adds about 0.033 per tick, from wherever
                // progress stands.
                progress = UnityEngine.Mathf.Min(1f, progress + (float)(dt / inSeconds));
                Posed();
            }
            else if (!wanted && drawn)
            {
                progress = UnityEngine.Mathf.Max(0f, progress - (float)(dt / outSeconds));

                // Reaching zero hides the holder in the same tick, so Gone fires on the tick the
                // exit completes.
                if (progress <= 0f)
                {
                    Down();
                }
                else
                {
                    Posed();
                }
            }
        }

        /// <summary>The overlay taken off the layout, so input passes to what lies under it.</summary>
        private void Down()
        {
            progress = 0f;
            drawn = false;
            holder.style.display = DisplayStyle.None;
            Rested();

            // Raised after the holder is hidden and the inline styles are cleared, so a handler
            // can show it again from a known state.
            Gone?.Invoke();
        }

        /// <summary>
        /// The element laid out against its rest, eased out (cubic) rather than linear, so the arrival settles.
        /// </summary>
        private void Posed()
        {
            if (progress >= 1f)
            {
                Rested();
                return;
            }

            // At progress 0.5 eased is 1 - 0.5³ = 0.875, so the element is nearly opaque and
            // within 12.5% of its offset by halfway.
            float eased = 1f - UnityEngine.Mathf.Pow(1f - progress, 3f);
            float stalled = 1f - eased;

            moving.style.opacity = eased;
            moving.style.translate = new Translate(away.x * stalled, away.y * stalled);
        }

        /// <summary>The element back on its rest: the inline opacity and translate are cleared back to the stylesheet's values.</summary>
        private void Rested()
        {
            // Clearing, not writing 1 and zero, lets the stylesheet decide the resting look.
            moving.style.opacity = StyleKeyword.Null;
            moving.style.translate = StyleKeyword.Null;
        }

        /// <summary>Swallows presses on an overlay that is on its way out.</summary>
        private void Stopped(EventBase pressed)
        {
            // Presses on a fully shown overlay pass through; only a leaving overlay eats them so
            // nothing behind or inside it reacts.
            if (Leaving)
            {
                pressed.StopImmediatePropagation();
            }
        }
    }
}
