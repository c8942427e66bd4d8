using System;
using System.Collections.Generic;
using Badlands.Client.Wire;
using Badlands.Unity.Presentation.LiveCard;
using UnityEngine;

namespace Badlands.Unity.Presentation
{
    /// <summary>
    /// Shows a played card to the viewer: a drawing of the card held in front of
    /// the camera, risen from where the card stands and set back down afterwards.
    /// </summary>
    /// <remarks>
    /// The drawing is a child of the camera, so every coordinate below is read
    /// through the camera's own space; the card's own renderers are switched
    /// off while it is being shown.
    /// </remarks>
    public sealed class CastStage : IDisposable
    {
        // One play being shown or waiting to be: the card, the pile it lands
        // on, and the trigger behind it.
        struct Casting
        {
            internal Casting(
                CardEntity entity,
                Transform pile,
                Trigger? trigger)
            {
                Entity = entity;
                Pile = pile;
                Trigger = trigger;
            }
            internal Trigger? Trigger { get; }
            internal CardEntity Entity { get; }
            internal Transform Pile { get; }
        }
        // The camera the stage hangs from, the presenter it draws for, the
        // stage's root and the card drawn on it.
        readonly Camera eye;
        readonly DuelPresenter board;
        readonly GameObject root;
        readonly GameObject card;
        // Read by: Advance, Begin, Land, Place. The current showing,
        // emptied when nothing waits.
        Casting showing;
        // Read by: Activate, Pose, Dispose. The controller on this stage's own card.
        readonly CardActivation activation;
        // Read by: Advance, Begin, Land. The showing has been begun.
        bool begun;
        // Read by: Advance. The current showing's arrival was produced by Cast in this
        // Advance pass; that same pass must wait before moving it.
        bool castThisStep;
        // Read by: Advance, Begin. Seconds the current showing has been going.
        float elapsed;
        // Read by: Place. Where the current showing rose from, in the
        // camera's space.
        Vector3 fromAt;
        Quaternion fromTurned;
        Vector3 fromSize;
        // Read by: Place, Begin. A showing with no pile returns to the card's
        // own place instead of landing on a pile. Decided once, when it begins.
        bool returning;
        // Read by: Cast, Next, Clear. Casts waiting their turn.
        readonly Queue<Casting> waiting = new Queue<Casting>();
        // Read by: Lift, Unlift. The card renderers switched off for the showing.
        readonly List<Renderer> lifted = new List<Renderer>();
        // Read by: Draw, Forget. The material copies the stage card draws with.
        readonly List<Material> copies = new List<Material>();
        // Read by: Draw, Forget. The live face the copies are bound to.
        LiveCardCache staged;
        /// <summary>
        /// Property ids are looked up once and shared by every copy that Draw makes.
        /// </summary>
        static readonly int Opacity = Shader.PropertyToID("_Alpha");
        static readonly int SourceBlend = Shader.PropertyToID("_SrcBlend");
        static readonly int DestinationBlend = Shader.PropertyToID("_DstBlend");
        static readonly int DepthWrite = Shader.PropertyToID("_ZWrite");
        static readonly int DepthTest = Shader.PropertyToID("_ZTest");
        /// <summary>The card being shown, or null.</summary>
        public CardEntity Showing => showing.Entity;
        /// <summary>The stage card's own transform.</summary>
        public Transform Card => card.transform;
        /// <summary>The controller on the stage card.</summary>
        public CardActivation Activation => activation;
        // Casts lined up behind the current showing.
        public int Waiting => waiting.Count;
        // Seconds into the showing's run, or -1 between showings.
        public float Elapsed => showing.Entity != null && begun ? elapsed : -1f;
        /// <summary>A showing's whole run: the rise, the hold and the fall together.</summary>
        public static float WholeSeconds => RisingSeconds + ShowingSeconds + FallingSeconds;
        // Fired when the current showing reaches its top, once per showing.
        public event Action<CardEntity> Activated;
        public const float HeightFraction = 0.32f;
        public const float AcrossFraction = 0.15f;
        public const float RisingSeconds = 0.4f;
        public const float ShowingSeconds = 1.65f;
        public const float FallingSeconds = 0.35f;
        /// <summary>
        /// About one fifteenth of a second, the most a single Advance may add to elapsed.
        /// </summary>
        const float LongestStep = 0.06666667f;
        const float Depth = 5f;
        // Inside the camera's own planes.
        const float ClipMargin = 0.05f;
        internal CastStage(Camera camera, DuelPresenter presenter, CardActivation.Kit drawnWith)
        {
            eye = camera ?? throw new ArgumentNullException(nameof(camera));
            board = presenter ?? throw new ArgumentNullException(nameof(presenter));
            // The stage lives on layer 6 and under the camera, so it moves with the view.
            root = new GameObject("cast stage") { layer = 6 };
            root.transform.SetParent(eye.transform, false);
            card = new GameObject("cast card");
            card.transform.SetParent(root.transform, false);
            BoardCards.Under(card, root.transform);
            card.AddComponent<MeshFilter>();
            card.AddComponent<MeshRenderer>();
            activation = card.AddComponent<CardActivation>();
            activation.Draws(presenter, drawnWith);
            // Kept hidden until a showing begins.
            root.SetActive(false);
        }
        /// <summary>Plays one declared play: standing, rising to the eye, and home.</summary>
        public void Cast(CardEntity entity, Transform pile, Trigger? trigger = null)
        {
            // Nothing to show, or nothing left to show it with.
            if (entity == null || entity.IsBlank || entity.Model == null) return;
            waiting.Enqueue(new Casting(entity, pile, trigger));
            // The first showing begins now; every later one lines up behind it.
            if (showing.Entity == null)
            {
                Next();
                // The showing is begun on the next Advance, not this frame's.
                castThisStep = true;
            }
        }
        /// <summary>True while the given card is the one being shown.</summary>
        public bool Shows(CardEntity entity) => entity != null && showing.Entity == entity;
        /// <summary>Moves the current showing on by the given seconds.</summary>
        // Read by: DuelPresenter.Advance, once per frame.
        public void Advance(float seconds)
        {
            // Nothing showing: leave it be.
            if (showing.Entity == null) return;
            if (!begun)
            {
                // castThisStep defers one pass where Cast and Advance meet in
                // the same frame.
                if (castThisStep) { castThisStep = false; return; }
                Begin();
                Place();
                return;
            }
            // The previous elapsed time lets the crossing into the top be seen exactly once per
            // showing.
            float before = elapsed;
            // Capped, so a frame after a hitch cannot carry a showing through
            // its own moments unseen.
            elapsed += Mathf.Clamp(seconds, 0f, LongestStep);
            // Fires on the step that crosses RisingSeconds, so Activated runs once even when steps
            // are uneven.
            if (before < RisingSeconds && elapsed >= RisingSeconds)
            {
                activation.Activate(showing.Trigger);
                Activated?.Invoke(showing.Entity);
            }
            // The pose is driven only for the first 1.4 s of the hold, which ends at 1.65 s.
            if (elapsed >= RisingSeconds && elapsed - RisingSeconds < 1.4f)
                activation.Pose(elapsed - RisingSeconds);
            // The whole run is 0.4 + 1.65 + 0.35 = 2.4 s; after that the next queued cast begins
            // in the same step without waiting.
            if (elapsed >= WholeSeconds)
            {
                Land();
                Next();
                if (showing.Entity != null)
                {
                    Begin();
                    Place();
                }
                return;
            }
            Place();
        }
        /// <summary>An abandoned showing: restored and simply dropped.</summary>
        public void Clear()
        {
            // The queue is emptied before Land so that nothing starts after the abandoned showing.
            waiting.Clear();
            castThisStep = false;
            Land();
        }
        /// <summary>As with Clear, and the whole stage's Unity objects with it.</summary>
        public void Dispose()
        {
            Clear();
            Forget();
            if (root != null) DuelPresenter.Retire(root);
        }
        void Next()
        {
            showing = waiting.Count > 0
                ? waiting.Dequeue()
                : new Casting();
            begun = false;
            elapsed = 0f;
            // The root is hidden only when the queue has run dry.
            if (showing.Entity == null) root.SetActive(false);
        }
        // The first pass of each showing's run.
        void Begin()
        {
            begun = true;
            elapsed = 0f;
            var eyed = eye.transform;
            var entityPose = showing.Entity.transform;
            // Read through the camera's own space.
            var scale = Vector3.Scale(entityPose.lossyScale, Inverse(eyed.lossyScale));
            // A card scaled to almost nothing grows from zero at the plate and never flies back to
            // its place.
            if (scale.sqrMagnitude < 1e-6f)
            {
                // No visible card to rise from: grow out of the plate itself.
                fromAt = OnPlate();
                fromTurned = Quaternion.identity;
                fromSize = Vector3.zero;
                returning = false;
            }
            else
            {
                fromAt = eyed.InverseTransformPoint(entityPose.position);
                fromTurned =
                    Quaternion.Inverse(eyed.rotation) * entityPose.rotation;
                fromSize = scale;
                // Returning is fixed here, so a pile that arrives mid-showing does not change
                // where the card goes.
                returning = showing.Pile == null;
            }
            Draw(showing.Entity.Model);
            root.SetActive(true);
            activation.Pose(-1f);
            // The real card is hidden only after the stage card is drawn and shown, so the card is
            // not missing for a frame.
            Lift();
        }
        void Land()
        {
            // Pose(-1) resets the controller before the showing's renderers come back on.
            activation.Pose(-1f);
            Unlift();
            showing = new Casting();
            begun = false;
            if (root != null) root.SetActive(false);
        }
        // The showing's place this frame: eased up onto the plate, held,
        // then back down.
        void Place()
        {
            // The card may have been rebuilt since last step, with its own
            // renderers drawn fresh.
            Lift();
            var plate = OnPlate();
            float growth = Grown();
            var eyed = eye.transform;
            var plotted = Vector3.one * growth;
            var arc = root.transform;
            if (elapsed < RisingSeconds)
            {
                // Up onto the plate, easing out.
                float t =
                    1f
                    - Mathf.Pow(
                        1f - Mathf.Clamp01(elapsed / RisingSeconds),
                        3f);
                arc.localPosition = Vector3.Lerp(fromAt, plate, t);
                arc.localRotation = Quaternion.Slerp(fromTurned, Quaternion.identity, t);
                arc.localScale = Vector3.Lerp(fromSize, plotted, t);
                return;
            }
            if (elapsed < RisingSeconds + ShowingSeconds)
            {
                arc.localPosition = plate;
                arc.localRotation = Quaternion.identity;
                arc.localScale = plotted;
                return;
            }
            // Back down: onto the pile where there is one, shrinking away.
            float fall = Mathf.Clamp01((elapsed - RisingSeconds - ShowingSeconds) / FallingSeconds);
            // Quadratic ease-in on the way down: halfway through the fall, back = 0.25.
            float back = fall * fall;
            var toPile = showing.Pile;
            Vector3 restedAt;
            Quaternion restedTurned;
            // A showing with no pile goes back to the card's own place, pose
            // and size instead.
            var backScale = Vector3.zero;
            if (toPile == null)
            {
                restedAt = plate;
                restedTurned = Quaternion.identity;
            }
            else
            {
                restedAt = eyed.InverseTransformPoint(toPile.position);
                restedTurned = Quaternion.Inverse(eyed.rotation) * toPile.rotation;
            }
            if (returning)
            {
                // The card's pose is read live each step, so a card that moved during the showing
                // is followed.
                var entityPose = showing.Entity.transform;
                restedAt = eyed.InverseTransformPoint(entityPose.position);
                restedTurned = Quaternion.Inverse(eyed.rotation) * entityPose.rotation;
                backScale = Vector3.Scale(entityPose.lossyScale, Inverse(eyed.lossyScale));
            }
            arc.localPosition = Vector3.Lerp(plate, restedAt, back);
            arc.localRotation = Quaternion.Slerp(Quaternion.identity, restedTurned, back);
            arc.localScale = Vector3.Lerp(plotted, backScale, back);
        }
        // Where on the plate a showing rests: left of centre, at the plate's
        // depth.
        Vector3 OnPlate()
        {
            float across = Band();
            float halfAcross = Half(across);
            return new Vector3(
                -0.7f * halfAcross * eye.aspect,
                0f,
                across);
        }

