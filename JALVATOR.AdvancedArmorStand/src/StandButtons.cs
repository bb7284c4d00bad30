using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace JALVATOR.AdvancedArmorStand;

/// <summary>
///     The stand's mode buttons and its own Take All. Each is a copy of the stock container button and keeps its
///     look. They are placed on the button row of the stand panel, and the stock elements of that row are hidden
///     while they show.
/// </summary>
internal static class StandButtons
{
    /// <summary>Foreign add-on buttons that read or wrap the container, for example "Quick Stack".</summary>
    private static readonly string[] ForeignButtonNames =
    [
        "quickStackToContainerButton",
        "storeAllButton",
        "sortContainerButton",
        "restockFromContainerButton"
    ];

    /// <summary>Elements hidden while the buttons show. Restored when the buttons go away.</summary>
    private static readonly List<GameObject> Hidden = [];

    /// <summary>
    /// The four buttons are made together in Show. If any one of them is missing, all four are
    /// destroyed and made again.
    /// </summary>
    private static Button? _equip;
    private static Button? _swap;
    private static Button? _hang;
    private static Button? _takeAll;

    /// <summary>Whether we changed the interface. <see cref="Restore" /> returns immediately while this is false.</summary>
    private static bool _modified;

    /// <summary>
    /// Creates the buttons when needed and writes their labels, but leaves them hidden; Refresh
    /// decides which of them show. Nothing is marked as changed when the interface or its stock
    /// Take All is missing.
    /// </summary>
    internal static void Show(string takeLabel)
    {
        InventoryGui? gui = InventoryGui.instance;
        if (gui == null || gui.m_takeAllButton == null)
        {
            return;
        }

        // A destroyed Unity object compares equal to null, so a rebuilt interface leads to fresh
        // copies. DestroyAll first clears any copies that are left over.
        if (_equip == null || _swap == null || _hang == null || _takeAll == null)
        {
            DestroyAll();
            // Equip, Swap and Hang all run the same exchange. Only the mode passed to Refresh
            // decides which of them is visible.
            _equip = Create(gui, "JALVATOR_AdvancedArmorStand_Equip", () => StandSession.Current?.Exchange());
            _swap = Create(gui, "JALVATOR_AdvancedArmorStand_Swap", () => StandSession.Current?.Exchange());
            _hang = Create(gui, "JALVATOR_AdvancedArmorStand_Hang", () => StandSession.Current?.Exchange());
            _takeAll = Create(gui, "JALVATOR_AdvancedArmorStand_TakeAll", TakeAllCurrent);
        }
        SetLabel(_equip, "$jalvator_aas_equip");
        SetLabel(_swap, "$jalvator_aas_swap");
        SetLabel(_hang, "$jalvator_aas_hang");
        SetLabel(_takeAll, takeLabel);
        // This is set last, so Refresh and Restore act only once the buttons exist.
        _modified = true;
    }

    /// <summary>Take All for a stand while it is open, otherwise the item stand's own.</summary>
    internal static void TakeAllCurrent()
    {
        // An open stand session takes precedence over the item stand's session.
        if (StandSession.Current != null)
        {
            StandSession.Current.TakeAll();
            return;
        }
        ItemStandSession.Current?.TakeAll();
    }

    /// <summary>
    ///     Shows the button of <paramref name="mode" /> and, with <paramref name="takeAll" />, the stand's Take All.
    ///     Both share the line when both show; a single one is centered on the panel.
    /// </summary>
    internal static void Refresh(Container? container, ExchangeMode mode, bool takeAll)
    {
        InventoryGui? gui = InventoryGui.instance;
        // A call that comes for a container the interface no longer holds changes nothing.
        if (!_modified || gui == null || _takeAll == null || gui.m_currentContainer != container)
        {
            return;
        }

        // The stock buttons, the weight readout and other add-ons' buttons of this row are hidden.
        HideIfActive(gui.m_takeAllButton != null ? gui.m_takeAllButton.gameObject : null);
        // HideIfActive records only the elements that are on, so Restore switches back exactly
        // these.
        HideIfActive(gui.m_stackAllButton != null ? gui.m_stackAllButton.gameObject : null);
        HideIfActive(WeightBox(gui));
        Transform? row = gui.m_takeAllButton != null ? gui.m_takeAllButton.transform.parent : null;
        if (row != null)
        {
            foreach (string name in ForeignButtonNames)
            {
                Transform? found = row.Find(name);
                HideIfActive(found != null ? found.gameObject : null);
            }
        }

        // An unknown mode shows no mode button, which leaves Take All alone and centered.
        Button? active = mode switch
        {
            ExchangeMode.Equip => _equip,
            ExchangeMode.Swap => _swap,
            ExchangeMode.Hang => _hang,
            _ => null
        };

        SetActive(_equip, active == _equip);
        SetActive(_swap, active == _swap);
        SetActive(_hang, active == _hang);
        SetActive(_takeAll, takeAll);

        // Gap, Width and ButtonsTop are set only by StandPanel.Apply. Without it, the buttons are
        // switched on or off but not moved.
        if (!StandPanel.Applied)
        {
            return;
        }

        float gap = StandPanel.Gap;
        // For example, with Width 250 and gap 10, each = (250 - 30) / 2 = 110. Side by side the
        // buttons start at 10 and 130 and end at 240, which leaves one gap on each edge. A single
        // button starts at (250 - 110) / 2 = 70.
        float each = (StandPanel.Width - 3f * gap) / 2f;
        // Two buttons sit side by side; a single one is centered.
        bool sharesLine = active != null && takeAll;
        float firstX = sharesLine ? gap : (StandPanel.Width - each) / 2f;
        float secondX = sharesLine ? 2f * gap + each : firstX;
        // All three mode buttons share one place, because at most one of them is active.
        Place(_equip, firstX, each);
        Place(_swap, firstX, each);
        Place(_hang, firstX, each);
        Place(_takeAll, secondX, each);
    }

