// Stands in for Unity's audio (AudioClip, AudioSource, AudioMixerGroup) and the AnimationCurve its rolloff takes:
// clips hold samples, a source plays in time; nothing is heard.
using System.Collections.Generic;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioSourceCurveType { CustomRolloff }

    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = outTangent = 0f; }
    }

    public class AnimationCurve
    {
        /// <summary>
        /// keys is a plain array field in this stub, so writing keys[i] changes the curve in place.
        /// In Unity, keys is a property that returns a copy, and the changed array has to be
        /// assigned back.
        /// </summary>
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public int length => keys.Length;

        // Both tangents of an interior key take the slopes to its neighbours, blended by weight.
        public void SmoothTangents(int index, float weight)
        {
            Keyframe p = keys[index - 1], k = keys[index], n = keys[index + 1];
            float m = (k.value - p.value) / (k.time - p.time) * weight + (n.value - k.value) / (n.time - k.time) * (1f - weight);
            keys[index].inTangent = keys[index].outTangent = m;
        }
    }

    public class AudioClip : Object
    {
        float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            System.Array.Copy(data, 0, this.data, offsetSamples * channels, Mathf.Min(data.Length, this.data.Length - offsetSamples * channels));
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            System.Array.Copy(this.data, offsetSamples * channels, data, 0, Mathf.Min(data.Length, this.data.Length - offsetSamples * channels));
            return true;
        }
    }

    // Plays in game time (Time.time): a non-looping clip ends after length / pitch seconds.
    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, pitch = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f, spread;
        public bool loop, playOnAwake = true, ignoreListenerPause;
        public int priority = 128;
        public AudioRolloffMode rolloffMode;
        public AnimationCurve customRolloff;
        public Audio.AudioMixerGroup outputAudioMixerGroup;

        // Stand-in only: every PlayOneShot, oldest first, so the host and tests can see what was played.
        public List<(AudioClip clip, float volume)> OneShots = new List<(AudioClip clip, float volume)>();

        bool playing, paused;
        float startedAt, pausedAt, oneShotsEnd;

        /// <summary>
        /// Time.time follows Time.timeScale, so slowing game time stretches playback in this stub.
        /// Unity's sources play on the audio clock, which Time.timeScale does not change.
        /// </summary>
        float Position => (Time.time - startedAt) * pitch;
        bool ClipRunning => playing && !paused && clip != null && (loop || Position < clip.length);

        public bool isPlaying => ClipRunning || Time.time < oneShotsEnd;

        public float time => paused ? pausedAt : ClipRunning ? (loop ? Position % clip.length : Position) : 0f;

        public void Play() { playing = clip != null; paused = false; startedAt = Time.time; }

        public void Stop() { playing = paused = false; oneShotsEnd = 0f; }

        public void Pause() { if (!ClipRunning) return; pausedAt = time; paused = true; }

        public void UnPause() { if (!paused) return; paused = false; startedAt = Time.time - pausedAt / pitch; }

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (clip == null) return;   // Unity only warns
            OneShots.Add((clip, volumeScale));
            oneShotsEnd = Mathf.Max(oneShotsEnd, Time.time + clip.length / pitch);
        }

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => customRolloff = curve;
    }
}
