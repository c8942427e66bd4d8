// Stands in for the Unity engine: UI Toolkit controls, documents, panel settings, vector drawing (drawn nowhere) and host input to elements.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UnityEngine.UIElements
{
    public enum ScrollViewMode { Vertical, Horizontal, VerticalAndHorizontal }
    public enum ScrollerVisibility { Auto, AlwaysVisible, Hidden }
    public enum TouchScrollBehavior { Unrestricted, Elastic, Clamped }
    public enum SliderDirection { Horizontal, Vertical }
    public enum PanelScaleMode { ConstantPixelSize, ConstantPhysicalSize, ScaleWithScreenSize }
    public enum PanelScreenMatchMode { MatchWidthOrHeight, Shrink, Expand }
    public enum PanelRenderMode { ScreenSpaceOverlay, WorldSpace }

    public class TextElement : VisualElement, INotifyValueChanged<string>
    {
        public static readonly string ussClassName = "unity-text-element";
        string content = "";
        public TextElement() { AddToClassList(ussClassName); }
        public virtual string text
        {
            get => content;
            set
            {
                value = value ?? "";
                if (content == value) return;
                var was = content; content = value;
                if (panel != null) Dispatch.Send(this, ChangeEvent<string>.GetPooled(was, value));
            }
        }
        string INotifyValueChanged<string>.value { get => text; set => text = value; }
        public void SetValueWithoutNotify(string v) => content = v ?? "";
        public bool enableRichText { get; set; } = true;
        /// <summary>
        /// Each read gives a fresh selection object whose settings are lost and whose methods do
        /// nothing, so HasSelection is always false. Unity keeps the selection state on the
        /// element.
        /// </summary>
        public ITextSelection selection => new TextSelection();
        // Fixed glyph metrics: every character 0.55 em wide, lines 1.2 em high.
        public Vector2 MeasureTextSize(string textToMeasure, float width, MeasureMode widthMode, float height, MeasureMode heightMode)
        {
            var size = resolvedStyle.fontSize;
            var lines = (textToMeasure ?? "").Replace("\r", "").Split('\n');
            var plain = lines.Select(l => System.Text.RegularExpressions.Regex.Replace(l, "<[^>]*>", "")).ToArray();
            var w = plain.Length == 0 ? 0 : plain.Max(l => l.Length) * size * 0.55f;
            var count = plain.Length;
            // The height arguments are ignored, and markup is stripped even when rich text is off,
            // unlike Unity. Wrapping splits each line by width: a 10-character line at size 20 is
            // 110 wide, so at width 50 it takes 3 lines, 72 high.
            if (widthMode != MeasureMode.Undefined && width > 0 && w > width && (!style.whiteSpace.Has || style.whiteSpace.value != WhiteSpace.NoWrap))
            { count = plain.Sum(l => Math.Max(1, (int)Math.Ceiling(l.Length * size * 0.55f / width))); w = width; }
            return new Vector2(w, count * size * 1.2f);
        }
        public Vector2 MeasureTextSize(string textToMeasure, float width, UnityEngine.UIElements.MeasureMode widthMode, float height, UnityEngine.UIElements.MeasureMode heightMode) =>
            MeasureTextSize(textToMeasure, width, (VisualElement.MeasureMode)widthMode, height, (VisualElement.MeasureMode)heightMode);
        internal override string Describe() => text;
    }
    public enum MeasureMode { Undefined, Exactly, AtMost }
    public interface ITextSelection { bool isSelectable { get; set; } int cursorIndex { get; set; } int selectIndex { get; set; } void SelectAll(); void SelectNone(); void SelectRange(int a, int b); bool HasSelection(); }
    sealed class TextSelection : ITextSelection
    {
        public bool isSelectable { get; set; }
        public int cursorIndex { get; set; }
        public int selectIndex { get; set; }
        public void SelectAll() { }
        public void SelectNone() { }
        public void SelectRange(int a, int b) { }
        public bool HasSelection() => false;
    }

    public class Label : TextElement
    {
        public new static readonly string ussClassName = "unity-label";
        public Label() : this("") { }
        public Label(string text) { AddToClassList(ussClassName); this.text = text; }
    }

    public class Button : TextElement
    {
        public new static readonly string ussClassName = "unity-button";
        Clickable click;
        public Button() : this(null) { }
        public Button(Action clickEvent) { AddToClassList(ussClassName); focusable = true; clickable = new Clickable(clickEvent); }
        public Clickable clickable
        {
            get => click;
            set { if (click != null) click.target = null; click = value; if (click != null) click.target = this; }
        }
        public event Action clicked { add => click.clicked += value; remove => click.clicked -= value; }
    }

    public class Image : VisualElement
    {
        public static readonly string ussClassName = "unity-image";
        public Image() { AddToClassList(ussClassName); }
        public Texture image { get; set; }
        public Sprite sprite { get; set; }
        public VectorImage vectorImage { get; set; }
        public ScaleMode scaleMode { get; set; } = ScaleMode.ScaleToFit;
        public Rect uv { get; set; } = new Rect(0, 0, 1, 1);
    }

    public class Scroller : VisualElement
    {
        float v;
        public Scroller() { }
        public Scroller(float low, float high, Action<float> changed, SliderDirection d = SliderDirection.Vertical) { lowValue = low; highValue = high; valueChanged += changed; direction = d; }
        public float lowValue { get; set; }
        public float highValue { get; set; } = 100;
        public float value { get => v; set { var c = Mathf.Clamp(value, Math.Min(lowValue, highValue), Math.Max(lowValue, highValue)); if (c == v) return; v = c; valueChanged?.Invoke(v); } }
        public SliderDirection direction { get; set; }
        public event Action<float> valueChanged;
        /// <summary>
        /// This slider is a separate one that never follows or drives the scroller's value, unlike
        /// Unity's, which is the scroller's own track.
        /// </summary>
        public Slider slider { get; } = new Slider();
    }

    public class ScrollView : VisualElement
    {
        public static readonly string ussClassName = "unity-scroll-view";
        readonly VisualElement viewport, content;
        Vector2 offset;
        public ScrollView() : this(ScrollViewMode.Vertical) { }
        public ScrollView(ScrollViewMode mode)
        {
            AddToClassList(ussClassName);
            viewport = new VisualElement { name = "unity-content-viewport" };
            content = new VisualElement { name = "unity-content-container" };
            content.logicalOwner = this; viewport.logicalOwner = this;
            hierarchy.Add(viewport); viewport.hierarchy.Add(content);
            verticalScroller = new Scroller(0, 0, v => scrollOffset = new Vector2(scrollOffset.x, v)) { name = "unity-vertical-scroller" };
            horizontalScroller = new Scroller(0, 0, v => scrollOffset = new Vector2(v, scrollOffset.y), SliderDirection.Horizontal) { name = "unity-horizontal-scroller" };
            this.mode = mode;
        }
        public override VisualElement contentContainer => content;
        public VisualElement contentViewport => viewport;
        public Scroller verticalScroller { get; }
        public Scroller horizontalScroller { get; }
        public ScrollViewMode mode { get; set; }
        public ScrollerVisibility verticalScrollerVisibility { get; set; }
        public ScrollerVisibility horizontalScrollerVisibility { get; set; }
        public Vector2 scrollOffset
        {
            get => offset;
            set
            {
                var max = new Vector2(Math.Max(0, content.layout.width - viewport.layout.width), Math.Max(0, content.layout.height - viewport.layout.height));
                offset = new Vector2(Mathf.Clamp(value.x, 0, max.x), Mathf.Clamp(value.y, 0, max.y));
                verticalScroller.highValue = max.y; horizontalScroller.highValue = max.x;
                verticalScroller.SetQuiet(offset.y); horizontalScroller.SetQuiet(offset.x);
            }
        }
        internal override Vector2 ScrollShift => Vector2.zero;
        public void ScrollTo(VisualElement child)
        {
            if (child == null || !content.Contains(child)) return;
            var top = child.worldBound.y - content.worldBound.y;
            // Only the vertical offset changes, placing the child's top at the viewport's top when
            // the child is not fully visible. Unity also scrolls horizontally.
            if (top < offset.y || top + child.layout.height > offset.y + viewport.layout.height) scrollOffset = new Vector2(offset.x, top);
        }
    }
    static class ScrollerExtensions { internal static void SetQuiet(this Scroller s, float v) { typeof(Scroller).GetField("v", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(s, v); } }

    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        public static readonly string ussClassName = "unity-base-field";
        public static readonly string labelUssClassName = "unity-base-field__label";
        public static readonly string inputUssClassName = "unity-base-field__input";
        protected TValueType rawValue;
        readonly Label labelEl = new Label { name = "unity-label" };
        readonly VisualElement input = new VisualElement { name = "unity-input" };
        protected BaseField(string label) : this(label, null) { }
        protected BaseField(string label, VisualElement visualInput)
        {
            AddToClassList(ussClassName); focusable = true; labelEl.part = true; input.part = true;
            labelEl.AddToClassList(labelUssClassName); input.AddToClassList(inputUssClassName);
            hierarchy.Add(labelEl); hierarchy.Add(visualInput ?? input);
            this.label = label;
        }
        public string label { get => labelEl.text; set { labelEl.SetValueWithoutNotify(value); labelEl.style.display = string.IsNullOrEmpty(value) ? DisplayStyle.None : DisplayStyle.Flex; } }
        public Label labelElement => labelEl;
        public string bindingPath { get; set; }
        public virtual TValueType value
        {
            get => rawValue;
            set
            {
                if (EqualityComparer<TValueType>.Default.Equals(rawValue, value)) return;
                var was = rawValue; SetValueWithoutNotify(value);
                if (panel != null) Dispatch.Send(this, ChangeEvent<TValueType>.GetPooled(was, rawValue));
            }
        }
        public virtual void SetValueWithoutNotify(TValueType v) => rawValue = v;
        internal override string Describe() => string.IsNullOrEmpty(label) ? $"{rawValue}" : $"{label}: {rawValue}";
    }

    public abstract class TextInputBaseField<TValueType> : BaseField<TValueType>
    {
        protected TextInputBaseField(string label) : base(label) { }
        public bool isReadOnly { get; set; }
        public bool isPasswordField { get; set; }
        public char maskChar { get; set; } = '*';
        public int maxLength { get; set; } = -1;
        public bool isDelayed { get; set; }
        public bool hidePlaceholderOnFocus { get; set; }
        public bool autoCorrection { get; set; }
        public bool hideMobileInput { get; set; }
        public TouchScreenKeyboardType keyboardType { get; set; }
        public int cursorIndex { get; set; }
        public int selectIndex { get; set; }
        public string text => value?.ToString() ?? "";
        /// <summary>
        /// The edition is an object of its own, so the field's isReadOnly, maxLength, password and
        /// similar properties are not reflected in it, while in Unity both views share the same
        /// settings.
        /// </summary>
        public ITextEdition textEdition => edition ?? (edition = new TextEdition());
        TextEdition edition;
        /// <summary>
        /// The selection calls do nothing here, while Unity selects the field's text.
        /// </summary>
        public void SelectAll() { }
        public void SelectNone() { }
        public void SelectRange(int a, int b) { }
    }
    public interface ITextEdition { string placeholder { get; set; } bool hidePlaceholderOnFocus { get; set; } bool isReadOnly { get; set; } int maxLength { get; set; } bool isPassword { get; set; } char maskChar { get; set; } bool isDelayed { get; set; } bool autoCorrection { get; set; } bool hideMobileInput { get; set; } TouchScreenKeyboardType keyboardType { get; set; } }
    sealed class TextEdition : ITextEdition
    {
        public string placeholder { get; set; } = "";
        public bool hidePlaceholderOnFocus { get; set; }
        public bool isReadOnly { get; set; }
        public int maxLength { get; set; } = -1;
        public bool isPassword { get; set; }
        public char maskChar { get; set; } = '*';
        public bool isDelayed { get; set; }
        public bool autoCorrection { get; set; }
        public bool hideMobileInput { get; set; }
        public TouchScreenKeyboardType keyboardType { get; set; }
    }

    public class TextField : TextInputBaseField<string>
    {
        public new static readonly string ussClassName = "unity-text-field";
        public TextField() : this(null) { }
        public TextField(string label) : base(label) { AddToClassList(ussClassName); rawValue = ""; }
        public TextField(int maxLength, bool multiline, bool isPasswordField, char maskChar) : this(null) { this.maxLength = maxLength; this.multiline = multiline; this.isPasswordField = isPasswordField; this.maskChar = maskChar; }
        public bool multiline { get; set; }
        public override string value { get => rawValue; set => base.value = value ?? ""; }
        public override void SetValueWithoutNotify(string v)
        {
            v = v ?? "";
            var max = maxLength >= 0 ? maxLength : textEdition.maxLength;
            if (max >= 0 && v.Length > max) v = v.Substring(0, max);
            base.SetValueWithoutNotify(v);
        }
        internal override string Describe()
        {
            var shown = isPasswordField || textEdition.isPassword ? new string(maskChar, rawValue.Length) : rawValue;
            if (shown == "" && !string.IsNullOrEmpty(textEdition.placeholder)) shown = "(" + textEdition.placeholder + ")";
            return string.IsNullOrEmpty(label) ? shown : $"{label}: {shown}";
        }
    }

    public class Toggle : BaseField<bool>
    {
        public new static readonly string ussClassName = "unity-toggle";
        public Toggle() : this(null) { }
        public Toggle(string label) : base(label) { AddToClassList(ussClassName); RegisterCallback<ClickEvent>(e => { if (enabledInHierarchy) value = !value; }); RegisterCallback<NavigationSubmitEvent>(e => { if (e.target == this) value = !value; }); }
        public string text { get; set; }
        public override void SetValueWithoutNotify(bool v) { base.SetValueWithoutNotify(v); EnableInClassList("unity-toggle--checked", v); }
        internal override string Describe() => $"[{(value ? "x" : " ")}] {label}{text}".TrimEnd();
    }

    public abstract class BaseSlider<TValueType> : BaseField<TValueType> where TValueType : IComparable<TValueType>
    {
        protected BaseSlider(string label) : base(label) { }
        public TValueType lowValue { get; set; }
        public TValueType highValue { get; set; }
        public float pageSize { get; set; }
        public bool inverted { get; set; }
        public SliderDirection direction { get; set; }
        public bool fill { get; set; }
        public override TValueType value { get => base.value; set => base.value = Clamp(value); }
        public override void SetValueWithoutNotify(TValueType v) => base.SetValueWithoutNotify(Clamp(v));
        TValueType Clamp(TValueType v)
        {
            var lo = lowValue.CompareTo(highValue) <= 0 ? lowValue : highValue; var hi = lowValue.CompareTo(highValue) <= 0 ? highValue : lowValue;
            return v.CompareTo(lo) < 0 ? lo : v.CompareTo(hi) > 0 ? hi : v;
        }
    }
    public class Slider : BaseSlider<float>
    {
        public new static readonly string ussClassName = "unity-slider";
        public Slider() : this(null, 0, 10) { }
        public Slider(float start, float end, SliderDirection d = SliderDirection.Horizontal, float pageSize = 0) : this(null, start, end, d, pageSize) { }
        public Slider(string label, float start = 0, float end = 10, SliderDirection d = SliderDirection.Horizontal, float pageSize = 0) : base(label) { AddToClassList(ussClassName); lowValue = start; highValue = end; direction = d; this.pageSize = pageSize; }
    }
    public class SliderInt : BaseSlider<int>
    {
        public SliderInt() : this(null, 0, 10) { }
        public SliderInt(string label, int start = 0, int end = 10, SliderDirection d = SliderDirection.Horizontal, float pageSize = 0) : base(label) { lowValue = start; highValue = end; direction = d; this.pageSize = pageSize; }
    }

    public class DropdownField : BaseField<string>
    {
        public new static readonly string ussClassName = "unity-base-popup-field";
        List<string> options = new List<string>();
        public DropdownField() : this(null) { }
        public DropdownField(string label) : base(label) { AddToClassList(ussClassName); }
        public DropdownField(List<string> choices, string defaultValue, Func<string, string> formatSelected = null, Func<string, string> formatList = null) : this(null, choices, defaultValue, formatSelected, formatList) { }
        public DropdownField(string label, List<string> choices, string defaultValue, Func<string, string> formatSelected = null, Func<string, string> formatList = null) : this(label) { this.choices = choices; SetValueWithoutNotify(defaultValue); formatSelectedValueCallback = formatSelected; formatListItemCallback = formatList; }
        public DropdownField(List<string> choices, int defaultIndex, Func<string, string> formatSelected = null, Func<string, string> formatList = null) : this(null, choices, defaultIndex, formatSelected, formatList) { }
        public DropdownField(string label, List<string> choices, int defaultIndex, Func<string, string> formatSelected = null, Func<string, string> formatList = null) : this(label) { this.choices = choices; index = defaultIndex; formatSelectedValueCallback = formatSelected; formatListItemCallback = formatList; }
        public List<string> choices { get => options; set => options = value ?? new List<string>(); }
        public int index { get => options.IndexOf(value); set => value_ = value >= 0 && value < options.Count ? options[value] : null; }
        string value_ { set => this.value = value; }
        public Func<string, string> formatSelectedValueCallback { get; set; }
        public Func<string, string> formatListItemCallback { get; set; }
        public string text => formatSelectedValueCallback != null ? formatSelectedValueCallback(value) : value;
    }


    public class BindableElement : VisualElement { public string bindingPath { get; set; } }

    public class TemplateContainer : BindableElement
    {
        public TemplateContainer() { }
        public TemplateContainer(string templateId) { this.templateId = templateId; }
        public string templateId { get; }
        public VisualTreeAsset templateSource { get; internal set; }
    }

    public class VectorImage : ScriptableObject { public float width { get; set; } public float height { get; set; } }

    public class PanelSettings : ScriptableObject
    {
        public float sortingOrder { get; set; }
        public PanelScaleMode scaleMode { get; set; }
        public float match { get; set; }
        public float scale { get; set; } = 1;
        public RenderTexture targetTexture { get; set; }
        public bool clearColor { get; set; }
        public Color colorClearValue { get; set; }
        public PanelRenderMode renderMode { get; set; }
        /// <summary>
        /// The function is ignored, so screen positions are never remapped, unlike Unity.
        /// </summary>
        public void SetScreenToPanelSpaceFunction(Func<Vector2, Vector2> f) { }
    }

    /// <summary>A document: on enable it builds its visual tree asset under a root on its panel; on disable the tree goes.</summary>
    [DefaultExecutionOrder(-100)]
    public class UIDocument : MonoBehaviour
    {
        VisualTreeAsset tree;
        PanelSettings settings;
        [NonSerialized] VisualElement root;
        float order;
        public VisualTreeAsset visualTreeAsset { get => tree; set { tree = value; if (isActiveAndEnabled && root != null) Rebuild(); } }
        public PanelSettings panelSettings { get => settings; set { settings = value; if (root != null) { Teardown(); if (isActiveAndEnabled) Build(); } } }
        /// <summary>
        /// The order is only stored; documents are not sorted by it on their panel, as they are in
        /// Unity.
        /// </summary>
        public float sortingOrder { get => order; set => order = value; }
        public VisualElement rootVisualElement => root;
        void OnEnable() => Build();
        void OnDisable() => Teardown();
        void Build()
        {
            if (root != null) return;
            Layout.Hook();
            root = new TemplateContainer { name = gameObject.name + "-container", pickingMode = PickingMode.Ignore };
            root.style.position = Position.Absolute; root.style.left = 0; root.style.top = 0; root.style.right = 0; root.style.bottom = 0;
            root.AddToClassList("unity-ui-document__root");
            if (tree != null) { ((TemplateContainer)root).templateSource = tree; tree.CloneTree(root); }
            var panel = Panel.For(settings);
            panel.visualTree.hierarchy.Add(root);   // placed by the next frame's layout, as the engine does
        }
        void Rebuild() { root.Clear(); if (tree != null) tree.CloneTree(root); }
        void Teardown() { root?.RemoveFromHierarchy(); root = null; }
    }

    // ---- drawing: recorded nowhere ----
    public enum LineJoin { Miter, Bevel, Round }
    public enum LineCap { Butt, Round }
    public enum FillRule { NonZero, OddEven }
    public enum ArcDirection { Clockwise, CounterClockwise }
    public enum AddressMode { Wrap, Clamp, Mirror }
    public struct FillGradient
    {
        public Gradient gradient { get; set; }
        public Vector2 start { get; set; }
        public Vector2 end { get; set; }
        public AddressMode addressMode { get; set; }
        public static FillGradient MakeLinearGradient(Gradient g, Vector2 start, Vector2 end, AddressMode mode = AddressMode.Clamp) => new FillGradient { gradient = g, start = start, end = end, addressMode = mode };
    }
    public class Painter2D : IDisposable
    {
        public float lineWidth { get; set; } = 1;
        public Color strokeColor { get; set; } = Color.black;
        public Color fillColor { get; set; } = Color.white;
        public FillGradient fillGradient { get; set; }
        public LineJoin lineJoin { get; set; }
        public LineCap lineCap { get; set; }
        public void SetDashPattern(params float[] pattern) { }
        public void BeginPath() { }
        public void ClosePath() { }
        public void MoveTo(Vector2 p) { }
        public void LineTo(Vector2 p) { }
        public void ArcTo(Vector2 p1, Vector2 p2, float radius) { }
        public void Arc(Vector2 center, float radius, Angle start, Angle end, ArcDirection d = ArcDirection.Clockwise) { }
        public void Stroke() { }
        public void Fill(FillRule rule = FillRule.NonZero) { }
        public void Clear() { }
        public void Dispose() { }
    }
    public struct Vertex
    {
        public const float nearZ = -1f;
        public Vector3 position;
        public Color32 tint;
        public Vector2 uv;
        public Vector4 xformClipPages, ids, flags, opacityColorPages, settingIndex, circle;
    }
    public class MeshWriteData
    {
        internal Vertex[] vertices; internal ushort[] indices; int v, i;
        internal MeshWriteData(int vc, int ic) { vertices = new Vertex[vc]; indices = new ushort[ic]; }
        public int vertexCount => vertices.Length;
        public int indexCount => indices.Length;
        public Rect uvRegion => new Rect(0, 0, 1, 1);
        public void SetNextVertex(Vertex x) { if (v < vertices.Length) vertices[v++] = x; }
        public void SetNextIndex(ushort x) { if (i < indices.Length) indices[i++] = x; }
        public void SetAllVertices(Vertex[] all) => Array.Copy(all, vertices, Math.Min(all.Length, vertices.Length));
        public void SetAllIndices(ushort[] all) => Array.Copy(all, indices, Math.Min(all.Length, indices.Length));
        public void SetAllVertices(Unity.Collections.NativeArray<Vertex> all) => SetAllVertices(all.ToArray());
        public void SetAllIndices(Unity.Collections.NativeArray<ushort> all) => SetAllIndices(all.ToArray());
    }
    public class MeshGenerationContext
    {
        internal MeshGenerationContext(VisualElement e) { visualElement = e; }
        public VisualElement visualElement { get; }
        public Painter2D painter2D { get; } = new Painter2D();
        /// <summary>
        /// The texture is ignored, and uvRegion is always the whole unit square rather than the
        /// texture's atlas region as in Unity. What is written stays in the returned object and is
        /// drawn nowhere.
        /// </summary>
        public MeshWriteData Allocate(int vertexCount, int indexCount, Texture texture = null) => new MeshWriteData(vertexCount, indexCount);
    }
}

