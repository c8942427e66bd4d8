using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Badlands.Client.Session;
using Badlands.Client.Wire;
using UnityEngine;
using UnityEngine.UIElements;

namespace Badlands.Unity.Presentation
{
    /// <summary>
    /// Before the first turn: the coin toss. The caller calls Heads or Tails, and the winner of the
    /// toss chooses whether to go first or second. The overlay reads rather than rules:
    /// <see cref="CoinToss.Opening"/> tells whether the toss has been decided, everything animates
    /// from the clock passed to <see cref="Tick"/>, and the call goes back through
    /// <see cref="DuelPresenter.CallCoin"/>. If the caller lets the clock run out, Heads is called
    /// for them.
    /// </summary>
    public sealed class CoinTossOverlay
    {
        public const string TossName = "toss";
        public const string NearName = "toss-near";
        public const string FarName = "toss-far";
        public const string TitleName = "toss-title";
        public const string LineName = "toss-line";
        public const string TimerName = "toss-timer";
        public const string SecondsName = "toss-seconds";
        public const string ShadowName = "toss-shadow";
        public const string CoinName = "toss-coin";
        public const string EdgeName = "toss-edge";
        public const string FaceName = "toss-face";
        public const string LandedName = "toss-landed";
        public const string SparksName = "toss-sparks";
        public const string CallsName = "toss-calls";
        public const string OrdersName = "toss-orders";
        public const string HeadsName = "toss-heads";
        public const string TailsName = "toss-tails";
        public const string FirstName = "toss-first";
        public const string SecondName = "toss-second";

        /// <summary>Inside a side; it voices its chair, so the side reads the same either way round.</summary>
        public const string SideFaceName = "face";
        public const string SideNameName = "name";
        public const string SideRoleName = "role";

        public const string LitClass = "duel-toss__side--lit";
        public const string LeavingClass = "duel-toss--leaving";
        public const string LandedShownClass = "duel-toss__landed--shown";
        public const string ChoicesShownClass = "duel-toss__choices--shown";
        public const string TimerHurryClass = "duel-toss__timer--hurry";
        public const string SecondsHurryClass = "duel-toss__seconds--hurry";
        public const string PartClass = "duel-toss__part";

        /// <summary>The two coin faces.</summary>
        public const string HeadsResource = "Coin/heads";
        public const string TailsResource = "Coin/tails";

        /// <summary>What is left on the clock when it starts to hurry.</summary>
        public const double HurrySeconds = 3;

        /// <summary>How long after the coin has landed the order buttons appear.</summary>
        public const double ChoiceAfterSeconds = 0.7;

        /// <summary>How long the decision stays on screen before the overlay starts to leave.</summary>
        public const double DecidedSeconds = 1.8;

        /// <summary>How long it takes to close away once the toss is done.</summary>
        public const double LeavingSeconds = 0.6;

        private readonly Func<PlayerId, string> named;
        private readonly Action<VisualElement, PlayerId> dressed;
        private readonly Texture2D heads;
        private readonly Texture2D tails;

        private DuelPresenter presenter;
        private CoinToss toss;
        private PlayerId viewer;

        private CoinFace? call;
        private bool calledLongAgo;
        private PlayerId? first;

        private bool raised;
        private bool ordered;
        private bool sparked;

        private double now;
        private double calledAt = double.NaN;
        private double deadline = double.NaN;
        private double decidedAt = double.NaN;

        /// <summary>
        /// Before anything is read, the coin rests at the start of its flight with the thrown face
        /// up.
        /// </summary>
        private CoinFlight flight = CoinFlight.At(0, true);
        private bool resting = true;
        /// <summary>
        /// Starts at int.MaxValue so that any first shown second counts as a drop.
        /// </summary>
        private int ticked = int.MaxValue;

        /// <summary>The choice the player settles on, once each.</summary>
        public event Action<OfferedAction> Ordered;

