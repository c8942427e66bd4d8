namespace Badlands.Unity.Presentation;

using System;
using System.Collections.Generic;
using System.Globalization;
using Badlands.Client.Session;
using Badlands.Client.Wire;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>A live duel, drawn straight from its view: the opponent's hit points across
/// the top, your own across the bottom, the phase and turn between them, and the offered
/// actions running along the bottom edge where the cards are played from.
///
/// Both sides' choices are the affordance's own: the host files what is offered and
/// <see cref="Answered"/> carries whatever is answered.</summary>
public sealed partial class DuelScreen : System.IDisposable
{
    /// <summary>Deals the answer a placing request is waiting on when the chapter admits
    /// exactly one placement for it. A placing that no longer has a question, or whose
    /// offer has moved on, is dropped.</summary>
    private void Place()
    {
        // Runs once a frame from Follow, after Find and before Choose, so a single placement is
        // dealt before the general one-answer path can look at the same question.
        if (placing == null || presenter == null) return;
        QuestionOffer asking = presenter.Question;
        if (asking == null)
        {
            // An offer still standing once the road has all been walked is, by then, a
            // different one (the same ask, or the next) — a stale path ends here.
            ActionOffer withheld = presenter.Offer;
            // Only an offer other than the one the placing began from ends it; the same offer
            // still standing means the server has not yet moved, so the placing is kept.
            if (withheld != null && !ReferenceEquals(withheld, placingFrom)) placing = null;
            return;
        }
        Asking asks = asking.Question.Asks;
        // Only slot, zone and wearer questions are placements; any other question leaves the
        // placing waiting rather than dropping it.
        if (asks is not (Asking.ArmySlot or Asking.TrapZone or Asking.EquipmentWearer)) return;
        AnswerAffordance onlyChoice = Placing(asking);
        // With none admitted the placing waits; with other placements admitted the player must pick,
        // so the placing is dropped below and nothing is answered.
        if (onlyChoice == null && !presenter.AdmitsAny(asking)) return;
        placing = null;
        Action<OfferedAnswer> answered = Answered;
        // autoChosen is shared with Choose, so a question answered here is never answered a second
        // time there on the next frame.
        if (onlyChoice == null || answered == null || ReferenceEquals(autoChosen, asking)) return;
        autoChosen = asking;
        // choosing is raised around the callback so a host that calls back into Follow during it
        // cannot answer again; the finally lowers it even if the callback throws.
        choosing = true;
        try { Noted(onlyChoice.Offered); answered(onlyChoice.Offered); }
        finally { choosing = false; }
    }

