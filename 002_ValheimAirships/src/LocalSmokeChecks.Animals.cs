/*
 * Local runtime checks for animals carried by an airship and for its cargo indicators, each run as
 * a coroutine against a live world. The breeding checks work as a sequence. BeginQaAnimalPregnancy
 * forces a native pregnancy and records the prior state in a fixture. CheckBoundAnimalPregnancy
 * expects procreation to be held back while the animal is bound, and CheckReleasedAnimalPregnancy
 * expects one tamed child after release and then restores the Procreation component. The other
 * coroutines move the player, ship and animals, sample state over physics frames, log a line and
 * pass the combined outcome to Check, restoring inventory and player state in finally blocks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimAirships
{
    // Runtime checks that require a live world and are intentionally local-only.
    internal sealed partial class LocalSmokeChecks : MonoBehaviour
    {
        /// <summary>
        /// Returns null when the animal has no Procreation component, which
        /// CheckBoundAnimalPregnancy then reports as a failed check.
        /// </summary>
        private QaAnimalBreedingFixture BeginQaAnimalPregnancy(Character animal)
        {
            var procreation = animal.GetComponent<Procreation>();
            if (!procreation) return null;
            // Duration, Interval and WasInvoking are saved so RestoreQaAnimalPregnancy can put
            // back the pregnancy time and the repeating Procreate timer. The offspring prefab name
            // is empty when no offspring prefab is set, and TrackQaAnimalOffspring then finds no
            // births.
            var fixture = new QaAnimalBreedingFixture
            {
                Component = procreation,
                Duration = procreation.m_pregnancyDuration,
                Interval = procreation.m_updateInterval,
                WasInvoking = procreation.IsInvoking("Procreate"),
                ParentId = animal.GetZDOID(),
                OffspringPrefab = procreation.m_offspring ? Utils.GetPrefabName(procreation.m_offspring) : ""
            };
            // Every existing character with the offspring prefab name is recorded as known, so
            // later scans count only characters that appear after this point.
            foreach (var existing in Character.GetAllCharacters())
                if (existing && Utils.GetPrefabName(existing.gameObject) == fixture.OffspringPrefab)
                    fixture.KnownChildren.Add(existing.GetZDOID());
            // Stopping the repeating Procreate call keeps the native timer from running between
            // setup and the checks, which call Procreate by hand.
            procreation.CancelInvoke("Procreate");
            // A zero pregnancy duration makes the pregnancy due as soon as it starts, so the later
            // IsDue reads can be true without waiting.
            procreation.m_pregnancyDuration = 0f;
            // MakePregnant is reached by name through GameAccess.Call. The pregnancy value saved
            // in the ZDO and the love points are then captured as the baseline that the bound
            // check compares against.
            GameAccess.Call(procreation, "MakePregnant");
            var zdo = animal.GetComponent<ZNetView>().GetZDO();
            fixture.Pregnancy = zdo.GetLong(ZDOVars.s_pregnant, 0L);
            fixture.Love = procreation.GetLovePoints();
            return fixture;
        }
        /// <summary>
        /// Expects the animal to already be bound to a ship slot. It calls Procreate directly and
        /// requires the due pregnancy to survive unchanged, no new offspring to appear and the
        /// parent ZDOID to stay the same.
        /// </summary>
        private IEnumerator CheckBoundAnimalPregnancy(
            Character animal, QaAnimalBreedingFixture fixture, List<GameObject> animals)
        {
            if (fixture == null || !fixture.Component)
            {
                Check(false,
                    "Караван bound animal defers an overdue native pregnancy without changing its saved pregnancy or love state");
                yield break;
            }
            // A short wait lets the bound state and the zero pregnancy duration take effect before
            // IsDue is read.
            yield return new WaitForSeconds(0.05f);
            bool due = (bool)GameAccess.Call(fixture.Component, "IsDue");
            bool bound = AirshipAnimalPassenger.Ensure(animal).Bound;
            // Refreshing the known children just before Procreate means any character counted
            // afterwards is a birth from this call.
            SnapshotQaAnimalOffspring(fixture);
            GameAccess.Call(fixture.Component, "Procreate");
            var births = TrackQaAnimalOffspring(animal, fixture, animals);
            var zdo = animal.GetComponent<ZNetView>().GetZDO();
            bool pregnant = (bool)GameAccess.Call(fixture.Component, "IsPregnant");
            // A zero saved value would compare as unchanged even with no pregnancy, so a non-zero
            // baseline is also required.
            bool unchanged = zdo.GetLong(ZDOVars.s_pregnant, 0L) == fixture.Pregnancy
                             && fixture.Pregnancy != 0L;
            bool loveUnchanged = fixture.Component.GetLovePoints() == fixture.Love;
            bool parentUnchanged = animal.GetZDOID() == fixture.ParentId;
            Plugin.Log.LogInfo(
                $"LOCAL QA ANIMAL BREEDING state=bound; due={due}; bound={bound}; pregnant={pregnant}; " +
                $"pregnancyUnchanged={unchanged}; loveUnchanged={loveUnchanged}; offspring={births.Count}; " +
                $"parentUidPreserved={parentUnchanged}");
            Check(due && bound && pregnant && unchanged && loveUnchanged && births.Count == 0 && parentUnchanged,
                "Караван bound animal defers an overdue native pregnancy without changing its saved pregnancy or love state");
        }
        /// <summary>
        /// Expects the animal to have been released. A single Procreate call should then clear the
        /// pregnancy and produce exactly one tamed child with the parent's level. The finally block
        /// restores the Procreation component even if the coroutine stops early.
        /// </summary>
        private IEnumerator CheckReleasedAnimalPregnancy(
            Character animal, QaAnimalBreedingFixture fixture, List<GameObject> animals)
        {
            try
            {
                // Each Procreation access is guarded because the component may have been
                // destroyed; a missing component makes due and pregnant false, and the check
                // fails.
                bool due = fixture.Component && (bool)GameAccess.Call(fixture.Component, "IsDue");
                bool unbound = !AirshipAnimalPassenger.Ensure(animal).Bound;
                SnapshotQaAnimalOffspring(fixture);
                if (fixture.Component) GameAccess.Call(fixture.Component, "Procreate");
                var births = TrackQaAnimalOffspring(animal, fixture, animals);
                // The wait comes after births are counted, so pregnancy and ZDO state are read
                // after Procreate has had a moment to settle.
                yield return new WaitForSeconds(0.05f);
                bool pregnant = fixture.Component && (bool)GameAccess.Call(fixture.Component, "IsPregnant");
                bool cleared = animal.GetComponent<ZNetView>().GetZDO()
                    .GetLong(ZDOVars.s_pregnant, 0L) == 0L;
                bool parentUnchanged = animal.GetZDOID() == fixture.ParentId;
                // With zero or several births, the tamed flag and child level fall back to false
                // and 0.
                bool tamedChild = births.Count == 1 && births[0] && births[0].IsTamed();
                int childLevel = births.Count == 1 && births[0] ? births[0].GetLevel() : 0;
                Plugin.Log.LogInfo(
                    $"LOCAL QA ANIMAL BREEDING state=unbound; due={due}; unbound={unbound}; " +
                    $"pregnant={pregnant}; pregnancyCleared={cleared}; offspring={births.Count}; " +
                    $"parentUidPreserved={parentUnchanged}; childTamed={tamedChild}; childLevel={childLevel}");
                Check(due && unbound && !pregnant && cleared && births.Count == 1 && parentUnchanged
                      && tamedChild && childLevel == animal.GetLevel(),
                    "Караван released animal resumes native procreation and produces its original native offspring");
            }
            finally { RestoreQaAnimalPregnancy(fixture); }
        }
        /// <summary>
        /// Adds the ZDOID of each current character whose prefab name matches the fixture's
        /// offspring prefab.
        /// </summary>
        private static void SnapshotQaAnimalOffspring(QaAnimalBreedingFixture fixture)
        {
            foreach (var character in Character.GetAllCharacters())
                if (character && Utils.GetPrefabName(character.gameObject) == fixture.OffspringPrefab)
                    fixture.KnownChildren.Add(character.GetZDOID());
        }
        /// <summary>
        /// Counts as a birth each character of the offspring prefab that is not yet known and
        /// stands within maxDistance of the mother. Found children are marked known, so a second
        /// call does not count them again.
        /// </summary>
        private List<Character> TrackQaAnimalOffspring(
            Character mother, QaAnimalBreedingFixture fixture, List<GameObject> animals)
        {
            var births = new List<Character>();
            if (fixture == null || !mother || string.IsNullOrEmpty(fixture.OffspringPrefab)) return births;
            // The radius is the larger spawn offset plus 2, never below 6. Offsets of 3 and 5 give
            // 7, while offsets of 1 and 2 give 4, so 6 is used; without a component the radius is
            // 6.
            float maxDistance = Mathf.Max(6f, fixture.Component
                ? Mathf.Max(fixture.Component.m_spawnOffset, fixture.Component.m_spawnOffsetMax) + 2f : 6f);
            foreach (var character in Character.GetAllCharacters())
            {
                if (!character || fixture.KnownChildren.Contains(character.GetZDOID())) continue;
                if (Utils.GetPrefabName(character.gameObject) != fixture.OffspringPrefab) continue;
                if (Vector3.Distance(character.transform.position, mother.transform.position) > maxDistance) continue;
                fixture.KnownChildren.Add(character.GetZDOID());
                births.Add(character);
                // Births go into the temporary list and the caller's animal list, the same two
                // lists SpawnQaAnimal fills for spawned animals.
                temporary.Add(character.gameObject);
                animals.Add(character.gameObject);
            }
            return births;
        }
        /// <summary>
        /// The Restored flag makes a second call do nothing. The method resets the pregnancy
        /// duration, and restarts the repeating Procreate with the saved interval as both delay and
        /// period only if it was running at setup.
        /// </summary>
        private static void RestoreQaAnimalPregnancy(QaAnimalBreedingFixture fixture)
        {
            if (fixture == null || fixture.Restored) return;
            fixture.Restored = true;
            // Restored is set before the component test, so a destroyed component still marks the
            // fixture as done.
            if (!fixture.Component) return;
            fixture.Component.CancelInvoke("Procreate");
            fixture.Component.m_pregnancyDuration = fixture.Duration;
            if (fixture.WasInvoking)
                fixture.Component.InvokeRepeating("Procreate", fixture.Interval, fixture.Interval);
        }
        /// <summary>
        /// Fills the ship's cargo container with 0, 1, 14 and 27 full stacks in turn. After each
        /// fill it checks that the rendered indicator nodes match VisibleCount, that the fill ratio
        /// stays within 0 to 1, and that the visible count never drops as cargo grows.
        /// </summary>
        private IEnumerator CheckAnimalCargoIndicators(GameObject boat, AirshipVisualRig rig)
        {
            var indicators = rig.GetComponent<AirshipCargoIndicators>();
            // The container is read from the controller's "cargo" member through GameAccess.Read.
            var cargo = GameAccess.Read<Container>(boat.GetComponent<SkitaletsController>(), "cargo");
            // The node count is checked before the early exits, so a missing indicator or
            // container is reported as a failure and the coroutine stops.
            Check(indicators && cargo && indicators.Nodes.Length == 8,
                  "Караван cargo indicators use eight native prop nodes driven by the one actual ship inventory");
            if (!indicators) yield break;
            if (!cargo) yield break;
            var inventory = cargo.GetInventory();
            // The snapshot is taken before any slot is emptied. The finally block reloads it, so
            // the original items return whether or not the loop completes.
            var snapshot = new ZPackage();
            inventory.Save(snapshot);
            int originalCount = inventory.NrOfItems();
            int originalVisible = indicators.VisibleCount;
            bool grow = true;
            bool matched = true;
            // Starting at -1 lets the first state pass the non-decreasing test with any visible
            // count, including 0.
            int previous = -1;
            try
            {
                // 27 is treated as the full case and must show all 8 nodes with a ratio above
                // 0.99. The 1 and 14 states need only at least one visible node.
                foreach (int slots in new[] { 0, 1, 14, 27 })
                {
                    inventory.RemoveAll();
                    bool added = true;
                    for (int i = 0; i < slots; i++)
                    {
                        var stone = Item("Stone", 1);
                        // Each stone is set to a full stack so every addition fills one whole
                        // slot, making NrOfItems equal the slot count.
                        stone.m_stack = stone.m_shared.m_maxStackSize;
                        added &= inventory.AddItem(stone);
                    }
                    // The wait gives the indicator component time to react to the inventory change
                    // before the nodes are sampled.
                    yield return new WaitForSeconds(0.35f);
                    int renderedCount = 0;
                    foreach (var node in indicators.Nodes)
                    {
                        // A node counts as rendered only if it is active and has at least one
                        // enabled renderer in an active hierarchy; the search includes inactive
                        // children.
                        bool proxyVisible = node && node.gameObject.activeSelf
                            && node.GetComponentsInChildren<Renderer>(true).Any(renderer => renderer.enabled && renderer.gameObject.activeInHierarchy);
                        if (proxyVisible) renderedCount++;
                    }
                    int visible = indicators.VisibleCount;
                    float ratio = indicators.FillRatio;
                    // At 0 slots this needs 0 visible and a ratio below 0.0001. At 27 slots it
                    // needs 8 visible and a ratio above 0.99. Every state also needs the rendered
                    // count to equal VisibleCount.
                    bool indicatorMatches = added && inventory.NrOfItems() == slots
                        && renderedCount == visible
                        && ratio >= 0f && ratio <= 1f
                        && ((slots == 0 && visible == 0 && ratio < 0.0001f)
                            || (slots > 0 && visible > 0 && (slots != 27 || (visible == 8 && ratio > 0.99f))));
                    grow &= visible >= previous;
                    matched &= indicatorMatches;
                    previous = visible;
                    Plugin.Log.LogInfo(
                        $"LOCAL QA CARGO INDICATORS filledSlots={slots}; visible={visible}; capacity=8; " +
                        $"ratio={AnimalNumber(ratio)}; rendered={renderedCount}; actualSlots={inventory.NrOfItems()}");
                    Check(indicatorMatches,
                        $"Караван cargo indicator state {slots} follows the actual native inventory and rendered prop visibility");
                    // Views are captured only for the empty and full states.
                    if (slots == 0 || slots == 27)
                    {
                        yield return CaptureAnimalView(
                            boat, rig, slots == 0 ? "cargo-empty" : "cargo-full", null);
                    }
                }
                Check(grow && matched,
                      "Караван increasing native cargo monotonically adds crates chests and barrels up to the complete set");
                // Nodes must hold meshes but no Container or ZNetView, so the indicators add no
                // saved or networked objects of their own.
                Check(indicators.Nodes.All(node => node
                          && node.GetComponentsInChildren<Container>(true).Length == 0
                          && node.GetComponentsInChildren<ZNetView>(true).Length == 0
                          && node.GetComponentsInChildren<MeshFilter>(true).Any(mesh => mesh.sharedMesh)),
                      "Караван cargo prop indicators contain native meshes without extra saved containers or network objects");
            }
            finally
            {
                // Clearing before loading keeps the test stones from remaining alongside the
                // restored items.
                inventory.RemoveAll();
                inventory.Load(new ZPackage(snapshot.GetArray()));
            }
            // After a wait, both the visible count and the item count must match the values
            // recorded before the loop.
            yield return new WaitForSeconds(0.25f);
            Check(indicators.VisibleCount == originalVisible && inventory.NrOfItems() == originalCount,
                  "Караван cargo visual fixture restores the original native inventory after its checks");
        }

        /// <summary>
        /// Saddles the animal through the AddSaddle RPC, places the player under the saddle and
        /// interacts with it. It then requires both a native rider state and a refusal from
        /// AirshipAnimalTransport.Eligible. An animal without a saddle fails the check without
        /// being ridden.
        /// </summary>
        private IEnumerator CheckRiddenAnimalGuard(Character animal, GameObject boat, AirshipVisualRig rig)
        {
            var tameable = animal.GetComponent<Tameable>();
            var saddle = tameable ? tameable.m_saddle : null;
            bool nativeRider = false;
            bool refused = false;
            try
            {
                if (saddle)
                {
                    animal.GetComponent<ZNetView>().InvokeRPC("AddSaddle");
                    // One frame lets the saddle RPC apply before the player is moved to it.
                    yield return null;
                    // The player is put 0.6 units below the saddle position, and the transform is
                    // synced at once so the interaction happens at that spot.
                    Position(saddle.GetPosition() - Vector3.up * 0.6f, Quaternion.identity);
                    var playerSync = player.GetComponent<ZSyncTransform>();
                    if (playerSync) playerSync.SyncNow();
                    saddle.Interact(player, false, false);
                    yield return new WaitForFixedUpdate();
                    // CalculateHaveValidUser is called by name so that HaveRider reflects the new
                    // rider within the same fixed step.
                    GameAccess.Call(saddle, "CalculateHaveValidUser");
                    nativeRider = animal.HaveRider() && player.GetDoodadController() == saddle
                        && player.IsAttached();
                    refused = !AirshipAnimalTransport.Eligible(animal, out _);
                }
                Plugin.Log.LogInfo(
                    $"LOCAL QA ANIMAL RIDER; nativeRider={nativeRider}; refused={refused}");
                Check(nativeRider && refused,
                    "Караван animal eligibility refuses an actual native saddled animal while the player is riding it");
            }
            finally
            {
                // The finally block always dismounts the player and returns them to the helm, so
                // later checks start from the same position even if this one stops early.
                player.StopDoodadControl();
                player.AttachStop();
                PositionAnimalHelm(boat, rig);
            }
            yield return new WaitForSeconds(0.15f);
        }
        /// <summary>
        /// Returns null if the prefab lookup fails. Otherwise the new object is added to the
        /// temporary list and the caller's list before its Character is returned.
        /// </summary>
        private Character SpawnQaAnimal(string prefab, Vector3 position, Quaternion rotation, List<GameObject> animals)
        {
            var source = PrefabManager.Instance.GetPrefab(prefab);
            if (!source) return null;
            var animal = UnityEngine.Object.Instantiate(source, position, rotation);
            temporary.Add(animal);
            animals.Add(animal);
            return animal.GetComponent<Character>();
        }
        /// <summary>
        /// Removes the object from the temporary list. It destroys the object through its ZNetView
        /// when that view is valid, and falls back to a plain Unity destroy otherwise.
        /// </summary>
        private void DestroyQaAnimal(GameObject animal)
        {
            if (!animal) return;
            temporary.Remove(animal);
            var netView = animal.GetComponent<ZNetView>();
            if (netView && netView.IsValid()) netView.Destroy();
            else UnityEngine.Object.Destroy(animal);
        }
        private void PositionAnimalHelm(GameObject boat, AirshipVisualRig rig)
        {
            // The player stands 0.08 units above the helm standing point in rig space, facing the
            // same way as the boat.
            Position(rig.transform.TransformPoint(CaravanLayout.HelmStanding + Vector3.up * 0.08f),
                     boat.transform.rotation);
        }
        /// <summary>
        /// Sets both the rigidbody and the transform, zeroes both velocities and syncs physics
        /// transforms. This way the next physics queries and step see the new pose, with no drift
        /// from earlier motion.
        /// </summary>
        private static void SetAnimalQaShipPose(GameObject boat, Vector3 position, Quaternion rotation)
        {
            var body = boat.GetComponent<Rigidbody>();
            body.position = position;
            body.rotation = rotation;
            boat.transform.SetPositionAndRotation(position, rotation);
            body.linearVelocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
            Physics.SyncTransforms();
        }
        /// <summary>
        /// Waits 0.35 s, then polls every 0.05 s until the slot is no longer busy or 5 s of real
        /// time pass, then waits 0.15 s more. It returns the same way whether the operation
        /// finished or timed out.
        /// </summary>
        private IEnumerator WaitAnimalOperation(AirshipAnimalTransport transport, int slot)
        {
            yield return new WaitForSeconds(0.35f);
            // The deadline uses real time, so it is not affected by the game's time scale.
            float deadline = Time.realtimeSinceStartup + 5f;
            while (transport.Busy(slot) && Time.realtimeSinceStartup < deadline)
                yield return new WaitForSeconds(0.05f);
            yield return new WaitForSeconds(0.15f);
        }
        /// <summary>
        /// Casts 3 units down along the rig's up axis from a point 0.7 up and 3.5 forward in rig
        /// space. The ray hits only the piece layer and ignores triggers. The method returns the
        /// local height of the nearest hit that belongs to the ship's own rigidbody.
        /// </summary>
        private float AnimalWellFloorHeight(AirshipVisualRig rig)
        {
            var hull = rig.GetComponentInParent<Rigidbody>();
            var hits = Physics.RaycastAll(rig.transform.TransformPoint(
                new Vector3(0f, 0.7f, 3.5f)), -rig.transform.up, 3f,
                LayerMask.GetMask("piece"), QueryTriggerInteraction.Ignore)
                .OrderBy(hit => hit.distance);
            foreach (var hit in hits)
                if (hit.collider && hit.collider.attachedRigidbody == hull)
                    return rig.transform.InverseTransformPoint(hit.point).y;
            // Infinity signals that no hull floor was found below the probe point.
            return float.PositiveInfinity;
        }
        /// <summary>
        /// Reads the animal's native relative position. It requires the ship's ZDO as parent with
        /// an empty field, near-zero velocity and a world error under 0.04 units. It also requires
        /// character parent sync on the ZSyncTransform and a matching SyncTransform connection in
        /// the animal's ZDO.
        /// </summary>
        private void CheckAnimalRelativeSync(
            Character animal, GameObject boat, ZNetView shipView, int slot)
        {
            ZDOID parent;
            string parentField;
            Vector3 expectedPosition, expectedVelocity;
            Quaternion expectedRotation;
            bool nativeRelative = animal.GetRelativePosition(
                out parent, out parentField, out expectedPosition, out expectedRotation,
                out expectedVelocity);
            var animalSync = animal.GetComponent<ZSyncTransform>();
            // Syncing first writes the current transform state before the ZDO connection is read.
            if (animalSync) animalSync.SyncNow();
            var zdo = animal.GetComponent<ZNetView>().GetZDO();
            float poseError = Vector3.Distance(
                animal.transform.position, boat.transform.TransformPoint(expectedPosition));
            bool synchronized = nativeRelative
                && parent == shipView.GetZDO().m_uid && parentField == ""
                && expectedVelocity.sqrMagnitude < 0.0001f && poseError < 0.04f
                && animalSync && animalSync.m_characterParentSync
                && zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.SyncTransform) == parent;
            Plugin.Log.LogInfo(
                $"LOCAL QA ANIMAL RELATIVE slot={slot}; nativeRelative={nativeRelative}; " +
                $"parentMatch={parent == shipView.GetZDO().m_uid}; " +
                $"connectionMatch={zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.SyncTransform) == parent}; " +
                $"poseError={AnimalNumber(poseError)}");
            Check(synchronized,
                $"Караван animal slot {slot} uses native relative-position and ZDO parent synchronization");
        }
        private void CheckAnimalSkinFoot(
            Character animal, AirshipVisualRig rig, int slot)
        {
            // The foot height is the animal's local height in the rig plus the baked skin foot
            // offset. It must lie within 0.08 of the slot's cage center height plus 0.015 for slot
            // 0, or plus 0.065 for other slots, with more than 100 vertices. For example, a center
            // height of 1.0 in slot 1 gives a target of 1.065, so a foot between 0.985 and 1.145
            // passes.
            bool baked = AirshipAnimalTransport.BakedFoot(animal, out float bakedFoot, out int vertices);
            float actualFoot = rig.transform.InverseTransformPoint(animal.transform.position).y + bakedFoot;
            float desiredFoot = AirshipAnimalCageLayout.Centers[slot].y + (slot == 0 ? 0.015f : 0.065f);
            Plugin.Log.LogInfo(
                $"LOCAL QA ANIMAL FOOT slot={slot}; baked={baked}; vertices={vertices}; " +
                $"modelFoot={AnimalNumber(actualFoot)}; target={AnimalNumber(desiredFoot)}");
            Check(baked && vertices > 100 && Mathf.Abs(actualFoot - desiredFoot) < 0.08f,
                $"Караван animal slot {slot} actual baked skin feet rest on their intended cage floor without animal scaling");
        }
        /// <summary>
        /// Moves the ship through three poses with growing translation, pitch, yaw and roll. For
        /// each pose it samples the animal over five physics frames against the berth stored in its
        /// ZDO under ma_animal_local_position and ma_animal_local_rotation.
        /// </summary>
        private IEnumerator ExerciseAnimalFlightPose(
            GameObject boat, AirshipVisualRig rig, Character animal, AirshipAnimalTransport transport, int slot)
        {
            Vector3 start = boat.transform.position;
            Quaternion rotation = boat.transform.rotation;
            var zdo = animal.GetComponent<ZNetView>().GetZDO();
            var local = zdo.GetVec3("ma_animal_local_position", Vector3.zero);
            var relative = zdo.GetQuaternion("ma_animal_local_rotation", Quaternion.identity);
            float maxPosition = 0f, maxAngle = 0f;
            int frames = 0;
            for (int pose = 0; pose < 3; pose++)
            {
                // Pose 1, for example, shifts the ship by (3.7, 2.8, -2) and rotates it by Euler
                // (6, 20, -8) relative to the start.
                SetAnimalQaShipPose(boat,
                    start + new Vector3(2f + pose * 1.7f, 1.5f + pose * 1.3f, -1f - pose),
                    rotation * Quaternion.Euler(4f + pose * 2f, 12f + pose * 8f, -6f - pose * 2f));
                for (int frame = 0; frame < 5; frame++)
                {
                    // Each sample waits for both a fixed step and the end of the frame, so the
                    // measured pose is the one after physics and late updates.
                    yield return new WaitForFixedUpdate();
                    yield return new WaitForEndOfFrame();
                    maxPosition = Mathf.Max(maxPosition,
                        Vector3.Distance(animal.transform.position, boat.transform.TransformPoint(local)));
                    maxAngle = Mathf.Max(maxAngle,
                        Quaternion.Angle(animal.transform.rotation, boat.transform.rotation * relative));
                    frames++;
                }
            }
            // Three poses of five frames give exactly 15 samples. The animal must also stay
            // unparented, remain the slot's loaded animal and be alive.
            bool passed = frames == 15 && maxPosition < 0.05f && maxAngle < 0.5f
                && !animal.transform.parent && transport.LoadedAnimal(slot) == animal
                && !animal.IsDead();
            Plugin.Log.LogInfo(
                $"LOCAL QA ANIMAL FLIGHT slot={slot}; frames={frames}; positionError={AnimalNumber(maxPosition)}; " +
                $"angleError={AnimalNumber(maxAngle)}; live={!animal.IsDead()}");
            Check(passed,
                $"Караван animal slot {slot} remains at its actual berth through native fixed-frame ascent translation pitch roll and yaw");
            // The ship is put back at its start pose afterwards so later checks see the original
            // position.
            SetAnimalQaShipPose(boat, start, rotation);
            yield return new WaitForFixedUpdate();
        }
        /// <summary>
        /// Spawns a second caravan 18 units above the boat with its body frozen and loads a tamed
        /// wolf into slot 1. It then destroys the ship through its ZNetView and expects the same
        /// wolf, matched by identity, to be unbound, non-kinematic, AI-enabled and alive.
        /// </summary>
        private IEnumerator CheckAnimalShipDestruction(
            GameObject boat, AirshipVisualRig rig, List<GameObject> animals)
        {
            Vector3 airPosition = boat.transform.position + Vector3.up * 18f;
            var second = UnityEngine.Object.Instantiate(
                PrefabManager.Instance.GetPrefab(AirshipDefinition.Caravan.Prefab),
                airPosition, Quaternion.identity);
            temporary.Add(second);
            try
            {
                var secondBody = second.GetComponent<Rigidbody>();
                secondBody.constraints = RigidbodyConstraints.FreezeAll;
                yield return new WaitForSeconds(0.6f);
                var secondRig = second.GetComponentInChildren<AirshipVisualRig>(true);
                var transport = secondRig ? secondRig.GetComponent<AirshipAnimalTransport>() : null;
                if (!transport)
                {
                    Check(false,
                        "Караван actual ship destruction releases its existing living animal rather than deleting it");
                    yield break;
                }
                PositionAnimalHelm(second, secondRig);
                var wolf = SpawnQaAnimal("Wolf", secondRig.transform.TransformPoint(
                    new Vector3(0f, 0.2f, -0.1f)), Quaternion.identity, animals);
                if (!wolf)
                {
                    Check(false,
                        "Караван actual ship destruction releases its existing living animal rather than deleting it");
                    yield break;
                }
                wolf.GetComponent<MonsterAI>().MakeTame();
                yield return new WaitForSeconds(0.35f);
                var identity = QaAnimalIdentity.Read(wolf);
                transport.Request(player, 1);
                yield return WaitAnimalOperation(transport, 1);
                // The wolf counts as captured only if slot 1's occupant matches its recorded
                // identity and its passenger component reports it as bound.
                bool wasBound = transport.Occupant(1) == identity.Id
                    && AirshipAnimalPassenger.Ensure(wolf).Bound;
                // The player leaves the helm and moves 12 units aside before the ship is
                // destroyed.
                player.StopDoodadControl();
                Position(player.transform.position + Vector3.right * 12f, Quaternion.identity);
                second.GetComponent<ZNetView>().Destroy();
                // The ship leaves the temporary list once destroyed; the finally block destroys it
                // again only if the object still exists.
                temporary.Remove(second);
                yield return new WaitForSeconds(0.25f);
                bool released = wasBound && wolf && identity.Same(wolf, true)
                    && !AirshipAnimalPassenger.Ensure(wolf).Bound
                    && !wolf.GetComponent<Rigidbody>().isKinematic
                    && wolf.GetComponent<BaseAI>().enabled
                    && !wolf.IsDead();
                Plugin.Log.LogInfo(
                    $"LOCAL QA ANIMAL DESTRUCTION; captured={wasBound}; released={released}; uidPreserved={wolf && identity.Same(wolf, true)}");
                Check(released,
                    "Караван actual ship destruction releases its existing living animal rather than deleting it");
            }
            finally
            {
                // This branch runs only while the ship object still exists, such as when the
                // coroutine stopped before the destroy step.
                if (second)
                {
                    var netView = second.GetComponent<ZNetView>();
                    if (netView && netView.IsValid()) netView.Destroy();
                    else UnityEngine.Object.Destroy(second);
                    temporary.Remove(second);
                }
            }
        }
    }
}
