// Stand-in for Unity's GameObject: components, activation and the component lookups
// (engine stand-in; see README).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum PrimitiveType
    {
        /// <summary>
        /// Only Cube is defined here, while Unity's PrimitiveType also has Sphere, Capsule,
        /// Cylinder, Plane and Quad.
        /// </summary>
        Cube = 3
    }

    public sealed class GameObject : Object
    {
        /// <summary>Slot 0 is the Transform. A null slot is a missing script.</summary>
        internal readonly List<Component> m_components = new List<Component>();
        internal readonly Transform m_transform;
        internal bool m_activeSelf = true;
        internal int m_layer;
        /// <summary>Set on objects loaded from a bundle: prefab assets, never in the scene.</summary>
        internal bool m_asset;
        /// <summary>Set while the object is being destroyed: it can no longer become active.</summary>
        internal bool m_dying;

        public GameObject(string name) : this(name, false)
        {
        }

        internal GameObject(string name, bool asset)
        {
            m_name = name ?? string.Empty;
            m_asset = asset;
            m_transform = new Transform();
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
            Engine.Objects.Add(this);
        }

        public Transform transform => m_transform;

        public GameObject gameObject => this;

        public int layer
        {
            get => m_layer;
            // Any int is stored here, whereas Unity rejects a layer outside 0 to 31 with an error.
            set => m_layer = value;
        }

        public bool activeSelf => m_activeSelf;

        /// <summary>True when this object and all its parents are active.</summary>
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_transform; t != null; t = t.m_parent)
                {
                    if (!t.m_gameObject.m_activeSelf)
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        /// <summary>Scene objects get lifecycle; prefab assets loaded from a bundle do not.</summary>
        internal bool InScene => !m_transform.root.m_gameObject.m_asset;

        /// <summary>Valid for scene objects, invalid for prefab assets loaded from a bundle.</summary>
        public SceneManagement.Scene scene => new SceneManagement.Scene(InScene);

        /// <summary>Active in the scene's hierarchy and not being destroyed: components may run.</summary>
        internal bool Live => !m_destroyed && !m_dying && InScene && activeInHierarchy;

        public void SetActive(bool value)
        {
            if (m_destroyed || m_activeSelf == value)
            {
                return;
            }

            m_activeSelf = value;
            Engine.Refresh(this);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            // No MeshFilter is added, unlike Unity's CreatePrimitive, which also gives the object
            // a MeshFilter holding the cube mesh.
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            renderer.m_materials = new[] { Material.Default };
            go.AddComponent<BoxCollider>();
            return go;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Adds required components first; on an active scene object Awake/OnEnable run inside this call.</summary>
        public Component AddComponent(Type componentType)
        {
            if (m_destroyed)
            {
                Debug.LogError("AddComponent on a destroyed GameObject.");
                return null;
            }

            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                Debug.LogError($"AddComponent asking for invalid type '{componentType}'.");
                return null;
            }

            if (componentType == typeof(Transform))
            {
                return m_transform;
            }

            // No DisallowMultipleComponent check is made, so a second component of such a type is
            // added here, where Unity refuses it.
            Component component = AddComponentSilently(componentType);
            if (component is MonoBehaviour behaviour)
            {
                Engine.RefreshBehaviour(behaviour);
            }

            return component;
        }

        /// <summary>Adds without lifecycle (bundle loading and cloning use this).</summary>
        internal Component AddComponentSilently(Type componentType)
        {
            foreach (RequireComponent requirement in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                // Only the first required type is read, so the second and third types a
                // RequireComponent can name are not added here, unlike Unity.
                Type required = requirement.m_Type0;
                if (!required.IsAbstract && GetComponent(required) == null)
                {
                    AddComponentSilently(required);
                }
            }

            Component component = (Component)Activator.CreateInstance(componentType, true);
            component.m_gameObject = this;
            m_components.Add(component);
            Engine.OnComponentAdded(component);
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in m_components)
            {
                if (component is T match && !IsNull(component))
                {
                    return match;
                }
            }

            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component component in m_components)
            {
                if (!IsNull(component) && type.IsInstanceOfType(component))
                {
                    return component;
                }
            }

            return null;
        }

        public T[] GetComponents<T>()
        {
            List<T> result = new List<T>();
            CollectOwn(result);
            return result.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (GameObject go in Walk(includeInactive))
            {
                T found = go.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }

            return default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> result = new List<T>();
            foreach (GameObject go in Walk(includeInactive))
            {
                go.CollectOwn(result);
            }

            return result.ToArray();
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = m_transform; t != null; t = t.m_parent)
            {
                GameObject go = t.m_gameObject;
                if (!includeInactive && !go.activeInHierarchy)
                {
                    continue;
                }

                T found = go.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }

            return default;
        }

        /// <summary>Missing scripts (null slots) are listed when T could be a script type, as Unity does.</summary>
        private void CollectOwn<T>(List<T> into)
        {
            bool listMissing = typeof(T).IsAssignableFrom(typeof(MonoBehaviour));
            foreach (Component component in m_components)
            {
                if (component is null)
                {
                    if (listMissing)
                    {
                        into.Add(default);
                    }
                }
                else if (component is T match && !component.m_destroyed)
                {
                    into.Add(match);
                }
            }
        }

        /// <summary>This object and its descendants, depth first, parents before children.</summary>
        internal IEnumerable<GameObject> Walk(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                yield break;
            }

            yield return this;
            foreach (Transform child in m_transform.m_children.ToArray())
            {
                foreach (GameObject go in child.m_gameObject.Walk(includeInactive))
                {
                    yield return go;
                }
            }
        }

        internal List<GameObject> Subtree() => Walk(true).ToList();
    }
}