    /// <summary>Shows whatever the presenter currently holds.</summary>
    public void Refresh()
    {
        // Recorded before anything is drawn, so Follow compares against the drawing this refresh
        // began from and a change raised mid-refresh still triggers the next one.
        drawn = presenter == null ? 0 : presenter.Drawings;
        Demonstrated();
        if (presenter == null || !presenter.HasView)
        {
            Blank();
            return;
        }

        PlayerId viewer = presenter.Viewer;
        PlayerId opponent = presenter.Opponent;

        // A request the server has answered is over, whatever is mid-way through it: the
        // concede or leave the viewer had in flight did not reach it, and what comes next
        // must not open with this one's choices still in hand.
        bool fresh = presenter.Seeks != sought;
        // Seeks changes once per server request; comparing it with the last seen value makes this
        // true exactly once for each new request.
        if (fresh)
        {
            sought = presenter.Seeks;

            // A fresh request re-reads what was kept of the one before it.
            Unread();
        }

        // The far count is set before the near one; both roll against countedAt, the time last
        // passed to Timed.
        Counted(FarHitPoints, farCount, presenter.OpponentHp);
        FarName.text = Named(opponent);
        Faced(FarFace, opponent);
        Badged(FarAvatar, FarPips, opponent);
        NearName.text = Named(viewer);
        Faced(NearFace, viewer);
        Badged(NearAvatar, NearPips, viewer);
        Counted(NearHitPoints, nearCount, presenter.OwnHp);
        Statused(FarStatuses, presenter.OpponentStatuses, presenter.OpponentHeldStatuses);
        Statused(NearStatuses, presenter.OwnStatuses, presenter.OwnHeldStatuses);

        IReadOnlyList<BoardView> zones = presenter.Boards;
        // Boards are read by index, the first as the first quest and the second as the second; a
        // missing board passes null rather than failing.
        Quests.Read(
            zones.Count > 0 ? zones[0].Quest : null,
            zones.Count > 1 ? zones[1].Quest : null,
            viewer, opponent, presenter.TurnNumber,
            ReserveCards(viewer).Count, ReserveCards(opponent).Count,
            presenter.Printing, Named, fresh);
        Targeted();
        // Turning and TouchPhase are separate layouts; either, both or neither may be present, and
        // each label set is fitted to every phase name before showing the current one.
        if (Turning)
        {
            phaseTransition.Fit(PhaseNames());
            phaseTransition.Show(Upper(Narration.Word(presenter.Phase)), TurnWords(presenter.TurnNumber));
        }
        if (TouchPhase != null)
        {
            touchTransition.Fit(PhaseNames());
            touchTransition.Show(Upper(Narration.Word(presenter.Phase)), TurnWords(presenter.TurnNumber));
        }

        Decided(presenter.Result);
        Counts();
        TossOverlay.Read(presenter);
        Proposal();
        Shown();
        Viewed();
        Chronicled();

        // A concession is spoken for once the server has answered: a new offering means
        // the duel went on and stands without it, so the button stands with it.
        Concluded(!fresh);
        Connected();
    }

    /// <summary>Lets what was read of the duel just ended go before the next arrives. The
    /// chronicle is kept only where the new history still begins with exactly the events
    /// it was fed.</summary>
    private void Unread()
    {
        // The history the chronicle was fed from, or one its own rewritten from.
        IReadOnlyList<EventView> previous = presenter.History;
        // The old chronicle is kept only when it was fed exactly chronicled events and the new
        // history holds at least that many.
        bool continued = chronicle != null
            && chronicled <= previous.Count
            && chronicledEvents.Count == chronicled;
        // Events are compared by reference, so a history rebuilt with equal but new event objects
        // still counts as rewritten and the log is read again from the start.
        for (int i = 0; continued && i < chronicled; i++)
            continued = ReferenceEquals(previous[i], chronicledEvents[i]);
        // On a break every piece of the log's reading state is reset together; leaving any one of
        // them behind would mismatch the rows against the new history.
        if (!continued)
        {
            chronicle = null;
            chronicled = 0;
            chronicledEvents.Clear();
            logged = 0;
            chainsBegun.Clear();
            LogRows.Clear();
        }
        // These are reset on every fresh request, whether or not the chronicle itself was kept.
        chronicleRead = false;
        statusesWere = null;
        soundSpacing.Hush();
        // No duel's ledger walks a card out off the next one's board.
        for (int i = notices.Count - 1; i >= 0; i--) Drop(i);
    }

    /// <summary>Keeps the screen up with the presenter once a frame: redraws where the
    /// presenter has changed, then re-seats everything that follows the board.</summary>
    /// <param name="counting">Whether the countdown is running for the standing side; the
    /// ring falls quiet while it is not.</param>
    /// <param name="showingOptions">Whether the options are being shown, which keeps the
    /// screen from answering on its own.</param>
    public void Follow(bool counting, bool showingOptions = false)
    {
        bool wasShowing = showing;
        bool hadView = driven;
        showing = showingOptions;
        driven = true;
        // A redraw is needed when the presenter has drawn again, when the options overlay opens or
        // closes, or on the first call, since driven starts unset.
        if (presenter != null && (presenter.Drawings != drawn || wasShowing != showingOptions || !hadView))
            Refresh();
        // Targets are re-read every frame even without a redraw, so the avatar marks follow the
        // stack as it changes.
        if (presenter != null && presenter.HasView) Targeted();

        Counting = counting;
        // A marker's circle is styled as unheld while the countdown is not running.
        for (int i = 0; i < markers.Count; i++)
            markers[i].Circle.EnableInClassList(UnheldClass, !counting);
        NearRope.Count(counting);
        FarRope.Count(counting);
        RaiseConcede();

        bool holding = presenter != null && presenter.Held != null;
        // A held card closes the open viewer; otherwise the view is redrawn only on the frame
        // holding starts or ends.
        if (holding && Looking) CloseView();
        else if (holding != carrying) Viewed();
        carrying = holding;
        // Find, Place, Ordered, then Choose: the specific automatic answers run before the general
        // one, and all of them guard on autoChosen, so at most one answer is sent for a question.
        Find();
        Place();
        Ordered();
        Choose(showingOptions);
        PlaceDeclarations();
        PlaceTransport();
        Revealed();
        PlaceReserveView();
        PlaceQuests();
        PlaceAims();
        Bleed();
        StandBesideCard();
        Callout.Follow();
        // Presses are kept for one frame only; clearing them last lets every step above read the
        // same press.
        gripping = null;
        pressedChoice = null;
        pressedTile = null;
    }

