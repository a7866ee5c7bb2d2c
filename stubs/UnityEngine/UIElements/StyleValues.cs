// Stand-in for Unity (UnityEngine.UIElements): style values (StyleLength, StyleFloat, StyleColor, StyleEnum...), Length, Angle,
// Translate/Rotate/Scale, Background, FontDefinition and the style enums. A style value either holds a value (keyword Undefined)
// or a keyword (Null = unset, Auto, None, Initial), as in Unity.
using System;
using System.Globalization;

namespace UnityEngine.UIElements
{
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }
    public enum LengthUnit { Pixel, Percent }
    public enum AngleUnit { Degree, Gradian, Radian, Turn }
    public enum DisplayStyle { Flex, None }
    public enum Position { Relative, Absolute }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum Wrap { NoWrap, Wrap, WrapReverse }
    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }
    public enum Justify { FlexStart, Center, FlexEnd, SpaceBetween, SpaceAround, SpaceEvenly }
    public enum Overflow { Visible, Hidden }
    public enum OverflowClipBox { PaddingBox, ContentBox }
    public enum WhiteSpace { Normal, NoWrap, Pre, PreWrap }
    public enum TextOverflow { Clip, Ellipsis }
    public enum Visibility { Visible, Hidden }
    public enum PickingMode { Position, Ignore }
    public enum ScrollViewMode { Vertical, Horizontal, VerticalAndHorizontal }
    public enum ScrollerVisibility { Auto, AlwaysVisible, Hidden }
    public enum SliderDirection { Horizontal, Vertical }
    public enum TrickleDown { NoTrickleDown, TrickleDown }
    public enum PanelScaleMode { ConstantPixelSize, ConstantPhysicalSize, ScaleWithScreenSize }
    public enum PanelScreenMatchMode { MatchWidthOrHeight, Shrink, Expand }
    public enum ArcDirection { Clockwise, CounterClockwise }
    public enum FillRule { NonZero, OddEven }

    public struct Length : IEquatable<Length>
    {
        public float value;
        public LengthUnit unit;
        public Length(float value) : this(value, LengthUnit.Pixel) { }
        public Length(float value, LengthUnit unit) { this.value = value; this.unit = unit; }
        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
        public static implicit operator Length(float value) => new Length(value);
        public bool Equals(Length other) => value == other.value && unit == other.unit;
        public override bool Equals(object obj) => obj is Length l && Equals(l);
        public override int GetHashCode() => value.GetHashCode() ^ (int)unit;
        public static bool operator ==(Length a, Length b) => a.Equals(b);
        public static bool operator !=(Length a, Length b) => !a.Equals(b);
        public override string ToString() => value.ToString(CultureInfo.InvariantCulture) + (unit == LengthUnit.Percent ? "%" : "px");
    }

    public struct Angle : IEquatable<Angle>
    {
        float m_Value; AngleUnit m_Unit;
        public Angle(float value) : this(value, AngleUnit.Degree) { }
        public Angle(float value, AngleUnit unit) { m_Value = value; m_Unit = unit; }
        public float value { get => m_Value; set => m_Value = value; }
        public AngleUnit unit { get => m_Unit; set => m_Unit = value; }
        /// <summary>
        /// Only a degree factory exists in this stub; Unity's Angle also offers Gradians, Radians
        /// and Turns factories.
        /// </summary>
        public static Angle Degrees(float value) => new Angle(value, AngleUnit.Degree);
        public static implicit operator Angle(float value) => new Angle(value);
        public bool Equals(Angle other) => m_Value == other.m_Value && m_Unit == other.m_Unit;
        public override bool Equals(object obj) => obj is Angle a && Equals(a);
        public override int GetHashCode() => m_Value.GetHashCode() ^ (int)m_Unit;
        public static bool operator ==(Angle a, Angle b) => a.Equals(b);
        public static bool operator !=(Angle a, Angle b) => !a.Equals(b);
        /// <summary>
        /// Always appends deg whatever the unit, so an angle of 1 in radians prints as 1deg.
        /// Unity's Angle picks the suffix from its unit (deg, grad, rad or turn).
        /// </summary>
        public override string ToString() => m_Value.ToString(CultureInfo.InvariantCulture) + "deg";
    }

    public struct Translate
    {
        public Translate(Length x, Length y, float z) { this.x = x; this.y = y; this.z = z; }
        public Translate(Length x, Length y) : this(x, y, 0f) { }
        public Length x { get; set; }
        public Length y { get; set; }
        public float z { get; set; }
        public static Translate None() => new Translate(0f, 0f, 0f);
    }

    public struct Rotate
    {
        public Rotate(Angle angle) { this.angle = angle; axis = new Vector3(0f, 0f, 1f); }
        public Rotate(Angle angle, Vector3 axis) { this.angle = angle; this.axis = axis; }
        public Angle angle { get; set; }
        public Vector3 axis { get; set; }
        public static Rotate None() => new Rotate(0f);
    }

    public struct Scale
    {
        public Scale(Vector2 scale) { value = new Vector3(scale.x, scale.y, 1f); }
        public Scale(Vector3 scale) { value = scale; }
        public Vector3 value { get; set; }
        public static Scale None() => new Scale(new Vector3(1f, 1f, 1f));
    }

    public struct TransformOrigin
    {
        public TransformOrigin(Length x, Length y, float z) { this.x = x; this.y = y; this.z = z; }
        public TransformOrigin(Length x, Length y) : this(x, y, 0f) { }
        public Length x { get; set; }
        public Length y { get; set; }
        public float z { get; set; }
        public static TransformOrigin Initial() => new TransformOrigin(Length.Percent(50f), Length.Percent(50f), 0f);
    }

    /// <summary>
    /// Unity's TextShadow also has a blurRadius field, which this stub leaves out, so a shadow here
    /// carries only an offset and a color.
    /// </summary>
    public struct TextShadow
    {
        public Vector2 offset;
        public Color color;
    }

    /// <summary>
    /// Holds only a texture or a vector image; Unity's Background can also hold a sprite or a
    /// render texture.
    /// </summary>
    public struct Background
    {
        public Texture2D texture { get; set; }
        public VectorImage vectorImage { get; set; }
        public static Background FromTexture2D(Texture2D t) => new Background { texture = t };
        public static Background FromVectorImage(VectorImage vi) => new Background { vectorImage = vi };
    }

    /// <summary>
    /// Wraps only a Font; Unity's FontDefinition can also hold a font asset (built with
    /// FromSDFFont), which this stub omits.
    /// </summary>
    public struct FontDefinition
    {
        public Font font { get; set; }
        public static FontDefinition FromFont(Font f) => new FontDefinition { font = f };
    }

    // ---- The style value wrappers ----
    public struct StyleLength : IEquatable<StyleLength>
    {
        Length m_Value; StyleKeyword m_Keyword;
        public StyleLength(float v) : this(new Length(v)) { }
        public StyleLength(Length v) { m_Value = v; m_Keyword = StyleKeyword.Undefined; }
        public StyleLength(StyleKeyword keyword) { m_Value = default; m_Keyword = keyword; }
        public Length value { get => m_Keyword == StyleKeyword.Undefined ? m_Value : default; set { m_Value = value; m_Keyword = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => m_Keyword; set => m_Keyword = value; }
        public static implicit operator StyleLength(StyleKeyword k) => new StyleLength(k);
        public static implicit operator StyleLength(float v) => new StyleLength(v);
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        public bool Equals(StyleLength o) => m_Keyword == o.m_Keyword && m_Value == o.m_Value;
        public override bool Equals(object obj) => obj is StyleLength s && Equals(s);
        public override int GetHashCode() => m_Value.GetHashCode() ^ (int)m_Keyword;
        public static bool operator ==(StyleLength a, StyleLength b) => a.Equals(b);
        public static bool operator !=(StyleLength a, StyleLength b) => !a.Equals(b);
        public override string ToString() => m_Keyword == StyleKeyword.Undefined ? m_Value.ToString() : m_Keyword.ToString();
    }

    public struct StyleFloat : IEquatable<StyleFloat>
    {
        float m_Value; StyleKeyword m_Keyword;
        public StyleFloat(float v) { m_Value = v; m_Keyword = StyleKeyword.Undefined; }
        public StyleFloat(StyleKeyword keyword) { m_Value = 0f; m_Keyword = keyword; }
        public float value { get => m_Keyword == StyleKeyword.Undefined ? m_Value : 0f; set { m_Value = value; m_Keyword = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => m_Keyword; set => m_Keyword = value; }
        public static implicit operator StyleFloat(StyleKeyword k) => new StyleFloat(k);
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
        public bool Equals(StyleFloat o) => m_Keyword == o.m_Keyword && m_Value == o.m_Value;
        public override bool Equals(object obj) => obj is StyleFloat s && Equals(s);
        public override int GetHashCode() => m_Value.GetHashCode() ^ (int)m_Keyword;
        public static bool operator ==(StyleFloat a, StyleFloat b) => a.Equals(b);
        public static bool operator !=(StyleFloat a, StyleFloat b) => !a.Equals(b);
        public override string ToString() => m_Keyword == StyleKeyword.Undefined ? m_Value.ToString(CultureInfo.InvariantCulture) : m_Keyword.ToString();
    }

    public struct StyleInt : IEquatable<StyleInt>
    {
        int m_Value; StyleKeyword m_Keyword;
        public StyleInt(int v) { m_Value = v; m_Keyword = StyleKeyword.Undefined; }
        public StyleInt(StyleKeyword keyword) { m_Value = 0; m_Keyword = keyword; }
        public int value { get => m_Keyword == StyleKeyword.Undefined ? m_Value : 0; set { m_Value = value; m_Keyword = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => m_Keyword; set => m_Keyword = value; }
        public static implicit operator StyleInt(StyleKeyword k) => new StyleInt(k);
        public static implicit operator StyleInt(int v) => new StyleInt(v);
        public bool Equals(StyleInt o) => m_Keyword == o.m_Keyword && m_Value == o.m_Value;
        public override bool Equals(object obj) => obj is StyleInt s && Equals(s);
        public override int GetHashCode() => m_Value ^ (int)m_Keyword;
        public static bool operator ==(StyleInt a, StyleInt b) => a.Equals(b);
        public static bool operator !=(StyleInt a, StyleInt b) => !a.Equals(b);
        public override string ToString() => m_Keyword == StyleKeyword.Undefined ? m_Value.ToString(CultureInfo.InvariantCulture) : m_Keyword.ToString();
    }

    public struct StyleColor : IEquatable<StyleColor>
    {
        Color m_Value; StyleKeyword m_Keyword;
        public StyleColor(Color v) { m_Value = v; m_Keyword = StyleKeyword.Undefined; }
        public StyleColor(StyleKeyword keyword) { m_Value = default; m_Keyword = keyword; }
        public Color value { get => m_Keyword == StyleKeyword.Undefined ? m_Value : default; set { m_Value = value; m_Keyword = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => m_Keyword; set => m_Keyword = value; }
        public static implicit operator StyleColor(StyleKeyword k) => new StyleColor(k);
        public static implicit operator StyleColor(Color v) => new StyleColor(v);
        public bool Equals(StyleColor o) => m_Keyword == o.m_Keyword && m_Value == o.m_Value;
        public override bool Equals(object obj) => obj is StyleColor s && Equals(s);
        public override int GetHashCode() => m_Value.GetHashCode() ^ (int)m_Keyword;
        public static bool operator ==(StyleColor a, StyleColor b) => a.Equals(b);
        public static bool operator !=(StyleColor a, StyleColor b) => !a.Equals(b);
        public static bool operator ==(StyleColor a, Color b) => a.m_Keyword == StyleKeyword.Undefined && a.m_Value == b;
        public static bool operator !=(StyleColor a, Color b) => !(a == b);
        public override string ToString() => m_Keyword == StyleKeyword.Undefined ? m_Value.ToString() : m_Keyword.ToString();
    }

    public struct StyleEnum<T> : IEquatable<StyleEnum<T>> where T : struct, IConvertible
    {
        T m_Value; StyleKeyword m_Keyword;
        public StyleEnum(T v) { m_Value = v; m_Keyword = StyleKeyword.Undefined; }
        public StyleEnum(StyleKeyword keyword) { m_Value = default; m_Keyword = keyword; }
        public T value { get => m_Keyword == StyleKeyword.Undefined ? m_Value : default; set { m_Value = value; m_Keyword = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => m_Keyword; set => m_Keyword = value; }
        public static implicit operator StyleEnum<T>(StyleKeyword k) => new StyleEnum<T>(k);
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public bool Equals(StyleEnum<T> o) => m_Keyword == o.m_Keyword && m_Value.Equals(o.m_Value);
        public override bool Equals(object obj) => obj is StyleEnum<T> s && Equals(s);
        public override int GetHashCode() => m_Value.GetHashCode() ^ (int)m_Keyword;
        public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) => a.Equals(b);
        public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) => !a.Equals(b);
        public override string ToString() => m_Keyword == StyleKeyword.Undefined ? m_Value.ToString() : m_Keyword.ToString();
    }

    // Reference-valued style wrappers share one shape.
    public struct StyleFont : IEquatable<StyleFont>
    {
        Font m_Value; StyleKeyword m_Keyword;
        public StyleFont(Font v) { m_Value = v; m_Keyword = StyleKeyword.Undefined; }
        public StyleFont(StyleKeyword keyword) { m_Value = null; m_Keyword = keyword; }
        public Font value { get => m_Keyword == StyleKeyword.Undefined ? m_Value : null; set { m_Value = value; m_Keyword = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => m_Keyword; set => m_Keyword = value; }
        public static implicit operator StyleFont(StyleKeyword k) => new StyleFont(k);
        public static implicit operator StyleFont(Font v) => new StyleFont(v);
        public bool Equals(StyleFont o) => m_Keyword == o.m_Keyword && ReferenceEquals(m_Value, o.m_Value);
        public override bool Equals(object obj) => obj is StyleFont s && Equals(s);
        public override int GetHashCode() => (int)m_Keyword;
    }

    /// <summary>
    /// From here to the end of the file, the wrappers declare no IEquatable, ==, != or ToString,
    /// all of which Unity's style structs provide. Here Equals falls back to the default
    /// field-by-field ValueType comparison, and == between two of these values does not compile.
    /// </summary>
    public struct StyleFontDefinition
    {
        FontDefinition m_Value; StyleKeyword m_Keyword;
        public StyleFontDefinition(FontDefinition v) { m_Value = v; m_Keyword = StyleKeyword.Undefined; }
        public StyleFontDefinition(Font v) : this(FontDefinition.FromFont(v)) { }
        public StyleFontDefinition(StyleKeyword keyword) { m_Value = default; m_Keyword = keyword; }
        public FontDefinition value { get => m_Keyword == StyleKeyword.Undefined ? m_Value : default; set { m_Value = value; m_Keyword = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => m_Keyword; set => m_Keyword = value; }
        public static implicit operator StyleFontDefinition(StyleKeyword k) => new StyleFontDefinition(k);
        public static implicit operator StyleFontDefinition(FontDefinition v) => new StyleFontDefinition(v);
    }

    public struct StyleBackground
    {
        Background m_Value; StyleKeyword m_Keyword;
        public StyleBackground(Background v) { m_Value = v; m_Keyword = StyleKeyword.Undefined; }
        public StyleBackground(Texture2D v) : this(Background.FromTexture2D(v)) { }
        public StyleBackground(VectorImage v) : this(Background.FromVectorImage(v)) { }
        public StyleBackground(StyleKeyword keyword) { m_Value = default; m_Keyword = keyword; }
        public Background value { get => m_Keyword == StyleKeyword.Undefined ? m_Value : default; set { m_Value = value; m_Keyword = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => m_Keyword; set => m_Keyword = value; }
        public static implicit operator StyleBackground(StyleKeyword k) => new StyleBackground(k);
        public static implicit operator StyleBackground(Background v) => new StyleBackground(v);
        public static implicit operator StyleBackground(Texture2D v) => new StyleBackground(v);
        public static implicit operator StyleBackground(VectorImage v) => new StyleBackground(v);
    }

    public struct StyleTranslate
    {
        Translate m_Value; StyleKeyword m_Keyword;
        public StyleTranslate(Translate v) { m_Value = v; m_Keyword = StyleKeyword.Undefined; }
        public StyleTranslate(StyleKeyword keyword) { m_Value = default; m_Keyword = keyword; }
        public Translate value { get => m_Keyword == StyleKeyword.Undefined ? m_Value : default; set { m_Value = value; m_Keyword = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => m_Keyword; set => m_Keyword = value; }
        public static implicit operator StyleTranslate(StyleKeyword k) => new StyleTranslate(k);
        public static implicit operator StyleTranslate(Translate v) => new StyleTranslate(v);
    }

    public struct StyleRotate
    {
        Rotate m_Value; StyleKeyword m_Keyword;
        public StyleRotate(Rotate v) { m_Value = v; m_Keyword = StyleKeyword.Undefined; }
        public StyleRotate(StyleKeyword keyword) { m_Value = default; m_Keyword = keyword; }
        public Rotate value { get => m_Keyword == StyleKeyword.Undefined ? m_Value : default; set { m_Value = value; m_Keyword = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => m_Keyword; set => m_Keyword = value; }
        public static implicit operator StyleRotate(StyleKeyword k) => new StyleRotate(k);
        public static implicit operator StyleRotate(Rotate v) => new StyleRotate(v);
    }

    public struct StyleScale
    {
        Scale m_Value; StyleKeyword m_Keyword;
        public StyleScale(Scale v) { m_Value = v; m_Keyword = StyleKeyword.Undefined; }
        public StyleScale(Vector2 v) : this(new Scale(v)) { }
        public StyleScale(StyleKeyword keyword) { m_Value = default; m_Keyword = keyword; }
        public Scale value { get => m_Keyword == StyleKeyword.Undefined ? m_Value : default; set { m_Value = value; m_Keyword = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => m_Keyword; set => m_Keyword = value; }
        public static implicit operator StyleScale(StyleKeyword k) => new StyleScale(k);
        public static implicit operator StyleScale(Scale v) => new StyleScale(v);
    }

    public struct StyleTextShadow
    {
        TextShadow m_Value; StyleKeyword m_Keyword;
        public StyleTextShadow(TextShadow v) { m_Value = v; m_Keyword = StyleKeyword.Undefined; }
        public StyleTextShadow(StyleKeyword keyword) { m_Value = default; m_Keyword = keyword; }
        public TextShadow value { get => m_Keyword == StyleKeyword.Undefined ? m_Value : default; set { m_Value = value; m_Keyword = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => m_Keyword; set => m_Keyword = value; }
        public static implicit operator StyleTextShadow(StyleKeyword k) => new StyleTextShadow(k);
        public static implicit operator StyleTextShadow(TextShadow v) => new StyleTextShadow(v);
    }

    public struct StyleTransformOrigin
    {
        TransformOrigin m_Value; StyleKeyword m_Keyword;
        public StyleTransformOrigin(TransformOrigin v) { m_Value = v; m_Keyword = StyleKeyword.Undefined; }
        public StyleTransformOrigin(StyleKeyword keyword) { m_Value = default; m_Keyword = keyword; }
        public TransformOrigin value { get => m_Keyword == StyleKeyword.Undefined ? m_Value : default; set { m_Value = value; m_Keyword = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => m_Keyword; set => m_Keyword = value; }
        public static implicit operator StyleTransformOrigin(StyleKeyword k) => new StyleTransformOrigin(k);
        public static implicit operator StyleTransformOrigin(TransformOrigin v) => new StyleTransformOrigin(v);
    }
}
