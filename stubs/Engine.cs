// Stand-in for the Unity engine's player loop: it keeps the scene's objects, runs frames,
// coroutines and pending destroys, holds the keys, and prints the log. Not the engine itself.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static class Engine
    {
        /// <summary>Length of one frame; one fixed step of Time.fixedDeltaTime runs per 0.02 s.</summary>
        public static float FrameTime = 0.02f;
        /// <summary>Where the game's log goes; the host may silence it. Every line is kept in Log too.</summary>
        public static TextWriter LogWriter = Console.Out;
        public static readonly List<string> Log = new List<string>();

        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> nextDown = new HashSet<KeyCode>();

        private static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<Behaviour> behaviours = new List<Behaviour>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<KeyValuePair<Object, float>> destroys = new List<KeyValuePair<Object, float>>();
        private static readonly Dictionary<string, MethodInfo> messages = new Dictionary<string, MethodInfo>();
        private static float fixedTime;

        /// <summary>Runs after each fixed step's integration: the game's own physics pass.</summary>
        public static event Action AfterPhysicsStep;

        /// <summary>A fresh engine: no objects, time zero, no keys.</summary>
        public static void Reset()
        {
            foreach (var go in objects.ToArray()) go.destroyed = true;
            objects.Clear(); behaviours.Clear(); coroutines.Clear(); destroys.Clear();
            held.Clear(); down.Clear(); nextDown.Clear(); Log.Clear(); frameStartWork.Clear();
            AfterPhysicsStep = null;
            Time.time = Time.deltaTime = Time.unscaledDeltaTime = Time.realtimeSinceStartup = fixedTime = 0f;
            Time.frameCount = 0;
            Time.fixedDeltaTime = 0.02f;
            // Reseeds Random with 0 so each run draws the same numbers; Unity seeds it from an
            // arbitrary value at startup.
            UnityEngine.Random.InitState(0);
            ImmediateGui.Reset();
        }

        public static void Print(string line)
        {
            Log.Add(line);
            LogWriter?.WriteLine(line);
        }

        // ---------------- keys ----------------
        public static void Hold(KeyCode key) { if (held.Add(key)) nextDown.Add(key); }
        public static void Release(KeyCode key) { held.Remove(key); }
        public static void Press(KeyCode key) { nextDown.Add(key); }

        // ---------------- objects ----------------
        internal static void Register(GameObject go) { objects.Add(go); }

        internal static void Added(Component c)
        {
            if (c is Behaviour b)
            {
                behaviours.Add(b);
                if (c.gameObject.activeInHierarchy) Awake(b);
            }
        }

        internal static void AwakeTree(GameObject go)
        {
            foreach (var b in go.GetComponentsInChildren<Behaviour>(false)) Awake(b);
        }

        private static void Awake(Behaviour b)
        {
            if (b.awoken) return;
            b.awoken = true;
            Send(b, "Awake");
        }

        internal static void KeepOnLoad(Object obj)
        {
            var go = obj as GameObject ?? (obj as Component)?.gameObject;
            if (go == null) return;
            while (go.transform.parent != null) go = go.transform.parent.gameObject;
            go.keepOnLoad = true;
        }

        public static T[] FindAll<T>() where T : Object
        {
            var found = new List<T>();
            foreach (var go in objects.ToArray())
            {
                if (go.destroyed || !go.activeInHierarchy) continue;
                if (go is T g) found.Add(g);
                foreach (var c in go.components) if (!c.destroyed && c is T t) found.Add(t);
            }
            return found.ToArray();
        }

        internal static void Destroy(Object obj, float delay)
        {
            if (ReferenceEquals(obj, null) || obj.destroyed) return;
            // Assets such as materials or textures are marked destroyed at once when there is no
            // delay; Unity defers every Destroy until after the current Update loop.
            if (!(obj is GameObject) && !(obj is Component) && delay <= 0) { obj.destroyed = true; return; }
            destroys.Add(new KeyValuePair<Object, float>(obj, Time.time + delay));
        }

        /// <summary>Destroys at once, running OnDestroy on each behaviour of the object and its children.</summary>
        public static void DestroyNow(Object obj)
        {
            if (ReferenceEquals(obj, null) || obj.destroyed) return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (var c in go.components.ToArray()) DestroyNow(c);
                go.destroyed = true;
                go.transform.SetParent(null, true);
                objects.Remove(go);
                return;
            }
            // Destroying a Transform is silently ignored here; Unity refuses it and logs an error.
            if (obj is Transform) return;
            if (!(obj is Component)) { obj.destroyed = true; return; }
            var comp = (Component)obj;
            if (comp is Behaviour b && b.awoken) Send(b, "OnDestroy");
            comp.destroyed = true;
            comp.gameObject.components.Remove(comp);
            if (comp is Behaviour bb) behaviours.Remove(bb);
            coroutines.RemoveAll(co => co.owner == comp);
        }

        /// <summary>A scene change: everything not kept through DontDestroyOnLoad goes.</summary>
        public static void ClearScene()
        {
            foreach (var go in objects.Where(o => o.transform.parent == null && !o.keepOnLoad).ToArray()) DestroyNow(go);
            destroys.RemoveAll(d => d.Key.destroyed);
        }

        internal static Object Clone(Object original, Transform parent, Tuple<Vector3, Quaternion> pose)
        {
            if (original is GameObject go)
            {
                var copy = CloneTree(go, parent);
                copy.name = go.name + "(Clone)";
                if (pose != null) { copy.transform.position = pose.Item1; copy.transform.rotation = pose.Item2; }
                if (copy.activeInHierarchy) AwakeTree(copy);
                return copy;
            }
            if (original is Component c) return ((GameObject)Clone(c.gameObject, parent, pose)).components[c.gameObject.components.IndexOf(c)];
            // Only GameObjects and components can be cloned here; Unity's Instantiate also copies
            // other objects such as materials or ScriptableObjects.
            throw new NotSupportedException("Instantiate of " + original.GetType().Name);
        }

        private static GameObject CloneTree(GameObject src, Transform parent)
        {
            var go = new GameObject(src.name) { layer = src.layer, tag = src.tag };
            if (!src.activeSelf) go.SetActive(false);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = src.transform.localPosition;
            go.transform.localRotation = src.transform.localRotation;
            go.transform.localScale = src.transform.localScale;
            foreach (var c in src.components)
            {
                if (c is Transform || c.destroyed) continue;
                var copy = (Component)c.CloneMembers();
                copy.attach(go);
                go.components.Add(copy);
                if (copy is Behaviour b) { b.awoken = b.started = false; behaviours.Add(b); }
            }
            foreach (var child in src.transform.children) CloneTree(child.gameObject, go.transform);
            return go;
        }

        // ---------------- coroutines ----------------
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { owner = owner };
            co.stack.Push(routine);
            coroutines.Add(co);
            Step(co);
            return co;
        }

        private static void Step(Coroutine co)
        {
            try
            {
                while (co.stack.Count > 0)
                {
                    var top = co.stack.Peek();
                    if (!top.MoveNext()) { co.stack.Pop(); continue; }
                    var y = top.Current;
                    if (y is IEnumerator nested) { co.stack.Push(nested); continue; }
                    co.wait = y;
                    co.waitFrame = Time.frameCount;
                    if (y is WaitForSeconds ws) co.resumeAt = Time.time + ws.seconds;
                    if (y is WaitForSecondsRealtime wr) co.resumeAt = Time.realtimeSinceStartup + wr.seconds;
                    return;
                }
            }
            catch (Exception e)
            {
                Print("[EXC] " + e.GetType().Name + ": " + e.Message);
            }
            co.done = true;
            coroutines.Remove(co);
        }

        private static bool ReadyInUpdate(Coroutine co, object w)
        {
            if (w is WaitForSeconds) return Time.time >= co.resumeAt - 1e-5f;
            if (w is WaitForSecondsRealtime) return Time.realtimeSinceStartup >= co.resumeAt - 1e-5f;
            if (w is AsyncOperation op) return op.isDone;
            if (w is Coroutine other) return other.done;
            return !(w is WaitForFixedUpdate) && !(w is WaitForEndOfFrame);
        }

        // ---------------- frames ----------------
        internal static readonly List<Action> frameStartWork = new List<Action>();

        /// <summary>One frame: fixed steps, Update, coroutines, LateUpdate, OnGUI, end of frame, destroys.</summary>
        public static void RunFrame()
        {
            Time.frameCount++;
            Time.deltaTime = Time.unscaledDeltaTime = FrameTime;
            Time.time += FrameTime;
            // Real time advances by exactly one frame's length, so it stays equal to game time
            // from a reset; in Unity it follows the wall clock.
            Time.realtimeSinceStartup += FrameTime;
            down.Clear();
            down.UnionWith(nextDown);
            nextDown.Clear();
            foreach (var work in frameStartWork.ToArray()) work();

            // Every owed fixed step runs, however long the frame; Unity caps the steps per frame
            // through Time.maximumDeltaTime.
            while (fixedTime + Time.fixedDeltaTime <= Time.time + 1e-5f)
            {
                fixedTime += Time.fixedDeltaTime;
                StartPending();
                SendAll("FixedUpdate");
                Physics.Simulate(Time.fixedDeltaTime);
                AfterPhysicsStep?.Invoke();
                foreach (var co in coroutines.ToArray()) if (co.wait is WaitForFixedUpdate && coroutines.Contains(co)) Step(co);
            }

            StartPending();
            SendAll("Update");
            foreach (var co in coroutines.ToArray())
            {
                if (!coroutines.Contains(co)) continue;
                if (co.owner == null || !co.owner.gameObject.activeInHierarchy) { coroutines.Remove(co); continue; }
                if (co.waitFrame < Time.frameCount && ReadyInUpdate(co, co.wait)) Step(co);
            }
            SendAll("LateUpdate");
            ImmediateGui.BeginPass();
            SendAll("OnGUI");
            ImmediateGui.EndPass();
            foreach (var co in coroutines.ToArray()) if (co.wait is WaitForEndOfFrame && coroutines.Contains(co)) Step(co);

            foreach (var d in destroys.ToArray())
            {
                if (d.Value > Time.time + 1e-5f) continue;
                destroys.Remove(d);
                DestroyNow(d.Key);
            }
        }

        public static void RunFrames(int count) { for (int i = 0; i < count; i++) RunFrame(); }
        public static void RunSeconds(float seconds) { RunFrames(Mathf.CeilToInt(seconds / FrameTime - 1e-4f)); }

        private static void StartPending()
        {
            foreach (var b in behaviours.ToArray())
            {
                if (b.started || !b.awoken || b.destroyed || !b.enabled || !b.gameObject.activeInHierarchy) continue;
                b.started = true;
                Send(b, "Start");
            }
        }

        private static void SendAll(string message)
        {
            foreach (var b in behaviours.ToArray())
            {
                if (!b.started || b.destroyed || !b.enabled || !b.gameObject.activeInHierarchy) continue;
                Send(b, message);
            }
        }

        /// <summary>Calls a message method by name, private ones too, as the engine does.</summary>
        public static void Send(Component target, string message, object arg = null)
        {
            var method = FindMessage(target.GetType(), message);
            if (method == null) return;
            try
            {
                var args = method.GetParameters().Length == 0 ? null : new[] { arg };
                var result = method.Invoke(target, args);
                // A coroutine is started for any message that returns an IEnumerator, Update
                // included. Unity allows this only for some messages such as Start, and reports an
                // error for Update.
                if (result is IEnumerator routine && target is MonoBehaviour mb) StartCoroutine(mb, routine);
            }
            catch (TargetInvocationException e)
            {
                Print("[EXC] " + e.InnerException.GetType().Name + ": " + e.InnerException.Message + " in " + target.GetType().Name + "." + message);
            }
        }

        private static MethodInfo FindMessage(Type type, string message)
        {
            string key = type.FullName + "." + message;
            if (messages.TryGetValue(key, out var found)) return found;
            for (var t = type; t != null && t != typeof(Component); t = t.BaseType)
            {
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == message && m.GetParameters().Length <= 1);
                if (found != null) break;
            }
            messages[key] = found;
            return found;
        }
    }
}
