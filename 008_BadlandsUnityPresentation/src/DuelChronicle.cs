using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Badlands.Client.Session;
using Badlands.Client.Wire;

namespace Badlands.Unity.Presentation
{
    /// <summary>
    /// Keeps what *happened* in the duel, in the wording the <see cref="Narration"/>
    /// marks for every language to choose.
    ///
    /// <para>
    /// This walks the EventView history the client already holds, in the order it
    /// happened, so what the record contains is what this client heard and nothing it
    /// invents. A hidden card that moved is said to be *"something that moved"*, never
    /// named.
    /// </para>
    ///
    /// <para>
    /// Not <c>MonoBehaviour</c> — <c>new</c>, then <see cref="Hear"/> on every change.
    /// </para>
    /// </summary>
    public sealed partial class DuelChronicle
    {
        private readonly PlayerId viewer;
        private readonly Func<CardInstanceId, ChronicledCard?> cards;
        private readonly Func<PlayerId, string> names;

        private readonly List<ChronicleEntry> entries = new List<ChronicleEntry>();
        private readonly Dictionary<CardInstanceId, string> remembered
            = new Dictionary<CardInstanceId, string>();
        private readonly Dictionary<string, Trigger> learned = new Dictionary<string, Trigger>();
        private readonly List<Stacked> stack = new List<Stacked>();

        private readonly Dictionary<CardInstanceId, CardInstanceId> aimedAt
            = new Dictionary<CardInstanceId, CardInstanceId>();
        private readonly HashSet<CardInstanceId> aimSaid = new HashSet<CardInstanceId>();

        private readonly Dictionary<string, Dictionary<int, HeardStatus>> statuses
            = new Dictionary<string, Dictionary<int, HeardStatus>>();

        /// <summary>
        /// Where the coin toss's entry sits in <see cref="Entries"/>, so that
        /// <see cref="Toss"/> can reword it once the outcome is known; -1 before the coin
        /// has been heard.
        /// </summary>
        public int CoinAt { get; private set; } = -1;

        private EventView previous;
        private ChronicleChain chain;
        private int? linking;
        private PlayerId? active;
        private PlayerId? doing;
        private int turn;

        private bool coinHeard;
        private CoinFace coinFace;
        private CoinToss tossed;
        private bool orderSaid;
        private bool headed;
        private PlayerId? hiddenSetter;
        private Stacked? resolving;

        private static readonly Regex RenameGrant = new Regex(@"^Renamed (.+) in battle$");

        private static readonly Dictionary<PileKeyword, Phrase> Verbs = new Dictionary<PileKeyword, Phrase>
        {
            { PileKeyword.Search, Phrase.KeywordSearched },
            { PileKeyword.Recruit, Phrase.KeywordRecruited },
            { PileKeyword.Resurrect, Phrase.KeywordResurrected },
            { PileKeyword.Recycle, Phrase.KeywordRecycled },
            { PileKeyword.Bounce, Phrase.KeywordBounced },
            { PileKeyword.Spin, Phrase.KeywordSpun },
            { PileKeyword.Steal, Phrase.KeywordStole },
            { PileKeyword.FreeEquip, Phrase.KeywordEquipped },
            { PileKeyword.Refund, Phrase.KeywordRefunded },
            { PileKeyword.Dump, Phrase.KeywordDumped },
            { PileKeyword.PlayLegend, Phrase.KeywordPlayedLegend },
            { PileKeyword.Swap, Phrase.KeywordSwapped },
        };

        private const string CurseFiredUnsaid = "To Never See You Again";

        /// <param name="viewer">Whose record this is — straightening out *"you"* from the
        /// opponent's name needs to know which is which.</param>
        /// <param name="cards">The view's KnownCard: <c>null</c> for a card it has no name
        /// for, and the record reaches for the name only when the event left the wording
        /// without one.</param>
        /// <param name="names">The view's own naming, which is what the players carry.</param>
        /// <param name="replaying">Whether what is walked is a recording being put back.</param>
        public DuelChronicle(PlayerId viewer, Func<CardInstanceId, ChronicledCard?> cards,
            Func<PlayerId, string> names, bool replaying = false)
        {
            this.viewer = viewer;
            this.cards = cards ?? throw new ArgumentNullException(nameof(cards));
            this.names = names ?? throw new ArgumentNullException(nameof(names));
            Replaying = replaying;
        }

        /// <summary>
        /// Whether what is being walked is a recording being put back rather than this
        /// duel as it happens. A replay says who set or reserved a card without naming it.
        /// </summary>
        public bool Replaying { get; }

        public IReadOnlyList<ChronicleEntry> Entries => entries;

        /// <summary>
        /// Put down what a trigger or a quick-effect option is when it is offered, so that
        /// when what came of it arrives as history the record still knows which effect it was.
        /// </summary>
        public void Learn(ActionOffer offer)
        {
            if (offer == null) return;
            foreach (var offered in offer.Actions)
            {
                switch (offered.Action)
                {
                    case DuelAction.FireTrigger fire: Learn(fire.Trigger); break;
                    case DuelAction.DeclineTrigger decline: Learn(decline.Trigger); break;
                    case DuelAction.UseQuickEffect quick: Learn(quick.Effect); break;
                }
            }
        }

        /// <summary>
        /// Hears the events that happened after the first <paramref name="from"/> of
        /// them, which is how many this walk has already been through. Returns how many
        /// entries were added.
        /// </summary>
        public int Hear(IReadOnlyList<EventView> history, int from)
        {
            // The count is taken before the null check so the return is always entries added by
            // this call; a null history adds none and returns 0.
            int when = entries.Count;
            if (history == null) return 0;
            for (int i = Math.Max(0, from); i < history.Count; i++)
            {
                // Each event is handed the one after it, because a move followed by its own
                // TrapSet, HiddenTrapSet or CreatureSacrificed is left for that event to say.
                EventView next = i + 1 < history.Count ? history[i + 1] : null;
                Heard(history[i], next);
                // Kept after the event is heard, so that while an event is heard the field still
                // holds the event before it; Attacked reads it to tell a raised count from a new
                // attack.
                previous = history[i];
            }
            return entries.Count - when;
        }

