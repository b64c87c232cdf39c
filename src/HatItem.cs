/*
 * A grabbable hat item that gets its hat key in one of three ways: from the shared ItemData table
 * by network id, from SetKey, or from a save id. It then builds a generated model as its child.
 * Update keeps retrying the lookup until a key exists. On the host it registers the item with
 * WorldLoot if the table lacks it. It rebuilds the model whenever the built flag is cleared, and
 * makes runaway hats twitch while they lie loose. Activating the item sends its key to the host as
 * a claim and despawns it.
 */
using System;
using UnityEngine;
using Unity.Netcode;
using GameNetcodeStuff;
using HarmonyLib;

namespace HatHunt
{
    // A hat you're carrying. Using it sends its key to the host to claim it.
    public class HatItem : GrabbableObject
    {
        public bool HasKey;
        public HatKey Key;
        public byte Flags;

        GameObject model;
        Vector3 modelBase;
        /// <summary>
        /// Cleared by SetKey, SetFlags and LoadItemSaveData, so the next Update rebuilds the model,
        /// scan text and tooltip.
        /// </summary>
        bool built;
        ScanNodeProperties scan;
        /// <summary>
        /// Runs down through a 0.28 s hop; negative values measure the rest before the next hop.
        /// </summary>
        float hopT;

        public override void Start()
        {
            base.Start();
            scan = GetComponentInChildren<ScanNodeProperties>(true);
            TryResolve();
        }

        void TryResolve()
        {
            // Only a spawned object is looked up, and only an entry with Kind 1 supplies the key
            // and flags.
            if (HasKey || NetworkObject == null || !NetworkObject.IsSpawned) return;
            if (ItemData.ById.TryGetValue(NetworkObjectId, out var it) && it.Kind == 1)
            {
                Key = it.Key; HasKey = true; Flags = it.Flags;
            }
        }

        public void SetKey(HatKey k) { Key = k; HasKey = true; built = false; }
        public void SetFlags(byte f) { if (f != Flags) { Flags = f; built = false; } }

        public override void Update()
        {
            base.Update();
            if (!HasKey) { TryResolve(); return; }
            // The host adds a table entry under the current Key for an item that has none.
            if (IsServer && NetworkObject != null && NetworkObject.IsSpawned && !ItemData.ById.ContainsKey(NetworkObjectId))
                WorldLoot.Host_Register(this, Key);
            if (!built) Rebuild();
            // SetActive is called only when the visible state disagrees with isPocketed, hiding
            // the model while pocketed.
            if (model != null && model.activeSelf == isPocketed) model.SetActive(!isPocketed);

            // the live ones twitch in place
            if (model != null && (Flags & ItemFlags.Runaway) != 0)
            {
                if (isHeld || hasBeenHeld) { model.transform.localPosition = modelBase; model.transform.localRotation = Quaternion.identity; }
                else
                {
                    bool alert = (Flags & ItemFlags.Tired) == 0;
                    // Adding NetworkObjectId offsets the phase, so hats spawned together don't
                    // twitch in step.
                    float t = Time.time * (alert ? 16f : 7f) + NetworkObjectId;
                    hopT -= Time.deltaTime;
                    // For an alert hat the threshold falls between -1.1 and -0.9, so a new hop
                    // starts after a rest of roughly one second; tired hats rest about 2.3 to 2.5
                    // s.
                    if (hopT < -(alert ? 1.1f : 2.5f) + UnityEngine.Random.value * 0.2f) hopT = 0.28f;
                    // hopT/0.28 runs from 1 to 0, so the sine traces one arc peaking at 0.08
                    // (alert) when hopT is 0.14.
                    float jump = hopT <= 0f ? 0f : Mathf.Sin(hopT / 0.28f * Mathf.PI) * (alert ? 0.08f : 0.03f);
                    model.transform.localPosition = modelBase + Vector3.up * jump;
                    model.transform.localRotation = Quaternion.Euler(Mathf.Sin(t) * (alert ? 7f : 3f), Mathf.Sin(t * 0.37f) * 25f, Mathf.Cos(t * 1.3f) * (alert ? 6f : 3f));
                }
            }
        }

