// Stand-in for the Unity engine (UnityEngine.dll): plain objects in memory, no rendering.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using StbImageSharp;

namespace UnityEngine
{
    /// <summary>
    /// Unity's == makes a destroyed object compare equal to null; this stub has no such overload,
    /// so a destroyed object only drops out of the live list.
    /// </summary>
    public class Object
    {
        internal static readonly List<Object> live = new List<Object>();
        private static int lastid;
        private readonly int id = ++lastid;

        public Object() { live.Add(this); }
        public int GetInstanceID() { return id; }
        /// <summary>
        /// Destroy acts at once here; Unity defers it to the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj) { obj.gone(); }
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) { obj.gone(); }
        internal virtual void gone() { live.Remove(this); }
    }

    public class GameObject : Object
    {
        public string name;
        public bool activeSelf { get; private set; }
        public Transform transform { get; private set; }
        private readonly List<Component> comps = new List<Component>();

        public GameObject(string name) { this.name = name; activeSelf = true; transform = AddComponent<Transform>(); }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type t)
        {
            Component c = (Component)Activator.CreateInstance(t, true);
            c.gameObject = this; comps.Add(c);
            // Awake and Start both run inside AddComponent here, while Unity calls Start later,
            // before the component's first Update.
            if (c is MonoBehaviour) { call(c, "Awake"); call(c, "Start"); }
            return c;
        }

        private static void call(Component c, string nm)
        {
            MethodInfo m = c.GetType().GetMethod(nm, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (m != null) m.Invoke(c, null);
        }

        public T GetComponent<T>() where T : Component { return comps.OfType<T>().FirstOrDefault(); }
        public void SetActive(bool value) { activeSelf = value; }
        public static GameObject Find(string name) { return live.OfType<GameObject>().FirstOrDefault(g => g.activeSelf && g.name == name); }

        internal void remove(Component c) { comps.Remove(c); }

        internal override void gone()
        {
            base.gone();
            foreach (Transform k in transform.kids.ToArray()) k.gameObject.gone();
            foreach (Component c in comps.ToArray()) c.gone();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }

        public T GetComponent<T>() where T : Component { return gameObject.GetComponent<T>(); }

        public T GetComponentInChildren<T>() where T : Component
        {
            T c = GetComponent<T>();
            foreach (Transform k in transform.kids)
                if (c == null && k.gameObject.activeSelf) c = k.GetComponentInChildren<T>();
            return c;
        }

        internal override void gone() { base.gone(); gameObject.remove(this); }
    }

    public class MonoBehaviour : Component { }

    public class Transform : Component
    {
        internal readonly List<Transform> kids = new List<Transform>();
        private Transform parent;

        public int childCount { get { return kids.Count; } }
        public Transform GetChild(int index) { return kids[index]; }
        /// <summary>
        /// The whole string is compared with a child's name, whereas Unity's Transform.Find also
        /// follows a path split by slashes.
        /// </summary>
        public Transform Find(string n) { return kids.FirstOrDefault(k => k.gameObject.name == n); }

        public void SetParent(Transform p)
        {
            if (parent != null) parent.kids.Remove(this);
            parent = p; p.kids.Add(this);
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return Object.live.OfType<T>().ToArray(); }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public interface ILogHandler
    {
        void LogFormat(LogType logType, Object context, string format, params object[] args);
        void LogException(Exception exception, Object context);
    }

    public class Logger
    {
        public ILogHandler logHandler;
    }

    public static class Debug
    {
        public static readonly Logger unityLogger = new Logger { logHandler = new console() };

        public static void Log(object message) { unityLogger.logHandler.LogFormat(LogType.Log, null, "{0}", message); }

        private class console : ILogHandler
        {
            public void LogFormat(LogType logType, Object context, string format, params object[] args) { Console.WriteLine(string.Format(format, args)); }
            public void LogException(Exception exception, Object context) { Console.WriteLine(exception); }
        }
    }

    public class Texture2D : Object
    {
        public int width, height;
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            try
            {
                ImageResult img = ImageResult.FromMemory(data);
                tex.width = img.Width; tex.height = img.Height;
                return true;
            }
            catch { return false; }
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        /// <summary>
        /// Rect and pivot are ignored and only the texture is kept, while Unity builds the sprite
        /// from that rectangle and pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) { return new Sprite { texture = texture }; }
    }

    public struct Rect { public Rect(float x, float y, float width, float height) { } }

    public struct Vector2 { public Vector2(float x, float y) { } }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction call) { calls.Add(call); }
        public void Invoke() { foreach (UnityAction c in calls.ToArray()) c(); }
    }
}

namespace UnityEngine.UI
{
    public class Button : MonoBehaviour { public readonly Events.UnityEvent onClick = new Events.UnityEvent(); }
    public class Text : MonoBehaviour { public string text; }
    public class Image : MonoBehaviour { public Sprite sprite; }
}
