// Stand-in for the Unity engine's player loop pieces (UnityEngine): Time and Input. Plain: only what src/
// calls. EngineLoop below is NOT Unity API: it is the stand-in's own driver, because there is no engine loop.
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1;

        internal static void Advance()
        {
            float now = realtimeSinceStartup;
            unscaledDeltaTime = now - unscaledTime;
            unscaledTime = now;
            deltaTime = unscaledDeltaTime * timeScale;
            time += deltaTime;
            frameCount++;
        }
    }

    public enum KeyCode { Escape = 27, F8 = 289, Mouse0 = 323, Mouse1, Mouse2 }

    public static class Input
    {
        static HashSet<KeyCode> held = new(), down = new(), up = new(), next = new();

        /// <summary>Stand-in's own (not Unity API): the key (or KeyCode.Mouse0 + button) goes down in the next frame and up in the one after.</summary>
        public static void Press(KeyCode key) => next.Add(key);
        /// <summary>Settable here (read-only in Unity) so tests can place the pointer.</summary>
        public static Vector3 mousePosition { get; set; }

        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetMouseButton(int button) => held.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => down.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => up.Contains(KeyCode.Mouse0 + button);

        internal static void Advance()
        {
            up = held;
            held = down = next;
            next = new();
        }
    }

    /// <summary>
    /// The stand-in's own driver, NOT Unity API. RunFrame advances Time and Input, then on every live,
    /// active, enabled MonoBehaviour calls Start (first time), Update, steps coroutines, LateUpdate, then
    /// clears GUI.Drawn and calls OnGUI. Quit calls OnApplicationQuit.
    /// </summary>
    public static class EngineLoop
    {
        static readonly List<(Object target, float at)> doomed = new();
        internal static void DestroyLater(Object target, float at) => doomed.Add((target, at));

        static IEnumerable<MonoBehaviour> Running(bool started = true) =>
            Object.live.OfType<MonoBehaviour>().ToList().Where(b => b && b.isActiveAndEnabled && (b.started || !started));

        public static void RunFrame()
        {
            Time.Advance();
            Input.Advance();
            foreach (var b in Running(false)) if (!b.started) { b.started = true; b.Message("Start"); }
            foreach (var b in Running()) b.Message("Update");
            foreach (var b in Object.live.OfType<MonoBehaviour>().ToList()) b.StepCoroutines();
            foreach (var b in Running()) b.Message("LateUpdate");
            GUI.Drawn.Clear();
            foreach (var b in Running()) b.Message("OnGUI");
            foreach (var d in doomed.ToList()) if (d.at <= Time.time) { doomed.Remove(d); Object.Destroy(d.target); }
        }

        public static void Quit()
        {
            foreach (var b in Running(false)) b.Message("OnApplicationQuit");
        }
    }
}
