/*
 * Loads an AssetBundle embedded in the executing assembly's resources and hands out GameObject
 * prefabs from it. The bundle is read on first use of Bundle and cached for the rest of the
 * loader's life. Before the bundle bytes go to Unity, a second embedded assembly is loaded into
 * the AppDomain, unless one with the same name is already there. The flag that records this is
 * static, so a successful load is shared by every loader instance. A debug-only method lists each
 * GameObject in the bundle and which game components it carries.
 */
using BepInEx.Logging;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace RenlaFen.Airships
{
	public sealed class CalsafenAirshipAssetLoader
	{
		private const string ResourceName = "RenlaFen.Airships.Resources.airshipplus";
		private const string CompatibilityAssemblyName = "AirShipPlus";
		private const string CompatibilityResourceName = "RenlaFen.Airships.Compatibility.AirShipPlus.dll";
		/// <summary>
		/// Set only after the assembly is found or loaded, so a load that throws is tried again on
		/// the next call.
		/// </summary>
		private static bool _compatibilityAssemblyLoaded;

		private AssetBundle _bundle;

		public AssetBundle Bundle
		{
			get
			{
				// A failed load throws and leaves _bundle null, so the next access tries the whole
				// sequence again.
				if (_bundle != null)
				{
					return _bundle;
				}
				// Runs before LoadFromMemory so that the assembly is present whenever Unity reads
				// the bundle.
				EnsureCompatibilityAssemblyLoaded();
				using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName);
				if (stream == null)
				{
					throw new InvalidOperationException("Missing embedded AirShipPlus resource 'RenlaFen.Airships.Resources.airshipplus'.");
				}
				using MemoryStream memoryStream = new MemoryStream();
				stream.CopyTo(memoryStream);
				// LoadFromMemory takes a byte array, so the resource stream is copied into memory
				// first, and a null result becomes an exception.
				_bundle = AssetBundle.LoadFromMemory(memoryStream.ToArray()) ?? throw new InvalidOperationException("Unity could not load the embedded airshipplus AssetBundle.");
				return _bundle;
			}
		}

		public GameObject LoadPrefab(string assetPath)
		{
			// A wrong path, or an asset that is not a GameObject, gives null here, and that
			// becomes an exception naming the path.
			return Bundle.LoadAsset<GameObject>(assetPath) ?? throw new InvalidOperationException("Airship bundle prefab not found: " + assetPath);
		}

		private static void EnsureCompatibilityAssemblyLoaded()
		{
			if (_compatibilityAssemblyLoaded)
			{
				return;
			}

			// Matches the simple assembly name ordinally and case-sensitively, so a copy loaded
			// from anywhere else also counts.
			if (AppDomain.CurrentDomain.GetAssemblies().Any(assembly => string.Equals(assembly.GetName().Name, CompatibilityAssemblyName, StringComparison.Ordinal)))
			{
				_compatibilityAssemblyLoaded = true;
				return;
			}

			using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(CompatibilityResourceName);
			if (stream == null)
			{
				throw new InvalidOperationException("Missing embedded AirShipPlus compatibility assembly resource 'RenlaFen.Airships.Compatibility.AirShipPlus.dll'.");
			}
			using MemoryStream memoryStream = new MemoryStream();
			stream.CopyTo(memoryStream);
			Assembly.Load(memoryStream.ToArray());
			_compatibilityAssemblyLoaded = true;
		}

		public void LogGameObjectAssets(ManualLogSource log)
		{
			// Returns before Bundle is touched, so with debug off this call never loads the
			// bundle.
			if (!CalsafenAirshipDebug.Enabled)
			{
				return;
			}
			foreach (string assetPath in Bundle.GetAllAssetNames())
			{
				// Assets that are not GameObjects come back null and are skipped.
				GameObject asset = Bundle.LoadAsset<GameObject>(assetPath);
				if (asset != null)
				{
					CalsafenAirshipDebug.LogInfo(log, "[CalsafenAirships] Asset='" + assetPath + "' GameObject='" + asset.name + "' " + $"ZNetView={asset.GetComponentInChildren<ZNetView>(true) != null} " + $"Piece={asset.GetComponentInChildren<Piece>(true) != null} " + $"ItemDrop={asset.GetComponentInChildren<ItemDrop>(true) != null} " + $"WearNTear={asset.GetComponentInChildren<WearNTear>(true) != null} " + $"Rigidbody={asset.GetComponentInChildren<Rigidbody>(true) != null}");
				}
			}
		}
	}
}
