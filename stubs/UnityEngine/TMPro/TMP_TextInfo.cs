// Stand-in for TextMesh Pro's text info: each character's box laid out inside the text bounds, with the same glyph
// metrics the preferred size uses (half the font size wide, 1.2 font sizes per line).
using UnityEngine;

namespace TMPro
{
    public struct TMP_CharacterInfo
    {
        public char character;
        public bool isVisible;
        public Vector3 bottomLeft;
        public Vector3 topRight;
    }

    public class TMP_TextInfo
    {
        public int characterCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];

        internal static TMP_TextInfo Layout(TMP_Text text)
        {
            string visible = text.VisibleText;
            var info = new TMP_TextInfo { characterCount = visible.Length, characterInfo = new TMP_CharacterInfo[visible.Length] };
            Bounds bounds = text.textBounds;
            float width = text.fontSize * 0.5f, lineHeight = text.fontSize * 1.2f;
            int line = 0, column = 0;
            for (int i = 0; i < visible.Length; i++)
            {
                char c = visible[i];
                float top = bounds.max.y - line * lineHeight;
                float left = bounds.min.x + column * width;
                info.characterInfo[i] = new TMP_CharacterInfo
                {
                    character = c,
                    isVisible = !char.IsWhiteSpace(c),
                    bottomLeft = new Vector3(left, top - text.fontSize, 0f),
                    topRight = new Vector3(left + width, top - 0.2f * text.fontSize, 0f)
                };
                if (c == '\n') { line++; column = 0; }
                else column++;
            }
            return info;
        }
    }
}
