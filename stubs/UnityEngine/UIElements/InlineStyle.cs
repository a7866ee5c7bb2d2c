// Stand-in for Unity (UnityEngine.UIElements): IStyle, the inline style of an element (generated list of the style properties).
namespace UnityEngine.UIElements
{
    /// <summary>
    /// Unity's IStyle also declares backgroundImage, textShadow, transformOrigin, unityFont and
    /// unityOverflowClipBox, among others; this interface lacks them, so they can be set only
    /// through InlineStyle itself, not through an IStyle reference.
    /// </summary>
    public interface IStyle
    {
        StyleEnum<Align> alignContent { get; set; }
        StyleEnum<Align> alignItems { get; set; }
        StyleEnum<Align> alignSelf { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleColor borderBottomColor { get; set; }
        StyleLength borderBottomLeftRadius { get; set; }
        StyleLength borderBottomRightRadius { get; set; }
        StyleFloat borderBottomWidth { get; set; }
        StyleColor borderLeftColor { get; set; }
        StyleFloat borderLeftWidth { get; set; }
        StyleColor borderRightColor { get; set; }
        StyleFloat borderRightWidth { get; set; }
        StyleColor borderTopColor { get; set; }
        StyleLength borderTopLeftRadius { get; set; }
        StyleLength borderTopRightRadius { get; set; }
        StyleFloat borderTopWidth { get; set; }
        StyleLength bottom { get; set; }
        StyleColor color { get; set; }
        StyleEnum<DisplayStyle> display { get; set; }
        StyleLength flexBasis { get; set; }
        StyleEnum<FlexDirection> flexDirection { get; set; }
        StyleFloat flexGrow { get; set; }
        StyleFloat flexShrink { get; set; }
        StyleEnum<Wrap> flexWrap { get; set; }
        StyleLength fontSize { get; set; }
        StyleLength height { get; set; }
        StyleEnum<Justify> justifyContent { get; set; }
        StyleLength left { get; set; }
        StyleLength letterSpacing { get; set; }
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
        StyleRotate rotate { get; set; }
        StyleScale scale { get; set; }
        StyleEnum<TextOverflow> textOverflow { get; set; }
        StyleLength top { get; set; }
        StyleTranslate translate { get; set; }
        StyleColor unityBackgroundImageTintColor { get; set; }
        StyleFontDefinition unityFontDefinition { get; set; }
        StyleLength unityParagraphSpacing { get; set; }
        StyleEnum<TextAnchor> unityTextAlign { get; set; }
        StyleColor unityTextOutlineColor { get; set; }
        StyleFloat unityTextOutlineWidth { get; set; }
        StyleEnum<Visibility> visibility { get; set; }
        StyleEnum<WhiteSpace> whiteSpace { get; set; }
        StyleLength width { get; set; }
        StyleLength wordSpacing { get; set; }
    }

