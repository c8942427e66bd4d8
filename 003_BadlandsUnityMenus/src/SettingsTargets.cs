using UnityEngine.Rendering;

namespace Badlands.Unity.Menus;

// What the settings store acts through. The display is required; a missing
// volume or mixer leaves its settings stored and not applied.
public sealed class SettingsTargets
{
    /// <summary>
    /// Null leaves brightness stored and not applied.
    /// </summary>
    public Volume? Volume;
    /// <summary>
    /// Null leaves music and effects volumes stored and not applied.
    /// </summary>
    public IMixer? Mixer;
    public IDisplay? Display;
}
