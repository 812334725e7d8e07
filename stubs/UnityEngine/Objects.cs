// Stands in for the game engine's API (UnityEngine), which these machines lack: objects, game
// objects, components, transforms, logging and the engine's settings. Only the members that the
// library, the example and the tests call.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum HideFlags { HideAndDontSave = 61 }

    public enum ColorSpace { Gamma = 0, Linear = 1 }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    public class Object
    {
        bool destroyed;

        public virtual string name { get; set; } = string.Empty;
        public HideFlags hideFlags { get; set; }

        // Copies the object for Instantiate; types that hold lists copy them here.
        protected virtual Object Clone() => (Object)MemberwiseClone();

        /// <summary>
        /// A cloned component here keeps the original's gameObject, so the new name lands on that
        /// shared object. Unity instead copies the whole game object with its components.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            T copy = (T)original.Clone();
            copy.name = original.name + "(Clone)";
            return copy;
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);

        /// <summary>
        /// allowDestroyingAssets is ignored and any object is marked destroyed, unlike Unity, which
        /// refuses to destroy an asset unless it is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (obj != null) obj.OnDestroy();
        }

        internal virtual void OnDestroy() => destroyed = true;

        // As in the engine, a destroyed object compares equal to null.
        static object Alive(Object o) => ((object)o == null || o.destroyed) ? null : o;
        public static bool operator ==(Object a, Object b) => Alive(a) == Alive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && Alive(this) == null;
        public override int GetHashCode() => base.GetHashCode();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (Component c in components)
                if (c is T t) return t;
            return null;
        }

        internal override void OnDestroy()
        {
            base.OnDestroy();
            foreach (Component c in components.ToArray()) c.OnDestroy();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

        internal override void OnDestroy()
        {
            base.OnDestroy();
            gameObject.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(localScale, point);
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public void LookAt(Vector3 worldPosition) => rotation = Quaternion.LookRotation(worldPosition - position, Vector3.up);
    }

    /// <summary>
    /// Both write plain text to standard output, unlike Unity, which logs them to its console with
    /// a warning or error level.
    /// </summary>
    public static class Debug
    {
        public static void LogWarning(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.WriteLine(message);
    }

    public static class Application
    {
        // The library runs in the editor, not in play mode.
        public static bool isPlaying => false;
    }

    public static class QualitySettings
    {
        public static ColorSpace activeColorSpace { get; set; } = ColorSpace.Gamma;
    }

    public static class SystemInfo
    {
        public static bool supportsRenderTextures => true;
    }
}
