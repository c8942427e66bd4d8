using System;
using Badlands.Client.Wire;
using UnityEngine;
using UnityEngine.Rendering;

namespace Badlands.Unity.Presentation
{
    /// <summary>
    /// The pictures a card carries to say what it does. A card that can be played is surrounded by a
    /// light drawn behind it, gold where it is playable and red where it is aimed at or has answers.
    /// Above a creature that can attack or block there floats a sword or a shield, with its shadow
    /// beneath it. A card lifted off the table gets a soft shadow under it.
    ///
    /// The pieces are only built on the first pass of a card that needs them, and go out again when
    /// nothing on the card calls for them any more.
    /// </summary>
    [AddComponentMenu("")]
    public sealed class CardHighlight : MonoBehaviour
    {
        /// <summary>
        /// Where the marks are, under a Resources folder: a sword and a shield, each with its shadow.
        /// </summary>
        public const string MarkFolder = "Duel/marks/";
        /// <summary>
        /// These are paths for Resources.Load, with no file extensions.
        /// </summary>
        public const string SwordResource = MarkFolder + "sword";
        public const string SwordShadowResource = MarkFolder + "sword-shadow";
        public const string ShieldResource = MarkFolder + "shield";
        public const string ShieldShadowResource = MarkFolder + "shield-shadow";

        /// <summary>
        /// How far the light reaches past the card's edge.
        /// </summary>
        internal const float GlowReach = 0.55f;

        /// <summary>
        /// How far the light sits off the card's face, so it is not drawn level with the card.
        /// </summary>
        private const float GlowLift = 0.002f;

        /// <summary>The size of the quad a mark is drawn on.</summary>
        internal const float MarkSize = 1.5f;

        /// <summary>How far past the card's far edge a mark sits.</summary>
        private const float MarkRise = 0.15f;

        /// <summary>
        /// How high over the card a fully risen mark floats.
        /// </summary>
        internal const float MarkHover = 0.75f;

        /// <summary>How far a risen mark drifts up and down around its rise.</summary>
        private const float MarkBob = 0.12f;

        /// <summary>Seconds for one pass of the mark's drift.</summary>
        private const float BobSeconds = 1.9f;

        /// <summary>
        /// How far toward the middle of the card the mark's shadow is carried at a full rise.
        /// </summary>
        internal const float ShadowFall = 0.24f;

        /// <summary>
        /// How dark the mark's shadow is at its darkest.
        /// </summary>
        private const float ShadowStrength = 1f;

        /// <summary>
        /// How far the shadow under a lifted card falls, for each unit it is lifted, and how much bigger
        /// than the card its quad is.
        /// </summary>
        internal const float LiftShadowFall = 0.6f;

        /// <summary>
        /// How soft the edge of the shadow under a lifted card is.
        /// </summary>
        internal const float LiftShadowSoftness = 0.3f;

        /// <summary>How dark the shadow under a lifted card is.</summary>
        private const float LiftShadowStrength = 0.7f;

        /// <summary>How long the glow takes to grow from nothing to full, which is how long it takes to go.</summary>
        private const float GlowFadeSeconds = 0.22f;

        /// <summary>
        /// How long a mark takes to float up off a card, and to drift back onto it.
        /// </summary>
        private const float MarkRiseSeconds = 0.34f;

        /// <summary>
        /// Drifting back onto the card is quicker than rising off it: 0.18 seconds against 0.34.
        /// </summary>
        private const float MarkFallSeconds = 0.18f;

        private CardEntity card;
        private DuelPresenter board;
        private CardGlow glowing;
        private CardMark marking;
        private GameObject glow;
        private MeshRenderer glowFront, glowBack;
        private GameObject mark;
        private Transform ink, shadow;
        private MeshRenderer inkPlate, shadowPlate;
        private float glowShown, markShown;
        private CardGlow glowLeaving;
        private CardMark markLeaving;
        private MaterialPropertyBlock block;
        private MeshRenderer liftShadow;
        /// <summary>
        /// Shared by every card, and built once for the menus.
        /// </summary>
        private static RenderTexture menuGlow;
        private static readonly int Colour = Shader.PropertyToID("_Color");
        private static readonly int Sweep = Shader.PropertyToID("_Sweep");
        private static readonly int SourceBlendFactor = Shader.PropertyToID("_SrcBlend");
        private static readonly int DestinationBlendFactor = Shader.PropertyToID("_DstBlend");
        private static readonly int CullFaces = Shader.PropertyToID("_Cull");
        private static readonly int DepthTest = Shader.PropertyToID("_ZTest");

        /// <summary>
        /// What the glow is being drawn with now, or none where it is off or going out.
        /// </summary>
        public CardGlow Glow { get { return glowing; } }

        /// <summary>
        /// What the mark is being drawn with now, or none where it is off or going out.
        /// </summary>
        public CardMark Mark { get { return marking; } }

