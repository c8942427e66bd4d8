using System;
using System.Collections.Generic;
using Badlands.Client;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace Badlands.Unity.Presentation
{
    /// <summary>One side of a crossing as the plate paints it: the name written for it and any
    /// badge it should carry.</summary>
    public sealed class CrossingSide
    {
        /// <summary>A side as the plate paints it.</summary>
        public CrossingSide(string name, SeatBadge badge)
        {
            Name = name;
            Badge = badge;
        }

        /// <summary>The name the plate writes for the side.</summary>
        public string Name { get; }

        /// <summary>The mark beside it, which is null where the side has none.</summary>
        public SeatBadge Badge { get; }
    }

    /// <summary>
    /// The cover a scene change is made under, and the changing of the scene itself.
    ///
    /// Scenes are loaded asynchronously behind a cover that is already up, so the game keeps running
    /// while a scene loads. An entry loads its scene additively and held back, or uses a scene that
    /// was preloaded. It lets that scene activate once the cover is over the screen, makes it the
    /// active scene and unloads the one it came from. A return loads its scene as the single scene.
    /// The cover comes off once the new scene says it is ready, or after a while without it.
    /// </summary>
    public sealed class SceneCrossing : ISceneCrossing, IDisposable
    {
        /// <summary>The longest the cover waits, once the scene has arrived, for it to say it is ready
        /// before it is lowered anyway.</summary>
        public const float CeilingSeconds = 2.0f;
        /// <summary>How long a scene that has been let activate may take to arrive before the crossing
        /// fails rather than waiting on.</summary>
        public const float PatienceSeconds = 30.0f;
        /// <summary>The sorting order of the panel the cover is drawn in.</summary>
        public const float PanelSortingOrder = 1000f;
        /// <summary>The name of the game object the host panel is made on.</summary>
        public const string HostName = "scene crossing";

        /// <summary>The crossing in use at the moment; there is only ever one.</summary>
        private static SceneCrossing current;

        private static readonly ISceneCrossing Client = new PlayedCrossing();

        private readonly ICrossingScenes scenes;
        private readonly CrossingPlate plate;
        private Withheld preload;
        private string preloadDue;
        private Passage passage;
        private bool raised;
        private bool lowering;
        private readonly List<ulong> undoing = new List<ulong>();

        /// <summary>A crossing over the given scenes and plate.</summary>
        /// <param name="scenes">How a scene is loaded and switched off.</param>
        /// <param name="plate">The cover drawn in the crossing's panel.</param>
        public SceneCrossing(ICrossingScenes scenes, CrossingPlate plate)
        {
            this.scenes = scenes ?? throw new ArgumentNullException(nameof(scenes));
            this.plate = plate ?? throw new ArgumentNullException(nameof(plate));
            scenes.Loaded += Heard;
            current = this;
        }

        /// <summary>The scene a crossing entered has arrived and been made the active scene.</summary>
        public static event Action<Scene> Arrived;
        /// <summary>An entry has failed and the scene that was there stays.</summary>
        public static event Action Failed;

        /// <summary>The crossing in use at the moment, or <c>null</c> where none has been made.</summary>
        public static SceneCrossing Current => current;

        /// <summary>The crossing a game asks scene changes of. It uses the crossing in play, making one
        /// first where there is none.</summary>
        public static ISceneCrossing Route => Client;

        /// <summary>Whether the cover of a crossing is up.</summary>
        public static bool Blocking => current != null && current.Up;

        /// <summary>Whether a crossing is loading, unloading or changing a scene.</summary>
        public static bool Loading => current != null && current.Busy;

        /// <summary>Whether the cover is raised at the moment, which is until it has been lowered rather
        /// than until it starts to be.</summary>
        public bool Up => raised;

        /// <inheritdoc />
        public bool Covering => plate.Covering;

        /// <summary>Whether the cover is on its way off.</summary>
        public bool Lowering => lowering && raised;

        /// <summary>Whether a scene is being loaded ahead of an entry.</summary>
        public bool Preloading => preload != null;

        /// <summary>Whether a preload, a waiting preload, an unload or a scene change is under way.</summary>
        public bool Busy => preload != null || preloadDue != null || undoing.Count > 0 || passage != null;

        /// <summary>Whether nothing is over the screen and nothing is being loaded.</summary>
        public bool Idle => !Busy && !raised;

        /// <summary>How many times a scene has said it is ready since the cover was raised.</summary>
        public int Readied { get; private set; }

        /// <summary>The crossing in play, made first if there is none, and null outside play mode.</summary>
        public static SceneCrossing Played()
        {
            if (current != null) return current;
            return Application.isPlaying ? SceneCrossingHost.Make() : null;
        }

        /// <summary>Say a scene has reported itself ready to be shown.</summary>
        public static void Ready()
        {
            if (current != null) current.Signalled(true);
        }

        /// <summary>Say a scene that was waited for will not become ready, so the cover should come
        /// off rather than wait.</summary>
        public static void Tossed()
        {
            if (current != null) current.Signalled(false);
        }

        /// <summary>The cover to use over a given one: the crossing's own while its cover is up, and
        /// the given one otherwise.</summary>
        public static IDuelCover Over(IDuelCover beneath)
        {
            return Blocking ? CrossingCover : beneath;
        }

        /// <summary>Start loading a scene ahead of an entry, held back from activating, so the entry
        /// does not have to wait for it to load. A preload of the scene already being preloaded is not
        /// started again; a preload of another scene replaces it.</summary>
        public void Preload(string scene)
        {
            Named(scene);
            // While an entry's scene has yet to arrive, any preload is ignored.
            if (passage != null && !passage.Arrived) return;
            if (preload != null)
            {
                if (preload.Scene == scene) return;
                // The old preload has to be let activate before it can be dropped, so it goes to
                // the list being let go of.
                Undo(preload.Handle);
                preload = null;
            }
            // New loads wait until everything being let go of has unloaded, so two loads are not
            // racing in the scene list at once.
            if (undoing.Count > 0)
            {
                // A preload waits until the scenes being let go of are gone.
                preloadDue = scene;
                return;
            }
            Begin(scene);
        }

        /// <summary>Let go of a preloaded scene that is no longer wanted.</summary>
        public void Abandon()
        {
            // A preload still waiting its turn is dropped the same way.
            preloadDue = null;
            if (preload == null) return;
            Undo(preload.Handle);
            preload = null;
        }

        /// <summary>Begin changing to a scene behind the cover, showing the two sides of the crossing
        /// over it. A call while another crossing is in flight is ignored.</summary>
        public void Enter(string scene, CrossingSide left, CrossingSide right)
        {
            Named(scene);
            if (InFlight())
            {
                Debug.LogWarning($"the scene crossing was asked to enter {scene} while already crossing into {passage.Scene}; the second entry is ignored");
                return;
            }
            // The scene active at this moment is kept, so it is the one unloaded once the new
            // scene arrives.
            passage = new Passage(scene, true, scenes.Active);
            preloadDue = null;
            if (preload != null)
            {
                // A preload of this scene is spent on the entry; one of another scene is let go.
                if (preload.Scene == scene)
                {
                    passage.Loading = preload.Handle;
                    // Marking the entry as begun stops Step from starting a second load of the
                    // same scene.
                    passage.Begun = true;
                }
                else Undo(preload.Handle);
                preload = null;
            }
            Raise(left, right);
            // Step runs at once, but the scene is only let activate once the plate reports that it
            // covers the screen.
            Step();
        }

        /// <summary>Begin getting back to a scene behind a bare cover. A scene being preloaded is let
        /// go first. A call while another crossing is in flight is ignored.</summary>
        /// <param name="scene">The scene to get back to, by name.</param>
        public void Return(string scene)
        {
            Named(scene);
            if (InFlight())
            {
                Debug.LogWarning($"the scene crossing was asked to return to {scene} while crossing into {passage.Scene}; the return is ignored");
                return;
            }
            Abandon();
            passage = new Passage(scene, false, scenes.Active);
            Raise(null, null);
            Step();
        }

        /// <inheritdoc />
        public void Tick(float seconds)
        {
            // A negative tick counts as zero, so the timers never run backwards.
            float step = seconds > 0f ? seconds : 0f;
            plate.Advance(step);
            Step();
            // The patience clock runs only between letting the scene activate and its arrival, and
            // it stops once lowering has begun.
            if (passage != null && passage.Let && !passage.Arrived && !lowering)
            {
                passage.Waited += step;
                if (passage.Waited >= PatienceSeconds)
                {
                    Fail($"{passage.Scene} was let activate and had not arrived {PatienceSeconds} seconds later");
                }
            }
            if (passage != null && passage.Arrived && !lowering)
            {
                passage.Since += step;
                // A scene that never says it is ready is still uncovered once the ceiling has
                // passed after it arrives.
                if (passage.Since >= CeilingSeconds) Lower();
            }
            // Settle runs last, so a plate that finished leaving in this tick clears the crossing
            // straight away.
            Settle();
        }

        /// <summary>Stop listening to the scene loads and give up being the current crossing.</summary>
        public void Dispose()
        {
            scenes.Loaded -= Heard;
            if (ReferenceEquals(current, this)) current = null;
        }

        private static void Named(string scene)
        {
            if (string.IsNullOrEmpty(scene)) throw new ArgumentException("a crossing goes to a scene named by its name", nameof(scene));
        }

        /// <summary>Whether a crossing has been asked for and its scene has yet to arrive.</summary>
        private bool InFlight()
        {
            return passage != null && !passage.Arrived;
        }

        private void Begin(string scene)
        {
            ulong activating = scenes.LoadWithheld(scene);
            // A handle of 0 means the load could not be started. No preload is recorded, and a
            // later entry tries the load itself.
            if (activating == 0) Debug.LogWarning($"the scene crossing could not preload {scene}; an entry will load it then");
            else preload = new Withheld(scene, activating);
        }

        private void Undo(ulong handle)
        {
            // A held-back scene cannot be dropped before it activates, so it is let activate and is
            // switched off and unloaded once it has been loaded.
            undoing.Add(handle);
            scenes.Activate(handle);
        }

        /// <summary>Move the crossing along: start a waiting preload or an entry's load once nothing
        /// is being let go of, and let the scene activate or load once the cover is over the screen.</summary>
        private void Step()
        {
            // Loading is only started once there is no outstanding unload. Step runs again from
            // the unload callback, so anything deferred is picked up then.
            if (undoing.Count == 0)
            {
                // A preload that had to wait is begun once the scenes let go of are gone.
                if (preloadDue != null && passage == null)
                {
                    string scene = preloadDue;
                    preloadDue = null;
                    Begin(scene);
                }
                // An entry whose scene was not preloaded starts loading it now, held back.
                if (passage != null && passage.Entry && !passage.Begun)
                {
                    passage.Begun = true;
                    passage.Loading = scenes.LoadWithheld(passage.Scene);
                    if (passage.Loading == 0)
                    {
                        Fail($"{passage.Scene} could not be loaded");
                        return;
                    }
                }
            }
            // Activation is gated on the plate covering the screen, so the swap is never seen. Let
            // makes sure it is only done once.
            if (passage == null || lowering || passage.Let || !plate.Covering) return;
            if (passage.Entry)
            {
                // The cover is up: let the held-back scene activate.
                if (passage.Begun) { passage.Let = true; scenes.Activate(passage.Loading); }
            }
            else if (undoing.Count == 0)
            {
                // Going back is a single load, which replaces every scene there is.
                passage.Let = true;
                passage.Loading = scenes.LoadSingle(passage.Scene);
                if (passage.Loading == 0) Fail($"{passage.Scene} could not be loaded");
            }
        }

        /// <summary>A scene has been loaded.</summary>
        private void Heard(ulong handle)
        {
            // A preload activated by something other than this crossing is let go.
            if (preload != null && preload.Handle == handle)
            {
                Debug.LogWarning($"the preloaded {preload.Scene} was activated by something else; it is let go");
                undoing.Add(handle);
                preload = null;
            }
            // A scene being let go of is switched off and unloaded as soon as it has loaded.
            if (undoing.Contains(handle))
            {
                scenes.SwitchOff(handle);
                // The handle is only taken out of the list after the unload completes. Until then
                // Busy stays true and Step does nothing.
                scenes.Unload(handle, () =>
                {
                    undoing.Remove(handle);
                    scenes.ReleaseUnusedAssets();
                    Step();
                });
                return;
            }
            // Only the load this passage asked for counts as its arrival. Loads of other scenes
            // are ignored.
            if (passage == null || passage.Arrived || !passage.Let || passage.Loading != handle) return;
            Arrive();
        }

        private void Arrive()
        {
            passage.Arrived = true;
            passage.Since = 0;
            if (passage.Entry)
            {
                try
                {
                    scenes.MakeActive(passage.Loading);
                    ulong leaving = passage.Leaving;
                    // A leaving handle of 0, or one equal to the new scene, is not unloaded, so
                    // the scene just made active is never dropped.
                    if (leaving != 0 && leaving != passage.Loading)
                    {
                        scenes.SwitchOff(leaving);
                        scenes.Unload(leaving, scenes.ReleaseUnusedAssets);
                    }
                    Action<Scene> arrived = Arrived;
                    arrived?.Invoke(scenes.Find(passage.Loading));
                }
                catch (Exception problem)
                {
                    // A scene that came in badly is uncovered anyway.
                    Debug.LogException(problem);
                    Lower();
                }
            }
        }

        private void Signalled(bool ready)
        {
            // A signal sent before the scene arrives is ignored, and the cover waits until the
            // ceiling has passed instead.
            if (passage == null || !passage.Arrived) return;
            // A toss still lowers the cover, but it is not counted as ready.
            Readied += ready ? 1 : 0;
            // Ready or not, the scene has had its say, so the cover comes off.
            if (lowering) return;
            Lower();
        }

        private void Raise(CrossingSide left, CrossingSide right)
        {
            // The motion preference is read each time the cover is raised.
            plate.ReduceMotion = DuelPreferences.ReduceMotion;
            if (left == null && right == null) plate.Bare();
            else plate.Fill(left?.Name, left?.Badge, right?.Name, right?.Badge);
            plate.Enter();
            raised = true;
            lowering = false;
            Readied = 0;
        }

        private void Lower()
        {
            // The motion preference is read again, since it may have changed while the cover was up.
            plate.ReduceMotion = DuelPreferences.ReduceMotion;
            plate.Leave();
            lowering = true;
            Settle();
        }

        private void Settle()
        {
            if (!lowering || !plate.Gone) return;
            raised = false;
            lowering = false;
            // The passage is only cleared once the plate is gone, so InFlight and Busy stay true
            // until the cover is off.
            passage = null;
        }

        private void Fail(string why)
        {
            Debug.LogError($"the scene crossing failed: {why}. The plate is lifted off the scene that is still there");
            Passage failed = passage;
            // The passage is cleared and the cover lowered before Undo and the handlers run, so a
            // crossing asked for from Failed is not turned away as in flight and keeps its cover.
            passage = null;
            Lower();
            if (failed != null && failed.Entry)
            {
                // A load that was started is let activate and then unloaded, because a held-back
                // scene cannot be dropped while it is still held.
                if (failed.Begun && failed.Loading != 0) Undo(failed.Loading);
                Action failed_failed = Failed;
                failed_failed?.Invoke();
            }
        }

        /// <summary>The cover a crossing stands for while its cover is up.</summary>
        private static readonly IDuelCover CrossingCover = new Cover();

        private sealed class Cover : IDuelCover
        {
            /// <summary>
            /// This reads the static state, so it reports on whichever crossing is current.
            /// </summary>
            public bool Covering => Blocking;
            public void Back() { }
        }

        /// <summary>A scene preloaded and held back from activating.</summary>
        private sealed class Withheld
        {
            /// <summary>A scene preloaded and held back.</summary>
            public Withheld(string scene, ulong handle)
            {
                Scene = scene;
                Handle = handle;
            }

            /// <summary>The name of the scene being preloaded.</summary>
            public string Scene { get; }

            /// <summary>The handle of the scene being preloaded.</summary>
            public ulong Handle { get; }
        }

        /// <summary>One scene change in flight, either an entry or a return. It carries the scene that
        /// was active when it began, which an entry switches off once it has arrived.</summary>
        private sealed class Passage
        {
            /// <summary>A scene change in flight.</summary>
            public Passage(string scene, bool entry, ulong leaving)
            {
                Scene = scene;
                Entry = entry;
                Leaving = leaving;
            }

            /// <summary>The name of the scene being changed to.</summary>
            public string Scene { get; }

            /// <summary>Whether this is an entry rather than a return.</summary>
            public bool Entry { get; }

            /// <summary>The scene that was active when the change began.</summary>
            public ulong Leaving { get; }

            /// <summary>The handle of the scene being loaded, or 0 while there is not one yet.</summary>
            public ulong Loading { get; set; }

            /// <summary>Whether an entry's load has been asked for or taken from a preload.</summary>
            public bool Begun { get; set; }

            /// <summary>Whether the scene has been let activate, or its single load asked for.</summary>
            public bool Let { get; set; }

            /// <summary>Whether the scene has been loaded.</summary>
            public bool Arrived { get; set; }

            /// <summary>How long the scene has been let activate without arriving, which is checked
            /// against <see cref="PatienceSeconds"/>.</summary>
            public float Waited { get; set; }

            /// <summary>How long the scene has been loaded, which is checked against
            /// <see cref="CeilingSeconds"/>.</summary>
            public float Since { get; set; }
        }

        /// <summary>The route a game is given: the crossing in play, made first where there is none.</summary>
        private sealed class PlayedCrossing : ISceneCrossing
        {
            /// <inheritdoc />
            public void Preload(string scene)
            {
                Played()?.Preload(scene);
            }

            /// <inheritdoc />
            public void Abandon()
            {
                // Abandon never creates a crossing, because there is nothing to let go of when
                // none exists.
                current?.Abandon();
            }

            /// <inheritdoc />
            public void Enter(string scene, CrossingSide left, CrossingSide right)
            {
                Required().Enter(scene, left, right);
            }

            /// <inheritdoc />
            public void Return(string scene)
            {
                Required().Return(scene);
            }

            /// <summary>The crossing in play, which a scene change cannot do without.</summary>
            private static SceneCrossing Required()
            {
                return Played() ?? throw new InvalidOperationException(
                    "the scene crossing runs in play mode and in a player; outside them no scene can be loaded, and a check hands its own crossing");
            }
        }
    }
}
