using System;
using System.Collections.Generic;
using Badlands.Client.Wire;
using Badlands.Unity.Presentation.LiveCard;
using UnityEngine;
using UnityEngine.Rendering;

namespace Badlands.Unity.Presentation
{
    /// <summary>
    /// Makes a card that has just used one of its effects unmistakable to the
    /// eye: a golden glow breathes around it above the board, a sheen washes
    /// over its face, sparks loop its rim, and a burst races outwards before
    /// everything falls back down and dies off. When the effect came from a
    /// trigger, that trigger's mark pops up over the card. Everything is built
    /// in code, like the rest of the board.
    /// </summary>
    [AddComponentMenu("")]
    public sealed class CardActivation : MonoBehaviour
    {
        /// <summary>How long one use of an ability reads for.</summary>
        public const float Seconds = 1.4f;

        /// <summary>How many sparks race round the rim.</summary>
        public const int Sparks = 16;

        /// <summary>What each trigger's mark is named after under Resources.</summary>
        public const string TriggerMarkPrefix = "trigger-";

        /// <summary>How big the mark pops up over the card.</summary>
        public const float IconSize = 2f;

        /// <summary>The mark stands above the card's top edge, floats off its
        /// face, appears just after the show opens, pops into place, and late in
        /// the show shrinks, sinks and fades.</summary>
        private const float IconRise = 1.2f,
            IconHover = 0.6f,
            IconFrom = 0.04f,
            IconPopSeconds = 0.38f,
            IconLeaves = 0.9f,
            IconFall = 0.9f;

        /// <summary>The glow half-breathes up and settles out.</summary>
        private const float GlowRise = 0.12f,
            GlowFall = 0.45f;

        /// <summary>The burst: when it starts, how long it runs, how far it grows
        /// and how strongly it begins.</summary>
        private const float BurstFrom = 0.02f,
            BurstSeconds = 0.55f,
            BurstGrowth = 0.32f,
            BurstStrength = 0.75f;

        /// <summary>The ring: when it starts, how long it runs and how far it grows.</summary>
        private const float RingFrom = 0.04f,
            RingSeconds = 0.6f,
            RingGrowth = 0.45f;

        /// <summary>The sheen opens just before the glow leaves its peak, and runs
        /// across the face while the golden light is still full - so it reads as
        /// part of the same line rather than a highlight waiting to come on.</summary>
        private const float SheenFrom = 0.12f,
            SheenTo = 0.8f;

        /// <summary>How many laps the glow's sweep makes round the rim over the
        /// show, and how bright it runs.</summary>
        private const float RimLaps = 2f,
            RimGain = 3f;

        /// <summary>When the first sparks leave the rim, and how long one flies.</summary>
        private const float SparkFrom = 0.08f,
            SparkSeconds = 0.9f;

        /// <summary>How far the plates stand off the card's faces.</summary>
        private const float Lift = 0.003f;

        /// <summary>How far either side of the face the sheen travels.</summary>
        private const float SweepReach = 0.9f;

        private const string LiveFrontShader = "Badlands/Live Card Front";

        private static readonly int Colour = Shader.PropertyToID("_Color");
        private static readonly int Placed = Shader.PropertyToID("_MainTex_ST");
        private static readonly int Sweep = Shader.PropertyToID("_Sweep");
        private static readonly int SweepGain = Shader.PropertyToID("_SweepGain");
        private static readonly int Opacity = Shader.PropertyToID("_Alpha");
        private static readonly int SourceBlend = Shader.PropertyToID("_SrcBlend");
        private static readonly int DestinationBlend = Shader.PropertyToID("_DstBlend");
        private static readonly int DepthWrite = Shader.PropertyToID("_ZWrite");
        private static readonly int DepthTest = Shader.PropertyToID("_ZTest");

        public float Elapsed { get; private set; } = -1f;

        /// <summary>Whether an activation is playing over the card now.</summary>
        public bool Activating { get { return Elapsed >= 0f && Elapsed < CardActivation.Seconds; } }

        public MeshRenderer GlowPlate { get { return glowFront; } }

        public MeshRenderer ShimmerPlate { get { return shimmerFront; } }

        /// <summary>The trigger whose mark the current show pops up, if any.</summary>
        public Trigger? Marking { get { return marking; } }

        public MeshRenderer Icon { get { return iconInk; } }

        public MeshRenderer Burst { get { return burst; } }

        private DuelPresenter board;

        /// <summary>Where the mark of a trigger is found under Resources.</summary>
        public static string TriggerMarkResource(Trigger trigger)
        {
            return "Duel/marks/" + TriggerMarkPrefix + trigger.ToString().ToLowerInvariant();
        }

        /// <summary>
        /// Hands the activation the board it lies on and the kit it draws from.
        /// </summary>
        internal void Draws(DuelPresenter presenter, CardActivation.Kit drawnWith)
        {
            this.board = presenter;
            this.kit = drawnWith;
        }

