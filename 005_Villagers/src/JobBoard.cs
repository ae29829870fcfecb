/*
 * Runs a placeable board that stores per-item stock targets (max and min) and a refuel flag in its
 * ZDO. While the server owns the board, it recounts the nearest Village Stone's chests and storage
 * boxes every three seconds and publishes the result as the "vv_stock" string. Any peer then reads
 * counts through Current, which parses that string again only when it changes. Edits are sent as
 * RPCs to everybody, but only the owner applies them, and only when CanEdit allows the sender.
 * Other code uses Need, TargetOf and StockOf to compare a village's holdings with the board inside
 * the stone's radius.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Utils;
using UnityEngine;

namespace Villagers {

/// <summary>
/// Job Board: click to set stock targets per resource, or hover to view them.
/// </summary>
public class JobBoard : MonoBehaviour, Hoverable, Interactable {
  ZNetView _nv;

  Piece _piece;
  public static JobBoard Open; // board whose UI was opened last

  float _stockT, _noStoneLog;
  string _stockRaw = null;

  /// <summary>
  /// RPCs are registered only when the view has a ZDO. The owner fills in default targets if none
  /// are stored yet.
  /// </summary>
  void Awake() {
    _nv = GetComponent<ZNetView>();
    _piece = GetComponent<Piece>();
    All.Add(this);
    if (_nv && _nv.GetZDO() != null) {
       _nv.Register<string>("vv_setTargets", RPC_SetTargets);
       _nv.Register<bool>("vv_setRefuel", RPC_SetRefuel);
    }
    if (_nv && _nv.IsOwner() && (_nv.GetZDO()?.GetString("vv_targets", "") ?? "") == "")
      _nv.GetZDO().Set("vv_targets", Serialize(Defaults.ToDictionary(d => d.item, d => new Target(d.max, d.min))));
  }

  /// <summary>
  /// Only the server computes stock. If it is not yet the owner, it claims ownership and waits
  /// until a later frame.
  /// </summary>
  void Update() {
    if (!_nv || !_nv.IsValid() || !ZNet.instance || !ZNet.instance.IsServer()) return;
    if (!_nv.IsOwner()) { _nv.ClaimOwnership(); return; }
    if ((_stockT -= Time.deltaTime) > 0f) return;
    _stockT = 3f;
    var s = VillageStone.Nearest(transform.position);
    var stock = new Dictionary<string, int>();
    if (!s) {
       if (Time.time > _noStoneLog) { _noStoneLog = Time.time + 60f;
          ZLog.LogWarning("[Villagers] Job Board @" + transform.position.ToString("F0")
             + ": no Village Stone within range — Current column will show 0"); }
    } else StockAll(s, stock);
    // Every target item gets an entry, with 0 if none is held, so the board can list it.
    foreach (var k in Targets().Keys) if (!stock.ContainsKey(k)) stock[k] = 0;
    // Keys containing ';' or '=' are dropped because they would break the format. Sorting keeps
    // the string stable, so the ZDO is written only when counts actually change.
    var stockStr = string.Join(";", stock.Where(kv => kv.Key.IndexOf(';') < 0 && kv.Key.IndexOf('=') < 0)
       .OrderBy(kv => kv.Key).Select(kv => kv.Key + "=" + kv.Value).ToArray());
    if (_nv.GetZDO()?.GetString("vv_stock", "") != stockStr) _nv.GetZDO()?.Set("vv_stock", stockStr);
  }

  /// <summary>
  /// Counts by prefab name. When an item has no drop prefab, the prefab is looked up from its
  /// shared name, and items that cannot be resolved are skipped. An exception in one chest is
  /// logged, and the remaining chests are still counted.
  /// </summary>
  public static void StockAll(VillageStone s, Dictionary<string, int> into) {
    foreach (var c in s.Chests()) {
       try {
          var inv = c.GetInventory();
          if (inv == null) continue;
          foreach (var it in inv.GetAllItems()) {
            string pre = it.m_dropPrefab != null ? it.m_dropPrefab.name : Materials.PrefabOfShared(it.m_shared.m_name);
            if (pre != null) into[pre] = (into.TryGetValue(pre, out int already) ? already : 0) + it.m_stack;
          }
       } catch (Exception e) { ZLog.LogWarning("[Villagers] chest count: " + e.Message); }
    }
    foreach (var b in StorageBox.InRange(s.transform.position, s.Radius)) {
       string pre = b.Prefab;
       if (!string.IsNullOrEmpty(pre)) into[pre] = (into.TryGetValue(pre, out int already) ? already : 0) + b.Amount;
    }
  }

  /// <summary>
  /// The parsed map is rebuilt only when the raw string changes. For example, "Wood=120;Stone=0"
  /// gives 120 for Wood and 0 for Coal.
  /// </summary>
  public int Current(string item) {
    string raw = _nv?.GetZDO()?.GetString("vv_stock", "") ?? "";
    if (raw != _stockRaw) { _stockRaw = raw; _stockMap.Clear();
       foreach (var kv in raw.Split(new[] { ';' })) { var p = kv.Split(new[] { '=' }); if (p.Length == 2 && int.TryParse(p[1], out int n)) _stockMap[p[0]] = n; }
    }
    if (raw.Length == 0) return -1; // owner hasn't computed yet
    return _stockMap.TryGetValue(item, out int c) ? c : 0;
  }
  /// <summary>
  /// Falls back to a live chest count before the owner has published any stock.
  /// </summary>
  public int CurrentOrLive(string item) {
    int c = Current(item);
    if (c >= 0) return c;
    var s = VillageStone.Nearest(transform.position);
    return s ? StockOf(s, item) : 0;
  }
  readonly Dictionary<string, int> _stockMap = new Dictionary<string, int>();

  void OnDestroy() { All.Remove(this); if (Open == this) Open = null; }

  public static readonly List<JobBoard> All = new List<JobBoard>();

  public static readonly TargetDef[] Defaults = {
    new TargetDef("Wood", 200, 50), new TargetDef("Stone", 150, 30), new TargetDef("FineWood", 60, 0),
    new TargetDef("Resin", 40, 0), new TargetDef("CopperOre", 60, 0), new TargetDef("TinOre", 40, 0),
    new TargetDef("Coal", 100, 20), new TargetDef("Copper", 40, 0), new TargetDef("Tin", 20, 0),
    new TargetDef("RawMeat", 30, 10), new TargetDef("CookedMeat", 40, 15), new TargetDef("Raspberry", 40, 10),
    new TargetDef("ArrowWood", 100, 40), new TargetDef("ArrowFlint", 100, 20), new TargetDef("ArmorLeatherChest", 3, 1),
    new TargetDef("ArmorLeatherLegs", 3, 1), new TargetDef("ShieldWood", 3, 1), new TargetDef("AxeFlint", 3, 1),
    new TargetDef("Mushroom", 30, 10), new TargetDef("Blueberries", 40, 10), new TargetDef("Cloudberry", 30, 0),
    new TargetDef("Dandelion", 20, 0), new TargetDef("Thistle", 20, 0), new TargetDef("CarrotSeeds", 20, 0),
    new TargetDef("TurnipSeeds", 20, 0), new TargetDef("MushroomYellow", 20, 0)
  };

  /// <summary>
  /// Entries look like "item=max:min", and a missing min reads as 0, so "Wood=200" gives max 200
  /// and min 0. Unparseable entries are skipped, and defaults fill in any item not listed.
  /// </summary>
  public Dictionary<string, Target> Targets() {
    var d = new Dictionary<string, Target>();
    foreach (var kv in (_nv?.GetZDO()?.GetString("vv_targets", "") ?? "").Split(new[] { ';' })) {
       var p = kv.Split(new[] { '=' });
       if (p.Length != 2) continue;
       var maxMin = p[1].Split(new[] { ':' });
       if (int.TryParse(maxMin[0], out int mx) && int.TryParse(maxMin.Length > 1 ? maxMin[1] : "0", out int mn)) d[p[0]] = new Target(mx, mn);
    }
    foreach (var def in Defaults) if (!d.ContainsKey(def.item)) d[def.item] = new Target(def.max, def.min);
    return d;
  }

  public static string Serialize(Dictionary<string, Target> t) {
    return string.Join(";", t.Select(k => k.Key + "=" + k.Value.max + ":" + k.Value.min).ToArray());
  }

  /// <summary>
  /// Sent to everybody; only the owner acts on it.
  /// </summary>
  public void RequestSet(Dictionary<string, Target> t) {
    _nv.InvokeRPC(ZNetView.Everybody, "vv_setTargets", Serialize(t));
  }

  void RPC_SetTargets(long sender, string data) {
    if (!_nv.IsOwner()) return;
    if (!CanEdit(sender)) { ZLog.Log("[Villagers] board edit denied for peer " + sender); return; }
    _nv.GetZDO().Set("vv_targets", data);
  }

  /// <summary>
  /// Reads as on when there is no view, no ZDO or no stored flag.
  /// </summary>
  public bool RefuelFires => !_nv || _nv.GetZDO() == null || _nv.GetZDO().GetBool("vv_refuel", true);
  public void RequestRefuel(bool on) {
    _nv.InvokeRPC(ZNetView.Everybody, "vv_setRefuel", on);
  }

  void RPC_SetRefuel(long sender, bool on) {
    if (!_nv.IsOwner()) return;
    if (!CanEdit(sender)) { ZLog.Log("[Villagers] board edit denied for peer " + sender); return; }
    _nv.GetZDO().Set("vv_refuel", on);
    ZLog.Log("[Villagers] Job Board: refuel fires " + (on ? "on" : "off"));
  }

  // Server-side gate: listen-server host, the board's builder, or server admins only.
  bool CanEdit(long sender) {
    if (sender == ZNet.GetUID() && !ZNet.instance.IsDedicated()) return true; // listen-server host
    var peer = ZNet.instance.GetPeer(sender);
    if (peer == null) return false;
    if (ZNet.instance.IsAdmin(peer.m_socket.GetHostName())) return true;
    var plr = ZDOMan.instance.GetZDO(peer.m_characterID);
    return plr != null && _piece && plr.GetLong("playerID") == _piece.GetCreator();
  }

  public string GetHoverText() { return Localization.instance.Localize("Village Job Board\n[<color=yellow><b>$KEY_Use</b></color>] Set stock targets"); }
  public string GetHoverName() { return "Village Job Board"; }
  public float GetHoverOffset() { return 0f; }
  /// <summary>
  /// Holding the use key does nothing; only a single press opens the UI.
  /// </summary>
  public bool Interact(Humanoid user, bool hold, bool alt) {
    if (hold) return false;
    Open = this;
    JobBoardUI.Show(this);
    return true;
  }
  public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

  /// <summary>
  /// Returns the first board in All that lies within the stone's radius.
  /// </summary>
  public static JobBoard For(VillageStone s) { return All.FirstOrDefault(b => b && Vector3.Distance(b.transform.position, s.transform.position) < s.Radius); }

  /// <summary>
  /// Holding per prefab across the village's chests, by localized name.
  /// </summary>
  public static int StockOf(VillageStone s, string prefab) {
    if (!s || string.IsNullOrEmpty(prefab) || ObjectDB.instance == null) return 0;
    var pdef = ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>();
    if (pdef == null) return 0;
    string itemName = pdef.m_itemData.m_shared.m_name;
    int n = 0;
    foreach (var c in s.Chests()) {
       try { var inv = c.GetInventory(); if (inv != null) n += inv.CountItems(itemName); }
       catch (Exception e) { ZLog.LogWarning("[Villagers] chest count " + prefab + ": " + e.Message); }
    }
  n += StorageBox.Count(s, itemName);
    return n;
  }

  public static bool TargetOf(VillageStone s, string prefab, out Target t) {
    t = default(Target);
    var b = For(s);
    return b && b.Targets().TryGetValue(prefab, out t);
  }

  /// <summary>
  /// 0 satisfied, 1 no board or target, or below the set maximum, 2 below the minimum.
  /// </summary>
  public static int Need(VillageStone s, string prefab) {
    var b = For(s);
    Target t;
    if (!b || !b.Targets().TryGetValue(prefab, out t)) return 1;
    int have = StockOf(s, prefab);
    return have >= t.max ? 0 : (have < t.min ? 2 : 1);
  }
}
}
