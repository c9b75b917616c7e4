// Stand-in for the Unity engine (UnityEngine, UnityEngine.SceneManagement), which NuGet does not
// serve: only the members the plug-in calls, and the few a host sets to drive it (time, keys, the
// active scene, the screen's size, the GUI event, the button it clicks and the text it types).
// Nothing is rendered: GUI keeps what each frame drew, so that a host can print or check it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name = "";

        /// <summary>Disables and destroys every component of the object, as the engine does.</summary>
        public static void Destroy(GameObject gameObject)
        {
            // Both messages go out at once, and the object and its components stay reachable
            // through GetComponent; Unity calls OnDestroy and removes the object only after the
            // current frame's updates.
            gameObject.SendMessage("OnDisable");
            gameObject.SendMessage("OnDestroy");
        }
    }

    public class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        public GameObject(string name) { this.name = name; }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            // Awake and OnEnable run at once, as in Unity, but Start is never called here, while
            // Unity calls it before the component's first Update.
            component.Receive("Awake");
            component.Receive("OnEnable");
            return component;
        }

        public T? GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        /// <summary>Calls the method of that name on each component, private ones too.</summary>
        public void SendMessage(string methodName)
        {
            // Only parameterless methods are found, and a component without the method is skipped
            // silently; Unity's SendMessage by default logs an error when no component receives
            // it.
            foreach (var component in components.ToArray()) component.Receive(methodName);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; } = null!;

        public T? GetComponent<T>() => gameObject.GetComponent<T>();

        internal void Receive(string methodName)
        {
            var method = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            method?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
        }
    }

    public class MonoBehaviour : Component { }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white => new Color(1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f);
        public static Color red => new Color(1f, 0f, 0f);
        public static Color green => new Color(0f, 1f, 0f);
        public static Color blue => new Color(0f, 0f, 1f);
        public static Color yellow => new Color(1f, 0.92f, 0.016f);
        public static Color cyan => new Color(0f, 1f, 1f);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f);

        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
    }

    public static class Mathf
    {
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Sin(float f) => MathF.Sin(f);
        public static int RoundToInt(float f) => (int)MathF.Round(f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);

        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = -2f * t * t * t + 3f * t * t;
            return to * t + from * (1f - t);
        }

        public static float PingPong(float t, float length)
        {
            float repeated = t - MathF.Floor(t / (length * 2f)) * length * 2f;
            return length - MathF.Abs(repeated - length);
        }
    }

    /// <summary>The host sets these; nothing here advances by itself.</summary>
    public static class Time
    {
        public static float time;
        public static float deltaTime;
        public static float realtimeSinceStartup;
        public static float timeScale = 1f;
    }

    public enum KeyCode { Tab = 9, F10 = 291 }

    public static class Input
    {
        /// <summary>Keys held down, and keys pressed in this frame; the host keeps both.</summary>
        public static readonly HashSet<KeyCode> heldKeys = new HashSet<KeyCode>();
        public static readonly HashSet<KeyCode> pressedKeys = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => heldKeys.Contains(key) || pressedKeys.Contains(key);
        public static bool GetKeyDown(KeyCode key) => pressedKeys.Contains(key);
    }

    public enum EventType { Repaint = 7, Layout = 8 }

    /// <summary>The event OnGUI is called for; the host sets its type for each call.</summary>
    public class Event
    {
        public static Event current { get; } = new Event();
        public EventType type = EventType.Repaint;
    }

    public static class Screen
    {
        /// <summary>
        /// A fixed size; Unity gives the size of the game's window.
        /// </summary>
        public static int width = 1920;
        public static int height = 1080;
    }

    public static class Application
    {
        /// <summary>
        /// Prints the address; Unity opens it with the system's default handler.
        /// </summary>
        public static void OpenURL(string url) => Console.WriteLine("[url] " + url);
    }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
    }

    public class Texture2D : Texture
    {
        private Color[] pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public static Texture2D whiteTexture { get; } = WhiteTexture();

        private static Texture2D WhiteTexture()
        {
            var texture = new Texture2D(4, 4);
            Array.Fill(texture.pixels, Color.white);
            return texture;
        }

        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;

        /// <summary>
        /// Does nothing here; Unity uploads the texture's changed pixels to the graphics card.
        /// </summary>
        public void Apply() { }

        internal void Resize(int newWidth, int newHeight)
        {
            width = newWidth;
            height = newHeight;
            pixels = new Color[newWidth * newHeight];
        }
    }

    public static class ImageConversion
    {
        private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>Sizes the texture to the PNG's width and height, read from its IHDR chunk.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            if (data.Length < 24 || !data.Take(8).SequenceEqual(PngSignature)) return false;
            int BigEndian(int at) => (data[at] << 24) | (data[at + 1] << 16) | (data[at + 2] << 8) | data[at + 3];
            // Only the size is taken, and every pixel keeps its default; Unity decodes PNG or JPG
            // data into the pixels, while here JPG data gives false.
            tex.Resize(BigEndian(16), BigEndian(20));
            return true;
        }
    }

    public enum TextAnchor { UpperLeft, MiddleLeft, MiddleCenter, MiddleRight }
    public enum FontStyle { Normal, Bold }
    public enum ScaleMode { StretchToFill, ScaleToFit }

    public class GUIContent
    {
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class GUIStyleState
    {
        public Color textColor = Color.black;
        public Texture2D? background;
    }

    public class GUIStyle
    {
        public int fontSize;
        public TextAnchor alignment;
        public FontStyle fontStyle;
        public bool wordWrap;
        public bool richText;
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset(0, 0, 0, 0);
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);

        public GUIStyle() { }

        /// <summary>A copy that shares nothing with the original.</summary>
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            alignment = other.alignment;
            fontStyle = other.fontStyle;
            wordWrap = other.wordWrap;
            richText = other.richText;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
            hover = new GUIStyleState { textColor = other.hover.textColor, background = other.hover.background };
            active = new GUIStyleState { textColor = other.active.textColor, background = other.active.background };
            border = new RectOffset(other.border.left, other.border.right, other.border.top, other.border.bottom);
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
        }

        public static GUIStyle none => new GUIStyle();

        /// <summary>A plain estimate: the longest line at 0.6 of the font size a character.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            float size = fontSize > 0 ? fontSize : 13f;
            string[] lines = content.text.Split('\n');
            return new Vector2(lines.Max(line => line.Length) * size * 0.6f, lines.Length * size * 1.25f);
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle { normal = { textColor = Color.white } };
        public GUIStyle button = new GUIStyle { alignment = TextAnchor.MiddleCenter, normal = { textColor = Color.white } };
        public GUIStyle box = new GUIStyle { alignment = TextAnchor.MiddleCenter, normal = { textColor = Color.white } };
        public GUIStyle textField = new GUIStyle { normal = { textColor = Color.white } };
    }

    /// <summary>One thing a frame drew: a label, button or field with its text, or a texture with its size.</summary>
    public record GUIItem(string Kind, string Text, Rect Rect, Color Color);

    public static class GUI
    {
        public static Color color = Color.white;
        public static bool enabled = true;
        public static int depth;
        public static GUISkin skin = new GUISkin();

        /// <summary>What the current frame drew, in order; the host clears it before each frame.</summary>
        public static readonly List<GUIItem> Drawn = new List<GUIItem>();

        /// <summary>The caption of the button the host clicks, and which enabled one of that caption answers true.</summary>
        public static string? ClickCaption;
        public static int ClickOccurrence = 1;

        /// <summary>What the host typed, by the index of the text field in the frame.</summary>
        public static readonly Dictionary<int, string> Typed = new Dictionary<int, string>();

        public static void Label(Rect position, string text, GUIStyle style) => Drawn.Add(new GUIItem("label", text, position, style.normal.textColor));

        public static bool Button(Rect position, string text) => Button(position, text, skin.button);

        public static bool Button(Rect position, string text, GUIStyle style)
        {
            Drawn.Add(new GUIItem("button", text, position, style.normal.textColor));
            if (!enabled || text != ClickCaption || --ClickOccurrence > 0) return false;
            ClickCaption = null;
            return true;
        }

        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            if (Typed.TryGetValue(Drawn.Count(item => item.Kind == "field"), out string? typed)) text = typed;
            if (text.Length > maxLength) text = text.Substring(0, maxLength);
            Drawn.Add(new GUIItem("field", text, position, style.normal.textColor));
            return text;
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode = ScaleMode.StretchToFill)
        {
            if (image != null) Drawn.Add(new GUIItem("texture", $"{image.width}x{image.height}", position, color));
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        private static Scene activeScene = new Scene { name = "" };

        public static Scene GetActiveScene() => activeScene;

        /// <summary>
        /// The scene changes at once and nothing is destroyed; Unity loads the scene in the next
        /// frame and unloads the old scene with its objects.
        /// </summary>
        public static void LoadScene(string sceneName) => activeScene = new Scene { name = sceneName };
    }
}