        /// <summary>
        /// The glow in front of the card.
        /// </summary>
        public MeshRenderer GlowPlate { get { return glowFront; } }

        /// <summary>
        /// The mark itself.
        /// </summary>
        public MeshRenderer MarkPlate { get { return inkPlate; } }

        /// <summary>
        /// The mark's shadow.
        /// </summary>
        public MeshRenderer ShadowPlate { get { return shadowPlate; } }

        /// <summary>
        /// The shadow under a lifted card.
        /// </summary>
        public MeshRenderer LiftShadow { get { return liftShadow; } }

        /// <summary>
        /// Puts the card's shadow down under it while it is held up off the table, carried away from
        /// the board's middle the higher it is. Hides it where the card is not lifted.
        /// </summary>
        internal void Lifted(Vector3 standing)
        {
            // The card is lifted toward local -z, so a standing z of -0.5 is a lift of 0.5, and
            // the shadow falls 0.5 × 0.6 = 0.3 away from the board's middle.
            float up = -standing.z;
            if (up <= 0f)
            {
                if (liftShadow != null) liftShadow.gameObject.SetActive(false);
                return;
            }
            Kit kit = board.Highlights;
            if (liftShadow == null)
                liftShadow = Plate("Lift shadow", transform, kit.LiftShadowShape, Quaternion.identity);
            liftShadow.sharedMaterial = kit.LiftShadow;
            liftShadow.GetComponent<MeshFilter>().sharedMesh = kit.LiftShadowShape;
            Vector3 toward = transform.InverseTransformDirection(transform.position - board.transform.position);
            Vector2 flat = new Vector2(toward.x, toward.y);
            // A card standing right over the board's middle has no way outward, so its shadow
            // falls straight down.
            Vector2 along = (flat.sqrMagnitude < 1e-6f ? Vector2.down : flat.normalized) * (up * LiftShadowFall);
            // Local z and xy are taken back by the card's own standing offset, so the shadow lies
            // where the card's face would be if the card rested unlifted, GlowLift in front of it.
            float face = up - board.CardThickness / 2f - GlowLift;
            liftShadow.transform.localPosition = new Vector3(along.x - standing.x, along.y - standing.y, face);
            liftShadow.gameObject.SetActive(true);
        }

        /// <summary>
        /// Remembers which card on the table it is marking, and over which board.
        /// </summary>
        internal void Draws(CardEntity shown, DuelPresenter presenter)
        {
            card = shown;
            board = presenter;
        }

        /// <summary>
        /// Shows the glow and the mark the card's actions call for, and lets go the ones that no longer
        /// apply.
        /// </summary>
        internal void Refresh()
        {
            // Being aimed at or having answers wins over being playable.
            CardGlow wantedGlow = card.Answers.Count > 0 || Aimed() ? CardGlow.Target
                : card.Plays.Count > 0 ? CardGlow.Playable : CardGlow.None;
            // A card that can both attack and block shows the sword.
            CardMark wantedMark = Carries<DuelAction.Attack>() ? CardMark.Attack
                : Carries<DuelAction.Block>() ? CardMark.Block : CardMark.None;
            // Nothing is built for a card that has never needed a piece. Once pieces exist, they
            // are still passed through so that the ones leaving can fade.
            if (wantedGlow == CardGlow.None && wantedMark == CardMark.None && glow == null && mark == null)
            {
                glowing = CardGlow.None;
                marking = CardMark.None;
                return;
            }
            Kit kit = board.Highlights;
            ShowGlow(wantedGlow, kit);
            ShowMark(wantedMark, kit);
            // Out of play, the editor snaps to the end state. In play, a zero step draws this
            // frame's colours without moving the fades on, and it switches a piece off at once
            // where nothing is wanted and it has already faded to nothing.
            if (!Application.isPlaying) Settle();
            else { AnimateGlow(0f); AnimateMark(0f); }
        }

        /// <summary>
        /// Whether the card the player is holding can attack this card, or this card is the target of
        /// an unblocked battle, which is the red.
        /// </summary>
        private bool Aimed()
        {
            CardInstanceId? it = card.Id;
            if (it == null || board == null) return false;
            CardEntity held = board.Held;
            // The held card's own attacks do not turn it red.
            if (held != null && held != card)
            {
                foreach (PlayAffordance play in held.Plays)
                {
                    DuelAction.Attack arm = play.Action as DuelAction.Attack;
                    if (arm != null && arm.Target == it) return true;
                }
            }
            // Battle is only read when the board has a view.
            BattleView under = board.HasView ? board.Battle : null;
            return under != null && under.Target == it && under.Blocker == null;
        }

        /// <summary>
        /// Whether some arm of what can be done with this card is one of the kind given.
        /// </summary>
        private bool Carries<TArm>() where TArm : DuelAction
        {
            foreach (PlayAffordance play in card.Plays)
                if (play.Action is TArm) return true;
            return false;
        }

