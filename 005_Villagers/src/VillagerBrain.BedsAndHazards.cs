/*
 * Moves a villager into and out of beds and keeps it out of fire. Attach pins the body
 * kinematically at a bed pose and stores a pre-bed spot in the networked ZDO under the vv_prebed_*
 * keys. Detach reads that spot back through PreBedSpot, or falls back to GetOffChain (open side,
 * ring search in ClearGroundPoint, then FallbackGround), and lands the body with PlaceAt. The
 * static Hazard and InFlames sphere tests decide which ground is safe for ClearGroundPoint and
 * drive FireCheck's flee, jump and teleport steps. RescueHome teleports a villager that strayed
 * far from its Village Stone. _bedForAttach and _entrySnap are read when Attach starts, and Detach
 * undoes state that Attach set (_attached, _attPos, _bedObj, _hidHands, _unequipped).
 */
using System;
using System.Linq;
using UnityEngine;

namespace Villagers
{
    public partial class VillagerBrain : MonoBehaviour, Hoverable
    {
        // Lies the villager down at pos/rot: physics off, hand items holstered
        // (or unequipped when holstering fails), pre-bed spot remembered.
        private void Attach(Vector3 pos, Quaternion rot, string what)
        {
            // Raw position before any filtering; FallbackGround tries it first and OffBedPoint
            // returns it when the whole chain fails.
            _detachPos = transform.position;
            // Must run before the body moves to the bed pose, because it records the current
            // position and rotation; a snapped entry records nothing.
            SavePreBed(transform.position, transform.rotation, _bedForAttach ? _bedForAttach.transform : null, _entrySnap);
            // _entrySnap is one-shot: it is reset here so the next attach counts as a snap only if
            // it is set again.
            _entrySnap = false;
            _attPos = pos;
            _attRot = rot;
            _attached = true;
            // Clearing navigation, target, goal and detour leaves the movement code nothing to
            // steer toward while the body is pinned.
            NavI.Clear();
            Target = null;
            Goal = null;
            _detour = null;
            Rigidbody rb = GetComponent<Rigidbody>();
            // Velocity is zeroed only on a dynamic body; the body then stays kinematic until
            // PlaceAt or RescueHome turns physics back on.
            if (rb && !rb.isKinematic)
            {
                rb.velocity = Vector3.zero;
                rb.isKinematic = true;
            }
            // Set false before the attempt so a throw leaves it false, which sends Detach down the
            // re-equip path instead of the show-hands path.
            _hidHands = false;
            try
            {
                Body.HideHandItems(false, true);
                _hidHands = true;
            }
            catch (Exception e)
            {
                ZLog.Log($"[Villagers] {Npc}: HideHandItems failed ({e.Message}), unequipping instead");
                // ToList builds the full list of equipped weapons, shields, torches and tools
                // before the loop calls UnequipItem, so the query is not re-run while equipment
                // changes.
                foreach (ItemDrop.ItemData item in Body.GetInventory().GetAllItems()
                    .Where(i => i.m_equipped && (i.IsWeapon()
                        || i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield
                        || i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch
                        || i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool))
                    .ToList())
                {
                    // Detach re-equips exactly these items, and only the ones still in the
                    // inventory.
                    _unequipped.Add(item);
                    Body.UnequipItem(item, false);
                }
            }
            // _bedObj is the bed that Detach and OffBedPoint work from; _bedForAttach is only the
            // handoff from the caller.
            _bedObj = _bedForAttach;
            _wakeSeenT = 0f;
            HoldAttach();
            Pose(true);
            ZLog.Log($"[Villagers] {Npc} attached to {what} @{pos:F1} - asleep, hand items {(_hidHands ? "holstered" : $"unequipped ({_unequipped.Count})")}");
        }

        /// <summary>
        /// Rewrites position and rotation from the stored pose and kills velocity; it does not
        /// check _attached, so the caller decides when pinning applies.
        /// </summary>
        private void HoldAttach()
        {
            transform.position = _attPos;
            transform.rotation = _attRot;
            Rigidbody rb = GetComponent<Rigidbody>();
            if (rb)
            {
                rb.velocity = Vector3.zero;
            }
        }

