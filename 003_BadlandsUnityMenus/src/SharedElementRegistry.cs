using System.Collections.Generic;
using UnityEngine.UIElements;

namespace Badlands.Unity.Menus
{
    /// <summary>
    /// The visual elements each menu screen shares under a transition key, so
    /// a transition can find the element both screens share.
    /// </summary>
    public sealed class SharedElementRegistry
    {
        /// <remarks>
        /// Keys are recorded per screen, in the order they were first shared.
        /// </remarks>
        private readonly Dictionary<MenuScreen, Dictionary<string, VisualElement>> shared =
            new Dictionary<MenuScreen, Dictionary<string, VisualElement>>();

        /// <summary>The top bar's key.</summary>
        public const string TopBar = "topbar";
        /// <summary>The currency badge's key.</summary>
        public const string Badge = "badge";
        /// <summary>The wordmark's key.</summary>
        public const string Logo = "logo";
        /// <summary>Share one element of a screen under a transition key.</summary>
        public void Share(MenuScreen screen, string key, VisualElement element)
        {
            // A null element is ignored, so a screen without that element simply shares nothing
            // under the key.
            if (element == null) return;
            if (!shared.TryGetValue(screen, out var byKey))
            {
                byKey = new Dictionary<string, VisualElement>();
                shared[screen] = byKey;
            }
            // Sharing a key again on the same screen replaces the element without adding a second
            // entry.
            byKey[key] = element;
        }

        /// <summary>The element a screen shares under a key; null when it shares none.</summary>
        public VisualElement On(MenuScreen screen, string key)
        {
            return shared.TryGetValue(screen, out var byKey) && byKey.TryGetValue(key, out var element)
                ? element : null;
        }

        /// <summary>The keys a screen shares.</summary>
        public IEnumerable<string> KeysOn(MenuScreen screen)
        {
            // A screen that shared nothing yields an empty sequence rather than null.
            return shared.TryGetValue(screen, out var byKey) ? byKey.Keys : new string[0];
        }

        /// <summary>
        /// The keys both screens share, in the origin screen's order.
        /// </summary>
        public IEnumerable<string> Between(MenuScreen from, MenuScreen to)
        {
            // Keys shared by the origin screen only are left out, as are keys only the destination
            // shares.
            foreach (var key in KeysOn(from))
                if (On(to, key) != null) yield return key;
        }
    }
}
