/*
 * Turns a hat key (seed plus rarity) into a full hat: design, rolled perks, display name and a
 * canonical signature string, all drawn from seeded System.Random streams so a key gives a
 * repeatable roll sequence. Generate picks a design, draws positive perks from a pool sized by
 * rarity, adds the legendary glow and a rarity-dependent drawback, then builds a name and calls
 * BuildSignature. HatEffect holds each perk and formats it for display. HatFlicker wobbles an
 * object's scale. RollRarity picks a rarity from luck-skewed weights.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace HatHunt
{
    // One rolled perk with its value
    public struct HatEffect
    {
        public EffectType Type;
        /// <summary>
        /// A fraction for most types (0.06 means 6%), but seconds between heals for Regeneration
        /// and metres of light for Lantern.
        /// </summary>
        public float Value;

        public HatEffect(EffectType t, float v) { Type = t; Value = v; }

        /// <summary>
        /// Treats Sluggish and every enum member declared after it as a drawback, so drawback types
        /// must stay at the end of EffectType.
        /// </summary>
        public bool IsDrawback => Type >= EffectType.Sluggish;

        public string Describe()
        {
            // Percent shown for fractional types, e.g. 0.084 becomes 8; the Regeneration and
            // Lantern cases ignore it and print Value directly.
            int pct = Mathf.RoundToInt(Value * 100f);
            switch (Type)
            {
                case EffectType.Swiftness:    return $"+{pct}% move speed";
                case EffectType.Springy:      return $"+{pct}% jump height";
                case EffectType.Endurance:    return $"-{pct}% stamina drain";
                case EffectType.SecondWind:   return $"+{pct}% stamina recovery";
                case EffectType.Toughness:    return $"-{pct}% damage taken";
                case EffectType.Featherfall:  return $"-{pct}% fall damage";
                // Invariant culture keeps the decimal point a dot whatever the player's locale is.
                case EffectType.Regeneration: return $"Heal 1 HP every {Value.ToString("0.0", CultureInfo.InvariantCulture)}s";
                case EffectType.LongReach:    return $"+{pct}% grab reach";
                case EffectType.Climber:      return $"+{pct}% ladder speed";
                case EffectType.Fortune:    return $"+{pct}% hat luck";
                case EffectType.Lantern:    return $"Glows ({Value.ToString("0", CultureInfo.InvariantCulture)}m light)";
                case EffectType.Sluggish:     return $"-{pct}% move speed";
                case EffectType.Heavy:        return $"-{pct}% jump height";
                case EffectType.Wheezy:       return $"+{pct}% stamina drain";
                case EffectType.Fragile:      return $"+{pct}% damage taken";
                // Types without a text of their own fall back to the enum name.
                default:                      return Type.ToString();
            }
        }
    }

    // Squash-and-stretch wobble on the object's scale each frame
    public class HatFlicker : MonoBehaviour
    {
        /// <summary>
        /// Captured once in Start; any later outside change to localScale is overwritten every
        /// Update.
        /// </summary>
        private Vector3 baseScale;
        private float seed;

        private void Start()
        {
            baseScale = transform.localScale;
            // Random phase offset so several flickering objects don't wobble in step.
            seed = UnityEngine.Random.value * 10f;
        }

        private void Update()
        {
            // Two sine waves at different speeds give an irregular factor between about 0.8 and
            // 1.2 (1 ± 0.12 ± 0.08).
            float f = 1f + 0.12f * Mathf.Sin(Time.time * 17f + seed) + 0.08f * Mathf.Sin(Time.time * 29f + seed * 2f);
            // Height scales by f while width and depth scale by 2 - f, so it narrows as it
            // stretches: f = 1.2 gives y ×1.2 and x, z ×0.8.
            transform.localScale = new Vector3(baseScale.x * (2f - f), baseScale.y * f, baseScale.z * (2f - f));
        }
    }

    // Generates a full hat definition from a seed + rarity.
    public static class HatGen
    {
        // Rarity colours used by UI and glow
        public static readonly string[] RarityHexes = { "#C8C8C8", "#4CD964", "#3FA9F5", "#B65CFF", "#FFB020" };
        /// <summary>
        /// Indexed by (int)Rarity in order Common to Legendary, like RarityHexes, so both need
        /// exactly one entry per rarity.
        /// </summary>
        public static readonly Color[]  RarityColors = {
            new Color(0.78f, 0.78f, 0.78f), // Common
            new Color(0.30f, 0.85f, 0.39f), // Uncommon
            new Color(0.25f, 0.66f, 0.96f), // Rare
            new Color(0.71f, 0.36f, 1.00f), // Epic
            new Color(1.00f, 0.69f, 0.13f), // Legendary
        };

        /// <summary>
        /// Indexes the array directly, so it expects a Rarity value from 0 to 4.
        /// </summary>
        public static string RarityHex(Rarity r) { return RarityHexes[(int)r]; }

        // Name bits
        private static readonly string[] ColorWords = { "Crimson", "Ember", "Amber", "Golden", "Lime", "Emerald", "Jade", "Teal", "Azure", "Cobalt", "Indigo", "Violet", "Magenta", "Rose" };

        // Small flavour word per rarity tier, tone follows rarity
        private static readonly string[][] Adjectives = {
            new[] { "Battered", "Dusty", "Patched", "Secondhand", "Musty", "Crumpled", "Thrifty", "Plain" },
            new[] { "Sturdy", "Dapper", "Snug", "Polished", "Spiffy", "Trusty", "Jaunty", "Neat" },
            new[] { "Gleaming", "Enchanted", "Fancy", "Radiant", "Lucky", "Shimmering", "Splendid", "Gilded" },
            new[] { "Arcane", "Majestic", "Celestial", "Eldritch", "Stormbound", "Abyssal", "Runic", "Phantom" },
            new[] { "Mythic", "Godforged", "Eternal", "Starborn", "Primordial", "Sovereign", "Transcendent", "Fabled" },
        };

        /// <summary>
        /// The pool for rolled perks; Generate copies it and drops Lantern for some tiers.
        /// </summary>
        private static readonly EffectType[] Positives = {
            EffectType.Swiftness, EffectType.Springy, EffectType.Endurance, EffectType.SecondWind,
            EffectType.Toughness, EffectType.Featherfall, EffectType.Regeneration, EffectType.LongReach,
            EffectType.Climber, EffectType.Fortune, EffectType.Lantern,
        };

        /// <summary>
        /// Drawbacks are picked uniformly from this list and never scaled by rarity.
        /// </summary>
        private static readonly EffectType[] Drawbacks = {
            EffectType.Sluggish, EffectType.Heavy, EffectType.Wheezy, EffectType.Fragile,
        };

        // Effect value multiplier per rarity
        private static readonly float[] RarityMult = { 1f, 1.5f, 2.1f, 2.8f, 3.6f };

        /// <summary>
        /// Uniform float from a up to, but not including, b.
        /// </summary>
        private static float Range(System.Random rng, float a, float b)
        {
            return a + (float)rng.NextDouble() * (b - a);
        }

        private static Color RandomColor(System.Random rng, float minS, float minV)
        {
            // Any hue, with saturation and brightness each at least the given minimum.
            return Color.HSVToRGB((float)rng.NextDouble(), Range(rng, minS, 1f), Range(rng, minV, 1f));
        }

        /// <summary>
        /// Perk strength at the Common multiplier of 1, before spread. Regeneration and Lantern
        /// fall to 0 because MakeEffect computes them separately.
        /// </summary>
        private static float BaseValue(EffectType t)
        {
            switch (t)
            {
                case EffectType.Swiftness:    return 0.04f;
                case EffectType.Springy:      return 0.06f;
                case EffectType.Endurance:    return 0.10f;
                case EffectType.SecondWind:   return 0.12f;
                case EffectType.Toughness:    return 0.06f;
                case EffectType.Featherfall:  return 0.15f;
                case EffectType.LongReach:    return 0.10f;
                case EffectType.Climber:      return 0.15f;
                case EffectType.Fortune:    return 0.10f;
                case EffectType.Sluggish:     return 0.03f;
                case EffectType.Heavy:        return 0.05f;
                case EffectType.Wheezy:       return 0.08f;
                case EffectType.Fragile:      return 0.05f;
                default:                      return 0f;
            }
        }

        /// <summary>
        /// Upper bound applied after the rarity multiplier. The default of 1 covers drawbacks,
        /// which use multiplier 1 and stay far below it.
        /// </summary>
        private static float Cap(EffectType t)
        {
            switch (t)
            {
                case EffectType.Swiftness:   return 0.15f;
                case EffectType.Springy:     return 0.25f;
                case EffectType.Endurance:   return 0.45f; // caps at 55% stamina drain
                case EffectType.SecondWind:  return 0.50f;
                case EffectType.Toughness:   return 0.25f;
                case EffectType.Featherfall: return 0.60f;
                case EffectType.LongReach:   return 0.40f;
                case EffectType.Climber:     return 0.60f;
                case EffectType.Fortune:   return 0.40f;
                default:                     return 1f;
            }
        }

        /// <summary>
        /// Name suffix taken from the hat's first effect. Drawbacks return an empty string.
        /// </summary>
        private static string Suffix(EffectType t)
        {
            switch (t)
            {
                case EffectType.Swiftness:    return "of Haste";
                case EffectType.Springy:      return "of Bounding";
                case EffectType.Endurance:    return "of the Marathon";
                case EffectType.SecondWind:   return "of Second Breath";
                case EffectType.Toughness:    return "of the Bulwark";
                case EffectType.Featherfall:  return "of Feathers";
                case EffectType.Regeneration: return "of Mending";
                case EffectType.LongReach:    return "of Grasping";
                case EffectType.Climber:      return "of the Gecko";
                case EffectType.Fortune:    return "of Fortune";
                case EffectType.Lantern:    return "of Lumens";
                default:                      return "";
            }
        }

        /// <summary>
        /// Checks darkness first, then greyness, then sorts the hue into one of the colour-word
        /// buckets: h = 0.5 gives index 7, "Teal". The clamp keeps h = 1 in range.
        /// </summary>
        private static string ColorName(Color c)
        {
            Color.RGBToHSV(c, out float h, out float s, out float v);
            if (v < 0.18f) return "Midnight";
            if (s < 0.15f) return v > 0.8f ? "Ivory" : (v > 0.45f ? "Ashen" : "Charcoal");
            return ColorWords[Mathf.Clamp((int)(h * ColorWords.Length), 0, ColorWords.Length - 1)];
        }

        public static Hat Generate(HatKey key)
        {
            // Mixes seed and rarity into one seed. The multiplication may wrap around in the
            // default unchecked context, which still gives a fixed value for each key.
            System.Random rng = new System.Random(key.Seed * 486187739 + (int)key.Rarity * 7919 + 17);
            Hat hat = new Hat { Key = key };
            int tier = (int)key.Rarity;

            // Anime headgear, then wigs, else the classic design. Separate stream so
            // it never shifts an existing hat's classic design or perks
            System.Random style = new System.Random(key.Seed * 92821 + 3);
            // Anime is tested first and wig only if that fails, both on the style stream. Only the
            // classic path draws design values from rng, so it shifts that hat's perk rolls, while
            // anime and wig hats roll perks from a fresh rng.
            if (style.NextDouble() < HatDesign.AnimeChance) hat.Design = HatDesign.GenerateAnime(style, key.Rarity);
            else if (style.NextDouble() < HatDesign.WigChance) hat.Design = HatDesign.GenerateWig(style, key.Rarity);
            else hat.Design = HatDesign.Generate(rng, key.Rarity);
            HatDesign.AssignLooks(hat.Design, key.Seed, key.Rarity);

            // How many positive effects: common 1, uncommon 1-2, rare 2, epic 2-3, legendary 3
            int positiveCount;
            // The default branch covers Legendary.
            switch (key.Rarity)
            {
                case Rarity.Common:   positiveCount = 1; break;
                case Rarity.Uncommon: positiveCount = rng.NextDouble() < 0.5 ? 1 : 2; break;
                case Rarity.Rare:     positiveCount = 2; break;
                case Rarity.Epic:     positiveCount = rng.NextDouble() < 0.5 ? 2 : 3; break;
                default:              positiveCount = 3; break;
            }

            // A copy, so removing picked or excluded perks never touches the static array.
            var pool = new List<EffectType>(Positives);
            if (tier < (int)Rarity.Rare) {
                // No glow below Rare
                pool.Remove(EffectType.Lantern);
            }
            if (key.Rarity == Rarity.Legendary) {
                // Legendaries get the glow separately below, so keep it out of the pool
                pool.Remove(EffectType.Lantern);
            }
            float mult = RarityMult[tier];
            // Draws without replacement, so a hat never gets the same positive perk twice. The
            // Count check stops early if the pool runs out.
            for (int i = 0; i < positiveCount && pool.Count > 0; i++)
            {
                EffectType t = pool[rng.Next(pool.Count)];
                pool.Remove(t);
                hat.Effects.Add(MakeEffect(t, mult, rng));
            }

            // Every legendary gets a glow on top of its rolled perks
            if (key.Rarity == Rarity.Legendary) {
                // Added after the rolled perks, so Effects[0] is still a rolled perk for the name
                // suffix.
                hat.Effects.Add(MakeEffect(EffectType.Lantern, mult, rng));
            }

            // Drawback chance rises as rarity falls, so cheap hats gamble more
            double drawChance = tier == 0 ? 0.45 : (tier == 1 ? 0.25 : (tier == 2 ? 0.10 : 0.0));
            // Epic and legendary have chance 0 but still draw a number here, so every tier
            // consumes the same count of values at this step.
            if (rng.NextDouble() < drawChance)
            {
                EffectType d = Drawbacks[rng.Next(Drawbacks.Length)];
                // Multiplier 1, so drawback strength stays the same at every rarity.
                hat.Effects.Add(MakeEffect(d, 1f, rng));
            }

            // Name = Adjective + Pattern/Color + Decor + Hat Type + Suffix. The
            // adjective follows the rarity tier, the suffix the first perk
            string[] tierAdj = Adjectives[tier];
            // Adjective from the rarity tier's own list; this needs Adjectives to have one list
            // per rarity.
            List<string> parts = new List<string> { tierAdj[rng.Next(tierAdj.Length)] };
            if (hat.Design.Wig != WigStyle.None) {
                // Only the first decor can add a word, and WigDecorWord may give null for types
                // without one.
                string wigWord = hat.Design.Decors.Count > 0 ? HatDesign.WigDecorWord(hat.Design.Decors[0].Type) : null;
                if (wigWord != null) parts.Add(wigWord);
                if (hat.Design.TwoTone) parts.Add("Two-Tone");
                // A named hair colour wins over the colour derived from the hat's primary colour.
                parts.Add(hat.Design.HairColorName ?? ColorName(hat.Primary));
                parts.Add(hat.Design.Noun(rng));
                // Effects[0] is always a rolled positive perk, since at least one is drawn before
                // anything else is added.
                hat.Name = string.Join(" ", parts.ToArray()) + " " + Suffix(hat.Effects[0].Type);
                hat.Signature = BuildSignature(hat);
                return hat;
            }
            if (hat.Design.Anime != AnimeBase.None) {
                // the second decor may add a word; colour defers to it like Pattern does
                string mountWord = hat.Design.Decors.Count > 1 ? HatDesign.AnimeDecorWord(hat.Design.Decors[1].Type) : null;
                if (mountWord != null) parts.Add(mountWord);
                // Because of short-circuiting, the 40% roll draws from rng only when there is a
                // mount word, so the number of draws varies between hats.
                if (mountWord == null || rng.NextDouble() < 0.4) parts.Add(ColorName(hat.Primary));
                parts.Add(hat.Design.Noun(rng));
                hat.Name = string.Join(" ", parts.ToArray()) + " " + Suffix(hat.Effects[0].Type);
                hat.Signature = BuildSignature(hat);
                return hat;
            }
            string patternWord = hat.Design.PatternWord();
            string decorWord = hat.Design.DecorWord();
            // A pattern word, when present, is used 60% of the time.
            bool usePattern = patternWord != null && rng.NextDouble() < 0.6;
            // A decor word appears only without a pattern or at Epic and above: an Uncommon hat
            // that used its pattern gets no decor word.
            bool useDecor = decorWord != null && (!usePattern || tier >= 3);
            if (usePattern) parts.Add(patternWord);
            // Colour is always named without a pattern and 30% of the time alongside one; as
            // above, the roll draws only when the pattern is used.
            if (!usePattern || rng.NextDouble() < 0.3) parts.Add(ColorName(hat.Primary));
            if (useDecor) parts.Add(decorWord);
            parts.Add(hat.Design.Noun(rng));
            hat.Name = string.Join(" ", parts.ToArray()) + " " + Suffix(hat.Effects[0].Type);

            hat.Signature = BuildSignature(hat);
            return hat;
        }

        private static HatEffect MakeEffect(EffectType t, float mult, System.Random rng)
        {
            // Per-hat random spread of ±20% around the rarity value.
            float spread = Range(rng, 0.80f, 1.20f);
            // The glow radius in metres grows with rarity and the per-hat spread.
            if (t == EffectType.Lantern) {
                // Legendary (mult 3.6) with spread 1.0 gives 3 + 7.92 = 10.92, rounded to 11 m;
                // Rare (2.1) with spread 0.8 gives 6.696, rounded to 7 m.
                float lum = 3.0f + 2.2f * mult * spread;
                return new HatEffect(t, Mathf.Round(lum));
            }
            if (t == EffectType.Regeneration) {
                // lower is better here, so rarity shrinks the interval
                float interval = Mathf.Max(2.5f, 12f / (mult * spread));
                return new HatEffect(t, Mathf.Round(interval * 10f) / 10f);
            }
            // Swiftness at Epic with spread 1.1 gives 0.04 × 2.8 × 1.1 = 0.1232, which rounds to
            // 0.12. At Legendary with spread 1.2 it gives 0.1728 and is capped at 0.15.
            float v = BaseValue(t) * mult * spread;
            v = Mathf.Min(v, Cap(t));
            // Rounds to hundredths with a floor of 0.01, so a perk never shows as 0%.
            v = Mathf.Max(0.01f, Mathf.Round(v * 100f) / 100f);
            return new HatEffect(t, v);
        }

        // Canonical full string for a hat
        public static string BuildSignature(Hat hat)
        {
            StringBuilder sb = new StringBuilder();
            // Design signature, name and effect list, joined by '|'.
            sb.Append(hat.Design.Signature()).Append('|').Append(hat.Name).Append('|');
            List<string> effs = new List<string>();
            foreach (HatEffect e in hat.Effects) {
                // Each effect becomes "type number:value" with two decimals in invariant culture,
                // so the text is the same on any machine locale.
                effs.Add(((int)e.Type) + ":" + e.Value.ToString("0.00", CultureInfo.InvariantCulture));
            }
            // Ordinal sort makes the signature independent of the order the perks were added.
            effs.Sort(StringComparer.Ordinal);
            sb.Append(string.Join(";", effs.ToArray()));
            return sb.ToString();
        }

        // Weighted rarity roll. weights = chance out of 100 per rarity.
        // Luck shifts weight from common toward rare
        public static Rarity RollRarity(System.Random rng, float[] weights, float luck)
        {
            // Reads exactly five weights, so the array must have at least five entries.
            float[] w = new float[5];
            float total = 0;
            for (int i = 0; i < 5; i++)
            {
                // Negative weights clamp to 0, and tier i is scaled by 1 + luck × i. With
                // {60,25,10,4,1} and luck 0.5 the weights become {60,37.5,20,10,3}, total 130.5.
                w[i] = Mathf.Max(0f, weights[i]) * (i == 0 ? 1f : (1f + luck * i));
                total += w[i];
            }
            // With all weights at zero there is nothing to pick from, so the result is Common.
            if (total <= 0f) return Rarity.Common;
            double pick = rng.NextDouble() * total;
            for (int i = 0; i < 5; i++)
            {
                // Walks the cumulative weights: in the example above, pick 80 passes Common (60)
                // and lands in Uncommon.
                pick -= w[i];
                if (pick <= 0) return (Rarity)i;
            }
            // Reached only if float rounding leaves pick just above zero after the last tier.
            return Rarity.Legendary;
        }

    }
}
