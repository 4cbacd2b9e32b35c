// Replacement for Jotunn's plug-in class and its game hooks, written from its callers (see README).
using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;

namespace Jotunn
{
    /// <summary>
    /// Loaded by BepInEx before the plug-ins that depend on it. Awake hooks the game's data coming
    /// up; OnDestroy unhooks it and forgets what the plug-ins added (taking it back out of the
    /// running game), so a fresh load starts clean.
    /// </summary>
    [BepInPlugin(ModGuid, "Jotunn", "2.0.0")]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";

        internal static readonly ManualLogSource Log = new ManualLogSource("Jotunn");

        private Harmony _harmony;

        private void Awake()
        {
            _harmony = new Harmony(ModGuid);
            _harmony.PatchAll(typeof(Main).Assembly);
        }

        private void OnDestroy()
        {
            _harmony?.UnpatchSelf();
            _harmony = null;
            PieceManager.Reset();
            ItemManager.Reset();
            PrefabManager.Reset();
            CreatureManager.Reset();
            LocalizationManager.Reset();
            CommandManager.Reset();
            AssetManager.Reset();
            GameData.Reset();
        }
    }

    /// <summary>A world's (or the menu's) ObjectDB woke: items and recipes, then pieces.</summary>
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDBAwakePatch
    {
        private static void Postfix(ObjectDB __instance)
        {
            if (!GameData.IsReady(__instance))
            {
                return;
            }
            GameData.Reset();
            ItemManager.Instance.ApplyTo(__instance);
            PieceManager.Instance.ApplyTo(__instance);
        }
    }

    /// <summary>The main menu's ObjectDB copied the game's items: add ours (again) and tell the plug-ins.</summary>
    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class ObjectDBCopyOtherDBPatch
    {
        private static void Postfix(ObjectDB __instance)
        {
            GameData.Reset();
            ItemManager.Instance.ApplyTo(__instance);
            ItemManager.RaiseItemsRegisteredFejd();
        }
    }

    /// <summary>
    /// ZNetScene woke (after ObjectDB): every added prefab goes in, then items and pieces are
    /// applied again so crafting stations (ZNetScene prefabs) resolve.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetSceneAwakePatch
    {
        private static void Postfix(ZNetScene __instance)
        {
            PrefabManager.Instance.RegisterAll(__instance);
            if (GameData.IsReady(ObjectDB.instance))
            {
                ItemManager.Instance.ApplyTo(ObjectDB.instance);
                PieceManager.Instance.ApplyTo(ObjectDB.instance);
            }
            PrefabManager.RaisePrefabsRegistered();
        }
    }

    [HarmonyPatch(typeof(Localization), "SetupLanguage")]
    internal static class LocalizationSetupLanguagePatch
    {
        private static void Postfix(Localization __instance, string language)
        {
            LocalizationManager.Instance.PassOn(__instance, language);
        }
    }

    /// <summary>A line naming one of Jotunn's console commands runs it instead of the game's command.</summary>
    [HarmonyPatch(typeof(Terminal), "TryRunCommand")]
    internal static class TerminalTryRunCommandPatch
    {
        private static bool Prefix(string text)
        {
            return !CommandManager.Instance.TryRun(text);
        }
    }
}

namespace Jotunn.Utils
{
    internal static class Events
    {
        /// <summary>Calls each listener; one that throws is logged and the rest still run.</summary>
        internal static void Raise(Action handlers, string name)
        {
            if (handlers == null)
            {
                return;
            }
            foreach (Action handler in handlers.GetInvocationList())
            {
                try
                {
                    handler();
                }
                catch (Exception ex)
                {
                    Main.Log.LogError($"A handler of {name} failed: {ex}");
                }
            }
        }
    }
}

namespace Jotunn.Extensions
{
    internal static class ObjectExtensions
    {
        /// <summary>Null for a destroyed Unity object too, so "?." chains are safe.</summary>
        internal static T OrNull<T>(this T obj) where T : UnityEngine.Object
        {
            return obj != null ? obj : null;
        }
    }
}