        public void Activate()
        {
            Activate(null);
        }

        /// <summary>
        /// Plays the show from its beginning, popping up the mark of
        /// <paramref name="trigger"/> over the card when there is one.
        /// </summary>
        public void Activate(Trigger? trigger)
        {
            // Build must come before TakeTheFaces, which writes to the burst renderer that Build
            // makes.
            Build();
            // Takes fresh copies of the card's faces every play, so a card whose look changed
            // since the last show bursts as it looks now.
            TakeTheFaces();
            marking = trigger;
            if (trigger.HasValue)
            {
                Kit.Mark drawn = kit.MarkOf(trigger.Value);
                iconInk.sharedMaterial = drawn.Ink;
                iconShadow.sharedMaterial = drawn.Shadow;
            }
            // Poses the first frame at once so the show is on screen in the same frame it is asked
            // for.
            Pose(0f);
        }

        /// <summary>
        /// Lays the show out at <paramref name="seconds"/>.
        /// </summary>
        public void Pose(float seconds)
        {
            // Set before the range check, so a time out of range is written and then turned back
            // to -1 below.
            Elapsed = seconds;

            // Past its own end the activation puts itself away.
            if (seconds < 0f || seconds >= Seconds)
            {
                Elapsed = -1f;
                // Plates may not be built yet when a card is posed out of range before it ever
                // played.
                if (plates != null) plates.SetActive(false);
                return;
            }

            Build();
            plates.SetActive(true);
            // One block, reused for every renderer; each use clears it first so one plate's values
            // never leak into the next.
            block = block ?? new MaterialPropertyBlock();

            // Rises over the first 0.12 s and falls over the last 0.45 s; the smaller of the two
            // wins, so at 1.0 s the fall gives Smooth(0.4/0.45), about 0.97, while the rise is
            // already 1.
            float light = Mathf.Min(Smooth(seconds / GlowRise), Smooth((Seconds - seconds) / GlowFall));

            block.Clear();
            block.SetColor(Colour, new Color(1f, 1f, 1f, light));
            // Starts at a quarter turn's half (pi/4) and, eased, ends RimLaps full turns further
            // on, so the sweep slows as the show closes instead of stopping dead.
            block.SetFloat(Sweep, Mathf.PI / 4f + RimLaps * 2f * Mathf.PI * Ease(seconds / Seconds));
            block.SetFloat(SweepGain, RimGain);
            glowFront.SetPropertyBlock(block);
            glowBack.SetPropertyBlock(block);

            // The burst: a copy of the card's own faces that grows away and
            // goes out.
            float burstAt = (seconds - CardActivation.BurstFrom) / BurstSeconds;
            // With no faces copied there is nothing to draw, so the burst stays off for the whole
            // show.
            bool bursting = burstAt >= 0f && burstAt < 1f && burstFaces.Count > 0;
            burst.gameObject.SetActive(bursting);
            if (bursting)
            {
                float reach = 1f + CardActivation.BurstGrowth * Ease(burstAt);
                burst.transform.localScale = new Vector3(reach, reach, 1f);
                block.Clear();
                // The burst fades with the square of what is left of it: at halfway it is 0.75 *
                // 0.25, about 0.19.
                block.SetColor(Colour, new Color(1f, 0.95f, 0.85f, CardActivation.BurstStrength * (1f - burstAt) * (1f - burstAt)));
                burst.SetPropertyBlock(block);
            }

            float ringAt = (seconds - CardActivation.RingFrom) / CardActivation.RingSeconds;
            bool ringing = ringAt >= 0f && ringAt < 1f;
            ringFront.gameObject.SetActive(ringing);
            if (ringing)
            {
                float reach = 1f + CardActivation.RingGrowth * Ease(ringAt);
                ringFront.transform.localScale = new Vector3(reach, reach, 1f);
                block.Clear();
                // Fades in over the first tenth of its run, so it does not pop on at full
                // strength, then falls off in a straight line to nothing.
                block.SetColor(Colour, new Color(1f, 1f, 1f, (1f - ringAt) * Smooth(ringAt / 0.1f)));
                ringFront.SetPropertyBlock(block);
            }

            // Runs from 0 at SheenFrom to 1 at SheenTo; outside that range it is negative or above
            // 1, and the sheen's alpha is held at zero.
            float sheenAt = (seconds - SheenFrom) / (SheenTo - SheenFrom);
            block.Clear();
            // A sine hump: nothing at either end of the sweep, full at its middle.
            block.SetColor(Colour, new Color(1f, 1f, 1f, sheenAt >= 0f && sheenAt <= 1f ? Mathf.Sin(sheenAt * Mathf.PI) : 0f));
            // Only the texture offset moves; the band slides from SweepReach to -SweepReach across
            // the face. Smooth clamps, so before and after the sheen it rests at one end.
            block.SetVector(Placed, new Vector4(1f, 1f, Mathf.Lerp(SweepReach, -SweepReach, Smooth(sheenAt)), 0f));
            shimmerFront.SetPropertyBlock(block);
            shimmerBack.SetPropertyBlock(block);

            Spark(seconds);
            Mark(seconds, light);
        }

