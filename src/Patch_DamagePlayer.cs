/*
 * Scales the damage a local living player takes by the worn hat's stats before the game applies
 * it.
 */
using HarmonyLib;
using GameNetcodeStuff;
using UnityEngine;

namespace HatHunt
{
    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.DamagePlayer))]
    static class Patch_DamagePlayer
    {
        static void Prefix(PlayerControllerB __instance, ref int damageNumber, CauseOfDeath causeOfDeath, bool fallDamage)
        {
            if (HatManager.Instance == null || damageNumber <= 0 || !HatManager.IsLocalAlive(__instance)) return;
            var s = HatManager.Instance.Stats;
            float f = damageNumber * s.Damage;
            if (fallDamage || causeOfDeath == CauseOfDeath.Gravity) f *= s.Fall;
            // With damage 20, Damage 0.5 and Fall 0.5, a fall gives 20 * 0.5 * 0.5 = 5; the result
            // is rounded and never below 0.
            damageNumber = Mathf.Max(0, Mathf.RoundToInt(f));
        }
    }
}
