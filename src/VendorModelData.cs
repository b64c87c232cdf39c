using System.Collections.Generic;
using System.Linq;

namespace HatHunt
{
    /// <summary>
    /// The vendors' figures, keyed by VendorDef.Key, as the lines HatVisuals.BuildVendor reads.
    /// Root space: y up, the figure faces +z, +x is its right, about 1.75 tall. Every figure has
    /// the shared Body with the "head" pivot (VendorRig turns it) and "armR" (Greet waves it); its
    /// own lines give the materials skin, top, legs, shoe and eye first, then its clothes.
    /// </summary>
    public static class VendorModelData
    {
        static readonly string[] Body =
        {
            "pivot head root 0 1.5 0",
            "pivot armR root 0.22 1.4 0",
            "pivot armL root -0.22 1.4 0",
            "limb root legs 0.09 0.08 0 0.09 0.86 0 0.065 0.075",
            "limb root legs -0.09 0.08 0 -0.09 0.86 0 0.065 0.075",
            "ell root shoe 0.09 0.04 0.04 0.11 0.08 0.25",
            "ell root shoe -0.09 0.04 0.04 0.11 0.08 0.25",
            "cyl root skin 0 1.4 0 0.05 0.045 0.14",
            "head head skin 0 1.62 0.01 0.2 0.24 0.22 0.25 0.1 0.1",
            "ell head eye 0.035 1.64 0.105 0.024 0.02 0.015",
            "ell head eye -0.035 1.64 0.105 0.024 0.02 0.015",
            "ell head skin 0 1.61 0.115 0.022 0.035 0.03",
            "limb armR top 0.22 1.4 0 0.26 1.13 0.02 0.05 0.045",
            "limb armR top 0.26 1.13 0.02 0.27 0.9 0.06 0.045 0.038",
            "hand armR skin 1 0.18 12 0.27 0.89 0.06 0 -90 180",
            "limb armL top -0.22 1.4 0 -0.26 1.13 0.02 0.05 0.045",
            "limb armL top -0.26 1.13 0.02 -0.27 0.9 0.06 0.045 0.038",
            "hand armL skin -1 0.18 12 -0.27 0.89 0.06 0 90 180",
        };

        static string[] Figure(string[] mats, string[] clothes) => mats.Concat(Body).Concat(clothes).ToArray();

        // a jacket from hip to neck
        const string Jacket = "sweep root top 0 0.8 0 0.17 0.11 0 1.05 0 0.16 0.11 0 1.3 0 0.2 0.12 0 1.44 0 0.09 0.07";

