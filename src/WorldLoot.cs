/*
 * Host-side spawning and network sync for custom hat and crate items, plus level-start loot and
 * crate opening. The host instantiates prefabs through Spawn, records each item's kind, key or
 * crate type and flags in ItemData.ById, and broadcasts the entry. Late joiners get the whole
 * pruned table through Host_SyncTo, and clients apply entries in Client_OnItemData to matching
 * spawned objects. Claim, drop and crate-open requests are resolved on the host. Opening despawns
 * the crate, rolls a hat with the opener's fortune, then spawns it after a delay and announces it
 * in chat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using Unity.Netcode;

namespace HatHunt
{
    public static class WorldLoot
    {
        /// <summary>
        /// Read from HatManager.Instance on every use, so HatManager must exist before any roll;
        /// all rolls here share that one generator.
        /// </summary>
        static System.Random Rng => HatManager.Instance.Rng;

        // ------------------------------------------------------------------
        // Values. Scrap value bands per hat rarity and a fixed value per
        // crate type.
        // ------------------------------------------------------------------

        static readonly int[][] HatValue = new[]
        {
            new[] { 15, 30 }, new[] { 30, 55 }, new[] { 60, 100 }, new[] { 110, 170 }, new[] { 200, 300 }
        };
        /// <summary>
        /// Indexed by (int)CrateType: Scavenger 18, Otaku 26, Wig 26, Golden 40.
        /// </summary>
        static readonly int[] CrateValue = { 18, 26, 26, 40 };

        public static int ValueFor(HatKey k)
        {
            var band = HatValue[(int)k.Rarity];
            // Next excludes its upper bound, so the +1 makes the band inclusive; a Rare key yields
            // 60 to 100.
            return Rng.Next(band[0], band[1] + 1);
        }

        // ------------------------------------------------------------------
        // Spawning (host only)
        // ------------------------------------------------------------------

        static GrabbableObject Spawn(GameObject prefab, Vector3 pos, Quaternion rot, int value, bool inFactory)
        {
            // Null propagates to callers, which all check for it.
            if (prefab == null) return null;
            var parent = RoundManager.Instance != null ? RoundManager.Instance.spawnedScrapContainer : null;
            // Parented to the round's scrap container when one exists, otherwise left at scene
            // root.
            var go = parent != null
                ? UnityEngine.Object.Instantiate(prefab, pos, rot, parent)
                : UnityEngine.Object.Instantiate(prefab, pos, rot);
            go.SetActive(true);
            var g = go.GetComponent<GrabbableObject>();
            g.fallTime = 0f;
            g.isInFactory = inFactory;
            g.scrapValue = value;
            var no = go.GetComponent<NetworkObject>();
            // Network spawn comes before SetScrapValue and the value RPC, which pass the
            // NetworkObject reference to clients.
            no.Spawn(destroyWithScene: false);
            g.SetScrapValue(value);
            // A failure here is only logged at debug level, so the item still counts as spawned
            // and is returned.
            try { if (RoundManager.Instance != null) RoundManager.Instance.SyncScrapValuesClientRpc(new NetworkObjectReference[] { no }, new[] { value }); }
            catch (Exception e) { Plugin.Log.LogDebug("value sync: " + e.Message); }
            return g;
        }

        // Spawns a hat with a given key; a value of zero or less rolls one
        // from the rarity band.
        public static HatItem Host_SpawnHat(HatKey key, Vector3 pos, bool inFactory, int value = -1)
        {
            // Non-host callers or a missing prefab get null and nothing spawns.
            if (!HatNet.IsHost || NetPrefabs.HatPrefab == null) return null;
            Registry.ItemId(key);
            // Random yaw from 0 to 360 degrees. If the prefab's component is not a HatItem, the
            // cast yields null and registration is skipped.
            var g = Spawn(NetPrefabs.HatPrefab, pos, Quaternion.Euler(0f, (float)Rng.NextDouble() * 360f, 0f),
                          value > 0 ? value : ValueFor(key), inFactory) as HatItem;
            if (g != null) Host_Register(g, key);
            return g;
        }

        public static CrateItem Host_SpawnCrate(CrateType t, Vector3 pos, bool inFactory)
        {
            if (!HatNet.IsHost || NetPrefabs.CratePrefab == null) return null;
            // Crates have a fixed value per type, with no random band.
            var g = Spawn(NetPrefabs.CratePrefab, pos, Quaternion.Euler(0f, (float)Rng.NextDouble() * 360f, 0f),
                          CrateValue[(int)t], inFactory) as CrateItem;
            if (g != null) Host_Register(g, t);
            return g;
        }

        // A real vanilla key, taken from the game's own item list.
        public static GrabbableObject Host_SpawnVanillaKey(Vector3 pos, bool inFactory)
        {
            var startOfRound = StartOfRound.Instance;
            if (!HatNet.IsHost || startOfRound == null || startOfRound.allItemsList == null) return null;
            // Picks the first catalogue entry whose prefab carries a KeyItem component.
            var item = startOfRound.allItemsList.itemsList.FirstOrDefault(i =>
                i != null && i.spawnPrefab != null && i.spawnPrefab.GetComponent<KeyItem>() != null);
            if (item == null) { Plugin.Log.LogWarning("HatHunt: vanilla Key item not found."); return null; }
            // Value is floored at 1, so a catalogue minimum of 0 still gives a key worth 1.
            return Spawn(item.spawnPrefab, pos, Quaternion.identity, Mathf.Max(1, item.minValue), inFactory);
        }

        public static void Host_Register(HatItem g, HatKey key)
        {
            // The key is applied locally even when not host or not yet spawned; only the table
            // entry and broadcast need a spawned host object.
            g.SetKey(key);
            if (!HatNet.IsHost || g.NetworkObject == null || !g.NetworkObject.IsSpawned) return;
            // Writing a new ItemInfo replaces any earlier entry, so its Flags start at 0 again.
            ItemData.ById[g.NetworkObjectId] = new ItemInfo { Kind = 1, Key = key };
            Broadcast(g.NetworkObjectId);
        }

        public static void Host_Register(CrateItem g, CrateType t)
        {
            g.SetType(t);
            if (!HatNet.IsHost || g.NetworkObject == null || !g.NetworkObject.IsSpawned) return;
            ItemData.ById[g.NetworkObjectId] = new ItemInfo { Kind = 2, Crate = t };
            Broadcast(g.NetworkObjectId);
        }

        static void WriteInfo(System.IO.BinaryWriter w, ulong id, ItemInfo info)
        {
            // Wire layout: ulong id, kind byte, flags byte, then a hat key for kind 1 or one crate
            // byte for anything else. Client_OnItemData must read in this exact order.
            w.Write(id); w.Write(info.Kind); w.Write(info.Flags);
            if (info.Kind == 1) HatNet.WriteKey(w, info.Key);
            else w.Write((byte)info.Crate);
        }

        // Flag changes revise the entry and rebroadcast it; joiners are
        // synced in bulk instead.
        public static void Host_SetFlags(HatItem g, byte flags)
        {
            if (!HatNet.IsHost || g == null || g.NetworkObject == null || !g.NetworkObject.IsSpawned) return;
            if (!ItemData.ById.TryGetValue(g.NetworkObjectId, out var info))
                info = new ItemInfo { Kind = 1, Key = g.Key };
            info.Flags = flags;
            ItemData.ById[g.NetworkObjectId] = info;
            g.SetFlags(flags);
            Broadcast(g.NetworkObjectId);
        }

        static void Broadcast(ulong id)
        {
            // The indexer throws if the id is absent; every caller stores the entry just before
            // calling.
            var info = ItemData.ById[id];
            // A count of 1 is written first, so single updates use the same reader as bulk syncs.
            HatNet.ToAll(HatNet.MsgItemData, HatNet.Build(delegate(System.IO.BinaryWriter w) { w.Write(1); WriteInfo(w, id, info); }));
        }

        public static void Host_SyncTo(ulong client)
        {
            if (!HatNet.IsHost) return;
            Host_Prune();
            // Snapshot taken after pruning, so the count written matches the entries that follow.
            var all = new List<KeyValuePair<ulong, ItemInfo>>(ItemData.ById);
            HatNet.ToClient(HatNet.MsgItemData, client, HatNet.Build(delegate(System.IO.BinaryWriter w)
            {
                w.Write(all.Count);
                foreach (var kv in all) WriteInfo(w, kv.Key, kv.Value);
            }));
        }

        // Destroyed items linger in the table; pruning before a sync keeps
        // it to objects that still exist and the client message small.
        static void Host_Prune()
        {
            var net = Unity.Netcode.NetworkManager.Singleton;
            if (net == null || net.SpawnManager == null) return;
            // Keys are copied first because removing entries while enumerating the dictionary
            // itself would invalidate the enumerator.
            foreach (var id in new List<ulong>(ItemData.ById.Keys))
                if (!net.SpawnManager.SpawnedObjects.ContainsKey(id)) ItemData.ById.Remove(id);
        }

        public static void Client_OnItemData(byte[] data)
        {
            using (var r = HatNet.Reader(data))
            {
                // One for a broadcast, the whole table for a join sync.
                int n = r.ReadInt32();
                for (int i = 0; i < n; i++)
                {
                    ulong id = r.ReadUInt64();
                    byte kind = r.ReadByte();
                    byte flags = r.ReadByte();
                    var info = new ItemInfo { Kind = kind, Flags = flags };
                    if (kind == 1)
                    {
                        var k = HatNet.ReadKey(r);
                        // An unreadable key drops that entry; it is neither stored nor applied.
                        if (k == null) continue;
                        info.Key = k.Value;
                    }
                    else info.Crate = (CrateType)Mathf.Clamp(r.ReadByte(), 0, 3);
                    // Stored before the object lookup, so the entry stays in the table even when
                    // the object has not spawned on this client.
                    ItemData.ById[id] = info;

                    var nm = NetworkManager.Singleton;
                    if (nm == null || nm.SpawnManager == null) continue;
                    if (!nm.SpawnManager.SpawnedObjects.TryGetValue(id, out var no) || no == null) continue;
                    var hat = no.GetComponent<HatItem>();
                    // Data is applied only when the component type matches the kind, so a hat
                    // entry never touches a crate.
                    if (hat != null && kind == 1) { hat.SetKey(info.Key); hat.SetFlags(flags); }
                    var crate = no.GetComponent<CrateItem>();
                    if (crate != null && kind == 2) crate.SetType(info.Crate);
                }
            }
        }

        // ------------------------------------------------------------------
        // Level loot (host, at scene start)
        // ------------------------------------------------------------------

        // A spot by some movable junk, within reach. Probed a few times so
        // hats land on a floor below.
        static Vector3? NearScrapSpot(List<GrabbableObject> scrap)
        {
            // Up to eight anchors are tried. An empty list returns null at once.
            for (int tries = 0; tries < 8 && scrap.Count > 0; tries++)
            {
                var anchor = scrap[Rng.Next(scrap.Count)];
                // Each axis offset is NextDouble minus 0.5, times 0.9, so it falls within ±0.45
                // around the anchor.
                var off = new Vector3((float)Rng.NextDouble() - 0.5f, 0f, (float)Rng.NextDouble() - 0.5f) * 0.9f;
                var probe = anchor.transform.position + off + Vector3.up * 1.2f;
                // The ray starts 1.2 above the anchor and reaches 4 down, so it can find floor up
                // to 2.8 below the anchor. The hit is lifted 0.25 so the item does not sit inside
                // the surface.
                if (Physics.Raycast(probe, Vector3.down, out var hit, 4f,
                    StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                    return hit.point + Vector3.up * 0.25f;
            }
            return null;
        }

        public static void Host_SpawnLevelLoot(float teamFortune)
        {
            if (!HatNet.IsHost) return;
            var scrap = new List<GrabbableObject>();
            // Anchors are loose scrap outside the ship and elevator, not held, and not hats or
            // crates from this mod.
            foreach (var g in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
                if (g != null && g.itemProperties != null && g.itemProperties.isScrap && !g.isInShipRoom && !g.isInElevator &&
                    g.playerHeldBy == null && !(g is HatItem) && !(g is CrateItem))
                    scrap.Add(g);
            // With no anchors, nothing spawns and encounters are not notified.
            if (scrap.Count == 0) return;

            // The upper bound uses the larger of min and max, so a max below min still works: min
            // 3, max 1 gives Next(3, 4), always 3.
            int hats = Rng.Next(Mathf.Max(0, Plugin.CfgHatsMin.Value), Mathf.Max(Plugin.CfgHatsMin.Value, Plugin.CfgHatsMax.Value) + 1);
            int crates = Rng.Next(Mathf.Max(0, Plugin.CfgCratesMin.Value), Mathf.Max(Plugin.CfgCratesMin.Value, Plugin.CfgCratesMax.Value) + 1);
            // Team fortune buys some extra hats.
            for (float f = teamFortune; f > 0f; f--)
                if (Rng.NextDouble() < Mathf.Min(f, 1f) * 0.75) hats++;

            int plainSpawned = 0, crateSpawned = 0, keySpawned = 0;
            var madeHats = new List<HatItem>();
            for (int i = 0; i < hats; i++)
            {
                var spot = NearScrapSpot(scrap);
                // A failed spot search skips that hat, so fewer hats than rolled may appear.
                if (spot == null) continue;
                // Level hats use the global drop weights with no fortune bonus.
                var r = HatGen.RollRarity(Rng, HatManager.Instance.DropWeights(), 0f);
                var hat = Host_SpawnHat(Registry.CreateUnique(Rng, r), spot.Value, true);
                if (hat != null) { plainSpawned++; madeHats.Add(hat); }
            }
            for (int i = 0; i < crates; i++)
            {
                var spot = NearScrapSpot(scrap);
                if (spot == null) continue;
                // 6/22/22/50 over Golden/Otaku/Wig/Scavenger.
                double roll = Rng.NextDouble() * 100.0;
                // For example, a roll of 30 is not below 28 but is below 50, so it gives Wig.
                var t = roll < 6 ? CrateType.Golden : roll < 28 ? CrateType.Otaku : roll < 50 ? CrateType.Wig : CrateType.Scavenger;
                if (Host_SpawnCrate(t, spot.Value, true) != null) crateSpawned++;
                // A real vanilla key goes along with a chance.
                if (Rng.NextDouble() * 100.0 < Plugin.CfgKeyWithCrate.Value)
                {
                    var kspot = NearScrapSpot(scrap);
                    if (kspot != null) { var k = Host_SpawnVanillaKey(kspot.Value, true); if (k != null) keySpawned++; }
                }
            }
            Plugin.Log.LogInfo($"HatHunt: spawned {plainSpawned} hats, {crateSpawned} crates, {keySpawned} keys in the level.");
            // An encounter failure is logged and does not undo the loot already spawned.
            try { Encounters.Host_OnLevelLoot(madeHats); }
            catch (Exception e) { Plugin.Log.LogError("HatHunt encounters: " + e); }
        }

        // ------------------------------------------------------------------
        // Interaction handling (host)
        // ------------------------------------------------------------------

        // A hat claimed by a player: credit it to them.
        public static void Host_OnClaim(ulong sender, byte[] data)
        {
            if (!HatNet.IsHost) return;
            HatKey? k; using (var r = HatNet.Reader(data)) k = HatNet.ReadKey(r);
            int idx = HatManager.PlayerIndexOf(sender);
            // A request with an unreadable key or from an unknown client is ignored.
            if (k == null || idx < 0) return;
            HatManager.Instance.Host_GiveHat(idx, k.Value, FoundReason.Worn);
        }

        public static void Host_OnDrop(ulong sender, byte[] data)
        {
            if (!HatNet.IsHost) return;
            HatKey? k; using (var r = HatNet.Reader(data)) k = HatNet.ReadKey(r);
            int idx = HatManager.PlayerIndexOf(sender);
            var ps = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
            if (k == null || idx < 0 || ps == null) return;
            var p = ps[idx];
            // Drop point is 0.7 ahead of the player and 0.9 up. The hat gets a freshly rolled
            // value because no value is passed.
            var pos = p.transform.position + p.transform.forward * 0.7f + Vector3.up * 0.9f;
            Host_SpawnHat(k.Value, pos, p.isInsideFactory);
        }

        public static void Host_OnOpenCrate(ulong sender, byte[] data)
        {
            if (!HatNet.IsHost) return;
            ulong id; using (var r = HatNet.Reader(data)) id = r.ReadUInt64();
            var nm = Unity.Netcode.NetworkManager.Singleton;
            // Requests naming an object that is not spawned are ignored.
            if (nm == null || !nm.SpawnManager.SpawnedObjects.TryGetValue(id, out var no) || no == null) return;
            var crate = no.GetComponent<CrateItem>();
            if (crate == null || crate.isHeld) return;  // nobody sneaks one out mid-air

            int idx = HatManager.PlayerIndexOf(sender);
            // A crate with no assigned type opens as Scavenger.
            var type = crate.HasType ? crate.Type : CrateType.Scavenger;
            var pos = crate.transform.position;
            var rot = crate.transform.rotation;
            // Position, rotation and factory state are captured now because the despawn below
            // destroys the object.
            bool inFactory = crate.isInFactory;
            // The entry is removed before despawning so the table never refers to the destroyed
            // crate.
            ItemData.ById.Remove(id);
            no.Despawn(destroyObject: true);

            // Rarity and key are rolled at click time, with the opener's fortune.
            var rarity = HatGen.RollRarity(Rng, Economy.Weights(type), idx < 0 ? 0f : HatManager.Instance.FortuneOf(idx));
            // Generation uses the crate type's own weights and theme filter.
            var key = Registry.CreateUnique(Rng, rarity, Economy.ThemeFilter(type));

            Encounters.Host_CrateFx(pos, rot, type, key);
            // The hat makes its entrance after the lid has opened.
            HatManager.Instance.StartCoroutine(DelayedCrateHat(key, pos + rot * (Vector3.up * 0.7f), inFactory, idx, type));
        }

        static System.Collections.IEnumerator DelayedCrateHat(HatKey key, Vector3 pos, bool inFactory, int idx, CrateType t)
        {
            yield return new WaitForSeconds(CrateFx.HatRevealTime);
            // Host status is checked again after the wait, since it can change during the delay.
            if (!HatNet.IsHost) yield break;
            Host_SpawnHat(key, pos, inFactory);
            // Generated here only to build the display name for the announcement; the chat is sent
            // whether or not the spawn succeeded.
            var hat = HatGen.Generate(key);
            HatNet.ToAll(HatNet.MsgChat, HatNet.Build(delegate(System.IO.BinaryWriter w)
            {
                w.Write($"<color=#FFD54A>{HatManager.PlayerName(idx)}</color> cracked open a {Economy.CrateName((byte)t)}: <color={HatGen.RarityHex(key.Rarity)}>[{key.Rarity}]</color> {hat.RichName()}!");
            }));
        }

        public static void Client_OnChat(byte[] data)
        {
            // Each client shows the host's pre-formatted line as received.
            string line; using (var r = HatNet.Reader(data)) line = r.ReadString();
            HatManager.ChatPublic(line);
        }

        // ------------------------------------------------------------------
        // Helpers
        // ------------------------------------------------------------------

        // A point in front of the booth. Without a booth, falls back to a
        // point just in front of the buyer.
        public static Vector3 BoothDropPoint(int buyerIdx)
        {
            if (HatBooth.Instance != null)
                return HatBooth.Instance.transform.TransformPoint(new Vector3((float)Rng.NextDouble() * 0.8f - 0.4f, 0.4f, 1.15f));
            var ps = StartOfRound.Instance.allPlayerScripts;
            // The index is clamped, so -1 or an out-of-range buyer falls back to a valid player
            // slot.
            var p = ps[Mathf.Clamp(buyerIdx, 0, ps.Length - 1)];
            return p.transform.position + p.transform.forward * 0.8f + Vector3.up * 0.6f;
        }
    }
}
