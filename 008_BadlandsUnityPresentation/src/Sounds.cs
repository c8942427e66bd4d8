using UnityEngine;

namespace Badlands.Unity.Presentation
{
    /// <summary>
    /// Where cues are asked for. The output is looked up when a cue is played, so a board made
    /// later still hears the cues asked for after it exists.
    /// </summary>
    public static class Sounds
    {
        static ISoundOutput output;
        static ResourceRequest ahead;
        static bool deferred;

        public static ISoundOutput Output
        {
            get => output;
            set => output = value;
        }

        public static SoundScheme Scheme { get; set; } = SoundScheme.Dark;

        public static int Asked { get; private set; }

        /// <summary>
        /// A match offer is heard even while the listener is paused.
        /// </summary>
        public static bool HeardWhileMuted(SoundCue cue) => cue == SoundCue.MatchOffered;

        /// <summary>
        /// Holds back making the sound board until the bank loaded ahead has arrived.
        /// </summary>
        public static void Defer()
        {
            // Deferring holds only in play mode while no output or board exists; otherwise it is
            // cleared.
            deferred = Application.isPlaying && output == null && !SoundBoard.Made;
        }

        /// <summary>
        /// Starts loading the bank in the background, once; null when there is nothing to load.
        /// </summary>
        public static ResourceRequest LoadAhead()
        {
            // The load starts at most once, and never when an output or board already exists.
            if (!Application.isPlaying || output != null || SoundBoard.Made || ahead != null) return null;
            ahead = Resources.LoadAsync<SoundBank>(SoundBank.ResourceName);
            return ahead;
        }

        /// <summary>
        /// While deferred, the board waits until the request exists and is done.
        /// </summary>
        internal static bool StillLoading => deferred && (ahead == null || !ahead.isDone);

        public static void Play(SoundCue cue) => Play(cue, 0f, 1f);

        public static void Play(SoundCue cue, float pan, float pitch)
        {
            // Counted even when no output is found and the cue goes unheard.
            Asked++;
            // An output set on Sounds takes the place of the board.
            ISoundOutput target = output ?? SoundBoard.Played();
            if (target != null) target.Play(cue, pan, pitch);
        }
    }
}
