// Stand-in for Unity (UnityEngine): Font (a name, a material with an atlas texture) and TextMesh (its text laid out
// in plain monospaced cells so that the MeshRenderer's bounds are real).
using System;

namespace UnityEngine
{
    public enum TextAlignment { Left = 0, Center = 1, Right = 2 }

    public struct CharacterInfo
    {
        public int index;
        public int size;
        public FontStyle style;
        public int advance { get; set; }
        public int glyphWidth { get; set; }
        public int glyphHeight { get; set; }
        public int minX { get; set; }
        public int maxX { get; set; }
        public int minY { get; set; }
        public int maxY { get; set; }
    }

    public sealed class Font : Object
    {
        [SerializeField] int m_FontSize = 16;
        Material atlas;

        public Font() { name = ""; }
        public Font(string name) { this.name = name ?? ""; }

        public static event Action<Font> textureRebuilt;
        public int fontSize => m_FontSize;
        public bool dynamic => true;
        public int lineHeight => (int)Math.Round(m_FontSize * 1.15);
        public Material material
        {
            get
            {
                if (!atlas)
                {
                    atlas = new Material(Shader.Find("GUI/Text Shader")) { name = "Font Material" };
                    atlas.mainTexture = new Texture2D(256, 256, TextureFormat.Alpha8, false) { name = "Font Texture" };
                }
                return atlas;
            }
            set => atlas = value;
        }

        // Every character is in the atlas already: nothing is rebuilt, so textureRebuilt is not raised.
        public void RequestCharactersInTexture(string characters) { }
        public void RequestCharactersInTexture(string characters, int size) { }
        public void RequestCharactersInTexture(string characters, int size, FontStyle style) { }
        public bool GetCharacterInfo(char ch, out CharacterInfo info) => GetCharacterInfo(ch, out info, 0, FontStyle.Normal);
        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size) => GetCharacterInfo(ch, out info, size, FontStyle.Normal);
        /// <summary>
        /// Unity returns false for a character not yet requested into the font texture, but this
        /// stub always succeeds and derives fixed metrics from the size alone. For example, with
        /// size 0 and fontSize 16, advance and glyphWidth are round(9.6) = 10 and maxY is
        /// round(12.8) = 13.
        /// </summary>
        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size, FontStyle style)
        {
            int s = size > 0 ? size : m_FontSize;
            int w = (int)Math.Round(s * .6);
            info = new CharacterInfo { index = ch, size = s, style = style, advance = w, glyphWidth = w, glyphHeight = s, minX = 0, maxX = w, minY = 0, maxY = (int)Math.Round(s * .8) };
            return true;
        }
    }

    [RequireComponent(typeof(MeshRenderer))]
    public sealed class TextMesh : Component
    {
        public string text { get; set; } = "Hello World";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAlignment alignment { get; set; }
        public TextAnchor anchor { get; set; }
        public float characterSize { get; set; } = 1f;
        public float lineSpacing { get; set; } = 1f;
        public bool richText { get; set; } = true;
        public Color color { get; set; } = Color.white;

        static string StripTags(string s) => System.Text.RegularExpressions.Regex.Replace(s ?? "", "<[^>]*>", "");

        // Each line is one cell high (fontSize x characterSize / 10 units, as Unity's pixel scale) and characters are
        // 0.6 cells wide; the anchor places the block around the local origin.
        internal Bounds LocalBounds()
        {
            string shown = richText ? StripTags(text) : (text ?? "");
            var lines = shown.Replace("\r", "").Split('\n');
            int longest = 0; foreach (var l in lines) longest = Math.Max(longest, l.Length);
            int size = fontSize > 0 ? fontSize : (font ? font.fontSize : 13);
            float cell = size * characterSize * .1f;
            float w = longest * cell * .6f, h = cell + (lines.Length - 1) * cell * lineSpacing;
            if (longest == 0) return new Bounds(Vector3.zero, Vector3.zero);
            int a = (int)anchor; // UpperLeft, UpperCenter, UpperRight, MiddleLeft, ... LowerRight
            int col = a % 3, row = a / 3;
            float left = col == 0 ? 0f : col == 1 ? -w * .5f : -w;
            float top = row == 0 ? 0f : row == 1 ? h * .5f : h;
            return new Bounds(new Vector3(left + w * .5f, top - h * .5f, 0f), new Vector3(w, h, 0f));
        }
    }
}