        public void Learn(BattleView battle)
        {
            // A null battle means no battle is in progress, so all learned aims and the record of
            // which were said are dropped.
            if (battle == null) { aimedAt.Clear(); aimSaid.Clear(); return; }
            // A creature whose aim was already said is not learned again, so the same target is
            // never said twice for one attack.
            if (battle.Target.HasValue && !aimSaid.Contains(battle.Attacker))
                aimedAt[battle.Attacker] = battle.Target.Value;
        }

        private void Learn(PendingTrigger pending)
        {
            if (pending == null || pending.CardName == null) return;
            // A later offer for the same printed name and effect id replaces the earlier one.
            learned[Key(pending.CardName, pending.EffectId)] = pending.Trigger;
        }
        #region Hearing

        private void Heard(EventView heard, EventView next)
        {
            switch (heard)
            {
                case EventView.Disclosed disclosed:
                    Disclosed(disclosed.Event, (next as EventView.Disclosed)?.Event);
                    break;

                case EventView.HiddenCardMoved moved:
                    HiddenMove(moved, next);
                    break;

                // A card set face down: what is left to say is that one was set, and by whom.
                case EventView.HiddenTrapSet _:
                {
                    // With no hidden move to trap zone heard beforehand, the setter is taken to be
                    // the opponent, since the viewer's own sets are disclosed.
                    var setter = hiddenSetter ?? Other(viewer);
                    doing = setter;
                    Line(Say(Phrase.LogSetHidden, "name", Name(setter)), doing, true);
                    break;
                }

                // A grant whose name reads as a rename gets a line of its own; any other
                // grant is said by its name.
                case EventView.ShownModifierGranted grant:
                    if (Renaming(grant.Grant.Name) is var becomes && becomes != null)
                        Renamed(grant.Grant.Target, becomes);
                    else
                        Line(Say(Phrase.LogGranted,
                            "card", Card(grant.Grant.Target),
                            "grant", Narration.Card(grant.Grant.Name)), doing, false);
                    break;

                case EventView.ShownModifierExpired expired:
                    Line(Say(Phrase.LogGrantEnded,
                        "grant", Narration.Card(expired.Grant.Name),
                        "card", Card(expired.Grant.Target)), doing, false);
                    break;

                // A modifier on a hidden card says only *that something happened to it*.
                case EventView.HiddenModifierGranted _:
                    Line(Narration.Say(Phrase.LogGrantedHidden), doing, false);
                    break;

                case EventView.HiddenModifierExpired _:
                    Line(Narration.Say(Phrase.LogGrantEndedHidden), doing, false);
                    break;

                case EventView.HiddenCardTargeted targeted:
                    Line(Say(Phrase.LogTargetedHidden, "by", Card(targeted.By)),
                        Controller(targeted.By), false);
                    break;

                case EventView.ShownCardFound found:
                    Found(found.Player, found.Keyword, found.Card, false);
                    break;
                case EventView.HiddenCardFound found:
                    Found(found.Player, found.Keyword, null, true);
                    break;
                case EventView.ShownCardsLookedAt looked:
                    Line(looked.Cards.Count == 0
                        ? Say(Phrase.LogLookedAtMany, "name", Name(looked.Player), "n", Number(0))
                        : Say(Phrase.LogLookedAt, "name", Name(looked.Player),
                            "cards", Cards(looked.Cards)),
                        looked.Player, true);
                    break;
                case EventView.HiddenCardsLookedAt peeked:
                    Line(peeked.Count == 1
                        ? Say(Phrase.LogLookedAtOne, "name", Name(peeked.Player))
                        : Say(Phrase.LogLookedAtMany, "name", Name(peeked.Player),
                            "n", Number(peeked.Count)),
                        peeked.Player, true);
                    break;
                case EventView.HiddenCurseFired _:
                    if (!CurseFiredIsUnsaid())
                        Line(Narration.Say(Phrase.LogCurseFiredHidden), doing, true);
                    break;
            }
        }

        /// <summary>
        /// The name a grant renames a card to, or <c>null</c> when the grant is no rename.
        /// </summary>
        private static string Renaming(string grant)
            => grant == null ? null : RenameGrant.Match(grant) is var match && match.Success
                ? match.Groups[1].Value
                : null;

        private void Renamed(CardInstanceId target, string becomes)
        {
            string now = Narration.Card(becomes);

            // What was read before the grant is the card's own name — unless a rename was
            // already standing, in which case it is the name it had.
            string was;
            // When nothing is remembered, or what is remembered already equals the new name, the
            // earlier name is read from the printed name, then from the ordinary card name.
            if (!remembered.TryGetValue(target, out was) || was == now)
            {
                ChronicledCard? known = cards(target);
                was = known.HasValue && !string.IsNullOrEmpty(known.Value.PrintedName)
                    ? Narration.Card(known.Value.PrintedName)
                    : Card(target);
            }
            // The new name is remembered so a later rename can say what the card was called, and
            // so Card can still name it once the view forgets it.
            remembered[target] = now;

            Line(Say(Phrase.LogRenamed, "card", was, "becomes", now), doing, true);
        }

        private string Cards(IReadOnlyList<CardInstanceId> ids)
        {
            var names = new List<string>(ids.Count);
            foreach (CardInstanceId card in ids) names.Add(Card(card));
            return string.Join(Narration.Say(Phrase.ChoiceSeparator), names);
        }

        private void Found(PlayerId player, PileKeyword keyword, CardInstanceId? card,
            bool hidden)
        {
            string who = Name(player);
            string verb = Verb(keyword);
            string line = hidden
                ? Say(Phrase.LogFoundHidden, "name", who, "keyword", verb)
                : card.HasValue
                    ? Say(Phrase.LogFound, "name", who, "keyword", verb, "card", Card(card.Value))
                    : Say(Phrase.LogFoundNothing, "name", who, "keyword", verb);
            Line(line, player, true);
        }

        /// <summary>
        /// Whether a pile keyword can be told in the words the language has for it.
        /// </summary>
        public static bool Tells(PileKeyword keyword) => Verbs.ContainsKey(keyword);

