using UnityEngine;

namespace HatHunt;

// One baked texture bundle for a material: albedo, normal and mask pixels of size W x H.
public class TexSet
{
    /// <summary>
    /// Width and height in pixels, shared by all three arrays.
    /// </summary>
    public int W, H;
    public Color32[] Albedo, Normal, Mask;
}
