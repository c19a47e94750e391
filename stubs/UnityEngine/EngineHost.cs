// Host-only part of the UnityEngine stand-in: the real engine runs its own frame loop, this stand-in
// lets the host drive it. EngineHost.RunFrame() runs one frame (time advances, pending Starts,
// Updates, coroutines, LateUpdates, then the deferred Destroys); EngineHost.Reset() destroys every
// object and resets time; EngineHost.Log receives Debug output. `World` is the internal bookkeeping.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static partial class EngineHost
    {
        /// <summary>Seconds one frame advances Time.time, unscaledTime and realtimeSinceStartup.</summary>
        public static float FrameSeconds = 1f / 60f;

        /// <summary>Receives every Debug message as (level, text); level is Log, Warning, Error or Exception.</summary>
        public static Action<string, string> Log = (level, text)
            => Console.WriteLine(level == "Log" ? text : $"[{level}] {text}");

        /// <summary>Layer names LayerMask.NameToLayer knows; the engine's built-in ones, the host adds the game's.</summary>
        public static readonly Dictionary<string, int> Layers = new Dictionary<string, int>
        {
            ["Default"] = 0, ["TransparentFX"] = 1, ["Ignore Raycast"] = 2, ["Water"] = 4, ["UI"] = 5
        };

        public static void RunFrame() => RunFrame(FrameSeconds);

        /// <summary>
        /// A frame here sends only Start, Update, coroutine steps and LateUpdate. Unity also sends
        /// FixedUpdate and other physics and rendering callbacks, and this loop sends none of them.
        /// </summary>
        public static void RunFrame(float seconds)
        {
            Time.Advance(seconds);
            foreach (var b in World.Live())
                if (!b.started && b.isActiveAndEnabled)
                {
                    b.started = true;
                    if (World.Send(b, "Start") is IEnumerator routine && b.isActiveAndEnabled) b.StartCoroutine(routine);
                }
            foreach (var b in World.Live()) if (b.started && b.isActiveAndEnabled) World.Send(b, "Update");
            foreach (var b in World.Live())
                foreach (var co in b.routines.ToArray())
                    if (co.lastStepFrame != Time.frameCount && co.Ready && b.gameObject.activeInHierarchy) co.Step();
            foreach (var b in World.Live()) if (b.started && b.isActiveAndEnabled) World.Send(b, "LateUpdate");
            UI.Graphic.UpdateDirty();
            World.FlushDestroys();
        }


        /// <summary>Destroys every object at once and resets time and frame count to zero.</summary>
        public static void Reset()
        {
            foreach (var go in World.Objects.OfType<GameObject>().Where(g => !g.destroyed && g.transform.parent == null).ToList())
                World.DestroyNow(go);
            foreach (var o in World.Objects.ToList()) World.DestroyNow(o);
            World.Objects.Clear();
            World.Behaviours.Clear();
            World.Pending.Clear();
            UI.Graphic.Dirty.Clear();
            pointer = null;
            Time.Reset();
        }
    }

    internal static class World
    {
        internal static readonly List<Object> Objects = new List<Object>();
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<Object> Pending = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        internal static MonoBehaviour[] Live() => Behaviours.Where(b => !b.destroyed).ToArray();

        internal static T[] Find<T>(bool includeInactive) where T : Object
        {
            var found = new List<T>();
            foreach (var o in Objects.ToArray())
            {
                if (o.destroyed) continue;
                if (o is T t && (includeInactive || !(o is GameObject g) || g.activeInHierarchy)) found.Add(t);
                if (o is GameObject go && (includeInactive || go.activeInHierarchy))
                    foreach (var c in go.components)
                        if (!c.destroyed && c is T ct && !(c is Transform && o is T) && (includeInactive || !(c is Behaviour b) || b.enabled)) found.Add(ct);
            }
            return found.ToArray();
        }

        // Calls a parameterless message method of any visibility, the most derived one; returns its result.
        internal static object Send(Behaviour b, string message)
        {
            var type = b.GetType();
            if (!messages.TryGetValue((type, message), out var method))
            {
                for (var t = type; t != null && method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            if (method == null) return null;
            try { return method.Invoke(b, null); }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
        }

        internal static void Added(Component c)
        {
            if (c is Behaviour b && c.gameObject.activeInHierarchy) Wake(b);
        }

        static void Wake(Behaviour b)
        {
            b.awoken = true;
            if (b is MonoBehaviour m) Behaviours.Add(m);
            Send(b, "Awake");
            if (b.enabled && !b.destroyed && b.gameObject.activeInHierarchy) Send(b, "OnEnable");
        }

        // Fires Awake/OnEnable or OnDisable through the subtree of `root` when its active-in-hierarchy state changed.
        internal static void ActivationChanged(GameObject root, bool was)
        {
            bool now = root.activeInHierarchy;
            if (now == was) return;
            foreach (var t in root.transform.Walk(true).ToList())
            {
                var go = t.gameObject;
                if (go.destroyed || go.activeInHierarchy != now) continue;
                foreach (var b in go.components.OfType<Behaviour>().ToList())
                {
                    if (b.destroyed || go.activeInHierarchy != now) continue;
                    if (now)
                    {
                        if (!b.awoken) Wake(b);
                        else if (b.enabled) Send(b, "OnEnable");
                    }
                    else
                    {
                        if (b is MonoBehaviour m) m.StopAllCoroutines();
                        if (b.awoken && b.enabled) Send(b, "OnDisable");
                    }
                }
            }
        }

        internal static void DestroyLater(Object target)
        {
            if (!Pending.Contains(target)) Pending.Add(target);
        }

        internal static void FlushDestroys()
        {
            for (int guard = 0; guard < 100; guard++)
            {
                var due = Pending.ToList();
                if (due.Count == 0) break;
                Pending.Clear();
                foreach (var target in due) if (target) DestroyNow(target);
            }
            Behaviours.RemoveAll(b => b.destroyed);
        }

        internal static void DestroyNow(Object target)
        {
            if (target.destroyed) return;
            switch (target)
            {
                case GameObject go: DestroyObject(go); break;
                // Destroying a Transform destroys its whole GameObject in this stub. Unity refuses
                // to destroy a Transform component and logs an error instead.
                case Transform t: DestroyObject(t.gameObject); break;
                case Component c:
                    Retire(c);
                    c.gameObject.components.Remove(c);
                    break;
                default:
                    target.destroyed = true;
                    Objects.Remove(target);
                    break;
            }
        }

        static void DestroyObject(GameObject go)
        {
            var all = go.transform.Walk(true).ToList();
            bool active = go.activeInHierarchy;
            if (active)
                foreach (var t in all)
                    if (t.gameObject.activeInHierarchy)
                        foreach (var b in t.gameObject.components.OfType<Behaviour>().ToList())
                            if (b.awoken && b.enabled && !b.destroyed) Send(b, "OnDisable");
            foreach (var t in all)
                foreach (var c in t.gameObject.components.ToList())
                    if (c is Behaviour b && b.awoken && !b.destroyed)
                    {
                        if (b is MonoBehaviour m) m.StopAllCoroutines();
                        Send(b, "OnDestroy");
                    }
            go.transform.SetParentQuiet(null);
            foreach (var t in all)
            {
                foreach (var c in t.gameObject.components) c.destroyed = true;
                t.gameObject.destroyed = true;
                Objects.Remove(t.gameObject);
            }
        }

        static void Retire(Component c)
        {
            if (c is Behaviour b && b.awoken)
            {
                if (b is MonoBehaviour m) m.StopAllCoroutines();
                if (b.enabled && b.gameObject.activeInHierarchy) Send(b, "OnDisable");
                Send(b, "OnDestroy");
            }
            c.destroyed = true;
        }
    }
}
