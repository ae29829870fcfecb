/*
 * Lets a placed board open the roster window for the local player, and carries roster and reset
 * requests between client and server over two Jotunn RPCs. Request and RequestReset answer
 * directly when running on the server. Otherwise they send a package to the server peer, whose
 * handler builds the text or performs the reset and sends strings back to the sender. The client
 * handlers then write those strings into RosterUI's static Text, Names and Status, which the
 * window polls. InitRpc must run before any client send, since both RPC fields stay null until
 * then. AllBoards tracks loaded boards for the server's proximity check on resets.
 */
using Jotunn.Managers;
using UnityEngine;

namespace Villagers;

// A wooden board that shows who is living in this village. Click it to open the
// roster window.
public class RosterBoard : MonoBehaviour, Hoverable, Interactable
{
    public string GetHoverText() => "Village Roster\n[<color=yellow><b>$KEY_Use</b></color>] Open";
    public string GetHoverName() => "Village Roster";
    public float GetHoverOffset() => 0f;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Only a tap, not a hold, by the local player opens the window; other humanoids and remote
        // players get false.
        if (hold || user is not Player p || p != Player.m_localPlayer) return false;
        RosterUI.Show(this);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    // --- networking ---
    private static Jotunn.Entities.CustomRPC _rpc;
    private static Jotunn.Entities.CustomRPC _reset;

    public static void InitRpc()
    {
        // Each RPC name carries both directions: the server handler answers the sender on the same
        // RPC, and the client handler consumes that answer.
        _rpc = NetworkManager.Instance.AddRPC("vv_roster", OnServer, OnClient);
        _reset = NetworkManager.Instance.AddRPC("vv_roster_reset", OnResetServer, OnResetClient);
    }

    // Ask the server to move a villager back to its village stone.
    public static void RequestReset(string name, Vector3 at)
    {
        var me = Player.m_localPlayer;
        string by = me ? me.GetPlayerName() : "?";
        // On the server the reset runs in-process and writes the status at once, with no RPC.
        if (ZNet.instance && ZNet.instance.IsServer()) { RosterUI.Status = VillagerBrain.ResetByName(name, by); return; }
        long srv = VillagersApi.ServerPeerId();
        // A server peer id of 0 is treated as having no connection.
        if (srv == 0) { RosterUI.Status = "not connected to a server"; return; }
        // The write order (name, position, sender name) must match the reads in OnResetServer.
        var pkg = new ZPackage(); pkg.Write(name); pkg.Write(at); pkg.Write(by);
        _reset.SendPackage(srv, pkg);
    }

    private static System.Collections.IEnumerator OnResetServer(long sender, ZPackage pkg)
    {
        string status;
        try
        {
            string n = pkg.ReadString();
            Vector3 at = pkg.ReadVector3();
            string by = pkg.ReadString();
            var peer = ZNet.instance.GetPeer(sender);
            // When the peer is found, its own reference position is checked rather than the
            // position it sent; the sent position is used only if the peer lookup fails.
            Vector3 pp = peer != null ? peer.GetRefPos() : at;
            // A reset is allowed only within 15 units of a board loaded on the server; destroyed
            // entries fail the null check and are skipped.
            bool near = System.Linq.Enumerable.Any(AllBoards, b => b && Vector3.Distance(b.transform.position, pp) < 15f);
            status = near ? VillagerBrain.ResetByName(n, by) : "reset refused: stand near a Village Roster board";
        }
        catch (System.Exception e) { status = "reset error on server: " + e.Message; }
        // A reply goes out even after an error, so the client's "resetting..." status is always
        // replaced.
        var resp = new ZPackage(); resp.Write(status);
        _reset.SendPackage(sender, resp);
        yield break;
    }

    private static System.Collections.IEnumerator OnResetClient(long sender, ZPackage pkg)
    {
        RosterUI.Status = pkg.ReadString();
        yield break;
    }
    /// <summary>Every loaded roster board in the world (filled while they are loaded).</summary>
    public static readonly System.Collections.Generic.List<RosterBoard> AllBoards = new();
    /// <summary>
    /// Awake and OnDestroy keep AllBoards in step with the board instances currently loaded.
    /// </summary>
    private void Awake() { AllBoards.Add(this); }
    private void OnDestroy() { AllBoards.Remove(this); }

