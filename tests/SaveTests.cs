/*
 * Checks that the hat collection and the serial registry persist to text files in the BepInEx
 * config folder, and that ship items and settings survive reloads or apply live. Each test drives
 * the shared host through Host.Run commands and frame waits, then reads Collection, the Registry
 * or the files directly. All tests share one game, so each puts back what it changes: config
 * values, the collection file and spawned items.
 */
using System.IO;
using System.Linq;
using BepInEx;
using HatHunt.Example;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace HatHunt.Tests
{
    /// <summary>
    /// xUnit runs classes of one named collection one at a time, so these tests never touch the
    /// shared game at once.
    /// </summary>
    [Collection("Host")]
    public class SaveTests
    {
        static string FileOf(string name) => Path.Combine(Paths.ConfigPath, "HatHunt", name);

        /// <summary>
        /// The asserts below show that kind 0 adds count keys and kind 1 adds count crates to slot
        /// crate, so Grant(1, 2, 1) raises Crates[2] by one.
        /// </summary>
        static void Grant(byte kind, byte crate, int count) =>
            HatNet.ToAll(HatNet.MsgGrant, HatNet.Build(w => { w.Write(0); w.Write(kind); w.Write(crate); w.Write(count); w.Write((byte)0); }));

        [Fact]
        public void CollectionIsSavedOnEveryChangeAndLoadedBack()
        {
            Host.Run("takeoff");
            HatManager.Instance.Equip(-1);
            // F8 only gives a hat while CfgAllowDebug is on, so the flag is on just for that
            // press.
            Plugin.CfgAllowDebug.Value = true;
            Host.Run("press F8");
            Plugin.CfgAllowDebug.Value = false;
            var found = Collection.Hats.Last();
            Assert.Equal(found, Collection.Equipped);
            // No Save is called: the file must already hold the hat line and its equipped= line
            // from the change itself.
            var lines = File.ReadAllLines(FileOf("my_hats.txt"));
            Assert.Contains(found.Serialize(), lines);
            Assert.Contains("equipped=" + found.Serialize(), lines);

            int keys = Collection.Keys, wigs = Collection.Crates[2];
            Grant(0, 0, 2);
            Grant(1, 2, 1);
            var hats = Collection.Hats.ToList();
            // Reading the file back must reproduce the hats and both grants, which shows they were
            // saved as they happened.
            Collection.Load();
            Assert.Equal(hats, Collection.Hats);
            Assert.Equal(found, Collection.Equipped);
            Assert.Equal(keys + 2, Collection.Keys);
            Assert.Equal(wigs + 1, Collection.Crates[2]);
        }

        [Fact]
        public void LoadingSkipsBadLinesAndFindsTheWornHatListedLater()
        {
            string file = FileOf("my_hats.txt");
            // Saving first makes the kept text match the live collection, and the finally block
            // writes that text back.
            Collection.Save();
            string kept = File.ReadAllText(file);
            try
            {
                // Each bad line must be skipped: keys=x leaves Keys at 0, crate=9:4 names a slot
                // past the four, and junk is no hat. "5,1,77" loads as HatKey(5, Uncommon, 77),
                // the repeated "6,0,78" is kept once, and the equipped= line may come before its
                // hat.
                File.WriteAllLines(file, new[] { "equipped=6,0,78", "keys=x", "crate=9:4", "crate=1:3", "junk", "5,1,77", "6,0,78", "6,0,78" });
                Collection.Load();
                Assert.Equal(new[] { new HatKey(5, Rarity.Uncommon, 77), new HatKey(6, Rarity.Common, 78) }, Collection.Hats);
                Assert.Equal(1, Collection.EquippedIndex);
                Assert.Equal(0, Collection.Keys);
                Assert.Equal(new[] { 0, 3, 0, 0 }, Collection.Crates);
            }
            finally
            {
                File.WriteAllText(file, kept);
                Collection.Load();
                // Equip puts the reloaded worn hat back on the player as well.
                HatManager.Instance.Equip(Collection.EquippedIndex);
            }
        }

        // Issue 3: hats landing brings have distinct, rising serials; a theme filter holds; ids come back.
        [Fact]
        public void RegistryHandsOutRisingSerialsThemedHatsAndItemIds()
        {
            Host.Run("takeoff");
            // first marks where this run's serials begin; the hat minimum is forced to 3 so the
            // landing spawns several, then it is set back at once.
            int first = Registry.NextSerial, min = Plugin.CfgHatsMin.Value;
            Plugin.CfgHatsMin.Value = 3;
            Host.Run("land rock");
            Plugin.CfgHatsMin.Value = min;
            var serials = Object.FindObjectsOfType<HatItem>().Where(h => h.Key.Serial >= first).Select(h => h.Key.Serial).ToList();
            Host.Run("takeoff");
            Assert.True(serials.Count >= 3);
            Assert.Equal(serials.Count, serials.Distinct().Count());
            Assert.True(serials.Max() < Registry.NextSerial);

            // A fixed seed repeats the same hats on each run, and two calls in a row take
            // consecutive serials.
            var rng = new System.Random(3);
            var plain = Registry.CreateUnique(rng, Rarity.Common);
            var wig = Registry.CreateUnique(rng, Rarity.Rare, Economy.ThemeFilter(CrateType.Wig));
            Assert.Equal(plain.Serial + 1, wig.Serial);
            Assert.Equal(Rarity.Rare, wig.Rarity);
            Assert.NotEqual(WigStyle.None, HatGen.Generate(wig).Design.Wig);

            // An id is positive, stable for the same key and distinct per key, and it maps back
            // through TryItem, while 0 maps to nothing.
            int id = Registry.ItemId(wig);
            Assert.True(id > 0);
            Assert.Equal(id, Registry.ItemId(wig));
            Assert.NotEqual(id, Registry.ItemId(plain));
            Assert.True(Registry.TryItem(id, out var back));
            Assert.Equal(wig, back);
            Assert.False(Registry.TryItem(0, out _));
            var lines = File.ReadAllLines(FileOf("registry.txt"));
            Assert.Contains("serial=" + wig.Serial, lines);
            Assert.Contains(id + "=" + wig.Serialize(), lines);
        }

        // Job 17: the player carries a hat and a crate onto the ship; a save and a reload keep their types.
        [Fact]
        public void HatAndCrateOnTheShipKeepTheirTypeAcrossSaveAndReload()
        {
            Host.Run("takeoff");
            var p = HostGame.Player;
            var key = Registry.CreateUnique(new System.Random(5), Rarity.Epic);
            // Each item is grabbed and dropped in turn so it rests in the ship room before the
            // save.
            var spot = p.transform.position + p.transform.forward * 0.8f;
            GrabbableObject[] spawned = { WorldLoot.Host_SpawnHat(key, spot, false), WorldLoot.Host_SpawnCrate(CrateType.Otaku, spot, false) };
            foreach (var g in spawned)
            {
                Assert.True(HostGame.Grab(g));
                HostGame.Drop();
            }
            Host.Frames(2);
            Host.Run("save");
            Host.Run("reload");
            var hat = Object.FindObjectsOfType<HatItem>().Single(h => h.isInShipRoom && h.Key.Equals(key));
            var crate = Object.FindObjectsOfType<CrateItem>().Where(c => c.isInShipRoom).ToList();
            Assert.Contains(crate, c => c.Type == CrateType.Otaku);
            Assert.Equal(key, ItemData.ById[hat.NetworkObjectId].Key);
            // Despawning keeps these items out of later tests' ship room searches.
            hat.NetworkObject.Despawn(true);
            crate.ForEach(c => c.NetworkObject.Despawn(true));
            Host.Frames(1);
        }

        // Job 18: hat fit re-fits the worn hat at once; booth size, song volume and range apply live.
        [Fact]
        public void SettingsTakeEffectAtOnce()
        {
            Host.Run("takeoff");
            var k = Registry.CreateUnique(new System.Random(9), Rarity.Common);
            Collection.Add(k);
            HatManager.Instance.Equip(Collection.Hats.IndexOf(k));
            Host.Frames(2);
            var hat = HatManager.Instance.LocalHatVisual.transform;
            // Hat size scales with CfgScale: a width of 0.2 becomes 0.3 at 1.5, checked to three
            // decimals.
            float size = hat.localScale.x;
            Plugin.CfgScale.Value = 1.5f;
            Host.Frames(2);
            float size2 = hat.localScale.x;
            Plugin.CfgScale.Value = 1f;
            Assert.Equal(size * 1.5f, size2, 3);

            Host.Run("company");
            Host.Run("wait 5");
            Plugin.CfgBoothScale.Value = 2f;
            Host.Run("wait 2");
            var booth = HatBooth.Instance.transform;
            float scale = booth.localScale.x;
            Plugin.CfgSongRange.Value = 80f;
            Plugin.CfgSongVolume.Value = 0f;
            Host.Run("wait 2");
            var song = booth.Find("BoothSong").GetComponent<AudioSource>();
            float range = song.maxDistance, volume = song.volume;
            // The settings are set back before any assert runs, so a failed check cannot leave
            // them changed for later tests.
            Plugin.CfgBoothScale.Value = 1.4f;
            Plugin.CfgSongRange.Value = 45f;
            Plugin.CfgSongVolume.Value = 0.7f;
            Host.Run("takeoff");
            Assert.Equal(2f, scale, 3);
            Assert.Equal(80f, range, 3);
            Assert.Equal(0f, volume, 3);
        }
    }
}
