using System;
using System.Collections.Generic;
using Badlands.Client.Wire;
using UnityEngine;
using UnityEngine.Rendering;

namespace Badlands.Unity.Presentation
{
    /// <summary>
    /// The marks on a card you are looking at: its attack and its hit points in two small black
    /// discs down the bottom corners, and any statuses it carries down the top-left, each one a
    /// small sticker of the status's colour with its mark on it.
    /// </summary>
    [AddComponentMenu("")]
    public sealed class CardReadout : MonoBehaviour
    {
        /// <summary>
        /// How many cells the number atlas is across and down.
        /// </summary>
        public const int NumberColumns = 8;

        /// <summary>
        /// The width of one cell of the number atlas, in texels.
        /// </summary>
        public const int NumberCell = 128;

        /// <summary>
        /// Numbers over this read as this, so there are no more cells to show them in.
        /// </summary>
        public const int MostShown = NumberColumns * NumberColumns - 1;

        /// <summary>
        /// The number atlas, baked by <c>Badlands/Bake the duel's table marks</c>.
        /// </summary>
        public const string NumbersResource = "Duel/marks/numbers";

        /// <summary>
        /// One mark per status.
        /// </summary>
        public const string IgniteResource = "Duel/marks/ignite";

        public const string GoldenResource = "Duel/marks/golden";

        public const string FrozenResource = "Duel/marks/frozen";

        public const string FrostbiteResource = "Duel/marks/frostbite";

        public const string PoisonResource = "Duel/marks/poison";

        /// <summary>
        /// How many of a card's statuses a readout can show at once.
        /// </summary>
        public const int MostStickers = 4;

        /// <summary>
        /// The size of the black disc, on the card's own scale.
        /// </summary>
        internal const float StatSize = 0.8f;

        /// <summary>
        /// How much the attack and hit point readouts are scaled by.
        /// </summary>
        public static float StatScale = 1f;

        public const float TouchStatScale = 1.5f;

        /// <summary>The sticker's side, on the same scale.</summary>
        internal const float StickerSize = 0.72f;

        /// <summary>
        /// How far below the card's top edge the first sticker sits.
        /// </summary>
        private const float StickerDrop = 1.4f;

        /// <summary>
        /// How far each sticker sits below the last.
        /// </summary>
        private const float StickerStep = 0.8f;

        /// <summary>
        /// How far the readouts stand off the card, so it does not cut them.
        /// </summary>
        private const float Lift = 0.004f;

        /// <summary>
        /// How far each sticker leans, in degrees, so the stack reads as stickers rather than
        /// as chips lined up.
        /// </summary>
        private static readonly float[] Askew = { -9f, 6f, -4f, 8f };

        private static readonly int Colour = Shader.PropertyToID("_Color");
        private static readonly int Placed = Shader.PropertyToID("_MainTex_ST");
        private static readonly int Phase = Shader.PropertyToID("_Phase");

        /// <summary>The numbers a card is printed with.</summary>
        public static readonly Color PrintedInk = new Color32(255, 255, 255, 255);

        /// <summary>
        /// An attack or a hit point total above its printing.
        /// </summary>
        public static readonly Color RaisedInk = new Color32(169, 232, 106, 255);

        /// <summary>An attack or a hit point total below its printing.</summary>
        public static readonly Color LoweredInk = new Color32(232, 119, 106, 255);

        /// <summary>A total still counting down to the one it was given.</summary>
        public static readonly Color FallingInk = new Color32(255, 64, 52, 255);

        /// <summary>The rising one.</summary>
        public static readonly Color RisingInk = new Color32(110, 245, 90, 255);

        /// <summary>
        /// How much larger than itself a figure swells while it counts, as a fraction of its scale.
        /// </summary>
        public const float CountSwell = 0.5f;

        private readonly List<Sticker> stickers = new List<Sticker>();
        private readonly List<StatusInstance> shown = new List<StatusInstance>();
        private readonly List<bool> heldBy = new List<bool>();

        /// <summary>Whether to count changes to a figure even outside play mode.</summary>
        public static bool CountsOutsidePlay { get; set; }