        /// <summary>
        /// The drawn card spans 0.64 of the plate's half-height, scaled by the presenter's card
        /// height.
        /// </summary>
        float Grown() => 0.64f * Half(Band()) / board.CardHeight;

        // The plate's depth, kept between the camera's own planes.
        float Band() => Mathf.Clamp(
            Depth,
            eye.nearClipPlane + ClipMargin,
            Mathf.Max(eye.nearClipPlane + ClipMargin, eye.farClipPlane - ClipMargin));

        /// <summary>
        /// In perspective, the half-height at the given depth is depth times tan(fov/2).
        /// </summary>
        float Half(float across) => eye.orthographic
            ? eye.orthographicSize
            : across * Mathf.Tan(eye.fieldOfView * 0.5f * Mathf.Deg2Rad);

        // The lift switches the shown card's own renderers off; the unlift
        // switches back on only those the lift switched off.
        void Lift()
        {
            if (showing.Entity == null) return;
            foreach (var part in showing.Entity.GetComponentsInChildren<Renderer>(true))
            {
                // Renderers that were already off are left out, so Unlift does not switch on
                // anything hidden elsewhere.
                if (part.forceRenderingOff) continue;
                part.forceRenderingOff = true;
                lifted.Add(part);
            }
        }

        void Unlift()
        {
            foreach (var part in lifted)
                if (part != null) part.forceRenderingOff = false;
            lifted.Clear();
        }

