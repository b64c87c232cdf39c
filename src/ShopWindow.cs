/*
 * Runs a modal, full-screen store for the local player standing at a booth, with Buy, Sell and
 * Trade-up tabs over a carousel, a live 3D preview and a hold-to-confirm button. The static Open
 * lazily creates one persistent instance. DoOpen builds the HUD and preview stage once, then
 * switches off the player's input. Each Update checks the close conditions and reads the keyboard
 * for tabs, browsing and the confirm hold. It then calls Refresh, which redraws from Economy and
 * Collection state. Refresh rebuilds the carousel only when a hash of the shown data or the scroll
 * window changes, and refills the info column only when a state string changes. Preview models are
 * built after a short delay set through buildAt. Requests go through Economy's Request methods,
 * and the waiting flag clears when Economy stops being busy or OnNotice arrives.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace HatHunt
{
    /// <summary>
    /// The booth's store window: a full-screen HUD with a carousel of slots along the bottom, a 3D preview of the
    /// highlighted entry, an info column and a hold-to-confirm button.
    ///
    /// While it is open the player stands still: look, move and interact input are switched off, and the window
    /// closes if the player dies, gets hurt, walks away from the booth or opens another menu.
    /// Purchases go through the host.
    /// </summary>
    public class ShopWindow : MonoBehaviour
    {
        /// <summary>
        /// The single window, created by the first Open and kept across scene loads; until then it
        /// is null, so IsOpen reports false.
        /// </summary>
        public static ShopWindow Instance;
        public static bool IsOpen => Instance != null && Instance.open;

        // ---- layout: everything is one panel, in pixels ----
        private const float W = 1240f, H = 780f;

        // seconds [SPACE] has to be held to confirm
        private const float HoldToBuy = 0.6f;

        // tabs: what the bottom button does with [SPACE]
        private enum Tab { Buy, Sell, Trade }
        /// <summary>
        /// Indexed in Tab order; the tab-pill loops in Refresh and BuildUI rely on exactly three
        /// entries.
        /// </summary>
        private static readonly string[] TabNames = { "BUY", "SELL", "TRADE-UP" };
        private Tab tab = Tab.Buy;
        /// <summary>Where the highlight is, per tab.</summary>
        private readonly int[] tabSel = new int[3];
        /// <summary>
        /// Reads and writes the slot for the current tab, so each tab keeps its own highlight;
        /// DoOpen resets only the Buy slot, and Refresh clamps the others if their lists shrank.
        /// </summary>
        private int sel { get => tabSel[(int)tab]; set => tabSel[(int)tab] = value; }

        /// <summary>Entries in the current tab: Buy = stock + key, Sell = your hats, Trade = one per rarity.</summary>
        private int Entries => tab == Tab.Sell ? Collection.Hats.Count : tab == Tab.Trade ? 4 : Economy.Stock.Count + 1;
        /// <summary>How many hats of one rarity a trade-up takes (never fewer than two) — from Plugin.CfgTradeCount.</summary>
        private int NeedTrade => Mathf.Max(2, Plugin.CfgTradeCount.Value);
        // slots shown in the carousel at once
        private const int MaxSlots = 11;

        /// <summary>
        /// Cleared by Close before anything else, which also makes TickMusic start fading the music
        /// out.
        /// </summary>
        private bool open;
        private int openHealth;  // if anything hurts you with the window open, it closes
        /// <summary>
        /// All in unscaled seconds: openedAt gates the Q/E grace period, holdT is the confirm hold
        /// so far, repeatAt is the next auto-repeat step, resultUntil ends a host or error message,
        /// and quoteAt is when the next browse line is picked.
        /// </summary>
        private float openedAt, holdT, repeatAt, resultUntil, quoteAt;
        /// <summary>
        /// needRelease makes the confirm key be let go before a new hold counts; waiting marks a
        /// sent request with no answer yet.
        /// </summary>
        private bool needRelease, waiting;
        /// <summary>
        /// Hash of what the carousel was last built from; setting it to 0 makes the next Refresh
        /// see a change.
        /// </summary>
        private int lastStockHash;
        /// <summary>
        /// First entry shown in the carousel; -1 means no window yet, so WindowStart centres on the
        /// highlight.
        /// </summary>
        private int carouselStart = -1;
        private string resultText, quote;
        /// <summary>
        /// The player whose input Lock switched off; Unlock restores only this player.
        /// </summary>
        private PlayerControllerB locked;

        // ---- HUD objects ----
        private GameObject canvasGo;
        /// <summary>
        /// Made non-interactive and non-blocking in BuildUI, so the overlay never catches mouse
        /// clicks.
        /// </summary>
        private CanvasGroup group;
        private RawImage preview;
        private readonly Image[] tabPills = new Image[3];
        private readonly TextMeshProUGUI[] tabTexts = new TextMeshProUGUI[3];
        private TextMeshProUGUI subText, eventText, creditsText, nameText, rarityText, typeText, effectsText, flavorText;
        private TextMeshProUGUI priceText, haveText, buyText, quoteText, hintText;
        private Image eventPill, buyBox, buyFill, rarityStripe, previewFrame;
        private TextMeshProUGUI moreLeft, moreRight;
        /// <summary>
        /// buyFillRt's right anchor tracks the hold progress; carousel is the strip the slot tiles
        /// are parented to.
        /// </summary>
        private RectTransform buyFillRt, carousel;
        /// <summary>
        /// The credit figure on screen, eased toward the real value; -1 means it has not been
        /// seeded yet.
        /// </summary>
        private float creditsShown = -1f;
        /// <summary>
        /// Tiles currently built; tile i shows entry carouselStart + i.
        /// </summary>
        private readonly List<Slot> slots = new List<Slot>();
        /// <summary>
        /// Sprite cache per hat key; a failed icon is stored as null and tried again on the next
        /// lookup.
        /// </summary>
        private readonly Dictionary<HatKey, Sprite> icons = new Dictionary<HatKey, Sprite>();

        // ---- the 3D preview ----
        private GameObject stage, shownModel;
        /// <summary>
        /// The preview stage is placed 9000 units above the world origin.
        /// </summary>
        private static readonly Vector3 StagePos = new Vector3(0f, 9000f, 0f);
        private PreviewStage stageObj;
        private Transform turntable;
        private Camera cam;
        private RenderTexture rt;
        private AudioSource music, sfx;
        private TextMeshProUGUI titleText, portraitName;
        private RawImage portraitImg;
        private VendorPortrait portrait;
        /// <summary>
        /// buildAt is when BuildPreview should run, -1 when none is pending; nextBrowseVoice is the
        /// earliest time a browse line may be voiced.
        /// </summary>
        private float buildAt = -1f, nextBrowseVoice;
        /// <summary>
        /// Set by Close while music plays; TickMusic clears it once the music is paused or the
        /// window reopens.
        /// </summary>
        private bool musicFadeOut;
        /// <summary>
        /// State string from the last FillInfo; null forces the info column to refill.
        /// </summary>
        private string lastPanelState;
        /// <summary>The vendor the window was last dressed for; a change re-skins it.</summary>
        private VendorId appliedVendor = (VendorId)255;
        /// <summary>
        /// Starts in the past so the first tab switch after loading may be voiced.
        /// </summary>
        private float lastVoiceAt = -10f;
        /// <summary>
        /// Material instances made by Dim; destroyed before the next preview is built.
        /// </summary>
        private readonly List<Material> dimmed = new List<Material>();

        // ------------------------------------------------------------------ open/close

        /// <summary>Opens the window at the booth, with the highlight on <paramref name="focus"/> (or the key).</summary>
        public static void Open(int focus)
        {
            // The window refuses to open with no local player, for a dead player, or while the
            // wardrobe window is open.
            PlayerControllerB p = HatManager.LocalPlayer;
            if (p == null || p.isPlayerDead || WardrobeWindow.IsOpen) return;
            if (Instance == null)
            {
                // Created on first use only; DontDestroyOnLoad keeps the instance and its HUD
                // alive across scenes.
                GameObject go = new GameObject("HatHunt_ShopWindow");
                DontDestroyOnLoad(go);
                Instance = go.AddComponent<ShopWindow>();
            }
            // focus is the stock index to highlight; a negative value selects the key entry.
            Instance.DoOpen(p, focus);
        }

        /// <summary>Closes the window if it is open.</summary>
        public static void CloseIfOpen() { if (Instance != null && Instance.open) Instance.Close(); }

        private void DoOpen(PlayerControllerB p, int focus)
        {
            // A second open request while already open changes nothing, not even the highlight.
            if (open) return;
            try
            {
                // Built lazily on first open; BuildUI must come first because BuildStage writes
                // into preview and portraitImg, which BuildUI creates.
                if (canvasGo == null) BuildUI();
                if (stage == null) BuildStage();
                if (Economy.Stock.Count == 0 && HatNet.Online) HatNet.ToHost(HatNet.MsgStoreReq, new byte[0]);     // list not here yet — ask again
                tab = Tab.Buy;
                // The key sits after the stock at index Stock.Count, so a negative focus picks it;
                // with 5 items, focus 9 clamps to 5, the key as well.
                sel = focus >= 0 ? Mathf.Clamp(focus, 0, Economy.Stock.Count) : Economy.Stock.Count;
                open = true;
                openedAt = Time.unscaledTime;
                // -1 makes WindowStart recentre the carousel on the new highlight.
                carouselStart = -1;
                // Dresses the window for the current vendor before it becomes visible.
                ApplyVendor();
                // the vendor's pitch replaces the booth's, it doesn't stack on top of it
                if (HatBooth.Instance != null) HatBooth.Instance.StopVoice();
                canvasGo.SetActive(true);
                stageObj.Active = true;
                // buildAt 0 makes the first Update build the preview; needRelease stops the key
                // that opened the window from starting a purchase.
                shownId = null; buildAt = 0f; holdT = 0f; needRelease = true; waiting = false;
                // Seeds the counter at the real balance so it does not animate from a stale value;
                // if credits are unknown (-1), Refresh seeds it once they arrive.
                creditsShown = Economy.Credits();
                resultText = null;

                if (Economy.Stock.Count == 0) Say("Hold on, still unpacking. Keys are right here though.");
                else SayCat("open", voice: true);

                // Baseline for the damage check in Update: any drop below this closes the window.
                openHealth = p.health;
                Lock(p);
                StartMusic();
                // Together with force: true this makes the first Refresh rebuild the carousel and
                // fill the info column.
                lastStockHash = 0;
                Refresh(force: true);
            }
            catch (Exception e)
            {
                // A failure anywhere in opening is logged and the window is closed, which also
                // hands input back to the player.
                Plugin.Log.LogError("HatHunt: shop window failed to open: " + e);
                Close();
            }
        }

        private void Close()
        {
            open = false;
            // Wrapped so a failure restoring the player's flags does not stop the rest of the
            // teardown.
            try { Unlock(); } catch { }
            if (canvasGo != null) canvasGo.SetActive(false);
            if (stageObj != null) stageObj.Active = false;
            if (portrait != null) portrait.Active = false;
            // The model is dropped and shownId cleared, so the next open always builds a fresh
            // preview.
            if (shownModel != null) Destroy(shownModel);
            shownModel = null; shownId = null;
            // TickMusic pauses the source once the fade reaches silence, keeping its position for
            // the next open.
            if (music != null && music.isPlaying) musicFadeOut = true;   // eases out
            // a goodbye while the booth is still around
            if (HatBooth.Instance != null) SayCat("bye", voice: true);
        }

        // ------------------------------------------------------------------ lock / keyboard

        private void Lock(PlayerControllerB p)
        {
            // Remembered so Unlock and the per-frame check in Update act on this same player.
            locked = p;
            p.disableLookInput = true;          // the camera holds still
            p.disableMoveInput = true;
            p.disableInteract = true;
            p.isTypingChat = true;              // the raw key watcher stops reading movement ([WSAD])
        }

        private void Unlock()
        {
            // Only undoes a lock that this window set, and only once, because locked is cleared
            // below.
            if (locked == null) return;
            locked.disableLookInput = false;
            locked.disableMoveInput = false;
            locked.disableInteract = false;
            locked.isTypingChat = false;
            locked = null;
        }

        /// <summary>
        /// Releases the render texture the preview camera draws into; the input flags are restored
        /// in case the object goes while open.
        /// </summary>
        private void OnDestroy()
        {
            try { Unlock(); } catch { }
            if (rt != null) rt.Release();
        }

        private void Update()
        {
            // Runs before the open check so the music keeps fading after the window has closed.
            TickMusic();
            if (!open) return;
            PlayerControllerB p = HatManager.LocalPlayer;
            // Closes on a player change, death, any health loss, a missing booth, shopping no
            // longer allowed, another menu or the terminal, or more than 6 units from the booth
            // (36 is 6 squared).
            if (p == null || p != locked || p.isPlayerDead || p.health < openHealth ||
                HatBooth.Instance == null || !Economy.CanShop() ||
                (p.quickMenuManager != null && p.quickMenuManager.isMenuOpen) || p.inTerminalMenu ||
                (p.transform.position - HatBooth.Instance.transform.position).sqrMagnitude > 36f)
            {
                Close(); return;
            }

            // keep the game from eating our keys: movement, inventory, quick menu all stand down
            if (!p.isTypingChat) p.isTypingChat = true;
            // Set again every frame, not only in Lock, so the lock holds even if these flags get
            // cleared while the window is open.
            p.disableLookInput = true;
            p.disableMoveInput = true;
            p.disableInteract = true;

            // With no keyboard, only the close checks, animation and refresh run.
            Keyboard kb = Keyboard.current;
            if (kb != null)
            {
                // Escape, Tab and Backspace all leave the window.
                if (kb.escapeKey.wasPressedThisFrame || kb.tabKey.wasPressedThisFrame ||
                    kb.backspaceKey.wasPressedThisFrame) { Close(); return; }

                // [Q] / [E] switch tabs (not in the first moments, so the key that opened the window doesn't count)
                if (Time.unscaledTime - openedAt > 0.3f
                    && (kb.qKey.wasPressedThisFrame || kb.eKey.wasPressedThisFrame))
                    SwitchTab(kb.qKey.wasPressedThisFrame ? -1 : 1);

                // Read after a possible tab switch, so browsing this frame uses the new tab's
                // entry count.
                int n = Entries;
                // [A]/[D] step once on press, then repeat at a steady pace while held
                bool left  = kb.aKey.isPressed || kb.leftArrowKey.isPressed;
                bool right = kb.dKey.isPressed || kb.rightArrowKey.isPressed;
                bool leftPressed  = kb.aKey.wasPressedThisFrame || kb.leftArrowKey.wasPressedThisFrame;
                bool rightPressed = kb.dKey.wasPressedThisFrame || kb.rightArrowKey.wasPressedThisFrame;
                // A fresh press steps at once and waits 0.35 s before repeating, then repeats
                // every 0.12 s; holding D for 0.6 s gives roughly four steps, at 0, 0.35, 0.47 and
                // 0.59 s.
                if (leftPressed || rightPressed) { Move(leftPressed ? -1 : 1, n); repeatAt = Time.unscaledTime + 0.35f; }
                else if ((left || right) && Time.unscaledTime > repeatAt)
                {
                    // If both directions are held, left wins.
                    Move(left ? -1 : 1, n);
                    repeatAt = Time.unscaledTime + 0.12f;
                }

                // Space, Enter and keypad Enter all count as the confirm key.
                bool held = kb.spaceKey.isPressed || kb.enterKey.isPressed || kb.numpadEnterKey.isPressed;
                // needRelease clears only on a frame with no confirm key down, so a hold carried
                // over from before never counts.
                if (!held) needRelease = false;

                bool canBuy = CanBuyNow();
                // The hold grows by real time only while allowed; otherwise it drains at three
                // times that speed, so 0.3 s of hold empties in 0.1 s after release.
                if (held && !needRelease && canBuy) holdT += Time.unscaledDeltaTime;
                else holdT = Mathf.Max(0f, holdT - Time.unscaledDeltaTime * 3f);

                // After 0.6 s the request fires; the reset plus needRelease means a hold kept down
                // does not buy again.
                if (holdT >= HoldToBuy)
                {
                    holdT = 0f;
                    needRelease = true;
                    Buy();
                }
                else if (held && !needRelease && !waiting && !Economy.IsBusy && !canBuy
                         && (kb.spaceKey.wasPressedThisFrame || kb.enterKey.wasPressedThisFrame)) Deny();
            }
            // Clears the pending flag when Economy finishes, even when no notice text arrives.
            if (waiting && !Economy.IsBusy) waiting = false;   // host answered

            // tabletop turntable: a slow spin and a gentle float
            if (turntable != null)
            {
                // 32 degrees a second makes a full turn in about 11.25 s; the float is a
                // 0.012-unit sine bob.
                turntable.localRotation = Quaternion.Euler(0f, Time.unscaledTime * 32f, 0f);
                turntable.localPosition = new Vector3(0f, 0.012f * Mathf.Sin(Time.unscaledTime * 1.7f), 0f);
            }

            // Runs a pending preview build once its time has come; Move and SwitchTab push this
            // time back while the player browses.
            if (buildAt >= 0f && Time.unscaledTime >= buildAt) { buildAt = -1f; BuildPreview(); }

            // the vendor chatters between highlights (never over the voice line already playing)
            if (Time.unscaledTime > quoteAt && resultText == null) SayCat("browse", voice: Time.unscaledTime > nextBrowseVoice && !VendorVoice.Speaking);

            // A vendor change is picked up the frame it happens, even with the window already
            // open.
            if (appliedVendor != Vendors.Current) ApplyVendor();
            Refresh(false);
        }

        private void SwitchTab(int dir)
        {
            // Adding 3 keeps the modulo non-negative: stepping left from Buy (0) gives (0 - 1 + 3)
            // % 3 = 2, Trade.
            tab = (Tab)(((int)tab + dir + 3) % 3);
            // Clearing shownId and lastPanelState forces a new preview and info refill;
            // carouselStart -1 recentres on the tab's saved highlight.
            holdT = 0f; needRelease = true; carouselStart = -1; shownId = null; lastPanelState = null;
            buildAt = Time.unscaledTime + 0.05f;
            PlaySfx(ShopSfx.Tick, 0.8f);
            // Voice plays only if 0.9 s passed since the last voiced line, so flicking Q/E quickly
            // gives text-only lines.
            bool voice = Time.unscaledTime - lastVoiceAt > 0.9f;
            if (tab == Tab.Sell) { if (Collection.Hats.Count == 0) Say("You've got nothing I want. Come back with hats."); else SayCat("sell", voice); }
            else if (tab == Tab.Trade) SayCat("trade", voice);
            else SayCat("open", voice);
        }

        private void Move(int dir, int n)
        {
            // Nothing to browse on an empty tab, such as Sell with no hats.
            if (n <= 0) return;
            // Wraps both ways; C# % keeps the sign, hence the + n: sel 0, dir -1, n 5 gives ((-1 %
            // 5) + 5) % 5 = 4.
            sel = ((sel + dir) % n + n) % n;
            holdT = 0f; needRelease = true;
            // Each step also cancels any hold in progress, so the confirm never carries over to a
            // different entry.
            buildAt = Time.unscaledTime + 0.1f;   // scrolling fast builds one model at the end, not one per step
            PlaySfx(ShopSfx.Tick, 0.6f);
        }

        /// <summary>
        /// Indexes at or past the stock count mean the key.
        /// </summary>
        private int Price(int entry) => entry >= Economy.Stock.Count ? Economy.KeyPrice : Economy.Stock[entry].Price;
        /// <summary>
        /// Only stock items in the Buy tab can be sold out; the key and the other tabs never are.
        /// </summary>
        private bool Sold(int entry) => tab == Tab.Buy && entry < Economy.Stock.Count && Economy.Stock[entry].Sold;

        private bool CanBuyNow()
        {
            // Nothing is confirmable while a request is pending, Economy is busy, or the highlight
            // is out of range.
            if (waiting || Economy.IsBusy || sel >= Entries || Entries == 0) return false;
            // Any owned hat can be offered, including the one being worn.
            if (tab == Tab.Sell) return sel < Collection.Hats.Count;
            // trade-up uses your spares of that rarity (auto-picked — see Buy())
            if (tab == Tab.Trade) return Economy.AutoPick((Rarity)sel).Count >= NeedTrade;
            // Sold stock is refused here before the credit check.
            if (Sold(sel)) return false;
            int cr = Economy.Credits();
            // Credits of -1 mean unknown; the request is allowed and the host decides.
            return cr < 0 || cr >= Price(sel);     // credits unknown: let the host answer
        }

        private void Buy()
        {
            // Each Request call returns an error text to show, or null once the request has gone
            // out.
            string err;
            if (tab == Tab.Sell) err = Economy.RequestSell(Collection.Hats[sel]);
            else if (tab == Tab.Trade) err = Economy.RequestTrade(Economy.AutoPick((Rarity)sel));
            else err = Economy.RequestBuy(sel >= Economy.Stock.Count ? -1 : sel);
            // A refused request shows in red for 5 s and plays the deny sound; waiting stays off
            // so the player can try again.
            if (err != null)
            {
                Result("<color=#FF7B7B>" + err + "</color>");
                PlaySfx(ShopSfx.Deny, 0.8f);
                return;
            }
            // Held until Update sees Economy idle or OnNotice delivers the host's answer.
            waiting = true;
            PlaySfx(ShopSfx.Buy, 0.9f);
            if (tab == Tab.Sell) SayCat("sell", voice: true);
            else if (tab == Tab.Trade) SayCat("trade", voice: true);
            else SayCat("buy", voice: true);
        }

        /// <summary>
        /// Explains which CanBuyNow check failed; in the Buy tab anything not sold out lands on the
        /// vendor's "poor" line.
        /// </summary>
        private void Deny()
        {
            PlaySfx(ShopSfx.Deny, 0.8f);
            if (tab == Tab.Trade) Result("<color=#AAAAAA>You need " + NeedTrade + " hats of that rarity (not counting the one you wear).</color>");
            else if (tab == Tab.Sell) Result("<color=#AAAAAA>Nothing to sell.</color>");
            else if (Sold(sel)) Result("<color=#AAAAAA>That one's gone.</color>");
            else SayCat("poor", voice: true);
        }

        /// <summary>Called by HatNet when the host talks back.</summary>
        public static void OnNotice(string text)
        {
            // Notices that arrive before the window was ever created are dropped.
            if (Instance == null) return;
            // Any host notice ends the pending state and is shown as the result line.
            Instance.waiting = false;
            Instance.Result(text);
        }

        /// <summary>
        /// A result shows for 5 s and holds off chatter 2 s more: a notice at t=10 stays until 15,
        /// and the next browse line comes after 17.
        /// </summary>
        private void Result(string text) { resultText = text; resultUntil = Time.unscaledTime + 5f; quoteAt = resultUntil + 2f; }

        private void Say(string line) { quote = line; quoteAt = Time.unscaledTime + UnityEngine.Random.Range(9f, 15f); }

        /// <summary>Say one of the vendor's lines (text always; voice only when <paramref name="voice"/> is set).</summary>
        private void SayCat(string cat, bool voice)
        {
            string clipId;
            // Vendors.Line returns the text and hands back the matching voice clip id.
            Say(Vendors.Line(cat, out clipId));
            if (!voice) return;
            VendorVoice.Say2D(clipId);
            lastVoiceAt = Time.unscaledTime;
            // Any voiced line holds off voiced browse chatter for 22 s.
            nextBrowseVoice = Time.unscaledTime + 22f;
        }

        /// <summary>Re-skins the window around who's behind the counter: title, tagline, portrait name.</summary>
        private void ApplyVendor()
        {
            // Records the vendor first, so Update's check stops firing for this vendor.
            VendorDef v = Vendors.Def;
            appliedVendor = v.Id;
            // Zeroing the hash and state string makes the next Refresh rebuild tiles and info for
            // the new vendor.
            lastStockHash = 0; lastPanelState = null;
            titleText.text = "<b>" + v.Title + "</b>";
            // away from the Company, a roaming vendor gets its own line
            string line = Encounters.VendorActive && !Economy.AtCompany() ? "out here?  same prices.  no questions." : v.Tagline;
            subText.text = line + "\n<color=" + v.Hex + ">" + v.Blurb + "</color>";
            portraitName.text = "<color=" + v.Hex + ">" + v.Name + "</color>";
            // The portrait is null when it failed to build in BuildStage; the name still updates.
            if (portrait != null) { portrait.Sync(); portrait.Active = true; }
        }

        // ------------------------------------------------------------------ refresh

        private void Refresh(bool force)
        {
            // Clamps the highlight into range: selling the last of 3 hats at sel 2 leaves 2
            // entries, so sel becomes 1; an empty tab gives -1, then 0.
            int n = Entries;
            if (sel >= n) sel = n - 1;
            if (sel < 0) sel = 0;

            // The tab and vendor are mixed into the hash so switching either counts as a change;
            // the large prime multipliers keep the terms apart.
            int stockHash = (int)tab * 1000003 + (int)Vendors.Current * 7919;
            if (tab == Tab.Buy)
            {
                // Buy content: stock day, stock size, event, and each item's sold flag and price,
                // folded with x17 so order matters.
                stockHash += Economy.StockDay * 31 + Economy.Stock.Count * 7 + (int)Economy.Event;
                foreach (Economy.StoreItem it in Economy.Stock) stockHash = stockHash * 17 + (it.Sold ? 1 : 0) + it.Price;
            }
            else
            {
                // sell/trade work on your own hats
                stockHash += Collection.Hats.Count * 131 + Collection.EquippedIndex * 7;
                // Sell and Trade content: hat count, worn index and every hat's serial, so
                // selling, gaining or re-equipping a hat triggers a rebuild.
                foreach (var h in Collection.Hats) stockHash = stockHash * 31 + h.Serial;
            }
            // Computed every frame because moving the highlight can scroll the carousel without
            // any content change.
            int windowStart = WindowStart(n);
            // A scroll-only change rebuilds the tiles but keeps the preview and the hold.
            if (stockHash != lastStockHash || force || windowStart != carouselStart)
            {
                if (stockHash != lastStockHash || force)
                {
                    // A content change drops the preview id, schedules a build now unless one is
                    // already pending, and cancels any hold, so a changed entry cannot be
                    // confirmed on an old hold.
                    shownId = null;                  // changed what's on the counter
                    if (buildAt < 0f) buildAt = Time.unscaledTime;
                    holdT = 0f; needRelease = true;
                }
                lastStockHash = stockHash; BuildCarousel(windowStart);
            }

            // tab pills
            for (int t = 0; t < 3; t++)
            {
                // The active tab's pill turns orange with dark text; the others stay dark with
                // muted text.
                bool on = tab == (Tab)t;
                tabPills[t].color = on ? new Color(1f, 0.72f, 0.3f) : new Color(0.13f, 0.11f, 0.09f);
                tabTexts[t].color = on ? new Color(0.1f, 0.07f, 0.03f) : new Color(0.6f, 0.55f, 0.47f);
            }

            // could be -1 (the host's numbers haven't arrived) — then show "$???", not "$-1"
            int cr = Economy.Credits();
            // The animated counter only runs once credits are known.
            if (cr >= 0)
            {
                // count up/down toward the real total
                if (creditsShown < 0f) creditsShown = cr;
                float gap = cr - creditsShown;
                // Each frame closes min(1, dt*6) of the gap and snaps when under 1: at 60 fps,
                // going from 1000 to 700 first shows 970.
                creditsShown = Mathf.Abs(gap) < 1f ? cr : creditsShown + gap * Mathf.Min(1f, Time.unscaledDeltaTime * 6f);
                creditsText.text = "$" + Mathf.RoundToInt(creditsShown).ToString("N0", CultureInfo.InvariantCulture);
                // The figure turns red while it is counting down, so spending is visible.
                creditsText.color = gap < -0.5f ? new Color(1f, 0.55f, 0.45f) : new Color(1f, 0.83f, 0.35f);
            }
            else creditsText.text = "$???";

            // today's deal (only in the shop)
            string evt = tab == Tab.Buy ? Economy.EventTitle(Economy.Event) : null;
            eventPill.gameObject.SetActive(evt != null);
            if (evt != null)
            {
                eventText.text = evt;
                Color c; ColorUtility.TryParseHtmlString(Economy.EventColor(Economy.Event), out c);
                // Pulses between 55% and full event colour, with the sine running at 4 radians a
                // second.
                eventPill.color = Color.Lerp(c * 0.55f, c, 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 4f));
            }

            // The fill width is the hold fraction: 0.3 s of a 0.6 s hold fills half the button.
            buyFillRt.anchorMax = new Vector2(Mathf.Clamp01(holdT / HoldToBuy), 1f);
            // A pending request overrides every tab's button state.
            if (waiting || Economy.IsBusy)
            {
                buyText.text = tab == Tab.Buy ? "THE VENDOR COUNTS YOUR CREDITS..." : tab == Tab.Sell ? "THE VENDOR COUNTS OUT YOUR CREDITS..." : "THE BOX RATTLES...";
                buyBox.color = new Color(0.16f, 0.14f, 0.1f);
            }
            else if (tab == Tab.Sell)
            {
                if (n == 0) { buyText.text = "NO HATS TO SELL"; buyBox.color = new Color(0.12f, 0.12f, 0.12f); }
                else { buyText.text = holdT <= 0f ? "HOLD  [SPACE]  TO SELL" : "KEEP HOLDING..."; buyBox.color = new Color(0.08f, 0.17f, 0.1f); }
            }
            else if (tab == Tab.Trade)
            {
                // Counts spare hats only, the same pool CanBuyNow and the trade use.
                int have = Economy.AutoPick((Rarity)sel).Count;
                if (have < NeedTrade) { buyText.text = "NEED " + NeedTrade + "  (YOU HAVE " + have + ")"; buyBox.color = new Color(0.12f, 0.12f, 0.12f); }
                else { buyText.text = holdT <= 0f ? "HOLD  [SPACE]  TO TRADE UP" : "KEEP HOLDING..."; buyBox.color = new Color(0.14f, 0.09f, 0.2f); }
            }
            else
            {
                bool bought = Sold(sel);
                // Only counts as too poor when credits are known; unknown credits keep the normal
                // prompt.
                bool poor = cr >= 0 && cr < Price(sel);
                if (bought) { buyText.text = "SOLD OUT"; buyBox.color = new Color(0.12f, 0.12f, 0.12f); }
                else if (poor) { buyText.text = "NOT ENOUGH CREDITS"; buyBox.color = new Color(0.25f, 0.07f, 0.06f); }
                else
                {
                    buyText.text = holdT <= 0f ? "HOLD  [SPACE]  TO BUY" : "KEEP HOLDING...";
                    buyBox.color = new Color(0.2f, 0.15f, 0.07f);
                }
            }

            // An expired result reverts the line to the vendor's current quote.
            if (resultText != null && Time.unscaledTime > resultUntil) resultText = null;
            quoteText.text = resultText == null ? "<color=" + Vendors.Def.Hex + ">" + Vendors.Def.Name + ":</color> <i>\"" + quote + "\"</i>" : resultText;

            // the highlighted slot gets a bright rim and eases up to 1.1x; the others ease back
            for (int i = 0; i < slots.Count; i++)
            {
                Slot s = slots[i];
                // Tile i stands for entry carouselStart + i, so only the tile matching sel lights
                // up.
                bool isSel = carouselStart + i == sel;
                s.Frame.color = isSel ? new Color(1f, 0.75f, 0.3f) : new Color(0.3f, 0.26f, 0.22f);
                float want = isSel ? 1.1f : 1f;
                // The scale moves toward its target at up to 14 per second of the gap, clamped so
                // a long frame cannot overshoot.
                s.Rt.localScale = Vector3.one * Mathf.Lerp(s.Rt.localScale.x, want, Mathf.Min(1f, Time.unscaledDeltaTime * 14f));
            }

            // FillInfo runs only when tab, highlight, content hash, credits or pending state
            // change, not every frame.
            string state = (int)tab + "|" + sel + "|" + stockHash + "|" + cr + "|" + (waiting || Economy.IsBusy);
            if (state != lastPanelState || force)
            {
                lastPanelState = state;
                FillInfo(cr);
            }
        }

        /// <summary>
        /// Fills the info column for the highlight: Buy-tab stock or key here, with Sell and Trade
        /// handed to their own fillers.
        /// </summary>
        private void FillInfo(int cr)
        {
            if (tab == Tab.Sell) { FillSell(cr); return; }
            if (tab == Tab.Trade) { FillTrade(); return; }
            int price = Price(sel);
            string pr;
            if (sel < Economy.Stock.Count)
            {
                Economy.StoreItem it = Economy.Stock[sel];
                // Mystery stock shows a fixed teaser, never the hat behind it.
                if (it.Mystery)
                {
                    nameText.text = "<color=#C58BFF>??? Mystery Hat</color>";
                    rarityText.text = "<color=#C58BFF>RARE OR BETTER</color> <color=#888888>(he says)</color>";
                    typeText.text = "Something lumpy under a tarp";
                    effectsText.text = "<color=#888888>Effects: ???\nLooks: ???\nSmell: faintly of the ocean</color>";
                    flavorText.text = "\"No peeking. That's the whole point of a mystery.\"";
                    SetStripe(new Color(0.77f, 0.55f, 1f));
                }
                else
                {
                    // The display hat is regenerated from its key each time the panel refills.
                    Hat hat = HatGen.Generate(it.Display);
                    string rc = HatGen.RarityHex(hat.Key.Rarity);
                    nameText.text = "<color=" + rc + ">" + hat.Name + "</color>";
                    rarityText.text = "<color=" + rc + ">" + hat.Key.Rarity.ToString().ToUpper() + "</color>";
                    typeText.text = KindLine(hat);
                    var fx = new StringBuilder();
                    foreach (HatEffect f in hat.Effects)
                        fx.Append(f.IsDrawback ? "<color=#FF7B7B>" : "<color=#9CFFB0>").Append(f.Describe()).Append("</color>\n");
                    string anim = hat.Design.AnimDescription();
                    if (anim != null) fx.Append("<color=#7FE7FF>Animated: ").Append(anim).Append("</color>\n");
                    effectsText.text = fx.ToString();
                    flavorText.text = "\"" + Flavor(it, hat) + "\"";
                    SetStripe(HatGen.RarityColors[(int)hat.Key.Rarity]);
                }
                // A discounted item shows the struck list price and percent off: list 200, price
                // 150 gives 100 - 75 = -25%; Max(1, ...) avoids dividing by zero.
                pr = !it.Sold
                    ? (it.Discounted ? "<color=#8A8A8A><s>$" + it.ListPrice + "</s></color>  " : "")
                      + "<color=#FFD54A>$" + it.Price + "</color>"
                      + (it.Discounted
                          ? "  <size=55%><color=#FF5A4A>-" + Mathf.RoundToInt(100f - 100f * it.Price / Mathf.Max(1f, it.ListPrice)) + "%</color></size>"
                          : "")
                    : "<color=#777777>SOLD</color>";
            }
            else
            {
                nameText.text = "<color=#E8E2D0>Hat Key</color>";
                rarityText.text = "<color=#B0A890>A REAL KEY</color>";
                typeText.text = "Opens one loot crate (or a locked door)";
                effectsText.text = "<color=#DDDDDD>Drop a crate, hold the key and use it <color=#FFD54A>[LMB]</color> while looking at the crate.</color>\n"
                                 + "<color=#888888>Keys take an inventory slot like any key.</color>";
                flavorText.text = "\"Keys open crates. Crates hold hats. Hats hold... secrets.\"";
                SetStripe(new Color(0.85f, 0.8f, 0.65f));
                pr = "<color=#FFD54A>$" + Economy.KeyPrice + "</color>";
            }
            priceText.text = pr;
            // Unknown credits leave the line blank; affordable shows the balance after, e.g. $500
            // -> $350 for a $150 item; otherwise the shortfall, e.g. $50 short with $100.
            if (cr < 0) haveText.text = "";
            else if (Sold(sel)) haveText.text = "<color=#888888>Credits: $" + cr.ToString("N0", CultureInfo.InvariantCulture) + "</color>";
            else if (cr >= price) haveText.text = "<color=#AAAAAA>Credits: $" + cr.ToString("N0", CultureInfo.InvariantCulture) + "  ->  $" + (cr - price).ToString("N0", CultureInfo.InvariantCulture) + " after</color>";
            else haveText.text = "<color=#FF7B7B>You're $" + (price - cr).ToString("N0", CultureInfo.InvariantCulture) + " short (credits: $" + cr.ToString("N0", CultureInfo.InvariantCulture) + ")</color>";
        }

        /// <summary>Title / rarity / style / effects for one hat.</summary>
        private void FillHatInfo(Hat hat)
        {
            // Shared by the sell page; it leaves the flavour and price lines to the caller.
            string rc = HatGen.RarityHex(hat.Key.Rarity);
            nameText.text = "<color=" + rc + ">" + hat.Name + "</color>";
            rarityText.text = "<color=" + rc + ">" + hat.Key.Rarity.ToString().ToUpper() + "</color>";
            typeText.text = KindLine(hat);
            var fx = new StringBuilder();
            foreach (HatEffect f in hat.Effects)
                fx.Append(f.IsDrawback ? "<color=#FF7B7B>" : "<color=#9CFFB0>").Append(f.Describe()).Append("</color>\n");
            string anim = hat.Design.AnimDescription();
            if (anim != null) fx.Append("<color=#7FE7FF>Animated: ").Append(anim).Append("</color>\n");
            effectsText.text = fx.ToString();
            SetStripe(HatGen.RarityColors[(int)hat.Key.Rarity]);
        }

        /// <summary>The sell page: the hat you're offering, the vendor's price for it, and your balance after.</summary>
        private void FillSell(int cr)
        {
            // An empty collection gets a fixed placeholder page instead of a hat.
            if (Collection.Hats.Count == 0)
            {
                nameText.text = "<color=#AAAAAA>No hats to sell</color>";
                rarityText.text = ""; typeText.text = "";
                effectsText.text = "<color=#888888>Find hats on moons, open crates, or buy some here first.</color>";
                flavorText.text = "\"Empty pockets, empty head. Come back later.\"";
                priceText.text = ""; haveText.text = "";
                SetStripe(new Color(0.4f, 0.4f, 0.4f));
                return;
            }
            HatKey k = Collection.Hats[sel];
            Hat hat = HatGen.Generate(k);
            FillHatInfo(hat);
            // Marks the worn hat, which is still sellable.
            if (sel == Collection.EquippedIndex) rarityText.text += "   <color=#9CFFB0>WEARING</color>";
            int price = Economy.SellPrice(k);
            // Rare and below get the grudging lines; anything above Rare gets the eager one.
            flavorText.text = "\"" + (k.Rarity <= Rarity.Rare
                ? (k.Rarity == Rarity.Rare ? "Decent. I've seen worse. I've worn worse." : "I'll take it off your hands. Someone, somewhere, wants this.")
                : "Ooh. I can work with this. Don't tell me where it's been.") + "\"";
            // so you know what you're getting before pressing anything
            priceText.text = "<size=55%><color=#9A9080>He offers </color></size><color=#9CFFB0>$" + price + "</color>";
            // Shows the balance after the sale, e.g. $500 plus a $60 offer gives $560.
            haveText.text = cr < 0 ? "" : "<color=#AAAAAA>Credits: $" + cr.ToString("N0", CultureInfo.InvariantCulture) + "  ->  $" + (cr + price).ToString("N0", CultureInfo.InvariantCulture) + " after</color>";
        }

        /// <summary>The trade page: what the trade needs, what goes in, and what you'll get.</summary>
        private void FillTrade()
        {
            // The Trade tab has 4 entries, so from runs over rarities 0 to 3 and to up to 4.
            Rarity from = (Rarity)sel;
            Rarity to = (Rarity)(sel + 1);
            List<HatKey> pool = Economy.AutoPick(from);
            string fc = HatGen.RarityHex(from), tc = HatGen.RarityHex(to);
            nameText.text = "Trade " + NeedTrade + " <color=" + fc + ">" + from + "</color> for 1 <color=" + tc + ">" + to + "</color>";
            // have counts every hat of that rarity, worn one included; pool holds only the spares
            // that would be spent.
            int have = 0;
            for (int i = 0; i < Collection.Hats.Count; i++) if (Collection.Hats[i].Rarity == from) have++;
            rarityText.text = "<color=" + fc + ">YOU HAVE " + have + "</color>"
                            + (Collection.Equipped != null && Collection.Equipped.Value.Rarity == from
                                ? " <color=#888888>(one is on your head)</color>" : "");
            typeText.text = "The hat you're wearing is never used";
            var lines = new StringBuilder();
            if (pool.Count == 0) lines.Append("<color=#888888>No spare ").Append(from.ToString().ToLower()).Append(" hats.</color>");
            foreach (HatKey k in pool) lines.Append("<color=").Append(fc).Append(">- ").Append(HatGen.Generate(k).Name).Append("</color>\n");
            effectsText.text = lines.ToString();
            flavorText.text = "\"You get a random " + to.ToString().ToLower() + " hat. Same style as most of what you put in, if I'm feeling nice.\"";
            // The price line shows progress, e.g. 1 / 3, until enough spares exist, then FREE.
            priceText.text = pool.Count < NeedTrade
                ? "<color=#777777>" + pool.Count + " / " + NeedTrade + "</color>"
                : "<color=" + tc + ">FREE</color>";
            haveText.text = "<color=#AAAAAA>The new hat goes on your hat rack.</color>";
            SetStripe(HatGen.RarityColors[(int)to]);
        }

        /// <summary>
        /// The stripe takes the full colour; the preview rim takes a 35% blend over its base brown.
        /// </summary>
        private void SetStripe(Color c) { rarityStripe.color = c; previewFrame.color = Color.Lerp(new Color(0.18f, 0.15f, 0.12f), c, 0.35f); }

        /// <summary>"Hat" / "Anime hat - spiky" / "Wig - ..." plus the crown surface — what kind of headwear this is.</summary>
        private static string KindLine(Hat hat)
        {
            HatDesign d = hat.Design;
            // Wig style takes precedence over anime base; a hat with neither is just "Hat".
            string kind = d.Wig != WigStyle.None ? "Wig - " + Nice(d.Wig.ToString()) : d.Anime != AnimeBase.None ? "Anime hat - " + Nice(d.Anime.ToString()) : "Hat";
            return kind + "  <color=#777777>|</color>  " + HatDesign.SurfaceName(d.CrownSurface);
        }

        /// <summary>
        /// Splits a PascalCase name into lowercase words after the first letter: "TallCone" becomes
        /// "Tall cone".
        /// </summary>
        private static string Nice(string camel)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < camel.Length; i++)
            {
                char c = camel[i];
                if (i > 0 && char.IsUpper(c)) sb.Append(' ');
                sb.Append(i == 0 ? c : char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }

        private static string Flavor(Economy.StoreItem it, Hat hat)
        {
            // Discount lines come first, in priority order; only full-price items fall through to
            // the rarity lines.
            if (Economy.Event == Economy.BoothEvent.Deal && it.ListPrice > it.Price && hat.Key.Rarity == Rarity.Legendary)
                return "Legendary. Real deal. Don't look at it too close.";
            if (it.Discounted && Economy.Event == Economy.BoothEvent.FlashSale) return "Today only. Maybe tomorrow too. Don't tell anyone.";
            if (it.Discounted) return "I'm in a good mood. Don't get used to it.";
            string[][] lines =
            {
                new[]{ "Barely worn. By anyone alive.", "It's a hat. It goes on your head. What more do you want?", "Smells like the last guy. He doesn't need it anymore." },
                new[]{ "Solid stitching. Mostly.", "A respectable hat for a respectable scavenger.", "Found it in a vent. Cleaned it. Twice." },
                new[]{ "Now we're talking. That one's got character.", "Rare. Like a quota you can actually meet.", "The fabric hums a little. Totally normal." },
                new[]{ "Epic. I've been saving this one for someone special. You'll do.", "Don't wear it near the Company. They get jealous.", "It looked at me. I swear it looked at me." },
                new[]{ "Legendary. One of a kind. Like every other hat. But more.", "I'd keep this one myself, but I need the credits.", "The last owner said it changed his life. Then he stopped saying things." },
            };
            // One row per rarity; the seed picks the line, with Abs so a seed of -7 over 3 lines
            // still gives index 1.
            string[] row = lines[(int)hat.Key.Rarity];
            return row[Mathf.Abs(hat.Key.Seed) % row.Length];
        }

        // ------------------------------------------------------------------ carousel + previews

        /// <summary>Scroll so the highlight stays inside the (at most) <see cref="MaxSlots"/> shown.</summary>
        private int WindowStart(int n)
        {
            // Up to 11 entries fit, so the carousel never scrolls.
            if (n <= MaxSlots) return 0;
            // Starts from the current window, or centres on the highlight when there is none: sel
            // 20 gives 15.
            int s = carouselStart >= 0 ? carouselStart : sel - MaxSlots / 2;
            // Keeps one tile of margin on each side: with s = 15 and sel moving to 25 (past s +
            // 9), s becomes 16.
            if (sel < s + 1) s = sel - 1;
            if (sel > s + MaxSlots - 2) s = sel - MaxSlots + 2;
            // Clamped to the list: with 30 entries the last start is 19, and at sel 0 the -1 from
            // the margin rule becomes 0.
            return Mathf.Clamp(s, 0, n - MaxSlots);
        }

        private class Slot
        {
            /// <summary>
            /// Frame, Back and Icon always exist; Label and Shade are added only for some entries
            /// and stay null otherwise.
            /// </summary>
            public RectTransform Rt;
            public Image Frame, Back, Icon, Shade;
            public TextMeshProUGUI Label, Price, Tag;
        }

        /// <summary>One carousel tile: rim, backing, icon, price along the bottom and a tag in the corner.</summary>
        private Slot NewSlot(int i, float x, float size, TMP_FontAsset font)
        {
            // Layers are stacked in creation order: rim, backing inset 3 px, icon inset 9 px, then
            // price and tag text.
            var s = new Slot();
            var go = new GameObject("slot" + i, typeof(RectTransform));
            // Anchored to the strip's left middle, so x is measured from the strip's left edge to
            // the tile centre.
            go.transform.SetParent(carousel, false);
            s.Rt = (RectTransform)go.transform;
            s.Rt.anchorMin = s.Rt.anchorMax = new Vector2(0f, 0.5f);
            s.Rt.pivot = new Vector2(0.5f, 0.5f);
            s.Rt.sizeDelta = new Vector2(size, size);
            s.Rt.anchoredPosition = new Vector2(x, 0f);
            s.Frame = Img("frame", s.Rt, new Color(0.3f, 0.26f, 0.22f));
            Fill(s.Frame.rectTransform, 0f);
            s.Back = Img("back", s.Rt, new Color(0.06f, 0.055f, 0.05f));
            Fill(s.Back.rectTransform, 3f);
            s.Icon = Img("icon", s.Rt, Color.white);
            Fill(s.Icon.rectTransform, 9f);
            s.Icon.preserveAspect = true;
            s.Price = Txt("price", s.Rt, font, 14f, Color.white, TextAlignmentOptions.Bottom);
            Fill(s.Price.rectTransform, 4f);
            s.Tag = Txt("tag", s.Rt, font, 12f, new Color(1f, 0.35f, 0.3f), TextAlignmentOptions.TopRight);
            Fill(s.Tag.rectTransform, 4f);
            s.Tag.fontStyle = FontStyles.Bold;
            return s;
        }

        /// <summary>Rebuilds the tiles for the current tab, starting at entry <paramref name="start"/>, centred in the strip.</summary>
        private void BuildCarousel(int start)
        {
            // Every rebuild destroys all tiles and makes new ones; nothing is reused.
            foreach (Slot old in slots)
                if (old.Rt != null) Destroy(old.Rt.gameObject);
            slots.Clear();
            carouselStart = start;
            int n = Entries;
            // At most 11 tiles from start; an empty tab makes none.
            int count = Mathf.Min(n - start, MaxSlots);
            // Falls back to the strip's built width when layout has not sized it yet.
            float width = carousel.rect.width <= 1f ? 1192f : carousel.rect.width;
            // Tiles are 84 px on a 96 px pitch: 5 tiles use 468 px, offset (1192 - 468) / 2 = 362,
            // and the first centre sits at 404.
            float used = count * 96f - 12f;
            float offset = Mathf.Max(0f, width - used) * 0.5f;
            TMP_FontAsset font = Font();
            // The arrows show only when entries exist beyond either edge.
            moreLeft.gameObject.SetActive(start > 0);
            moreRight.gameObject.SetActive(start + count < n);
            Color baseBack = new Color(0.06f, 0.055f, 0.05f);
            for (int i = 0; i < count; i++)
            {
                int entry = start + i;
                Slot s = NewSlot(entry, offset + i * 96f + 42f, 84f, font);
                if (tab == Tab.Sell)
                {
                    // Sell tiles show each owned hat with its sell price and an ON tag on the worn
                    // one.
                    HatKey k = Collection.Hats[entry];
                    s.Icon.sprite = IconFor(k);
                    s.Back.color = Color.Lerp(baseBack, HatGen.RarityColors[(int)k.Rarity], 0.18f);
                    s.Price.text = "<color=#9CFFB0>$" + Economy.SellPrice(k) + "</color>";
                    s.Tag.text = entry == Collection.EquippedIndex ? "<color=#9CFFB0>ON</color>" : "";
                }
                else if (tab == Tab.Trade)
                {
                    // In the Trade tab the entry index is the rarity being traded up.
                    Rarity r = (Rarity)entry;
                    int have = Economy.AutoPick(r).Count;
                    s.Icon.enabled = false;
                    s.Back.color = Color.Lerp(baseBack, HatGen.RarityColors[entry], 0.25f);
                    // The label reads "N to 1", in the from-rarity and next-rarity colours.
                    s.Label = Txt("t", s.Rt, font, 15f, Color.white, TextAlignmentOptions.Center);
                    Fill(s.Label.rectTransform, 4f);
                    s.Label.text = "<color=" + HatGen.RarityHex(r) + ">" + NeedTrade + "</color>\n<size=80%>to</size>\n<color="
                                 + HatGen.RarityHex((Rarity)((byte)r + 1)) + ">1</color>";
                    s.Price.text = have < NeedTrade ? "<color=#888888>" + have + "/" + NeedTrade + "</color>" : "<color=#9CFFB0>ready</color>";
                    s.Tag.text = "";
                }
                else if (entry < Economy.Stock.Count)
                {
                    Economy.StoreItem it = Economy.Stock[entry];
                    // Mystery stock shows a purple "?" instead of an icon.
                    if (it.Mystery)
                    {
                        s.Icon.enabled = false;
                        s.Label = Txt("q", s.Rt, font, 44f, new Color(0.77f, 0.55f, 1f), TextAlignmentOptions.Center);
                        Fill(s.Label.rectTransform, 4f);
                        s.Label.text = "?";
                        s.Label.fontStyle = FontStyles.Bold;
                        s.Back.color = new Color(0.1f, 0.06f, 0.13f);
                    }
                    else
                    {
                        s.Icon.sprite = IconFor(it.Display);
                        s.Back.color = Color.Lerp(baseBack, HatGen.RarityColors[(int)it.Display.Rarity], 0.18f);
                    }
                    s.Price.text = it.Sold ? "<color=#777777>SOLD</color>" : "<color=#FFD54A>$" + it.Price + "</color>";
                    s.Tag.text = it.Sold ? "" : it.Discounted ? "SALE" : it.PreOwned ? "<color=#BBBBBB>USED</color>" : "";
                    // Sold stock gets a 60% black shade over the tile.
                    if (it.Sold)
                    {
                        s.Shade = Img("shade", s.Rt, new Color(0f, 0f, 0f, 0.6f));
                        Fill(s.Shade.rectTransform, 3f);
                    }
                }
                else
                {
                    // The key uses the game's own key icon when found, otherwise a "KEY" label.
                    Sprite keySprite = KeySprite();
                    if (keySprite != null) s.Icon.sprite = keySprite;
                    else
                    {
                        s.Icon.enabled = false;
                        s.Label = Txt("k", s.Rt, font, 20f, new Color(0.9f, 0.85f, 0.7f), TextAlignmentOptions.Center);
                        Fill(s.Label.rectTransform, 4f);
                        s.Label.text = "KEY";
                    }
                    s.Price.text = "<color=#FFD54A>$" + Economy.KeyPrice + "</color>";
                    s.Tag.text = "";
                }
                // Moved to the end so price and tag draw over any label or shade added after them.
                s.Price.transform.SetAsLastSibling();
                s.Tag.transform.SetAsLastSibling();
                slots.Add(s);
            }
        }

        private Sprite IconFor(HatKey k)
        {
            // The cache hit needs a non-null sprite, so earlier failures are retried.
            if (icons.TryGetValue(k, out Sprite s) && s != null) return s;
            // A failed icon build leaves the tile blank instead of breaking the carousel.
            try { s = HatVisuals.Icon(HatGen.Generate(k)); } catch { s = null; }
            icons[k] = s;
            return s;
        }

        /// <summary>
        /// Finds the game's key by scanning the item list for the first prefab carrying a KeyItem
        /// component; null when the round object or list is missing.
        /// </summary>
        private static Item KeyItem()
        {
            StartOfRound r = StartOfRound.Instance;
            if (r == null || r.allItemsList == null) return null;
            foreach (Item item in r.allItemsList.itemsList)
                if (item != null && item.spawnPrefab != null && item.spawnPrefab.GetComponent<KeyItem>() != null) return item;
            return null;
        }

        private static Sprite KeySprite() { Item k = KeyItem(); return k != null ? k.itemIcon : null; }

        /// <summary>Which entry the model on the stage was built for.</summary>
        private string shownId;

        /// <summary>
        /// Works out an id for the highlight first, so an unchanged entry is not rebuilt.
        /// </summary>
        private void BuildPreview()
        {
            // only the highlighted entry gets built, and only once
            string id;
            if (tab == Tab.Sell)
                id = Collection.Hats.Count > 0 && sel < Collection.Hats.Count ? "sell" + Collection.Hats[sel].Serialize() : "sell-none";
            else if (tab == Tab.Trade)
            {
                id = "trade" + sel;
                // The trade id includes the spares' serials, so a change in the pool rebuilds the
                // ring.
                foreach (HatKey k in Economy.AutoPick((Rarity)sel)) id += "|" + k.Serial;
            }
            else
                id = sel < Economy.Stock.Count ? (Economy.Stock[sel].Mystery ? "mystery" + sel : Economy.Stock[sel].Display.Serialize()) : "key";
            if (id == shownId && shownModel != null) return;      // already showing

            shownId = id;
            // take out the one on the stage before building the next
            if (shownModel != null) Destroy(shownModel);
            shownModel = null;
            // The dimmed material copies belong to the old model and are destroyed with it.
            foreach (Material m in dimmed) if (m != null) Destroy(m);
            dimmed.Clear();
            GameObject g = null;
            // Target size of the model's largest extent on the turntable, overridden per kind.
            float size = 0.5f;
            try
            {
                if (tab == Tab.Sell)
                {
                    if (Collection.Hats.Count > 0 && sel < Collection.Hats.Count) g = HatVisuals.Build(HatGen.Generate(Collection.Hats[sel]));
                }
                else if (tab == Tab.Trade)
                {
                    g = BuildTradeModel((Rarity)sel);
                    size = 0.62f;
                }
                else if (sel < Economy.Stock.Count)
                {
                    Economy.StoreItem it = Economy.Stock[sel];
                    g = it.Mystery ? BuildMystery() : HatVisuals.Build(HatGen.Generate(it.Display));
                    if (it.Sold) Dim(g);
                }
                else
                {
                    g = BuildKeyModel();
                    size = 0.38f;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("shop preview: " + e.Message); }
            if (g == null) return;
            // the stage brings its own lighting; the model's own lights stay off on the display copy
            foreach (Light l in g.GetComponentsInChildren<Light>(true)) l.enabled = false;

            // Parented to the turntable so it takes the spin and float set in Update.
            g.transform.SetParent(turntable, false);
            g.transform.localPosition = Vector3.zero;
            g.transform.localRotation = Quaternion.identity;
            // Scaling comes after parenting because Normalize measures bounds in the turntable's
            // space.
            Normalize(g.transform, size);
            shownModel = g;
        }

        /// <summary>A hat you can't have — drawn as a dark ghost so it can't be mistaken for one you can.</summary>
        private void Dim(GameObject go)
        {
            // Renderer.materials returns per-renderer material copies, which is why each is
            // recorded in dimmed for later destruction.
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
                foreach (Material m in r.materials)
                {
                    dimmed.Add(m);
                    // Darkens to 35% brightness, keeping alpha; emission is turned off.
                    if (m.HasProperty("_BaseColor")) { Color c = m.GetColor("_BaseColor"); m.SetColor("_BaseColor", new Color(c.r * 0.35f, c.g * 0.35f, c.b * 0.35f, c.a)); }
                    if (m.HasProperty("_EmissiveColor")) m.SetColor("_EmissiveColor", Color.black);
                }
        }

        /// <summary>Scale/center a 3D model about the turntable so it sits on the platform, whatever its size.</summary>
        private void Normalize(Transform model, float size)
        {
            // Leaves the model unchanged when no bounds can be measured.
            if (!PreviewStage.LocalBounds(model, turntable, out Bounds b)) return;
            // the largest extent decides; height counts a little extra
            float w = Mathf.Max(b.size.x, b.size.y * 1.15f, b.size.z);
            model.localScale *= size / Mathf.Max(0.01f, w);
            if (!PreviewStage.LocalBounds(model, turntable, out b)) return;
            // Recentres horizontally and lifts the model so its lowest point sits 0.005 above the
            // turntable.
            model.localPosition += new Vector3(-b.center.x, -b.min.y + 0.005f, -b.center.z);
        }

        /// <summary>The hats you'd spend, in a ring; a "?" in the next rarity's colour hangs above them.</summary>
        private GameObject BuildTradeModel(Rarity r)
        {
            var root = new GameObject("trade");
            List<HatKey> pool = Economy.AutoPick(r);
            // Used as the divisor, kept at least 1 so an empty pool cannot divide by zero.
            int shown = Mathf.Max(1, pool.Count);
            for (int i = 0; i < pool.Count; i++)
            {
                GameObject hat = HatVisuals.Build(HatGen.Generate(pool[i]));
                var ring = new GameObject("slot" + i).transform;
                ring.SetParent(root.transform, false);
                // Spreads hats evenly: 3 hats sit at 0, 120 and 240 degrees, each turned to face
                // outward.
                float a = i / (float)shown * Mathf.PI * 2f;
                // A single hat sits at the centre instead of on the 0.32 radius.
                ring.localPosition = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * (pool.Count > 1 ? 0.32f : 0f);
                ring.localRotation = Quaternion.Euler(0f, a * Mathf.Rad2Deg, 0f);
                hat.transform.SetParent(ring, false);
                if (PreviewStage.LocalBounds(hat.transform, ring, out Bounds b))
                {
                    // Each hat is fitted to 0.22 on its largest side, then set on its ring point
                    // by its base.
                    float s = 0.22f / Mathf.Max(0.01f, Mathf.Max(b.size.x, b.size.y, b.size.z));
                    hat.transform.localScale *= s;
                    if (PreviewStage.LocalBounds(hat.transform, ring, out b))
                        { hat.transform.localPosition -= new Vector3(b.center.x, b.min.y, b.center.z); }
                }
            }
            Transform pivot = HatVisuals.PropPivot(root.transform, "q", new Vector3(0f, 0.36f, 0f), Quaternion.identity);
            // Capped at rarity index 4, the last colour in the table.
            Rarity nr = (Rarity)Mathf.Min(4, (int)r + 1);
            HatInteraction.WorldText(pivot, "<b>?</b>", Vector3.zero, Quaternion.identity, new Vector2(0.3f, 0.3f), 30f, HatGen.RarityColors[(int)nr]);
            pivot.gameObject.AddComponent<HatBob>().Amount = 0.03f;
            // The "?" turns toward the preview camera; the target is null if the stage has no
            // camera yet.
            pivot.gameObject.AddComponent<FaceCamera>().Target = cam != null ? cam.transform : null;
            return root;
        }

        private GameObject BuildMystery()
        {
            var root = new GameObject("mystery");
            // A lumpy tarp from two squashed spheres plus a rope ring, with a floating "?" above.
            Material cloth = HatVisuals.PropMaterial("shop_tarp", SurfaceKind.Canvas, new Color(0.25f, 0.2f, 0.32f), 0.7f, 128);
            Material rope = HatVisuals.PropMaterial("shop_rope", SurfaceKind.Straw, new Color(0.62f, 0.5f, 0.32f), 0.6f, 64);
            Transform t = root.transform;
            HatVisuals.PropPart(t, HatVisuals.SphereMesh, cloth, new Vector3(0f, 0.11f, 0f), Quaternion.identity, new Vector3(0.5f, 0.3f, 0.46f));
            HatVisuals.PropPart(t, HatVisuals.SphereMesh, cloth, new Vector3(0.04f, 0.2f, -0.02f), Quaternion.Euler(0f, 0f, 12f), new Vector3(0.26f, 0.2f, 0.24f));
            HatVisuals.PropPart(t, HatVisuals.Frustum(0.26f, 0.25f, 0.025f, 20), rope, new Vector3(0f, 0.06f, 0f), Quaternion.identity, Vector3.one);
            Transform pivot = HatVisuals.PropPivot(t, "q", new Vector3(0f, 0.42f, 0f), Quaternion.identity);
            HatInteraction.WorldText(pivot, "<b>?</b>", Vector3.zero, Quaternion.identity, new Vector2(0.3f, 0.3f), 30f, new Color(0.8f, 0.6f, 1f));
            pivot.gameObject.AddComponent<HatBob>().Amount = 0.03f;
            pivot.gameObject.AddComponent<FaceCamera>().Target = cam != null ? cam.transform : null;
            return root;
        }

        private GameObject BuildKeyModel()
        {
            Item key = KeyItem();
            var root = new GameObject("key");
            if (key == null || key.spawnPrefab == null)
            {
                Material brass = HatVisuals.PropMaterial("shop_keybrass", SurfaceKind.Metal, new Color(0.85f, 0.68f, 0.35f), 0.25f, 64);
                Transform t = root.transform;
                HatVisuals.PropPart(t, HatVisuals.Torus(0.06f, 0.015f, 20, 8), brass, new Vector3(0f, 0.2f, 0f), Quaternion.Euler(90f, 0f, 0f), Vector3.one);
                HatVisuals.PropPart(t, HatVisuals.CubeMesh, brass, new Vector3(0f, 0.08f, 0f), Quaternion.identity, new Vector3(0.022f, 0.18f, 0.012f));
                HatVisuals.PropPart(t, HatVisuals.CubeMesh, brass, new Vector3(0.025f, 0.02f, 0f), Quaternion.identity, new Vector3(0.04f, 0.02f, 0.012f));
                return root;
            }
            Transform sp = key.spawnPrefab.transform;
            // Each part is expressed relative to the prefab root, so the copy keeps its layout
            // without the prefab's world position.
            Matrix4x4 to = sp.worldToLocalMatrix;
            foreach (MeshFilter mf in sp.GetComponentsInChildren<MeshFilter>(true))
            {
                MeshRenderer mr = mf.GetComponent<MeshRenderer>();
                if (mr == null || mf.sharedMesh == null) continue;
                var part = new GameObject("part");
                part.transform.SetParent(root.transform, false);
                Matrix4x4 m = to * mf.transform.localToWorldMatrix;
                // Position comes from the matrix's last column, rotation from its z and y axes,
                // and scale from the axis lengths.
                part.transform.localPosition = m.GetColumn(3);
                part.transform.localRotation = Quaternion.LookRotation(m.GetColumn(2), m.GetColumn(1));
                part.transform.localScale = new Vector3(m.GetColumn(0).magnitude, m.GetColumn(1).magnitude, m.GetColumn(2).magnitude);
                part.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                // Shared materials are reused as they are, not copied.
                part.AddComponent<MeshRenderer>().sharedMaterials = mr.sharedMaterials;
            }
            // Wrapped in a parent tilted 60 degrees on Z; the parent is returned so Normalize
            // scales and places the whole tilted key.
            var tilt = new GameObject("key_tilt");
            root.transform.SetParent(tilt.transform, false);
            root.transform.localRotation = Quaternion.Euler(0f, 0f, 60f);
            return tilt;
        }

        // ------------------------------------------------------------------ builders

        private void BuildStage()
        {
            // The stage renders at 640 x 480 into the texture the preview RawImage shows.
            stageObj = PreviewStage.Create("ShopStage", StagePos, 640, 480, true);
            stage = stageObj.Root;
            turntable = stageObj.Turntable;
            cam = stageObj.Cam;
            rt = stageObj.Texture;
            preview.texture = rt;

            // the vendor's portrait, rendered on its own stage
            try
            {
                // A failed portrait hides its image and leaves portrait null, which ApplyVendor
                // and Close allow for.
                portrait = VendorPortrait.Create();
                portraitImg.texture = portrait.Texture;
            }
            catch (Exception e) { Plugin.Log.LogWarning("HatHunt: vendor portrait: " + e.Message); portraitImg.gameObject.SetActive(false); }
        }

        /// <summary>The HUD font the game's chat uses.</summary>
        internal static TMP_FontAsset Font()
        {
            // Null when no HUD is around; Txt and TxtBox then leave TextMeshPro's default font.
            HUDManager h = HUDManager.Instance;
            return h != null && h.chatText != null ? h.chatText.font : null;
        }

        /// <summary>
        /// Places a rect from the parent's top-left corner with y growing downward: y 90 becomes
        /// anchoredPosition -90.
        /// </summary>
        internal static RectTransform Box(Transform parent, string name, float x, float y, float w, float h)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform r = (RectTransform)go.transform;
            r.anchorMin = r.anchorMax = new Vector2(0f, 1f);
            r.pivot = new Vector2(0f, 1f);
            r.anchoredPosition = new Vector2(x, -y);
            r.sizeDelta = new Vector2(w, h);
            return r;
        }

        /// <summary>
        /// Stretches the rect over its parent, leaving inset pixels on every side.
        /// </summary>
        internal static void Fill(RectTransform r, float inset)
        {
            r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one;
            r.pivot = new Vector2(0.5f, 0.5f);
            r.offsetMin = new Vector2(inset, inset); r.offsetMax = new Vector2(-inset, -inset);
        }

        /// <summary>
        /// Raycast targets are off on every image so the HUD never swallows clicks.
        /// </summary>
        internal static Image Img(string name, Transform parent, Color c)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            Image im = go.AddComponent<Image>();
            im.color = c;
            im.raycastTarget = false;
            return im;
        }

        internal static Image ImgBox(Transform parent, string name, float x, float y, float w, float h, Color c)
        {
            RectTransform r = Box(parent, name, x, y, w, h);
            Image im = r.gameObject.AddComponent<Image>();
            im.color = c;
            im.raycastTarget = false;
            return im;
        }

        internal static TextMeshProUGUI Txt(string name, Transform parent, TMP_FontAsset font, float size, Color c, TextAlignmentOptions align)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            TextMeshProUGUI t = go.AddComponent<TextMeshProUGUI>();
            if (font != null) t.font = font;
            t.fontSize = size;
            t.color = c;
            t.alignment = align;
            t.richText = true;
            t.raycastTarget = false;
            t.enableWordWrapping = true;
            return t;
        }

        internal static TextMeshProUGUI TxtBox(Transform parent, string name, float x, float y, float w, float h,
                                               TMP_FontAsset font, float size, Color c, TextAlignmentOptions align)
        {
            RectTransform r = Box(parent, name, x, y, w, h);
            TextMeshProUGUI t = r.gameObject.AddComponent<TextMeshProUGUI>();
            if (font != null) t.font = font;
            t.fontSize = size;
            t.color = c;
            t.alignment = align;
            t.richText = true;
            t.raycastTarget = false;
            t.enableWordWrapping = true;
            return t;
        }

        private void BuildUI()
        {
            TMP_FontAsset font = Font();

            canvasGo = new GameObject("HatHunt_ShopCanvas");
            canvasGo.transform.SetParent(transform, false);
            Canvas canvas = canvasGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sort order 900 draws the window above lower-ordered overlay canvases.
            canvas.sortingOrder = 900;
            CanvasScaler scaler = canvasGo.AddComponent<CanvasScaler>();
            // Laid out for 1920 x 1080 and scaled with the screen, weighing width and height
            // equally.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            group = canvasGo.AddComponent<CanvasGroup>();
            group.interactable = false;
            group.blocksRaycasts = false;

            // A 62% black backdrop over the whole screen behind the panel.
            Image dim = Img("dim", canvasGo.transform, new Color(0f, 0f, 0f, 0.62f));
            Fill(dim.rectTransform, 0f);

            // outer border + panel
            Image border = Img("border", canvasGo.transform, new Color(0.62f, 0.42f, 0.16f, 1f));
            border.rectTransform.anchorMin = border.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            border.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            // The border is 3 px bigger on each side than the panel it frames.
            border.rectTransform.sizeDelta = new Vector2(W + 6f, H + 6f);
            Image panel = Img("panel", border.transform, new Color(0.055f, 0.048f, 0.042f, 0.98f));
            RectTransform pr = panel.rectTransform;
            pr.anchorMin = pr.anchorMax = new Vector2(0.5f, 0.5f);
            pr.pivot = new Vector2(0.5f, 0.5f);
            pr.sizeDelta = new Vector2(W, H);

            // header
            ImgBox(pr, "header", 0f, 0f, W, 72f, new Color(0.09f, 0.075f, 0.06f, 1f));
            ImgBox(pr, "headerLine", 0f, 72f, W, 2f, new Color(0.62f, 0.42f, 0.16f, 0.9f));
            titleText = TxtBox(pr, "title", 28f, 4f, 400f, 40f, font, 34f, new Color(1f, 0.72f, 0.3f), TextAlignmentOptions.Left);
            titleText.text = "<b>THE SHADY BOOTH</b>";
            titleText.characterSpacing = 5f;
            titleText.enableAutoSizing = true;        // longer vendor titles shrink instead of running into the tab pills
            titleText.fontSizeMin = 20f; titleText.fontSizeMax = 34f;
            titleText.enableWordWrapping = false;
            subText = TxtBox(pr, "sub", 30f, 40f, 405f, 32f, font, 13f, new Color(0.55f, 0.5f, 0.42f), TextAlignmentOptions.TopLeft);
            subText.lineSpacing = -12f;

            // tabs + their [Q]/[E] shortcuts
            for (int t = 0; t < 3; t++)
            {
                // Pills sit at x 445, 555 and 665; the third is 132 wide to fit "TRADE-UP", so [E]
                // goes at 802.
                float tabW = t == 2 ? 132f : 100f;
                float tabX = 445f + (t == 0 ? 0f : t == 1 ? 110f : 220f);
                tabPills[t] = ImgBox(pr, "tab" + t, tabX, 20f, tabW, 34f, new Color(0.13f, 0.11f, 0.09f));
                tabTexts[t] = Txt("tabText", tabPills[t].transform, font, 18f, Color.white, TextAlignmentOptions.Center);
                Fill(tabTexts[t].rectTransform, 2f);
                tabTexts[t].text = TabNames[t];
                tabTexts[t].fontStyle = FontStyles.Bold;
                tabTexts[t].characterSpacing = 3f;
            }
            TextMeshProUGUI q = TxtBox(pr, "q", 415f, 26f, 28f, 22f, font, 14f, new Color(1f, 0.83f, 0.35f), TextAlignmentOptions.Center);
            q.text = "[Q]";
            TextMeshProUGUI e = TxtBox(pr, "e", 802f, 26f, 28f, 22f, font, 14f, new Color(1f, 0.83f, 0.35f), TextAlignmentOptions.Center);
            e.text = "[E]";

            eventPill = ImgBox(pr, "eventPill", 34f, 100f, 300f, 32f, new Color(0.8f, 0.2f, 0.15f));
            eventText = Txt("eventText", eventPill.transform, font, 20f, Color.white, TextAlignmentOptions.Center);
            Fill(eventText.rectTransform, 2f);
            eventText.fontStyle = FontStyles.Bold;
            eventText.characterSpacing = 4f;

            TextMeshProUGUI credLabel = TxtBox(pr, "creditsLabel", 900f, 8f, 312f, 18f, font, 15f, new Color(0.55f, 0.5f, 0.42f), TextAlignmentOptions.Right);
            credLabel.text = "CREW CREDITS";
            credLabel.characterSpacing = 4f;
            creditsText = TxtBox(pr, "credits", 900f, 24f, 312f, 44f, font, 38f, new Color(1f, 0.83f, 0.35f), TextAlignmentOptions.Right);
            creditsText.fontStyle = FontStyles.Bold;

            // preview, with a rim that takes the rarity colour
            previewFrame = ImgBox(pr, "previewFrame", 22f, 88f, 624f, 474f, new Color(0.18f, 0.15f, 0.12f));
            // The preview sits 2 px inside its rim so the rarity colour shows around it.
            preview = Box(pr, "preview", 24f, 90f, 620f, 470f).gameObject.AddComponent<RawImage>();
            preview.raycastTarget = false;
            eventPill.transform.SetAsLastSibling();       // the today's-special banner sits in front of the preview

            // the vendor, bottom-left of the preview pane
            ImgBox(pr, "portraitFrame", 30f, 398f, 154f, 154f, new Color(0.62f, 0.42f, 0.16f, 0.95f));
            portraitImg = Box(pr, "portrait", 32f, 400f, 150f, 150f).gameObject.AddComponent<RawImage>();
            portraitImg.raycastTarget = false;
            ImgBox(pr, "portraitNameBack", 32f, 528f, 150f, 22f, new Color(0f, 0f, 0f, 0.65f));
            portraitName = TxtBox(pr, "portraitName", 32f, 529f, 150f, 20f, font, 14f, Color.white, TextAlignmentOptions.Center);
            portraitName.fontStyle = FontStyles.Bold;
            // The stripe covers the bottom 4 px of the preview (90 + 470 = 560).
            rarityStripe = ImgBox(pr, "stripe", 24f, 556f, 620f, 4f, Color.white);

            // the vendor's line, under the preview
            quoteText = TxtBox(pr, "quote", 26f, 568f, 616f, 50f, font, 18f, new Color(0.86f, 0.8f, 0.68f), TextAlignmentOptions.TopLeft);

            // info column
            nameText = TxtBox(pr, "name", 672f, 90f, 544f, 84f, font, 32f, Color.white, TextAlignmentOptions.TopLeft);
            nameText.fontStyle = FontStyles.Bold;
            nameText.enableAutoSizing = true;
            nameText.fontSizeMin = 20f; nameText.fontSizeMax = 32f;
            rarityText = TxtBox(pr, "rarity", 672f, 176f, 544f, 26f, font, 20f, Color.white, TextAlignmentOptions.Left);
            rarityText.characterSpacing = 4f;
            typeText = TxtBox(pr, "type", 672f, 204f, 544f, 26f, font, 18f, new Color(0.7f, 0.66f, 0.6f), TextAlignmentOptions.Left);

            ImgBox(pr, "divider", 672f, 238f, 544f, 2f, new Color(0.3f, 0.25f, 0.2f));
            effectsText = TxtBox(pr, "effects", 672f, 250f, 544f, 150f, font, 21f, Color.white, TextAlignmentOptions.TopLeft);
            effectsText.lineSpacing = 6f;
            flavorText = TxtBox(pr, "flavor", 672f, 402f, 544f, 60f, font, 17f, new Color(0.62f, 0.58f, 0.5f), TextAlignmentOptions.TopLeft);
            flavorText.fontStyle = FontStyles.Italic;

            priceText = TxtBox(pr, "price", 672f, 462f, 544f, 58f, font, 48f, new Color(1f, 0.83f, 0.35f), TextAlignmentOptions.Left);
            priceText.fontStyle = FontStyles.Bold;
            haveText = TxtBox(pr, "have", 672f, 520f, 544f, 28f, font, 18f, Color.white, TextAlignmentOptions.Left);

            // buy button + its hold-to-confirm progress bar
            Image buyBorder = ImgBox(pr, "buyBorder", 670f, 554f, 548f, 58f, new Color(0.62f, 0.42f, 0.16f));
            buyBox = Img("buyBox", buyBorder.transform, new Color(0.2f, 0.15f, 0.07f));
            Fill(buyBox.rectTransform, 2f);
            buyFill = Img("buyFill", buyBox.transform, new Color(1f, 0.7f, 0.2f, 0.55f));
            buyFillRt = buyFill.rectTransform;
            // Anchored on the left with zero width; Refresh widens it by moving anchorMax.x.
            buyFillRt.anchorMin = new Vector2(0f, 0f); buyFillRt.anchorMax = new Vector2(0f, 1f);
            buyFillRt.offsetMax = buyFillRt.offsetMin = Vector2.zero;
            buyText = Txt("buyText", buyBox.transform, font, 22f, new Color(1f, 0.92f, 0.75f), TextAlignmentOptions.Center);
            Fill(buyText.rectTransform, 2f);
            buyText.fontStyle = FontStyles.Bold;
            buyText.characterSpacing = 3f;

            // carousel strip
            ImgBox(pr, "carouselBack", 0f, 626f, W, 104f, new Color(0.035f, 0.03f, 0.026f));
            // Same width as the fallback BuildCarousel uses before layout runs.
            carousel = Box(pr, "carousel", 24f, 632f, 1192f, 92f);
            moreLeft = TxtBox(pr, "moreL", 4f, 650f, 22f, 56f, font, 30f, new Color(1f, 0.72f, 0.3f), TextAlignmentOptions.Center);
            moreLeft.text = "<";
            moreRight = TxtBox(pr, "moreR", 1214f, 650f, 22f, 56f, font, 30f, new Color(1f, 0.72f, 0.3f), TextAlignmentOptions.Center);
            moreRight.text = ">";

            // hint strip
            hintText = TxtBox(pr, "hints", 0f, 740f, W, 30f, font, 17f, new Color(0.6f, 0.55f, 0.47f), TextAlignmentOptions.Center);
            hintText.text = "<color=#FFD54A>[Q] [E]</color> buy / sell / trade      <color=#FFD54A>[A] [D]</color> browse      "
                          + "hold <color=#FFD54A>[SPACE]</color> confirm      <color=#FFD54A>[ESC]</color> leave";

            // Hidden until DoOpen activates it.
            canvasGo.SetActive(false);
        }

        // ------------------------------------------------------------------ audio

        private void StartMusic()
        {
            if (music == null)
            {
                // Both sources are created once, on the first open, and then reused.
                music = gameObject.AddComponent<AudioSource>();
                music.loop = true;
                music.playOnAwake = false;
                music.spatialBlend = 0f;
                // ignoreListenerPause keeps the music and effects playing even while the audio
                // listener is paused.
                music.ignoreListenerPause = true;
                music.priority = 10;
                sfx = gameObject.AddComponent<AudioSource>();
                sfx.playOnAwake = false;
                sfx.spatialBlend = 0f;
                sfx.ignoreListenerPause = true;
            }
            musicFadeOut = false;
            float vol = Mathf.Clamp01(Plugin.CfgMusicVolume.Value);
            // A volume setting of zero skips the music entirely.
            if (vol <= 0f) return;
            // the booth is already playing its own song
            if (HatBooth.Instance != null && HatBooth.Instance.HasSong) return;
            AudioClip clip = ShopMusic.Clip;
            if (clip == null) return;
            if (music.clip != clip) music.clip = clip;
            // Starts silent and lets TickMusic fade it in, resuming from the paused position when
            // there is one.
            if (!music.isPlaying)
            {
                music.volume = 0f;
                if (music.time > 0.01f) music.UnPause();
                else music.Play();
            }
        }

        /// <summary>Fades the music toward its level (ducked under the vendor's voice) and pauses it once closed and silent.</summary>
        private void TickMusic()
        {
            if (music == null || !music.isPlaying) return;
            // The target is silence when closed or fading, otherwise the configured volume, cut to
            // 45% while the vendor speaks.
            float target = !open || musicFadeOut ? 0f : Mathf.Clamp01(Plugin.CfgMusicVolume.Value) * (VendorVoice.Speaking ? 0.45f : 1f);
            // Falls at 0.7 and rises at 0.9 volume per second, so a full fade from 1 to 0 takes
            // about 1.4 s.
            music.volume = Mathf.MoveTowards(music.volume, target, Time.unscaledDeltaTime * (target <= music.volume ? 0.7f : 0.9f));
            // Paused, not stopped, once silent, so StartMusic can resume mid-song.
            if (!open && music.volume <= 0.001f)
            {
                music.Pause();
                musicFadeOut = false;
            }
            else if (open && musicFadeOut) musicFadeOut = false;
        }

        private void PlaySfx(AudioClip c, float vol)
        {
            // Plays nothing before the sources exist or when a clip is missing.
            if (sfx != null && c != null) sfx.PlayOneShot(c, vol);
        }
    }
}