        /// <summary>What the attack reads, or <see langword="null"/> while it is not shown.</summary>
        public int? Atk
        {
            // A stat that has been built but is hidden reads as null, the same as one never built.
            get { return atk == null || !atk.Root.activeSelf ? (int?)null : atk.Value; }
        }

        /// <summary>Whether what it is showing now is above or below the number the card is printed with.</summary>
        public StatStanding AtkStanding
        {
            get { return atk == null ? StatStanding.Printed : atk.Standing; }
        }

        public int? Hp
        {
            get { return hp == null || !hp.Root.activeSelf ? (int?)null : hp.Value; }
        }

        public StatStanding HpStanding
        {
            get { return hp == null ? StatStanding.Printed : hp.Standing; }
        }

        /// <summary>
        /// The rolling figure behind the attack, or <see langword="null"/> while it has never
        /// been shown.
        /// </summary>
        public RollingNumber AtkCount
        {
            get { return atk == null ? null : atk.Count; }
        }

        public RollingNumber HpCount
        {
            get { return hp == null ? null : hp.Count; }
        }

        /// <summary>Where the attack readout sits, so a presenter can put something on it.</summary>
        public Transform AtkRoot
        {
            get { return atk == null ? null : atk.Root.transform; }
        }

        public Transform HpRoot
        {
            get { return hp == null ? null : hp.Root.transform; }
        }

        /// <summary>Counts the figures on to <paramref name="at"/>, redrawing them where there is a board to draw with.</summary>
        public void Advance(double at)
        {
            countedAt = at;
            // Counting goes on without a kit. Only the redraw needs the board's materials.
            var kit = board == null ? null : board.Readouts;
            foreach (var stat in new[] { atk, hp })
            {
                // This redraws only when the rolling figure reports a change for this step.
                if (stat != null && stat.Count.Advance(at) && kit != null)
                {
                    Draw(stat);
                }
            }
        }

        private static bool Counts
        {
            get { return Application.isPlaying || CountsOutsidePlay; }
        }

        /// <summary>What is drawn, for tests.</summary>
        public MeshRenderer AtkCircle
        {
            get { return atk == null ? null : atk.Circle; }
        }

        public MeshRenderer AtkNumber
        {
            get { return atk == null ? null : atk.Number; }
        }

        public MeshRenderer HpNumber
        {
            get { return hp == null ? null : hp.Number; }
        }

        public static bool Styles(StatusName status)
        {
            return StickerStyles.ContainsKey(status);
        }

        /// <summary>
        /// This throws rather than fall back, so a status added without a style is caught where it
        /// is drawn.
        /// </summary>
        public static StickerStyle StyleOf(StatusName status)
        {
            if (!StickerStyles.TryGetValue(status, out StickerStyle style))
            {
                throw new InvalidOperationException(status + " has no sticker of its own, so it " +
                    "would be drawn as another status. Give it a colour, an effect and a mark in " +
                    "CardReadout.StickerStyles");
            }

            return style;
        }

        /// <summary>What it is showing now, in the order shown.</summary>
        public IReadOnlyList<StatusInstance> Stickers
        {
            get { return shown; }
        }

        public MeshRenderer StickerPlate(int place)
        {
            return stickers[place].Body;
        }

        public MeshRenderer StickerAura(int place)
        {
            return stickers[place].Aura;
        }

        /// <summary>null where there is no badge.</summary>
        public MeshRenderer StickerNumber(int place)
        {
            var sticker = stickers[place];
            // A sticker whose badge is hidden reports no number.
            return sticker.Badge.activeSelf ? sticker.Number : null;
        }

        internal void Draws(CardEntity speaksFor, DuelPresenter presenter)
        {
            card = speaksFor;
            board = presenter;
        }

