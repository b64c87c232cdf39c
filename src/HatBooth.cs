/*
 * Builds, places and runs a hat-selling booth as a Unity component. The static Tick decides on
 * each call whether a booth belongs in the Company scene or on a moon, finds a level spot for it
 * and creates the single shared Instance. Build then assembles the stall from primitive meshes and
 * materials, adds triggers that open the shop window, and sets up the song. Each frame Update
 * flickers the bulb, turns the vendor's head, greets nearby players, fades the song and refreshes
 * the key price label; when a signature of the stock changes, it rebuilds the hat stands over
 * several frames in a coroutine. Placement first reads a spot saved in config, which PlaceHere
 * writes and TryParse reads back; otherwise it searches beside container-like objects and in rings
 * around the deposit desk, using box overlap checks sized by the booth scale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering.HighDefinition;

namespace HatHunt {
    public partial class HatBooth : MonoBehaviour {
        /// <summary>
        /// The one live booth. Tick creates and replaces it, Tick and PlaceHere clear it, and
        /// OnDestroy nulls it only while it still points at that component.
        /// </summary>
        public static HatBooth Instance;
        /// <summary>
        /// True when an encounter on a moon raised the booth rather than the Company. Tick compares
        /// it to decide whether the existing booth can stay or keep its spot.
        /// </summary>
        public bool OnMoon;
        /// <summary>
        /// Tick rebuilds the whole booth when Vendors.Current differs from this value.
        /// </summary>
        public VendorId Vendor;                  // who holds court in this booth (never changes once built)
        /// <summary>
        /// Root objects of the stands laid out by the last RebuildStock; each rebuild destroys them
        /// before laying out new ones.
        /// </summary>
        readonly List<GameObject> stands = new List<GameObject>();
        /// <summary>
        /// Pivots that Build creates on the counter top and the back shelf. RebuildStock parents
        /// stands to them, so Build has to run before the first rebuild.
        /// </summary>
        Transform counterTop, shelfTop;
        /// <summary>
        /// Stock signature last laid out; Update compares against it every frame.
        /// </summary>
        string lastStock;
        /// <summary>
        /// The hanging bulb's light, driven by the flicker in Update.
        /// </summary>
        Light bulbLight;
        /// <summary>
        /// Emissive material of the bulb mesh, destroyed in OnDestroy.
        /// </summary>
        Material bulbMat;
        /// <summary>
        /// Running time that feeds the Perlin noise behind the flicker.
        /// </summary>
        float flickerT;
        /// <summary>
        /// Base lumen output that the flicker multiplies. Build replaces this default with the
        /// vendor's bulb lumens times 1.6.
        /// </summary>
        float lumens = 260f;
        /// <summary>
        /// Price label on the key till, rewritten by Update when the price changes.
        /// </summary>
        TextMeshProUGUI keyLabel;
        /// <summary>
        /// Starting at -1 makes the first Update rewrite the label.
        /// </summary>
        int shownKeyPrice = -1;
        /// <summary>
        /// Most stands the counter and shelf hold, so at most ten stock entries are shown.
        /// </summary>
        const int CounterSlots = 4, ShelfSlots = 6;
        /// <summary>
        /// Local x positions on the counter; row n-1 is used when n counter hats are shown. For
        /// example, three hats sit at -0.85, -0.55 and 0.45.
        /// </summary>
        static readonly float[][] CounterX = {
            new[] { 0.45f },
            new[] { -0.6f, 0.45f },
            new[] { -0.85f, -0.55f, 0.45f },
            new[] { -0.95f, -0.63f, 0.37f, 0.67f },
        };
        /// <summary>
        /// Radius of the display head form: 0.17 divided by the 1.4 default scale, about 0.121.
        /// </summary>
        const float FormR = 0.17f / 1.4f;
        /// <summary>
        /// Vendor model behind the counter; null leaves the booth without head tracking, greetings
        /// or voice.
        /// </summary>
        VendorRig rig;
        /// <summary>
        /// World audio source on the vendor's head, used for greetings and muted by StopVoice.
        /// </summary>
        AudioSource voice;
        /// <summary>
        /// Re-armed once the player walks beyond 11 m, so a greeting fires at most once per
        /// approach.
        /// </summary>
        bool greetArmed = true;
        /// <summary>
        /// Earliest time the next greeting may fire, 45 s after the last one.
        /// </summary>
        float nextGreet;
        /// <summary>
        /// Text of the last greeting, which VendorTip keeps showing until greetLineUntil.
        /// </summary>
        string greetLine;
        float greetLineUntil;
        /// <summary>
        /// Tarp mesh generated for this booth, destroyed in OnDestroy.
        /// </summary>
        Mesh tarpMesh;
        AudioSource song;
        AudioClip songClip;
        /// <summary>
        /// Pending load of the vendor's song, polled by TickSong and disposed in OnDestroy.
        /// </summary>
        VendorSongLoad songLoad;
        /// <summary>
        /// Range the rolloff curve was last built for; TickSong rebuilds the curve when the
        /// configured range drifts from it.
        /// </summary>
        float songRangeBuilt = -1f;

        /// <summary>
        /// True when the song source exists and either has a clip or is still waiting on a load
        /// that has not finished.
        /// </summary>
        public bool HasSong => song != null && (song.clip != null || (songLoad != null && !songLoad.Done));

        /// <summary>
        /// Each setting falls back to a default when its config entry is null. Otherwise volume is
        /// clamped to 0..1, range to 10..150 and booth scale to 1..2.
        /// </summary>
        public static float SongVolume => Plugin.CfgSongVolume == null ? 0.7f : Mathf.Clamp01(Plugin.CfgSongVolume.Value);
        public static float SongRange => Plugin.CfgSongRange == null ? 45f : Mathf.Clamp(Plugin.CfgSongRange.Value, 10f, 150f);
        public static float Scale => Plugin.CfgBoothScale == null ? 1.4f : Mathf.Clamp(Plugin.CfgBoothScale.Value, 1f, 2f);
        /// <summary>
        /// Scale relative to the 1.4 default, used to grow local sizes; at scale 2 it is about
        /// 1.43.
        /// </summary>
        static float K => Scale / 1.4f;

        /// <summary>
        /// Overlap box used by Try. At default scale it is centred 2.05 m up and 0.21 m forward of
        /// the spot, with half sizes 2.65 x 1.8 x 1.13. The tight box is smaller and is tried only
        /// after the full box fails everywhere.
        /// </summary>
        public static float CheckHeight => 2.05f * K;
        public static Vector3 CheckCenter => new Vector3(0f, 2.05f, 0.21f) * K;
        public static Vector3 CheckExtents => new Vector3(2.65f, 1.8f, 1.13f) * K;
        static Vector3 CheckExtentsTight => new Vector3(1.95f, 1.45f, 1.05f) * K;

        // When the current scene was first seen; -1 while there is no place for a booth.
        static float sceneSeenAt = -1f;

        /// <summary>
        /// Runs every frame in this order: bulb flicker, vendor head and greeting, song fading, key
        /// label refresh, then a stock check that restarts the stand rebuild when anything changed.
        /// </summary>
        void Update() {
            flickerT += Time.deltaTime;
            // Base brightness wanders between 0.85 and 1.0 with fast noise.
            float f = 0.85f + 0.15f * Mathf.PerlinNoise(flickerT * 8f, 0.3f);
            // When slower noise passes 0.78 the bulb dips, with f scaled by 0.15 to 0.45. A base
            // of 0.9 drops to roughly 0.14 to 0.41.
            if (Mathf.PerlinNoise(flickerT * 1.3f, 7.1f) > 0.78f) f *= 0.15f + 0.3f * Mathf.PerlinNoise(flickerT * 30f, 1f);
            // Velvet and Luck booths keep a steady light: f is squeezed into 0.9..1.0, so even a
            // dip to 0.135 becomes about 0.91.
            if (Vendor == VendorId.Velvet || Vendor == VendorId.Luck) f = 0.9f + 0.1f * f;
            if (bulbLight != null) {
                // Sets the plain intensity and, when the HDRP light data is present, the lumen
                // intensity scaled by the same factor.
                bulbLight.intensity = f;
                var hdLight = bulbLight.GetComponent<HDAdditionalLightData>();
                if (hdLight != null) hdLight.SetIntensity(lumens * f, UnityEngine.Rendering.HighDefinition.LightUnit.Lumen);
            }
            // Emission follows the flicker so the bulb mesh glows with the light. This step is
            // skipped when the shader has no emissive colour property.
            if (bulbMat != null && bulbMat.HasProperty("_EmissiveColor"))
                bulbMat.SetColor("_EmissiveColor", new Color(1f, 0.7f, 0.35f) * (6f * f));

            TickVendor();
            TickSong();

            // Re-read the key price live (host tunes it mid-round) without rebuilding the booth.
            if (keyLabel != null && shownKeyPrice != Economy.KeyPrice) {
                shownKeyPrice = Economy.KeyPrice;
                keyLabel.text = "KEY $" + Economy.KeyPrice;
            }

            // Signature built from stock day, item count and event, plus one character per item
            // for sold or open, so any sale, restock or event change alters it. For example, day 3
            // with five items, event 0 and the second item sold gives "3|5|0osooo".
            string sig = Economy.StockDay + "|" + Economy.Stock.Count + "|" + (byte)Economy.Event;
            foreach (var it in Economy.Stock) sig += it.Sold ? "s" : "o";
            if (sig == lastStock) return;
            lastStock = sig;
            // Stopping coroutines first abandons any rebuild still in progress, so two rebuilds
            // never lay out stands over each other.
            StopAllCoroutines();
            StartCoroutine(RebuildStock());
        }

        /// <summary>
        /// Points the vendor's head at the local player's camera within 10 m and greets the player
        /// within 7.5 m. Nothing happens for a dead or camera-less player, and the gaze is cleared
        /// for them.
        /// </summary>
        void TickVendor() {
            if (rig == null) return;
            var me = HatManager.LocalPlayer;
            if (me == null || me.gameplayCamera == null || me.isPlayerDead) { rig.LookAt = null; return; }
            var cam = me.gameplayCamera.transform;
            Vector3 head = rig.Head != null ? rig.Head.position : rig.transform.position;
            float dist = Vector3.Distance(cam.position, head);
            rig.LookAt = dist < 10f ? cam : null;
            // Because re-arming needs 11 m but greeting needs under 7.5 m, a player lingering near
            // the edge is not greeted repeatedly.
            if (dist > 11f) greetArmed = true;
            // No greeting while the shop window is open, and none within 45 s of the last.
            if (greetArmed && dist < 7.5f && Time.time > nextGreet && !ShopWindow.IsOpen) {
                greetArmed = false;
                nextGreet = Time.time + 45f;
                string key;
                // Vendors.Line returns the text and a key. The key picks the voice clip, and the
                // text is kept so VendorTip can show it for 6 s.
                greetLine = Vendors.Line("greet", out key);
                greetLineUntil = Time.time + 6f;
                VendorVoice.SayAt(voice, key);
                rig.Greet();
                var def = Vendors.Get(Vendor);
                // Also flashes the line on screen for 3 s, prefixed with the vendor's name in the
                // vendor's colour.
                HatInteraction.Flash($"<color={def.Hex}>{def.Name}:</color> <i>\"{greetLine}\"</i>", 3f);
            }
        }

        /// <summary>
        /// Clears the old stands and lays out up to ten: the first four in display order on the
        /// counter, the rest on the shelf. It yields a frame after each stand so the work is spread
        /// out.
        /// </summary>
        System.Collections.IEnumerator RebuildStock() {
            foreach (var g in stands) if (g != null) Destroy(g);
            stands.Clear();
            var v = Vendors.Get(Vendor);
            var pipe = M("booth_pipe", SurfaceKind.Metal, new Color(0.35f, 0.33f, 0.3f), 0.95f, 64);
            var felt = M("booth_stand", SurfaceKind.Felt, new Color(0.2f, 0.05f, 0.06f), 0.6f, 64);
            // Head-form material differs by vendor: dark silk for Velvet, coloured silk for Luck,
            // canvas for the rest.
            var form = Vendor == VendorId.Velvet ? M("booth_form_dark", SurfaceKind.Silk, new Color(0.08f, 0.06f, 0.07f), 0.1f, 64)
                : Vendor == VendorId.Luck ? M("booth_form_luck", SurfaceKind.Silk, new Color(0.35f, 0.25f, 0.45f), 0.1f, 64)
                : M("booth_form", SurfaceKind.Canvas, new Color(0.8f, 0.74f, 0.64f), 0.4f, 64);

            // Marked-down and mystery hats go front and centre.
            var order = new List<int>();
            // Display order puts mystery or discounted items first and then the rest, each group
            // in stock order. If only item 3 is discounted among five items, the order is
            // 3,0,1,2,4.
            for (int i = 0; i < Economy.Stock.Count; i++) if (Economy.Stock[i].Mystery || Economy.Stock[i].Discounted) order.Add(i);
            for (int i = 0; i < Economy.Stock.Count; i++) if (!order.Contains(i)) order.Add(i);
            int total = order.Count;
            // With 7 items, 4 go on the counter and 3 on the shelf. With 12 items it is 4 and 6,
            // and the last two in display order are not shown.
            int nCounter = Mathf.Min(total, CounterSlots);
            int nShelf = Mathf.Clamp(total - CounterSlots, 0, ShelfSlots);

            int idx = 0;
            while (idx < nCounter + nShelf) {
                int slot = order[idx];
                var item = Economy.Stock[slot];
                // k is the stand's position within its row and n is that row's size; together they
                // select the layout below.
                bool shelf = idx >= CounterSlots;
                int k = shelf ? idx - CounterSlots : idx;
                int n = shelf ? nShelf : nCounter;

                Transform stand;
                float poleLen;
                if (!shelf) {
                    // Counter positions come from the CounterX row for n hats. Each stand is
                    // turned 10 degrees per metre of x, so the stand at 0.45 faces 175.5 degrees.
                    float x = CounterX[n - 1][k];
                    stand = HatVisuals.PropPivot(counterTop, "stand" + idx,
                        new Vector3(x, 0f, 0.1f), Quaternion.Euler(0f, 180f - x * 10f, 0f));
                    poleLen = 0f;
                } else {
                    // Shelf stands spread evenly from -1 to 1, and a lone stand sits at 0.6. Each
                    // is yawed 5 degrees per step from the row's middle; with three stands that
                    // gives 175, 180 and 185.
                    float x = (n == 1) ? 0.6f : Mathf.Lerp(-1f, 1f, (float)k / (n - 1));
                    stand = HatVisuals.PropPivot(shelfTop, "stand" + idx,
                        new Vector3(x, 0f, 0.02f), Quaternion.Euler(0f, 180f + (k - (n - 1) / 2f) * 5f, 0f));
                    poleLen = 0.015f;
                }
                stands.Add(stand.gameObject);

                // Height of the head centre above the stand base. On the counter it is 0.03 + 0.95
                // × FormR, about 0.145; the shelf adds its 0.015 pole length.
                float headY = poleLen + 0.03f + FormR * 0.95f;
                HatVisuals.PropPart(stand, HatVisuals.Frustum(0.065f, 0.055f, 0.012f, 16), felt, Vector3.zero, Quaternion.identity, Vector3.one);
                if (poleLen > 0.03f)
                    HatVisuals.PropPart(stand, HatVisuals.Frustum(0.009f, 0.009f, poleLen, 6), pipe, Vector3.zero, Quaternion.identity, Vector3.one);
                HatVisuals.PropPart(stand, HatVisuals.Frustum(0.051f, 0.04371429f, 0.06f, 14), form, new Vector3(0f, poleLen, 0f), Quaternion.identity, Vector3.one);
                HatVisuals.PropPart(stand, HatVisuals.SphereMesh, form, new Vector3(0f, headY, 0f), Quaternion.identity, new Vector3(0.23071428f, 0.24892856f, 0.24285714f));

                // Tag colour follows the item's rarity, or a fixed colour for mystery items. Sold
                // items show SOLD, and discounted ones add a red mark.
                string hex = item.Mystery ? "#C58BFF" : HatGen.RarityHex(item.Display.Rarity);
                string tag = item.Sold ? "<color=#888888>SOLD</color>"
                    : $"<color={hex}>${item.Price}</color>" + (item.Discounted ? " <color=#FF5A4A>!</color>" : "");
                HatInteraction.WorldText(stand, tag, new Vector3(0f, 0.025f, -0.075f),
                    Quaternion.identity, new Vector2(0.2f, 0.06f), 5.5f, Color.white);

                // Sold stands keep their tag and trigger but carry no hat.
                if (!item.Sold) {
                    // A failure building one hat is logged and skipped, so the other stands still
                    // appear.
                    try {
                        // A mystery item is shown as a draped sphere with a bobbing question mark,
                        // so no hat is generated for it.
                        if (item.Mystery) {
                            var go = new GameObject("mystery");
                            go.transform.SetParent(stand, false);
                            go.transform.localPosition = new Vector3(0f, headY, 0f);
                            var cloth = M("shop_tarp", SurfaceKind.Canvas, new Color(0.25f, 0.2f, 0.32f), 0.7f);
                            HatVisuals.PropPart(go.transform, HatVisuals.SphereMesh, cloth, new Vector3(0f, FormR * 0.2f, 0f), Quaternion.identity, new Vector3(FormR * 2.5f, FormR * 2.4f, FormR * 2.5f));
                            var label = HatInteraction.WorldText(go.transform, "<b>?</b>", new Vector3(0f, FormR * 2.1f, 0f), Quaternion.Euler(0f, 180f, 0f), new Vector2(0.12f, 0.12f), 11f, new Color(0.8f, 0.6f, 1f));
                            label.transform.parent.gameObject.AddComponent<HatBob>().Amount = 0.012f;
                        } else {
                            // Real hats are generated from the item's display data and fitted to
                            // the head form. HeadPlacement yields the scale and the lift above the
                            // head centre, and the 180 degree turn faces the hat outward.
                            var hat = HatGen.Generate(item.Display);
                            var go = HatVisuals.Build(hat);
                            HatVisuals.HeadPlacement(hat, FormR, out float scale, out float liftY);
                            go.transform.SetParent(stand, false);
                            go.transform.localPosition = new Vector3(0f, headY + liftY, 0f);
                            go.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
                            go.transform.localScale = Vector3.one * scale;
                        }
                    } catch (Exception ex) { Plugin.Log.LogWarning("booth hat: " + ex.Message); }
                }

                // Each trigger's tooltip and open action use this stand's stock index. The tooltip
                // reads the stock live, so it stays current after a sale.
                int slotCopy = slot;
                HatInteraction.AddTrigger(stand, new Vector3(0f, headY + 0.03f, 0f), new Vector3(0.34f, 0.42f, 0.34f),
                    () => StandTip(slotCopy), () => ShopWindow.Open(slotCopy), false, 1.1f);

                // Yields before advancing, so one stand is built per frame.
                yield return null;
                idx++;
            }
        }

        /// <summary>
        /// Builds the stand tooltip from the current stock by index, and returns an empty string
        /// when the index is past the stock, as after a smaller restock. Discounted items show the
        /// struck-through list price before the price.
        /// </summary>
        static string StandTip(int slot) {
            if (slot >= Economy.Stock.Count) return "";
            var item = Economy.Stock[slot];
            var sb = new StringBuilder();
            if (item.Mystery) sb.Append("<color=#C58BFF>??? Mystery hat</color>");
            else sb.Append(HatGen.Generate(item.Display).RichName());
            if (item.Sold) sb.Append("  <color=#888888>SOLD</color>");
            else {
                sb.Append("  ");
                if (item.Discounted) sb.Append("<color=#888888><s>$").Append(item.ListPrice).Append("</s></color> ");
                sb.Append("<color=#FFD54A>$").Append(item.Price).Append("</color>");
            }
            sb.Append("\n").Append(CreditsLine()).Append("\n<color=#FFD54A>[E]</color> take a closer look");
            return sb.ToString();
        }

        /// <summary>
        /// Cuts off the vendor's current line, if a voice source exists.
        /// </summary>
        public void StopVoice() {
            if (voice != null) voice.Stop();
        }

        /// <summary>
        /// Shorthand for HatVisuals.PropMaterial with a default texture size of 128.
        /// </summary>
        static Material M(string key, SurfaceKind kind, Color c, float wear, int size = 128)
            => HatVisuals.PropMaterial(key, kind, c, wear, size);

        /// <summary>
        /// Assembles the whole stall in local units, which the root's scale then enlarges. It sets
        /// counterTop, shelfTop, bulbLight, bulbMat, keyLabel, rig and the song source, which
        /// Update, TickSong and RebuildStock rely on. It ends by adding colliders on the given
        /// layer and turning on shadows.
        /// </summary>
        void Build(int groundLayer) {
            var root = transform;
            var v = Vendors.Get(Vendor);
            var wood = M("booth_wood", SurfaceKind.Wood, new Color(0.3f, 0.2f, 0.13f), 0.85f);
            var plank = M("booth_plank", SurfaceKind.Wood, new Color(0.42f, 0.3f, 0.18f), 0.7f);
            var wall = M("booth_wall_" + v.Key, SurfaceKind.Corrugated, v.Wall, 0.85f);
            var pipe = M("booth_pipe", SurfaceKind.Metal, new Color(0.35f, 0.33f, 0.3f), 0.95f, 64);
            var tarp = M("booth_tarp_" + v.Key, SurfaceKind.Canvas, v.Tarp, 0.9f);
            var dark = M("booth_dark", SurfaceKind.Felt, new Color(0.03f, 0.03f, 0.03f), 0.2f, 64);
            var cube = HatVisuals.CubeMesh;
            var sphere = HatVisuals.SphereMesh;

            // ---- structure ----
            HatVisuals.PropPart(root, cube, wood, new Vector3(0f, 0.5f, 0.35f), Quaternion.identity, new Vector3(2.3f, 1f, 0.6f));
            HatVisuals.PropPart(root, cube, plank, new Vector3(0f, 1.02f, 0.37f), Quaternion.Euler(0f, 0f, 0.6f), new Vector3(2.42f, 0.05f, 0.72f));
            // Pivot just above the plank top, carrying the counter stands and the key till.
            counterTop = HatVisuals.PropPivot(root, "counterTop", new Vector3(0f, 1.045f, 0.37f), Quaternion.identity);
            HatVisuals.PropPart(root, cube, wall, new Vector3(0f, 1.32f, -0.62f), Quaternion.identity, new Vector3(2.6f, 2.64f, 0.03f));
            HatVisuals.PropPart(root, cube, wall, new Vector3(-1.29f, 1.2f, -0.05f), Quaternion.Euler(0f, 0f, 1.2f), new Vector3(0.03f, 2.4f, 1.15f));
            HatVisuals.PropPart(root, cube, wall, new Vector3(1.29f, 1.16f, -0.08f), Quaternion.Euler(0f, 0f, -1.6f), new Vector3(0.03f, 2.3f, 1.05f));
            HatVisuals.PropPart(root, cube, plank, new Vector3(0f, 2f, -0.5f), Quaternion.identity, new Vector3(2.4f, 0.04f, 0.24f));
            for (int i = 0; i < 2; i++) {
                var x = i == 0 ? -0.95f : 0.95f;
                HatVisuals.PropPart(root, cube, pipe, new Vector3(x, 1.94f, -0.55f), Quaternion.Euler(45f, 0f, 0f), new Vector3(0.025f, 0.12f, 0.025f));
            }
            // Pivot on the plank high on the back wall, carrying the shelf stands.
            shelfTop = HatVisuals.PropPivot(root, "shelfTop", new Vector3(0f, 2.02f, -0.5f), Quaternion.identity);

            // ---- poles and tarp ----
            for (int i = 0; i < 2; i++) {
                var x = i == 0 ? -1.25f : 1.25f;
                // Front poles tilt by 1.2 degrees per metre of x, which is 1.5 degrees each way at
                // x = ±1.25. The back poles stand straight and slightly taller.
                HatVisuals.PropPart(root, HatVisuals.Frustum(0.03f, 0.03f, 2.62f, 8), pipe, new Vector3(x, 0f, 0.72f), Quaternion.Euler(x * 1.2f, 0f, 0f), Vector3.one);
                HatVisuals.PropPart(root, HatVisuals.Frustum(0.03f, 0.03f, 2.7f, 8), pipe, new Vector3(x, 0f, -0.6f), Quaternion.identity, Vector3.one);
            }
            // The last argument is 7 plus the vendor's numeric id, so it differs per vendor. The
            // mesh is kept so OnDestroy can free it.
            tarpMesh = HatVisuals.Tarp(2.9f, 1.7f, 0.12f, 0.22f, (byte)(7 + (byte)Vendor));
            HatVisuals.PropPart(root, tarpMesh, tarp, new Vector3(0f, 2.7f, 0.1f), Quaternion.identity, Vector3.one);
            HatVisuals.PropStick(root, dark, new Vector3(0.35f, 2.62f, 0.2f), new Vector3(0.35f, 2.25f, 0.2f), 0.004f);
            bulbMat = HatVisuals.PlainBulb();
            HatVisuals.PropPart(root, sphere, bulbMat, new Vector3(0.35f, 2.21f, 0.2f), Quaternion.identity, new Vector3(0.06f, 0.08f, 0.06f));
            // Stored lumens feed the flicker in Update, which keeps multiplying this value.
            lumens = v.BulbLumens * 1.6f;
            bulbLight = HatVisuals.CloneLight(root, new Vector3(0.35f, 2.15f, 0.25f), v.Bulb, 6f * Scale, lumens);

            // Marquee board is dark wood for Velvet, Hood, Jinx and Luck, red plastic for Dave,
            // and plank otherwise.
            var marqueeMat = Vendor == VendorId.Velvet || Vendor == VendorId.Hood || Vendor == VendorId.Jinx || Vendor == VendorId.Luck
                ? M("booth_board_dark", SurfaceKind.Wood, new Color(0.08f, 0.06f, 0.06f), 0.4f)
                : plank;
            if (Vendor == VendorId.Dave) marqueeMat = M("booth_board_red", SurfaceKind.Plastic, new Color(0.75f, 0.08f, 0.06f), 0.4f);
            // Two's sign tilts further, at -6 degrees instead of -2.5.
            var ang = Vendor == VendorId.Two ? -6f : -2.5f;
            var mPos = new Vector3(0f, 2.8f, 0.8f);
            var mRot = Quaternion.Euler(10f, 0f, ang);
            HatVisuals.PropPart(root, cube, marqueeMat, mPos, mRot, new Vector3(1.7f, 0.34f, 0.03f));
            // Text sits 0.021 in front of the board along its own forward axis. Its rotation
            // undoes the board's tilt and turns it around so it reads from the front.
            HatInteraction.WorldText(root, "<b>" + v.Sign + "</b>", mPos + mRot * Vector3.forward * 0.021f, Quaternion.Euler(-10f, 180f, -ang),
                new Vector2(1.62f, 0.3f), 15f, v.SignColor);
            for (int i = 0; i < 2; i++) {
                var x = i == 0 ? -0.6f : 0.6f;
                HatVisuals.PropStick(root, pipe, new Vector3(x, 2.4f, 0.77f), new Vector3(x, 2.7f, 0.775f), 0.012f);
            }

            // ---- the vendor himself, behind the counter ----
            rig = HatVisuals.BuildVendor(Vendor, root, new Vector3(0f, 0.02f, -0.17f), Quaternion.identity);
            if (rig != null) {
                voice = VendorVoice.MakeWorldSource(rig.Head != null ? rig.Head : rig.transform);
                rig.Voice = voice;
            }

            // Trigger on the vendor's upper body shows VendorTip. Its open action passes 0, as the
            // counter front does, while the key till passes -1.
            HatInteraction.AddTrigger(root, new Vector3(0f, 1.45f, -0.12f), new Vector3(0.75f, 0.9f, 0.5f), VendorTip, () => ShopWindow.Open(0), false, 1.1f);

            SetupSong();

            // ---- the hat-key till on the counter ----
            var lockbox = HatVisuals.PropPivot(counterTop, "lockbox", new Vector3(0.98f, 0.06f, 0.08f), Quaternion.Euler(0f, -12f, 0f));
            HatVisuals.PropPart(lockbox, cube, pipe, Vector3.zero, Quaternion.identity, new Vector3(0.2f, 0.12f, 0.14f));
            HatVisuals.PropPart(lockbox, cube, M("booth_brass", SurfaceKind.Metal, new Color(0.8f, 0.62f, 0.3f), 0.5f, 64), new Vector3(0f, 0f, 0.071f), Quaternion.identity, new Vector3(0.03f, 0.04f, 0.004f));
            // Written once here; Update rewrites it whenever Economy.KeyPrice changes.
            keyLabel = HatInteraction.WorldText(lockbox, "KEY $" + Economy.KeyPrice, new Vector3(0f, 0.1f, 0.075f), Quaternion.Euler(0f, 180f, 0f), new Vector2(0.24f, 0.06f), 5f, new Color(1f, 0.85f, 0.4f));
            HatInteraction.AddTrigger(lockbox, Vector3.zero, new Vector3(0.3f, 0.24f, 0.26f),
                () => "Hat Key  <color=#FFD54A>$" + Economy.KeyPrice + "</color>\n<size=85%>opens one loot crate</size>\n" + CreditsLine() + "\n<color=#FFD54A>[E]</color> take a look",
                () => ShopWindow.Open(-1), false, 1.1f);

            // counter front, tappable like everything else
            HatInteraction.AddTrigger(root, new Vector3(0f, 0.75f, 0.68f), new Vector3(2.3f, 0.5f, 0.12f),
                () => $"<color={Vendors.Get(Vendor).Hex}>{Vendors.Get(Vendor).Name}</color>\n{CreditsLine()}\n<color=#FFD54A>[E]</color> browse the goods",
                () => ShopWindow.Open(0), false, 1.1f);

            // crates stacked beside the counter
            var crate = M("booth_crate", SurfaceKind.Wood, new Color(0.5f, 0.38f, 0.22f), 0.8f);
            // Three crates stacked by the counter's left end, matched by the crate-stack collider
            // below.
            HatVisuals.PropPart(root, cube, crate, new Vector3(-1.6f, 0.25f, 0.2f), Quaternion.Euler(0f, 8f, 0f), Vector3.one * 0.5f);
            HatVisuals.PropPart(root, cube, crate, new Vector3(-1.57f, 0.72f, 0.15f), Quaternion.Euler(0f, -14f, 0f), Vector3.one * 0.44f);
            HatVisuals.PropPart(root, cube, crate, new Vector3(-1.62f, 0.2f, 0.72f), Quaternion.Euler(0f, 30f, 0f), Vector3.one * 0.4f);

            // ---- vendor prop ----
            Decor(root, v, wood, plank, dark);

            // Only these three boxes get solid colliders. They use the layer GroundLayer found
            // under the spot.
            HatInteraction.AddSolid(root, new Vector3(0f, 0.5f, 0.35f), new Vector3(2.3f, 1f, 0.6f), groundLayer);   // counter
            HatInteraction.AddSolid(root, new Vector3(0f, 1.32f, -0.62f), new Vector3(2.6f, 2.64f, 0.05f), groundLayer);   // back wall
            HatInteraction.AddSolid(root, new Vector3(-1.6f, 0.45f, 0.4f), new Vector3(0.6f, 0.9f, 0.95f), groundLayer);   // crate stack
            // Turns on shadows for every child renderer, including inactive ones.
            foreach (var r in GetComponentsInChildren<Renderer>(true)) r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        }

        /// <summary>
        /// Adds one vendor's extra props and signs; vendors without a branch get none. Random
        /// placements use fixed seeds, so the layout is the same on every build.
        /// </summary>
        void Decor(Transform t, VendorDef v, Material wood, Material plank, Material dark) {
            var cube = HatVisuals.CubeMesh;
            var sphere = HatVisuals.SphereMesh;
            var noRot = Quaternion.identity;

            var cloth = M("booth_card", SurfaceKind.Canvas, new Color(0.62f, 0.5f, 0.33f), 0.9f, 64);
            if (Vendor == VendorId.Jinx) {
                var pink = HatVisuals.GlowMaterial(new Color(1f, 0.3f, 0.85f), 5f);
                HatVisuals.PropPart(t, cube, pink, new Vector3(0f, 2.28f, 0.84f), noRot, new Vector3(2.5f, 0.022f, 0.022f));
                var stickerColors = new[] {
                    new Color(1f, 0.3f, 0.8f), new Color(0.2f, 0.9f, 1f),
                    new Color(1f, 0.9f, 0.2f), new Color(0.5f, 1f, 0.3f),
                };
                // Fixed seed 5 places the nine stickers in the same spots on every build.
                var rnd = new System.Random(5);
                for (int i = 0; i < 9; i++) {
                    // Sticker colours cycle through the four in turn, so sticker 5 uses the second
                    // colour.
                    var s = HatVisuals.PropMaterial("booth_sticker" + (i % stickerColors.Length), SurfaceKind.Plastic, stickerColors[i % stickerColors.Length], 0.3f, 64);
                    HatVisuals.PropPart(t, cube, s,
                        new Vector3(-1.0f + (float)rnd.NextDouble() * 2.0f, 0.2f + (float)rnd.NextDouble() * 0.65f, 0.663f),
                        Quaternion.Euler(0f, 0f, (float)rnd.NextDouble() * 60f - 30f), new Vector3(0.12f, 0.09f, 0.008f));
                }
                HatInteraction.WorldText(t, "<b><i>WIGS!!</i></b>", new Vector3(0.75f, 1.45f, -0.6f), Quaternion.Euler(0f, 180f, 8f),
                    new Vector2(0.8f, 0.35f), 20f, new Color(0.3f, 0.95f, 1f));
                var can = M("booth_can", SurfaceKind.Metal, new Color(0.9f, 0.2f, 0.6f), 0.3f, 64);
                HatVisuals.PropPart(t, HatVisuals.Frustum(0.035f, 0.035f, 0.16f, 12), can, new Vector3(1.55f, 0f, 0.8f), noRot, Vector3.one);        // upright can
                HatVisuals.PropPart(t, HatVisuals.Frustum(0.035f, 0.035f, 0.16f, 12), can, new Vector3(1.62f, 0f, 0.7f), Quaternion.Euler(0f, 0f, 90f), Vector3.one);  // and one spilt on its side
            } else if (Vendor == VendorId.Hood) {
                var mint = HatVisuals.GlowMaterial(new Color(0.25f, 1f, 0.7f), 5f);
                HatVisuals.PropPart(t, cube, mint, new Vector3(0f, 2.28f, 0.84f), noRot, new Vector3(2.5f, 0.022f, 0.022f));
                HatVisuals.PropPart(t, cube, mint, new Vector3(0f, 0.08f, 0.665f), noRot, new Vector3(2.3f, 0.018f, 0.018f));
                HatInteraction.WorldText(t, "<b><i>DRIP</i></b>", new Vector3(0.75f, 1.45f, -0.6f), Quaternion.Euler(0f, 180f, -8f),
                    new Vector2(0.8f, 0.35f), 22f, new Color(1f, 0.25f, 0.85f));
                HatInteraction.WorldText(t, "<i>no cap</i>", new Vector3(0f, 0.55f, 0.663f), Quaternion.Euler(0f, 180f, 4f),
                    new Vector2(0.8f, 0.25f), 12f, new Color(0.3f, 1f, 0.75f));
                var bb = HatVisuals.PropPivot(t, "boombox", new Vector3(1.55f, 0f, 0.5f), Quaternion.Euler(0f, -20f, 0f));
                HatVisuals.PropPart(bb, cube, dark, new Vector3(0f, 0.16f, 0f), noRot, new Vector3(0.5f, 0.3f, 0.16f));
                var grille = M("booth_hood_grey", SurfaceKind.Plastic, new Color(0.35f, 0.36f, 0.38f), 0.4f, 64);
                for (int i = 0; i < 2; i++) HatVisuals.PropPart(bb, HatVisuals.Frustum(0.09f, 0.09f, 0.02f, 16), grille,
                    new Vector3(i == 0 ? -0.15f : 0.15f, 0.15f, 0.08f), Quaternion.Euler(90f, 0f, 0f), Vector3.one);
                HatVisuals.PropStick(bb, grille, new Vector3(-0.2f, 0.31f, 0f), new Vector3(0.2f, 0.31f, 0f), 0.012f);
            } else if (Vendor == VendorId.Two) {
                HatVisuals.PropPart(t, cube, cloth, new Vector3(0.75f, 1.45f, -0.6f), Quaternion.Euler(0f, 0f, 3f), new Vector3(0.5f, 0.36f, 0.01f));
                HatInteraction.WorldText(t, "<b>BUSINESS LICENSE</b>\n<size=70%>this man is\none (1) adult\n- the government</size>", new Vector3(0.75f, 1.45f, -0.59f), Quaternion.Euler(0f, 180f, 3f),
                    new Vector2(0.46f, 0.33f), 5f, new Color(0.15f, 0.1f, 0.08f));
                HatVisuals.PropPart(t, cube, cloth, new Vector3(0.7f, 0.6f, 0.663f), Quaternion.Euler(0f, 0f, -5f), new Vector3(0.6f, 0.3f, 0.01f));
                HatInteraction.WorldText(t, "PRICES ARE\n<size=80%>VERY NORMAL</size>", new Vector3(0.7f, 0.6f, 0.672f), Quaternion.Euler(0f, 180f, -5f),
                    new Vector2(0.56f, 0.28f), 7f, new Color(0.15f, 0.1f, 0.08f));
            } else if (Vendor == VendorId.Velvet) {
                var maroon = M("booth_velvet", SurfaceKind.Silk, new Color(0.42f, 0.02f, 0.06f), 0.1f, 128);
                const float bz = -0.57f;   // curtain in front of the back wall
                // Nine stretched spheres 0.28 apart, from -1.12 to 1.12, form the curtain folds.
                for (int i = 0; i < 9; i++)
                    HatVisuals.PropPart(t, sphere, maroon, new Vector3(-1.12f + i * 0.28f, 1.0f, bz), noRot, new Vector3(0.3f, 2.0f, 0.08f));
                var gold = M("booth_gold", SurfaceKind.Metal, new Color(0.95f, 0.72f, 0.3f), 0.2f, 64);
                HatVisuals.PropPart(t, cube, gold, new Vector3(0f, 1.045f, 0.735f), noRot, new Vector3(2.42f, 0.025f, 0.02f));
                HatVisuals.PropPart(t, cube, gold, new Vector3(0f, 0.12f, 0.655f), noRot, new Vector3(2.3f, 0.03f, 0.02f));
                HatVisuals.PropPart(t, cube, maroon, new Vector3(0f, 0.57f, 0.655f), noRot, new Vector3(2.25f, 0.85f, 0.01f));
                HatInteraction.WorldText(t, "<b>♥</b>", new Vector3(0.75f, 0.6f, 0.665f), Quaternion.Euler(0f, 180f, 0f),
                    new Vector2(0.4f, 0.4f), 30f, new Color(1f, 0.4f, 0.65f));
                HatInteraction.WorldText(t, "<i>by appointment\n(or not)</i>", new Vector3(-0.5f, 0.6f, 0.665f), Quaternion.Euler(0f, 180f, 0f),
                    new Vector2(0.7f, 0.3f), 7f, new Color(1f, 0.75f, 0.5f));
            } else if (Vendor == VendorId.Luck) {
                var glow = HatVisuals.GlowMaterial(new Color(1f, 0.85f, 0.45f), 4f);
                // Seed 11 fixes the positions of the 14 glowing dots just below the tarp.
                var starRnd = new System.Random(11);
                for (int s = 0; s < 14; s++)
                    HatVisuals.PropPart(t, sphere, glow, new Vector3(-1.2f + (float)starRnd.NextDouble() * 2.4f, 2.5f + (float)starRnd.NextDouble() * 0.06f, -0.5f + (float)starRnd.NextDouble() * 1.2f),
                        noRot, Vector3.one * 0.025f);
                // hanging lantern
                var lanternGlow = HatVisuals.GlowMaterial(new Color(1f, 0.62f, 0.25f), 3f);
                var gold = M("booth_gold", SurfaceKind.Metal, new Color(0.95f, 0.72f, 0.3f), 0.2f, 64);
                HatVisuals.PropStick(t, dark, new Vector3(-0.9f, 2.6f, 0.45f), new Vector3(-0.9f, 2.25f, 0.45f), 0.004f);
                // Glowing lantern body with a gold cap placed at each end.
                HatVisuals.PropPart(t, HatVisuals.Frustum(0.06f, 0.06f, 0.15f, 16), lanternGlow, new Vector3(-0.9f, 2.095f, 0.45f), noRot, Vector3.one);
                HatVisuals.PropPart(t, HatVisuals.Frustum(0.035f, 0.065f, 0.02f, 16), gold, new Vector3(-0.9f, 2.245f, 0.45f), Quaternion.Euler(180f, 0f, 0f), Vector3.one);
                HatVisuals.PropPart(t, HatVisuals.Frustum(0.065f, 0.035f, 0.02f, 16), gold, new Vector3(-0.9f, 2.095f, 0.45f), Quaternion.Euler(180f, 0f, 0f), Vector3.one);
                var chipMats = new[] {
                    M("booth_chip_red", SurfaceKind.Plastic, new Color(0.75f, 0.06f, 0.08f), 0.2f, 64),
                    M("booth_chip_black", SurfaceKind.Plastic, new Color(0.05f, 0.05f, 0.06f), 0.2f, 64),
                    gold,
                };
                // piles of poker chips on the crates
                var pile = new[] { new Vector3(-1.52f, 0.94f, 0.12f), new Vector3(-1.62f, 0.94f, 0.22f), new Vector3(-1.45f, 0.94f, 0.25f) };
                for (int p = 0; p < pile.Length; p++) {
                    // Piles hold 4, 7 and 10 chips. Colours cycle through the three materials,
                    // offset by pile, and each chip is nudged by -0.002, 0 or 0.002 on x.
                    int count = 4 + (p * 3);
                    for (int c = 0; c < count; c++)
                        HatVisuals.PropPart(t, HatVisuals.Frustum(0.032f, 0.032f, 0.009f, 18), chipMats[(p + c) % chipMats.Length],
                            pile[p] + new Vector3(0.002f * ((c * 7) % 3 - 1), c * 0.0095f, 0f), noRot, Vector3.one);
                }
                var drape = M("booth_luck_silk", SurfaceKind.Silk, new Color(0.3f, 0.06f, 0.42f), 0.15f, 128);
                HatVisuals.PropPart(t, cube, drape, new Vector3(0f, 0.57f, 0.655f), noRot, new Vector3(2.25f, 0.85f, 0.01f));   // drapery hung on the counter face
                HatInteraction.WorldText(t, "<i>rare hats\nlucky finds\nhigh rollers only</i>", new Vector3(0.7f, 0.6f, 0.665f), Quaternion.Euler(0f, 180f, 0f),
                    new Vector2(0.6f, 0.34f), 7f, new Color(1f, 0.82f, 0.4f));
            } else if (Vendor == VendorId.Coat) {
                HatVisuals.PropPart(t, cube, cloth, new Vector3(0.7f, 0.6f, 0.663f), Quaternion.Euler(0f, 0f, 6f), new Vector3(0.55f, 0.32f, 0.01f));
                HatInteraction.WorldText(t, "no refunds\nno questions\n<size=70%>cash (credits) only</size>", new Vector3(0.7f, 0.6f, 0.672f), Quaternion.Euler(0f, 180f, 6f),
                    new Vector2(0.52f, 0.3f), 6f, new Color(0.15f, 0.1f, 0.08f));
            } else if (Vendor == VendorId.Dave) {
                // flag bunting along the tarp edge
                var blue = M("booth_dave_blue", SurfaceKind.Canvas, new Color(0.12f, 0.25f, 0.65f), 0.5f, 64);
                var white = M("booth_dave_white", SurfaceKind.Canvas, new Color(0.9f, 0.9f, 0.88f), 0.5f, 64);
                // Ten flags alternate blue and white, 0.29 apart, from -1.305 to 1.305.
                for (int i = 0; i < 10; i++)
                    HatVisuals.PropPart(t, cube, i % 2 == 0 ? blue : white, new Vector3(-1.305f + i * 0.29f, 2.47f, 0.93f),
                        Quaternion.Euler(-12f, 0f, 0f), new Vector3(0.29f, 0.22f, 0.01f));
                var yellow = M("booth_dave_yellow", SurfaceKind.Canvas, new Color(1f, 0.85f, 0.1f), 0.6f, 64);
                // Two overlapping yellow squares, one turned 45 degrees, make an eight-pointed
                // burst behind the sale text.
                HatVisuals.PropPart(t, cube, yellow, new Vector3(0.7f, 0.6f, 0.663f), Quaternion.Euler(0f, 0f, 45f), new Vector3(0.36f, 0.36f, 0.01f));
                HatVisuals.PropPart(t, cube, yellow, new Vector3(0.7f, 0.6f, 0.664f), noRot, new Vector3(0.36f, 0.36f, 0.01f));
                HatInteraction.WorldText(t, "<b>SALE!</b>\n<size=60%>everything\nmust go</size>", new Vector3(0.7f, 0.6f, 0.674f), Quaternion.Euler(0f, 180f, -8f),
                    new Vector2(0.4f, 0.34f), 9f, new Color(0.8f, 0.05f, 0.05f));
                var crate = M("booth_crate", SurfaceKind.Wood, new Color(0.5f, 0.38f, 0.22f), 0.8f, 128);
                HatVisuals.PropPart(t, cube, crate, new Vector3(1.6f, 0.22f, 0.3f), Quaternion.Euler(0f, -10f, 0f), Vector3.one * 0.44f);
                HatInteraction.WorldText(t, "<b>HATS</b>\n<size=60%>(not stolen)</size>", new Vector3(1.6f, 0.24f, 0.525f), Quaternion.Euler(0f, 170f, 0f),
                    new Vector2(0.4f, 0.3f), 7f, new Color(0.1f, 0.07f, 0.05f));
            }
        }

        string VendorTip() {
            var v = Vendors.Get(Vendor);
            string line;
            if (greetLine != null && Time.time < greetLineUntil) line = greetLine;
            else {
                if (!VendorLines.ByVendor.TryGetValue(v.Key, out var pool)) line = "...";
                else line = pool[2][(int)(Time.time / 6f) % pool[2].Length];
            }
            return $"<color={v.Hex}>{v.Name}</color>  <i><color=#999999>\"{line}\"</color></i>\n<size=80%><color=#888888>{v.Blurb}</color></size>\n{CreditsLine()}\n<color=#FFD54A>[E]</color> browse the goods";
        }

        /// <summary>
        /// Empty when Credits reports a negative value. Otherwise it shows the crew's credits with
        /// invariant thousands separators, so 12345 becomes $12,345.
        /// </summary>
        static string CreditsLine() {
            int cash = Economy.Credits();
            return cash < 0 ? "" : "<size=85%>Crew credits: <color=#FFD54A>$" + cash.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + "</color></size>";
        }

        /// <summary>
        /// Layer of the first non-trigger collider hit on a ray from 1 m above pos down to 2 m
        /// below it, or layer 0 when nothing is hit.
        /// </summary>
        static int GroundLayer(Vector3 pos) {
            if (Physics.Raycast(pos + Vector3.up, Vector3.down, out var hit, 3f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                return hit.collider.gameObject.layer;
            return 0;
        }

        // A configured spot wins; otherwise try beside shipping containers near the deposit desk, then rings around the desk.
        static bool FindSpot(Scene sc, out Vector3 pos, out Quaternion rot) {
            pos = Vector3.zero; rot = Quaternion.identity;
            // A saved spot skips all searching and physics checks and is used as is.
            if (TryParse(Plugin.CfgBoothSpot.Value, out Vector3 custom, out float faceDeg)) {
                pos = custom;
                rot = Quaternion.Euler(0f, faceDeg, 0f);
                return true;
            }

            // Distances are measured from the deposit desk, or from the ship's elevator when there
            // is no desk, or from the origin as a last resort.
            var deskObj = UnityEngine.Object.FindObjectOfType<DepositItemsDesk>();
            Vector3 deskPos = deskObj != null ? deskObj.transform.position
                : (StartOfRound.Instance != null ? StartOfRound.Instance.elevatorTransform.position : Vector3.zero);

            // Everything except Ignore Raycast and the players.
            int playerLayer = LayerMask.NameToLayer("Player");
            // NameToLayer returns -1 when no Player layer exists, and then only layer 2 is
            // excluded.
            int mask = ~(1 << 2 | (playerLayer < 0 ? 0 : 1 << playerLayer));

            // Candidates are transforms whose lower-case name contains container, cargo or
            // shipping, each bounded by all of its renderers.
            var cands = new List<Bounds>();
            foreach (var rootGo in sc.GetRootGameObjects())
                foreach (var tr in rootGo.GetComponentsInChildren<Transform>(true)) {
                    string low = tr.name.ToLowerInvariant();
                    if (!low.Contains("container") && !low.Contains("cargo") && !low.Contains("shipping")) continue;
                    var rs = tr.GetComponentsInChildren<Renderer>();
                    if (rs.Length == 0) continue;
                    var b = rs[0].bounds;
                    for (int i = 1; i < rs.Length; i++) b.Encapsulate(rs[i].bounds);
                    // Skips pieces under 1.5 m in both x and z, and anything whose bounds diagonal
                    // exceeds 40 m.
                    if (b.size.x < 1.5f && b.size.z < 1.5f) continue;
                    if (b.size.magnitude > 40f) continue;
                    cands.Add(b);
                }
            // nearest the desk first
            cands.Sort((a, b) => (a.center - deskPos).sqrMagnitude.CompareTo((b.center - deskPos).sqrMagnitude));
            // Every container side is tried first with the full box, then rings of 8 to 15 m
            // around the desk. Only if all of these fail is the whole search repeated with the
            // tight box.
            foreach (var ext in new[] { CheckExtents, CheckExtentsTight }) {
                foreach (var c in cands) {
                    // Ring radius is the container's larger half-width plus 1.9 m, scaled. A 6 x
                    // 2.4 container at default scale gives 3 + 1.9 = 4.9 m from its centre.
                    if (Try(c.center, Mathf.Max(c.extents.x, c.extents.z) + 1.9f * K, deskPos, mask, true, ext, out pos, out rot)) return true;
                }
                foreach (float radius in new[] { 8f, 10f, 12f, 15f }) {
                    if (Try(deskPos, radius, deskPos, mask, false, ext, out pos, out rot)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Tests twelve points evenly spaced on a circle around center, nearest to the desk first.
        /// Each point must hit level ground on a ray from 6 m above to 8 m below, and a booth-sized
        /// box there must overlap nothing in mask. The first point that passes sets pos and rot.
        /// </summary>
        static bool Try(Vector3 center, float radius, Vector3 deskPos, int mask, bool backToCenter, Vector3 extents, out Vector3 pos, out Quaternion rot) {
            pos = Vector3.zero; rot = Quaternion.identity;
            var cands = new List<Vector3>();
            for (int i = 0; i < 12; i++) {
                float a = i / 12f * Mathf.PI * 2f;
                cands.Add(center + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius);
            }
            cands.Sort((a, b) => (a - deskPos).sqrMagnitude.CompareTo((b - deskPos).sqrMagnitude));
            foreach (var c in cands) {
                if (!Physics.Raycast(c + Vector3.up * 6f, Vector3.down, out var hit, 14f, mask, QueryTriggerInteraction.Ignore)) continue;
                if (hit.normal.y < 0.9f) continue;   // level floor only
                Vector3 p = hit.point;
                // beside a container: back to it; around the desk: face the desk
                Vector3 faceTo = backToCenter ? p - center : deskPos - p;
                faceTo.y = 0f;
                // Skips a point that is directly on the center or desk, where there is no
                // direction to face.
                if (faceTo.sqrMagnitude < 0.01f) continue;
                Quaternion rotation = Quaternion.LookRotation(faceTo.normalized, Vector3.up);
                // The full box is pushed forward by CheckCenter.z. The tight box, recognised by
                // its x extent, stays centred on the spot.
                float boxZ = extents.x <= CheckExtentsTight.x + 0.01f ? 0f : CheckCenter.z;
                // The box turns with the booth, so the space in front of the counter is checked in
                // the facing direction.
                if (Physics.CheckBox(p + rotation * new Vector3(0f, CheckHeight, boxZ), extents, rotation, mask, QueryTriggerInteraction.Ignore)) continue;
                pos = p; rot = rotation;
                return true;
            }
            return false;
        }

        /// <summary>
        /// True only when the CompanyBuilding scene is loaded and Economy also reports being at the
        /// Company. The scene is returned either way.
        /// </summary>
        public static bool AtCompanyScene(out Scene scene) {
            scene = SceneManager.GetSceneByName("CompanyBuilding");
            return scene.IsValid() && scene.isLoaded && Economy.AtCompany();
        }

        /// <summary>
        /// Keeps the booth in step with where the player is. It removes the booth on leaving,
        /// leaves it alone when place, vendor and scale all match, and otherwise tears it down and
        /// raises a new one. Early returns leave no booth, and a later call tries again.
        /// </summary>
        public static void Tick() {
            Vector3 pos = Vector3.zero; Quaternion rot = Quaternion.identity;
            bool atCompany = AtCompanyScene(out Scene sc);
            // Moon encounters are checked only away from the Company, and they supply the scene,
            // position and rotation.
            bool moon = !atCompany && Encounters.VendorHere(out sc, out pos, out rot);
            if (!atCompany && !moon) {
                if (Instance != null) Destroy(Instance.gameObject);   // left Company or the moon
                // Resetting sceneSeenAt makes the next arrival restart the wait for the host's
                // stock.
                Instance = null; sceneSeenAt = -1f;
                return;
            }

            bool keepPlace = false;
            if (Instance != null) {
                // A scale within 0.001 of the configured Scale counts as unchanged, so changing
                // the scale in config rebuilds the booth.
                if (Instance.OnMoon == moon && Instance.Vendor == Vendors.Current && Mathf.Abs(Instance.transform.localScale.x - Scale) < 0.001f) return;
                // Same place, different occupant: keep the exact spot rather than re-deriving one.
                if (Instance.OnMoon == moon) { keepPlace = true; pos = Instance.transform.position; rot = Instance.transform.rotation; }
                // Deactivating hides the old booth this frame. When its OnDestroy later runs,
                // Instance no longer points at it, so the new booth is not cleared.
                Instance.gameObject.SetActive(false);
                Destroy(Instance.gameObject);                  // Destroy is NOT immediate
                Instance = null;
            }
            if (HatManager.LocalPlayer == null) return;

            // Clients wait briefly for the host's stock before raising the booth.
            if (!keepPlace) {
                // The first sighting of this place starts the clock and, for an online client,
                // asks the host for the stock.
                if (sceneSeenAt < 0f) {
                    sceneSeenAt = Time.time;
                    if (HatNet.Online && !HatNet.IsHost) HatNet.ToHost(HatNet.MsgStoreReq, System.Array.Empty<byte>());
                }
                // The host prepares stock itself. An online client holds off for up to 4 s unless
                // stock has arrived since the scene was first seen.
                if (HatNet.IsHost) Economy.Host_PrepareStock();
                else if (HatNet.Online && Economy.LastStockAt < sceneSeenAt && Time.time < sceneSeenAt + 4f) return;

                // At the Company, finding no free spot means no booth on this call; moon booths
                // use the encounter's position.
                if (atCompany && !FindSpot(sc, out pos, out rot)) return;
            }

            var go = new GameObject("HatHunt_ShadyBooth");
            go.transform.position = pos;
            go.transform.rotation = rot;
            // Tick later compares this scale against Scale to detect a config change.
            go.transform.localScale = Vector3.one * Scale;
            go.AddComponent<HatStructure>();
            // Moving it into the found scene ties the booth to that scene rather than the active
            // one.
            SceneManager.MoveGameObjectToScene(go, sc);
            // OnMoon and Vendor are set before Build, which reads Vendor for every vendor-specific
            // part.
            Instance = go.AddComponent<HatBooth>();
            Instance.OnMoon = moon;
            Instance.Vendor = Vendors.Current;
            Instance.Build(GroundLayer(pos));
            try { var _ = ShopMusic.Clip; } catch { }   // warm the clip before the first open
            // Any online player sends a store request to the host once the booth is up.
            if (HatNet.Online) HatNet.ToHost(HatNet.MsgStoreReq, System.Array.Empty<byte>());
            Plugin.Log.LogInfo($"HatHunt: {Vendors.Get(Instance.Vendor).Name}'s booth set up at {pos}" + (moon ? " (on a moon)" : ""));
        }

        // Saves the spot as "x,y,z,facingDeg" and tears the booth down so it rebuilds there.
        public static void PlaceHere(GameNetcodeStuff.PlayerControllerB p) {
            // Refuses unless the player is at the Company and outside the ship room.
            if (p == null || !AtCompanyScene(out _) || p.isInHangarShipRoom) {
                HatInteraction.Flash("Stand outside at the Company to place the booth.", 3f); return;
            }
            var inv = CultureInfo.InvariantCulture;
            // The booth goes 1.8 m in front of the player and faces them. The facing can exceed 360,
            // which Euler accepts.
            var pos = p.transform.position + p.transform.forward * 1.8f;
            float face = p.transform.eulerAngles.y + 180f;
            // Writes position to two decimals and facing in whole degrees, in invariant culture so
            // TryParse reads it back the same everywhere; for example "12.5,-3.21,40,270".
            Plugin.CfgBoothSpot.Value = $"{pos.x.ToString("0.##", inv)},{pos.y.ToString("0.##", inv)},{pos.z.ToString("0.##", inv)},{face.ToString("0", inv)}";
            // Destroying the booth lets the next Tick build it at the saved spot through FindSpot.
            if (Instance != null) Destroy(Instance.gameObject);
            Instance = null;
            HatInteraction.Flash("Booth moved here.", 2.5f);
        }

        // Reads the "x,y,z,facingDeg" PlaceHere writes; false for anything else, such as the default "".
        internal static bool TryParse(string s, out Vector3 pos, out float yaw) {
            // Outputs are zeroed first, so a false result leaves them at zero.
            pos = Vector3.zero; yaw = 0f;
            // Requires exactly four comma-separated numbers. "1,2,3,90" gives (1,2,3) facing 90,
            // while "1,2,3" or "1;2;3;90" fails.
            var p = s.Split(',');
            var inv = CultureInfo.InvariantCulture;
            if (p.Length != 4 || !float.TryParse(p[0], NumberStyles.Float, inv, out float x) || !float.TryParse(p[1], NumberStyles.Float, inv, out float y)
                || !float.TryParse(p[2], NumberStyles.Float, inv, out float z) || !float.TryParse(p[3], NumberStyles.Float, inv, out yaw)) return false;
            pos = new Vector3(x, y, z);
            return true;
        }

        // ---------------------- the shop's theme song ----------------------

        void SetupSong() {
            // Creates a child audio source at head height for the vendor's song. Any exception is
            // logged rather than stopping Build.
            try {
                var go = new GameObject("BoothSong");
                go.transform.SetParent(transform, false);
                go.transform.localPosition = new Vector3(0f, 1.6f, 0.1f);
                song = go.AddComponent<AudioSource>();
                song.playOnAwake = false;
                song.loop = true;
                // Fully 3D with no Doppler pitch shift. Priority 30 sits well toward the high end,
                // where lower numbers win.
                song.spatialBlend = 1f;
                song.dopplerLevel = 0f;
                song.spread = 50f;
                song.priority = 30;
                song.ignoreListenerPause = true;   // keep playing under the shop window's pause
                song.rolloffMode = AudioRolloffMode.Custom;
                ApplyRange();
                song.volume = 0f;   // TickSong fades it in
                // Loading starts here. If it has already finished, the clip is taken at once;
                // otherwise TickSong polls for it.
                songLoad = VendorMusic.Load(Vendor);
                TakeLoadedSong();
            } catch (Exception e) {
                Plugin.Log.LogWarning("HatHunt: booth song failed: " + e.Message);
            }
        }

        // Full volume near the booth, then a falloff out to SongRange.
        void ApplyRange() {
            float range = SongRange;
            songRangeBuilt = range;
            song.minDistance = 1f;
            song.maxDistance = range;
            // The knee is where full volume ends: 6 m scaled, over the range. At default scale and
            // range that is 6/45 ≈ 0.133, so the volume halves at about 35% of the range (15.8 m),
            // drops to 0.18 at about 65% (29.4 m) and is silent at the range.
            float knee = Mathf.Clamp01(6f * K / range);
            var curve = new AnimationCurve(
                new Keyframe(0f, 1f),
                new Keyframe(knee, 1f),
                new Keyframe(Mathf.Lerp(knee, 1f, 0.25f), 0.5f),
                new Keyframe(Mathf.Lerp(knee, 1f, 0.6f), 0.18f),
                new Keyframe(1f, 0f));
            // Smooths the tangents at the inner keys, leaving the end keys as built.
            for (int i = 1; i < curve.length - 1; i++) curve.SmoothTangents(i, 0f);
            song.SetCustomCurve(AudioSourceCurveType.CustomRolloff, curve);
        }

        /// <summary>
        /// Takes a finished load's clip, if there is one and it is not already set, and starts
        /// playing it. A finished load with no clip leaves the source empty for TickSong's
        /// fallback.
        /// </summary>
        void TakeLoadedSong() {
            if (songLoad == null || !songLoad.Done || song == null) return;
            if (songLoad.Clip != null && song.clip != songLoad.Clip) {
                songClip = songLoad.Clip;
                song.clip = songClip;
                song.Play();
            }
        }

        /// <summary>
        /// Picks up a loaded clip, falls back to the shop music once loading ends with nothing,
        /// then eases volume and spatial blend toward targets set by shop state and speech.
        /// </summary>
        void TickSong() {
            if (song == null) return;
            if (songLoad != null && songLoad.Poll()) TakeLoadedSong();
            if (song.clip == null) {
                // No vendor song: fall back to the shop music.
                if (songLoad == null || songLoad.Done) {
                    var clip = ShopMusic.Clip;
                    if (clip == null) return;
                    song.clip = clip;
                    song.Play();
                }
            }
            if (song.clip == null) return;
            if (Mathf.Abs(songRangeBuilt - SongRange) > 0.01f) ApplyRange();
            bool shopOpen = ShopWindow.IsOpen;
            bool speaking = (voice != null && voice.isPlaying) || VendorVoice.Speaking;
            float musicVolume = Mathf.Clamp01(Plugin.CfgMusicVolume.Value);
            // With the shop open, the song moves to flat 2D at the music volume, ducked to 45%
            // while a vendor speaks. Otherwise it plays in 3D at SongVolume, ducked to 60%; the
            // default 0.7 while speaking aims for 0.42.
            float target = shopOpen ? musicVolume * (!speaking ? 1f : 0.45f)
                                    : SongVolume * (!speaking ? 1f : 0.6f);
            // Unscaled time keeps the fades moving even when game time is stopped.
            float dt = Time.unscaledDeltaTime;
            song.spatialBlend = Mathf.MoveTowards(song.spatialBlend, shopOpen ? 0f : 1f, dt * 1.5f);
            // Fades down at 0.7 per second and up at 0.9, so rising from 0 to 0.7 takes about 0.8
            // s.
            song.volume = Mathf.MoveTowards(song.volume, target, dt * (target <= song.volume ? 0.7f : 0.9f));
            // Pause rather than stop so the song resumes where it left off.
            if (song.volume <= 0.0005f && target <= 0f) { if (song.isPlaying) song.Pause(); }
            else if (!song.isPlaying) { song.UnPause(); if (!song.isPlaying) song.Play(); }   // genuinely stopped (never started, or done)
        }

        /// <summary>
        /// Clears Instance only while it still points here, so a replacement booth survives. It
        /// then stops the song and frees the clip, load, tarp mesh and bulb material the booth
        /// holds.
        /// </summary>
        void OnDestroy() {
            if (Instance == this) Instance = null;
            if (song != null) { song.Stop(); song.clip = null; }
            if (songClip != null) Destroy(songClip);
            if (songLoad != null) { songLoad.Dispose(); songLoad = null; }
            if (tarpMesh != null) Destroy(tarpMesh);
            if (bulbMat != null) Destroy(bulbMat);
        }
    }
}
