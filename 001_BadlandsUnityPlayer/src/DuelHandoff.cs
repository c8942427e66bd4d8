using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using UnityEngine.SceneManagement;
using Badlands.Client.Wire;
using Badlands.ServerClient;
using Badlands.Unity.Presentation;

namespace Badlands.Unity.Player
{
    /// <summary>
    /// Where a duel chosen in the lobby and the scene that will play it meet. The lobby holds the
    /// duel here while the duel's scene loads, and the duel is delivered to that scene once it has
    /// become active.
    /// </summary>
    public static class DuelHandoff
    {
        /// <summary>
        /// At most one of these six is set at a time, because every HandOver drops the others
        /// before it stores its own.
        /// </summary>
        private static HeldSeat seat;
        private static HeldWatch watch;
        private static HeldReplay replay;
        private static HeldDemo demo;
        private static HeldTutorial tutorial;
        private static HeldVsAi vsAi;
        /// <summary>
        /// Whether Loaded, Entered and Drop are subscribed. It keeps Listen from subscribing twice
        /// and Quiet from unsubscribing what was never added.
        /// </summary>
        private static bool listening;

        /// <summary>Whether there is a duel waiting for a scene that will play it.</summary>
        public static bool Holding
            => seat != null || watch != null || replay != null || demo != null || tutorial != null || vsAi != null;

        /// <summary>
        /// Holds a seat nobody plays at once. Whatever was held before is dropped first.
        /// </summary>
        public static void HandOver(SeatedPlay seated, long oneSeed, long twoSeed)
        {
            if (seated == null)
            {
                throw new ArgumentNullException(nameof(seated));
            }
            if (seated.Standing == SeatStanding.Stopped)
            {
                // A stopped seat has nothing in it a duel scene could play.
                throw new InvalidOperationException(
                    "this seat has stopped, so there is nothing live to hand to a duel scene"
                    + (seated.Failure == null ? string.Empty : ": " + seated.Failure.Message));
            }
            // Drop runs before the new duel is stored. Stored first, the Take calls inside Drop
            // would clear it again, and a seat held from before would never be disposed.
            Drop();
            seat = new HeldSeat(seated, oneSeed, twoSeed);
            // Listen comes last, so the scene events are only subscribed once something is held
            // for them to deliver.
            Listen();
        }

        /// <summary>
        /// Holds a watch nobody plays at once. Watching holds no stream, so there is nothing of its
        /// own to dispose.
        /// </summary>
        public static void HandOver(string address, long watched, PlayerId from, int poll)
        {
            Drop();
            watch = new HeldWatch(address, watched, from, poll);
            Listen();
        }

        /// <summary>
        /// Holds a match nobody replays at once. Its replay is disposed when it is given up on.
        /// </summary>
        public static void HandOver(HeldReplay replaying)
        {
            if (replaying == null)
            {
                throw new ArgumentNullException(nameof(replaying));
            }
            Drop();
            replay = replaying;
            Listen();
        }

        /// <summary>
        /// Holds a demo nobody is shown at once. There is nothing to dispose, so being given up on
        /// means letting it go.
        /// </summary>
        public static void HandOver(HeldDemo showing)
        {
            if (showing == null)
            {
                throw new ArgumentNullException(nameof(showing));
            }
            Drop();
            demo = showing;
            Listen();
        }

        /// <summary>Holds a lesson nobody teaches yet. Being given up on means letting it go.</summary>
        public static void HandOver(HeldTutorial playing)
        {
            if (playing == null)
            {
                throw new ArgumentNullException(nameof(playing));
            }
            Drop();
            tutorial = playing;
            Listen();
        }

        /// <summary>Holds a game against the computer nobody plays yet. Being given up on means letting it go.</summary>
        public static void HandOver(HeldVsAi playing)
        {
            if (playing == null)
            {
                throw new ArgumentNullException(nameof(playing));
            }
            Drop();
            vsAi = playing;
            Listen();
        }

        /// <summary>The duel being handed over, and stops being held — for a game that cannot start after all.</summary>
        public static HeldSeat TakeSeat()
        {
            var taken = seat;
            seat = null;
            // Quiet only unsubscribes once nothing is held. Taking one of the six while another is
            // still held keeps the events wired.
            Quiet();
            return taken;
        }

        /// <summary>The watch being handed over, and stops being held — for a watch that cannot start after all.</summary>
        public static HeldWatch TakeWatch()
        {
            var taken = watch;
            watch = null;
            Quiet();
            return taken;
        }

