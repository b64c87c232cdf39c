using System.IO;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using UIRawImage = UnityEngine.UI.RawImage;
using GameNetcodeStuff;

namespace HatHunt
{
    // A mirror panel: when you equip a hat it shows a copy of your character wearing it. One render texture,
    // on only while the panel is visible, held by a small GameObject that survives scene loads.
    public class MirrorView : MonoBehaviour
    {
        static MirrorView instance;
        /// <summary>
        /// Fixed position where the stage copy of the player is placed.
        /// </summary>
        static readonly Vector3 StagePos = new Vector3(60f, 9000f, 0f);
        CharacterStudio studio;
        GameObject canvasGo;
        CanvasGroup group;
        UIRawImage image;
        TextMeshProUGUI caption;
        float alpha;
        bool captured;
        /// <summary>
        /// "none" stands for no hat equipped. null forces the next frame to re-bake.
        /// </summary>
        string shownHat;           // the hat currently baked onto the stage dummy
        float showUntil = -1f, captureAt = -1f;

        static bool OtherWindowOpen => ShopWindow.IsOpen || WardrobeWindow.IsOpen;

        // Show the mirror: the model takes `delay` to snap in, stays `seconds`, then fades away. No-op when
        // disabled in config or when the local player is missing or dead.
        public static void Show(float seconds, float delay = 0.25f)
        {
            if (!Plugin.CfgMirror.Value) return;
            var p = HatManager.LocalPlayer;
            if (p == null || p.isPlayerDead) return;
            if (instance == null)
            {
                var go = new GameObject("HatHunt_Mirror");
                // Kept across scene loads so the static instance stays valid.
                Object.DontDestroyOnLoad(go);
                instance = go.AddComponent<MirrorView>();
            }
            // Every call schedules a new capture, so repeated calls copy the player again.
            instance.captureAt = Time.unscaledTime + delay;
            instance.showUntil = Time.unscaledTime + delay + seconds;
        }

        public static void HideNow()
        {
            if (instance != null) instance.showUntil = -1f;
        }

        void Update()
        {
            // Another open window only hides the panel. showUntil stays, so the panel returns if
            // time remains.
            bool show = Time.unscaledTime < showUntil && !OtherWindowOpen;
            var p = HatManager.LocalPlayer;
            if (p == null || p.isPlayerDead || p.inTerminalMenu) show = false;   // dead / terminal
            // Copy the player into the stage once the delay has passed.
            if (show && captureAt > 0f && Time.unscaledTime >= captureAt)
            {
                // Cleared before capturing, so a failed copy is not retried every frame.
                captureAt = -1f;
                captured = Capture(p);
                // A failed copy ends this showing.
                if (!captured) { showUntil = -1f; show = false; }
            }
            if (show && captured)
            {
                // The shown hat follows what's equipped — swap when it changes, per frame.
                var eq = Collection.Equipped;
                // Re-generating only when the serialized key changes keeps the per-frame check
                // cheap.
                string key = eq == null ? "none" : eq.Value.Serialize();
                if (key != shownHat)
                {
                    shownHat = key;
                    studio.SetHat(eq == null ? null : HatGen.Generate(eq.Value));
                    UpdateCaption();
                }
                studio.Tick();
            }
            // Unscaled time, at 4 per second: a full fade in or out takes 0.25 s, even if
            // timeScale is zero.
            alpha = Mathf.MoveTowards(alpha, show && captured ? 1f : 0f, Time.unscaledDeltaTime * 4f);
            if (canvasGo != null)
            {
                canvasGo.SetActive(alpha > 0.001f);
                group.alpha = alpha;
            }
            // The stage only renders while the panel is visible.
            if (studio != null) studio.Active = alpha > 0.001f;
            // The clone is dropped only after the fade finishes. While showing time remains (the
            // panel was only hidden), a new capture is scheduled so the panel returns.
            if (alpha <= 0.001f && !show && captured)   // faded fully out — drop the clone
            {
                studio.Clear();
                captured = false;
                shownHat = null;
                if (Time.unscaledTime < showUntil) captureAt = Time.unscaledTime;
            }
        }

        bool Capture(GameNetcodeStuff.PlayerControllerB p)
        {
            // Any exception counts as a failed capture. The UI and the 384x384 stage are created
            // once, on first use.
            try
            {
                if (canvasGo == null) BuildUI();
                if (studio == null)
                {
                    studio = CharacterStudio.Create("MirrorStage", StagePos, 384, 384);
                    image.texture = studio.Texture;
                }
                if (!studio.Capture(p))
                {
                    Plugin.Log.LogInfo("HatHunt: mirror: couldn't copy your character.");
                    return false;
                }
                // A fresh clone has no hat yet.
                shownHat = null;   // force a hat re-bake on the fresh clone
                return true;
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("mirror: " + e.Message); return false; }
        }

        void UpdateCaption()
        {
            var eq = Collection.Equipped;
            if (eq == null) { caption.text = "<color=#AAAAAA>No hat</color>"; return; }
            var h = HatGen.Generate(eq.Value);
            caption.text = "<color=" + HatGen.RarityHex(h.Key.Rarity) + ">" + h.Name + "</color>";
        }

        void BuildUI()
        {
            // Borrows the HUD chat font when present; otherwise null is passed on.
            var font = HUDManager.Instance != null && HUDManager.Instance.chatText != null ? HUDManager.Instance.chatText.font : null;
            canvasGo = new GameObject("HatHunt_MirrorCanvas");
            canvasGo.transform.SetParent(transform, false);
            var canvas = canvasGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 880;
            var scaler = canvasGo.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            group = canvasGo.AddComponent<CanvasGroup>();
            // The panel is display only and never takes clicks or raycasts.
            group.interactable = false; group.blocksRaycasts = false; group.alpha = 0f;

            var border = ShopWindow.Img("border", canvasGo.transform, new Color(0.62f, 0.42f, 0.16f, 0.95f));
            var br = border.rectTransform;
            // Anchored to the right edge at mid-height, then moved 40 left and 60 up.
            br.anchorMin = br.anchorMax = new Vector2(1f, 0.5f); br.pivot = new Vector2(1f, 0.5f);
            br.sizeDelta = new Vector2(306f, 362f);
            br.anchoredPosition = new Vector2(-40f, 60f);
            var back = ShopWindow.Img("back", border.transform, new Color(0.05f, 0.045f, 0.04f, 0.97f));
            ShopWindow.Fill(back.rectTransform, 3f);

            var title = ShopWindow.TxtBox(back.transform, "title", 0f, 4f, 300f, 22f, font, 15f, new Color(1f, 0.72f, 0.3f),
                TextAlignmentOptions.Center);
            title.text = "MIRROR";
            title.characterSpacing = 6f;

            var view = ShopWindow.Box(back.transform, "view", 3f, 28f, 294f, 294f);
            image = view.gameObject.AddComponent<UIRawImage>();
            image.raycastTarget = false;

            caption = ShopWindow.TxtBox(back.transform, "caption", 6f, 322f, 288f, 32f,
                font, 13f, UnityEngine.Color.white, TextAlignmentOptions.Center);
            caption.overflowMode = TextOverflowModes.Ellipsis;

            // Starts hidden; Update turns it on as alpha rises.
            canvasGo.SetActive(false);
        }
    }
}