        internal void Refresh()
        {
            CardView view = card.Card;
            CardStatsView stats = view == null || view.Effective == null || !card.InPlay
                ? null : view.Effective.Stats;

            // The printing is the base the card's deltas are taken from.
            CreatureStats printing = card.Printing == null ? null : card.Printing.Stats;

            shown.Clear();
            heldBy.Clear();
            if (view != null)
            {
                Collect(view.Statuses, held: false);
                if (view.Effective != null)
                {
                    Collect(view.Effective.HeldStatuses, held: true);
                }
            }

            // With nothing to show and no readout ever built, no layout or kit is made for this
            // card.
            if (stats == null && shown.Count == 0 && atk == null && stickers.Count == 0)
            {
                return;
            }

            var kit = board.Readouts;

            if (layout == null)
            {
                layout = new GameObject("Readout") { hideFlags = HideFlags.DontSave }.transform;
                layout.SetParent(transform, false);
                BoardCards.Under(layout.gameObject, transform);
            }

            Upright();

            // The readouts sit on the side facing -z, just off the card's surface, at half its
            // thickness plus Lift.
            float backing = board.CardThickness / 2f + Lift;
            // This keeps the disc in from the bottom edge. At StatScale 1 that is 0.8 * 0.36 =
            // 0.288 in, and the stat sits 0.8 * 0.58 = 0.464 in from each side.
            float low = -board.CardHeight / 2f + StatSize * StatScale * 0.36f;
            float side = board.CardWidth / 2f - StatSize * StatScale * 0.58f;

            if (stats == null)
            {
                Hide(atk);
                Hide(hp);
            }
            else
            {
                atk = atk ?? MakeStat("ATK", kit);
                hp = hp ?? MakeStat("HP", kit);
                Show(atk, kit, stats.Atk, printing == null ? (int?)null : printing.BaseAtk,
                    new Vector3(-side, low, -backing));
                Show(hp, kit, stats.CurrentHp, printing == null ? (int?)null : printing.BaseMaxHp,
                    new Vector3(side, low, -backing));
            }

            // Each one lower than the last.
            float beside = -board.CardWidth / 2f + StickerSize * 0.36f;
            float below = board.CardHeight / 2f - StickerDrop;
            // The loop runs over whichever is longer, so stickers left over from a refresh with
            // more statuses are hidden, not destroyed, and can be reused.
            for (int place = 0; place < Math.Max(shown.Count, stickers.Count); place++)
            {
                if (place >= shown.Count)
                {
                    stickers[place].Root.SetActive(false);
                    continue;
                }

                if (place >= stickers.Count)
                {
                    stickers.Add(MakeSticker(place, kit));
                }

                // Each later sticker stands a further Lift toward the viewer, so where the leaning
                // stickers overlap, the lower one is drawn in front rather than fighting for
                // depth.
                Stick(stickers[place], shown[place], kit,
                    new Vector3(beside, below - place * StickerStep,
                        -(backing + Lift * place)),
                    Askew[place % Askew.Length]);
            }
        }

        /// <summary>
        /// Takes what it can show of `statuses`, and notes alongside each one whether it was held.
        /// </summary>
        private void Collect(IReadOnlyList<StatusInstance> statuses, bool held)
        {
            if (statuses == null)
            {
                return;
            }

            // Only what is taken on this call is ordered among itself.
            int mark = shown.Count;
            foreach (StatusInstance status in statuses)
            {
                // The cap of MostStickers counts across both calls, so once a card's own statuses
                // fill it, no held status is shown.
                if (shown.Count == MostStickers)
                {
                    break;
                }

                // A status with no sticker style is skipped rather than drawn as another status.
                if (!Styles(status.Name))
                {
                    continue;
                }

                shown.Add(status);
            }

            // Only the statuses taken on this call are sorted, so a card's own statuses always
            // come before its held ones, whatever their Order.
            shown.Sort(mark, shown.Count - mark, OrderOf.Instance);
            // This pads heldBy so it stays the same length as shown, with each new entry marked by
            // this call's held flag.
            while (heldBy.Count < shown.Count)
            {
                heldBy.Add(held);
            }
        }

        /// <summary>
        /// The view reads facing up, whichever of the card's own faces the board is on.
        /// </summary>
        private void Upright()
        {
            if (layout == null || board == null)
            {
                return;
            }

            Vector3 worldUp = board.transform.up;
            Vector3 deckUp = transform.up;
            // This takes the card's up with its forward part removed, and checks it against the
            // board's up. A negative dot product means the face is upside down to the board, so
            // the layout is turned 180 degrees about its own forward.
            float facing = Vector3.Dot(deckUp - Vector3.Project(deckUp, transform.forward),
                worldUp);

            Quaternion turn = facing < 0 ? Quaternion.Euler(0, 0, 180) : Quaternion.identity;
            // The rotation is only written when it changes, so the transform is not dirtied every
            // frame.
            if (layout.localRotation != turn)
            {
                layout.localRotation = turn;
            }
        }