        private void Update()
        {
            // Only in play mode; in the editor the show is laid out by calling Pose directly.
            if (Application.isPlaying && Activating)
                Pose(Elapsed + Time.deltaTime);
        }

        /// <summary>Everything the activation draws, parented under the card and
        /// switched off between shows.</summary>
        private GameObject plates;

        /// <summary>One glow plate in front of the card and one behind it, so the
        /// glow is seen from whichever side is up.</summary>
        private MeshRenderer glowFront, glowBack;

        /// <summary>A ring that grows outwards from the card's rim.</summary>
        private MeshRenderer ringFront;

        /// <summary>The sheen, once per face.</summary>
        private MeshRenderer shimmerFront, shimmerBack;

        private MeshRenderer burst;

        private MaterialPropertyBlock block;

        /// <summary>The sparks, their renderers, and each one's path.</summary>
        private readonly List<Transform> sparks = new List<Transform>();
        private readonly List<MeshRenderer> sparkPlates = new List<MeshRenderer>();
        private readonly List<Vector4> sparkPaths = new List<Vector4>();

        /// <summary>The copies taken of the card's faces for the burst.</summary>
        private readonly List<Material> burstFaces = new List<Material>();

        private LiveCardCache burstCache;

        /// <summary>
        /// Stands the plates up under the card once; later calls find them there.
        /// </summary>
        private void Build()
        {
            // Everything below is made once; the sparks would otherwise pile up in their lists on
            // every call.
            if (plates != null) return;

            plates = new GameObject("Activation") { hideFlags = HideFlags.DontSave };
            plates.transform.SetParent(transform, false);
            BoardCards.Under(plates, transform);

            // Half the card's thickness puts a plate on the face; Lift stands it just off so it
            // does not fight the face for depth.
            float away = board.CardThickness / 2f + Lift;
            glowFront = Plate("Activation glow", kit.GlowShape, kit.Glow, new Vector3(0f, 0f, -away), Quaternion.identity);
            glowBack = Plate("Activation glow, back", kit.GlowShape, kit.Glow, new Vector3(0f, 0f, away), Quaternion.Euler(0f, 180f, 0f));
            // Each plate stands a little further off than the last (ring 0.002, sheen 0.001, burst
            // 0.004, sparks 0.006), which fixes which draws over which at the same spot.
            ringFront = Plate("Activation ring", kit.RingShape, kit.Ring, new Vector3(0f, 0f, -(away + 0.002f)), Quaternion.identity);
            shimmerFront = Plate("Activation sheen", kit.FaceShape, kit.Shimmer, new Vector3(0f, 0f, -(away + 0.001f)), Quaternion.identity);
            shimmerBack = Plate("Activation sheen, back", kit.FaceShape, kit.Shimmer, new Vector3(0f, 0f, away + 0.001f), Quaternion.Euler(0f, 180f, 0f));

            // The burst takes the card's own mesh and faces each time it plays.
            var burstPlate = new GameObject("Activation burst") { hideFlags = HideFlags.DontSave };
            burstPlate.transform.SetParent(plates.transform, false);
            BoardCards.Under(burstPlate, plates.transform);
            burstPlate.transform.localPosition = new Vector3(0f, 0f, -(away + 0.004f));
            burstPlate.AddComponent<MeshFilter>();
            burst = burstPlate.AddComponent<MeshRenderer>();
            Quiet(burst);

            // The mark that pops over the card, with its light and its shadow.
            var markPlate = new GameObject("Activation mark") { hideFlags = HideFlags.DontSave };
            markPlate.transform.SetParent(plates.transform, false);
            BoardCards.Under(markPlate, plates.transform);
            icon = markPlate.transform;
            iconHalo = Plate("Activation mark light", kit.SparkShape, kit.Halo, Vector3.zero, Quaternion.identity);
            iconHalo.transform.SetParent(icon, false);
            iconHalo.transform.localScale = new Vector3(1.9f, 1.9f, 1f);

            iconShadow = Plate("Activation mark shadow", kit.SparkShape, null, Vector3.zero, Quaternion.identity);
            iconShadow.transform.SetParent(icon, false);
            iconShadow.transform.localPosition = new Vector3(0.03f, -0.06f, 0.15f);

            iconInk = Plate("Activation mark", kit.SparkShape, null, Vector3.zero, Quaternion.identity);
            iconInk.transform.SetParent(icon, false);
            iconInk.transform.localPosition = new Vector3(0f, 0f, -0.002f);

            // A fixed seed gives every card the same spark layout, and the same one each run.
            var random = new System.Random(7);
            for (int i = 0; i < Sparks; i++)
            {
                var spark = Plate("Activation spark " + i, kit.SparkShape, kit.Spark, new Vector3(0f, 0f, -(away + 0.006f)), Quaternion.identity);
                sparks.Add(spark.transform);
                sparkPlates.Add(spark);

                // Where a spark waits on the rim, how far it flies, when it
                // goes, and the size it leaves as: spread out, and not every
                // spark at once.
                sparkPaths.Add(new Vector4(
                    (i + (float)random.NextDouble() * 0.6f) / (float)Sparks,
                    (float)random.NextDouble(), // how far
                    (float)random.NextDouble(), // when
                    (float)random.NextDouble()  // how big
                ));
            }
        }

