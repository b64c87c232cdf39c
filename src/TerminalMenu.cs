/*
 * Drives a keyboard-navigated hat menu inside the game terminal, backed by page state held in
 * static fields. Open resets to the root page and returns the first node; after that, Tick runs
 * each frame, turns a key press into a Handle call and then Redraw, which re-renders the whole
 * screen. Items and Render both read the current page. Items rebuilds that page's selectable rows
 * on every call, so counts and disabled states always match the live Collection and Economy data.
 * Go and Back form a page stack, and Back on an empty stack closes the menu.
 */
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;

namespace HatHunt;

// In-terminal hat menu. Input is polled every frame in Tick() through the new Input System
// keyboard, and the screen text is kept read-only while the menu is open so the keys do not
// type into it. Each redraw assigns both screenText.text and currentText, with the terminal's
// modifyingText flag raised only for that assignment. Closing restores editability and, unless
// silent, loads a short node that tells the player how to reopen the menu.
public static class TerminalMenu
{
    /// <summary>
    /// Set by Open and cleared by Close; Tick and Redraw do nothing while it is false.
    /// </summary>
    public static bool IsOpen { get; private set; }
    /// <summary>
    /// The terminal passed to Open. Close does not clear it.
    /// </summary>
    private static Terminal term;

    /// <summary>
    /// Column count used for the ruled lines and for right-aligning the key count in the header.
    /// </summary>
    private const int Width = 50;
    /// <summary>
    /// Size of the scrolling list window, and also the step taken by the A/D page keys.
    /// </summary>
    private const int VisibleItems = 11;

    private enum Page { Root, Collection, HatDetail, Trade, TradeConfirm, Crates, CrateConfirm, Stock, StockDetail }
    private static Page page = Page.Root;
    /// <summary>
    /// Holds one page-and-cursor pair per Go call; Back pops one, and an empty stack means Back
    /// closes the menu.
    /// </summary>
    private static readonly Stack<KeyValuePair<Page, int>> history = new();
    /// <summary>
    /// cursor indexes the current page's Items() list; detailIndex indexes Collection.Hats or
    /// Economy.Stock, depending on which detail page is showing.
    /// </summary>
    private static int cursor, detailIndex;
    private static Rarity tradeRarity;
    /// <summary>
    /// Filled by Economy.AutoPick when a trade row is chosen; TradeConfirm lists these hats and
    /// sends them to RequestTrade.
    /// </summary>
    private static List<HatKey> tradePick = new();
    private static CrateType crate;
    private static string flash;
    /// <summary>
    /// Compared against Time.time; once passed, Tick drops the flash and redraws.
    /// </summary>
    private static float flashUntil;
    private static Key heldKey = Key.None;
    /// <summary>
    /// Measured in Time.unscaledTime, so key repeat keeps working when the time scale changes.
    /// </summary>
    private static float repeatAt;
    /// <summary>
    /// Cached node handed back by CurrentNode; Open replaces it.
    /// </summary>
    private static TerminalNode node;

    /// <summary>
    /// One list row. A disabled row is drawn grey, and Enter on it does nothing.
    /// </summary>
    private class Item
    {
        public string Label;
        public Action Select;
        public bool Disabled;
        public Item(string l, Action a, bool disabled = false) { Label = l; Select = a; Disabled = disabled; }
    }

    /// <summary>
    /// Does not reset flash or the held key, so a pending flash can still appear on the first
    /// render.
    /// </summary>
    public static TerminalNode Open(Terminal t)
    {
        term = t;
        IsOpen = true;
        page = Page.Root;
        cursor = 0;
        history.Clear();
        node = MakeNode(Render());
        return node;
    }

    /// <summary>
    /// Builds a node only when none is cached, so the returned text is from when that node was
    /// made.
    /// </summary>
    public static TerminalNode CurrentNode() => node != null ? node : node = MakeNode(Render());

    private static void Close(bool silently)
    {
        // Cleared before any terminal work, so the menu counts as closed even if the restore below
        // throws.
        IsOpen = false;
        if (term == null)
            return;
        try
        {
            // Restore widget editability before loading a real node.
            term.screenText.readOnly = false;
            if (!silently)
            {
                var bye = MakeNode("Closed the hat menu. Type HATS to open it again.\n\n");
                term.LoadNewNode(bye);
                term.screenText.ActivateInputField();
                term.screenText.Select();
            }
        }
        catch (Exception e) { Plugin.Log.LogDebug("menu close: " + e.Message); }
    }

