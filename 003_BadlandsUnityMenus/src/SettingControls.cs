using System;
using System.Collections.Generic;
using System.Globalization;
using Badlands.Unity.Presentation;
using UnityEngine;
using UnityEngine.UIElements;

namespace Badlands.Unity.Menus
{
    /// <summary>
    /// The options menu's dropdown: the chosen value in a bordered field,
    /// with its choices floating above the page while it is open.
    ///
    /// The list is another element of the page, drawn in the page's
    /// overlay.
    /// </summary>
    public sealed class SettingDropdown : VisualElement
    {
        /// <summary>The most of the list that is ever shown at once, in
        /// pixels.</summary>
        public const float LongestList = 280f;
        const float RowHeight = 30f;
        const float TouchRowHeight = 66f;
        const float PanelEdges = 12f;
        const float Gap = 4f;

        /// <summary>The height of one row: the pointer's, or a finger's.</summary>
        float Row => TouchLayout.On(this) ? TouchRowHeight : RowHeight;
        readonly VisualElement overlay;
        readonly List<SettingOption> options = new();
        readonly Button button;
        readonly Label chosen;
        VisualElement list;
        ScrollView scroll;

        /// <param name="overlay">The page's overlay. The list is drawn there
        /// rather than inside the row.</param>
        /// <param name="choices">The values to offer, and the words each one
        /// is shown as.</param>
        public SettingDropdown(VisualElement overlay, IEnumerable<SettingOption> choices)
        {
            // The overlay is required because the open list is always added to it.
            this.overlay = overlay ?? throw new ArgumentNullException(nameof(overlay));

            style.width = 200;
            button = new Button { name = "dropdown" };
            button.AddToClassList("dropdown");
            button.AddToClassList("t-display");
            button.style.width = 200;
            button.style.justifyContent = Justify.SpaceBetween;

            chosen = new Label { name = "chosen" };
            chosen.AddToClassList("t-display");
            chosen.style.fontSize = 10.5f;
            chosen.style.letterSpacing = 1.7f;
            chosen.style.color = new Color(0.83f, 0.78f, 0.72f);
            var chevron = new Label("▾") { name = "chevron" };
            chevron.style.fontSize = 10;
            chevron.style.color = new Color(0.83f, 0.78f, 0.72f);
            button.Add(chosen);
            button.Add(chevron);
            button.clicked += Toggle;
            Add(button);

            Options(choices);
        }

        /// <summary>The value currently chosen.</summary>
        public string Value { get; private set; }

        /// <summary>What the open list must stay clear of: the app's header,
        /// footer and safe area -- everything above, below and beside the
        /// page. The page is the only scroller, so without a bound the list
        /// is laid out against a FULL-HEIGHT page and lands behind the bands
        /// that scroller clips it to, its bottom rows unreachable.</summary>
        public VisualElement Bounds { get; set; }

        /// <summary>True while the list is open.</summary>
        public bool IsOpen => list != null;

        /// <summary>The chosen value as shown: the control itself.</summary>
        public Button Button => button;

        /// <summary>The chosen value as shown: its label. The proof gets at
        /// what is drawn with this, not the underlying value.</summary>
        public Label Chosen => chosen;

        /// <summary>Every value the menu offers, in the order offered.</summary>
        public IReadOnlyList<SettingOption> Choices => options;

        /// <summary>The open list's rows, by query: every one is drawn in the
        /// overlay, where the dropdown's own element is not, so a descendant
        /// query from here finds nothing.</summary>
        public IReadOnlyList<Button> Rows =>
            list == null ? Array.Empty<Button>()
                         : list.Query<Button>(className: "dropdown__row").ToList();

        /// <summary>The open list's scroller: what a proof scrolls, and what
        /// a choice made there is revealed by.</summary>
        public ScrollView Scroll => scroll;

        /// <summary>The open list's own element, or null while it is shut:
        /// what the proof measures against the screen.</summary>
        public VisualElement List => list;

