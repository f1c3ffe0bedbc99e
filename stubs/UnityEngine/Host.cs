// Stand-in for the Unity engine: the host loop (registry of live objects, messages, frames, coroutines) and engine statics.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>Stand-in only: what the engine's player loop does, driven by the host program or the tests.</summary>
    public static class Host
    {
        private static readonly List<Object> objects = new List<Object>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Frames run so far.</summary>
        public static int frameCount { get; private set; }

        internal static void Register(Object o) => objects.Add(o);

        internal static T[] Live<T>() => objects.Where(o => !o.destroyed).OfType<T>().ToArray();

        /// <summary>Update on every enabled behaviour active in hierarchy, then one step of each coroutine started before this frame.</summary>
        public static void RunFrame()
        {
            frameCount++;
            objects.RemoveAll(o => o.destroyed);
            foreach (MonoBehaviour b in Live<MonoBehaviour>())
            {
                // Only Update is sent each frame. Unity also calls Start before a behaviour's
                // first Update and LateUpdate after all Updates, which this loop does not.
                if (b && b.enabled && b.awoken && b.gameObject.activeInHierarchy)
                {
                    Send(b, "Update");
                }
            }
            foreach (Coroutine c in coroutines.ToArray())
            {
                if (c.startFrame < frameCount)
                {
                    Step(c);
                }
            }
        }

        /// <summary>Destroys every live object and clears coroutines and engine state, for test isolation.</summary>
        public static void Reset()
        {
            foreach (GameObject g in Live<GameObject>())
            {
                if (g && g.transform.parent == null)
                {
                    Object.Destroy(g);
                }
            }
            foreach (Object o in objects)
            {
                o.destroyed = true;
            }
            objects.Clear();
            coroutines.Clear();
            RenderTexture.active = null;
            SystemInfo.graphicsDeviceType = GraphicsDeviceType.OpenGLCore;
        }

        /// <summary>Calls a message method (Awake, Update, OnDestroy) declared on the behaviour's class or a base; exceptions are logged as Unity does.</summary>
        internal static void Send(MonoBehaviour target, string message)
        {
            Type type = target.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                }
                messages[(type, message)] = method;
            }
            try
            {
                method?.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, System.Collections.IEnumerator routine)
        {
            var c = new Coroutine { owner = owner, routine = routine, startFrame = frameCount };
            coroutines.Add(c);
            Step(c);
            return c;
        }

        private static void Step(Coroutine c)
        {
            if (!coroutines.Contains(c))
            {
                return;
            }
            bool more = false;
            if (c.owner && c.owner.gameObject.activeInHierarchy)
            {
                try
                {
                    // The value the routine yields is ignored, so each yield waits exactly one
                    // frame. Unity honours yielded instructions such as WaitForSeconds or another
                    // coroutine.
                    more = c.routine.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            if (!more)
            {
                coroutines.Remove(c);
            }
        }
    }

    public enum LogType
    {
        Error,
        Assert,
        Warning,
        Log,
        Exception,
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        internal static void Raise(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);
    }

    public static class Debug
    {
        private static void Write(string prefix, object message, string stackTrace, LogType type)
        {
            string text = message?.ToString() ?? "Null";
            Console.WriteLine(prefix + text);
            Application.Raise(text, stackTrace, type);
        }

        /// <summary>
        /// Log, warning and error entries reach logMessageReceived with an empty stack trace here,
        /// where Unity normally passes the calling stack.
        /// </summary>
        public static void Log(object message) => Write("", message, "", LogType.Log);

        public static void LogWarning(object message) => Write("Warning: ", message, "", LogType.Warning);

        public static void LogError(object message) => Write("Error: ", message, "", LogType.Error);

        public static void LogException(Exception exception)
        {
            Write("", exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "", LogType.Exception);
        }
    }

    public static class SystemInfo
    {
        /// <summary>Settable by the host (stand-in only); the default reports a present device.</summary>
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.OpenGLCore;
    }

    public static class Resources
    {
        /// <summary>Every live object of type T, active or not, prefabs included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Host.Live<T>();
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        Direct3D11 = 2,
        Null = 4,
        OpenGLCore = 17,
        Vulkan = 21,
    }

    public enum ShadowCastingMode
    {
        Off,
        On,
        TwoSided,
        ShadowsOnly,
    }
}