        void Rebuild()
        {
            built = true;
            // The old model is destroyed first so rebuilding never leaves two models under the
            // item.
            if (model != null) Destroy(model);
            try
            {
                var h = HatGen.Generate(Key);
                model = HatVisuals.Build(h);
                model.transform.SetParent(transform, false);
                model.transform.localPosition = Vector3.zero;
                model.transform.localRotation = Quaternion.identity;
                model.transform.localScale = Vector3.one * HatVisuals.ItemScale(h);
                foreach (var l in model.GetComponentsInChildren<Light>(true)) l.enabled = false;

                FitToModel();
                // Records the fitted position, which the twitch adds to and the held pose resets
                // to.
                modelBase = model.transform.localPosition;

                if (scan != null)
                {
                    scan.headerText = h.Name;
                    scan.subText = "Value: $" + scrapValue + "  [" + Key.Rarity + "]";
                    if ((Flags & ItemFlags.Runaway) != 0) scan.subText += (Flags & ItemFlags.Tired) == 0 ? "\n<color=#7FE7FF>It's... twitching?</color>" : "\n<color=#7FE7FF>It's panting. Grab it!</color>";
                }
                var mr = model.GetComponentInChildren<MeshRenderer>();
                if (mr != null) mainObjectRenderer = mr;
                customGrabTooltip = "Grab " + Key.Rarity.ToString().ToLower() + " hat : [E]";
            }
            catch (Exception e) { Plugin.Log.LogWarning("hat item build: " + e.Message); }
        }

        // render and collide from what the model actually looks and touches like, not a rule
        void FitToModel()
        {
            var renderers = model.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length == 0) return;
            Bounds b = new Bounds();
            bool hasBounds = false;
            var toLocal = transform.worldToLocalMatrix;
            foreach (var r in renderers)
            {
                var mf = r.GetComponent<MeshFilter>(); if (mf == null || mf.sharedMesh == null) continue;
                var mb = mf.sharedMesh.bounds;
                // Maps mesh space into this item's local space, so the bounds match the collider's
                // frame.
                var m = toLocal * r.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    // The three low bits of i pick the sign on x, y and z, giving the eight
                    // corners; i=5 is (+x, -y, +z).
                    Vector3 lc = mb.center + Vector3.Scale(mb.extents, new Vector3((i & 1) != 0 ? 1 : -1, (i & 2) != 0 ? 1 : -1, (i & 4) != 0 ? 1 : -1));
                    Vector3 p = m.MultiplyPoint3x4(lc);
                    if (!hasBounds) { b = new Bounds(p, Vector3.zero); hasBounds = true; } else b.Encapsulate(p);
                }
            }
            if (!hasBounds) return;
            // every hat rests the same way: its lowest point a little above where the item is
            float lift = -(itemProperties != null ? itemProperties.verticalOffset : 0.06f);
            // With no itemProperties, lift is -0.06; if b.min.y is 0.1 the model moves down 0.16,
            // putting its lowest point at -0.06.
            model.transform.localPosition += Vector3.up * (lift - b.min.y);
            b.center += Vector3.up * (lift - b.min.y);
            var box = GetComponent<BoxCollider>();
            // The collider never shrinks below 0.25 by 0.15 by 0.25, even for a tiny model.
            if (box != null) { box.center = b.center; box.size = new Vector3(Mathf.Max(0.25f, b.size.x), Mathf.Max(0.15f, b.size.y), Mathf.Max(0.25f, b.size.z)); }
        }

        public override void SetControlTipsForItem()
        {
            try { if (HUDManager.Instance != null) HUDManager.Instance.ChangeControlTipMultiple(new string[] { "Put on : [LMB]" }, true, itemProperties); }
            catch { base.SetControlTipsForItem(); }
        }

        public override void ItemActivate(bool used, bool buttonDown = true)
        {
            base.ItemActivate(used, buttonDown);
            // Only the owner acts, once on button-down, while holding a hat that has a key.
            if (!buttonDown || !IsOwner || playerHeldBy == null || !HasKey) return;
            // Copied into a local so the lambda writes this key.
            var k = Key;
            HatNet.ToHost(HatNet.MsgClaimHat, HatNet.Build(w => HatNet.WriteKey(w, k)));
            playerHeldBy.DespawnHeldObject();
        }

        /// <summary>
        /// An item without a key saves 0.
        /// </summary>
        public override int GetItemDataToSave() => HasKey ? Registry.ItemId(Key) : 0;
        public override void LoadItemSaveData(int saveData)
        {
            base.LoadItemSaveData(saveData);
            // If the id matches no hat, the current key and flags stay as they were.
            if (Registry.TryItem(saveData, out var k)) { Key = k; HasKey = true; built = false; }
        }
    }
}
