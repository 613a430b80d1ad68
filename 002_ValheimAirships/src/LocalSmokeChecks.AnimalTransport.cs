/*
 * Runs an in-game coroutine check of the two-cage animal transport on a live airship, driving it
 * only through the transport, cage, well and helm-console components and the game's own spawn,
 * hover and network objects. It freezes the ship, snapshots ship, player and preference state,
 * then walks a fixed sequence: empty-cage visibility and deck floor, console placement, refusing a
 * wild boar, capturing a tamed boar, a simulated stream-out and native recreation, loading a lox,
 * size probes on other species, release on found terrain, and ship destruction. Each step feeds a
 * boolean and a message to Check and logs measured values, and later steps depend on earlier ones
 * leaving their animal bound or released. Every spawned animal goes into a local list so the
 * finally block can destroy it and restore the ship, the player and the hide-empty-cages
 * preference, whichever yield break ends the run.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace ValheimAirships
{
    internal sealed partial class LocalSmokeChecks : MonoBehaviour
    {
        /// <summary>
        /// Coroutine over one boat and its visual rig; the caller must resume it as a Unity
        /// coroutine, since each wait gives the transport's RPCs and physics time to settle before
        /// the next assertion reads state.
        /// </summary>
        private IEnumerator CheckAnimalTransport(GameObject boat, AirshipVisualRig rig)
        {
            AirshipAnimalTransport transport = rig.GetComponent<AirshipAnimalTransport>();
            AirshipAnimalCages cages = rig.GetComponent<AirshipAnimalCages>();
            AirshipAnimalWellGeometry well = rig.GetComponent<AirshipAnimalWellGeometry>();
            // All three components must exist for a pass, but the method stops early only when one
            // is missing, before any ship or player state is changed, so the finally block has
            // nothing to restore yet.
            Check(transport && cages && well, "Караван animal transport has two live cage slots and the real recessed-well controller");
            if (!transport || !cages) yield break;
            if (!well) yield break;

            Rigidbody shipBody = boat.GetComponent<Rigidbody>();
            ZNetView shipView = boat.GetComponent<ZNetView>();
            // Ship pose, velocities, constraints, player pose and the preference value are
            // captured here and written back in the finally block and by SetAnimalQaShipPose calls
            // between phases.
            Vector3 shipPosition = shipBody.position;
            Vector3 shipVelocity = shipBody.linearVelocity;
            Vector3 shipAngular = shipBody.angularVelocity;
            Quaternion shipRotation = shipBody.rotation;
            RigidbodyConstraints constraints = shipBody.constraints;
            Vector3 playerPosition = player.transform.position;
            Quaternion playerRotation = player.transform.rotation;
            bool oldHide = Plugin.HideEmptyCages.Value;
            List<GameObject> animals = new List<GameObject>();

            QaAnimalBreedingFixture breedingFixture = null;
            try
            {
                // Freezing all axes and zeroing velocity keeps the ship from drifting while
                // animals are loaded, so floor heights and hover targets stay comparable across
                // steps.
                shipBody.constraints = RigidbodyConstraints.FreezeAll;
                shipBody.linearVelocity = Vector3.zero;
                shipBody.angularVelocity = Vector3.zero;
                Plugin.HideEmptyCages.Value = true;
                yield return new WaitForSeconds(0.25f);
                // With hiding on and no occupant, zero visible cages and a closed well are
                // expected; the baseline floor height measured next is reused at the end, where
                // the emptied deck must return within 0.05 of it.
                Check(cages.VisibleCount == 0 && !well.Open && !transport.HasAnimals,
                    "Караван empty cages are hidden and the original flush deck cover remains solid");
                float coveredFloor = AnimalWellFloorHeight(rig);
                Check(Mathf.Abs(coveredFloor) < 0.3f,
                    "Караван empty animal well has actual native floor contact at the surrounding deck height");
                Plugin.HideEmptyCages.Value = false;
                yield return new WaitForSeconds(0.25f);
                // Turning hiding off must show both cages (count 2) while the well stays shut,
                // since opening depends on an occupied large pen, not on visibility.
                Check(cages.VisibleCount == 2 && !well.Open,
                    "Караван hide-empty-cages preference can show both empty enclosures without opening the deck");
                Plugin.HideEmptyCages.Value = true;
                yield return new WaitForSeconds(0.2f);
                // Cage visuals must carry no ZNetView or Container anywhere in their hierarchy,
                // inactive children included, so showing a cage never creates network objects or
                // inventories.
                Check(cages.Cage(0).GetComponentsInChildren<ZNetView>(true).Length == 0 &&
                      cages.Cage(1).GetComponentsInChildren<ZNetView>(true).Length == 0 &&
                      cages.Cage(0).GetComponentsInChildren<Container>(true).Length == 0 &&
                      cages.Cage(1).GetComponentsInChildren<Container>(true).Length == 0,
                    "Караван native-material cage visuals add no nested network objects or duplicate inventories");

                yield return CheckAnimalCargoIndicators(boat, rig);

                // Standing in the real helm deck resolves the active ray hit to
                // the mounted collider. The native console does not also require
                // the player's use key.
                PositionAnimalHelm(boat, rig);
                yield return new WaitForSeconds(0.45f);
                // Both console slots are tested from the same standing point, which is re-applied
                // each pass because the previous pass's hover and raycast work can follow player
                // movement.
                foreach (int slot in new[] { 0, 1 })
                {
                    Position(rig.transform.TransformPoint(AirshipAnimalCageLayout.HelmConsoleStanding), boat.transform.rotation);
                    yield return new WaitForSeconds(0.15f);
                    Transform visualHelm = rig.transform.Find("MA_AnimalHelmConsole" + slot);
                    GameObject nativeHelm = visualHelm
                        ? NativeHoverAt(visualHelm.position)
                        : null;
                    // The hover must land on the exact console GameObject, carry a cage handle,
                    // and have hover text without the "$KEY_Use" token, so the console works from
                    // a ray hit alone.
                    bool helmFound = visualHelm && nativeHelm == visualHelm.gameObject
                        && nativeHelm.GetComponent<AirshipAnimalCageHandle>() != null
                        && !nativeHelm.GetComponent<Hoverable>().GetHoverText().Contains("$KEY_Use");
                    Plugin.Log.LogInfo("LOCAL QA ANIMAL CONSOLE slot=" + slot +
                        "; nativeHover=" + helmFound + "; object=" +
                        (nativeHelm ? nativeHelm.name : "none"));
                    Check(helmFound, "Караван animal helm console " + slot + " is found by actual native hover from supported helm deck");

                    Transform wallCabin = boat.transform.Find("MA_COL_Cabin_end_Bow1");
                    Collider wallCollider = wallCabin ? wallCabin.GetComponent<Collider>() : null;
                    float mountGap = 0f;
                    if (visualHelm && wallCollider)
                    {
                        // Four corner probes at x ±0.14, y ±0.12, 0.08 behind the console face are
                        // each measured to the nearest point on the cabin wall collider; mountGap
                        // keeps the largest. A probe inside the collider gets its own point back,
                        // so distance 0.
                        foreach (float side in new[] { -0.14f, 0.14f })
                        {
                            foreach (float height in new[] { -0.12f, 0.12f })
                            {
                                Vector3 probe = visualHelm.TransformPoint(new Vector3(side, height, -0.08f));
                                mountGap = Mathf.Max(mountGap, Vector3.Distance(
                                    wallCollider.ClosestPoint(probe), probe));
                            }
                        }
                    }
                    // A mount passes only if the wall collider is enabled, the worst probe gap is
                    // under 0.04, and the console sits within 0.001 of its layout position for
                    // that slot.
                    bool wallMounted = visualHelm && wallCollider && wallCollider.enabled
                        && mountGap < 0.04f
                        && Vector3.Distance(visualHelm.localPosition, AirshipAnimalCageLayout.HelmConsole(slot)) < 0.001f;
                    // Casts 1 unit down along the rig's own down axis from 0.25 above the standing
                    // point on the piece layer, and counts only a hit whose rigidbody is the ship,
                    // so scenery under the ship does not pass.
                    bool deckVisible = Physics.Raycast(
                        rig.transform.TransformPoint(
                            AirshipAnimalCageLayout.HelmConsoleStanding +
                            Vector3.up * 0.25f),
                        -rig.transform.up,
                        out RaycastHit floorHit, 1f,
                        LayerMask.GetMask("piece"), QueryTriggerInteraction.Ignore) &&
                        floorHit.rigidbody == shipBody;
                    Plugin.Log.LogInfo("LOCAL QA ANIMAL WALL CONSOLE slot=" + slot +
                        "; mounted=" + wallMounted + "; deck=" + deckVisible +
                        "; nativeHover=" + helmFound + "; mountGap=" + AnimalNumber(mountGap) + "; wall="
                        + (wallCollider ? wallCollider.name : "none"));
                    Check(wallMounted && deckVisible && helmFound,
                        "Караван animal wall console " + slot + " mounts into the real cabin wall and is usable from solid deck");
                }
                // Slot 0 is logged as the large cage and slot 1 as the small one; the console
                // standing point must fall outside both cage volumes.
                bool largeClear = !transport.PlayerInside(0);
                bool smallClear = !transport.PlayerInside(1);
                Plugin.Log.LogInfo("LOCAL QA ANIMAL WALL CLEAR; large=" + largeClear +
                    "; small=" + smallClear);
                Check(largeClear && smallClear,
                    "Караван wall-console standing point stays outside both animal cage volumes");

                // The boar spawns just off the rig origin in rig space and is frozen while wild,
                // so it cannot wander away before the refusal and taming steps.
                Character boar = SpawnQaAnimal("Boar", rig.transform.TransformPoint(
                    new Vector3(0f, 0.2f, -0.1f)), boat.transform.rotation, animals);
                Check(boar && boar.GetComponent<Tameable>() && boar.GetComponent<ZNetView>().IsOwner(),
                    "Караван animal QA creates a disposable native boar owned by the single-player session");
                if (!boar) yield break;
                Rigidbody boarBody = boar.GetComponent<Rigidbody>();
                RigidbodyConstraints boarConstraints = boarBody.constraints;
                boarBody.constraints = RigidbodyConstraints.FreezeAll;
                yield return new WaitForSeconds(0.3f);

                // A wild animal is refused before it is tamed.
                transport.Request(player, 1);
                yield return new WaitForSeconds(0.35f);
                Check(transport.Occupant(1).IsNone() && !AirshipAnimalPassenger.Ensure(boar).Bound,
                    "Караван actual cage owner request refuses a nearby wild animal");
                boar.GetComponent<MonsterAI>().MakeTame();
                // Level 3, a custom name and 73 percent health give identity fields that a reset
                // or replacement animal would not keep; the snapshot below records them before
                // capture.
                boar.SetLevel(3);
                boar.GetComponent<Tameable>().SetText("QA-Boar-29");
                yield return new WaitForSeconds(0.3f);
                boar.SetHealth(boar.GetMaxHealth() * 0.73f);
                boarBody.constraints = boarConstraints;
                QaAnimalIdentity boarIdentity = QaAnimalIdentity.Read(boar);
                // AI, gravity, kinematic and parent-sync flags are recorded so the release check
                // can require each one back at its pre-capture value.
                bool aiEnabled = boar.GetComponent<BaseAI>().enabled;
                bool gravity = boarBody.useGravity;
                bool kinematic = boarBody.isKinematic;
                bool parentSync = boar.GetComponent<ZSyncTransform>().m_characterParentSync;

                Transform helm = rig.transform.Find("MA_AnimalHelmConsole1");
                GameObject consoleHover = helm ? NativeHoverAt(helm.position) : null;
                bool usedNative = helm && consoleHover == helm.gameObject;
                // The capture goes through the real Interact path when the hover resolves to the
                // console; otherwise it falls back to a direct Request so later steps still run,
                // but the capture check then fails because usedNative is false.
                if (usedNative)
                {
                    GameAccess.Call(player, "Interact", consoleHover, false, false);
                }
                else
                {
                    transport.Request(player, 1);
                }
                yield return WaitAnimalOperation(transport, 1);
                // Loaded means the slot holds the boar's ZDO id, the operation has finished, and
                // the live animal is the same object.
                bool loaded = transport.Occupant(1) == boarIdentity.Id &&
                    !transport.Busy(1) &&
                    transport.LoadedAnimal(1) == boar;
                Check(usedNative && loaded, "Караван native helm-console interaction captures the existing two-star boar through owner RPC");
                Check(loaded && boarIdentity.Name == "QA-Boar-29" && boarIdentity.Level == 3 &&
                    boarIdentity.Same(boar, true),
                    "Караван captured animal keeps its original ZDO identity name stars health tame and feeding state");
                // A captured animal must be kinematic, gravity-free, AI-disabled, with every
                // collider off, and still unparented, so its network root is not moved under the
                // ship.
                Check(loaded && boarBody.isKinematic && !boarBody.useGravity && !boar.GetComponent<BaseAI>().enabled &&
                    boar.GetComponentsInChildren<Collider>(true).All(c => !c.enabled) &&
                    boar.transform.parent == null,
                    "Караван captured animal suspends locomotion and collision without parenting or replacing its network root");
                CheckAnimalSkinFoot(boar, rig, 1);
                Plugin.Log.LogInfo("LOCAL QA ANIMAL CAPTURE slot=1; nativeConsole=" + usedNative +
                    "; uidPreserved=" + boarIdentity.Same(boar, true) + "; occupied=" + loaded +
                    "; level=" + boar.GetLevel() + "; health=" + AnimalNumber(boar.GetHealth()));
                if (!loaded) yield break;

                // A bound animal must fail Eligible, and a request on the empty large slot must
                // leave it empty while slot 1 keeps the boar.
                bool duplicateRejected = !AirshipAnimalTransport.Eligible(boar, out string duplicateReason);
                transport.Request(player, 0);
                yield return new WaitForSeconds(0.35f);
                Check(duplicateRejected && transport.Occupant(0).IsNone() &&
                    transport.Occupant(1) == boarIdentity.Id,
                    "Караван a bound animal cannot be captured again into another cage");
                Check(!AirshipAnimalTransport.Eligible(player, out _), "Караван animal eligibility rejects a player character");
                Check(cages.IsVisible(1) && !cages.IsVisible(0) && !well.Open,
                    "Караван loading one animal shows only its occupied cage");
                // With an empty exclusion set the boar counts its 100; excluding the boar gives 0,
                // so an animal already counted by physical contact is not added twice.
                double payload = transport.AdditionalPayload(new HashSet<Character>());
                double excluded = transport.AdditionalPayload(new HashSet<Character> { boar });
                Check(System.Math.Abs(payload - 100d) < 0.01 &&
                    System.Math.Abs(excluded) < 0.01,
                    "Караван confined boar adds its real payload once despite disabled physical colliders");
                CheckAnimalRelativeSync(boar, boat, shipView, 1);

                // Simulates the boar streaming out: its transform is synced, its entry is removed
                // from the scene's instance map by reflection, the view's ZDO is reset and the
                // object destroyed, while persistentBoar and boarId keep the saved record for
                // recreation.
                ZDO persistentBoar = boar.GetComponent<ZNetView>().GetZDO();
                Check(persistentBoar.Persistent,
                    "Караван the captured native boar is a persistent world ZDO before streaming recreation");
                boar.GetComponent<ZSyncTransform>().SyncNow();
                ZDOID boarId = persistentBoar.m_uid;
                ((IDictionary)GameAccess.Read(ZNetScene.instance, "m_instances")).Remove(persistentBoar);
                boar.GetComponent<ZNetView>().ResetZDO();
                GameObject detached = boar.gameObject;
                Object.Destroy(detached);
                // The destroyed object is dropped from the temporary list so later cleanup does
                // not touch it.
                temporary.Remove(detached);
                // With no live animal in slot 1, the payload must still be 100, both in the
                // transport's total and in the ship ZDO float under MassKey(1).
                bool storedPayload = transport.LoadedAnimal(1) == null &&
                    System.Math.Abs(transport.AdditionalPayload(new HashSet<Character>()) - 100d) < 0.01;
                Check(storedPayload &&
                    System.Math.Abs(shipView.GetZDO().GetFloat(AirshipAnimalTransport.MassKey(1), 0f) - 100f) < 0.01,
                    "Караван stored animal payload remains counted while its original live ZDO is temporarily streamed out");
                // One frame passes so Unity's deferred Destroy completes before the scene is asked
                // for the instance.
                yield return null;

                // Use the identical original persistent ZDO for the native
                // recreation. This intentionally does not use any fixture to
                // rewrite bind or owner state.
                GameObject replacement = ZNetScene.instance.FindInstance(boarId);
                // If the scene has not recreated the object on its own, CreateObject is called by
                // reflection with the same ZDO; any result is registered for cleanup.
                if (!replacement)
                {
                    replacement = GameAccess.Call(ZNetScene.instance, "CreateObject", persistentBoar) as GameObject;
                }
                if (replacement)
                {
                    temporary.Add(replacement);
                    animals.Add(replacement);
                    boar = replacement.GetComponent<Character>();
                }
                yield return new WaitForSeconds(0.5f);
                // The recreated boar must match the snapshot identity, still be bound, and be the
                // slot's live animal under the same ZDO id.
                Check(boar && boarIdentity.Same(boar, true) && AirshipAnimalPassenger.Ensure(boar).Bound &&
                    transport.LoadedAnimal(1) == boar && transport.Occupant(1) == boarId,
                    "Караван native animal recreation reloads the same saved ZDO and cage binding without manufacturing a replacement payload");
                if (!boar || !AirshipAnimalPassenger.Ensure(boar).Bound) yield break;
                // The Rigidbody is fetched again because the earlier reference belonged to the
                // destroyed object.
                boarBody = boar.GetComponent<Rigidbody>();

                // Assigned before the nested checks so the finally block can restore the pregnancy
                // state even if a later step exits early.
                breedingFixture = BeginQaAnimalPregnancy(boar);
                yield return CheckBoundAnimalPregnancy(boar, breedingFixture, animals);
                yield return ExerciseAnimalFlightPose(boat, rig, boar, transport, 1);
                // After the flight-pose exercise the ship goes back to its starting pose and the
                // player to the console before the next request.
                SetAnimalQaShipPose(boat, shipPosition, shipRotation);
                PositionAnimalHelm(boat, rig);
                yield return new WaitForSeconds(0.35f);

                // A release request while the ship is off the ground must keep
                // the animal in its cage.
                transport.Request(player, 1);
                // The release request must end with the boar still bound to slot 1 under the same
                // id.
                yield return WaitAnimalOperation(transport, 1);
                Check(transport.Occupant(1) == boarId && AirshipAnimalPassenger.Ensure(boar).Bound,
                    "Караван actual release request in flight refuses to drop an animal into empty air");

                // The lox spawns 2 units along rig z and is frozen during taming, then its
                // constraints are restored before fitting.
                Character lox = SpawnQaAnimal("Lox", rig.transform.TransformPoint(
                    new Vector3(0f, 0.2f, 2f)), boat.transform.rotation, animals);
                Check(lox, "Караван animal QA creates a disposable full-size native lox");
                if (!lox) yield break;
                Vector3 nativeLoxScale = lox.transform.localScale;
                RigidbodyConstraints loxConstraints = lox.GetComponent<Rigidbody>().constraints;
                lox.GetComponent<Rigidbody>().constraints = RigidbodyConstraints.FreezeAll;
                lox.GetComponent<MonsterAI>().MakeTame();
                lox.GetComponent<Tameable>().SetText("QA-Lox-29");
                yield return new WaitForSeconds(0.35f);
                lox.SetHealth(lox.GetMaxHealth() * 0.81f);
                lox.GetComponent<Rigidbody>().constraints = loxConstraints;
                bool hasBounds = AirshipAnimalTransport.AnimalBounds(lox, out Bounds loxBox, out Bounds visibleBox);
                // The lox must fit slot 0 and be refused by slot 1 while its root scale stays
                // within 0.0001 of its spawned scale.
                bool largeFits = transport.TryFit(lox, 0, out Vector3 largeFit, out string largeReject);
                bool smallRejected = !transport.TryFit(lox, 1, out Vector3 smallFit, out string smallReject);
                bool bakedSupport = AirshipAnimalTransport.BakedFoot(lox, out float bakedFoot, out int bakedVertexCount);
                Bounds interior = AirshipAnimalCageLayout.Interior(0);
                // The envelope joins physical and visible bounds; fittedRoof and fittedFoot add
                // the fitted y offset to its top and to the baked foot height, for the log only.
                Bounds envelope = loxBox;
                envelope.Encapsulate(visibleBox);
                bool scalePreserved = Vector3.Distance(lox.transform.localScale, nativeLoxScale) < 0.0001f;
                Plugin.Log.LogInfo("LOCAL QA ANIMAL FIT prefab=Lox; large=" + largeFits +
                    "; smallRejected=" + smallRejected + "; physical=" + loxBox.size +
                    "; visible=" + visibleBox.size + "; rootScale=" + lox.transform.localScale);
                Plugin.Log.LogInfo("LOCAL QA ANIMAL FIT DETAIL prefab=Lox; largeReason=" + (largeReject ?? "none") +
                    "; smallReason=" + (smallReject ?? "none") +
                    "; nativeScale=" + nativeLoxScale + "; scalePreserved=" + scalePreserved +
                    "; baked=" + bakedSupport + "; bakedVertices=" + bakedVertexCount +
                    "; bakedFoot=" + AnimalNumber(bakedFoot) +
                    "; largePosition=" + largeFit + "; smallPosition=" + smallFit +
                    "; envelopeMin=" + envelope.min + "; envelopeMax=" + envelope.max +
                    "; interiorMin=" + interior.min + "; interiorMax=" + interior.max +
                    "; fittedRoof=" + AnimalNumber(envelope.max.y + largeFit.y) +
                    "; fittedFoot=" + AnimalNumber(bakedFoot + largeFit.y));
                Check(hasBounds && largeFits && smallRejected && scalePreserved,
                    "Караван real full-size lox fits the recessed large pen and is refused by the small cage without scaling the animal");

                QaAnimalIdentity loxIdentity = QaAnimalIdentity.Read(lox);
                transport.Request(player, 0);
                yield return WaitAnimalOperation(transport, 0);
                // Loaded requires the lox's ZDO id in slot 0, the same live object, a bound
                // passenger and no pending operation.
                bool loxLoaded = transport.Occupant(0) == loxIdentity.Id &&
                    transport.LoadedAnimal(0) == lox &&
                    AirshipAnimalPassenger.Ensure(lox).Bound && !transport.Busy(0);
                Check(loxLoaded && loxIdentity.Name == "QA-Lox-29" && loxIdentity.Same(lox, true) &&
                    Vector3.Distance(lox.transform.localScale, nativeLoxScale) < 0.0001f,
                    "Караван owner RPC captures the existing full-size lox with its native identity intact");
                if (!loxLoaded) yield break;
                // The wait lets the well finish opening before its floor is sampled.
                yield return new WaitForSeconds(0.65f);
                CheckAnimalSkinFoot(lox, rig, 0);
                float loadedWellFloor = AnimalWellFloorHeight(rig);
                // The occupied floor must sit between -0.8 and -1.5, e.g. -1.1 passes, with both
                // cages visible.
                Check(cages.IsVisible(0) && cages.IsVisible(1) && well.Open &&
                    loadedWellFloor < -0.8f && loadedWellFloor > -1.5f,
                    "Караван occupied large pen opens a real deck hole with native collision on the recessed floor");
                Plugin.Log.LogInfo("LOCAL QA ANIMAL WELL; open=" + well.Open +
                    "; emptyFloor=" + AnimalNumber(coveredFloor) +
                    "; occupiedFloor=" + AnimalNumber(loadedWellFloor) +
                    "; visibleCages=" + cages.VisibleCount);

                payload = transport.AdditionalPayload(new HashSet<Character>());
                excluded = transport.AdditionalPayload(
                    new HashSet<Character> { boar, lox });
                // The boar's 100 plus the lox must total 1100, which leaves 1000 for the lox;
                // excluding both must give 0.
                Check(System.Math.Abs(payload - 1100d) < 0.01 &&
                    System.Math.Abs(excluded) < 0.01,
                    "Караван loaded boar and lox contribute 1100 kg exactly once");
                CheckAnimalRelativeSync(lox, boat, shipView, 0);
                yield return ExerciseAnimalFlightPose(boat, rig, lox, transport, 0);
                SetAnimalQaShipPose(boat, shipPosition, shipRotation);
                PositionAnimalHelm(boat, rig);
                yield return new WaitForSeconds(0.25f);

                yield return CaptureAnimalView(boat, rig, "occupied", lox, nativeLoxScale);

                // Wolf and Hen are fitted to the small slot 1 and Asksvin to the large slot 0;
                // each spawns 15 units above and 15 along rig z, away from the loaded cages.
                foreach (string prefab in new[] { "Wolf", "Hen", "Asksvin" })
                {
                    Character probe = SpawnQaAnimal(prefab,
                        rig.transform.TransformPoint(new Vector3(
                            0f, 15f, 15f)),
                        boat.transform.rotation, animals);
                    bool fits = probe && transport.TryFit(probe, prefab == "Asksvin" ? 0 : 1,
                        out _, out _);
                    Plugin.Log.LogInfo("LOCAL QA ANIMAL FIT prefab=" + prefab + "; fits=" + fits);
                    Check(probe && fits, "Караван native " + prefab + " geometry fits its intended unscaled animal pen");
                    if (probe && prefab == "Asksvin")
                    {
                        probe.GetComponent<Rigidbody>().constraints = RigidbodyConstraints.FreezeAll;
                        probe.GetComponent<MonsterAI>().MakeTame();
                        float oldHealth = probe.GetHealth();
                        // Health is zeroed only for the Eligible call and restored at once, so the
                        // tame Asksvin survives for the ridden-animal guard that follows.
                        probe.SetHealth(0f);
                        bool deadRejected = !AirshipAnimalTransport.Eligible(probe, out _);
                        probe.SetHealth(oldHealth);
                        Check(deadRejected,
                            "Караван animal eligibility refuses a zero-health tame before any death or loot is produced");
                        yield return CheckRiddenAnimalGuard(probe, boat, rig);
                    }
                    // Every probe that spawned is destroyed before the next prefab.
                    if (probe) DestroyQaAnimal(probe.gameObject);
                }

                // Try a bounded ring of native terrain points around the original
                // position until both animals have a production release point.
                bool hasClear = false;
                // The rig's offset in boat space lets the ship be placed so the rig, not the boat
                // origin, sits about 3 units above each terrain hit.
                Vector3 modelOffset = boat.transform.InverseTransformPoint(rig.transform.position);
                // Tries up to 12 points at 30 degree steps on a 24-unit circle around
                // originalPosition; i = 3 gives angle PI/2, so candidate = originalPosition + (0,
                // 0, 24).
                for (int i = 0; i < 12 && !hasClear; i++)
                {
                    float angle = i * Mathf.PI * 2f / 12f;
                    Vector3 candidate = originalPosition + new Vector3(
                        Mathf.Cos(angle) * 24f, 0f, Mathf.Sin(angle) * 24f);
                    // Casts from 150 above the original height down 300 units on the terrain
                    // layer, so ground within 150 above or below is found; misses skip the
                    // candidate.
                    if (!Physics.Raycast(new Vector3(candidate.x, originalPosition.y + 150f, candidate.z),
                        Vector3.down, out RaycastHit nativeTerrain, 300f,
                        LayerMask.GetMask("terrain"), QueryTriggerInteraction.Ignore)) continue;
                    float terrainY = nativeTerrain.point.y;
                    // For example terrainY 40 and modelOffset.y 1.5 place the ship at y 41.5 with
                    // identity rotation.
                    SetAnimalQaShipPose(boat, new Vector3(candidate.x,
                        terrainY + 3f - modelOffset.y, candidate.z), Quaternion.identity);
                    PositionAnimalHelm(boat, rig);
                    yield return new WaitForSeconds(0.12f);
                    // A candidate counts only when both animals get a release point at the same
                    // ship pose, so the loop stops at the first spot that serves both.
                    hasClear = transport.TryReleasePoint(boar, 1, out _, out _, out _) &&
                        transport.TryReleasePoint(lox, 0, out _, out _, out _);
                }
                Check(hasClear, "Караван animal release fixture finds actual clear dry terrain through production clearance checks");
                if (!hasClear) yield break;
                PositionAnimalHelm(boat, rig);
                yield return new WaitForSeconds(0.4f);
                transport.Request(player, 1);
                yield return WaitAnimalOperation(transport, 1);
                bool boarReleased = transport.Occupant(1).IsNone() &&
                    !AirshipAnimalPassenger.Ensure(boar).Bound;
                // Release must clear the slot and binding, keep identity, put gravity, kinematic,
                // AI and parent-sync back to their pre-capture values, enable the capsule collider
                // and leave no SyncTransform connection in the ZDO.
                Check(boarReleased && boarIdentity.Same(boar, true) && boarBody.useGravity == gravity &&
                    boarBody.isKinematic == kinematic && boar.GetComponent<BaseAI>().enabled == aiEnabled &&
                    boar.GetComponent<ZSyncTransform>().m_characterParentSync == parentSync &&
                    boar.GetComponent<CapsuleCollider>().enabled &&
                    boar.GetComponent<ZNetView>().GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.SyncTransform).IsNone(),
                    "Караван grounded owner release preserves the animal and restores native AI gravity collision and parent-sync flags");
                if (boarReleased && breedingFixture != null)
                {
                    yield return CheckReleasedAnimalPregnancy(boar, breedingFixture, animals);
                }
                if (boarReleased)
                {
                    // Setting a follow target and waiting 0.7 seconds tests that native AI runs
                    // again; the moved distance is logged but not asserted.
                    Vector3 first = boar.transform.position;
                    MonsterAI ai = boar.GetComponent<MonsterAI>();
                    if (ai) ai.SetFollowTarget(player.gameObject);
                    yield return new WaitForSeconds(0.7f);
                    bool free = !AirshipAnimalPassenger.Ensure(boar).Bound &&
                        !boarBody.isKinematic && ai && ai.enabled;
                    Plugin.Log.LogInfo("LOCAL QA ANIMAL RELEASE; boarFree=" + free +
                        "; distance=" + AnimalNumber(Vector3.Distance(first, boar.transform.position)) +
                        "; identity=" + boarIdentity.Same(boar, true));
                    Check(free, "Караван released boar resumes the actual native free-animal movement system");
                    DestroyQaAnimal(boar.gameObject);
                }

                PositionAnimalHelm(boat, rig);
                yield return new WaitForSeconds(0.3f);
                transport.Request(player, 0);
                yield return WaitAnimalOperation(transport, 0);
                bool loxReleased = transport.Occupant(0).IsNone() &&
                    !AirshipAnimalPassenger.Ensure(lox).Bound;
                Check(loxReleased && loxIdentity.Same(lox, true),
                    "Караван full-size lox is released onto checked terrain as the same living animal");
                // After both releases the transport total and both ship ZDO mass floats must be 0.
                Check(System.Math.Abs(transport.AdditionalPayload(new HashSet<Character>())) < 0.01 &&
                    Mathf.Abs(shipView.GetZDO().GetFloat(AirshipAnimalTransport.MassKey(0), 0f)) < 0.01 &&
                    Mathf.Abs(shipView.GetZDO().GetFloat(AirshipAnimalTransport.MassKey(1), 0f)) < 0.01,
                    "Караван releasing both animals clears their cached and live payload mass");
                if (loxReleased) DestroyQaAnimal(lox.gameObject);
                yield return new WaitForSeconds(0.3f);
                float emptyWellFloor = AnimalWellFloorHeight(rig);
                // The final empty state must match the start: no animals, no visible cages, a
                // closed well and a floor within 0.05 of the first reading.
                Check(!transport.HasAnimals && cages.VisibleCount == 0 && !well.Open &&
                    Mathf.Abs(emptyWellFloor - coveredFloor) < 0.05f,
                    "Караван releasing the final animal hides both cages and restores the real flush walking deck");
                yield return CaptureAnimalView(boat, rig, "empty", null, null);

                yield return CheckAnimalShipDestruction(boat, rig, animals);
            }
            finally
            {
                // Runs on completion and on every yield break inside the try; the animal list is
                // walked through a copy so the loop is unaffected if it changes during cleanup.
                RestoreQaAnimalPregnancy(breedingFixture);
                Plugin.HideEmptyCages.Value = oldHide;
                foreach (GameObject animal in animals.ToArray()) if (animal) DestroyQaAnimal(animal);
                // Ship state is restored only if its Rigidbody still exists, since the destruction
                // check may have removed it; SyncNow pushes the restored pose to the network.
                if (shipBody)
                {
                    SetAnimalQaShipPose(boat, shipPosition, shipRotation);
                    shipBody.constraints = constraints;
                    shipBody.linearVelocity = shipVelocity;
                    shipBody.angularVelocity = shipAngular;
                    ZSyncTransform shipSync = boat.GetComponent<ZSyncTransform>();
                    if (shipSync) shipSync.SyncNow();
                }
                if (player) Position(playerPosition, playerRotation);
            }
        }
    }
}
