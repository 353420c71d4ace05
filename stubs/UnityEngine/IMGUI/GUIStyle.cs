// Stand-in for Unity's GUIStyle, GUIStyleState, GUIContent, GUISkin and RectOffset: text measured from its length and font size (Unity is not available here).
using System;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    /// <summary>
    /// Only five anchors here, so MiddleLeft, MiddleCenter and MiddleRight have lower numbers than
    /// in Unity, where UpperRight comes between UpperCenter and MiddleLeft.
    /// </summary>
    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        MiddleLeft,
        MiddleCenter,
        MiddleRight
    }

    public enum FontStyle
    {
        Normal,
        Bold,
        Italic
    }

    public enum TextClipping
    {
        Overflow,
        Clip
    }

    public class GUIContent
    {
        public static GUIContent none => new GUIContent("");

        public GUIContent(string text)
        {
            this.text = text;
        }

        public string text { get; set; }
    }

    public class RectOffset
    {
        public RectOffset()
        {
        }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
        public int vertical => top + bottom;

        internal RectOffset Copy()
        {
            return new RectOffset(left, right, top, bottom);
        }
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;

        internal GUIStyleState Copy()
        {
            return new GUIStyleState { background = background, textColor = textColor };
        }
    }

    public class GUIStyle
    {
        // Glyphs are taken as 0.55 of the font size wide and lines as 1.25 of it high.
        private const float CharWidth = 0.55f, LineHeight = 1.25f;
        private static readonly Regex RichTag = new Regex("</?(b|i|color|size)(=[^>]*)?>", RegexOptions.IgnoreCase);

        public static GUIStyle none => new GUIStyle();

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            font = other.font;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
            clipping = other.clipping;
            contentOffset = other.contentOffset;
            padding = other.padding.Copy();
            margin = other.margin.Copy();
            border = other.border.Copy();
            normal = other.normal.Copy();
            hover = other.hover.Copy();
            active = other.active.Copy();
            focused = other.focused.Copy();
            onNormal = other.onNormal.Copy();
            onHover = other.onHover.Copy();
            onActive = other.onActive.Copy();
            onFocused = other.onFocused.Copy();
        }

        /// <summary>
        /// Starts at 13 here, while a new Unity GUIStyle reports 0, meaning the font's own size; 0
        /// is still measured as 13 through Size.
        /// </summary>
        public int fontSize { get; set; } = 13;
        public FontStyle fontStyle { get; set; }
        public Font font { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public TextClipping clipping { get; set; }
        public Vector2 contentOffset { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset border { get; set; } = new RectOffset();
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();

        private float Size => fontSize > 0 ? fontSize : 13f;

        // The text as shown: rich-text tags are markup, not glyphs.
        internal string Shown(GUIContent content)
        {
            string text = content != null ? content.text ?? "" : "";
            return richText ? RichTag.Replace(text, "") : text;
        }

        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = Shown(content).Split('\n');
            int longest = 0;
            foreach (string line in lines) longest = Math.Max(longest, line.Length);
            return new Vector2(CharWidth * Size * longest + padding.horizontal,
                lines.Length * Size * LineHeight + padding.vertical);
        }

        // With word wrap, words go on the next line when they pass the width; a word longer than
        // the width is broken over as many lines as it needs.
        public float CalcHeight(GUIContent content, float width)
        {
            if (!wordWrap) return CalcSize(content).y;
            int max = Math.Max(1, (int)((width - padding.horizontal) / (CharWidth * Size)));
            int lines = 0;
            foreach (string paragraph in Shown(content).Split('\n'))
            {
                int used = 0;
                lines++;
                foreach (string word in paragraph.Split(' '))
                {
                    int need = used == 0 ? word.Length : used + 1 + word.Length;
                    if (need <= max) { used = need; continue; }
                    if (used > 0) lines++;
                    lines += (word.Length - 1) / max;
                    used = word.Length - (word.Length - 1) / max * max;
                }
            }
            return lines * Size * LineHeight + padding.vertical;
        }

        // Background only; there is no renderer, so nothing is painted.
        public void Draw(Rect position, bool isHover, bool isActive, bool on, bool hasKeyboardFocus)
        {
        }
    }

    public class GUISkin
    {
        public GUIStyle label { get; set; }
        public GUIStyle button { get; set; }
        public GUIStyle window { get; set; }

        internal static GUISkin MakeDefault()
        {
            Color text = new Color(0.9f, 0.9f, 0.9f);
            GUISkin skin = new GUISkin
            {
                label = new GUIStyle { wordWrap = true, padding = new RectOffset(2, 2, 1, 2) },
                button = new GUIStyle { alignment = TextAnchor.MiddleCenter, padding = new RectOffset(6, 6, 3, 3) },
                window = new GUIStyle { alignment = TextAnchor.UpperCenter, padding = new RectOffset(8, 8, 20, 8) }
            };
            foreach (GUIStyle s in new[] { skin.label, skin.button, skin.window })
            {
                s.normal.textColor = s.hover.textColor = s.active.textColor = s.focused.textColor = text;
                s.onNormal.textColor = s.onHover.textColor = s.onActive.textColor = s.onFocused.textColor = text;
            }
            return skin;
        }
    }
}
