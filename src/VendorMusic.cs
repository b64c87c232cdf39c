using UnityEngine;
using UnityEngine.Networking;

namespace HatHunt
{
    // A vendor's own song: <plug-ins>/HatHunt/music/<vendor key>.wav (e.g. coat.wav).
    public static class VendorMusic
    {
        // Null when the vendor has no song file; the booth then plays ShopMusic.
        public static VendorSongLoad Load(VendorId vendor)
        {
            var req = ShopMusic.Request("music", Vendors.Get(vendor).Key);
            return req == null ? null : new VendorSongLoad(req);
        }
    }

    // One song loading while the booth already stands. The booth owns (and destroys) the clip.
    public class VendorSongLoad
    {
        private UnityWebRequest req;
        public bool Done { get; private set; }
        public AudioClip Clip { get; private set; }

        internal VendorSongLoad(UnityWebRequest req) { this.req = req; }

        // True once, on the call that finds the load finished (Clip stays null if it failed).
        public bool Poll()
        {
            if (req == null || !req.isDone) return false;
            if (req.result == UnityWebRequest.Result.Success) Clip = DownloadHandlerAudioClip.GetContent(req);
            else Plugin.Log.LogWarning("HatHunt: vendor song failed to load: " + req.error);
            Dispose();
            return true;
        }

        public void Dispose()
        {
            if (req != null) req.Dispose();
            req = null;
            Done = true;
        }
    }
}
