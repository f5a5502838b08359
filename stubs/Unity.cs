// Stand-in for the Unity engine: GameObjects with components, Time, Mathf and a small player loop.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        // Destroys at once (Unity waits for the end of the frame) and calls OnDestroy.
        public static void Destroy(Object obj)
        {
            if (obj is MonoBehaviour behaviour && MonoBehaviour.live.Remove(behaviour))
            {
                behaviour.gameObject.components.Remove(behaviour);
                PlayerLoop.Call(behaviour, "OnDestroy");
            }
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this, name = name };
            components.Add(component);
            if (component is MonoBehaviour behaviour) MonoBehaviour.live.Add(behaviour);
            PlayerLoop.Call(component, "Awake");
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>()
        {
            foreach (Component component in gameObject.components)
                if (component is T found) return found;
            return default(T);
        }

        // This stand-in has no hierarchy: a GameObject is its only child.
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return GetComponent<T>();
        }
    }

    public class MonoBehaviour : Component
    {
        internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
    }

    public static class Time
    {
        // Set by the host's loop each frame, or by a test.
        public static float unscaledTime { get; set; }
    }

    public static class Mathf
    {
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
    }

    // Each frame calls FixedUpdate and then Update on the live MonoBehaviours, by name as Unity does.
    public static class PlayerLoop
    {
        public static void RunFrame()
        {
            foreach (MonoBehaviour behaviour in MonoBehaviour.live.ToArray()) Call(behaviour, "FixedUpdate");
            foreach (MonoBehaviour behaviour in MonoBehaviour.live.ToArray()) Call(behaviour, "Update");
        }

        internal static void Call(Component target, string message)
        {
            MethodInfo method = target.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method != null) method.Invoke(target, null);
        }
    }

    public static class Application
    {
        // On exit the engine destroys every live object.
        public static void Quit()
        {
            foreach (MonoBehaviour behaviour in MonoBehaviour.live.ToArray()) Object.Destroy(behaviour);
        }
    }
}
