using System;
using System.Globalization;
using System.Collections.Generic;
using Badlands.Client.Session;
using Badlands.Client.Wire;
using Badlands.ServerClient;
using Badlands.Unity.Duel;
using Badlands.Unity.Presentation;
using UnityEngine;

namespace Badlands.Unity.Player
{
    /// <summary>A Badlands duel as a component: drop this onto a GameObject with a
    /// `DuelPresenter` and press play, and a seat is taken on the configured server and the duel
    /// is shown and played through it.
    ///
    /// It plays the duel to completion and stops there, quitting only an unattended launch.
    /// </summary>
    [AddComponentMenu("Badlands/Duel")]
    public sealed class BadlandsDuelBehaviour : MonoBehaviour
    {
        /// <summary>The argument that quits an unattended launch once its match is decided.</summary>
        public const string QuitArgument = "-badlands-quit-when-decided";

        public const int DefaultPollMilliseconds = 250;

        /// <summary>The match number that asks for a new match rather than joining one.</summary>
        public const long NewMatch = 0;

        /// <summary>The deck in the staged document this seat plays with.</summary>
        private const string JoiningDeck = "playerOne";

        /// <summary>The match this seat is joining, and 0 while the server starts a new one.</summary>
        [SerializeField] private long match;

        [SerializeField] private DuelPresenter presenter;

        /// <summary>Where the two account names are written, or nothing to write them to.</summary>
        [SerializeField] private ChairNames chairs;

        /// <summary>The screen the player plays through, or nothing, in which case the seat is
        /// played by seeded choices.</summary>
        [SerializeField] private DuelUi screen;

        /// <summary>The seeds the seeded choices draw from when there is no screen.</summary>
        [SerializeField] private long playerOneSeed = 32;
        [SerializeField] private long playerTwoSeed = 33;

        /// <summary>The server a seat is taken from, as a host and a port, and the account name or
        /// the ticket the seat is taken under.</summary>
        [SerializeField] private string server = string.Empty;
        [SerializeField] private string account = string.Empty;
        [SerializeField] private string ticket = string.Empty;
        [SerializeField] private int pollMilliseconds = DefaultPollMilliseconds;

        private SeatedPlay play;
        private bool decided;
        private bool named;

        public long? Match { get; private set; }
        public PlayerId? Seat { get; private set; }

        /// <summary>The two accounts at this table, assigned when the server names the seats, and
        /// written into the chairs when they arrive.</summary>
        public string PlayerOneAccount { get; private set; }

        public string PlayerTwoAccount { get; private set; }

        /// <summary>What the match looks like now, written on every board shown.</summary>
        public PlayerView Showing { get; private set; }

        public ControllerReveal Revealed { get; private set; }

        /// <summary>What ended the seat, when something did.</summary>
        public Exception Stopped { get; private set; }

        /// <summary>How the line to the server is doing.</summary>
        public LinkHealth Health => play != null ? play.Health : LinkHealth.Healthy;

        /// <summary>How long the opponent has been away, or nothing while there is nothing to
        /// say.</summary>
        public long? OpponentAwayMillis =>
            play != null ? play.OpponentAwayMillis : (long?)null;

        /// <summary>Asks again at once.</summary>
        public void Retry()
        {
            if (play != null)
            {
                play.Retry();
            }
        }

        private void Start()
        {
            // A caller that ran Adopt, Play or Redeem before the first frame already owns a seat,
            // and starting another one here would stop it.
            if (play != null)
            {
                // A seat was already adopted before this object's first frame.
                return;
            }

            // A seat handed over from the previous scene takes precedence over the inspector
            // fields. An empty ticket means sitting by account, and anything else means redeeming.
            HeldSeat held = DuelHandoff.TakeSeat();
            if (held != null)
            {
                // A seat handed over by the scene before this one.
                Adopt(presenter, chairs, held.Seat, held.PlayerOneSeed, held.PlayerTwoSeed);
            }
            else if (string.IsNullOrEmpty(ticket))
            {
                Play(presenter, chairs, server, account, match, pollMilliseconds, playerOneSeed, playerTwoSeed);
            }
            else
            {
                Redeem(presenter, chairs, server, ticket, pollMilliseconds, playerOneSeed, playerTwoSeed);
            }
        }

