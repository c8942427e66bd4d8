using System;
using System.Collections.Generic;
using Badlands.Client.Session;
using Badlands.Client.Wire;
using UnityEngine;
using UnityEngine.UIElements;

namespace Badlands.Unity.Presentation
{
    public sealed partial class DuelScreen : IDisposable
    {
        public VisualElement TransportUnread { get; private set; }
        public VisualElement TransportHead { get; private set; }
        public VisualElement TransportMarks { get; private set; }

        /// <summary>Asked to pause or play, by the strip's button. Fires only on a change, with the
        /// state asked for.</summary>
        public event Action<bool> Pausing;

        /// <summary>Asked to jump to a frame: a scrub let go, or a direct seek.</summary>
        public event Action<int> Seeking;

        /// <summary>Whether the transport is paused, as last read or asked.</summary>
        public bool TransportPaused { get; private set; }

        /// <summary>How many frames the reel holds — the last read's, zero before.</summary>
        public int TransportFrames { get; private set; }

        /// <summary>The moves read so far.</summary>
        public int TransportRead { get; private set; }

        /// <summary>Held and dragging: the head under the finger, not the frame playing.</summary>
        public bool Scrubbing { get; private set; }

        /// <summary>Whether the strip is raised over the screen and takes the pointer.</summary>
        public bool TransportUp { get; private set; }

        /// <summary>The frame the head marks: the frame last read while playing, the one under the
        /// finger while scrubbing.</summary>
        public int Playhead => Scrubbing ? scrubFrame : Math.Max(transportPosition, 0);

        /// <summary>The head's place along the lane, zero at the first frame to one at the last.</summary>
        public float PlayheadAt => Along(Playhead);

        /// <summary>The colour a move's mark is painted in: one for a creature's play, one for a
        /// Legend's, one for any kill. A move that did nothing has no mark.</summary>
        public static Color32 MarkInk(ReplayMove move)
        {
            switch (move)
            {
                case ReplayMove.CreaturePlay:
                    return CreaturePlayInk;
                case ReplayMove.LegendPlay:
                    return LegendPlayInk;
                case ReplayMove.CreatureKill:
                case ReplayMove.LegendKill:
                    return KillInk;
                default:
                    throw new ArgumentOutOfRangeException(nameof(move),
                        move, "a frame that did nothing is not marked");
            }
        }

        /// <summary>The width a move's mark is drawn at: a Legend's kill wider than the rest.</summary>
        public static float MarkWidthOf(ReplayMove move) => move switch
        {
            ReplayMove.LegendKill => 6f,
            _ => MarkWidth,
        };

        /// <summary>Takes the transport's state: where the reel is, how long it is, whether it runs,
        /// and the moves read so far. Marks are added as moves arrive; a shorter read or a changed
        /// length wipes them and starts over.</summary>
        public void Transport(int position, int frameCount, bool paused, IReadOnlyList<ReplayMove> moves)
        {
            var read = moves == null ? 0 : moves.Count;
            // A shorter read means the reel was restarted or rewound in the source, so marks
            // already laid would point at the wrong moves; dropping all of them and rebuilding
            // keeps marks and moves in step.
            if (frameCount != TransportFrames || read < marked)
            {
                foreach (var lane in markLayers)
                    lane.Clear();
                marked = 0;
            }
            TransportFrames = frameCount;
            TransportRead = read;
            transportPosition = position;
            // Only a change repaints the button, and no Pausing event fires here, since this state
            // comes from the host, not the viewer.
            if (paused != TransportPaused)
            {
                TransportPaused = paused;
                Played();
            }
            var last = frameCount - 1;
            // Frame zero is never marked, and frames at or past the reel's end are skipped;
            // marking resumes from the count already marked, so each read adds only the new moves.
            for (var frame = Math.Max(marked, 1); frame < read && frame <= last; frame++)
            {
                var move = moves[frame];
                if (move == ReplayMove.None)
                    continue;
                var mark = new VisualElement
                {
                    pickingMode = PickingMode.Ignore,
                    userData = move,
                };
                mark.AddToClassList(TransportMarkClass);
                var width = MarkWidthOf(move);
                mark.style.width = width;
                mark.style.marginLeft = -width / 2f;
                mark.style.left = Length.Percent(100f * Along(frame));
                mark.style.backgroundColor = (Color)MarkInk(move);
                // Lane index is the move's value less one, which relies on the four marked kinds
                // numbering one to four in the order built in Transported; None never reaches
                // here.
                markLayers[(int)move - 1].Add(mark);
            }
            // Kept as the larger of the two, so a read that stops short of the reel's end does not
            // lower the count and re-mark old frames next time.
            marked = Math.Max(marked, read);
            // The part of the reel not read yet is shown from the last read frame on.
            var run = last > 0 && read < frameCount;
            TransportUnread.style.display = run ? DisplayStyle.Flex : DisplayStyle.None;
            if (run)
                TransportUnread.style.left = Length.Percent(100f * Along(Math.Max(read - 1, 0)));
            Headed();
            Revealed();
        }

