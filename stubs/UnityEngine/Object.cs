// Stand-in for Unity's UnityEngine.Object: names, instance ids, "destroyed equals null", Instantiate,
// Destroy/DestroyImmediate and FindObjectsByType (engine stand-in; see README).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum FindObjectsSortMode
    {
        None = 0
    }

    public class Object
    {
        private static int s_nextInstanceId;

        [NonSerialized] internal int m_instanceId = NewInstanceId();
        [NonSerialized] internal bool m_destroyed;
        [NonSerialized] internal string m_name = string.Empty;

        internal static int NewInstanceId() => ++s_nextInstanceId;

        public string name
        {
            get => GetName();
            set => SetName(value);
        }

        internal virtual string GetName() => m_name;

        internal virtual void SetName(string value) => m_name = value ?? string.Empty;

        public int GetInstanceID() => m_instanceId;

        internal static bool IsNull(Object o) => o is null || o.m_destroyed;

        public static implicit operator bool(Object exists) => !IsNull(exists);

        /// <summary>A destroyed object compares equal to null, as in Unity.</summary>
        public static bool operator ==(Object x, Object y)
        {
            bool xNull = IsNull(x);
            bool yNull = IsNull(y);
            if (xNull || yNull)
            {
                return xNull && yNull;
            }

            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public override bool Equals(object other) => other is Object o ? this == o : (other is null && IsNull(this));

        public override int GetHashCode() => m_instanceId;

        public override string ToString() => IsNull(this) ? "null" : $"{name} ({GetType().FullName})";

        /// <summary>Copies a GameObject hierarchy (or the one a component is on) as Unity does.</summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Cloner.Clone(original, null, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Cloner.Clone(original, position, rotation);
        }

        /// <summary>Destroyed at the end of the current frame.</summary>
        public static void Destroy(Object obj)
        {
            if (IsNull(obj))
            {
                return;
            }

            if (!Engine.PendingDestroy.Exists(o => ReferenceEquals(o, obj)))
            {
                Engine.PendingDestroy.Add(obj);
            }
        }

        public static void DestroyImmediate(Object obj)
        {
            Engine.DestroyNow(obj);
        }

        /// <summary>There is one scene that is never unloaded, so this only marks nothing.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        /// <summary>Objects of type T on active scene GameObjects (prefab assets and inactive objects excluded).</summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject go in Engine.Objects.ToArray())
            {
                if (IsNull(go) || !go.InScene || !go.activeInHierarchy)
                {
                    continue;
                }

                if (go is T asT)
                {
                    found.Add(asT);
                    continue;
                }

                foreach (Component component in go.m_components)
                {
                    if (component is T match && !IsNull(component))
                    {
                        found.Add(match);
                    }
                }
            }

            return found.ToArray();
        }
    }

    /// <summary>Attributes Unity's serializer reads: which fields Instantiate copies.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    /// <summary>Components that AddComponent adds first and that cannot be removed while needed.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        /// <summary>Read by the plug-in; always null here, as only the one-type constructor is used.</summary>
        public Type m_Type1;
        public Type m_Type2;

        public RequireComponent(Type requiredComponent)
        {
            m_Type0 = requiredComponent;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            T instance = (T)Activator.CreateInstance(typeof(T), true);
            return instance;
        }
    }
}
