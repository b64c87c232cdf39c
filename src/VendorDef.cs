using UnityEngine;

namespace HatHunt;

// One roving shady vendor: a booth rendering plus an optional stock twist.
public class VendorDef
{
    public VendorId Id;
    public string Key, Name, Title, Tagline, Sign, Blurb, Hex;
    public float[] Weights;
    public int ExtraStock;
    public float AnimeShare, WigShare, MysteryBias, HaggleBias, Appear;
    public bool Female;
    public Color Tarp, Wall, Bulb, SignColor;
    /// <summary>
    /// These initialisers are the defaults for any definition that does not set these fields
    /// itself.
    /// </summary>
    public float PriceMul = 1f, PriceSpread = 0.30f, SellMul = 0.45f, KeyMul = 1f;
    public float EventChance = 0.55f;
    public float DealReal = 0.35f;
    public float BulbLumens = 260f;
}
