// Stand-in for Unity's Object.Instantiate: copies a hierarchy the way Unity's serializer does
// (engine stand-in; see README). Engine components: every field. Scripts: public and
// [SerializeField] fields along the class chain, [Serializable] plain classes deep-copied, references
// into the copied hierarchy remapped to the copies. Everything else starts fresh from the constructor.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static class Cloner
    {
        /// <summary>Unity's serializer stops nesting plain classes at this depth.</summary>
        private const int MaxDepth = 10;

        private static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();
        private static readonly MethodInfo s_memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        internal static Object Clone(Object original, Vector3? position, Quaternion? rotation)
        {
            if (Object.IsNull(original))
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }

            switch (original)
            {
                case GameObject go:
                    return CloneHierarchy(go, position, rotation, out _);
                case Component component:
                    CloneHierarchy(component.m_gameObject, position, rotation, out Dictionary<Object, Object> map);
                    return map[component];
                case Material material:
                    return new Material(material) { name = material.name + "(Clone)" };
                case ScriptableObject scriptable:
                    ScriptableObject copy = (ScriptableObject)Activator.CreateInstance(scriptable.GetType(), true);
                    CopyFields(scriptable, copy, FieldsOf(scriptable.GetType(), typeof(ScriptableObject), false), new Dictionary<Object, Object>(), false);
                    copy.name = scriptable.name + "(Clone)";
                    return copy;
                default:
                    // MemberwiseClone copies fields shallowly, so arrays and other reference
                    // fields stay shared with the original, whereas Unity's copy of an asset such
                    // as a Mesh is independent of it.
                    Object clone = (Object)s_memberwiseClone.Invoke(original, null);
                    clone.m_instanceId = Object.NewInstanceId();
                    clone.name = original.name + "(Clone)";
                    return clone;
            }
        }

        private static GameObject CloneHierarchy(GameObject original, Vector3? position, Quaternion? rotation, out Dictionary<Object, Object> map)
        {
            map = new Dictionary<Object, Object>();
            List<(Component Source, Component Copy)> pairs = new List<(Component, Component)>();
            GameObject clone = CopyStructure(original, null, map, pairs);
            clone.m_name = original.name + "(Clone)";
            clone.m_transform.m_localPosition = position ?? original.m_transform.position;
            clone.m_transform.m_localRotation = rotation ?? original.m_transform.rotation;
            foreach ((Component source, Component copy) in pairs)
            {
                Type type = source.GetType();
                bool engine = IsEngineType(type);
                if (source is Behaviour sourceBehaviour)
                {
                    ((Behaviour)copy).m_enabled = sourceBehaviour.m_enabled;
                }

                Type stop = typeof(MonoBehaviour).IsAssignableFrom(type) ? typeof(MonoBehaviour) : typeof(Behaviour).IsAssignableFrom(type) ? typeof(Behaviour) : typeof(Component);
                CopyFields(source, copy, FieldsOf(type, stop, engine), map, engine);
            }

            // Lifecycle runs once everything is copied: Awake for the whole clone if it is active.
            Engine.Refresh(clone);
            return clone;
        }

        /// <summary>Creates the objects and components (constructors run) without lifecycle.</summary>
        private static GameObject CopyStructure(GameObject source, Transform parent, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            GameObject copy = new GameObject(source.m_name, false)
            {
                m_activeSelf = source.m_activeSelf,
                m_layer = source.m_layer
            };
            Transform t = copy.m_transform;
            t.m_localPosition = source.m_transform.m_localPosition;
            t.m_localRotation = source.m_transform.m_localRotation;
            t.m_localScale = source.m_transform.m_localScale;
            if (parent != null)
            {
                t.m_parent = parent;
                parent.m_children.Add(t);
            }

            map[source] = copy;
            map[source.m_transform] = t;
            foreach (Component component in source.m_components)
            {
                if (component is null)
                {
                    copy.m_components.Add(null);
                    continue;
                }

                if (component is Transform || component.m_destroyed)
                {
                    continue;
                }

                Component added = (Component)Activator.CreateInstance(component.GetType(), true);
                added.m_gameObject = copy;
                copy.m_components.Add(added);
                Engine.OnComponentAdded(added);
                map[component] = added;
                pairs.Add((component, added));
            }

            foreach (Transform child in source.m_transform.m_children)
            {
                CopyStructure(child.m_gameObject, t, map, pairs);
            }

            return copy;
        }

        private static bool IsEngineType(Type type) => type.Assembly == typeof(Object).Assembly;

        private static void CopyFields(object source, object target, FieldInfo[] fields, Dictionary<Object, Object> map, bool engine)
        {
            foreach (FieldInfo field in fields)
            {
                field.SetValue(target, CopyValue(field.GetValue(source), field.FieldType, map, engine, 0));
            }
        }

        /// <summary>
        /// Fields copied for type, walking the class chain down to (not including) stop. Engine
        /// types: every field not marked [NonSerialized]. Scripts and plain classes: what Unity's
        /// serializer keeps.
        /// </summary>
        private static FieldInfo[] FieldsOf(Type type, Type stop, bool engine)
        {
            if (s_fields.TryGetValue(type, out FieldInfo[] cached))
            {
                return cached;
            }

            List<FieldInfo> fields = new List<FieldInfo>();
            for (Type t = type; t != null && t != stop && t != typeof(object) && t != typeof(Object); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (field.IsDefined(typeof(NonSerializedAttribute), false) || field.IsLiteral || field.IsInitOnly)
                    {
                        continue;
                    }

                    if (engine || ((field.IsPublic || field.IsDefined(typeof(SerializeField), false)) && IsSerializable(field.FieldType)))
                    {
                        fields.Add(field);
                    }
                }
            }

            cached = fields.ToArray();
            s_fields[type] = cached;
            return cached;
        }

        private static bool IsList(Type type) => type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>);

        /// <summary>Types Unity's serializer keeps in a script field.</summary>
        private static bool IsSerializable(Type type)
        {
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || typeof(Object).IsAssignableFrom(type))
            {
                return true;
            }

            if (type.IsArray || IsList(type))
            {
                Type element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                return (!type.IsArray || type.GetArrayRank() == 1) && !element.IsArray && !IsList(element) && IsSerializable(element);
            }

            // Engine classes that do not derive from Object are never kept in script fields here,
            // though Unity's serializer keeps some of them, such as AnimationCurve and Gradient.
            return IsEngineType(type) ? type.IsValueType : IsPlainSerializable(type);
        }

        /// <summary>A [Serializable] class or struct of the project (not a System collection).</summary>
        private static bool IsPlainSerializable(Type type)
        {
            return type.IsDefined(typeof(SerializableAttribute), false) && !type.IsAbstract && !type.IsInterface && !type.IsGenericTypeDefinition
                && !typeof(Delegate).IsAssignableFrom(type) && !IsEngineType(type)
                && type.Assembly != typeof(object).Assembly && !(type.Namespace ?? string.Empty).StartsWith("System", StringComparison.Ordinal);
        }

        private static object CopyValue(object value, Type declared, Dictionary<Object, Object> map, bool engine, int depth)
        {
            if (value is Object unityObject)
            {
                return map.TryGetValue(unityObject, out Object mapped) ? mapped : unityObject;
            }

            if (value is string || (value != null && (value.GetType().IsPrimitive || value.GetType().IsEnum)))
            {
                return value;
            }

            if (value is Array array)
            {
                Type element = array.GetType().GetElementType();
                Array copy = Array.CreateInstance(element, array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    copy.SetValue(CopyValue(array.GetValue(i), element, map, engine, depth + 1), i);
                }

                return copy;
            }

            if (value != null && IsList(value.GetType()))
            {
                Type element = value.GetType().GetGenericArguments()[0];
                IList copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in (IList)value)
                {
                    copy.Add(CopyValue(item, element, map, engine, depth + 1));
                }

                return copy;
            }

            if (engine)
            {
                return value;
            }

            // Scripts: the serializer never leaves a serialized array, list or plain class null.
            if (value == null)
            {
                if (declared.IsArray)
                {
                    return Array.CreateInstance(declared.GetElementType(), 0);
                }

                if (IsList(declared))
                {
                    return Activator.CreateInstance(declared);
                }

                if (IsPlainSerializable(declared) && depth < MaxDepth)
                {
                    return CopyPlain(null, declared, map, depth);
                }

                return null;
            }

            if (IsPlainSerializable(value.GetType()) && depth < MaxDepth)
            {
                return CopyPlain(value, value.GetType(), map, depth);
            }

            return value.GetType().IsValueType ? value : null;
        }

        /// <summary>A new instance of a [Serializable] plain class or struct with its serialized fields copied.</summary>
        private static object CopyPlain(object source, Type type, Dictionary<Object, Object> map, int depth)
        {
            object copy;
            if (type.IsValueType || type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
            {
                copy = Activator.CreateInstance(type, true);
            }
            else
            {
                #pragma warning disable SYSLIB0050
                copy = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(type);
#pragma warning restore SYSLIB0050
            }

            if (source != null)
            {
                foreach (FieldInfo field in FieldsOf(type, typeof(object), false))
                {
                    field.SetValue(copy, CopyValue(field.GetValue(source), field.FieldType, map, false, depth + 1));
                }
            }

            return copy;
        }
    }
}