        /// <summary>Fires when the player chooses a value from the list.</summary>
        public event Action<string> Changed;

        /// <summary>Replaces the choices, and chooses the chosen value again
        /// if it is among them. The open list is shut first.</summary>
        public void Options(IEnumerable<SettingOption> choices)
        {
            // The list is shut first so no open rows still offer the replaced choices.
            Close();
            options.Clear();
            options.AddRange(choices);
            // The current value is kept and its words are looked up again among the new choices;
            // if it is no longer offered, the control shows nothing.
            Set(Value);
        }

        /// <summary>Chooses a value without telling anything.</summary>
        public void Set(string value)
        {
            Value = value;
            SettingOption? found = null;
            // On duplicate values the last matching option supplies the shown words. A value
            // matching no option, null included, keeps Value as given but shows nothing.
            foreach (var candidate in options) if (candidate.Value == value) found = candidate;
            MenuWords.Put(chosen, () => found.HasValue ? found.Value.Shown : string.Empty);
        }

        /// <summary>Shows words that are not a choice. The value stays as it
        /// was.</summary>
        public void Say(string english) => MenuWords.Put(chosen, english);

        /// <summary>Opens the list if it is shut, closes it if it is open.</summary>
        public void Toggle()
        {
            if (list != null) Close();
            else Open();
        }

        /// <summary>
        /// Opens the list over the page, directly above or below the control
        /// -- whichever side has the room -- its top or bottom edge meeting
        /// the control's. The list scrolls until the current value's row is
        /// in view.
        /// </summary>
        public void Open()
        {
            // Opening an open list, or a disabled control, does nothing.
            if (list != null || !enabledInHierarchy) return;

            list = new VisualElement { name = "dropdown-list" };
            list.AddToClassList("dropdown__panel");
            list.style.position = Position.Absolute;
            // The control's screen rectangle is converted into overlay space, because the list is
            // positioned inside the overlay.
            var at = overlay.WorldToLocal(button.worldBound);
            list.style.left = Finite(at.xMin);
            // Before layout the width measures 0, so the control's set width of 200 stands in.
            list.style.width = Finite(at.width) > 0f ? Finite(at.width) : 200f;
            list.style.right = StyleKeyword.Auto;

            var body = new ScrollView(ScrollViewMode.Vertical) { name = "dropdown-scroll" };
            body.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            body.verticalScrollerVisibility = ScrollerVisibility.Auto;
            scroll = body;
            list.Add(body);

            Button current = null;
            foreach (var option in options)
            {
                var value = option.Value;
                // A per-row copy, so each row's words and click refer to their own option.
                var shown = option;
                var row = new Button { name = $"row-{value}" };
                MenuWords.Put(row, () => shown.Shown);
                row.AddToClassList("dropdown__row");
                row.AddToClassList("t-display");
                row.clicked += () => Choose(value);
                body.Add(row);
                // With no row matching the current value, no scroll is scheduled and the list
                // opens at its top.
                if (value == Value) current = row;
            }

            Place(at);
            overlay.Add(list);
            button.AddToClassList("dropdown--active");

            // Scrolled once the rows have the list's measured width: a scroll
            // taken on the layout pass of a newly attached element tracks the
            // measurement as it lands, which scrolls a long list back to its
            // first row after it was asked to be at its chosen one. The
            // callback unregisters itself, so reopening re-registers against
            // the fresh list.
            if (current != null)
            {
                EventCallback<GeometryChangedEvent> reveal = null;
                reveal = _ =>
                {
                    body.UnregisterCallback(reveal);
                    body.ScrollTo(current);
                };
                body.RegisterCallback(reveal);
            }
        }

