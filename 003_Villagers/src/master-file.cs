using HarmonyLib;
using System.Linq;
using UnityEngine;

namespace Villagers
{
    public enum JobKind
    {
        Woodcutter,    // lumberjack logic
        Stonecutter,   // mines rocks
        Farmer,        // manages ploughed fields & cultivated zones
        Stoker,        // keeps smelters/furnaces/blast furnaces staffed (idle filler)
        Caretaker,     // restocks food so each villager can eat
    }

    /// <summary>
    /// Explicit values start each group and later members count up from them. Shared states run 14
    /// to 23 (Hauling), so more than six additions after Hauling would reach NeedsPickaxe at 30.
    /// </summary>
    internal enum VillagerState
    {
        Idle,
        Fleeing,
        ReturningHome,
        GoingToBed,
        Sleeping,
        WarmingUp,
        Waiting,

        // wood
        NeedsAxe = 10, NoTrees, GoingToTree, Chopping,

        // mining
        NeedsPickaxe = 30, NoRocks, GoingToRock, Mining, CuttingStone, NothingToWork,

        // farming
        GoingToCrop = 60, Harvesting, GoingToPlot, Sowing, FetchingSeeds, NothingToFarm, NeedsCultivator,

        // shared
        Gathering = 14, Delivering, LodgeFull,
        /// <summary>
        /// ZoneTooFar is 17 and Fighting is 20. Reordering these lines shifts their numbers.
        /// </summary>
        ZoneTooFar, GoingToZone, GoingToWork, Fighting,
        Resupplying,           // idle villager out of a needed tool
        Relaxing,              // random wander after eating
        Hauling,

        // hearth
        GoingToEat = 40, Eating, Despair,

        // horn
        WalkingToHorn = 50, WaitingAtHorn, LeavingVillage,

        // stoker — idle villagers feeding machines with their home wood
        MachinesFed = 70, StokerFetching, StokerCarrying, StokerLoading, StokerFueling, StokerCollecting,

        // caretaker
        CareFetchingFuel = 81, // gathering fuel for fire pits
        /// <summary>
        /// Caretaker states count up from 81 and end with CareWaitingForHaul at 92. BaseTended is
        /// set to 80 at the bottom, so it sits just below this group.
        /// </summary>
        CareCarryingFuel,     // heading to the pit with fuel
        CareFueling,          // feeding the pit
        CareGoingToRepair,    // walking to a damaged piece
        CareRepairing,        // repairing
        CareFetchingTool,     // pulling a tool from storage
        CareFixingTool,       // repairing the caretaker's held tool
        CareReturningTool,
        CareCollecting, CareStoring, CareSorting, CareWaitingForHaul,  // coordinator hauling loop

        // base tending — repairs damaged buildings, keeps torch fuel high
        BaseTended = 80,
    }

}
