/*
 * ChestPiece makes a new placeable prefab by cloning the vanilla wooden chest from the scene. The
 * clone either stays a container, sized by the width and height delegates, or is stripped to a
 * bare piece, then goes through the customization callback and is registered in the scene's prefab
 * list and name-hash lookup. Rebuild runs per scene and sets Prefab; RenderIcon and TryFinalize
 * work only once Prefab exists. TryFinalize waits until ObjectDB has items, then re-applies the
 * container size, parses the recipe from config, and places the piece in the hammer menu. Repeated
 * calls replace earlier clones and same-named entries instead of adding duplicates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Villagers.Visuals;

namespace Villagers
{
	/// <summary>
	/// A piece derived from the vanilla wooden chest: same craft, same look, its own role
	/// for the mod.
	/// </summary>
	internal sealed class ChestPiece
	{
		/// <summary>
		/// Null until a Rebuild succeeds.
		/// </summary>
		internal GameObject Prefab { get; private set; }

		private readonly string _prefabName;
		private readonly string _displayName;
		private readonly string _description;
		private readonly string _hammerAfter;
		/// <summary>
		/// Delegates are read at use time, so Rebuild and TryFinalize pick up the current config
		/// values.
		/// </summary>
		private readonly Func<ConfigEntry<string>> _requirements;
		private readonly Func<int> _width;
		private readonly Func<int> _height;
		private readonly Action<ZNetScene, GameObject> _customize;
		private readonly bool _hideChest;
		private readonly bool _storage;
		private readonly bool _buildable;
		/// <summary>
		/// Each Rebuild replaces this holder, destroying the previous one along with its clone.
		/// </summary>
		private GameObject _holder;

		internal ChestPiece(string prefabName, string displayName, string description,
			string hammerAfter, Func<ConfigEntry<string>> requirements, Func<int> width,
			Func<int> height, Action<ZNetScene, GameObject> customize, bool hideChest = false,
			bool storage = true, bool buildable = true)
		{
			_hideChest = hideChest;
			_storage = storage;
			_buildable = buildable;
			_prefabName = prefabName;
			_displayName = displayName;
			_description = description;
			_hammerAfter = hammerAfter;
			_requirements = requirements;
			_width = width;
			_height = height;
			_customize = customize;
		}

		internal void Rebuild(ZNetScene scene)
		{
			// Without a wooden chest that has a Container, the piece is skipped and Prefab keeps
			// whatever it held before.
			GameObject baseChest = scene.GetPrefab("piece_chest_wood");
			if (baseChest == null || baseChest.GetComponent<Container>() == null)
			{
				VillagersPlugin.Log.LogError("Base prefab 'piece_chest_wood' not found: '" + _displayName + "' will not be available.");
				return;
			}

			// The clone lives under an inactive holder that survives scene loads; the previous holder goes.
			if (_holder != null) UnityEngine.Object.Destroy(_holder);
			_holder = new GameObject(_prefabName + "_Holder");
			// A clone made under an inactive parent stays inactive in the hierarchy, so it remains
			// a dormant template rather than a live chest.
			_holder.SetActive(false);
			UnityEngine.Object.DontDestroyOnLoad(_holder);

			var clone = UnityEngine.Object.Instantiate(baseChest, _holder.transform, false);
			clone.name = _prefabName;

			var piece = clone.GetComponent<Piece>();
			piece.m_name = _displayName;
			piece.m_description = _description;
			piece.m_enabled = true;

			if (_storage)
			{
				var container = clone.GetComponent<Container>();
				container.m_name = _displayName;
				container.m_width = _width();
				container.m_height = _height();
			}
			else
			{
				// Not a storage: the chest's components and model are removed.
				StripChest(clone);
			}
			// The chest's own parts, taken before the customization adds any.
			var chestParts = clone.transform.Cast<Transform>().ToList();

			// The callback runs after sizing or stripping, and after chestParts is captured, so
			// the children it adds are never hidden by HideChest.
			_customize(scene, clone);

			if (_hideChest) HideChest(chestParts);

			RegisterInScene(scene, clone);
			Prefab = clone;
			VillagersPlugin.Log.LogInfo("Prefab '" + _prefabName + "' created from 'piece_chest_wood'.");
		}

		// Renderers off, colliders off for good.
		private static void HideChest(IEnumerable<Transform> chestParts)
		{
			foreach (Transform part in chestParts)
			{
				foreach (var r in part.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
				// Colliders are destroyed rather than disabled, so the hidden parts keep no
				// physical presence.
				foreach (var col in part.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(col);
			}
		}

		private static void StripChest(GameObject clone)
		{
			// Behaviours in reverse order, keeping Piece and ZNetView, then every child
			foreach (var behaviour in clone.GetComponents<MonoBehaviour>().Reverse())
			{
				// Piece and ZNetView stay so the clone remains a placeable, networked piece.
				if (behaviour is Piece || behaviour is ZNetView) continue;
				UnityEngine.Object.DestroyImmediate(behaviour);
			}
			// The children are copied to a list first, because destroying them while iterating the
			// transform would change it mid-loop.
			foreach (Transform child in clone.transform.Cast<Transform>().ToList())
			{
				UnityEngine.Object.DestroyImmediate(child.gameObject);
			}
		}

		// ------------------------------------------------------------------
		// Hammer menu icon, rendered from the model itself.
		// ------------------------------------------------------------------
		internal void RenderIcon()
		{
			var piece = Prefab != null ? Prefab.GetComponent<Piece>() : null;
			Sprite icon = piece != null ? IconRenderer.Render(Prefab) : null;
			// If rendering yields no sprite, the icon copied from the chest stays.
			if (icon != null) { piece.m_icon = icon; VillagersPlugin.Log.LogInfo("Icon for '" + _prefabName + "' rendered from the model."); }
		}

		// ------------------------------------------------------------------
		// Requirements and hammer, in ObjectDB (available after init)
		// ------------------------------------------------------------------
		internal void TryFinalize()
		{
			if (Prefab == null) return;
			var container = Prefab.GetComponent<Container>();
			// The size is applied again, so a config change since Rebuild takes effect.
			if (_storage && container != null)
			{
				container.m_width = _width();
				container.m_height = _height();
			}

			var odb = ObjectDB.instance;
			// An empty ObjectDB is not ready yet; the call does nothing and can be repeated later.
			if (odb == null || odb.m_items.Count == 0) return;

			var hammerPrefab = odb.GetItemPrefab("Hammer");
			var menu = hammerPrefab != null ? hammerPrefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
			if (menu == null) return; // without the menu there's nothing to do for the recipe either

			var piece = Prefab.GetComponent<Piece>();
			// If no entry in the config string is valid, the previous resources are kept.
			piece.m_resources = ParseRequirements(odb, _requirements().Value, piece.m_resources);
			piece.m_usage = VillageCategory.Tag;

			// Stale or missing entries with the same name out of the menu first
			menu.m_pieces.RemoveAll(p => p == null || (p != Prefab && p.name == Prefab.name));
			// A non-buildable piece leaves the menu but stays registered in the scene.
			if (!_buildable)
			{
				menu.m_pieces.Remove(Prefab);
				return;
			}
			if (menu.m_pieces.Contains(Prefab)) return;

			// Placement order: after the _hammerAfter piece, otherwise after the wooden chest,
			// otherwise at the end.
			int index = menu.m_pieces.FindIndex(p => p.name == _hammerAfter);
			if (index < 0) index = menu.m_pieces.FindIndex(p => p.name == "piece_chest_wood");
			if (index >= 0) menu.m_pieces.Insert(index + 1, Prefab);
			else menu.m_pieces.Add(Prefab);
			VillagersPlugin.Log.LogInfo("'" + _prefabName + "' added to the hammer.");
		}

		private Piece.Requirement[] ParseRequirements(ObjectDB odb, string raw, Piece.Requirement[] fallback)
		{
			var requirements = new List<Piece.Requirement>();
			foreach (string entry in (raw ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
			{
				string[] parts = entry.Trim().Split(':');
				// "Wood:10" is accepted; "Wood", "Wood:0" and "Wood:x" are logged and skipped.
				if (parts.Length != 2 || !int.TryParse(parts[1].Trim(), out int amount) || amount <= 0)
				{
					VillagersPlugin.Log.LogWarning("Invalid requirement '" + entry + "'. Expected format Prefab:Amount.");
					continue;
				}

				string itemName = parts[0].Trim();
				var itemPrefab = odb.GetItemPrefab(itemName);
				var item = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
				if (item == null)
				{
					VillagersPlugin.Log.LogWarning("Item '" + itemName + "' not found in ObjectDB: skipped.");
					continue;
				}
				requirements.Add(new Piece.Requirement { m_resItem = item, m_amount = amount, m_recover = true });
			}

			if (requirements.Count == 0)
			{
				VillagersPlugin.Log.LogWarning("No valid requirements for '" + _displayName + "': keeping the chest recipe.");
				// An empty array stands in when there was no previous recipe.
				return fallback ?? Array.Empty<Piece.Requirement>();
			}
			return requirements.ToArray();
		}

		private static void RegisterInScene(ZNetScene scene, GameObject prefab)
		{
			// The same de-duplication as in the hammer menu, applied to the scene's prefab list.
			scene.m_prefabs.RemoveAll(p => p == null || (p != prefab && p.name == prefab.name));
			if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);

			var namedPrefabs = NamedPrefabsField?.GetValue(scene) as Dictionary<int, GameObject>;
			// The private lookup is keyed by the stable hash of the prefab name.
			if (namedPrefabs != null) namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
			else VillagersPlugin.Log.LogError("Cannot access ZNetScene.m_namedPrefabs: '" + prefab.name + "' will not be buildable.");
		}

		/// <summary>
		/// If the field does not exist, this is null and RegisterInScene logs an error instead of
		/// throwing.
		/// </summary>
		private static readonly System.Reflection.FieldInfo NamedPrefabsField =
			typeof(ZNetScene).GetField("m_namedPrefabs", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
	}
}
