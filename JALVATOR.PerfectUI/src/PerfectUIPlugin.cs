/*
 * Adds a per-character item pickup filter, keeps typed map pin names, and hosts the plugin entry
 * point. PickupFilter keeps a blocklist or allowlist of prefab names in the local player's custom
 * data and reloads it whenever the local player object changes. A transpiler swaps
 * Player.AutoPickup's read of ItemDrop.m_autoPickup for a call to AutoPickup, so the list decides
 * which drops are collected. Harmony postfixes mark blocked items in inventory grids, extend their
 * tooltips and install a funnel button between Achievements and PVP. PerfectUIPlugin binds config,
 * applies every Harmony patch in the assembly, drives feature ticks from Update and tears features
 * down in OnDestroy unless the game is quitting.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace JALVATOR.PerfectUI
{
	internal static class PickupFilter
	{
		/// <summary>
		/// Key in Player.m_customData. Save writes the mode letter, a bar, then comma-joined names;
		/// for example an enabled blocklist is "B|Wood,Stone" and the same list switched off is
		/// "b|Wood,Stone".
		/// </summary>
		private const string SaveKey = "jalvator.perfectui.pickupfilter";

		/// <summary>
		/// Player whose data currently fills Names. Load returns early while the local player is
		/// unchanged, so switching characters reloads the list.
		/// </summary>
		private static Player _loadedFor = null;

		private const string MarkName = "JALVATOR_PerfectUI_Blacklisted";

		/// <summary>
		/// Shared by MarkPatch and TooltipPatch so that only their first failure is logged.
		/// </summary>
		private static bool _markFailed = false;

		private const string ButtonName = "JALVATOR_PerfectUI_PickupFilter";

		/// <summary>
		/// Unscaled-time gate so Tick works at most every half second; set to float.MaxValue after
		/// an install failure to stop further attempts.
		/// </summary>
		private static float _nextTick = 0f;

		private static readonly HashSet<string> Names;

		/// <summary>
		/// True means the names are an allowlist; false means a blocklist.
		/// </summary>
		internal static bool White { get; private set; }

		/// <summary>
		/// When false, filtering is off but the list and mode are kept.
		/// </summary>
		internal static bool On { get; private set; } = true;


		internal static int Count => Names.Count;

		/// <summary>
		/// Bumped on every load and save, so a reader can compare it with a stored value to notice
		/// that the list changed.
		/// </summary>
		internal static int Version { get; private set; }

		/// <summary>
		/// Resets and parses only for a new, non-null player. Example: "w|Wood,Stone" gives bar =
		/// 1, White = true, On = false because 'w' is lowercase, and Names = {Wood, Stone}.
		/// </summary>
		internal static void Load(Player player)
		{
			if (!(player == null) && !(player == _loadedFor))
			{
				_loadedFor = player;
				Names.Clear();
				White = false;
				On = true;
				Version++;
				if (player.m_customData.TryGetValue(SaveKey, out var stored) && !string.IsNullOrEmpty(stored))
				{
					int bar = stored.IndexOf('|');
					// Without a '|' after the first character, bar is -1 or 0. The substring then
					// starts at 0 or 1, and the value loads as an enabled blocklist.
					White = bar > 0 && ((stored[0] == 'W' || stored[0] == 'w') ? true : false);
					// The filter only loads as off when a bar follows a lowercase first character.
					On = bar <= 0 || !char.IsLower(stored[0]);
					// RemoveEmptyEntries makes "B|" an empty list and ignores stray commas.
					string[] names = stored.Substring(bar + 1).Split(new char[1] { ',' }, StringSplitOptions.RemoveEmptyEntries);
					foreach (string item in names)
					{
						Names.Add(item);
					}
				}
			}
		}

		/// <summary>
		/// Version is bumped even when there is no local player, in which case nothing is written.
		/// </summary>
		private static void Save()
		{
			Version++;
			Player localPlayer = Player.m_localPlayer;
			if (!(localPlayer == null))
			{
				string mode = (White ? "W" : "B");
				localPlayer.m_customData[SaveKey] = (On ? mode : mode.ToLowerInvariant()) + "|" + string.Join(",", Names);
			}
		}

		internal static bool Contains(string prefab)
		{
			return Names.Contains(prefab);
		}

		/// <summary>
		/// Remove returns false when the name is absent, so one call either adds or removes it.
		/// </summary>
		internal static void Toggle(string prefab)
		{
			if (!Names.Remove(prefab))
			{
				Names.Add(prefab);
			}
			Save();
		}

		/// <summary>
		/// Picking a mode also switches the filter on, so picking the current mode while off still
		/// turns it on and saves.
		/// </summary>
		internal static void SetWhite(bool white)
		{
			if (White != white || !On)
			{
				White = white;
				On = true;
				Save();
			}
		}

		internal static void SetOn(bool on)
		{
			if (On != on)
			{
				On = on;
				Save();
			}
		}

		internal static void Clear()
		{
			Names.Clear();
			Save();
		}

		/// <summary>
		/// Stands in for the m_autoPickup read in Player.AutoPickup. Drops without the flag never
		/// pass; with the feature disabled, switched off, or on an exception, flagged drops pass as
		/// in the unpatched game.
		/// </summary>
		internal static bool AutoPickup(ItemDrop drop)
		{
			if (!drop.m_autoPickup)
			{
				return false;
			}
			if (!ModConfig.PickupFilterOn.Value)
			{
				return true;
			}
			try
			{
				// Makes sure the list belongs to the current local player before deciding.
				Load(Player.m_localPlayer);
				if (!On)
				{
					return true;
				}
				// In allow mode an empty list makes listed false, so nothing is picked up
				// automatically. In block mode an empty list allows everything.
				bool listed = Names.Count > 0 && Names.Contains(Utils.GetPrefabName(drop.gameObject));
				return White ? listed : (!listed);
			}
			catch (Exception ex)
			{
				PerfectUIPlugin.Log.LogWarning("Pickup filter failed: " + ex.Message);
				return true;
			}
		}

		/// <summary>
		/// Cache from shared item data to prefab name. Only non-null names are stored, so a lookup
		/// that fails before ObjectDB is ready is retried later.
		/// </summary>
		private static readonly Dictionary<ItemDrop.ItemData.SharedData, string> PrefabNames;

		internal static string PrefabOf(ItemDrop.ItemData item)
		{
			if (item == null || item.m_shared == null)
			{
				return null;
			}
			if (PrefabNames.TryGetValue(item.m_shared, out var name))
			{
				return name;
			}
			// Prefers the item's own drop prefab and falls back to an ObjectDB lookup by shared
			// data.
			GameObject prefab = ((!(item.m_dropPrefab != null)) ? ((ObjectDB.instance != null) ? ObjectDB.instance.GetItemPrefab(item.m_shared) : null) : item.m_dropPrefab);
			name = ((prefab != null) ? prefab.name : null);
			if (name != null)
			{
				PrefabNames[item.m_shared] = name;
			}
			return name;
		}

		/// <summary>
		/// True only for a listed item while an enabled blocklist is active; allowlist mode marks
		/// nothing.
		/// </summary>
		internal static bool Blacklisted(ItemDrop.ItemData item)
		{
			if (!ModConfig.PickupFilterOn.Value || item == null)
			{
				return false;
			}
			Load(Player.m_localPlayer);
			if (On && !White && Names.Count > 0)
			{
				return Names.Contains(PrefabOf(item) ?? "");
			}
			return false;
		}

		/// <summary>
		/// While the inventory is visible, compares the button's visibility with the config. When
		/// they agree only navigation is refreshed; otherwise Install adds, shows or hides the
		/// button.
		/// </summary>
		internal static void Tick()
		{
			if (!(Time.unscaledTime < _nextTick))
			{
				_nextTick = Time.unscaledTime + 0.5f;
				InventoryGui instance = InventoryGui.instance;
				if (!(instance == null) && InventoryGui.IsVisible() && !(instance.m_pvp == null))
				{
					// The button is looked up as a sibling of the PVP toggle in the same row.
					Transform button = instance.m_pvp.transform.parent.Find(ButtonName);
					bool shown = button != null && button.gameObject.activeSelf;
					if (shown == ModConfig.PickupFilterOn.Value)
					{
						Link(instance.m_pvp.transform.parent, button, shown);
						return;
					}
					try
					{
						Install(instance);
					}
					catch (Exception e)
					{
						PerfectUIPlugin.Log.LogError($"Pickup filter button failed: {e}");
						_nextTick = float.MaxValue;
					}
				}
			}
		}

		/// <summary>
		/// Wires explicit gamepad navigation so the filter sits between Achievements and PVP; with
		/// no shown button those two point at each other. Navigation is a struct, so each copy is
		/// edited and assigned back.
		/// </summary>
		private static void Link(Transform row, Transform button, bool on)
		{
			Selectable achievements = row.Find("Achievements")?.GetComponent<Selectable>();
			Selectable pvp = row.Find("PVP")?.GetComponent<Selectable>();
			Selectable filter = ((!(on && button != null)) ? null : button.GetComponent<Selectable>());
			if (!(achievements == null) && !(pvp == null))
			{
				Navigation achievementsNav = achievements.navigation;
				Navigation pvpNav = pvp.navigation;
				achievementsNav.selectOnRight = ((filter != null) ? filter : pvp);
				pvpNav.selectOnLeft = ((filter != null) ? filter : achievements);
				achievements.navigation = achievementsNav;
				pvp.navigation = pvpNav;
				if (!(filter == null))
				{
					Navigation filterNav = filter.navigation;
					filterNav.mode = Navigation.Mode.Explicit;
					filterNav.selectOnLeft = achievements;
					filterNav.selectOnRight = pvp;
					filter.navigation = filterNav;
				}
			}
		}

		/// <summary>
		/// Restores direct Achievements to PVP navigation when the plugin unloads.
		/// </summary>
		internal static void Unlink()
		{
			InventoryGui instance = InventoryGui.instance;
			if (!(instance == null) && !(instance.m_pvp == null))
			{
				Link(instance.m_pvp.transform.parent, null, on: false);
			}
		}

		/// <summary>
		/// Clones the Achievements button so the new button shares its look. The click event is
		/// replaced so listeners copied from the template do not fire. The row is then re-centred.
		/// </summary>
		private static void Install(InventoryGui gui)
		{
			Transform row = ((gui.m_pvp != null) ? gui.m_pvp.transform.parent : null);
			Transform achievements = ((row != null) ? row.Find("Achievements") : null);
			if (!(achievements == null))
			{
				Transform filter = row.Find(ButtonName);
				bool on = ModConfig.PickupFilterOn.Value;
				if (filter == null & on)
				{
					GameObject clone = Object.Instantiate<GameObject>(achievements.gameObject, row, false);
					clone.name = ButtonName;
					JALVATOR.PerfectUI.Look.Revert.Own(clone);
					Button button = clone.GetComponent<Button>();
					button.onClick = new Button.ButtonClickedEvent();
					button.onClick.AddListener(delegate
					{
						JALVATOR.PerfectUI.Windows.PickupFilterScreen.Open(gui);
					});
					Image icon = clone.transform.Find("Image")?.GetComponent<Image>();
					if ((object)icon != null)
					{
						icon.sprite = Shapes.Funnel;
						icon.preserveAspect = true;
						((RectTransform)icon.transform).sizeDelta = new Vector2(54f, 54f);
					}
					UITooltip tooltip = clone.GetComponent<UITooltip>();
					if ((object)tooltip != null)
					{
						tooltip.m_text = Translations.Get(Translations.Key.PickupFilter);
					}
					filter = clone.transform;
				}
				if (filter != null && filter.gameObject.activeSelf != on)
				{
					filter.gameObject.SetActive(on);
				}
				Link(row, filter, on);
				// Buttons are spaced evenly around x = 0. Shown: six slots at 88 give (slot - 2.5)
				// * 88 = -220, -132, -44, 44, 132, 220. Hidden: five slots at 100 give -200, -100,
				// 0, 100, 200.
				float spacing = (on ? 88f : 100f);
				int slots = (on ? Row.Length : (Row.Length - 1));
				int slot = 0;
				foreach (string name in Row)
				{
					// The hidden button is skipped without advancing slot, so the other five close
					// the gap.
					if (!(name == ButtonName) || on)
					{
						if (row.Find(name) is RectTransform rect)
						{
							float x = ((float)slot - ((float)slots - 1f) / 2f) * spacing;
							// Buttons already in place are left untouched.
							if (!Mathf.Approximately(rect.anchoredPosition.x, x))
							{
								if (name != ButtonName)
								{
									JALVATOR.PerfectUI.Look.Revert.Touch(rect);
								}
								rect.anchoredPosition = new Vector2(x, rect.anchoredPosition.y);
							}
						}
						slot++;
					}
				}
			}
		}

		private static readonly Color MarkColor;

		private static readonly Color MarkLine;

		/// <summary>
		/// Per grid, the marks made active on its last redraw, so stale ones can be hidden next
		/// time.
		/// </summary>
		private static readonly Dictionary<InventoryGrid, List<GameObject>> Marked;

		/// <summary>
		/// Scratch list cleared and reused on each redraw to avoid allocating.
		/// </summary>
		private static readonly List<GameObject> MarkNow;

		[HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
		private static class MarkPatch
		{
			/// <summary>
			/// After each grid redraw, gathers marks for blocklisted items, hides last pass's marks
			/// that are not in that set, shows the new ones, then stores the set for the next pass.
			/// </summary>
			private static void Postfix(InventoryGrid __instance)
			{
				try
				{
					List<GameObject> marks;
					if (!Marked.TryGetValue(__instance, out marks))
					{
						Marked[__instance] = marks = new List<GameObject>();
					}
					MarkNow.Clear();
					Inventory inventory = __instance.m_inventory;
					if (inventory != null && ModConfig.PickupFilterOn.Value)
					{
						Load(Player.m_localPlayer);
						if (On && !White && Names.Count > 0)
						{
							int width = inventory.GetWidth();
							int height = inventory.GetHeight();
							List<ItemDrop.ItemData> allItems = inventory.GetAllItems();
							for (int i = 0; i < allItems.Count; i++)
							{
								ItemDrop.ItemData itemData = allItems[i];
								// Items whose row is past the grid height have no element and are
								// skipped.
								if (!(itemData.m_gridPos.y >= height) && Names.Contains(PrefabOf(itemData) ?? ""))
								{
									InventoryElement element = __instance.GetElement(itemData.m_gridPos.x, itemData.m_gridPos.y, width);
									if (element != null)
									{
										MarkNow.Add(Mark(element));
									}
								}
							}
						}
					}
					for (int j = 0; j < marks.Count; j++)
					{
						if (marks[j] != null && !MarkNow.Contains(marks[j]))
						{
							marks[j].SetActive(false);
						}
					}
					for (int k = 0; k < MarkNow.Count; k++)
					{
						if (!MarkNow[k].activeSelf)
						{
							MarkNow[k].SetActive(true);
						}
					}
					marks.Clear();
					marks.AddRange(MarkNow);
				}
				catch (Exception e)
				{
					if (!_markFailed)
					{
						PerfectUIPlugin.Log.LogWarning($"Pickup filter mark failed: {e}");
					}
					_markFailed = true;
				}
			}

			/// <summary>
			/// Reuses a mark already under the element; otherwise builds a dark rounded panel with
			/// a red outline. It is placed first among the children so it renders beneath them, and
			/// it is returned inactive for the Postfix to switch on.
			/// </summary>
			private static GameObject Mark(InventoryElement element)
			{
				Transform existing = element.transform.Find(MarkName);
				if (existing != null)
				{
					return existing.gameObject;
				}
				RectTransform mark = JALVATOR.PerfectUI.Look.Ui.Stretch(JALVATOR.PerfectUI.Look.Ui.Rect(MarkName, element.transform), 2f, 2f, 2f, 2f);
				mark.SetAsFirstSibling();
				JALVATOR.PerfectUI.Look.Revert.Own(mark.gameObject);
				JALVATOR.PerfectUI.Look.Widgets.RoundedImage(mark, MarkColor, 6f, false);
				Image outline = JALVATOR.PerfectUI.Look.Ui.Image(JALVATOR.PerfectUI.Look.Ui.Stretch(JALVATOR.PerfectUI.Look.Ui.Rect("Outline", mark), 0f, 0f, 0f, 0f), JALVATOR.PerfectUI.Look.Sprites.RoundedOutline, MarkLine, false);
				outline.pixelsPerUnitMultiplier = 2f;
				outline.raycastTarget = false;
				mark.gameObject.SetActive(false);
				return mark.gameObject;
			}
		}

		[HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new Type[] { typeof(int) })]
		private static class TooltipPatch
		{
			// Appends a red note to blocklisted item tooltips with the configured shortcut, or "-"
			// when no key is set.
			private static void Postfix(ItemDrop.ItemData __instance, ref string __result)
			{
				try
				{
					if (Blacklisted(__instance))
					{
						KeyboardShortcut key = ModConfig.PickupBlackKey.Value;
						string text = Translations.Get(Translations.Key.PickupInBlacklist).Replace("{0}", (key.MainKey != KeyCode.None) ? key.ToString() : "-");
						__result = __result + "\n\n<color=#EB4A3A>" + text + "</color>";
					}
				}
				catch (Exception e)
				{
					if (!_markFailed)
					{
						PerfectUIPlugin.Log.LogWarning($"Pickup filter tooltip failed: {e}");
					}
					_markFailed = true;
				}
			}
		}

		[HarmonyPatch(typeof(Player), "AutoPickup")]
		private static class AutoPickupPatch
		{
			/// <summary>
			/// Replaces each ldfld of m_autoPickup with a static call to AutoPickup. The ItemDrop
			/// already on the stack becomes the argument and the bool result takes the field's
			/// place, so the stack stays balanced. Labels and exception blocks move to the call so
			/// branches still land on it. A count other than one is logged but still applied.
			/// </summary>
			private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
			{
				FieldInfo flag = AccessTools.Field(typeof(ItemDrop), "m_autoPickup");
				MethodInfo ours = AccessTools.Method(typeof(PickupFilter), "AutoPickup", null, null);
				int replaced = 0;
				foreach (CodeInstruction item in code)
				{
					if (item.opcode == OpCodes.Ldfld)
					{
						FieldInfo fieldInfo = item.operand as FieldInfo;
						if (fieldInfo != null && fieldInfo == flag)
						{
							replaced++;
							CodeInstruction codeInstruction = new CodeInstruction(OpCodes.Call, ours);
							item.MoveLabelsTo(codeInstruction);
							codeInstruction.blocks = item.blocks;
							yield return codeInstruction;
							continue;
						}
					}
					yield return item;
				}
				if (replaced != 1)
				{
					PerfectUIPlugin.Log.LogWarning($"Pickup filter: Player.AutoPickup read ItemDrop.m_autoPickup {replaced} times, not once");
				}
			}
		}

		[HarmonyPatch(typeof(InventoryGui), "Show")]
		private static class ShowPatch
		{
			/// <summary>
			/// Installs when the inventory opens so the button appears without waiting for Tick.
			/// </summary>
			private static void Postfix(InventoryGui __instance)
			{
				try
				{
					Install(__instance);
				}
				catch (Exception e)
				{
					PerfectUIPlugin.Log.LogError($"Pickup filter button failed: {e}");
				}
			}
		}

		[HarmonyPatch(typeof(InventoryGui), "Hide")]
		private static class HidePatch
		{
			/// <summary>
			/// Closes the filter screen together with the inventory.
			/// </summary>
			private static void Postfix()
			{
				JALVATOR.PerfectUI.Windows.PickupFilterScreen.Close();
			}
		}

		/// <summary>
		/// Left-to-right order of the inventory row, used for layout.
		/// </summary>
		private static readonly string[] Row;

		static PickupFilter()
		{
			Names = new HashSet<string>();
			PrefabNames = new Dictionary<ItemDrop.ItemData.SharedData, string>();
			MarkColor = new Color(0f, 0f, 0f, 0.62f);
			MarkLine = new Color(0.92f, 0.2f, 0.16f, 1f);
			Marked = new Dictionary<InventoryGrid, List<GameObject>>();
			MarkNow = new List<GameObject>();
			Row = new string[6] { "Texts", "Skills", "Trophies", "Achievements", ButtonName, "PVP" };
		}
	}
	/// <summary>
	/// When the pin name box is closed with text in it, commits the text through OnPinTextEntered
	/// and skips the original method. _inside lets any nested HidePinTextInput call made during the
	/// commit run the original method.
	/// </summary>
	[HarmonyPatch(typeof(Minimap), "HidePinTextInput")]
	internal static class PinNameKeep
	{
		private static bool _inside = false;

		private static bool Prefix(Minimap __instance)
		{
			if (_inside || !ModConfig.KeepPinName.Value)
			{
				return true;
			}
			try
			{
				Minimap.PinData namePin = __instance.m_namePin;
				string text = ((!(__instance.m_nameInput != null)) ? null : __instance.m_nameInput.text);
				// Empty text, no pin being named, or a pin no longer in the map's list falls back
				// to the original behaviour.
				if (namePin == null || string.IsNullOrWhiteSpace(text) || !__instance.m_pins.Contains(namePin))
				{
					return true;
				}
				_inside = true;
				__instance.OnPinTextEntered(text);
				return false;
			}
			catch (Exception e)
			{
				PerfectUIPlugin.Log.LogError($"Keeping a pin's name failed: {e}");
				return true;
			}
			finally
			{
				// Cleared in finally so an exception cannot leave the guard set.
				_inside = false;
			}
		}
	}
	[BepInPlugin("jalvator.perfectui", "JALVATOR.PerfectUI", "0.4.4")]
	[BepInProcess("valheim.exe")]
	public sealed class PerfectUIPlugin : BaseUnityPlugin
	{
		internal static ManualLogSource Log = null;

		private Harmony _harmony;

		/// <summary>
		/// Log is set first so later steps can log, and config is bound before patches read it.
		/// After patching, an inventory that is already open is redrawn.
		/// </summary>
		private void Awake()
		{
			Log = Logger;
			ModConfig.Bind(Config);
			EquipmentEffects.Init(Config);
			string missing = Translations.Check();
			if (missing != null)
			{
				Log.LogWarning(missing);
			}
			Application.quitting += OnQuitting;
			_harmony = new Harmony("jalvator.perfectui");
			_harmony.PatchAll(Assembly.GetExecutingAssembly());
			ClearEverywhere.Scan();
			RefreshOpenPanel();
		}

		/// <summary>
		/// Lets OnDestroy skip UI teardown when the game is exiting.
		/// </summary>
		private static void OnQuitting()
		{
			JALVATOR.PerfectUI.Look.Revert.Quitting = true;
		}

		private void Update()
		{
			Pins.PinHost.Ensure();
			RoomPanel.Ensure();
			BuildComfort.Tick();
			CenterMessage.Ensure();
			CenterMessage.Tick();
			Compass.Ensure();
			MapClock.Ensure();
			MapWeather.Ensure();
			MapWeather.Tick();
			MapDistance.Ensure();
			MapOpen.Tick();
			AmmoBelow.Tick();
			QuickSlotsUnderMap.Tick();
			Pins.TrophyTrack.Tick();
			PickupFilter.Tick();
			InventoryKeys.Tick();
			CrosshairTurn.Tick();
			PortalView.Tick();
			CookingWindow.Tick();
			AssetUnload.Tick();
			BackgroundSave.Tick();
			EquipmentEffects.Tick();
			ItemLinks.Tick();
			// The windows' lit materials follow the clock: full night at midnight, none from six to six.
			JALVATOR.PerfectUI.Look.Lit.Night((EnvMan.instance != null) ? Mathf.Clamp01(Mathf.Cos(EnvMan.instance.GetDayFraction() * 2f * (float)Math.PI)) : 0f);
			// After one failure the trophy zone is skipped for the rest of the session.
			if (_zoneFailed)
			{
				return;
			}
			try
			{
				if (ModConfig.TrophyZoneOnMap.Value)
				{
					Pins.TrophyZone.Tick();
				}
				else if (!_zoneCleared)
				{
					Pins.TrophyZone.Remove();
					_zoneCleared = true;
				}
				if (ModConfig.TrophyZoneOnMap.Value)
				{
					_zoneCleared = false;
				}
			}
			catch (Exception e)
			{
				_zoneFailed = true;
				Log.LogError($"Trophy zone on the map failed: {e}");
			}
		}

		private bool _zoneFailed = false;

		private bool _zoneCleared = false;

		/// <summary>
		/// Unhooks, unpatches and finishes background saving in every case. The UI restore below is
		/// skipped while quitting, and any failure in it is logged.
		/// </summary>
		private void OnDestroy()
		{
			Application.quitting -= OnQuitting;
			_harmony?.UnpatchSelf();
			BackgroundSave.Finish();
			if (JALVATOR.PerfectUI.Look.Revert.Quitting)
			{
				return;
			}
			try
			{
				FilterUi.Reset();
				FilterUi.Destroy();
				GroupList.DestroyAll();
				CraftAmount.Remove();
				Pins.PinButton.Remove();
				Pins.PinHost.Remove();
				Pins.TrophyZone.Remove();
				AutoRepair.Remove();
				BuildMarks.Remove();
				Pins.BuildPinButton.Remove();
				Pins.CalculatorTab.Remove();
				TeleportFx.Reset();
				PortalView.Remove();
				BuildComfort.Remove();
				CenterMessage.Remove();
				PickupFeed.Remove();
				Compass.Remove();
				MapClock.Remove();
				MapWeather.Remove();
				MapDistance.Remove();
				MapOpen.Remove();
				AmmoBelow.Remove();
				ClearEverywhere.Remove();
				QuickSlotsUnderMap.Remove();
				Pins.TrophyTrack.Remove();
				PickupFilter.Unlink();
				CookingWindow.Remove();
				EnemyBars.Remove();
				DamageNumbers.Reset();
				// Open ask windows are found by scene search and destroyed.
				JALVATOR.PerfectUI.Windows.WindowKit.AskWindow[] askWindows = Object.FindObjectsByType<JALVATOR.PerfectUI.Windows.WindowKit.AskWindow>(FindObjectsSortMode.None);
				foreach (JALVATOR.PerfectUI.Windows.WindowKit.AskWindow askWindow in askWindows)
				{
					Object.Destroy(askWindow.gameObject);
				}
				RefreshOpenPanel();
				JALVATOR.PerfectUI.Look.Revert.All();
			}
			catch (Exception e)
			{
				Log.LogError($"Unload failed, restart the game for a clean UI: {e}");
			}
		}

		/// <summary>
		/// Only redraws when the inventory is shown.
		/// </summary>
		private static void RefreshOpenPanel()
		{
			if (InventoryGui.instance != null && InventoryGui.IsVisible())
			{
				InventoryGui.instance.UpdateCraftingPanel(false);
			}
		}
	}
}
