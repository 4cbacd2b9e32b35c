/*
 * Reads an AssetBundle embedded as a manifest resource in the executing assembly and caches it
 * after the first successful load. LoadPrefab, LoadAsset and LogBundleInventory each call
 * LoadBundle first, so any of them may be called first. Failures throw InvalidOperationException
 * with text listing what was found instead. ParrotAssets supplies the resource and bundle names
 * used here, plus the prefab name lists read by other code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace RenlaFen.Parrots
{
    /// <summary>
    /// Runtime loader for Parrots AssetBundles
    /// </summary>
    public sealed class ParrotAssetLoader
    {
        private readonly ManualLogSource _log;
        /// <summary>
        /// Null until a load succeeds. Once set, LoadBundle returns it without touching the
        /// resource again.
        /// </summary>
        private AssetBundle _bundle;

        public ParrotAssetLoader(ManualLogSource log)
        {
            _log = log;
        }

        /// <summary>
        /// Load the main parrots asset bundle from embedded DLL resources
        /// </summary>
        public AssetBundle LoadBundle()
        {
            if (_bundle != null)
            {
                return _bundle;
            }

            // The resource is looked up in the assembly that contains this class, so the embedded
            // name must equal ParrotAssets.BundleResourceName exactly.
            Assembly executingAssembly = Assembly.GetExecutingAssembly();
            const string resourceName = ParrotAssets.BundleResourceName;
            using Stream resourceStream = executingAssembly.GetManifestResourceStream(resourceName);
            if (resourceStream == null)
            {
                // The exception lists every embedded resource name, so a misspelled or
                // re-namespaced resource shows up in the error text.
                string availableResources = string.Join(", ", executingAssembly.GetManifestResourceNames());
                throw new InvalidOperationException(
                    "Embedded Parrots AssetBundle resource '" + resourceName + "' was not found. Available resources: "
                    + availableResources);
            }

            using MemoryStream memoryStream = new MemoryStream();
            // The stream is copied into memory because LoadFromMemory takes a byte array rather
            // than a stream.
            resourceStream.CopyTo(memoryStream);
            _bundle = AssetBundle.LoadFromMemory(memoryStream.ToArray());

            // If Unity returns null, _bundle stays null, so the next call reads the resource again
            // and retries.
            if (_bundle == null)
            {
                throw new InvalidOperationException("Unity failed to load embedded Parrots AssetBundle.");
            }

            ParrotDebugLog.Info(_log, "[CalsafenParrots] Loaded embedded AssetBundle '" + ParrotAssets.BundleName + "' resource='" + resourceName + "'.");

            return _bundle;
        }

        /// <summary>
        /// Load a parrot GameObject prefab from the bundle
        /// </summary>
        public GameObject LoadPrefab(string prefabName)
        {
            AssetBundle bundle = LoadBundle();
            // Unity's LoadAsset returns null when no GameObject has this name, which is handled
            // below.
            GameObject prefab = bundle.LoadAsset<GameObject>(prefabName);

            if (prefab == null)
            {
                // Case-insensitive substring search over all bundle asset paths. For example,
                // "PR_Parrot1" would also match a path containing "pr_parrot1_rag". If nothing
                // matches, the list is an empty string.
                string matches = string.Join(", ", bundle.GetAllAssetNames()
                    .Where(name => name.IndexOf(prefabName, StringComparison.OrdinalIgnoreCase) >= 0));
                throw new InvalidOperationException(
                    "Parrots prefab '" + prefabName + "' was not found in '" + ParrotAssets.BundleName + "'. Matching assets: "
                    + matches);
            }

            return prefab;
        }

        /// <summary>
        /// Load a custom asset (texture, mesh, etc) from the bundle
        /// </summary>
        public T LoadAsset<T>(string assetName) where T : UnityEngine.Object
        {
            AssetBundle bundle = LoadBundle();
            // Unlike LoadPrefab, this does not throw. A missing or wrongly typed asset comes back
            // as null, and the caller must check.
            return bundle.LoadAsset<T>(assetName);
        }

        /// <summary>
        /// Log diagnostics about bundle contents
        /// </summary>
        public void LogBundleInventory()
        {
            AssetBundle bundle = LoadBundle();
            
            // Logs every raw asset path first, then a per-type summary for seven common Unity
            // asset types.
            foreach (string name in bundle.GetAllAssetNames())
            {
                ParrotDebugLog.Info(_log, "[CalsafenParrots] Bundle asset: " + name);
            }

            LogTypedAssets<GameObject>(bundle, "prefabs/gameobjects");
            LogTypedAssets<Mesh>(bundle, "meshes");
            LogTypedAssets<Texture>(bundle, "textures");
            LogTypedAssets<Material>(bundle, "materials");
            LogTypedAssets<Sprite>(bundle, "icons/sprites");
            LogTypedAssets<AnimationClip>(bundle, "animations");
            LogTypedAssets<AudioClip>(bundle, "audio");
        }

        private void LogTypedAssets<T>(AssetBundle bundle, string label) where T : UnityEngine.Object
        {
            T[] assets = bundle.LoadAllAssets<T>();
            string names = assets.Length == 0
                ? "<none>"
                : string.Join(", ", assets.Select(asset => asset != null ? asset.name : "<null>"));
            ParrotDebugLog.Info(_log, $"[CalsafenParrots] {label}: count={assets.Length} names={names}");
        }
    }

    /// <summary>
    /// Asset bundle manifest for Parrots
    /// </summary>
    public static class ParrotAssets
    {
        /// <summary>
        /// BundleName appears only in log and error text here. BundleResourceName is the manifest
        /// name LoadBundle requires.
        /// </summary>
        public const string BundleName = "mar_parrots";
        public const string BundleResourceName = "RenlaFen.Parrots.Resources.mar_parrots";

        /// <summary>
        /// Prefabs that are directly registered as custom prefabs
        /// </summary>
        public static readonly string[] RegisteredPrefabs =
        {
            "PR_Parrot1",
            "PR_ParrotEgg"
        };

        /// <summary>
        /// Sound and ragdoll prefabs that ParrotRegistry registers as plain prefabs
        /// </summary>
        public static readonly string[] BackendPrefabs =
        {
            "PR_SFX_Squawk",
            "PR_SFX_Chirp",
            "PR_SFX_Death",
            "PR_SFX_Hit",
            "PR_SFX_Whistle",
            "PR_Parrot1_Rag"
        };
    }
}
