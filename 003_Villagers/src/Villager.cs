/*
 * Implements a village NPC on top of the game's humanoid. Its lasting data lives on the networked
 * ZDO under hashed keys, so every peer reads the same values while mostly the owning peer writes
 * them: state, home, bed, job, traits, aptitude, needs, gear and newcomer flags. Awake lists the
 * instance and registers its RPCs. Start, on the owner only, rolls appearance, traits and home
 * once, then clears stale poses and puts on gear. CustomFixedUpdate keeps attach poses and gear
 * saving in step on every physics tick. Player orders reach the owner through RPCs, and ownership
 * is claimed first when no peer running the villager AI holds it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Villagers.UI;
using UnityEngine;

namespace Villagers;

/// <summary>
/// Humanoid supplies inventory, equipment and animation. Interactable lets the local player's use
/// key open the villager panel.
/// </summary>
public class Villager : Humanoid, Interactable
{
    /// <summary>
    /// Every key is a fixed name run through GetStableHashCode, so all peers derive the same int
    /// key and read the same ZDO field.
    /// </summary>
    internal static readonly int ZdoInitialized = "velsavik_villager_init".GetStableHashCode();
    internal static readonly int ZdoHome = "velsavik_villager_home".GetStableHashCode();
    /// <summary>
    /// Holds the outfit index. GiveOutfit picks it once, or BecomeHired copies it from a recruit
    /// profile.
    /// </summary>
    internal static readonly int ZdoOutfit = "velsavik_villager_outfit".GetStableHashCode();
    /// <summary>
    /// The state is stored as an int, so a villager with no stored state reads back as 0 cast to
    /// the enum.
    /// </summary>
    internal static readonly int ZdoState = "velsavik_villager_state".GetStableHashCode();
    /// <summary>
    /// A ZDOID does not fit in one int field, so bed and job ids are stored under the pair of keys
    /// that GetHashZDOID returns.
    /// </summary>
    internal static readonly KeyValuePair<int, int> ZdoBed = ZDO.GetHashZDOID("velsavik_villager_bed");
    internal static readonly KeyValuePair<int, int> ZdoJob = ZDO.GetHashZDOID("velsavik_villager_job");
    /// <summary>
    /// Reset to 0 by TakeJob; SetLastActive writes it only on the owner.
    /// </summary>
    internal static readonly int ZdoLastActive = "velsavik_villager_last_active".GetStableHashCode();
    internal static readonly int ZdoHauledNight = "velsavik_villager_hauled_night".GetStableHashCode();
    // The spot where this villager sets down what it hauls.
    internal static readonly int ZdoHaulSpot = "velsavik_villager_haul_spot".GetStableHashCode();
    private const string BedAnimation = "attach_bed"; // Humanoid.AttachStart stores it and AttachStop needs it back
    private const string SitAnimation = "emote_sit";
    /// <summary>
    /// The attach pose bools that ResetPoses and the unattached branch of CustomFixedUpdate switch
    /// off. A chair can pass in its own attach animation name, and only names in this list are
    /// covered by that sweep.
    /// </summary>
    private static readonly string[] AttachPoses = { BedAnimation, "attach_chair", "attach_throne" };

    /// <summary>
    /// Shared by every villager in this process: added in Awake, removed in OnDestroy. IsSeatTaken
    /// scans it, and All exposes it read-only.
    /// </summary>
    private static readonly List<Villager> s_villagers = new();
    internal static IReadOnlyList<Villager> All => s_villagers;

    /// <summary>
    /// Non-null only while this class holds the villager attached to a bed or seat. IsAttached,
    /// IsSeated and UpdateAttach all key off it.
    /// </summary>
    private Transform _attachPoint;
    /// <summary>
    /// The colliders whose contact with this villager was switched off at attach time, so
    /// AttachStop can switch them back on.
    /// </summary>
    private Collider[] _attachColliders;
    /// <summary>
    /// Kept in the attach point's local space and turned into a world position only when the
    /// villager detaches.
    /// </summary>
    private Vector3 _detachOffset;
    private bool _sitting;
    // Set by the AI every frame: while held, the state can't be overwritten,
    // whoever writes it. null releases the hold.
    private VillagerState? _heldState;
    /// <summary>
    /// Example: traits multiplying to 1.2 and a matching aptitude bonus of 0.25 give 1.2 × 1.25 =
    /// 1.5. Without a job only the trait speed counts.
    /// </summary>
    internal float JobSpeed => TraitWorkSpeed * (HasJob() ? AptitudeFactor(GetJobKind()) : 1f);
    /// <summary>
    /// The job kind is stored apart from the job id, so the kind can be read without the workplace
    /// being loaded.
    /// </summary>
    private static readonly int ZdoJobKind = "velsavik_villager_job_kind".GetStableHashCode();
    /// <summary>
    /// Only set on the peer that called HoldTool. Ownership loss drops the reference together with
    /// the local stock.
    /// </summary>
    private ItemDrop.ItemData _tool;
    private const string RpcWorkSound = "velsavik_villager_work_sound";
    private string _attachAnimation; // the pose of the current attach, so AttachStop can turn it off

    /// <summary>
    /// Static and local to this process: a seat held here is unknown to other peers, which only see
    /// villagers standing near it.
    /// </summary>
    private static readonly HashSet<Transform> s_reservedSeats = new();

    private static readonly int ZdoAptitude = "velsavik_villager_aptitude".GetStableHashCode();

    /// <summary>
    /// The packed string parsed last. GetAptitude parses again only when the ZDO string differs
    /// from this.
    /// </summary>
    private string _aptitudeKey;
    private Aptitude _aptitude;

    private static readonly int ZdoGear = "velsavik_villager_gear".GetStableHashCode(); // the personal gear, saved grid for grid
    private const float GearSaveDelay = 1f; // fits don't come as batches: wait until the changing stops, then save once
    /// <summary>
    /// True once the owner has loaded or handed out gear. UpdateGearSync clears it when ownership
    /// is lost, which lets EnsureGear run again.
    /// </summary>
    private bool _gearReady;
    /// <summary>
    /// Set by the inventory's change callback, MarkGearDirty, EnsureGear and TakeUpgrades.
    /// UpdateGearSync clears it when it saves.
    /// </summary>
    private bool _gearDirty;
    private float _gearSaveTimer;

    /// <summary>
    /// The slots PlanUpgrades walks through one by one, each compared against the piece GetWorn
    /// reports for it.
    /// </summary>
    private static readonly ItemDrop.ItemData.ItemType[] ArmorSlots =
    {
        ItemDrop.ItemData.ItemType.Helmet, ItemDrop.ItemData.ItemType.Chest,
        ItemDrop.ItemData.ItemType.Legs, ItemDrop.ItemData.ItemType.Shoulder
    };


    /// <summary>
    /// Returns ZDOID.None while the network view has no valid ZDO, so callers can test the result
    /// with IsNone.
    /// </summary>
    internal ZDOID GetId()
    {
        if (!m_nview.IsValid())
            return ZDOID.None;

        return m_nview.GetZDO().m_uid;
    }

    internal Vector3 GetHome()
    {
        // Without a valid ZDO, or with no home stored, the home is wherever the villager stands
        // now.
        if (!m_nview.IsValid())
            return transform.position;

        return m_nview.GetZDO().GetVec3(ZdoHome, transform.position);
    }

    internal VillagerState GetState()
    {
        // Without a ZDO the villager reads as Idle, so describing or deciding about it does not
        // fail.
        if (!m_nview.IsValid())
            return VillagerState.Idle;

        return (VillagerState)m_nview.GetZDO().GetInt(ZdoState, 0);
    }

    /// <summary>
    /// Passing null lifts the hold. While a value is held, SetState writes that value whatever it
    /// is asked for.
    /// </summary>
    internal void HoldState(VillagerState? state) => _heldState = state;

    internal void SetState(VillagerState state)
    {
        // The held state replaces the requested one before any comparison, so a held state still
        // triggers one write and log if it differs from the stored state.
        if (_heldState is { } held)
            state = held;

        // The old state is read before the write so the activity log can show the transition from
        // old to new.
        var from = GetState();
        if (m_nview.IsValid() && m_nview.IsOwner() && from != state)
            m_nview.GetZDO().Set(ZdoState, (int)state);
        if (m_nview.IsValid() && m_nview.IsOwner() && from != state)
        {
            // -1 marks that no environment manager exists yet, for example before the world has
            // loaded.
            var dayFraction = EnvMan.instance != null ? EnvMan.instance.GetDayFraction() : -1f;
            VillagersPlugin.LogActivity($"'{GetHoverName()}': {from} -> {state} (day fraction {dayFraction:0.000}).");
        }
    }

    private void ResetPoses()
    {
        // Clears any pose left over from the last session, so the villager
        // doesn't spawn stuck in it.
        foreach (var pose in AttachPoses.Concat(new[] { SitAnimation }))
        {
            // Setting each pose on and then off leaves every listed bool off, whatever value it
            // carried over from the last session.
            m_zanim.SetBool(pose, true);
            m_zanim.SetBool(pose, false);
        }

        // Clears the synced in-bed flag to match, so InBed does not report a bed the villager is
        // no longer attached to.
        m_nview.GetZDO().Set(ZDOVars.s_inBed, false);
    }

    protected override void Awake()
    {
        base.Awake();
        // The villager is listed before the ZDO check below, so views without a ZDO still count in
        // All and in seat checks.
        s_villagers.Add(this);
        // kept current by the stock system: take, put back, upgrade, drop
        m_inventory.m_onChanged += () => _gearDirty = true;

        // RPCs are registered only when a ZDO exists. Without one, invoking them on this view
        // finds no handler.
        if (m_nview != null && m_nview.GetZDO() != null)
        {
            m_nview.Register<ZDOID>(RpcAssign, RPC_Assign);
            m_nview.Register<Vector3>(RpcRecall, RPC_Recall);
            m_nview.Register<bool>(RpcWelcome, RPC_Welcome);
            m_nview.Register<string>(RpcWorkSound, RPC_WorkSound);
        }
    }

    protected override void OnDestroy()
    {
        // Removed before the base teardown, so seat checks and All stop seeing a villager that is
        // being destroyed.
        s_villagers.Remove(this);
        base.OnDestroy();
    }

    protected override void Start()
    {
        base.Start();
        if (!m_nview.IsValid())
            return;

        var zdo = m_nview.GetZDO();
        // Peers that do not own the villager only log here. Rolling traits, resetting poses and
        // loading gear are left to the owner.
        if (!m_nview.IsOwner())
        {
            VillagersPlugin.Log.LogInfo($"Villager '{GetHoverName()}' loaded at {transform.position} (owned by another peer).");
            return;
        }
        // The initialized flag makes the first-time rolls happen once per ZDO, not once per load.
        // BecomeHired sets it ahead of time, so a hired newcomer keeps its profile.
        if (!zdo.GetBool(ZdoInitialized))
        {
            VillagerAppearance.Roll(zdo, m_visEquipment);
            // A wanderer keeps the horn as home, as set by MakeWanderer, instead of its spawn
            // point.
            if (!IsWanderer)
                zdo.Set(ZdoHome, transform.position);
            zdo.Set(ZdoTraits, RollTraits());
            zdo.Set(ZdoInitialized, true);
            VillagersPlugin.Log.LogInfo($"New villager '{GetHoverName()}' at {transform.position}.");
        }
        else
        {
            VillagersPlugin.Log.LogInfo($"Villager '{GetHoverName()}' loaded at {transform.position}.");
        }
        // Runs on every owner start, new or loaded, after initialization, so stale poses are
        // cleared before gear goes on.
        ResetPoses();
        EnsureGear();
    }

    private string DescribeOwner()
    {
        // The stored owner is a peer id. It is matched against the user part of each listed
        // player's character ZDOID to find a name; 0 means unowned.
        if (m_nview.IsOwner())
            return "me";

        var owner = m_nview.GetZDO().GetOwner();
        if (owner == 0)
            return "nobody";

        if (ZNet.instance != null)
        {
            foreach (var info in ZNet.instance.GetPlayerList())
            {
                var id = info.m_characterID;
                if (id.UserID == owner)
                    return $"'{info.m_name}'";
            }
        }
        return $"peer {owner} (no player with that id: server or old session)";
    }

    internal string Describe()
    {
        // GetPiece yields the bed component when it is loaded, so the Unity truth test below tells
        // a loaded bed from one that is only stored by id.
        var bed = VillageWorld.GetPiece<Bed>(GetBedId());
        return $"{GetHoverName()}: state {GetState()}, owner {DescribeOwner()}, job {(HasJob() ? Workplace.WorkerTitleOf(GetJobKind()).ToLowerInvariant() : "none")}, " +
               $"bed {(!HasBed() ? "none" : bed ? "loaded" : "not loaded")}, attached {_attachPoint != null}, " +
               $"inBed {InBed()}, sitting {_sitting}, anim attach_bed {m_animator.GetBool(BedAnimation)}, " +
               $"anim emote_sit {m_animator.GetBool(SitAnimation)}, walk {GetWalk()}, " +
               $"home {Utils.DistanceXZ(GetHome(), transform.position):0.0} m away";
    }

    // 0..1, stable per villager, for staggering the daily routine
    internal float GetRoutineJitter()
    {
        if (!m_nview.IsValid())
            return 0f;
        // Keeps the low 10 bits of the ZDOID hash and scales them. Example: a hash of 1536 gives
        // 1536 & 1023 = 512, and 512 / 1023 ≈ 0.5. The value stays fixed for a villager across
        // sessions.
        return (m_nview.GetZDO().m_uid.GetHashCode() & 1023) / 1023f;
    }

    internal ZDOID GetBedId()
    {
        if (!m_nview.IsValid())
            return ZDOID.None;
        return m_nview.GetZDO().GetZDOID(ZdoBed);
    }

    /// <summary>
    /// A villager has a bed exactly when a non-None bed id is stored, whether or not that bed is
    /// loaded.
    /// </summary>
    internal bool HasBed() => !GetBedId().IsNone();

    internal void TakeBed(Bed bed)
    {
        // The claim registry is updated before the id is written, so the bed is marked as taken by
        // this villager under its name.
        VillageWorld.BedClaim.Take(bed, GetId(), GetHoverName());
        m_nview.GetZDO().Set(ZdoBed, VillageWorld.GetId(bed));
        // the bed is the home now: the spawn point is where it was claimed
        m_nview.GetZDO().Set(ZdoHome, bed.transform.position);
        VillagersPlugin.Log.LogInfo($"Villager '{GetHoverName()}' now lives at the bed at {bed.transform.position}.");
    }

    internal void LoseBed(string reason)
    {
        // Detaches first, so the villager is off the bed before the claim goes away. Home keeps
        // the bed's position after the bed is lost.
        WakeUp();
        // If the bed is not loaded, GetPiece hands Release no bed component, only the villager id.
        VillageWorld.BedClaim.Release(VillageWorld.GetPiece<Bed>(GetBedId()), GetId());
        m_nview.GetZDO().Set(ZdoBed, ZDOID.None);
        VillagersPlugin.Log.LogInfo($"Villager '{GetHoverName()}' lost its bed ({reason}).");
    }

    internal ZDOID GetJobId()
    {
        if (!m_nview.IsValid())
            return ZDOID.None;
        return m_nview.GetZDO().GetZDOID(ZdoJob);
    }

    internal bool HasJob() => !GetJobId().IsNone();

    internal void TakeJob(Workplace workplace)
    {
        VillageWorld.WorkClaim.Take(workplace, GetId(), GetHoverName());
        m_nview.GetZDO().Set(ZdoJob, VillageWorld.GetId(workplace));
        m_nview.GetZDO().Set(ZdoJobKind, (int)workplace.Kind);
        // A new job starts with last-active ticks at 0, meaning not active yet at this workplace.
        m_nview.GetZDO().Set(ZdoLastActive, 0L);
        VillagersPlugin.Log.LogInfo($"Villager '{GetHoverName()}' now works as a {workplace.WorkerTitle.ToLowerInvariant()} at {workplace.transform.position}.");
    }
    internal JobKind GetJobKind()
    {
        // Without a valid ZDO this returns Woodcutter. With no stored kind, the stored int 0 is
        // cast to the enum.
        if (!m_nview.IsValid())
            return JobKind.Woodcutter;
        return (JobKind)m_nview.GetZDO().GetInt(ZdoJobKind, 0);
    }

    internal void LoseJob(string reason)
    {
        // The held tool goes away before the claim is released. The stored job kind is left as it
        // is, so callers check HasJob before trusting GetJobKind.
        PutAwayTool();
        VillageWorld.WorkClaim.Release(VillageWorld.GetPiece<Workplace>(GetJobId()), GetId());
        m_nview.GetZDO().Set(ZdoJob, ZDOID.None);
        VillagersPlugin.Log.LogInfo($"Villager '{GetHoverName()}' lost its job ({reason}).");
    }

    // The spot where hauled goods are set down. ZERO is "none".
    internal Vector3 GetHaulSpot()
    {
        // Returns the zero vector, which callers take as no haul spot set.
        if (!m_nview.IsValid())
            return Vector3.zero;
        return m_nview.GetZDO().GetVec3(ZdoHaulSpot, Vector3.zero);
    }

    internal void SetHaulSpot(Vector3 spot) => m_nview.GetZDO().Set(ZdoHaulSpot, spot);

    // The night the haul was last carried home, -1 if never.
    internal long GetHauledNight() => !m_nview.IsValid() ? -1 : m_nview.GetZDO().GetLong(ZdoHauledNight, -1);
    /// <summary>
    /// Written without a validity or owner check, so callers must hold a valid view.
    /// </summary>
    internal void SetHauledNight(long night) => m_nview.GetZDO().Set(ZdoHauledNight, night);

    internal long GetLastActive()
    {
        if (!m_nview.IsValid())
            return 0;
        // 0 means no activity was recorded since the job was taken.
        return m_nview.GetZDO().GetLong(ZdoLastActive, 0L);
    }


    internal void SetLastActive(long ticks)
    {
        // Only the owner writes, so stale peers cannot overwrite the owner's timestamp.
        if (m_nview.IsValid() && m_nview.IsOwner())
            m_nview.GetZDO().Set(ZdoLastActive, ticks);
    }

    // Holds the item shown while a job is being done: acquired once per
    // prefab, put away when the prefab changes or on any release of the job.
    internal void HoldTool(ItemDrop.ItemData source)
    {
        // A null item, or one with no drop prefab, is treated as no tool and puts the current one
        // away.
        var prefab = source?.m_dropPrefab;
        if (prefab == null)
        {
            PutAwayTool();
            return;
        }
        // A new item is created only when the prefab changes, so calling this every frame with the
        // same tool creates nothing.
        if (_tool == null || _tool.m_dropPrefab != prefab)
        {
            PutAwayTool();
            // PickupPrefab places a fresh instance in the villager's inventory. If that fails, no
            // tool is held.
            _tool = PickupPrefab(prefab, 0);
            if (_tool != null)
            {
                // This custom data entry marks the item as a job tool and not as real stock.
                _tool.m_customData["velsavik_tool"] = "1";
                EquipItem(_tool, false);
            }
        }
    }

    internal void PutAwayTool()
    {
        if (_tool != null)
        {
            // Unequipped before removal, so the visible equipment drops it before the inventory
            // forgets it.
            UnequipItem(_tool, false);
            m_inventory.RemoveItem(_tool);
            _tool = null;
        }
    }
    internal ItemDrop.ItemData GetTool() => _tool;

    // The carried stock, tools and anything equipped excluded.
    internal List<ItemDrop.ItemData> GetCarriedItems() =>
        m_inventory.GetAllItems()
            .Where(i => i != _tool && !i.m_equipped && Gear.IsReal(i) &&
                        !(Gear.IsMeleeWeapon(i) || Gear.IsShield(i) || Gear.IsArmor(i)))
            .ToList();

    // Cosmetic: every client spawns the effect itself when close enough.
    internal void PlayWorkSound(string prefabName)
    {
        // Only the owner broadcasts, so each work action is announced once. Everybody includes the
        // sending peer, so it plays the sound locally as well.
        if (m_nview.IsValid() && m_nview.IsOwner())
            m_nview.InvokeRPC(ZNetView.Everybody, RpcWorkSound, prefabName);
    }

    private void RPC_WorkSound(long sender, string prefabName)
    {
        var player = Player.m_localPlayer;
        var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
        // Each receiving client checks for itself: no prefab or no local player means nothing to
        // play, and a villager farther than 40 m from the local player stays silent.
        if (prefab == null || player == null || Vector3.Distance(player.transform.position, transform.position) > 40f)
            return;

        // a local effect only, not a networked object
        ZNetView.m_forceDisableInit = true;
        // The finally block restores the flag even if Instantiate throws. Otherwise later
        // networked spawns on this client would skip their network setup.
        try
        {
            // The effect appears 0.8 m in front of the villager and 0.8 m above its origin.
            UnityEngine.Object.Instantiate(prefab, transform.position + transform.forward * 0.8f + Vector3.up * 0.8f, Quaternion.identity);
        }
        finally
        {
            ZNetView.m_forceDisableInit = false;
        }
    }

    internal void SleepIn(Bed bed)
    {
        StandUp();
        VillagersPlugin.LogActivity($"'{GetHoverName()}' lies down in bed.");
        // The bed's colliders are ignored and isBed is true, so the synced in-bed flag goes up. On
        // waking the villager is placed 0.5 m above the spawn point.
        AttachStart(bed.m_spawnPoint, bed.gameObject, true, true, false, BedAnimation, new Vector3(0f, 0.5f, 0f));
    }

    internal void WakeUp()
    {
        // Does nothing if the villager is not attached, so it can be called on any path that drops
        // the bed.
        AttachStop();
    }

    internal void Warp(Vector3 position)
    {
        // The villager stands up, and both transform and rigidbody are moved with velocity
        // cleared, so no old motion carries over. An attached villager is snapped back to its
        // attach point by the next owner physics step.
        StandUp();
        transform.position = position;
        if (m_body != null)
        {
            m_body.position = position;
            m_body.velocity = Vector3.zero;
        }
    }

    public override void OnDeath()
    {
        // Claims, gear drop and the death report happen only on the owner, so a death is handled
        // once across peers. Detaching below runs on every peer.
        if (m_nview.IsValid() && m_nview.IsOwner())
        {
            if (HasBed())
                VillageWorld.BedClaim.Release(VillageWorld.GetPiece<Bed>(GetBedId()), GetId());
            if (HasJob())
                VillageWorld.WorkClaim.Release(VillageWorld.GetPiece<Workplace>(GetJobId()), GetId());
            DropGear();
            VillagersNetwork.ReportDeath(GetHoverName(), transform.position);
        }
        AttachStop();
        base.OnDeath();
    }


    public override void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
        // A second attach while one is active is ignored, as is a null attach point. Stop first to
        // move to another seat.
        if (_attachPoint != null || attachPoint == null)
            return;
        _attachPoint = attachPoint;
        _detachOffset = detachOffset;
        _attachAnimation = attachAnimation;
        // The pose name is kept in _attachAnimation so AttachStop turns off the same bool it
        // turned on here.
        m_zanim.SetBool(attachAnimation, true);
        m_nview.GetZDO().Set(ZDOVars.s_inBed, isBed);
        if (colliderRoot != null)
        {
            // Contact with every collider under the root is switched off, so the villager can
            // overlap the bed or chair without being pushed out.
            _attachColliders = colliderRoot.GetComponentsInChildren<Collider>();
            foreach (var c in _attachColliders)
                Physics.IgnoreCollision(m_collider, c, true);
        }

        // Snaps into place at once instead of waiting for the next physics step.
        UpdateAttach();
    }

    public override void AttachStop()
    {
        if (_attachPoint == null)
            return;

        // The offset is local to the attach point. Example: an offset of (0, 0, 1) puts the
        // villager 1 m along the seat's forward direction.
        transform.position = _attachPoint.TransformPoint(_detachOffset);
        if (_attachColliders != null)
        {
            foreach (var c in _attachColliders)
            {
                // A collider can be destroyed while the villager is attached, for example when the
                // piece is removed, so nulls are skipped.
                if (c != null)
                    Physics.IgnoreCollision(m_collider, c, false);
            }
            _attachColliders = null;
        }
        // UpdateAttach switched gravity off, so detaching must turn it back on or the villager
        // would float.
        m_body.useGravity = true;
        _attachPoint = null;
        m_zanim.SetBool(_attachAnimation ?? BedAnimation, false);
        _attachAnimation = null;
        m_nview.GetZDO().Set(ZDOVars.s_inBed, false);
    }

    internal static bool IsSeatTaken(Transform seat)
    {
        // A null seat counts as free.
        if (seat == null)
            return false;
        if (s_reservedSeats.Contains(seat))
            return true;
        // Any listed villager within 0.35 m of the seat occupies it, including the caller.
        foreach (var villager in s_villagers)
        {
            if (Vector3.Distance(villager.transform.position, seat.position) < 0.35f)
                return true;
        }
        return false;
    }

    internal static void ReserveSeat(Transform seat, bool reserve)
    {
        if (seat == null)
            return;

        // Backed by a HashSet, so reserving twice and releasing once frees the seat.
        if (reserve)
            s_reservedSeats.Add(seat);
        else
            s_reservedSeats.Remove(seat);
    }

    internal void SitOn(Chair chair)
    {
        StandUp();
        // No collider root is passed, so the villager keeps colliding with the chair. isBed is
        // false, so the in-bed flag is cleared.
        AttachStart(chair.m_attachPoint, null, false, false, chair.m_inShip, chair.m_attachAnimation, chair.m_detachOffset);
    }

    internal bool IsSeated()
    {
        // Attached but not flagged as in bed, which covers chairs and thrones.
        return _attachPoint != null && !InBed();
    }

    /// <summary>
    /// Counts both this class's own attach and any attach the base humanoid tracks.
    /// </summary>
    public override bool IsAttached() => _attachPoint != null || base.IsAttached();

    /// <summary>
    /// Reads the synced flag, so every peer sees the owner's answer.
    /// </summary>
    public override bool InBed() => m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_inBed, false);

    private void UpdateAttach()
    {
        if (_attachPoint == null)
            return;

        // Position, rotation and a standstill are forced on every call, so physics cannot drift
        // the villager off the seat or bed.
        transform.position = _attachPoint.position;
        transform.rotation = _attachPoint.rotation;
        m_body.useGravity = false;
        m_body.linearVelocity = Vector3.zero;
        m_body.angularVelocity = Vector3.zero;
    }

    public override void CustomFixedUpdate(float fixedDeltaTime)
    {
        // Runs on every peer, before the owner check, because it also clears gear on peers that
        // lost ownership.
        UpdateGearSync(fixedDeltaTime);
        if (m_nview.IsValid() && m_nview.IsOwner())
        {
            // When not attached, a leftover in-bed flag or attach pose is cleared on every owner
            // step. This is what ends a pose synced from an earlier owner.
            if (_attachPoint == null)
            {
                if (InBed())
                {
                    m_nview.GetZDO().Set(ZDOVars.s_inBed, false);
                    m_body.useGravity = true;
                }
                foreach (var pose in AttachPoses)
                    m_zanim.SetBool(pose, false);
            }
            // The sit emote bool is turned off each step unless SitDown is in effect, so only
            // _sitting keeps it on.
            if (!_sitting)
                m_zanim.SetBool(SitAnimation, false);
            UpdateAttach();
        }
        base.CustomFixedUpdate(fixedDeltaTime);
    }

    internal bool IsSitting() => _sitting;

    internal void SitDown()
    {
        // Changes happen only on a real transition, so repeated calls do not resend the animation
        // bool.
        if (!_sitting)
        {
            _sitting = true;
            VillagersPlugin.LogActivity($"'{GetHoverName()}' sits down by the fire.");
            m_zanim.SetBool(SitAnimation, true);
        }
    }

    internal void StandUp()
    {
        if (_sitting)
        {
            _sitting = false;
            m_zanim.SetBool(SitAnimation, false);
            // The trigger ends the emote animation, as clearing the bool alone is not relied on.
            m_zanim.SetTrigger("emote_stop");
        }
    }

    protected override void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        base.SetupVisEquipment(visEq, isRagdoll);

        // Appearance is read from the ZDO that VillagerAppearance.Roll or a recruit profile
        // filled. Missing colors default to white (1, 1, 1), and a missing model index to 0.
        var zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo != null)
        {
            visEq.SetModel(zdo.GetInt(ZDOVars.s_modelIndex, 0));
            visEq.SetHairItem(zdo.GetInt(ZDOVars.s_hairItem));
            visEq.SetBeardItem(zdo.GetInt(ZDOVars.s_beardItem));
            visEq.SetSkinColor(zdo.GetVec3(ZDOVars.s_skinColor, Vector3.one));
            visEq.SetHairColor(zdo.GetVec3(ZDOVars.s_hairColor, Vector3.one));
        }
    }

    public override string GetHoverText()
    {
        // A wanderer shows Newcomer once hired and Wanderer otherwise. Its state uses woodcutter
        // wording, and the use prompt is left out while it is leaving.
        if (IsWanderer)
        {
            var said = IsHired ? "Newcomer" : "Wanderer";
            var key = IsLeaving ? "" : IsHired ? "Details" : "Meet";
            return GetHoverName() + "\n<size=80%><color=#C8C8C8>" + said + " · " +
                   DescribeState(GetState(), JobKind.Woodcutter) + "\n" + DescribeTraits(false) + "</color></size>" +
                   (key.Length > 0 ? Localization.instance.Localize("\n[<color=yellow><b>$KEY_Use</b></color>] " + key) : "");
        }
        // Settled villagers show job title, state, aptitude if any, bed and needs, each on its own
        // line.
        var job = HasJob() ? Workplace.WorkerTitleOf(GetJobKind()) : "Villager, no job";
        var home = HasBed() ? "Has a bed" : "No bed";
        var talent = GetAptitude();
        return GetHoverName() + "\n<size=80%><color=#C8C8C8>" + job + " · " + DescribeStateText() +
               (talent != null ? "\n" + talent.Rich(false) : "") +
               "\n" + home + DescribeNeeds() + "</color></size>" +
               Localization.instance.Localize("\n[<color=yellow><b>$KEY_Use</b></color>] Details");
    }

    /// <summary>
    /// Without a job the wording falls back to Woodcutter, so the material reads wood and the place
    /// reads lodge.
    /// </summary>
    internal string DescribeStateText() => DescribeState(GetState(), HasJob() ? GetJobKind() : JobKind.Woodcutter);

    private static string DescribeState(VillagerState state, JobKind kind)
    {
        // Material and place words depend on the job kind. Example: a Farmer in Delivering reads
        // "Bringing harvest to the farm". A kind not named here falls back to wood and lodge.
        var material = kind == JobKind.Caretaker ? "things"
            : kind == JobKind.Stoker ? "bars"
            : kind == JobKind.Farmer ? "harvest"
            : kind == JobKind.Stonecutter ? "stone"
            : "wood";
        var place = kind == JobKind.Caretaker ? "workshop"
            : kind == JobKind.Stoker ? "shed"
            : kind == JobKind.Farmer ? "farm"
            : kind == JobKind.Stonecutter ? "quarry"
            : "lodge";
        return state switch
        {
            VillagerState.BaseTended => "The base needs nothing now",
            VillagerState.CareFetchingFuel => "Taking fuel from the workshop",
            VillagerState.CareCarryingFuel => "Bringing fuel to a fire",
            VillagerState.CareFueling => "Feeding a fire",
            VillagerState.CareGoingToRepair => "Going to repair the base",
            VillagerState.CareRepairing => "Repairing the base",
            VillagerState.CareFetchingTool => "Fetching worn tools",
            VillagerState.CareFixingTool => "Repairing tools at the workshop",
            VillagerState.CareReturningTool => "Bringing the tools back",
            VillagerState.CareCollecting => "Picking up things lying around",
            VillagerState.CareStoring => "Bringing things to the storehouse",
            VillagerState.CareSorting => "Sorting the storehouse into the drawers",
            VillagerState.CareWaitingForHaul => "Waiting for the others to bring their work in",
            VillagerState.GoingToCrop => "Going to a ripe crop",
            VillagerState.Harvesting => "Harvesting",
            VillagerState.GoingToPlot => "Going to sow",
            VillagerState.Sowing => "Sowing",
            VillagerState.FetchingSeeds => "Taking seeds from the farm",
            VillagerState.NothingToFarm => "Nothing to harvest or sow",
            VillagerState.NeedsCultivator => "Needs a cultivator in the farm to sow",
            VillagerState.WalkingToHorn => "Answering the horn",
            VillagerState.WaitingAtHorn => "Waiting at the horn to be welcomed",
            VillagerState.LeavingVillage => "Leaving",
            VillagerState.Eating => "Eating",
            VillagerState.GoingToEat => "Going to eat",
            VillagerState.Despair => "Too unhappy to work",
            VillagerState.NeedsPickaxe => "Needs a pickaxe in the quarry",
            VillagerState.NoTrees or VillagerState.NoRocks => "Its tool is too weak for the chosen material",
            VillagerState.NothingToWork => $"Nothing chosen to make at the {place}",
            VillagerState.MachinesFed => "The machines need nothing now",
            VillagerState.StokerFetching => "Taking materials from the shed",
            VillagerState.StokerCarrying => "Carrying materials to a machine",
            VillagerState.StokerLoading => "Loading a machine",
            VillagerState.StokerFueling => "Stoking a machine",
            VillagerState.StokerCollecting => "Collecting from a machine",
            VillagerState.GoingToWork => $"Going to work at the {place}",
            VillagerState.CuttingStone => "Cutting stone",
            VillagerState.GoingToRock => "Going to a rock",
            VillagerState.Mining => "Mining",
            VillagerState.Relaxing => "Taking a rest",
            VillagerState.Hauling => $"Carrying the {material} home",
            VillagerState.Fighting => "Fighting!",
            VillagerState.Resupplying => "Getting gear from the armory",
            VillagerState.NeedsAxe => "Needs an axe in the lodge",
            VillagerState.ZoneTooFar => kind == JobKind.Farmer ? "Its fields are too far away" : "Its work zone is too far away",
            VillagerState.GoingToZone => kind == JobKind.Farmer ? "Walking to its field" : "Walking to its work zone",
            VillagerState.GoingToTree => "Going to a tree",
            VillagerState.Chopping => "Chopping wood",
            VillagerState.Gathering => $"Gathering {material}",
            VillagerState.Delivering => $"Bringing {material} to the {place}",
            VillagerState.LodgeFull => $"The {place} is full",
            VillagerState.Fleeing => "Fleeing!",
            VillagerState.ReturningHome => "Heading home",
            VillagerState.GoingToBed => "Going to bed",
            VillagerState.Sleeping => "Sleeping",
            VillagerState.WarmingUp => "Warming up by the fire",
            VillagerState.Waiting => "Waiting for dawn",
            _ => "Strolling"
        };
    }

    // Every villager keeps an aptitude, rolled once and stored on the ZDO.
    // Hired newcomers bring their own.
    internal Aptitude GetAptitude()
    {
        // Without a valid ZDO the cached aptitude from the last successful read is returned,
        // possibly null.
        if (!m_nview.IsValid())
            return _aptitude;

        var zdo = m_nview.GetZDO();
        var packed = zdo.GetString(ZdoAptitude);
        // Only the owner rolls and stores a missing aptitude. Other peers parse whatever string
        // they see.
        if (packed.Length == 0 && m_nview.IsOwner())
        {
            packed = Aptitude.Roll().Pack();
            zdo.Set(ZdoAptitude, packed);
        }
        // Parses only when the packed string changed, so hover text and speed checks don't reparse
        // every frame.
        if (packed != _aptitudeKey)
        {
            _aptitudeKey = packed;
            _aptitude = Aptitude.Parse(packed);
        }
        return _aptitude;
    }

    internal void SetAptitude(string packed)
    {
        // Strings that do not parse into an aptitude are dropped, so a bad profile value leaves
        // the stored one unchanged.
        if (m_nview.IsValid() && Aptitude.Parse(packed) != null)
            m_nview.GetZDO().Set(ZdoAptitude, packed);
    }

    // The aptitude bonus for the given kind of job: stacks with the trait
    // work speed on the pace.
    internal float AptitudeFactor(JobKind kind)
    {
        var talent = GetAptitude();
        // Example: a Farmer aptitude with bonus 0.2 yields 1.2 for Farmer work and 1.0 for any
        // other kind. No aptitude also yields 1.0.
        return talent != null && talent.Kind == kind ? 1f + talent.Bonus : 1f;
    }

    // ---- personal gear ------------------------------------------------------

    // Owner side, once the prefab database is ready: put the saved (or first)
    // gear on the model and mark it for one save.
    internal void EnsureGear()
    {
        // The gear is handled once per ownership period, only on the owner, and only once the item
        // database exists to build items from prefabs.
        if (_gearReady || !m_nview.IsValid() || !m_nview.IsOwner() || ObjectDB.instance == null)
            return;
        _gearReady = true;
        // LoadGear reports false when nothing was ever saved, and only then is the configured
        // outfit handed out.
        if (!LoadGear())
            GiveOutfit();
        _gearDirty = true; // even an empty set needs one save to clear stale data
    }

    // Any change of the local stock (pickup, removal, drop over the portrait).
    internal void MarkGearDirty() => _gearDirty = true;

    // Owned villagers save after their gear stops changing; unowned ones
    // clear their local copy once, so a later handover loads it again.
    private void UpdateGearSync(float dt)
    {
        if (!m_nview.IsValid())
            return;
        // A non-owner empties its local stock once. The owner's saved gear on the ZDO stays the
        // only copy until this peer owns the villager again.
        if (!m_nview.IsOwner())
        {
            if (_gearReady)
            {
                _gearReady = false;
                _gearDirty = false;
                _tool = null; // the reference died with the stock
                // Items are unequipped before RemoveAll, so the visible model drops them as well.
                UnequipAllItems();
                m_inventory.RemoveAll();
            }
            return;
        }
        if (!_gearReady || !_gearDirty)
            return;
        // The timer runs only while dirty and is reset to GearSaveDelay at each save. It starts at
        // 0, so the first change saves on the next step. Later changes save after one more second
        // of dirty steps, and changes within that second share one save.
        _gearSaveTimer -= dt;
        if (_gearSaveTimer > 0f)
            return;
        _gearSaveTimer = GearSaveDelay;
        _gearDirty = false;
        SaveGear();
    }

    // The whole inventory by grid positions — armor, carry and anything
    // else that belongs to the villager. Tools are excluded: they are
    // rebuilt by the tool logic.
    private void SaveGear()
    {
        // A scratch inventory of the same size, so each item keeps its grid position in the saved
        // copy.
        var gear = new Inventory("villager_gear", null, m_inventory.GetWidth(), m_inventory.GetHeight());
        foreach (var item in m_inventory.GetAllItems().Where(i => !Gear.IsTool(i)))
            gear.AddItem(item.Clone(), item.m_gridPos); // the stock still owns the original
        var package = new ZPackage();
        gear.Save(package);
        // The serialized inventory is stored as one byte array under the gear key.
        m_nview.GetZDO().Set(ZdoGear, package.GetArray());
    }

    private bool LoadGear()
    {
        var data = m_nview.GetZDO().GetByteArray(ZdoGear);
        // An empty or missing array means no save yet. A save of an empty inventory is not empty
        // bytes, so it still loads as "saved".
        if (data == null || data.Length == 0)
            return false;
        var gear = new Inventory("villager_gear", null, m_inventory.GetWidth(), m_inventory.GetHeight());
        gear.Load(new ZPackage(data));
        foreach (var item in gear.GetAllItems().ToList())
        {
            // The saved equip flag is read and then cleared, so EquipItem runs the real equip path
            // and not an item that only looks equipped.
            var equipped = item.m_equipped;
            item.m_equipped = false;
            // AddItem's overload without grid: first free cell
            if ((m_inventory.AddItem(item, item.m_gridPos) || m_inventory.AddItem(item)) && equipped)
                EquipItem(item, false);
        }
        return true;
    }

    // The configured outfits: outfits separated by commas, the prefab names
    // of one outfit separated by +, each name trimmed.
    internal static List<string[]> ParseOutfits() =>
        (ModConfig.Outfits.Value ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(o => o.Split('+').Select(i => i.Trim()).Where(i => i.Length > 0).ToArray())
            .Where(o => o.Length > 0).ToList();

    // The first outfit: one of the configured outfits, picked once and stored,
    // each of its items created from its prefab and equipped. A missing item
    // is skipped and said so.
    private void GiveOutfit()
    {
        // ParseOutfits example: "a + b, c" gives two outfits, [a, b] and [c]. Empty pieces are
        // dropped, so an empty setting gives none and this returns with no outfit.
        var outfits = ParseOutfits();
        if (outfits.Count == 0)
            return;

        var zdo = m_nview.GetZDO();
        // -1 marks that no outfit was picked yet, so the random pick happens once and is stored.
        var chosen = zdo.GetInt(ZdoOutfit, -1);
        if (chosen < 0)
        {
            chosen = UnityEngine.Random.Range(0, outfits.Count);
            zdo.Set(ZdoOutfit, chosen);
        }
        // The modulo keeps a stored index usable after the list shrank. Example: stored 4 with 3
        // outfits gives 4 % 3 = 1.
        foreach (var name in outfits[chosen % outfits.Count])
        {
            var prefab = ObjectDB.instance.GetItemPrefab(name);
            if (prefab == null)
            {
                VillagersPlugin.Log.LogWarning($"Outfit item '{name}' not found in ObjectDB: skipped.");
                continue;
            }
            var item = PickupPrefab(prefab, 0);
            if (item != null)
            {
                // Marked in custom data as outfit gear. It is then equipped, and a later save
                // keeps it in its grid cell.
                item.m_customData["velsavik_outfit"] = "1";
                EquipItem(item, false);
            }
        }
    }

    // A fallen villager's gear drops where it fell.
    private void DropGear()
    {
        var dropped = 0;
        // Only real items are dropped, so held job tools do not fall to the ground. The list is
        // copied before the loop.
        foreach (var item in m_inventory.GetAllItems().Where(Gear.IsReal).ToList())
        {
            CaretakerTasks.Untag(item); // a repair mark is not allowed into a corpse pile
            // Each drop lands within 0.4 m of a point 0.6 m above the body, with a random yaw, so
            // items don't stack in one spot.
            var pos = transform.position + Vector3.up * 0.6f + UnityEngine.Random.insideUnitSphere * 0.4f;
            ItemDrop.DropItem(item, item.m_stack, pos, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            dropped++;
        }
        if (dropped > 0)
            VillagersPlugin.Log.LogInfo($"'{GetHoverName()}' died and dropped {dropped} item(s).");
    }

    // ---- armory: upgrades from the armory ------------------------------------

    // The best usable item of a kind in the villager's own inventory, items
    // tagged for repair excluded.
    internal ItemDrop.ItemData GetBest(Func<ItemDrop.ItemData, bool> kind) =>
        m_inventory.GetAllItems().Where(i => Gear.IsReal(i) && kind(i) && Gear.IsUsable(i) && !CaretakerTasks.IsTaggedForRepair(i))
            .OrderByDescending(Gear.Score).FirstOrDefault();

    /// <summary>
    /// Slots other than the four armor types report nothing worn.
    /// </summary>
    private ItemDrop.ItemData GetWorn(ItemDrop.ItemData.ItemType slot) => slot switch
    {
        ItemDrop.ItemData.ItemType.Helmet => m_helmetItem,
        ItemDrop.ItemData.ItemType.Chest => m_chestItem,
        ItemDrop.ItemData.ItemType.Legs => m_legItem,
        ItemDrop.ItemData.ItemType.Shoulder => m_shoulderItem,
        _ => null
    };

    // The upgrades the armory can make good on, (new, replaced): weapon,
    // shield and each armor slot by score. Only strict improvements.
    internal List<(ItemDrop.ItemData New, ItemDrop.ItemData Old)> PlanUpgrades(Inventory armory)
    {
        // A null armory gives an empty plan, so callers can pass a missing chest.
        var plan = new List<(ItemDrop.ItemData, ItemDrop.ItemData)>();
        if (armory == null)
            return plan;

        var usable = armory.GetAllItems().Where(Gear.IsUsable).ToList();
        var weapon = GetBest(Gear.IsMeleeWeapon);
        var better = usable.Where(Gear.IsMeleeWeapon).OrderByDescending(Gear.Score).FirstOrDefault();
        // A candidate must beat the current item by more than 0.01. Example: worn at 10.0 and
        // armory best at 10.005 gives no swap; 10.02 does. With nothing held, any usable weapon
        // counts.
        if (better != null && (weapon == null || Gear.Score(better) > Gear.Score(weapon) + 0.01f))
        {
            plan.Add((better, weapon));
            weapon = better; // the two-handed rule below must see the NEW weapon
        }
        // a two-handed weapon (worn or new) leaves no room for a shield
        if (weapon == null || !Gear.IsTwoHanded(weapon))
        {
            var shield = GetBest(Gear.IsShield);
            var betterShield = usable.Where(Gear.IsShield).OrderByDescending(Gear.Score).FirstOrDefault();
            if (betterShield != null && (shield == null || Gear.Score(betterShield) > Gear.Score(shield) + 0.01f))
                plan.Add((betterShield, shield));
        }
        foreach (var slot in ArmorSlots)
        {
            // Armor is compared against what is worn in the slot, not against spare pieces in the
            // villager's inventory.
            var worn = GetWorn(slot);
            var betterArmor = usable.Where(i => i.m_shared.m_itemType == slot).OrderByDescending(Gear.Score).FirstOrDefault();
            if (betterArmor != null && (worn == null || Gear.Score(betterArmor) > Gear.Score(worn) + 0.01f))
                plan.Add((betterArmor, worn));
        }
        return plan;
    }

    // Takes the planned upgrades from the armory and equips them; replaced
    // pieces go back to the armory.
    internal List<string> TakeUpgrades(Armory armory)
    {
        var gained = new List<string>();
        var chest = armory.Inventory;
        // Claimed before any item moves in or out of the chest.
        armory.ClaimForChange();
        foreach (var (item, old) in PlanUpgrades(chest))
        {
            // A planned item already gone from the chest is skipped, not failed.
            if (!chest.ContainsItem(item))
                continue;
            chest.RemoveItem(item);
            // If the villager's own inventory is full, the item goes back to the chest and nothing
            // is swapped.
            if (!m_inventory.AddItem(item))
            {
                chest.AddItem(item);
                continue;
            }
            if (old != null)
                PutBack(chest, old);
            EquipItem(item, false);
            // The localized names of what was gained are returned, in plan order.
            gained.Add(Localization.instance.Localize(item.m_shared.m_name));
        }
        // a two-handed weapon no longer needs its shield
        var weapon = GetBest(Gear.IsMeleeWeapon);
        var shield = GetBest(Gear.IsShield);
        if (weapon != null && Gear.IsTwoHanded(weapon) && shield != null)
            PutBack(chest, shield);
        // The gear changed, so the debounced save in UpdateGearSync picks it up.
        _gearDirty = true;
        return gained;
    }

    // Unequips an item and returns it to the armory if there is room.
    private void PutBack(Inventory armory, ItemDrop.ItemData item)
    {
        // Unequipped first, so the visible model drops it before it changes hands.
        if (item.m_equipped)
            UnequipItem(item, false);
        if (!Gear.IsReal(item)) // not a real item: just removed
            m_inventory.RemoveItem(item);
        else if (armory.CanAddItem(item))
        {
            m_inventory.RemoveItem(item);
            armory.AddItem(item);
        }
    }

    // Sword out, shield up: the best weapon and shield instead of the work
    // tool. Two-handed weapons leave the second hand empty.
    internal void EquipForCombat()
    {
        // The work tool is put away only when a weapon exists. Without one the villager keeps its
        // tool in hand.
        var weapon = GetBest(Gear.IsMeleeWeapon);
        if (weapon != null)
        {
            if (_tool != null)
                PutAwayTool();
            if (!weapon.m_equipped)
                EquipItem(weapon, false);
        }
        var shield = GetBest(Gear.IsShield);
        // A shield goes on only when not already equipped and when the weapon, if any, is
        // one-handed.
        if (shield != null && !shield.m_equipped && (weapon == null || !Gear.IsTwoHanded(weapon)))
            EquipItem(shield, false);
    }

    // ---- needs: food, warmth and morale, 0..100 --------------------------

    private static readonly int ZdoFood = "velsavik_villager_food".GetStableHashCode();
    private static readonly int ZdoWarmth = "velsavik_villager_warmth".GetStableHashCode();
    private static readonly int ZdoMorale = "velsavik_villager_morale".GetStableHashCode();
    private static readonly int ZdoNoFood = "velsavik_villager_no_food".GetStableHashCode();

    /// <summary>
    /// Unset needs read as 80 food, 80 warmth and 60 morale, and also when no ZDO is there.
    /// </summary>
    internal float GetFood() => GetNeed(ZdoFood, 80f);
    internal float GetWarmth() => GetNeed(ZdoWarmth, 80f);
    internal float GetMorale() => GetNeed(ZdoMorale, 60f);
    internal void SetFood(float value) => SetNeed(ZdoFood, value);
    internal void SetWarmth(float value) => SetNeed(ZdoWarmth, value);
    internal void SetMorale(float value) => SetNeed(ZdoMorale, value);

    internal bool NoFood
    {
        // The setter writes only when the value differs, so repeated equal writes leave the ZDO
        // alone.
        get => m_nview.IsValid() && m_nview.GetZDO().GetBool(ZdoNoFood, false);
        set
        {
            if (m_nview.IsValid() && m_nview.GetZDO().GetBool(ZdoNoFood, false) != value)
                m_nview.GetZDO().Set(ZdoNoFood, value);
        }
    }

    // Bed and hearth quality, 0..100.
    private static readonly int ZdoComfort = "velsavik_villager_comfort".GetStableHashCode();
    internal int GetComfort()
    {
        if (!m_nview.IsValid())
            return 0;
        // 0 when unset or without a ZDO.
        return m_nview.GetZDO().GetInt(ZdoComfort, 0);
    }
    internal void SetComfort(int value)
    {
        // Written only on a change, like NoFood.
        if (m_nview.IsValid() && m_nview.GetZDO().GetInt(ZdoComfort, 0) != value)
            m_nview.GetZDO().Set(ZdoComfort, value);
    }

    // In-game ticks of the last rest (0 = never).
    private static readonly int ZdoRested = "velsavik_villager_rested".GetStableHashCode();
    internal long GetLastRest()
    {
        if (!m_nview.IsValid())
            return 0;
        // 0 means the villager has never rested.
        return m_nview.GetZDO().GetLong(ZdoRested, 0L);
    }
    internal void MarkRested()
    {
        // Stores the current network time in ticks, the same clock WanderingSeconds compares
        // against.
        if (m_nview.IsValid() && ZNet.instance != null)
            m_nview.GetZDO().Set(ZdoRested, ZNet.instance.GetTime().Ticks);
    }

    // 0.3..1; drops while food or warmth run low, and further with low morale.
    internal float Efficiency()
    {
        // With needs turned off, efficiency stays at 1 whatever the stored values say.
        if (!ModConfig.NeedsEnabled.Value)
            return 1f;
        var basic = Mathf.Min(GetFood(), GetWarmth());
        // Food 20 and warmth 60 give basic 20 and 0.5 + 0.5 × 20 / 40 = 0.75. Morale 15 then
        // scales by 0.6 + 0.4 × 15 / 30 = 0.8, giving 0.6. The clamp keeps the result between 0.3
        // and 1.
        var efficiency = basic >= 40f ? 1f : Mathf.Lerp(0.5f, 1f, basic / 40f);
        var morale = GetMorale();
        return Mathf.Clamp(morale < 30f ? efficiency * Mathf.Lerp(0.6f, 1f, morale / 30f) : efficiency, 0.3f, 1f);
    }

    internal const float DespairMorale = 10f; // below this the day is lost to sulking

    /// <summary>
    /// Despair counts only while needs are on and morale is below 10.
    /// </summary>
    internal bool InDespair() => ModConfig.NeedsEnabled.Value && GetMorale() < DespairMorale;

    internal string DescribeNeeds()
    {
        if (!ModConfig.NeedsEnabled.Value)
            return "";
        // Values under 25 show red, values under 50 amber, higher ones green, rounded to whole
        // percent.
        string Bar(string name, float value) =>
            $"{name} <color={(value < 25f ? "#FF6060" : value < 50f ? "#FFC060" : "#A0E0A0")}>{value:0}%</color>";
        var text = $"{Bar("Food", GetFood())} · {Bar("Warmth", GetWarmth())} · {Bar("Morale", GetMorale())}";
        if (NoFood)
            text += "\n<color=#FFB060>No food in the pantry</color>";
        if (InDespair())
            text += "\n<color=#FF6060>Too unhappy to work</color>";
        // The leading newline lets GetHoverText append the result directly. With needs off the
        // empty string adds nothing.
        return "\n" + text;
    }

    private float GetNeed(int key, float initial)
    {
        // A missing view is checked as well as an invalid one, so hover text can read needs even
        // without a ZDO.
        if (m_nview == null || !m_nview.IsValid())
            return initial;
        return m_nview.GetZDO().GetFloat(key, initial);
    }

    private void SetNeed(int key, float value)
    {
        // Clamped to 0..100 before storing, so 130 is kept as 100 and -5 as 0.
        if (m_nview != null && m_nview.IsValid())
            m_nview.GetZDO().Set(key, Mathf.Clamp(value, 0f, 100f));
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Only a tap by the local player on a living villager opens the panel. Holding the key
        // does nothing.
        if (hold || user != Player.m_localPlayer || IsDead())
            return false;
        VillagerPanel.Open(this);
        // Returns false even after opening the panel.
        return false;
    }

    /// <summary>
    /// The villager takes no items handed over this way.
    /// </summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    // Claims ownership when no peer that runs the villager AI owns it, so
    // the RPC sent next gets handled.
    internal static bool TakeOverIfOrphaned(ZNetView nview)
    {
        // Nothing is claimed when this peer already owns the view or the view is invalid.
        if (nview == null || !nview.IsValid() || nview.IsOwner())
            return false;
        var owner = nview.GetZDO().GetOwner();
        // An owner of 0 always counts as orphaned. A nonzero owner is kept only when the network
        // layer is ready and reports that this owner runs the current AI; before readiness any
        // owner is replaced.
        if (owner != 0 && VillagersNetwork.Ready && VillagersNetwork.RunsCurrentAI(owner))
            return false; // someone is AI-capable (the server and/or a backup client), not an orphan
        // Claims ownership locally, so the RPC invoked right after is handled here when no AI peer
        // held the villager.
        nview.ClaimOwnership();
        return true;
    }

    private const string RpcAssign = "velsavik_villager_assign";
    private const string RpcRecall = "velsavik_villager_recall";
    private static readonly int ZdoManualIdle = "velsavik_villager_manual_idle".GetStableHashCode();

    /// <summary>
    /// Set when a player dismisses the villager, and cleared by a new assignment, a welcome or
    /// joining the village.
    /// </summary>
    internal bool ManualIdle => m_nview.IsValid() && m_nview.GetZDO().GetBool(ZdoManualIdle, false);

    internal void OrderJob(ZDOID workplace)
    {
        if (m_nview.IsValid())
        {
            TakeOverIfOrphaned(m_nview);
            // ZDOID.None is the dismiss order. The RPC goes to the current owner, which may be
            // this peer after the takeover above.
            m_nview.InvokeRPC(RpcAssign, workplace);
        }
    }

    internal void OrderRecall(Vector3 spot)
    {
        if (m_nview.IsValid())
        {
            TakeOverIfOrphaned(m_nview);
            m_nview.InvokeRPC(RpcRecall, spot);
        }
    }

    private void RPC_Recall(long sender, Vector3 spot)
    {
        // Only the owner forwards the recall, and only if a VillagerAI is attached.
        if (m_nview.IsValid() && m_nview.IsOwner())
            GetComponent<VillagerAI>()?.Recall(spot);
    }

    private void RPC_Assign(long sender, ZDOID workplaceId)
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner())
            return;
        // A None id dismisses: any job is dropped and manual idle is set, so the villager is not
        // handed a new job on its own.
        if (workplaceId.IsNone())
        {
            if (HasJob())
                LoseJob("dismissed by a player");
            // dismissed by a player: it stays idle until given a job again
            m_nview.GetZDO().Set(ZdoManualIdle, true);
            return;
        }
        var workplace = VillageWorld.GetPiece<Workplace>(workplaceId);
        // An unloaded or unknown workplace id is ignored, leaving job and idle flag untouched.
        if (workplace != null)
        {
            // taking over a workplace someone else holds is logged
            var holder = VillageWorld.WorkClaim.GetHolderName(workplace);
            // A takeover is logged only when the claim is not free for this villager and a holder
            // name is known.
            if (!VillageWorld.WorkClaim.IsFreeFor(workplace, GetId()) && holder.Length > 0)
                VillagersPlugin.Log.LogInfo($"'{GetHoverName()}' takes over the {workplace.Title} from '{holder}'.");
            // The old job is dropped only for a different workplace. Reassigning to the same one
            // keeps the job and only clears manual idle.
            if (HasJob() && GetJobId() != workplaceId)
                LoseJob("moved to another workplace by a player");
            if (GetJobId() != workplaceId)
                TakeJob(workplace);
            m_nview.GetZDO().Set(ZdoManualIdle, false);
        }
    }

    // Traits: one or two per villager, rolled once and stored on the ZDO.
    private static readonly int ZdoTraits = "velsavik_villager_traits".GetStableHashCode();
    /// <summary>
    /// Same caching scheme as the aptitude: the last parsed string and its trait list.
    /// </summary>
    private string _traitsKey;
    private List<Trait> _traits = new();

    /// <summary>
    /// Multipliers compound. Example: traits with work speed 1.1 and 0.8 give 1 × 1.1 × 0.8 = 0.88.
    /// No traits give 1.
    /// </summary>
    internal float TraitWorkSpeed => GetTraits().Aggregate(1f, (v, t) => v * t.WorkSpeed);
    internal float TraitWorkPower => GetTraits().Aggregate(1f, (v, t) => v * t.WorkPower);
    internal float TraitHunger => GetTraits().Aggregate(1f, (v, t) => v * t.Hunger);
    internal float TraitCold => GetTraits().Aggregate(1f, (v, t) => v * t.Cold);
    /// <summary>
    /// Morale is additive: trait values are summed, and no traits give 0.
    /// </summary>
    internal float TraitMorale => GetTraits().Sum(t => t.Morale);
    internal float TraitCombatDamage => GetTraits().Aggregate(1f, (v, t) => v * t.CombatDamage);
    /// <summary>
    /// The first trait with a retreat threshold of 0 or more wins. Otherwise the configured retreat
    /// health applies.
    /// </summary>
    internal float TraitRetreatAt => GetTraits().FirstOrDefault(t => t.RetreatAt >= 0f)?.RetreatAt ?? ModConfig.RetreatHealth.Value;

    internal List<Trait> GetTraits()
    {
        if (!m_nview.IsValid())
            return _traits; // the client-side copy of an unloaded villager

        var zdo = m_nview.GetZDO();
        var packed = zdo.GetString(ZdoTraits);
        // As with the aptitude, only the owner rolls and stores missing traits. Others parse what
        // they see.
        if (packed.Length == 0 && m_nview.IsOwner())
        {
            packed = RollTraits();
            zdo.Set(ZdoTraits, packed);
        }
        if (packed != _traitsKey)
        {
            _traitsKey = packed;
            // Ids are split on commas, and unknown ids are dropped by the null filter, so a
            // renamed trait disappears from the list.
            _traits = packed.Split(',').Select(Trait.Get).Where(t => t != null).ToList();
        }
        return _traits;
    }

    // 2 traits in 55% of the rolls, otherwise 1; never a trait twice or one with its opposite
    private static string RollTraits()
    {
        var picked = new List<Trait>();
        // Draws below 0.55 ask for two traits, the rest for one.
        var wanted = UnityEngine.Random.value < 0.55f ? 2 : 1;
        while (picked.Count < wanted)
        {
            var trait = Trait.All[UnityEngine.Random.Range(0, Trait.All.Length)];
            // A draw equal to a picked trait or to one's opposite is rejected and the loop draws
            // again.
            if (!picked.Any(p => p.Id == trait.Id || p.Opposite == trait.Id))
                picked.Add(trait);
        }
        // Packed as comma-joined ids, the format GetTraits splits.
        return string.Join(",", picked.Select(t => t.Id));
    }

    /// <summary>
    /// Good traits show green and bad ones red. With descriptions each sits on its own line;
    /// without, they share a line three spaces apart.
    /// </summary>
    internal string DescribeTraits(bool withDescriptions) =>
        GetTraits().Count == 0 ? ""
        : string.Join(withDescriptions ? "\n" : "   ", GetTraits().Select(t =>
            $"<color={(t.Good ? "#8FE08F" : "#FF8070")}>{t.Name}</color>" +
            (withDescriptions ? $"<color=#B8AE9A> · {t.Description}</color>" : "")));

    // ---- wandering newcomers: a villager outside the border, to befriend ----
    // A wanderer waits at the horn until a player welcomes it into the
    // village or sends it away.

    private static readonly int ZdoWanderer = "velsavik_villager_wanderer".GetStableHashCode();
    private static readonly int ZdoHorn = "velsavik_villager_horn".GetStableHashCode();
    private static readonly int ZdoArrived = "velsavik_villager_arrived".GetStableHashCode();
    private static readonly int ZdoLeaving = "velsavik_villager_leaving".GetStableHashCode();
    private const string RpcWelcome = "velsavik_villager_welcome";

    /// <summary>
    /// Flags read false without a ZDO, so an unloaded villager counts as settled and not leaving.
    /// </summary>
    internal bool IsWanderer => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZdoWanderer);
    internal bool IsLeaving => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZdoLeaving);
    /// <summary>
    /// Falls back to the current position when no horn was stored or the view is invalid.
    /// </summary>
    internal Vector3 HornPosition => m_nview.IsValid() ? m_nview.GetZDO().GetVec3(ZdoHorn, transform.position) : transform.position;
    internal float WanderingSeconds
    {
        get
        {
            if (!m_nview.IsValid() || ZNet.instance == null)
                return 0f;
            var arrived = m_nview.GetZDO().GetLong(ZdoArrived, 0L);
            // Ticks divided by TicksPerSecond. Example: 600,000,000 ticks elapsed gives 60
            // seconds. With no arrival stamp the result is 0.
            return arrived <= 0 ? 0f : (float)((ZNet.instance.GetTime().Ticks - arrived) / (double)TimeSpan.TicksPerSecond);
        }
    }

    private static readonly int ZdoHired = "velsavik_villager_hired".GetStableHashCode(); // hired: a named newcomer on its way to the horn

    internal bool IsHired => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZdoHired);

    // A hired newcomer takes the profile's look, name, traits, aptitude and
    // outfit and walks to the horn.
    internal void BecomeHired(RecruitProfile profile, Vector3 horn)
    {
        // Writes the profile's data straight to the ZDO with no owner check.
        var zdo = m_nview.GetZDO();
        profile.ApplyLook(m_visEquipment, false);
        zdo.Set(ZDOVars.s_overrideHoverName, profile.Name);
        // Stored as the profile's packed string, so GetTraits parses it later and RollTraits is
        // not used.
        zdo.Set(ZdoTraits, profile.Traits); // the profile's own, not rolled again
        SetAptitude(profile.Talent);
        zdo.Set(ZdoOutfit, profile.Outfit); // the outfit index
        // Setting the initialized flag here stops Start from rolling appearance, home or traits
        // over the profile.
        zdo.Set(ZdoInitialized, true);
        MakeWanderer(horn);
        // The hired flag is set after MakeWanderer, so a hired newcomer is a wanderer and hired at
        // once.
        zdo.Set(ZdoHired, true);
    }

    internal void MakeWanderer(Vector3 horn)
    {
        // Home moves to the horn along with the horn position, so the newcomer's routine centers
        // on the horn.
        var zdo = m_nview.GetZDO();
        zdo.Set(ZdoWanderer, true);
        zdo.Set(ZdoHorn, horn);
        zdo.Set(ZdoHome, horn);
        // Stamped with network time, which WanderingSeconds measures from.
        zdo.Set(ZdoArrived, ZNet.instance.GetTime().Ticks);
    }

    // A hired newcomer that reached the horn becomes a plain villager.
    internal void JoinVillage()
    {
        // Only the owner settles the newcomer. Home stays at the horn, and manual idle is cleared
        // so it can be given work.
        if (m_nview.IsValid() && m_nview.IsOwner())
        {
            var zdo = m_nview.GetZDO();
            zdo.Set(ZdoWanderer, false);
            zdo.Set(ZdoHired, false);
            zdo.Set(ZdoHome, HornPosition);
            zdo.Set(ZdoManualIdle, false);
            VillagersPlugin.Log.LogInfo($"'{GetHoverName()}' reaches the horn and joins the village.");
        }
    }

    internal void AnswerWanderer(bool welcome)
    {
        if (m_nview.IsValid())
        {
            TakeOverIfOrphaned(m_nview); // a wanderer's owner can be gone
            // The welcome goes to the owner. If that owner is gone, this peer claims the villager
            // first so the answer is handled.
            m_nview.InvokeRPC(RpcWelcome, welcome);
        }
    }

    // A wanderer that nobody answered leaves on its own.
    internal void StartLeaving()
    {
        // Once set, RPC_Welcome ignores later answers, so a leaving wanderer cannot be welcomed
        // back.
        if (m_nview.IsValid() && m_nview.IsOwner())
            m_nview.GetZDO().Set(ZdoLeaving, true);
    }

    private void RPC_Welcome(long sender, bool welcome)
    {
        // Answers count only on the owner and only for a wanderer that is not already leaving, so
        // a second answer changes nothing.
        if (!m_nview.IsValid() || !m_nview.IsOwner() || !IsWanderer || IsLeaving)
            return;
        var zdo = m_nview.GetZDO();
        if (welcome)
        {
            // Welcoming clears the wanderer flag, keeps the horn as home and clears manual idle,
            // so the villager can take work.
            zdo.Set(ZdoWanderer, false);
            zdo.Set(ZdoHome, HornPosition);
            zdo.Set(ZdoManualIdle, false);
            VillagersPlugin.Log.LogInfo($"'{GetHoverName()}' is welcomed into the village.");
        }
        else
        {
            // A wanderer sent away is marked as leaving, the same flag StartLeaving sets when
            // nobody answers.
            zdo.Set(ZdoLeaving, true);
            VillagersPlugin.Log.LogInfo($"'{GetHoverName()}' is sent away.");
        }
    }
}
