using HarmonyLib;
using Unity.Netcode;

// Tells the rack spawner on the host when an unlockable is returned from storage.
namespace HatHunt
{
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ReturnUnlockableFromStorageServerRpc))]
    static class Patch_ReturnFromStorage
    {
        /// <summary>
        /// Runs on every peer that calls the RPC, but only the host reacts. Exceptions are
        /// logged and swallowed so the game's call still completes.
        /// </summary>
        static void Postfix(int unlockableID)
        {
            try { if (HatNet.IsHost) RackSpawner.OnRetrievedOnServer(unlockableID); }
            catch (System.Exception e) { Plugin.Log.LogError("rack: " + e); }
        }
    }
}