        private static string Verb(PileKeyword keyword)
            => Verbs.TryGetValue(keyword, out Phrase phrase)
                ? Narration.Say(phrase)
                : PlayWords.Spaced(keyword.ToString()).ToLowerInvariant();

        /// <summary>
        /// Says which player goes first, once, and only after a coin was tossed and before
        /// the first turn: the first draw into a hand is that player's.
        /// </summary>
        private void Ordered(PlayerId drawing)
        {
            if (!coinHeard || orderSaid || turn != 0) return;
            orderSaid = true;
            Line(Say(Phrase.LogGoesFirst, "name", Name(drawing)), drawing, true);
        }
        /// <summary>
        /// Learns the visible coin toss and rewrites the coin's entry in its words.
        /// Returns whether the entry was rewritten.
        /// </summary>
        public bool Toss(CoinToss toss)
        {
            // The toss is kept even before the coin entry exists, so Coined uses it once
            // CoinFlipped arrives.
            tossed = toss;
            // Nothing is rewritten until the coin has been heard.
            if (CoinAt < 0) return false;
            string wording = Coined();
            ChronicleEntry entry = entries[CoinAt];
            // Returns false when the wording is unchanged, so callers redraw only on a real
            // change.
            if (string.Equals(entry.Text, wording, StringComparison.Ordinal)) return false;
            // Only the text changes; notice, actor, heading, chain and link are carried over, so
            // the notice still holds the first wording.
            entries[CoinAt] = new ChronicleEntry(wording, entry.Notice, entry.Actor,
                entry.Heading, entry.Chain, entry.Link);
            return true;
        }