    /// <summary>The clock the animations and the countdown are read against — the host's,
    /// so a test drives it deterministically.</summary>
    public void Timed(double now)
    {
        SurfaceEntrance.Tick(now);
        PileEntrance.Tick(now);
        InspectEntrance.Tick(now);
        LogEntrance.Tick(now);
        Aged(now);
        soundSpacing.Tick(now);
        countedAt = now;
        if (farCount.Advance(now)) Drawn(FarHitPoints, farCount);
        if (nearCount.Advance(now)) Drawn(NearHitPoints, nearCount);
        Sparks.Age(now);
        Quests.Timed(now);
        transportNow = now;
        if (inBand) bandAt = now;
        Revealed();
        Tossing(now);

        // The target marks on the two avatars pulse on a cycle of a second and a half.
        float beat = 0.5f + 0.5f * Mathf.Cos((float)(now * 2 * System.Math.PI / 1.5));
        float scale = 0.72f + 0.28f * beat;
        FarTarget.style.opacity = scale;
        NearTarget.style.opacity = scale;
        connectedAt = now;
        if (awayLeft[0].HasValue || awayLeft[1].HasValue) Bannered();

        // With no clock, during a replay or in the tutorial, both rings are hidden and no tick
        // sounds.
        if (presenter == null || !presenter.HasView || presenter.Clock == null
            || presenter.Replaying || tutorial)
        {
            NearRope.Show(null);
            FarRope.Show(null);
            RaiseConcede();
            return;
        }

        double? myTime = presenter.SecondsLeft(presenter.Viewer, RopeAt(presenter.Viewer, now));
        NearRope.Show(myTime);
        RopeTicks(myTime);
        // The opponent's ring is hidden unless the player's preference asks for it; the viewer's
        // own ring always shows when there is a clock.
        FarRope.Show(DuelPreferences.ShowOpponentRope
            ? presenter.SecondsLeft(presenter.Opponent, RopeAt(presenter.Opponent, now))
            : null);
        RaiseConcede();
    }

    /// <summary>Draws a life changing — rolling up to it, or snapping where it is not
    /// rolled — and turns it red or green as it lands.</summary>
    private void Counted(Label total, RollingNumber count, int value)
    {
        // Rolling picks between animating toward the value from countedAt and jumping straight to
        // it.
        if (Rolling) count.Set(value, countedAt); else count.Snap(value);
        Drawn(total, count);
    }

    /// <summary>Writes a count as it stands this frame, and colours it for the roll: red
    /// falling, green climbing.</summary>
    private static void Drawn(Label total, RollingNumber count)
    {
        total.text = Number(count.Shown);
        total.EnableInClassList(HpFallingClass, count.Roll == NumberRoll.Falling);
        total.EnableInClassList(HpRisingClass, count.Roll == NumberRoll.Rising);
    }