        /// <summary>Takes a seat under an account on the given server.</summary>
        public void Play(
            DuelPresenter board,
            ChairNames names,
            string address,
            string who,
            long joining,
            int poll,
            long oneSeed,
            long twoSeed)
        {
            Settle(board, names, poll, oneSeed, twoSeed);
            server = address;
            account = who;
            ticket = string.Empty;
            match = joining;
            Begin();
        }

        /// <summary>Takes the seat a ticket is redeemed for.</summary>
        public void Redeem(
            DuelPresenter board,
            ChairNames names,
            string address,
            string redeeming,
            int poll,
            long oneSeed,
            long twoSeed)
        {
            Settle(board, names, poll, oneSeed, twoSeed);
            server = address;
            account = string.Empty;
            ticket = redeeming;
            match = NewMatch;
            Begin();
        }

        /// <summary>Shows and drives a seat this scene did not sit, through this scene's own
        /// screen.</summary>
        public void Adopt(
            DuelPresenter board,
            ChairNames names,
            SeatedPlay seated,
            long oneSeed,
            long twoSeed)
        {
            Adopt(board, names, screen, seated, oneSeed, twoSeed);
        }

        /// <summary>Shows and drives a seat this scene did not sit, through the given screen.</summary>
        public void Adopt(
            DuelPresenter board,
            ChairNames names,
            DuelUi through,
            SeatedPlay seated,
            long oneSeed,
            long twoSeed)
        {
            Adopt(board, names, through, seated, oneSeed, twoSeed, playedBy: null);
        }

        /// <summary>`Adopt` through a screen, with the choices the player makes handed to
        /// whatever `playedBy` builds around them.</summary>
        public void Adopt(
            DuelPresenter board,
            ChairNames names,
            DuelUi through,
            SeatedPlay seated,
            Func<HandedChoices, IDuelChoices> playedBy)
        {
            if (playedBy == null)
            {
                throw new ArgumentNullException(nameof(playedBy));
            }

            // This overload takes the seeds already stored on the component; a screen is required,
            // since Chooser throws when playedBy is given without one.
            Adopt(board, names, through, seated, playerOneSeed, playerTwoSeed, playedBy);
        }

        private void Adopt(
            DuelPresenter board,
            ChairNames names,
            DuelUi through,
            SeatedPlay seated,
            long oneSeed,
            long twoSeed,
            Func<HandedChoices, IDuelChoices> playedBy)
        {
            if (seated == null)
            {
                throw new ArgumentNullException(nameof(seated));
            }

            // Settle stops any seat already held first, so two seats never run on one component,
            // and it clears everything recorded about the previous one.
            Settle(board, names, through, pollMilliseconds, oneSeed, twoSeed);
            try
            {
                if (presenter == null)
                {
                    throw new InvalidOperationException(
                        "this duel has no presenter to draw on, so there is nothing for an adopted " +
                        "seat to show. Point its `presenter` field at the DuelPresenter that draws " +
                        "the board");
                }

                // play is assigned before seated.Play, so if Play throws, Stop in the catch still
                // disposes the adopted seat.
                play = seated;
                seated.Play(Chooser(oneSeed, twoSeed, playedBy));
            }
            catch (Exception adoption)
            {
                Stop();
                Report(adoption);
            }
        }

        /// <summary>Stops any seat already held and resets everything recorded about it before a
        /// new one is taken.</summary>
        private void Settle(DuelPresenter board, ChairNames names, int poll, long oneSeed, long twoSeed)
        {
            Settle(board, names, screen, poll, oneSeed, twoSeed);
        }

        private void Settle(
            DuelPresenter board,
            ChairNames names,
            DuelUi through,
            int poll,
            long oneSeed,
            long twoSeed)
        {
            // Stop must come before the fields are replaced, because it unsubscribes CoinCalled
            // from the old presenter and disposes the old seat.
            Stop();
            presenter = board;
            chairs = names;
            screen = through;
            pollMilliseconds = poll;
            playerOneSeed = oneSeed;
            playerTwoSeed = twoSeed;

            Match = null;
            Seat = null;
            PlayerOneAccount = null;
            PlayerTwoAccount = null;
            Showing = null;
            Revealed = null;
            Stopped = null;
            decided = false;
            named = false;
            // Clearing expired lets a new seat's clock run out again, even if the new clock turns
            // out to be the same object as before.
            expired = null;
        }

