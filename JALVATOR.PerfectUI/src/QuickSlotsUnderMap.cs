using System.Collections.Generic;
using UnityEngine;

namespace JALVATOR.PerfectUI
{
    /// <summary>
    /// Keeps this mod's quick-slot elements under the large map: any of them that sits at or
    /// after the map's branch of the HUD is moved to just after the gamepad root.
    /// </summary>
    internal static class QuickSlotsUnderMap
    {
        private const string Prefix = "JALVATOR_QuickSlot";
        private static float _next;
        // Each slot moved, with the sibling it stood after before its first move, in the order of the first moves.
        private static readonly List<(Transform slot, Transform after)> _moved = new List<(Transform, Transform)>();

        internal static void Tick()
        {
            // Checked at most twice a second of real time, so a paused or slowed game still
            // checks.
            if (!ModConfig.QuickSlotsUnderMap.Value || Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 0.5f;
            Hud hud = Hud.instance;
            Minimap map = Minimap.instance;
            Transform gamepad = hud != null && hud.m_gpRoot != null ? hud.m_gpRoot : null;
            Transform player = gamepad != null ? gamepad.parent : null;
            if (player == null || map == null || map.m_largeRoot == null) return;
            Transform anchor = map.m_largeRoot.transform;
            while (anchor != null && anchor.parent != player) anchor = anchor.parent;
            if (anchor == null) return;
            // Index of the map's branch among the player HUD's children; elements at or after it
            // draw over the map.
            int index = anchor.GetSiblingIndex();
            // Walks backwards so moving a child does not shift the children still to be visited.
            for (int i = player.childCount - 1; i >= 0; i--)
            {
                Transform child = player.GetChild(i);
                if (!child.name.StartsWith(Prefix) || child.GetSiblingIndex() < index) continue;
                if (!_moved.Exists(m => m.slot == child)) _moved.Add((child, player.GetChild(child.GetSiblingIndex() - 1)));
                child.SetSiblingIndex(gamepad.GetSiblingIndex() + 1);
                // Moving a child before the anchor shifts the anchor's index by one, so it is read
                // again.
                index = anchor.GetSiblingIndex();
            }
        }

        internal static void Remove()
        {
            // Slots go back in the reverse order of their first moves, so each goes back after the sibling it stood after; a slot sits
            // before that sibling here, so taking it out moves the sibling up by one.
            for (int i = _moved.Count - 1; i >= 0; i--)
                if (_moved[i].slot != null && _moved[i].after != null) _moved[i].slot.SetSiblingIndex(_moved[i].after.GetSiblingIndex());
            _moved.Clear();
        }
    }
}
