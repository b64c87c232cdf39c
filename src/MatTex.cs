/*
 * Builds tileable procedural texture sets for hat surfaces. Generate visits every pixel in UV
 * space and runs a per-surface-kind recipe over hash-based value noise, fractal noise and cellular
 * noise. It then packs an albedo, a normal map derived from the height field, and a mask of
 * metallic, clear-coat and gloss. Each noise helper wraps its lattice coordinates with Mod, so
 * patterns continue across texture edges. For a given seed the noise and scratch layout repeat
 * exactly, and wear scales scratches, rust, craquelure and grime.
 */
using System;
using UnityEngine;

namespace HatHunt
{
    // Textures are authored as a per-pixel layout function: pattern(u,v) -> colour. The function defines which
    // colours sit where; material parameters say how they catch light; wear is just a per-hat roll that blends in
    // dirt, rust and scratches. Everything is in UV space so nothing bands when the texture gets bigger.
    public static class MatTex
    {
        /// <summary>
        /// Integer hash of a lattice point and seed: a multiply-add with large constants, two
        /// xor-shift mixes, then the low 16 bits scaled to the range 0 to 1 inclusive. The
        /// unchecked block lets the products wrap instead of throwing in a checked build.
        /// </summary>
        static float Hash(int x, int y, int seed)
        {
            unchecked
            {
                int n = x * 374761393 + y * 668265263 + seed * 1442695041;
                n = (n ^ (n >> 13)) * 1274126177;
                n = n ^ (n >> 16);
                return (n & 0xFFFF) / 65535f;
            }
        }
        /// <summary>
        /// Non-negative remainder, used to wrap lattice and pixel coordinates. For example, Mod(-1,
        /// 8) is 7, where C#'s % would give -1. m must be nonzero.
        /// </summary>
        static int Mod(int a, int m) { int r = a % m; return r < 0 ? r + m : r; }

        /// <summary>
        /// Periodic value noise: hashes the four surrounding lattice corners, wrapped to a px by py
        /// period, and blends them bilinearly. For example, with px = 8 and x = 7.5, the corners
        /// are 7 and Mod(8, 8) = 0, so the last cell blends back into the first and the tile is
        /// seamless.
        /// </summary>
        static float PNoise(float x, float y, int px, int py, int seed)
        {
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float fx = x - x0, fy = y - y0;
            // Smoothstep easing (3f² - 2f³) gives zero slope at the lattice lines, which avoids
            // visible creases along the grid.
            fx = fx * fx * (3 - 2 * fx); fy = fy * fy * (3 - 2 * fy);
            int ax = Mod(x0, px), bx = Mod(x0 + 1, px), ay = Mod(y0, py), by = Mod(y0 + 1, py);
            float a = Hash(ax, ay, seed), b = Hash(bx, ay, seed), c = Hash(ax, by, seed), d = Hash(bx, by, seed);
            return Mathf.Lerp(Mathf.Lerp(a, b, fx), Mathf.Lerp(c, d, fx), fy);
        }
        /// <summary>
        /// Fractal sum of PNoise octaves. Each octave doubles both frequency and period, so it
        /// still tiles, halves the amplitude and gets its own seed. Dividing by the total amplitude
        /// keeps the result within 0 to 1; with oct = 3 the weights are 0.5, 0.25 and 0.125 out of
        /// 0.875. oct must be at least 1.
        /// </summary>
        static float Fbm(float u, float v, int fu, int fv, int oct, int seed)
        {
            float sum = 0, amp = 0.5f, tot = 0;
            for (int o = 0; o < oct; o++)
            {
                sum += PNoise(u * fu, v * fv, fu, fv, seed + o * 31) * amp;
                tot += amp; amp *= 0.5f; fu *= 2; fv *= 2;
            }
            return sum / tot;
        }
        /// <summary>
        /// Cellular noise on an nu by nv grid, with one hashed feature point per cell. The 3x3
        /// neighbourhood is searched, and the nearest and second-nearest distances, in cell units,
        /// come back as f1 and f2. Each point is hashed from its wrapped cell index but placed at
        /// its unwrapped coordinate, so points across an edge line up and the pattern tiles.
        /// </summary>
        static void Voronoi(float u, float v, int nu, int nv, int seed, out float f1, out float f2)
        {
            float su = u * nu, sv = v * nv;
            int cu = Mathf.FloorToInt(su), cv = Mathf.FloorToInt(sv);
            // 9 exceeds any distance possible within the 3x3 search, so the first two cells tested
            // always replace these values.
            f1 = f2 = 9f;
            for (int j = -1; j <= 1; j++)
            for (int i = -1; i <= 1; i++)
            {
                int cellU = cu + i, cellV = cv + j;
                int mu = Mod(cellU, nu), mv = Mod(cellV, nv);
                float px = cellU + Hash(mu, mv, seed), py = cellV + Hash(mu, mv, seed + 7);
                float d = Mathf.Sqrt((px - su) * (px - su) + (py - sv) * (py - sv));
                // Keeps the two smallest distances in order: a new nearest pushes the old nearest
                // down into f2.
                if (d < f1) { f2 = f1; f1 = d; } else if (d < f2) f2 = d;
            }
        }
        static float Frac(float x) => x - Mathf.Floor(x);
        /// <summary>
        /// Smoothstep between edges a and b, which must differ. If b is less than a the ramp falls
        /// instead: Smooth(1, 0.88, x) is 1 at x = 0.88 and 0 at x = 1.
        /// </summary>
        static float Smooth(float a, float b, float x)
        {
            float t = Mathf.Clamp01((x - a) / (b - a));
            return t * t * (3 - 2 * t);
        }

