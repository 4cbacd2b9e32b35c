// Stand-in for Unity's scene and player loop: the object registry, the script lifecycle
// (Awake/OnEnable/Start/Update/FixedUpdate/LateUpdate/OnDisable/OnDestroy), coroutines and destruction
// (engine stand-in; see README). The host drives it through EngineHost.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static class Engine
    {
        /// <summary>Removes by reference (Object.Equals treats any two destroyed objects as equal).</summary>
        internal static void RemoveRef<T>(List<T> list, T item) where T : class
        {
            int index = list.FindIndex(x => ReferenceEquals(x, item));
            if (index >= 0)
            {
                list.RemoveAt(index);
            }
        }

        /// <summary>Every GameObject not yet destroyed, scene objects and prefab assets, in creation order.</summary>
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        /// <summary>Scripts that have run Awake and are not destroyed, in Awake order.</summary>
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<Rigidbody> Bodies = new List<Rigidbody>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        internal static readonly List<Object> PendingDestroy = new List<Object>();

        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>
        /// The message method a script answers to: the most derived declaration along the class
        /// chain, any visibility, no parameters.
        /// </summary>
        internal static MethodInfo FindMessage(Type type, string message)
        {
            if (s_messages.TryGetValue((type, message), out MethodInfo cached))
            {
                return cached;
            }

            MethodInfo found = null;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found = t.GetMethod(message, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (found != null)
                {
                    break;
                }
            }

            s_messages[(type, message)] = found;
            return found;
        }

        /// <summary>Calls a message; an exception is logged, as Unity does, and never escapes.</summary>
        internal static void Send(MonoBehaviour behaviour, string message)
        {
            MethodInfo method = FindMessage(behaviour.GetType(), message);
            if (method == null)
            {
                return;
            }

            try
            {
                method.Invoke(behaviour, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        internal static void OnComponentAdded(Component component)
        {
            if (component is Rigidbody body)
            {
                Bodies.Add(body);
            }
        }

        /// <summary>Brings the scripts of go and its descendants in line with their activation.</summary>
        internal static void Refresh(GameObject go)
        {
            if (go is null)
            {
                return;
            }

            foreach (GameObject g in go.Subtree())
            {
                foreach (Component component in g.m_components.ToArray())
                {
                    if (component is MonoBehaviour behaviour)
                    {
                        RefreshBehaviour(behaviour);
                    }
                }
            }
        }

        /// <summary>
        /// Awake once the object is live; OnEnable/OnDisable when enabled-and-live changes.
        /// Coroutines stop when the object stops being live.
        /// </summary>
        internal static void RefreshBehaviour(MonoBehaviour behaviour)
        {
            GameObject go = behaviour.m_gameObject;
            if (behaviour.m_destroyed || go is null)
            {
                return;
            }

            if (go.Live && !behaviour.m_awoken)
            {
                behaviour.m_awoken = true;
                Behaviours.Add(behaviour);
                Send(behaviour, "Awake");
            }

            bool live = go.Live && behaviour.m_enabled && behaviour.m_awoken && !behaviour.m_destroyed;
            if (live && !behaviour.m_live)
            {
                behaviour.m_live = true;
                Send(behaviour, "OnEnable");
            }
            else if (!live && behaviour.m_live)
            {
                behaviour.m_live = false;
                Send(behaviour, "OnDisable");
            }

            if (!go.Live && behaviour.m_coroutines.Count > 0)
            {
                behaviour.StopAllCoroutines();
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (Object.IsNull(obj))
            {
                return;
            }

            switch (obj)
            {
                case GameObject go:
                    DestroyGameObject(go);
                    break;
                case Component component:
                    DestroyComponent(component);
                    break;
                default:
                    obj.m_destroyed = true;
                    break;
            }
        }

        /// <summary>OnDisable and OnDestroy for the whole hierarchy first, then everything is marked destroyed.</summary>
        private static void DestroyGameObject(GameObject go)
        {
            List<GameObject> subtree = go.Subtree();
            foreach (GameObject g in subtree)
            {
                g.m_dying = true;
            }

            foreach (GameObject g in subtree)
            {
                foreach (MonoBehaviour behaviour in g.m_components.OfType<MonoBehaviour>().ToArray())
                {
                    if (behaviour.m_live)
                    {
                        behaviour.m_live = false;
                        Send(behaviour, "OnDisable");
                    }
                }
            }

            foreach (GameObject g in subtree)
            {
                foreach (MonoBehaviour behaviour in g.m_components.OfType<MonoBehaviour>().ToArray())
                {
                    if (behaviour.m_awoken && !behaviour.m_destroyed)
                    {
                        Send(behaviour, "OnDestroy");
                    }
                }
            }

            foreach (GameObject g in subtree.Union(go.Subtree()).ToList())
            {
                foreach (Component component in g.m_components.ToArray())
                {
                    if (!(component is null))
                    {
                        MarkDestroyed(component);
                    }
                }

                g.m_destroyed = true;
                RemoveRef(Objects, g);
            }

            if (go.m_transform.m_parent != null)
            {
                RemoveRef(go.m_transform.m_parent.m_children, go.m_transform);
            }

            go.m_transform.m_parent = null;
        }

        private static void DestroyComponent(Component component)
        {
            GameObject go = component.m_gameObject;
            if (component is Transform)
            {
                Debug.LogError($"Can't destroy Transform component of '{go?.name}'. If you want to destroy the game object, please call 'Destroy' on the game object instead.");
                return;
            }

            if (go != null)
            {
                // A component another one on the object requires stays, as in Unity.
                Type type = component.GetType();
                foreach (Component other in go.m_components)
                {
                    if (other is null || other == component || other.m_destroyed)
                    {
                        continue;
                    }

                    foreach (RequireComponent requirement in other.GetType().GetCustomAttributes(typeof(RequireComponent), true))
                    {
                        // Only the first required type is checked, unlike Unity, whose
                        // RequireComponent also enforces its second and third types.
                        Type required = requirement.m_Type0;
                        bool needed = required.IsAssignableFrom(type)
                            && !go.m_components.Any(c => !(c is null) && c != component && !c.m_destroyed && required.IsInstanceOfType(c));
                        if (needed)
                        {
                            Debug.LogError($"Can't remove {type.Name} because {other.GetType().Name} (Script) depends on it");
                            return;
                        }
                    }
                }
            }

            if (component is MonoBehaviour behaviour)
            {
                if (behaviour.m_live)
                {
                    behaviour.m_live = false;
                    Send(behaviour, "OnDisable");
                }

                if (behaviour.m_awoken && !behaviour.m_destroyed)
                {
                    Send(behaviour, "OnDestroy");
                }
            }

            MarkDestroyed(component);
            if (go != null)
            {
                RemoveRef(go.m_components, component);
            }
        }

        private static void MarkDestroyed(Component component)
        {
            component.m_destroyed = true;
            if (component is MonoBehaviour behaviour)
            {
                behaviour.m_live = false;
                behaviour.StopAllCoroutines();
                RemoveRef(Behaviours, behaviour);
            }
            else if (component is Rigidbody body)
            {
                RemoveRef(Bodies, body);
            }
        }

        private static bool Runs(MonoBehaviour behaviour) => behaviour.m_live && !behaviour.m_destroyed;

        internal static void RunStarts()
        {
            foreach (MonoBehaviour behaviour in Behaviours.ToArray())
            {
                if (Runs(behaviour) && !behaviour.m_started)
                {
                    behaviour.m_started = true;
                    Send(behaviour, "Start");
                }
            }
        }

        internal static void RunMessage(string message)
        {
            // Messages go out in Awake order. Unity instead orders scripts by its script execution
            // order settings.
            foreach (MonoBehaviour behaviour in Behaviours.ToArray())
            {
                if (Runs(behaviour) && behaviour.m_started)
                {
                    Send(behaviour, message);
                }
            }
        }

        internal static void ResumeCoroutines()
        {
            foreach (Coroutine coroutine in Coroutines.ToArray())
            {
                if (!coroutine.m_done && coroutine.Due)
                {
                    coroutine.Step();
                }
            }
        }

        internal static void RunPendingDestroys()
        {
            while (PendingDestroy.Count > 0)
            {
                Object[] batch = PendingDestroy.ToArray();
                PendingDestroy.Clear();
                foreach (Object obj in batch)
                {
                    DestroyNow(obj);
                }
            }
        }
    }
}
