// Stand-in for the engine's player loop: one fixed step of 0.02 s runs Start, FixedUpdate, the
// physics step, Update and LateUpdate on every active script, then the destroys that are due.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static class Simulation
    {
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        private static readonly List<(Object obj, float at)> pendingDestroys = new List<(Object, float)>();

        /// <summary>Calls a script message by name, as the engine does, private or public.</summary>
        public static void Send(MonoBehaviour target, string message, params object[] args)
        {
            MethodInfo m = Find(target.GetType(), message, args.Length);
            if (m == null) return;
            m.Invoke(target, m.GetParameters().Length == 0 ? null : args);
        }

        private static MethodInfo Find(Type type, string message, int argCount)
        {
            if (messages.TryGetValue((type, message), out MethodInfo cached)) return cached;
            MethodInfo found = null;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
            {
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(mi => mi.Name == message && mi.GetParameters().Length <= argCount);
            }
            messages[(type, message)] = found;
            return found;
        }

        /// <summary>A script gets Start before any other message of the loop.</summary>
        internal static void EnsureStarted(MonoBehaviour b)
        {
            if (b && b.awoken && !b.started) { b.started = true; Send(b, "Start"); }
        }

        internal static void ScheduleDestroy(Object obj, float at) => pendingDestroys.Add((obj, at));

        private static IEnumerable<MonoBehaviour> LiveScripts() =>
            GameObject.all.ToArray().Where(g => g && g.activeInHierarchy)
                .SelectMany(g => g.components.ToArray()).OfType<MonoBehaviour>()
                .Where(b => b && b.enabled && b.awoken).ToArray();

        /// <summary>One frame: the clock moves one fixed step.</summary>
        public static void Step()
        {
            Time.time += Time.fixedDeltaTime;
            Time.deltaTime = Time.fixedDeltaTime;
            Time.frameCount++;
            foreach (MonoBehaviour b in LiveScripts()) EnsureStarted(b);
            Run("FixedUpdate");
            Physics.Simulate(Time.fixedDeltaTime);
            Run("Update");
            Run("LateUpdate");
            foreach (var pending in pendingDestroys.Where(p => p.at <= Time.time + 1e-4f).ToArray())
            {
                pendingDestroys.Remove(pending);
                Object.DestroyImmediate(pending.obj);
            }
        }

        private static void Run(string message)
        {
            foreach (MonoBehaviour b in LiveScripts())
            {
                if (!b || !b.enabled || !b.gameObject.activeInHierarchy) continue;
                EnsureStarted(b);
                if (!b) continue;
                Send(b, message);
            }
        }

        /// <summary>Runs the loop for the given time, rounded to whole steps.</summary>
        public static void Run(float seconds)
        {
            int steps = Mathf.RoundToInt(seconds / Time.fixedDeltaTime);
            for (int i = 0; i < steps; i++) Step();
        }

        /// <summary>Ends the scene: every object not kept with DontDestroyOnLoad goes.</summary>
        public static void ClearScene()
        {
            foreach (GameObject go in GameObject.all.ToArray())
                if (go && go.transform.parent == null && !go.persistent) Object.DestroyImmediate(go);
            pendingDestroys.RemoveAll(p => !p.obj);
            Physics.ForgetContacts();
        }
    }
}