        private void Begin()
        {
            try
            {
                play = TakeASeat();
            }
            catch (Exception seating)
            {
                // A failure to take a seat is recorded in Stopped and shown; play stays null, so
                // Update does nothing afterwards.
                Report(seating);
            }
        }

        private void Update()
        {
            ShowWhatArrived();
        }

        /// <summary>Shows what has arrived, and answers for a seat.
        ///
        /// `Update` is this, and it can be called directly where no frame is being
        /// advanced.</summary>
        public void ShowWhatArrived()
        {
            if (play == null)
            {
                return;
            }

            Seating();
            WhoIsSitting();
            Linked();

            SeatedBoard arrived = play.Arrived();
            // When drawing fails, Show has already stopped the seat and play is now null, so the
            // rest of this frame must not run.
            if (arrived != null && !Show(arrived))
            {
                return;
            }

            DuelClock clock = play.Clocked();
            if (clock != null)
            {
                presenter.Clocked(clock);
            }

            Tossed();

            // False means putting a question failed and the seat was stopped; play is null from
            // here on.
            if (!Asking())
            {
                return;
            }

            OutOfTime();

            Exception stopped = play.Stopped();
            if (stopped != null)
            {
                Report(stopped);
            }
        }

        private void Seating()
        {
            long? seated = play.Match;
            // Comparing nullable values treats null to null as unchanged, so the log fires once
            // per newly assigned match.
            if (seated == Match)
            {
                return;
            }

            Match = seated;
            Seat = play.Seat;

            if (Match.HasValue)
            {
                Debug.Log("Badlands seated as " + Seat + " in match " + Match.Value.ToString(CultureInfo.InvariantCulture), this);
            }
        }

        private void WhoIsSitting()
        {
            // Names, sleeves, dressing and badges are applied once per seat; Settle resets named
            // for the next one.
            if (named)
            {
                return;
            }

            ServerResponse.Seating seating = play.Seating;
            // Seat must be known before anything is dressed, since every left-right ordering below
            // depends on which chair is this one.
            if (seating == null || !Seat.HasValue)
            {
                return;
            }

            named = true;
            PlayerOneAccount = seating.One;
            PlayerTwoAccount = seating.Two;
            if (chairs != null)
            {
                chairs.Write(PlayerId.One, seating.One);
                chairs.Write(PlayerId.Two, seating.Two);
            }

            // This seat's sleeve goes first, the opponent's second.
            bool one = Seat.Value == PlayerId.One;
            presenter.SetSleeves(
                one ? seating.OneSleeve : seating.TwoSleeve,
                one ? seating.TwoSleeve : seating.OneSleeve);

            Dress(presenter, seating, one);

            // Each seat's standing as its own badge.
            presenter.SetBadges(
                Badge(seating.OneRank, seating.OneAvatar),
                Badge(seating.TwoRank, seating.TwoAvatar));

            SceneCrossing.Ready();
        }

        /// <summary>Dresses the table with the playmats and arenas the server named, this seat's
        /// first, where the board has a dressing to take them.</summary>
        internal static void Dress(
            DuelPresenter board,
            ServerResponse.Seating table,
            bool one)
        {
            TableDressing dressing = TableDressing.Of(board);
            if (dressing == null)
            {
                return;
            }

            dressing.Dress(
                one ? table.OnePlaymat : table.TwoPlaymat,
                one ? table.TwoPlaymat : table.OnePlaymat,
                one ? table.OneArena : table.TwoArena,
                one ? table.TwoArena : table.OneArena);
        }

