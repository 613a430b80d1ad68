/*
 * Runs in-game checks of airship camera queries and build placement. Each check builds throwaway
 * fixtures, records them in the shared temporary list, and removes them in finally blocks, so
 * scene and player state are put back even when a step throws. The camera check swaps
 * AirshipCamera's static hit buffers for two-slot arrays and compares its filtered casts with
 * Unity's exhaustive casts. The placement coroutines spawn a non-networked copy of the airship
 * prefab and probe AirshipBuildRules.CheckSurface and the player's native placement methods; large
 * definitions go on through CheckNativeCaravanPlacement to AimCaravanPreview.
 * FreezeQaBaselineShips runs at most once, recording and freezing owned airship bodies in
 * qaBaselineShips.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Light = UnityEngine.Light;

namespace ValheimAirships
{
    internal sealed partial class LocalSmokeChecks : MonoBehaviour
    {
    /// <summary>
    /// Checks that AirshipCamera's filtered casts still return the nearest obstruction outside the
    /// boat when the boat's own colliders alone overflow the hit buffer, and that the buffer grows.
    /// The 65 own boxes sit from 2 m to 17.36 m along the ray (2 + 64 × 0.24). The world box sits
    /// at 20 m and casts stop at 24 m, so an exact cast returns at least 66 hits while each buffer
    /// starts with room for 2.
    /// </summary>
    void CheckOptimizationCamera(GameObject boat, AirshipVisualRig rig, GameCamera gameCamera, AirshipDefinition definition)
    {
        // The static buffers are reached by reflection, and their current arrays are kept so
        // finally can put back the very same instances, which restored then compares by reference.
        var rayField = AccessTools.Field(typeof(AirshipCamera), "rayHits");
        var sphereField = AccessTools.Field(typeof(AirshipCamera), "sphereHits");
        var rayBaseline = rayField?.GetValue(null) as RaycastHit[];
        var sphereBaseline = sphereField?.GetValue(null) as RaycastHit[];
        GameObject own = null, world = null;
        bool rayCorrect = false, sphereCorrect = false, rayGrew = false, sphereGrew = false;
        bool restored = false, owned = false, exactHits = false;
        int rayResults = 0, sphereResults = 0, rayCapacity = 0, sphereCapacity = 0;
        float rayError = 0f, sphereError = 0f;
        try
        {
            // Missing fields or null buffers abort into the catch, leaving every flag false so the
            // final Check fails.
            if (rayField == null || sphereField == null || rayBaseline == null || sphereBaseline == null)
                throw new MissingMemberException("Camera query QA adapter is missing");
            var camera = GameAccess.Read<AirshipCamera>(typeof(AirshipCamera), "aboard");
            owned = camera && camera == boat.GetComponent<AirshipCamera>()
                && AirshipCamera.ForPlayer(player) == camera;
            // The fixture layer is the lowest layer in the game camera's block mask other than
            // Ignore Raycast, so both the exact casts and the filtered casts, which use the same
            // mask, can see the boxes.
            int mask = gameCamera.m_blockCameraMask;
            int layer = -1;
            for (int candidate = 0; candidate < 32; ++candidate)
                if (candidate != LayerMask.NameToLayer("Ignore Raycast") && (mask & (1 << candidate)) != 0)
                { layer = candidate; break; }
            if (layer < 0) throw new InvalidOperationException("Native camera query mask has no fixture layer");
            // The ray lane starts 80 m above the boat and 80 m to its right, and runs along world
            // forward.
            var origin = boat.transform.position + Vector3.up * 80f + boat.transform.right * 80f;
            var direction = Vector3.forward;
            // Own boxes hang under a child of the boat, so IsChildOf(boat.transform) counts them
            // as the ship's own, while the unparented world box counts as external.
            own = OptimizationOwnedFixture(boat, "MA_QA_OptCameraOwn");
            temporary.Add(own);
            for (int index = 0; index < 65; ++index)
                OptimizationBox(own.transform, "MA_QA_OptCameraHit", origin + direction * (2f + index * .24f),
                    new Vector3(.6f, .6f, .08f), layer);
            world = OptimizationBox(null, "MA_QA_OptCameraWorld", origin + direction * 20f,
                new Vector3(.7f, .7f, .2f), layer);
            temporary.Add(world);
            var worldCollider = world.GetComponent<Collider>();
            // Two-slot buffers guarantee overflow, since the own boxes alone give 65 hits per
            // cast.
            rayField.SetValue(null, new RaycastHit[2]);
            sphereField.SetValue(null, new RaycastHit[2]);
            // Freshly placed colliders become visible to queries in this same frame only after the
            // sync.
            Physics.SyncTransforms();
            const float maximumDistance = 24f;
            var exactRay = Physics.RaycastAll(origin, direction, maximumDistance, mask, QueryTriggerInteraction.Ignore);
            var exactSphere = Physics.SphereCastAll(origin, 0.12f, direction,
                maximumDistance, mask, QueryTriggerInteraction.Ignore);
            rayResults = exactRay.Length;
            sphereResults = exactSphere.Length;
            // Nearest hit not under the boat; if there is none, FirstOrDefault yields a default
            // hit with a null collider, which fails the comparison with worldCollider.
            var exactRayHit = exactRay.Where(hit => hit.collider && !hit.collider.transform.IsChildOf(boat.transform))
                .OrderBy(hit => hit.distance).FirstOrDefault();
            var exactSphereHit = exactSphere.Where(hit => hit.collider && !hit.collider.transform.IsChildOf(boat.transform))
                .OrderBy(hit => hit.distance).FirstOrDefault();
            // Validates the fixture itself: both exact casts reach all 65 own boxes, and the world
            // box is their nearest external hit.
            exactHits = exactRay.Count(hit => hit.collider && hit.collider.transform.IsChildOf(own.transform)) == 65
                && exactSphere.Count(hit => hit.collider && hit.collider.transform.IsChildOf(own.transform)) == 65
                && exactRayHit.collider == worldCollider && exactSphereHit.collider == worldCollider;
            bool rayFiltered = AirshipCamera.FilterRaycast(origin, direction, out var filteredRay,
                maximumDistance, mask, QueryTriggerInteraction.Ignore);
            bool sphereFiltered = AirshipCamera.FilterSphereCast(origin, 0.12f,
                direction, out var filteredSphere, maximumDistance, mask, QueryTriggerInteraction.Ignore);
            // Filtered distances must match the exact nearest external hit to within 0.002 m.
            rayError = Mathf.Abs(filteredRay.distance - exactRayHit.distance);
            sphereError = Mathf.Abs(filteredSphere.distance - exactSphereHit.distance);
            rayCorrect = rayFiltered && filteredRay.collider == worldCollider && rayError < 0.002f;
            sphereCorrect = sphereFiltered && filteredSphere.collider == worldCollider && sphereError < 0.002f;
            // Capacity is read after the filtered calls; a length above 2 shows they replaced the
            // buffer with a larger array.
            rayCapacity = ((RaycastHit[])rayField.GetValue(null)).Length;
            sphereCapacity = ((RaycastHit[])sphereField.GetValue(null)).Length;
            rayGrew = rayCapacity > 2;
            sphereGrew = sphereCapacity > 2;
        }
        catch (Exception exception) { Plugin.Log.LogWarning("LOCAL QA OPT CAMERA fixture error: " + exception); }
        finally
        {
            // Baselines go back before the fixtures are disposed, whatever happened in the try.
            if (rayField != null && rayBaseline != null) rayField.SetValue(null, rayBaseline);
            if (sphereField != null && sphereBaseline != null) sphereField.SetValue(null, sphereBaseline);
            OptimizationDispose(own); OptimizationDispose(world);
            Physics.SyncTransforms();
            // restored needs both fields to hold the original array instances and both fixtures to
            // be inactive or already destroyed; Unity's bool conversion treats destroyed objects
            // as false.
            restored = rayField != null && sphereField != null
                && rayField.GetValue(null) == rayBaseline && sphereField.GetValue(null) == sphereBaseline
                && (!own || !own.activeSelf) && (!world || !world.activeSelf);
        }
        Plugin.Log.LogInfo("LOCAL QA OPT CAMERA prefab=" + definition.Prefab + "; aboard=" + owned
            + "; own=" + 65 + "; rayHits=" + rayResults + "; sphereHits=" + sphereResults
            + "; rayGrew=" + rayGrew + "; sphereGrew=" + sphereGrew
            + "; rayCapacity=" + rayCapacity + "; sphereCapacity=" + sphereCapacity
            + "; rayWorld=" + rayCorrect + "; sphereWorld=" + sphereCorrect
            + "; rayError=" + OptimizationNumber(rayError)
            + "; sphereError=" + OptimizationNumber(sphereError) + "; restored=" + restored);
        // Passes only when ownership, the fixture sanity check, overflow, growth, both filtered
        // results and restoration all hold.
        Check(owned && exactHits && rayResults > 2 && sphereResults > 2 && rayGrew && sphereGrew
            && rayCorrect && sphereCorrect && restored,
            definition.Name + " camera query overflow keeps the nearest external obstruction beyond all own ship hits and restores query buffers");
    }

    /// <summary>
    /// Creates an empty child of the boat at the boat's position with world-identity rotation. Its
    /// kinematic, gravity-free Rigidbody is the nearest body above the boxes placed under it, so
    /// Unity attaches their colliders to this body.
    /// </summary>
    static GameObject OptimizationOwnedFixture(GameObject boat, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(boat.transform, false);
        go.transform.SetPositionAndRotation(boat.transform.position, Quaternion.identity);
        var body = go.AddComponent<Rigidbody>();
        body.isKinematic = true; body.useGravity = false;
        return go;
    }

    /// <summary>
    /// SetParent keeps local values and the world pose is set afterwards, so position is always in
    /// world space whether or not a parent is given; a null parent leaves the box at scene root.
    /// </summary>
    static GameObject OptimizationBox(Transform parent, string name, Vector3 position, Vector3 size, int layer)
    {
        var go = new GameObject(name);
        if (parent) go.transform.SetParent(parent, false);
        go.transform.SetPositionAndRotation(position, Quaternion.identity);
        go.layer = layer;
        go.AddComponent<BoxCollider>().size = size;
        return go;
    }

    /// <summary>
    /// Null or already destroyed fixtures are ignored. Destroy takes effect only at the end of the
    /// frame, so the object is deactivated first, which lets restored check activeSelf at once.
    /// </summary>
    void OptimizationDispose(GameObject fixture)
    {
        if (!fixture) return;
        fixture.SetActive(false);
        temporary.Remove(fixture);
        Destroy(fixture);
    }

    /// <summary>
    /// Five fixed decimals in invariant culture, so 0.0012 logs as "0.00120" whatever the system
    /// locale.
    /// </summary>
    static string OptimizationNumber(float value) =>
        value.ToString("F5", CultureInfo.InvariantCulture);

        /// <summary>
        /// Instantiates the prefab at position, yawed 37°, with ZNetView initialisation forced off
        /// only for the Instantiate call; finally restores the previous flag even if Instantiate
        /// throws. The name is reset to the prefab name, dropping Unity's clone suffix.
        /// </summary>
        GameObject CreatePlacementTestGhost(AirshipDefinition definition, Vector3 position)
        {
            // Native placement instantiates a remote-only ghost; do not register or require a second ZNetView.
            bool previous = ZNetView.m_forceDisableInit;
            try
            {
                ZNetView.m_forceDisableInit = true;
                var ghost = UnityEngine.Object.Instantiate(
                    PrefabManager.Instance.GetPrefab(definition.Prefab), position,
                    Quaternion.Euler(0f, 37f, 0f));
                ghost.name = definition.Prefab;
                // A kinematic body is not moved by gravity, so the ghost stays where it was
                // spawned.
                if (ghost.TryGetComponent<Rigidbody>(out var body)) body.isKinematic = true;
                temporary.Add(ghost);
                return ghost;
            }
            finally { ZNetView.m_forceDisableInit = previous; }
        }

        /// <summary>
        /// Coroutine run 50 m to the left of originalPosition and 120 m above water level. Its
        /// finally runs when the iterator ends, also after the early yield break.
        /// </summary>
        IEnumerator CheckBuildPlacement(AirshipDefinition definition)
        {
            GameObject platform = null;
            GameObject obstruction = null;
            var position = originalPosition + Vector3.left * 50f;
            position.y = ZoneSystem.instance.m_waterLevel + 120f;
            var ghost = CreatePlacementTestGhost(definition, position);
            try
            {
            var ship = ghost.GetComponent<Ship>();
            var piece = ghost.GetComponent<Piece>();
            foreach (var collider in ghost.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
            piece.SetInvalidPlacementHeightlight(true);
            yield return new WaitForSeconds(.15f);
            var rig = ghost.GetComponentInChildren<AirshipVisualRig>();
            var envelope = rig && rig.Envelope ? rig.Envelope.GetComponent<MeshRenderer>() : null;
            var netView = ghost.GetComponent<ZNetView>();
            // The preview must have an envelope MeshRenderer and either no ZNetView or an invalid
            // one, confirming it was spawned without network registration.
            Check(envelope && (!netView || !netView.IsValid()),
                definition.Name + " build preview uses the authored non-networked model");
            // Without an envelope the tint checks cannot run, so the coroutine ends here and
            // finally still cleans up.
            if (!envelope) yield break;
            if (definition.Large)
            {
                var ladderState = rig.GetComponent<CaravanMovingParts>();
                Check(ladderState && ladderState.Phase == 1f,
                    "Caravan construction preview keeps the boarding ladder folded");
            }
            // HullBounds is taken in ghost-local space and converted by TransformPoint, so keel is
            // the world point at the bottom centre of the hull.
            var bounds = PrototypeVisuals.HullBounds(ghost.transform, ship.m_floatCollider);
            var keel = ghost.transform.TransformPoint(new Vector3(bounds.center.x, bounds.min.y, bounds.center.z));
            platform = new GameObject("QA_PlacementFlatPlatform");
            temporary.Add(platform);
            platform.layer = LayerMask.NameToLayer("static_solid");
            // A 1 m thick box centred 0.5 m below the keel puts its top face exactly at keel
            // height, with a 45 × 45 m footprint.
            platform.transform.position = keel + Vector3.down * .5f;
            platform.AddComponent<BoxCollider>().size = new Vector3(45f, 1f, 45f);
            Physics.SyncTransforms();
            var surface = AirshipBuildRules.CheckSurface(ghost, out _);
            bool flatSupported = surface == AirshipBuildRules.PlacementFailure.None;
            obstruction = new GameObject("QA_PlacementOverheadObstacle");
            temporary.Add(obstruction);
            obstruction.layer = LayerMask.NameToLayer("piece");
            // The obstacle, a default 1 m BoxCollider, is centred above the hull top by
            // ClearanceCenter.y for large ships or 5.4 m otherwise. The check expects a Clearance
            // failure that reports this exact collider as blocker.
            obstruction.transform.position = ghost.transform.TransformPoint(new Vector3(
                bounds.center.x,
                bounds.max.y + (definition.Large ? CaravanLayout.ClearanceCenter.y : 5.4f),
                bounds.center.z));
            var overhead = obstruction.AddComponent<BoxCollider>();
            Physics.SyncTransforms();
            bool liftedRefused = AirshipBuildRules.CheckSurface(ghost, out var blocker)
                == AirshipBuildRules.PlacementFailure.Clearance && blocker == overhead;
            // With the obstacle and the platform collider both off, nothing is under the hull, so
            // Support is expected. The order matters: the clearance probe needs the platform still
            // enabled.
            overhead.enabled = false; platform.GetComponent<BoxCollider>().enabled = false;
            Physics.SyncTransforms();
            bool noSupportRefused = AirshipBuildRules.CheckSurface(ghost, out _)
                == AirshipBuildRules.PlacementFailure.Support;
            Check(flatSupported && liftedRefused && noSupportRefused,
                definition.Name + " build preview distinguishes flat support, overhead obstruction and no support");
            // Tint sequence: both _Color and _BaseColor must turn red after ApplyTint(true, false)
            // and stay red after the native invalid highlight is cleared and ApplyTint(true, true)
            // runs. ApplyTint(false, true) must then remove the red.
            var state = ghost.AddComponent<AirshipPlacementPreview>();
            var block = new MaterialPropertyBlock();
            int color = Shader.PropertyToID("_Color"), baseColor = Shader.PropertyToID("_BaseColor");
            envelope.GetPropertyBlock(block);
            bool initiallyUncolored = block.GetColor(color) != Color.red;
            state.ApplyTint(true, false);
            yield return new WaitForSeconds(.15f);
            envelope.GetPropertyBlock(block);
            bool red = block.GetColor(color) == Color.red && block.GetColor(baseColor) == Color.red;
            piece.SetInvalidPlacementHeightlight(false);
            state.ApplyTint(true, true);
            yield return new WaitForSeconds(.15f);
            envelope.GetPropertyBlock(block);
            bool stillRed = block.GetColor(color) == Color.red && block.GetColor(baseColor) == Color.red;
            piece.SetInvalidPlacementHeightlight(false);
            state.ApplyTint(false, true);
            yield return new WaitForSeconds(.15f);
            envelope.GetPropertyBlock(block);
            bool restored = block.GetColor(color) != Color.red && block.GetColor(baseColor) != Color.red;
            Check(initiallyUncolored && red && stillRed && restored,
                definition.Name + " authored build preview refreshes stale renderers and restores its original tint");
            // Large ships also get the native path. The platform collider is re-enabled for it and
            // this ghost is hidden, so only the second ghost takes part; keel becomes the aim
            // point.
            if (definition.Large)
            {
                platform.GetComponent<BoxCollider>().enabled = true;
                ghost.SetActive(false);
                yield return CheckNativeCaravanPlacement(definition, position, platform, keel);
            }
            }
            finally
            {
                // Everything is deactivated first, then destroyed. Each call is guarded because an
                // early exit can leave platform or obstruction null.
                if (ghost) ghost.SetActive(false);
                if (platform) platform.SetActive(false);
                if (obstruction) obstruction.SetActive(false);
                if (ghost) { Destroy(ghost); temporary.Remove(ghost); }
                if (platform) { Destroy(platform); temporary.Remove(platform); }
                if (obstruction) { Destroy(obstruction); temporary.Remove(obstruction); }
            }
        }

        /// <summary>
        /// Spawns a second ghost for the player's own placement code and always destroys it in
        /// finally, even if aiming throws.
        /// </summary>
        IEnumerator CheckNativeCaravanPlacement(AirshipDefinition definition, Vector3 position,
            GameObject platform, Vector3 aim)
        {
            var ghost = CreatePlacementTestGhost(definition, position);
            try
            {
            var mask = GameAccess.Read<int>(player, "m_placeRayMask");
            var ghostLayer = LayerMask.NameToLayer("ghost");
            // A collider stays enabled only if it already was and its current layer is in the
            // player's placement ray mask. The test must run before the layer is changed to ghost,
            // or every collider would be judged by the ghost layer.
            foreach (var collider in ghost.GetComponentsInChildren<Collider>(true))
            {
                collider.enabled = collider.enabled && (mask & (1 << collider.gameObject.layer)) != 0;
                collider.gameObject.layer = ghostLayer;
            }
            yield return new WaitForSeconds(.15f);
            AimCaravanPreview(ghost, platform, aim);
            }
            finally { ghost.SetActive(false); Destroy(ghost); temporary.Remove(ghost); }
        }

        /// <summary>
        /// Drives the player's native placement with this ghost, asserting a centred clear
        /// placement, a clipping refusal and a no-surface refusal. It saves the eye, the camera,
        /// the ghost pose and the player's placement fields and marker first, and restores all of
        /// them in finally.
        /// </summary>
        void AimCaravanPreview(GameObject ghost, GameObject platform, Vector3 aim)
        {
            var eye = player.m_eye; var camera = GameCamera.instance.transform;
            var eyePosition = eye.position; var cameraPosition = camera.position; var cameraRotation = camera.rotation;
            var ghostPosition = ghost.transform.position; var ghostRotation = ghost.transform.rotation;
            var baseline = AirshipBuildRules.Ghost(player);
            var status = player.GetPlacementStatus();
            var rotation = GameAccess.Read<int>(player, "m_placeRotation");
            var marker = GameAccess.Read<GameObject>(player, "m_placementMarkerInstance");
            var markerPosition = marker ? marker.transform.position : Vector3.zero;
            var markerRotation = marker ? marker.transform.rotation : Quaternion.identity;
            bool markerActive = marker && marker.activeSelf;
            // Two default 1 m posts on the piece layer, 9 m to either side of the aim point and 8
            // m up.
            var posts = new[] { new GameObject("QA_PlacementPortPost"), new GameObject("QA_PlacementStarboardPost") };
            foreach (var post in posts) temporary.Add(post);
            try
            {
                for (int index = 0; index < posts.Length; ++index)
                {
                    posts[index].layer = LayerMask.NameToLayer("piece");
                    posts[index].transform.position = aim + new Vector3(index == 0 ? -9f : 9f, 8f, 0f);
                    posts[index].AddComponent<BoxCollider>();
                }
                // The eye sits 3 m along x and 2 m above the aim, and the camera looks straight at
                // it, so the placement ray lands on the aim point on the platform.
                eye.position = aim + new Vector3(3f, 2f, 0f);
                camera.SetPositionAndRotation(eye.position, Quaternion.LookRotation(aim - eye.position));
                // Writing the ghost and a zero rotation before UpdatePlacementGhost(true) makes
                // the native code position this ghost.
                GameAccess.Write(player, "m_placementGhost", ghost);
                GameAccess.Write(player, "m_placeRotation", 0);
                Physics.SyncTransforms();
                GameAccess.Call(player, "UpdatePlacementGhost", true);
                var bounds = PrototypeVisuals.HullBounds(ghost.transform, ghost.GetComponent<Ship>().m_floatCollider);
                var keel = ghost.transform.TransformPoint(new Vector3(bounds.center.x, bounds.min.y, bounds.center.z));
                var failure = AirshipBuildRules.CheckSurface(ghost, out var obstruction);
                // Native placement must put the hull's keel within 5 cm of the aim and leave a
                // surface with no airship failure.
                Check(ghost.activeSelf && Vector3.Distance(keel, aim) < .05f && failure == AirshipBuildRules.PlacementFailure.None,
                    "Caravan native placement centers its landing plane on the aim point between clear posts (offset="
                    + (keel - aim) + ", surface=" + failure + ", obstruction=" + obstruction + ")");
                Check(!(bool)GameAccess.Call(player, "TestGhostClipping", ghost, .2f),
                    "Caravan placement preview passes native clipping on a clear platform after cabin creation");
                // Post 0 becomes a 4 × 8 × 4 m box centred 3.5 m above the aim and 5 m back on z.
                // Relative to the aim it spans y from −0.5 to 7.5 m and z from −7 to −3 m, cutting
                // into the hull.
                posts[0].transform.position = aim + new Vector3(0f, 3.5f, -5f);
                posts[0].GetComponent<BoxCollider>().size = new Vector3(4f, 8f, 4f);
                Physics.SyncTransforms();
                // TryPlacePiece must refuse with status Invalid while the preview's own Failure
                // stays None, showing the refusal came from native clipping rather than the
                // airship surface rules.
                bool clippingRefused = !(bool)GameAccess.Call(player, "TryPlacePiece", ghost.GetComponent<Piece>());
                var preview = ghost.GetComponent<AirshipPlacementPreview>();
                Check(clippingRefused
                    && player.GetPlacementStatus() == Player.PlacementStatus.Invalid
                    && preview && preview.Failure == AirshipBuildRules.PlacementFailure.None,
                    "Caravan actual placement attempt still refuses native clipping");
                // With the platform off and the camera looking straight up, the placement ray
                // finds nothing, so NoRayHits is expected.
                platform.SetActive(false);
                camera.rotation = Quaternion.LookRotation(Vector3.up, Vector3.forward);
                Physics.SyncTransforms();
                bool noSupportRefused = !(bool)GameAccess.Call(player, "TryPlacePiece", ghost.GetComponent<Piece>());
                Check(noSupportRefused && player.GetPlacementStatus() == Player.PlacementStatus.NoRayHits,
                    "Caravan actual placement attempt still refuses a ray with no eligible surface");
            }
            finally
            {
                // Posts are destroyed, then the platform and ghost are reactivated, because the
                // caller's cleanup expects them active.
                foreach (var post in posts) { post.SetActive(false); Destroy(post); temporary.Remove(post); }
                platform.SetActive(true); ghost.SetActive(true); ghost.transform.SetPositionAndRotation(ghostPosition, ghostRotation);
                eye.position = eyePosition;
                camera.SetPositionAndRotation(cameraPosition, cameraRotation);
                // Native placement may have made its own marker instance; any marker other than
                // the saved one is destroyed before the saved one is written back.
                var staleMarker = GameAccess.Read<GameObject>(player, "m_placementMarkerInstance");
                if (staleMarker && staleMarker != marker)
                {
                    staleMarker.SetActive(false);
                    UnityEngine.Object.Destroy(staleMarker);
                }
                if (marker)
                {
                    marker.transform.SetPositionAndRotation(markerPosition, markerRotation);
                    marker.SetActive(markerActive);
                }
                // Player fields are written back only after the scene objects are restored, and
                // the ghost's tint is cleared so it no longer shows as invalid.
                GameAccess.Write(player, "m_placementMarkerInstance", marker);
                GameAccess.Write(player, "m_placeRotation", rotation);
                GameAccess.Write(player, "m_placementStatus", status);
                GameAccess.Write(player, "m_placementGhost", baseline);
                ghost.GetComponent<Piece>().SetInvalidPlacementHeightlight(false);
                var preview = ghost.GetComponent<AirshipPlacementPreview>();
                if (preview) preview.ApplyTint(false, true);
                Physics.SyncTransforms();
            }
        }
        /// <summary>
        /// Returns at once if a baseline was already captured, checks have started, or the runtime
        /// scope is invalid.
        /// </summary>
        void FreezeQaBaselineShips()
        {
            if (qaBaselineCaptured || started
                || !LocalQaAutostart.RuntimeScopeValid(out _)) return;
            // The flag is set before the scan, so later calls return even if a freeze fails
            // partway.
            qaBaselineCaptured = true;
            int strannikHash = AirshipDefinition.Strannik.Prefab.GetStableHashCode();
            int caravanHash = AirshipDefinition.Caravan.Prefab.GetStableHashCode();
            int sokolHash = "MA_Sokol".GetStableHashCode();
            foreach (var ship in UnityEngine.Object.FindObjectsOfType<Ship>())
            {
                // Fixtures spawned by these checks are never frozen.
                if (!ship || temporary.Contains(ship.gameObject)) continue;
                if (!IsQaBaselineShipName(ship.name, AirshipDefinition.Strannik.Prefab)
                    && !IsQaBaselineShipName(ship.name, AirshipDefinition.Caravan.Prefab)
                    && !IsQaBaselineShipName(ship.name, "MA_Sokol")) continue;
                var netView = ship.GetComponent<ZNetView>();
                var body = ship.GetComponent<Rigidbody>();
                // Only bodies not yet recorded, on ships with a valid ZNetView owned by this
                // client, are taken.
                if (!body || qaBaselineShips.ContainsKey(body) || !netView
                    || !netView.IsValid() || !netView.IsOwner()) continue;
                // The ZDO prefab hash must also match, so a name match alone is not enough.
                int hash = netView.GetZDO().GetPrefab();
                if (hash != strannikHash && hash != caravanHash && hash != sokolHash) continue;
                Behaviour controller = ship.GetComponent<SkitaletsController>();
                Behaviour sync = ship.GetComponent<ZSyncTransform>();
                var state = new QaBaselineShipState
                {
                    Body = body, Name = ship.name, Constraints = body.constraints,
                    Interpolation = body.interpolation, CollisionMode = body.collisionDetectionMode,
                    Kinematic = body.isKinematic, Gravity = body.useGravity,
                    DetectCollisions = body.detectCollisions, Sleeping = body.IsSleeping(),
                    Velocity = body.linearVelocity, AngularVelocity = body.angularVelocity,
                    Position = body.position, Rotation = body.rotation,
                    Controller = controller, Sync = sync,
                    ControllerEnabled = controller && controller.enabled,
                    SyncEnabled = sync && sync.enabled
                };
                // The entry is added before anything changes, so RestoreQaBaselineShips also
                // covers this ship if the freeze below throws.
                qaBaselineShips.Add(body, state);
                try
                {
                    if (controller) controller.enabled = false;
                    if (sync) sync.enabled = false;
                    body.constraints = RigidbodyConstraints.FreezeAll;
                    // Velocities are zeroed only on non-kinematic bodies; position and rotation
                    // are never written, which is what the summary log reports.
                    if (!body.isKinematic) { body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero; }
                    Plugin.Log.LogInfo("LOCAL QA baseline froze existing owned " + state.Name + " at "
                        + state.Position + "; velocity=" + state.Velocity + ", angular=" + state.AngularVelocity
                        + ", controller=" + state.ControllerEnabled + ", sync=" + state.SyncEnabled);
                }
                catch (Exception exception)
                {
                    // Any failure restores every captured ship and returns, skipping the summary
                    // log.
                    Plugin.Log.LogError("LOCAL QA baseline freeze failed for " + state.Name + ": " + exception);
                    RestoreQaBaselineShips();
                    return;
                }
            }
            Plugin.Log.LogInfo("LOCAL QA baseline captured " + qaBaselineShips.Count
                + " existing owned airship bodies; no poses changed.");
        }

        /// <summary>
        /// Ordinal match on the exact prefab name or a Unity clone name: "MA_Sokol" and
        /// "MA_Sokol(Clone)" match, "MA_Sokol2" does not.
        /// </summary>
        static bool IsQaBaselineShipName(string name, string prefab) =>
            string.Equals(name, prefab, StringComparison.Ordinal)
            || name.StartsWith(prefab + "(", StringComparison.Ordinal);
    }
}