        private MeshRenderer Plate(string called, Mesh shape, Material drawn, Vector3 at, Quaternion turned)
        {
            var plate = new GameObject(called) { hideFlags = HideFlags.DontSave };
            plate.transform.SetParent(plates.transform, false);
            BoardCards.Under(plate, plates.transform);
            plate.transform.localPosition = at;
            plate.transform.localRotation = turned;
            plate.AddComponent<MeshFilter>().sharedMesh = shape;
            var drawing = plate.AddComponent<MeshRenderer>();
            drawing.sharedMaterial = drawn;
            Quiet(drawing);
            return drawing;
        }

        private static void Quiet(MeshRenderer plate)
        {
            plate.shadowCastingMode = ShadowCastingMode.Off;
            plate.receiveShadows = false;
            plate.lightProbeUsage = LightProbeUsage.Off;
            plate.reflectionProbeUsage = ReflectionProbeUsage.Off;
        }

        /// <summary>
        /// The mark of the trigger that set the card off: it pops up above the
        /// card, sits in its light while the glow is on, then shrinks, sinks and
        /// fades. Nothing shows when the show carries no trigger.
        /// </summary>
        private Transform icon;
        private MeshRenderer iconInk;
        private MeshRenderer iconShadow;
        private MeshRenderer iconHalo;

        /// <summary>The trigger whose mark the current show pops up.</summary>
        private Trigger? marking;

        /// <summary>The kit it draws from - owned by whoever started the board's
        /// animations and lent here.</summary>
        private Kit kit;

        private void OnDestroy()
        {
            Forget();
        }

        private void Spark(float seconds)
        {
            float half = board.CardWidth / 2f;
            float tall = board.CardHeight / 2f;
            for (int i = 0; i < sparks.Count; i++)
            {
                Vector4 path = sparkPaths[i];
                // Starts are staggered over 0.35 s from SparkFrom, and bigger sparks fly longer:
                // flight runs from 0.7 to 1.0 of SparkSeconds.
                float from = SparkFrom + path.z * 0.35f;
                float at = (seconds - from) / (SparkSeconds * (0.7f + 0.3f * path.w));
                bool flying = at >= 0f && at < 1f;
                sparks[i].gameObject.SetActive(flying);
                if (flying)
                {
                    Vector2 rim = OnTheRim(path.x, half, tall);
                    // Flies outward from the centre through its rim point, plus a lift upward, so
                    // every spark drifts up as well as away.
                    Vector2 flight = rim.normalized * (0.35f + 0.5f * path.y) + new Vector2(0f, 0.6f + 0.5f * path.w);
                    Vector2 now = rim + flight * Ease(at);
                    sparks[i].localPosition = new Vector3(now.x, now.y, sparks[i].localPosition.z);
                    // The sine swells each spark from nothing and back to nothing over its flight.
                    float size = Kit.SparkSize * (0.55f + 0.45f * path.w) * Mathf.Sin(Mathf.Clamp01(at) * Mathf.PI);
                    sparks[i].localScale = new Vector3(size, size, 1f);
                    // Turns up to a quarter turn over the flight, half of them each way.
                    sparks[i].localRotation = Quaternion.Euler(0f, 0f, 90f * at * (path.y > 0.5f ? 1f : -1f));
                    float twinkle = 0.65f + 0.35f * Mathf.Cos(seconds * 22f + path.x * 40f);
                    block.Clear();
                    block.SetColor(Colour, new Color(1f, 1f, 1f, twinkle * (1f - at * at)));
                    sparkPlates[i].SetPropertyBlock(block);
                }
            }
        }

        /// <summary>
        /// The point <paramref name="along"/> of the way round a rectangle of
        /// half-width <paramref name="half"/> and half-height <paramref name="tall"/>,
        /// starting at its bottom-left corner.
        /// </summary>
        private static Vector2 OnTheRim(float along, float half, float tall)
        {
            // The perimeter of the rectangle; 'along' is turned into a distance round it and
            // walked side by side: bottom, right, top, left.
            float round = 4f * (half + tall);
            // Repeat wraps values of 1 or more back to the start, so a spark offset past 1 lands
            // back on the bottom edge.
            float left = Mathf.Repeat(along, 1f) * round;
            if (left < 2f * half)
                return new Vector2(-half + left, -tall);
            left -= 2f * half;
            if (left < 2f * tall)
                return new Vector2(half, -tall + left);
            left -= 2f * tall;
            if (left < 2f * half)
                return new Vector2(half - left, tall);
            left -= 2f * half;
            return new Vector2(-half, tall - left);
        }