        public CoinTossOverlay(VisualElement root, Func<PlayerId, string> names, Action<VisualElement, PlayerId> dress)
        {
            named = names ?? throw new ArgumentNullException(nameof(names));
            dressed = dress ?? throw new ArgumentNullException(nameof(dress));

            // A missing element throws here. The overlay never runs with a part of its document
            // absent.
            Root = Found<VisualElement>(root, TossName);
            Near = Found<VisualElement>(Root, NearName);
            Far = Found<VisualElement>(Root, FarName);
            Title = Found<Label>(Root, TitleName);
            Line = Found<VisualElement>(Root, LineName);
            Timer = Found<VisualElement>(Root, TimerName);
            Seconds = Found<Label>(Root, SecondsName);
            Shadow = Found<VisualElement>(Root, ShadowName);
            Coin = Found<VisualElement>(Root, CoinName);
            Edge = Found<VisualElement>(Root, EdgeName);
            Face = Found<VisualElement>(Root, FaceName);
            Landed = Found<Label>(Root, LandedName);
            Calls = Found<VisualElement>(Root, CallsName);
            Orders = Found<VisualElement>(Root, OrdersName);
            Heads = Found<Button>(Root, HeadsName);
            Tails = Found<Button>(Root, TailsName);
            First = Found<Button>(Root, FirstName);
            Second = Found<Button>(Root, SecondName);
            Sparks = new OutcomeSparks(Found<VisualElement>(Root, SparksName), Coin, Orders);

            heads = Resources.Load<Texture2D>(HeadsResource);
            tails = Resources.Load<Texture2D>(TailsResource);

            Title.text = Narration.Say(Phrase.TossTitle);
            Label(Heads, Upper(Narration.Word(CoinFace.Heads)));
            Label(Tails, Upper(Narration.Word(CoinFace.Tails)));
            Label(First, Upper(Narration.Say(Phrase.ActionGoFirst)));
            Label(Second, Upper(Narration.Say(Phrase.ActionGoSecond)));

            Heads.clicked += () => Call(CoinFace.Heads);
            Tails.clicked += () => Call(CoinFace.Tails);
            First.clicked += () => Order(true);
            Second.clicked += () => Order(false);

            Timer.generateVisualContent += Countdown;
            Edge.generateVisualContent += Rim;
            // The overlay starts hidden until a read raises it.
            Hide();
        }

        public VisualElement Root { get; }
        public VisualElement Near { get; }
        public VisualElement Far { get; }
        public Label Title { get; }
        public VisualElement Line { get; }
        public VisualElement Timer { get; }
        public Label Seconds { get; }
        public VisualElement Shadow { get; }
        public VisualElement Coin { get; }
        public VisualElement Edge { get; }
        public VisualElement Face { get; }
        public Label Landed { get; }
        public VisualElement Calls { get; }
        public VisualElement Orders { get; }
        public Button Heads { get; }
        public Button Tails { get; }
        public Button First { get; }
        public Button Second { get; }
        public OutcomeSparks Sparks { get; }

        public TossStage Stage { get; private set; }

        /// <summary>Whether it is on screen at all, whatever it is waiting on.</summary>
        public bool Up
        {
            get { return Stage != TossStage.Hidden; }
        }

        /// <summary>The face the coin is showing.</summary>
        public CoinFace Showing { get; private set; }

        /// <summary>Where the coin is in its flight.</summary>
        public CoinFlight Flight
        {
            get { return flight; }
        }

