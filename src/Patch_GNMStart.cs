using HarmonyLib;

// Registers our network prefabs right after GameNetworkManager.Start.
namespace HatHunt
{
    [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.Start))]
    static class Patch_GNMStart
    {
        /// <summary>
        /// Register does nothing until the network config exists, and it runs only once.
        /// </summary>
        static void Postfix() => NetPrefabs.Register();
    }
}
