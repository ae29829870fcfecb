/*
 * The interactable part of the Summoning Altar. The player's client checks the offering and
 * removes it from the inventory, then sends "vv_summon" with the stone's tier. The handler acts
 * only on the ZDO owner; Update makes the server claim that ownership. The owner checks the
 * village stone and free beds again, and either spawns the villager or sends "vv_summon_refund"
 * back to the sender. The sender's client accepts a refund only from the current owner and returns
 * the stone, wood and resin.
 */
using System.Linq;
using UnityEngine;

namespace Villagers
{
    /// <summary>
    /// The Summoning Altar: offer a seidr stone plus wood and resin to call a villager into a
    /// free bed. The owner spawns the villager; a refused summon returns the offering.
    /// </summary>
    public class SummonAltar : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// These costs are shown on hover, checked and removed in Interact, and given back in
        /// RPC_Refund.
        /// </summary>
        public static int WoodCost = 10;
        public static int ResinCost = 5;
        private ZNetView _nv;

        private void Awake()
        {
            _nv = GetComponent<ZNetView>();
            // RPCs are registered only when the view has a ZDO.
            if (_nv && _nv.GetZDO() != null)
            {
                _nv.Register<int>("vv_summon", RPC_Summon);
                _nv.Register<int>("vv_summon_refund", RPC_Refund);
            }
        }

        private void Update()
        {
            // Runs every frame: the server takes ownership whenever it does not have it, so
            // RPC_Summon's owner check lets the spawn run there.
            if (_nv && _nv.IsValid() && ZNet.instance && ZNet.instance.IsServer() && !_nv.IsOwner())
            {
                _nv.ClaimOwnership();
            }
        }

        public string GetHoverText()
        {
            VillageStone s = VillageStone.Nearest(transform.position);
            string bedsLine = s ? string.Format("Beds free: {0}", Recruitment.FreeBeds(s)) : "<color=red>No Village Stone nearby</color>";
            return Localization.instance.Localize(string.Format("Summoning Altar\nOffering: 1 Seidr Stone + {0} Wood + {1} Resin\n{2}\n[<color=yellow><b>$KEY_Use</b></color>] Offer best Seidr Stone", WoodCost, ResinCost, bedsLine));
        }

        public string GetHoverName()
        {
            return "Summoning Altar";
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold)
            {
                return false;
            }
            Player p = user as Player;
            if (!p)
            {
                return false;
            }
            VillageStone s = VillageStone.Nearest(transform.position);
            if (!s)
            {
                p.Message(MessageHud.MessageType.Center, "Place a Village Stone nearby first");
                return true;
            }
            if (Recruitment.FreeBeds(s) <= 0)
            {
                p.Message(MessageHud.MessageType.Center, "No free bed: build a bed for the newcomer");
                return true;
            }

            // Offer the most powerful stone held
            Inventory inv = p.GetInventory();
            int tier = 0;
            ItemDrop.ItemData stone = null;
            // Searches from tier 7 down and stops at the first stone held, so the highest tier is
            // always offered. Items are matched by their shared display name, taken from each
            // stone prefab.
            for (int t = Recruitment.StoneIds.Length - 1; t >= 1 && stone == null; t--)
            {
                string nm = ObjectDB.instance.GetItemPrefab(Recruitment.StoneIds[t])?.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
                stone = inv.GetAllItems().FirstOrDefault(x => x.m_shared.m_name == nm);
                if (stone != null)
                {
                    tier = t;
                }
            }
            if (stone == null)
            {
                p.Message(MessageHud.MessageType.Center, "You need a Seidr Stone");
                return true;
            }
            if (inv.CountItems("$item_wood", -1, true) < WoodCost || inv.CountItems("$item_resin", -1, true) < ResinCost)
            {
                p.Message(MessageHud.MessageType.Center, string.Format("Need {0} Wood and {1} Resin", WoodCost, ResinCost));
                return true;
            }
            // The offering is taken before the RPC is sent. If the owner refuses, RPC_Refund hands
            // it back, so nothing is lost when a check gives a different result there.
            inv.RemoveItem(stone, 1);
            inv.RemoveItem("$item_wood", WoodCost, -1, true);
            inv.RemoveItem("$item_resin", ResinCost, -1, true);
            _nv.InvokeRPC("vv_summon", new object[] { tier });
            p.Message(MessageHud.MessageType.Center, "The seidr answers...");
            return true;
        }

        private void RPC_Summon(long sender, int tier)
        {
            if (!_nv.IsOwner())
            {
                return;
            }
            VillageStone s = VillageStone.Nearest(transform.position);
            if (!s)
            {
                ZLog.Log("[Villagers] summon refused: no Village Stone on server - refunding");
                _nv.InvokeRPC(sender, "vv_summon_refund", new object[] { tier });
                return;
            }
            // The bed check runs again on the owner, because the client's count may be out of date
            // or another summon may have filled the last bed.
            if (Recruitment.FreeBeds(s) <= 0)
            {
                ZLog.Log("[Villagers] summon refused: no bed - refunding");
                _nv.InvokeRPC(sender, "vv_summon_refund", new object[] { tier });
                return;
            }
            // The tier from the RPC is clamped to 1..7. The villager appears two metres in front
            // of the altar.
            Recruitment.Spawn(s, transform.position + transform.forward * 2f, Mathf.Clamp(tier, 1, 7));
        }

        private void RPC_Refund(long sender, int tier)
        {
            Player p = Player.m_localPlayer;
            // Refunds are accepted only from the current owner of the altar's ZDO. Out-of-range
            // tiers get no stone back, but still get the wood and resin.
            if (!p || !_nv.IsValid() || sender != _nv.GetZDO().GetOwner())
            {
                return;
            }
            if (tier >= 1 && tier < Recruitment.StoneIds.Length)
            {
                Give(p, Recruitment.StoneIds[tier], 1);
            }
            Give(p, "Wood", WoodCost);
            Give(p, "Resin", ResinCost);
            p.Message(MessageHud.MessageType.Center, "The seidr refuses (no free bed or Village Stone). Your offering was returned.");
        }

        private static void Give(Player p, string id, int n)
        {
            GameObject pf = ObjectDB.instance.GetItemPrefab(id);
            if (!pf)
            {
                return;
            }
            // If the inventory cannot take the items, they are dropped as one stack just above the
            // player instead.
            if (!p.GetInventory().AddItem(pf, n))
            {
                ItemDrop drop = Instantiate(pf, p.transform.position + Vector3.up, Quaternion.identity).GetComponent<ItemDrop>();
                if (drop)
                {
                    drop.SetStack(n);
                }
            }
        }
    }
}
