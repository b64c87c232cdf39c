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
        /// Relies on DecorType order: every value up to WizardHat counts as a top piece.
        /// </summary>
        public bool IsTop => Type <= DecorType.WizardHat;

        public bool Glows => Type == DecorType.Halo || Type == DecorType.Orbiters
                          || Type == DecorType.Flame || Type == DecorType.Antenna;
    }
}
