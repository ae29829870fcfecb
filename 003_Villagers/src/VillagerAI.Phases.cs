/*
 * Private step and mode values nested in the partial VillagerAI class, one enum for each activity
 * it tracks: work, bridge and door crossing, care and stoker errands, hauling, leisure and
 * sorting, plus a one-position waypoint struct.
 */
using UnityEngine;

namespace Villagers;

public partial class VillagerAI : BaseAI
{
    /// <summary>
    /// One enum spans several trades: felling trees and chopping logs, mining rock, producing,
    /// harvesting crops, and fetching seeds to sow plots.
    /// </summary>
    private enum WorkPhase
    {
        FindTree, GoToZone, GoToTree, ChopTree, WaitForLogs, ChopLogs, Gather, Deliver,
        GoToRock, Mine, Produce, GoToCrop, Harvest, FetchSeeds, GoToPlot, Sow
    }

    private struct Waypoint
    {
        internal Vector3 Point;
    }

    private enum BridgePhase { None, Walking, Waiting, Crossing }

    private enum CareErrand { None, Fuel, Tools, Repair, Bench, Collect, Unload }

    private enum CareStep { Fetch, Go, Act, Workshop, Back, Deliver }

    private enum DoorPhase { None, Opening, Passing }

    private enum HaulPhase { None, ToLodge, ToHome }

    private enum LeisureKind { None, Stroll, Visit, Sit }

    private enum SortStep { None, Wait, Take, Store, PutBack }

    private enum StokerErrand { None, Collect, Fuel, Load }

    private enum StokerStep { Fetch, Carry, Work, Pickup, Return }
}
