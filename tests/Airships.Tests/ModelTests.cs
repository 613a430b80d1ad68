using System.Linq;
using UnityEngine;
using ValheimAirships;
using Xunit;

namespace Airships.Tests
{
    /// <summary>The airships' visual model and its animation (J36).</summary>
    public class ModelTests
    {
        [Fact]
        public void SkitaletsBuildsItsModelAndAnimatesItFromTheHelm()
        {
            Host.Start();
            GameObject ship = Spawn("MA_Skitalets");
            AirshipVisualRig rig = ship.GetComponentInChildren<AirshipVisualRig>();
            Assert.Contains("Скиталец authored model ready", Host.Output);

            // The authored parts with their far LOD, in clones of the native Karve materials; the Karve's own sail is gone.
            LOD[] lods = rig.GetComponent<LODGroup>().GetLODs();
            Assert.Equal(new[] { 0.18f, 0.008f }, lods.Select(l => l.screenRelativeTransitionHeight));
            Assert.Equal(new[] { "MA_Static" }, lods[0].renderers.Select(r => r.name));
            Assert.Equal(new[] { "MA_LOD1_Static" }, lods[1].renderers.Select(r => r.name));
            Material karve = ZNetScene.instance.GetPrefab("Karve").transform.Find("hull").GetComponent<MeshRenderer>().sharedMaterial;
            Assert.Same(karve, rig.NativeHullMaterial);
            Material[] palette = rig.Envelope.GetComponent<MeshRenderer>().sharedMaterials;
            Assert.Equal(16, palette.Length);
            Assert.All(palette, m => Assert.Same(karve.shader, m.shader));
            Assert.False(ship.transform.Find("mast").gameObject.activeInHierarchy);
            Assert.False(ship.transform.Find("hull").GetComponent<MeshRenderer>().enabled);

            Host.TakeHelm(ship);
            Transform propeller = rig.Propellers[0];
            Light glowLight = rig.EngineLights[0];
            Material glow = rig.transform.Find("MA_Engine0/MA_Glow0").GetComponent<MeshRenderer>().sharedMaterials[11];

            // Dropping the anchor at rest: the winch pays out, the anchor and its rope go down to the eye, then come back.
            Vector3 stowed = rig.AnchorMesh.position;
            EngineHost.Tap(KeyCode.H);
            EngineHost.Frames(100);
            ZDO zdo = Host.Data(ship);
            Assert.True(zdo.GetBool("ma_anchor"));
            Vector3 eye = zdo.GetVec3("ma_anchor_point", Vector3.zero);
            float cable = zdo.GetFloat("ma_cable_length");
            Near(eye - Vector3.up * 0.22f, rig.AnchorMesh.position);
            Assert.True(rig.AnchorMesh.position.y < stowed.y - 0.3f);
            Near(eye, rig.Anchor.transform.position + rig.AnchorConnection.m_noConnectionWorldOffset);
            Assert.True(Quaternion.Angle(Quaternion.AngleAxis(cable * 360f, Vector3.right), rig.Winch.localRotation) < 0.5f);
            EngineHost.Tap(KeyCode.H);
            EngineHost.Frames(100);
            Assert.Equal(rig.Anchor.transform.position.y - 0.62f, rig.AnchorMesh.position.y, 0.0005f);
            Assert.True(Quaternion.Angle(Quaternion.identity, rig.Winch.localRotation) < 0.5f);

            // Burner on with coal in the bunker, lifted off (landed, it burns only to rise): the propeller idles at 240°/s
            // and the engine glows; full throttle spins it at 1440°/s.
            zdo.Set("ma_bunker_coal", 5);
            EngineHost.Tap(KeyCode.F8);
            EngineHost.Press(KeyCode.PageUp);
            EngineHost.Frames(50);
            EngineHost.Release(KeyCode.PageUp);
            EngineHost.Frames(10);
            Assert.Equal(240f * 0.02f, Spin(propeller), 2);
            Assert.Equal(0.2f, glowLight.intensity, 3);
            Assert.Equal(rig.GlowColor * 1.5f, glow.GetColor("_EmissionColor"));
            for (int step = 0; step < 4; step++) { EngineHost.Tap(KeyCode.W); EngineHost.Frames(2); }
            EngineHost.Frames(10);
            Assert.Equal(1440f * 0.02f, Spin(propeller), 2);
            Assert.Equal(0.65f, glowLight.intensity, 3);

            // Turning right swings the rudder and the wheel with the rudder's deflection.
            EngineHost.Press(KeyCode.D);
            EngineHost.Frames(40);
            EngineHost.Release(KeyCode.D);
            EngineHost.Frames(2);
            float steering = zdo.GetFloat("ma_steering");
            Assert.True(steering > 0.2f);
            Assert.Equal(Quaternion.Euler(0f, -steering * 25f, 0f), rig.Rudder.localRotation);
            Assert.Equal(rig.Rudder.localRotation, rig.LowerRudder.localRotation);
            Assert.Equal(Quaternion.Euler(0f, 0f, -steering * 110f), rig.Wheel.localRotation);

            // Burner off: the propeller stops and the glow goes out.
            EngineHost.Tap(KeyCode.F8);
            EngineHost.Frames(5);
            Assert.Equal(0f, Spin(propeller));
            Assert.Equal(0f, glowLight.intensity);
            Assert.Equal(0f, glow.GetColor("_EmissionColor").maxColorComponent);
        }