        /// <summary>True while the readout is turned round to read upright.</summary>
        public bool Turned
        {
            // Only the 180 degree turn that Upright makes is more than 90 degrees from identity.
            get { return layout != null && Quaternion.Angle(layout.localRotation,
                Quaternion.identity) > 90f; }
        }

        /// <summary>Whether the status at this place came from the card's held statuses.</summary>
        public bool StickerHeld(int place)
        {
            // This is only valid for places below Stickers.Count, which is as long as heldBy.
            return heldBy[place];
        }

        /// <summary>A place in what it is showing now, or -1, and how far along the ray it was.</summary>
        public int StickerAt(Ray ray, out float along)
        {
            along = float.MaxValue;
            int hit = -1;

            // Plates past shown.Count may still exist but be hidden from an earlier refresh, so
            // the loop stops at shown.
            for (int place = 0; place < shown.Count && place < stickers.Count; place++)
            {
                Transform plate = stickers[place].Body.transform;
                if (!plate.gameObject.activeInHierarchy)
                {
                    continue;
                }

                // The ray is tested against the plane of each plate in turn, and the nearest hit
                // along it wins.
                var facing = new Plane(plate.forward, plate.position);
                if (!(facing.Raycast(ray, out float distance)) || distance >= along)
                {
                    continue;
                }

                // The point is taken in the plate's local space, where the square spans -0.5 to
                // 0.5, so 0.43 is the drawn round sticker and not the full square.
                Vector3 at = plate.InverseTransformPoint(ray.GetPoint(distance));
                float radius = new Vector2(at.x, at.y).magnitude;

                // A hit outside that circle, on a corner of the square, is not a pick.
                if (radius > 0.43f)
                {
                    continue;
                }

                along = distance;
                hit = place;
            }

            return hit;
        }

        /// <summary>Keeps the readout upright, counts its figures on while playing, and pulses the auras of the stickers shown.</summary>
        private void Update()
        {
            Upright();
            if (Application.isPlaying)
            {
                Advance(Time.timeAsDouble);
            }

            if (stickers.Count == 0)
            {
                return;
            }

            block = block ?? new MaterialPropertyBlock();
            for (int place = 0; place < stickers.Count; place++)
            {
                Sticker sticker = stickers[place];
                if (!sticker.Root.activeSelf)
                {
                    continue;
                }

                block.Clear();
                // Each place is 2.7 apart in phase, so the stacked auras do not pulse in step.
                block.SetFloat(Phase, Time.time + place * 2.7f);
                sticker.Aura.SetPropertyBlock(block);
            }
        }

        /// <summary>
        /// Sets the value it should read now, counting to it while it is shown and counts, or
        /// snapping to it otherwise, and where it stands against its printing.
        /// </summary>
        private void Show(Stat stat, Kit kit, int now, int? printed, Vector3 at)
        {
            // A stat only counts to its new value once it is already on show. On its first
            // showing, or outside play, it snaps, so a card does not roll up from zero when it
            // appears.
            if (Counts && stat.Root.activeSelf)
            {
                stat.Count.Set(now, countedAt);
            }
            else
            {
                stat.Count.Snap(now);
            }

            stat.Value = now;
            // With no printing to compare against, the stat reads as printed.
            stat.Standing = printed == null ? StatStanding.Printed
                : now > printed.Value ? StatStanding.Raised
                : now < printed.Value ? StatStanding.Lowered
                : StatStanding.Printed;

            stat.Root.transform.localPosition = at;
            stat.Circle.sharedMaterial = kit.Disc;
            stat.Number.sharedMaterial = kit.Numbers;
            stat.Circle.GetComponent<MeshFilter>().sharedMesh = kit.Square;
            stat.Number.GetComponent<MeshFilter>().sharedMesh = kit.Square;

            Draw(stat);
            stat.Root.SetActive(true);
        }

