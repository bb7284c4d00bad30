// Stand-in for the game's GUI input helpers: UIInputHandler turns pointer events on a cell into callbacks,
// UIDragHandler does the same for drags and for a drag dropped on it, UIGroupHandler marks which group of controls
// the gamepad is in (the active group of highest priority wins), UIGamePad ties a control to a pad button and its hint.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

public class UIInputHandler : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
{
    public Action<UIInputHandler> m_onLeftClick;
    public Action<UIInputHandler> m_onLeftDown;
    public Action<UIInputHandler> m_onLeftUp;
    public Action<UIInputHandler> m_onRightClick;
    public Action<UIInputHandler> m_onRightDown;
    public Action<UIInputHandler> m_onRightUp;
    public Action<UIInputHandler> m_onPointerEnter;
    public Action<UIInputHandler> m_onPointerExit;

    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left) m_onLeftClick?.Invoke(this);
        else if (eventData.button == PointerEventData.InputButton.Right) m_onRightClick?.Invoke(this);
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left) m_onLeftDown?.Invoke(this);
        else if (eventData.button == PointerEventData.InputButton.Right) m_onRightDown?.Invoke(this);
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left) m_onLeftUp?.Invoke(this);
        else if (eventData.button == PointerEventData.InputButton.Right) m_onRightUp?.Invoke(this);
    }

    public void OnPointerEnter(PointerEventData eventData) => m_onPointerEnter?.Invoke(this);
    public void OnPointerExit(PointerEventData eventData) => m_onPointerExit?.Invoke(this);
}

public class UIDragHandler : MonoBehaviour, IBeginDragHandler, IEndDragHandler, IDropHandler
{
    public Action<UIDragHandler> m_onBeginDrag;
    public Action<UIDragHandler> m_onEndDrag;
    public Action<UIDragHandler> m_onReleasedOn;

    public void OnBeginDrag(PointerEventData eventData) => m_onBeginDrag?.Invoke(this);
    public void OnEndDrag(PointerEventData eventData) => m_onEndDrag?.Invoke(this);
    public void OnDrop(PointerEventData eventData) => m_onReleasedOn?.Invoke(this);
}

public class UIGroupHandler : MonoBehaviour
{
    public static readonly List<UIGroupHandler> m_groups = new List<UIGroupHandler>();
    public int m_groupPriority;
    public bool m_userActive;

    private void Awake() => m_groups.Add(this);
    private void OnDestroy() => m_groups.Remove(this);

    public bool IsActive => m_userActive && gameObject.activeInHierarchy
        && !m_groups.Exists(g => g != this && g != null && g.m_userActive && g.gameObject.activeInHierarchy && g.m_groupPriority > m_groupPriority);

    public void SetActive(bool active) => m_userActive = active;
}

public class UIGamePad : MonoBehaviour
{
    public GameObject m_hint;
}
