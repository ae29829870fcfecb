/*
 * Supplies a random given name from one of two fixed lists of thirty, chosen by the female flag.
 */
using UnityEngine;

namespace Villagers;

/// <summary>Norse given names for new villagers.</summary>
internal static class VillagerNames
{
    private static readonly string[] Male =
    {
        "Arne", "Bjorn", "Brand", "Egil", "Einar", "Eirik", "Finn", "Gunnar", "Halfdan", "Harald",
        "Hakon", "Ivar", "Knut", "Leif", "Magnus", "Olaf", "Orm", "Ragnar", "Rolf", "Sigurd",
        "Sten", "Svein", "Thorvald", "Toke", "Ulf", "Vidar", "Asger", "Hjalmar", "Sigmund", "Torstein",
    };

    private static readonly string[] Female =
    {
        "Astrid", "Asa", "Bodil", "Freydis", "Frida", "Gudrun", "Gunhild", "Gyda", "Helga", "Hild",
        "Inga", "Ingrid", "Jorunn", "Liv", "Ragna", "Ragnhild", "Runa", "Sassa", "Signy", "Sigrid",
        "Solveig", "Thora", "Thyra", "Tove", "Ulfhild", "Unn", "Yrsa", "Eir", "Alfhild", "Brynja",
    };

    /// <summary>
    /// Each call draws on its own with Unity's integer Random.Range, whose upper bound is
    /// exclusive, so every index from 0 to 29 can come back and two villagers can share a name.
    /// </summary>
    internal static string Pick(bool female)
    {
        var names = female ? Female : Male;
        return names[Random.Range(0, names.Length)];
    }
}