        private void ShowGlow(CardGlow wanted, Kit kit)
        {
            // The kind being left is remembered only when a shown kind changes. That way a glow
            // that is going out keeps its own material until it has faded.
            if (wanted != glowing && glowing != CardGlow.None) glowLeaving = glowing;
            glowing = wanted;
            CardGlow which = glowing != CardGlow.None ? glowing : glowLeaving;
            if (which == CardGlow.None) return;
            if (glow == null) BuildGlow(kit);
            Material shown = kit.GlowFor(which);
            glowFront.sharedMaterial = shown;
            glowBack.sharedMaterial = shown;
            glowFront.GetComponent<MeshFilter>().sharedMesh = kit.GlowShape;
            glowBack.GetComponent<MeshFilter>().sharedMesh = kit.GlowShape;
            float face = board.CardThickness / 2f + GlowLift;
            // One face on each side of the card, so the light lies behind it from either side.
            glowFront.transform.localPosition = new Vector3(0f, 0f, -face);
            glowBack.transform.localPosition = new Vector3(0f, 0f, face);
            // A glow that is still active, because it is fading out, carries on from its present
            // brightness rather than snapping back to nothing.
            if (!glow.activeSelf)
            {
                glowShown = 0f;
                glow.SetActive(true);
            }
        }

        private void ShowMark(CardMark wanted, Kit kit)
        {
            if (wanted != marking && marking != CardMark.None) markLeaving = marking;
            marking = wanted;
            CardMark which = marking != CardMark.None ? marking : markLeaving;
            if (which == CardMark.None) return;
            if (mark == null) BuildMark(kit);
            if (wanted != CardMark.None && markLeaving != CardMark.None && markLeaving != wanted)
            {
                // The other kind's mark was still going, so play the one just asked for from the card
                // again, rather than from wherever that other one had got to.
                markLeaving = CardMark.None;
                markShown = 0f;
            }
            inkPlate.sharedMaterial = kit.InkFor(which);
            shadowPlate.sharedMaterial = kit.ShadowFor(which);
            inkPlate.GetComponent<MeshFilter>().sharedMesh = kit.MarkShape;
            shadowPlate.GetComponent<MeshFilter>().sharedMesh = kit.MarkShape;
            // Just past the far edge of the card, on its middle line.
            mark.transform.localPosition = new Vector3(0f, board.CardHeight / 2f + MarkRise, 0f);
            if (!mark.activeSelf)
            {
                markShown = 0f;
                mark.SetActive(true);
            }
            // In the editor the mark is posed fully risen, since it never animates there.
            Pose(Application.isPlaying ? markShown : 1f, 0f);
        }

        /// <summary>
        /// Snaps the glow and the mark to their final state, for an editor that cannot wait on the
        /// frames.
        /// </summary>
        private void Settle()
        {
            glowLeaving = CardGlow.None;
            markLeaving = CardMark.None;
            glowShown = glowing == CardGlow.None ? 0f : 1f;
            markShown = marking == CardMark.None ? 0f : 1f;
            if (glow != null)
            {
                glow.SetActive(glowing != CardGlow.None);
                // Clearing the property blocks lets the materials' own colours show at full
                // strength.
                glowFront.SetPropertyBlock(null);
                glowBack.SetPropertyBlock(null);
            }
            if (mark != null)
            {
                mark.SetActive(marking != CardMark.None);
                inkPlate.SetPropertyBlock(null);
                shadowPlate.SetPropertyBlock(null);
                Pose(1f, 0f);
            }
        }

        /// <summary>
        /// Poses the mark and its shadow for how far the mark has risen and how far its drift has got:
        /// the mark grows and floats up off the card, and its shadow stays on the card, carried toward
        /// the card's middle and spread a little wider the higher the mark is.
        /// </summary>
        private void Pose(float risen, float lift)
        {
            // Both pieces stand off the card's face the way the glow does; the shadow sits a
            // further 0.001 out, and the ink hovers higher still.
            float face = board.CardThickness / 2f + GlowLift;
            // The mark grows from 0.55 of its size to full, passing a little beyond on the way:
            // EaseOutBack peaks near 1.10 at about 0.58 risen, so the scale tops out near 0.55 +
            // 0.45 × 1.10 ≈ 1.05 before it settles at 1. LerpUnclamped is what lets that overshoot
            // through.
            float under = Mathf.LerpUnclamped(GlowReach, 1f, EaseOutBack(risen));
            // lift runs from -1 to 1, so a fully risen mark floats between 0.63 and 0.87 over the
            // card.
            float over = MarkHover * Mathf.Clamp01(risen) + MarkBob * lift;
            ink.localPosition = new Vector3(0f, 0f, -(face + over));
            ink.localScale = new Vector3(under, under, 1f);
            float carried = over / MarkHover;
            Vector2 fall = TowardTheMiddle() * (ShadowFall * carried);
            shadow.localPosition = new Vector3(fall.x, fall.y, -(face + 0.001f));
            // At a full rise with no drift the shadow is the mark's size; with the mark flat on
            // the card (carried 0) it is 6% smaller, and at the top of the drift (carried 1.16)
            // about 1% bigger.
            float spread = under * (1f + 0.06f * (carried - 1f));
            shadow.localScale = new Vector3(spread, spread, 1f);
        }

