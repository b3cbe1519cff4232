// UnityEngine stand-in (engine: plain stand-in). The frame loop that a host steps, time, scenes,
// input state and the immediate-mode GUI, which keeps what the last frame drew.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// The host's side of the engine: each Step is one frame. Start runs before a behaviour's first
    /// Update; then Update, FixedUpdate, LateUpdate and OnGUI (as Repaint) go to every active
    /// behaviour, coroutines resume, and objects destroyed during the frame go away.
    /// </summary>
    public static class EngineLoop
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<Object> Doomed = new List<Object>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        internal static int Building;
        private static readonly Dictionary<(Type, string), MethodInfo?> Messages = new Dictionary<(Type, string), MethodInfo?>();

        public static void Run(float seconds, float deltaTime = 0.02f)
        {
            for (var frames = Math.Round(seconds / deltaTime); frames > 0; frames--) Step(deltaTime);
        }

        public static void Step(float deltaTime = 0.02f)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            Time.realtimeSinceStartup += deltaTime;
            var behaviours = new List<MonoBehaviour>();
            foreach (var gameObject in Objects.ToArray())
                if (gameObject.activeInHierarchy)
                    foreach (var component in gameObject.components)
                        if (component is MonoBehaviour behaviour && behaviour.isActiveAndEnabled) behaviours.Add(behaviour);
            foreach (var behaviour in behaviours)
                if (!behaviour.started && behaviour.isActiveAndEnabled)
                {
                    behaviour.started = true;
                    Send(behaviour, "Start");
                }
            // FixedUpdate runs exactly once per frame, with the frame's deltaTime, unlike Unity,
            // which runs it at a fixed timestep zero or more times per frame.
            foreach (var message in new[] { "Update", "FixedUpdate", "LateUpdate" })
                foreach (var behaviour in behaviours)
                    if (behaviour.isActiveAndEnabled) Send(behaviour, message);
            // OnGUI gets only one Repaint call per frame, unlike Unity, which also calls it for
            // Layout and input events.
            Event.current = new Event { type = EventType.Repaint };
            GUI.Drawing.Clear();
            foreach (var behaviour in behaviours)
                if (behaviour.isActiveAndEnabled) Send(behaviour, "OnGUI");
            GUI.LastFrame = GUI.Drawing.ToArray();
            // Coroutines resume after OnGUI, unlike Unity, where a coroutine waiting on null
            // resumes after Update and before LateUpdate.
            foreach (var coroutine in Coroutines.ToArray())
            {
                if (!coroutine.owner || !coroutine.owner.gameObject.activeInHierarchy) coroutine.done = true;
                else coroutine.Advance();
            }
            Coroutines.RemoveAll(coroutine => coroutine.done);
            DestroyPending();
        }

        internal static void DestroyPending()
        {
            while (Doomed.Count > 0)
            {
                var next = Doomed[0];
                Doomed.RemoveAt(0);
                next.DestroyNow();
            }
        }

        /// <summary>Calls a message method of the component, declared at any level of its type, if it has one.</summary>
        internal static void Send(Component component, string message)
        {
            var type = component.GetType();
            if (!Messages.TryGetValue((type, message), out var method))
            {
                for (var at = type; method == null && at != null && at != typeof(MonoBehaviour); at = at.BaseType)
                    method = at.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[(type, message)] = method;
            }
            try { method?.Invoke(component, null); }
            catch (TargetInvocationException exception) { Report(exception.InnerException ?? exception); }
        }

        internal static void Report(Exception exception) => Console.Error.WriteLine("[Unity] " + exception);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
    }

    public static class Random
    {
        private static readonly System.Random Source = new System.Random();
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)Source.NextDouble() * (maxInclusive - minInclusive);
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : Source.Next(minInclusive, maxExclusive);
    }

    public enum EventType { MouseDown, MouseUp, MouseMove, MouseDrag, KeyDown, KeyUp, ScrollWheel, Repaint, Layout }

    public sealed class Event
    {
        public static Event current { get; internal set; } = new Event();
        public EventType type { get; set; } = EventType.Layout;
    }

    public sealed class GUIContent
    {
        public static readonly GUIContent none = new GUIContent();
        public string text = "";
    }

    public sealed class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) => fontSize = other.fontSize;
        public int fontSize { get; set; }
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
    }

    public static class GUI
    {
        internal static readonly List<(Rect, string)> Drawing = new List<(Rect, string)>();
        public static GUISkin skin { get; } = new GUISkin();
        /// <summary>What Box and Label drew in the last frame, in order (stand-in only).</summary>
        public static IReadOnlyList<(Rect Position, string Text)> LastFrame { get; internal set; } = Array.Empty<(Rect, string)>();
        public static void Box(Rect position, GUIContent content) => Drawing.Add((position, content.text));
        public static void Label(Rect position, string text, GUIStyle style) => Drawing.Add((position, text));
    }
}

namespace UnityEngine.SceneManagement
{
    public readonly struct Scene : IEquatable<Scene>
    {
        internal Scene(int handle, string name)
        {
            this.handle = handle;
            this.name = name;
        }

        public int handle { get; }
        public string name { get; }
        public bool Equals(Scene other) => handle == other.handle;
        public override bool Equals(object? other) => other is Scene scene && Equals(scene);
        public override int GetHashCode() => handle;
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
    }

    public static class SceneManager
    {
        private static int _handles = 1;
        private static Scene _active = new Scene(_handles, "Main");
        internal static readonly Scene Persistent = new Scene(-1, "DontDestroyOnLoad");

        public static Scene GetActiveScene() => _active;

        /// <summary>Gives a new scene handle and destroys every object not kept with DontDestroyOnLoad.</summary>
        public static void LoadScene(string sceneName)
        {
            // Objects are destroyed and the scene changes at once, unlike Unity's LoadScene, which
            // completes in the next frame.
            foreach (var gameObject in EngineLoop.Objects.ToArray())
                if (gameObject.transform.parent == null && !gameObject.keep) gameObject.DestroyNow();
            EngineLoop.DestroyPending();
            _active = new Scene(++_handles, sceneName);
        }
    }
}
