/*
 * Drives the duel's action panel and the status around it. Proposal is the main redraw: it picks
 * the panel's line, raises or lowers its entrance, and ends in Flagged, which keeps the concede,
 * leave and pace controls in step. Halt and Linked route into Proposal, Halted or NoProposal, so a
 * halt always outranks link state and a live offer. NoProposal only marks the stage with emptying,
 * and Unproposed clears it later. Away, Connected and Bannered share the per-seat arrays, indexed
 * through Chair, that turn an opponent's absence into a countdown banner. Declarations builds the
 * declaration layer and touch turn banner, and Bleed stretches scrims over the screen's
 * transparent inline borders.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Badlands.Client.Session;
using Badlands.Client.Wire;
using UnityEngine;
using UnityEngine.UIElements;
using static Badlands.Client.Wire.DuelAction;
using GameResultOngoing = Badlands.Client.Wire.GameResult.Ongoing;

namespace Badlands.Unity.Presentation;

public sealed partial class DuelScreen : IDisposable
{
    /// <summary>
    /// Built by Declarations and placed inside the touch turn plate beside TouchTurn.
    /// </summary>
    public Label TouchPhase
    {
        get;
        private set;
    }

    public Label TouchTurn
    {
        get;
        private set;
    }

    /// <summary>
    /// Ending stores the current end-phase affordance in its userData, and a click plays whatever
    /// affordance it holds.
    /// </summary>
    public Button TouchEndPhase
    {
        get;
        private set;
    }

    public Camera Eye { get; set; }

    /// <summary>
    /// A play affordance records the moving card and raises Chosen with its offered action. An
    /// answer acts only while an Answered handler is attached, and Noted runs before it. A null or
    /// other affordance matches neither branch and does nothing.
    /// </summary>
    private void Play(Affordance chosen)
    {
        if (chosen is PlayAffordance play)
        {
            // Set before Chosen fires, so handlers already see the card in motion; actions other
            // than PlayCard and SetTrap clear it.
            walking = play.Action switch
            {
                PlayCard plays => plays.Card,
                SetTrap sets => sets.Card,
                _ => null
            };
            Chosen?.Invoke(play.Offered);
        }
        else if (chosen is AnswerAffordance asked && Answered is { } answer)
        {
            Noted(asked.Offered);
            answer(asked.Offered);
        }
    }

    private void Drop() => Cancelled?.Invoke();

    private void Proposal()
    {
        // A halt outranks everything, and a link that is not up comes next, so neither an offer
        // nor a question can draw over them.
        if (halted != null) { Halted(); return; }

        if (!Up(link)) { NoProposal(); return; }

        var asked = presenter.Question;

        // && binds before ||, so an open inspector hides the panel unless a question is pending on
        // a touch layout. Example: inspector open, a question asked and a touch layout gives false
        // for the first clause, and the panel is drawn.
        if (inspectOpen && (asked == null || !TouchLayout.On(screenRoot)) || TossOverlay.Up || Taking() || presenter.Offer == null && asked == null)
        {
            NoProposal();
            return;
        }

        // Cleared so a pending Unproposed does not wipe the stage that is now being redrawn.
        emptying = false;

        Proposed.style.display = DisplayStyle.Flex;
        Said(SurfaceVerdict, presenter.Verdict);

        // A refusal is heard once, when it appears, not each time the panel is
        // drawn. `presenter.Verdict` is a fresh reference for each new verdict,
        // so reference equality is exactly "this is a different message than
        // the one already heard".
        if (presenter.Verdict != null && !ReferenceEquals(presenter.Verdict, refusalHeard))
        {
            Sounds.Play(SoundCue.Error);
        }
        refusalHeard = presenter.Verdict;

        Distributed(asked != null);

        SurfaceLine.text = Happening(asked);

        // A pass is on offer exactly when the pass button carries an affordance in its userData.
        var hasPass = SurfacePass.userData is not null;

        // A lone pass raises the entrance only when auto choosing is off or showing is set. A pass
        // beside any other action always raises it, as do card or word items, a question, an
        // ordered pick or a verdict.
        SurfaceEntrance.Set(cardItems.Count + wordItems.Count > 0 || asked is not null || OrderedPick is not null || presenter.Verdict is not null || (hasPass && Beside()) || (hasPass && (!AutoChoosing || showing)));

        Flagged();
    }

    private void Flagged()
    {
        var live = presenter != null && presenter.HasView;
        // && binds first, so a tutorial counts as watching whenever a presenter exists, even
        // before it has a view.
        var watching = live && presenter.Watching || presenter != null && tutorial;

        var replaying = live && presenter.Replaying;
        // The concession action is read only for a live player; watchers get null.
        var conceding = live && !watching ? presenter.Conceding : default;
        var quiet = live && presenter.Offer == null && presenter.Question == null;
        var ongoing = live && presenter.Result is GameResultOngoing;

        // The flag is sticky: a conceding offer sets it, and it survives only while nothing is
        // offered or asked. Any offer without a concession, a question, a halt, a downed link or a
        // finished duel drops it.
        flagged = !watching && halted == null && Up(link) && ongoing && (conceding is not null || (flagged && quiet));

        // When the flag is only held over from a quiet moment, this is null, so the button carries
        // no action.
        SurfaceConcede.userData = conceding;
        SurfaceConcede.style.display = flagged && !inspectOpen ? DisplayStyle.Flex : DisplayStyle.None;

        var shown = watching && !inspectOpen;
        SurfaceLeave.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
        var viewing = shown && replaying;
        SurfacePace.style.display = viewing ? DisplayStyle.Flex : DisplayStyle.None;
        Transporting(viewing);

        if (!watching && askingToLeave)
        {
            StayWatching(); // the sides moved on; the page is no longer a watcher's
        }

        // Concede or leave must stay reachable even after NoProposal hid the panel, so the panel
        // is shown again with its entrance lowered. Only these controls then appear.
        if (flagged && !inspectOpen || shown)
        {
            if (Proposed.style.display.value == DisplayStyle.None)
            {
                Proposed.style.display = DisplayStyle.Flex;
                SurfaceEntrance.Set(false);
            }
        }
    }

    /// <summary>
    /// Whether the offer holds anything beside a pass or a concession.
    /// </summary>
    private bool Beside()
    {
        var offer = presenter.Offer;

        if (offer is null)
        {
            return false;
        }

        foreach (var offered in offer.Actions)
        {
            // Pass and Concede are skipped, and the first other action answers true; an empty
            // action list falls through to false.
            if (offered.Action is not (Pass or DuelAction.Concede))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Builds the panel line, in priority order: ordered pick, question, whose turn it is, then
    /// duel over.
    /// </summary>
    private string Happening(QuestionOffer asking)
    {
        if (OrderedPick is { } total)
        {
            // The position is clamped to the total. With 3 owed and 3 already ordered it reads 3
            // of 3, not 4 of 3.
            return $"{Narration.Say(Phrase.AskPickedCard, "position", Number(Math.Min(ordering.Count + 1, total)), "of", Number(total))}  ·  {Narration.Say(Phrase.PicksChosen, "chosen", Number(ordering.Count), "owed", Number(total))}";
        }

        if (asking is not null)
        {
            var line = presenter.Asked ?? string.Empty;

            // Progress is appended only while a set is open; otherwise the question text stands
            // alone, empty when the presenter has none.
            return OpenSet() is { } setting ? $"{line}  ·  {Narration.Say(Phrase.PicksChosen, "chosen", Number(PickedSoFar), "owed", Number(Owed(setting)))}" : line;
        }

        // The turn lines need someone to act in an ongoing game; anything else reads as the duel
        // being over.
        if (presenter.ToAct is not null and { } holder && presenter.Result is GameResultOngoing)
        {
            // While another player holds the action, the line only names who is awaited.
            if (holder != presenter.Viewer)
            {
                return Narration.Say(Phrase.LineWaitingFor, OutcomeDuelistName, Account(holder));
            }

            if (HandSetOpen)
            {
                return $"{presenter.Expected ?? Narration.Say(Phrase.LineYourMove)}  ·  {(HandSetBudget is { } budget
                    ? Narration.Say(Phrase.LineHandSetCost, "total", Number(HandPicksCost), "budget", Number(budget))
                    : Narration.Say(Phrase.LineHandSetCostOpen, "total", Number(HandPicksCost)))}";
            }

            // Inside a window, the latest event about the offered triggers' cards comes first.
            // Failing that, quick-effect steps get their own phrase and other steps list what is
            // waiting.
            if (presenter.Window is { } window)
            {
                return Happened(presenter, AskingCards()) ?? (window.Step == WindowStep.QuickEffects ? Narration.Say(Phrase.LineFastEffectWindow) : Waiting());
            }

            return presenter.Expected ?? Narration.Say(Phrase.LineYourMove);
        }

        return Narration.Say(Phrase.LineDuelOver);
    }

    public static string? Happened(DuelPresenter board, IReadOnlyList<CardInstanceId> about) => EventWords.Latest(board, about);

    /// <summary>
    /// Items without a PlayAffordance, or whose action is neither FireTrigger nor UseQuickEffect,
    /// map to null and are dropped by OfType.
    /// </summary>
    private List<CardInstanceId> AskingCards() => cardItems.Select(item => item.userData as PlayAffordance).Select(play => play is null ? null : Pending(play.Action)).OfType<PendingTrigger>().Select(trigger => trigger.Card).ToList();

    private string Waiting()
    {
        var pending = cardItems.Select(item => item.userData as PlayAffordance).Select(play => play is null ? null : Pending(play.Action)).OfType<PendingTrigger>().ToList();

        // More than one pending trigger gives a counted line, one names its card and trigger in
        // upper case, and none gives the generic waiting line.
        return pending.Count switch
        {
            > 1 => Narration.Counted(Phrase.LineTriggersWaiting, pending.Count, Number(pending.Count)),
            1 => Narration.Say(Phrase.LineOneTriggerWaiting, "card", Upper(Narration.Card(pending[0].CardName)), "trigger", Upper(Narration.Word(pending[0].Trigger))),
            _ => Narration.Say(Phrase.LineTriggerWaiting)
        };
    }

    /// <summary>
    /// The pending trigger an offered action answers (<see cref="Waiting"/>).
    /// </summary>
    private static PendingTrigger? Pending(DuelAction action) => action switch
    {
        FireTrigger trigger => trigger.Trigger,
        UseQuickEffect effect => effect.Effect,
        _ => default(PendingTrigger)
    };

    public void Halt(string? words)
    {
        // The sound plays only when moving from running to halted with words; repeated halts and
        // clearing stay silent.
        if (halted == null && words != null)
        {
            Sounds.Play(SoundCue.ConnectionLost);
        }
        halted = words;
        // Clearing a halt redraws the panel when a view exists and hides it otherwise.
        if (halted != null) { Halted(); }
        else if (presenter != null && presenter.HasView) { Proposal(); }
        else { NoProposal(); }
    }

    public string? Halting => halted;

    private void Halted()
    {
        // The stage is cleared at once here rather than through emptying, and the halt words take
        // over the line with the entrance raised.
        emptying = false;
        Emptied();
        Controls(null, false);
        Ending(null);
        Proposed.style.display = DisplayStyle.Flex;
        SurfaceEntrance.Set(true);
        SurfaceLine.text = halted;
        Said(SurfaceVerdict, null);
        Folded();
        Flagged();
    }

    public DuelLink Link => link;

    public void Linked(DuelLink now)
    {
        if (now == link) // the ticker writes every read; only real transitions count
        {
            return;
        }

        // Whether the link was up before the change. The panel redraws only when up and down swap,
        // so Healthy to Slow only refreshes the indicator through Connected.
        var gone = Up(link);
        link = now;
        Connected();
        if (Up(link) != gone && halted == null && presenter != null && presenter.HasView)
        {
            Proposal();
        }

        Flagged();
    }

    public void Away(PlayerId chair, long? left, double now)
    {
        var seat = Chair(chair);
        // Stamped on every call, even an unchanged one, so the banner's elapsed time follows the
        // latest tick.
        connectedAt = now;

        if (left == awayLeft[seat]) // the ticker writes rather than reads; only the change counts
        {
            return;
        }

        // A null remainder means the chair is back and its clock is restored. A first report of
        // absence records when the absence began, and later reports keep that start.
        if (left is null)
        {
            Returned(chair, now);
        }
        else if (awayLeft[seat] is null)
        {
            awaySince[seat] = now; // rope measured from the moment the connection fell
        }

        // Each change stores the remainder with the time it was read; Bannered counts down from
        // this pair.
        awayLeft[seat] = left;
        awayRead[seat] = now;
        Bannered();
    }

    /// <summary>
    /// Only Healthy and Slow count as connected; every other state is down.
    /// </summary>
    private static bool Up(DuelLink state) => state is DuelLink.Healthy or DuelLink.Slow;

    /// <summary>
    /// Player one maps to seat 0, and any other id to seat 1.
    /// </summary>
    private static int Chair(PlayerId chair) => chair == PlayerId.One ? 0 : 1;

    /// <summary>
    /// Returns the absence's start when it is earlier than now, otherwise now; a chair with no
    /// recorded absence gets now.
    /// </summary>
    private double RopeAt(PlayerId chair, double now)
    {
        var since = awaySince[Chair(chair)];

        return since is null ? now : Math.Min(now, since.Value);
    }

    /// <summary>
    /// An absent chair's clock restores when it comes back, measured at the
    /// absence's own origin so the reconnect is not charged. Only a clock
    /// running for that chair at that instant is restored.
    /// </summary>
    private void Returned(PlayerId chair, double now)
    {
        var seat = Chair(chair);
        var since = awaySince[seat];
        // Cleared before the checks, so the next absence always starts fresh even when nothing is
        // restored.
        awaySince[seat] = null;
        var clock = presenter == null ? null : presenter.Clock;

        // Nothing is restored without a recorded start, or when the clock is not running for this
        // chair.
        if (since is null || clock?.Running != chair)
        {
            return;
        }

        var left = presenter.SecondsLeft(chair, since.Value);
        // The remainder at the absence's start, rounded to milliseconds; 41.2346 s gives 41235,
        // and a missing value gives 0.
        var millis = (long)Math.Round(left.GetValueOrDefault() * 1000);
        // Only the returning chair's time is replaced. The other chair's time and the running side
        // are copied, and the clock is stamped at now.
        presenter.Clocked(new DuelClock { PlayerOneMillis = chair == PlayerId.One ? millis : clock.PlayerOneMillis, PlayerTwoMillis = chair == PlayerId.Two ? millis : clock.PlayerTwoMillis, Running = clock.Running }, now);
    }

    private void Connected()
    {
        var live = presenter != null && presenter.HasView;
        var watching = live && presenter.Watching;
        // The slow marker shows only for a slow link on a live view while not concluding.
        Slow.style.display = link == DuelLink.Slow && live && !Concluding ? DisplayStyle.Flex : DisplayStyle.None;

        // && binds first: ending while away or not returning in time always ends the panel, and a
        // lost link does so only for players, since watchers get a banner instead.
        var over = link is DuelLink.EndedWhileAway or DuelLink.DidNotReturnInTime || link == DuelLink.Lost && !watching;
        LinkPanel.style.display = over ? DisplayStyle.Flex : DisplayStyle.None;
        LinkRetry.style.display = link == DuelLink.Lost ? DisplayStyle.Flex : DisplayStyle.None;

        if (over)
        {
            // Lost falls through both tests to the last phrase.
            LinkTitle.text = Narration.Say(link == DuelLink.EndedWhileAway ? Phrase.LinkEndedTitle : link == DuelLink.DidNotReturnInTime ? Phrase.LinkAbandonedTitle : Phrase.LinkLostTitle);
            LinkBody.text = Narration.Say(link == DuelLink.EndedWhileAway ? Phrase.LinkEndedBody : link == DuelLink.DidNotReturnInTime ? Phrase.LinkAbandonedBody : Phrase.LinkLostBody);
        }

        Bannered();
    }

    private void Bannered()
    {
        string? words = null, mark = null;

        var live = presenter != null && presenter.HasView;
        var watching = live && presenter.Watching;

        // Banner priority is reconnecting, then a lost link for watchers, then away countdowns
        // while the link is up and the duel goes on.
        if (link == DuelLink.Reconnecting)
        {
            words = Narration.Say(Phrase.LineReconnecting);
            mark = ReconnectingIconResource;
        }
        else if (link == DuelLink.Lost && watching)
        {
            words = Narration.Say(Phrase.LineConnectionLost);
            mark = DisconnectIconResource;
        }
        else if (Up(link) && live && presenter.Result is GameResultOngoing)
        {
            // Watchers see either side's absence, and players see only the opponent's.
            PlayerId[] seated = watching ? [presenter.Viewer, presenter.Opponent] : [presenter.Opponent];
            List<string> heard = new(2);
            foreach (var chair in seated)
            {
                var seat = Chair(chair);
                if (awayLeft[seat] is not { } millis)
                {
                    continue;
                }

                // Time elapsed since the remainder was read is subtracted. Example: 30000 ms read
                // at 10.0 with connectedAt at 12.5 leaves 27500 ms, shown as 0:28.
                var shown = Countdown(millis - ((connectedAt - awayRead[seat]) * 1000));
                heard.Add(watching ? Narration.Say(Phrase.LinePlayerAway, OutcomeDuelistName, Named(chair), "time", shown) : Narration.Say(Phrase.LineOpponentAway, "time", shown));
            }

            if (heard.Count > 0)
            {
                words = string.Join("\n", heard);
                mark = AwayIconResource;
            }
        }

        Connection.style.display = words is null ? DisplayStyle.None : DisplayStyle.Flex;

        if (words is null)
        {
            return;
        }

        ConnectionLine.text = words;

        // The icon is redrawn only when it changes between away, lost and reconnecting.
        if (mark != bannerMark)
        {
            Marked(ConnectionMark, mark, InkStrong);
            bannerMark = mark;
        }
    }

    /// <summary>
    /// Minutes and zero-padded two-digit seconds for an absence's remaining
    /// time, rounded up.
    /// </summary>
    public static string Countdown(double millis)
    {
        // Negative times clamp to zero and seconds round up: 61001 ms gives 62 seconds and reads
        // 1:02.
        var wholes = (int)Math.Ceiling(Math.Max(0, millis) / 1000);
        return (wholes / 60).ToString(CultureInfo.InvariantCulture) + ":" + (wholes % 60).ToString("00", CultureInfo.InvariantCulture);
    }

    private void NoProposal()
    {
        // Marks the stage for Unproposed to clear. Flagged may still show the panel again for
        // concede or leave.
        emptying = true;

        Proposed.style.display = DisplayStyle.None;
        SurfaceEntrance.Set(false);
        Ending(null);
        Flagged();
    }

    /// <summary>
    /// Empties the card stage once the body has visibly withdrawn.
    /// </summary>
    private void Unproposed()
    {
        // Clears only after NoProposal; Proposal and Halted reset the mark, so a redraw in between
        // keeps its content.
        if (!emptying)
        {
            return;
        }

        SurfaceLine.text = string.Empty;
        Said(SurfaceVerdict, null);
        Emptied();
        Controls(null, false);
        Folded();
    }

    /// <summary>
    /// Hands the end-phase affordance to the touch banner while the layout is
    /// a touch one, and to the strip's own <i>EndPhase</i> otherwise.
    /// </summary>
    private void Ending(PlayAffordance? ending)
    {
        var touching = TouchLayout.On(screenRoot);

        // Both targets are optional. Each gets the same affordance, and the layout picks which one
        // shows; a null affordance hides both.
        if (TouchEndPhase != null)
        {
            TouchEndPhase.userData = ending;
            TouchEndPhase.text = ending == null ? string.Empty : Upper(ending.Label);
            TouchEndPhase.style.display = ending == null || !touching ? DisplayStyle.None : DisplayStyle.Flex;
        }

        if (EndPhase == null)
        {
            return;
        }

        EndPhase.userData = ending;
        EndPhaseLabel.text = ending == null ? string.Empty : Upper(ending.Label);
        EndPhase.style.display = ending == null || touching ? DisplayStyle.None : DisplayStyle.Flex;
    }

    public IReadOnlyList<Button> DeclareIcons => declareShown;

    /// <summary>
    /// Starts at the parent, so an element carrying duel-pile itself does not count.
    /// </summary>
    private static bool InPile(VisualElement element)
    {
        for (var ancestor = element.parent; ancestor != null; ancestor = ancestor.parent)
        {
            if (ancestor.ClassListContains("duel-pile"))
            {
                return true;
            }
        }

        return false;
    }

    private void Declarations(VisualElement root)
    {
        // The whole-frame declaration layer: a sibling over the frame, stacked
        // under the dialog layer in document order.
        var dialogLayer = root.Q<VisualElement>(DialogsName);
        // Layers sit beside the dialog layer in its parent, or in the root when there is no dialog
        // layer.
        var frame = dialogLayer?.parent ?? root;
        declareLayer = new()
        {
            name = DeclareLayerName,
            pickingMode = PickingMode.Ignore
        };
        declareLayer.style.position = Position.Absolute;
        declareLayer.style.left = 0f;
        declareLayer.style.top = 0f;
        declareLayer.style.right = 0f;
        declareLayer.style.bottom = 0f;
        // Inserted just before the dialog layer so dialogs draw above declarations, or appended
        // when no dialog layer exists.
        frame.Insert(dialogLayer == null ? frame.childCount : frame.IndexOf(dialogLayer), declareLayer);

        ReserveView = ReserveButton(ReserveViewName, () => ViewReserve());

        var touch = new VisualElement
        {
            name = TouchTurnName,
            pickingMode = PickingMode.Ignore
        };
        touch.AddToClassList("duel-turn-touch");
        VisualElement plate = new()
        {
            pickingMode = PickingMode.Ignore
        };
        plate.AddToClassList("duel-turn-touch__plate");
        TouchPhase = new()
        {
            name = "touch-phase",
            pickingMode = PickingMode.Ignore
        };
        TouchPhase.AddToClassList("t-display");
        TouchPhase.AddToClassList("duel-turn-touch__phase");
        TouchTurn = new()
        {
            name = "touch-turn",
            pickingMode = PickingMode.Ignore
        };
        TouchTurn.AddToClassList("t-display");
        TouchTurn.AddToClassList("duel-turn-touch__turn");
        VisualElement sheen = new()
        {
            name = "turn-sheen",
            pickingMode = PickingMode.Ignore
        };
        sheen.AddToClassList("duel-turn-sheen");
        VisualElement flare = new()
        {
            name = "turn-flare",
            pickingMode = PickingMode.Ignore
        };
        flare.AddToClassList("duel-turn-flare");
        plate.Add(sheen);
        plate.Add(flare);
        plate.Add(TouchPhase);
        plate.Add(TouchTurn);
        touch.Add(plate);
        // Built only after the plate and both labels exist, since it is given them.
        touchTransition = new(plate, TouchPhase, TouchTurn, PhaseTransition.TouchMaxNameWidth);
        TouchEndPhase = new()
        {
            name = TouchEndPhaseName
        };
        TouchEndPhase.AddToClassList("btn");
        TouchEndPhase.AddToClassList("btn--glass");
        TouchEndPhase.AddToClassList("t-display");
        TouchEndPhase.AddToClassList("duel-end-phase-touch");
        TouchEndPhase.style.display = DisplayStyle.None;
        // The confirm sound plays on every click; a null affordance then does nothing in Play.
        TouchEndPhase.clicked += () =>
        {
            Sounds.Play(SoundCue.ConfirmOk);
            Play(TouchEndPhase.userData as PlayAffordance);
        };
        touch.Add(TouchEndPhase);
        // Placed right after the declaration layer, so it also stays below the dialogs.
        frame.Insert(frame.IndexOf(declareLayer) + 1, touch);
        TouchTurnBlock = touch;
    }

    /// <summary>
    /// Toggles the viewing class and hides the chevron while inspecting on a touch layout. It also
    /// pushes each scrim outward by the screen's transparent inline borders so the scrims cover
    /// that margin.
    /// </summary>
    private void Bleed()
    {
        if (screenRoot == null)
        {
            return;
        }

        screenRoot.EnableInClassList(ViewingClass, Looking);

        if (SurfaceChevron != null)
        {
            SurfaceChevron.style.visibility = inspectOpen && TouchLayout.On(screenRoot) ? Visibility.Hidden : new StyleEnum<Visibility>(StyleKeyword.Null);
        }

        farScrim ??= screenRoot.Q<VisualElement>("far-scrim");
        nearScrim ??= screenRoot.Q<VisualElement>("near-scrim");

        if (farScrim != null)
        {
            // The far scrim takes only the left and top borders, and the near scrim only the right
            // and bottom.
            Reach(farScrim, -Inline(screenRoot.style.borderLeftWidth, screenRoot.style.borderLeftColor), -Inline(screenRoot.style.borderTopWidth, screenRoot.style.borderTopColor), far: true);
        }

        if (nearScrim != null)
        {
            Reach(nearScrim, -Inline(screenRoot.style.borderRightWidth, screenRoot.style.borderRightColor), -Inline(screenRoot.style.borderBottomWidth, screenRoot.style.borderBottomColor), far: false);
        }

        // Looked up once; any scrim the tree lacks stays null and is skipped.
        overlayScrims ??=
        [
            screenRoot.Q<VisualElement>("outcome-scrim"),
            screenRoot.Q<VisualElement>("toss-scrim"),
            screenRoot.Q<VisualElement>("leave-scrim"),
            screenRoot.Q<VisualElement>("link-scrim")
        ];

        var screenLeft = Inline(screenRoot.style.borderLeftWidth, screenRoot.style.borderLeftColor);
        var screenTop = Inline(screenRoot.style.borderTopWidth, screenRoot.style.borderTopColor);
        var screenRight = Inline(screenRoot.style.borderRightWidth, screenRoot.style.borderRightColor);
        var screenBottom = Inline(screenRoot.style.borderBottomWidth, screenRoot.style.borderBottomColor);

        foreach (var scrim in overlayScrims)
        {
            if (scrim != null)
            {
                Reach(scrim, -screenLeft, -screenTop, far: true);
                Reach(scrim, -screenRight, -screenBottom, far: false);
                // With no border margin the scrims let pointer events through; once any margin
                // exists they catch them.
                scrim.pickingMode = screenLeft + screenTop + screenRight + screenBottom > 0 ? PickingMode.Position : PickingMode.Ignore;
            }
        }
    }

    /// <summary>
    /// Sets one scrim's legs on the far or near side, only where they differ
    /// from what the element already holds inline.
    /// </summary>
    private static void Reach(VisualElement scrim, float across, float down, bool far)
    {
        var placed = scrim.style;
        var width = far ? placed.left : placed.right;
        var depth = far ? placed.top : placed.bottom;

        // Written when the side has no inline length or differs beyond Mathf.Approximately, so an
        // equal value causes no style write.
        if (width.keyword != StyleKeyword.Undefined || !Mathf.Approximately(width.value.value, across))
        {
            if (far)
            {
                placed.left = across;
            }
            else
            {
                placed.right = across;
            }
        }

        if (depth.keyword != StyleKeyword.Undefined || !Mathf.Approximately(depth.value.value, down))
        {
            if (far)
            {
                placed.top = down;
            }
            else
            {
                placed.bottom = down;
            }
        }
    }

    /// <summary>
    /// A border counts only when its width and a fully transparent colour are both set inline. A 24
    /// px inline width with a transparent colour returns 24, and a visible or unset border returns
    /// 0.
    /// </summary>
    private static float Inline(StyleFloat width, StyleColor colour)
    {
        var wholeScrim = colour.keyword == StyleKeyword.Undefined && colour.value.a <= 0;

        return width.keyword == StyleKeyword.Undefined && wholeScrim ? width.value : 0;
    }
}
