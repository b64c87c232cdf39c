using System;
using System.Collections.Generic;
using UnityEngine;

namespace HatHunt
{
    // ---------------------------------------------------------------------------
    //  Rack: a wooden stand whose pegs show the player's collected hats.
    //  Pressing E on it opens the wardrobe to pick a hat.
    // ---------------------------------------------------------------------------

    /// <summary>Marker for one rack structure — carries no behaviour.</summary>
    public class HatStructure : MonoBehaviour
    {
    }

    /// <summary>The hat rack: its pegs display collected hats, and pressing E on
    /// it opens the wardrobe.</summary>
    public class HatRack : MonoBehaviour
    {
        /// <summary>The single live rack. Null before it's built, or once it has
        /// been destroyed.</summary>
        public static HatRack Instance;

        /// <summary>
        /// Two tiers of four arms.
        /// </summary>
        const int PegsPerPage = 8;          // 4 plus 4
        public const float VisualScale = 1.35f;
        const float PegHatSize = 0.82f;

        int page;
        string lastState;
        bool built;
        readonly Transform[] pegTips = new Transform[PegsPerPage];
        readonly GameObject[] shown = new GameObject[PegsPerPage];
        readonly int[] shownIndex = new int[PegsPerPage];
        readonly string[] shownKey = new string[PegsPerPage];
        TMPro.TextMeshProUGUI signText;

        /// <summary>
        /// Ceiling division with a minimum of 1. For example, 17 hats give (17 + 7) / 8 = 3 pages,
        /// and 0 hats give 1.
        /// </summary>
        public static int Pages => Mathf.Max(1, (Collection.Hats.Count + PegsPerPage - 1) / PegsPerPage);

        void Start()
        {
            Instance = this;
            // -2 marks a peg that has never been filled, distinct from the -1 used for an empty
            // peg.
            for (int i = 0; i < PegsPerPage; i++) shownIndex[i] = -2;
            StartCoroutine(Init());
        }

