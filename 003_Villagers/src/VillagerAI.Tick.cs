using System.Linq;
using UnityEngine;

namespace Villagers;

/// <summary>
/// The villager brain's start and its tick: what the game's AI update runs each frame, in the
/// order the routines expect (a wanderer's walk, danger, a call to the horn, a meal, then the
/// day's work or the evening haul and the night in bed).
/// </summary>
public partial class VillagerAI : BaseAI
{
    private Character _threat;
    private float _attackTimer;
    private float _armoryTimer;

    protected override void Awake()
    {
        base.Awake();
        _villager = GetComponent<Villager>();
    }

    public override bool UpdateAI(float dt)
    {
        // Only the owner runs the villager; the other peers see its synced state.
        if (_villager == null || !m_nview.IsValid() || !m_nview.IsOwner() || _villager.IsDead())
            return false;
        UpdateNeeds(dt);
        UpdateJob(dt);
        // A door or bridge left behind by a walk that stopped elsewhere is let go first.
        AbandonDoorIfIdle();
        AbandonBridgeIfIdle();
        // Whatever it turns to other than leisure ends the leisure, so a seat lets it go.
        if (UpdateWanderer(dt) || UpdateSafety(dt) || UpdateRecall(dt) || UpdateEating(dt) || UpdateArmory(dt))
        {
            EndLeisure();
            return true;
        }
        if (IsBedtime())
        {
            EndLeisure();
            // The evening haul (the caretaker's sorting) comes first, then bed.
            if (!UpdateHaul(dt))
                UpdateNight(dt);
            return true;
        }
        if (_villager.InBed())
            _villager.WakeUp();
        _villager.StandUp();
        var workplace = VillageWorld.GetPiece<Workplace>(_villager.GetJobId());
        if (_villager.InDespair())
            IdleWithoutWork(dt, VillagerState.Despair);
        else if (workplace != null)
        {
            // Only a villager idle at its work (IdleWithoutWork) stays at leisure.
            _idleAtWork = false;
            Work(dt, workplace);
            if (!_idleAtWork)
                EndLeisure();
        }
        else
            Relax(dt);
        return true;
    }

    /// <summary>
    /// Meets a threat with its best weapon, or runs FleeDistance away from one that is too strong
    /// (a boss, or TooStrongFactor times its own health), when hurt below its retreat share, or
    /// when it has no weapon. True while a threat holds it.
    /// </summary>
    private bool UpdateSafety(float dt)
    {
        if ((_threatScanTimer -= dt) <= 0f)
        {
            _threatScanTimer = 1f;
            _threat = FindThreat();
        }
        if (_threat == null || _threat.IsDead())
        {
            _threat = null;
            return false;
        }
        if (_villager.IsAttached())
            _villager.WakeUp();
        StopWork();
        EndLeisure();
        Vector3 away = transform.position - _threat.transform.position;
        away.y = 0f;
        float distance = away.magnitude;
        ItemDrop.ItemData weapon = _villager.GetBest(Gear.IsMeleeWeapon);
        if (weapon == null || _threat.IsBoss() || _threat.GetMaxHealth() > ModConfig.TooStrongFactor.Value * m_character.GetMaxHealth()
            || m_character.GetHealthPercentage() < _villager.TraitRetreatAt)
        {
            _villager.SetState(VillagerState.Fleeing);
            GoTo(dt, transform.position + (distance > 0.1f ? away / distance : transform.forward) * ModConfig.FleeDistance.Value, 1f, true);
            return true;
        }
        _villager.SetState(VillagerState.Fighting);
        _villager.EquipForCombat();
        if (distance > 2f)
        {
            GoTo(dt, _threat.transform.position, 1.5f, true);
            return true;
        }
        StopMoving();
        LookAt(_threat.transform.position);
        if ((_attackTimer -= dt) > 0f)
            return true;
        _attackTimer = ModConfig.AttackInterval.Value;
        var hit = new HitData { m_damage = weapon.GetDamage(), m_point = _threat.GetCenterPoint(), m_dir = -away.normalized, m_toolTier = (short)weapon.m_shared.m_toolTier };
        hit.m_damage.Modify(ModConfig.CombatDamage.Value * _villager.TraitCombatDamage);
        hit.SetAttacker(m_character);
        _threat.Damage(hit);
        VillagersPlugin.LogActivity($"'{_villager.GetHoverName()}' hits {_threat.GetHoverName()} ({hit.GetTotalDamage():0}).");
        return true;
    }

    /// <summary>Once a minute, and while idle, fetches better gear from an armory near home.</summary>
    private bool UpdateArmory(float dt)
    {
        if ((_armoryTimer -= dt) > 0f)
            return false;
        var armory = VillageWorld.FindPieces<Armory>(_villager.GetHome(), ModConfig.JobSearchRadius.Value)
            .FirstOrDefault(a => _villager.PlanUpgrades(a.Inventory).Count > 0);
        if (armory == null)
        {
            _armoryTimer = 60f;
            return false;
        }
        _villager.SetState(VillagerState.Resupplying);
        m_character.SetWalk(true);
        if (!ApproachPiece(dt, armory) || armory.IsInUse())
            return true;
        var gained = _villager.TakeUpgrades(armory);
        VillagersPlugin.LogActivity($"'{_villager.GetHoverName()}' takes {string.Join(", ", gained)} from the armory.");
        _armoryTimer = 60f;
        return false;
    }

    /// <summary>
    /// The night: a villager without a bed takes the nearest free one within BedSearchRadius of its
    /// home and sleeps in it; without any it sits by a warm fire, or else stays near home.
    /// </summary>
    private void UpdateNight(float dt)
    {
        Bed bed = VillageWorld.GetPiece<Bed>(_villager.GetBedId());
        if (bed == null && !_villager.HasBed() || bed != null && !VillageWorld.IsBedFreeFor(bed, _villager.GetId()))
        {
            if (_villager.HasBed())
                _villager.LoseBed("taken");
            bed = VillageWorld.FindFreeBed(_villager.GetHome(), ModConfig.BedSearchRadius.Value, _villager.GetId());
            if (bed != null)
                _villager.TakeBed(bed);
        }
        if (_villager.InBed())
        {
            _villager.SetState(VillagerState.Sleeping);
            _villager.MarkRested();
            return;
        }
        EndLeisure();
        _villager.PutAwayTool();
        m_character.SetWalk(true);
        if (bed != null)
        {
            _villager.SetState(VillagerState.GoingToBed);
            if (ApproachPiece(dt, bed))
                _villager.SleepIn(bed);
            return;
        }
        Fireplace fire = VillageWorld.FindWarmFire(_villager.GetHome(), ModConfig.FireSearchRadius.Value);
        if (fire == null)
        {
            Wander(dt, _villager.GetHome(), VillagerState.ReturningHome);
            return;
        }
        _villager.SetState(VillagerState.WarmingUp);
        if (GoTo(dt, fire.transform.position, 2f))
        {
            StopMoving();
            _villager.SitDown();
        }
    }
}