        /// <summary>
        /// Which way from the mark to the board's middle, in the mark's own plane, which is the way its
        /// shadow is carried. Straight down where there is no such way.
        /// </summary>
        internal Vector2 TowardTheMiddle()
        {
            Vector3 through = mark.transform.InverseTransformDirection(
                board.transform.position - mark.transform.position);
            Vector2 flat = new Vector2(through.x, through.y);
            return flat.sqrMagnitude < 1e-6f ? Vector2.down : flat.normalized;
        }

        private void Update()
        {
            // Nothing animates until Draws has given the card and the board.
            if (card == null || board == null) return;
            float step = Time.deltaTime;
            AnimateGlow(step);
            AnimateMark(step);
        }

        private void AnimateGlow(float step)
        {
            if (glow == null || !glow.activeSelf) return;
            bool on = glowing != CardGlow.None;
            // The glow fades fully in or out over GlowFadeSeconds, 0.22 seconds.
            glowShown = Mathf.MoveTowards(glowShown, on ? 1f : 0f, step / GlowFadeSeconds);
            if (!on && glowShown <= 0f)
            {
                glowLeaving = CardGlow.None;
                glow.SetActive(false);
                return;
            }
            // What is being drawn is whichever a card is marked with now, or the one it has just left.
            bool target = (on ? glowing : glowLeaving) == CardGlow.Target;
            float period = target ? 1.5f : 2.6f;
            float turn = target ? 2.4f : 3.6f;
            // The glow pulses between 0.78 and full every 1.5 seconds when red and every 2.6 when
            // gold. Its sweep starts at a quarter turn's half and turns once every 2.4 or 3.6
            // seconds. Both run off Time.time, so every card pulses in step.
            float gain = Mathf.Lerp(0.78f, 1f, 0.5f + 0.5f * Mathf.Cos(Time.time * 2f * Mathf.PI / period));
            block = block ?? new MaterialPropertyBlock();
            block.Clear();
            block.SetColor(Colour, new Color(1f, 1f, 1f, gain * Smooth(glowShown)));
            block.SetFloat(Sweep, Mathf.PI / 4f + Time.time * 2f * Mathf.PI / turn);
            glowFront.SetPropertyBlock(block);
            glowBack.SetPropertyBlock(block);
        }

        private void AnimateMark(float step)
        {
            if (mark == null || !mark.activeSelf) return;
            bool on = marking != CardMark.None;
            markShown = on ? Mathf.MoveTowards(markShown, 1f, step / MarkRiseSeconds)
                           : Mathf.MoveTowards(markShown, 0f, step / MarkFallSeconds);
            if (!on && markShown <= 0f)
            {
                markLeaving = CardMark.None;
                mark.SetActive(false);
                return;
            }
            // The drift is scaled by how far the mark has risen, so a mark low on the card barely
            // bobs.
            float bob = Mathf.Sin(Time.time * 2f * Mathf.PI / BobSeconds) * Mathf.Clamp01(markShown);
            Pose(markShown, bob);
            // The shadow lightens a little the higher the mark floats over the card.
            float strength = Smooth(markShown);
            float heights = (MarkHover * Mathf.Clamp01(markShown) + MarkBob * bob) / MarkHover;
            block = block ?? new MaterialPropertyBlock();
            block.Clear();
            Color ink = board.MarkColour;
            ink.a *= strength;
            block.SetColor(Colour, ink);
            inkPlate.SetPropertyBlock(block);
            // The block is cleared between the plates so the shadow takes none of the ink's
            // colour.
            block.Clear();
            // With no drift at full rise the shadow is at full strength; at the drift's top, where
            // heights is 1.16, it falls to 0.96. Halfway up, Smooth gives 0.5 and heights is 0.5,
            // so the alpha is 0.5 × 1.125 ≈ 0.56.
            block.SetColor(Colour, new Color(0f, 0f, 0f, strength * ShadowStrength * (1f - 0.25f * (heights - 1f))));
            shadowPlate.SetPropertyBlock(block);
        }

        private void BuildGlow(Kit kit)
        {
            glow = new GameObject("Glow") { hideFlags = HideFlags.DontSave };
            glow.transform.SetParent(transform, false);
            BoardCards.Under(glow, transform);
            // Two faces, back to back, so the light is seen from either side of the card.
            glowFront = Plate("Front glow", glow.transform, kit.GlowShape, Quaternion.identity);
            glowBack = Plate("Back glow", glow.transform, kit.GlowShape, Quaternion.Euler(0, 180f, 0));
        }

