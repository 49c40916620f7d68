// Stand-in for Unity's engine (UnityEngine.dll), not Unity itself: the scene of objects and
// components, the messages Unity sends them, Time, input events and the main camera. There is
// no frame loop: the host part sends the messages. Positions are world positions.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.Scene.SelectMany(o => o.components).OfType<T>().ToArray();

        /// <summary>Calls OnDestroy, then takes the component, or the object and its children, out of the scene.</summary>
        public static void Destroy(Object target)
        {
            if (target is Component component)
            {
                GameObject.Send(component, "OnDestroy", null);
                component.gameObject.components.Remove(component);
            }
            else if (target is GameObject gameObject)
                foreach (Transform node in gameObject.GetComponentsInChildren<Transform>())
                {
                    node.gameObject.SendMessage("OnDestroy");
                    GameObject.Scene.Remove(node.gameObject);
                }
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Scene = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            Scene.Add(this);
        }

        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public Transform transform { get; }

        /// <summary>Adds the component and calls its Awake, as Unity does.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            components.Add(component);
            Send(component, "Awake", null);
            return component;
        }

        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>() => transform.GetComponentsInChildren<T>();
        public static GameObject[] FindGameObjectsWithTag(string tag) => Scene.Where(o => o.tag == tag).ToArray();

        /// <summary>Calls the named method, private too, on each component of this object that has it.</summary>
        public void SendMessage(string methodName, object value = null)
        {
            foreach (Component component in components.ToArray()) Send(component, methodName, value);
        }

        internal static void Send(Component component, string methodName, object value)
        {
            MethodInfo method = component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            method?.Invoke(component, method.GetParameters().Length == 0 ? null : new[] { value });
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public Component GetComponent(Type type) => gameObject.components.FirstOrDefault(type.IsInstanceOfType);

        /// <summary>The first T on this object or its nearest parent that has one.</summary>
        public T GetComponentInParent<T>()
        {
            for (Transform node = transform; node != null; node = node.parent)
                foreach (Component component in node.gameObject.components)
                    if (component is T found) return found;
            return default;
        }

        /// <summary>Every T on this object and its children, depth first.</summary>
        public T[] GetComponentsInChildren<T>()
        {
            List<T> found = gameObject.components.OfType<T>().ToList();
            foreach (GameObject child in GameObject.Scene.Where(o => o.transform.parent == transform).ToArray())
                found.AddRange(child.GetComponentsInChildren<T>());
            return found.ToArray();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && GameObject.Scene.Contains(gameObject);
    }

    public class MonoBehaviour : Behaviour { }

    public sealed class Transform : Component
    {
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 right => rotation * Vector3.right;
        public Transform parent { get; set; }
    }

    public sealed class Camera : Behaviour
    {
        /// <summary>The first enabled camera on an object tagged MainCamera.</summary>
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.tag == "MainCamera");
    }

    public static class Time
    {
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
    }

    public enum EventType { KeyDown = 4, KeyUp = 5 }

    public sealed class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
        public EventType rawType => type;
        public KeyCode keyCode { get; set; }
    }

    public enum KeyCode
    {
        None = 0,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }
}
