// Replacement for Jotunn's AssetManager (asset-path bookkeeping), written from its callers (see README).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Jotunn.Managers
{
    /// <summary>
    /// Indexes the assets of the bundles the managers load by (file name, extension), both compared
    /// ignoring case. When a second, different path claims a taken key, SkipAmbiguousPath decides
    /// whether that is a known, harmless duplicate; otherwise the clash is warned about. Either way
    /// the first path keeps the key.
    /// </summary>
    public class AssetManager
    {
        private static AssetManager _instance;
        private readonly Dictionary<string, string> _paths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static AssetManager Instance => _instance ?? (_instance = new AssetManager());

        /// <summary>Indexes every asset path of the bundle (a path indexed before is passed over).</summary>
        public void IndexBundle(AssetBundle bundle)
        {
            foreach (string path in bundle.GetAllAssetNames())
            {
                IndexAssetPath(path);
            }
        }

        /// <summary>Indexes one asset path (e.g. "Assets/Prefabs/Foo.prefab") under its file name and extension.</summary>
        public void IndexAssetPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
            string extension = Path.GetExtension(path).TrimStart('.');
            string key = Path.GetFileNameWithoutExtension(path) + "." + extension;
            if (!_paths.TryGetValue(key, out string oldPath))
            {
                _paths.Add(key, path);
                return;
            }
            if (string.Equals(oldPath, path, StringComparison.Ordinal))
            {
                return;
            }
            if (!SkipAmbiguousPath(oldPath, path, extension))
            {
                Main.Log.LogWarning($"Ambiguous asset name '{key}': '{oldPath}' and '{path}'. Keeping '{oldPath}'.");
            }
        }

        /// <summary>
        /// Asked about two different paths of one extension (without dot) that share a file name: true
        /// lets the clash pass silently. Its own answer: only paths that differ in case alone.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool SkipAmbiguousPath(string oldPath, string newPath, string extension)
        {
            return string.Equals(oldPath, newPath, StringComparison.OrdinalIgnoreCase);
        }

        internal static void Reset()
        {
            _instance = null;
        }
    }
}
