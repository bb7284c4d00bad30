using UnityEngine;
using UnityEngine.EventSystems;

namespace JALVATOR.EquipmentSlots
{
    // Turns the model while it is dragged, and back to where it started on release.
    // A click without a drag plays an attack or the block pose.
    internal sealed class PreviewDrag : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerClickHandler
    {
        /// <summary>
        /// Hands the facing back to Tick, which eases it to the start.
        /// </summary>
        public void OnEndDrag(PointerEventData eventData) => PlayerPreview.ReturnToStart();

        // Nothing to do: OnDrag's delta already tells which way and how far.
        public void OnBeginDrag(PointerEventData eventData) { }

        // A click with no drag: left swings the current weapon, right holds the block pose.
        // A drag ends in a click as well; that one is skipped while the pointer is dragging.
        public void OnPointerClick(PointerEventData eventData)
        {
            // Without this check, the click that ends every drag would also trigger an attack or a
            // block.
            if (eventData.dragging)
            {
                return;
            }
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                PlayerPreview.Attack();
            }
            else if (eventData.button == PointerEventData.InputButton.Right)
            {
                PlayerPreview.Block();
            }
        }

        public void OnDrag(PointerEventData eventData)
        {
            // The middle button and others are ignored; only the horizontal part of the move turns
            // the model.
            if (eventData.button == PointerEventData.InputButton.Left || eventData.button == PointerEventData.InputButton.Right)
            {
                PlayerPreview.Turn(eventData.delta.x);
            }
        }
    }
}
