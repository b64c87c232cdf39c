/*
 * Exercises the booth shop through key presses on the host: buying a hat and a key with group
 * credits, refusal without credits, selling a hat back once, trading hats up a rarity, and the
 * pricing of each booth event. OpenShop puts the player at the booth with a chosen credit total
 * and collection and opens the window, and HoldSpace confirms the selected action. Sounds are
 * checked through the clips recorded on the window's audio sources.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HatHunt.Example;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace HatHunt.Tests
{
    [Collection("Host")]
    public class ShopTests
    {
        static int Credits => HostGame.Terminal.groupCredits;

        // A change in the list resets the hold until Space is up, so a couple of frames pass first.
        static void HoldSpace()
        {
            Host.Frames(2);
            Host.Run("hold Space");
            Host.Run("wait 1");
            Host.Run("release Space");
        }

        /// <summary>
        /// Flattens every AudioSource's OneShots record into one list of clips, so a test can look
        /// for a given sound.
        /// </summary>
        static List<AudioClip> Played() =>
            ShopWindow.Instance.GetComponents<AudioSource>().SelectMany(a => a.OneShots).Select(s => s.clip).ToList();

        // At the booth with the shop open, holding only the given hats.
        static HatBooth OpenShop(int credits, params HatKey[] hats)
        {
            Host.Run("credits " + credits);
            var booth = BoothTests.AtBooth();
            // The collection is replaced rather than added to, and nothing is worn, so the counts
            // below start from exactly the given hats.
            Collection.Hats.Clear();
            Collection.EquippedIndex = -1;
            foreach (var k in hats) Collection.Add(k);
            Host.Run("press E");
            Assert.True(ShopWindow.IsOpen);
            Host.Run("wait 0.5");
            return booth;
        }

        static HatKey NewHat(Rarity r) => Registry.CreateUnique(HatManager.Instance.Rng, r);

        [Fact]
        public void BuyingAHatAndAKeySpendsTheGroupsCredits()
        {
            var booth = OpenShop(5000);
            Assert.IsType<RenderTexture>(Object.FindObjectsOfType<RawImage>().Single(r => r.name == "portrait").texture);
            Assert.Contains(Object.FindObjectsOfType<VendorRig>(), r => r.name == "HatHunt_Vendor_" + Vendors.Def.Key && r.transform.position.y > 8000f);

            var item = Economy.Stock[0];
            // A single press must not buy; only the held Space in HoldSpace completes the
            // purchase.
            Host.Run("press Space");
            Assert.False(item.Sold);
            HoldSpace();
            Assert.True(item.Sold);
            // Credits drop by exactly the item's price (a price of 300 leaves 4700), and the hat
            // appears within 4 units of the booth.
            Assert.Equal(5000 - item.Price, Credits);
            Assert.Contains(Object.FindObjectsOfType<HatItem>(), h => h.Key.Equals(item.Key)
                && Vector3.Distance(h.transform.position, booth.transform.position) < 4f);

            Host.Run("press A");
            HoldSpace();
            // After A is pressed, a held Space buys a key, taking KeyPrice on top of the hat's
            // price.
            Assert.Equal(5000 - item.Price - Economy.KeyPrice, Credits);
            Assert.Contains(Object.FindObjectsOfType<KeyItem>(), k => Vector3.Distance(k.transform.position, booth.transform.position) < 4f);
            Assert.Contains(ShopSfx.Tick, Played());
            Assert.Contains(ShopSfx.Buy, Played());
            Host.Run("press Escape");
            Host.Run("takeoff");
        }

        [Fact]
        public void TooFewCreditsIsDeniedAndBuysNothing()
        {
            OpenShop(0);
            HoldSpace();
            Assert.False(Economy.Stock[0].Sold);
            Assert.Equal(0, Credits);
            Assert.Contains(ShopSfx.Deny, Played());
            Assert.Equal("Not enough credits.", Economy.RequestBuy(-1));
            Host.Run("press Escape");
            Host.Run("takeoff");
        }

        [Fact]
        public void SellingAHatPaysForItAndShelvesItOnlyOnce()
        {
            var k = NewHat(Rarity.Rare);
            OpenShop(100, k);
            // With the shop open, E and then a held Space sell the only hat.
            Host.Run("press E");
            HoldSpace();
            Assert.DoesNotContain(k, Collection.Hats);
            Assert.Equal(100 + Economy.SellPrice(k), Credits);
            // The sold hat goes back on the shelf as a pre-owned, unsold stock entry.
            Assert.Contains(Economy.Stock, it => it.PreOwned && it.Key.Equals(k) && !it.Sold);

            // Adding the same key again and selling must be refused with an already sold message,
            // leaving the hat and the credits as they were.
            Collection.Add(k);
            HoldSpace();
            Assert.Contains("already sold", Economy.LastResult);
            Assert.Contains(k, Collection.Hats);
            Assert.Equal(100 + Economy.SellPrice(k), Credits);
            Host.Run("press Escape");
            Host.Run("takeoff");
        }

        [Fact]
        public void TradeUpTakesFiveHatsOfARarityForOneOfTheNext()
        {
            var four = Enumerable.Range(0, 4).Select(_ => NewHat(Rarity.Common)).ToArray();
            OpenShop(0, four);
            // Four commons are one short, so the trade is denied and the collection stays the
            // same.
            Host.Run("press Q");
            HoldSpace();
            Assert.Equal(four, Collection.Hats);
            Assert.Contains(ShopSfx.Deny, Played());

            Collection.Add(NewHat(Rarity.Common));
            HoldSpace();
            // With five, all of them go and a single Uncommon is left in their place.
            Assert.Equal(Rarity.Uncommon, Assert.Single(Collection.Hats).Rarity);
            Host.Run("press Escape");
            Host.Run("takeoff");
        }

        [Fact]
        public void BoothEventsPriceTheDaysStockAsAnnounced()
        {
            Host.Run("takeoff");
            // A fixed vendor is set for the loop and put back to Random afterwards.
            Host.Run("set Shady booth/Vendor = Dave");
            var seen = new HashSet<Economy.BoothEvent>();
            try
            {
                // Up to 150 days are simulated, each one bumping daysSpent and restocking, until
                // five distinct events have shown up; the final assert fails if fewer appear.
                for (int day = 0; day < 150 && seen.Count < 5; day++)
                {
                    StartOfRound.Instance.gameStats.daysSpent++;
                    Economy.Host_PrepareStock();
                    var stock = Economy.Stock;
                    var last = stock[stock.Count - 1];
                    seen.Add(Economy.Event);
                    switch (Economy.Event)
                    {
                        case Economy.BoothEvent.FlashSale:
                            // A flash sale cuts exactly one item to about half: with a list price
                            // of 300, prices from 148 to 152 pass, because twice the price minus
                            // 300 stays within 5.
                            var cut = Assert.Single(stock, i => i.Discounted);
                            Assert.InRange(cut.Price * 2 - cut.ListPrice, -5, 5);
                            break;
                        case Economy.BoothEvent.Haggle:
                            // A haggle puts every item near 80%: a list price of 200 allows prices
                            // from 157.5 to 162.5.
                            Assert.All(stock, i => Assert.InRange(i.Price - i.ListPrice * 0.8f, -2.5f, 2.5f));
                            break;
                        case Economy.BoothEvent.Deal:
                            // A deal shows the last item as Legendary and discounted; it is a scam
                            // exactly when its real rarity is Uncommon or lower.
                            Assert.Equal(Rarity.Legendary, last.Display.Rarity);
                            Assert.True(last.Discounted);
                            Assert.Equal(last.Scam, last.Key.Rarity <= Rarity.Uncommon);
                            break;
                        case Economy.BoothEvent.Mystery:
                            Assert.True(last.Mystery);
                            break;
                        default:
                            // Any other event must leave the stock with no discounts and no
                            // mystery items.
                            Assert.DoesNotContain(stock, i => i.Discounted || i.Mystery);
                            break;
                    }
                }
                Assert.Equal(5, seen.Count);
            }
            finally { Host.Run("set Shady booth/Vendor = Random"); }
        }
    }
}
