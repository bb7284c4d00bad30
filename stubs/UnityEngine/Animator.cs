// Stand-in for Unity's Animator: its parameters kept by hash and the triggers set on it; no animation is played.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorUpdateMode { Normal, AnimatePhysics, UnscaledTime }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    public class RuntimeAnimatorController : Object { }

    public class Animator : Behaviour
    {
        private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
        private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
        private readonly Dictionary<int, bool> m_bools = new Dictionary<int, bool>();
        public readonly List<string> m_triggers = new List<string>();

        public AnimatorUpdateMode updateMode { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public bool fireEvents { get; set; } = true;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        /// <summary>
        /// Uses the .NET string hash, unlike Unity, whose StringToHash gives its own fixed hash of
        /// the name.
        /// </summary>
        public static int StringToHash(string name) => name.GetHashCode();

        public float GetFloat(int id) => m_floats.TryGetValue(id, out float v) ? v : 0f;
        public void SetFloat(int id, float value) => m_floats[id] = value;
        public int GetInteger(int id) => m_ints.TryGetValue(id, out int v) ? v : 0;
        public void SetInteger(int id, int value) => m_ints[id] = value;
        public bool GetBool(int id) => m_bools.TryGetValue(id, out bool v) && v;
        public void SetBool(int id, bool value) => m_bools[id] = value;
        /// <summary>
        /// Only records the name, unlike Unity, which sets a trigger parameter that a transition
        /// then resets.
        /// </summary>
        public void SetTrigger(string name) => m_triggers.Add(name);
        public void Update(float deltaTime) { }
    }
}
