using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Villagers.Net
{
    /// <summary>Villager personalities and their speaking voices.</summary>
    public static class Personas
    {
        public sealed class Entry
        {
            public string Key;
            /// <summary>How they talk, "gruff, loyal" form; the part before the comma is the short form.</summary>
            public string Style;
            /// <summary>Speech pace around which RollVoice varies.</summary>
            public double Pace;
        }

        public static readonly Entry[] All =
        {
            new Entry { Key = "grumpy", Style = "gruff, loyal, complains about everything but works hard", Pace = 0.95 },
            new Entry { Key = "cheerful", Style = "sunny, friendly, sees the good in every chore", Pace = 1.08 },
            new Entry { Key = "gossip", Style = "chatty, nosy, always knows what the neighbours did", Pace = 1.12 },
            new Entry { Key = "stoic", Style = "terse, calm, says little and means it", Pace = 0.9 },
            new Entry { Key = "pious", Style = "devout, solemn, quotes the gods and the old sagas", Pace = 0.95 },
            new Entry { Key = "boastful", Style = "proud, loud, brags about feats big and small", Pace = 1.05 },
            new Entry { Key = "worrier", Style = "nervous, careful, fears wolves, trolls and bad weather", Pace = 1.1 },
            new Entry { Key = "dreamer", Style = "wistful, poetic, talks of far shores and the stars", Pace = 0.92 },
        };

        static readonly string[] Female = { "af_heart", "af_bella", "af_nicole", "af_sarah", "af_sky", "bf_emma", "bf_isabella", "bf_alice" };
        static readonly string[] Male = { "am_adam", "am_michael", "am_eric", "am_liam", "am_onyx", "bm_george", "bm_lewis", "bm_daniel" };

        public static bool IsValid(string key) => key != null && All.Any(p => p.Key == key);

        /// <summary>The persona with this key, or null.</summary>
        public static Entry Get(string key) => All.FirstOrDefault(p => p.Key == key);

        /// <summary>
        /// A voice for a new villager, "kokoro:&lt;voice&gt;@p&lt;pitch&gt;,s&lt;speed&gt;": a Kokoro voice of the
        /// villager's sex that no other villager holds while any is free, a pitch in 0.92..1.08 and
        /// a speed around the persona's pace.
        /// </summary>
        public static string RollVoice(Random rng, bool female, string pers, List<string> takenVoices)
        {
            string[] pool = female ? Female : Male;
            var taken = new HashSet<string>((takenVoices ?? new List<string>()).Select(BaseVoice));
            var free = pool.Where(v => !taken.Contains(v)).ToArray();
            if (free.Length == 0) free = pool;
            string voice = free[rng.Next(free.Length)];
            double pitch = 0.92 + rng.NextDouble() * 0.16;
            double speed = (Get(pers)?.Pace ?? 1.0) * (0.95 + rng.NextDouble() * 0.1);
            return "kokoro:" + voice + "@p" + pitch.ToString("0.00", CultureInfo.InvariantCulture)
                 + ",s" + speed.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>"kokoro:af_sky@p1.02,s0.98" -> "af_sky".</summary>
        static string BaseVoice(string v)
        {
            if (v == null) return "";
            if (v.StartsWith("kokoro:")) v = v.Substring(7);
            int at = v.IndexOf('@');
            return at >= 0 ? v.Substring(0, at) : v;
        }
    }
}
