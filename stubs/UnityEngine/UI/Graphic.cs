// Stand-in for Unity UI's Graphic, Image, RawImage and Canvas: they hold their state (sprite, colour, fill,
// material, raycast flag); cross-fades tween the canvas renderer's colour over the frames; nothing is drawn.
using System;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public bool overrideSorting { get; set; }
        public Canvas rootCanvas { get { Canvas c = this; foreach (Canvas p in GetComponentsInParent<Canvas>(true)) c = p; return c; } }
        /// <summary>
        /// This is empty, so no layout or graphic rebuild runs, while Unity's call brings all
        /// canvases up to date.
        /// </summary>
        public static void ForceUpdateCanvases() { }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    public sealed class CanvasRenderer : Component
    {
        private Color m_color = Color.white;
        public bool cull { get; set; }
        public void SetAlpha(float alpha) => m_color.a = alpha;
        public void SetColor(Color color) => m_color = color;
        public Color GetColor() => m_color;
        public float GetAlpha() => m_color.a;
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    [Serializable]
    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UnityEngine.EventSystems.UIBehaviour
    {
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private Material m_Material;

        public virtual Color color { get => m_Color; set => m_Color = value; }
        public virtual Material material { get => m_Material != null ? m_Material : defaultMaterial; set => m_Material = value; }
        public static Material defaultGraphicMaterial { get; } = new Material(Shader.Find("UI/Default"));
        public virtual Material defaultMaterial => defaultGraphicMaterial;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>();
        public virtual Texture mainTexture => null;
        public virtual void SetNativeSize() { }
        public void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha)
        {
            Color from = canvasRenderer.GetColor();
            if (!useAlpha) targetColor.a = from.a;
            Fade(from, targetColor, duration, ignoreTimeScale);
        }
        public void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale)
        {
            Color from = canvasRenderer.GetColor(), to = from;
            to.a = alpha;
            Fade(from, to, duration, ignoreTimeScale);
        }

        private Coroutine m_Fade;
        private void Fade(Color from, Color to, float duration, bool ignoreTimeScale)
        {
            if (m_Fade != null) StopCoroutine(m_Fade);
            m_Fade = null;
            if (duration <= 0f || !isActiveAndEnabled) canvasRenderer.SetColor(to);
            else m_Fade = StartCoroutine(Fading(from, to, duration, ignoreTimeScale));
        }
        private System.Collections.IEnumerator Fading(Color from, Color to, float duration, bool ignoreTimeScale)
        {
            for (float t = 0f; t < duration; t += ignoreTimeScale ? Time.unscaledDeltaTime : Time.deltaTime)
            {
                canvasRenderer.SetColor(Color.Lerp(from, to, t / duration));
                yield return null;
            }
            canvasRenderer.SetColor(to);
        }
    }

    /// <summary>
    /// No masking or clipping is applied to these graphics here, unlike Unity's MaskableGraphic.
    /// </summary>
    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic, ILayoutElement
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public enum Origin360 { Bottom, Right, Top, Left }

        [SerializeField] private Sprite m_Sprite;
        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
        public Sprite overrideSprite { get => m_Override != null ? m_Override : m_Sprite; set => m_Override = value; }
        private Sprite m_Override;
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public bool fillCenter { get; set; } = true;
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public float fillAmount { get => m_FillAmount; set => m_FillAmount = Mathf.Clamp01(value); }
        private float m_FillAmount = 1f;
        public bool fillClockwise { get; set; } = true;
        public int fillOrigin { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
        /// <summary>
        /// This divides by a fixed 100, where Unity divides by the canvas's reference pixels per
        /// unit.
        /// </summary>
        public float pixelsPerUnit => (m_Sprite != null ? m_Sprite.pixelsPerUnit : 100f) / 100f;
        public override Texture mainTexture => m_Sprite != null ? m_Sprite.texture : null;

        /// <summary>
        /// These are raw sprite pixel sizes, whereas Unity's Image divides them by pixelsPerUnit.
        /// </summary>
        public float preferredWidth => m_Sprite != null ? m_Sprite.rect.width : 0f;
        public float preferredHeight => m_Sprite != null ? m_Sprite.rect.height : 0f;
        public float minWidth => 0f;
        public float minHeight => 0f;
        public float flexibleWidth => -1f;
        public float flexibleHeight => -1f;
        /// <summary>
        /// This sets the raw sprite size and leaves the anchors alone. Unity divides by
        /// pixelsPerUnit and first collapses anchorMax onto anchorMin.
        /// </summary>
        public override void SetNativeSize() { if (m_Sprite != null) rectTransform.sizeDelta = m_Sprite.rect.size; }
    }

    internal static class VectorExtensions
    {
        internal static float sqrMagnitude(this Vector4 v) => v.x * v.x + v.y * v.y + v.z * v.z + v.w * v.w;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public override Texture mainTexture => texture;
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void OnDisable() { }
        public virtual bool IsActive() => isActiveAndEnabled;
    }
}
