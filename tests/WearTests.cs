/*
 * Checks what a worn hat does: quick swap and its stat changes, stamina, damage and healing perks,
 * another player's hat, the inspect view, the debug key and the HUD slot. Key finds a common hat
 * with a single chosen perk and Perk sums its effect values, so expected stats are computed from
 * the generated hat. Own sets up a known collection and player state before each test, and Done
 * clears it afterwards.
 */
using System.Linq;
using GameNetcodeStuff;
using HatHunt.Example;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace HatHunt.Tests
{
    [Collection("Host")]
    public class WearTests
    {
        static PlayerControllerB P => HostGame.Player;

        // The first common hat whose only perk is `t`.
        static HatKey Key(EffectType t, int serial)
        {
            // Seeds are tried from 1 upward with no cap, so the search returns only once a seed
            // yields exactly one effect of type t.
            for (int s = 1; ; s++)
            {
                var h = HatGen.Generate(new HatKey(s, Rarity.Common, serial));
                if (h.Effects.Count == 1 && h.Effects[0].Type == t) return h.Key;
            }
        }

        /// <summary>
        /// For a one-perk hat the sum is just that perk's value.
        /// </summary>
        static float Perk(HatKey k) => HatGen.Generate(k).Effects.Sum(e => e.Value);

        // Owns exactly these hats, none worn; quick swap and the debug key as given.
        static void Own(bool quickSwap, params HatKey[] hats)
        {
            Host.Run("takeoff");
            HatManager.Instance.Equip(-1);
            Collection.Hats.Clear();
            Collection.Hats.AddRange(hats);
            // The collection is saved right away so the file matches the hats the test set up.
            Collection.Save();
            Plugin.CfgQuickSwap.Value = quickSwap;
            Plugin.CfgAllowDebug.Value = false;
            // Health and stamina start full so the stat checks have a known base.
            P.health = 100;
            P.sprintMeter = 1f;
            Host.Frames(2);
        }

        /// <summary>
        /// An empty collection with quick swap off puts things back for the next test.
        /// </summary>
        static void Done() => Own(false);

        static string Screen() => string.Join("\n", TMP_Text.VisibleTexts());

        [Fact]
        public void QuickSwapPutsHatsOnTheHeadWithTheirStats()
        {
            HatKey climb = Key(EffectType.Climber, 901), reach = Key(EffectType.LongReach, 902);
            Own(false, climb, reach);
            float c0 = P.climbSpeed, r0 = P.grabDistance, m0 = P.movementSpeed;

            Host.Run("press H");   // quick swap off: only a hint
            Assert.Null(Collection.Equipped);
            Assert.Contains("Change hats at the <color=#FFD54A>hat rack</color>", Screen());

            Plugin.CfgQuickSwap.Value = true;
            Host.Run("press H");
            Assert.Equal(climb, Collection.Equipped);
            // The perk scales the base: a 0.2 climb perk turns a base of 4 into 4.8.
            Assert.Equal(c0 * (1f + Perk(climb)), P.climbSpeed, 3);
            var hat = HatManager.Instance.LocalHatVisual;
            Assert.Same(P.headCostumeContainer, hat.transform.parent);
            P.isPlayerDead = true;   // the dead go neutral, and get the hat's stats back on respawn
            Host.Frames(1);
            Assert.Equal(c0, P.climbSpeed, 3);
            P.isPlayerDead = false;
            Host.Frames(1);
            Assert.Equal(c0 * (1f + Perk(climb)), P.climbSpeed, 3);

            Host.Run("press H");
            Assert.Equal(reach, Collection.Equipped);
            Assert.Equal(c0, P.climbSpeed, 3);
            Assert.Equal(r0 * (1f + Perk(reach)), P.grabDistance, 3);
            // Unity's overloaded == reports a destroyed object as null, which Assert.Null would
            // not see; this check shows the swap destroyed the old model.
            Assert.True(hat == null);   // the old model is gone

            Host.Run("hold LeftShift"); Host.Run("press H"); Host.Run("release LeftShift");
            Assert.Equal(climb, Collection.Equipped);

            Host.Run("press H"); Host.Run("press H");   // past the last hat: none
            Assert.Null(Collection.Equipped);
            Assert.Null(HatManager.Instance.LocalHatVisual);
            // With no hat worn, every stat is back at its base.
            Assert.Equal((c0, r0, m0), (P.climbSpeed, P.grabDistance, P.movementSpeed));
            Done();
        }

        [Fact]
        public void WornHatScalesStaminaDamageAndHealing()
        {
            HatKey endure = Key(EffectType.Endurance, 911), wind = Key(EffectType.SecondWind, 912),
                tough = Key(EffectType.Toughness, 913), feather = Key(EffectType.Featherfall, 914);
            var mend = new HatKey(53, Rarity.Uncommon, 915);   // heals 1 every 7.8 s
            Own(false, endure, wind, tough, feather, mend);
            var at = P.transform.position;

            HatManager.Instance.Equip(0);
            Host.Run("hold LeftShift"); Host.Run("hold W");
            Host.Frames(58);
            Host.Run("release W"); Host.Run("release LeftShift");
            // Endurance slows the drain: a 0.25 perk leaves 1 - 0.2 × 0.75 = 0.85 after the
            // sprint, checked to two decimals.
            Assert.Equal(1f - 0.2f * (1f - Perk(endure)), P.sprintMeter, 2);   // 1 s sprint drains 0.2
            // The player goes back to the start so the later steps begin from the same spot.
            HostGame.GoTo(at);

            HatManager.Instance.Equip(1);
            P.sprintMeter = 0.5f;
            Host.Frames(60);
            // Second wind speeds the refill: a 0.5 perk gives 0.5 + 0.1 × 1.5 = 0.65.
            Assert.Equal(0.5f + 0.1f * (1f + Perk(wind)), P.sprintMeter, 2);   // 1 s rest refills 0.1

            HatManager.Instance.Equip(2);
            Host.Run("damage 50");
            // Damage is cut and rounded: a 0.3 perk turns 50 damage into 35, leaving 65 health.
            Assert.Equal(100 - Mathf.RoundToInt(50 * (1f - Perk(tough))), P.health);

            HatManager.Instance.Equip(3);
            P.health = 100;
            Host.Run("damage 40 fall");
            // Featherfall cuts fall damage the same way: 40 × (1 - perk), rounded.
            Assert.Equal(100 - Mathf.RoundToInt(40 * (1f - Perk(feather))), P.health);

            HatManager.Instance.Equip(4);
            P.health = 50;
            Host.Run("wait 7.5");
            // There is no heal at 7.5 s, and there is one point at 8 s.
            Assert.Equal(50, P.health);
            Host.Run("wait 0.5");
            Assert.Equal(51, P.health);
            P.health = 19;
            P.criticallyInjured = true;
            Host.Run("wait 8");
            Assert.False(P.criticallyInjured);   // healed back to 20
            Done();
        }

        [Fact]
        public void AnotherPlayersHatSitsOnTheirHeadAndLeavesTheirDamageAlone()
        {
            HatKey tough = Key(EffectType.Toughness, 921), glow = new HatKey(1, Rarity.Legendary, 922);
            Own(false, tough);
            HatManager.Instance.Equip(0);
            var sor = StartOfRound.Instance;
            var mate = new GameObject("Mate").AddComponent<PlayerControllerB>();
            mate.isPlayerControlled = true;
            mate.actualClientId = 1;
            mate.headCostumeContainer = new GameObject("MateHead").transform;
            mate.headCostumeContainer.SetParent(mate.transform, false);
            // The mate is listed next to the local player inside the try; the finally block puts
            // back the one-player list and destroys the mate.
            sor.allPlayerScripts = new[] { P, mate };
            try
            {
                // The host handles a wear message for client 1 as if it came from the mate, giving
                // them the glow hat.
                HatManager.Instance.Host_OnWear(1, HatNet.Build(w => HatNet.WriteKey(w, glow)), false);
                Host.Frames(2);
                Assert.Single(mate.headCostumeContainer.Cast<Transform>());

                // The local Toughness hat must not cut the mate's damage: 30 damage leaves them at
                // 70.
                mate.DamagePlayer(30);
                Assert.Equal(70, mate.health);

                // A null key takes the mate's hat off.
                HatManager.Instance.Host_OnWear(1, HatNet.Build(w => HatNet.WriteKey(w, null)), false);
                Host.Frames(2);
                Assert.Empty(mate.headCostumeContainer.Cast<Transform>());
            }
            finally { sor.allPlayerScripts = new[] { P }; Object.Destroy(mate.gameObject); }

            Collection.Add(glow);
            HatManager.Instance.Equip(1);
            Host.Frames(1);
            // Passing true also finds inactive children; the lantern light's range must equal the
            // hat's Lantern effect value.
            var lamp = HatManager.Instance.LocalHatVisual.GetComponentsInChildren<Light>(true).Single(l => l.name == "HatHunt_Lantern");
            Assert.True(lamp.enabled);
            Assert.Equal(HatGen.Generate(glow).GetEffect(EffectType.Lantern), lamp.range);
            Done();
        }

        [Fact]
        public void InspectShowsTheStatsLabelAndTheMirror()
        {
            HatKey reach = Key(EffectType.LongReach, 931);
            Own(false, reach);
            HatManager.Instance.Equip(0);
            string name = HatGen.Generate(reach).Name;
            Host.Run("wait 6");   // the mirror of putting it on is over
            Assert.DoesNotContain(name, Screen());

            // Pressing J brings up the stats label and the mirror.
            Host.Run("press J");
            Host.Run("wait 0.5");
            Assert.Contains(name + "</color>\n<size=80%><color=#C8C8C8>COMMON", Screen());   // the stats label
            // The perk shows as a rounded percent: 0.15 appears as +15% grab reach.
            Assert.Contains("+" + Mathf.RoundToInt(Perk(reach) * 100) + "% grab reach", Screen());
            Assert.Contains("MIRROR\n<color=#C8C8C8>" + name, Screen());   // the mirror and its caption

            Host.Run("wait 8");
            Assert.DoesNotContain(name, Screen());
            Done();
        }

        [Fact]
        public void DebugKeyGivesAHatOnlyWhenTheHostAllowsIt()
        {
            Own(false);
            Host.Run("press F8");
            Assert.Empty(Collection.Hats);

            Plugin.CfgAllowDebug.Value = true;
            Host.Run("press F8");
            Assert.Single(Collection.Hats);
            Assert.Equal(Collection.Hats[0], Collection.Equipped);   // the first hat goes on
            Done();
        }

        [Fact]
        public void HudSlotShowsTheWornHatsIconAndRarity()
        {
            var rare = new HatKey(5, Rarity.Rare, 941);
            Own(false, rare);
            var slot = GameObject.Find("HatHuntSlot");
            var frames = HUDManager.Instance.itemSlotIconFrames;
            Assert.Same(frames[0].transform.parent, slot.transform.parent);
            // The slot shares a parent with the game's item slot frames and sits to the right of
            // the last one.
            Assert.True(slot.GetComponent<RectTransform>().anchoredPosition.x > frames.Last().rectTransform.anchoredPosition.x);
            var icon = slot.transform.Find("HatIcon").GetComponent<Image>();
            var bar = slot.transform.Find("HatRarity").GetComponent<Image>();
            // With nothing worn, the icon and the rarity bar stay hidden.
            Assert.False(icon.enabled);
            Assert.False(bar.enabled);

            HatManager.Instance.Equip(0);
            Host.Frames(1);
            Assert.True(icon.enabled);
            // The icon is the very sprite HatVisuals.Icon returns for this hat, and the bar takes
            // the color of its rarity.
            Assert.Same(HatVisuals.Icon(HatGen.Generate(rare)), icon.sprite);
            Assert.True(bar.enabled);
            Assert.Equal(HatGen.RarityColors[(int)Rarity.Rare], bar.color);
            Done();
        }
    }
}
