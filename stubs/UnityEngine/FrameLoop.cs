// Stand-in for Unity's engine: the frame loop that Unity runs on its main thread.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    /// <summary>
    /// Each frame runs the work posted to the main thread, calls Start once and Update on every
    /// behaviour of an active object, and steps the coroutines.
    /// </summary>
    public static class FrameLoop
    {
        internal const BindingFlags Methods = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        private static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly MainThreadContext context = new MainThreadContext();

        public static IEnumerable<Component> Components
        {
            get { return objects.SelectMany(gameObject => gameObject.components); }
        }

        /// <summary>
        /// Makes the calling thread the main thread: awaits started on it come back to the frame.
        /// </summary>
        public static void Install()
        {
            SynchronizationContext.SetSynchronizationContext(context);
        }

        /// <summary>
        /// Drops every object and coroutine, as Unity does when it unloads a scene, and calls
        /// OnDestroy on each behaviour.
        /// </summary>
        public static void Clear()
        {
            foreach (var behaviour in Components.OfType<MonoBehaviour>().ToList())
            {
                Call(behaviour, "OnDestroy");
            }
            objects.Clear();
            coroutines.Clear();
        }

        public static void RunFrame()
        {
            while (context.Work.TryDequeue(out var work))
            {
                Run(() => work());
            }
            var behaviours = Behaviours().ToList();
            foreach (var behaviour in behaviours.Where(behaviour => !behaviour.started))
            {
                behaviour.started = true;
                Call(behaviour, "Start");
            }
            foreach (var behaviour in behaviours.Where(behaviour => objects.Contains(behaviour.gameObject) && behaviour.gameObject.activeSelf))
            {
                Call(behaviour, "Update");
            }
            foreach (var coroutine in coroutines.ToList())
            {
                if ((coroutine.Owner != null && !coroutine.Owner.gameObject.activeSelf) || (coroutine.Routine.Current is WaitForSeconds wait && DateTime.Now < wait.until))
                {
                    continue;
                }
                Step(coroutine);
            }
        }

        /// <summary>
        /// Sends a message such as OnApplicationFocus to every behaviour of an active object.
        /// </summary>
        public static void SendMessage(string methodName, object argument)
        {
            foreach (var behaviour in Behaviours().ToList())
            {
                Call(behaviour, methodName, argument);
            }
        }

        internal static void Add(GameObject gameObject)
        {
            objects.Add(gameObject);
        }

        internal static void StartCoroutine(IEnumerator routine, MonoBehaviour owner)
        {
            var coroutine = new Coroutine { Routine = routine, Owner = owner };
            coroutines.Add(coroutine);
            Step(coroutine);
        }

        /// <summary>
        /// A coroutine of no behaviour, kept until the scene is unloaded.
        /// </summary>
        public static void StartCoroutine(IEnumerator routine)
        {
            StartCoroutine(routine, null);
        }

        private static IEnumerable<MonoBehaviour> Behaviours()
        {
            return objects.Where(gameObject => gameObject.activeSelf).SelectMany(gameObject => gameObject.components).OfType<MonoBehaviour>();
        }

        private static void Step(Coroutine coroutine)
        {
            bool alive = false;
            Run(() => alive = coroutine.Routine.MoveNext());
            if (!alive)
            {
                coroutines.Remove(coroutine);
            }
        }

        private static void Call(MonoBehaviour behaviour, string methodName, params object[] arguments)
        {
            var types = arguments.Select(argument => argument.GetType()).ToArray();
            var method = behaviour.GetType().GetMethod(methodName, Methods, null, types, null);
            if (method != null)
            {
                Run(() => method.Invoke(behaviour, arguments));
            }
        }

        private static void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Debug.LogException(e is TargetInvocationException && e.InnerException != null ? e.InnerException : e);
            }
        }

        private class Coroutine
        {
            public IEnumerator Routine;
            public MonoBehaviour Owner;
        }

        private class MainThreadContext : SynchronizationContext
        {
            public readonly ConcurrentQueue<Action> Work = new ConcurrentQueue<Action>();

            public override void Post(SendOrPostCallback callback, object state)
            {
                Work.Enqueue(() => callback(state));
            }

            public override SynchronizationContext CreateCopy()
            {
                return this;
            }
        }
    }
}