        /// <summary>
        /// Sizes and positions the open list: as long as its longest possible
        /// length, but no longer than the space either side of the control has
        /// left -- and, when bounded, no longer than the space between the
        /// bound's top and bottom edges -- and on the side that has the room.
        /// </summary>
        void Place(Rect at)
        {
            var overlayHeight = Finite(overlay.layout.height);
            // While the overlay has no measured height the room below counts as unlimited, so an
            // unmeasured list always opens downward.
            var below = overlayHeight > 0f ? overlayHeight - Finite(at.yMax) - Gap * 2f : float.PositiveInfinity;
            var above = Finite(at.yMin) - Gap * 2f;

            // The bound keeps the list clear of what lies above and below
            // the page, so no row lands out of sight.
            if (Bounds != null)
            {
                var contained = overlay.WorldToLocal(Bounds.worldBound);
                // The bound is brought into overlay space first, so both limits compare like with
                // like. Each side keeps the tighter of the overlay's room and the bound's room.
                below = Mathf.Min(below, Finite(contained.yMax) - Finite(at.yMax) - Gap * 2f);
                above = Mathf.Min(above, Finite(at.yMin) - Finite(contained.yMin) - Gap * 2f);
            }

            // The full list length, capped. For example, 5 options with 30-pixel rows give 5 * 30
            // + 12 = 162 pixels, under the 280 cap; 10 touch rows give 672, capped to 280.
            var longest = Mathf.Min(LongestList, options.Count * Row + PanelEdges);
            // The list goes up only when it cannot fit below and there is more room above; on a
            // tie it opens downward.
            var up = below < longest && above > below;

            if (up)
            {
                list.style.top = StyleKeyword.Auto;
                // When opening up, the bottom edge is measured from the overlay's bottom, so the
                // list grows upward from just above the control.
                list.style.bottom = overlayHeight - Finite(at.yMin) + Gap;
            }
            else
            {
                list.style.top = Finite(at.yMax + Gap);
                list.style.bottom = StyleKeyword.Auto;
            }

            var available = Mathf.Min(LongestList, up ? above : below);
            // Never shorter than one row, even when the chosen side has no room left or a negative
            // amount, so the list stays usable.
            scroll.style.maxHeight = Mathf.Max(Row, available - PanelEdges);
        }

        /// <summary>Closes the list without choosing anything.</summary>
        public void Close()
        {
            if (list == null) return;
            list.RemoveFromHierarchy();
            // Clearing these makes IsOpen false and Scroll null, so a later Open builds a fresh
            // list and a fresh scroller.
            list = null;
            scroll = null;
            button.RemoveFromClassList("dropdown--active");
        }

        /// <summary>Chooses a value, closes the list, and reports the change.</summary>
        public void Choose(string value)
        {
            // The list is shut and the value set before listeners hear of the change, so a handler
            // sees a closed list with the new value.
            Close();
            Set(value);
            Changed?.Invoke(value);
        }

        /// <summary>0 while the views have not been laid out -- coordinates
        /// from an unlaid-out frame are NaN, and a NaN on a style is an
        /// error.</summary>
        static float Finite(float value) =>
            float.IsNaN(value) || float.IsInfinity(value) ? 0f : value;
    }

    /// <summary>
    /// The options menu's slider: a track and a knob in its own control,
    /// not UIToolkit's own slider.
    /// </summary>
    public sealed class SettingSlider : VisualElement
    {
        const float TrackWidth = 190f;
        readonly VisualElement hit;
        readonly VisualElement track;
        readonly VisualElement fill;
        readonly VisualElement knob;
        readonly Label readout;
        readonly Func<double, string> format;
        bool dragging;

        /// <summary>The notches a slider with no step is divided into, for
        /// the click a move makes.</summary>
        const int FreeNotches = 20;