        [Fact]
        public void CaravanTakesItsDeckRiggingInteriorAndLampsFromTheirGeometryCodeAndTiltsItsElevators()
        {
            Host.Start();
            GameObject ship = Spawn("MA_Caravan");
            AirshipVisualRig rig = ship.GetComponentInChildren<AirshipVisualRig>();
            Transform model = rig.transform;

            // The deck less the animal well, the refitted rigging and the interior less the berth, near and far.
            Assert.Equal(new[] { "MA_AnimalWell_OutsideDeck_LOD0", "MA_AnimalWell_OutsideDeck_LOD1" }, Meshes(model, "Static"));
            Assert.Equal(new[] { "MA_AnimalWell_RefittedRigging_LOD0", "MA_AnimalWell_RefittedRigging_LOD1" }, Meshes(model, "Rigging"));
            Assert.Equal(new[] { "MA_Caravan_NoBerth_Interior_LOD0", "MA_Caravan_NoBerth_Interior_LOD1" }, Meshes(model, "Interior"));
            Assert.NotNull(model.GetComponent<AirshipAnimalWellGeometry>());
            Assert.Equal(2, rig.Envelope.GetComponents<CapsuleCollider>().Length);

            // The cabin glazing is a tinted copy of the native crystal window, casting no shadow; the rest keeps the palette.
            MeshRenderer glass = model.Find("MA_Cabin/MA_CabinGlass").GetComponent<MeshRenderer>();
            Material[] glazing = glass.sharedMaterials;
            Assert.Equal("MA_CaravanCabinGlass", glazing[15].name);
            Assert.Equal(0.26f, glazing[15].GetColor("_Color").a, 3);
            Assert.Equal(UnityEngine.Rendering.ShadowCastingMode.Off, glass.shadowCastingMode);
            Assert.Equal(rig.Envelope.GetComponent<MeshRenderer>().sharedMaterials.Take(15), glazing.Take(15));

            // Lamps on the eight deck tables and the two cabin lanterns.
            Assert.Equal(8, rig.DeckLights.Length);
            for (int i = 0; i < 8; i++)
            {
                Vector3 bulb = model.InverseTransformPoint(rig.DeckLights[i].transform.position), table = AirshipLampMount.CaravanDeckCenters[i];
                Assert.True(new Vector2(bulb.x - table.x, bulb.z - table.z).magnitude < 0.05f && bulb.y > table.y);
            }
            Assert.Equal(2, rig.CabinLights.Length);

            // At the helm: climbing tilts both elevators (opposite the small ship's sense) and the burner spins both propellers.
            Host.TakeHelm(ship);
            Host.Data(ship).Set("ma_bunker_coal", 5);
            EngineHost.Tap(KeyCode.F8);
            EngineHost.Press(KeyCode.PageUp);
            EngineHost.Frames(20);
            Assert.All(rig.Elevators, e => Assert.Equal(Quaternion.Euler(-20f, 0f, 0f), e.localRotation));
            Assert.All(rig.Propellers, p => Assert.Equal(240f * 0.02f, Spin(p), 2));
            EngineHost.Release(KeyCode.PageUp);
            EngineHost.Frames(20);
            Assert.All(rig.Elevators, e => Assert.Equal(Quaternion.identity, e.localRotation));
        }

