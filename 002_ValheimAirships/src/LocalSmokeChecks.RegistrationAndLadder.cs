/*
 * Runs in-game smoke checks on airship registration, a legacy network prefab, and the Caravan's
 * ladder and cabin doors, then puts the world back. The coroutines spawn temporary ships, add them
 * to the shared `temporary` list, write ZDO values, wait real seconds and record each result
 * through Check with a message. They share the saved player state (`player`, `originalPosition`,
 * `originalRotation`, health, god and ghost flags) and the captured wind and time values that
 * Cleanup restores. Cleanup has to run after the checks. It restores the environment and the
 * player, then destroys any temporary ship still alive. OnDestroy runs Cleanup only when the
 * checks started and a player is still held, and it always restores the baseline ships.
 */
using Jotunn.Managers;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimAirships
{
    internal sealed partial class LocalSmokeChecks : MonoBehaviour
    {
        /// <summary>
        /// Checks registrations first, then runs the placed-ladder check on a fresh Caravan, then
        /// spawns the legacy prefab with a hand-written ZDO payload and verifies that startup
        /// preserves it. If the legacy prefab is missing, the registration checks are still
        /// recorded and the coroutine ends before spawning anything.
        /// </summary>
        private IEnumerator CheckRegistrationAndLegacy()
        {
            // Either prefab may be null. The checks rely on Unity's object-to-bool conversion, so
            // a missing prefab fails its check instead of throwing.
            GameObject piece = PrefabManager.Instance.GetPrefab(AirshipDefinition.Caravan.Prefab);
            GameObject legacyPrefab = PrefabManager.Instance.GetPrefab("MA_Sokol");
            // Three conditions must all hold: the prefab exists, it is a buildable piece, and
            // ZNetScene looks up the same object by the stable hash of its name, so network spawns
            // resolve to this prefab.
            Check(piece && PieceManager.Instance.GetPiece(AirshipDefinition.Caravan.Prefab) != null &&
                ZNetScene.instance.GetPrefab(AirshipDefinition.Caravan.Prefab.GetStableHashCode()) == piece,
                "Caravan has its own buildable and network prefab registration");
            PieceTable table = PieceManager.Instance.GetPieceTable("Hammer");
            // The `!p ||` guard skips null or destroyed entries before reading their names.
            Check(table && table.m_pieces.Contains(piece) &&
                table.m_pieces.All(p => !p || p.name != "MA_Sokol") &&
                PieceManager.Instance.GetPiece("MA_Sokol") == null,
                "hammer exposes Caravan and has no legacy ship card");

            // Both airship cards carry their own authored icons, distinct from the vanilla Karve icon.
            GameObject crewPrefab = PrefabManager.Instance.GetPrefab(AirshipDefinition.Strannik.Prefab);
            GameObject karvePrefab = PrefabManager.Instance.GetPrefab("Karve");
            // The ternaries turn a missing prefab into a null icon, so the check below fails
            // rather than throwing.
            Sprite crewIcon = crewPrefab ? crewPrefab.GetComponent<Piece>().m_icon : null;
            Sprite caravanIcon = piece ? piece.GetComponent<Piece>().m_icon : null;
            Sprite karveIcon = karvePrefab ? karvePrefab.GetComponent<Piece>().m_icon : null;
            // The null tests come before any `.texture` access, and `&&` short-circuits, so a
            // missing icon never dereferences its texture.
            Check(table && table.m_pieces.Contains(crewPrefab) && crewIcon && caravanIcon && karveIcon &&
                crewIcon != karveIcon && caravanIcon != karveIcon && crewIcon.texture != caravanIcon.texture &&
                crewIcon.texture.width == 256 && crewIcon.texture.height == 256 &&
                caravanIcon.texture.width == 256 && caravanIcon.texture.height == 256,
                "both hammer cards use distinct authored 256px airship icons");
            // The legacy prefab must keep its name, map to the Caravan definition, resolve by
            // network hash, and have its Piece disabled so it stays hidden from building.
            Check(legacyPrefab && legacyPrefab.name == "MA_Sokol" &&
                AirshipDefinition.For(legacyPrefab) == AirshipDefinition.Caravan &&
                ZNetScene.instance.GetPrefab("MA_Sokol".GetStableHashCode()) == legacyPrefab &&
                !legacyPrefab.GetComponent<Piece>().m_enabled,
                "legacy network hash resolves to a hidden Caravan-compatible prefab");

            if (piece)
            {
                // Yielding the nested coroutine makes this one wait until the ladder check has
                // finished.
                yield return CheckPlacedLadder(piece);
            }

            if (!legacyPrefab)
            {
                yield break;
            }

            // Spawned 32 m to the right of and 45 m above the original position, away from the
            // player. Listing it in `temporary` lets Cleanup remove it if the run stops early.
            GameObject boat = Instantiate(legacyPrefab, originalPosition + Vector3.right * 32f + Vector3.up * 45f, Quaternion.identity);
            temporary.Add(boat);
            // Freezing the body holds the ship in place while it starts up during the wait below.
            boat.GetComponent<Rigidbody>().constraints = RigidbodyConstraints.FreezeAll;
            ZNetView view = boat.GetComponent<ZNetView>();
            ZDO data = view.GetZDO();
            // Saved so the later check can prove the ship kept this ZDO rather than receiving a
            // new one.
            ZDOID savedId = data.m_uid;
            // The 8x6 probe grid lets items sit at (7,5) and (6,3), slots the later check treats
            // as lying outside the old grid's first nine.
            Inventory items = new Inventory("Legacy cargo probe", null, 8, 6);
            ItemDrop.ItemData first = Item("Stone", 3);
            first.m_gridPos = new Vector2i(7, 5);
            // Items are added straight to the item list so they keep the grid positions set here.
            items.GetAllItems().Add(first);
            ItemDrop.ItemData secondItem = Item("Wood", 4);
            secondItem.m_gridPos = new Vector2i(6, 3);
            items.GetAllItems().Add(secondItem);
            ItemDrop.ItemData fuelItem = Item("Coal", 5);
            fuelItem.m_gridPos = new Vector2i(0, 0);
            items.GetAllItems().Add(fuelItem);
            // The inventory is serialized to a byte array under `s_items`, the key the later check
            // expects the container to restore from.
            ZPackage package = new ZPackage(); items.Save(package);
            data.Set(ZDOVars.s_items, package.GetArray()); data.Set(ZDOVars.s_health, 1234f);
            // The health and fuel values are written right after spawning. The checks after the
            // wait expect every one of them unchanged.
            data.Set("ma_shell_hp", 700f); data.Set("ma_engine_hp_1", 300f);
            data.Set("ma_engine_hp_2", 400f); data.Set("ma_bunker_coal", 7); data.Set("ma_bunker_wood", 4);
            // The weight of a single Coal is stored as the partially burned fuel weight and later
            // compared within 0.0001.
            float coal = Item("Coal", 1).GetWeight();
            data.Set("ma_fuel_kind", 2); data.Set("ma_energy", 1.25f);
            data.Set("ma_fuel_weight", coal); data.Set("ma_burner", false);
            yield return new WaitForSeconds(1.2f);
            SkitaletsController skitalets = boat.GetComponent<SkitaletsController>();
            AirshipVisualRig rig = boat.GetComponentInChildren<AirshipVisualRig>(true);
            AirshipHelmArea helmArea = boat.GetComponentInChildren<AirshipHelmArea>(true);
            Ship ship = boat.GetComponent<Ship>();
            Container container = boat.GetComponentInChildren<Container>(true);
            AirshipBunker bunker = boat.GetComponent<AirshipBunker>();
            // Besides the rig shape (one envelope with two capsule colliders, two engines, two
            // elevators), the check confirms the ZDO id equals `savedId` and the prefab hash still
            // names the legacy prefab.
            Check(skitalets.OverridesShipPhysics && rig && rig.Envelope && rig.Engines.Length == 2 && rig.Elevators.Length == 2 &&
                rig.Envelope.GetComponents<CapsuleCollider>().Length == 2 && data.m_uid.Equals(savedId) &&
                data.GetPrefab() == "MA_Sokol".GetStableHashCode(),
                "legacy ZDO keeps its identity and initializes the two-envelope Caravan model");
            // Each reference must point into this clone: the helm and its attach point are
            // children of `boat`, the hatch links back to this area and helm, and the controller's
            // `cargo` and `bunker` values read through GameAccess are this ship's own components.
            bool interactions = helmArea && helmArea.Helm && helmArea.Hatch && helmArea.Helm.m_attachPoint &&
                helmArea.Helm.m_ship == ship && helmArea.Helm.transform.IsChildOf(boat.transform) &&
                helmArea.Helm.m_attachPoint.IsChildOf(boat.transform) && helmArea.Hatch.Area == helmArea &&
                helmArea.Hatch.Helm == helmArea.Helm && GameAccess.Read<Container>(skitalets, "cargo") == container &&
                GameAccess.Read<AirshipBunker>(skitalets, "bunker") == bunker &&
                boat.transform.Find("MA_CargoHatch").GetComponentInParent<SkitaletsController>() == skitalets;
            Check(interactions, "legacy clone helm, area and cargo references belong to this ship");
            Inventory restoredItems = container.GetInventory();
            // Passes only if all three stacks (3 stone, 4 wood, 5 coal) are restored and every
            // grid position falls inside the Caravan's column and row counts.
            Check(restoredItems.NrOfItems() == 3 && restoredItems.GetWidth() == AirshipDefinition.Caravan.CargoColumns &&
                restoredItems.GetHeight() == AirshipDefinition.Caravan.CargoRows &&
                restoredItems.CountItems("$item_stone", -1, false) == 3 && restoredItems.CountItems("$item_wood", -1, false) == 4 &&
                restoredItems.CountItems("$item_coal", -1, false) == 5 &&
                restoredItems.GetAllItems().All(item => item.m_gridPos.x >= 0 && item.m_gridPos.x < AirshipDefinition.Caravan.CargoColumns &&
                    item.m_gridPos.y >= 0 && item.m_gridPos.y < AirshipDefinition.Caravan.CargoRows),
                "legacy cargo outside the old grid's first nine slots survives native startup in Caravan's 27-slot grid");
            // Whole fuel (7 coal, 4 wood) and the partial state must be intact. `HasBurningFuel`
            // has to be true while the burner flag stays false. The default of `true` for the
            // burner makes a missing key fail.
            Check(bunker.Coal == 7 && bunker.Wood == 4 && Mathf.Abs(data.GetFloat("ma_energy") - 1.25f) < 0.0001f &&
                Mathf.Abs(data.GetFloat("ma_fuel_weight") - coal) < 0.0001f &&
                data.GetInt("ma_fuel_kind") == 2 && skitalets.HasBurningFuel && !data.GetBool("ma_burner", true),
                "legacy whole and partially burned fuel survive startup without consumption");
            // Hull 1234, shell 700 and engines 300 and 400 are each compared within 0.001.
            Check(Mathf.Abs(data.GetFloat(ZDOVars.s_health) - 1234f) < 0.001f && Mathf.Abs(data.GetFloat("ma_shell_hp") - 700f) < 0.001f &&
                Mathf.Abs(data.GetFloat("ma_engine_hp_1") - 300f) < 0.001f && Mathf.Abs(data.GetFloat("ma_engine_hp_2") - 400f) < 0.001f,
                "legacy hull, shell and both damaged engines retain their saved health");
            Piece placed = boat.GetComponent<Piece>();
            // The hidden piece's recovery recipe has to resolve to the forge, list 8 resources
            // with no unresolved item, include Silver x40, and contain no BlackMetal.
            bool legacyUpgrade = placed.m_craftingStation && placed.m_craftingStation.m_name == "$piece_forge" &&
                placed.m_resources.Length == 8 && placed.m_resources.All(resource => resource.m_resItem) &&
                placed.m_resources.Any(resource => resource.m_resItem.name == "Silver" && resource.m_amount == 40) &&
                !placed.m_resources.Any(resource => resource.m_resItem.name == "BlackMetal");
            Check(legacyUpgrade, "hidden legacy piece has resolved forge and its original recovery resources");

            // Cleanup of this temporary fixture removes all of its contained coal and cargo.
            restoredItems.RemoveAll();
            // Destroyed through the network view and dropped from `temporary`, so Cleanup does not
            // try to destroy it again.
            view.Destroy();
            temporary.Remove(boat);
            // Gives the destruction time to take effect before the caller moves on.
            yield return new WaitForSeconds(0.3f);
        }

        /// <summary>
        /// Simulates placing a Caravan 40 m above the player by calling the piece's SetCreator with
        /// the player's id. The ladder phase must read exactly 1 (folded) at once, and the default
        /// of -1 makes a missing key fail. After 0.35 s the ladder should be part-way through
        /// deploying with boarding inactive. After another 3.45 s (3.8 s in total) it should be
        /// deployed with boarding active. The ship is then destroyed and removed from `temporary`.
        /// </summary>
        private IEnumerator CheckPlacedLadder(GameObject prefab)
        {
            GameObject boat = Instantiate(prefab, player.transform.position + Vector3.up * 40f, Quaternion.identity);
            temporary.Add(boat); ZNetView view = boat.GetComponent<ZNetView>();
            GameAccess.Call(boat.GetComponent<Piece>(), "SetCreator", new object[] { player.GetPlayerID(), null });
            Check(view.GetZDO().GetFloat("ma_v4_ladder_phase", -1f) == 1f,
                "newly placed Caravan starts from the folded ladder pose through native SetCreator");
            yield return new WaitForSeconds(0.35f);
            CaravanMovingParts moving = boat.GetComponentInChildren<CaravanMovingParts>(true);
            Ladder boarding = boat.transform.Find("MA_BoardingLadder").GetComponent<Ladder>();
            Check(moving && moving.Phase > 0f && moving.Phase < 1f && !boarding.gameObject.activeSelf,
                "completed construction immediately starts deploying the ladder with boarding disabled in transit");
            yield return new WaitForSeconds(3.45f);
            Check(moving && moving.Deployed && boarding.gameObject.activeInHierarchy,
                "new Caravan finishes deployment and enables its native boarding interaction");
            view.Destroy(); temporary.Remove(boat);
        }

        /// <summary>
        /// Exercises ladder and door behaviour on an existing Caravan. It checks the boarding
        /// point, rejects RPCs from far away, from an occupied ladder and from a moving ship, then
        /// folds, persists, reloads and unfolds the ladder. After that it checks preview mode
        /// without a network view, and finally closes, blocks and reopens each cabin door. The
        /// player is moved around with Position throughout and ends up at the handle spot.
        /// </summary>
        private IEnumerator CheckCaravanMoving(GameObject boat, Ship ship, ZNetView view, AirshipVisualRig rig)
        {
            CaravanMovingParts moving = rig.GetComponent<CaravanMovingParts>();
            Transform lowestSection = rig.transform.Find("MA_Ladder0/MA_Ladder1/MA_Ladder2/MA_Ladder3/MA_Ladder4");
            Transform fold = rig.transform.Find("MA_LadderFoldHandle");
            Ladder boarding = boat.transform.Find("MA_BoardingLadder").GetComponent<Ladder>();
            // Only colliders whose names begin with `MA_COL_Moving_` are collected, using an
            // ordinal comparison. Seven are expected, alongside three use handles.
            BoxCollider[] sections = rig.GetComponentsInChildren<BoxCollider>(true)
                .Where(c => c.name.StartsWith("MA_COL_Moving_", System.StringComparison.Ordinal)).ToArray();
            CaravanMovingHandle[] handles = rig.GetComponentsInChildren<CaravanMovingHandle>(true);
            Check(moving && lowestSection && fold && boarding && sections.Length == 7 && handles.Length == 3,
                "Караван has five folding sections, two door leaves and seven moving colliders");
            // Repeats the conditions of the check above and stops, because every step below
            // dereferences these objects.
            if (!moving || !lowestSection || !fold || !boarding || sections.Length != 7 || handles.Length != 3)
            {
                yield break;
            }

            ZDO data = view.GetZDO(); Rigidbody body = boat.GetComponent<Rigidbody>();
            // `handleStanding` sits 0.08 m above the hull's top in the ship's local space. It is
            // the spot used for local requests made near the handle.
            Bounds deck = PrototypeVisuals.HullBounds(boat.transform, ship.m_floatCollider);
            Vector3 handleStanding = new Vector3(-3f, deck.max.y + 0.08f, 0.25f);
            // Depth of the use point below the lowest section. The collider height minus 0.3 is
            // floored at 0.2, so a height of 2.0 gives 1.7 and a height of 0.4 gives 0.2.
            float deployedBottom = Mathf.Max(0.2f, sections.Single(c => c.name == "MA_COL_Moving_Ladder4").size.y - 0.3f);
            // The boarding use point must lie within 3 cm of the point `deployedBottom` below the
            // lowest section, measured in that section's local space.
            Check(moving.Deployed && boarding.gameObject.activeInHierarchy && sections.All(c => c.enabled) &&
                Vector3.Distance(boarding.transform.position, lowestSection.TransformPoint(new Vector3(0f, -deployedBottom, 0f))) < 0.03f,
                "Караван deployed native boarding use point follows the actual lowest ladder section");
            // The player stands 0.8 m along the ship's left and 5 cm up from the use point before
            // interacting. The interaction must move the player to within 3 cm of `m_targetPos`.
            Position(boarding.transform.position - boat.transform.right * 0.8f + Vector3.up * 0.05f, boat.transform.rotation);
            boarding.Interact(player, false, false);
            Check(Vector3.Distance(player.transform.position, boarding.m_targetPos.position) < 0.03f,
                "Караван native ladder interaction reaches its authored deck landing");
            yield return new WaitForSeconds(0.35f);
            Check(AirshipHelmArea.OnPhysicalDeck(ship, player), "Караван ladder landing has real walkable deck support");
            // Returning the player to the original position makes the next RPC a distant request.
            Position(originalPosition, originalRotation);

            // A distant request is rejected, and so is a fold while someone stands on the ladder.
            view.InvokeRPC("MA_CaravanMoving", 0);
            // The RPC argument selects the part: 0 is the ladder and `index + 1` is a door, so
            // door 0 sends 1 and door 1 sends 2. With a default of `false`, a missing key also
            // counts as not folded.
            Check(!data.GetBool("ma_v4_ladder_folded", false),
                "Караван distant ladder RPC is rejected by the owner");
            BoxCollider sectionZero = sections.Single(c => c.name == "MA_COL_Moving_Ladder0");
            // The player is placed 0.9 m below the centre of the top section, on the ladder. The
            // distance check shows the refusal is not simply because the handle is out of range.
            Position(sectionZero.transform.TransformPoint(sectionZero.center) - Vector3.up * 0.9f, boat.transform.rotation);
            view.InvokeRPC("MA_CaravanMoving", 0);
            Check(Vector3.Distance(player.transform.position, fold.position) < 4f &&
                !data.GetBool("ma_v4_ladder_folded", false),
                "Караван owner refuses to fold an occupied ladder even when its handle is within use range");

            // A moving ship refuses to fold its ladder.
            Position(boat.transform.TransformPoint(handleStanding), boat.transform.rotation);
            // The body's velocities, pose and constraints are saved so the `finally` can restore
            // them even if a step in the `try` throws. `Physics.SyncTransforms` then applies the
            // restored pose at once.
            Vector3 linear = body.linearVelocity; Vector3 angular = body.angularVelocity;
            Vector3 bodyPosition = body.position; Quaternion bodyRotation = body.rotation;
            RigidbodyConstraints bodyConstraints = body.constraints;
            try
            {
                body.constraints = RigidbodyConstraints.None;
                // The forward unit vector gives about 1 m/s. The speed is read back, and the fold
                // RPC is sent only if the body really exceeds 0.5 m/s.
                body.linearVelocity = boat.transform.forward;
                float measuredSpeed = body.linearVelocity.magnitude;
                Plugin.Log.LogInfo("Караван moving-ladder fixture: measured speed=" + measuredSpeed.ToString("F3") +
                    ", constraints=" + body.constraints);
                if (measuredSpeed > 0.5f) { view.InvokeRPC("MA_CaravanMoving", 0); }
                Check(measuredSpeed > 0.5f && !data.GetBool("ma_v4_ladder_folded", false),
                    "Караван ladder cannot fold while the ship is moving");
            }
            finally
            {
                body.position = bodyPosition; body.rotation = bodyRotation;
                body.linearVelocity = linear; body.angularVelocity = angular;
                body.constraints = bodyConstraints; Physics.SyncTransforms();
            }

            // A local request from the handle spot, made after the body has been restored. Phase 1
            // is the folded pose, so 0.3 s in the phase should sit between 0.02 and 0.95.
            moving.Request(player, 0);
            yield return new WaitForSeconds(0.3f);
            // Only sections whose names contain `Ladder` are expected to lose collision while the
            // ladder moves.
            BoxCollider[] ladderBoxes = sections.Where(c => c.name.Contains("Ladder")).ToArray();
            Check(data.GetBool("ma_v4_ladder_folded", false) && moving.Phase > 0.02f && moving.Phase < 0.95f &&
                !boarding.gameObject.activeSelf && ladderBoxes.All(c => !c.enabled),
                "Караван fold request saves its target and disables boarding and transient ladder collision");
            // The ZDO phase must track the local phase within 0.08, showing the progress is
            // written to the network.
            float networkedPhase = data.GetFloat("ma_v4_ladder_phase", -1f);
            Check(networkedPhase > 0f && Mathf.Abs(networkedPhase - moving.Phase) < 0.08f,
                "Караван folding progress is persisted to the owner ZDO");
            view.InvokeRPC("MA_CaravanMoving", 0);
            Check(data.GetBool("ma_v4_ladder_folded", false),
                "Караван a second ladder RPC cannot reverse a moving hinge");

            // Clearing the local phase and the `loaded` flag, then calling Update once, forces the
            // controller to reload from the ZDO in the same frame.
            GameAccess.Write(moving, "phase", 0f); GameAccess.Write(moving, "loaded", false);
            GameAccess.Call(moving, "Update");
            Check(Mathf.Abs(moving.Phase - networkedPhase) < 0.08f && data.GetBool("ma_v4_ladder_folded", false),
                "Караван moving controller restores its saved in-progress phase and target from ZDO");
            yield return new WaitForSeconds(3.6f);
            // After 3.6 s the ladder should be fully folded, with all ladder colliders active
            // again and boarding still off.
            Check(moving.Phase >= 0.999f && !moving.Deployed && !boarding.gameObject.activeSelf && ladderBoxes.All(c => c.enabled),
                "Караван folded ladder restores its parked physical collision without boarding access");

            Position(boat.transform.TransformPoint(handleStanding), boat.transform.rotation);
            moving.Request(player, 0);
            yield return new WaitForSeconds(3.6f);
            // The default of `true` makes a missing folded key fail the unfold check.
            Check(!data.GetBool("ma_v4_ladder_folded", true) && moving.Deployed && boarding.gameObject.activeInHierarchy && ladderBoxes.All(c => c.enabled),
                "Караван unfolding restores all five sections and native boarding access");
            try
            {
                // Without a network view the rig behaves as a preview: collision, handles and boarding stay off.
                GameAccess.Write(moving, "view", null); yield return new WaitForSeconds(0.25f);
                // In preview the phase must be exactly 1, and every moving collider, the fold
                // handle collider, each use handle and the boarding ladder stay disabled.
                Check(moving.Phase == 1f && sections.All(c => !c.enabled) && !fold.GetComponent<Collider>().enabled &&
                      handles.All(h => !h.enabled) && !boarding.enabled && !boarding.gameObject.activeSelf,
                    "Караван repeated preview updates never reactivate moving collision or use handles");
            }
            finally
            {
                GameAccess.Write(moving, "view", view);
            }
            yield return new WaitForSeconds(0.25f);
            // After the view is restored and 0.25 s pass, collision, handles and deployed boarding
            // must all come back.
            Check(sections.All(c => c.enabled) && fold.GetComponent<Collider>().enabled &&
                  handles.All(h => h.enabled) && moving.Deployed && boarding.enabled && boarding.gameObject.activeInHierarchy,
                "Караван restoring a live network view restores collision and deployed boarding");

            // Each door closes and reopens to its authored +/-105 degree pose with its collider following it.
            foreach (int index in new[] { 0, 1 })
            {
                // Door 0 is the bow door and door 1 the aft door. Both the ZDO key names and the
                // RPC argument are built from the index.
                Transform door = rig.transform.Find(index == 0 ? "MA_CabinDoorBow" : "MA_CabinDoorAft");
                BoxCollider leaf = door.GetComponentInChildren<BoxCollider>(true);
                string target = "ma_v4_door_open" + index.ToString();
                string phaseKey = "ma_v4_door_phase" + index.ToString();
                Vector3 localDoor = boat.transform.InverseTransformPoint(door.position);
                // The inside spot is 1.5 m from the door along +z for the bow door and along -z
                // for the aft door, 0.08 m above the deck.
                Vector3 inside = new Vector3(0f, deck.max.y + 0.08f, localDoor.z + (index == 0 ? 1.5f : -1.5f));
                Position(boat.transform.TransformPoint(inside), boat.transform.rotation);

                // Request closing from inside the cabin.
                moving.Request(player, index + 1);
                yield return new WaitForSeconds(0.15f);
                // 0.15 s after the close request, the target is false, the leaf collider is off,
                // and the door is still more than 5 degrees from closed.
                Check(!data.GetBool(target, true) && !leaf.enabled && Quaternion.Angle(door.localRotation,
                    Quaternion.identity) > 5f, "Караван door " + index.ToString() + " close target is networked while its moving collider is suppressed");
                view.InvokeRPC("MA_CaravanMoving", index + 1);
                // The second toggle arrives while the door moves, so the target must stay false.
                Check(!data.GetBool(target, true), "Караван owner rejects a second toggle while door " + index.ToString() + " is moving");

                // A crew member standing in the doorway keeps the door from finishing its close.
                Position(boat.transform.TransformPoint(new Vector3(0f, deck.max.y + 0.4175f, localDoor.z)), boat.transform.rotation);
                yield return new WaitForSeconds(0.7f);
                Check(!data.GetBool(target, true) && !leaf.enabled && data.GetFloat(phaseKey, -1f) > 0.001f &&
                    data.GetFloat(phaseKey, 1f) < 0.05f,
                    "Караван door " + index.ToString() + " waits without solid collision when a crew member occupies its closing endpoint");

                Position(boat.transform.TransformPoint(inside), boat.transform.rotation);
                yield return new WaitForSeconds(0.3f);
                // A point 1.25 m above the deck in the doorway. For a closed door, the leaf's
                // closest point to it must be within 2 cm, so the collider covers the opening.
                Vector3 doorway = boat.transform.TransformPoint(new Vector3(0f, deck.max.y + 1.25f, localDoor.z));
                Check(leaf.enabled && Quaternion.Angle(door.localRotation, Quaternion.identity) < 0.5f &&
                    Vector3.Distance(leaf.ClosestPoint(doorway), doorway) < 0.02f && data.GetFloat(phaseKey, -1f) < 0.001f,
                    "Караван closed door " + index.ToString() + " physically blocks its doorway and saves its final phase");

                // Once closed, ordinary crew contact next to the door does not reopen it.
                Position(boat.transform.TransformPoint(new Vector3(0f, deck.max.y + 0.4175f,
                    localDoor.z + (index == 0 ? 0.4f : -0.4f))), boat.transform.rotation);
                yield return new WaitForSeconds(0.25f);
                Check(!data.GetBool(target, true) && data.GetFloat(phaseKey, -1f) < 0.001f && leaf.enabled &&
                    Quaternion.Angle(door.localRotation, Quaternion.identity) < 0.5f,
                    "Караван settled closed door " + index.ToString() + " keeps its solid collision during ordinary crew contact without a use request");

                // Final state survives an explicit ZDO-driven local controller restore.
                GameAccess.Read<float[]>(moving, "doorPhase")[index] = 1f;
                GameAccess.Write(moving, "loaded", false); GameAccess.Call(moving, "Update");
                Check(!data.GetBool(target, true) && Quaternion.Angle(door.localRotation, Quaternion.identity) < 0.5f,
                    "Караван door " + index.ToString() + " restores the saved closed pose rather than a local-only state");

                Position(boat.transform.TransformPoint(inside), boat.transform.rotation);
                moving.Request(player, index + 1);
                yield return new WaitForSeconds(0.85f);
                // After 0.85 s the door must be open at +105 degrees (bow) or -105 degrees (aft)
                // within 0.5, with the leaf more than 0.25 m clear of the doorway point.
                Check(data.GetBool(target, false) && leaf.enabled && Mathf.Abs(Mathf.DeltaAngle(0f, door.localEulerAngles.y) -
                    (index == 0 ? 105f : -105f)) < 0.5f &&
                    Vector3.Distance(leaf.ClosestPoint(doorway), doorway) > 0.25f,
                    "Караван open door " + index.ToString() + " and its collider rotate clear of the walkable doorway");

                // A remote request cannot close the door through a crew member standing in it.
                Position(leaf.bounds.center - Vector3.up * 0.9f, boat.transform.rotation);
                view.InvokeRPC("MA_CaravanMoving", index + 1);
                Check(data.GetBool(target, false), "Караван owner refuses to close door " + index.ToString() + " through a crew member");
            }
            // The player is left at the handle spot when the door loop ends.
            Position(boat.transform.TransformPoint(handleStanding), boat.transform.rotation);
        }

        /// <summary>
        /// Each captured environment value is restored only once, because its flag is cleared
        /// afterwards. The player is restored (position, food, then health, verified within 0.01,
        /// then god and ghost modes) before the baseline ships. Each surviving temporary ship is
        /// destroyed through its valid network view, or locally otherwise. Clearing `player` makes
        /// OnDestroy skip a second Cleanup.
        /// </summary>
        private void Cleanup()
        {
            if (windCaptured && EnvMan.instance)
            {
                EnvMan.instance.m_debugWind = originalDebugWind;
                EnvMan.instance.m_debugWindAngle = originalWindAngle;
                EnvMan.instance.m_debugWindIntensity = originalWindIntensity;
                windCaptured = false;
            }
            if (dayCaptured && EnvMan.instance)
            {
                EnvMan.instance.m_debugTimeOfDay = originalDebugDay; EnvMan.instance.m_debugTime = originalDebugTime;
                dayCaptured = false;
            }
            // Closes the currently active bunker, if there is one, before the ships are removed.
            if (AirshipBunker.Active)
            {
                AirshipBunker.Active.Close();
            }
            if (player)
            {
                // Stops any doodad control, such as steering, before the player is moved back to
                // the restore position.
                player.StopDoodadControl();
                Position(RestorePosition(), RestoreRotation());
                RestoreQaFoodSnapshot();
                // Health is set after the food snapshot is restored, and the check confirms it
                // matches the original.
                player.SetHealth(originalHealth);
                Check(Mathf.Abs(player.GetHealth() - originalHealth) < 0.01f,
                    "QA cleanup restores exact original health immediately after native food restoration");
                player.SetGodMode(originalGod); player.SetGhostMode(originalGhost);
            }
            RestoreQaBaselineShips();
            foreach (GameObject boat in temporary)
            {
                if (boat)
                {
                    ZNetView view = boat.GetComponent<ZNetView>();
                    if (view && view.IsValid()) { view.Destroy(); } else { Destroy(boat); }
                }
            }
            temporary.Clear(); player = null;
        }

        /// <summary>
        /// Cleanup runs only if the checks started and a player is still held. The `finally`
        /// restores the baseline ships even if Cleanup throws, so after a full Cleanup they are
        /// restored twice.
        /// </summary>
        private void OnDestroy()
        {
            try
            {
                if (started && player) { Cleanup(); }
            }
            finally
            {
                RestoreQaBaselineShips();
            }
        }
    }
}