    /// <summary>Ask the server for a fresh roster; the window updates when it arrives.</summary>
    public static void Request(Vector3 at)
    {
        if (ZNet.instance && ZNet.instance.IsServer())
        {
            // On the server the window's strings are filled directly on every poll.
            RosterUI.Text = Build(at);
            RosterUI.Names = NameList(at);
            return;
        }
        long srv = VillagersApi.ServerPeerId();
        if (srv == 0) { RosterUI.Text = "not connected to a server"; return; }
        var pkg = new ZPackage();
        // Only the board position is sent; the server chooses the village from it.
        pkg.Write(at);
        _rpc.SendPackage(srv, pkg);
    }

    private static System.Collections.IEnumerator OnServer(long sender, ZPackage pkg)
    {
        string txt;
        // Names starts empty so that, if reading fails, the reply still carries two strings and
        // the client shows no reset buttons.
        string names = "";
        try { Vector3 at = pkg.ReadVector3(); txt = Build(at); names = NameList(at); }
        catch (System.Exception e) { txt = "roster error on server: " + e.Message; }
        var resp = new ZPackage(); resp.Write(txt); resp.Write(names);
        _rpc.SendPackage(sender, resp);
        yield break;
    }

    private static System.Collections.IEnumerator OnClient(long sender, ZPackage pkg)
    {
        RosterUI.Text = pkg.ReadString();
        // The second string is read inside a try, so a reply holding only the text leaves Names
        // empty instead of throwing.
        try { RosterUI.Names = pkg.ReadString(); } catch { RosterUI.Names = ""; }
        yield break;
    }

    private static string Nm(ItemDrop.ItemData i)
    {
        string n = i.m_shared.m_name;
        if (Localization.instance != null) n = Localization.instance.Localize(n);
        // Strips the prefix from names that stay unlocalized, so "$item_wood" becomes "wood".
        return n.Replace("$item_", "");
    }

    private static string Stats(VillagerBrain v, ZDO z)
    {
        // The clamp keeps the index inside StoneNames from 1 upward: tier 0 shows as tier 1, and a
        // tier past the end shows the last name.
        int tier = Mathf.Clamp(v.Tier, 1, Recruitment.StoneNames.Length - 1);
        string perk = v.Trait <= 0 ? "None" : (v.TraitName + " (" + PerkInfo(v.Trait) + ")");
        string moveLine = v.Trait == 1 ? $"+{Pct(VillagerBrain.SwiftMult)}%" : "none";
        // current state of the taking-a-hit rule
        double weakLeft = z.GetFloat("vv_weak_until", 0f) - (ZNet.instance ? ZNet.instance.GetTimeSeconds() : 0);
        string weakLine = weakLeft > 0
            ? $"<color=#ff8080>WEAKENED</color> ({Mathf.FloorToInt((float)weakLeft / 60f)}m left: HP x{Death.WeakHealth:0.0#}, work x{Death.WeakWork:0.0#})"
            : "healthy";
        return $"Tier {tier} ({Recruitment.StoneNames[tier]})  Perk: {perk}\n" +
               $"  Work x{v.WorkMult:0.00}  Carry {v.CarryMax}  Move bonus: {moveLine}  Status: {weakLine}";
    }

    /// <summary>
    /// Turns a multiplier into a percent bonus: 1.25 gives 25, and 0.9 gives -10.
    /// </summary>
    private static int Pct(float m) => Mathf.RoundToInt((m - 1f) * 100f);