        /// <summary>
        /// Reads the board: the toss, whose chair it is, and which side has been decided. Raised once
        /// the duel is showing a toss and no replay has taken the board.
        /// </summary>
        public void Read(DuelPresenter board)
        {
            presenter = board;
            CoinToss toss = board == null || !board.HasView ? null : board.Toss;
            if (toss == null || board.Replaying)
            {
                Forget();
                return;
            }

            PlayerId? first;
            if (!CoinToss.Opening(board.History, out first))
            {
                Forget();
                return;
            }

            // A toss already decided when the board is read is in the past: there is nothing here
            // that belongs on this table and no coin left to call.
            if (!raised && first != null)
            {
                Forget();
                return;
            }

            // Once raised and hidden again, it stays hidden.
            if (raised && Stage == TossStage.Hidden)
            {
                return;
            }

            this.toss = toss;
            viewer = board.Viewer;

            if (!raised)
            {
                raised = true;
                Stage = TossStage.Calling;
                Root.style.display = DisplayStyle.Flex;
                Root.RemoveFromClassList(LeavingClass);
            }

            if (toss.SecondsToCall != null)
            {
                deadline = board.TossedAt + toss.SecondsToCall.Value;
            }

            if (call == null && toss.Call != null)
            {
                // The call is in: the flip is timed from the next tick. A call made long before the
                // board was read is caught up rather than flipped from the start.
                call = toss.Call;
                calledAt = double.NaN;
                // A call more than 3.5 s old when read is treated as already landed. It is not
                // replayed from the start of the flight.
                calledLongAgo = toss.SecondsSinceCall != null && toss.SecondsSinceCall.Value > 3.5;
            }

            if (first != null && this.first == null)
            {
                this.first = first;
                decidedAt = double.NaN;
            }

            Sides();
            Draw();
        }

        /// <summary>Advances the presentation's clock.</summary>
        public void Tick(double at)
        {
            now = at;
            if (!Up)
            {
                return;
            }

            if (call != null && double.IsNaN(calledAt))
            {
                // A call that is already old is caught up to where it should be now rather than
                // spun from nothing.
                calledAt = calledLongAgo ? at - 2.5 - ChoiceAfterSeconds : at;
                if (!calledLongAgo)
                {
                    // The coin going up into the air.
                    Sounds.Play(SoundCue.CoinFlip);
                }
            }

            if (call == null && toss != null && toss.Caller == viewer && !presenter.Watching
                && !double.IsNaN(deadline) && at >= deadline)
            {
                Call(CoinFace.Heads);
                // Call leaves calledAt as NaN. Setting it here times the flip from this tick, so
                // the catch-up block above never runs for a timed-out call.
                calledAt = at;
            }

            // Once the coin has landed, the winner chooses.
            bool choice = call != null && (at - calledAt) >= 2.5;
            // A toss decided while no call is known still gets a decision time, so the overlay can
            // close even when the coin was never flipped on screen.
            if (first != null && double.IsNaN(decidedAt) && (choice || call == null))
            {
                decidedAt = at;
            }
            // 2.4 s is DecidedSeconds (1.8) plus LeavingSeconds (0.6). The leaving class goes on
            // at 1.8 s, and the overlay hides once the 0.6 s exit has had time to run.
            if (!double.IsNaN(decidedAt) && at - decidedAt >= DecidedSeconds + LeavingSeconds)
            {
                Forget();
                // Forget leaves raised set while the board has a view, so later reads return
                // early. The toss stays hidden instead of being raised again.
                Stage = TossStage.Hidden;
                return;
            }

            Stage = !double.IsNaN(decidedAt) ? TossStage.Decided
                : choice ? TossStage.Choosing
                : call != null ? TossStage.Flipping
                : TossStage.Calling;

            if (choice && !sparked)
            {
                sparked = true;
                Sparks.Start(true, false);
            }

            Sparks.Age(at);

            Sides();
            Draw();
        }

        /// <summary>Answering Heads or Tails. The caller may call nothing twice; there is nothing else to press.</summary>
        public void Call(CoinFace face)
        {
            // Only the caller, when not watching, can call, and only once per toss. A second
            // press, or a timeout after a press, does nothing.
            if (call != null || toss == null || presenter == null || toss.Caller != viewer || presenter.Watching)
            {
                return;
            }

            // The player's Heads or Tails, the instant the press registers; the flip itself is
            // voiced in Tick.
            call = face;
            calledAt = double.NaN;
            Sounds.Play(SoundCue.ConfirmOk);
            presenter.CallCoin(face);
            Draw();
        }