        /// <summary>
        /// The coin's line — the face it landed on, or that it was tossed while the
        /// visible coin has not come down yet.
        /// </summary>
        private string Coined()
        {
            // Until a visible toss is known, the face from the event is said.
            if (tossed == null) return Say(Phrase.LogCoin, "face", Narration.Word(coinFace));
            return tossed.LandedFace is CoinFace landed
                ? Say(Phrase.LogCoin, "face", Narration.Word(landed))
                : Narration.Say(Phrase.LogCoinTossed);
        }
        private void HiddenMove(EventView.HiddenCardMoved moved, EventView next)
        {
            PlayerId? who = PlayerOf(moved.To) ?? PlayerOf(moved.From);

            // A card going to a trap zone is said by the HiddenTrapSet that follows it.
            if (moved.To is ZoneRef.TrapZone setting)
            {
                // The setter is remembered even when the line is left to the following
                // HiddenTrapSet, which reads it.
                hiddenSetter = setting.Player;
                if (next is EventView.HiddenTrapSet) return;
            }

            // The one already acting wins over the zone's owner, so a draw or move caused by an
            // effect is put on that effect's controller.
            PlayerId? actor = doing ?? who;

            if (moved.From is ZoneRef.MainDeck && moved.To is ZoneRef.Hand drew)
            {
                // Ordered *before* the draw is said, so that the opening draw that
                // decides who goes first reads in that order.
                Ordered(drew.Player);
                Line(Say(Phrase.LogDrewHidden, "name", Name(drew.Player)), actor ?? drew.Player, false);
                return;
            }

            if (moved.To is ZoneRef.Reserve reserve)
            {
                Line(Say(Phrase.LogReservedHidden, "name", Name(reserve.Player)),
                    actor ?? reserve.Player, false);
                return;
            }

            Line(Say(Phrase.LogMovedHidden, "from", Where(moved.From), "to", Where(moved.To)),
                actor, false);
        }
        private void Disclosed(DisclosedEvent happened, DisclosedEvent next)
        {
            switch (happened)
            {
                case DisclosedEvent.CardMoved moved:
                    Moved(moved, next);
                    break;

                case DisclosedEvent.Shuffled shuffled:
                    Line(Say(Phrase.LogShuffled, "zone", Where(shuffled.Zone)),
                        doing ?? PlayerOf(shuffled.Zone), false);
                    break;

                case DisclosedEvent.CardRevealed revealed:
                    Line(Say(Phrase.LogRevealed, "card", Card(revealed.Card)),
                        Controller(revealed.Card), false);
                    break;

                case DisclosedEvent.ReserveCardFlipped flipped:
                    Flipped(flipped);
                    break;

                case DisclosedEvent.TrapSet trap:
                    doing = Controller(trap.Card);
                    var wording = Replaying
                        ? Say(Phrase.LogSetHidden, "name", Name(doing ?? Other(viewer)))
                        : Say(Phrase.LogSet, "card", Card(trap.Card));
                    Line(wording, doing, true);
                    break;

                case DisclosedEvent.EquipmentAttached attached:
                    doing = Controller(attached.Equipment);
                    Line(Say(Phrase.LogAttached, "equipment", Card(attached.Equipment),
                        "creature", Card(attached.Creature)), doing, true);
                    break;

                case DisclosedEvent.CreatureSacrificed sacrificed:
                    Line(Say(Phrase.LogSacrificed, "card", Card(sacrificed.Card)),
                        doing, false);
                    break;

                case DisclosedEvent.CreatureStolen stolen:
                    Line(Say(stolen.UntilEndOfTurn ? Phrase.LogStolenForTheTurn : Phrase.LogStolen,
                        "name", Name(stolen.Thief), "card", Card(stolen.Card)),
                        stolen.Thief, false);
                    break;

                case DisclosedEvent.DamageMarked dealt:
                    Line(Say(dealt.StatusType == StatusDamageType.Poison
                            ? Phrase.LogPoisonDamaged
                            : dealt.StatusType == StatusDamageType.Frostbite
                                ? Phrase.LogFrostbiteDamaged
                                : Phrase.LogCreatureDamaged,
                        "card", Card(dealt.Creature), "n", Number(dealt.Amount),
                        "source", Card(dealt.Source)), Controller(dealt.Source), false);
                    break;

                case DisclosedEvent.DamageHealed healed:
                    Line(Say(Phrase.LogCreatureHealed, "card", Card(healed.Creature),
                        "n", Number(healed.Amount)), doing, false);
                    break;

                case DisclosedEvent.StatusApplied applied:
                    Line(Applied(applied), Controller(applied.Source), false);
                    break;

                case DisclosedEvent.StatusAdjusted adjusted:
                    Line(Adjusted(adjusted), doing, false);
                    break;

                case DisclosedEvent.StatusRemoved removed:
                    Line(Removed(removed), doing, false);
                    break;

                case DisclosedEvent.PlayerHpChanged hp:
                    HitPoints(hp);
                    break;

                case DisclosedEvent.PlayerHpSet set:
                    Line(Say(Phrase.LogHpSet, "name", Name(set.Player), "n", Number(set.Hp)),
                        doing ?? set.Player, false);
                    break;

                case DisclosedEvent.PlayerMaxHpSet max:
                    Line(Say(Phrase.LogMaxHpSet, "name", Name(max.Player),
                        "n", Number(max.MaxHp)), doing ?? max.Player, false);
                    break;

                case DisclosedEvent.DeckOutDamageDealt deckOut:
                    Line(Say(Phrase.LogDeckOut, "name", Name(deckOut.Player)),
                        doing ?? deckOut.Player, false);
                    break;

                case DisclosedEvent.AttacksDeclaredChanged attacks:
                    Attacked(attacks);
                    break;

                // A block is declared by the player *being attacked*, so _doing_ is set
                // from the event itself rather than carried over from the attack.
                case DisclosedEvent.CreatureBlocked blocked:
                    doing = blocked.Player;
                    Line(Say(Phrase.LogBlocked, "blocker", Card(blocked.Blocker),
                        "attacker", Card(blocked.Attacker)), doing, true);
                    break;

                case DisclosedEvent.DuelResultDeclared declared:
                    Line(Say(declared.Result == DuelResult.Lose
                            ? Phrase.LogWillLose
                            : Phrase.LogWillWin,
                        "name", Name(declared.Player)), doing, false);
                    break;

                case DisclosedEvent.TurnEndDeclared _:
                    Line(Narration.Say(Phrase.LogTurnEnding), doing, false);
                    break;

                case DisclosedEvent.PhaseChanged phase:
                    // Unchained runs before the phase line is added so the phase line is never
                    // marked as a link of the chain that just ended.
                    Unchained();  // a phase that begins is a chain that has ended
                    doing = active;
                    Line(Say(Phrase.LogPhaseBegan, "phase", Narration.Word(phase.Phase)),
                        active, false);
                    break;

                case DisclosedEvent.TurnAdvanced turn:
                    TurnBegan(turn.ActivePlayer);
                    break;

                case DisclosedEvent.CoinFlipped coin:
                {
                    coinHeard = true;
                    coinFace = coin.Result;
                    var coined = Coined();
                    Line(coined, null, false);
                    // Line always adds the coin's entry last, even when a heading is added before
                    // it, so the last index is the coin's.
                    CoinAt = entries.Count - 1;  // where the visible coin rewrites it
                    break;
                }

                // An effect is remembered as what it was when it went on the stack.
                case DisclosedEvent.StackPushed pushed:
                    // A new push means nothing is resolving any more, so a curse after it is no
                    // longer tied to the last popped effect.
                    resolving = null;
                    Pushed(pushed.Entry, pushed.Trigger);
                    break;

                // What resolves is the top of the stack; its controller is the one doing.
                case DisclosedEvent.StackPopped _:
                    resolving = null;
                    if (stack.Count > 0)
                    {
                        // The top of the stack is the last one added, so it is what resolves; it
                        // is kept in resolving so that a CurseFired heard during resolution can be
                        // judged by its source.
                        var puttingDown = stack[stack.Count - 1];
                        // An entry with no known controller leaves the actor as it was rather than
                        // clearing it.
                        doing = puttingDown.Controller ?? doing;
                        stack.RemoveAt(stack.Count - 1);
                        resolving = puttingDown;
                    }
                    break;

                case DisclosedEvent.StackTargetSubstituted sub:
                    Line(Say(Phrase.LogRedirected, "unit", Unit(sub.To)), doing, true);
                    break;

                case DisclosedEvent.StackEntryRemoved removed:
                    // An index outside the stack is ignored rather than thrown on, but the removal
                    // is still said.
                    if (removed.Entry >= 0 && removed.Entry < stack.Count)
                        stack.RemoveAt(removed.Entry);
                    Line(Narration.Say(Phrase.LogEffectRemoved), doing, false);
                    break;

                case DisclosedEvent.ActionCountered countered:
                    Line(Say(Phrase.LogCountered, "card", Card(countered.Card)), doing, true);
                    break;

                // Attributed to the card's controller: whoever that is sits in the sentence.
                case DisclosedEvent.CardTargeted targeted:
                    Line(Say(Phrase.LogTargeted, "by", Card(targeted.By), "card", Card(targeted.Card)),
                        Controller(targeted.By), false);
                    break;

                // The ways a player leaves the duel, each said in its own words.
                case DisclosedEvent.Conceded conceded:
                    Line(Say(Phrase.LogConceded, "name", Name(conceded.Player)), conceded.Player, true);
                    break;
                case DisclosedEvent.TimedOut timedOut:
                    Line(Say(Phrase.LogTimedOut, "name", Name(timedOut.Player)),
                        timedOut.Player, true);
                    break;
                case DisclosedEvent.Abandoned abandoned:
                    Line(Say(Phrase.LogAbandoned, "name", Name(abandoned.Player)),
                        abandoned.Player, true);
                    break;
                case DisclosedEvent.GameEnded ended:
                    Unchained();
                    Ended(ended.Result);
                    break;

                case DisclosedEvent.WindowOpened _:
                    Unchained();
                    break;

                // A branch is named by its words where it has them, by its number otherwise.
                case DisclosedEvent.BranchChosen branched:
                    // A branch without words is numbered from 1, so branch 0 is said as 1.
                    Line(branched.Words != null
                        ? Say(Phrase.LogBranchChosen, "name", Name(branched.Player),
                            "words", Narration.Card(branched.Words), "card", Card(branched.Card))
                        : Say(Phrase.LogBranchChosenUnnamed, "name", Name(branched.Player),
                            "n", Number(branched.Branch + 1), "card", Card(branched.Card)),
                        branched.Player, true);
                    break;
                case DisclosedEvent.MulliganDecided mulligan:
                    Line(Say(mulligan.Mulligan ? Phrase.LogMulliganed : Phrase.LogKeptHand,
                        "name", Name(mulligan.Player)), mulligan.Player, true);
                    break;
                case DisclosedEvent.AttackLetThrough letThrough:
                    doing = letThrough.Player;
                    Line(Say(Phrase.LogLetThrough, "name", Name(letThrough.Player)),
                        letThrough.Player, true);
                    break;
                case DisclosedEvent.TrapSettingFinished trapsDone:
                    Line(Say(Phrase.LogTrapsDone, "name", Name(trapsDone.Player)),
                        trapsDone.Player, false);
                    break;
                case DisclosedEvent.EquippingFinished equipDone:
                    Line(Say(Phrase.LogEquippingDone, "name", Name(equipDone.Player)),
                        equipDone.Player, false);
                    break;
                case DisclosedEvent.RevealedCardsReordered reordered:
                    Line(Say(Phrase.LogReordered, "name", Name(reordered.Player),
                        "n", Number(reordered.Cards)), reordered.Player, false);
                    break;
                case DisclosedEvent.CurseFired curse:
                    if (CurseFiredIsUnsaid()) break;
                    Line(Say(Phrase.LogCurseFired, "card", Card(curse.Card)), doing, true);
                    break;

                // A progress line names what the player did, never the count it reached.
                case DisclosedEvent.QuestStarted started:
                    Line(Say(Phrase.LogQuestStarted, "name", Name(started.Player),
                        "card", Card(started.Card)), started.Player, true);
                    break;
                case DisclosedEvent.QuestProgressed progressed:
                    Line(Say(Phrase.LogQuestProgressed, "name", Name(progressed.Player),
                        "progress", Progress(progressed.Progress)), progressed.Player, false);
                    break;
                case DisclosedEvent.QuestCompleted completed:
                    Line(Say(Phrase.LogQuestCompleted, "name", Name(completed.Player)),
                        completed.Player, true);
                    break;
            }
        }
        #endregion
        #region Reading a move off what was disclosed