    /// <summary>The last of the countdown spoken aloud: a tick each whole second inside
    /// the last <c>RopeTickSeconds</c>, nothing while the clock is merely running.</summary>
    private void RopeTicks(double? left)
    {
        // Ceiling makes 2.3 seconds left read as 3, so a tick sounds each time the shown whole
        // second drops: 3, then 2, then 1.
        int shown = left.HasValue && left.Value > 0 ? (int)Math.Ceiling(left.Value) : 0;
        // The tick sounds only when the shown count falls below what was last heard; time added
        // back, or the first reading of a clock, stays silent.
        if (shown > 0 && shown <= RopeTickSeconds && ropeHeard > shown)
            Sounds.Play(SoundCue.RopeTick);
        ropeHeard = shown;
    }

    /// <summary>Where a pointer over the panel is, settled in one place so the two ropes
    /// and the concede controls agree on it.</summary>
    /// <param name="panelPoint">The point, in the panel's own coordinates.</param>
    public void Pointing(Vector2 panelPoint)
    {
        // A hidden ring takes no hover of its own.
        bool onNear = NearRope.Ring.style.display.value != DisplayStyle.None
            && NearAvatar.worldBound.Contains(panelPoint);
        NearRope.Hover(onNear);
        FarRope.Hover(FarAvatar.worldBound.Contains(panelPoint));
        nearPointed = onNear;
        RaiseConcede();

        // The band is checked only while the transport is shown; otherwise inBand is false and
        // Timed stops moving bandAt.
        inBand = transportShown && InTheBand(panelPoint);
    }

    /// <summary>Raises the concede, leave and log buttons while the near ring is showing
    /// and either the pointer is on the near avatar or the countdown is running.</summary>
    private void RaiseConcede()
    {
        bool raised = NearRope.Ring.style.display.value != DisplayStyle.None
            && (nearPointed || Counting);
        SurfaceConcede.EnableInClassList(ConcedeRaisedClass, raised);
        SurfaceLeave.EnableInClassList(ConcedeRaisedClass, raised);
        LogButton.EnableInClassList(ConcedeRaisedClass, raised);
    }

    /// <summary>Reads a status chip or a card at a point on screen into the floating
    /// panel, or hides the panel where there is nothing to say.</summary>
    /// <param name="panelPoint">The point, in the panel's own coordinates.</param>
    /// <param name="card">The card there, or <c>null</c> for an empty board.</param>
    /// <param name="sticker">The sticker on that card being pointed at, or a negative number
    /// for the card itself.</param>
    public void Tell(Vector2 panelPoint, CardEntity card, int sticker)
    {
        // With an inspect view, the viewer or the log open, the floating panel is hidden rather
        // than drawn over them.
        if (presenter == null || !presenter.HasView || Inspecting != null || ViewerOpen || LogOpen)
        {
            Untip();
            return;
        }

        string title = null;
        List<string> lines = new List<string>();
        // Status chips are checked first, far row then near, so a chip over a card reads as the
        // chip.
        if (!OnAStatus(FarStatuses, panelPoint, ref title, lines)
            && !OnAStatus(NearStatuses, panelPoint, ref title, lines)
            && card != null && !card.IsBlank)
        {
            CardView view = card.Card;

            // A sticker pointed at reads as its own status rather than as the card
            // that wears it.
            if (sticker >= 0 && card.Readout != null && sticker < card.Readout.Stickers.Count)
            {
                StatusInstance status = card.Readout.Stickers[sticker];
                title = Upper(Narration.Word(status.Name));
                lines.Add(Status(status, card.Readout.StickerHeld(sticker)));
            }
            else
            {
                title = card.DisplayName;
                lines.AddRange(OnThisCard(card, view, view.Effective));
            }
        }
        // Nothing to say hides the panel, so an empty panel is never shown.
        if (lines.Count == 0) { Untip(); return; }

        TipTitle.text = title;
        TipLines.Clear();
        foreach (string text in lines)
        {
            Label line = new Label(text);
            line.AddToClassList("t-body");
            line.AddToClassList(InspectLineClass);
            line.pickingMode = PickingMode.Ignore;
            TipLines.Add(line);
        }

        Tip.style.display = DisplayStyle.Flex;
        // Placed after it is shown; its resolved size may still be NaN this frame, which Place
        // treats as zero.
        Place(panelPoint);
    }

