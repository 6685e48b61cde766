// Stand-in for UI Toolkit styles: IStyle, IResolvedStyle, the Style* value types and the style enums.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine.UIElements
{
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }
    public enum LengthUnit { Pixel, Percent }
    public enum DisplayStyle { Flex, None }
    public enum Position { Relative, Absolute }
    public enum Visibility { Visible, Hidden }
    public enum PickingMode { Position, Ignore }
    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }
    public enum Justify { FlexStart, Center, FlexEnd, SpaceBetween, SpaceAround, SpaceEvenly }
    public enum Overflow { Visible, Hidden }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum Wrap { NoWrap, Wrap, WrapReverse }
    public enum WhiteSpace { Normal, NoWrap }
    public enum TextOverflow { Clip, Ellipsis }

    /// <summary>A length in pixels or percent.</summary>
    public struct Length
    {
        public float value;
        public LengthUnit unit;

        public Length(float value) : this(value, LengthUnit.Pixel) { }

        public Length(float value, LengthUnit unit)
        {
            this.value = value;
            this.unit = unit;
        }

        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
        public static implicit operator Length(float value) => new Length(value);
    }

    /// <summary>A length or a keyword.</summary>
    public struct StyleLength
    {
        /// <summary>
        /// In every Style* struct here, value and keyword are plain fields. Assigning value leaves
        /// keyword as it was, whereas Unity's value setter also resets keyword to Undefined.
        /// </summary>
        public Length value;
        public StyleKeyword keyword;

        public StyleLength(float v) : this(new Length(v)) { }
        public StyleLength(Length v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleLength(StyleKeyword k) { value = default; keyword = k; }

        public static implicit operator StyleLength(float v) => new StyleLength(v);
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        public static implicit operator StyleLength(StyleKeyword k) => new StyleLength(k);
    }

    /// <summary>A float or a keyword.</summary>
    public struct StyleFloat
    {
        public float value;
        public StyleKeyword keyword;

        public StyleFloat(float v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFloat(StyleKeyword k) { value = default; keyword = k; }

        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
        public static implicit operator StyleFloat(StyleKeyword k) => new StyleFloat(k);
    }

    /// <summary>An int or a keyword.</summary>
    public struct StyleInt
    {
        public int value;
        public StyleKeyword keyword;

        public StyleInt(int v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleInt(StyleKeyword k) { value = default; keyword = k; }

        public static implicit operator StyleInt(int v) => new StyleInt(v);
        public static implicit operator StyleInt(StyleKeyword k) => new StyleInt(k);
    }

    /// <summary>A colour or a keyword.</summary>
    public struct StyleColor
    {
        public Color value;
        public StyleKeyword keyword;

        public StyleColor(Color v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleColor(StyleKeyword k) { value = default; keyword = k; }

        public static implicit operator StyleColor(Color v) => new StyleColor(v);
        public static implicit operator StyleColor(StyleKeyword k) => new StyleColor(k);
    }

    /// <summary>An enum value or a keyword.</summary>
    public struct StyleEnum<T> where T : struct, System.IConvertible
    {
        public T value;
        public StyleKeyword keyword;

        public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleEnum(StyleKeyword k) { value = default; keyword = k; }

        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public static implicit operator StyleEnum<T>(StyleKeyword k) => new StyleEnum<T>(k);
    }

    /// <summary>A background image: a texture or a render texture.</summary>
    public struct Background
    {
        /// <summary>
        /// Only a texture or a render texture can be held, unlike Unity's Background, which can
        /// also carry a sprite or a vector image.
        /// </summary>
        public Texture2D texture;
        public RenderTexture renderTexture;

        public static Background FromTexture2D(Texture2D t) => new Background { texture = t };
        public static Background FromRenderTexture(RenderTexture rt) => new Background { renderTexture = rt };
    }

    /// <summary>A background or a keyword.</summary>
    public struct StyleBackground
    {
        public Background value;
        public StyleKeyword keyword;

        public StyleBackground(Texture2D v) : this(Background.FromTexture2D(v)) { }
        public StyleBackground(Background v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackground(StyleKeyword k) { value = default; keyword = k; }

        public static implicit operator StyleBackground(Background v) => new StyleBackground(v);
        public static implicit operator StyleBackground(Texture2D v) => new StyleBackground(v);
        public static implicit operator StyleBackground(StyleKeyword k) => new StyleBackground(k);
    }

    /// <summary>A 2D offset with a z part.</summary>
    public struct Translate
    {
        public Length x;
        public Length y;
        public float z;

        public Translate(Length x, Length y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public Translate(Length x, Length y) : this(x, y, 0f) { }
    }

    /// <summary>A translate or a keyword.</summary>
    public struct StyleTranslate
    {
        public Translate value;
        public StyleKeyword keyword;

        public StyleTranslate(Translate v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleTranslate(StyleKeyword k) { value = default; keyword = k; }

        public static implicit operator StyleTranslate(Translate v) => new StyleTranslate(v);
        public static implicit operator StyleTranslate(StyleKeyword k) => new StyleTranslate(k);
    }

    /// <summary>The inline style of an element.</summary>
    public interface IStyle
    {
        /// <summary>
        /// Only part of Unity's IStyle is declared. Code that sets other properties, such as the
        /// border widths, does not compile against this stub.
        /// </summary>
        StyleEnum<Align> alignItems { get; set; }
        StyleEnum<Align> alignSelf { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleBackground backgroundImage { get; set; }
        StyleColor borderBottomColor { get; set; }
        StyleColor borderLeftColor { get; set; }
        StyleColor borderRightColor { get; set; }
        StyleColor borderTopColor { get; set; }
        StyleLength bottom { get; set; }
        StyleColor color { get; set; }
        StyleEnum<DisplayStyle> display { get; set; }
        StyleEnum<FlexDirection> flexDirection { get; set; }
        StyleFloat flexGrow { get; set; }
        StyleFloat flexShrink { get; set; }
        StyleEnum<Wrap> flexWrap { get; set; }
        StyleLength fontSize { get; set; }
        StyleLength height { get; set; }
        StyleEnum<Justify> justifyContent { get; set; }
        StyleLength left { get; set; }
        StyleLength marginBottom { get; set; }
        StyleLength marginLeft { get; set; }
        StyleLength marginRight { get; set; }
        StyleLength marginTop { get; set; }
        StyleLength maxHeight { get; set; }
        StyleLength maxWidth { get; set; }
        StyleLength minHeight { get; set; }
        StyleLength minWidth { get; set; }
        StyleFloat opacity { get; set; }
        StyleEnum<Overflow> overflow { get; set; }
        StyleLength paddingBottom { get; set; }
        StyleLength paddingLeft { get; set; }
        StyleLength paddingRight { get; set; }
        StyleLength paddingTop { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleLength right { get; set; }
        StyleEnum<TextOverflow> textOverflow { get; set; }
        StyleLength top { get; set; }
        StyleTranslate translate { get; set; }
        StyleColor unityBackgroundImageTintColor { get; set; }
        StyleInt unitySliceBottom { get; set; }
        StyleInt unitySliceLeft { get; set; }
        StyleInt unitySliceRight { get; set; }
        StyleInt unitySliceTop { get; set; }
        StyleEnum<TextAnchor> unityTextAlign { get; set; }
        StyleEnum<Visibility> visibility { get; set; }
        StyleEnum<WhiteSpace> whiteSpace { get; set; }
        StyleLength width { get; set; }
    }

    /// <summary>The style values in use after layout.</summary>
    public interface IResolvedStyle
    {
        /// <summary>
        /// Only display, size and margins are declared, a small part of Unity's IResolvedStyle.
        /// </summary>
        DisplayStyle display { get; }
        float width { get; }
        float height { get; }
        float marginTop { get; }
        float marginBottom { get; }
        float marginLeft { get; }
        float marginRight { get; }
    }

    /// <summary>Inline style values kept by property name; unset values read as StyleKeyword.Null.</summary>
    internal sealed class InlineStyle : IStyle
    {
        /// <summary>
        /// Only changes to these five properties, made while the owner is on a panel, mark the
        /// owner's transitionPending. In Unity, any animatable property named in the transition
        /// styles can transition.
        /// </summary>
        private static readonly HashSet<string> Transitioned = new HashSet<string> { "left", "top", "width", "height", "opacity" };
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly VisualElement owner;

        public InlineStyle(VisualElement owner) => this.owner = owner;

        private T Get<T>(T unset, [CallerMemberName] string name = null) => values.TryGetValue(name, out object v) ? (T)v : unset;

        private void Set<T>(T value, [CallerMemberName] string name = null)
        {
            if (values.TryGetValue(name, out object old) && old.Equals(value))
                return;
            values[name] = value;
            if (owner.panel != null && Transitioned.Contains(name))
                owner.transitionPending = true;
        }

        public StyleEnum<Align> alignItems { get => Get(new StyleEnum<Align>(StyleKeyword.Null)); set => Set(value); }
        public StyleEnum<Align> alignSelf { get => Get(new StyleEnum<Align>(StyleKeyword.Null)); set => Set(value); }
        public StyleColor backgroundColor { get => Get(new StyleColor(StyleKeyword.Null)); set => Set(value); }
        public StyleBackground backgroundImage { get => Get(new StyleBackground(StyleKeyword.Null)); set => Set(value); }
        public StyleColor borderBottomColor { get => Get(new StyleColor(StyleKeyword.Null)); set => Set(value); }
        public StyleColor borderLeftColor { get => Get(new StyleColor(StyleKeyword.Null)); set => Set(value); }
        public StyleColor borderRightColor { get => Get(new StyleColor(StyleKeyword.Null)); set => Set(value); }
        public StyleColor borderTopColor { get => Get(new StyleColor(StyleKeyword.Null)); set => Set(value); }
        public StyleLength bottom { get => Get(new StyleLength(StyleKeyword.Null)); set => Set(value); }
        public StyleColor color { get => Get(new StyleColor(StyleKeyword.Null)); set => Set(value); }
        public StyleEnum<DisplayStyle> display { get => Get(new StyleEnum<DisplayStyle>(StyleKeyword.Null)); set => Set(value); }
        public StyleEnum<FlexDirection> flexDirection { get => Get(new StyleEnum<FlexDirection>(StyleKeyword.Null)); set => Set(value); }
        public StyleFloat flexGrow { get => Get(new StyleFloat(StyleKeyword.Null)); set => Set(value); }
        public StyleFloat flexShrink { get => Get(new StyleFloat(StyleKeyword.Null)); set => Set(value); }
        public StyleEnum<Wrap> flexWrap { get => Get(new StyleEnum<Wrap>(StyleKeyword.Null)); set => Set(value); }
        public StyleLength fontSize { get => Get(new StyleLength(StyleKeyword.Null)); set => Set(value); }
        public StyleLength height { get => Get(new StyleLength(StyleKeyword.Null)); set => Set(value); }
        public StyleEnum<Justify> justifyContent { get => Get(new StyleEnum<Justify>(StyleKeyword.Null)); set => Set(value); }
        public StyleLength left { get => Get(new StyleLength(StyleKeyword.Null)); set => Set(value); }
        public StyleLength marginBottom { get => Get(new StyleLength(StyleKeyword.Null)); set => Set(value); }
        public StyleLength marginLeft { get => Get(new StyleLength(StyleKeyword.Null)); set => Set(value); }
        public StyleLength marginRight { get => Get(new StyleLength(StyleKeyword.Null)); set => Set(value); }
        public StyleLength marginTop { get => Get(new StyleLength(StyleKeyword.Null)); set => Set(value); }
        public StyleLength maxHeight { get => Get(new StyleLength(StyleKeyword.Null)); set => Set(value); }
        public StyleLength maxWidth { get => Get(new StyleLength(StyleKeyword.Null)); set => Set(value); }
        public StyleLength minHeight { get => Get(new StyleLength(StyleKeyword.Null)); set => Set(value); }
        public StyleLength minWidth { get => Get(new StyleLength(StyleKeyword.Null)); set => Set(value); }
        public StyleFloat opacity { get => Get(new StyleFloat(StyleKeyword.Null)); set => Set(value); }
        public StyleEnum<Overflow> overflow { get => Get(new StyleEnum<Overflow>(StyleKeyword.Null)); set => Set(value); }
        public StyleLength paddingBottom { get => Get(new StyleLength(StyleKeyword.Null)); set => Set(value); }
        public StyleLength paddingLeft { get => Get(new StyleLength(StyleKeyword.Null)); set => Set(value); }
        public StyleLength paddingRight { get => Get(new StyleLength(StyleKeyword.Null)); set => Set(value); }
        public StyleLength paddingTop { get => Get(new StyleLength(StyleKeyword.Null)); set => Set(value); }
        public StyleEnum<Position> position { get => Get(new StyleEnum<Position>(StyleKeyword.Null)); set => Set(value); }
        public StyleLength right { get => Get(new StyleLength(StyleKeyword.Null)); set => Set(value); }
        public StyleEnum<TextOverflow> textOverflow { get => Get(new StyleEnum<TextOverflow>(StyleKeyword.Null)); set => Set(value); }
        public StyleLength top { get => Get(new StyleLength(StyleKeyword.Null)); set => Set(value); }
        public StyleTranslate translate { get => Get(new StyleTranslate(StyleKeyword.Null)); set => Set(value); }
        public StyleColor unityBackgroundImageTintColor { get => Get(new StyleColor(StyleKeyword.Null)); set => Set(value); }
        public StyleInt unitySliceBottom { get => Get(new StyleInt(StyleKeyword.Null)); set => Set(value); }
        public StyleInt unitySliceLeft { get => Get(new StyleInt(StyleKeyword.Null)); set => Set(value); }
        public StyleInt unitySliceRight { get => Get(new StyleInt(StyleKeyword.Null)); set => Set(value); }
        public StyleInt unitySliceTop { get => Get(new StyleInt(StyleKeyword.Null)); set => Set(value); }
        public StyleEnum<TextAnchor> unityTextAlign { get => Get(new StyleEnum<TextAnchor>(StyleKeyword.Null)); set => Set(value); }
        public StyleEnum<Visibility> visibility { get => Get(new StyleEnum<Visibility>(StyleKeyword.Null)); set => Set(value); }
        public StyleEnum<WhiteSpace> whiteSpace { get => Get(new StyleEnum<WhiteSpace>(StyleKeyword.Null)); set => Set(value); }
        public StyleLength width { get => Get(new StyleLength(StyleKeyword.Null)); set => Set(value); }
    }
}
