// Stand-in for Unity's player loop (the engine is not available here): one frame at a time in Unity's
// order, coroutines, the main-thread SynchronizationContext, deferred Destroy and quitting.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();
        internal static readonly List<MonoBehaviour> PendingStart = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        internal static readonly List<Object> ToDestroy = new List<Object>();
        static readonly MainThreadContext context = new MainThreadContext();

        public static bool IsQuitting { get; internal set; }

        // `await` continuations resume on the thread that runs the frames, during RunFrame.
        sealed class MainThreadContext : SynchronizationContext
        {
            internal readonly ConcurrentQueue<(SendOrPostCallback, object)> Queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
            internal Thread thread;
            public override void Post(SendOrPostCallback d, object state) => Queue.Enqueue((d, state));
            public override void Send(SendOrPostCallback d, object state)
            {
                if (Thread.CurrentThread == thread)
                {
                    d(state);
                    return;
                }
                using (var done = new ManualResetEventSlim())
                {
                    Post(s => { try { d(s); } finally { done.Set(); } }, state);
                    done.Wait();
                }
            }
            public override SynchronizationContext CreateCopy() => this;
        }

        internal static void EnsureContext()
        {
            if (SynchronizationContext.Current != context)
            {
                context.thread = Thread.CurrentThread;
                SynchronizationContext.SetSynchronizationContext(context);
            }
        }

        // Runs the [RuntimeInitializeOnLoadMethod] static methods of the assembly (before the scene is built).
        public static void RunInitializeOnLoadMethods(Assembly assembly)
        {
            EnsureContext();
            // Every load type but AfterSceneLoad shares one group in reflection order, unlike
            // Unity, which runs SubsystemRegistration, AfterAssembliesLoaded, BeforeSplashScreen
            // and BeforeSceneLoad as separate steps in that order.
            var found = assembly.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Select(m => (m, a: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
                .Where(x => x.a != null)
                .OrderBy(x => x.a.loadType == RuntimeInitializeLoadType.AfterSceneLoad ? 1 : 0);
            foreach (var (m, _) in found)
            {
                try
                {
                    m.Invoke(null, null);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException);
                }
            }
        }

        public static void RunFrame()
        {
            EnsureContext();
            while (PendingStart.Count > 0)
            {
                var mb = PendingStart[0];
                PendingStart.RemoveAt(0);
                if (!mb.started && mb.onEnabled && !mb.destroyed)
                {
                    mb.started = true;
                    mb.Message("Start");
                }
            }
            // A frame here calls only Start, Update and LateUpdate on scripts: unlike Unity, no
            // FixedUpdate or physics step runs.
            CallAll("Update");
            foreach (var c in Coroutines.ToArray())
                if (!c.done && Ready(c))
                    Step(c);
            RunPosted();
            CallAll("LateUpdate");
            foreach (var c in Coroutines.ToArray())
                if (!c.done && c.waitFor is WaitForEndOfFrame)
                    Step(c);
            DestroyPending();
            Input.EndFrame();
            Time.Advance();
        }

        static void CallAll(string method)
        {
            foreach (var mb in Live.ToArray())
                if (mb.onEnabled && mb.started && !mb.destroyed)
                    mb.Message(method);
        }

        static void RunPosted()
        {
            for (int n = context.Queue.Count; n > 0 && context.Queue.TryDequeue(out var item); n--)
            {
                try
                {
                    item.Item1(item.Item2);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        static void DestroyPending()
        {
            while (ToDestroy.Count > 0)
            {
                var list = ToDestroy.ToArray();
                ToDestroy.Clear();
                foreach (var o in list)
                    if (o)
                        o.DestroyNow();
            }
        }

        static bool Ready(Coroutine c)
        {
            switch (c.waitFor)
            {
                case WaitForEndOfFrame _:
                    return false;
                case WaitForSeconds _:
                    return c.frame < Time.frameCount && Time.time >= c.resumeAt;
                case Coroutine other:
                    return other.done;
                case AsyncOperation op:
                    return op.isDone;
                default:
                    return c.frame < Time.frameCount;
            }
        }

        // Runs a coroutine until it waits or ends; a yielded IEnumerator runs nested.
        internal static void Step(Coroutine c)
        {
            while (!c.done)
            {
                var top = c.stack.Peek();
                bool more;
                try
                {
                    EnsureContext();
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Finish(c);
                    return;
                }
                if (c.done)
                    return;
                if (!more)
                {
                    c.stack.Pop();
                    if (c.stack.Count > 0)
                        continue;
                    Finish(c);
                    // A coroutine waiting for this one resumes at once, as in Unity.
                    foreach (var waiting in Coroutines.Where(x => x.waitFor == c).ToList())
                        Step(waiting);
                    return;
                }
                var y = top.Current;
                if (y is IEnumerator nested)
                {
                    c.stack.Push(nested);
                    continue;
                }
                c.waitFor = y;
                c.frame = Time.frameCount;
                if (y is WaitForSeconds w)
                    c.resumeAt = Time.time + w.seconds;
                return;
            }
        }

        static void Finish(Coroutine c)
        {
            c.done = true;
            Coroutines.Remove(c);
        }

        internal static void Stop(Func<Coroutine, bool> which)
        {
            foreach (var c in Coroutines.Where(which).ToList())
                Finish(c);
        }

        // Application.Quit: OnApplicationQuit on every active MonoBehaviour, then the loop ends.
        internal static void Quit()
        {
            if (IsQuitting)
                return;
            IsQuitting = true;
            foreach (var mb in Live.ToArray())
                mb.Message("OnApplicationQuit");
        }

        // Destroys every scene object and clears the engine's static state (a fresh scene for tests).
        public static void Reset()
        {
            EnsureContext();
            foreach (var go in GameObject.All.Where(g => g.transform.parent == null).ToList())
                go.DestroyNow();
            GameObject.All.Clear();
            Live.Clear();
            PendingStart.Clear();
            Coroutines.Clear();
            ToDestroy.Clear();
            while (context.Queue.TryDequeue(out _)) { }
            IsQuitting = false;
            Time.Reset();
            Input.Reset();
            Resources.Reset();
            AssetBundle.UnloadAllAssetBundles(false);
            Shader.Reset();
            Application.ResetLogListeners();
            GUIUtility.systemCopyBuffer = "";
        }

        // The player console: one command a line, frames run as each command needs; quits at the end.
        public static void Run(TextReader input, TextWriter output)
        {
            EnsureContext();
            // The player's environment has a Desktop folder, as Windows has (Mono: $XDG_DESKTOP_DIR or ~/Desktop).
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
            RunFrame();
            string line;
            while (!IsQuitting && (line = input.ReadLine()) != null)
            {
                PlayerConsole.Run(line, output);
                output.Flush();
            }
            Application.Quit();
        }
    }
}
