/*
 * Loads the mod and builds an off-screen room for previewing hats. Plugin.Awake runs once when the
 * plugin loads. It binds every setting into the config file and keeps each entry in a static field
 * for other code to read. It then starts loading music, creates a hidden manager object that
 * survives scene loads, and applies the assembly's Harmony patches. PreviewStage builds a dim room
 * with lights, an optional pedestal, a turntable pivot and a camera that draws into its own
 * texture; its camera and lights stay off until Active is set to true. A layer mask ties that
 * camera to a private volume on layer 31, so only that volume's fixed exposure and switched-off
 * effects shape the preview.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using GameNetcodeStuff;
using Unity.Netcode;
using TMPro;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;

namespace HatHunt
{
    /// <summary>
    /// BepInEx finds the plugin through this attribute, and Awake reuses GUID as the Harmony id.
    /// </summary>
    [BepInPlugin(GUID, NAME, VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "saber.hathunt";
        public const string NAME = "HatHunt";
        public const string VERSION = "6.4.2";

        /// <summary>
        /// Every static field below stays null until Awake assigns it, so code reading them relies
        /// on the plugin having loaded first.
        /// </summary>
        public static ManualLogSource Log;
        public static ConfigFile Cfg;
        public static ConfigEntry<string> CfgNextKey, CfgInspectKey, CfgDebugKey;
        public static ConfigEntry<int> CfgHatsMin, CfgHatsMax;
        /// <summary>
        /// The descriptions call these relative chances; the defaults add up to 100 (50 + 28 + 14 +
        /// 6 + 2).
        /// </summary>
        public static ConfigEntry<float> CfgWCommon, CfgWUncommon, CfgWRare, CfgWEpic, CfgWLegendary;
        public static ConfigEntry<bool> CfgScanHint, CfgAutoEquip, CfgAllowDebug;
        public static ConfigEntry<float> CfgHeight, CfgForward, CfgScale;
        /// <summary>
        /// Both are percentages on a 0 to 100 scale, not fractions: 10 means a 10% chance.
        /// </summary>
        public static ConfigEntry<float> CfgDropKey, CfgDropCrate;
        public static ConfigEntry<bool> CfgDetailed, CfgQuickSwap;
        public static ConfigEntry<string> CfgPlaceKey, CfgRackSpot, CfgBoothSpot;
        public static ConfigEntry<string> CfgVendor;
        public static ConfigEntry<float> CfgVoiceVolume;
        public static ConfigEntry<float> CfgBoothScale;
        public static ConfigEntry<float> CfgHeadRadius;
        public static ConfigEntry<float> CfgKeyWithCrate;
        public static ConfigEntry<float> CfgMusicVolume, CfgSongVolume, CfgSongRange;
        public static ConfigEntry<float> CfgVendorChance, CfgStashChance, CfgRunawayChance;
        public static ConfigEntry<float> CfgPreviewEV;
        public static ConfigEntry<bool> CfgBoothEvents, CfgStashGuard;
        public static ConfigEntry<bool> CfgMirror;
        public static ConfigEntry<int> CfgCratesMin, CfgCratesMax;
        public static ConfigEntry<int> CfgTradeCount;
        public static ConfigEntry<int> CfgKeyPrice, CfgStoreSize;
        public static ConfigEntry<int> CfgPriceCommon, CfgPriceUncommon, CfgPriceRare, CfgPriceEpic, CfgPriceLegendary;

        /// <summary>
        /// Log and Cfg are set before anything else so the later steps can log. The config entries
        /// are all bound before the manager object and the patches exist.
        /// </summary>
        void Awake()
        {
            Log = Logger;
            Cfg = Config;
            CfgNextKey = Config.Bind("Controls", "CycleHatKey", "H",
                "Cycle through your hats (hold Shift to go backwards). Includes a 'no hat' option.");
            CfgInspectKey = Config.Bind("Controls", "InspectHatKey", "J",
                "Show the stats of the hat you're wearing.");
            CfgDebugKey = Config.Bind("Controls", "DebugGiveHatKey", "F8",
                "Gives you a random hat, only if the HOST has AllowDebugKey = true.");
            CfgHatsMin = Config.Bind("Spawning (host)", "HatsPerMoonMin", 1, "Minimum hat items spawned in each level.");
            CfgHatsMax = Config.Bind("Spawning (host)", "HatsPerMoonMax", 3, "Maximum hat items spawned in each level.");
            CfgCratesMin = Config.Bind("Spawning (host)", "CratesPerMoonMin", 0, "Minimum loot crates spawned in each level.");
            CfgCratesMax = Config.Bind("Spawning (host)", "CratesPerMoonMax", 2, "Maximum loot crates spawned in each level.");
            // A percentage again: the default 60 means a 60% chance for each crate.
            CfgKeyWithCrate = Config.Bind("Spawning (host)", "KeyWithCratePercent", 60f,
                "Chance (%) that a vanilla Key also spawns somewhere in the level for each crate.");
            CfgWCommon = Config.Bind("Rarity weights (host)", "Common", 50f, "Relative chance.");
            CfgWUncommon = Config.Bind("Rarity weights (host)", "Uncommon", 28f, "Relative chance.");
            CfgWRare = Config.Bind("Rarity weights (host)", "Rare", 14f, "Relative chance.");
            CfgWEpic = Config.Bind("Rarity weights (host)", "Epic", 6f, "Relative chance.");
            CfgWLegendary = Config.Bind("Rarity weights (host)", "Legendary", 2f, "Relative chance.");
            CfgAllowDebug = Config.Bind("Spawning (host)", "AllowDebugKey", false,
                "Let players press the debug key to get a free hat (for testing).");
            CfgDropKey = Config.Bind("Loot (host)", "KeyDropPercent", 10f,
                "Chance (%) that hidden scrap holds a Hat Key instead of a hat.");
            CfgDropCrate = Config.Bind("Loot (host)", "CrateDropPercent", 35f,
                "Chance (%) that hidden scrap holds a crate instead of a hat.");
            CfgTradeCount = Config.Bind("Loot (host)", "TradeUpCount", 5,
                "How many hats of one rarity you trade in for one of the next rarity.");
            CfgKeyPrice = Config.Bind("Hat store (host)", "KeyPrice", 60, "Credits per Hat Key.");
            CfgStoreSize = Config.Bind("Hat store (host)", "StockSize", 6, "How many hats the store offers each day.");
            CfgPriceCommon = Config.Bind("Hat store (host)", "PriceCommon", 40, "Base price, varies +/-15%.");
            CfgPriceUncommon = Config.Bind("Hat store (host)", "PriceUncommon", 90, "Base price, varies +/-15%.");
            CfgPriceRare = Config.Bind("Hat store (host)", "PriceRare", 200, "Base price, varies +/-15%.");
            CfgPriceEpic = Config.Bind("Hat store (host)", "PriceEpic", 450, "Base price, varies +/-15%.");
            CfgPriceLegendary = Config.Bind("Hat store (host)", "PriceLegendary", 1000, "Base price, varies +/-15%.");
            CfgScanHint = Config.Bind("General", "ShowScanHint", true,
                "Scrap that hides a hat says '(something rattles inside)' when scanned.");
            CfgAutoEquip = Config.Bind("General", "AutoEquipFirstHat", true,
                "Automatically put on a newly found hat if you aren't wearing one.");
            CfgDetailed = Config.Bind("Graphics", "DetailedMaterials", true,
                "Generated felt/straw/leather/metal/hair textures with bump and shine. Turn off for flat colours on slow PCs.");
            // The value is copied here only once, at load; no SettingChanged handler is attached
            // for later edits of DetailedMaterials.
            HatVisuals.DetailedMaterials = CfgDetailed.Value;
            CfgQuickSwap = Config.Bind("Controls", "AllowQuickSwap", false,
                "Allow cycling hats anywhere with the cycle key (off = change hats at the hat rack only).");
            CfgPlaceKey = Config.Bind("Controls", "PlacePropKey", "F7",
                "Moves the hat rack (inside the ship) or the shady booth (outside at the Company) to where you stand. Saved for you.");
            CfgRackSpot = Config.Bind("Props", "HatRackSpot", "",
                "Hat rack position relative to the ship (x,y,z,yaw). Empty = automatic, next to the terminal.");
            CfgBoothSpot = Config.Bind("Props", "BoothSpot", "",
                "Shady booth position at the Company (x,y,z,yaw). Empty = automatic, by the storage containers.");
            CfgHeadRadius = Config.Bind("Hat fit", "HelmetRadius", 0f,
                "0 = automatic: the mod measures the Scavenger helmet and sizes every hat to it. Otherwise the helmet radius in meters (about 0.2-0.3).");
            CfgHeight = Config.Bind("Hat fit", "RaiseHats", 0f,
                "Extra meters to move every hat up (+) or down (-) on the helmet.");
            CfgForward = Config.Bind("Hat fit", "PushForward", 0f,
                "Extra meters to move every hat forward (+) or back (-).");
            CfgScale = Config.Bind("Hat fit", "HatSize", 1f,
                "Size multiplier for worn hats (1 = fitted to the helmet).");
            // Each of the four hat-fit settings only increments HatManager.HeadVersion when it
            // changes and does no refitting itself. For example, editing HatSize from 1 to 1.2
            // raises the counter by one, so code that compares against the counter sees that
            // something has changed.
            CfgHeadRadius.SettingChanged += delegate { HatManager.HeadVersion++; };
            CfgHeight.SettingChanged += delegate { HatManager.HeadVersion++; };
            CfgForward.SettingChanged += delegate { HatManager.HeadVersion++; };
            CfgScale.SettingChanged += delegate { HatManager.HeadVersion++; };
            CfgMirror = Config.Bind("Hat fit", "ShowMirror", true,
                "Show a little mirror view of your character when you put on a hat (and when you press the inspect key).");
            CfgMusicVolume = Config.Bind("Shady booth", "MusicVolume", 0.55f,
                "Volume of the music inside the shop window (the vendor's own song) and the hat rack window (0 = off).");
            CfgSongVolume = Config.Bind("Shady booth", "BoothSongVolume", 0.7f,
                "Volume of the vendor's song playing around the booth, so you can find it by ear (0 = off). It gets louder as you get closer.");
            // AcceptableValueRange makes BepInEx clamp the value to 10..150 m, so a stored 200 is
            // read as 150.
            CfgSongRange = Config.Bind("Shady booth", "BoothSongRange", 45f,
                new ConfigDescription("How far away (meters) you can still hear the booth's song.",
                    new AcceptableValueRange<float>(10f, 150f)));
            CfgVoiceVolume = Config.Bind("Shady booth", "VoiceVolume", 0.8f,
                "Volume of the vendors' voices (0 = silent, 1 = loudest).");
            // Clamped to 1..2 in the same way; the description ties 1.4 to the crew's height.
            CfgBoothScale = Config.Bind("Shady booth", "BoothSize", 1.4f,
                new ConfigDescription("Size of the booth and its vendor compared to a real person (1.4 matches the crew, who are 2.5 units tall). Changes right away.",
                    new AcceptableValueRange<float>(1f, 2f)));
            // AcceptableValueList limits the setting to the names in Vendors.ConfigNames; BepInEx
            // replaces a value outside that list with the list's first entry.
            CfgVendor = Config.Bind("Shady booth", "Vendor", "Random",
                new ConfigDescription("Who runs the booth (host). Random = a different vendor each day; the rarer ones stock better hats.",
                    new AcceptableValueList<string>(Vendors.ConfigNames)));
            // PreviewStage.Build reads this once per stage, for its fixed exposure and for the sky
            // exposure, which is 1.6 lower.
            CfgPreviewEV = Config.Bind("Shady booth", "PreviewExposure", 5.5f,
                "Exposure of the 3D preview in the shop window. Lower = brighter, higher = darker (try 4 to 8).");
            CfgBoothEvents = Config.Bind("Random encounters (host)", "BoothEvents", true,
                "The booth sometimes runs a flash sale, a mystery item, a 'deal' that's a scam, or haggles.");
            CfgVendorChance = Config.Bind("Random encounters (host)", "VendorOnMoonPercent", 12f,
                "Chance (%) per landing that the shady vendor sets up his booth outside on the moon.");
            CfgStashChance = Config.Bind("Random encounters (host)", "GuardedStashPercent", 10f,
                "Chance (%) per landing of a hat stash inside the facility: several hats, a crate and a key in one spot.");
            CfgStashGuard = Config.Bind("Random encounters (host)", "StashHasGuard", true,
                "A monster spawns near the hat stash.");
            CfgRunawayChance = Config.Bind("Random encounters (host)", "RunawayHatPercent", 20f,
                "Chance (%) per landing that one hat in the level is alive and runs away when you get close.");
            ShopMusic.BeginLoad();
            // HideAndDontSave keeps the object out of the hierarchy and out of saved scenes, and
            // DontDestroyOnLoad keeps it across scene loads.
            var go = new GameObject("HatHunt_Manager");
            go.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<HatManager>();
            // Patching comes after every config field is bound, so a patched method that runs from
            // here on finds those fields set.
            new Harmony(GUID).PatchAll(typeof(Plugin).Assembly);
            Log.LogInfo("HatHunt " + VERSION + " loaded. Go find some hats!");
        }
    }
    /// <summary>
    /// One isolated preview scene. Root holds the room, lights, camera and volume, Turntable is an
    /// empty pivot at the room's origin, and Cam renders into Texture.
    /// </summary>
    public class PreviewStage
    {
        /// <summary>
        /// int.MinValue has only bit 31 set, and the camera's volumeLayerMask uses it, so this
        /// layer number and that mask must change together.
        /// </summary>
        public const int VolumeLayer = 31;     // spare layer for the preview's private volume
        public GameObject Root;
        public Transform Turntable;
        public Camera Cam;
        public RenderTexture Texture;
        /// <summary>
        /// These are the lights made by AddLight, which Active switches on and off together with
        /// the camera.
        /// </summary>
        private readonly List<Light> lights = new List<Light>();
        /// <summary>
        /// Shared by every stage: InvertedCube builds it on the first call and hands back the same
        /// mesh afterwards.
        /// </summary>
        private static Mesh invertedCube;

        public PreviewStage() { }

        /// <summary>
        /// The getter reports only the camera's state. The setter drives the camera and every
        /// stored light together, skipping entries that compare equal to null, such as destroyed
        /// lights.
        /// </summary>
        public bool Active
        {
            get { return Cam != null && Cam.enabled; }
            set
            {
                if (Cam != null) Cam.enabled = value;
                foreach (var l in lights) if (l != null) l.enabled = value;
            }
        }

        /// <summary>
        /// This is the way to get a built stage, because the constructor leaves every field empty.
        /// pos is a world position, and w and h are the texture size in pixels.
        /// </summary>
        public static PreviewStage Create(string name, Vector3 pos, int w, int h, bool pedestal)
        {
            var s = new PreviewStage();
            s.Build(name, pos, w, h, pedestal);
            return s;
        }

        /// <summary>
        /// The bounds of the model's meshes in space's local frame, from all eight corners of each
        /// mesh's bounds (as HatItem.FitToModel measures). False when there is nothing to measure.
        /// </summary>
        public static bool LocalBounds(Transform model, Transform space, out Bounds b)
        {
            // b starts as a default Bounds and is returned unchanged when no renderer has a
            // MeshFilter with a mesh, for instance when every renderer is skinned.
            b = new Bounds();
            bool found = false;
            var toLocal = space.worldToLocalMatrix;
            foreach (var r in model.GetComponentsInChildren<Renderer>(true))
            {
                var mf = r.GetComponent<MeshFilter>(); if (mf == null || mf.sharedMesh == null) continue;
                var mb = mf.sharedMesh.bounds;
                var m = toLocal * r.transform.localToWorldMatrix;
                // The matrix toLocal times localToWorld carries the mesh-space bounds straight
                // into space's frame. The low three bits of i pick each corner's signs: i = 5
                // (binary 101) gives +x, -y, +z. Transforming all eight corners, rather than the
                // box, keeps rotated meshes fully inside the result.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 p = m.MultiplyPoint3x4(mb.center + Vector3.Scale(mb.extents, new Vector3((i & 1) != 0 ? 1 : -1, (i & 2) != 0 ? 1 : -1, (i & 4) != 0 ? 1 : -1)));
                    // The first corner seeds a box of zero size, so the origin of the default
                    // Bounds is never pulled into the result.
                    if (!found) { b = new Bounds(p, Vector3.zero); found = true; } else b.Encapsulate(p);
                }
            }
            return found;
        }

        /// <summary>
        /// Lays everything out around Root: the turntable sits at the origin, and the camera looks
        /// from 1.5 units in front and 0.5 up toward a point 0.2 above the turntable.
        /// </summary>
        private void Build(string name, Vector3 pos, int w, int h, bool pedestal)
        {
            Root = new GameObject("HatHunt_" + name);
            // Root survives scene loads, so whoever owns the stage has to destroy it.
            UnityEngine.Object.DontDestroyOnLoad(Root);
            Root.transform.position = pos;
            var rt = Root.transform;
            // everything sits in a dim room
            var wallMat = HatVisuals.PropMaterial("stage_room", SurfaceKind.Corrugated, new Color(0.22f, 0.19f, 0.17f), 0.7f, 128);
            var roomObj = new GameObject("room");
            roomObj.transform.SetParent(rt, false);
            roomObj.transform.localPosition = new Vector3(0f, 0.85f, -0.2f);
            roomObj.transform.localScale = new Vector3(4.2f, 3.0f, 4.2f);
            roomObj.AddComponent<MeshFilter>().sharedMesh = InvertedCube();
            var roomRenderer = roomObj.AddComponent<MeshRenderer>();
            roomRenderer.sharedMaterial = wallMat;
            // Two-sided shadow casting lets the inward-facing walls cast shadows even though their
            // outer sides face away from the lights.
            roomRenderer.shadowCastingMode = ShadowCastingMode.TwoSided;
            if (pedestal)
            {
                var woodMat = HatVisuals.PropMaterial("shop_pedestal", SurfaceKind.Wood, new Color(0.36f, 0.23f, 0.14f), 0.5f, 128);
                var velvetMat = HatVisuals.PropMaterial("shop_felt", SurfaceKind.Felt, new Color(0.36f, 0.07f, 0.08f), 0.30f, 64);
                HatVisuals.PropPart(rt, HatVisuals.Frustum(0.36f, 0.31f, 0.62f, 28), woodMat, new Vector3(0f, -0.65f, 0f), Quaternion.identity, Vector3.one);
                HatVisuals.PropPart(rt, HatVisuals.Frustum(0.35f, 0.35f, 0.03f, 28), velvetMat, new Vector3(0f, -0.03f, 0f), Quaternion.identity, Vector3.one);
            }
            Turntable = HatVisuals.PropPivot(rt, "turntable", Vector3.zero, Quaternion.identity);
            // Three point lights: a warm key light with shadows, a cooler fill and a back light
            // behind the turntable. Only the key light casts shadows.
            AddLight(rt, new Vector3(-0.85f, 1.25f, 0.95f), new Color(1f, 0.86f, 0.70f), 1600f, true);  // key
            AddLight(rt, new Vector3(1.0f, 0.55f, 0.9f), new Color(0.65f, 0.75f, 1f), 650f, false);  // fill
            AddLight(rt, new Vector3(0.2f, 1.1f, -1f), new Color(1f, 0.9f, 0.75f), 1200f, false); // back
            // the camera looks at the hat from the front
            var camObj = new GameObject("camera");
            camObj.transform.SetParent(rt, false);
            camObj.transform.localPosition = new Vector3(0f, 0.5f, 1.5f);
            camObj.transform.LookAt(rt.TransformPoint(new Vector3(0f, 0.2f, 0f)));
            Cam = camObj.AddComponent<Camera>();
            // The camera starts disabled and renders only once Active is set to true. Depth -50
            // puts it before cameras with a higher depth.
            Cam.enabled = false;
            Cam.fieldOfView = 30f;
            Cam.nearClipPlane = 0.05f;
            Cam.farClipPlane = 8f;
            Cam.clearFlags = CameraClearFlags.SolidColor;
            Cam.backgroundColor = new Color(0.03f, 0.025f, 0.02f, 1f);
            Cam.depth = -50f;
            Texture = MakeTexture(w, h, name);
            Cam.targetTexture = Texture;
            // This camera gets a private volume that nothing else blends into,
            // with everything except a fixed exposure switched off.
            try
            {
                // The HDRP setup is wrapped in try, so a failure only logs a warning and leaves a
                // plain camera that still draws into Texture.
                var chd = camObj.AddComponent<HDAdditionalCameraData>();
                chd.clearColorMode = HDAdditionalCameraData.ClearColorMode.Color;
                chd.backgroundColorHDR = new Color(0.03f, 0.025f, 0.02f, 1f);
                // A probe mask of 0 keeps the level's reflection probes out of the preview.
                chd.volumeLayerMask = int.MinValue;	// only the volume on layer 31 (ours) reaches this camera
                chd.probeLayerMask = 0;
                chd.antialiasing = HDAdditionalCameraData.AntialiasingMode.FastApproximateAntialiasing;
                // With dynamic resolution off, the render always fills the texture's full w x h.
                chd.allowDynamicResolution = false;
                // per-camera frame settings cost whole screen passes that this room does not use
                DisableFrameSettings(chd, "CustomPass", "Volumetrics", "AtmosphericScattering", "SSR", "SSAO",
                    "ContactShadows", "MotionVectors", "ObjectMotionVectors", "VolumetricClouds", "SSGI",
                    "RayTracing", "DepthOfField", "MotionBlur", "LensDistortion", "ChromaticAberration",
                    "Vignette", "FilmGrain", "PaniniProjection", "LensFlareDataDriven", "CustomPostProcess",
                    "Water", "TransparentSSR");
            }
            catch (Exception e) { Plugin.Log.LogWarning("preview camera setup: " + e.Message); }

            try
            {
                var volObj = new GameObject("volume");
                // The volume sits on VolumeLayer so the camera's mask reaches it. Being local, it
                // applies only inside its 10 x 8 x 10 trigger box, which holds the camera at (0,
                // 0.5, 1.5); with blendDistance 0 its weight there is the full 1.
                volObj.layer = VolumeLayer;
                volObj.transform.SetParent(rt, false);
                var col = volObj.AddComponent<BoxCollider>();
                col.isTrigger = true;
                col.size = new Vector3(10f, 8f, 10f);
                var vol = volObj.AddComponent<Volume>();
                vol.isGlobal = false;
                // Priority 500 ranks it above any lower-priority volume on the same layer.
                vol.priority = 500f;
                vol.blendDistance = 0f;
                vol.weight = 1f;
                var profile = ScriptableObject.CreateInstance<VolumeProfile>();
                // Add with true marks each parameter of the component as overridden, and Override
                // sets the value that is used. With fixed exposure, brightness follows
                // CfgPreviewEV alone; the default is 5.5.
                var exposure = profile.Add<Exposure>(true);
                exposure.mode.Override(ExposureMode.Fixed);
                exposure.fixedExposure.Override(Plugin.CfgPreviewEV.Value);
                profile.Add<Fog>(true).enabled.Override(false);
                profile.Add<Bloom>(true).intensity.Override(0.12f);
                profile.Add<Vignette>(true).intensity.Override(0f);
                profile.Add<FilmGrain>(true).intensity.Override(0f);
                profile.Add<MotionBlur>(true).intensity.Override(0f);
                profile.Add<ChromaticAberration>(true).intensity.Override(0f);
                profile.Add<LensDistortion>(true).intensity.Override(0f);
                profile.Add<DepthOfField>(true).focusMode.Override(DepthOfFieldMode.Off);
                // the dark room sits under its own sky
                try
                {
                    // The sky has its own try, so a failure here keeps the exposure and effect
                    // overrides already added, and the profile is still assigned below.
                    var vs = profile.Add<VisualEnvironment>(true);
                    vs.skyType.Override((int)SkyType.Gradient);
                    vs.skyAmbientMode.Override(SkyAmbientMode.Dynamic);
                    var grad = profile.Add<GradientSky>(true);
                    grad.top.Override(new Color(1f, 0.93f, 0.85f));
                    grad.middle.Override(new Color(0.70f, 0.64f, 0.58f));
                    grad.bottom.Override(new Color(0.30f, 0.25f, 0.22f));
                    grad.gradientDiffusion.Override(1f);
                    // The sky's exposure sits 1.6 below the scene's: 3.9 with the default of 5.5.
                    grad.exposure.Override(Plugin.CfgPreviewEV.Value - 1.6f);
                    grad.multiplier.Override(1f);
                }
                catch (Exception ex) { Plugin.Log.LogWarning("preview sky: " + ex.Message); }
                // The profile is attached only after all overrides are added; an exception earlier
                // leaves the volume without a profile.
                vol.sharedProfile = profile;
            }
            catch (Exception e) { Plugin.Log.LogWarning("preview volume setup: " + e.Message); }
        }

        /// <summary>
        /// Prefers an HDRP point light set in lumens with a 6 m range. If any step throws, it falls
        /// back to HatVisuals.CloneLight with the same colour, range and intensity value. Whichever
        /// light results starts switched off and is stored for Active.
        /// </summary>
        private void AddLight(Transform parent, Vector3 pos, Color c, float lumens, bool shadows)
        {
            Light l = null;
            try
            {
                var go = new GameObject("light");
                go.transform.SetParent(parent, false);
                go.transform.localPosition = pos;
                var hl = go.AddHDLight(HDLightTypeAndShape.Point);
                hl.SetColor(c, -1f);
                hl.SetIntensity(lumens, LightUnit.Lumen);
                hl.SetRange(6f);
                hl.EnableShadows(shadows);
                try { hl.affectsVolumetric = false; } catch { }	// no volumetric pass in this scene
                l = go.GetComponent<Light>();
                // start disabled: Active switches the lights on together with the camera
                if (l != null) l.enabled = false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("preview light: " + e.Message + " (using a cloned light)");
                l = HatVisuals.CloneLight(parent, pos, c, 6f, lumens);
                if (l != null)
                {
                    // On the fallback path, shadows use the built-in Light setting: Soft for a
                    // shadowed light, None otherwise.
                    l.shadows = shadows ? LightShadows.Soft : LightShadows.None;
                    l.enabled = false;
                }
            }
            if (l != null) lights.Add(l);
        }

        // One render texture per stage, built from the game camera's texture descriptor when there is one
        // (single sample, 24-bit depth), otherwise a plain ARGB32 texture.
        private static RenderTexture MakeTexture(int w, int h, string name)
        {
            RenderTexture rt = null;
            try
            {
                var player = HatManager.LocalPlayer;
                var proto = player != null && player.gameplayCamera != null ? player.gameplayCamera.targetTexture : null;
                // Copying the gameplay camera's descriptor keeps that camera's formats, while
                // single sampling and 24-bit depth are forced. Without a player, a gameplay camera
                // or a target texture, or after any exception, this falls through to the ARGB32
                // texture.
                if (proto != null)
                {
                    var desc = proto.descriptor;
                    desc.width = w;
                    desc.height = h;
                    desc.msaaSamples = 1;
                    desc.depthBufferBits = 24;
                    rt = new RenderTexture(desc);
                }
            }
            catch { rt = null; }
            if (rt == null) rt = new RenderTexture(w, h, 24, RenderTextureFormat.ARGB32);
            rt.name = "HatHunt_" + name;
            // Create allocates the texture now rather than on first use.
            rt.Create();
            return rt;
        }

        // switch off the named per-camera HDRP frame settings. The custom settings stay in use:
        // only the listed entries are overridden and disabled.
        private static void DisableFrameSettings(HDAdditionalCameraData chd, params string[] names)
        {
            // customRenderingSettings must be on for this camera's own frame settings and override
            // mask to be used.
            chd.customRenderingSettings = true;
            // The field is looked up by name through reflection. If it is missing, the method
            // returns with custom settings already on and nothing else changed.
            var settingsField = typeof(HDAdditionalCameraData).GetField("m_RenderingPathCustomFrameSettings",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (settingsField == null) return;
            // FrameSettings is a struct, so GetValue hands back a boxed copy. SetEnabled changes
            // that box, and settingsField.SetValue at the end writes it back; without that write the
            // changes are lost.
            var frame = settingsField.GetValue(chd);
            var set = frame.GetType().GetMethod("SetEnabled", new Type[] { typeof(FrameSettingsField), typeof(bool) });
            // The override mask is a struct as well: it is read into locals, changed through bits
            // and assigned back after the loop.
            var mask = chd.renderingPathCustomFrameSettingsOverrideMask;
            var bits = mask.mask;
            foreach (var n in names)
            {
                FrameSettingsField field;
                // A name that does not parse as a FrameSettingsField member is skipped, and the
                // other names still apply. For a name that parses, the override bit at its enum
                // value is set and SetEnabled stores false in the boxed copy.
                try { field = (FrameSettingsField)Enum.Parse(typeof(FrameSettingsField), n); }
                catch { continue; }
                bits[(uint)field] = true;
                // If SetEnabled is not found, the override bits are still set while the values
                // themselves stay as they were.
                if (set != null) set.Invoke(frame, new object[] { field, false });
            }
            mask.mask = bits;
            chd.renderingPathCustomFrameSettingsOverrideMask = mask;
            settingsField.SetValue(chd, frame);
        }

        // A cube facing inward, so the camera sees its walls from inside
        private static Mesh InvertedCube()
        {
            // Built once and cached in a static field, so every stage shares one mesh.
            if (invertedCube != null) return invertedCube;
            var src = HatVisuals.CubeMesh;
            var m = new Mesh();
            m.name = "HatHunt_room";
            m.vertices = src.vertices;
            var n = src.normals;
            // Flipping the normals makes the inner faces light correctly. Swapping the first two
            // indices of each triangle reverses its winding, so the faces are drawn from inside
            // and not culled: triangle (0, 1, 2) becomes (1, 0, 2).
            for (int i = 0; i < n.Length; i++) n[i] = -n[i];
            m.normals = n;
            m.uv = src.uv;
            var t = src.triangles;
            for (int i = 0; i < t.Length; i += 3)
            {
                int tmp = t[i]; t[i] = t[i + 1]; t[i + 1] = tmp;
            }
            m.triangles = t;
            m.RecalculateBounds();
            // Tangents are optional here; if recalculating them throws, the mesh is used without
            // them.
            try { m.RecalculateTangents(); } catch { }
            invertedCube = m;
            return m;
        }
    }

}
