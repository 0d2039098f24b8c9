// Stand-in for the Unity engine (host program): the player. It runs frames (Start, Update, posted
// continuations, LateUpdate, destroys), sends the MonoBehaviour messages by name, owns the output
// that Debug and Application print to, and reads one command a line (see Commands.cs).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static partial class Player
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();        // creation order
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>(); // creation order
        internal static volatile bool quitRequested;

        private static readonly List<Behaviour> startQueue = new List<Behaviour>();
        private static readonly List<Object> endOfFrame = new List<Object>();
        private static readonly List<(Object obj, float left)> timed = new List<(Object, float)>();
        private static readonly ConcurrentQueue<(SendOrPostCallback callback, object state)> posted = new ConcurrentQueue<(SendOrPostCallback, object)>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static readonly object outputLock = new object();
        private static TextWriter output = Console.Out;
        private static double lastFrame;
        internal static long serials;
        private static BlockingCollection<string> inputLines;

        /// <summary>
        /// Starts the player afresh: destroys every object, clears the frame queues and the
        /// Application/Time state, sets the output (null: the console), installs the main
        /// thread's SynchronizationContext here, then calls the [RuntimeInitializeOnLoadMethod] methods.
        /// </summary>
        public static void Reset(TextWriter output = null)
        {
            DestroyAll();
            startQueue.Clear(); endOfFrame.Clear(); timed.Clear();
            while (posted.TryDequeue(out _)) { }
            quitRequested = false;
            Application.targetFrameRate = -1;
            Time.deltaTime = 0;
            lock (outputLock) Player.output = output ?? Console.Out;
            InstallContext();
            lastFrame = clock.Elapsed.TotalSeconds;
            RunInitializers();
        }

        /// <summary>
        /// One frame: pending Start calls, Update, posted continuations, LateUpdate, then the
        /// destroys that are due. deltaTime &lt; 0: the real time since the last frame (at most 0.1 s).
        /// </summary>
        public static void Frame(float deltaTime = -1)
        {
            var now = clock.Elapsed.TotalSeconds;
            if (deltaTime < 0) deltaTime = (float)Math.Clamp(now - lastFrame, 0, 0.1);
            lastFrame = now;
            Time.deltaTime = deltaTime;

            startQueue.Sort((a, b) => a.serial.CompareTo(b.serial));
            for (int i = 0; i < startQueue.Count; i++)
            {
                var b = startQueue[i];
                if (b.destroyed) startQueue.RemoveAt(i--);
                else if (b.isActiveAndEnabled) { startQueue.RemoveAt(i--); b.started = true; Send(b, "Start"); }
            }
            foreach (var b in behaviours.ToArray()) if (b.started && b.isActiveAndEnabled) Send(b, "Update");
            for (int n = posted.Count; n > 0 && posted.TryDequeue(out var p); n--)
            {
                try { p.callback(p.state); } catch (Exception e) { Debug.LogException(e); }
            }
            foreach (var b in behaviours.ToArray()) if (b.started && b.isActiveAndEnabled) Send(b, "LateUpdate");

            var due = new List<Object>(endOfFrame);
            endOfFrame.Clear();
            for (int i = 0; i < timed.Count; i++)
            {
                var (obj, left) = timed[i];
                if (left - deltaTime > 0) timed[i] = (obj, left - deltaTime);
                else { due.Add(obj); timed.RemoveAt(i--); }
            }
            foreach (var obj in due) DestroyNow(obj);
        }

        /// <summary>
        /// The host loop: frames at about 60 a second, one command a line from input (read on a
        /// background thread) run between frames. Ends on "quit", end of input or Application.Quit,
        /// then sends OnApplicationQuit, destroys everything and returns 0.
        /// </summary>
        public static int Run(TextReader input, TextWriter output = null)
        {
            if (output != null) lock (outputLock) Player.output = output;
            InstallContext();
            var lines = new BlockingCollection<string>();
            inputLines = lines;
            var reader = new Thread(() =>
            {
                try { for (string line; (line = input.ReadLine()) != null;) lines.Add(line); }
                catch (Exception) { }
                finally { lines.CompleteAdding(); }
            }) { IsBackground = true, Name = "Player input" };
            reader.Start();
            try
            {
                while (!quitRequested)
                {
                    var start = clock.Elapsed.TotalSeconds;
                    Frame();
                    if (lines.TryTake(out var line)) Command(line);
                    else if (lines.IsCompleted) break;
                    var left = 1.0 / 60 - (clock.Elapsed.TotalSeconds - start);
                    if (left > 0) Thread.Sleep(TimeSpan.FromSeconds(left));
                }
                Quit();
            }
            finally { inputLines = null; }
            return 0;
        }

        /// <summary>
        /// The next line of the player's input, for host stand-ins that ask the user (a file
        /// dialog): the next line read by Run. Null at the end of input.
        /// </summary>
        public static string ReadInputLine()
        {
            try { return inputLines?.Take(); } catch (InvalidOperationException) { return null; }
        }

        /// <summary>Writes one line to the player's output (thread-safe).</summary>
        public static void Print(string line)
        {
            lock (outputLock)
            {
                output.WriteLine(line);
                output.Flush();
            }
        }

        private static void Quit()
        {
            foreach (var b in behaviours.ToArray()) if (b.awoken && !b.destroyed) Send(b, "OnApplicationQuit");
            DestroyAll();
        }

        // ---- MonoBehaviour messages ----

        /// <summary>Calls the named message (private ones and base classes' too); an exception is logged.</summary>
        internal static void Send(Behaviour b, string message, params object[] args)
        {
            if (b is not MonoBehaviour) return;
            var key = (b.GetType(), message);
            if (!messages.TryGetValue(key, out var method))
            {
                for (var t = b.GetType(); method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        .FirstOrDefault(m => m.Name == message && m.GetParameters().Length == args.Length);
                messages[key] = method;
            }
            if (method == null) return;
            try { method.Invoke(b, BindingFlags.DoNotWrapExceptions, null, args, null); }
            catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>Awake (once) and OnEnable for a component whose object is active in the scene.</summary>
        internal static void WakeComponent(Behaviour b)
        {
            if (b.destroyed || !b.gameObject.activeInHierarchy) return;
            if (!b.awoken)
            {
                b.awoken = true;
                if (b is MonoBehaviour) startQueue.Add(b);
                Send(b, "Awake");
            }
            if (b.enabled && !b.enabledCalled && !b.destroyed && b.gameObject.activeInHierarchy)
            {
                b.enabledCalled = true;
                Send(b, "OnEnable");
            }
        }

        internal static void SleepComponent(Behaviour b)
        {
            if (!b.enabledCalled) return;
            b.enabledCalled = false;
            Send(b, "OnDisable");
        }

        /// <summary>Wakes the object's components and its children's, if it is active in the scene.</summary>
        internal static void Wake(GameObject g)
        {
            if (!g.activeInHierarchy) return;
            foreach (var c in g.components.ToArray()) if (c is Behaviour b) WakeComponent(b);
            foreach (var child in g.transform.children.ToArray()) Wake(child.gameObject);
        }

        /// <summary>OnDisable for everything below that had OnEnable; call once the object is inactive.</summary>
        internal static void Sleep(GameObject g)
        {
            foreach (var c in g.components.ToArray()) if (c is Behaviour b) SleepComponent(b);
            foreach (var child in g.transform.children.ToArray()) Sleep(child.gameObject);
        }

        // ---- Destroy ----

        internal static void ScheduleDestroy(Object obj, float t)
        {
            if (ReferenceEquals(obj, null)) return;
            if (t > 0) timed.Add((obj, t)); else endOfFrame.Add(obj);
        }

        private static void DestroyNow(Object obj)
        {
            if (ReferenceEquals(obj, null) || obj.destroyed) return;
            if (obj is GameObject g)
            {
                Sleep(g);
                SendDestroy(g);
                MarkDestroyed(g);
                g.transform.SetParent(null);
                objects.RemoveAll(o => o.destroyed);
                behaviours.RemoveAll(b => b.destroyed);
            }
            else if (obj is Component c && c is not Transform)
            {
                if (c is Behaviour b) { SleepComponent(b); if (b.awoken) Send(b, "OnDestroy"); }
                c.destroyed = true;
                c.gameObject.components.Remove(c);
                if (c is MonoBehaviour mb) behaviours.Remove(mb);
            }
        }

        private static void SendDestroy(GameObject g)
        {
            foreach (var c in g.components.ToArray()) if (c is Behaviour b && b.awoken && !b.destroyed) Send(b, "OnDestroy");
            foreach (var child in g.transform.children.ToArray()) SendDestroy(child.gameObject);
        }

        private static void MarkDestroyed(GameObject g)
        {
            g.destroyed = true;
            foreach (var c in g.components) c.destroyed = true;
            foreach (var child in g.transform.children) MarkDestroyed(child.gameObject);
        }

        private static void DestroyAll()
        {
            foreach (var g in objects.ToArray()) if (g.transform.parent is null) DestroyNow(g);
            objects.Clear();
            behaviours.Clear();
        }

        // ---- Start-up ----

        private static void RunInitializers()
        {
            var engine = typeof(Player).Assembly.GetName().Name;
            bool usesEngine(Assembly a) => !a.IsDynamic && a.GetReferencedAssemblies().Any(r => r.Name == engine);
            var assemblies = new HashSet<Assembly>(AppDomain.CurrentDomain.GetAssemblies());
            foreach (var a in assemblies.Where(usesEngine).ToArray())
                foreach (var r in a.GetReferencedAssemblies())
                    try { assemblies.Add(Assembly.Load(r)); } catch (Exception) { }

            var methods = assemblies.Where(usesEngine).OrderBy(a => a.FullName)
                .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } })
                .Where(t => !t.ContainsGenericParameters)
                .SelectMany(t => t.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Where(m => m.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute)) && m.GetParameters().Length == 0);
            foreach (var m in methods.ToArray())
            {
                try { m.Invoke(null, BindingFlags.DoNotWrapExceptions, null, null, null); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        private static void InstallContext()
        {
            SynchronizationContext.SetSynchronizationContext(new MainThreadContext());
        }

        /// <summary>Runs posted continuations inside the frame loop, so await comes back to the main thread.</summary>
        private sealed class MainThreadContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => posted.Enqueue((d, state));

            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
