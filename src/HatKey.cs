using System;
using System.Globalization;

namespace HatHunt
{
    // A specific hat. The seed is the whole hat; the serial tells two like ones apart.
    public struct HatKey : IEquatable<HatKey>
    {
        public int Seed;
        public Rarity Rarity;
        public int Serial;

        public HatKey(int seed, Rarity rarity, int serial) { Seed = seed; Rarity = rarity; Serial = serial; }

        public bool Equals(HatKey o) => Seed == o.Seed && Rarity == o.Rarity && Serial == o.Serial;
        public override bool Equals(object obj) => obj is HatKey && Equals((HatKey)obj);
        /// <summary>
        /// Uses all three fields Equals compares, so equal keys hash alike.
        /// </summary>
        public override int GetHashCode() => Seed * 31 + Serial * 7 + (int)Rarity;

        /// <summary>
        /// Invariant culture keeps the text the same on every locale. For example, seed 12, rarity
        /// value 2 and serial 3 give "12,2,3".
        /// </summary>
        public string Serialize() => Seed.ToString(CultureInfo.InvariantCulture) + "," + (int)Rarity + "," + Serial.ToString(CultureInfo.InvariantCulture);
    }
}
