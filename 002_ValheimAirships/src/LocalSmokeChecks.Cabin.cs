/*
 * Runs an in-game smoke test of an airship cabin, driving the live player and ship through the
 * game's own comfort, shelter, heat, resting, seating and collision systems. CheckCabinComfort is
 * the coroutine that drives the run. It saves the ship's physics state, door and light flags, the
 * player's pose and any rest effects, then closes the cabin and runs the sub-checks in sequence.
 * It then moves the ship to prove the furniture travels with it, and steps the player outside. The
 * helper coroutines place the player next to a switch, door or seat and wait before and after each
 * native request. Each result is logged and passed to Check, and the finally block puts every
 * saved value back even when a step throws.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ValheimAirships;
using Object = UnityEngine.Object;

namespace ValheimAirships
{
    internal sealed partial class LocalSmokeChecks : MonoBehaviour
    {
        /// <summary>
        /// Yields between steps so the game's own status-effect updates can run. All measurements
        /// read the game's own calculations rather than the mod's claims.
        /// </summary>
        private IEnumerator CheckCabinComfort(GameObject boat, AirshipVisualRig rig)
        {
            AirshipCabinComfort cabin = rig.GetComponent<AirshipCabinComfort>();
            // Requires at least five furniture pieces and exactly two seats; without the cabin or
            // its decor root the rest cannot run, so the coroutine stops after logging the
            // failure.
            Check(cabin && cabin.DecorRoot && cabin.Pieces.Length >= 5 && cabin.SeatsTransform.Length == 2, "Караван cabin comfort has two seats and actual native comfort furniture");
            if (!cabin || !cabin.DecorRoot)
                yield break;
            Rigidbody body = boat.GetComponent<Rigidbody>();
            ZNetView view = boat.GetComponent<ZNetView>();
            Vector3 position = body.position, velocity = body.linearVelocity, angular = body.angularVelocity;
            Quaternion rotation = body.rotation;
            RigidbodyConstraints constraints = body.constraints;
            Vector3 playerPosition = player.transform.position;
            Quaternion playerRotation = player.transform.rotation;
            CaravanMovingParts moving = rig.GetComponent<CaravanMovingParts>();
            // A missing door key reads as open (default true), matching how SetCabinDoor
            // interprets it, so the restore writes back the same effective state.
            bool[] doorStates = new bool[] { view.GetZDO().GetBool("ma_v4_door_open0", true), view.GetZDO().GetBool("ma_v4_door_open1", true) };
            AirshipLighting lighting = rig.GetComponent<AirshipLighting>();
            bool lights = lighting.IsOn;
            SEMan manager = player.GetSEMan();
            // The player's current rest effects are taken out here so the test can observe a fresh
            // Resting/Rested cycle; the list is handed back in the finally block.
            List<CabinParkedEffect> parked = ParkCabinRestEffects(manager);
            try
            {
                // Freezing every axis keeps the ship still while the player is teleported around
                // it; the saved constraints are restored afterwards.
                body.constraints = RigidbodyConstraints.FreezeAll;
                player.AttachStop();
                player.StopDoodadControl();
                yield return SetCabinLights(boat, rig, lighting, true);
                // Both doors are closed so the cabin is sealed before the shelter, roof and cover
                // readings are taken.
                for (int i = 0; i < 2; ++i)
                    yield return SetCabinDoor(boat, rig, moving, view, i, false);
                CheckCabinNativeFurniture(cabin);
                CheckCabinGlazing(boat, rig);
                Position(rig.transform.TransformPoint(cabin.TestPosition), boat.transform.rotation);
                // The 2.4 s pause lets comfort, shelter and campfire effects refresh at the new
                // spot before they are read.
                yield return new WaitForSeconds(2.4f);
                Vector3 world = player.transform.position;
                Cover.GetCoverForPoint(player.GetCenterPoint(), out float cover, out bool roof, 0.5f);
                // The player's actual world position is used, not the requested test point, so the
                // expected sum counts exactly the furniture within 10 m of where the player ended
                // up.
                int expected = CabinExpectedComfort(cabin, world);
                int nativeComfort = SE_Rested.CalculateComfortLevel(player);
                bool heat = manager.HaveStatusEffect(SEMan.s_statusEffectCampFire);
                Plugin.Log.LogInfo("LOCAL QA CABIN COMFORT; expected=" + expected + "; native=" + nativeComfort + "; player=" + player.GetComfortLevel() + "; shelter=" + player.InShelter() + "; roof=" + roof + "; cover=" + CabinNumber(cover) + "; heat=" + heat);
                Check(player.InShelter() && roof && cover >= 0.8f, "Караван closed cabin provides actual native shelter without forcing player cover");
                // Comfort must exceed the base of 2, so at least one piece counted, and the game's
                // value must equal the independently computed sum.
                Check(expected > 2 && nativeComfort == expected && player.GetComfortLevel() == expected, "Караван actual native comfort sums the best furniture groups without duplicate chair or carpet bonuses");
                Check(heat && cabin.HeatEffect && cabin.HeatEffect.IsOn && cabin.HeatEffect.Contains(player.transform.position), "Караван visible cabin brazier produces native campfire warmth for the actual player");
                SE_Cozy nativeCozy = ObjectDB.instance.GetStatusEffect(SEMan.s_statusEffectResting) as SE_Cozy;
                // Waits for the resting delay of the native SE_Cozy plus 5 s of slack, or 15 s in
                // total if that effect cannot be found.
                float deadline = Time.realtimeSinceStartup + (nativeCozy ? nativeCozy.m_delay : 10f) + 5f;
                while (Time.realtimeSinceStartup < deadline && !manager.HaveStatusEffect(SEMan.s_statusEffectRested))
                    yield return null;
                SE_Rested active = manager.GetStatusEffect(SEMan.s_statusEffectRested) as SE_Rested;
                bool resting = manager.HaveStatusEffect(SEMan.s_statusEffectResting);
                // Rested duration grows per comfort level above 1: with base 480, 60 per level and
                // expected 5 this gives 480 + 4 × 60 = 720. With no Rested effect the expectation
                // is 0, so the check below fails.
                float expectedTtl = active ? active.m_baseTTL + (expected - 1) * active.m_TTLPerComfortLevel : 0f;
                Plugin.Log.LogInfo("LOCAL QA CABIN REST; resting=" + resting + "; rested=" + (bool)active + "; comfort=" + player.GetComfortLevel() + "; ttl=" + CabinNumber(active ? active.m_ttl : 0f) + "; expectedTtl=" + CabinNumber(expectedTtl) + "; nativeDelay=" + CabinNumber(nativeCozy ? nativeCozy.m_delay : -1));
                Check(resting && active && Math.Abs(active.m_ttl - expectedTtl) < 0.02f, "Караван native resting delay awards the real rested effect with furniture based duration");
                yield return CaptureCabinView(boat, rig, cabin, "fore");
                yield return CaptureCabinView(boat, rig, cabin, "aft");
                CheckCabinAisle(boat, rig);
                yield return CheckCabinSeats(boat, rig, cabin);
                // The seat checks leave the player seated, so they are detached and put back at
                // the test point before the translation test records its "before" poses.
                player.AttachStop();
                player.StopDoodadControl();
                Position(rig.transform.TransformPoint(cabin.TestPosition), boat.transform.rotation);
                Vector3 oldTest = rig.transform.TransformPoint(cabin.TestPosition);
                Vector3[] oldPieces = cabin.Pieces.Select(p => p.transform.position).ToArray();
                Vector3 oldRootPosition = boat.transform.position;
                Vector3 oldBodyPosition = body.position;
                Quaternion oldRootRotation = boat.transform.rotation;
                Quaternion oldBodyRotation = body.rotation;
                // Piece positions are stored in the ship's local space so that, after the move,
                // each piece can be compared against where a rigidly attached child should be.
                Vector3[] oldLocalPieces = cabin.Pieces.Select(p => boat.transform.InverseTransformPoint(p.transform.position)).ToArray();
                // A shift of (35, 12, 0) has a length of about 37.2 m, comfortably past the 20 m
                // movement threshold used below and beyond the 10 m comfort radius.
                Vector3 displacement = new Vector3(35f, 12f, 0f);
                body.position += displacement;
                // The transform is set alongside the body and SyncTransforms is called so children
                // and colliders are at the new place before the physics and comfort queries.
                boat.transform.position = body.position;
                Physics.SyncTransforms();
                Position(rig.transform.TransformPoint(cabin.TestPosition), boat.transform.rotation);
                yield return new WaitForSeconds(2.4f);
                int movedComfort = SE_Rested.CalculateComfortLevel(player);
                // Evaluates comfort at the pre-move test point as if sheltered; it must come out
                // lower than at the new spot, proving no furniture stayed behind.
                int oldComfort = SE_Rested.CalculateComfortLevel(true, oldTest);
                Vector3 actualDelta = boat.transform.position - oldRootPosition;
                float rigidError = 0f, localError = 0f, requestedError = 0f;
                bool allChildren = true;
                for (int i = 0; i < cabin.Pieces.Length; ++i)
                {
                    Transform part = cabin.Pieces[i].transform;
                    Vector3 expectedWorld = boat.transform.TransformPoint(oldLocalPieces[i]);
                    Vector3 actualLocal = boat.transform.InverseTransformPoint(part.position);
                    float error = Vector3.Distance(part.position, expectedWorld);
                    rigidError = Mathf.Max(rigidError, error);
                    localError = Mathf.Max(localError, Vector3.Distance(actualLocal, oldLocalPieces[i]));
                    // requestedError only measures drift from the naive "old position plus
                    // displacement" and is logged, not checked.
                    requestedError = Mathf.Max(requestedError, Vector3.Distance(part.position, oldPieces[i] + displacement));
                    bool child = part.IsChildOf(boat.transform);
                    allChildren &= child;
                    Plugin.Log.LogInfo("LOCAL QA CABIN MOVE PIECE index=" + i + "; prefab=" + cabin.SourcePrefabs[i] + "; child=" + child + "; beforeLocal=" + oldLocalPieces[i] + "; afterLocal=" + actualLocal + "; expectedWorld=" + expectedWorld + "; actualWorld=" + part.position + "; rigidError=" + CabinNumber(error));
                }
                // Passing requires that the ship really moved, that every piece is still under the
                // ship's transform, and that both world and local drift are under 3 mm.
                bool moved = actualDelta.magnitude > 20f && allChildren && rigidError < 0.003f && localError < 0.003f;
                Plugin.Log.LogInfo("LOCAL QA CABIN MOVE POSE; requested=" + displacement + "; beforePosition=" + oldRootPosition + "; beforeRotation=" + oldRootRotation + "; beforeBodyPosition=" + oldBodyPosition + "; beforeBodyRotation=" + oldBodyRotation + "; afterPosition=" + boat.transform.position + "; afterRotation=" + boat.transform.rotation + "; afterBodyPosition=" + body.position + "; afterBodyRotation=" + body.rotation + "; actualDelta=" + actualDelta + "; rootAngle=" + CabinNumber(Quaternion.Angle(oldRootRotation, boat.transform.rotation)) + "; rigidError=" + CabinNumber(rigidError) + "; localError=" + CabinNumber(localError) + "; requestedError=" + CabinNumber(requestedError));
                Plugin.Log.LogInfo("LOCAL QA CABIN MOVED; furnitureFollows=" + moved + "; comfort=" + movedComfort + "; oldPositionComfort=" + oldComfort + "; displacement=" + displacement + "; heat=" + manager.HaveStatusEffect(SEMan.s_statusEffectCampFire));
                Check(moved && movedComfort == expected && player.GetComfortLevel() == expected && oldComfort < movedComfort, "Караван comfort furniture follows actual ship translation and leaves no bonus at its previous position");
                // 25 m along the ship's right axis places the player outside the hull and well
                // beyond the 10 m comfort radius.
                Vector3 away = rig.transform.TransformPoint(cabin.TestPosition) + boat.transform.right * 25f;
                Position(away, boat.transform.rotation);
                yield return new WaitForSeconds(2.4f);
                int awayComfort = SE_Rested.CalculateComfortLevel(player);
                bool awayHeat = manager.HaveStatusEffect(SEMan.s_statusEffectCampFire);
                bool awayResting = manager.HaveStatusEffect(SEMan.s_statusEffectResting);
                Plugin.Log.LogInfo("LOCAL QA CABIN AWAY; comfort=" + awayComfort + "; heat=" + awayHeat + "; resting=" + awayResting);
                // A comfort of 2 or less means no cabin furniture counted, matching the base used
                // in CabinExpectedComfort.
                Check(awayComfort <= 2 && !awayHeat && !awayResting, "Караван cabin warmth and resting do not leak to a player outside the ship");
            }
            finally
            {
                player.AttachStop();
                player.StopDoodadControl();
                // Body and transform are both reset, then SyncTransforms, so the ship is
                // physically back before velocities are reapplied.
                body.position = position;
                body.rotation = rotation;
                boat.transform.SetPositionAndRotation(position, rotation);
                body.constraints = constraints;
                body.linearVelocity = velocity;
                body.angularVelocity = angular;
                Physics.SyncTransforms();
                for (int i = 0; i < 2; ++i)
                    view.GetZDO().Set("ma_v4_door_open" + i, doorStates[i]);
                view.GetZDO().Set("ma_lights_on", lights);
                Position(playerPosition, playerRotation);
                // The restore result is itself checked, so a test that disturbs the player's
                // resting timers is reported as a failure.
                bool restored = RestoreCabinRestEffects(manager, parked);
                Plugin.Log.LogInfo("LOCAL QA CABIN RESTORE; originalRestEffects=" + parked.Count + "; exactInstancesAndTimers=" + restored);
                Check(restored, "Караван cabin QA restores original resting and rested instances timers and duration without changing foods");
            }
        }

        /// <summary>
        /// No-op when the lights already match; otherwise the player is placed at the switch
        /// standing point, with short pauses around the request so position and state can settle.
        /// </summary>
        private IEnumerator SetCabinLights(GameObject boat, AirshipVisualRig rig, AirshipLighting lighting, bool on)
        {
            if (lighting.IsOn == on)
                yield break;
            Position(rig.transform.TransformPoint(lighting.SwitchStandingInModel), boat.transform.rotation);
            yield return new WaitForSeconds(0.25f);
            lighting.Request(player);
            yield return new WaitForSeconds(0.25f);
        }

        /// <summary>
        /// Reads the same ZDO flag the main test saves, defaulting to open, and skips the request
        /// when the door is already in the wanted state.
        /// </summary>
        private IEnumerator SetCabinDoor(GameObject boat, AirshipVisualRig rig, CaravanMovingParts moving, ZNetView view, int index, bool open)
        {
            if (view.GetZDO().GetBool("ma_v4_door_open" + index, true) == open)
                yield break;
            Transform door = rig.transform.Find(index == 0 ? "MA_CabinDoorBow" : "MA_CabinDoorAft");
            Vector3 local = rig.transform.InverseTransformPoint(door.position);
            // Stands on the ship's centreline at floor height 0.42, offset 1.1 m along local z
            // from the door: backward for the bow door (index 0), forward for the aft one.
            Position(rig.transform.TransformPoint(new Vector3(0f, 0.42f, local.z + (index == 0 ? -1.1f : 1.1f))), boat.transform.rotation);
            yield return new WaitForSeconds(0.25f);
            // Door index 0 and 1 are sent as part numbers 1 and 2; the 0.9 s wait is longer than
            // the others and leaves room for the door motion.
            moving.Request(player, index + 1);
            yield return new WaitForSeconds(0.9f);
        }

        private void CheckCabinNativeFurniture(AirshipCabinComfort cabin)
        {
            string[] earlyResources = { "Wood", "FineWood", "Stone", "Bronze", "Coal", "Chain", "IronNails", "BronzeNails", "DeerHide", "WolfPelt", "LoxPelt", "Tar", "LeatherScraps", "Flint", "Resin", "Feathers", "Guck", "Bloodbag", "Raspberry", "Blueberries", "Cloudberry", "Dandelion", "Iron", "Copper", "Tin", "WolfClaw" };
            // metadata starts true only when each piece has a source prefab name, and the three
            // flags then accumulate with &= across every piece.
            bool metadata = cabin.SourcePrefabs.Length == cabin.Pieces.Length, early = metadata, registered = metadata;
            List<Piece> native = new List<Piece>();
            // Collects the comfort pieces the game itself finds within 10 m of the test point, the
            // same radius CabinExpectedComfort uses.
            Piece.GetAllComfortPiecesInRadius(cabin.transform.TransformPoint(cabin.TestPosition), 10f, native);
            for (int i = 0; i < cabin.Pieces.Length && i < cabin.SourcePrefabs.Length; ++i)
            {
                Piece piece = cabin.Pieces[i];
                GameObject source = PrefabManager.Instance.GetPrefab(cabin.SourcePrefabs[i]);
                Piece original = source ? source.GetComponent<Piece>() : null;
                // Each placed piece must copy its source prefab's positive comfort, name and
                // comfort group, and must not be removable by the player.
                bool identity = original && piece && original.m_comfort > 0 && piece.m_comfort == original.m_comfort && piece.m_name == original.m_name && piece.m_comfortGroup == original.m_comfortGroup && !piece.m_canBeRemoved;
                // Every build resource of the source piece must be in the list above; bed-group
                // pieces and prefabs whose names contain "bed" or "hottub" fail.
                bool costClass = original && original.m_comfortGroup != Piece.ComfortGroup.Bed && !source.name.ToLowerInvariant().Contains("bed") && !source.name.ToLowerInvariant().Contains("hottub") && original.m_resources.All(r => r.m_resItem && earlyResources.Contains(r.m_resItem.gameObject.name));
                metadata &= identity;
                early &= costClass;
                registered &= piece && native.Contains(piece);
                Plugin.Log.LogInfo("LOCAL QA CABIN FURNITURE index=" + i + "; prefab=" + cabin.SourcePrefabs[i] + "; nativeMetadata=" + identity + "; prePlainsResources=" + costClass + "; registered=" + (piece && native.Contains(piece)) + "; comfort=" + (piece ? piece.GetComfort() : 0) + "; group=" + (piece ? (int)piece.m_comfortGroup : -1));
            }
            Check(metadata && registered, "Караван cabin furniture uses positive native comfort metadata and registers in the native comfort piece list");
            Check(early && cabin.DecorRoot.GetComponentsInChildren<Bed>(true).Length == 0, "Караван added comfort decor requires only Plains or earlier resources and contains no bed or hot tub");
            // Decor may carry no ZNetView, no Container and no trigger collider, so the furniture
            // exists only as part of the ship itself.
            Check(cabin.DecorRoot.GetComponentsInChildren<ZNetView>(true).Length == 0 && cabin.DecorRoot.GetComponentsInChildren<Container>(true).Length == 0 && cabin.DecorRoot.GetComponentsInChildren<Collider>(true).All(c => !c.isTrigger), "Караван comfort furniture adds no independent network objects inventories or saved furniture copies");
        }

        /// <summary>
        /// Re-derives the game's comfort sum from the cabin's own piece list, starting from a base
        /// of 2.
        /// </summary>
        private static int CabinExpectedComfort(AirshipCabinComfort cabin, Vector3 world)
        {
            List<Piece> pieces = cabin.Pieces.Where(p => p && Vector3.Distance(p.transform.position, world) < 10f).ToList();
            // Sorts by comfort group, then by comfort descending, then by name descending, so the
            // best piece of each group comes first and same-named pieces sit next to each other.
            pieces.Sort((x, y) => x.m_comfortGroup == y.m_comfortGroup ? (x.GetComfort() == y.GetComfort() ? y.m_name.CompareTo(x.m_name) : y.GetComfort().CompareTo(x.GetComfort())) : x.m_comfortGroup.CompareTo(y.m_comfortGroup));
            int comfort = 2;
            for (int i = 0; i < pieces.Count; ++i)
            {
                Piece piece = pieces[i];
                // Only neighbours are compared, so within a non-None group every piece after the
                // best is skipped, and a repeated name is skipped in any group. Two Chair-group
                // pieces worth 2 and 1 plus a None-group piece worth 1 give 2 + 2 + 1 = 5.
                if (i > 0 && ((piece.m_comfortGroup != Piece.ComfortGroup.None && piece.m_comfortGroup == pieces[i - 1].m_comfortGroup) || piece.m_name == pieces[i - 1].m_name))
                    continue;
                comfort += piece.GetComfort();
            }
            return comfort;
        }

        private void CheckCabinGlazing(GameObject boat, AirshipVisualRig rig)
        {
            // Sub-mesh 15 is the glass slot: both LOD meshes must use one shared material there
            // and draw 240 indices in it.
            Transform glassTransform = rig.transform.Find("MA_Cabin/MA_CabinGlass");
            MeshRenderer close = glassTransform ? glassTransform.GetComponent<MeshRenderer>() : null;
            MeshRenderer distant = glassTransform ? glassTransform.Find("MA_LOD1_CabinGlass")?.GetComponent<MeshRenderer>() : null;
            LOD[] lods = rig.GetComponent<LODGroup>().GetLODs();
            Material[] first = close ? close.sharedMaterials : Array.Empty<Material>();
            Material[] second = distant ? distant.sharedMaterials : Array.Empty<Material>();
            Material glass = first.Length > 15 ? first[15] : null;
            // The glass must be transparent in queue 3000, with alpha 0.26, no depth writing and
            // culling mode 2.
            bool material = glass && second.Length > 15 && glass == second[15] && glass.GetTag("RenderType", false) == "Transparent" && glass.renderQueue == 3000 && Mathf.Abs(glass.GetColor("_Color").a - 0.26f) < 0.001f && glass.GetFloat("_ZWrite") == 0f && glass.GetFloat("_Cull") == 2f;
            // Exactly two LOD levels are expected, with the close renderer in LOD 0 and the
            // distant one in LOD 1; neither may cast shadows.
            bool visible = lods.Length == 2 && close && distant && lods[0].renderers.Contains(close) && lods[1].renderers.Contains(distant) && close.GetComponent<MeshFilter>().sharedMesh.GetIndexCount(15) == 240 && distant.GetComponent<MeshFilter>().sharedMesh.GetIndexCount(15) == 240 && close.shadowCastingMode == UnityEngine.Rendering.ShadowCastingMode.Off && distant.shadowCastingMode == UnityEngine.Rendering.ShadowCastingMode.Off;
            Check(visible && material, "Караван four expanded panes are transparent in both LODs without opaque shadows");
            int hits = 0;
            Physics.SyncTransforms();
            Rigidbody body = boat.GetComponent<Rigidbody>();
            foreach (MeshCollider collider in boat.GetComponentsInChildren<MeshCollider>(true))
            {
                // The collider named "side_1" is probed with rays pointing toward local −x and
                // "side_-1" with rays toward +x; any other collider, or one not on the ship's
                // rigidbody, is skipped.
                int side = collider.name == "MA_COL_Cabin_side_1" ? -1 : collider.name == "MA_COL_Cabin_side_-1" ? 1 : 0;
                if (side == 0 || !collider.enabled || collider.isTrigger || collider.attachedRigidbody != body)
                    continue;
                // Two colliders × two z samples × two heights give the eight rays, each starting
                // 1.9 m off centre and reaching 1.1 m outward, so all eight must hit.
                foreach (float z in new float[] { -6.195f, -8.4525f })
                    foreach (float y in new float[] { 0.82f, 2.19f })
                    {
                        Vector3 start = rig.transform.TransformPoint(new Vector3(side * 1.9f, y, z));
                        Vector3 outward = rig.transform.TransformDirection(Vector3.right * side);
                        if (collider.Raycast(new Ray(start, outward), out _, 1.1f))
                            ++hits;
                    }
            }
            Plugin.Log.LogInfo("LOCAL QA CABIN GLAZING; transparent=" + material + "; bothLods=" + visible + "; collisionChecks=" + hits + "/8");
            Check(hits == 8, "Караван expanded cabin windows retain solid ship collision at the wider openings");
        }

        private void CheckCabinAisle(GameObject boat, AirshipVisualRig rig)
        {
            bool clear = true;
            HashSet<string> blockers = new HashSet<string>();
            // Seven samples along the cabin's local z, each a capsule of radius 0.43 from height
            // 0.87 to 1.77 on the centreline.
            foreach (float z in new float[] { -5.6f, -6.4f, -7.2f, -8f, -8.8f, -9.6f, -10.2f })
            {
                Vector3 a = rig.transform.TransformPoint(new Vector3(0f, 0.87f, z));
                Vector3 b = rig.transform.TransformPoint(new Vector3(0f, 1.77f, z));
                foreach (Collider collider in Physics.OverlapCapsule(a, b, 0.43f, LayerMask.GetMask("piece", "vehicle", "Default", "static_solid"), QueryTriggerInteraction.Ignore))
                {
                    // Hits on the player's own collider and on anything not attached to this
                    // ship's rigidbody are ignored; every remaining hit marks the aisle blocked
                    // and is named in the log.
                    if (collider.GetComponentInParent<Player>() || collider.attachedRigidbody != boat.GetComponent<Rigidbody>())
                        continue;
                    clear = false;
                    blockers.Add(collider.name);
                }
            }
            Plugin.Log.LogInfo("LOCAL QA CABIN AISLE; clear=" + clear + "; samples=7; blockers=" + string.Join(",", blockers));
            Check(clear, "Караван cabin furniture preserves a full native player capsule along the central aisle");
        }

        private IEnumerator CheckCabinSeats(GameObject boat, AirshipVisualRig rig, AirshipCabinComfort cabin)
        {
            for (int i = 0; i < cabin.SeatsTransform.Length; ++i)
            {
                player.AttachStop();
                player.StopDoodadControl();
                // The player is detached and given 2.15 s before each seat.
                yield return new WaitForSeconds(2.15f);
                Transform seat = cabin.SeatsTransform[i];
                // A seat counts as reachable through either a passenger point whose Point is that
                // seat or a native Chair attached to it.
                AirshipPassengerPoint lease = boat.GetComponentsInChildren<AirshipPassengerPoint>(true).FirstOrDefault(p => p.Point == seat);
                Chair chair = cabin.Chairs.FirstOrDefault(c => c && c.m_attachPoint == seat);
                Transform use = cabin.SeatUseTransforms[i];
                // The stand point is 1.05 m in front of the seat, pushed down to floor height 0.42
                // in the rig's local space.
                Vector3 stand = rig.transform.InverseTransformPoint(seat.position + seat.forward * 1.05f);
                stand.y = 0.42f;
                Position(rig.transform.TransformPoint(stand), boat.transform.rotation);
                yield return new WaitForSeconds(0.35f);
                Collider useCollider = use ? use.GetComponentsInChildren<Collider>(true).FirstOrDefault(c => c.enabled && !c.isTrigger) : null;
                // Hovers at the centre of the seat's first enabled solid collider, falling back to
                // the seat position; with no use transform there is no hover and the check fails.
                GameObject hover = use ? NativeHoverAt(useCollider ? useCollider.bounds.center : seat.position) : null;
                bool found = hover && ((lease && hover.GetComponentInParent<AirshipPassengerPoint>() == lease) || (chair && hover.GetComponentInParent<Chair>() == chair));
                if (found)
                    GameAccess.Call(player, "Interact", new object[] { hover, false, false });
                yield return new WaitForSeconds(0.35f);
                // Success needs the player attached to exactly this seat transform and flagged as
                // attached to a ship.
                bool attached = player.IsAttached() && player.GetAttachPoint() == seat && player.IsAttachedToShip();
                Plugin.Log.LogInfo("LOCAL QA CABIN SEAT index=" + i + "; nativeHover=" + found + "; attached=" + attached + "; onShip=" + player.IsAttachedToShip() + "; point=" + seat.name + "; lease=" + (bool)lease + "; nativeChair=" + (bool)chair);
                Check(found && attached, "Караван cabin chair " + i + " is reachable by native hover and seats the player on the moving ship");
                player.AttachStop();
                yield return new WaitForSeconds(0.2f);
            }
        }
    }
}