        void Draw(CardModel model)
        {
            // The previous copies are unbound and retired before new ones are made.
            Forget();
            card.GetComponent<MeshFilter>().sharedMesh = model.Mesh;
            var deduplicated = model.Materials;
            staged = model.LiveCache;
            // A copy of every material of the card's model, drawn by the
            // stage card.
            var worn = new Material[deduplicated.Count];
            for (int index = 0; index < deduplicated.Count; index++)
            {
                // The copies keep the model's own materials untouched by the opacity and blend
                // changes below.
                var copy = new Material(deduplicated[index]);
                copy.name = deduplicated[index].name + " (cast)";
                copy.hideFlags = HideFlags.DontSave;
                var surface = copy;
                surface.SetFloat(Opacity, 1f);
                // Opaque blending, depth written and tested as usual.
                surface.SetFloat(SourceBlend, (float)UnityEngine.Rendering.BlendMode.One);
                surface.SetFloat(
                    DestinationBlend,
                    (float)UnityEngine.Rendering.BlendMode.Zero);
                surface.SetFloat(
                    DepthWrite,
                    1f);
                surface.SetFloat(
                    DepthTest,
                    (float)UnityEngine.Rendering.CompareFunction.LessEqual);
                // -1 returns the copy to its shader's own render queue.
                surface.renderQueue = -1;
                // Only the first material is bound to the live face.
                if (index == 0 && staged != null) staged.Bind(surface);
                copies.Add(surface);
                worn[index] = surface;
            }
            var plan = card.GetComponent<MeshRenderer>();
            plan.sharedMaterials = worn;
            activation.StagedFace = staged;
            if (staged != null) model.AlsoDrawnBy(plan);
        }

        void Forget()
        {
            foreach (var copy in copies)
            {
                // Unbinding must come before retiring while staged still points at the face the
                // copies were bound to.
                if (staged != null) staged.Unbind(copy);
                DuelPresenter.Retire(copy);
            }
            staged = null;
            copies.Clear();
        }

        /// <summary>
        /// Axes of zero scale map to zero, not infinity.
        /// </summary>
        static Vector3 Inverse(Vector3 scale) => new Vector3(
            scale.x == 0f ? 0f : 1f / scale.x,
            scale.y == 0f ? 0f : 1f / scale.y,
            scale.z == 0f ? 0f : 1f / scale.z);

    }
}