        /// <summary>One seat's standing as one badge, or nothing where there is neither a rank nor
        /// an avatar.</summary>
        internal static SeatBadge Badge(SeatRank rank, string avatar)
        {
            if (rank == null && avatar == null)
            {
                return null;
            }

            // A missing rank gives a null tier and division 0, which keeps an avatar-only badge.
            return new SeatBadge(rank == null ? null : rank.Tier, rank == null ? 0 : rank.Division, avatar);
        }

        private void OnDestroy()
        {
            Stop();
        }

        /// <summary>Shows one board and remembers it, and finishes once the result is decided.</summary>
        private bool Show(SeatedBoard board)
        {
            try
            {
                presenter.Remember(board.Earlier);
                presenter.Show(board.View, board.Reveal, play.Printed, board.Events);
                presenter.ShownAt(board.Revision);
                Showing = board.View;
                idle = board.Idle;
                Revealed = board.Reveal;
            }
            catch (Exception drawing)
            {
                Stop();
                Report(drawing);
                return false;
            }

            // decided guards Finish, so a result that stays on later boards is logged, and can
            // trigger a quit, only once.
            if (!decided && !(board.View.Result is GameResult.Ongoing))
            {
                decided = true;
                Finish(board.Revision, board.View.Result);
            }

            return true;
        }

        /// <summary>Records why the seat stopped, and says so.
        ///
        /// A failure that ended the seat over the link is logged as a warning and anything else as
        /// an exception, and the screen is told unless the link display already said it.
        /// </summary>
        private void Report(Exception failure)
        {
            Stopped = failure;
            // A failure that the link display recognises as the cause of the end counts as
            // expected and is logged as a warning without a stack trace.
            if (LinkShown.Ended(failure) != null)
            {
                Debug.LogWarning("Badlands seat ended: " + failure.Message, this);
            }
            else
            {
                Debug.LogException(failure, this);
            }

            DuelScreen through = screen == null ? null : screen.Screen;
            // When the link display has already shown why the seat ended, no second halt message
            // is put on the screen.
            if (LinkShown.Stopped(through, failure, DuelPresenter.Now))
            {
                return;
            }

            if (through != null)
            {
                through.Halt(
                    failure is ServerUnreachableException
                        ? Narration.Say(Phrase.LineConnectionLost)
                        : failure is TutorialDivergedException
                            ? Narration.Say(Phrase.LineTutorialOutOfDate)
                            : Narration.Say(Phrase.LineSeatStopped));
            }
        }

        /// <summary>Listens for the coin's call on the presenter, once, and draws the toss when
        /// there is one.</summary>
        private void Tossed()
        {
            // The presenter may be replaced between seats, so subscription is tracked by a flag
            // and undone in Stop on that same presenter.
            if (!calling)
            {
                presenter.CoinCalled += CallCoin;
                calling = true;
            }

            double turned;
            CoinToss tossed = play.Tossed(out turned);
            if (tossed != null)
            {
                presenter.SetToss(tossed, turned);
            }
        }

        private void CallCoin(CoinFace face)
        {
            if (play != null)
            {
                play.CallCoin(face);
            }
        }

        /// <summary>Hands the match back and lets the server forget it.</summary>
        private void Stop()
        {
            // The presenter is checked for null because Stop runs from OnDestroy and from Settle,
            // before any presenter may have been set.
            if (calling && presenter != null)
            {
                presenter.CoinCalled -= CallCoin;
                calling = false;
            }

            Deaf();
            handed = null;
            put = null;
            drawnWhenPut = 0;

            if (play != null)
            {
                play.Dispose();
                play = null;
            }
        }

        /// <summary>What plays the seat: seeded choices when there is no screen, and otherwise the
        /// choices the player hands over through the screen, wrapped by `playedBy` when it is
        /// given.
        /// </summary>
        private IDuelChoices Chooser(
            long oneSeed,
            long twoSeed,
            Func<HandedChoices, IDuelChoices> playedBy)
        {
            // No screen means no person can answer, so the seat is played by seeded choices;
            // asking for playedBy in that case is contradictory and throws.
            if (screen == null)
            {
                if (playedBy != null)
                {
                    throw new InvalidOperationException(
                        "this seat is to be played by a person through a screen, and this duel has " +
                        "no DuelUi for them to play it through");
                }

                return new SeededDuelChoices(oneSeed, twoSeed);
            }

            handed = new HandedChoices();
            return playedBy != null ? playedBy(handed) : handed;
        }

