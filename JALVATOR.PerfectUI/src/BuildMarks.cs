/*
 * Puts a small dot on build-menu piece buttons, tag buttons, the "Show all parts" button and the
 * tab buttons whenever NewRecipes reports a piece as new for the local player. Harmony postfixes
 * on BuildUi redraw the dots after the game redraws its buttons, and clear a piece's mark when it
 * is selected, navigated to or, if configured, hovered. Every entry point, including the
 * double-click handler, runs through Guard, which takes everything down once when the marks are
 * switched off and logs only the first exception. Dots are child objects found again by name, so
 * repeated redraws reuse them rather than stacking new ones.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace JALVATOR.PerfectUI;

/// <summary>
/// Marks new builds on the build menu with a dot. The dots are refreshed after the game's
/// UpdatePieceButtons / UpdateTagButtons and after a piece is picked.
/// </summary>
[HarmonyPatch]
internal static class BuildMarks
{
    /// <summary>
    /// Both Dot and Remove find the markers by this child name, so it must stay unique among the
    /// buttons' children.
    /// </summary>
    private const string DotName = "JALVATOR_PerfectUI_New";

    [HarmonyPostfix]
    [HarmonyPatch(typeof(BuildUi), nameof(BuildUi.UpdatePieceButtons))]
    private static void UpdatePieceButtons_Postfix(BuildUi __instance)
    {
        // The piece pass runs before the tag pass, so one grid redraw leaves the piece, tag,
        // show-all and tab dots current together.
        Guard(() =>
        {
            Pieces(__instance);
            Tags(__instance);
        });
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(BuildUi), nameof(BuildUi.UpdateTagButtons))]
    private static void UpdateTagButtons_Postfix(BuildUi __instance)
    {
        // Only tag, show-all and tab dots change here; piece buttons keep whatever the last piece
        // pass drew.
        Guard(() => Tags(__instance));
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(BuildUi), nameof(BuildUi.OnSelectPiece))]
    private static void OnSelectPiece_Postfix(BuildUi __instance, Piece piece)
    {
        Guard(() => Seen(__instance, piece));
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(BuildUi), nameof(BuildUi.OnNavigatedToPieceButton))]
    private static void OnNavigatedToPieceButton_Postfix(BuildUi __instance, BuildUiPieceButton button)
    {
        // A null button passes a null piece, which Seen ignores.
        Guard(() => Seen(__instance, button != null ? button.Piece : null));
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(BuildUi), nameof(BuildUi.OnHoverPiece))]
    private static void OnHoverPiece_Postfix(BuildUi __instance, BuildUiPieceButton button)
    {
        // hovering a piece only clears its mark when the config asks for that
        if (ModConfig.BuildNewMarksClear.Value != ModConfig.MarkClear.OnHover || button == null)
        {
            // Hover events outside the OnHover setting return here without reaching Guard, so they
            // never run the switch-off cleanup either.
            return;
        }

        Guard(() => Seen(__instance, button.Piece));
    }

    /// <summary>
    /// Gate for every patch and the double-click handler. With marks on it runs the action and
    /// contains any exception. With marks off it runs Remove on the first call only, then does
    /// nothing until a call with marks on resets _cleared.
    /// </summary>
    private static void Guard(Action action)
    {
        if (!ModConfig.BuildNewMarks.Value)
        {
            // the marks may have been switched off since a row was drawn - take its rows down once
            if (!_cleared)
            {
                Remove();
            }

            _cleared = true;
            return;
        }

        // Re-arms the cleanup, so switching the marks off again later removes the dots again.
        _cleared = false;

        try
        {
            action();
        }
        catch (Exception e)
        {
            // _failed is never set back to false here, so only the first failure is logged and
            // later ones are swallowed without a trace.
            if (!_failed)
            {
                _failed = true;
                PerfectUIPlugin.Log.LogError("Build menu marks failed: " + e);
            }
        }
    }

    /// <summary>
    /// Scratch buffer for AnyNew; it is cleared on every exit, so it holds no pieces between calls,
    /// and being shared it must not be used by two AnyNew calls at once.
    /// </summary>
    private static readonly List<Piece> Temp = new List<Piece>();
    private static bool _failed;
    private static bool _cleared;

    /// <summary>Picking a building is what clears its mark.</summary>
    private static void Seen(BuildUi ui, Piece piece)
    {
        // The redraw runs only when MarkSeen reports true, so selecting an already seen piece
        // costs nothing.
        if (piece != null && NewRecipes.MarkSeen(Player.m_localPlayer, piece.m_name))
        {
            Pieces(ui);
            Tags(ui);
        }
    }

    /// <summary>Double click on "Show all parts": treat every part of the open build table as seen.</summary>
    internal static void SeeAll(BuildUi ui)
    {
        Player player = Player.m_localPlayer;
        PieceTable tool = ui != null ? ui.m_currentBuildTool : null;
        // A closed build menu (no current build tool) or no local player leaves all marks
        // unchanged.
        if (player == null || tool == null)
        {
            return;
        }

        List<string> names = new List<string>();
        foreach (UnityEngine.GameObject prefab in tool.m_pieces)
        {
            // Prefab entries without a Piece component are skipped instead of failing the whole
            // pass.
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece != null)
            {
                names.Add(piece.m_name);
            }
        }

        // Redraws only when at least one name was newly marked as seen.
        if (NewRecipes.MarkSeen(player, names) > 0)
        {
            Pieces(ui);
            Tags(ui);
        }
    }

    private static void Pieces(BuildUi ui)
    {
        Player player = Player.m_localPlayer;
        foreach (BuildUiPieceButton button in ui.m_pieceButtons)
        {
            if (button != null)
            {
                // No local player or a button without a piece turns the dot off. Anchor (0,1) with
                // position (8,-8) centres a 10-unit dot 8 units right of and 8 units below the
                // button's top-left corner.
                Dot(button.transform, player != null && button.Piece != null &&
                                      NewRecipes.IsNew(player, button.Piece.m_name),
                    new UnityEngine.Vector2(0f, 1f), new UnityEngine.Vector2(8f, -8f), 10f);
            }
        }
    }

    private static void Tags(BuildUi ui)
    {
        Player player = Player.m_localPlayer;
        PieceTable tool = ui.m_currentBuildTool;
        // A current list index outside m_pieceLists would throw on the indexer below, so the whole
        // tag pass is skipped instead.
        if (player == null || tool == null || ui.m_pieceLists == null ||
            ui.m_currentPieceList < 0 || ui.m_currentPieceList >= ui.m_pieceLists.Count)
        {
            return;
        }

        IPieceList list = ui.m_pieceLists[ui.m_currentPieceList];

        foreach (BuildUiTagButton button in ui.m_tagButtons)
        {
            if (button != null && button != ui.m_addFavoriteTagButton) // a dot on "favourite" would flag every piece
            {
                // Anchor (1,0.5) with position (-10,0) centres a 9-unit dot 10 units in from the
                // middle of the button's right edge.
                Dot(button.transform, AnyNew(player, list, button.m_tagId, tool),
                    new UnityEngine.Vector2(1f, 0.5f), new UnityEngine.Vector2(-10f, 0f), 9f);
            }
        }

        // "Show all parts" covers every tag - flag it when any part of the table is new
        BuildUiTagButton showAll = ui.m_showAllTagsButton;
        if (showAll != null)
        {
            // Asks AnyNew with tag -1 for the current list and flags the button when any returned
            // piece is new.
            Dot(showAll.transform, AnyNew(player, list, -1, tool),
                new UnityEngine.Vector2(1f, 0.5f), new UnityEngine.Vector2(-10f, 0f), 9f);

            // a double click on it marks every part of the open table as seen
            SeeAllOnDoubleClick handler = showAll.GetComponent<SeeAllOnDoubleClick>();
            // The handler is attached lazily on the first pass, and re-enabled if something
            // disabled it, so the double click works without separate setup.
            if (handler == null)
            {
                showAll.gameObject.AddComponent<SeeAllOnDoubleClick>();
            }
            else if (!handler.enabled)
            {
                handler.enabled = true;
            }
        }

        if (ui.m_tabButtons != null)
        {
            // Bounded by both counts, so tabs beyond the number of piece lists keep whatever dot
            // they had.
            for (int n = 0; n < ui.m_tabButtons.Count && n < ui.m_pieceLists.Count; n++)
            {
                UnityEngine.UI.Button tab = ui.m_tabButtons[n];
                if (tab != null)
                {
                    // Each tab is checked against its own list, not the current one, so a tab the
                    // player is not looking at can still show a dot. Anchor (1,1) with (-8,-8)
                    // puts the dot 8 units in from the top-right corner.
                    Dot(tab.transform, AnyNew(player, ui.m_pieceLists[n], -1, tool),
                        new UnityEngine.Vector2(1f, 1f), new UnityEngine.Vector2(-8f, -8f), 9f);
                }
            }
        }
    }

    private static bool AnyNew(Player player, IPieceList list, int tagId, PieceTable tool)
    {
        Temp.Clear();
        try
        {
            // A query that throws counts as an empty result, so the button simply gets no dot.
            list.GetAvailablePiecesWithTag(tagId, tool, Temp);
        }
        catch (Exception)
        {
            Temp.Clear();
        }

        foreach (Piece piece in Temp)
        {
            if (piece != null && NewRecipes.IsNew(player, piece.m_name))
            {
                // Returns on the first new piece; the buffer is emptied before every return.
                Temp.Clear();
                return true;
            }
        }

        Temp.Clear();
        return false;
    }

    private static void Dot(UnityEngine.Transform parent, bool on, UnityEngine.Vector2 anchor,
        UnityEngine.Vector2 position, float size)
    {
        // Transform.Find with a plain name looks only at direct children, so the dot must be
        // parented straight to the button.
        UnityEngine.Transform marker = parent.Find(DotName);
        if (!on)
        {
            if (marker != null)
            {
                // Turning off hides the existing dot rather than destroying it, so it can be shown
                // again without building a new object.
                marker.gameObject.SetActive(false);
            }

            return;
        }

        if (marker == null)
        {
            UnityEngine.GameObject go = new UnityEngine.GameObject(DotName,
                typeof(UnityEngine.RectTransform), typeof(UnityEngine.UI.Image));
            // Matching the parent's layer keeps the dot visible to the same UI camera and canvas
            // as the button.
            go.layer = parent.gameObject.layer;
            UnityEngine.RectTransform rt = (UnityEngine.RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = anchor;
            rt.pivot = new UnityEngine.Vector2(0.5f, 0.5f);
            rt.anchoredPosition = position;
            rt.sizeDelta = new UnityEngine.Vector2(size, size);
            UnityEngine.UI.Image img = go.GetComponent<UnityEngine.UI.Image>();
            // Same circle sprite and colour as the recipe-row dots, so both menus mark new entries
            // alike.
            img.sprite = Look.Sprites.Circle;
            img.color = RowMarks.NewColor;
            // Without this the dot would catch clicks and hovers meant for the button under it.
            img.raycastTarget = false;
            marker = rt;
        }

        // Moving to the last sibling draws the dot above any child the game added to the button
        // after it was created.
        marker.SetAsLastSibling();
        marker.gameObject.SetActive(true);
    }

    /// <summary>
    /// Double click handler for the "Show all parts" tag button: marks everything in the open
    /// build table as seen.
    /// </summary>
    internal sealed class SeeAllOnDoubleClick : UnityEngine.MonoBehaviour, UnityEngine.EventSystems.IPointerClickHandler
    {
        public void OnPointerClick(UnityEngine.EventSystems.PointerEventData eventData)
        {
            if (eventData.button == UnityEngine.EventSystems.PointerEventData.InputButton.Left &&
                eventData.clickCount >= 2)
            {
                // The build UI is looked up at click time, so a null Hud or build UI passes null,
                // which SeeAll ignores; routing through Guard makes the double click do nothing
                // while marks are off.
                Guard(() => SeeAll(Hud.instance != null ? Hud.instance.m_buildUi : null));
            }
        }
    }

    /// <summary>
    /// Takes the dots and double click handlers off the build UI again, for when the marks are
    /// switched off.
    /// </summary>
    internal static void Remove()
    {
        BuildUi ui = Hud.instance != null ? Hud.instance.m_buildUi : null;
        if (ui == null)
        {
            return;
        }

        // The true argument includes inactive objects, so hidden dots are removed as well. Destroy
        // is deferred to the end of the frame.
        foreach (UnityEngine.Transform child in ui.GetComponentsInChildren<UnityEngine.Transform>(true))
        {
            if (child.name == DotName)
            {
                UnityEngine.Object.Destroy(child.gameObject);
            }
        }

        foreach (SeeAllOnDoubleClick handler in ui.GetComponentsInChildren<SeeAllOnDoubleClick>(true))
        {
            // Only the handler component goes; the "Show all parts" button object itself stays.
            UnityEngine.Object.Destroy(handler);
        }
    }
}
