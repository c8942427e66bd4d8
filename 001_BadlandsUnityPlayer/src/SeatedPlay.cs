using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Badlands.Client.Remote;
using Badlands.Client.Session;
using Badlands.Client.Wire;
using Badlands.ServerClient;
using Badlands.Unity.Duel;
using Badlands.Unity.Presentation;

namespace Badlands.Unity.Player
{
    /// <summary>
    /// A player sitting at one seat of a duel, either at a game server over a link that can fail or in a duel this
    /// process holds itself, and playing that seat on a thread of its own.
    /// </summary>
    public sealed partial class SeatedPlay : IDisposable
    {
        static readonly TimeSpan WaitingForAnOpponent = TimeSpan.FromMinutes(10);

        /// <summary>How long <see cref="Dispose"/> waits for the seat's thread to finish.</summary>
        const int DepartingMilliseconds = 5000;

        /// <summary>The revision standing for "no board published yet".</summary>
        const int NothingShownYet = -1;

        /// <summary>How often the duel clock is read while the board has not changed.</summary>
        internal static readonly TimeSpan ClockEvery = TimeSpan.FromSeconds(5);

        /// <summary>The game server the seat is taken at; null for a hosted seat.</summary>
        readonly ServerAddress server;
        /// <summary>The account the seat is taken for when no ticket is used.</summary>
        readonly string account;
        /// <summary>The ticket the seat is redeemed with, or null when it is taken with the account.</summary>
        readonly string ticket;
        /// <summary>
        /// The decklist and the choices from here to joining are kept for retaking the seat with
        /// the same settings.
        /// </summary>
        readonly DecklistDocument decklist;
        readonly string fingerprint;
        readonly string sleeve;
        readonly string playmat;
        readonly string arena;
        readonly long? joining;
        readonly TimeSpan interval;
        /// <summary>Asks the web server for a fresh ticket when a ticketed seat has to be taken back.</summary>
        readonly Func<SeatTicket> tickets;
        /// <summary>Whether this seat plays a duel this process holds rather than one at a game server.</summary>
        readonly bool hosted;

        /// <summary>
        /// Every mutable field below is read and written only under handOff, shared between the
        /// seat's thread and callers.
        /// </summary>
        readonly Thread player;
        readonly KeptLink kept;
        readonly object handOff = new object();
        readonly TossWatch toss = new TossWatch();

        /// <summary>
        /// Replaced on each retake, and null between losing a link and taking the seat back.
        /// </summary>
        IDuelSession duel;
        CardCatalogue printed;
        SeatedBoard arrived;
        DuelClock clocked;
        Exception failure;
        /// <summary>
        /// Makes Stopped hand out the failure once at most.
        /// </summary>
        bool reported;
        long? match;
        PlayerId? seat;
        ServerResponse.Seating seating;
        SeatStanding standing;
        IDuelChoices told;
        bool leaving;
        bool conceding;

        SeatedPlay(ServerAddress server, string account, string ticket, DecklistDocument decklist, string fingerprint, string sleeve, string playmat, string arena, long? joining, TimeSpan interval, Func<SeatTicket> tickets)
        {
            this.server = server;
            this.account = account;
            this.ticket = ticket;
            this.decklist = decklist;
            this.fingerprint = fingerprint;
            this.sleeve = sleeve;
            this.playmat = playmat;
            this.arena = arena;
            this.joining = joining;
            this.interval = interval;
            this.tickets = tickets;
            // Only a seat at a game server keeps a link. Every use of kept checks for null or runs
            // only when not hosted.
            kept = server == null ? null : new KeptLink(Down);
            player = new Thread(Sitting)
            {
                IsBackground = true,
                Name = "Badlands seat"
            };
        }

        SeatedPlay(IDuelSession duel, CardCatalogue printed, PlayerId person, TimeSpan interval)
            : this(null, null, null, null, null, null, null, null, null, interval, null)
        {
            // Set after the chained constructor, so the fields left null there stay null for a
            // hosted seat.
            hosted = true;
            this.duel = duel;
            this.printed = printed;
            this.seat = person;
            // A hosted seat has both players already present and skips straight to waiting for its
            // chooser.
            standing = SeatStanding.BothSeated;
        }

