// Stand-in for the engine's UI Toolkit styles: style values (StyleLength, StyleColor, ...), the inline
// IStyle (values stored and read back) and IResolvedStyle (read from the stored style, with defaults).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }
    public enum LengthUnit { Pixel, Percent }
    public enum AngleUnit { Degree, Gradian, Radian, Turn }
    public enum TimeUnit { Second, Millisecond }
    public enum DisplayStyle { Flex, None }
    public enum Visibility { Visible, Hidden }
    public enum Position { Relative, Absolute }
    public enum Overflow { Visible, Hidden }
    public enum OverflowClipBox { PaddingBox, ContentBox }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum Wrap { NoWrap, Wrap, WrapReverse }
    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }
    public enum Justify { FlexStart, Center, FlexEnd, SpaceBetween, SpaceAround, SpaceEvenly }
    public enum WhiteSpace { Normal, NoWrap, Pre, PreWrap }
    public enum TextOverflow { Clip, Ellipsis }
    public enum TextOverflowPosition { End, Start, Middle }
    public enum Repeat { NoRepeat, Space, Round, Repeat }
    public enum BackgroundSizeType { Length, Cover, Contain }
    public enum BackgroundPositionKeyword { Center, Top, Bottom, Left, Right }
    public enum EasingMode { Ease, EaseIn, EaseOut, EaseInOut, Linear, EaseInSine, EaseOutSine, EaseInOutSine, EaseInCubic, EaseOutCubic, EaseInOutCubic, EaseInCirc, EaseOutCirc, EaseInOutCirc, EaseInElastic, EaseOutElastic, EaseInOutElastic, EaseInBack, EaseOutBack, EaseInOutBack, EaseInBounce, EaseOutBounce, EaseInOutBounce }

    internal interface IStyleValueKeyword { StyleKeyword keyword { get; set; } }

    public partial struct Length : IEquatable<Length>, IComparable<Length>
    {
        public float value { get; set; }
        public LengthUnit unit { get; set; }
        internal StyleKeyword special;
        public Length(float value) : this(value, LengthUnit.Pixel) { }
        public Length(float value, LengthUnit unit) { this.value = value; this.unit = unit; special = StyleKeyword.Undefined; }
        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
        public static Length Pixels(float value) => new Length(value);
        public static Length Auto() => new Length { special = StyleKeyword.Auto };
        public static Length None() => new Length { special = StyleKeyword.None };
        public bool IsAuto() => special == StyleKeyword.Auto;
        public bool IsNone() => special == StyleKeyword.None;
        public static implicit operator Length(float value) => new Length(value);
        public static bool operator ==(Length a, Length b) => a.Equals(b);
        public static bool operator !=(Length a, Length b) => !a.Equals(b);
        public bool Equals(Length o) => value == o.value && unit == o.unit && special == o.special;
        public override bool Equals(object o) => o is Length l && Equals(l);
        public override int GetHashCode() => HashCode.Combine(value, unit, special);
        public int CompareTo(Length o) => value.CompareTo(o.value);
        public override string ToString() => IsAuto() ? "auto" : IsNone() ? "none" : unit == LengthUnit.Percent ? value + "%" : value + "px";
        /// <summary>
        /// An auto or none length resolves to 0 here. In Unity the layout pass computes auto sizes
        /// and margins, so resolved values that rest on them can differ.
        /// </summary>
        internal float Resolve(float basis) => special != StyleKeyword.Undefined ? 0f : unit == LengthUnit.Percent ? basis * value / 100f : value;
    }

    public partial struct Angle : IEquatable<Angle>
    {
        public float value { get; set; }
        public AngleUnit unit { get; set; }
        public Angle(float value) : this(value, AngleUnit.Degree) { }
        public Angle(float value, AngleUnit unit) { this.value = value; this.unit = unit; }
        public static Angle Degrees(float value) => new Angle(value);
        public static Angle Radians(float value) => new Angle(value, AngleUnit.Radian);
        public static Angle Gradians(float value) => new Angle(value, AngleUnit.Gradian);
        public static Angle Turns(float value) => new Angle(value, AngleUnit.Turn);
        public static Angle None() => new Angle(0);
        public float ToDegrees() => unit switch { AngleUnit.Radian => value * Mathf.Rad2Deg, AngleUnit.Gradian => value * 0.9f, AngleUnit.Turn => value * 360f, _ => value };
        public float ToRadians() => ToDegrees() * Mathf.Deg2Rad;
        public float ToGradians() => ToDegrees() / 0.9f;
        public float ToTurns() => ToDegrees() / 360f;
        public static implicit operator Angle(float value) => new Angle(value);
        public static bool operator ==(Angle a, Angle b) => a.Equals(b);
        public static bool operator !=(Angle a, Angle b) => !a.Equals(b);
        public bool Equals(Angle o) => value == o.value && unit == o.unit;
        public override bool Equals(object o) => o is Angle a && Equals(a);
        public override int GetHashCode() => HashCode.Combine(value, unit);
        public override string ToString() => value + unit.ToString().ToLowerInvariant();
    }

    public partial struct TimeValue : IEquatable<TimeValue>
    {
        public float value { get; set; }
        public TimeUnit unit { get; set; }
        public TimeValue(float value) : this(value, TimeUnit.Second) { }
        public TimeValue(float value, TimeUnit unit) { this.value = value; this.unit = unit; }
        public static implicit operator TimeValue(float value) => new TimeValue(value);
        public bool Equals(TimeValue o) => value == o.value && unit == o.unit;
        public override bool Equals(object o) => o is TimeValue t && Equals(t);
        public override int GetHashCode() => HashCode.Combine(value, unit);
        public static bool operator ==(TimeValue a, TimeValue b) => a.Equals(b);
        public static bool operator !=(TimeValue a, TimeValue b) => !a.Equals(b);
        public override string ToString() => value + (unit == TimeUnit.Second ? "s" : "ms");
    }

    public partial struct StylePropertyName : IEquatable<StylePropertyName>
    {
        readonly string name;
        public StylePropertyName(string name) { this.name = name; }
        public static implicit operator StylePropertyName(string name) => new StylePropertyName(name);
        public static bool IsNullOrEmpty(StylePropertyName n) => string.IsNullOrEmpty(n.name);
        public bool Equals(StylePropertyName o) => name == o.name;
        public override bool Equals(object o) => o is StylePropertyName n && Equals(n);
        public override int GetHashCode() => name?.GetHashCode() ?? 0;
        public static bool operator ==(StylePropertyName a, StylePropertyName b) => a.Equals(b);
        public static bool operator !=(StylePropertyName a, StylePropertyName b) => !a.Equals(b);
        public override string ToString() => name;
    }

    public partial struct EasingFunction
    {
        public EasingMode mode { get; set; }
        public EasingFunction(EasingMode mode) { this.mode = mode; }
        public static implicit operator EasingFunction(EasingMode mode) => new EasingFunction(mode);
    }

    public partial struct Translate : IEquatable<Translate>
    {
        public Length x { get; set; }
        public Length y { get; set; }
        public float z { get; set; }
        public Translate(Length x, Length y) : this(x, y, 0) { }
        public Translate(Length x, Length y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Translate None() => new Translate(0, 0, 0);
        public bool Equals(Translate o) => x == o.x && y == o.y && z == o.z;
        public override bool Equals(object o) => o is Translate t && Equals(t);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public static bool operator ==(Translate a, Translate b) => a.Equals(b);
        public static bool operator !=(Translate a, Translate b) => !a.Equals(b);
        public override string ToString() => $"{x} {y} {z}";
    }

    public partial struct Rotate : IEquatable<Rotate>
    {
        public Angle angle { get; set; }
        public Vector3 axis { get; set; }
        public Rotate(Angle angle) : this(angle, Vector3.forward) { }
        public Rotate(Angle angle, Vector3 axis) { this.angle = angle; this.axis = axis; }
        public static Rotate None() => new Rotate(0);
        public bool Equals(Rotate o) => angle == o.angle && axis == o.axis;
        public override bool Equals(object o) => o is Rotate r && Equals(r);
        public override int GetHashCode() => HashCode.Combine(angle, axis);
        public static bool operator ==(Rotate a, Rotate b) => a.Equals(b);
        public static bool operator !=(Rotate a, Rotate b) => !a.Equals(b);
        public override string ToString() => angle.ToString();
    }

    public partial struct Scale : IEquatable<Scale>
    {
        public Vector3 value { get; set; }
        public Scale(Vector2 scale) { value = new Vector3(scale.x, scale.y, 1); }
        public Scale(Vector3 scale) { value = scale; }
        public static Scale None() => new Scale(Vector3.one);
        public bool Equals(Scale o) => value == o.value;
        public override bool Equals(object o) => o is Scale s && Equals(s);
        public override int GetHashCode() => value.GetHashCode();
        public static bool operator ==(Scale a, Scale b) => a.Equals(b);
        public static bool operator !=(Scale a, Scale b) => !a.Equals(b);
        public override string ToString() => value.ToString();
    }

    public partial struct TransformOrigin : IEquatable<TransformOrigin>
    {
        public Length x { get; set; }
        public Length y { get; set; }
        public float z { get; set; }
        public TransformOrigin(Length x, Length y) : this(x, y, 0) { }
        public TransformOrigin(Length x, Length y, float z) { this.x = x; this.y = y; this.z = z; }
        public static TransformOrigin Initial() => new TransformOrigin(Length.Percent(50), Length.Percent(50));
        public bool Equals(TransformOrigin o) => x == o.x && y == o.y && z == o.z;
        public override bool Equals(object o) => o is TransformOrigin t && Equals(t);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
    }

    public partial struct TextShadow : IEquatable<TextShadow>
    {
        public Vector2 offset;
        public float blurRadius;
        public Color color;
        public bool Equals(TextShadow o) => offset == o.offset && blurRadius == o.blurRadius && color == o.color;
        public override bool Equals(object o) => o is TextShadow t && Equals(t);
        public override int GetHashCode() => HashCode.Combine(offset, blurRadius, color);
    }

    public partial struct Background : IEquatable<Background>
    {
        public Texture2D texture { get; set; }
        public Sprite sprite { get; set; }
        public RenderTexture renderTexture { get; set; }
        public VectorImage vectorImage { get; set; }
        public static Background FromTexture2D(Texture2D t) => new Background { texture = t };
        public static Background FromSprite(Sprite s) => new Background { sprite = s };
        public static Background FromRenderTexture(RenderTexture rt) => new Background { renderTexture = rt };
        public static Background FromVectorImage(VectorImage v) => new Background { vectorImage = v };
        public static implicit operator Background(Texture2D v) => FromTexture2D(v);
        public static implicit operator Background(Sprite v) => FromSprite(v);
        public static implicit operator Background(RenderTexture v) => FromRenderTexture(v);
        public static implicit operator Background(VectorImage v) => FromVectorImage(v);
        public Object GetSelectedImage() => (Object)texture ?? (Object)sprite ?? (Object)renderTexture ?? vectorImage;
        public bool IsEmpty() => GetSelectedImage() == null;
        public bool Equals(Background o) => texture == o.texture && sprite == o.sprite && renderTexture == o.renderTexture && vectorImage == o.vectorImage;
        public override bool Equals(object o) => o is Background b && Equals(b);
        public override int GetHashCode() => HashCode.Combine(texture, sprite, renderTexture, vectorImage);
        public static bool operator ==(Background a, Background b) => a.Equals(b);
        public static bool operator !=(Background a, Background b) => !a.Equals(b);
    }

    public partial struct BackgroundPosition : IEquatable<BackgroundPosition>
    {
        public BackgroundPositionKeyword keyword { get; set; }
        public Length offset { get; set; }
        public BackgroundPosition(BackgroundPositionKeyword keyword) : this(keyword, 0) { }
        public BackgroundPosition(BackgroundPositionKeyword keyword, Length offset) { this.keyword = keyword; this.offset = offset; }
        public bool Equals(BackgroundPosition o) => keyword == o.keyword && offset == o.offset;
        public override bool Equals(object o) => o is BackgroundPosition b && Equals(b);
        public override int GetHashCode() => HashCode.Combine(keyword, offset);
    }

    public partial struct BackgroundRepeat : IEquatable<BackgroundRepeat>
    {
        public Repeat x { get; set; }
        public Repeat y { get; set; }
        public BackgroundRepeat(Repeat repeatX, Repeat repeatY) { x = repeatX; y = repeatY; }
        public bool Equals(BackgroundRepeat o) => x == o.x && y == o.y;
        public override bool Equals(object o) => o is BackgroundRepeat b && Equals(b);
        public override int GetHashCode() => HashCode.Combine(x, y);
    }

    public partial struct BackgroundSize : IEquatable<BackgroundSize>
    {
        public BackgroundSizeType sizeType { get; set; }
        public Length x { get; set; }
        public Length y { get; set; }
        public BackgroundSize(Length sizeX, Length sizeY) { sizeType = BackgroundSizeType.Length; x = sizeX; y = sizeY; }
        public BackgroundSize(BackgroundSizeType sizeType) { this.sizeType = sizeType; x = Length.Auto(); y = Length.Auto(); }
        public bool Equals(BackgroundSize o) => sizeType == o.sizeType && x == o.x && y == o.y;
        public override bool Equals(object o) => o is BackgroundSize b && Equals(b);
        public override int GetHashCode() => HashCode.Combine(sizeType, x, y);
    }

    public partial struct FontDefinition : IEquatable<FontDefinition>
    {
        public Font font { get; set; }
        public TextCore.Text.FontAsset fontAsset { get; set; }
        public static FontDefinition FromFont(Font f) => new FontDefinition { font = f };
        public static FontDefinition FromSDFFont(TextCore.Text.FontAsset f) => new FontDefinition { fontAsset = f };
        public bool Equals(FontDefinition o) => font == o.font && fontAsset == o.fontAsset;
        public override bool Equals(object o) => o is FontDefinition f && Equals(f);
        public override int GetHashCode() => HashCode.Combine(font, fontAsset);
    }

    public partial struct Cursor : IEquatable<Cursor>
    {
        public Texture2D texture { get; set; }
        public Vector2 hotspot { get; set; }
        public bool Equals(Cursor o) => texture == o.texture && hotspot == o.hotspot;
        public override bool Equals(object o) => o is Cursor c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(texture, hotspot);
    }

    // ---- the StyleXxx value wrappers: a value or a keyword ----
    public partial struct StyleLength : IStyleValueKeyword, IEquatable<StyleLength>
    {
        public Length value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleLength(float v) : this(new Length(v)) { }
        public StyleLength(Length v) { value = v; keyword = v.IsAuto() ? StyleKeyword.Auto : v.IsNone() ? StyleKeyword.None : StyleKeyword.Undefined; }
        public StyleLength(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleLength(StyleKeyword k) => new StyleLength(k);
        public static implicit operator StyleLength(float v) => new StyleLength(v);
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        public bool Equals(StyleLength o) => keyword == o.keyword && value == o.value;
        public override bool Equals(object o) => o is StyleLength s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public static bool operator ==(StyleLength a, StyleLength b) => a.Equals(b);
        public static bool operator !=(StyleLength a, StyleLength b) => !a.Equals(b);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    public partial struct StyleFloat : IStyleValueKeyword, IEquatable<StyleFloat>
    {
        public float value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleFloat(float v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFloat(StyleKeyword k) { value = 0; keyword = k; }
        public static implicit operator StyleFloat(StyleKeyword k) => new StyleFloat(k);
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
        public bool Equals(StyleFloat o) => keyword == o.keyword && value == o.value;
        public override bool Equals(object o) => o is StyleFloat s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public static bool operator ==(StyleFloat a, StyleFloat b) => a.Equals(b);
        public static bool operator !=(StyleFloat a, StyleFloat b) => !a.Equals(b);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    public partial struct StyleInt : IStyleValueKeyword, IEquatable<StyleInt>
    {
        public int value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleInt(int v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleInt(StyleKeyword k) { value = 0; keyword = k; }
        public static implicit operator StyleInt(StyleKeyword k) => new StyleInt(k);
        public static implicit operator StyleInt(int v) => new StyleInt(v);
        public bool Equals(StyleInt o) => keyword == o.keyword && value == o.value;
        public override bool Equals(object o) => o is StyleInt s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public static bool operator ==(StyleInt a, StyleInt b) => a.Equals(b);
        public static bool operator !=(StyleInt a, StyleInt b) => !a.Equals(b);
    }

    public partial struct StyleColor : IStyleValueKeyword, IEquatable<StyleColor>
    {
        public Color value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleColor(Color v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleColor(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleColor(StyleKeyword k) => new StyleColor(k);
        public static implicit operator StyleColor(Color v) => new StyleColor(v);
        public bool Equals(StyleColor o) => keyword == o.keyword && value == o.value;
        public override bool Equals(object o) => o is StyleColor s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public static bool operator ==(StyleColor a, StyleColor b) => a.Equals(b);
        public static bool operator !=(StyleColor a, StyleColor b) => !a.Equals(b);
        public static bool operator ==(StyleColor a, Color b) => a.keyword == StyleKeyword.Undefined && a.value == b;
        public static bool operator !=(StyleColor a, Color b) => !(a == b);
    }

    public partial struct StyleEnum<T> : IStyleValueKeyword, IEquatable<StyleEnum<T>> where T : struct, IConvertible
    {
        public T value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleEnum(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleEnum<T>(StyleKeyword k) => new StyleEnum<T>(k);
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public bool Equals(StyleEnum<T> o) => keyword == o.keyword && EqualityComparer<T>.Default.Equals(value, o.value);
        public override bool Equals(object o) => o is StyleEnum<T> s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) => a.Equals(b);
        public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) => !a.Equals(b);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    public partial struct StyleBackground : IStyleValueKeyword, IEquatable<StyleBackground>
    {
        public Background value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleBackground(Background v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackground(Texture2D v) : this(Background.FromTexture2D(v)) { }
        public StyleBackground(Sprite v) : this(Background.FromSprite(v)) { }
        public StyleBackground(VectorImage v) : this(Background.FromVectorImage(v)) { }
        public StyleBackground(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleBackground(StyleKeyword k) => new StyleBackground(k);
        public static implicit operator StyleBackground(Background v) => new StyleBackground(v);
        public static implicit operator StyleBackground(Texture2D v) => new StyleBackground(v);
        public bool Equals(StyleBackground o) => keyword == o.keyword && value == o.value;
        public override bool Equals(object o) => o is StyleBackground s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public static bool operator ==(StyleBackground a, StyleBackground b) => a.Equals(b);
        public static bool operator !=(StyleBackground a, StyleBackground b) => !a.Equals(b);
    }

    public partial struct StyleFont : IStyleValueKeyword
    {
        public Font value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleFont(Font v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFont(StyleKeyword k) { value = null; keyword = k; }
        public static implicit operator StyleFont(StyleKeyword k) => new StyleFont(k);
        public static implicit operator StyleFont(Font v) => new StyleFont(v);
    }

    public partial struct StyleFontDefinition : IStyleValueKeyword
    {
        public FontDefinition value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleFontDefinition(FontDefinition v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFontDefinition(Font v) : this(FontDefinition.FromFont(v)) { }
        public StyleFontDefinition(TextCore.Text.FontAsset v) : this(FontDefinition.FromSDFFont(v)) { }
        public StyleFontDefinition(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleFontDefinition(StyleKeyword k) => new StyleFontDefinition(k);
        public static implicit operator StyleFontDefinition(FontDefinition v) => new StyleFontDefinition(v);
    }

    public partial struct StyleCursor : IStyleValueKeyword
    {
        public Cursor value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleCursor(Cursor v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleCursor(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleCursor(StyleKeyword k) => new StyleCursor(k);
        public static implicit operator StyleCursor(Cursor v) => new StyleCursor(v);
    }

    public partial struct StyleTranslate : IStyleValueKeyword, IEquatable<StyleTranslate>
    {
        public Translate value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleTranslate(Translate v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleTranslate(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleTranslate(StyleKeyword k) => new StyleTranslate(k);
        public static implicit operator StyleTranslate(Translate v) => new StyleTranslate(v);
        public bool Equals(StyleTranslate o) => keyword == o.keyword && value == o.value;
        public override bool Equals(object o) => o is StyleTranslate s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public static bool operator ==(StyleTranslate a, StyleTranslate b) => a.Equals(b);
        public static bool operator !=(StyleTranslate a, StyleTranslate b) => !a.Equals(b);
    }

    public partial struct StyleRotate : IStyleValueKeyword, IEquatable<StyleRotate>
    {
        public Rotate value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleRotate(Rotate v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleRotate(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleRotate(StyleKeyword k) => new StyleRotate(k);
        public static implicit operator StyleRotate(Rotate v) => new StyleRotate(v);
        public bool Equals(StyleRotate o) => keyword == o.keyword && value == o.value;
        public override bool Equals(object o) => o is StyleRotate s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public static bool operator ==(StyleRotate a, StyleRotate b) => a.Equals(b);
        public static bool operator !=(StyleRotate a, StyleRotate b) => !a.Equals(b);
    }

    public partial struct StyleScale : IStyleValueKeyword, IEquatable<StyleScale>
    {
        public Scale value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleScale(Scale v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleScale(Vector2 v) : this(new Scale(v)) { }
        public StyleScale(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleScale(StyleKeyword k) => new StyleScale(k);
        public static implicit operator StyleScale(Scale v) => new StyleScale(v);
        public static implicit operator StyleScale(Vector2 v) => new StyleScale(v);
        public bool Equals(StyleScale o) => keyword == o.keyword && value == o.value;
        public override bool Equals(object o) => o is StyleScale s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public static bool operator ==(StyleScale a, StyleScale b) => a.Equals(b);
        public static bool operator !=(StyleScale a, StyleScale b) => !a.Equals(b);
    }

    public partial struct StyleTransformOrigin : IStyleValueKeyword
    {
        public TransformOrigin value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleTransformOrigin(TransformOrigin v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleTransformOrigin(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleTransformOrigin(StyleKeyword k) => new StyleTransformOrigin(k);
        public static implicit operator StyleTransformOrigin(TransformOrigin v) => new StyleTransformOrigin(v);
    }

    public partial struct StyleTextShadow : IStyleValueKeyword
    {
        public TextShadow value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleTextShadow(TextShadow v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleTextShadow(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleTextShadow(StyleKeyword k) => new StyleTextShadow(k);
        public static implicit operator StyleTextShadow(TextShadow v) => new StyleTextShadow(v);
    }

    public partial struct StyleBackgroundPosition : IStyleValueKeyword
    {
        public BackgroundPosition value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleBackgroundPosition(BackgroundPosition v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackgroundPosition(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleBackgroundPosition(StyleKeyword k) => new StyleBackgroundPosition(k);
        public static implicit operator StyleBackgroundPosition(BackgroundPosition v) => new StyleBackgroundPosition(v);
    }

    public partial struct StyleBackgroundRepeat : IStyleValueKeyword
    {
        public BackgroundRepeat value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleBackgroundRepeat(BackgroundRepeat v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackgroundRepeat(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleBackgroundRepeat(StyleKeyword k) => new StyleBackgroundRepeat(k);
        public static implicit operator StyleBackgroundRepeat(BackgroundRepeat v) => new StyleBackgroundRepeat(v);
    }

    public partial struct StyleBackgroundSize : IStyleValueKeyword
    {
        public BackgroundSize value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleBackgroundSize(BackgroundSize v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackgroundSize(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleBackgroundSize(StyleKeyword k) => new StyleBackgroundSize(k);
        public static implicit operator StyleBackgroundSize(BackgroundSize v) => new StyleBackgroundSize(v);
    }

    public partial struct StyleList<T> : IStyleValueKeyword
    {
        public List<T> value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleList(List<T> v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleList(StyleKeyword k) { value = null; keyword = k; }
        public static implicit operator StyleList<T>(StyleKeyword k) => new StyleList<T>(k);
        public static implicit operator StyleList<T>(List<T> v) => new StyleList<T>(v);
    }

    /// <summary>The inline style of an element. Unset properties read back with keyword Null; setting a
    /// property to StyleKeyword.Null clears it.</summary>
    public partial interface IStyle
    {
        StyleEnum<Align> alignItems { get => Get<StyleEnum<Align>>(); set => Set(value); }
        StyleEnum<Align> alignSelf { get => Get<StyleEnum<Align>>(); set => Set(value); }
        StyleColor backgroundColor { get => Get<StyleColor>(); set => Set(value); }
        StyleBackground backgroundImage { get => Get<StyleBackground>(); set => Set(value); }
        StyleBackgroundPosition backgroundPositionX { get => Get<StyleBackgroundPosition>(); set => Set(value); }
        StyleBackgroundPosition backgroundPositionY { get => Get<StyleBackgroundPosition>(); set => Set(value); }
        StyleBackgroundRepeat backgroundRepeat { get => Get<StyleBackgroundRepeat>(); set => Set(value); }
        StyleBackgroundSize backgroundSize { get => Get<StyleBackgroundSize>(); set => Set(value); }
        StyleColor borderBottomColor { get => Get<StyleColor>(); set => Set(value); }
        StyleColor borderLeftColor { get => Get<StyleColor>(); set => Set(value); }
        StyleColor borderRightColor { get => Get<StyleColor>(); set => Set(value); }
        StyleColor borderTopColor { get => Get<StyleColor>(); set => Set(value); }
        StyleLength borderBottomLeftRadius { get => Get<StyleLength>(); set => Set(value); }
        StyleLength borderBottomRightRadius { get => Get<StyleLength>(); set => Set(value); }
        StyleLength borderTopLeftRadius { get => Get<StyleLength>(); set => Set(value); }
        StyleLength borderTopRightRadius { get => Get<StyleLength>(); set => Set(value); }
        StyleFloat borderBottomWidth { get => Get<StyleFloat>(); set => Set(value); }
        StyleFloat borderLeftWidth { get => Get<StyleFloat>(); set => Set(value); }
        StyleFloat borderRightWidth { get => Get<StyleFloat>(); set => Set(value); }
        StyleFloat borderTopWidth { get => Get<StyleFloat>(); set => Set(value); }
        StyleLength bottom { get => Get<StyleLength>(); set => Set(value); }
        StyleColor color { get => Get<StyleColor>(); set => Set(value); }
        StyleCursor cursor { get => Get<StyleCursor>(); set => Set(value); }
        StyleEnum<DisplayStyle> display { get => Get<StyleEnum<DisplayStyle>>(); set => Set(value); }
        StyleList<FilterFunction> filter { get => Get<StyleList<FilterFunction>>(); set => Set(value); }
        StyleLength flexBasis { get => Get<StyleLength>(); set => Set(value); }
        StyleEnum<FlexDirection> flexDirection { get => Get<StyleEnum<FlexDirection>>(); set => Set(value); }
        StyleFloat flexGrow { get => Get<StyleFloat>(); set => Set(value); }
        StyleFloat flexShrink { get => Get<StyleFloat>(); set => Set(value); }
        StyleEnum<Wrap> flexWrap { get => Get<StyleEnum<Wrap>>(); set => Set(value); }
        StyleLength fontSize { get => Get<StyleLength>(); set => Set(value); }
        StyleLength height { get => Get<StyleLength>(); set => Set(value); }
        StyleEnum<Justify> justifyContent { get => Get<StyleEnum<Justify>>(); set => Set(value); }
        StyleLength left { get => Get<StyleLength>(); set => Set(value); }
        StyleLength letterSpacing { get => Get<StyleLength>(); set => Set(value); }
        StyleLength marginBottom { get => Get<StyleLength>(); set => Set(value); }
        StyleLength marginLeft { get => Get<StyleLength>(); set => Set(value); }
        StyleLength marginRight { get => Get<StyleLength>(); set => Set(value); }
        StyleLength marginTop { get => Get<StyleLength>(); set => Set(value); }
        StyleLength maxHeight { get => Get<StyleLength>(); set => Set(value); }
        StyleLength maxWidth { get => Get<StyleLength>(); set => Set(value); }
        StyleLength minHeight { get => Get<StyleLength>(); set => Set(value); }
        StyleLength minWidth { get => Get<StyleLength>(); set => Set(value); }
        StyleFloat opacity { get => Get<StyleFloat>(); set => Set(value); }
        StyleEnum<Overflow> overflow { get => Get<StyleEnum<Overflow>>(); set => Set(value); }
        StyleLength paddingBottom { get => Get<StyleLength>(); set => Set(value); }
        StyleLength paddingLeft { get => Get<StyleLength>(); set => Set(value); }
        StyleLength paddingRight { get => Get<StyleLength>(); set => Set(value); }
        StyleLength paddingTop { get => Get<StyleLength>(); set => Set(value); }
        StyleEnum<Position> position { get => Get<StyleEnum<Position>>(); set => Set(value); }
        StyleLength right { get => Get<StyleLength>(); set => Set(value); }
        StyleRotate rotate { get => Get<StyleRotate>(); set => Set(value); }
        StyleScale scale { get => Get<StyleScale>(); set => Set(value); }
        StyleEnum<TextOverflow> textOverflow { get => Get<StyleEnum<TextOverflow>>(); set => Set(value); }
        StyleTextShadow textShadow { get => Get<StyleTextShadow>(); set => Set(value); }
        StyleLength top { get => Get<StyleLength>(); set => Set(value); }
        StyleTransformOrigin transformOrigin { get => Get<StyleTransformOrigin>(); set => Set(value); }
        StyleList<TimeValue> transitionDelay { get => Get<StyleList<TimeValue>>(); set => Set(value); }
        StyleList<TimeValue> transitionDuration { get => Get<StyleList<TimeValue>>(); set => Set(value); }
        StyleList<StylePropertyName> transitionProperty { get => Get<StyleList<StylePropertyName>>(); set => Set(value); }
        StyleList<EasingFunction> transitionTimingFunction { get => Get<StyleList<EasingFunction>>(); set => Set(value); }
        StyleTranslate translate { get => Get<StyleTranslate>(); set => Set(value); }
        StyleColor unityBackgroundImageTintColor { get => Get<StyleColor>(); set => Set(value); }
        StyleEnum<ScaleMode> unityBackgroundScaleMode { get => Get<StyleEnum<ScaleMode>>(); set => Set(value); }
        StyleFont unityFont { get => Get<StyleFont>(); set => Set(value); }
        StyleFontDefinition unityFontDefinition { get => Get<StyleFontDefinition>(); set => Set(value); }
        StyleEnum<FontStyle> unityFontStyleAndWeight { get => Get<StyleEnum<FontStyle>>(); set => Set(value); }
        StyleInt unitySliceBottom { get => Get<StyleInt>(); set => Set(value); }
        StyleInt unitySliceLeft { get => Get<StyleInt>(); set => Set(value); }
        StyleInt unitySliceRight { get => Get<StyleInt>(); set => Set(value); }
        StyleInt unitySliceTop { get => Get<StyleInt>(); set => Set(value); }
        StyleFloat unitySliceScale { get => Get<StyleFloat>(); set => Set(value); }
        StyleEnum<TextAnchor> unityTextAlign { get => Get<StyleEnum<TextAnchor>>(); set => Set(value); }
        StyleColor unityTextOutlineColor { get => Get<StyleColor>(); set => Set(value); }
        StyleFloat unityTextOutlineWidth { get => Get<StyleFloat>(); set => Set(value); }
        StyleEnum<Visibility> visibility { get => Get<StyleEnum<Visibility>>(); set => Set(value); }
        StyleEnum<WhiteSpace> whiteSpace { get => Get<StyleEnum<WhiteSpace>>(); set => Set(value); }
        StyleLength width { get => Get<StyleLength>(); set => Set(value); }
        StyleLength wordSpacing { get => Get<StyleLength>(); set => Set(value); }

        /// <summary>
        /// Each value is stored under the name of the calling property, taken from
        /// CallerMemberName, and the cast to InlineStyle means only that class can back these
        /// members. In Unity the IStyle members have no bodies, so any class may implement them.
        /// </summary>
        private T Get<T>([System.Runtime.CompilerServices.CallerMemberName] string name = null) where T : struct
        {
            if (((InlineStyle)this).values.TryGetValue(name, out var v)) return (T)v;
            object o = default(T);
            ((IStyleValueKeyword)o).keyword = StyleKeyword.Null;
            return (T)o;
        }
        private void Set<T>(T value, [System.Runtime.CompilerServices.CallerMemberName] string name = null) where T : struct
        {
            var s = (InlineStyle)this;
            if (((IStyleValueKeyword)value).keyword == StyleKeyword.Null) { if (!s.values.Remove(name)) return; }
            else if (s.values.TryGetValue(name, out var old) && value.Equals(old)) return;  // unchanged: no new layout
            else s.values[name] = value;
            // Only the names in Layout bump the owner's version, so a change to a style such as
            // backgroundColor leaves the version as it was. In Unity any change to an inline style
            // marks the element's styles dirty.
            if (InlineStyle.Layout.Contains(name)) s.owner.IncrementVersion();
        }
    }

    internal sealed partial class InlineStyle : IStyle
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        internal readonly VisualElement owner;
        internal InlineStyle(VisualElement owner) { this.owner = owner; }
        /// <summary>The styles the layout reads: a change of one of them lays the panel out again.</summary>
        internal static readonly HashSet<string> Layout = new HashSet<string> {
            "width", "height", "minWidth", "minHeight", "maxWidth", "maxHeight", "left", "top", "right", "bottom",
            "marginLeft", "marginTop", "marginRight", "marginBottom", "paddingLeft", "paddingTop", "paddingRight", "paddingBottom",
            "borderLeftWidth", "borderTopWidth", "borderRightWidth", "borderBottomWidth", "flexBasis", "flexGrow", "flexShrink",
            "flexDirection", "flexWrap", "alignItems", "alignSelf", "justifyContent", "display", "position", "fontSize" };
        internal bool TryGet<T>(string name, out T v)
        {
            if (values.TryGetValue(name, out var o) && o is T t && ((IStyleValueKeyword)t).keyword == StyleKeyword.Undefined) { v = t; return true; }
            v = default; return false;
        }
    }

    /// <summary>Styles as resolved: the inline style where set, else the engine's defaults (no style sheets);
    /// width, height, left and top from the layout pass. Lengths in percent resolve against the parent's layout.</summary>
    public partial interface IResolvedStyle
    {
        private VisualElement E => ((ResolvedStyle)this).owner;
        private InlineStyle S => E.inlineStyle;
        private float Len(string n, float basis = 0, float def = 0) => S.TryGet<StyleLength>(n, out var l) ? l.value.Resolve(basis) : def;
        private float Flt(string n, float def = 0) => S.TryGet<StyleFloat>(n, out var f) ? f.value : def;
        // inherited like the other text styles
        FontDefinition unityFontDefinition => S.TryGet<StyleFontDefinition>("unityFontDefinition", out var f) ? f.value : E.hierarchy.parent?.resolvedStyle.unityFontDefinition ?? default;
        float letterSpacing => S.TryGet<StyleLength>("letterSpacing", out var l) ? l.value.Resolve(0) : E.hierarchy.parent?.resolvedStyle.letterSpacing ?? 0f;
        float wordSpacing => S.TryGet<StyleLength>("wordSpacing", out var l) ? l.value.Resolve(0) : E.hierarchy.parent?.resolvedStyle.wordSpacing ?? 0f;
        private Color Col(string n, Color def) => S.TryGet<StyleColor>(n, out var c) ? c.value : def;
        private T En<T>(string n, T def) where T : struct, IConvertible => S.TryGet<StyleEnum<T>>(n, out var e) ? e.value : def;
        private float ParentWidth => E.hierarchy.parent?.layout.width ?? Screen.width;
        private float ParentHeight => E.hierarchy.parent?.layout.height ?? Screen.height;

        float width => E.layout.width;
        float height => E.layout.height;
        float minWidth => Len("minWidth", ParentWidth);
        float minHeight => Len("minHeight", ParentHeight);
        float maxWidth => Len("maxWidth", ParentWidth, float.NaN);
        float maxHeight => Len("maxHeight", ParentHeight, float.NaN);
        float left => E.layout.x;
        float top => E.layout.y;
        float right => Len("right", ParentWidth);
        float bottom => Len("bottom", ParentHeight);
        float marginLeft => Len("marginLeft", ParentWidth);
        float marginTop => Len("marginTop", ParentWidth);
        float marginRight => Len("marginRight", ParentWidth);
        float marginBottom => Len("marginBottom", ParentWidth);
        float paddingLeft => Len("paddingLeft", ParentWidth);
        float paddingTop => Len("paddingTop", ParentWidth);
        float paddingRight => Len("paddingRight", ParentWidth);
        float paddingBottom => Len("paddingBottom", ParentWidth);
        float borderTopLeftRadius => Len("borderTopLeftRadius");
        float borderTopRightRadius => Len("borderTopRightRadius");
        float borderBottomLeftRadius => Len("borderBottomLeftRadius");
        float borderBottomRightRadius => Len("borderBottomRightRadius");
        float borderLeftWidth => Flt("borderLeftWidth");
        float borderTopWidth => Flt("borderTopWidth");
        float borderRightWidth => Flt("borderRightWidth");
        float borderBottomWidth => Flt("borderBottomWidth");
        float flexGrow => Flt("flexGrow");
        float flexShrink => Flt("flexShrink", 1);
        float opacity => Flt("opacity", 1);
        float fontSize => S.TryGet<StyleLength>("fontSize", out var l) ? l.value.Resolve(12) : E.hierarchy.parent?.resolvedStyle.fontSize ?? 12f;
        float unityTextOutlineWidth => Flt("unityTextOutlineWidth");
        Color color => S.TryGet<StyleColor>("color", out var c) ? c.value : E.hierarchy.parent?.resolvedStyle.color ?? Color.black;
        Color backgroundColor => Col("backgroundColor", Color.clear);
        Color unityBackgroundImageTintColor => Col("unityBackgroundImageTintColor", Color.white);
        Color borderBottomColor => Col("borderBottomColor", Color.clear);
        Color borderTopColor => Col("borderTopColor", Color.clear);
        Color borderLeftColor => Col("borderLeftColor", Color.clear);
        Color borderRightColor => Col("borderRightColor", Color.clear);
        DisplayStyle display => En("display", DisplayStyle.Flex);
        Visibility visibility => S.TryGet<StyleEnum<Visibility>>("visibility", out var v) ? v.value : E.hierarchy.parent?.resolvedStyle.visibility ?? Visibility.Visible;
        Position position => En("position", Position.Relative);
        Overflow overflow => En("overflow", Overflow.Visible);
        FlexDirection flexDirection => En("flexDirection", FlexDirection.Column);
        Wrap flexWrap => En("flexWrap", Wrap.NoWrap);
        Align alignItems => En("alignItems", Align.Stretch);
        Align alignSelf => En("alignSelf", Align.Auto);
        Justify justifyContent => En("justifyContent", Justify.FlexStart);
        WhiteSpace whiteSpace => S.TryGet<StyleEnum<WhiteSpace>>("whiteSpace", out var w) ? w.value : E.hierarchy.parent?.resolvedStyle.whiteSpace ?? WhiteSpace.Normal;
        TextOverflow textOverflow => En("textOverflow", TextOverflow.Clip);
        TextAnchor unityTextAlign => En("unityTextAlign", TextAnchor.UpperLeft);
        FontStyle unityFontStyleAndWeight => En("unityFontStyleAndWeight", FontStyle.Normal);
        ScaleMode unityBackgroundScaleMode => En("unityBackgroundScaleMode", ScaleMode.StretchToFill);
        Background backgroundImage => S.TryGet<StyleBackground>("backgroundImage", out var b) ? b.value : default;
        Vector3 translate => S.TryGet<StyleTranslate>("translate", out var t) ? new Vector3(t.value.x.Resolve(width), t.value.y.Resolve(height), t.value.z) : Vector3.zero;
        Rotate rotate => S.TryGet<StyleRotate>("rotate", out var r) ? r.value : Rotate.None();
        Scale scale => S.TryGet<StyleScale>("scale", out var s) ? s.value : Scale.None();
        Vector3 transformOrigin => S.TryGet<StyleTransformOrigin>("transformOrigin", out var o) ? new Vector3(o.value.x.Resolve(width), o.value.y.Resolve(height), o.value.z) : new Vector3(width / 2, height / 2, 0);
        IEnumerable<TimeValue> transitionDuration => S.TryGet<StyleList<TimeValue>>("transitionDuration", out var l) ? l.value : new List<TimeValue> { 0 };
        IEnumerable<TimeValue> transitionDelay => S.TryGet<StyleList<TimeValue>>("transitionDelay", out var l) ? l.value : new List<TimeValue> { 0 };
        IEnumerable<StylePropertyName> transitionProperty => S.TryGet<StyleList<StylePropertyName>>("transitionProperty", out var l) ? l.value : new List<StylePropertyName> { "all" };
    }

    internal sealed partial class ResolvedStyle : IResolvedStyle
    {
        internal readonly VisualElement owner;
        internal ResolvedStyle(VisualElement owner) { this.owner = owner; }
    }
}