        /// <summary>
        /// Copies the card's own mesh and faces onto the burst, drawn see-through
        /// and over everything.
        /// </summary>
        private void TakeTheFaces()
        {
            // Drops the copies of the previous play before taking new ones, so each card holds at
            // most one set.
            Forget();
            var shape = GetComponent<MeshFilter>();
            var drawing = GetComponent<MeshRenderer>();
            if (shape == null || drawing == null || shape.sharedMesh == null)
            {
                // A card with no mesh of its own gives the burst nothing to show; burstFaces stays
                // empty, and Pose keeps the burst off.
                burst.GetComponent<MeshFilter>().sharedMesh = null;
                return;
            }

            burst.GetComponent<MeshFilter>().sharedMesh = shape.sharedMesh;
            Material[] faces = drawing.sharedMaterials;
            // Same length as the card's materials so each copy lines up with its submesh; a null
            // face leaves a null slot there.
            var copies = new Material[faces.Length];
            for (int i = 0; i < faces.Length; i++)
            {
                if (faces[i] == null) continue;

                var copy = new Material(faces[i]) { name = faces[i].name + " (burst)", hideFlags = HideFlags.DontSave };
                // The card's first face is drawn with the live front shader in place of the holo
                // one.
                if (i == 0 && copy.shader.name == "Badlands/Live Card Holo")
                    copy.shader = Shader.Find(LiveFrontShader);
                copy.SetFloat(Opacity, 1f);
                // Additive blending with no depth write and an Always depth test, so the burst
                // glows over everything in its queue.
                copy.SetFloat(SourceBlend, (float)BlendMode.SrcAlpha);
                copy.SetFloat(DestinationBlend, (float)BlendMode.One);
                copy.SetFloat(DepthWrite, 0f);
                copy.SetFloat(DepthTest, (float)CompareFunction.Always);
                copy.renderQueue = Kit.BurstQueue;
                // The first face is bound to the card's live cache so the burst shows the same
                // live picture; Forget unbinds it.
                if (i == 0 && LiveFace != null)
                {
                    burstCache = LiveFace;
                    burstCache.Bind(copy);
                }
                burstFaces.Add(copy);
                copies[i] = copy;
            }
            burst.sharedMaterials = copies;
        }

        private LiveCardCache LiveFace
        {
            get
            {
                var model = GetComponent<CardModel>();
                // A card model's own cache comes first; the staged face is used only where there
                // is no model.
                return model != null ? model.LiveCache : StagedFace;
            }
        }

        internal LiveCardCache StagedFace { get; set; }

        /// <summary>Lets go of the copies taken for the burst.</summary>
        private void Forget()
        {
            foreach (Material face in burstFaces)
            {
                // Unbinds from the cache the copies were bound to, then retires every copy.
                if (burstCache != null)
                    burstCache.Unbind(face);
                DuelPresenter.Retire(face);
            }
            burstCache = null;
            burstFaces.Clear();
        }

        private void Mark(float seconds, float glow)
        {
            // The mark only shows when the show carries a trigger, and only from IconFrom on.
            bool shown = marking.HasValue && seconds >= IconFrom;
            icon.gameObject.SetActive(shown);
            if (!shown) return;

            // An overshoot into place rather than a slide into it.
            float grow = BackOut((seconds - IconFrom) / IconPopSeconds);
            // Leaving runs from 0 at IconLeaves to 1 half a second later; by 1.4 s it is 1, so the
            // mark ends at 0.55 of its size, fully faded.
            float leaving = Smooth((seconds - IconLeaves) / 0.5f);

            float to = IconSize * grow * Mathf.Lerp(1f, 0.55f, leaving);
            float shade = 1f - leaving;

            // The mark stands upright with the board the card lies on, or with
            // the card itself when it lies elsewhere.
            Quaternion core = transform.IsChildOf(board.transform) ? board.transform.rotation : transform.rotation;

            // Up and back are brought into the card's own space because the mark is parented under
            // the card.
            Vector3 up = transform.InverseTransformDirection(core * Vector3.up).normalized;
            Vector3 back = transform.InverseTransformDirection(core * Vector3.back).normalized;
            float out_ = board.CardThickness / 2f + CardActivation.Lift;
            // Starts 0.35 below its place and rises as it grows in, then sinks by IconFall as it
            // leaves.
            float rise = board.CardHeight / 2f + IconRise - 0.35f * (1f - Mathf.Clamp01(grow)) - IconFall * leaving;

            float place = rise;
            icon.localPosition = up * place + back * (out_ + CardActivation.IconHover);
            // Undoes the card's turn and applies the chosen one, so the mark ends up turned as
            // 'core' in the world.
            icon.localRotation = Quaternion.Inverse(transform.rotation) * core;
            icon.localScale = new Vector3(to, to, 1f);

            block.Clear();
            block.SetColor(Colour, new Color(Kit.IconInk.r, Kit.IconInk.g, Kit.IconInk.b, shade));
            iconInk.SetPropertyBlock(block);
            block.Clear();
            block.SetColor(Colour, new Color(0f, 0f, 0f, 0.85f * shade));
            iconShadow.SetPropertyBlock(block);

            block.Clear();
            // The mark's light never drops below 0.4 while the glow dies out, so the mark still
            // reads at the end.
            block.SetColor(Colour, new Color(1f, 1f, 1f, shade * Mathf.Max(glow, 0.4f)));
            iconHalo.SetPropertyBlock(block);
        }

