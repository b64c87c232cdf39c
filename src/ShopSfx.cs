using UnityEngine;

namespace HatHunt
{
    // The shop and wardrobe's interface sounds, synthesised like CrateSfx's: no audio assets to ship.
    public static class ShopSfx
    {
        private static AudioClip tick, deny;

        // A short bright tick for tabs and scrolling.
        public static AudioClip Tick
        {
            get
            {
                if (tick == null)
                    tick = CrateSfx.Make("hh_tick", 0.06f, t => Mathf.Sin(t * 2 * Mathf.PI * 1800f) * Mathf.Exp(-t * 90f) * 0.5f);
                return tick;
            }
        }

        // Two low square-wave buzzes stepping down: "no".
        public static AudioClip Deny
        {
            get
            {
                if (deny == null)
                    deny = CrateSfx.Make("hh_deny", 0.32f, t =>
                    {
                        float lt = t < 0.16f ? t : t - 0.16f;
                        float f = t < 0.16f ? 220f : 165f;
                        // 5 ms in, 30 ms out, silent from 0.14 s of each buzz.
                        float env = Mathf.Clamp01(lt / 0.005f) * Mathf.Clamp01((0.14f - lt) / 0.03f);
                        return Mathf.Sign(Mathf.Sin(lt * 2 * Mathf.PI * f)) * env * 0.22f;
                    });
                return deny;
            }
        }

        // A purchase rings the crates' common chime (two bright notes).
        public static AudioClip Buy => CrateSfx.Chime(Rarity.Common);
    }
}
