// Stand-in for Unity's player loop (Frame, stand-in only), Time, Application.onBeforeRender and Debug's console log.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MagicaCloth2;

namespace UnityEngine.Events {
    public delegate void UnityAction();
}

namespace UnityEngine {
    public static class Time {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Application {
        public static event Events.UnityAction onBeforeRender;
        internal static void Render() => onBeforeRender?.Invoke();
        internal static void Clear() => onBeforeRender = null;
    }

    public static class Debug {
        public static void LogWarning(object message) => Console.WriteLine("[Unity warning] " + message);
        public static void LogError(object message) => Console.WriteLine("[Unity error] " + message);
    }

    // Stand-in only: drives what Unity's player loop would, one frame per Step.
    public static class Frame {
        static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();

        static int Order(MonoBehaviour b) {
            Type t = b.GetType();
            if (!orders.TryGetValue(t, out int o))
                orders[t] = o = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return o;
        }

        static List<MonoBehaviour> Running() =>
            Object.live.OfType<MonoBehaviour>().Where(b => b.isActiveAndEnabled).ToList();

        static void Tick(MonoBehaviour b, string message) {
            if (!b.isActiveAndEnabled) return;
            if (!b.started) { b.started = true; Object.Send(b, "Start"); }
            if (message != null && b.isActiveAndEnabled) Object.Send(b, message);
        }

        public static void Step(float dt = 0.02f) {
            Time.time += dt;
            Time.deltaTime = dt;
            Time.frameCount++;
            // Physics steps once per frame by the whole dt and no FixedUpdate is sent, unlike
            // Unity's fixed-timestep loop.
            Physics.Simulate(dt);
            List<MonoBehaviour> now = Running();
            foreach (MonoBehaviour b in now) Tick(b, null);
            // Update follows the live-list order; only LateUpdate is sorted by
            // DefaultExecutionOrder, while Unity orders every event by it.
            foreach (MonoBehaviour b in now) Tick(b, "Update");
            ClothManager.OnBeforeLateUpdate();
            foreach (MonoBehaviour b in Running().OrderBy(Order)) Tick(b, "LateUpdate");   // OrderBy is stable
            ClothManager.OnAfterLateUpdate();
            Application.Render();
        }

        // Destroys every live object (with their OnDisable/OnDestroy) and starts the clock again.
        public static void Reset() {
            foreach (Object o in Object.live.ToArray())
                if (o is GameObject g && !g.transform.parent) Object.Destroy(g);
            foreach (Object o in Object.live.ToArray()) Object.Destroy(o);
            Object.live.Clear();
            Physics.Clear();
            Application.Clear();
            Time.time = Time.deltaTime = 0f;
            Time.frameCount = 0;
        }
    }
}
