using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace Badlands.Unity.Presentation
{
    /// <summary>
    /// A light on the table where a dragged card may be put down: on one slot, or over the whole
    /// play area for a card that is played anywhere. Shown while the slot can take the card, and
    /// lit while letting go there would put it down.
    /// </summary>
    public sealed class ArmySlotMark
    {
        /// <summary>How far behind the slot's own cards the light lies, in card thicknesses.</summary>
        private const float Behind = 1f;

        private readonly GameObject mark;
        private readonly MeshRenderer drawn;
        private readonly Kit kit;

        private ArmySlotMark(CardZone zone, GameObject mark, MeshRenderer drawn, Kit kit)
        {
            Zone = zone;
            this.mark = mark;
            this.drawn = drawn;
            this.kit = kit;
            Shows(false, false);
        }

        /// <summary>The slot the light is on, or null for the light over the play area.</summary>
        public CardZone Zone { get; }

        public bool Shown { get; private set; }
        public bool Lit { get; private set; }

        /// <summary>A light on one slot.</summary>
        public static ArmySlotMark On(CardZone slot, DuelPresenter board, Kit kit)
        {
            if (slot == null) throw new ArgumentNullException(nameof(slot));
            MeshRenderer drawn = Made("Slot mark", slot.transform, kit);
            drawn.transform.localPosition = new Vector3(0f, 0f, board.CardThickness * Behind);
            return new ArmySlotMark(slot, drawn.gameObject, drawn, kit);
        }

        /// <summary>A light over the play area, <paramref name="area"/> in the board's own plane.</summary>
        public static ArmySlotMark Over(DuelPresenter board, Rect area, Kit kit)
        {
            if (board == null) throw new ArgumentNullException(nameof(board));
            MeshRenderer drawn = Made("Play area mark", board.transform, kit);
            drawn.transform.localPosition = new Vector3(area.center.x, area.center.y, board.CardThickness * Behind);
            return new ArmySlotMark(null, drawn.gameObject, drawn, kit);
        }

        /// <summary>Shows or hides the light, and lights it or not.</summary>
        public void Shows(bool shown, bool lit)
        {
            Shown = shown;
            Lit = shown && lit;
            if (mark == null) return;
            mark.SetActive(shown);
            drawn.sharedMaterial = Lit ? kit.Lit : kit.Idle;
        }

        /// <summary>Takes the light off the table.</summary>
        public void Retire()
        {
            if (mark != null) DuelPresenter.Retire(mark);
        }

        private static MeshRenderer Made(string called, Transform under, Kit kit)
        {
            GameObject made = new GameObject(called) { hideFlags = HideFlags.DontSave };
            made.transform.SetParent(under, false);
            BoardCards.Under(made, under);
            made.AddComponent<MeshFilter>().sharedMesh = kit.Shape;
            MeshRenderer drawn = made.AddComponent<MeshRenderer>();
            drawn.shadowCastingMode = ShadowCastingMode.Off;
            drawn.receiveShadows = false;
            return drawn;
        }

        /// <summary>What every light of one gesture is drawn with: one shape, and an idle and a lit look.</summary>
        public sealed class Kit : IDisposable
        {
            /// <summary>How much brighter a lit slot is drawn than an idle one.</summary>
            private const float LitGain = 2.4f;
            private const float IdleGain = 0.6f;

            private readonly Texture2D picture;

            /// <summary>A kit for slots a card's size, or for a light of <paramref name="size"/>.</summary>
            internal Kit(DuelPresenter board, Vector2 size = default)
            {
                float width = size.x > 0f ? size.x : board.CardWidth;
                float height = size.y > 0f ? size.y : board.CardHeight;
                float corner = Mathf.Clamp(board.CornerRadius, 0f, Mathf.Min(width, height) / 2f);
                float reach = CardHighlight.GlowReach;
                float across = width + 2f * reach, up = height + 2f * reach;
                picture = CardHighlight.Kit.Picture(width, height, corner, board.OfferedColour, 0.35f, "slot");
                Shape = CardHighlight.Kit.Square(across, up, "Slot mark");
                Idle = CardHighlight.Kit.Glow(picture, across / up, IdleGain, "Slot mark");
                Lit = CardHighlight.Kit.Glow(picture, across / up, LitGain, "Slot mark, lit");
            }

            internal Mesh Shape { get; }
            internal Material Idle { get; }
            internal Material Lit { get; }

            public void Dispose()
            {
                DuelPresenter.Retire(Idle);
                DuelPresenter.Retire(Lit);
                DuelPresenter.Retire(picture);
                DuelPresenter.Retire(Shape);
            }
        }
    }
}
