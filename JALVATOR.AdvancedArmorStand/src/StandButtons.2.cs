/*
 * Manages the stand's action buttons inside the game's container panel. Show clones the vanilla
 * Take All button into four buttons: Equip, Swap and Hang, which all call the current session's
 * Exchange, and Take off, which calls TakeAll. Refresh hides the vanilla container controls and
 * weight box, records each one it hid in Hidden, and shows only the exchange button matching the
 * session's mode, plus Take off when the stand has items. Once StandPanel has reshaped the panel,
 * Refresh lays the buttons out in its button row. _modified is true between Show and Restore, and
 * Refresh and Restore act only while it is set.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace JALVATOR.AdvancedArmorStand;

internal static class StandButtons
{
    /// <summary>
    /// Names looked up under the same parent as the vanilla Take All button. Any that exist and are
    /// active are hidden while a stand is open.
    /// </summary>
    private static readonly string[] ForeignButtonNames =
    {
        "quickStackToContainerButton",
        "storeAllButton",
        "sortContainerButton",
        "restockFromContainerButton",
    };

    private static Button? _equip;
    private static Button? _swap;
    private static Button? _hang;
    private static Button? _takeAll;
    /// <summary>
    /// Set by Show and cleared by Restore. While it is false, Refresh returns at once and Restore
    /// does nothing.
    /// </summary>
    private static bool _modified;
    /// <summary>
    /// Every GameObject this class deactivated, so Restore re-enables exactly those. HideIfActive
    /// keeps entries unique.
    /// </summary>
    private static readonly List<GameObject> Hidden = new();

    internal static void Show(StandSession session)
    {
        InventoryGui? gui = InventoryGui.instance;
        // Without the vanilla Take All button there is nothing to clone, so nothing is shown.
        if (gui == null || gui.m_takeAllButton == null)
        {
            return;
        }

        // Unity reports destroyed objects as null. If any clone is gone, all four are rebuilt
        // together after destroying the rest.
        if (_equip == null || _swap == null || _hang == null || _takeAll == null)
        {
            DestroyAll();
            // The three exchange buttons share one action. Refresh decides which one is visible
            // from session.Mode.
            _equip = Create(gui, "JALVATOR_AdvancedArmorStand_Equip", () => StandSession.Current?.Exchange());
            _swap = Create(gui, "JALVATOR_AdvancedArmorStand_Swap", () => StandSession.Current?.Exchange());
            _hang = Create(gui, "JALVATOR_AdvancedArmorStand_Hang", () => StandSession.Current?.Exchange());
            _takeAll = Create(gui, "JALVATOR_AdvancedArmorStand_TakeAll", () => StandSession.Current?.TakeAll());
        }

        // Labels are set on every Show because Create strips the Localize component from the
        // clones.
        SetLabel(_equip, "$jalvator_aas_equip");
        SetLabel(_swap, "$jalvator_aas_swap");
        SetLabel(_hang, "$jalvator_aas_hang");
        SetLabel(_takeAll, "$jalvator_aas_takeall");

        _modified = true;
        Refresh(session);
    }

    internal static void Refresh(StandSession session)
    {
        InventoryGui? gui = InventoryGui.instance;
        // Skips the call when Show has not run, or when the GUI is showing a container other than
        // this session's.
        if (!_modified || gui == null || _takeAll == null || gui.m_currentContainer != session.Container)
        {
            return;
        }

        // Called on each Refresh. HideIfActive only acts on objects that are still active, so
        // repeated calls do not grow Hidden.
        HideIfActive(gui.m_takeAllButton != null ? gui.m_takeAllButton.gameObject : null);
        HideIfActive(gui.m_stackAllButton != null ? gui.m_stackAllButton.gameObject : null);
        HideIfActive(WeightBox(gui));
        Transform? buttonParent = gui.m_takeAllButton != null ? gui.m_takeAllButton.transform.parent : null;
        if (buttonParent != null)
        {
            foreach (string name in ForeignButtonNames)
            {
                Transform? foreign = buttonParent.Find(name);
                HideIfActive(foreign != null ? foreign.gameObject : null);
            }
        }

        // The plan is recomputed before Mode and HasItems are read.
        session.RefreshPlan();
        // At most one exchange button is picked. Any other mode leaves enabled null, which hides
        // all three.
        Button? enabled = session.Mode == ExchangeMode.Equip ? _equip
            : session.Mode == ExchangeMode.Swap ? _swap
            : session.Mode == ExchangeMode.Hang ? _hang
            : null;
        bool hasItems = session.HasItems;

        SetActive(_equip, enabled == _equip);
        SetActive(_swap, enabled == _swap);
        SetActive(_hang, enabled == _hang);
        SetActive(_takeAll, hasItems);

        // With no applied panel layout there are no dimensions to place against, so the buttons
        // keep their current positions.
        if (!StandPanel.Applied)
        {
            return;
        }
        float gap = StandPanel.Gap;
        // Two buttons and three gaps fill the panel width. Example: Width 224 and gap 8 give width
        // (224-24)/2 = 100. With both buttons shown, the exchange button sits at x 8 and Take off
        // at 16+100 = 116, ending at 216 with an 8 gap to the edge. A lone button sits at
        // (224-100)/2 = 62.
        float width = (StandPanel.Width - (3f * gap)) / 2f;
        bool both = enabled != null && hasItems;
        float soloLeft = (StandPanel.Width - width) / 2f;
        float takeAllLeft = both ? (2f * gap) + width : soloLeft;
        float left = both ? gap : soloLeft;
        // All three exchange buttons share one spot, since at most one of them is active.
        Place(_equip, left, width);
        Place(_swap, left, width);
        Place(_hang, left, width);
        Place(_takeAll, takeAllLeft, width);
    }

    private static void Place(Button? button, float x, float width)
    {
        var rect = (RectTransform)button!.transform;
        // Size is only written when it differs from the current size, so repeated Refresh calls
        // leave an already-sized button alone.
        if (!Mathf.Approximately(rect.rect.width, width))
        {
            rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
        }

        if (!Mathf.Approximately(rect.rect.height, StandPanel.ButtonHeight))
        {
            rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, StandPanel.ButtonHeight);
        }

        // The top-left corner goes to panel point (x, ButtonsTop), measured from the panel's
        // top-left corner.
        StandPanel.PlaceTopLeft(rect, StandPanel.PanelPoint(x, StandPanel.ButtonsTop));
    }

    internal static void Hide()
    {
        InventoryGui? gui = InventoryGui.instance;
        Container? current = gui != null ? gui.m_currentContainer : null;
        // Reverts only when the GUI now shows a container that is not a stand's. With no current
        // container, everything is left as it is.
        if (current != null && !StandSession.Containers.Contains(current))
        {
            Restore();
        }
    }

    internal static void OnInventoryShow(Container container)
    {
        // A null or non-stand container reverts the UI. A stand container keeps the changes for
        // Show and Refresh to manage.
        if (container == null || !StandSession.Containers.Contains(container))
        {
            Restore();
        }
    }

    internal static void Restore()
    {
        if (!_modified)
        {
            return;
        }

        SetActive(_equip, false);
        SetActive(_swap, false);
        SetActive(_hang, false);
        SetActive(_takeAll, false);
        foreach (GameObject go in Hidden)
        {
            // Skips entries that Unity has destroyed since they were hidden.
            if (go != null)
            {
                go.SetActive(true);
            }
        }

        Hidden.Clear();
        // The panel geometry is reverted together with the buttons.
        StandPanel.Restore();
        _modified = false;
    }

    internal static void DestroyAll()
    {
        // Restore runs first so the hidden vanilla controls come back before the clones are
        // destroyed.
        Restore();
        Button?[] all = { _equip, _swap, _hang, _takeAll };
        foreach (Button? button in all)
        {
            if (button != null)
            {
                Object.Destroy(button.gameObject);
            }
        }

        _equip = null;
        _swap = null;
        _hang = null;
        _takeAll = null;
    }

    private static void SetActive(Button? button, bool active)
    {
        if (button != null && button.gameObject.activeSelf != active)
        {
            button.gameObject.SetActive(active);
        }
    }

    private static void HideIfActive(GameObject? go)
    {
        // Inactive objects are not recorded, so Restore never activates something that was already
        // hidden before this class touched it.
        if (go == null || !go.activeSelf)
        {
            return;
        }

        go.SetActive(false);
        if (!Hidden.Contains(go))
        {
            Hidden.Add(go);
        }
    }

    private static GameObject? WeightBox(InventoryGui gui)
    {
        if (gui.m_containerWeight == null || gui.m_container == null)
        {
            return null;
        }

        Transform? box = gui.m_containerWeight.transform.parent;
        // The weight text's parent counts as the weight box only when it sits directly under the
        // container panel. Otherwise nothing is hidden.
        return box != null && box.parent == gui.m_container.transform ? box.gameObject : null;
    }

    private static void SetLabel(Button button, string label)
    {
        TMPro.TMP_Text? text = button.GetComponentInChildren<TMPro.TMP_Text>(true);
        // Leaves the cloned text as it is when there is no TMP text or no Localization instance.
        if (text != null && Localization.instance is not null)
        {
            text.text = Localization.instance.Localize(label);
        }
    }

    private static Button Create(InventoryGui gui, string name, UnityEngine.Events.UnityAction onClick)
    {
        Button source = gui.m_takeAllButton!;
        UIGamePad? pad = source.GetComponent<UIGamePad>();
        // The source's UIGamePad is disabled during Instantiate, so the clone is created with it
        // disabled. The source's earlier state is put back right after.
        bool padWasEnabled = pad != null && pad.enabled;
        if (pad != null)
        {
            pad.enabled = false;
        }

        Button button = Object.Instantiate(source, source.transform.parent);
        if (pad != null)
        {
            pad.enabled = padWasEnabled;
        }

        button.name = name;
        // Gamepad hint objects, UIInputHint and Localize components are removed with
        // DestroyImmediate, so they are gone before the button is used. This leaves SetLabel as
        // the only thing that sets the text.
        foreach (UIGamePad clonePad in button.GetComponentsInChildren<UIGamePad>(true))
        {
            if (clonePad.m_hint != null)
            {
                Object.DestroyImmediate(clonePad.m_hint.gameObject);
            }

            Object.DestroyImmediate(clonePad);
        }

        foreach (UIInputHint hint in button.GetComponentsInChildren<UIInputHint>(true))
        {
            Object.DestroyImmediate(hint);
        }

        foreach (Localize loc in button.GetComponentsInChildren<Localize>(true))
        {
            Object.DestroyImmediate(loc);
        }

        // A fresh event drops the listeners copied from Take All, so the clone only runs onClick.
        button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener(onClick);
        var rect = (RectTransform)button.transform;
        // Centered point anchors make the later SetSizeWithCurrentAnchors calls in Place set
        // absolute sizes.
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        // The button starts hidden; Refresh decides when it is visible.
        button.gameObject.SetActive(false);
        return button;
    }
}