        /// <summary>
        /// Plays one seat of a duel this process opened and still holds, on a thread of its own.
        /// </summary>
        /// <exception cref="ArgumentNullException"><paramref name="duel"/> or <paramref name="printed"/> is null.</exception>
        public static SeatedPlay Host(IDuelSession duel, CardCatalogue printed, PlayerId person, TimeSpan interval)
        {
            if (duel == null) throw new ArgumentNullException("duel");
            if (printed == null) throw new ArgumentNullException("printed");
            var sitting = new SeatedPlay(duel, printed, person, interval);
            sitting.player.Start();
            return sitting;
        }

        /// <summary>
        /// Takes a seat at a game server for an account, on a thread of its own.
        /// </summary>
        /// <param name="server">The game server to take the seat at.</param>
        /// <param name="account">The account the seat is taken for.</param>
        /// <param name="decklist">The decklist sent with the seat and kept for any later retake.</param>
        /// <param name="fingerprint">The catalogue fingerprint sent with the decklist.</param>
        /// <param name="sleeve">The sleeve shown to the opponent; null for none.</param>
        /// <param name="playmat">The playmat sent with the seat; null for none.</param>
        /// <param name="arena">The arena sent with the seat; null for none.</param>
        /// <param name="joining">The match to rejoin, or null for a new one.</param>
        /// <param name="interval">How long to wait between reads of the seat for a change.</param>
        /// <exception cref="ArgumentNullException"><paramref name="server"/> or <paramref name="decklist"/> is null.</exception>
        public static SeatedPlay Sit(ServerAddress server, string account, DecklistDocument decklist, string fingerprint, string sleeve, string playmat, string arena, long? joining, TimeSpan interval)
        {
            return Sat(server, account, null, decklist, fingerprint, sleeve, playmat, arena, joining, interval, null);
        }

        /// <summary>
        /// Takes a seat by redeeming a ticket a web server handed out for it, on a thread of its own.
        /// </summary>
        /// <param name="server">The game server the ticket was handed out for.</param>
        /// <param name="ticket">The ticket to redeem; neither null nor empty.</param>
        /// <param name="decklist">The decklist sent with the seat and kept for any later retake.</param>
        /// <param name="fingerprint">The catalogue fingerprint sent with the decklist.</param>
        /// <param name="sleeve">The sleeve shown to the opponent; null for none.</param>
        /// <param name="interval">How long to wait between reads of the seat for a change.</param>
        /// <param name="tickets">Asks the web server for a fresh ticket when the seat has to be taken back.</param>
        /// <exception cref="ArgumentNullException"><paramref name="server"/> or <paramref name="decklist"/> is null.</exception>
        /// <exception cref="ArgumentException"><paramref name="ticket"/> is null or empty.</exception>
        public static SeatedPlay Redeem(ServerAddress server, string ticket, DecklistDocument decklist, string fingerprint, string sleeve, TimeSpan interval, Func<SeatTicket> tickets)
        {
            if (string.IsNullOrEmpty(ticket))
            {
                throw new ArgumentException("a ticketed seat is taken with a ticket, and this one is empty. A program gets one by asking the web server, never by minting one", "ticket");
            }
            return Sat(server, null, ticket, decklist, fingerprint, sleeve, null, null, null, interval, tickets);
        }

        static SeatedPlay Sat(ServerAddress server, string account, string ticket, DecklistDocument decklist, string fingerprint, string sleeve, string playmat, string arena, long? joining, TimeSpan interval, Func<SeatTicket> tickets)
        {
            if (server == null) throw new ArgumentNullException("server");
            if (decklist == null) throw new ArgumentNullException("decklist");
            var sitting = new SeatedPlay(server, account, ticket, decklist, fingerprint, sleeve, playmat, arena, joining, interval, tickets);
            sitting.player.Start();
            return sitting;
        }

        /// <summary>
        /// Tells the seat to play its side with the given choices.
        /// </summary>
        /// <exception cref="ArgumentNullException"><paramref name="choices"/> is null.</exception>
        /// <exception cref="InvalidOperationException">This seat has already been told to play.</exception>
        public void Play(IDuelChoices choices)
        {
            if (choices == null) throw new ArgumentNullException("choices");
            lock (handOff)
            {
                if (told != null)
                {
                    throw new InvalidOperationException("this seat has already been told to play, so a second chooser would be a second program playing one side of one duel");
                }
                told = choices;
                Monitor.PulseAll(handOff);
            }
        }

