/*
 * Writes one-line log entries for items villagers take, put back or receive as starters, and
 * formats inventories for logs. N names items by drop-prefab name where possible, and otherwise
 * uses the shared name without its "$item_" prefix, or "?".
 */
using System.Linq;
using UnityEngine;

namespace Villagers {

/// <summary>
/// One-line transfer and inventory logs, prefab names behind every localized field.
/// </summary>
public static class ItemLog {
  static string N(ItemDrop.ItemData i) {
     return i?.m_dropPrefab ? i.m_dropPrefab.name : (i?.m_shared.m_name ?? "?").Replace("$item_", "");
  }

  /// <summary>
  /// Gives the chest's name without "(Clone)", the id from its ZDO uid and its position, or "none"
  /// when there is no chest.
  /// </summary>
  public static string Cn(Container c) {
    return c ? c.name.Replace("(Clone)", "") + "#" + c.GetComponent<ZNetView>()?.GetZDO()?.m_uid.ID + " @" + c.transform.position : "none";
  }

  public static void Took(string who, ItemDrop.ItemData it, int n, Container c) {
    ZLog.Log("[Villagers][items] " + who + " TOOK " + n + "x " + N(it) + " from " + Cn(c));
  }
  /// <summary>
  /// Logs an item taken without an ItemData instance in hand.
  /// </summary>
  public static void TookName(string who, string item, int n, Container c) {
    ZLog.Log("[Villagers][items] " + who + " TOOK " + n + "x " + item.Replace("$item_", "") + " from " + Cn(c));
  }
  public static void Put(string who, ItemDrop.ItemData it, int n, Container c) {
    ZLog.Log("[Villagers][items] " + who + " PUT " + n + "x " + N(it) + " into " + Cn(c));
  }
  public static void Created(string who, ItemDrop.ItemData it, string why) {
    ZLog.Log("[Villagers][items] " + who + " got starter " + N(it) + " (" + why + "; not from any chest)");
  }
  /// <summary>
  /// Durability is shown only for items that use it and have a positive maximum, as a whole
  /// percent; for example, 50 of 200 shows as 25 percent. Equipped items get an "[eq]" tag.
  /// </summary>
  public static string Dump(Inventory inv) {
    if (inv == null) return "(none)";
    return string.Join(", ", inv.GetAllItems().Select(i => i.m_stack + "x " + N(i)
        + (i.m_shared.m_useDurability && i.m_shared.m_maxDurability > 0 ? " (" + (i.m_durability / i.GetMaxDurability()).ToString("P0") + ")" : "")
        + (i.m_equipped ? " [eq]" : "")).ToArray());
  }
}
}
