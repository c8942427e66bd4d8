namespace Badlands.Unity.Menus
{
    using UnityEngine.UIElements;

    /// <summary>
    /// One setting behind a row: the key it writes, the tab that owns it, its
    /// <see cref="SettingKind"/> and its current control.
    /// </summary>
    public sealed class SettingRow
    {
        /// <summary>
        /// The label, hint and control slot are looked up by name once, at construction. A row
        /// template without those named children leaves the matching property null.
        /// </summary>
        internal SettingRow(string key, SettingsTab tab, SettingKind kind, VisualElement element, bool placeholder) {
            Key = key;
            Tab = tab;
            Kind = kind;
            Element = element;
            Placeholder = placeholder;
            // Q returns the first descendant with that name, so a nested element reusing "label"
            // would be found instead if it comes first.
            Label = element.Q<Label>("label");
            Hint = element.Q<Label>("hint");
            Slot = element.Q("control");
        }

        /// <summary>The settings key ("cardArtQuality", "brightness").</summary>
        public string Key { get; }

        public SettingsTab Tab { get; }
        public SettingKind Kind { get; }

        /// <summary>The whole row element.</summary>
        public VisualElement Element { get; }

        /// <summary>True for rows with no backend.</summary>
        public bool Placeholder { get; }

        public Label Label { get; }
        public Label Hint { get; }
        /// <summary>
        /// Slot is the fixed container found in the template, while Control is whichever control
        /// currently sits in it and may be swapped or cleared.
        /// </summary>
        public VisualElement Slot { get; }

        /// <summary>The control the row currently shows - <see langword="null"/> while it
        /// shows none.</summary>
        public VisualElement Control { get; internal set; }
    }
}
