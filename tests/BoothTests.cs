/*
 * Drives the hosted game through the Company booth, its vendor and moon encounters, using console
 * commands such as land, wait and press and then asserting on the scene. Wav writes short tones
 * into the plug-in folder so the booth finds vendor greetings and songs, and the tests that write
 * them delete them in a finally block. AtBooth relands at the Company and puts the player at the
 * counter; three tests start from it. Config values a test changes are set back before it ends,
 * since every test in the Host collection shares one booted game.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using HatHunt.Example;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace HatHunt.Tests
{
    [Collection("Host")]
    public class BoothTests
    {
        // A half-second 16-bit PCM WAV at <plug-ins>/HatHunt/<folder>/<name>.wav.
        internal static string Wav(string folder, string name)
        {
            // Paths.PluginPath is BepInEx's plug-ins folder; the directory is created before the
            // file because the folder may not exist yet.
            string path = Path.Combine(Paths.PluginPath, "HatHunt", folder, name + ".wav");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using var w = new BinaryWriter(File.Create(path));
            // 11025 mono samples at 22050 Hz make half a second of audio, which is 22050 bytes of
            // 16-bit data.
            int n = 11025;
            // RIFF header: the size written after "RIFF" is the 36 header bytes that follow plus
            // the data, 36 + 22050 = 22086.
            w.Write("RIFF".ToCharArray()); w.Write(36 + n * 2); w.Write("WAVEfmt ".ToCharArray());
            // fmt chunk laid out per the WAV format: chunk size 16, PCM (1), one channel, 22050
            // Hz, byte rate 44100 (22050 × 2 bytes), block align 2, 16 bits per sample.
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(22050); w.Write(44100); w.Write((short)2); w.Write((short)16);
            w.Write("data".ToCharArray()); w.Write(n * 2);
            // A sawtooth: (i % 50) × 300 climbs 0, 300, … 14700 and restarts every 50 samples,
            // giving a 441 Hz ramp at 22050 Hz.
            for (int i = 0; i < n; i++) w.Write((short)(i % 50 * 300));
            return path;
        }

        // Lands at the Company and stands in front of the counter, looking at it.
        internal static HatBooth AtBooth()
        {
            // Taking off first means each call lands anew, which is what lets the second call in
            // the song test pick up newly written music files.
            Host.Run("takeoff");
            Host.Run("company");
            Host.Run("wait 4");
            var b = HatBooth.Instance;
            // Both points are in the booth's local space: the player stands 2.2 m out along its
            // forward axis and looks at a point 0.75 m up and 0.68 m out.
            HostGame.GoTo(b.transform.TransformPoint(new Vector3(0f, 0f, 2.2f)));
            HostGame.LookAt(b.transform.TransformPoint(new Vector3(0f, 0.75f, 0.68f)));
            // One frame lets the move and the look take effect before the caller asserts anything.
            Host.Frames(1);
            return b;
        }

        [Fact]
        public void BoothStandsAtTheCompanyAndItsVendorGreetsAloud()
        {
            // Three greeting files per vendor, named <key>_greet_0 to _2, in the voice folder.
            var files = Vendors.All.SelectMany(v => new[] { 0, 1, 2 }.Select(i => Wav("voice", v.Key + "_greet_" + i))).ToList();
            Host.Run("set Shady booth/VoiceVolume = 0.35");
            try
            {
                var booth = AtBooth();
                Assert.False(booth.OnMoon);
                // One stand per stock item, capped at 10.
                Assert.Equal(Mathf.Min(Economy.Stock.Count, 10),
                    booth.GetComponentsInChildren<Transform>().Count(t => t.name.StartsWith("stand")));
                Assert.True(booth.transform.Find("BoothSong").GetComponent<AudioSource>().isPlaying);
                var rig = booth.GetComponentInChildren<VendorRig>();
                Assert.Equal("HatHunt_Vendor_" + Vendors.Def.Key, rig.name);

                // Three frames give the vendor time to turn to the player and start the greeting.
                Host.Frames(3);
                Assert.Same(HostGame.Player.gameplayCamera.transform, rig.LookAt);
                Assert.Contains(Vendors.Def.Name + ":", HatInteraction.FlashText);
                Assert.True(VendorVoice.Speaking);
                Assert.Same(rig.Voice, rig.Head.GetComponent<AudioSource>());
                // Matches the 0.35 set above, to 3 decimal places.
                Assert.Equal(0.35f, rig.Voice.volume, 3);
                // The greeting clip lasts half a second, so one second later it has finished.
                Host.Run("wait 1");
                Assert.False(VendorVoice.Speaking);

                Host.Run("press E");
                Assert.True(ShopWindow.IsOpen);
                Host.Run("press Escape");
                Assert.False(ShopWindow.IsOpen);
            }
            finally
            {
                // The files are deleted and the volume restored even when an assertion fails,
                // because later tests share the same game.
                files.ForEach(File.Delete);
                Host.Run("set Shady booth/VoiceVolume = 0.8");
            }
            // Leaving the Company removes the booth within 1.5 s.
            Host.Run("takeoff");
            Host.Run("wait 1.5");
            Assert.Null(HatBooth.Instance);
        }

        [Fact]
        public void PlaceKeyMovesTheBoothInFrontOfThePlayerFacingThem()
        {
            AtBooth();
            var p = HostGame.Player;
            // The player stands at (12, 0, 6) and looks toward -z.
            Host.Run("goto 12 0 6");
            Host.Run("look 12 1.6 0");
            try
            {
                Host.Run("press F7");
                Host.Run("wait 1.5");
                var b = HatBooth.Instance.transform;
                // The first three values are the booth's position, as in the rack spot
                // "1,0,-1.5,90" used elsewhere: z 4.2 is 1.8 m from the player's z 6, toward where
                // they look.
                Assert.Equal("12,0,4.2,360", Plugin.CfgBoothSpot.Value);
                // A dot product over 1.5 means the player is more than 1.5 m out along the booth's
                // forward axis, so the booth faces them.
                Assert.True(Vector3.Dot(b.forward, p.transform.position - b.position) > 1.5f);
            }
            finally { Plugin.CfgBoothSpot.Value = ""; }
            Host.Run("takeoff");
        }

        [Fact]
        public void BoothSongFallsBackToShopMusicUnlessTheVendorHasASong()
        {
            AtBooth();
            var song = HatBooth.Instance.transform.Find("BoothSong").GetComponent<AudioSource>();
            // With no music file, the booth plays ShopMusic.Clip, audible up to SongRange.
            Assert.Same(ShopMusic.Clip, song.clip);
            Assert.Equal(HatBooth.SongRange, song.maxDistance);
            // One music/<key>.wav is written per vendor, so whichever vendor is current has a
            // song.
            var files = Vendors.All.Select(v => Wav("music", v.Key)).ToList();
            try
            {
                // A second landing makes the booth pick up the new files.
                AtBooth();
                song = HatBooth.Instance.transform.Find("BoothSong").GetComponent<AudioSource>();
                Assert.Equal(Vendors.Def.Key, song.clip.name);
                Assert.True(song.isPlaying);
            }
            finally { files.ForEach(File.Delete); }
            Host.Run("takeoff");
        }

        [Fact]
        public void EveryVendorFigureIsBuiltFromItsDataWithItsPivots()
        {
            var holder = new GameObject("figures").transform;
            foreach (var v in Vendors.All)
            {
                // Each figure is built at the origin with no rotation, so the head height of 1.5
                // is checked in world space.
                var rig = HatVisuals.BuildVendor(v.Id, holder, Vector3.zero, Quaternion.identity);
                Assert.Equal("head", rig.Head.name);
                Assert.Equal(1.5f, rig.Head.position.y, 3);
                Assert.Contains(rig.GetComponentsInChildren<Transform>(), t => t.name == "armR");
                // The vendor key is used as the failure message, which names the figure that fell
                // short.
                Assert.True(rig.Head.GetComponentsInChildren<MeshRenderer>().Length >= 4, v.Key);
            }
            Object.DestroyImmediate(holder.gameObject);
        }

        [Fact]
        public void TheHeadTurnsTowardLookAtAndGreetWavesTheArm()
        {
            // The figure is built 500 m up, apart from the level, with no parent.
            var rig = HatVisuals.BuildVendor(VendorId.Coat, null, new Vector3(0f, 500f, 0f), Quaternion.identity);
            var arm = rig.GetComponentsInChildren<Transform>().First(t => t.name == "armR");
            Quaternion armRest = arm.localRotation;
            Vector3 down = arm.up;
            var target = new GameObject("target").transform;
            // The target is 3 m to the right of the head, 3 m ahead of it and 1 m below it.
            target.position = rig.Head.position + new Vector3(3f, -1f, 3f);
            rig.LookAt = target;
            rig.Greet();
            Host.Frames(30);
            // Thirty frames into the greeting, the arm has swung more than 60° from its resting
            // direction.
            Assert.True(Vector3.Angle(down, arm.up) > 60f);
            Host.Frames(60);
            // Ninety frames in, the head points within 8° of the target, and the wave has ended
            // with the arm back at its exact rest rotation.
            Assert.True(Vector3.Angle(rig.Head.forward, target.position - rig.Head.position) < 8f);
            Assert.Equal(armRest, arm.localRotation);
            rig.LookAt = null;
            Host.Frames(120);
            // With no target, the head returns to the figure's own forward, which is world forward
            // because the figure was built unrotated.
            Assert.True(Vector3.Angle(rig.Head.forward, Vector3.forward) < 2f);
            Object.DestroyImmediate(rig.gameObject);
            Object.DestroyImmediate(target.gameObject);
        }

        /// <summary>
        /// The runaway's scan text mentions twitching; SingleOrDefault gives null when no hat
        /// matches and throws when two do.
        /// </summary>
        static HatItem Runaway() => Object.FindObjectsOfType<HatItem>()
            .SingleOrDefault(h => h.GetComponentInChildren<ScanNodeProperties>().subText.Contains("twitching"));

        [Fact]
        public void LandingRollsTheVendorAStashAndARunawayHat()
        {
            Host.Run("takeoff");
            // All three encounters are set to 100% so that a landing rolls every one of them.
            foreach (var k in new[] { "VendorOnMoonPercent", "GuardedStashPercent", "RunawayHatPercent" })
                Host.Run($"set Random encounters (host)/{k} = 100");
            try
            {
                // The runaway is one of the level's hats; one lying outside never meets a spooker inside.
                HatItem hat = null;
                // Relands up to eight times until a runaway sits below y = -150.
                for (int i = 0; i < 8 && hat == null; i++)
                {
                    Host.Run("takeoff");
                    Host.Run("land rock");
                    Host.Run("wait 4");
                    hat = Runaway();
                    if (hat != null && hat.transform.position.y > -150f) hat = null;
                }
                Assert.True(Encounters.VendorActive);
                Assert.True(HatBooth.Instance.OnMoon);
                Assert.Contains("Rumour has it", HUDManager.Instance.chatText.text);
                // The guarded stash shows up as a spawned Spider object, and as a crate below -150
                // with a key within 3 m of it.
                Assert.Contains(Object.FindObjectsOfType<NetworkObject>(), n => n.name.StartsWith("Spider"));
                var keys = Object.FindObjectsOfType<KeyItem>();
                Assert.Contains(Object.FindObjectsOfType<CrateItem>(), c => c.transform.position.y < -150f
                    && keys.Any(k => Vector3.Distance(c.transform.position, k.transform.position) < 3f));

                Vector3 at = hat.transform.position;
                const string spooked = "spooked a <color=#7FE7FF>runaway hat</color>";
                // Split gives one more piece than there are matches, so comparing piece counts
                // tracks how many spooked messages the chat holds.
                int before = HUDManager.Instance.chatText.text.Split(spooked).Length;
                HostGame.GoTo(at + new Vector3(0f, -0.1f, 2f));
                Host.Run("wait 1");
                // At 2 m the hat stays exactly where it was.
                Assert.Equal(at, hat.transform.position);
                HostGame.GoTo(at + new Vector3(0f, -0.1f, 6f));
                Host.Run("wait 4");   // a hop with no node in reach calms it for 3 s
                // Unity's == reports true for a destroyed object, so the hat has left this spot.
                Assert.True(hat == null);   // it hopped: despawned here, respawned at a node 7-18 m off
                // Exactly one new spooked message has appeared in the chat.
                Assert.Equal(before + 1, HUDManager.Instance.chatText.text.Split(spooked).Length);

                Host.Run("takeoff");
                // With the vendor chance at 0, the next landing has no vendor and no booth.
                Host.Run("set Random encounters (host)/VendorOnMoonPercent = 0");
                Host.Run("land marsh");
                Host.Run("wait 4");
                Assert.False(Encounters.VendorActive);
                Assert.Null(HatBooth.Instance);
            }
            finally
            {
                // The three percentages are put back to these values whatever the outcome.
                Host.Run("set Random encounters (host)/VendorOnMoonPercent = 12");
                Host.Run("set Random encounters (host)/GuardedStashPercent = 10");
                Host.Run("set Random encounters (host)/RunawayHatPercent = 20");
                Host.Run("takeoff");
            }
        }
    }
}
