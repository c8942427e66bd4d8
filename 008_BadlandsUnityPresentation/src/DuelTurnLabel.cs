using UnityEngine;
using UnityEngine.UIElements;

namespace Badlands.Unity.Presentation;

/// <summary>
/// Whose turn the arena is in, packaged the way a scene's other chrome is.
/// </summary>
[AddComponentMenu("Badlands/Duel Turn Label")]
[ExecuteAlways]
[RequireComponent(typeof(UIDocument))]
public sealed class DuelTurnLabel : MonoBehaviour
{
    /// <summary>Live panel root, or <c>null</c> until the host has built the document.</summary>
    public VisualElement Root
    {
        get
        {
            // Fetched on each read, so the root is current after the document rebuilds its panel.
            var document = GetComponent<UIDocument>();
            // Unity's overloaded == also catches a destroyed component.
            return document == null ? null : document.rootVisualElement;
        }
    }
}
