using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Badlands.Unity.Presentation
{
    /// <summary>
    /// The tutorial's shared look: a veil that opens around the spot in focus and never takes a pointer
    /// hit, a pulsing ring over that spot, and a callout with a count, title, body and footer placed
    /// beside it.
    /// </summary>
    public sealed class GuideLook
    {
        public const string DimClass = "guide__dim";
        public const string RingClass = "guide__ring";
        public const string RingLowClass = "guide__ring--low";
        public const float Pad = 8f;
        public const float Gap = 14f;
        public const float Margin = 12f;
        public const float TouchMargin = 24f;
        public const long PulseMilliseconds = 1100;
        public const string StackedClass = "guide__callout--stacked";
        public const float WordsLeast = 305f;
        public const float FootGap = 28f;

        private readonly Func<bool> quiet;
        private readonly Func<bool> showing;
        private readonly Func<Rect?> cutOut;
        private readonly float still;
        private readonly VisualElement[] dims = new VisualElement[4]; // top, bottom, left, right
        private bool settled;
        private bool crowded;
        private int generation;
        private Vector2? placedBy;
        private IVisualElementScheduledItem pulse;

        /// <param name="quiet">True when the ring should hold still rather than breathe.</param>
        /// <param name="showing">True while the guide should occupy the screen at all.</param>
        /// <param name="cutOut">
        /// The spot the veil opens around, in world space — or null to dim everything.
        /// </param>
        public GuideLook(string rootName, string fieldName, string fieldClass, Func<bool> quiet, Func<bool> showing, Func<Rect?> cutOut, float still = 0.01f)
        {
            this.quiet = quiet ?? throw new ArgumentNullException(nameof(quiet));
            this.showing = showing ?? throw new ArgumentNullException(nameof(showing));
            this.cutOut = cutOut ?? throw new ArgumentNullException(nameof(cutOut));
            this.still = still;

            // Root holds the field, then the callout; the callout is added last so it draws over
            // the veil and ring.
            Root = Element(rootName, "guide");
            Field = Element(fieldName, fieldClass);
            // Four strips frame the spot so the spot itself is left open; one strip alone could
            // not leave a hole.
            for (int b = 0; b < dims.Length; b++)
            {
                dims[b] = Element(null, DimClass);
                // The veil never takes a pointer hit.
                dims[b].pickingMode = PickingMode.Ignore;
                Field.Add(dims[b]);
            }

            Ring = Element("guide-ring", RingClass);
            // The ring is drawn over the open spot, so it must pass pointer hits through to what
            // lies below.
            Ring.pickingMode = PickingMode.Ignore;
            Field.Add(Ring);
            Root.Add(Field);
            Fill(Root);
            Fill(Field);

            Callout = Element("callout", "panel", "panel--cut", "guide__callout");
            Callout.Add(Element(null, "plate", "plate--panel-12", "depth-panel"));
            Callout.Add(Element(null, "plate", "plate--panel-12"));
            Callout.Add(Element(null, "plate", "plate--keyline", "plate--keyline-12"));

            Words = Element("words", "guide__words");
            Count = Text("count", "t-display", "t-caption", "guide__count");
            Words.Add(Count);
            Title = Text("title", "t-display", "t-gold", "guide__title");
            Words.Add(Title);
            Body = Text("body", "t-body", "guide__body");
            Words.Add(Body);
            Callout.Add(Words);

            Foot = Element("footer", "guide__foot");
            Callout.Add(Foot);
            Root.Add(Callout);

            // Both the root's and the callout's geometry feed the placement, so a change to either
            // re-places the guide.
            Root.RegisterCallback<GeometryChangedEvent>(_ => Place());
            Callout.RegisterCallback<GeometryChangedEvent>(_ => Place());
        }

        /// <summary>The guide's root element.</summary>
        public VisualElement Root
        {
            get;
        }

        /// <summary>The field holding the veil and the attention ring.</summary>
        public VisualElement Field
        {
            get;
        }

        public VisualElement Ring
        {
            get;
        }

        /// <summary>The callout holding the words and the footer.</summary>
        public VisualElement Callout
        {
            get;
        }

        public VisualElement Words
        {
            get;
        }

        public Label Count
        {
            get;
        }

        public Label Title
        {
            get;
        }

        public Label Body
        {
            get;
        }

        /// <summary>The callout's footer.</summary>
        public VisualElement Foot
        {
            get;
        }

        /// <summary>True once the callout has been placed from a measured frame.</summary>
        public bool Placed
        {
            get;
            private set;
        }

        /// <summary>
        /// Hides the callout and places it afresh, then settles it two beats later from its measured
        /// size. Nothing settles unless the guide is showing.
        /// </summary>
        public void Restart()
        {
            Placed = false;
            settled = false;
            crowded = false;
            placedBy = null;
            Callout.style.visibility = Visibility.Hidden;
            Place();
            // Bumping the generation voids the beats of any earlier Restart still waiting in the
            // scheduler.
            int shownAt = ++generation;
            Callout.schedule.Execute(() =>
            {
                // A second beat, past the first measurement.
                Callout.schedule.Execute(() =>
                {
                    // Only the latest Restart may settle, and only while the guide still shows.
                    if (shownAt == generation && showing())
                    {
                        settled = true;
                        Place();
                    }
                });
            });
        }

        /// <summary>
        /// Starts beating the attention ring every <see cref="PulseMilliseconds"/>.
        /// </summary>
        public void Pulse()
        {
            // Pausing any earlier beat first keeps a second Pulse from running two schedules at
            // once.
            pulse?.Pause();
            // The ring starts every pulse at its full state.
            Ring.RemoveFromClassList(RingLowClass);
            pulse = Ring.schedule.Execute(Beat).StartingIn(PulseMilliseconds).Every(PulseMilliseconds);
        }

        /// <summary>
        /// Stops the beat and marks the callout as unplaced; its geometry is left standing.
        /// </summary>
        public void Stop()
        {
            pulse?.Pause();
            pulse = null;
            Ring.RemoveFromClassList(RingLowClass);
            Placed = false;
        }

        /// <summary>Recomputes the veil, ring and callout from the current layout; safe to call freely.</summary>
        public void Place()
        {
            // A hidden guide leaves all geometry as it stands.
            if (!showing())
            {
                return;
            }

            Rect safe = Root.worldBound;
            Rect laidOut = Field.worldBound;

            // Until their first layout the bounds measure as nothing.
            if (!Laid(safe) || !Laid(laidOut))
            {
                return;
            }

            Rect? cut = cutOut();
            Dim(laidOut, cut);

            // The callout's local layout is read, so its size is known before it is positioned.
            Rect sheet = Callout.layout;
            if (!Laid(sheet))
            {
                return;
            }

            bool docked = Touch();
            Vector2 size = Steady(sheet.size);

            // A docked callout beside a tall spot takes the width beside it; resizing it invalidates its
            // layout, so the pass that follows does the stacking check.
            float? width = docked && cut.HasValue ? BesideWidth(safe, cut.Value) : null;
            StyleLength target = width.HasValue ? new StyleLength(width.Value) : new StyleLength(StyleKeyword.Null);
            // The width is written only on a real change; an unchanged write would still cost a
            // layout pass.
            bool resized = Callout.style.width != target;
            if (resized)
            {
                Callout.style.width = target;
            }
            Vector2 point = width.HasValue && cut.HasValue
                ? BesideAt(safe, cut.Value, width.Value)
                : Where(safe, cut, size, docked);
            // While resized, the measured size is stale, so the stacking decision waits for the
            // next pass.
            if (docked && !resized)
            {
                bool columned = Callout.ClassListContains(StackedClass);
                // Only once settled does a callout that no longer fits become crowded, and it stays so.
                if (settled && !columned && !Fits(safe, cut, new Rect(point, size)))
                {
                    crowded = true;
                }
                // Write the class only when it actually changes: each change costs a layout pass.
                bool stacked = crowded || Narrow();
                if (stacked != Callout.ClassListContains(StackedClass))
                {
                    Callout.EnableInClassList(StackedClass, stacked);
                    // Returning here leaves positioning to the layout pass the class change
                    // triggers.
                    return;
                }
            }

            Vector2 offset = point - safe.position;
            // NaN size leaves the callout's own width and height to the layout.
            Put(Callout, offset.x, offset.y, float.NaN, float.NaN);

            // Shown at once when not docked; a docked callout waits until it has settled unresized.
            if (!Placed && (!docked || (settled && !resized)))
            {
                Placed = true;
                Callout.style.visibility = new StyleEnum<Visibility>(StyleKeyword.Null);
            }
        }

        // A size within a small allowance of the last one placed with keeps the last one, so settling
        // pixels do not move the callout.
        private Vector2 Steady(Vector2 size)
        {
            // With the default still of 0.01, sizes within 0.06 of the last are treated as the
            // same.
            float near = still * 6f;
            if (placedBy.HasValue && Mathf.Abs(placedBy.Value.x - size.x) <= near && Mathf.Abs(placedBy.Value.y - size.y) <= near)
            {
                return placedBy.Value;
            }
            // A size beyond the allowance becomes the new reference.
            placedBy = size;
            return size;
        }

        /// <summary>True when the root or one of its ancestors carries the touch class.</summary>
        public bool Touch()
        {
            // Walks up to the panel's top, so a touch class anywhere above the root counts.
            for (VisualElement up = Root; up != null; up = up.parent)
            {
                if (up.ClassListContains("touch"))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The smallest clear rect that holds every given bound with <see cref="Pad"/> of room to spare,
        /// in the same order of coordinates as the first bound — or null when none is laid out yet.
        /// </summary>
        public static Rect? Around(IEnumerable<Rect> bounds)
        {
            Rect? clear = null;
            foreach (Rect bound in bounds)
            {
                // Bounds not yet laid out are skipped, so an empty or all-unlaid input returns
                // null.
                if (!Laid(bound))
                {
                    continue;
                }
                // For example, a bound of (10, 10, 50, 20) pads to (2, 2, 66, 36).
                Rect padded = Rect.MinMaxRect(bound.xMin - Pad, bound.yMin - Pad, bound.xMax + Pad, bound.yMax + Pad);
                clear = clear == null
                    ? padded
                    : Rect.MinMaxRect(
                        Mathf.Min(clear.Value.xMin, padded.xMin),
                        Mathf.Min(clear.Value.yMin, padded.yMin),
                        Mathf.Max(clear.Value.xMax, padded.xMax),
                        Mathf.Max(clear.Value.yMax, padded.yMax));
            }
            return clear;
        }

        /// <summary>
        /// Where a callout of the given <paramref name="size"/> may stand: beside the spot, or centred
        /// when there is none, held inside the safe frame at <see cref="Margin"/>.
        /// </summary>
        public static Vector2 Where(Rect safe, Rect? cut, Vector2 size)
        {
            return Beside(safe, cut, size, Margin);
        }

        /// <summary>
        /// <see cref="Where"/> for a docked callout: centred horizontally inside the touch margin, at
        /// whichever end keeps clear of the spot, farther end first; otherwise beside the spot at the
        /// touch margin.
        /// </summary>
        public static Vector2 Where(Rect safe, Rect? cut, Vector2 size, bool docked)
        {
            if (!docked)
            {
                return Where(safe, cut, size);
            }
            Rect frame = Rect.MinMaxRect(safe.xMin + TouchMargin, safe.yMin + TouchMargin, safe.xMax - TouchMargin, safe.yMax - TouchMargin);
            // The callout stays inside the frame even when it is wider than the room left by the
            // margin. When it is wider still, Within lets frame.xMin win.
            float left = Within(safe.center.x - (size.x / 2f), frame.xMin, frame.xMax - size.x);
            Vector2 top = new Vector2(left, frame.yMax - size.y);
            Vector2 bottom = new Vector2(left, frame.yMin);
            if (!cut.HasValue)
            {
                // Without a spot, the docked callout goes to the end at frame.yMax.
                return top;
            }
            Rect clear = cut.Value;
            // Drive away from the nearer bar: a spot in the upper half lands in the lower bar, and back.
            Vector2[] options = clear.center.y < frame.center.y
                ? new[] { top, bottom }
                : new[] { bottom, top };
            foreach (Vector2 point in options)
            {
                Rect band = new Rect(point, size);
                // The 0.01 allowance absorbs float error at the frame's edges.
                bool inBar = point.y >= frame.yMin - 0.01f && band.yMax <= frame.yMax + 0.01f;
                bool clearOfPad = band.yMin >= clear.yMax + Gap || band.yMax <= clear.yMin - Gap;
                if (inBar && clearOfPad)
                {
                    return point;
                }
            }
            // When neither end clears the spot by Gap, the callout falls back to the four bands at
            // the touch margin.
            return Beside(safe, cut, size, TouchMargin);
        }

        /// <summary>
        /// The width a column-docked sheet may take: the wider room on either side of the spot,
        /// down to whole pixels and clear of the touch margin. Null when the spot is no taller than
        /// half the frame, or when there is no room.
        /// </summary>
        public static float? BesideWidth(Rect safe, Rect cut)
        {
            // Only a spot taller than half the frame gets a side column. For a 600-high frame,
            // that means over 300.
            if (cut.height <= safe.height / 2f)
            {
                return null;
            }
            Rect frame = Rect.MinMaxRect(safe.xMin + TouchMargin, safe.yMin + TouchMargin, safe.xMax - TouchMargin, safe.yMax - TouchMargin);
            // For example, with frame.xMax 976, cut.xMax 600 and Gap 14, the right side gives 362.
            // The larger side wins, and the result is floored to whole pixels.
            float width = Mathf.Floor(Mathf.Max(frame.xMax - (cut.xMax + Gap), cut.xMin - Gap - frame.xMin));
            return width > 0f ? width : (float?)null;
        }

        /// <summary>Where a <see cref="BesideWidth"/> sheet of that width docks: the roomier side's edge.</summary>
        public static Vector2 BesideAt(Rect safe, Rect cut, float width)
        {
            Rect frame = Rect.MinMaxRect(safe.xMin + TouchMargin, safe.yMin + TouchMargin, safe.xMax - TouchMargin, safe.yMax - TouchMargin);
            // Ties go to the right, which matches BesideWidth's Max on equal room.
            bool right = frame.xMax - cut.xMax >= cut.xMin - frame.xMin;
            // A left-docked sheet ends Gap short of the spot's left edge.
            return new Vector2(right ? cut.xMax + Gap : cut.xMin - Gap - width, frame.yMin);
        }

        /// <summary>
        /// Where a callout lands: in one of the four bands around <paramref name="cut"/> that it fits,
        /// beside the spot before above or below it, the roomier first. When nothing fits, the roomiest
        /// band stands, clamped within the frame of a margin.
        /// </summary>
        private static Vector2 Beside(Rect safe, Rect? cut, Vector2 size, float margin)
        {
            Rect frame = Rect.MinMaxRect(safe.xMin + margin, safe.yMin + margin, safe.xMax - margin, safe.yMax - margin);
            if (!cut.HasValue)
            {
                // Without a spot the callout is centred, clamped so that it stays inside the
                // margin.
                return new Vector2(
                    Within(safe.center.x - (size.x / 2f), frame.xMin, frame.xMax - size.x),
                    Within(safe.center.y - (size.y / 2f), frame.yMin, frame.yMax - size.y));
            }

            Rect c = cut.Value;
            float offAxisX = Within(c.center.x - (size.x / 2f), frame.xMin, frame.xMax - size.x);
            float offAxisY = Within(c.center.y - (size.y / 2f), frame.yMin, frame.yMax - size.y);
            // A callout taller than the frame never fits beside the spot; one wider than it never
            // fits above or below.
            bool fitsHigh = size.y <= frame.height;
            bool fitsWide = size.x <= frame.width;
            (Vector2 point, bool fits, float roominess)[] bands =
            {
                (new Vector2(c.xMax + Gap, offAxisY), fitsHigh && c.xMax + Gap + size.x <= frame.xMax, (frame.xMax - c.xMax) / frame.width),
                (new Vector2(c.xMin - Gap - size.x, offAxisY), fitsHigh && c.xMin - Gap - size.x >= frame.xMin, (c.xMin - frame.xMin) / frame.width),
                (new Vector2(offAxisX, c.yMax + Gap), fitsWide && c.yMax + Gap + size.y <= frame.yMax, (frame.yMax - c.yMax) / frame.height),
                (new Vector2(offAxisX, c.yMin - Gap - size.y), fitsWide && c.yMin - Gap - size.y >= frame.yMin, (c.yMin - frame.yMin) / frame.height),
            };

            int pick = -1;   // the roomiest band that fits, preferring beside the spot to above/below it
            int fallback = 0; // the roomiest band regardless, for the clamp
            for (int b = 0; b < bands.Length; b++)
            {
                // The first fitting band is always taken; after that a band replaces it only
                // within the same group (sides 0–1, above/below 2–3) and only when roomier. Since
                // sides come first, a fitting side is never displaced by an above or below band.
                bool prefers = pick < 0 || ((b < 2) == (pick < 2) && bands[b].roominess > bands[pick].roominess);
                if (bands[b].fits && prefers)
                {
                    pick = b;
                }
                // Equal roominess keeps the earlier band, so ties favour the sides.
                if (bands[b].roominess > bands[fallback].roominess)
                {
                    fallback = b;
                }
            }
            if (pick >= 0)
            {
                return bands[pick].point;
            }

            Vector2 spot = bands[fallback].point;
            // Clamping pulls the roomiest band back inside the frame, even if that overlaps the
            // spot.
            return new Vector2(Within(spot.x, frame.xMin, frame.xMax - size.x), Within(spot.y, frame.yMin, frame.yMax - size.y));
        }

        /// <summary>
        /// Whether the room left for the words beside the footer's visible children is below
        /// <see cref="WordsLeast"/>.
        /// </summary>
        private bool Narrow()
        {
            IResolvedStyle frame = Callout.resolvedStyle;
            float fixedWidth = 0f;
            foreach (VisualElement child in Foot.Children())
            {
                // Hidden footer children take no room from the words.
                if (child.resolvedStyle.display != DisplayStyle.None)
                {
                    fixedWidth += child.layout.width + child.resolvedStyle.marginLeft + child.resolvedStyle.marginRight;
                }
            }
            // What remains is the callout's inner width minus FootGap and the visible footer
            // children with their margins.
            float width = Callout.layout.width - frame.paddingLeft - frame.paddingRight
                - frame.borderLeftWidth - frame.borderRightWidth - FootGap - fixedWidth;
            return width < WordsLeast;
        }

        private static bool Fits(Rect safe, Rect? cut, Rect sheet)
        {
            // A half-pixel allowance at the frame's edges keeps rounding from counting as a
            // misfit.
            if (sheet.xMin < safe.xMin - 0.5f || sheet.yMin < safe.yMin - 0.5f
                || sheet.xMax > safe.xMax + 0.5f || sheet.yMax > safe.yMax + 0.5f)
            {
                return false;
            }
            if (cut.HasValue)
            {
                Rect clear = cut.Value;
                // Shrinking the spot by half a pixel lets a callout that merely touches the spot's
                // edge still fit.
                if (sheet.Overlaps(Rect.MinMaxRect(
                        clear.xMin + 0.5f,
                        clear.yMin + 0.5f,
                        clear.xMax - 0.5f,
                        clear.yMax - 0.5f)))
                {
                    return false;
                }
            }
            return true;
        }

        private void Dim(Rect veil, Rect? cut)
        {
            float width = veil.width;
            float height = veil.height;
            if (!cut.HasValue)
            {
                // With no spot, the first strip covers the whole veil and the rest collapse to
                // zero.
                Put(dims[0], 0f, 0f, width, height);
                for (int b = 1; b < dims.Length; b++)
                {
                    Put(dims[b], 0f, 0f, 0f, 0f);
                }
                Ring.style.display = DisplayStyle.None;
                return;
            }

            // Edges are clamped into the veil, and right/bottom never fall below left/top, so no
            // strip gets a negative size.
            float spotLeft = Mathf.Clamp(cut.Value.xMin - veil.xMin, 0f, width);
            float spotTop = Mathf.Clamp(cut.Value.yMin - veil.yMin, 0f, height);
            float spotRight = Mathf.Clamp(cut.Value.xMax - veil.xMin, spotLeft, width);
            float spotBottom = Mathf.Clamp(cut.Value.yMax - veil.yMin, spotTop, height);

            // The top and bottom strips span the full width, and the side strips fill only the
            // spot's height between them, so no two overlap.
            Put(dims[0], 0f, 0f, width, spotTop);
            Put(dims[1], 0f, spotBottom, width, height - spotBottom);
            Put(dims[2], 0f, spotTop, spotLeft, spotBottom - spotTop);
            Put(dims[3], spotRight, spotTop, width - spotRight, spotBottom - spotTop);

            // The ring itself, over the cut.
            Ring.style.display = DisplayStyle.Flex;
            // The ring uses the unclamped spot, so it may extend past the veil where the strips
            // cannot.
            Put(
                Ring,
                cut.Value.xMin - veil.xMin,
                cut.Value.yMin - veil.yMin,
                cut.Value.width,
                cut.Value.height);
        }

        private void Put(VisualElement element, float left, float top, float width, float height)
        {
            Write(
                element.style.left,
                left,
                value => element.style.left = value);
            Write(
                element.style.top,
                top,
                value => element.style.top = value);
            if (!float.IsNaN(width))
            {
                Write(
                    element.style.width,
                    width,
                    value => element.style.width = value);
                Write(
                    element.style.height,
                    height,
                    value => element.style.height = value);
            }
        }

        /// <summary>
        /// Every style write dirties layout again, and each layout pass re-places the guide. Writing only
        /// on a real move — more than <c>still</c> away, or over an unset style — lets the measurements go
        /// quiet once the layout has settled.
        /// </summary>
        private void Write(StyleLength was, float now, Action<StyleLength> write)
        {
            // An unset style (keyword not Undefined) is always written, even when its stale value
            // is near the target.
            if (was.keyword != StyleKeyword.Undefined || Mathf.Abs(was.value.value - now) > still)
            {
                write(now);
            }
        }

        private static bool Laid(Rect rect)
        {
            // NaN or non-positive sizes both count as not yet laid out.
            return !float.IsNaN(rect.width) && !float.IsNaN(rect.height) && rect.width > 0f && rect.height > 0f;
        }

        private static float Within(float value, float least, float most)
        {
            // When least exceeds most, least wins.
            return Mathf.Max(least, Mathf.Min(value, most));
        }

        private void Beat()
        {
            // A quiet ring is held at its full state instead of toggling.
            if (quiet())
            {
                Ring.RemoveFromClassList(RingLowClass);
                return;
            }
            Ring.ToggleInClassList(RingLowClass);
        }

        private static VisualElement Element(string name, params string[] classes)
        {
            VisualElement element = new VisualElement { name = name };
            foreach (string value in classes)
            {
                element.AddToClassList(value);
            }
            return element;
        }

        // The root fills its layer and the veil fills the root, whatever sheet the panel carries.
        private static void Fill(VisualElement element)
        {
            element.style.position = Position.Absolute;
            element.style.left = 0f;
            element.style.top = 0f;
            element.style.right = 0f;
            element.style.bottom = 0f;
        }

        private static Label Text(string name, params string[] classes)
        {
            Label label = new Label { name = name };
            foreach (string value in classes)
            {
                label.AddToClassList(value);
            }
            return label;
        }

        /// <summary>
        /// A footer button with its label, dressed as primary or glass. The caller owns where it is
        /// anchored and how wide it stands.
        /// </summary>
        public static Button FooterButton(string name, bool primary)
        {
            Button button = new Button { name = name };
            button.AddToClassList("btn");
            Dress(button, primary);
            button.Add(Text(null, "btn__label", "t-display"));
            return button;
        }

        /// <summary>
        /// Puts a footer button in the named kind — primary or glass — with its plates, whichever it is
        /// now. Idempotent: a button already in this kind is left alone.
        /// </summary>
        public static void Dress(Button button, bool primary)
        {
            if (button == null)
            {
                throw new ArgumentNullException(nameof(button));
            }
            // A button with plates and the right kind class is returned untouched, so repeat calls
            // add no plates.
            if (button.ClassListContains(primary ? "btn--primary" : "btn--glass")
                && button.Q(className: "plate") != null)
            {
                return;
            }
            // Walking backwards keeps the indices valid while removing.
            for (int i = button.childCount - 1; i >= 0; i--)
            {
                if (button[i].ClassListContains("plate"))
                {
                    button.RemoveAt(i);
                }
            }
            button.EnableInClassList("btn--primary", primary);
            button.EnableInClassList("btn--glass", !primary);
            if (primary)
            {
                // Plates go in at the front so they draw beneath the label.
                button.Insert(
                    0,
                    Element(null, "plate", "plate--primary"));
                return;
            }
            button.Insert(
                0,
                Element(null, "plate", "plate--glass-edge"));
            button.Insert(
                1,
                Element(null, "plate", "plate--glass", "plate--inset-1"));
        }

        public static Label LabelOf(Button button)
        {
            return button.Q<Label>(className: "btn__label");
        }

        /// <summary>
        /// An empty gap element for the footer.
        /// </summary>
        public static VisualElement Spacer()
        {
            return Element(null, "guide__gap");
        }
    }
}
