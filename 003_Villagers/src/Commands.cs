/*
 * Adds three developer console commands for checking villagers: a status listing, a path check to
 * the player, and a walkability map around the player. Register only constructs the
 * Terminal.ConsoleCommand objects and keeps no reference to them. The listing shows every matching
 * villager, while the other two act on one villager chosen by Pick. Names match as
 * case-insensitive prefixes of the hover name.
 */
using System.Linq;
using UnityEngine;

namespace Villagers;

/// <summary>
/// The mod's console commands, for finding out what a villager does and why it cannot walk
/// somewhere. Each acts on the villager nearest the player, or on the one whose name starts with
/// the first argument.
/// </summary>
internal static class Commands
{
    internal static void Register()
    {
        // args[0] is the command word itself, so a length below 2 means no name was given and
        // every loaded villager is listed.
        new Terminal.ConsoleCommand("villagers", "[name] - what each loaded villager (or the named one) is doing", args =>
        {
            var villagers = Villager.All.Where(v => v != null && (args.Length < 2 || Matches(v, args[1]))).ToList();
            if (villagers.Count == 0)
            {
                args.Context.AddString("No villager loaded" + (args.Length < 2 ? "." : " named " + args[1] + "."));
                return;
            }
            foreach (var villager in villagers)
            {
                var ai = villager.GetComponent<VillagerAI>();
                // A villager without a VillagerAI still gets its Describe line, just with no work
                // part after it.
                args.Context.AddString(villager.Describe() + (ai != null ? ai.DescribeWork() : ""));
            }
        });

        new Terminal.ConsoleCommand("villager_path", "[name] - how far the villager's way to you gets, through doors and without", args =>
        {
            // Pick already reports a missing player or villager, so a null here needs no further
            // message.
            var ai = Pick(args);
            if (ai != null)
                args.Context.AddString(ai.GetComponent<Villager>().GetHoverName() + ": " + ai.DescribePathTo(Player.m_localPlayer.transform.position));
        });

        new Terminal.ConsoleCommand("villager_map", "[radius] [name] - shows where the villager can walk around you (green) and what it can't reach (red)", args =>
        {
            float radius = 10f;
            int nameArg = 1;
            // A leading number is read as the radius with invariant culture and moves the name to
            // the next argument: "villager_map 50 Ast" gives radius 30 and name "Ast", while
            // "villager_map Ast" keeps radius 10.
            if (args.Length > 1 && float.TryParse(args[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float parsed))
            {
                radius = Mathf.Clamp(parsed, 1f, 30f);
                nameArg = 2;
            }
            var ai = Pick(args, nameArg);
            if (ai != null)
                args.Context.AddString(ai.ShowWalkingMap(Player.m_localPlayer.transform.position, radius));
        });
    }

    /// <summary>
    /// Prefix matching means "ast" selects "Astrid"; several villagers can match one name.
    /// </summary>
    private static bool Matches(Villager villager, string name) =>
        villager.GetHoverName().StartsWith(name, System.StringComparison.OrdinalIgnoreCase);

    // The named villager, else the one nearest the local player; null (and a message) when none.
    private static VillagerAI Pick(Terminal.ConsoleEventArgs args, int nameArg = 1)
    {
        var player = Player.m_localPlayer;
        if (player == null)
        {
            args.Context.AddString("No player.");
            return null;
        }
        // Among all matching villagers the one closest to the local player wins, so a shared
        // prefix resolves by distance.
        var villager = Villager.All
            .Where(v => v != null && (args.Length <= nameArg || Matches(v, args[nameArg])))
            .OrderBy(v => Vector3.Distance(v.transform.position, player.transform.position))
            .FirstOrDefault();
        var ai = villager != null ? villager.GetComponent<VillagerAI>() : null;
        // A nearest villager that has no VillagerAI gets the same "not loaded" message as finding
        // no villager at all.
        if (ai == null)
            args.Context.AddString(args.Length > nameArg ? "No villager named " + args[nameArg] + " loaded." : "No villager loaded.");
        return ai;
    }
}