    /// <summary>
    /// Creates a fresh node on each call; clearPreviousText makes it replace the screen rather than
    /// append to it.
    /// </summary>
    private static TerminalNode MakeNode(string text)
    {
        var n = ScriptableObject.CreateInstance<TerminalNode>();
        n.displayText = text;
        n.clearPreviousText = true;
        n.maxCharactersToType = 25;
        n.terminalEvent = "";
        n.playSyncedClip = -1;
        return n;
    }

    /// <summary>
    /// Reflection handle for Terminal's modifyingText field, looked up once on first use.
    /// </summary>
    private static System.Reflection.FieldInfo modifyingField;

    private static void SetModifying(bool v)
    {
        if (modifyingField == null)
            modifyingField = AccessTools.Field(typeof(Terminal), "modifyingText");
        // When the field cannot be found, the null check skips the write quietly.
        modifyingField?.SetValue(term, v);
    }

    public static void Redraw()
    {
        if (!IsOpen || term == null)
            return;
        try
        {
            // The rendered text of the current page.
            string text = Render();
            // modifyingText is raised only across the assignment of the new page text.
            SetModifying(true);
            term.screenText.text = text;
            term.currentText = text;
            term.textAdded = 0;
            SetModifying(false);
            if (term.scrollBarVertical != null)
                term.scrollBarVertical.value = 1f;
        }
        catch (Exception e) { Plugin.Log.LogDebug("menu redraw: " + e.Message); }
    }

    /// <summary>
    /// Runs every frame. Leaving the terminal (inTerminalMenu false), or losing the terminal or the
    /// local player, closes the menu without the goodbye node.
    /// </summary>
    public static void Tick()
    {
        if (!IsOpen)
            return;
        var p = HatManager.LocalPlayer;
        if (term == null || p == null || !p.inTerminalMenu)
        {
            Close(silently: true);
            return;
        }
        // Reapplied every frame and any failure is ignored, so keys never type into the widget.
        try { term.screenText.readOnly = true; } catch { }

        var kb = Keyboard.current;
        if (kb == null)
            return;

        Key press = Key.None;
        // The first key in this array order that went down this frame wins; pressing W and S in
        // the same frame gives W.
        foreach (var k in new[] { Key.UpArrow, Key.W, Key.DownArrow, Key.S, Key.LeftArrow, Key.A, Key.RightArrow, Key.D,
                                  Key.Enter, Key.NumpadEnter, Key.Space, Key.Backspace })
        {
            if (kb[k].wasPressedThisFrame) { press = k; break; }
        }
        if (press != Key.None)
        {
            heldKey = press;
            // A fresh press schedules the first auto-repeat 0.35 s later.
            repeatAt = Time.unscaledTime + 0.35f;
        }
        else if (heldKey != Key.None && kb[heldKey].isPressed && Time.unscaledTime > repeatAt && IsMoveKey(heldKey))
        {
            press = heldKey;
            repeatAt = Time.unscaledTime + 0.07f;
        }
        else if (heldKey != Key.None && !kb[heldKey].isPressed)
        {
            // Releasing the key ends repeat, so the next press starts a new 0.35 s delay.
            heldKey = Key.None;
        }

        // A redraw also happens when a flash expires with no key pressed, so the message
        // disappears on its own.
        bool redraw = Time.time > flashUntil && flash != null;
        if (redraw) flash = null;
        if (press != Key.None) { Handle(press); redraw = true; }
        if (redraw) Redraw();
    }

    private static bool IsMoveKey(Key k) =>
        k == Key.UpArrow || k == Key.W || k == Key.DownArrow || k == Key.S;

    /// <summary>
    /// Reads the rows before acting, so an action runs against the list that was on screen. Enter,
    /// NumpadEnter and Space all reach the default branch.
    /// </summary>
    private static void Handle(Key k)
    {
        var items = Items();
        switch (k)
        {
            case Key.LeftArrow: case Key.A:   cursor = Mathf.Max(0, cursor - VisibleItems); break;
            // Clamped to the last row. With 30 rows and the cursor at 25, D gives min(29, 36) =
            // 29. With no rows it stays at 0.
            case Key.RightArrow: case Key.D:  cursor = Mathf.Min(Mathf.Max(0, items.Count - 1), cursor + VisibleItems); break;
            case Key.UpArrow: case Key.W:     cursor = Mathf.Max(0, cursor - 1); break;
            case Key.DownArrow: case Key.S:   cursor = Mathf.Min(Mathf.Max(0, items.Count - 1), cursor + 1); break;
            case Key.Backspace:               Back(); break;
            default:
                // The bounds check makes Enter a no-op on an empty page.
                if (cursor < items.Count && !items[cursor].Disabled && items[cursor].Select != null)
                    items[cursor].Select();
                break;
        }
        // Plays after every handled key, including a Backspace that closes the menu.
        PlayClick();
    }