        private void Moved(DisclosedEvent.CardMoved moved, DisclosedEvent next)
        {
            // Statuses on a card leave with it once it moves off the table.
            if (!(moved.To is ZoneRef.Army) && !(moved.To is ZoneRef.Legend))
                statuses.Remove(CardKey(moved.Card));

            // A trap being set and a creature being sacrificed are said by their own
            // events, which follow the move.
            if (next is DisclosedEvent.TrapSet trap && trap.Card.Equals(moved.Card)) return;
            if (next is DisclosedEvent.CreatureSacrificed sacrificed
                && sacrificed.Card.Equals(moved.Card)) return;

            // In a replay the card set is not named, so the set reads the same as a hidden one.
            if (Replaying && moved.To is ZoneRef.TrapZone traps)
            {
                doing = traps.Player;
                Line(Say(Phrase.LogSetHidden, "name", Name(traps.Player)), doing, true);
                return;
            }
            if (Replaying && moved.To is ZoneRef.Reserve held)
            {
                Line(Say(Phrase.LogReservedHidden, "name", Name(held.Player)), doing ?? held.Player, false);
                return;
            }

            // A hand leaving for the table without saying *cast* is still a play.
            if (moved.Cast || (moved.From is ZoneRef.Hand && Onto(moved.To)))
            {
                // The hand's owner is preferred; for a cast not from a hand the card's controller
                // is used.
                doing = PlayerOf(moved.From) ?? Controller(moved.Card);
                Line(Say(Phrase.LogPlayed, "card", Card(moved.Card)), doing, true);
                return;
            }

            if (moved.From is ZoneRef.MainDeck && moved.To is ZoneRef.Hand drew)
            {
                Ordered(drew.Player);
                Line(Say(Phrase.LogDrawn, "card", Card(moved.Card)), doing ?? drew.Player, false);
                return;
            }

            // A Legend passing between the players' tables is control being given.
            if (moved.From is ZoneRef.Legend from
                && moved.To is ZoneRef.Legend into && from.Player != into.Player)
            {
                doing = from.Player;
                Line(Say(Phrase.LogControlGiven, "name", Name(into.Player),
                    "card", Card(moved.Card)), from.Player, true);
                return;
            }

            // Between lanes of one army is no move worth saying.
            if (moved.From is ZoneRef.Army withinFrom && moved.To is ZoneRef.Army withinInto
                && withinFrom.Player == withinInto.Player) return;

            string line = Say(Phrase.LogMoved, "card", Card(moved.Card),
                "from", Where(moved.From), "to", Where(moved.To));
            Line(line, doing ?? PlayerOf(moved.To) ?? PlayerOf(moved.From), false);
        }

        private void Flipped(DisclosedEvent.ReserveCardFlipped flipped)
        {
            PlayerId? actor = doing ?? Controller(flipped.Card);

            // Anything other than face up is treated as turning down; in a replay only who turned
            // a card down is said, not which card.
            if (flipped.Direction != FlipDirection.FaceUp)
            {
                // The card's own controller is preferred for the hidden wording, because the actor
                // may be whoever is resolving an effect.
                var who = Controller(flipped.Card) ?? actor;
                Line(Replaying && who is PlayerId whom
                        ? Say(Phrase.LogTurnedDownHidden, "name", Name(whom))
                        : Say(Phrase.LogTurnedDown, "card", Card(flipped.Card)),
                    actor, false);
                return;
            }

            Line(flipped.PaidFor.HasValue
                    ? Say(Phrase.LogFlippedToPay, "card", Card(flipped.Card),
                        "paid", Card(flipped.PaidFor.Value))
                    : Say(Phrase.LogFlipped, "card", Card(flipped.Card)),
                actor, false);
        }