        // Gets the villager out of bed: back onto the pre-bed spot if it is still usable,
        // otherwise onto the open-side get-off chain; hands and physics restored.
        private void Detach(string why)
        {
            // When not attached, only the pose is cleared; none of the restore work runs, so
            // hands, equipment and physics stay as they are.
            if (!_attached)
            {
                Pose(false);
                return;
            }
            _attached = false;
            Pose(false);
            // A destroyed or missing bed object falls back to the stored bed pose as the reference
            // point.
            Vector3 bedPos = _bedObj ? _bedObj.transform.position : _attPos;
            // Accepts the saved spot only within 10 m of the bed; the bed transform adds the 4 m
            // flat-distance and line-of-sight test.
            Vector3? preBed = PreBedSpot(bedPos, 10f, _bedObj ? _bedObj.transform : null, out Quaternion preRot, out string preWhy);
            // Cleared whether or not the spot was usable, so a stale spot cannot be reused on a
            // later detach.
            ClearPreBed();
            Vector3 to = preBed ?? OffBedPoint();
            if (!preBed.HasValue)
            {
                ZLog.Log($"[Villagers] {Npc}: pre-bed spot not usable ({preWhy}) - using the open-side get-off chain");
            }
            // Rejects zero, NaN or anything over 30 m from the bed. For example, an unset
            // _detachPos of zero returned by OffBedPoint keeps the villager at the bed pose
            // instead of sending it to the world origin.
            if (!GetUpOk(to, bedPos))
            {
                ZLog.Log($"[Villagers] {Npc}: detach point {to:F1} invalid (>30 m from {bedPos:F1} or zero), staying at {_attPos:F1}");
                to = _attPos;
            }
            // PlaceAt also switches the rigidbody back to dynamic.
            PlaceAt(to);
            // Rotation is restored only for the pre-bed spot; open-side and clear-ground landings
            // keep the bed-pose rotation.
            if (preBed.HasValue)
            {
                transform.rotation = preRot;
                Rigidbody rb = GetComponent<Rigidbody>();
                if (rb)
                {
                    rb.rotation = preRot;
                }
            }
            // These arm a 3 s watch on the landing spot with a zeroed fix counter for whatever
            // reads _getUpPos, _getUpCheckUntil and _getUpFixes.
            _getUpPos = to;
            _getUpCheckUntil = Time.time + 3f;
            _getUpFixes = 0;
            if (_hidHands)
            {
                try
                {
                    // ShowHandItems is called through reflection with the same (false, true)
                    // arguments that Attach passed to HideHandItems.
                    _showHands.Invoke(Body, new object[] { false, true });
                }
                catch (Exception e)
                {
                    ZLog.Log($"[Villagers] {Npc}: ShowHandItems failed: {e.Message}");
                }
            }
            foreach (ItemDrop.ItemData item in _unequipped)
            {
                // Items dropped or moved out of the inventory while asleep are skipped.
                if (Body.GetInventory().ContainsItem(item))
                {
                    Body.EquipItem(item, false);
                }
            }
            _unequipped.Clear();
            _hidHands = false;
            NavI.Clear();
            _detour = null;
            Target = null;
            Goal = null;
            // Resetting the last position and stuck timer keeps the jump out of bed from counting
            // as movement progress or as being stuck.
            _lastPos = transform.position;
            _stuckT = Time.time;
            _bedObj = null;
            _wakeSeenT = 0f;
            ZLog.Log($"[Villagers] {Npc} detached ({why}) -> {(preBed.HasValue ? "back on my pre-bed spot" : "teleported to clear ground")} {to:F1} ({Vector3.Distance(to, _attPos):0.0} m from bed), hands restored, physics on");
        }