        /// <summary>Choosing to go first or second, whose offer it plainly is. Nothing pressable if
        /// the duel did not offer one of those two actions.</summary>
        public void Order(bool goFirst)
        {
            OfferedAction action = Offered(goFirst);
            // Only one order is ever sent, and only while choosing and while the duel offers the
            // matching action.
            if (ordered || action == null || Stage != TossStage.Choosing)
            {
                return;
            }

            ordered = true;
            Sounds.Play(SoundCue.ConfirmOk);
            // The handler is copied to a local before the null check, so it cannot change between
            // the check and the call.
            Action<OfferedAction> taken = Ordered;
            if (taken != null)
            {
                taken(action);
            }
            Draw();
        }

        private OfferedAction Offered(bool goFirst)
        {
            ActionOffer offer = presenter == null ? null : presenter.Offer;
            if (offer == null)
            {
                return null;
            }

            for (int i = 0; i < offer.Actions.Count; i++)
            {
                DuelAction.ChooseTurnOrder choices = offer.Actions[i].Action as DuelAction.ChooseTurnOrder;
                if (choices != null && choices.GoFirst == goFirst)
                {
                    return offer.Actions[i];
                }
            }
            return null;
        }

        private void Forget()
        {
            bool up = Up;
            toss = null;
            call = null;
            calledAt = double.NaN;
            calledLongAgo = false;
            deadline = double.NaN;
            first = null;
            decidedAt = double.NaN;
            ordered = false;
            sparked = false;
            // Hide runs when the root is still displayed even if Stage already says Hidden. This
            // keeps the display style and Stage in step.
            if (up || Root.resolvedStyle.display != DisplayStyle.None)
            {
                Hide();
            }
            // Without a board the toss may be raised once more.
            if (presenter == null || !presenter.HasView)
            {
                raised = false;
            }
        }

        private void Hide()
        {
            Stage = TossStage.Hidden;
            Root.style.display = DisplayStyle.None;
            Root.RemoveFromClassList(LeavingClass);
            Sparks.Stop();
        }

        private void Sides()
        {
            if (toss == null)
            {
                return;
            }

            PlayerId nearChair = viewer;
            // The far chair is whichever of the two players is not the viewer. This places the
            // viewer on the near side whoever they are.
            PlayerId farChair = viewer == PlayerId.One ? PlayerId.Two : PlayerId.One;
            Side(Near, nearChair);
            Side(Far, farChair);
        }

        private void Side(VisualElement side, PlayerId chair)
        {
            dressed(side, chair);
            Found<Label>(side, SideNameName).text = named(chair);

            string role = string.Empty;
            bool shown;
            switch (Stage)
            {
                case TossStage.Calling:
                case TossStage.Flipping:
                {
                    shown = chair == toss.Caller;
                    role = shown ? Narration.Say(Phrase.TossRoleCaller) : string.Empty;
                    break;
                }
                case TossStage.Choosing:
                {
                    shown = chair == toss.Chooser;
                    role = shown ? Narration.Say(Phrase.TossRoleChooser) : string.Empty;
                    break;
                }
                case TossStage.Decided:
                {
                    shown = true;
                    role = Narration.Say(first == chair ? Phrase.TossRoleFirst : Phrase.TossRoleSecond);
                    break;
                }
                default:
                {
                    shown = false;
                    break;
                }
            }
            // The dressed class and this one are independent; toggle just the part the toss owns.
            side.EnableInClassList(LitClass, shown);
            Found<Label>(side, SideRoleName).text = role;
        }

