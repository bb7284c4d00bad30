/*
 * Drives the tooltip and right-click action of the plus and minus buttons beside the craft amount
 * field. A right click runs the assigned action and then re-shows the tooltip, so the max count it
 * displays is recomputed; the tooltip is hidden on pointer exit and when the object is disabled.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace JALVATOR.PerfectUI
{
	internal sealed class AmountButton : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
	{
		internal Action RightClick;
		internal bool More;

		public void OnPointerClick(PointerEventData eventData)
		{
			if (eventData.button != PointerEventData.InputButton.Right) return;

			RightClick?.Invoke();
			OnPointerEnter(eventData);
		}

		public void OnPointerEnter(PointerEventData eventData)
		{
			string tip;
			if (More)
			{
				int max = CraftAmount.MaxNow();
				// When the count is zero or less, only the plain hint is shown, without a number.
				tip = Texts.RightClickMax + (max > 0 ? ": " + max : "");
			}
			else
			{
				tip = Texts.RightClickOne;
			}
			CategoryTip.Show(InventoryGui.instance, (RectTransform) transform, More ? Texts.More : Texts.Fewer, tip, true, false, false, null);
		}

		public void OnPointerExit(PointerEventData eventData)
		{
			CategoryTip.Hide(transform);
		}

		private void OnDisable()
		{
			CategoryTip.Hide(transform);
		}
	}
}
