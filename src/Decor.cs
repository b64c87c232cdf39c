using UnityEngine;

namespace HatHunt
{
    public struct Decor
    {
        public DecorType Type;
        public Color Color;
        public float Size;
        public float Angle;
        public int Count;

        /// <summary>
        /// Relies on DecorType order: Pompom to Tassel, the pieces BuildDecor mounts at the tip, are top.
        /// </summary>
        public bool IsTop => Type <= DecorType.Tassel;

        public bool Glows => Type == DecorType.Halo || Type == DecorType.Orbiters
                          || Type == DecorType.Flame || Type == DecorType.Antenna;
    }
}
