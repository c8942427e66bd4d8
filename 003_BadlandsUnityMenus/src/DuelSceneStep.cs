using Badlands.Unity.Presentation;

namespace Badlands.Unity.Menus
{
    // The single place that knows the duel scene's name: Matchmaking's flow holds the deck and
    // the profile, and only this adapter names the Unity scene the duel is played in.
    public sealed class DuelSceneStep
    {
        public const string SceneName = "Staged";

        private readonly MenuSession session;

        // How the trip out to the duel scene is made.
        public ISceneCrossing Crossing { get; set; } = SceneCrossing.Route;

        // The scene the duel was sent to, once it is taken.
        public string SceneLoaded { get; private set; }

        public DuelSceneStep(MenuSession session)
        {
            this.session = session ?? throw new System.ArgumentNullException(nameof(session));
        }

        // Called once the match decision is made and before the crossing is opened, so the
        // scene load that follows does not begin cold.
        public void Preload()
        {
            Crossing.Preload(SceneName);
        }

        // Called when the match decision stops being relevant (cancel, decline): forget any
        // preloaded scene the moment relevance lapses, rather than leaking it.
        public void Abandon()
        {
            Crossing.Abandon();
        }

        // The match begins with no sides to show.
        public void Take()
        {
            // Both sides null; the crossing is entered with no marks.
            Take(left: null, right: null);
        }

        // The session is carried across, the start sound plays, and the crossing enters the
        // duel scene with each side's own marks.
        public void Take(CrossingSide left, CrossingSide right)
        {
            // The session is carried across before the crossing starts, so the duel scene finds it
            // in place.
            session.CarryAcrossTheDuel();
            // Recorded before entering, so SceneLoaded reads the name as soon as Take begins the
            // crossing.
            SceneLoaded = SceneName;
            Sounds.Play(SoundCue.DuelLoad);
            Crossing.Enter(SceneName, left, right);
        }
    }
}
