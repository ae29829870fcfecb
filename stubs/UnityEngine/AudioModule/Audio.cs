// Stand-in for the engine's audio: clips keep their samples, a source plays for its clip's length (no sound is made), the microphone plays back samples handed to it.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        private float[] m_data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, m_data = new float[lengthSamples * channels] };

        // Reads and writes wrap around the clip, as the engine's do for looping clips.
        public bool SetData(float[] data, int offsetSamples)
        {
            for (int i = 0; i < data.Length; i++) m_data[(offsetSamples * channels + i) % m_data.Length] = data[i];
            return true;
        }
        public bool GetData(float[] data, int offsetSamples)
        {
            for (int i = 0; i < data.Length; i++) data[i] = m_data[(offsetSamples * channels + i) % m_data.Length];
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        private float m_playedAt = float.NegativeInfinity;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public float reverbZoneMix { get; set; } = 1f;
        public int priority { get; set; } = 128;
        // Playing lasts the clip's length in game time.
        public bool isPlaying => clip != null && Time.time < m_playedAt + clip.length;
        public void Play() { m_playedAt = Time.time; }
    }

    /// <summary>The microphone hears what its caller hands it (Hear), in real time, and silence otherwise.</summary>
    public static class Microphone
    {
        private sealed class Recording { public AudioClip Clip; public int Pos; public double Last; }
        private static readonly Dictionary<string, Recording> s_recordings = new Dictionary<string, Recording>();
        private static readonly Queue<float> s_heard = new Queue<float>();
        public const int Frequency = 16000;

        public static string[] devices => new[] { "Microphone" };

        /// <summary>Hands the microphone mono samples at its frequency; they are recorded as time passes.</summary>
        public static void Hear(float[] samples) { lock (s_heard) foreach (var s in samples) s_heard.Enqueue(s); }

        public static void GetDeviceCaps(string deviceName, out int minFreq, out int maxFreq) { minFreq = Frequency; maxFreq = Frequency; }

        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            var clip = AudioClip.Create("Microphone", lengthSec * frequency, 1, frequency, false);
            s_recordings[deviceName ?? devices[0]] = new Recording { Clip = clip, Last = Time.realtimeSinceStartupAsDouble };
            return clip;
        }
        public static void End(string deviceName) => s_recordings.Remove(deviceName ?? devices[0]);

        // Records the samples heard since the last call, then gives the write position.
        public static int GetPosition(string deviceName)
        {
            if (!s_recordings.TryGetValue(deviceName ?? devices[0], out var r)) return 0;
            double now = Time.realtimeSinceStartupAsDouble;
            int n = (int)((now - r.Last) * r.Clip.frequency);
            if (n <= 0) return r.Pos;
            r.Last += (double)n / r.Clip.frequency;
            var buf = new float[Math.Min(n, r.Clip.samples)];
            lock (s_heard) for (int i = 0; i < buf.Length; i++) buf[i] = s_heard.Count > 0 ? s_heard.Dequeue() : 0f;
            r.Clip.SetData(buf, r.Pos);
            r.Pos = (r.Pos + n) % r.Clip.samples;
            return r.Pos;
        }
    }
}
