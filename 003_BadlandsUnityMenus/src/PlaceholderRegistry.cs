using System.Collections.Generic;
using UnityEngine.UIElements;

namespace Badlands.Unity.Menus
{
    /// <summary>
    /// The elements each screen holds that are only placeholders: shown, but not yet doing what
    /// they promise. Guides skip them, and a placeholder that comes to work is released.
    /// </summary>
    public sealed class PlaceholderRegistry
    {
        private readonly Dictionary<MenuScreen, Dictionary<string, VisualElement>> held =
            new Dictionary<MenuScreen, Dictionary<string, VisualElement>>();

        /// <summary>Holds an element of a screen as a placeholder under a name; the same name again replaces it.</summary>
        public void Register(MenuScreen screen, string name, VisualElement element)
        {
            if (name == null || element == null) return;
            if (!held.TryGetValue(screen, out var byName))
            {
                byName = new Dictionary<string, VisualElement>();
                held[screen] = byName;
            }
            byName[name] = element;
        }

        /// <summary>Lets go of a placeholder that now does its job.</summary>
        public void Release(MenuScreen screen, string name)
        {
            if (name != null && held.TryGetValue(screen, out var byName)) byName.Remove(name);
        }

        /// <summary>The names a screen holds placeholders under.</summary>
        public IEnumerable<string> NamesOn(MenuScreen screen) =>
            held.TryGetValue(screen, out var byName) ? byName.Keys : (IEnumerable<string>)new string[0];
    }
}
