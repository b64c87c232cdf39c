/*
 * Runs three moon events (a vendor booth, a hat stash and a runaway hat) from host-side rolls and
 * mirrors the results to clients through HatNet messages. Tick, described as per-second, clears
 * the vendor on every peer when the ship leaves or the moon changes. On the host it calls
 * Host_OnLanded once per landing, which rolls the vendor and sends out the rumour and guard that
 * Host_SpawnStash queued. Host_OnLevelLoot rolls the stash and may tag one spawned hat as a
 * runaway; FastTick then polls that list and Hop respawns the hat elsewhere when a player spooks
 * it. Clients apply vendor state and play flashes and crate effects in Client_OnEncounter, and
 * Host_SyncTo sends the vendor state to one client.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace HatHunt
{
    // Events around moons:
    //   - hat vendor: a booth outside, near the ship, rolled right after landing
    //   - hat stash: a pile of hats at an inside node far from the main entrance, optionally
    //     guarded by an enemy, announced by a rumour
    //   - runaway hat: one hat that skitters off when a player gets close without grabbing it
    // Everything random is host-side; clients follow.
    public static class Encounters
    {
        /// <summary>
        /// Tags written as the first byte of every MsgEncounter payload; Client_OnEncounter
        /// branches on them, so the values must stay distinct and match on every peer.
        /// </summary>
        const byte EvVendor = 1;
        const byte EvFlash = 2;
        const byte EvCrateFx = 3;

        // ---------- session state (every peer mirrors it) ----------

        public static bool VendorActive;
        /// <summary>
        /// -1 means no moon; VendorHere and Tick honour VendorActive only while the current level
        /// ID equals this.
        /// </summary>
        static int vendorLevel = -1;
        static Vector3 vendorPos;
        static float vendorYaw;

        // ---------- host gameplay state ----------

        static int lastLandingKey = int.MinValue;
        /// <summary>
        /// Set once a landing is handled and cleared whenever the ship is not landed, so the next
        /// landing rolls again even if its key equals the last one.
        /// </summary>
        static bool landedHandled;
        /// <summary>
        /// Queued by Host_SpawnStash, sent or spawned and then cleared by Host_OnLanded, and also
        /// cleared at the start of each Host_OnLevelLoot.
        /// </summary>
        static Vector3? pendingGuardAt;
        static string pendingRumour;

        /// <summary>
        /// Hops is the number of relocations left, starting at 3; CalmUntil is a Time.time deadline
        /// before which the hat will not hop; Announced limits the chat announcement to the first
        /// hop.
        /// </summary>
        class Runaway { public HatItem Item; public int Hops; public float CalmUntil; public bool Announced; }
        static readonly List<Runaway> runaways = new List<Runaway>();

        /// <summary>
        /// Draws from the same System.Random as HatManager, so every roll here advances that shared
        /// sequence.
        /// </summary>
        static System.Random Rng => HatManager.Instance.Rng;

        /// <summary>
        /// Returns the vendor, landing and runaway state to its defaults; the pending rumour and
        /// guard are dropped as well.
        /// </summary>
        public static void ResetSession()
        {
            VendorActive = false; vendorLevel = -1;
            lastLandingKey = int.MinValue; landedHandled = false;
            pendingGuardAt = null; pendingRumour = null;
            runaways.Clear();
        }

        // ---------- per-second host logic ----------
        public static void Tick()
        {
            var sor = StartOfRound.Instance;
            if (sor == null) return;

            // the vendor leaves once the ship is back in orbit or the moon changes
            if (VendorActive && (sor.inShipPhase || sor.currentLevel == null || sor.currentLevel.levelID != vendorLevel))
                VendorActive = false;

            // The vendor expiry above runs on every peer; everything below runs on the host only.
            if (!HatNet.IsHost) return;
            if (sor.inShipPhase || !sor.shipHasLanded || sor.currentLevel == null)
            {
                landedHandled = false;      // re-arm at the next landing
                return;
            }

            // Combines the map seed and level ID, e.g. seed 1000 on level 5 gives 31005, so a new
            // seed or a new moon gives a new key.
            int key = sor.randomMapSeed * 31 + sor.currentLevel.levelID;
            // Returns early only when this same landing has already been handled; a changed key,
            // or landedHandled cleared while in orbit, falls through.
            if (key == lastLandingKey && landedHandled) return;
            lastLandingKey = key;
            landedHandled = true;
            Host_OnLanded(sor);
        }

        // fast host tick for the runaway hat (every 0.1 s)
        static float nextRunawayCheck;
        public static void FastTick()
        {
            // Skips clients, an empty runaway list, and any call made before the 0.1 s gate has
            // passed.
            if (!HatNet.IsHost || runaways.Count == 0 || Time.time < nextRunawayCheck) return;
            nextRunawayCheck = Time.time + 0.1f;
            // A thrown exception is logged as a warning with its message only, so the caller keeps
            // running.
            try { Host_CheckRunaways(); }
            catch (Exception e) { Plugin.Log.LogWarning("runaway hat: " + e.Message); }
        }

        // ---------- vendor + stash, rolled right after landing ----------
        static void Host_OnLanded(StartOfRound sor)
        {
            // vendor
            if (!Economy.AtCompany() && Rng.NextDouble() * 100d < Plugin.CfgVendorChance.Value)
            {
                // The roll above is a percentage: NextDouble()*100 below the configured chance, so
                // a setting of 25 passes about one time in four. If no spot is found, nothing is
                // set or sent.
                if (FindVendorSpot(sor, out Vector3 pos, out float yaw))
                {
                    VendorActive = true;
                    vendorLevel = sor.currentLevel.levelID;
                    vendorPos = pos; vendorYaw = yaw;
                    // The stock is prepared before the broadcast goes out.
                    Economy.Host_PrepareStock();
                    // VendorPayload reads the fields assigned just above, so they must be set
                    // before this call.
                    HatNet.ToAll(HatNet.MsgEncounter, VendorPayload());
                    HatNet.ToAll(HatNet.MsgChat, HatNet.Build(w => w.Write(
                        $"<color=#FFD54A>Psst...</color> <color={Vendors.Def.Hex}>{Vendors.Def.Name}</color> " +
                        "set up a booth outside, not far from the ship. Hats & keys, credits only.")));
                    Plugin.Log.LogInfo($"HatHunt: the vendor set up shop at {pos}");
                }
            }
            else if (VendorActive)
            {
                VendorActive = false;   // company moon or chance miss
                // Broadcasts the inactive state so that clients drop their copy as well.
                HatNet.ToAll(HatNet.MsgEncounter, VendorPayload());
            }

            if (pendingRumour != null)
            {
                // Copied into a local so the closure does not read the field, which is nulled
                // right after.
                string r = pendingRumour;
                HatNet.ToAll(HatNet.MsgChat, HatNet.Build(w => w.Write(r)));
                pendingRumour = null;
            }
            if (pendingGuardAt != null)
            {
                // If the guard spawn fails, the failure is logged and the request is still
                // cleared, so each stash gets one attempt.
                try { Host_SpawnGuard(pendingGuardAt.Value); }
                catch (Exception e) { Plugin.Log.LogWarning("stash guard: " + e.Message); }
                pendingGuardAt = null;
            }
        }

        /// <summary>
        /// Layout: tag, active flag, level ID, three position floats, yaw. Client_OnEncounter reads
        /// fields in the same order, so both sides must change together.
        /// </summary>
        static byte[] VendorPayload() => HatNet.Build(w =>
        {
            w.Write(EvVendor);
            w.Write(VendorActive);
            w.Write(vendorLevel);
            w.Write(vendorPos.x); w.Write(vendorPos.y); w.Write(vendorPos.z);
            w.Write(vendorYaw);
        });

        /// <summary>
        /// Broadcasts a crate effect: tag, position, rotation as four floats, crate type as one
        /// byte, then the key written by HatNet.WriteKey.
        /// </summary>
        public static void Host_CrateFx(Vector3 p, Quaternion q, CrateType t, HatKey key) =>
            HatNet.ToAll(HatNet.MsgEncounter, HatNet.Build(w =>
            {
                w.Write(EvCrateFx);
                w.Write(p.x); w.Write(p.y); w.Write(p.z);
                w.Write(q.x); w.Write(q.y); w.Write(q.z); w.Write(q.w);
                w.Write((byte)t); HatNet.WriteKey(w, key);
            }));

        /// <summary>
        /// Sends the current vendor state to a single client; does nothing on clients or when no
        /// vendor is active.
        /// </summary>
        public static void Host_SyncTo(ulong client)
        {
            if (!HatNet.IsHost || !VendorActive) return;
            HatNet.ToClient(HatNet.MsgEncounter, client, VendorPayload());
        }

        // outside-node spot on flat open ground near the ship, with room for the booth
        static bool FindVendorSpot(StartOfRound sor, out Vector3 pos, out float yaw)
        {
            // Zeroed outputs are what callers get on a false return.
            pos = Vector3.zero; yaw = 0f;
            var rm = RoundManager.Instance;
            // Prefers RoundManager's outside-node array and falls back to a tag search when that
            // array is null or empty.
            GameObject[] nodes = rm != null && rm.outsideAINodes != null && rm.outsideAINodes.Length > 0
                ? rm.outsideAINodes : GameObject.FindGameObjectsWithTag("OutsideAINode");
            if (nodes == null || nodes.Length == 0) return false;

            Vector3 shipPos = sor.elevatorTransform.position;
            int playerLayer = LayerMask.NameToLayer("Player");
            // Takes the game's ground mask and removes Unity's Ignore Raycast layer (2) and the
            // Player layer when it exists (NameToLayer returns -1 otherwise), so players neither
            // count as ground nor block the booth.
            int ground = sor.collidersAndRoomMaskAndDefault & ~(1 << 2)
                       & ~(playerLayer < 0 ? 0 : 1 << playerLayer);

            // Fisher–Yates shuffle using the shared Rng, so the first node that passes every check
            // is a random one.
            var order = new System.Collections.Generic.List<GameObject>(nodes);
            for (int i = order.Count - 1; i > 0; i--)
            {
                int j = Rng.Next(i + 1);
                var tmp = order[i]; order[i] = order[j]; order[j] = tmp;
            }

            foreach (var node in order)
            {
                if (node == null) continue;
                Vector3 np = node.transform.position;
                Vector3 np2 = new Vector3(np.x, 0f, np.z);
                Vector3 sp2 = new Vector3(shipPos.x, 0f, shipPos.z);
                float dShip = Vector3.Distance(np2, sp2);   // horizontal distance only
                // Keeps nodes 14 to 48 m from the ship horizontally; e.g. a node 10 m away is
                // skipped, one 30 m away goes on to the checks.
                if (dShip < 14f || dShip > 48f) continue;
                // Casts down from 6 m above the node over 14 m, so it finds ground up to 8 m below
                // the node.
                if (!Physics.Raycast(np + Vector3.up * 6f, Vector3.down, out var hit, 14f, ground,
                        QueryTriggerInteraction.Ignore)) continue;
                // A normal.y of at least 0.88 allows slopes up to about 28 degrees.
                if (hit.normal.y < 0.88f) continue;

                // Clear ground for the booth and its surroundings
                Vector3 at = hit.point;
                // The booth is turned to face the ship; a point almost directly under the ship has
                // no horizontal direction, so it is skipped.
                Vector3 fwd = (shipPos - at); fwd.y = 0f;
                if (fwd.sqrMagnitude < 0.01f) continue;
                Quaternion rot = Quaternion.LookRotation(fwd.normalized, Vector3.up);
                // Any collider on the ground mask inside the booth's check box, placed and turned
                // in booth space, rejects the spot.
                if (Physics.CheckBox(at + rot * HatBooth.CheckCenter, HatBooth.CheckExtents, rot,
                        ground, QueryTriggerInteraction.Ignore)) continue;

                // every footprint corner must hit ground at about the same height
                bool fits = true;
                // Footprint corners in booth space, 4.8 m wide and 2.1 m deep at a HatBooth.Scale
                // of 1.4, scaled by Scale/1.4 for other sizes.
                Vector3[] corners = new[]
                {
                    new Vector3(-2.4f, 0f, -0.85f), new Vector3(2.4f, 0f, -0.85f),
                    new Vector3(-2.4f, 0f, 1.25f), new Vector3(2.4f, 0f, 1.25f)
                };
                foreach (var c in corners) {
                    Vector3 lp = c * (HatBooth.Scale / 1.4f);
                    Vector3 wp = at + rot * lp;
                    // Each corner is cast down from 1.5 m above over 3 m; a miss, or a hit more
                    // than 0.45 m above or below the centre point, rejects the spot.
                    if (!Physics.Raycast(wp + Vector3.up * 1.5f, Vector3.down, out var ch,
                            3f, ground, QueryTriggerInteraction.Ignore)) { fits = false; break; }
                    if (Mathf.Abs(ch.point.y - at.y) > 0.45f) { fits = false; break; }
                }
                if (!fits) continue;

                // Only the yaw is kept; receivers rebuild the rotation with Quaternion.Euler(0,
                // yaw, 0).
                pos = at; yaw = rot.eulerAngles.y;
                return true;
            }
            return false;
        }

        // ---------- client side ----------

        // Is the vendor on the current moon right now?
        public static bool VendorHere(out Scene scene, out Vector3 pos, out Quaternion rot)
        {
            // pos and rot are always filled from the stored state, even on a false return; scene
            // stays default unless every check passes.
            scene = default;
            pos = vendorPos; rot = Quaternion.Euler(0f, vendorYaw, 0f);
            var sor = StartOfRound.Instance;
            if (!VendorActive || sor == null || sor.currentLevel == null || sor.inShipPhase) return false;
            if (sor.currentLevel.levelID != vendorLevel) return false;
            // Also requires the moon's scene, looked up by name, to be valid and loaded.
            scene = SceneManager.GetSceneByName(sor.currentLevel.sceneName);
            return scene.IsValid() && scene.isLoaded;
        }

        public static void Client_OnEncounter(byte[] data)
        {
            using var r = HatNet.Reader(data);
            byte ev = r.ReadByte();
            if (ev == EvVendor)
            {
                // The fields are read even on the host so that the reader consumes the payload in
                // order before the host check.
                bool active = r.ReadBoolean();
                int lvl = r.ReadInt32();
                Vector3 pos = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                float yaw = r.ReadSingle();
                // The host returns here because its own fields are the source of this state.
                if (HatNet.IsHost) return;   // host already holds this state
                VendorActive = active; vendorLevel = lvl; vendorPos = pos; vendorYaw = yaw;
            }
            else if (ev == EvFlash)
            {
                string line = r.ReadString();
                HatInteraction.Flash(line, 3f);
            }
            else if (ev == EvCrateFx)
            {
                Vector3 p = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                Quaternion q = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                // The type byte is clamped to 0..CrateTypeCount-1, so an out-of-range value such
                // as 200 becomes the last type.
                var t = (CrateType)Mathf.Clamp(r.ReadByte(), 0, Economy.CrateTypeCount - 1);
                HatKey? key = HatNet.ReadKey(r);
                CrateFx.Play(p, q, t, key);
            }
        }

        // ---------- host side, once the level's hats have spawned ----------

        public static void Host_OnLevelLoot(List<HatItem> spawnedHats)
        {
            if (!HatNet.IsHost) return;
            // Drops runaways and any queued stash events from the previous level before the new
            // rolls.
            runaways.Clear();
            pendingGuardAt = null; pendingRumour = null;

            var rm = RoundManager.Instance;
            if (rm == null || Economy.AtCompany()) return;

            // Stash roll; its exceptions are contained so that the runaway roll below still
            // happens.
            if (Rng.NextDouble() * 100d < Plugin.CfgStashChance.Value)
                try { Host_SpawnStash(rm); }
                catch (Exception e) { Plugin.Log.LogWarning("hat stash: " + e.Message); }

            // Picks one spawned hat uniformly. If that hat has no key or is not inside the
            // factory, there is no runaway this level, because no second pick is made.
            if (spawnedHats.Count > 0 && Rng.NextDouble() * 100d < Plugin.CfgRunawayChance.Value)
            {
                var ra = spawnedHats[Rng.Next(spawnedHats.Count)];
                if (ra != null && ra.HasKey && ra.isInFactory)
                {
                    WorldLoot.Host_SetFlags(ra, ItemFlags.Runaway);
                    // Three hops means the hat can relocate three times before it stops.
                    runaways.Add(new Runaway { Item = ra, Hops = 3, CalmUntil = 0f });
                    Plugin.Log.LogInfo("HatHunt: one of today's hats is a runaway.");
                }
            }
        }

        // walkable floor near a point (random offsets), lifted slightly off the floor
        static bool FloorAt(Vector3 near, float spread, out Vector3 floor)
        {
            // floor keeps the value of near when the method returns false.
            floor = near;
            var sor = StartOfRound.Instance;
            for (int i = 0; i < 8; i++)
            {
                // Up to 8 tries, each offset uniformly within ±spread on x and z, e.g. spread 0.9
                // gives up to ±0.9 m.
                Vector3 off = new Vector3((float)Rng.NextDouble() - 0.5f, 0f, (float)Rng.NextDouble() - 0.5f) * spread * 2f;
                // Casts from 1.2 m above over 4 m, reaching 2.8 m below the point, and accepts
                // only floors flatter than about 45 degrees (normal.y > 0.7).
                if (Physics.Raycast(near + off + Vector3.up * 1.2f, Vector3.down, out var hit, 4f,
                        sor.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)
                    && hit.normal.y > 0.7f)
                {
                    // Lifted 0.25 m above the hit point.
                    floor = hit.point + Vector3.up * 0.25f;
                    return true;
                }
            }
            return false;
        }

        // the stash goes to an inside node far from the main entrance
        static void Host_SpawnStash(RoundManager rm)
        {
            GameObject[] nodes = rm.insideAINodes;
            if (nodes == null || nodes.Length == 0) return;

            Vector3 entrance = Vector3.zero;
            EntranceTeleport best = null; float bestD = float.MaxValue;
            // The first inside node is the reference; among entrances with ID 0, the one nearest
            // it is taken as the entrance.
            Vector3 firstNodePos = nodes[0] != null ? nodes[0].transform.position : Vector3.zero;
            foreach (var e in UnityEngine.Object.FindObjectsOfType<EntranceTeleport>())
            {
                if (e == null || e.entranceId != 0) continue;   // 0 = main entrance
                float d = (e.transform.position - firstNodePos).sqrMagnitude;   // the main entrance nearest the facility
                if (d < bestD) { bestD = d; best = e; }
            }
            if (best != null) entrance = best.transform.position;

            GameObject far = null; float farD = -1f;
            // Keeps the farthest of six random samples, which can repeat, not the farthest node
            // overall; with no entrance found, the distance is random, so the pick is random.
            for (int t = 0; t < 6; t++)
            {
                var node = nodes[Rng.Next(nodes.Length)];
                if (node == null) continue;
                float d = best != null ? Vector3.Distance(node.transform.position, entrance)
                                       : (float)Rng.NextDouble();
                if (d > farD) { farD = d; far = node; }
            }
            if (far == null) return;

            Vector3 near = far.transform.position;
            int spawned = 0;
            // Three hat attempts, each at its own FloorAt spot with a rarity rolled from
            // DropWeights and 0.8; a failed spot or spawn is skipped without retry.
            for (int i = 0; i < 3; i++)
            {
                if (FloorAt(near, 0.9f, out var spot))
                {
                    var rar = HatGen.RollRarity(Rng, HatManager.Instance.DropWeights(), 0.8f);
                    var key = Registry.CreateUnique(Rng, rar);
                    if (WorldLoot.Host_SpawnHat(key, spot, true, -1) != null) spawned++;
                }
            }
            // plus a crate and a key
            if (FloorAt(near, 0.7f, out Vector3 crateSpot))
            {
                double r = Rng.NextDouble();
                // Crate split: r below 0.25 Golden, 0.25–0.5 Otaku, 0.5–0.7 Wig, otherwise
                // Scavenger, i.e. 25/25/20/30 percent.
                CrateType t = r < 0.25 ? CrateType.Golden : r < 0.5 ? CrateType.Otaku : r < 0.7 ? CrateType.Wig : CrateType.Scavenger;
                if (WorldLoot.Host_SpawnCrate(t, crateSpot, true) != null) spawned++;
            }
            if (FloorAt(near, 0.7f, out Vector3 keySpot) && WorldLoot.Host_SpawnVanillaKey(keySpot, true) != null) spawned++;

            // The rumour and guard are queued only when at least one item spawned.
            if (spawned == 0) return;

            // The guard target is the stash node itself; Host_SpawnGuard finds a NavMesh point
            // near it.
            if (Plugin.CfgStashGuard.Value) pendingGuardAt = near;
            pendingRumour = Plugin.CfgStashGuard.Value
                ? "<color=#FFD54A>Rumour has it</color> someone stashed a pile of hats somewhere in this facility... <color=#FF7B7B>and something is guarding it.</color>"
                : "<color=#FFD54A>Rumour has it</color> someone stashed a pile of hats somewhere in this facility.";
            Plugin.Log.LogInfo($"HatHunt: hat stash at {near} ({spawned} items)");
        }

        static void Host_SpawnGuard(Vector3 at)
        {
            var rm = RoundManager.Instance;
            if (rm == null || rm.currentLevel == null || rm.currentLevel.Enemies == null || rm.currentLevel.Enemies.Count == 0) return;

            // preferred guards first; otherwise any inside enemy
            EnemyType chosen = null;
            // Names are matched case-insensitively by substring in this order; the first listed
            // substring that any level enemy contains wins, even if a later one matches an enemy
            // that comes earlier in the level's list.
            foreach (var want in new[] { "hoard", "spider", "crawler", "centipede", "spring", "puffer" })
            {
                foreach (var se in rm.currentLevel.Enemies)
                {
                    if (se == null || se.enemyType == null || se.enemyType.enemyPrefab == null) continue;
                    if (se.enemyType.enemyName != null && se.enemyType.enemyName.ToLowerInvariant().Contains(want))
                    { chosen = se.enemyType; break; }
                }
                if (chosen != null) break;
            }
            if (chosen == null)
                foreach (var se in rm.currentLevel.Enemies)
                {
                    // Fallback: the first level enemy with a prefab that is not marked as outside.
                    if (se == null || se.enemyType == null || se.enemyType.enemyPrefab == null || se.enemyType.isOutsideEnemy) continue;
                    chosen = se.enemyType; break;
                }
            if (chosen == null) return;

            Vector3 pos = at;
            bool found = false;
            // Up to six samples offset within ±3 m, each searching 4 m for NavMesh; if all miss,
            // no guard spawns.
            for (int i = 0; i < 6 && !found; i++)
            {
                Vector3 off = new Vector3((float)Rng.NextDouble() - 0.5f, 0f, (float)Rng.NextDouble() - 0.5f) * 6f;
                if (NavMesh.SamplePosition(at + off, out var nh, 4f, NavMesh.AllAreas))
                {
                    pos = nh.position;
                    found = true;
                }
            }
            if (!found) return;
            // Spawns the chosen type with a random yaw.
            rm.SpawnEnemyGameObject(pos, (float)Rng.NextDouble() * 360f, -1, chosen);
            Plugin.Log.LogInfo($"HatHunt: a {chosen.enemyName} guards the hat stash.");
        }

        // ---------- runaway hat ----------

        static void Host_CheckRunaways()
        {
            var sor = StartOfRound.Instance;
            if (sor == null) return;

            // Iterates backwards so that RemoveAt does not skip entries.
            for (int i = runaways.Count - 1; i >= 0; i--)
            {
                var ra = runaways[i];
                var hat = ra.Item;
                // Entries whose hat is gone or no longer spawned are dropped.
                if (hat == null || hat.NetworkObject == null || !hat.NetworkObject.IsSpawned) { runaways.RemoveAt(i); continue; }
                // Any sign of being held ends the runaway, including hasBeenHeld, so a hat picked
                // up once and dropped never runs again.
                if (hat.isHeld || hat.hasBeenHeld || hat.isHeldByEnemy || hat.heldByPlayerOnServer || hat.playerHeldBy != null)
                {
                    runaways.RemoveAt(i);
                    // The catch is announced only when a player is the holder.
                    if (hat.playerHeldBy != null)
                    {
                        string who = hat.playerHeldBy.playerUsername;
                        HatNet.ToAll(HatNet.MsgChat, HatNet.Build(w =>
                            w.Write($"<color=#FFD54A>{who}</color> caught the runaway hat!")));
                    }
                    continue;
                }
                // A hat with no hops left, or still calm, stays put.
                if (ra.Hops <= 0 || Time.time < ra.CalmUntil) continue;

                // a player within grab reach keeps it calm; one inside with line of sight within 7.5 m spooks it
                Vector3 hatPos = hat.transform.position + Vector3.up * 0.15f;
                PlayerControllerB spooker = null;
                bool watched = false;
                foreach (var p in sor.allPlayerScripts)
                {
                    if (p == null || !p.isPlayerControlled || p.isPlayerDead) continue;
                    // Uses the camera position as the eye when there is one, else 1.6 m above the
                    // player.
                    Vector3 eye = p.gameplayCamera != null ? p.gameplayCamera.transform.position : p.transform.position + Vector3.up * 1.6f;
                    // The grab radius is at least 4.5 m: max(3, grabDistance) + 1.5.
                    float grab = Mathf.Max(3f, p.grabDistance) + 1.5f;
                    float d2 = (eye - hatPos).sqrMagnitude;
                    // Any player inside grab radius wins, even if a spooker was already found
                    // earlier in the loop.
                    if (d2 < grab * grab) { watched = true; break; }
                    // The spooker is the first player inside the factory within 7.5 m with a clear
                    // line; e.g. grab distance 3 gives a 4.5 m radius, so a player at 6 m with
                    // clear sight spooks it.
                    if (p.isInsideFactory && d2 <= 7.5f * 7.5f
                        && spooker == null && !Physics.Linecast(eye, hatPos, sor.collidersAndRoomMask, QueryTriggerInteraction.Ignore))
                        spooker = p;
                }
                // While someone is in reach, the hat stays calm for another half second.
                if (watched) { ra.CalmUntil = Time.time + 0.5f; continue; }
                if (spooker == null) continue;      // nobody near: it holds still

                // skitter to a node 7-18 m away from the hat
                Hop(ra, spooker);
            }
        }

        /// <summary>
        /// Moves the hat by despawning it and spawning a new hat with the same key and scrap value
        /// at a floor spot near another inside node.
        /// </summary>
        static void Hop(Runaway ra, PlayerControllerB spooker)
        {
            var rm = RoundManager.Instance;
            HatItem hatItem = ra.Item;
            // Without inside nodes, hops are zeroed so the hat is never checked for hopping again.
            if (rm == null || rm.insideAINodes == null || rm.insideAINodes.Length == 0) { ra.Hops = 0; return; }

            Vector3 from = hatItem.transform.position;
            System.Nullable<Vector3> dest = null;
            // Tries up to 20 random nodes that are 7 to 18 m from the hat in a straight line and
            // have floor nearby (FloorAt with a spread of 0.4).
            for (int t = 0; t < 20 && dest == null; t++)
            {
                var node = rm.insideAINodes[Rng.Next(rm.insideAINodes.Length)];
                if (node == null) continue;
                float d = Vector3.Distance(node.transform.position, from);
                if (d < 7f || d > 18f) continue;
                if (FloorAt(node.transform.position, 0.4f, out Vector3 fl)) dest = fl;
            }
            // If no destination is found, the hop is not spent and the hat waits 3 s before trying
            // again.
            if (dest == null) { ra.CalmUntil = Time.time + 3f; return; }

            var key = hatItem.Key;
            int scrap = hatItem.scrapValue;
            ulong oldId = hatItem.NetworkObjectId;
            // The ItemData entry for the old network ID is removed before the despawn.
            ItemData.ById.Remove(oldId);
            hatItem.NetworkObject.Despawn(true);
            var moved = WorldLoot.Host_SpawnHat(key, dest.Value, true, scrap);
            // The hop is counted even if the spawn fails; a null Item makes the next check remove
            // the entry.
            ra.Hops--;
            if (moved == null) { ra.Item = null; return; }
            // mark the new one as a runaway too
            WorldLoot.Host_SetFlags(moved, (byte)(ra.Hops <= 0 ? ItemFlags.Runaway | ItemFlags.Tired : ItemFlags.Runaway));
            ra.Item = moved;
            // A 2.5 s calm after each hop.
            ra.CalmUntil = Time.time + 2.5f;

            string line = ra.Hops <= 0 ? "The hat scurries away... it looks exhausted." : "The hat <b>skitters off</b> into the dark!";
            // The flash goes only to the spooker; Client_OnEncounter shows it for 3 s.
            HatNet.ToClient(HatNet.MsgEncounter, spooker.actualClientId, HatNet.Build(w =>
            {
                w.Write(EvFlash); w.Write(line);
            }));
            // Chat announcement once per runaway, naming the first spooker.
            if (!ra.Announced)
            {
                ra.Announced = true;
                string who = spooker.playerUsername;
                HatNet.ToAll(HatNet.MsgChat, HatNet.Build(w =>
                    w.Write($"<color=#FFD54A>{who}</color> spooked a <color=#7FE7FF>runaway hat</color>! Catch it!")));
            }
        }
    }
}
