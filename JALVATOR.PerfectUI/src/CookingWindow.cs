using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using JALVATOR.PerfectUI.Look;

namespace JALVATOR.PerfectUI;

// ============================================================================
//  Cooking and furnace windows.
//
//  Holding Use over a station opens a window with its slots: icon, a progress
//  bar, the fuel and a note when there is no fire. A click takes an item out
//  or puts one back. The window closes with the inventory panel.
// ============================================================================
[HarmonyPatch]
internal static class CookingWindow
{
	private const string RootName = "JALVATOR_PerfectUI_Cooking";

	private const float Cell = 64f;

	private const float Gap = 6f;

	private const float Pad = 18f;

	private const float Top = 54f;

	private const float BarH = 5f;

	private const float CloseDistance = 8f;

	// Progress bar colours.
	private static readonly Color Cooking = new Color(0.91f, 0.65f, 0.24f, 1f);

	private static readonly Color Done = new Color(0.45f, 0.78f, 0.38f, 1f);

	private static readonly Color Burnt = new Color(0.78f, 0.26f, 0.2f, 1f);

	private static CookingStation _station;

	private static RectTransform _root;

	private static RectTransform _cells;

	private static TMP_Text _title;

	private static TMP_Text _note;

	private static UnityEngine.UI.Image _fuelIcon;

	private static TMP_Text _fuelText;

	private static float _nextRead;

	// Holding Use over a station opens the window once the hold is long
	// enough; a tap still uses the station.
	private static Interactable _pending;

	private static CookingStation _pendingStation;

	private static Humanoid _pendingUser;

	private static float _pendingAt;

	private static bool _bypass;

	private static bool _failed;

	// Ctrl + click several raws in a row: the shared row is not updated between
	// two inserts, so count what we have already put in rather than trust it.
	private static CookingStation _sentTo;

	private static float _sentAt;

	private static int _sentFilled;

	private static float _fireToldAt = -10f;

	// "Do not burn" sits on the line under the cells.
	private static UnityEngine.UI.Toggle _noBurn;

	private static TMP_Text _noBurnLabel;

	private static bool _settingNoBurn;

	// True when the copy of the settings window's check box could not be
	// built. Retried each time the window is laid out, since the settings
	// window's pieces only exist once a world has been opened, and the
	// stand-in is dropped the moment one appears.
	private static bool _noBurnFallback;

	private static bool _noBurnWarned;

	private static readonly Dictionary<string, Sprite> Sprites = new Dictionary<string, Sprite>();

	// ZDO key for the per-station "do not burn" setting.
	private static readonly int NoBurnKey = "jalvator.perfectui.cooking.noburn".GetStableHashCode();

	// A one-slot inventory holding what the window has lifted out of the station.
	internal static readonly Inventory Hand = new Inventory("JALVATOR_PerfectUI_CookingHand", null, 1, 1);

	// The container's sunken background, kept from the copy.
	private static RectTransform _sunken;

	// Whether the no-fire note is shown.
	private static bool _noteShown;

	// Holding MouseTweaks' sweep key and crossing the cells takes the item
	// under the pointer.
	private static bool _sweeping;

	private static Vector2 _lastMouse;

	// One cell per station slot: the game's slot element with a progress bar
	// under the icon.
	private sealed class CellView
	{
		internal readonly RectTransform Root;

		private readonly UnityEngine.UI.Image _icon;

		private readonly RectTransform _fill;

		private readonly UnityEngine.UI.Image _fillImage;

		private readonly GameObject _bar;

		private readonly UITooltip _tip;

		private string _tipFor;

		internal CellView(InventoryGui gui, RectTransform parent, int index)
		{
			// The game's slot element, cloned. Its drag and input parts are
			// taken off and the click is this component's own.
			GameObject element = gui.m_playerGrid != null ? gui.m_playerGrid.m_elementPrefab : null;
			if (element != null)
			{
				GameObject g = UnityEngine.Object.Instantiate<GameObject>(element, parent, false);
				g.name = "Slot" + index;

				// The game's inventory handlers are removed so that a click here does not act on
				// the player's grid.
				Type[] mouse = new Type[]
				{
					typeof(UIDragHandler),
					typeof(UIInputHandler),
					typeof(InventoryElement)
				};
				for (int m = 0; m < mouse.Length; m++)
				{
					Component c = g.GetComponent(mouse[m]);
					if (c != null)
					{
						UnityEngine.Object.DestroyImmediate(c);
					}
				}

				UnityEngine.UI.Button b = g.GetComponent<UnityEngine.UI.Button>();
				if (b != null)
				{
					// A fresh event drops the prefab's listeners. Clicks arrive only through the
					// Click component.
					b.onClick = new UnityEngine.UI.Button.ButtonClickedEvent();
					b.navigation = new Navigation { mode = Navigation.Mode.None };
					b.interactable = true;
				}

				_tip = g.GetComponent<UITooltip>();

				string[] extras = new string[]
				{
					"equiped", "queued", "durability", "binding", "quality", "selected", "noteleport", "foodicon", "dropFocus",
					"amount"
				};
				for (int e = 0; e < extras.Length; e++)
				{
					Transform t = g.transform.Find(extras[e]);
					if (t != null)
					{
						t.gameObject.SetActive(false);
					}
				}

				Root = (RectTransform)g.transform;
				// The copied element is expected to have an "icon" child.
				_icon = g.transform.Find("icon").GetComponent<UnityEngine.UI.Image>();
			}
			else
			{
				// Drawn by hand when the game's element is missing.
				Root = Ui.Rect("Slot" + index, parent);
				Widgets.RoundedImage(Root, Palette.Surface.WithAlpha(0.8f), 6f, true);
				_icon = Ui.Image(Ui.Stretch(Ui.Rect("icon", Root), 6f, 6f, 6f, 10f), null, Color.white, false);
				_icon.preserveAspect = true;
			}

			Root.localScale = Vector3.one;

			// The element's own background takes the pointer.
			UnityEngine.UI.Image background = Root.GetComponent<UnityEngine.UI.Image>();
			if (background != null)
			{
				background.raycastTarget = true;
			}
			Click click = Root.gameObject.AddComponent<Click>();
			click.Index = index;

			// A bar showing how close the raw is to done, along the cell's
			// bottom edge under the icon.
			RectTransform barBack = Ui.Rect("Bar", Root);
			barBack.anchorMin = new Vector2(0f, 0f);
			barBack.anchorMax = new Vector2(1f, 0f);
			barBack.pivot = new Vector2(0.5f, 1f);
			// With its top pivot 3 px below the cell's bottom, the bar runs from 3 to 8 px under
			// the cell.
			barBack.anchoredPosition = new Vector2(0f, -3f);
			barBack.sizeDelta = new Vector2(0f, BarH);
			Widgets.RoundedImage(barBack, new Color(0f, 0f, 0f, 0.6f), 2f, false);
			_bar = barBack.gameObject;

			_fill = Ui.Rect("Fill", barBack);
			_fill.anchorMin = Vector2.zero;
			// Offsets are zero, so the fill's width is just anchorMax.x. Example: a progress of
			// 0.25 fills a quarter of the bar.
			_fill.anchorMax = new Vector2(0f, 1f);
			_fill.offsetMin = _fill.offsetMax = Vector2.zero;
			_fillImage = Widgets.RoundedImage(_fill, Cooking, 2f, false);
		}