        /// <summary>It counts in the colour of the way it rolls, and swells while it does.</summary>
        private void Draw(Stat stat)
        {
            RollingNumber count = stat.Count;
            Color ink = count.Roll == NumberRoll.Falling ? FallingInk
                : count.Roll == NumberRoll.Rising ? RisingInk
                : InkOf(stat.Standing);
            Write(stat.Number, count.Shown, ink);

            // At full swell 1 and StatScale 1, the figure is drawn 1.5 times its size.
            float scale = StatScale * (1f + CountSwell * count.Swell);
            stat.Root.transform.localScale = new Vector3(scale, scale, 1f);
        }

        private static void Hide(Stat stat)
        {
            if (stat != null)
            {
                stat.Root.SetActive(false);
            }
        }

        private void Stick(Sticker sticker, StatusInstance status, Kit kit, Vector3 at,
            float turned)
        {
            Kit.Look look = kit.LookOf(status.Name);

            sticker.Root.transform.localPosition = at;
            sticker.Root.transform.localRotation = Quaternion.Euler(0f, 0f, turned);

            sticker.Aura.sharedMaterial = look.Aura;
            sticker.Body.sharedMaterial = look.Body;
            sticker.Mark.sharedMaterial = look.Mark;
            sticker.Disc.sharedMaterial = kit.Disc;
            sticker.Number.sharedMaterial = kit.Numbers;

            foreach (MeshRenderer plate in new[]
            {
                sticker.Aura, sticker.Body, sticker.Mark, sticker.Disc, sticker.Number,
            })
            {
                plate.GetComponent<MeshFilter>().sharedMesh = kit.Square;
            }

            // A status with a value shows it on a badge.
            bool numbered = status.Value > 0;
            sticker.Badge.SetActive(numbered);
            if (numbered)
            {
                Write(sticker.Number, status.Value, PrintedInk);
            }

            sticker.Root.SetActive(true);
        }

        /// <summary>
        /// Which cell of the number atlas to show and in what colour.
        /// </summary>
        private void Write(MeshRenderer plate, int number, Color ink)
        {
            // Below zero reads as 0, and above MostShown (8 * 8 - 1 = 63) reads as 63, so the cell
            // index never leaves the atlas.
            int shown = Mathf.Clamp(number, 0, MostShown);
            float cell = 1f / NumberColumns;
            block = block ?? new MaterialPropertyBlock();
            block.Clear();
            // The atlas is read with its first cell at the top left, while texture coordinates
            // start at the bottom, so the row is counted down from the top. With 8 columns, 10
            // sits in column 2 of row 1, giving an offset of (0.25, (8 - 1 - 1) * 0.125) = (0.25,
            // 0.75) and a scale of 0.125 each way.
            block.SetVector(Placed, new Vector4(cell, cell,
                (shown % NumberColumns) * cell, (NumberColumns - 1 - shown / NumberColumns) * cell));
            block.SetColor(Colour, ink);
            plate.SetPropertyBlock(block);
        }

        private static Color InkOf(StatStanding standing)
        {
            switch (standing)
            {
                case StatStanding.Lowered:
                    return LoweredInk;

                case StatStanding.Raised:
                    return RaisedInk;

                default:
                    return PrintedInk;
            }
        }

        private Stat MakeStat(string called, Kit kit)
        {
            var root = new GameObject(called) { hideFlags = HideFlags.DontSave };
            root.SetActive(false);
            root.transform.SetParent(layout, false);
            BoardCards.Under(root, layout);

            return new Stat
            {
                Root = root,
                Circle = Plate("Circle", root.transform, kit.Square, Vector3.zero, StatSize),
                Number = Plate("Number", root.transform, kit.Square, new Vector3(0f, 0f, -0.001f), 0.76f),
            };
        }

