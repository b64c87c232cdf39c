/*
 * Builds short mono sound effects at runtime from formulas of time, so no audio files are needed,
 * and caches each clip after it is first made. Click, Clunk, Creak and Chime each hand a waveform
 * lambda to Make, which samples it into an AudioClip. Noise adds Perlin-based noise to the mix.
 * Clips are built the first time a getter or Chime is called, so that first call pays the
 * synthesis cost.
 */
using UnityEngine;

namespace HatHunt
{
    // Procedurally synthesised mechanical sounds — no audio assets to ship.
    public static class CrateSfx
    {
        private static AudioClip click, clunk, creak;
        // One chime per rarity rung, each a little more elaborate than the last.
        private static readonly AudioClip[] chimes = new AudioClip[5];
        private const int Rate = 44100;

        public static AudioClip Click
        {
            get
            {
                if (click == null)
                    click = Make("hh_click", 0.18f, t =>
                        (Mathf.Sin(t * 2 * Mathf.PI * 2600f) * Mathf.Exp(-t * 120f)
                         + Noise(t, 9000f) * Mathf.Exp(-t * 80f) * 0.6f
                         + (t > 0.07f ? Mathf.Sin((t - 0.07f) * 2 * Mathf.PI * 3400f)
                            * Mathf.Exp(-(t - 0.07f) * 150f) : 0f)) * 0.5f);
                return click;
            }
        }

        public static AudioClip Clunk
        {
            get
            {
                if (clunk == null)
                    clunk = Make("hh_clunk", 0.30f, t =>
                        (Mathf.Sin(t * 2 * Mathf.PI * (140f - 120f * t)) * 0.8f
                         + Noise(t, 1500f) * 0.4f) * Mathf.Exp(-t * 18f) * 0.8f);
                return clunk;
            }
        }

        public static AudioClip Creak
        {
            get
            {
                if (creak == null)
                    creak = Make("hh_creak", 0.55f, t =>
                    {
                        // Pitch wobbles by ±70 Hz at about 1.4 Hz (9 rad/s) and rises 40 Hz each
                        // second.
                        float f = 210f + 70f * Mathf.Sin(t * 9f) + 40f * t;
                        float saw = (Mathf.Repeat(t * f, 1f) * 2f - 1f); // saw harmonics
                        float mod = 0.6f + 0.4f * Mathf.Sin(t * 2 * Mathf.PI * 23f);
                        // Fades in over the first 0.05 s and out over the last 0.15 s; at t=0.5
                        // the gain is 0.05/0.15 ≈ 0.33.
                        float env = Mathf.Clamp01(t / 0.05f) * Mathf.Clamp01((0.55f - t) / 0.15f);
                        return saw * mod * env * 0.28f + Noise(t, 700f) * env * 0.08f;
                    });
                return creak;
            }
        }

        // A bright two-oscillator voice with a slow decay and a tiny inharmonic
        // ring — enough to read as a bell without sounding toy-like.
        public static AudioClip Chime(Rarity r)
        {
            int ri = (int)r;
            if (chimes[ri] != null) return chimes[ri];
            float[] notes = { 523.25f, 659.25f, 783.99f, 1046.5f, 1318.5f, 1568f, 2093f };
            // Each rung adds one note: rarity 0 plays 2, rarity 2 plays 4, with clip length
            // 4*0.09+0.9 = 1.26 s, leaving 0.9 s of ring after the last onset.
            int count = 2 + ri;
            float step = 0.09f;
            float len = count * step + 0.9f;
            chimes[ri] = Make("hh_chime" + ri, len, t =>
            {
                float sum = 0f;
                for (int i = 0; i < count; i++)
                {
                    float lt = t - i * step;
                    // Notes start step seconds apart, so once one hasn't started, no later one has
                    // either.
                    if (lt < 0f) break;
                    float f = notes[Mathf.Min(i, notes.Length - 1)];
                    sum += (Mathf.Sin(lt * 2 * Mathf.PI * f)
                            + 0.3f * Mathf.Sin(lt * 2 * Mathf.PI * f * 2.01f))
                           * Mathf.Exp(-lt * 4.5f);
                }
                // Only the top two rungs add a high noise shimmer, fading and chopped by
                // |sin(60t)|.
                if (ri >= 3) sum += Noise(t, 12000f) * 0.25f * Mathf.Exp(-t * 2.5f)
                                    * Mathf.Abs(Mathf.Sin(t * 60f));
                return sum * 0.22f;
            });
            return chimes[ri];
        }

        internal static AudioClip Make(string name, float seconds, System.Func<float, float> wave)
        {
            // Truncates to whole samples, e.g. 0.30 s gives 13230.
            int n = (int)(Rate * seconds);
            var data = new float[n];
            for (int i = 0; i < n; i++)
                data[i] = Mathf.Clamp(wave(i / (float)Rate), -1f, 1f);
            var clip = AudioClip.Create(name, n, 1, Rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        /// <summary>
        /// Maps Perlin output from about 0..1 to -1..1, and f sets how fast it varies.
        /// </summary>
        private static float Noise(float t, float f) => Mathf.PerlinNoise(t * f, 0.37f) * 2f - 1f;
    }
}