        /// <summary>The match being handed over, and stops being held — for a replay that cannot start after all.</summary>
        public static HeldReplay TakeReplay()
        {
            var taken = replay;
            replay = null;
            Quiet();
            return taken;
        }

        /// <summary>The demo being handed over, and stops being held — for one that cannot be shown after all.</summary>
        public static HeldDemo TakeDemo()
        {
            var taken = demo;
            demo = null;
            Quiet();
            return taken;
        }

        /// <summary>The lesson being handed over, and stops being held.</summary>
        public static HeldTutorial TakeTutorial()
        {
            var taken = tutorial;
            tutorial = null;
            Quiet();
            return taken;
        }

        /// <summary>The game against the computer being handed over, and stops being held.</summary>
        public static HeldVsAi TakeVsAi()
        {
            var taken = vsAi;
            vsAi = null;
            Quiet();
            return taken;
        }

        /// <summary>Drops whatever is held, disposing a held seat and a held replay.</summary>
        public static void Drop()
        {
            // Everything is taken before anything is disposed. The final Take calls Quiet with
            // nothing held, so the events are unhooked even if a Dispose below throws.
            var held = TakeSeat();
            TakeWatch();
            var viewed = TakeReplay();
            TakeDemo();
            TakeTutorial();
            TakeVsAi();
            // Only the seat and the replay have anything to dispose. A watch, demo, lesson or game
            // against the computer is simply let go.
            if (held != null)
            {
                held.Seat.Dispose();
            }
            if (viewed != null)
            {
                viewed.Replay.Dispose();
            }
        }

        /// <summary>
        /// Gives the held duel to the scene that just became active. Returns whether a duel was
        /// delivered; false when nothing is held.
        /// </summary>
        public static bool Deliver(Scene loaded)
        {
            // Loaded and Entered can both fire for one crossing. The second call finds nothing
            // held and returns false instead of delivering twice.
            if (!Holding)
            {
                return false;
            }
            // The duel is taken out before Into runs. A scene that throws therefore leaves nothing
            // held, and later scene loads cannot deliver it again.
            var playing = TakeSeat();
            var watching = TakeWatch();
            var replaying = TakeReplay();
            var showing = TakeDemo();
            var teaching = TakeTutorial();
            var againstTheAi = TakeVsAi();
            try
            {
                Into(loaded, playing, watching, replaying, showing, teaching, againstTheAi);
                return true;
            }
            catch (Exception)
            {
                // A hand-over the scene could not take is not left holding a seat or a replay.
                if (playing != null)
                {
                    playing.Seat.Dispose();
                }
                if (replaying != null)
                {
                    replaying.Replay.Dispose();
                }
                // The exception is rethrown after cleanup, so the caller still learns the scene
                // could not take the duel.
                throw;
            }
        }

        /// <summary>Hands whichever hand-over is in it to whatever is supposed to show it.</summary>
        private static void Into(
            Scene loaded, HeldSeat playing, HeldWatch watching, HeldReplay replaying, HeldDemo showing,
            HeldTutorial teaching, HeldVsAi againstTheAi)
        {
            var board = In<DuelPresenter>(loaded);
            if (board == null)
            {
                throw new InvalidOperationException(
                    "the scene `" + loaded.name + "` has no DuelPresenter, so there is no board for a duel to be drawn on and nothing for this hand-off to be delivered into");
            }
            var chairs = In<ChairNames>(loaded);
            var resting = In<BadlandsSpectatorBehaviour>(loaded);
            var surface = In<DuelUi>(loaded);
            // The checks run demo, lesson, game against the computer, seat, replay, and watch
            // last. Only one is ever held, so the order only decides which branch a duel reaches.
            if (showing != null)
            {
                // Every kind of duel except a watch switches off the scene's spectator, so it does
                // not run alongside the behaviour that plays the duel.
                if (resting != null)
                {
                    resting.enabled = false;
                }
                Demo(board, surface, showing);
                return;
            }
            if (teaching != null)
            {
                if (resting != null)
                {
                    resting.enabled = false;
                }
                Teacher(board).Play(board, chairs, surface, teaching);
                return;
            }
            if (againstTheAi != null)
            {
                if (resting != null)
                {
                    resting.enabled = false;
                }
                AiOpponent(board).Play(board, chairs, surface, againstTheAi);
                return;
            }
            if (playing != null)
            {
                if (resting != null)
                {
                    resting.enabled = false;
                }
                Seat(board).Adopt(
                    board, chairs, surface, playing.Seat, playing.PlayerOneSeed, playing.PlayerTwoSeed);
                return;
            }
            if (replaying != null)
            {
                if (resting != null)
                {
                    resting.enabled = false;
                }
                Replay(board).Play(board, chairs, surface, replaying);
                return;
            }
            // Reaching this point means none of the other five was held. Deliver returns early
            // when nothing is held, so watching is set here.
            if (resting == null)
            {
                throw new InvalidOperationException(
                    "the scene `" + loaded.name + "` has no BadlandsSpectatorBehaviour, so there is nothing in it to point at the match this hand-off was to watch");
            }
            resting.Watch(board, chairs, watching.Server, watching.Match, watching.Seat, watching.Poll);
            // The spectator is given the duel's surface as its way back.
            resting.LeavesBy(surface);
        }

