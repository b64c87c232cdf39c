using HarmonyLib;

// Lets the rack spawner react once the ship's unlockables have been loaded.
namespace HatHunt
{
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.LoadUnlockables))]
    static class Patch_LoadUnlockables
    {
        /// <summary>
        /// Runs after the game's own loading, so saved unlockables are already in place.
        /// </summary>
        static void Postfix() => RackSpawner.OnUnlockablesLoaded();
    }
}
