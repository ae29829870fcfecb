/*
 * Keeps a placeable box that stores a count of one stackable item type in its network object
 * fields: prefab name, amount and quality. A client removes the items from its inventory first,
 * then asks the server by RPC to deposit them. The server stores what fits, drops the rest at the
 * player's feet and replies with a signed refund that the client matches by request number. A
 * withdrawal spawns one stack in front of the caller, and that client then picks it up. The server
 * also sweeps matching ground drops into boxes, village code queries the static registry of live
 * boxes by radius, and AddContent builds and registers the piece prefab.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Villagers
{
    /// <summary>
    /// 1m³ storage box piece: holds one stackable item type. Deposits and withdrawals go through
    /// the server by RPC, and ground drops of the stored type near a box are absorbed
    /// periodically. The box is our own prefab with its own ZNetView; the contents live in
    /// per-box ZDO fields.
    /// </summary>
    public class StorageBox : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// ZDO field keys. An empty string under KPrefab means the box has no type yet. KQuality is
        /// written only when an empty box adopts a type.
        /// </summary>
        public const string KPrefab = "Prefab", KAmount = "Amount", KQuality = "Quality";
        /// <summary>
        /// Hard cap on the stored count. It stays below int.MaxValue (about 2.147e9), so have + add
        /// in ServerAdd cannot overflow an int.
        /// </summary>
        public const int MaxAmount = 1_000_000_000;
        /// <summary>
        /// Edge length in metres. AddContent sizes the body, trim, collider and snap points from
        /// it.
        /// </summary>
        private const float BoxSize = 1f;
        public ZNetView NView;
        private Piece _piece;
        /// <summary>
        /// Last prefab and count pushed to the labels. The starting -1 is never a real amount, so
        /// the first refresh always redraws.
        /// </summary>
        private string _shownPrefab;
        private int _shownAmount = -1;
        /// <summary>
        /// Next Time.time at which the labels refresh and at which the server may retry claiming
        /// ownership.
        /// </summary>
        private float _visT, _ownT;
        /// <summary>
        /// Set once TryInit has registered the RPCs. It guards against registering twice or adding
        /// the box to All twice.
        /// </summary>
        private bool _init;
        /// <summary>
        /// Static, so request numbers are unique across every box in this client process, even
        /// though each box keeps its own pending table.
        /// </summary>
        private static int _reqSeq;
        private readonly List<SpriteRenderer> _icons = new List<SpriteRenderer>();
        private readonly List<TextMeshPro> _texts = new List<TextMeshPro>();
        /// <summary>
        /// Deposits sent but not yet answered, keyed by request number. Each entry records what was
        /// taken out of the inventory, so a refund can restore it.
        /// </summary>
        private readonly Dictionary<int, Pend> _pending = new Dictionary<int, Pend>();

        /// <summary>
        /// Prefab name and count of one outstanding deposit.
        /// </summary>
        private class Pend
        {
            public string prefab;
            public int n;
        }

        /// <summary>
        /// Reads straight from the ZDO on each access. Without a view or ZDO, Prefab is "" and
        /// Amount is 0, the same as an empty box.
        /// </summary>
        public string Prefab => NView && NView.GetZDO() != null ? NView.GetZDO().GetString(KPrefab) : "";
        public int Amount => NView && NView.GetZDO() != null ? NView.GetZDO().GetInt(KAmount) : 0;
        /// <summary>
        /// Resolves the stored prefab name to its ItemDrop. It is null when the box is empty,
        /// ObjectDB is not ready, or no item prefab has that name. Withdraw, breakage and labels
        /// all treat null as an unknown item.
        /// </summary>
        public ItemDrop ItemPrefab
        {
            get
            {
                var p = Prefab;
                if (p == "" || !ObjectDB.instance) return null;
                var g = ObjectDB.instance.GetItemPrefab(p);
                return g ? g.GetComponent<ItemDrop>() : null;
            }
        }
        /// <summary>The contained item's shared m_name ("$item_wood"...), what village lookups
        /// compare against.</summary>
        public string SharedName => ItemPrefab?.m_itemData.m_shared.m_name;
        /// <summary>
        /// ZDO uid number as text, or "?" without a ZDO. It is used only in logs and in Accepting's
        /// explanation strings.
        /// </summary>
        public string Id => NView && NView.GetZDO() != null ? NView.GetZDO().m_uid.ID.ToString() : "?";
        private static bool IsServer => ZNet.instance && ZNet.instance.IsServer();
        /// <summary>
        /// Target for client-to-server RPCs. On the server this is its own session ID; on a client
        /// it is the server peer's uid, or 0 when not connected, which ClientDeposit reports to the
        /// player.
        /// </summary>
        private static long ServerPeer => IsServer ? ZDOMan.GetSessionID() : ZNet.instance?.GetServerPeer()?.m_uid ?? 0;
        /// <summary>Every live box registers here; range queries scan it.</summary>
        public static readonly List<StorageBox> All = new List<StorageBox>();

        /// <summary>
        /// Static and shared by every box. BuildVisuals places labels from these values, and
        /// AddContent overwrites them from BoxSize. With BoxSize 1 the defaults already match.
        /// </summary>
        public static Vector3 VisCenter = new Vector3(0f, 0.5f, 0f);
        public static Vector3 VisHalf = new Vector3(0.5f, 0.5f, 0.5f);

        /// <summary>
        /// The ZDO may not be assigned yet at Awake. In that case TryInit returns early, and Update
        /// keeps retrying until it succeeds.
        /// </summary>
        void Awake()
        {
            NView = GetComponent<ZNetView>();
            _piece = GetComponent<Piece>();
            TryInit();
        }

        /// <summary>
        /// Runs at most once per instance. Until the ZDO exists nothing is registered, so RPCs, the
        /// All entry and the labels all appear together.
        /// </summary>
        void TryInit()
        {
            if (_init || !NView || NView.GetZDO() == null) return;
            _init = true;
            All.Add(this);
            NView.Register<string, int, int>("vv_box_deposit", RPC_Deposit);
            NView.Register<int, int>("vv_box_depositResult", RPC_DepositResult);
            NView.Register<int>("vv_box_withdraw", RPC_Withdraw);
            NView.Register<ZDOID>("vv_box_withdrawResult", RPC_WithdrawResult);
            NView.Register("vv_box_reset", RPC_Reset);
            // Removal requested by other systems (crafting); the server takes the amount.
            NView.Register<int>("ForceRemove", RPC_ForceRemove);
            // Hooks destruction so stored contents are spawned as drops before the box disappears.
            var wnt = GetComponent<WearNTear>();
            if (wnt) wnt.m_onDestroyed += OnBroken;
            // Dedicated servers skip labels. A failed build is logged, and initialisation still
            // counts as done.
            if (!ZNet.instance || !ZNet.instance.IsDedicated())
            {
                try { BuildVisuals(); ZLog.Log($"[Villagers][box] #{Id} labels built: {_icons.Count} icon(s), {_texts.Count} text(s), zdoValid={NView.IsValid()} pos={transform.position:F1}"); }
                catch (Exception e) { ZLog.LogError($"[Villagers][box] #{Id} label build FAILED: {e}"); }
            }
        }

        /// <summary>
        /// Keeps All limited to live boxes. The queries also test b for Unity-destroyed objects.
        /// </summary>
        void OnDestroy() { All.Remove(this); }

        void Update()
        {
            // Retries initialisation every frame until the ZDO is available; nothing else runs
            // before that.
            if (!_init) { TryInit(); if (!_init) return; }
            if (!NView || !NView.IsValid()) return;
            // The server claims each box it does not own, retrying at most once per second.
            // ServerWritable, OnBroken and the ground sweep all need the server to be the owner.
            if (IsServer && !NView.IsOwner() && Time.time > _ownT)
            {
                _ownT = Time.time + 1f;
                NView.ClaimOwnership();
            }
            // Labels are checked twice a second. RefreshVisuals itself returns early unless the
            // prefab or count changed.
            if (Time.time > _visT) { _visT = Time.time + 0.5f; RefreshVisuals(); }
            // Server-side collector: matching ground drops near a box are absorbed every
            // PickupInterval seconds.
            if (IsServer && AutoPickup && Time.time > _pickT)
            {
                // _pickT is static, so whichever box's Update first passes the check runs the
                // sweep for all boxes. The others then see the advanced time, which keeps it to
                // one sweep per interval.
                _pickT = Time.time + PickupInterval;
                try { GroundPickupAll(); }
                catch (Exception e) { ZLog.LogWarning($"[Villagers][box] ground pickup error: {e.Message}"); }
            }
        }

        /// <summary>Periodic ground-item sweep over all boxes at once: every stackable drop of a
        /// stored type within PickupRadius of an owned, non-full box goes into the nearest such
        /// box; only the stored part of the drop is removed. Server only.</summary>
        private static void GroundPickupAll()
        {
            // Only boxes the server owns that have a type and room take part. Grouping them by
            // prefab name lets each drop look up its candidate boxes directly.
            if (!ZNet.instance) return;
            var boxes = All.Where(b => b && b.NView && b.NView.IsValid() && b.NView.IsOwner()
                && b.Prefab != "" && b.Amount < MaxAmount).ToList();
            if (boxes.Count == 0) return;
            var byKind = boxes.GroupBy(b => b.Prefab).ToDictionary(g => g.Key, g => g.ToList());
            // Reads the game's private static drop list by reflection and caches the FieldInfo.
            // ToList takes a snapshot, so the loop walks a fixed set while drops are destroyed or
            // shrunk.
            if (_dropList == null) _dropList = AccessTools.Field(typeof(ItemDrop), "s_instances");
            var all = (_dropList?.GetValue(null) as List<ItemDrop>)?.ToList();
            if (all == null) return;
            // Spawn times in the ZDO are read as ticks, and the age is converted to seconds by
            // dividing by TicksPerSecond.
            long now = ZNet.instance.GetTime().Ticks;
            // Compares squared distances to avoid square roots. best starts at the radius squared,
            // so only boxes inside PickupRadius can win. With the default 25 m, a drop 10 m from
            // box A (100) and 20 m from box B (400) goes to A.
            float maxSqr = PickupRadius * PickupRadius;
            foreach (var drop in all)
            {
                // Non-stackable drops are ignored, matching ServerAdd's stackable-only rule.
                if (!drop || drop.m_itemData == null || drop.m_itemData.m_shared.m_maxStackSize <= 1) continue;
                // Drops match boxes by prefab name with the clone suffix stripped.
                if (!byKind.TryGetValue(Utils.GetPrefabName(drop.gameObject), out var kind)) continue;
                var pos = drop.transform.position;
                StorageBox box = null; float best = maxSqr;
                foreach (var b in kind)
                {
                    float d = (b.transform.position - pos).sqrMagnitude;
                    if (d <= best) { best = d; box = b; }
                }
                if (!box) continue;
                var nv = drop.GetComponent<ZNetView>();
                if (!nv || !nv.IsValid()) continue;
                // Age-gate: only drops with a known spawn time that have lain for PickupDelay seconds.
                long spawn = nv.GetZDO().GetLong(ZDOVars.s_spawnTime);
                // A drop with no recorded spawn time is never taken. With PickupDelay 5, a drop
                // that landed 3 s ago waits for a later sweep.
                if (spawn == 0 || (now - spawn) / (double)TimeSpan.TicksPerSecond < PickupDelay) continue;
                // A drop owned by another peer is only claimed now; it is absorbed on a later
                // sweep once ownership has moved.
                if (!nv.IsOwner()) { nv.ClaimOwnership(); continue; }
                int n = drop.m_itemData.m_stack;
                if (n <= 0) continue;
                // The drop's quality matters only if the box is empty and adopts the type here.
                int added = box.ServerAdd(box.Prefab, n, drop.m_itemData.m_quality, "ground pickup");
                if (added <= 0) continue;
                // A box near the cap may take only part of the stack. Then the leftover stays on
                // the ground with its stack reduced, for example 40 of 50 stored leaves 10.
                if (added >= n) nv.Destroy(); else drop.SetStack(n - added);
                ZLog.Log($"[Villagers][box] #{box.Id}: picked up {added}x {box.Prefab} from the ground at {Mathf.Sqrt(best):0.0} m (nearest matching box)");
            }
        }

        public static bool AutoPickup = true;
        public static float PickupRadius = 25f;
        public static float PickupInterval = 2f;
        public static float PickupDelay = 5f;
        private static float _pickT;
        private static System.Reflection.FieldInfo _dropList;

        /// <summary>
        /// One log line per change, showing the box's contents after the change.
        /// </summary>
        void Log(string what) =>
            ZLog.Log($"[Villagers][box] #{Id} @{transform.position:F0}: {what} -> now {(Prefab == "" ? "empty" : $"{Prefab} x{Amount}")}");

        /// <summary>
        /// Server only. It claims ownership when needed and reports whether the server now owns the
        /// ZDO, since only the owner's writes to it are used here.
        /// </summary>
        bool ServerWritable()
        {
            if (!IsServer || !NView || !NView.IsValid()) return false;
            if (!NView.IsOwner()) NView.ClaimOwnership();
            return NView.IsOwner();
        }

        // ---------- server ops ----------

        /// <summary>Add up to n of prefab (adopting it if empty). Returns actually stored.</summary>
        public int ServerAdd(string prefab, int n, int quality, string who)
        {
            // Returns 0 and changes nothing for a non-positive count, an empty prefab name, or
            // when not writable on the server.
            if (n <= 0 || string.IsNullOrEmpty(prefab) || !ServerWritable()) return 0;
            var z = NView.GetZDO();
            string cur = z.GetString(KPrefab);
            int have = z.GetInt(KAmount);
            // A box that already holds another type refuses outright, with nothing stored.
            if (cur != "" && cur != prefab) return 0;
            // Only stackables may live here (SharedName and the village lookups assume a stackable type).
            var prefabs = ObjectDB.instance;
            var ip = prefabs ? prefabs.GetItemPrefab(prefab)?.GetComponent<ItemDrop>() : null;
            if (!ip || ip.m_itemData.m_shared.m_maxStackSize <= 1) return 0;
            // The subtraction is done in long, so MaxAmount - have cannot overflow. With have
            // 999,999,990 and n 50, only 10 are added.
            int add = (int)Mathf.Min(n, (long)MaxAmount - have);
            if (add <= 0) return 0;
            // The type and quality are recorded only when the box adopts a type; later deposits
            // just raise the count. Quality is kept at least 1.
            if (cur == "") { z.Set(KPrefab, prefab); z.Set(KQuality, Mathf.Max(1, quality)); }
            z.Set(KAmount, have + add);
            Log($"+{add} {prefab} by {who}");
            return add;
        }

        /// <summary>Take up to n. Returns how many were removed (uncapped, withdraw splits per stack).</summary>
        public int ServerTake(int n, string who)
        {
            // The caller's n is not capped by stack size here; RPC_Withdraw applies that cap
            // itself. Taking from an empty box returns 0.
            if (n <= 0 || !ServerWritable()) return 0;
            var z = NView.GetZDO();
            int have = z.GetInt(KAmount);
            int take = Mathf.Min(n, have);
            if (take <= 0) return 0;
            z.Set(KAmount, have - take);
            Log($"-{take} {z.GetString(KPrefab)} by {who}");
            return take;
        }

        // ---------- rpcs ----------

        void RPC_Deposit(long sender, string prefab, int n, int req)
        {
            // Clients ignore deposit requests. Deposits are stored with quality 1, whatever the
            // client's items carried.
            if (!IsServer) return;
            int added = ServerAdd(prefab, n, 1, Who(sender));
            // The sign of the refund tells the client what to do. 0 means all were stored,
            // positive means the client must restore that many, and negative means the server
            // already dropped them in the world.
            int refund = n - added;
            if (refund > 0)
            {
                // Whatever did not fit is dropped back at the depositor's feet and reported as a
                // negative refund; an unknown prefab is left to the client to refund.
                var ip = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>() : null;
                // Example: 120 sent to a box with room for 100 gives a refund of 20. With a stack
                // size of 50, one drop of 20 is spawned and the client receives -20.
                if (ip)
                {
                    var where = PeerPos(sender) + Vector3.up * 0.5f;
                    // per is at least 1, so the spawning loop always ends.
                    int per = Mathf.Max(1, ip.m_itemData.m_shared.m_maxStackSize);
                    for (int left = refund; left > 0; left -= per) SpawnDrop(ip, Mathf.Min(per, left), where);
                    ZLog.Log($"[Villagers][box] #{Id}: refused {refund}x {prefab} from {Who(sender)} (box holds {(Prefab == "" ? "nothing" : Prefab)}) - dropped back at their feet");
                    refund = -refund;
                }
                else ZLog.LogWarning($"[Villagers][box] #{Id}: refused {refund}x unknown '{prefab}' from {Who(sender)} - asking client to refund");
            }
            // Answers only the sender, echoing its request number so it can find the matching
            // pending entry.
            NView.InvokeRPC(sender, "vv_box_depositResult", req, refund);
        }

        /// <summary>
        /// Position of the given peer. With no peer object for that ID, it falls back to the local
        /// player, or else to a point just in front of the box.
        /// </summary>
        Vector3 PeerPos(long peer)
        {
            var p = ZNet.instance.GetPeer(peer);
            return p == null ? (Player.m_localPlayer ? Player.m_localPlayer.transform.position : transform.position + transform.forward) : p.GetRefPos();
        }

        void RPC_Withdraw(long sender, int n)
        {
            if (!IsServer) return;
            // A type that is not loaded is left untouched, so nothing is taken or lost.
            var ip = ItemPrefab;
            if (!ip)
            {
                ZLog.Log($"[Villagers][box] #{Id}: withdraw refused, item prefab '{Prefab}' not loaded (contents kept)");
                return;
            }
            // The request is capped at one stack of the item. The client sends int.MaxValue, so
            // each use gives at most one full stack.
            int give = ServerTake(Mathf.Min(n, ip.m_itemData.m_shared.m_maxStackSize), Who(sender));
            if (give <= 0) return;
            var drop = SpawnDrop(ip, give, FrontFor(sender));
            // Sends the new drop's ZDO id back so the requester can pick it up (PickupSoon).
            if (drop) NView.InvokeRPC(sender, "vv_box_withdrawResult", drop.GetComponent<ZNetView>().GetZDO().m_uid);
        }

        /// <summary>
        /// Lowers the count without spawning anything; the items leave the box entirely. Nothing is
        /// done on a client.
        /// </summary>
        void RPC_ForceRemove(long sender, int n)
        {
            if (!IsServer) return;
            ServerTake(n, $"{Who(sender)} (crafting)");
        }

        void RPC_Reset(long sender)
        {
            // The reset is refused while the box holds anything, so a type is cleared only from an
            // empty box. Afterwards the next deposit can adopt any stackable type.
            if (!ServerWritable()) return;
            var z = NView.GetZDO();
            if (z.GetInt(KAmount) > 0) { ZLog.Log($"[Villagers][box] #{Id}: reset refused, still holds {z.GetInt(KAmount)}"); return; }
            string was = z.GetString(KPrefab);
            z.Set(KPrefab, "");
            z.Set(KAmount, 0);
            Log($"reset (was {was}) by {Who(sender)}");
        }

        /// <summary>Box destroyed while it holds items: spawn the stored amount as regular drops
        /// before the view vanishes.</summary>
        void OnBroken()
        {
            // Only the owner spawns drops, so other peers do not duplicate them.
            if (!NView || !NView.IsValid() || !NView.IsOwner()) return;
            var ip = ItemPrefab;
            int have = Amount;
            if (have <= 0) return;
            if (!ip)
            {
                // The ZDO is left untouched; the warning is the record for recovery.
                ZLog.LogWarning($"[Villagers][box] #{Id} destroyed holding {have}x unknown '{Prefab}' - cannot spawn it, logged for recovery");
                return;
            }
            int cap = Mathf.Max(1, ip.m_itemData.m_shared.m_maxStackSize);
            int spawned = 0;
            // The count is cleared before spawning, so a second call finds nothing left to drop.
            NView.GetZDO().Set(KAmount, 0);
            // Splits the contents into full stacks plus a remainder. For example, 230 wood with a
            // stack size of 50 becomes drops of 50, 50, 50, 50 and 30, with each spawn point
            // jittered by up to 0.3 m.
            for (int left = have; left > 0; left -= cap)
            {
                SpawnDrop(ip, Mathf.Min(cap, left), transform.position + Vector3.up * 0.6f + UnityEngine.Random.insideUnitSphere * 0.3f);
                spawned++;
            }
            ZLog.Log($"[Villagers][box] #{Id} destroyed: dropped {have}x {Prefab} as {spawned} stack(s)");
        }

        /// <summary>Withdrawn stacks spawn just outside the box on the caller's side.</summary>
        Vector3 FrontFor(long peer)
        {
            // Uses only the horizontal direction from the box to the player. If the player is
            // within about 0.1 m horizontally, the box's forward is used instead.
            var dir = Vector3.ProjectOnPlane(PeerPos(peer) - transform.position, Vector3.up);
            dir = dir.sqrMagnitude > 0.01f ? dir.normalized : transform.forward;
            // The drop lands 0.9 m from the centre, just beyond the 0.5 m half-width of the box,
            // and 0.3 m up.
            return transform.position + dir * 0.9f + Vector3.up * 0.3f;
        }

        // Spawns a drop of n items at pos with a small upward push.
        static ItemDrop SpawnDrop(ItemDrop ip, int n, Vector3 pos)
        {
            // Clones the item prefab at pos, sets the stack count and gives any rigidbody an
            // upward velocity of 1.5.
            var go = UnityEngine.Object.Instantiate(ip.gameObject, pos, Quaternion.identity);
            var d = go.GetComponent<ItemDrop>();
            d.SetStack(n);
            var rb = go.GetComponent<Rigidbody>();
            if (rb) rb.velocity = Vector3.up * 1.5f;
            return d;
        }

        string Who(long peer)
        {
            // Names a peer for logs: "server" for the host's own session, otherwise the player
            // name or the raw ID.
            if (IsServer && peer == ZDOMan.GetSessionID()) return "server";
            var p = ZNet.instance?.GetPeer(peer);
            return p == null ? peer.ToString() : p.m_playerName;
        }

        // ---------- client ops ----------

        void ClientDeposit(Player pl, ItemDrop.ItemData sample)
        {
            // The item needs a drop prefab, because boxes store by prefab name.
            if (sample == null || !sample.m_dropPrefab) return;
            if (sample.m_shared.m_maxStackSize <= 1)
            {
                pl.Message(MessageHud.MessageType.Center, "Only stackable items fit in a storage box");
                return;
            }
            string prefab = sample.m_dropPrefab.name;
            string cur = Prefab;
            // These checks use this peer's copy of the ZDO; ServerAdd checks again on the server.
            if (cur != "" && cur != prefab) { pl.Message(MessageHud.MessageType.Center, $"This box holds {ItemLabel()}"); return; }
            if (ServerPeer == 0) { pl.Message(MessageHud.MessageType.Center, "Not connected to the server"); return; }
            // All unequipped items of this type in the player's inventory go in one message.
            var inv = pl.GetInventory();
            // Equipped items of the type are left in the inventory.
            var mine = inv.GetAllItems().Where(i => i.m_dropPrefab && i.m_dropPrefab.name == prefab && !i.m_equipped).ToList();
            int total = mine.Sum(i => i.m_stack);
            if (total <= 0) return;
            // Remove locally first so an overlapping deposit cannot send the same items again;
            // anything the server could not take comes back via RPC_DepositResult.
            foreach (var i in mine) inv.RemoveItem(i);
            // The request number ties the later RPC_DepositResult to this entry in _pending.
            int req = ++_reqSeq;
            _pending[req] = new Pend { prefab = prefab, n = total };
            NView.InvokeRPC(ServerPeer, "vv_box_deposit", prefab, total, req);
            ZLog.Log($"[Villagers][box] #{Id}: sent deposit {total}x {prefab} (req {req})");
        }

        void RPC_DepositResult(long sender, int req, int refund)
        {
            Pend pend;
            // Replies with an unknown number, or ones already handled, are ignored.
            if (!_pending.TryGetValue(req, out pend)) return;
            _pending.Remove(req);
            var pl = Player.m_localPlayer;
            if (!pl) return;
            // stored is what the server kept, whichever way the refund was returned. For example,
            // 120 sent with a refund of -20 reports "Stored 100".
            int stored = pend.n - Math.Abs(refund);
            if (stored > 0) pl.Message(MessageHud.MessageType.TopLeft, $"Stored {stored}x {ItemLabel()}");
            if (refund < 0)
            {
                pl.Message(MessageHud.MessageType.Center, $"Box refused {-refund} - dropped at your feet");
                return;
            }
            // A zero refund needs no further action. A positive one means the server could not
            // resolve the prefab, so the client rebuilds stacks itself.
            if (refund <= 0) return;
            var ip = ObjectDB.instance.GetItemPrefab(pend.prefab)?.GetComponent<ItemDrop>();
            if (!ip) return;
            // Rebuilds the refund as fresh item data in full stacks plus a remainder. Any stack
            // the inventory cannot take is dropped above the player.
            int cap = Mathf.Max(1, ip.m_itemData.m_shared.m_maxStackSize), left = refund;
            while (left > 0)
            {
                int n = Mathf.Min(cap, left);
                left -= n;
                var data = ip.m_itemData.Clone();
                data.m_dropPrefab = ip.gameObject;
                data.m_stack = n;
                if (!pl.GetInventory().AddItem(data))
                    UnityEngine.Object.Instantiate(ip.gameObject, pl.transform.position + Vector3.up, Quaternion.identity)
                        .GetComponent<ItemDrop>().SetStack(n);
            }
            ZLog.Log($"[Villagers][box] #{Id}: refunded {refund}x {pend.prefab} (req {req})");
        }

        void RPC_WithdrawResult(long sender, ZDOID id)
        {
            var pl = Player.m_localPlayer;
            if (!pl) return;
            // Runs as a coroutine, because the drop's ZDO may not have reached this client yet.
            StartCoroutine(PickupSoon(pl, id));
        }

        /// <summary>
        /// Waits up to 30 × 0.1 s for the drop to appear locally. It then makes up to 15 tries, 0.2
        /// s apart, requesting ownership until the drop can be picked up, and stops early if the
        /// drop or the player is gone.
        /// </summary>
        IEnumerator PickupSoon(Player pl, ZDOID id)
        {
            GameObject go = null;
            for (int i = 0; i < 30 && !go; i++)
            {
                go = ZNetScene.instance ? ZNetScene.instance.FindInstance(id) : null;
                if (!go) yield return new WaitForSeconds(0.1f);
            }
            for (int i = 0; i < 15 && go && pl; i++)
            {
                var d = go.GetComponent<ItemDrop>();
                if (!d) yield break;
                if (d.CanPickup(true)) { pl.Pickup(go, false, false); yield break; }
                d.RequestOwn();
                yield return new WaitForSeconds(0.2f);
            }
        }

        // ---------- Hoverable / Interactable ----------

        public float GetHoverOffset() => 0f;

        /// <summary>
        /// Falls back to a fixed name when the Piece component is missing.
        /// </summary>
        public string GetHoverName() =>
            _piece ? Localization.instance.Localize(_piece.m_name) : "Storage Box";

        /// <summary>
        /// Returns "nothing" when empty, "? (prefab)" when the prefab is unknown, and otherwise the
        /// localized item name.
        /// </summary>
        string ItemLabel()
        {
            var ip = ItemPrefab;
            if (Prefab == "") return "nothing";
            if (!ip) return $"? ({Prefab})";
            return Localization.instance.Localize(ip.m_itemData.m_shared.m_name);
        }

        public string GetHoverText()
        {
            string t = GetHoverName() + "\n" +
                (Prefab == ""
                    ? "<color=#aaaaaa>empty - use an item on it (hotbar key) to set its type</color>"
                    : $"<color=aqua>{ItemLabel()}</color> x {Amount:N0}");
            // Players without access to the area see the contents but no action hints.
            if (!PrivateArea.CheckAccess(transform.position, 0f, false, false)) return t;
            if (Amount > 0) t += "\n[<color=yellow><b>$KEY_Use</b></color>] Take a stack";
            if (Prefab != "") t += $"\n[<color=yellow><b>Shift + $KEY_Use</b></color>] Deposit all {ItemLabel()}";
            if (Prefab != "" && Amount == 0) t += "\n[<color=yellow><b>Alt + $KEY_Use</b></color>] Reset item type";
            t += "\n[<color=yellow><b>hotbar key</b></color>] Deposit that item (all of it)";
            // Localizing the finished string turns the $KEY_Use tokens into the bound keys.
            return Localization.instance.Localize(t);
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only single presses are handled, so holding the key does nothing.
            if (hold) return false;
            // Only the local player acts; other users make Interact return false.
            if (!(user is Player pl) || pl != Player.m_localPlayer || !NView || !NView.IsValid()) return false;
            // Returns true when access is denied, so the press counts as handled even though
            // nothing is done.
            if (!PrivateArea.CheckAccess(transform.position, 0f, true, false)) return true;
            // Alt + use resets an empty box, shift + use (alt) deposits, bare use withdraws.
            bool mod = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            if (mod)
            {
                // An Alt press on a box that still holds items only shows a message and sends
                // nothing.
                if (Amount > 0) pl.Message(MessageHud.MessageType.Center, "Empty the box before resetting it");
                else if (Prefab != "") NView.InvokeRPC(ServerPeer, "vv_box_reset");
                return true;
            }
            if (alt)
            {
                // Without a known type, the box cannot work out which inventory items to deposit.
                if (!ItemPrefab)
                {
                    pl.Message(MessageHud.MessageType.Center, Prefab == "" ? "Use an item on the box first (hotbar key)" : "Unknown item - can't deposit");
                    return true;
                }
                // Any one matching stack serves as the sample; ClientDeposit then gathers every
                // unequipped stack of that prefab.
                var item = pl.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab && i.m_dropPrefab.name == Prefab);
                if (item != null) ClientDeposit(pl, item);
                return true;
            }
            // The withdraw is sent only while this peer's copy shows items; the server still
            // checks the real amount.
            if (Amount > 0)
                // The server caps the request at one stack.
                NView.InvokeRPC(ServerPeer, "vv_box_withdraw", int.MaxValue);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            // A hotbar item used on the box deposits all of that item, which sets the box's type
            // if it is empty. The same local-player and access rules as Interact apply.
            if (!(user is Player pl) || pl != Player.m_localPlayer || item == null || !NView || !NView.IsValid()) return false;
            if (!PrivateArea.CheckAccess(transform.position, 0f, true, false)) return true;
            ClientDeposit(pl, item);
            return true;
        }

        // ---------- visuals ----------

        void BuildVisuals()
        {
            // Falls back to any loaded TMP font. If none exists, only icon labels are built and
            // _texts stays empty.
            var font = TMP_Settings.defaultFontAsset
                       ?? Resources.FindObjectsOfTypeAll<TMP_FontAsset>().FirstOrDefault();
            // Builds five labels: four sides plus the top. The top label takes forward as its up
            // direction.
            var faces = new[] { Vector3.forward, Vector3.back, Vector3.left, Vector3.right, Vector3.up };
            var ups = new[] { Vector3.up, Vector3.up, Vector3.up, Vector3.up, Vector3.forward };
            for (int i = 0; i < faces.Length; i++)
            {
                var f = faces[i]; var up = ups[i];
                // Each label sits just outside the hull along its face axis: hull = VisCenter +- VisHalf.
                float hull = Mathf.Abs(Vector3.Dot(f, VisHalf));
                // The label scale is twice the smaller half-extent, clamped to 0.35–0.9. A 1 m box
                // gives 1, which is clamped to 0.9.
                float size = Mathf.Clamp(Mathf.Min(VisHalf.x, VisHalf.y) * 2f, 0.35f, 0.9f);
                var fo = new GameObject("vv_face");
                fo.transform.SetParent(transform, false);
                fo.transform.localPosition = VisCenter + f * (hull + 0.075f);
                fo.transform.localRotation = Quaternion.LookRotation(-f, up); // sprite +Z faces outward
                fo.transform.localScale = Vector3.one * size;

                var io = new GameObject("icon");
                io.transform.SetParent(fo.transform, false);
                io.transform.localPosition = new Vector3(0, 0.06f, 0);
                var s = io.AddComponent<SpriteRenderer>();
                // The icon stays hidden until RefreshVisuals has a sprite to show.
                s.enabled = false;
                s.sortingOrder = 200;
                _icons.Add(s);

                if (font)
                {
                    var to = new GameObject("count");
                    to.transform.SetParent(fo.transform, false);
                    // The count text sits below the icon, nudged slightly off the icon's plane
                    // along local z.
                    to.transform.localPosition = new Vector3(0, -0.28f, -0.001f);
                    var t = to.AddComponent<TextMeshPro>();
                    t.font = font;
                    t.fontSize = 2.0f;
                    t.alignment = TextAlignmentOptions.Center;
                    t.color = Color.white;
                    t.outlineWidth = 0.25f;
                    t.outlineColor = Color.black;
                    t.rectTransform.sizeDelta = new Vector2(0.9f, 0.25f);
                    t.text = "";
                    _texts.Add(t);
                }
            }
        }

        void RefreshVisuals()
        {
            // Nothing is drawn on dedicated servers, or if building the labels failed.
            if (_icons.Count == 0) return;
            string p = Prefab;
            int amt = Amount;
            // Does nothing unless the prefab or count changed since the last redraw.
            if (p == _shownPrefab && amt == _shownAmount) return;
            _shownPrefab = p;
            _shownAmount = amt;
            var ip = ItemPrefab;
            Sprite icon = null;
            // Any exception while fetching the icon is swallowed, and the labels then show no
            // icon.
            try { icon = ip ? ip.m_itemData.GetIcon() : null; } catch { }
            foreach (var s in _icons)
            {
                s.sprite = icon;
                s.enabled = icon;
                if (icon)
                {
                    // Fit the icon's larger side to 0.5 units.
                    float m = 0.5f / Mathf.Max(0.01f, Mathf.Max(icon.bounds.size.x, icon.bounds.size.y));
                    s.transform.localScale = Vector3.one * m;
                }
            }
            // Empty boxes show no text. Unknown types show the count with a "? " prefix.
            string text = p == "" ? "" : (ip ? Fmt(amt) : "? " + Fmt(amt));
            foreach (var t in _texts) t.text = text;
            ZLog.Log($"[Villagers][box] #{Id} label update: item={(p == "" ? "empty" : p)} count={amt} icon={(icon ? icon.name : "none")} texts={_texts.Count}");
        }

        /// <summary>
        /// Counts below 10,000 print in full; 9,999 shows as "9999". 12,345 becomes "12.3k" and
        /// 2,500,000 becomes "2.5M".
        /// </summary>
        static string Fmt(int a) =>
            a < 1_000_000 ? (a < 10_000 ? a.ToString() : $"{a / 1000f:0.#}k") : $"{a / 1_000_000f:0.#}M";

        // ---------- village queries ----------

        public static IEnumerable<StorageBox> InRange(Vector3 c, float r) =>
            All.Where(b => b && b.NView && b.NView.IsValid() && Vector3.Distance(b.transform.position, c) <= r);

        /// <summary>
        /// The distance check is a 3D sphere around the stone, so height counts too. Count sums
        /// every box in range whose item's shared name matches.
        /// </summary>
        public static int Count(VillageStone s, string sharedName) =>
            InRange(s.transform.position, s.Radius).Where(b => b.SharedName == sharedName).Sum(b => b.Amount);

        /// <summary>
        /// Visits matching boxes in All's order until n is collected, so the result can be less
        /// than n. ServerTake makes this take effect only on the server.
        /// </summary>
        public static int Take(VillageStone s, string sharedName, int n, string who)
        {
            int got = 0;
            // The Amount > 0 filter skips empty boxes.
            foreach (var box in InRange(s.transform.position, s.Radius).Where(b => b.SharedName == sharedName && b.Amount > 0))
            {
                if (got >= n) break;
                got += box.ServerTake(n - got, who);
            }
            return got;
        }

        /// <summary>Nearest box in the village that already holds prefab and has room, skipping
        /// boxes the caller rules out; why explains the result.</summary>
        public static StorageBox Accepting(VillageStone s, string prefab, Vector3 near, Func<StorageBox, bool> skip, out string why)
        {
            // Every return path sets why, starting from the no-box case.
            why = "no mod box";
            if (!s || string.IsNullOrEmpty(prefab)) return null;
            var ip = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>() : null;
            // Non-stackables are rejected up front, matching ServerAdd.
            if (!ip || ip.m_itemData.m_shared.m_maxStackSize <= 1)
            {
                why = $"{prefab} is not stackable (mod boxes take stackables only)";
                return null;
            }
            // The caller's skip filter is applied before the type and room filters. Only boxes
            // already holding the prefab qualify, so empty boxes are never chosen here, and the
            // nearest one to near wins.
            var box = InRange(s.transform.position, s.Radius).Where(b => skip == null || !skip(b)).ToList()
                .Where(b => b.Prefab == prefab && b.Amount < MaxAmount)
                .OrderBy(b => Vector3.Distance(b.transform.position, near))
                .FirstOrDefault();
            if (box)
            {
                why = $"box #{box.Id} already holds {prefab}";
                return box;
            }
            // A second scan looks for a matching box that only skip excluded. It separates
            // "unreachable" from "none" in why.
            var blocked = skip == null ? null : InRange(s.transform.position, s.Radius)
                .Where(b => b.Prefab == prefab && b.Amount < MaxAmount)
                .FirstOrDefault(b => skip(b));
            why = blocked ? $"box #{blocked.Id} holds {prefab} but is unreachable right now" : $"no box holds {prefab}, waiting for player";
            return null;
        }

        /// <summary>Room for n more of prefab: the box is empty or already holds it, and stays under MaxAmount.</summary>
        public bool CanStore(string prefab, int n) =>
            NView && NView.IsValid() && (Prefab == "" || Prefab == prefab) && (long)Amount + n <= MaxAmount;

        /// <summary>What a village object is to a crafting station: a vanilla chest standing next
        /// to one (within StoreChestReach) is that station's store chest, anything else is none.</summary>
        public static WorkBench StationOf(GameObject go)
        {
            // Only GameObjects with a Container can be a store chest. The check scans every
            // CraftingStation in the scene on each call.
            if (!go || !go.GetComponent<Container>()) return WorkBench.None;
            return FindObjectsOfType<CraftingStation>().Any(cs => Vector3.Distance(cs.transform.position, go.transform.position) <= StoreChestReach)
                ? WorkBench.StoreChest : WorkBench.None;
        }
        public const float StoreChestReach = 2f;

        /// <summary>
        /// Returns the box holding prefab that is nearest the stone, whether or not it is full, or
        /// null if none does.
        /// </summary>
        public static StorageBox For(VillageStone s, string prefab) =>
            InRange(s.transform.position, s.Radius).Where(b => b.Prefab == prefab)
                .OrderBy(b => Vector3.Distance(b.transform.position, s.transform.position))
                .FirstOrDefault();

        // ---------- icon + prefab ----------

        static Sprite MakeIcon()
        {
            // Draws the 128×128 build-menu icon procedurally. A 10 px transparent margin surrounds
            // a 108 px panel.
            var tex = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            var px = new Color32[128 * 128];
            var clear = new Color32(0, 0, 0, 0);
            var wood = new Color32(168, 116, 64, 255);
            var woodD = new Color32(146, 98, 52, 255);   // grain line
            var iron = new Color32(84, 56, 30, 255);
            var lid = new Color32(40, 26, 14, 255);
            var pull = new Color32(110, 74, 40, 255);
            int pad = 10, rim = 14, bandW = 9;
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    var c = clear;
                    if (x >= pad && x < 128 - pad && y >= pad && y < 128 - pad)
                    {
                        int ix = x - pad, iy = y - pad, inner = 128 - 2 * pad;
                        // Later rules overwrite earlier ones. The order is wood with grain, then 9
                        // px iron bands, 14 px dark corners, a 5-row pull strip at the highest
                        // rows, and a 1 px outline.
                        c = (iy % 16) < 2 ? woodD : wood; // 2 px grain lines every 16
                        if (ix < bandW || ix >= inner - bandW || iy < bandW || iy >= inner - bandW) c = iron;
                        if (ix < rim || ix >= inner - rim)
                            if (iy < rim || iy >= inner - rim) c = lid;      // corners
                        if (iy >= inner - 5) c = pull;
                        if (ix == 0 || iy == 0 || ix == inner - 1 || iy == inner - 1) c = lid;
                    }
                    px[y * 128 + x] = c;
                }
            tex.SetPixels32(px);
            tex.Apply();
            tex.name = "vv_storage_box_icon";
            // At 100 pixels per unit the sprite is 1.28 units across, pivoted at its centre.
            return Sprite.Create(tex, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>
        /// Builds the Storage Box prefab from cloned vanilla meshes (wood body, beam trim, iron
        /// caps and pull), with a box collider, corner snap points, and the piece registration.
        /// </summary>
        public static void AddContent()
        {
            var pm = PrefabManager.Instance;
            int vis = LayerMask.NameToLayer("piece");
            // Each source list is tried in order. Trim falls back to the body source, and a null
            // source produces primitive cubes.
            var wood = Src(pm, "wood_floor_1x1", "wood_floor", "piece_chest_wood");
            var beam = Src(pm, "wood_beam_1", "wood_beam", "wood_pole", "wood_pole2") ?? wood;
            var v = pm.CreateEmptyPrefab("vv_storage_box", true);
            // The empty prefab comes with its own cube; strip it before adding our parts.
            foreach (var c in v.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
            foreach (var mr in v.GetComponentsInChildren<MeshRenderer>(true)) UnityEngine.Object.DestroyImmediate(mr);
            foreach (var mf in v.GetComponentsInChildren<MeshFilter>(true)) UnityEngine.Object.DestroyImmediate(mf);
            float sx = BoxSize;
            // Updates the shared label placement to match BoxSize before the body is built. Boxes
            // that build their labels afterwards use these values.
            VisCenter = new Vector3(0, sx * 0.5f, 0);
            VisHalf = new Vector3(sx * 0.5f, sx * 0.5f, sx * 0.5f);
            MakePart(v.transform, "Body", VisCenter, Vector3.one * sx, wood, vis);
            var iron = IronSrc(pm, beam);

            // Corner posts
            float half = sx * 0.5f;
            float post = 0.06f;
            // With a 1 m box, posts are 0.06 m thick and centred at ±0.47, flush inside the
            // corners.
            float pc = half - post * 0.5f;
            var corners = new[] { new Vector2(-pc, -pc), new Vector2(pc, -pc), new Vector2(-pc, pc), new Vector2(pc, pc) };
            for (int i = 0; i < corners.Length; i++)
                MakePart(v.transform, "Post", new Vector3(corners[i].x, half, corners[i].y), new Vector3(post, sx, post), beam, vis);

            // Iron caps on top and bottom of every corner
            float cap = 0.085f;
            // co = 0.5 − 0.0425 + 0.004 = 0.4615. The 0.085 m caps therefore stick out slightly
            // past the 0.06 m posts.
            float co = half - cap * 0.5f + 0.004f;
            for (int i = 0; i < corners.Length; i++)
            {
                var cp = new Vector2(Mathf.Sign(corners[i].x) * co, Mathf.Sign(corners[i].y) * co);
                MakePart(v.transform, "CapTop", new Vector3(cp.x, sx - cap * 0.25f, cp.y), new Vector3(cap, cap * 0.5f, cap), iron, vis);
                MakePart(v.transform, "CapBot", new Vector3(cp.x, cap * 0.25f, cp.y), new Vector3(cap, cap * 0.5f, cap), iron, vis);
            }

            // Front and back: outer frame, inner frame, seams and a pull
            foreach (float side in new[] { 1f, -1f })
            {
                // Offsets step outward: seam 0.503, inner frame 0.508, outer frame 0.515, pull
                // 0.535. Each layer sits in front of the one behind it.
                float zOuter = side * (half + 0.015f);
                float zInner = side * (half + 0.008f);
                float zSeam = side * (half + 0.003f);
                float zPull = side * (half + 0.035f);
                float rail = 0.06f;
                float inner = 0.025f;
                float inset = 0.1f;
                MakePart(v.transform, "FrO_T", new Vector3(0, sx - rail * 0.5f, zOuter), new Vector3(sx - 2f * post, rail, 0.03f), beam, vis);
                MakePart(v.transform, "FrO_B", new Vector3(0, rail * 0.5f, zOuter), new Vector3(sx - 2f * post, rail, 0.03f), beam, vis);
                MakePart(v.transform, "FrO_L", new Vector3(-(half - post - rail * 0.5f), half, zOuter), new Vector3(rail, sx - 2f * rail, 0.03f), beam, vis);
                MakePart(v.transform, "FrO_R", new Vector3(half - post - rail * 0.5f, half, zOuter), new Vector3(rail, sx - 2f * rail, 0.03f), beam, vis);
                // With an inset of 0.1, span is 0.8.
                float span = sx - 2f * inset;
                MakePart(v.transform, "FrI_T", new Vector3(0, sx - inset + inner * 0.5f, zInner), new Vector3(span, inner, 0.016f), beam, vis);
                MakePart(v.transform, "FrI_B", new Vector3(0, inset - inner * 0.5f, zInner), new Vector3(span, inner, 0.016f), beam, vis);
                MakePart(v.transform, "FrI_L", new Vector3(-(half - inset + inner * 0.5f), half, zInner), new Vector3(inner, span, 0.016f), beam, vis);
                MakePart(v.transform, "FrI_R", new Vector3(half - inset + inner * 0.5f, half, zInner), new Vector3(inner, span, 0.016f), beam, vis);
                // The three seams sit at heights 0.3, 0.5 and 0.7.
                for (int s = 1; s <= 3; s++)
                    MakePart(v.transform, "Seam", new Vector3(0, inset + span * s / 4f, zSeam), new Vector3(span - 0.02f, 0.008f, 0.006f), beam, vis);
                // The pull bar sits at 0.17 m, just above the lower inner frame, with end blocks
                // at x ±0.1.
                float pullY = inset + 0.07f;
                MakePart(v.transform, "Pull", new Vector3(0, pullY, zPull), new Vector3(0.22f, 0.025f, 0.02f), iron, vis);
                MakePart(v.transform, "PullL", new Vector3(-0.1f, pullY, side * (half + 0.02f)), new Vector3(0.025f, 0.025f, 0.03f), iron, vis);
                MakePart(v.transform, "PullR", new Vector3(0.1f, pullY, side * (half + 0.02f)), new Vector3(0.025f, 0.025f, 0.03f), iron, vis);
            }
            MakePart(v.transform, "TopBand", new Vector3(0, sx - 0.015f, 0), new Vector3(sx - 0.002f, 0.03f, sx - 0.002f), beam, vis);
            ZLog.Log($"[Villagers][box] trim: posts, iron caps+pull ({iron?.name ?? "PRIMITIVE"}), double frame + seams on both faces");

            // The single collider matches the 1 m body, since parts from MakePart carry none.
            var col = v.AddComponent<BoxCollider>();
            col.center = VisCenter;
            col.size = Vector3.one * sx;

            // The bits of n pick each corner: bit 0 sets x, bit 1 sets y (0 or sx), bit 2 sets z.
            // For example, n = 5 gives (+0.5, 0, +0.5).
            for (var n = 0; n < 8; n++)
            {
                var sp = new GameObject("_snappoint") { tag = "snappoint", layer = vis };
                sp.transform.SetParent(v.transform, false);
                sp.transform.localPosition = new Vector3(
                    (n & 1) == 0 ? -sx * 0.5f : sx * 0.5f,
                    (n & 2) == 0 ? 0f : sx,
                    (n & 4) == 0 ? -sx * 0.5f : sx * 0.5f);
            }
            var piece = v.AddComponent<Piece>();
            piece.m_name = "Storage Box";
            piece.m_description = "Village drawer — one item type, stacks and snaps into a wall of boxes.";
            piece.m_groundPiece = false;
            // Place, hit and destroy effects are copied from the vanilla wood chest when it
            // exists.
            var chest = pm.GetPrefab("piece_chest_wood");
            if (chest)
            {
                var cp = chest.GetComponent<Piece>();
                if (cp) piece.m_placeEffect = cp.m_placeEffect;
            }
            piece.m_icon = MakeIcon();
            var wnt = v.AddComponent<WearNTear>();
            wnt.m_health = 400f;
            wnt.m_materialType = WearNTear.MaterialType.Wood;
            wnt.m_noRoofWear = true;
            if (chest)
            {
                var cw = chest.GetComponent<WearNTear>();
                if (cw)
                {
                    wnt.m_destroyedEffect = cw.m_destroyedEffect;
                    wnt.m_hitEffect = cw.m_hitEffect;
                }
            }
            // Putting the component on the prefab makes every placed copy run Awake and TryInit.
            v.AddComponent<StorageBox>();
            ZLog.Log($"[Villagers][box] drawer {sx:0.##} m: body={wood?.name ?? "PRIMITIVE"} trim={beam?.name ?? "PRIMITIVE"}");
            // Registers a Hammer piece in the Village category that needs a workbench. Its 4 Wood
            // and 1 Resin are marked recoverable.
            PieceManager.Instance.AddPiece(new CustomPiece(v, true, new PieceConfig
            {
                Name = "Storage Box",
                Description = "Village drawer — one item type, stacks and snaps into a wall of boxes.",
                PieceTable = "Hammer",
                Category = "Village",
                CraftingStation = "piece_workbench",
                Requirements = new[] { new RequirementConfig("Wood", 4, 0, true), new RequirementConfig("Resin", 1, 0, true) }
            }));
        }

        /// <summary>A mesh and its materials cloned from a vanilla prefab.</summary>
        private class MeshSrc { public string name; public Mesh mesh; public Material[] mats; public Bounds b; }

        /// <summary>One visual part: a node at localPos with the source mesh scaled to size as a
        /// child, or a collider-less primitive cube when no source was found.</summary>
        private static GameObject MakePart(Transform parent, string name, Vector3 localPos, Vector3 size, MeshSrc src, int layer)
        {
            // The node carries the position; the mesh child carries the per-axis scale.
            var node = new GameObject(name);
            node.layer = layer;
            node.transform.SetParent(parent, false);
            node.transform.localPosition = localPos;
            if (src != null)
            {
                var m = new GameObject("mesh") { layer = layer };
                m.transform.SetParent(node.transform, false);
                m.AddComponent<MeshFilter>().sharedMesh = src.mesh;
                m.AddComponent<MeshRenderer>().sharedMaterials = src.mats;
                var b = src.b.size;
                // Scales the source bounds to the requested size. For example, bounds of 2 × 0.2 ×
                // 2 with a size of 1 × 1 × 1 give a scale of (0.5, 5, 0.5).
                var sc = new Vector3(size.x / Mathf.Max(b.x, 0.001f), size.y / Mathf.Max(b.y, 0.001f), size.z / Mathf.Max(b.z, 0.001f));
                m.transform.localScale = sc;
                // Offsets by the scaled bounds centre, so the part is centred on the node whatever
                // the source mesh's pivot.
                m.transform.localPosition = -Vector3.Scale(src.b.center, sc);
            }
            else
            {
                var p = GameObject.CreatePrimitive(PrimitiveType.Cube);
                // The fallback cube loses its collider, so only the prefab's BoxCollider collides.
                UnityEngine.Object.DestroyImmediate(p.GetComponent<Collider>());
                p.layer = layer;
                p.transform.SetParent(node.transform, false);
                p.transform.localScale = size;
            }
            return node;
        }

        /// <summary>The shape's mesh with the first iron or metal material found on a vanilla
        /// chest, door or gate.</summary>
        private static MeshSrc IronSrc(PrefabManager pm, MeshSrc shape)
        {
            // Returns null when there is no shape, so MakePart builds primitive cubes.
            if (shape == null) return null;
            foreach (var pn in new[] { "piece_chest", "wood_door", "wood_gate", "piece_chest_wood" })
            {
                var pre = pm.GetPrefab(pn);
                if (!pre) continue;
                // Searches the prefabs in the listed order and matches material names without
                // regard to case. It pairs the shape's mesh with the single material found.
                foreach (var mr in pre.GetComponentsInChildren<MeshRenderer>(true))
                    foreach (var mat in mr.sharedMaterials)
                        if (mat && (mat.name.ToLower().Contains("iron") || mat.name.ToLower().Contains("metal")))
                            return new MeshSrc { name = pn + ":" + mat.name, mesh = shape.mesh, mats = new[] { mat }, b = shape.b };
            }
            return shape; // no metal material found: keep the shape's own look
        }

        /// <summary>From the first prefab found by name: the active MeshFilter with a material on
        /// its renderer that has the largest mesh bounds.</summary>
        private static MeshSrc Src(PrefabManager pm, params string[] names)
        {
            // Returns the first listed prefab that yields a usable mesh, or null if none does.
            foreach (var pn in names)
            {
                var pre = pm.GetPrefab(pn);
                if (!pre) continue;
                // Among active children that have a renderer, picks the mesh with the largest
                // bounds diagonal.
                var mf = pre.GetComponentsInChildren<MeshFilter>(true)
                    .Where(f => f.sharedMesh && f.GetComponent<MeshRenderer>() && f.gameObject.activeSelf)
                    .OrderByDescending(f => f.sharedMesh.bounds.size.sqrMagnitude).FirstOrDefault();
                if (!mf) continue;
                var mats = mf.GetComponent<MeshRenderer>().sharedMaterials;
                // Prefabs whose first material is missing are passed over.
                if (mats == null || mats.Length == 0 || !mats[0]) continue;
                return new MeshSrc { name = pn, mesh = mf.sharedMesh, mats = mats, b = mf.sharedMesh.bounds };
            }
            return null;
        }
    }

    /// <summary>The role a village object plays for a crafting station (StorageBox.StationOf).</summary>
    public enum WorkBench { None, StoreChest }
}
