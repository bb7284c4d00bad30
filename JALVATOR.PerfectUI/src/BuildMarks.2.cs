/*
 * Harmony postfixes on the build menu's piece-button and tag-button refreshes put small round dots
 * on piece buttons, category cells, the 'All' cell and tabs wherever NewRecipes reports a piece as
 * new for the local player. Selecting a piece, navigating to one, or hovering one in the hover
 * mode marks it seen and redraws both layers at once. The patches and the double-click handler all
 * run through Guard, which strips every dot once when the option is off and logs only the first
 * exception. Dots are children found by name, so a redraw shows or hides existing ones instead of
 * building them again.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using JALVATOR.PerfectUI.Look;
namespace JALVATOR.PerfectUI
{
    // New-recipe dots on the vanilla build menu: piece buttons, category cells and tabs.
    [HarmonyLib.HarmonyPatch]
    internal static class BuildMarks
    {
        /// <summary>
        /// Dot and Remove find the dots by this exact child name, so no other child of a button may
        /// carry it.
        /// </summary>
        private const string DotName = "JALVATOR_PerfectUI_New";
        /// <summary>
        /// Shared scratch list for AnyNew, cleared before and after each use so it never keeps
        /// pieces between calls and no list is allocated per cell.
        /// </summary>
        private static readonly List<Piece> Temp = new List<Piece>();
        /// <summary>
        /// Latches after the first logged exception so a failure repeated on every refresh does not
        /// flood the log; nothing here resets it, so later failures stay silent.
        /// </summary>
        private static bool _failed;
        /// <summary>
        /// True once Remove has run for the current switched-off spell; the next enabled call
        /// resets it, so turning the option off again strips again.
        /// </summary>
        private static bool _cleared;

        /// <summary>
        /// Tags are redrawn here too, since the pieces shown decide what each cell and tab
        /// aggregates.
        /// </summary>
        [HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPatch(typeof(BuildUi), "UpdatePieceButtons")]
        private static void UpdatePieceButtons_Postfix(BuildUi __instance)
        {
            Guard(delegate { Pieces(__instance); Tags(__instance); });
        }

        [HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPatch(typeof(BuildUi), "UpdateTagButtons")]
        private static void UpdateTagButtons_Postfix(BuildUi __instance)
        {
            Guard(delegate { Tags(__instance); });
        }

        // a selected piece counts as seen
        [HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPatch(typeof(BuildUi), "OnSelectPiece")]
        private static void OnSelectPiece_Postfix(BuildUi __instance, Piece piece)
        {
            // Seen ignores a null piece and redraws only when MarkSeen returns true.
            Guard(delegate { Seen(__instance, piece); });
        }

        // so does one reached by keyboard or gamepad navigation
        [HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPatch(typeof(BuildUi), "OnNavigatedToPieceButton")]
        private static void OnNavigatedToPieceButton_Postfix(BuildUi __instance, BuildUiPieceButton button)
        {
            // A null button passes a null piece, which Seen ignores.
            Guard(delegate { Seen(__instance, button != null ? button.Piece : null); });
        }

        // hovering clears a mark only in the hover mode
        [HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPatch(typeof(BuildUi), "OnHoverPiece")]
        private static void OnHoverPiece_Postfix(BuildUi __instance, BuildUiPieceButton button)
        {
            // Checked before Guard, so outside the hover mode a hover neither marks anything nor
            // triggers the switched-off stripping.
            if (ModConfig.BuildNewMarksClear.Value != NewMarkClear.Hover || button == null) return;
            Guard(delegate { Seen(__instance, button.Piece); });
        }

        // switched off: the dots are stripped once; a failure is logged once
        private static void Guard(Action action)
        {
            // With the option off, only the first refresh walks the build ui to strip dots; later
            // refreshes return at once until the option is back on.
            if (!ModConfig.BuildNewMarks.Value) { if (!_cleared) Remove(); _cleared = true; return; }
            _cleared = false;
            try { action(); }
            catch (Exception ex)
            {
                if (!_failed) { _failed = true; PerfectUIPlugin.Log.LogError("Build menu marks failed: " + ex); }
            }
        }

        private static void Seen(BuildUi ui, Piece piece)
        {
            // Both layers are redrawn because one piece seen can clear its button dot, its cell
            // dot and its tab dot together.
            if (piece != null && NewRecipes.MarkSeen(Player.m_localPlayer, piece.m_name)) { Pieces(ui); Tags(ui); }
        }

        // marks every piece of the current build tool as seen
        internal static void SeeAll(BuildUi ui)
        {
            Player player = Player.m_localPlayer;
            PieceTable tool = ui != null ? ui.m_currentBuildTool : null;
            // Without a local player or an open build tool there is nothing to mark.
            if (player == null || tool == null) return;
            List<string> names = new List<string>();
            // Null prefabs and prefabs without a Piece are skipped; only display names are passed
            // on.
            foreach (GameObject prefab in tool.m_pieces)
            {
                Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                if (piece != null) names.Add(piece.m_name);
            }
            // The redraw runs only when at least one piece actually changed state.
            if (NewRecipes.MarkSeen(player, names) > 0) { Pieces(ui); Tags(ui); }
        }

        // a dot on each piece button whose recipe is new
        private static void Pieces(BuildUi ui)
        {
            // With no local player every piece dot is hidden. Dots sit 8 px in from the button's
            // top-left corner, 10 px across.
            Player player = Player.m_localPlayer;
            foreach (BuildUiPieceButton subject in ui.m_pieceButtons)
                if (subject != null)
                    Dot(subject.transform,
                        player != null && subject.Piece != null && NewRecipes.IsNew(player, subject.Piece.m_name),
                        new Vector2(0f, 1f), new Vector2(8f, -8f), 10f);
        }

        // category cells aggregate their pieces, tabs likewise across their whole list
        private static void Tags(BuildUi ui)
        {
            Player player = Player.m_localPlayer;
            PieceTable tool = ui.m_currentBuildTool;
            // An out-of-range current list index returns before any dot is touched, so existing
            // dots keep their last state.
            if (player == null || tool == null || ui.m_pieceLists == null || ui.m_currentPieceList < 0 || ui.m_currentPieceList >= ui.m_pieceLists.Count) return;
            IPieceList list = ui.m_pieceLists[ui.m_currentPieceList];

            // The add-favorite cell is skipped and gets no dot. Cell dots sit 10 px in from the
            // middle of the right edge, 9 px across.
            foreach (BuildUiTagButton cell in ui.m_tagButtons)
                if (cell != null && cell != ui.m_addFavoriteTagButton)
                    Dot(cell.transform,
                        AnyNew(player, list, cell.m_tagId, tool),
                        new Vector2(1f, 0.5f), new Vector2(-10f, 0f), 9f);

            // the 'All' cell: any new piece in the list, and a double click marks them all seen
            BuildUiTagButton all = ui.m_showAllTagsButton;
            if (all != null)
            {
                // Tag -1 asks for every available piece of the current list.
                Dot(all.transform, AnyNew(player, list, -1, tool), new Vector2(1f, 0.5f), new Vector2(-10f, 0f), 9f);
                // The handler is added once and re-enabled if something disabled it; Remove
                // destroys it, so the next redraw adds it back.
                SeeAllOnDoubleClick pick = all.GetComponent<SeeAllOnDoubleClick>();
                if (pick == null) all.gameObject.AddComponent<SeeAllOnDoubleClick>();
                else if (!pick.enabled) pick.enabled = true;
            }

            // Tab i is paired with piece list i; tabs beyond the number of lists are left as they
            // are.
            if (ui.m_tabButtons != null)
                for (int i = 0; i < ui.m_tabButtons.Count && i < ui.m_pieceLists.Count; i++)
                {
                    Button tab = ui.m_tabButtons[i];
                    if (tab != null)
                        Dot(tab.transform, AnyNew(player, ui.m_pieceLists[i], -1, tool),
                            new Vector2(1f, 1f), new Vector2(-8f, -8f), 9f);
                }
        }

        // true when any available piece with the tag (-1: any) is new
        private static bool AnyNew(Player player, IPieceList list, int tagId, PieceTable tool)
        {
            Temp.Clear();
            // A list that throws counts as having no pieces, so its cell or tab shows no dot.
            try { list.GetAvailablePiecesWithTag(tagId, tool, Temp); }
            catch (Exception) { Temp.Clear(); }
            // The early return clears Temp as well, keeping the list empty between calls.
            foreach (Piece piece in Temp) if (piece != null && NewRecipes.IsNew(player, piece.m_name)) { Temp.Clear(); return true; }
            Temp.Clear();
            return false;
        }

        private static void Dot(Transform parent, bool on, Vector2 anchor, Vector2 position, float size)
        {
            // An existing dot is reused; a hidden one is only deactivated, never destroyed.
            Transform old = parent.Find(DotName);
            if (!on) { if (old != null) old.gameObject.SetActive(false); return; }
            if (old == null)
            {
                GameObject go = new GameObject(DotName, typeof(RectTransform), typeof(Image));
                // The dot takes the button's layer so it renders with the rest of the button.
                go.layer = parent.gameObject.layer;
                RectTransform r = (RectTransform)go.transform;
                r.SetParent(parent, false);
                r.anchorMin = r.anchorMax = anchor;
                r.pivot = new Vector2(0.5f, 0.5f);
                r.anchoredPosition = position;
                r.sizeDelta = new Vector2(size, size);
                Image image = go.GetComponent<Image>();
                image.sprite = Sprites.Circle;
                image.color = RowMarks.NewColor; // the shared new-mark tone
                image.raycastTarget = false;
                old = r;
            }
            old.SetAsLastSibling(); // over the tile sprite, not under it
            old.gameObject.SetActive(true);
        }

        /// <summary>
        /// Walks the whole build ui, inactive children included, destroying every dot and every
        /// double-click handler; Destroy takes effect at the end of the frame.
        /// </summary>
        internal static void Remove()
        {
            BuildUi ui = Hud.instance != null ? Hud.instance.m_buildUi : null;
            if (ui == null) return;
            foreach (Transform t in ui.GetComponentsInChildren<Transform>(true))
                if (t.name == DotName) UnityEngine.Object.Destroy(t.gameObject);
            foreach (SeeAllOnDoubleClick pick in ui.GetComponentsInChildren<SeeAllOnDoubleClick>(true))
                UnityEngine.Object.Destroy(pick);
        }

        // double click on the 'All' cell marks them all seen
        internal sealed class SeeAllOnDoubleClick : MonoBehaviour, IPointerClickHandler
        {
            public void OnPointerClick(PointerEventData eventData)
            {
                // Only a left click with a click count of 2 or more acts; it runs through Guard,
                // so with the option off it strips the dots instead.
                if (eventData.button != PointerEventData.InputButton.Left || eventData.clickCount < 2) return;
                Guard(delegate { SeeAll(Hud.instance != null ? Hud.instance.m_buildUi : null); });
            }
        }
    }
}
