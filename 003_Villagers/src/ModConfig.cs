/*
 * Declares the mod's settings as static BepInEx config entries and binds them to one config file.
 * Bind must run once before any entry is read, since until then every field and File are null.
 * Bind stores the file, then creates each entry with its section, key, default and description;
 * every numeric entry gets a range, and MarkersVisible gets a change handler. The section string,
 * not the order of the fields, decides where an entry is grouped in the file. IsLocalOnly splits
 * the keys into those belonging to the local player and those shared by everyone, judging by key
 * name alone.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace Villagers
{
    /// <summary>Settings of the mod, bound to the BepInEx config file.</summary>
    internal static class ModConfig
    {
        /// <summary>
        /// Maximum health in hit points. RetreatHealth is a share of it and TooStrongFactor a
        /// multiple of it, so raising this value moves both thresholds in hit points too.
        /// </summary>
        internal static ConfigEntry<float> Health;
        /// <summary>
        /// Held as one raw string; the comma and '+' separators of its default are split where the
        /// entry is read, not here.
        /// </summary>
        internal static ConfigEntry<string> Outfits;

        // Villager behaviour: idle wandering and the safety reflex
        internal static ConfigEntry<float> WanderRadius;
        // free time wanders around the village: benches, paths, fires, workbenches
        internal static ConfigEntry<float> VillageRadius;
        /// <summary>
        /// ShowOnMap, DeathPins, VerboseLog, MarkersVisible and MarkerToggleKey form the list
        /// IsLocalOnly reports as local to the player; every other entry counts as shared.
        /// </summary>
        internal static ConfigEntry<bool> ShowOnMap;
        internal static ConfigEntry<bool> DeathPins;
        /// <summary>
        /// Pause in seconds between two picks of a stroll spot; together with WanderRadius it sets
        /// how often and how far an idle villager moves.
        /// </summary>
        internal static ConfigEntry<float> WanderInterval;

        // path markers: villagers move around home along chains of them
        internal static ConfigEntry<string> MarkerRequirements;
        /// <summary>
        /// Caps the length of a link between two path markers. The description also asks for sight
        /// between them, so raising this alone does not join markers that cannot see each other.
        /// </summary>
        internal static ConfigEntry<float> MarkerLinkDistance;
        // a key hides the markers; with the hammer in hand their links stay visible
        internal static ConfigEntry<KeyboardShortcut> MarkerToggleKey;
        /// <summary>
        /// Holds the current state that the toggle key flips, not just a startup choice; Bind hooks
        /// a handler so each change reaches PathMarker.ApplyVisibility.
        /// </summary>
        internal static ConfigEntry<bool> MarkersVisible;
        /// <summary>
        /// Switches the unstuck jump on or off; UnstuckTeleportDelay, bound separately, gives the
        /// seconds a villager must go without a way first.
        /// </summary>
        internal static ConfigEntry<bool> UnstuckTeleport;
        internal static ConfigEntry<bool> VerboseLog;
        internal static ConfigEntry<float> UnstuckTeleportDelay;

        /// <summary>
        /// Radius in meters within which a hostile creature makes a villager flee. Its range starts
        /// at 0; per the description, at 0 only creatures already chasing the villager are avoided.
        /// </summary>
        internal static ConfigEntry<float> ThreatRadius;
        /// <summary>
        /// Length in meters of one flight, counted each time the villager flees, not as a total.
        /// </summary>
        internal static ConfigEntry<float> FleeDistance;

        // the home found for a villager that has none yet
        internal static ConfigEntry<float> BedSearchRadius;
        /// <summary>
        /// Measured from the villager's home, not from where it stands, and used at night by a
        /// villager that has no bed.
        /// </summary>
        internal static ConfigEntry<float> FireSearchRadius;

        // woodcutting: the lodge, what it cuts and its pace
        internal static ConfigEntry<string> LodgeRequirements;
        /// <summary>
        /// LodgeWidth and LodgeHeight size the lodge storage grid: the defaults 6 by 3 give 18
        /// slots, and the ranges allow up to 8 by 6, which is 48 slots.
        /// </summary>
        internal static ConfigEntry<int> LodgeWidth;
        internal static ConfigEntry<int> LodgeHeight;
        /// <summary>
        /// Measured from the villager's home, not from the lodge, when a jobless villager looks for
        /// a free lodge.
        /// </summary>
        internal static ConfigEntry<float> JobSearchRadius;
        /// <summary>
        /// Measured from the lodge. Per ZoneRadius's description it only applies to a lodge with no
        /// Woodcutting Zone.
        /// </summary>
        internal static ConfigEntry<float> WorkRadius;
        /// <summary>
        /// Keeps falling trunks off buildings: a tree within this many meters of any building is
        /// skipped. With the default 12, a tree 10 meters from a wall is never cut.
        /// </summary>
        internal static ConfigEntry<float> TreeSafetyRadius;
        /// <summary>
        /// The default 1.8 seconds gives about 33 swings a minute (60 / 1.8); the floor of 0.8
        /// gives 75.
        /// </summary>
        internal static ConfigEntry<float> SwingInterval;
        /// <summary>
        /// Multiplier on the axe's chop damage. At 1 a villager hits like a player; at 0.5 it needs
        /// about twice as many blows for the same tree.
        /// </summary>
        internal static ConfigEntry<float> ChopPower;
        /// <summary>
        /// While nobody is near, one tree falls per this many seconds of daytime on the world
        /// clock; per the description, night time does not count.
        /// </summary>
        internal static ConfigEntry<float> OfflineSecondsPerTree;
        /// <summary>
        /// Caps how much absent time is caught up at once, in in-game days. At 0 nothing is caught
        /// up; at 30, up to thirty days of work can be added on return.
        /// </summary>
        internal static ConfigEntry<float> OfflineMaxDays;
        // what the woodcutter can make, as "Prefab:seconds" (optionally "Prefab:seconds@tier", the axe needed)
        internal static ConfigEntry<string> WoodProducts;
        // what the stonecutter can make at its quarry (as WoodProducts, with the pickaxe)
        internal static ConfigEntry<string> StoneProducts;
        // durability lost by a tool a villager uses, as the number of player blows it is worth
        internal static ConfigEntry<int> ToolWearPerItem;
        // woodcutting zones: marked areas the woodcutter works inside
        internal static ConfigEntry<string> ZoneRequirements;
        /// <summary>
        /// Radius of one Woodcutting Zone in meters. Once a lodge has any zone, its trees are cut
        /// only inside its zones and WorkRadius no longer bounds it.
        /// </summary>
        internal static ConfigEntry<float> ZoneRadius;
        /// <summary>
        /// How far a zone may be from the lodge it serves. A new zone joins the closest lodge
        /// within this distance, and the use key can move it to another lodge in range.
        /// </summary>
        internal static ConfigEntry<float> ZoneLinkRadius;
        // the collection point: the village storehouse
        internal static ConfigEntry<string> StorehouseRequirements;
        /// <summary>
        /// StorehouseWidth and StorehouseHeight size the storehouse grid: the defaults 8 by 4 give
        /// 32 slots, and the largest allowed, 8 by 8, gives 64.
        /// </summary>
        internal static ConfigEntry<int> StorehouseWidth;
        internal static ConfigEntry<int> StorehouseHeight;

        // stonecutting: the quarry and the pickaxe
        internal static ConfigEntry<string> QuarryRequirements;
        /// <summary>
        /// Uses the same Prefab:Amount form as the other cost entries; its default asks for 4 Wood
        /// and 2 Stone.
        /// </summary>
        internal static ConfigEntry<string> QuarryZoneRequirements;
        /// <summary>
        /// The stonecutter's counterpart of ChopPower: a multiplier on pickaxe damage, where 1
        /// matches a player.
        /// </summary>
        internal static ConfigEntry<float> MinePower;
        /// <summary>
        /// Offline pace of the stonecutter: one rock per this many seconds of working time. The
        /// default is 240, against 150 for a tree.
        /// </summary>
        internal static ConfigEntry<float> OfflineSecondsPerRock;

        // farming: the farm, the fields (scarecrows), the seed reserve and the harvest
        internal static ConfigEntry<string> FarmRequirements;
        /// <summary>
        /// Per the description, each scarecrow built with this cost becomes a field of the closest
        /// farm.
        /// </summary>
        internal static ConfigEntry<string> FieldRequirements;
        /// <summary>
        /// One value sizes both cases: the field around a scarecrow, and the ground around a farm
        /// that has no scarecrow.
        /// </summary>
        internal static ConfigEntry<float> FieldRadius;
        /// <summary>
        /// A count per kind of seed, not a total. With 30 and three kinds of seed, the farm keeps
        /// up to 90 seeds, and the rest go to the storehouse in the evening.
        /// </summary>
        internal static ConfigEntry<int> SeedReserve;
        /// <summary>
        /// A percent, unlike SeedReserve, which is a count. At 10, the farm keeps 10 of 100 carrots
        /// and the other 90 go to the storehouse.
        /// </summary>
        internal static ConfigEntry<int> KeepForSowing;
        /// <summary>
        /// Number of carried items at which the farmer walks home with the harvest, from 5 to 200.
        /// </summary>
        internal static ConfigEntry<int> HarvestCarry;

        // the stoker: a shed, the smelters and kilns it keeps fed
        internal static ConfigEntry<string> ShedRequirements;
        /// <summary>
        /// Radius around the shed within which machines are tended. At the default 20, a smelter 25
        /// meters away is out of reach.
        /// </summary>
        internal static ConfigEntry<float> StokerRadius;
        /// <summary>
        /// Comma-separated piece prefab names of smelter-like machines. A machine added by another
        /// mod needs its prefab name appended here to be tended.
        /// </summary>
        internal static ConfigEntry<string> StokerStations;
        // bonus at the trade a villager has a talent for
        internal static ConfigEntry<int> AptitudeBonus;

        // the craftsmen: the rarer workplaces
        internal static ConfigEntry<int> RecruitCostPerTalentLevel;
        /// <summary>
        /// Unlike most cost defaults, this one asks for FineWood and Resin as well as Wood.
        /// </summary>
        internal static ConfigEntry<string> HallRequirements;
        internal static ConfigEntry<float> HallRadius;
        /// <summary>
        /// Cost of the building from which both CaretakerRadius and ToolRadius are measured.
        /// </summary>
        internal static ConfigEntry<string> WorkshopRequirements;
        /// <summary>
        /// The near radius of the caretaker's upkeep: fires, torches, damaged pieces and loose
        /// items. ToolRadius sets the wider radius used for worn tools.
        /// </summary>
        internal static ConfigEntry<float> CaretakerRadius;
        /// <summary>
        /// Fuel percent at or below which a fire or torch is fed. Because the test is "at or
        /// below", a value of 0 still feeds a fire that is empty.
        /// </summary>
        internal static ConfigEntry<int> FuelBelow;
        /// <summary>
        /// Strictly below: with the default 80, a piece at 80 percent health is left alone and one
        /// at 79 is repaired.
        /// </summary>
        internal static ConfigEntry<int> RepairBelow;
        /// <summary>
        /// With 25, a tool at 24 percent durability is carried to the workshop and one at 25 stays.
        /// The same test covers armory pieces.
        /// </summary>
        internal static ConfigEntry<int> ToolRepairBelow;
        /// <summary>
        /// Radius for fetching worn tools. Its default of 100 is wider than the default
        /// CaretakerRadius of 30, but the ranges also allow it to be set smaller.
        /// </summary>
        internal static ConfigEntry<float> ToolRadius;
        // with ItemDrawers-Ymiron: the caretaker sorts what the storehouse holds into the drawers
        internal static ConfigEntry<bool> SortIntoDrawers;
        /// <summary>
        /// Measured from each storehouse, not from the workshop: only drawers within this distance
        /// of a storehouse are filled from it.
        /// </summary>
        internal static ConfigEntry<float> DrawerRadius;
        /// <summary>
        /// Master switch for pickups from the ground; CollectDelay and CollectIgnore narrow which
        /// items are taken.
        /// </summary>
        internal static ConfigEntry<bool> CollectItems;
        /// <summary>
        /// Seconds an item must lie on the ground before pickup; the range starts at 0, so pickup
        /// can be made immediate.
        /// </summary>
        internal static ConfigEntry<float> CollectDelay;
        /// <summary>
        /// Comma-separated prefab names excluded from pickup, on top of the exclusions the
        /// CollectItems description already lists.
        /// </summary>
        internal static ConfigEntry<string> CollectIgnore;

        // recruitment: the horn, wanderers, the prices
        internal static ConfigEntry<string> HornRequirements;
        /// <summary>
        /// In-game days after a hire before the horn can call again; at 0 there is no wait.
        /// </summary>
        internal static ConfigEntry<float> HornCooldownDays;
        internal static ConfigEntry<float> WandererArrivalSeconds;
        /// <summary>
        /// In-game days an unwelcomed wanderer waits at the horn, from 0.1 to 10.
        /// </summary>
        internal static ConfigEntry<float> WandererWaitDays;
        /// <summary>
        /// Radius around the horn that must hold a free bed, and with NeedsEnabled on also food in
        /// a pantry, before the horn calls anyone.
        /// </summary>
        internal static ConfigEntry<float> RecruitRadius;
        /// <summary>
        /// The price entries combine as their descriptions state: base 60, plus 30 per good trait,
        /// minus 20 per bad trait, plus 15 per talent level, never below 10. For example, one good
        /// trait, two bad traits and talent level 2 give 60 + 30 - 40 + 30 = 80.
        /// </summary>
        internal static ConfigEntry<int> RecruitBaseCost;
        internal static ConfigEntry<int> RecruitCostPerGood;
        /// <summary>
        /// Subtracted once per bad trait, so enough bad traits push the price down until
        /// RecruitMinCost stops it.
        /// </summary>
        internal static ConfigEntry<int> RecruitCostPerBad;
        /// <summary>
        /// Floor of the price. With base 60, no good traits and three bad traits, the price would
        /// be 0, and this floor lifts it back to 10.
        /// </summary>
        internal static ConfigEntry<int> RecruitMinCost;

        // needs: food, warmth and mood; the pantry and the armory
        internal static ConfigEntry<bool> NeedsEnabled;
        internal static ConfigEntry<string> PantryRequirements;
        /// <summary>
        /// Units lost per in-game day on a food bar running from 0 to 100; at 0 the bar never
        /// falls.
        /// </summary>
        internal static ConfigEntry<float> HungerPerDay;
        /// <summary>
        /// A threshold on the same bar. With HungerPerDay at 30, a full bar of 100 drops below 45
        /// after about 1.8 days ((100 - 45) / 30), and the villager goes to eat.
        /// </summary>
        internal static ConfigEntry<float> EatBelow;
        /// <summary>
        /// Turns the eaten item's health + stamina + eitr into bar points. The description's 14 for
        /// cooked meat at 0.35 matches about 40 stat points (14 / 0.35).
        /// </summary>
        internal static ConfigEntry<float> FoodValue;
        internal static ConfigEntry<string> ArmoryRequirements;

        // combat: the fights a villager takes on and the limits it respects
        internal static ConfigEntry<float> CombatDamage;
        /// <summary>
        /// The default 1.4 seconds gives about 43 blows a minute.
        /// </summary>
        internal static ConfigEntry<float> AttackInterval;
        /// <summary>
        /// A share of maximum health from 0 to 1. At 0.3 with Health 100, the villager retreats
        /// below 30 hit points; at 0, no health level is below the share, so it never retreats.
        /// </summary>
        internal static ConfigEntry<float> RetreatHealth;
        /// <summary>
        /// A multiple of the villager's own maximum health. At 4 with Health 100, enemies with more
        /// than 400 maximum health are fled from rather than fought; bosses are avoided regardless.
        /// </summary>
        internal static ConfigEntry<float> TooStrongFactor;

        /// <summary>
        /// The ConfigFile passed to Bind, kept so other code can reach the file after binding. It
        /// is null until Bind runs, and only Bind sets it.
        /// </summary>
        internal static ConfigFile File { get; private set; }

        // keys that belong to whoever is playing rather than to the shared settings
        internal static bool IsLocalOnly(ConfigDefinition definition)
        {
            // Only the key is compared and the section is ignored, so a key with one of these
            // names in any section counts as local; the C# string switch matches exactly and
            // case-sensitively.
            switch (definition.Key)
            {
                case "MarkerToggleKey":
                case "MarkersVisible":
                case "ShowOnMap":
                case "DeathPins":
                case "VerboseLog":
                    // These five keys are the only ones reported as local; any other key, Health
                    // for example, falls to the default branch and is treated as shared.
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Creates or loads each entry. It must run once before any field is read, because an
        /// unbound field is null and reading its Value would throw a NullReferenceException.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            // Assigned before any entry, so File is already set even if a later Bind call throws.
            File = cfg;
            // Each entry is keyed by section plus key: renaming either makes BepInEx treat it as a
            // new entry with its default, and a value saved under the old name goes unread. The
            // range makes BepInEx clamp the value, so 5000 in the file is read as 1000.
            Health = cfg.Bind(
                "1 - Villagers",
                "Health",
                100f,
                new ConfigDescription(
                    "Maximum health of a villager. Applies to villagers created after the change.",
                    new AcceptableValueRange<float>(10f, 1000f)));

            // Bound with a plain string description, so no range applies and any text is accepted
            // here. The default lists four outfits, and one is picked at random for each new
            // villager.
            Outfits = cfg.Bind(
                "1 - Villagers",
                "Outfits",
                "ArmorRagsChest+ArmorRagsLegs, ArmorLeatherChest+ArmorLeatherLegs, " +
                "ArmorRagsChest+ArmorLeatherLegs, ArmorLeatherChest+ArmorRagsLegs",
                "Clothes a new villager can be given, one picked at random. Outfits are " +
                "separated by commas, items of the same outfit by '+', using item prefab names (e.g. ArmorLeatherChest).");

            // Clamped to between 2 and 50 meters; a value of 80 in the file is read as 50.
            WanderRadius = cfg.Bind(
                "2 - Behaviour",
                "WanderRadius",
                8f,
                new ConfigDescription(
                    "How far (in meters) a villager strolls around its home point when it has nothing to do.",
                    new AcceptableValueRange<float>(2f, 50f)));

            // The default of 40 is five times the default WanderRadius of 8: free time reaches
            // across the village, while idle strolling stays near home.
            VillageRadius = cfg.Bind(
                "2 - Behaviour",
                "VillageRadius",
                40f,
                new ConfigDescription(
                    "In free time a villager moves around its home within this distance (meters): " +
                    "sits on chairs and benches, walks along the paths, visits fires and workbenches.",
                    new AcceptableValueRange<float>(5f, 150f)));

            // Bool entries use the plain description overload, since no range is needed.
            ShowOnMap = cfg.Bind(
                "2 - Behaviour",
                "ShowOnMap",
                true,
                "Show the villagers (with their name) on the map and minimap.");

            DeathPins = cfg.Bind(
                "2 - Behaviour",
                "DeathPins",
                true,
                "When a villager dies, mark the place on the map with a death pin (kept until you remove it), so what it carried can be picked up.");

            UnstuckTeleport = cfg.Bind(
                "2 - Behaviour",
                "UnstuckTeleport",
                true,
                "A villager that finds no way to where it has to go for a while (walled in, or blocked by something the game's pathfinding cannot handle) appears there directly, instead of standing still.");

            VerboseLog = cfg.Bind(
                "2 - Behaviour",
                "VerboseLog",
                false,
                "Write what every villager does (state changes, errands, paths, meals...) to the BepInEx log and console. Useful to report a problem; off, only warnings and the main events are written.");

            // The wait before the jump that UnstuckTeleport allows, clamped to between 5 and 300
            // seconds.
            UnstuckTeleportDelay = cfg.Bind(
                "2 - Behaviour",
                "UnstuckTeleportDelay",
                30f,
                new ConfigDescription(
                    "Seconds without a way before the villager appears at its destination.",
                    new AcceptableValueRange<float>(5f, 300f)));

            // Per its description, the cost is read when the world loads, so a change made while a
            // world is loaded takes effect on the next load.
            MarkerRequirements = cfg.Bind(
                "2 - Behaviour",
                "MarkerRequirements",
                "Wood:1",
                "Cost of the Villager Path Marker, as Prefab:Amount separated by commas. Applied when the world loads.");

            // The default is F8 alone, with no modifier keys.
            MarkerToggleKey = cfg.Bind(
                "2 - Behaviour",
                "MarkerToggleKey",
                new KeyboardShortcut(KeyCode.F8),
                "Key that hides or shows the path markers. Hidden markers still guide the villagers; " +
                "with the hammer in hand their links stay visible, so they can still be edited.");

            MarkersVisible = cfg.Bind(
                "2 - Behaviour",
                "MarkersVisible",
                true,
                "Whether the path marker discs are shown (changed by MarkerToggleKey).");

            // Must come after MarkersVisible is bound: placed earlier, the field would still be
            // null and this line would throw. The handler then runs whenever the entry's value
            // changes.
            MarkersVisible.SettingChanged += delegate { PathMarker.ApplyVisibility(); };

            MarkerLinkDistance = cfg.Bind(
                "2 - Behaviour",
                "MarkerLinkDistance",
                15f,
                new ConfigDescription(
                    "Path markers farther apart than this (meters) are not joined, even in sight of each other.",
                    new AcceptableValueRange<float>(4f, 40f)));

            WanderInterval = cfg.Bind(
                "2 - Behaviour",
                "WanderInterval",
                8f,
                new ConfigDescription(
                    "Seconds a villager waits before picking a new spot to stroll to.",
                    new AcceptableValueRange<float>(1f, 60f)));

            ThreatRadius = cfg.Bind(
                "3 - Safety",
                "ThreatRadius",
                12f,
                new ConfigDescription(
                    "A villager runs away from hostile creatures closer than this (meters). " +
                    "Creatures already chasing it are always avoided.",
                    new AcceptableValueRange<float>(0f, 50f)));

            FleeDistance = cfg.Bind(
                "3 - Safety",
                "FleeDistance",
                20f,
                new ConfigDescription(
                    "How far (in meters) a villager runs each time it flees.",
                    new AcceptableValueRange<float>(5f, 60f)));

            // Measured from home, not from the villager; spawn-point beds claimed by a player are
            // excluded, per the description.
            BedSearchRadius = cfg.Bind(
                "4 - Home",
                "BedSearchRadius",
                30f,
                new ConfigDescription(
                    "A villager without a bed takes the closest free bed within this distance (meters) of its home. " +
                    "Beds claimed by a player (spawn point) are never taken.",
                    new AcceptableValueRange<float>(5f, 100f)));

            FireSearchRadius = cfg.Bind(
                "4 - Home",
                "FireSearchRadius",
                25f,
                new ConfigDescription(
                    "At night a villager without a bed sits by a burning fire within this distance (meters) of its home.",
                    new AcceptableValueRange<float>(5f, 100f)));

            // The default reads as 20 Wood and 6 Stone, with pairs separated by commas and each
            // amount after a colon.
            LodgeRequirements = cfg.Bind(
                "5 - Woodcutter",
                "LodgeRequirements",
                "Wood:20,Stone:6",
                "Cost of the Woodcutter's Lodge, as Prefab:Amount separated by commas. Applied when the world loads.");

            LodgeWidth = cfg.Bind(
                "5 - Woodcutter",
                "LodgeWidth",
                6,
                new ConfigDescription(
                    "Columns of the lodge storage. Applied when the world loads.",
                    new AcceptableValueRange<int>(2, 8)));

            LodgeHeight = cfg.Bind(
                "5 - Woodcutter",
                "LodgeHeight",
                3,
                new ConfigDescription(
                    "Rows of the lodge storage. Applied when the world loads.",
                    new AcceptableValueRange<int>(1, 6)));

            JobSearchRadius = cfg.Bind(
                "5 - Woodcutter",
                "JobSearchRadius",
                100f,
                new ConfigDescription(
                    "A villager without a job takes a free lodge within this distance (meters) of its home.",
                    new AcceptableValueRange<float>(5f, 150f)));

            WorkRadius = cfg.Bind(
                "5 - Woodcutter",
                "WorkRadius",
                40f,
                new ConfigDescription(
                    "The woodcutter cuts trees within this distance (meters) of its lodge.",
                    new AcceptableValueRange<float>(10f, 100f)));

            TreeSafetyRadius = cfg.Bind(
                "5 - Woodcutter",
                "TreeSafetyRadius",
                12f,
                new ConfigDescription(
                    "Trees closer than this (meters) to any building are never cut, so a falling trunk cannot damage the base.",
                    new AcceptableValueRange<float>(4f, 40f)));

            SwingInterval = cfg.Bind(
                "5 - Woodcutter",
                "SwingInterval",
                1.8f,
                new ConfigDescription(
                    "Seconds between two axe swings.",
                    new AcceptableValueRange<float>(0.8f, 10f)));

            ChopPower = cfg.Bind(
                "5 - Woodcutter",
                "ChopPower",
                1f,
                new ConfigDescription(
                    "Multiplier of the axe's chop damage for villagers (1 = same as a player).",
                    new AcceptableValueRange<float>(0.1f, 10f)));

            OfflineSecondsPerTree = cfg.Bind(
                "5 - Woodcutter",
                "OfflineSecondsPerTree",
                150f,
                new ConfigDescription(
                    "While nobody is around, a woodcutter fells one tree every this many seconds of working time (the day part of the world clock).",
                    new AcceptableValueRange<float>(20f, 3600f)));

            OfflineMaxDays = cfg.Bind(
                "5 - Woodcutter",
                "OfflineMaxDays",
                1f,
                new ConfigDescription(
                    "At most this many in-game days of work are caught up when you come back.",
                    new AcceptableValueRange<float>(0f, 30f)));

            // Each comma-separated product is Item:Seconds with an optional @Tier. FineWood:90@2
            // means 90 seconds of work per piece with an axe of tier 2 required; without @Tier,
            // the tier is the one the game asks for the trees that give the item.
            WoodProducts = cfg.Bind(
                "5 - Woodcutter",
                "WoodProducts",
                "Wood:30, RoundLog:60, FineWood:90, ElderBark:120, YggdrasilWood:180, Blackwood:240, Frostwood:300",
                "What the woodcutter can make at its lodge, as Item:Seconds separated by commas: the seconds of " +
                "work for one piece (at full strength; hunger, cold, unhappiness and traits change it). The players " +
                "choose one in the work panel (Shift + use on the lodge). Each needs the axe the game asks to cut the " +
                "trees that give it; write @Tier after an item to set it yourself (e.g. FineWood:90@2).");

            // From 0 to 50 player blows per piece made; at 0, villager work does not wear the
            // tool.
            ToolWearPerItem = cfg.Bind(
                "5 - Woodcutter",
                "ToolWearPerItem",
                3,
                new ConfigDescription(
                    "Each piece made wears the axe or pickaxe as this many blows of a player.",
                    new AcceptableValueRange<int>(0, 50)));

            // Although its field sits among the woodcutter fields, it is bound under 7 -
            // Stonecutter, and that section decides where it appears in the file.
            StoneProducts = cfg.Bind(
                "7 - Stonecutter",
                "StoneProducts",
                "Stone:30, Flint:45, Obsidian:120, BlackMarble:180, Grausten:240, Ice:300",
                "What the stonecutter can make at its quarry (as WoodProducts, with the pickaxe the game asks to break the rocks that give each item).");

            ZoneRequirements = cfg.Bind(
                "5 - Woodcutter",
                "ZoneRequirements",
                "Wood:6",
                "Cost of the Woodcutting Zone banner, as Prefab:Amount separated by commas. Applied when the world loads.");

            ZoneRadius = cfg.Bind(
                "5 - Woodcutter",
                "ZoneRadius",
                20f,
                new ConfigDescription(
                    "Radius (meters) of a Woodcutting Zone. A lodge with zones has its trees cut only inside them; " +
                    "a lodge without zones has them cut within WorkRadius of itself.",
                    new AcceptableValueRange<float>(5f, 60f)));

            ZoneLinkRadius = cfg.Bind(
                "5 - Woodcutter",
                "ZoneLinkRadius",
                120f,
                new ConfigDescription(
                    "A Woodcutting Zone works for a Woodcutter's Lodge within this distance (meters): the closest one " +
                    "when it is built, another one in range with the use key.",
                    new AcceptableValueRange<float>(10f, 300f)));

            StorehouseRequirements = cfg.Bind(
                "5 - Woodcutter",
                "StorehouseRequirements",
                "Wood:30,Stone:10",
                "Cost of the Village Storehouse (collection point), as Prefab:Amount separated by commas. Applied when the world loads.");

            StorehouseWidth = cfg.Bind(
                "5 - Woodcutter",
                "StorehouseWidth",
                8,
                new ConfigDescription(
                    "Columns of the storehouse storage. Applied when the world loads.",
                    new AcceptableValueRange<int>(2, 8)));

            StorehouseHeight = cfg.Bind(
                "5 - Woodcutter",
                "StorehouseHeight",
                4,
                new ConfigDescription(
                    "Rows of the storehouse storage. Applied when the world loads.",
                    new AcceptableValueRange<int>(1, 8)));

            QuarryRequirements = cfg.Bind(
                "7 - Stonecutter",
                "QuarryRequirements",
                "Wood:15,Stone:15",
                "Cost of the Stonecutter's Quarry, as Prefab:Amount separated by commas. Applied when the world loads.");

            // The description leaves out the Prefab:Amount wording, but the default uses the same
            // form as the other cost entries.
            QuarryZoneRequirements = cfg.Bind(
                "7 - Stonecutter",
                "QuarryZoneRequirements",
                "Wood:4,Stone:2",
                "Cost of the Quarry Zone banner. Applied when the world loads.");

            MinePower = cfg.Bind(
                "7 - Stonecutter",
                "MinePower",
                1f,
                new ConfigDescription(
                    "Multiplier of the pickaxe's damage for villagers (1 = same as a player).",
                    new AcceptableValueRange<float>(0.1f, 10f)));

            OfflineSecondsPerRock = cfg.Bind(
                "7 - Stonecutter",
                "OfflineSecondsPerRock",
                240f,
                new ConfigDescription(
                    "While nobody is around, a stonecutter breaks one rock every this many seconds of working time.",
                    new AcceptableValueRange<float>(20f, 3600f)));

            FarmRequirements = cfg.Bind(
                "10 - Farmer",
                "FarmRequirements",
                "Wood:20,Stone:4",
                "Cost of the Village Farm, as Prefab:Amount separated by commas. Applied when the world loads.");

            FieldRequirements = cfg.Bind(
                "10 - Farmer",
                "FieldRequirements",
                "Wood:4",
                "Cost of the Field Scarecrow (a field of the closest farm). Applied when the world loads.");

            FieldRadius = cfg.Bind(
                "10 - Farmer",
                "FieldRadius",
                10f,
                new ConfigDescription(
                    "Radius (meters) of a field around its scarecrow. A farm without scarecrows tends the tilled ground " +
                    "within this distance of itself.",
                    new AcceptableValueRange<float>(3f, 40f)));

            // A count from 0 to 500 for each kind of seed.
            SeedReserve = cfg.Bind(
                "10 - Farmer",
                "SeedReserve",
                30,
                new ConfigDescription(
                    "Of each kind of seed (carrot, turnip, onion seeds...), the farmer keeps this many in the farm; " +
                    "the rest goes to the storehouse in the evening.",
                    new AcceptableValueRange<int>(0, 500)));

            KeepForSowing = cfg.Bind(
                "10 - Farmer",
                "KeepForSowing",
                10,
                new ConfigDescription(
                    "Percent of the finished goods (carrots, turnips, onions, barley, flax...) the farmer keeps in the " +
                    "farm to sow again; the rest goes to the storehouse in the evening.",
                    new AcceptableValueRange<int>(0, 100)));

            HarvestCarry = cfg.Bind(
                "10 - Farmer",
                "HarvestCarry",
                30,
                new ConfigDescription(
                    "The farmer brings the harvest home once it carries this many items.",
                    new AcceptableValueRange<int>(5, 200)));

            ShedRequirements = cfg.Bind(
                "11 - Stoker",
                "ShedRequirements",
                "Wood:20,Stone:10",
                "Cost of the Stoker's Shed, as Prefab:Amount separated by commas. Applied when the world loads.");

            StokerRadius = cfg.Bind(
                "11 - Stoker",
                "StokerRadius",
                20f,
                new ConfigDescription(
                    "The stoker tends the machines within this distance (meters) of its shed.",
                    new AcceptableValueRange<float>(5f, 60f)));

            StokerStations = cfg.Bind(
                "11 - Stoker",
                "StokerStations",
                "smelter, blastfurnace, charcoal_kiln, eitrrefinery",
                "The machines the stoker tends, as piece prefab names separated by commas (any machine of the " +
                "smelter kind: it loads what they work on and their fuel, and collects what they make).");

            // Bound under 1 - Villagers although declared among the stoker fields. With 25, a
            // villager works 25 percent faster per talent level at its trade, so two levels give
            // 50 percent.
            AptitudeBonus = cfg.Bind(
                "1 - Villagers",
                "AptitudeBonus",
                25,
                new ConfigDescription(
                    "Each villager has a talent for one trade (novice, skilled or master): at that trade it works " +
                    "this many percent faster per level.",
                    new AcceptableValueRange<int>(0, 200)));

            // Declared with the craftsmen but bound under 9 - Recruitment, next to the other price
            // entries.
            RecruitCostPerTalentLevel = cfg.Bind(
                "9 - Recruitment",
                "RecruitCostPerTalentLevel",
                15,
                new ConfigDescription(
                    "Coins added to a newcomer's price for each level of its talent.",
                    new AcceptableValueRange<int>(0, 10000)));

            HallRequirements = cfg.Bind(
                "13 - Village Hall",
                "HallRequirements",
                "Wood:20,FineWood:6,Resin:4",
                "Cost of the Village Hall, as Prefab:Amount separated by commas. Applied when the world loads.");

            HallRadius = cfg.Bind(
                "13 - Village Hall",
                "HallRadius",
                100f,
                new ConfigDescription(
                    "The Village Hall lists the villagers and workplaces within this distance (meters).",
                    new AcceptableValueRange<float>(20f, 300f)));

            WorkshopRequirements = cfg.Bind(
                "12 - Caretaker",
                "WorkshopRequirements",
                "Wood:20,Stone:10,Resin:5",
                "Cost of the Caretaker's Workshop, as Prefab:Amount separated by commas. Applied when the world loads.");

            CaretakerRadius = cfg.Bind(
                "12 - Caretaker",
                "CaretakerRadius",
                30f,
                new ConfigDescription(
                    "The caretaker looks after the base within this distance (meters) of its workshop: fires and torches, " +
                    "damaged pieces, the tools of the workplaces, things lying around.",
                    new AcceptableValueRange<float>(5f, 80f)));

            FuelBelow = cfg.Bind(
                "12 - Caretaker",
                "FuelBelow",
                50,
                new ConfigDescription(
                    "A fire or torch is fed when its fuel is at or below this percent (with fuel from the workshop).",
                    new AcceptableValueRange<int>(0, 100)));

            RepairBelow = cfg.Bind(
                "12 - Caretaker",
                "RepairBelow",
                80,
                new ConfigDescription(
                    "A piece of the base is repaired when its health is below this percent.",
                    new AcceptableValueRange<int>(1, 100)));

            ToolRepairBelow = cfg.Bind(
                "12 - Caretaker",
                "ToolRepairBelow",
                25,
                new ConfigDescription(
                    "A tool in a workplace (or a piece in the armory) is taken to the workshop and repaired when its " +
                    "durability is below this percent.",
                    new AcceptableValueRange<int>(1, 100)));

            ToolRadius = cfg.Bind(
                "12 - Caretaker",
                "ToolRadius",
                100f,
                new ConfigDescription(
                    "Worn tools are fetched from the workplaces and armories within this distance (meters) of the " +
                    "workshop: the whole village, wider than CaretakerRadius.",
                    new AcceptableValueRange<float>(5f, 300f)));

            SortIntoDrawers = cfg.Bind(
                "12 - Caretaker",
                "SortIntoDrawers",
                true,
                "With ItemDrawers-Ymiron installed: in the evening, after the others have brought their work in, the " +
                "caretaker moves what the storehouse holds into the drawers' compartments already set to those items.");

            DrawerRadius = cfg.Bind(
                "12 - Caretaker",
                "DrawerRadius",
                40f,
                new ConfigDescription(
                    "The drawers filled from a storehouse are the ones within this distance (meters) of it.",
                    new AcceptableValueRange<float>(5f, 150f)));

            CollectItems = cfg.Bind(
                "12 - Caretaker",
                "CollectItems",
                true,
                "The caretaker brings the things lying on the ground around the workshop to the storehouse " +
                "(never weapons or armor, food near tamed animals, or what lies next to a storehouse).");

            CollectDelay = cfg.Bind(
                "12 - Caretaker",
                "CollectDelay",
                120f,
                new ConfigDescription(
                    "Seconds a thing must lie on the ground before the caretaker picks it up.",
                    new AcceptableValueRange<float>(0f, 3600f)));

            CollectIgnore = cfg.Bind(
                "12 - Caretaker",
                "CollectIgnore",
                "",
                "Items the caretaker never picks up, as prefab names separated by commas (e.g. \"Coins, DragonEgg\").");

            HornRequirements = cfg.Bind(
                "9 - Recruitment",
                "HornRequirements",
                "FineWood:10,DeerHide:2",
                "Cost of the Village Horn, as Prefab:Amount separated by commas. Applied when the world loads.");

            HornCooldownDays = cfg.Bind(
                "9 - Recruitment",
                "HornCooldownDays",
                1f,
                new ConfigDescription(
                    "In-game days after a hire before the horn can call again (new candidates also come each day).",
                    new AcceptableValueRange<float>(0f, 10f)));

            WandererArrivalSeconds = cfg.Bind(
                "9 - Recruitment",
                "WandererArrivalSeconds",
                40f,
                new ConfigDescription(
                    "Seconds after a hire before the newcomer appears by the horn.",
                    new AcceptableValueRange<float>(5f, 600f)));

            WandererWaitDays = cfg.Bind(
                "9 - Recruitment",
                "WandererWaitDays",
                1f,
                new ConfigDescription(
                    "In-game days a wanderer waits at the horn to be welcomed before leaving.",
                    new AcceptableValueRange<float>(0.1f, 10f)));

            RecruitBaseCost = cfg.Bind(
                "9 - Recruitment",
                "RecruitBaseCost",
                60,
                new ConfigDescription(
                    "Coins asked by a newcomer at the horn, before its traits are counted.",
                    new AcceptableValueRange<int>(0, 10000)));

            RecruitCostPerGood = cfg.Bind(
                "9 - Recruitment",
                "RecruitCostPerGood",
                30,
                new ConfigDescription(
                    "Coins added to the price for each good trait.",
                    new AcceptableValueRange<int>(0, 10000)));

            RecruitCostPerBad = cfg.Bind(
                "9 - Recruitment",
                "RecruitCostPerBad",
                20,
                new ConfigDescription(
                    "Coins taken off the price for each bad trait.",
                    new AcceptableValueRange<int>(0, 10000)));

            RecruitMinCost = cfg.Bind(
                "9 - Recruitment",
                "RecruitMinCost",
                10,
                new ConfigDescription(
                    "The lowest price a newcomer asks.",
                    new AcceptableValueRange<int>(0, 10000)));

            RecruitRadius = cfg.Bind(
                "9 - Recruitment",
                "RecruitRadius",
                40f,
                new ConfigDescription(
                    "The horn calls someone only with a free bed (and, with needs on, food in a pantry) within this distance (meters).",
                    new AcceptableValueRange<float>(10f, 150f)));

            // Per its description, turning this off makes villagers always work at full speed; the
            // other needs entries are still bound either way.
            NeedsEnabled = cfg.Bind(
                "8 - Needs",
                "NeedsEnabled",
                true,
                "Villagers get hungry, cold and unhappy, and work slower then. Off: they always work at full speed.");

            PantryRequirements = cfg.Bind(
                "8 - Needs",
                "PantryRequirements",
                "Wood:20,FineWood:4",
                "Cost of the Village Pantry (the villagers' food store), as Prefab:Amount separated by commas. Applied when the world loads.");

            HungerPerDay = cfg.Bind(
                "8 - Needs",
                "HungerPerDay",
                30f,
                new ConfigDescription(
                    "How much of its food bar (0-100) a villager uses up in one in-game day. Halve it to halve what the villagers eat.",
                    new AcceptableValueRange<float>(0f, 300f)));

            EatBelow = cfg.Bind(
                "8 - Needs",
                "EatBelow",
                45f,
                new ConfigDescription(
                    "A villager goes to eat at the pantry when its food bar is below this.",
                    new AcceptableValueRange<float>(5f, 95f)));

            // Clamped to between 0.05 and 2 bar points per stat point.
            FoodValue = cfg.Bind(
                "8 - Needs",
                "FoodValue",
                0.35f,
                new ConfigDescription(
                    "Food bar gained per point of the eaten item's health + stamina + eitr (cooked meat about 14, " +
                    "bread about 32, serpent stew about 56).",
                    new AcceptableValueRange<float>(0.05f, 2f)));

            ArmoryRequirements = cfg.Bind(
                "6 - Defense",
                "ArmoryRequirements",
                "Wood:20,Stone:6",
                "Cost of the Village Armory, as Prefab:Amount separated by commas. Applied when the world loads.");

            CombatDamage = cfg.Bind(
                "6 - Defense",
                "CombatDamage",
                1f,
                new ConfigDescription(
                    "Multiplier of the weapon's damage when a villager hits a monster (1 = same as a player).",
                    new AcceptableValueRange<float>(0.1f, 10f)));

            AttackInterval = cfg.Bind(
                "6 - Defense",
                "AttackInterval",
                1.4f,
                new ConfigDescription(
                    "Seconds between two blows of a fighting villager.",
                    new AcceptableValueRange<float>(0.5f, 10f)));

            // Read as a share of maximum health, not as hit points, hence the 0 to 1 range.
            RetreatHealth = cfg.Bind(
                "6 - Defense",
                "RetreatHealth",
                0.3f,
                new ConfigDescription(
                    "Below this share of its health a villager stops fighting and runs home.",
                    new AcceptableValueRange<float>(0f, 1f)));

            TooStrongFactor = cfg.Bind(
                "6 - Defense",
                "TooStrongFactor",
                4f,
                new ConfigDescription(
                    "A villager runs from enemies with more than this many times its own maximum health (trolls and the " +
                    "like) instead of fighting them. Bosses are always avoided.",
                    new AcceptableValueRange<float>(1f, 100f)));
        }
    }
}
