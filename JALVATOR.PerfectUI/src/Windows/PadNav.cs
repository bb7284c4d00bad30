using System;
using System.Collections.Generic;
using JALVATOR.PerfectUI.Look;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace JALVATOR.PerfectUI.Windows
{
    /// <summary>Gamepad support for any of my windows, one component added to each.</summary>
    /// <remarks>
    /// Stick or pad moves the marker to the nearest thing that way (box distance, so a long
    /// row beats the next one up when they nearly line up), bumpers walk the tabs or the
    /// options, A is a click, X is the secondary, Y jumps to the search box, the right stick
    /// scrolls and B closes.
    ///
    /// Valheim reads the same gamepad buttons for its own windows. While one of these windows
    /// has the gamepad, those buttons read as released for Valheim, and its own gamepad
    /// handling in its dialogs is skipped.
    /// </remarks>
    internal sealed class PadNav : MonoBehaviour
    {
        private const float RepeatDelay = 0.35f;
        private const float RepeatEvery = 0.09f;
        private const float ScrollSpeed = 1400f;
        private const float Step = 0.12f;

        // True while this class reads the buttons itself, so Keep lets the read through.
        // Set by Down() and Held() around their own calls into ZInput.
        private static bool _ownRead;

        // The windows that are up right now, in the order they came.
        private static readonly List<PadNav> Open = new List<PadNav>();
        private static bool _navTaken;
        private static bool _navWas = true;

        internal Action<int> Bumper;
        internal string BumperLabel;
        internal Action Close;
        internal string SecondaryLabel;

        private RectTransform _root;
        private RectTransform _focus;
        private RectTransform _ring;
        private TMP_Text _hints;
        private string _hintKey;
        private Vector2Int _held;
        private float _repeatAt;
        private Vector2Int _pending;
        private int _pendingFrames;
        private static readonly List<RectTransform> Found = new List<RectTransform>();
        private static readonly Vector3[] Corners = new Vector3[4];

        internal static PadNav Add(RectTransform root) { PadNav p = Revert.Add<PadNav>(root.gameObject); p._root = root; return p; }

        /// <summary>The window a press or stick push belongs to, the one opened last. Null when none has the gamepad.</summary>
        internal static PadNav Top
        {
            get { for (int i = Open.Count - 1; i >= 0; i--) if (Open[i] != null && Open[i].isActiveAndEnabled) return Open[i]; return null; }
        }

        /// <summary>True while the gamepad is driving one of my windows.</summary>
        internal static bool Busy => ModConfig.GamepadControls.Value && ZInput.IsGamepadActive() && Top != null;

        private void OnEnable()
        {
            // Removing first keeps the window in the list once and moves it to the top when it is
            // enabled again.
            Open.Remove(this); Open.Add(this);
            _focus = null;
            _pending = Vector2Int.zero;
        }
        private void OnDisable()
        {
            Open.Remove(this);
            Unfocus();
            if (_ring != null) _ring.gameObject.SetActive(false);
            // The last window to close restores the EventSystem navigation.
            if (Top == null) GiveNavigationBack();
        }
        private void OnDestroy() { Open.Remove(this); }

        private void Update()
        {
            try
            {
                // Only the topmost enabled window acts. Windows lower in the stack hide their
                // marker and hints so that two windows never react to the same press.
                bool mine = ModConfig.GamepadControls.Value && ZInput.IsGamepadActive() && Top == this;
                // Not this window's turn or no gamepad: drop the marker and the hints.
                if (!mine)
                {
                    if (_focus != null) Unfocus();
                    if (_ring != null && _ring.gameObject.activeSelf) _ring.gameObject.SetActive(false);
                    if (_hints != null && _hints.gameObject.activeSelf) _hints.gameObject.SetActive(false);
                    // Navigation is handed back only when no window is open any more, or the
                    // gamepad has stopped. A lower window must not undo what the top window took.
                    if (Top == null || !ZInput.IsGamepadActive()) GiveNavigationBack();
                    return;
                }
                TakeNavigation();
                Hints();

                // Typing in a field. B or A ends it, anything else belongs to the keys.
                if (Typing(out Selectable field))
                {
                    // When a field is focused, B or A only end the typing. Every other button
                    // returns early, so a letter key press can never move the marker or click.
                    if (OwnB() || Down("JoyButtonA"))
                    {
                        if (field is TMP_InputField t) t.DeactivateInputField();
                        else if (field is InputField i) i.DeactivateInputField();
                    }
                    return;
                }

                if (_focus == null || !Usable(_focus)) SetFocus(First());
                // A scroll that found nothing set a pending move. Waiting two frames lets the
                // layout settle, so Collect sees the newly revealed items and the move lands on
                // one of them. Passing false stops it from scrolling again in a loop.
                if (_pending != Vector2Int.zero && --_pendingFrames <= 0)
                {
                    Vector2Int go = _pending; _pending = Vector2Int.zero; Move(go, false);
                }
                Vector2Int dir = Direction();
                if (dir != Vector2Int.zero) Move(dir, true);
                // This is an else-if chain, so at most one face or bumper action fires per frame.
                // A comes first.
                if (Down("JoyButtonA") && _focus != null) Click(_focus, PointerEventData.InputButton.Left);
                else if (Down("JoyButtonX") && _focus != null) Click(_focus, PointerEventData.InputButton.Right);
                else if (Down("JoyButtonY")) Search();
                else if (Down("JoyTabLeft") || Down("JoyLBumper")) Bumper?.Invoke(-1);
                else if (Down("JoyTabRight") || Down("JoyRBumper")) Bumper?.Invoke(1);
                else if (Close != null && OwnB()) Close();
                float stick = ZInput.GetJoyRightStickY();
                if (Mathf.Abs(stick) > 0.2f) ScrollBy(stick);
            }
            catch (Exception ex)
            {
                PerfectUIPlugin.Log.LogWarning("Gamepad in a window: " + ex.Message);
                // After a throw, the component turns itself off instead of logging the same error
                // every frame.
                enabled = false;
            }
        }

        private void LateUpdate()
        {
            if (_focus == null || Top != this || !ZInput.IsGamepadActive()) { if (_ring != null && _ring.gameObject.activeSelf) _ring.gameObject.SetActive(false); return; }
            // This runs in LateUpdate so the layout has settled first. Otherwise the ring trails
            // one frame behind during a scroll.
            Ring(); // after the layouts, or one frame lags on a scroll
        }

        // One step on a new direction, then repeats while it is held.
        private Vector2Int Direction()
        {
            Vector2Int now = Vector2Int.zero;
            if (Held("JoyDPadUp") || Held("JoyLStickUp")) now.y = 1;
            else if (Held("JoyDPadDown") || Held("JoyLStickDown")) now.y = -1;
            else if (Held("JoyDPadLeft") || Held("JoyLStickLeft")) now.x = -1;
            else if (Held("JoyDPadRight") || Held("JoyLStickRight")) now.x = 1;
            if (now == Vector2Int.zero) { _held = now; return now; }
            float t = Time.unscaledTime;
            // A new direction moves once at once, then waits RepeatDelay (0.35 s) before
            // repeating. After that it repeats every RepeatEvery (0.09 s), which is about 11 steps
            // a second. Time is unscaled, so a paused game still repeats.
            if (now != _held) { _held = now; _repeatAt = t + RepeatDelay; return now; }
            if (t < _repeatAt) return Vector2Int.zero;
            _repeatAt = t + RepeatEvery;
            return now;
        }

        // A field that is taking the keys, or nothing.
        private static bool Typing(out Selectable field)
        {
            field = null;
            GameObject current = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            if (current == null) return false;
            TMP_InputField t = current.GetComponent<TMP_InputField>();
            if (t != null && t.isFocused) { field = t; return true; }
            InputField i = current.GetComponent<InputField>();
            if (i != null && i.isFocused) { field = i; return true; }
            return false;
        }

        // Turning off move events stops keys and stick moving Valheim's buttons while the window is up.
        private static void TakeNavigation()
        {
            EventSystem current = EventSystem.current;
            if (current == null || _navTaken) return;
            // The first take saves the prior setting and later calls do nothing. This way
            // GiveNavigationBack restores what was there before any window opened, not the false
            // this class set.
            _navWas = current.sendNavigationEvents;
            current.sendNavigationEvents = false;
            _navTaken = true;
        }

        // Whatever navigation was before the first window came up.
        private static void GiveNavigationBack()
        {
            if (!_navTaken) return;
            _navTaken = false;
            if (EventSystem.current != null) EventSystem.current.sendNavigationEvents = _navWas;
        }

        private void Collect()
        {
            Found.Clear();
            Rect mine = WorldRect(_root);
            foreach (MonoBehaviour mb in _root.GetComponentsInChildren<MonoBehaviour>(false))
            {
                // The root itself is skipped. Found.Contains keeps a transform with several click
                // handlers from being counted twice.
                if (!(mb is IPointerClickHandler) || !mb.isActiveAndEnabled || mb.transform == _root) continue;
                RectTransform rt = mb.transform as RectTransform;
                if (rt == null || Found.Contains(rt)) continue;
                if (mb is WindowKit.Pick pick && !pick.Interactive) continue;
                if (mb is Selectable ui && !ui.IsInteractable()) continue;
                if (mb is Look.ClearButton) continue; // the ✕, only matters under a pointer
                Rect r = WorldRect(rt);
                if (r.width < 4f || r.height < 4f) continue;
                // Anything over 80% of the window's area is treated as a blocker, not a target.
                // For example, a 1000×600 window drops anything larger than 480000 square units.
                if (r.width * r.height > mine.width * mine.height * 0.8f) continue; // a full window click blocker over the whole thing
                if (!Visible(rt, r)) continue; // outside the window or scrolled out of view
                Found.Add(rt);
            }
        }

        // In the window and not scrolled out of sight.
        private bool Visible(RectTransform rt, Rect r)
        {
            if (!WorldRect(_root).Overlaps(r)) return false;
            RectMask2D mask = rt.GetComponentInParent<RectMask2D>();
            if (mask != null && mask.transform != rt && !WorldRect((RectTransform)mask.transform).Overlaps(r)) return false;
            return true;
        }

        // Still there and still pressable, a tab switching or a page changing inside it between finds is the reason.
        private bool Usable(RectTransform rt)
        {
            if (rt == null || !rt.gameObject.activeInHierarchy || !rt.IsChildOf(_root)) return false;
            foreach (MonoBehaviour mb in rt.GetComponents<MonoBehaviour>())
            {
                if (mb is WindowKit.Pick pick && !pick.Interactive) return false;
                if (mb is Selectable ui && !ui.IsInteractable()) return false;
            }
            return true;
        }

        private RectTransform First()
        {
            Collect();
            RectTransform best = null;
            float bestScore = float.MaxValue;
            foreach (RectTransform rt in Found)
            {
                Rect r = WorldRect(rt);
                // The top edge weighs 4 times as much as x. An item 10 units higher beats one up
                // to 40 units further left.
                float score = -r.yMax * 4f + r.xMin; // top edge first, then the left-most
                if (score < bestScore) { bestScore = score; best = rt; }
            }
            return best;
        }

        private void Move(Vector2Int dir, bool scrollIfNone)
        {
            if (_focus == null) { SetFocus(First()); return; }
            Collect();
            Rect from = WorldRect(_focus);
            Vector2 centre = from.center;
            Vector2 push = dir;
            RectTransform best = null;
            float bestScore = float.MaxValue;
            foreach (RectTransform rt in Found)
            {
                if (rt == _focus) continue;
                Rect r = WorldRect(rt);
                // Only items whose centre lies past the current item's far edge, with 2 units of
                // slack, count as being in that direction.
                bool ahead = dir.x > 0 ? r.center.x > from.xMax - 2f : dir.x < 0 ? r.center.x < from.xMin + 2f
                          : dir.y > 0 ? r.center.y > from.yMax - 2f : r.center.y < from.yMin + 2f;
                if (!ahead) continue;
                Vector2 off = r.center - centre;
                float along = Vector2.Dot(off, push);
                float aside = Mathf.Abs(dir.x != 0 ? off.y : off.x);
                bool level = dir.x != 0 ? r.yMax > from.yMin && r.yMin < from.yMax : r.xMax > from.xMin && r.xMin < from.xMax;
                // Items not in the same row or column are allowed only within about 40 degrees of
                // the push. The test is aside ≤ 1.2 × along.
                if (!level && aside > along * 1.2f) continue; // diagonal past the width of the thing
                // Sideways offset costs 0.5 per unit for an item in line and 2.5 per unit
                // otherwise. An item 100 along and 20 aside scores 110 in line and 150 out of
                // line.
                float score = along + aside * (level ? 0.5f : 2.5f);
                if (score < bestScore) { bestScore = score; best = rt; }
            }
            if (best != null) { SetFocus(best); return; }
            // Only a fresh vertical push scrolls when there is no target. The pending re-move
            // passes false, which prevents endless scrolling.
            if (!scrollIfNone || dir.y == 0) return;
            ScrollRect scroll = Scroller(_focus);
            if (scroll != null && scroll.vertical)
            {
                float before = scroll.verticalNormalizedPosition;
                scroll.verticalNormalizedPosition = Mathf.Clamp01(before + dir.y * Step);
                // If the clamp left the position unchanged, the end is reached and no retry is
                // queued.
                if (!Mathf.Approximately(before, scroll.verticalNormalizedPosition)) { _pending = dir; _pendingFrames = 2; }
            }
        }

        /// <summary>Puts the marker on a thing, for the controls that aren't inside every window.</summary>
        internal void Focus(RectTransform rt) { Unfocus(); SetFocus(rt); }

        private void SetFocus(RectTransform rt)
        {
            // Focusing the same thing again is skipped, so it does not get an exit followed by a
            // new enter every frame.
            if (rt == _focus) return;
            Unfocus();
            _focus = rt;
            if (rt == null) return;
            PointerEventData e = new PointerEventData(EventSystem.current);
            ExecuteEvents.Execute<IPointerEnterHandler>(rt.gameObject, e, ExecuteEvents.pointerEnterHandler);
            EnsureVisible(rt);
        }

        private void Unfocus()
        {
            if (_focus != null && EventSystem.current != null)
                ExecuteEvents.Execute<IPointerExitHandler>(_focus.gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerExitHandler);
            _focus = null;
        }

        private void Click(RectTransform rt, PointerEventData.InputButton button)
        {
            TMP_InputField field = rt.GetComponent<TMP_InputField>();
            // A left click on a text field starts typing in it instead of sending a click.
            if (field != null && button == PointerEventData.InputButton.Left) { field.Select(); field.ActivateInputField(); return; }
            PointerEventData e = new PointerEventData(EventSystem.current) { button = button, clickCount = 1 };
            ExecuteEvents.Execute<IPointerClickHandler>(rt.gameObject, e, ExecuteEvents.pointerClickHandler);
        }

        // The first text box in the window that isn't for whole numbers.
        private Selectable SearchField()
        {
            foreach (Selectable s in _root.GetComponentsInChildren<Selectable>(false))
            {
                if (!s.isActiveAndEnabled || !s.interactable) continue;
                if (s is TMP_InputField t && t.characterValidation != TMP_InputField.CharacterValidation.Integer) return s;
                if (s is InputField i && i.characterValidation != InputField.CharacterValidation.Integer) return s;
            }
            return null;
        }

        private void Search()
        {
            Selectable field = SearchField();
            if (field == null) return;
            SetFocus((RectTransform)field.transform);
            field.Select();
            if (field is TMP_InputField t) t.ActivateInputField();
            else if (field is InputField i) i.ActivateInputField();
        }

        // The scroll view the thing sits in.
        private static ScrollRect Scroller(Transform t) { return t != null ? t.GetComponentInParent<ScrollRect>() : null; }

        private static void EnsureVisible(RectTransform rt)
        {
            ScrollRect scroll = Scroller(rt);
            if (scroll == null || scroll.content == null || !scroll.vertical) return;
            RectTransform viewport = scroll.viewport != null ? scroll.viewport : (RectTransform)scroll.transform;
            // The canvas is rebuilt first so the corners reflect this frame's layout.
            Canvas.ForceUpdateCanvases();
            rt.GetWorldCorners(Corners);
            // Corner 1 is top-left and corner 0 is bottom-left, so itemTop and itemBottom are the
            // item's edges in viewport space. A 6-unit margin is kept from each edge.
            Vector3 itemTop = viewport.InverseTransformPoint(Corners[1]);
            Vector3 itemBottom = viewport.InverseTransformPoint(Corners[0]);
            Rect area = viewport.rect;
            float shift = 0f;
            if (itemTop.y > area.yMax - 6f) shift = itemTop.y - (area.yMax - 6f); // sticking up, show it
            else if (itemBottom.y < area.yMin + 6f) shift = itemBottom.y - (area.yMin + 6f); // sticking down, show it
            if (Mathf.Abs(shift) < 0.5f) return;
            Vector3 dir = viewport.TransformVector(new Vector3(0f, shift, 0f)); // viewport px into content px (different scales in the windows)
            float move = scroll.content.InverseTransformVector(dir).y;
            scroll.velocity = Vector2.zero; // no momentum fight with a pad
            scroll.content.anchoredPosition -= new Vector2(0f, move);
            // The position is clamped to the range from 0 to content height minus viewport height.
            // Content shorter than the viewport pins it at 0.
            float max = Mathf.Max(0f, scroll.content.rect.height - area.height);
            scroll.content.anchoredPosition = new Vector2(scroll.content.anchoredPosition.x,
                Mathf.Clamp(scroll.content.anchoredPosition.y, 0f, max));
        }

        private void ScrollBy(float stick)
        {
            ScrollRect scroll = Scroller(_focus);
            // With nothing focused in a scroll view, the stick drives the largest vertical scroll
            // view in the window.
            if (scroll == null)
            {
                float largest = 0f;
                foreach (ScrollRect s in _root.GetComponentsInChildren<ScrollRect>(false))
                {
                    Rect r = WorldRect((RectTransform)s.transform);
                    if (s.vertical && r.width * r.height > largest) { largest = r.width * r.height; scroll = s; }
                }
            }
            if (scroll == null || scroll.content == null) return;
            float overflow = scroll.content.rect.height - ((RectTransform)(scroll.viewport != null ? scroll.viewport : scroll.transform)).rect.height;
            if (overflow <= 0f) return;
            scroll.velocity = Vector2.zero;
            // The speed is divided by the overflow so the stick moves about 1400 units a second
            // whatever the content height. With 700 units of overflow, full tilt covers the whole
            // range in half a second.
            scroll.verticalNormalizedPosition = Mathf.Clamp01(scroll.verticalNormalizedPosition + stick * ScrollSpeed * Time.unscaledDeltaTime / overflow);
        }

        /// <summary>The box around the thing the gamepad is on. A child of the window, drawn over everything else in it.</summary>
        private void Ring()
        {
            if (_ring == null)
            {
                _ring = Ui.Rect("JALVATOR_PerfectUI_PadFocus", _root);
                Image img = Ui.Image(_ring, Sprites.RoundedOutline, Palette.Accent, false);
                img.type = Image.Type.Sliced;
                img.pixelsPerUnitMultiplier = 2f;
            }
            if (!_ring.gameObject.activeSelf) _ring.gameObject.SetActive(true);
            _ring.SetAsLastSibling();
            _focus.GetWorldCorners(Corners);
            Vector3 a = _root.InverseTransformPoint(Corners[0]), b = _root.InverseTransformPoint(Corners[2]);
            _ring.anchorMin = _ring.anchorMax = new Vector2(0.5f, 0.5f);
            _ring.pivot = new Vector2(0.5f, 0.5f);
            // The ring is placed relative to the root's rect centre with a centre anchor, so it
            // follows the focused item whatever the root's pivot is.
            _ring.anchoredPosition = (Vector2)(a + b) / 2f - _root.rect.center;
            _ring.sizeDelta = new Vector2(Mathf.Abs(b.x - a.x) + 6f, Mathf.Abs(b.y - a.y) + 6f);
        }

        // The line of button hints on the window's edge.
        private void Hints()
        {
            bool searchable = SearchField() != null;
            // The key captures everything that changes the hint text, so the label is only rebuilt
            // when one of those changes.
            string key = SecondaryLabel + "|" + BumperLabel + "|" + searchable + "|" + (Close != null);
            if (_hints == null)
            {
                bool below = _root.rect.width < 700f; // a narrow window gets the line hanging under it instead of in the top corner
                _hints = Ui.Label("JALVATOR_PerfectUI_PadHints", _root, "", Fonts.BodyMedium, 15f, Palette.Dim, below ? TextAlignmentOptions.Top : TextAlignmentOptions.TopRight, 0f);
                if (below) Ui.Place(_hints.rectTransform, new Vector2(0.5f, 0f), new Vector2(0f, -8f), new Vector2(760f, 24f));
                else Ui.Place(_hints.rectTransform, new Vector2(1f, 1f), new Vector2(-28f, -16f), new Vector2(760f, 24f));
                if (below) _hints.rectTransform.pivot = new Vector2(0.5f, 1f);
                _hints.textWrappingMode = TextWrappingModes.NoWrap;
                _hints.overflowMode = TextOverflowModes.Overflow;
                _hints.raycastTarget = false;
                _hints.richText = true;
                WindowKit.Shadowed(_hints);
            }
            if (!_hints.gameObject.activeSelf) _hints.gameObject.SetActive(true);
            if (key == _hintKey) return;
            _hintKey = key;
            List<string> parts = new List<string>();
            parts.Add(Gamepad.Glyph("JoyButtonA") + " " + Translations.Get(Translations.Key.PadSelect));
            if (SecondaryLabel != null) parts.Add(Gamepad.Glyph("JoyButtonX") + " " + SecondaryLabel);
            if (searchable) parts.Add(Gamepad.Glyph("JoyButtonY") + " " + Translations.Get(Translations.Key.PadSearch));
            if (BumperLabel != null) parts.Add(Gamepad.Glyph("JoyTabLeft") + Gamepad.Glyph("JoyTabRight") + " " + BumperLabel);
            if (Close != null) parts.Add(Gamepad.Glyph("JoyButtonB") + " " + Translations.Get(Translations.Key.PadClose));
            _hints.text = string.Join("    ", parts);
        }

        private static Rect WorldRect(RectTransform rt)
        {
            rt.GetWorldCorners(Corners);
            return Rect.MinMaxRect(Corners[0].x, Corners[0].y, Corners[2].x, Corners[2].y);
        }

        // Reads that get past Keep's blocking.
        private static bool Down(string name) { _ownRead = true; try { return ZInput.GetButtonDown(name); } finally { _ownRead = false; } }
        private static bool Held(string name) { _ownRead = true; try { return ZInput.GetButton(name); } finally { _ownRead = false; } }
        private static bool OwnB() { return Down("JoyButtonB"); }

        /// <summary>Valheim's own gamepad handling in its dialogs, skipped while a window has the gamepad.</summary>
        [HarmonyPatch]
        private static class Quiet
        {
            /// <summary>
            /// Returning false skips Valheim's method, so its dialog does not also act on the pad
            /// input while a window is busy.
            /// </summary>
            [HarmonyPrefix, HarmonyPatch(typeof(TextsDialog), "UpdateGamepadInput")]
            private static bool Texts() { return !PadNav.Busy; }

            [HarmonyPrefix, HarmonyPatch(typeof(InventoryGui), "UpdateGamepad")]
            private static bool Inventory() { return !PadNav.Busy; }

            [HarmonyPrefix, HarmonyPatch(typeof(InventoryGrid), "UpdateGamepad")]
            private static bool Grid() { return !PadNav.Busy; }

            [HarmonyPrefix, HarmonyPatch(typeof(BuildUi), "NavigationUpdate")]
            private static bool Build() { return !PadNav.Busy; }
        }

        /// <summary>Keeps the Joy buttons a window uses away from everyone else while one of my windows has the gamepad.</summary>
        [HarmonyPatch]
        private static class Keep
        {
            [HarmonyPostfix]
            [HarmonyPriority(Priority.Last)]
            [HarmonyAfter("com.jotunn.jotunn")]
            [HarmonyPatch(typeof(ZInput), "GetButtonDown")]
            private static void Down(string name, ref bool __result)
            {
                // Runs after every other postfix on this method, so no later patch can turn a
                // blocked press back on. The ownership check lets PadNav's own reads through while
                // Valheim and other mods see the button as released.
                if (__result && !PadNav._ownRead && Taken(name)) __result = false;
            }

            [HarmonyPostfix]
            [HarmonyPriority(Priority.Last)]
            [HarmonyAfter("com.jotunn.jotunn")]
            [HarmonyPatch(typeof(ZInput), "GetButton")]
            private static void Held(string name, ref bool __result)
            {
                if (__result && !PadNav._ownRead && Taken(name)) __result = false;
            }

            // Only the Joy channels a window uses; B only when the window closes with it or a field is being typed in.
            private static bool Taken(string name)
            {
                // Cheap checks come first because every button read in the game passes through
                // here. Names that are not Joy channels, or reads while no window has the gamepad,
                // are never touched.
                if (name == null || name.Length < 4 || name[0] != 'J' || !name.StartsWith("Joy", StringComparison.Ordinal) || !PadNav.Busy) return false;
                switch (name)
                {
                    case "JoyButtonA": case "JoyButtonX": case "JoyButtonY":
                    case "JoyTabLeft": case "JoyLBumper": case "JoyRBumper": case "JoyTabRight": return true;
                    // B is held back only when this window uses it, to close or to end typing. A
                    // window without Close leaves B to Valheim's dialogs underneath it.
                    case "JoyButtonB": return PadNav.Top.Close != null || PadNav.Typing(out Selectable _); // with nothing to close, Valheim's dialogs still want it
                    // Only the directional stick channels are blocked, the ones with a suffix
                    // after the stick name. The bare stick names fall through and stay readable by
                    // others.
                    default: return name.StartsWith("JoyDPad", StringComparison.Ordinal) || (name.StartsWith("JoyLStick", StringComparison.Ordinal) && name.Length > "JoyLStick".Length) || (name.StartsWith("JoyRStick", StringComparison.Ordinal) && name.Length > "JoyRStick".Length);
                }
            }
        }
    }
}
