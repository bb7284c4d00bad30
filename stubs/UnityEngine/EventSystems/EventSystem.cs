// Stand-in for Unity's EventSystem: the current one, the selected object (select/deselect sent to it), and
// raycasts through the enabled raycasters, topmost first.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine.EventSystems
{
    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> s_systems = new List<EventSystem>();
        private GameObject m_CurrentSelected;
        private bool m_SelectionGuard;

        public static EventSystem current => s_systems.Count > 0 ? s_systems[0] : null;

        public bool sendNavigationEvents { get; set; } = true;
        public GameObject currentSelectedGameObject => m_CurrentSelected;

        protected override void OnEnable() { base.OnEnable(); s_systems.Add(this); }
        protected override void OnDisable() { s_systems.Remove(this); base.OnDisable(); }

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            // A nested call made during a selection change is dropped silently here. Unity logs an
            // error before returning.
            if (m_SelectionGuard || selected == m_CurrentSelected) return;
            m_SelectionGuard = true;
            ExecuteEvents.Execute(m_CurrentSelected, pointer, ExecuteEvents.deselectHandler);
            m_CurrentSelected = selected;
            ExecuteEvents.Execute(m_CurrentSelected, pointer, ExecuteEvents.selectHandler);
            m_SelectionGuard = false;
        }

        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            foreach (BaseRaycaster r in FindObjectsOfType<BaseRaycaster>())
                if (r.IsActive()) r.Raycast(eventData, raycastResults);
            // Only sortingOrder, then depth, decides the order here. Unity's comparer also weighs
            // camera depth, sorting layer and distance.
            raycastResults.Sort((a, b) => a.sortingOrder != b.sortingOrder ? b.sortingOrder.CompareTo(a.sortingOrder) : b.depth.CompareTo(a.depth));
        }
    }
}
