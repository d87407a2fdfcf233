// Stand-in for the Unity engine (UnityEngine, UnityEngine.Events): only the members that src/ calls, doing the
// work that src/ relies on, plus Host, with which a host program runs frames and resets the world.
// Camera.Render is a plain stand-in renderer: it fills its target with its background colour. Nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using BigGustave;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> _calls = new();
        public void AddListener(UnityAction call) => _calls.Add(call);
        public void Invoke() { foreach (var call in _calls.ToList()) call(); }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> _calls = new();
        public void AddListener(UnityAction<T0> call) => _calls.Add(call);
        public void Invoke(T0 arg0) { foreach (var call in _calls.ToList()) call(arg0); }
    }
}

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; }

        /// <summary>
        /// Destruction happens at once here, including OnDestroy and removal from the hierarchy;
        /// Unity defers it to the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj) => obj?.DestroyNow();
        /// <summary>
        /// Does nothing here, since there are no scenes; Unity keeps the object across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }
        internal virtual void DestroyNow() => destroyed = true;

        // As in Unity, a destroyed object equals null.
        public static bool operator ==(Object a, Object b) =>
            a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = (Transform)Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            Host.roots.Add(transform);
            foreach (var type in components.Where(t => !typeof(Transform).IsAssignableFrom(t)))
                AddComponent(type);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            var component = Attach((Component)Activator.CreateInstance(componentType));
            (component as MonoBehaviour)?.Send("Awake");
            return component;
        }

        private Component Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>() where T : class =>
            GetComponent<T>() ?? transform.children.Select(c => c.gameObject.GetComponentInChildren<T>()).FirstOrDefault(c => c != null);

        /// <summary>
        /// Only the flag changes here; Unity would also send OnEnable or OnDisable.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (var child in transform.children.ToList()) child.gameObject.DestroyNow();
            foreach (var component in components) component.DestroyNow();
            transform.Siblings.Remove(transform);
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() where T : class => gameObject.GetComponentInChildren<T>();

        internal override void DestroyNow()
        {
            if (!destroyed) (this as MonoBehaviour)?.Send("OnDestroy");
            base.DestroyNow();
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new();
        private Transform _parent;
        public Vector3 localScale = new(1f, 1f, 1f);

        public Transform parent { get => _parent; set => SetParent(value); }
        internal List<Transform> Siblings => _parent is null ? Host.roots : _parent.children;

        /// <summary>
        /// worldPositionStays is ignored, as transforms here carry no positions.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            Siblings.Remove(this);
            _parent = parent;
            Siblings.Add(this);
        }

        // A child by name, or a path of names joined by '/'.
        public Transform Find(string n) =>
            n.Split('/').Aggregate(this, (t, part) => t?.children.FirstOrDefault(c => c.name == part));

        public int GetSiblingIndex() => Siblings.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            Siblings.Remove(this);
            Siblings.Insert(Math.Min(index, Siblings.Count), this);
        }

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta, anchorMin, anchorMax, pivot, anchoredPosition, offsetMin, offsetMax;
    }

    public class MonoBehaviour : Component
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new();
        internal bool started;

        // Calls the message method of that name, if the class has one, as Unity does; an exception is logged.
        internal void Send(string message)
        {
            if (!Messages.TryGetValue((GetType(), message), out var method))
            {
                for (var type = GetType(); method == null && type != null; type = type.BaseType)
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                Messages[(GetType(), message)] = method;
            }
            try { method?.Invoke(this, null); }
            catch (TargetInvocationException ex) { Debug.LogError(ex.InnerException); }
        }

        /// <summary>
        /// A coroutine starts even on an inactive GameObject here, where Unity refuses with an
        /// error.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            Host.coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine) => Host.coroutines.Remove(routine);
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> _stack = new();
        internal object wait; // null: the next frame; a float: that stand-in time; WaitForEndOfFrame: the frame's end

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            _stack.Push(routine);
        }

        // Runs up to the next yield; a yielded IEnumerator runs to its end before its caller goes on.
        internal void Step()
        {
            try
            {
                while (_stack.Count > 0)
                {
                    var top = _stack.Peek();
                    if (!top.MoveNext()) _stack.Pop();
                    else if (top.Current is IEnumerator nested) _stack.Push(nested);
                    else
                    {
                        wait = top.Current is WaitForSeconds w ? Host.time + w.seconds : top.Current;
                        return;
                    }
                }
            }
            catch (Exception ex) { Debug.LogError(ex); }
            Host.coroutines.Remove(this);
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public sealed class WaitForEndOfFrame { }

    // What the host program does that the engine does in Unity: it runs the frames.
    public static class Host
    {
        public const float FrameSeconds = 1f / 30f;
        internal static readonly List<Transform> roots = new();
        internal static readonly List<Coroutine> coroutines = new();

        public static float time { get; private set; }
        public static IReadOnlyList<Transform> Roots => roots;

        // One frame: Start before a behaviour's first Update, Update for each active one, then the coroutines.
        public static void RunFrame()
        {
            time += FrameSeconds;
            var waiting = coroutines.ToList();
            foreach (var behaviour in roots.ToList().SelectMany(Behaviours).ToList())
            {
                if (behaviour == null || !behaviour.gameObject.activeInHierarchy) continue;
                if (!behaviour.started)
                {
                    behaviour.started = true;
                    behaviour.Send("Start");
                }
                if (behaviour != null) behaviour.Send("Update");
            }
            // Coroutines go on while their GameObject is inactive, and only a destroyed owner ends
            // them; Unity stops them when the object is deactivated.
            Resume(waiting, c => c.wait is float at ? time >= at : c.wait is not WaitForEndOfFrame);
            Resume(coroutines.ToList(), c => c.wait is WaitForEndOfFrame);
            Input.down.Clear();
        }

        public static void Reset()
        {
            foreach (var root in roots.ToList()) Object.Destroy(root.gameObject);
            coroutines.Clear();
            Input.down.Clear();
        }

        private static IEnumerable<MonoBehaviour> Behaviours(Transform t) =>
            t.gameObject.components.OfType<MonoBehaviour>().Concat(t.children.SelectMany(Behaviours));

        private static void Resume(List<Coroutine> list, Func<Coroutine, bool> due)
        {
            foreach (var coroutine in list.Where(c => coroutines.Contains(c) && due(c)))
            {
                if (coroutine.owner == null) coroutines.Remove(coroutine);
                else coroutine.Step();
            }
        }
    }

    public enum KeyCode { Escape, F6 }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> down = new();
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);

        // The host presses a key: it is down in the next frame.
        public static void Press(KeyCode key) => down.Add(key);
    }

    public static class Application
    {
        public static string persistentDataPath { get; set; }
    }

    public static class Debug
    {
        public static void LogWarning(object message) => Console.WriteLine("[Warning: Unity] " + message);
        public static void LogError(object message) => Console.WriteLine("[Error  : Unity] " + message);
    }

    public static class JsonUtility
    {
        /// <summary>
        /// System.Text.Json also writes public properties, and it skips non-public fields; Unity's
        /// JsonUtility writes only serializable fields.
        /// </summary>
        public static string ToJson(object obj, bool prettyPrint) =>
            JsonSerializer.Serialize(obj, obj.GetType(), new JsonSerializerOptions { IncludeFields = true, WriteIndented = prettyPrint, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });

        public static T FromJson<T>(string json) =>
            JsonSerializer.Deserialize<T>(json, new JsonSerializerOptions { IncludeFields = true });
    }

    public static class Resources
    {
        public static T GetBuiltinResource<T>(string path) where T : Object, new() => new T { name = path };
    }

    public class Font : Object { }

    public class Sprite : Object { }

    public enum TextAnchor { UpperCenter, MiddleCenter }

    public enum RenderMode { ScreenSpaceOverlay }

    public enum TextureFormat { RGBA32 }

    public class Texture : Object
    {
        internal Color[] pixels = Array.Empty<Color>();
        public int width { get; private set; }
        public int height { get; private set; }

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            pixels = new Color[w * h];
        }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) => Resize(width, height);

        // Copies that rectangle of the active render texture's pixels to (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var from = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    pixels[(destY + y) * width + destX + x] = from.pixels[((int)source.y + y) * from.width + (int)source.x + x];
        }

        /// <summary>
        /// Empty here, since ReadPixels already wrote into the pixel array.
        /// </summary>
        public void Apply() { }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) => Resize(width, height);
        public static RenderTexture active { get; set; }
    }

    public class Camera : Component
    {
        public RenderTexture targetTexture;
        public Color backgroundColor;

        public void Render()
        {
            if (targetTexture != null) Array.Fill(targetTexture.pixels, backgroundColor);
        }
    }

    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(Texture2D tex)
        {
            // Texture row 0 becomes the PNG's top row, and LoadImage reads it back the same way,
            // so a round trip keeps rows in place; Unity counts texture rows from the bottom.
            var builder = PngBuilder.Create(tex.width, tex.height, true);
            for (int y = 0; y < tex.height; y++)
                for (int x = 0; x < tex.width; x++)
                {
                    var c = tex.pixels[y * tex.width + x];
                    builder.SetPixel(new Pixel(Byte(c.r), Byte(c.g), Byte(c.b), Byte(c.a), false), x, y);
                }
            return builder.Save();
        }

        // Reads a PNG into the texture, which takes the image's size.
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            var png = Png.Open(data);
            tex.Resize(png.Width, png.Height);
            for (int y = 0; y < png.Height; y++)
                for (int x = 0; x < png.Width; x++)
                {
                    var p = png.GetPixel(x, y);
                    tex.pixels[y * png.Width + x] = new Color(p.R / 255f, p.G / 255f, p.B / 255f, p.A / 255f);
                }
            // Gives true whenever it returns; Unity returns false for data it cannot decode.
            return true;
        }

        private static byte Byte(float value) => (byte)Math.Round(Math.Clamp(value, 0f, 1f) * 255f);
    }

    public class Canvas : Component
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new(1f, 1f, 1f);
        public static Color operator *(Color c, float f) => new(c.r * f, c.g * f, c.b * f, c.a * f);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0f, 0f);
        public static Vector2 one => new(1f, 1f);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }
}