		internal void Show(CookingStation station, string item, float cooked, CookingStation.Status status)
		{
			// The progress bar is shown only when the slot holds an item.
			bool filled = !string.IsNullOrEmpty(item);
			GameObject prefab = filled && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
			ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;

			_icon.gameObject.SetActive(drop != null);
			if (drop != null)
			{
				_icon.sprite = drop.m_itemData.GetIcon();
			}

			// The tooltip is only rebuilt when the item changes.
			if (_tip != null && _tipFor != item)
			{
				_tipFor = item;
				if (drop != null)
				{
					_tip.Set(drop.m_itemData.m_shared.m_name, drop.m_itemData.GetTooltip(), null, default(Vector2));
				}
				else
				{
					_tip.Set("", "", null, default(Vector2));
				}
			}

			_bar.SetActive(filled);
			if (!filled)
			{
				return;
			}

			float progress;
			Color colour;
			if (status == CookingStation.Status.Burnt)
			{
				progress = 1f;
				colour = Burnt;
			}
			else if (status == CookingStation.Status.Done)
			{
				progress = 1f;
				colour = Done;
			}
			else
			{
				CookingStation.ItemConversion conversion = station.GetItemConversion(item);
				// A cook time of zero or less shows an empty bar rather than dividing by it.
				progress = conversion != null && conversion.m_cookTime > 0f
					? Mathf.Clamp01(cooked / conversion.m_cookTime)
					: 0f;
				colour = Cooking;
			}
			_fill.anchorMax = new Vector2(progress, 1f);
			_fillImage.color = colour;
		}
	}

	private sealed class Click : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler
	{
		internal int Index;

		public void OnPointerClick(PointerEventData e)
		{
			if (e.button == PointerEventData.InputButton.Left)
			{
				Clicked(Index);
			}
			else if (e.button == PointerEventData.InputButton.Right)
			{
				RightClicked(Index);
			}
		}

		public void OnPointerEnter(PointerEventData e)
		{
		}
	}

	// ------------------------------------------------------------------ state

	internal static bool IsOpen
	{
		get { return _station != null && _root != null && _root.gameObject.activeInHierarchy; }
	}

	// -------------------------------------------------------------- interact

	[HarmonyPrefix]
	[HarmonyPatch(typeof(CookingStation), nameof(CookingStation.Interact))]
	private static bool StandInteract(CookingStation __instance, Humanoid user, bool hold, bool alt, ref bool __result)
	{
		return HoldBack(__instance, __instance, user, hold, alt, ref __result);
	}

	[HarmonyPrefix]
	[HarmonyPatch(typeof(Switch), nameof(Switch.Interact))]
	private static bool SwitchInteract(Switch __instance, Humanoid character, bool hold, bool alt, ref bool __result)
	{
		// The add-food switch belongs to its station.
		CookingStation owner = __instance != null ? __instance.GetComponentInParent<CookingStation>() : null;
		// Only the station's own add-food switch is held back. Every other switch behaves as
		// before.
		if (owner == null || owner.m_addFoodSwitch != __instance)
		{
			return true;
		}
		return HoldBack(__instance, owner, character, hold, alt, ref __result);
	}

	private static bool HoldBack(Interactable target, CookingStation station, Humanoid user, bool hold, bool alt, ref bool result)
	{
		// Alt-use, other characters, and a disabled option all go straight to the game's handler.
		if (_bypass || alt || !ModConfig.CookingWindow.Value || user == null || user != Player.m_localPlayer)
		{
			return true;
		}

		if (hold)
		{
			// While we are waiting we own the interaction, and once open we
			// eat the rest of it.
			if (_pending == null && !IsOpen)
			{
				return true;
			}
			// Hold repeats are swallowed only while a press is pending or the window is open.
			// Otherwise the station handles them as usual.
			result = false;
			return false;
		}

		// The press is held back; Tick either opens the window after the hold
		// time or passes the tap on to the station when Use is released.
		_pending = target;
		_pendingStation = station;
		_pendingUser = user;
		_pendingAt = Time.time;
		// Reporting the press as handled stops the game from acting on it while the hold is being
		// timed.
		result = true;
		return false;
	}

	// -------------------------------------------------------------- lifecycle

	private static bool UseHeld()
	{
		return ZInput.GetButton("Use") || ZInput.GetButton("JoyUse");
	}

	internal static void Tick()
	{
		try
		{
			Flush();

			if (_pending != null)
			{
				if (!UseHeld())
				{
					Interactable target = _pending;
					Humanoid user = _pendingUser;
					_pending = null;

					// The cast makes Unity's equality apply, which also catches a station
					// destroyed while Use was held. A plain interface null check would not.
					if (target as UnityEngine.Object != null && user != null)
					{
						// Without this flag, HoldBack would catch the replayed tap again and the
						// station would never receive it.
						_bypass = true;
						try
						{
							target.Interact(user, false, false);
						}
						finally
						{
							_bypass = false;
						}
					}
				}
				else if (Time.time - _pendingAt >= ModConfig.CookingHoldSeconds.Value)
				{
					CookingStation station = _pendingStation;
					_pending = null;
					if (station != null)
					{
						Open(station);
					}
				}
			}

			// The station may be destroyed or unloaded underneath us.
			if (_station == null && _root != null && _root.gameObject.activeSelf)
			{
				Close();
			}

			if (!IsOpen)
			{
				return;
			}

			// Walking off, or the game putting another panel up, closes this one.
			Player player = Player.m_localPlayer;
			if (player == null || !InventoryGui.IsVisible() || InventoryGui.instance.m_currentContainer != null ||
				Vector3.Distance(player.transform.position, _station.transform.position) > CloseDistance)
			{
				bool wasOpen = InventoryGui.IsVisible() && InventoryGui.instance.m_currentContainer == null && player != null;
				Close();
				// Never hide someone else's open container.
				if (wasOpen)
				{
					InventoryGui.instance.Hide();
				}
				return;
			}

			Sweep();

			if (Time.unscaledTime >= _nextRead)
			{
				// Unscaled time keeps the window reading while the game's time scale is zero.
				_nextRead = Time.unscaledTime + 0.1f;
				Refresh();
			}
		}
		catch (Exception ex)
		{
			if (!_failed)
			{
				PerfectUIPlugin.Log.LogWarning("Cooking window failed: " + ex);
			}
			// Only the first failure is logged. Clearing _pending keeps a held-back press from
			// staying stuck.
			_failed = true;
			_pending = null;
		}
	}

