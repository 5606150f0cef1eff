// Stand-in for Unity's UnityEngine.Object (null-like once destroyed, Destroy at the end of the frame, Instantiate,
// FindObjectsOfType) and Resources (no engine here).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId;
        // Every live object by instance id, which is creation order.
        internal static readonly SortedDictionary<int, Object> Registry = new SortedDictionary<int, Object>();
        private static readonly List<Object> _doomed = new List<Object>();

        private int _id;
        internal bool _dead;

        public Object()
        {
            _id = ++_nextId;
            Registry.Add(_id, this);
        }

        public virtual string name { get; set; } = "";

        internal void MarkDestroyed()
        {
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

        // Takes effect at the end of the frame (the end of the next EngineLoop.Step).
        public static void Destroy(Object obj)
        {
            if (Alive(obj))
                _doomed.Add(obj);
        }

        // GameObjects and components; nothing else is destroyed here.
        internal static void FlushDestroys()
        {
            var due = _doomed.ToArray();
            _doomed.Clear();
            foreach (var o in due)
                if (Alive(o))
                {
                    if (o is GameObject g)
                        g.Kill();
                    else
                        ((Component)o).Kill();
                }
        }

        // Copies of GameObjects only; worldPositionStays is always false here.
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
            => GameObject.CloneTree(original, parent);

        // Components on objects that are active in the hierarchy.
        public static T[] FindObjectsOfType<T>() where T : Component
            => Array.FindAll(Resources.FindObjectsOfTypeAll<T>(), t => t._owner.activeInHierarchy);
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