        System.Collections.IEnumerator Init()
        {
            yield return new WaitForSeconds(0.5f);

            // The solid collider goes on the layer of the floor below the rack.
            int floorLayer = 0;
            // Casts from 0.5 m above the rack down 2 m, ignoring triggers. If nothing is hit,
            // layer 0 is used.
            if (Physics.Raycast(transform.position + Vector3.up * 0.5f, Vector3.down, out RaycastHit floorHit,
                                 2f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                floorLayer = floorHit.collider.gameObject.layer;

            var visual = new GameObject("RackVisual");
            visual.transform.SetParent(transform, false);
            visual.transform.localScale = Vector3.one * VisualScale;
            visual.AddComponent<HatStructure>();
            Build(visual.transform, floorLayer);
            // Set only after Build, so Update does nothing until pegTips exist.
            built = true;
        }

        // Everything the rack draws is under the visual, scaled by VisualScale.

        private void Build(Transform t, int floorLayer)
        {
            Material wood = HatVisuals.PropMaterial("rack_wood", SurfaceKind.Wood, new Color(0.36f, 0.22f, 0.12f), 0.35f, 128);
            Material brass = HatVisuals.PropMaterial("rack_brass", SurfaceKind.Metal, new Color(0.78f, 0.6f, 0.3f), 0.3f, 64);

            Vector3 up = Vector3.up;

            // Base and the four legs with brass feet.
            HatVisuals.PropPart(t, HatVisuals.Frustum(0.12f, 0.1f, 0.06f, 20), wood, new Vector3(0f, 0.04f, 0f), Quaternion.identity,
                                Vector3.one);
            for (int i = 0; i < 4; i++)
            {
                // Legs sit at 45, 135, 225 and 315 degrees, between the arm directions of the
                // upper tier.
                float angle = (i * 90f + 45f) * Mathf.Deg2Rad;
                Vector3 legDir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                HatVisuals.PropStick(t, wood, new Vector3(0f, 0.18f, 0f) + legDir * 0.03f, legDir * 0.34f + up * 0.01f, 0.022f);
                HatVisuals.PropPart(t, HatVisuals.SphereMesh, brass, legDir * 0.34f + up * 0.02f,
                                    Quaternion.identity, Vector3.one * 0.04f);
            }

            // Central column, its collar and the knob on top.
            HatVisuals.PropPart(t, HatVisuals.Frustum(0.032f, 0.026f, 1.72f, 16), wood, new Vector3(0f, 0.08f, 0f), Quaternion.identity,
                                Vector3.one);
            HatVisuals.PropPart(t, HatVisuals.Frustum(0.04f, 0.04f, 0.03f, 16), brass, new Vector3(0f, 1.05f, 0f), Quaternion.identity,
                                Vector3.one);
            HatVisuals.PropPart(t, HatVisuals.SphereMesh, wood, new Vector3(0f, 1.84f, 0f), Quaternion.identity,
                                new Vector3(0.08f, 0.1f, 0.08f));

            // Two tiers of four arms each. Each arm ends in a peg pivot whose Y
            // axis points straight up — the hat is parented there (see RefreshPegs).
            for (int i = 0; i < PegsPerPage; i++)
            {
                bool upper = i >= 4;
                int arm = i % 4;
                // Upper arms point at 0/90/180/270 degrees (0 being +Z, since dir is sin/cos). The
                // lower tier is turned 45 degrees so the two tiers interleave.
                float angle = (arm * 90 + (upper ? 0 : 45)) * Mathf.Deg2Rad;
                Vector3 dir = new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle));
                float tierY = upper ? 1.64f : 1.24f;

                // A node on the column, then a knuckle partway along the arm and
                // the rising end with the peg.
                Vector3 node = new Vector3(0f, tierY, 0f) + dir * 0.02f;
                // The arm runs 0.4 outward and rises 0.13. The knuckle sits at 0.28 outward and
                // 0.03 up along it.
                Vector3 end = node + dir * 0.4f + up * 0.13f;

                HatVisuals.PropStick(t, wood, node, node + dir * 0.28f + up * 0.03f, 0.014f);
                HatVisuals.PropStick(t, wood, node + dir * 0.28f + up * 0.03f, end, 0.012f);
                HatVisuals.PropPart(t, HatVisuals.SphereMesh, brass, end, Quaternion.identity, Vector3.one * 0.03f);

                // The pivot sits 0.015 above the brass ball, with Y up and Z along the arm, so
                // hats placed on it face outward.
                pegTips[i] = HatVisuals.PropPivot(t, "peg" + i, end + up * 0.015f, Quaternion.LookRotation(dir, up));
            }

            // The little sign on the central column.
            HatVisuals.PropPart(t, HatVisuals.CubeMesh, wood, new Vector3(0f, 0.92f, 0.06f), Quaternion.identity,
                                new Vector3(0.26f, 0.12f, 0.015f));
            // The sign board is 0.015 thick at z 0.06, so its face is at 0.0675. The text at 0.069
            // sits 1.5 mm in front of it, and the 180-degree turn keeps it readable from that
            // side.
            signText = HatInteraction.WorldText(t, "HATS", new Vector3(0f, 0.92f, 0.069f), Quaternion.Euler(0f, 180f, 0f),
                                                 new Vector2(0.25f, 0.11f), 6f, new Color(0.95f, 0.85f, 0.6f));

            // Interaction volume around the central column — open rack editor.
            {
                // The rack root is captured rather than the scaled visual, so the wardrobe
                // receives the unscaled transform.
                var rackRoot = transform;   // capture for lambda closure

                HatInteraction.AddTrigger(t, new Vector3(0f, 1.05f, 0f), new Vector3(1f, 2.1f, 1f),
                    () => $"Hat rack  <color=#999999>({Collection.Hats.Count} hats)</color>\n<color=#FFD54A>[E]</color> pick a hat",
                    () => WardrobeWindow.Open(rackRoot), false, 1.1f);
            }

            // Solid collider around the column, on the floor's layer.
            HatInteraction.AddSolid(t, new Vector3(0f, 0.9f, 0f), new Vector3(0.1f, 1.8f, 0.1f), floorLayer);

            foreach (var r in t.GetComponentsInChildren<Renderer>(true)) r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        }

        // ---- contents ----

        readonly List<int> order = new List<int>();
        string orderSig;