        private void Draw()
        {
            if (toss == null || !Up)
            {
                return;
            }

            bool calling = Stage == TossStage.Calling;
            bool mine = toss.Caller == viewer && presenter != null && !presenter.Watching;
            bool ordering = Stage == TossStage.Choosing;
            bool theirs = toss.Chooser == viewer && presenter != null && !presenter.Watching;
            // Seconds since the coin landed. It is negative infinity until there is a timed call,
            // so every callAge threshold below reads as not yet reached.
            double callAge = call != null && !double.IsNaN(calledAt) ? now - calledAt - 2.5 : double.NegativeInfinity;

            switch (Stage)
            {
                case TossStage.Calling:
                {
                    if (mine)
                    {
                        DuelScreen.Spell(Line, Narration.Say(Phrase.TossHeadsOrTails), null, PartClass);
                    }
                    else
                    {
                        string who = named(toss.Caller);
                        DuelScreen.Spell(Line, Narration.Say(Phrase.TossChoosing, SideNameName, who), who, PartClass);
                    }
                    break;
                }
                case TossStage.Flipping:
                {
                    string who = named(toss.Caller);
                    DuelScreen.Spell(Line, Narration.Say(Phrase.TossCalled, SideNameName, who, SideFaceName, Upper(Narration.Word(call.Value))), who, PartClass);
                    break;
                }
                case TossStage.Choosing:
                {
                    string who = named(toss.Chooser);
                    // For the first 1.3 s after landing, the line announces the winner. Only after
                    // that does it ask for, or report, the choice.
                    if (callAge < 1.3)
                    {
                        DuelScreen.Spell(Line, Narration.Say(Phrase.TossWins, SideNameName, who), who, PartClass);
                    }
                    else if (theirs)
                    {
                        DuelScreen.Spell(Line, Narration.Say(Phrase.TossChoose), null, PartClass);
                    }
                    else
                    {
                        DuelScreen.Spell(Line, Narration.Say(Phrase.TossChoosing, SideNameName, who), who, PartClass);
                    }
                    break;
                }
                case TossStage.Decided:
                {
                    string who = named(first.Value);
                    DuelScreen.Spell(Line, Narration.Say(Phrase.TossGoesFirst, SideNameName, who), who, PartClass);
                    break;
                }
            }

            // Ten seconds until the deadline is known, then the time left to it, shown as whole
            // seconds.
            double left = double.IsNaN(deadline) ? CoinToss.CallSeconds : Math.Max(0, deadline - now);
            int shown = (int)Math.Ceiling(left);
            bool hurry = calling && left <= HurrySeconds;

            Timer.style.display = calling ? DisplayStyle.Flex : DisplayStyle.None;
            Seconds.style.display = calling ? DisplayStyle.Flex : DisplayStyle.None;
            Seconds.text = shown.ToString(CultureInfo.InvariantCulture);
            Timer.EnableInClassList(TimerHurryClass, hurry);
            Seconds.EnableInClassList(SecondsHurryClass, hurry);

            // 1 full .. 0 empty; Countdown reads it.
            Timer.userData = left / CoinToss.CallSeconds;
            Timer.MarkDirtyRepaint();

            // The tick sounds once each time the whole-second figure drops within the hurry
            // window, and only for the player who is calling. For example, it sounds at 3, 2 and 1
            // but not at 0.
            if (calling && mine && shown > 0 && shown <= HurrySeconds && shown < ticked)
            {
                Sounds.Play(SoundCue.RopeTick);
            }
            // Resetting to int.MaxValue outside Calling means the first hurry second of a later
            // call still ticks.
            ticked = calling ? shown : int.MaxValue;

            Calls.style.display = calling ? DisplayStyle.Flex : DisplayStyle.None;
            Orders.style.display = calling ? DisplayStyle.None : DisplayStyle.Flex;
            Shown(Calls, Heads, Tails, calling && mine);
            // Only the go-first offer is checked. Both buttons are shown or hidden together.
            bool order = ordering && theirs && !ordered && callAge >= ChoiceAfterSeconds && Offered(true) != null;
            Shown(Orders, First, Second, order);

            bool landed = Stage == TossStage.Choosing || Stage == TossStage.Decided;
            Landed.text = landed ? Upper(Narration.Word(LandedFace())) : string.Empty;
            Landed.EnableInClassList(LandedShownClass, landed);

            Root.EnableInClassList(LeavingClass, !double.IsNaN(decidedAt) && now - decidedAt >= DecidedSeconds);

            Fly();
        }

