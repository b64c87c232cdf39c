using Unity.Netcode;
using UnityEngine;

namespace HatHunt
{
    // Keeps one Hat Rack on the ship (host only): spawned when none is there, at HatRackSpot or
    // beside the terminal, and brought back from storage by the terminal's `rack`. The prefab's
    // AutoParentToShip parents the spawned rack to the ship.
    public static class RackSpawner
    {
        /// <summary>
        /// Set once the ship's unlockables have loaded this round, so a spawn never comes before a
        /// saved rack is back in place.
        /// </summary>
        static bool loaded;
        /// <summary>
        /// Set by the load. The next frame's FastTick checks, once the loaded objects stand.
        /// </summary>
        static bool pending;

        public static void OnNewRound()
        {
            loaded = false;
            pending = false;
        }

        public static void OnUnlockablesLoaded()
        {
            loaded = true;
            pending = true;
        }

        public static void OnRetrievedOnServer(int unlockableID)
        {
            if (unlockableID == NetPrefabs.RackUnlockableId) Ensure();
        }

        /// <summary>
        /// The terminal's answer to `rack`. Without a rack on the ship it asks the game to take the
        /// rack out of storage; on the host the patch on that call then spawns it.
        /// </summary>
        public static string Retrieve()
        {
            var sor = StartOfRound.Instance;
            if (sor == null || NetPrefabs.RackPrefab == null || NetPrefabs.RackUnlockableId < 0) return "The hat rack isn't available.";
            if (Find() != null) return "The hat rack is already on the ship.";
            sor.ReturnUnlockableFromStorageServerRpc(NetPrefabs.RackUnlockableId);
            // A client's request is answered by the host, so its rack arrives a little later.
            return Find() != null ? "The hat rack is back on the ship." : "The hat rack is on its way to the ship.";
        }

        public static void FastTick()
        {
            if (!pending) return;
            pending = false;
            Ensure();
        }

        /// <summary>
        /// Once a second, so a rack that went missing comes back, unless it was put in storage.
        /// </summary>
        public static void Tick()
        {
            if (loaded) Ensure();
        }

        // The prefab lies under an inactive holder, so only a live rack is found.
        static HatRack Find() => HatRack.Instance != null ? HatRack.Instance : Object.FindObjectOfType<HatRack>();

        static void Ensure()
        {
            var sor = StartOfRound.Instance;
            if (!HatNet.IsHost || sor == null || NetPrefabs.RackPrefab == null || NetPrefabs.RackUnlockable == null || Find() != null) return;
            if (NetPrefabs.RackUnlockable.inStorage) return;
            Transform ship = sor.elevatorTransform;
            Spot(sor, out Vector3 local, out float yaw);
            var go = Object.Instantiate(NetPrefabs.RackPrefab, ship.TransformPoint(local), ship.rotation * Quaternion.Euler(0f, yaw, 0f));
            go.GetComponent<NetworkObject>().Spawn();
            Plugin.Log.LogInfo("HatHunt: set up the hat rack on the ship at " + local);
        }

        /// <summary>
        /// HatRackSpot ("x,y,z,yaw" in the ship's frame, invariant culture) when it reads as one.
        /// Otherwise RackScale to the terminal's right, facing its way, set down on the floor
        /// found within RackHalfHeight above or below.
        /// </summary>
        static void Spot(StartOfRound sor, out Vector3 local, out float yaw)
        {
            Transform ship = sor.elevatorTransform;
            if (HatBooth.TryParse(Plugin.CfgRackSpot.Value, out local, out yaw)) return;
            var term = Object.FindObjectOfType<Terminal>();
            Vector3 at = term != null ? term.transform.position + term.transform.right * NetPrefabs.RackScale : ship.position;
            if (Physics.Raycast(at + Vector3.up * NetPrefabs.RackHalfHeight, Vector3.down, out RaycastHit hit, NetPrefabs.RackHalfHeight * 2f,
                                sor.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                at = hit.point;
            local = ship.InverseTransformPoint(at);
            yaw = term != null ? term.transform.eulerAngles.y - ship.eulerAngles.y : 0f;
        }
    }
}
