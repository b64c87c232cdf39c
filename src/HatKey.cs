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

        /// <summary>Reads back what Serialize writes; false for a line that isn't one.</summary>
        public static bool TryParse(string s, out HatKey k)
        {
            k = default;
            string[] p = s.Split(',');
            var inv = CultureInfo.InvariantCulture;
            if (p.Length != 3 || !int.TryParse(p[0], NumberStyles.Integer, inv, out int seed) || !byte.TryParse(p[1], NumberStyles.Integer, inv, out byte r)
                || !int.TryParse(p[2], NumberStyles.Integer, inv, out int serial)) return false;
            k = new HatKey(seed, (Rarity)r, serial);
            return true;
        }
    }
}