        /// <summary>Index into Collection.Hats for a displayed peg, or -1. The
        /// equipped hat is left out; the rest are sorted by rarity, then serial,
        /// highest first.</summary>
        int IndexForPeg(int slot)
        {
            // The sorted order is rebuilt only when the collection version or hat count changes.
            string sig = Collection.Version + "|" + Collection.Hats.Count;
            if (sig != orderSig)
            {
                orderSig = sig;
                order.Clear();
                for (int i = 0; i < Collection.Hats.Count; i++)
                    if (i != Collection.EquippedIndex) order.Add(i);
                // Descending by rarity, then by serial within the same rarity.
                order.Sort((a, b) =>
                {
                    int c = Collection.Hats[b].Rarity.CompareTo(Collection.Hats[a].Rarity);
                    return c != 0 ? c : Collection.Hats[b].Serial.CompareTo(Collection.Hats[a].Serial);
                });
            }
            return slot < order.Count ? order[slot] : -1;
        }

        /// <summary>
        /// Take one hat down off the rack: asks the host to drop `key` and
        /// removes it from the local collection.
        /// </summary>
        public static bool TakeDownHat(HatKey key)
        {
            // Offline, no hat prefab, or a key not in the collection: nothing is sent and nothing
            // is removed.
            if (!HatNet.Online || NetPrefabs.HatPrefab == null || !Collection.Hats.Contains(key)) return false;
            HatNet.ToHost(HatNet.MsgDropHat, HatNet.Build(w => HatNet.WriteKey(w, key)));

            // Remove it locally too, then re-apply the equipped hat.
            var gone = new List<HatKey> { key };
            Collection.RemoveAll(gone);
            // The collection changed, so the equipped hat is re-applied from the current
            // EquippedIndex.
            if (HatManager.Instance != null) HatManager.Instance.Equip(Collection.EquippedIndex);
            return true;
        }

        // ---- per-frame ----

        void Update()
        {
            if (!built) return;

            var plr = HatManager.LocalPlayer;
            // Pegs are only filled while the local player is near the rack.
            bool near = plr != null && (plr.transform.position - transform.position).sqrMagnitude < 196f; // 14 m

            // Pulls the page back to the first one when the collection shrinks below the current
            // page.
            if (page >= Pages) page = 0;

            // Refresh only on actual change.
            string state = $"{near}|{Collection.Version}";
            // Pegs rebuild only when proximity or the collection version changes. Walking out of
            // range empties them.
            if (state == lastState) return;
            lastState = state;

            if (signText != null) signText.text = "HATS";

            // Stops an unfinished refresh so two coroutines never fill the same pegs.
            if (building != null) StopCoroutine(building);
            building = StartCoroutine(RefreshPegs(near));
        }

        Coroutine building;
        /// <summary>Builds the pegged hats, one per frame, keeping pegs whose hat
        /// hasn't changed.</summary>
        System.Collections.IEnumerator RefreshPegs(bool near)
        {
            for (int i = 0; i < PegsPerPage; i++)
            {
                int h = near ? IndexForPeg(i) : -1;
                if (h == Collection.EquippedIndex) h = -1;

                // The serialized key decides whether the hat already on a peg can stay. An empty
                // or out-of-range index yields null.
                string key = h < 0 || h >= Collection.Hats.Count ? null : Collection.Hats[h].Serialize();
                if (shown[i] != null && key != null && shownKey[i] == key)
                { shownIndex[i] = h; continue; }   // unchanged — keep it

                if (shown[i] != null) { Destroy(shown[i]); shown[i] = null; }
                shownIndex[i] = h;
                shownKey[i] = key;
                if (h < 0) continue;

                GameObject part = null;
                try
                {
                    Hat hat = HatGen.Generate(Collection.Hats[h]);
                    part = HatVisuals.Build(hat);
                    // Sized to the head it sits on, not as a fixed fraction of
                    // the hat.
                    HatVisuals.HeadPlacement(hat, 0.1397037f, out float scale, out _);
                    part.transform.SetParent(pegTips[i], false);   // hangs under the sphere
                    // Head-anchored hats are raised by 0.1 × scale − 0.04, e.g. 0.06 at scale 1.
                    // Other hats hang 0.02 below the pivot.
                    part.transform.localPosition = hat.Design.HeadAnchored
                        ? Vector3.up * (0.1f * scale - 0.04f)
                        : Vector3.down * 0.02f;
                    part.transform.localRotation = Quaternion.Euler(-8f, 0f, 0f);
                    part.transform.localScale = Vector3.one * scale;

                    // A peg is a display — no hat on one is allowed to light the room.
                    foreach (var l in part.GetComponentsInChildren<Light>(true)) l.enabled = false;
                }
                catch (Exception e) { Plugin.Log.LogWarning($"rack hat failed: {e.Message}"); }
                // If generation threw, part is null, so the peg counts as not shown and the next
                // refresh tries it again.
                shown[i] = part;

                // One hat per frame, spreading the generation cost over frames.
                yield return null;
            }
            building = null;
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        void OnDisable()
        {
            foreach (var s in shown)
                if (s != null) Destroy(s);
            // Clearing lastState forces a full refresh when the rack is enabled again.
            for (int i = 0; i < PegsPerPage; i++) { shown[i] = null; shownIndex[i] = -2; shownKey[i] = null; }
            lastState = null;
        }
    }