    /// <summary>Marks each avatar that an answer or an effect on the stack is aimed at.</summary>
    private void Targeted()
    {
        List<CardEntity> cards = new List<CardEntity>();
        HashSet<PlayerId> players = new HashSet<PlayerId>();
        AimedAt(cards, players);
        // An avatar is marked when its side has answers or a pending effect names that player.
        FarTarget.style.display = presenter.Side(presenter.Opponent).Answers.Count > 0 || players.Contains(presenter.Opponent)
            ? DisplayStyle.Flex
            : DisplayStyle.None;
        NearTarget.style.display = presenter.Side(presenter.Viewer).Answers.Count > 0 || players.Contains(presenter.Viewer)
            ? DisplayStyle.Flex
            : DisplayStyle.None;
    }

    /// <summary>The cards and the players the stack's pending effects are aimed at right
    /// now, in the order they are listed. A target card that is gone or blank is left
    /// out.</summary>
    private void AimedAt(List<CardEntity> cards, HashSet<PlayerId> players)
    {
        if (presenter == null || !presenter.HasView || presenter.Stack == null) return;
        foreach (Resolvable entry in presenter.Stack)
        {
            if (entry is not Resolvable.PendingEffect aimed || aimed.Targets is null) continue;
            foreach (UnitRef target in aimed.Targets)
            {
                if (target is UnitRef.OfCard card)
                {
                    CardEntity entity = presenter.EntityFor(card.Card);
                    // Duplicate targets across entries are added once, keeping the first position
                    // in the order.
                    if (entity != null && !entity.IsBlank && !cards.Contains(entity)) cards.Add(entity);
                }
                else if (target is UnitRef.OfPlayer player) players.Add(player.Player);
            }
        }
    }

    /// <summary>The cards the stack's effects are aimed at, as last placed by
    /// <see cref="PlaceAims"/>.</summary>
    public IReadOnlyList<CardEntity> Aimed => aimed;

    /// <summary>Re-seats a ring over each card <see cref="Aimed"/> names, growing the pool
    /// of rings as needed and hiding the ones left over.</summary>
    private void PlaceAims()
    {
        aimed.Clear();
        if (declareLayer == null) return;
        // Without Eye, aimed stays empty and every pooled ring is hidden below.
        if (Eye != null) AimedAt(aimed, new HashSet<PlayerId>());
        // Rings are only ever added to the pool, never removed; unused rings are hidden and reused
        // on later frames.
        while (aimPool.Count < aimed.Count)
        {
            VisualElement ring = new VisualElement { name = "aim-" + aimPool.Count.ToString(CultureInfo.InvariantCulture), pickingMode = PickingMode.Ignore };
            ring.AddToClassList(AimClass);
            foreach (string part in new[] { "duel-aim__halo", "duel-aim__ring", "duel-aim__dot" })
            {
                VisualElement piece = new VisualElement { pickingMode = PickingMode.Ignore };
                piece.AddToClassList(part);
                ring.Add(piece);
            }
            aimPool.Add(ring);
            declareLayer.Add(ring);
        }

        Rect panelRect = screenRoot.panel == null ? Rect.zero : screenRoot.panel.visualTree.layout;
        for (int i = 0; i < aimPool.Count; i++)
        {
            VisualElement ring = aimPool[i];
            CardEntity card = i < aimed.Count ? aimed[i] : null;
            // A ring is hidden until the panel has a laid-out, positive width.
            if (card == null || !card.gameObject.activeInHierarchy
                || float.IsNaN(panelRect.width) || panelRect.width <= 0f)
            {
                ring.style.display = DisplayStyle.None;
                continue;
            }

            Rect at = Seen(card, panelRect);
            // The ring is 62% of the card's shorter side; a 100 by 140 card gets a 62-point ring
            // centred on it.
            float size = Mathf.Min(at.width, at.height) * 0.62f;
            Vector2 onLayer = declareLayer.WorldToLocal(at.center);
            ring.style.left = onLayer.x - size / 2f;
            ring.style.top = onLayer.y - size / 2f;
            ring.style.width = size;
            ring.style.height = size;
            ring.style.display = DisplayStyle.Flex;
        }
    }