        /// <summary>The flip, once the call has been made; until then the coin rests on the table.</summary>
        private void Fly()
        {
            // Without a call this is default(CoinFace). The resting coin shows that value until a
            // call is made.
            CoinFace arriving = call.GetValueOrDefault();
            CoinFace came = call != null ? LandedFace() : CoinFace.Heads;
            bool flipping = call != null && !double.IsNaN(calledAt);

            if (flipping)
            {
                // The second argument tells the flight whether it ends on the thrown face. When
                // the landed face differs from the call, the flight ends showing the other face.
                flight = CoinFlight.At(now - calledAt, arriving == came);
                resting = false;
                // Showing follows the flight: the called face while ShowingThrown holds, otherwise
                // the opposite face.
                Showing = flight.ShowingThrown ? arriving : CoinToss.Other(arriving);
            }
            else
            {
                // Nothing has been flipped yet: just standing on the call's face.
                flight = CoinFlight.At(0, true);
                resting = true;
                Showing = arriving;
            }

            float wobble = 0;
            float skew = 0;
            // The tilt keeps running after landing so the coin never sits perfectly still. The bob
            // stops so it does not lift off the table it landed on.
            if (resting || flight.Landed)
            {
                // At rest it bobs gently and tilts a little so it does not look frozen; once it has
                // landed only the tilt stays.
                wobble = resting ? 6 * Mathf.Sin((float)(now * 2 * Math.PI / 2.6)) : 0;
                skew = 0.05f * Mathf.Sin((float)(now * 2 * Math.PI / 3.4));
            }

            float lift = flight.Lift + wobble;
            Coin.style.translate = new Translate(0, -lift);
            Coin.style.scale = new Scale(new Vector2(flight.Scale, flight.Scale));
            Coin.style.rotate = new Rotate(Angle.Radians(flight.Rock + skew));
            // What shows turns with it: the same picture all the way over and back is no coin at all.
            Face.style.scale = new Scale(new Vector2(1, Mathf.Max(flight.Facing, 0.02f)));
            Texture2D art = Showing == CoinFace.Heads ? heads : tails;
            // A missing texture clears the background instead of assigning null to a
            // StyleBackground.
            Face.style.backgroundImage = art == null ? (StyleBackground)StyleKeyword.Null : new StyleBackground(art);
            // The rim shows the thickness of the coin turning; edge-on it is gone.
            Edge.MarkDirtyRepaint();

            // The higher the coin rises, the smaller and fainter its shadow.
            float rising = Mathf.Clamp01(lift / 200);
            Shadow.style.scale = new Scale(new Vector2(1 - 0.45f * rising, 1 - 0.45f * rising));
            Shadow.style.opacity = 1 - 0.7f * rising;
        }

        private CoinFace LandedFace()
        {
            return CoinToss.Landed(toss.Caller, toss.Chooser, call.GetValueOrDefault());
        }

        /// <summary>The time left to call, drawn as an arc.</summary>
        private void Countdown(MeshGenerationContext context)
        {
            // Before Draw has stored a fraction, the arc draws full.
            float left = Timer.userData is double value ? (float)value : 1f;
            left = Mathf.Clamp01(left);
            Rect rect = Timer.contentRect;
            // An empty clock or an element not yet laid out draws nothing.
            if (left <= 0 || rect.width <= 0)
            {
                return;
            }

            Painter2D paint = context.painter2D;
            paint.strokeColor = Timer.resolvedStyle.color;
            paint.lineWidth = 6;
            paint.lineCap = LineCap.Round;
            paint.BeginPath();
            // Starts at the top and goes the way the hand does.
            paint.Arc(rect.center, rect.width * 0.5f - 1.5f, Angle.Degrees(-90), Angle.Degrees(-90 + 360 * left));
            paint.Stroke();
        }