        public static readonly Dictionary<string, string[]> Lines = new Dictionary<string, string[]>
        {
            // a trench coat, a fedora and shades
            { "coat", Figure(new[] {
                "mat skin plain 0.85 0.68 0.55 0.35", "mat top canvas 0.42 0.36 0.24", "mat legs felt 0.2 0.2 0.22",
                "mat shoe leather 0.12 0.08 0.06 0.6", "mat eye plain 0.05 0.05 0.05 0.8", "mat hat felt 0.22 0.15 0.1",
                "mat band silk 0.08 0.06 0.05", "mat shade plain 0.02 0.02 0.02 0.95",
            }, new[] {
                "sweep root top 0 0.4 0 0.22 0.16 0 0.8 0 0.19 0.13 0 1.1 0 0.17 0.12 0 1.32 0 0.2 0.12 0 1.44 0 0.09 0.07",
                "cyl root top 0 1.36 0 0.1 0.09 0.1",
                "cyl head hat 0 1.69 0.01 0.19 0.19 0.012",
                "cyl head hat 0 1.69 0.01 0.115 0.1 0.11",
                "cyl head band 0 1.7 0.01 0.117 0.115 0.025",
                "box head shade 0 1.645 0.112 0.13 0.035 0.01",
            }) },
            // a tracksuit, a flat cap, a gold chain and a cigarette
            { "dave", Figure(new[] {
                "mat skin plain 0.9 0.68 0.58 0.35", "mat top plastic 0.12 0.25 0.6", "mat legs plastic 0.12 0.25 0.6",
                "mat shoe plastic 0.9 0.9 0.9", "mat eye plain 0.05 0.05 0.05 0.8", "mat cap felt 0.4 0.38 0.35",
                "mat gold metal 0.95 0.75 0.3 0.8", "mat white plain 0.95 0.95 0.9", "mat ember glow 1 0.4 0.1",
            }, new[] {
                Jacket,
                "ell head cap 0 1.7 0 0.23 0.1 0.24",
                "box head cap 0 1.69 0.12 0.17 0.015 0.09 -8 0 0",
                "tube root gold 0.008 0.008 -0.09 1.43 0.05 -0.06 1.33 0.11 0 1.3 0.125 0.06 1.33 0.11 0.09 1.43 0.05",
                "tube head white 0.006 0.006 0.02 1.575 0.11 0.04 1.57 0.17",
                "ell head ember 0.04 1.57 0.175 0.013 0.013 0.013",
            }) },
            // a black hoodie with glowing strings, a face mask and green spikes
            { "hood", Figure(new[] {
                "mat skin plain 0.55 0.38 0.27 0.35", "mat top knit 0.1 0.1 0.11", "mat legs canvas 0.2 0.21 0.23",
                "mat shoe plastic 0.15 0.15 0.15", "mat eye plain 0.05 0.05 0.05 0.8", "mat mask felt 0.05 0.05 0.05",
                "mat string glow 0.3 1 0.7 0.5 2",
            }, new[] {
                Jacket,
                "ell root top 0 1.48 -0.1 0.26 0.14 0.14",
                "tube root string 0.006 0.006 0.04 1.42 0.11 0.045 1.3 0.13",
                "tube root string 0.006 0.006 -0.04 1.42 0.11 -0.045 1.3 0.13",
                "box head mask 0 1.57 0.09 0.17 0.07 0.06",
                "hair head Spiky 0.25 0.9 0.6 0 1.62 0.01 0.11 0 0.6 1 3",
            }) },
            // one tall man: a coat to the floor, a fedora, a moustache, and eyes peeking out at the belly
            { "two", Figure(new[] {
                "mat skin plain 0.88 0.72 0.6 0.35", "mat top canvas 0.45 0.32 0.2", "mat legs felt 0.2 0.2 0.2",
                "mat shoe leather 0.1 0.07 0.05 0.6", "mat eye plain 0.05 0.05 0.05 0.8", "mat hat felt 0.15 0.12 0.1",
                "mat stache fur 0.2 0.12 0.06", "mat gap felt 0.02 0.02 0.02",
            }, new[] {
                "sweep root top 0 0.1 0 0.24 0.18 0 0.6 0 0.2 0.14 0 1.1 0 0.18 0.13 0 1.32 0 0.2 0.12 0 1.44 0 0.09 0.07",
                "cyl head hat 0 1.69 0.01 0.2 0.2 0.012",
                "cyl head hat 0 1.69 0.01 0.115 0.1 0.13",
                "ell head stache 0 1.585 0.112 0.09 0.02 0.02",
                "box root gap 0 1.0 0.135 0.14 0.05 0.02",
                "ell root eye 0.03 1.0 0.15 0.025 0.025 0.012",
                "ell root eye -0.03 1.0 0.15 0.025 0.025 0.012",
            }) },
            // a red silk gown to the floor, long black hair, pearls and red lips
            { "velvet", Figure(new[] {
                "mat skin plain 0.93 0.78 0.7 0.4", "mat top silk 0.45 0.04 0.1 0.6", "mat legs silk 0.45 0.04 0.1 0.6",
                "mat shoe lacquer 0.1 0.02 0.03 0.8", "mat eye plain 0.05 0.05 0.05 0.8", "mat pearl plain 0.95 0.93 0.88 0.9",
                "mat lips plain 0.75 0.05 0.12 0.7", "mat gold metal 0.95 0.75 0.3 0.8",
            }, new[] {
                "sweep root top 0 0.05 0 0.3 0.28 0 0.6 0 0.2 0.16 0 0.95 0 0.15 0.11 0 1.15 0 0.14 0.1 0 1.32 0 0.18 0.11 0 1.44 0 0.09 0.065",
                "tube root pearl 0.009 0.009 -0.08 1.43 0.05 -0.05 1.36 0.1 0 1.34 0.115 0.05 1.36 0.1 0.08 1.43 0.05",
                "ell head lips 0 1.565 0.108 0.04 0.015 0.02",
                "ell head gold 0.1 1.59 0.01 0.015 0.025 0.015",
                "ell head gold -0.1 1.59 0.01 0.015 0.025 0.015",
                "hair head Long 0.08 0.05 0.05 0 1.62 0.01 0.11 1 1.2 1 5",
            }) },
            // a leather jacket, pink twin tails, a steel choker and glowing goggles
            { "jinx", Figure(new[] {
                "mat skin plain 0.95 0.82 0.75 0.35", "mat top leather 0.08 0.08 0.09 0.6", "mat legs canvas 0.12 0.45 0.5",
                "mat shoe leather 0.05 0.05 0.05 0.7", "mat eye plain 0.05 0.05 0.05 0.8", "mat steel metal 0.7 0.7 0.72 0.8",
                "mat goggle glow 1 0.4 0.85 0.5 2", "mat strap leather 0.05 0.05 0.05",
            }, new[] {
                Jacket,
                "torus root steel 0 1.47 0 0.055 0.01",
                "box head strap 0 1.69 0 0.21 0.025 0.22",
                "ell head goggle 0.045 1.69 0.1 0.05 0.04 0.03",
                "ell head goggle -0.045 1.69 0.1 0.05 0.04 0.03",
                "hair head TwinTails 1 0.35 0.8 0 1.62 0.01 0.11 2 1 1 7",
            }) },
            // a purple robe to the floor, silver hair, a gold band with a glowing gem, hoop earrings
            { "luck", Figure(new[] {
                "mat skin plain 0.7 0.5 0.38 0.35", "mat top silk 0.3 0.08 0.45 0.6", "mat legs silk 0.3 0.08 0.45 0.6",
                "mat shoe lacquer 0.15 0.05 0.2 0.8", "mat eye plain 0.05 0.05 0.05 0.8", "mat gold metal 0.95 0.75 0.3 0.8",
                "mat gem glow 0.8 0.6 1 0.5 3",
            }, new[] {
                "sweep root top 0 0.05 0 0.28 0.26 0 0.6 0 0.22 0.17 0 1.0 0 0.17 0.12 0 1.32 0 0.2 0.12 0 1.44 0 0.09 0.07",
                "hair head Long 0.75 0.72 0.8 0 1.62 0.01 0.11 0 1 1 9",
                "torus head gold 0 1.68 0.01 0.118 0.008 -8 0 0",
                "ell head gem 0 1.685 0.125 0.025 0.03 0.015",
                "torus head gold 0.1 1.56 0.01 0.025 0.004 0 0 90",
                "torus head gold -0.1 1.56 0.01 0.025 0.004 0 0 90",
            }) },
        };
    }
}