        private void PlaceAt(Vector3 to)
        {
            // The 0.1 m lift keeps the body from starting inside the floor collider.
            Vector3 pos = to + Vector3.up * 0.1f;
            Rigidbody rb = GetComponent<Rigidbody>();
            if (rb)
            {
                rb.isKinematic = false;
                rb.position = pos;
                rb.velocity = Vector3.zero;
            }
            transform.position = pos;
            // Pushes the new transform into the physics scene at once, so raycasts made in the
            // same frame see the villager at its new spot.
            Physics.SyncTransforms();
            try
            {
                // Keeps the networked position in step with the teleport; any failure here is
                // ignored.
                NView.GetZDO().SetPosition(pos);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Allows 30 m, a wider tolerance than SaneTp's 10 m for fire teleports.
        /// </summary>
        private static bool GetUpOk(Vector3 to, Vector3 near)
        {
            return to != Vector3.zero && !float.IsNaN(to.x) && Vector3.Distance(to, near) <= 30f;
        }

        // A spot counts as "by the bed" within 4 m (flat distance) and with no wall/piece in between.
        private bool SeesBed(Vector3 spot, Transform bedT, out string why)
        {
            why = null;
            // Without a bed transform, every spot counts as by the bed.
            if (!bedT)
            {
                return true;
            }
            Vector3 bedFlat = bedT.position;
            Vector3 spotFlat = spot;
            // Height is dropped, so a spot 3 m across and 2 m below the bed measures 3 m and
            // passes the 4 m limit.
            bedFlat.y = 0f;
            spotFlat.y = 0f;
            float dist = Vector3.Distance(bedFlat, spotFlat);
            if (dist > 4f)
            {
                why = $"{dist:0.0} m from the bed (max 4)";
                return false;
            }
            // Both ends are raised 1 m so the ray runs at body height rather than along the floor.
            if (!RayClear(bedT.position + Vector3.up * 1f, spot + Vector3.up * 1f, bedT))
            {
                why = "a wall/piece between it and the bed";
                return false;
            }
            return true;
        }

        private void SavePreBed(Vector3 p, Quaternion r, Transform bedT, bool snapped)
        {
            // A snapped entry has no meaningful standing spot, so any earlier record is cleared as
            // well.
            if (snapped)
            {
                ZLog.Log($"[Villagers] {Npc}: entered bed by snap - not recording a pre-bed spot");
                ClearPreBed();
                return;
            }
            // A spot out of reach or out of sight of the bed also clears the older record, so a
            // spot by a different bed is not kept.
            if (bedT && !SeesBed(p, bedT, out string why))
            {
                ZLog.Log($"[Villagers] {Npc}: not recording pre-bed spot {p:F1} ({why})");
                ClearPreBed();
                return;
            }
            // Standing on furniture returns without clearing, so a spot saved earlier, if any,
            // stays in the ZDO.
            if (PieceUnder(p))
            {
                return;
            }
            try
            {
                ZDO z = NView.GetZDO();
                if (z == null)
                {
                    return;
                }
                z.Set("vv_prebed_pos", p);
                z.Set("vv_prebed_rot", r);
                // PreBedSpot reads the position only after this flag is true.
                z.Set("vv_prebed_has", true);
            }
            catch
            {
            }
        }

        private void ClearPreBed()
        {
            try
            {
                ZDO z = NView.GetZDO();
                if (z != null)
                {
                    z.Set("vv_prebed_has", false);
                }
            }
            catch
            {
            }
        }

        // The saved pre-bed spot, if it is near, on flat floor, free, not burning and still by the bed.
        private Vector3? PreBedSpot(Vector3 near, float maxD, Transform bedT, out Quaternion rot, out string why)
        {
            // Defaults returned when nothing is usable: the current rotation and the reason "none
            // saved".
            rot = transform.rotation;
            why = "none saved";
            ZDO z = null;
            try
            {
                z = NView.GetZDO();
            }
            catch
            {
            }
            if (z == null || !z.GetBool("vv_prebed_has", false))
            {
                return null;
            }
            Vector3 saved = z.GetVec3("vv_prebed_pos", Vector3.zero);
            rot = z.GetQuaternion("vv_prebed_rot", transform.rotation);
            // A zero vector is treated as "never set", as is NaN.
            if (saved == Vector3.zero || float.IsNaN(saved.x))
            {
                why = "zero/invalid";
                return null;
            }
            if (Vector3.Distance(saved, near) > maxD)
            {
                why = $"{Vector3.Distance(saved, near):0.0} m away";
                return null;
            }
            // The ray starts 1 m above the saved point and is 1.8 m long, so floor must lie within
            // 0.8 m below it; a normal y of at least 0.7 allows slopes up to about 45.6 degrees.
            if (!Physics.Raycast(saved + Vector3.up * 1f, Vector3.down, out RaycastHit hit, 1.8f, _groundMask | _pieceMask) || hit.normal.y < 0.7f)
            {
                why = "no flat floor under it";
                return null;
            }
            // A spot whose floor is a bed or furniture top is refused, matching SavePreBed's
            // PieceUnder rule.
            if (hit.collider.GetComponentInParent<Bed>() || PieceUnder(hit.point))
            {
                why = "it's on a bed/furniture top";
                return null;
            }
            // The returned spot is the floor hit point, so the villager lands at the actual floor
            // height.
            Vector3 floor = hit.point;
            // The capsule spans 0.55 to 1.6 m above the floor with a 0.3 m radius, roughly the
            // body volume; the villager's own colliders are skipped, and only beds, pieces and
            // destructibles block.
            Collider blocker = Physics.OverlapCapsule(floor + Vector3.up * 0.55f, floor + Vector3.up * 1.6f, 0.3f, _pieceMask)
                .FirstOrDefault(col => !col.transform.IsChildOf(transform)
                    && (col.GetComponentInParent<Bed>() || col.GetComponentInParent<Piece>() || col.GetComponentInParent<Destructible>()));
            if (blocker)
            {
                why = "blocked by " + Utils.GetPrefabName(blocker.transform.root.gameObject);
                return null;
            }
            if (InFlames(floor, transform, out string fire))
            {
                why = "in flames (" + fire + ")";
                return null;
            }
            // The floor point, not the raw saved point, must still be within 4 m and in sight of
            // the bed.
            if (bedT && !SeesBed(floor, bedT, out string bedWhy))
            {
                why = bedWhy;
                return null;
            }
            why = null;
            return floor;
        }

        private Vector3? FallbackGround()
        {
            return FallbackGround(null);
        }

        private Vector3? FallbackGround(Transform bedT)
        {
            // The pre-attach position wins if it was set, is not on furniture, and, when a bed is
            // given, is by that bed.
            if (_detachPos != Vector3.zero && !PieceUnder(_detachPos) && (!bedT || SeesBed(_detachPos, bedT, out _)))
            {
                return _detachPos;
            }
            VillageStone stone = VillageStone.Home(transform.position);
            if (!stone)
            {
                return null;
            }
            // The start index comes from the Npc hash so that villagers try different directions
            // first. For example, hash 13 gives start 5, so the first probe is at 225 degrees,
            // then 270, and so on round the circle.
            int start = Mathf.Abs(Npc.GetHashCode()) % 8;
            for (int k = 0; k < 8; k++)
            {
                Vector3 dir = Quaternion.Euler(0f, (start + k) % 8 * 45f, 0f) * Vector3.forward;
                Vector3 p = stone.transform.position + dir * 2.5f;
                // Uses the solid ground height when the zone system reports one; otherwise the
                // stone's height is kept.
                if (ZoneSystem.instance && ZoneSystem.instance.GetSolidHeight(p, out float height, 1000))
                {
                    p.y = height;
                }
                // Only the furniture test applies here; hazards and blocking pieces are not
                // checked.
                if (!PieceUnder(p))
                {
                    return p;
                }
            }
            return null;
        }

        // True when p sits on a bed, a container, a crafting station or furniture.
        private bool PieceUnder(Vector3 p)
        {
            // The ray from 1 m above, 1.6 m long, finds pieces from 1 m above p down to 0.6 m
            // below it.
            if (!Physics.Raycast(p + Vector3.up * 1f, Vector3.down, out RaycastHit hit, 1.6f, _pieceMask))
            {
                return false;
            }
            if (hit.collider.GetComponentInParent<Bed>())
            {
                return true;
            }
            Piece piece = hit.collider.GetComponentInParent<Piece>();
            // Plain building pieces such as floors do not count, so standing on a built floor
            // returns false.
            return piece != null && (piece.GetComponent<Container>() || piece.GetComponent<CraftingStation>() || piece.m_category == Piece.PieceCategory.Furniture);
        }

        private Vector3 OffBedPoint()
        {
            Vector3 center = _bedObj ? _bedObj.transform.position : transform.position;
            Bed bed = _bedObj ? _bedObj.GetComponent<Bed>() : null;
            Vector3? spot = GetOffChain(bed, center, out _);
            if (!spot.HasValue)
            {
                // May return zero if _detachPos was never set; Detach's GetUpOk then rejects it.
                return _detachPos;
            }
            return spot.Value;
        }

        // Open side of the bed, then clear ground in sight of the bed, then any clear ground, then the fallback.
        private Vector3? GetOffChain(Bed bd, Vector3 c, out string why)
        {
            why = null;
            Vector3? spot = bd ? OpenSidePoint(bd, out why) : null;
            if (spot.HasValue)
            {
                return spot;
            }
            if (bd)
            {
                // The first ring search uses the bed for line of sight, and SeesBed then enforces
                // the 4 m limit, because the rings reach 6 m.
                spot = ClearGroundPoint(c, out why, bd);
                if (spot.HasValue && SeesBed(spot.Value, bd.transform, out _))
                {
                    return spot;
                }
            }
            // This second search skips line of sight inside the rings, but the result must still
            // pass SeesBed when a bed exists.
            spot = ClearGroundPoint(c, out why);
            if (spot.HasValue && (!bd || SeesBed(spot.Value, bd.transform, out _)))
            {
                return spot;
            }
            spot = FallbackGround(bd ? bd.transform : null);
            if (spot.HasValue)
            {
                why = null;
            }
            else
            {
                // If the fallback also fails, the reason from the last ring search is kept, or "no
                // get-off spot" when none was given.
                why = why ?? "no get-off spot";
            }
            return spot;
        }

        private Vector3? ClearGroundPoint(Vector3 center, out string why)
        {
            return ClearGroundPoint(center, out why, null);
        }

        // Three passes over rings of 1-6 m: navmesh-valid with bed LOS and no hazard,
        // then any flat ground with bed LOS and no hazard, then any flat ground not in flames.
        private Vector3? ClearGroundPoint(Vector3 center, out string why, Bed losBed)
        {
            // Pessimistic default reason, cleared only when a spot is returned.
            why = "no clear ground point within 6 m";
            Pathfinding pf = Pathfinding.instance;
            for (int pass = 0; pass < 3; pass++)
            {
                // Radii run 1 to 6 m in 0.5 m steps, 11 rings of 16 probes, 176 per pass; 6.01
                // absorbs float drift so the 6 m ring is not lost.
                for (float r = 1f; r <= 6.01f; r += 0.5f)
                {
                    for (int k = 0; k < 16; k++)
                    {
                        // The r*10 degree offset staggers each ring; for example, at r = 1.5 the
                        // first probe is at 15 degrees rather than 0.
                        Vector3 probe = center + Quaternion.Euler(0f, k * 22.5f + r * 10f, 0f) * Vector3.forward * r;
                        Vector3 p = probe;
                        if (pass == 0)
                        {
                            // Pass 0 needs pathfinding and snaps the probe to a navmesh point
                            // within 1 m, skipping it when none is found.
                            if (!pf || !Nav.FindValid(pf, out Vector3 valid, probe, 1f, Nav.Agent))
                            {
                                continue;
                            }
                            p = valid;
                        }
                        // The ray from 1.5 m above, 3.5 m long, finds ground from 1.5 m above to 2
                        // m below; bed tops and slopes steeper than about 45.6 degrees are
                        // skipped.
                        if (!Physics.Raycast(p + Vector3.up * 1.5f, Vector3.down, out RaycastHit hit, 3.5f, _groundMask | _pieceMask)
                            || hit.collider.GetComponentInParent<Bed>() || hit.normal.y < 0.7f)
                        {
                            continue;
                        }
                        // In pass 0 the navmesh point and the physical ground must agree within
                        // 0.6 m of height.
                        if (pass == 0 && Mathf.Abs(hit.point.y - p.y) > 0.6f)
                        {
                            continue;
                        }
                        p = hit.point;
                        if (Physics.OverlapCapsule(p + Vector3.up * 0.55f, p + Vector3.up * 1.6f, 0.3f, _pieceMask)
                            .Any(col => col.GetComponentInParent<Bed>() || col.GetComponentInParent<Piece>() || col.GetComponentInParent<Destructible>()))
                        {
                            continue;
                        }
                        // Line of sight to the bed is required only in passes 0 and 1, and only
                        // when a bed is given.
                        if (pass < 2 && losBed && !BedLos(losBed, p, transform, out _))
                        {
                            continue;
                        }
                        // Passes 0 and 1 reject anything within 2 m of a hazard; the last pass
                        // rejects only a spot that is actually in flames.
                        bool unsafeSpot = pass < 2 ? Hazard(p, 2f) : InFlames(p, transform, out _);
                        if (!unsafeSpot)
                        {
                            why = null;
                            return p;
                        }
                    }
                }
            }
            return null;
        }

        // Teleports a villager that ended up far from its Village Stone (or at the world origin) back next to it.
        private bool RescueHome(VillageStone st)
        {
            Vector3 from = transform.position;
            float dist = Vector3.Distance(from, st.transform.position);
            // Near the origin counts only when the stone itself lies more than 20 m from it, so a
            // village built at the origin is not mistaken for a reset position.
            bool atOrigin = new Vector2(from.x, from.z).magnitude < 3f && st.transform.position.magnitude > 20f;
            if (!atOrigin && dist <= 150f)
            {
                return false;
            }
            // Within the 5 s cooldown this still returns true, so the caller treats the villager
            // as handled without teleporting again.
            if (Time.time < _rescueT)
            {
                return true;
            }
            _rescueT = Time.time + 5f;
            Vector3 stonePos = st.transform.position;
            Vector3 front = stonePos + st.transform.forward * 3f;
            // Aims 3 m in front of the stone and takes the front point itself when no clear ground
            // exists or the found point is more than 10 m from the stone.
            Vector3 to = ClearGroundPoint(front, out _) ?? front;
            if (Vector3.Distance(to, stonePos) > 10f)
            {
                to = front;
            }
            // Ground height is taken only when it is within 10 m of the stone's height.
            if (ZoneSystem.instance && ZoneSystem.instance.GetSolidHeight(to, out float height, 1000) && Mathf.Abs(height - stonePos.y) < 10f)
            {
                to.y = height;
            }
            // Clears the sleeping state directly rather than through Detach, and makes the body
            // dynamic.
            if (_attached)
            {
                _attached = false;
                Pose(false);
                Rigidbody body = GetComponent<Rigidbody>();
                if (body)
                {
                    body.isKinematic = false;
                }
            }
            to += Vector3.up * 0.2f;
            Rigidbody rb = GetComponent<Rigidbody>();
            if (rb)
            {
                rb.isKinematic = false;
                rb.position = to;
                rb.velocity = Vector3.zero;
            }
            transform.position = to;
            Physics.SyncTransforms();
            NView.GetZDO().SetPosition(to);
            // The bed must be captured before Target is cleared below.
            GameObject bed = St == State.Sleep && Target ? Target : null;
            NavI.Clear();
            _detour = null;
            Target = null;
            Goal = null;
            _lastPos = transform.position;
            _stuckT = Time.time;
            // Back to idle with the decision timer zeroed; _bestD at MaxValue makes the next
            // measured distance count as an improvement.
            St = State.Idle;
            _decideT = 0f;
            _bestD = float.MaxValue;
            _bestT = Time.time;
            if (bed)
            {
                // The trip counts as a bed failure before any retry is made.
                BedFail(bed, "wandered 100+ m off on the way, rescued");
            }
            // If it is still sleep time, the villager heads back to the same bed; with 3 or more
            // recorded failures in vv_bed_fail it is snapped straight into the bed instead.
            if (bed && IsSleepTime())
            {
                St = State.Sleep;
                Target = bed;
                Bed bedComp = bed.GetComponent<Bed>();
                int fails = 0;
                try
                {
                    fails = NView.GetZDO().GetInt("vv_bed_fail", 0);
                }
                catch
                {
                }
                if (bedComp && fails >= 3)
                {
                    SnapToBed(bedComp, "rescued on the way to bed");
                }
            }
            ZLog.Log($"[Villagers] {Npc}: RESCUE - was at {from:F0} ({dist:0} m from the Village Stone{(atOrigin ? ", world origin" : "")}) -> teleported to {to:F1} near the stone");
            return true;
        }

        // Fires, smelters, damage areas, altars and heat/burning zones within r.
        public static bool Hazard(Vector3 p, float r = 2f)
        {
            // Mask -1 covers every layer, and trigger colliders are included.
            foreach (Collider c in Physics.OverlapSphere(p, r, -1, QueryTriggerInteraction.Collide))
            {
                if (c.GetComponentInParent<Fireplace>() || c.GetComponentInParent<Smelter>() || c.GetComponentInParent<Aoe>() || c.GetComponentInParent<SummonAltar>())
                {
                    return true;
                }
                EffectArea area = c.GetComponentInParent<EffectArea>();
                // A flag test, so an area with either Heat or Burning set in its type counts.
                if (area && (area.m_type & (EffectArea.Type.Heat | EffectArea.Type.Burning)) != 0)
                {
                    return true;
                }
            }
            return false;
        }

        public static bool InFlames(Vector3 p, Transform self, out string what)
        {
            what = null;
            // A small sphere of 0.6 m radius centred 0.3 m above p; the villager's own colliders
            // and any Character are skipped.
            foreach (Collider c in Physics.OverlapSphere(p + Vector3.up * 0.3f, 0.6f, -1, QueryTriggerInteraction.Collide))
            {
                if (self && c.transform.IsChildOf(self))
                {
                    continue;
                }
                if (c.GetComponentInParent<Character>())
                {
                    continue;
                }
                EffectArea area = c.GetComponentInParent<EffectArea>();
                if (area && (area.m_type & EffectArea.Type.Burning) != 0)
                {
                    what = "burn area " + Utils.GetPrefabName(area.transform.root.gameObject);
                    return true;
                }
                Fireplace fire = c.GetComponentInParent<Fireplace>();
                if (fire && fire.IsBurning())
                {
                    Vector3 off = fire.transform.position - p;
                    off.y = 0f;
                    // A lit fireplace counts only within 0.9 m horizontally. For example, a fire
                    // 1.0 m away whose collider reaches the sphere does not count.
                    if (off.magnitude < 0.9f)
                    {
                        what = "lit " + Utils.GetPrefabName(fire.gameObject);
                        return true;
                    }
                }
                Aoe aoe = c.GetComponentInParent<Aoe>();
                if (aoe && aoe.m_damage.m_fire > 0f)
                {
                    what = "fire aoe " + Utils.GetPrefabName(aoe.gameObject);
                    return true;
                }
            }
            return false;
        }

        // Burning or standing in fire: run to safe ground, jump if still on fire, teleport as a last resort.
        private void FireCheck()
        {
            bool onFire = false;
            try
            {
                // Looks up the burning status effect by the stable hash of its name; a failure
                // counts as not burning.
                onFire = Body.GetSEMan().HaveStatusEffect("Burning".GetStableHashCode());
            }
            catch
            {
            }
            bool inFlames = InFlames(transform.position, transform, out string fireWhat);
            if (inFlames)
            {
                // Remembered for the escape log line.
                _fleeWhat = fireWhat;
            }
            // Once neither burning nor in flames, the flee state resets and the next fire starts
            // from scratch.
            if (!onFire && !inFlames)
            {
                if (_fleeTo.HasValue)
                {
                    ZLog.Log($"[Villagers] {Npc}: clear of the fire");
                }
                _fleeTo = null;
                _fleeJumps = 0;
                return;
            }
            // The villager is taken out of bed first so that its body can move.
            if (_attached)
            {
                Detach("fire");
            }
            // A new target is chosen when none exists or the old one is now within 2 m of a
            // hazard.
            if (!_fleeTo.HasValue || Hazard(_fleeTo.Value, 2f))
            {
                Vector3? safe = ClearGroundPoint(transform.position, out _);
                if (!safe.HasValue)
                {
                    if (Time.time > _fleeLogT)
                    {
                        _fleeLogT = Time.time + 5f;
                        ZLog.Log($"[Villagers] {Npc}: in fire but no safe ground found");
                    }
                    return;
                }
                _fleeTo = safe;
                _fleeStart = Time.time;
                _fleeJumps = 0;
                NavI.Clear();
                _detour = null;
                Run = true;
                ZLog.Log($"[Villagers] {Npc}: {(onFire ? "on fire" : "standing in fire")}{(inFlames ? " (" + _fleeWhat + ")" : "")} - escaping to {safe.Value:F1}");
            }
            // Burning but out of the flames after the first 1.5 s: no jump or teleport is done.
            if (!inFlames && Time.time - _fleeStart > 1.5f)
            {
                return;
            }
            // Up to 2 jumps, and only in the first 1.5 s while both burning and in flames; each
            // call in that window uses one.
            if (onFire && inFlames && _fleeJumps < 2 && Time.time - _fleeStart < 1.5f)
            {
                _fleeJumps++;
                Face(_fleeTo.Value);
                try
                {
                    // The reflected jump method is called with no arguments or with a single true,
                    // depending on its parameter count.
                    var pars = _jump.GetParameters();
                    _jump.Invoke(Body, pars.Length == 0 ? new object[0] : new object[] { true });
                }
                catch
                {
                }
                ZLog.Log($"[Villagers] {Npc}: fire escape jump {_fleeJumps}/2");
                return;
            }
            // Still in flames after 1.5 s: the villager is teleported if the target is sane, then
            // the timer and jump count restart so the cycle can repeat.
            if (inFlames && Time.time - _fleeStart >= 1.5f)
            {
                Vector3 to = _fleeTo.Value;
                if (SaneTp(to, transform.position))
                {
                    Rigidbody rb = GetComponent<Rigidbody>();
                    Vector3 pos = to + Vector3.up * 0.1f;
                    if (rb)
                    {
                        rb.position = pos;
                        rb.velocity = Vector3.zero;
                    }
                    transform.position = pos;
                    ZLog.Log($"[Villagers] {Npc}: still in fire after jumps - teleported to safe ground {to:F1}");
                }
                _fleeStart = Time.time;
                _fleeJumps = 0;
            }
        }

        /// <summary>
        /// Allows 10 m, tighter than GetUpOk's 30 m.
        /// </summary>
        private static bool SaneTp(Vector3 to, Vector3 near)
        {
            return to != Vector3.zero && !float.IsNaN(to.x) && Vector3.Distance(to, near) <= 10f;
        }

        // Standing on top of a bed, container, crafting station or furniture.
        private bool OnPieceTop(out Bed bed, out GameObject piece)
        {
            bed = null;
            piece = null;
            // The ray from 0.5 m above the feet, 1.2 m long, finds pieces from 0.5 m above down to
            // 0.7 m below the feet.
            if (!Physics.Raycast(transform.position + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 1.2f, _pieceMask))
            {
                return false;
            }
            bed = hit.collider.GetComponentInParent<Bed>();
            if (bed)
            {
                piece = bed.gameObject;
                return true;
            }
            Piece p = hit.collider.GetComponentInParent<Piece>();
            if (!p)
            {
                return false;
            }
            if (p.GetComponent<Bed>() || p.GetComponent<Container>() || p.GetComponent<CraftingStation>() || p.m_category == Piece.PieceCategory.Furniture)
            {
                piece = p.gameObject;
                return true;
            }
            return false;
        }
    }
}
