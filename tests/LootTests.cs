/*
 * Lands on a moon again and again and checks the plug-in's loot through the host game: hats,
 * crates and keys spawned beside loose scrap, marked scrap that pays out when first grabbed,
 * wearing a picked-up hat, and opening a crate with a held key. Every config change goes through
 * Set, which records the entry so that Dispose restores its default and empties the player's hands
 * after each test. The constructor sets the stash and runaway chances to zero before each test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HatHunt.Example;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace HatHunt.Tests
{
    /// <summary>Level loot, hidden scrap, claiming a hat item, and opening a crate with a key.</summary>
    [Collection("Host")]
    public class LootTests : IDisposable
    {
        /// <summary>
        /// Holds the entries changed in this test; xUnit makes a new instance for each test, so the
        /// list holds only this test's changes.
        /// </summary>
        readonly List<ConfigEntryBase> touched = new List<ConfigEntryBase>();
        static readonly Vector3 Clear = new Vector3(0f, -200f, 0f);   // the factory's middle, nothing near

        public LootTests()
        {
            Set(Plugin.CfgStashChance, 0f);
            Set(Plugin.CfgRunawayChance, 0f);
        }

        public void Dispose()
        {
            // Each touched entry goes back to its default through the untyped BoxedValue, which
            // works for any entry type.
            foreach (var e in touched) e.BoxedValue = e.DefaultValue;
            EmptyHands();
        }

        void Set<T>(ConfigEntry<T> e, T v) { touched.Add(e); e.Value = v; }

        static void EmptyHands()
        {
            var p = HostGame.Player;
            for (int i = 0; i < p.ItemSlots.Length; i++)
                if (p.ItemSlots[i] != null) { p.currentItemSlot = i; p.currentlyHeldObjectServer = p.ItemSlots[i]; HostGame.Drop(); }
        }

        static void Land()
        {
            EmptyHands();
            Host.Run("takeoff");
            Host.Run("land rock");
        }

        static T[] Loose<T>() where T : GrabbableObject =>
            Object.FindObjectsOfType<T>().Where(g => !g.isInShipRoom && g.playerHeldBy == null).ToArray();

        static void Grab(GrabbableObject g)
        {
            // Stands 1.2 m toward -z of the item and looks at it; the assertion fails if the grab
            // is refused, and 20 frames let the pickup finish.
            HostGame.GoTo(g.transform.position + Vector3.back * 1.2f);
            HostGame.LookAt(g.transform.position);
            Assert.True(HostGame.Grab(g));
            Host.Frames(20);
        }

        /// <summary>
        /// Marked scrap carries this rattle note in its scan text until it pays out.
        /// </summary>
        static bool Rattles(GrabbableObject g) => g.GetComponentInChildren<ScanNodeProperties>().subText.Contains("(something rattles inside)");
        static string Chat() => HUDManager.Instance.chatText.text;
        /// <summary>
        /// Horizontal distance, ignoring height: (0, 5, 0) to (3, 0, 4) gives 5.
        /// </summary>
        static float Flat(Vector3 a, Vector3 b) => Vector3.Distance(new Vector3(a.x, 0f, a.z), new Vector3(b.x, 0f, b.z));

        [Fact]
        public void LandingSpawnsHatsCratesAndKeysByLooseScrapWithTheirData()
        {
            Set(Plugin.CfgHatsMin, 2); Set(Plugin.CfgHatsMax, 2);
            Set(Plugin.CfgCratesMin, 2); Set(Plugin.CfgCratesMax, 2);
            Set(Plugin.CfgKeyWithCrate, 100f);
            HatManager.Instance.Equip(-1);   // a worn hat's fortune would buy extra hats
            Land();
            var scrap = Loose<PhysicsProp>();
            var hats = Loose<HatItem>();
            var crates = Loose<CrateItem>();
            var keys = Loose<KeyItem>();
            Assert.Equal(2, hats.Length);
            Assert.Equal(2, crates.Length);
            Assert.Equal(2, keys.Length);
            // Each hat, crate and key lies within 0.7 m, measured horizontally, of some loose
            // scrap.
            foreach (var g in hats.Concat<GrabbableObject>(crates).Concat(keys))
                Assert.Contains(scrap, s => Flat(s.transform.position, g.transform.position) < 0.7f);
            // ItemData is keyed by network id and agrees with each item's hat key and crate type.
            Assert.All(hats, h => Assert.Equal(h.Key, ItemData.ById[h.NetworkObjectId].Key));
            Assert.All(crates, c => Assert.Equal(c.Type, ItemData.ById[c.NetworkObjectId].Crate));

            // What a joining client is sent gives a hat item its hat.
            var hat = hats[0];
            var key = hat.Key;
            // The hat's data is wiped; syncing to client 0 must then restore it from the host's
            // ItemData.
            hat.HasKey = false;
            hat.Key = default;
            WorldLoot.Host_SyncTo(0);
            Assert.True(hat.HasKey);
            Assert.Equal(key, hat.Key);

            // With no key chance, the crates still spawn but no keys do.
            Set(Plugin.CfgKeyWithCrate, 0f);
            Land();
            Assert.Equal(2, Loose<CrateItem>().Length);
            Assert.Empty(Loose<KeyItem>());
        }

        [Fact]
        public void MarkedScrapRattlesAndPaysOutOncePerItem()
        {
            Set(Plugin.CfgHatsMin, 2); Set(Plugin.CfgHatsMax, 2);
            // Key and crate drops are turned off, so each marked item pays out a hat.
            Set(Plugin.CfgDropKey, 0f); Set(Plugin.CfgDropCrate, 0f);
            Land();
            var marked = Loose<PhysicsProp>().Where(Rattles).ToArray();
            Assert.Equal(2, marked.Length);
            int hats = Collection.Hats.Count;

            Grab(marked[0]);
            Assert.Equal(hats + 1, Collection.Hats.Count);
            Assert.Contains("</color> found a ", Chat());
            // Only the grabbed item loses its rattle.
            Assert.False(Rattles(marked[0]));
            Assert.True(Rattles(marked[1]));

            // Dropping the same item and grabbing it again pays nothing more.
            Host.Run("drop");
            Grab(marked[0]);
            Assert.Equal(hats + 1, Collection.Hats.Count);
        }

        [Fact]
        public void MarkedScrapHoldsAKeyOrACratePerTheDropPercents()
        {
            Set(Plugin.CfgHatsMin, 1); Set(Plugin.CfgHatsMax, 1);
            Set(Plugin.CfgDropKey, 100f);
            Land();
            // Counts are taken before the grabs; crates are summed across Collection.Crates.
            int hats = Collection.Hats.Count, keys = Collection.Keys, crates = Collection.Crates.Sum();
            Grab(Loose<PhysicsProp>().Single(Rattles));
            Assert.Equal(keys + 1, Collection.Keys);

            Set(Plugin.CfgDropKey, 0f); Set(Plugin.CfgDropCrate, 100f);
            Land();
            Grab(Loose<PhysicsProp>().Single(Rattles));
            Assert.Equal(crates + 1, Collection.Crates.Sum());
            // Neither grab paid out a hat, because each time one drop percent was 100.
            Assert.Equal(hats, Collection.Hats.Count);
        }

        [Fact]
        public void UsingAHeldHatPutsItOnAndIntoTheCollection()
        {
            Set(Plugin.CfgHatsMin, 1); Set(Plugin.CfgHatsMax, 1);
            Land();
            var hat = Loose<HatItem>().Single();
            var key = hat.Key;
            Grab(hat);
            Host.Run("use");
            Assert.Contains(key, Collection.Hats);
            Assert.Equal(key, Collection.Equipped);
            Assert.Contains("</color> put on a ", Chat());
            // The item is gone (Unity's == is true for a destroyed object) and the player's hands
            // are empty.
            Assert.True(hat == null);
            Assert.Null(HostGame.Player.currentlyHeldObjectServer);
        }

        // Puts the level's crate in the clear and holds the key, standing `away` metres in front of it.
        static (CrateItem crate, KeyItem key) KeyBeforeCrate(float away)
        {
            var crate = Loose<CrateItem>().Single();
            var key = Loose<KeyItem>().Single();
            // The crate is moved to the clear spot first, and then Grab walks the player to the
            // key.
            crate.transform.position = Clear;
            Grab(key);
            // The player then stands `away` metres toward -z of the crate, looks 0.2 m above it
            // and uses the key.
            HostGame.GoTo(Clear + Vector3.back * away);
            HostGame.LookAt(Clear + Vector3.up * 0.2f);
            Host.Run("use");
            return (crate, key);
        }

        [Fact]
        public void AKeyUsedOnACrateOpensItAndAHatPopsOut()
        {
            Set(Plugin.CfgCratesMin, 1); Set(Plugin.CfgCratesMax, 1); Set(Plugin.CfgKeyWithCrate, 100f);
            Land();
            // At 1.5 m the crate is in reach, so both the crate and the key are consumed.
            var (crate, key) = KeyBeforeCrate(1.5f);
            Assert.True(crate == null);
            Assert.True(key == null);
            var fx = GameObject.Find("HatHunt_CrateFx");
            Assert.True(fx.GetComponent<AudioSource>().isPlaying);
            var lid = fx.GetComponentsInChildren<Transform>().First(t => t.name == "lid");
            var shut = lid.localRotation;
            // After 2 s the lid has swung away from its shut rotation.
            Host.Run("wait 2");
            Assert.NotEqual(shut, lid.localRotation);
            Assert.Contains("</color> cracked open a ", Chat());
            // The hat appears where the crate was, within 0.1 m horizontally, and is registered in
            // ItemData.
            var hat = Loose<HatItem>().Single(h => Flat(h.transform.position, Clear) < 0.1f);
            Assert.True(ItemData.ById.ContainsKey(hat.NetworkObjectId));
        }

        [Fact]
        public void NoCrateOpensOutOfReachOrWhileHeld()
        {
            Set(Plugin.CfgCratesMin, 1); Set(Plugin.CfgCratesMax, 1); Set(Plugin.CfgKeyWithCrate, 100f);
            Land();
            // At 3.5 m nothing opens, and the key stays in the player's hand.
            var (crate, key) = KeyBeforeCrate(3.5f);
            Assert.True(crate != null);
            Assert.Same(key, HostGame.Player.currentlyHeldObjectServer);

            Grab(crate);
            ulong id = crate.NetworkObjectId;
            // Sends the open request straight to the host handler as client 0, with the crate's id
            // as the payload, while the player holds the crate.
            WorldLoot.Host_OnOpenCrate(0, HatNet.Build(w => w.Write(id)));
            Host.Frames(2);
            // The crate is still spawned two frames later, so a held crate does not open.
            Assert.True(crate != null && crate.IsSpawned);
        }
    }
}
