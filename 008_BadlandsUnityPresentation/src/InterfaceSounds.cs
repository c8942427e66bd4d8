using System;
using UnityEngine.UIElements;

namespace Badlands.Unity.Presentation
{
    // Plays the interface cues for one tree of controls: a confirm or cancel when a
    // control is clicked, and a hover when the pointer crosses onto a control.
    public sealed class InterfaceSounds
    {
        private readonly bool hovering;
        private VisualElement pointedAt;

        private InterfaceSounds(bool hovering)
        {
            this.hovering = hovering;
        }

        // Attaches the reading to `root` and returns it.
        public static InterfaceSounds Attach(VisualElement root, bool hovering)
        {
            InterfaceSounds sounds = new InterfaceSounds(hovering);
            // A press may answer a question, so the click checks whether Sounds.Asked
            // moved since the press before it plays anything.
            root.RegisterCallback<PointerDownEvent>(
                delegate(PointerDownEvent down) { sounds.Pressing(); },
                TrickleDown.TrickleDown);
            root.RegisterCallback<ClickEvent>(
                delegate(ClickEvent clicked) { sounds.Clicked(clicked.target as VisualElement); },
                TrickleDown.NoTrickleDown);
            if (hovering)
            {
                root.RegisterCallback<PointerOverEvent>(
                    delegate(PointerOverEvent over)
                    {
                        if (Hovers(over.pointerType))
                        {
                            sounds.Over(over.target as VisualElement);
                        }
                    },
                    TrickleDown.NoTrickleDown);
            }
            return sounds;
        }

        // A finger does not hover: its first report is a press, and the click behind it
        // says which control was taken.
        public static bool Hovers(string pointerType)
        {
            return pointerType != PointerType.touch;
        }

        // Record the question before the control's own reply can change it.
        public void Pressing()
        {
            askedAtPress = Sounds.Asked;
        }

        // The control being held, if any; while it holds, hover reads it in place of what
        // the pointer is over.
        public Func<VisualElement> Holding { get; set; }

        public void Clicked(VisualElement target)
        {
            // Clicks with no recorded press, marked by -1, never count as having answered a
            // question.
            bool asked = askedAtPress >= 0 && Sounds.Asked != askedAtPress;
            askedAtPress = -1;
            VisualElement pressed = PressableAt(target);
            // A click that answered a question stays silent here, as does one on nothing pressable
            // or on a disabled control.
            if (asked || pressed == null || !pressed.enabledInHierarchy) return;
            Sounds.Play(IsAWayBack(pressed) ? SoundCue.UiClickBack : SoundCue.UiClick);
        }

        int askedAtPress = -1;

        // A hover cue plays only when the pointer crosses onto a different control.
        public void Over(VisualElement target)
        {
            if (!hovering) return;
            VisualElement pressed = Holding?.Invoke() ?? PressableAt(target);
            // Moving within the same control, or among parts of it, plays nothing; an empty
            // pointedAt is also remembered, so re-entering a control plays again.
            if (pressed == pointedAt) return;
            pointedAt = pressed;
            if (pressed != null && pressed.enabledInHierarchy) Sounds.Play(SoundCue.UiHover);
        }

        // The actual control: a pressable class or button anywhere up the tree the pointer hit.
        public static VisualElement PressableAt(VisualElement element)
        {
            for (VisualElement step = element; step != null; step = step.parent)
            {
                if (step is Button) return step;
                foreach (string pressable in Pressable)
                {
                    // Only these class names mark a plain element as pressable; a new kind of tile
                    // needs its class added to the list.
                    if (step.ClassListContains(pressable)) return step;
                }
            }
            return null;
        }

        // A way back out, by the name a control gives it rather than by what it looks like.
        public static bool IsAWayBack(VisualElement pressed)
        {
            string called = pressed.name ?? string.Empty;
            // Matching is on exact names and suffixes, so a name such as "closet" does not count
            // while "menu-close" does.
            return called == "back" || called == "cancel" || called == "close"
                || called.EndsWith("-close") || called.EndsWith("-cancel");
        }

        private static readonly string[] Pressable =
        {
            "avatar-tile", "card-slot", "deck-cell", "nav-row", "rank-ring--pickable",
            "row-wash", "store-tile",
        };
    }
}
