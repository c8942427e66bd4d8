/*
 * Contracts for a cover that has a Covering flag and Back, and for cue playback.
 */
namespace Badlands.Unity.Presentation
{
    public interface IDuelCover
    {
        bool Covering { get; }

        void Back();
    }

    public interface ISoundOutput
    {
        void Play(SoundCue cue, float pan, float pitch);
    }
}
