using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Villagers;

/// <summary>
/// The village horn: blow it to see today's newcomer candidates, hire one for
/// coins, and a while later the hired newcomer arrives by the horn.
/// - Only useful when something is missing: a free bed within reach and (if needs
///   are on) food in a Village Pantry.
/// - Then the horn goes quiet for a while (configurable).
/// </summary>
public class VillageHorn : MonoBehaviour, Hoverable, Interactable
{
    internal const string PrefabName = "VillageHorn_Velsavik";
    internal const int CandidateCount = 3;

    // ZDO keys:
    // - last   : time of last use (cooldown)
    // - pending: time the arrival is scheduled for
    // - candidates / candidatesDay: today's roomate candidates, one shared set
    // - hired  : profile of the hired newcomer
    private static readonly int ZdoLastBlow = ("velsavik_horn_last").GetStableHashCode();
    private static readonly int ZdoPending = ("velsavik_horn_pending").GetStableHashCode();
    private static readonly int ZdoCandidates = ("velsavik_horn_candidates").GetStableHashCode();
    private static readonly int ZdoCandidatesDay = ("velsavik_horn_candidates_day").GetStableHashCode();
    private static readonly int ZdoHiredProfile = ("velsavik_horn_hired").GetStableHashCode();

    private const string RpcSound = "velsavik_horn_sound";
    private const string RpcHire = "velsavik_horn_hire";       // int index, string profile
    private const string RpcRefund = "velsavik_horn_refund";   // int coins
    private const string RpcHired = "velsavik_horn_hired";     // string name
    private const string RpcArrived = "velsavik_horn_arrived"; // string name ("" = wanderer)

    private const string CallSound = "sfx_eikthyr_alert";
    private const string CoinPrefabName = "Coins";

    private ZNetView _nview;

    internal bool IsValid => _nview != null && _nview.IsValid();

    private static long Now => ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0;
    private static float DayLength => EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800f;
    private static long Today => ZNet.instance != null ? (long)(ZNet.instance.GetTimeSeconds() / DayLength) : 0;

    internal bool Pending => _nview.GetZDO().GetLong(ZdoPending, 0) > 0;

    internal List<RecruitProfile> Candidates =>
        RecruitProfile.UnpackAll(_nview.GetZDO().GetString(ZdoCandidates, ""));

    // The PREFAB's own item (coins) - getting the name from here, tokens included,
    // keeps inventory.RemoveItem and the message checks in sync.
    internal static string CoinName
    {
        get
        {
            GameObject coin = ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab(CoinPrefabName)
                : null;
            // Falls back to the "$item_coins" token when the ObjectDB or coin prefab is not loaded
            // yet.
            return coin != null ? coin.GetComponent<ItemDrop>().m_itemData.m_shared.m_name : "$item_coins";
        }
    }