        private Sticker MakeSticker(int place, Kit kit)
        {
            var root = new GameObject("Sticker " + place) { hideFlags = HideFlags.DontSave };
            root.transform.SetParent(layout, false);
            BoardCards.Under(root, layout);

            var badge = new GameObject("Badge") { hideFlags = HideFlags.DontSave };
            badge.transform.SetParent(root.transform, false);
            BoardCards.Under(badge, root.transform);
            // This is 0.32 of the sticker's side (0.72 * 0.32 = 0.2304), which puts the badge on
            // its bottom-right corner, a step nearer than the sticker.
            badge.transform.localPosition = new Vector3(0.2304f, -0.2304f, -0.002f);

            return new Sticker
            {
                Root = root,
                Badge = badge,
                Aura = Plate("Aura", root.transform, kit.Square, new Vector3(0f, 0f, 0.001f), 1.872f),
                Body = Plate("Sticker", root.transform, kit.Square, Vector3.zero, StickerSize),
                Mark = Plate("Mark", root.transform, kit.Square, new Vector3(0f, 0f, -0.001f), 0.4464f),
                Disc = Plate("Badge circle", badge.transform, kit.Square, Vector3.zero, 0.3168f),
                Number = Plate("Badge number", badge.transform, kit.Square, new Vector3(0f, 0f, -0.001f), 0.2592f),
            };
        }

        private static MeshRenderer Plate(string called, Transform under, Mesh shape, Vector3 at,
            float size)
        {
            var plate = new GameObject(called) { hideFlags = HideFlags.DontSave };
            plate.transform.SetParent(under, false);
            BoardCards.Under(plate, under);
            plate.transform.localPosition = at;
            plate.transform.localScale = new Vector3(size, size, 1f);
            plate.AddComponent<MeshFilter>().sharedMesh = shape;

            var drawn = plate.AddComponent<MeshRenderer>();
            drawn.shadowCastingMode = ShadowCastingMode.Off;
            drawn.receiveShadows = false;
            drawn.lightProbeUsage = LightProbeUsage.Off;
            drawn.reflectionProbeUsage = ReflectionProbeUsage.Off;
            return drawn;
        }

        private static readonly Dictionary<StatusName, StickerStyle> StickerStyles
            = new Dictionary<StatusName, StickerStyle>
            {
                [StatusName.Ignite] = new StickerStyle(
                    new Color32(255, 74, 42, 255), StickerEffect.Flames, IgniteResource),
                [StatusName.Golden] = new StickerStyle(
                    new Color32(255, 200, 61, 255), StickerEffect.Sparkles, GoldenResource),
                [StatusName.Poison] = new StickerStyle(
                    new Color32(124, 230, 52, 255), StickerEffect.Bubbles, PoisonResource),
                [StatusName.Frozen] = new StickerStyle(
                    new Color32(150, 214, 255, 255), StickerEffect.Snowflakes, FrozenResource),
                [StatusName.Frostbite] = new StickerStyle(
                    new Color32(40, 84, 232, 255), StickerEffect.Cracks, FrostbiteResource),
            };

        /// <summary>What the readouts hang from, turned to read upright.</summary>
        private Transform layout;

        /// <summary>The card it speaks for and the presenter that draws it.</summary>
        private CardEntity card;
        private DuelPresenter board;

        private Stat atk;
        private Stat hp;

        /// <summary>The clock the figures were last counted to.</summary>
        private double countedAt;

        private MaterialPropertyBlock block;

        private sealed class Stat
        {
            internal GameObject Root;
            internal MeshRenderer Circle;
            internal MeshRenderer Number;
            internal int Value;
            internal StatStanding Standing;
            internal readonly RollingNumber Count = new RollingNumber();
        }

        private sealed class Sticker
        {
            internal GameObject Root;
            internal GameObject Badge;
            internal MeshRenderer Aura;
            internal MeshRenderer Body;
            internal MeshRenderer Mark;
            internal MeshRenderer Disc;
            internal MeshRenderer Number;
        }

        private sealed class OrderOf : IComparer<StatusInstance>
        {
            internal static readonly OrderOf Instance = new OrderOf();

            public int Compare(StatusInstance a, StatusInstance b)
            {
                return a.Order.CompareTo(b.Order);
            }
        }

        /// <summary>
        /// The mesh, pictures and materials every readout on a board shares, and disposes of them
        /// together.
        /// </summary>
        internal sealed class Kit : IDisposable
        {
            internal const float AuraReach = 2.6f;

            private const string UnlitShader = "Badlands/Card Unlit";
            private const string AuraShader = "Badlands/Status Aura";

            /// <summary>
            /// The queues run from aura to body, mark, disc and number. With depth writes off, this
            /// order alone puts each layer over the one before.
            /// </summary>
            private const int AuraQueue = 3104;
            private const int BodyQueue = 3112;
            private const int MarkQueue = 3113;
            private const int DiscQueue = 3114;
            private const int NumberQueue = 3115;

