// Stand-in for Unity's Component, Behaviour and MonoBehaviour, and for the engine's messages to them
// (Awake and Update, found by reflection).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        // Engine bookkeeping; Instantiate copies only the fields of the classes below this one.
        internal GameObject _owner;
        internal bool _awoken, _started;

        public GameObject gameObject => _owner;
        public Transform transform => _owner.transform;
        public override string name => _owner.name;

        public T GetComponent<T>() => _owner.GetComponent<T>();
        public T[] GetComponents<T>() => _owner.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => _owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => _owner.GetComponentInParent<T>();

        // Called when the component may have stopped being active and enabled (disabled, deactivated or
        // destroyed), also when it already was not: overrides must allow repeats.
        internal virtual void Deactivated()
        {
        }

        internal void Kill()
        {
            Deactivated();
            _owner._components.Remove(this);
            MarkDestroyed();
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                _enabled = value;
                if (!value)
                    Deactivated();
            }
        }

        public bool isActiveAndEnabled => _enabled && _owner.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    // The engine's message calls. Exceptions are logged and the caller goes on, as Unity does.
    internal static class Life
    {
        private static readonly Dictionary<(Type, string), MethodInfo> _cache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string message)
        {
            if (_cache.TryGetValue((type, message), out var m))
                return m;
            const BindingFlags flags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            for (var t = type; m == null && t != null && t != typeof(Behaviour); t = t.BaseType)
                m = t.GetMethod(message, flags, null, Type.EmptyTypes, null);
            return _cache[(type, message)] = m;
        }

        internal static void Send(Component c, string message)
        {
            if (!(c is Behaviour))
                return;
            var m = Find(c.GetType(), message);
            if (m == null)
                return;
            try
            {
                m.Invoke(c, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        // The component's object is active in the hierarchy: Awake once.
        internal static void Wake(Component c)
        {
            if (!c._awoken)
            {
                c._awoken = true;
                Send(c, "Awake");
            }
        }
    }
}
