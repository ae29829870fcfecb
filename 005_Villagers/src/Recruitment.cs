/*
 * Defines the seven tiers of seidr stones, where they drop, the Summoning Altar piece, and how a
 * summoned villager is created. The tier number is the shared key: it indexes StoneIds, StoneNames
 * and StoneColors, and it is the first entry of every Drops and ChestLoot row. AddContent
 * registers one item per tier and builds the altar from a stripped brazier. Two Harmony postfixes
 * add stones to creature drop lists and to chest contents. SummonAltar uses FreeBeds to decide
 * whether a summon may go ahead, then calls Spawn, which rolls the villager's looks, picks a
 * unique name and a trait, and stores them on the ZDO and the brain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Villagers
{
    /// <summary>
    /// Seidr stones, one per biome tier, their drop and chest sources, the Summoning Altar piece,
    /// and the spawning of a summoned villager with a name, tier and trait.
    /// </summary>
    public static class Recruitment
    {
        /// <summary>
        /// Indexed by tier, with index 0 left unused, so tier t maps to StoneIds[t]. AddContent,
        /// the drop patches and the altar all rely on this layout, and StoneNames and StoneColors
        /// must stay the same length and order.
        /// </summary>
        public static readonly string[] StoneIds =
        {
            "",
            "vv_seidr_meadows",
            "vv_seidr_blackforest",
            "vv_seidr_swamp",
            "vv_seidr_mountain",
            "vv_seidr_plains",
            "vv_seidr_mistlands",
            "vv_seidr_ashlands",
        };
        public static readonly string[] StoneNames =
        {
            "",
            "Meadows",
            "Black Forest",
            "Swamp",
            "Mountain",
            "Plains",
            "Mistlands",
            "Ashlands",
        };

        /// <summary>
        /// Keyed by creature prefab name. Each row is {tier, chance, count}. A chance of 1 always
        /// drops, because DropPatch only skips when Random.value is above the chance. A Troll, at
        /// .25, yields a tier-2 stone on roughly one kill in four.
        /// </summary>
        public static readonly Dictionary<string, float[]> Drops = new Dictionary<string, float[]>
        {
            // boss pools, {tier, chance, count}
            {"Eikthyr",        new float[]{1, 1f, 1}},
            {"gd_king",        new float[]{2, 1f, 1}},
            {"Bonemass",       new float[]{3, 1f, 1}},
            {"Dragon",         new float[]{4, 1f, 1}},
            {"GoblinKing",     new float[]{5, 1f, 1}},
            {"SeekerQueen",    new float[]{6, 1f, 1}},
            {"Fader",          new float[]{7, 1f, 1}},
            // rare drops, {tier, chance, count}
            {"Troll",          new float[]{2, .25f, 1}},
            {"Abomination",    new float[]{3, .35f, 1}},
            {"Fenring_Cultist",new float[]{4, .2f, 1}},
            {"GoblinBrute",    new float[]{5, .15f, 1}},
            {"Greyling",       new float[]{1, .01f, 1}},
            {"Boar",           new float[]{1, .01f, 1}},
            {"Greydwarf_Elite",new float[]{2, .03f, 1}},
            {"Greydwarf_Shaman",new float[]{2, .03f, 1}},
            {"Draugr_Elite",   new float[]{3, .04f, 1}},
            {"Wraith",         new float[]{3, .05f, 1}},
            {"Fenring",        new float[]{4, .03f, 1}},
            {"Goblin",         new float[]{5, .02f, 1}},
            {"Dverger",        new float[]{6, .03f, 1}},
            {"Charred_Warrior",new float[]{7, .03f, 1}},
        };

        /// <summary>biome chest loot, {tier, chance}</summary>
        public static readonly Dictionary<string, float[]> ChestLoot = new Dictionary<string, float[]>
        {
            {"TreasureChest_meadows",      new float[]{1, .08f}},
            {"TreasureChest_forestcrypt",  new float[]{2, .10f}},
            {"TreasureChest_blackforest",  new float[]{2, .06f}},
            {"TreasureChest_sunkencrypt",  new float[]{3, .10f}},
            {"TreasureChest_swamp",        new float[]{3, .06f}},
            {"TreasureChest_mountaincave", new float[]{4, .10f}},
            {"TreasureChest_mountains",    new float[]{4, .06f}},
            {"TreasureChest_plains_stone", new float[]{5, .08f}},
            {"TreasureChest_dvergrtower",  new float[]{6, .10f}},
        };

        /// <summary>
        /// Index 0 means no trait. Spawn rolls a value from 1 up to the end of the array, so any
        /// trait added here becomes rollable with no other change.
        /// </summary>
        public static readonly string[] Traits =
        {
            "", "Swift", "Strong Back", "Keen Axe", "Stalwart", "Master Builder", "Hardy",
        };

        public static readonly string[] Male =
        {
            "Bjorn", "Leif", "Ulf", "Gunnar", "Eyvind", "Ragnar", "Sigurd", "Halvard", "Torvald", "Erik",
            "Harald", "Ivar", "Arne", "Knut", "Sven", "Olaf", "Rolf", "Gorm", "Hakon", "Ketil",
        };

        public static readonly string[] Female =
        {
            "Astrid", "Sigrun", "Ingrid", "Ragna", "Thyra", "Freya", "Halldis", "Gudrun", "Sigrid", "Helga",
            "Solveig", "Ylva", "Runa", "Embla", "Thora", "Asa", "Liv", "Hild", "Gunnhild", "Brynja",
        };

        /// <summary>
        /// Index 0 matches the unused tier slot. Each colour tints the stone's materials, lights
        /// and icon, and it also colours the item's display name.
        /// </summary>
        public static readonly Color[] StoneColors =
        {
            Color.white,
            new Color(0.35f, 0.85f, 0.30f),   // 1 meadows green
            new Color(0.10f, 0.45f, 0.40f),   // 2 black forest teal
            new Color(0.45f, 0.42f, 0.20f),   // 3 swamp olive
            new Color(0.75f, 0.90f, 1.00f),   // 4 mountain ice
            new Color(1.00f, 0.80f, 0.15f),   // 5 plains gold
            new Color(0.60f, 0.30f, 0.90f),   // 6 mistlands purple
            new Color(1.00f, 0.35f, 0.10f),   // 7 ashlands orange
        };

        /// <summary>A name no living villager or grave holds; once a list runs out, numbered with a roman suffix.</summary>
        public static string RandomName(bool female)
        {
            // Names in use come from every living villager plus every grave at every village
            // stone. A dead villager's name therefore stays reserved while the grave exists.
            var used = new HashSet<string>(VillagersApi.AllVillagers().Where(v => v).Select(v => v.Npc));
            foreach (VillageStone s in VillageStone.All.Where(x => x))
            {
                foreach (Death.Grave grave in s.Graves())
                {
                    used.Add(grave.name);
                }
            }
            string[] pool = female ? Female : Male;
            var free = pool.Where(n => !used.Contains(n)).ToList();
            // Example: if all twenty male names are taken, the loop below tries "Bjorn II" and so
            // on, picking at random among the names whose numbered form is still free.
            if (free.Count > 0)
            {
                return free[UnityEngine.Random.Range(0, free.Count)];
            }
            // The suffix starts at 2, because the unsuffixed name counts as the first. The loop
            // always ends, since the used set is finite and each higher k eventually frees every
            // name.
            int k = 2;
            while (true)
            {
                var numbered = pool.Where(n => !used.Contains(n + " " + Roman(k))).ToList();
                if (numbered.Count > 0)
                {
                    return numbered[UnityEngine.Random.Range(0, numbered.Count)] + " " + Roman(k);
                }
                k++;
            }
        }

        private static string Roman(int k)
        {
            // Only 2 to 10 get numerals; k of 11 or more falls back to plain digits, so 11 gives
            // "Bjorn 11".
            string[] numerals = { "", "I", "II", "III", "IV", "V", "VI", "VII", "VIII", "IX", "X" };
            if (k >= numerals.Length)
            {
                return k.ToString();
            }
            return numerals[k];
        }

        /// <summary>
        /// Recolours the cloned stone prefab. It covers the material colour and emission, the
        /// colour of every light, and the inventory icon.
        /// </summary>
        private static void Tint(GameObject pf, Color c)
        {
            foreach (Renderer r in pf.GetComponentsInChildren<Renderer>(true))
            {
                Material[] src = r.sharedMaterials;
                var mats = new Material[src.Length];
                for (int i = 0; i < src.Length; i++)
                {
                    if (!src[i])
                    {
                        continue;
                    }
                    // Each material is copied before it is changed, so the base item that shares
                    // the originals keeps its own look. Empty material slots are skipped and stay
                    // null in the new array.
                    var m = new Material(src[i]);
                    if (m.HasProperty("_Color"))
                    {
                        m.SetColor("_Color", c);
                    }
                    if (m.HasProperty("_EmissionColor"))
                    {
                        // Emission is pushed to 1.5 times the tint so the stone glows brighter
                        // than its base colour.
                        m.SetColor("_EmissionColor", c * 1.5f);
                    }
                    mats[i] = m;
                }
                r.sharedMaterials = mats;
            }
            foreach (Light l in pf.GetComponentsInChildren<Light>(true))
            {
                l.color = c;
            }
            var shared = pf.GetComponent<ItemDrop>().m_itemData.m_shared;
            // headless server: no GPU to read the icon back
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null || shared.m_icons == null || shared.m_icons.Length == 0 || !shared.m_icons[0])
            {
                return;
            }
            shared.m_icons = new[] { TintSprite(shared.m_icons[0], c) };
        }

        /// <summary>
        /// Builds a recoloured copy of the icon. It copies the whole source texture through a
        /// temporary render texture, then reads back only this sprite's rect, which handles icons
        /// packed into an atlas.
        /// </summary>
        private static Sprite TintSprite(Sprite src, Color c)
        {
            Rect rect = src.textureRect;
            int w = (int)rect.width;
            int h = (int)rect.height;
            RenderTexture rt = RenderTexture.GetTemporary(src.texture.width, src.texture.height, 0, RenderTextureFormat.ARGB32);
            Graphics.Blit(src.texture, rt);
            // The previously active render texture is restored after ReadPixels, and the temporary
            // one is released so it can be reused.
            RenderTexture prev = RenderTexture.active;
            RenderTexture.active = rt;
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.ReadPixels(new Rect(rect.x, rect.y, w, h), 0, 0);
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            Color[] px = tex.GetPixels();
            for (int i = 0; i < px.Length; i++)
            {
                Color p = px[i];
                // Standard luminance weights, clamped and scaled by 1.6 so mid-greys reach full
                // brightness: a grey of 0.5 becomes 0.8 times the tint colour. Alpha is kept, so
                // the icon's outline does not change.
                float lum = Mathf.Clamp01(0.3f * p.r + 0.59f * p.g + 0.11f * p.b) * 1.6f;
                px[i] = new Color(c.r * lum, c.g * lum, c.b * lum, p.a);
            }
            tex.SetPixels(px);
            tex.Apply();
            return Sprite.Create(tex, new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f), src.pixelsPerUnit);
        }

        /// <summary>Registers the seidr stones and the Summoning Altar piece.</summary>
        public static void AddContent()
        {
            for (int t = 1; t < StoneIds.Length; t++)
            {
                var cfg = new ItemConfig();
                cfg.Name = "<color=#" + ColorUtility.ToHtmlStringRGB(StoneColors[t]) + ">Seidr Stone (" + StoneNames[t] + ")</color>";
                cfg.Description = string.Format("A rune stone humming with seidr. Offer it at a Summoning Altar to call a tier-{0} villager to your settlement.", t);
                cfg.Weight = 1f;
                cfg.StackSize = 10;
                // Every stone is a clone of the Surtling Core item with its own id, name and
                // description. Tier t's description states the tier number it summons.
                var item = new CustomItem(StoneIds[t], "SurtlingCore", cfg);
                try
                {
                    Tint(item.ItemPrefab, StoneColors[t]);
                }
                catch (Exception e)
                {
                    // A failed tint is only logged. The item is still registered below, untinted.
                    ZLog.LogWarning(string.Format("[Villagers] seidr tint {0} failed: {1}", t, e.Message));
                }
                ItemManager.Instance.AddItem(item);
            }

            // the brazier floor with its fire stripped, so it reads as a ritual site
            GameObject altar = PrefabManager.Instance.CreateClonedPrefab("vv_summon_altar", "piece_brazierfloor01");
            // Each enabled fire object is forced visible and the low variant hidden. The Fireplace
            // component is then destroyed, so nothing toggles those objects or asks for fuel
            // afterwards.
            foreach (Fireplace fp in altar.GetComponentsInChildren<Fireplace>(true))
            {
                foreach (GameObject go in new[] { fp.m_enabledObject, fp.m_enabledObjectHigh })
                {
                    if (go)
                    {
                        go.SetActive(true);
                    }
                }
                if (fp.m_enabledObjectLow)
                {
                    fp.m_enabledObjectLow.SetActive(false);
                }
                UnityEngine.Object.DestroyImmediate(fp);
            }
            foreach (CinderSpawner cs in altar.GetComponentsInChildren<CinderSpawner>(true))
            {
                UnityEngine.Object.DestroyImmediate(cs);
            }
            // Aoe and EffectArea are removed so the altar neither deals damage nor applies the
            // brazier's area effects.
            foreach (Aoe aoe in altar.GetComponentsInChildren<Aoe>(true))
            {
                UnityEngine.Object.DestroyImmediate(aoe);
            }
            foreach (EffectArea ea in altar.GetComponentsInChildren<EffectArea>(true))
            {
                UnityEngine.Object.DestroyImmediate(ea);
            }
            foreach (SmokeSpawner ss in altar.GetComponentsInChildren<SmokeSpawner>(true))
            {
                UnityEngine.Object.DestroyImmediate(ss);
            }
            foreach (Smoke sm in altar.GetComponentsInChildren<Smoke>(true))
            {
                UnityEngine.Object.DestroyImmediate(sm.gameObject);
            }
            // Every other hover or interact component is removed, keeping Piece and WearNTear.
            // This leaves the SummonAltar added next as the only interaction the player sees.
            foreach (MonoBehaviour mb in altar.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if ((mb is Hoverable || mb is Interactable) && !(mb is Piece) && !(mb is WearNTear))
                {
                    UnityEngine.Object.DestroyImmediate(mb);
                }
            }
            altar.AddComponent<SummonAltar>();
            Piece piece = altar.GetComponent<Piece>();
            if (piece)
            {
                piece.m_craftingStation = null;
                // The cloned prefab's own station and cost are cleared. The PieceConfig below
                // supplies the workbench requirement and the 15 Stone, 10 Wood, 10 Resin, 5 Flint
                // build cost.
                piece.m_resources = new Piece.Requirement[0];
            }
            var pc = new PieceConfig();
            pc.Name = "Summoning Altar";
            pc.Description = "Offer a Seidr Stone (+10 Wood, 5 Resin) to summon a villager. Needs a free bed in the village.";
            pc.PieceTable = "Hammer";
            pc.Category = "Village";
            pc.CraftingStation = "piece_workbench";
            pc.Requirements = new[]
            {
                new RequirementConfig("Stone", 15, 0, true),
                new RequirementConfig("Wood", 10, 0, true),
                new RequirementConfig("Resin", 10, 0, true),
                new RequirementConfig("Flint", 5, 0, true),
            };
            PieceManager.Instance.AddPiece(new CustomPiece(altar, true, pc));
        }

        /// <summary>Village beds not owned by a player.</summary>
        public static int Beds(VillageStone s)
        {
            // Beds that VillageStone.PlayerOwned reports as a player's are left out, so claimed
            // beds never count as villager capacity.
            return s.VillageBeds().Count(b => !VillageStone.PlayerOwned(b));
        }

        /// <summary>Distinct villagers of this stone: living brains, stored villager ZDOs and graves.</summary>
        public static int Population(VillageStone s)
        {
            // Names are collected into a set, so a villager seen both as a living brain and as a
            // stored ZDO counts once. Graves also take up capacity.
            var names = new HashSet<string>();
            foreach (VillagerBrain v in VillagersApi.AllVillagers())
            {
                if (v && VillageStone.Home(v.transform.position) == s)
                {
                    names.Add(v.Npc);
                }
            }
            foreach (ZDO z in Census.AllVillagerZdos())
            {
                // ZDOs without a stored name are ignored, as are villagers whose position resolves
                // to a different village stone.
                string nm = z.GetString("vv_name", "");
                if (nm.Length > 0 && VillageStone.Home(z.GetPosition()) == s)
                {
                    names.Add(nm);
                }
            }
            foreach (Death.Grave grave in s.Graves())
            {
                if (!string.IsNullOrEmpty(grave.name))
                {
                    names.Add(grave.name);
                }
            }
            return names.Count;
        }

        public static int FreeBeds(VillageStone s)
        {
            // Can be negative when population exceeds beds. Callers treat any value of zero or
            // less as full. Example: 4 beds, 2 villagers and 1 grave leave 1 free bed.
            return Beds(s) - Population(s);
        }

        /// <summary>Spawns a new idle villager of the given tier; higher tiers roll a trait more often.</summary>
        public static VillagerBrain Spawn(VillageStone s, Vector3 at, int tier, bool? forceFemale = null)
        {
            GameObject go = UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab("vv_villager"), at, Quaternion.identity);
            ZDO zdo = go.GetComponent<ZNetView>().GetZDO();
            // The chance of a trait grows with tier: 0.33 at tier 1, rising to 0.81 at tier 7. The
            // trait is then uniform over 1..6.
            int trait = UnityEngine.Random.value < 0.25f + 0.08f * tier ? UnityEngine.Random.Range(1, Traits.Length) : 0;
            Job job = Job.Idle;
            // RollLooks runs before the name is chosen because it writes vv_female, which decides
            // whether the female or the male name pool is used.
            HumanBody.RollLooks(zdo, forceFemale);
            string name = RandomName(zdo.GetInt("vv_female", 0) == 1);
            // Values are written both to the ZDO, which persists them and syncs them to other
            // clients, and to the brain's fields. ApplyStats and Refresh run last so they see the
            // final tier and trait.
            zdo.Set("vv_job", (int)job);
            zdo.Set("vv_name", name);
            zdo.Set("vv_tier", tier);
            zdo.Set("vv_trait", trait);
            VillagerBrain brain = go.GetComponent<VillagerBrain>();
            brain.Job = job;
            brain.Npc = name;
            brain.Tier = tier;
            brain.Trait = trait;
            brain.ApplyStats();
            brain.Refresh(false);
            ZLog.Log(string.Format("[Villagers] summoned {0} tier {1} trait {2} job {3}", name, tier, Traits[trait], job));
            return brain;
        }

        [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
        private static class DropPatch
        {
            /// <summary>
            /// Adds a stone to the list the game has already generated, on top of the creature's
            /// normal loot. Creatures not in Drops, and rolls above the chance, leave the list
            /// unchanged.
            /// </summary>
            private static void Postfix(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
            {
                var nm = Utils.GetPrefabName(__instance.gameObject);
                if (!Drops.TryGetValue(nm, out var d) || UnityEngine.Random.value > d[1])
                {
                    return;
                }

                // The tier stored as a float is cast back to an index. If the stone item is not
                // registered, nothing is added.
                var pf = ObjectDB.instance.GetItemPrefab(StoneIds[(int)d[0]]);
                if (pf)
                {
                    __result.Add(new KeyValuePair<GameObject, int>(pf, (int)d[2]));
                }
            }
        }

        [HarmonyPatch(typeof(Container), "AddDefaultItems")]
        private static class ChestPatch
        {
            private static void Postfix(Container __instance)
            {
                var nm = Utils.GetPrefabName(__instance.gameObject);
                foreach (var kv in ChestLoot)
                {
                    // Matched by prefix on the container's prefab name. The break after the first
                    // match means each chest gains at most one stone, even when several keys would
                    // match.
                    if (nm.StartsWith(kv.Key) && UnityEngine.Random.value < kv.Value[1])
                    {
                        var pf = ObjectDB.instance.GetItemPrefab(StoneIds[(int)kv.Value[0]]);
                        if (pf)
                        {
                            __instance.GetInventory().AddItem(pf, 1);
                        }
                        break;
                    }
                }
            }
        }
    }
}
