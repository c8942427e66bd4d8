using System;
using UnityEngine.UIElements;

namespace Badlands.Unity.Presentation
{
    /// <summary>
    /// The cover a scene changes under: a plate over the whole screen that fades in, stays while
    /// the scene is swapped, and fades out — bare, or naming the two sides of a duel with their
    /// badges. Time moves only through <see cref="Advance"/>.
    /// </summary>
    public sealed class CrossingPlate
    {
        /// <summary>How long the plate takes to cover the screen.</summary>
        public const float EnteringSeconds = 0.4f;
        /// <summary>How long the plate takes to come off.</summary>
        public const float LeavingSeconds = 0.3f;

        public const string PlateName = "crossing-plate";
        public const string SidesName = "crossing-sides";
        public const string LeftName = "crossing-left-name";
        public const string LeftBadgeName = "crossing-left-badge";
        public const string RightName = "crossing-right-name";
        public const string RightBadgeName = "crossing-right-badge";

        private readonly VisualElement plate;
        private readonly VisualElement sides;
        private readonly Label leftName;
        private readonly Label rightName;
        private readonly VisualElement leftBadge;
        private readonly VisualElement rightBadge;
        private bool entering;
        private bool leaving;
        // How far the plate is over the screen: 0 gone, 1 covering.
        private float shown;

        /// <summary>The plate built from <paramref name="markup"/> at the top of <paramref name="root"/>, hidden.</summary>
        public CrossingPlate(VisualElement root, VisualTreeAsset markup)
        {
            if (root == null) throw new ArgumentNullException(nameof(root));
            if (markup == null) throw new ArgumentNullException(nameof(markup));
            plate = markup.Instantiate();
            plate.name = PlateName;
            plate.style.position = Position.Absolute;
            plate.style.left = 0;
            plate.style.top = 0;
            plate.style.right = 0;
            plate.style.bottom = 0;
            sides = plate.Q(SidesName);
            leftName = plate.Q<Label>(LeftName);
            rightName = plate.Q<Label>(RightName);
            leftBadge = plate.Q(LeftBadgeName);
            rightBadge = plate.Q(RightBadgeName);
            plate.style.display = DisplayStyle.None;
            plate.style.opacity = 0f;
            root.Add(plate);
        }

        /// <summary>The plate's own element.</summary>
        public VisualElement Element => plate;

        /// <summary>Whether the plate comes and goes at once rather than fading.</summary>
        public bool ReduceMotion { get; set; }

        /// <summary>Whether the plate is wholly over the screen.</summary>
        public bool Covering => shown >= 1f && !leaving;

        /// <summary>Whether the plate is wholly off the screen.</summary>
        public bool Gone => shown <= 0f && !entering;

        /// <summary>Nothing but the plate: no sides are named.</summary>
        public void Bare()
        {
            if (sides != null) sides.style.display = DisplayStyle.None;
        }

        /// <summary>Names both sides, each with its badge where it has one.</summary>
        public void Fill(string left, SeatBadge leftMark, string right, SeatBadge rightMark)
        {
            if (sides != null) sides.style.display = DisplayStyle.Flex;
            Side(leftName, left, leftBadge, leftMark);
            Side(rightName, right, rightBadge, rightMark);
        }

        /// <summary>Starts covering the screen, from wherever the plate stands.</summary>
        public void Enter()
        {
            entering = true;
            leaving = false;
            plate.style.display = DisplayStyle.Flex;
            if (ReduceMotion) shown = 1f;
            Settle();
        }

        /// <summary>Starts coming off the screen, from wherever the plate stands.</summary>
        public void Leave()
        {
            leaving = true;
            entering = false;
            if (ReduceMotion) shown = 0f;
            Settle();
        }

        /// <summary>Moves the plate on by <paramref name="seconds"/>.</summary>
        public void Advance(float seconds)
        {
            if (seconds <= 0f) return;
            if (entering) shown = Math.Min(1f, shown + seconds / EnteringSeconds);
            else if (leaving) shown = Math.Max(0f, shown - seconds / LeavingSeconds);
            Settle();
        }

        private void Settle()
        {
            plate.style.opacity = shown;
            if (entering && shown >= 1f) entering = false;
            if (leaving && shown <= 0f)
            {
                leaving = false;
                plate.style.display = DisplayStyle.None;
            }
        }

        private static void Side(Label name, string said, VisualElement badge, SeatBadge mark)
        {
            if (name != null) name.text = said ?? string.Empty;
            if (badge == null) return;
            badge.style.display = mark == null || mark.Tier == null ? DisplayStyle.None : DisplayStyle.Flex;
            if (mark != null && mark.Tier != null) RankBadges.Dress(badge, mark.Tier, mark.Division);
        }
    }
}
