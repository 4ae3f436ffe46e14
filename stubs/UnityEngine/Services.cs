// Stand-in for the Unity engine: time, input, screen, application, saved preferences,
// resources, the log, sound (printed, as there is no sound device) and the canvas.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static float time => Engine.FrameCount * Engine.FrameTime;

        /// <summary>
        /// deltaTime is the fixed Engine.FrameTime in this stub, and time is the frame count times
        /// that step. In Unity, deltaTime is the measured length of the last frame.
        /// </summary>
        public static float deltaTime => Engine.FrameTime;
    }

    /// <summary>Buttons and axes as the host sets them.</summary>
    public static class Input
    {
        static readonly HashSet<string> pressed = new HashSet<string>(), down = new HashSet<string>();
        static readonly Dictionary<string, float> axes = new Dictionary<string, float>();

        /// <summary>Host: GetButtonDown(name) is true in the next frame.</summary>
        public static void Press(string name) => pressed.Add(name);

        /// <summary>Host: GetAxis(name) gives value until held otherwise.</summary>
        public static void Hold(string name, float value) => axes[name] = value;

        internal static void BeginFrame()
        {
            down.UnionWith(pressed);
            pressed.Clear();
        }

        internal static void EndFrame() => down.Clear();

        /// <summary>
        /// In this stub, an unknown button gives false and an unknown axis gives 0. Unity instead
        /// throws an ArgumentException for names not set up in its input manager.
        /// </summary>
        public static bool GetButtonDown(string buttonName) => down.Contains(buttonName);

        public static float GetAxis(string axisName) => axes.TryGetValue(axisName, out var v) ? v : 0f;
    }

    public static class Screen
    {
        public static bool lockCursor, showCursor = true;
    }

    public static class Application
    {
        public static bool runInBackground;

        public static bool isEditor => false;

        public static void LoadLevel(string name) => Engine.pendingLevel = name;

        public static void Quit() => Engine.QuitRequested = true;
    }

    /// <summary>Kept in a file in the user's home folder, written at every change.</summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, string> values;
        static string file;

        static Dictionary<string, string> Values
        {
            get
            {
                var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".playerprefs");
                if (values == null || path != file)
                {
                    file = path;
                    values = File.Exists(path)
                        ? File.ReadAllLines(path).Select(l => l.Split('\t')).ToDictionary(p => p[0], p => p[1])
                        : new Dictionary<string, string>();
                }
                return values;
            }
        }

        static void Set(string key, string value)
        {
            Values[key] = (value ?? "").Replace('\t', ' ').Replace('\n', ' ');
            File.WriteAllLines(file, values.Select(p => p.Key + "\t" + p.Value));
        }

        static string Get(string key) => Values.TryGetValue(key, out var v) ? v : null;

        public static void SetString(string key, string value) => Set(key, value);

        public static void SetInt(string key, int value) => Set(key, value.ToString());

        public static void SetFloat(string key, float value) => Set(key, value.ToString("R", System.Globalization.CultureInfo.InvariantCulture));

        public static string GetString(string key, string defaultValue = "") => Get(key) ?? defaultValue;

        public static int GetInt(string key, int defaultValue = 0) => int.TryParse(Get(key), out var v) ? v : defaultValue;

        public static float GetFloat(string key, float defaultValue = 0f) =>
            float.TryParse(Get(key), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : defaultValue;
    }

    public class TextAsset : Object
    {
        public string text { get; internal set; }
    }

    /// <summary>Loads text files from the Resources folder beside the program.</summary>
    public static class Resources
    {
        /// <summary>
        /// This stub loads only text files, each as a TextAsset. Unity's Resources.Load returns any
        /// kind of asset.
        /// </summary>
        public static Object Load(string path)
        {
            var folder = Path.Combine(AppContext.BaseDirectory, "Resources");
            var file = Directory.Exists(folder) ? Directory.GetFiles(folder, path + ".*").FirstOrDefault() : null;
            return file == null ? null : new TextAsset { name = path, text = File.ReadAllText(file) };
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
    }

    public class AudioClip : Object
    {
        public float length { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, length = (float)lengthSamples / frequency };
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, maxDistance = 500f;

        public void Play()
        {
            if (enabled && clip != null)
                Console.WriteLine("[sound] " + clip.name);
        }
    }

    public static class AudioListener
    {
        public static float volume = 1f;
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
    }
}
