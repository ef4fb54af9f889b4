// Stand-in for the Unity engine: only the members the plugin and the game stand-ins call, plus a
// frame step for the example host. Not the real engine: nothing renders, and a frame is whatever
// the host says it is.
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61,
    }

    public class Object
    {
        /// <summary>The live components, in creation order; the stand-in engine sends messages to these.</summary>
        internal static readonly List<Component> Live = new List<Component>();

        public string name { get; set; }

        public HideFlags hideFlags { get; set; }

        /// <summary>Scene loads destroy nothing in the stand-in, so this only records the wish.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        /// <summary>Destroys a component (OnDestroy is sent) or every component of a GameObject.</summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
            {
                foreach (var c in go.Components.ToArray()) Destroy(c);
                return;
            }
            if (obj is Component c2 && Live.Remove(c2))
            {
                c2.gameObject.Components.Remove(c2);
                EngineLoop.Send(c2, "OnDestroy");
            }
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
        }

        /// <summary>Creates the component; Awake runs inside, as in Unity.</summary>
        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), nonPublic: true);
            c.gameObject = this;
            c.name = name;
            Components.Add(c);
            Live.Add(c);
            EngineLoop.Send(c, "Awake");
            return c;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class MonoBehaviour : Component
    {
    }

    /// <summary>
    /// Stand-in member: the engine's part of a frame. Unity calls these messages by name, on
    /// private methods too.
    /// </summary>
    public static class EngineLoop
    {
        /// <summary>Sends a message to every live component that has a method of that name.</summary>
        public static void Broadcast(string message, params object[] args)
        {
            foreach (var c in Object.Live.ToArray())
                if (Object.Live.Contains(c)) Send(c, message, args);
        }

        internal static void Send(Component c, string message, params object[] args)
        {
            var types = args.Select(a => a.GetType()).ToArray();
            var m = c.GetType().GetMethod(message,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, types, null);
            if (m == null) return;
            try
            {
                m.Invoke(c, args);
            }
            catch (TargetInvocationException e)
            {
                // Unity logs an exception from a message and goes on with the next component.
                Console.WriteLine("exception in " + c.GetType().Name + "." + message + ": " + e.InnerException);
            }
        }

        /// <summary>One frame: time advances, the input update runs, then Update and LateUpdate.</summary>
        public static void Frame(float dt)
        {
            Time.Advance(dt);
            InputSystem.InputSystem.Update();
            Broadcast("Update");
            Broadcast("LateUpdate");
        }
    }

    public static class Application
    {
        /// <summary>Stand-in member: the window gains or loses focus.</summary>
        public static void SetFocus(bool focused) => EngineLoop.Broadcast("OnApplicationFocus", focused);

        /// <summary>Quits: OnApplicationQuit, then every component is destroyed.</summary>
        public static void Quit()
        {
            EngineLoop.Broadcast("OnApplicationQuit");
            foreach (var c in Object.Live.ToArray()) Object.Destroy(c);
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; private set; }

        public static float unscaledDeltaTime { get; private set; }

        public static int frameCount { get; private set; }

        /// <summary>Stand-in member: starts the next frame, dt seconds after the last.</summary>
        public static void Advance(float dt)
        {
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            frameCount++;
        }
    }

    public static class Mathf
    {
        public static float Clamp01(float value) => value < 0f ? 0f : (value > 1f ? 1f : value);
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public override string ToString() => "(" + x + ", " + y + ")";
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
    }

    public class AudioSource : Component
    {
        public bool isPlaying { get; set; }

        public float volume { get; set; } = 1f;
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
        private static Scene _active = new Scene { name = "InitSceneLaunchOptions" };

        public static event Action<Scene, Scene> activeSceneChanged;

        /// <summary>Loads a scene at once: the active scene changes and the event is raised.</summary>
        public static void LoadScene(string sceneName)
        {
            var from = _active;
            _active = new Scene { name = sceneName };
            activeSceneChanged?.Invoke(from, _active);
        }
    }
}
