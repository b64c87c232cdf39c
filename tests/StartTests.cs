/*
 * Checks that loading the plugin registers it with the game: its config file, the manager object,
 * the network prefabs, the item properties and the Hat Rack unlockable. A second test checks that
 * a reload of the ship leaves each entry listed once.
 */
using System.IO;
using System.Linq;
using BepInEx;
using HatHunt.Example;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace HatHunt.Tests
{
    [Collection("Host")]
    public class StartTests
    {
        [Fact]
        public void LoadingThePluginJoinsItToTheGame()
        {
            Assert.NotNull(Plugin.Cfg);
            Assert.True(File.Exists(Path.Combine(Paths.ConfigPath, Plugin.GUID + ".cfg")));
            Assert.NotNull(GameObject.Find("HatHunt_Manager")?.GetComponent<HatManager>());
            // The three prefabs must be in Netcode's prefab list, or the host could not spawn
            // hats, crates or racks over the network.
            var prefabs = NetworkManager.Singleton.NetworkConfig.Prefabs.Prefabs.Select(p => p.Prefab).ToList();
            Assert.Contains(NetPrefabs.HatPrefab, prefabs);
            Assert.Contains(NetPrefabs.CratePrefab, prefabs);
            Assert.Contains(NetPrefabs.RackPrefab, prefabs);
            var sor = StartOfRound.Instance;
            Assert.Contains(NetPrefabs.HatItemProps, sor.allItemsList.itemsList);
            Assert.Contains(NetPrefabs.CrateItemProps, sor.allItemsList.itemsList);
            Assert.Contains(sor.unlockablesList.unlockables, u => u.unlockableName == "Hat Rack");
        }

        // A second StartOfRound wake (a reload) finds the items and the Hat Rack already listed.
        [Fact]
        public void WakingTheShipAgainAddsNothingTwice()
        {
            Host.Run("takeoff");
            Host.Run("reload");
            var sor = StartOfRound.Instance;
            Assert.Single(sor.allItemsList.itemsList, i => i == NetPrefabs.HatItemProps);
            Assert.Single(sor.allItemsList.itemsList, i => i == NetPrefabs.CrateItemProps);
            Assert.Single(sor.unlockablesList.unlockables, u => u.unlockableName == "Hat Rack");
            // After the reload, RackUnlockableId must still point at the Hat Rack entry and not at
            // some other index.
            Assert.Equal("Hat Rack", sor.unlockablesList.unlockables[NetPrefabs.RackUnlockableId].unlockableName);
        }
    }
}
