/*
 * Stand-in for the Unity engine's object model (UnityEngine.CoreModule): objects that compare as
 * null once destroyed, game objects with components and a transform hierarchy, and the messages
 * the engine sends to behaviours (Awake, OnEnable, OnDisable, OnDestroy). A game object's
 * transform throws MissingReferenceException once the object is destroyed, as in the engine.
 * Destroy takes effect at once instead of at the end of the frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool destroyed;
        private string objectName;

        public virtual string name
        {
            get => objectName;
            set => objectName = value;
        }

        public HideFlags hideFlags { get; set; }

        public static implicit operator bool(Object value) => !IsNull(value);
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        private static bool IsNull(Object value) => ReferenceEquals(value, null) || value.destroyed;

        public static void Destroy(Object value)
        {
            if (value)
            {
                value.OnDestroyed();
                value.destroyed = true;
            }
        }

        // There is one scene here and nothing unloads it.
        public static void DontDestroyOnLoad(Object target)
        {
        }

        private protected virtual void OnDestroyed()
        {
        }
    }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException(string message) : base(message)
        {
        }
    }

    public sealed class GameObject : Object
    {
        /// <summary>Every live game object, in creation order.</summary>
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private readonly Transform ownTransform;

        public GameObject(string name)
        {
            this.name = name;
            ownTransform = Attach<Transform>(new Transform());
            All.Add(this);
        }

        public Transform transform => this ? ownTransform : throw new MissingReferenceException("'" + name + "' is destroyed.");
        /// <summary>
        /// Any integer is kept here; Unity accepts only layers 0 to 31 and reports an error
        /// otherwise.
        /// </summary>
        public int layer { get; set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (!ownTransform.parent || ownTransform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelf == value)
            {
                return;
            }
            bool parentActive = !ownTransform.parent || ownTransform.parent.gameObject.activeInHierarchy;
            if (!value && parentActive)
            {
                Activate(false);
            }
            activeSelf = value;
            if (value && parentActive)
            {
                Activate(true);
            }
        }

        private void Activate(bool active)
        {
            foreach (Behaviour behaviour in Components<Behaviour>())
            {
                behaviour.Activate(active);
            }
            for (int i = 0; i < ownTransform.childCount; i++)
            {
                GameObject child = ownTransform.GetChild(i).gameObject;
                if (child.activeSelf)
                {
                    child.Activate(active);
                }
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component component = Attach((Component)Activator.CreateInstance(type, true));
            if (component is Behaviour behaviour && activeInHierarchy)
            {
                behaviour.Activate(true);
            }
            return component;
        }

        private T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type) => components.Find(type.IsInstanceOfType);

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            Collect(includeInactive, result);
        }

        private void Collect<T>(bool includeInactive, List<T> result)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return;
            }
            result.AddRange(Components<T>());
            for (int i = 0; i < ownTransform.childCount; i++)
            {
                ownTransform.GetChild(i).gameObject.Collect(includeInactive, result);
            }
        }

        internal List<T> Components<T>() => components.OfType<T>().ToList();

        private protected override void OnDestroyed()
        {
            for (int i = ownTransform.childCount - 1; i >= 0; i--)
            {
                Destroy(ownTransform.GetChild(i).gameObject);
            }
            foreach (Component component in components.ToArray())
            {
                Destroy(component);
            }
            ownTransform.SetParent(null, false);
            All.Remove(this);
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

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);

        private protected override void OnDestroyed() => gameObject.components.Remove(this);
    }

    public class Behaviour : Component
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        private bool isEnabled = true;
        private bool awake;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled != value && awake && gameObject.activeInHierarchy)
                {
                    Send(value ? "OnEnable" : "OnDisable");
                }
                isEnabled = value;
            }
        }

        public bool isActiveAndEnabled => isEnabled && gameObject.activeInHierarchy;

        /// <summary>Awake on the first activation, then OnEnable or OnDisable while enabled.</summary>
        internal void Activate(bool active)
        {
            if (active && !awake)
            {
                awake = true;
                Send("Awake");
            }
            if (awake && isEnabled)
            {
                Send(active ? "OnEnable" : "OnDisable");
            }
        }

        private protected override void OnDestroyed()
        {
            if (gameObject.activeInHierarchy)
            {
                Activate(false);
            }
            Send("OnDestroy");
            base.OnDestroyed();
        }

        /// <summary>Calls the behaviour's parameterless method of that name, if it has one.</summary>
        internal void Send(string message)
        {
            if (!awake)
            {
                return;
            }
            (Type, string) key = (GetType(), message);
            if (!Messages.TryGetValue(key, out MethodInfo method))
            {
                Messages[key] = method = GetType().GetMethod(message,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            }
            // DoNotWrapExceptions lets an exception from the message leave Send, so in EngineLoop
            // it leaves RunFrame and the behaviours after it get no call; Unity logs such an
            // exception and goes on with the next behaviour.
            method?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
        }
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class ScriptableObject : Object
    {
    }

    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order)
        {
            this.order = order;
        }

        public int order { get; }
    }
}