    /// <summary>Hides the floating panel.</summary>
    public void Untip() => Tip.style.display = DisplayStyle.None;

    /// <summary>Rides the panel just below and before the pointer, turning it around
    /// where it would spill past the right or the bottom edge — measured in the panel's
    /// own points, which the panel's edges are, so what is checked is what is drawn.</summary>
    private void Place(Vector2 panelPoint)
    {
        VisualElement surface = Tip.parent;
        float width = float.IsNaN(Tip.resolvedStyle.width) ? 0f : Tip.resolvedStyle.width;
        float height = float.IsNaN(Tip.resolvedStyle.height) ? 0f : Tip.resolvedStyle.height;
        Vector2 local = surface.WorldToLocal(panelPoint) + TipOffset;
        float surfaceWidth = surface.layout.width;
        float surfaceHeight = surface.layout.height;
        // On overflow the panel flips to the other side of the pointer, keeping the same gap: with
        // an offset of 12 it moves from 12 right of the pointer to 12 left of its width. It is
        // clamped at 0.
        if (!float.IsNaN(surfaceWidth) && local.x + width > surfaceWidth)
            local.x = Mathf.Max(0f, local.x - width - 2f * TipOffset.x);
        if (!float.IsNaN(surfaceHeight) && local.y + height > surfaceHeight)
            local.y = Mathf.Max(0f, local.y - height - 2f * TipOffset.y);
        Tip.style.left = local.x;
        Tip.style.top = local.y;
    }

    /// <summary>Whether the pointer is over one of a row's status chips, and if so the
    /// title and line that read it out.</summary>
    private bool OnAStatus(VisualElement row, Vector2 panelPoint, ref string title, List<string> lines)
    {
        foreach (VisualElement chip in row.Children())
        {
            if (chip.userData is not Carried carried) continue;
            if (!chip.worldBound.Contains(panelPoint)) continue;

            title = Upper(Narration.Word(carried.Status.Name));
            lines.Add(Status(carried.Status, carried.Held));
            return true;
        }
        return false;
    }

    /// <summary>Refills one side's row of statuses — the carried ones, then the held
    /// ones — each its own styled chip, and hides the row when it is empty.</summary>
    private void Statused(VisualElement row,
        IReadOnlyList<StatusInstance> statuses, IReadOnlyList<StatusInstance> held)
    {
        // Chips are rebuilt every refresh, so chip userData always matches the statuses last
        // drawn.
        row.Clear();
        Stickered(row, statuses, held: false);
        Stickered(row, held, held: true);
        row.style.display = row.childCount == 0 ? DisplayStyle.None : DisplayStyle.Flex;
    }

    /// <summary>One block of chips, in the statuses' own order.</summary>
    private static void Stickered(VisualElement row,
        IReadOnlyList<StatusInstance> statuses, bool held)
    {
        if (statuses is null) return;
        List<StatusInstance> ordered = new(statuses);
        // Sorted by Order on a copy; the presenter's list is left as it was.
        ordered.Sort((a, b) => a.Order.CompareTo(b.Order));
        foreach (StatusInstance status in ordered)
        {
            // The lowercased status name names both the style class and the icon resource, so the
            // two must agree.
            string key = status.Name.ToString().ToLowerInvariant();
            VisualElement chip = new VisualElement { userData = new Carried(status, held) };
            chip.AddToClassList(StatusClass);
            chip.AddToClassList(StatusKindPrefix + key);
            chip.pickingMode = PickingMode.Ignore;

            // A name the icon set does not carry leaves the chip bare.
            VisualElement mark = new VisualElement();
            mark.AddToClassList(StatusMarkClass);
            mark.pickingMode = PickingMode.Ignore;
            VectorImage icon = Resources.Load<VectorImage>(StatusIconFolder + key);
            if (icon != null) mark.style.backgroundImage = new StyleBackground(Background.FromVectorImage(icon));
            chip.Add(mark);

            // A zero or negative value draws no count label.
            if (status.Value > 0)
            {
                Label count = new Label(Number(status.Value));
                count.AddToClassList("t-numeral");
                count.AddToClassList(StatusCountClass);
                count.pickingMode = PickingMode.Ignore;
                chip.Add(count);
            }
            row.Add(chip);
        }
    }

