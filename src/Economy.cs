/*
 * Runs a host-authoritative hat economy of bonus drops, crates, trade-ups and a vendor booth, over
 * custom network messages. On a client, each Request method checks its inputs locally, records one
 * pending request with a ten-second timeout and sends a message to the host. The host's Host_On
 * handlers check the request again, spend or add the shared group credits on the Terminal, and
 * spawn or give hats. They answer with grant, notice, sell-ok or stock messages, which the
 * Client_On handlers apply to the local Collection and which clear the pending state. The booth's
 * daily stock lives in the static Stock list. Host_EnsureStock rebuilds it lazily when the day
 * changes, StockPayload serializes it, and clients overwrite their copy in Client_OnStock, so slot
 * numbers always refer to the latest broadcast. ResetSession clears stock, pending state and the
 * set of sold hats.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using GameNetcodeStuff;
using UnityEngine;
using Unity.Netcode;

namespace HatHunt
{
    // =========================================================================
    // Rarer-hat economy and vendors.
    //
    //  - Keys and crates are granted by the host as bonus drops. A crate is
    //    opened with a Hat Key: Scavenger, Otaku, Wig or Golden.
    //  - Several hats of one rarity can be traded up for one of the next rarity.
    //  - A vendor booth sells a daily stock of hats and keys and buys hats back.
    //    Booth events: FLASH SALE, MYSTERY ITEM (wrapped until bought),
    //    DEAL OF THE CENTURY (not always genuine) or GOOD MOOD (20% off).
    //    Hats sold to the vendor go back on the shelf as pre-owned stock.
    // The host builds the stock once per day and sends it to every client.
    // Everything is host-run and relies on the base game's credit sync.
    // =========================================================================
    public static class Economy
    {
        /// <summary>
        /// The byte values go out as a single byte in the stock payload and are cast back on
        /// clients, so this numbering is part of the message format.
        /// </summary>
        public enum BoothEvent : byte { None = 0, FlashSale = 1, Mystery = 2, Deal = 3, Haggle = 4 }

        /// <summary>
        /// One shelf slot. Price is what the buyer pays and ListPrice is the price before any event
        /// discount. A bought slot is only marked Sold and stays in the list, so the slot numbers
        /// of the other items don't shift.
        /// </summary>
        public class StoreItem
        {
            public HatKey Key;
            public HatKey? Shown;       // what is displayed (scam shows a fake Legendary)
            public int Price;
            public int ListPrice;
            public bool Sold;
            public bool Mystery;
            public bool Scam;
            public bool PreOwned;
            /// <summary>
            /// Display is what StockPayload sends and what RequestBuy and Host_OnBuy compare. For a
            /// scam deal it is the fake Legendary key; for every other item it is the real key.
            /// </summary>
            public HatKey Display => Shown ?? Key;
            /// <summary>
            /// True only after an event has lowered Price below ListPrice, e.g. a flash sale that
            /// takes ListPrice 200 down to Price 100.
            /// </summary>
            public bool Discounted => ListPrice > Price;
        }

        public static BoothEvent Event = BoothEvent.None;

        /// <summary>
        /// -1 never equals a day count, which is 0 or more, so the first Host_EnsureStock after
        /// startup or ResetSession always builds a fresh stock.
        /// </summary>
        public static int StockDay = -1;                 // host constructs it, clients copy it
        public static readonly List<StoreItem> Stock = new List<StoreItem>();
        /// <summary>
        /// Placeholder until the host computes the vendor's key price in Host_EnsureStock; clients
        /// overwrite it from each stock message.
        /// </summary>
        public static int KeyPrice = 60;
        /// <summary>
        /// Set to Time.time whenever a stock message arrives; starts well before any real time
        /// value.
        /// </summary>
        public static float LastStockAt = -100f;

        // Last host notice, and when it arrived.
        public static string LastResult;
        /// <summary>
        /// Time.time at which Client_OnNotice stored LastResult.
        /// </summary>
        public static float LastResultTime;

        /// <summary>
        /// Only one request can be in flight per client. Busy reports whether one is waiting and
        /// drops it after ten seconds without an answer.
        /// </summary>
        private enum Pending { None, Trade, Open, Buy, Sell }
        private static Pending pending = Pending.None;
        private static float pendingSince;
        /// <summary>
        /// Hats offered in the current trade-up. They leave the collection only when the host's
        /// TradeUp hat arrives (OnLocalHatResult), and any notice discards them.
        /// </summary>
        private static List<HatKey> pendingTrade = new List<HatKey>();
        /// <summary>
        /// Crate whose count OnLocalHatResult lowers, together with one key, when the crate's hat
        /// arrives.
        /// </summary>
        private static CrateType pendingCrate;
        /// <summary>
        /// Host-side record of hats the vendor has bought back. A hat can't be sold twice until a
        /// player buys it off the pre-owned shelf, or until ResetSession runs.
        /// </summary>
        private static readonly HashSet<HatKey> soldThisSession = new HashSet<HatKey>();
        /// <summary>
        /// Filled lazily by Credits so the scene isn't searched on every call.
        /// </summary>
        private static Terminal cachedTerminal;

        // -------------------------------------------------------------- crates
        public const int CrateTypeCount = 4;

        /// <summary>
        /// The three parallel crate arrays are indexed by the CrateType byte value, so their order
        /// must follow that enum; Client_OnGrant clamps the index before using them.
        /// </summary>
        public static readonly string[] CrateNames = { "Scavenger Crate", "Otaku Crate", "Wig Crate", "Golden Crate" };
        private static readonly string[] CrateHex = { "#C9A46B", "#FF7AB8", "#7FD6FF", "#FFD24A" };
        private static readonly string[] CrateBlurb = { "any hat or wig", "anime-inspired hats only", "wigs and hairstyles only", "Rare or better, guaranteed" };

        // Common / Uncommon / Rare / Epic / Legendary weights per crate.
        // Scavenger, Otaku and Wig share the same plain odds; Golden never rolls below Rare.
        // When a crate is opened, the player's fortune (HatManager.FortuneOf) is passed to HatGen.RollRarity.
        private static readonly float[][] CrateWeights =
        {
            new float[] { 45, 30, 16,  7, 2 }, // Scavenger
            new float[] { 45, 30, 16,  7, 2 }, // Otaku
            new float[] { 45, 30, 16,  7, 2 }, // Wig
            new float[] {  0,  0, 60, 30, 10 }, // Golden: always Rare+
        };

        /// <summary>
        /// Returns the shared row itself, so any change a caller makes alters the odds of every
        /// later roll for that crate.
        /// </summary>
        public static float[] Weights(CrateType t) => CrateWeights[(byte)t];

        // Returns a filter that keeps only themed hats, or null for the plain pool.
        public static Func<Hat, bool> ThemeFilter(CrateType t)
        {
            // Otaku keeps hats whose generated design has an anime base, and Wig keeps any hat
            // with a wig style. Registry.CreateUnique applies the filter while picking a hat.
            if (t == CrateType.Otaku) return h => h.Design.Anime != AnimeBase.None;
            if (t == CrateType.Wig) return h => h.Design.Wig != WigStyle.None;
            return null;
        }

        // -------------------------------------------------------- host: rolling
        // Host only: maybe award a bonus key or crate to a player.
        public static bool Host_TryDropExtra(int playerIdx, GrabbableObject item)
        {
            // One roll from 0 to 100 is split into consecutive bands: [0, keyChance) gives a key
            // and [keyChance, keyChance + crateChance) gives a crate. E.g. key 3 and crate 5: a
            // roll of 2 gives a key, 6 gives a crate and 9 gives nothing. Negative config values
            // clamp to 0, which switches that band off.
            var rng = HatManager.Instance.Rng;
            double roll = rng.NextDouble() * 100.0;
            double keyChance = Mathf.Max(0f, Plugin.CfgDropKey.Value);
            double crateChance = Mathf.Max(0f, Plugin.CfgDropCrate.Value);
            if (roll < keyChance) { Host_Grant(playerIdx, 0, 0, 1, 0); return true; }
            if (roll < keyChance + crateChance)
            {
                double r = rng.NextDouble() * 100.0;
                // A second roll picks the crate type: below 5 is Golden (5%), 5–25 Otaku (20%),
                // 25–45 Wig (20%) and the rest Scavenger (55%).
                CrateType t = r < 5 ? CrateType.Golden : r < 25 ? CrateType.Otaku : r < 45 ? CrateType.Wig : CrateType.Scavenger;
                // Kind 1 means crate and how 0 means found. The grant goes to every client: all of
                // them print the chat line, and only the owner adds the crate.
                Host_Grant(playerIdx, 1, (byte)t, 1, 0);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Message layout is player index, kind (0 key, 1 crate), crate byte, count and how (0
        /// found, 1 bought). Client_OnGrant reads the fields in this same order.
        /// </summary>
        private static void Host_Grant(int playerIdx, byte kind, byte crate, int count, byte how)
            => HatNet.ToAll(HatNet.MsgGrant, HatNet.Build(w => { w.Write(playerIdx); w.Write(kind); w.Write(crate); w.Write(count); w.Write(how); }));

        /// <summary>
        /// Goes only to the requester. On arrival Client_OnNotice ends any pending request, so each
        /// rejection path that sends one also frees the client right away instead of after the
        /// timeout.
        /// </summary>
        private static void Host_Notice(ulong client, string text)
            => HatNet.ToClient(HatNet.MsgNotice, client, HatNet.Build(w => w.Write(text)));

        // -------------------------------------------------------------- trade up
        public static void Host_OnTrade(ulong sender, byte[] data)
        {
            if (!HatNet.IsHost) return;
            var keys = new List<HatKey>();
            using (var r = HatNet.Reader(data))
            {
                int n = r.ReadInt32();
                // At most 20 keys are read whatever count was declared. Null keys are skipped, so
                // an incomplete list fails the count check below.
                for (int i = 0; i < n && i < 20; i++)
                {
                    var k = HatNet.ReadKey(r);
                    if (k != null) keys.Add(k.Value);
                }
            }
            // At least 2 whatever the config says; RequestTrade uses the same formula.
            int needed = Mathf.Max(2, Plugin.CfgTradeCount.Value);
            int idx = HatManager.PlayerIndexOf(sender);
            if (idx < 0) return;
            // Distinct rejects repeated hats: with needed 3, [A, A, B] has only 2 distinct keys
            // and is refused.
            if (keys.Count != needed || keys.Distinct().Count() != needed)
            { Host_Notice(sender, "Trade-up needs exactly " + needed + " different hats."); return; }
            Rarity tier = keys[0].Rarity;
            if (keys.Any(k => k.Rarity != tier)) { Host_Notice(sender, "All hats in a trade-up must be the same rarity."); return; }
            if (tier == Rarity.Legendary) { Host_Notice(sender, "Legendary is already the top rarity."); return; }

            // If most of the sacrificed hats share a theme, the new one stays in it.
            var hats = keys.Select(HatGen.Generate).ToList();
            Func<Hat, bool> filter = null;
            // A theme is kept only with a strict majority, count × 2 > needed. With needed 5,
            // three anime hats keep the Otaku theme; with needed 4, two are not enough (4 is not >
            // 4). Anime is checked first, so it wins when both qualify.
            if (hats.Count(h => h.Design.Anime != AnimeBase.None) * 2 > needed) filter = ThemeFilter(CrateType.Otaku);
            else if (hats.Count(h => h.Design.Wig != WigStyle.None) * 2 > needed) filter = ThemeFilter(CrateType.Wig);

            // The new hat is one tier up through the Rarity byte plus 1; Legendary was rejected
            // above, so the value stays in range. The TradeUp reason is what OnLocalHatResult
            // matches on the requester's side.
            var result = Registry.CreateUnique(HatManager.Instance.Rng, (Rarity)((byte)tier + 1), filter);
            HatManager.Instance.Host_GiveHat(idx, result, FoundReason.TradeUp);
        }

        // --------------------------------------------------------------- open
        public static void Host_OnOpen(ulong sender, byte[] data)
        {
            if (!HatNet.IsHost) return;
            CrateType t;
            // The crate byte is clamped to 0–3 so that CrateWeights and CrateNames indexing stays
            // in range.
            using (var r = HatNet.Reader(data)) t = (CrateType)Mathf.Clamp(r.ReadByte(), 0, CrateTypeCount - 1);
            int idx = HatManager.PlayerIndexOf(sender);
            if (idx < 0) return;
            var rng = HatManager.Instance.Rng;
            // The opener's fortune goes into the rarity roll along with the crate's weights.
            var fortune = HatManager.Instance.FortuneOf(idx);
            Rarity rarity = HatGen.RollRarity(rng, CrateWeights[(byte)t], fortune);
            var key = Registry.CreateUnique(rng, rarity, ThemeFilter(t));
            // The Crate reason lets the requester's OnLocalHatResult spend one key and one crate.
            HatManager.Instance.Host_GiveHat(idx, key, FoundReason.Crate, CrateNames[(byte)t]);
        }

        // ---------------------------------------------------------- booth: daily stock

        public static void Host_PrepareStock()
        {
            if (!HatNet.IsHost || HatManager.Instance == null) return;
            // Broadcasts only when a fresh stock was just built; otherwise clients already hold
            // the current one.
            if (Host_EnsureStock()) HatNet.ToAll(HatNet.MsgStock, StockPayload());
        }

        // Days spent in the current save (0 when there is no round yet).
        private static int CurrentDay()
        {
            var sr = StartOfRound.Instance;
            // daysSpent is the key that decides when the stock goes stale; it is 0 before any
            // round exists.
            return sr != null && sr.gameStats != null ? sr.gameStats.daysSpent : 0;
        }

        /// <summary>
        /// Searches the scene on every call; Credits keeps its own cached result.
        /// </summary>
        private static Terminal FindTerminal() => UnityEngine.Object.FindObjectOfType<Terminal>();

        public static string EventTitle(BoothEvent e)
        {
            switch (e)
            {
                case BoothEvent.FlashSale: return "FLASH SALE";
                case BoothEvent.Mystery: return "MYSTERY ITEM";
                case BoothEvent.Deal: return "DEAL OF THE CENTURY";
                case BoothEvent.Haggle: return "GOOD MOOD: 20% OFF";
                default: return null;
            }
        }

        public static string EventColor(BoothEvent e)
        {
            switch (e)
            {
                case BoothEvent.FlashSale: return "#FF5A4A";
                case BoothEvent.Mystery: return "#C58BFF";
                case BoothEvent.Deal: return "#FFB020";
                case BoothEvent.Haggle: return "#6CFF8E";
                default: return "#FFFFFF";
            }
        }

        // Builds today's stock if it isn't built yet: which vendor is at the booth today,
        // what they have for sale, and which event is running.
        // Returns true if the stock is new (someone must rebroadcast it).
        private static bool Host_EnsureStock()
        {
            // The stock is rebuilt when the day has changed or the list is empty, so an empty list
            // on the same day is rebuilt as well. The event is reset before the new roll.
            int day = CurrentDay();
            if (StockDay == day && Stock.Count > 0) return false;
            StockDay = day;
            Stock.Clear();
            Event = BoothEvent.None;

            var rng = HatManager.Instance.Rng;
            // The day's vendor is picked first, because its definition drives the key price, stock
            // size, odds and events below.
            Vendors.Current = Vendors.HostPick(rng);
            var v = Vendors.Def;

            // The configured price (at least 1) is multiplied by the vendor's KeyMul and rounded,
            // with a floor of 1; e.g. 60 × 0.85 = 51.
            KeyPrice = Mathf.Max(1, Mathf.RoundToInt(Mathf.Max(1, Plugin.CfgKeyPrice.Value) * v.KeyMul));

            // Stock size is clamped to 1–12; e.g. config 6 plus ExtraStock 2 gives 8 slots.
            int size = Mathf.Clamp(Plugin.CfgStoreSize.Value + v.ExtraStock, 1, 12);
            for (int i = 0; i < size; i++)
            {
                // Fortune 0 here, so shop stock doesn't depend on any player's luck.
                Rarity r = HatGen.RollRarity(rng, v.Weights, 0f);
                Func<Hat, bool> theme;
                // A vendor with no theme shares puts an Otaku hat in slot 0, a Wig hat in slot 1
                // and plain hats after that. Otherwise one roll per slot picks the theme: with
                // AnimeShare 0.3 and WigShare 0.2, a roll of 0.4 gives Wig and 0.6 gives plain.
                if (v.AnimeShare <= 0 && v.WigShare <= 0)
                    theme = i == 0 ? ThemeFilter(CrateType.Otaku) : i == 1 ? ThemeFilter(CrateType.Wig) : null;
                else
                {
                    double roll = rng.NextDouble();
                    theme = roll < v.AnimeShare ? ThemeFilter(CrateType.Otaku) : roll < v.AnimeShare + v.WigShare ? ThemeFilter(CrateType.Wig) : null;
                }
                var key = Registry.CreateUnique(rng, r, theme);
                int price = VendorPrice(key, rng);
                Stock.Add(new StoreItem { Key = key, Price = price, ListPrice = price });
            }
            // Sorted by rarity, cheapest tier first, before any event adds items and before the
            // broadcast, so the slot numbers clients see are fixed from then on.
            Stock.Sort((a, b) => a.Key.Rarity.CompareTo(b.Key.Rarity));

            // A characterful vendor always runs a mystery hat; otherwise a normal event roll.
            if (Plugin.CfgBoothEvents.Value || v.MysteryBias >= 1f) Host_RollEvent(rng, v);

            Plugin.Log.LogInfo("HatHunt: " + v.Name + " runs the booth on day " + day + " (" + Stock.Count + " items, event " + Event + ")");
            return true;
        }

        /// <summary>
        /// Rounds to the nearest multiple of 5 with a floor of 5; e.g. 123 → 24.6 → 25 → 125.
        /// </summary>
        private static int Round5(float v) => Mathf.Max(5, Mathf.RoundToInt(v / 5f) * 5);

        private static int VendorPrice(HatKey k, System.Random rng)
        {
            var v = Vendors.Def;
            // The wobble covers [1 − spread/2, 1 + spread/2); e.g. a spread of 0.4 gives 0.8 to
            // 1.2.
            float wobble = 1f - v.PriceSpread * 0.5f + (float)rng.NextDouble() * v.PriceSpread;
            int[] prices = { Plugin.CfgPriceCommon.Value, Plugin.CfgPriceUncommon.Value, Plugin.CfgPriceRare.Value, Plugin.CfgPriceEpic.Value, Plugin.CfgPriceLegendary.Value };
            // E.g. Rare base 100, PriceMul 1.2 and wobble 0.9: 108 / 5 = 21.6 → 22 → 110. Unlike
            // Round5, the floor here is 1, not 5.
            return Mathf.Max(1, Mathf.RoundToInt(prices[(byte)k.Rarity] * v.PriceMul * wobble / 5f) * 5);
        }

        // At most one rolled event per day; a vendor with a full mystery bias always adds a mystery hat.
        private static void Host_RollEvent(System.Random rng, VendorDef v)
        {
            // A characterful vendor always brings a mystery hat; rolled events still add to it.
            bool mysteryFree = false;
            if (v.MysteryBias >= 1f)
            {
                // The vendor's own mystery hat uses 38/38/24 odds over Rare, Epic and Legendary,
                // so it is never Common or Uncommon.
                Host_AddMystery(rng, new float[] { 0, 0, 38, 38, 24 });
                mysteryFree = true;
                // With events switched off, or on a coin flip, the free mystery hat is the only
                // event that day.
                if (!Plugin.CfgBoothEvents.Value || rng.NextDouble() < 0.5) return; // else: plus a roll below
            }

            double pick = rng.NextDouble();
            // EventChance is the chance of any rolled event; e.g. 0.6 goes on only when pick ≥
            // 0.4.
            if (pick < 1.0 - v.EventChance) return;

            pick = rng.NextDouble();
            double flash = 0.33, mystery = 0.27 + v.MysteryBias, deal = 0.20, haggle = 0.20 + v.HaggleBias;
            if (mysteryFree) mystery = 0; // the vendor's own mystery counts as one
            double total = flash + mystery + deal + haggle;
            // Pick is scaled to the weight total. With both biases 0 the total is 1.0. After a
            // free mystery, mystery drops to 0 and the total to 0.73, so a second mystery can't be
            // rolled.
            pick *= total;

            if (pick < flash)
            {
                Event = BoothEvent.FlashSale;
                // Halves one random slot's list price, and that slot may be the free mystery item.
                // Event then reads FlashSale even though the mystery hat stays on the shelf.
                var item = Stock[rng.Next(Stock.Count)];
                item.Price = Round5(item.ListPrice * 0.5f);
                return;
            }
            if (pick < flash + mystery) { Host_AddMystery(rng, new float[] { 0, 0, 55, 33, 12 }); return; } // a piece of the vendor's best kit
            if (pick < flash + mystery + deal)
            {
                Event = BoothEvent.Deal;
                // The deal's list price is the Legendary config price times PriceMul, at least 5,
                // and it sells for 55% of that; e.g. 1000 → 550.
                int listed = Mathf.Max(5, Mathf.RoundToInt(Plugin.CfgPriceLegendary.Value * v.PriceMul));
                var dealItem = new StoreItem { Price = Round5(listed * 0.55f), ListPrice = listed };
                // DealReal is the chance that the deal really is Legendary.
                if (rng.NextDouble() < v.DealReal)
                    dealItem.Key = Registry.CreateUnique(rng, Rarity.Legendary); // genuinely legendary
                else
                {
                    // The classic switcheroo: custom wrap says "Legendary", contents are mediocre.
                    dealItem.Scam = true;
                    // The real contents are Common 70% of the time, otherwise Uncommon.
                    dealItem.Key = Registry.CreateUnique(rng, rng.NextDouble() < 0.7 ? Rarity.Common : Rarity.Uncommon);
                    // The shown key has a random seed, Legendary rarity and a serial close to
                    // Registry.NextSerial. Only Display is sent and the Scam flag is not in the
                    // payload, so clients can't tell the deal is fake.
                    dealItem.Shown = new HatKey(rng.Next(int.MinValue, int.MaxValue), Rarity.Legendary, Registry.NextSerial + rng.Next(0, 3));
                }
                Stock.Add(dealItem);
                return;
            }
            // Good-mood day: everything 20% off.
            Event = BoothEvent.Haggle;
            // Every price is recomputed from ListPrice, e.g. 250 → 200, including any mystery slot
            // already on the shelf.
            foreach (var it in Stock) it.Price = Round5(it.ListPrice * 0.8f);
        }

        private static void Host_AddMystery(System.Random rng, float[] weights)
        {
            // Event is set to Mystery even for the vendor's free mystery hat; a later flash sale
            // or good-mood roll overwrites it.
            Event = BoothEvent.Mystery;
            Rarity r = HatGen.RollRarity(rng, weights, 0f);
            var key = Registry.CreateUnique(rng, r);
            // The price is 240–300 before PriceMul, whatever the rarity; e.g. 270 × 1.1 = 297 →
            // 59.4 → 59 → 295.
            int price = Round5((240 + (float)rng.NextDouble() * 60) * Vendors.Def.PriceMul);
            Stock.Add(new StoreItem { Key = key, Price = price, ListPrice = price, Mystery = true });
        }

        // Plain price without the vendor's markup.
        private static int PriceOf(HatKey k, System.Random rng)
        {
            int[] prices = { Plugin.CfgPriceCommon.Value, Plugin.CfgPriceUncommon.Value, Plugin.CfgPriceRare.Value, Plugin.CfgPriceEpic.Value, Plugin.CfgPriceLegendary.Value };
            // The wobble is 0.85–1.15, and the result is rounded to a multiple of 5 with a floor
            // of 1.
            float wobble = 0.85f + (float)rng.NextDouble() * 0.3f;
            return Mathf.Max(1, Mathf.RoundToInt(prices[(byte)k.Rarity] * wobble / 5f) * 5);
        }

        /// <summary>
        /// Layout: day, key price, event byte, item count, then per item a key, price, list price
        /// and the sold, mystery and pre-owned flags, with the vendor byte last. Client_OnStock
        /// reads the fields in this order.
        /// </summary>
        private static byte[] StockPayload() => HatNet.Build(w =>
        {
            w.Write(StockDay);
            w.Write(KeyPrice);
            w.Write((byte)Event);
            w.Write(Stock.Count);
            foreach (var it in Stock)
            {
                if (it.Mystery)
                    HatNet.WriteKey(w, null); // hide the wrapped hat until bought
                else
                    HatNet.WriteKey(w, it.Display);
                w.Write(it.Price); w.Write(it.ListPrice); w.Write(it.Sold); w.Write(it.Mystery); w.Write(it.PreOwned);
            }
            w.Write((byte)Vendors.Current);
        });

        public static void Host_SendStock(ulong client)
        {
            if (!HatNet.IsHost) return;
            // New stock goes to everyone, so no one keeps yesterday's stock and slot numbers.
            if (Host_EnsureStock()) HatNet.ToAll(HatNet.MsgStock, StockPayload());
            else HatNet.ToClient(HatNet.MsgStock, client, StockPayload());
        }

        // -------------------------------------------------------------- buying
        public static void Host_OnBuy(ulong sender, byte[] data)
        {
            if (!HatNet.IsHost) return;
            int slot; int count; Vector3? dropPos = null; HatKey? seen = null;
            using (var r = HatNet.Reader(data))
            {
                // Buy message: slot, count, an optional flag with x/y/z drop position, then an
                // optional expected display key. Each trailing field is read only if bytes remain.
                slot = r.ReadInt32(); count = r.ReadInt32();
                if (r.BaseStream.Position < r.BaseStream.Length && r.ReadBoolean())
                    dropPos = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                if (r.BaseStream.Position < r.BaseStream.Length) seen = HatNet.ReadKey(r);
            }
            int idx = HatManager.PlayerIndexOf(sender);
            if (idx < 0) return;
            if (!CanShop()) { Host_Notice(sender, "The booth is only open at the Company."); return; }

            Host_EnsureStock();
            var t = FindTerminal();
            if (t == null) { Host_Notice(sender, "Terminal not found."); return; }

            int cost;
            if (slot < 0)
            {
                // buying a key: the (possibly vendor-discounted) key price
                count = Mathf.Clamp(count, 1, 20);
                cost = KeyPrice * count;
            }
            else
            {
                if (slot >= Stock.Count) { Host_Notice(sender, "No such store item."); return; }
                // A rejected purchase also rebroadcasts the stock, so the buyer's outdated copy
                // gets replaced.
                if (Stock[slot].Sold) { Host_Notice(sender, "Sorry, that one just sold."); HatNet.ToAll(HatNet.MsgStock, StockPayload()); return; }
                // The expected key catches slot numbers that moved between broadcasts, e.g. after
                // Host_OnSell removed old pre-owned slots. Mystery slots are skipped because
                // clients only ever saw them without a key.
                if (seen != null && !Stock[slot].Mystery && !Stock[slot].Display.Equals(seen.Value))
                { Host_Notice(sender, "The stock just changed - take another look."); HatNet.ToAll(HatNet.MsgStock, StockPayload()); return; }
                cost = Stock[slot].Price;
            }
            if (t.groupCredits < cost) { Host_Notice(sender, "Not enough credits (" + cost + " needed, you have " + t.groupCredits + ")."); return; }

            t.groupCredits -= cost;
            // The RPC pushes the new total to clients; if it throws, the host has still deducted
            // the cost and the failure is only logged.
            try { t.SyncGroupCreditsClientRpc(t.groupCredits, t.numberOfItemsInDropship); }
            catch (Exception e) { Plugin.Log.LogWarning("Credit sync failed: " + e.Message); }

            // Drops in front of the booth, or where the buyer asked if they are standing close to it.
            Vector3 drop = WorldLoot.BoothDropPoint(idx);
            var buyer = StartOfRound.Instance != null && idx < StartOfRound.Instance.allPlayerScripts.Length
                ? StartOfRound.Instance.allPlayerScripts[idx] : null;
            // The client's drop point is used only within 8 units of the buyer (64 = 8²).
            if (dropPos.HasValue && buyer != null && (dropPos.Value - buyer.transform.position).sqrMagnitude < 64f) drop = dropPos.Value;

            if (slot < 0)
            {
                // If no world key can be spawned, a Hat Key is granted directly with how 1, which
                // clients show as bought.
                if (WorldLoot.Host_SpawnVanillaKey(drop, false) == null) Host_Grant(idx, 0, 0, 1, 1);
                HatNet.ToAll(HatNet.MsgChat, HatNet.Build(w => w.Write("<color=#FFD54A>" + HatManager.PlayerName(idx) + "</color> bought a key from " + Vendors.Def.Name + ".")));
                HatNet.ToClient(HatNet.MsgNotice, sender, HatNet.Build(w => w.Write(Vendors.Def.Name + " slides a key across the counter.")));
            }
            else
            {
                var item = Stock[slot];
                // Marked, not removed, so that the slot numbers of the other items stay valid.
                item.Sold = true;
                // The hat leaves soldThisSession once bought from the shelf, so it can be sold
                // back again.
                if (item.PreOwned) soldThisSession.Remove(item.Key); // back in the vendor's hands
                HatKey k = item.Key;
                var hatObj = HatGen.Generate(k);
                string who = "<color=#FFD54A>" + HatManager.PlayerName(idx) + "</color>";
                string label = "<color=" + HatGen.RarityHex(k.Rarity) + ">[" + k.Rarity + "]</color> " + hatObj.RichName();
                bool spawned = WorldLoot.Host_SpawnHat(k, drop, false) != null;
                // If the hat can't be placed in the world it is given straight to the buyer, and
                // the chat and notice below are skipped.
                if (!spawned) HatManager.Instance.Host_GiveHat(idx, k, FoundReason.Store);

                string chat; string mine;
                if (item.Scam)
                {
                    chat = who + " bought the '" + Rarity.Legendary + "' deal of the century... it's a " + label + ". " + Vendors.Def.Name + " won't make eye contact.";
                    mine = "Wait... that's not the hat that was on the counter. No refunds.";
                }
                else if (item.Mystery)
                {
                    chat = who + " unwrapped " + Vendors.Def.Name + "'s mystery hat: " + label + "!";
                    mine = "You pull the tarp off: " + label + ". It's in front of the booth.";
                }
                else
                {
                    chat = who + " bought a " + label + " from " + Vendors.Def.Name + ".";
                    mine = "Sold. It's on the ground in front of the booth - pick it up and put it on.";
                }
                if (spawned)
                {
                    HatNet.ToAll(HatNet.MsgChat, HatNet.Build(w => w.Write(chat)));
                    // On arrival this notice also ends the buyer's pending request through
                    // Client_OnNotice.
                    HatNet.ToClient(HatNet.MsgNotice, sender, HatNet.Build(w => w.Write(mine)));
                }
                HatNet.ToAll(HatNet.MsgStock, StockPayload());
            }
        }

        // ------------------------------------------------------------- selling
        // Rarity base price times the vendor's sell rate, with a small per-hat wobble so it isn't flat.
        public static int SellPrice(HatKey k)
        {
            int[] prices = { Plugin.CfgPriceCommon.Value, Plugin.CfgPriceUncommon.Value, Plugin.CfgPriceRare.Value, Plugin.CfgPriceEpic.Value, Plugin.CfgPriceLegendary.Value };
            // The wobble comes from the seed's low 16 bits, giving 0.9–1.1, so a given hat always
            // gets the same quote; e.g. base 400, SellMul 0.5 and wobble 1.0 give 200.
            float wobble = 0.9f + 0.2f * ((k.Seed & 0xFFFF) / 65535f);
            return Round5(prices[(byte)k.Rarity] * Vendors.Def.SellMul * wobble);
        }

        public static void Host_OnSell(ulong sender, byte[] data)
        {
            if (!HatNet.IsHost) return;
            HatKey? k;
            using (var r = HatNet.Reader(data)) k = HatNet.ReadKey(r);
            int idx = HatManager.PlayerIndexOf(sender);
            if (k == null || idx < 0) return;
            if (!CanShop()) { Host_Notice(sender, "The booth is only open at the Company."); return; }
            var hk = k.Value;
            // Each hat can be sold only once per session.
            if (soldThisSession.Contains(hk)) { Host_Notice(sender, "\"You already sold me that one.\""); return; }
            var t = FindTerminal();
            if (t == null) { Host_Notice(sender, "Terminal not found."); return; }

            Host_EnsureStock(); // today's stock must exist before the hat is added to it
            // Recorded before any credits are paid out.
            soldThisSession.Add(hk);
            int price = SellPrice(hk);
            t.groupCredits += price;
            try { t.SyncGroupCreditsClientRpc(t.groupCredits, t.numberOfItemsInDropship); }
            catch (Exception e) { Plugin.Log.LogWarning("Credit sync failed: " + e.Message); }

            // It goes on a price-marked slot so it can go home with someone else later.
            // Keep only a few unsold pre-owned slots on the shelf.
            var rng = HatManager.Instance.Rng;
            int poCount = 0;
            // Walks from the newest end counting unsold pre-owned slots and removes the sixth and
            // any older ones, so at most six remain after the new slot is added. Removing slots
            // shifts later slot numbers, which is why buy requests carry the expected key.
            for (int i = Stock.Count - 1; i >= 0; i--)
                if (Stock[i].PreOwned && !Stock[i].Sold) { poCount++; if (poCount >= 6) Stock.RemoveAt(i); }
            // Resale uses the vendor's buying price with a fresh random wobble, not the amount
            // just paid out.
            int resalePrice = VendorPrice(hk, rng); // resale at the vendor's rates
            Stock.Add(new StoreItem { Key = hk, Price = resalePrice, ListPrice = resalePrice, PreOwned = true });
            HatNet.ToAll(HatNet.MsgStock, StockPayload());

            var hat = HatGen.Generate(hk);
            string who = "<color=#FFD54A>" + HatManager.PlayerName(idx) + "</color>";
            HatNet.ToAll(HatNet.MsgChat, HatNet.Build(w => w.Write(who + " sold a <color=" + HatGen.RarityHex(hk.Rarity) + ">[" + hk.Rarity + "]</color> " + hat.RichName() + " to " + Vendors.Def.Name + " for $" + price + ".")));
            // Goes only to the seller, carrying the key and price that Client_OnSellOk uses to
            // remove the hat.
            HatNet.ToClient(HatNet.MsgSellOk, sender, HatNet.Build(w => { HatNet.WriteKey(w, hk); w.Write(price); }));
        }

        // ---------------------------------------------------------- client: request
        public static string RequestSell(HatKey k)
        {
            // Returns null once the request has been sent, otherwise the message to show; the host
            // repeats these checks.
            if (Busy) return "Hang on... (waiting for the host)";
            if (!HatNet.Online) return "You need to be in a lobby.";
            if (!CanShop()) return "The booth only trades at the Company.";
            if (!Collection.Hats.Contains(k)) return "You don't have that hat any more.";
            SetPending(Pending.Sell);
            HatNet.ToHost(HatNet.MsgSell, HatNet.Build(w => HatNet.WriteKey(w, k)));
            return null;
        }

        // ------------------------------------------------------- client: responses
        public static void Client_OnSellOk(byte[] data)
        {
            HatKey? k; int price;
            using (var r = HatNet.Reader(data)) { k = HatNet.ReadKey(r); price = r.ReadInt32(); }
            // Clears the pending state only if it was a sale.
            if (pending == Pending.Sell) pending = Pending.None;
            if (k == null) return;
            var hat = HatGen.Generate(k.Value);
            // Checked before removal, because RemoveAll changes what is equipped. Equip then
            // reapplies whichever index the collection now reports.
            bool wasEquipped = Collection.Equipped != null && Collection.Equipped.Value.Equals(k.Value);
            Collection.RemoveAll(new List<HatKey> { k.Value });
            if (HatManager.Instance != null) HatManager.Instance.Equip(Collection.EquippedIndex);
            string msg = "Sold " + hat.RichName() + " for <color=#FFD54A>$" + price + "</color>." + (wasEquipped ? " (You were wearing it.)" : "");
            if (ShopWindow.IsOpen) ShopWindow.OnNotice(msg);
            else HatInteraction.Flash(msg, 3f);
            RefreshTerminalIfOpen();
        }

        public static void Client_OnStock(byte[] data)
        {
            LastStockAt = Time.time;
            // The host already holds the authoritative Stock, so it skips parsing its own
            // broadcast and only redraws.
            if (HatNet.IsHost) { RefreshTerminalIfOpen(); return; }
            using (var r = HatNet.Reader(data))
            {
                StockDay = r.ReadInt32();
                KeyPrice = r.ReadInt32();
                Event = (BoothEvent)r.ReadByte();
                int n = r.ReadInt32();
                Stock.Clear();
                for (int i = 0; i < n; i++)
                {
                    var k = HatNet.ReadKey(r);
                    int price = r.ReadInt32();
                    int list = r.ReadInt32();
                    bool sold = r.ReadBoolean();
                    bool mystery = r.ReadBoolean();
                    bool pre = r.ReadBoolean();
                    // Rows without a key are kept only for mystery slots, which store a default
                    // key in its place.
                    if (k != null || mystery) Stock.Add(new StoreItem { Key = k ?? default, Price = price, ListPrice = list, Sold = sold, Mystery = mystery, PreOwned = pre });
                }
                if (r.BaseStream.Position < r.BaseStream.Length)
                {
                    int vid = r.ReadByte();
                    // The vendor byte is optional and is ignored when it is outside Vendors.All.
                    if (vid < Vendors.All.Length) Vendors.Current = (VendorId)vid;
                }
            }
            RefreshTerminalIfOpen();
        }

        public static void Client_OnGrant(byte[] data)
        {
            int playerIdx; byte kind; byte crate; int count; byte how;
            using (var r = HatNet.Reader(data)) { playerIdx = r.ReadInt32(); kind = r.ReadByte(); crate = r.ReadByte(); count = r.ReadInt32(); how = r.ReadByte(); }
            // The crate byte is clamped before the crate arrays are indexed.
            crate = (byte)Mathf.Clamp(crate, 0, CrateTypeCount - 1);

            // E.g. kind 0 with count 3 reads "3 Hat Keys"; a crate is always "a" crate, whatever
            // the count.
            string what = kind == 0 ? (count > 1 ? (count + " Hat Keys") : "a Hat Key") : ("a <color=" + CrateHex[crate] + ">" + CrateNames[crate] + "</color>");
            HatManager.ChatPublic("<color=#FFD54A>" + HatManager.PlayerName(playerIdx) + "</color> " + (how == 1 ? "bought " : "found ") + what + "!");

            // Every client prints the chat line; only the owner changes its collection.
            if (!HatManager.IsLocalIndex(playerIdx)) return;
            if (kind == 0)
            {
                Collection.Keys += count;
                // A bought key also ends a pending buy.
                if (how == 1 && pending == Pending.Buy) pending = Pending.None;
                HatManager.TipPublic(how == 1 ? "Purchased!" : "You found a Hat Key!", "Keys: " + Collection.Keys + "\nUse it at the terminal: hats open");
            }
            else
            {
                Collection.Crates[crate] += count;
                HatManager.TipPublic("You found a " + CrateNames[crate] + "!", "Contains " + CrateBlurb[crate] + ".\nNeeds a Hat Key. Terminal: hats crates");
            }
            Collection.Save();
            HatManager.PlayJingle();
            RefreshTerminalIfOpen();
        }

        public static void Client_OnNotice(byte[] data)
        {
            string text;
            using (var r = HatNet.Reader(data)) text = r.ReadString();
            // Any notice ends any pending request and discards the pending trade, including the
            // success notices Host_OnBuy sends.
            pending = Pending.None;
            pendingTrade.Clear();
            if (ShopWindow.IsOpen) ShopWindow.OnNotice(text);
            else
            {
                HatManager.TipPublic("Hat Hunt", text);
                HatInteraction.Flash(text, 3f);
            }
            LastResult = "<color=#FF7B7B>" + text + "</color>";
            LastResultTime = Time.time;
            RefreshTerminalIfOpen();
        }

        public static void OnLocalHatResult(FoundReason reason)
        {
            if (reason == FoundReason.TradeUp && pending == Pending.Trade)
            {
                // The offered hats are removed only now that the new hat has arrived; re-equipping
                // follows because the indices may have shifted.
                Collection.RemoveAll(pendingTrade);
                pendingTrade.Clear();
                pending = Pending.None;
                HatManager.Instance.Equip(Collection.EquippedIndex);
            }
            else if (reason == FoundReason.Crate && pending == Pending.Open)
            {
                // Spends one key and one of the pending crate type, each floored at 0.
                Collection.Keys = Math.Max(0, Collection.Keys - 1);
                Collection.Crates[(byte)pendingCrate] = Math.Max(0, Collection.Crates[(byte)pendingCrate] - 1);
                Collection.Save();
                pending = Pending.None;
            }
            else if (reason == FoundReason.Store && pending == Pending.Buy)
            {
                pending = Pending.None;
            }
        }

        // -------------------------------------------------------------- refresh
        public static void RefreshTerminalIfOpen() => TerminalMenu.Redraw();

        // ------------------------------------------------------- client requests
        public static string RequestTrade(List<HatKey> chosen)
        {
            // Same formula as Host_OnTrade, so the local check and the host agree.
            int needed = Mathf.Max(2, Plugin.CfgTradeCount.Value);
            if (Busy) return "Waiting for the host to answer your last request...";
            if (!HatNet.Online) return "You need to be in a lobby.";
            if (chosen.Count != needed) return "Pick exactly " + needed + " hats.";
            Rarity tier = chosen[0].Rarity;
            if (chosen.Any(k => k.Rarity != tier)) return "All hats must be the same rarity.";
            if (tier == Rarity.Legendary) return "Legendary is already the top rarity.";
            // A copy, so later edits to the caller's list don't change what gets removed.
            pendingTrade = new List<HatKey>(chosen);
            SetPending(Pending.Trade);
            HatNet.ToHost(HatNet.MsgTrade, HatNet.Build(w => { w.Write(chosen.Count); foreach (var k in chosen) HatNet.WriteKey(w, k); }));
            return null;
        }

        // Convenience for the standalone screen: pick any owned hats of the chosen rarity
        // (skipping the equipped one), up to the required count.
        public static List<HatKey> AutoPick(Rarity r)
        {
            int needed = Mathf.Max(2, Plugin.CfgTradeCount.Value);
            var pick = new List<HatKey>();
            // Skips the equipped hat by index. Fewer than needed may come back, and RequestTrade
            // then refuses the list.
            for (int i = 0; i < Collection.Hats.Count && pick.Count < needed; i++)
                if (Collection.Hats[i].Rarity == r && i != Collection.EquippedIndex) pick.Add(Collection.Hats[i]);
            return pick;
        }

        public static string RequestOpen(CrateType t)
        {
            if (Busy) return "Waiting for the host to answer your last request...";
            if (!HatNet.Online) return "You need to be in a lobby.";
            if (Collection.Crates[(byte)t] <= 0) return "You don't have a " + CrateNames[(byte)t] + ".";
            if (Collection.Keys <= 0) return "You need a Hat Key. Buy one at the shady booth at the Company.";
            // Remembered so that OnLocalHatResult knows which crate count to lower.
            pendingCrate = t;
            SetPending(Pending.Open);
            HatNet.ToHost(HatNet.MsgOpen, HatNet.Build(w => w.Write((byte)t)));
            return null;
        }

        public static string RequestBuy(int slot) // -1 = a key
        {
            if (Busy) return "Hang on... (waiting for the host)";
            if (!HatNet.Online) return "You need to be in a lobby.";
            if (!CanShop()) return "The booth only trades at the Company.";
            // Checked against this client's copy of the stock; the host checks again.
            if (slot >= 0 && (slot >= Stock.Count || Stock[slot].Sold)) return "Sold out.";
            int price = slot < 0 ? KeyPrice : Stock[slot].Price;
            int credits = Credits();
            // Credits returns -1 when no terminal is found, which skips this check and leaves the
            // decision to the host.
            if (credits >= 0 && credits < price) return "Not enough credits.";
            SetPending(Pending.Buy);
            // Ask the host to drop the bought item just in front of the booth.
            Vector3? drop = null;
            // In the booth's local space this is a random x of ±0.4, 0.4 up and 1.15 forward,
            // turned into a world position.
            if (HatBooth.Instance != null) drop = HatBooth.Instance.transform.TransformPoint(new Vector3(UnityEngine.Random.Range(-0.4f, 0.4f), 0.4f, 1.15f));
            // Count is always 1. The expected key is sent for normal slots and left null for keys
            // and mystery slots.
            HatNet.ToHost(HatNet.MsgBuy, HatNet.Build(w => { w.Write(slot); w.Write(1); w.Write(drop.HasValue); if (drop.HasValue) { w.Write(drop.Value.x); w.Write(drop.Value.y); w.Write(drop.Value.z); } HatNet.WriteKey(w, slot < 0 || Stock[slot].Mystery ? default(HatKey?) : Stock[slot].Display); }));
            return null;
        }

        public static int Credits()
        {
            // The cache refills whenever it compares equal to null, which includes a destroyed
            // Unity object.
            if (cachedTerminal == null) cachedTerminal = FindTerminal();
            return cachedTerminal != null ? cachedTerminal.groupCredits : -1;
        }

        public static string CrateName(int i) => "<color=" + CrateHex[i] + ">" + CrateNames[i] + "</color>";
        public static string CrateInfo(int i) => CrateBlurb[i];
        public static string RarityTag(Rarity r) => Tag(r);

        private static bool Busy
        {
            // The getter clears a pending request older than ten seconds, so a lost reply can't
            // block new requests.
            get { if (pending != Pending.None && Time.time - pendingSince > 10f) pending = Pending.None; return pending != Pending.None; }
        }
        public static bool IsBusy => Busy;

        private static void SetPending(Pending p)
        {
            pending = p;
            pendingSince = Time.time;
        }

        public static void ResetSession()
        {
            // StockDay -1 together with an empty Stock makes the next Host_EnsureStock build
            // afresh; the vendor goes back to Coat.
            soldThisSession.Clear();
            StockDay = -1;
            Stock.Clear();
            Event = BoothEvent.None;
            Vendors.Current = VendorId.Coat;
            pending = Pending.None;
            pendingTrade.Clear();
        }

        private static string Hex(Rarity r) => HatGen.RarityHex(r);

        private static string Tag(Rarity r) => "<color=" + Hex(r) + ">" + r.ToString().ToUpper() + "</color>";

        public static bool AtCompany()
        {
            var sr = StartOfRound.Instance;
            // Either the scene name or the level ID counts as being at the Company.
            return sr != null && sr.currentLevel != null && (sr.currentLevel.sceneName == "CompanyBuilding" || sr.currentLevel.levelID == 3);
        }

        // Open at the Company, or wherever the vendor is currently active.
        public static bool CanShop() => AtCompany() || Encounters.VendorActive;
    }
}
