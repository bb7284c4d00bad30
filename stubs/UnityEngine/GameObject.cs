// Stand-in for Unity's GameObject: a named node holding components, with layers, tags and active state.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;
        internal bool m_pendingActive = true;
        private Transform m_transform;

        /// <summary>
        /// layer and tag are plain fields here, so any number or string is stored. Unity rejects
        /// layers outside 0 to 31 and throws for a tag missing from its tag list.
        /// </summary>
        public int layer;
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            m_transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
            s_all.Add(this);
            foreach (Type t in components)
                if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
        }

        public Transform transform => m_transform;
        public GameObject gameObject => this;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => !m_destroyed && m_activeSelf && (m_transform.parent == null || m_transform.parent.gameObject.activeInHierarchy);
        public Scene scene => default;

        public void SetActive(bool value)
        {
            if (m_destroyed) return;
            bool was = activeInHierarchy;
            m_activeSelf = value;
            m_pendingActive = value;
            bool now = activeInHierarchy;
            if (was != now) PropagateActive(now);
        }

        internal void ActivateTree()
        {
            foreach (GameObject go in Walk(this)) go.m_activeSelf = go.m_pendingActive;
            if (activeInHierarchy) PropagateActive(true);
        }

        internal void PropagateActive(bool active)
        {
            foreach (GameObject go in Walk(this))
            {
                if (go.m_destroyed || go.activeInHierarchy != active) continue;
                foreach (Component c in go.m_components.ToArray())
                    if (c is Behaviour b) { if (active) b.OnActivated(); else b.OnDeactivated(); }
            }
        }

        private static IEnumerable<GameObject> Walk(GameObject root)
        {
            yield return root;
            foreach (Transform child in root.m_transform.m_children.ToArray())
                foreach (GameObject go in Walk(child.gameObject)) yield return go;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(RectTransform))
            {
                if (m_transform is RectTransform) return m_transform;
                var rect = new RectTransform();
                rect.TakeOver(m_transform);
                m_components[m_components.IndexOf(m_transform)] = rect;
                m_transform = rect;
                return rect;
            }
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                if (req.m_Type0 != null && GetComponent(req.m_Type0) == null) AddComponent(req.m_Type0);
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.m_gameObject = this;
            m_components.Add(c);
            if (c is Behaviour b && activeInHierarchy) b.OnActivated();
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => m_components.FirstOrDefault(c => !c.m_destroyed && type.IsInstanceOfType(c));
        public Component GetComponent(string type) => m_components.FirstOrDefault(c => !c.m_destroyed && c.GetType().Name == type);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => m_components.Where(c => !c.m_destroyed && c is T).Cast<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public Component[] GetComponents(Type type) => m_components.Where(c => !c.m_destroyed && type.IsInstanceOfType(c)).ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public Component GetComponentInChildren(Type type) => GetComponentsInChildren(type, false).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            var list = new List<Component>();
            Collect(this, type, includeInactive, list);
            return list.ToArray();
        }
        private static void Collect(GameObject go, Type type, bool includeInactive, List<Component> list)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.m_components) if (!c.m_destroyed && type.IsInstanceOfType(c)) list.Add(c);
            foreach (Transform child in go.m_transform.m_children) Collect(child.gameObject, type, includeInactive, list);
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var list = new List<T>();
            for (Transform t = m_transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    list.AddRange(t.gameObject.GetComponents<T>());
            return list.ToArray();
        }

        public bool CompareTag(string tag) => this.tag == tag;
        /// <summary>
        /// options is ignored, so a missing receiver stays silent here. With RequireReceiver, Unity
        /// logs an error when nothing handles the message.
        /// </summary>
        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            foreach (Component c in m_components.ToArray()) if (c is MonoBehaviour mb) mb.Call(methodName, value);
        }

        public static GameObject Find(string name)
        {
            if (name.Contains("/"))
            {
                string[] parts = name.TrimStart('/').Split(new[] { '/' }, 2);
                GameObject root = s_all.FirstOrDefault(g => !g.m_destroyed && g.activeInHierarchy && g.transform.parent == null && g.name == parts[0]);
                return root == null ? null : root.transform.Find(parts[1])?.gameObject;
            }
            return s_all.FirstOrDefault(g => !g.m_destroyed && g.activeInHierarchy && g.name == name);
        }

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            if (activeInHierarchy) PropagateActive(false);
            foreach (Transform child in m_transform.m_children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component c in m_components.ToArray()) if (!(c is Transform)) c.DestroyNow();
            m_transform.SetParent(null);
            m_transform.m_destroyed = true;
            m_destroyed = true;
            s_all.Remove(this);
        }
    }

    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name => "main";
        /// <summary>
        /// Every scene reports valid and named main here. In Unity a default Scene is invalid.
        /// </summary>
        public bool IsValid() => true;
    }
}
