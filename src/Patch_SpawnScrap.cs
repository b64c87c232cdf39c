using HarmonyLib;
using System;

// After each scrap spawn pass, let the host react to the freshly spawned scrap.
namespace HatHunt
{
    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SpawnScrapInLevel))]
    static class Patch_SpawnScrap
    {
        static void Postfix()
        {
            // Errors are logged and never rethrown, so a failure here doesn't break the game's
            // scrap spawning.
            try { if (HatManager.Instance != null) HatManager.Instance.Host_OnScrapSpawned(); }
            catch (Exception e) { Plugin.Log.LogError("HatHunt scrap marking failed: " + e); }
        }
    }
}