        private static float BackOut(float x)
        {
            x = Mathf.Clamp01(x);
            float back = x - 1f;
            // Slightly above 1 for a while: near x = 0.8 it gives about 1.07 before settling to 1
            // at x = 1.
            return 1f + back * back * (3.2f * back + 2.2f);
        }

        private static float Smooth(float x)
        {
            x = Mathf.Clamp01(x);
            return x * x * (3f - 2f * x);
        }

        private static float Ease(float x)
        {
            x = Mathf.Clamp01(x);
            // A cubic ease-out: quick at the start, slow at the end; at halfway it is 0.875.
            return 1f - (1f - x) * (1f - x) * (1f - x);
        }

        /// <summary>
        /// The meshes, pictures and materials every card's activation draws with,
        /// made once per board and shared.
        /// </summary>
        internal sealed class Kit : IDisposable
        {
            /// <summary>
            /// How far each picture reaches past the card's edges.
            /// </summary>
            internal const float GlowReach = 1.1f;
            internal const float SparkSize = 0.55f;
            internal const float HaloReach = 1.9f;
            /// <summary>
            /// Queues in the 3100s set draw order among the see-through plates: burst, sheen,
            /// spark, then halo, mark shadow, mark ink.
            /// </summary>
            private const int HaloQueue = 3118;
            private const int IconShadowQueue = 3119;
            private const int IconQueue = 3120;
            internal const int BurstQueue = 3105;
            private const float GlowGain = 2.2f;
            private const float GlowSpread = 2.4f;
            private const float RingReach = 0.5f;
            private const string UnlitShader = "Badlands/Card Unlit";
            private const int ShimmerQueue = 3106;
            private const int SparkQueue = 3107;
            private const int BandTexels = 256;
            private const int SparkTexels = 64;

            internal static readonly Color GlowColour = new Color32(255, 226, 150, 255);
            internal static readonly Color RingColour = new Color32(255, 240, 200, 255);
            internal static readonly Color IconInk = new Color32(255, 246, 226, 255);

            private static readonly int Opacity = Shader.PropertyToID("_Alpha");
            private static readonly int SourceBlend = Shader.PropertyToID("_SrcBlend");
            private static readonly int DestinationBlend = Shader.PropertyToID("_DstBlend");
            private static readonly int DepthWrite = Shader.PropertyToID("_ZWrite");

            private readonly Texture2D glowPicture;
            private readonly Texture2D ringPicture;
            private readonly Texture2D bandPicture;
            private readonly Texture2D sparkPicture;
            private readonly Texture2D haloPicture;
            private readonly Dictionary<Trigger, Mark> marks = new Dictionary<Trigger, Mark>();

            internal Kit(DuelPresenter board)
            {
                float width = board.CardWidth;
                float height = board.CardHeight;
                // The corner radius is capped at half the shorter side, so the rounded rectangle
                // stays well formed.
                float corner = Mathf.Clamp(board.CornerRadius, 0f, Mathf.Min(width, height) / 2f);
                float glowWidth = width + 2f * GlowReach;
                float glowHeight = height + 2f * GlowReach;

                GlowShape = Square(glowWidth, glowHeight, "Activation glow");
                RingShape = Square(width + 2f * RingReach, height + 2f * RingReach, "Activation ring");
                FaceShape = Square(width, height, "Activation sheen");
                SparkShape = Square(1f, 1f, "Activation spark");

                glowPicture = CardHighlight.Kit.Picture(width, height, corner, GlowColour, 0.6f, "activation", GlowReach, GlowSpread);
                Glow = CardHighlight.Kit.Glow(glowPicture, glowWidth / glowHeight, GlowGain, "Card glow, activation");
                ringPicture = CardHighlight.Kit.Picture(width, height, corner, RingColour, 0.9f, "activation ring", RingReach, 0.35f);
                Ring = CardHighlight.Kit.Glow(ringPicture, (width + 2f * RingReach) / (height + 2f * RingReach), 1.6f, "Card glow, activation ring");
                bandPicture = BandPicture();
                Shimmer = Added(bandPicture, ShimmerQueue, "Card sheen, activation");
                sparkPicture = SparkPicture();
                Spark = Added(sparkPicture, SparkQueue, "Card spark, activation");
                haloPicture = HaloPicture();
                Halo = Added(haloPicture, HaloQueue, "Card mark light, activation");
            }

