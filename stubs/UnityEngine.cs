// Stand-in for the game engine's scene and physics types (namespace UnityEngine): objects,
// components, the transform hierarchy, time, rigidbodies and colliders, the animator and the
// skinned mesh. Not the engine: nothing is drawn, and physics only moves each rigidbody by its
// velocity. Components get Awake when added, and Update or FixedUpdate by name through
// SendMessage, as the engine calls them.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        private string _name = "";

        public virtual string name
        {
            get => _name;
            set => _name = value;
        }

        public int GetInstanceID() => _id;
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.gameObject = this;
            components.Add(transform);
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T();
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                behaviour.Call("Awake");
            }
            return component;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component component in components)
            {
                if (component is T found)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>Calls the method of that name on every behaviour of this object.</summary>
        public void SendMessage(string methodName)
        {
            // Methods are looked up by exact name with no parameters. When no behaviour has one,
            // nothing happens here, whereas Unity's default SendMessage option requires a receiver
            // and logs an error.
            foreach (Component component in components.ToArray())
            {
                (component as MonoBehaviour)?.Call(methodName);
            }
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

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>(bool includeInactive) where T : class
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : null;
        }

        /// <summary>This object first, then its children depth first.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            // includeInactive is ignored because the stub has no active state, so every child is
            // searched. Unity skips inactive objects when it is false.
            var found = new List<T>();
            Collect(transform, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform t, List<T> found) where T : class
        {
            foreach (Component component in t.gameObject.components)
            {
                if (component is T match)
                {
                    found.Add(match);
                }
            }
            for (int i = 0; i < t.childCount; i++)
            {
                Collect(t.GetChild(i), found);
            }
        }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
        internal void Call(string methodName)
        {
            for (Type type = GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    method.Invoke(this, null);
                    return;
                }
            }
        }
    }

    /// <summary>Position and rotation under a parent; scale is always one.</summary>
    public class Transform : Component
    {
        private readonly List<Transform> _children = new List<Transform>();
        private Transform _parent;
        private Quaternion _localRotation = Quaternion.identity;

        public Vector3 localPosition { get; set; }

        public Quaternion localRotation
        {
            get => _localRotation;
            set => _localRotation = value;
        }

        public Transform parent
        {
            get => _parent;
            set => SetParent(value, true);
        }

        public int childCount => _children.Count;

        public Transform GetChild(int index) => _children[index];

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            _parent?._children.Remove(this);
            _parent = newParent;
            _parent?._children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
            }
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.position + _parent.rotation * localPosition;
            set => localPosition = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * (value - _parent.position);
        }

        public Quaternion rotation
        {
            get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Matrix4x4 worldToLocalMatrix => Matrix4x4.TRS(position, rotation, new Vector3(1f, 1f, 1f)).inverse;

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            Quaternion turn = Quaternion.AngleAxis(angle, axis);
            position = point + turn * (position - point);
            rotation = turn * rotation;
        }

        /// <summary>True for the transform itself and anything below it.</summary>
        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t._parent)
            {
                if (t == parent)
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>Frame clock, advanced by whoever runs the frames.</summary>
    public static class Time
    {
        /// <summary>
        /// time, deltaTime and frameCount have setters here so whoever runs the frames can move the
        /// clock. In Unity, fixedDeltaTime is the only one of these that can be set.
        /// </summary>
        public static float time { get; set; }
        public static float deltaTime { get; set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; set; }
    }

    public enum ForceMode
    {
        Acceleration = 5
    }

    public class Rigidbody : Component
    {
        public Rigidbody()
        {
            Physics.Bodies.Add(this);
        }

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        public Vector3 linearVelocity { get; set; }

        /// <summary>Share of the velocity lost per second, standing in for drag and ground friction.</summary>
        public float linearDamping { get; set; }

        /// <summary>An acceleration changes the velocity by force times the physics step, whatever the mass.</summary>
        public void AddForce(Vector3 force, ForceMode mode)
        {
            // The mode is ignored and the velocity changes at once. Unity instead accumulates the
            // force and applies it during the next physics step.
            linearVelocity += force * Time.fixedDeltaTime;
        }
    }

    public class Collider : Component
    {
        public bool isTrigger { get; set; }
    }

    public static class Physics
    {
        internal static readonly List<Rigidbody> Bodies = new List<Rigidbody>();
        private static readonly HashSet<(int, int)> Ignored = new HashSet<(int, int)>();

        private static (int, int) Key(Collider a, Collider b)
        {
            int x = a.GetInstanceID();
            int y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore)
        {
            if (ignore)
            {
                Ignored.Add(Key(collider1, collider2));
            }
            else
            {
                Ignored.Remove(Key(collider1, collider2));
            }
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => Ignored.Contains(Key(collider1, collider2));

        /// <summary>
        /// Damps every rigidbody's velocity and moves the body by it over the step. New positions are
        /// worked out first and set parents first, so a child is not moved twice.
        /// </summary>
        public static void Simulate(float step)
        {
            var next = new Vector3[Bodies.Count];
            for (int i = 0; i < Bodies.Count; i++)
            {
                Bodies[i].linearVelocity *= Mathf.Clamp01(1f - Bodies[i].linearDamping * step);
                next[i] = Bodies[i].position + Bodies[i].linearVelocity * step;
            }
            for (int i = 0; i < Bodies.Count; i++)
            {
                Bodies[i].position = next[i];
            }
        }
    }

    public class AnimatorControllerParameter
    {
        public int nameHash { get; internal set; }
    }

    /// <summary>Holds float parameters; a parameter exists once something has set it.</summary>
    public class Animator : Behaviour
    {
        private readonly Dictionary<int, float> _floats = new Dictionary<int, float>();

        /// <summary>
        /// string.GetHashCode is randomised per process on .NET Core, so these hashes differ
        /// between runs, unlike Unity's, which are fixed for a given name.
        /// </summary>
        public static int StringToHash(string name) => name.GetHashCode();

        /// <summary>
        /// Setting creates the parameter. In Unity, parameters come from the controller and setting
        /// an unknown one only logs a warning; GetFloat likewise returns 0 here without a warning.
        /// </summary>
        public void SetFloat(int id, float value) => _floats[id] = value;

        public float GetFloat(int id) => _floats.TryGetValue(id, out float value) ? value : 0f;

        public AnimatorControllerParameter[] parameters
        {
            get
            {
                var list = new List<AnimatorControllerParameter>();
                foreach (int hash in _floats.Keys)
                {
                    list.Add(new AnimatorControllerParameter { nameHash = hash });
                }
                return list.ToArray();
            }
        }
    }

    public class Mesh : Object
    {
        public Matrix4x4[] bindposes { get; set; }
    }

    public class SkinnedMeshRenderer : Component
    {
        public Transform[] bones { get; set; }
        public Mesh sharedMesh { get; set; }
    }
}