        /// <summary>
        /// Gives this seat up: the seat's thread concedes the duel the next time it goes around its loop.
        /// </summary>
        public void Concede()
        {
            lock (handOff)
            {
                conceding = true;
                Monitor.PulseAll(handOff);
            }
        }

        /// <summary>
        /// Calls the game's opening coin toss for this player.
        /// </summary>
        /// <param name="face">The face called.</param>
        public void CallCoin(CoinFace face)
        {
            toss.Call(face);
            lock (handOff)
            {
                Monitor.PulseAll(handOff);
            }
        }

        /// <summary>The outcome of the opening coin toss as far as this seat has taken it, and when.</summary>
        public CoinToss Tossed(out double at)
        {
            return toss.Taken(out at);
        }

        /// <summary>Where this seat is in its life.</summary>
        public SeatStanding Standing { get { lock (handOff) return standing; } }

        /// <summary>Why this seat stopped, or null while nothing has gone wrong.</summary>
        public Exception Failure { get { lock (handOff) return failure; } }

        /// <summary>The board published since the last call to this, or null if none has been.</summary>
        public SeatedBoard Arrived()
        {
            lock (handOff)
            {
                SeatedBoard at = arrived;
                arrived = null;
                return at;
            }
        }

        /// <summary>The duel clock read since the last call to this, or null if none has been.</summary>
        public DuelClock Clocked()
        {
            lock (handOff)
            {
                DuelClock at = clocked;
                clocked = null;
                return at;
            }
        }

        /// <summary>The failure to report, at most once; null once it has been reported or when there is none.</summary>
        internal Exception Stopped()
        {
            lock (handOff)
            {
                if (reported || failure == null)
                {
                    return null;
                }
                reported = true;
                return failure;
            }
        }

        /// <summary>The card catalogue this seat was shown, or null until the seat has been taken.</summary>
        public CardCatalogue Printed { get { lock (handOff) return printed; } }

        /// <summary>The match sat at, or null until the seat has been taken.</summary>
        public long? Match { get { lock (handOff) return match; } }

        /// <summary>Which seat was taken, or null until it has been.</summary>
        public PlayerId? Seat { get { lock (handOff) return seat; } }

        /// <summary>Who is sitting at the match, or null until it has been learned.</summary>
        public ServerResponse.Seating Seating { get { lock (handOff) return seating; } }

        /// <summary>How this seat's link is doing; healthy for a seat with no link.</summary>
        public LinkHealth Health { get { return kept == null ? LinkHealth.Healthy : kept.Health; } }

        /// <summary>
        /// How long the opponent has been away from the match, by the game server's account, or null while nothing
        /// is known.
        /// </summary>
        public long? OpponentAwayMillis
        {
            get
            {
                ServerResponse.Seating read = kept == null ? null : kept.Seating;
                PlayerId? mine = Seat;
                if (read == null || !mine.HasValue)
                {
                    return null;
                }
                return mine.Value == PlayerId.One ? read.TwoReconnectMillis : read.OneReconnectMillis;
            }
        }

        /// <summary>How many exchanges this seat's link has made; zero for a seat with no link.</summary>
        public int Exchanges { get { return kept == null ? 0 : kept.Exchanges; } }

        /// <summary>Makes the next attempt to reconnect without waiting out the backoff.</summary>
        public void Retry()
        {
            if (kept != null)
            {
                kept.Retry();
            }
        }

        /// <summary>Leaves the seat, closes its link and waits a while for its thread to stop.</summary>
        public void Dispose()
        {
            // The chooser is taken under the lock but disposed outside it, so its disposal cannot
            // block the seat's thread on handOff.
            IDisposable abandoned;
            lock (handOff)
            {
                leaving = true;
                abandoned = told as IDisposable;
                Monitor.PulseAll(handOff);
            }
            if (abandoned != null)
            {
                abandoned.Dispose();
            }
            // A hosted seat's duel belongs to the caller, so only a seat at a server closes its
            // session and link here.
            if (!hosted)
            {
                Close();
            }
            // Waits at most DepartingMilliseconds; the thread is a background thread, so it cannot
            // keep the process alive if it overruns.
            player.Join(DepartingMilliseconds);
        }

        /// <summary>Told by the link when it goes down, so choices waiting on it stop waiting.</summary>
        void Down()
        {
            // Interrupting outside the lock keeps the link's callback from waiting on the seat's
            // thread.
            HandedChoices waiting;
            lock (handOff)
            {
                waiting = told as HandedChoices;
                Monitor.PulseAll(handOff);
            }
            if (waiting != null)
            {
                waiting.Interrupt();
            }
        }

