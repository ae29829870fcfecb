// The game's bare base prefabs that the plug-ins look up and clone, made at world start and kept under an inactive holder.
using System.Collections.Generic;
using UnityEngine;

namespace Villagers.Example
{
    public static class BasePrefabs
    {
        private static GameObject s_holder;

        private static GameObject Make(string name, params System.Type[] components)
        {
            var go = new GameObject(name);
            go.transform.SetParent(s_holder.transform, false);
            foreach (var t in components) go.AddComponent(t);
            return go;
        }

        private static GameObject Child(GameObject parent, string name, int layer)
        {
            var go = new GameObject(name) { layer = layer };
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        private static GameObject Item(string name, string token, ItemDrop.ItemData.ItemType type, int maxStack)
        {
            var go = Make(name, typeof(ZNetView), typeof(ItemDrop));
            var shared = go.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = token;
            shared.m_itemType = type;
            shared.m_maxStackSize = maxStack;
            go.GetComponent<ItemDrop>().m_itemData.m_dropPrefab = go;
            return go;
        }

        /// <summary>Fills the scene's prefab list and the item database (both not yet awake).</summary>
        public static void Register(ZNetScene scene, ObjectDB db)
        {
            s_holder = new GameObject("_BasePrefabs");
            s_holder.SetActive(false);
            int piece = LayerMask.NameToLayer("piece");

            // The player: a humanoid with its network view, body, animator and looks.
            var player = Make("Player", typeof(ZNetView), typeof(Rigidbody), typeof(CapsuleCollider), typeof(ZSyncAnimation), typeof(VisEquipment), typeof(Skills), typeof(Player));
            player.layer = LayerMask.NameToLayer("character");
            Child(player, "Visual", 0).AddComponent<Animator>();
            player.GetComponent<Player>().m_name = "Human";

            // The wooden chest: a piece with a container and a box to stand on.
            var chest = Make("piece_chest_wood", typeof(ZNetView), typeof(Piece), typeof(WearNTear), typeof(Container));
            chest.layer = piece;
            chest.GetComponent<Piece>().m_name = "$piece_chestwood";
            chest.GetComponent<Container>().m_name = "$piece_chestwood";
            var box = Child(chest, "New", piece).AddComponent<BoxCollider>();
            box.center = new Vector3(0f, 0.4f, 0f);
            box.size = new Vector3(1.4f, 0.8f, 0.8f);

            // The ward: its area and the ground circle that shows it.
            var ward = Make("guard_stone", typeof(ZNetView), typeof(Piece), typeof(PrivateArea));
            ward.layer = piece;
            Child(ward, "AreaMarker", 0).AddComponent<CircleProjector>();

            // A wooden beam: a piece whose look carries the game's wood material.
            var beam = Make("wood_beam", typeof(ZNetView), typeof(Piece), typeof(WearNTear));
            beam.layer = piece;
            var look = Child(beam, "new", piece);
            look.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "wood_beam" };
            look.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Custom/Piece")) { name = "woodwall" };

            scene.m_prefabs.AddRange(new[] { player, chest, ward, beam });

            // Items: coins, and the hammer with the table of pieces it builds.
            var coins = Item("Coins", "$item_coins", ItemDrop.ItemData.ItemType.Material, 999);
            var hammer = Item("Hammer", "$item_hammer", ItemDrop.ItemData.ItemType.Tool, 1);
            var table = Make("_HammerPieceTable", typeof(PieceTable)).GetComponent<PieceTable>();
            table.m_pieces.Add(chest);
            table.m_pieces.Add(ward);
            hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;
            var items = new List<GameObject> { coins, hammer };
            // The building materials the pieces' recipes name.
            foreach (var (name, token) in new[] { ("Wood", "$item_wood"), ("Stone", "$item_stone"), ("FineWood", "$item_finewood"), ("Resin", "$item_resin"), ("DeerHide", "$item_deerhide") })
                items.Add(Item(name, token, ItemDrop.ItemData.ItemType.Material, 50));
            db.m_items.AddRange(items);
            scene.m_prefabs.AddRange(items);
        }
    }
}
