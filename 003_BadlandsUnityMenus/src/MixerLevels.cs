using UnityEngine.Audio;

namespace Badlands.Unity.Menus;

// The AudioMixer the volume sliders drive, over the one call the settings
// store makes on it.
public sealed class MixerLevels : IMixer
{
    readonly AudioMixer mixer;

    public MixerLevels(AudioMixer mixer)
    {
        // A null mixer fails here rather than at the first volume change.
        this.mixer = mixer ?? throw new System.ArgumentNullException(nameof(mixer));
    }

    // SetFloat answers whether the parameter is exposed.
    public bool Set(string parameter, float decibels) => mixer.SetFloat(parameter, decibels);
}
