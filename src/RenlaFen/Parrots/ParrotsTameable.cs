/*
 * Applies Harmony postfixes to the game's Tameable, acting only on objects whose name starts with
 * PR_Parrot1. After Awake, the postfix sets taming values from plugin config, builds effect lists
 * from ZNetScene prefabs, and adds or tunes a Procreation component when breeding is enabled. It
 * then makes sure a ShoulderParrot component exists and logs a breeding audit. The hover-text
 * postfix adds key hints on tamed parrots, chosen by whether ShoulderParrot reports being on the
 * shoulder. Missing config entries fall back to literal defaults.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RenlaFen.Parrots
{
	[HarmonyPatch(typeof(Tameable), "Awake")]
	internal static class Tameable_Awake_ParrotTaming
	{
		/// <summary>
		/// Null prefabs are dropped, so a missing prefab just shortens the list, and all-null
		/// inputs give an empty array.
		/// </summary>
		private static EffectList MakeEffects(params GameObject[] prefabs)
		{
			List<EffectList.EffectData> list = new List<EffectList.EffectData>();
			foreach (GameObject prefab in prefabs)
			{
				if (prefab != null)
				{
					list.Add(new EffectList.EffectData
					{
						m_prefab = prefab,
						m_enabled = true
					});
				}
			}
			EffectList effects = new EffectList();
			effects.m_effectPrefabs = list.ToArray();
			return effects;
		}

		private static void Postfix(Tameable __instance)
		{
			// A prefix match, so instance names with a suffix still count.
			if (!__instance.gameObject.name.StartsWith("PR_Parrot1"))
			{
				return;
			}
			// A null entry falls back to 120 seconds.
			__instance.m_tamingTime = ParrotsPlugin.TamingTime?.Value ?? 120f;
			__instance.m_fedDuration = 600f;
			__instance.m_commandable = true;
			
			// Assign VFX and SFX
			ZNetScene zs = ZNetScene.instance;
			// Without a ZNetScene, the effect lists are left as they were.
			if (zs != null)
			{
				GameObject squawk = zs.GetPrefab("PR_SFX_Squawk");
				GameObject chirp  = zs.GetPrefab("PR_SFX_Chirp");
				GameObject tamedFx = zs.GetPrefab("fx_creature_tamed");
				GameObject petFx  = zs.GetPrefab("vfx_boar_love");
				
				__instance.m_tamedEffect   = MakeEffects(tamedFx, squawk); // squawk on tame
				__instance.m_sootheEffect  = MakeEffects(tamedFx, chirp);  // chirp on feed
				__instance.m_petEffect     = MakeEffects(petFx, chirp);    // chirp when petted
				
				ParrotDebugLog.Info(ParrotsPlugin.ParrotsLogger,
	"Parrot Tameable VFX: tamed=" + (tamedFx != null ? tamedFx.name : "none") + ", pet=" + (petFx != null ? petFx.name : "none") + ", SFX=squawk+chirp");
			}

			// Parrot procreation configuration
			ConfigEntry<bool> breeding = ParrotsPlugin.BreedingEnabled;
			bool addedProcreation = false;
			Procreation existingProcreation = __instance.GetComponent<Procreation>();
			// With breeding off, an existing Procreation is left untouched and none is added.
			if (breeding != null && breeding.Value)
			{
				if (existingProcreation == null)
				{
					existingProcreation = __instance.gameObject.AddComponent<Procreation>();
					addedProcreation = true;
					ParrotDebugLog.Info(ParrotsPlugin.ParrotsLogger, "[CalsafenParrots] Added vanilla Procreation component.");
				}
				// These values are rewritten on every Awake, including on a Procreation that was
				// already present.
				existingProcreation.m_updateInterval = 10f;
				existingProcreation.m_totalCheckRange = 20f;
				// Falls back to 4 parrots nearby and 600 seconds of pregnancy when the entries are
				// null.
				existingProcreation.m_maxCreatures = ParrotsPlugin.MaxParrotsNearby?.Value ?? 4;
				existingProcreation.m_partnerCheckRange = 10f;
				existingProcreation.m_pregnancyChance = 0.33f;
				existingProcreation.m_pregnancyDuration = ParrotsPlugin.PregnancyDuration?.Value ?? 600f;
				existingProcreation.m_requiredLovePoints = 2;
				existingProcreation.m_spawnOffset = 1f;
				existingProcreation.m_minOffspringLevel = 1;

				// Offspring prefab is the parrot itself (PR_Parrot1)
				GameObject selfPrefab = zs?.GetPrefab("PR_Parrot1");
				// If the prefab isn't found, m_offspring keeps its previous value, which is unset
				// on a newly added component.
				if (selfPrefab != null)
				{
					existingProcreation.m_offspring = selfPrefab;
				}
				
				// Assign love VFX at runtime
				GameObject loveFx = zs?.GetPrefab("vfx_boar_love");
				if (loveFx != null)
				{
					existingProcreation.m_loveEffects = new EffectList
					{
						m_effectPrefabs = new EffectList.EffectData[] { new EffectList.EffectData { m_prefab = loveFx, m_enabled = true } }
					};
				}
			}

			// Logged as NULL when the entry is missing.
			ConfigEntry<float> pregnancyDuration = ParrotsPlugin.PregnancyDuration;
			ParrotDebugLog.Info(ParrotsPlugin.ParrotsLogger, string.Format("[CalsafenParrots] PR_Parrot1 hasTameable={0} hasProcreation={1} ProcreationAdded={2} FoodItems={3} PregnancyDuration={4}",
				__instance != null,
				existingProcreation != null,
				addedProcreation,
				string.Join(",", ParrotsPlugin.FoodItemNames),
				pregnancyDuration?.Value.ToString() ?? "NULL"));
			
			// Ensure ShoulderParrot component is present
			if (__instance.GetComponent<ShoulderParrot>() == null)
			{
				__instance.gameObject.AddComponent<ShoulderParrot>();
			}
			ParrotBreedingAudit.LogParrot(__instance);
			ParrotsPlugin.ParrotsLogger.LogDebug(string.Format("Parrot Tameable: taming={0}s, breeding={1}, shoulder-ready", __instance.m_tamingTime, ParrotsPlugin.BreedingEnabled?.Value));
		}
	}

	[HarmonyPatch(typeof(Tameable), "GetHoverText")]
	internal static class Tameable_GetHoverText_ShoulderHint
	{
		private static void Postfix(Tameable __instance, ref string __result)
		{
			if (!__instance.gameObject.name.StartsWith("PR_Parrot1"))
			{
				return;
			}
			Character character = __instance.GetComponent<Character>();
			// Untamed parrots, or objects with no Character, keep their hover text unchanged.
			if (character != null && character.IsTamed())
			{
				string keyDisplayName = ShoulderParrot.GetKeyDisplayName();
				ShoulderParrot shoulderParrot = __instance.GetComponent<ShoulderParrot>();
				// On the shoulder, only a dismount hint is shown. Otherwise the same key shows
				// both the call-down hint and the hold-to-shoulder hint.
				if (shoulderParrot != null && shoulderParrot.IsOnShoulder)
				{
					__result = __result + "\n[<color=yellow><b>" + keyDisplayName + "</b></color>] " + Localization.instance.Localize("$parrot_dismount");
					return;
				}
				__result = __result + "\n[<color=yellow><b>" + keyDisplayName + "</b></color>] " + Localization.instance.Localize("$parrot_call_down") + "  |  " + Localization.instance.Localize("$parrot_hold") + " [<color=yellow><b>" + keyDisplayName + "</b></color>] " + Localization.instance.Localize("$parrot_shoulder");
			}
		}
	}
}
