// Stand-in for Unity's UnityEngine.Object (null-like once destroyed, Destroy at the end of the frame, Instantiate,
// FindObjectsOfType), ScriptableObject and Resources (no engine here).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId;
        // Every live object by instance id, which is creation order.
        internal static readonly SortedDictionary<int, Object> Registry = new SortedDictionary<int, Object>();
        private static readonly List<KeyValuePair<Object, float>> _doomed = new List<KeyValuePair<Object, float>>();

        private int _id;
        private string _name = "";
        internal bool _dead;

        public Object()
        {
            Register();
        }

        private void Register()
        {
            _id = ++_nextId;
            _dead = false;
            Registry.Add(_id, this);
        }

        public virtual string name { get => _name; set => _name = value; }

        internal void MarkDestroyed()
        {
            if (_dead)
                return;
            _dead = true;
            Registry.Remove(_id);
        }

        private static bool Alive(Object o) => !ReferenceEquals(o, null) && !o._dead;

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool an = !Alive(a), bn = !Alive(b);
            if (an || bn)
                return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => _id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        // Takes effect at the end of the frame (the end of the next EngineLoop.Step), or t seconds later.
        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (Alive(obj))
                _doomed.Add(new KeyValuePair<Object, float>(obj, Time.time + t));
        }

        internal static void FlushDestroys()
        {
            while (true)
            {
                var due = _doomed.FindAll(kv => kv.Value <= Time.time);
                if (due.Count == 0)
                    return;
                _doomed.RemoveAll(kv => kv.Value <= Time.time);
                foreach (var kv in due)
                    if (Alive(kv.Key))
                        Kill(kv.Key);
            }
        }

        private static void Kill(Object obj)
        {
            if (obj is GameObject g)
                g.Kill();
            else if (obj is Component c)
                c.Kill();
            else
                obj.MarkDestroyed();
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)Clone(original, parent, worldPositionStays);

        private static Object Clone(Object original, Transform parent, bool worldPositionStays)
        {
            if (!Alive(original))
                throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject g)
                return GameObject.CloneTree(g, parent, worldPositionStays, out _);
            if (original is Component c)
            {
                GameObject.CloneTree(c.gameObject, parent, worldPositionStays, out var map);
                return map[c];
            }
            var o = (Object)original.MemberwiseClone();
            o.Register();
            o.name = original.name + "(Clone)";
            return o;
        }

        // Components (T may be any Component type) and GameObjects that are active in the hierarchy.
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var list = new List<T>();
            foreach (var o in Registry.Values)
                if (o is T t && (o is Component c ? c._owner != null && c._owner.activeInHierarchy
                                                  : o is GameObject g && g.activeInHierarchy))
                    list.Add(t);
            return list.ToArray();
        }
    }

    public class ScriptableObject : Object
    {
    }

    public static class Resources
    {
        // Every live object of the type, active or not (the loaded sprites, for one).
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var list = new List<T>();
            foreach (var o in Object.Registry.Values)
                if (o is T t)
                    list.Add(t);
            return list.ToArray();
        }
    }
}
