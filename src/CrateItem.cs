using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using Unity.Netcode;

namespace HatHunt
{
    // Locked crate the player can carry.  HasType stays false until its type is known, from the item map or the
    // save data; the host registers it with the world loot map while no entry exists.
    public class CrateItem : GrabbableObject
    {
        public const float ModelScale = 1.75f;

        public bool HasType;
        public CrateType Type;

        GameObject model;
        bool built;
        ScanNodeProperties scan;

        public override void Start()
        {
            base.Start();
            scan = GetComponentInChildren<ScanNodeProperties>(true);
            TryResolve();
        }

        void TryResolve()
        {
            // The id lookup only happens once the object is spawned. Until then Update keeps
            // retrying.
            if (HasType || NetworkObject == null || !NetworkObject.IsSpawned) return;
            if (ItemData.ById.TryGetValue(NetworkObjectId, out ItemInfo info) && info.Kind == 2)
            {
                Type = info.Crate;
                HasType = true;
            }
        }

        public void SetType(CrateType t)
        {
            Type = t;
            HasType = true;
            // Forces Update to rebuild the model for the new type.
            built = false;
        }

        public override void Update()
        {
            base.Update();
            if (!HasType) { TryResolve(); return; }

            // Runs on the host only, and repeats every frame until the loot map holds this id.
            if (IsServer && NetworkObject != null && NetworkObject.IsSpawned && !ItemData.ById.ContainsKey(NetworkObjectId))
                WorldLoot.Host_Register(this, Type);

            if (!built)
            {
                // Set before the try so a failing build is not retried every frame.
                built = true;
                if (model != null) Object.Destroy(model);
                try
                {
                    model = HatVisuals.BuildCrate(Type);
                    model.transform.SetParent(transform, false);
                    // Sinks the model by the item's vertical offset. CrateFx uses the same offset,
                    // so the opening crate lines up.
                    model.transform.localPosition = Vector3.down * (itemProperties != null ? itemProperties.verticalOffset : 0f);
                    model.transform.localScale = Vector3.one * ModelScale;
                    MeshRenderer mr = model.GetComponentInChildren<MeshRenderer>();
                    if (mr != null) mainObjectRenderer = mr;
                    if (scan != null)
                    {
                        scan.headerText = Economy.CrateNames[(int)Type];
                        scan.subText = "Locked - use a key on it";
                    }
                    customGrabTooltip = "Grab crate : [E]";
                }
                catch (System.Exception e) { Plugin.Log.LogWarning("crate build: " + e.Message); }
            }

            // Entering the bag should hide it as the vanilla crate hides then too, so flips happen only when they change.
            if (model != null && model.activeSelf == isPocketed) model.SetActive(!isPocketed);
        }

        public override void SetControlTipsForItem()
        {
            // Falls back to the vanilla tips if the HUD call throws.
            try { if (HUDManager.Instance != null) HUDManager.Instance.ChangeControlTipMultiple(new string[] { "Locked: drop it, then use a key on it" }, true, itemProperties); }
            catch { base.SetControlTipsForItem(); }
        }

        // Saved as type + 1; an untyped crate is stored as the first type.
        public override int GetItemDataToSave()
        {
            return HasType ? (int)Type + 1 : 1;
        }

        public override void LoadItemSaveData(int saveData)
        {
            base.LoadItemSaveData(saveData);
            // Clamped to the four types, so 0 or an out-of-range value loads as a valid type; for
            // example, saveData 0 loads as type 0.
            Type = (CrateType)Mathf.Clamp(saveData - 1, 0, Economy.CrateTypeCount - 1);
            HasType = true;
            built = false;
        }
    }
}