    /// <summary>
    ///     Sizes a button to <paramref name="width" /> and the button height, and puts its top-left corner at
    ///     <paramref name="x" /> on the button row.
    /// </summary>
    private static void Place(Button button, float x, float width)
    {
        RectTransform rect = (RectTransform)button.transform;
        // The size is written only when it differs, which avoids needless layout writes.
        if (!Mathf.Approximately(rect.rect.width, width))
        {
            rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
        }
        if (!Mathf.Approximately(rect.rect.height, StandPanel.ButtonHeight))
        {
            rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, StandPanel.ButtonHeight);
        }
        StandPanel.PlaceTopLeft(rect, StandPanel.PanelPoint(x, StandPanel.ButtonsTop));
    }

    /// <summary>Takes the buttons down when the interface holds a container that is not a stand.</summary>
    internal static void Hide()
    {
        InventoryGui? gui = InventoryGui.instance;
        Container? current = gui != null ? gui.m_currentContainer : null;
        // With no container open, nothing is changed.
        if (current != null && !StandSession.Containers.Contains(current))
        {
            Restore();
        }
    }

    /// <summary>Takes the buttons down when the interface opens without a container or with one that is not a stand.</summary>
    internal static void OnInventoryShow(Container? container)
    {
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
        foreach (GameObject element in Hidden)
        {
            if (element != null)
            {
                element.SetActive(true);
            }
        }
        // Cleared so that the next Refresh records from scratch.
        Hidden.Clear();
        StandPanel.Restore();
        _modified = false;
    }

    internal static void DestroyAll()
    {
        // Restore runs first so the hidden stock elements and the panel come back before the
        // buttons go.
        Restore();
        foreach (Button? button in new[]
                 {
                     _equip, _swap, _hang, _takeAll
                 })
        {
            if (button != null)
            {
                UnityEngine.Object.Destroy(button.gameObject);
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

    /// <summary>Hides a vanilla element and remembers it, so that restoring does not switch on one that was off.</summary>
    private static void HideIfActive(GameObject? go)
    {
        // An element that was already off is not recorded, so Restore never switches it on.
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

    /// <summary>The group holding the container weight readout, when it sits directly on the container panel.</summary>
    private static GameObject? WeightBox(InventoryGui gui)
    {
        if (gui.m_containerWeight == null || gui.m_container == null)
        {
            return null;
        }
        Transform? box = gui.m_containerWeight.transform.parent;
        // When the readout sits anywhere else, null is returned and nothing is hidden for it.
        return box != null && box.parent == gui.m_container.transform ? box.gameObject : null;
    }

    private static void SetLabel(Button button, string label)
    {
        TMP_Text? text = button.GetComponentInChildren<TMP_Text>(true);
        // Without a localization the copied button keeps the text it was copied with.
        if (text != null && Localization.instance != null)
        {
            text.text = Localization.instance.Localize(label);
        }
    }

    /// <summary>
    ///     A copy of the stock Take All button with its look, without its gamepad hint and localization, calling
    ///     <paramref name="onClick" />. Created hidden.
    /// </summary>
    private static Button Create(InventoryGui gui, string name, UnityAction onClick)
    {
        Button original = gui.m_takeAllButton;

        // The source's gamepad component is switched off while copying, so the copy does not set up a hint of its own.
        UIGamePad? source = original.GetComponent<UIGamePad>();
        // The source's enabled state is put back exactly as it was after the copy is made.
        bool wasEnabled = source != null && source.enabled;
        if (source != null)
        {
            source.enabled = false;
        }
        // The copy has the same parent, so it lands on the same button row as the stock button.
        Button button = UnityEngine.Object.Instantiate(original, original.transform.parent);
        if (source != null)
        {
            source.enabled = wasEnabled;
        }
        button.name = name;
        foreach (UIGamePad gamepad in button.GetComponentsInChildren<UIGamePad>(true))
        {
            if (gamepad.m_hint != null)
            {
                // DestroyImmediate removes them at once, before the button is set up further in
                // the same call. The hint's object goes before its component, since only the
                // component refers to it.
                UnityEngine.Object.DestroyImmediate(gamepad.m_hint.gameObject);
            }
            UnityEngine.Object.DestroyImmediate(gamepad);
        }
        foreach (UIInputHint hint in button.GetComponentsInChildren<UIInputHint>(true))
        {
            UnityEngine.Object.DestroyImmediate(hint);
        }
        foreach (Localize localize in button.GetComponentsInChildren<Localize>(true))
        {
            // The label is written by SetLabel instead.
            UnityEngine.Object.DestroyImmediate(localize);
        }

        // The copy's click event still points at the stock Take All, so it goes for ours.
        button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener(onClick);

        // Centered anchors, so that placing the button sets its position alone.
        RectTransform rect = (RectTransform)button.transform;
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);

        // It stays hidden until Refresh chooses to show it.
        button.gameObject.SetActive(false);
        return button;
    }
}