	internal static void Close()
	{
		_station = null;
		if (_root != null)
		{
			_root.gameObject.SetActive(false);
		}
		// Whatever the hand still holds is returned unless it is being dragged.
		Flush();
	}

	// ----------------------------------------------------------------- build

	private static void Open(CookingStation station)
	{
		InventoryGui gui = InventoryGui.instance;
		if (gui == null || station == null || station.m_slots == null || station.m_slots.Length == 0)
		{
			return;
		}

		_station = station;
		if (!InventoryGui.IsVisible())
		{
			// Opening the inventory with no container is what this window sits beside.
			gui.Show(null);
		}

		Build(gui);
		Layout(gui);
		_root.gameObject.SetActive(true);
		// Do not wait up to a tick before the first read: the cells would sit
		// empty for that long.
		_nextRead = 0f;
		Refresh();
	}

	internal static void Remove()
	{
		Close();
		if (_root != null)
		{
			UnityEngine.Object.Destroy(_root.gameObject);
		}
		_root = null;
		// The views were children of the destroyed root, so Layout must build them again.
		Views.Clear();
	}

	private static void Build(InventoryGui gui)
	{
		// The window is built once and reused on every later open.
		if (_root != null)
		{
			return;
		}

		RectTransform source = gui.m_container;
		Transform host = source != null ? source.parent : gui.m_inventoryRoot;
		if (source != null)
		{
			// A copy of the game's own container panel. The clone is built
			// under a hidden parent, and everything without a painted look is
			// removed, so only the drawn pieces, the name and the sunken
			// background remain.
			GameObject builder = new GameObject("JALVATOR_PerfectUI_CookingBuild");
			// Because the parent is inactive, the copy's scripts get no Awake or OnEnable before
			// they are stripped.
			builder.SetActive(false);
			builder.transform.SetParent(host, false);

			GameObject clone = UnityEngine.Object.Instantiate<GameObject>(source.gameObject, builder.transform, false);
			clone.name = RootName;

			string donorName = gui.m_containerName != null ? gui.m_containerName.name : null;

			// The loop runs backwards because DestroyImmediate removes the child at once, which
			// would shift the later indices.
			for (int i = clone.transform.childCount - 1; i >= 0; i--)
			{
				Transform child = clone.transform.GetChild(i);
				// The title, the sunken background and children with nothing interactive or
				// textual are kept.
				if (child.name != donorName && child.name != "sunken" && !Plain(child))
				{
					UnityEngine.Object.DestroyImmediate(child.gameObject);
				}
			}

			foreach (Component c in clone.GetComponentsInChildren<Component>(true))
			{
				if (c != null && !Visual(c))
				{
					UnityEngine.Object.DestroyImmediate(c);
				}
			}

			clone.transform.SetParent(host, false);
			// Placing the copy just after the container draws it above that panel.
			clone.transform.SetSiblingIndex(source.GetSiblingIndex() + 1);
			// Destroy is deferred, but the clone has already been moved out, so only the empty
			// builder goes.
			UnityEngine.Object.Destroy(builder);
			clone.SetActive(false);

			_root = (RectTransform)clone.transform;
			_title = donorName != null ? clone.transform.Find(donorName)?.GetComponent<TMP_Text>() : null;
			_sunken = clone.transform.Find("sunken") as RectTransform;

			UnityEngine.UI.Image panel = clone.GetComponent<UnityEngine.UI.Image>();
			if (panel != null)
			{
				panel.raycastTarget = true;
			}
		}
		else
		{
			_root = Ui.Rect(RootName, host);
			Skin.WoodPanel(_root);
		}

		Revert.Own(_root.gameObject);

		if (_title == null)
		{
			_title = Ui.Label("Title", _root, "", Fonts.Heading, 22f, Palette.Ink, TextAlignmentOptions.Left);
			Ui.Place(_title.rectTransform, new Vector2(0f, 1f), new Vector2(Pad, -12f), new Vector2(400f, 30f));
		}

		_cells = Ui.Rect("Cells", _root);

		TMP_FontAsset font = _title.font;
		_note = Ui.Label("Note", _root, "", font, 15f, Burnt, TextAlignmentOptions.Left);
		_fuelIcon = Ui.Image(Ui.Rect("FuelIcon", _root), null, Color.white, false);
		_fuelIcon.preserveAspect = true;
		_fuelText = Ui.Label("Fuel", _root, "", font, 16f, Color.white, TextAlignmentOptions.Right);
		BuildNoBurn(gui);
	}

	// ------------------------------------------------------------ do not burn

	internal static bool NoBurn(CookingStation st)
	{
		// A station without a valid network view always reads as "may burn".
		ZDO zdo = st != null && st.m_nview != null && st.m_nview.IsValid() ? st.m_nview.GetZDO() : null;
		return zdo != null && zdo.GetBool(NoBurnKey, false);
	}