        [Fact]
        public void BothShipsGetTheirAuthoredCollisionProxiesWithTheHatchesOnThem()
        {
            // The Skitalets: 80 convex proxies; its cargo hatch is the chest's proxy with a lid over its top, which the player's view finds.
            Player player = Host.Start();
            GameObject ship = Spawn("MA_Skitalets");
            Assert.Equal(80, ship.GetComponentsInChildren<MeshCollider>().Count(c => c.name.StartsWith("MA_COL_") && c.enabled && c.convex));
            Transform chest = ship.transform.Find("MA_COL_CargoChest_Body");
            Host.Stand(ship.transform.TransformPoint(new Vector3(0.6f, 1f, -0.5f)), chest.GetComponent<Collider>().bounds.center);
            EngineHost.Frame();
            Assert.NotNull(GameAccess.Read<GameObject>(player, "m_hovering").GetComponent<AirshipCargoHatch>());
            Assert.NotNull(chest.GetComponent<AirshipCargoHatch>());
            Bounds body = chest.GetComponent<Collider>().bounds, cover = ship.transform.Find("MA_CargoHatch").GetComponent<Collider>().bounds;
            Assert.True(cover.min.y < body.max.y && body.max.y < cover.max.y);
            Assert.InRange(cover.center.z, body.center.z - 0.005f, body.center.z + 0.005f);

            // The Caravan: its named boxes, less the two middle deck boxes the animal well replaces; the cargo hatch lies on
            // the cargo crate's box and the fuel hatch is the fuel crate's box, moved aft with its crate.
            ship = Spawn("MA_Caravan");
            Assert.Equal(27, ship.GetComponentsInChildren<MeshCollider>().Count(c => c.name.StartsWith("MA_COL_") && c.convex));
            Assert.False(ship.transform.Find("MA_COL_Deck_03").GetComponent<Collider>().enabled);
            Assert.False(ship.transform.Find("MA_COL_Deck_04").GetComponent<Collider>().enabled);
            Assert.True(ship.transform.Find("MA_COL_Deck_05").GetComponent<Collider>().enabled);
            Transform cargoCrate = ship.transform.Find("MA_COL_CargoCrate0"), fuelCrate = ship.transform.Find("MA_COL_CargoCrate1");
            Assert.NotNull(cargoCrate.GetComponent<AirshipCargoHatch>());
            Assert.NotNull(fuelCrate.GetComponent<AirshipFuelHatch>());
            Assert.Equal(-2.1f, fuelCrate.localPosition.z, 3);
            Bounds crate = cargoCrate.GetComponent<Collider>().bounds, lid = ship.transform.Find("MA_CargoHatch").GetComponent<Collider>().bounds;
            Assert.Equal(crate.max.y, lid.min.y, 2);
            Assert.Equal(crate.center.z, lid.center.z, 2);
        }

        [Fact]
        public void AModelThatCannotBeBuiltLeavesAFlyingShipWithTheModelWarning()
        {
            // The model's build stops where the game lacks the harpoon's rope (no seam reaches the embedded .vamesh lookup);
            // this is the same error path a missing model takes.
            Host.Start();
            ObjectDB.instance.m_StatusEffects.RemoveAll(effect => effect.name == "Harpooned");
            GameObject ship = Spawn("MA_Skitalets");
            Assert.Contains("Скиталец visuals unavailable; controls remain active.", Host.Output);
            Assert.Contains("type=Skitalets; role=local; owner=True; physicsReady=True; visualsReady=False", Host.Output);
            Assert.Null(ship.transform.Find("MA_PrototypeVisuals"));

            Host.TakeHelm(ship);
            Host.Data(ship).Set("ma_bunker_coal", 5);
            float start = ship.transform.position.y;
            EngineHost.Tap(KeyCode.F8);
            EngineHost.Press(KeyCode.PageUp);
            EngineHost.Frames(100);
            EngineHost.Release(KeyCode.PageUp);
            Assert.True(ship.transform.position.y > start + 0.5f);
            Assert.Contains(Object.FindObjectsOfType<TMPro.TextMeshProUGUI>(), text => text.text == "Ошибка модели — см. журнал");
            Assert.DoesNotContain("Airship flight disabled", Host.Output);
        }