        /// <summary>Sets the paused state and tells the host when it changed.</summary>
        public void Pause(bool paused)
        {
            var changed = TransportPaused != paused;
            TransportPaused = paused;
            Played();
            Revealed();
            // Copied first so a handler removed on another thread between the test and the call
            // cannot leave a null to invoke.
            var pausing = Pausing;
            // Repaint and reveal run even with no change, yet the host hears only of real changes.
            if (changed && pausing != null)
                pausing(paused);
        }

        /// <summary>Raises the strip when the point lies in its band — returns whether it did.</summary>
        public bool RaiseTransport(Vector2 panelPoint)
        {
            // A hidden strip or one already up is never raised again here, so the hold timer is
            // not restarted while it stays up.
            if (!transportShown || TransportUp || !InTheBand(panelPoint))
                return false;
            inBand = true;
            // Starting the hold from now keeps the strip up for the hold time after the point
            // leaves the band.
            bandAt = transportNow;
            Revealed();
            return true;
        }

        private void Transported(VisualElement root)
        {
            TransportStrip = Found<VisualElement>(root, TransportName);
            TransportPlay = Found<Button>(TransportStrip, TransportPlayName);
            TransportBar = Found<VisualElement>(TransportStrip, TransportBarName);
            transportLane = Found<VisualElement>(TransportBar, TransportLaneName);
            TransportUnread = Found<VisualElement>(TransportBar, TransportUnreadName);
            TransportMarks = Found<VisualElement>(TransportBar, TransportMarksName);
            TransportHead = Found<VisualElement>(TransportBar, TransportHeadName);
            playMark = Found<VisualElement>(TransportPlay, RoundMarkName);
            // One lane per kind of move, so each kind's marks lie together.
            var moved = new[]
            {
                ReplayMove.CreaturePlay, ReplayMove.LegendPlay, ReplayMove.CreatureKill, ReplayMove.LegendKill,
            };
            // Sized to the four kinds; the index below is the move's value less one, so the lane
            // array follows the enum order, not this list's order.
            markLayers = new VisualElement[moved.Length];
            foreach (var move in moved)
            {
                var lane = new VisualElement { name = "transport-marks-" + move, pickingMode = PickingMode.Ignore };
                lane.style.position = Position.Absolute;
                lane.style.left = 0f;
                lane.style.top = 0f;
                lane.style.right = 0f;
                lane.style.bottom = 0f;
                TransportMarks.Add(lane);
                markLayers[(int)move - 1] = lane;
            }
            pausePicture = Picture(PauseIconResource);
            playPicture = Picture(PlayIconResource);
            playMark.style.unityBackgroundImageTintColor = new StyleColor(InkStrong);
            Played();
            // The strip starts hidden and not taking the pointer until Transporting shows it, so
            // the first pointer falls through to the board.
            TransportStrip.style.display = DisplayStyle.None;
            TransportPlay.pickingMode = PickingMode.Ignore;
            TransportBar.pickingMode = PickingMode.Ignore;
            Stowed(true);
            // Pause fires Pausing only when the state actually flips, which a click always does.
            TransportPlay.clicked += () => Pause(!TransportPaused);
            TransportBar.RegisterCallback<PointerDownEvent>(Scrub);
            TransportBar.RegisterCallback<PointerMoveEvent>(Scrubbed);
            TransportBar.RegisterCallback<PointerUpEvent>(Sought);
            // Losing the pointer mid-hold ends the scrub without a seek.
            TransportBar.RegisterCallback<PointerCaptureOutEvent>(_ => Unscrubbed());
        }

