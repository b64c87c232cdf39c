/*
 * Builds three network prefabs at runtime and wires them into the game's lists. Register runs once
 * NetworkManager has a prefab list. It picks a small one-handed scrap prop as a template and
 * clones it twice into hat and crate items whose visuals are stripped and whose Item data is
 * copied and rewritten. It then assembles a rack from new components and registers whichever
 * prefabs were built under fixed GlobalObjectIdHash values. AddToGameLists, called later with a
 * StartOfRound, appends the two Item assets to the item list and finds or adds the rack's
 * unlockable entry, pushing its index into the rack prefab.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Unity.Netcode;
using GameNetcodeStuff;
using UnityEngine;

namespace HatHunt
{
    // Runtime-registered network prefabs for the physical hat item and the loot crate (both
    // cloned from an existing scrap item), and the Hat Rack ship object.
    public static class NetPrefabs
    {
        /// <summary>
        /// Fixed ids written into each prefab's NetworkObject so every peer running this code
        /// registers the same hash for the same prefab; the item ids go into Item.itemId.
        /// </summary>
        public const uint HatHash = 0x4A7A4801;
        public const uint CrateHash = 0x4A7A4802;
        public const uint RackHash = 0x4A7A4803;
        public const int HatItemId = 4747001;
        public const int CrateItemId = 4747002;

        public static GameObject HatPrefab;
        public static GameObject CratePrefab;
        public static GameObject RackPrefab;
        private static GameObject holder;
        private static bool registered;
        /// <summary>
        /// GlobalObjectIdHash is looked up by name through reflection so MakeItem and MakeRack can
        /// overwrite it on the new prefabs.
        /// </summary>
        private static readonly FieldInfo HashField = AccessTools.Field(typeof(NetworkObject), "GlobalObjectIdHash");
        /// <summary>
        /// Stays -1 until AddToGameLists finds or adds the rack unlockable, then holds that entry's
        /// index in the unlockables list.
        /// </summary>
        public static int RackUnlockableId = -1;

        public static void Register()
        {
            // The flag is set only after the NetworkManager check below passes, so a call that
            // comes too early returns without marking anything and a later call can still
            // register.
            if (registered) return;
            var nm = NetworkManager.Singleton;
            if (nm == null || nm.NetworkConfig == null || nm.NetworkConfig.Prefabs == null) return;
            // Set before the try, so if building throws, the error is logged and no second attempt
            // is made.
            registered = true;
            try
            {
                holder = new GameObject("HatHunt_Prefabs");
                // Deactivated before any clone is parented under it, so the clones are inactive in
                // the hierarchy and their Awake/OnEnable do not run while they are being edited;
                // DontDestroyOnLoad keeps them across scene loads.
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);

                var template = FindItemTemplate(nm);
                if (template == null)
                {
                    Plugin.Log.LogError("HatHunt: couldn't find a scrap item to base hat items on; physical hats disabled.");
                }
                else
                {
                    // MakeItem hands the new Item out into the static HatItemProps, which
                    // SetupItem then rewrites with weight 1.02 and a value range of 20 to 300.
                    HatPrefab = MakeItem(template, "HatHuntHat", HatHash, typeof(HatItem), out HatItemProps);
                    SetupItem(HatItemProps, "Hat", HatItemId, 1.02f, 20, 300,
                        new[] { "Put on : [LMB]" }, IconFor(new HatKey(1234567, Rarity.Rare, 0)));
                    HatItemProps.verticalOffset = 0.06f;
                    // MakeItem keeps only the root collider and the scan node's collider, so
                    // resizing the root BoxCollider sets the hat's grab and physics shape.
                    var hatBox = HatPrefab.GetComponent<BoxCollider>();
                    if (hatBox != null)
                    {
                        hatBox.center = new Vector3(0f, 0.12f, 0f);
                        hatBox.size = new Vector3(0.45f, 0.3f, 0.45f);
                    }

                    CratePrefab = MakeItem(template, "HatHuntCrate", CrateHash, typeof(CrateItem), out CrateItemProps);
                    SetupItem(CrateItemProps, "Loot crate", CrateItemId, 1.12f, 12, 40,
                        new[] { "Locked: use a key on it" }, CrateIcon());
                    CrateItemProps.verticalOffset = 0.02f;
                    var crateBox = CratePrefab.GetComponent<BoxCollider>();
                    if (crateBox != null)
                    {
                        // Both centre and size are multiplied by CrateItem.ModelScale, so the box
                        // follows that constant.
                        crateBox.center = new Vector3(0f, 0.16f, 0f) * CrateItem.ModelScale;
                        crateBox.size = new Vector3(0.46f, 0.32f, 0.34f) * CrateItem.ModelScale;
                    }

                    // Only reached when a template exists; the rack below does not depend on one.
                    nm.AddNetworkPrefab(HatPrefab);
                    nm.AddNetworkPrefab(CratePrefab);
                }

                RackPrefab = MakeRack(nm);
                if (RackPrefab != null) nm.AddNetworkPrefab(RackPrefab);
                Plugin.Log.LogInfo("HatHunt: registered network prefabs (hat " + (HatPrefab != null) + ", crate " + (CratePrefab != null) + ", rack " + (RackPrefab != null) + ")");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("HatHunt prefab registration failed: " + e);
            }
        }

        static GameObject FindItemTemplate(NetworkManager nm)
        {
            // Keeps the highest-scoring candidate; a tie keeps the first one seen because the
            // comparison is strict.
            GameObject best = null; int bestScore = int.MinValue;
            foreach (var entry in nm.NetworkConfig.Prefabs.Prefabs)
            {
                var prefab = entry.Prefab;
                if (prefab == null) continue;
                var g = prefab.GetComponent<GrabbableObject>();
                // Requires the exact PhysicsProp type, so subclasses are skipped, plus a root
                // BoxCollider and a scan node, both of which MakeItem relies on.
                if (g == null || g.GetType() != typeof(PhysicsProp) || g.itemProperties == null) continue;
                var item = g.itemProperties;
                if (!item.isScrap || item.twoHanded) continue;
                if (prefab.GetComponent<BoxCollider>() == null) continue;
                if (prefab.GetComponentInChildren<ScanNodeProperties>(true) == null) continue;
                int score = 0;
                string lowerName = item.itemName.ToLowerInvariant();
                if (lowerName.Contains("mug") || lowerName.Contains("cup") || lowerName.Contains("cube") || lowerName.Contains("bottle") || lowerName.Contains("teeth")) score += 10;
                // Name matches add 10 and every component under the prefab subtracts 1; for
                // example a mug with 12 components scores -2 and beats an unmatched prop with 5
                // components at -5.
                score -= prefab.GetComponentsInChildren<Component>(true).Length;
                if (score > bestScore) { bestScore = score; best = prefab; }
            }
            if (best != null) Plugin.Log.LogInfo("HatHunt: using '" + best.name + "' as the item template.");
            return best;
        }

        // Clone `template`, swap its GrabbableObject for our `comp` (HatItem or CrateItem), and
        // copy the serialized inspector references across. Returns the stripped item GameObject.
        static GameObject MakeItem(GameObject template, string name, uint hash, Type comp, out Item props)
        {
            // Cloned under the inactive holder, so the clone starts inactive in the hierarchy.
            var go = UnityEngine.Object.Instantiate(template, holder.transform);
            go.name = name;

            var oldGrab = go.GetComponent<GrabbableObject>();
            var grab = (GrabbableObject)go.AddComponent(comp);
            // Copies the instance fields reflection returns for GrabbableObject from the
            // template's component to the new one, skipping const and readonly fields; a field
            // whose copy throws keeps its default because the exception is ignored.
            foreach (var f in typeof(GrabbableObject).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (f.IsLiteral || f.IsInitOnly) continue;
                try { f.SetValue(grab, f.GetValue(oldGrab)); } catch { }
            }
            // Destroyed only after its values are read, and at once rather than at end of frame,
            // so the new component is the only GrabbableObject left.
            UnityEngine.Object.DestroyImmediate(oldGrab);
            // Resets the template's scale so the collider sizes set in Register are in unscaled
            // units.
            go.transform.localScale = Vector3.one;
            grab.originalScale = Vector3.one;

            // The scan node keeps its own collider so the item stays scannable.
            var scan = go.GetComponentInChildren<ScanNodeProperties>(true);
            // Removes every collider except the root's and the scan node's.
            foreach (var c in go.GetComponentsInChildren<Collider>(true))
            {
                if (c.gameObject == go) continue;
                if (scan != null && c.gameObject == scan.gameObject) continue;
                UnityEngine.Object.DestroyImmediate(c);
            }
            // Recentres the scan node 0.15 above the root with a 0.4 cube, replacing the
            // template's placement.
            if (scan != null && scan.transform != go.transform)
            {
                scan.transform.localPosition = new Vector3(0f, 0.15f, 0f);
                scan.transform.localRotation = Quaternion.identity;
                scan.transform.localScale = Vector3.one;
                var scanBox = scan.GetComponent<BoxCollider>();
                if (scanBox != null)
                {
                    scanBox.center = Vector3.zero;
                    scanBox.size = Vector3.one * 0.4f;
                }
            }
            // All template renderers, meshes and LOD groups are removed, leaving only the
            // placeholder below.
            foreach (var r in go.GetComponentsInChildren<Renderer>(true)) UnityEngine.Object.DestroyImmediate(r);
            foreach (var f in go.GetComponentsInChildren<MeshFilter>(true)) UnityEngine.Object.DestroyImmediate(f);
            foreach (var lod in go.GetComponentsInChildren<LODGroup>(true)) UnityEngine.Object.DestroyImmediate(lod);

            // Gives mainObjectRenderer a MeshRenderer to point at after the template's were
            // destroyed; the 0.001 scale keeps the cube too small to see.
            var ph = new GameObject("placeholder");
            ph.transform.SetParent(go.transform, false);
            ph.transform.localScale = Vector3.one * 0.001f;
            ph.AddComponent<MeshFilter>().sharedMesh = HatVisuals.CubeMesh;
            grab.mainObjectRenderer = ph.AddComponent<MeshRenderer>();

            var no = go.GetComponent<NetworkObject>();
            // Overrides the hash Netcode uses to match this prefab between peers with the fixed
            // constant.
            HashField.SetValue(no, hash);
            // Copies the template's Item asset so the edits here and in SetupItem leave the
            // original scrap item unchanged; spawnPrefab then points the copy back at this clone.
            props = UnityEngine.Object.Instantiate(grab.itemProperties);
            props.name = name + "Item";
            props.spawnPrefab = go;
            grab.itemProperties = props;
            grab.grabbable = true;
            return go;
        }

        static void SetupItem(Item p, string itemName, int id, float weight, int minV, int maxV, string[] tips, Sprite icon)
        {
            p.itemName = itemName;
            p.itemId = id;
            p.weight = weight;
            p.isScrap = true;
            p.minValue = minV;
            p.maxValue = maxV;
            p.twoHanded = false;
            p.twoHandedAnimation = false;
            p.canBeGrabbedBeforeGameStart = true;
            p.saveItemVariable = true;
            p.syncUseFunction = false;
            p.holdButtonUse = false;
            p.toolTips = tips;
            p.restingRotation = Vector3.zero;
            if (icon != null) p.itemIcon = icon;
            // Replaces a non-null list with an empty one so the copy carries none of the
            // template's spawn position groups.
            if (p.spawnPositionTypes != null) p.spawnPositionTypes = new List<ItemGroup>();
        }

        static Sprite IconFor(HatKey k)
        {
            // Renders the icon from a hat generated for a fixed key; any failure returns null, and
            // SetupItem then keeps the template's icon.
            try { return HatVisuals.Icon(HatGen.Generate(k)); }
            catch { return null; }
        }

        // A 64x64 wooden crate with metal edges and a gold lock.
        static Sprite CrateIcon()
        {
            try
            {
                // Pixels never written keep the Color32 default, which is fully transparent, so
                // only the rectangle from x 8..55, y 12..49 and the lock are drawn.
                var px = new Color32[64 * 64];
                var wood = new Color32(150, 105, 60, 255);
                var plankLine = new Color32(90, 60, 35, 255);
                var metal = new Color32(200, 200, 205, 255);
                var lockColor = new Color32(255, 200, 60, 255);
                for (int y = 12; y < 50; y++)
                {
                    for (int x = 8; x < 56; x++)
                    {
                        // The outer 4 pixels of the rectangle on each side are metal; inside, rows
                        // 22, 32 and 42 are plank lines, while row 12 also fits the rule but lies
                        // under the edge.
                        bool edge = x < 12 || x > 51 || y < 16 || y > 45;
                        bool plank = (y - 12) % 10 == 0;
                        px[y * 64 + x] = edge ? metal : plank ? plankLine : wood;
                    }
                }
                // Drawn after the body so the 10x12 lock overwrites the middle.
                for (int y = 24; y < 36; y++)
                    for (int x = 27; x < 37; x++)
                        px[y * 64 + x] = lockColor;
                var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
                tex.SetPixels32(px);
                tex.Apply();
                return Sprite.Create(tex, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 100f);
            }
            catch { return null; }
        }

        // Hat Rack geometry.
        public const float RackScale = 1.35f;
        public const float RackYOffset = 0.95f;
        public const float RackHalfHeight = 1.2825f;   // 2.565 * 0.5

        /// <summary>
        /// Filled through MakeItem's out parameter; they stay null when no template was found,
        /// which AddToGameLists checks.
        /// </summary>
        public static Item HatItemProps;
        public static Item CrateItemProps;
        public static UnlockableItem RackUnlockable;

        public static void AddToGameLists(StartOfRound sor)
        {
            if (sor == null) return;
            try
            {
                var items = sor.allItemsList != null ? sor.allItemsList.itemsList : null;
                if (items != null)
                {
                    // The Contains checks let this run on every StartOfRound.Awake without adding
                    // duplicates.
                    if (HatItemProps != null && !items.Contains(HatItemProps)) items.Add(HatItemProps);
                    if (CrateItemProps != null && !items.Contains(CrateItemProps)) items.Add(CrateItemProps);
                }

                // Rack = a normal ship unlockable; the AutoParentToShip component on the prefab
                // handles landing on the ship.
                if (RackPrefab != null && sor.unlockablesList != null)
                {
                    var unlockables = sor.unlockablesList.unlockables;
                    // Looks the entry up by name so an existing Hat Rack entry and its index are
                    // reused instead of a second one being appended.
                    int index = unlockables.FindIndex(u => u != null && u.unlockableName == "Hat Rack");
                    if (index < 0)
                    {
                        RackUnlockable = new UnlockableItem
                        {
                            unlockableName = "Hat Rack",
                            prefabObject = RackPrefab,
                            unlockableType = 1,
                            IsPlaceable = true,
                            spawnPrefab = true,
                            alreadyUnlocked = true,
                            canBeStored = true,
                            maxNumber = 1
                        };
                        unlockables.Add(RackUnlockable);
                        // A new entry is appended, so its index is the last slot.
                        index = unlockables.Count - 1;
                    }
                    else
                    {
                        RackUnlockable = unlockables[index];
                    }
                    RackUnlockableId = index;
                    // The index is written into the prefab itself, so racks spawned afterwards
                    // carry it; this relies on MakeRack having added both components.
                    RackPrefab.GetComponent<AutoParentToShip>().unlockableID = index;
                    RackPrefab.GetComponentInChildren<PlaceableShipObject>(true).unlockableID = index;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("HatHunt: adding to game lists failed: " + e);
            }
        }

        static GameObject MakeRack(NetworkManager nm)
        {
            PlaceableShipObject vanilla = null;
            // Takes the first registered prefab that has a PlaceableShipObject with a
            // placeObjectCollider, to borrow its layer, tag, audio settings and placement sound;
            // if none exists the fallbacks below are used.
            foreach (var entry in nm.NetworkConfig.Prefabs.Prefabs)
            {
                if (entry.Prefab == null) continue;
                vanilla = entry.Prefab.GetComponentInChildren<PlaceableShipObject>(true);
                if (vanilla != null && vanilla.placeObjectCollider != null) break;
                vanilla = null;
            }

            var rack = new GameObject("HatHuntHatRack");
            rack.transform.SetParent(holder.transform, false);
            var no = rack.AddComponent<NetworkObject>();
            // The rack has no template, so its NetworkObject is added fresh and given the fixed
            // hash.
            HashField.SetValue(no, RackHash);
            var ap = rack.AddComponent<AutoParentToShip>();

            var placement = new GameObject("Placement");
            placement.transform.SetParent(rack.transform, false);
            placement.transform.localPosition = new Vector3(0f, RackYOffset, 0f);
            // Build mode raycasts against the placement collider only, so it has to carry the
            // same layer and tag a vanilla ship object's placeholder collider has.
            placement.layer = vanilla != null ? vanilla.placeObjectCollider.gameObject.layer : LayerMask.NameToLayer("PlaceableShipObjects");
            // Copies the vanilla tag unless it is empty or Untagged; assigning a tag the project
            // does not define throws, which is caught and logged so the rack is still built.
            try { placement.tag = vanilla != null && !string.IsNullOrEmpty(vanilla.placeObjectCollider.gameObject.tag) && vanilla.placeObjectCollider.gameObject.tag != "Untagged" ? vanilla.placeObjectCollider.gameObject.tag : "PlaceableObject"; }
            catch (Exception e) { Plugin.Log.LogWarning("HatHunt: couldn't tag the hat rack for build mode: " + e.Message); }
            var col = placement.AddComponent<BoxCollider>();
            // Puts the bottom of the 2.565-high box at the rack's origin: the placement sits 0.95
            // up, the centre is 1.2825 - 0.95 = 0.3325 above that, and 0.95 + 0.3325 - 1.2825 = 0.
            col.center = new Vector3(0f, RackHalfHeight - RackYOffset, 0f);
            col.size = new Vector3(1.08f, 2.565f, 1.08f);

            // Ghost mesh for the placement preview.
            var ghostGo = new GameObject("GhostMesh");
            ghostGo.transform.SetParent(rack.transform, false);
            var ghostMf = ghostGo.AddComponent<MeshFilter>();
            ghostMf.sharedMesh = HatVisuals.RackGhostMesh();
            // A fully 3D source with linear falloff from 1 to 20 units; mixer group and volume are
            // copied from the vanilla object's AudioSource when it has one.
            var ghostPlaceAudio = placement.AddComponent<AudioSource>();
            ghostPlaceAudio.playOnAwake = false;
            ghostPlaceAudio.spatialBlend = 1f;
            ghostPlaceAudio.rolloffMode = AudioRolloffMode.Linear;
            ghostPlaceAudio.minDistance = 1f;
            ghostPlaceAudio.maxDistance = 20f;
            if (vanilla != null)
            {
                var vanillaAudio = vanilla.GetComponent<AudioSource>();
                if (vanillaAudio != null)
                {
                    ghostPlaceAudio.outputAudioMixerGroup = vanillaAudio.outputAudioMixerGroup;
                    ghostPlaceAudio.volume = vanillaAudio.volume;
                }
            }

            // Links the build-mode component to the root's AutoParentToShip, the ghost mesh and
            // the placement collider, with yOffset matching the placement's height.
            var placeable = placement.AddComponent<PlaceableShipObject>();
            placeable.parentObject = ap;
            placeable.mainMesh = ghostMf;
            placeable.mainTransform = placement.transform;
            placeable.placeObjectCollider = col;
            placeable.yOffset = RackYOffset;
            if (vanilla != null) placeable.placeObjectSFX = vanilla.placeObjectSFX;

            rack.AddComponent<HatRack>();
            return rack;
        }
    }
}
