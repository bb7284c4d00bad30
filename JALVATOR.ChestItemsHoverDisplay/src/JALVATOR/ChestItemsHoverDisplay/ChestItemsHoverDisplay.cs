/*
 * Registers the plugin's settings and patches the HUD so that, each frame, the contents of a
 * hovered chest, wagon or armor stand can be previewed in a panel. The Harmony postfix on
 * Hud.UpdateCrosshair drives it all. It checks the master toggle, open windows and the hold key.
 * It then resolves the hovered object, checks access and binds one of two reused sources before
 * showing it. The panel is built lazily under the HUD root and held in a static field shared with
 * OnDestroy. Any exception is logged once and hides the panel.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace JALVATOR.ChestItemsHoverDisplay
{
    /// <summary>
    /// The soft dependency makes BepInEx load this plugin after EpicLootHost's plugin when that is
    /// installed, while still loading it when it is not.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(EpicLootHost.Guid, BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = BuildInfo.Guid;
        public const string PluginName = BuildInfo.Name;
        public const string PluginVersion = BuildInfo.Version;

        internal static ManualLogSource Log;
        internal static Plugin Instance;
        /// <summary>
        /// Built on first use by GetOrCreatePanel; set back to null in OnDestroy.
        /// </summary>
        internal static HoverInventoryPanel Panel;

        internal static ConfigEntry<bool> CfgEnabled;
        internal static ConfigEntry<int> CfgCellSize;
        internal static ConfigEntry<int> CfgMaxScreenPercent;
        internal static ConfigEntry<bool> CfgHideWhenEmpty;
        internal static ConfigEntry<bool> CfgRespectPrivateChests;
        internal static ConfigEntry<KeyboardShortcut> CfgHoldKey;
        internal static ConfigEntry<PanelPosition> CfgPosition;
        internal static ConfigEntry<int> CfgDistance;
        internal static ConfigEntry<bool> CfgShowFillCount;
        internal static ConfigEntry<bool> CfgShowDurability;
        internal static ConfigEntry<bool> CfgShowQuality;
        // Hold key, cached on setting change.
        internal static int SettingsVersion;
        /// <summary>
        /// Copied from CfgHoldKey by CacheHoldKey, so per-frame polling reads plain arrays instead
        /// of the config entry; HoldMain of None means no key is required.
        /// </summary>
        internal static KeyCode[] HoldModifiers = Array.Empty<KeyCode>();
        internal static KeyCode HoldMain = KeyCode.None;

        /// <summary>
        /// Patches under PluginGuid, which lets UnpatchSelf in OnDestroy remove exactly these
        /// patches.
        /// </summary>
        private Harmony _harmony;

        /// <summary>
        /// The order matters: MigrateVerticalOffset writes CfgPosition and CfgDistance, so both
        /// must already be bound; CacheHoldKey runs once before its change handler exists; PatchAll
        /// comes last so the postfix never sees unbound config entries.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;

            CfgEnabled = Config.Bind("Display", "Enabled", true,
                "Master toggle for the hover inventory panel.");
            CfgCellSize = Config.Bind("Display", "CellSize", 40,
                new ConfigDescription("Pixel size of each grid cell. Big chests use smaller cells to stay within MaxScreenPercent.",
                    new AcceptableValueRange<int>(24, 96)));
            CfgMaxScreenPercent = Config.Bind("Display", "MaxScreenPercent", 50,
                new ConfigDescription("The panel never gets wider or taller than this share of the screen; cells shrink to fit.",
                    new AcceptableValueRange<int>(20, 100)));
            CfgHideWhenEmpty = Config.Bind("Display", "HideWhenEmpty", true,
                "Hide the panel when the hovered container is empty.");
            CfgRespectPrivateChests = Config.Bind("Display", "RespectPrivateChests", true,
                "Hide preview for private chests the local player cannot access, or chests inside wards the local player is not permitted in.");
            CfgHoldKey = Config.Bind("Display", "HoldKeyToShow", KeyboardShortcut.Empty,
                "Optional key (or key combination) that must be held to show the panel. Empty / None = always show while hovering.");
            CfgPosition = Config.Bind("Display", "Position", PanelPosition.Below,
                "Where the panel sits: Below / Above / Left of the crosshair (Distance away), or UnderHoverText - right under the object's name and key hints, which the game draws right of the crosshair.");
            CfgDistance = Config.Bind("Display", "Distance", 80,
                new ConfigDescription("Pixels between the crosshair and the near edge of the panel (Below, Above, Left).",
                    new AcceptableValueRange<int>(0, 600)));
            CfgShowFillCount = Config.Bind("Display", "ShowFillCount", true,
                "Show how many slots are used next to the name, e.g. 12/32.");
            CfgShowDurability = Config.Bind("Display", "ShowDurability", true,
                "Show the durability bar of worn items, as in the inventory.");
            CfgShowQuality = Config.Bind("Display", "ShowQuality", true,
                "Show the quality level of items that can be upgraded, as in the inventory.");

            MigrateVerticalOffset();

            CacheHoldKey();
            EpicLootHost.Setup();
            CfgHoldKey.SettingChanged += (_, _) => CacheHoldKey();
            // Any setting change, the hold key included, bumps this counter.
            Config.SettingChanged += (_, _) => SettingsVersion++;

            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll(typeof(Plugin).Assembly);
        }

        // VerticalOffset (signed pixels) is replaced by Position + Distance (unsigned).
        private void MigrateVerticalOffset()
        {
            // Binding with the old default reads whatever value the file still stores. -80 means
            // Below at distance 80, which the new defaults already give, so it is left alone. For
            // example, 120 becomes Above and 120, and -700 becomes Below with the distance clamped
            // to 600.
            ConfigEntry<int> old = Config.Bind("Display", "VerticalOffset", -80, "Replaced by Position and Distance.");
            int value = old.Value;
            // Removes the old entry so that only Position and Distance remain when the config is
            // saved below.
            Config.Remove(old.Definition);
            if (value != -80)
            {
                CfgPosition.Value = value > 0 ? PanelPosition.Above : PanelPosition.Below;
                CfgDistance.Value = Mathf.Clamp(Mathf.Abs(value), 0, 600);
            }
            Config.Save();
        }

        /// <summary>
        /// An empty shortcut has MainKey None, which HoldKeyAllows treats as always show.
        /// </summary>
        private static void CacheHoldKey()
        {
            KeyboardShortcut shortcut = CfgHoldKey.Value;
            HoldMain = shortcut.MainKey;
            HoldModifiers = shortcut.Modifiers.ToArray();
        }

        private void OnDestroy()
        {
            _harmony?.UnpatchSelf();
            if (Panel != null)
            {
                // Destroys the wrapper root made in GetOrCreatePanel, not only the panel, so
                // nothing is left under the HUD.
                Destroy(Panel.transform.parent.gameObject);
            }
            Panel = null;
        }

        /// <summary>
        /// Returns null while the HUD does not exist; Run then simply skips that frame and retries
        /// on the next. SetAsFirstSibling makes the zero-size, centered root draw before the HUD's
        /// other children, so the game's own HUD draws over the panel.
        /// </summary>
        internal static HoverInventoryPanel GetOrCreatePanel()
        {
            if (Panel != null)
            {
                return Panel;
            }
            if (Hud.instance == null || Hud.instance.m_rootObject == null)
            {
                return null;
            }
            GameObject hoverRoot = new GameObject("JALVATOR_HoverInventoryPanel", typeof(RectTransform));
            RectTransform hoverRect = (RectTransform)hoverRoot.transform;
            hoverRect.SetParent(Hud.instance.m_rootObject.transform, false);
            hoverRect.SetAsFirstSibling();
            hoverRect.anchorMin = new Vector2(0.5f, 0.5f);
            hoverRect.anchorMax = new Vector2(0.5f, 0.5f);
            hoverRect.pivot = new Vector2(0.5f, 0.5f);
            hoverRect.sizeDelta = Vector2.zero;
            hoverRect.anchoredPosition = Vector2.zero;

            GameObject panelObject = new GameObject("Panel", typeof(RectTransform));
            panelObject.transform.SetParent(hoverRect, false);
            Panel = panelObject.AddComponent<HoverInventoryPanel>();
            return Panel;
        }
    }

    // Runs at the end of Hud.UpdateCrosshair, after the game's own HoverText logic.
    [HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
    internal static class HudUpdateCrosshairPatch
    {
        /// <summary>
        /// The last hovered object; Resolve runs its GetComponentInParent lookups only when this
        /// changes.
        /// </summary>
        private static GameObject s_lastHover;
        private static Container s_hoverContainer;
        private static Vagon s_hoverVagon;
        private static ArmorStand s_hoverStand;

        /// <summary>
        /// A target's access result is reused for this long before PrivateArea and the chest's own
        /// check run again.
        /// </summary>
        private const float AccessRecheckSeconds = 0.5f;

        private static UnityEngine.Object s_accessTarget;
        private static bool s_accessOk;
        private static float s_accessRecheckAt;

        /// <summary>
        /// Set after the first failure, so later failures are swallowed silently.
        /// </summary>
        private static bool s_errorLogged;

        /// <summary>
        /// Harmony fills player from the patched method's parameter of the same name. Exceptions
        /// are caught here so the game's crosshair update is not broken; Hide has its own try so a
        /// second failure cannot escape either.
        /// </summary>
        private static void Postfix(Player player)
        {
            try
            {
                Run(player);
            }
            catch (Exception e)
            {
                if (!s_errorLogged)
                {
                    s_errorLogged = true;
                    Plugin.Log.LogError($"The hover preview failed and is hidden (further errors are not logged): {e}");
                }
                try
                {
                    if (Plugin.Panel != null)
                    {
                        Plugin.Panel.Hide();
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        private static void Run(Player player)
        {
            // The && chain short-circuits, so Pick and its access checks run only when the panel
            // is enabled, no window is open and the hold key allows it.
            HoverSource source = player != null
                && Plugin.CfgEnabled.Value
                && !IsWindowOpen()
                && HoldKeyAllows()
                ? Pick(player)
                : null;

            if (source == null)
            {
                // Hides an existing panel but never creates one just to hide it.
                if (Plugin.Panel != null)
                {
                    Plugin.Panel.Hide();
                }
                return;
            }
            HoverInventoryPanel panel = Plugin.GetOrCreatePanel();
            if (panel != null)
            {
                panel.Show(source);
            }
        }

        /// <summary>
        /// A container, including a wagon's, takes precedence over an armor stand. Null is returned
        /// when nothing applies, access is denied, or Bind reports it cannot bind.
        /// </summary>
        private static HoverSource Pick(Player player)
        {
            GameObject hovering = player.GetHoverObject();
            if (hovering == null)
            {
                return null;
            }
            Resolve(hovering);

            if (s_hoverContainer != null)
            {
                // Reads the container's private m_nview through the cached field reference.
                ZNetView nview = s_containerNView(s_hoverContainer);
                if (nview == null || !nview.IsValid() || !HasAccess(s_hoverContainer, s_hoverContainer, player))
                {
                    return null; // an invalid chest, or a chest this player may not open
                }
                // A wagon's chest is shown under the wagon's name.
                string name = s_hoverVagon != null ? s_hoverVagon.m_name : s_hoverContainer.m_name;
                return s_containerSource.Bind(s_hoverContainer, name) ? s_containerSource : null;
            }
            if (s_hoverStand != null)
            {
                // An armor stand has no container, so only the ward check in HasAccess applies.
                return HasAccess(s_hoverStand, null, player) && s_standSource.Bind(s_hoverStand)
                    ? s_standSource
                    : null;
            }
            return null;
        }

        private static bool HoldKeyAllows()
        {
            // With no main key configured, modifiers are ignored and the panel always shows.
            if (Plugin.HoldMain == KeyCode.None)
            {
                return true;
            }
            // Without ZInput no key can be read, so a required hold key counts as not held.
            if (ZInput.instance == null || !Held(Plugin.HoldMain))
            {
                return false;
            }
            foreach (KeyCode modifier in Plugin.HoldModifiers)
            {
                if (!Held(modifier))
                {
                    return false;
                }
            }
            return true;
        }

        // Polls through ZInput; the two side mouse buttons are swapped to match its numbering.
        private static bool Held(KeyCode code)
        {
            KeyCode mapped = ForZInput(code);
            bool mappable = mapped >= KeyCode.Mouse0 && mapped <= KeyCode.Mouse6
                || ZInput.TryKeyCodeToKey(mapped, out UnityEngine.InputSystem.Key key) && key != UnityEngine.InputSystem.Key.None;
            return mappable && ZInput.GetKey(mapped, false);
        }

        /// <summary>
        /// Swaps only Mouse3 and Mouse4; every other code passes through unchanged.
        /// </summary>
        private static KeyCode ForZInput(KeyCode key)
        {
            switch (key)
            {
                case KeyCode.Mouse4:
                    return KeyCode.Mouse3;
                case KeyCode.Mouse3:
                    return KeyCode.Mouse4;
                default:
                    return key;
            }
        }

        // The game hides the hover text while menus/windows are open, so the preview should too.
        private static bool IsWindowOpen()
        {
            return InventoryGui.IsVisible()
                || Minimap.IsOpen()
                || Menu.IsVisible()
                || StoreGui.IsVisible()
                || TextInput.IsVisible()
                || Console.IsVisible()
                || UnifiedPopup.IsVisible()
                || Hud.IsPieceSelectionVisible()
                || Hud.InRadial()
                || PlayerCustomizaton.IsBarberGuiVisible()
                || GameCamera.InFreeFly()
                || TextViewer.instance != null && TextViewer.instance.IsVisible();
        }

        /// <summary>
        /// Recomputes the three hover fields only when the hovered object changes; otherwise the
        /// previous results stay in place.
        /// </summary>
        private static void Resolve(GameObject hovering)
        {
            if (hovering == s_lastHover)
            {
                return;
            }
            s_lastHover = hovering;

            s_hoverVagon = hovering.GetComponentInParent<Vagon>();
            s_hoverContainer = hovering.GetComponentInParent<Container>();
            if (s_hoverContainer == null && s_hoverVagon != null)
            {
                // A wagon's chest hovers as the wagon body; use the wagon's own container.
                s_hoverContainer = s_hoverVagon.m_container;
            }
            // An armor stand is searched for only when no container was found.
            s_hoverStand = s_hoverContainer == null ? hovering.GetComponentInParent<ArmorStand>() : null;
        }

        /// <summary>
        /// Returns true without any checks when RespectPrivateChests is off. Otherwise the result
        /// is cached per target for half a second of unscaled time. For example, hovering the same
        /// chest at 10.0 s and 10.3 s reuses the first answer, while a different target is checked
        /// at once. A missing container or missing delegate skips the chest's own check, leaving
        /// only the ward check.
        /// </summary>
        private static bool HasAccess(Component target, Container container, Player player)
        {
            if (!Plugin.CfgRespectPrivateChests.Value)
            {
                return true;
            }

            // Unscaled time keeps the recheck interval unaffected by the game's time scale.
            float now = Time.unscaledTime;
            if (target == s_accessTarget && now < s_accessRecheckAt)
            {
                return s_accessOk;
            }
            s_accessTarget = target;
            s_accessRecheckAt = now + AccessRecheckSeconds;

            bool canOpen = container == null || s_checkAccess == null || s_checkAccess(container, player.GetPlayerID());
            s_accessOk = canOpen && PrivateArea.CheckAccess(target.transform.position, 0f, false, false);
            return s_accessOk;
        }

        // Container.CheckAccess(long), looked up once.
        private static readonly Func<Container, long, bool> s_checkAccess = AccessTools.MethodDelegate<Func<Container, long, bool>>(
            AccessTools.Method(typeof(Container), nameof(Container.CheckAccess), new[] { typeof(long) }));

        /// <summary>
        /// Reads the private m_nview field of Container without reflection on every call.
        /// </summary>
        private static readonly AccessTools.FieldRef<Container, ZNetView> s_containerNView =
            AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");

        // Source objects reused across frames.
        private static readonly ContainerSource s_containerSource = new ContainerSource();
        /// <summary>
        /// Pick hands the panel these same instances each time, rebound to the current target by
        /// Bind.
        /// </summary>
        private static readonly ArmorStandSource s_standSource = new ArmorStandSource();
    }
}
