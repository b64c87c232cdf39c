using System.IO;
using System.Linq;
using BepInEx;
using HatHunt.Example;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace HatHunt.Tests
{
    /// <summary>Shared set-up for the rack and terminal tests: the player on the ship, no window open.</summary>
    static class Ship
    {
        public static void Ready()
        {
            WardrobeWindow.CloseIfOpen();
            Host.Run("leave");
            Host.Run("takeoff");
            Host.Run("frames 2");
        }

        /// <summary>The host gives the local player a new hat of that rarity (and kind).</summary>
        public static HatKey Give(Rarity rarity, System.Func<Hat, bool> kind = null)
        {
            var key = Registry.CreateUnique(HatManager.Instance.Rng, rarity, kind);
            HatManager.Instance.Host_GiveHat(0, key, FoundReason.Found);
            Host.Run("frames 2");
            return key;
        }

        public static HatRack Rack() => Object.FindObjectsOfType<HatRack>().Single();

        /// <summary>Walks up to the rack, looks at it and presses E.</summary>
        public static void OpenWardrobe()
        {
            Vector3 r = Rack().transform.position;
            HostGame.GoTo(r + Vector3.back * 1.5f);
            HostGame.LookAt(r + Vector3.up * 1.4f);
            Host.Run("wait 1");
            Host.Run("press E");
            Host.Run("wait 0.5");
        }

        public static string Terminal => HostGame.Terminal.screenText.text;
    }

    [Collection("Host")]
    public class RackTests
    {
        [Fact]
        public void OneRackStaysOnTheShipAndRackBringsItBackFromStorage()
        {
            Ship.Ready();
            Host.Run("wait 2");
            Assert.True(Ship.Rack().transform.IsChildOf(StartOfRound.Instance.elevatorTransform));

            // The saved ship loads its rack again; the spawner adds none beside it.
            Host.Run("save");
            Host.Run("reload");
            Host.Run("wait 2");
            Ship.Rack();

            // Stored, it stays away until the terminal's `rack` brings it back.
            Host.Run("store Hat Rack");
            Host.Run("wait 2");
            Assert.Empty(Object.FindObjectsOfType<HatRack>());
            Plugin.CfgRackSpot.Value = "1,0,-1.5,90";
            Host.Run("terminal");
            Host.Run("type rack");
            Assert.Contains("The hat rack is back on the ship.", Ship.Terminal);
            Assert.Equal(new Vector3(1f, 0f, -1.5f), Ship.Rack().transform.localPosition);
            Host.Run("type hat rack");
            Assert.Contains("The hat rack is already on the ship.", Ship.Terminal);
            Assert.False(TerminalMenu.IsOpen);
            Host.Run("leave");

            // Back beside the terminal for the other tests.
            Plugin.CfgRackSpot.Value = "";
            Host.Run("store Hat Rack");
            StartOfRound.Instance.ReturnUnlockableFromStorageServerRpc(NetPrefabs.RackUnlockableId);
            Ship.Rack();
        }

        [Fact]
        public void PegsShowTheHatsNearThePlayerAndEOpensTheWardrobe()
        {
            Ship.Ready();
            for (int i = 0; i < 3; i++) Ship.Give(Rarity.Common);
            var rack = Ship.Rack();
            int Pegged() => rack.GetComponentsInChildren<Transform>().Count(t => t.name.StartsWith("peg") && t.childCount > 0);

            HostGame.GoTo(rack.transform.position + Vector3.back * 3f);
            Host.Run("wait 1");
            Assert.Equal(Mathf.Min(8, Collection.Hats.Count - (Collection.Equipped.HasValue ? 1 : 0)), Pegged());
            HostGame.GoTo(rack.transform.position + Vector3.back * 20f);
            Host.Run("wait 1");
            Assert.Equal(0, Pegged());

            Ship.OpenWardrobe();
            Assert.True(WardrobeWindow.IsOpen);
            Assert.True(HostGame.Player.disableMoveInput);
            Host.Run("press Escape");
            Assert.False(WardrobeWindow.IsOpen);
            Assert.False(HostGame.Player.disableMoveInput);
        }

        [Fact]
        public void WardrobeFiltersBrowsesWearsAndTakesHatsDown()
        {
            Ship.Ready();
            Ship.Give(Rarity.Common, h => h.Design.Wig != WigStyle.None);
            Ship.Give(Rarity.Legendary, h => h.Design.Wig == WigStyle.None);
            HatManager.Instance.Equip(-1);
            var top = Collection.Hats.OrderByDescending(k => k.Rarity).ThenByDescending(k => k.Serial).First();

            // Opens on the no-hat slot; D browses to the best hat, Space wears it and takes it off.
            Ship.OpenWardrobe();
            Assert.True(WardrobeWindow.IsOpen);
            // The preview shows the studio's picture, and the music plays.
            Assert.Contains(WardrobeWindow.Instance.GetComponentsInChildren<UnityEngine.UI.RawImage>(), r => r.texture != null);
            Assert.Contains(WardrobeWindow.Instance.GetComponents<AudioSource>(), a => a.loop && a.isPlaying && a.clip != null);
            Host.Run("press D");
            Host.Run("press Space");
            Assert.Equal(top, Collection.Equipped);
            Host.Run("press Enter");
            Assert.Null(Collection.Equipped);

            // Q goes from ALL back to WIGS: the first hat there is a wig.
            Host.Run("press Q");
            Host.Run("press D");
            Host.Run("press Space");
            Assert.NotEqual(WigStyle.None, HatGen.Generate(Collection.Equipped.Value).Design.Wig);

            // Holding G takes the selected hat down: an item at the player's feet.
            var taken = Collection.Equipped.Value;
            Host.Run("hold G");
            Host.Run("wait 1");
            Host.Run("release G");
            Host.Run("frames 3");
            Assert.DoesNotContain(taken, Collection.Hats);
            Assert.Contains(Object.FindObjectsOfType<HatItem>(), h => h.HasKey && h.Key.Equals(taken));
            Host.Run("press Escape");
        }

        [Fact]
        public void WardrobeFitIsSavedToTheConfigAndResets()
        {
            Ship.Ready();
            if (Collection.Hats.Count == 0) Ship.Give(Rarity.Common);
            Plugin.CfgHeight.Value = 0f;
            Plugin.CfgScale.Value = 1f;
            string cfg = Path.Combine(Paths.ConfigPath, Plugin.GUID + ".cfg");

            Ship.OpenWardrobe();
            Host.Run("hold W");
            Host.Run("wait 0.5");
            Host.Run("release W");
            Host.Run("press C");
            Host.Run("press C");
            Assert.InRange(Plugin.CfgHeight.Value, 0.009f, 0.03f);
            Assert.Equal(1.04f, Plugin.CfgScale.Value, 3);
            // Damage closes the window, which writes the fit to the config file.
            Host.Run("damage 1");
            Host.Run("frames 2");
            Assert.False(WardrobeWindow.IsOpen);
            string text = File.ReadAllText(cfg);
            Assert.Contains("HatSize = 1.04", text);
            Assert.Contains("RaiseHats = " + Plugin.CfgHeight.GetSerializedValue(), text);

            Ship.OpenWardrobe();
            Host.Run("press R");
            Assert.Equal(0f, Plugin.CfgHeight.Value);
            Assert.Equal(1f, Plugin.CfgScale.Value);
            Host.Run("press Escape");
            Assert.Contains("HatSize = 1\n", File.ReadAllText(cfg).Replace("\r", ""));
        }
    }
}
