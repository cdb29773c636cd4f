// Stand-in for UnityEngine.MonoBehaviour (Unity engine): the script lifecycle by reflection, coroutines and yield instructions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        /// <summary>The lifecycle methods a script type declares (found once per type).</summary>
        internal sealed class Methods
        {
            public MethodInfo Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnDisable, OnDestroy,
                OnApplicationFocus;
        }

        static readonly Dictionary<Type, Methods> s_methods = new();
        Methods m_methods;
        Action m_update, m_lateUpdate, m_fixedUpdate;
        internal bool m_started;

        internal Methods Lifecycle => m_methods ??= Find(GetType());
        internal Action UpdateAction => m_update ??= Bind(Lifecycle.Update);
        internal Action LateUpdateAction => m_lateUpdate ??= Bind(Lifecycle.LateUpdate);
        internal Action FixedUpdateAction => m_fixedUpdate ??= Bind(Lifecycle.FixedUpdate);
        internal bool HasUpdate => Lifecycle.Update != null;
        internal bool HasLateUpdate => Lifecycle.LateUpdate != null;
        internal bool HasFixedUpdate => Lifecycle.FixedUpdate != null;

        Action Bind(MethodInfo m) => m == null ? null : (Action)Delegate.CreateDelegate(typeof(Action), this, m);

        static Methods Find(Type type)
        {
            lock (s_methods)
            {
                if (s_methods.TryGetValue(type, out var m))
                {
                    return m;
                }
                m = new Methods
                {
                    Awake = Lookup(type, "Awake"), OnEnable = Lookup(type, "OnEnable"), Start = Lookup(type, "Start"),
                    FixedUpdate = Lookup(type, "FixedUpdate"), Update = Lookup(type, "Update"), LateUpdate = Lookup(type, "LateUpdate"),
                    OnDisable = Lookup(type, "OnDisable"), OnDestroy = Lookup(type, "OnDestroy"),
                    OnApplicationFocus = Lookup(type, "OnApplicationFocus", typeof(bool)),
                };
                return s_methods[type] = m;
            }
        }

        internal static MethodInfo Lookup(Type type, string name, params Type[] args)
        {
            for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, args, null);
                if (m != null && !m.IsGenericMethodDefinition)
                {
                    return m;
                }
            }
            return null;
        }

        /// <summary>Calls a script method, logging its exception instead of throwing.</summary>
        internal object Call(MethodInfo m, params object[] args)
        {
            if (m == null)
            {
                return null;
            }
            try
            {
                return m.Invoke(this, args.Length == 0 ? null : args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, this);
            }
            catch (Exception e)
            {
                Debug.LogException(e, this);
            }
            return null;
        }

        internal override void ResetClone()
        {
            base.ResetClone();
            m_started = false;
            m_update = m_lateUpdate = m_fixedUpdate = null;
        }

        internal override void CallAwake() => Call(Lifecycle.Awake);
        internal override void CallOnEnable() => Call(Lifecycle.OnEnable);
        internal override void CallOnDisable() => Call(Lifecycle.OnDisable);
        internal override void CallOnDestroy() => Call(Lifecycle.OnDestroy);
        internal override void OnObjectInactive() => StopAllCoroutines();

        internal void CallStart()
        {
            m_started = true;
            var r = Call(Lifecycle.Start);
            if (r is IEnumerator e && !IsDestroyed)
            {
                StartCoroutine(e);
            }
        }

        // ---- coroutines ----
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                throw new NullReferenceException("routine is null");
            }
            if (IsDestroyed || !gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            var c = new Coroutine(this, routine);
            PlayerLoop.s_coroutines.Add(c);
            c.Step();
            return c;
        }
        public void StopAllCoroutines()
        {
            foreach (var c in PlayerLoop.s_coroutines.ToArray())
            {
                if (c.Owner == this)
                {
                    c.Stop();
                }
            }
        }

    }

    /// <summary>Base of the engine's yield instructions.</summary>
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) => Seconds = seconds;
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    /// <summary>A running coroutine: a stack of nested enumerators and what the top one waits for.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal enum Wait { None, NextFrame, Seconds, EndOfFrame, Routine }

        internal readonly MonoBehaviour Owner;
        internal readonly IEnumerator Root;
        readonly Stack<IEnumerator> m_stack = new();
        internal Wait Kind;
        internal float ResumeAt;
        internal int YieldFrame;
        internal Coroutine WaitingOn;
        internal bool Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            Root = routine;
            m_stack.Push(routine);
        }

        internal void Stop()
        {
            if (!Done)
            {
                Done = true;
                m_stack.Clear();
                PlayerLoop.s_coroutines.Remove(this);
                PlayerLoop.ResumeWaiters(this);
            }
        }

        /// <summary>Whether the owner can still run it (destroyed or deactivated owners stop it).</summary>
        internal bool OwnerAlive => !Owner.IsDestroyed && Owner.gameObject != null && Owner.gameObject.activeInHierarchy;

        internal void Step()
        {
            while (!Done)
            {
                if (!OwnerAlive || m_stack.Count == 0)
                {
                    Stop();
                    return;
                }
                var top = m_stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e, Owner);
                    Stop();
                    return;
                }
                if (!more)
                {
                    m_stack.Pop();
                    continue;
                }
                YieldFrame = Time.frameCount;
                switch (top.Current)
                {
                    case null:
                        Kind = Wait.NextFrame;
                        return;
                    case WaitForSeconds w:
                        Kind = Wait.Seconds;
                        ResumeAt = Time.time + w.Seconds;
                        return;
                    case WaitForEndOfFrame:
                        Kind = Wait.EndOfFrame;
                        return;
                    case Coroutine c:
                        if (c.Done)
                        {
                            continue;
                        }
                        Kind = Wait.Routine;
                        WaitingOn = c;
                        return;
                    case IEnumerator nested:
                        m_stack.Push(nested);
                        continue;
                    default:
                        Kind = Wait.NextFrame;
                        return;
                }
            }
        }
    }
}