        private void BuildMark(Kit kit)
        {
            mark = new GameObject("Mark") { hideFlags = HideFlags.DontSave };
            mark.transform.SetParent(transform, false);
            BoardCards.Under(mark, transform);
            shadowPlate = Plate("Mark shadow", mark.transform, kit.MarkShape, Quaternion.identity);
            inkPlate = Plate("Mark", mark.transform, kit.MarkShape, Quaternion.identity);
            shadow = shadowPlate.transform;
            ink = inkPlate.transform;
        }

        private static MeshRenderer Plate(string called, Transform under, Mesh shape, Quaternion turned)
        {
            // Every piece is built with DontSave, so pieces made in the editor are never saved
            // with the scene.
            GameObject plate = new GameObject(called) { hideFlags = HideFlags.DontSave };
            plate.transform.SetParent(under, false);
            BoardCards.Under(plate, under);
            plate.transform.localRotation = turned;
            plate.AddComponent<MeshFilter>().sharedMesh = shape;
            MeshRenderer drawn = plate.AddComponent<MeshRenderer>();
            // The highlights are flat pictures, so they neither take part in lighting nor cast or
            // receive shadows.
            drawn.shadowCastingMode = ShadowCastingMode.Off;
            drawn.receiveShadows = false;
            drawn.lightProbeUsage = LightProbeUsage.Off;
            drawn.reflectionProbeUsage = ReflectionProbeUsage.Off;
            return drawn;
        }

        private static float Smooth(float x)
        {
            x = Mathf.Clamp01(x);
            // Smoothstep over 0 to 1: 0.5 gives 0.5, and 0.25 gives about 0.16.
            return x * x * (3f - 2f * x);
        }

        private static float EaseOutBack(float x)
        {
            x = Mathf.Clamp01(x);
            float toy = x - 1f;
            // 1.70158 sets how far the curve overshoots, and 2.70158 is one more than it. The
            // curve runs 0 at 0 and 1 at 1, passing about 1.10 near 0.58.
            return 1f + toy * toy * (2.70158f * toy + 1.70158f);
        }

        /// <summary>
        /// The gold light of a playable card, drawn once into a texture for the menus, or null where
        /// there is no graphics device to draw it with.
        /// </summary>
        public static RenderTexture PlayableGlow
        {
            get
            {
                // The texture is remade whenever its contents have been lost, not only the first
                // time.
                if (menuGlow != null && menuGlow.IsCreated()) return menuGlow;
                // Without a graphics device there is nothing to draw into.
                if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return null;
                float cardWidth = 2.5f;
                float cardHeight = 3.5f;
                // The menu card has a size and corner of its own, independent of any board's. Its
                // texture is ceil(3.6 × 72) = 260 by ceil(4.6 × 72) = 332 texels.
                float corner = Mathf.Clamp(0.1f, 0f, Mathf.Min(cardWidth, cardHeight) / 2f);
                Texture2D picture = Kit.Picture(cardWidth, cardHeight, corner, DuelPresenter.Hex("#FFD166"),
                    0.35f, "gold, menus");
                Material drawn = Kit.Glow(picture, (cardWidth + 2f * GlowReach) / (cardHeight + 2f * GlowReach),
                    1f, "Card glow, playable, menus");
                // One and Zero replace the target's texels instead of blending with them. No
                // culling and an always-passing depth test let the blit's quad draw whatever state
                // it meets.
                drawn.SetFloat(SourceBlendFactor, 1f);
                drawn.SetFloat(DestinationBlendFactor, 0f);
                drawn.SetFloat(CullFaces, 0f);
                drawn.SetFloat(DepthTest, (float)CompareFunction.Always);
                if (menuGlow == null)
                {
                    menuGlow = new RenderTexture(picture.width, picture.height, 0, RenderTextureFormat.ARGB32)
                    {
                        name = "Card glow, playable, menus",
                        hideFlags = HideFlags.DontSave,
                    };
                }
                menuGlow.Create();
                // Blit leaves its target active, so the one active before is put back.
                RenderTexture was = RenderTexture.active;
                Graphics.Blit(picture, menuGlow, drawn);
                RenderTexture.active = was;
                // Only the render texture is kept, so the material and picture drawn from go once
                // it holds the light.
                DuelPresenter.Retire(drawn);
                DuelPresenter.Retire(picture);
                return menuGlow;
            }
        }

        /// <summary>
        /// How far the menu light reaches past the card, as a fraction of the card's width and height.
        /// </summary>
        public static Vector2 PlayableGlowReach
        {
            // These are GlowReach over the menu card's own size in PlayableGlow, 0.55 / 2.5 = 0.22
            // and 0.55 / 3.5 ≈ 0.157, and must be changed with either of them.
            get { return new Vector2(0.22f, 0.15714286f); }
        }

