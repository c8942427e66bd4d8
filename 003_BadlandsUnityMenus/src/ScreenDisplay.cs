using System.Collections.Generic;
using UnityEngine;

namespace Badlands.Unity.Menus;

// The window and the resolutions it can take, over Unity's own Screen. A
// handheld's display cannot be resized, so asking for a resolution there is
// skipped.
public sealed class ScreenDisplay : IDisplay
{
    /// <summary>
    /// Screen.resolutions can be empty; the store then falls back to the current resolution.
    /// </summary>
    public IReadOnlyList<Resolution> Resolutions => Screen.resolutions;

    public Resolution Current => Screen.currentResolution;

    public void Set(int width, int height, FullScreenMode mode)
    {
        // Nothing is asked of Screen on Android or iPhone, whatever the stored size.
        if (!Resizable(Application.platform)) return;
        Screen.SetResolution(width, height, mode);
    }

    // The platforms on which the resolution is fixed: Android and iPhone.
    public static bool Resizable(RuntimePlatform platform)
        => platform != RuntimePlatform.Android && platform != RuntimePlatform.IPhonePlayer;
}
