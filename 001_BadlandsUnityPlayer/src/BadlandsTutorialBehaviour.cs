/*
 * Runs a scripted tutorial duel in process and walks the player through it one callout at a time.
 * Play resets all per-run state, writes seat names and badges, and wires the leave and callout
 * buttons. It then opens an in-process session from the tutorial's opening on the base card set
 * and hands a hosted seat to a duel behaviour. That behaviour's choices factory stores a
 * TutorialChoices here, and Advance does nothing until it has run. Each frame Advance reads the
 * current moment, narrows the board to the offered actions or answers, and resolves the callout's
 * target. Divergence or an early result stops the run, while finishing leads back to the menus
 * scene.
 */
using System;
using System.Collections.Generic;
using Badlands.Client.InProcess;
using Badlands.Client.Session;
using Badlands.Client.Wire;
using Badlands.Unity.Presentation;
using UnityEngine;
using UnityEngine.UIElements;
namespace Badlands.Unity.Player
{
	[AddComponentMenu("Badlands/Tutorial")]
	public sealed class BadlandsTutorialBehaviour : MonoBehaviour
	{
		DuelPresenter presenter;
		DuelUi surface;
		HeldTutorial held;
		BadlandsDuelBehaviour seat;
		TutorialChoices choices;
		DuelScreen drawn;
		ShownCallout drew;
		TutorialMoment read;
		/// <summary>
		/// The presenter's Drawings count when the callout was last resolved; when it changes, the
		/// board was redrawn and card, zone and element targets must be looked up again.
		/// </summary>
		int resolvedAt;
		SeatedPlay connection;
		IDuelSession session;
		public int PollMilliseconds { get; set; } = 250;
		public TimeSpan Pace { get; set; } = TutorialChoices.FramePace;
		public Action<string> LoadScene { get; set; } = delegate (string scene) { SceneCrossing.Route.Return(scene); };
		public Func<IReadOnlyList<string>> Series { get; set; } = TutorialSeries.Ids;
		public DuelScreen Display { get; set; }
		public HeldTutorial Playing { get { return held; } }
		public TutorialChoices Choices { get { return choices; } }
		public BadlandsDuelBehaviour Seat { get { return seat; } }
		public bool Finished { get; private set; }
		public bool Landed { get; private set; }
		public bool Left { get; private set; }
		public Exception Stopped { get; private set; }
		public ShownCallout Callout { get; private set; }
		public void Play(DuelPresenter board, ChairNames names, DuelUi ui, HeldTutorial playing)
		{
			if (board == null) throw new ArgumentNullException("board");
			if (playing == null) throw new ArgumentNullException("playing");
			// Unsubscribes from the previous surface and screen first, so a second Play does not
			// leave old handlers firing twice.
			Unwire();
			presenter = board;
			surface = ui;
			held = playing;
			choices = null;
			read = null;
			Callout = null;
			drew = null;
			Finished = false;
			Landed = false;
			Left = false;
			Stopped = null;
			Tutorial tutorial = playing.Tutorial;
			PlayerId seat = tutorial.Person;
			PlayerId foe = seat == PlayerId.One ? PlayerId.Two : PlayerId.One;
			if (names != null)
			{
				if (playing.Name != null) names.Write(seat, playing.Name);
				names.Write(foe, tutorial.Opponent.Name.In(Language()));
			}
			SeatBadge mine = Badge(playing.Avatar);
			SeatBadge theirs = Badge(tutorial.Opponent.Avatar);
			// SetBadges takes seat One's badge first, so the two badges swap when the person sits
			// in seat Two.
			board.SetBadges(seat == PlayerId.One ? mine : theirs, seat == PlayerId.One ? theirs : mine);
			DuelStakes.Clear();
			// Clears any narrowing left from an earlier duel, so the whole board is open until a
			// moment restricts it.
			board.Narrow(null, null, null);
			if (surface != null)
			{
				surface.ShowsATutorial();
				surface.Leaving += Leave;
			}
			// An assigned Display takes precedence over the surface's own screen.
			drawn = Display ?? (surface == null ? null : surface.Screen);
			if (drawn != null)
			{
				drawn.Callout.Quiet();
				drawn.Callout.NextPressed += Next;
				drawn.Callout.ContinuePressed += Continue;
				drawn.Callout.NextTutorialPressed += NextTutorial;
			}
			string baseSet = StagedBaseSet.CardSet(BaseSetOpening.Document());
			string opening = tutorial.Opening(baseSet);
			// Disposes any connection and session from an earlier Play before a new one is opened.
			Close();
			try { session = InProcessDuelSession.Open(opening); }
			catch (BadlandsBoundaryException error) { OutOfDate(error); return; }
			try { connection = SeatedPlay.Host(session, StagedBaseSet.Describe(opening).Catalogue, seat, TimeSpan.FromMilliseconds(Mathf.Max(1, PollMilliseconds))); }
			catch (Exception) { session.Dispose(); throw; }
			this.seat = DuelHandoff.Seat(board);
			// Assigning choices inside the factory is what arms Advance.
			this.seat.Adopt(board, names, ui, connection, (HandedChoices handed) => { return choices = new TutorialChoices(tutorial, handed, Pace); });
			Advance();
		}
		void Update() { Advance(); }
		public void Advance()
		{
			if (choices == null || Finished || Left) return;
			if (choices.Finished) { Finish(); return; }
			// Only the first cause is kept; once Stopped is set, neither check runs again.
			if (Stopped == null)
			{
				if (choices.Diverged != null) OutOfDate(choices.Diverged);
				else if (seat != null && seat.Showing != null && !(seat.Showing.Result is GameResult.Ongoing)) OutOfDate(new InvalidOperationException("the duel was decided (" + seat.Showing.Result + ") before step " + choices.Next));
			}
			if (Stopped != null) return;
			TutorialMoment moment = choices.Current();
			// Moments are compared by reference: a new moment re-narrows the board, while the same
			// moment after a redraw only re-resolves its callout targets.
			if (moment != read)
			{
				read = moment;
				if (moment != null && moment.PersonMoves) presenter.Narrow(moment.Actions, moment.Answers, Placing(moment));
				else presenter.Narrow(null, null, null);
				Callout = Shown(moment);
			}
			else if (Callout != null && presenter.Drawings != resolvedAt)
			{
				Callout = Shown(moment);
			}
			Draw();
		}
		/// <summary>
		/// Looks past the current step over following steps without an Action, keeping the last of
		/// them. If that step belongs to the same seat and has exactly one Counted answer, its
		/// value is returned. For example, with step 4 current, steps 5 and 6 actionless and step 7
		/// acting, table is 6; a lone Counted 3 there yields 3.
		/// </summary>
		int? Placing(TutorialMoment now)
		{
			if (now.Actions == null) return null;
			IReadOnlyList<TutorialStep> steps = held.Tutorial.Steps;
			int table = -1;
			for (int i = now.Step + 1; i < steps.Count && steps[i].Action == null; i++) table = i;
			if (table < 0 || steps[table].Seat != now.Seat || steps[table].Answer == null || steps[table].Answer.Count != 1) return null;
			OfferedOption.Counted counted = steps[table].Answer[0] as OfferedOption.Counted;
			return counted == null ? (int?)null : counted.Value;
		}
		void Draw()
		{
			// Redraws only when the callout object changes, and quiets the screen when there is
			// none.
			if (drawn == null || Callout == drew) return;
			drew = Callout;
			if (Callout == null) { drawn.Callout.Quiet(); return; }
			drawn.Callout.Say(Callout.Text, Callout.Touch, Callout.Waits, Callout.Card, Callout.Group, Callout.Element);
		}
		void Next()
		{
			ShownCallout shown = Callout;
			// Advancing at once shows the next callout without waiting for the next Update.
			if (shown != null && Acknowledge(shown)) Advance();
		}
		public bool Acknowledge(ShownCallout shown)
		{
			if (shown == null) throw new ArgumentNullException("shown");
			return choices != null && choices.Acknowledge(shown.Moment);
		}
		public void Leave()
		{
			// Ignored after finishing, so a finished run leaves only through Continue or
			// NextTutorial.
			if (Finished || Left) return;
			Left = true;
			TutorialReturn.ToDashboard();
			DuelReturn.To(DuelDestination.Dashboard);
			LoadScene("Menus");
		}
		void OnDestroy() { Unwire(); DuelStakes.Clear(); Close(); }
		/// <summary>
		/// The hosted seat leaves the staged duel to this component, so the seat is stopped first and
		/// the duel closed after it.
		/// </summary>
		void Close()
		{
			if (connection != null) connection.Dispose();
			if (session != null) session.Dispose();
			connection = null;
			session = null;
		}
		void Finish()
		{
			Finished = true;
			Callout = null;
			Draw();
			presenter.Narrow(null, null, null);
			// Without a screen there are no completion buttons, so it goes straight back to the
			// menus.
			if (drawn == null) { Continue(); return; }
			drawn.StayWatching();
			drawn.Callout.Complete(Following() != null);
		}
		string Following()
		{
			return TutorialSeries.After(held.Id, Series == null ? null : Series());
		}
		void Continue()
		{
			// Landed makes repeated presses load the menus only once.
			if (!Finished || Landed) return;
			Landed = true;
			TutorialReturn.Finished(held.Id);
			TutorialReturn.ToDashboard();
			DuelReturn.To(DuelDestination.Dashboard);
			LoadScene("Menus");
		}
		void NextTutorial()
		{
			if (!Finished || Landed || Following() == null) return;
			Landed = true;
			TutorialReturn.Finished(held.Id);
			TutorialReturn.ToTheTutorialAfter(held.Id);
			DuelReturn.To(DuelDestination.Dashboard);
			LoadScene("Menus");
		}
		void OutOfDate(Exception why)
		{
			Stopped = why;
			Callout = null;
			Draw();
			// A divergence is expected and only shown to the player; any other cause is also
			// logged.
			if (!(why is TutorialDivergedException)) Debug.LogException(why, this);
			if (presenter != null) presenter.Narrow(null, null, null);
			DuelScreen screen = surface == null ? null : surface.Screen;
			if (screen != null) screen.Halt(Narration.Say(Phrase.LineTutorialOutOfDate));
		}
		void Unwire()
		{
			if (surface != null) surface.Leaving -= Leave;
			if (drawn != null)
			{
				drawn.Callout.NextPressed -= Next;
				drawn.Callout.ContinuePressed -= Continue;
				drawn.Callout.NextTutorialPressed -= NextTutorial;
				drawn = null;
			}
		}
		ShownCallout Shown(TutorialMoment moment)
		{
			// Records the draw count before resolving, so Advance re-resolves only after a later
			// redraw.
			resolvedAt = presenter.Drawings;
			if (moment == null || moment.Showing < 0) return null;
			TutorialCallout at = moment.Callouts[moment.Showing];
			string tongue = Language();
			ShownCallout shown = new ShownCallout(moment, at.Text.In(tongue), at.Touch == null ? null : at.Touch.In(tongue));
			Resolve(shown, at.Target, moment);
			return shown;
		}
		void Resolve(ShownCallout shown, TutorialTarget target, TutorialMoment moment)
		{
			// Without a target, the callout points at the first card named by an offered action,
			// then by an offered answer. Otherwise it uses a card id, then a zone group, then a UI
			// element looked up by name.
			if (target == null) { shown.Card = Named(moment); return; }
			if (target.Card.HasValue) { shown.Card = presenter.EntityFor(target.Card.Value); return; }
			if (target.Zone.HasValue)
			{
				// Side 0 is the viewer's own side; if that player has no such group, the group
				// without an owner is tried.
				if (presenter.HasView) { PlayerId whose = (int)target.Side == 0 ? presenter.Viewer : presenter.Opponent; shown.Group = presenter.Group(whose, target.Zone.Value) ?? presenter.Group(null, target.Zone.Value); }
				return;
			}
			VisualElement root = surface == null ? null : surface.Root;
			shown.Element = root == null || target.Element == null ? null : root.Q<VisualElement>(target.Element);
		}
		CardEntity Named(TutorialMoment moment)
		{
			if (moment.Actions != null) foreach (OfferedAction option in moment.Actions) { CardEntity card = presenter.CardNamedBy(option.Action); if (card != null) return card; }
			if (moment.Answers != null) foreach (OfferedAnswer option in moment.Answers) { CardEntity card = presenter.CardNamedBy(option.Option); if (card != null) return card; }
			return null;
		}
		static string Language()
		{
			return Narration.Code(Narration.Language);
		}
		static SeatBadge Badge(string avatar)
		{
			// A null avatar gives no badge.
			return avatar == null ? null : new SeatBadge(null, 0, avatar);
		}
	}
	/// <summary>
	/// A callout resolved for one moment, with localized text and whichever card, group or element
	/// it points at.
	/// </summary>
	public sealed class ShownCallout
	{
		internal ShownCallout(TutorialMoment moment, string text, string touch)
		{
			Moment = moment;
			Text = text;
			Touch = touch;
		}
		public TutorialMoment Moment { get; private set; }
		public int Step { get { return Moment.Step; } }
		public int Index { get { return Moment.Showing; } }
		/// <summary>
		/// Waits unless the person must move and this is the moment's last callout; with three
		/// callouts and a person move, index 2 does not wait but index 1 does.
		/// </summary>
		public bool Waits { get { return !Moment.PersonMoves || Moment.Showing != Moment.Callouts.Count - 1; } }
		public string Text { get; private set; }
		public string Touch { get; private set; }
		public CardEntity Card { get; internal set; }
		public CardZoneGroup Group { get; internal set; }
		public VisualElement Element { get; internal set; }
	}
}
