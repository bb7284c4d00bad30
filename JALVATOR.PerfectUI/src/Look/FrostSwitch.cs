/*
 * Drives an on/off pill from a Get/Set pair. A left click or submit inverts the value Get returns
 * and plays the shared FrostSelectable sound. Update re-reads Get every frame and eases the knob
 * and fill toward it. Highlight, selection and press count as hot, which brightens the knob and
 * fill and is reported through HotChanged.
 */
using System;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace JALVATOR.PerfectUI.Look
{
    /// <summary>
    /// On/off pill switch.
    /// </summary>
    internal sealed class FrostSwitch : Selectable, IPointerClickHandler, ISubmitHandler
    {
        internal Image Fill;
        internal RectTransform Knob;

        internal Func<bool> Get;
        internal Action<bool> Set;
        internal Action<bool> HotChanged;

        /// <summary>
        /// Negative means nothing has been drawn yet, so the first Update snaps to the value
        /// instead of sliding.
        /// </summary>
        private float _t = -1f;
        private bool _hot;

        protected override void Awake()
        {
            base.Awake();
            // The visuals come only from Update.
            transition = Transition.None;
        }

        protected override void DoStateTransition(SelectionState state, bool instant)
        {
            base.DoStateTransition(state, instant);
            bool hot = state == SelectionState.Highlighted
                    || state == SelectionState.Selected
                    || state == SelectionState.Pressed;
            // Fires only when hot changes.
            if (hot != _hot) HotChanged?.Invoke(hot);
            _hot = hot;
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            Toggle();
        }

        public void OnSubmit(BaseEventData eventData) => Toggle();

        private void Toggle()
        {
            if (!IsActive() || !IsInteractable() || Get == null) return;
            try
            {
                Set?.Invoke(!Get());
                var sfx = FrostSelectable.DefaultSound;
                if (sfx != null) sfx.PlaySfx(sfx.m_sfxPrefab, sfx.m_sfxPrefabVibrationOnly);
            }
            catch (Exception ex) { PerfectUIPlugin.Log.LogError("Switch failed: " + ex); }
        }

        private void Update()
        {
            bool on = false;
            // A null or throwing Get reads as off.
            try { on = Get != null && Get(); } catch { }

            float target = on ? 1f : 0f;
            // Unscaled time keeps the 0.12-second slide moving even when the time scale is zero.
            _t = _t < 0f ? target : Mathf.MoveTowards(_t, target, Time.unscaledDeltaTime / 0.12f);

            if (Knob)
            {
                // The knob travels from -23 when off to 23 when on.
                Knob.anchoredPosition = new Vector2(Mathf.Lerp(-23f, 23f, _t), 0);
                float k = _hot ? 1f : 0.88f;
                var kimg = Knob.GetComponent<Image>();
                if (kimg != null) kimg.color = new Color(k, k, k, 1f);
            }
            if (Fill)
            {
                var tint = _hot ? Palette.AccentHover : Palette.Accent;
                // Fill alpha follows progress, so the fill is fully clear when off.
                Fill.color = new Color(tint.r, tint.g, tint.b, _t);
            }
        }
    }
}
