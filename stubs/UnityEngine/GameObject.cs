// Stand-in for Unity's GameObject (components, activation, hierarchy searches, tree copies for Instantiate).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal bool _activeSelf = true;
        private Transform _transform;

        // A RectTransform among the types makes the transform a RectTransform.
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            Attach(rect ? new RectTransform() : new Transform());
            foreach (var t in components)
                if (t != typeof(RectTransform))
                    AddComponent(t);
        }

        // For copies: built inactive, no messages until the copy is placed.
        private GameObject(string name, bool rect)
        {
            this.name = name;
            _activeSelf = false;
            Attach(rect ? new RectTransform() : new Transform());
        }

        public Transform transform => _transform;
        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (var t = _transform; t != null; t = t._parent)
                    if (!t._owner._activeSelf || t._owner._dead)
                        return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (_activeSelf == value || _dead)
                return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            // Awake and Deactivated are all that follow from here; OnEnable and OnDisable are
            // never sent in this stub, unlike Unity.
            Follow(was);
        }

        private void Attach(Component c)
        {
            c._owner = this;
            _components.Add(c);
            if (c is Transform t)
                _transform = t;
            if (c is Behaviour b && Life.Find(b.GetType(), "Update") != null)
                EngineLoop.Track(b);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            if (activeInHierarchy)
                Life.Wake(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in _components)
                if (c is T t)
                    return t;
            return default;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (var c in _components)
                if (c is T t)
                    list.Add(t);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        // Self first, then depth-first in sibling order.
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }

        private static void Collect<T>(GameObject g, bool includeInactive, List<T> into)
        {
            if (!includeInactive && !g.activeInHierarchy)
                return;
            foreach (var c in g._components)
                if (c is T t)
                    into.Add(t);
            foreach (var child in g._transform._children)
                Collect(child._owner, includeInactive, into);
        }

        public T GetComponentInParent<T>()
        {
            for (var t = _transform; t != null; t = t._parent)
                if (t._owner.activeInHierarchy)
                {
                    var c = t._owner.GetComponent<T>();
                    if (c != null)
                        return c;
                }
            return default;
        }

        // After a change that may have turned activeInHierarchy from was: the tree wakes or sleeps.
        internal void Follow(bool was)
        {
            if (activeInHierarchy == was)
                return;
            if (was)
                SleepTree();
            else
                WakeTree();
        }

        // Awake for everything that just became active in the hierarchy.
        private void WakeTree()
        {
            foreach (var c in _components.ToArray())
            {
                if (!activeInHierarchy)
                    return;
                Life.Wake(c);
            }
            foreach (var child in _transform._children.ToArray())
                if (child._owner._activeSelf && activeInHierarchy)
                    child._owner.WakeTree();
        }

        private void SleepTree()
        {
            foreach (var c in _components.ToArray())
                c.Deactivated();
            foreach (var child in _transform._children.ToArray())
                if (child._owner._activeSelf)
                    child._owner.SleepTree();
        }

        // Destroys the object, its children and its components, and detaches it.
        internal void Kill()
        {
            if (activeInHierarchy)
                SleepTree();
            if (_transform._parent != null)
                _transform._parent._children.Remove(_transform);
            _transform._parent = null;
            // No OnDestroy is sent to the components in this stub, unlike Unity.
            KillTree();
        }

        private void KillTree()
        {
            foreach (var child in _transform._children.ToArray())
                child._owner.KillTree();
            foreach (var c in _components.ToArray())
                c.MarkDestroyed();
            MarkDestroyed();
        }

        // Instantiate: copies the tree with its components, points copied references into the original
        // tree at the copies, then places the copy and wakes it if it is active in the hierarchy.
        internal static GameObject CloneTree(GameObject original, Transform parent)
        {
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<KeyValuePair<Component, Component>>();
            var root = Shell(original, map, pairs);
            root.name = original.name + "(Clone)";
            foreach (var p in pairs)
                CopyFields(p.Key, p.Value, map);
            root._transform.SetParent(parent, false);
            root.SetActive(original._activeSelf);
            return root;
        }

        private static GameObject Shell(GameObject o, Dictionary<Object, Object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            var g = new GameObject(o.name, o._transform is RectTransform);
            map[o] = g;
            map[o._transform] = g._transform;
            g._transform.CopyLayout(o._transform);
            foreach (var c in o._components)
            {
                if (c is Transform)
                    continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                g.Attach(copy);
                map[c] = copy;
                pairs.Add(new KeyValuePair<Component, Component>(c, copy));
            }
            foreach (var child in o._transform._children)
            {
                var cg = Shell(child._owner, map, pairs);
                cg._transform.SetParent(g._transform, false);
                cg._activeSelf = child._owner._activeSelf;
            }
            return g;
        }

        private const BindingFlags Fields = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            // Every instance field is copied, private ones included; Unity's Instantiate copies
            // only serialized fields and leaves the others as the new component's initializers set
            // them.
            for (var t = from.GetType(); t != typeof(Component) && t != null; t = t.BaseType)
                foreach (var f in t.GetFields(Fields))
                    f.SetValue(to, Remap(f.GetValue(from), map));
        }

        // References into the copied tree go to the copies; events start empty; lists are new ones (with
        // their references remapped); anything else is shared.
        private static object Remap(object v, Dictionary<Object, Object> map)
        {
            // Events start with no listeners, where Unity's Instantiate keeps their serialized
            // ones; arrays and serializable class instances are shared with the original, where
            // Unity gives the copy its own.
            switch (v)
            {
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out var m) ? m : o;
                case UnityEventBase e:
                    return Activator.CreateInstance(e.GetType(), true);
            }
            var type = v.GetType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (var item in (IList)v)
                    list.Add(item is Object io ? Remap(io, map) : item);
                return list;
            }
            return v;
        }
    }
}
