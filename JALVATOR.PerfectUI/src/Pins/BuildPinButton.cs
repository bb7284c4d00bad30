/*
 * Adds two clickable icons to each piece button in the build palette and keeps them in step with
 * the pin store: a mark for a build count used by the calculator, and a pin that puts the piece on
 * screen. A postfix on the palette's button rebuild sets a dirty flag. The per-frame Update
 * postfix first handles gamepad keys, then redraws every icon only when that flag, the calculator
 * view, the hovered button, the gamepad mode or Pinned.Version differ from the last redraw. Icon
 * clicks, gamepad buttons and piece placement write to Pinned. Only the first exception is logged.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using JALVATOR.PerfectUI.Look;
using JALVATOR.PerfectUI.Windows;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace JALVATOR.PerfectUI.Pins
{
    // Two glyphs per build button: a mark for the calculator and a screen pin.
    // On the mark LMB asks how many to pin and RMB clears; on the pin LMB toggles.
    [HarmonyPatch]
    internal static class BuildPinButton
    {
        /// <summary>
        /// Icons are looked up among a button's children by these names, and Remove destroys
        /// anything with them, so they must stay unique within a button.
        /// </summary>
        private const string Name = "JALVATOR_PerfectUI_BuildPin";
        private const string PinName = "JALVATOR_PerfectUI_BuildPinHud";
        private const float Size = 18f;
        /// <summary>
        /// Off is the dim unpinned tint, OffHot the same colour fully opaque under the pointer, and
        /// On the pinned colour; PinIcon.Paint chooses among them.
        /// </summary>
        private static readonly Color Off = new Color(0.93f, 0.89f, 0.8f, 0.55f);
        private static readonly Color OffHot = new Color(0.93f, 0.89f, 0.8f, 1f);
        private static readonly Color On = new Color(1f, 0.718f, 0.361f, 1f);
        /// <summary>
        /// Caches prefab names per Piece so Utils.GetPrefabName runs once per piece; nothing here
        /// removes entries.
        /// </summary>
        private static readonly Dictionary<Piece, string> Prefabs = new Dictionary<Piece, string>();
        /// <summary>
        /// The Pinned.Version seen at the last redraw, compared each frame to pick up pin changes.
        /// </summary>
        private static int _version = -1;

        /// <summary>
        /// A null piece gives null; otherwise the assignment inside the conditional fills the cache
        /// on a miss and returns the stored name.
        /// </summary>
        internal static string PrefabOf(Piece piece) => piece == null ? null : Prefabs.TryGetValue(piece, out string prefab) ? prefab : Prefabs[piece] = Utils.GetPrefabName(piece.gameObject);

        /// <summary>
        /// The button given hover-visible icons at the last redraw, or null while icons are hidden.
        /// </summary>
        private static BuildUiPieceButton _hovered;
        private static bool _dirty;
        /// <summary>
        /// Set by the first caught exception and never cleared here, so later failures are not
        /// logged.
        /// </summary>
        private static bool _failed;
        private static bool _calc;
        private static bool _pad;

        [HarmonyPostfix, HarmonyPatch(typeof(BuildUi), "UpdatePieceButtons")]
        private static void UpdatePieceButtons_Postfix() => _dirty = true;

        [HarmonyPostfix, HarmonyPatch(typeof(BuildUi), "Update")]
        private static void Update_Postfix(BuildUi __instance)
        {
            bool calc = CalculatorTab.Shows(__instance);
            // With the calculator tab showing or pinning turned off, show is false and every icon
            // is hidden.
            bool show = ModConfig.PinBuilds.Value && !calc;
            bool pad = ModConfig.GamepadControls.Value && ZInput.IsGamepadActive();
            // With a gamepad, the selected button stands in for the mouse hover.
            BuildUiPieceButton hovered = pad ? Selected(__instance) : __instance.m_currentHoveredPieceButton;
            // Keys run each frame before the change check so a press never waits for a redraw;
            // skipped while PadNav is busy.
            if (pad && ModConfig.PinBuilds.Value && !PadNav.Busy) PadKeys(__instance, hovered, calc);

            // The last clause forces one more pass when show turns false while a hovered button is
            // still remembered, so its icons get hidden; that pass clears _hovered, and later
            // frames return here.
            if (!_dirty && calc == _calc && hovered == _hovered && pad == _pad && Pinned.Version == _version
                && (show || _hovered == null)) return;
            _dirty = false;
            _calc = calc;
            _pad = pad;
            _hovered = show ? hovered : null;
            _version = Pinned.Version;
            try
            {
                // Pin state is reloaded for the local player before counts are read.
                Pinned.Load(Player.m_localPlayer);
                foreach (BuildUiPieceButton button in __instance.m_pieceButtons)
                {
                    if (button == null) continue;
                    string prefab = button.Piece != null ? PrefabOf(button.Piece) : null;
                    // Each mark shows when its pin state is set, or on the hovered button while
                    // show is true.
                    Mark(button, Name, false, show && prefab != null && Pinned.BuildCount(prefab) > 0, show);
                    Mark(button, PinName, true, show && prefab != null && Pinned.IsPiecePinned(prefab), show);
                }
            }
            catch (System.Exception exception)
            {
                if (!_failed) PerfectUIPlugin.Log.LogError("Build pins failed: " + exception);
                _failed = true;
            }
        }

        /// <summary>The piece button under a controller: the selected one, else the current hover.</summary>
        private static BuildUiPieceButton Selected(BuildUi ui)
        {
            GameObject gameObject = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            // GetComponentInParent lets a selected child of a button count; with no event system
            // or no selection the mouse hover is used.
            BuildUiPieceButton selected = gameObject != null ? gameObject.GetComponentInParent<BuildUiPieceButton>() : null;
            return selected != null ? selected : ui.m_currentHoveredPieceButton;
        }

        // Back = screen pin, or remove the mark in the calculator; the right stick click opens the count.
        private static void PadKeys(BuildUi ui, BuildUiPieceButton button, bool calc)
        {
            if (button == null || button.Piece == null) return;
            string prefab = PrefabOf(button.Piece);
            // The right stick opens the count only while the gamepad is not driving a cursor, and
            // in the calculator view the dialog offers no remove option.
            if (ZInput.GetButtonDown("JoyBack"))
                if (calc) Pinned.SetBuild(prefab, 0);
                else Pinned.TogglePiece(prefab);
            else if (ZInput.GetButtonDown("JoyRStick") && !ZInput.IsGamepadMouseActive())
                AskAmount((RectTransform)ui.transform, prefab, button.Piece, !calc);
        }

        /// <summary>
        /// set is the pin state to display; on allows the hover-only display. Hidden icons are
        /// deactivated, not destroyed, and created on first need.
        /// </summary>
        private static void Mark(BuildUiPieceButton button, string name, bool screenPin, bool set, bool on)
        {
            Transform mark = button.transform.Find(name);
            if (!set && !(on && button == _hovered))
            {
                if (mark != null && mark.gameObject.activeSelf) mark.gameObject.SetActive(false);
                return;
            }
            // An existing child is assumed to carry a PinIcon.
            PinIcon icon = mark != null ? mark.GetComponent<PinIcon>() : Make(button.transform, name, screenPin);
            icon.Button = button;
            icon.IsPinned = set;
            if (screenPin)
            {
                // Above the comfort mark when it shows.
                Transform comfort = button.transform.Find("JALVATOR_PerfectUI_Comfort");
                // If the comfort mark's top is 20 units above the button's bottom, the pin goes to
                // y 21; without a visible comfort mark it goes to 2.
                float y = comfort != null && comfort.gameObject.activeSelf ? TopEdge(button.transform, (RectTransform)comfort) + 1f : 2f;
                RectTransform rectTransform = (RectTransform)icon.transform;
                // Moves only when off by more than 0.1, which also resets x to -2.
                if (Mathf.Abs(rectTransform.anchoredPosition.y - y) > 0.1f) rectTransform.anchoredPosition = new Vector2(-2f, y);
                // Last sibling draws over the other children.
                rectTransform.SetAsLastSibling();
            }
            if (!icon.gameObject.activeSelf) icon.gameObject.SetActive(true);
            icon.Paint();
            if (icon.Glyph == null)
            {
                // Built once per icon: the screen pin's prompt sits outside its left edge, the
                // calculator mark's outside its right edge.
                icon.Glyph = Gamepad.Hint(icon.transform, screenPin ? "JoyBack" : "JoyRStick", "JALVATOR_PerfectUI_PadMark", null);
                RectTransform rectTransform = icon.Glyph.rectTransform;
                rectTransform.anchorMin = rectTransform.anchorMax = new Vector2(screenPin ? 0f : 1f, 0.5f);
                rectTransform.pivot = new Vector2(screenPin ? 1f : 0f, 0.5f);
                rectTransform.anchoredPosition = Vector2.zero;
                rectTransform.sizeDelta = new Vector2(22f, 20f);
                icon.Glyph.fontSize = 13f;
            }
            // The button prompt shows only in gamepad mode on the hovered button.
            Gamepad.Show(icon.Glyph, _pad && button == _hovered, screenPin ? "JoyBack" : "JoyRStick");
        }

        /// <summary>
        /// Reused buffer so GetWorldCorners does not allocate on each call.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];

        /// <summary>The top of the mark, measured in the button.</summary>
        private static float TopEdge(Transform button, RectTransform mark)
        {
            mark.GetWorldCorners(Corners);
            // Corners[1] is the top-left corner in world space; in the button's space, minus
            // rect.yMin, it becomes a height above the button's bottom edge.
            return button.InverseTransformPoint(Corners[1]).y - ((RectTransform)button).rect.yMin;
        }

        private static PinIcon Make(Transform button, string name, bool screenPin)
        {
            RectTransform rectTransform = screenPin
                ? Ui.Place(Ui.Rect(name, button), new Vector2(1f, 0f), new Vector2(-2f, 2f), new Vector2(Size, Size))
                : Ui.Place(Ui.Rect(name, button), new Vector2(0f, 0f), new Vector2(2f, 2f), new Vector2(Size, Size));
            Image image = Ui.Image(rectTransform, screenPin ? Shapes.Pin : Shapes.Calculator, Off, true);
            image.preserveAspect = true;
            PinIcon icon = rectTransform.gameObject.AddComponent<PinIcon>();
            icon.Image = image;
            icon.ScreenPin = screenPin;
            return icon;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Player), "PlacePiece")]
        private static void PlacePiece_Postfix(Player __instance, Piece piece)
        {
            try
            {
                // Only the local player's placements count, and Built is skipped while no builds
                // are pinned.
                if (__instance != Player.m_localPlayer || piece == null) return;
                Pinned.Load(__instance);
                if (Pinned.BuildPins.Count > 0) Pinned.Built(PrefabOf(piece));
            }
            catch (System.Exception exception)
            {
                if (!_failed) PerfectUIPlugin.Log.LogError("Build pins failed: " + exception);
                _failed = true;
            }
        }

        internal static void Remove()
        {
            BuildUi ui = Hud.instance != null ? Hud.instance.m_buildUi : null;
            if (ui == null) return;
            // The true argument includes inactive children, so hidden icons are destroyed too.
            foreach (Transform child in ui.GetComponentsInChildren<Transform>(true))
                if (child.name == Name || child.name == PinName) Object.Destroy(child.gameObject);
        }

        /// <summary>Ask how many of a build to pin, or take its mark off the palette.</summary>
        internal static void AskAmount(RectTransform owner, string prefab, Piece piece, bool removable = true)
        {
            int count = Pinned.BuildCount(prefab);
            // A new build is refused once the list holds MaxBuilds, with the limit put in place of
            // {0}; a pinned build can still be edited.
            if (count == 0 && Pinned.BuildPins.Count >= Pinned.MaxBuilds)
            {
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, Translations.Get(Translations.Key.BuildPinLimit).Replace("{0}", Pinned.MaxBuilds.ToString()));
                return;
            }
            // The dialog starts at the current count, or 1 for a new build; remove is offered only
            // for a pinned build when removable.
            WindowKit.AskNumber(owner, Localization.instance.Localize(piece.m_name), Translations.Get(Translations.Key.BuildPinAsk), count > 0 ? count : 1,
                c => Pinned.SetBuild(prefab, c),
                count > 0 && removable ? Translations.Get(Translations.Key.BuildPinRemove) : null,
                count > 0 && removable ? () => Pinned.SetBuild(prefab, 0) : (System.Action)null);
        }

        private sealed class PinIcon : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
        {
            internal Image Image;
            internal BuildUiPieceButton Button;
            internal bool IsPinned;
            internal bool ScreenPin;
            internal TMP_Text Glyph;
            private bool _hot;

            /// <summary>
            /// Pinned icons always use On; unpinned ones brighten under the pointer.
            /// </summary>
            internal void Paint() => Image.color = IsPinned ? On : _hot ? OffHot : Off;
            public void OnPointerEnter(PointerEventData eventData) { _hot = true; Paint(); }
            public void OnPointerExit(PointerEventData eventData) { _hot = false; Paint(); }

            public void OnPointerClick(PointerEventData eventData)
            {
                Piece piece = Button != null ? Button.Piece : null;
                if (piece == null) return;
                string prefab = PrefabOf(piece);
                if (ScreenPin)
                {
                    // LMB toggles; RMB also unpins a piece that is on.
                    if (eventData.button == PointerEventData.InputButton.Left || (IsPinned && eventData.button == PointerEventData.InputButton.Right)) Pinned.TogglePiece(prefab);
                    return;
                }
                // On the calculator mark, RMB clears the count and LMB opens the dialog on the
                // build UI, or on this icon when the button has none.
                if (eventData.button == PointerEventData.InputButton.Right) Pinned.SetBuild(prefab, 0);
                else if (eventData.button == PointerEventData.InputButton.Left) AskAmount((RectTransform)(Button.m_buildUi != null ? Button.m_buildUi.transform : transform), prefab, piece);
            }
        }
    }
}
