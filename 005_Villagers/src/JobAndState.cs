/*
 * Enumerations listing the villager job roles and the individual activity states villagers use.
 */
namespace Villagers
{
    public enum Job { Woodcutter, Builder, Guard, Miner, Hauler, Idle, Retreat }
    public enum State { Idle, GoTree, Chop, Collect, Haul, Build, Wander, Addon, GoRock, Mine, Stump, Dodge, Rest, Sleep, Repair, Craft, Forage, Smelt, Loot, Farm, Refuel }
}