        /// <summary>
        /// One way of drawing a card's highlights, built once for the board rather than once per card:
        /// the quads, the pictures and the materials are the same whichever card they are drawn on.
        /// </summary>
        internal sealed class Kit : IDisposable
        {
            /// <summary>The shaders the highlights are drawn with, found by name.</summary>
            private const string GlowShader = "Badlands/Card Glow";
            private const string UnlitShader = "Badlands/Card Unlit";

            /// <summary>How finely the light is drawn, in texels to the game's unit of length.</summary>
            private const float TexelsPerUnit = 72f;

            /// <summary>The render queues the glow, the shadows and the marks are drawn at.</summary>
            private const int GlowQueue = 3100;
            /// <summary>
            /// All three sit in the transparent range, glow under shadow under ink, so the order
            /// does not depend on which plate was built first.
            /// </summary>
            private const int ShadowQueue = 3110;
            private const int InkQueue = 3120;

            /// <summary>How much brighter the red light is drawn than the gold.</summary>
            private const float TargetGain = 2.4f;

            private readonly float width, height, radius;
            private readonly Color gold, red, inked;
            private readonly Texture2D goldPicture, redPicture, liftShadowPicture;
            private readonly Material goldGlow, redGlow, swordInk, swordShadow, shieldInk, shieldShadow;

            internal Kit(DuelPresenter board)
            {
                width = board.CardWidth;
                height = board.CardHeight;
                radius = board.CornerRadius;
                gold = board.OfferedColour;
                red = board.TargetColour;
                inked = board.MarkColour;
                float reach = width + 2f * GlowReach;
                float plusReach = height + 2f * GlowReach;
                GlowShape = Square(reach, plusReach, "Card glow");
                MarkShape = Square(MarkSize, MarkSize, "Card mark");
                // Clamping the corner to half the shorter side keeps the inner rectangle in
                // FromTheEdge from having a negative size.
                float corner = Mathf.Clamp(radius, 0f, Mathf.Min(width, height) / 2f);
                goldPicture = Picture(width, height, corner, gold, whiten: 0.35f, "gold");
                redPicture = Picture(width, height, corner, red, whiten: 0f, "red");
                goldGlow = Glow(goldPicture, reach / plusReach, 1f, "Card glow, playable");
                redGlow = Glow(redPicture, reach / plusReach, TargetGain, "Card glow, target");
                swordInk = Unlit(Load(SwordResource), inked, InkQueue, "Sword");
                swordShadow = Unlit(Load(SwordShadowResource), new Color(0f, 0f, 0f, 1f), ShadowQueue, "Sword shadow");
                shieldInk = Unlit(Load(ShieldResource), inked, InkQueue, "Shield");
                shieldShadow = Unlit(Load(ShieldShadowResource), new Color(0f, 0f, 0f, 1f), ShadowQueue, "Shield shadow");
                // The quad is LiftShadowFall wider and taller than the card, which is 0.3 a side,
                // and Shade's picture covers the card plus 2 × LiftShadowSoftness, also 0.3 a
                // side; the picture fills the quad only while LiftShadowFall is twice
                // LiftShadowSoftness.
                LiftShadowShape = Square(width + LiftShadowFall, height + LiftShadowFall, "Card lift shadow");
                liftShadowPicture = Shade(width, height, corner, LiftShadowSoftness);
                LiftShadow = Unlit(liftShadowPicture, new Color(0f, 0f, 0f, LiftShadowStrength), ShadowQueue,
                    "Card lift shadow");
            }

            internal Mesh LiftShadowShape { get; }
            internal Material LiftShadow { get; }

            internal Mesh GlowShape { get; }
            internal Mesh MarkShape { get; }

            /// <summary>
            /// Exact comparisons: any change in size, corner or colour means this kit no longer
            /// fits.
            /// </summary>
            internal bool Fits(DuelPresenter board) =>
                board.CardWidth == width && board.CardHeight == height && board.CornerRadius == radius &&
                board.OfferedColour == gold && board.TargetColour == red && board.MarkColour == inked;

            internal Material GlowFor(CardGlow kind) => kind == CardGlow.Target ? redGlow : goldGlow;
            internal Material InkFor(CardMark kind) => kind == CardMark.Block ? shieldInk : swordInk;
            internal Material ShadowFor(CardMark kind) => kind == CardMark.Block ? shieldShadow : swordShadow;

            public void Dispose()
            {
                DuelPresenter.Retire(goldGlow);
                DuelPresenter.Retire(redGlow);
                DuelPresenter.Retire(swordInk);
                DuelPresenter.Retire(swordShadow);
                DuelPresenter.Retire(shieldInk);
                DuelPresenter.Retire(shieldShadow);
                DuelPresenter.Retire(LiftShadow);
                DuelPresenter.Retire(liftShadowPicture);
                DuelPresenter.Retire(LiftShadowShape);
                DuelPresenter.Retire(goldPicture);
                DuelPresenter.Retire(redPicture);
                DuelPresenter.Retire(GlowShape);
                DuelPresenter.Retire(MarkShape);
            }

