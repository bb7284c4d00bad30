// Stand-in for BepInEx 5's UnityInput shim, written for this project: key state read from UnityEngine.Input.
using UnityEngine;

namespace BepInEx
{
    public sealed class UnityInput
    {
        public static UnityInput Current { get; } = new UnityInput();

        public bool GetKey(KeyCode key) => Input.GetKey(key);
        public bool GetKeyDown(KeyCode key) => Input.GetKeyDown(key);
        public bool GetKeyUp(KeyCode key) => Input.GetKeyUp(key);
    }
}