namespace UnityEngine
{
    public class TouchScreenKeyboard
    {
        /// <summary>
        /// These are fixed values: no on-screen keyboard is ever supported or shown on any
        /// platform, unlike Unity.
        /// </summary>
        public static bool visible => false;
        public static Rect area => default;
        public static bool isSupported => false;
    }
    public enum TouchScreenKeyboardType { Default, ASCIICapable, NumbersAndPunctuation, URL, NumberPad, PhonePad, NamePhonePad, EmailAddress, Social = 9, Search = 10 }
    public enum GradientMode { Blend, Fixed, PerceptualBlend }
    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color c, float t) { color = c; time = t; } }
    public struct GradientAlphaKey { public float alpha; public float time; public GradientAlphaKey(float a, float t) { alpha = a; time = t; } }
    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) };
        public GradientAlphaKey[] alphaKeys { get; set; } = { new GradientAlphaKey(1, 0), new GradientAlphaKey(1, 1) };
        public GradientMode mode { get; set; }
        /// <summary>
        /// The mode is ignored, so keys always blend linearly, while Unity steps between keys in
        /// Fixed mode. Between colour keys at times 0 and 1, a t of 0.25 gives the colour a quarter
        /// of the way from the first key to the second.
        /// </summary>
        public Color Evaluate(float t)
        {
            Color c = Pick(colorKeys.Select(k => (k.time, (Vector4)k.color)).ToArray(), t);
            c.a = Pick(alphaKeys.Select(k => (k.time, new Vector4(k.alpha, 0, 0, 0))).ToArray(), t).x;
            return c;
        }
        static Vector4 Pick((float time, Vector4 v)[] keys, float t)
        {
            if (keys.Length == 0) return Vector4.one;
            var sorted = keys.OrderBy(k => k.time).ToArray();
            if (t <= sorted[0].time) return sorted[0].v;
            for (int i = 1; i < sorted.Length; i++) if (t <= sorted[i].time) { var a = sorted[i - 1]; var b = sorted[i]; return Vector4.Lerp(a.v, b.v, (t - a.time) / Math.Max(1e-6f, b.time - a.time)); }
            return sorted[sorted.Length - 1].v;
        }
    }
}