        /// <param name="step">The notch between two values, or 0 for a
        /// continuous slider. Values are snapped to multiples of it from the
        /// minimum -- with the endpoints themselves reachable exactly -- so
        /// that what is shown and what is stored never disagree the way a
        /// continuous fraction and a float written back at a different
        /// precision can: a volume that keeps deciding it changed lowers
        /// itself 2^-53 at a time.</param>
        public SettingSlider(double minimum, double maximum, Func<double, string> format, double step = 0d)
        {
            // An empty or inverted range would divide by zero or a negative span in Set and Notch.
            if (maximum <= minimum)
                throw new ArgumentException("a slider needs a range", nameof(maximum));
            Minimum = minimum;
            Maximum = maximum;
            // A negative step is treated as 0, which makes the slider continuous.
            Step = Math.Max(0d, step);
            this.format = format ?? throw new ArgumentNullException(nameof(format));

            style.flexDirection = FlexDirection.Row;
            style.alignItems = Align.Center;

            track = new VisualElement { name = "track" };
            track.AddToClassList("slider-track");
            track.style.width = TrackWidth;
            track.style.justifyContent = Justify.Center;

            fill = new VisualElement { name = "fill" };
            fill.AddToClassList("slider-fill");
            fill.style.position = Position.Absolute;
            fill.style.left = 0;
            fill.style.top = 0;
            fill.style.bottom = 0;

            knob = new VisualElement { name = "knob" };
            knob.AddToClassList("slider-knob");
            knob.style.position = Position.Absolute;
            knob.style.top = -6f;

            track.Add(fill);
            track.Add(knob);
            // A box around the track, so a press anywhere inside it maps
            // to a value along the track.
            hit = new VisualElement { name = "track-hit" };
            hit.AddToClassList("slider-hit");
            hit.Add(track);
            Add(hit);

            readout = new Label { name = "readout" };
            readout.AddToClassList("t-body");
            readout.style.width = 44;
            readout.style.marginLeft = 10;
            readout.style.unityTextAlign = TextAnchor.MiddleRight;
            readout.style.fontSize = 12;
            readout.style.color = new Color(0.91f, 0.86f, 0.8f);
            Add(readout);

            TouchTargets.Pressable(hit);

            // The hit-box rather than the track itself, so a press in the
            // space beside the track still grabs it. The fill and knob ride
            // along.
            hit.RegisterCallback<PointerDownEvent>(e =>
            {
                dragging = true;
                // Capturing the pointer keeps move and up events arriving while the drag leaves
                // the hit-box.
                hit.CapturePointer(e.pointerId);
                Drag(Along(e.position));
            });
            hit.RegisterCallback<PointerMoveEvent>(e => { if (dragging) Drag(Along(e.position)); });
            hit.RegisterCallback<PointerUpEvent>(e =>
            {
                dragging = false;
                hit.ReleasePointer(e.pointerId);
            });
            // Losing capture any other way also ends the drag, so later moves without a press
            // change nothing.
            hit.RegisterCallback<PointerCaptureOutEvent>(_ => dragging = false);

            // Starts at the minimum so the fill, knob and readout are drawn before any value is
            // set.
            Set(minimum);
        }

        public double Minimum { get; }
        public double Maximum { get; }
        public double Step { get; }

        /// <summary>The snapped value currently shown.</summary>
        public double Value { get; private set; }

        /// <summary>What the control shows for its value: the proof gets at
        /// what is drawn with this, not the underlying value.</summary>
        public Label Readout => readout;

        /// <summary>Fires whenever a value is chosen, snapped and clamped.</summary>
        public event Action<double> Changed;

        /// <summary>Positions the knob and the readout for a value, snapping
        /// to the notch first.</summary>
        public void Set(double value)
        {
            if (Step > 0d)
                value = Minimum + Math.Round((value - Minimum) / Step) * Step;
            Value = Math.Min(Maximum, Math.Max(Minimum, value));
            var fraction = (float)((Value - Minimum) / (Maximum - Minimum));
            fill.style.width = Length.Percent(fraction * 100f);
            // The knob is pulled back by half its width, so its centre sits
            // on the fill's end rather than past it.
            knob.style.left = Length.Percent(fraction * 100f);
            knob.style.marginLeft = -4.5f;
            var shown = Value;
            // The value is copied so the readout formats the value of this call and not a later
            // one.
            MenuWords.Put(readout, () => format(shown));
        }

