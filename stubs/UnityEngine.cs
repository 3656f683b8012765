/*
 * Stand-in for the UnityEngine runtime, which can't run here. It keeps only what the add-on and the
 * example host call: objects with unique instance IDs, game objects that hold components and child
 * transforms, and the behaviour life cycle. AddComponent calls Awake, FrameLoop.Step (called by
 * the host once a frame) calls Update on every live behaviour and resumes the coroutines whose
 * wait has passed, and Object.Destroy calls OnDestroy.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextInstanceId;
        private readonly int _instanceId = System.Threading.Interlocked.Increment(ref _nextInstanceId);

        public string name { get; set; } = "";

        public int GetInstanceID()
        {
            return _instanceId;
        }

        /// <summary>
        /// Destroying a game object destroys each of its components; a behaviour's OnDestroy runs
        /// and its coroutines stop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            // Destroying a game object here removes only its own components, and at once. Unity
            // also destroys its child objects, and it delays all destruction until the end of the
            // current frame.
            if (obj is GameObject gameObject)
            {
                foreach (Component component in gameObject.Components.ToList())
                {
                    Destroy(component);
                }
            }
            else if (obj is Component component && component.gameObject.Components.Remove(component) && component is MonoBehaviour behaviour)
            {
                FrameLoop.Behaviours.Remove(behaviour);
                FrameLoop.Coroutines.RemoveAll(coroutine => coroutine.Owner == behaviour);
                FrameLoop.Invoke(behaviour, "OnDestroy");
            }
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this, name = name };
            Components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                FrameLoop.Behaviours.Add(behaviour);
                FrameLoop.Invoke(behaviour, "Awake");
            }

            return component;
        }

        public T GetComponent<T>()
        {
            return Components.OfType<T>().FirstOrDefault();
        }

        /// <summary>
        /// includeInactive is ignored because nothing in this stub can be inactive. When it is
        /// false, Unity leaves out components on inactive objects.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return Components.OfType<T>()
                .Concat(transform.Children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive)))
                .ToArray();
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

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }
    }

    public class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> Children = new List<Transform>();

        /// <summary>
        /// Here the position is a plain stored value, unlike in Unity, where a child's world
        /// position moves when its parent moves.
        /// </summary>
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;

        public Transform parent
        {
            get => _parent;
            set
            {
                _parent?.Children.Remove(this);
                _parent = value;
                _parent?.Children.Add(this);
            }
        }
    }

    public class MonoBehaviour : Component
    {
        /// <summary>
        /// Runs the routine up to its first yield at once, as Unity does; FrameLoop.Step resumes it.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine { Owner = this, Routine = routine };
            if (coroutine.Advance())
            {
                FrameLoop.Coroutines.Add(coroutine);
            }

            return coroutine;
        }
    }

    public class ScriptableObject : Object
    {
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;

        public WaitForSeconds(float seconds)
        {
            Seconds = seconds;
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour Owner;
        internal IEnumerator Routine;
        internal float ResumeAt;

        /// <summary>
        /// Returns false once the routine has ended.
        /// </summary>
        internal bool Advance()
        {
            if (!Routine.MoveNext())
            {
                return false;
            }

            // WaitForSeconds counts real time here. Any other yielded value, a Coroutine included,
            // resumes on the next Step. Unity counts scaled game time for WaitForSeconds and waits
            // for a yielded coroutine to finish.
            ResumeAt = Routine.Current is WaitForSeconds wait ? Time.realtimeSinceStartup + wait.Seconds : 0f;
            return true;
        }
    }

    /// <summary>
    /// The host's frame: one call of Step runs one frame of every live behaviour.
    /// </summary>
    public static class FrameLoop
    {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();

        public static void Step()
        {
            // Start is never called in this stub, whereas Unity calls it once before a behaviour's
            // first Update.
            foreach (MonoBehaviour behaviour in Behaviours.ToList())
            {
                if (Behaviours.Contains(behaviour))
                {
                    Invoke(behaviour, "Update");
                }
            }

            foreach (Coroutine coroutine in Coroutines.ToList())
            {
                if (Time.realtimeSinceStartup >= coroutine.ResumeAt && Coroutines.Contains(coroutine) && !coroutine.Advance())
                {
                    Coroutines.Remove(coroutine);
                }
            }
        }

        /// <summary>
        /// Calls a life-cycle method by name, whatever its visibility, as the engine does.
        /// </summary>
        internal static void Invoke(MonoBehaviour behaviour, string methodName)
        {
            for (Type type = behaviour.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    method.Invoke(behaviour, null);
                    return;
                }
            }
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

        public static float Distance(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dy = a.y - b.y, dz = a.z - b.z;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        public override string ToString()
        {
            return FormattableString.Invariant($"({x:0.0}, {y:0.0}, {z:0.0})");
        }
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public static Quaternion identity => new Quaternion { w = 1f };
    }

    public static class Mathf
    {
        public static float Clamp01(float value)
        {
            return value < 0f ? 0f : value > 1f ? 1f : value;
        }

        public static float Max(float a, float b)
        {
            return a > b ? a : b;
        }

        public static int Max(int a, int b)
        {
            return a > b ? a : b;
        }

        public static int CeilToInt(float value)
        {
            return (int)Math.Ceiling(value);
        }

        public static int FloorToInt(float value)
        {
            return (int)Math.Floor(value);
        }
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
    }
}