        [Fact]
        public void PropellersTurnOnlyOnBurningFuelAndAtTheirEnginesHealth()
        {
            Host.Start();
            GameObject ship = Spawn("MA_Skitalets");
            AirshipVisualRig rig = ship.GetComponentInChildren<AirshipVisualRig>();
            ZDO zdo = Host.Data(ship);
            Host.TakeHelm(ship);

            // The burner lit with an empty bunker burns nothing: the propeller stays still and the engine dark.
            EngineHost.Tap(KeyCode.F8);
            EngineHost.Frames(10);
            Assert.True(zdo.GetBool("ma_burner"));
            Assert.Equal(0f, Spin(rig.Propellers[0]));
            Assert.Equal(0f, rig.EngineLights[0].intensity);

            // With coal, lifted off, an engine at half health idles at half speed and half light, its glow dimmed to match.
            zdo.Set("ma_bunker_coal", 5);
            zdo.Set("ma_engine_hp_1", (float)AirshipDefinition.For(ship).Spec.EngineHealth / 2f);
            EngineHost.Press(KeyCode.PageUp);
            EngineHost.Frames(10);
            EngineHost.Release(KeyCode.PageUp);
            Assert.Equal(120f * 0.02f, Spin(rig.Propellers[0]), 2);
            Assert.Equal(0.1f, rig.EngineLights[0].intensity, 3);
            Material glow = rig.transform.Find("MA_Engine0/MA_Glow0").GetComponent<MeshRenderer>().sharedMaterials[11];
            Assert.Equal(rig.GlowColor * 0.75f, glow.GetColor("_EmissionColor"));
            Assert.Equal(0.575f, glow.GetColor("_Color").r, 3);
        }

        [Fact]
        public void AReloadedShipShowsItsSeatedAnchorAtOnceWithoutWindingTheWinch()
        {
            Host.Start();
            GameObject ship = Spawn("MA_Skitalets");
            Host.TakeHelm(ship);
            EngineHost.Tap(KeyCode.H);
            EngineHost.Frames(100);
            EngineHost.Tap(KeyCode.Space);
            Vector3 eye = Host.Data(ship).GetVec3("ma_anchor_point", Vector3.zero);

            GameObject again = GameHost.Reload(ship);
            EngineHost.Frame();
            AirshipVisualRig rig = again.GetComponentInChildren<AirshipVisualRig>();
            Near(eye - Vector3.up * 0.22f, rig.AnchorMesh.position);
            Assert.Equal(Quaternion.identity, rig.Winch.localRotation);
            Near(eye, rig.Anchor.transform.position + rig.AnchorConnection.m_noConnectionWorldOffset);
        }

        private static GameObject Spawn(string prefab)
        {
            GameObject ship = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), new Vector3(20f, 33f, 20f), Quaternion.identity);
            EngineHost.Frames(20);
            return ship;
        }

        /// <summary>The meshes of a part's near and far nodes.</summary>
        private static string[] Meshes(Transform model, string part) => new[] { "MA_" + part, "MA_" + part + "/MA_LOD1_" + part }
            .Select(path => model.Find(path).GetComponent<MeshFilter>().sharedMesh.name).ToArray();

        private static void Near(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < 0.001f, $"expected {expected}, got {actual}");

        /// <summary>Degrees the part turns in one frame.</summary>
        private static float Spin(Transform part)
        {
            Quaternion before = part.localRotation;
            EngineHost.Frame();
            return Quaternion.Angle(before, part.localRotation);
        }
    }
}
