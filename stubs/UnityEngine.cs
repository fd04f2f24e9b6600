// Stand-in for the Unity engine's scene objects (GameObject, Component, MonoBehaviour), its
// Debug, Application and Time classes, and the small value types the scripts use.
// Engine.cs runs the life cycle; this file only holds the objects and their state.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class GameObject
    {
        public static readonly List<GameObject> All = new List<GameObject>();

        public string name;
        public GameObject parent;
        public readonly List<Component> components = new List<Component>();
        bool active = true;

        public GameObject(string name, GameObject parent = null)
        {
            this.name = name;
            this.parent = parent;
            All.Add(this);
        }

        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (parent == null || parent.activeInHierarchy);

        public void SetActive(bool value) { active = value; }

        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            components.Add(component);
            return component;
        }

        /// <summary>Only objects active in the hierarchy are found, as in Unity.</summary>
        public static GameObject Find(string name) => All.FirstOrDefault(go => go.name == name && go.activeInHierarchy);
    }

    public class Component
    {
        public GameObject gameObject;

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component
    {
        /// <summary>
        /// Returns nothing and hands the routine to Engine, unlike Unity, where StartCoroutine
        /// returns a Coroutine.
        /// </summary>
        public void StartCoroutine(IEnumerator routine) { Engine.StartCoroutine(routine); }
    }

    public class WaitForSeconds
    {
        public readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public static class Time
    {
        /// <summary>
        /// Plain settable fields, unlike Unity, where Time.time and Time.deltaTime are read-only
        /// and set by the engine each frame.
        /// </summary>
        public static float time;
        public static float deltaTime;
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogError(object message) { Console.Error.WriteLine(message); }
    }

    public enum RuntimePlatform { OSXPlayer, WindowsPlayer, Android }

    public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }

    /// <summary>Set by the start (or a test) instead of by the player.</summary>
    public static class Application
    {
        public static RuntimePlatform platform = RuntimePlatform.WindowsPlayer;
        public static bool isEditor = false;
        public static string dataPath;
        public static string persistentDataPath;
        public static NetworkReachability internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color black => new Color(0f, 0f, 0f);
        public static Color white => new Color(1f, 1f, 1f);
        public static Color blue => new Color(0f, 0f, 1f);

        /// <summary>
        /// Prints (r, g, b) without alpha, unlike Unity, whose Color.ToString prints all four
        /// channels in an RGBA(...) form.
        /// </summary>
        public override string ToString() => $"({r}, {g}, {b})";
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }
}
