/*
 * Declares each village building as a ChestPiece and drives them as one group. Every piece gets a
 * prefab name, a shown name, a description, a name string passed on to ChestPiece, delegates for
 * its build requirements and its width and height, a setup delegate that adds its behaviour
 * component and builds its model on the prefab, and three flags. Rebuild first releases the models
 * ModelKit created, then rebuilds every piece against the given scene, then tries to finalize
 * them. TryFinalize and RenderIcons can also be called alone and walk the same list in the same
 * order.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace Villagers
{
    /// <summary>
    /// Holds the pieces as static readonly fields, shared by every caller; the methods below reach
    /// them only through All.
    /// </summary>
    internal static class VillagePieces
    {
        // The small wooden chest used as the base model for the workplaces:
        // the models themselves are added on top of it.
        internal const string ChestPrefabName = "piece_chest_wood";

        /// <summary>
        /// Rebuild is the full cycle for the given scene. ModelKit releases what it created before
        /// any piece builds again, so that release cannot discard models made in this pass.
        /// </summary>
        internal static void Rebuild(ZNetScene scene)
        {
            Villagers.Visuals.ModelKit.ReleaseCreated();
            foreach (ChestPiece c in All) c.Rebuild(scene);
            // Finalizing starts only after every piece has rebuilt, since it is a separate loop
            // over All rather than a step inside the loop above.
            TryFinalize();
        }

        /// <summary>
        /// Asks each piece to finalize; no result is checked here, so whether a piece actually
        /// finished is left to ChestPiece itself.
        /// </summary>
        internal static void TryFinalize()
        {
            foreach (ChestPiece c in All) c.TryFinalize();
        }

        /// <summary>
        /// Renders an icon for every piece in the order of All; Rebuild does not call this, so a
        /// caller must invoke it on its own.
        /// </summary>
        internal static void RenderIcons()
        {
            foreach (ChestPiece c in All) c.RenderIcon();
        }

        /// <summary>
        /// The first argument is the prefab name, which the next pieces pass as their fourth
        /// argument; the lodge passes the chest instead. Requirements, width and height are
        /// lambdas, so ModConfig is read each time ChestPiece calls them, not once when this field
        /// is set.
        /// </summary>
        internal static readonly ChestPiece Lodge = new ChestPiece(
            "WoodcutterLodge_Velsavik",
            "Woodcutter's Lodge",
            "Give a villager this job (its panel or the Village Hall): it works here as a woodcutter, splitting wood at the chopping block inside the base. Put an axe inside: a better axe adds finer woods. The wood is stored here.",
            ChestPrefabName,
            () => ModConfig.LodgeRequirements, () => ModConfig.LodgeWidth.Value, () => ModConfig.LodgeHeight.Value,
            delegate(ZNetScene scene, GameObject prefab)
            {
                // The job kind stored on the Workplace is what tells the lodge apart from the
                // quarry, farm, shed and workshop, which all add the same component.
                prefab.AddComponent<Workplace>().m_kind = JobKind.Woodcutter;
                Visuals.CampModel.Build(scene, prefab);
            },
            false, true, true);

        /// <summary>
        /// Zones are fixed at 1 by 1 instead of reading the lodge size settings; the fourth
        /// argument names the lodge.
        /// </summary>
        internal static readonly ChestPiece Zone = new ChestPiece(
            "WoodcuttingZone_Velsavik",
            "Woodcutting Zone",
            "A banner that marks where the woodcutters of the closest Woodcutter's Lodge cut trees. A lodge with zones has its trees cut only inside them. The wood is still brought back to the lodge.",
            "WoodcutterLodge_Velsavik",
            () => ModConfig.ZoneRequirements, () => 1, () => 1,
            delegate(ZNetScene scene, GameObject prefab)
            {
                // Not a crafting station: the woodcutter's panel must not open
                // when you point at a banner and press E.
                prefab.GetComponent<Piece>().m_craftingStation = null;
                Visuals.ZoneModel.Build(scene, prefab, false);
                // The same WoodcuttingZone component also serves the quarry zone and the field
                // scarecrow; only m_kind differs, Woodcutter here.
                prefab.AddComponent<WoodcuttingZone>().m_kind = JobKind.Woodcutter;
            },
            false, false, false);

        /// <summary>
        /// Shares the lodge's width and height settings, as do the farm, shed and workshop. Its
        /// fourth argument names the lodge, not the zone listed just before it.
        /// </summary>
        internal static readonly ChestPiece Quarry = new ChestPiece(
            "StonecutterQuarry_Velsavik",
            "Stonecutter's Quarry",
            "Give a villager this job (its panel or the Village Hall): it works here as a stonecutter, cutting stone from the boulder inside the base. Put a pickaxe inside: the stone is stored here.",
            "WoodcutterLodge_Velsavik",
            () => ModConfig.QuarryRequirements, () => ModConfig.LodgeWidth.Value, () => ModConfig.LodgeHeight.Value,
            delegate(ZNetScene scene, GameObject prefab)
            {
                prefab.AddComponent<Workplace>().m_kind = JobKind.Stonecutter;
                Visuals.QuarryModel.Build(scene, prefab);
            },
            true, true, true);

        internal static readonly ChestPiece QuarryZone = new ChestPiece(
            "QuarryZone_Velsavik",
            "Quarry Zone",
            "A banner that marks where the stonecutters of the closest Stonecutter's Quarry mine. A quarry with zones has its rocks mined only inside them. Stone and ore are still brought back to the quarry.",
            "StonecutterQuarry_Velsavik",
            () => ModConfig.QuarryZoneRequirements, () => 1, () => 1,
            delegate(ZNetScene scene, GameObject prefab)
            {
                // Same reason as on the woodcutting zone: with no crafting station, pressing E on
                // this banner opens no panel.
                prefab.GetComponent<Piece>().m_craftingStation = null;
                Visuals.QuarryZoneModel.Build(scene, prefab);
                // Stonecutter kind on the shared zone component, so this banner belongs to
                // quarries rather than lodges.
                prefab.AddComponent<WoodcuttingZone>().m_kind = JobKind.Stonecutter;
            },
            false, false, false);

        internal static readonly ChestPiece Farm = new ChestPiece(
            "VillageFarm_Velsavik",
            "Village Farm",
            "Give a villager this job (its panel or the Village Hall): it works here as a farmer. Till the ground with the cultivator: the farmer picks what is ripe, sows it again where it grew and fills the empty tilled ground with the seeds you put inside. Put a cultivator inside to let it sow. The harvest goes to the storehouse in the evening.",
            "StonecutterQuarry_Velsavik",
            () => ModConfig.FarmRequirements, () => ModConfig.LodgeWidth.Value, () => ModConfig.LodgeHeight.Value,
            delegate(ZNetScene scene, GameObject prefab)
            {
                // Farmer kind on the shared Workplace component; the field scarecrow below uses
                // the same kind on its zone component.
                prefab.AddComponent<Workplace>().m_kind = JobKind.Farmer;
                Visuals.FarmModel.Build(scene, prefab);
            },
            true, true, true);

        internal static readonly ChestPiece Field = new ChestPiece(
            "FieldZone_Velsavik",
            "Field Scarecrow",
            "Marks a field of the closest Village Farm: build it on tilled ground and its farmer tends that tilled patch, up to the paths and the grass around it. A farm with scarecrows works only in their fields.",
            "VillageFarm_Velsavik",
            () => ModConfig.FieldRequirements, () => 1, () => 1,
            delegate(ZNetScene scene, GameObject prefab)
            {
                // Cleared for the same reason as on the zone banners: no panel on E.
                prefab.GetComponent<Piece>().m_craftingStation = null;
                // Only on tilled ground.
                prefab.GetComponent<Piece>().m_cultivatedGroundOnly = true;
                Visuals.ScarecrowModel.Build(scene, prefab);
                // Farmer kind on the shared zone component, pairing this scarecrow with farms.
                prefab.AddComponent<WoodcuttingZone>().m_kind = JobKind.Farmer;
            },
            false, false, true);

        internal static readonly ChestPiece Shed = new ChestPiece(
            "StokerShed_Velsavik",
            "Stoker's Shed",
            "Give a villager this job (its panel or the Village Hall): it works here as a stoker. It tends the smelters, blast furnaces, charcoal kilns and eitr refineries around the shed: put ore, coal, wood... inside and it feeds them, keeps their fuel up and brings back what they make. In the evening the finished pieces go to the storehouse.",
            "FieldZone_Velsavik",
            () => ModConfig.ShedRequirements, () => ModConfig.LodgeWidth.Value, () => ModConfig.LodgeHeight.Value,
            delegate(ZNetScene scene, GameObject prefab)
            {
                // Stoker kind on the shared Workplace component, the only thing that separates
                // this building's role from the other workplaces here.
                prefab.AddComponent<Workplace>().m_kind = JobKind.Stoker;
                Visuals.StokerModel.Build(scene, prefab);
            },
            true, true, true);

        internal static readonly ChestPiece Workshop = new ChestPiece(
            "CaretakerWorkshop_Velsavik",
            "Caretaker's Workshop",
            "Give a villager this job (its panel or the Village Hall): it works here as a caretaker. It looks after the base around the workshop: it feeds the fires and torches with the fuel you put inside (wood, resin...), repairs damaged pieces, takes the worn tools of the other workplaces to repair them and brings them back, and carries what lies on the ground to the storehouse. Gear put inside is repaired too.",
            "StokerShed_Velsavik",
            () => ModConfig.WorkshopRequirements, () => ModConfig.LodgeWidth.Value, () => ModConfig.LodgeHeight.Value,
            delegate(ZNetScene scene, GameObject prefab)
            {
                // Caretaker kind on the shared Workplace component.
                prefab.AddComponent<Workplace>().m_kind = JobKind.Caretaker;
                Visuals.WorkshopModel.Build(scene, prefab);
            },
            true, true, true);

        internal static readonly ChestPiece Marker = new ChestPiece(
            "VillagePathMarker_Velsavik",
            "Villager Path Marker",
            "Shows villagers the way where they cannot find it by themselves. Put one in each doorway and at the corners of corridors, each in sight of the next: a villager with no other way walks from marker to marker.",
            "CaretakerWorkshop_Velsavik",
            () => ModConfig.MarkerRequirements, () => 1, () => 1,
            delegate(ZNetScene scene, GameObject prefab)
            {
                // Not a crafting station: no panel must open
                // when you point at the banner and press E.
                prefab.GetComponent<Piece>().m_craftingStation = null;
                Visuals.MarkerModel.Build(scene, prefab);
                // PathMarker is added after the model is built, the same order the horn and hall
                // use.
                prefab.AddComponent<PathMarker>();
            },
            false, false, true);

        /// <summary>
        /// Armory and pantry use a fixed 6 by 3 size instead of a config value, while the
        /// storehouse reads its own StorehouseWidth and StorehouseHeight settings.
        /// </summary>
        internal static readonly ChestPiece Armory = new ChestPiece(
            "VillageArmory_Velsavik",
            "Village Armory",
            "Weapons, shields and armor for the villagers. Each villager comes to take the best pieces it can use and brings back what it replaces. What a villager carries is dropped where it falls.",
            "VillagePathMarker_Velsavik",
            () => ModConfig.ArmoryRequirements, () => 6, () => 3,
            delegate(ZNetScene scene, GameObject prefab)
            {
                prefab.AddComponent<Armory>();
                Visuals.ArmoryModel.Build(scene, prefab);
            },
            true, true, true);

        internal static readonly ChestPiece Storehouse = new ChestPiece(
            "VillageStorehouse_Velsavik",
            "Village Storehouse",
            "The collection point of the village: in the evening the villagers bring here what they produced during the day. When it is full, they leave the rest on the ground next to it.",
            "VillageArmory_Velsavik",
            () => ModConfig.StorehouseRequirements, () => ModConfig.StorehouseWidth.Value, () => ModConfig.StorehouseHeight.Value,
            delegate(ZNetScene scene, GameObject prefab)
            {
                // Storehouse is added before the model and StorehouseProps after it; this is the
                // only piece with a component on each side of its model build.
                prefab.AddComponent<Storehouse>();
                Visuals.StorehouseModel.Build(scene, prefab);
                prefab.AddComponent<StorehouseProps>();
            },
            true, true, true);

        internal static readonly ChestPiece Pantry = new ChestPiece(
            "VillagePantry_Velsavik",
            "Village Pantry",
            "The villagers' food store: they eat only from here, the humblest food first. Put inside any food players can eat. Fed villagers work at full speed and keep their spirits up.",
            "VillageStorehouse_Velsavik",
            () => ModConfig.PantryRequirements, () => 6, () => 3,
            delegate(ZNetScene scene, GameObject prefab)
            {
                // The component is added before the model here, as on the workplaces, the armory
                // and the storehouse.
                prefab.AddComponent<Pantry>();
                Visuals.PantryModel.Build(scene, prefab);
            },
            true, true, true);

        /// <summary>
        /// Horn and hall are 1 by 1 and end with false, false, true, the same flags as the field
        /// and the marker.
        /// </summary>
        internal static readonly ChestPiece Horn = new ChestPiece(
            "VillageHorn_Velsavik",
            "Village Horn",
            "Blow it to call a newcomer to the village. Someone answers only if there is a free bed near the horn and food in the pantry. The wanderer waits at the horn: meet them to welcome them or send them away.",
            "VillagePantry_Velsavik",
            () => ModConfig.HornRequirements, () => 1, () => 1,
            delegate(ZNetScene scene, GameObject prefab)
            {
                Visuals.HornModel.Build(scene, prefab);
                prefab.AddComponent<VillageHorn>();
            },
            false, false, true);

        internal static readonly ChestPiece Hall = new ChestPiece(
            "VillageHall_Velsavik",
            "Village Hall",
            "Where the village is run from. Use it to see every villager (talent, job, health and needs) and give each one its job, and how the base is doing: beds, food, storehouse, workplaces and upkeep.",
            "VillageHorn_Velsavik",
            () => ModConfig.HallRequirements, () => 1, () => 1,
            delegate(ZNetScene scene, GameObject prefab)
            {
                // The model is built before VillageHall is added, the same order as on the horn.
                Visuals.HallModel.Build(scene, prefab);
                prefab.AddComponent<VillageHall>();
            },
            false, false, true);

        /// <summary>
        /// Static field initializers run in text order, so this array must stay below every piece;
        /// moved above them it would hold nulls and every loop above would throw. Its order is the
        /// order in which Rebuild, TryFinalize and RenderIcons visit the pieces, and a new piece
        /// must be listed here too or none of them will reach it.
        /// </summary>
        private static readonly ChestPiece[] All =
        {
            Lodge, Zone, Quarry, QuarryZone, Farm, Field, Shed, Workshop, Marker, Armory, Storehouse, Pantry, Horn, Hall
        };
    }
}