        private static StyleBackground Picture(string icon)
        {
            var image = Resources.Load<VectorImage>(icon);
            // A missing resource yields a blank background rather than a null, so the button still
            // lays out.
            return image == null ? new StyleBackground(StyleKeyword.Null) : new StyleBackground(Background.FromVectorImage(image));
        }

        private void Played()
        {
            playMark.style.backgroundImage = TransportPaused ? playPicture : pausePicture;
        }

        /// <summary>A frame's place along the lane, zero at the first to one at the last.</summary>
        private float Along(int frame)
        {
            var last = TransportFrames - 1;
            // Example: 11 frames make last 10, so frame 5 sits at 0.5; with one frame or none
            // every frame sits at zero, avoiding a divide by zero.
            return last <= 0 ? 0f : Mathf.Clamp01(frame / (float)last);
        }

        /// <summary>Sets the head at the playhead's place along the lane.</summary>
        private void Headed()
        {
            TransportHead.style.left = Length.Percent(100f * PlayheadAt);
        }

        private void Scrub(PointerDownEvent pressed)
        {
            // Only the left button while the strip is up starts a scrub, and a second press during
            // a scrub is ignored so the captured pointer is not replaced.
            if (pressed.button != (int)MouseButton.LeftMouse || !TransportUp || Scrubbing)
                return;
            scrubPointer = pressed.pointerId;
            Scrubbing = true;
            // Capture keeps moves and the release coming to the bar even when the finger leaves
            // it.
            TransportBar.CapturePointer(scrubPointer);
            ScrubTo(pressed.position);
            pressed.StopPropagation();
        }

        private void Scrubbed(PointerMoveEvent moved)
        {
            if (!Scrubbing || moved.pointerId != scrubPointer)
                return;
            ScrubTo(moved.position);
            moved.StopPropagation();
        }

        private void Sought(PointerUpEvent lifted)
        {
            if (!Scrubbing || lifted.pointerId != scrubPointer)
                return;
            ScrubTo(lifted.position);
            // Taken before Unscrubbed, which clears Scrubbing and so switches Playhead back to
            // transportPosition.
            var frame = scrubFrame;
            // Held here until the next read brings what the seek made of it, so the head stays
            // where it was let go.
            transportPosition = frame;
            Unscrubbed();
            lifted.StopPropagation();
            // The seek is raised last, after the scrub state is torn down, so a handler that reads
            // or reads back sees a settled strip.
            Seek(frame);
        }

        /// <summary>Asks the host to jump to a frame.</summary>
        public void Seek(int frame)
        {
            var seeking = Seeking;
            if (seeking != null)
                seeking(frame);
        }

        /// <summary>Ends a scrub without asking for a seek, releasing the pointer if still held.</summary>
        private void Unscrubbed()
        {
            if (!Scrubbing)
                return;
            var capturing = scrubPointer;
            Scrubbing = false;
            // Cleared before releasing: the release raises PointerCaptureOutEvent, which calls
            // back here and must find no scrub in progress.
            scrubPointer = PointerId.invalidPointerId;
            if (TransportBar.HasPointerCapture(capturing))
                TransportBar.ReleasePointer(capturing);
            Headed();
        }

        /// <summary>Sets the head from a panel point: clamped to the lane, rounded to a frame, and
        /// held within the frames read so far.</summary>
        private void ScrubTo(Vector2 panelPoint)
        {
            var lane = transportLane.worldBound;
            var last = TransportFrames - 1;
            var frame = 0;
            if (last > 0 && lane.width > 0f)
                frame = Mathf.RoundToInt(Mathf.Clamp01((panelPoint.x - lane.xMin) / lane.width) * last);
            // The head cannot pass the last frame read, since frames past it have no moves yet to
            // seek into.
            scrubFrame = Mathf.Clamp(frame, 0, Math.Max(TransportRead - 1, 0));
            Headed();
        }

