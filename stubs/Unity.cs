// Stand-in for the Unity engine (UnityEngine, UnityEngine.SceneManagement, UnityEngine.Audio,
// UnityEngine.EventSystems): only the members that the plug-in calls, plus StandInHost, through
// which the start plays the engine's part. Objects keep a real hierarchy, MonoBehaviours get
// Awake/OnEnable/Start/Update as Unity calls them, and coroutines run on the frame loop in unscaled
// time. Nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Plays the engine's part without drawing: every GameObject registers in StandInHost.Objects,
    /// and its components attach through AddComponent and get Awake and OnEnable by reflected
    /// message once their object is active. StandInHost.Step advances time, runs Start and Update,
    /// then coroutines, then the destroys queued by Object.Destroy, and finally clears key input.
    /// Prefabs made by GameObject.Asset stay out of every frame until Instantiate copies them
    /// through Clone. Object's equality treats a destroyed object as null.
    /// </summary>
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum AnimatorUpdateMode { Normal, AnimatePhysics, UnscaledTime }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4,
        JoystickButton5, JoystickButton6, JoystickButton7, JoystickButton8, JoystickButton9,
        JoystickButton10, JoystickButton11, JoystickButton12, JoystickButton13, JoystickButton14,
        JoystickButton15, JoystickButton16, JoystickButton17, JoystickButton18, JoystickButton19
    }

    /// <summary>The engine's part, played by the start: frames, time and input.</summary>
    public static class StandInHost
    {
        public const double FrameSeconds = 1.0 / 60.0;
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<Object> PendingDestroy = new List<Object>();
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        internal static double Now;
        internal static int Frame;

        /// <summary>Joystick names Input reports; an empty name is an unplugged pad.</summary>
        public static string[] JoystickNames = new string[0];

        /// <summary>The key goes down (and is held) during the next frame only.</summary>
        public static void Press(KeyCode key)
        {
            Down.Add(key);
            Held.Add(key);
        }

        /// <summary>Runs frames as the player loop does: Start, Update, coroutines, then destroys.</summary>
        public static void Step(int frames = 1)
        {
            for (int i = 0; i < frames; i++)
            {
                Now += FrameSeconds;
                Frame++;
                foreach (var behaviour in Live<MonoBehaviour>())
                    behaviour.RunStartAndUpdate();
                foreach (var behaviour in Live<MonoBehaviour>())
                    behaviour.RunCoroutines();
                FlushDestroyed();
                Down.Clear();
                Held.Clear();
            }
        }

        /// <summary>Destroys every object, as quitting the game would; time goes on.</summary>
        public static void Reset()
        {
            foreach (var gameObject in Objects.ToArray()) Object.Destroy(gameObject);
            FlushDestroyed();
            Objects.Clear();
        }

        internal static List<T> Live<T>() where T : Component
            => Objects.Where(o => !o.IsAsset && o.activeInHierarchy).SelectMany(o => o.Components).OfType<T>()
                .Where(c => !(c is Behaviour b) || b.enabled).ToList();

        internal static void FlushDestroyed()
        {
            while (PendingDestroy.Count > 0)
            {
                var target = PendingDestroy[0];
                PendingDestroy.RemoveAt(0);
                if (target is GameObject gameObject) gameObject.DestroyNow();
                else if (target is Component component && !component.destroyed)
                {
                    component.destroyed = true;
                    component.gameObject.Components.Remove(component);
                }
                else target.destroyed = true;
            }
        }

        internal static void Send(object target, string message)
            => target.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(target, null);
    }

    public class Object
    {
        internal bool destroyed;

        public string name { get; set; } = "";

        public HideFlags hideFlags { get; set; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => o != null;

        public override bool Equals(object other) => ReferenceEquals(this, other) || (other is null && destroyed);

        public override int GetHashCode() => base.GetHashCode();

        public override string ToString() => name;

        /// <summary>Takes effect at the end of the frame.</summary>
        public static void Destroy(Object target)
        {
            if (target != null && !StandInHost.PendingDestroy.Contains(target)) StandInHost.PendingDestroy.Add(target);
        }

        /// <summary>
        /// Does nothing here, unlike Unity, which moves the object into a scene kept across scene
        /// loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsOfType<T>() where T : Object
            => StandInHost.Live<Component>().OfType<T>().ToArray();

        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            // The copy keeps the original's name here, unlike Unity, which appends a clone suffix
            // to it.
            var copy = original.Clone(new Dictionary<object, object>());
            copy.transform.SetParent(parent, false);
            copy.Activate();
            return copy;
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var copy = original.Clone(new Dictionary<object, object>());
            copy.transform.localPosition = position;
            copy.transform.localRotation = rotation;
            copy.Activate();
            return copy;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _active = true;

        /// <summary>A prefab: kept out of every scene, never updated, copied by Instantiate.</summary>
        internal bool IsAsset;

        public GameObject(string name, params Type[] components) : this(name, false, components) { }

        internal GameObject(string name, bool asset, params Type[] components)
        {
            this.name = name;
            IsAsset = asset;
            bool rect = components.Contains(typeof(RectTransform));
            Attach(rect ? new RectTransform() : new Transform());
            StandInHost.Objects.Add(this);
            foreach (var type in components.Where(t => t != typeof(RectTransform) && t != typeof(Transform)))
                AddComponent(type);
        }

        /// <summary>A prefab, as the game's assets provide them.</summary>
        public static GameObject Asset(string name, params Type[] components) => new GameObject(name, true, components);

        public Transform transform { get; private set; }

        public bool activeSelf => _active;

        public bool activeInHierarchy => _active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public SceneManagement.Scene scene => new SceneManagement.Scene(IsAsset ? null : "Game");

        public void SetActive(bool value)
        {
            if (_active == value) return;
            bool was = activeInHierarchy;
            _active = value;
            if (!was && activeInHierarchy) Activate();
            else if (was && !activeInHierarchy) Deactivate();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (activeInHierarchy && !IsAsset) component.Wake();
            return component;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        public Component GetComponent(string type) => Components.FirstOrDefault(c => c.GetType().Name == type);

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return new T[0];
            return Components.OfType<T>().Concat(transform.Children.SelectMany(
                child => child.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            component.name = name;
            if (component is Transform t) transform = t;
            Components.Add(component);
        }

        internal void Activate()
        {
            if (!activeInHierarchy || IsAsset) return;
            foreach (var component in Components.ToArray()) component.Wake();
            foreach (var child in transform.Children.ToArray()) child.gameObject.Activate();
        }

        private void Deactivate()
        {
            foreach (var behaviour in Components.OfType<Behaviour>().ToArray())
                if (behaviour.enabled) StandInHost.Send(behaviour, "OnDisable");
            foreach (var child in transform.Children.ToArray())
                if (child.gameObject._active) child.gameObject.Deactivate();
        }

        /// <summary>
        /// Destroying sends no OnDisable or OnDestroy message in this stub, unlike Unity, which
        /// calls them on the destroyed behaviours.
        /// </summary>
        internal void DestroyNow()
        {
            if (destroyed) return;
            foreach (var child in transform.Children.ToArray()) child.gameObject.DestroyNow();
            transform.SetParent(null, false);
            destroyed = true;
            foreach (var component in Components) component.destroyed = true;
            StandInHost.Objects.Remove(this);
        }

        private static readonly string[] NotCopied = { "gameObject", "Children", "_parent", "awoken", "started", "_coroutines" };

        /// <summary>Copies the object, its children and its components' fields; references inside the copied tree point at the copies.</summary>
        internal GameObject Clone(Dictionary<object, object> map)
        {
            var copy = new GameObject(name, false) { _active = _active };
            copy.Components.Clear();
            map[this] = copy;
            foreach (var component in Components)
            {
                var clone = (Component)Activator.CreateInstance(component.GetType(), true);
                map[component] = clone;
                copy.Attach(clone);
            }
            foreach (var child in transform.Children)
                child.gameObject.Clone(map).transform.SetParent(copy.transform, false);
            foreach (var component in Components)
            {
                // Every instance field is copied here, private ones included, unlike Unity's
                // Instantiate, which copies only serialized fields and leaves the rest at their
                // defaults.
                for (var type = component.GetType(); type != typeof(Object); type = type.BaseType)
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (NotCopied.Any(field.Name.Contains)) continue;
                        var value = field.GetValue(component);
                        field.SetValue(map[component], value != null && map.TryGetValue(value, out var mapped) ? mapped : value);
                    }
            }
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public Component GetComponent(string type) => gameObject.GetComponent(type);

        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        internal virtual void Wake() { }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        internal bool awoken;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (awoken && gameObject.activeInHierarchy) StandInHost.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;

        internal override void Wake()
        {
            if (!awoken)
            {
                awoken = true;
                StandInHost.Send(this, "Awake");
            }
            if (enabled && gameObject.activeInHierarchy) StandInHost.Send(this, "OnEnable");
        }
    }

    public class Coroutine
    {
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal int Frame = StandInHost.Frame;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        private readonly List<Coroutine> _coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine();
            coroutine.Stack.Push(routine);
            if (Advance(coroutine)) _coroutines.Add(coroutine);
            return coroutine;
        }

        internal void RunStartAndUpdate()
        {
            if (!started)
            {
                started = true;
                StandInHost.Send(this, "Start");
            }
            if (!destroyed) StandInHost.Send(this, "Update");
        }

        /// <summary>
        /// Step reaches only enabled behaviours on active objects, so deactivating the object or
        /// disabling the behaviour merely pauses its routines here. In Unity, deactivating the
        /// object stops them, and disabling the behaviour leaves them running.
        /// </summary>
        internal void RunCoroutines()
        {
            // A routine started or resumed this frame waits for the next one, as in Unity.
            foreach (var coroutine in _coroutines.ToArray())
            {
                if (coroutine.Frame == StandInHost.Frame) continue;
                coroutine.Frame = StandInHost.Frame;
                if (!Advance(coroutine)) _coroutines.Remove(coroutine);
            }
        }

        // Runs the routine to its next yield; false once it has finished.
        private static bool Advance(Coroutine coroutine)
        {
            while (coroutine.Stack.Count > 0)
            {
                var top = coroutine.Stack.Peek();
                if (top.Current is CustomYieldInstruction wait && wait.keepWaiting) return true;
                if (!top.MoveNext())
                {
                    coroutine.Stack.Pop();
                    continue;
                }
                if (top.Current is IEnumerator nested) coroutine.Stack.Push(nested);
                else return true;
            }
            return false;
        }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly double _until;

        public WaitForSecondsRealtime(float seconds) => _until = StandInHost.Now + seconds;

        public override bool keepWaiting => StandInHost.Now < _until - 1e-9;
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;

        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Transform parent => _parent;

        public int childCount => Children.Count;

        public Transform GetChild(int index) => Children[index];

        public Vector3 position => _parent == null ? localPosition : _parent.TransformPoint(localPosition);

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        /// <summary>
        /// Rotation is ignored here, in TransformPoint, position and InverseTransformPoint alike,
        /// unlike Unity, whose transforms rotate points as well as scale and move them.
        /// </summary>
        public Vector3 TransformPoint(Vector3 local) => position + Vector3.Scale(lossyScale, local);

        public Vector3 InverseTransformPoint(Vector3 world)
        {
            var scale = lossyScale;
            var offset = world - position;
            return new Vector3(offset.x / scale.x, offset.y / scale.y, offset.z / scale.z);
        }

        /// <summary>
        /// worldPositionStays is ignored and the local position is always kept, unlike Unity, which
        /// by default changes it so the world position stays the same.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            _parent?.Children.Remove(this);
            _parent = newParent;
            newParent?.Children.Add(this);
        }

        public int GetSiblingIndex() => _parent == null ? 0 : _parent.Children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            _parent.Children.Remove(this);
            _parent.Children.Insert(Math.Max(0, Math.Min(index, _parent.Children.Count)), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        /// <summary>
        /// Equals the local position here, unlike Unity, where it is measured from the anchors'
        /// reference point rather than the parent's origin.
        /// </summary>
        public Vector2 anchoredPosition
        {
            get => localPosition;
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }

        /// <summary>Bottom-left, top-left, top-right, bottom-right, in world space.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            // The rectangle's size is sizeDelta alone, unlike Unity, where the anchors' span adds
            // to it; with the default pivot and size at unit scale, the corners lie 50 units
            // either side of the position.
            float left = -pivot.x * sizeDelta.x, bottom = -pivot.y * sizeDelta.y;
            corners[0] = TransformPoint(new Vector3(left, bottom, 0f));
            corners[1] = TransformPoint(new Vector3(left, bottom + sizeDelta.y, 0f));
            corners[2] = TransformPoint(new Vector3(left + sizeDelta.x, bottom + sizeDelta.y, 0f));
            corners[3] = TransformPoint(new Vector3(left + sizeDelta.x, bottom, 0f));
        }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0f, 0f);
        public float sqrMagnitude => x * x + y * y;
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public override string ToString() => $"({x:0.##}, {y:0.##})";
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public override string ToString() => $"({x:0.##}, {y:0.##}, {z:0.##})";
    }

    public struct Quaternion
    {
        public float z;
        public static Quaternion identity => new Quaternion();
        public static Quaternion Euler(float x, float y, float z) => new Quaternion { z = z };
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public struct Bounds
    {
        public Vector3 size;
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Abs(float value) => Math.Abs(value);
    }

    public static class Time
    {
        public static float unscaledTime => (float)StandInHost.Now;
        public static double unscaledTimeAsDouble => StandInHost.Now;
    }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => StandInHost.Down.Contains(key);
        public static bool GetKey(KeyCode key) => StandInHost.Held.Contains(key);
        public static string[] GetJoystickNames() => StandInHost.JoystickNames;
    }

    public static class Application
    {
        /// <summary>The game's version; the start sets it.</summary>
        public static string version { get; set; } = "2.0.12";
    }

    /// <summary>
    /// Only components are searched here, so asking for GameObjects or assets such as sprites gives
    /// an empty array, unlike Unity, which returns loaded objects of any type.
    /// </summary>
    public static class Resources
    {
        /// <summary>Every component of the type, inactive ones and prefabs included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
            => StandInHost.Objects.SelectMany(o => o.Components).OfType<T>().ToArray();
    }

    public class Texture2D : Object
    {
        private readonly Color[] _pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        public int width { get; }
        public int height { get; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public void SetPixel(int x, int y, Color color) => _pixels[y * width + x] = color;
        public void Apply() { }
    }

    public class Sprite : Object
    {
        /// <summary>
        /// The texture, rect and pivot are ignored and the sprite is blank, unlike Unity, whose
        /// sprite keeps them.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite();
    }

    public class Material : Object { }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    public class Camera : Behaviour
    {
        public float orthographicSize { get; set; } = 5f;

        /// <summary>
        /// The first enabled camera on an active object is taken, whatever its tag, unlike Unity,
        /// which looks only for a camera tagged MainCamera.
        /// </summary>
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault();

        /// <summary>An orthographic 16:9 camera looking down z.</summary>
        public Vector3 ViewportToWorldPoint(Vector3 viewport)
        {
            var p = transform.position;
            return new Vector3(p.x + (viewport.x - 0.5f) * 2f * orthographicSize * 16f / 9f,
                p.y + (viewport.y - 0.5f) * 2f * orthographicSize, p.z + viewport.z);
        }
    }

    public struct SortingLayer
    {
        public int id;
        public string name;

        public static SortingLayer[] layers { get; } =
        {
            new SortingLayer { id = 0, name = "Default" }, new SortingLayer { id = 1, name = "UI" }
        };
    }

    public class Rigidbody2D : Component
    {
        public bool isKinematic { get; set; }
        public Vector2 velocity { get; set; }
        public bool simulated { get; set; } = true;
    }

    public class Collider2D : Behaviour { }

    public class Renderer : Component
    {
        public int sortingLayerID { get; set; }
        public int sortingOrder { get; set; }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
    }

    public class Animator : Behaviour
    {
        public AnimatorUpdateMode updateMode { get; set; }
        /// <summary>
        /// Does nothing here, unlike Unity, which sets the trigger parameter on the animator's
        /// controller.
        /// </summary>
        public void SetTrigger(string trigger) { }
    }

    public class AudioClip : Object { }

    public class AudioSource : Behaviour
    {
        /// <summary>Every clip played, with its source; the start listens here since nothing is heard.</summary>
        public static event Action<AudioSource, AudioClip> Played;

        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public bool ignoreListenerPause { get; set; }
        public void PlayOneShot(AudioClip clip, float volumeScale) => Played?.Invoke(this, clip);
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal Scene(string name) => this.name = name;

        public string name { get; }

        public bool IsValid() => name != null;
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : Behaviour
    {
        public static EventSystem current => Object.FindObjectsOfType<EventSystem>().FirstOrDefault();

        public GameObject currentSelectedGameObject { get; private set; }

        /// <summary>
        /// Only the reference is stored, unlike Unity, which also sends deselect and select events
        /// to the old and new selection.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
    }
}
