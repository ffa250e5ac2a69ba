// Stand-in for the Unity engine (UnityEngine, UnityEngine.Events), which can't be had here: only the
// members that the Bridge, its start and its tests call, behaving as the engine does for them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using UnityEngine.Events;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        internal bool _destroyed;

        public static implicit operator bool(Object obj)
        {
            return (object)obj != null && !obj._destroyed;
        }

        /// <summary>
        /// Clones the prefab's hierarchy and components, copies their serialized fields with references
        /// inside the prefab pointed at the clones, then wakes the clone.
        /// </summary>
        public static GameObject Instantiate(GameObject original)
        {
            var clones = new Dictionary<object, object>();
            var copy = original.CloneTree(clones);
            foreach (var pair in clones.Where(p => p.Key is MonoBehaviour))
            {
                for (var type = pair.Key.GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
                {
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (!field.IsPublic && field.GetCustomAttribute<SerializeField>() == null)
                        {
                            continue;
                        }
                        var value = field.GetValue(pair.Key);
                        if (value is UnityEventBase)
                        {
                            value = Activator.CreateInstance(field.FieldType);
                        }
                        else if (value != null && clones.TryGetValue(value, out var clone))
                        {
                            value = clone;
                        }
                        field.SetValue(pair.Value, value);
                    }
                }
            }
            copy.Sync();
            return copy;
        }

        public static void Destroy(GameObject obj)
        {
            if (!obj)
            {
                return;
            }
            // Destruction happens at once here: OnDisable and OnDestroy run and the object leaves
            // its parent during the call. Unity destroys only after the current frame's updates,
            // and its Destroy also takes components.
            obj.Kill();
            obj.transform.SetParent(null);
        }
    }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
        }

        public Transform transform { get; }
        public GameObject gameObject => this;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && !_destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            _components.Add(component);
            Sync();
            return component;
        }

        public T GetComponent<T>()
        {
            return _components.OfType<T>().FirstOrDefault();
        }

        public T[] GetComponents<T>()
        {
            return _components.OfType<T>().ToArray();
        }

        public void SetActive(bool value)
        {
            _activeSelf = value;
            Sync();
        }

        /// <summary>
        /// Brings every behaviour below this object in line with activeInHierarchy: Awake once, then
        /// OnEnable and OnDisable in pairs.
        /// </summary>
        internal void Sync()
        {
            foreach (var behaviour in GetComponents<MonoBehaviour>())
            {
                behaviour.Sync();
            }
            foreach (Transform child in transform)
            {
                child.gameObject.Sync();
            }
        }

        internal void Kill()
        {
            _destroyed = true;
            foreach (Transform child in transform)
            {
                child.gameObject.Kill();
            }
            foreach (var component in _components)
            {
                component._destroyed = true;
                (component as MonoBehaviour)?.Sync();
            }
        }

        internal GameObject CloneTree(Dictionary<object, object> clones)
        {
            // Every clone keeps its original's name, the root included, unlike Unity, which
            // appends "(Clone)" to the root's name.
            var copy = new GameObject(name) { _activeSelf = _activeSelf };
            clones[this] = copy;
            clones[transform] = copy.transform;
            copy.transform.localScale = transform.localScale;
            foreach (var component in _components)
            {
                var clone = (Component)Activator.CreateInstance(component.GetType());
                clone.gameObject = copy;
                copy._components.Add(clone);
                clones[component] = clone;
            }
            foreach (Transform child in transform)
            {
                var childCopy = child.gameObject.CloneTree(clones);
                childCopy.transform.parent = copy.transform;
                copy.transform._children.Add(childCopy.transform);
            }
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly List<MonoBehaviour> _live = new List<MonoBehaviour>();
        private bool _awoken;
        private bool _enabled;

        /// <summary>
        /// The host's frame: sets Time.deltaTime and runs Update on every enabled behaviour.
        /// </summary>
        public static void RunFrame(float deltaTime)
        {
            // Start is never sent here, unlike Unity, which calls it once before a behaviour's
            // first Update.
            Time.deltaTime = deltaTime;
            foreach (var behaviour in _live.ToArray())
            {
                if (behaviour._enabled)
                {
                    behaviour.Send("Update");
                }
            }
        }

        internal void Sync()
        {
            var on = gameObject.activeInHierarchy && !_destroyed;
            if (on && !_awoken)
            {
                _awoken = true;
                _live.Add(this);
                Send("Awake");
                on = gameObject.activeInHierarchy && !_destroyed;
            }
            if (on != _enabled)
            {
                _enabled = on;
                Send(on ? "OnEnable" : "OnDisable");
            }
            if (_destroyed && _live.Remove(this))
            {
                Send("OnDestroy");
            }
        }

        private void Send(string message)
        {
            for (var type = GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                if (method != null)
                {
                    method.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
                    return;
                }
            }
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> _children = new List<Transform>();

        public Transform parent { get; internal set; }
        public Vector3 localScale = Vector3.one;

        public void SetParent(Transform newParent)
        {
            parent?._children.Remove(this);
            parent = newParent;
            newParent?._children.Add(this);
            gameObject.Sync();
        }

        public IEnumerator GetEnumerator()
        {
            return _children.ToList().GetEnumerator();
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a = 1)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color clear => new Color(0, 0, 0, 0);

        /// <summary>
        /// Colours compare exactly here, unlike Unity, whose Color equality allows a tiny
        /// tolerance.
        /// </summary>
        public static bool operator ==(Color x, Color y) => x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a;
        public static bool operator !=(Color x, Color y) => !(x == y);
        public override bool Equals(object obj) => obj is Color c && c == this;
        public override int GetHashCode() => (r, g, b, a).GetHashCode();
        /// <summary>
        /// Unity prints each channel with three fixed decimals, such as 0.900, where this trims
        /// trailing zeros.
        /// </summary>
        public override string ToString() => $"RGBA({r:0.###}, {g:0.###}, {b:0.###}, {a:0.###})";
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public static Vector3 one => new Vector3 { x = 1, y = 1, z = 1 };
    }

    public static class Mathf
    {
        public static float Floor(float f) => MathF.Floor(f);
    }

    public static class Time
    {
        public static float deltaTime;
    }

    public static class Application
    {
        public static string persistentDataPath;
        public static string version;
        /// <summary>Set by Quit; the host ends its frame loop on it.</summary>
        public static bool quitRequested;

        public static void Quit()
        {
            quitRequested = true;
        }
    }

    public static class JsonUtility
    {
        public static string ToJson(object obj, bool prettyPrint)
        {
            // Newtonsoft writes public properties and skips private SerializeField fields, unlike
            // Unity's JsonUtility, which writes public fields and SerializeField fields but no
            // properties.
            return JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None);
        }

        public static T FromJson<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ContextMenu : Attribute
    {
        public ContextMenu(string itemName)
        {
        }
    }
}

namespace UnityEngine.Events
{
    public abstract class UnityEventBase
    {
    }

    public class UnityEvent : UnityEventBase
    {
        private readonly List<Action> _listeners = new List<Action>();

        public void AddListener(Action call) => _listeners.Add(call);
        public void RemoveListener(Action call) => _listeners.Remove(call);

        public void Invoke()
        {
            foreach (var call in _listeners.ToArray())
            {
                call();
            }
        }
    }

    public class UnityEvent<T> : UnityEventBase
    {
        private readonly List<Action<T>> _listeners = new List<Action<T>>();

        public void AddListener(Action<T> call) => _listeners.Add(call);
        public void RemoveListener(Action<T> call) => _listeners.Remove(call);

        public void Invoke(T arg)
        {
            foreach (var call in _listeners.ToArray())
            {
                call(arg);
            }
        }
    }
}