        /// <summary>Shows or hides the strip. On showing, its first slide is instant.</summary>
        private void Transporting(bool shown)
        {
            if (shown == transportShown)
                return;
            transportShown = shown;
            TransportStrip.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
            // A scrub in progress is cut off, without a seek, whenever visibility changes.
            Unscrubbed();
            if (!shown)
            {
                Hoisted(false);
                Stowed(true);
                return;
            }
            // The first slide after showing is written with a zero transition so the strip jumps
            // to place; Slide restores the stylesheet's transition once it has arrived.
            slideAtOnce = true;
            // NaN forces the next Slide to write its translation whatever it was before.
            slideTo = float.NaN;
            TransportStrip.style.transitionDuration = new StyleList<TimeValue>(new List<TimeValue> { new TimeValue(0f) });
            Revealed();
        }

        /// <summary>Seats the strip inside the safe bound, kept clear of the readouts standing on
        /// either side. Written only on a change.</summary>
        private void PlaceTransport()
        {
            var span = TransportStrip.parent;
            if (!transportShown || screenRoot == null || span == null)
                return;
            var host = span.worldBound;
            var safe = SafeBound();
            // Before the first layout the bounds are NaN; nothing is written then, and a later
            // call places the strip.
            if (!Laid(host) || !Laid(safe))
                return;
            // The left edge starts clear of the turn block when it stands.
            var min = safe.xMin + TransportInset;
            if (Standing(TouchTurnBlock))
                min = Mathf.Max(min, TouchTurnBlock.worldBound.xMax + TransportGap);
            var max = safe.xMax - TransportInset;
            foreach (var readout in new[] { NearBlock, NearStatuses })
            {
                if (Standing(readout))
                    max = Mathf.Min(max, readout.worldBound.xMin - TransportGap);
            }
            var left = min - host.xMin;
            var right = host.xMax - max;
            // Writes only on a move of half a unit or more, so repeated calls with the same layout
            // do not dirty the style every time.
            if (float.IsNaN(placedLeft) || Mathf.Abs(left - placedLeft) >= 0.5f)
            {
                placedLeft = left;
                TransportStrip.style.left = left;
            }
            if (float.IsNaN(placedRight) || Mathf.Abs(right - placedRight) >= 0.5f)
            {
                placedRight = right;
                TransportStrip.style.right = right;
            }
        }

        /// <summary>Whether a readout is displayed and laid out with a real size.</summary>
        private static bool Standing(VisualElement readout)
        {
            if (readout == null || readout.resolvedStyle.display == DisplayStyle.None)
                return false;
            var host = readout.worldBound;
            return Laid(host) && host.width > 0f && host.height > 0f;
        }

        /// <summary>Whether a bound holds numbers, not the NaNs of a layout not yet made.</summary>
        private static bool Laid(Rect rect)
        {
            return !float.IsNaN(rect.x) && !float.IsNaN(rect.y) && !float.IsNaN(rect.width) && !float.IsNaN(rect.height);
        }

        /// <summary>The screen's own box inside its border.</summary>
        private Rect SafeBound()
        {
            var style = screenRoot.resolvedStyle;
            var box = screenRoot.worldBound;
            return Rect.MinMaxRect(
                box.xMin + style.borderLeftWidth, box.yMin + style.borderTopWidth,
                box.xMax - style.borderRightWidth, box.yMax - style.borderBottomWidth);
        }

        /// <summary>Where the strip rests, without its translation — or nothing while it is not
        /// shown or not laid.</summary>
        public Rect? TransportRest()
        {
            if (!transportShown || TransportStrip.parent == null)
                return null;
            var rest = TransportStrip.parent.LocalToWorld(TransportStrip.layout);
            // The layout rect leaves out translation, so this is the resting place even while the
            // strip is slid off screen.
            return Laid(rest) && rest.width > 0f && rest.height > 0f ? rest : null;
        }