            private const int Texels = 128;

            private static readonly int Opacity = Shader.PropertyToID("_Alpha");
            private static readonly int SourceBlend = Shader.PropertyToID("_SrcBlend");
            private static readonly int DestinationBlend = Shader.PropertyToID("_DstBlend");
            private static readonly int DepthWrite = Shader.PropertyToID("_ZWrite");
            private static readonly int Kind = Shader.PropertyToID("_Kind");
            private static readonly int Inner = Shader.PropertyToID("_Inner");

            private readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
            private readonly Dictionary<StatusName, Look> looks = new Dictionary<StatusName, Look>();

            internal Kit()
            {
                Square = new Mesh { name = "Card readout plate", hideFlags = HideFlags.DontSave };
                Square.vertices = new[]
                {
                    new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                    new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f),
                };
                Square.uv = new[]
                {
                    new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f),
                };
                Square.normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back };
                // This winding, with the normals pointing back, makes the square face -z, the side
                // the readouts are placed on.
                Square.triangles = new[] { 0, 2, 1, 0, 3, 2 };
                Square.RecalculateBounds();
                owned.Add(Square);

                Disc = Blended(Own(DiscPicture()), Color.white, DiscQueue, "Readout disc");
                Numbers = Blended(Load(NumbersResource), Color.white, NumberQueue, "Readout numbers");

