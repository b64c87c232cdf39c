/*
 * Data vocabulary for generated hats, crates and vendors, stored as byte-sized enums so values fit
 * in one byte on the network. WorldLoot indexes its value tables by the numeric position of Rarity
 * and CrateType, so reordering those members changes prices and sync data.
 */
using System;
using UnityEngine;

namespace HatHunt
{
    public enum Finish : byte { Matte, Satin, Glossy, Metallic }

    public enum AnimeBase : byte { None, Headband, Maid, Hachimaki, Kasa, Kabuto }

    public enum SurfaceKind : byte { Felt, Knit, Leather, Straw, Canvas, Silk, Metal, Lacquer, Hair, Plastic, Fur, Wood, Corrugated }

    public enum WigStyle : byte { None, Bob, Long, TwinTails, Ponytail, Afro, Pompadour, Spiky, Buns, Mullet, Braids, Drills }

    public enum VendorId : byte { Coat, Dave, Hood, Two, Velvet, Jinx, Luck }

    public enum BandStyle : byte { None, Thin, Thick, Double }

    public enum BrimStyle : byte { None, Flat, Wide, Upturned, Drooping, Visor, Tricorn, Rolled, Sloped }

    /// <summary>
    /// Order is load-bearing: crate values are looked up by this index and received crate bytes are
    /// clamped to 0..3, so Golden must stay last at 3.
    /// </summary>
    public enum CrateType : byte { Scavenger, Otaku, Wig, Golden }

    public enum CrownStyle : byte { Straight, Taper, Cone, Dome, Bell, Bulb, Tiered, Pinched, Flared }

    public enum DecorType : byte
    {
        Pompom, Antenna, Propeller, Star, Flame, Tassel, Feathers, Horns, Spikes, Gems, Ears, Bow, Buckle, Flower, Halo,
        Orbiters, GooglyEyes, Mohawk, Ribbons, BunnyEars, OniHorns, Headphones, BigBow, Ahoge, FoxMask, SweatDrop,
        AngerMark, Hearts, Sparkles, Crest, Tiara
    }

    public enum EffectType : byte
    {
        Swiftness, Springy, Endurance, SecondWind, Toughness, Featherfall, Regeneration, LongReach, Climber, Fortune,
        Lantern, Sluggish, Heavy, Wheezy, Fragile
    }

    public enum FoundReason : byte { Found, TradeUp, Crate, Store, Worn }

    /// <summary>
    /// Powers of two, so several animations combine; Pulse | Sway is 9.
    /// </summary>
    [Flags]
    public enum HatAnim : byte { None = 0, Pulse = 1, Prismatic = 2, Scroll = 4, Sway = 8, Float = 16 }

    public enum Pattern : byte { Solid, HStripes, VStripes, Dots, Checker, Zigzag, Diagonal, Gradient, Stars, Camo, Plaid, Diamonds }

    /// <summary>
    /// Five members matching five value bands in WorldLoot; Common is band 0 and Legendary band 4.
    /// </summary>
    public enum Rarity : byte { Common, Uncommon, Rare, Epic, Legendary }
}
