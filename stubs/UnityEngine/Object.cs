// Stand-in for UnityEngine.Object (host engine, not served by any registry): the base of every engine
// object. A destroyed object compares equal to null and converts to false; Destroy takes effect at the
// end of the frame (EngineHost.RunFrame), DestroyImmediate at once; Instantiate deep-clones.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    public class Object
    {
        static int nextId;
        readonly int id = ++nextId;
        string objectName = "";
        internal bool destroyed;

        public Object() { if (!(this is Component)) World.Objects.Add(this); }

        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;
        /// <summary>
        /// Uses the short type name, as in "Cube (GameObject)", where Unity prints the
        /// namespace-qualified one, as in "Cube (UnityEngine.GameObject)".
        /// </summary>
        public override string ToString() => destroyed ? "null" : $"{name} ({GetType().Name})";

        public static implicit operator bool(Object o) => !IsNull(o);
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => id;
        static bool IsNull(Object o) => (object)o == null || o.destroyed;

        public static void Destroy(Object obj) { if (obj) World.DestroyLater(obj); }
        public static void DestroyImmediate(Object obj) { if (obj) World.DestroyNow(obj); }

        public static T Instantiate<T>(T original) where T : Object => Clone.Make(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone.Make(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => Clone.Make(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => Clone.Make(original, null, false, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => Clone.Make(original, parent, false, position, rotation);
    }
}