    /// <summary>
    /// Maps trait numbers to descriptions; Stats handles 0 and below as "None", and any other
    /// unlisted value reads "no effect".
    /// </summary>
    private static string PerkInfo(int t) => t switch
    {
        1 => $"+{Pct(VillagerBrain.SwiftMult)}% move speed",
        2 => $"carry {VillagerBrain.StrongCarry} instead of {VillagerBrain.BaseCarry}",
        3 => $"chops {VillagerBrain.KeenChop:0.0#}x faster",
        4 => $"+{Pct(VillagerBrain.StalwartHp)}% max HP",
        5 => VillageStone.BuildingEnabled ? "builder" : "inactive: building off",
        6 => $"+{Pct(VillagerBrain.HardyHp)}% max HP",
        _ => "no effect",
    };

    private static System.Collections.Generic.List<VillagerBrain> Listed(Vector3 at)
    {
        // sort by name
        var home = VillageStone.Home(at);
        // If the position lies in no village, every valid loaded villager is listed; otherwise
        // only those whose home stone matches. Ordering by name keeps the text and the reset
        // buttons in the same order.
        return System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(
            System.Linq.Enumerable.Where(VillagersApi.AllVillagers(),
                v => v && v.NView && v.NView.IsValid() && (!home || VillageStone.Home(v.transform.position) == home)),
            v => v.Npc));
    }

    /// <summary>';'-separated list of NPC names for the roster's reset buttons.</summary>
    public static string NameList(Vector3 at)
    {
        // Each entry is "name|flag", with ';' and '|' removed from names so BuildButtons can split
        // them. The flag is 1 for any nonzero expedition state, e.g. "Astrid|0;Bjorn|1".
        return string.Join(";", System.Linq.Enumerable.ToArray(
            System.Linq.Enumerable.Select(Listed(at), v => v.Npc.Replace(";", "").Replace("|", "") + "|" + (v.NView.GetZDO().GetInt("vv_exp_state", 0) != 0 ? "1" : "0"))));
    }

    public static string Build(Vector3 at)
    {
        var list = Listed(at);
        if (list.Count == 0) return "No villagers loaded near this board.";
        var sb = new System.Text.StringBuilder();
        sb.Append($"{list.Count} villager(s)\n\n");
        foreach (var v in list)
        {
            var z = v.NView.GetZDO();
            int es = z.GetInt("vv_exp_state", 0);
            // State 2 means away and state 1 means walking to the portal; any other state shows
            // the current state, job and target. Remaining seconds are split into minutes and
            // seconds, so 125 shows as 2m 5s.
            string stLine = es == 2
                ? $"on expedition ({z.GetString("vv_exp_target", "")}), returns in {Mathf.FloorToInt(z.GetFloat("vv_exp_left", 0f) / 60f)}m {Mathf.FloorToInt(z.GetFloat("vv_exp_left", 0f) % 60f)}s"
                : es == 1 ? "walking to the expedition portal (" + z.GetString("vv_exp_target", "") + ")"
                : $"{v.St} - job {v.Job}{(v.Target ? " - " + Utils.GetPrefabName(v.Target) : "")}";
            var h = v.Body;
            // Without a body, HP shows 0 and the gear and carrying lines are left out.
            var inv = h ? h.GetInventory() : null;
            sb.Append($"<b>{v.Npc}</b>   HP {(h ? h.GetHealth() : 0f):0} / max {(h ? h.GetMaxHealth() : 0f):0}\n");
            sb.Append($"  {stLine}\n");
            sb.Append($"  {Stats(v, z)}\n");
            if (inv != null)
            {
                // Equipped items count as gear. The rest are grouped by display name with their
                // stacks summed, so stacks of 20 and 15 wood read "35 wood".
                var gear = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(inv.GetAllItems(), i => i.m_equipped), Nm));
                sb.Append("  Gear: " + (gear.Count > 0 ? string.Join(", ", gear.ToArray()) : "none") + "\n");
                var carry = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
                    System.Linq.Enumerable.GroupBy(System.Linq.Enumerable.Where(inv.GetAllItems(), i => !i.m_equipped), Nm),
                    g => $"{System.Linq.Enumerable.Sum(g, i => i.m_stack)} {g.Key}"));
                sb.Append("  Carrying: " + (carry.Count > 0 ? string.Join(", ", carry.ToArray()) : "nothing") + "\n");
            }
            sb.Append('\n');
        }
        return sb.ToString();
    }
}
