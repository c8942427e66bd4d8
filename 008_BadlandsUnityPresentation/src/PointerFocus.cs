using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Badlands.Unity.Presentation;

/// <summary>Keeps the pointer sane across application focus changes: on
/// losing focus every document's captured mouse pointer is released, and on
/// regaining it the mouse is put back where <see cref="Cursor"/> says.</summary>
public static class PointerFocus
{
    private static readonly Vector2 OffThePanel = new Vector2(-100000f, -100000f);

    /// <summary>Where the cursor should be put back on regaining focus.</summary>
    public static Func<Vector2?> Cursor { get; set; }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterAssembliesLoaded)]
    private static void Install()
    {
        // Removing first keeps a reload that runs Install again from hooking the handler twice.
        Application.focusChanged -= Changed;
        Application.focusChanged += Changed;
    }

    private static void Changed(bool focused)
    {
        if (focused)
        {
            Place(Mouse.current, Cursor?.Invoke());
            return;
        }
        // Every document's panel is released, since the press may have begun on any of them.
        foreach (var document in UnityEngine.Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None))
        {
            var root = document.rootVisualElement;
            LetGo(root?.panel);
        }
    }

    /// <summary>Releases the mouse pointer's capture on
    /// <paramref name="panel"/>, and cancels the press off the panel.</summary>
    public static void LetGo(IPanel panel)
    {
        // With nothing capturing the mouse there is no press to cancel and no event is sent.
        if (panel == null || PointerCaptureHelper.GetCapturingElement(panel, PointerId.mousePointerId) == null) return;
        PointerCaptureHelper.ReleasePointer(panel, PointerId.mousePointerId);
        var up = new Event
        {
            type = EventType.MouseUp,
            button = 0,
            mousePosition = OffThePanel,
        };
        using (var cancel = PointerCancelEvent.GetPooled(up))
        {
            panel.visualTree.SendEvent(cancel);
        }
    }

    /// <summary>Queues the mouse's position to <paramref name="at"/>. False
    /// when there is no mouse or no position.</summary>
    public static bool Place(Mouse mouse, Vector2? at)
    {
        if (mouse == null || !at.HasValue) return false;
        // Queued rather than applied immediately; the Input System takes it on its next update.
        InputSystem.QueueDeltaStateEvent(mouse.position, at.Value);
        return true;
    }
}
