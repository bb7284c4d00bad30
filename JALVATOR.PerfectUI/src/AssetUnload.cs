/*
 * Holds back the game's periodic unloading of unused assets and runs it when the stall will not be
 * seen. Once 20 minutes have passed since the last unload, it waits for the pause menu or a fully
 * opaque teleport loading screen. If a periodic check was held and two hours have passed, an open
 * inventory or map also counts. The condition must last 0.4 s in a row before the unload runs.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace JALVATOR.PerfectUI
{
    internal static class AssetUnload
    {
        private const double Every = 60d * 20d;

        private const double LastResort = 60d * 120d;

        // How long the picture has to be unchanged before the pause counts.
        private const float Settle = 0.4f;

        private static bool _held;

        private static float _hiddenFor;

        internal static void Tick()
        {
            Game game = Game.instance;
            if (game == null || !ModConfig.HideAssetUnload.Value) { _hiddenFor = 0f; return; }

            double since = (DateTime.Now - game.m_lastCollectResources).TotalSeconds;
            if (since < Every) { _held = false; _hiddenFor = 0f; return; }

            Player player = Player.m_localPlayer;
            bool hidden = player != null && Hidden(player);
            // Needs _held, which only the skipped periodic check sets, so this fallback never
            // fires without one.
            bool forced = _held && since >= LastResort && player != null && Quiet();
            if (!hidden && !forced) { _hiddenFor = 0f; return; }

            // Accumulated across ticks and reset whenever the condition drops, so only continuous
            // time counts.
            _hiddenFor += Time.unscaledDeltaTime;
            if (_hiddenFor < Settle) return;
            _hiddenFor = 0f;
            _held = false;
            try { game.CollectResources(false); }
            catch (Exception error) { PerfectUIPlugin.Log.LogWarning("Unloading unused assets failed: " + error.Message); }
        }

        private static bool Hidden(Player player)
        {
            if (Menu.IsVisible()) return true;

            Hud hud = Hud.instance;
            return player.IsTeleporting() && hud != null && hud.m_loadingScreen != null
                && hud.m_loadingScreen.gameObject.activeInHierarchy && hud.m_loadingScreen.alpha >= 0.99f;
        }

        private static bool Quiet()
        {
            return InventoryGui.IsVisible() || Minimap.IsOpen();
        }

        [HarmonyPatch(typeof(Game), nameof(Game.CollectResourcesCheckPeriodic))]
        private static class Periodic
        {
            private static bool Prefix()
            {
                if (!ModConfig.HideAssetUnload.Value || Player.m_localPlayer == null) return true;
                _held = true;
                return false;
            }
        }
    }
}