        /// <summary>The rim's thickness, in pixels at the coin's full size.</summary>
        private const float Thickness = 16;

        /// <summary>The coin's rim: a band as thick as the coin shows while it turns, none once it
        /// is face-on.</summary>
        private void Rim(MeshGenerationContext context)
        {
            Rect r = Edge.contentRect;
            float facing = flight.Facing;
            // The sign of turned says which way the coin leans, and it decides which outline is
            // shifted. Under half a pixel of rim is not worth drawing.
            float turned = Thickness * Mathf.Sin(flight.Turn);
            if (r.width <= 0 || Mathf.Abs(turned) < 0.5f)
            {
                return;
            }

            Vector2 center = r.center;
            float width = r.width * 0.5f;
            float height = r.height * 0.5f * facing;
            // One outline stays at the centre and the other moves by turned. The band is always
            // drawn between an unmoved half and a moved half.
            float near = turned > 0 ? 0 : turned;
            float far = turned > 0 ? turned : 0;

            Color enamel = Edge.resolvedStyle.color;
            Painter2D draw = context.painter2D;
            draw.fillColor = enamel;

            // The band between the coin's two outlines, filled in the rim's colour.
            draw.BeginPath();
            // The first pass traces the lower half-ellipse, shifted by far. The second traces the
            // upper half, shifted by near. Closing the path gives one filled band.
            for (int i = 0; i <= 48; i++)
            {
                float angle = Mathf.PI * i / 48;
                draw.LineTo(center + new Vector2(width * Mathf.Cos(angle), height * Mathf.Sin(angle) + far));
            }
            for (int i = 0; i <= 48; i++)
            {
                float angle = Mathf.PI + Mathf.PI * i / 48;
                draw.LineTo(center + new Vector2(width * Mathf.Cos(angle), height * Mathf.Sin(angle) + near));
            }
            draw.ClosePath();
            draw.Fill(FillRule.NonZero);

            // Darker lines across the band give the rim its thickness.
            float drop = turned > 0 ? 1 : -1;
            draw.strokeColor = new Color(enamel.r * 0.55f, enamel.g * 0.55f, enamel.b * 0.55f, 0.8f);
            draw.lineWidth = 1.2f;
            // The loop starts at 1 and stops before 40 so no line falls on the rim's two ends,
            // where the band has no height.
            for (int i = 1; i < 40; i++)
            {
                float angle = Mathf.PI * i / 40;
                float x = width * Mathf.Cos(angle);
                float y = drop * height * Mathf.Sin(angle);
                draw.BeginPath();
                draw.MoveTo(center + new Vector2(x, y));
                draw.LineTo(center + new Vector2(x, y + turned));
                draw.Stroke();
            }
        }

        private static void Shown(VisualElement row, Button one, Button two, bool shown)
        {
            row.EnableInClassList(ChoicesShownClass, shown);
            one.SetEnabled(shown);
            two.SetEnabled(shown);
        }

        private static void Label(Button button, string words)
        {
            // A button without a btn__label child keeps its own text.
            Label label = button.Q<Label>(className: "btn__label");
            if (label != null)
            {
                label.text = words;
            }
        }

        private static string Upper(string word)
        {
            return word == null ? string.Empty : word.ToUpperInvariant();
        }

        private static TElement Found<TElement>(VisualElement root, string called) where TElement : VisualElement
        {
            TElement element = root.Q<TElement>(called);
            if (element == null)
            {
                throw new InvalidOperationException("the duel's document holds no " + typeof(TElement).Name + " named " + called);
            }
            return element;
        }
    }
}