        /// <summary>Whether the point lies in the band at the bottom of the screen above the strip.</summary>
        private bool InTheBand(Vector2 panelPoint)
        {
            var rest = TransportRest();
            if (rest == null || screenRoot == null)
                return false;
            // The band's height is a multiple of the strip's own height.
            var bottom = SafeBound().yMax - TransportBand * rest.Value.height;
            return panelPoint.y >= bottom && panelPoint.x >= rest.Value.xMin && panelPoint.x <= rest.Value.xMax;
        }

        /// <summary>Decides whether the strip is up: paused, scrubbing, in its band, or within the
        /// hold after the band was entered.</summary>
        private void Revealed()
        {
            if (!transportShown)
                return;
            // The hold after leaving the band is three seconds on a touch layout and half a second
            // otherwise.
            var hold = TouchLayout.On(screenRoot) ? TransportTouchGrace : TransportMouseGrace;
            var eager = TransportPaused || Scrubbing || inBand || transportNow - bandAt < hold;
            if (eager != TransportUp)
                Hoisted(eager);
            // Unstowing happens at once on rising; stowing waits in Slide until the strip has
            // fully gone down.
            if (eager && stowed)
                Stowed(false);
            Slide();
        }

        /// <summary>Raised, the strip and its controls take the pointer; down, they let it through.</summary>
        private void Hoisted(bool up)
        {
            TransportUp = up;
            var picking = up ? PickingMode.Position : PickingMode.Ignore;
            TransportStrip.pickingMode = picking;
            TransportPlay.pickingMode = picking;
            TransportBar.pickingMode = picking;
        }

        /// <summary>Slides the strip to its rest or below the panel's floor, writing only on a change,
        /// and stows it once it has arrived down.</summary>
        private void Slide()
        {
            var hidden = 0f;
            var rest = TransportRest();
            if (!TransportUp)
            {
                var floor = screenRoot == null ? null : screenRoot.panel;
                var bottom = floor == null ? float.NaN : floor.visualTree.layout.yMax;
                // One unit past the panel's floor hides the top edge entirely; with no rest or
                // panel yet a large fixed drop is used instead.
                hidden = rest != null && !float.IsNaN(bottom) ? bottom - rest.Value.yMin + 1f : 4096f;
            }
            if (float.IsNaN(slideTo) || Mathf.Abs(hidden - slideTo) >= 0.5f)
            {
                slideTo = hidden;
                TransportStrip.style.translate = new Translate(0f, hidden);
            }
            // Compared with the resolved translation, which trails the written one while a
            // transition runs.
            var arrived = Mathf.Abs(TransportStrip.resolvedStyle.translate.y - slideTo) < 0.5f;
            // The instant first slide done, the stylesheet's transition comes back.
            if (slideAtOnce && arrived && rest.HasValue)
            {
                slideAtOnce = false;
                TransportStrip.style.transitionDuration = StyleKeyword.Null;
            }
            if (!TransportUp && arrived && !stowed)
                Stowed(true);
        }

        /// <summary>Hides the strip's button and bar, or hands their visibility back to the stylesheet.</summary>
        private void Stowed(bool hidden)
        {
            stowed = hidden;
            // Keyword null hands visibility back to the stylesheet instead of forcing it visible.
            var shown = hidden ? new StyleEnum<Visibility>(Visibility.Hidden) : new StyleEnum<Visibility>(StyleKeyword.Null);
            TransportPlay.style.visibility = shown;
            TransportBar.style.visibility = shown;
        }

        /// <summary>Whether a picked element sits within the strip.</summary>
        private bool OfTheTransport(VisualElement picked)
        {
            return picked == TransportStrip || TransportStrip.Contains(picked);
        }

        /// <summary>The message log: its panel, rows and the button that opens it.</summary>
        public VisualElement ChronicleRoot { get; }
        public VisualElement Notices { get; }
        public VisualElement Log { get; }
        public VisualElement LogPanel { get; }
        public Label LogTitle { get; }
        public Button LogClose { get; }
        public ScrollView LogEntries { get; }
        public VisualElement LogRows { get; }
        public Button LogButton { get; }
        public bool LogOpen { get; private set; }

        /// <summary>The cog that opens the settings.</summary>
        public Button SettingsButton { get; }

        /// <summary>Asked to open the settings.</summary>
        public event Action SettingsRequested;

