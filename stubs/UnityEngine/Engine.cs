// Stand-in for Unity's player loop, Time, coroutines, Resources and scene loading. The loop has no
// Unity API of its own: Engine is the stand-in's call that a host or a test makes in its place.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Engine
    {
        public const float FrameSeconds = 0.02f;

        /// <summary>The live scene objects, kept ones included; assets are not here.</summary>
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        private static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly List<Object> PendingDestroy = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        internal static int FrameCount;
        internal static double Now;
        internal static string SceneName = "Untitled";

        /// <summary>One frame: time moves on, Update runs, coroutines resume, pending destroys end.</summary>
        public static void Frame()
        {
            FrameCount++;
            Now = FrameCount * (double)FrameSeconds;
            // Only Update is sent each frame. Start, LateUpdate and FixedUpdate are never called
            // here, unlike Unity, which calls Start before a behaviour's first Update.
            foreach (GameObject go in Objects.ToArray())
            {
                if (go._destroyed || !go.activeInHierarchy)
                    continue;
                foreach (Component c in go._components.ToArray())
                {
                    if (c is MonoBehaviour b && b._awake && b.enabled && !b._destroyed)
                        Send(b, "Update");
                }
            }
            foreach (Coroutine co in Coroutines.ToArray())
            {
                if (co.Ready)
                    co.Step();
            }
            Coroutines.RemoveAll(co => co._done);
            Object[] pending = PendingDestroy.ToArray();
            PendingDestroy.Clear();
            foreach (Object obj in pending)
                DestroyNow(obj);
        }

        public static void Run(float seconds)
        {
            int frames = (int)Math.Round(seconds / FrameSeconds);
            for (int i = 0; i < frames; i++)
                Frame();
        }

        /// <summary>Empties the world, kept objects and assets included, and sets the clock to 0.</summary>
        public static void Reset()
        {
            DestroyRoots(true);
            Objects.Clear();
            Coroutines.Clear();
            PendingDestroy.Clear();
            Resources.Clear();
            FrameCount = 0;
            Now = 0;
            SceneName = "Untitled";
        }

        /// <summary>Unloads the scene's objects but the kept ones, lets build fill the new scene, then raises sceneLoaded.</summary>
        public static void LoadScene(string name, Action build)
        {
            DestroyRoots(false);
            SceneName = name;
            build?.Invoke();
            SceneManager.RaiseLoaded(new Scene(name));
        }

        private static void DestroyRoots(bool keptToo)
        {
            foreach (GameObject go in Objects.ToArray())
            {
                if (go.transform.parent is null && (keptToo || !go._kept))
                    DestroyNow(go);
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine(owner, routine);
            Coroutines.Add(co);
            co.Step();
            return co;
        }

        internal static void Send(Component target, string message)
        {
            Type type = target.GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[(type, message)] = method;
            }
            try
            {
                method?.Invoke(target, null);
            }
            catch (TargetInvocationException ex)
            {
                // Unity logs an exception from a message and goes on.
                Console.Error.WriteLine(ex.InnerException);
            }
        }

        internal static void Wake(Component component)
        {
            if (component is not MonoBehaviour b)
                return;
            b._awake = true;
            Send(b, "Awake");
            if (b.enabled && !b._destroyed)
                Send(b, "OnEnable");
        }

        internal static void Activate(GameObject go, bool on)
        {
            foreach (Component c in go._components.ToArray())
            {
                if (c is not MonoBehaviour b || b._destroyed)
                    continue;
                if (on && !b._awake)
                    Wake(b);
                else if (b._awake && b.enabled)
                    Send(b, on ? "OnEnable" : "OnDisable");
            }
            foreach (Transform child in go.transform._children.ToArray())
            {
                if (child.gameObject._active)
                    Activate(child.gameObject, on);
            }
        }

        internal static GameObject Copy(GameObject original, Vector3? position, Quaternion? rotation)
        {
            GameObject root = CopyTree(original, null);
            root.name = original.name + "(Clone)";
            root.transform.localPosition = position ?? original.transform.position;
            root.transform.localRotation = rotation ?? original.transform.rotation;
            if (root.activeInHierarchy)
                Activate(root, true);
            return root;
        }

        private static GameObject CopyTree(GameObject source, Transform parent)
        {
            var go = new GameObject(source.name) { _active = source._active, layer = source.layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = source.transform.localPosition;
            go.transform.localRotation = source.transform.localRotation;
            go.transform.localScale = source.transform.localScale;
            foreach (Component c in source._components)
            {
                if (c is not Transform)
                    go._components.Add(c.CloneFor(go));
            }
            foreach (Transform child in source.transform._children)
                CopyTree(child.gameObject, go.transform);
            return go;
        }

        internal static void Destroy(Object obj, bool now)
        {
            if (obj is null || obj._destroyed)
                return;
            if (now)
                DestroyNow(obj);
            else if (!PendingDestroy.Contains(obj))
                PendingDestroy.Add(obj);
        }

        private static void DestroyNow(Object obj)
        {
            if (obj._destroyed)
                return;
            if (obj is GameObject go)
            {
                go.transform.parent?._children.Remove(go.transform);
                DestroyTree(go);
            }
            else if (obj is Component c)
            {
                RemoveComponent(c);
            }
            else
            {
                obj._destroyed = true;
            }
        }

        private static void DestroyTree(GameObject go)
        {
            foreach (Transform child in go.transform._children.ToArray())
                DestroyTree(child.gameObject);
            foreach (Component c in go._components.ToArray())
                RemoveComponent(c);
            go._destroyed = true;
            Objects.Remove(go);
        }

        private static void RemoveComponent(Component c)
        {
            if (c is MonoBehaviour b && b._awake)
            {
                if (b.enabled && b.gameObject.activeInHierarchy)
                    Send(b, "OnDisable");
                Send(b, "OnDestroy");
            }
            c._destroyed = true;
            c.gameObject._components.Remove(c);
        }

        internal static void MakeAsset(GameObject go)
        {
            go._asset = true;
            Objects.Remove(go);
            foreach (Transform child in go.transform._children)
                MakeAsset(child.gameObject);
        }
    }

    public static class Time
    {
        public static float time => (float)Engine.Now;

        /// <summary>
        /// Fixed at 0.02 s every frame here, whereas Unity's deltaTime follows the real length of
        /// each frame.
        /// </summary>
        public static float deltaTime => Engine.FrameSeconds;

        public static float unscaledTime => (float)Engine.Now;

        public static float unscaledDeltaTime => Engine.FrameSeconds;
    }

    public sealed class WaitForSeconds
    {
        internal readonly float _seconds;

        public WaitForSeconds(float seconds) => _seconds = seconds;
    }

    /// <summary>
    /// A running coroutine. It resumes after null next frame, after WaitForSeconds on scaled time,
    /// and after a Coroutine once that one ends; it stops with its behaviour.
    /// </summary>
    public sealed class Coroutine
    {
        private readonly MonoBehaviour _owner;
        private readonly IEnumerator _routine;
        private double _resumeAt;
        private Coroutine _waitFor;
        private int _steppedFrame = -1;
        internal bool _done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            _owner = owner;
            _routine = routine;
        }

        internal bool Ready => !_done && _steppedFrame != Engine.FrameCount
            && (_waitFor == null || _waitFor._done) && Engine.Now >= _resumeAt - 1e-6;

        internal void Step()
        {
            if (_owner._destroyed || !_owner.gameObject.activeInHierarchy)
            {
                _done = true;
                return;
            }
            _steppedFrame = Engine.FrameCount;
            bool more;
            try
            {
                more = _routine.MoveNext();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                more = false;
            }
            if (!more)
            {
                _done = true;
                return;
            }
            object yielded = _routine.Current;
            // Any other yielded object, such as an IEnumerator or WaitForEndOfFrame, resumes next
            // frame as null does. Unity instead runs a yielded IEnumerator as a nested coroutine
            // and waits for it to finish.
            _waitFor = yielded as Coroutine;
            _resumeAt = yielded is WaitForSeconds wait ? Engine.Now + wait._seconds : 0;
        }
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> Assets = new Dictionary<string, Object>();

        public static T Load<T>(string path) where T : Object =>
            Assets.TryGetValue(path, out Object asset) ? asset as T : null;

        /// <summary>Stand-in call: what the game's build holds under Resources/path. A GameObject becomes an asset.</summary>
        public static void Register(string path, Object asset)
        {
            if (asset is GameObject go)
                Engine.MakeAsset(go);
            Assets[path] = asset;
        }

        internal static void Clear() => Assets.Clear();
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single }

    public readonly struct Scene
    {
        private readonly string _name;

        internal Scene(string name) => _name = name;

        public bool IsValid() => _name != null;
    }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        internal static void RaiseLoaded(Scene scene) => sceneLoaded?.Invoke(scene, LoadSceneMode.Single);
    }
}
