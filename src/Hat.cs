/*
 * Holds one rolled hat's key, name, design and effect list, and derives from them its colours,
 * glow flag, summed effect values and rich-text name and tooltip.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace HatHunt
{
    // A rolled hat: identity (serial + rarity), design and effects.
    public class Hat
    {
        public HatKey Key;
        public string Name;
        public HatDesign Design;
        public List<HatEffect> Effects = new List<HatEffect>();
        public string Signature;

        public Color Primary => Design.Primary;
        public Color Secondary => Design.Secondary;
        public Color Accent => Design.Accent;
        /// <summary>
        /// Legendary hats glow whatever the design says.
        /// </summary>
        public bool Glows => Key.Rarity == Rarity.Legendary || Design.HasGlow;

        /// <summary>
        /// Sums every effect of the given type, 0 when there is none; e.g. effects of 0.1 and 0.15
        /// give 0.25.
        /// </summary>
        public float GetEffect(EffectType t)
        {
            float v = 0f;
            for (int i = 0; i < Effects.Count; i++) if (Effects[i].Type == t) v += Effects[i].Value;
            return v;
        }

        public string RichName() => $"<color={HatGen.RarityHex(Key.Rarity)}>{Name}</color>";

        public string Tooltip()
        {
            var sb = new StringBuilder();
            sb.Append($"<color={HatGen.RarityHex(Key.Rarity)}>{Name}</color>\n");
            // The serial is padded to four digits, e.g. 7 shows as #0007.
            sb.Append($"<size=80%><color={HatGen.RarityHex(Key.Rarity)}>{Key.Rarity.ToString().ToUpper()}</color>  #{Key.Serial:0000}</size>\n");
            foreach (var e in Effects)
                sb.Append(e.IsDrawback ? "<color=#FF6B6B>" : "<color=#9CFFB0>").Append(e.Describe()).Append("</color>\n");
            // Design may be null; the animation line appears only when a description comes back.
            string anim = Design?.AnimDescription();
            if (anim != null) sb.Append($"<color=#7FE7FF>Animated: {anim}</color>\n");
            return sb.ToString();
        }
    }
}
