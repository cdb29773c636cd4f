// Stand-in for UnityEngine.Component and UnityEngine.Behaviour (Unity engine).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.m_transform;
        public override string name { get => m_gameObject?.name ?? base.name; set { if (m_gameObject != null) m_gameObject.name = value; else base.name = value; } }
        public bool CompareTag(string tag) => m_gameObject.CompareTag(tag);

        internal void SetGameObjectRaw(GameObject go) => m_gameObject = go;
        internal void Attach(GameObject go)
        {
            m_gameObject = go;
            if (this is MonoBehaviour mb)
            {
                PlayerLoop.Register(mb);
            }
            Guard(OnAttached);
        }

        internal void DestroyComponent()
        {
            if (this is Transform)
            {
                Debug.LogError("Can't destroy Transform component of '" + name + "'.");
                return;
            }
            if (this is Behaviour b)
            {
                b.Deactivate(true);
                b.CallDestroy();
            }
            IsDestroyed = true;
            m_gameObject?.m_components.Remove(this);
            Guard(OnDestroyedInternal);
        }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        /// <summary>
        /// Unlike Unity's Component, this stub has no parameterless GetComponentsInChildren, so
        /// callers must pass includeInactive.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_gameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        bool m_enabled = true;
        internal bool m_awoken, m_running;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value)
                {
                    return;
                }
                m_enabled = value;
                if (gameObject == null || IsDestroyed)
                {
                    return;
                }
                if (value)
                {
                    Activate();
                }
                else
                {
                    Deactivate(false);
                }
            }
        }
        public bool isActiveAndEnabled => m_enabled && !IsDestroyed && gameObject != null && gameObject.activeInHierarchy;

        internal override void ResetClone()
        {
            base.ResetClone();
            m_awoken = false;
            m_running = false;
        }

        /// <summary>Awake (once) and OnEnable when the object is active and the behaviour enabled.</summary>
        internal void Activate()
        {
            if (IsDestroyed || gameObject == null || !gameObject.activeInHierarchy)
            {
                return;
            }
            if (!m_awoken)
            {
                m_awoken = true;
                CallAwake();
                if (IsDestroyed || !gameObject.activeInHierarchy)
                {
                    return;
                }
            }
            if (m_enabled && !m_running)
            {
                m_running = true;
                CallOnEnable();
            }
        }

        /// <summary>OnDisable when running; deactivating the object also stops the coroutines.</summary>
        internal void Deactivate(bool objectInactive)
        {
            if (m_running)
            {
                m_running = false;
                CallOnDisable();
            }
            if (objectInactive)
            {
                OnObjectInactive();
            }
        }

        internal void CallDestroy()
        {
            if (m_awoken)
            {
                m_awoken = false;
                CallOnDestroy();
            }
        }

        internal virtual void CallAwake() { }
        internal virtual void CallOnEnable() { }
        internal virtual void CallOnDisable() { }
        internal virtual void CallOnDestroy() { }
        internal virtual void OnObjectInactive() { }
    }
}
