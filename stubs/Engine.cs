// Stand-in for the Unity player loop: Awake when the scene loads, Start before a behaviour's first
// Update, then each frame Update, the coroutines and LateUpdate of every active behaviour. The
// methods are found by name, public or private, as Unity does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        class Routine
        {
            public IEnumerator body;
            public int readyFrame;
            public float readyTime;
        }

        static readonly HashSet<MonoBehaviour> awoken = new HashSet<MonoBehaviour>();
        static readonly HashSet<MonoBehaviour> started = new HashSet<MonoBehaviour>();
        static readonly List<Routine> routines = new List<Routine>();
        static int frame;

        /// <summary>Drops the scene and its state, so a new scene can be built.</summary>
        public static void Unload()
        {
            GameObject.All.Clear();
            awoken.Clear();
            started.Clear();
            routines.Clear();
            frame = 0;
            Time.time = Time.deltaTime = 0f;
        }

        /// <summary>Calls Awake on every active behaviour, as when the scene loads.</summary>
        public static void Load()
        {
            foreach (MonoBehaviour behaviour in ActiveBehaviours()) { Awake(behaviour); }
        }

        /// <summary>Runs one frame of deltaTime seconds.</summary>
        public static void Step(float deltaTime)
        {
            frame++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;

            List<MonoBehaviour> behaviours = ActiveBehaviours();
            foreach (MonoBehaviour behaviour in behaviours)
            {
                Awake(behaviour);
                if (started.Add(behaviour)) { Call(behaviour, "Start"); }
            }
            foreach (MonoBehaviour behaviour in behaviours) { Call(behaviour, "Update"); }

            foreach (Routine routine in routines.ToList())
            {
                if (frame >= routine.readyFrame && Time.time >= routine.readyTime)
                {
                    routines.Remove(routine);
                    Resume(routine);
                }
            }

            foreach (MonoBehaviour behaviour in ActiveBehaviours()) { Call(behaviour, "LateUpdate"); }
        }

        /// <summary>Runs the routine to its first yield, then resumes it on later frames.</summary>
        public static void StartCoroutine(IEnumerator body)
        {
            Resume(new Routine { body = body });
        }

        static void Resume(Routine routine)
        {
            if (!routine.body.MoveNext()) { return; }
            routine.readyFrame = frame + 1;
            routine.readyTime = routine.body.Current is WaitForSeconds wait ? Time.time + wait.seconds : 0f;
            routines.Add(routine);
        }

        static List<MonoBehaviour> ActiveBehaviours() =>
            GameObject.All.Where(go => go.activeInHierarchy).SelectMany(go => go.components).OfType<MonoBehaviour>().ToList();

        static void Awake(MonoBehaviour behaviour)
        {
            if (awoken.Add(behaviour)) { Call(behaviour, "Awake"); }
        }

        /// <summary>An exception in a script is logged and the frame goes on, as in Unity.</summary>
        static void Call(MonoBehaviour behaviour, string method)
        {
            MethodInfo info = behaviour.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (info == null) { return; }
            try
            {
                info.Invoke(behaviour, null);
            }
            catch (TargetInvocationException ex)
            {
                Debug.LogError(behaviour.GetType().Name + "." + method + ": " + ex.InnerException);
            }
        }
    }
}
