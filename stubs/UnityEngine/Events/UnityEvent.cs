// Stand-in for Unity's UnityEvent family: listeners kept in order and invoked; a copied event keeps its own list.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    [Serializable]
    public abstract class UnityEventBase
    {
        private sealed class Call { public Delegate Listener; }

        [SerializeField] private List<Call> m_Calls = new List<Call>();

        protected void Add(Delegate listener) { if (listener != null) m_Calls.Add(new Call { Listener = listener }); }
        protected void Remove(Delegate listener) => m_Calls.RemoveAll(c => c.Listener.Equals(listener));

        protected List<Delegate> Listeners => m_Calls.ConvertAll(c => c.Listener);
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);
        /// <summary>
        /// This non-generic event has no RemoveListener here, though Unity's UnityEvent provides
        /// one.
        /// </summary>
        public void Invoke() { foreach (UnityAction a in Listeners) a(); }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);
        public void RemoveListener(UnityAction<T0> call) => Remove(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> a in Listeners) a(arg0); }
    }
}