	private static void BuildNoBurn(InventoryGui gui)
	{
		// A copy of the settings window's check box when it can be found,
		// otherwise a stand-in drawn from the same sprites.
		UnityEngine.UI.Toggle donor = SettingsToggle();
		_noBurnFallback = donor == null;

		if (donor != null)
		{
			GameObject r = UnityEngine.Object.Instantiate<GameObject>(donor.gameObject, _root, false);
			r.name = "JALVATOR_PerfectUI_NoBurn";

			// The check box and its text stay; the settings window's help,
			// localisation, gamepad marker and tooltip go. Each is taken off by
			// type name.
			foreach (Component c in r.GetComponentsInChildren<Component>(true))
			{
				string kind = c != null ? c.GetType().Name : "";
				if (kind == "SettingsTooltip" || kind == "PlatformSpecificLocalization" ||
					kind == "Localize" || kind == "UIGamePad" || kind == "UITooltip")
				{
					UnityEngine.Object.DestroyImmediate(c);
				}
			}

			_noBurn = r.GetComponent<UnityEngine.UI.Toggle>();
			// A fresh event drops every listener the settings window had wired to the copied
			// toggle.
			_noBurn.onValueChanged = new UnityEngine.UI.Toggle.ToggleEvent();
			_noBurn.navigation = new Navigation { mode = Navigation.Mode.None };
			_noBurn.interactable = true;
			// isOn is set before the listener is added, so this reset never writes the station's
			// value.
			_noBurn.isOn = false;
			_noBurn.onValueChanged.AddListener(SetNoBurn);

			Transform child = r.transform.Find("Label");
			_noBurnLabel = (child != null ? child.GetComponent<TMP_Text>() : null) ?? r.GetComponentInChildren<TMP_Text>(true);

			r.SetActive(true);
			return;
		}

		if (!_noBurnWarned)
		{
			_noBurnWarned = true;
			PerfectUIPlugin.Log.LogWarning("Cooking window: the settings window's check box was not found, using a stand-in.");
		}

		// The stand-in: the game's check box sprites and colours on a toggle
		// of our own.
		Sprite boxImage = GameSprite("checkbox");
		Sprite markImage = GameSprite("checkbox_marker");

		RectTransform field = Ui.Rect("JALVATOR_PerfectUI_NoBurn", _root);
		field.sizeDelta = new Vector2(20f, 20f);

		RectTransform box = Ui.Rect("Background", field);
		box.anchorMin = box.anchorMax = new Vector2(0f, 0.5f);
		box.pivot = new Vector2(0f, 0.5f);
		box.sizeDelta = new Vector2(109.5f, 20f);
		UnityEngine.UI.Image background = Ui.Image(
			box,
			boxImage,
			boxImage != null ? Color.white : new Color(0.1f, 0.08f, 0.06f, 0.9f),
			false);
		background.type = UnityEngine.UI.Image.Type.Simple;
		background.preserveAspect = true;

		RectTransform mark = Ui.Rect("Checkmark", box);
		mark.anchorMin = mark.anchorMax = new Vector2(0f, 0.5f);
		mark.pivot = new Vector2(0f, 0.5f);
		mark.sizeDelta = new Vector2(109.5f, 20f);
		UnityEngine.UI.Image check = Ui.Image(
			mark,
			markImage,
			new Color(1f, 0.678f, 0.103f, 1f),
			false);
		check.type = UnityEngine.UI.Image.Type.Simple;
		check.preserveAspect = true;
		check.raycastTarget = false;

		// The game's own font, falling back to the title's font or the body face.
		TMP_FontAsset labelFont = GameFont("Valheim-AveriaSerifLibre") ?? (_title != null ? _title.font : Fonts.Body);
		_noBurnLabel = Ui.Label("Label", field, "", labelFont, 14f, new Color(1f, 0.643f, 0f, 1f), TextAlignmentOptions.Right);
		RectTransform lr = _noBurnLabel.rectTransform;
		lr.anchorMin = new Vector2(0f, 0f);
		lr.anchorMax = new Vector2(0f, 1f);
		lr.pivot = new Vector2(1f, 0.5f);
		lr.anchoredPosition = new Vector2(-16f, 0f);
		lr.sizeDelta = new Vector2(300f, 0f);
		_noBurnLabel.textWrappingMode = TextWrappingModes.NoWrap;

		_noBurn = field.gameObject.AddComponent<UnityEngine.UI.Toggle>();
		_noBurn.targetGraphic = background;
		_noBurn.graphic = check;
		ColorBlock cb = _noBurn.colors;
		cb.normalColor = new Color(0.612f, 0.612f, 0.612f, 1f);
		cb.highlightedColor = new Color(0.961f, 0.961f, 0.961f, 1f);
		cb.pressedColor = new Color(0.784f, 0.784f, 0.784f, 1f);
		cb.selectedColor = Color.white;
		_noBurn.colors = cb;
		_noBurn.navigation = new Navigation { mode = Navigation.Mode.None };
		_noBurn.isOn = false;
		_noBurn.onValueChanged.AddListener(SetNoBurn);

		// The game's click sound: the same sfx prefabs its PvP toggle carries.
		if (gui.m_pvp != null)
		{
			ButtonSfx toggleSfx = gui.m_pvp.GetComponent<ButtonSfx>();
			if (toggleSfx != null)
			{
				ButtonSfx sfx = field.gameObject.AddComponent<ButtonSfx>();
				sfx.m_sfxPrefab = toggleSfx.m_sfxPrefab;
				sfx.m_selectSfxPrefab = toggleSfx.m_selectSfxPrefab;
			}
		}
	}

	private static TMP_FontAsset GameFont(string name)
	{
		TMP_FontAsset[] assets = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
		for (int i = 0; i < assets.Length; i++)
		{
			if (assets[i] != null && assets[i].name == name)
			{
				return assets[i];
			}
		}
		return null;
	}

	// The settings window's own check box: a toggle with a mark and a label,
	// the InvertMouse row when there is one, otherwise the first such toggle.
	private static UnityEngine.UI.Toggle SettingsToggle()
	{
		if (Menu.instance == null || Menu.instance.m_settingsPrefab == null)
		{
			return null;
		}

		UnityEngine.UI.Toggle[] all = Menu.instance.m_settingsPrefab.GetComponentsInChildren<UnityEngine.UI.Toggle>(true);
		UnityEngine.UI.Toggle found = null;
		for (int i = 0; i < all.Length; i++)
		{
			UnityEngine.UI.Toggle t = all[i];
			if (t.graphic == null || t.GetComponentInChildren<TMP_Text>(true) == null)
			{
				continue;
			}
			if (t.name == "InvertMouse")
			{
				return t;
			}
			if (found == null)
			{
				found = t;
			}
		}
		return found;
	}

	private static Sprite GameSprite(string name)
	{
		// Misses are stored as null and fail this test, so a sprite that was not found is searched
		// for again on the next call.
		if (Sprites.TryGetValue(name, out Sprite cached) && cached != null)
		{
			return cached;
		}

		cached = null;
		Sprite[] all = Resources.FindObjectsOfTypeAll<Sprite>();
		for (int i = 0; i < all.Length; i++)
		{
			if (all[i] == null)
			{
				continue;
			}
			if (all[i].name == name)
			{
				cached = all[i];
				break;
			}
			// An exact name match wins. Otherwise the first "(Clone)" match found is kept.
			if (cached == null && all[i].name == name + "(Clone)")
			{
				cached = all[i];
			}
		}
		Sprites[name] = cached;
		return cached;
	}

	private static void SetNoBurn(bool on)
	{
		// Code that sets isOn also raises onValueChanged. This flag keeps those echoes from being
		// written back to the ZDO.
		if (_settingNoBurn || _station == null)
		{
			return;
		}

		ZNetView nview = _station.m_nview;
		if (nview == null || !nview.IsValid())
		{
			return;
		}

		// Claim ownership so the value propagates to all peers via ZDO sync.
		if (!nview.IsOwner())
		{
			nview.ClaimOwnership();
		}
		nview.GetZDO().Set(NoBurnKey, on);
	}

	// The game reads m_canOvercookItems while stepping cooking; turn it off for
	// the duration of the original UpdateCooking when the ZDO setting is on.
	[HarmonyPrefix]
	[HarmonyPatch(typeof(CookingStation), nameof(CookingStation.UpdateCooking))]
	private static void NoBurnPrefix(CookingStation __instance, out bool __state)
	{
		// __state keeps the station's own value so that the postfix always puts it back. The
		// setting therefore lasts only for this one call.
		__state = __instance.m_canOvercookItems;
		try
		{
			// Only ever turns overcooking off, never on.
			if (__state && NoBurn(__instance))
			{
				__instance.m_canOvercookItems = false;
			}
		}
		catch
		{
			// Never let the setting break the original cooking method.
		}
	}

