// Stand-in for the Unity player loop (Unity engine): startup, frames, fixed steps, coroutines, destroys, main-thread async.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    /// <summary>
    /// Drives each frame in Unity's order. A Frame call runs early-update handlers, posted
    /// continuations and pending Start calls, then fixed steps with the physics event, then Update,
    /// next-frame and timed coroutines, LateUpdate, the render event, end-of-frame coroutines, and
    /// finally the destroys whose time has come.
    /// </summary>
    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad }

    /// <summary>Runs the engine's frame: what the Unity player does each frame, for the Player program and tests.</summary>
    public static class PlayerLoop
    {
        static readonly List<MonoBehaviour> s_behaviours = new();
        static readonly List<MonoBehaviour> s_added = new();
        internal static readonly List<Coroutine> s_coroutines = new();
        static readonly List<(Object obj, float at)> s_destroys = new();
        static MainThreadContext s_context;
        static float s_fixedAccumulator;

        /// <summary>Raised once per fixed step after the FixedUpdate calls (physics integration).</summary>
        internal static event Action PhysicsStep;
        /// <summary>Raised each frame after LateUpdate (canvas layout).</summary>
        internal static event Action BeforeRender;
        /// <summary>Raised at the start of each frame (network polling).</summary>
        internal static event Action EarlyUpdate;

        /// <summary>The thread that runs the frames.</summary>
        internal static Thread MainThread { get; private set; }

        internal static void Register(MonoBehaviour mb) => s_added.Add(mb);

        internal static void QueueDestroy(Object obj, float delay)
        {
            foreach (var d in s_destroys)
            {
                if (ReferenceEquals(d.obj, obj) && d.at <= Time.time + delay)
                {
                    return;
                }
            }
            s_destroys.Add((obj, Time.time + Math.Max(0f, delay)));
        }

        /// <summary>Installs the main-thread context and runs the game's [RuntimeInitializeOnLoadMethod] methods.</summary>
        public static void RunStartup(Assembly game)
        {
            InstallContext();
            var methods = new List<(MethodInfo m, RuntimeInitializeLoadType t)>();
            foreach (var type in game.GetTypes())
            {
                foreach (var m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                    if (a != null && m.GetParameters().Length == 0)
                    {
                        methods.Add((m, a.loadType));
                    }
                }
            }
            // Unlike Unity, both load types run together here, with BeforeSceneLoad sorted first
            // and no scene loaded between them.
            int Order(RuntimeInitializeLoadType t) => t switch
            {
                RuntimeInitializeLoadType.BeforeSceneLoad => 3,
                _ => 4,
            };
            methods.Sort((a, b) => Order(a.t).CompareTo(Order(b.t)));
            foreach (var (m, _) in methods)
            {
                try
                {
                    m.Invoke(null, null);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException ?? e);
                }
            }
            s_context.Drain();
        }

        /// <summary>Makes the calling thread the main thread with a SynchronizationContext that posts to the frame queue.</summary>
        public static void InstallContext()
        {
            MainThread = Thread.CurrentThread;
            s_context ??= new MainThreadContext();
            SynchronizationContext.SetSynchronizationContext(s_context);
        }

        /// <summary>Runs one frame with the given frame time.</summary>
        public static void Frame(float dt)
        {
            if (s_context == null || SynchronizationContext.Current != s_context)
            {
                InstallContext();
            }
            Time.BeginFrame(dt);
            Input.Sync();
            Raise(EarlyUpdate);
            s_context.Drain();
            RunStarts();

            // fixed steps
            s_fixedAccumulator += Time.deltaTime;
            int steps = 0;
            // At most 50 fixed steps run per frame, and any leftover time is then dropped, whereas
            // Unity limits catch-up through Time.maximumDeltaTime.
            while (s_fixedAccumulator >= Time.fixedDeltaTime && steps < 50)
            {
                s_fixedAccumulator -= Time.fixedDeltaTime;
                steps++;
                Time.BeginFixed();
                foreach (var mb in Snapshot())
                {
                    if (mb.m_running && mb.m_started && mb.HasFixedUpdate && !mb.IsDestroyed)
                    {
                        Run(mb.FixedUpdateAction, mb);
                    }
                }
                Raise(PhysicsStep);
                Time.EndFixed();
            }
            if (steps == 50)
            {
                s_fixedAccumulator = 0f;
            }

            RunStarts();
            foreach (var mb in Snapshot())
            {
                if (mb.m_running && mb.m_started && mb.HasUpdate && !mb.IsDestroyed)
                {
                    Run(mb.UpdateAction, mb);
                }
            }
            Coroutines(Coroutine.Wait.NextFrame);
            s_context.Drain();
            foreach (var mb in Snapshot())
            {
                if (mb.m_running && mb.m_started && mb.HasLateUpdate && !mb.IsDestroyed)
                {
                    Run(mb.LateUpdateAction, mb);
                }
            }
            Raise(BeforeRender);
            Coroutines(Coroutine.Wait.EndOfFrame);
            Destroys();
        }

        static void Run(Action a, MonoBehaviour mb)
        {
            try
            {
                a();
            }
            catch (Exception e)
            {
                Debug.LogException(e, mb);
            }
        }

        static void Raise(Action e)
        {
            if (e == null)
            {
                return;
            }
            foreach (Action h in e.GetInvocationList())
            {
                try
                {
                    h();
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                }
            }
        }

        static List<MonoBehaviour> Snapshot()
        {
            if (s_added.Count > 0)
            {
                s_behaviours.AddRange(s_added);
                s_added.Clear();
            }
            s_behaviours.RemoveAll(b => b.IsDestroyed);
            return new List<MonoBehaviour>(s_behaviours);
        }

        static void RunStarts()
        {
            foreach (var mb in Snapshot())
            {
                if (mb.m_running && !mb.m_started && !mb.IsDestroyed)
                {
                    mb.CallStart();
                }
            }
        }

        static void Coroutines(Coroutine.Wait kind)
        {
            int frame = Time.frameCount;
            foreach (var c in s_coroutines.ToArray())
            {
                if (c.Done)
                {
                    continue;
                }
                bool due = c.Kind switch
                {
                    Coroutine.Wait.NextFrame => kind == Coroutine.Wait.NextFrame && c.YieldFrame < frame,
                    Coroutine.Wait.Seconds => kind == Coroutine.Wait.NextFrame && c.YieldFrame < frame && Time.time >= c.ResumeAt,
                    Coroutine.Wait.EndOfFrame => kind == Coroutine.Wait.EndOfFrame,
                    Coroutine.Wait.Routine => c.WaitingOn.Done,
                    _ => false,
                };
                if (due)
                {
                    c.Step();
                }
            }
        }

        /// <summary>Resumes the coroutines that wait for a finished one.</summary>
        internal static void ResumeWaiters(Coroutine done)
        {
            foreach (var c in s_coroutines.ToArray())
            {
                if (!c.Done && c.Kind == Coroutine.Wait.Routine && c.WaitingOn == done)
                {
                    c.Step();
                }
            }
        }

        static void Destroys()
        {
            float now = Time.time;
            var due = s_destroys.FindAll(d => d.at <= now);
            s_destroys.RemoveAll(d => d.at <= now);
            foreach (var (obj, _) in due)
            {
                Object.DestroyNow(obj);
            }
        }

        /// <summary>Calls OnApplicationFocus(focus) on every running script.</summary>
        internal static void SendFocus(bool focus)
        {
            foreach (var mb in Snapshot())
            {
                if (mb.m_running && mb.Lifecycle.OnApplicationFocus != null)
                {
                    mb.Call(mb.Lifecycle.OnApplicationFocus, focus);
                }
            }
        }

        /// <summary>For tests: destroys every object and clears the loop's queues, time and input.</summary>
        public static void Reset()
        {
            foreach (var go in GameObject.s_all.ToArray())
            {
                if (go.transform.parent == null)
                {
                    Object.DestroyNow(go);
                }
            }
            GameObject.s_all.Clear();
            s_behaviours.Clear();
            s_added.Clear();
            s_coroutines.Clear();
            s_destroys.Clear();
            s_fixedAccumulator = 0f;
            s_context?.Clear();
            Time.Reset();
            Input.Reset();
            Application.Reset();
        }

        /// <summary>Posts continuations to a queue that the frames drain on the main thread.</summary>
        sealed class MainThreadContext : SynchronizationContext
        {
            readonly Queue<(SendOrPostCallback cb, object state)> m_queue = new();

            public override void Post(SendOrPostCallback d, object state)
            {
                lock (m_queue)
                {
                    m_queue.Enqueue((d, state));
                }
            }

            public override void Send(SendOrPostCallback d, object state)
            {
                if (Thread.CurrentThread == MainThread)
                {
                    d(state);
                    return;
                }
                using var done = new ManualResetEventSlim();
                Post(s => { try { d(s); } finally { done.Set(); } }, state);
                done.Wait();
            }

            public override SynchronizationContext CreateCopy() => this;

            internal void Clear()
            {
                lock (m_queue)
                {
                    m_queue.Clear();
                }
            }

            internal void Drain()
            {
                int n;
                lock (m_queue)
                {
                    n = m_queue.Count;
                }
                // run what was queued before this drain; new posts wait for the next one
                for (int i = 0; i < n; i++)
                {
                    (SendOrPostCallback cb, object state) item;
                    lock (m_queue)
                    {
                        if (m_queue.Count == 0)
                        {
                            return;
                        }
                        item = m_queue.Dequeue();
                    }
                    try
                    {
                        item.cb(item.state);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
        }
    }
}
