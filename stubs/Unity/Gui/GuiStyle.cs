// Stand-in for UnityEngine's IMGUI look: GUIStyle, GUISkin, GUIContent, RectOffset, Font and Texture2D as plain data.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextClipping { Overflow, Clip }
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class GUIContent
    {
        public static readonly GUIContent none = new("");
        public string text;
        public GUIContent() : this("") { }
        public GUIContent(string text) { this.text = text; }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        internal RectOffset Copy() => new(left, right, top, bottom);
    }

    public class GUIStyleState
    {
        public Color textColor;
        public Texture2D background;
        internal GUIStyleState Copy() => new() { textColor = textColor, background = background };
    }

    public class GUIStyle
    {
        public static readonly GUIStyle none = new();
        public string name = "";
        public Font font;
        public int fontSize;
        public TextAnchor alignment;
        public bool wordWrap, richText = true;
        public TextClipping clipping;
        public float fixedWidth, fixedHeight;
        public RectOffset padding = new(), margin = new(), border = new();
        public GUIStyleState normal = new(), hover = new(), active = new();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            name = other.name; font = other.font; fontSize = other.fontSize; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping;
            fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            padding = other.padding.Copy(); margin = other.margin.Copy(); border = other.border.Copy();
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy();
        }

        // A plain estimate: each character is 0.55 font sizes wide, each line 1.2 font sizes high.
        private float Size => fontSize > 0 ? fontSize : 13f;
        private float LineHeight => Size * 1.2f;
        private static string[] Lines(GUIContent content) => (content.text ?? "").Split('\n');

        public Vector2 CalcSize(GUIContent content)
        {
            var lines = Lines(content);
            return new Vector2(lines.Max(line => line.Length) * 0.55f * Size + padding.horizontal, lines.Length * LineHeight + padding.vertical);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            var perLine = Math.Max(1, (int)((width - padding.horizontal) / (0.55f * Size)));
            var count = Lines(content).Sum(line => wordWrap ? Math.Max(1, (line.Length + perLine - 1) / perLine) : 1);
            return count * LineHeight + padding.vertical;
        }
    }

    public class GUISkin : ScriptableObject
    {
        public Font font;
        public GUIStyle label = new() { name = "label", wordWrap = true };
        public GUIStyle button = new() { name = "button", alignment = TextAnchor.MiddleCenter, padding = new RectOffset(6, 6, 3, 3) };
        public GUIStyle scrollView = new() { name = "scrollview" };
        public GUIStyle verticalScrollbar = new() { name = "verticalscrollbar" };
        public GUIStyle verticalScrollbarThumb = new() { name = "verticalscrollbarthumb" };
        public GUIStyle verticalScrollbarUpButton = new() { name = "verticalscrollbarupbutton" };
        public GUIStyle verticalScrollbarDownButton = new() { name = "verticalscrollbardownbutton" };
    }

    public class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
        public bool dynamic { get; set; }
        /// <summary>
        /// Keeps only the first name and ignores size, so no font is loaded; Unity renders with the
        /// installed OS font at that size.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => new(fontnames[0]) { dynamic = true };
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private readonly Color[] pixels;
        public Texture2D(int width, int height) { this.width = width; this.height = height; pixels = new Color[width * height]; }
        /// <summary>
        /// Format and mipChain are ignored, and pixels are kept as Color whatever format is asked
        /// for.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height) { }
        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
        /// <summary>
        /// Does nothing here; Unity's Apply uploads the changed pixels to the GPU.
        /// </summary>
        public void Apply() { }
    }
}
