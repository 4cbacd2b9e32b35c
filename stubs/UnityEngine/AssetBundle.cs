// Stand-in for Unity's AssetBundle, reading placeholder bundles (engine stand-in; see README and
// DESIGN.md "Placeholder bundles"). Format, UTF-8 text:
//   line 1: exactly "UnityFS-placeholder" (anything else loads as null, a broken bundle)
//   an unindented non-empty line: one asset, by its path in original case; '#' starts a comment line
//   indented lines under a .prefab: "<child path or .> : Component, Component" (path relative, '/'
//   separated, intermediate children created; "." is the root; the list may be empty); a component
//   may be followed by public field values, "ZNetView m_persistent=true"
// Component names resolve when the bundle loads, in the loaded assemblies: full name, then
// "UnityEngine." + name, then a unique Component subclass with that simple name; no match gives a
// missing script (null slot). Prefab assets are GameObjects outside the scene (no lifecycle).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        internal const string Header = "UnityFS-placeholder";

        private readonly List<(string Path, Object Asset)> m_assets = new List<(string, Object)>();

        private AssetBundle()
        {
        }

        /// <summary>A placeholder bundle from its bytes, or null when the bytes are not one.</summary>
        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            if (binary == null)
            {
                return null;
            }

            string text;
            try
            {
                text = new UTF8Encoding(false, true).GetString(binary);
            }
            catch (ArgumentException)
            {
                Debug.LogError("Failed to decompress data for the AssetBundle 'Memory'.");
                return null;
            }

            string[] lines = text.TrimStart('\uFEFF').Replace("\r\n", "\n").Split('\n');
            if (lines.Length == 0 || lines[0].TrimEnd() != Header)
            {
                Debug.LogError("Failed to decompress data for the AssetBundle 'Memory'.");
                return null;
            }

            AssetBundle bundle = new AssetBundle();
            TypeResolver resolver = new TypeResolver();
            GameObject prefab = null;
            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i].TrimEnd();
                string trimmed = line.Trim();
                if (trimmed.Length == 0 || trimmed.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }

                if (char.IsWhiteSpace(line[0]))
                {
                    if (prefab == null)
                    {
                        throw new InvalidDataException($"Placeholder bundle line {i + 1}: an indented line must follow a .prefab asset.");
                    }

                    AddObjectLine(prefab, trimmed, resolver, i + 1);
                    continue;
                }

                Object asset = CreateAsset(trimmed);
                prefab = asset as GameObject;
                bundle.m_assets.Add((trimmed, asset));
            }

            foreach (RuntimeAnimatorController controller in bundle.m_assets.Select(a => a.Asset).OfType<RuntimeAnimatorController>())
            {
                controller.m_clips = bundle.m_assets.Select(a => a.Asset).OfType<AnimationClip>().ToArray();
            }

            return bundle;
        }

        private static Object CreateAsset(string path)
        {
            string name = Path.GetFileNameWithoutExtension(path);
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".prefab":
                    return new GameObject(name, true);
                case ".controller":
                    return new RuntimeAnimatorController { name = name };
                case ".anim":
                    return new AnimationClip { name = name };
                case ".wav":
                    return new AudioClip { name = name };
                default:
                    return new Object { name = name };
            }
        }

        /// <summary>"<child path or .> : Component, Component" under a prefab.</summary>
        private static void AddObjectLine(GameObject prefab, string line, TypeResolver resolver, int lineNumber)
        {
            int colon = line.LastIndexOf(':');
            if (colon < 0)
            {
                throw new InvalidDataException($"Placeholder bundle line {lineNumber}: expected '<child path or .> : Component, ...'.");
            }

            string path = line.Substring(0, colon).Trim();
            GameObject target = prefab;
            if (path != ".")
            {
                foreach (string part in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()))
                {
                    Transform child = target.m_transform.Find(part);
                    if (child == null)
                    {
                        GameObject created = new GameObject(part, true);
                        created.m_transform.m_parent = target.m_transform;
                        target.m_transform.m_children.Add(created.m_transform);
                        child = created.m_transform;
                    }

                    target = child.m_gameObject;
                }
            }

            foreach (string entry in line.Substring(colon + 1).Split(',').Select(c => c.Trim()).Where(c => c.Length > 0))
            {
                string[] words = entry.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                Type type = resolver.Resolve(words[0]);
                if (type == typeof(Transform))
                {
                    continue;
                }

                if (type == null)
                {
                    target.m_components.Add(null);
                    continue;
                }

                Component component = target.AddComponentSilently(type);
                foreach (string[] value in words.Skip(1).Select(w => w.Split('=')))
                {
                    FieldInfo field = type.GetField(value[0], BindingFlags.Public | BindingFlags.Instance);
                    if (value.Length != 2 || field == null)
                    {
                        throw new InvalidDataException($"Placeholder bundle line {lineNumber}: '{string.Join("=", value)}' is not a public field of {type.Name} with a value.");
                    }

                    field.SetValue(component, Convert.ChangeType(value[1], field.FieldType, CultureInfo.InvariantCulture));
                }

                if (component is Renderer renderer)
                {
                    renderer.m_materials = new[] { Material.Default };
                }
            }
        }

        /// <summary>Lower-case paths of all assets, in bundle order.</summary>
        public string[] GetAllAssetNames() => m_assets.Select(a => a.Path.ToLowerInvariant()).ToArray();

        public T LoadAsset<T>(string name) where T : Object => (T)LoadAsset(name, typeof(T));

        /// <summary>
        /// The asset of that type whose full path, file name, or file name without extension matches
        /// name, ignoring case; null if none. The same object every time.
        /// </summary>
        public Object LoadAsset(string name, Type type)
        {
            if (string.IsNullOrEmpty(name) || m_destroyed)
            {
                return null;
            }

            IEnumerable<(string Path, Object Asset)> candidates = m_assets.Where(a => type.IsInstanceOfType(a.Asset)).ToList();
            foreach (Func<string, string> key in new Func<string, string>[] { p => p, Path.GetFileName, Path.GetFileNameWithoutExtension })
            {
                foreach ((string path, Object asset) in candidates)
                {
                    if (string.Equals(key(path), name, StringComparison.OrdinalIgnoreCase))
                    {
                        return asset;
                    }
                }
            }

            return null;
        }

        public T[] LoadAllAssets<T>() where T : Object => m_destroyed ? Array.Empty<T>() : m_assets.Select(a => a.Asset).OfType<T>().ToArray();

        /// <summary>Unloads the bundle; with unloadAllLoadedObjects its assets are destroyed too.</summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
            {
                foreach ((string _, Object asset) in m_assets)
                {
                    DestroyImmediate(asset);
                }
            }

            m_destroyed = true;
        }

        /// <summary>Component type names looked up in the assemblies loaded when the bundle loads.</summary>
        private sealed class TypeResolver
        {
            private readonly Assembly[] m_assemblies = AppDomain.CurrentDomain.GetAssemblies();
            private Dictionary<string, List<Type>> m_bySimpleName;

            internal Type Resolve(string name)
            {
                Type type = ByFullName(name) ?? ByFullName("UnityEngine." + name);
                if (type != null)
                {
                    return type;
                }

                if (m_bySimpleName == null)
                {
                    m_bySimpleName = new Dictionary<string, List<Type>>(StringComparer.Ordinal);
                    foreach (Type candidate in m_assemblies.SelectMany(LoadableTypes).Where(t => typeof(Component).IsAssignableFrom(t) && !t.IsAbstract))
                    {
                        if (!m_bySimpleName.TryGetValue(candidate.Name, out List<Type> list))
                        {
                            list = new List<Type>();
                            m_bySimpleName[candidate.Name] = list;
                        }

                        list.Add(candidate);
                    }
                }

                return m_bySimpleName.TryGetValue(name, out List<Type> matches) && matches.Count == 1 ? matches[0] : null;
            }

            private Type ByFullName(string fullName)
            {
                foreach (Assembly assembly in m_assemblies)
                {
                    Type type = assembly.GetType(fullName, false);
                    if (type != null && typeof(Component).IsAssignableFrom(type) && !type.IsAbstract)
                    {
                        return type;
                    }
                }

                return null;
            }

            private static IEnumerable<Type> LoadableTypes(Assembly assembly)
            {
                try
                {
                    return assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    return e.Types.Where(t => t != null);
                }
            }
        }
    }
}
