using System.IO;
using BepInEx;
using UnityEngine;
using UnityEngine.Networking;

namespace HatHunt
{
    // The shared shop music: <plug-ins>/HatHunt/music/shop.wav when one is put there, otherwise a
    // short looped tune made in code like CrateSfx's sounds. Its users never destroy it.
    public static class ShopMusic
    {
        private static UnityWebRequest load;
        private static AudioClip clip;

        public static void BeginLoad() { load = Request("music", "shop"); }

        // Null while the file is still loading; the made tune when there is no file or it fails.
        public static AudioClip Clip
        {
            get
            {
                if (clip != null) return clip;
                if (load != null)
                {
                    if (!load.isDone) return null;
                    if (load.result == UnityWebRequest.Result.Success) clip = DownloadHandlerAudioClip.GetContent(load);
                    else Plugin.Log.LogWarning("HatHunt: shop music failed to load: " + load.error);
                    load.Dispose();
                    load = null;
                    if (clip != null) return clip;
                }
                clip = Tune();
                return clip;
            }
        }

        // Starts loading <plug-ins>/HatHunt/<folder>/<name>.wav; null when there is no such file.
        internal static UnityWebRequest Request(string folder, string name)
        {
            string path = Path.Combine(Paths.PluginPath, "HatHunt", folder, name + ".wav");
            if (!File.Exists(path)) return null;
            var req = UnityWebRequestMultimedia.GetAudioClip(new System.Uri(path).AbsoluteUri, AudioType.WAV);
            req.SendWebRequest();
            return req;
        }

        // Four 2 s bars (Am, Dm, E, Am) of eighth-note arpeggios over a plucked bass. Every note has
        // died away by the end of its slot, so the 8 s loop joins without a click.
        private static AudioClip Tune()
        {
            // Semitones above A3 (220 Hz); -1 is a rest.
            int[] lead = { 0, 3, 7, 3, 0, 3, 7, 10,   5, 8, 12, 8, 5, 8, 12, 15,
                           7, 11, 14, 11, 7, 11, 14, 17,   12, 7, 3, 0, -1, -1, -1, -1 };
            int[] bass = { -12, -7, -17, -12 };
            const float step = 0.25f;
            return CrateSfx.Make("hh_shop_music", lead.Length * step, t =>
            {
                int s = Mathf.Min((int)(t / step), lead.Length - 1);
                float lt = t - s * step;
                float sum = 0f;
                if (lead[s] >= 0)
                {
                    float f = Hz(lead[s]);
                    sum += (Mathf.Sin(lt * 2 * Mathf.PI * f) + 0.3f * Mathf.Sin(lt * 2 * Mathf.PI * f * 2f))
                           * Mathf.Exp(-lt * 7f) * Mathf.Clamp01(lt / 0.004f) * Mathf.Clamp01((step - lt) / 0.01f) * 0.22f;
                }
                // The bass plucks twice a bar, on the bar's root.
                float bt = t % 1f;
                sum += Mathf.Sin(bt * 2 * Mathf.PI * Hz(bass[Mathf.Min((int)(t / 2f), 3)]))
                       * Mathf.Exp(-bt * 4f) * Mathf.Clamp01(bt / 0.004f) * Mathf.Clamp01((1f - bt) / 0.02f) * 0.35f;
                return sum;
            });
        }

        private static float Hz(int semis) => 220f * Mathf.Pow(2f, semis / 12f);
    }
}
