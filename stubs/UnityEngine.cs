/*
 * Stand-in for the Unity engine, which can't run here: plain objects, a transform tree and
 * MonoBehaviours with Awake, Start and coroutines. Engine.RunFrame runs one frame as the engine does.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        // Takes effect at the end of the frame, as in the engine.
        public static void Destroy(Object obj)
        {
            Engine.Destroyed.Add(obj);
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this;
            Components.Add(transform);
            foreach (Type type in components.Where(t => !typeof(Transform).IsAssignableFrom(t)))
                AddComponent(type);
        }

        public Transform transform { get; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            _active = value;
        }

        // Runs the component's Awake at once; its Start waits for the next frame.
        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            Components.Add(component);
            Engine.Call(component, "Awake");
            if (component is MonoBehaviour behaviour) Engine.Starting.Add(behaviour);
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component GetComponent(Type type) => Components.FirstOrDefault(type.IsInstanceOfType);

        public T GetComponent<T>() where T : Component => (T)GetComponent(typeof(T));

        public bool TryGetComponent<T>(out T component) where T : Component
        {
            component = GetComponent<T>();
            return component != null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public Component GetComponent(Type type) => gameObject.GetComponent(type);

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

        public bool TryGetComponent<T>(out T component) where T : Component => gameObject.TryGetComponent(out component);
    }

    public class MonoBehaviour : Component
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(this, routine);
            // The first step runs at once, up to its first yield.
            if (routine.MoveNext()) Engine.Coroutines.Add(coroutine);
            return coroutine;
        }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour Owner;
        internal readonly IEnumerator Routine;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            Routine = routine;
        }
    }

    public class Transform : Component
    {
        private readonly List<Transform> _children = new List<Transform>();

        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public int childCount => _children.Count;

        public void SetParent(Transform newParent)
        {
            parent?._children.Remove(this);
            parent = newParent;
            newParent?._children.Add(this);
        }

        public Transform GetChild(int index) => _children[index];

        // A direct child only, as in the engine when the name has no '/'.
        public Transform Find(string childName) => _children.FirstOrDefault(c => c.name == childName);
    }

    public class RectTransform : Transform
    {
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
    }

    public static class Engine
    {
        internal static readonly List<MonoBehaviour> Starting = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        internal static readonly List<Object> Destroyed = new List<Object>();

        // One frame: Start of each component added since the last frame, one step of each
        // coroutine that was running before them, then this frame's Destroy calls.
        public static void RunFrame()
        {
            List<Coroutine> running = Coroutines.ToList();
            List<MonoBehaviour> starting = Starting.ToList();
            Starting.Clear();
            foreach (MonoBehaviour behaviour in starting)
                Call(behaviour, "Start");
            foreach (Coroutine coroutine in running)
            {
                // What the coroutine yields is ignored, so every yield waits one frame; Unity
                // honours yielded instructions such as WaitForSeconds.
                if (!coroutine.Routine.MoveNext()) Coroutines.Remove(coroutine);
            }
            // Only GameObjects are destroyed here: each leaves its parent and its coroutines stop.
            foreach (GameObject gameObject in Destroyed)
            {
                // A destroyed GameObject only leaves its parent and loses its coroutines. The
                // reference still differs from null and keeps its components, whereas in Unity it
                // then compares equal to null.
                gameObject.transform.SetParent(null);
                Coroutines.RemoveAll(c => c.Owner.gameObject == gameObject);
            }
            Destroyed.Clear();
        }

        internal static void Call(Component component, string method)
        {
            component.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(component, null);
        }
    }
}