	[HarmonyPostfix]
	[HarmonyPatch(typeof(CookingStation), nameof(CookingStation.UpdateCooking))]
	private static void NoBurnPostfix(CookingStation __instance, bool __state)
	{
		// This restores the value even when the prefix left it untouched.
		__instance.m_canOvercookItems = __state;
	}

	// A child with nothing selectable, no grid, scroll view or text in it.
	private static bool Plain(Transform t)
	{
		return t.GetComponentInChildren<Selectable>(true) == null &&
			t.GetComponentInChildren<InventoryGrid>(true) == null &&
			t.GetComponentInChildren<ScrollRect>(true) == null &&
			t.GetComponentInChildren<TMP_Text>(true) == null;
	}

	private static bool Visual(Component c)
	{
		return c is Transform || c is UnityEngine.CanvasRenderer || c is Graphic || c is BaseMeshEffect || c is Mask || c is RectMask2D || c is Canvas || c is UnityEngine.UI.GraphicRaycaster || c is CanvasGroup || c is LayoutElement;
	}

	private static readonly List<CellView> Views = new List<CellView>();

	// ------------------------------------------------------------------- layout

	private static void Layout(InventoryGui gui)
	{
		int count = _station.m_slots.Length;
		while (Views.Count < count)
		{
			Views.Add(new CellView(gui, _cells, Views.Count));
		}

		for (int i = 0; i < Views.Count; i++)
		{
			Views[i].Root.gameObject.SetActive(i < count);
		}

		// The cell size is the game's own element when one is available, which
		// keeps the two in step if the game's values change.
		InventoryGrid grid = gui.m_playerGrid;
		// The prefab's own rect width is used. Anything under 8 px is treated as unusable and
		// replaced by Cell.
		float cell = grid != null && grid.m_elementPrefab != null ? ((RectTransform)grid.m_elementPrefab.transform).rect.width : 0f;
		if (cell < 8f)
		{
			cell = CookingWindow.Cell;
		}
		// m_elementSpace is the distance from one element to the next, so subtracting the cell
		// leaves the gap. The gap is never less than 4 px.
		float gap = grid != null ? Mathf.Max(grid.m_elementSpace - cell, 4f) : CookingWindow.Gap;

		// Open refuses stations with no slots, so count is at least 1 and columns is never 0.
		// Example: 8 slots give 6 columns and 2 rows.
		int columns = Mathf.Min(count, 6);
		int rows = (count + columns - 1) / columns;

		// Up to six raws to a line, each line a touch taller than the raw so
		// the bar under them reads as part of that line.
		float rowH = cell + 5f + 4f;
		float titleBand = 46f;
		float cellsTop = titleBand + gap;
		float gridWidth = columns * cell + (columns - 1) * gap;
		// Example: 6 columns of 64 px with a 6 px gap give a grid width of 414 and a window width
		// of 414 + 24 = 438. Narrow grids are padded to at least 320.
		float w = Mathf.Max(320f, gridWidth + 2f * (gap + 6f));
		float gridHeight = rows * rowH + (rows - 1) * gap;

		bool noBurnShown = _station.m_canOvercookItems;
		bool fuel = _station.m_useFuel && _station.m_fuelItem != null;
		bool fire = _station.m_requireFire && !_station.IsFireLit();
		_noteShown = fire;

		bool hasBtmLine = noBurnShown || fuel;
		// The bottom line is 26 px and the note is 22 px, with 4 px between them when both show.
		// Example: one row, a 64 px cell, a 6 px gap and both parts shown give h = 52 + 73 + 6 +
		// 52 + 12 = 195.
		float bottom = (hasBtmLine ? 26f : 0f)
			+ (_noteShown ? 22f + (hasBtmLine ? 4f : 0f) : 0f);
		float h = cellsTop + gridHeight + (bottom > 0f ? gap + bottom : 0f) + 12f;

		// The window's top-left corner is placed on the top-left corner of the
		// game's container panel.
		RectTransform container = gui.m_container;
		_root.anchorMin = _root.anchorMax = new Vector2(0.5f, 0.5f);
		_root.pivot = new Vector2(0f, 1f);
		_root.sizeDelta = new Vector2(w, h);
		if (container != null)
		{
			Rect cr = container.rect;
			// With the pivot at the top-left, setting the world position lines that corner up with
			// the container's top-left corner.
			_root.position = container.TransformPoint(new Vector3(cr.xMin, cr.yMax, 0f));
		}

		// Drawn to fit its area so any title length takes what it needs.
		if (_title != null)
		{
			RectTransform tr = _title.rectTransform;
			tr.anchorMin = new Vector2(0f, 1f);
			tr.anchorMax = new Vector2(1f, 1f);
			tr.pivot = new Vector2(0f, 1f);
			tr.offsetMin = new Vector2(gap + 8f, -titleBand + 4f);
			tr.offsetMax = new Vector2(-(gap + 8f), -8f);
			_title.enableAutoSizing = true;
			_title.fontSizeMax = Mathf.Max(_title.fontSize, 20f);
			_title.fontSizeMin = 12f;
			_title.overflowMode = TextOverflowModes.Ellipsis;
		}

		if (_sunken != null)
		{
			// The sunken background sits behind the cells.
			_sunken.anchorMin = new Vector2(0f, 0f);
			_sunken.anchorMax = new Vector2(1f, 1f);
			_sunken.pivot = new Vector2(0.5f, 0.5f);
			// The bottom offset is measured up from the window's bottom edge, so it is the height
			// left under the grid, less half a gap and 5 px.
			_sunken.offsetMin = new Vector2(gap / 2f + 4f, (h - cellsTop - gridHeight) - gap / 2f - 5f);
			_sunken.offsetMax = new Vector2(-(gap / 2f + 4f), -(cellsTop - gap / 2f));
		}

		_cells.anchorMin = _cells.anchorMax = new Vector2(0.5f, 1f);
		_cells.pivot = new Vector2(0.5f, 1f);
		_cells.sizeDelta = new Vector2(gridWidth, gridHeight);
		_cells.anchoredPosition = new Vector2(0f, -cellsTop);
		for (int i = 0; i < count; i++)
		{
			RectTransform v = Views[i].Root;
			v.anchorMin = v.anchorMax = v.pivot = new Vector2(0f, 1f);
			v.anchoredPosition = new Vector2((i % columns) * (cell + gap), -(i / columns) * (rowH + gap));
			v.sizeDelta = new Vector2(cell, cell);
		}

		// "Do not burn" sits at the start of the bottom line with the fuel icon
		// and counter at the end of it; the note sits above the line.
		float lineBottom = 12f;
		// When the bottom line is shown, the note is raised 30 px to sit above it.
		float lineCenter = 12f + (hasBtmLine ? 30f : 0f);

		// Replace the stand-in once the settings window's check box exists.
		if (_noBurn != null && _noBurnFallback && SettingsToggle() != null)
		{
			UnityEngine.Object.Destroy(_noBurn.gameObject);
			_noBurn = null;
			BuildNoBurn(gui);
		}

		if (_noBurn != null)
		{
			_noBurn.gameObject.SetActive(noBurnShown);

			if (_noBurnLabel != null)
			{
				_noBurnLabel.text = Translations.Get(Translations.Key.CookNoBurn);

				// The label takes the title's font and a light colour.
				if (_title != null && _noBurnLabel.font != _title.font)
				{
					_noBurnLabel.font = _title.font;
					_noBurnLabel.fontSharedMaterial = _title.font.material;
				}
				_noBurnLabel.fontSize = 17f;
				_noBurnLabel.enableAutoSizing = false;
				_noBurnLabel.color = new Color(0.93f, 0.89f, 0.8f, 1f);

				// One line to the right of the box.
				RectTransform lp = _noBurnLabel.rectTransform;
				lp.anchorMin = new Vector2(0f, 0f);
				lp.anchorMax = new Vector2(0f, 1f);
				lp.pivot = new Vector2(0f, 0.5f);
				lp.anchoredPosition = new Vector2(28f, 0f);
				lp.sizeDelta = new Vector2(300f, 0f);
				_noBurnLabel.alignment = TextAlignmentOptions.MidlineLeft;
				_noBurnLabel.textWrappingMode = TextWrappingModes.NoWrap;
				_noBurnLabel.raycastTarget = true;
			}

			RectTransform toggleR = (RectTransform)_noBurn.transform;
			toggleR.anchorMin = toggleR.anchorMax = new Vector2(0f, 0f);
			toggleR.pivot = new Vector2(0f, 0.5f);
			float lw = _noBurnLabel != null ? Mathf.Ceil(_noBurnLabel.GetPreferredValues(_noBurnLabel.text).x) : 0f;
			// Without the fuel counter, the box and its label (28 px in, lw wide) are centred.
			// Example: w 320 and lw 120 give 86.
			float unitPos = fuel ? gap + 10f : Mathf.Max(gap + 10f, (w - (28f + lw)) / 2f);
			toggleR.anchoredPosition = new Vector2(unitPos, lineBottom + 13f);

			// The flag keeps this sync from firing SetNoBurn back into the ZDO.
			_settingNoBurn = true;
			_noBurn.isOn = NoBurn(_station);
			_settingNoBurn = false;
		}

		_note.rectTransform.anchorMin = _note.rectTransform.anchorMax = new Vector2(0f, 0f);
		_note.rectTransform.pivot = new Vector2(0f, 0f);
		_note.rectTransform.anchoredPosition = new Vector2(gap + 10f, lineCenter);
		_note.rectTransform.sizeDelta = new Vector2(w - 2f * (gap + 10f), 22f);

		_note.gameObject.SetActive(_noteShown);
		_note.enableAutoSizing = true;
		_note.fontSizeMin = 10f;
		_note.fontSizeMax = 14f;

		RectTransform fuelTextR = _fuelText.rectTransform;
		fuelTextR.anchorMin = fuelTextR.anchorMax = new Vector2(1f, 0f);
		fuelTextR.pivot = new Vector2(1f, 0f);
		fuelTextR.anchoredPosition = new Vector2(-(gap + 10f), lineBottom);
		fuelTextR.sizeDelta = new Vector2(60f, 26f);

		RectTransform fuelIconR = _fuelIcon.rectTransform;
		fuelIconR.anchorMin = fuelIconR.anchorMax = new Vector2(1f, 0f);
		fuelIconR.pivot = new Vector2(1f, 0f);
		fuelIconR.anchoredPosition = new Vector2(-(gap + 10f) - 62f, lineBottom + 1f);
		fuelIconR.sizeDelta = new Vector2(24f, 24f);

		// Build always leaves _title set, either from the copy or as a new label.
		_title.text = Localization.instance.Localize(_station.m_name);
		_fuelIcon.gameObject.SetActive(fuel);
		_fuelText.gameObject.SetActive(fuel);
		if (fuel)
		{
			_fuelIcon.sprite = _station.m_fuelItem.m_itemData.GetIcon();
		}
	}

