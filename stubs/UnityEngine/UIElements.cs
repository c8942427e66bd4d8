// Stands in for the Unity engine: the UI Toolkit element tree, queries, a simple layout, panels, focus and the scheduler.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UnityEngine.UIElements
{
    public enum PickingMode { Position, Ignore }
    /// <summary>
    /// Flags are kept only: in this stub no hint changes how anything is drawn or batched, while
    /// Unity uses them to choose its rendering paths.
    /// </summary>
    public enum UsageHints { None = 0, DynamicTransform = 1, GroupTransform = 2, MaskContainer = 4, DynamicColor = 8, DynamicPostProcessing = 16, LargePixelCoverage = 32 }
    public enum ContextType { Player, Editor }
    public enum LanguageDirection { Inherit, LTR, RTL }

    public interface IEventHandler
    {
        void SendEvent(EventBase e);
        bool HasTrickleDownHandlers();
        bool HasBubbleUpHandlers();
    }
    public interface ITransform { Vector3 position { get; set; } Quaternion rotation { get; set; } Vector3 scale { get; set; } Matrix4x4 matrix { get; } }
    public interface IExperimentalFeatures { Experimental.ITransitionAnimations animation { get; } }

    public class Focusable : CallbackEventHandler
    {
        public virtual bool focusable { get; set; }
        public int tabIndex { get; set; }
        public bool delegatesFocus { get; set; }
        public virtual bool canGrabFocus => focusable && this is VisualElement v && v.panel != null && v.enabledInHierarchy && v.IsShown();
        public virtual FocusController focusController => (this as VisualElement)?.panel?.focusController;
        public virtual void Focus()
        {
            var target = this;
            if (delegatesFocus && this is VisualElement v) target = v.Query<VisualElement>().Where(c => c != v && c.canGrabFocus).First() ?? this;
            if (target.canGrabFocus) focusController?.SwitchFocus(target);
        }
        public virtual void Blur() { if (focusController?.focusedElement == this) focusController.SwitchFocus(null); }
    }

    public class FocusController
    {
        internal readonly Panel panel;
        internal FocusController(Panel p) { panel = p; }
        public Focusable focusedElement { get; private set; }
        // The event is left out of focus navigation; nothing here moves focus by itself.
        public void IgnoreEvent(EventBase e) => e.focusIgnored = true;
        internal void SwitchFocus(Focusable next)
        {
            var was = focusedElement;
            if (was == next) return;
            focusedElement = next;
            if (was is VisualElement w) { Dispatch.Send(w, new FocusOutEvent { relatedTarget = next }); Dispatch.Send(w, new BlurEvent { relatedTarget = next }); }
            if (next is VisualElement n) { Dispatch.Send(n, new FocusInEvent { relatedTarget = was }); Dispatch.Send(n, new FocusEvent { relatedTarget = was }); }
        }
    }

    public interface IPanel
    {
        VisualElement visualTree { get; }
        FocusController focusController { get; }
        ContextType contextType { get; }
        float scaledPixelsPerPoint { get; }
        VisualElement Pick(Vector2 point);
        VisualElement PickAll(Vector2 point, List<VisualElement> picked);
        bool isDirty { get; }
    }

    sealed class Panel : IPanel
    {
        internal static readonly List<Panel> All = new List<Panel>();
        internal readonly PanelSettings settings;
        public VisualElement visualTree { get; }
        public FocusController focusController { get; }
        /// <summary>
        /// In this stub every panel reports a Player context, a scale of one point per pixel and a
        /// clean state, whatever the PanelSettings say; Unity derives the scale from the panel's
        /// scale mode and the screen, and reports isDirty as true while a repaint or layout is
        /// pending.
        /// </summary>
        public ContextType contextType => ContextType.Player;
        public float scaledPixelsPerPoint => 1f;
        public bool isDirty => false;
        internal Panel(PanelSettings s)
        {
            settings = s; focusController = new FocusController(this);
            visualTree = new VisualElement { name = (s != null ? s.name : "Panel") + "-root", pickingMode = PickingMode.Ignore };
            visualTree.ownPanel = this;
            All.Add(this);
        }
        internal static Panel For(PanelSettings s) => All.FirstOrDefault(p => p.settings == s && (s != null || p.settings is null)) ?? new Panel(s);
        public VisualElement Pick(Vector2 point) => Pick(visualTree, point);
        static VisualElement Pick(VisualElement e, Vector2 point)
        {
            if (!e.IsShown()) return null;
            var kids = e.hierarchy.Children().ToList();
            for (int i = kids.Count - 1; i >= 0; i--) { var hit = Pick(kids[i], point); if (hit != null) return hit; }
            return e.pickingMode == PickingMode.Position && e.worldBound.Contains(point) ? e : null;
        }
        public VisualElement PickAll(Vector2 point, List<VisualElement> picked)
        {
            picked?.Clear();
            foreach (var e in visualTree.Query<VisualElement>().ToList()) if (e.IsShown() && e.pickingMode == PickingMode.Position && e.worldBound.Contains(point)) picked?.Add(e);
            picked?.Reverse();
            return Pick(point);
        }
    }

    public class VisualElement : Focusable, ITransform, IExperimentalFeatures
    {
        static readonly VisualElement[] None = new VisualElement[0];
        internal readonly List<VisualElement> kids = new List<VisualElement>();
        internal readonly List<string> classes = new List<string>();
        internal Panel ownPanel;
        VisualElement parentOf;
        bool selfEnabled = true;
        Rect layoutRect;
        InlineStyle inline;
        ResolvedStyle resolved;

        public VisualElement() { }
        public enum MeasureMode { Undefined, Exactly, AtMost }
        public string name { get; set; } = "";
        public string tooltip { get; set; } = "";
        public object userData { get; set; }
        public PickingMode pickingMode { get; set; } = PickingMode.Position;
        public UsageHints usageHints { get; set; }
        public IStyle style => inline ?? (inline = new InlineStyle());
        public IResolvedStyle resolvedStyle => resolved ?? (resolved = new ResolvedStyle(this));
        public ICustomStyle customStyle { get; } = new CustomStyleSet();
        public VisualElementStyleSheetSet styleSheets => new VisualElementStyleSheetSet(this);
        public IPanel panel { get { var e = this; while (e.parentOf != null) e = e.parentOf; return e.ownPanel; } }
        // The logical parent: children added through a composite's content container name the composite.
        public VisualElement parent => parentOf?.logicalOwner ?? parentOf;
        internal VisualElement logicalOwner;
        internal bool part;   // an inner piece of a built-in control, left out of the host's view
        public virtual VisualElement contentContainer => this;
        public Hierarchy hierarchy => new Hierarchy(this);
        public IVisualElementScheduler schedule => new Scheduler(this);
        public IExperimentalFeatures experimental => this;
        Experimental.ITransitionAnimations IExperimentalFeatures.animation => new Experimental.Animations(this);
        public ITransform transform => this;
        Vector3 ITransform.position { get { var t = style.translate.value; return new Vector3(t.x.value, t.y.value, t.z); } set => style.translate = new Translate(value.x, value.y, value.z); }
        Quaternion ITransform.rotation { get => Quaternion.Euler(0, 0, style.rotate.value.angle.ToDegrees()); set => style.rotate = new Rotate(value.eulerAngles.z); }
        Vector3 ITransform.scale { get => resolvedStyle.scale; set => style.scale = new Scale(value); }
        Matrix4x4 ITransform.matrix => Matrix4x4.TRS(((ITransform)this).position, ((ITransform)this).rotation, ((ITransform)this).scale);
        public Action<MeshGenerationContext> generateVisualContent { get; set; }
        public bool enabledSelf => selfEnabled;
        public bool enabledInHierarchy => selfEnabled && (parentOf == null || parentOf.enabledInHierarchy);
        public bool visible { get => resolvedStyle.visibility == Visibility.Visible; set => style.visibility = value ? Visibility.Visible : Visibility.Hidden; }
        public bool focused => panel?.focusController.focusedElement == this;

        public void SetEnabled(bool value)
        {
            if (selfEnabled == value) return;
            selfEnabled = value;
            EnableInClassList("unity-disabled", !value);
        }

        // ---- hierarchy (Add and friends act on the content container) ----
        public int childCount => contentContainer == this ? kids.Count : contentContainer.childCount;
        public VisualElement this[int i] => contentContainer == this ? kids[i] : contentContainer[i];
        public VisualElement ElementAt(int i) => this[i];
        public IEnumerable<VisualElement> Children() => contentContainer == this ? kids.ToArray() : contentContainer.Children();
        public int IndexOf(VisualElement e) => contentContainer == this ? kids.IndexOf(e) : contentContainer.IndexOf(e);
        public void Add(VisualElement e) { if (contentContainer == this) hierarchy.Add(e); else contentContainer.Add(e); }
        public void Insert(int i, VisualElement e) { if (contentContainer == this) hierarchy.Insert(i, e); else contentContainer.Insert(i, e); }
        public void Remove(VisualElement e) { if (contentContainer == this) hierarchy.Remove(e); else contentContainer.Remove(e); }
        public void RemoveAt(int i) { if (contentContainer == this) hierarchy.RemoveAt(i); else contentContainer.RemoveAt(i); }
        public void Clear() { if (contentContainer == this) hierarchy.Clear(); else contentContainer.Clear(); }
        public void RemoveFromHierarchy() => parentOf?.hierarchy.Remove(this);
        public void BringToFront() { if (parentOf == null) return; var l = parentOf.kids; l.Remove(this); l.Add(this); }
        public void PlaceBehind(VisualElement sibling) { if (parentOf == null || sibling.parentOf != parentOf) return; var l = parentOf.kids; l.Remove(this); l.Insert(l.IndexOf(sibling), this); }
        public void PlaceInFront(VisualElement sibling) { if (parentOf == null || sibling.parentOf != parentOf) return; var l = parentOf.kids; l.Remove(this); l.Insert(l.IndexOf(sibling) + 1, this); }
        public void Sort(Comparison<VisualElement> c) { if (contentContainer == this) kids.Sort(c); else contentContainer.Sort(c); }
        public bool Contains(VisualElement child) { for (var e = child; e != null; e = e.parentOf) if (e == this) return true; return false; }
        public T GetFirstAncestorOfType<T>() where T : class { for (var e = parentOf; e != null; e = e.parentOf) if (e is T t) return t; return null; }
        public T GetFirstOfType<T>() where T : class { for (var e = this; e != null; e = e.parentOf) if (e is T t) return t; return null; }

        public struct Hierarchy
        {
            readonly VisualElement owner;
            internal Hierarchy(VisualElement o) { owner = o; }
            public VisualElement parent => owner.parentOf;
            public int childCount => owner.kids.Count;
            public VisualElement this[int i] => owner.kids[i];
            public VisualElement ElementAt(int i) => owner.kids[i];
            public int IndexOf(VisualElement e) => owner.kids.IndexOf(e);
            public IEnumerable<VisualElement> Children() => owner.kids.ToArray();
            public void Add(VisualElement e) => Insert(owner.kids.Count, e);
            public void Insert(int i, VisualElement e)
            {
                if (e == null) throw new ArgumentNullException(nameof(e));
                if (e == owner || e.Contains(owner)) throw new ArgumentException("Cannot insert an element into itself or its own child.");
                if (e.parentOf == owner) { var at = owner.kids.IndexOf(e); owner.kids.RemoveAt(at); if (at < i) i--; owner.kids.Insert(Math.Min(i, owner.kids.Count), e); return; }
                var wasPanel = e.panel;
                e.parentOf?.hierarchy.Remove(e);
                owner.kids.Insert(Math.Min(Math.Max(0, i), owner.kids.Count), e);
                e.parentOf = owner;
                var nowPanel = owner.panel;
                if (nowPanel != null && wasPanel != nowPanel) e.Attached((Panel)nowPanel, wasPanel);
            }
            public void Remove(VisualElement e)
            {
                if (e == null || e.parentOf != owner) throw new ArgumentException("This VisualElement is not my child");
                var wasPanel = e.panel;
                if (wasPanel != null && wasPanel.focusController.focusedElement is VisualElement f && e.Contains(f)) wasPanel.focusController.SwitchFocus(null);
                owner.kids.Remove(e); e.parentOf = null;
                if (wasPanel != null) e.Detached(wasPanel);
            }
            public void RemoveAt(int i) => Remove(owner.kids[i]);
            public void Clear() { foreach (var k in owner.kids.ToArray()) Remove(k); }
            public void Sort(Comparison<VisualElement> c) => owner.kids.Sort(c);
        }
        void Attached(Panel p, IPanel from)
        {
            foreach (var e in Query<VisualElement>().ToList()) Dispatch.Send(e, new AttachToPanelEvent { originPanel = from, destinationPanel = p });
        }
        void Detached(IPanel from)
        {
            foreach (var e in Query<VisualElement>().ToList()) { e.layoutRect = default; Dispatch.Send(e, new DetachFromPanelEvent { originPanel = from }); }
        }

        // ---- classes ----
        public void AddToClassList(string c) { if (!string.IsNullOrEmpty(c) && !classes.Contains(c)) classes.Add(c); }
        public void RemoveFromClassList(string c) => classes.Remove(c);
        public void ToggleInClassList(string c) { if (!classes.Remove(c)) classes.Add(c); }
        public void EnableInClassList(string c, bool on) { if (on) AddToClassList(c); else RemoveFromClassList(c); }
        public bool ClassListContains(string c) => classes.Contains(c);
        public IEnumerable<string> GetClasses() => classes.ToArray();

        // ---- queries (the element itself and all below it, in tree order) ----
        public UQueryBuilder<VisualElement> Query(string name = null, params string[] classes) => new UQueryBuilder<VisualElement>(this).Name(name).Classes(classes);
        public UQueryBuilder<VisualElement> Query(string name = null, string className = null) => new UQueryBuilder<VisualElement>(this).Name(name).Classes(className);
        public UQueryBuilder<T> Query<T>(string name = null, params string[] classes) where T : VisualElement => new UQueryBuilder<T>(this).Name(name).Classes(classes);
        public UQueryBuilder<T> Query<T>(string name = null, string className = null) where T : VisualElement => new UQueryBuilder<T>(this).Name(name).Classes(className);
        public VisualElement Q(string name = null, params string[] classes) => Query(name, classes).First();
        public VisualElement Q(string name = null, string className = null) => Query(name, className).First();
        public T Q<T>(string name = null, params string[] classes) where T : VisualElement => Query<T>(name, classes).First();
        public T Q<T>(string name = null, string className = null) where T : VisualElement => Query<T>(name, className).First();
        internal IEnumerable<VisualElement> SelfAndDescendants()
        {
            yield return this;
            foreach (var k in kids.ToArray()) foreach (var d in k.SelfAndDescendants()) yield return d;
        }

        // ---- layout and coordinates ----
        public Rect layout => layoutRect;
        internal void SetLayout(Rect r)
        {
            if (r == layoutRect) return;
            var old = layoutRect; layoutRect = r;
            if (panel != null) Dispatch.Send(this, new GeometryChangedEvent { oldRect = old, newRect = r });
        }
        internal Vector2 Offset
        {
            get
            {
                var t = style.translate.value;
                float Tx(Length l, float basis) => l.unit == LengthUnit.Percent ? basis * l.value / 100 : l.value;
                return new Vector2(Tx(t.x, layoutRect.width), Tx(t.y, layoutRect.height));
            }
        }
        /// <summary>
        /// World positions here add only layout positions, the translate offset and parent scroll
        /// shifts; rotate and scale are not applied, unlike Unity, whose worldBound and
        /// LocalToWorld go through the full world transform.
        /// </summary>
        public Rect worldBound { get { var o = WorldOrigin(); return new Rect(o.x, o.y, layoutRect.width, layoutRect.height); } }
        Vector2 WorldOrigin() => (parentOf != null ? parentOf.WorldOrigin() - parentOf.ScrollShift : Vector2.zero) + layoutRect.position + Offset;
        internal virtual Vector2 ScrollShift => Vector2.zero;
        public Rect contentRect
        {
            get
            {
                var r = resolvedStyle;
                return new Rect(r.paddingLeft + r.borderLeftWidth, r.paddingTop + r.borderTopWidth,
                    Math.Max(0, layoutRect.width - r.paddingLeft - r.paddingRight - r.borderLeftWidth - r.borderRightWidth),
                    Math.Max(0, layoutRect.height - r.paddingTop - r.paddingBottom - r.borderTopWidth - r.borderBottomWidth));
            }
        }
        public Vector2 LocalToWorld(Vector2 p) => p + WorldOrigin();
        public Rect LocalToWorld(Rect r) => new Rect(LocalToWorld(r.position), r.size);
        public Vector2 WorldToLocal(Vector2 p) => p - WorldOrigin();
        public Rect WorldToLocal(Rect r) => new Rect(WorldToLocal(r.position), r.size);
        public Vector2 ChangeCoordinatesTo(VisualElement dest, Vector2 p) => dest.WorldToLocal(LocalToWorld(p));
        public Rect ChangeCoordinatesTo(VisualElement dest, Rect r) => new Rect(ChangeCoordinatesTo(dest, r.position), r.size);
        public virtual bool Overlaps(Rect r) => new Rect(0, 0, layoutRect.width, layoutRect.height).Overlaps(r);
        /// <summary>
        /// Empty in this stub, so there is no repaint and generateVisualContent is never called; in
        /// Unity this marks the element for its next repaint.
        /// </summary>
        public void MarkDirtyRepaint() { }
        public float scaledPixelsPerPoint => panel?.scaledPixelsPerPoint ?? 1f;

        internal bool IsShown() => resolvedStyle.display != DisplayStyle.None && resolvedStyle.visibility != Visibility.Hidden;
        internal bool DisplayedSelf => !(style.display.Has && style.display.value == DisplayStyle.None);
        internal float InheritedFontSize()
        {
            for (var e = this; e != null; e = e.parentOf)
                if (e.style.fontSize.Has) return e.style.fontSize.value.unit == LengthUnit.Percent ? (e.parentOf?.InheritedFontSize() ?? 12) * e.style.fontSize.value.value / 100 : e.style.fontSize.value.value;
            return 12f;
        }
        internal Color InheritedColor() { for (var e = this; e != null; e = e.parentOf) if (e.style.color.Has) return e.style.color.value; return Color.black; }
        internal Visibility InheritedVisibility() { for (var e = this; e != null; e = e.parentOf) if (e.style.visibility.Has) return e.style.visibility.value; return Visibility.Visible; }

        /// <summary>The text the host's view shows for this element.</summary>
        internal virtual string Describe() => null;

        // ---- capture ----

        public override string ToString() => $"{GetType().Name} {name} ({string.Join(" ", classes)})";
    }

    public static class PointerId
    {
        public const int mousePointerId = 0;
        public const int invalidPointerId = -1;
    }

    public static class PointerCaptureHelper
    {
        /// <summary>
        /// One capture table is shared by all panels, so a pointer id has a single capturing
        /// handler across every panel, unlike Unity, which tracks capture per panel.
        /// </summary>
        static readonly Dictionary<int, IEventHandler> captured = new Dictionary<int, IEventHandler>();
        internal static void Reset() => captured.Clear();
        public static void CapturePointer(this IEventHandler h, int id)
        {
            if (captured.TryGetValue(id, out var was) && was == h) return;
            captured[id] = h;
            if (was is VisualElement w) Dispatch.Send(w, new PointerCaptureOutEvent { pointerId = id });
            if (h is VisualElement e) Dispatch.Send(e, new PointerCaptureEvent { pointerId = id });
        }
        public static void ReleasePointer(this IEventHandler h, int id)
        {
            if (!captured.TryGetValue(id, out var was) || was != h) return;
            captured.Remove(id);
            if (h is VisualElement e) Dispatch.Send(e, new PointerCaptureOutEvent { pointerId = id });
        }
        public static bool HasPointerCapture(this IEventHandler h, int id) => captured.TryGetValue(id, out var c) && c == h;
        public static IEventHandler GetCapturingElement(this IPanel panel, int id) => captured.TryGetValue(id, out var c) ? c : null;
        public static void ReleasePointer(this IPanel panel, int id) { if (captured.TryGetValue(id, out var c)) c.ReleasePointer(id); }
        internal static IEventHandler Capturing(int id) => captured.TryGetValue(id, out var c) ? c : null;
    }

    public static class VisualElementExtensions
    {
        public static void AddManipulator(this VisualElement e, IManipulator m) { if (m != null) { m.target = e; } }
        public static Vector2 WorldToLocal(this VisualElement e, Vector2 p) => e.WorldToLocal(p);
    }


    public struct UQueryBuilder<T> : IEnumerable<T> where T : VisualElement
    {
        readonly VisualElement root; string name; List<string> classes; List<Func<T, bool>> filters;
        public UQueryBuilder(VisualElement root) { this.root = root; name = null; classes = null; filters = null; }
        public UQueryBuilder<T> Name(string n) { if (!string.IsNullOrEmpty(n)) name = n; return this; }
        public UQueryBuilder<T> Class(string c) => Classes(c);
        public UQueryBuilder<T> Classes(params string[] cs) { if (cs != null) foreach (var c in cs) if (!string.IsNullOrEmpty(c)) (classes ?? (classes = new List<string>())).Add(c); return this; }
        public UQueryBuilder<T> Where(Func<T, bool> f) { (filters ?? (filters = new List<Func<T, bool>>())).Add(f); return this; }
        /// <summary>
        /// Children, Descendents and OfType here start a fresh query from the same root that
        /// matches the root and everything below it, dropping any name, class or Where filters set
        /// before; in Unity, Children selects only direct children, Descendents leaves out the
        /// root, and all three build on the earlier criteria.
        /// </summary>
        public UQueryBuilder<TOther> Children<TOther>(string n = null, params string[] cs) where TOther : VisualElement => new UQueryBuilder<TOther>(root).Name(n).Classes(cs);
        public UQueryBuilder<TOther> Descendents<TOther>(string n = null, params string[] cs) where TOther : VisualElement => new UQueryBuilder<TOther>(root).Name(n).Classes(cs);
        public UQueryBuilder<TOther> OfType<TOther>(string n = null, params string[] cs) where TOther : VisualElement => new UQueryBuilder<TOther>(root).Name(n).Classes(cs);
        public UQueryState<T> Build() => new UQueryState<T>(this);
        IEnumerable<T> Run()
        {
            if (root == null) yield break;
            foreach (var e in root.SelfAndDescendants())
            {
                if (!(e is T t)) continue;
                if (name != null && e.name != name) continue;
                if (classes != null && !classes.All(e.ClassListContains)) continue;
                if (filters != null && !filters.All(f => f(t))) continue;
                yield return t;
            }
        }
        public T First() => Run().FirstOrDefault();
        public T Last() => Run().LastOrDefault();
        public List<T> ToList() => Run().ToList();
        public void ToList(List<T> into) { into.Clear(); into.AddRange(Run()); }
        public void ForEach(Action<T> a) { foreach (var e in Run().ToList()) a(e); }
        public List<TResult> ForEach<TResult>(Func<T, TResult> f) => Run().Select(f).ToList();
        public IEnumerator<T> GetEnumerator() => Run().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
    public struct UQueryState<T> : IEnumerable<T> where T : VisualElement
    {
        readonly UQueryBuilder<T> q;
        internal UQueryState(UQueryBuilder<T> q) { this.q = q; }
        public T First() => q.First();
        public List<T> ToList() => q.ToList();
        public void ForEach(Action<T> a) => q.ForEach(a);
        public IEnumerator<T> GetEnumerator() => q.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // ---- style sheets and custom styles: kept, not applied ----
    public class StyleSheet : ScriptableObject { }
    public struct VisualElementStyleSheetSet
    {
        readonly VisualElement e;
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<VisualElement, List<StyleSheet>> sheets = new System.Runtime.CompilerServices.ConditionalWeakTable<VisualElement, List<StyleSheet>>();
        internal VisualElementStyleSheetSet(VisualElement e) { this.e = e; }
        List<StyleSheet> L => sheets.GetOrCreateValue(e);
        public int count => L.Count;
        public StyleSheet this[int i] => L[i];
        public void Add(StyleSheet s) { if (s != null && !L.Contains(s)) L.Add(s); }
        public bool Remove(StyleSheet s) => L.Remove(s);
        public bool Contains(StyleSheet s) => L.Contains(s);
        public void Clear() => L.Clear();
    }
    public class CustomStyleProperty<T> { public string name { get; } public CustomStyleProperty(string name) { this.name = name; } }
    public interface ICustomStyle
    {
        bool TryGetValue(CustomStyleProperty<float> p, out float v);
        bool TryGetValue(CustomStyleProperty<int> p, out int v);
        bool TryGetValue(CustomStyleProperty<bool> p, out bool v);
        bool TryGetValue(CustomStyleProperty<Color> p, out Color v);
        bool TryGetValue(CustomStyleProperty<Texture2D> p, out Texture2D v);
        bool TryGetValue(CustomStyleProperty<Sprite> p, out Sprite v);
        bool TryGetValue(CustomStyleProperty<VectorImage> p, out VectorImage v);
        bool TryGetValue(CustomStyleProperty<string> p, out string v);
    }
    /// <summary>
    /// Every lookup returns false with a default value because style sheets are never applied here;
    /// in Unity, TryGetValue returns custom USS properties from the matched style sheets, usually
    /// read in a CustomStyleResolvedEvent handler.
    /// </summary>
    sealed class CustomStyleSet : ICustomStyle
    {
        public bool TryGetValue(CustomStyleProperty<float> p, out float v) { v = 0; return false; }
        public bool TryGetValue(CustomStyleProperty<int> p, out int v) { v = 0; return false; }
        public bool TryGetValue(CustomStyleProperty<bool> p, out bool v) { v = false; return false; }
        public bool TryGetValue(CustomStyleProperty<Color> p, out Color v) { v = default; return false; }
        public bool TryGetValue(CustomStyleProperty<Texture2D> p, out Texture2D v) { v = null; return false; }
        public bool TryGetValue(CustomStyleProperty<Sprite> p, out Sprite v) { v = null; return false; }
        public bool TryGetValue(CustomStyleProperty<VectorImage> p, out VectorImage v) { v = null; return false; }
        public bool TryGetValue(CustomStyleProperty<string> p, out string v) { v = null; return false; }
    }

    // ---- scheduler: runs on the loop's clock for elements on a panel ----
    public struct TimerState { public long start; public long now; public long deltaTime => now - start; }
    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action<TimerState> a);
        IVisualElementScheduledItem Execute(Action a);
    }
    public interface IVisualElementScheduledItem
    {
        VisualElement element { get; }
        bool isActive { get; }
        void Resume();
        void Pause();
        void ExecuteLater(long delayMs);
        IVisualElementScheduledItem StartingIn(long delayMs);
        IVisualElementScheduledItem Every(long intervalMs);
        IVisualElementScheduledItem Until(Func<bool> stop);
        IVisualElementScheduledItem ForDuration(long durationMs);
    }
    readonly struct Scheduler : IVisualElementScheduler
    {
        readonly VisualElement e;
        internal Scheduler(VisualElement e) { this.e = e; }
        public IVisualElementScheduledItem Execute(Action<TimerState> a) => new ScheduledItem(e, a);
        public IVisualElementScheduledItem Execute(Action a) => new ScheduledItem(e, _ => a());
    }
    sealed class ScheduledItem : IVisualElementScheduledItem
    {
        static readonly List<ScheduledItem> live = new List<ScheduledItem>();
        static bool hooked;
        internal static long Now => (long)(Time.unscaledTimeAsDouble * 1000);
        readonly Action<TimerState> run;
        long start, next, interval, end = long.MaxValue, last;
        bool repeats;
        Func<bool> until;
        public VisualElement element { get; }
        public bool isActive { get; private set; }
        internal ScheduledItem(VisualElement e, Action<TimerState> run)
        {
            element = e; this.run = run;
            if (!hooked) { hooked = true; PlayerLoop.PanelUpdate += Tick; }
            start = last = next = Now; Resume();
        }
        internal static void Reset() => live.Clear();
        public void Resume() { if (!isActive) { isActive = true; live.Add(this); } }
        public void Pause() { if (isActive) { isActive = false; live.Remove(this); } }
        public void ExecuteLater(long delay) { next = Now + delay; Resume(); }
        public IVisualElementScheduledItem StartingIn(long delay) { next = start + delay; return this; }
        public IVisualElementScheduledItem Every(long ms) { interval = Math.Max(0, ms); repeats = true; return this; }
        public IVisualElementScheduledItem Until(Func<bool> stop) { until = stop; return this; }
        public IVisualElementScheduledItem ForDuration(long ms) { end = start + ms; return this; }
        static void Tick()
        {
            var now = Now;
            foreach (var item in live.ToArray())
            {
                if (!item.isActive || item.element.panel == null || now < item.next) continue;
                if ((item.until != null && item.until()) || now > item.end) { item.Pause(); continue; }
                var state = new TimerState { start = item.last, now = now };
                item.last = now;
                try { item.run(state); } catch (Exception ex) { Debug.LogException(ex); }
                if (item.repeats || item.until != null || item.end != long.MaxValue) item.next = now + item.interval;
                else item.Pause();
            }
        }
    }

    /// <summary>Places the tree of each panel once a frame: absolute boxes by their offsets, flow children stacked along the flex direction.</summary>
    static class Layout
    {
        static bool hooked;
        internal static void Hook() { if (!hooked) { hooked = true; PlayerLoop.PanelUpdate += Run; } }
        internal static void Run()
        {
            foreach (var p in Panel.All.ToArray())
            {
                p.visualTree.SetLayout(new Rect(0, 0, Screen.width, Screen.height));
                Place(p.visualTree);
            }
        }
        static float Px(StyleLength s, float basis, float fallback) => !s.Has || s.value.IsAuto() || s.value.IsNone() ? fallback : s.value.unit == LengthUnit.Percent ? basis * s.value.value / 100 : s.value.value;
        /// <summary>
        /// Only inline style is read, and children are stacked in order along the main axis:
        /// reverse directions are placed forward, and flex grow, shrink, wrap, justify and align
        /// are ignored. Unity's Yoga-based flex layout also applies style sheets and all of these
        /// properties.
        /// </summary>
        static void Place(VisualElement e)
        {
            var r = e.layout; var st = e.style;
            var inner = e.contentRect;
            var row = st.flexDirection.Has && (st.flexDirection.value == FlexDirection.Row || st.flexDirection.value == FlexDirection.RowReverse);
            float cursor = row ? inner.x : inner.y;
            foreach (var k in e.hierarchy.Children())
            {
                var ks = k.style;
                if (!k.DisplayedSelf) { k.SetLayout(new Rect(0, 0, 0, 0)); continue; }
                float ml = Px(ks.marginLeft, r.width, 0), mr = Px(ks.marginRight, r.width, 0), mt = Px(ks.marginTop, r.width, 0), mb = Px(ks.marginBottom, r.width, 0);
                var abs = ks.position.Has && ks.position.value == Position.Absolute;
                float L = Px(ks.left, r.width, float.NaN), R = Px(ks.right, r.width, float.NaN), T = Px(ks.top, r.height, float.NaN), B = Px(ks.bottom, r.height, float.NaN);
                float w = Px(ks.width, r.width, float.NaN), h = Px(ks.height, r.height, float.NaN);
                if (float.IsNaN(w)) w = abs ? (!float.IsNaN(L) && !float.IsNaN(R) ? r.width - L - R : Natural(k, true)) : row ? Natural(k, true) : inner.width - ml - mr;
                if (float.IsNaN(h)) h = abs ? (!float.IsNaN(T) && !float.IsNaN(B) ? r.height - T - B : Natural(k, false)) : !row ? Natural(k, false) : inner.height - mt - mb;
                w = Clamp(w, Px(ks.minWidth, r.width, 0), Px(ks.maxWidth, r.width, float.MaxValue));
                h = Clamp(h, Px(ks.minHeight, r.height, 0), Px(ks.maxHeight, r.height, float.MaxValue));
                float x, y;
                if (abs)
                {
                    x = !float.IsNaN(L) ? L + ml : !float.IsNaN(R) ? r.width - R - w - mr : inner.x + ml;
                    y = !float.IsNaN(T) ? T + mt : !float.IsNaN(B) ? r.height - B - h - mb : inner.y + mt;
                }
                else if (row) { x = cursor + ml; y = inner.y + mt; cursor = x + w + mr; }
                else { x = inner.x + ml; y = cursor + mt; cursor = y + h + mb; }
                if (!abs) { if (!float.IsNaN(L)) x += L; if (!float.IsNaN(T)) y += T; }
                k.SetLayout(new Rect(x, y, Math.Max(0, w), Math.Max(0, h)));
                Place(k);
            }
        }
        static float Clamp(float v, float min, float max) => Math.Max(min, Math.Min(max, v));
        // Size without a set one: text by fixed glyph metrics, containers by their flow children.
        static float Natural(VisualElement e, bool width)
        {
            var st = e.style;
            var own = width ? st.width : st.height;
            if (own.Has && own.value.unit == LengthUnit.Pixel && !own.value.IsAuto()) return own.value.value;
            float pad = width ? Px(st.paddingLeft, 0, 0) + Px(st.paddingRight, 0, 0) : Px(st.paddingTop, 0, 0) + Px(st.paddingBottom, 0, 0);
            if (e is TextElement t && !string.IsNullOrEmpty(t.text)) { var size = t.MeasureTextSize(t.text, 0, VisualElement.MeasureMode.Undefined, 0, VisualElement.MeasureMode.Undefined); return (width ? size.x : size.y) + pad; }
            var row = st.flexDirection.Has && (st.flexDirection.value == FlexDirection.Row || st.flexDirection.value == FlexDirection.RowReverse);
            float total = 0;
            foreach (var k in e.hierarchy.Children())
            {
                if (!k.DisplayedSelf || (k.style.position.Has && k.style.position.value == Position.Absolute)) continue;
                var n = Natural(k, width) + (width ? Px(k.style.marginLeft, 0, 0) + Px(k.style.marginRight, 0, 0) : Px(k.style.marginTop, 0, 0) + Px(k.style.marginBottom, 0, 0));
                total = (row == width) ? total + n : Math.Max(total, n);
            }
            return total + pad;
        }
    }

    public static class RuntimePanelUtils
    {
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screen) => new Vector2(screen.x, Screen.height - screen.y) / (panel?.scaledPixelsPerPoint ?? 1f);
    }
}
