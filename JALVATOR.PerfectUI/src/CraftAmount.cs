/*
 * Adds a numeric amount field with plus and minus buttons next to the craft button by patching
 * InventoryGui.UpdateRecipe. The prefix builds the widget or hides it, narrows the craft button to
 * make room, and, while the amount exceeds one, writes it into the GUI's multi-craft amount and
 * sets its touch multi-crafting flag. When the amount falls back or the widget hides, Release
 * restores the amount captured at the first build. The postfix strips a trailing " x N" suffix
 * from the craft button label while the widget is visible. All state is static and tied to one
 * InventoryGui; a different instance triggers a rebuild.
 */
using System;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace JALVATOR.PerfectUI
{
	[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipe))]
	internal static class CraftAmount
	{
		private const string RootName = "JALVATOR_PerfectUI_Amount";
		/// <summary>
		/// Upper bound for the amount; it matches the three-character limit set on the field.
		/// </summary>
		private const int Limit = 999;

		private const float ButtonWidth = 30f;
		private const float Gap = 6f;
		private const float Spacing = 6f;

		/// <summary>
		/// Build replaces this with the craft button's rounded height, so the field comes out
		/// square.
		/// </summary>
		private static float _fieldWidth = 60f;

		/// <summary>
		/// True while this code has taken over the GUI's multi-craft values; Apply calls Release
		/// only in that case.
		/// </summary>
		private static bool _driving;

		private static int _amount = 1;
		/// <summary>
		/// The GUI's own multi-craft amount, captured once at the first Build (-1 until then).
		/// Release restores it, and it also supplies the temporary amount used while AltPlace is
		/// held.
		/// </summary>
		private static int _vanillaAmount = -1;

		private static InventoryGui _gui;
		private static RectTransform _root;
		private static TMP_InputField _field;
		private static TMP_Text _lessHint;
		private static TMP_Text _moreHint;
		private static RectTransform _craftButton;
		private static Vector2 _craftOffsetMax;
		private static bool _narrowed;
		/// <summary>
		/// With the default field width: 60 + 6 + 30 = 96 units.
		/// </summary>
		private static float Width => _fieldWidth + Gap + ButtonWidth;

		internal static bool Focused => _field != null && _field.isFocused && _root != null && _root.gameObject.activeInHierarchy;

		private static void Prefix(InventoryGui __instance, Player player)
		{
			if (!ModConfig.CraftAmountField.Value)
			{
				if (_root != null) Remove();
				return;
			}

			try
			{
				Apply(__instance, player);
			}
			catch (Exception e)
			{
				PerfectUIPlugin.Log.LogError("Craft amount failed: " + e);
				// A failure tears the widget down, which also releases the multi-craft override.
				// The next call rebuilds it if the setting is still on, because _root is null
				// again.
				Remove();
			}
		}

		private static void Postfix(InventoryGui __instance)
		{
			if (_root == null || !_root.gameObject.activeInHierarchy || __instance.m_craftButton == null) return;

			TMP_Text text = __instance.m_craftButton.GetComponentInChildren<TMP_Text>();
			if (text == null) return;

			string s = text.text;
			// Requiring i > 0 keeps some text before the suffix; for example, "Craft x 5" becomes
			// "Craft".
			int i = s != null ? s.LastIndexOf(" x ", StringComparison.Ordinal) : -1;
			if (i > 0) text.text = s.Substring(0, i);
		}

		private static void Apply(InventoryGui gui, Player player)
		{
			bool enabled = player != null && player.GetCurrentCraftingStation() != null;
			bool show = enabled && gui.InCraftTab() && gui.m_selectedRecipe.Recipe != null;

			// Rebuilds when the widget is missing or the GUI instance has changed.
			if (show && (_root == null || _gui != gui)) Build(gui);

			if (_root != null)
			{
				// The widget is hidden while m_craftTimer is zero or above.
				_root.gameObject.SetActive(show && gui.m_craftTimer < 0f);
				Gamepad.Show(_lessHint, show && Gamepad.Active, "JoyDPadLeft");
				Gamepad.Show(_moreHint, show && Gamepad.Active, "JoyDPadRight");
				Narrow(show);
			}

			// Holding AltPlace while not typing uses the captured GUI amount when it exceeds one.
			// For example, with _amount 10 and a captured 5, holding the button yields 5, and the
			// field shows 5.
			bool temporaryOne = !Focused && ZInput.GetButton("AltPlace") && _vanillaAmount > 1;
			int target = temporaryOne ? _vanillaAmount : _amount;

			// A focused field is not rewritten, so typing is not overwritten. SetTextWithoutNotify
			// avoids firing onValueChanged.
			if (show && _field != null && !_field.isFocused)
			{
				string text = target.ToString();
				if (_field.text != text) _field.SetTextWithoutNotify(text);
			}

			// An amount of 1 leaves the game's own behaviour in place, releasing the override only
			// if it was previously taken.
			if (show && target > 1)
			{
				gui.m_multiCraftAmount = target;
				gui.m_touchMultiCrafting = true;
				_driving = true;
			}
			else if (_driving)
			{
				Release(gui);
			}
		}

		private static void Release(InventoryGui gui)
		{
			if (gui != null)
			{
				// Restores the captured amount only if it is positive; otherwise the current value
				// stays.
				gui.m_multiCraftAmount = _vanillaAmount > 0 ? _vanillaAmount : gui.m_multiCraftAmount;
				gui.m_touchMultiCrafting = false;
			}
			_driving = false;
		}

		internal static void Reset()
		{
			Set(1);
			// Dropping focus lets the next Apply write the reset value into the field.
			if (_field != null && _field.isFocused) _field.DeactivateInputField();
		}

		internal static void Remove()
		{
			// Release runs before _gui is cleared, since it needs the GUI.
			if (_driving) Release(_gui);
			// Restores the craft button width while _craftButton is still set.
			Narrow(false);
			if (_root != null) UnityEngine.Object.Destroy(_root.gameObject);
			_root = null;
			_field = null;
			_craftButton = null;
			_gui = null;
			// _vanillaAmount is kept, so it is captured only once.
			_amount = 1;
		}

		private static void Narrow(bool narrow)
		{
			// The _narrowed guard stops the edge from being shifted twice.
			if (_craftButton == null || narrow == _narrowed) return;
			// Pulls the right edge in by the widget width plus a gap: with the defaults, 96 + 6 =
			// 102 units.
			_craftButton.offsetMax = narrow ? _craftOffsetMax - new Vector2(Width + Gap, 0f) : _craftOffsetMax;
			_narrowed = narrow;
		}

		private static void Set(int amount)
		{
			// For example, 0 becomes 1 and 1200 becomes 999.
			_amount = Mathf.Clamp(amount, 1, Limit);
			if (_field != null) _field.SetTextWithoutNotify(_amount.ToString());
		}

		private static void Max()
		{
			int n = Craftable.Count(Player.m_localPlayer, _gui != null ? _gui.m_selectedRecipe.Recipe : null);
			// With nothing craftable, the amount falls back to 1.
			Set(n > 0 ? n : 1);
		}

		internal static int MaxNow()
		{
			return Craftable.Count(Player.m_localPlayer, _gui != null ? _gui.m_selectedRecipe.Recipe : null);
		}

		internal static void Step(int sign)
		{
			Set(_amount + sign);
			// Clears the UI selection so the clicked button does not keep it.
			if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
		}

		private static void Build(InventoryGui gui)
		{
			// Remove clears any earlier widget and override, restores the button width and resets
			// the amount to 1.
			Remove();
			// Returning here leaves _root null, so the next Apply tries again.
			if (gui.m_craftButton == null || gui.m_craftButton.transform.parent == null) return;

			_gui = gui;
			if (_vanillaAmount < 0) _vanillaAmount = gui.m_multiCraftAmount;

			_craftButton = (RectTransform) gui.m_craftButton.transform;
			_craftOffsetMax = _craftButton.offsetMax;
			// The field width equals the button height, making it square.
			if (_craftButton.rect.height > 1f) _fieldWidth = Mathf.Round(_craftButton.rect.height);
			_narrowed = false;

			Transform parent = _craftButton.parent;
			Transform stale = parent.Find(RootName);
			// The leftover is removed at once rather than at the end of the frame, so it never
			// exists alongside the new root.
			if (stale != null) UnityEngine.Object.DestroyImmediate(stale.gameObject);

			GameObject rootObject = new GameObject(RootName, typeof(RectTransform));
			rootObject.layer = parent.gameObject.layer;
			_root = (RectTransform) rootObject.transform;
			_root.SetParent(parent, false);

			// The root hangs off the craft button's right anchor, spans its height and ends where
			// the button originally ended; Narrow then moves the button's edge to the left of it.
			_root.anchorMin = new Vector2(_craftButton.anchorMax.x, _craftButton.anchorMin.y);
			_root.anchorMax = new Vector2(_craftButton.anchorMax.x, _craftButton.anchorMax.y);
			_root.pivot = new Vector2(1f, 0.5f);
			_root.offsetMin = new Vector2(_craftOffsetMax.x - Width, _craftButton.offsetMin.y);
			_root.offsetMax = new Vector2(_craftOffsetMax.x, _craftOffsetMax.y);

			Image style = gui.m_craftButton.GetComponent<Image>();
			TMP_Text label = gui.m_craftButton.GetComponentInChildren<TMP_Text>(true);

			// A right click on plus sets the maximum craftable amount; a right click on minus sets
			// 1.
			Small("Plus", true, "+", style, label, () => Step(1), Max);
			Small("Minus", false, "-", style, label, () => Step(-1), () => Set(1));

			_field = BuildField.Copy(_root, "Field");
			if (_field != null)
			{
				RectTransform rect = (RectTransform) _field.transform;
				rect.anchorMin = new Vector2(0f, 0f);
				rect.anchorMax = new Vector2(0f, 1f);
				rect.pivot = new Vector2(0f, 0.5f);
				rect.offsetMin = new Vector2(0f, 0f);
				rect.offsetMax = new Vector2(_fieldWidth, 0f);
				rect.localScale = Vector3.one;

				_field.contentType = TMP_InputField.ContentType.IntegerNumber;
				_field.characterLimit = 3;
				_field.pointSize = 24f;
				if (_field.textComponent != null)
				{
					_field.textComponent.alignment = TextAlignmentOptions.Center;
				}
				if (_field.placeholder is TMP_Text placeholder)
				{
					placeholder.text = "1";
					placeholder.alignment = TextAlignmentOptions.Center;
				}

				_field.onValueChanged.AddListener((string text) =>
				{
					int value;
					// Typing updates _amount live, clamped; unparseable text, such as an empty
					// field, keeps the previous value.
					if (int.TryParse(text, out value)) _amount = Mathf.Clamp(value, 1, Limit);
				});
				// When editing ends, the field is rewritten with the clamped amount, so "0"
				// becomes "1".
				_field.onEndEdit.AddListener((string text) => Set(_amount));

				_lessHint = Gamepad.Hint(_field.transform, "JoyDPadLeft", "JALVATOR_PerfectUI_PadLess", label);
				_moreHint = Gamepad.Hint(_field.transform, "JoyDPadRight", "JALVATOR_PerfectUI_PadMore", label);
				foreach (TMP_Text hint in new[] { _lessHint, _moreHint })
				{
					bool less = hint == _lessHint;
					// The less hint sits in the field's bottom-left corner and the more hint in
					// its bottom-right, each inset by 3 units.
					hint.rectTransform.pivot = hint.rectTransform.anchorMin = hint.rectTransform.anchorMax = new Vector2(less ? 0f : 1f, 0f);
					hint.rectTransform.anchoredPosition = new Vector2(less ? 3f : -3f, 3f);
					hint.rectTransform.sizeDelta = new Vector2(18f, 18f);
					hint.fontSize = 14f;
				}

				Set(_amount);
			}
		}

		private static void Small(string name, bool top, string text, Image style, TMP_Text label, Action click, Action rightClick)
		{
			GameObject holder = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
			holder.layer = _root.gameObject.layer;

			RectTransform rect = (RectTransform) holder.transform;
			rect.SetParent(_root, false);
			// Plus fills the upper half of the right-hand column and minus the lower half, each
			// giving up Spacing/2 = 3 units at the middle.
			rect.anchorMin = new Vector2(1f, top ? 0.5f : 0f);
			rect.anchorMax = new Vector2(1f, top ? 1f : 0.5f);
			rect.pivot = new Vector2(1f, 0.5f);
			rect.offsetMin = new Vector2(-ButtonWidth, top ? Spacing / 2f : 0f);
			rect.offsetMax = new Vector2(0f, top ? 0f : -(Spacing / 2f));

			Image image = holder.GetComponent<Image>();
			Button button = holder.GetComponent<Button>();
			if (style != null)
			{
				image.sprite = style.sprite;
				image.type = style.type;
				image.material = style.material;
				image.pixelsPerUnitMultiplier = style.pixelsPerUnitMultiplier;
				Button original = style.GetComponent<Button>();
				if (original != null)
				{
					button.transition = original.transition;
					button.spriteState = original.spriteState;
					button.colors = original.colors;
				}
			}
			button.targetGraphic = image;
			// With navigation off, directional input skips these buttons.
			button.navigation = new Navigation { mode = Navigation.Mode.None };
			button.onClick.AddListener(() => click());

			AmountButton tip = holder.AddComponent<AmountButton>();
			tip.RightClick = rightClick;
			// Plus gets the "more" tooltip and minus the "fewer" one.
			tip.More = top;

			GameObject textObject = new GameObject("Text", typeof(RectTransform));
			textObject.layer = holder.layer;
			RectTransform textRect = (RectTransform) textObject.transform;
			textRect.SetParent(rect, false);
			textRect.anchorMin = Vector2.zero;
			textRect.anchorMax = Vector2.one;
			textRect.offsetMin = Vector2.zero;
			textRect.offsetMax = new Vector2(0f, 2f);

			TextMeshProUGUI caption = textObject.AddComponent<TextMeshProUGUI>();
			if (label != null)
			{
				caption.font = label.font;
				caption.fontSharedMaterial = label.fontSharedMaterial;
				caption.color = label.color;
			}
			caption.fontSize = 22f;
			caption.fontStyle = FontStyles.Bold;
			caption.alignment = TextAlignmentOptions.Center;
			// Lets clicks pass through the caption to the button.
			caption.raycastTarget = false;
			caption.text = text;
		}

	}

}