        private void HitPoints(DisclosedEvent.PlayerHpChanged hp)
        {
            // The magnitude is shown; the direction is carried by the phrase chosen from the
            // cause.
            string amount = Number(Math.Abs(hp.Delta));
            string who = Name(hp.Player);

            switch (hp.Cause)
            {
                case HpChangeCause.Paid:
                    Line(Say(Phrase.LogHpPaid, "name", who, "n", amount),
                        hp.Player, false);
                    break;
                case HpChangeCause.Healing:
                    Line(Say(Phrase.LogHpHealed, "name", who, "n", amount),
                        doing ?? hp.Player, false);
                    break;
                default:
                    // A loss with a source is put on the source's controller; without one it is
                    // put on whoever is acting.
                    if (hp.Source.HasValue)
                    {
                        // Poison is worded as such; any other source as damage from it.
                        Line(Say(hp.StatusType == StatusDamageType.Poison
                                ? Phrase.LogHpPoisoned
                                : Phrase.LogHpDamaged, "name", who, "n", amount,
                            "source", Card(hp.Source.Value)),
                            Controller(hp.Source.Value), false);
                    }
                    else
                    {
                        Line(Say(Phrase.LogHpLost, "name", who, "n", amount), doing, false);
                    }
                    break;
            }
        }

        /// <summary>
        /// A status placed on a unit — *who* it is on and how strong. Remembered under the
        /// next free order, so its later changes can be worded against it.
        /// </summary>
        private string Applied(DisclosedEvent.StatusApplied status)
        {
            var standing = StandingOn(status.Unit);
            int order = 0;
            // The order used is one past the highest already standing, for example 0 and 2
            // standing gives 3, so a new status never replaces one still held.
            foreach (int held in standing.Keys) order = Math.Max(order, held + 1);
            standing[order] = new HeardStatus { Name = status.Name, Value = status.Value };

            string who = Unit(status.Unit);
            string n = Number(status.Value);
            switch (status.Name)
            {
                case StatusName.Frozen:
                    return Say(Phrase.LogFrozen, "unit", who, "n", n);
                case StatusName.Frostbite:
                    return Say(Phrase.LogFrostbitten, "unit", who, "n", n);
                case StatusName.Poison:
                    return Say(Phrase.LogPoisoned, "unit", who, "n", n);
                default:
                    return Say(Phrase.LogStatusApplied, "unit", who,
                        "status", Narration.Word(status.Name), "n", n);
            }
        }

        /// <summary>
        /// A status changing its value, worded against what it was when last heard.
        /// </summary>
        private string Adjusted(DisclosedEvent.StatusAdjusted adjusted)
        {
            var standing = StandingOn(adjusted.Unit);
            string who = Unit(adjusted.Unit);
            string n = Number(adjusted.Value);
            // A change to an order this record never heard is still said, in the plain wording,
            // and nothing is remembered for it.
            if (!standing.TryGetValue(adjusted.Order, out HeardStatus heard))
                return Say(Phrase.LogStatusChanged, "unit", who, "n", n);

            int was = heard.Value;
            // The stored value is updated so the next change compares against this one;
            // HeardStatus is a class, so the dictionary entry changes with it.
            heard.Value = adjusted.Value;
            switch (heard.Name)
            {
                case StatusName.Frozen:
                    // For freeze a rise reads as still frozen and a fall or no change reads as
                    // frozen less.
                    return Say(adjusted.Value > was ? Phrase.LogFrozenLonger : Phrase.LogThawing,
                        "unit", who, "n", n);
                // Poison only gets its own wording when it rises; any other change is said
                // plainly.
                case StatusName.Poison when adjusted.Value > was:
                    return Say(Phrase.LogPoisonRose, "unit", who, "n", n);
                default:
                    return Say(Phrase.LogStatusChanged, "unit", who, "n", n);
            }
        }

        /// <summary>A status coming off a unit, worded by what it was.</summary>
        private string Removed(DisclosedEvent.StatusRemoved removed)
        {
            var standing = StandingOn(removed.Unit);
            string who = Unit(removed.Unit);
            // Removing an order never heard is still said, in the plain wording.
            if (!standing.TryGetValue(removed.Order, out HeardStatus heard))
                return Say(Phrase.LogStatusRemoved, "unit", who);

            standing.Remove(removed.Order);
            switch (heard.Name)
            {
                case StatusName.Frozen:
                    return Say(Phrase.LogThawed, "unit", who);
                case StatusName.Frostbite:
                    return Say(Phrase.LogFrostbiteEnded, "unit", who);
                case StatusName.Poison:
                    return Say(Phrase.LogPoisonEnded, "unit", who);
                default:
                    return Say(Phrase.LogStatusRemoved, "unit", who);
            }
        }

        /// <summary>What this record knows to stand on a unit, by order — which is what lets
        /// the next reading of the same status know what the last one was.</summary>
        private Dictionary<int, HeardStatus> StandingOn(UnitRef unit)
        {
            string key = UnitKey(unit);
            // The table for a unit is made on first use, so reading an unknown unit leaves an
            // empty table behind.
            if (!statuses.TryGetValue(key, out var standing))
                statuses[key] = standing = new Dictionary<int, HeardStatus>();
            return standing;
        }

        private static string UnitKey(UnitRef unit)
            => unit is UnitRef.OfCard card ? CardKey(card.Card)
                : unit is UnitRef.OfPlayer player ? "player " + player.Player
                : "unit";