            internal Mesh GlowShape { get; }
            internal Mesh RingShape { get; }
            internal Mesh FaceShape { get; }
            internal Mesh SparkShape { get; }
            internal Material Glow { get; }
            internal Material Ring { get; }
            internal Material Shimmer { get; }
            internal Material Spark { get; }
            internal Material Halo { get; }

            /// <summary>
            /// The ink and shadow materials of a trigger's mark, loaded from
            /// Resources the first time that trigger is asked for.
            /// </summary>
            internal Mark MarkOf(Trigger trigger)
            {
                Mark found;
                if (marks.TryGetValue(trigger, out found))
                    return found;

                string resource = CardActivation.TriggerMarkResource(trigger);
                Texture2D ink = Resources.Load<Texture2D>(resource);
                Texture2D shadow = Resources.Load<Texture2D>(resource + "-shadow");
                // A missing mark or shadow throws, and it is not cached, so every later ask for
                // that trigger throws again.
                if (ink == null || shadow == null)
                    throw new InvalidOperationException("there is no texture at Resources/" + resource + " or its shadow, so an " + trigger + " effect has no mark to pop over its card. It is baked from the user's own SVG by Badlands/Bake the duel's table marks");

                found = new Mark
                {
                    Ink = Blended(ink, IconQueue, trigger + " mark, activation"),
                    Shadow = Blended(shadow, IconShadowQueue, trigger + " mark shadow, activation")
                };
                marks[trigger] = found;
                return found;
            }

            /// <summary>
            /// Retires everything the kit made; the cards lent it only borrow these and must not
            /// use them after.
            /// </summary>
            public void Dispose()
            {
                DuelPresenter.Retire(Glow);
                DuelPresenter.Retire(Ring);
                DuelPresenter.Retire(Shimmer);
                DuelPresenter.Retire(Spark);
                DuelPresenter.Retire(Halo);
                DuelPresenter.Retire(haloPicture);
                foreach (Mark mark in marks.Values)
                {
                    DuelPresenter.Retire(mark.Ink);
                    DuelPresenter.Retire(mark.Shadow);
                }
                marks.Clear();
                DuelPresenter.Retire(glowPicture);
                DuelPresenter.Retire(ringPicture);
                DuelPresenter.Retire(bandPicture);
                DuelPresenter.Retire(sparkPicture);
                DuelPresenter.Retire(GlowShape);
                DuelPresenter.Retire(RingShape);
                DuelPresenter.Retire(FaceShape);
                DuelPresenter.Retire(SparkShape);
            }

            private static Material Blended(Texture2D picture, int queue, string called)
            {
                Material material = Added(picture, queue, called);
                // The marks are blended over what is behind them rather than added, so dark ink
                // and a dark shadow still show.
                material.SetFloat(DestinationBlend, (float)BlendMode.OneMinusSrcAlpha);
                return material;
            }

            private static Material Added(Texture2D picture, int queue, string called)
            {
                var material = new Material(Shader.Find(UnlitShader)) { name = called, hideFlags = HideFlags.DontSave };
                material.mainTexture = picture;
                material.color = Color.white;
                material.renderQueue = queue;
                material.SetFloat(Opacity, 1f);
                material.SetFloat(SourceBlend, (float)BlendMode.SrcAlpha);
                material.SetFloat(DestinationBlend, (float)BlendMode.One);
                material.SetFloat(DepthWrite, 0f);
                return material;
            }

            /// <summary>A soft round light for behind the mark.</summary>
            private static Texture2D HaloPicture()
            {
                var picture = new Texture2D(SparkTexels, SparkTexels, TextureFormat.RGBA32, true)
                {
                    name = "Card mark light",
                    hideFlags = HideFlags.DontSave,
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Trilinear
                };
                var pixels = new Color32[SparkTexels * SparkTexels];
                for (int row = 0; row < SparkTexels; row++)
                {
                    float y = (row + 0.5f) / SparkTexels * 2f - 1f;
                    for (int column = 0; column < SparkTexels; column++)
                    {
                        float x = (column + 0.5f) / SparkTexels * 2f - 1f;
                        float distance = Mathf.Sqrt(x * x + y * y);
                        // The Gaussian gives a soft middle; the clamp forces it to zero over the
                        // last 0.15 of the radius, so nothing is cut off by the square's edge.
                        float strength = Mathf.Exp(-distance * distance * 4.5f) * Mathf.Clamp01((1f - distance) / 0.15f);
                        Color colour = Color.Lerp(GlowColour, Color.white, strength * 0.5f);
                        colour.a = 0.8f * strength;
                        pixels[row * SparkTexels + column] = colour;
                    }
                }
                picture.SetPixels32(pixels);
                picture.Apply(true, true);
                return picture;
            }

