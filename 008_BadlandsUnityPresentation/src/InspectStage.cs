/*
 * Raises a copy of a board card in front of the camera for a closer look, hiding the board card's
 * own renderers while the copy stands. Show draws the card and its equipment into a stage parented
 * to the camera, and Follow places that stage from the shared progress value. When Timed, Advance
 * moves progress up while a card is showing and down after Hide, and Land puts the stage away once
 * progress reaches zero. The fields from, progress and lifted carry this state between calls.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Badlands.Unity.Presentation
{
    public sealed class InspectStage : IDisposable
    {
        public const float HeightFraction = 0.8f;
        public const float AcrossFraction = 0.25f;
        /// <summary>
        /// Seconds for progress to go from 0 to 1; with each step capped at 1/15 s, the rise takes
        /// at least six Advance calls (0.34 / 0.0667 ≈ 5.1).
        /// </summary>
        public const float RisingSeconds = 0.34f;
        public const float ReturningSeconds = 0.24f;

        /// <summary>
        /// Caps one Advance step so a frame hitch cannot jump the ease: a 0.5 s frame moves a rise
        /// only 0.0667 / 0.34 ≈ 0.2.
        /// </summary>
        private const float LongestStep = 1f / 15f;
        private const float DefaultDepth = 5f;
        private const float ClipMargin = 0.05f;
        private const string StageName = "inspect stage";
        private const string CardName = "inspected card";
        private const string GearName = "inspected gear";

        private readonly Camera eye;
        private readonly DuelPresenter board;
        private readonly GameObject root;
        private readonly GameObject card;
        /// <summary>
        /// Pooled equipment drawings, reused across Show calls and parented under the card.
        /// </summary>
        private readonly List<GameObject> gear = new List<GameObject>();
        /// <summary>
        /// Transforms of the pooled drawings in use for the current card only, exposed as Gear.
        /// </summary>
        private readonly List<Transform> hanging = new List<Transform>();
        /// <summary>
        /// Only the renderers this stage switched off, so Unlift restores these and no others.
        /// </summary>
        private readonly List<Renderer> lifted = new List<Renderer>();
        /// <summary>
        /// The card the stage stands for; unlike Showing, it stays set while the stage eases back
        /// down after Hide.
        /// </summary>
        private CardEntity from;
        /// <summary>
        /// 0 means the pose of the card on the board and 1 means fully raised.
        /// </summary>
        private float progress;
        private float depth = DefaultDepth;

        // How tall the raised card stands, as a fraction of the view's height. A touch screen
        // that is asking a question shows the card smaller and lower.
        public float Height { get; set; } = HeightFraction;
        public const float TouchQuestionHeight = 0.52f;
        public const float TouchQuestionLower = 0.4f;

        public InspectStage(Camera camera, DuelPresenter presenter)
        {
            if (camera == null) throw new ArgumentNullException("camera");
            if (presenter == null) throw new ArgumentNullException("presenter");
            eye = camera;
            board = presenter;
            root = new GameObject(StageName) { layer = 6 };
            // With worldPositionStays false, the stage's local coordinates are the camera's own
            // space, which Follow relies on.
            root.transform.SetParent(eye.transform, false);
            card = Drawing(CardName, root.transform);
            root.SetActive(false);
        }

        public CardEntity Showing { get; private set; }
        public GameObject Root { get { return root; } }
        public Transform Card { get { return card.transform; } }
        public IReadOnlyList<Transform> Gear { get { return hanging; } }
        public bool Standing { get { return root != null && root.activeSelf; } }
        public bool Timed { get; set; }

        // How far below the view's middle the raised card sits, as a fraction of the view's half-height.
        public float Lower { get; set; }

        public void Frame(bool touch, bool asking)
        {
            // Touch alone keeps the default framing; only a touch screen that is also asking
            // shrinks and lowers the card.
            bool touching = touch && asking;
            Height = touching ? TouchQuestionHeight : HeightFraction;
            Lower = touching ? TouchQuestionLower : 0f;
        }

        // Where the raised card's top and bottom land, as fractions down from the screen's top.
        public static Vector2 TouchExtent(Camera camera, bool asking)
        {
            if (camera == null) throw new ArgumentNullException("camera");
            float height = asking ? TouchQuestionHeight : HeightFraction;
            float lower = asking ? TouchQuestionLower : 0f;
            // Uses the default depth rather than Depth, pushed out to near clip + 1 if that is
            // farther: a near plane of 0.3 gives a reach of 5.
            float reach = Mathf.Max(camera.nearClipPlane + 1f, DefaultDepth);
            float across = camera.orthographic
                ? camera.orthographicSize
                : reach * Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
            float x = -0.5f * across * camera.aspect;
            // When asking, the centre is 0.4 half-heights below the middle, so the top lands at
            // +0.12 and the bottom at −0.92 half-heights.
            float centreY = -lower * across;
            return new Vector2(
                Down(camera, new Vector3(x, centreY + height * across, reach)),
                Down(camera, new Vector3(x, centreY - height * across, reach)));
        }

        private static float Down(Camera camera, Vector3 local)
        {
            Vector3 screen = camera.WorldToViewportPoint(camera.transform.TransformPoint(local));
            Rect rect = camera.rect;
            // Viewport y counts up from the bottom of the camera rect, so it is mapped through the
            // rect and flipped to read down from the screen's top.
            return 1f - (rect.y + screen.y * rect.height);
        }
        public float Progress { get { return progress; } }

        // How far in front of the eye the stage stands, in world metres. The raise is
        // recomputed every frame it is standing, so the same card reads at a different
        // size the moment this moves.
        public float Depth
        {
            get { return depth; }
            set { depth = value; }
        }

        public void Show(CardEntity entity)
        {
            if (entity == null || entity.IsBlank || entity.Model == null)
            {
                Hide();
                return;
            }
            // Showing the same card again keeps progress and the lifted renderers, so a repeated
            // Show does not restart the rise.
            if (from != entity)
            {
                // Hands the previous card its renderers back before a new card is lifted.
                Unlift();
                // A different card: start its rise again rather than snapping somewhere.
                progress = Timed ? 0f : 1f;
            }
            Showing = entity;
            from = entity;
            Draw(card, entity.Model);
            Hang(entity.AttachedEquipment);
            root.SetActive(true);
            Follow();
        }

        public void Hide()
        {
            Showing = null;
            if (root == null) return;
            // A timed stage that is up eases the card back down; Advance lands it.
            if (Timed && from != null && root.activeSelf && progress > 0f) return;
            Land();
        }

        // Puts the stage away at once and gives the card on the board back its renderers.
        private void Land()
        {
            if (root != null) root.SetActive(false);
            Unlift();
            from = null;
            progress = 0f;
        }

        public void Advance(float seconds)
        {
            // An untimed stage snaps, and a stage that is not standing has nothing to ease.
            if (!Timed || !Standing) return;
            float step = Mathf.Clamp(seconds, 0f, LongestStep);
            if (Showing != null)
            {
                // At 60 fps each step adds 0.0167 / 0.34 ≈ 0.049, about 21 frames to full.
                progress = Mathf.Min(1f, progress + step / RisingSeconds);
            }
            else
            {
                // The return is shorter, 0.24 s, and once it reaches zero, Land hides the stage
                // and restores the renderers.
                progress = Mathf.Max(0f, progress - step / ReturningSeconds);
                if (progress <= 0f) Land();
            }
        }

        // Hides the board card's own renderers while the stage shows it.
        private void Lift()
        {
            Renderer[] drawn = from.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < drawn.Length; i++)
            {
                // Skipping renderers that are already off stops repeated Follow calls from adding
                // duplicates, and leaves renderers switched off elsewhere off after Unlift.
                if (drawn[i].forceRenderingOff) continue;
                drawn[i].forceRenderingOff = true;
                lifted.Add(drawn[i]);
            }
        }

        private void Unlift()
        {
            foreach (Renderer drawn in lifted)
            {
                // A renderer destroyed since it was lifted compares equal to null in Unity and is
                // passed over.
                if (drawn != null) drawn.forceRenderingOff = false;
            }
            lifted.Clear();
        }

        // Placed in the camera's own space, easing from where the card lies on the board
        // to its raised spot.
        public void Follow()
        {
            if (!Standing) return;
            // The card it was standing for has been destroyed: there is nothing to land,
            // and no frame in between still points at it.
            if (from == null)
            {
                Land();
                return;
            }
            // Runs on every placement, so renderers the board card gained since the last call are
            // hidden too.
            Lift();
            // The Max keeps the upper bound no lower than the lower bound when the clip range is
            // narrower than two margins.
            float reach = Mathf.Clamp(
                depth,
                eye.nearClipPlane + ClipMargin,
                Mathf.Max(eye.nearClipPlane + ClipMargin, eye.farClipPlane - ClipMargin));
            float across = eye.orthographic
                ? eye.orthographicSize
                : reach * Mathf.Tan(eye.fieldOfView * 0.5f * Mathf.Deg2Rad);
            // The view at reach is 2·across tall, so with Height 0.8, across 2 and CardHeight 1.4,
            // fit = 0.8·4/1.4 ≈ 2.29.
            float fit = Height * 2f * across / board.CardHeight;
            float x = -0.5f * across * eye.aspect;

            Transform standing = root.transform;
            Vector3 raised = new Vector3(x, -Lower * across, reach);
            Vector3 whole = new Vector3(fit, fit, fit);
            // Fully raised: the board pose is not needed.
            if (progress >= 1f)
            {
                standing.localPosition = raised;
                standing.localRotation = Quaternion.identity;
                standing.localScale = whole;
                return;
            }

            Transform body = from.transform;
            Transform viewed = eye.transform;
            // The board card's pose is expressed in camera space, because the stage is the
            // camera's child.
            Vector3 laid = viewed.InverseTransformPoint(body.position);
            Quaternion turned = Quaternion.Inverse(viewed.rotation) * body.rotation;
            // Dividing by the camera's scale gives the child the board card's world size.
            Vector3 undone = Vector3.Scale(body.lossyScale, Inverse(viewed.lossyScale));
            // Ease-out cubic: progress 0.5 gives t = 1 − 0.125 = 0.875, so most of the move
            // happens early.
            float t = 1f - Mathf.Pow(1f - progress, 3f);
            standing.localPosition = Vector3.Lerp(laid, raised, t);
            standing.localRotation = Quaternion.Slerp(turned, Quaternion.identity, t);
            standing.localScale = Vector3.Lerp(undone, whole, t);
        }

        private static Vector3 Inverse(Vector3 scale)
        {
            // A zero axis maps to zero rather than infinity.
            return new Vector3(
                scale.x == 0f ? 0f : 1f / scale.x,
                scale.y == 0f ? 0f : 1f / scale.y,
                scale.z == 0f ? 0f : 1f / scale.z);
        }

        public void Dispose()
        {
            Showing = null;
            Unlift();
            from = null;
            gear.Clear();
            hanging.Clear();
            // The gear and card drawings sit under root, so only root is handed to Retire.
            if (root != null) DuelPresenter.Retire(root);
        }

        private static void Draw(GameObject into, CardModel model)
        {
            into.GetComponent<MeshFilter>().sharedMesh = model.Mesh;
            IReadOnlyList<Material> materials = model.Materials;
            Material[] drawn = new Material[materials.Count];
            for (int i = 0; i < materials.Count; i++) drawn[i] = materials[i];
            MeshRenderer drawing = into.GetComponent<MeshRenderer>();
            drawing.sharedMaterials = drawn;
            model.AlsoDrawnBy(drawing);
        }

        private void Hang(IReadOnlyList<CardEntity> equipment)
        {
            // Surplus pooled drawings are retired from the end of the list.
            while (gear.Count > equipment.Count)
            {
                DuelPresenter.Retire(gear[gear.Count - 1]);
                gear.RemoveAt(gear.Count - 1);
            }
            while (gear.Count < equipment.Count) gear.Add(Drawing(GearName, card.transform));
            // Rebuilt on each Show so Gear lists exactly this card's equipment, in order.
            hanging.Clear();
            for (int i = 0; i < equipment.Count; i++)
            {
                Draw(gear[i], equipment[i].Model);
                hanging.Add(gear[i].transform);
            }
            // Lays the equipment out against the board's card size, inside the card's own scale.
            board.EquipmentStack.LayOut(hanging, board.CardWidth, board.CardHeight);
        }

        private static GameObject Drawing(string called, Transform parent)
        {
            GameObject made = new GameObject(called);
            made.transform.SetParent(parent, false);
            BoardCards.Under(made, parent);
            made.AddComponent<MeshFilter>();
            made.AddComponent<MeshRenderer>();
            return made;
        }
    }
}