        /// <summary>Puts the pending question to the screen, frame by frame, only when it changed
        /// or a board has been drawn since it was last put.
        /// </summary>
        private bool Asking()
        {
            // With seeded choices there is nothing to put on screen, so a null handed counts as
            // success.
            if (handed == null)
            {
                return true;
            }

            Listen();

            // Nothing is put up to be chosen while the link is down, and anything up is taken
            // away. Questions are compared by reference.
            if (!LinkUp)
            {
                if (put != null || idlePut != null)
                {
                    put = null;
                    idlePut = null;
                    presenter.Settled();
                }

                return true;
            }

            HandedOffer question = handed.Pending();
            // The idle offer is shown only when no question is pending; a pending question always
            // takes precedence.
            ActionOffer held = question == null ? idle : null;

            // Asked again once a board has been drawn since it was last put.
            bool settling = (question != null || held != null) &&
                presenter.Drawings != drawnWhenPut;
            // Without the drawing count, a board redraw would clear the offer the presenter is
            // showing, and an unchanged question would never be shown again.
            if (ReferenceEquals(question, put) && ReferenceEquals(held, idlePut) && !settling)
            {
                return true;
            }

            put = question;
            idlePut = held;
            drawnWhenPut = presenter.Drawings;

            try
            {
                if (question == null && held != null)
                {
                    presenter.Offered(held);
                }
                else if (question == null)
                {
                    presenter.Settled();
                }
                else if (question.Offer != null)
                {
                    presenter.Offered(question.Offer);
                }
                else
                {
                    presenter.Questioned(question.Question);
                }
            }
            catch (Exception drawing)
            {
                Stop();
                Report(drawing);
                return false;
            }

            return true;
        }

        /// <summary>Gives up the pending choice when this machine's player has run out of time,
        /// once per clock.
        /// </summary>
        private void OutOfTime()
        {
            // Comparing expired by reference stops the pending choice from being given up every
            // frame under the same clock.
            if (handed == null ||
                !Seat.HasValue ||
                presenter.Clock == null || ReferenceEquals(presenter.Clock, expired))
            {
                return;
            }

            if (!presenter.OutOfTime(Seat.Value, DuelPresenter.Now))
            {
                return;
            }

            // The clock is recorded only when something was given up.
            if (handed.GiveUp())
            {
                expired = presenter.Clock;
            }
        }

        /// <summary>Listens on the screen, once.</summary>
        private void Listen()
        {
            if (listening != null || screen == null)
            {
                return;
            }

            DuelScreen through = screen.Screen;
            if (through == null)
            {
                return;
            }

            through.Chosen += Take;
            through.Answered += Answer;
            through.AnsweredAll += AnswerAll;
            through.Cancelled += GiveUp;
            through.Reconnecting += Retry;
            listening = through;
        }

        private void Deaf()
        {
            if (listening == null)
            {
                return;
            }

            listening.Chosen -= Take;
            listening.Answered -= Answer;
            listening.AnsweredAll -= AnswerAll;
            listening.Cancelled -= GiveUp;
            listening.Reconnecting -= Retry;
            listening = null;
        }

        private DuelScreen listening;
        private HandedChoices handed;
        private bool calling;
        private HandedOffer put;

        /// <summary>The number of boards drawn when the question was last put.</summary>
        private int drawnWhenPut;
        private ActionOffer idle;
        private ActionOffer idlePut;
        private DuelClock expired;

        /// <summary>Whether the link is healthy or only slow, so the player is asked to
        /// choose.</summary>
        private bool LinkUp
        {
            get
            {
                LinkHealth health = Health;
                return health == LinkHealth.Healthy || health == LinkHealth.Slow;
            }
        }

        /// <summary>Shows the link's state on the screen, until the seat has stopped.</summary>
        private void Linked()
        {
            if (Stopped != null)
            {
                return;
            }

            LinkShown.Seat(
                screen == null ? null : screen.Screen,
                play.Health,
                play.OpponentAwayMillis,
                Seat,
                DuelPresenter.Now);
        }

