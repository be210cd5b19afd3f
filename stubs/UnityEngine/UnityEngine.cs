// Stand-in of the Unity engine: only what the plug-ins call. The host (a test or the example)
// creates the objects, sends their messages and advances the time.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static readonly List<Object> Live = new();

        public Object() => Live.Add(this);

        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode) => Live.Where(type.IsInstanceOfType).ToArray();

        /// <summary>Drops a live object and sends it OnDestroy.</summary>
        public static void Destroy(Object obj)
        {
            if (Live.Remove(obj))
                (obj as MonoBehaviour)?.SendMessage("OnDestroy");
        }
    }

    public enum FindObjectsSortMode
    {
        None,
    }

    public class MonoBehaviour : Object
    {
        /// <summary>Calls the named method, public or not, as the engine calls Awake, Update and OnDestroy.</summary>
        public void SendMessage(string methodName) =>
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
    }

    public static class Time
    {
        public static float unscaledTime { get; set; }
    }
}