        /// <summary>
        /// Cards and players are keyed with different prefixes so that a card and a player with the
        /// same printed id never share statuses.
        /// </summary>
        private static string CardKey(CardInstanceId card) => "card " + card;
        private void Attacked(DisclosedEvent.AttacksDeclaredChanged attacks)
        {
            // A count rising from zero on the same creature right after is not a new attack.
            var was = (previous as EventView.Disclosed)?.Event
                as DisclosedEvent.AttacksDeclaredChanged;
            // When the previous event was the same creature at 0, this rise is the count being set
            // up again, not a fresh declaration, and no line is added.
            bool raising = was != null && was.Creature.Equals(attacks.Creature)
                && was.Value == 0;
            // A count falling to zero or below is no attack to say.
            if (attacks.Value <= 0 || raising) return;

            doing = attacks.Player;
            // A target learned from the battle view is said with the attack once, and aimSaid
            // stops a later battle view from putting the same creature's target back.
            if (aimedAt.TryGetValue(attacks.Creature, out CardInstanceId target))
            {
                aimedAt.Remove(attacks.Creature);
                aimSaid.Add(attacks.Creature);
                Line(Say(Phrase.LogAttackedFrozen, "card", Card(attacks.Creature),
                    "target", Card(target)), doing, true);
            }
            else
            {
                Line(Say(Phrase.LogAttacked, "card", Card(attacks.Creature)), doing, true);
            }
        }
        /// <summary>
        /// A new turn ends any finished chain first, so the turn heading is never part of it.
        /// </summary>
        private void TurnBegan(PlayerId player)
        {
            Unchained();
            active = player;
            doing = player;
            // Turns are counted from what this walk has heard, so a walk started part way through
            // numbers from 1.
            turn++;
            headed = true;
            // The heading is added straight to entries rather than through Line, so it carries no
            // chain or link and never adds another heading.
            entries.Add(new ChronicleEntry(Say(Phrase.LogTurn, "n", Number(turn), "name", Name(player)),
                Say(Phrase.LogTurnBegan, "name", Name(player)), player, true, null, null));
        }
        /// <summary>
        /// Pushes an entry on the chain and the stack. An effect of a card is said as it
        /// goes on, with the players it targets; anything else is only kept for its pop.
        /// </summary>
        private void Pushed(Resolvable entry, Trigger? trigger)
        {
            // Every push counts as a link, including an entry that is not a card's effect, so link
            // numbers follow the stack rather than only what is said.
            chain = chain ?? new ChronicleChain();
            chain.Links++;

            if (!(entry is Resolvable.PendingEffect pending))
            {
                // An entry with no card still takes a stack slot so that the next pop removes the
                // right entry; its controller is whoever was acting at the push.
                stack.Add(new Stacked { Controller = doing });
                return;
            }

            PlayerId? controller = Controller(pending.Card);
            ChronicledCard? known = cards(pending.Card);
            stack.Add(new Stacked
            {
                Controller = controller,
                Source = pending.Card,
                PrintedName = known?.PrintedName,
            });

            doing = controller ?? doing;
            // Only the effect's own line carries the link number; it is cleared straight after so
            // the target lines and later lines carry none.
            linking = chain.Links;
            Line(Effect(pending.Card, pending.EffectId, trigger), doing, true);
            linking = null;
            // Only targeted players get a line here; a card target is said by its own CardTargeted
            // event.
            foreach (UnitRef unit in pending.Targets ?? new UnitRef[0])
                if (unit is UnitRef.OfPlayer affected)
                    Line(Say(Phrase.LogTargeted, "by", Card(pending.Card),
                        "card", Name(affected.Player)), controller, false);
        }

        /// <summary>
        /// Closes the chain once the stack has emptied. Called before the thing that proves
        /// the chain has ended, so that it is never one of the chain's own entries.
        /// </summary>
        private void Unchained()
        {
            // The chain is closed only when nothing is left on the stack; an event that opens a
            // phase or window while effects are still stacked leaves the chain open and later
            // lines keep joining it.
            if (chain != null && stack.Count == 0) { chain.Closed = true; chain = null; }
        }

        /// <summary>
        /// Whether the effect now resolving comes from the one card whose curse the record
        /// does not say, judged by the card's printed name.
        /// </summary>
        private bool CurseFiredIsUnsaid()
        {
            // With nothing resolving, or a resolving entry with no source card, the curse is
            // always said.
            if (!resolving.HasValue || !(resolving.Value.Source is CardInstanceId card))
                return false;
            // The name stored at push time is tried first, since by the time the curse fires the
            // view may no longer know the card.
            return (resolving.Value.PrintedName
                    ?? cards(card)?.PrintedName) == CurseFiredUnsaid;
        }
        /// <summary>
        /// What a card's effect does, in the words the card is printed with: by the
        /// pushed trigger, else by what was learned when it was offered, else by the card's
        /// only effect.
        /// </summary>
        private string Effect(CardInstanceId id, int effectId, Trigger? pushed)
        {
            string named = Card(id);
            ChronicledCard? known = cards(id);
            // With no printed card, the pushed trigger is the only thing to name the effect by.
            if (!known.HasValue)
                // Nothing printed to know it by: what was pushed is what is said.
                return pushed.HasValue
                    ? Say(Phrase.LogEffectOf, "card", named,
                        "trigger", Narration.Word(pushed.Value))
                    : Say(Phrase.LogEffectUnnamed, "card", named);

            // Absent rules text is read as empty, so the effect count is 0 and an unlearned effect
            // is said unnamed.
            PrintedText printed = RulesMarkup.Parse(Narration.CardText(known.Value.RulesText ?? string.Empty));

            Trigger trigger;
            if (pushed.HasValue)
            {
                trigger = pushed.Value;
            }
            else
            {
                // The offer is looked up only when no trigger came with the push, and only by
                // printed name with the effect id.
                if (known.Value.PrintedName == null
                    || !learned.TryGetValue(Key(known.Value.PrintedName, effectId), out trigger))
                {
                    // Only a card with a single effect leaves no choice of which one it was.
                    if (printed.Effects.Count != 1)
                        return Say(Phrase.LogEffectUnnamed, "card", named);
                    trigger = printed.Effects[0].Trigger;
                }
            }

            string word = Narration.Word(trigger);
            PrintedEffect effect = printed.EffectOf(trigger);

            // A trigger with no printed lines still names the trigger.
            return effect is null || effect.Lines.Count == 0
                ? Say(Phrase.LogEffectOf, "card", named, "trigger", word)
                : Say(Phrase.LogEffect, "card", named, "trigger", word,
                    "text", string.Join(" ", effect.Lines));
        }

        private void Ended(GameResult result)
        {
            // Any result that is neither a win nor a draw adds no line.
            if (result is GameResult.Won won)
                Line(Say(Phrase.LogWon, "name", Name(won.Player)), won.Player, true);
            else if (result is GameResult.Draw)
                Line(Narration.Say(Phrase.LogDrawnDuel), null, true);
        }
        #endregion
        #region What one moment looks like

        private void Line(string text, PlayerId? actor, bool notable)
        {
            // The first line said before any turn heading gets one: an opening heading before turn
            // 1, else a heading for the current turn, whose player falls back to the viewer when
            // none is known.
            if (!headed)
            {
                entries.Add(turn == 0
                    ? new ChronicleEntry(Narration.Say(Phrase.LogOpening),
                        null, null, true, null, null)
                    : new ChronicleEntry(Say(Phrase.LogTurn, "n", Number(turn),
                        "name", Name(active ?? viewer)), null, active, true, null, null));
                headed = true;
            }
            // Only notable lines carry a notice; every line carries the chain and link in force
            // when it was said.
            entries.Add(new ChronicleEntry(text, notable ? text : null, actor, false, chain, linking));
        }
        #endregion
        #region Names

