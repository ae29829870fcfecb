// Stand-in for the speech servers: text to speech writes one tone per character, speech to text reads the tones back.
using System;
using System.IO;
using System.Text;
using System.Text.Json;

namespace Servers
{
    /// <summary>
    /// Each printable ASCII character becomes a 60 ms sine tone at 400 + 40 * (c - 32) Hz, so the
    /// audio's length follows the text and a transcriber can recover the text from the samples,
    /// also after resampling. Audio that holds no such tones is described by its length and level.
    /// </summary>
    public static class Speech
    {
        const double CharSeconds = 0.06;
        const int Rate = 24000;

        static double Freq(char c) => 400 + 40 * (c - 32);

        /// <summary>{"input":..,"voice":..,"speed":..} -> 16-bit mono WAV at 24 kHz. The voice
        /// name sets the loudness, so two voices give different audio for one text.</summary>
        public static byte[] Synthesize(string body)
        {
            using var doc = JsonDocument.Parse(body);
            string text = doc.RootElement.GetProperty("input").GetString() ?? "";
            string voice = doc.RootElement.TryGetProperty("voice", out var v) ? v.GetString() ?? "" : "";
            double amp = 0.3 + voice.Length % 5 * 0.05;
            int per = (int)(Rate * CharSeconds);
            var x = new float[Math.Max(1, text.Length) * per];
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i] >= 32 && text[i] < 127 ? text[i] : '?';
                double f = Freq(c);
                for (int k = 0; k < per; k++)
                    x[i * per + k] = (float)(amp * Math.Sin(2 * Math.PI * f * k / Rate));
            }
            return Wav(x, Rate);
        }

        /// <summary>{"audio_data":"data:audio/wav;base64,..."} -> {"text":..}.</summary>
        public static string Transcribe(string body)
        {
            using var doc = JsonDocument.Parse(body);
            string data = doc.RootElement.GetProperty("audio_data").GetString() ?? "";
            int comma = data.IndexOf(',');
            float[] x = ReadWav(Convert.FromBase64String(comma >= 0 ? data.Substring(comma + 1) : data), out int rate);
            return "{\"text\":" + Replies.Quote(Decode(x, rate)) + "}";
        }

        static string Decode(float[] x, int rate)
        {
            double peak = 0, sum = 0;
            foreach (float s in x) { peak = Math.Max(peak, Math.Abs(s)); sum += s * s; }
            if (peak < 0.01) return "";
            double gate = peak * 0.25;
            int start = 0, end = x.Length - 1;
            while (Math.Abs(x[start]) < gate) start++;
            while (Math.Abs(x[end]) < gate) end--;
            int per = (int)Math.Round(rate * CharSeconds);
            int count = (int)Math.Round((end - start + 1) / (double)per);
            var sb = new StringBuilder();
            int tones = 0;
            for (int i = 0; i < count; i++)
            {
                // Only the middle half of each character is read, away from its edges.
                int a = start + i * per + per / 4, n = per / 2;
                if (a + n > x.Length) break;
                double energy = 0;
                for (int k = 0; k < n; k++) energy += x[a + k] * x[a + k];
                char best = '?'; double bestP = 0;
                for (char c = ' '; c < (char)127; c++)
                {
                    if (Freq(c) >= rate / 2.0) break;
                    double p = Goertzel(x, a, n, Freq(c) / rate);
                    if (p > bestP) { bestP = p; best = c; }
                }
                // A pure tone puts about half the block's energy times its length into its bin.
                if (energy > 0 && bestP / (energy * n / 2) > 0.5) { sb.Append(best); tones++; }
            }
            if (count > 0 && tones * 2 > count) return sb.ToString().Trim();
            double secs = x.Length / (double)rate, rms = Math.Sqrt(sum / x.Length);
            return (rms > 0.2 ? "A loud" : rms > 0.05 ? "A steady" : "A quiet") + " sound lasting "
                + secs.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " seconds.";
        }

        static double Goertzel(float[] x, int a, int n, double f)
        {
            double w = 2 * Math.Cos(2 * Math.PI * f), s1 = 0, s2 = 0;
            for (int k = 0; k < n; k++) { double s = x[a + k] + w * s1 - s2; s2 = s1; s1 = s; }
            return s1 * s1 + s2 * s2 - w * s1 * s2;
        }

        static byte[] Wav(float[] x, int rate)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + x.Length * 2);
            w.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); w.Write(16);
            w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(x.Length * 2);
            foreach (float s in x) w.Write((short)Math.Round(Math.Max(-1f, Math.Min(1f, s)) * 32767));
            return ms.ToArray();
        }

        /// <summary>PCM 8/16/32-bit or float WAV, channels averaged.</summary>
        static float[] ReadWav(byte[] b, out int rate)
        {
            if (b.Length < 44 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF") throw new InvalidDataException("not a WAV");
            int p = 12, fmt = 1, ch = 1, bits = 16, off = -1, len = 0;
            rate = 16000;
            while (p + 8 <= b.Length)
            {
                string id = Encoding.ASCII.GetString(b, p, 4);
                int sz = BitConverter.ToInt32(b, p + 4);
                if (id == "fmt ") { fmt = BitConverter.ToInt16(b, p + 8); ch = BitConverter.ToInt16(b, p + 10); rate = BitConverter.ToInt32(b, p + 12); bits = BitConverter.ToInt16(b, p + 22); }
                else if (id == "data") { off = p + 8; len = Math.Min(sz < 0 ? int.MaxValue : sz, b.Length - off); break; }
                p += 8 + sz + (sz & 1);
            }
            if (off < 0 || ch < 1 || bits < 8) throw new InvalidDataException("bad WAV");
            int bps = bits / 8, frames = len / (bps * ch);
            var x = new float[frames];
            for (int i = 0; i < frames; i++)
            {
                double s = 0;
                for (int c = 0; c < ch; c++)
                {
                    int q = off + (i * ch + c) * bps;
                    s += fmt == 3 && bits == 32 ? BitConverter.ToSingle(b, q)
                       : bits == 16 ? BitConverter.ToInt16(b, q) / 32768.0
                       : bits == 32 ? BitConverter.ToInt32(b, q) / 2147483648.0
                       : (b[q] - 128) / 128.0;
                }
                x[i] = (float)(s / ch);
            }
            return x;
        }
    }
}