        /// <summary>
        /// Shows a demo's empty board with its sleeve, playmat and arena. No seat is adopted and no
        /// wire opened.
        /// </summary>
        private static void Demo(DuelPresenter board, DuelUi surface, HeldDemo showing)
        {
            // Both sides use the same sleeve, playmat and arena, because a demo has no opponent of
            // its own.
            board.Show(HeldDemo.Board(), HeldDemo.NoPrintings);
            board.SetSleeves(showing.Sleeve, showing.Sleeve);
            var dressing = TableDressing.Of(board);
            if (dressing != null)
            {
                dressing.Dress(showing.Playmat, showing.Playmat, showing.Arena, showing.Arena);
            }
            if (surface != null)
            {
                surface.ShowsADemo();
            }
            // A demo has no behaviour to signal readiness, so the loading scene is told here that
            // the board is ready.
            SceneCrossing.Ready();
        }

        /// <summary>
        /// The replay behaviour in the scene, or one of its own added to the board when the scene
        /// has none.
        /// </summary>
        private static BadlandsReplayBehaviour Replay(DuelPresenter board)
        {
            var existing = In<BadlandsReplayBehaviour>(board.gameObject.scene);
            // A behaviour added here sits on the board's own object, so it goes away with the
            // scene.
            return existing != null ? existing : board.gameObject.AddComponent<BadlandsReplayBehaviour>();
        }

        /// <summary>
        /// The tutorial behaviour in the scene, or one of its own added to the board when the scene
        /// has none.
        /// </summary>
        private static BadlandsTutorialBehaviour Teacher(DuelPresenter board)
        {
            var existing = In<BadlandsTutorialBehaviour>(board.gameObject.scene);
            return existing != null ? existing : board.gameObject.AddComponent<BadlandsTutorialBehaviour>();
        }

        /// <summary>
        /// The behaviour for a game against the computer in the scene, or one of its own added to
        /// the board when the scene has none.
        /// </summary>
        private static BadlandsVsAiBehaviour AiOpponent(DuelPresenter board)
        {
            var existing = In<BadlandsVsAiBehaviour>(board.gameObject.scene);
            return existing != null ? existing : board.gameObject.AddComponent<BadlandsVsAiBehaviour>();
        }

        /// <summary>
        /// The behaviour that adopts a seat in the scene, or one of its own added to the board when
        /// the scene has none.
        /// </summary>
        internal static BadlandsDuelBehaviour Seat(DuelPresenter board)
        {
            var existing = In<BadlandsDuelBehaviour>(board.gameObject.scene);
            return existing != null ? existing : board.gameObject.AddComponent<BadlandsDuelBehaviour>();
        }

