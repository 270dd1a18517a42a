// Stand-in for the engine's object model and player loop (UnityEngine): objects, components,
// time, input, the camera and the frame step that the example drives. Only the members that the
// plugin, the example and the tests call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public string name { get; set; }

        // As in the engine, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.destroyed, bNull = (object)b == null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>
        /// This destroys at once, so the object compares equal to null straight after the call,
        /// unlike Unity, which destroys at the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go)
            {
                go.destroyed = true;
                GameObject.All.Remove(go);
                foreach (Component c in go.components.ToArray()) Destroy(c);
                return;
            }
            obj.destroyed = true;
            if (obj is MonoBehaviour mb) mb.Send("OnDestroy");
        }

        /// <summary>
        /// This does nothing here, since the stub has no scene loads; in Unity it keeps the object
        /// alive when a new scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().Where(c => c != null).ToArray();
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private bool _active = true;
        public Transform transform { get; } = new Transform();

        public GameObject(string name) { this.name = name; All.Add(this); }
        public bool activeInHierarchy => _active && !destroyed;
        public void SetActive(bool value) { _active = value; }
        public static GameObject Find(string name) => All.FirstOrDefault(g => g.activeInHierarchy && g.name == name);

        /// <summary>Creates the component and calls its Awake at once, as the engine does.</summary>
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            Component c = (Component)Activator.CreateInstance(componentType, true);
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour mb) mb.Send("Awake");
            return c;
        }

        public T GetComponent<T>() => GetComponents<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
    }

    public class Transform
    {
        private Vector3 _forward = new Vector3(0f, 0f, 1f);
        public Vector3 position { get; set; }
        public Vector3 forward { get => _forward; set => _forward = value.normalized; }
        public Vector3 right => Vector3.Cross(Vector3.up, _forward).normalized;
        public Vector3 up => Vector3.Cross(_forward, right);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> _messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Calls a message such as Update; an exception is logged and the frame goes on.</summary>
        internal void Send(string message)
        {
            Type type = GetType();
            if (!_messages.TryGetValue((type, message), out MethodInfo m))
            {
                for (Type t = type; m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                _messages[(type, message)] = m;
            }
            if (m == null) return;
            try { m.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }

    public enum CameraType { Game = 1, Preview = 4, Reflection = 16 }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull;
        public CameraType cameraType { get; set; } = CameraType.Game;

        /// <summary>
        /// This takes the first enabled camera on an active object, unlike Unity, which returns the
        /// first enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main => GameObject.All.Where(g => g.activeInHierarchy).Select(g => g.GetComponent<Camera>()).FirstOrDefault(c => c != null && c.enabled);

        /// <summary>A plain perspective projection along the camera's forward, 60° vertical field of view.</summary>
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 d = p - transform.position;
            float z = Vector3.Dot(d, transform.forward);
            // This uses a fixed 60° vertical field of view, unlike Unity, which uses the camera's
            // own field of view and projection.
            float f = Screen.height * 0.5f / (float)Math.Tan(Math.PI / 6.0) / (Math.Abs(z) < 1e-4f ? 1e-4f : z);
            return new Vector3(Screen.width * 0.5f + Vector3.Dot(d, transform.right) * f, Screen.height * 0.5f + Vector3.Dot(d, transform.up) * f, z);
        }
    }

    public static class Screen
    {
        /// <summary>
        /// The screen is fixed at 1920×1080, unlike Unity, which reports the current window size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
    }

    public enum KeyCode { A = 97, D = 100, S = 115, W = 119, Space = 32, LeftControl = 306, F9 = 290 }

    /// <summary>Keys are set by the example: pressed for one frame, or held until released.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> _pressed = new HashSet<KeyCode>(), _held = new HashSet<KeyCode>();
        public static void Press(KeyCode key) { _pressed.Add(key); }
        public static void Hold(KeyCode key, bool down) { if (down) _held.Add(key); else _held.Remove(key); }
        public static bool GetKeyDown(KeyCode key) => _pressed.Contains(key);
        public static bool GetKey(KeyCode key) => _pressed.Contains(key) || _held.Contains(key);
        internal static void EndFrame() { _pressed.Clear(); }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
    }

    public static class Physics
    {
        /// <summary>The only collider is the ground plane y = 0.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo)
        {
            hitInfo = default;
            if (origin.y <= 0f || direction.y >= 0f) return false;
            hitInfo = new RaycastHit { point = origin + direction * (-origin.y / direction.y) };
            return true;
        }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogWarning(object message) { Console.WriteLine("Warning: " + message); }
        public static void LogException(Exception e) { Console.WriteLine("Exception: " + e.GetType().Name + ": " + e.Message + Environment.NewLine + e.StackTrace); }
    }

    public enum RuntimeInitializeLoadType { AfterSceneLoad = 0 }

    /// <summary>The engine runs these only in the game's own assemblies; a plugin loaded later is not searched.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { }
    }

    /// <summary>The player loop: one call runs one frame at the fixed step.</summary>
    public static class PlayerLoop
    {
        public const float Step = 0.02f;

        public static void RunFrame()
        {
            Time.frameCount++;
            // deltaTime is always 0.02 s here, unlike Unity, where it follows the real frame time.
            Time.deltaTime = Step;
            Time.time += Step;
            Time.realtimeSinceStartup += Step;
            // Behaviours added during a message start on a later frame, as in the engine.
            foreach (MonoBehaviour b in Live()) if (Alive(b)) b.Send("Update");
            foreach (MonoBehaviour b in Live()) if (Alive(b)) b.Send("LateUpdate");
            foreach (Camera cam in GameObject.All.ToArray().Select(g => g.GetComponent<Camera>()).Where(c => c != null).ToArray())
            {
                if (!Alive(cam) || Camera.onPreCull == null) continue;
                try { Camera.onPreCull(cam); } catch (Exception e) { Debug.LogException(e); }
            }
            GUI.BeginPass();
            foreach (MonoBehaviour b in Live()) if (Alive(b)) b.Send("OnGUI");
            GUI.EndPass();
            Input.EndFrame();
        }

        private static MonoBehaviour[] Live() => GameObject.All.ToArray().SelectMany(g => g.components.OfType<MonoBehaviour>()).ToArray();
        private static bool Alive(Behaviour b) => b != null && b.enabled && b.gameObject.activeInHierarchy;
    }
}