            /// <summary>A slanted bright band, warm on one side and cool on the
            /// other, for the sheen to slide across the face.</summary>
            private static Texture2D BandPicture()
            {
                var picture = new Texture2D(BandTexels, BandTexels, TextureFormat.RGBA32, false)
                {
                    name = "Card sheen band",
                    hideFlags = HideFlags.DontSave,
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear
                };
                var warm = new Color(1f, 0.78f, 0.35f);
                var cool = new Color(0.55f, 0.8f, 1f);
                var pixels = new Color32[BandTexels * BandTexels];
                for (int row = 0; row < BandTexels; row++)
                {
                    float v = (row + 0.5f) / BandTexels;
                    for (int column = 0; column < BandTexels; column++)
                    {
                        float u = (column + 0.5f) / BandTexels;
                        // The band runs slanted: its centre line moves across 0.45 of the width
                        // for each full height.
                        float off = u - 0.5f - (v - 0.5f) * 0.45f;
                        float core = Mathf.Exp(-(off * off) / 0.00125f);
                        float wide = Mathf.Exp(-(off * off) / 0.0288f);
                        // Fades to nothing within 0.04 of each side edge, so the band's ends do
                        // not stop sharply where the texture clamps.
                        float edge = Mathf.Clamp01(Mathf.Min(u, 1f - u) / 0.04f);
                        float strength = Mathf.Clamp01(core + 0.6f * wide) * edge;
                        // Cool on one side of the band, warm on the other, and white in its core.
                        Color colour = Color.Lerp(off > 0f ? warm : cool, Color.white, core);
                        colour.a = strength;
                        pixels[row * BandTexels + column] = colour;
                    }
                }
                picture.SetPixels32(pixels);
                picture.Apply(false, true);
                return picture;
            }

            /// <summary>A four-pointed star with a bright core.</summary>
            private static Texture2D SparkPicture()
            {
                var picture = new Texture2D(SparkTexels, SparkTexels, TextureFormat.RGBA32, true)
                {
                    name = "Card spark",
                    hideFlags = HideFlags.DontSave,
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Trilinear
                };
                var pixels = new Color32[SparkTexels * SparkTexels];
                for (int row = 0; row < SparkTexels; row++)
                {
                    float y = (row + 0.5f) / SparkTexels * 2f - 1f;
                    for (int column = 0; column < SparkTexels; column++)
                    {
                        float x = (column + 0.5f) / SparkTexels * 2f - 1f;
                        float distance = Mathf.Sqrt(x * x + y * y);
                        float rays = Mathf.Exp(-Mathf.Abs(x) * 14f) * Mathf.Clamp01(1f - Mathf.Abs(y))
                            + Mathf.Exp(-Mathf.Abs(y) * 14f) * Mathf.Clamp01(1f - Mathf.Abs(x));
                        float core = Mathf.Exp(-distance * distance * 30f);
                        float haze = 0.35f * Mathf.Exp(-distance * distance * 6f);
                        // The clamp brings alpha to zero over the last 0.1 of the radius, so the
                        // rays do not reach the square's corners.
                        float strength = Mathf.Clamp01(rays + core + haze) * Mathf.Clamp01((1f - distance) / 0.1f);
                        Color colour = Color.Lerp(new Color(1f, 0.82f, 0.45f), Color.white, Mathf.Clamp01(core + rays));
                        colour.a = strength;
                        pixels[row * SparkTexels + column] = colour;
                    }
                }
                picture.SetPixels32(pixels);
                picture.Apply(true, true);
                return picture;
            }

            private static Mesh Square(float across, float up, string called)
            {
                float half = across / 2f;
                float tall = up / 2f;
                var mesh = new Mesh { name = called, hideFlags = HideFlags.DontSave };
                mesh.vertices = new[]
                {
                    new Vector3(-half, -tall, 0f), new Vector3(half, -tall, 0f),
                    new Vector3(half, tall, 0f), new Vector3(-half, tall, 0f)
                };
                mesh.uv = new[]
                {
                    new Vector2(0f, 0f), new Vector2(1f, 0f),
                    new Vector2(1f, 1f), new Vector2(0f, 1f)
                };
                mesh.normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back };
                // Wound so the faces look toward -z, the side the normals point to.
                mesh.triangles = new[] { 0, 2, 1, 0, 3, 2 };
                mesh.RecalculateBounds();
                return mesh;
            }

            internal struct Mark
            {
                internal Material Ink;
                internal Material Shadow;
            }
        }
    }
}
