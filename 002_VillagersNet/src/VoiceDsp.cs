/*
 * Turns WAV bytes into mono float samples, reshapes them and writes them back as 16-bit mono WAV.
 * Process runs the chain: trim silence, resample by the pitch step, add echo taps and trim again.
 * It then loops gain and Limit, measured by Lufs, until loudness lands within 0.4 of the target,
 * switching to Parallel when limiting leaves the voice too quiet, and ends with Fade. The rate in
 * Pcm is kept while Resample changes the length, so pitch and duration change together. Most
 * stages return a new array, but Echo with no taps and Parallel on an all-zero input return the
 * input itself.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Villagers.Net
{
    // Sinc resampling, K-weighted BS.1770 loudness + gate, sidechained peak limiter,
    // tap echo, detune.
    public static class VoiceDsp
    {
        /// <summary>
        /// Mono samples plus their rate in hertz; WriteWav clips anything outside -1..1.
        /// </summary>
        public class Pcm
        {
            public float[] x;
            public int rate;
        }

        // ---------------------------------------------------------------- WAV IO
        public static Pcm ReadWav(byte[] b)
        {
            // Only bytes 0, 1 and 8 are checked; 44 bytes is the size of the smallest header with
            // fmt and data chunks.
            if (b == null || b.Length < 44 || b[0] != 'R' || b[1] != 'I' || b[8] != 'W')
                throw new InvalidDataException("not a WAV");
            // Chunks are walked from offset 12, past the RIFF size and WAVE tag; off stays 0
            // unless a data chunk is found, and the header check below rejects that case.
            int p = 12, fmt = 0, ch = 0, rate = 0, bits = 0, off = 0, n = 0;
            while (p + 8 <= b.Length)
            {
                string id = "" + (char)b[p] + (char)b[p + 1] + (char)b[p + 2] + (char)b[p + 3];
                int sz = BitConverter.ToInt32(b, p + 4);
                int chunkBody = p + 8;
                // A size field above int.MaxValue reads as negative and ends the walk.
                if (sz < 0) break;
                if (id == "fmt ")
                {
                    fmt = BitConverter.ToInt16(b, chunkBody);
                    ch = BitConverter.ToInt16(b, chunkBody + 2);
                    rate = BitConverter.ToInt32(b, chunkBody + 4);
                    bits = BitConverter.ToInt16(b, chunkBody + 14);
                    // Tag -2 is 0xFFFE read as signed, the extensible format; its real format code
                    // opens the SubFormat GUID 24 bytes into the fmt body, so an extensible float
                    // file ends up with fmt 3.
                    if (fmt == -2 && sz >= 26) fmt = BitConverter.ToInt16(b, chunkBody + 24);
                }
                else if (id == "data")
                {
                    // The length is clamped to the bytes present, so a truncated file reads what
                    // exists; the walk stops here, so chunks after data are ignored.
                    off = chunkBody; n = Math.Min(sz == int.MaxValue || sz < 0 ? b.Length - chunkBody : sz, b.Length - chunkBody);
                    break;
                }
                // Chunk bodies are padded to even length, hence the extra byte when sz is odd.
                p = chunkBody + sz + (sz & 1);
            }
            if (off == 0 || ch < 1 || rate < 8000) throw new InvalidDataException("bad WAV header");
            int bytesPerSample = bits / 8;
            if (bytesPerSample < 1) throw new InvalidDataException("bad bits");
            // A partial trailing frame is dropped, e.g. 1001 bytes of 16-bit stereo gives 1001 / 4
            // = 250 frames.
            int frames = n / (bytesPerSample * ch);
            var x = new float[frames];
            for (int i = 0; i < frames; i++)
            {
                double s = 0;
                for (int c = 0; c < ch; c++)
                {
                    // Float decoding applies only to tag 3 with 32 bits, otherwise 32-bit is
                    // integer PCM; integers scale by 2^(bits-1), 8-bit is unsigned around 128,
                    // 24-bit sign-extends through the sbyte top byte, and any other depth adds
                    // nothing.
                    int q = off + (i * ch + c) * bytesPerSample;
                    if (fmt == 3 && bits == 32) s += BitConverter.ToSingle(b, q);
                    else if (bits == 16) s += BitConverter.ToInt16(b, q) / 32768.0;
                    else if (bits == 24) s += (b[q] | (b[q + 1] << 8) | ((sbyte)b[q + 2] << 16)) / 8388608.0;
                    else if (bits == 32) s += BitConverter.ToInt32(b, q) / 2147483648.0;
                    else if (bits == 8) s += (b[q] - 128) / 128.0;
                }
                // Channels are averaged into mono.
                x[i] = (float)(s / ch);
            }
            return new Pcm { x = x, rate = rate };
        }

        /// <summary>
        /// Writes the fixed 44-byte header for 16-bit mono PCM, e.g. 1000 samples give a data size
        /// of 2000 and a RIFF size of 2036.
        /// </summary>
        public static byte[] WriteWav(Pcm p)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            int n = p.x.Length;
            w.Write(new byte[] { (byte)'R', (byte)'I', (byte)'F', (byte)'F' });
            w.Write(36 + n * 2);
            w.Write(new byte[] { (byte)'W', (byte)'A', (byte)'V', (byte)'E', (byte)'f', (byte)'m', (byte)'t', (byte)' ' });
            w.Write(16);
            w.Write((short)1);
            w.Write((short)1);
            w.Write(p.rate);
            w.Write(p.rate * 2);
            w.Write((short)2);
            w.Write((short)16);
            w.Write(new byte[] { (byte)'d', (byte)'a', (byte)'t', (byte)'a' });
            w.Write(n * 2);
            foreach (float v in p.x)
            {
                // After clipping, -1 maps to -32767 rather than -32768.
                float c = v > 1f ? 1f : (v < -1f ? -1f : v);
                w.Write((short)Math.Round(c * 32767f));
            }
            w.Flush();
            return ms.ToArray();
        }

        // -------------------------------------------------------------- kernels
        public static float[] Resample(float[] x, double step)
        {
            // step is the input advance per output sample: above 1 shortens the signal and raises
            // pitch, below 1 lengthens it.
            if (Math.Abs(step - 1.0) < 1e-6) return (float[])x.Clone();
            const int win = 16;
            const double beta = 8.0;
            // Keeps the last source position inside the input, e.g. 1000 samples at step 2 give
            // floor(999 / 2) + 1 = 500.
            int m = (int)Math.Floor((x.Length - 1) / step) + 1;
            var y = new float[m];
            // The cutoff, as a fraction of Nyquist, drops to 1/step when downsampling so that
            // content above the new Nyquist is removed, with a 5% margin.
            double cut = Math.Min(1.0, 1.0 / step) * 0.95;
            double den = I0(beta);
            for (int i = 0; i < m; i++)
            {
                double src = i * step;
                int j = (int)Math.Floor(src);
                double acc = 0, wsum = 0;
                // 32 taps of a Kaiser-windowed sinc around src.
                for (int k = j - win + 1; k <= j + win; k++)
                {
                    double t = src - k;
                    double u = t / win;
                    if (u <= -1.0 || u >= 1.0) continue;
                    double wgt = I0(beta * Math.Sqrt(1 - u * u)) / den;
                    // At t = 0, sin(pi*cut*t)/(pi*t) has the limit cut.
                    double sinc = t == 0 ? cut : Math.Sin(Math.PI * cut * t) / (Math.PI * t);
                    double ww = wgt * sinc;
                    wsum += ww;
                    // Taps beyond either end count in wsum but add nothing, so output fades toward
                    // the edges as if padded with zeros.
                    if (k >= 0 && k < x.Length) acc += x[k] * ww;
                }
                // Dividing by the kernel sum keeps a constant input at unit gain.
                y[i] = (float)(wsum != 0 ? acc / wsum : 0);
            }
            return y;
        }

        /// <summary>
        /// Zero-order modified Bessel function of the first kind, from its power series; it stops
        /// once a term is below 1e-12 of the sum, or after 29 terms.
        /// </summary>
        private static double I0(double z)
        {
            double s = 1, term = 1;
            for (int k = 1; k < 30; k++)
            {
                term *= (z / (2 * k)) * (z / (2 * k));
                s += term;
                if (term < 1e-12 * s) break;
            }
            return s;
        }

        // ---------------------------------------------------------- processing
        public static float[] Echo(float[] x, int rate, IList<double[]> taps)
        {
            // Each tap is {delay seconds, gain}.
            if (taps == null || taps.Count == 0) return x;
            int maxOff = 0;
            foreach (var t in taps) maxOff = Math.Max(maxOff, (int)(t[0] * rate));
            // Adds the longest delay plus 0.2 s of tail, e.g. at 48000 Hz with taps at 0.1 and
            // 0.25 s: 12000 + 9600 extra samples.
            var y = new float[x.Length + maxOff + rate / 5];
            for (int i = 0; i < x.Length; i++) y[i] += x[i];
            foreach (var t in taps)
            {
                int off = (int)(t[0] * rate);
                float gain = (float)t[1];
                // Taps read only the dry input, so echoes never feed further echoes.
                for (int i = 0; i < x.Length; i++) y[i + off] += x[i] * gain;
            }
            return y;
        }

        public static double Lufs(float[] x, int rate)
        {
            double[] k = KWeight(x, rate);
            int block = (int)(0.4 * rate);
            // Quarter-block hops give 75% overlap, e.g. at 48000 Hz the blocks are 19200 samples
            // and start every 4800.
            int step = Math.Max(1, block / 4);
            var loud = new List<double>();
            for (int s = 0; s + block <= k.Length; s += step)
            {
                double acc = 0;
                for (int i = s; i < s + block; i++) acc += k[i] * k[i];
                loud.Add(acc / block);
            }
            // Input shorter than one block is measured as a single mean square.
            if (loud.Count == 0)
            {
                double all = 0;
                foreach (double v in k) all += v * v;
                loud.Add(all / Math.Max(1, k.Length));
            }
            // Gates compare mean squares; -70 LUFS with the 0.691 offset is about 1.17e-7.
            double absGate = Math.Pow(10, (-70.0 + 0.691) / 10.0);
            double mean = 0; int cnt = 0;
            foreach (double v in loud) if (v > absGate) { mean += v; cnt++; }
            // -70 is the silence value that Process tests with <= -69.
            if (cnt == 0) return -70;
            // The relative gate sits 10 dB below the mean of the blocks that passed the absolute
            // gate.
            double rel = mean / cnt * Math.Pow(10, -10.0 / 10.0);
            mean = 0; cnt = 0;
            foreach (double v in loud) if (v > absGate && v > rel) { mean += v; cnt++; }
            if (cnt == 0) return -70;
            return -0.691 + 10 * Math.Log10(mean / cnt);
        }

        private static double[] KWeight(float[] x, int fs)
        {
            // High-shelf then high-pass, RBJ coefficients at the spec's 48 kHz
            // values re-derived for any rate.
            const double f0 = 1681.974450955533, G = 3.999843853973347, Q = 0.7071752369554196;
            // Prewarping through tan keeps the filter frequencies fixed at any sample rate.
            double K = Math.Tan(Math.PI * f0 / fs);
            double Vh = Math.Pow(10, G / 20), Vb = Math.Pow(Vh, 0.4996667741545416);
            double a0 = 1 + K / Q + K * K;
            double b0 = (Vh + Vb * K / Q + K * K) / a0, b1 = 2 * (K * K - Vh) / a0, b2 = (Vh - Vb * K / Q + K * K) / a0;
            double a1 = 2 * (K * K - 1) / a0, a2 = (1 - K / Q + K * K) / a0;
            double[] y = Biquad(x, b0, b1, b2, a1, a2);

            const double f2 = 38.13547087602444, Q2 = 0.5003270373238773;
            K = Math.Tan(Math.PI * f2 / fs);
            a0 = 1 + K / Q2 + K * K;
            a1 = 2 * (K * K - 1) / a0;
            a2 = (1 - K / Q2 + K * K) / a0;
            var o = new double[y.Length];
            double x1 = 0, x2 = 0, z1 = 0, z2 = 0;
            for (int i = 0; i < y.Length; i++)
            {
                // The numerator is fixed at 1, -2, 1 and not divided by a0; only the feedback
                // terms are scaled.
                double v = y[i] - 2 * x1 + x2 - a1 * z1 - a2 * z2;
                x2 = x1; x1 = y[i]; z2 = z1; z1 = v;
                o[i] = v;
            }
            return o;
        }

        private static double[] Biquad(float[] x, double b0, double b1, double b2, double a1, double a2)
        {
            var y = new double[x.Length];
            double x1 = 0, x2 = 0, z1 = 0, z2 = 0;
            for (int i = 0; i < x.Length; i++)
            {
                double v = b0 * x[i] + b1 * x1 + b2 * x2 - a1 * z1 - a2 * z2;
                x2 = x1; x1 = x[i]; z2 = z1; z1 = v;
                y[i] = v;
            }
            return y;
        }

        // Per-sample sidechain peak limiter: 5 ms lookahead sliding min of gain, 80 ms release.
        public static float[] Limit(float[] x, int rate, double ceilingDb)
        {
            // Linear ceiling, e.g. -1 dB gives about 0.891.
            float ceil = (float)Math.Pow(10, ceilingDb / 20.0);
            // For example, 240 samples at 48000 Hz.
            int lookN = Math.Max(1, (int)(0.005 * rate));
            double rel = Math.Exp(-1.0 / (0.08 * rate));
            var gain = new float[x.Length];
            for (int i = 0; i < x.Length; i++)
            {
                float a = Math.Abs(x[i]);
                // The gain that would bring this sample exactly to the ceiling.
                gain[i] = a > ceil ? ceil / a : 1f;
            }
            var minrun = new float[x.Length];
            var dq = new LinkedList<int>();
            // Scanning backwards with a monotonic deque makes minrun[i] the minimum gain over
            // i..i+lookN, so reduction starts before a peak arrives.
            for (int i = x.Length - 1; i >= 0; i--)
            {
                while (dq.Count > 0 && gain[dq.Last.Value] >= gain[i]) dq.RemoveLast();
                dq.AddLast(i);
                while (dq.First.Value > i + lookN) dq.RemoveFirst();
                minrun[i] = gain[dq.First.Value];
            }
            var smooth = new double[x.Length];
            // A lookN-sample moving average of minrun, seeded with a history of ones, so gain
            // ramps down smoothly instead of stepping.
            double run = lookN;
            for (int i = 0; i < x.Length; i++)
            {
                run += minrun[i] - (i >= lookN ? minrun[i - lookN] : 1);
                smooth[i] = run / lookN;
            }
            var y = new float[x.Length];
            double g = 1.0;
            for (int i = 0; i < x.Length; i++)
            {
                double c = smooth[i];
                // Gain drops at once when the target drops and recovers exponentially otherwise.
                g = c < g ? c : c + (g - c) * rel;
                if (g > 1) g = 1;
                y[i] = (float)(x[i] * g);
                // Hard clipping catches any overshoot left by the smoothing.
                if (y[i] > ceil) y[i] = ceil;
                else if (y[i] < -ceil) y[i] = -ceil;
            }
            return y;
        }

        public static float[] Parallel(float[] x, int rate)
        {
            double peak = 0;
            foreach (float v in x) peak = Math.Max(peak, Math.Abs(v));
            // An all-zero input is returned unchanged.
            if (peak <= 0) return x;
            // The threshold is 10% of the peak; e.g. with peak 0.8, tp is 0.08, and an envelope of
            // 0.32 gives c = 4^-0.8, about 0.33.
            double tp = 0.05 * peak / 0.5;
            double attack = Math.Exp(-1.0 / (0.01 * rate)), release = Math.Exp(-1.0 / (0.15 * rate));
            double env = 0;
            // Amplitude factor of about 1.585 on the compressed copy, which is added to half the
            // dry signal.
            double push = Math.Pow(10, 2.0 / 10.0);
            var y = new float[x.Length];
            for (int i = 0; i < x.Length; i++)
            {
                double a = Math.Abs(x[i]);
                // The 10 ms coefficient applies while the level rises and the 150 ms one while it
                // falls.
                env = a > env ? a + (env - a) * attack : a + (env - a) * release;
                double c = env > tp ? Math.Pow(env / tp, -0.8) : 1.0;
                y[i] = (float)(0.5 * x[i] + x[i] * c * push);
            }
            return y;
        }

        public static float[] Fade(float[] x, int rate, double inS, double outS, double padLead, double padTail)
        {
            // Zero fade lengths skip the fades below, so there is no division by zero.
            int fi = (int)(inS * rate), fo = (int)(outS * rate);
            int lead = (int)(padLead * rate), tail = (int)(padTail * rate);
            var y = new float[x.Length + lead + tail];
            for (int i = 0; i < x.Length; i++)
            {
                double w = 1.0;
                if (i < fi) w = 0.5 - 0.5 * Math.Cos(Math.PI * i / fi);
                int rem = x.Length - 1 - i;
                // Weights use raised cosines and the last sample gets weight 0; on a clip shorter
                // than both fades the two weights multiply.
                if (rem < fo) w *= 0.5 - 0.5 * Math.Cos(Math.PI * rem / fo);
                // The tail padding stays as the zeros the new array starts with.
                y[i + lead] = (float)(x[i] * w);
            }
            return y;
        }

        public static float[] TrimSilence(float[] x, int rate, double thrDb)
        {
            float thr = (float)Math.Pow(10, thrDb / 20.0);
            // If every sample is below the threshold, both scans end on the last sample, and that
            // sample is kept with its margins; empty input gives an empty result.
            int a = 0, b = x.Length - 1;
            while (a < b && Math.Abs(x[a]) < thr) a++;
            while (b > a && Math.Abs(x[b]) < thr) b--;
            // Keeps 10 ms before the first loud sample and 50 ms after the last one.
            a = Math.Max(0, a - rate / 100);
            b = Math.Min(x.Length - 1, b + rate / 20);
            var y = new float[b - a + 1];
            Array.Copy(x, a, y, 0, y.Length);
            return y;
        }

        // Normalise to the target loudness behind the limiter in up to six rounds;
        // voices that stay too quiet take the parallel-compression branch (at most twice).
        public static Pcm Process(Pcm raw, double pitch, IList<double[]> echo, double targetLufs, double ceilingDb)
        {
            // -55 dB is about 0.0018 in amplitude.
            float[] y = TrimSilence(raw.x, raw.rate, -55);
            int fs = raw.rate;
            y = Resample(y, pitch);
            y = Echo(y, fs, echo);
            y = TrimSilence(y, fs, -65);

            double meas = Lufs(y, fs);
            // A reading at or below -69 means silence, so gain stays 1 and the first round is
            // accepted; e.g. a reading of -40 against a target of -16 gives 10^(24/20) ≈ 15.8, and
            // the gain is capped at 30.
            double gain = meas <= -69 ? 1.0 : Math.Pow(10, (targetLufs - meas) / 20.0);
            gain = Math.Min(gain, 30);
            int recovered = 0;
            for (int round = 0; round < 6; round++)
            {
                var trial = new float[y.Length];
                for (int i = 0; i < y.Length; i++) trial[i] = (float)(y[i] * gain);
                trial = Limit(trial, fs, ceilingDb);
                double got = Lufs(trial, fs);
                // Accepts a result within 0.4 of the target, silence, or whatever the sixth round
                // produces.
                if (Math.Abs(got - targetLufs) <= 0.4 || meas <= -69 || round == 5)
                {
                    y = trial;
                    break;
                }
                // Too quiet after limiting means the limiter is absorbing the gain, so y itself is
                // compressed, remeasured and given a fresh gain, at most twice.
                if (got < targetLufs - 0.4 && recovered < 2)
                {
                    recovered++;
                    y = Parallel(y, fs);
                    meas = Lufs(y, fs);
                    gain = meas <= -69 ? 1.0 : Math.Min(30, Math.Pow(10, (targetLufs - meas) / 20.0));
                }
                else
                {
                    // Otherwise the gain is corrected by the remaining error, which also covers
                    // results that came out too loud.
                    gain *= Math.Pow(10, (targetLufs - got) / 20.0);
                    gain = Math.Min(gain, 30);
                }
            }
            // 8 ms fade-in, 40 ms fade-out, then 60 ms of silence before and 120 ms after.
            y = Fade(y, fs, 0.008, 0.04, 0.06, 0.12);
            return new Pcm { x = y, rate = fs };
        }
    }
}
