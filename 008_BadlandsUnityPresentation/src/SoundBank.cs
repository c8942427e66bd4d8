using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace Badlands.Unity.Presentation
{
    /// <summary>
    /// The duel's sounds and the one mixer group they play through.
    /// </summary>
    [CreateAssetMenu(menuName = "Badlands/Sound Bank")]
    public sealed class SoundBank : ScriptableObject
    {
        public const string ResourceName = "Audio/SoundBank";

        [SerializeField]
        AudioMixerGroup effects;
        [SerializeField]
        List<Entry> entries = new List<Entry>();

        public AudioMixerGroup Effects => effects;
        public IReadOnlyList<Entry> Entries => entries;

        public Entry Find(SoundCue cue)
        {
            // The first entry with the cue wins; a duplicate cue further down is never played.
            foreach (Entry entry in entries)
                if (entry.Cue == cue) return entry;
            return null;
        }

        public void Fill(AudioMixerGroup group, IEnumerable<Entry> filled)
        {
            effects = group;
            // The list is copied, so later changes to the source sequence do not reach the bank.
            entries = new List<Entry>(filled);
        }

        public static SoundBank Load() => Resources.Load<SoundBank>(ResourceName);

        [Serializable]
        public sealed class Entry
        {
            public SoundCue Cue;
            [Range(0f, 1f)]
            public float Volume = 0.8f;

            /// <summary>
            /// A plus-or-minus fraction of the pitch, picked anew each time the cue plays.
            /// </summary>
            [Range(0f, 0.2f)]
            public float PitchJitter;

            public AudioClip[] Light = new AudioClip[0];

            /// <summary>
            /// The clips played under the dark scheme.
            /// </summary>
            public AudioClip[] Dark = new AudioClip[0];

            /// <summary>
            /// The clips of the given scheme.
            /// </summary>
            public AudioClip[] For(SoundScheme scheme) => scheme == SoundScheme.Light ? Light : Dark;
        }
    }
}
