// Stand-in for the Unity engine, not the engine itself: the frame loop, time, the input device, debug
// output and the cursor. Engine is the stand-in's own entry: the host program and the tests mark
// prefabs with Engine.Prefab, feed Input.held and Input.axes, and call Engine.Frame() once a frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly HashSet<Object> pending = new HashSet<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        static double fixedTime;

        // A prefab is an object outside the scene: it runs nothing.
        public static GameObject Prefab(GameObject root)
        {
            root.prefab = true;
            return root;
        }

        public static void Reset()
        {
            objects.Clear();
            pending.Clear();
            Physics.touching.Clear();
            Time.timeAsDouble = fixedTime = 0;
            Input.held.Clear();
            Input.axes.Clear();
            Input.NextFrame();
        }

        // One frame of 1/60 s.
        public static void Frame()
        {
            Time.timeAsDouble += 1.0 / 60;
            Input.NextFrame();
            foreach (MonoBehaviour behaviour in Behaviours(b => !b.awoken)) Awake(behaviour);
            foreach (MonoBehaviour behaviour in Behaviours(b => !b.started && b.enabled))
            {
                behaviour.started = true;
                Send(behaviour, "Start");
            }
            Time.deltaTime = Time.fixedDeltaTime;
            while (fixedTime + Time.fixedDeltaTime <= Time.timeAsDouble + 1e-9)
            {
                fixedTime += Time.fixedDeltaTime;
                Broadcast("FixedUpdate");
                Physics.Step();
            }
            Time.deltaTime = 1f / 60;
            Broadcast("Update");
            Broadcast("LateUpdate");
            foreach (Object obj in pending.ToList()) Remove(obj);
            pending.Clear();
        }

        internal static void Awake(MonoBehaviour behaviour)
        {
            if (behaviour.awoken || !behaviour.gameObject.activeInHierarchy) return;
            behaviour.awoken = true;
            Send(behaviour, "Awake");
        }

        static List<MonoBehaviour> Behaviours(Func<MonoBehaviour, bool> which) =>
            Object.FindObjectsOfType<MonoBehaviour>().Where(which).ToList();

        static void Broadcast(string message)
        {
            foreach (MonoBehaviour behaviour in Behaviours(b => b.started && b.enabled))
                if (behaviour && behaviour.gameObject.activeInHierarchy) Send(behaviour, message);
        }

        internal static void SendMessage(GameObject target, string message, object argument)
        {
            foreach (MonoBehaviour behaviour in target.components.OfType<MonoBehaviour>().Where(b => b.enabled).ToList())
                Send(behaviour, message, argument);
        }

        // Messages go by name, private methods too; an exception is logged and the loop goes on.
        static void Send(MonoBehaviour behaviour, string message, params object[] arguments)
        {
            var key = (behaviour.GetType(), message);
            if (!methods.TryGetValue(key, out MethodInfo method))
                methods[key] = method = key.Item1.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            try
            {
                // A message method declared as IEnumerator only builds its iterator here, so its
                // body never runs; Unity runs a Start written that way as a coroutine.
                method?.Invoke(behaviour, method.GetParameters().Length == 0 ? null : arguments);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException);
            }
        }

        static void Remove(Object obj)
        {
            obj.destroyed = true;
            if (obj is Component component)
            {
                component.gameObject.components.Remove(component);
                return;
            }
            var gameObject = (GameObject)obj;
            foreach (Transform child in gameObject.transform.children.ToList()) Remove(child.gameObject);
            gameObject.transform.Attach(null);
            // Components are only flagged destroyed; no OnDestroy is sent here, unlike Unity.
            foreach (Component part in gameObject.components) part.destroyed = true;
            objects.Remove(gameObject);
        }
    }

    public static class Time
    {
        public static double timeAsDouble { get; internal set; }
        public static float time => (float)timeAsDouble;
        public static float deltaTime { get; internal set; } = 1f / 60;
        /// <summary>
        /// Fixed at 0.02 and read-only here; Unity lets fixedDeltaTime be set.
        /// </summary>
        public static float fixedDeltaTime => 0.02f;
    }

    public enum KeyCode { E, G, H, Alpha1, Alpha2 }

    // The input device: what is held (buttons, KeyCode names, Mouse0 and Mouse1) and what each axis reads.
    public static class Input
    {
        public static readonly HashSet<string> held = new HashSet<string>();
        public static readonly Dictionary<string, float> axes = new Dictionary<string, float>();
        static HashSet<string> last = new HashSet<string>(), down = new HashSet<string>(), up = new HashSet<string>();

        internal static void NextFrame()
        {
            down = held.Except(last).ToHashSet();
            up = last.Except(held).ToHashSet();
            last = held.ToHashSet();
        }

        /// <summary>
        /// Unknown axis or button names give 0 or false here, where Unity throws an
        /// ArgumentException for names its input manager lacks; axes also jump straight to the
        /// given value with no smoothing.
        /// </summary>
        public static float GetAxis(string axisName) => axes.TryGetValue(axisName, out float value) ? value : 0;
        public static bool GetButtonDown(string buttonName) => down.Contains(buttonName);
        public static bool GetButtonUp(string buttonName) => up.Contains(buttonName);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key.ToString());
        public static bool GetMouseButton(int button) => held.Contains("Mouse" + button);
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) =>
            Console.WriteLine($"DrawLine {start} -> {end} {color} for {duration} s");
    }

    public enum CursorLockMode { None, Locked }

    public static class Cursor
    {
        public static bool visible = true;
        public static CursorLockMode lockState;
    }
}