        /// <summary>
        /// Produces one surface's textures. pattern, when given, supplies the per-pixel colour, and
        /// baseCol is then only a tint. The switch sets height, colour multiplier, gloss, metallic
        /// and clear-coat; wear layers grime and desaturation on top; the height field is then
        /// differentiated into normals. W and H must be positive. Kinds without a case keep the
        /// defaults: height 0.5, gloss 0.3, non-metal.
        /// </summary>
        public static TexSet Generate(SurfaceKind s, int W, int H, Color baseCol, Func<float, float, Color> pattern,
                                      float wear, int seed, bool grimeBottom)
        {
            // Per-pixel intermediate buffers in row-major order (index y*W + x), kept as floats
            // until the end so the normal pass can read neighbouring heights.
            float[] height = new float[W * H];
            Color[] col = new Color[W * H];
            float[] gloss = new float[W * H];
            float[] metal = new float[W * H];
            float[] coat = new float[W * H];          // clear lacquer layer: gloss/colour-response only

            // Scratches: a handful of long thin lines, shared by metal, lacquer and leather.
            float[] scratch = null;
            // Only these three kinds allocate a scratch buffer; for other kinds it stays null, and
            // the cases test for null before reading it.
            if (s == SurfaceKind.Metal || s == SurfaceKind.Lacquer || s == SurfaceKind.Leather)
            {
                scratch = new float[W * H];
                // Seeded separately from the noise so the scratch layout repeats for the same
                // seed.
                var rng = new System.Random(seed * 13 + 5);
                // The scratch count grows with wear: 18 lines at wear 0, 48 at wear 0.5 and 78 at
                // wear 1.
                int n = (int)(18 + 60 * wear);
                for (int i = 0; i < n; i++)
                {
                    float x0 = (float)rng.NextDouble() * W, y0 = (float)rng.NextDouble() * H;
                    float ang = (float)(rng.NextDouble() * Math.PI);
                    // Length is 4% to 22% of the texture width in pixels, so scratches keep their
                    // proportions at any resolution.
                    float len = (float)(0.04 + rng.NextDouble() * 0.18) * W;
                    float str = 0.4f + 0.6f * (float)rng.NextDouble();
                    // Steps one pixel at a time along the angle. Coordinates wrap, so a scratch
                    // crossing an edge continues on the opposite side, and overlapping scratches
                    // keep the stronger value rather than adding up.
                    for (int k = 0; k < len; k++)
                    {
                        int x = Mod((int)(x0 + Mathf.Cos(ang) * k), W);
                        int y = Mod((int)(y0 + Mathf.Sin(ang) * k), H);
                        scratch[y * W + x] = Mathf.Max(scratch[y * W + x], str);
                    }
                }
            }

            for (int y = 0; y < H; y++)
            {
                // u and v run from 0 up to but excluding 1, so the last pixel sits just before the
                // point where the periodic noise wraps back to the first.
                float v = y / (float)H;
                for (int x = 0; x < W; x++)
                {
                    float u = x / (float)W;
                    int idx = y * W + x;
                    // Without a pattern every pixel starts from the flat base colour.
                    Color c = pattern != null ? pattern(u, v) : baseCol;
                    // Slight per-hat colour wash.
                    if (pattern != null)
                    {
                        // For these kinds only 35% of the pattern colour survives; the rest is
                        // pulled back to the base colour.
                        if (s == SurfaceKind.Metal || s == SurfaceKind.Straw || s == SurfaceKind.Leather)
                            c = Color.Lerp(baseCol, c, 0.35f);
                    }

                    // Local properties: height, colour multiplier, gloss, metallic, clear-coat.
                    float hLum = 0.5f, cm = 1f, g = 0.3f, m = 0f, cc = 1f;

                    // Each case sets hLum (height for the normal map), cm (colour multiplier), g,
                    // m and cc. Colour, gloss, metallic and clear-coat are clamped only on
                    // write-out, and height is stored unclamped.
                    switch (s)
                    {
                        case SurfaceKind.Felt:
                        {
                            // Fibre direction follows the grain; soft blobby shading over it.
                            float bl = Fbm(u, v, 48, 24, 3, seed);          // large, vertically stretched
                            // Fine fibre noise at 256 by 128 cells; its periods match its
                            // frequencies, so it tiles.
                            float fib = PNoise(u * 256, v * 128, 256, 128, seed + 3);
                            hLum = bl * 0.6f + fib * 0.25f;
                            // Brightness runs from 86% of the colour when both noises are 0 up to
                            // 114% when both are 1.
                            cm = 0.86f + 0.22f * bl + 0.06f * fib;
                            g = 0.1f + 0.06f * bl;                          // barely any shine
                            break;
                        }
                        case SurfaceKind.Knit:
                        {
                            // Rib: alternating knit/purl columns with varying stitch contrast.
                            float tu = u * 40, tv = v * 26;
                            // The position within a column: the left half is treated as knit and
                            // the right half as purl.
                            float colFrac = Frac(tu);
                            int purl = colFrac < 0.5f ? 0 : 1;
                            float sign = purl == 0 ? 1f : -1f;               // purl stitches bias the other way
                            // A cosine ridge that slants in opposite directions in the two halves,
                            // because sign flips the v term.
                            float weave = 0.5f + 0.5f * Mathf.Cos(2 * Mathf.PI * (colFrac * 2f + Frac(tv) * sign));
                            // edge is 0 at both column borders and 1 from 12% to 88% across,
                            // sinking the gutters between ribs; for example, at colFrac 0.06 it is
                            // 0.5.
                            float edge = Smooth(0f, 0.12f, colFrac) * Smooth(1f, 0.88f, colFrac);
                            float bl = PNoise(u * 320, v * 160, 320, 160, seed + 5);
                            hLum = weave * edge * 0.85f + bl * 0.15f;
                            cm = 0.68f + 0.38f * hLum;
                            cc = 0.55f + 0.45f * edge;       // thread gloss: light reads where threads face up
                            g = 0.06f;
                            break;
                        }
                        case SurfaceKind.Leather:
                        {
                            // Cell pattern: lighter cell flesh rises, the crack is a sunk vein with its own stain.
                            Voronoi(u, v, 36, 18, seed, out float f1, out float f2);
                            // f2 - f1 is near 0 on the border between two cells and grows toward
                            // each cell's interior, so cellLift forms raised plateaus with sunken
                            // seams.
                            float d = f2 - f1;
                            float cellLift = Smooth(0f, 0.25f, d);
                            float crackStain = Fbm(u, v, 3, 2, 4, seed + 11);
                            // A thin line where the stain noise crosses 0.5: it is 1 on the
                            // crossing and 0 once the noise is 0.025 away, tracing a winding crack
                            // that does not follow the cells.
                            float vein = 1f - Smooth(0f, 0.025f, Mathf.Abs(crackStain - 0.5f));
                            hLum = cellLift * 0.6f + crackStain * 0.3f - vein * 0.35f;
                            cm = 0.72f + 0.22f * cellLift + 0.2f * (crackStain - 0.5f) - vein * 0.25f;
                            g = 0.3f + 0.18f * cellLift;
                            // Scratches lighten leather in proportion to their strength but cut
                            // gloss by a fixed 0.1.
                            if (scratch != null && scratch[idx] > 0) { cm += 0.12f * scratch[idx]; g -= 0.1f; }
                            break;
                        }
                        case SurfaceKind.Straw:
                        {
                            // Two diagonal strand families slanting opposite ways, with 28 strands
                            // per unit of u and 14 per unit of v.
                            float sA = (u * 14) * 2 + v * 14;
                            float sB = (u * 14) * 2 - v * 14;
                            float wA = Mathf.Sin(Mathf.PI * Frac(sA));
                            float wB = Mathf.Sin(Mathf.PI * Frac(sB));
                            int fA = Mathf.FloorToInt(sA), fB = Mathf.FloorToInt(sB);
                            // The parity of fA + fB chooses which family lies on top here, so each
                            // strand alternates over and under the other.
                            bool useA = Mod(fA + fB, 2) == 0;
                            float w = useA ? wA : wB;
                            // The +1000 offset keeps B strand ids apart from A's when they feed
                            // the per-strand seed and tint.
                            int strand = useA ? fA : fB + 1000;
                            // Fibre noise runs along the strand and 6 cells across it. The period
                            // of 1<<20 means the along-strand coordinate never wraps within the
                            // range it takes here.
                            float fibre = PNoise((useA ? sB : sA) * 2f, Frac(useA ? sA : sB) * 6f, 1 << 20, 6, seed + strand);
                            hLum = w * 0.85f + fibre * 0.15f;
                            // Per-strand tint between -0.5 and 0.5, bucketed modulo 997. It shifts
                            // brightness by up to ±9% and warms the hue below.
                            float tint = Hash(Mod(strand, 997), 1, seed) - 0.5f;
                            cm = 0.62f + 0.42f * w + 0.1f * fibre + tint * 0.18f;
                            cc = 0.45f + 0.55f * Smooth(0f, 0.35f, w);
                            g = 0.22f + 0.12f * w;
                            // tint + 0.5 runs from 0 to 1; at the top, red rises 5% and blue drops
                            // 15%.
                            c = Color.Lerp(c, new Color(c.r * 1.05f, c.g, c.b * 0.85f), tint + 0.5f);
                            break;
                        }
                        case SurfaceKind.Canvas:
                        {
                            // 120 warp cycles across u and 60 weft cycles along v per tile.
                            float wv = 0.5f + 0.5f * Mathf.Sin(2 * Mathf.PI * u * 120);      // warp threads (U)
                            float wf = 0.5f + 0.5f * Mathf.Sin(2 * Mathf.PI * v * 60);       // weft
                            // The parity of the thread-cell index picks which thread is on top,
                            // giving a plain over-under weave.
                            int over = Mathf.FloorToInt(u * 120) + Mathf.FloorToInt(v * 60);
                            bool warpOnTop = Mod(over, 2) == 0;
                            float slub = Fbm(u, v, 24, 12, 3, seed);
                            hLum = (warpOnTop ? wv : wf) * 0.5f + slub * 0.3f;
                            cm = 0.88f + 0.12f * hLum + 0.1f * (slub - 0.5f);
                            g = 0.16f;
                            break;
                        }
                        case SurfaceKind.Silk:
                        {
                            // 180 fine ridges along v.
                            float fine = 0.5f + 0.5f * Mathf.Sin(2 * Mathf.PI * v * 180);
                            float slow = Fbm(u, v, 4, 2, 3, seed);
                            hLum = fine * 0.15f + slow * 0.2f;
                            // A slow sine band across u, bent by noise, changes brightness by up
                            // to ±8%.
                            cm = 0.9f + 0.16f * Mathf.Sin(2 * Mathf.PI * (u * 3f + slow * 0.8f)) * 0.5f + 0.04f * fine;
                            g = 0.68f + 0.12f * slow;
                            break;
                        }
                        case SurfaceKind.Fur:
                        {
                            // Blobby lumps with a fine layer over them; weak, soft highlights.
                            float big = Fbm(u, v, 32, 32, 4, seed);
                            float fine = PNoise(u * 256, v * 256, 256, 256, seed + 1);
                            hLum = big * 0.6f + fine * 0.4f;
                            cm = 0.78f + 0.3f * big + 0.08f * fine;
                            g = 0.12f;
                            break;
                        }
                        case SurfaceKind.Wood:
                        {
                            // Low-frequency warp that bends the rings so they are not straight.
                            float warp = Fbm(u, v, 2, 8, 4, seed + 4);
                            // 18 ring cycles down v, displaced by up to 5 cycles by the warp.
                            float rings = 0.5f + 0.5f * Mathf.Sin((v * 18 + warp * 5f) * 2f * Mathf.PI);
                            float grain = PNoise(u * 6, v * 300, 6, 300, seed + 5);
                            // Four planks across u. plank drops to 0 in a 2% seam at each plank
                            // edge, which scales the colour to 55% there.
                            float pu = Frac(u * 4);
                            float plank = Smooth(0f, 0.02f, pu) * Smooth(1f, 0.98f, pu);
                            hLum = rings * 0.4f + grain * 0.3f + plank * 0.3f;
                            cm = (0.7f + 0.22f * rings + 0.12f * grain) * (0.55f + 0.45f * plank);
                            cc = 0.6f + 0.4f * plank;        // grain is visible through the shine
                            g = 0.22f + 0.1f * rings;
                            break;
                        }
                        case SurfaceKind.Corrugated:
                        {
                            // 24 ribs across u.
                            float ribs = 0.5f + 0.5f * Mathf.Sin(u * 2 * Mathf.PI * 24);
                            float fl = Fbm(u, v, 5, 5, 5, seed + 4);
                            hLum = ribs * 0.8f + fl * 0.2f;
                            cm = 0.75f + 0.2f * ribs + 0.1f * (fl - 0.5f);
                            g = 0.45f; m = 0.9f;             // metallic in its own right
                            // Crust appears where the noise passes a threshold that falls with
                            // wear: the ramp is 0.66 to 0.74 at wear 0 and 0.52 to 0.60 at wear 1.
                            // It is not gated by wear, so some crust shows even at zero wear.
                            float crust = Smooth(0.66f - wear * 0.14f, 0.74f - wear * 0.14f, Fbm(u, v, 6, 6, 5, seed + 21));
                            // Pitting is elongated along v and scaled by wear, so it is absent at
                            // wear 0.
                            float pit = Smooth(0.6f, 0.9f, PNoise(u * 48, v * 3, 48, 3, seed + 30)) * wear * 0.6f;
                            crust = Mathf.Max(crust, pit);
                            // Crust blends the colour toward rust brown, lowers metallic from 0.9
                            // toward 0.1 and dulls the gloss.
                            if (crust > 0) { c = Color.Lerp(c, new Color(0.45f, 0.22f, 0.09f), crust); m = Mathf.Lerp(0.9f, 0.1f, crust); g = Mathf.Lerp(g, 0.12f, crust); }
                            break;
                        }
                        case SurfaceKind.Metal:
                        {
                            // Brushed look: noise stretched along u (4 and 16 cells across u, 220
                            // and 512 along v) makes streaks run along u.
                            float micro = PNoise(u * 4, v * 220, 4, 220, seed) * 0.6f + PNoise(u * 16, v * 512, 16, 512, seed + 2) * 0.4f;
                            float marks = Fbm(u, v, 5, 5, 5, seed + 4);
                            hLum = micro * 0.25f + marks * 0.2f;
                            cm = 0.8f + 0.18f * micro + 0.08f * (marks - 0.5f);
                            m = 1f;
                            g = 0.55f + 0.25f * micro;
                            // Scratches brighten the colour, add gloss and lower the height, so
                            // they read as bright grooves.
                            if (scratch != null && scratch[idx] > 0) { cm += 0.15f * scratch[idx]; g += 0.15f * scratch[idx]; hLum -= 0.3f * scratch[idx]; }
                            // Rust: flakes that spread as wear grows.
                            float flake = Smooth(0.72f - wear * 0.22f, 0.8f - wear * 0.22f, Fbm(u, v, 6, 6, 5, seed + 21));
                            // Rust strength is the flake mask times min(1, 2.5 × wear): none at
                            // wear 0, and the full mask from wear 0.4 onward.
                            float rust = flake * Mathf.Min(1f, wear * 2.5f);
                            if (rust > 0)
                            {
                                // Rust colour varies between dark and light brown with noise. Rust
                                // also drops metallic toward 0.1, lowers gloss and raises the
                                // height into bumps.
                                Color rcol = Color.Lerp(new Color(0.42f, 0.20f, 0.08f), new Color(0.6f, 0.33f, 0.12f),
                                                        PNoise(u * 64, v * 64, 64, 64, seed + 22));
                                c = Color.Lerp(c, rcol, rust);
                                m = Mathf.Lerp(1f, 0.1f, rust); g = Mathf.Lerp(g, 0.12f, rust);
                                hLum += rust * PNoise(u * 128, v * 128, 128, 128, seed + 23) * 0.5f;
                            }
                            break;
                        }
                        case SurfaceKind.Lacquer:
                        {
                            // A subtle depth variation that barely moves the height (at most 0.12)
                            // or the colour (97% to 102%).
                            float depth = PNoise(u * 96, v * 48, 96, 48, seed) * 0.5f + PNoise(u * 192, v * 96, 192, 96, seed + 1) * 0.5f;
                            hLum = depth * 0.12f;
                            cm = 0.97f + 0.05f * depth;
                            g = 0.86f;      // the lacquer is what the light catches
                            // Wear: craquelure that opens up as wear grows.
                            float craq = Smooth(0.78f - wear * 0.2f, 0.8f - wear * 0.2f, Fbm(u, v, 12, 6, 4, seed + 8)) * Mathf.Min(1f, wear * 2.5f);
                            // Cracks darken toward near-black, lose gloss and sink into the
                            // height. The 0.02-wide ramp makes their edges sharp, and the min(1,
                            // 2.5 × wear) gate removes them at wear 0.
                            if (craq > 0) { c = Color.Lerp(c, new Color(0.12f, 0.10f, 0.09f), craq); g = Mathf.Lerp(g, 0.25f, craq); hLum -= craq * 0.4f; }
                            // Scratches: darker and duller through the lacquer.
                            if (scratch != null && scratch[idx] > 0) { cm -= 0.1f * scratch[idx]; g -= 0.3f * scratch[idx]; }
                            break;
                        }
                        case SurfaceKind.Hair:
                        {
                            // Strands run along v: 260 and 520 cells across u, but only 3 and 6
                            // along v.
                            float strand = PNoise(u * 260, v * 3, 260, 3, seed) * 0.6f + PNoise(u * 520, v * 6, 520, 6, seed + 1) * 0.4f;
                            float rootT = PNoise(u * 24, v * 2, 24, 2, seed + 2);
                            hLum = strand * 0.7f + rootT * 0.3f;
                            cm = 0.62f + 0.45f * strand + 0.12f * (rootT - 0.5f);
                            // A Gaussian sheen band centred at v = 0.28 that falls to about 37% at
                            // 0.11 away and brightens the colour by up to 22%.
                            float sheen = Mathf.Exp(-Mathf.Pow((v - 0.28f) * 9f, 2)) * (0.6f + 0.4f * strand);
                            cm += 0.22f * sheen;
                            g = 0.42f + 0.25f * strand;
                            break;
                        }
                        case SurfaceKind.Plastic:
                        {
                            // Near-flat surface: height varies by at most 0.08.
                            float depth = PNoise(u * 128, v * 128, 128, 128, seed);
                            hLum = depth * 0.08f;
                            cm = 0.96f + 0.06f * depth;
                            g = 0.62f;               // the plastic's own reflection; the colour stays pure
                            if (scratch != null && scratch[idx] > 0) { g -= 0.25f * scratch[idx]; }
                            break;
                        }
                    }

                    // Wear over everything: dirt, grime at the bottom, and a grey wash.
                    if (wear > 0.01f)
                    {
                        // The grime mask covers patches where noise passes a threshold that drops
                        // as wear rises, scaled by wear. With grimeBottom set, a band fading from
                        // v = 0 to v = 0.18 is added.
                        float grimeN = Fbm(u, v, 6, 6, 5, seed + 77);
                        float grimeM = Smooth(0.62f - wear * 0.35f, 0.8f - wear * 0.25f, grimeN) * wear;
                        if (grimeBottom) grimeM = Mathf.Max(grimeM, Smooth(0.18f, 0f, v) * wear * 0.9f);
                        Color grime = new Color(0.33f, 0.29f, 0.23f);
                        // Each channel is multiplied by the grime tint times 1.7 (about 0.56, 0.49
                        // and 0.39) and blended in up to 55% at full mask.
                        c = Color.Lerp(c, new Color(c.r * grime.r * 1.7f, c.g * grime.g * 1.7f, c.b * grime.b * 1.7f), grimeM * 0.55f);
                        g = Mathf.Lerp(g, g * 0.4f, grimeM);
                        cc *= 1f - grimeM * 0.25f;
                        // Luma uses 0.3/0.59/0.11 weights; the colour desaturates by up to 25% at
                        // wear 1.
                        float lum = c.r * 0.3f + c.g * 0.59f + c.b * 0.11f;
                        c = Color.Lerp(c, new Color(lum, lum, lum), wear * 0.25f);
                    }

                    // cm is applied and colour clamped only here; height stays unclamped for the
                    // normal pass.
                    col[idx] = new Color(Mathf.Clamp01(c.r * cm), Mathf.Clamp01(c.g * cm), Mathf.Clamp01(c.b * cm), 1f);
                    height[idx] = hLum;
                    gloss[idx] = Mathf.Clamp01(g);
                    metal[idx] = Mathf.Clamp01(m);
                    coat[idx] = Mathf.Clamp01(cc);
                }
            }

            // Normal map from slope scale: how strongly the height lines cut the light.
            float scale;
            // Bump strength per kind; kinds not listed, including silk, lacquer and plastic, use
            // 0.8.
            switch (s)
            {
                case SurfaceKind.Felt: case SurfaceKind.Fur: scale = 1.6f; break;
                case SurfaceKind.Knit: scale = 5f; break;
                case SurfaceKind.Leather: scale = 3f; break;
                case SurfaceKind.Straw: scale = 4.5f; break;
                case SurfaceKind.Canvas: scale = 2f; break;
                case SurfaceKind.Metal: scale = 1.2f; break;
                case SurfaceKind.Hair: scale = 2.5f; break;
                case SurfaceKind.Wood: scale = 2.5f; break;
                case SurfaceKind.Corrugated: scale = 6f; break;
                default: scale = 0.8f; break;
            }
            // Scaled by resolution because height differences between neighbours shrink as pixels
            // get smaller; at W = 512, knit uses 20.
            scale *= W / 128f;

            var set = new TexSet { W = W, H = H, Albedo = new Color32[W * H], Normal = new Color32[W * H], Mask = new Color32[W * H] };
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    int idx = y * W + x;
                    // Central differences with wrapped neighbours, so the normal map tiles like
                    // the height field.
                    float hL = height[y * W + Mod(x - 1, W)], hR = height[y * W + Mod(x + 1, W)];
                    float hD = height[Mod(y - 1, H) * W + x], hU = height[Mod(y + 1, H) * W + x];
                    // Left minus right: a height that rises to the right tilts the normal toward
                    // -x.
                    float dx = (hL - hR) * scale, dy = (hD - hU) * scale;
                    float dz = 1f;
                    // Normalising (dx, dy, 1) keeps z positive. A flat spot gives (0, 0, 1), which
                    // encodes as (127, 127, 255).
                    float inv = 1f / Mathf.Sqrt(dx * dx + dy * dy + dz * dz);
                    dx *= inv; dy *= inv; dz *= inv;
                    set.Normal[idx] = new Color32((byte)((dx * 0.5f + 0.5f) * 255f), (byte)((dy * 0.5f + 0.5f) * 255f), (byte)((dz * 0.5f + 0.5f) * 255f), 255);

                    // The float colour converts to Color32 here, already clamped to 0–1.
                    set.Albedo[idx] = col[idx];
                    // Mask: R = metallic, G = clear-coat, B = full, A = gloss.
                    set.Mask[idx] = new Color32((byte)(metal[idx] * 255f), (byte)(coat[idx] * 255f), 255, (byte)(gloss[idx] * 255f));
                }
            return set;
        }
    }
}
