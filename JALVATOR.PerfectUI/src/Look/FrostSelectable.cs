using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace JALVATOR.PerfectUI.Look
{
    /// <summary>A button painted by hand: label, underline, glow and fill switch between their rest and
    /// hot colours, with the game's button sounds on highlight and press.</summary>
    internal sealed class FrostSelectable : Selectable, IPointerClickHandler, ISubmitHandler
    {
        internal Action Clicked;
        internal TMP_Text Label;
        internal Graphic Underline;
        internal Graphic Glow;
        internal Graphic Fill;
        internal Sprite SpriteNormal;
        internal Sprite SpriteHot;
        internal ButtonSfx SoundSource;
        internal static ButtonSfx DefaultSound;
        internal bool DimWhenDisabled;
        internal Action<bool> HotChanged;
        internal bool IsHot { get { return _hot; } }
        private bool _hot;

        internal Color GlowColor = Color.white;
        internal Color LabelNormal = Palette.Dim;
        internal Color LabelHot = Color.white;
        internal Color FillNormal = Palette.Clear;
        internal Color FillHot = Palette.Clear;

        protected override void Awake()
        {
            base.Awake();
            // Colours are painted by Apply, so Unity's own transition is switched off.
            transition = Transition.None;
        }

        protected override void DoStateTransition(SelectionState state, bool instant)
        {
            base.DoStateTransition(state, instant);
            bool hot = state == SelectionState.Highlighted || state == SelectionState.Selected ||
                state == SelectionState.Pressed;
            // Heard only when the highlight is arriving, not when navigation moves off it.
            if (hot && !_hot && !instant) { PlaySound(select: true); }
            // HotChanged fires only on a change, not on every state update.
            if (hot != _hot) { HotChanged?.Invoke(hot); }
            _hot = hot;
            Apply(hot);
        }

        /// <summary>Paints the control hot or at rest; with DimWhenDisabled, a control that can't be
        /// used is painted dimmed and never hot.</summary>
        internal void Apply(bool hot)
        {
            bool dimmed = DimWhenDisabled && !IsInteractable();
            if (dimmed) { hot = false; }
            // Disabled labels keep their colour at 40% of their alpha; disabled fills keep alpha
            // with RGB at 60%.
            if (Label) { Label.color = hot ? LabelHot : dimmed ? Palette.WithAlpha(LabelNormal, LabelNormal.a * 0.40f) : LabelNormal; }
            if (Underline) { Underline.color = hot ? Palette.Accent : Palette.WithAlpha(Palette.Accent, 0f); }
            if (Glow) { Glow.color = hot ? GlowColor : Palette.Clear; }
            if (Fill) { Fill.color = hot ? FillHot : dimmed ? new Color(FillNormal.r * .6f, FillNormal.g * .6f, FillNormal.b * .6f, FillNormal.a) : FillNormal; }
            // Image fills switch to the hot sprite while hot, when one is given.
            if (Fill is Image image && SpriteNormal != null)
            {
                image.sprite = hot && SpriteHot != null ? SpriteHot : SpriteNormal;
            }
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) { Press(); }
        }

        public void OnSubmit(BaseEventData eventData) { Press(); }

        private void Press()
        {
            // Ignores presses while inactive or not interactable, including submits from
            // navigation.
            if (!isActiveAndEnabled || !IsInteractable()) { return; }
            PlaySound(select: false);
            // A failing handler is logged, not thrown, so event dispatch continues.
            try { Clicked?.Invoke(); }
            catch (Exception e) { PerfectUIPlugin.Log.LogError($"'{name}' click failed: {e}"); }
        }

        private void PlaySound(bool select)
        {
            // A per-button source wins; otherwise the shared default, and no sound if neither
            // exists.
            ButtonSfx src = SoundSource != null ? SoundSource : DefaultSound;
            if (src == null) { return; }
            try
            {
                if (select) { src.PlaySfx(src.m_selectSfxPrefab, src.m_selectSfxPrefabVibrationOnly); }
                else { src.PlaySfx(src.m_sfxPrefab, src.m_sfxPrefabVibrationOnly); }
            }
            catch (Exception e) { PerfectUIPlugin.Log.LogDebug($"UI sound failed: {e.Message}"); }
        }
    }
}