        /// <summary>The cog shows with a view read, nothing inspected and no conclusion in front.</summary>
        public static bool Cogged(bool read, bool inspecting, bool concluding) => read && !inspecting && !concluding;

        private void Cogged()
        {
            // A demo never shows the cog.
            var read = !demo && Cogged(presenter != null && presenter.HasView, inspectOpen, Concluding);
            SettingsButton.style.display = read ? DisplayStyle.Flex : DisplayStyle.None;
            ChronicleRoot.EnableInClassList(ChronicleSettingsClass, read);
        }

        /// <summary>The notices: the instrument that owns them and the labels seated, oldest first.</summary>
        public DuelChronicle Chronicle => chronicle;
        public IReadOnlyList<Label> NoticeLabels
        {
            get
            {
                var labels = new List<Label>(notices.Count);
                foreach (var notice in notices)
                    labels.Add(notice.Said);
                return labels;
            }
        }

        public IReadOnlyList<Button> CardItems => cardItems;
        public IReadOnlyList<Button> WordItems => wordItems;
        public Affordance Picked => picked;

        public bool Collapsed => collapsed;

        public Entrance SurfaceEntrance { get; }
        public Entrance PileEntrance { get; }
        public Entrance InspectEntrance { get; }
        public Entrance LogEntrance { get; }

        /// <summary>The opened pile the viewer picks from.</summary>
        public VisualElement Pile { get; }
        public VisualElement PilePanel { get; }
        public Label PileTitle { get; }
        public ScrollView PileCards { get; }
        public VisualElement PileRows { get; }
        public Button PileClose { get; }
        public Button PileConfirm { get; }
        public IReadOnlyList<Button> PileItems => pileItems;
        public CardZone Viewing => viewing;
        public PlayerId? ViewingReserve => viewingReserve;
        public bool ViewerOpen => Looking;

        /// <summary>The zoomed card over the battlefield.</summary>
        public VisualElement InspectOverlay { get; }
        public VisualElement InspectStageRoom { get; }
        public VisualElement InspectDetail { get; }
        public Label InspectedName { get; }
        public Label InspectedPrintedName { get; }
        public VisualElement InspectedCost { get; }
        public Label InspectedCostValue { get; }
        public VisualElement InspectedTypes { get; }
        public VisualElement InspectedStats { get; }
        public VisualElement InspectedAtkBlock { get; }
        public Label InspectedAtk { get; }
        public VisualElement InspectedHpBlock { get; }
        public Label InspectedHp { get; }
        public Label InspectedHpMax { get; }
        public ScrollView InspectSections { get; }
        public Button InspectClose { get; }
        public Label InspectedFooter { get; }
        public CardEntity Inspecting => inspecting;

        internal DuelPresenter Board => presenter;

        /// <summary>A card's bound on the panel — or nothing while there is no camera or panel, or
        /// the card projects smaller than a unit either way.</summary>
        public Rect? Projected(CardEntity card)
        {
            if (card == null || !Projecting(out var whole))
                return null;
            var projected = Seen(card, whole);
            // A card that projects under one unit in either direction counts as not on screen.
            return projected.width >= 1f && projected.height >= 1f ? projected : null;
        }

        /// <summary>The union of a group's zones and their cards on the panel — or nothing while
        /// there is no camera, panel or presenter.</summary>
        public Rect? Projected(CardZoneGroup group)
        {
            if (group == null || presenter == null || !Projecting(out var whole))
                return null;
            // Each zone's outline is taken as one card's size around its centre, so an empty zone
            // still has a bound.
            var half = presenter.CardWidth / 2f;
            var halfHeight = presenter.CardHeight / 2f;
            Rect? round = null;
            foreach (var zone in group.Zones)
            {
                var transform = zone.transform;
                var corners = new[]
                {
                    transform.TransformPoint(new Vector3(-half, -halfHeight, 0f)),
                    transform.TransformPoint(new Vector3(half, -halfHeight, 0f)),
                    transform.TransformPoint(new Vector3(-half, halfHeight, 0f)),
                    transform.TransformPoint(new Vector3(half, halfHeight, 0f)),
                };
                round = Joined(round, Screened(corners, whole));
                foreach (var card in zone.Cards)
                {
                    var reached = Seen(card, whole);
                    // Cards projecting under a unit are left out so they do not stretch the union.
                    if (reached.width >= 1f && reached.height >= 1f)
                        round = Joined(round, reached);
                }
            }
            return round;
        }

