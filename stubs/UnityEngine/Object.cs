// Stand-in for the Unity engine: Object with Unity's null rule, Destroy and Instantiate (hierarchy copy with remapping).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    public class Object
    {
        private static int nextId;
        private int id = ++nextId;
        private string objectName = "";
        internal bool destroyed;

        public Object()
        {
            if (!(this is Component))
            {
                Host.Register(this);
            }
        }

        public virtual string name
        {
            get => objectName;
            set => objectName = value;
        }

        public int GetInstanceID() => id;

        private static bool Alive(Object o) => (object)o != null && !o.destroyed;

        public static implicit operator bool(Object o) => Alive(o);

        public static bool operator ==(Object a, Object b)
        {
            if ((object)a == null || (object)b == null)
            {
                return !Alive(a) && !Alive(b);
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);

        public override int GetHashCode() => id;

        public override string ToString() => Alive(this) ? name + " (" + GetType().FullName + ")" : "null";

        /// <summary>Destroys at once: a GameObject with its children (OnDestroy on awoken behaviours), a component, or any other object.</summary>
        public static void Destroy(Object obj)
        {
            if (!Alive(obj))
            {
                return;
            }
            // Unity delays actual destruction until after the current Update loop, so the object
            // still counts as alive until then; this stub destroys the tree or component, and
            // detaches a GameObject from its parent, at once.
            if (obj is GameObject go)
            {
                go.DestroyTree();
                go.transform.DetachFromParent();
            }
            else if (obj is Component c)
            {
                if (c is Transform)
                {
                    Debug.LogError("Can't destroy Transform component of '" + c.name + "'.");
                    return;
                }
                c.DestroyComponent();
                c.gameObject.components.Remove(c);
            }
            else
            {
                obj.destroyed = true;
            }
        }

        /// <summary>There are no scene loads in the stand-in, so every object already persists.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        public static T Instantiate<T>(T original) where T : Object => Clone(original, null, true);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return Clone(original, parent, worldPositionStays);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent = null) where T : Object
        {
            T copy = Clone(original, parent, true, false);
            Transform t = copy is GameObject g ? g.transform : (copy as Component)?.transform;
            if (t)
            {
                t.position = position;
                t.rotation = rotation;
                if (t.gameObject.activeInHierarchy)
                {
                    t.gameObject.Wake();
                }
            }
            return copy;
        }

        private static T Clone<T>(T original, Transform parent, bool worldPositionStays, bool wake = true) where T : Object
        {
            if (!Alive(original))
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            GameObject source = original is GameObject g ? g : (original as Component)?.gameObject;
            if (source == null)
            {
                T plain = (T)original.MemberwiseClone();
                plain.destroyed = false;
                plain.id = ++nextId;
                plain.name = original.name + "(Clone)";
                if (plain is Texture texture)
                {
                    texture.pixels = (Color32[])texture.pixels.Clone();
                }
                Host.Register(plain);
                return plain;
            }

            var map = new Dictionary<object, object>(new SameObject());
            GameObject copy = CopyTree(source, map);
            copy.name = source.name + "(Clone)";
            foreach (KeyValuePair<object, object> pair in new List<KeyValuePair<object, object>>(map))
            {
                if (pair.Key is Component from && !(from is Transform))
                {
                    CopyFields(from, pair.Value, map);
                }
                else if (pair.Key is RectTransform rect)
                {
                    CopyFields(rect, pair.Value, map);
                }
            }
            Transform tc = copy.transform;
            Transform ts = source.transform;
            if (parent == null || worldPositionStays)
            {
                tc.position = ts.position;
                tc.rotation = ts.rotation;
                tc.localScale = ts.lossyScale;
            }
            if (parent != null)
            {
                tc.SetParent(parent, worldPositionStays, false);
            }
            if (wake && copy.activeInHierarchy)
            {
                copy.Wake();
            }
            return original is GameObject ? (T)(object)copy : (T)map[original];
        }

        private static GameObject CopyTree(GameObject source, Dictionary<object, object> map)
        {
            var copy = new GameObject(source.name);
            copy.AddComponent(source.transform.GetType());
            map[source] = copy;
            copy.activeSelf = source.activeSelf;
            copy.layer = source.layer;
            Transform ts = source.transform;
            Transform tc = copy.transform;
            map[ts] = tc;
            tc.localPosition = ts.localPosition;
            tc.localRotation = ts.localRotation;
            tc.localScale = ts.localScale;
            foreach (Component c in source.components)
            {
                if (!(c is Transform))
                {
                    Component made = copy.Attach(c.GetType());
                    if (c is Behaviour b)
                    {
                        ((Behaviour)made).enabled = b.enabled;
                    }
                    map[c] = made;
                }
            }
            foreach (Transform child in ts.children)
            {
                CopyTree(child.gameObject, map).transform.SetParent(tc, false, false);
            }
            return copy;
        }

        private sealed class SameObject : IEqualityComparer<object>
        {
            bool IEqualityComparer<object>.Equals(object a, object b) => ReferenceEquals(a, b);

            public int GetHashCode(object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
        }

        private static readonly HashSet<Type> StopTypes = new HashSet<Type>
        {
            typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform),
        };

        /// <summary>Copies every instance field declared below the engine's base classes, remapping references.</summary>
        private static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            for (Type t = from.GetType(); t != null && !StopTypes.Contains(t); t = t.BaseType)
            {
                // Every instance field is copied, private or not; Unity's Instantiate copies only
                // serialized fields (public or marked SerializeField), so in Unity a private or
                // NonSerialized field of the copy keeps the value its initializer gives.
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    f.SetValue(to, CopyValue(f.GetValue(from), map));
                }
            }
        }

        private static object CopyValue(object value, Dictionary<object, object> map)
        {
            // Delegates are handed to the copy unchanged, so both share them; Unity does not
            // serialize delegates.
            if (value == null || value is string || value is Delegate || value.GetType().IsValueType)
            {
                return value;
            }
            if (value is Object o)
            {
                return map.TryGetValue(o, out object mapped) ? mapped : o;
            }
            if (map.TryGetValue(value, out object done))
            {
                return done;
            }
            Type type = value.GetType();
            if (value is UnityEventBase)
            {
                // As in Unity, listeners added at run time stay with the original.
                return map[value] = Activator.CreateInstance(type);
            }
            if (value is Array array && type.GetArrayRank() == 1)
            {
                Array result = Array.CreateInstance(type.GetElementType(), array.Length);
                map[value] = result;
                for (int i = 0; i < array.Length; i++)
                {
                    result.SetValue(CopyValue(array.GetValue(i), map), i);
                }
                return result;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                map[value] = list;
                foreach (object item in (IList)value)
                {
                    list.Add(CopyValue(item, map));
                }
                return list;
            }
            if (type.IsDefined(typeof(SerializableAttribute), false) && type.Assembly != typeof(object).Assembly)
            {
                object deep = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(type);
                map[value] = deep;
                for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        f.SetValue(deep, CopyValue(f.GetValue(value), map));
                    }
                }
                return deep;
            }
            // Values of other reference types, such as a Dictionary, a multi-dimensional array or
            // a class without Serializable, end up shared by original and copy here; Unity does
            // not serialize them, so its copy keeps what the field initializer made.
            return value;
        }
    }
}
