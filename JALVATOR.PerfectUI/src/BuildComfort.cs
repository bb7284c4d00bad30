/*
 * A custom tag id is placed in the usage-sorted piece list's tags and given a translated name.
 * Pieces for that tag come from Fill, which sorts comfort pieces by what ComfortRoom says placing
 * them would do. BuildUi patches stamp each piece button with a comfort chip coloured by that
 * judgement, and make the hovered piece's group members glow. Tick refreshes the chips once a
 * second while piece selection is visible. ComfortRoom.Update builds the room snapshot that
 * ComfortRoom.Of reads, so each caller refreshes it first. Every patch body runs through Guard,
 * which logs only the first exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JALVATOR.PerfectUI
{
    // Adds a comfort tab to the build menu, with chips showing each piece's comfort coloured by
    // what placing it would change.
    [HarmonyPatch]
    static class BuildComfort
    {
        // Custom tag id for the comfort tab.
        internal const int TagId = 9101;
        /// <summary>
        /// Latches after the first logged exception, so a failure that repeats each frame writes a
        /// single error.
        /// </summary>
        static bool _failed;
        static float _nextTick;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ByUsagePieceList), nameof(ByUsagePieceList.UpdateAvailableTags))]
        static void UpdateAvailableTags_Postfix(ByUsagePieceList __instance, PieceTable pieceTable)
        {
            Guard(() =>
            {
                // Removing first stops the tag from being added twice when tags are rebuilt, and
                // drops it when comfort is off or no piece qualifies.
                __instance.m_availableTags.Remove(TagId);
                if (!ModConfig.Comfort || pieceTable == null || !AnyComfort(pieceTable)) return;

                // Just after Furniture, otherwise at the end.
                int at = __instance.m_availableTags.Count;
                // The whole list is scanned and the last Furniture match wins; ids that do not
                // index m_usageTags are skipped. For tags [A, Furniture, B], at becomes 2 and the
                // comfort tab sits between Furniture and B.
                for (int i = 0; i < __instance.m_availableTags.Count; i++)
                {
                    int tag = __instance.m_availableTags[i];
                    if (tag < 0 || tag >= __instance.m_usageTags.Length) continue;
                    if (__instance.m_usageTags[tag] == Piece.UsageTagFlags.Furniture) at = i + 1;
                }
                __instance.m_availableTags.Insert(at, TagId);
            });
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(ByUsagePieceList), nameof(ByUsagePieceList.GetTagDisplayName))]
        static bool GetTagDisplayName_Prefix(ByUsagePieceList __instance, int index, ref string __result)
        {
            // Any other index falls through to the game's own naming.
            if (index < 0 || index >= __instance.m_availableTags.Count || __instance.m_availableTags[index] != TagId)
                return true;
            __result = Translations.Get(Translations.Key.ComfortTag);
            return false;
        }

        // The game knows nothing of this tag, so without this the tab stays empty.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ByUsagePieceList), "GetAvailablePiecesWithTag")]
        static bool GetAvailablePiecesWithTag_Prefix(int tagId, PieceTable pieceTable, IList<Piece> resultOut)
        {
            if (tagId != TagId) return true;
            try { Fill(pieceTable, resultOut); }
            catch (Exception e) { Log(e); }
            // Returns false even when Fill throws, so the game never handles this unknown tag
            // itself; the result may then be partly filled.
            return false;
        }

        static bool AnyComfort(PieceTable table)
        {
            foreach (Piece p in table.m_availablePieces)
                if (IsComfort(p)) return true;
            return false;
        }

        static bool IsComfort(Piece piece)
        {
            // Repair and remove tools are left out.
            return piece != null && piece.m_comfort > 0 && !piece.m_repairPiece && !piece.m_removePiece;
        }

        static void Fill(PieceTable table, IList<Piece> result)
        {
            if (table == null) return;
            Player player = Player.m_localPlayer;
            // Refresh the room unless it was computed just now.
            if (player != null) ComfortRoom.Update(player, false);

            Sorted.Clear();
            foreach (Piece piece in table.m_availablePieces)
                if (IsComfort(piece)) Sorted.Add(piece);
            // The order is Rank first, then comfort group, then higher comfort first, then
            // localized name ignoring case. Two Raise pieces in one group with comfort 2 and 1
            // list the 2 first.
            Sorted.Sort(delegate(Piece a, Piece b)
            {
                int ra = Rank(ComfortRoom.Of(a)), rb = Rank(ComfortRoom.Of(b));
                int bySort = ra.CompareTo(rb);
                if (bySort == 0) bySort = a.m_comfortGroup.CompareTo(b.m_comfortGroup);
                if (bySort == 0) bySort = b.m_comfort.CompareTo(a.m_comfort);
                return bySort != 0 ? bySort
                    : string.Compare(Localization.instance.Localize(a.m_name), Localization.instance.Localize(b.m_name), StringComparison.CurrentCultureIgnoreCase);
            });

            foreach (Piece p in Sorted) result.Add(p);
            Sorted.Clear();
        }

        // Raises first, then unlit pieces, then those that change nothing, then lower ones.
        static int Rank(ComfortRoom.Gain gain)
        {
            // Maps Raise to 0, Unlit to 1, Same to 2 and anything else (Lower) to 3.
            if (gain == ComfortRoom.Gain.Unlit) return 1;
            if (gain == ComfortRoom.Gain.Raise) return 0;
            return gain == ComfortRoom.Gain.Same ? 2 : 3;
        }

        // What building a piece there does to the felt comfort. Green adds, grey changes nothing,
        // red is weaker than one of its group already counted, amber is unlit.
        static readonly Color Raise = new Color(0.45f, 0.9f, 0.40f);
        /// <summary>
        /// Lower is the fallback colour in ColorOf, so any Gain not listed there shows as Lower.
        /// </summary>
        static readonly Color Same = new Color(0.72f, 0.72f, 0.72f);
        static readonly Color Lower = new Color(0.95f, 0.42f, 0.36f);
        static readonly Color Unlit = new Color(1.0f, 0.72f, 0.25f);

        internal static Color ColorOf(ComfortRoom.Gain gain)
        {
            if (gain == ComfortRoom.Gain.Unlit) return Unlit;
            if (gain == ComfortRoom.Gain.Raise) return Raise;
            return gain == ComfortRoom.Gain.Same ? Same : Lower;
        }

        // Each cell's own comfort. The cells are re-filled on every tab change and search, so
        // this stamps the chip each time rather than once per open.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(BuildUi), nameof(BuildUi.UpdatePieceButtons))]
        static void UpdatePieceButtons_Postfix(BuildUi __instance)
        {
            Guard(() =>
            {
                Player player = Player.m_localPlayer;
                // The forced update makes each refill use the current room rather than a cached
                // one up to half a second old.
                if (player != null && ModConfig.Comfort) ComfortRoom.Update(player, true);
                Chips(__instance);
                // Passing no hovered button switches every glow off, since a refill can put
                // different pieces on the buttons.
                Glow(__instance, null);
            });
        }

        // Highlights the other members of the hovered piece's comfort group.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(BuildUi), nameof(BuildUi.OnHoverPiece))]
        static void OnHoverPiece_Postfix(BuildUi __instance, BuildUiPieceButton button)
        {
            Guard(() => Glow(__instance, button));
        }

        // The felt comfort follows the room, so the chips are refreshed once a second.
        internal static void Tick()
        {
            if (Time.unscaledTime < _nextTick) return;
            _nextTick = Time.unscaledTime + 1f;
            Guard(() =>
            {
                Player player = Player.m_localPlayer;
                Hud hud = Hud.instance;
                if (player == null || hud == null || hud.m_buildUi == null || !Hud.IsPieceSelectionVisible()) return;
                if (ModConfig.Comfort) ComfortRoom.Update(player, true);
                Chips(hud.m_buildUi);
            });
        }

        static void Chips(BuildUi ui)
        {
            // Chips stay off while the calculator tab is showing, and also when either comfort
            // setting is off.
            bool on = ModConfig.Comfort && ModConfig.ComfortChips.Value && !Pins.CalculatorTab.Shows(ui);
            foreach (BuildUiPieceButton button in ui.m_pieceButtons)
            {
                if (button == null) continue;
                Piece piece = button.Piece;
                // A chip made earlier is found by name and reused rather than created again.
                Transform existing = button.transform.Find(ChipName);
                if (!on || !IsComfort(piece))
                {
                    if (existing != null) existing.gameObject.SetActive(false);
                    continue;
                }

                if (existing == null) existing = MakeChip(button.transform);
                TMP_Text label = existing.GetComponentInChildren<TMP_Text>(true);
                // Shows the piece's base m_comfort with invariant formatting, not what it would
                // add in this room.
                label.text = "+" + piece.m_comfort.ToString(CultureInfo.InvariantCulture);
                label.color = ColorOf(ComfortRoom.Of(piece));
                // Moving it to the last sibling draws the chip over the button's other children.
                existing.SetAsLastSibling();
                existing.gameObject.SetActive(true);
            }
        }

        static Transform MakeChip(Transform parent)
        {
            RectTransform chip = Look.Ui.Rect(ChipName, parent);
            // Anchor and pivot at the bottom-right corner, so the offset below is measured inward
            // from that corner.
            chip.anchorMin = chip.anchorMax = chip.pivot = new Vector2(1f, 0f);
            // Bottom-right corner of the cell.
            chip.anchoredPosition = new Vector2(-2f, 2f);
            chip.sizeDelta = new Vector2(24f, 15f);
            Look.Widgets.RoundedImage(chip, new Color(0f, 0f, 0f, 0.62f), 4f);
            TMP_Text text = Look.Ui.Label("Value", chip, "", Look.Fonts.Heading, 12f, Color.white, TextAlignmentOptions.Center);
            Look.Ui.Stretch(text.rectTransform, 0f, 0f, 0f, 0f);
            text.overflowMode = TextOverflowModes.Overflow;
            text.fontStyle = FontStyles.Bold;
            text.raycastTarget = false;
            return chip;
        }

        // One tile per member of the hovered piece's comfort group, the hovered one excepted.
        static void Glow(BuildUi ui, BuildUiPieceButton hovered)
        {
            Piece.ComfortGroup group = Piece.ComfortGroup.None;
            // The group stays None unless the glow setting is on and the comfort tab of a usage
            // list is showing; a None group means no button glows.
            if (ModConfig.Comfort && ModConfig.ComfortGlow.Value && hovered != null && hovered.Piece != null && OnComfortRow(ui))
                group = hovered.Piece.m_comfortGroup;

            foreach (BuildUiPieceButton button in ui.m_pieceButtons)
            {
                if (button == null) continue;
                // Only buttons of the same group glow, never the hovered one itself.
                bool on = group != Piece.ComfortGroup.None && button != hovered
                    && button.Piece != null && button.Piece.m_comfortGroup == group;
                Transform glow = button.transform.Find(GlowName);
                if (!on)
                {
                    if (glow != null) glow.gameObject.SetActive(false);
                    continue;
                }
                if (glow == null)
                {
                    RectTransform g = Look.Ui.Stretch(Look.Ui.Rect(GlowName, button.transform), 2f, 2f, 2f, 2f);
                    Look.Widgets.RoundedImage(g, new Color(1f, 0.93f, 0.75f, 0.20f), 4f);
                    glow = g;
                }
                // Beneath the button's other children.
                glow.SetSiblingIndex(0);
                glow.gameObject.SetActive(true);
            }
        }

        // Only on the comfort tab of a usage-sorted list.
        static bool OnComfortRow(BuildUi ui)
        {
            // The bounds check keeps an out-of-range list index from throwing before the type
            // test.
            return ui.m_currentTagId == TagId && ui.m_currentPieceList >= 0
                && ui.m_currentPieceList < ui.m_pieceLists.Count
                && ui.m_pieceLists[ui.m_currentPieceList] is ByUsagePieceList;
        }

        internal static void Remove()
        {
            BuildUi ui = Hud.instance != null ? Hud.instance.m_buildUi : null;
            if (ui != null)
            {
                // Inactive children are searched too, so chips and glows on hidden buttons are
                // destroyed as well.
                foreach (Transform t in ui.GetComponentsInChildren<Transform>(true))
                    if (t.name == ChipName || t.name == GlowName) UnityEngine.Object.Destroy(t.gameObject);
                if (ui.m_pieceLists != null)
                    foreach (IPieceList list in ui.m_pieceLists)
                        (list as ByUsagePieceList)?.m_availableTags.Remove(TagId);
                // Drops the current tag, since no list offers it any more.
                if (ui.m_currentTagId == TagId) ui.m_currentTagId = -1;
            }
            RoomPanel.Remove();
        }

        static void Guard(Action action)
        {
            // Exceptions are swallowed after logging, so a comfort error never reaches the patched
            // game method.
            try { action(); } catch (Exception e) { Log(e); }
        }

        static void Log(Exception e)
        {
            if (_failed) return;
            _failed = true;
            PerfectUIPlugin.Log.LogError("Build menu comfort failed: " + e);
        }

        const string ChipName = "JALVATOR_PerfectUI_Comfort";
        const string GlowName = "JALVATOR_PerfectUI_GroupGlow";
        /// <summary>
        /// Scratch list for Fill, cleared after each fill.
        /// </summary>
        static readonly List<Piece> Sorted = new List<Piece>();
    }

    // The comfort of the room around the player: the first counted piece of each group, plus
    // every ungrouped piece's own comfort.
    internal static class ComfortRoom
    {
        internal enum Gain { Raise, Same, Lower, Unlit }

        /// <summary>
        /// Near is scratch for the radius query; Counted holds the pieces that add comfort,
        /// strongest first.
        /// </summary>
        static readonly List<Piece> Near = new List<Piece>();
        internal static readonly List<Piece> Counted = new List<Piece>();
        /// <summary>
        /// Holds, for each group, the comfort of its first piece in sort order. It can be 0 when
        /// that piece is unlit, because the value is stored before the positive check.
        /// </summary>
        static readonly Dictionary<Piece.ComfortGroup, int> GroupBest = new Dictionary<Piece.ComfortGroup, int>();
        static readonly HashSet<string> CountedNames = new HashSet<string>();
        static readonly HashSet<string> UnlitNames = new HashSet<string>();
        static float _at = float.MinValue;

        internal static int Total { get; private set; }
        internal static bool Sheltered { get; private set; }

        // Shared by several readers; cached for half a second unless forced.
        internal static void Update(Player player, bool force)
        {
            // Unforced calls reuse the result for half a second: after a run at 10.0, a call at
            // 10.3 returns early and one at 10.6 recomputes. _at starts at float.MinValue, so the
            // first call always runs.
            if (!force && Time.unscaledTime < _at + 0.5f) return;
            _at = Time.unscaledTime;
            Sheltered = player.InShelter();
            Near.Clear();
            Counted.Clear();
            GroupBest.Clear();
            CountedNames.Clear();
            UnlitNames.Clear();

            // Gathers comfort pieces within 10 units of the player.
            Piece.GetAllComfortPiecesInRadius(player.transform.position, 10f, Near);
            // Same order as the rested effect uses.
            Near.Sort(SE_Rested.PieceComfortSort);
            int sum = 0;
            for (int i = 0; i < Near.Count; i++)
            {
                Piece owner = Near[i];
                if (owner == null) continue;
                // A piece with comfort that currently gives none is unlit.
                if (owner.m_comfort > 0 && owner.GetComfort() == 0) UnlitNames.Add(owner.m_name);

                // Only the first of each group or name counts.
                if (i > 0 && Near[i - 1] != null && (owner.m_comfortGroup != Piece.ComfortGroup.None && owner.m_comfortGroup == Near[i - 1].m_comfortGroup || owner.m_name == Near[i - 1].m_name)) continue;

                int comfort = owner.GetComfort();
                if (owner.m_comfortGroup != Piece.ComfortGroup.None) GroupBest[owner.m_comfortGroup] = comfort;
                if (comfort > 0)
                {
                    sum += comfort;
                    Counted.Add(owner);
                    CountedNames.Add(owner.m_name);
                }
            }
            // Strongest first.
            Counted.Sort(delegate(Piece a, Piece b) { return b.GetComfort().CompareTo(a.GetComfort()); });
            Near.Clear();

            // 1 when not sheltered; when sheltered, 1 + 1 + sum, so a sum of 5 gives 7.
            Total = 1 + (Sheltered ? 1 + sum : 0);
        }

        // What placing this piece here would change, judged against the pieces already in place.
        internal static Gain Of(Piece prefab)
        {
            // Of judges against the last Update, so callers refresh the room first.
            int own = prefab.m_comfort;
            if (prefab.m_comfortGroup == Piece.ComfortGroup.None)
            {
                // An ungrouped piece whose name already counts adds nothing; otherwise it is Unlit
                // if a placed copy gives no comfort, else Raise.
                if (CountedNames.Contains(prefab.m_name)) return Gain.Same;
                return UnlitNames.Contains(prefab.m_name) ? Gain.Unlit : Gain.Raise;
            }
            // A group with no counted piece leaves best at 0, so any positive comfort is judged a
            // raise. With best 2, comfort 3 is Raise, 2 is Same and 1 is Lower.
            GroupBest.TryGetValue(prefab.m_comfortGroup, out int best);
            if (own > best) return UnlitNames.Contains(prefab.m_name) ? Gain.Unlit : Gain.Raise;
            return own == best ? Gain.Same : Gain.Lower;
        }
    }
}
