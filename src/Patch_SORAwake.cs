using HarmonyLib;

// When StartOfRound wakes: reset the rack spawner and add our items and the Hat Rack to the
// game's lists.
namespace HatHunt
{
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.Awake))]
    static class Patch_SORAwake
    {
        static void Postfix(StartOfRound __instance)
        {
            // Reset comes first. AddToGameLists skips entries already present, so repeated wakes
            // are harmless.
            RackSpawner.OnNewRound();
            NetPrefabs.AddToGameLists(__instance);
        }
    }
}
