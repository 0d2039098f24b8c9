// Stand-in for the Unity engine (host program): objects, components, the transform hierarchy and
// the MonoBehaviour messages. Only the members the project calls; the player (Player.cs) runs them.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Base of every engine object. A destroyed object compares equal to null, as in Unity.</summary>
    public class Object
    {
        private string _name = "";
        internal bool destroyed;

        public string name
        {
            get => this is Component c ? c.gameObject._name : _name;
            set { if (this is Component c) c.gameObject._name = value; else _name = value ?? ""; }
        }

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        /// <summary>Deep copy of the original's object under parent; for a component, the copy's matching component.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Player.Instantiate(original, parent);

        /// <summary>Destroys at the end of the frame, or after t seconds of frame time.</summary>
        public static void Destroy(Object obj, float t = 0f) => Player.ScheduleDestroy(obj, t);

        public static void DontDestroyOnLoad(Object target) { }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool detached;   // a prefab (or a copy still being built): not part of the scene
        internal bool clone;      // made by Instantiate: paths name it by its index
        private bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            var t = new RectTransform();
            t.gameObject = this;
            components.Add(t);
            transform = t;
            Player.objects.Add(this);
        }

        public Transform transform { get; }
        public GameObject gameObject => this;
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && !destroyed &&
            (transform.parent is null ? !detached : transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_active == value) return;
            _active = value;
            if (value) Player.Wake(this); else Player.Sleep(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType)) return transform;
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.gameObject = this;
            components.Add(c);
            if (c is Behaviour b0) b0.serial = ++Player.serials;
            if (c is MonoBehaviour mb) Player.behaviours.Add(mb);
            if (activeInHierarchy && c is Behaviour b) Player.WakeComponent(b);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in components) if (c is T t) return t;
            return default;
        }

        /// <summary>This object first, then its children depth-first.</summary>
        public T GetComponentInChildren<T>()
        {
            var own = GetComponent<T>();
            if (own != null) return own;
            foreach (var child in transform.children)
            {
                var found = child.gameObject.GetComponentInChildren<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
    }

    /// <summary>Enumerating a transform yields its children (a snapshot, so destroying them meanwhile is safe).</summary>
    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform _parent;

        public Transform parent { get => _parent; set => SetParent(value); }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public void SetParent(Transform p)
        {
            if (ReferenceEquals(p, _parent)) return;
            _parent?.children.Remove(this);
            _parent = p;
            p?.children.Add(this);
            if (gameObject.activeInHierarchy) Player.Wake(gameObject); else Player.Sleep(gameObject);
        }
    }

    public class RectTransform : Transform { }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        internal bool awoken, enabledCalled, started;
        internal long serial;   // creation order

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (value && gameObject.activeInHierarchy) Player.WakeComponent(this);
                else if (!value) Player.SleepComponent(this);
            }
        }

        internal bool isActiveAndEnabled => _enabled && !destroyed && gameObject.activeInHierarchy;
    }

    /// <summary>Scripts: the player calls their Awake, OnEnable, Start, Update, ... by name.</summary>
    public class MonoBehaviour : Behaviour { }

    public sealed class Canvas : Behaviour { }

    public sealed class CanvasGroup : Behaviour
    {
        public bool blocksRaycasts { get; set; } = true;
    }

    /// <summary>Remembers the last state played and the last trigger set.</summary>
    public class Animator : Behaviour
    {
        public string LastState { get; private set; }
        public string LastTrigger { get; private set; }
        public void Play(string stateName) => LastState = stateName;
        public void SetTrigger(string name) => LastTrigger = name;
    }

    public class Sprite : Object { }
    public class Material : Object { }
    public class Texture2D : Object { }

    public struct Vector2
    {
        public float x, y;
    }
}
