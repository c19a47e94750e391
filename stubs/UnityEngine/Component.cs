// Stand-in for UnityEngine's Component, Behaviour and MonoBehaviour (host engine, not served by any
// registry). Messages (Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy) are instance
// methods of any visibility found by name; EngineHost.RunFrame drives Start/Update/LateUpdate and
// coroutines. Coroutines run to their first yield at StartCoroutine; `yield return null` resumes next
// frame, WaitForSeconds after that much Time.time, a nested IEnumerator/Coroutine when it finishes.
// Coroutines need an active object (not an enabled behaviour) and stop when it is deactivated or destroyed.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject owner;

        public GameObject gameObject => owner;
        public Transform transform => owner?.transformRef;
        public override string name { get => owner?.name ?? ""; set { if (owner != null) owner.name = value; } }

        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => owner.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        bool on = true;
        internal bool awoken;

        public bool enabled
        {
            get => on;
            set
            {
                if (on == value) return;
                on = value;
                if (awoken && !destroyed && owner.activeInHierarchy)
                    World.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => on && !destroyed && owner != null && owner.activeInHierarchy;
        internal void SetEnabledQuiet(bool value) => on = value;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        internal readonly List<Coroutine> routines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            // An inactive owner throws here, unlike Unity, which logs an error and returns null
            // instead of starting the coroutine.
            if (destroyed || !owner.activeInHierarchy) throw new InvalidOperationException($"Coroutine couldn't be started because '{name}' is inactive.");
            var co = new Coroutine(this, routine);
            routines.Add(co);
            co.Step();
            return co;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.Stop(); }
        public void StopCoroutine(IEnumerator routine)
        {
            foreach (var co in routines.ToArray()) if (co.Owns(routine)) co.Stop();
        }
        public void StopAllCoroutines() { foreach (var co in routines.ToArray()) co.Stop(); }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public sealed class Coroutine : YieldInstruction
    {
        readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        float resumeAt = float.NegativeInfinity;
        Coroutine waitingFor;
        internal bool done;
        internal int lastStepFrame = -1;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        internal bool Owns(IEnumerator routine) => stack.Contains(routine);
        internal void Stop()
        {
            done = true;
            owner.routines.Remove(this);
        }

        internal bool Ready => !done && Time.time >= resumeAt && (waitingFor == null || waitingFor.done);

        // Runs the routine until its next yield (or its end).
        internal void Step()
        {
            lastStepFrame = Time.frameCount;
            waitingFor = null;
            resumeAt = float.NegativeInfinity;
            while (!done && stack.Count > 0)
            {
                var top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Stop();
                    return;
                }
                if (!more) { stack.Pop(); continue; }
                switch (top.Current)
                {
                    case IEnumerator nested: stack.Push(nested); continue;
                    case WaitForSeconds wait: resumeAt = Time.time + wait.seconds; return;
                    case Coroutine other: waitingFor = other; return;
                    default: return;
                }
            }
            if (stack.Count == 0) Stop();
        }
    }
}
