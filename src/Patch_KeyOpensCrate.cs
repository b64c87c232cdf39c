/*
 * Replaces a Key's use when its owner aims at a spawned crate that nobody holds: it sends the
 * crate's id to the host, despawns the key and shows a message; otherwise the game's own key logic
 * runs.
 */
using System;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace HatHunt
{
    // Left-click with a held Key near a sealed crate requests the host to open it.
    [HarmonyPatch(typeof(KeyItem), nameof(KeyItem.ItemActivate))]
    static class Patch_KeyOpensCrate
    {
        static bool Prefix(KeyItem __instance, bool buttonDown)
        {
            try
            {
                if (!buttonDown || !__instance.IsOwner || __instance.playerHeldBy == null ||
                    __instance.playerHeldBy.gameplayCamera == null) return true;
                var cam = __instance.playerHeldBy.gameplayCamera.transform;
                // All layers within 3 units, triggers included, sorted nearest first so the loop
                // can stop at the first solid surface.
                var hits = Physics.RaycastAll(new Ray(cam.position, cam.forward), 3f, ~0, QueryTriggerInteraction.Collide);
                Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));

                foreach (var hit in hits)
                {
                    // Skips colliders under the holding player's own transform.
                    if (hit.collider == null || hit.collider.transform.IsChildOf(__instance.playerHeldBy.transform)) continue;
                    var crate = hit.collider.GetComponentInParent<CrateItem>();
                    if (crate != null && !crate.isHeld && crate.NetworkObject != null && crate.NetworkObject.IsSpawned)
                    {
                        ulong id = crate.NetworkObjectId;
                        HatNet.ToHost(HatNet.MsgOpenCrate, HatNet.Build(w => w.Write(id)));
                        // The key is despawned right after the request, and returning false skips
                        // the original ItemActivate.
                        __instance.playerHeldBy.DespawnHeldObject();
                        HatInteraction.Flash("*click*  The lock gives way...", 2f);
                        return false;
                    }
                    if (!hit.collider.isTrigger) break; // opaque geometry between you and it
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("key->crate: " + e.Message); }
            // Reached when nothing matched or an exception was logged, so the key behaves as
            // usual.
            return true;
        }
    }
}
