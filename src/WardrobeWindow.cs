/*
 * Runs a keyboard-driven hat rack overlay for the local player. It locks the player's look, move
 * and interact input, shows a screen-space panel, and renders a 3D preview through a
 * CharacterStudio render texture. Each frame, Update first checks the conditions that close the
 * window. It then rebuilds the filtered, sorted list of owned hats when its signature changes, and
 * handles keys for filtering, browsing, wearing, holding G to take a hat down, and adjusting the
 * fit. Refresh redraws the carousel and the info readout, rebuilding only when cached signature
 * strings change. Config writes are held back while the window is open and saved once in Close.
 */
using System;
using System.Collections.Generic;
using System.Text;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace HatHunt
{
    /// <summary>
    /// One MonoBehaviour holds all window state. It is created on first Open and reused after that.
    /// </summary>
    public class WardrobeWindow : MonoBehaviour
    {
        /// <summary>
        /// Set by Open the first time the window is needed. Its GameObject is kept alive with
        /// DontDestroyOnLoad.
        /// </summary>
        public static WardrobeWindow Instance;

        /// <summary>
        /// Panel width and height in canvas units. The canvas scales from a 1920x1080 reference
        /// resolution, set in BuildUI.
        /// </summary>
        private const float W = 1240f, H = 780f;
        /// <summary>
        /// Seconds that G must be held before TakeDown fires. Refresh also divides holdT by this to
        /// size the progress bar.
        /// </summary>
        private const float HoldTakeDown = 0.8f;

        // ---------------------------------------------------------------- state
        private bool open, needRelease;
        /// <summary>
        /// The rack the window was opened from. Update closes the window if the rack is destroyed
        /// or the player moves more than 5 units away from it.
        /// </summary>
        private Transform rack;
        /// <summary>
        /// The player whose input Lock disabled. Unlock restores that player and clears this field,
        /// so calling Unlock twice does nothing.
        /// </summary>
        private PlayerControllerB locked;
        /// <summary>
        /// Health when the window opened. Any drop below it closes the window.
        /// </summary>
        private int openHealth;

        // carousel
        private List<int> entries = new List<int>();     // -1 = no hat, else index into Collection
        /// <summary>
        /// Starts at 0 (ALL) on every open. Q and E wrap it through the four filters.
        /// </summary>
        private int filter;                              // index into Filters
        /// <summary>
        /// Indexes entries, not Collection.Hats. Entry 0 is always the no-hat slot, so at least one
        /// entry exists.
        /// </summary>
        private int sel;
        /// <summary>
        /// openedAt drives the 0.30 s guard on Q/E and Space/Enter. repeatAt schedules the next
        /// auto-repeat step while A/D is held.
        /// </summary>
        private float openedAt, repeatAt;
        private float holdT;                             // holding g to take the selected hat down
        /// <summary>
        /// Filter, collection version and hat count joined with "|". Setting it to null makes the
        /// next RebuildList run in full.
        /// </summary>
        private string listSig;

        // 3D
        private CharacterStudio studio;
        /// <summary>
        /// Fallback preview used only when studio capture failed. It is parented to a pivot, and
        /// the pivot is what gets destroyed.
        /// </summary>
        private GameObject loneHat;
        /// <summary>
        /// Result of studio.Capture at open. It decides between the studio preview and the loneHat
        /// fallback.
        /// </summary>
        private bool studioOk;
        /// <summary>
        /// Serialized key of the hat on display, or "none". ShowSelected returns early while the
        /// selection still matches it.
        /// </summary>
        private string shownId;
        /// <summary>
        /// Icon cache keyed by HatKey. A null entry, left by a failed build, is tried again on the
        /// next lookup.
        /// </summary>
        private Dictionary<HatKey, Sprite> icons = new Dictionary<HatKey, Sprite>();
        /// <summary>
        /// Unscaled time at which ShowSelected should run. -1 means no preview build is pending.
        /// </summary>
        private float buildAt = -1f;
        /// <summary>
        /// Null while the no-hat slot is selected. In that case RebuildList keeps the old index,
        /// clamped to the new list length.
        /// </summary>
        private HatKey? selKey;                          // re-anchor the selection across refreshes

        // sound
        private AudioSource sfx, music;

        // ---------------------------------------------------------------- ui
        private GameObject canvasGo;
        /// <summary>
        /// Shows the studio's render texture. The texture is assigned once, when the studio is
        /// created.
        /// </summary>
        private RawImage preview;
        private TextMeshProUGUI subText, countText, nameText, rarityText, typeText, effectsText,
                                flavorText, valueText, actionText, takeText, fitText, msgText;
        /// <summary>
        /// previewFrame and rarityStripe are recolored together by SetStripe.
        /// </summary>
        private Image actionBox, takeBox, rarityStripe, previewFrame;
        /// <summary>
        /// takeFillRt is the hold-G progress bar. carousel is the parent rect for the slot objects.
        /// </summary>
        private RectTransform takeFillRt, carousel;
        private TextMeshProUGUI moreLeft, moreRight;
        /// <summary>
        /// Four pills and four labels, one per entry of Filters, in the same order.
        /// </summary>
        private Image[] filterPills = new Image[4];
        private TextMeshProUGUI[] filterTexts = new TextMeshProUGUI[4];
        /// <summary>
        /// slotRts and slotFrames are parallel lists. Slot i shows entries[carouselStart + i].
        /// </summary>
        private List<RectTransform> slotRts = new List<RectTransform>();
        private List<Image> slotFrames = new List<Image>();
        /// <summary>
        /// -1 means no window has been placed yet. WindowStart then centers on sel, and Refresh
        /// rebuilds the carousel.
        /// </summary>
        private int carouselStart = -1;
        /// <summary>
        /// Transient message set by Msg. Refresh clears it once resultUntil has passed.
        /// </summary>
        private string resultText;
        private float resultUntil;
        /// <summary>
        /// Signature of the last readout drawn by FillInfo. Null forces a redraw on the next
        /// Refresh.
        /// </summary>
        private string lastPanel;

        /// <summary>
        /// False before the first Open, since Instance is still null.
        /// </summary>
        public static bool IsOpen => Instance != null && Instance.open;

        /// <summary>
        /// Does nothing when there is no local player, the player is dead, or the shop window is
        /// open. That keeps the two windows from showing at once.
        /// </summary>
        public static void Open(Transform rackTransform)
        {
            PlayerControllerB p = HatManager.LocalPlayer;
            if (p == null || p.isPlayerDead) return;
            if (ShopWindow.IsOpen) return;
            if (Instance == null)
            {
                GameObject go = new GameObject("HatHunt_Wardrobe");
                // Keeps the window object and its child canvas across scene loads, so they are
                // built only once.
                UnityEngine.Object.DontDestroyOnLoad(go);
                Instance = go.AddComponent<WardrobeWindow>();
            }
            // DoOpen returns at once if the window is already open, so repeat calls are harmless.
            Instance.DoOpen(p, rackTransform);
        }

        /// <summary>
        /// Lets other code close the window without knowing whether it was ever created.
        /// </summary>
        public static void CloseIfOpen()
        {
            if (Instance != null && Instance.open) Instance.Close();
        }

        /// <summary>
        /// World position passed to CharacterStudio.Create for the preview stage.
        /// </summary>
        private static readonly Vector3 StagePos = new Vector3(120f, 9000f, 0f);
        /// <summary>
        /// The order must match the case numbers in PassesFilter: 1 HATS, 2 ANIME, 3 WIGS, and 0
        /// shows everything.
        /// </summary>
        private static readonly string[] Filters = { "ALL", "HATS", "ANIME", "WIGS" };

        /// <summary>
        /// Builds the UI and the studio lazily on first open. It resets per-session state, locks
        /// the player and captures them for the preview. If anything throws, Close undoes whatever
        /// was done.
        /// </summary>
        private void DoOpen(PlayerControllerB p, Transform rackTransform)
        {
            if (open) return;
            try
            {
                // The UI must exist before the studio is created, because the studio's texture is
                // assigned to preview straight after.
                if (canvasGo == null) BuildUI();
                if (studio == null)
                {
                    studio = CharacterStudio.Create("WardrobeStage", StagePos, 640, 480);
                    studio.Swing = 45f;
                    preview.texture = studio.Texture;
                }

                rack = rackTransform;
                open = true;
                openedAt = Time.unscaledTime;
                openHealth = p.health;
                filter = 0;
                // Nulling these caches makes the first RebuildList, carousel build and readout all
                // run in full.
                listSig = null;
                carouselStart = -1;
                shownId = null;
                lastPanel = null;
                resultText = null;
                holdT = 0;
                // If G is already down when the window opens, it must be released before a hold
                // starts counting.
                needRelease = true;

                Lock(p);
                canvasGo.SetActive(true);
                studio.Active = true;
                // A failed capture leaves studioOk false. ShowSelected then builds a bare hat on a
                // spinning pivot instead.
                studioOk = studio.Capture(p);

                // Anchors RebuildList on the equipped hat, so the list opens with it selected.
                selKey = Collection.Equipped;
                RebuildList();
                // If the equipped index is not in entries, IndexOf gives -1 and Max falls back to
                // 0, the no-hat slot.
                sel = Mathf.Max(0, entries.IndexOf(Collection.EquippedIndex));
                RememberSelection();

                // fit edits are written to disk once, when the window closes
                try { Plugin.Cfg.SaveOnConfigSet = false; } catch { }

                // 0 is already in the past, so the preview is built on the first Update.
                buildAt = 0f;
                // The effects source is 2D and keeps playing while the audio listener is paused.
                if (sfx == null)
                {
                    sfx = gameObject.AddComponent<AudioSource>();
                    sfx.spatialBlend = 0f;
                    sfx.playOnAwake = false;
                    sfx.ignoreListenerPause = true;
                }
                StartMusic();
                // Forces the carousel build and the readout fill for the fresh session.
                Refresh(true);
            }
            catch (Exception ex)
            {
                // Close is safe after a partial open: Unlock does nothing if Lock never ran, and
                // null checks guard the canvas and studio.
                Plugin.Log.LogError("HatHunt: hat rack window failed to open: " + ex);
                Close();
            }
        }

        /// <summary>
        /// Can be called when already closed. The config save runs only if the window was open.
        /// </summary>
        private void Close()
        {
            // Saves the fit edits made during the session in one write, then turns saving on every
            // config set back on.
            if (open)
            {
                // saves any edit made while trying hats on, and puts the write-lock back
                try { Plugin.Cfg.Save(); Plugin.Cfg.SaveOnConfigSet = true; } catch { }
            }
            // With open false, Update stops handling input and TickMusic fades the music out.
            open = false;
            try { Unlock(); } catch { }
            if (canvasGo != null) canvasGo.SetActive(false);
            if (studio != null) { studio.Active = false; studio.Clear(); }
            // loneHat sits under the pivot made by HatVisuals.PropPivot, so the pivot is destroyed
            // along with it.
            if (loneHat != null) Destroy(loneHat.transform.parent != null ? loneHat.transform.parent.gameObject : loneHat);
            loneHat = null;
        }

        /// <summary>
        /// Stores the player so Unlock can restore exactly this one. Update re-applies the same
        /// four flags every frame while open.
        /// </summary>
        private void Lock(PlayerControllerB p)
        {
            locked = p;
            p.disableLookInput = true;
            p.disableMoveInput = true;
            p.disableInteract = true;
            p.isTypingChat = true;
        }

        /// <summary>
        /// Returns early when nothing is locked, so Close and OnDestroy can both call it.
        /// </summary>
        private void Unlock()
        {
            if (locked == null) return;
            locked.disableLookInput = false;
            locked.disableMoveInput = false;
            locked.disableInteract = false;
            locked.isTypingChat = false;
            locked = null;
        }

        /// <summary>
        /// Releases the player if the object is destroyed while the window is open.
        /// </summary>
        private void OnDestroy()
        {
            try { Unlock(); } catch { }
        }

        // ---------------------------------------------------------------- music

        private void StartMusic()
        {
            // The music source is created once and reused across opens.
            if (music == null)
            {
                music = gameObject.AddComponent<AudioSource>();
                music.loop = true;
                music.playOnAwake = false;
                music.spatialBlend = 0f;
                music.ignoreListenerPause = true;
                music.priority = 10;
            }
            // At zero configured volume the music is never started, and TickMusic then returns
            // early because nothing is playing.
            if (Mathf.Clamp01(Plugin.CfgMusicVolume.Value) <= 0f) return;
            AudioClip want = ShopMusic.Clip;
            if (want == null) return;
            if (music.clip != want) music.clip = want;
            if (!music.isPlaying)
            {
                // Starts at volume 0 so TickMusic fades it in. A track paused partway resumes
                // instead of restarting.
                music.volume = 0f;
                if (music.time > 0.01f) music.UnPause(); else music.Play();
            }
        }

        /// <summary>
        /// Runs even while closed, to finish the fade-out. Volume moves at 0.9 per second going up
        /// and 0.8 going down, so 0 to 1 takes about 1.1 s. Once closed and near silent, the track
        /// pauses and keeps its position for StartMusic.
        /// </summary>
        private void TickMusic()
        {
            if (music == null || !music.isPlaying) return;
            float target = open ? Mathf.Clamp01(Plugin.CfgMusicVolume.Value) : 0f;
            music.volume = Mathf.MoveTowards(music.volume, target, Time.unscaledDeltaTime * (target > music.volume ? 0.9f : 0.8f));
            if (!open && music.volume <= 0.001f) music.Pause();
        }

        /// <summary>
        /// Order matters each frame: close checks, input lock, list rebuild, keys, deferred preview
        /// build, then Refresh last so it sees this frame's changes.
        /// </summary>
        private void Update()
        {
            TickMusic();
            if (!open) return;

            PlayerControllerB p = HatManager.LocalPlayer;
            // The square of the distance is compared with 25, so more than 5 units from the rack
            // closes the window. Taking damage, opening the quick menu or terminal, or the shop
            // window opening also closes it.
            if (p == null || p != locked || p.isPlayerDead || p.health < openHealth
                || rack == null || ShopWindow.IsOpen
                || (p.quickMenuManager != null && p.quickMenuManager.isMenuOpen)
                || p.inTerminalMenu || Vector3.SqrMagnitude(p.transform.position - rack.position) > 25f) { Close(); return; }

            // The lock flags are re-applied every frame while the window stays open.
            if (!p.isTypingChat) p.isTypingChat = true;
            p.disableLookInput = true;
            p.disableMoveInput = true;
            p.disableInteract = true;

            // Cheap on most frames: it returns at once while the filter, collection version and
            // count are unchanged.
            RebuildList();

            Keyboard kb = Keyboard.current;
            if (kb != null)
            {
                // Esc, Tab and Backspace all close the window.
                if (kb.escapeKey.wasPressedThisFrame || kb.tabKey.wasPressedThisFrame
                    || kb.backspaceKey.wasPressedThisFrame) { Close(); return; }

                // For the first 0.30 s after opening, Q/E and Space/Enter are ignored.
                bool ready = Time.unscaledTime - openedAt > 0.30f;

                // filters: [Q] / [E] cycle
                if (ready && (kb.qKey.wasPressedThisFrame || kb.eKey.wasPressedThisFrame))
                {
                    // Adding Filters.Length keeps the value non-negative before the modulo. For
                    // example, filter 0 with Q gives (0 - 1 + 4) % 4 = 3, WIGS.
                    filter = (filter + (kb.qKey.wasPressedThisFrame ? -1 : 1) + Filters.Length) % Filters.Length;
                    // A new filter always starts at the no-hat slot. The preview is rebuilt 0.05 s
                    // later.
                    listSig = null; RebuildList();
                    sel = 0; RememberSelection();
                    carouselStart = -1; shownId = null;
                    buildAt = Time.unscaledTime + 0.05f;
                    Tick(0.8f);
                }

                // Read after any rebuild from a filter change, so Move wraps within the current
                // list.
                int n = entries.Count;
                bool aHeld = kb.aKey.isPressed || kb.leftArrowKey.isPressed;
                bool dHeld = kb.dKey.isPressed || kb.rightArrowKey.isPressed;
                bool aDown = kb.aKey.wasPressedThisFrame || kb.leftArrowKey.wasPressedThisFrame;
                bool dDown = kb.dKey.wasPressedThisFrame || kb.rightArrowKey.wasPressedThisFrame;
                // A fresh press moves at once and waits 0.35 s. Holding then repeats every 0.1 s.
                // If both directions are held, left wins.
                if (aDown || dDown) { Move(aDown ? -1 : 1, n); repeatAt = Time.unscaledTime + 0.35f; }
                else if ((aHeld || dHeld) && Time.unscaledTime > repeatAt)
                    { Move(aHeld ? -1 : 1, n); repeatAt = Time.unscaledTime + 0.1f; }

                // [SPACE] wear / take off
                if (ready && (kb.spaceKey.wasPressedThisFrame || kb.enterKey.wasPressedThisFrame)) WearSelected();

                // hold g to take the current hat down and keep it
                bool gHeld = kb.gKey.isPressed;
                // needRelease is cleared only on a frame when G is up. That blocks a hold carried
                // over from opening, or from the previous take-down.
                if (!gHeld) needRelease = false;
                // ci is -1 on the no-hat slot, so holding G there never fills the bar.
                int ci = sel < entries.Count ? entries[sel] : -1;
                // The bar fills in real time and drains three times as fast. A full 0.8 s of
                // progress empties in about 0.27 s.
                if (gHeld && !needRelease && ci >= 0) holdT += Time.unscaledDeltaTime;
                else holdT = Mathf.Max(0, holdT - Time.unscaledDeltaTime * 3f);
                // Fires once per hold. needRelease then forces G to be released before another
                // take-down can start.
                if (holdT >= HoldTakeDown)
                {
                    holdT = 0; needRelease = true;
                    TakeDown(ci);
                }

                // fit — raise, lower and resize the worn hat
                bool upHeld = kb.wKey.isPressed || kb.upArrowKey.isPressed;
                bool downHeld = kb.sKey.isPressed || kb.downArrowKey.isPressed;
                bool zDown = kb.zKey.isPressed, cDown = kb.cKey.isPressed;
                bool fitPressed = kb.wKey.wasPressedThisFrame || kb.sKey.wasPressedThisFrame || kb.upArrowKey.wasPressedThisFrame || kb.downArrowKey.wasPressedThisFrame
                           || kb.zKey.wasPressedThisFrame || kb.cKey.wasPressedThisFrame;
                // Height steps by 0.005 within ±0.30, and size by 0.02 within 0.4 to 2.5. Repeats
                // use the same 0.35 s then 0.1 s timing as browsing. Holding W and S together
                // cancels out.
                if (upHeld || downHeld || zDown || cDown)
                {
                    if (fitPressed || Time.unscaledTime > fitRepeatAt)
                    {
                        fitRepeatAt = Time.unscaledTime + (fitPressed ? 0.35f : 0.1f);
                        if (upHeld) Plugin.CfgHeight.Value = Mathf.Clamp(Plugin.CfgHeight.Value + 0.005f, -0.30f, 0.30f);
                        if (downHeld) Plugin.CfgHeight.Value = Mathf.Clamp(Plugin.CfgHeight.Value - 0.005f, -0.30f, 0.30f);
                        if (cDown) Plugin.CfgScale.Value = Mathf.Clamp(Plugin.CfgScale.Value + 0.02f, 0.4f, 2.5f);
                        if (zDown) Plugin.CfgScale.Value = Mathf.Clamp(Plugin.CfgScale.Value - 0.02f, 0.4f, 2.5f);
                        // Makes the readout redraw with the new fit values.
                        lastPanel = null;
                    }
                }
                // R also zeroes CfgForward, which no key here adjusts.
                if (kb.rKey.wasPressedThisFrame)
                {
                    Plugin.CfgHeight.Value = 0f; Plugin.CfgScale.Value = 1f; Plugin.CfgForward.Value = 0f;
                    Msg("<color=#AAAAAA>Fit reset.</color>");
                    lastPanel = null;
                }
            }

            // Runs the preview build once, when the pending time arrives, then clears buildAt.
            if (buildAt >= 0f && Time.unscaledTime >= buildAt) { buildAt = -1f; ShowSelected(); }
            // The studio animates itself through Tick. The fallback spins its pivot at 32 degrees
            // per second of unscaled time.
            if (studioOk) studio.Tick();
            else if (loneHat != null) loneHat.transform.parent.localRotation = Quaternion.Euler(0, Time.unscaledTime * 32f, 0);

            Refresh(false);
        }

        /// <summary>
        /// Next time a held fit key may step again. Set in Update alongside the fit edits.
        /// </summary>
        private float fitRepeatAt;

        /// <summary>
        /// Wraps at both ends. With n = 5, sel 0 and dir -1 gives (0 - 1 + 5) % 5 = 4. Each move
        /// pushes buildAt 0.25 s ahead. Auto-repeat moves come every 0.1 s, so the preview is
        /// rebuilt only after browsing pauses.
        /// </summary>
        private void Move(int dir, int n)
        {
            if (n <= 0) return;
            sel = (sel + dir + n) % n;
            RememberSelection();
            holdT = 0;
            buildAt = Time.unscaledTime + 0.25f;
            Tick(0.6f);
        }

        /// <summary>
        /// Stores the HatKey of the selected entry, or null for the no-hat slot or an out-of-range
        /// index. RebuildList uses it to follow the same hat after the list changes.
        /// </summary>
        private void RememberSelection()
        {
            int ci = sel < 0 || sel >= entries.Count ? -1 : entries[sel];
            selKey = ci >= 0 && ci < Collection.Hats.Count ? (HatKey?)Collection.Hats[ci] : null;
        }

        /// <summary>
        /// Short UI tick at the given volume. It is skipped until the effects source exists.
        /// </summary>
        private void Tick(float vol)
        {
            if (sfx != null) sfx.PlayOneShot(ShopSfx.Tick, vol);
        }

        /// <summary>
        /// The message stays up for 4 seconds of unscaled time.
        /// </summary>
        private void Msg(string text)
        {
            resultText = text;
            resultUntil = Time.unscaledTime + 4f;
        }

        // ---- hats

        private void WearSelected()
        {
            // The no-hat slot, or the hat already worn, means take the hat off. If nothing is worn
            // there is nothing to do, and no sound plays. Otherwise the selected hat is equipped.
            if (sel >= entries.Count || HatManager.Instance == null) return;
            int ci = entries[sel];
            if (ci < 0 || ci == Collection.EquippedIndex)
            {
                if (!Collection.Equipped.HasValue) return;
                HatManager.Instance.Equip(-1);
                Msg("<color=#AAAAAA>You take your hat off.</color>");
            }
            else
            {
                HatManager.Instance.Equip(ci);
                Msg("<color=#9CFFB0>Looking sharp.</color> " + HatGen.Generate(Collection.Hats[ci]).RichName());
            }
            if (sfx != null) sfx.PlayOneShot(ShopSfx.Buy, 0.5f);
            // Clearing listSig rebuilds the list and carousel next frame, so the ON tags move to
            // the new hat.
            lastPanel = null; listSig = null;
        }

        private void TakeDown(int ci)
        {
            // An out-of-range index is ignored. Update also passes -1 for the no-hat slot.
            if (ci < 0 || ci >= Collection.Hats.Count) return;
            HatKey k = Collection.Hats[ci];
            // HatRack.TakeDownHat decides whether this can happen. On success the list is rebuilt
            // next frame.
            if (HatRack.TakeDownHat(k))
            {
                Msg("You take the hat down. It's an item now - it's at your feet.");
                if (sfx != null) sfx.PlayOneShot(ShopSfx.Buy, 0.6f);
                listSig = null;
            }
            else Msg("<color=#FF7B7B>Can't take hats down right now.</color>");
        }

        // ---------------------------------------------------------------- list

        // HATS = a hat proper (no wig, no anime base); ANIME = anime base (wig is OK);
        // WIGS = anything with a wig.
        private static bool PassesFilter(int f, Hat h)
        {
            // Any value other than 1 to 3, including 0 (ALL), lets every hat through.
            switch (f)
            {
                case 1: return h.Design.Wig == WigStyle.None && h.Design.Anime == AnimeBase.None;
                case 2: return h.Design.Anime != AnimeBase.None;
                case 3: return h.Design.Wig != WigStyle.None;
                default: return true;
            }
        }

        /// <summary>
        /// Returns early while the signature is unchanged. Otherwise entries becomes -1, then the
        /// matching Collection indices sorted by rarity high to low, then by serial high to low.
        /// </summary>
        private void RebuildList()
        {
            string sig = filter + "|" + Collection.Version + "|" + Collection.Hats.Count;
            if (sig == listSig) return;
            listSig = sig;
            HatKey? prev = selKey;
            entries.Clear();
            entries.Add(-1); // no hat
            List<int> matches = new List<int>();
            for (int i = 0; i < Collection.Hats.Count; i++)
                if (PassesFilter(filter, HatGen.Generate(Collection.Hats[i]))) matches.Add(i);
            matches.Sort((a, b) =>
            {
                int c = Collection.Hats[b].Rarity.CompareTo(Collection.Hats[a].Rarity);
                if (c == 0) c = Collection.Hats[b].Serial.CompareTo(Collection.Hats[a].Serial);
                return c;
            });
            entries.AddRange(matches);

            // Finds the remembered hat by key, then its place in the new entries. If it is gone or
            // filtered out, the old sel is clamped instead. For example, sel 7 in a list now 4
            // long becomes 3.
            if (prev.HasValue)
            {
                int idx = Collection.Hats.IndexOf(prev.Value);
                int p = idx >= 0 ? entries.IndexOf(idx) : -1;
                sel = p >= 0 ? p : Mathf.Clamp(sel, 0, entries.Count - 1);
            }
            else sel = Mathf.Clamp(sel, 0, entries.Count - 1);
            RememberSelection();

            // Forces a new carousel window and a fresh preview and readout for the new list.
            carouselStart = -1;
            shownId = null;
            lastPanel = null;
            // Leaves a build already scheduled by Move or a filter change at its delayed time.
            if (buildAt < 0f) buildAt = Time.unscaledTime;
        }

        /// <summary>
        /// Skips the work when the same hat (by serialized key), or "none", is already shown. With
        /// a working studio the hat goes onto the captured character.
        /// </summary>
        private void ShowSelected()
        {
            int ci = sel >= entries.Count ? -1 : entries[sel];
            string id = ci >= 0 && ci < Collection.Hats.Count ? Collection.Hats[ci].Serialize() : "none";
            if (id == shownId) return;
            shownId = id;

            Hat hat = ci >= 0 && ci < Collection.Hats.Count ? HatGen.Generate(Collection.Hats[ci]) : null;
            if (studioOk) { studio.SetHat(hat); return; }

            // fallback: a single built hat on a slowly turning pivot
            if (loneHat != null) Destroy(loneHat.transform.parent.gameObject);
            loneHat = null;
            if (hat == null) return;
            // Fallback pivot on the stage turntable, 0.2 up, which Update spins.
            Transform pivot = HatVisuals.PropPivot(studio.Stage.Turntable, "lone", new Vector3(0, 0.2f, 0), Quaternion.identity);
            loneHat = HatVisuals.Build(hat);
            loneHat.transform.SetParent(pivot, false);
            Bounds b;
            if (PreviewStage.LocalBounds(loneHat.transform, pivot, out b))
            {
                // Scales the hat so its largest side becomes 0.5. With a largest side of 1.25, the
                // scale is multiplied by 0.4. The 0.01 floor avoids dividing by zero.
                loneHat.transform.localScale *= 0.5f / Mathf.Max(0.01f, Mathf.Max(b.size.x, b.size.y, b.size.z));
                // Measures again after scaling, then shifts the hat so it is centered on x and z
                // and its lowest point rests at the pivot.
                if (PreviewStage.LocalBounds(loneHat.transform, pivot, out b))
                    loneHat.transform.localPosition -= new Vector3(b.center.x, b.min.y, b.center.z);
            }
        }

        // ---------------------------------------------------------------- refresh

        // the carousel shows MaxSlots at once and scrolls with the selection
        private const int MaxSlots = 11;

        /// <summary>
        /// Keeps the selection at least one slot in from either edge, so a neighbour is always
        /// visible. With n = 20, start 0 and sel 10: 10 &gt; 0 + 9, so start becomes 1. The result
        /// is clamped to 0..n-11.
        /// </summary>
        private int WindowStart(int n)
        {
            if (n <= MaxSlots) return 0;
            int s = carouselStart >= 0 ? carouselStart : sel - MaxSlots / 2;
            if (sel < s + 1) s = sel - 1;
            if (sel > s + MaxSlots - 2) s = sel - (MaxSlots - 2);
            return Mathf.Clamp(s, 0, n - MaxSlots);
        }

        /// <summary>
        /// Clamps sel first. entries always holds the no-hat entry, so sel ends up valid.
        /// </summary>
        private void Refresh(bool force)
        {
            int n = entries.Count;
            if (sel >= n) sel = n - 1;
            if (sel < 0) sel = 0;

            int start = WindowStart(n);
            // The carousel is rebuilt only when the window scrolls, on a forced refresh, or when
            // no slots exist yet.
            if (start != carouselStart || force || slotRts.Count == 0) BuildCarousel(start);

            // the selected slot is bigger and gold-ringed
            for (int i = 0; i < slotRts.Count; i++)
            {
                // The selected slot gets a gold frame and eases toward 110% scale.
                bool middle = carouselStart + i == sel;
                slotFrames[i].color = middle ? new Color(1f, 0.75f, 0.30f) : new Color(0.30f, 0.26f, 0.22f);
                float targetScale = middle ? 1.10f : 1f;
                // Lerp factor is deltaTime times 14, capped at 1. At 60 fps that is about 0.23 of
                // the remaining gap per frame.
                slotRts[i].localScale = Vector3.one * Mathf.Lerp(slotRts[i].localScale.x, targetScale, Mathf.Min(1f, Time.unscaledDeltaTime * 14f));
            }

            for (int i = 0; i < Filters.Length; i++)
            {
                bool on = i == filter;
                filterPills[i].color = on ? new Color(1f, 0.72f, 0.30f) : new Color(0.13f, 0.11f, 0.09f);
                filterTexts[i].color = on ? new Color(0.10f, 0.07f, 0.03f) : new Color(0.60f, 0.55f, 0.47f);
            }

            // The bar's right anchor follows hold progress. For example, holdT 0.4 fills half the
            // box.
            takeFillRt.anchorMax = new Vector2(Mathf.Clamp01(holdT / HoldTakeDown), 1f);

            int ci = sel >= entries.Count ? -1 : entries[sel];
            // Updated every frame because holdT is not in the panel signature. On the no-hat slot
            // FillInfo clears it instead.
            if (ci >= 0) takeText.text = holdT <= 0f ? "HOLD  [G]  TAKE DOWN AS AN ITEM" : "KEEP HOLDING...";

            if (resultText != null && Time.unscaledTime > resultUntil) resultText = null;
            msgText.text = resultText ?? "";

            // the readout only changes when the hat or the fit changes
            string panel = sel + "|" + Collection.Version + "|" + filter + "|" + Plugin.CfgHeight.Value + "|" + Plugin.CfgScale.Value;
            if (panel == lastPanel && !force) return;
            lastPanel = panel;
            FillInfo();
        }

        /// <summary>
        /// Fills the header and the info column for the selected entry. The no-hat slot shows
        /// different text depending on whether any hats are owned. The fit line shows height as
        /// value×100 in cm, for example 0.015 as "+1.5cm", and size as a rounded percent.
        /// </summary>
        private void FillInfo()
        {
            HatKey? wearing = Collection.Equipped;
            countText.text = Collection.Hats.Count.ToString();
            subText.text = "wearing: " + (wearing.HasValue ? HatGen.Generate(wearing.Value).RichName() : "<color=#999999>nothing</color>");

            int ci = sel >= entries.Count ? -1 : entries[sel];
            bool isHat = ci >= 0 && ci < Collection.Hats.Count;
            if (!isHat)
            {
                nameText.text = "<color=#CCCCCC>No hat</color>";
                rarityText.text = "";
                // An empty collection gets a hint on where to find hats, instead of the plain
                // "Just the helmet".
                typeText.text = Collection.Hats.Count == 0 ? "You haven't got any hats yet" : "Just the helmet";
                effectsText.text = Collection.Hats.Count == 0
                    ? "<color=#888888>Find hats on moons, open loot crates,\nor buy one at the shady booth.</color>"
                    : "<color=#888888>No effects.</color>";
                flavorText.text = "";
                valueText.text = "";
                actionText.text = wearing.HasValue ? "[SPACE]  TAKE YOUR HAT OFF" : "YOU'RE NOT WEARING A HAT";
                actionBox.color = wearing.HasValue ? new Color(0.20f, 0.15f, 0.07f) : new Color(0.12f, 0.12f, 0.12f);
                takeText.text = "";
                takeBox.color = new Color(0.08f, 0.08f, 0.08f);
                SetStripe(new Color(0.5f, 0.5f, 0.5f));
            }
            else
            {
                HatKey h = Collection.Hats[ci];
                Hat hat = HatGen.Generate(h);
                // Hex color string placed inside the rich-text color tags below.
                string rc = HatGen.RarityHex(h.Rarity);
                bool isWorn = ci == Collection.EquippedIndex;

                nameText.text = "<color=" + rc + ">" + hat.Name + "</color>";
                // Serial padded to four digits, for example 7 becomes #0007.
                rarityText.text = "<color=" + rc + ">" + h.Rarity.ToString().ToUpper() + "</color>  <color=#777777>#" + h.Serial.ToString("0000")
                    + "</color>" + (isWorn ? "   <color=#9CFFB0>WEARING</color>" : "");
                HatDesign d = hat.Design;
                // A wig takes priority over an anime base when naming the type.
                typeText.text = d.Wig != WigStyle.None ? "Wig"
                    : d.Anime != AnimeBase.None ? "Anime hat" : "Hat";
                typeText.text += "  <color=#777777>|</color>  " + HatDesign.SurfaceName(d.CrownSurface);

                StringBuilder ef = new StringBuilder();
                foreach (HatEffect e in hat.Effects)
                    ef.Append(e.IsDrawback ? "<color=#FF7B7B>" : "<color=#9CFFB0>").Append(e.Describe()).Append("</color>\n");
                string anim = d.AnimDescription();
                // A null description means the hat has no animation, so no line is added.
                if (anim != null) ef.Append("<color=#7FE7FF>Animated: ").Append(anim).Append("</color>\n");
                effectsText.text = ef.ToString();
                flavorText.text = "";

                // Sell price comes from Economy.SellPrice, named for the current vendor.
                valueText.text = "<color=#9A9080>" + Vendors.Def.Name + " would pay about</color> <color=#9CFFB0>$"
                    + Economy.SellPrice(h) + "</color>";

                actionText.text = isWorn ? "[SPACE]  TAKE IT OFF" : "[SPACE]  WEAR IT";
                actionBox.color = isWorn ? new Color(0.20f, 0.15f, 0.07f) : new Color(0.08f, 0.17f, 0.10f);

                takeText.text = holdT <= 0f ? "HOLD  [G]  TAKE DOWN AS AN ITEM" : "KEEP HOLDING...";
                takeBox.color = new Color(0.16f, 0.12f, 0.08f);
                SetStripe(HatGen.RarityColors[(int)h.Rarity]);
            }

            // fit — applies to every hat, and only to your own head
            fitText.text = "<color=#9A9080>Fit (every hat):</color>  height <color=#FFD54A>" + (Plugin.CfgHeight.Value < 0 ? "" : "+")
                + (Plugin.CfgHeight.Value * 100f).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
                + "cm</color>   size <color=#FFD54A>" + Mathf.RoundToInt(Plugin.CfgScale.Value * 100f) + "%</color>\n"
                + "<size=85%><color=#FFD54A>[W][S]</color> raise / lower    <color=#FFD54A>[Z][C]</color> smaller / bigger    <color=#FFD54A>[R]</color> reset</size>";
        }

        /// <summary>
        /// The preview frame gets 35% of the rarity color over its base brown.
        /// </summary>
        private void SetStripe(Color c)
        {
            rarityStripe.color = c;
            previewFrame.color = Color.Lerp(new Color(0.18f, 0.15f, 0.12f), c, 0.35f);
        }

        // ---------------------------------------------------------------- icons

        private Sprite IconFor(HatKey k)
        {
            // Returns a cached sprite when there is one. A failed build is stored as null and
            // attempted again next call.
            Sprite s;
            if (icons.TryGetValue(k, out s) && s != null) return s;
            try { s = HatVisuals.Icon(HatGen.Generate(k)); } catch { s = null; }
            icons[k] = s;
            return s;
        }

        // ---------------------------------------------------------------- carousel

        private void BuildCarousel(int start)
        {
            // Destroys every slot and builds the visible window again from scratch.
            foreach (RectTransform rt in slotRts) if (rt != null) Destroy(rt.gameObject);
            slotRts.Clear(); slotFrames.Clear();
            carouselStart = start;

            int n = entries.Count;
            // Slots are 84 wide with 12 gaps, centered in the 1192-wide carousel. With 11 shown:
            // span = 924 + 120 = 1044 and left = 74. Each slot center is left + s×96 + 42.
            int shown = Mathf.Min(n - start, MaxSlots);
            float span = shown * 84f + (shown - 1) * 12f;
            float left = Mathf.Max(0f, 1192f - span) * 0.5f;
            TMP_FontAsset font = ShopWindow.Font();

            // The arrows show that more entries exist beyond either edge of the window.
            moreLeft.gameObject.SetActive(start > 0);
            moreRight.gameObject.SetActive(start + shown < n);

            for (int s = 0; s < shown; s++)
            {
                int ci = entries[start + s];
                GameObject go = new GameObject("slot", typeof(RectTransform));
                go.transform.SetParent(carousel, false);
                RectTransform rt = (RectTransform)go.transform;
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.sizeDelta = new Vector2(84f, 84f);
                rt.anchoredPosition = new Vector2(left + s * 96f + 42f, 0f);

                Image frame = ShopWindow.Img("frame", rt, new Color(0.30f, 0.26f, 0.22f));
                ShopWindow.Fill(frame.rectTransform, 0f);
                Image back = ShopWindow.Img("back", rt, new Color(0.06f, 0.055f, 0.05f));
                ShopWindow.Fill(back.rectTransform, 3f);

                TextMeshProUGUI label = ShopWindow.Txt("label", rt, font, 13f, Color.white, TextAlignmentOptions.Bottom);
                ShopWindow.Fill(label.rectTransform, 4f);
                TextMeshProUGUI tag = ShopWindow.Txt("tag", rt, font, 12f, new Color(0.6f, 1f, 0.7f), TextAlignmentOptions.TopRight);
                ShopWindow.Fill(tag.rectTransform, 4f); tag.fontStyle = FontStyles.Bold;

                if (ci < 0)
                {
                    TextMeshProUGUI none = ShopWindow.Txt("none", rt, font, 18f, new Color(0.75f, 0.72f, 0.65f), TextAlignmentOptions.Center);
                    ShopWindow.Fill(none.rectTransform, 4f);
                    none.text = "NO\nHAT";
                    // The no-hat slot is tagged ON when no hat is worn.
                    tag.text = Collection.Equipped.HasValue ? "" : "ON";
                }
                else
                {
                    HatKey h = Collection.Hats[ci];
                    Image art = ShopWindow.Img("icon", rt, Color.white);
                    ShopWindow.Fill(art.rectTransform, 9f);
                    art.preserveAspect = true;
                    art.sprite = IconFor(h);
                    // The slot background gets an 18% tint of the hat's rarity color.
                    back.color = Color.Lerp(new Color(0.06f, 0.055f, 0.05f), HatGen.RarityColors[(int)h.Rarity], 0.18f);
                    label.text = "<color=" + HatGen.RarityHex(h.Rarity) + ">" + h.Rarity.ToString().ToUpper() + "</color>";
                    tag.text = ci == Collection.EquippedIndex ? "ON" : "";
                }
                // Moved last among the slot's children so they draw above the icon image.
                label.transform.SetAsLastSibling();
                tag.transform.SetAsLastSibling();

                slotRts.Add(rt);
                slotFrames.Add(frame);
            }
        }

        // ---------------------------------------------------------------- ui build

        private void BuildUI()
        {
            // Builds the whole overlay once and leaves it hidden. Per-hat content is filled in by
            // FillInfo and BuildCarousel.
            TMP_FontAsset font = ShopWindow.Font();

            canvasGo = new GameObject("HatHunt_WardrobeCanvas");
            canvasGo.transform.SetParent(transform, false);
            Canvas canvas = canvasGo.AddComponent<Canvas>();
            // Overlay at sort order 900. It scales with screen size from 1920x1080, weighting
            // width and height equally.
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 900;
            CanvasScaler scaler = canvasGo.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;
            CanvasGroup cg = canvasGo.AddComponent<CanvasGroup>();
            // The canvas takes no clicks. The window is driven only by the keyboard through
            // Update.
            cg.interactable = false; cg.blocksRaycasts = false;

            Image dim = ShopWindow.Img("dim", canvasGo.transform, new Color(0f, 0f, 0f, 0.62f));
            ShopWindow.Fill(dim.rectTransform, 0f);

            Image border = ShopWindow.Img("border", canvasGo.transform, new Color(0.62f, 0.42f, 0.16f, 1f));
            { var rt = border.rectTransform; rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f); rt.pivot = new Vector2(0.5f, 0.5f); rt.sizeDelta = new Vector2(W + 6, H + 6); }
            Image panel = ShopWindow.Img("panel", border.transform, new Color(0.055f, 0.048f, 0.042f, 0.98f));
            { var rt = panel.rectTransform; rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f); rt.pivot = new Vector2(0.5f, 0.5f); rt.sizeDelta = new Vector2(W, H); }

            ShopWindow.ImgBox(panel.rectTransform, "header", 0f, 0f, W, 72f, new Color(0.09f, 0.075f, 0.06f, 1f));
            ShopWindow.ImgBox(panel.rectTransform, "headerLine", 0f, 72f, W, 2f, new Color(0.62f, 0.42f, 0.16f, 0.9f));
            TextMeshProUGUI title = ShopWindow.TxtBox(panel.rectTransform, "title", 28f, 8f, 400f, 42f, font, 36f,
                new Color(1f, 0.72f, 0.30f), TextAlignmentOptions.Left);
            title.text = "<b>HAT RACK</b>"; title.characterSpacing = 6f;
            subText = ShopWindow.TxtBox(panel.rectTransform, "sub", 30f, 46f, 400f, 20f, font, 15f,
                new Color(0.7f, 0.65f, 0.55f), TextAlignmentOptions.Left);
            subText.enableWordWrapping = false; subText.overflowMode = TextOverflowModes.Ellipsis;

            for (int i = 0; i < Filters.Length; i++)
            {
                float pw = 96f, gap = 8f;
                // Pill x positions work out to 416, 520, 624 and 728. The [Q] and [E] labels sit
                // just outside them at 382 and 830.
                float x = 620f - (2 * (pw + gap)) + 4f + (i * (pw + gap));
                filterPills[i] = ShopWindow.ImgBox(panel.rectTransform, "filter" + i, x, 20f, pw, 34f, new Color(0.13f, 0.11f, 0.09f));
                filterTexts[i] = ShopWindow.Txt("t", filterPills[i].transform, font, 17f, Color.white, TextAlignmentOptions.Center);
                ShopWindow.Fill(filterTexts[i].rectTransform, 2f);
                filterTexts[i].text = Filters[i]; filterTexts[i].fontStyle = FontStyles.Bold; filterTexts[i].characterSpacing = 3f;
            }
            ShopWindow.TxtBox(panel.rectTransform, "q", 382f, 26f, 28f, 22f, font, 14f, new Color(1f, 0.83f, 0.35f), TextAlignmentOptions.Center).text = "[Q]";
            ShopWindow.TxtBox(panel.rectTransform, "e", 830f, 26f, 28f, 22f, font, 14f, new Color(1f, 0.83f, 0.35f), TextAlignmentOptions.Center).text = "[E]";

            TextMeshProUGUI countLabel = ShopWindow.TxtBox(panel.rectTransform, "countLabel", 900f, 8f, 312f, 18f, font, 15f,
                new Color(0.55f, 0.5f, 0.42f), TextAlignmentOptions.Right);
            countLabel.text = "HATS OWNED"; countLabel.characterSpacing = 4f;
            countText = ShopWindow.TxtBox(panel.rectTransform, "count", 900f, 24f, 312f, 44f, font, 38f, new Color(1f, 0.83f, 0.35f), TextAlignmentOptions.Right);
            countText.fontStyle = FontStyles.Bold;

            previewFrame = ShopWindow.ImgBox(panel.rectTransform, "previewFrame", 22f, 88f, 624f, 474f, new Color(0.18f, 0.15f, 0.12f));
            // Texture is set in DoOpen once the studio exists.
            preview = ShopWindow.Box(panel.rectTransform, "preview", 24f, 90f, 620f, 470f).gameObject.AddComponent<RawImage>();
            preview.raycastTarget = false;
            rarityStripe = ShopWindow.ImgBox(panel.rectTransform, "stripe", 24f, 556f, 620f, 4f, Color.white);
            msgText = ShopWindow.TxtBox(panel.rectTransform, "msg", 26f, 568f, 616f, 50f, font, 18f, new Color(0.86f, 0.80f, 0.68f), TextAlignmentOptions.TopLeft);

            // Info column
            nameText = ShopWindow.TxtBox(panel.rectTransform, "name", 672f, 90f, 544f, 84f, font, 32f, Color.white, TextAlignmentOptions.TopLeft);
            // Long hat names shrink to between 20 and 32 points to fit the box.
            nameText.fontStyle = FontStyles.Bold; nameText.enableAutoSizing = true; nameText.fontSizeMin = 20f; nameText.fontSizeMax = 32f;
            rarityText = ShopWindow.TxtBox(panel.rectTransform, "rarity", 672f, 176f, 544f, 26f, font, 20f, Color.white, TextAlignmentOptions.Left);
            rarityText.characterSpacing = 3f;
            typeText = ShopWindow.TxtBox(panel.rectTransform, "type", 672f, 204f, 544f, 26f, font, 18f, new Color(0.7f, 0.66f, 0.6f), TextAlignmentOptions.Left);
            ShopWindow.ImgBox(panel.rectTransform, "divider", 672f, 238f, 544f, 2f, new Color(0.3f, 0.25f, 0.2f));
            effectsText = ShopWindow.TxtBox(panel.rectTransform, "effects", 672f, 250f, 544f, 120f, font, 21f, Color.white, TextAlignmentOptions.TopLeft);
            effectsText.lineSpacing = 6f;
            flavorText = ShopWindow.TxtBox(panel.rectTransform, "flavor", 672f, 372f, 544f, 24f, font, 16f, new Color(0.62f, 0.58f, 0.5f), TextAlignmentOptions.TopLeft);
            valueText = ShopWindow.TxtBox(panel.rectTransform, "value", 672f, 398f, 544f, 24f, font, 16f, Color.white, TextAlignmentOptions.Left);
            fitText = ShopWindow.TxtBox(panel.rectTransform, "fit", 672f, 428f, 544f, 50f, font, 16f, Color.white, TextAlignmentOptions.TopLeft);

            Image ab = ShopWindow.ImgBox(panel.rectTransform, "actionBorder", 670f, 486f, 548f, 58f, new Color(0.62f, 0.42f, 0.16f));
            actionBox = ShopWindow.Img("actionBox", ab.transform, new Color(0.20f, 0.15f, 0.07f));
            ShopWindow.Fill(actionBox.rectTransform, 2f);
            actionText = ShopWindow.Txt("actionText", actionBox.transform, font, 22f, new Color(1f, 0.92f, 0.75f), TextAlignmentOptions.Center);
            ShopWindow.Fill(actionText.rectTransform, 2f); actionText.fontStyle = FontStyles.Bold; actionText.characterSpacing = 3f;

            Image tb = ShopWindow.ImgBox(panel.rectTransform, "takeBorder", 670f, 552f, 548f, 44f, new Color(0.35f, 0.27f, 0.17f));
            takeBox = ShopWindow.Img("takeBox", tb.transform, new Color(0.16f, 0.12f, 0.08f));
            ShopWindow.Fill(takeBox.rectTransform, 2f);
            // Starts with zero width. Refresh widens it by moving anchorMax.x with hold progress.
            Image tf = ShopWindow.Img("takeFill", takeBox.transform, new Color(1f, 0.6f, 0.2f, 0.5f));
            takeFillRt = tf.rectTransform; takeFillRt.anchorMin = Vector2.zero; takeFillRt.anchorMax = new Vector2(0f, 1f);
            takeFillRt.offsetMax = takeFillRt.offsetMin = Vector2.zero;
            takeText = ShopWindow.Txt("takeText", takeBox.transform, font, 16f, new Color(0.9f, 0.82f, 0.68f), TextAlignmentOptions.Center);
            ShopWindow.Fill(takeText.rectTransform, 2f); takeText.characterSpacing = 2f;

            // Carousel
            ShopWindow.ImgBox(panel.rectTransform, "carouselBack", 0f, H - 154f, W, 104f, new Color(0.035f, 0.03f, 0.026f));
            // Width 1192 must match the constant that BuildCarousel centers the slots in.
            carousel = ShopWindow.Box(panel.rectTransform, "carousel", 24f, H - 148f, 1192f, 92f);
            moreLeft = ShopWindow.TxtBox(panel.rectTransform, "moreL", 4f, H - 130f, 22f, 56f, font, 30f, new Color(1f, 0.72f, 0.30f), TextAlignmentOptions.Center);
            moreLeft.text = "<";
            moreRight = ShopWindow.TxtBox(panel.rectTransform, "moreR", 1214f, H - 130f, 22f, 56f, font, 30f, new Color(1f, 0.72f, 0.30f), TextAlignmentOptions.Center);
            moreRight.text = ">";

            TextMeshProUGUI hints = ShopWindow.TxtBox(panel.rectTransform, "hints", 0f, H - 40f, W, 30f, font, 17f,
                new Color(0.6f, 0.55f, 0.47f), TextAlignmentOptions.Center);
            hints.text = "<color=#FFD54A>[Q] [E]</color> filter      <color=#FFD54A>[A] [D]</color> browse      <color=#FFD54A>[SPACE]</color> wear / take off"
                + "      hold <color=#FFD54A>[G]</color> take down      <color=#FFD54A>[ESC]</color> leave";

            // Hidden until DoOpen activates it.
            canvasGo.SetActive(false);
        }
    }
}