    /// <summary>
    /// Plays a random keyboard clip at volume 0.6. Any failure is ignored, so a missing clip never
    /// breaks navigation.
    /// </summary>
    private static void PlayClick()
    {
        try
        {
            if (term != null && term.terminalAudio != null && term.keyboardClips != null && term.keyboardClips.Length > 0)
                term.terminalAudio.PlayOneShot(term.keyboardClips[UnityEngine.Random.Range(0, term.keyboardClips.Length)], 0.6f);
        }
        catch { }
    }

    private static void Go(Page p, int newCursor = 0)
    {
        // Saving the cursor lets Back return to the exact row the player left.
        history.Push(new KeyValuePair<Page, int>(page, cursor));
        page = p;
        cursor = newCursor;
    }

    private static void Back()
    {
        // Backspace on the root page, like the Exit row, closes the menu and shows the reopen
        // hint.
        if (history.Count == 0) { Close(silently: false); return; }
        var prev = history.Pop();
        page = prev.Key;
        cursor = prev.Value;
    }

    private static void Flash(string s, float secs = 4f)
    {
        flash = s;
        flashUntil = Time.time + secs;
    }

    /// <summary>
    /// Rebuilt on every call from Handle and Render. The trade size is never below 2, whatever the
    /// config holds.
    /// </summary>
    private static List<Item> Items()
    {
        var r = new List<Item>();
        int trade = Mathf.Max(2, Plugin.CfgTradeCount.Value);
        switch (page)
        {
            case Page.Root:
                // Opens the collection with the cursor on the equipped hat; a negative
                // EquippedIndex becomes row 0.
                r.Add(new Item("Collection          (" + Collection.Hats.Count + " hats)", () => Go(Page.Collection, Mathf.Max(0, Collection.EquippedIndex))));
                r.Add(new Item($"Trade-up            ({trade} for 1 better)", () => Go(Page.Trade)));
                r.Add(new Item("Old crates          (" + Collection.Crates.Sum() + " crates, " + Collection.Keys + " keys)", () => Go(Page.Crates), Collection.Crates.Sum() == 0));
                r.Add(new Item("Shady booth stock   (" + Economy.Stock.Count(s => !s.Sold) + " for sale)", () =>
                {
                    // When online, the stock is requested from the host before the page opens;
                    // until it arrives, Render shows "(loading...)".
                    if (HatNet.Online) HatNet.ToHost(HatNet.MsgStoreReq, Array.Empty<byte>());
                    Go(Page.Stock);
                }));
                r.Add(new Item("Exit", () => Close(false)));
                break;
            case Page.Collection:
                for (int i = 0; i < Collection.Hats.Count; i++)
                {
                    // Copied because a for-loop variable is shared by every lambda made in the
                    // loop; without the copy every row would open the last index.
                    int idx = i;
                    var hat = HatGen.Generate(Collection.Hats[i]);
                    r.Add(new Item((i == Collection.EquippedIndex ? "* " : "  ") + Colored(hat, 40), () =>
                    {
                        detailIndex = idx;
                        Go(Page.HatDetail);
                    }));
                }
                break;
            case Page.HatDetail:
                r.Add(new Item("Back", Back));
                break;
            case Page.Trade:
                foreach (Rarity rarity in Enum.GetValues(typeof(Rarity)))
                {
                    // Legendary gets no row, and every other rarity targets the enum value one
                    // above it.
                    if (rarity == Rarity.Legendary)
                        continue;
                    int count = Collection.Hats.Count(k => k.Rarity == rarity);
                    var rr = rarity;
                    // A row is disabled when AutoPick finds fewer than the trade size, and its
                    // label shows found/needed, e.g. 3/5.
                    var auto = Economy.AutoPick(rarity);
                    string label = $"{Economy.RarityTag(rarity).PadRight(0)}  ->  {Economy.RarityTag((Rarity)((byte)rarity + 1))}   ({auto.Count}/{trade})";
                    r.Add(new Item(label, () =>
                    {
                        tradeRarity = rr;
                        // AutoPick runs again at selection, so the confirm page uses the
                        // collection as it is at that moment.
                        tradePick = Economy.AutoPick(rr);
                        Go(Page.TradeConfirm);
                    }, auto.Count < trade));
                }
                break;
            case Page.TradeConfirm:
                r.Add(new Item("<color=#9CFFB0>Confirm trade</color>", () =>
                {
                    // RequestTrade returns an error text or null. On success the menu flashes for
                    // 8 s and returns to the trade list, and the outcome shows later through
                    // Economy.LastResult.
                    string err = Economy.RequestTrade(tradePick);
                    if (err != null) Flash("<color=#FF7B7B>" + err + "</color>");
                    else { Flash("<color=#FFD54A>Trading... the result will show here.</color>", 8f); Back(); }
                }));
                r.Add(new Item("Cancel", Back));
                break;
            case Page.Crates:
                for (int i = 0; i < Economy.CrateTypeCount; i++)
                {
                    int ci = i;
                    // Rows are built by crate index, cast to CrateType, and disabled when the
                    // player holds none of that type.
                    r.Add(new Item(Collection.Crates[i] + "x " + Economy.CrateName(i), () => { crate = (CrateType)ci; Go(Page.CrateConfirm); },
                        Collection.Crates[i] <= 0));
                }
                break;
            case Page.CrateConfirm:
                // Disabled when the player has no keys left.
                r.Add(new Item("<color=#9CFFB0>Use a key and open it</color>", () =>
                {
                    string err = Economy.RequestOpen(crate);
                    if (err != null) Flash("<color=#FF7B7B>" + err + "</color>");
                    else { Flash("<color=#FFD54A>*click* ... *creak*</color>", 8f); Back(); }
                }, Collection.Keys <= 0));
                r.Add(new Item("Cancel", Back));
                break;
            case Page.Stock:
                for (int i = 0; i < Economy.Stock.Count; i++)
                {
                    int si = i;
                    var it = Economy.Stock[i];
                    string label;
                    if (it.Mystery)
                    {
                        // Mystery items never show their Display hat, either here or on the detail
                        // page.
                        label = it.Sold ? "<color=#777777>SOLD   Mystery hat</color>"
                                        : ("$" + it.Price).PadRight(7) + "<color=#C58BFF>??? Mystery hat (under a tarp)</color>";
                    }
                    else
                    {
                        var h = HatGen.Generate(it.Display);
                        label = it.Sold ? "<color=#777777>SOLD   " + Plain(h, 36) + "</color>"
                                        : ("$" + it.Price).PadRight(7) + Colored(h, 36) + (it.Discounted ? " <color=#FF5A4A>SALE</color>" : "") + (it.PreOwned ? " <color=#999999>(used)</color>" : "");
                    }
                    r.Add(new Item(label, () => { detailIndex = si; Go(Page.StockDetail); }));
                }
                break;
            case Page.StockDetail:
                r.Add(new Item("Back", Back));
                break;
        }
        return r;
    }