	// ----------------------------------------------------------------- refresh

	private static void Refresh()
	{
		CookingStation station = _station;

		for (int i = 0; i < station.m_slots.Length && i < Views.Count; i++)
		{
			station.GetSlot(i, out string item, out float cooked, out CookingStation.Status status, out _);
			Views[i].Show(station, item, cooked, status);
		}

		if (station.m_useFuel)
		{
			// Rounding up means a fuel level of 0.2 reads as 1 rather than 0.
			_fuelText.text = Mathf.CeilToInt(station.GetFuel()) + "/" + station.m_maxFuel;
		}

		bool fire = !station.m_requireFire || station.IsFireLit();
		_note.text = fire ? "" : Localization.instance.Localize("$msg_needfire");

		// A change between "has a note" and not changes the layout.
		if (fire == _noteShown && InventoryGui.instance != null)
		{
			Layout(InventoryGui.instance);
		}

		// Keep the "Do not burn" check box in step when the value changes from
		// outside this window.
		if (_noBurn != null && _noBurn.gameObject.activeSelf && _noBurn.isOn != NoBurn(station))
		{
			_settingNoBurn = true;
			_noBurn.isOn = NoBurn(station);
			_settingNoBurn = false;
		}
	}

	// ------------------------------------------------------------------ input

	private static void Clicked(int index)
	{
		Player player = Player.m_localPlayer;
		InventoryGui gui = InventoryGui.instance;
		if (player == null || gui == null || _station == null)
		{
			return;
		}

		// Carrying an item from the bag puts it in.
		ItemDrop.ItemData carried = gui.m_dragGo != null && gui.m_dragInventory == player.GetInventory()
			? gui.m_dragItem
			: null;

		if (carried != null)
		{
			Put(player, carried);
			// OnUseItem may take only one from the stack. The drag is cleared only once the
			// carried item has left the bag.
			if (!player.GetInventory().ContainsItem(carried))
			{
				gui.SetupDragItem(null, null, 1);
			}
			return;
		}

		// An item carried from the window's own hand goes back in.
		if (gui.m_dragGo != null && gui.m_dragInventory == Hand && gui.m_dragItem != null)
		{
			PutBack(gui, gui.m_dragItem);
			return;
		}

		// Holding Ctrl sends the item to the bag rather than the hand.
		bool control = ZInput.GetKey(KeyCode.LeftControl, false) || ZInput.GetKey(KeyCode.RightControl, false);
		Lift(player, gui, index, control);
		// Clearing _nextRead makes the next Tick read the station at once.
		_nextRead = 0f;
	}

	// --------------------------------------------------------------- plumbing

