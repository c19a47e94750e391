// Part of the UnityEngine stand-in (host engine, not served by any registry): what Object.Instantiate
// does. A GameObject (or a component's GameObject) is deep-cloned with its children; each component's
// fields (its own type and bases down to MonoBehaviour/Component, any visibility, except [NonSerialized]
// and delegates) are copied, references to objects inside the original hierarchy are remapped to their
// clones, arrays/lists and plain classes are copied deeply, other framework collections keep the clone's
// own initial value. Awake runs on the clones only if the clone is active in the hierarchy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Clone
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly object Keep = new object();

        internal static T Make<T>(T original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation) where T : Object
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            // Only game objects and components can be copied here, unlike Unity, whose Instantiate
            // also copies other objects such as a ScriptableObject.
            if (!(original is GameObject || original is Component))
                throw new NotSupportedException("This stand-in instantiates game objects and components only.");
            var source = original is GameObject g ? g : ((Component)(Object)original).gameObject;
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var copy = Tree(source, map);
            foreach (var pair in new List<KeyValuePair<object, object>>(map))
                if (pair.Key is Component from && !(from is Transform)) CopyFields(from, pair.Value, map);
            copy.name = source.name + "(Clone)";
            if (parent != null) copy.transform.SetParentQuiet(parent);
            if (position.HasValue) { copy.transform.position = position.Value; copy.transform.rotation = rotation.Value; }
            else if (parent != null && worldStays)
            {
                copy.transform.position = source.transform.position;
                copy.transform.rotation = source.transform.rotation;
            }
            World.ActivationChanged(copy, false);
            return (T)map[original];
        }

        static GameObject Tree(GameObject source, Dictionary<object, object> map)
        {
            var copy = new GameObject(source.name, source.transform is RectTransform);
            map[source] = copy;
            copy.SetActiveQuiet(source.activeSelf);
            copy.layer = source.layer;
            copy.tag = source.tag;
            copy.hideFlags = source.hideFlags;
            copy.transform.CopyFrom(source.transform);
            map[source.transform] = copy.transform;
            foreach (var c in source.components)
            {
                if (c is Transform || c.destroyed) continue;
                var made = copy.Attach((Component)Activator.CreateInstance(c.GetType(), true));
                if (c is Behaviour b) ((Behaviour)made).SetEnabledQuiet(b.enabled);
                map[c] = made;
            }
            foreach (var child in source.transform.children)
                Tree(child.gameObject, map).transform.SetParentQuiet(copy.transform);
            return copy;
        }

        static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            for (var t = from.GetType(); t != null && t != typeof(object)
                && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(Fields))
                {
                    if (f.IsDefined(typeof(NonSerializedAttribute), false) || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    var value = Value(f.GetValue(from), map);
                    if (!ReferenceEquals(value, Keep)) f.SetValue(to, value);
                }
        }

        static object Value(object v, Dictionary<object, object> map)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var mapped) ? mapped : o;
                case string _: return v;
                case Delegate _: return Keep;
            }
            var type = v.GetType();
            if (type.IsValueType) return v;
            if (map.TryGetValue(v, out var seen)) return seen;
            if (v is Array array)
            {
                var copy = Array.CreateInstance(type.GetElementType(), array.Length);
                map[v] = copy;
                for (int i = 0; i < array.Length; i++)
                {
                    var item = Value(array.GetValue(i), map);
                    copy.SetValue(ReferenceEquals(item, Keep) ? null : item, i);
                }
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(type);
                map[v] = copy;
                foreach (var item in (IList)v)
                {
                    var value = Value(item, map);
                    copy.Add(ReferenceEquals(value, Keep) ? null : value);
                }
                return copy;
            }
            if (type.Assembly == typeof(object).Assembly || type.Namespace?.StartsWith("System") == true) return Keep;
            object plain;
            // A plain class is copied whether or not it is marked [Serializable], unlike Unity,
            // whose serializer copies only serializable classes; a class with no usable
            // constructor is made without running one.
            try { plain = Activator.CreateInstance(type, true); }
            catch (MissingMethodException) { plain = RuntimeHelpers.GetUninitializedObject(type); }
            map[v] = plain;
            CopyFields(v, plain, map);
            return plain;
        }
    }
}