        private string Card(CardInstanceId id)
        {
            ChronicledCard? known = cards(id);
            if (known.HasValue && !string.IsNullOrEmpty(known.Value.Name))
            {
                // Every name the view gives is remembered, so a card that later turns hidden or
                // leaves the view is still said by its last known name.
                remembered[id] = known.Value.Name;
                return known.Value.Name;
            }
            // A card never named to this viewer is said as some card, never guessed.
            return remembered.TryGetValue(id, out string name) ? name : Narration.Say(Phrase.LogSomeCard);
        }
        /// <summary>
        /// Whose card it is, asked of the view first; _doing_ is only the last resort for
        /// a card this client has no controller for.
        /// </summary>
        private PlayerId? Controller(CardInstanceId id)
        {
            ChronicledCard? known = cards(id);
            // A card the view holds with no controller falls back to whoever is acting, which may
            // also be null.
            return known.HasValue && known.Value.Controller is PlayerId player ? player : doing;
        }

        private string Name(PlayerId player) => names(player);

        private string Unit(UnitRef unit) => unit is UnitRef.OfCard card
            ? Card(card.Card) : unit is UnitRef.OfPlayer player ? Name(player.Player)
            : Narration.Say(Phrase.LogSomeCard);
        private static string Where(ZoneRef zone)
        {
            switch (zone)
            {
                case ZoneRef.Hand _: return Narration.Say(Phrase.ZoneHand);
                case ZoneRef.Army _: return Narration.Say(Phrase.ZoneArmy);
                case ZoneRef.TrapZone _: return Narration.Say(Phrase.ZoneTrapZone);
                case ZoneRef.Legend _: return Narration.Say(Phrase.ZoneLegend);
                case ZoneRef.Discard _: return Narration.Say(Phrase.ZoneArchive);
                case ZoneRef.Exile _: return Narration.Say(Phrase.ZoneExile);
                case ZoneRef.Reserve _: return Narration.Say(Phrase.ZoneReserve);
                case ZoneRef.MainDeck _: return Narration.Say(Phrase.ZoneMainDeck);
                case ZoneRef.NexusDeck _: return Narration.Say(Phrase.ZoneNexusDeck);
                case ZoneRef.Arena _: return Narration.Say(Phrase.ZoneArena);
                // Any zone not listed is said as attached.
                default: return Narration.Say(Phrase.ZoneAttached);
            }
        }

        private static PlayerId? PlayerOf(ZoneRef zone)
        {
            switch (zone)
            {
                case ZoneRef.Hand z: return z.Player;
                case ZoneRef.Army z: return z.Player;
                case ZoneRef.TrapZone z: return z.Player;
                case ZoneRef.Legend z: return z.Player;
                case ZoneRef.Discard z: return z.Player;
                case ZoneRef.Exile z: return z.Player;
                case ZoneRef.Reserve z: return z.Player;
                case ZoneRef.MainDeck z: return z.Player;
                case ZoneRef.NexusDeck z: return z.Player;
                default: return null;
            }
        }

        private static bool Onto(ZoneRef where) => where is ZoneRef.Army
            || where is ZoneRef.Legend || where is ZoneRef.Arena || where is ZoneRef.AttachedTo;
        /// <summary>
        /// Any player that is not Player1 is treated as Player1's opponent.
        /// </summary>
        private static PlayerId Other(PlayerId player) => player == PlayerId.One
            ? PlayerId.Two : PlayerId.One;
        #endregion
        #region Small things

        /// <summary>
        /// The printed name and the effect id together say which effect an offer belongs
        /// to, where the id alone would collide.
        /// </summary>
        private static string Key(string printedName, int effectId)
            => printedName + "#" + effectId.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Numbers are written the same in every culture, so templates get plain digits.
        /// </summary>
        private static string Number(int value) => value.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// What advancing a quest reports — the numbers it reached, joined.
        /// </summary>
        public static string Progress(IReadOnlyList<int> progress)
        {
            var numbers = new List<string>(progress == null ? 0 : progress.Count);
            if (progress != null) foreach (int n in progress) numbers.Add(Number(n));
            // Null or empty progress reads as an empty string; for example 2 and 5 read as "2 ·
            // 5".
            return string.Join(" · ", numbers);
        }

        /// <summary>
        /// Says the line and capitalises its first letter, unless the template opens with
        /// a name, which is left as it was given.
        /// </summary>
        private static string Say(Phrase phrase, params string[] fills)
        {
            string text;
            switch (fills.Length)
            {
                case 2: text = Narration.Say(phrase, fills[0], fills[1]); break;
                case 4: text = Narration.Say(phrase, fills[0], fills[1], fills[2], fills[3]); break;
                case 6: text = Narration.Say(phrase, fills[0], fills[1], fills[2], fills[3],
                                fills[4], fills[5]); break;
                // Narration.Say takes slot and value pairs, one, two or three of them, so an odd
                // count or more than six fills is a mistake in the calling line and throws rather
                // than saying a half-filled phrase.
                default: throw new ArgumentException(
                        phrase + " was said with " + fills.Length + " fills, which is no number "
                        + "of slots and values this knows", nameof(fills));
            }
            // A template that opens with a name keeps the player's name as given; capitalising it
            // would change how the player is called. An empty line is returned as it is so text[0]
            // is never read.
            if (text.Length == 0 || Narration.Template(phrase).StartsWith("{name}", StringComparison.Ordinal))
                return text;
            return char.ToUpper(text[0], CultureInfo.InvariantCulture) + text.Substring(1);
        }
        #endregion
        #region Kept state

        private sealed class HeardStatus
        {
            internal StatusName Name;
            internal int Value;
        }

        private struct Stacked
        {
            public PlayerId? Controller;
            public CardInstanceId? Source;
            public string PrintedName;
        }
        #endregion
    }
}
