/*
 * Starts an in-process duel between the person and a bot. Play writes names and a single badge and
 * opens a session on the base card set. It hosts the person's seat and hands it to a duel
 * behaviour, whose choices factory builds VsAiChoices over the same session with the bot's tier
 * and seed. If the opening is rejected, the error is kept in Stopped and the player is sent back
 * to the Vs AI tab in the menus.
 */
using System;
using Badlands.Client.InProcess;
using Badlands.Client.Wire;
using Badlands.Unity.Presentation;
using UnityEngine;
namespace Badlands.Unity.Player
{
	[AddComponentMenu("Badlands/Vs AI")]
	public sealed class BadlandsVsAiBehaviour : MonoBehaviour
	{
		HeldVsAi held;
		VsAiChoices choices;
		BadlandsDuelBehaviour seat;
		public int PollMilliseconds { get; set; } = 250;
		public TimeSpan Pace { get; set; } = VsAiChoices.MovePace;
		public Action<string> LoadScene { get; set; } = delegate (string scene) { SceneCrossing.Route.Return(scene); };
		public HeldVsAi Playing { get { return held; } }
		public VsAiChoices Choices { get { return choices; } }
		public BadlandsDuelBehaviour Seat { get { return seat; } }
		public Exception Stopped { get; private set; }
		public void Play(DuelPresenter board, ChairNames names, DuelUi ui, HeldVsAi playing)
		{
			if (board == null) throw new ArgumentNullException("board");
			if (playing == null) throw new ArgumentNullException("playing");
			held = playing;
			choices = null;
			Stopped = null;
			// The person always sits in seat One, so the bot is Two and the badge fills only the
			// first slot.
			PlayerId person = PlayerId.One;
			PlayerId bot = person == PlayerId.One ? PlayerId.Two : PlayerId.One;
			if (names != null)
			{
				if (playing.Name != null) names.Write(person, playing.Name);
				if (playing.Opponent != null) names.Write(bot, playing.Opponent);
			}
			SeatBadge badge = playing.Avatar == null ? null : new SeatBadge(null, 0, playing.Avatar);
			board.SetBadges(person == PlayerId.One ? badge : null, person == PlayerId.One ? null : badge);
			DuelStakes.Clear();
			if (ui != null) ui.MatchmakingTab = DuelDestination.VsAi;
			string opening = playing.Opening(StagedBaseSet.CardSet(BaseSetOpening.Document()));
			Debug.Log("Badlands: opening " + playing, this);
			InProcessDuelSession duel;
			try { duel = InProcessDuelSession.Open(opening); }
			catch (BadlandsBoundaryException error) { Stopped = error; Debug.LogException(error, this); DuelReturn.To(DuelDestination.VsAi); LoadScene("Menus"); return; }
			SeatedPlay connection;
			try { connection = SeatedPlay.Host(duel, StagedBaseSet.Describe(opening).Catalogue, person, TimeSpan.FromMilliseconds(Mathf.Max(1, PollMilliseconds))); }
			catch (Exception) { duel.Dispose(); throw; }
			seat = DuelHandoff.Seat(board);
			// VsAiChoices gets the session itself, not just the seat, together with the bot's tier
			// and seed.
			seat.Adopt(board, names, ui, connection, (HandedChoices handed) => { return choices = new VsAiChoices(duel, handed, person, playing.Tier, playing.BotSeed, Pace); });
		}
		void OnDestroy() { DuelStakes.Clear(); }
	}
}