    // --------------------------------------------------------------------------------
    // What can be done, and the answers asked for, taken where only one remains.
    // --------------------------------------------------------------------------------

    /// <summary>The one action the offer leaves to take, or <c>null</c> where there is a
    /// real choice. Used by <see cref="Taking"/> and <see cref="Choose"/>, the two that
    /// must agree on it.</summary>
    public static OfferedAction TheOnlyAction(ActionOffer offer, TurnPhase phase)
    {
        if (offer is null) return null;

        // A mandatory trigger is the one to take, whatever else is offered beside it.
        foreach (OfferedAction offered in offer.Actions)
            if (offered.Action is DuelAction.FireTrigger trigger && trigger.Trigger.Mandatory)
                return offered;

        // Concession is always admitted and never counts as a choice. Ending the first
        // main phase on its own would throw a turn away, so it is never taken for the
        // player.
        OfferedAction onlyChoice = null;
        foreach (OfferedAction offered in offer.Actions)
        {
            if (offered.Action is DuelAction.Concede) continue;
            // A second non-concede action means there is a real choice, so the search stops with
            // null.
            if (onlyChoice != null) return null;
            onlyChoice = offered;
        }
        return onlyChoice is { Action: DuelAction.EndPhase }
            && phase == TurnPhase.Action ? null : onlyChoice;
    }

    /// <summary>The answer a question admits when it admits exactly one.</summary>
    public static OfferedAnswer TheOnlyAnswer(QuestionOffer asking)
        => asking is { Options.Count: 1 } ? asking.Options[0] : null;

    /// <summary>Whether the duel waits on an answer or a play the screen can take by
    /// itself: a placement with a single choice, a find in progress, or — while the
    /// options are not being shown and choosing automatically is on — a single answer or
    /// action.</summary>
    private bool Taking()
    {
        // A single placement is taken even while the options are shown or automatic choosing is
        // off.
        if (driven && Answered != null && Placing(presenter == null ? null : presenter.Question) != null) return true;
        if (Finding()) return true;
        if (presenter == null || showing || !driven || !AutoChoosing) return false;
        QuestionOffer asking = presenter.Question;
        if (asking != null) return Answered is not null && TheOnlyAnswer(asking) != null;
        return Chosen != null && presenter.Offer != null
            && TheOnlyAction(presenter.Offer, OfferedIn(presenter.Offer)) is not null;
    }

    /// <summary>The standing phase, as far as the offer can say: the presenter's own
    /// phase while the offer is the one it shows, and <see cref="TurnPhase.Action"/>
    /// otherwise, so that ending the phase is never taken on a stale reading.</summary>
    private TurnPhase OfferedIn(ActionOffer offer)
    {
        if (!presenter.HasView) return TurnPhase.Action;
        int? shown = presenter.ShownRevision;
        // When the shown revision differs from the offer's, the phase falls back to MainPhaseOne
        // so an EndPhase offer is not taken.
        return shown.HasValue && shown.Value != offer.Revision
            ? TurnPhase.Action
            : presenter.Phase;
    }