        private bool Projecting(out Rect whole)
        {
            // No panel gives an empty rect, which the size test then turns away.
            whole = screenRoot.panel == null ? Rect.zero : screenRoot.panel.visualTree.layout;
            return Eye != null && !float.IsNaN(whole.width) && whole.width > 0f && whole.height > 0f;
        }

        private static Rect Joined(Rect? round, Rect more)
        {
            return round == null
                ? more
                : Rect.MinMaxRect(
                    Mathf.Min(round.Value.xMin, more.xMin), Mathf.Min(round.Value.yMin, more.yMin),
                    Mathf.Max(round.Value.xMax, more.xMax), Mathf.Max(round.Value.yMax, more.yMax));
        }

        /// <summary>Hands a dropped play to the presenter. A drop on an army, trap or Legend zone
        /// remembers that zone as the place to put it.</summary>
        public void Take(PlayAffordance dropped, CardZone into = null)
        {
            if (dropped == null)
                return;
            // Any other zone kind clears a place remembered by an earlier drop.
            placing = into != null && (into.Address.Kind is ZoneKind.Army or ZoneKind.TrapZone or ZoneKind.Legend)
                ? into : null;
            // The offer standing at drop time is kept with the place to go with it.
            placingFrom = presenter == null ? null : presenter.Offer;
            Play(dropped);
        }

        /// <summary>Answers the open question with a card's first answer — toggled where the question
        /// takes several. Returns whether there was one.</summary>
        public bool AnswerWith(CardEntity card)
        {
            if (card == null || presenter == null || presenter.Question == null || card.Answers.Count == 0)
                return false;
            if (presenter.Question.TakesSeveral)
            {
                // The card is remembered per answer so a multi-answer payment knows which card
                // each toggled answer stands for.
                payingWith[card.Answers[0]] = card;
                PickToFlip(card.Answers[0]);
            }
            else
                Play(card.Answers[0]);
            return true;
        }

        /// <summary>Answers the open question with a duelist's first answer.</summary>
        public bool AnswerWith(DuelSide side)
        {
            if (side == null || presenter == null || presenter.Question == null || side.Answers.Count == 0)
                return false;
            Play(side.Answers[0]);
            return true;
        }

        /// <summary>Answers the open question with a zone's first answer.</summary>
        public bool AnswerWith(CardZone slot)
        {
            if (slot == null || presenter == null || presenter.Question == null || slot.Answers.Count == 0)
                return false;
            Play(slot.Answers[0]);
            return true;
        }

        /// <summary>The duelist whose block lies under a panel point — the opponent's or the
        /// viewer's; nothing where no view is held or the point is on neither.</summary>
        public DuelSide DuelistAt(Vector2 panelPoint)
        {
            if (presenter == null || !presenter.HasView)
                return null;
            if (FarBlock.worldBound.Contains(panelPoint))
                return presenter.Side(presenter.Opponent);
            if (NearBlock.worldBound.Contains(panelPoint))
                return presenter.Side(presenter.Viewer);
            return null;
        }

        private AnswerAffordance Placing(QuestionOffer asking)
        {
            if (placing == null || asking == null)
                return null;
            var asks = asking.Question.Asks;
            var kind = placing.Address.Kind;
            // An equipment question is answered by a card in the dropped zone, not by the zone
            // itself.
            if (asks is Asking.EquipmentWearer)
            {
                // The first card in the zone with an answer is the target.
                foreach (var card in placing.Cards)
                    if (card.Answers.Count > 0)
                        return card.Answers[0];
                return null;
            }
            // Army and trap slot questions are answered by the zone of their own kind.
            if (!(asks is Asking.ArmySlot && kind == ZoneKind.Army) && !(asks is Asking.TrapZone && kind == ZoneKind.TrapZone))
                return null;
            var proposals = placing.Answers;
            return proposals.Count == 0 ? null : proposals[0];
        }
    }
}
