/*
 * FaceCamera turns its object every LateUpdate so that its forward points away from Target.
 * HatAnimator applies HatAnim flags each frame: it tints and lights materials from their base
 * colours, which are cached per material, scrolls textures, and bobs or sways a body transform.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HatHunt
{
    // keeps the object's forward axis pointing away from Target
    public class FaceCamera : MonoBehaviour
    {
        public Transform Target;   // transform to orient against

        void LateUpdate()
        {
            // The forward becomes the direction from Target to this object, with world up kept.
            if (Target != null) transform.rotation = Quaternion.LookRotation(transform.position - Target.position, Vector3.up);
        }
    }

    // Hat animations: glow pulse, panel color cycle, UV scroll, bob/sway.
    public class HatAnimator : MonoBehaviour
    {
        public HatAnim Anim;
        public Material[] Mats = Array.Empty<Material>();
        public Transform Body;
        public Color Glow = Color.white;

        Color[] baseCol, baseEmis;
        float seed;
        /// <summary>
        /// Shared by all animators and keyed by material, so the first animator to see a material
        /// records its colours and later ones reuse them rather than already animated values.
        /// </summary>
        static readonly Dictionary<Material, Color[]> originals = new Dictionary<Material, Color[]>();

        void Start()
        {
            // A random phase of up to 10 s so that hats do not animate in step.
            seed = UnityEngine.Random.value * 10f;
            baseCol = new Color[Mats.Length];
            baseEmis = new Color[Mats.Length];
            for (int i = 0; i < Mats.Length; i++)
            {
                var m = Mats[i];
                if (m == null) continue;
                if (!originals.TryGetValue(m, out var c))
                    originals[m] = c = new Color[] {
                        m.HasProperty("_BaseColor")      ? m.GetColor("_BaseColor")      : Color.white,
                        m.HasProperty("_EmissiveColor")  ? m.GetColor("_EmissiveColor")  : Color.black };
                // Materials missing a property fall back to white base and black emission.
                baseCol[i] = c[0]; baseEmis[i] = c[1];
            }
        }

        void Update()
        {
            float t = Time.time + seed;
            for (int i = 0; i < Mats.Length; i++)
            {
                var m = Mats[i];
                if (m == null) continue;
                Color col = baseCol[i];
                Color emis = baseEmis[i];

                if ((Anim & HatAnim.Prismatic) != 0)
                {
                    // The hue completes a cycle every 12.5 s (1/0.08), with each material shifted
                    // by 0.05.
                    Color hc = Color.HSVToRGB(Mathf.Repeat(t * 0.08f + i * 0.05f, 1f), 0.55f, 1f);
                    col = new Color(col.r * hc.r, col.g * hc.g, col.b * hc.b, col.a);
                    emis += hc * 0.35f;
                }
                if ((Anim & HatAnim.Pulse) != 0)
                {
                    // Pulse period is about 2.86 s (2π/2.2); the added emission ranges from 0.25
                    // to 1.85 times Glow.
                    float pulse = 0.5f + 0.5f * Mathf.Sin(t * 2.2f);
                    emis += Glow * (0.25f + 1.6f * pulse);
                }
                // Colours are written only when one of these flags is set, so other hats keep
                // their material colours.
                if ((Anim & (HatAnim.Pulse | HatAnim.Prismatic)) != 0)
                {
                    if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", col);
                    if (m.HasProperty("_EmissiveColor")) m.SetColor("_EmissiveColor", emis);
                }
                if ((Anim & HatAnim.Scroll) != 0 && m.HasProperty("_BaseColorMap"))
                    m.SetTextureOffset("_BaseColorMap", new Vector2(t * 0.025f, 0f));
            }

            if (Body != null)
            {
                Vector3 pos = Vector3.zero;
                Quaternion rot = Quaternion.identity;
                if ((Anim & HatAnim.Float) != 0)
                {
                    // Bobs between 0.006 and 0.022 m with a yaw swing of ±8 degrees.
                    pos.y = 0.014f + Mathf.Sin(t * 2f) * 0.008f;
                    rot *= Quaternion.Euler(0f, Mathf.Sin(t * 0.7f) * 8f, 0f);
                }
                if ((Anim & HatAnim.Sway) != 0)
                    rot *= Quaternion.Euler(Mathf.Sin(t * 1.3f) * 3f, 0f, Mathf.Sin(t * 1.7f) * 2.5f);
                // Reset every frame, so with no motion flags the body sits at identity.
                Body.localPosition = pos;
                Body.localRotation = rot;
            }
        }
    }
}
