// Stand-in for Unity's player loop, Time and coroutines: one frame runs Start, FixedUpdate,
// Update, LateUpdate (in DefaultExecutionOrder), coroutines, OnGUI with a Repaint event, and then
// the destroys of that frame. The host calls Engine.RunFrame; nothing here renders.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        public static float time => (float)timeAsDouble;
        public static double timeAsDouble { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float fixedDeltaTime { get; internal set; } = 0.02f;
        public static int frameCount { get; internal set; }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal enum Phase { Update, FixedUpdate }
        private readonly MonoBehaviour owner;
        private readonly IEnumerator routine;
        private Phase waitPhase = Phase.Update;
        private double resumeAt;
        private Coroutine inner;
        private int startedFrame;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; this.routine = routine; }

        internal void Step(Phase phase, bool force = false)
        {
            if (done) return;
            if (!force)
            {
                if (!owner || !owner.isActiveAndEnabled) return;
                if (phase != waitPhase || Time.timeAsDouble < resumeAt || inner is { done: false }) return;
                if (waitPhase == Phase.Update && startedFrame == Time.frameCount && resumeAt == 0) return;
            }
            startedFrame = Time.frameCount;
            if (!routine.MoveNext()) { done = true; owner.coroutines.Remove(this); return; }
            waitPhase = Phase.Update; resumeAt = 0; inner = null;
            switch (routine.Current)
            {
                case WaitForSeconds wait: resumeAt = Time.timeAsDouble + wait.seconds; break;
                case WaitForFixedUpdate: waitPhase = Phase.FixedUpdate; break;
                case Coroutine c: inner = c; break;
                case IEnumerator nested: inner = owner.StartCoroutine(nested); break;
            }
        }
    }

    /// <summary>
    /// The stand-in's engine: keeps the scene and runs frames. Not part of Unity's API; the host
    /// and tests drive it.
    /// </summary>
    public static class Engine
    {
        private static readonly List<GameObject> objects = new();
        private static readonly List<Behaviour> live = new();
        private static readonly List<(Object Target, double At)> pendingDestroys = new();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new();

        /// <summary>
        /// Hook for the networking stand-in: runs a frame message of a behaviour once on each client
        /// that holds its own copy of it, and answers false for a behaviour that only this process runs.
        /// </summary>
        public static Func<Behaviour, Action, bool> RunOnClients;

        /// <summary>Hook for the networking stand-in: the client whose code runs now (null outside a room).</summary>
        public static Func<object> CurrentClient;

        /// <summary>Hook for the networking stand-in: runs the action as that client.</summary>
        public static Action<object, Action> RunAsClient;

        // A behaviour that a client's code made runs on that client; one made outside a room runs
        // on whichever client this frame is.
        private static void Frame(Behaviour b, string message)
        {
            if (RunOnClients != null && RunOnClients(b, () => Send(b, message))) return;
            if (b.owner != null && RunAsClient != null) RunAsClient(b.owner, () => Send(b, message));
            else Send(b, message);
        }

        internal static void Register(GameObject go) => objects.Add(go);
        internal static void Unregister(GameObject go) => objects.Remove(go);
        internal static IEnumerable<GameObject> AllObjects() => objects.ToArray().Where(o => o);
        internal static void Track(Behaviour behaviour) { if (!live.Contains(behaviour)) live.Add(behaviour); }
        internal static void QueueDestroy(Object target, double at) => pendingDestroys.Add((target, at));

        private static MethodInfo Message(Type type, string name)
        {
            if (messages.TryGetValue((type, name), out MethodInfo method)) return method;
            for (Type t = type; t != null && method == null; t = t.BaseType)
                method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return messages[(type, name)] = method;
        }

        internal static void Send(Behaviour target, string name)
        {
            if (target is not MonoBehaviour mono) return;
            MethodInfo method = Message(target.GetType(), name);
            if (method == null) return;
            try
            {
                object result = method.Invoke(target, null);
                if (result is IEnumerator routine) mono.StartCoroutine(routine);
            }
            catch (TargetInvocationException e)
            {
                // Unity logs an exception in a message and goes on with the frame.
                Debug.LogError($"{e.InnerException?.GetType().Name} in {target.GetType().Name}.{name}: {e.InnerException?.Message}\n{e.InnerException?.StackTrace}");
            }
        }

        private static readonly Dictionary<Type, int> orders = new();
        private static int Order(Behaviour b)
        {
            Type type = b.GetType();
            if (!orders.TryGetValue(type, out int order)) orders[type] = order = type.GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;
            return order;
        }

        private static List<Behaviour> Running()
        {
            live.RemoveAll(b => !b || !b.live);
            return live.Where(b => b.isActiveAndEnabled).OrderBy(Order).ToList();
        }

        private static void Each(string message)
        {
            foreach (Behaviour b in Running()) if (b.isActiveAndEnabled) Frame(b, message);
        }

        private static void Coroutines(Coroutine.Phase phase)
        {
            foreach (Behaviour b in Running())
                if (b is MonoBehaviour mono) foreach (Coroutine c in mono.coroutines.ToArray()) c.Step(phase);
        }

        /// <summary>Runs one frame of deltaTime seconds.</summary>
        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = Time.fixedDeltaTime = deltaTime;
            Time.timeAsDouble += deltaTime;
            Time.frameCount++;
            foreach (Behaviour b in Running())
                if (!b.started && b.isActiveAndEnabled) { b.started = true; Frame(b, "Start"); }
            Each("FixedUpdate");
            Coroutines(Coroutine.Phase.FixedUpdate);
            Each("Update");
            Coroutines(Coroutine.Phase.Update);
            Each("LateUpdate");
            GUI.BeginFrame();
            Event.current = new Event { type = EventType.Layout };
            Each("OnGUI");
            Event.current = new Event { type = EventType.Repaint };
            Each("OnGUI");
            ApplyDestroys();
        }

        internal static void ApplyDestroys()
        {
            foreach (var pending in pendingDestroys.ToArray())
                if (pending.At <= Time.timeAsDouble + 1e-6)
                {
                    pendingDestroys.Remove(pending);
                    if (pending.Target) pending.Target.DestroyNow();
                }
        }

        /// <summary>Destroys every object, as a fresh process would start. For tests and the host.</summary>
        public static void Reset()
        {
            foreach (GameObject go in objects.ToArray()) if (go.transform.parent is null) go.DestroyNow();
            objects.Clear(); live.Clear(); pendingDestroys.Clear();
            Resources.Clear();
            Time.timeAsDouble = 0; Time.frameCount = 0;
        }

        /// <summary>Destroys the scene's objects, keeping those marked DontDestroyOnLoad.</summary>
        public static void LoadScene()
        {
            foreach (GameObject go in objects.ToArray())
                if (go && go.transform.parent is null && !go.dontDestroyOnLoad) go.DestroyNow();
        }
    }
}
