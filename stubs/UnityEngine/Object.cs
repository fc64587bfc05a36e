// Stand-in for Unity's object model (Object, GameObject, Component, Transform, Behaviour,
// MonoBehaviour): the members the plugin calls, with Unity's messages, a deferred Destroy, and
// destroyed objects that compare equal to null. Engine drives the frames.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None }

    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        private static int _nextId;
        private int _id = ++_nextId;
        private string _name;
        internal bool _destroyed;

        public string name
        {
            get => this is Component c ? c.gameObject.name : _name;
            set
            {
                if (this is Component c)
                    c.gameObject.name = value;
                else
                    _name = value;
            }
        }

        public int GetInstanceID() => _id;

        internal void NewId() => _id = ++_nextId;

        // As in Unity, a destroyed object is equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a._destroyed;
            bool bNull = b is null || b._destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>
        /// Equals compares references only, so a destroyed object's Equals(null) is false here,
        /// unlike Unity, whose Equals treats a destroyed object as null just as == does.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => _id;

        public static GameObject Instantiate(GameObject original) => Engine.Copy(original, null, null);

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation) =>
            Engine.Copy(original, position, rotation);

        public static void Destroy(Object obj) => Engine.Destroy(obj, false);

        public static void DestroyImmediate(Object obj) => Engine.Destroy(obj, true);

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // The root of the given object is kept even when a child or a child's component is
            // passed, unlike Unity, which keeps only root objects and warns and does nothing for a
            // child.
            if (go is not null)
                go.Root._kept = true;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Component =>
            FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Component
        {
            var found = new List<T>();
            foreach (GameObject go in Engine.Objects)
            {
                if (findObjectsInactive == FindObjectsInactive.Include || go.activeInHierarchy)
                    found.AddRange(go.Components<T>());
            }
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal bool _active = true;
        internal bool _asset;
        internal bool _kept;
        public int layer;

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            _components.Add(transform);
            Engine.Objects.Add(this);
        }

        public Transform transform { get; }

        public bool activeSelf => _active;

        public bool activeInHierarchy => _active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>Assets have no scene; kept objects live in the DontDestroyOnLoad scene.</summary>
        public Scene scene => _asset ? default : new Scene(Root._kept ? "DontDestroyOnLoad" : Engine.SceneName);

        internal GameObject Root => transform.parent is null ? this : transform.parent.gameObject.Root;

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // Every primitive type gets the cube mesh and a BoxCollider here, unlike Unity, which
            // builds the matching mesh and, for types other than the cube, a sphere, capsule or
            // mesh collider.
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Cube;
            go.AddComponent<MeshRenderer>();
            go.AddComponent<BoxCollider>();
            return go;
        }

        public void SetActive(bool value)
        {
            if (_active == value)
                return;
            bool was = activeInHierarchy;
            _active = value;
            if (!_asset && was != activeInHierarchy)
                Engine.Activate(this, !was);
        }

        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            _components.Add(component);
            if (!_asset && activeInHierarchy)
                Engine.Wake(component);
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (T component in Components<T>())
                return component;
            return null;
        }

        /// <summary>
        /// Components on inactive objects are found here too, unlike Unity, whose
        /// GetComponentInParent without includeInactive returns only components on active
        /// GameObjects.
        /// </summary>
        public T GetComponentInParent<T>() where T : Component =>
            GetComponent<T>() ?? transform.parent?.gameObject.GetComponentInParent<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : Component
        {
            var found = new List<T>();
            CollectInChildren(found, includeInactive);
            return found.ToArray();
        }

        private void CollectInChildren<T>(List<T> found, bool includeInactive) where T : Component
        {
            if (!includeInactive && !activeInHierarchy)
                return;
            found.AddRange(Components<T>());
            foreach (Transform child in transform._children)
                child.gameObject.CollectInChildren(found, includeInactive);
        }

        internal IEnumerable<T> Components<T>() where T : Component
        {
            foreach (Component component in _components)
            {
                if (component is T match)
                    yield return match;
            }
        }
    }

    public class Component : Object
    {
        internal bool _awake;

        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>() where T : Component => gameObject.GetComponentInParent<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : Component =>
            gameObject.GetComponentsInChildren<T>(includeInactive);

        /// <summary>Instantiate's shallow copy, not yet awake.</summary>
        internal Component CloneFor(GameObject owner)
        {
            // The copy shares every list and array field with the original and keeps the values of
            // non-serialized fields, unlike Unity's Instantiate, which gives the copy its own
            // serialized collections and does not copy non-serialized fields.
            var copy = (Component)MemberwiseClone();
            copy.gameObject = owner;
            copy._awake = false;
            copy.NewId();
            return copy;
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
                if (_enabled == value)
                    return;
                _enabled = value;
                if (_awake && gameObject.activeInHierarchy)
                    Engine.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null)
                routine._done = true;
        }
    }

    public sealed class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();

        public Vector3 localPosition { get; set; }

        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => _parent;

        public int childCount => _children.Count;

        public Transform GetChild(int index) => _children[index];

        public Vector3 position
        {
            get => _parent is null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent is null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent is null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 lossyScale => _parent is null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 inParent = localPosition + localRotation * Vector3.Scale(localScale, point);
            return _parent is null ? inParent : _parent.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            if (_parent is not null)
                point = _parent.InverseTransformPoint(point);
            Vector3 v = Quaternion.Inverse(localRotation) * (point - localPosition);
            return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            Vector3 worldPos = position;
            Quaternion worldRot = rotation;
            Vector3 worldScale = lossyScale;
            _parent?._children.Remove(this);
            _parent = parent;
            parent?._children.Add(this);
            if (!worldPositionStays)
                return;
            position = worldPos;
            rotation = worldRot;
            Vector3 p = parent is null ? Vector3.one : parent.lossyScale;
            localScale = new Vector3(worldScale.x / p.x, worldScale.y / p.y, worldScale.z / p.z);
        }
    }
}
