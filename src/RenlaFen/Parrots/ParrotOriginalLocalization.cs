/*
 * Supplies English text for the parrot tokens and pushes it into whichever localization system is
 * present: Jotunn's LocalizationManager, the game's Localization class, or both. Each token
 * appears twice in the table, once with and once without a leading "$". Register is the single
 * entry point. It is called directly, and again through the Harmony postfix below each time the
 * game runs SetupLanguage or LoadLanguages. It stops doing work once one attempt succeeds. Both
 * backends are reached through reflection, so neither is needed at compile time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace RenlaFen.Parrots
{
    internal static class ParrotOriginalLocalization
    {
        /// <summary>
        /// Set only after at least one backend accepted the words. It stays false after a failed
        /// attempt, so a later language setup call tries again.
        /// </summary>
        private static bool s_registered;
        /// <summary>
        /// Re-entry guard that is true only while Register is running, so a nested call made during
        /// registration returns at once instead of recursing.
        /// </summary>
        private static bool s_registering;
        private static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            { "$enemy_parrot1", "Blue-and-Yellow Macaw" },
            { "enemy_parrot1", "Blue-and-Yellow Macaw" },
            { "$item_parrotegg", "Parrot Egg" },
            { "item_parrotegg", "Parrot Egg" },
            { "$item_parrotegg_desc", "A warm parrot egg." },
            { "item_parrotegg_desc", "A warm parrot egg." },
            { "$parrot_hatching", "Hatching" },
            { "parrot_hatching", "Hatching" },
            { "$parrot_whistle", "You whistle for your parrot" },
            { "parrot_whistle", "You whistle for your parrot" },
            { "$parrot_call_shoulder", "You call your parrot to your shoulder" },
            { "parrot_call_shoulder", "You call your parrot to your shoulder" },
            { "$parrot_perched", "Parrot perched on shoulder" },
            { "parrot_perched", "Parrot perched on shoulder" },
            { "$parrot_dismount", "Dismount" },
            { "parrot_dismount", "Dismount" },
            { "$parrot_call_down", "Call down" },
            { "parrot_call_down", "Call down" },
            { "$parrot_shoulder", "Shoulder" },
            { "parrot_shoulder", "Shoulder" },
            { "$parrot_hold", "Hold" },
            { "parrot_hold", "Hold" }
        };

        /// <summary>
        /// When called from the postfix, localizationInstance is the game's Localization object.
        /// Null makes the Valheim path look up the static instance itself.
        /// </summary>
        internal static void Register(object localizationInstance = null)
        {
            if (s_registered || s_registering)
            {
                return;
            }

            s_registering = true;
            try
            {
                // The non-short-circuit | runs both backends even when Jotunn succeeds, so the
                // game's own table also gets the words. Registration counts as done if either one
                // returned true.
                var registered = TryRegisterJotunn() | TryRegisterValheimLocalization(localizationInstance);
                if (registered)
                {
                    s_registered = true;
                    ParrotDebugLog.Info(ParrotsPlugin.ParrotsLogger, "[CalsafenParrots] Parrot egg localization registered.");
                }
            }
            finally
            {
                // Cleared in finally so an exception from reflection or logging cannot leave the
                // guard set and block every later call.
                s_registering = false;
            }
        }

        /// <summary>
        /// Finds Jotunn's manager by assembly-qualified name, then tries each public AddTranslation
        /// overload until one with a usable parameter shape is invoked. Returns false if Jotunn
        /// isn't loaded or no overload fits.
        /// </summary>
        private static bool TryRegisterJotunn()
        {
            try
            {
                var managerType = Type.GetType("Jotunn.Managers.LocalizationManager, Jotunn");
                var instance = managerType?.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
                if (instance == null)
                {
                    return false;
                }

                foreach (var method in managerType.GetMethods(BindingFlags.Instance | BindingFlags.Public).Where(m => m.Name == "AddTranslation"))
                {
                    var parameters = method.GetParameters();
                    try
                    {
                        // Whole-dictionary overload: the full table is passed in one call under
                        // the language name "English".
                        if (parameters.Length == 2 && parameters[0].ParameterType == typeof(string) && typeof(IDictionary<string, string>).IsAssignableFrom(parameters[1].ParameterType))
                        {
                            method.Invoke(instance, new object[] { "English", English });
                            return true;
                        }

                        if (parameters.Length == 2 && parameters[0].ParameterType == typeof(string) && parameters[1].ParameterType == typeof(Dictionary<string, string>))
                        {
                            method.Invoke(instance, new object[] { "English", English });
                            return true;
                        }

                        // Per-entry overload: one call per key, so all 22 entries (11 tokens, each
                        // in its $ and bare form) are sent.
                        if (parameters.Length == 3 && parameters[0].ParameterType == typeof(string) && parameters[1].ParameterType == typeof(string) && parameters[2].ParameterType == typeof(string))
                        {
                            foreach (var entry in English)
                            {
                                method.Invoke(instance, new object[] { "English", entry.Key, entry.Value });
                            }
                            return true;
                        }
                    }
                    catch
                    {
                        // Jotunn has multiple overload shapes across versions; try the next compatible one.
                    }
                }
            }
            catch (Exception exception)
            {
                ParrotsPlugin.ParrotsLogger?.LogWarning("[CalsafenParrots] Jotunn localization registration failed: " + exception.Message);
            }

            return false;
        }

        /// <summary>
        /// Uses the passed instance and its runtime type when one is given. Otherwise it resolves a
        /// type named Localization and reads a public static field, then a property, named
        /// instance.
        /// </summary>
        private static bool TryRegisterValheimLocalization(object localizationInstance)
        {
            try
            {
                var localizationType = localizationInstance?.GetType() ?? AccessTools.TypeByName("Localization");
                var instance = localizationInstance ?? localizationType?.GetField("instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null) ?? localizationType?.GetProperty("instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
                if (localizationType == null || instance == null)
                {
                    return false;
                }

                var addWord = localizationType.GetMethod("AddWord", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                if (addWord != null)
                {
                    foreach (var entry in English)
                    {
                        // Strips one leading $, so "$parrot_hold" and "parrot_hold" both become
                        // AddWord("parrot_hold", "Hold"). Each bare key is therefore passed twice
                        // with the same text.
                        var key = entry.Key.StartsWith("$", StringComparison.Ordinal) ? entry.Key.Substring(1) : entry.Key;
                        addWord.Invoke(instance, new object[] { key, entry.Value });
                    }
                    // Returns true once AddWord exists and every entry has been passed, without
                    // checking what AddWord did with them. If AddWord is missing, the code falls
                    // through to false.
                    return true;
                }
            }
            catch (Exception exception)
            {
                ParrotsPlugin.ParrotsLogger?.LogWarning("[CalsafenParrots] Valheim localization registration failed: " + exception.Message);
            }

            return false;
        }
    }

    [HarmonyPatch]
    internal static class ParrotLocalizationRuntimePatch
    {
        /// <summary>
        /// Yields zero, one or two targets depending on which of SetupLanguage and LoadLanguages
        /// exist on the Localization type, so the patch tolerates either one being absent.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            var localization = AccessTools.TypeByName("Localization");
            if (localization == null)
            {
                yield break;
            }

            var setupLanguage = AccessTools.Method(localization, "SetupLanguage");
            if (setupLanguage != null)
            {
                yield return setupLanguage;
            }

            var loadLanguages = AccessTools.Method(localization, "LoadLanguages");
            if (loadLanguages != null)
            {
                yield return loadLanguages;
            }
        }

        /// <summary>
        /// __instance is the Localization object the patched method ran on, or null if that method
        /// is static. It is handed to Register for the Valheim path.
        /// </summary>
        private static void Postfix(object __instance)
        {
            ParrotOriginalLocalization.Register(__instance);
        }
    }
}
