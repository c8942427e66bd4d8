using System;
using System.Collections.Generic;
using Badlands.Client.Wire;
using Badlands.Unity.Presentation;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Badlands.Unity.Menus
{
    /// <summary>
    /// The picture of the card-art loading screen: cards drift across lanes at several
    /// depths in front of a fixed camera, each wobbling at its own phase and rates,
    /// under a bokeh depth of field focused on the nearest lanes.
    ///
    /// The picture is rendered by its own camera into a <see cref="RenderTexture"/>,
    /// which the screen draws as an element's background. The stage is placed far
    /// above the scenes so nothing else is in its view, and is made and unmade with
    /// each open of the screen.
    ///
    /// The application calls <see cref="Advance"/> to move the lanes.
    /// </summary>
    public sealed class CardArtStage : IDisposable
    {
        /// <summary>The start of the near band, metres.</summary>
        public const float NearFrom = 8f;

        /// <summary>The end of the near band, metres.</summary>
        public const float NearTo = 10f;

        /// <summary>The distance the depth of field is focused at, metres.</summary>
        public const float FocusDistance = 9f;

        /// <summary>The cards each group of lanes carries.</summary>
        public const int PerBand = 5;

        /// <summary>The vertical angle of the view, in degrees.</summary>
        public const float FieldOfView = 50f;

        /// <summary>The panes at their most turned, left or right, in degrees.</summary>
        public const float MostTurn = 14f;

        /// <summary>
        /// How far a pane's distance may stray from its lane's, either way, metres.
        /// </summary>
        public const float LaneSlack = 0.05f;

        /// <summary>How far apart the panes of a lane sit across it, in card widths.</summary>
        public const float Spacing = 2f;

        /// <summary>
        /// Where the stage lives, far above the scenes, so nothing of another scene is
        /// in its camera's view.
        /// </summary>
        public static readonly Vector3 Origin = new Vector3(0f, 5000f, 0f);

        /// <summary>The lane depths of each group, metres.</summary>
        private static readonly float[][] Lanes =
        {
            new[] { 8.25f, 9.75f },
            new[] { 15.5f, 17f, 18.5f },
            new[] { 27f, 30f, 33f },
        };

        /// <summary>
        /// Only printings the card art does not hide; may be empty, in which case there are no
        /// fliers.
        /// </summary>
        private readonly IReadOnlyList<CatalogueEntry> printings;
        private readonly System.Random random;
        private readonly DuelPresenter presenter;
        private readonly VolumeProfile profile;
        private float clock;

        private sealed class Lane
        {
            internal Lane(float distance, float crossing, int count)
            {
                Distance = distance;
                Crossing = crossing;
                Count = count;
            }

            internal float Distance { get; }
            internal float Crossing { get; }

            internal int Count { get; }
        }

        private sealed class Flier
        {
            internal Lane Lane;
            internal CardModel Card;
            internal float Distance;
            internal float Height;
            internal float Across;
            internal Vector3 Phase;
            internal Vector3 Rate;
        }

        private readonly List<Flier> fliers = new List<Flier>();

        /// <summary>
        /// Builds the picture off to one side of the world and starts it.
        /// </summary>
        /// <param name="width">The width of the picture.</param>
        /// <param name="height">The height of the picture.</param>
        /// <param name="shown">
        /// The printings for the lanes; one the card art hides is left out.
        /// </param>
        /// <param name="randomness">What positions, phases and rates the panes start with.</param>
        public CardArtStage(int width, int height, IReadOnlyList<CatalogueEntry> shown, System.Random randomness)
        {
            random = randomness ?? throw new ArgumentNullException(nameof(randomness));
            var lanes = new List<CatalogueEntry>();
            foreach (var printing in shown ?? Array.Empty<CatalogueEntry>())
            {
                if (!CardArt.Hides(printing))
                {
                    lanes.Add(printing);
                }
            }
            printings = lanes;
            Root = new GameObject("card art stage") { hideFlags = HideFlags.DontSave };
            Root.transform.position = Origin;
            presenter = Root.AddComponent<DuelPresenter>();
            // Clamped to at least 1 by 1, since a render texture cannot have a zero or negative
            // size.
            Picture = new RenderTexture(Math.Max(1, width), Math.Max(1, height), 24, RenderTextureFormat.ARGB32)
            {
                name = "card art stage",
                hideFlags = HideFlags.DontSave
            };
            // Without a graphics device, as in batch runs, the texture is not created and the
            // camera stays disabled, but cards are still built and moved.
            bool renders = SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;
            if (renders)
            {
                Picture.Create();
            }
            var camera = new GameObject("card art stage camera") { hideFlags = HideFlags.DontSave };
            camera.transform.SetParent(Root.transform, false);
            Camera = camera.AddComponent<Camera>();
            Camera.clearFlags = CameraClearFlags.SolidColor;
            // Clear to transparent so only the cards show over the screen's own background.
            Camera.backgroundColor = new Color(0f, 0f, 0f, 0f);
            Camera.fieldOfView = FieldOfView;
            // Clip planes 1 to 60 m contain every lane, the deepest at 33 m.
            Camera.nearClipPlane = 1f;
            Camera.farClipPlane = 60f;
            Camera.allowHDR = false;
            Camera.allowMSAA = false;
            Camera.targetTexture = Picture;
            Camera.enabled = renders;
            // Post-processing on, so the volume's depth of field applies.
            Camera.GetUniversalAdditionalCameraData().renderPostProcessing = true;

            profile = ScriptableObject.CreateInstance<VolumeProfile>();
            profile.name = "card art stage";
            profile.hideFlags = HideFlags.DontSave;
            var field = profile.Add<DepthOfField>(true);
            field.mode.Override(DepthOfFieldMode.Bokeh);
            field.focusDistance.Override(FocusDistance);
            field.focalLength.Override(120f);
            field.aperture.Override(1.8f);
            Volume = Root.AddComponent<Volume>();
            Volume.isGlobal = true;
            // Global with high priority so this depth of field outweighs other volumes; the
            // stage's height keeps the rest of the world out of view.
            Volume.priority = 100f;
            Volume.sharedProfile = profile;

            // Launch picks from the printings, so with none the lanes are not built at all.
            if (printings.Count == 0)
            {
                // Nothing to fly.
                return;
            }
            for (int l = 0; l < Lanes.Length; l++)
            {
                var line = Lanes[l];
                var group = new Lane[line.Length];
                for (int c = 0; c < group.Length; c++)
                {
                    // Spreads PerBand over a group's lanes: 5 over 2 lanes gives 3 and 2, over 3
                    // lanes gives 2, 2, 1.
                    int count = PerBand / group.Length + (c < PerBand % group.Length ? 1 : 0);
                    // Each lane takes 16 to 24 seconds to cross the view.
                    group[c] = new Lane(line[c], Mathf.Lerp(16f, 24f, (float)random.NextDouble()), count);
                }
                foreach (var lane in group)
                {
                    float offset = (float)random.NextDouble();
                    for (int slot = 0; slot < lane.Count; slot++)
                    {
                        // One shared random offset, with slots spaced by 1/Count, keeps a lane's
                        // cards evenly apart: for 2 cards and offset 0.3, Across is 0.15 and 0.65.
                        var flier = new Flier { Lane = lane, Across = (slot + offset) / lane.Count };
                        Launch(flier);
                        fliers.Add(flier);
                    }
                }
            }
            Pose();
        }

        /// <summary>The object the stage is parented to and positioned by.</summary>
        public GameObject Root { get; }

        /// <summary>The camera rendering into <see cref="Picture"/>.</summary>
        public Camera Camera { get; }

        /// <summary>What the stage renders into, the picture the screen's element is drawn with.</summary>
        public RenderTexture Picture { get; }

        /// <summary>The volume the depth of field lives in, its profile unique to this picture.</summary>
        public Volume Volume { get; }

        /// <summary>The depth of field in this picture's profile.</summary>
        public DepthOfField DepthOfField
        {
            get
            {
                profile.TryGet(out DepthOfField field);
                return field;
            }
        }

        /// <summary>Every showcased card, in construction order (tests).</summary>
        public IReadOnlyList<CardModel> Cards
        {
            get
            {
                var cards = new List<CardModel>();
                foreach (var flier in fliers)
                {
                    cards.Add(flier.Card);
                }
                return cards;
            }
        }

        /// <summary>Moves every card along its lane and poses them.</summary>
        public void Advance(float seconds)
        {
            clock += seconds;
            foreach (var flier in fliers)
            {
                // Across runs from 0 to 1 in Crossing seconds; passing 1 wraps it and relaunches
                // with a new card.
                flier.Across += seconds / flier.Lane.Crossing;
                if (flier.Across >= 1f)
                {
                    // Keeps the overshoot, so spacing within the lane is kept after a wrap.
                    flier.Across -= Mathf.Floor(flier.Across);
                    Launch(flier);
                }
            }
            Pose();
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            if (Camera != null)
            {
                Camera.targetTexture = null;
            }
            // Destroying Root also destroys the camera, volume and cards parented to it.
            Retire(Root);
            Retire(profile);
            // Released before destruction so the GPU memory is freed whatever the destroy timing.
            Picture.Release();
            Retire(Picture);
            fliers.Clear();
        }

        private static void Retire(UnityEngine.Object what)
        {
            // DestroyImmediate in EditMode, Destroy at run time.
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(what);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(what);
            }
        }

        // Replaces the flier's card with a random printing and gives it a new depth,
        // height, phase and rates.
        private void Launch(Flier flier)
        {
            if (flier.Card != null)
            {
                // Retires the old card's object so relaunches do not pile up cards under Root.
                Retire(flier.Card.gameObject);
            }
            var print = printings[random.Next(printings.Count)];
            flier.Card = presenter.Showcase(print);
            flier.Card.transform.SetParent(Root.transform, false);
            flier.Card.gameObject.hideFlags = HideFlags.DontSave;
            // With LaneSlack 0.05, a card in the 8.25 m lane sits between 8.2 and 8.3 m.
            flier.Distance = flier.Lane.Distance + Mathf.Lerp(-LaneSlack, LaneSlack, (float)random.NextDouble());
            flier.Height = Mathf.Lerp(-0.7f, 0.7f, (float)random.NextDouble());
            // Continuous sine motion, each pane its own phase and rates across the
            // three axes.
            flier.Phase = new Vector3(
                (float)random.NextDouble() * 6.283f,
                (float)random.NextDouble() * 6.283f,
                (float)random.NextDouble() * 6.283f);
            flier.Rate = new Vector3(
                Mathf.Lerp(0.3f, 0.6f, (float)random.NextDouble()),
                Mathf.Lerp(0.2f, 0.5f, (float)random.NextDouble()),
                Mathf.Lerp(0.25f, 0.45f, (float)random.NextDouble()));
        }

        /// <summary>
        /// Places each pane across its lane at its depth and height, turned about all
        /// three axes by its own phases and rates.
        /// </summary>
        private void Pose()
        {
            float aspect = Picture.width / (float)Picture.height;
            // Tangent of half the vertical view: at 50 degrees about 0.466, so at 9 m the half
            // height is about 4.2 m.
            float slope = Mathf.Tan(FieldOfView * 0.5f * Mathf.Deg2Rad);
            foreach (var flier in fliers)
            {
                var lane = flier.Lane;
                // Half the screen at the lane's depth, reached a little wider when
                // the panes of the lane would overlap there.
                float half = lane.Distance * slope;
                // One card width beyond the edge makes cards enter and leave fully off screen; the
                // second term keeps a lane's cards about Spacing card widths apart.
                float reach = Mathf.Max(half * aspect + presenter.CardWidth,
                                        lane.Count * Spacing * presenter.CardWidth * 0.5f);
                float across = Mathf.Lerp(-reach, reach, flier.Across);
                // Raised or lowered within the view's half height, less half a card.
                float span = flier.Height * Mathf.Max(0f, half - presenter.CardHeight * 0.5f);
                flier.Card.transform.localPosition = new Vector3(
                    across, span, flier.Distance);
                flier.Card.transform.localRotation = Quaternion.Euler(
                    7f * Mathf.Sin(clock * flier.Rate.x + flier.Phase.x),
                    MostTurn * Mathf.Sin(clock * flier.Rate.y + flier.Phase.y),
                    5.6f * Mathf.Sin(clock * flier.Rate.z + flier.Phase.z));
            }
        }
    }
}