	private static void Lift(Player player, InventoryGui gui, int index, bool toBag)
	{
		CookingStation station = _station;
		station.GetSlot(index, out string item, out _, out CookingStation.Status status, out _);
		// Nothing is lifted while the hand still holds something, so a second lift cannot
		// overwrite it.
		if (string.IsNullOrEmpty(item) || Hand.GetAllItems().Count > 0)
		{
			return;
		}

		ZNetView nview = station.m_nview;
		GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
		if (nview == null || !nview.IsValid() || prefab == null)
		{
			return;
		}

		int amount = 1;
		// Only a done or burnt item raises the skill, rolls for bonus yield and counts a stat. A
		// raw taken out early gives back just the one item.
		if (status != CookingStation.Status.NotDone)
		{
			if (station.m_skill != Skills.SkillType.None)
			{
				player.RaiseSkill(station.m_skill, 0.6f);
			}

			// The bonus yield chance grows with the station's skill.
			float skill = player.GetSkillFactor(station.m_skill);
			// Example: a skill factor of 0.5 and a bonus chance of 0.1 give a 5% chance.
			if (station.m_canGiveBonusYield && UnityEngine.Random.value < skill * gui.m_craftBonusChance)
			{
				amount += gui.m_craftBonusAmount;
				DamageText.instance.ShowText(
					DamageText.TextType.Bonus,
					station.transform.position + Vector3.up,
					"+" + gui.m_craftBonusAmount,
					true);
				gui.m_craftBonusEffect.Create(station.transform.position, Quaternion.identity);
				Game.instance.IncrementPlayerStat(station.m_bonusStat, 1f);
			}

			Game.instance.IncrementPlayerStat(
				status == CookingStation.Status.Burnt ? station.m_burntStat : station.m_cookStat,
				1f);
		}

		// Ownership is claimed so that the slot write below is made as the owner.
		if (!nview.IsOwner())
		{
			nview.ClaimOwnership();
		}

		// Empty the slot and tell every peer to update its visual.
		station.SetSlot(index, "", 0f, CookingStation.Status.NotDone, false, 0L);
		nview.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", index, "");

		if (toBag)
		{
			Give(player, prefab, amount);
			return;
		}

		// Hand it to the game's own drag, from the window's hand inventory.
		Hand.RemoveAll();
		Hand.AddItem(prefab, amount);
		ItemDrop.ItemData shown = Hand.GetItemAt(0, 0);
		if (shown != null)
		{
			// The drag comes from Hand. Whatever is left there after the drag ends is returned by
			// Flush.
			gui.SetupDragItem(shown, Hand, shown.m_stack);
		}
	}

	// Sends items to the bag one at a time; what does not fit is spawned in
	// front of the player.
	private static void Give(Player player, GameObject prefab, int amount)
	{
		// Items are added one at a time so that a partial fit keeps what fits. Example: an amount
		// of 2 with room for 1 puts one in the bag and one on the ground.
		for (int i = 0; i < amount; i++)
		{
			if (!player.GetInventory().AddItem(prefab, 1))
			{
				Transform tr = player.transform;
				UnityEngine.Object.Instantiate(prefab, tr.position + tr.forward * 0.6f + Vector3.up, Quaternion.identity);
			}
		}
	}

	private static void PutBack(InventoryGui gui, ItemDrop.ItemData item)
	{
		CookingStation station = _station;
		ZNetView nview = station.m_nview;
		if (nview == null || !nview.IsValid() || !station.IsItemAllowed(item) || item.m_dropPrefab == null)
		{
			return;
		}

		// The game's own refusals: no fire, no free slot.
		Player player = Player.m_localPlayer;
		if (station.m_requireFire && !station.IsFireLit())
		{
			if (player != null)
			{
				player.Message(MessageHud.MessageType.Center, "$msg_needfire");
			}
			return;
		}

		if (station.GetFreeSlot() < 0)
		{
			if (player != null)
			{
				player.Message(MessageHud.MessageType.Center, "$msg_nocookroom");
			}
			return;
		}

		// The add is sent to the station's owner. One item leaves the hand at once, without
		// waiting for the station to confirm.
		nview.InvokeRPC("RPC_AddItem", item.m_dropPrefab.name, item.m_cheated);
		Hand.RemoveOneItem(item);

		ItemDrop.ItemData shown = Hand.GetItemAt(0, 0);
		if (shown != null)
		{
			gui.SetupDragItem(shown, Hand, shown.m_stack);
		}
		else
		{
			gui.SetupDragItem(null, null, 1);
		}
		_nextRead = 0f;
	}

	// Anything left in the hand once it is no longer being dragged is given
	// to the player rather than lost.
	private static void Flush()
	{
		// Tick calls this every frame, so a hand left over after Close is emptied as soon as the
		// drag ends.
		if (Hand.GetAllItems().Count == 0)
		{
			return;
		}

		// Still being dragged: leave it.
		InventoryGui gui = InventoryGui.instance;
		if (gui != null && gui.m_dragGo != null && gui.m_dragInventory == Hand)
		{
			return;
		}

		Player player = Player.m_localPlayer;
		// The items are copied out before the hand is emptied.
		ItemDrop.ItemData[] held = Hand.GetAllItems().ToArray();
		for (int i = 0; i < held.Length; i++)
		{
			if (player != null && held[i].m_dropPrefab != null)
			{
				Give(player, held[i].m_dropPrefab, held[i].m_stack);
			}
		}
		Hand.RemoveAll();
	}

	// ------------------------------------------ keep it in hand while the panel is up

