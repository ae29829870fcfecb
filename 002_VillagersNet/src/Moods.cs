using System;
using System.Collections.Generic;
using System.Linq;

namespace Villagers.Net
{
    /// <summary>A villager's mood of the day. Higher rank wins: on one day an event's mood only
    /// replaces a mood of lower or equal rank.</summary>
    public static class Moods
    {
        static readonly Dictionary<string, int> _rank = new Dictionary<string, int>
        {
            { "content", 0 }, { "restless", 1 }, { "tired", 1 }, { "happy", 2 }, { "gloomy", 2 },
            { "cranky", 3 }, { "scared", 3 }, { "hurt", 4 }, { "grieving", 5 },
        };

        // Moods a day can start with, with the reason the villager gives.
        static readonly string[][] Daily =
        {
            new[] { "content", "" }, new[] { "content", "" }, new[] { "content", "" },
            new[] { "happy", "the sun is out" }, new[] { "happy", "had a good dream" },
            new[] { "restless", "itching for adventure" }, new[] { "tired", "slept poorly" },
            new[] { "gloomy", "the sky looks grey" }, new[] { "cranky", "got up on the wrong side of the bed" },
            new[] { "scared", "heard howling in the night" },
        };

        // Personas that lean one way: their leaning mood is added to the draw twice more.
        static readonly Dictionary<string, string> Leaning = new Dictionary<string, string>
        {
            { "grumpy", "cranky" }, { "cheerful", "happy" }, { "worrier", "scared" },
            { "dreamer", "restless" }, { "stoic", "content" }, { "pious", "content" },
        };

        public static IEnumerable<string> Keys => _rank.Keys;

        public static bool IsValid(string mood) => mood != null && _rank.ContainsKey(mood);

        /// <summary>0 for an unknown mood.</summary>
        public static int Rank(string mood) => mood != null && _rank.TryGetValue(mood, out int r) ? r : 0;

        /// <summary>The day's mood: after a disturbed night always tired or cranky; otherwise a draw
        /// leaning toward the persona's mood.</summary>
        public static string Roll(Random rng, string pers, bool pendingBadNight, out string why)
        {
            if (pendingBadNight)
            {
                why = "woken in the night";
                return rng.Next(2) == 0 ? "tired" : "cranky";
            }
            var draw = Daily.ToList();
            if (pers != null && Leaning.TryGetValue(pers, out string lean))
            {
                var own = Daily.First(d => d[0] == lean);
                draw.Add(own); draw.Add(own);
            }
            var pick = draw[rng.Next(draw.Count)];
            why = pick[1];
            return pick[0];
        }
    }
}
