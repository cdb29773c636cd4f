// Stand-in for UnityEngine.GameObject (Unity engine): components, activation, tags, layers, primitives.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new();
        internal List<Component> m_components = new();
        internal Transform m_transform;
        bool m_activeSelf = true;
        bool m_activeInHierarchy;
        string m_tag = "Untagged";

        public GameObject(string name) : this(name, Array.Empty<Type>()) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            var tt = Array.Find(components ?? Array.Empty<Type>(), t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            m_transform = (Transform)Activator.CreateInstance(tt, true);
            m_components.Add(m_transform);
            m_activeInHierarchy = true;
            s_all.Add(this);
            m_transform.Attach(this);
            foreach (var t in components ?? Array.Empty<Type>())
            {
                if (!typeof(Transform).IsAssignableFrom(t))
                {
                    AddComponent(t);
                }
            }
        }

        public Transform transform => m_transform;
        public GameObject gameObject => this;
        /// <summary>
        /// Any int is stored here, while Unity accepts only layers 0 to 31 and logs an error for
        /// others.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag here, and null becomes "Untagged", while Unity throws
        /// for a tag that is not defined.
        /// </summary>
        public string tag { get => m_tag; set => m_tag = value ?? "Untagged"; }
        public bool CompareTag(string tag) => m_tag == tag;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => m_activeInHierarchy && !IsDestroyed;
        public Scene scene => new Scene(!IsDestroyed);

        public void SetActive(bool value)
        {
            if (m_activeSelf == value || IsDestroyed)
            {
                return;
            }
            m_activeSelf = value;
            var p = m_transform.parent;
            RefreshActive(p == null || p.gameObject.activeInHierarchy, false);
        }

        /// <summary>Recomputes activeInHierarchy and runs Awake/OnEnable/OnDisable for the changes.</summary>
        internal void RefreshActive(bool parentActive, bool force)
        {
            // flags first for the whole subtree, then the callbacks (an Awake sees its active children)
            var changed = new List<GameObject>();
            UpdateFlags(parentActive, force, changed);
            foreach (var go in changed)
            {
                foreach (var c in go.m_components.ToArray())
                {
                    if (c is Behaviour b && !b.IsDestroyed)
                    {
                        if (go.m_activeInHierarchy)
                        {
                            b.Activate();
                        }
                        else
                        {
                            b.Deactivate(true);
                        }
                    }
                }
            }
        }

        void UpdateFlags(bool parentActive, bool force, List<GameObject> changed)
        {
            bool now = m_activeSelf && parentActive;
            if (now == m_activeInHierarchy && !force)
            {
                return;
            }
            m_activeInHierarchy = now;
            changed.Add(this);
            foreach (var child in m_transform.m_children)
            {
                child.gameObject.UpdateFlags(now, force, changed);
            }
        }

        // ---- components ----
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        /// <summary>
        /// DisallowMultipleComponent is not checked in this stub, so a second copy of such a
        /// component is added, while Unity refuses it.
        /// </summary>
        public Component AddComponent(Type type)
        {
            if (IsDestroyed)
            {
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (m_transform.GetType() == type)
                {
                    return m_transform;
                }
                var nt = (Transform)Activator.CreateInstance(type, true);
                nt.TakeOver(m_transform);
                var old = m_transform;
                m_transform = nt;
                m_components[0] = nt;
                nt.Attach(this);
                old.IsDestroyed = true;
                return nt;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            m_components.Add(c);
            c.Attach(this);
            if (c is Behaviour b && m_activeInHierarchy)
            {
                b.Activate();
            }
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in m_components)
            {
                if (c is T t && !c.IsDestroyed)
                {
                    return t;
                }
            }
            return default;
        }
        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null && !(component is Object o && !o);
        }
        public T[] GetComponents<T>()
        {
            var results = new List<T>();
            foreach (var c in m_components)
            {
                if (c is T t && !c.IsDestroyed)
                {
                    results.Add(t);
                }
            }
            return results.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return default;
            }
            var t = GetComponent<T>();
            if (t != null)
            {
                return t;
            }
            foreach (var child in m_transform.m_children)
            {
                var r = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (r != null)
                {
                    return r;
                }
            }
            return default;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(includeInactive, list);
            return list.ToArray();
        }
        void Collect<T>(bool includeInactive, List<T> results)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return;
            }
            foreach (var c in m_components)
            {
                if (c is T t && !c.IsDestroyed)
                {
                    results.Add(t);
                }
            }
            foreach (var child in m_transform.m_children)
            {
                child.gameObject.Collect(includeInactive, results);
            }
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = m_transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy)
                {
                    continue;
                }
                var c = t.gameObject.GetComponent<T>();
                if (c != null)
                {
                    return c;
                }
            }
            return default;
        }
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Plane:
                case PrimitiveType.Quad: go.AddComponent<MeshCollider>(); break;
                // Cylinder falls to this default and gets a BoxCollider here, while Unity's
                // cylinder primitive has a CapsuleCollider.
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }

        // ---- destruction ----
        internal void DestroyGameObject()
        {
            if (IsDestroyed)
            {
                return;
            }
            if (m_activeInHierarchy)
            {
                DisableTree();
            }
            DestroyTree();
            var p = m_transform.parent;
            if (p != null)
            {
                p.m_children.Remove(m_transform);
            }
        }

        void DisableTree()
        {
            m_activeInHierarchy = false;
            foreach (var c in m_components.ToArray())
            {
                if (c is Behaviour b)
                {
                    b.Deactivate(true);
                }
            }
            foreach (var child in m_transform.m_children.ToArray())
            {
                if (child.gameObject.m_activeInHierarchy)
                {
                    child.gameObject.DisableTree();
                }
            }
        }

        void DestroyTree()
        {
            foreach (var child in m_transform.m_children.ToArray())
            {
                child.gameObject.DestroyTree();
            }
            var comps = m_components.ToArray();
            for (int i = comps.Length - 1; i >= 0; i--)
            {
                if (comps[i] is Behaviour b)
                {
                    b.CallDestroy();
                }
            }
            for (int i = comps.Length - 1; i >= 0; i--)
            {
                comps[i].IsDestroyed = true;
                Guard(comps[i].OnDestroyedInternal);
            }
            IsDestroyed = true;
            s_all.Remove(this);
            Guard(OnDestroyedInternal);
        }
    }
}