	// While the game updates its container panel, a drag from the hand reads
	// as a drag from the player's own inventory.
	[HarmonyPrefix]
	[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateContainer))]
	private static void KeepHandPrefix(InventoryGui __instance, Player player, out bool __state)
	{
		// __state records whether the swap was made, so the postfix undoes only its own change.
		__state = __instance.m_dragInventory == Hand && player != null;
		if (__state)
		{
			__instance.m_dragInventory = player.GetInventory();
		}
	}

	[HarmonyPostfix]
	[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateContainer))]
	private static void KeepHandPostfix(InventoryGui __instance, Player player, bool __state)
	{
		// The hand is put back only if the game did not set another drag source meanwhile.
		if (__state && player != null && __instance.m_dragInventory == player.GetInventory())
		{
			__instance.m_dragInventory = Hand;
		}
	}

	// -------------------------------------------------------- put it back in

	private static void Put(Player player, ItemDrop.ItemData item)
	{
		_station.OnUseItem(player, item);
		_nextRead = 0f;
	}

	[HarmonyPrefix]
	[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnRightClickItem))]
	private static bool RightClick(InventoryGrid grid, ItemDrop.ItemData item)
	{
		try
		{
			Player player = Player.m_localPlayer;
			// Only items in the player's own bag are taken over.
			if (!IsOpen || player == null || item == null || grid == null || grid.GetInventory() != player.GetInventory())
			{
				return true;
			}

			// A carried item is left to the game's own handling.
			if (InventoryGui.instance != null && InventoryGui.instance.m_dragGo != null)
			{
				return true;
			}

			if (!_station.IsItemAllowed(item))
			{
				return true;
			}

			Put(player, item);
			// Returning false skips the game's own right-click, so the item is not used or eaten.
			return false;
		}
		catch (Exception ex)
		{
			if (!_failed)
			{
				PerfectUIPlugin.Log.LogWarning("Cooking window right click failed: " + ex);
			}
			_failed = true;
			return true;
		}
	}

	// The panel behind this one coming down takes this one with it.

	[HarmonyPostfix]
	[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
	private static void OnHide()
	{
		Close();
	}

	// --------------------------------------------------- the station's own look

	[HarmonyPostfix]
	[HarmonyPatch(typeof(CookingStation), nameof(CookingStation.GetHoverText))]
	private static void StandHover(CookingStation __instance, ref string __result)
	{
		// A station carrying the add-food switch gets the line from the
		// switch's hover text instead.
		if (ModConfig.CookingWindow.Value && __instance.m_addFoodSwitch == null && !string.IsNullOrEmpty(__result))
		{
			__result += HoverLine();
		}
	}

	[HarmonyPostfix]
	[HarmonyPatch(typeof(Switch), nameof(Switch.GetHoverText))]
	private static void SwitchHover(Switch __instance, ref string __result)
	{
		if (!ModConfig.CookingWindow.Value || string.IsNullOrEmpty(__result))
		{
			return;
		}

		CookingStation st = __instance.GetComponentInParent<CookingStation>();
		if (st != null && st.m_addFoodSwitch == __instance)
		{
			__result += HoverLine();
		}
	}

	private static string HoverLine()
	{
		return "\n" + Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] ") +
			Translations.Get(Translations.Key.CookHoldOpen);
	}

	// -------------------------------------------------------------- MouseTweaks

	// Continues a sweep from the pointer's last reading, so quick movement with
	// the key held still hits every cell it passed over.
	private static void Sweep()
	{
		Vector2 now = ZInput.pointerPosition;
		// On the first frame of a sweep, no segment is drawn from a stale pointer reading.
		Vector2 before = _sweeping ? _lastMouse : now;
		_lastMouse = now;

		_sweeping = MouseTweaksCompat.SweepHeld();
		if (!_sweeping)
		{
			return;
		}

		Player player = Player.m_localPlayer;
		InventoryGui gui = InventoryGui.instance;
		if (player == null || gui == null || gui.m_dragGo != null)
		{
			return;
		}

		Canvas canvas = _root.GetComponentInParent<Canvas>();
		// Screen-space overlay canvases need a null camera for the hit test.
		Camera cam = canvas != null && canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
			? canvas.rootCanvas.worldCamera
			: null;

		// One sample is taken every 12 px, from 1 to 64 samples. Example: a 100 px move gives 9
		// samples.
		int n = Mathf.Clamp(Mathf.CeilToInt(Vector2.Distance(before, now) / 12f), 1, 64);
		for (int s = 1; s <= n; s++)
		{
			Vector2 p = Vector2.Lerp(before, now, s / (float)n);
			for (int i = 0; i < _station.m_slots.Length && i < Views.Count; i++)
			{
				RectTransform cell = Views[i].Root;
				if (!cell.gameObject.activeInHierarchy || !RectTransformUtility.RectangleContainsScreenPoint(cell, p, cam))
				{
					continue;
				}

				_station.GetSlot(i, out string item, out _, out _, out _);
				if (string.IsNullOrEmpty(item))
				{
					// The point lies in this cell, so no other cell can hold it. At most one item
					// is lifted per sample.
					break;
				}

				// Swept items go to the bag.
				Lift(player, gui, i, true);
				_nextRead = 0f;
				break;
			}
		}
	}

	// A right click sends the item straight to the bag, puts a carried stack
	// in, or puts back what the hand holds.
	private static void RightClicked(int index)
	{
		Player player = Player.m_localPlayer;
		InventoryGui gui = InventoryGui.instance;
		if (player == null || gui == null || _station == null)
		{
			return;
		}

		if (gui.m_dragGo == null)
		{
			Lift(player, gui, index, true);
			_nextRead = 0f;
			return;
		}

		if (gui.m_dragInventory == player.GetInventory() && gui.m_dragItem != null)
		{
			ItemDrop.ItemData carried = gui.m_dragItem;
			Put(player, carried);
			if (!player.GetInventory().ContainsItem(carried))
			{
				gui.SetupDragItem(null, null, 1);
			}
		}
		else if (gui.m_dragInventory == Hand && gui.m_dragItem != null)
		{
			PutBack(gui, gui.m_dragItem);
		}
	}

	// ----------------------------------------------- modifier-add through the game

	// A move-click on an item in the bag while the window is open puts as many
	// as fit into the station.

	[HarmonyPrefix]
	[HarmonyPriority(Priority.First)]
	[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem))]
	private static bool MoveIn(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, InventoryGrid.Modifier mod)
	{
		try
		{
			Player player = Player.m_localPlayer;
			if (!IsOpen || mod != InventoryGrid.Modifier.Move || player == null || item == null || grid == null || grid.GetInventory() != player.GetInventory() || __instance.m_dragGo != null)
			{
				return true;
			}

			if (_station.IsItemAllowed(item))
			{
				int filled = 0;
				for (int i = 0; i < _station.m_slots.Length; i++)
				{
					_station.GetSlot(i, out string current, out _, out _, out _);
					if (!string.IsNullOrEmpty(current))
					{
						filled++;
					}
				}

				// Ctrl + click several raws in a row: the shared row is not updated between two, so
				// what is already sent in is counted here rather than read back from the station.
				if (_sentTo == _station && Time.time - _sentAt < 2f)
				{
					filled = Mathf.Max(filled, _sentFilled);
				}

				int free = _station.m_slots.Length - filled;

				// Nothing is put in without a fire. The message is shown at most
				// once in two seconds.
				if (free > 0 && _station.m_requireFire && !_station.IsFireLit())
				{
					if (Time.time - _fireToldAt > 2f)
					{
						player.Message(MessageHud.MessageType.Center, "$msg_needfire");
					}
					// The timestamp is refreshed on every refused click. The message comes back
					// only after a 2 s pause between clicks.
					_fireToldAt = Time.time;
					free = 0;
				}
				int done = 0;
				// The loop stops early once the stack in the bag runs out or the station refuses.
				for (int took = 0; took < free && player.GetInventory().ContainsItem(item); took++)
				{
					if (!_station.OnUseItem(player, item))
					{
						break;
					}
					done++;
				}

				if (done > 0)
				{
					_sentTo = _station;
					_sentAt = Time.time;
					// This counts what the station should hold now, for the next click within the
					// 2 s window.
					_sentFilled = filled + done;
				}

				_nextRead = 0f;
			}

			return false;
		}
		catch (Exception ex)
		{
			if (!_failed)
			{
				PerfectUIPlugin.Log.LogWarning("Cooking window Ctrl + click failed: " + ex);
			}
			_failed = true;
			return true;
		}
	}
}
