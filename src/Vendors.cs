/*
 * Holds a fixed table of vendor definitions, keeps the active one in the shared static Current,
 * and offers helpers that read it. HostPick chooses a vendor either by matching the config string
 * to a name or by a weighted random draw on each entry's Appear value. Def resolves Current
 * through Get, which falls back to the first entry for out-of-range ids. Line draws a dialogue
 * string for the current vendor from VendorLines by category. It avoids repeating the previous
 * pick for that vendor and category, and builds a matching voice clip key.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HatHunt
{
    // The seven hat shops. One is picked each run, each with its own odds, prices and look.
    public static class Vendors
    {
        /// <summary>
        /// Get uses the byte value of a VendorId as an index into this array, so each entry's
        /// position must match its Id. Each Weights array has five entries that sum to 100. The
        /// Appear values also sum to 100 (26+22+18+12+8+9+5), so each one reads directly as a
        /// percentage chance in HostPick.
        /// </summary>
        public static readonly VendorDef[] All = new[]
        {
            new VendorDef {
                Id = VendorId.Coat, Key = "coat", Name = "The Coat", Title = "THE SHADY BOOTH",
                Tagline = "hats & keys  -  no refunds  -  no questions",
                Sign = "HATS & KEYS", Blurb = "Ordinary odds, fair-ish prices.", Hex = "#FFB84D",
                Weights = new float[] { 34, 30, 21, 11, 4 }, Appear = 26,
                Tarp = new Color(0.24f, 0.27f, 0.17f), Wall = new Color(0.45f, 0.48f, 0.46f),
                Bulb = new Color(1f, 0.72f, 0.38f), SignColor = new Color(0.92f, 0.82f, 0.55f),
            },
            new VendorDef {
                Id = VendorId.Dave, Key = "dave", Name = "Dodgy Dave", Title = "DAVE'S DISCOUNTS",
                Tagline = "everything must go  -  no returns  -  no receipts",
                Sign = "DAVE'S DISCOUNTS", Blurb = "Cheap hats, cheap keys. Scams more likely.", Hex = "#5AA8FF",
                Weights = new float[] { 44, 32, 16, 6, 2 }, PriceMul = 0.75f, SellMul = 0.38f, KeyMul = 0.8f,
                ExtraStock = 2, EventChance = 0.7f, DealReal = 0.15f, Appear = 22f,
                Tarp = new Color(0.12f, 0.25f, 0.6f), Wall = new Color(0.55f, 0.55f, 0.6f),
                Bulb = new Color(1f, 0.9f, 0.7f), SignColor = new Color(1f, 0.85f, 0.15f),
            },
            new VendorDef {
                Id = VendorId.Hood, Key = "hood", Name = "Hood", Title = "THE DRIP DEPOT",
                Tagline = "limited drops  -  anime & wigs  -  don't snitch",
                Sign = "DRIP DEPOT", Blurb = "Anime hats and wigs, slightly better odds.", Hex = "#3CF0B0",
                Weights = new float[] { 28, 30, 24, 13, 5 }, PriceMul = 1.05f,
                AnimeShare = 0.35f, WigShare = 0.3f, Appear = 18f,
                Tarp = new Color(0.08f, 0.08f, 0.09f), Wall = new Color(0.2f, 0.21f, 0.23f),
                Bulb = new Color(0.4f, 1f, 0.75f), SignColor = new Color(0.3f, 1f, 0.7f),
            },
            new VendorDef {
                Id = VendorId.Two, Key = "two", Name = "Totally One Guy", Title = "ONE (1) MAN'S HATS",
                Tagline = "a normal hat shop run by a normal adult",
                Sign = "HATS BY ONE MAN", Blurb = "Wild odds, chaotic prices, more mystery hats.", Hex = "#E0B070",
                Weights = new float[] { 38, 24, 16, 13, 9 }, PriceMul = 0.9f, PriceSpread = 0.9f,
                MysteryBias = 0.35f, EventChance = 0.7f, Appear = 12f,
                Tarp = new Color(0.55f, 0.42f, 0.25f), Wall = new Color(0.5f, 0.42f, 0.32f),
                Bulb = new Color(1f, 0.8f, 0.5f), SignColor = new Color(0.15f, 0.10f, 0.08f),
            },
            new VendorDef {
                Id = VendorId.Velvet, Key = "velvet", Name = "Velvet", Title = "VELVET'S BOUTIQUE",
                Tagline = "only the finest  -  champagne prices", Female = true,
                Sign = "Velvet's Boutique", Blurb = "Rare stock only. Steep prices, pays well for your hats.", Hex = "#FF5A8C",
                Weights = new float[] { 5, 17, 36, 29, 13 }, PriceMul = 1.35f, SellMul = 0.6f, KeyMul = 1.25f,
                ExtraStock = -1, DealReal = 0.85f, Appear = 8f, BulbLumens = 320f,
                Tarp = new Color(0.32f, 0.03f, 0.07f), Wall = new Color(0.45f, 0.05f, 0.10f),
                Bulb = new Color(1f, 0.55f, 0.60f), SignColor = new Color(1f, 0.45f, 0.65f),
            },
            new VendorDef {
                Id = VendorId.Jinx, Key = "jinx", Name = "Jinx", Title = "JINX'S WIG SHACK",
                Tagline = "loud wigs  -  louder prices  -  no rules", Female = true,
                Sign = "JINX WIGS", Blurb = "Mostly wigs, good odds, haggles a lot.", Hex = "#FF4FC8",
                Weights = new float[] { 22, 30, 27, 15, 6 }, SellMul = 0.5f, WigShare = 0.6f,
                EventChance = 0.75f, HaggleBias = 0.3f, Appear = 9f, BulbLumens = 300f,
                Tarp = new Color(0.10f, 0.10f, 0.12f), Wall = new Color(0.12f, 0.45f, 0.50f),
                Bulb = new Color(1f, 0.40f, 0.85f), SignColor = new Color(1f, 0.35f, 0.85f),
            },
            new VendorDef {
                Id = VendorId.Luck, Key = "luck", Name = "Madame Luck", Title = "MADAME LUCK", Female = true,
                Tagline = "the house always has the rare ones",
                Sign = "HIGH ROLLER HATS", Blurb = "Lucky odds. Always has a mystery hat.", Hex = "#C58BFF",
                Weights = new float[] { 16, 24, 28, 20, 12 }, PriceMul = 1.15f, SellMul = 0.5f,
                MysteryBias = 1f, DealReal = 0.60f, Appear = 5f, BulbLumens = 280f,
                Tarp = new Color(0.25f, 0.07f, 0.38f), Wall = new Color(0.22f, 0.10f, 0.30f),
                Bulb = new Color(0.8f, 0.6f, 1f), SignColor = new Color(1f, 0.82f, 0.4f),
            },
        };

        /// <summary>
        /// Shared state read by Def and, through it, by Line. It starts as Coat until something
        /// assigns the picked vendor.
        /// </summary>
        public static VendorId Current = VendorId.Coat;

        // Config dropdown entries. Invalid strings can be typed into the BepInEx config file,
        // so map by name with a weighted random fallback rather than Enum.Parse.
        public static readonly string[] ConfigNames = new[] { "Random", "Coat", "Dave", "Hood", "Two", "Velvet", "Jinx", "Luck" };
        /// <summary>
        /// Evaluated on every access, so it always reflects the current value of Current.
        /// </summary>
        public static VendorDef Def => Get(Current);

        /// <summary>
        /// An id whose byte value is not below All.Length resolves to the first entry (Coat)
        /// instead of throwing.
        /// </summary>
        public static VendorDef Get(VendorId id) => All[(byte)id < All.Length ? (byte)id : 0];

        // Pick the day's vendor on the host (clients learn it from the sync record).
        public static VendorId HostPick(System.Random rng)
        {
            // A missing config entry is treated the same as "Random".
            string want = Plugin.CfgVendor == null ? "Random" : Plugin.CfgVendor.Value;
            // The loop starts at 1 to skip "Random", so "Random" and any unmatched text fall
            // through to the weighted draw. Index i-1 maps a name to the enum, for example
            // "Velvet" at index 5 becomes VendorId value 4, so ConfigNames must keep the same
            // order as All.
            for (int i = 1; i < ConfigNames.Length; i++)
                if (string.Equals(want, ConfigNames[i], StringComparison.OrdinalIgnoreCase)) return (VendorId)(i - 1);

            float total = 0f;
            foreach (var v in All) total += v.Appear;
            // With a total of 100, r lies in [0, 100). For r = 50, subtracting Coat's 26 leaves
            // 24, Dave's 22 leaves 2, and Hood's 18 leaves -16, so Hood is returned.
            double r = rng.NextDouble() * total;
            foreach (var v in All)
            {
                r -= v.Appear;
                if (r < 0) return v.Id;
            }
            // Reached only if r never goes negative, for example if every Appear were zero, since
            // 0 - 0 is not below 0.
            return VendorId.Coat;
        }

        /// <summary>
        /// Maps a vendor key joined to a category onto the last index picked. It persists across
        /// calls for the life of the process.
        /// </summary>
        static readonly Dictionary<string, int> lastLine = new Dictionary<string, int>();

        // A line for this vendor. clip gets its voice key (<vendor>_<category>_<index>).
        public static string Line(string cat, out string clip)
        {
            // Every failure path leaves clip null, so callers get "..." with no voice clip.
            clip = null;
            var d = Def;
            int ci = Array.IndexOf(VendorLines.Categories, cat);
            string[][] lines;
            // Falls back when the category is unknown, the vendor has no lines, its table has too
            // few categories, or the category's array is empty.
            if (ci < 0 || !VendorLines.ByVendor.TryGetValue(d.Key, out lines) || ci >= lines.Length || lines[ci].Length == 0)
                return "...";

            var arr = lines[ci];
            string key = d.Key + cat;
            // With no history, last defaults to 0, so on a first call with several lines, a roll
            // of 0 is rerolled.
            lastLine.TryGetValue(key, out var last);
            int pick = UnityEngine.Random.Range(0, arr.Length);
            // The offset ranges from 1 to Length-1, so the new pick always differs from the last
            // one. For a length of 4 and last = 2, Range(0,3) yields 0 to 2, giving index 3, 0 or
            // 1.
            if (arr.Length > 1 && pick == last) pick = (pick + 1 + UnityEngine.Random.Range(0, arr.Length - 1)) % arr.Length;
            lastLine[key] = pick;

            clip = d.Key + "_" + cat + "_" + pick;
            return arr[pick];
        }
    }
}
