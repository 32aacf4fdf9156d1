// Stand-in for Unity's UnityEngine assembly, which cannot be had here. Not Unity: only the types
// and members the add-on and the stand-in game call, written from those calls. The stand-in game
// (Assembly-CSharp) drives the frame state: time, screen, mouse, the current GUI event and what
// the IMGUI calls drew.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Assembly-CSharp")]

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => default;
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => default;
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height)
        {
            this.x = x; this.y = y; this.width = width; this.height = height;
        }
        public Vector2 position
        {
            get => new Vector2(x, y);
            set { x = value.x; y = value.y; }
        }
        public float xMax => x + width;
        public float yMax => y + height;
        public bool Contains(Vector2 point) => point.x >= x && point.x < xMax && point.y >= y && point.y < yMax;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Abs(float value) => Math.Abs(value);
        public static float Ceil(float value) => (float)Math.Ceiling(value);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        /// <summary>
        /// Near zero this stub treats differences up to 1e-6 as equal. Unity's floor is eight float
        /// epsilons, and its test is strict.
        /// </summary>
        public static bool Approximately(float a, float b) =>
            Math.Abs(a - b) <= Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), 1e-6f);
        public static float MoveTowards(float current, float target, float maxDelta) =>
            Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
    }

    public static class Time
    {
        public static float realtimeSinceStartup { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class Screen
    {
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
    }

    public static class Input
    {
        internal static bool primaryDown;
        public static Vector3 mousePosition { get; internal set; }
        /// <summary>
        /// Only the left button ever reads as held in this stub, whereas Unity reports every
        /// button.
        /// </summary>
        public static bool GetMouseButton(int button) => button == 0 && primaryDown;
    }

    public static class Application
    {
        /// <summary>
        /// Always true in this stub; in Unity it follows the player window's focus.
        /// </summary>
        public static bool isFocused => true;
    }

    /// <summary>Prints to standard output and appends to the game's KSP.log.</summary>
    public static class Debug
    {
        internal static string LogFile;
        internal static readonly List<string> Logged = new List<string>();
        public static void Log(object message) => Write("LOG", message);
        public static void LogWarning(object message) => Write("WRN", message);
        public static void LogError(object message) => Write("ERR", message);
        static void Write(string level, object message)
        {
            var line = "[" + level + "] " + message;
            Logged.Add(line);
            Console.WriteLine(line);
            if (LogFile != null) File.AppendAllText(LogFile, line + Environment.NewLine);
        }
    }

    /// <summary>
    /// This stub has no == overload, so a destroyed object never compares equal to null as it does
    /// in Unity.
    /// </summary>
    public class Object
    {
        static int nextId;
        readonly int id = ++nextId;
        public string name;
        public int GetInstanceID() => id;
        /// <summary>
        /// Acts at once and only removes the object or component from its list. Unity destroys at
        /// the end of the frame, and for a game object takes its components and children too.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (target is GameObject gameObject) GameObject.Live.Remove(gameObject);
            else if (target is Component component) component.gameObject.components.Remove(component);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    public sealed class GameObject : Object
    {
        /// <summary>The scene's objects; the stand-in game sends Update and OnGUI to their behaviours.</summary>
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            Live.Add(this);
        }
        public Transform transform { get; }
        public bool activeSelf = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        /// <summary>
        /// Runs no Awake or OnEnable, which Unity calls when a component is added.
        /// </summary>
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            return component;
        }
        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() where T : class => components.OfType<T>().ToArray();
    }

    public sealed class Transform : Component
    {
        Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        /// <summary>
        /// A plain field in this stub, unaffected by the parent, whereas Unity's position is in
        /// world space.
        /// </summary>
        public Vector3 position;
        public Transform parent
        {
            get => parentTransform;
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }
        /// <summary>
        /// Searches all descendants depth-first. Unity's Transform.Find checks only direct children
        /// unless it is given a slash path.
        /// </summary>
        public Transform Find(string childName)
        {
            foreach (var child in children)
            {
                var found = child.gameObject.name == childName ? child : child.Find(childName);
                if (found != null) return found;
            }
            return null;
        }
    }

    public sealed class Light : Behaviour { }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = new Material[0];
    }

    public static class Shader
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out var id)) ids.Add(name, id = ids.Count + 1);
            return id;
        }
    }

    /// <summary>A material exposing the named shader properties.</summary>
    public sealed class Material : Object
    {
        readonly Dictionary<int, float> values = new Dictionary<int, float>();
        public Material(params string[] properties)
        {
            foreach (var property in properties) values[Shader.PropertyToID(property)] = 0f;
        }
        public bool HasProperty(int id) => values.ContainsKey(id);
        public void SetFloat(int id, float value) { if (HasProperty(id)) values[id] = value; }
    }

    public sealed class AnimationState
    {
        public bool enabled = true;
        public float normalizedTime;
    }

    public sealed class Animation : Behaviour
    {
        readonly Dictionary<string, AnimationState> states = new Dictionary<string, AnimationState>();
        /// <summary>
        /// A clip that is missing gets a new state in this stub, whereas Unity returns null.
        /// </summary>
        public AnimationState this[string clip]
        {
            get
            {
                if (!states.TryGetValue(clip, out var state)) states.Add(clip, state = new AnimationState());
                return state;
            }
        }
    }

    public enum TextureFormat { ARGB32, RGBA32 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextAnchor { UpperLeft, MiddleLeft, MiddleCenter, MiddleRight }
    public enum FontStyle { Normal, Bold }
    public enum TextClipping { Overflow, Clip }

    public class Texture : Object
    {
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
    }

    public sealed class Texture2D : Texture
    {
        readonly int width;
        readonly Color[] pixels;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            pixels = new Color[width * height];
        }
        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
        public void SetPixels32(Color32[] colors)
        {
            for (int i = 0; i < colors.Length; i++) pixels[i] = colors[i];
        }
        /// <summary>
        /// Does nothing in this stub, where Unity uploads the pixels; the format and mipChain
        /// arguments are ignored too.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public sealed class Font : Object { }

    public sealed class GUISkin
    {
        public Font font { get; } = new Font();
    }

    public sealed class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left; this.right = right; this.top = top; this.bottom = bottom;
        }
    }

    public sealed class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
    }

    public sealed class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public sealed class GUIStyle
    {
        public Font font;
        public int fontSize = 13;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public TextClipping clipping;
        public RectOffset padding = new RectOffset(0, 0, 0, 0);
        public GUIStyleState normal { get; } = new GUIStyleState();
        public GUIStyleState hover { get; } = new GUIStyleState();
        public GUIStyleState active { get; } = new GUIStyleState();
        public GUIStyleState focused { get; } = new GUIStyleState();
        public GUIStyleState onNormal { get; } = new GUIStyleState();

        /// <summary>Each character is about half the font size wide; wrapped text breaks at spaces.</summary>
        public float CalcHeight(GUIContent content, float width)
        {
            // An estimate from the font size, whereas Unity measures the text with the font.
            float lineHeight = Mathf.Ceil(fontSize * 1.3f) + padding.top + padding.bottom;
            if (!wordWrap) return lineHeight;
            int perLine = Math.Max(1, (int)((width - padding.left - padding.right) / (fontSize * 0.5f)));
            int lines = 1, used = 0;
            foreach (var word in content.text.Split(' '))
            {
                int length = used == 0 ? word.Length : used + 1 + word.Length;
                if (length > perLine && used > 0) { lines++; used = word.Length; }
                else used = length;
            }
            return lines * lineHeight;
        }
    }

    public enum EventType { MouseDown, Repaint, Used }

    public sealed class Event
    {
        public static Event current { get; internal set; }
        internal Vector2 screenPosition;
        public EventType type;
        public int button;
        /// <summary>In the space of the GUI.Window or scroll view being drawn.</summary>
        public Vector2 mousePosition => screenPosition - GUI.origin;
        public void Use() { type = EventType.Used; }
    }

    /// <summary>A text or button caption drawn this frame, with its rectangle on screen.</summary>
    internal sealed class DrawnText
    {
        internal string Text;
        internal Rect Rect;
        internal bool Button, Enabled;
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        public static bool enabled = true;
        public static GUISkin skin { get; } = new GUISkin();
        internal static Vector2 origin;
        internal static readonly List<DrawnText> Drawn = new List<DrawnText>();

        /// <summary>
        /// Runs the window function at once and returns clientRect unchanged, ignoring the title
        /// and style. Because DragWindow is empty, the window never moves, unlike in Unity.
        /// </summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent title, GUIStyle style)
        {
            origins.Push(origin);
            origin = origin + clientRect.position;
            try { func(id); }
            finally { origin = origins.Pop(); }
            return clientRect;
        }

        /// <summary>
        /// Only shifts the origin: there are no scrollbars and no clipping, viewRect is ignored,
        /// and the scroll position comes back unchanged, so input never scrolls the view.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            origins.Push(origin);
            origin = origin + position.position - scrollPosition;
            return scrollPosition;
        }

        public static void EndScrollView() { origin = origins.Pop(); }

        public static void Label(Rect position, string text, GUIStyle style) => Record(position, text, false);

        /// <summary>True for a left mouse-down inside the rectangle while GUI.enabled is on.</summary>
        public static bool Button(Rect position, string text, GUIStyle style)
        {
            Record(position, text, true);
            var current = Event.current;
            if (!enabled || current == null || current.type != EventType.MouseDown || current.button != 0 ||
                !position.Contains(current.mousePosition)) return false;
            current.Use();
            return true;
        }

        public static void DrawTexture(Rect position, Texture image) { }
        public static void DragWindow(Rect position) { }

        /// <summary>The origins of the windows and scroll views that enclose the one being drawn.</summary>
        static readonly Stack<Vector2> origins = new Stack<Vector2>();

        static void Record(Rect position, string text, bool button)
        {
            position.position = position.position + origin;
            Drawn.Add(new DrawnText { Text = text, Rect = position, Button = button, Enabled = enabled });
        }
    }
}

namespace UnityEngine.EventSystems
{
    public sealed class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; internal set; }
        public GameObject currentSelectedGameObject { get; internal set; }
    }
}

namespace UnityEngine.UI
{
    public sealed class InputField : MonoBehaviour
    {
        public bool isFocused { get; internal set; }
    }
}