    /// <summary>Spins its transform forever.</summary>
    public class HatSpin : MonoBehaviour
    {
        public float Speed = 360f;

        void Update()
        {
            transform.Rotate(0f, Speed * Time.deltaTime, 0f, Space.Self);
        }
    }

    /// <summary>
    /// Gentle scale pulse.
    /// </summary>
    public class HatPulse : MonoBehaviour
    {
        Vector3 baseScale;
        float seed;

        void Start()
        {
            baseScale = transform.localScale;
            // A random phase between 0 and 10 keeps several pulsing objects out of step.
            seed = UnityEngine.Random.value * 10f;
        }

        void Update()
        {
            // Scale swings ±20 % at 6 rad/s, a period of about 1.05 s.
            transform.localScale = baseScale * (1f + 0.20f * Mathf.Sin(Time.time * 6f + seed));
        }
    }

    /// <summary>
    /// Gentle up-and-down bob of Amount metres.
    /// </summary>
    public class HatBob : MonoBehaviour
    {
        public float Amount = 0.01f;
        Vector3 basePos;
        float seed;

        void Start()
        {
            basePos = transform.localPosition;
            seed = UnityEngine.Random.value * 10f;
        }

        void Update()
        {
            // Rises and falls by Amount at 2 rad/s, a period of about 3.1 s.
            transform.localPosition = basePos + Vector3.up * (Amount * Mathf.Sin(Time.time * 2f + seed));
        }
    }

    /// <summary>The effect multipliers one hat contributes while worn.</summary>
    public class HatStats
    {
        public float Move = 1f;            // multiplies movement speed
        public float Jump = 1f;            // multiplies jump force
        public float Drain = 1f;           // multiplies stamina drain (lower = better)
        public float StaminaRegen = 1f;
        public float Damage = 1f;          // multiplies incoming damage
        public float Fall = 1f;            // multiplies fall damage
        public float Reach = 1f;
        public float Climb = 1f;
        public float HealInterval = 0f;    // seconds per heal, 0 = none
        public float Fortune = 0f;         // loot odds, 0..1
        public float LanternRange = 0f;    // metres added while worn

        /// <summary>
        /// Neutral stats: every multiplier is 1 and every additive value is 0. A null hat gets the
        /// same values.
        /// </summary>
        public static readonly HatStats None = new HatStats();

        public static HatStats From(Hat hat)
        {
            var s = new HatStats();
            if (hat == null) return s;
            s.Move = 1f + hat.GetEffect(EffectType.Swiftness) - hat.GetEffect(EffectType.Sluggish);
            s.Jump = 1f + hat.GetEffect(EffectType.Springy) - hat.GetEffect(EffectType.Heavy);
            // Floored at 0.1. For example, Endurance 1.2 with no Wheezy gives 0.1 rather than
            // −0.2.
            s.Drain = Mathf.Max(0.1f, 1f - hat.GetEffect(EffectType.Endurance) + hat.GetEffect(EffectType.Wheezy));
            s.StaminaRegen = 1f + hat.GetEffect(EffectType.SecondWind);
            // Floored at 0, so damage and fall multipliers never go negative however strong the
            // effect.
            s.Damage = Mathf.Max(0f, 1f - hat.GetEffect(EffectType.Toughness) + hat.GetEffect(EffectType.Fragile));
            s.Fall = Mathf.Max(0f, 1f - hat.GetEffect(EffectType.Featherfall));
            s.Reach = 1f + hat.GetEffect(EffectType.LongReach);
            s.Climb = 1f + hat.GetEffect(EffectType.Climber);
            s.HealInterval = hat.GetEffect(EffectType.Regeneration);
            s.Fortune = hat.GetEffect(EffectType.Fortune);
            s.LanternRange = hat.GetEffect(EffectType.Lantern);
            return s;
        }
    }
}
