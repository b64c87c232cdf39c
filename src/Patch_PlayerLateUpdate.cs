/*
 * Records the sprint meter before PlayerControllerB's LateUpdate and Update and hands that old
 * value to HatManager after each, so the hat can reshape how far the meter moved during that call.
 * Before Update it also applies the hat's field overrides, and after Update it runs regeneration.
 */
using HarmonyLib;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace HatHunt
{
    // Adjusts the local player's sprint meter for the worn hat after LateUpdate.
    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.LateUpdate))]
    static class Patch_PlayerLateUpdate
    {
        static void Prefix(PlayerControllerB __instance, out float __state)
        {
            // Harmony passes __state from Prefix to Postfix of the same call, so Postfix sees the
            // meter as it was before the original ran.
            __state = __instance.sprintMeter;
        }

        static void Postfix(PlayerControllerB __instance, float __state)
        {
            if (HatManager.Instance == null || !HatManager.IsLocalAlive(__instance)) return;
            HatManager.Instance.AdjustSprint(__instance, __state);
        }
    }

    // Applies the worn hat's effects around PlayerControllerB.Update: field overrides before,
    // sprint adjustment and regeneration after.
    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.Update))]
    static class Patch_PlayerUpdate
    {
        static void Prefix(PlayerControllerB __instance, out float __state)
        {
            __state = __instance.sprintMeter;
            // The field overrides check only isPlayerControlled, while both postfixes use
            // IsLocalAlive.
            if (HatManager.Instance != null && __instance == HatManager.LocalPlayer && __instance.isPlayerControlled)
                HatManager.Instance.ApplyFields(__instance);
        }

        static void Postfix(PlayerControllerB __instance, float __state)
        {
            if (HatManager.Instance == null || !HatManager.IsLocalAlive(__instance)) return;
            HatManager.Instance.AdjustSprint(__instance, __state);
            HatManager.Instance.TickRegen(__instance);
        }
    }
}
