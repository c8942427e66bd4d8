// Stands in for the Unity engine: UI Toolkit style values (inline, resolved) and their value types.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Imitates the UI Toolkit style value types: wrappers that hold either a value or a keyword,
    /// an inline style that only stores them, and a resolved style that turns them into plain
    /// numbers, colours and enums. Each StyleX wrapper has a private flag that records whether a
    /// value or keyword was ever given. ResolvedStyle keeps only its element and reads that
    /// element's inline style and layout again on every property get, so it holds no copy that
    /// could go stale.
    /// </summary>
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }
    public enum LengthUnit { Pixel, Percent }
    public enum DisplayStyle { Flex, None }
    public enum Visibility { Visible, Hidden }
    public enum Position { Relative, Absolute }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum Wrap { NoWrap, Wrap, WrapReverse }
    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }
    public enum Justify { FlexStart, Center, FlexEnd, SpaceBetween, SpaceAround, SpaceEvenly }
    public enum Overflow { Visible, Hidden }
    public enum OverflowClipBox { PaddingBox, ContentBox }
    public enum WhiteSpace { Normal, NoWrap, Pre, PreWrap }
    public enum TextOverflow { Clip, Ellipsis }
    public enum TextOverflowPosition { End, Start, Middle }
    public enum TimeUnit { Second, Millisecond }
    public enum Repeat { NoRepeat, Space, Round, Repeat }
    public enum BackgroundSizeType { Length, Cover, Contain }
    public enum BackgroundPositionKeyword { Center, Top, Bottom, Left, Right }
    public enum EasingMode { Ease, EaseIn, EaseOut, EaseInOut, Linear }

    public struct Length : IEquatable<Length>
    {
        public float value; public LengthUnit unit; internal StyleKeyword kw;
        public Length(float value) : this(value, LengthUnit.Pixel) { }
        public Length(float value, LengthUnit unit) { this.value = value; this.unit = unit; kw = StyleKeyword.Undefined; }
        public static Length Percent(float v) => new Length(v, LengthUnit.Percent);
        public static Length Pixels(float v) => new Length(v);
        public static Length Auto() => new Length { kw = StyleKeyword.Auto };
        public static Length None() => new Length { kw = StyleKeyword.None };
        public bool IsAuto() => kw == StyleKeyword.Auto;
        public bool IsNone() => kw == StyleKeyword.None;
        public static implicit operator Length(float v) => new Length(v);
        public static bool operator ==(Length a, Length b) => a.Equals(b);
        public static bool operator !=(Length a, Length b) => !a.Equals(b);
        public bool Equals(Length o) => value == o.value && unit == o.unit && kw == o.kw;
        public override bool Equals(object o) => o is Length l && Equals(l);
        public override int GetHashCode() => HashCode.Combine(value, unit, kw);
        public override string ToString() => kw != StyleKeyword.Undefined ? kw.ToString().ToLowerInvariant() : unit == LengthUnit.Percent ? $"{value}%" : $"{value}px";
    }
    public struct Angle
    {
        float v;
        public Angle(float v) { this.v = v; }
        /// <summary>
        /// The angle is converted to degrees here and the unit is not kept, so ToDegrees just
        /// returns the stored number. A Gradian value falls through unconverted: Angle(100,
        /// AngleUnit.Gradian) stores 100, where Unity keeps the unit and its ToDegrees gives 90.
        /// Radian and Turn match Unity: Angle(Mathf.PI, AngleUnit.Radian) stores 180, and
        /// Angle(0.5f, AngleUnit.Turn) stores 180.
        /// </summary>
        public Angle(float v, AngleUnit u) { this.v = u == AngleUnit.Radian ? v * Mathf.Rad2Deg : u == AngleUnit.Turn ? v * 360 : v; }
        public float value { get => v; set => v = value; }
        public float ToDegrees() => v;
        public static Angle Degrees(float d) => new Angle(d);
        public static Angle Radians(float r) => new Angle(r, AngleUnit.Radian);
        public static implicit operator Angle(float d) => new Angle(d);
    }
    public enum AngleUnit { Degree, Gradian, Radian, Turn }
    public struct TimeValue
    {
        public TimeValue(float v) : this(v, TimeUnit.Second) { }
        public TimeValue(float v, TimeUnit u) { value = v; unit = u; }
        public float value { get; set; }
        public TimeUnit unit { get; set; }
        public static implicit operator TimeValue(float v) => new TimeValue(v);
    }
    public struct StylePropertyName
    {
        readonly string n;
        public StylePropertyName(string n) { this.n = n; }
        public static implicit operator StylePropertyName(string n) => new StylePropertyName(n);
        public override string ToString() => n;
    }
    public struct EasingFunction { public EasingMode mode { get; set; } public EasingFunction(EasingMode m) { mode = m; } public static implicit operator EasingFunction(EasingMode m) => new EasingFunction(m); }
    public struct Translate
    {
        public Translate(Length x, Length y) : this(x, y, 0) { }
        public Translate(Length x, Length y, float z) { this.x = x; this.y = y; this.z = z; }
        public Length x { get; set; }
        public Length y { get; set; }
        public float z { get; set; }
        public static Translate None() => default;
        public static implicit operator Translate(Vector3 v) => new Translate(v.x, v.y, v.z);
        public static implicit operator Translate(Vector2 v) => new Translate(v.x, v.y);
    }
    public struct Scale
    {
        public Scale(Vector2 s) { value = new Vector3(s.x, s.y, 1); }
        public Scale(Vector3 s) { value = s; }
        public Vector3 value { get; set; }
        public static Scale None() => new Scale(Vector3.one);
        public static implicit operator Scale(Vector2 v) => new Scale(v);
        public static implicit operator Scale(Vector3 v) => new Scale(v);
    }
    public struct Rotate
    {
        public Rotate(Angle a) { angle = a; axis = Vector3.forward; }
        public Rotate(Angle a, Vector3 axis) { angle = a; this.axis = axis; }
        public Angle angle { get; set; }
        public Vector3 axis { get; set; }
        public static Rotate None() => new Rotate(0);
        public static implicit operator Rotate(Angle a) => new Rotate(a);
        public static implicit operator Rotate(Quaternion q) => new Rotate(q.eulerAngles.z);
    }
    public struct TransformOrigin
    {
        public TransformOrigin(Length x, Length y) : this(x, y, 0) { }
        public TransformOrigin(Length x, Length y, float z) { this.x = x; this.y = y; this.z = z; }
        public Length x { get; set; }
        public Length y { get; set; }
        public float z { get; set; }
        public static TransformOrigin Initial() => new TransformOrigin(Length.Percent(50), Length.Percent(50));
    }
    public struct BackgroundSize
    {
        public BackgroundSize(Length x, Length y) { this.x = x; this.y = y; sizeType = BackgroundSizeType.Length; }
        public BackgroundSize(BackgroundSizeType t) { x = default; y = default; sizeType = t; }
        public Length x { get; set; }
        public Length y { get; set; }
        public BackgroundSizeType sizeType { get; set; }
    }
    public struct BackgroundRepeat { public BackgroundRepeat(Repeat x, Repeat y) { this.x = x; this.y = y; } public Repeat x { get; set; } public Repeat y { get; set; } }
    public struct BackgroundPosition
    {
        public BackgroundPosition(BackgroundPositionKeyword k) { keyword = k; offset = default; }
        public BackgroundPosition(BackgroundPositionKeyword k, Length offset) { keyword = k; this.offset = offset; }
        public BackgroundPositionKeyword keyword { get; set; }
        public Length offset { get; set; }
    }
    public struct Background : IEquatable<Background>
    {
        public Texture2D texture { get; set; }
        public Sprite sprite { get; set; }
        public RenderTexture renderTexture { get; set; }
        public VectorImage vectorImage { get; set; }
        public static Background FromTexture2D(Texture2D t) => new Background { texture = t };
        public static Background FromSprite(Sprite s) => new Background { sprite = s };
        public static Background FromRenderTexture(RenderTexture r) => new Background { renderTexture = r };
        public static Background FromVectorImage(VectorImage v) => new Background { vectorImage = v };
        public Object GetSelectedImage() => texture != null ? texture : sprite != null ? sprite : renderTexture != null ? renderTexture : (Object)vectorImage;
        public static bool operator ==(Background a, Background b) => a.Equals(b);
        public static bool operator !=(Background a, Background b) => !a.Equals(b);
        public bool Equals(Background o) => texture == o.texture && sprite == o.sprite && renderTexture == o.renderTexture && vectorImage == o.vectorImage;
        public override bool Equals(object o) => o is Background b && Equals(b);
        public override int GetHashCode() => HashCode.Combine(texture, sprite, renderTexture, vectorImage);
    }
    public struct FontDefinition
    {
        public Font font { get; set; }
        public UnityEngine.TextCore.Text.FontAsset fontAsset { get; set; }
        public static FontDefinition FromFont(Font f) => new FontDefinition { font = f };
        public static FontDefinition FromSDFFont(UnityEngine.TextCore.Text.FontAsset f) => new FontDefinition { fontAsset = f };
    }
    public struct MaterialDefinition { public Material material { get; set; } public static implicit operator MaterialDefinition(Material m) => new MaterialDefinition { material = m }; }
    public struct TextShadow { public Vector2 offset { get; set; } public float blurRadius { get; set; } public Color color { get; set; } }
    public struct Cursor { public Texture2D texture { get; set; } public Vector2 hotspot { get; set; } }

    public struct StyleLength : IEquatable<StyleLength>
    {
        Length v; StyleKeyword k; bool given;
        public StyleLength(Length v) { this.v = v; k = StyleKeyword.Undefined; given = true; }
        public StyleLength(float v) : this(new Length(v)) { }
        public StyleLength(StyleKeyword k) { v = default; this.k = k; given = true; }
        public Length value { get => v; set { v = value; k = StyleKeyword.Undefined; given = true; } }
        /// <summary>
        /// A default-constructed wrapper has given false, so it reports Null here, while in Unity
        /// default(StyleLength) reports Undefined with a zero length and only the inline style
        /// getters give Null for properties never set. Every other StyleX struct in this file does
        /// the same. So a StyleLength copied from default compares unequal to new StyleLength(0f),
        /// which reports Undefined.
        /// </summary>
        public StyleKeyword keyword { get => given ? k : StyleKeyword.Null; set { k = value; given = true; } }
        internal bool Has => given && k == StyleKeyword.Undefined;
        public static implicit operator StyleLength(StyleKeyword k) => new StyleLength(k);
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        public static implicit operator StyleLength(float v) => new StyleLength(new Length(v));
        public static bool operator ==(StyleLength a, StyleLength b) => a.Equals(b);
        public static bool operator !=(StyleLength a, StyleLength b) => !a.Equals(b);
        public bool Equals(StyleLength o) => keyword == o.keyword && Equals(v, o.v);
        public override bool Equals(object o) => o is StyleLength s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(keyword, v);
        public override string ToString() => keyword == StyleKeyword.Undefined ? $"{v}" : keyword.ToString();
    }

    public struct StyleFloat : IEquatable<StyleFloat>
    {
        float v; StyleKeyword k; bool given;
        public StyleFloat(float v) { this.v = v; k = StyleKeyword.Undefined; given = true; }
        public StyleFloat(StyleKeyword k) { v = default; this.k = k; given = true; }
        public float value { get => v; set { v = value; k = StyleKeyword.Undefined; given = true; } }
        public StyleKeyword keyword { get => given ? k : StyleKeyword.Null; set { k = value; given = true; } }
        internal bool Has => given && k == StyleKeyword.Undefined;
        public static implicit operator StyleFloat(StyleKeyword k) => new StyleFloat(k);
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
        public static bool operator ==(StyleFloat a, StyleFloat b) => a.Equals(b);
        public static bool operator !=(StyleFloat a, StyleFloat b) => !a.Equals(b);
        public bool Equals(StyleFloat o) => keyword == o.keyword && Equals(v, o.v);
        public override bool Equals(object o) => o is StyleFloat s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(keyword, v);
        public override string ToString() => keyword == StyleKeyword.Undefined ? $"{v}" : keyword.ToString();
    }

    public struct StyleInt : IEquatable<StyleInt>
    {
        int v; StyleKeyword k; bool given;
        public StyleInt(int v) { this.v = v; k = StyleKeyword.Undefined; given = true; }
        public StyleInt(StyleKeyword k) { v = default; this.k = k; given = true; }
        public int value { get => v; set { v = value; k = StyleKeyword.Undefined; given = true; } }
        public StyleKeyword keyword { get => given ? k : StyleKeyword.Null; set { k = value; given = true; } }
        internal bool Has => given && k == StyleKeyword.Undefined;
        public static implicit operator StyleInt(StyleKeyword k) => new StyleInt(k);
        public static implicit operator StyleInt(int v) => new StyleInt(v);
        public static bool operator ==(StyleInt a, StyleInt b) => a.Equals(b);
        public static bool operator !=(StyleInt a, StyleInt b) => !a.Equals(b);
        public bool Equals(StyleInt o) => keyword == o.keyword && Equals(v, o.v);
        public override bool Equals(object o) => o is StyleInt s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(keyword, v);
        public override string ToString() => keyword == StyleKeyword.Undefined ? $"{v}" : keyword.ToString();
    }

    public struct StyleColor : IEquatable<StyleColor>
    {
        Color v; StyleKeyword k; bool given;
        public StyleColor(Color v) { this.v = v; k = StyleKeyword.Undefined; given = true; }
        public StyleColor(StyleKeyword k) { v = default; this.k = k; given = true; }
        public Color value { get => v; set { v = value; k = StyleKeyword.Undefined; given = true; } }
        public StyleKeyword keyword { get => given ? k : StyleKeyword.Null; set { k = value; given = true; } }
        internal bool Has => given && k == StyleKeyword.Undefined;
        public static implicit operator StyleColor(StyleKeyword k) => new StyleColor(k);
        public static implicit operator StyleColor(Color v) => new StyleColor(v);
        public static bool operator ==(StyleColor a, StyleColor b) => a.Equals(b);
        public static bool operator !=(StyleColor a, StyleColor b) => !a.Equals(b);
        public bool Equals(StyleColor o) => keyword == o.keyword && Equals(v, o.v);
        public override bool Equals(object o) => o is StyleColor s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(keyword, v);
        public override string ToString() => keyword == StyleKeyword.Undefined ? $"{v}" : keyword.ToString();
    }

    public struct StyleEnum<T> : IEquatable<StyleEnum<T>> where T : struct, IConvertible
    {
        T v; StyleKeyword k; bool given;
        public StyleEnum(T v) { this.v = v; k = StyleKeyword.Undefined; given = true; }
        public StyleEnum(StyleKeyword k) { v = default; this.k = k; given = true; }
        public T value { get => v; set { v = value; k = StyleKeyword.Undefined; given = true; } }
        public StyleKeyword keyword { get => given ? k : StyleKeyword.Null; set { k = value; given = true; } }
        internal bool Has => given && k == StyleKeyword.Undefined;
        public static implicit operator StyleEnum<T>(StyleKeyword k) => new StyleEnum<T>(k);
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) => a.Equals(b);
        public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) => !a.Equals(b);
        public bool Equals(StyleEnum<T> o) => keyword == o.keyword && Equals(v, o.v);
        public override bool Equals(object o) => o is StyleEnum<T> s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(keyword, v);
        public override string ToString() => keyword == StyleKeyword.Undefined ? $"{v}" : keyword.ToString();
    }

    public struct StyleBackground : IEquatable<StyleBackground>
    {
        Background v; StyleKeyword k; bool given;
        public StyleBackground(Background v) { this.v = v; k = StyleKeyword.Undefined; given = true; }
        public StyleBackground(StyleKeyword k) { v = default; this.k = k; given = true; }
        public Background value { get => v; set { v = value; k = StyleKeyword.Undefined; given = true; } }
        public StyleKeyword keyword { get => given ? k : StyleKeyword.Null; set { k = value; given = true; } }
        internal bool Has => given && k == StyleKeyword.Undefined;
        public static implicit operator StyleBackground(StyleKeyword k) => new StyleBackground(k);
        public static implicit operator StyleBackground(Background v) => new StyleBackground(v);
        public StyleBackground(Texture2D v) : this(Background.FromTexture2D(v)) { }
        public StyleBackground(Sprite v) : this(Background.FromSprite(v)) { }
        public StyleBackground(VectorImage v) : this(Background.FromVectorImage(v)) { }
        public StyleBackground(RenderTexture v) : this(Background.FromRenderTexture(v)) { }
        public static implicit operator StyleBackground(Texture2D v) => new StyleBackground(Background.FromTexture2D(v));
        public static implicit operator StyleBackground(Sprite v) => new StyleBackground(Background.FromSprite(v));
        public static implicit operator StyleBackground(VectorImage v) => new StyleBackground(Background.FromVectorImage(v));
        public static implicit operator StyleBackground(RenderTexture v) => new StyleBackground(Background.FromRenderTexture(v));
        public static bool operator ==(StyleBackground a, StyleBackground b) => a.Equals(b);
        public static bool operator !=(StyleBackground a, StyleBackground b) => !a.Equals(b);
        public bool Equals(StyleBackground o) => keyword == o.keyword && Equals(v, o.v);
        public override bool Equals(object o) => o is StyleBackground s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(keyword, v);
        public override string ToString() => keyword == StyleKeyword.Undefined ? $"{v}" : keyword.ToString();
    }

    public struct StyleBackgroundSize : IEquatable<StyleBackgroundSize>
    {
        BackgroundSize v; StyleKeyword k; bool given;
        public StyleBackgroundSize(BackgroundSize v) { this.v = v; k = StyleKeyword.Undefined; given = true; }
        public StyleBackgroundSize(StyleKeyword k) { v = default; this.k = k; given = true; }
        public BackgroundSize value { get => v; set { v = value; k = StyleKeyword.Undefined; given = true; } }
        public StyleKeyword keyword { get => given ? k : StyleKeyword.Null; set { k = value; given = true; } }
        internal bool Has => given && k == StyleKeyword.Undefined;
        public static implicit operator StyleBackgroundSize(StyleKeyword k) => new StyleBackgroundSize(k);
        public static implicit operator StyleBackgroundSize(BackgroundSize v) => new StyleBackgroundSize(v);
        public static bool operator ==(StyleBackgroundSize a, StyleBackgroundSize b) => a.Equals(b);
        public static bool operator !=(StyleBackgroundSize a, StyleBackgroundSize b) => !a.Equals(b);
        public bool Equals(StyleBackgroundSize o) => keyword == o.keyword && Equals(v, o.v);
        public override bool Equals(object o) => o is StyleBackgroundSize s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(keyword, v);
        public override string ToString() => keyword == StyleKeyword.Undefined ? $"{v}" : keyword.ToString();
    }

    public struct StyleBackgroundRepeat : IEquatable<StyleBackgroundRepeat>
    {
        BackgroundRepeat v; StyleKeyword k; bool given;
        public StyleBackgroundRepeat(BackgroundRepeat v) { this.v = v; k = StyleKeyword.Undefined; given = true; }
        public StyleBackgroundRepeat(StyleKeyword k) { v = default; this.k = k; given = true; }
        public BackgroundRepeat value { get => v; set { v = value; k = StyleKeyword.Undefined; given = true; } }
        public StyleKeyword keyword { get => given ? k : StyleKeyword.Null; set { k = value; given = true; } }
        internal bool Has => given && k == StyleKeyword.Undefined;
        public static implicit operator StyleBackgroundRepeat(StyleKeyword k) => new StyleBackgroundRepeat(k);
        public static implicit operator StyleBackgroundRepeat(BackgroundRepeat v) => new StyleBackgroundRepeat(v);
        public static bool operator ==(StyleBackgroundRepeat a, StyleBackgroundRepeat b) => a.Equals(b);
        public static bool operator !=(StyleBackgroundRepeat a, StyleBackgroundRepeat b) => !a.Equals(b);
        public bool Equals(StyleBackgroundRepeat o) => keyword == o.keyword && Equals(v, o.v);
        public override bool Equals(object o) => o is StyleBackgroundRepeat s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(keyword, v);
        public override string ToString() => keyword == StyleKeyword.Undefined ? $"{v}" : keyword.ToString();
    }

    public struct StyleBackgroundPosition : IEquatable<StyleBackgroundPosition>
    {
        BackgroundPosition v; StyleKeyword k; bool given;
        public StyleBackgroundPosition(BackgroundPosition v) { this.v = v; k = StyleKeyword.Undefined; given = true; }
        public StyleBackgroundPosition(StyleKeyword k) { v = default; this.k = k; given = true; }
        public BackgroundPosition value { get => v; set { v = value; k = StyleKeyword.Undefined; given = true; } }
        public StyleKeyword keyword { get => given ? k : StyleKeyword.Null; set { k = value; given = true; } }
        internal bool Has => given && k == StyleKeyword.Undefined;
        public static implicit operator StyleBackgroundPosition(StyleKeyword k) => new StyleBackgroundPosition(k);
        public static implicit operator StyleBackgroundPosition(BackgroundPosition v) => new StyleBackgroundPosition(v);
        public static bool operator ==(StyleBackgroundPosition a, StyleBackgroundPosition b) => a.Equals(b);
        public static bool operator !=(StyleBackgroundPosition a, StyleBackgroundPosition b) => !a.Equals(b);
        public bool Equals(StyleBackgroundPosition o) => keyword == o.keyword && Equals(v, o.v);
        public override bool Equals(object o) => o is StyleBackgroundPosition s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(keyword, v);
        public override string ToString() => keyword == StyleKeyword.Undefined ? $"{v}" : keyword.ToString();
    }

    public struct StyleTranslate : IEquatable<StyleTranslate>
    {
        Translate v; StyleKeyword k; bool given;
        public StyleTranslate(Translate v) { this.v = v; k = StyleKeyword.Undefined; given = true; }
        public StyleTranslate(StyleKeyword k) { v = default; this.k = k; given = true; }
        public Translate value { get => v; set { v = value; k = StyleKeyword.Undefined; given = true; } }
        public StyleKeyword keyword { get => given ? k : StyleKeyword.Null; set { k = value; given = true; } }
        internal bool Has => given && k == StyleKeyword.Undefined;
        public static implicit operator StyleTranslate(StyleKeyword k) => new StyleTranslate(k);
        public static implicit operator StyleTranslate(Translate v) => new StyleTranslate(v);
        public static bool operator ==(StyleTranslate a, StyleTranslate b) => a.Equals(b);
        public static bool operator !=(StyleTranslate a, StyleTranslate b) => !a.Equals(b);
        public bool Equals(StyleTranslate o) => keyword == o.keyword && Equals(v, o.v);
        public override bool Equals(object o) => o is StyleTranslate s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(keyword, v);
        public override string ToString() => keyword == StyleKeyword.Undefined ? $"{v}" : keyword.ToString();
    }

    public struct StyleScale : IEquatable<StyleScale>
    {
        Scale v; StyleKeyword k; bool given;
        public StyleScale(Scale v) { this.v = v; k = StyleKeyword.Undefined; given = true; }
        public StyleScale(StyleKeyword k) { v = default; this.k = k; given = true; }
        public Scale value { get => v; set { v = value; k = StyleKeyword.Undefined; given = true; } }
        public StyleKeyword keyword { get => given ? k : StyleKeyword.Null; set { k = value; given = true; } }
        internal bool Has => given && k == StyleKeyword.Undefined;
        public static implicit operator StyleScale(StyleKeyword k) => new StyleScale(k);
        public static implicit operator StyleScale(Scale v) => new StyleScale(v);
        public static implicit operator StyleScale(Vector2 v) => new StyleScale(new Scale(v));
        public static bool operator ==(StyleScale a, StyleScale b) => a.Equals(b);
        public static bool operator !=(StyleScale a, StyleScale b) => !a.Equals(b);
        public bool Equals(StyleScale o) => keyword == o.keyword && Equals(v, o.v);
        public override bool Equals(object o) => o is StyleScale s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(keyword, v);
        public override string ToString() => keyword == StyleKeyword.Undefined ? $"{v}" : keyword.ToString();
    }

    public struct StyleRotate : IEquatable<StyleRotate>
    {
        Rotate v; StyleKeyword k; bool given;
        public StyleRotate(Rotate v) { this.v = v; k = StyleKeyword.Undefined; given = true; }
        public StyleRotate(StyleKeyword k) { v = default; this.k = k; given = true; }
        public Rotate value { get => v; set { v = value; k = StyleKeyword.Undefined; given = true; } }
        public StyleKeyword keyword { get => given ? k : StyleKeyword.Null; set { k = value; given = true; } }
        internal bool Has => given && k == StyleKeyword.Undefined;
        public static implicit operator StyleRotate(StyleKeyword k) => new StyleRotate(k);
        public static implicit operator StyleRotate(Rotate v) => new StyleRotate(v);
        public static bool operator ==(StyleRotate a, StyleRotate b) => a.Equals(b);
        public static bool operator !=(StyleRotate a, StyleRotate b) => !a.Equals(b);
        public bool Equals(StyleRotate o) => keyword == o.keyword && Equals(v, o.v);
        public override bool Equals(object o) => o is StyleRotate s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(keyword, v);
        public override string ToString() => keyword == StyleKeyword.Undefined ? $"{v}" : keyword.ToString();
    }

    public struct StyleTransformOrigin : IEquatable<StyleTransformOrigin>
    {
        TransformOrigin v; StyleKeyword k; bool given;
        public StyleTransformOrigin(TransformOrigin v) { this.v = v; k = StyleKeyword.Undefined; given = true; }
        public StyleTransformOrigin(StyleKeyword k) { v = default; this.k = k; given = true; }
        public TransformOrigin value { get => v; set { v = value; k = StyleKeyword.Undefined; given = true; } }
        public StyleKeyword keyword { get => given ? k : StyleKeyword.Null; set { k = value; given = true; } }
        internal bool Has => given && k == StyleKeyword.Undefined;
        public static implicit operator StyleTransformOrigin(StyleKeyword k) => new StyleTransformOrigin(k);
        public static implicit operator StyleTransformOrigin(TransformOrigin v) => new StyleTransformOrigin(v);
        public static bool operator ==(StyleTransformOrigin a, StyleTransformOrigin b) => a.Equals(b);
        public static bool operator !=(StyleTransformOrigin a, StyleTransformOrigin b) => !a.Equals(b);
        public bool Equals(StyleTransformOrigin o) => keyword == o.keyword && Equals(v, o.v);
        public override bool Equals(object o) => o is StyleTransformOrigin s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(keyword, v);
        public override string ToString() => keyword == StyleKeyword.Undefined ? $"{v}" : keyword.ToString();
    }

    public struct StyleList<T> : IEquatable<StyleList<T>>
    {
        List<T> v; StyleKeyword k; bool given;
        public StyleList(List<T> v) { this.v = v; k = StyleKeyword.Undefined; given = true; }
        public StyleList(StyleKeyword k) { v = default; this.k = k; given = true; }
        public List<T> value { get => v; set { v = value; k = StyleKeyword.Undefined; given = true; } }
        public StyleKeyword keyword { get => given ? k : StyleKeyword.Null; set { k = value; given = true; } }
        internal bool Has => given && k == StyleKeyword.Undefined;
        public static implicit operator StyleList<T>(StyleKeyword k) => new StyleList<T>(k);
        public static implicit operator StyleList<T>(List<T> v) => new StyleList<T>(v);
        public static bool operator ==(StyleList<T> a, StyleList<T> b) => a.Equals(b);
        public static bool operator !=(StyleList<T> a, StyleList<T> b) => !a.Equals(b);
        public bool Equals(StyleList<T> o) => keyword == o.keyword && Equals(v, o.v);
        public override bool Equals(object o) => o is StyleList<T> s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(keyword, v);
        public override string ToString() => keyword == StyleKeyword.Undefined ? $"{v}" : keyword.ToString();
    }

    public struct StyleFont : IEquatable<StyleFont>
    {
        Font v; StyleKeyword k; bool given;
        public StyleFont(Font v) { this.v = v; k = StyleKeyword.Undefined; given = true; }
        public StyleFont(StyleKeyword k) { v = default; this.k = k; given = true; }
        public Font value { get => v; set { v = value; k = StyleKeyword.Undefined; given = true; } }
        public StyleKeyword keyword { get => given ? k : StyleKeyword.Null; set { k = value; given = true; } }
        internal bool Has => given && k == StyleKeyword.Undefined;
        public static implicit operator StyleFont(StyleKeyword k) => new StyleFont(k);
        public static implicit operator StyleFont(Font v) => new StyleFont(v);
        public static bool operator ==(StyleFont a, StyleFont b) => a.Equals(b);
        public static bool operator !=(StyleFont a, StyleFont b) => !a.Equals(b);
        public bool Equals(StyleFont o) => keyword == o.keyword && Equals(v, o.v);
        public override bool Equals(object o) => o is StyleFont s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(keyword, v);
        public override string ToString() => keyword == StyleKeyword.Undefined ? $"{v}" : keyword.ToString();
    }

    public struct StyleFontDefinition : IEquatable<StyleFontDefinition>
    {
        FontDefinition v; StyleKeyword k; bool given;
        public StyleFontDefinition(FontDefinition v) { this.v = v; k = StyleKeyword.Undefined; given = true; }
        public StyleFontDefinition(StyleKeyword k) { v = default; this.k = k; given = true; }
        public FontDefinition value { get => v; set { v = value; k = StyleKeyword.Undefined; given = true; } }
        public StyleKeyword keyword { get => given ? k : StyleKeyword.Null; set { k = value; given = true; } }
        internal bool Has => given && k == StyleKeyword.Undefined;
        public static implicit operator StyleFontDefinition(StyleKeyword k) => new StyleFontDefinition(k);
        public static implicit operator StyleFontDefinition(FontDefinition v) => new StyleFontDefinition(v);
        public static implicit operator StyleFontDefinition(Font v) => new StyleFontDefinition(FontDefinition.FromFont(v));
        public static implicit operator StyleFontDefinition(UnityEngine.TextCore.Text.FontAsset v) => new StyleFontDefinition(FontDefinition.FromSDFFont(v));
        public static bool operator ==(StyleFontDefinition a, StyleFontDefinition b) => a.Equals(b);
        public static bool operator !=(StyleFontDefinition a, StyleFontDefinition b) => !a.Equals(b);
        public bool Equals(StyleFontDefinition o) => keyword == o.keyword && Equals(v, o.v);
        public override bool Equals(object o) => o is StyleFontDefinition s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(keyword, v);
        public override string ToString() => keyword == StyleKeyword.Undefined ? $"{v}" : keyword.ToString();
    }

    public struct StyleMaterialDefinition : IEquatable<StyleMaterialDefinition>
    {
        MaterialDefinition v; StyleKeyword k; bool given;
        public StyleMaterialDefinition(MaterialDefinition v) { this.v = v; k = StyleKeyword.Undefined; given = true; }
        public StyleMaterialDefinition(StyleKeyword k) { v = default; this.k = k; given = true; }
        public MaterialDefinition value { get => v; set { v = value; k = StyleKeyword.Undefined; given = true; } }
        public StyleKeyword keyword { get => given ? k : StyleKeyword.Null; set { k = value; given = true; } }
        internal bool Has => given && k == StyleKeyword.Undefined;
        public static implicit operator StyleMaterialDefinition(StyleKeyword k) => new StyleMaterialDefinition(k);
        public static implicit operator StyleMaterialDefinition(MaterialDefinition v) => new StyleMaterialDefinition(v);
        public StyleMaterialDefinition(Material v) : this(new MaterialDefinition { material = v }) { }
        public static implicit operator StyleMaterialDefinition(Material v) => new StyleMaterialDefinition(new MaterialDefinition { material = v });
        public static bool operator ==(StyleMaterialDefinition a, StyleMaterialDefinition b) => a.Equals(b);
        public static bool operator !=(StyleMaterialDefinition a, StyleMaterialDefinition b) => !a.Equals(b);
        public bool Equals(StyleMaterialDefinition o) => keyword == o.keyword && Equals(v, o.v);
        public override bool Equals(object o) => o is StyleMaterialDefinition s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(keyword, v);
        public override string ToString() => keyword == StyleKeyword.Undefined ? $"{v}" : keyword.ToString();
    }

    public struct StyleTextShadow : IEquatable<StyleTextShadow>
    {
        TextShadow v; StyleKeyword k; bool given;
        public StyleTextShadow(TextShadow v) { this.v = v; k = StyleKeyword.Undefined; given = true; }
        public StyleTextShadow(StyleKeyword k) { v = default; this.k = k; given = true; }
        public TextShadow value { get => v; set { v = value; k = StyleKeyword.Undefined; given = true; } }
        public StyleKeyword keyword { get => given ? k : StyleKeyword.Null; set { k = value; given = true; } }
        internal bool Has => given && k == StyleKeyword.Undefined;
        public static implicit operator StyleTextShadow(StyleKeyword k) => new StyleTextShadow(k);
        public static implicit operator StyleTextShadow(TextShadow v) => new StyleTextShadow(v);
        public static bool operator ==(StyleTextShadow a, StyleTextShadow b) => a.Equals(b);
        public static bool operator !=(StyleTextShadow a, StyleTextShadow b) => !a.Equals(b);
        public bool Equals(StyleTextShadow o) => keyword == o.keyword && Equals(v, o.v);
        public override bool Equals(object o) => o is StyleTextShadow s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(keyword, v);
        public override string ToString() => keyword == StyleKeyword.Undefined ? $"{v}" : keyword.ToString();
    }

    public struct StyleCursor : IEquatable<StyleCursor>
    {
        Cursor v; StyleKeyword k; bool given;
        public StyleCursor(Cursor v) { this.v = v; k = StyleKeyword.Undefined; given = true; }
        public StyleCursor(StyleKeyword k) { v = default; this.k = k; given = true; }
        public Cursor value { get => v; set { v = value; k = StyleKeyword.Undefined; given = true; } }
        public StyleKeyword keyword { get => given ? k : StyleKeyword.Null; set { k = value; given = true; } }
        internal bool Has => given && k == StyleKeyword.Undefined;
        public static implicit operator StyleCursor(StyleKeyword k) => new StyleCursor(k);
        public static implicit operator StyleCursor(Cursor v) => new StyleCursor(v);
        public static bool operator ==(StyleCursor a, StyleCursor b) => a.Equals(b);
        public static bool operator !=(StyleCursor a, StyleCursor b) => !a.Equals(b);
        public bool Equals(StyleCursor o) => keyword == o.keyword && Equals(v, o.v);
        public override bool Equals(object o) => o is StyleCursor s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(keyword, v);
        public override string ToString() => keyword == StyleKeyword.Undefined ? $"{v}" : keyword.ToString();
    }

    public interface IStyle
    {
        StyleLength width { get; set; }
        StyleLength height { get; set; }
        StyleLength minWidth { get; set; }
        StyleLength minHeight { get; set; }
        StyleLength maxWidth { get; set; }
        StyleLength maxHeight { get; set; }
        StyleLength left { get; set; }
        StyleLength top { get; set; }
        StyleLength right { get; set; }
        StyleLength bottom { get; set; }
        StyleLength marginLeft { get; set; }
        StyleLength marginRight { get; set; }
        StyleLength marginTop { get; set; }
        StyleLength marginBottom { get; set; }
        StyleLength paddingLeft { get; set; }
        StyleLength paddingRight { get; set; }
        StyleLength paddingTop { get; set; }
        StyleLength paddingBottom { get; set; }
        StyleLength flexBasis { get; set; }
        StyleLength fontSize { get; set; }
        StyleLength borderTopLeftRadius { get; set; }
        StyleLength borderTopRightRadius { get; set; }
        StyleLength borderBottomLeftRadius { get; set; }
        StyleLength borderBottomRightRadius { get; set; }
        StyleLength letterSpacing { get; set; }
        StyleLength wordSpacing { get; set; }
        StyleLength unityParagraphSpacing { get; set; }
        StyleFloat opacity { get; set; }
        StyleFloat flexGrow { get; set; }
        StyleFloat flexShrink { get; set; }
        StyleFloat borderLeftWidth { get; set; }
        StyleFloat borderRightWidth { get; set; }
        StyleFloat borderTopWidth { get; set; }
        StyleFloat borderBottomWidth { get; set; }
        StyleFloat unityTextOutlineWidth { get; set; }
        StyleColor color { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleColor borderLeftColor { get; set; }
        StyleColor borderRightColor { get; set; }
        StyleColor borderTopColor { get; set; }
        StyleColor borderBottomColor { get; set; }
        StyleColor unityBackgroundImageTintColor { get; set; }
        StyleColor unityTextOutlineColor { get; set; }
        StyleEnum<DisplayStyle> display { get; set; }
        StyleEnum<Visibility> visibility { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleEnum<FlexDirection> flexDirection { get; set; }
        StyleEnum<Wrap> flexWrap { get; set; }
        StyleEnum<Align> alignItems { get; set; }
        StyleEnum<Align> alignSelf { get; set; }
        StyleEnum<Align> alignContent { get; set; }
        StyleEnum<Justify> justifyContent { get; set; }
        StyleEnum<Overflow> overflow { get; set; }
        StyleEnum<WhiteSpace> whiteSpace { get; set; }
        StyleEnum<TextOverflow> textOverflow { get; set; }
        StyleEnum<TextAnchor> unityTextAlign { get; set; }
        StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
        StyleEnum<ScaleMode> unityBackgroundScaleMode { get; set; }
        StyleEnum<OverflowClipBox> unityOverflowClipBox { get; set; }
        StyleEnum<TextOverflowPosition> unityTextOverflowPosition { get; set; }
        StyleBackground backgroundImage { get; set; }
        StyleBackgroundSize backgroundSize { get; set; }
        StyleBackgroundRepeat backgroundRepeat { get; set; }
        StyleBackgroundPosition backgroundPositionX { get; set; }
        StyleBackgroundPosition backgroundPositionY { get; set; }
        StyleTranslate translate { get; set; }
        StyleScale scale { get; set; }
        StyleRotate rotate { get; set; }
        StyleTransformOrigin transformOrigin { get; set; }
        StyleList<TimeValue> transitionDuration { get; set; }
        StyleList<TimeValue> transitionDelay { get; set; }
        StyleList<StylePropertyName> transitionProperty { get; set; }
        StyleList<EasingFunction> transitionTimingFunction { get; set; }
        StyleFont unityFont { get; set; }
        StyleFontDefinition unityFontDefinition { get; set; }
        StyleMaterialDefinition unityMaterial { get; set; }
        StyleTextShadow textShadow { get; set; }
        StyleCursor cursor { get; set; }
        StyleInt unitySliceLeft { get; set; }
        StyleInt unitySliceRight { get; set; }
        StyleInt unitySliceTop { get; set; }
        StyleInt unitySliceBottom { get; set; }
        StyleFloat unitySliceScale { get; set; }
    }

    /// <summary>Inline style values set from code or the UXML style attribute.</summary>
    sealed class InlineStyle : IStyle
    {
        /// <summary>
        /// These properties only store what is assigned. In Unity, assigning an inline style
        /// property also marks the element so that style, layout or repaint run again; nothing here
        /// reacts to a change.
        /// </summary>
        public StyleLength width { get; set; }
        public StyleLength height { get; set; }
        public StyleLength minWidth { get; set; }
        public StyleLength minHeight { get; set; }
        public StyleLength maxWidth { get; set; }
        public StyleLength maxHeight { get; set; }
        public StyleLength left { get; set; }
        public StyleLength top { get; set; }
        public StyleLength right { get; set; }
        public StyleLength bottom { get; set; }
        public StyleLength marginLeft { get; set; }
        public StyleLength marginRight { get; set; }
        public StyleLength marginTop { get; set; }
        public StyleLength marginBottom { get; set; }
        public StyleLength paddingLeft { get; set; }
        public StyleLength paddingRight { get; set; }
        public StyleLength paddingTop { get; set; }
        public StyleLength paddingBottom { get; set; }
        public StyleLength flexBasis { get; set; }
        public StyleLength fontSize { get; set; }
        public StyleLength borderTopLeftRadius { get; set; }
        public StyleLength borderTopRightRadius { get; set; }
        public StyleLength borderBottomLeftRadius { get; set; }
        public StyleLength borderBottomRightRadius { get; set; }
        public StyleLength letterSpacing { get; set; }
        public StyleLength wordSpacing { get; set; }
        public StyleLength unityParagraphSpacing { get; set; }
        public StyleFloat opacity { get; set; }
        public StyleFloat flexGrow { get; set; }
        public StyleFloat flexShrink { get; set; }
        public StyleFloat borderLeftWidth { get; set; }
        public StyleFloat borderRightWidth { get; set; }
        public StyleFloat borderTopWidth { get; set; }
        public StyleFloat borderBottomWidth { get; set; }
        public StyleFloat unityTextOutlineWidth { get; set; }
        public StyleColor color { get; set; }
        public StyleColor backgroundColor { get; set; }
        public StyleColor borderLeftColor { get; set; }
        public StyleColor borderRightColor { get; set; }
        public StyleColor borderTopColor { get; set; }
        public StyleColor borderBottomColor { get; set; }
        public StyleColor unityBackgroundImageTintColor { get; set; }
        public StyleColor unityTextOutlineColor { get; set; }
        public StyleEnum<DisplayStyle> display { get; set; }
        public StyleEnum<Visibility> visibility { get; set; }
        public StyleEnum<Position> position { get; set; }
        public StyleEnum<FlexDirection> flexDirection { get; set; }
        public StyleEnum<Wrap> flexWrap { get; set; }
        public StyleEnum<Align> alignItems { get; set; }
        public StyleEnum<Align> alignSelf { get; set; }
        public StyleEnum<Align> alignContent { get; set; }
        public StyleEnum<Justify> justifyContent { get; set; }
        public StyleEnum<Overflow> overflow { get; set; }
        public StyleEnum<WhiteSpace> whiteSpace { get; set; }
        public StyleEnum<TextOverflow> textOverflow { get; set; }
        public StyleEnum<TextAnchor> unityTextAlign { get; set; }
        public StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
        public StyleEnum<ScaleMode> unityBackgroundScaleMode { get; set; }
        public StyleEnum<OverflowClipBox> unityOverflowClipBox { get; set; }
        public StyleEnum<TextOverflowPosition> unityTextOverflowPosition { get; set; }
        public StyleBackground backgroundImage { get; set; }
        public StyleBackgroundSize backgroundSize { get; set; }
        public StyleBackgroundRepeat backgroundRepeat { get; set; }
        public StyleBackgroundPosition backgroundPositionX { get; set; }
        public StyleBackgroundPosition backgroundPositionY { get; set; }
        public StyleTranslate translate { get; set; }
        public StyleScale scale { get; set; }
        public StyleRotate rotate { get; set; }
        public StyleTransformOrigin transformOrigin { get; set; }
        public StyleList<TimeValue> transitionDuration { get; set; }
        public StyleList<TimeValue> transitionDelay { get; set; }
        public StyleList<StylePropertyName> transitionProperty { get; set; }
        public StyleList<EasingFunction> transitionTimingFunction { get; set; }
        public StyleFont unityFont { get; set; }
        public StyleFontDefinition unityFontDefinition { get; set; }
        public StyleMaterialDefinition unityMaterial { get; set; }
        public StyleTextShadow textShadow { get; set; }
        public StyleCursor cursor { get; set; }
        public StyleInt unitySliceLeft { get; set; }
        public StyleInt unitySliceRight { get; set; }
        public StyleInt unitySliceTop { get; set; }
        public StyleInt unitySliceBottom { get; set; }
        public StyleFloat unitySliceScale { get; set; }
    }

    public interface IResolvedStyle
    {
        float width { get; }
        float height { get; }
        float minWidth { get; }
        float minHeight { get; }
        float maxWidth { get; }
        float maxHeight { get; }
        float left { get; }
        float top { get; }
        float right { get; }
        float bottom { get; }
        float marginLeft { get; }
        float marginRight { get; }
        float marginTop { get; }
        float marginBottom { get; }
        float paddingLeft { get; }
        float paddingRight { get; }
        float paddingTop { get; }
        float paddingBottom { get; }
        float flexBasis { get; }
        float fontSize { get; }
        float borderTopLeftRadius { get; }
        float borderTopRightRadius { get; }
        float borderBottomLeftRadius { get; }
        float borderBottomRightRadius { get; }
        float letterSpacing { get; }
        float wordSpacing { get; }
        float unityParagraphSpacing { get; }
        float opacity { get; }
        float flexGrow { get; }
        float flexShrink { get; }
        float borderLeftWidth { get; }
        float borderRightWidth { get; }
        float borderTopWidth { get; }
        float borderBottomWidth { get; }
        float unityTextOutlineWidth { get; }
        Color color { get; }
        Color backgroundColor { get; }
        Color borderLeftColor { get; }
        Color borderRightColor { get; }
        Color borderTopColor { get; }
        Color borderBottomColor { get; }
        Color unityBackgroundImageTintColor { get; }
        Color unityTextOutlineColor { get; }
        DisplayStyle display { get; }
        Visibility visibility { get; }
        Position position { get; }
        FlexDirection flexDirection { get; }
        Wrap flexWrap { get; }
        Align alignItems { get; }
        Align alignSelf { get; }
        Align alignContent { get; }
        Justify justifyContent { get; }
        Overflow overflow { get; }
        WhiteSpace whiteSpace { get; }
        TextOverflow textOverflow { get; }
        TextAnchor unityTextAlign { get; }
        FontStyle unityFontStyleAndWeight { get; }
        ScaleMode unityBackgroundScaleMode { get; }
        OverflowClipBox unityOverflowClipBox { get; }
        TextOverflowPosition unityTextOverflowPosition { get; }
        Vector3 translate { get; }
        Vector3 scale { get; }
        Quaternion rotate { get; }
        Background backgroundImage { get; }
        Vector3 transformOrigin { get; }
    }

    /// <summary>Computed values: inline pixels and enums, else the defaults; sizes and places from the layout.</summary>
    sealed class ResolvedStyle : IResolvedStyle
    {
        /// <summary>
        /// Unity resolves these from the element's full computed style, so values from style sheets
        /// and inheritance count there. This stub reads only the element's inline style and layout,
        /// plus the inherited font size, colour and visibility that the element itself supplies.
        /// </summary>
        readonly VisualElement e;
        internal ResolvedStyle(VisualElement e) { this.e = e; }
        /// <summary>
        /// A percentage is multiplied by the basis: Length.Percent(10) with a basis of 200 gives
        /// 20. A plain length gives its number in pixels. Any keyword, including Null for a
        /// property never set, gives the fallback. Every caller here passes the parent's width as
        /// the basis, even for heights, top, bottom and vertical margins and paddings; Unity's
        /// layout takes top, bottom and min and max heights against the parent's height. A value
        /// holding Length.Auto() still has keyword Undefined, so it gives 0, not the fallback.
        /// </summary>
        float Px(StyleLength s, float basis, float fallback) => s.keyword == StyleKeyword.Undefined && s.value.unit == LengthUnit.Percent ? basis * s.value.value / 100f : s.keyword == StyleKeyword.Undefined ? s.value.value : fallback;
        /// <summary>
        /// With no parent this falls back to Screen.width: a root element with marginLeft
        /// Length.Percent(50) on a 1920-pixel-wide screen resolves to 960.
        /// </summary>
        float Pw => e.hierarchy.parent?.layout.width ?? Screen.width;
        public float width => e.layout.width;
        public float height => e.layout.height;
        public float minWidth => Px(e.style.minWidth, Pw, float.NaN);
        public float minHeight => Px(e.style.minHeight, Pw, float.NaN);
        public float maxWidth => Px(e.style.maxWidth, Pw, float.NaN);
        public float maxHeight => Px(e.style.maxHeight, Pw, float.NaN);
        public float left => e.layout.x;
        public float top => e.layout.y;
        public float right => Px(e.style.right, Pw, float.NaN);
        public float bottom => Px(e.style.bottom, Pw, float.NaN);
        public float marginLeft => Px(e.style.marginLeft, Pw, 0);
        public float marginRight => Px(e.style.marginRight, Pw, 0);
        public float marginTop => Px(e.style.marginTop, Pw, 0);
        public float marginBottom => Px(e.style.marginBottom, Pw, 0);
        public float paddingLeft => Px(e.style.paddingLeft, Pw, 0);
        public float paddingRight => Px(e.style.paddingRight, Pw, 0);
        public float paddingTop => Px(e.style.paddingTop, Pw, 0);
        public float paddingBottom => Px(e.style.paddingBottom, Pw, 0);
        public float flexBasis => Px(e.style.flexBasis, Pw, float.NaN);
        public float fontSize => e.InheritedFontSize();
        public float borderTopLeftRadius => Px(e.style.borderTopLeftRadius, Pw, 0);
        public float borderTopRightRadius => Px(e.style.borderTopRightRadius, Pw, 0);
        public float borderBottomLeftRadius => Px(e.style.borderBottomLeftRadius, Pw, 0);
        public float borderBottomRightRadius => Px(e.style.borderBottomRightRadius, Pw, 0);
        public float letterSpacing => Px(e.style.letterSpacing, Pw, 0);
        public float wordSpacing => Px(e.style.wordSpacing, Pw, 0);
        public float unityParagraphSpacing => Px(e.style.unityParagraphSpacing, Pw, 0);
        public float opacity => e.style.opacity.Has ? e.style.opacity.value : 1f;
        public float flexGrow => e.style.flexGrow.Has ? e.style.flexGrow.value : 0f;
        public float flexShrink => e.style.flexShrink.Has ? e.style.flexShrink.value : 1f;
        public float borderLeftWidth => e.style.borderLeftWidth.Has ? e.style.borderLeftWidth.value : 0f;
        public float borderRightWidth => e.style.borderRightWidth.Has ? e.style.borderRightWidth.value : 0f;
        public float borderTopWidth => e.style.borderTopWidth.Has ? e.style.borderTopWidth.value : 0f;
        public float borderBottomWidth => e.style.borderBottomWidth.Has ? e.style.borderBottomWidth.value : 0f;
        public float unityTextOutlineWidth => e.style.unityTextOutlineWidth.Has ? e.style.unityTextOutlineWidth.value : 0f;
        public Color color => e.InheritedColor();
        public Color backgroundColor => e.style.backgroundColor.Has ? e.style.backgroundColor.value : Color.clear;
        public Color borderLeftColor => e.style.borderLeftColor.Has ? e.style.borderLeftColor.value : Color.clear;
        public Color borderRightColor => e.style.borderRightColor.Has ? e.style.borderRightColor.value : Color.clear;
        public Color borderTopColor => e.style.borderTopColor.Has ? e.style.borderTopColor.value : Color.clear;
        public Color borderBottomColor => e.style.borderBottomColor.Has ? e.style.borderBottomColor.value : Color.clear;
        public Color unityBackgroundImageTintColor => e.style.unityBackgroundImageTintColor.Has ? e.style.unityBackgroundImageTintColor.value : Color.white;
        public Color unityTextOutlineColor => e.style.unityTextOutlineColor.Has ? e.style.unityTextOutlineColor.value : Color.clear;
        public DisplayStyle display => e.style.display.Has ? e.style.display.value : DisplayStyle.Flex;
        public Visibility visibility => e.InheritedVisibility();
        public Position position => e.style.position.Has ? e.style.position.value : default;
        public FlexDirection flexDirection => e.style.flexDirection.Has ? e.style.flexDirection.value : FlexDirection.Column;
        public Wrap flexWrap => e.style.flexWrap.Has ? e.style.flexWrap.value : default;
        public Align alignItems => e.style.alignItems.Has ? e.style.alignItems.value : Align.Stretch;
        public Align alignSelf => e.style.alignSelf.Has ? e.style.alignSelf.value : Align.Auto;
        public Align alignContent => e.style.alignContent.Has ? e.style.alignContent.value : Align.FlexStart;
        public Justify justifyContent => e.style.justifyContent.Has ? e.style.justifyContent.value : default;
        public Overflow overflow => e.style.overflow.Has ? e.style.overflow.value : default;
        public WhiteSpace whiteSpace => e.style.whiteSpace.Has ? e.style.whiteSpace.value : default;
        public TextOverflow textOverflow => e.style.textOverflow.Has ? e.style.textOverflow.value : default;
        public TextAnchor unityTextAlign => e.style.unityTextAlign.Has ? e.style.unityTextAlign.value : TextAnchor.UpperLeft;
        public FontStyle unityFontStyleAndWeight => e.style.unityFontStyleAndWeight.Has ? e.style.unityFontStyleAndWeight.value : default;
        public ScaleMode unityBackgroundScaleMode => e.style.unityBackgroundScaleMode.Has ? e.style.unityBackgroundScaleMode.value : default;
        public OverflowClipBox unityOverflowClipBox => e.style.unityOverflowClipBox.Has ? e.style.unityOverflowClipBox.value : default;
        public TextOverflowPosition unityTextOverflowPosition => e.style.unityTextOverflowPosition.Has ? e.style.unityTextOverflowPosition.value : default;
        public Vector3 translate { get { var o = e.Offset; return new Vector3(o.x, o.y, e.style.translate.value.z); } }
        public Vector3 scale => e.style.scale.Has ? e.style.scale.value.value : Vector3.one;
        /// <summary>
        /// Only the style angle is used, always as a turn about the z axis. The Rotate axis is
        /// ignored, which differs from Unity, where the resolved rotation uses both the angle and
        /// the axis. A rotate never set holds a zero angle, so it gives the identity rotation.
        /// </summary>
        public Quaternion rotate => Quaternion.Euler(0, 0, e.style.rotate.value.angle.ToDegrees());
        public Background backgroundImage => e.style.backgroundImage.value;
        /// <summary>
        /// This is always the centre of the layout box, whatever style.transformOrigin holds; Unity
        /// resolves the origin set in the style. The two agree only when the origin is left at its
        /// 50% and 50% default.
        /// </summary>
        public Vector3 transformOrigin => new Vector3(e.layout.width / 2, e.layout.height / 2, 0);
    }}
