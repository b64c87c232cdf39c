// Stands in for UnityEngine.Networking's UnityWebRequest as the plug-in loads its audio: a file:// request
// reads the file from disk when sent (no network), and the audio handler decodes 16-bit PCM WAV.
using System;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, WAV = 20 }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        public string url { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public bool isDone { get; private set; }
        public Result result { get; private set; }
        public string error { get; private set; }

        // Reads the whole file at once, so the request is done as soon as it is sent.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            byte[] bytes = null;
            try { bytes = File.ReadAllBytes(new Uri(url).LocalPath); }
            catch (Exception e) { error = e.Message; result = Result.ConnectionError; }
            if (bytes != null)
            {
                try { downloadHandler.Complete(bytes); result = Result.Success; }
                catch (Exception e) { error = e.Message; result = Result.DataProcessingError; }
            }
            isDone = true;
            return new UnityWebRequestAsyncOperation { webRequest = this };
        }

        /// <summary>
        /// Empty here, whereas Unity's Dispose also frees native resources and, by default,
        /// disposes the download handler.
        /// </summary>
        public void Dispose() { }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
        public override bool isDone => webRequest.isDone;
    }

    public class DownloadHandler
    {
        internal virtual void Complete(byte[] bytes) { }
    }

    public class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly string name;
        public AudioClip audioClip { get; private set; }

        /// <summary>
        /// audioType is ignored, and Complete decodes only 16-bit PCM WAV, while Unity decodes
        /// whatever format the type names.
        /// </summary>
        public DownloadHandlerAudioClip(string url, AudioType audioType) { name = Path.GetFileNameWithoutExtension(url); }

        public static AudioClip GetContent(UnityWebRequest www) => ((DownloadHandlerAudioClip)www.downloadHandler).audioClip;

        // Walks the RIFF chunks: "fmt " gives channels, rate and bits; "data" holds the samples.
        internal override void Complete(byte[] b)
        {
            int channels = 0, rate = 0, bits = 0, pos = 12;
            if (b.Length < 12 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF") throw new InvalidDataException("not a WAV file");
            while (pos + 8 <= b.Length)
            {
                string id = Encoding.ASCII.GetString(b, pos, 4);
                int size = BitConverter.ToInt32(b, pos + 4);
                pos += 8;
                if (id == "fmt ")
                {
                    channels = BitConverter.ToInt16(b, pos + 2);
                    rate = BitConverter.ToInt32(b, pos + 4);
                    bits = BitConverter.ToInt16(b, pos + 14);
                }
                else if (id == "data")
                {
                    if (bits != 16 || channels < 1) throw new InvalidDataException("only 16-bit PCM WAV is read");
                    int n = Math.Min(size, b.Length - pos) / 2 / channels * channels;
                    var data = new float[n];
                    for (int i = 0; i < n; i++) data[i] = BitConverter.ToInt16(b, pos + i * 2) / 32768f;
                    audioClip = AudioClip.Create(name, n / channels, channels, rate, false);
                    audioClip.SetData(data, 0);
                    return;
                }
                pos += size + (size & 1);
            }
            throw new InvalidDataException("WAV file has no data");
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
            => new UnityWebRequest { url = uri, downloadHandler = new DownloadHandlerAudioClip(uri, audioType) };
    }
}