                foreach (KeyValuePair<StatusName, StickerStyle> entry in StickerStyles)
                {
                    StickerStyle style = entry.Value;
                    looks[entry.Key] = LookFor(style.Colour, Load(style.Mark), (int)style.Effect,
                        entry.Key.ToString());
                }
            }

            internal Mesh Square { get; }

            internal Material Disc { get; }

            internal Material Numbers { get; }

            internal Look LookOf(StatusName status)
            {
                if (!looks.TryGetValue(status, out Look look))
                {
                    // StyleOf throws for a status with no style. Every styled status has a look
                    // built in the constructor, so the lookup fails only for an unstyled one.
                    StyleOf(status);
                }

                return look;
            }

            /// <summary>
            /// Only what the kit made itself is retired. Textures loaded from Resources are never
            /// added to owned.
            /// </summary>
            public void Dispose()
            {
                foreach (UnityEngine.Object made in owned)
                {
                    DuelPresenter.Retire(made);
                }

                owned.Clear();
            }

            private Look LookFor(Color colour, Texture2D mark, float kind, string called)
            {
                Shader shader = Shader.Find(AuraShader);
                if (shader == null)
                {
                    throw new InvalidOperationException("there is no shader called Badlands/Status Aura. " +
                        "It is Assets/Badlands/Presentation/StatusAura.shader, and a player build needs it " +
                        "in the Always Included Shaders of ProjectSettings/GraphicsSettings.asset");
                }

                var aura = new Material(shader)
                {
                    name = called + " effect",
                    hideFlags = HideFlags.DontSave,
                    renderQueue = AuraQueue,
                };
                aura.color = colour;
                aura.SetFloat(Kind, kind);
                // This is the sticker's pickable radius over the aura's reach: 0.43 / 2.6 =
                // 0.1654, so the aura starts at the sticker's edge.
                aura.SetFloat(Inner, 0.16538462f);
                owned.Add(aura);

                return new Look
                {
                    Aura = aura,
                    Body = Blended(Own(StickerPicture(colour)), Color.white, BodyQueue, called + " sticker"),
                    Mark = Blended(mark, Color.Lerp(colour, Color.white, 0.2f), MarkQueue, called + " mark"),
                };
            }

            private Texture2D Own(Texture2D made)
            {
                owned.Add(made);
                return made;
            }

            private Material Blended(Texture2D picture, Color tint, int queue, string called)
            {
                var material = new Material(Shader.Find(UnlitShader))
                {
                    name = called,
                    hideFlags = HideFlags.DontSave,
                    mainTexture = picture,
                    color = tint,
                    renderQueue = queue,
                };
                material.SetFloat(Opacity, 1f);
                material.SetFloat(SourceBlend, (float)BlendMode.SrcAlpha);
                material.SetFloat(DestinationBlend, (float)BlendMode.OneMinusSrcAlpha);
                material.SetFloat(DepthWrite, 0f);
                owned.Add(material);
                return material;
            }

            private static Texture2D Load(string resource)
            {
                var picture = Resources.Load<Texture2D>(resource);
                if (picture == null)
                {
                    throw new InvalidOperationException("there is no texture at Resources/" + resource +
                        ". It is baked by Badlands/Bake the duel's table marks");
                }

                return picture;
            }

            private static Texture2D DiscPicture()
            {
                return Painted("Readout disc", (x, y, r) =>
                {
                    Color face = Color.Lerp(new Color(0.11f, 0.11f, 0.12f), new Color(0.02f, 0.02f, 0.02f),
                        r / 0.78f);
                    float light = 0.5f + 0.5f * y;
                    Color rim = Color.Lerp(new Color(0.16f, 0.16f, 0.17f), new Color(0.55f, 0.55f, 0.58f),
                        light);
                    return Layered(x, y, r, face, rim, 0.97f);
                });
            }

            private static Texture2D StickerPicture(Color colour)
            {
                return Painted("Status sticker", (x, y, r) =>
                {
                    Color face = Color.Lerp(colour * 0.36f, colour * 0.12f, r / 0.78f);
                    // This adds a glow that rises sharply toward the rim at 0.78, falling to about
                    // 1/e of its strength 0.05 further in.
                    face += colour * (0.45f * Mathf.Exp(-(0.78f - r) / 0.05f));
                    // The shine only lights the upper part, above y 0.05, and fades out past
                    // radius 0.6.
                    float shine = y > 0.05f
                        ? 0.16f * Mathf.Clamp01((y - 0.05f) / 0.4f) * Mathf.Clamp01((0.7f - r) / 0.1f)
                        : 0f;
                    face = Color.Lerp(face, Color.white, shine);
                    float light = 0.5f + 0.5f * y;
                    Color rim = Color.Lerp(colour * 0.45f, Color.Lerp(colour, Color.white, 0.6f), light);
                    return Layered(x, y, r, face, rim, 1f);
                });
            }

            /// <summary>A face inside a rim, with a soft shadow dropped below it.</summary>
            private static Color Layered(float x, float y, float r, Color face, Color rim, float opacity)
            {
                // Inside 0.78 is the face and up to 0.86 the rim. Opacity fades to zero over the
                // last 0.02 for a soft edge.
                if (r <= 0.86f)
                {
                    Color painted = r < 0.78f ? face : rim;
                    painted.a = opacity * Mathf.Clamp01((0.86f - r) / 0.02f);
                    return painted;
                }

                // Outside the rim, the shadow is a ring centred 0.06 below. It fades from radius
                // 0.8 to 0.94, and squaring it softens the fall.
                float fromShadow = new Vector2(x, y + 0.06f).magnitude;
                float shade = Mathf.Clamp01(1f - (fromShadow - 0.8f) / 0.14f);
                return new Color(0f, 0f, 0f, 0.6f * shade * shade);
            }

            private static Texture2D Painted(string called, Func<float, float, float, Color> at)
            {
                var picture = new Texture2D(Texels, Texels, TextureFormat.RGBA32, true)
                {
                    name = called,
                    hideFlags = HideFlags.DontSave,
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Trilinear,
                };

                var pixels = new Color32[Texels * Texels];
                for (int row = 0; row < Texels; row++)
                {
                    // Texel centres map to -1..1, with row 0 at the bottom, so r = 1 is the edge
                    // midpoint and corners reach about 1.41.
                    float y = (row + 0.5f) / Texels * 2f - 1f;
                    for (int column = 0; column < Texels; column++)
                    {
                        float x = (column + 0.5f) / Texels * 2f - 1f;
                        pixels[row * Texels + column] = at(x, y, Mathf.Sqrt(x * x + y * y));
                    }
                }

                picture.SetPixels32(pixels);
                // This builds the mip chain for trilinear filtering and drops the CPU copy, so the
                // picture cannot be painted again.
                picture.Apply(true, true);
                return picture;
            }

            internal struct Look
            {
                internal Material Aura;
                internal Material Body;
                internal Material Mark;
            }
        }
    }
}