    /// <summary>
    /// Keeps the result at most max characters long: a 45-character name with max 40 becomes its
    /// first 39 characters plus ".".
    /// </summary>
    private static string Plain(Hat h, int max) => h.Name.Length <= max ? h.Name : h.Name.Substring(0, max - 1) + ".";
    private static string Colored(Hat h, int max) => "<color=" + HatGen.RarityHex(h.Key.Rarity) + ">" + Plain(h, max) + "</color>";

    /// <summary>
    /// Root, and any page not listed, shows as MAIN MENU.
    /// </summary>
    private static string Title() => page switch
    {
        Page.Collection => "COLLECTION",
        Page.HatDetail => "HAT DETAILS",
        Page.Trade => "TRADE-UP",
        Page.TradeConfirm => "CONFIRM TRADE",
        Page.Crates => "CRATES",
        Page.CrateConfirm => "OPEN CRATE",
        Page.Stock => "SHADY BOOTH STOCK",
        Page.StockDetail => "STOCK DETAILS",
        _ => "MAIN MENU",
    };

    private static string Rule(char c) => new string(c, Width);

    /// <summary>
    /// Builds the header, the page-specific body, the windowed item list, one message line and the
    /// key help. As a side effect it clamps cursor to the current list.
    /// </summary>
    private static string Render()
    {
        var b = new StringBuilder();
        b.Append("\n<color=#FFB020>").Append(Rule('=')).Append("</color>\n");
        string title = " HAT HUNT  //  " + Title();
        string keys = "Keys " + Collection.Keys + "  ";
        // Pads the title so the key count sits at the right edge. " HAT HUNT  //  MAIN MENU" is 24
        // characters and "Keys 3  " is 8, so 50 - 24 - 8 = 18 spaces. At least one space is always
        // kept.
        b.Append("<color=#FFB020>").Append(title).Append(new string(' ', Math.Max(1, Width - title.Length - keys.Length))).Append(keys).Append("</color>\n");
        b.Append("<color=#FFB020>").Append(Rule('=')).Append("</color>\n");
        int trade = Mathf.Max(2, Plugin.CfgTradeCount.Value);

        switch (page)
        {
            case Page.Root:
                var eq = Collection.Equipped;
                b.Append(" Wearing: ").Append(eq == null ? "<color=#999999>nothing</color>" : HatGen.Generate(eq.Value).RichName()).Append('\n');
                b.Append(" <color=#999999>Change hats at the hat rack on the ship.</color>\n\n");
                break;
            case Page.HatDetail:
            case Page.StockDetail:
                Hat shown = null;
                // detailIndex is checked against the current list, which may have shrunk since the
                // row was chosen; an out-of-range index just shows a blank body.
                if (page == Page.HatDetail && detailIndex < Collection.Hats.Count)
                    shown = HatGen.Generate(Collection.Hats[detailIndex]);
                if (page == Page.StockDetail && detailIndex < Economy.Stock.Count)
                {
                    // A mystery item prints its tarp text and leaves shown null, so no hat details
                    // follow.
                    if (Economy.Stock[detailIndex].Mystery)
                        b.Append(" <color=#C58BFF>??? Mystery hat</color>\n Something lumpy under a tarp. \"At least Rare,\" he says.\n Price: <color=#FFD54A>$" + Economy.Stock[detailIndex].Price + "</color>\n");
                    else
                        shown = HatGen.Generate(Economy.Stock[detailIndex].Display);
                }
                if (shown != null)
                {
                    // A wig flag wins over an anime flag when both are set.
                    string kind = shown.Design.Wig != 0 ? "Wig" : shown.Design.Anime != 0 ? "Anime hat" : "Hat";
                    b.Append(" ").Append(kind).Append(" - ")
                     .Append(HatDesign.SurfaceName(shown.Design.CrownSurface)).Append('\n').Append('\n');
                    // Blank tooltip lines are dropped and every other line is indented by one
                    // space.
                    foreach (string line in shown.Tooltip().Split('\n'))
                        if (line.Length > 0)
                            b.Append(" ").Append(line).Append('\n');
                    if (page == Page.StockDetail)
                    {
                        var s = Economy.Stock[detailIndex];
                        // A discounted unsold item shows its struck-through list price before the
                        // current price.
                        b.Append("\n ").Append(!s.Sold ? "Price: " + (s.Discounted ? "<color=#888888><s>$" + s.ListPrice + "</s></color> " : "") + "<color=#FFD54A>$" + s.Price + "</color>  (buy it at the booth)" : "<color=#777777>SOLD</color>").Append('\n');
                    }
                    else if (detailIndex == Collection.EquippedIndex)
                        b.Append("\n <color=#9CFFB0>You're wearing this.</color>\n");
                }
                b.Append('\n');
                break;
            case Page.Trade:
                b.Append(" Trade ").Append(trade).Append(" hats of one rarity for 1 random hat\n of the next rarity. The hat you wear is never used.\n\n");
                break;
            case Page.TradeConfirm:
                b.Append(" Trading in:\n");
                foreach (var k in tradePick)
                    b.Append("   ").Append(HatGen.Generate(k).RichName()).Append('\n');
                b.Append("\n for a random ").Append(Economy.RarityTag((Rarity)((byte)tradeRarity + 1))).Append(" hat.\n\n");
                break;
            case Page.Crates:
                b.Append(" <color=#999999>Crates are physical items now: drop one and use a\n Key on it. These are crates saved from older versions.</color>\n");
                b.Append(" Old Hat Keys: ").Append(Collection.Keys).Append("\n\n");
                break;
            case Page.CrateConfirm:
                b.Append(" ").Append(Economy.CrateName((byte)crate)).Append("\n Contains ").Append(Economy.CrateInfo((byte)crate)).Append(".\n");
                b.Append(" Uses 1 of your ").Append(Collection.Keys).Append(" keys.\n\n");
                break;
            case Page.Stock:
                // Picks one of three lines: at the Company, a vendor active on this moon, or
                // neither.
                b.Append(!Economy.AtCompany()
                    ? (!Encounters.VendorActive ? " <color=#999999>Buy these at the shady booth at the Company.\n New stock every day.</color>\n"
                                                : " <color=#9CFFB0>" + Vendors.Def.Name + " set up shop outside, on this moon!</color>\n")
                    : " <color=#9CFFB0>The booth is open - by the storage containers.</color>\n");
                // The vendor line is shown only once StockDay is non-negative.
                if (Economy.StockDay >= 0)
                    b.Append(" Today: <color=").Append(Vendors.Def.Hex).Append(">").Append(Vendors.Def.Name).Append("</color> <color=#999999>- ").Append(Vendors.Def.Blurb).Append("</color>\n");
                {
                    var ev = Economy.EventTitle(Economy.Event);
                    if (ev != null)
                        b.Append(" <color=").Append(Economy.EventColor(Economy.Event)).Append(">** ").Append(ev).Append(" **</color>\n");
                }
                {
                    int c = Economy.Credits();
                    // A negative credit value is treated as unknown and hidden.
                    if (c >= 0) b.Append(" Credits: <color=#FFD54A>$").Append(c).Append("</color>\n");
                }
                b.Append('\n');
                if (Economy.Stock.Count == 0) b.Append("  (loading...)\n");
                break;
        }

        var items = Items();
        // Pulls the cursor back when the list has shrunk, for example after hats were traded away.
        if (cursor >= items.Count) cursor = Mathf.Max(0, items.Count - 1);
        // Centres the window on the cursor. With 30 rows and the cursor at 20, start is clamp(15,
        // 0, 19) = 15 and end is 26, so both "^ more" and "v more (4)" appear. With the cursor at
        // 27, start is 19 and the bottom marker goes away.
        int start = Mathf.Clamp(cursor - VisibleItems / 2, 0, Mathf.Max(0, items.Count - VisibleItems));
        int end = Mathf.Min(items.Count, start + VisibleItems);
        if (start > 0) b.Append("   <color=#777777>^ more</color>\n");
        for (int i = start; i < end; i++)
        {
            var it = items[i];
            // Grey has to cover the whole row, so the label's own colour tags are stripped first.
            string label = !it.Disabled ? it.Label : "<color=#666666>" + StripColor(it.Label) + "</color>";
            if (i == cursor)
                b.Append(" <color=#FFD54A>> </color>").Append(label).Append('\n');
            else
                b.Append("   ").Append(label).Append('\n');
        }
        if (end < items.Count) b.Append("   <color=#777777>v more (" + (items.Count - end) + ")</color>\n");
        if (items.Count == 0) b.Append("   <color=#999999>(nothing here yet)</color>\n");

        // A flash takes priority; otherwise Economy.LastResult shows for 20 s after
        // LastResultTime.
        if (flash != null) b.Append('\n').Append(" ").Append(flash).Append('\n');
        else if (Economy.LastResult != null && Time.time - Economy.LastResultTime < 20f) b.Append('\n').Append(Economy.LastResult).Append('\n');
        b.Append('\n').Append("<color=#777777>").Append(Rule('-')).Append("\n [W/S] move  [A/D] page  [ENTER] select  [BKSP] back</color>\n");
        return b.ToString();
    }

    // List labels carry their own colour tags; for a muted (disabled) row we strip them so the
    // grey colour applies to the whole row.
    private static string StripColor(string s)
    {
        var sb = new System.Text.StringBuilder();
        bool inTag = false;
        for (int i = 0; i < s.Length; i++)
        {
            char ch = s[i];
            // A '<' opens a tag only when a letter, '/' or '#' follows it, so text like "< 5" is
            // kept. Everything up to the next '>' is dropped, so "<color=#FF0>Hat</color>" becomes
            // "Hat", and an unclosed tag drops the rest of the string.
            if (!inTag && ch == '<' && i + 1 < s.Length && (char.IsLetter(s[i + 1]) || s[i + 1] == '/' || s[i + 1] == '#')) { inTag = true; continue; }
            if (inTag && ch == '>') { inTag = false; continue; }
            if (!inTag) sb.Append(ch);
        }
        return sb.ToString();
    }
}