    internal static Sprite CoinIcon
    {
        get
        {
            GameObject coin = ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab(CoinPrefabName)
                : null;
            return coin != null ? coin.GetComponent<ItemDrop>().m_itemData.GetIcon() : null;
        }
    }

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
        // An invalid network view leaves the horn unregistered and without RPCs or arrival
        // polling.
        if (_nview == null || !_nview.IsValid())
        {
            return;
        }
        VillageWorld.Register(this);
        _nview.Register(RpcSound, RPC_Sound);
        _nview.Register<int, string>(RpcHire, RPC_Hire);
        _nview.Register<int>(RpcRefund, RPC_Refund);
        _nview.Register<string>(RpcHired, RPC_Hired);
        _nview.Register<string>(RpcArrived, RPC_Arrived);
        // Polls arrival every 2 s, starting 2 s after the horn loads.
        InvokeRepeating(nameof(CheckArrival), 2f, 2f);
    }

    // ---- Cooldown ----

    internal float CooldownLeft()
    {
        long last = _nview.GetZDO().GetLong(ZdoLastBlow, 0);
        // A horn never used has no cooldown.
        if (last == 0)
        {
            return 0f;
        }
        // Ticks to seconds: 10 minutes elapsed is 6,000,000,000 ticks, or 600 s.
        float elapsedSeconds = (Now - last) / (float)TimeSpan.TicksPerSecond;
        // Cooldown is in game days: 1 day at 1800 s per day, with 600 s gone, leaves 1200 s.
        return Mathf.Max(0f, ModConfig.HornCooldownDays.Value * DayLength - elapsedSeconds);
    }

    /// <summary>What's missing for a recruit to be useful, or null when nothing is.</summary>
    internal string MissingRoom()
    {
        float recruitRadius = ModConfig.RecruitRadius.Value;
        // Beds are searched no farther than the recruit radius, even when BedSearchRadius is
        // larger.
        float bedRadius = Mathf.Min(recruitRadius, ModConfig.BedSearchRadius.Value);
        bool hasFreeBed = VillageWorld.FindPieces<Bed>(transform.position, bedRadius)
            .Any(b => VillageWorld.IsBedFreeFor(b, ZDOID.None));
        if (!hasFreeBed)
        {
            return $"No free bed within {bedRadius:0} m of the horn";
        }
        if (ModConfig.NeedsEnabled.Value)
        {
            bool hasPantry = VillageWorld.FindPieces<Pantry>(transform.position, recruitRadius)
                .Any(p => p.FoodCount() > 0);
            if (!hasPantry)
            {
                return $"No food in a Village Pantry within {recruitRadius:0} m";
            }
        }
        return null;
    }

    /// <summary>
    /// Draws today's roomates. They stay the same for every player until one is
    /// hired or the day changes: nobody can reroll a better offer. Returns true
    /// when a new set was drawn.
    /// </summary>
    private bool EnsureCandidates()
    {
        ZDO zdo = _nview.GetZDO();
        // The set is reused only when it is complete and drawn today; an emptied set or a new day
        // draws again.
        if (Candidates.Count == CandidateCount && zdo.GetLong(ZdoCandidatesDay, -1) == Today)
        {
            return false;
        }
        // Names already worn by villagers, plus each new draw, are excluded so the three
        // candidates and the village never share a name.
        HashSet<string> taken = new HashSet<string>(Villager.All.Select(v => v.GetHoverName()));
        List<RecruitProfile> drawn = new List<RecruitProfile>();
        for (int i = 0; i < CandidateCount; i++)
        {
            RecruitProfile candidate = RecruitProfile.Roll(taken);
            taken.Add(candidate.Name);
            drawn.Add(candidate);
        }
        // Ownership is claimed before writing so the set is stored by the peer that drew it.
        _nview.ClaimOwnership();
        zdo.Set(ZdoCandidates, RecruitProfile.PackAll(drawn));
        zdo.Set(ZdoCandidatesDay, Today);
        VillagersPlugin.Log.LogInfo(
            $"Village horn at {transform.position:F0}: {string.Join(", ", drawn.Select(c => $"{c.Name} ({c.Traits}, {c.Cost} coins)"))} answer.");
        return true;
    }

    // ---- Blowing ----

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Only the local player's own press acts; holding the key does nothing.
        if (hold || !IsValid || user != Player.m_localPlayer)
        {
            return false;
        }
        if (Pending)
        {
            user.Message(MessageHud.MessageType.Center, "Someone is already on the way");
            return false;
        }
        float left = CooldownLeft();
        if (left > 0f)
        {
            user.Message(MessageHud.MessageType.Center, "The horn can call again in " + FormatTime(left));
            return false;
        }
        // The note only sounds when a new set of candidates is drawn.
        if (EnsureCandidates())
        {
            _nview.InvokeRPC(ZNetView.Everybody, RpcSound);
        }
        Villagers.UI.RecruitPanel.Open(this);
        return true;
    }

    /// <summary>
    /// Called from the panel on the local player's machine. Validates
    /// everything (the panel may be stale if someone else fired first) and then
    /// charges the player and asks the horn's owner to schedule the arrival.
    /// </summary>
    internal string TryHire(int index)
    {
        Player player = Player.m_localPlayer;
        if (!IsValid || player == null)
        {
            return "The horn is out of reach";
        }
        if (Pending)
        {
            return "Someone is already on the way";
        }
        string missing = MissingRoom();
        if (missing != null)
        {
            return missing;
        }
        IReadOnlyList<RecruitProfile> drawn = Candidates;
        if (index < 0 || index >= drawn.Count)
        {
            return "They are gone";
        }
        RecruitProfile chosen = drawn[index];
        if (CountCoins(player) < chosen.Cost)
        {
            return $"{chosen.Name} asks {chosen.Cost} coins";
        }
        // Takes the horn over first when its owner is gone, so RPC_Hire has an owner to run on.
        Villager.TakeOverIfOrphaned(_nview);
        // Coins are taken here, before the owner confirms; RPC_Hire refunds them if the hire turns
        // out stale.
        player.GetInventory().RemoveItem(CoinName, chosen.Cost);
        _nview.InvokeRPC(RpcHire, index, chosen.Pack());
        return null;
    }

    private void RPC_Hire(long sender, int index, string packed)
    {
        // Only the owner holds the candidates and the pending state.
        if (!_nview.IsOwner())
        {
            return;
        }
        IReadOnlyList<RecruitProfile> drawn = Candidates;
        RecruitProfile entry = RecruitProfile.Unpack(packed);

        // Too late if somebody else took the horn, if no candidates were drawn,
        // or if the panel showed stale names: refund and say so.
        bool stale = entry == null || Pending || CooldownLeft() > 0f
            || index < 0 || index >= drawn.Count || drawn[index].Pack() != packed;
        if (stale)
        {
            // An unreadable profile has no cost to return, so nothing is refunded.
            if (entry != null)
            {
                _nview.InvokeRPC(sender, RpcRefund, entry.Cost);
            }
            return;
        }
        ZDO zdo = _nview.GetZDO();
        zdo.Set(ZdoHiredProfile, packed);
        // Arrival time in ticks: with WandererArrivalSeconds at 30, Now + 30 * 10,000,000 ticks.
        zdo.Set(ZdoPending, Now + (long)(ModConfig.WandererArrivalSeconds.Value * TimeSpan.TicksPerSecond));
        // The cooldown counts from the hire, not from the blow that opened the panel.
        zdo.Set(ZdoLastBlow, Now);
        // Clearing the candidates forces a fresh draw at the next blow, even on the same day.
        zdo.Set(ZdoCandidates, "");
        VillagersPlugin.Log.LogInfo(
            $"Village horn at {transform.position:F0}: {entry.Name} hired for {entry.Cost} coins.");
        _nview.InvokeRPC(ZNetView.Everybody, RpcHired, entry.Name);
    }

    private void RPC_Refund(long sender, int amount)
    {
        Player player = Player.m_localPlayer;
        GameObject coin = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(CoinPrefabName) : null;
        if (player == null || coin == null || amount <= 0)
        {
            return;
        }
        if (!player.GetInventory().AddItem(coin, amount))
        {
            ItemDrop.DropItem(coin.GetComponent<ItemDrop>().m_itemData.Clone(), amount,
                player.transform.position + Vector3.up, Quaternion.identity);
        }
        player.Message(MessageHud.MessageType.Center,
            "Too late: someone else answered the horn first. Your coins are back");
    }

    private void RPC_Hired(long sender, string name)
    {
        Player player = Player.m_localPlayer;
        // Only players within 120 m see the hire message.
        if (player != null && Vector3.Distance(player.transform.position, transform.position) < 120f)
        {
            MessageHud hud = MessageHud.instance;
            if (hud != null)
            {
                hud.ShowMessage(MessageHud.MessageType.Center,
                    name + " accepts: they will be at the horn soon");
            }
        }
    }

    internal static int CountCoins(Player player)
    {
        return player != null ? player.GetInventory().CountItems(CoinName) : 0;
    }

    private void RPC_Sound(long sender)
    {
        // Everybody in range hears and sees the note
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(CallSound) : null;
        if (prefab != null)
        {
            // Spawning with ZNetView init disabled keeps the sound effect local to each client
            // rather than a networked object.
            ZNetView.m_forceDisableInit = true;
            try
            {
                GameObject.Instantiate(prefab, transform.position + Vector3.up * 1.5f, Quaternion.identity);
            }
            finally
            {
                ZNetView.m_forceDisableInit = false;
            }
        }
        Player p = Player.m_localPlayer;
        if (p != null && Vector3.Distance(p.transform.position, transform.position) < 80f)
        {
            MessageHud hud = MessageHud.instance;
            if (hud != null)
            {
                hud.ShowMessage(MessageHud.MessageType.TopLeft,
                    "The village horn calls: newcomers answer...");
            }
        }
    }

    // ---- Arrival (semi-random) ----

    // Polled every 2 s. Only the horn owner consumes the pending state. If the
    // owner cannot bring the newcomer, a nearby player takes the horn over when
    // it is orphaned, so walking away never strands the villager.
    private void CheckArrival()
    {
        if (!_nview.IsValid())
        {
            return;
        }
        ZDO zdo = _nview.GetZDO();
        long when = zdo.GetLong(ZdoPending, 0);
        // Non-owners only act when an arrival is pending, they are within 64 m and they can take
        // over an orphaned horn; after that they fall through as the owner.
        if (!_nview.IsOwner())
        {
            Player player = Player.m_localPlayer;
            if (when == 0 || player == null
                || Vector3.Distance(player.transform.position, transform.position) > 64f // activation range
                || !Villager.TakeOverIfOrphaned(_nview))
            {
                return;
            }
            VillagersPlugin.Log.LogInfo(
                $"Village horn at {transform.position:F0} taken over: " +
                "its owner cannot bring the newcomer.");
        }
        if (when == 0 || Now < when)
        {
            return;
        }
        // Pending and hired profile are cleared before spawning, so the next 2 s poll cannot spawn
        // a second newcomer.
        zdo.Set(ZdoPending, 0L);
        RecruitProfile hired = RecruitProfile.Unpack(zdo.GetString(ZdoHiredProfile, ""));
        zdo.Set(ZdoHiredProfile, "");
        // With no villager prefab the pending hire is dropped; the coins are not returned.
        if (VillagerFactory.Prefab == null)
        {
            return;
        }
        // A hired newcomer appears right by the horn; without a readable profile a wanderer
        // appears 45 to 65 m away.
        Vector3 spot = hired != null ? SpotByTheHorn() : SpawnSpot();
        Vector3 toward = transform.position - spot;
        toward.y = 0f;
        GameObject instance = Instantiate(VillagerFactory.Prefab, spot,
            toward.sqrMagnitude > 0.01f ? Quaternion.LookRotation(-toward) : Quaternion.identity);
        Villager villager = instance.GetComponent<Villager>();
        if (hired != null)
        {
            villager.BecomeHired(hired, transform.position);
            villager.JoinVillage();
        }
        else
        {
            villager.MakeWanderer(transform.position);
        }
        VillagersPlugin.Log.LogInfo($"{hired?.Name ?? "A wanderer"} answers the horn, appearing at {spot:F1}.");
        _nview.InvokeRPC(ZNetView.Everybody, RpcArrived, hired?.Name ?? "");
    }

    private void RPC_Arrived(long sender, string name)
    {
        Player player = Player.m_localPlayer;
        if (player != null && Vector3.Distance(player.transform.position, transform.position) < 120f)
        {
            MessageHud hud = MessageHud.instance;
            if (hud != null)
            {
                hud.ShowMessage(MessageHud.MessageType.Center,
                    name.Length > 0 ? name + " has arrived at the village horn" : "A wanderer answers the call of the horn");
            }
        }
    }

    /// <summary>
    /// A free spot right by the horn: used when somebody was hired, so
    /// you find them where you blew. Walks around the horn until the
    /// ground is free.
    /// </summary>
    internal Vector3 SpotByTheHorn()
    {
        Vector3 center = transform.position;
        int mask = LayerMask.GetMask("piece", "Default", "static_solid", "terrain");
        // 24 tries at 47 degree steps, at radii 2, 2.8 and 3.6 m in turn, cast from 2 m above down
        // for up to 5 m.
        for (int i = 0; i < 24; i++)
        {
            Vector3 p = center
                + Quaternion.Euler(0f, i * 47f, 0f) * Vector3.forward
                * (2f + (i % 3) * 0.8f) + Vector3.up * 2f;
            if (Physics.Raycast(p, Vector3.down, out RaycastHit hit, 5f, mask, QueryTriggerInteraction.Ignore))
            {
                Vector3 onMesh = hit.point;
                if (VillagerNavMesh.Sample(onMesh, 1f, out Vector3 snapped))
                {
                    onMesh = snapped;
                }
                // Skipped when more than 2 m above or below the horn, within 0.3 m of water, or
                // when a 0.35 m capsule from 0.5 to 1.6 m up hits something.
                if (Mathf.Abs(onMesh.y - center.y) > 2f
                    || onMesh.y < ZoneSystem.instance.m_waterLevel + 0.3f
                    || Physics.CheckCapsule(
                        onMesh + Vector3.up * 0.5f, onMesh + Vector3.up * 1.6f, 0.35f,
                        mask, QueryTriggerInteraction.Ignore))
                {
                    continue;
                }
                return onMesh + Vector3.up * 0.1f;
            }
        }
        // When no spot passes, falls back to 2 m in front of the horn without checking the ground.
        return center + transform.forward * 2f + Vector3.up * 0.3f;
    }

    private Vector3 SpawnSpot()
    {
        Vector3 center = transform.position;
        for (int i = 0; i < 30; i++)
        {
            float angle = UnityEngine.Random.Range(0f, 360f);
            Vector3 p = center + Quaternion.Euler(0f, angle, 0f) * Vector3.forward
                * UnityEngine.Random.Range(45f, 65f);
            p.y = ZoneSystem.instance.GetGroundHeight(p);
            // Needs ground at least 0.5 m above water and no building within 8 m.
            if (p.y >= ZoneSystem.instance.m_waterLevel + 0.5f
                && !VillageWorld.AnyBuildingNear(p, 8f))
            {
                return p + Vector3.up * 0.3f;
            }
        }
        // After 30 failed tries, a random point within 12 m of the horn is used without the water
        // or building check.
        Vector3 fallback = center + UnityEngine.Random.insideUnitSphere * 12f;
        fallback.y = ZoneSystem.instance.GetGroundHeight(fallback) + 0.3f;
        return fallback;
    }

    internal static string FormatTime(float seconds)
    {
        // Minutes are rounded up: 61 s shows as "2 min", 59.2 s as "60 s".
        return seconds >= 60f
            ? $"{Mathf.CeilToInt(seconds / 60f)} min"
            : $"{Mathf.CeilToInt(seconds)} s";
    }

    public string GetHoverName() => "Village Horn";

    public string GetHoverText()
    {
        if (!IsValid)
        {
            return GetHoverName();
        }
        string status;
        if (Pending)
        {
            status = "A newcomer is on the way";
        }
        else if (CooldownLeft() > 0f)
        {
            status = "Can call again in " + FormatTime(CooldownLeft());
        }
        else
        {
            string missing = MissingRoom();
            status = missing == null
                ? "<color=#8FE08F>Ready: the village has room</color>"
                : $"<color=#FFB060>{missing}</color>";
        }
        return GetHoverName()
            + "\n<size=80%><color=#C8C8C8>" + status + "</color></size>\n"
            + Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] Blow the horn");
    }

    public float GetHoverOffset() => 0f;

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
