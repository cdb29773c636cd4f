// Stand-in for UnityEngine.Object (Unity engine): identity, destroyed-is-null, Destroy, Instantiate, Find.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Gives each object an id and makes a destroyed object compare equal to null. It queues or
    /// runs destroys, finds live objects by type and clones whole GameObject trees for Instantiate.
    /// After cloning, references that point into the copied tree are redirected to the matching
    /// copies.
    /// </summary>
    public class Object
    {
        static int s_nextId;
        int m_id = System.Threading.Interlocked.Increment(ref s_nextId);
        string m_name = "";

        public virtual string name { get => m_name; set => m_name = value ?? ""; }
        internal bool IsDestroyed;

        public int GetInstanceID() => m_id;
        public override int GetHashCode() => m_id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsDestroyed;
        public override string ToString() => IsDestroyed ? "null" : $"{name} ({GetType().Name})";

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.IsDestroyed, bn = b is null || b.IsDestroyed;
            if (an || bn)
            {
                return an && bn;
            }
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o is not null && !o.IsDestroyed;

        /// <summary>Called on a component right after its gameObject is assigned, before Awake.</summary>
        internal virtual void OnAttached() { }
        /// <summary>Called once when the object is really destroyed.</summary>
        internal virtual void OnDestroyedInternal() { }
        /// <summary>Resets engine-internal state of a fresh MemberwiseClone (new id; subclasses clear their own links).</summary>
        internal virtual void ResetClone() => m_id = System.Threading.Interlocked.Increment(ref s_nextId);
        internal Object CloneRaw() => (Object)MemberwiseClone();

        // ---- Destroy ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (obj is null || obj.IsDestroyed)
            {
                return;
            }
            PlayerLoop.QueueDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// This stub ignores allowDestroyingAssets, unlike Unity, which refuses to destroy an asset
        /// unless that argument is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (obj is null || obj.IsDestroyed)
            {
                return;
            }
            DestroyNow(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.IsDestroyed)
            {
                return;
            }
            switch (obj)
            {
                case GameObject go: go.DestroyGameObject(); break;
                case Component c: c.DestroyComponent(); break;
                default:
                    obj.IsDestroyed = true;
                    Guard(obj.OnDestroyedInternal);
                    break;
            }
        }

        internal static void Guard(Action a)
        {
            try { a(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>There is one scene and it is never unloaded: nothing to do.</summary>
        public static void DontDestroyOnLoad(Object target) { }

        // ---- Find ----
        public static T FindObjectOfType<T>() where T : Object => FindObjectOfType<T>(false);
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object
        {
            foreach (var o in Enumerate(typeof(T), includeInactive))
            {
                return (T)o;
            }
            return null;
        }
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var list = new List<T>();
            foreach (var o in Enumerate(typeof(T), includeInactive))
            {
                list.Add((T)o);
            }
            return list.ToArray();
        }
        static IEnumerable<Object> Enumerate(Type type, bool includeInactive)
        {
            foreach (var go in GameObject.s_all.ToArray())
            {
                if (go.IsDestroyed || !(includeInactive || go.activeInHierarchy))
                {
                    continue;
                }
                if (type.IsInstanceOfType(go))
                {
                    yield return go;
                }
                foreach (var c in go.m_components.ToArray())
                {
                    if (!c.IsDestroyed && type.IsInstanceOfType(c) && (includeInactive || !(c is Behaviour b) || b.enabled))
                    {
                        yield return c;
                    }
                }
            }
        }

        // ---- Instantiate ----
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Clone(original, null, true, position, rotation);

        static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (original is null || original.IsDestroyed)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            // In this stub an original that is neither a GameObject nor a Component fails this
            // cast and throws InvalidCastException. Unity, by contrast, can instantiate other
            // objects such as a ScriptableObject.
            var srcGo = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var newGos = new List<GameObject>();
            var rootCopy = CopyTree(srcGo, null, map, newGos);
            rootCopy.name = srcGo.name + "(Clone)";
            foreach (var go in newGos)
            {
                foreach (var c in go.m_components)
                {
                    Remap(c, map);
                }
            }
            // place the copy without running activation yet (that comes once every component is attached)
            var t = rootCopy.transform;
            var srcT = srcGo.transform;
            if (parent != null)
            {
                t.LinkParentRaw(parent);
            }
            if (pos.HasValue)
            {
                t.SetPositionAndRotation(pos.Value, rot.Value);
            }
            else if (parent != null ? worldStays : srcT.parent != null)
            {
                t.SetPositionAndRotation(srcT.position, srcT.rotation);
            }
            // attach and run the lifecycle
            foreach (var go in newGos)
            {
                GameObject.s_all.Add(go);
                foreach (var c in go.m_components.ToArray())
                {
                    c.Attach(go);
                }
            }
            rootCopy.RefreshActive(parent == null || parent.gameObject.activeInHierarchy, true);
            return original is GameObject ? rootCopy : map[original];
        }

        static GameObject CopyTree(GameObject src, Transform parentCopy, Dictionary<Object, Object> map, List<GameObject> list)
        {
            // MemberwiseClone copies every field, including private and non-serialized ones,
            // unlike Unity, whose Instantiate copies only serialized data and leaves other fields
            // at their initial values.
            var go = (GameObject)src.CloneRaw();
            go.ResetClone();
            go.IsDestroyed = false;
            map[src] = go;
            list.Add(go);
            go.m_components = new List<Component>();
            foreach (var c in src.m_components)
            {
                if (c.IsDestroyed)
                {
                    continue;
                }
                var cc = (Component)c.CloneRaw();
                cc.ResetClone();
                cc.IsDestroyed = false;
                cc.SetGameObjectRaw(go);
                map[c] = cc;
                go.m_components.Add(cc);
            }
            go.m_transform = (Transform)go.m_components[0];
            if (parentCopy != null)
            {
                go.m_transform.LinkParentRaw(parentCopy);
            }
            foreach (var child in src.transform.m_children)
            {
                if (!child.IsDestroyed)
                {
                    CopyTree(child.gameObject, go.m_transform, map, list);
                }
            }
            return go;
        }

        static readonly Dictionary<Type, FieldInfo[]> s_fields = new();

        static FieldInfo[] RemapFields(Type type)
        {
            if (s_fields.TryGetValue(type, out var fields))
            {
                return fields;
            }
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var ft = f.FieldType;
                    if (typeof(Object).IsAssignableFrom(ft)
                        || (ft.IsArray && typeof(Object).IsAssignableFrom(ft.GetElementType()))
                        || (ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>) && typeof(Object).IsAssignableFrom(ft.GetGenericArguments()[0])))
                    {
                        list.Add(f);
                    }
                }
            }
            return s_fields[type] = list.ToArray();
        }

        /// <summary>
        /// Only fields holding an Object, an array of Objects or a List of Objects are redirected
        /// here. Other reference fields, such as dictionaries, stay shared between the original and
        /// the copy, whereas in Unity an instantiated copy does not share them.
        /// </summary>
        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            foreach (var f in RemapFields(c.GetType()))
            {
                var v = f.GetValue(c);
                if (v is Object o)
                {
                    if (map.TryGetValue(o, out var m))
                    {
                        f.SetValue(c, m);
                    }
                }
                else if (v is Array arr)
                {
                    var copy = (Array)arr.Clone();
                    for (int i = 0; i < copy.Length; i++)
                    {
                        if (copy.GetValue(i) is Object e && map.TryGetValue(e, out var m))
                        {
                            copy.SetValue(m, i);
                        }
                    }
                    f.SetValue(c, copy);
                }
                else if (v is IList list)
                {
                    var copy = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var e in list)
                    {
                        copy.Add(e is Object eo && map.TryGetValue(eo, out var m) ? m : e);
                    }
                    f.SetValue(c, copy);
                }
            }
        }
    }
}
