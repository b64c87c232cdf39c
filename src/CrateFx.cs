/*
 * Plays a self-contained crate-opening animation driven entirely by elapsed time. Play spawns a
 * GameObject whose Setup builds the crate model, a glowing inner plate, a light, an optional hat
 * under a pivot, and a 3D audio source. Update then advances each part on its own schedule: the
 * padlock rattles until 0.4 s, the lid opens from 0.55 s, sparks and a chime come at 0.62 s, and
 * the hat grows until 1.45 s and then shrinks. Each sound or spawn is guarded by a bool so it
 * happens once. The object shrinks from 3 s and destroys itself after 3.6 s.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace HatHunt
{
    // One-shot crate opening: the padlock rattles and drops, the lid swings open on a rarity-coloured glow,
    // sparks fly and the hat rises out spinning before the whole thing shrinks away.
    public class CrateFx : MonoBehaviour
    {
        /// <summary>
        /// The moment the hat reaches full size and height; the shrink is timed from this value
        /// too.
        /// </summary>
        public const float HatRevealTime = 1.45f;

        Transform lid;
        Transform padlock;
        Transform hatPivot;
        GameObject hat;
        Material inside;
        Light glow;
        AudioSource src;
        float t;
        /// <summary>
        /// One-shot flags for the clunk, creak and chime so each plays once.
        /// </summary>
        bool clunked, creaked, chimed;
        bool padlockFalling;
        Vector3 padlockVel;
        Rarity rarity;
        Color rarityColor = Color.white;
        float hatScale = 1f;
        readonly List<Transform> sparks = new List<Transform>();
        readonly List<Vector3> sparkVel = new List<Vector3>();

        public static void Play(Vector3 pos, Quaternion rot, CrateType type, HatKey? key)
        {
            try
            {
                GameObject go = new GameObject("HatHunt_CrateFx");
                go.transform.position = pos;
                go.transform.rotation = rot;
                CrateFx fx = go.AddComponent<CrateFx>();
                fx.Setup(type, key);
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("crate fx: " + e.Message); }
        }

        void Setup(CrateType type, HatKey? key)
        {
            GameObject crate = HatVisuals.BuildCrate(type);
            crate.transform.SetParent(transform, false);
            crate.transform.localScale = Vector3.one * CrateItem.ModelScale;
            // Uses the same downward offset as the carried crate so the model lines up with the
            // held item.
            crate.transform.localPosition = Vector3.down * (NetPrefabs.CrateItemProps != null ? NetPrefabs.CrateItemProps.verticalOffset : 0f);
            lid = crate.transform.Find("lid");
            padlock = crate.transform.Find("padlock");

            // With no hat key, the effect uses the Common colour and shows no hat.
            rarity = key.HasValue ? key.Value.Rarity : Rarity.Common;
            rarityColor = HatGen.RarityColors[(int)rarity];
            inside = HatVisuals.NewGlowMaterial(rarityColor, 0.01f);
            // A thin glowing plate just inside the crate top, lit by the emissive colour set in
            // Update.
            HatVisuals.PropPart(crate.transform, HatVisuals.CubeMesh, inside, new Vector3(0f, 0.255f, 0f), Quaternion.identity, new Vector3(0.38f, 0.002f, 0.26f));
            glow = HatVisuals.CloneLight(transform, new Vector3(0f, 0.6f, 0f), rarityColor, 5f, 0f);
            if (glow != null) glow.shadows = LightShadows.None;

            hatPivot = new GameObject("hatPivot").transform;
            hatPivot.SetParent(transform, false);
            hatPivot.localPosition = new Vector3(0f, 0.25f, 0f);
            if (key.HasValue)
            {
                try
                {
                    Hat generated = HatGen.Generate(key.Value);
                    hat = HatVisuals.Build(generated);
                    hat.transform.SetParent(hatPivot, false);
                    hatScale = HatVisuals.ItemScale(generated);
                    hat.transform.localScale = Vector3.zero;     // grows in during the reveal
                    foreach (Light le in hat.GetComponentsInChildren<Light>(true)) le.enabled = false;
                }
                catch (System.Exception e) { Plugin.Log.LogWarning("crate fx hat: " + e.Message); }
            }

            src = gameObject.AddComponent<AudioSource>();
            // Fully 3D sound with linear falloff between 1.5 and 28 units and no Doppler shift.
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 1.5f;
            src.maxDistance = 28f;
            src.dopplerLevel = 0f;
            src.playOnAwake = false;
            try
            {
                StartOfRound round = StartOfRound.Instance;
                // Routes through the ship's 3D mixer group when it exists; failures keep the
                // default output.
                if (round != null && round.ship3DAudio != null) src.outputAudioMixerGroup = round.ship3DAudio.outputAudioMixerGroup;
            }
            catch { }
            src.PlayOneShot(CrateSfx.Click, 0.9f);
        }

        static float EaseOutBack(float x)
        {
            // Goes from 0 at x=0 to 1 at x=1 but overshoots in between: x=0.8 gives about 1.047,
            // so the lid swings to about 113° before settling at 108°.
            return 1f + 2.70158f * Mathf.Pow(x - 1f, 3f) + 1.70158f * Mathf.Pow(x - 1f, 2f);
        }

        void Update()
        {
            t += Time.deltaTime;

            // padlock: rattle first, then fall away tumbling and shrink
            if (padlock != null)
            {
                if (t < 0.4f)
                {
                    // The rattle angle shrinks linearly from ±22° to 0 at 0.4 s.
                    padlock.localRotation = Quaternion.Euler(0f, 0f, Mathf.Sin(t * 70f) * 22f * (1f - t / 0.4f));
                }
                else
                {
                    if (!padlockFalling)
                    {
                        padlockFalling = true;
                        // The launch velocity is picked once; later frames only apply gravity of
                        // 3.5.
                        padlockVel = new Vector3(Random.Range(-0.2f, 0.2f), 0.35f, 0.5f);
                    }
                    padlockVel += Vector3.down * 3.5f * Time.deltaTime;
                    padlock.localPosition += padlockVel * Time.deltaTime;
                    padlock.localRotation *= Quaternion.Euler(400f * Time.deltaTime, 0f, 250f * Time.deltaTime);
                    // Scale stays 1 until 0.6 s, then falls to 0 by 1.0 s.
                    padlock.localScale = Vector3.one * Mathf.Clamp01(1f - (t - 0.6f) / 0.4f);
                }
            }
            if (!clunked && t > 0.4f) { clunked = true; src.PlayOneShot(CrateSfx.Clunk, 0.8f); }
            if (!creaked && t > 0.5f) { creaked = true; src.PlayOneShot(CrateSfx.Creak, 0.75f); }

            if (lid != null && t > 0.55f)
            {
                // Opening runs from 0 to 1 over 0.45 s, so the lid is fully open at 1.0 s.
                float open = Mathf.Clamp01((t - 0.55f) / 0.45f);
                lid.localRotation = Quaternion.Euler(-108f * EaseOutBack(open), 0f, 0f);
            }

            // inner glow: fades in with the lid, holds, then fades out
            float light = t < 0.6f ? 0f : t < 1f ? (t - 0.6f) / 0.4f : Mathf.Clamp01(1f - (t - 2.2f) / 1f);
            if (inside != null && inside.HasProperty("_EmissiveColor")) inside.SetColor("_EmissiveColor", rarityColor * (6f * light));
            if (glow != null)
            {
                HDAdditionalLightData hd = glow.GetComponent<HDAdditionalLightData>();
                // The lumen level rises by 250 per rarity step, so rarity index 2 gives 800 at
                // full light. Without HD light data, the intensity falls back to 2 × light.
                float lumen = (300f + 250f * (int)rarity) * light;
                if (hd != null) hd.SetIntensity(lumen, LightUnit.Lumen);
                else glow.intensity = light * 2f;
            }

            if (!chimed && t > 0.62f)
            {
                chimed = true;
                src.PlayOneShot(CrateSfx.Chime(rarity), 0.85f);
                // More sparks for higher rarities: 8 plus 4 per rarity step.
                SpawnSparks(8 + 4 * (int)rarity);
            }

            for (int i = sparks.Count - 1; i >= 0; i--)
            {
                Transform s = sparks[i];
                if (s == null) continue;
                sparkVel[i] += Vector3.down * 2.2f * Time.deltaTime;
                s.localPosition += sparkVel[i] * Time.deltaTime;
                // Each spark's scale is multiplied by 1 − 1.4·dt every frame, an exponential
                // shrink; destroyed sparks are skipped but stay in the list.
                s.localScale *= Mathf.Max(0f, 1f - Time.deltaTime * 1.4f);
                s.Rotate(300f * Time.deltaTime, 200f * Time.deltaTime, 0f);
            }

            // hat: rise and spin out of the crate, then pop away
            if (hat != null)
            {
                if (t > 0.7f && t < 1.5f)
                {
                    // k reaches 1 at 1.45 s, and the quadratic ease-out makes the rise of 0.45 and
                    // the 540° spin slow down at the end. Between 1.45 and 1.5 s the hat holds at
                    // full size.
                    float k = Mathf.Clamp01((t - 0.7f) / (HatRevealTime - 0.7f));
                    float ease = 1f - (1f - k) * (1f - k);
                    hat.transform.localScale = Vector3.one * hatScale * ease;
                    hatPivot.localPosition = new Vector3(0f, 0.25f + 0.45f * ease, 0f);
                    hatPivot.localRotation = Quaternion.Euler(0f, 540f * ease, 0f);
                }
                else if (t >= 1.5f)
                {
                    // The shrink starts at exactly 1.5 s, where (t − 1.45 − 0.05) is 0, and
                    // reaches 0 at 1.62 s, when the hat is destroyed.
                    float shrink = Mathf.Clamp01(1f - (t - HatRevealTime - 0.05f) / 0.12f);
                    hat.transform.localScale = Vector3.one * hatScale * shrink;
                    if (shrink <= 0f)
                    {
                        Destroy(hat);
                        hat = null;
                    }
                }
            }

            // The whole effect shrinks from 3.0 s to 3.5 s and is destroyed at 3.6 s.
            if (t > 3f) transform.localScale = Vector3.one * Mathf.Clamp01(1f - (t - 3f) / 0.5f);
            if (t > 3.6f) Destroy(gameObject);
        }

        void OnDestroy()
        {
            // The inner material was made for this effect in Setup, so it is destroyed with it.
            if (inside != null) Destroy(inside);
        }

        void SpawnSparks(int n)
        {
            // One lightened glow material is shared by all sparks in a burst.
            Material mat = HatVisuals.GlowMaterial(Color.Lerp(rarityColor, Color.white, 0.35f), 8f);
            for (int i = 0; i < n; i++)
            {
                Transform s = HatVisuals.PropPart(transform, HatVisuals.CubeMesh, mat,
                    new Vector3(Random.Range(-0.15f, 0.15f), 0.45f, Random.Range(-0.1f, 0.1f)),
                    Random.rotation, Vector3.one * Random.Range(0.015f, 0.03f)).transform;
                sparks.Add(s);
                sparkVel.Add(new Vector3(Random.Range(-0.7f, 0.7f), Random.Range(1.4f, 2.6f), Random.Range(-0.7f, 0.7f)));
            }
        }
    }
}
