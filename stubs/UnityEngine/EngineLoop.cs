// Stand-in for Unity's player loop: one Step is one frame. It advances Time and runs Start, FixedUpdate, Update,
// coroutines, Invoke timers and LateUpdate of every live, enabled behaviour, then clears the frame's key presses.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class EngineLoop
    {
        internal sealed class Timer
        {
            public string Method;
            public float Due;
            public float Repeat;
            public Action Action;
        }

        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly List<Timer> s_later = new List<Timer>();

        internal static void Register(MonoBehaviour behaviour) => s_behaviours.Add(behaviour);
        internal static void Later(float seconds, Action action) => s_later.Add(new Timer { Due = Time.time + seconds, Action = action });

        public static void Step(float deltaTime = 1f / 60f)
        {
            Time.Advance(deltaTime);
            s_behaviours.RemoveAll(b => b.m_destroyed);
            MonoBehaviour[] live = s_behaviours.ToArray();
            foreach (MonoBehaviour b in live)
                if (b.isActiveAndEnabled && !b.m_started) { b.m_started = true; b.Call("Start"); }
            Time.inFixedTimeStep = true;
            // FixedUpdate runs exactly once per Step here, and fixedDeltaTime is never read. Unity
            // instead runs FixedUpdate zero or more times per frame to keep pace with
            // fixedDeltaTime.
            foreach (MonoBehaviour b in live) if (b.isActiveAndEnabled && b.m_started) b.Call("FixedUpdate");
            Time.inFixedTimeStep = false;
            foreach (MonoBehaviour b in live) if (b.isActiveAndEnabled && b.m_started) b.Call("Update");
            foreach (MonoBehaviour b in live)
            {
                if (!b.isActiveAndEnabled) continue;
                foreach (Coroutine c in b.m_coroutines.ToArray()) c.Step();
                foreach (Timer t in b.m_invokes.ToArray())
                {
                    if (Time.time < t.Due) continue;
                    if (t.Repeat > 0f) t.Due += t.Repeat; else b.m_invokes.Remove(t);
                    b.Call(t.Method);
                }
            }
            foreach (Timer t in s_later.ToArray())
                if (Time.time >= t.Due) { s_later.Remove(t); t.Action(); }
            foreach (MonoBehaviour b in live) if (b.isActiveAndEnabled && b.m_started) b.Call("LateUpdate");
            Input.EndFrame();
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; } = 1f / 60f;
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; } = 1f / 60f;
        public static float realtimeSinceStartup { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        public static bool inFixedTimeStep { get; internal set; }

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            // realtimeSinceStartup advances by the step's dt here, unlike Unity, where it follows
            // wall-clock time.
            realtimeSinceStartup += dt;
            deltaTime = dt * timeScale;
            time += deltaTime;
        }
    }
}