        void Sitting()
        {
            try
            {
                if (!hosted)
                {
                    Open();
                    // Each exchange with the game server takes the seat back and runs again when only the link dropped.
                    if (!OverTheLink(WaitForTheOtherSeat) || !OverTheLink(LearnWhoIsSitting))
                    {
                        return;
                    }
                    Stand(SeatStanding.BothSeated);
                }

                IDuelChoices choices = ToldToPlay();
                if (choices == null)
                {
                    return;
                }
                Stand(SeatStanding.Playing);
                Follow(choices);
            }
            catch (Exception failure)
            {
                lock (handOff)
                {
                    // A failure while leaving is expected teardown, not reported.
                    if (!leaving)
                    {
                        this.failure = failure;
                    }
                }
            }
            finally
            {
                // Runs on every exit, including a normal return, so Standing always ends at
                // Stopped and the link and session are closed. A hosted seat's duel belongs to the
                // caller, as in Dispose, so it is left open for the caller to close.
                Stand(SeatStanding.Stopped);
                if (!hosted)
                {
                    Close();
                }
            }
        }

        /// <summary>
        /// Runs one exchange with the game server, taking the seat back and running it again when only the connection
        /// behind it was lost.
        /// </summary>
        /// <remarks>Returns false when the seat could not be taken back; any other failure is thrown.</remarks>
        bool OverTheLink(Func<bool> step)
        {
            for (;;)
            {
                try
                {
                    return step();
                }
                catch (Exception caught) when (Dropped(caught))
                {
                    if (!Reconnected())
                    {
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// Whether <paramref name="failure"/> is the connection being lost while the seat can still be taken back and
        /// is not being left.
        /// </summary>
        bool Dropped(Exception failure)
        {
            // Only a lost connection counts as a drop. Refusals and other failures go on to fail
            // the seat.
            if (!Retakeable || !(failure is ServerUnreachableException))
            {
                return false;
            }
            lock (handOff)
            {
                return !leaving;
            }
        }

        /// <summary>
        /// Whether the seat can be taken back once its link fails: it is at a game server, and either needs no ticket
        /// or has something to ask for a fresh one.
        /// </summary>
        bool Retakeable
        {
            // A ticketed seat can only be retaken if it has a way to get a fresh ticket, since a
            // ticket is redeemed once.
            get { return !hosted && (ticket == null || tickets != null); }
        }

        /// <summary>
        /// Drops the session on the lost link and reconnects, taking the seat back.
        /// </summary>
        bool Reconnected()
        {
            IDuelSession session;
            lock (handOff)
            {
                // The stale session is detached under the lock and disposed outside it.
                session = duel;
                duel = null;
            }
            if (session != null)
            {
                session.Dispose();
            }
            // Returns false when the keeper gives up. Callers then stop without recording a
            // failure.
            return kept.Reconnect(Retake);
        }

        /// <summary>
        /// One attempt at taking the seat back; false while the server cannot be reached or is not ready yet.
        /// </summary>
        /// <remarks>A ticketed seat asks <see cref="tickets"/> for a fresh ticket first.</remarks>
        bool Retake()
        {
            ServerAddress seats = server;
            string retakeTicket = null;
            if (ticket != null)
            {
                SeatTicket fresh;
                try
                {
                    // Any failure asking for a ticket counts as the server not being reachable
                    // yet, so the keeper tries again.
                    fresh = tickets();
                }
                catch (Exception)
                {
                    return false;
                }
                // A null ticket ends retaking with a seat-ended failure rather than another
                // attempt.
                if (fresh == null)
                {
                    // The web server has no ticket left for this seat.
                    throw new SeatEndedException(SeatEnd.DuelEndedWhileAway, null);
                }
                // The fresh ticket may name a different game server than the first. A missing name
                // is parsed as empty so that it fails the same check as a malformed one.
                seats = ServerAddress.Parse(fresh.Server ?? string.Empty);
                if (seats == null)
                {
                    throw new InvalidOperationException("the web server named `" + fresh.Server + "` as the game server holding this seat, and that is not a host and a port");
                }
                retakeTicket = fresh.Ticket;
            }
            ServerLink link;
            try
            {
                link = ServerLink.Connect(seats);
            }
            catch (ServerUnreachableException)
            {
                return false;
            }
            SeatedDuelChannel later;
            IDuelSession retaken;
            try
            {
                later = retakeTicket == null
                    ? SeatedDuelChannel.Take(link, account, decklist, fingerprint, sleeve, playmat, arena, Match)
                    : SeatedDuelChannel.Redeem(link, retakeTicket, decklist, fingerprint, sleeve);
                retaken = RemoteDuelSession.Open(later, later.SeatDocument);
            }
            catch (ServerUnreachableException)
            {
                link.Dispose();
                return false;
            }
            catch (ServerRefusedException caught) when (NotYet(caught.Rule))
            {
                link.Dispose();
                return false;
            }
            catch (ServerRefusedException caught) when (caught.Rule == ServerRule.SeatEnded)
            {
                link.Dispose();
                throw new SeatEndedException(SeatEnd.DidNotReturnInTime, caught);
            }
            catch (Exception)
            {
                link.Dispose();
                throw;
            }
            // A retake must land on the same match and seat it first held. A different one is
            // disposed and fails the seat instead of playing someone else's side. For a new match,
            // match here is the one the server assigned in Open.
            if (later.Match != match || later.Seat != seat)
            {
                retaken.Dispose();
                throw new InvalidOperationException("this seat was taken back as " + later.Seat + " in match " + later.Match + ", and it was " + seat + " in match " + Said(match) + ": that is a different seat");
            }
            // Leaving is checked under the lock after the slow retake, so a Dispose that raced it
            // cannot leave a live session behind. Returning true lets the callers' loops find
            // leaving and stop.
            lock (handOff)
            {
                if (leaving)
                {
                    retaken.Dispose();
                    return true;
                }
                duel = retaken;
            }
            // The link is handed to the keeper only after the session is stored, so anything woken
            // by the link finds the new duel.
            return kept.Hold(link);
        }

        /// <summary>
        /// Whether a refusal only means the seat cannot be taken back yet, so another attempt may succeed.
        /// </summary>
        static bool NotYet(ServerRule rule)
        {
            // Starting, full and finned refusals all mean a later attempt may succeed.
            switch (rule)
            {
                case ServerRule.ServerStarting:
                case ServerRule.ServerFull:
                    return true;
            }
            return rule == ServerRule.TargetFinned;
        }

        /// <summary>Opens the seat and reads the catalogue off it, leaving the link open for the seat to be held on.</summary>
        void Open()
        {
            // The link is disposed if anything before the session opens fails. After that the
            // session and keeper own it.
            ServerLink link = ServerLink.Connect(server);
            SeatedDuelChannel channel;
            IDuelSession session;
            CardCatalogue read;
            try
            {
                read = link.Catalogue();
                channel = ticket == null
                    ? SeatedDuelChannel.Take(link, account, decklist, fingerprint, sleeve, playmat, arena, joining)
                    : SeatedDuelChannel.Redeem(link, ticket, decklist, fingerprint, sleeve);
                session = RemoteDuelSession.Open(channel, channel.SeatDocument);
            }
            catch (Exception)
            {
                link.Dispose();
                throw;
            }
            lock (handOff)
            {
                printed = read;
                match = channel.Match;
                seat = channel.Seat;
                // The catalogue, match and seat are recorded even when leaving, so callers can
                // still see what was taken.
                if (leaving)
                {
                    session.Dispose();
                    return;
                }
                duel = session;
                standing = SeatStanding.WaitingForTheOtherPlayer;
            }
            // The link is held only after the session is stored and the standing moved to waiting.
            kept.Hold(link);
        }

        bool LearnWhoIsSitting()
        {
            // A server that refuses to say who is sitting leaves the seating unknown.
            ServerResponse.Seating read;
            try
            {
                // A refusal still counts as success, so seating stays null.
                read = kept.Link.Seats();
            }
            catch (ServerRefusedException)
            {
                return true;
            }
            lock (handOff)
            {
                seating = read;
            }
            return true;
        }

        /// <summary>
        /// Returns the chooser, or null when leaving or when the seat could not be retaken while
        /// waiting.
        /// </summary>
        IDuelChoices ToldToPlay()
        {
            for (;;)
            {
                lock (handOff)
                {
                    // Wakes on being told, on leaving, or on the link failing. Down, Play,
                    // Concede, CallCoin and Dispose all pulse.
                    while (!leaving && told == null && (kept == null || !kept.Failing))
                    {
                        Monitor.Wait(handOff);
                    }
                    if (leaving || told != null)
                    {
                        // Leaving wins over a chooser told at the same moment.
                        return leaving ? null : told;
                    }
                }
                // Nothing has been told yet and the link has failed.
                if (!Retakeable)
                {
                    // A seat with nothing to retake with fails here instead of waiting forever on
                    // a dead link.
                    throw new ServerUnreachableException("the connection to the server failed while this seat waited to be told to play, and there is nothing to ask for another ticket with");
                }
                if (!Reconnected())
                {
                    return null;
                }
            }
        }

        void Follow(IDuelChoices choices)
        {
            PlayerId me = Seated();
            int shownUpTo = NothingShownYet;
            bool ended = false;
            bool publishedIdling = false;
            DateTime clockedWhen = DateTime.MinValue;
            bool personChooses = choices is HandedChoices;
            while (true)
            {
                // Null means the seat is being left, so play stops.
                IDuelSession session = Playing();
                if (session == null)
                {
                    return;
                }
                try
                {
                    // A pending concession is taken and cleared here. If the link drops while
                    // conceding, Concede sets the flag again, so the first pass after the seat is
                    // retaken concedes once more.
                    if (Conceding())
                    {
                        try
                        {
                            Conceded(session, me);
                        }
                        catch (Exception retake) when (Dropped(retake))
                        {
                            // Conceded again once the seat has been taken back.
                            Concede();
                            throw;
                        }
                        // Forces the next board to be published even if the revision did not move.
                        ended = true;
                    }
                    Acting acting = session.ToAct();
                    // Idling means the duel is ongoing and another seat is to act. A change in it
                    // republishes the board even at the same revision, since the Idle offer
                    // changes.
                    bool idling = acting.Result is GameResult.Ongoing && acting.ToAct != me;
                    bool changed = acting.Revision != shownUpTo || ended || idling != publishedIdling;
                    if (changed)
                    {
                        ended = false;
                        SeatBoard board = DuelRunner.BoardAsOf(session, me, acting);
                        IReadOnlyList<EventView> heard = Heard(session, me, shownUpTo);
                        // Only the first board carries the whole history, recounted from revision
                        // 0. Later boards carry just the events since the last one.
                        IReadOnlyList<EventView> earlier = shownUpTo == NothingShownYet ? Recounted(session, me, 0) : null;
                        ActionOffer idle = idling ? Idle(session.Actions(me)) : null;
                        publishedIdling = idling;
                        // Taken before shownUpTo moves, so the board names the revision it
                        // follows. The first board gets null.
                        int? since = shownUpTo != NothingShownYet ? shownUpTo : (int?)null;
                        shownUpTo = board.Revision;
                        Publish(new SeatedBoard(board.Revision, board.View, board.Reveal, heard, idle, earlier, since));
                    }
                    DateTime now = DateTime.UtcNow;
                    // The clock is read on every new board, and otherwise at most once every
                    // ClockEvery. For example, with five seconds and no change, reads come about
                    // every five seconds.
                    if (changed || now - clockedWhen >= ClockEvery)
                    {
                        clockedWhen = now;
                        ReadTheClock(session);
                    }
                    // Nothing is left to decide once the duel has ended.
                    if (!(acting.Result is GameResult.Ongoing))
                    {
                        break;
                    }
                    // Until the coin toss is over, each pass asks the server about it. When a
                    // program rather than a person's handed choices plays this seat and this seat
                    // is the caller, heads is called on its behalf and the toss is asked again.
                    if (!hosted && !toss.Over)
                    {
                        toss.Ask(kept.Link);
                        if (!personChooses)
                        {
                            PlayerId? caller = toss.Caller;
                            if (caller == me)
                            {
                                toss.Call(CoinFace.Heads);
                                toss.Ask(kept.Link);
                            }
                        }
                    }

                    // While the coin toss holds this seat's turn, wait rather than choosing for it.
                    if (!hosted && personChooses && acting.ToAct == me && toss.Holding)
                    {
                        if (!Waited())
                        {
                            return;
                        }
                        continue;
                    }

                    // A hosted seat answers for whichever player is to act, since this process
                    // holds the whole duel. A seat at a server answers only for its own player.
                    PlayerId answersFor = hosted && acting.ToAct.HasValue
                        ? acting.ToAct.Value
                        : me;
                    // After a successful advance the loop goes round at once and republishes.
                    // Otherwise it waits out the interval.
                    if (DuelRunner.Advance(session, choices, null, answersFor, acting))
                    {
                        ended = true;
                    }
                    else if (!Waited())
                    {
                        return;
                    }
                }
                catch (Exception failure) when (Dropped(failure))
                {
                    if (!Reconnected())
                    {
                        return;
                    }
                }
            }
        }

        IDuelSession Playing()
        {
            lock (handOff)
            {
                return leaving ? null : duel;
            }
        }

        PlayerId Seated()
        {
            lock (handOff)
            {
                if (!seat.HasValue)
                {
                    throw new InvalidOperationException("this seat is playing a duel it was never seated in");
                }
                return seat.Value;
            }
        }

        void Stand(SeatStanding where)
        {
            lock (handOff)
            {
                standing = where;
            }
        }

        /// <summary>The offer if everything in it is a concession, otherwise null.</summary>
        static ActionOffer Idle(ActionOffer offer)
        {
            // An empty offer counts as idle and is returned as it stands.
            foreach (OfferedAction action in offer.Actions)
            {
                if (!(action.Action is DuelAction.Concede))
                {
                    return null;
                }
            }
            return offer;
        }

        bool Conceding()
        {
            lock (handOff)
            {
                bool was = conceding;
                conceding = false;
                return was;
            }
        }

        /// <summary>
        /// Submits the concession on offer, asking again while the game refuses it, at most twenty times.
        /// </summary>
        static void Conceded(IDuelSession session, PlayerId seat)
        {
            // Tries at most twenty times. A refusal may come from the game not offering the
            // concession cleanly yet.
            for (int asking = 0; asking < 20; asking++)
            {
                ActionOffer offer = session.Actions(seat);
                OfferedAction refusing = null;
                foreach (OfferedAction action in offer.Actions)
                {
                    if (action.Action is DuelAction.Concede)
                    {
                        refusing = action;
                    }
                }
                // Stops as soon as no concession is offered or a submission is not refused.
                if (refusing == null || !(session.Submit(refusing.Choose()) is Submitted.Refused))
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Reads the duel clock off the session and keeps it for <see cref="Clocked"/>.
        /// </summary>
        void ReadTheClock(IDuelSession session)
        {
            DuelClock read;
            try
            {
                read = session.Clock();
            }
            catch (ServerRefusedException)
            {
                // A duel that keeps no clock refuses the read.
                return;
            }
            lock (handOff)
            {
                clocked = read;
            }
        }

        void Publish(SeatedBoard board)
        {
            lock (handOff)
            {
                arrived = board;
            }
        }

        /// <summary>
        /// Waits out the interval, waking early for the seat being left.
        /// </summary>
        /// <remarks>Returns false when the seat is being left, so the loop stops asking.</remarks>
        bool Waited()
        {
            lock (handOff)
            {
                if (leaving)
                {
                    return false;
                }
                // A pending concession skips the wait, so it is made on the next pass.
                if (conceding)
                {
                    // Go around the loop again at once so the concession is made.
                    return true;
                }
                // Woken early by any PulseAll, such as Play, Concede, CallCoin, Dispose or the
                // link going down.
                Monitor.Wait(handOff, interval);
                return !leaving;
            }
        }

        void Close()
        {
            IDuelSession session;
            lock (handOff)
            {
                session = duel;
                duel = null;
            }
            if (kept != null)
            {
                kept.Dispose();
            }
            if (session != null)
            {
                session.Dispose();
            }
        }

        static string Said(long? which)
        {
            // Names a match not yet known when the message is built.
            return which.HasValue ? which.Value.ToString(CultureInfo.InvariantCulture) : "this seat opened";
        }

        /// <summary>The events since <paramref name="drawn"/>, or null when nothing has been shown yet.</summary>
        static IReadOnlyList<EventView> Heard(IDuelSession session, PlayerId seat, int drawn)
        {
            // Nothing is recounted for the first board; that one uses Earlier instead.
            return drawn == NothingShownYet ? null : Recounted(session, seat, drawn);
        }

        /// <summary>The events since <paramref name="revision"/> as this seat sees them, or null when the session has none to give.</summary>
        static IReadOnlyList<EventView> Recounted(IDuelSession session, PlayerId seat, int revision)
        {
            // Any answer other than Since yields null events rather than failing the board.
            return session.EventsSince(revision, seat) is Recount.Since caught ? caught.Events : null;
        }
    }
}
