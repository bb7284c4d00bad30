/*
 * Rotates the HUD crosshair to the configured angle on each tick, wrapped into 0–360, and skips
 * the update when the angle is already within 0.01 degrees. Before first changing a given
 * crosshair image, it registers an undo that restores the earlier rotation and clears the
 * tracking.
 */
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace JALVATOR.PerfectUI
{
	internal static class CrosshairTurn
	{
		private static Image _undoFor;

		internal static void Tick()
		{
			Image crosshair = Hud.instance != null ? Hud.instance.m_crosshair : null;
			if (crosshair == null) return;

			RectTransform rect = crosshair.rectTransform;
			float angle = Mathf.Repeat(ModConfig.CrosshairRotation.Value, 360f);
			if (Mathf.Abs(Mathf.DeltaAngle(rect.localEulerAngles.z, angle)) < 0.01f) return;

			if (_undoFor != crosshair)
			{
				_undoFor = crosshair;
				Quaternion was = rect.localRotation;
				Look.Revert.OnUndo(() => { if (rect != null) rect.localRotation = was; _undoFor = null; });
			}

			rect.localRotation = Quaternion.Euler(0f, 0f, angle);
		}
	}
}
