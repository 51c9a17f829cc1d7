// Stand-in for Unity's immediate-mode GUI and textures (GUI, GUILayout, GUIStyle, Texture,
// Texture2D, Sprite): nothing is rendered; texts are recorded in Engine.Drawn, and a click or typed
// text the host asked for is answered by the matching control.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Records the text of each label, button, text field and window title in Engine.Drawn instead
    /// of drawing them; a button reports a click, and a field returns typed text, only when Engine
    /// asked for that control in the current frame.
    /// </summary>
    public enum TextureFormat { RGBA32 = 4 }

    public enum FontStyle { Normal, Bold }

    public enum TextAnchor { MiddleLeft = 3, MiddleRight = 5 }

    public enum TextClipping { Clip }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>
        /// Ignores the pixel, unlike Unity, which writes it into the texture's pixel data.
        /// </summary>
        public void SetPixel(int x, int y, Color color)
        {
        }

        public void Apply()
        {
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; set; }
        public Rect textureRect { get; set; }
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyle()
        {
        }

        /// <summary>
        /// Copies only font size, font style and alignment, unlike Unity's copy constructor, which
        /// copies every setting of the style.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
        }

        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public TextClipping clipping { get; set; }
        public bool wordWrap { get; set; }
        public GUIStyleState normal { get; } = new();
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new();
    }

    public sealed class GUILayoutOption
    {
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        private static int _fields;

        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; } = new();

        internal static void Reset()
        {
            _fields = 0;
        }

        internal static void Label(string text) => Engine.Drawn.Add(text);

        /// <summary>The nth button is counted among drawn texts equal to its own.</summary>
        internal static bool Button(string text)
        {
            var nth = Engine.Drawn.FindAll(t => t == text).Count;
            Engine.Drawn.Add(text);
            return text == Engine.ClickText && nth == Engine.ClickIndex;
        }

        internal static string TextField(string text)
        {
            var typed = Engine.TypeField == _fields++ ? Engine.TypeText : text;
            Engine.Drawn.Add(typed);
            return typed;
        }

        public static void Label(Rect position, string text, GUIStyle style) => Label(text);

        public static void DrawTexture(Rect position, Texture image)
        {
        }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords)
        {
        }

        public static void BeginGroup(Rect position)
        {
        }

        public static void EndGroup()
        {
        }

        public static void DragWindow()
        {
        }
    }

    public static class GUILayout
    {
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
        {
            GUI.Label(text);
            func(id);
            return screenRect;
        }

        public static void BeginVertical(params GUILayoutOption[] options)
        {
        }

        public static void EndVertical()
        {
        }

        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
        }

        public static void EndHorizontal()
        {
        }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;

        public static void EndScrollView()
        {
        }

        public static void Label(string text, params GUILayoutOption[] options) => GUI.Label(text);

        public static string TextField(string text, params GUILayoutOption[] options) => GUI.TextField(text);

        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Button(text);

        public static GUILayoutOption Width(float width) => new();

        public static GUILayoutOption ExpandWidth(bool expand) => new();

        public static GUILayoutOption ExpandHeight(bool expand) => new();
    }
}
