/*
 * Stand-in for Unity's object model (UnityEngine): Object lifetime, GameObject, components,
 * MonoBehaviour messages, the Transform hierarchy and RectTransform, plus the engine statics
 * (Time, Screen, Application, Input, SystemInfo) that the example and the tests set. Not an
 * engine: nothing runs by itself; the host calls the messages.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        bool destroyed;

        public string name { get; set; }
        public HideFlags hideFlags { get; set; }

        /// <summary>Destroys at once; afterwards the object compares equal to null.</summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            obj.destroyed = true;
            obj.OnDestroyed();
        }

        protected virtual void OnDestroyed() { }

        static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => base.GetHashCode();
    }

    public sealed class GameObject : Object
    {
        readonly List<Component> components = new List<Component>();

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            Attach(rect ? new RectTransform() : new Transform());
            foreach (Type type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public Transform transform { get; private set; }
        public int layer { get; set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Unity's SetActive also calls OnEnable or OnDisable on the object's behaviours. Here only
        /// the flag changes.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Creates the component and, for a MonoBehaviour, calls its Awake.</summary>
        public Component AddComponent(Type type)
        {
            Component component = Attach((Component)Activator.CreateInstance(type));
            // Unity also calls OnEnable when the object is active and later calls Start. Here only
            // Awake is called.
            if (component is MonoBehaviour) Invoke(component, "Awake");
            return component;
        }

        Component Attach(Component component)
        {
            component.gameObject = this;
            if (component is Transform t) transform = t;
            components.Add(component);
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
                if (c is T match && c != null) return match;
            return default(T);
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            Collect(includeInactive, results);
        }

        void Collect<T>(bool includeInactive, List<T> results)
        {
            if (!includeInactive && !activeSelf) return;
            foreach (Component c in components)
                if (c is T match && c != null) results.Add(match);
            for (int i = 0; i < transform.childCount; i++)
                transform.GetChild(i).gameObject.Collect(includeInactive, results);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }

        /// <summary>Calls the named message on every MonoBehaviour of this object, as the engine does.</summary>
        public void SendMessage(string methodName)
        {
            // Unity's default SendMessage requires a receiver and logs an error when no behaviour
            // has the method. Here an object without the method is passed over silently.
            foreach (Component c in components.ToArray())
                if (c is MonoBehaviour && c != null) Invoke(c, methodName);
        }

        internal static void Invoke(object target, string methodName)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public
                    | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                try { method.Invoke(target, null); }
                catch (TargetInvocationException ex) { ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); }
                return;
            }
        }

        /// <summary>Destroys the children and components too; MonoBehaviours get OnDestroy.</summary>
        protected override void OnDestroyed()
        {
            for (int i = transform.childCount - 1; i >= 0; i--) Destroy(transform.GetChild(i).gameObject);
            transform.SetParent(null, false);
            foreach (Component c in components.ToArray()) Destroy(c);
        }

        internal void Remove(Component component) => components.Remove(component);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => gameObject.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        protected override void OnDestroyed()
        {
            if (this is MonoBehaviour) GameObject.Invoke(this, "OnDestroy");
            gameObject.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    /// <summary>
    /// Local position, rotation and scale compose through the parents; scale is taken per axis,
    /// which is exact for the unskewed hierarchies the HUD and the players use.
    /// </summary>
    public class Transform : Component
    {
        readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get; private set; }
        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.rotation * Vector3.Scale(parent.lossyScale, localPosition) + parent.position;
            set
            {
                if (parent == null) { localPosition = value; return; }
                Vector3 local = Quaternion.Inverse(parent.rotation) * (value - parent.position), scale = parent.lossyScale;
                localPosition = new Vector3(local.x / scale.x, local.y / scale.y, local.z / scale.z);
            }
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);

        public Matrix4x4 localToWorldMatrix => Matrix4x4.TRS(position, rotation, lossyScale);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            if (parent != null) parent.children.Remove(this);
            parent = newParent;
            if (parent != null) parent.children.Add(this);
            // Unity's worldPositionStays also adjusts localScale to keep the world scale. Here
            // only position and rotation are restored.
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public void SetAsFirstSibling()
        {
            if (parent == null) return;
            parent.children.Remove(this);
            parent.children.Insert(0, this);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchoredPosition { get; set; }

        public Vector2 offsetMin
        {
            get => anchoredPosition - new Vector2(sizeDelta.x * pivot.x, sizeDelta.y * pivot.y);
            set
            {
                Vector2 move = value - offsetMin;
                sizeDelta -= move;
                anchoredPosition += new Vector2(move.x * (1f - pivot.x), move.y * (1f - pivot.y));
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + new Vector2(sizeDelta.x * (1f - pivot.x), sizeDelta.y * (1f - pivot.y));
            set
            {
                Vector2 move = value - offsetMax;
                sizeDelta += move;
                anchoredPosition += new Vector2(move.x * pivot.x, move.y * pivot.y);
            }
        }

        /// <summary>The size in the parent's units: the anchors' share of the parent rect plus sizeDelta.</summary>
        public Rect rect
        {
            get
            {
                Rect outer = parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);
                float w = (anchorMax.x - anchorMin.x) * outer.width + sizeDelta.x;
                float h = (anchorMax.y - anchorMin.y) * outer.height + sizeDelta.y;
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }
    }

    public static class Time
    {
        /// <summary>
        /// These are plain fields that the host writes. In Unity they are read-only properties that
        /// the engine advances each frame.
        /// </summary>
        public static float time;
        public static float unscaledTime;
        public static float unscaledDeltaTime;
        public static int frameCount;
    }

    public static class Screen
    {
        /// <summary>
        /// These are fixed until the host changes them. Unity reports the actual window size.
        /// </summary>
        public static int width = 1920;
        public static int height = 1080;
    }

    public static class Application
    {
        public static bool isBatchMode;
    }

    /// <summary>
    /// The numeric values differ from Unity's, where A is 97, so casts from integers do not match
    /// Unity's keys.
    /// </summary>
    public enum KeyCode { None, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt }

    /// <summary>The host fills Held with the keys down and Pressed with those that went down this frame.</summary>
    public static class Input
    {
        public static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        public static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Pressed.Contains(key);
    }

    /// <summary>A device without a graphics API: every render texture format is accepted.</summary>
    public static class SystemInfo
    {
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Null;
        public static bool graphicsUVStartsAtTop => false;
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => true;
    }
}