        /// <summary>
        /// The first instance of <typeparamref name="T"/> among a scene's root objects and their
        /// descendants, inactive ones included, or null when there is none.
        /// </summary>
        private static T In<T>(Scene scene) where T : UnityEngine.Component
        {
            // Scene.GetRootGameObjects walks the roots in scene order, so with several matches the
            // first root that has one wins.
            foreach (var root in scene.GetRootGameObjects())
            {
                // The true argument includes inactive objects, so a behaviour the scene starts
                // disabled is still found and used.
                var found = root.GetComponentInChildren<T>(true);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        private static void Listen()
        {
            if (!listening)
            {
                listening = true;
                SceneManager.sceneLoaded += Loaded;
                SceneCrossing.Arrived += Entered;
                // A crossing that fails drops whatever is held, so a seat or a replay is not left
                // open with no scene to take it.
                SceneCrossing.Failed += Drop;
            }
        }

        private static void Quiet()
        {
            if (listening && !Holding)
            {
                listening = false;
                SceneManager.sceneLoaded -= Loaded;
                SceneCrossing.Arrived -= Entered;
                SceneCrossing.Failed -= Drop;
            }
        }

        /// <summary>
        /// Delivers the duel to a scene that was loaded, unless the loading scene is still loading
        /// through it; then <see cref="SceneCrossing.Arrived"/> delivers it.
        /// </summary>
        private static void Loaded(Scene loaded, LoadSceneMode mode)
        {
            // While the loading scene is mid-crossing, the scene loaded is not yet the one to play
            // in. Delivery then waits for SceneCrossing.Arrived, which brings the target scene.
            if (SceneCrossing.Loading)
            {
                return;
            }
            Deliver(loaded);
        }

        /// <summary>Delivers the duel to the scene the loading scene arrived at.</summary>
        private static void Entered(Scene entered) => Deliver(entered);
    }

    /// <summary>
    /// A seat that is carrying a duel across a scene boundary, with the seeds it is played from.
    /// </summary>
    public sealed class HeldSeat
    {
        internal HeldSeat(SeatedPlay seat, long oneSeed, long twoSeed)
        {
            Seat = seat;
            PlayerOneSeed = oneSeed;
            PlayerTwoSeed = twoSeed;
        }

        /// <summary>The seat, still open — disposing it is the one way a duel that is never played stops the server waiting for it.</summary>
        public SeatedPlay Seat { get; private set; }

        /// <summary>The seed for player one.</summary>
        public long PlayerOneSeed { get; private set; }

        /// <summary>The seed for player two.</summary>
        public long PlayerTwoSeed { get; private set; }
    }

    /// <summary>
    /// A match to watch and the seat it is watched from, carried across a scene boundary. Watching
    /// keeps no stream, only what <c>BadlandsSpectatorBehaviour.Watch</c> needs to start.
    /// </summary>
    public sealed class HeldWatch
    {
        /// <param name="poll">How often the match is polled, handed to the spectator behaviour as it is.</param>
        internal HeldWatch(string server, long match, PlayerId seat, int poll)
        {
            Server = server;
            Match = match;
            Seat = seat;
            Poll = poll;
        }

        /// <summary>The server the match is on.</summary>
        public string Server { get; private set; }

        /// <summary>The match being watched.</summary>
        public long Match { get; private set; }

        /// <summary>Which seat the match is watched from.</summary>
        public PlayerId Seat { get; private set; }

        /// <summary>How often the match is polled.</summary>
        public int Poll { get; private set; }
    }

    /// <summary>
    /// A finished match carried across a scene boundary: the replay, the printings it was played
    /// between, the seat it is watched from and its two chairs.
    /// </summary>
    public sealed class HeldReplay
    {
        /// <param name="printed">The card catalogue read alongside the replay.</param>
        public HeldReplay(
            Badlands.Client.InProcess.InProcessReplay replay, CardCatalogue printed, PlayerId seat,
            ReplayChair playerOne, ReplayChair playerTwo, bool rated)
        {
            if (replay == null)
            {
                throw new ArgumentNullException(nameof(replay));
            }
            if (printed == null)
            {
                throw new ArgumentNullException(nameof(printed));
            }
            Replay = replay;
            Printed = printed;
            Seat = seat;
            PlayerOne = playerOne;
            PlayerTwo = playerTwo;
            Rated = rated;
        }

        /// <summary>The recorded match.</summary>
        public Badlands.Client.InProcess.InProcessReplay Replay { get; private set; }

        /// <summary>The printings the match was played between.</summary>
        public CardCatalogue Printed { get; private set; }

        /// <summary>Which seat is at the near side of the board.</summary>
        public PlayerId Seat { get; private set; }

        /// <summary>The chair of player one.</summary>
        public ReplayChair PlayerOne { get; private set; }

        /// <summary>The chair of player two.</summary>
        public ReplayChair PlayerTwo { get; private set; }

        /// <summary>Whether the match counted for the standings.</summary>
        public bool Rated { get; private set; }

        /// <summary>The chair of the given player: player one's for the first seat, player two's otherwise.</summary>
        public ReplayChair In(PlayerId player) => player != PlayerId.One ? PlayerTwo : PlayerOne;
    }

    /// <summary>
    /// A demo board to show: the sleeve, playmat and arena it is dressed with, over an empty board.
    /// </summary>
    public sealed class HeldDemo
    {
        /// <summary>The size each side's main deck is shown at.</summary>
        public const int MainDeckCards = 40;

        /// <summary>The size each side's nexus deck is shown at.</summary>
        public const int NexusDeckCards = 13;

        /// <summary>Each side's army slots, drawn empty.</summary>
        private const int ArmySlots = 5;

        /// <summary>Each side's trap slots, drawn empty.</summary>
        private const int TrapSlots = 3;

        public HeldDemo(string sleeve, string playmat, string arena)
        {
            Sleeve = sleeve;
            Playmat = playmat;
            Arena = arena;
        }

        public string Sleeve { get; private set; }
        public string Playmat { get; private set; }
        public string Arena { get; private set; }

        /// <summary>An empty board with an ongoing result and both sides alike.</summary>
        internal static SpectatorView Board()
        {
            // The demo view fills every collection with an empty array rather than null, so the
            // drawing code can iterate over it without checks.
            return new SpectatorView
            {
                Seat = PlayerId.One,
                TurnNumber = 0,
                Phase = TurnPhase.Setup,
                ActivePlayer = PlayerId.One,
                Result = new GameResult.Ongoing(),
                ToAct = null,
                Prompt = null,
                Window = null,
                Arena = null,
                Stack = new Resolvable[0],
                Battle = null,
                PendingDuelResults = new PendingDuelResult[0],
                Near = Side(),
                Far = Side(),
            };
        }

        private static OpponentSideView Side()
        {
            return new OpponentSideView
            {
                Board = new BoardView
                {
                    Hp = 20,
                    Army = new CardView[ArmySlots],
                    LegendZone = null,
                    Discard = new CardView[0],
                    Exile = new CardView[0],
                    MainDeckSize = MainDeckCards,
                    Counters = new CountersView
                    {
                        DeckOutDamage = 0,
                        WishesUsedThisTurn = 0,
                        AttacksDeclaredThisTurn = new Dictionary<CardInstanceId, int>(),
                        EffectUsagesThisTurn = new EffectUsageView[0],
                        PaymentSubstitutions = new PaymentSubstitution[0],
                        RestrictionFacts = new string[0],
                    },
                    Statuses = new StatusInstance[0],
                    HeldStatuses = new StatusInstance[0],
                },
                HandCount = 0,
                TrapZones = new TrapSlotView[TrapSlots],
                ReserveCount = 0,
                FaceUpReserve = new CardView[0],
                NexusDeckCount = NexusDeckCards,
                Revealed = new CardView[0],
            };
        }

        /// <summary>A catalogue with no printings and no keywords.</summary>
        internal static readonly CardCatalogue NoPrintings = new CardCatalogue
        {
            Printings = new CatalogueEntry[0],
            Keywords = new string[0],
        };
    }

    /// <summary>A lesson carried across a scene boundary, with the name and avatar it is taught under.</summary>
    public sealed class HeldTutorial
    {
        public HeldTutorial(string id, Tutorial tutorial, string name, string avatar)
        {
            if (string.IsNullOrEmpty(id))
            {
                throw new ArgumentException("a tutorial is handed over by its id", nameof(id));
            }
            if (tutorial == null)
            {
                throw new ArgumentNullException(nameof(tutorial));
            }
            Id = id;
            Tutorial = tutorial;
            Name = name;
            Avatar = avatar;
        }

        public string Id { get; private set; }
        public Tutorial Tutorial { get; private set; }
        public string Name { get; private set; }
        public string Avatar { get; private set; }
    }

    /// <summary>
    /// One chair of a replayed match's standing, carried across the scene boundary to the result
    /// screen.
    /// </summary>
    public sealed class ReplayChair
    {
        /// <param name="division">The tier's division number.</param>
        /// <param name="ratingBefore">The standing <c>ratingChange</c> applies to, or null.</param>
        /// <param name="ratingChange">How the match moved the standing, or null.</param>
        public ReplayChair(string name, string tier, int division, int? ratingBefore, int? ratingChange)
        {
            Name = name;
            Tier = tier;
            Division = division;
            RatingBefore = ratingBefore;
            RatingChange = ratingChange;
        }

        public string Name { get; private set; }
        public string Tier { get; private set; }
        public int Division { get; private set; }

        /// <summary>The standing before the match, or null when there is none.</summary>
        public int? RatingBefore { get; private set; }

        /// <summary>How the match moved the standing, or null when it moved nothing.</summary>
        public int? RatingChange { get; private set; }
    }

    /// <summary>
    /// The packaged opening duel, read from a resource named after its seed.
    /// </summary>
    public static class DuelOpening
    {
        /// <summary>The shuffle the duel is played over.</summary>
        public const long Seed = 1;

        /// <summary>The resource the document is packaged under — one per value of <see cref="Seed"/>.</summary>
        public static string ResourcePath
            => "BadlandsOpeningSeed" + Seed.ToString(System.Globalization.CultureInfo.InvariantCulture);

        public static string Document() => StagedDocument.Read(ResourcePath);
    }

    /// <summary>
    /// One pending asking: who is being asked, and exactly one of the two typed offers — an
    /// <c>ActionOffer</c> to take a move from, or a <c>QuestionOffer</c> to answer.
    /// </summary>
    public sealed class HandedOffer
    {
        internal HandedOffer(PlayerId player, Badlands.Client.Session.ActionOffer offer, Badlands.Client.Session.QuestionOffer question)
        {
            Player = player;
            Offer = offer;
            Question = question;
        }

        /// <summary>The player asked.</summary>
        public PlayerId Player { get; private set; }

        /// <summary>The action asking — exactly one of the two is set.</summary>
        public Badlands.Client.Session.ActionOffer Offer { get; private set; }

        /// <summary>The question asking — exactly one of the two is set.</summary>
        public Badlands.Client.Session.QuestionOffer Question { get; private set; }
    }

    /// <summary>
    /// The choices a stream is handed: each asking blocks the stream's thread until the game
    /// answers it from its own thread, and the pending asking can be read at any time.
    /// </summary>
    public sealed class HandedChoices : Badlands.Unity.Duel.IDuelChoices, Badlands.Unity.Duel.IDuelSets, System.IDisposable
    {
        private readonly object asking = new object();
        /// <summary>
        /// The array is shared and never changed. Every abandoned asking returns this same
        /// one-entry list holding -1.
        /// </summary>
        private static readonly System.Collections.Generic.IReadOnlyList<int> Abandoned = new int[] { Badlands.Unity.Duel.DuelRunner.Abandon };
        /// <summary>
        /// At returns this to mean not found. Answered rejects it, so it can never become a real
        /// ordinal.
        /// </summary>
        private const int NothingAnsweredYet = int.MinValue;

        private HandedOffer pending;
        private System.Collections.Generic.IReadOnlyList<int> answer;
        /// <summary>
        /// This is true only while a ChooseSeveral is waiting, so AnswerAll cannot answer a
        /// single-answer question with several picks.
        /// </summary>
        private bool several;
        private bool over;
        private bool interrupted;

        /// <summary>The asking a stream is blocking on, or null when there is none.</summary>
        public HandedOffer Pending()
        {
            lock (asking)
            {
                return pending;
            }
        }

        /// <summary>
        /// Answers the pending action asking with one of the offered options by identity, waking the
        /// blocked <c>ChooseAction</c>. False when nothing is pending in an action asking, or when
        /// the action is not one of the pending options.
        /// </summary>
        public bool Take(Badlands.Client.Session.OfferedAction action)
        {
            if (action == null)
            {
                throw new System.ArgumentNullException(nameof(action));
            }
            lock (asking)
            {
                if (pending == null || pending.Offer == null)
                {
                    return false;
                }
                return Answered(At(pending.Offer.Actions, action));
            }
        }

        /// <summary>
        /// Answers the pending question asking with one of the offered options by identity.
        /// </summary>
        public bool Answer(Badlands.Client.Session.OfferedAnswer option)
        {
            if (option == null)
            {
                throw new System.ArgumentNullException(nameof(option));
            }
            lock (asking)
            {
                if (pending == null || pending.Question == null)
                {
                    return false;
                }
                return Answered(At(pending.Question.Options, option));
            }
        }

        /// <summary>
        /// Answers the pending several-answer question with chosen options by identity, waking the
        /// blocked <c>ChooseSeveral</c>. False when nothing is pending in a several-asking, when no
        /// option is chosen, or when one is not among the pending options.
        /// </summary>
        public bool AnswerAll(System.Collections.Generic.IReadOnlyList<Badlands.Client.Session.OfferedAnswer> picks)
        {
            if (picks == null)
            {
                throw new System.ArgumentNullException(nameof(picks));
            }
            lock (asking)
            {
                if (pending == null || pending.Question == null || !several || picks.Count == 0)
                {
                    return false;
                }

                var answers = new int[picks.Count];
                for (var pick = 0; pick < picks.Count; pick++)
                {
                    answers[pick] = At(pending.Question.Options, picks[pick]);
                    if (answers[pick] == NothingAnsweredYet)
                    {
                        // One pick outside the offered options rejects the whole answer, and the
                        // waiting asking stays pending.
                        return false;
                    }
                }

                return Answered(answers);
            }
        }

        /// <summary>Gives the waiting asking up with the abandoned answer. False when nothing is pending.</summary>
        public bool GiveUp()
        {
            lock (asking)
            {
                return pending != null && Answered(Badlands.Unity.Duel.DuelRunner.Abandon);
            }
        }

        /// <summary>
        /// Gives the waiting asking up with the abandoned answer, or, when nothing is pending, holds
        /// that answer for the next asking. Raises <see cref="Interrupted"/> either way.
        /// </summary>
        public bool Interrupt()
        {
            bool answered;
            // The Interrupted event is raised after the lock is released. Handlers can then call
            // back into this object without running under the lock.
            lock (asking)
            {
                if (pending != null)
                {
                    answered = Answered(Badlands.Unity.Duel.DuelRunner.Abandon);
                }
                else
                {
                    // Nothing was waiting: the answer is held until the next asking.
                    interrupted = true;
                    answered = false;
                }
            }

            Interrupted?.Invoke();
            return answered;
        }

        public event System.Action Interrupted;

        public int ChooseAction(Badlands.Client.Wire.PlayerId player, System.Collections.Generic.IReadOnlyList<Badlands.Client.Session.OfferedAction> offered)
        {
            if (offered == null)
            {
                throw new System.ArgumentNullException(nameof(offered));
            }

            if (offered.Count == 0)
            {
                throw new System.InvalidOperationException(
                    "a seat is asked what to do only where there is something to do, and " + player + " was offered nothing at all — not even the concede ruling R135 offers at every moment of an ongoing duel");
            }

            // The offer is read from the first option, so every option in one asking is expected
            // to share it.
            return Ask(new HandedOffer(player, offered[0].Offer, null), false)[0];
        }

        public int Choose(Badlands.Client.Wire.PlayerId player, System.Collections.Generic.IReadOnlyList<Badlands.Client.Session.OfferedAnswer> options)
        {
            if (options == null)
            {
                throw new System.ArgumentNullException(nameof(options));
            }

            if (options.Count == 0)
            {
                throw new System.InvalidOperationException(
                    "a question the board can answer with nothing at all is not asked in the first place (ruling R110), so " + player + " has been handed one that is");
            }

            return Ask(new HandedOffer(player, null, options[0].Offer), false)[0];
        }

        public System.Collections.Generic.IReadOnlyList<int> ChooseSeveral(Badlands.Client.Wire.PlayerId player, System.Collections.Generic.IReadOnlyList<Badlands.Client.Session.OfferedAnswer> options)
        {
            if (options == null)
            {
                throw new System.ArgumentNullException(nameof(options));
            }

            if (options.Count == 0)
            {
                throw new System.InvalidOperationException(
                    "a question the board can answer with nothing at all is not asked in the first place (ruling R110), so " + player + " has been handed one that is");
            }

            return Ask(new HandedOffer(player, null, options[0].Offer), true);
        }

        public void Dispose()
        {
            lock (asking)
            {
                // Dispose does not clear a held interrupt. It does not need to, because Ask checks
                // over first and every later asking returns Abandoned.
                over = true;
                pending = null;
                System.Threading.Monitor.PulseAll(asking);
            }
        }

        private System.Collections.Generic.IReadOnlyList<int> Ask(HandedOffer open, bool payment)
        {
            lock (asking)
            {
                if (over)
                {
                    return Abandoned;
                }

                if (interrupted)
                {
                    // A held answer spends itself on the next thing the stream
                    // is asked.
                    interrupted = false;
                    return Abandoned;
                }

                pending = open;
                several = payment;
                answer = null;
                // Waking the other waiters here lets a reader waiting on the lock see the new
                // pending asking.
                System.Threading.Monitor.PulseAll(asking);

                // The loop guards against spurious wake-ups and pulses meant for other waiters. It
                // ends only on a real answer or on Dispose.
                while (!over && answer == null)
                {
                    System.Threading.Monitor.Wait(asking);
                }

                pending = null;
                several = false;
                // Dispose wins over an answer that arrived at the same moment, so a disposed
                // stream always receives Abandoned.
                var given = over ? Abandoned : answer;
                answer = null;
                return given;
            }
        }

        private bool Answered(int ordinal)
        {
            return ordinal != NothingAnsweredYet && Answered(new[] { ordinal });
        }

        private bool Answered(System.Collections.Generic.IReadOnlyList<int> ordinals)
        {
            // The caller must already hold the lock. Every caller here calls this from inside lock
            // (asking).
            pending = null;
            answer = ordinals;
            System.Threading.Monitor.PulseAll(asking);
            return true;
        }

        private static int At<TEntry>(System.Collections.Generic.IReadOnlyList<TEntry> among, TEntry one) where TEntry : class
        {
            for (var i = 0; i < among.Count; i++)
            {
                // Options are matched by reference, so an equal copy of an offered option does not
                // count.
                if (ReferenceEquals(among[i], one))
                {
                    return i;
                }
            }
            return NothingAnsweredYet;
        }
    }

    /// <summary>
    /// A game against the computer carried across a scene boundary: the person's deck, the bot's
    /// deck and tier, and the seeds it is played from.
    /// </summary>
    public sealed class HeldVsAi
    {
        /// <summary>The seat the person plays from.</summary>
        public const PlayerId PersonSeat = PlayerId.One;

        public HeldVsAi(
            Badlands.Client.InProcess.BotTier tier, DecklistDocument person, string personDeck,
            Badlands.Client.InProcess.BotDeck bot, long seed, long botSeed, string name, string avatar, string opponent)
        {
            // The two decks are enumerated later by Opening, so null lists are rejected here
            // rather than failing while the JSON is being written.
            if (person == null || person.MainDeck == null || person.NexusDeck == null)
            {
                throw new ArgumentNullException(nameof(person), "a duel against the AI is played with a deck");
            }
            Tier = tier;
            Person = person;
            PersonDeck = personDeck;
            Bot = bot ?? throw new ArgumentNullException(nameof(bot));
            Seed = seed;
            BotSeed = botSeed;
            Name = name;
            Avatar = avatar;
            Opponent = opponent;
        }

        public Badlands.Client.InProcess.BotTier Tier { get; private set; }
        public DecklistDocument Person { get; private set; }
        public string PersonDeck { get; private set; }
        public Badlands.Client.InProcess.BotDeck Bot { get; private set; }
        public long Seed { get; private set; }
        public long BotSeed { get; private set; }
        public string Name { get; private set; }
        public string Avatar { get; private set; }
        public string Opponent { get; private set; }

        /// <summary>The opening document for the duel over the given card set, as JSON.</summary>
        public string Opening(string cardSet)
        {
            if (string.IsNullOrEmpty(cardSet))
            {
                throw new ArgumentException("a duel against the AI opens over a named card set", nameof(cardSet));
            }
            using (var stream = new MemoryStream())
            {
                using (var writer = new Utf8JsonWriter(stream))
                {
                    writer.WriteStartObject();
                    // The cards array is always written empty. Only the card set is named.
                    writer.WriteStartArray("cards");
                    writer.WriteEndArray();
                    writer.WriteString("cardSet", cardSet);
                    Decklist(writer, "playerOne", Person.MainDeck, Person.NexusDeck);
                    Decklist(writer, "playerTwo", Bot.Main, Bot.Nexus);
                    // Only Seed goes into the document. BotSeed does not appear in it.
                    writer.WriteNumber("seed", Seed);
                    writer.WriteBoolean("untimed", true);
                    writer.WriteEndObject();
                }
                // The writer is disposed before this line, which flushes it. Reading the stream
                // inside the inner using would return an incomplete document.
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        public override string ToString()
        {
            return "a duel against the " + Tier + " AI: " + (PersonDeck ?? "the person's deck") + " against " + Bot.Id
                + ", seed " + Seed + ", bot seed " + BotSeed;
        }

        private static void Decklist(Utf8JsonWriter writer, string seat, IEnumerable<string> main, IEnumerable<string> nexus)
        {
            writer.WriteStartObject(seat);
            writer.WriteStartArray("mainDeck");
            foreach (var card in main)
            {
                writer.WriteStringValue(card);
            }
            writer.WriteEndArray();
            writer.WriteStartArray("nexusDeck");
            foreach (var card in nexus)
            {
                writer.WriteStringValue(card);
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
    }
}
