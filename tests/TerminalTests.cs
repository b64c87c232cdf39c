/*
 * Drives the hats terminal menu by pressing keys and reading the terminal text: moving through the
 * menus, trading hats up and opening a crate. Menu readies the ship and types hats at the
 * terminal, Keys presses a series of keys in order, and each test ends with leave.
 */
using System.Linq;
using HatHunt.Example;
using Xunit;

namespace HatHunt.Tests
{
    [Collection("Host")]
    public class TerminalTests
    {
        static void Menu()
        {
            Ship.Ready();
            Host.Run("terminal");
            Host.Run("type hats");
            Assert.True(TerminalMenu.IsOpen);
        }

        static void Keys(params string[] keys)
        {
            foreach (var k in keys) Host.Run("press " + k);
        }

        [Fact]
        public void HatsOpensTheMenuAndBackspaceGoesBackAndCloses()
        {
            var hat = Ship.Give(Rarity.Rare);
            HatManager.Instance.Equip(Collection.Hats.IndexOf(hat));
            Menu();
            Assert.Contains("MAIN MENU", Ship.Terminal);
            // Two Enters lead to the details of the hat that was just put on.
            Keys("Enter", "Enter");
            Assert.Contains("HAT DETAILS", Ship.Terminal);
            Assert.Contains(HatGen.Generate(hat).Name, Ship.Terminal);
            Assert.Contains("You're wearing this.", Ship.Terminal);
            Keys("Backspace");
            Assert.Contains("COLLECTION", Ship.Terminal);
            // Backspace steps up one level; from the main menu, three S presses and Enter reach
            // the booth stock.
            Keys("Backspace", "S", "S", "S", "Enter");
            Assert.Contains("SHADY BOOTH STOCK", Ship.Terminal);
            Keys("Enter");
            Assert.Contains("STOCK DETAILS", Ship.Terminal);
            // From the stock details, three Backspaces climb to the stock, then the main menu, and
            // then close the menu.
            Keys("Backspace", "Backspace", "Backspace");
            Assert.False(TerminalMenu.IsOpen);
            Assert.Contains("Closed the hat menu.", Ship.Terminal);
            // The game's own commands answer again.
            Host.Run("type credits");
            Assert.Contains("The crew has $", Ship.Terminal);
            Host.Run("leave");
        }

        [Fact]
        public void TradeUpSwapsTheAutoPickedHatsForOneOfTheNextRarity()
        {
            Plugin.CfgTradeCount.Value = 2;
            for (int i = 0; i < 3; i++) Ship.Give(Rarity.Common);
            var pick = Economy.AutoPick(Rarity.Common);
            int count = Collection.Hats.Count;
            Menu();
            // Cancel leaves the collection as it is; Confirm trades.
            Keys("S", "Enter", "Enter");
            Assert.Contains("CONFIRM TRADE", Ship.Terminal);
            Keys("S", "Enter", "Enter", "Enter");
            Host.Run("frames 3");
            Assert.Contains("Trading...", Ship.Terminal);
            // Two hats go and one comes back, so the count falls by one (10 hats become 9); none
            // of the AutoPick hats remains, and the new last hat is Uncommon.
            Assert.Equal(count - 1, Collection.Hats.Count);
            Assert.DoesNotContain(Collection.Hats, k => pick.Contains(k));
            Assert.Equal(Rarity.Uncommon, Collection.Hats.Last().Rarity);

            // With more hats needed than owned, every row is greyed and Enter does nothing.
            Plugin.CfgTradeCount.Value = 999;
            Keys("Enter");
            Assert.Contains("TRADE-UP", Ship.Terminal);
            // The count is set to 5 before leaving so that later tests see that value.
            Plugin.CfgTradeCount.Value = 5;
            Host.Run("leave");
        }

        [Fact]
        public void OldCratesOpenWithAHatKeyOnly()
        {
            // All four crate slots are emptied, then one crate is placed in slot 2 with no keys.
            for (int i = 0; i < 4; i++) Collection.Crates[i] = 0;
            Collection.Crates[2] = 1;
            Collection.Keys = 0;
            int count = Collection.Hats.Count;
            Menu();
            Keys("S", "S", "Enter", "S", "S", "Enter");
            Assert.Contains("OPEN CRATE", Ship.Terminal);
            // Without a key the open row is greyed.
            Keys("Enter");
            // The greyed row leaves the crate and the hats untouched.
            Assert.Equal(1, Collection.Crates[2]);
            Assert.Equal(count, Collection.Hats.Count);

            Collection.Keys = 1;
            Keys("Enter");
            Host.Run("frames 3");
            // With a key, opening uses up the key and the crate and adds one hat, and a hat from
            // slot 2 has a wig.
            Assert.Equal(0, Collection.Keys);
            Assert.Equal(0, Collection.Crates[2]);
            Assert.Equal(count + 1, Collection.Hats.Count);
            Assert.NotEqual(WigStyle.None, HatGen.Generate(Collection.Hats.Last()).Design.Wig);
            Host.Run("leave");
        }
    }
}
