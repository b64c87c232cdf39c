using System.IO;
using BepInEx;
using UnityEngine;
using UnityEngine.Networking;

namespace HatHunt
{
    // The shared shop music: <plug-ins>/HatHunt/music/shop.wav when one is put there, otherwise a
    // blank placeholder clip. Its users never destroy it.
    public static class ShopMusic
    {
        private static UnityWebRequest load;
        private static AudioClip clip;

        public static void BeginLoad() { load = Request("music", "shop"); }

        // Null while the file is still loading; the placeholder when there is no file or it fails.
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
                clip = Placeholder();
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

        // The music is recorded audio the mod doesn't ship: without the file, a blank 8 s loop stands in.
        private static AudioClip Placeholder() => AudioClip.Create("hh_shop_music", 44100 * 8, 1, 44100, false);
    }
}
