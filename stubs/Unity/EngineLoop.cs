// Stand-in for Unity's frame loop and clocks (Time, WaitForSecondsRealtime): not Unity. Unity runs
// its loop itself; here the host advances it with EngineLoop.Run. Each frame moves game time on,
// calls Update on the live behaviours that have one, then runs due InvokeRepeating calls and
// resumes coroutines (yield null waits a frame, WaitForSecondsRealtime waits real seconds).
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        public static double timeAsDouble { get; private set; }
        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;

        internal static void Advance(float deltaTime) => timeAsDouble += deltaTime;
    }

    public sealed class WaitForSecondsRealtime
    {
        public WaitForSecondsRealtime(float time) => waitTime = time;

        public float waitTime { get; }
    }

    public static class EngineLoop
    {
        private sealed class Repeating
        {
            public MonoBehaviour Target;
            public MethodInfo Method;
            public double Next;
            public float Rate;
            public bool Cancelled;
        }

        private static readonly List<(MonoBehaviour Behaviour, MethodInfo Update)> Updating = new();
        private static readonly List<Repeating> Invokes = new();
        private static readonly List<Coroutine> Routines = new();

        /// <summary>Runs frames of frameTime game seconds until the given game time has passed; with
        /// realtime each frame also waits that long in real time.</summary>
        public static void Run(float seconds, float frameTime = 0.25f, bool realtime = false)
        {
            for (float passed = 0f; passed < seconds; passed += frameTime)
            {
                if (realtime) Thread.Sleep((int)(frameTime * 1000f));
                Step(frameTime);
            }
        }

        private static void Step(float deltaTime)
        {
            Time.Advance(deltaTime);

            Updating.RemoveAll(u => u.Behaviour.destroyed);
            // Every registered behaviour that is not destroyed gets Update, since this stub has no
            // enabled or active state; Unity skips disabled behaviours and inactive objects.
            foreach (var (behaviour, update) in Updating.ToList()) Object.Call(behaviour, update);

            Invokes.RemoveAll(i => i.Cancelled || i.Target.destroyed);
            foreach (Repeating invoke in Invokes.ToList())
            {
                while (!invoke.Cancelled && !invoke.Target.destroyed && invoke.Next <= Time.timeAsDouble)
                {
                    invoke.Next += invoke.Rate;
                    Object.Call(invoke.Target, invoke.Method);
                }
            }

            Routines.RemoveAll(r => r.Done || r.Owner.destroyed);
            foreach (Coroutine routine in Routines.ToList())
                if (routine.ResumeAt <= Time.realtimeSinceStartup) Advance(routine);
        }

        internal static void Register(MonoBehaviour behaviour)
        {
            MethodInfo update = Object.FindMethod(behaviour.GetType(), "Update");
            if (update != null) Updating.Add((behaviour, update));
        }

        internal static void Schedule(MonoBehaviour target, string methodName, float time, float repeatRate)
        {
            MethodInfo method = Object.FindMethod(target.GetType(), methodName);
            if (method == null)
            {
                Debug.LogError($"Trying to Invoke method: {target.GetType().Name}.{methodName} couldn't be called.");
                return;
            }
            Invokes.Add(new Repeating { Target = target, Method = method, Next = Time.timeAsDouble + time, Rate = repeatRate });
        }

        internal static void Cancel(MonoBehaviour target, string methodName)
        {
            foreach (Repeating invoke in Invokes)
                if (invoke.Target == target && invoke.Method.Name == methodName) invoke.Cancelled = true;
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator body)
        {
            Coroutine routine = new(owner, body);
            Routines.Add(routine);
            Advance(routine);
            return routine;
        }

        private static void Advance(Coroutine routine)
        {
            if (!routine.Body.MoveNext())
            {
                routine.Done = true;
                return;
            }
            // Any yielded value other than WaitForSecondsRealtime resumes on the next frame here,
            // while Unity also waits on WaitForSeconds and on nested coroutines.
            routine.ResumeAt = routine.Body.Current is WaitForSecondsRealtime wait
                ? Time.realtimeSinceStartup + wait.waitTime
                : 0d;
        }
    }

    public static class Debug
    {
        public static void Log(object message) => System.Console.WriteLine(message);
        public static void LogError(object message) => System.Console.Error.WriteLine(message);
    }
}
