/*
 * Animates a duel's phase-name and turn labels when their text changes. Fit sizes the phase label
 * once per distinct set of names, shrinking its font so the widest name stays within a cap and
 * pinning a minimum width so the layout holds steady between names. Show writes the new text and,
 * when the phase changes, leaves a copy of the old name fading in place, runs the sheen and flare
 * children, and marks the new label as arriving. A changed turn label gets a timed glow. All
 * timing is done by adding and removing USS classes through each element's scheduler.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Badlands.Unity.Presentation
{
    public sealed class PhaseTransition
    {
        public const string ArrivingClass  = "duel-phase--arriving";
        public const string LeavingClass   = "duel-phase--leaving";
        public const string GhostClass     = "duel-phase--ghost";
        public const string NewTurnClass   = "duel-turn--new";
        public const string SweepClass     = "duel-turn-sheen--sweep";
        public const string BurstClass     = "duel-turn-flare--burst";
        public const string FadeClass      = "duel-turn-sheen--fade";

        public const string SheenName      = "turn-sheen";
        public const string FlareName      = "turn-flare";

        public const float MaxNameWidth = 500f;

        public const float TouchMaxNameWidth = 240f;
        const long LeavingMs = 260;
        const long GlowMs    = 900;
        const long RunMs     = 520;
        const long FadeMs    = 640;

        readonly VisualElement strip;
        readonly Label         phase;
        readonly Label         turn;
        readonly VisualElement sheen;
        readonly VisualElement flare;

        /// <summary>
        /// Names joined by newlines from the last completed fit; starting as null means the first
        /// call always measures.
        /// </summary>
        string fitted = null;
        readonly float maxNameWidth;

        public PhaseTransition(VisualElement strip, Label phase, Label turn) : this(strip, phase, turn, MaxNameWidth)
        {
        }

        public PhaseTransition(VisualElement strip, Label phase, Label turn, float widest)
        {
            maxNameWidth  = widest;
            this.strip = strip;
            this.phase = phase;
            this.turn  = turn;
            // Either can be null when strip is null or has no child of that name; Light then does
            // nothing for it.
            sheen = strip?.Q(SheenName);
            flare = strip?.Q(FlareName);
        }

        public void Fit(string[] names)
        {
            string joined = string.Join("\n", names);
            if (joined == fitted) return;

            // Clears any earlier shrink first, so the names are measured, and resolvedStyle
            // reports, the stylesheet size that the scale is based on.
            phase.style.fontSize = StyleKeyword.Null;
            float widest = 0f;
            foreach (string name in names)
                widest = Mathf.Max(widest, phase.MeasureTextSize(name, 0, VisualElement.MeasureMode.Undefined, 0, VisualElement.MeasureMode.Undefined).x);
            // A width this small or NaN means nothing usable was measured; returning before fitted
            // is set lets a later call try again.
            if (widest <= 1f || float.IsNaN(widest)) return;

            fitted = joined;
            if (widest > maxNameWidth)
            {
                // Scales the font by the overflow, e.g. size 40 with widest 800 and cap 500 gives
                // 25, and the minimum width then becomes 502.
                float fit = phase.resolvedStyle.fontSize * maxNameWidth / widest;
                phase.style.fontSize = Mathf.Floor(fit);
                widest = maxNameWidth;
            }
            phase.style.minWidth = Mathf.Ceil(widest) + 2f;
        }

        public void Show(string name, string turnWords)
        {
            string from = phase.text;
            string fromTurn = turn.text;
            phase.text = name;
            turn.text  = turnWords;
            // Text is written even when nothing animates, so a repeat call costs no animation.
            if (from == name && fromTurn == turnWords) return;
            if (string.IsNullOrEmpty(name))             return;

            // There is no old name to fade out or sweep from on the first non-empty name.
            if (!string.IsNullOrEmpty(from) && from != name)
            {
                Ghost(from);
                Sweep();
            }

            if (from != name) Arrive(phase);

            if (!string.IsNullOrEmpty(fromTurn) && fromTurn != turnWords)
            {
                Arrive(turn);
                turn.AddToClassList(NewTurnClass);
                turn.schedule.Execute(() => turn.RemoveFromClassList(NewTurnClass)).StartingIn(GlowMs);
            }
        }

        static void Arrive(Label label)
        {
            label.AddToClassList(ArrivingClass);
            // The label keeps the arriving class for about one 16 ms frame before returning to its
            // normal classes.
            label.schedule.Execute(() => label.RemoveFromClassList(ArrivingClass)).StartingIn(16);
        }

        void Ghost(string text)
        {
            VisualElement holder = phase.parent;
            if (holder == null) return;

            // The copy takes the phase label's classes, minus arriving, and its layout rectangle
            // in the same parent, so it sits over the old spot. It ignores pointer events and is
            // removed after LeavingMs + 32.
            var ghost = new Label(text) { pickingMode = PickingMode.Ignore };
            foreach (string cls in phase.GetClasses())
                ghost.AddToClassList(cls);
            ghost.RemoveFromClassList(ArrivingClass);
            ghost.AddToClassList(GhostClass);

            Rect mark = phase.layout;
            ghost.style.left  = mark.x;
            ghost.style.top   = mark.y;
            ghost.style.width = mark.width;

            holder.Add(ghost);
            ghost.schedule.Execute(() => ghost.AddToClassList(LeavingClass)).StartingIn(16);
            ghost.schedule.Execute(() => ghost.RemoveFromHierarchy()).StartingIn(LeavingMs + 32);
        }

        void Sweep()
        {
            Light(sheen, SweepClass);
            Light(flare, BurstClass);
        }

        static void Light(VisualElement element, string lit)
        {
            if (element == null) return;

            // Clearing both classes first restarts a run already under way. The lit class is added
            // at 16 ms, the fade class at 536 ms, and both are cleared at 1176 ms.
            element.RemoveFromClassList(lit);
            element.RemoveFromClassList(FadeClass);
            element.schedule.Execute(() => element.AddToClassList(lit)).StartingIn(16);
            element.schedule.Execute(() => element.AddToClassList(FadeClass)).StartingIn(RunMs + 16);
            element.schedule.Execute(() =>
            {
                element.RemoveFromClassList(lit);
                element.RemoveFromClassList(FadeClass);
            }).StartingIn(RunMs + FadeMs + 16);
        }
    }
}
