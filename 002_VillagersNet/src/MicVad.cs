using System;
using System.Collections.Generic;

namespace Villagers.Net
{
    /// <summary>
    /// Streaming speech detector. Frames the incoming capture at 16 kHz into 20 ms and gates on RMS
    /// against an adaptive noise floor; produces a 16-bit mono WAV per utterance.
    /// </summary>
    public class MicVad
    {
        public const int Rate = 16000;
        public const int Frame = 320;                       // samples per 20 ms

        public float MinRms = 0.012f;                       // absolute floor on what counts as voiced
        public float FloorMult = 3f;                        // voiced must beat floor * this
        public int StartFrames = 4;                         // 80 ms of speech to open
        public int EndFrames = 35;                          // 700 ms of silence to close
        public int PreFrames = 15;                          // 300 ms pre-roll kept in the utterance
        public int MinFrames = 25;                          // discard anything under 500 ms of speech
        public int MaxFrames = 600;                         // hard cap at 12 s
        private float _floor = 0.004f;

        private readonly float[] _cur = new float[Frame];
        private int _curN;
        private readonly Queue<float[]> _pre = new Queue<float[]>();
        private readonly List<float[]> _utt = new List<float[]>();
        private bool _inSpeech;
        private int _loud, _quiet, _voiced;

        public bool InSpeech => _inSpeech;
        public float Floor => _floor;

        public void Reset()
        {
            _curN = 0;
            _pre.Clear();
            _utt.Clear();
            _inSpeech = false;
            _loud = _quiet = _voiced = 0;
        }

        /// <summary>
        /// Feed one push-callback's worth of mono float audio at 16 kHz. Returns the completed
        /// utterances as WAV byte arrays, or an empty list. Leftover fraction of a frame is carried forward.
        /// </summary>
        public List<byte[]> Feed(float[] x, int off, int n)
        {
            List<byte[]> done = null;
            for (int i = 0; i < n; i++)
            {
                _cur[_curN++] = x[off + i];
                // A partial frame stays in _cur and is completed by the next Feed call.
                if (_curN < Frame) continue;
                _curN = 0;
                var w = OnFrame();
                if (w != null) (done ?? (done = new List<byte[]>())).Add(w);
            }
            // This list is shared across calls, so callers must not add to it.
            return done ?? Empty;
        }

        private byte[] OnFrame()
        {
            double e = 0;
            for (int i = 0; i < Frame; i++) e += _cur[i] * _cur[i];
            float rms = (float)Math.Sqrt(e / Frame);
            // Copied because _cur is overwritten by the next frame.
            var f = (float[])_cur.Clone();
            bool loud = rms > Math.Max(MinRms, _floor * FloorMult);

            if (!_inSpeech)
            {
                // The floor adapts only on quiet frames, so speech never raises its own threshold.
                // Each quiet frame moves it 2% toward that frame's RMS.
                if (!loud) _floor = _floor * 0.98f + rms * 0.02f;   // track ambient only while quiet
                _pre.Enqueue(f);
                while (_pre.Count > PreFrames) _pre.Dequeue();
                _loud = loud ? _loud + 1 : 0;
                if (_loud >= StartFrames)
                {
                    _inSpeech = true;
                    _utt.Clear();
                    // The pre-roll holds the triggering frames plus earlier quiet ones, so the
                    // utterance starts up to 300 ms before the speech was detected.
                    _utt.AddRange(_pre);
                    _pre.Clear();
                    _quiet = 0;
                    // The frames that opened the utterance are already in the pre-roll, so they
                    // count toward voiced.
                    _voiced = _loud;
                }
                return null;
            }

            _utt.Add(f);
            if (loud) { _quiet = 0; _voiced++; } else _quiet++;
            if (_quiet < EndFrames && _utt.Count < MaxFrames) return null;

            // Utterance over. Chop the trailing debounce that was waiting for it; keep a little tail.
            _inSpeech = false;
            _loud = 0;
            // A close on silence drops all but 5 of the trailing quiet frames, leaving a 100 ms
            // tail. For example, 100 frames ending in 35 quiet ones keep 100 - 30 = 70. A close at
            // MaxFrames keeps everything.
            int keep = _utt.Count - (_quiet >= EndFrames ? EndFrames - 5 : 0);
            // Both tests must pass: at least MinFrames / 2 loud frames (12 with the default 25, by
            // integer division) and at least MinFrames frames kept after trimming.
            byte[] wav = _voiced >= MinFrames / 2 && keep >= MinFrames ? Wav(_utt, Math.Max(1, keep)) : null;
            _utt.Clear();
            _voiced = 0;
            return wav;
        }

        public static byte[] Wav(List<float[]> frames, int count)
        {
            int n = Math.Min(count, frames.Count) * Frame;
            var b = new byte[44 + n * 2];
            void S(int o, string s) { for (int k = 0; k < 4; k++) b[o + k] = (byte)s[k]; }
            void I(int o, int v) { b[o] = (byte)v; b[o + 1] = (byte)(v >> 8); b[o + 2] = (byte)(v >> 16); b[o + 3] = (byte)(v >> 24); }
            S(0, "RIFF"); I(4, 36 + n * 2); S(8, "WAVE"); S(12, "fmt "); I(16, 16);
            // PCM format, 1 channel, 32000 bytes per second, 2-byte block align, 16 bits per
            // sample.
            b[20] = 1; b[22] = 1; I(24, Rate); I(28, Rate * 2); b[32] = 2; b[34] = 16;
            S(36, "data"); I(40, n * 2);
            int p = 44;
            for (int k = 0; k < n / Frame; k++)
                foreach (var v in frames[k])
                {
                    // Clamped to [-1, 1] so loud input cannot wrap around when converted to 16
                    // bits.
                    int s = (int)Math.Round(Math.Max(-1f, Math.Min(1f, v)) * 32767f);
                    b[p++] = (byte)s; b[p++] = (byte)(s >> 8);
                }
            return b;
        }

        /// <summary>Plain linear resampler, continuous across calls via phase.</summary>
        public static float[] To16k(float[] x, int n, int rate, ref double phase)
        {
            if (rate == Rate) { var o = new float[n]; Array.Copy(x, o, n); return o; }
            double s = (double)rate / Rate;
            var r = new List<float>(n * Rate / rate + 2);
            double p = phase;
            while (p < n - 1)
            {
                int i = (int)p; double f = p - i;
                r.Add((float)(x[i] * (1 - f) + x[i + 1] * f));
                p += s;
            }
            // Carries the fractional read position into the next buffer so output stays
            // continuous. At 48 kHz the step is 3.0; if p ends at 4801 with n = 4800, the next
            // call starts at index 1.
            phase = p - n;
            if (phase < 0) phase = 0;
            return r.ToArray();
        }

        private static readonly List<byte[]> Empty = new List<byte[]>();
    }
}
