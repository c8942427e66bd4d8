namespace Badlands.Unity.Menus {
    using System;
    using System.Collections.Generic;
    using Badlands.Unity.Presentation;
    using UnityEngine;
    using UnityEngine.UIElements;

    /// <summary>
    /// Every motion the shell makes between screens, and the drifting ground
    /// behind them.
    /// <para/>
    /// A transition between two doorways turns over in place. One between two
    /// screens that are neither home slides the pair sideways, in the lean
    /// <b>going back</b> names. Any other fades the arriving screen in.
    /// Elements that appear on both sides travel from their old place to their
    /// new one. The ground drifts on its own, faster while a transition runs
    /// and backwards when going back. Only <b>a machine asking for less
    /// motion</b> stops all of it.
    /// </summary>
    public sealed class MenuTransitions {
        /// <summary>Seconds a transition runs for.</summary>
        public const float Span = 0.28f;
        /// <summary>The ground's class inside a screen.</summary>
        public const string GroundClass = "ground";
        /// <summary>The ground's scroll clock.</summary>
        public const string GroundTime = "_TimeSec";
        /// <summary>How many times faster the ground drifts while a transition runs.</summary>
        public const float Quickening = 12f;
        /// <summary>The home screen; a transition to or from it does not slide.</summary>
        public const MenuScreen Home = MenuScreen.Dashboard;
        /// <summary>Points the incoming side of an exchange is lifted.</summary>
        public const float Lift = 14f;

        readonly IReadOnlyDictionary<MenuScreen, VisualElement> screens;
        readonly SharedElementRegistry shared;
        readonly Func<bool> quiet;
        readonly VisualElement layer;
        readonly List<Travel> travels = new List<Travel>();
        readonly List<VisualElement> slides = new List<VisualElement>();
        readonly List<VisualElement> fades = new List<VisualElement>();
        readonly List<VisualElement> held = new List<VisualElement>();
        readonly List<VisualElement> exchanged = new List<VisualElement>();
        MenuScreen leaving;
        MenuScreen arriving;
        float elapsed;
        float drifted;
        float span;
        bool measured;
        bool lifted;

        /// <summary>The children an exchange does not turn over: the art and
        /// the scrims above it.</summary>
        public static readonly IReadOnlyList<string> Backdrop = new[] { "art", "scrim-x", "scrim-y" };

        public MenuTransitions(
            IReadOnlyDictionary<MenuScreen, VisualElement> trees,
            SharedElementRegistry sharedElements,
            Material ground,
            VisualElement travelLayer,
            Func<bool> reduceMotion) {
            // A null tree map, registry or reduce-motion check fails here at construction; a null
            // travel layer is allowed and only stops shared elements from leaving their parents.
            screens = trees ?? throw new ArgumentNullException(nameof(trees));
            shared
                = sharedElements ?? throw new ArgumentNullException(nameof(sharedElements));
            quiet = reduceMotion ?? throw new ArgumentNullException(nameof(reduceMotion));
            layer = travelLayer;

            if (ground != null) {
                // A copy, so the drift never writes its clock into the shared asset; Dispose
                // destroys this copy and nothing else.
                Ground = new Material(ground) { name = ground.name + " (drifting)" };
            }
            // Without a ground there is nothing to hand the screens, and Dispose returns early for
            // the same reason.
            if (Ground == null) {
                return;
            }

            foreach (var entry in screens) {
                var surface = entry.Value.Q<VisualElement>(className: GroundClass);
                if (surface != null) {
                    surface.style.unityMaterial = new StyleMaterialDefinition(Ground);
                }
            }
        }

        /// <summary>Whether the ground drifts on its own clock. The shell is the
        /// clock; a screen shown on its own is a still.</summary>
        public bool Driven { get; set; }
        /// <summary>Seconds a transition runs for; nothing under a quiet setting.</summary>
        public float Duration => quiet() ? 0f : Span;
        /// <summary>Whether a transition is running.</summary>
        public bool Active { get; private set; }
        /// <summary>Whether the running transition runs back along its lean.</summary>
        public bool Backwards { get; private set; }
        /// <summary>Whether the running transition slides the pair sideways:
        /// neither side is home and the pair does not exchange.</summary>
        public bool Slides { get; private set; }
        /// <summary>Whether the running transition turns over in place, one half
        /// rising as the other falls: both sides are doorways.</summary>
        public bool Exchanges { get; private set; }
        /// <summary>Every ready element that travels between the running pair.</summary>
        public IReadOnlyList<Travel> Travelling => travels;
        /// <summary>What an exchange hides on the arriving side: the backdrop
        /// it would otherwise draw again over the leaving one's.</summary>
        public IReadOnlyList<VisualElement> Held => held;
        /// <summary>What an exchange turns over on both sides: everything but
        /// the backdrop.</summary>
        public IReadOnlyList<VisualElement> Exchanged => exchanged;

        /// <summary>Seconds the current transition has run.</summary>
        public float Elapsed => elapsed;
        /// <summary>The drifting copy of the ground material, set on every
        /// screen's ground and destroyed by <see cref="Dispose"/>; null without
        /// a ground to drift.</summary>
        public Material Ground { get; }
        /// <summary>Seconds the ground has drifted, measured the way it
        /// scrolls.</summary>
        public float Drifted => drifted;
        /// <summary>Every screen a travel moves, as measured for the current
        /// transition, in no significant order — for whatever reads them
        /// without building a UI.</summary>
        public IReadOnlyList<VisualElement> Sliding => slides;
        /// <summary>Every screen a travel fades, as measured for the current
        /// transition, in no significant order.</summary>
        public IReadOnlyList<VisualElement> Fading => fades;
        /// <summary>The distance a travel moves the screens it slides — the
        /// screen's own width, measured with the screen, zero before one has
        /// run.</summary>
        public float Across => span;

        /// <summary>
        /// Starts a travel; a call landing mid-way settles the running one
        /// first. <paramref name="back"/> names the lean it runs by.
        /// </summary>
        public void Begin(MenuScreen from, MenuScreen to, bool back) {
            // Settling first means two Begins in a row never leave the first pair half-slid, with
            // styles set by two transitions at once.
            Settle();
            // A transition to the same screen, an undriven shell, a quiet setting or an unknown
            // screen does no motion at all; only the lean is kept, so the drift still runs the
            // right way.
            if (from == to || !Driven || Duration <= 0f
                || !screens.ContainsKey(from) || !screens.ContainsKey(to)) {
                Backwards = back;
                return;
            }
            leaving = from;
            arriving = to;
            Backwards = back;
            // Exchange is decided first because a slide needs its absence: two doorways turn over
            // even when neither is home.
            Exchanges = Doorway(from) && Doorway(to);
            Slides = from != Home && to != Home && !Exchanges;
            elapsed = 0f;
            measured = false;
            Active = true;

            var departing = screens[from];
            var arrived = screens[to];
            // The pages overlay one another, so the anchor fills the overlay
            // rather than being pushed after the pages already in it.
            departing.style.display = DisplayStyle.Flex;
            // Absolute with all four edges at zero, the leaving page fills the overlay, so the
            // arriving one lays out in the same box and is not pushed below it.
            departing.style.position = Position.Absolute;
            departing.style.left = 0f;
            departing.style.top = 0f;
            departing.style.right = 0f;
            departing.style.bottom = 0f;
            // Hidden until measured.
            arrived.style.opacity = 0f;
            var overlay = arrived.parent;
            // Only a sibling drawn earlier in the same parent needs lifting; lifted remembers it
            // so Settle can put the order back.
            lifted = overlay != null && departing.parent == overlay
                && overlay.IndexOf(arrived) < overlay.IndexOf(departing);
            if (lifted) {
                // Arriving never passes under what is leaving: a page landing
                // in the next one's place lands above it for the travel.
                arrived.PlaceInFront(departing);
            }

            // Collected now, measured on the first Tick; From is the leaving element's box taken
            // before it moves.
            foreach (var key in shared.Between(from, to)) {
                var hereBefore = shared.On(from, key);
                var hereAfter = shared.On(to, key);
                // A shared element inside another one already travelling is skipped, since it
                // moves with its ancestor and would otherwise be moved twice.
                if (!Inside(hereAfter, arrivingSide: true) && !Inside(hereBefore, arrivingSide: false)) {
                    // Placement is measured on the next frame, together with
                    // the sizes both sides will have settled to; what is
                    // known now is only which element moves, over which
                    // member, and from where.
                    travels.Add(new Travel(key, hereAfter, hereBefore, hereBefore.worldBound));
                }
            }
        }

        /// <summary>Advances the drift and a running travel.</summary>
        public void Tick(float seconds) {
            Drift(seconds);
            if (!Active) {
                return;
            }
            if (!measured) {
                // Measured on the first tick after the travel began, once the
                // arriving screen has been laid out.
                Measure();
                // A plain fade keeps the arriving screen at zero so Apply can ease it in; slides
                // and exchanges show it whole and animate its children instead.
                if (Slides || Exchanges) {
                    screens[arriving].style.opacity = new StyleFloat(StyleKeyword.Null);
                }
                measured = true;
            }

            // Negative time is ignored, so the transition never runs backwards in time.
            elapsed += seconds > 0f ? seconds : 0f;
            var duration = Duration;
            // A zero duration, reached when the quiet setting turns on mid-transition, jumps
            // straight to the end.
            var progress = duration <= 0f ? 1f : Mathf.Clamp01(elapsed / duration);
            if (progress >= 1f) {
                Settle();
                return;
            }
            Apply(progress);
        }

        /// <summary>Lands the running travel at its end, exactly and whole.</summary>
        public void Settle() {
            if (!Active) {
                return;
            }
            // Every inline style a transition set is cleared back to null, not to a value, so the
            // stylesheet's own rules hold again.
            foreach (var travel in travels) {
                travel.Element.style.translate = new StyleTranslate(StyleKeyword.Null);
                travel.Element.style.scale = new StyleScale(StyleKeyword.Null);
                if (travel.Went != null) {
                    travel.Went.style.visibility = new StyleEnum<Visibility>(StyleKeyword.Null);
                }
                if (travel.Home != null) {
                    travel.Spacer?.RemoveFromHierarchy();
                    // Back to the flow it came from, at its place in it.
                    travel.Element.style.position = new StyleEnum<Position>(StyleKeyword.Null);
                    travel.Element.style.left = new StyleLength(StyleKeyword.Null);
                    travel.Element.style.top = new StyleLength(StyleKeyword.Null);
                    travel.Element.style.width = new StyleLength(StyleKeyword.Null);
                    travel.Element.style.height = new StyleLength(StyleKeyword.Null);
                    travel.Home.Insert(travel.Depth, travel.Element);
                }
            }
            travels.Clear();
            foreach (var element in slides) {
                element.style.translate = new StyleTranslate(StyleKeyword.Null);
            }
            foreach (var element in fades) {
                element.style.opacity = new StyleFloat(StyleKeyword.Null);
            }
            foreach (var element in held) {
                element.style.visibility = new StyleEnum<Visibility>(StyleKeyword.Null);
            }
            foreach (var element in exchanged) {
                element.style.opacity = new StyleFloat(StyleKeyword.Null);
                element.style.marginTop = new StyleLength(StyleKeyword.Null);
            }
            slides.Clear();
            fades.Clear();
            held.Clear();
            exchanged.Clear();

            // Both screens must still be in the map, which Begin checked before setting Active.
            var departing = screens[leaving];
            var arrived = screens[arriving];
            departing.style.opacity = new StyleFloat(StyleKeyword.Null);
            arrived.style.opacity = new StyleFloat(StyleKeyword.Null);
            departing.style.position = new StyleEnum<Position>(StyleKeyword.Null);
            departing.style.left = new StyleLength(StyleKeyword.Null);
            departing.style.top = new StyleLength(StyleKeyword.Null);
            departing.style.right = new StyleLength(StyleKeyword.Null);
            departing.style.bottom = new StyleLength(StyleKeyword.Null);
            departing.style.display = DisplayStyle.None;
            arrived.style.display = DisplayStyle.Flex;
            // The arriving screen goes back behind the leaving one, restoring the sibling order
            // the overlay had before Begin.
            if (lifted) {
                // Back in its overlay, in the place the screens share.
                arrived.PlaceBehind(departing);
                lifted = false;
            }
            elapsed = 0f;
            measured = false;
            Active = false;
        }

        /// <summary>Returns the ground's drift to zero.</summary>
        public void Still() {
            drifted = 0f;
            Ground?.SetFloat(GroundTime, 0f);
        }

        /// <summary>
        /// Hands every surface back and takes the material the shell drifted
        /// with. The material must never be released while a panel still
        /// resolves to it, so the surfaces are cleared first.
        /// </summary>
        public void Dispose() {
            // Without a ground no surface was given a material, so there is nothing to clear or
            // destroy.
            if (Ground == null) {
                return;
            }
            foreach (var entry in screens) {
                var surface = entry.Value.Q<VisualElement>(className: GroundClass);
                if (surface != null) {
                    surface.style.unityMaterial = StyleKeyword.Null;
                }
            }
            // Destroy is deferred and allowed only in play; in the editor DestroyImmediate is the
            // call that works.
            if (Application.isPlaying) {
                UnityEngine.Object.Destroy(Ground);
            } else {
                UnityEngine.Object.DestroyImmediate(Ground);
            }
        }

        /// <summary>One element that travels, with where it came from and
        /// where it rests while away; exposed so a paused transition can be
        /// reported without being stepped.</summary>
        public readonly struct Travel {
            internal Travel(string key, VisualElement element, VisualElement went, Rect from)
                : this(key, element, went, from, null, -1, null, Vector2.zero, Vector2.one) {
            }

            private Travel(string key, VisualElement element, VisualElement went, Rect from,
                VisualElement home, int depth, VisualElement spacer, Vector2 offset, Vector2 scale) {
                Key = key;
                Element = element;
                Went = went;
                From = from;
                Home = home;
                Depth = depth;
                Spacer = spacer;
                Offset = offset;
                Scale = scale;
            }

            public string Key { get; }
            public VisualElement Element { get; }
            public VisualElement Went { get; }
            public Rect From { get; }
            /// <summary>The parent it was lifted out of and returns to; null
            /// while it has not been lifted onto the layer.</summary>
            public VisualElement Home { get; }
            /// <summary>Its index in that parent.</summary>
            public int Depth { get; }
            /// <summary>What holds its place in the parent while it is
            /// away — an invisible stand-in of its size — and leaves with it.</summary>
            public VisualElement Spacer { get; }
            /// <summary>The translation it starts the travel at; it eases to zero.</summary>
            public Vector2 Offset { get; }
            /// <summary>The scale it starts the travel at; it eases to one.</summary>
            public Vector2 Scale { get; }

            internal Travel Lifted(VisualElement home, int depth, VisualElement spacer, Vector2 offset, Vector2 scale) {
                return new Travel(Key, Element, Went, From, home, depth, spacer, offset, scale);
            }
        }

        void Measure() {
            // Positions on the layer are relative to the layer's own corner, so world boxes are
            // shifted by it; without a layer nothing is lifted and the origin is unused.
            var origin = layer == null ? Vector2.zero : layer.worldBound.position;
            if (Slides) {
                Sort();
            } else if (Exchanges) {
                Hold(screens[arriving], arrivingSide: true);
                Hold(screens[leaving], arrivingSide: false);
            }
            for (var i = 0; i < travels.Count; i++) {
                var travel = travels[i];
                var from = travel.From;
                var to = travel.Element.worldBound;
                // A zero-sized box on either side would divide by zero in the scale, so such an
                // element stays in its parent and does not travel.
                if (layer != null && Measurable(from) && Measurable(to)) {
                    // The square root of the area ratio: the element starts at
                    // the size it had on the leaving side and eases to its own.
                    var factor = Mathf.Sqrt(
                        (from.width / to.width) * (from.height / to.height));
                    var home = travel.Element.parent;
                    var depth = home.IndexOf(travel.Element);
                    // An invisible stand-in of the element's own measured size
                    // holds its place — the sibling a flex layout measures —
                    // while the element itself travels on the layer. It
                    // leaves again when the element settles back.
                    var held = new VisualElement { name = travel.Element.name + " (away)", pickingMode = PickingMode.Ignore };
                    held.style.width = to.width;
                    held.style.height = to.height;
                    held.style.flexShrink = 0f;
                    travel.Element.style.position = new StyleEnum<Position>(Position.Absolute);
                    travel.Element.style.left = to.x - origin.x;
                    travel.Element.style.top = to.y - origin.y;
                    travel.Element.style.width = to.width;
                    travel.Element.style.height = to.height;
                    layer.Add(travel.Element);
                    home.Insert(depth, held);
                    if (travel.Went != null) {
                        travel.Went.style.visibility = new StyleEnum<Visibility>(Visibility.Hidden);
                    }
                    // The offset is the centre-to-centre distance, so with a scale around the
                    // centre the element starts exactly over its old box.
                    travels[i] = travel.Lifted(home, depth, held, from.center - to.center, new Vector2(factor, factor));
                }
            }
        }

        void Sort() {
            span = 0f;
            // The arriving screen's width is preferred; the leaving one's is used when the
            // arriving has not laid out, and zero turns the slide into no movement.
            if (screens[arriving].worldBound.width > 0f) {
                span = screens[arriving].worldBound.width;
            } else if (screens[leaving].worldBound.width > 0f) {
                span = screens[leaving].worldBound.width;
            }
            Sort(screens[arriving]);
            Sort(screens[leaving]);
        }

        void Sort(VisualElement tree) {
            // A screen with one child is treated as a wrapper, and its body's children are what
            // slide or fade.
            var body = tree.childCount == 1 ? tree[0] : tree;
            foreach (var child in body.Children()) {
                // Children laid over the screen fade in place, while children in the flow slide
                // with it.
                if (child.resolvedStyle.position == Position.Absolute) {
                    fades.Add(child);
                } else {
                    slides.Add(child);
                }
            }
        }

        /// <summary>The doorways: landing and account naming, the screens a
        /// player meets first.</summary>
        static bool Doorway(MenuScreen screen) {
            return screen == MenuScreen.Login || screen == MenuScreen.Register;
        }

        /// <summary>
        /// Splits a screen's children for an exchange: everything but the
        /// backdrop turns over, and on the arriving side the backdrop is
        /// hidden so the leaving one's holds; see <see cref="Backdrop"/>.
        /// </summary>
        void Hold(VisualElement tree, bool arrivingSide) {
            var body = tree.childCount == 1 ? tree[0] : tree;
            foreach (var child in body.Children()) {
                var held = false;
                foreach (var name in Backdrop) {
                    // Matched by element name against Backdrop, so a renamed backdrop child turns
                    // over with the rest.
                    held |= child.name == name;
                }
                if (!held) {
                    exchanged.Add(child);
                } else if (arrivingSide) {
                    child.style.visibility = new StyleEnum<Visibility>(Visibility.Hidden);
                    this.held.Add(child);
                }
            }
        }

        bool Arriving(VisualElement element) {
            for (var scan = element; scan != null; scan = scan.parent) {
                // Ancestry is checked because a travelling element has been moved to the layer and
                // is no longer under its screen.
                if (ReferenceEquals(scan, screens[arriving])) {
                    return true;
                }
            }
            return false;
        }

        bool Inside(VisualElement element, bool arrivingSide) {
            foreach (var travel in travels) {
                var side = arrivingSide ? travel.Element : travel.Went;
                // The search starts at the parent, so an element is never counted as inside
                // itself.
                for (var scan = element?.parent; scan != null; scan = scan.parent) {
                    if (ReferenceEquals(scan, side)) {
                        return true;
                    }
                }
            }
            return false;
        }

        static bool Measurable(Rect box) {
            return box.width > 0f && box.height > 0f;
        }

        void Apply(float progress) {
            var eased = Eased(progress);
            if (Slides) {
                // The pair slides, and what belongs to one screen enters from
                // the same side the screen does, while what is laid over it
                // stays in place: the arriving side's fades in.
                var across = Backwards ? -span : span;
                foreach (var element in slides) {
                    // Arriving content starts one width away and eases to zero; leaving content
                    // eases out one width the other way. Going back flips the sign so both enter
                    // from the left.
                    var moved = Arriving(element) ? (1f - eased) * across : -eased * across;
                    element.style.translate = new Translate(moved, 0f);
                }
                foreach (var element in fades) {
                    element.style.opacity = Arriving(element) ? eased : 1f;
                }
            } else if (Exchanges) {
                // What does not travel turns over in the one place: the
                // leaving side rises and fades in the first half, the
                // arriving side lifts into place in the second.
                var leaving = Eased(Mathf.Clamp01(progress * 2f));
                var arriving = Eased(Mathf.Clamp01(progress * 2f - 1f));
                foreach (var element in exchanged) {
                    var incoming = Arriving(element);
                    element.style.opacity = incoming ? arriving : 1f - leaving;
                    // Each enters where it will rest: the leaving side rises
                    // from where it stands, the arriving side lifts into place.
                    element.style.marginTop = incoming
                        ? (1f - arriving) * Lift : leaving * Lift;
                }
            } else {
                // Nothing slides or turns over: the leaving screen stays where
                // it stands and the arriving one fades in over it.
                screens[leaving].style.opacity = 1f;
                screens[arriving].style.opacity = eased;
            }
            foreach (var travel in travels) {
                var offset = Vector2.Lerp(travel.Offset, Vector2.zero, eased);
                var scale = Vector2.Lerp(travel.Scale, Vector2.one, eased);
                travel.Element.style.translate = new Translate(offset.x, offset.y);
                travel.Element.style.scale = new Scale(scale);
            }
        }

        void Drift(float seconds) {
            // The drift advances only on the shell's own clock, never when quiet or for zero or
            // negative time.
            if (Ground == null || !Driven || quiet() || seconds <= 0f) {
                return;
            }
            // Forward hastens the drift; back runs it at the same speed the
            // other way, which is what makes a return land where the
            // going-forward drift left the world. Only a machine asking for
            // less motion stops it.
            drifted += seconds * (Active ? (Backwards ? -Quickening : Quickening) : 1f);
            Ground.SetFloat(GroundTime, drifted);
        }

        static float Eased(float progress) {
            // Smoothstep: zero and one map to themselves with zero slope, and 0.5 stays at 0.5.
            return progress * progress * (3f - 2f * progress);
        }
    }
}
