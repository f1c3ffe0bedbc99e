// Stand-in for the Unity engine: GameObject, Component, Behaviour, MonoBehaviour and the Transform hierarchy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = (Transform)Attach(typeof(Transform));
        }

        public Transform transform { get; private set; }

        public int layer { get; set; }

        public bool activeSelf { get; internal set; } = true;

        public bool activeInHierarchy => activeSelf && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Setting a GameObject active here only runs pending Awake calls. Unity also calls
        /// OnEnable on enabled behaviours that become active and OnDisable on those that go
        /// inactive, and this stub sends neither.
        /// </summary>
        public void SetActive(bool value)
        {
            if (activeSelf != value)
            {
                activeSelf = value;
                if (activeInHierarchy)
                {
                    Wake();
                }
            }
        }

        /// <summary>Runs Awake once on every behaviour of this object and its active children that has not woken yet.</summary>
        internal void Wake()
        {
            foreach (Component c in components.ToArray())
            {
                if (!activeInHierarchy)
                {
                    return;
                }
                (c as MonoBehaviour)?.WakeOnce();
            }
            foreach (Transform child in transform.children.ToArray())
            {
                if (activeInHierarchy && child.gameObject.activeInHierarchy)
                {
                    child.gameObject.Wake();
                }
            }
        }

        internal Component Attach(Type type)
        {
            if (type.IsAbstract || !typeof(Component).IsAssignableFrom(type))
            {
                throw new ArgumentException("Cannot add component of type " + type.Name);
            }
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            Host.Register(c);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Adds a component; Awake runs now when the object is active in hierarchy. A RectTransform replaces the Transform.</summary>
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type != transform.GetType())
                {
                    Transform old = transform;
                    transform = (Transform)Attach(type);
                    components.Remove(transform);
                    components[components.IndexOf(old)] = transform;
                    transform.TakeOver(old);
                }
                return transform;
            }
            Component c = Attach(type);
            if (activeInHierarchy)
            {
                (c as MonoBehaviour)?.WakeOnce();
            }
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
            {
                if (c is T t)
                {
                    return t;
                }
            }
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (includeInactive || activeInHierarchy)
            {
                found.AddRange(components.OfType<T>());
                foreach (Transform child in transform.children)
                {
                    child.gameObject.Collect(found, includeInactive);
                }
            }
        }

        /// <summary>OnDestroy on every awoken behaviour of the hierarchy, then everything is marked destroyed.</summary>
        internal void DestroyTree()
        {
            Component[] all = GetComponentsInChildren<Component>(true);
            foreach (Component c in all)
            {
                if (c is MonoBehaviour m && m.awoken)
                {
                    m.awoken = false;
                    Host.Send(m, "OnDestroy");
                }
            }
            foreach (Component c in all)
            {
                c.destroyed = true;
                c.gameObject.destroyed = true;
            }
            destroyed = true;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal void DestroyComponent()
        {
            if (this is MonoBehaviour m && m.awoken)
            {
                m.awoken = false;
                Host.Send(m, "OnDestroy");
            }
            destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// This is a plain flag in this stub, so changing it sends no message. Unity calls OnEnable
        /// or OnDisable on an active behaviour when enabled changes.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;

        /// <summary>
        /// Only Awake is sent here. Unity follows Awake with OnEnable when the behaviour is
        /// enabled, which this stub never does.
        /// </summary>
        internal void WakeOnce()
        {
            if (!awoken && !destroyed)
            {
                awoken = true;
                Host.Send(this, "Awake");
            }
        }

        /// <summary>Runs the first step now; later steps run one per <see cref="Host.RunFrame"/>.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            return Host.StartCoroutine(this, routine);
        }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal int startFrame;
    }

    public class Transform : Component, IEnumerable
    {
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }

        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get => parentTransform;
            set => SetParent(value, true);
        }

        public int childCount => children.Count;

        /// <summary>
        /// An out-of-range index throws the List's ArgumentOutOfRangeException here, where Unity
        /// throws a UnityException reporting the child as out of bounds.
        /// </summary>
        public Transform GetChild(int index) => children[index];

        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parentTransform == null ? local : parentTransform.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        /// <summary>
        /// The value comes from the lengths of the matrix columns, so every component is zero or
        /// positive in this stub. Unity keeps the sign of a mirrored scale, such as -1 on x.
        /// </summary>
        public Vector3 lossyScale => localToWorldMatrix.lossyScale;

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays) => SetParent(parent, worldPositionStays, true);

        internal void SetParent(Transform parent, bool worldPositionStays, bool wake)
        {
            if (!parent)
            {
                parent = null;
            }
            if (ReferenceEquals(parent, parentTransform))
            {
                return;
            }
            if (parent != null && parent.IsChildOf(this))
            {
                Debug.LogError("Cannot make '" + name + "' a child of its own descendant.");
                return;
            }
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 scale = lossyScale;
            DetachFromParent();
            parentTransform = parent;
            parent?.children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 by = parent == null ? Vector3.one : parent.lossyScale;
                localScale = new Vector3(Div(scale.x, by.x), Div(scale.y, by.y), Div(scale.z, by.z));
            }
            if (wake && gameObject.activeInHierarchy)
            {
                gameObject.Wake();
            }
        }

        private static float Div(float a, float b) => b == 0 ? a : a / b;

        internal void DetachFromParent()
        {
            parentTransform?.children.Remove(this);
            parentTransform = null;
        }

        /// <summary>Takes the place of the Transform it replaces (as when a RectTransform is added).</summary>
        internal void TakeOver(Transform old)
        {
            localPosition = old.localPosition;
            localRotation = old.localRotation;
            localScale = old.localScale;
            parentTransform = old.parentTransform;
            if (parentTransform != null)
            {
                parentTransform.children[parentTransform.children.IndexOf(old)] = this;
            }
            children.AddRange(old.children);
            foreach (Transform child in children)
            {
                child.parentTransform = this;
            }
            old.destroyed = true;
        }

        /// <summary>A direct child by name, or a path of names separated by '/'.</summary>
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part);
                if (t == null)
                {
                    return null;
                }
            }
            return t;
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.parentTransform)
            {
                if (t == parent)
                {
                    return true;
                }
            }
            return false;
        }
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis
        {
            Horizontal,
            Vertical,
        }

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);

        public Vector2 anchoredPosition { get; set; }

        /// <summary>
        /// The rect is built from sizeDelta and pivot alone. Unity sizes it from the parent rect
        /// times the anchor spread plus sizeDelta, which agrees with this only when anchorMin
        /// equals anchorMax. Example: sizeDelta (100, 100) with pivot (0.5, 0.5) gives x -50, y
        /// -50, width 100, height 100.
        /// </summary>
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);

        /// <summary>
        /// The size goes straight into sizeDelta. Unity subtracts the parent's size times the
        /// anchor spread on that axis, so the two match only when the anchors meet on that axis.
        /// </summary>
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            sizeDelta = axis == Axis.Horizontal ? new Vector2(size, sizeDelta.y) : new Vector2(sizeDelta.x, size);
        }
    }
}