            /// <summary>Loads a mark's texture, and says what was missing where there is none.</summary>
            private static Texture2D Load(string resource)
            {
                Texture2D picture = Resources.Load<Texture2D>(resource);
                // A missing mark fails when the kit is built, not later over a creature.
                if (picture == null) throw new InvalidOperationException(
                    "there is no texture at Resources/" + resource + ", so a creature that can fight has " +
                    "no mark to float over it. The marks are baked from the user's own SVGs by Badlands/" +
                    "Bake the duel's table marks");
                return picture;
            }

            /// <summary>
            /// A flat quad of the size given, centred on its origin, with coordinates that go from 0 to 1
            /// across it.
            /// </summary>
            internal static Mesh Square(float across, float up, string called)
            {
                float half = across / 2f, down = up / 2f;
                Mesh mesh = new Mesh
                {
                    name = called,
                    hideFlags = HideFlags.DontSave,
                    vertices = new[]
                    {
                        new Vector3(-half, -down, 0f), new Vector3(half, -down, 0f),
                        new Vector3(half, down, 0f), new Vector3(-half, down, 0f),
                    },
                    uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) },
                    normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back },
                };
                // Wound clockwise as seen from -z, the side the normals face, so the quad faces
                // -z. The back glow is turned half a turn to face +z.
                mesh.triangles = new[] { 0, 2, 1, 0, 3, 2 };
                mesh.RecalculateBounds();
                return mesh;
            }

            /// <summary>
            /// The texture of a card's glow, at the reach a card's light gets ordinarily. `whiten` is how
            /// far the light's rim is drawn toward white.
            /// </summary>
            internal static Texture2D Picture(float cardWidth, float cardHeight, float corner, Color colour,
                float whiten, string called)
            {
                return Picture(cardWidth, cardHeight, corner, colour, whiten, called, GlowReach, 1f);
            }

            /// <summary>
            /// The texture of a card's glow, reaching the distance given past the card's edge, with its
            /// softer parts spread by `spread`: bright and pale close to the edge, deepening and fading
            /// out toward the reach, and a faint rim just inside the card.
            /// </summary>
            internal static Texture2D Picture(float cardWidth, float cardHeight, float corner, Color colour,
                float whiten, string called, float reach, float spread)
            {
                float across = cardWidth + 2f * reach, up = cardHeight + 2f * reach;
                int width = Mathf.CeilToInt(across * TexelsPerUnit);
                int height = Mathf.CeilToInt(up * TexelsPerUnit);
                Texture2D picture = new Texture2D(width, height, TextureFormat.RGBA32, true)
                {
                    name = "Card glow, " + called,
                    hideFlags = HideFlags.DontSave,
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Trilinear,
                };
                float hue, saturation, value;
                Color.RGBToHSV(colour, out hue, out saturation, out value);
                // The deep colour is the given one more saturated and a little darker, for the
                // far, soft part of the light.
                Color deep = Color.HSVToRGB(hue, Mathf.Min(1f, saturation * 1.3f + 0.1f), value * 0.9f);
                Color rim = Color.Lerp(colour, Color.white, whiten);
                Color32[] pixels = new Color32[width * height];
                for (int y = 0; y < height; y++)
                {
                    float from = (y + .5f) / height * up - up / 2f;
                    for (int x = 0; x < width; x++)
                    {
                        float out_ = FromTheEdge((x + .5f) / width * across - across / 2f, from,
                            cardWidth / 2f, cardHeight / 2f, corner);
                        float alpha, hot;
                        // At the edge itself (out 0) the inside branch is taken: alpha 0.6 in the
                        // rim colour. At 0.12 out, with spread 1, alpha is about 0.56 × (1 - 0.12
                        // / 0.55)² ≈ 0.34, and by reach it is 0.
                        if (out_ > 0f)
                        {
                            float fade = Mathf.Clamp01(1f - out_ / reach);
                            float tight = Mathf.Exp(-out_ / 0.035f);
                            float middle = Mathf.Exp(-out_ / (0.12f * spread));
                            float wide = Mathf.Exp(-out_ / (0.3f * spread));
                            alpha = Mathf.Clamp01(0.95f * tight + 0.8f * middle + 0.35f * wide) * fade * fade;
                            hot = Mathf.Clamp01(0.85f * tight + 0.2f * middle);
                        }
                        else
                        {
                            // Inside the card the rim falls off by e every 0.03 units inward.
                            float inside = Mathf.Exp(out_ / 0.03f);
                            alpha = 0.6f * inside;
                            hot = inside;
                        }
                        Color shade = Color.Lerp(deep, rim, hot);
                        shade.a = alpha;
                        pixels[y * width + x] = shade;
                    }
                }
                picture.SetPixels32(pixels);
                // The mipmaps are built and the CPU copy is let go, so the pixels cannot be read
                // back afterward.
                picture.Apply(true, true);
                return picture;
            }

            /// <summary>
            /// The texture of the shadow under a lifted card: full strength under the card's body and
            /// fading out past its edge over the softness given.
            /// </summary>
            private static Texture2D Shade(float cardWidth, float cardHeight, float corner, float soft)
            {
                float reach = cardWidth + 2f * soft, plusReach = cardHeight + 2f * soft;
                // The shadow is soft, so it is drawn at half the glow's texel density.
                int width = Mathf.CeilToInt(reach * TexelsPerUnit / 2f);
                int height = Mathf.CeilToInt(plusReach * TexelsPerUnit / 2f);
                Texture2D picture = new Texture2D(width, height, TextureFormat.RGBA32, true)
                {
                    name = "Card lift shadow",
                    hideFlags = HideFlags.DontSave,
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Trilinear,
                };
                Color32[] pixels = new Color32[width * height];
                for (int y = 0; y < height; y++)
                {
                    float from = (y + .5f) / height * plusReach - plusReach / 2f;
                    for (int x = 0; x < width; x++)
                    {
                        float across = (x + .5f) / width * reach - reach / 2f;
                        float toBack = FromTheEdge(across, from, cardWidth / 2f, cardHeight / 2f, corner);
                        // Full shadow until 0.35 × soft inside the edge, none from 0.65 × soft
                        // past it. With soft 0.3 that is from 0.105 inside to 0.195 outside.
                        float alpha = 1f - Mathf.SmoothStep(0f, 1f, (toBack + soft * 0.35f) / soft);
                        pixels[y * width + x] = new Color(1, 1, 1, Mathf.Clamp01(alpha));
                    }
                }
                picture.SetPixels32(pixels);
                picture.Apply(true, true);
                return picture;
            }

            /// <summary>How far a point is from the rounded rectangle a card is cut to, a true distance
            /// on either side of it, negative inside.</summary>
            private static float FromTheEdge(float x, float y, float halfWidth, float halfHeight, float corner)
            {
                // For a 2.5 by 3.5 card with a 0.1 corner, the point (1.35, 0) gives insideX 0.2
                // and insideY -1.65, so 0.2 + 0 - 0.1 = 0.1 outside.
                float insideX = Mathf.Abs(x) - (halfWidth - corner);
                float insideY = Mathf.Abs(y) - (halfHeight - corner);
                float past = new Vector2(Mathf.Max(insideX, 0), Mathf.Max(insideY, 0)).magnitude;
                float within = Mathf.Min(Mathf.Max(insideX, insideY), 0);
                return past + within - corner;
            }

            private static readonly int Opacity = Shader.PropertyToID("_Alpha");
            private static readonly int SourceBlend = Shader.PropertyToID("_SrcBlend");
            private static readonly int DestinationBlend = Shader.PropertyToID("_DstBlend");
            private static readonly int DepthWrite = Shader.PropertyToID("_ZWrite");
            private static readonly int Aspect = Shader.PropertyToID("_Aspect");
            private static readonly int Gain = Shader.PropertyToID("_Gain");

            internal static Material Glow(Texture2D picture, float aspect, float gain, string called)
            {
                Shader shader = Shader.Find(GlowShader);
                if (shader == null) throw new InvalidOperationException(
                    "there is no shader called " + GlowShader + " in this project, so a card has no light " +
                    "to be drawn with. It is Assets/Badlands/Presentation/CardGlow.shader, and a player " +
                    "build needs it in the Always Included Shaders of ProjectSettings/GraphicsSettings.asset");
                Material made = new Material(shader)
                {
                    name = called,
                    hideFlags = HideFlags.DontSave,
                    mainTexture = picture,
                    renderQueue = GlowQueue,
                };
                // The aspect is the quad's width over its height, (2.5 + 1.1) / (3.5 + 1.1) ≈ 0.78
                // for the menu card.
                made.SetFloat(Aspect, aspect);
                made.SetFloat(Gain, gain);
                return made;
            }

            private static Material Unlit(Texture2D picture, Color tint, int queue, string called)
            {
                Material made = new Material(Shader.Find(UnlitShader))
                {
                    name = called,
                    hideFlags = HideFlags.DontSave,
                    mainTexture = picture,
                    color = tint,
                    renderQueue = queue,
                };
                made.SetFloat(Opacity, 1f);
                // Ordinary alpha blending, with no depth written.
                made.SetFloat(SourceBlend, (float)BlendMode.SrcAlpha);
                made.SetFloat(DestinationBlend, (float)BlendMode.OneMinusSrcAlpha);
                made.SetFloat(DepthWrite, 0f);
                return made;
            }
        }
    }
}