namespace UnityEngine.UIElements.Experimental
{
    public interface ITransitionAnimations
    {
        ValueAnimation<float> Start(float from, float to, int durationMs, Action<VisualElement, float> onValueChanged);
        ValueAnimation<Vector3> Start(Vector3 from, Vector3 to, int durationMs, Action<VisualElement, Vector3> onValueChanged);
        ValueAnimation<Color> Start(Color from, Color to, int durationMs, Action<VisualElement, Color> onValueChanged);
    }
    /// <summary>Runs an animation on the element's scheduler, easing from one value to another.</summary>
    public sealed class ValueAnimation<T>
    {
        readonly VisualElement element; readonly T from, to; readonly Func<T, T, float, T> lerp; readonly Action<VisualElement, T> apply;
        IVisualElementScheduledItem item; long begun;
        internal ValueAnimation(VisualElement e, T from, T to, int ms, Func<T, T, float, T> lerp, Action<VisualElement, T> apply)
        { element = e; this.from = from; this.to = to; durationMs = ms; this.lerp = lerp; this.apply = apply; Start(); }
        public int durationMs { get; set; }
        public Func<float, float> easingCurve { get; set; } = Easing.OutQuad;
        public bool isRunning => item != null && item.isActive;
        public Action onAnimationCompleted { get; set; }
        public ValueAnimation<T> Ease(Func<float, float> e) { easingCurve = e; return this; }
        public ValueAnimation<T> OnCompleted(Action a) { onAnimationCompleted = a; return this; }
        public void Start()
        {
            begun = (long)(Time.unscaledTimeAsDouble * 1000);
            item = element.schedule.Execute(() =>
            {
                var t = durationMs <= 0 ? 1f : Mathf.Clamp01(((long)(Time.unscaledTimeAsDouble * 1000) - begun) / (float)durationMs);
                apply(element, lerp(from, to, easingCurve(t)));
                if (t >= 1) { item.Pause(); onAnimationCompleted?.Invoke(); }
            }).Every(0);
        }
        public void Stop() { if (isRunning) { item.Pause(); apply(element, to); onAnimationCompleted?.Invoke(); } }
        public void Recycle() => item?.Pause();
    }
    sealed class Animations : ITransitionAnimations
    {
        readonly VisualElement e;
        internal Animations(VisualElement e) { this.e = e; }
        public ValueAnimation<float> Start(float from, float to, int ms, Action<VisualElement, float> a) => new ValueAnimation<float>(e, from, to, ms, Mathf.LerpUnclamped, a);
        public ValueAnimation<Vector3> Start(Vector3 from, Vector3 to, int ms, Action<VisualElement, Vector3> a) => new ValueAnimation<Vector3>(e, from, to, ms, Vector3.LerpUnclamped, a);
        public ValueAnimation<Color> Start(Color from, Color to, int ms, Action<VisualElement, Color> a) => new ValueAnimation<Color>(e, from, to, ms, Color.LerpUnclamped, a);
    }
    public static class Easing
    {
        public static float Linear(float t) => t;
        public static float OutQuad(float t) => t * (2 - t);
    }
}
