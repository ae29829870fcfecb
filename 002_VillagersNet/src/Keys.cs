/*
 * Defines eight fixed string keys that share the vn_ prefix; three of them extend the Mood key's
 * text with a suffix.
 */
namespace Villagers.Net
{
    // ZDO keys.
    public static class Keys
    {
        public const string Pers = "vn_pers";
        public const string Voice = "vn_voice";
        public const string Mood = "vn_mood";
        public const string MoodDay = "vn_mood_day";
        public const string MoodWhy = "vn_mood_why";
        public const string Pend = "vn_mood_pend";
        public const string Harvest = "vn_harvest";
        public const string Friend = "vn_friend";
    }
}
