using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace HatHunt
{
    // The vendors' voice lines: <plug-ins>/HatHunt/voice/<key>.wav, the key being Vendors.Line's
    // "<vendor>_<category>_<index>". A clip loads on first use and is kept; a line with no file is
    // silent. The component itself only runs the loads and holds the flat (2D) source.
    public class VendorVoice : MonoBehaviour
    {
        private static VendorVoice runner;
        private static AudioSource flat, last;
        private static readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();

        // True while the last line started is still playing.
        public static bool Speaking => last != null && last.isPlaying;

        // A 3D voice on a vendor's head in the world.
        public static AudioSource MakeWorldSource(Transform at)
        {
            var src = at.gameObject.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.spatialBlend = 1f;
            src.minDistance = 2f;
            src.maxDistance = 30f;
            return src;
        }

        public static void SayAt(AudioSource src, string key) { if (src != null) Say(src, key); }

        // A line heard flat, as in the shop window (it plays on under the window's pause).
        public static void Say2D(string key)
        {
            Runner();
            Say(flat, key);
        }

        private static VendorVoice Runner()
        {
            if (runner == null)
            {
                var go = new GameObject("HatHunt_Voice");
                go.hideFlags = HideFlags.HideAndDontSave;
                DontDestroyOnLoad(go);
                runner = go.AddComponent<VendorVoice>();
                flat = go.AddComponent<AudioSource>();
                flat.playOnAwake = false;
                flat.spatialBlend = 0f;
                flat.ignoreListenerPause = true;
            }
            return runner;
        }

        private static void Say(AudioSource src, string key)
        {
            if (key == null) return;
            if (clips.TryGetValue(key, out var clip)) { Play(src, clip); return; }
            var req = ShopMusic.Request("voice", key);
            if (req != null) Runner().StartCoroutine(Load(req, src, key));
        }

        private static IEnumerator Load(UnityWebRequest req, AudioSource src, string key)
        {
            while (!req.isDone) yield return null;
            if (req.result == UnityWebRequest.Result.Success)
            {
                clips[key] = DownloadHandlerAudioClip.GetContent(req);
                if (src != null) Play(src, clips[key]);
            }
            else Plugin.Log.LogWarning("HatHunt: voice line " + key + " failed to load: " + req.error);
            req.Dispose();
        }

        // One line at a time per source: a new line cuts the one before.
        private static void Play(AudioSource src, AudioClip clip)
        {
            src.clip = clip;
            src.volume = Mathf.Clamp01(Plugin.CfgVoiceVolume.Value);
            src.Play();
            last = src;
        }
    }
}
