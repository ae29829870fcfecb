/*
 * Holds a fixed table of twelve traits, looked up by Id through Get. Each trait carries
 * multipliers that default to 1, an additive morale offset, and a retreat threshold. Each trait
 * also names its paired trait by Id.
 */
using System.Linq;

namespace Villagers;

// A permanent lean of a villager.
//
// All multipliers are 1 when absent, so each trait sets only the values it changes.
internal sealed class Trait
{
    // Six good traits, each paired with its bad opposite.
    internal static readonly Trait[] All =
    {
        new Trait { Id = "Strong",   Name = "Strong",   Good = true,  Opposite = "Weak",     WorkPower = 1.25f, CombatDamage = 1.15f, Description = "Hits a quarter harder, at work and in a fight" },
        new Trait { Id = "Weak",     Name = "Weak",     Good = false, Opposite = "Strong",   WorkPower = 0.80f, CombatDamage = 0.85f, Description = "Hits a fifth weaker" },
        new Trait { Id = "Tireless", Name = "Tireless", Good = true,  Opposite = "Lazy",     WorkSpeed = 1.2f,  Description = "Works a fifth faster" },
        new Trait { Id = "Lazy",     Name = "Lazy",     Good = false, Opposite = "Tireless", WorkSpeed = 0.8f,  Description = "Works a fifth slower" },
        new Trait { Id = "Frugal",   Name = "Frugal",   Good = true,  Opposite = "Glutton",  Hunger = 0.7f,    Description = "Gets hungry a third more slowly" },
        new Trait { Id = "Glutton",  Name = "Glutton",  Good = false, Opposite = "Frugal",   Hunger = 1.4f,    Description = "Gets hungry much faster" },
        new Trait { Id = "Hardy",    Name = "Hardy",    Good = true,  Opposite = "Chilly",   Cold = 0.5f,      Description = "Feels the cold half as much" },
        new Trait { Id = "Chilly",   Name = "Chilly",   Good = false, Opposite = "Hardy",    Cold = 1.5f,      Description = "Feels the cold much more" },
        new Trait { Id = "Cheerful", Name = "Cheerful", Good = true,  Opposite = "Grumpy",   Morale = 10f,     Description = "Always in better spirits" },
        new Trait { Id = "Grumpy",   Name = "Grumpy",   Good = false, Opposite = "Cheerful", Morale = -10f,    Description = "Never quite happy" },
        new Trait { Id = "Brave",    Name = "Brave",    Good = true,  Opposite = "Coward",   CombatDamage = 1.15f, RetreatAt = 0.15f, Description = "Fights until badly hurt, and harder" },
        new Trait { Id = "Coward",   Name = "Coward",   Good = false, Opposite = "Brave",    RetreatAt = 0.5f, Description = "Runs from a fight at half health" }
    };

    /// <summary>
    /// Id is the key matched by Get and by Opposite; in every entry of All it equals Name.
    /// </summary>
    internal string Id, Name, Description;
    internal bool   Good;
    /// <summary>
    /// Holds the Id of the paired trait, and in All each pair points back at each other, e.g.
    /// Strong and Weak.
    /// </summary>
    internal string Opposite;

    // multipliers, 1 when absent
    internal float WorkSpeed = 1f, WorkPower = 1f, Hunger = 1f, Cold = 1f,
                   CombatDamage = 1f;
    /// <summary>
    /// Unlike the multipliers, Morale is an offset that defaults to 0; Cheerful adds 10 and Grumpy
    /// subtracts 10.
    /// </summary>
    internal float Morale;

    /// <summary>
    /// Stays at -1 for traits that set no threshold; only Brave (0.15) and Coward (0.5) set it,
    /// read by their descriptions as shares of health.
    /// </summary>
    internal float RetreatAt = -1f;

    /// <summary>
    /// A linear search of All; it returns null for an unknown id, and on duplicate ids the first
    /// entry wins.
    /// </summary>
    internal static Trait Get(string id) => All.FirstOrDefault(t => t.Id == id);
}
