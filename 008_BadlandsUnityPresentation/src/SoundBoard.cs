using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace Badlands.Unity.Presentation
{
    /// <summary>
    /// The app's only sound source: a small pool of voices handed out in turn, built once, under
    /// DontDestroyOnLoad, the first time a cue is asked for.
    /// </summary>
    [AddComponentMenu("")]
    public sealed class SoundBoard : MonoBehaviour, ISoundOutput
    {
        public const int Voices = 12;

        /// <summary>
        /// The same cue inside this window is one sound, however many times the screen asked for it.
        /// </summary>
        public const float Together = 0.05f;

        static SoundBoard played;

        SoundBank bank;

        readonly List<AudioSource> voices = new List<AudioSource>();
        readonly Dictionary<SoundCue, float> lastHeard = new Dictionary<SoundCue, float>();
        int next;

        public SoundBank Bank => bank;
        public IReadOnlyList<AudioSource> Sources => voices;

        internal static bool Made => played != null;

        /// <summary>
        /// The board, made on first use; null outside play mode, while the bank is still loading,
        /// or when there is no bank.
        /// </summary>
        internal static SoundBoard Played()
        {
            if (played != null) return played;
            // Returning null while loading means cues asked for then are lost, not queued.
            if (!Application.isPlaying || Sounds.StillLoading) return null;
            SoundBank bank = SoundBank.Load();
            if (bank == null) return null;
            var host = new GameObject("Sound Board");
            // Kept across scene loads so one board serves every scene.
            Object.DontDestroyOnLoad(host);
            played = host.AddComponent<SoundBoard>();
            played.Use(bank);
            return played;
        }

        public void Use(SoundBank playing)
        {
            bank = playing;
            // Adds voices only up to the pool size, so calling Use again does not grow the pool.
            while (voices.Count < Voices)
            {
                AudioSource voice = gameObject.AddComponent<AudioSource>();
                voice.playOnAwake = false;
                voice.spatialBlend = 0f;
                voices.Add(voice);
            }
            AudioMixerGroup effects = bank == null ? null : bank.Effects;
            foreach (AudioSource voice in voices) voice.outputAudioMixerGroup = effects;
        }

        public AudioSource Sound(SoundCue cue, float pan, float pitch)
        {
            SoundBank.Entry entry = bank == null ? null : bank.Find(cue);
            AudioClip[] clips = entry == null ? null : entry.For(Sounds.Scheme);
            if (clips == null || clips.Length == 0) return null;
            float now = Time.realtimeSinceStartup; // ignoreListenerPause clips are heard while paused, so game time would freeze the window
            // The now >= last check means a clock that went back does not suppress the cue.
            if (lastHeard.TryGetValue(cue, out float last) && now - last < Together && now >= last) return null;
            // The window is stamped before the clip is picked, so a null clip still blocks the cue
            // for Together seconds.
            lastHeard[cue] = now;

            AudioClip clip = clips[Random.Range(0, clips.Length)];
            if (clip == null) return null;

            AudioSource voice = voices[next];
            // Voices are handed out in turn; the 13th sound cuts off the first voice still
            // playing.
            next = (next + 1) % voices.Count;
            voice.Stop();

            voice.clip = clip;
            voice.volume = entry.Volume;
            voice.panStereo = Mathf.Clamp(pan, -1f, 1f);
            voice.ignoreListenerPause = Sounds.HeardWhileMuted(cue);
            // Jitter 0.1 gives a pitch between 0.9 and 1.1 times the asked pitch.
            voice.pitch = pitch * (1f + Random.Range(-entry.PitchJitter, entry.PitchJitter));
            if (Application.isPlaying) voice.Play();
            return voice;
        }

        void ISoundOutput.Play(SoundCue cue, float pan, float pitch)
        {
            Sound(cue, pan, pitch);
        }

        void OnDestroy()
        {
            // Only the current board clears the static, so destroying another instance leaves it
            // in place.
            if (played == this) played = null; // so the next cue makes a new board
        }
    }
}
