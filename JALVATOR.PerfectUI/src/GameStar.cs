/*
 * Builds star graphics that copy the look of the game's enemy level stars. Ready reads sprites,
 * colours and the front-to-back size ratio once from EnemyHud's level_2 row and caches them; until
 * it succeeds, the fields keep their defaults. Make then builds a root rect with an optional
 * stretched back image and a front image centred by that ratio, and wraps the root in a Star.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JALVATOR.PerfectUI
{
    // The star as the game draws it, with sprites read from EnemyHud's "level_2" row.
    // The "craft_icon" sprite is the front star; another sprite there is the back one,
    // and the front is scaled down to the share of the back that the game's sizes imply.
    internal static class GameStar
    {
        private static Sprite _back;
        private static Sprite _front;
        private static Color _backColor = Color.black;
        private static Color _frontColor = new Color(1f, 0.817f, 0.338f, 1f);
        /// <summary>
        /// Front size as a fraction of the back; 0.8 until Ready measures it.
        /// </summary>
        private static float _share = 0.8f;
        /// <summary>
        /// Set once reading succeeds, after which Ready returns true without searching again.
        /// </summary>
        private static bool _read;

        internal static bool Ready
        {
            get
            {
                if (_read) return true;
                Transform level = EnemyHud.instance != null && EnemyHud.instance.m_baseHud != null
                    ? EnemyHud.instance.m_baseHud.transform.Find("level_2")
                    : null;
                // Before the enemy HUD and its row exist, reading fails and is tried again on the
                // next call.
                if (level == null) return false;

                Image back = null;
                Image front = null;
                foreach (Image image in level.GetComponentsInChildren<Image>(true))
                {
                    if (image.sprite == null) continue;
                    // The first craft_icon image is the front, and the first other image with a
                    // sprite is the back.
                    if (image.sprite.name == "craft_icon")
                    {
                        if (front == null) front = image;
                    }
                    else if (back == null)
                    {
                        back = image;
                    }
                }
                if (front == null && back == null) return false;
                // With no craft_icon image, the other sprite serves as the front and no back is
                // drawn.
                if (front == null)
                {
                    front = back;
                    back = null;
                }

                _front = front.sprite;
                _frontColor = front.color;
                if (back != null)
                {
                    _back = back.sprite;
                    _backColor = back.color;
                    float backWidth = back.rectTransform.rect.width;
                    float frontWidth = front.rectTransform.rect.width;
                    // A front 16 wide over a back 20 wide gives a share of 0.8. The clamp keeps
                    // the share between 0.3 and 1, and a zero width keeps the earlier share.
                    if (backWidth > 0f && frontWidth > 0f) _share = Mathf.Clamp(frontWidth / backWidth, 0.3f, 1f);
                }
                else
                {
                    // A lone front fills the whole star.
                    _share = 1f;
                }
                return _read = true;
            }
        }

        internal static Star Make(Transform parent, string name)
        {
            RectTransform root = Look.Ui.Rect(name, parent);
            // Reads the fields Ready filled; before that, no back is made and the front gets no
            // sprite.
            if (_back != null)
            {
                Image back = Look.Ui.Image(Look.Ui.Stretch(Look.Ui.Rect("Back", root), 0f, 0f, 0f, 0f), _back, _backColor, false);
                back.preserveAspect = true;
            }
            RectTransform frontRect = Look.Ui.Rect("Front", root);
            // The margin splits the unused share over both sides: a share of 0.8 gives 0.1, so the
            // anchors run from 0.1 to 0.9.
            float margin = (1f - _share) / 2f;
            frontRect.anchorMin = new Vector2(margin, margin);
            frontRect.anchorMax = new Vector2(1f - margin, 1f - margin);
            frontRect.offsetMin = frontRect.offsetMax = Vector2.zero;
            Image front = Look.Ui.Image(frontRect, _front, _frontColor, false);
            front.preserveAspect = true;
            return new Star { Root = root };
        }

        internal sealed class Star
        {
            internal RectTransform Root;
            internal GameObject Go => Root.gameObject;
        }
    }
}