    /// <summary>Takes the answer or the play the presenter offers once nothing stands
    /// between them and it. Each question or offer is taken at most once, and re-entry
    /// while taking one is dropped.</summary>
    private void Choose(bool showingOptions)
    {
        if (choosing || !Taking()) return;
        QuestionOffer asking = presenter.Question;
        if (asking != null)
        {
            OfferedAnswer onlyAnswer = TheOnlyAnswer(asking);
            Action<OfferedAnswer> answered = Answered;
            // An answer already given by ordering, or while an order is under way, is not taken
            // again here.
            if (onlyAnswer is null || answered is null || ReferenceEquals(autoChosen, asking)
                || ReferenceEquals(orderAnswered, asking) || ordered) return;
            autoChosen = asking;
            choosing = true;
            try { Noted(onlyAnswer); answered(onlyAnswer); }
            finally { choosing = false; }
            return;
        }
        ActionOffer offer = presenter.Offer;
        OfferedAction onlyAction = TheOnlyAction(offer, OfferedIn(offer));
        Action<OfferedAction> chose = Chosen;
        // Reference checks against autoChosen and orderedFrom make each offer object taken at most
        // once.
        if (onlyAction is null || chose is null || ReferenceEquals(autoChosen, offer)
            || ReferenceEquals(orderedFrom, offer)) return;
        autoChosen = offer;
        choosing = true;
        try { chose(onlyAction); }
        finally { choosing = false; }
    }

    /// <summary>Stops listening to the presenter. Safe to call twice.</summary>
    public void Dispose()
    {
        // The listening flag makes a second call do nothing, and stops it touching the presenter
        // again.
        if (!listening) return;
        presenter.Changed -= Refresh;
        listening = false;
    }

    /// <summary>Forgets what was shown of the previous duel's standing, so the next one
    /// opens clean. The phase labels clear with it.</summary>
    private void Blank()
    {
        farCount.Forget();
        nearCount.Forget();
        FarHitPoints.text = string.Empty;
        FarHitPoints.RemoveFromClassList(HpFallingClass);
        FarHitPoints.RemoveFromClassList(HpRisingClass);
        FarName.text = string.Empty;
        NearName.text = string.Empty;
        NearHitPoints.text = string.Empty;
        NearHitPoints.RemoveFromClassList(HpFallingClass);
        NearHitPoints.RemoveFromClassList(HpRisingClass);
        FarFace.style.backgroundImage = StyleKeyword.Null;
        NearFace.style.backgroundImage = StyleKeyword.Null;
        Unbadged(FarAvatar, FarPips);
        Unbadged(NearAvatar, NearPips);
        FarRope.Show(null);
        NearRope.Show(null);
        Statused(FarStatuses, null, null);
        Statused(NearStatuses, null, null);
        FarTarget.style.display = DisplayStyle.None;
        NearTarget.style.display = DisplayStyle.None;
        Quests.Blank();
        Untip();
        if (Turning)
        {
            Phase.text = string.Empty;
            Turn.text = string.Empty;
        }
        if (TouchPhase != null)
        {
            TouchPhase.text = string.Empty;
            TouchTurn.text = string.Empty;
        }
        for (int i = 0; i < markers.Count; i++) markers[i].Number.text = string.Empty;
        Decided(null);
        TossOverlay.Read(null);

        // An unanswered proposal does not ride into the next duel's frame: one left
        // showing belonged to the one that just ended.
        if (tutorial && halted != null) Halted();
        else NoProposal();
        CloseInspect();
        CloseView();
        ChronicleRoot.style.display = DisplayStyle.None;

        Concluded(true);
        Connected();
    }

    /// <summary>Notes an answer about to be given: a card named in answer to a found or
    /// revealed card question becomes the found card, and the presenter is told of the
    /// answer.</summary>
    private void Noted(OfferedAnswer answer)
    {
        if (presenter == null) return;

        QuestionOffer asking = presenter.Question;
        if (asking != null)
        {
            // A card named for a found or revealed question is the one found.
            if (answer.Option is OfferedOption.NamedCard own
                && asking.Question.Asks is (Asking.FoundCard or Asking.RevealedCard))
                Found(presenter.EntityFor(own.Card));
        }
        // The presenter is told of every answer given here, after any found card is marked.
        presenter.Answering(answer);
    }

    /// <summary>Shows why a play is refused, in the words of the rule it breaks, or
    /// hides the label where there is no verdict or nothing to say.</summary>
    private static void Said(Label into, PlayVerdict verdict)
    {
        string words = verdict is null ? null : Narration.Refusal(verdict.Rule);
        // A missing verdict and a rule with no wording both hide the label.
        into.text = words ?? string.Empty;
        into.style.display = words == null ? DisplayStyle.None : DisplayStyle.Flex;
    }
}