    // Inline style: every property starts unset (StyleKeyword.Null); setting a layout property marks the layout dirty.
    internal sealed class InlineStyle : IStyle
    {
        readonly VisualElement owner;
        internal InlineStyle(VisualElement owner) { this.owner = owner; }
        StyleEnum<Align> _alignContent = StyleKeyword.Null; public StyleEnum<Align> alignContent { get => _alignContent; set { _alignContent = value; VisualElement.LayoutChanged(); } }
        StyleEnum<Align> _alignItems = StyleKeyword.Null; public StyleEnum<Align> alignItems { get => _alignItems; set { _alignItems = value; VisualElement.LayoutChanged(); } }
        StyleEnum<Align> _alignSelf = StyleKeyword.Null; public StyleEnum<Align> alignSelf { get => _alignSelf; set { _alignSelf = value; VisualElement.LayoutChanged(); } }
        StyleColor _backgroundColor = StyleKeyword.Null; public StyleColor backgroundColor { get => _backgroundColor; set { _backgroundColor = value; } }
        StyleBackground _backgroundImage = StyleKeyword.Null; public StyleBackground backgroundImage { get => _backgroundImage; set { _backgroundImage = value; } }
        StyleColor _borderBottomColor = StyleKeyword.Null; public StyleColor borderBottomColor { get => _borderBottomColor; set { _borderBottomColor = value; } }
        StyleLength _borderBottomLeftRadius = StyleKeyword.Null; public StyleLength borderBottomLeftRadius { get => _borderBottomLeftRadius; set { _borderBottomLeftRadius = value; } }
        StyleLength _borderBottomRightRadius = StyleKeyword.Null; public StyleLength borderBottomRightRadius { get => _borderBottomRightRadius; set { _borderBottomRightRadius = value; } }
        StyleFloat _borderBottomWidth = StyleKeyword.Null; public StyleFloat borderBottomWidth { get => _borderBottomWidth; set { _borderBottomWidth = value; VisualElement.LayoutChanged(); } }
        StyleColor _borderLeftColor = StyleKeyword.Null; public StyleColor borderLeftColor { get => _borderLeftColor; set { _borderLeftColor = value; } }
        StyleFloat _borderLeftWidth = StyleKeyword.Null; public StyleFloat borderLeftWidth { get => _borderLeftWidth; set { _borderLeftWidth = value; VisualElement.LayoutChanged(); } }
        StyleColor _borderRightColor = StyleKeyword.Null; public StyleColor borderRightColor { get => _borderRightColor; set { _borderRightColor = value; } }
        StyleFloat _borderRightWidth = StyleKeyword.Null; public StyleFloat borderRightWidth { get => _borderRightWidth; set { _borderRightWidth = value; VisualElement.LayoutChanged(); } }
        StyleColor _borderTopColor = StyleKeyword.Null; public StyleColor borderTopColor { get => _borderTopColor; set { _borderTopColor = value; } }
        StyleLength _borderTopLeftRadius = StyleKeyword.Null; public StyleLength borderTopLeftRadius { get => _borderTopLeftRadius; set { _borderTopLeftRadius = value; } }
        StyleLength _borderTopRightRadius = StyleKeyword.Null; public StyleLength borderTopRightRadius { get => _borderTopRightRadius; set { _borderTopRightRadius = value; } }
        StyleFloat _borderTopWidth = StyleKeyword.Null; public StyleFloat borderTopWidth { get => _borderTopWidth; set { _borderTopWidth = value; VisualElement.LayoutChanged(); } }
        StyleLength _bottom = StyleKeyword.Null; public StyleLength bottom { get => _bottom; set { _bottom = value; VisualElement.LayoutChanged(); } }
        StyleColor _color = StyleKeyword.Null; public StyleColor color { get => _color; set { _color = value; } }
        StyleEnum<DisplayStyle> _display = StyleKeyword.Null; public StyleEnum<DisplayStyle> display { get => _display; set { _display = value; VisualElement.LayoutChanged(); } }
        StyleLength _flexBasis = StyleKeyword.Null; public StyleLength flexBasis { get => _flexBasis; set { _flexBasis = value; VisualElement.LayoutChanged(); } }
        StyleEnum<FlexDirection> _flexDirection = StyleKeyword.Null; public StyleEnum<FlexDirection> flexDirection { get => _flexDirection; set { _flexDirection = value; VisualElement.LayoutChanged(); } }
        StyleFloat _flexGrow = StyleKeyword.Null; public StyleFloat flexGrow { get => _flexGrow; set { _flexGrow = value; VisualElement.LayoutChanged(); } }
        StyleFloat _flexShrink = StyleKeyword.Null; public StyleFloat flexShrink { get => _flexShrink; set { _flexShrink = value; VisualElement.LayoutChanged(); } }
        StyleEnum<Wrap> _flexWrap = StyleKeyword.Null; public StyleEnum<Wrap> flexWrap { get => _flexWrap; set { _flexWrap = value; VisualElement.LayoutChanged(); } }
        StyleLength _fontSize = StyleKeyword.Null; public StyleLength fontSize { get => _fontSize; set { _fontSize = value; VisualElement.LayoutChanged(); } }
        StyleLength _height = StyleKeyword.Null; public StyleLength height { get => _height; set { _height = value; VisualElement.LayoutChanged(); } }
        StyleEnum<Justify> _justifyContent = StyleKeyword.Null; public StyleEnum<Justify> justifyContent { get => _justifyContent; set { _justifyContent = value; VisualElement.LayoutChanged(); } }
        StyleLength _left = StyleKeyword.Null; public StyleLength left { get => _left; set { _left = value; VisualElement.LayoutChanged(); } }
        StyleLength _letterSpacing = StyleKeyword.Null; public StyleLength letterSpacing { get => _letterSpacing; set { _letterSpacing = value; VisualElement.LayoutChanged(); } }
        StyleLength _marginBottom = StyleKeyword.Null; public StyleLength marginBottom { get => _marginBottom; set { _marginBottom = value; VisualElement.LayoutChanged(); } }
        StyleLength _marginLeft = StyleKeyword.Null; public StyleLength marginLeft { get => _marginLeft; set { _marginLeft = value; VisualElement.LayoutChanged(); } }
        StyleLength _marginRight = StyleKeyword.Null; public StyleLength marginRight { get => _marginRight; set { _marginRight = value; VisualElement.LayoutChanged(); } }
        StyleLength _marginTop = StyleKeyword.Null; public StyleLength marginTop { get => _marginTop; set { _marginTop = value; VisualElement.LayoutChanged(); } }
        StyleLength _maxHeight = StyleKeyword.Null; public StyleLength maxHeight { get => _maxHeight; set { _maxHeight = value; VisualElement.LayoutChanged(); } }
        StyleLength _maxWidth = StyleKeyword.Null; public StyleLength maxWidth { get => _maxWidth; set { _maxWidth = value; VisualElement.LayoutChanged(); } }
        StyleLength _minHeight = StyleKeyword.Null; public StyleLength minHeight { get => _minHeight; set { _minHeight = value; VisualElement.LayoutChanged(); } }
        StyleLength _minWidth = StyleKeyword.Null; public StyleLength minWidth { get => _minWidth; set { _minWidth = value; VisualElement.LayoutChanged(); } }
        StyleFloat _opacity = StyleKeyword.Null; public StyleFloat opacity { get => _opacity; set { _opacity = value; } }
        StyleEnum<Overflow> _overflow = StyleKeyword.Null; public StyleEnum<Overflow> overflow { get => _overflow; set { _overflow = value; VisualElement.LayoutChanged(); } }
        StyleLength _paddingBottom = StyleKeyword.Null; public StyleLength paddingBottom { get => _paddingBottom; set { _paddingBottom = value; VisualElement.LayoutChanged(); } }
        StyleLength _paddingLeft = StyleKeyword.Null; public StyleLength paddingLeft { get => _paddingLeft; set { _paddingLeft = value; VisualElement.LayoutChanged(); } }
        StyleLength _paddingRight = StyleKeyword.Null; public StyleLength paddingRight { get => _paddingRight; set { _paddingRight = value; VisualElement.LayoutChanged(); } }
        StyleLength _paddingTop = StyleKeyword.Null; public StyleLength paddingTop { get => _paddingTop; set { _paddingTop = value; VisualElement.LayoutChanged(); } }
        StyleEnum<Position> _position = StyleKeyword.Null; public StyleEnum<Position> position { get => _position; set { _position = value; VisualElement.LayoutChanged(); } }
        StyleLength _right = StyleKeyword.Null; public StyleLength right { get => _right; set { _right = value; VisualElement.LayoutChanged(); } }
        StyleRotate _rotate = StyleKeyword.Null; public StyleRotate rotate { get => _rotate; set { _rotate = value; } }
        StyleScale _scale = StyleKeyword.Null; public StyleScale scale { get => _scale; set { _scale = value; } }
        StyleEnum<TextOverflow> _textOverflow = StyleKeyword.Null; public StyleEnum<TextOverflow> textOverflow { get => _textOverflow; set { _textOverflow = value; } }
        StyleTextShadow _textShadow = StyleKeyword.Null; public StyleTextShadow textShadow { get => _textShadow; set { _textShadow = value; } }
        StyleLength _top = StyleKeyword.Null; public StyleLength top { get => _top; set { _top = value; VisualElement.LayoutChanged(); } }
        StyleTransformOrigin _transformOrigin = StyleKeyword.Null; public StyleTransformOrigin transformOrigin { get => _transformOrigin; set { _transformOrigin = value; } }
        /// <summary>
        /// Translate marks layout dirty in this stub, whereas in Unity translate, like rotate and
        /// scale, is a transform applied after layout and does not change it.
        /// </summary>
        StyleTranslate _translate = StyleKeyword.Null; public StyleTranslate translate { get => _translate; set { _translate = value; VisualElement.LayoutChanged(); } }
        StyleColor _unityBackgroundImageTintColor = StyleKeyword.Null; public StyleColor unityBackgroundImageTintColor { get => _unityBackgroundImageTintColor; set { _unityBackgroundImageTintColor = value; } }
        /// <summary>
        /// Setting unityFont or unityFontDefinition does not mark layout dirty in this stub,
        /// although fontSize does; in Unity a new font changes how text is measured and so can
        /// change layout.
        /// </summary>
        StyleFont _unityFont = StyleKeyword.Null; public StyleFont unityFont { get => _unityFont; set { _unityFont = value; } }
        StyleFontDefinition _unityFontDefinition = StyleKeyword.Null; public StyleFontDefinition unityFontDefinition { get => _unityFontDefinition; set { _unityFontDefinition = value; } }
        StyleEnum<OverflowClipBox> _unityOverflowClipBox = StyleKeyword.Null; public StyleEnum<OverflowClipBox> unityOverflowClipBox { get => _unityOverflowClipBox; set { _unityOverflowClipBox = value; } }
        StyleLength _unityParagraphSpacing = StyleKeyword.Null; public StyleLength unityParagraphSpacing { get => _unityParagraphSpacing; set { _unityParagraphSpacing = value; VisualElement.LayoutChanged(); } }
        StyleEnum<TextAnchor> _unityTextAlign = StyleKeyword.Null; public StyleEnum<TextAnchor> unityTextAlign { get => _unityTextAlign; set { _unityTextAlign = value; } }
        StyleColor _unityTextOutlineColor = StyleKeyword.Null; public StyleColor unityTextOutlineColor { get => _unityTextOutlineColor; set { _unityTextOutlineColor = value; } }
        StyleFloat _unityTextOutlineWidth = StyleKeyword.Null; public StyleFloat unityTextOutlineWidth { get => _unityTextOutlineWidth; set { _unityTextOutlineWidth = value; } }
        StyleEnum<Visibility> _visibility = StyleKeyword.Null; public StyleEnum<Visibility> visibility { get => _visibility; set { _visibility = value; } }
        StyleEnum<WhiteSpace> _whiteSpace = StyleKeyword.Null; public StyleEnum<WhiteSpace> whiteSpace { get => _whiteSpace; set { _whiteSpace = value; VisualElement.LayoutChanged(); } }
        StyleLength _width = StyleKeyword.Null; public StyleLength width { get => _width; set { _width = value; VisualElement.LayoutChanged(); } }
        StyleLength _wordSpacing = StyleKeyword.Null; public StyleLength wordSpacing { get => _wordSpacing; set { _wordSpacing = value; VisualElement.LayoutChanged(); } }
    }
}
