/*
 * Decides whether an airship ghost may be placed, or an airship changed, by checking forge
 * proximity, ground under the keel, free space above the deck and range for remote requests.
 * CheckSurface is the placement path. It takes the hull bounds, accepts a keel at water level or
 * on solid ground through Supported, then overlap-tests a clearance box. Both checks use
 * ExternalSolid to ignore the ghost's own colliders, characters and dropped items. Query results
 * go into static buffers that are reused across calls and grow when filled.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ValheimAirships
{
    internal static class AirshipBuildRules
    {
        /// <summary>
        /// Layers that count as solid for both the keel ray and the clearance box.
        /// </summary>
        private static readonly int SolidLayers = LayerMask.GetMask(
            "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        /// <summary>
        /// Reused result buffers; each grows to at most 256 entries when a query fills it.
        /// </summary>
        private static RaycastHit[] supportHits = new RaycastHit[16];
        private static Collider[] roomHits = new Collider[16];
        /// <summary>
        /// A keel within 0.65 of water level counts as floating, and the support ray covers the
        /// same 0.65 above and below the keel.
        /// </summary>
        private const float SupportTolerance = 0.65f;
        /// <summary>
        /// The least gap kept between the large ship's clearance box floor and its keel.
        /// </summary>
        private const float GroundClearanceTolerance = 0.15f;

        internal enum PlacementFailure
        {
            None,
            Forge,
            Support,
            Clearance,
        }

        /// <summary>
        /// A required level of 0 always passes, because ForgeLevelInRange never returns less than
        /// 0.
        /// </summary>
        internal static bool HasForge(Player player, int level)
        {
            return ForgeLevelInRange(player) >= level;
        }

        /// <summary>
        /// Returns the highest level among forges whose build range reaches the player, or 0 when
        /// there is no player or no forge in range.
        /// </summary>
        internal static int ForgeLevelInRange(Player player)
        {
            if (!player) return 0;
            int found = 0;
            Vector3 position = player.transform.position;
            foreach (var station in GameAccess.Read<System.Collections.Generic.List<CraftingStation>>(
                typeof(CraftingStation), "m_allStations"))
            {
                if (!station || station.m_name != "$piece_forge") continue;
                Vector3 anvil = station.transform.position;
                // Copying the anvil's height makes the test horizontal. A player 3 m across and 10
                // m below a forge with range 20 is in range.
                position.y = anvil.y;
                float range = station.GetStationBuildRange();
                if ((position - anvil).sqrMagnitude < range * range)
                    found = Mathf.Max(found, station.GetLevel(false));
            }
            return found;
        }

        internal static GameObject Ghost(Player player)
        {
            return GameAccess.Read<GameObject>(player, "m_placementGhost");
        }

        /// <summary>
        /// Returns the first rule that fails; obstruction is set only for Clearance. A ghost
        /// without a Ship or float collider fails as unsupported.
        /// </summary>
        internal static PlacementFailure CheckSurface(GameObject ghost, out Collider obstruction)
        {
            obstruction = null;
            var ship = ghost.GetComponent<Ship>();
            if (!ship || !ship.m_floatCollider) return PlacementFailure.Support;

            var tr = ghost.transform;
            Bounds hull = PrototypeVisuals.HullBounds(tr, ship.m_floatCollider);
            // The keel point is the bottom centre of the hull bounds, converted to world space.
            Vector3 keel = tr.TransformPoint(new Vector3(hull.center.x, hull.min.y, hull.center.z));
            int layers = SolidLayers;

            // Water is always buildable. Any other floor must be solid and outside the ship itself.
            float waterLevel = ZoneSystem.instance.m_waterLevel;
            // When the keel is within tolerance of the water level, the ground ray is skipped
            // entirely.
            if (Mathf.Abs(keel.y - waterLevel) > SupportTolerance && !Supported(tr, keel, layers))
                return PlacementFailure.Support;

            // The space above the deck must be free of external solids.
            Vector3 roomCenter = new Vector3(hull.center.x, hull.max.y + 5.4f, hull.center.z);
            // Default box: half extents 3.2 by 3.2 by 6.75, centred 5.4 above the hull top, in the
            // ghost's rotated frame.
            Vector3 roomExtents = new Vector3(3.2f, 3.2f, 6.75f);
            if (AirshipDefinition.For(ghost).Large)
            {
                // The large ship clears its whole layout volume, down to just above the keel.
                roomCenter = new Vector3(hull.center.x, hull.max.y, hull.center.z)
                    + CaravanLayout.ClearanceCenter;
                roomExtents = CaravanLayout.ClearanceExtents;
                // Raises the box floor to 0.15 above the keel when needed and keeps the roof. With
                // the keel at 0, centre y 2 and half height 3: roof 5, floor max(-1, 0.15) = 0.15,
                // giving centre 2.575 and half height 2.425.
                float roof = roomCenter.y + roomExtents.y;
                float floor = Mathf.Max(roomCenter.y - roomExtents.y,
                    hull.min.y + GroundClearanceTolerance);
                roomCenter.y = (roof + floor) * 0.5f;
                roomExtents.y = (roof - floor) * 0.5f;
            }
            {
            Vector3 roomWorld = tr.TransformPoint(roomCenter);
            int found = Physics.OverlapBoxNonAlloc(
                roomWorld, roomExtents, roomHits, tr.rotation, layers, QueryTriggerInteraction.Ignore);
            Collider[] matches = roomHits;
            // A full buffer may mean hits were dropped, so the query is rerun with an allocating
            // call and the buffer is grown for next time. For example, 20 hits resize it to
            // NextPowerOfTwo(21) = 32.
            if (found == matches.Length)
            {
                matches = Physics.OverlapBox(roomWorld, roomExtents, tr.rotation, layers,
                    QueryTriggerInteraction.Ignore);
                if (roomHits.Length < 256) Array.Resize(ref roomHits,
                    Mathf.Min(256, Mathf.NextPowerOfTwo(matches.Length + 1)));
                found = matches.Length;
            }

            // Any single external collider inside the box blocks placement.
            for (int i = 0; i < found; i++)
            {
                Collider candidate = matches[i];
                if (!ExternalSolid(tr, candidate)) continue;
                obstruction = candidate;
                return PlacementFailure.Clearance;
            }
            }
            return PlacementFailure.None;
        }

        /// <summary>
        /// Casts 1.3 down from 0.65 above the keel and accepts the first external collider that
        /// belongs to no Ship, so another ship cannot serve as ground.
        /// </summary>
        private static bool Supported(Transform root, Vector3 keel, int layers)
        {
            Vector3 origin = keel + Vector3.up * SupportTolerance;
            int found = Physics.RaycastNonAlloc(origin, Vector3.down, supportHits,
                1.3f, layers, QueryTriggerInteraction.Ignore);
            RaycastHit[] hits = supportHits;
            if (found == hits.Length)
            {
                hits = Physics.RaycastAll(origin, Vector3.down, 1.3f, layers, QueryTriggerInteraction.Ignore);
                if (supportHits.Length < 256) Array.Resize(ref supportHits,
                    Mathf.Min(256, Mathf.NextPowerOfTwo(hits.Length + 1)));
                found = hits.Length;
            }

            for (int i = 0; i < found; i++)
            {
                Collider candidate = hits[i].collider;
                if (ExternalSolid(root, candidate) && !candidate.GetComponentInParent<Ship>())
                    return true;
            }
            return false;
        }

        /// <summary>
        /// False for a null collider, anything under the ghost root, characters and item drops.
        /// </summary>
        private static bool ExternalSolid(Transform root, Collider collider)
        {
            return collider && !collider.transform.IsChildOf(root)
                && !collider.GetComponentInParent<Character>()
                && !collider.GetComponentInParent<ItemDrop>();
        }

        /// <summary>
        /// The sender must map to a player who passes the airship's repair check and stands within
        /// 20 of it.
        /// </summary>
        internal static bool RemoteAllowed(SkitaletsController airship, long sender)
        {
            Player player = GameAccess.PlayerForSender(sender, 0L);
            return player && airship.RepairAllowed(player) &&
                Vector3.Distance(player.transform.position, airship.transform.position) <= 20f;
        }
    }
}
