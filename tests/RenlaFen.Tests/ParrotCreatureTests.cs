/*
 * Checks that the parrot plugin reshapes PR_Parrot1 instances in the shared world fixture: taming,
 * breeding, effects, drops, AI, level tints and food search. It also checks that a plain Boar
 * keeps its own setup. Plugin settings are static ConfigEntry fields read by reflection. Each test
 * that changes one saves the old value and restores it in finally, so later tests in the "World"
 * collection see the previous values. Every spawned object goes through Remove, and each test uses
 * its own z offset so instances don't meet.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using RenlaFen.Parrots;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace RenlaFen.Tests;

/// <summary>Issue 7: the parrot creature, taming and breeding setup on PR_Parrot1 instances in the world (area x = -400).</summary>
[Collection("World")]
public sealed class ParrotCreatureTests
{
    /// <summary>
    /// The plugin type is looked up by name in the assembly that holds ShoulderParrot. Its settings
    /// are static fields, so they are read with a type instead of an instance.
    /// </summary>
    private static readonly Type Settings = typeof(ShoulderParrot).Assembly.GetType("RenlaFen.Parrots.ParrotsPlugin");
    /// <summary>
    /// FindClosestConsumableItem is not public, so tests invoke it by reflection with a single
    /// float argument, the search range.
    /// </summary>
    private static readonly MethodInfo FindFood = AccessTools.Method(typeof(MonsterAI), "FindClosestConsumableItem");
    /// <summary>
    /// Cached shader property id, used to read the tint colour out of a renderer's
    /// MaterialPropertyBlock.
    /// </summary>
    private static readonly int ColorId = Shader.PropertyToID("_Color");
    private readonly WorldFixture _world;

    public ParrotCreatureTests(WorldFixture world)
    {
        _world = world;
    }

    /// <summary>
    /// Returns the live ConfigEntry object, so setting its Value changes what parrots spawned
    /// afterwards are given.
    /// </summary>
    private static ConfigEntry<T> Setting<T>(string name) => WorldFixture.GetField<ConfigEntry<T>>(Settings, name);

    /// <summary>
    /// Flattens an EffectList to its prefab names in order, so effect setups compare as plain
    /// string arrays.
    /// </summary>
    private static string[] Names(EffectList effects) => effects.m_effectPrefabs.Select(effect => effect.m_prefab.name).ToArray();

    /// <summary>
    /// A non-public static property on ParrotRuntimeUtil. The breeding audit test uses it to reach
    /// the debug-log switch.
    /// </summary>
    private static ParrotConfig RuntimeConfig => (ParrotConfig)typeof(ShoulderParrot).Assembly.GetType("RenlaFen.Parrots.ParrotRuntimeUtil")
        .GetProperty("Config", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);

    private static void Remove(params GameObject[] objects)
    {
        // Null entries are skipped, so a finally block can pass objects that were never created or
        // were already eaten and destroyed.
        foreach (GameObject go in objects.Where(go => go != null))
        {
            // Destroys through ZNetScene so the networked object goes along with the GameObject.
            ZNetScene.instance.Destroy(go);
        }

        // One frame lets the destruction take effect before the next test places anything.
        EngineHost.Frame();
    }

    /// <summary>
    /// Places a prefab at ground height on the x = -400 line by default. Items beside a parrot
    /// override x to sit at a set distance.
    /// </summary>
    private GameObject PlaceAt(string prefab, float z, float x = -400f)
    {
        return _world.Place(prefab, new Vector3(x, 0f, z));
    }

    [Fact]
    public void SpawnedParrotGetsTheTamingSettingsEffectsBreedingAndShoulderPerch()
    {
        // The three settings are changed before spawning and restored in finally, so the values
        // read at spawn are the ones set here.
        ConfigEntry<float> taming = Setting<float>("TamingTime"), pregnancy = Setting<float>("PregnancyDuration");
        ConfigEntry<int> maxNearby = Setting<int>("MaxParrotsNearby");
        (float oldTaming, float oldPregnancy, int oldMax) = (taming.Value, pregnancy.Value, maxNearby.Value);
        GameObject parrot = null;
        try
        {
            (taming.Value, pregnancy.Value, maxNearby.Value) = (45f, 900f, 7);
            // Spawned only after the settings change, so the components should carry 45, 900 and
            // 7.
            parrot = PlaceAt("PR_Parrot1", 0f);

            Tameable tameable = parrot.GetComponent<Tameable>();
            // Taming time follows the TamingTime setting, while the fed duration is expected to be
            // 600 whatever the config says. Parrots also become commandable.
            Assert.Equal((45f, 600f, true), (tameable.m_tamingTime, tameable.m_fedDuration, tameable.m_commandable));
            Assert.Equal(new[] { "fx_creature_tamed", "PR_SFX_Squawk" }, Names(tameable.m_tamedEffect));
            Assert.Equal(new[] { "fx_creature_tamed", "PR_SFX_Chirp" }, Names(tameable.m_sootheEffect));
            Assert.Equal(new[] { "vfx_boar_love", "PR_SFX_Chirp" }, Names(tameable.m_petEffect));
            // Single fails if the setup adds a second Procreation instead of configuring the one
            // present.
            Procreation procreation = Assert.Single(parrot.GetComponents<Procreation>());
            // Maximum creatures comes from MaxParrotsNearby (7) and pregnancy duration from
            // PregnancyDuration (900).
            Assert.Equal((7, 900f), (procreation.m_maxCreatures, procreation.m_pregnancyDuration));
            // The offspring is the registered PR_Parrot1 prefab itself, so a bred parrot is the
            // same creature.
            Assert.Same(ZNetScene.instance.GetPrefab("PR_Parrot1"), procreation.m_offspring);
            Assert.Equal(new[] { "vfx_boar_love" }, Names(procreation.m_loveEffects));
            Assert.Single(parrot.GetComponents<ShoulderParrot>());
        }
        finally
        {
            (taming.Value, pregnancy.Value, maxNearby.Value) = (oldTaming, oldPregnancy, oldMax);
            // Settings are restored before the parrot is removed; both run even if an assertion
            // failed.
            Remove(parrot);
        }
    }

    [Fact]
    public void TamedParrotHoverTextGainsTheShoulderKeyHints()
    {
        GameObject parrot = PlaceAt("PR_Parrot1", 5f);
        try
        {
            Tameable tameable = parrot.GetComponent<Tameable>();
            // An untamed parrot shows no shoulder key hints.
            Assert.DoesNotContain("Call Down", tameable.GetHoverText());

            tameable.Tame();
            // Once tamed, the hover text ends with both G hints: a short press calls down, a hold
            // perches.
            Assert.EndsWith("\n[<color=yellow><b>G</b></color>] Call Down  |  Hold [<color=yellow><b>G</b></color>] Perch on Shoulder", tameable.GetHoverText());

            // The private m_onShoulder flag is set directly to get the perched text without a real
            // mount. It is cleared again before the asserts, so a failing assert can't leave the
            // parrot marked as perched.
            WorldFixture.SetField(parrot.GetComponent<ShoulderParrot>(), "m_onShoulder", true);
            string perched = tameable.GetHoverText();
            WorldFixture.SetField(parrot.GetComponent<ShoulderParrot>(), "m_onShoulder", false);
            // While perched, the hint changes to Return to Flight and the call-down hint is gone.
            Assert.EndsWith("\n[<color=yellow><b>G</b></color>] Return to Flight", perched);
            Assert.DoesNotContain("Call Down", perched);
        }
        finally
        {
            Remove(parrot);
        }
    }

    [Fact]
    public void WithDebugLogsTheBreedingAuditLogsEachParrotOnceWithItsBlockedReason()
    {
        ConfigEntry<bool> breeding = Setting<bool>("BreedingEnabled");
        (bool oldBreeding, bool oldDebug) = (breeding.Value, RuntimeConfig.EnableParrotDebugLogs.Value);
        GameObject first = null, second = null;
        // Debug logs are switched on before any parrot exists, so the audit that runs at spawn is
        // captured.
        RuntimeConfig.EnableParrotDebugLogs.Value = true;
        try
        {
            // The log is cleared so that Single counts only lines produced by this parrot.
            _world.Log.Clear();
            first = PlaceAt("PR_Parrot1", 10f);
            // Several frames pass, and Single then proves each audit line is written once, not
            // once per frame.
            EngineHost.RunFrames(3);
            Assert.Single(_world.Log, line => line.Contains("[BreedingAudit] name=PR_Parrot1(Clone) level=1 tamed=False"));
            Assert.Single(_world.Log, line => line.Contains("[BreedingAudit] Procreation m_offspring=PR_Parrot1 m_maxCreatures="));
            // A freshly placed, untamed parrot finds no partner and reports "not tamed" as the
            // blocked reason.
            Assert.Single(_world.Log, line => line.Contains("partnerFound=False blockedReason=not tamed"));

            _world.Log.Clear();
            // With breeding off, a new parrot gets no Procreation. It is still audited once by
            // name, plus a warning naming the setting and Tameable.Awake.
            breeding.Value = false;
            second = PlaceAt("PR_Parrot1", 12f);
            Assert.Null(second.GetComponent<Procreation>());
            Assert.Single(_world.Log, line => line.Contains("[BreedingAudit] name=PR_Parrot1(Clone)"));
            // The expected log entry joins level, source and message with pipes.
            Assert.Contains("Warning|RenlaFen|[CalsafenParrots][BreedingAudit] hasProcreation=false reason=BreedingEnabled=false at Tameable.Awake", _world.Log);
        }
        finally
        {
            (breeding.Value, RuntimeConfig.EnableParrotDebugLogs.Value) = (oldBreeding, oldDebug);
            Remove(first, second);
        }
    }

    [Fact]
    public void CopyOfAParrotKeepsItsOwnProcreationWithBreedingOffAndItsOwnDrops()
    {
        ConfigEntry<bool> breeding = Setting<bool>("BreedingEnabled");
        bool oldBreeding = breeding.Value;
        GameObject source = PlaceAt("PR_Parrot1", 15f), kept = null, reused = null;
        try
        {
            Procreation own = source.GetComponent<Procreation>();
            (own.m_maxCreatures, own.m_pregnancyDuration, own.m_offspring) = (9, 77f, null);
            GameObject wood = ZNetScene.instance.GetPrefab("Wood");
            source.GetComponent<CharacterDrop>().m_drops = new() { new CharacterDrop.Drop { m_prefab = wood } };

            breeding.Value = false;
            // A copy made with breeding off is expected to keep the copied Procreation and drops
            // unchanged rather than have them replaced, removed or doubled.
            kept = Object.Instantiate(source, new Vector3(-400f, 0f, 17f), Quaternion.identity);
            EngineHost.Frame();
            Procreation untouched = Assert.Single(kept.GetComponents<Procreation>());
            Assert.Equal((9, 77f, null), (untouched.m_maxCreatures, untouched.m_pregnancyDuration, untouched.m_offspring));
            Assert.Same(wood, Assert.Single(kept.GetComponent<CharacterDrop>().m_drops).m_prefab);
            // The shoulder and flight components must not be added a second time to a copy that
            // already has them.
            Assert.Single(kept.GetComponents<ShoulderParrot>());
            Assert.Single(kept.GetComponents<ParrotFlightBehavior>());

            breeding.Value = true;
            // With breeding on, the copy's Procreation is reset to the configured values. No frame
            // runs before the asserts, so this happens during instantiation.
            reused = Object.Instantiate(source, new Vector3(-400f, 0f, 19f), Quaternion.identity);
            Procreation set = Assert.Single(reused.GetComponents<Procreation>());
            Assert.Equal((Setting<int>("MaxParrotsNearby").Value, "PR_Parrot1"), (set.m_maxCreatures, set.m_offspring.name));
        }
        finally
        {
            breeding.Value = oldBreeding;
            Remove(source, kept, reused);
        }
    }

    [Fact]
    public void SpawnedParrotIsAHarmlessFeatherDroppingAnimalWithParrotSoundsAnimatorAndFlight()
    {
        GameObject parrot = PlaceAt("PR_Parrot1", 20f);
        try
        {
            Humanoid humanoid = parrot.GetComponent<Humanoid>();
            // AnimalsVeg faction with no default items, so the parrot has nothing to attack with.
            Assert.Equal(Character.Faction.AnimalsVeg, humanoid.m_faction);
            Assert.Empty(humanoid.m_defaultItems);
            Assert.Equal(new[] { "PR_SFX_Hit", "vfx_HitSparks" }, Names(humanoid.m_hitEffects));
            Assert.Equal(new[] { "PR_SFX_Death", "vfx_boar_death" }, Names(humanoid.m_deathEffects));

            MonsterAI ai = parrot.GetComponent<MonsterAI>();
            // The parrot never hunts the player or attacks player objects, chases at most 1 m,
            // sees 10 m and alerts at 5 m.
            Assert.Equal((false, false, 1f, 10f, 5f), (ai.m_enableHuntPlayer, ai.m_attackPlayerObjects, ai.m_maxChaseDistance, ai.m_viewRange, ai.m_alertRange));
            Assert.Equal(new[] { "PR_SFX_Chirp" }, Names(ai.m_idleSound));
            Assert.Equal(8f, ai.m_idleSoundInterval);
            Assert.Equal(new[] { "PR_SFX_Squawk" }, Names(ai.m_alertedEffects));
            Assert.NotNull(ParrotRegistry.CachedAnimatorController);
            // The Visual child's Animator uses the exact cached controller instance.
            Assert.Same(ParrotRegistry.CachedAnimatorController, parrot.transform.Find("Visual").GetComponent<Animator>().runtimeAnimatorController);
            Assert.Single(parrot.GetComponents<ParrotFlightBehavior>());

            CharacterDrop.Drop feathers = Assert.Single(parrot.GetComponent<CharacterDrop>().m_drops);
            // The single drop is 2 to 4 Feathers, always dropped (chance 1).
            Assert.Equal(("Feathers", 2, 4, 1f), (feathers.m_prefab.name, feathers.m_amountMin, feathers.m_amountMax, feathers.m_chance));
        }
        finally
        {
            Remove(parrot);
        }
    }

    [Fact]
    public void LevelTwoParrotIsTintedGreenLevelThreeScarletAndLevelOneKeepsItsColour()
    {
        GameObject prefab = ZNetScene.instance.GetPrefab("PR_Parrot1");
        Color[] tints = new Color[3];
        bool[] tinted = new bool[3];
        for (int level = 1; level <= 3; level++)
        {
            GameObject parrot = Object.Instantiate(prefab, new Vector3(-400f, 0f, 25f + level), Quaternion.identity);
            // The level is set after instantiation, and a frame then lets the tint be applied.
            parrot.GetComponent<Character>().SetLevel(level);
            EngineHost.Frame();
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            parrot.transform.Find("Visual").GetComponent<SkinnedMeshRenderer>().GetPropertyBlock(block);
            (tints[level - 1], tinted[level - 1]) = (block.GetColor(ColorId), !block.isEmpty);
            Remove(parrot);
        }

        Assert.Equal(new[] { false, true, true }, tinted);
        // tints[1] is level 2 and tints[2] is level 3.
        Assert.Equal(new Color(0.4f, 0.85f, 0.3f, 1f), tints[1]);
        Assert.Equal(new Color(0.9f, 0.15f, 0.1f, 1f), tints[2]);
    }

    [Fact]
    public void HungryParrotEatsTheClosestFoodButAFlyingOneFindsNone()
    {
        GameObject parrot = PlaceAt("PR_Parrot1", 40f);
        // Six seconds pass before any food is placed, and the consume list must be filled by then.
        EngineHost.RunSeconds(6f);
        Assert.NotEmpty(parrot.GetComponent<MonsterAI>().m_consumeItems);
        // Wood lies 1 m from the parrot, Raspberry 3 m and Blueberries 4.5 m along x. Wood is not
        // food, so Raspberry is the closest food.
        GameObject wood = PlaceAt("Wood", 40f, -401f), berry = PlaceAt("Raspberry", 40f, -403f), far = PlaceAt("Blueberries", 40f, -404.5f);
        try
        {
            foreach (GameObject item in new[] { wood, berry, far })
            {
                // Each item is pinned to ground height at z = 40 and its Rigidbody put to sleep,
                // so the distances above hold when the search runs.
                item.transform.position = new Vector3(item.transform.position.x, 0f, 40f);
                item.GetComponent<Rigidbody>().Sleep();
            }

            Character character = parrot.GetComponent<Character>();
            // While m_flying is set, a 5 m search returns nothing even though two foods are in
            // range. The flag is cleared before time runs.
            character.m_flying = true;
            Assert.Null(FindFood.Invoke(parrot.GetComponent<MonsterAI>(), new object[] { 5f }));
            character.m_flying = false;

            EngineHost.RunSeconds(10f);
            // A destroyed Unity object compares equal to null, so this checks the Raspberry was
            // eaten.
            Assert.True(berry == null, "the closest food is eaten");
            Assert.True(far != null && wood != null, "the farther food and the non-food stay");
            // Eating the berry leaves the parrot no longer hungry.
            Assert.False(parrot.GetComponent<Tameable>().IsHungry());
        }
        finally
        {
            Remove(parrot, wood, berry, far);
        }
    }

    [Fact]
    public void NonParrotCreatureIsUntouched()
    {
        GameObject boar = PlaceAt("Boar", 50f);
        GameObject berry = PlaceAt("Raspberry", 50f, -401f);
        try
        {
            Humanoid humanoid = boar.GetComponent<Humanoid>();
            Tameable tameable = boar.GetComponent<Tameable>();
            Assert.Equal(Character.Faction.ForestMonsters, humanoid.m_faction);
            Assert.Empty(humanoid.m_hitEffects.m_effectPrefabs);
            Assert.Equal(new[] { "sfx_boar_death", "vfx_boar_death" }, Names(humanoid.m_deathEffects));
            // Taming time, fed duration and commandable flag keep the boar's own values.
            Assert.Equal((1800f, 30f, false), (tameable.m_tamingTime, tameable.m_fedDuration, tameable.m_commandable));
            Assert.Equal(new[] { "fx_creature_tamed" }, Names(tameable.m_tamedEffect));
            Assert.Null(boar.GetComponent<Procreation>());
            Assert.Null(boar.GetComponent<ShoulderParrot>());
            Assert.Null(boar.GetComponent<ParrotFlightBehavior>());
            Assert.Empty(boar.GetComponent<CharacterDrop>().m_drops);
            Assert.Empty(Names(boar.GetComponent<MonsterAI>().m_idleSound));

            tameable.Tame();
            // Even tamed, a boar gets no shoulder hints.
            Assert.DoesNotContain("Call Down", tameable.GetHoverText());

            MonsterAI ai = boar.GetComponent<MonsterAI>();
            // Raspberry is added to the boar's food list. Then, with m_flying set, the search
            // still returns the berry, so the flying rule applies only to parrots.
            ai.m_consumeItems.Add(ZNetScene.instance.GetPrefab("Raspberry").GetComponent<ItemDrop>());
            boar.GetComponent<Character>().m_flying = true;
            Assert.Same(berry.GetComponent<ItemDrop>(), FindFood.Invoke(ai, new object[] { 5f }));
        }
        finally
        {
            Remove(boar, berry);
        }
    }
}
