/*
 * Runs the look-at interaction prompt. Each frame Tick casts a ray from the local player's camera,
 * finds the nearest usable HatInteractable, reads the Interact input as a tap or a hold, fires the
 * callbacks and draws a centred HUD panel with an optional progress bar. Static fields carry the
 * targeted interactable, the held time and a fired latch from frame to frame. The HUD objects are
 * built lazily on the first Show once the game's HUD canvas exists. Helpers build trigger boxes
 * that carry HatInteractable, solid colliders and world-space text signs.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;

namespace HatHunt
{
    // An interactable. Plain = tap E. Hold = hold E for HoldTime.
    public class HatInteractable : MonoBehaviour
    {
        /// <summary>
        /// Tip is called every frame while targeted, and a null CanUse counts as always usable.
        /// Setting OnHoldUse switches to tap-or-hold mode, whatever Hold says.
        /// </summary>
        public Func<string> Tip;
        public Action OnUse;
        public Action OnHoldUse;
        public Func<bool> CanUse;
        /// <summary>
        /// Only matters when OnHoldUse is null.
        /// </summary>
        public bool Hold;
        public float HoldTime = 1.1f;
    }

    // Raycast the prompt, progress while held and the flash message.
    public static class HatInteraction
    {
        private static GameObject root;
        private static TextMeshProUGUI prompt;
        private static Image panel;
        private static Image barBg;
        private static Image barFill;

        /// <summary>
        /// The interactable targeted on the last frame; a new target resets held and fired.
        /// </summary>
        private static HatInteractable current;
        /// <summary>
        /// Seconds the key has been held on the current target.
        /// </summary>
        private static float held;
        /// <summary>
        /// Latch so one press fires once; it clears only when the key is released.
        /// </summary>
        private static bool fired;

        // Flash message, e.g. for situational lockouts
        public static string FlashText;
        private static float flashUntil;
        /// <summary>
        /// Shows text for the given seconds even with nothing targeted, because Hide redisplays it
        /// while it lasts. A targeted interactable's tip replaces it.
        /// </summary>
        public static void Flash(string text, float seconds)
        {
            FlashText = text;
            flashUntil = Time.time + seconds;
        }

        /// <summary>
        /// AddTrigger puts its trigger boxes on this layer.
        /// </summary>
        public const int PropLayer = 2;

        // The game's "Interact" input (default E)
        private static InputAction interactAction;

        /// <summary>
        /// Looks up and caches the game's Interact action once settings and player input exist. Any
        /// exception, or a missing action, falls back to reading the keyboard's E key.
        /// </summary>
        private static bool InteractHeld()
        {
            try {
                if (interactAction == null && IngamePlayerSettings.Instance != null
                    && IngamePlayerSettings.Instance.playerInput != null) {
                    interactAction = IngamePlayerSettings.Instance.playerInput.actions.FindAction("Interact");
                }
                if (interactAction != null) return interactAction.IsPressed();
            } catch {
            }
            return Keyboard.current != null && Keyboard.current.eKey.isPressed;
        }

        private static void EnsureUi()
        {
            // Builds once. If the HUD isn't ready yet it returns with root still null and retries
            // on the next call.
            if (root != null) return;
            HUDManager hud = HUDManager.Instance;
            if (hud == null || hud.itemSlotIconFrames == null || hud.itemSlotIconFrames.Length == 0
                || hud.itemSlotIconFrames[0] == null) return;
            // Parents to the root canvas above the first item slot frame.
            Canvas c = hud.itemSlotIconFrames[0].canvas;
            if (c == null) return;
            c = c.rootCanvas;

            root = new GameObject("HatHuntPrompt", typeof(RectTransform));
            root.transform.SetParent(c.transform, false);
            RectTransform rrt = (RectTransform)root.transform;
            // Middle of the screen, so you look at the prompt rather than glancing away at a corner
            rrt.anchorMin = rrt.anchorMax = new Vector2(0.5f, 0.5f);
            // Top pivot makes the prompt hang 40 units below screen centre.
            rrt.pivot = new Vector2(0.5f, 1f);
            rrt.anchoredPosition = new Vector2(0f, -40f);
            rrt.sizeDelta = new Vector2(360f, 120f);

            // Background panel, sized to the text in Show
            panel = MakeImg("Panel", root.transform, new Color(0.03f, 0.03f, 0.05f, 0.80f));

            GameObject to = new GameObject("Text", typeof(RectTransform));
            prompt = to.AddComponent<TextMeshProUGUI>();
            prompt.transform.SetParent(root.transform, false);
            // Use the game's own HUD font
            if (hud.chatText != null) prompt.font = hud.chatText.font;
            prompt.fontSize = 13f;
            prompt.alignment = TextAlignmentOptions.Top;
            prompt.color = Color.white;
            prompt.richText = true;
            prompt.enableWordWrapping = true;
            prompt.raycastTarget = false;
            // Black outline so the prompt text stays readable on any background
            try {
                prompt.outlineWidth = 0.15f;
                prompt.outlineColor = new Color32(0, 0, 0, 255);
            } catch {
            }
            RectTransform trt = (RectTransform)prompt.transform;
            trt.anchorMin = new Vector2(0f, 1f);
            trt.anchorMax = new Vector2(1f, 1f);
            trt.pivot = new Vector2(0.5f, 1f);
            trt.anchoredPosition = new Vector2(0f, -6f);
            // With stretched anchors, -16 insets the text 8 units on each side, giving the
            // 344-wide text area that Show measures with.
            trt.sizeDelta = new Vector2(-16f, 100f);

            // The progress bar sits UNDER the text, as its own line - so it can never
            // clip the text.
            barBg = MakeImg("BarBg", root.transform, new Color(0f, 0f, 0f, 0.85f));
            // The fill is a child of the bar background, so it moves with it.
            barFill = MakeImg("BarFill", barBg.transform, new Color(1f, 0.78f, 0.25f, 1f));
            RectTransform brt = (RectTransform)barBg.transform;
            brt.anchorMin = brt.anchorMax = new Vector2(0.5f, 1f);
            brt.pivot = new Vector2(0.5f, 1f);
            brt.sizeDelta = new Vector2(180f, 7f);
            RectTransform frt = (RectTransform)barFill.transform;
            // The fill is anchored to the left edge with a 1-unit inset; Show sets its width.
            frt.anchorMin = new Vector2(0f, 0f);
            frt.anchorMax = new Vector2(0f, 1f);
            frt.pivot = new Vector2(0f, 0.5f);
            frt.offsetMin = new Vector2(1f, 1f);
            frt.offsetMax = new Vector2(1f, -1f);
            // Hidden until the first Show.
            root.SetActive(false);
        }

        private static Image MakeImg(string name, Transform parent, Color c)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            Image img = go.AddComponent<Image>();
            img.color = c;
            img.raycastTarget = false;
            return img;
        }

        /// <summary>
        /// While a flash lasts it shows the flash with no bar and returns before resetting current,
        /// held and fired.
        /// </summary>
        private static void Hide()
        {
            // A standing flash keeps showing even when the player looks away
            if (Time.time < flashUntil && FlashText != null) {
                Show(FlashText, -1f);
                return;
            }
            if (root != null && root.activeSelf) root.SetActive(false);
            current = null;
            held = 0f;
            fired = false;
        }

        // progress < 0 hides the bar - it is a timer for hold-to-confirm only
        private static void Show(string text, float progress)
        {
            EnsureUi();
            // Nothing is drawn until the HUD exists.
            if (root == null) return;
            if (!root.activeSelf) root.SetActive(true);
            if (prompt.text != text) prompt.text = text;

            // Panel is as wide and as tall as the text asks, up to 360 wide.
            Vector2 pref = prompt.GetPreferredValues(text, 344f, 0f);
            float textH = pref.y;
            float panelH = textH + 12f;
            RectTransform prt = (RectTransform)panel.transform;
            // Anchored top-centre and pivoted there, so the panel grows downward
            // from a fixed top edge
            prt.anchorMin = prt.anchorMax = new Vector2(0.5f, 1f);
            prt.pivot = new Vector2(0.5f, 1f);
            prt.anchoredPosition = Vector2.zero;
            // Adds 12 units under the text for the bar when progress is shown.
            prt.sizeDelta = new Vector2(Mathf.Min(360f, pref.x + 24f), panelH + (progress < 0f ? 0f : 12f));

            bool showBar = progress >= 0f;
            barBg.gameObject.SetActive(showBar);
            if (showBar) {
                RectTransform brt = (RectTransform)barBg.transform;
                // Places the bar just below the text area, inside the extra 12 units.
                brt.anchoredPosition = new Vector2(0f, -panelH);
                ((RectTransform)barFill.transform).sizeDelta = new Vector2(178f * Mathf.Clamp01(progress), -2f);
            }
        }

        /// <summary>
        /// Any exception from the per-frame logic or a callback is logged at debug level and the
        /// prompt hidden, so it never escapes to the caller.
        /// </summary>
        public static void Tick(GameNetcodeStuff.PlayerControllerB local)
        {
            try {
                TickInner(local);
            } catch (Exception e) {
                Plugin.Log.LogDebug("interaction: " + e.Message);
                Hide();
            }
        }

        private static void TickInner(GameNetcodeStuff.PlayerControllerB local)
        {
            // Gives way to menus, death, the terminal, chat, and any trigger the game itself is
            // showing a prompt for.
            if (local == null || ShopWindow.IsOpen || WardrobeWindow.IsOpen || local.isPlayerDead || local.inTerminalMenu
                || local.isTypingChat || local.gameplayCamera == null
                || (local.quickMenuManager != null && local.quickMenuManager.isMenuOpen)
                || local.hoveringOverTrigger != null) {
                Hide();
                return;
            }

            Transform cam = local.gameplayCamera.transform;
            // Cast for everything and take the nearest usable HatInteractable.
            // Triggers and structure colliders don't block the cast; other solids do.
            RaycastHit[] hits = Physics.RaycastAll(new Ray(cam.position, cam.forward), 2.8f, ~0, QueryTriggerInteraction.Collide);
            // RaycastAll returns hits in no set order, so they are sorted nearest first.
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            HatInteractable hit = null;
            foreach (RaycastHit h in hits) {
                // Skips the player's own colliders.
                if (h.collider == null || h.collider.transform.IsChildOf(local.transform)) continue;
                HatInteractable fromHit = h.collider.GetComponent<HatInteractable>();
                // The nearest usable interactable wins; one whose CanUse returns false is passed
                // over.
                if (fromHit != null && (fromHit.CanUse == null || fromHit.CanUse())) { hit = fromHit; break; }
                // A solid collider that isn't part of a HatStructure ends the search, so
                // interactables behind walls can't be reached.
                if (!h.collider.isTrigger && h.collider.GetComponentInParent<HatStructure>() == null) break;
            }

            if (hit == null) {
                Hide();
                return;
            }

            // A new target starts with a clean hold and latch.
            if (hit != current) {
                current = hit;
                held = 0f;
                fired = false;
            }

            // A null Tip shows an empty panel.
            string text = hit.Tip == null ? "" : hit.Tip();
            bool down = InteractHeld();

            // With a hold action, a short tap fires OnUse when the key comes UP;
            // holding for the full time fires OnHoldUse instead.
            if (hit.OnHoldUse != null)
            {
                // Holding adds up frame time; reaching HoldTime fires OnHoldUse once and sets the
                // latch.
                if (down && !fired) {
                    held += Time.deltaTime;
                    if (held >= hit.HoldTime) {
                        fired = true;
                        held = 0f;
                        hit.OnHoldUse();
                    }
                } else if (!down) {
                    // On release, a partial hold counts as a tap and fires OnUse. With HoldTime
                    // 1.1, releasing at 0.5 s fires OnUse, while holding to 1.1 s fires only
                    // OnHoldUse.
                    if (held > 0f && !fired && hit.OnUse != null) hit.OnUse();
                    held = 0f;
                    fired = false;
                }
                // The bar appears only after 0.18 s, so quick taps don't flash it.
                Show(text, held > 0.18f && !fired ? held / hit.HoldTime : -1f);
            }
            else if (!hit.Hold)
            {
                // Fires on the first frame the key is down, then waits for a release.
                if (down && !fired) {
                    fired = true;
                    if (hit.OnUse != null) hit.OnUse();
                }
                if (!down) fired = false;
                Show(text, -1f);
            }
            else
            {
                // Fires OnUse only after the full HoldTime; releasing early cancels with no call.
                if (down && !fired) {
                    held += Time.deltaTime;
                    if (held >= hit.HoldTime) {
                        fired = true;
                        held = 0f;
                        if (hit.OnUse != null) hit.OnUse();
                    }
                }
                if (!down) {
                    held = 0f;
                    fired = false;
                }
                // The bar hides after firing until the key is released.
                Show(text, fired ? -1f : held / hit.HoldTime);
            }
        }

        // A box trigger the player can look at. Returns it so the caller can
        // repoint Tip/OnUse
        public static HatInteractable AddTrigger(Transform parent, Vector3 localPos, Vector3 size, Func<string> tip, Action onUse, bool hold = false, float holdTime = 1.1f)
        {
            GameObject go = new GameObject("HatHuntTrigger");
            // Parented with worldPositionStays false, so localPos is relative to parent.
            go.layer = PropLayer;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            BoxCollider bc = go.AddComponent<BoxCollider>();
            bc.isTrigger = true;
            bc.size = size;
            // CanUse and OnHoldUse stay null; callers set them on the returned component.
            HatInteractable it = go.AddComponent<HatInteractable>();
            it.Tip = tip;
            it.OnUse = onUse;
            it.Hold = hold;
            it.HoldTime = holdTime;
            return it;
        }

        // A solid box collider on the given layer
        public static void AddSolid(Transform parent, Vector3 localPos, Vector3 size, int layer)
        {
            GameObject go = new GameObject("HatHuntSolid");
            go.layer = layer;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            // Carries no HatInteractable, so Tick treats it as a blocker unless it sits under a
            // HatStructure.
            go.AddComponent<BoxCollider>().size = size;
        }

        // World sign face. size is the panel size in metres
        public static TextMeshProUGUI WorldText(Transform parent, string text, Vector3 localPos, Quaternion localRot, Vector2 size, float fontSize, Color color)
        {
            GameObject go = new GameObject("HatHuntText", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localRotation = localRot;
            // A 0.01 scale with sizeDelta at size × 100 makes a (1, 0.5) panel 100 × 50 canvas
            // units but 1 × 0.5 m in the world. fontSize is in those canvas units.
            go.transform.localScale = Vector3.one * 0.01f;
            Canvas canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            ((RectTransform)go.transform).sizeDelta = size * 100f;

            GameObject to = new GameObject("t", typeof(RectTransform));
            to.transform.SetParent(go.transform, false);
            TextMeshProUGUI tmp = to.AddComponent<TextMeshProUGUI>();
            RectTransform trt = (RectTransform)to.transform;
            // The text fills the whole canvas rectangle.
            trt.anchorMin = Vector2.zero;
            trt.anchorMax = Vector2.one;
            trt.offsetMin = Vector2.zero;
            trt.offsetMax = Vector2.zero;
            if (HUDManager.Instance != null && HUDManager.Instance.chatText != null)
                tmp.font = HUDManager.Instance.chatText.font;
            tmp.text = text;
            tmp.fontSize = fontSize;
            tmp.color = color;
            tmp.alignment = TextAlignmentOptions.Center;
            tmp.enableWordWrapping = true;
            tmp.richText = true;
            tmp.raycastTarget = false;
            return tmp;
        }

    }
}