        /// <summary>Hands a choice over. A concession goes to the seat directly and interrupts
        /// the pending choice.
        /// </summary>
        private void Take(OfferedAction action)
        {
            // A concession skips the pending question, so it still gets through while the seat is
            // waiting on a different choice.
            if (action != null && action.Action is DuelAction.Concede && play != null)
            {
                play.Concede();
                if (handed != null)
                {
                    handed.Interrupt();
                }

                return;
            }

            if (handed != null)
            {
                handed.Take(action);
            }
        }

        private void Answer(OfferedAnswer option)
        {
            if (handed != null)
            {
                handed.Answer(option);
            }
        }

        private void AnswerAll(IReadOnlyList<OfferedAnswer> picks)
        {
            if (handed != null)
            {
                handed.AnswerAll(picks);
            }
        }

        private void GiveUp()
        {
            if (handed != null)
            {
                handed.GiveUp();
            }
        }

        /// <summary>Logs the finish, and quits only when `QuitArgument` is on the command line.
        /// Called once, from `Show` when a board first shows the result decided.
        /// </summary>
        private void Finish(int revision, GameResult result)
        {
            Debug.Log("Badlands duel decided at revision " + revision + ": " + result);
            foreach (string argument in Environment.GetCommandLineArgs())
            {
                if (argument == QuitArgument)
                {
                    // Application.Quit is ignored in the editor, so the flag only affects a built
                    // player.
                    Application.Quit(0);
                    break;
                }
            }
        }

        private SeatedPlay TakeASeat()
        {
            if (presenter == null)
            {
                throw new InvalidOperationException(
                    "this duel has no presenter to draw on, so there is nothing for a seat to show. " +
                    "Point its `presenter` field at the DuelPresenter that draws the board");
            }

            // A seat needs either a ticket or an account.
            if (string.IsNullOrEmpty(ticket) && string.IsNullOrEmpty(account))
            {
                throw new InvalidOperationException(
                    "this duel has no account to take a seat as. It is a name and the same string " +
                    "`Badlands.Cli --account` takes, and a server holds a seat for it by that " +
                    "name. A server that seats by ticket instead takes no account at all, and this " +
                    "component is given the ticket rather than the name");
            }

            // A null address becomes an empty string, so a missing server ends in the readable
            // error below.
            ServerAddress endpoint = ServerAddress.Parse(server ?? string.Empty);
            if (endpoint == null)
            {
                throw new InvalidOperationException(
                    "`" + server + "` is not a server address. It is a host and a port, as " +
                    "`127.0.0.1:9000`, and it is the same string `Badlands.Cli --server` takes");
            }

            // The decklist is read out of the same staged document the fingerprint describes.
            string document = BaseSetOpening.Document();
            // The decklist and the fingerprint must come from the same document string, or the
            // server would see a deck that does not match the fingerprint.
            DecklistDocument opening = StagedBaseSet.Decklist(document, JoiningDeck);

            string fingerprint = StagedBaseSet.Describe(document).Fingerprint;

            SeatedPlay play = string.IsNullOrEmpty(ticket)
                ? SeatedPlay.Sit(endpoint, account, opening, fingerprint,
                    sleeve: null, playmat: null, arena: null,
                    joining: Joining(), interval: Interval())
                : SeatedPlay.Redeem(endpoint, ticket, opening, fingerprint, null,
                    Interval(), null);
            try
            {
                // The seat is disposed when Play throws, because nothing else would hold a
                // reference to it.
                play.Play(Chooser(playerOneSeed, playerTwoSeed, null));
            }
            catch (Exception)
            {
                play.Dispose();
                throw;
            }

            return play;
        }

        private long? Joining()
        {
            // Any match number of 0 or below means start a new match rather than join one.
            return match > NewMatch ? (long?)match : null;
        }

        private TimeSpan Interval()
        {
            // The poll interval is clamped to at least 1 ms, so a 0 or negative inspector value
            // cannot turn into a zero or negative interval.
            return TimeSpan.FromMilliseconds(Mathf.Max(1, pollMilliseconds));
        }
    }
}
