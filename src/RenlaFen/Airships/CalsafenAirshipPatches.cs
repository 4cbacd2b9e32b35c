/*
 * Two Harmony patches for the vehicles. One runs after every Piece.Awake. For objects whose name,
 * with "(Clone)" stripped, is exactly one of four vehicle names, it marks the root ZNetView
 * persistent and of default type and stores it in the piece's private m_nview. If the root has no
 * ZNetView it logs an error and leaves the piece unchanged. The other runs before
 * Player.SetControls and clears the attack, secondary attack, jump and dodge inputs while the
 * player's doodad controller is the airship pilot.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace RenlaFen.Airships
{
    [HarmonyPatch(typeof(Piece), "Awake")]
    internal static class CalsafenAirshipPieceAwakePatch
    {
        private static readonly string[] AirshipPrefabNames =
        {
            "Calsafen_AirShipOne",
            "Calsafen_AirShipTwo",
            "Calsafen_AirShipThree",
            "Calsafen_MagicBroom",
        };

        /// <summary>
        /// Gives write access to the private m_nview field of Piece.
        /// </summary>
        private static readonly AccessTools.FieldRef<Piece, ZNetView> PieceNviewRef = AccessTools.FieldRefAccess<Piece, ZNetView>("m_nview");

        private static void Postfix(Piece __instance)
        {
            if (__instance == null)
                return;

            var gameObject = __instance.gameObject;
            var prefabName = NormalizeCloneName(gameObject.name);
            // Exact, case-sensitive match only; suffixed or renamed variants are not treated as
            // vehicles here.
            if (!IsCalsafenAirship(prefabName))
                return;

            var nview = gameObject.GetComponent<ZNetView>();
            if (nview == null)
            {
                Debug.LogError($"[CalsafenAirships] INVALID VEHICLE BUILD PATH - missing root ZNetView root='{gameObject.name}' prefab='{prefabName}' pos={gameObject.transform.position}");
                return;
            }

            nview.m_persistent = true;
            nview.m_type = ZDO.ObjectType.Default;
            PieceNviewRef(__instance) = nview;

            bool hasZdo = nview.IsValid() && nview.GetZDO() != null;
            CalsafenAirshipDebug.Log($"[CalsafenAirships] Build path network root='{gameObject.name}' prefab='{prefabName}' addedZNetView=False znet=True zdo={hasZdo} persistent={nview.m_persistent} type={nview.m_type} pos={gameObject.transform.position}");
        }

        private static bool IsCalsafenAirship(string name)
        {
            foreach (var prefabName in AirshipPrefabNames)
            {
                if (name == prefabName)
                    return true;
            }

            return false;
        }

        private static string NormalizeCloneName(string name)
        {
            return name.EndsWith("(Clone)") ? name.Substring(0, name.Length - "(Clone)".Length) : name;
        }
    }

    [HarmonyPatch(typeof(Player), "SetControls")]
    internal static class CalsafenAirshipPlayerSetControlsPatch
    {
        /// <summary>
        /// The inputs are ref parameters, so setting them false here means the original method
        /// receives them cleared.
        /// </summary>
        private static void Prefix(Player __instance, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool jump, ref bool dodge)
        {
            if (__instance == null || __instance.GetDoodadController() is not CalsafenAirshipControlsPilot)
                return;

            attack = false;
            attackHold = false;
            secondaryAttack = false;
            secondaryAttackHold = false;
            jump = false;
            dodge = false;
        }
    }
}