        /// <summary>A press's position along the track, in the track's own
        /// space.</summary>
        float Along(Vector3 position) => track.WorldToLocal((Vector2)position).x;

        /// <summary>
        /// Positions a drag against the track's measured length. A frame not
        /// yet laid out measures it at nothing (NaN, or zero): the track's
        /// set width stands in for it.
        /// </summary>
        public void Drag(float x)
        {
            var width = track.resolvedStyle.width;
            if (float.IsNaN(width) || width <= 0f) width = TrackWidth;
            // Clamping makes a press beside the track, left of it or past its end, choose the
            // nearest endpoint.
            Choose(Minimum + (Maximum - Minimum) * Mathf.Clamp01(x / width));
        }

        /// <summary>
        /// Sets a value -- snapped and clamped like a drag's -- and reports
        /// it, with a click whenever the notch changes.
        /// </summary>
        public void Choose(double value)
        {
            // A disabled slider neither moves nor reports nor clicks.
            if (!enabledInHierarchy) return;

            // The notch is taken before the change, so the click plays only when the value crosses
            // into another notch, not on every pointer move.
            var was = Notch(Value);
            Set(value);
            Changed?.Invoke(Value);
            if (Notch(Value) != was) Sounds.Play(SoundCue.UiSliderTick);
        }

        int Notch(double value)
        {
            // A continuous slider still clicks at fixed intervals. A 0..1 range gives notches 0.05
            // apart, so a drag clicks about 20 times across the track.
            var size = Step > 0d ? Step : (Maximum - Minimum) / FreeNotches;
            return (int)Math.Round((value - Minimum) / size);
        }

        /// <summary>Formats a 0..1 value as a whole percentage.</summary>
        public static string Percent(double value) =>
            (Math.Round(value * 100.0)).ToString(CultureInfo.InvariantCulture) + "%";

        /// <summary>Formats a value in seconds, to a tenth.</summary>
        public static string Seconds(double value) =>
            Math.Round(value, 1) <= 0 ? MenuWords.Say("OFF")
                                      : Math.Round(value, 1).ToString(CultureInfo.InvariantCulture) + "s";
    }

    /// <summary>
    /// The options menu's text input. Shows the current value, accepts edits,
    /// and reports them when the field loses focus or Enter is pressed.
    /// Hands the field to PhoneTyping for the on-screen keyboard.
    /// </summary>
    public sealed class SettingField : VisualElement
    {
        readonly TextField field;

        /// <summary>Field-sized, with no margins of its own.</summary>
        public SettingField()
        {
            style.width = 230;
            field = new TextField { name = "field" };
            field.AddToClassList("field");
            field.AddToClassList("t-body");
            field.style.height = 32;
            field.style.fontSize = 12;
            field.style.marginTop = 0;
            field.style.marginBottom = 0;
            field.style.marginLeft = 0;
            field.style.marginRight = 0;

            // Focus loss and Enter both commit. An Enter followed by focus loss reports the same
            // text twice.
            field.RegisterCallback<FocusOutEvent>(_ => Commit(field.value));
            field.RegisterCallback<KeyDownEvent>(e =>
            {
                if (e.keyCode == UnityEngine.KeyCode.Return || e.keyCode == UnityEngine.KeyCode.KeypadEnter)
                    Commit(field.value);
            });

            PhoneTyping.Field(field, TouchScreenKeyboardType.URL);
            Add(field);
        }

        public TextField Field => field;

        /// <summary>Fires only when committed (focus loss or Enter).</summary>
        public event Action<string> Committed;

        /// <summary>Replaces what is shown, without committing.</summary>
        public void Set(string text) => field.SetValueWithoutNotify(text ?? "");

        /// <summary>Reports the edit, unless the field is disabled.</summary>
        public void Commit(string text)
        {
            // A disabled field reports nothing, whether the edit ends by focus loss or by Enter.
            if (!enabledInHierarchy) return;
            // Listeners never receive null; a missing text arrives as an empty string.
            Committed?.Invoke(text ?? "");
        }
    }
}
