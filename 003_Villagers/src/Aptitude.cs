/*
 * Describes a villager's talent as a kind of work plus a level from 1 to MaxLevel, and turns it
 * into a display name, a work-speed bonus scaled by the AptitudeBonus config percentage, and rich
 * text for the panel. Roll makes a random talent. Pack writes a talent as "kind:level" in the
 * invariant culture. Parse reads that text back: it rejects anything malformed or any kind outside
 * the rollable set, and clamps the level into range.
 */
using System;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using static Villagers.ModConfig;

namespace Villagers
{
    /// <summary>
    /// A villager's talent: a kind of work and a level that speeds it up.
    /// </summary>
    internal sealed class Aptitude
    {
        internal const int MaxLevel = 3;

        internal JobKind Kind;
        internal int Level;

        // "Master Woodsman", "Skilled Green Thumb", "Novice Smelter"...
        internal string Name => LevelName(Level) + " " + TalentOf(Kind);

        /// <summary>
        /// Bonus is a fraction, not a percent: level 2 with AptitudeBonus at 15 gives 2 * 15 / 100
        /// = 0.3.
        /// </summary>
        internal float Bonus => Level * AptitudeBonus.Value / 100f;

        internal string Description => string.Format(
            "+{0:0}% work speed as {1}", Bonus * 100f, Workplace.WorkerTitleOf(Kind).ToLowerInvariant());

        internal static string TalentOf(JobKind kind)
        {
            switch (kind)
            {
                case JobKind.Stonecutter: return "Stonemason";
                case JobKind.Farmer:      return "Green Thumb";
                case JobKind.Stoker:      return "Smelter";
                case JobKind.Caretaker:   return "Handyman";
                // Woodcutter, and any kind not listed above, falls to "Woodsman".
                default:                  return "Woodsman";
            }
        }

        /// <summary>
        /// MaxLevel or higher reads "Master", 2 reads "Skilled", and anything else, including 0 or
        /// negative levels, reads "Novice".
        /// </summary>
        internal static string LevelName(int level) =>
            level >= MaxLevel ? "Master" : level == 2 ? "Skilled" : "Novice";

        /// <summary>For the panel: talent, colored, with the effect next to it.</summary>
        internal string Rich(bool withDescription) => "<color=#FFC85C>" + Name + "</color>"
            + (withDescription ? "<color=#B8AE9A> · " + Description + "</color>" : "");

        /// <summary>
        /// The only kinds a talent can have; Parse also uses this array to reject saved kinds
        /// outside it.
        /// </summary>
        private static readonly JobKind[] Kinds =
        {
            JobKind.Woodcutter, JobKind.Stonecutter, JobKind.Farmer, JobKind.Stoker, JobKind.Caretaker,
        };

        /// <summary>
        /// A random talent: 55% novice, 33% skilled, 12% master.
        /// </summary>
        internal static Aptitude Roll()
        {
            // The level and the kind use separate random draws, so they are independent; Range
            // with an int maximum excludes it, giving each of the five kinds an equal chance.
            float roll = UnityEngine.Random.value;
            return new Aptitude
            {
                Kind = Kinds[UnityEngine.Random.Range(0, Kinds.Length)],
                Level = roll < 0.55f ? 1 : roll < 0.88f ? 2 : MaxLevel,
            };
        }

        /// <summary>
        /// The enum's numeric value, a colon, then the level; Parse expects exactly this two-part
        /// form.
        /// </summary>
        internal string Pack() => string.Format(CultureInfo.InvariantCulture, "{0}:{1}", (int)Kind, Level);

        internal static Aptitude Parse(string text)
        {
            // Null text becomes empty, which splits into a single part and so fails the length
            // check.
            string[] p = (text ?? "").Split(':');
            if (p.Length != 2 || !int.TryParse(p[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int kind)
                || !int.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int level)
                || Array.IndexOf(Kinds, (JobKind)kind) < 0)
            {
                return null; // a bad save yields no talent
            }
            // A level stored out of range is pulled in: 7 becomes 3 and 0 becomes 1.
            return new Aptitude { Kind = (JobKind)kind, Level = Mathf.Clamp(level, 1, MaxLevel) };
        }
    }
}
