using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Villagers
{
    /// <summary>
    /// Queries against the world and the ZDO directory for the villages.
    ///
    /// A bed has one sleeper at a time and a workplace one worker at a time (the _sleeper and
    /// _worker claims). The claim is stored on the piece's ZDO.
    /// </summary>
    internal static class VillageWorld
    {
        /// <summary>
        /// A claim on a piece: the piece carries the villager that holds it as a ZDOID ZDO var.
        /// The name is kept beside it.
        /// </summary>
        internal sealed class Claim
        {
            internal readonly KeyValuePair<int, int> VillagerKey;
            internal readonly int NameKey;

            internal Claim(string key)
            {
                // The villager key is a pair of hashes, since a ZDOID var is stored as two values;
                // the name uses its own single hash.
                VillagerKey = ZDO.GetHashZDOID(key);
                NameKey = (key + "_name").GetStableHashCode();
            }

            /// <summary>Free on the piece, or held by one that is gone.</summary>
            internal bool IsFreeFor(Component piece, ZDOID villager)
            {
                var z = GetZdo(piece);
                if (z is null)
                    return false;
                var holder = z.GetZDOID(VillagerKey);
                // A holder whose ZDO no longer exists counts as free, so a claim left by a removed
                // villager never blocks the piece; the villager's own claim also counts as free.
                return holder.IsNone() || holder == villager || ZDOMan.instance.GetZDO(holder) is null;
            }

            /// <summary>True while the villager has the piece.</summary>
            internal bool IsHeldBy(Component piece, ZDOID villager)
            {
                var z = GetZdo(piece);
                return z is not null && z.GetZDOID(VillagerKey) == villager;
            }

            /// <summary>
            /// Takes the claim; the mod makes itself the ZDO's owner before setting the vars.
            /// </summary>
            internal void Take(Component piece, ZDOID villager, string name)
            {
                var view = piece.GetComponent<ZNetView>();
                if (view == null || !view.IsValid())
                    return;
                // Ownership is taken first so the vars are written by the ZDO's owner.
                view.ClaimOwnership();
                view.GetZDO().Set(VillagerKey, villager);
                view.GetZDO().Set(NameKey, name);
            }

            /// <summary>
            /// Releases the claim, only on the piece the villager itself holds. The mod makes
            /// itself the ZDO's owner before clearing.
            /// </summary>
            internal void Release(Component piece, ZDOID villager)
            {
                var view = piece != null ? piece.GetComponent<ZNetView>() : null;
                // Only the holder can clear the claim, so a stale release from another villager
                // leaves the current holder in place.
                if (view == null || !view.IsValid() || view.GetZDO().GetZDOID(VillagerKey) != villager)
                    return;
                view.ClaimOwnership();
                view.GetZDO().Set(VillagerKey, ZDOID.None);
                view.GetZDO().Set(NameKey, "");
            }

            internal string GetHolderName(Component piece)
            {
                var z = GetZdo(piece);
                if (z is null)
                    return "";
                var holder = z.GetZDOID(VillagerKey);
                // A name is reported only while the holder's ZDO still exists, so a stale claim
                // shows as empty even though its name var remains.
                return holder.IsNone() || ZDOMan.instance.GetZDO(holder) is null ? "" : z.GetString(NameKey, "");
            }
        }

        internal static readonly Claim BedClaim = new("velsavik_villager_sleeper");
        internal static readonly Claim WorkClaim = new("velsavik_villager_worker");

        internal static int PieceMask
        {
            get
            {
                // The mask is looked up on first use rather than in a static initializer, and zero
                // means not yet looked up.
                if (s_pieceMask == 0)
                    s_pieceMask = LayerMask.GetMask("piece", "piece_nonsolid");
                return s_pieceMask;
            }
        }
        private static int s_pieceMask;

        internal static T GetPiece<T>(ZDOID id) where T : Component
        {
            if (id.IsNone() || ZNetScene.instance == null)
                return null;
            var go = ZNetScene.instance.FindInstance(id);
            return go != null ? go.GetComponent<T>() : null;
        }

        /// <summary>The piece's ZDO id; none when the piece has no ZDO.</summary>
        internal static ZDOID GetId(Component piece) => GetZdo(piece)?.m_uid ?? ZDOID.None;

        /// <summary>True when the bed has an owner on its ZDO.</summary>
        internal static bool IsClaimedByPlayer(Bed bed)
        {
            var z = GetZdo(bed);
            // A bed with any player owner is never offered to villagers, whatever its villager
            // claim says.
            return z is not null && z.GetLong(ZDOVars.s_owner) != 0;
        }

        internal static bool IsBedFreeFor(Bed bed, ZDOID villager)
            => !IsClaimedByPlayer(bed) && BedClaim.IsFreeFor(bed, villager);

        internal static Bed FindFreeBed(Vector3 center, float radius, ZDOID villager)
            => FindPieces<Bed>(center, radius)
               .Where(b => IsBedFreeFor(b, villager))
               .OrderBy(b => Vector3.Distance(b.transform.position, center))
               .FirstOrDefault();

        internal static Workplace FindFreeWorkplace(Vector3 center, float radius, ZDOID villager)
            => FindPieces<Workplace>(center, radius)
               .Where(w => WorkClaim.IsFreeFor(w, villager))
               .OrderBy(w => Vector3.Distance(w.transform.position, center))
               .FirstOrDefault();

        /// <summary>Nearest burning fireplace within radius.</summary>
        internal static Fireplace FindWarmFire(Vector3 center, float radius)
            => FindPieces<Fireplace>(center, radius)
               .Where(f => f.IsBurning() && GivesHeat(f))
               .OrderBy(f => Vector3.Distance(f.transform.position, center))
               .FirstOrDefault();

        /// <summary>True when the fireplace has a heat area.</summary>
        private static bool GivesHeat(Fireplace fire)
            => fire.GetComponentsInChildren<EffectArea>(true)
                   .Any(a => (a.m_type & EffectArea.Type.Heat) > 0);

        /// <summary>True when any building piece (per WearNTear) is within radius.</summary>
        internal static bool AnyBuildingNear(Vector3 center, float radius)
        {
            // Shares the s_hits buffer with FindComponents; hits beyond its 4096 slots are
            // dropped.
            var count = Physics.OverlapSphereNonAlloc(center, radius, s_hits, PieceMask);
            for (int i = 0; i < count; i++)
            {
                if (s_hits[i].GetComponentInParent<WearNTear>() != null)
                    return true;
            }
            return false;
        }

        private static readonly Dictionary<Type, List<Component>> s_registry = new();

        internal static void Register(Component piece)
        {
            var type = piece.GetType();
            // One list per exact runtime type; a subclass is found only by its own type, not by
            // its base type's.
            if (!s_registry.TryGetValue(type, out var list))
                s_registry[type] = list = new List<Component>();
            // The same piece registered twice appears twice in later results.
            list.Add(piece);
        }

        internal static IEnumerable<T> FindPieces<T>(Vector3 center, float radius) where T : Component
        {
            if (!s_registry.TryGetValue(typeof(T), out var list))
                return Enumerable.Empty<T>();
            // Destroyed pieces compare equal to null in Unity, so they are pruned here before the
            // registry is read.
            list.RemoveAll(c => c == null);
            // Pieces without a valid ZDO are skipped; ToList takes a snapshot so later Register
            // calls cannot disturb the result.
            return list.Where(c => GetZdo(c) != null && Vector3.Distance(c.transform.position, center) <= radius).Cast<T>().ToList();
        }

        /// <summary>Every live, ZDO-backed piece of the type that has been registered, in no particular order.</summary>
        internal static List<T> AllPieces<T>() where T : Component
        {
            if (!s_registry.TryGetValue(typeof(T), out var list))
                return new();
            list.RemoveAll(c => c == null);
            return list.Where(c => GetZdo(c) != null).Cast<T>().ToList();
        }

        private static readonly Collider[] s_hits = new Collider[4096];
        internal static IEnumerable<T> FindComponents<T>(Vector3 center, float radius, int layerMask) where T : Component
        {
            // Triggers are included, so non-solid pieces are found as well.
            var count = Physics.OverlapSphereNonAlloc(center, radius, s_hits, layerMask, QueryTriggerInteraction.Collide);
            // Several colliders of one object resolve to the same parent component; the set keeps
            // each once.
            var seen = new HashSet<T>();
            for (int i = 0; i < count; i++)
            {
                var component = s_hits[i].GetComponentInParent<T>();
                if (component != null)
                    seen.Add(component);
            }
            return seen;
        }

        internal static ZDO GetZdo(Component component)
        {
            // A destroyed component compares equal to null, giving no ZDO.
            var view = component != null ? component.GetComponent<ZNetView>() : null;
            return view != null && view.IsValid() ? view.GetZDO() : null;
        }

    }
}
