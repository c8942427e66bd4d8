using System;
using System.Collections.Generic;
using Badlands.Unity.Presentation;
using UnityEngine;
using UnityEngine.UIElements;

namespace Badlands.Unity.Menus
{
    /// <summary>
    /// One choice a setting offers: what it is stored as, and what it is called on screen.
    ///
    /// A setting's stored value stays English. Its label is either a word the menus translate,
    /// or a value shown as it is.
    /// </summary>
    public readonly struct SettingOption
    {
        public SettingOption(string value, string label) : this(value, label, false)
        {
        }

        private SettingOption(string value, string label, bool phrase)
        {
            Value = value;
            Label = label;
            Phrase = phrase;
        }

        /// <summary>A word or two the menus translate whole: a resolution, a quality level, an aspect.</summary>
        public static SettingOption Worded(string value, string english) => new SettingOption(value, english, true);

        /// <summary>What the profile and the game are given: always English.</summary>
        public string Value { get; }

        public string Label { get; }

        /// <summary>Whether the label is one of the words the menus translate, or a value to show as it is.</summary>
        public bool Phrase { get; }

        /// <summary>What the chip shows, in the menu's language.</summary>
        public string Shown => Phrase ? MenuWords.Say(Label) : Label;
    }

    /// <summary>
    /// A setting held in one of two states, shown as a sliding knob beside its word.
    ///
    /// The toggle always shows that it is a toggle, rather than a pill that looks no different
    /// from any other button, so a player knows what tapping it will do, and the word beside the
    /// knob says which of the two states it is holding.
    /// </summary>
    public sealed class SettingToggle : VisualElement
    {
        public SettingToggle()
        {
            AddToClassList("toggle");
            style.width = new StyleLength(62f);
            style.justifyContent = Justify.SpaceBetween;

            // The knob is added before the word. With space-between, the knob sits at one end of
            // the 62-pixel track and the word at the other.
            var knob = new VisualElement { name = "knob" };
            knob.AddToClassList("toggle__knob");
            Add(knob);

            word = new Label { name = "word" };
            word.AddToClassList("t-display");
            word.AddToClassList("t-caption");
            word.style.color = new Color(0.91f, 0.86f, 0.8f);
            Add(word);

            TouchTargets.Pressable(this);
            // Flip does nothing while the toggle or any of its parents is disabled, so a click on
            // a disabled toggle neither changes it nor plays a sound.
            RegisterCallback<ClickEvent>(_ => Flip(), TrickleDown.NoTrickleDown);
            Show();
        }

        private readonly Label word;

        public bool On { get; private set; }

        /// <summary>
        /// Set only changes the display. It raises no Changed event, so loading a stored value does
        /// not echo back as a player change.
        /// </summary>
        public void Set(bool on)
        {
            On = on;
            Show();
        }

        public void Flip()
        {
            if (!enabledInHierarchy)
            {
                return;
            }
            Set(!On);
            Changed?.Invoke(On);
            Sounds.Play(SoundCue.UiClick);
        }

        private void Show()
        {
            EnableInClassList("toggle--on", On);
            MenuWords.Put(word, On ? "ON" : "OFF");
        }

        public event Action<bool> Changed;
    }

    /// <summary>
    /// A setting held as a row of chips, a small closed set of choices.
    ///
    /// A row of chips shows every choice at once.
    /// </summary>
    public sealed class SettingChoice : VisualElement
    {
        public SettingChoice(IEnumerable<SettingOption> choices)
        {
            style.flexDirection = FlexDirection.Row;
            style.alignItems = Align.Center;

            foreach (var option in choices)
            {
                // Copied per option so each click handler and label closure keeps its own chip's
                // value, not the last one in the loop.
                var value = option.Value;
                var shown = option;
                // Chips are named "chip-" plus their English value. This is the name a guide step
                // such as chip-Gameplay looks up.
                var chip = new Label { name = "chip-" + value };
                MenuWords.Put(chip, () => shown.Shown);
                chip.AddToClassList("chip");
                chip.AddToClassList("t-display");
                chip.style.marginLeft = 4f;
                TouchTargets.Pressable(chip);
                chip.RegisterCallback<ClickEvent>(_ => Choose(value), TrickleDown.NoTrickleDown);
                // options and chips are filled in step, so index i in one matches index i in the
                // other. Set relies on this.
                options.Add(option);
                chips.Add(chip);
                Add(chip);
            }
        }

        public string Value { get; private set; }

        public IReadOnlyList<SettingOption> Options => options;

        public IReadOnlyList<Label> Chips => chips;

        /// <summary>
        /// A value that matches no option leaves every chip off, while Value still holds that
        /// value.
        /// </summary>
        public void Set(string value)
        {
            Value = value;
            for (var i = 0; i < chips.Count; i++)
            {
                chips[i].EnableInClassList("chip--on", options[i].Value == value);
            }
        }

        /// <summary>
        /// Does nothing while disabled. Otherwise it marks the chip, raises Changed and plays the
        /// tap sound, even when the same chip is chosen again.
        /// </summary>
        public void Choose(string value)
        {
            if (!enabledInHierarchy)
            {
                return;
            }
            Set(value);
            Changed?.Invoke(value);
            Sounds.Play(SoundCue.UiClick);
        }

        private readonly List<SettingOption> options = new List<SettingOption>();
        private readonly List<Label> chips = new List<Label>();

        public event Action<string> Changed;
    }
}
