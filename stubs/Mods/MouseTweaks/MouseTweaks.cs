// Stand-in for the Mouse Tweaks mod: its plug-in under its guid with the two keys of its "Move & Drop" sweep (held
// with the left mouse button while the mouse crosses inventory cells).
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace MouseTweaks
{
    [BepInPlugin("Azumatt.MouseTweaks", "MouseTweaks", "1.0.0")]
    public class MouseTweaks : BaseUnityPlugin
    {
        private void Awake()
        {
            Config.Bind("1 - Input", "Move & Drop Key1", new KeyboardShortcut(KeyCode.LeftShift), "Held with the left mouse button: sweeps the stacks the mouse crosses.");
            Config.Bind("1 - Input", "Move & Drop Key2", new KeyboardShortcut(KeyCode.None), "A second key for the same.");
        }
    }
}
