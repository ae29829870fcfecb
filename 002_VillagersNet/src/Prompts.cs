/*
 * Builds the text prompts for the language model: boss, monster, trophy-head and villager speech.
 * Each method joins a role line for the speaker, then behaviour rules ending in the shared
 * one-line instruction, then the situation or request, so the newest facts come last. Arguments
 * are pasted in verbatim with plain string concatenation.
 */
namespace Villagers.Net
{
    /// <summary>The prompts sent to the LLM: who speaks and how first, what just happened last.</summary>
    public static class Prompts
    {
        /// <summary>
        /// Every prompt carries this rule so that the reply is a single bare spoken line rather
        /// than narration or a labelled quote.
        /// </summary>
        const string OneLine = "Reply with one short spoken line only: no narration, no quotes, no name in front.";

        /// <summary>
        /// A null player becomes "A Viking"; text goes between literal double quotes, so a double
        /// quote inside it ends that quote early.
        /// </summary>
        public static string Boss(string name, string persona, string player, string text)
        {
            return "You are " + name + ", a boss in a Viking survival world: " + persona + "\n"
                 + "You are fighting the Vikings. Stay in character, menacing and proud. " + OneLine + "\n"
                 + (player ?? "A Viking") + " says to you: \"" + text + "\". Answer them.";
        }

        /// <summary>
        /// The profanity flag only picks which of the two swearing rules goes in; the 14-word cap
        /// is added either way, after the shared one-line rule.
        /// </summary>
        public static string Monster(string persona, string ask, bool profanity)
        {
            return "You are " + persona + ".\n"
                 + (profanity ? "Crude swearing is allowed, but never slurs or hate speech. "
                              : "Insult without any swearing or crude words. ") + OneLine + " At most 14 words.\n"
                 + ask;
        }

        public static string Trophy(string name, string persona, string situation)
        {
            return "You are the mounted trophy head of " + name + ", slain by Vikings and hung on their wall: " + persona + "\n"
                 + "You are bitter, sarcastic and funny about being a head on a wall. " + OneLine + "\n"
                 + situation;
        }

        /// <summary>
        /// With persona "grumpy" this gives "Personality: grumpy (gruff, loyal, ...)."; an unknown
        /// persona key falls back to itself as style, so the parenthesis is left out.
        /// </summary>
        public static string Villager(string name, string persona, string mood, string why, string task,
            string timeOfDay, string situation, string recent)
        {
            string style = Personas.Get(persona)?.Style ?? persona;
            // An empty why drops the "because" clause, and an empty recent drops the whole
            // last-lines sentence.
            return "You are " + name + ", a villager in a small Viking settlement. Personality: " + persona
                 + (string.IsNullOrEmpty(style) || style == persona ? "" : " (" + style + ")") + ".\n"
                 + "Today you feel " + mood + (string.IsNullOrEmpty(why) ? "" : " because " + why) + ". "
                 + "It is " + timeOfDay + " and you are " + task + ".\n"
                 + (string.IsNullOrEmpty(recent) ? "" : "Your last lines (do not repeat them): " + recent + "\n")
                 + OneLine + "\n"
                 + situation;
        }
    }
}
