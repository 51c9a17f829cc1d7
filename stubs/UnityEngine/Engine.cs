// Stand-in for Unity's player loop, clock and input (Time, Input, KeyCode, Cursor, Screen), with
// the host's own controls in Engine: run frames, press or hold keys, read what OnGUI drew, click a
// drawn button or type into a drawn field, and load a fresh scene.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None,
        E,
        Escape,
        F7,
        F8,
        LeftAlt,
    }

    public enum CursorLockMode { None, Locked }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Down = new();
        internal static readonly HashSet<KeyCode> Held = new();

        /// <summary>True only in the frame the key went down.</summary>
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);

        public static bool GetKey(KeyCode key) => Held.Contains(key) || Down.Contains(key);
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; } = CursorLockMode.Locked;
        public static bool visible { get; set; }
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    /// <summary>The host's side of the engine.</summary>
    public static class Engine
    {
        public const float FrameSeconds = 1f / 50f;

        /// <summary>Label, button and field texts drawn by OnGUI in the last frame, in order.</summary>
        public static readonly List<string> Drawn = new();

        internal static int FrameCount;
        internal static string ClickText;
        internal static int ClickIndex;
        internal static int TypeField = -1;
        internal static string TypeText;

        /// <summary>A prefab: it is not in the scene and its components do not wake until instantiated.</summary>
        public static GameObject Prefab(string name) => new(name, true);

        /// <summary>One frame: time moves, then Update, due coroutines and OnGUI run on every live behaviour.</summary>
        public static void Frame(float seconds = FrameSeconds)
        {
            FrameCount++;
            Time.deltaTime = Time.unscaledDeltaTime = seconds;
            Time.time += seconds;
            Time.unscaledTime += seconds;
            foreach (var behaviour in Behaviours())
                behaviour.Call("Update");
            foreach (var behaviour in Behaviours())
            {
                foreach (var coroutine in behaviour.Coroutines.ToArray())
                {
                    if (!behaviour._destroyed && Time.time >= coroutine.ResumeAt && coroutine.SteppedFrame < FrameCount)
                        behaviour.Step(coroutine);
                }
            }

            Drawn.Clear();
            GUI.Reset();
            foreach (var behaviour in Behaviours())
                behaviour.Call("OnGUI");
            ClickText = null;
            TypeField = -1;
            Input.Down.Clear();
        }

        public static void Run(float seconds)
        {
            for (var t = 0f; t < seconds; t += FrameSeconds)
                Frame();
        }

        /// <summary>Presses a key for one frame while holding the given keys.</summary>
        public static void Press(KeyCode key, params KeyCode[] held)
        {
            Input.Down.Add(key);
            Input.Held.UnionWith(held);
            Frame();
            Input.Held.Clear();
        }

        /// <summary>Clicks the nth button drawn with this text, in the next frame.</summary>
        public static void Click(string text, int nth = 0)
        {
            ClickText = text;
            ClickIndex = nth;
            Frame();
        }

        /// <summary>Types text into the field drawn at this index (counted among fields), in the next frame.</summary>
        public static void Type(int field, string text)
        {
            TypeField = field;
            TypeText = text;
            Frame();
        }

        /// <summary>Loads an empty scene: every object not kept by DontDestroyOnLoad is destroyed.</summary>
        public static void LoadScene()
        {
            foreach (var go in GameObject.Live.ToArray())
            {
                if (!go.KeepOnLoad)
                    Object.Destroy(go);
            }

            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }

        private static List<MonoBehaviour> Behaviours()
        {
            var all = new List<MonoBehaviour>();
            foreach (var go in GameObject.Live.ToArray())
                all.AddRange(go.GetComponents<MonoBehaviour>());
            return all;
        }
    }
}
