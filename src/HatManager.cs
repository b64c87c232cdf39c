/*
 * Tracks which hat each player wears by player index, builds each worn hat's model on every client
 * and fits it to the wearer's head, and carries the hat messages between clients and host. Update
 * drives everything: it spots session start and end from HatNet.EnsureRegistered, sends one Hello
 * once the local player has an index, then runs input, other components' ticks, visuals, the
 * host's pickup poll, scan hints and the HUD slot, most of them inside their own try. The host
 * owns worn and marked and rebroadcasts them; other clients replace their copies from WearSync and
 * Marked. Head geometry is static and shared, and HeadVersion tells cached hats to refit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using Random = System.Random;

namespace HatHunt
{
    /// <summary>
    /// The heart of the mod: tracks who's wearing hats, spawns the hat visuals, runs the
    /// network protocol, and shows the little HUD slot next to the item slots.
    ///
    /// HatHunt.Wear       client->host  [byte hasKey][Hat]          put this hat on / none
    /// HatHunt.WearSync   host->all     [int n]([int player][Hat])* who's wearing what
    /// HatHunt.Found      host->all     [int player][Hat][byte reason][string extra]
    /// HatHunt.Marked     host->all     [int n][ulong itemId]*       scan hint
    /// HatHunt.Hello      client->host  [byte hasKey][Hat]          on joining
    /// HatHunt.Debug      client->host  (no data)                   test hat, if the host allows it
    /// </summary>
    public class HatManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; whichever HatManager woke last is the one reached through here.
        /// </summary>
        public static HatManager Instance;

        // --- my hat ---
        Hat equippedHat;
        /// <summary>
        /// Online state from the previous Update, compared with the current one so OnSessionStart
        /// and OnSessionEnd fire only on the frame the state flips.
        /// </summary>
        bool wasOnline;
        /// <summary>
        /// Set once this session's Hello has gone out; both session start and session end clear it,
        /// so the next session sends it again.
        /// </summary>
        bool helloSent;

        // --- who wears what, what's marked ---
        readonly Dictionary<int, HatKey> worn = new Dictionary<int, HatKey>();
        /// <summary>
        /// Spawned hat objects by player index, each with the key and controller it was built for,
        /// so UpdateVisuals can tell when one no longer matches worn.
        /// </summary>
        readonly Dictionary<int, Visual> visuals = new Dictionary<int, Visual>();
        /// <summary>
        /// Host only: the Time.time when a wearer was first seen gone, so the entry in worn is
        /// dropped only after more than 3 seconds of polls still find them gone.
        /// </summary>
        readonly Dictionary<int, float> missingSince = new Dictionary<int, float>();
        /// <summary>
        /// Network object ids of scrap hiding a hat. The host fills it in Host_OnScrapSpawned and
        /// removes each id as it is picked up; other clients copy it from Marked messages.
        /// </summary>
        readonly HashSet<ulong> marked = new HashSet<ulong>();
        /// <summary>
        /// Scan nodes whose subText currently carries the Hint suffix, kept so the suffix can be
        /// stripped once their id is no longer marked.
        /// </summary>
        readonly Dictionary<ulong, ScanNodeProperties> hinted = new Dictionary<ulong, ScanNodeProperties>();

        // --- stats for my own character ---
        public HatStats Stats = HatStats.None;
        /// <summary>
        /// Seeded from the tick count mixed with a fresh Guid hash, so two instances started in the
        /// same tick still draw different sequences.
        /// </summary>
        readonly Random rng = new Random(Environment.TickCount ^ Guid.NewGuid().GetHashCode());
        /// <summary>
        /// Starts at 3, so the first slow tick waits about three seconds; after that Update resets
        /// it to 1.
        /// </summary>
        float propTimer = 3f;          // booth / rack / encounter tick cadence
        /// <summary>
        /// Item-slot frame count the HUD slot was cloned against; -1 forces CreateSlot on first
        /// use, and any later change in the HUD's frame count rebuilds the slot.
        /// </summary>
        int slotFrameCount = -1;

        /// <summary>
        /// The controller the applied multipliers below were written into; a different controller
        /// resets them all to 1, so ApplyFields never divides out a scale that was never applied to
        /// it.
        /// </summary>
        PlayerControllerB trackedPlayer;
        /// <summary>
        /// Multiplier currently folded into movementSpeed. ApplyFields divides it out before
        /// applying the new one: base 4.6 at 1.2 reads 5.52, and a change to 1.0 gives 5.52 / 1.2 *
        /// 1.0 = 4.6.
        /// </summary>
        float appliedMove = 1f;
        float appliedJump = 1f;
        float appliedClimb = 1f;
        float appliedReach = 1f;
        /// <summary>
        /// Seconds built up toward the next 1 HP of regen; reset to 0 whenever regen doesn't apply.
        /// </summary>
        float regenTimer;

        /// <summary>
        /// Countdown to the host's next pickup poll, reset to 0.2 seconds each time it runs.
        /// </summary>
        float pollTimer;

        // --- hud ---
        float hintTimer;
        /// <summary>
        /// Clone of the last HUD item slot; null means the next UpdateHud builds it again.
        /// </summary>
        GameObject slot;
        Image slotFrame, slotIcon;
        TextMeshProUGUI label, keyLabel;
        Image slotBackdrop, rarityBar;
        Image labelPanel;
        RectTransform labelPanelRt;
        /// <summary>
        /// Time.time until which the label text shows; ShowLabel moves it forward.
        /// </summary>
        float labelUntil;
        /// <summary>
        /// Equipped key, label visibility and hat count from the last HUD redraw; setting it to
        /// null forces the next UpdateHud to redraw.
        /// </summary>
        string lastHudState;

        // --- head measurement ---
        const int MaxMeasureTries = 12;
        /// <summary>
        /// Static and held in the local player's head-parent space, yet HeadFor applies it to every
        /// wearer, so one measurement serves all hats.
        /// </summary>
        static HeadInfo measuredHead;
        static bool headMeasured;
        /// <summary>
        /// Measurement attempts are spaced 4 seconds apart and stop after MaxMeasureTries.
        /// </summary>
        static float nextMeasureTry;
        static int measureTries;
        /// <summary>
        /// Bumped whenever the fallback or measured head is set; each Visual keeps the value it was
        /// fitted with and refits when the two differ.
        /// </summary>
        public static int HeadVersion;
        /// <summary>
        /// Limits the placement log in Attach to the first attach of the local player's hat.
        /// </summary>
        static bool loggedLocalAttach;

        /// <summary>
        /// The local player's spawned hat object, or null when the local player has no index, no
        /// visual, or a destroyed one.
        /// </summary>
        public GameObject LocalHatVisual
        {
            get
            {
                int idx = IndexOf(LocalPlayer);
                Visual v;
                return idx >= 0 && visuals.TryGetValue(idx, out v) && v.Go != null ? v.Go : null;
            }
        }

        // ------------------------------------------------------------------ helpers

        public static PlayerControllerB LocalPlayer
        {
            // Null until the game network manager exists and has a local controller.
            get
            {
                GameNetworkManager gnm = GameNetworkManager.Instance;
                return gnm != null ? gnm.localPlayerController : null;
            }
        }

        /// <summary>
        /// Player slots, indexed the same way as the keys of worn and visuals; null before
        /// StartOfRound exists.
        /// </summary>
        static PlayerControllerB[] Players
        {
            get
            {
                return StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
            }
        }

        public Random Rng { get { return rng; } }
        /// <summary>
        /// Clearing the cached state makes the next UpdateHud redraw even when nothing in its state
        /// string changed.
        /// </summary>
        public void RefreshHud() { lastHudState = null; }

        /// <summary>
        /// Loads the saved collection before RefreshLocalHat, so equippedHat and Stats are ready
        /// before the first Update.
        /// </summary>
        void Awake()
        {
            Instance = this;
            Collection.Load();
            RefreshLocalHat();
        }

        /// <summary>
        /// Returns -1 for a null player, before StartOfRound exists, or when the controller isn't
        /// one of the player slots.
        /// </summary>
        static int IndexOf(PlayerControllerB p)
        {
            var ps = Players;
            if (ps == null || p == null) return -1;
            return Array.IndexOf(ps, p);
        }

        /// <summary>
        /// Tries the round's client-to-player map first; on a miss it scans for a controlled player
        /// whose actualClientId matches. Returns -1 when neither finds the client.
        /// </summary>
        static int PlayerIndexForClient(ulong clientId)
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null) return -1;

            int idx;
            if (sor.ClientPlayerList != null && sor.ClientPlayerList.TryGetValue(clientId, out idx))
                return idx;

            for (int i = 0; i < sor.allPlayerScripts.Length; i++)
            {
                PlayerControllerB p = sor.allPlayerScripts[i];
                if (p != null && p.isPlayerControlled && p.actualClientId == clientId) return i;
            }
            return -1;
        }

        public static bool IsLocalAlive(PlayerControllerB p)
        {
            return p != null && p == LocalPlayer && p.isPlayerControlled && !p.isPlayerDead;
        }

        // ------------------------------------------------------------------ ui bits

        /// <summary>Normal lobby chat line (uses HUD's AddChatMessage, tolerant of its signature).</summary>
        static void Chat(string msg)
        {
            try
            {
                HUDManager hud = HUDManager.Instance;
                if (hud == null) return;
                // Finds the method at run time and fills every parameter after the message by
                // type: empty string, -1, false, or the declared default, else null. Any failure
                // goes to the debug log only.
                MethodInfo m = AccessTools.Method(typeof(HUDManager), "AddChatMessage");
                if (m == null) return;
                ParameterInfo[] ps = m.GetParameters();
                object[] args = new object[ps.Length];
                args[0] = msg;
                for (int i = 1; i < ps.Length; i++)
                {
                    if (ps[i].ParameterType == typeof(string)) args[i] = "";
                    else if (ps[i].ParameterType == typeof(int)) args[i] = -1;
                    else if (ps[i].ParameterType == typeof(bool)) args[i] = false;
                    else args[i] = ps[i].HasDefaultValue ? ps[i].DefaultValue : null;
                }
                m.Invoke(hud, args);
            }
            catch (Exception e) { Plugin.Log.LogDebug("chat failed: " + e.Message); }
        }

        /// <summary>
        /// Shows a HUD tip with the header and body; a missing HUD does nothing, and exceptions go
        /// to the debug log.
        /// </summary>
        static void Tip(string header, string body)
        {
            try
            {
                if (HUDManager.Instance != null)
                    HUDManager.Instance.DisplayTip(header, body, false, false, "LC_Tip1");
            }
            catch (Exception e) { Plugin.Log.LogDebug("tip failed: " + e.Message); }
        }

        // ------------------------------------------------------------------ main loop

        void Update()
        {
            // The result decides whether a session is live; an exception leaves it false, which
            // ends a running session on this frame.
            bool online = false;
            try { online = HatNet.EnsureRegistered(); }
            catch (Exception e) { Plugin.Log.LogError(e); }

            // Start and end handlers run only on the frame the online state flips, never on every
            // frame.
            if (online && !wasOnline) OnSessionStart();
            if (!online && wasOnline) OnSessionEnd();
            wasOnline = online;

            PlayerControllerB local = LocalPlayer;

            // once the host has our scene loaded, tell it what we're wearing and who we are
            if (online && !helloSent && local != null && StartOfRound.Instance != null && IndexOf(local) >= 0)
            {
                // Set before sending, so the Hello goes once per session. SetLocalWorn puts the
                // local entry into worn right away, so the local hat shows before the host
                // answers.
                helloSent = true;
                SetLocalWorn();
                HatKey? k = Collection.Equipped;
                // Same key payload as Wear; the host's Host_OnWear with hello set also sends this
                // client the marks, stock, loot and encounter state.
                HatNet.ToHost(HatNet.MsgHello, HatNet.Build(w => HatNet.WriteKey(w, k)));
            }

            try { HandleInput(local); }
            catch (Exception e) { Plugin.Log.LogError(e); }

            try { if (online) Encounters.FastTick(); }
            catch (Exception e) { Plugin.Log.LogError(e); }

            try { if (online) RackSpawner.FastTick(); }
            catch (Exception e) { Plugin.Log.LogError(e); }

            try { TerminalMenu.Tick(); }
            catch (Exception e) { Plugin.Log.LogError(e); }

            HatInteraction.Tick(local);

            // ----- once a second: booth build + scene decorations
            propTimer -= Time.deltaTime;
            // Slow tick: the booth runs only with a local player, while the rack and encounters
            // run whenever online.
            if (propTimer <= 0f)
            {
                propTimer = 1f;
                try { if (online && local != null) HatBooth.Tick(); }
                catch (Exception e) { Plugin.Log.LogError("booth: " + e); }
                try { if (online) RackSpawner.Tick(); }
                catch (Exception e) { Plugin.Log.LogError("rack: " + e); }
                try { if (online) Encounters.Tick(); }
                catch (Exception e) { Plugin.Log.LogError("encounters: " + e); }
            }

            try { UpdateVisuals(); }
            catch (Exception e) { Plugin.Log.LogError(e); }

            // ----- ~5Hz scans: did anyone walk off with a marked item?
            if (online && HatNet.IsHost)
            {
                // Only the host polls, since only the host's worn and marked are authoritative.
                pollTimer -= Time.deltaTime;
                if (pollTimer <= 0f)
                {
                    pollTimer = 0.2f;
                    try { Host_PollPickups(); }
                    catch (Exception e) { Plugin.Log.LogError(e); }
                }
            }

            // ----- once a second: keep the scan hint attached to marked items
            hintTimer -= Time.deltaTime;
            // Runs even offline, so hints left on scan nodes are stripped after OnSessionEnd
            // clears marked.
            if (hintTimer <= 0f)
            {
                hintTimer = 1f;
                try { RefreshHints(); }
                catch (Exception e) { Plugin.Log.LogError(e); }
            }

            try { UpdateHud(); }
            catch (Exception e)
            {
                Plugin.Log.LogError(e);
                // Destroying the slot and dropping the reference makes the next UpdateHud call
                // CreateSlot again.
                if (slot != null) Destroy(slot);
                slot = null;
            }
        }

        /// <summary>
        /// Clears every per-session table before the new session's messages arrive; only the host
        /// loads the Registry, which hands out unique hat keys.
        /// </summary>
        void OnSessionStart()
        {
            Economy.ResetSession();
            Encounters.ResetSession();
            ItemData.Clear();
            worn.Clear();
            ClearVisuals();
            marked.Clear();
            hinted.Clear();
            missingSince.Clear();
            helloSent = false;
            trackedPlayer = null;
            if (HatNet.IsHost) Registry.EnsureLoaded();
        }

        /// <summary>
        /// Closes the windows and drops the per-player tables; economy session state, item data and
        /// missingSince stay until the next OnSessionStart clears them.
        /// </summary>
        void OnSessionEnd()
        {
            ShopWindow.CloseIfOpen();
            WardrobeWindow.CloseIfOpen();
            Encounters.ResetSession();
            worn.Clear();
            ClearVisuals();
            marked.Clear();
            hinted.Clear();
            helloSent = false;
            trackedPlayer = null;
        }

        /// <summary>
        /// Destroys every spawned hat object and forgets it; UpdateVisuals rebuilds from worn on
        /// its next pass.
        /// </summary>
        void ClearVisuals()
        {
            foreach (Visual v in visuals.Values)
                if (v.Go != null) Destroy(v.Go);
            visuals.Clear();
        }

        // ------------------------------------------------------------------ input

        static Key ParseKey(string s, Key fallback)
        {
            // Case-insensitive name of an Input System Key, so "f8" parses to Key.F8; a string
            // that won't parse gives the fallback.
            try { return (Key)Enum.Parse(typeof(Key), s, true); }
            catch { return fallback; }
        }

        void HandleInput(PlayerControllerB local)
        {
            Keyboard kb = Keyboard.current;
            if (kb == null) return;

            // never fire a cycle while a game prompt, the terminal, or our own window is open
            if (ShopWindow.IsOpen || WardrobeWindow.IsOpen) return;
            if (local != null && (local.isTypingChat || local.inTerminalMenu ||
                (local.quickMenuManager != null && local.quickMenuManager.isMenuOpen)))
                return;

            // Keys are read from config on every frame, so edited bindings take effect at once.
            Key cycleKey = ParseKey(Plugin.CfgNextKey.Value, Key.H);
            Key inspectKey = ParseKey(Plugin.CfgInspectKey.Value, Key.J);
            Key debugKey = ParseKey(Plugin.CfgDebugKey.Value, Key.F8);
            Key placeKey = ParseKey(Plugin.CfgPlaceKey.Value, Key.F7);

            if (kb[placeKey].wasPressedThisFrame && local != null)
            {
                Scene sc;
                // Only in the company scene and outside the ship does the key place the booth;
                // anywhere else it shows how to move the rack.
                if (HatBooth.AtCompanyScene(out sc) && !local.isInHangarShipRoom)
                    HatBooth.PlaceHere(local);
                else HatInteraction.Flash("Move the hat rack with build mode [B], like other furniture.", 3f);
            }

            if (kb[cycleKey].wasPressedThisFrame && !Plugin.CfgQuickSwap.Value)
                HatInteraction.Flash("Change hats at the <color=#FFD54A>hat rack</color> on the ship.", 2.5f);

            // legacy quick-cycle (opt-in in the config)
            if (kb[cycleKey].wasPressedThisFrame && Plugin.CfgQuickSwap.Value)
            {
                // This return ends input handling for the whole frame, so a dead player's inspect
                // and debug presses on that same frame are skipped too.
                if (local != null && local.isPlayerDead) return;
                bool shift = kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed;
                Cycle(shift ? -1 : 1);
            }
            // Inspect shows the label for 7 seconds and the mirror view for 6.
            if (kb[inspectKey].wasPressedThisFrame)
            {
                ShowLabel(7f);
                MirrorView.Show(6f, 0.05f);
            }

            // Empty payload; the host decides in Host_OnDebug whether to grant anything.
            if (kb[debugKey].wasPressedThisFrame && HatNet.Online)
                HatNet.ToHost(HatNet.MsgDebug, new byte[0]);
        }

        /// <summary>
        /// Steps through the collection with -1 meaning no hat, wrapping at both ends. With 3 hats,
        /// forward from index 2 gives 3, which wraps to -1; back from -1 gives -2, which wraps to
        /// 2.
        /// </summary>
        void Cycle(int dir)
        {
            int n = Collection.Hats.Count;
            if (n == 0) { ShowLabel(3f); return; }

            int next = Collection.EquippedIndex + dir;
            if (next >= n) next = -1;
            if (next < -1) next = n - 1;
            Equip(next);
        }

        /// <summary>Equip by index (or -1 for nothing). Used by input and the GUI buttons.</summary>
        public void Equip(int index)
        {
            // The choice is saved before anything else, and the host hears of it only while
            // online; an offline change reaches the host through the Hello at the next session
            // start.
            Collection.EquippedIndex = index;
            Collection.Save();
            RefreshLocalHat();
            ShowLabel(5f);

            // show yourself in the mirror view when a hat goes on
            if (Collection.Equipped.HasValue) MirrorView.Show(5f, 0.25f);
            else MirrorView.HideNow();

            // SetLocalWorn updates the local table first, so the hat switches locally without
            // waiting for the host's WearSync.
            if (HatNet.Online)
            {
                SetLocalWorn();
                HatKey? k = Collection.Equipped;
                HatNet.ToHost(HatNet.MsgWear, HatNet.Build(w => HatNet.WriteKey(w, k)));
            }
        }

        /// <summary>
        /// Rebuilds the equipped Hat and Stats from the equipped key; with no key the hat is null
        /// and Stats is whatever HatStats.From gives for null.
        /// </summary>
        void RefreshLocalHat()
        {
            HatKey? k = Collection.Equipped;
            equippedHat = k.HasValue ? HatGen.Generate(k.Value) : null;
            Stats = HatStats.From(equippedHat);
            lastHudState = null;
        }

        /// <summary>
        /// Mirrors the local choice into worn without waiting for the host; does nothing while the
        /// local player has no index.
        /// </summary>
        void SetLocalWorn()
        {
            int idx = IndexOf(LocalPlayer);
            if (idx < 0) return;
            HatKey? k = Collection.Equipped;
            if (k.HasValue) worn[idx] = k.Value;
            else worn.Remove(idx);
        }

        void ShowLabel(float seconds)
        {
            labelUntil = Time.time + seconds;
            lastHudState = null;
        }

        // ------------------------------------------------------------------ host logic

        public void Host_OnWear(ulong sender, byte[] data, bool hello)
        {
            // Handles both Wear and Hello. The sender's entry in worn is set or removed and the
            // whole table is broadcast; a Hello also sends the joiner the marks and each
            // subsystem's state.
            if (!HatNet.IsHost) return;
            HatKey? k;
            using (BinaryReader r = HatNet.Reader(data)) k = HatNet.ReadKey(r);

            // A sender with no player slot is logged and ignored, and nothing is broadcast.
            int idx = PlayerIndexForClient(sender);
            if (idx < 0) { Plugin.Log.LogWarning("Wear from unknown client " + sender); return; }

            if (k.HasValue) worn[idx] = k.Value;
            else worn.Remove(idx);

            Host_BroadcastWorn();

            if (hello)
            {
                Host_SendMarked(sender);
                Economy.Host_SendStock(sender);
                WorldLoot.Host_SyncTo(sender);
                Encounters.Host_SyncTo(sender);
            }
        }

        /// <summary>The debug-key test hat; only granted if the host allows it.</summary>
        public void Host_OnDebug(ulong sender)
        {
            if (!HatNet.IsHost) return;
            if (!Plugin.CfgAllowDebug.Value)
            {
                Plugin.Log.LogInfo("Debug hat request ignored (AllowDebugKey is off on the host).");
                return;
            }
            int idx = PlayerIndexForClient(sender);
            // A null source gives no scrap-value bonus in Host_Award.
            if (idx >= 0) Host_Award(idx, null);
        }

        /// <summary>
        /// Copies the table so the payload is built from a fixed list; the layout is a count
        /// followed by index and key pairs, read in the same order by Client_OnWearSync.
        /// </summary>
        void Host_BroadcastWorn()
        {
            List<KeyValuePair<int, HatKey>> snapshot = new List<KeyValuePair<int, HatKey>>(worn);
            HatNet.ToAll(HatNet.MsgWearSync, HatNet.Build(w =>
            {
                w.Write(snapshot.Count);
                foreach (KeyValuePair<int, HatKey> kv in snapshot)
                {
                    w.Write(kv.Key);
                    HatNet.WriteKey(w, kv.Value);
                }
            }));
        }

        /// <summary>
        /// A count followed by each id as a ulong, matching Client_OnMarked's reader.
        /// </summary>
        byte[] MarkedPayload()
        {
            List<ulong> ids = new List<ulong>(marked);
            return HatNet.Build(w =>
            {
                w.Write(ids.Count);
                foreach (ulong id in ids) w.Write(id);
            });
        }

        void Host_SendMarked(ulong client)
        {
            HatNet.ToClient(HatNet.MsgMarked, client, MarkedPayload());
        }

        /// <summary>
        /// Returns 0 when the player wears nothing; otherwise the Fortune effect of the hat
        /// regenerated from its key.
        /// </summary>
        float PlayerFortune(int idx)
        {
            HatKey k;
            if (!worn.TryGetValue(idx, out k)) return 0f;
            return HatGen.Generate(k).GetEffect(EffectType.Fortune);
        }

        /// <summary>Called after the host has spawned new scrap: clears the old marks and, if there is
        /// loose scrap on the level, hides hats in some of it and spawns the level's hat loot with the crew's fortune.</summary>
        public void Host_OnScrapSpawned()
        {
            if (!HatNet.IsHost) return;
            // Old marks are dropped even when no new scrap qualifies, and the empty set is still
            // broadcast so clients clear their hints.
            marked.Clear();

            var spawned = new List<GrabbableObject>();
            foreach (GrabbableObject go in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
            {
                // Loose scrap only: it must not be in the ship room, in the elevator, or held, and
                // it must be network-spawned so it has an id to mark.
                if (go == null || go.itemProperties == null) continue;
                if (!go.itemProperties.isScrap) continue;
                if (go.isInShipRoom || go.isInElevator || go.playerHeldBy != null) continue;
                if (go.NetworkObject == null || !go.NetworkObject.IsSpawned) continue;
                spawned.Add(go);
            }

            // With no loose scrap, level loot is not spawned either; only the cleared marks go
            // out.
            if (spawned.Count == 0) { HatNet.ToAll(HatNet.MsgMarked, MarkedPayload()); return; }

            // Hidden hats: a level's hat count (HatsPerMoonMin..Max, rolled as the level loot rolls
            // it), each in a different piece of loose scrap picked at random.
            int hide = Mathf.Min(spawned.Count, rng.Next(Mathf.Max(0, Plugin.CfgHatsMin.Value), Mathf.Max(Plugin.CfgHatsMin.Value, Plugin.CfgHatsMax.Value) + 1));
            // The upper bound is exclusive, so the count is uniform over min..max inclusive, with
            // a negative min read as 0 and a max below min read as min, then capped at the scrap
            // count. Each pass swaps a random not-yet-picked item into slot i, a partial
            // Fisher–Yates shuffle, so the picked items are all different.
            for (int i = 0; i < hide; i++)
            {
                int j = rng.Next(i, spawned.Count);
                GrabbableObject pick = spawned[j]; spawned[j] = spawned[i]; spawned[i] = pick;
                marked.Add(pick.NetworkObject.NetworkObjectId);
            }

            // Level loot uses the whole crew's fortune, summed over every entry in worn.
            float fortune = 0f;
            foreach (KeyValuePair<int, HatKey> kv in worn)
                fortune += HatGen.Generate(kv.Value).GetEffect(EffectType.Fortune);

            WorldLoot.Host_SpawnLevelLoot(fortune);

            HatNet.ToAll(HatNet.MsgMarked, MarkedPayload());
        }

        /// <summary>Several times a second the host checks: did anyone pick up marked scrap? Did anyone leave?</summary>
        void Host_PollPickups()
        {
            // Nothing happens before StartOfRound exists.
            PlayerControllerB[] ps = Players;
            if (ps == null) return;
            bool wearChanged = false;

            // ----- who has quit/left this round
            var leftovers = new List<int>(worn.Keys);
            foreach (int idx in leftovers)
            {
                PlayerControllerB p = idx >= 0 && idx < ps.Length ? ps[idx] : null;
                // Gone means an empty slot or a player neither controlled nor dead; dead players
                // keep their hat.
                bool gone = p == null || (!p.isPlayerControlled && !p.isPlayerDead);
                if (!gone) { missingSince.Remove(idx); continue; }

                float since;
                // The first sighting only records the time. An entry is dropped once the player
                // has been gone more than 3 seconds: gone at 10.0 and still gone at 13.2 means it
                // is removed.
                if (!missingSince.TryGetValue(idx, out since)) { missingSince[idx] = Time.time; continue; }
                if (Time.time - since > 3f)
                {
                    worn.Remove(idx);
                    missingSince.Remove(idx);
                    wearChanged = true;
                }
            }
            if (wearChanged) Host_BroadcastWorn();

            // Leavers are checked even when nothing is marked; only the carry scan stops here.
            if (marked.Count == 0) return;

            // ----- what's anyone carrying right now
            for (int i = 0; i < ps.Length; i++)
            {
                PlayerControllerB p = ps[i];
                if (p == null || !p.isPlayerControlled || p.ItemSlots == null) continue;

                foreach (GrabbableObject slotObj in p.ItemSlots)
                {
                    if (slotObj == null) continue;
                    NetworkObject no = slotObj.NetworkObject;
                    if (no == null) continue;
                    // Remove is also the test, so each marked item awards once, even if later
                    // polls or another slot still show it.
                    if (!marked.Remove(no.NetworkObjectId)) continue;

                    // the economy may claim the pickup first; otherwise it's a hat find
                    if (!Economy.Host_TryDropExtra(i, slotObj))
                        Host_Award(i, slotObj);

                    // Broadcast after each claimed item, so clients drop its hint at once.
                    HatNet.ToAll(HatNet.MsgMarked, MarkedPayload());
                }
            }
        }

        /// <summary>
        /// Weights in order common, uncommon, rare, epic, legendary, handed to HatGen.RollRarity
        /// with the finder's fortune.
        /// </summary>
        public float[] DropWeights()
        {
            return new float[]
            {
                Plugin.CfgWCommon.Value,
                Plugin.CfgWUncommon.Value,
                Plugin.CfgWRare.Value,
                Plugin.CfgWEpic.Value,
                Plugin.CfgWLegendary.Value
            };
        }

        void Host_Award(int playerIdx, GrabbableObject source)
        {
            Registry.EnsureLoaded();
            // The finder's own hat fortune, not the crew's: a hat with 0.1 fortune finding scrap
            // worth 95 rolls with 0.35.
            float fortune = PlayerFortune(playerIdx);
            if (source != null && source.scrapValue >= 80) fortune += 0.25f;  // luckier finds from big scrap

            Rarity rarity = HatGen.RollRarity(rng, DropWeights(), fortune);
            HatKey key = Registry.CreateUnique(rng, rarity);
            Host_GiveHat(playerIdx, key, FoundReason.Found, "");
        }

        public float FortuneOf(int playerIdx) { return PlayerFortune(playerIdx); }

        public static int PlayerIndexOf(ulong clientId) { return PlayerIndexForClient(clientId); }

        /// <summary>Announce a hat for a player to everyone.</summary>
        public void Host_GiveHat(int playerIdx, HatKey key, FoundReason reason, string extra = null)
        {
            // Only announces the hat. Each receiver adds it to its collection in Client_OnFound,
            // and only when the index is its own local player.
            Plugin.Log.LogInfo("HatHunt: gave hat " + key.Serialize() + " to player " + playerIdx + " (" + reason + ")");
            HatNet.ToAll(HatNet.MsgFound, HatNet.Build(w =>
            {
                w.Write(playerIdx);
                HatNet.WriteKey(w, key);
                w.Write((byte)reason);
                // A null extra goes out as an empty string, so the reader always finds a string
                // after the reason byte.
                w.Write(extra ?? "");
            }));
        }

        // ------------------------------------------------------------------ client logic

        public void Client_OnWearSync(byte[] data)
        {
            // The whole payload is read before the host check, and entries without a key are
            // dropped.
            Dictionary<int, HatKey> next = new Dictionary<int, HatKey>();
            using (BinaryReader r = HatNet.Reader(data))
            {
                int n = r.ReadInt32();
                for (int i = 0; i < n; i++)
                {
                    int idx = r.ReadInt32();
                    HatKey? k = HatNet.ReadKey(r);
                    if (k.HasValue) next[idx] = k.Value;
                }
            }

            // the host keeps its own dictionary authoritative and sends this to everyone else
            if (HatNet.IsHost) return;

            // Replaces rather than merges, then puts the local choice back, so the local hat wins
            // over a host table that hasn't caught up.
            worn.Clear();
            foreach (KeyValuePair<int, HatKey> kv in next) worn[kv.Key] = kv.Value;
            SetLocalWorn();
        }

        public void Client_OnFound(byte[] data)
        {
            FoundReason reason = FoundReason.Found;
            string extra = "";
            int idx;
            HatKey? k;
            using (BinaryReader r = HatNet.Reader(data))
            {
                idx = r.ReadInt32();
                k = HatNet.ReadKey(r);
                // Reason and extra are read only when bytes remain; a payload that ends after the
                // key keeps the Found and empty defaults.
                if (r.BaseStream.Position < r.BaseStream.Length)
                {
                    reason = (FoundReason)r.ReadByte();
                    extra = r.ReadString();
                }
            }
            // A message without a key shows nothing at all, not even the chat line.
            if (!k.HasValue) return;
            Hat hat = HatGen.Generate(k.Value);

            string who = PlayerName(idx);
            string rarePart = "<color=" + HatGen.RarityHex(k.Value.Rarity) + ">[" + k.Value.Rarity + "]</color> " + hat.RichName();

            string verb;
            switch (reason)
            {
                case FoundReason.TradeUp: verb = " traded up for a "; break;
                case FoundReason.Crate: verb = " unboxed a "; break;
                case FoundReason.Store: verb = " bought a "; break;
                case FoundReason.Worn: verb = " put on a "; break;
                default: verb = " found a "; break;
            }

            // everyone in the crew hears it
            Chat("<color=#FFD54A>" + who + "</color>" + verb + rarePart
                + (reason == FoundReason.Crate && extra.Length > 0 ? " from a " + extra : "") + "!");

            // Everyone gets the chat line; only the player the hat was given to gets the result
            // text, tip, equip and jingle.
            bool mine = idx == IndexOf(LocalPlayer);
            if (mine)
            {
                Economy.OnLocalHatResult(reason);
                if (ShopWindow.IsOpen && reason == FoundReason.TradeUp)
                    ShopWindow.OnNotice("<color=#9CFFB0>Trade-up:</color> you got " + rarePart + "! It's on your hat rack.");
                Economy.LastResult = "<color=#9CFFB0>" + (reason == FoundReason.TradeUp ? "Trade-up result:" : reason == FoundReason.Crate ? "Unboxed:" : reason == FoundReason.Store ? "Bought:" : "Found:") + "</color>\n" + hat.Tooltip();
                Economy.LastResultTime = Time.time;

                if (reason == FoundReason.Store)
                    HatInteraction.Flash("Bought " + hat.RichName() + "!\nHang it on the hat rack... I mean, it's on the rack.", 3.5f);

                // When Collection.Add returns false, handling stops here unless the reason is
                // Worn, which goes on to equip the hat anyway.
                if (!Collection.Add(k.Value) && reason != FoundReason.Worn) return;

                // picked up straight off a hat rack: just put it on — no tip
                if (reason == FoundReason.Worn)
                {
                    // IndexOf gives the hat's position in the collection, or -1 if it isn't there,
                    // which Equip treats as no hat.
                    Equip(Collection.Hats.IndexOf(k.Value));
                    PlayJingle();
                    Economy.RefreshTerminalIfOpen();
                    return;
                }

                string head = reason == FoundReason.TradeUp ? "Trade-up complete!"
                    : reason == FoundReason.Crate ? "Crate opened!"
                    : reason == FoundReason.Store ? "Purchased!" : "You found a hat!";
                Tip(head, "[" + k.Value.Rarity + "] " + hat.Name + "\nIt's on your hat rack on the ship.");

                // With auto-equip on and nothing worn, the collection's last entry is equipped;
                // otherwise the label just shows for 5 seconds.
                if (Plugin.CfgAutoEquip.Value && !Collection.Equipped.HasValue)
                    Equip(Collection.Hats.Count - 1);
                else
                    ShowLabel(5f);

                PlayJingle();
                Economy.RefreshTerminalIfOpen();
            }
        }

        /// <summary>
        /// Returns "Someone" for an index outside the slots or an empty slot.
        /// </summary>
        public static string PlayerName(int idx)
        {
            var ps = Players;
            if (ps != null && idx >= 0 && idx < ps.Length && ps[idx] != null)
                return ps[idx].playerUsername;
            return "Someone";
        }

        public static bool IsLocalIndex(int idx) { return idx == IndexOf(LocalPlayer); }

        public static void PlayJingle()
        {
            try
            {
                HUDManager hud = HUDManager.Instance;
                if (hud != null && hud.UIAudio != null && hud.levelIncreaseSFX != null)
                    hud.UIAudio.PlayOneShot(hud.levelIncreaseSFX, 0.6f);
            }
            catch { }
        }

        /// <summary>Chat/tip helpers for the shop's RPCs.</summary>
        public static void ChatPublic(string msg) { Chat(msg); }
        public static void TipPublic(string header, string body) { Tip(header, body); }

        /// <summary>
        /// Reads the whole id list before deciding what to do with it.
        /// </summary>
        public void Client_OnMarked(byte[] data)
        {
            HashSet<ulong> ids = new HashSet<ulong>();
            using (BinaryReader r = HatNet.Reader(data))
            {
                int n = r.ReadInt32();
                for (int i = 0; i < n; i++) ids.Add(r.ReadUInt64());
            }

            // The host already holds the authoritative set and ignores its own broadcast; every
            // receiver still resets hintTimer.
            if (!HatNet.IsHost)
            {
                marked.Clear();
                foreach (ulong id in ids) marked.Add(id);
            }
            hintTimer = 0f;  // refresh hint text right away
        }

        /// <summary>
        /// Appended to a scan node's subText and later removed with Replace, so it must match
        /// exactly; the Contains check keeps it from being added twice.
        /// </summary>
        const string Hint = " <color=#FFD54A>(something rattles inside)</color>";

        void RefreshHints()
        {
            // drop the hint from anything no longer marked
            foreach (ulong id in new List<ulong>(hinted.Keys))
            {
                if (!marked.Contains(id))
                {
                    ScanNodeProperties p = hinted[id];
                    if (p != null && p.subText != null) p.subText = p.subText.Replace(Hint, "");
                    hinted.Remove(id);
                }
            }
            // Removal above runs even when hints are off, so turning the option off strips
            // suffixes already shown.
            if (!Plugin.CfgScanHint.Value || marked.Count == 0) return;

            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || nm.SpawnManager == null) return;

            foreach (ulong id in marked)
            {
                NetworkObject no;
                // Ids not spawned on this client are skipped and tried again on the next
                // one-second refresh.
                if (!nm.SpawnManager.SpawnedObjects.TryGetValue(id, out no) || no == null) continue;

                ScanNodeProperties node;
                // The node is cached per id; if the cached node was destroyed, the null check
                // finds it again, including on inactive children.
                if (!hinted.TryGetValue(id, out node) || node == null)
                {
                    node = no.GetComponentInChildren<ScanNodeProperties>(true);
                    if (node == null) continue;
                    hinted[id] = node;
                }

                if (node.subText == null) node.subText = "";
                if (!node.subText.Contains(Hint))
                    node.subText += Hint;
            }
        }

        // ------------------------------------------------------------------ hat visuals (every client)

        class Visual
        {
            public PlayerControllerB Player;
            public GameObject Go;
            public HatKey Key;
            public int HeadVersion;

            // what's currently applied to Go, so the Update loop only touches the renderers on change
            public int Shown = -1;   // (int)shadowCasting * 2 | enabled
            public int Layer = -1;
        }

        /// <summary>The head geometry a hat gets positioned against, in the head parent's local space.</summary>
        struct HeadInfo
        {
            public Vector3 Center;   // head center, head-parent local space
            public Vector3 Up;       // player up, head-parent local space
            public Vector3 Fwd;      // player forward, head-parent local space
            public float Radius;     // head radius in head-parent local units
            public bool Measured;    // true: sampled from the actual body mesh, not the fallback guess
        }

        /// <summary>Every client builds each hat from its own key and keeps its renderers in step with the
        /// wearer's body (shadow mode, visibility, layer).</summary>
        void UpdateVisuals()
        {
            // Measuring first lets a new HeadVersion refit hats on this same frame.
            TryMeasureHead();
            var ps = Players;
            if (ps == null) { ClearVisuals(); return; }
            PlayerControllerB local = LocalPlayer;

            // A visual survives only while the same key is worn by the same controller in that
            // slot and its object is still parented; anything else is destroyed here and rebuilt
            // in the loop below.
            List<int> stale = new List<int>(visuals.Keys);
            foreach (int idx in stale)
            {
                Visual v = visuals[idx];
                HatKey cur;
                bool keep = worn.TryGetValue(idx, out cur) && cur.Equals(v.Key)
                    && v.Go != null && v.Go.transform.parent != null
                    && idx < ps.Length && ps[idx] == v.Player;
                if (keep)
                {
                    // re-fit a cached hat once the head geometry changes
                    if (v.HeadVersion != HeadVersion)
                    {
                        // A refit waits for the wearer to stand unless a measured or fallback head
                        // exists, because the per-player estimate reads the live camera position.
                        if (headMeasured || fallbackReady
                            || (!v.Player.isCrouching && !v.Player.isClimbingLadder && !v.Player.isPlayerDead))
                        {
                            v.HeadVersion = HeadVersion;
                            try { Attach(v.Player, v.Go, HatGen.Generate(v.Key)); }
                            catch (Exception e) { Plugin.Log.LogWarning("refit: " + e.Message); }
                        }
                    }
                    continue;
                }

                if (v.Go != null) Destroy(v.Go);
                visuals.Remove(idx);
            }

            foreach (KeyValuePair<int, HatKey> kv in worn)
            {
                int idx = kv.Key;
                if (idx < 0 || idx >= ps.Length) continue;
                PlayerControllerB p = ps[idx];
                // Slots neither controlled nor dead get no hat; dead wearers keep theirs.
                if (p == null || (!p.isPlayerControlled && !p.isPlayerDead)) continue;

                Visual v;
                if (!visuals.TryGetValue(idx, out v))
                {
                    // build only while the wearer stands; retry once they're back on their feet
                    if (p.isCrouching || p.isClimbingLadder || p.isPlayerDead) continue;

                    // Built from the key alone, so every client makes the same hat from the same
                    // WearSync data.
                    Hat hat = HatGen.Generate(kv.Value);
                    GameObject go = HatVisuals.Build(hat);
                    Attach(p, go, hat);

                    // The lantern hangs off the night-vision light, or the helmet light when there
                    // is none.
                    float lantern = hat.GetEffect(EffectType.Lantern);
                    if (lantern > 0f)
                        HatVisuals.AddLantern(go, p.nightVision != null ? p.nightVision : p.helmetLight, hat, lantern);

                    v = new Visual { Player = p, Go = go, Key = kv.Value, HeadVersion = HeadVersion };
                    visuals[idx] = v;
                }

                // follow the body's own shadow mode and visibility
                SkinnedMeshRenderer m = p.thisPlayerModel;

                // With no body model, the local living player's hat only casts shadows and
                // everyone else's renders normally.
                ShadowCastingMode shadow = m != null ? m.shadowCastingMode
                    : (p == local && !p.isPlayerDead ? ShadowCastingMode.ShadowsOnly : ShadowCastingMode.On);

                bool shown = m == null || (m.enabled && m.gameObject.activeInHierarchy);

                // keep the hat on the same layer the game uses for this body
                int desiredLayer = m != null ? m.gameObject.layer : v.Go.layer;

                // Shadow mode and visibility packed into one int: ShadowsOnly (3) and shown gives
                // 7, so renderers are touched only when the pair changes.
                int state = (int)shadow * 2 + (shown ? 1 : 0);
                if (v.Shown != state)
                {
                    v.Shown = state;
                    foreach (Renderer r in v.Go.GetComponentsInChildren<Renderer>(true))
                    {
                        r.shadowCastingMode = shadow;
                        r.enabled = shown;
                    }
                }
                if (v.Layer != desiredLayer)
                {
                    v.Layer = desiredLayer;
                    SetLayerRecursive(v.Go, desiredLayer);
                }
            }
        }

        /// <summary>The transform a hat is parented to: the costume container, else the global head, else
        /// the player itself.</summary>
        static Transform HeadParent(PlayerControllerB p)
        {
            Transform t = p.headCostumeContainer != null ? p.headCostumeContainer : p.playerGlobalHead;
            return t != null ? t : p.transform;
        }

        /// <summary>The camera's world position, falling back to a point just above the head parent when the
        /// camera is missing or implausibly far away.</summary>
        static Vector3 CamPos(PlayerControllerB p, Transform parent)
        {
            Vector3 cam = p.gameplayCamera != null ? p.gameplayCamera.transform.position : parent.position + p.transform.up * 0.1f;
            if ((cam - parent.position).sqrMagnitude > 1f) cam = parent.position + p.transform.up * 0.1f;
            return cam;
        }

        /// <summary>Sample the local player's baked body mesh and remember where the head is and how big it
        /// is, so a hat wraps the real head. Retried every few seconds until it works or runs out of tries.</summary>
        void TryMeasureHead()
        {
            // Skips once measured, once the tries are spent and a fallback exists, or until
            // nextMeasureTry comes round.
            if (headMeasured || (measureTries >= MaxMeasureTries && fallbackReady) || Time.time < nextMeasureTry) return;
            PlayerControllerB p = LocalPlayer;
            // Only measures a standing local player who is alive, not in a special animation and
            // not in the terminal, so the pose is upright.
            if (p == null || !p.isPlayerControlled || p.isPlayerDead || p.isCrouching || p.isClimbingLadder
                || p.inSpecialInteractAnimation || p.inTerminalMenu) return;
            // the camera must be reasonably level for the up/side test below
            if (p.gameplayCamera == null || Mathf.Abs(Vector3.Dot(p.gameplayCamera.transform.forward, p.transform.up)) > 0.35f) return;

            // The fallback is made once, on the first call that passes the pose checks, and bumps
            // HeadVersion so hats move from per-player estimates to the shared guess.
            if (!fallbackReady)
            {
                fallbackHead = EstimateHead(p, HeadParent(p));
                fallbackReady = true;
                HeadVersion++;
            }
            if (measureTries >= MaxMeasureTries) return;

            // Counted before the attempt, so failures also use up tries; 12 tries at least 4
            // seconds apart give up after at least 44 seconds.
            nextMeasureTry = Time.time + 4f;
            measureTries++;

            SkinnedMeshRenderer smr = p.thisPlayerModel;
            if (smr == null) return;
            Transform parent = HeadParent(p);
            Mesh baked = null;
            try
            {
                baked = new Mesh();
                // Bakes the skinned body into a temporary mesh in its current pose; the finally
                // block destroys it.
                smr.BakeMesh(baked);
                Vector3[] verts = baked.vertices;
                if (verts == null || verts.Length < 100)
                {
                    Plugin.Log.LogInfo("HatHunt: helmet measure: no mesh data (" + (verts != null ? verts.Length : 0) + ")");
                    return;
                }

                Vector3 up = p.transform.up, fwd = p.transform.forward, cam = CamPos(p, parent);
                Vector3 body = smr.transform.position;
                Quaternion bodyRot = smr.transform.rotation;

                // every vertex near the camera: its height along up and its sideways offset
                var heights = new List<float>();
                var sides = new List<Vector3>();
                foreach (Vector3 vert in verts)
                {
                    // Each vertex goes to world space through the renderer's position and
                    // rotation, then is made relative to the camera and split into height along up
                    // and a sideways offset.
                    Vector3 rel = body + bodyRot * vert - cam;
                    float height = Vector3.Dot(rel, up);
                    Vector3 side = rel - up * height;
                    // Keeps points from 0.35 below to 0.8 above the camera and within 0.5 sideways
                    // of it.
                    if (height >= -0.35f && height <= 0.8f && side.sqrMagnitude <= 0.5f * 0.5f)
                    {
                        heights.Add(height);
                        sides.Add(side);
                    }
                }
                if (heights.Count < 50)
                {
                    Plugin.Log.LogInfo("HatHunt: helmet measure: too few points near the head (" + heights.Count + ")");
                    return;
                }

                // the head top: the fifth-highest point close to the camera's column
                var tops = new List<float>();
                // Only points within 0.35 sideways of the camera's column count toward the top.
                for (int i = 0; i < heights.Count; i++)
                    if (sides[i].sqrMagnitude < 0.35f * 0.35f)
                        tops.Add(heights[i]);
                tops.Sort();
                tops.Reverse();
                if (tops.Count < 10) return;

                // After the descending sort, index 4 is the fifth-highest point, which keeps a few
                // stray high vertices from setting the top.
                float top = tops[Mathf.Min(4, tops.Count - 1)];
                Vector3 anchor = Vector3.zero;
                int votes = 0;
                // The anchor is the mean sideways offset of points from 3 cm below to 1 cm above
                // the top: the head's horizontal centre relative to the camera.
                for (int i = 0; i < heights.Count; i++)
                {
                    if (heights[i] > top - 0.03f && heights[i] <= top + 0.01f)
                    {
                        anchor += sides[i];
                        votes++;
                    }
                }
                if (votes > 0) anchor /= votes;

                // fit a sphere through two cross-sections below the top
                float sizeSum = 0f;
                int fits = 0;
                // Two slices, 8 and 14 cm below the top, each ±1.2 cm thick, each giving one
                // sphere radius.
                foreach (float depth in new float[] { 0.08f, 0.14f })
                {
                    var ds = new List<float>();
                    for (int i = 0; i < heights.Count; i++)
                    {
                        if (heights[i] < top - depth + 0.012f && heights[i] > top - depth - 0.012f)
                            ds.Add((sides[i] - anchor).magnitude);
                    }
                    if (ds.Count < 6) continue;
                    ds.Sort();
                    // The 60th-percentile distance from the anchor is taken as that slice's
                    // radius, which is less swayed by outliers than the maximum.
                    float d = ds[Mathf.Clamp((int)(ds.Count * 0.6f), 0, ds.Count - 1)];
                    // A sphere of radius R cut at depth d below its top has slice radius r with r²
                    // = 2Rd − d², so R = (r² + d²) / 2d; r = 0.2 at d = 0.08 gives 0.0464 / 0.16 =
                    // 0.29.
                    float rad = (d * d + depth * depth) / (2f * depth);
                    if (rad > 0.08f && rad < 0.5f)
                    {
                        sizeSum += rad;
                        fits++;
                    }
                }
                // Rejects the attempt when no slice gives a radius between 0.08 and 0.5, or the
                // top is outside 0.04–0.7 above the camera.
                if (fits == 0 || top < 0.04f || top > 0.7f)
                {
                    Plugin.Log.LogInfo("HatHunt: helmet measure: shape didn't make sense (top " + top.ToString("0.000") + ", fits " + fits + ")");
                    return;
                }

                // The mean of the accepted fits, clamped to 0.12–0.42, with the centre one radius
                // below the top, straight over the anchor.
                float radius = Mathf.Clamp(sizeSum / fits, 0.12f, 0.42f);
                Vector3 center = cam + anchor + up * (top - radius);
                // The radius is stored in head-parent local units by dividing by the parent's x
                // scale; the floor keeps a zero scale from dividing by zero.
                float scale = Mathf.Max(0.0001f, Mathf.Abs(parent.lossyScale.x));
                measuredHead = new HeadInfo
                {
                    Center = parent.InverseTransformPoint(center),
                    Up = parent.InverseTransformDirection(up).normalized,
                    Fwd = parent.InverseTransformDirection(fwd).normalized,
                    Radius = radius / scale,
                    Measured = true
                };

                headMeasured = true;
                HeadVersion++;
                Plugin.Log.LogInfo("HatHunt: measured the helmet: radius " + radius.ToString("0.000") + " m, top " + top.ToString("0.000")
                    + " m above the eyes (" + heights.Count + " points)");
            }
            catch (Exception e)
            {
                Plugin.Log.LogInfo("HatHunt: helmet measure failed: " + e.Message);
            }
            finally
            {
                // Runs on every early return as well, so the temporary mesh is always freed.
                if (baked != null) Destroy(baked);
            }
        }

        /// <summary>A fallback head guess from the camera position and the body's bounds.</summary>
        static HeadInfo EstimateHead(PlayerControllerB p, Transform parent)
        {
            float scale = Mathf.Max(0.0001f, Mathf.Abs(parent.lossyScale.x));
            Vector3 up = p.transform.up;
            Vector3 fwd = p.transform.forward;
            Vector3 cam = CamPos(p, parent);

            // Default radius 0.23 with the centre 3 cm above and 2 cm behind the camera. If the
            // body bounds' top lies 0.18–0.32 above the camera, the centre moves to one radius
            // under it: a top of 0.26 gives a centre 0.03 above the camera.
            float headRadius = 0.23f;
            Vector3 topCenter = cam + up * 0.03f - fwd * 0.02f;
            try
            {
                if (p.thisPlayerModel != null)
                {
                    float top = Vector3.Dot(p.thisPlayerModel.bounds.max - cam, up);
                    // Bounds tops outside that range leave the default in place, and any exception
                    // here is ignored.
                    if (top > 0.18f && top < 0.32f)
                        topCenter = cam + up * (top - headRadius) - fwd * 0.02f;
                }
            }
            catch { }

            return new HeadInfo
            {
                Center = parent.InverseTransformPoint(topCenter),
                Up = parent.InverseTransformDirection(up).normalized,
                Fwd = parent.InverseTransformDirection(fwd).normalized,
                Radius = headRadius / scale
            };
        }

        /// <summary>
        /// Uses the measured head, else the shared fallback, else a fresh estimate for this player.
        /// </summary>
        static HeadInfo HeadFor(PlayerControllerB p, Transform parent)
        {
            float scale = Mathf.Max(0.0001f, Mathf.Abs(parent.lossyScale.x));
            HeadInfo h;
            if (headMeasured) h = measuredHead;
            else if (fallbackReady) h = fallbackHead;
            else h = EstimateHead(p, parent);

            // A configured radius above 0.01 overrides the head size, and the centre shifts so the
            // top stays put: at scale 1, 0.25 overridden to 0.20 moves the centre up 0.05.
            if (Plugin.CfgHeadRadius.Value > 0.01f)
            {
                float r = Plugin.CfgHeadRadius.Value / scale;
                h.Center += h.Up * (h.Radius - r);   // keep the hat's base flush with the head, whatever size you pick
                h.Radius = r;
            }
            return h;
        }

        /// <summary>
        /// The guess from the local player, made once in TryMeasureHead; fallbackReady says it is
        /// set.
        /// </summary>
        static HeadInfo fallbackHead;
        static bool fallbackReady;

        /// <summary>Walk up to the nearest active ancestor, so a hat never sits under a disabled object.</summary>
        static Transform ActiveAncestor(Transform t)
        {
            while (t != null && !t.gameObject.activeInHierarchy) t = t.parent;
            return t;
        }

        /// <summary>The hat's parent and its local pose there, with the config's scale, height and forward
        /// offsets applied.</summary>
        public static void HatLocalPose(PlayerControllerB p, Hat hat, out Transform parent, out Matrix4x4 local)
        {
            // Size and lift come from HatVisuals for this head radius and are both scaled by the
            // configured scale.
            Transform head = HeadParent(p);
            HeadInfo hl = HeadFor(p, head);
            float headScale = Mathf.Max(0.0001f, Mathf.Abs(head.lossyScale.x));

            float size, lift;
            HatVisuals.HeadPlacement(hat, hl.Radius, out size, out lift);
            // The configured scale is clamped to 0.2–5.
            float s = Mathf.Clamp(Plugin.CfgScale.Value, 0.2f, 5f);
            size *= s;
            lift *= s;

            // Forward is flattened against the head's up, so the hat sits level; if that leaves
            // nothing, local +Z is used.
            Vector3 fwd = Vector3.ProjectOnPlane(hl.Fwd, hl.Up);
            if (fwd.sqrMagnitude < 0.001f) fwd = Vector3.forward;
            fwd.Normalize();

            // Height and forward offsets are configured in world metres and divided by the head's
            // scale to become local units.
            Vector3 pos = hl.Center + hl.Up * (lift + Plugin.CfgHeight.Value / headScale) + fwd * (Plugin.CfgForward.Value / headScale);
            local = Matrix4x4.TRS(pos, Quaternion.LookRotation(fwd, hl.Up), Vector3.one * size);
            parent = head;
            // When the head is inactive, the hat goes under the nearest active ancestor instead,
            // with the matrix re-expressed so its world pose doesn't change.
            if (!head.gameObject.activeInHierarchy)
            {
                Transform anchor = ActiveAncestor(head.parent);
                if (anchor != null) { local = anchor.worldToLocalMatrix * head.localToWorldMatrix * local; parent = anchor; }
            }
        }

        /// <summary>Where the hat's pose lands in world space — the same pose Attach builds, no side effects.</summary>
        public static Matrix4x4 HatWorldMatrix(PlayerControllerB p, Hat hat)
        {
            Transform parent; Matrix4x4 local;
            HatLocalPose(p, hat, out parent, out local);
            return parent.localToWorldMatrix * local;
        }

        /// <summary>Apply a local TRS matrix to a transform.</summary>
        public static void SetLocalMatrix(Transform t, Matrix4x4 m)
        {
            // Translation comes from column 3; the lengths of columns 0–2 become the scale, and
            // columns 2 and 1 give the rotation, which is left alone when either is near zero.
            t.localPosition = m.GetColumn(3);
            Vector3 fwd = m.GetColumn(2);
            Vector3 up = m.GetColumn(1);
            if (fwd.sqrMagnitude > 1e-10f && up.sqrMagnitude > 1e-10f)
                t.localRotation = Quaternion.LookRotation(fwd, up);
            t.localScale = new Vector3(((Vector3)m.GetColumn(0)).magnitude, up.magnitude, fwd.magnitude);
        }

        /// <summary>
        /// Parents with worldPositionStays false, then writes the pose from HatLocalPose, so the
        /// result is the same as HatWorldMatrix.
        /// </summary>
        static void Attach(PlayerControllerB p, GameObject go, Hat hat)
        {
            Transform parent; Matrix4x4 local;
            HatLocalPose(p, hat, out parent, out local);
            go.transform.SetParent(parent, false);
            SetLocalMatrix(go.transform, local);

            // Uses the body model's layer, or the player's own layer when there is no model.
            int layer = p.thisPlayerModel != null ? p.thisPlayerModel.gameObject.layer : p.gameObject.layer;
            SetLayerRecursive(go, layer);

            if (p == LocalPlayer && !loggedLocalAttach)
            {
                loggedLocalAttach = true;
                Vector3 eye = p.gameplayCamera != null ? p.gameplayCamera.transform.position : p.transform.position;
                Plugin.Log.LogInfo("HatHunt: your hat is on '" + parent.name + "' (active " + go.activeInHierarchy + "), "
                    + (go.transform.position - eye).ToString("F3") + " from your eyes, size x"
                    + go.transform.lossyScale.x.ToString("0.00")
                    + (headMeasured ? " (helmet measured)" : " (helmet estimated)"));
            }
        }

        /// <summary>
        /// Sets the layer on the object and on every descendant, depth first.
        /// </summary>
        static void SetLayerRecursive(GameObject go, int layer)
        {
            go.layer = layer;
            foreach (Transform child in go.transform)
                SetLayerRecursive(child.gameObject, layer);
        }

        // ------------------------------------------------------------------ stats on my own character

        /// <summary>Scale the player's movement fields by the worn hat's stats, undoing the previous scale first.</summary>
        public void ApplyFields(PlayerControllerB p)
        {
            // A new controller resets the applied multipliers to 1, since its fields were never
            // scaled.
            if (p != trackedPlayer)
            {
                trackedPlayer = p;
                appliedMove = appliedJump = appliedClimb = appliedReach = 1f;
            }
            // Dead players get HatStats.None, so every earlier multiplier is divided back out.
            HatStats s = p.isPlayerDead ? HatStats.None : Stats;

            // Each field is rewritten only when its multiplier changed, so repeated calls with the
            // same stats leave the fields alone.
            if (!Mathf.Approximately(appliedMove, s.Move))
            {
                p.movementSpeed = p.movementSpeed / appliedMove * s.Move;
                appliedMove = s.Move;
            }
            if (!Mathf.Approximately(appliedJump, s.Jump))
            {
                p.jumpForce = p.jumpForce / appliedJump * s.Jump;
                appliedJump = s.Jump;
            }
            if (!Mathf.Approximately(appliedClimb, s.Climb))
            {
                p.climbSpeed = p.climbSpeed / appliedClimb * s.Climb;
                appliedClimb = s.Climb;
            }
            if (!Mathf.Approximately(appliedReach, s.Reach))
            {
                p.grabDistance = p.grabDistance / appliedReach * s.Reach;
                appliedReach = s.Reach;
            }
        }

        /// <summary>Scale this frame's stamina change: regen when it went up, drain when it went down.</summary>
        public void AdjustSprint(PlayerControllerB p, float before)
        {
            // before is the meter ahead of this frame's change; only that change is rescaled.
            float now = p.sprintMeter;
            float delta = now - before;
            if (Mathf.Approximately(delta, 0f)) return;
            // A rise uses StaminaRegen and a fall uses Drain: 0.5 rising to 0.52 at 1.5 becomes
            // 0.53, and 0.5 falling to 0.45 at 0.8 becomes 0.46, clamped to 0–1.
            float mult = delta >= 0f ? Stats.StaminaRegen : Stats.Drain;
            if (Mathf.Approximately(mult, 1f)) return;
            p.sprintMeter = Mathf.Clamp01(before + delta * mult);
        }

        /// <summary>Slow health regeneration from the worn hat.</summary>
        public void TickRegen(PlayerControllerB p)
        {
            // No regen without a heal interval, at 0 health or at full health; the timer resets so
            // a later wound starts a fresh interval.
            if (Stats.HealInterval <= 0f || p.health <= 0 || p.health >= 100)
            {
                regenTimer = 0f;
                return;
            }
            regenTimer += Time.deltaTime;
            if (regenTimer < Stats.HealInterval) return;
            regenTimer = 0f;
            // One point per interval: with HealInterval 2, health climbs 1 HP every 2 seconds
            // until it reaches 100.
            p.health = Mathf.Min(100, p.health + 1);
            try
            {
                if (HUDManager.Instance != null) HUDManager.Instance.UpdateHealthUI(p.health, false);
                // The critically injured state is lifted once health reaches 20; HUD failures are
                // ignored.
                if (p.criticallyInjured && p.health >= 20) p.MakeCriticallyInjured(false);
            }
            catch { }
        }

        // ------------------------------------------------------------------ hud slot

        void UpdateHud()
        {
            HUDManager hud = HUDManager.Instance;
            // Without the HUD, its slot frames or a local player, the slot, label and panel are
            // torn down and rebuilt once they return.
            if (hud == null || hud.itemSlotIconFrames == null || hud.itemSlotIconFrames.Length == 0 || LocalPlayer == null)
            {
                if (slot != null) Destroy(slot);
                if (label != null) Destroy(label.gameObject);
                if (labelPanel != null) Destroy(labelPanel.gameObject);
                slot = null;
                return;
            }

            // A change in the HUD's slot count rebuilds the slot, so it stays beside the last item
            // slot.
            if (slot == null || slotFrameCount != hud.itemSlotIconFrames.Length) CreateSlot(hud);
            if (slot == null) return;

            bool showing = Time.time < labelUntil;
            // Redraws only when the equipped key, label visibility or hat count changes; the state
            // string looks like "key|True|4".
            string state = (Collection.Equipped.HasValue ? Collection.Equipped.Value.Serialize() : "none") + "|" + showing + "|" + Collection.Hats.Count;
            if (state == lastHudState) return;
            lastHudState = state;

            if (equippedHat != null)
            {
                // RarityColors is indexed by the rarity's enum value.
                Color c = HatGen.RarityColors[(int)equippedHat.Key.Rarity];
                slotIcon.sprite = HatVisuals.Icon(equippedHat);
                slotIcon.enabled = true;
                // The frame is tinted 35% of the way from white toward the rarity colour.
                slotFrame.color = Color.Lerp(Color.white, c, 0.35f);
                if (rarityBar != null)
                {
                    rarityBar.enabled = true;
                    rarityBar.color = c;
                }
            }
            else
            {
                slotIcon.enabled = false;
                slotFrame.color = new Color(1f, 1f, 1f, 0.7f);
                if (rarityBar != null) rarityBar.enabled = false;
            }

            if (label != null)
            {
                // The counter is 1-based: index 1 of 4 hats shows "2/4".
                if (!showing)
                    label.text = "";
                else if (Collection.Hats.Count == 0)
                    label.text = "<color=#DDDDDD>No hats yet.\nSome scrap hides one... scan for a rattle!</color>";
                else if (equippedHat == null)
                    label.text = "<color=#DDDDDD>No hat (" + Collection.Hats.Count + " owned)</color>";
                else
                    label.text = equippedHat.Tooltip() + "<size=75%><color=#CCCCCC>" + (Collection.EquippedIndex + 1) + "/" + Collection.Hats.Count + "</color></size>";
                FitLabelPanel();
            }
        }

        void FitLabelPanel()
        {
            if (labelPanel == null || label == null) return;
            // The panel is hidden whenever the label is empty.
            labelPanel.enabled = !string.IsNullOrEmpty(label.text);
            if (!labelPanel.enabled) return;

            label.ForceMeshUpdate(false, false);
            // Width is capped at 240 plus 16 padding, height gets 10 padding, and the panel sits 5
            // below the label's position.
            Vector2 pref = label.GetPreferredValues(label.text, 240f, 0f);
            float w = Mathf.Min(240f, pref.x) + 16f;
            float h = pref.y + 10f;
            labelPanelRt.sizeDelta = new Vector2(w, h);
            RectTransform lrt = (RectTransform)label.transform;
            labelPanelRt.anchoredPosition = lrt.anchoredPosition + new Vector2(0f, -5f);
        }

        static Image MakeImage(string name, Transform parent, Color c)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            Image img = go.AddComponent<Image>();
            img.color = c;
            // Not a raycast target, so the image never catches clicks meant for the HUD.
            img.raycastTarget = false;
            return img;
        }

        /// <summary>Clone the last item slot into a hat slot beside it, with a backdrop, rarity bar, key pill
        /// and a label above.</summary>
        void CreateSlot(HUDManager hud)
        {
            // Any earlier slot, label and panel are destroyed first, so a rebuild never leaves
            // duplicates behind.
            if (slot != null) Destroy(slot);
            if (label != null) Destroy(label.gameObject);
            if (labelPanel != null) Destroy(labelPanel.gameObject);
            slot = null;

            Image[] frames = hud.itemSlotIconFrames;
            slotFrameCount = frames.Length;
            Image last = frames[frames.Length - 1];
            if (last == null) return;

            slot = Instantiate(last.gameObject, last.transform.parent);
            slot.name = "HatHuntSlot";
            // Animators are removed and text emptied, so the clone no longer behaves or reads like
            // the item slot it copies.
            foreach (Animator an in slot.GetComponentsInChildren<Animator>(true)) Destroy(an);
            foreach (TextMeshProUGUI t in slot.GetComponentsInChildren<TextMeshProUGUI>(true)) t.text = "";

            slotFrame = slot.GetComponent<Image>();
            slotIcon = null;
            // The first image other than the frame becomes the icon; when there is none, a new one
            // is made inset 6 from each edge.
            foreach (Image img in slot.GetComponentsInChildren<Image>(true))
            {
                if (img != slotFrame) { slotIcon = img; break; }
            }
            if (slotIcon == null)
            {
                GameObject iconGo = new GameObject("HatIcon", typeof(RectTransform));
                iconGo.transform.SetParent(slot.transform, false);
                RectTransform irt = (RectTransform)iconGo.transform;
                irt.anchorMin = Vector2.zero;
                irt.anchorMax = Vector2.one;
                irt.offsetMin = new Vector2(6f, 6f);
                irt.offsetMax = new Vector2(-6f, -6f);
                slotIcon = iconGo.AddComponent<Image>();
            }
            slotIcon.preserveAspect = true;

            RectTransform srt = (RectTransform)slot.transform;
            RectTransform lastRt = last.rectTransform;
            // The step is the spacing between the last two slots, or 1.15 slot widths when there
            // is only one.
            Vector2 step = frames.Length > 1 && frames[frames.Length - 2] != null
                ? lastRt.anchoredPosition - frames[frames.Length - 2].rectTransform.anchoredPosition
                : new Vector2(lastRt.rect.width * 1.15f, 0f);
            // The slot sits 1.35 steps past the last one: with slots 50 apart, 67.5 beyond it, at
            // 0.9 of its scale.
            srt.anchoredPosition = lastRt.anchoredPosition + step * 1.35f;
            srt.localScale = lastRt.localScale * 0.9f;

            TMP_FontAsset font = hud.chatText != null ? hud.chatText.font : null;

            slotBackdrop = MakeImage("HatBackdrop", slot.transform, new Color(0.04f, 0.04f, 0.06f, 0.78f));
            // Made the first sibling, so the backdrop draws behind the cloned frame and icon.
            slotBackdrop.transform.SetAsFirstSibling();
            RectTransform brt = (RectTransform)slotBackdrop.transform;
            brt.anchorMin = Vector2.zero;
            brt.anchorMax = Vector2.one;
            brt.offsetMin = new Vector2(4f, 4f);
            brt.offsetMax = new Vector2(-4f, -4f);

            rarityBar = MakeImage("HatRarity", slot.transform, Color.white);
            RectTransform rrt = (RectTransform)rarityBar.transform;
            rrt.anchorMin = new Vector2(0f, 0f);
            rrt.anchorMax = new Vector2(1f, 0f);
            rrt.pivot = new Vector2(0.5f, 0f);
            rrt.offsetMin = new Vector2(5f, 5f);
            // Anchored to the bottom edge, with y offsets 5 and 9 giving a bar 4 units tall, inset
            // 5 from each side.
            rrt.offsetMax = new Vector2(-5f, 9f);

            Image pill = MakeImage("HatKeyPill", slot.transform, new Color(0.02f, 0.02f, 0.03f, 0.92f));
            RectTransform prt = (RectTransform)pill.transform;
            Vector2 corner = new Vector2(1f, 0f);
            prt.anchorMax = corner;
            prt.anchorMin = corner;
            prt.pivot = new Vector2(1f, 1f);
            prt.sizeDelta = new Vector2(24f, 15f);
            // Pivoted at its top-right and anchored to the slot's bottom-right corner, offset by 6
            // and 4, so the 24 by 15 pill hangs below that corner.
            prt.anchoredPosition = new Vector2(6f, 4f);

            GameObject keyGo = new GameObject("HatKey", typeof(RectTransform));
            keyGo.transform.SetParent(pill.transform, false);
            keyLabel = keyGo.AddComponent<TextMeshProUGUI>();
            if (font != null) keyLabel.font = font;
            // Shows the cycle key when quick swap is on, otherwise the inspect key.
            keyLabel.text = (Plugin.CfgQuickSwap.Value ? Plugin.CfgNextKey.Value : Plugin.CfgInspectKey.Value).ToUpperInvariant();
            keyLabel.fontSize = 11f;
            keyLabel.fontStyle = FontStyles.Bold;
            keyLabel.alignment = TextAlignmentOptions.Center;
            keyLabel.color = new Color(1f, 0.85f, 0.35f, 1f);
            keyLabel.raycastTarget = false;
            keyLabel.enableWordWrapping = false;
            try
            {
                keyLabel.outlineWidth = 0.25f;
                keyLabel.outlineColor = new Color32(0, 0, 0, 255);
            }
            catch { }
            RectTransform krt = (RectTransform)keyGo.transform;
            krt.anchorMin = Vector2.zero;
            krt.anchorMax = Vector2.one;
            krt.offsetMin = Vector2.zero;
            krt.offsetMax = Vector2.zero;

            // The panel and label are siblings of the slot and share its anchors, so their
            // anchoredPosition values line up with the slot's.
            labelPanel = MakeImage("HatHuntLabelPanel", slot.transform.parent, new Color(0.03f, 0.03f, 0.05f, 0.82f));
            labelPanelRt = (RectTransform)labelPanel.transform;
            labelPanelRt.anchorMin = srt.anchorMin;
            labelPanelRt.anchorMax = srt.anchorMax;
            labelPanelRt.pivot = new Vector2(0.5f, 0f);
            labelPanel.enabled = false;

            GameObject labelGo = new GameObject("HatHuntLabel", typeof(RectTransform));
            labelGo.transform.SetParent(slot.transform.parent, false);
            label = labelGo.AddComponent<TextMeshProUGUI>();
            if (font != null) label.font = font;
            label.fontSize = 11f;
            label.alignment = TextAlignmentOptions.Bottom;
            label.enableWordWrapping = true;
            label.raycastTarget = false;
            label.richText = true;
            label.color = Color.white;
            try
            {
                label.outlineWidth = 0.18f;
                label.outlineColor = new Color32(0, 0, 0, 255);
            }
            catch { }
            RectTransform lrt = (RectTransform)labelGo.transform;
            lrt.anchorMin = srt.anchorMin;
            lrt.anchorMax = srt.anchorMax;
            lrt.pivot = new Vector2(0.5f, 0f);
            lrt.sizeDelta = new Vector2(240f, 140f);
            // The label's bottom edge sits 0.75 slot heights above the slot's position, and the
            // text grows upward from there.
            lrt.anchoredPosition = srt.anchoredPosition + new Vector2(0f, srt.rect.height * 0.75f);

            // Forces the next UpdateHud to fill in the new slot.
            lastHudState = null;
        }
    }
}
