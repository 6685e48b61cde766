// Stand-in for UnityEngine.Object, Component, Behaviour, GameObject, Transform, RectTransform and ScriptableObject (Unity engine core).
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    /// <summary>Base of engine objects; a destroyed object compares equal to null.</summary>
    public class Object
    {
        internal bool destroyed;
        private string objectName = "";

        /// <summary>Object name; a component shares its GameObject's name.</summary>
        public virtual string name { get => objectName; set => objectName = value; }

        /// <summary>Destroys the object at the end of the frame.</summary>
        public static void Destroy(Object obj) => PlayerLoop.QueueDestroy(obj, 0f);

        /// <summary>Destroys the object after t seconds.</summary>
        public static void Destroy(Object obj, float t) => PlayerLoop.QueueDestroy(obj, t);

        /// <summary>Clones an object (a GameObject with its hierarchy).</summary>
        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null);

        /// <summary>Clones an object under a parent.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent);

        /// <summary>Any active object of the type in the scene, or null.</summary>
        public static T FindAnyObjectByType<T>() where T : Object
        {
            foreach (GameObject go in PlayerLoop.SceneObjects())
            {
                if (!go.activeInHierarchy)
                {
                    continue;
                }
                if (go is T found)
                {
                    return found;
                }
                foreach (Component c in go.components)
                {
                    if (c is T t && !c.destroyed)
                    {
                        return t;
                    }
                }
            }
            return null;
        }

        internal Object CloneAsset() => (Object)MemberwiseClone();

        private static bool IsNull(Object o) => o is null || o.destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xn = IsNull(x), yn = IsNull(y);
            return xn || yn ? xn && yn : ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object o) => !IsNull(o);

        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;

        public override int GetHashCode() => base.GetHashCode();

        public override string ToString() => $"{name} ({GetType().FullName})";
    }

    /// <summary>Asset object that lives outside the scene.</summary>
    public class ScriptableObject : Object
    {
    }

    /// <summary>Part of a GameObject.</summary>
    public class Component : Object
    {
        internal GameObject owner;
        internal long sequence = PlayerLoop.NextSequence();

        /// <summary>The GameObject this component is attached to.</summary>
        public GameObject gameObject => owner;

        /// <summary>The GameObject's transform.</summary>
        public Transform transform => owner.transform;

        /// <inheritdoc/>
        public override string name { get => owner.name; set => owner.name = value; }

        /// <summary>First component of the type on the GameObject.</summary>
        public T GetComponent<T>() => owner.GetComponent<T>();
    }

    /// <summary>A component that can be enabled or disabled.</summary>
    public class Behaviour : Component
    {
        private bool isEnabled = true;
        internal bool awoken;
        internal bool live;

        internal bool enabledRaw { set => isEnabled = value; }

        /// <summary>Enabled behaviours get updates; changing it sends OnEnable/OnDisable.</summary>
        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled != value)
                {
                    isEnabled = value;
                    PlayerLoop.Refresh(this);
                }
            }
        }

        /// <summary>Enabled, its GameObject active in the hierarchy, and OnEnable sent.</summary>
        public bool isActiveAndEnabled => live && !destroyed;

        /// <summary>Lifecycle hook of the stand-in (messages for MonoBehaviour).</summary>
        internal virtual void Lifecycle(string message)
        {
        }
    }

    /// <summary>Object in the scene that holds components.</summary>
    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool activeSelfValue = true;
        internal bool prefab;

        /// <summary>Creates an active GameObject with a transform.</summary>
        public GameObject(string name)
        {
            this.name = name;
            transform = new RectTransform { owner = this };
            components.Add(transform);
            PlayerLoop.Register(this);
        }

        /// <summary>The object's transform (a RectTransform in this stand-in).</summary>
        public Transform transform { get; }

        /// <summary>This object.</summary>
        public GameObject gameObject => this;

        /// <summary>Local active state.</summary>
        public bool activeSelf => activeSelfValue;

        /// <summary>Active itself and all its parents (prefabs are never active in the scene).</summary>
        public bool activeInHierarchy => activeSelfValue && !destroyed && !IsPrefab
            && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        internal bool activeSelfRaw { set => activeSelfValue = value; }

        internal bool IsPrefab => prefab || (transform.parent != null && transform.parent.gameObject.IsPrefab);

        /// <summary>Activates or deactivates the object; sends OnEnable/OnDisable down the hierarchy.</summary>
        public void SetActive(bool value)
        {
            if (activeSelfValue != value)
            {
                activeSelfValue = value;
                PlayerLoop.Refresh(this);
            }
        }

        /// <summary>Adds a component of the type.</summary>
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Adds a component of the type (and the ones it requires).</summary>
        public Component AddComponent(Type componentType)
        {
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (Type t in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                {
                    if (t != null && GetComponent(t) == null)
                    {
                        AddComponent(t);
                    }
                }
            }
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.owner = this;
            components.Add(c);
            PlayerLoop.Added(c);
            return c;
        }

        /// <summary>First component of the type.</summary>
        public T GetComponent<T>()
        {
            foreach (Component c in components)
            {
                if (c is T t && !c.destroyed)
                {
                    return t;
                }
            }
            return default;
        }

        /// <summary>Every component of the type.</summary>
        public T[] GetComponents<T>()
        {
            var found = new List<T>();
            foreach (Component c in components)
            {
                if (c is T t && !c.destroyed)
                {
                    found.Add(t);
                }
            }
            return found.ToArray();
        }

        /// <summary>First component of the type.</summary>
        public Component GetComponent(Type type)
        {
            foreach (Component c in components)
            {
                if (type.IsInstanceOfType(c) && !c.destroyed)
                {
                    return c;
                }
            }
            return null;
        }

        /// <summary>Calls the named method on every MonoBehaviour of this object.</summary>
        internal void SendMessage(string methodName)
        {
            foreach (Component c in components.ToArray())
            {
                if (c is MonoBehaviour mb && !c.destroyed)
                {
                    PlayerLoop.CallMethod(mb, methodName);
                }
            }
        }
    }

    /// <summary>Position in the hierarchy of a GameObject.</summary>
    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentValue;

        /// <summary>Parent transform or null.</summary>
        public Transform parent { get => parentValue; set => SetParent(value); }

        /// <summary>Number of children.</summary>
        public int childCount => children.Count;

        /// <summary>Moves the transform under a new parent.</summary>
        public void SetParent(Transform newParent) => SetParent(newParent, true);

        /// <summary>Moves the transform under a new parent.</summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            for (Transform t = newParent; t != null; t = t.parentValue)
            {
                if (t == this)
                {
                    throw new InvalidOperationException("A transform cannot be parented under itself.");
                }
            }
            parentValue?.children.Remove(this);
            parentValue = newParent;
            newParent?.children.Add(this);
            PlayerLoop.Refresh(gameObject);
        }

        /// <summary>Child at the index.</summary>
        public Transform GetChild(int index) => children[index];

        /// <summary>Moves this transform to the end of its siblings.</summary>
        public void SetAsLastSibling()
        {
            if (parentValue != null)
            {
                parentValue.children.Remove(this);
                parentValue.children.Add(this);
            }
        }

        /// <summary>Enumerates the children.</summary>
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
    }

    /// <summary>Transform of a UI object: offsets from anchors in the parent's rect (the screen at the root); by default it fills the parent.</summary>
    public class RectTransform : Transform
    {
        /// <summary>Lower left anchor, normalized in the parent.</summary>
        public Vector2 anchorMin { get; set; } = new Vector2(0f, 0f);

        /// <summary>Upper right anchor, normalized in the parent.</summary>
        public Vector2 anchorMax { get; set; } = new Vector2(1f, 1f);

        /// <summary>Offset of the lower left corner from the lower left anchor.</summary>
        public Vector2 offsetMin { get; set; }

        /// <summary>Offset of the upper right corner from the upper right anchor.</summary>
        public Vector2 offsetMax { get; set; }

        /// <summary>The rect in local space (origin at the lower left corner).</summary>
        public Rect rect
        {
            get
            {
                Vector2 parentSize = parent is RectTransform p ? p.rect.size : new Vector2(Screen.width, Screen.height);
                float w = parentSize.x * (anchorMax.x - anchorMin.x) + offsetMax.x - offsetMin.x;
                float h = parentSize.y * (anchorMax.y - anchorMin.y) + offsetMax.y - offsetMin.y;
                return new Rect(0f, 0f, w, h);
            }
        }
    }
}
