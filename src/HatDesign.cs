/*
 * Builds randomized hat descriptions of three kinds (regular hats, anime-style headgear and wigs)
 * and derives geometry, texture colors, display names and a comparison string from them. Generate,
 * GenerateAnime and GenerateWig each create a fresh instance and fill its shape, color and
 * decoration fields from the supplied System.Random. AssignLooks must run afterwards, because it
 * reads Wig, Anime, Finish, Crown, Height and Brim to choose surfaces, wear and animation flags
 * from its own seed. Surface combines ProfileR, AngularMul and BendOffset into crown points, and
 * CapHeight and TopPoint reuse the same helpers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace HatHunt;

/// <summary>Full procedural description of a hat, deterministic by seed.</summary>
public class HatDesign
{
    /// <summary>
    /// Generate uses this as a plain 25% probability for lobing, for leaning non-cone crowns, for
    /// dropping the band and for the glossy slice of the finish roll.
    /// </summary>
    public const double AnimeChance = 0.25;
    public const double WigChance = 0.27;

    /// <summary>
    /// Selects the radius curve used by ProfileR and the name branch used by Noun.
    /// </summary>
    public CrownStyle Crown;
    public float Height;       // local units (local-scale space)
    public float BaseR;        // bottom radius
    /// <summary>
    /// Cone, Dome, Bell and Bulb profiles never read this; for Tiered it sets how far the last step
    /// shrinks.
    /// </summary>
    public float TopRatio;     // top radius = BaseR * TopRatio
    /// <summary>
    /// Multiplies the radius by 1 + Bulge·sin(πt), so it peaks at mid-height; a negative value
    /// gives a waist. ProfileR skips it for Dome and Cone.
    /// </summary>
    public float Bulge;        // sinusoidal bulge amplitude
    /// <summary>
    /// Multiplies the radius by 1 + Wave·sin(2π·WaveFreq·t).
    /// </summary>
    public float Wave;         // angular undulation amplitude
    /// <summary>
    /// Number of full sine cycles of Wave between the bottom (t = 0) and the top (t = 1).
    /// </summary>
    public float WaveFreq;
    /// <summary>
    /// Only read when Lobes is above zero; the cross-section radius then swings between 1 − LobeAmt
    /// and 1 + LobeAmt times the profile.
    /// </summary>
    public float LobeAmt;      // cross-section lobing amplitude
    public float Bend;         // top lean (fraction of height)
    /// <summary>
    /// Angle in radians around the vertical axis; BendOffset puts sin(BendDir) on x and
    /// cos(BendDir) on z, so 0 leans toward +z.
    /// </summary>
    public float BendDir;
    /// <summary>
    /// SquashX and SquashZ scale only the radial x and z parts of Surface, not the bend offset.
    /// </summary>
    public float SquashX;
    public float SquashZ;
    public float Sink;         // how far the hat sits into the head (local units)
    /// <summary>
    /// Zero or negative means a round cross-section (AngularMul returns 1).
    /// </summary>
    public int Lobes;          // lobed-hat petal count
    /// <summary>
    /// Generate uses 28 by default and 3, 4, 5, 6 or 8 for a faceted look.
    /// </summary>
    public int Sides;          // cylinder polygon sides (low = faceted)

    /// <summary>
    /// ProfileR divides by this for the Tiered crown, so it must be at least 1 whenever Crown is
    /// Tiered; every generator sets it to 1 or more.
    /// </summary>
    public int Tiers;          // tiered crown
    /// <summary>
    /// Feeds CapHeight, which adds 0.55 of the top radius to the hat's height when the top radius
    /// exceeds 0.01.
    /// </summary>
    public bool RoundTop;      // flat round cap on top
    public BrimStyle Brim;
    public float BrimWidth;
    public float BrimCurl;
    public bool BrimPatterned;

    public BandStyle Band;
    /// <summary>
    /// Generate draws BandPos in 0.02–0.18 and BandHeight in 0.06–0.12, or 0.18–0.28 for a Thick
    /// band.
    /// </summary>
    public float BandPos;
    public float BandHeight;

    public Pattern Pattern;
    /// <summary>
    /// Repeat count in PatternAt; a larger value tiles the pattern more finely in both directions.
    /// </summary>
    public int PatternScale;
    public Finish Finish;
    /// <summary>
    /// Any value other than None makes Noun return AnimeNoun and changes how AssignLooks picks the
    /// surface.
    /// </summary>
    public AnimeBase Anime = AnimeBase.None;

    /// <summary>
    /// Defaults only; AssignLooks overwrites all three surfaces.
    /// </summary>
    public SurfaceKind CrownSurface = SurfaceKind.Felt;
    public SurfaceKind BrimSurface = SurfaceKind.Felt;
    public SurfaceKind BandSurface = SurfaceKind.Silk;

    public Color Primary;
    public Color Secondary;
    public Color Accent;          // decoration / rim
    /// <summary>
    /// Foreground color in PatternAt, drawn over Primary as background.
    /// </summary>
    public Color PatternColor;

    /// <summary>
    /// AssignLooks sets this from a per-rarity base times a factor of 0.7–1.3, clamped to 0..1.
    /// </summary>
    public float Wear = 0.3f;       // 0 pristine -> 1 heavily worn
    /// <summary>
    /// AssignLooks stores the seed it was given here.
    /// </summary>
    public int MatSeed = 1;


    /// <summary>
    /// Flag values; AssignLooks can combine two with |=, and AnimDescription lists every set flag.
    /// </summary>
    public HatAnim Anim = HatAnim.None;      // live material animations

    // Wigs (head-anchored hair pieces reusing the decoration system)
    public WigStyle Wig = WigStyle.None;
    /// <summary>
    /// GenerateWig draws 0 to 3.
    /// </summary>
    public int BangStyle;
    /// <summary>
    /// When set, GenerateWig switches the pattern to Gradient from Primary toward Secondary.
    /// </summary>
    public bool TwoTone;              // ombre bottom
    /// <summary>
    /// GenerateWig draws 0.8–1.25.
    /// </summary>
    public float HairLength = 1f;
    /// <summary>
    /// GenerateWig draws 1.0–1.15 and scales the cap dome's radius and height by it.
    /// </summary>
    public float Volume = 1f;
    /// <summary>
    /// Left null for dyed colors, so only natural colors carry a name.
    /// </summary>
    public string HairColorName;      // natural color description

    /// <summary>
    /// Order matters: DecorWord and AnimeNoun read only the first entry, and GenerateAnime adds its
    /// anchor decoration first so the anchor lands there.
    /// </summary>
    public List<Decor> Decors = new();

    /// <summary>
    /// True for every wig and for the Headband, Maid and Hachimaki bases; Kasa and Kabuto are not
    /// head-anchored.
    /// </summary>
    public bool HeadAnchored => Wig != WigStyle.None || Anime is AnimeBase.Headband or AnimeBase.Maid or AnimeBase.Hachimaki;

    /// <summary>
    /// True as soon as any decoration reports Glows; an empty list gives false.
    /// </summary>
    public bool HasGlow
    {
        get
        {
            foreach (var d in Decors) if (d.Glows) return true;
            return false;
        }
    }

    /// <summary>Extra height contributed by a round cap.</summary>
    public float CapHeight => RoundTop && ProfileR(1f) > 0.01f ? ProfileR(1f) * 0.55f : 0f;

    /// <summary>Topmost point of the crown, including cap and lean.</summary>
    public Vector3 TopPoint => new Vector3(0f, Sink + Height + CapHeight, 0f) + BendOffset(1f);

    /// <summary>
    /// Builds an anime-style piece: it draws a base kind, a palette and fixed cylinder defaults,
    /// shapes the crown per base, then picks decorations from a base-specific pool whose size grows
    /// with rarity. rng.Next(1, 6) yields enum values 1 to 5, so value 0 is never chosen.
    /// </summary>
    public static HatDesign GenerateAnime(System.Random rng, Rarity rarity)
    {
        var d = new HatDesign();
        d.Anime = (AnimeBase)rng.Next(1, 6);
        float baseHue = (float)rng.NextDouble();
        // The grey branch keeps saturation 0.25–0.55 with value 0.85–1 for pale tones; otherwise
        // saturation 0.6–1 gives strong colors.
        bool grey = Chance(rng, 0.5);
        d.Primary = grey
            ? Color.HSVToRGB(baseHue, R(rng, 0.25f, 0.55f), R(rng, 0.85f, 1f))
            : Color.HSVToRGB(baseHue, R(rng, 0.6f, 1f), R(rng, 0.55f, 1f));
        // Half the time near-white; otherwise a dark tone on the opposite hue, e.g. baseHue 0.8
        // gives Repeat(1.3, 1) = 0.3.
        d.Secondary = Chance(rng, 0.5)
            ? new Color(0.97f, 0.96f, 0.98f)
            : Color.HSVToRGB(Mathf.Repeat(baseHue + 0.5f, 1f), R(rng, 0.2f, 0.7f), R(rng, 0.15f, 0.5f));
        // Fixed accent palette; one entry is chosen uniformly.
        Color[] accents = {
            new(1f, .45f, .65f), new(.95f, .15f, .25f), new(1f, .8f, .25f),
            new(.45f, .75f, 1f), new(.7f, .45f, 1f), new(.35f, .95f, .75f)
        };
        d.Accent = accents[rng.Next(accents.Length)];
        // Kasa may replace this with a darkened Primary below.
        d.PatternColor = d.Secondary;
        d.Pattern = Pattern.Solid;
        d.PatternScale = rng.Next(2, 6);
        d.Finish = Chance(rng, 0.5) ? Finish.Satin : Finish.Glossy;
        // Fixed geometry defaults that Generate would otherwise randomize: round 28-sided, no
        // lobes, one tier, unit TopRatio, no brim or band.
        d.Sides = 28;
        d.SquashX = 1f;
        d.SquashZ = 1.05f;
        d.TopRatio = 1f;
        d.Tiers = 1;
        d.WaveFreq = 1f;
        d.Brim = BrimStyle.None;
        d.Band = BandStyle.None;
        d.BandPos = 0.2f;
        d.BandHeight = 0.2f;

        // Per-base crown shape; a negative Sink lowers the crown into the head.
        switch (d.Anime)
        {
            case AnimeBase.Maid:
                d.Crown = CrownStyle.Dome;
                // Radius equals height, so the Dome profile makes a half-sphere cap.
                d.BaseR = 0.125f; d.Height = 0.125f; d.Sink = -0.1f;
                d.Primary = new Color(0.98f, 0.98f, 1f);
                // The headdress itself is always near-white; the secondary trim is dark 70% of the
                // time, otherwise the accent.
                d.Secondary = Chance(rng, 0.7) ? new Color(0.1f, 0.1f, 0.12f) : d.Accent;
                break;
            case AnimeBase.Kasa:
                d.Crown = CrownStyle.Cone;
                d.BaseR = R(rng, 0.24f, 0.29f);
                d.Height = R(rng, 0.09f, 0.14f);
                d.Sink = -0.035f;
                // Straw-like tint: hue 0.09–0.13, with the pattern color 25% of the way toward
                // black so the weave stays visible.
                if (Chance(rng, 0.6))
                {
                    d.Primary = Color.HSVToRGB(R(rng, 0.09f, 0.13f), R(rng, 0.35f, 0.55f), R(rng, 0.75f, 0.95f));
                    d.PatternColor = Color.Lerp(d.Primary, Color.black, 0.25f);
                }
                d.Pattern = Pick(rng, new[] { Pattern.HStripes, Pattern.Checker, Pattern.Diagonal, Pattern.Solid });
                d.Finish = Finish.Matte;
                break;
            case AnimeBase.Kabuto:
                d.Crown = CrownStyle.Dome;
                d.BaseR = 0.135f; d.Height = 0.135f; d.Sink = -0.075f;
                // Half the time a darker tint of the base hue, otherwise near-black; 70% of
                // kabutos are metallic.
                d.Primary = Chance(rng, 0.5) ? Color.HSVToRGB(baseHue, R(rng, 0.5f, 0.9f), R(rng, 0.25f, 0.6f))
                    : new Color(0.12f, 0.12f, 0.14f);
                d.Finish = Chance(rng, 0.7) ? Finish.Metallic : Finish.Glossy;
                break;
            // Headband and Hachimaki share the Maid's skullcap dimensions; half of the Hachimaki
            // become white.
            default: // Headband / Hachimaki share the skullcap crown
                d.Crown = CrownStyle.Dome;
                d.BaseR = 0.125f; d.Height = 0.125f; d.Sink = -0.1f;
                if (d.Anime == AnimeBase.Hachimaki && Chance(rng, 0.5))
                    d.Primary = new Color(0.97f, 0.97f, 0.97f);
                break;
        }

        // ---- Decorations, weighted by base and rarity ----
        var anchors = new List<DecorType>();
        // Anchors are always kept; extras form a pool sampled without replacement.
        var extras = new List<DecorType>();
        switch (d.Anime)
        {
            case AnimeBase.Headband:
                anchors.Add(Pick(rng, new[] { DecorType.Ears, DecorType.BunnyEars, DecorType.OniHorns, DecorType.Headphones, DecorType.BigBow }));
                extras.AddRange(new[] { DecorType.Ahoge, DecorType.SweatDrop, DecorType.AngerMark, DecorType.Hearts, DecorType.Sparkles, DecorType.FoxMask, DecorType.Flower, DecorType.Tiara });
                // A Headphones anchor opens the possibility of cat ears alongside it.
                if (anchors[0] == DecorType.Headphones) extras.Add(DecorType.Ears);
                break;
            case AnimeBase.Maid:
                extras.AddRange(new[] { DecorType.BigBow, DecorType.Ahoge, DecorType.Hearts, DecorType.Sparkles, DecorType.Ears, DecorType.Flower });
                break;
            case AnimeBase.Hachimaki:
                extras.AddRange(new[] { DecorType.Ahoge, DecorType.SweatDrop, DecorType.AngerMark, DecorType.FoxMask, DecorType.OniHorns, DecorType.Sparkles });
                break;
            case AnimeBase.Kasa:
                extras.AddRange(new[] { DecorType.Sparkles, DecorType.Flower, DecorType.Ribbons, DecorType.SweatDrop, DecorType.Tassel });
                break;
            case AnimeBase.Kabuto:
                anchors.Add(DecorType.Crest); // shogun's crest is welded to the front of every kabuto
                extras.AddRange(new[] { DecorType.OniHorns, DecorType.Sparkles });
                if (rarity >= Rarity.Rare) extras.Add(DecorType.Flame);
                break;
        }
        // Epic and above can draw a halo regardless of base.
        if (rarity >= Rarity.Epic) extras.Add(DecorType.Halo);
        // A Common piece that already has an anchor gets no extras; Rare gets 1 or 2; anything
        // above Epic gets 3.
        int extraCount = rarity switch
        {
            Rarity.Common => anchors.Count > 0 ? 0 : 1,
            Rarity.Uncommon => 1,
            Rarity.Rare => rng.Next(1, 3),
            Rarity.Epic => 2,
            _ => 3,
        };
        // extraCount is an upper bound: the loop below stops early once the extras pool is empty,
        // and the Contains check keeps an anchor from being added twice.
        var picked = new List<DecorType>(anchors);
        for (int i = 0; i < extraCount && extras.Count > 0; i++)
        {
            var t = extras[rng.Next(extras.Count)];
            extras.Remove(t);
            if (!picked.Contains(t)) picked.Add(t);
        }
        // Every decoration starts with size 0.85–1.2, a random angle, count 1 and the accent
        // color; the switch overrides per type and unlisted types keep the accent.
        foreach (var t in picked)
        {
            var dc = new Decor
            {
                Type = t,
                Size = R(rng, 0.85f, 1.2f),
                Angle = R(rng, 0f, Mathf.PI * 2),
                Count = 1,
                Color = d.Accent
            };
            switch (t)
            {
                // Ears are tinted with the base color so they read as part of the piece.
                case DecorType.BunnyEars: case DecorType.Ears:
                    dc.Color = d.Primary; break;
                case DecorType.OniHorns:
                    dc.Color = Pick(rng, new[] { new Color(.95f, .92f, .82f), new Color(.9f, .2f, .2f), new Color(1f, .85f, .3f) });
                    break;
                case DecorType.Headphones:
                    dc.Color = d.Secondary; break;
                case DecorType.Flame:
                    dc.Color = Color.HSVToRGB(R(rng, 0.02f, 0.12f), 0.9f, 1f); break;
                case DecorType.Halo:
                    dc.Color = new Color(1f, 0.92f, 0.6f); break;
                case DecorType.Ahoge:
                    dc.Color = Color.HSVToRGB((float)rng.NextDouble(), R(rng, 0.3f, 0.9f), R(rng, 0.5f, 1f)); break;
                case DecorType.FoxMask:
                    dc.Color = new Color(0.97f, 0.96f, 0.94f); break;
                case DecorType.SweatDrop:
                    dc.Color = new Color(.55f, .82f, 1f); break;
                case DecorType.AngerMark:
                    dc.Color = new Color(1f, .15f, .2f); break;
                case DecorType.Hearts:
                    // Next's upper bound is exclusive, so Hearts get 2–4 and Sparkles 3–5.
                    dc.Color = new Color(1f, .4f, .6f); dc.Count = rng.Next(2, 5); break;
                case DecorType.Sparkles:
                    dc.Color = new Color(1f, .95f, .7f); dc.Count = rng.Next(3, 6); break;
                case DecorType.Crest: case DecorType.Tiara:
                    dc.Color = new Color(1f, 0.8f, 0.3f); break;
            }
            d.Decors.Add(dc);
        }
        return d;
    }

    /// <summary>
    /// Headband names come from the first decoration, which is the anchor when GenerateAnime built
    /// the list; an empty list falls back to the Ears name.
    /// </summary>
    public string AnimeNoun()
    {
        switch (Anime)
        {
            case AnimeBase.Headband:
                return (Decors.Count > 0 ? Decors[0].Type : DecorType.Ears) switch
                {
                    DecorType.BunnyEars => "Usagimimi Headband",
                    DecorType.OniHorns => "Oni Headband",
                    DecorType.Headphones => "Headphones",
                    DecorType.BigBow => "Ribbon Headband",
                    _ => "Nekomimi Headband",
                };
            case AnimeBase.Maid: return "Maid Headdress";
            case AnimeBase.Hachimaki: return "Hachimaki";
            case AnimeBase.Kasa: return "Kasa";
            case AnimeBase.Kabuto: return "Kabuto";
            default: return "Hat";
        }
    }

    /// <summary>
    /// Returns null for types without an anime adjective; DecorWord uses this as its fallback.
    /// </summary>
    public static string AnimeDecorWord(DecorType t) => t switch
    {
        DecorType.Ribbons => "Ribboned",
        DecorType.BunnyEars => "Bunny",
        DecorType.OniHorns => "Oni",
        DecorType.Headphones => "Lo-Fi",
        DecorType.BigBow => "Magical",
        DecorType.Ahoge => "Ahoge",
        DecorType.FoxMask => "Kitsune",
        DecorType.SweatDrop => "Flustered",
        DecorType.AngerMark => "Tsundere",
        DecorType.Hearts => "Lovestruck",
        DecorType.Sparkles => "Kira-Kira",
        DecorType.Crest => "Shogun",
        DecorType.Tiara => "Princess",
        DecorType.Ears => "Neko",
        DecorType.Flower => "Sakura",
        DecorType.Halo => "Angelic",
        DecorType.Flame => "Burning",
        DecorType.Tassel => "Wandering",
        _ => null,
    };

    /// <summary>
    /// Linear scan of Decors; false for an empty list.
    /// </summary>
    public bool HasDecor(DecorType t)
    {
        foreach (var d in Decors) if (d.Type == t) return true;
        return false;
    }

    // Cross-section radius profile (t: 0..1).
    public float ProfileR(float t)
    {
        // topR is the nominal top radius; some styles below ignore it.
        float baseR = BaseR, topR = BaseR * TopRatio;
        float r;
        // t is the height fraction from 0 (base) to 1 (top). Cone ends at 0.004 instead of topR;
        // Dome follows a quarter circle to 0; Bell at t = 1 gives (1 + 0.22·sin 0.9π)·0.6 ≈
        // 0.64·baseR.
        switch (Crown)
        {
            case CrownStyle.Straight:
                r = Mathf.Lerp(baseR, topR, t);
                break;
            case CrownStyle.Taper:
                // The 1.6 exponent holds the base width longer: t = 0.5 uses a blend of about 0.33
                // instead of 0.5.
                r = Mathf.Lerp(baseR, topR, Mathf.Pow(t, 1.6f));
                break;
            case CrownStyle.Cone:
                r = Mathf.Lerp(baseR, 0.004f, Mathf.Pow(t, 0.9f));
                break;
            case CrownStyle.Dome:
                r = baseR * Mathf.Sqrt(Mathf.Max(0f, 1f - t * t));
                break;
            case CrownStyle.Bell:
                r = baseR * (1f + 0.22f * Mathf.Sin(t * Mathf.PI * 0.9f)) * (1f - 0.4f * t * t);
                break;
            case CrownStyle.Bulb:
                // Starts at 0.9·baseR, swells to about 1.34·baseR at t = 0.5, and the sqrt term
                // closes it to 0 at the top.
                r = baseR * (0.9f + 0.45f * Mathf.Sin(t * Mathf.PI)) * Mathf.Sqrt(Mathf.Max(0f, 1f - Mathf.Pow(t, 6f)));
                break;
            case CrownStyle.Tiered:
                // Stacked rings: step the radius down at tier boundaries.
                float tierStart = Mathf.Floor(Mathf.Min(t, 0.999f) * Tiers) / Tiers;
                // Example with Tiers 3 and TopRatio 0.5: t below 1/3 gives baseR, up to 2/3 gives
                // 0.833·baseR, and the rest gives 0.667·baseR. Capping t at 0.999 keeps t = 1 in
                // the last tier instead of opening a new step at full topR, so the radius never
                // reaches topR.
                r = baseR * (1f - tierStart * (1f - TopRatio));
                break;
            case CrownStyle.Pinched:
                // Linear taper times a pinch that is deepest at mid-height, 28% narrower there.
                r = Mathf.Lerp(baseR, topR, t) * (1f - 0.28f * Mathf.Sin(t * Mathf.PI));
                break;
            default: // Flared
                // Flared: the quadratic blend keeps the lower part narrow and widens quickly near
                // the top.
                r = Mathf.Lerp(baseR, topR, t * t);
                break;
        }
        // Dome and Cone keep their own curve and ignore Bulge.
        if (Crown != CrownStyle.Dome && Crown != CrownStyle.Cone)
            r *= 1f + Bulge * Mathf.Sin(t * Mathf.PI);
        r *= 1f + Wave * Mathf.Sin(t * WaveFreq * 2f * Mathf.PI);
        // Dome reaches 0 at t = 1; the floor keeps every radius at least 0.003.
        return Mathf.Max(r, 0.003f);
    }

    /// <summary>
    /// Example with Lobes 4 and LobeAmt 0.1: the multiplier is 1.1 at θ = 0, π/2, π, 3π/2 and 0.9
    /// halfway between.
    /// </summary>
    public float AngularMul(float theta) => Lobes <= 0
        ? 1f
        : 1f + LobeAmt * Mathf.Cos(Lobes * theta);

    /// <summary>Lean offset for the top of the crown.</summary>
    public Vector3 BendOffset(float t)
    {
        // Example with Bend 0.3 and Height 0.2: the offset is 0.06 at t = 1 and 0.015 at t = 0.5.
        float off = Bend * Height * t * t; // quadratic: bottom stays put
        return new Vector3(Mathf.Sin(BendDir) * off, 0f, Mathf.Cos(BendDir) * off);
    }

    /// <summary>Surface point (before scale/wear/push, which are applied by the mesh).</summary>
    public Vector3 Surface(float t, float theta, float push = 1f)
    {
        // push scales the radius outward, e.g. for layers drawn just outside the crown.
        float radius = ProfileR(t) * AngularMul(theta) * push;
        // θ = 0 points along +z; y rises linearly from Sink at t = 0 to Sink + Height at t = 1.
        return new Vector3(Mathf.Sin(theta) * radius * SquashX, Sink + t * Height, Mathf.Cos(theta) * radius * SquashZ)
               + BendOffset(t);
    }

    // ------------------------------------------------------------------ gen

    static float R(System.Random rng, float a, float b) => a + (float)rng.NextDouble() * (b - a);
    /// <summary>
    /// A probability of 1 or more always passes and 0 or less never does.
    /// </summary>
    static bool Chance(System.Random rng, double p) => rng.NextDouble() < p;
    /// <summary>
    /// An empty array throws, since Next(0) returns 0 and index 0 does not exist.
    /// </summary>
    static T Pick<T>(System.Random rng, T[] arr) => arr[rng.Next(arr.Length)];
    /// <summary>
    /// Uniform hue, with saturation and value drawn from the given minimum up to 1.
    /// </summary>
    static Color RandColor(System.Random rng, float minS, float minV)
        => Color.HSVToRGB((float)rng.NextDouble(), R(rng, minS, 1f), R(rng, minV, 1f));

    /// <summary>
    /// Builds a regular hat in a fixed order of draws: color scheme, crown shape and modifiers,
    /// brim, band, pattern and finish, then rarity-scaled decorations. Reordering or adding draws
    /// changes every hat produced for an existing seed.
    /// </summary>
    public static HatDesign Generate(System.Random rng, Rarity rarity)
    {
        var d = new HatDesign();

        // ---- Color scheme (mood depends on rarity) ----
        float baseHue = (float)rng.NextDouble();
        // Each scheme has a 25% chance.
        int scheme = rng.Next(4); // 0 complementary 1 analogous 2 monochrome 3 random
        // Common hats may be almost grey and darker; other rarities start at saturation 0.35 and
        // value 0.45.
        float minSat = rarity == Rarity.Common ? 0.05f : 0.35f;
        float minVal = rarity == Rarity.Common ? 0.25f : 0.45f;

        d.Primary = Color.HSVToRGB(baseHue, R(rng, minSat, 1f), R(rng, minVal, 1f));
        switch (scheme)
        {
            case 0:
                d.Secondary = Color.HSVToRGB(Mathf.Repeat(baseHue + 0.5f, 1f), R(rng, 0.3f, 1f), R(rng, 0.3f, 1f));
                break;
            case 1:
                // Analogous: the hue is shifted by up to ±0.12 and wrapped into 0..1.
                d.Secondary = Color.HSVToRGB(Mathf.Repeat(baseHue + R(rng, -0.12f, 0.12f), 1f), R(rng, 0.3f, 1f), R(rng, 0.2f, 0.9f));
                break;
            case 2: // monochrome: a dark or a pale shade of the base hue
                d.Secondary = Chance(rng, 0.5)
                    ? Color.HSVToRGB(baseHue, 0.2f, 0.12f)
                    : Color.HSVToRGB(baseHue, 0.08f, 0.95f);
                break;
            default:
                d.Secondary = RandColor(rng, 0.2f, 0.3f);
                break;
        }
        // Epic and above get a gold-hued accent half the time.
        d.Accent = rarity >= Rarity.Epic && Chance(rng, 0.5)
            ? Color.HSVToRGB(R(rng, 0.1f, 0.15f), R(rng, 0.6f, 0.9f), 1f) // gold trim
            : RandColor(rng, 0.5f, 0.7f);
        // Half the time the pattern reuses Secondary for a two-color look.
        d.PatternColor = Chance(rng, 0.5) ? d.Secondary : RandColor(rng, 0.3f, 0.5f);

        // ---- Crown & shape ----
        d.Crown = (CrownStyle)rng.Next(9);
        // 22% of hats get 3–8 sides for a faceted look; the rest use 28.
        d.Sides = Chance(rng, 0.22)
            ? Pick<int>(rng, new[] { 3, 4, 5, 6, 8 })
            : 28;            // low poly kicks in for some hats
        // Defaults that the crown switch below may override.
        d.SquashX = R(rng, 0.95f, 1.06f);
        d.SquashZ = R(rng, 1.0f, 1.15f);
        d.BaseR = R(rng, 0.108f, 0.126f);
        d.TopRatio = 1f;
        d.Bulge = 0f;
        d.Wave = 0f;
        d.WaveFreq = 1f;
        d.Tiers = 1;
        d.Sink = R(rng, -0.03f, -0.005f);

        // Each crown style gets its own height range; Dome also widens and sinks deeper, and
        // Tiered draws 2–4 tiers.
        switch (d.Crown)
        {
            case CrownStyle.Straight: d.Height = R(rng, 0.06f, 0.3f); d.TopRatio = R(rng, 0.85f, 1.12f); break;
            case CrownStyle.Taper: d.Height = R(rng, 0.1f, 0.3f); d.TopRatio = R(rng, 0.45f, 0.85f); break;
            case CrownStyle.Cone: d.Height = R(rng, 0.16f, 0.42f); break;
            case CrownStyle.Dome: d.Height = R(rng, 0.09f, 0.17f); d.BaseR = R(rng, 0.122f, 0.135f); d.Sink = R(rng, -0.065f, -0.035f); break;
            case CrownStyle.Bell: d.Height = R(rng, 0.1f, 0.2f); d.Sink = R(rng, -0.05f, -0.02f); break;
            case CrownStyle.Bulb: d.Height = R(rng, 0.12f, 0.24f); d.Sink = R(rng, -0.05f, -0.02f); break;
            case CrownStyle.Tiered: d.Height = R(rng, 0.14f, 0.32f); d.Tiers = rng.Next(2, 5); d.TopRatio = R(rng, 0.35f, 0.7f); break;
            case CrownStyle.Pinched: d.Height = R(rng, 0.12f, 0.28f); d.TopRatio = R(rng, 0.8f, 1.15f); break;
            case CrownStyle.Flared: d.Height = R(rng, 0.1f, 0.22f); d.TopRatio = R(rng, 1.15f, 1.5f); break;
        }
        // Bulge may be negative (down to −0.12) to pinch the sides inward.
        if (Chance(rng, 0.35)) d.Bulge = R(rng, -0.12f, 0.2f);
        // Waves run 2–5 cycles up the crown.
        if (Chance(rng, 0.18)) { d.Wave = R(rng, 0.03f, 0.08f); d.WaveFreq = rng.Next(2, 6); }
        // Lobing uses 2–6 petals.
        if (Chance(rng, HatDesign.AnimeChance))
        {
            d.Lobes = rng.Next(2, 7);
            d.LobeAmt = R(rng, 0.04f, 0.12f);
        }
        // Cones lean 70% of the time and up to 0.9 of their height; other crowns 25% and at most
        // 0.4.
        double bendChance = d.Crown != CrownStyle.Cone ? HatDesign.AnimeChance : 0.7;
        if (Chance(rng, bendChance))
        {
            d.Bend = d.Crown != CrownStyle.Cone ? R(rng, 0.1f, 0.4f) : R(rng, 0.2f, 0.9f);
            d.BendDir = R(rng, 0f, Mathf.PI * 2);
        }
        // Cone and Dome never get a round cap.
        d.RoundTop = d.Crown != CrownStyle.Cone && d.Crown != CrownStyle.Dome && Chance(rng, 0.4);

        // ---- Brim ----
        var brims = (BrimStyle[])System.Enum.GetValues(typeof(BrimStyle));
        // Uniform over every defined BrimStyle value, including None.
        d.Brim = brims[rng.Next(brims.Length)];
        // 30% of domes are forced to a visor or no brim, and each coin flip consumes a draw.
        if (d.Crown == CrownStyle.Dome && Chance(rng, 0.3))
            d.Brim = Chance(rng, 0.5) ? BrimStyle.Visor : BrimStyle.None; // cycling cap / knit beanie
        // Wide and drooping brims are widest; the default covers the remaining styles.
        switch (d.Brim)
        {
            case BrimStyle.None: d.BrimWidth = 0f; break;
            case BrimStyle.Wide:
            case BrimStyle.Drooping: d.BrimWidth = R(rng, 0.11f, 0.2f); break;
            case BrimStyle.Visor: d.BrimWidth = R(rng, 0.07f, 0.12f); break;
            default: d.BrimWidth = R(rng, 0.04f, 0.11f); break;
        }
        d.BrimCurl = R(rng, 0.02f, 0.07f);
        d.BrimPatterned = Chance(rng, 0.3);

        // ---- Band ----
        d.Band = (BandStyle)rng.Next(4);
        if (Chance(rng, HatDesign.AnimeChance)) d.Band = BandStyle.None; // some hats skip the band
        d.BandPos = R(rng, 0.02f, 0.18f);
        // Thick bands are roughly twice as tall as the others.
        d.BandHeight = d.Band == BandStyle.Thick ? R(rng, 0.18f, 0.28f) : R(rng, 0.06f, 0.12f);

        // ---- Pattern & finish ----
        d.Pattern = Chance(rng, 0.35) ? Pattern.Solid : (Pattern)rng.Next(1, 12);
        // Next's upper bound is exclusive, so the scale is 2–6.
        d.PatternScale = rng.Next(2, 7);
        // One roll splits into Metallic, Glossy, Satin and Matte slices; each step in the rarity's
        // numeric value adds 0.07 to the metallic slice. Example at value 2: metChance 0.22, so
        // rolls below 0.22 are Metallic, below 0.47 Glossy, below 0.82 Satin, and the rest Matte.
        double fRoll = rng.NextDouble();
        double metChance = 0.08 + 0.07 * (byte)rarity;
        d.Finish = fRoll < metChance ? Finish.Metallic
            : fRoll < metChance + HatDesign.AnimeChance ? Finish.Glossy
            : fRoll < metChance + 0.6 ? Finish.Satin : Finish.Matte;

        // ---- Decorations (amount scales with rarity) ----
        int decorCount = rarity switch
        {
            Rarity.Common => rng.Next(0, 2),
            Rarity.Uncommon => 1,
            Rarity.Rare => rng.Next(1, 3),
            Rarity.Epic => rng.Next(2, 4),
            _ => rng.Next(3, 5),
        };
        // Starts from every DecorType and removes types that need a higher rarity or clash with a
        // cone.
        var pool = new List<DecorType>((DecorType[])System.Enum.GetValues(typeof(DecorType)));
        if (rarity < Rarity.Epic) pool.Remove(DecorType.Halo);
        if (rarity < Rarity.Rare) { pool.Remove(DecorType.Orbiters); pool.Remove(DecorType.Flame); }
        if (d.Crown == CrownStyle.Cone) pool.Remove(DecorType.Mohawk);
        // Allows at most one decoration for which IsTop is true.
        bool topAdded = false;
        // A second top decoration is rejected with i-- and retried, but its type has already left
        // the pool, so the loop still ends once the pool empties.
        for (int i = 0; i < decorCount && pool.Count > 0; i++)
        {
            var t = pool[rng.Next(pool.Count)];
            pool.Remove(t);
            var dc = new Decor { Type = t, Size = R(rng, 0.75f, 1.35f), Angle = R(rng, 0f, Mathf.PI * 2) };
            if (dc.IsTop) { if (topAdded) { i--; continue; } topAdded = true; }
            // 60% use the accent color; the switch may override it.
            dc.Color = Chance(rng, 0.6) ? d.Accent : RandColor(rng, 0.4f, 0.6f);
            // Count sets how many copies a type gets, e.g. 5–10 spikes or 4–8 gems.
            switch (t)
            {
                case DecorType.Flame:
                    dc.Color = Color.HSVToRGB(R(rng, 0.02f, 0.12f), 0.9f, 1f); break; // fire tones
                case DecorType.Feathers:
                    dc.Count = rng.Next(1, 4); break;
                case DecorType.Horns:
                    dc.Color = Chance(rng, 0.5) ? new Color(0.93f, 0.9f, 0.8f) : dc.Color; break;
                case DecorType.Spikes:
                    dc.Count = rng.Next(5, 11); break;
                case DecorType.Gems:
                    dc.Count = rng.Next(4, 9); break;
                case DecorType.Halo:
                    dc.Color = Color.Lerp(d.Accent, new Color(1f, 0.9f, 0.5f), 0.6f); break;
                case DecorType.Orbiters:
                    dc.Count = rng.Next(2, 5); break;
                case DecorType.Mohawk:
                    dc.Count = rng.Next(4, 8); break;
                case DecorType.Tassel:
                case DecorType.Ears:
                case DecorType.Bow:
                case DecorType.Buckle:
                case DecorType.Flower:
                case DecorType.GooglyEyes:
                default:
                    dc.Count = 1; break;
            }
            d.Decors.Add(dc);
        }
        return d;
    }

    // ---------------------------------------------------------------- names

    public string Noun(System.Random rng)
    {
        // Wigs take precedence over anime bases, which take precedence over shape names.
        if (Wig != WigStyle.None) return WigNoun();
        if (Anime != AnimeBase.None) return AnimeNoun();
        // Shape + optional fancy brim names.
        bool tall = Height > 0.18f;
        // Horns turn any dome into a "Helm" before the brim is considered.
        bool horned = HasDecor(DecorType.Horns);
        switch (Crown)
        {
            // rng only breaks ties between two equal names, so the same design can get a different
            // noun on another call.
            case CrownStyle.Straight:
            case CrownStyle.Taper:
                if (Brim == BrimStyle.Tricorn) return "Tricorn";
                if (Brim == BrimStyle.Upturned) return "Stetson";
                if (Brim == BrimStyle.Visor) return tall ? "Shako" : "Kepi";
                // Tall hats: wide or drooping brims make "Gambler", no brim "Stovepipe", any other
                // brim "Top Hat".
                if (tall) return Brim is BrimStyle.Wide or BrimStyle.Drooping ? "Gambler" : (Brim == BrimStyle.None ? "Stovepipe" : "Top Hat");
                if (Brim == BrimStyle.None) return rng.Next(2) == 0 ? "Fez" : "Pillbox";
                if (Brim is BrimStyle.Wide or BrimStyle.Drooping) return "Sombrero";
                return "Boater";
            case CrownStyle.Cone:
                switch (Brim)
                {
                    case BrimStyle.None: return rng.Next(2) == 0 ? "Party Hat" : "Dunce Cap";
                    case BrimStyle.Upturned:
                    case BrimStyle.Tricorn: return "Witch Hat";
                    case BrimStyle.Visor: return "Jester Cap";
                    default: return "Wizard Hat";
                }
            case CrownStyle.Dome:
                if (horned) return "Helm";
                switch (Brim)
                {
                    case BrimStyle.None: return rng.Next(2) == 0 ? "Beanie" : "Skullcap";
                    case BrimStyle.Wide:
                    case BrimStyle.Drooping: return "Sun Hat";
                    case BrimStyle.Visor: return "Cap";
                    case BrimStyle.Tricorn: return "Tricorn";
                    default: return "Bowler";
                }
            case CrownStyle.Bell:
                return Brim == BrimStyle.None || Brim == BrimStyle.Visor ? "Cloche" : "Bonnet";
            case CrownStyle.Bulb:
                return Brim != BrimStyle.None ? "Mushroom Cap" : "Turban";
            case CrownStyle.Tiered:
                return rng.Next(2) == 0 ? "Pagoda Hat" : "Cake Hat";
            case CrownStyle.Pinched:
                return Brim == BrimStyle.Upturned ? "Stetson" : "Hourglass Hat";
            default:
                return Brim != BrimStyle.None ? "Bucket Hat" : "Toque";
        }
    }

    /// <summary>
    /// Solid and any unlisted pattern give "Chrome" only for a metallic finish, otherwise null.
    /// </summary>
    public string PatternWord() => Pattern switch
    {
        Pattern.HStripes or Pattern.VStripes => "Striped",
        Pattern.Dots => "Polka-Dot",
        Pattern.Checker => "Checkered",
        Pattern.Zigzag => "Zigzag",
        Pattern.Diagonal => "Candy-Striped",
        Pattern.Gradient => "Faded",
        Pattern.Stars => "Starry",
        Pattern.Camo => "Camo",
        Pattern.Plaid => "Plaid",
        Pattern.Diamonds => "Harlequin",
        _ => Finish == Finish.Metallic ? "Chrome" : null,
    };

    /// <summary>
    /// Only the first decoration is named; types missing here fall through to AnimeDecorWord, which
    /// can also return null.
    /// </summary>
    public string DecorWord() => Decors.Count == 0 ? null : Decors[0].Type switch
    {
        DecorType.Pompom => "Pom-Pom",
        DecorType.Antenna => "Antennaed",
        DecorType.Propeller => "Whirling",
        DecorType.Star => "Star-Topped",
        DecorType.Flame => "Blazing",
        DecorType.Tassel => "Tasseled",
        DecorType.Feathers => "Feathered",
        DecorType.Horns => "Horned",
        DecorType.Spikes => "Spiked",
        DecorType.Gems => "Jeweled",
        DecorType.Ears => "Eared",
        DecorType.Bow => "Bowed",
        DecorType.Buckle => "Buckled",
        DecorType.Flower => "Blossoming",
        DecorType.Halo => "Haloed",
        DecorType.Orbiters => "Orbital",
        DecorType.GooglyEyes => "Goggle-Eyed",
        DecorType.Mohawk => "Mohawked",
        DecorType.Ribbons => "Ribboned",
        _ => AnimeDecorWord(Decors[0].Type),
    };

    /// <summary>
    /// Builds a string that identifies a design from its enums, integer fields, ten shape floats at
    /// three decimals, the four colors as RGB hex, the surfaces, the animation flags and each
    /// decoration's type, count and size. Fields not appended, such as Sink, SquashX, SquashZ,
    /// Wear, MatSeed and decoration angles and colors, do not affect it.
    /// </summary>
    public string Signature()
    {
        // Compact serialization. Wigs include their hair fields so that two wigs
        // differing in length/volume/bangs get different signatures.
        var ci = CultureInfo.InvariantCulture;
        var sb = new StringBuilder();
        // Invariant culture keeps '.' as the decimal separator, so the string does not change with
        // the machine's locale.
        void f(float v) => sb.Append(v.ToString("0.000", ci)).Append(',');
        // 'A' marks the anime base and 'W' the wig block.
        sb.Append('A').Append((int)Anime).Append(',');
        if (Wig != WigStyle.None)
        {
            sb.Append('W').Append((int)Wig).Append(',')
              .Append(BangStyle).Append(',').Append(TwoTone ? 1 : 0).Append(',')
              .Append(HairLength.ToString("0.000", ci)).Append(',')
              .Append(Volume.ToString("0.000", ci)).Append(',');
        }
        sb.Append((int)Crown).Append(',').Append((int)Brim).Append(',').Append((int)Band).Append(',')
          .Append((int)Pattern).Append(',').Append(PatternScale).Append(',').Append((int)Finish).Append(',')
          .Append(Sides).Append(',').Append(Lobes).Append(',').Append(Tiers).Append(',').Append(RoundTop ? 1 : 0).Append(',');
        f(Height); f(BaseR); f(TopRatio); f(Bulge); f(Wave); f(LobeAmt); f(Bend); f(BendDir); f(BrimWidth); f(BrimCurl);
        // ToHtmlStringRGB writes six hex digits per color and leaves out alpha.
        sb.Append(ColorUtility.ToHtmlStringRGB(Primary)).Append(ColorUtility.ToHtmlStringRGB(Secondary))
          .Append(ColorUtility.ToHtmlStringRGB(Accent)).Append(ColorUtility.ToHtmlStringRGB(PatternColor));
        // "|S" marks the three surfaces and "|N" the animation flags value.
        sb.Append("|S").Append((int)CrownSurface).Append((int)BrimSurface).Append((int)BandSurface).Append("|N").Append((int)Anim);
        // Each decoration is appended in list order, so reordering Decors changes the signature.
        foreach (var dc in Decors) sb.Append('|').Append((int)dc.Type).Append(':').Append(dc.Count).Append(':').Append(dc.Size.ToString("0.00", ci));
        return sb.ToString();
    }

    // ------------------------------------------------------------- textures

    static float Hash(int x, int y)
    {
        // Integer hash of a lattice point; the low 16 bits divided by 65535 give a value from 0 to
        // 1 inclusive.
        int h = x * 374761393 + y * 668265263;
        h = (h ^ (h >> 13)) * 1274126177;
        return (((h ^ (h >> 16)) & 65535)) / 65535f;
    }

    static float Noise(float x, float y)
    {
        // Value noise: the four surrounding lattice corners are hashed and blended.
        int xi = Mathf.FloorToInt(x), yi = Mathf.FloorToInt(y);
        float xf = x - xi, yf = y - yi;
        // Smoothstep easing: x = 2.25 gives xf = 0.25, eased to 0.25²·(3 − 0.5) = 0.156.
        xf = xf * xf * (3f - 2f * xf);
        yf = yf * yf * (3f - 2f * yf);
        float a = Mathf.Lerp(Hash(xi, yi), Hash(xi + 1, yi), xf);
        float b = Mathf.Lerp(Hash(xi, yi + 1), Hash(xi + 1, yi + 1), xf);
        return Mathf.Lerp(a, b, yf);
    }

    /// <summary>Pattern color at normalized coords (u around, v up).</summary>
    public Color PatternAt(float u, float v)
    {
        // u is scaled by 4n and v by 1.5n in most cases below, so tiles repeat more often around
        // the crown than up it. Example n = 3: HStripes have period 1/4.5 in v, giving 4.5 stripe
        // pairs from bottom to top.
        var bg = Primary;
        var fg = PatternColor;
        int n = PatternScale;
        switch (Pattern)
        {
            case Pattern.HStripes:
                return (Mathf.Repeat(v * n * 1.5f, 1f) < 0.5f) ? bg : fg;
            case Pattern.VStripes:
                return (Mathf.Repeat(u * n * 4f, 1f) < 0.5f) ? bg : fg;
            case Pattern.Dots:
            {
                float du = Mathf.Repeat(u * n * 4f, 1f) - 0.5f;
                // Every other column is shifted by half a cell so the dots sit staggered.
                float dv = Mathf.Repeat(v * n * 1.5f + (Mathf.Floor(u * n * 4f) % 2f) * 0.5f, 1f) - 0.5f;
                // 0.07 is the squared radius, about 0.26 of a cell.
                return du * du + dv * dv < 0.07f ? fg : bg;
            }
            case Pattern.Checker:
                // The int cast truncates toward zero, which matches floor only for non-negative u
                // and v.
                return ((int)(u * n * 4f) + (int)(v * n * 1.5f)) % 2 == 0 ? bg : fg;
            case Pattern.Zigzag:
            {
                // zig is a triangle wave from 0 to 0.5 that shifts the stripe boundary up and down
                // around the crown.
                float zig = Mathf.Abs(Mathf.Repeat(u * n * 6f, 2f) - 1f) * 0.5f;
                return Mathf.Repeat(v * n + zig, 1f) < 0.5f ? bg : fg;
            }
            case Pattern.Diagonal:
                return Mathf.Repeat(u * n * 4f + v * n * 1.5f, 1f) < 0.5f ? bg : fg;
            case Pattern.Gradient:
                // Blends from Primary at v = 0 to PatternColor at v = 1.
                return Color.Lerp(bg, fg, Mathf.SmoothStep(0f, 1f, v));
            case Pattern.Stars:
            {
                float du = Mathf.Repeat(u * n * 4f, 1f) - 0.5f;
                float dv = Mathf.Repeat(v * n * 1.5f, 1f) - 0.5f;
                float ang = Mathf.Atan2(dv, du);
                float rad = Mathf.Sqrt(du * du + dv * dv);
                // The threshold ranges 0.08 to 0.28 with five peaks, giving a five-pointed star in
                // each cell.
                float threshold = 0.18f + 0.1f * Mathf.Cos(ang * 5f);
                return rad < threshold ? fg : bg;
            }
            case Pattern.Camo:
            {
                // Offsetting by Height and BaseR gives different designs different blotches while
                // one design always gets the same ones.
                float a = Noise(u * n * 3f + Height * 37f, v * n * 1.2f + BaseR * 91f);
                // Three bands: foreground above 0.62, a half mix above 0.45, background otherwise.
                return a > 0.62f ? fg : (a > 0.45f ? Color.Lerp(bg, fg, 0.5f) : bg);
            }
            case Pattern.Plaid:
            {
                bool seam1 = Mathf.Repeat(u * n * 4f, 1f) < 0.25f;
                bool seam2 = Mathf.Repeat(v * n * 1.5f, 1f) < 0.25f;
                // Seams cover a quarter of each cell in each direction; where they cross, the
                // color is darkened 30% toward black.
                if (seam1 && seam2) return Color.Lerp(fg, Color.black, 0.3f);
                if (seam1 || seam2) return fg;
                return bg;
            }
            case Pattern.Diamonds:
            {
                float du = Mathf.Abs(Mathf.Repeat(u * n * 4f, 1f) - 0.5f);
                float dv = Mathf.Abs(Mathf.Repeat(v * n * 1.5f, 1f) - 0.5f);
                // L1 distance from the cell center below 0.5 gives a diamond touching the cell
                // edges.
                return du + dv < 0.5f ? fg : bg;
            }
            default:
                return bg;
        }
    }

    // ============================================================ materials

    static readonly Color[] NaturalHair =
    {
        new(0.05f, 0.05f, 0.06f), new(0.22f, 0.13f, 0.07f), new(0.45f, 0.26f, 0.12f),
        new(0.93f, 0.8f, 0.45f), new(0.92f, 0.91f, 0.86f), new(0.78f, 0.33f, 0.12f),
        new(0.72f, 0.74f, 0.8f)
    };
    /// <summary>
    /// Index-aligned with NaturalHair; GenerateWig uses one index for both, so the two lists must
    /// keep the same order and length.
    /// </summary>
    static readonly string[] NaturalNames = "Jet,Espresso,Chestnut,Blonde,Platinum,Ginger,Silver".Split(',');

    /// <summary>Material + animation assignment. Separate from `Generate` so the
    /// shape and pattern RNG draws stay untouched.</summary>
    public static void AssignLooks(HatDesign d, int seed, Rarity rarity)
    {
        // Decoupled stream: same seed → same look, no draws from the design rng.
        var rng = new System.Random(seed * 1103515245 + 12345);
        // The stored seed lets later code rebuild the same look.
        d.MatSeed = seed;
        // Indexed by the rarity's numeric value, so only values 0–4 are valid. Example: 0.3 base
        // times 0.7–1.3 gives 0.21–0.39.
        var wearByRarity = new[] { 0.75f, 0.5f, 0.3f, 0.14f, 0.04f };
        d.Wear = Mathf.Clamp01(wearByRarity[(byte)rarity] * R(rng, 0.7f, 1.3f));

        // Priority chain: hair for wigs, a per-base surface for anime pieces, metal for metallic
        // finishes, a 50% chance of lacquer or silk for glossy finishes, and otherwise a pick
        // based on shape. A Chance or Pick only consumes a draw when its branch is reached.
        SurfaceKind s;
        if (d.Wig != WigStyle.None)
        {
            s = SurfaceKind.Hair;
        }
        else if (d.Anime != AnimeBase.None)
        {
            // Headband and any other unlisted base flip between plastic and lacquer.
            s = d.Anime switch
            {
                AnimeBase.Maid => SurfaceKind.Silk,
                AnimeBase.Hachimaki => SurfaceKind.Canvas,
                AnimeBase.Kasa => SurfaceKind.Straw,
                AnimeBase.Kabuto => d.Finish == Finish.Metallic ? SurfaceKind.Metal : SurfaceKind.Lacquer,
                _ => Chance(rng, 0.5) ? SurfaceKind.Plastic : SurfaceKind.Lacquer,
            };
        }
        else if (d.Finish == Finish.Metallic)
        {
            s = SurfaceKind.Metal;
        }
        else if (d.Finish == Finish.Glossy && Chance(rng, 0.5))
        {
            s = Chance(rng, 0.6) ? SurfaceKind.Lacquer : SurfaceKind.Silk;
        }
        else
        {
            // Surface from shape.
            bool tall = d.Height > 0.18f;
            // Repeated entries in the Pick arrays act as weights, e.g. Felt twice out of four is
            // 50%.
            switch (d.Crown)
            {
                case CrownStyle.Straight:
                case CrownStyle.Taper:
                case CrownStyle.Pinched:
                    if (d.Brim is BrimStyle.Upturned or BrimStyle.Wide or BrimStyle.Drooping)
                        s = Pick(rng, new[] { SurfaceKind.Leather, SurfaceKind.Straw, SurfaceKind.Felt });
                    else if (!tall && d.Brim != BrimStyle.None)
                        s = Pick(rng, new[] { SurfaceKind.Straw, SurfaceKind.Felt, SurfaceKind.Canvas });
                    else
                        s = Pick(rng, new[] { SurfaceKind.Felt, SurfaceKind.Felt, SurfaceKind.Silk, SurfaceKind.Leather });
                    break;
                case CrownStyle.Cone:
                    s = Pick(rng, new[] { SurfaceKind.Felt, SurfaceKind.Felt, SurfaceKind.Canvas, SurfaceKind.Silk });
                    break;
                case CrownStyle.Dome:
                    // A visor dome is always canvas; other brims pick felt, straw or canvas;
                    // brimless domes are knit 75% of the time.
                    if (d.Brim != BrimStyle.None) s = d.Brim == BrimStyle.Visor
                        ? SurfaceKind.Canvas
                        : Pick(rng, new[] { SurfaceKind.Felt, SurfaceKind.Straw, SurfaceKind.Canvas });
                    else s = Chance(rng, 0.75) ? SurfaceKind.Knit : SurfaceKind.Felt;
                    break;
                case CrownStyle.Bell:
                case CrownStyle.Bulb:
                    s = Pick(rng, new[] { SurfaceKind.Felt, SurfaceKind.Knit, SurfaceKind.Canvas });
                    break;
                case CrownStyle.Tiered:
                    s = Pick(rng, new[] { SurfaceKind.Canvas, SurfaceKind.Silk, SurfaceKind.Felt });
                    break;
                default:
                    s = Pick(rng, new[] { SurfaceKind.Canvas, SurfaceKind.Canvas, SurfaceKind.Felt });
                    break;
            }
        }
        // The brim follows the crown except that knit crowns get a felt brim; metal crowns always
        // get a leather band.
        d.CrownSurface = s;
        d.BrimSurface = s == SurfaceKind.Knit ? SurfaceKind.Felt : s;
        d.BandSurface = s == SurfaceKind.Metal
            ? SurfaceKind.Leather
            : Pick(rng, new[] { SurfaceKind.Silk, SurfaceKind.Silk, SurfaceKind.Leather, SurfaceKind.Canvas });

        // Animations — nothing common; rarity gates how dramatic/numerous.
        d.Anim = HatAnim.None;
        // Common, Uncommon and Rare never animate; Epic does half the time with one effect;
        // Legendary always gets one effect and half the time also Sway. Wigs never get Scroll.
        bool isWig = d.Wig != WigStyle.None;
        if (rarity == Rarity.Epic && Chance(rng, 0.5))
            d.Anim = isWig ? Pick(rng, new[] { HatAnim.Pulse, HatAnim.Sway })
                           : Pick(rng, new[] { HatAnim.Pulse, HatAnim.Scroll, HatAnim.Sway });
        else if (rarity == Rarity.Legendary)
        {
            d.Anim = isWig ? Pick(rng, new[] { HatAnim.Prismatic, HatAnim.Pulse, HatAnim.Float })
                           : Pick(rng, new[] { HatAnim.Prismatic, HatAnim.Pulse, HatAnim.Scroll, HatAnim.Float });
            // Flags combine, so a Legendary piece can be e.g. Pulse plus Sway.
            if (Chance(rng, 0.5)) d.Anim |= HatAnim.Sway;
        }
    }

    /// <summary>
    /// Lists set flags in a fixed order joined by " + ", e.g. Pulse and Sway give "Pulsing glow +
    /// Swaying"; None returns null.
    /// </summary>
    public string AnimDescription()
    {
        if (Anim == HatAnim.None) return null;
        var parts = new List<string>();
        if (Anim.HasFlag(HatAnim.Prismatic)) parts.Add("Prismatic");
        if (Anim.HasFlag(HatAnim.Pulse)) parts.Add("Pulsing glow");
        if (Anim.HasFlag(HatAnim.Scroll)) parts.Add("Flowing pattern");
        if (Anim.HasFlag(HatAnim.Float)) parts.Add("Hovering");
        if (Anim.HasFlag(HatAnim.Sway)) parts.Add("Swaying");
        return string.Join(" + ", parts.ToArray());
    }

    /// <summary>
    /// Other kinds use the lowercased enum name, e.g. Felt becomes "felt".
    /// </summary>
    public static string SurfaceName(SurfaceKind s) => s switch
    {
        SurfaceKind.Knit => "knit wool",
        SurfaceKind.Canvas => "canvas",
        SurfaceKind.Lacquer => "lacquer",
        _ => s.ToString().ToLowerInvariant(),
    };

    // ------------------------------------------------------------------ wig

    public static HatDesign GenerateWig(System.Random rng, Rarity rarity)
    {
        // Builds a wig: style and hair color, then a plain dome cap scaled by Volume, then a few
        // hair accessories with mutual exclusions.
        var d = new HatDesign();
        // rng.Next(1, 12) gives enum values 1 to 11, so value 0 is never chosen.
        d.Wig = (WigStyle)rng.Next(1, 12);

        // Hair color: natural most of the time,
        // dyed jobs more common as rarity climbs.
        if (Chance(rng, 0.6 - 0.1 * (byte)rarity))
        {
            // The natural-color chance falls by 0.1 per rarity step, e.g. 60% at value 0 and 20%
            // at value 4.
            int i = rng.Next(NaturalHair.Length);
            d.Primary = NaturalHair[i];
            d.HairColorName = NaturalNames[i];
        }
        else
        {
            // Dyed colors are bright and saturated.
            d.Primary = Color.HSVToRGB((float)rng.NextDouble(), R(rng, 0.45f, 0.9f), R(rng, 0.65f, 1f));
            d.HairColorName = null;
        }
        d.Secondary = Color.HSVToRGB((float)rng.NextDouble(), R(rng, 0.4f, 0.9f), R(rng, 0.6f, 1f));
        d.Accent = Color.HSVToRGB((float)rng.NextDouble(), R(rng, 0.5f, 0.9f), R(rng, 0.8f, 1f));
        // Only Rare and above can be two-tone.
        d.TwoTone = rarity >= Rarity.Rare && Chance(rng, 0.45);
        d.PatternColor = d.Secondary;
        d.Pattern = d.TwoTone ? Pattern.Gradient : Pattern.Solid;
        d.PatternScale = 2;
        d.Finish = Chance(rng, 0.7) ? Finish.Satin : Finish.Glossy;
        d.HairLength = R(rng, 0.8f, 1.25f);
        d.Volume = R(rng, 1.0f, 1.15f);
        d.BangStyle = rng.Next(0, 4);

        // Cap geometry is a plain dome, sitting a bit below the hairline.
        d.Crown = CrownStyle.Dome;
        // Example: Volume 1.1 gives radius and height 0.154.
        d.BaseR = 0.14f * d.Volume;
        d.Height = 0.14f * d.Volume;
        d.Sink = -0.10f;
        d.Sides = 28;
        d.SquashX = 1f;
        d.SquashZ = 1.06f;
        d.TopRatio = 1f;
        d.Tiers = 1;
        d.WaveFreq = 1f;
        d.Brim = BrimStyle.None;
        d.Band = BandStyle.None;
        d.BandPos = 0.3f;
        d.BandHeight = 0.15f;

        // Common wigs get no accessories; above Epic they get 2 or 3.
        int decorCount = rarity switch
        {
            Rarity.Common => 0,
            Rarity.Uncommon => rng.Next(0, 2),
            Rarity.Rare => 1,
            Rarity.Epic => rng.Next(1, 3),
            _ => rng.Next(2, 4),
        };
        // Sparkles need Rare and Halo and Hearts need Epic; each type can be picked once.
        var types = new List<DecorType> { DecorType.Ahoge, DecorType.Ears, DecorType.Flower, DecorType.BigBow, DecorType.Tiara, DecorType.Headphones, DecorType.BunnyEars };
        if (rarity >= Rarity.Rare) types.Add(DecorType.Sparkles);
        if (rarity >= Rarity.Epic) { types.Add(DecorType.Halo); types.Add(DecorType.Hearts); }
        // Bulky styles drop the ahoge and tiara.
        if (d.Wig is WigStyle.Afro or WigStyle.Spiky or WigStyle.Pompadour)
        {
            types.Remove(DecorType.Ahoge); // nothing pokes through existing volume
            types.Remove(DecorType.Tiara);
        }
        for (int i = 0; i < decorCount && types.Count > 0; i++)
        {
            var t = types[rng.Next(types.Count)];
            types.Remove(t);
            // Picking either kind of ears removes both from the pool, so a wig never gets two
            // pairs.
            if (t is DecorType.Ears or DecorType.BunnyEars) { types.Remove(DecorType.Ears); types.Remove(DecorType.BunnyEars); }
            // Accessories start with the accent color, and the switch below overrides it for some
            // types.
            var dc = new Decor { Type = t, Size = R(rng, 0.85f, 1.15f), Angle = R(rng, 0f, Mathf.PI * 2), Count = 1, Color = d.Accent };
            switch (t)
            {
                // Ears and ahoge take the hair color so they blend in.
                case DecorType.BunnyEars: case DecorType.Ahoge: case DecorType.Ears:
                    dc.Color = d.Primary; break;
                case DecorType.Headphones: dc.Color = d.Secondary; break;
                case DecorType.Hearts: dc.Color = new Color(1f, 0.4f, 0.6f); dc.Count = rng.Next(2, 4); break;
                case DecorType.Sparkles: dc.Color = new Color(1f, .95f, .7f); dc.Count = rng.Next(3, 6); break;
                case DecorType.Tiara: dc.Color = new Color(1f, 0.8f, 0.3f); break;
                case DecorType.Halo: dc.Color = new Color(1f, .92f, .6f); break;
            }
            d.Decors.Add(dc);
        }
        return d;
    }

    /// <summary>
    /// Values outside the listed styles, including None, give "Wig".
    /// </summary>
    public string WigNoun() => Wig switch
    {
        WigStyle.Bob => "Bob Cut",
        WigStyle.Long => "Long Locks",
        WigStyle.TwinTails => "Twin Tails",
        WigStyle.Ponytail => "Ponytail",
        WigStyle.Afro => "Afro",
        WigStyle.Pompadour => "Pompadour",
        WigStyle.Spiky => "Spiky Hair",
        WigStyle.Buns => "Space Buns",
        WigStyle.Mullet => "Mullet",
        WigStyle.Braids => "Braids",
        WigStyle.Drills => "Drill Curls",
        _ => "Wig",
    };

    /// <summary>
    /// BigBow reads "Ribboned" here but "Magical" in AnimeDecorWord; types not listed return null.
    /// </summary>
    public static string WigDecorWord(DecorType t) => t switch
    {
        DecorType.BunnyEars => "Bunny",
        DecorType.Headphones => "Lo-Fi",
        DecorType.BigBow => "Ribboned",
        DecorType.Ahoge => "Ahoge",
        DecorType.Hearts => "Lovestruck",
        DecorType.Sparkles => "Shimmering",
        DecorType.Tiara => "Princess",
        DecorType.Ears => "Neko",
        DecorType.Flower => "Blossom",
        DecorType.Halo => "Angelic",
        _ => null,
    };
}
