// Stand-in for the Unity engine core (UnityEngine.CoreModule): objects, hierarchy, components,
// maths and a frame loop that drives Awake/Start/Update/LateUpdate, Invoke and coroutines.
// It renders nothing; it only lets the mod's code run outside the game.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Objects join the FrameLoop.Live list when created and leave it when DestroyNow removes them.
    /// Creating a GameObject or adding a component to an active hierarchy sends Awake and OnEnable
    /// at once. Each FrameLoop.Step call made by the host sends Start once to each running
    /// MonoBehaviour that has not started, then Update, due Invoke timers, coroutine steps and
    /// LateUpdate, and last runs the Destroy calls whose delay has passed. Instantiate copies a
    /// hierarchy field by field, then points fields that referred into the original at their
    /// copies. Time moves only through Step, so nothing advances unless the host calls Step or Run.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }

    public class Object
    {
        private static int nextId;
        private readonly int id = ++nextId;
        internal bool destroyed;
        public string name { get; set; } = "";
        public int GetInstanceID() => id;

        private static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b)
        {
            if (!Alive(a) || !Alive(b)) return !Alive(a) && !Alive(b);
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => id;
        public override string ToString() => name;

        public static void Destroy(Object obj, float delay = 0f)
        {
            if (!Alive(obj)) return;
            FrameLoop.DestroyLater(obj, delay);
        }
        public static void DestroyImmediate(Object obj) => FrameLoop.DestroyNow(obj);
        /// <summary>
        /// Does nothing here, whereas Unity keeps the object alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj) { }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var copy = Clone(original, null, position, rotation);
            return copy;
        }
        /// <summary>
        /// worldPositionStays is ignored: the copy always keeps its local position, rotation and
        /// scale under the new parent. In Unity that happens only when the argument is false.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => Clone(original, parent, null, null);

        private static T Clone<T>(T original, Transform parent, Vector3? position, Quaternion? rotation) where T : Object
        {
            if (original is Material material) return (T)(Object)new Material(material);
            if (original is Mesh mesh) return (T)(Object)mesh.Copy();
            var source = original as GameObject ?? (original as Component)?.gameObject
                ?? throw new NotSupportedException("Instantiate " + typeof(T));
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var copy = source.CloneTree(map);
            copy.name = source.name + "(Clone)";
            copy.transform.SetParent(parent, false);
            if (position.HasValue) copy.transform.position = position.Value;
            if (rotation.HasValue) copy.transform.rotation = rotation.Value;
            foreach (var pair in map)
                if (pair.Value is Component component && !(component is Transform)) GameObject.Remap(component, map);
            copy.Activate();
            return original is GameObject ? (T)(Object)copy : (T)map[original];
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object =>
            FrameLoop.Live.OfType<T>().Where(o => o && (!(o is Component c) || c.gameObject.activeInHierarchy)).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        /// <summary>
        /// This tag is a separate value that never reads or writes the GameObject's tag, whereas in
        /// Unity a component's tag is its GameObject's tag.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        internal virtual void OnCloned(Dictionary<object, object> map) { }
    }

    public class Behaviour : Component
    {
        private bool enabledValue = true;
        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (enabledValue == value) return;
                enabledValue = value;
                if (this is MonoBehaviour mono && gameObject.activeInHierarchy && mono.awoken)
                    FrameLoop.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        internal readonly List<FrameLoop.Routine> routines = new List<FrameLoop.Routine>();
        internal readonly List<FrameLoop.Timer> timers = new List<FrameLoop.Timer>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var entry = new FrameLoop.Routine(routine);
            routines.Add(entry);
            entry.Step();
            return entry.Handle;
        }
        public void StopCoroutine(Coroutine routine) => routines.RemoveAll(r => r.Handle == routine);
        public void StopAllCoroutines() => routines.Clear();
        public void Invoke(string method, float delay) => timers.Add(new FrameLoop.Timer(method, Time.time + delay, -1f));
        public void InvokeRepeating(string method, float delay, float rate) => timers.Add(new FrameLoop.Timer(method, Time.time + delay, rate));
        public void CancelInvoke() => timers.Clear();
        public void CancelInvoke(string method) => timers.RemoveAll(t => t.Method == method);
        public bool IsInvoking(string method) => timers.Any(t => t.Method == method);
        public bool IsInvoking() => timers.Count > 0;
    }

    public sealed class Coroutine { }
    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        private bool activeSelfValue = true;
        public Transform transform { get; private set; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public GameObject gameObject => this;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            transform = new RectTransformChooser(types).Create(this);
            components.Add(transform);
            FrameLoop.Live.Add(this);
            foreach (var type in types.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(type);
        }

        private readonly struct RectTransformChooser
        {
            private readonly bool rect;
            public RectTransformChooser(Type[] types) { rect = types.Any(t => t == typeof(RectTransform)); }
            public Transform Create(GameObject owner)
            {
                var t = rect ? new RectTransform() : new Transform();
                t.gameObject = owner;
                t.name = owner.name;
                return t;
            }
        }

        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => !destroyed && activeSelfValue && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelfValue == value) return;
            var before = activeInHierarchy;
            activeSelfValue = value;
            if (!before && activeInHierarchy) Activate();
            else if (before && !activeInHierarchy)
                foreach (var mono in GetComponentsInChildren<MonoBehaviour>(true))
                    if (mono.awoken && mono.enabled) FrameLoop.Send(mono, "OnDisable");
        }

        /// <summary>Awakens every component of this active hierarchy that has not yet woken.</summary>
        internal void Activate()
        {
            if (!activeInHierarchy) return;
            foreach (var mono in components.OfType<MonoBehaviour>().ToList()) Wake(mono);
            foreach (Transform child in transform.Children.ToList()) if (child) child.gameObject.Activate();
        }

        private static void Wake(MonoBehaviour mono)
        {
            if (mono.destroyed) return;
            if (!mono.awoken)
            {
                mono.awoken = true;
                FrameLoop.Send(mono, "Awake");
            }
            if (mono.enabled && !mono.destroyed) FrameLoop.Send(mono, "OnEnable");
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type)) return transform;
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            component.name = name;
            components.Add(component);
            FrameLoop.Live.Add(component);
            if (component is MonoBehaviour mono && activeInHierarchy) Wake(mono);
            return component;
        }
        internal void RemoveComponent(Component component) => components.Remove(component);

        public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }
        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (go.destroyed || !includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.components.Where(c => !c.destroyed).OfType<T>());
            foreach (var child in go.transform.Children) Collect(child.gameObject, includeInactive, found);
        }
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
        internal IEnumerable<Component> Components => components;

        internal GameObject CloneTree(Dictionary<object, object> map)
        {
            var copy = new GameObject(name) { activeSelfValue = activeSelfValue, layer = layer, tag = tag };
            map[this] = copy;
            map[transform] = copy.transform;
            if (transform is RectTransform rect)
            {
                copy.components.Remove(copy.transform);
                var clone = rect.CopyRect();
                clone.gameObject = copy;
                copy.transform = clone;
                copy.components.Insert(0, clone);
                map[transform] = clone;
            }
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            foreach (var component in components.Where(c => !(c is Transform) && !c.destroyed))
            {
                var clone = (Component)MemberwiseCloneOf(component);
                clone.gameObject = copy;
                if (clone is MonoBehaviour mono)
                {
                    mono.awoken = mono.started = false;
                    typeof(MonoBehaviour).GetField("routines", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(mono, new List<FrameLoop.Routine>());
                    typeof(MonoBehaviour).GetField("timers", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(mono, new List<FrameLoop.Timer>());
                }
                copy.components.Add(clone);
                FrameLoop.Live.Add(clone);
                map[component] = clone;
            }
            foreach (var child in transform.Children.Where(c => c))
                child.gameObject.CloneTree(map).transform.SetParent(copy.transform, false);
            return copy;
        }

        private static readonly MethodInfo Memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.NonPublic | BindingFlags.Instance);
        private static object MemberwiseCloneOf(object o) => Memberwise.Invoke(o, null);

        /// <summary>Points the copy's fields that referred into the original hierarchy at the copies.</summary>
        internal static void Remap(Component component, Dictionary<object, object> map)
        {
            for (var type = component.GetType(); type != null && type != typeof(Component); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var value = field.GetValue(component);
                    if (value is Object && map.TryGetValue(value, out var mapped)) field.SetValue(component, mapped);
                }
            component.OnCloned(map);
        }

        /// <summary>
        /// Matches the whole name exactly against active objects, so a name containing slashes
        /// finds nothing here; Unity treats such a name as a path through the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => FrameLoop.Live.OfType<GameObject>().FirstOrDefault(g => g && g.name == name && g.activeInHierarchy);
    }

    public class Transform : Component, IEnumerable
    {
        private Transform parentValue;
        internal readonly List<Transform> Children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => parentValue; set => SetParent(value, true); }
        public Transform root => parentValue == null ? this : parentValue.root;
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];
        public bool IsChildOf(Transform other) => this == other || parentValue != null && parentValue.IsChildOf(other);
        public IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();

        public void SetParent(Transform newParent) => SetParent(newParent, true);
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var position = this.position;
            var rotation = this.rotation;
            parentValue?.Children.Remove(this);
            parentValue = newParent;
            newParent?.Children.Add(this);
            if (worldPositionStays)
            {
                this.position = position;
                this.rotation = rotation;
            }
        }
        public int GetSiblingIndex() => parentValue?.Children.IndexOf(this) ?? 0;
        public void SetSiblingIndex(int index)
        {
            if (parentValue == null) return;
            parentValue.Children.Remove(this);
            parentValue.Children.Insert(Math.Max(0, Math.Min(index, parentValue.Children.Count)), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void SetAsFirstSibling() => SetSiblingIndex(0);

        public Transform Find(string path)
        {
            var current = this;
            foreach (var part in path.Split('/'))
            {
                current = current.Children.FirstOrDefault(c => c && c.gameObject.name == part);
                if (current == null) return null;
            }
            return current;
        }

        public Vector3 position
        {
            get => parentValue == null ? localPosition : parentValue.TransformPoint(localPosition);
            set => localPosition = parentValue == null ? value : parentValue.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentValue == null ? localRotation : parentValue.rotation * localRotation;
            set => localRotation = parentValue == null ? value : Quaternion.Inverse(parentValue.rotation) * value;
        }
        public Vector3 lossyScale => parentValue == null ? localScale : Vector3.Scale(parentValue.lossyScale, localScale);
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 TransformVector(Vector3 vector) => rotation * Vector3.Scale(lossyScale, vector);
        public Vector3 InverseTransformPoint(Vector3 point) => InverseTransformVector(point - position);
        public Vector3 InverseTransformVector(Vector3 vector)
        {
            var local = Quaternion.Inverse(rotation) * vector;
            var scale = lossyScale;
            return new Vector3(local.x / scale.x, local.y / scale.y, local.z / scale.z);
        }
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }
    }

    /// <summary>Runs the frames: the host's main loop, time, and the messages Unity sends.</summary>
    public static class FrameLoop
    {
        internal static readonly List<Object> Live = new List<Object>();
        private static readonly List<(Object target, float at)> pendingDestroy = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        public static int FrameCount { get; private set; }

        internal static void Send(Object target, string message)
        {
            var type = target.GetType();
            if (!messages.TryGetValue((type, message), out var method))
            {
                for (var t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            if (method == null) return;
            var result = method.Invoke(target, null);
            if (result is IEnumerator routine && target is MonoBehaviour mono) mono.StartCoroutine(routine);
        }

        internal static void DestroyLater(Object target, float delay) => pendingDestroy.Add((target, Time.time + delay));

        internal static void DestroyNow(Object target)
        {
            if (ReferenceEquals(target, null) || target.destroyed) return;
            if (target is GameObject go)
            {
                foreach (var child in go.transform.Children.ToList()) DestroyNow(child.gameObject);
                foreach (var part in go.Components.Where(c => !(c is Transform)).ToList()) DestroyNow(part);
                go.transform.parent?.Children.Remove(go.transform);
                go.transform.destroyed = true;
                Live.Remove(go.transform);
                go.destroyed = true;
                Live.Remove(go);
                return;
            }
            if (target is Transform transform) { DestroyNow(transform.gameObject); return; }
            if (target is MonoBehaviour mono && mono.awoken)
            {
                if (mono.enabled && mono.gameObject.activeInHierarchy) Send(mono, "OnDisable");
                Send(mono, "OnDestroy");
            }
            if (target is Component component && !(target is Transform)) component.gameObject.RemoveComponent(component);
            target.destroyed = true;
            Live.Remove(target);
        }

        /// <summary>One frame: Start, Update, Invoke timers, coroutines, LateUpdate, then destruction.</summary>
        public static void Step(float deltaTime = 1f / 30f)
        {
            Time.Advance(deltaTime);
            FrameCount++;
            var behaviours = Live.OfType<MonoBehaviour>().Where(Running).ToList();
            foreach (var mono in behaviours.Where(m => !m.started))
            {
                mono.started = true;
                Send(mono, "Start");
            }
            foreach (var mono in behaviours.Where(Running)) Send(mono, "Update");
            foreach (var mono in behaviours.Where(Running))
            {
                foreach (var timer in mono.timers.ToList())
                {
                    if (Time.time < timer.Due || !Running(mono)) continue;
                    if (timer.Rate < 0f) mono.timers.Remove(timer);
                    else timer.Due = Time.time + Math.Max(timer.Rate, 1e-4f);
                    Send(mono, timer.Method);
                }
                foreach (var routine in mono.routines.ToList())
                    if (Running(mono) && !routine.Step()) mono.routines.Remove(routine);
            }
            foreach (var mono in behaviours.Where(Running)) Send(mono, "LateUpdate");
            foreach (var entry in pendingDestroy.Where(p => p.at <= Time.time).ToList())
            {
                pendingDestroy.Remove(entry);
                DestroyNow(entry.target);
            }
        }

        /// <summary>Runs frames for the given seconds of game time.</summary>
        public static void Run(float seconds, float deltaTime = 1f / 30f)
        {
            for (var end = Time.time + seconds; Time.time < end;) Step(deltaTime);
        }

        /// <summary>Destroys every object, as closing the game does.</summary>
        public static void Reset()
        {
            foreach (var go in Live.OfType<GameObject>().Where(g => g.transform.parent == null).ToList()) DestroyNow(go);
            pendingDestroy.Clear();
        }

        private static bool Running(MonoBehaviour mono) => mono && mono.awoken && mono.enabled && mono.gameObject.activeInHierarchy;

        internal sealed class Timer
        {
            public readonly string Method;
            public float Due;
            public readonly float Rate;
            public Timer(string method, float due, float rate) { Method = method; Due = due; Rate = rate; }
        }

        internal sealed class Routine
        {
            public readonly Coroutine Handle = new Coroutine();
            private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
            private float waitUntil;
            public Routine(IEnumerator routine) { stack.Push(routine); }

            /// <summary>Advances until the next yield; false once finished.</summary>
            public bool Step()
            {
                if (Time.time < waitUntil) return true;
                while (stack.Count > 0)
                {
                    var top = stack.Peek();
                    if (!top.MoveNext()) { stack.Pop(); continue; }
                    switch (top.Current)
                    {
                        case WaitForSeconds wait: waitUntil = Time.time + wait.Seconds; return true;
                        case IEnumerator nested: stack.Push(nested); continue;
                        // Any other yielded value, a Coroutine or WaitForEndOfFrame included,
                        // resumes at the next frame's Step. Unity waits for a yielded Coroutine to
                        // finish and resumes WaitForEndOfFrame at the end of the same frame.
                        default: return true;
                    }
                }
                return false;
            }
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        /// <summary>
        /// unscaledTime and all the realtime values below equal game time, so they advance only
        /// with Step, unlike Unity, where realtimeSinceStartup follows the wall clock.
        /// </summary>
        public static float unscaledTime => time;
        public static float deltaTime { get; private set; } = 1f / 30f;
        public static float unscaledDeltaTime => deltaTime;
        public static float fixedDeltaTime => 0.02f;
        /// <summary>
        /// timeScale can be set but nothing reads it, so deltaTime and time are never scaled as
        /// they are in Unity.
        /// </summary>
        public static float timeScale { get; set; } = 1f;
        public static int frameCount => FrameLoop.FrameCount;
        public static double timeAsDouble => time;
        public static double realtimeSinceStartupAsDouble => time;
        public static float realtimeSinceStartup => time;
        internal static void Advance(float delta)
        {
            deltaTime = delta;
            time += delta;
        }
    }

    public static class Debug
    {
        /// <summary>
        /// Messages go to standard error, with a Warning or Error prefix on the other levels,
        /// rather than to Unity's console and log file.
        /// </summary>
        public static void Log(object message) => Console.Error.WriteLine(message);
        public static void LogWarning(object message) => Console.Error.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
    }

    public static class Application
    {
        /// <summary>
        /// Always true, whatever way the host was started.
        /// </summary>
        public static bool isBatchMode => true;
        public static string persistentDataPath => System.IO.Path.Combine(System.IO.Path.GetTempPath(), "RuneStorageStandIn");
        /// <summary>Quit requests are recorded; the stand-in keeps running so a test can see them.</summary>
        public static int? QuitCode { get; set; }
        public static void Quit(int exitCode) => QuitCode = exitCode;
        public static void Quit() => QuitCode = 0;
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080, whereas Unity reports the real window or display size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum KeyCode
    {
        None, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, KeypadEnter = 271, UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        Mouse0 = 323, Mouse1 = 324,
    }

    /// <summary>Keyboard state that the host (a test or the example) presses and releases.</summary>
    public static class Input
    {
        internal static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
        private static int pressedFrame = -1;
        public static void Press(KeyCode key)
        {
            if (pressedFrame != Time.frameCount + 1) Pressed.Clear();
            pressedFrame = Time.frameCount + 1;
            Pressed.Add(key);
        }
        public static void Hold(KeyCode key, bool down) { if (down) Held.Add(key); else Held.Remove(key); }
        public static bool GetKeyDown(KeyCode key) => pressedFrame == Time.frameCount && Pressed.Contains(key);
        public static bool GetKey(KeyCode key) => Held.Contains(key) || GetKeyDown(key);
        public static Vector3 mousePosition { get; set; }
        public static Vector2 mouseScrollDelta { get; set; }
    }
}
