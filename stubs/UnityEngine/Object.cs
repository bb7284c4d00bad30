// Stand-in for Unity's UnityEngine.Object: identity, names, destruction with Unity's "== null" for destroyed
// objects, Instantiate as a copy of a GameObject tree, and object lookups.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        private static int s_nextId = 1;
        private readonly int m_id = s_nextId++;
        private string m_name = string.Empty;
        internal bool m_destroyed;

        public virtual string name { get => m_name; set => m_name = value ?? string.Empty; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_id;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_destroyed, bNull = b is null || b.m_destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.m_destroyed;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_destroyed;
        public override int GetHashCode() => m_id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        internal virtual void DestroyNow() { m_destroyed = true; }

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        /// <summary>
        /// A delay of zero or less destroys at once, so the object already compares equal to null
        /// on the next line; Unity defers such destruction until after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj, float t)
        {
            if (obj is null || obj.m_destroyed) return;
            if (t > 0f) EngineLoop.Later(t, () => DestroyImmediate(obj));
            else obj.DestroyNow();
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!(obj is null) && !obj.m_destroyed) obj.DestroyNow();
        }
        /// <summary>
        /// Does nothing in this stub; Unity moves the object to a scene that is kept when other
        /// scenes load.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType<T>(includeInactive).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            return (T[])FindObjectsOfType(typeof(T), includeInactive);
        }
        public static Object[] FindObjectsOfType(Type type) => FindObjectsOfType(type, false);
        public static Object[] FindObjectsOfType(Type type, bool includeInactive)
        {
            var found = new List<Object>();
            foreach (GameObject go in GameObject.s_all.ToArray())
            {
                if (go.m_destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (type.IsInstanceOfType(go)) found.Add(go);
                foreach (Component c in go.m_components) if (type.IsInstanceOfType(c)) found.Add(c);
            }
            // Matching objects from s_assets are returned too, while Unity's FindObjectsOfType
            // returns no assets.
            foreach (Object o in s_assets) if (!o.m_destroyed && type.IsInstanceOfType(o)) found.Add(o);
            Array array = Array.CreateInstance(type, found.Count);
            for (int i = 0; i < found.Count; i++) array.SetValue(found[i], i);
            return (Object[])array;
        }
        /// <summary>
        /// sortMode is ignored in both overloads, so InstanceID order is never applied, unlike
        /// Unity.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>();
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>(findObjectsInactive == FindObjectsInactive.Include);

        internal static readonly List<Object> s_assets = new List<Object>();

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object => (T)Instantiate((Object)original, parent, instantiateInWorldSpace);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = (T)Instantiate((Object)original, null, false);
            Transform t = copy is GameObject g ? g.transform : (copy as Component)?.transform;
            if (t != null) { t.position = position; t.rotation = rotation; }
            return copy;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            T copy = Instantiate(original, parent);
            Transform t = copy is GameObject g ? g.transform : (copy as Component)?.transform;
            if (t != null) { t.position = position; t.rotation = rotation; }
            return copy;
        }
        public static Object Instantiate(Object original) => Instantiate(original, null, false);

        private static Object Instantiate(Object original, Transform parent, bool worldSpace)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is Component comp)
            {
                GameObject copy = (GameObject)Instantiate(comp.gameObject, parent, worldSpace);
                return copy.GetComponent(comp.GetType());
            }
            if (!(original is GameObject source))
            {
                Object clone = (Object)Copier.ShallowClone(original);
                clone.name = original.name + "(Clone)";
                return clone;
            }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject root = Copier.CloneTree(source, map);
            Copier.CopyComponents(map);
            root.name = source.name + "(Clone)";
            if (parent != null) root.transform.SetParent(parent, worldSpace);
            root.ActivateTree();
            return root;
        }

        internal sealed class ReferenceEqualityComparer : IEqualityComparer<Object>
        {
            public static readonly ReferenceEqualityComparer Instance = new ReferenceEqualityComparer();
            public bool Equals(Object a, Object b) => ReferenceEquals(a, b);
            public int GetHashCode(Object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
        }

        internal static class Copier
        {
            private static readonly MethodInfo s_clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

            internal static object ShallowClone(object o) => s_clone.Invoke(o, null);

            internal static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
            {
                var go = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
                go.m_activeSelf = false;
                go.layer = source.layer;
                go.tag = source.tag;
                map[source] = go;
                map[source.transform] = go.transform;
                go.transform.CopyLocalFrom(source.transform);
                foreach (Component c in source.m_components)
                {
                    if (c is Transform) continue;
                    var clone = (Component)Activator.CreateInstance(c.GetType(), true);
                    clone.m_gameObject = go;
                    go.m_components.Add(clone);
                    map[c] = clone;
                }
                foreach (Transform child in source.transform.m_children)
                {
                    GameObject childCopy = CloneTree(child.gameObject, map);
                    childCopy.transform.SetParent(go.transform, false);
                    childCopy.transform.CopyLocalFrom(child);
                }
                go.m_pendingActive = source.m_activeSelf;
                return go;
            }

            internal static void CopyComponents(Dictionary<Object, Object> map)
            {
                foreach (var pair in map.ToArray())
                {
                    if (!(pair.Key is Component from) || from is Transform) continue;
                    var to = (Component)pair.Value;
                    for (Type t = from.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                    {
                        foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        {
                            if (f.IsNotSerialized || f.IsInitOnly || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                            // Private fields without SerializeField are still copied when the
                            // declaring type has no namespace or its namespace starts with
                            // UnityEngine or is TMPro; Unity's Instantiate copies only serialized
                            // fields.
                            if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null && t.Namespace != null && t.Namespace.StartsWith("UnityEngine") == false && t.Namespace != "TMPro") continue;
                            f.SetValue(to, CopyValue(f.GetValue(from), map, 0));
                        }
                    }
                }
            }

            private static object CopyValue(object value, Dictionary<Object, Object> map, int depth)
            {
                if (value == null || depth > 8) return value;
                if (value is Object o) return map.TryGetValue(o, out Object mapped) ? mapped : o;
                Type type = value.GetType();
                if (type.IsPrimitive || type.IsEnum || value is string) return value;
                if (value is Array array)
                {
                    Array copy = (Array)array.Clone();
                    for (int i = 0; i < copy.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map, depth + 1), i);
                    return copy;
                }
                if (value is IList list && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
                {
                    var copy = (IList)Activator.CreateInstance(type);
                    foreach (object item in list) copy.Add(CopyValue(item, map, depth + 1));
                    return copy;
                }
                if (type.IsValueType) return value;
                if (type.IsSerializable && !(value is IEnumerable))
                {
                    object copy = ShallowClone(value);
                    for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                        foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                            if (!f.IsNotSerialized && !typeof(Delegate).IsAssignableFrom(f.FieldType)) f.SetValue(copy, CopyValue(f.GetValue(value), map, depth + 1));
                    return copy;
                }
                // Other reference values, such as a Dictionary or a non-serializable class, are
                // returned as they are, so the clone shares them with the original; Unity does not
                // serialize these, so its clone keeps its own initial value.
                return value;
            }
        }
    }

    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute { }
}

namespace UnityEngine.Serialization
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class FormerlySerializedAsAttribute : Attribute
    {
        public FormerlySerializedAsAttribute(string oldName) { }
    }
}
