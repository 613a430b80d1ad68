/*
 * Drives the game end to end and checks each airship build rule from the outside. A test starts
 * the game with Host.Start, equips the hammer with an airship piece, places forges and box
 * colliders, then reads the placement status, the ghost's tint, the forge requirement card and the
 * message output. Placed ships are told apart from the ghost because only placed ones have a valid
 * ZNetView. The diagnostics test writes the config file, then reloads every listed assembly in a
 * separate AssemblyLoadContext. There it runs DeniedPlacements by reflection, so the plug-in reads
 * the flag at its own start.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using TMPro;
using UnityEngine;
using ValheimAirships;
using Xunit;
using Object = UnityEngine.Object;

namespace Airships.Tests
{
    /// <summary>Building an airship with the hammer: its ghost, the placement rules, the requirement card, old saves and the placement diagnostics.</summary>
    public class BuildTests
    {
        /// <summary>
        /// Cached once, because Tinted looks up this id for every renderer of the ghost.
        /// </summary>
        private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
        /// <summary>
        /// Shared aim point on the ground ahead of the player, who stands at the origin at height
        /// 32. DeniedPlacements's expected ray text "terrain at (0.00, 32.00, 12.00)" is this same
        /// point.
        /// </summary>
        private static readonly Vector3 Aim = new Vector3(0f, 32f, 12f);

        /// <summary>
        /// A level 2 forge at (-4, 32, -2) stands about 4.5 units from the player, which is in
        /// build range.
        /// </summary>
        [Fact]
        public void SkitaletsIsPlacedBesideALevelTwoForgeOnceThePlayerHasTheResources()
        {
            Player player = Host.Start();
            Forge(new Vector3(-4f, 32f, -2f), 2);
            Host.Hammer("MA_Skitalets");
            Host.Stand(new Vector3(0f, 32f, 0f), Aim);
            EngineHost.Frames(2);

            // The ghost is the authored model, not networked; with the resources missing the spot
            // stays valid and only the tint says so.
            GameObject ghost = AirshipBuildRules.Ghost(player);
            Assert.False(ghost.GetComponent<ZNetView>().IsValid());
            Assert.NotNull(ghost.GetComponentInChildren<AirshipVisualRig>());
            Assert.Equal(Player.PlacementStatus.Valid, player.GetPlacementStatus());
            Assert.True(Tinted(ghost));
            // Lack of resources does not change the forge card, which stays white at "2/2". Only
            // the tint and the refused click show what is missing.
            Assert.Equal(("2/2", Color.white), ForgeCard(player));
            Host.Click(Aim);
            Assert.Contains("[Message Center] Missing requirements", Host.Output);
            Assert.Empty(Placed());

            GiveRecipe(player.GetSelectedPiece());
            EngineHost.Frames(15);
            Assert.False(Tinted(ghost));
            Host.Click(Aim);
            // GiveRecipe handed over exactly the recipe's amounts, so after this placement every
            // resource count must be back to zero.
            SkitaletsController ship = Assert.Single(Placed());
            ZDO zdo = Host.Data(ship);
            Assert.Equal("MA_Skitalets".GetStableHashCode(), zdo.GetPrefab());
            Assert.Equal(player.GetPlayerID(), ship.GetComponent<Piece>().GetCreator());
            Assert.Equal(Aim.z, ship.transform.position.z, 0.1f);
            Assert.All(player.GetSelectedPiece().m_resources, r => Assert.Equal(0, player.GetInventory().CountItems(r.m_resItem.m_itemData.m_shared.m_name)));
        }

        /// <summary>
        /// The card reads "found/needed" and turns red while the level found is below the one
        /// needed.
        /// </summary>
        [Fact]
        public void WithoutAForgeOfTheShipsLevelInBuildRangeTheGhostIsRefusedAndTheCardShowsTheLevelFound()
        {
            Player player = Host.Start();
            Host.Hammer("MA_Skitalets");
            GiveRecipe(player.GetSelectedPiece());
            Host.Stand(new Vector3(0f, 32f, 0f), Aim);
            EngineHost.Frames(15);
            Assert.Equal(Player.PlacementStatus.Invalid, player.GetPlacementStatus());
            Assert.True(Tinted(AirshipBuildRules.Ghost(player)));
            Assert.Equal(("0/2", Color.red), ForgeCard(player));
            Host.Click(Aim);
            Assert.Contains("[Message Center] Build within range of a level 2 forge.", Host.Output);

            // A level-1 forge in range counts as level 1; a level-3 forge out of range not at all.
            CraftingStation forge = Forge(new Vector3(-4f, 32f, -2f), 1);
            // At (-21, 32, 0) this forge is 21 units away, which is out of range. The card
            // therefore reads 1/2 from the nearer level 1 forge, not 3/2.
            Forge(new Vector3(-21f, 32f, 0f), 3);
            EngineHost.Frames(2);
            Assert.Equal(("1/2", Color.red), ForgeCard(player));
            Assert.Equal(Player.PlacementStatus.Invalid, player.GetPlacementStatus());
            Host.Click(Aim);
            // Splitting on the message and subtracting one counts its occurrences. Both refused
            // clicks must have posted it, which gives 2.
            Assert.Equal(2, Host.Output.Split("Build within range of a level 2 forge.").Length - 1);
            Assert.Empty(Placed());

            // Raising the level of the existing forge in place, with no new object, must be enough
            // to flip the card and the status within a couple of frames.
            forge.m_level = 2;
            EngineHost.Frames(2);
            Assert.Equal(("2/2", Color.white), ForgeCard(player));
            Assert.Equal(Player.PlacementStatus.Valid, player.GetPlacementStatus());
            Assert.False(Tinted(AirshipBuildRules.Ghost(player)));
        }

        /// <summary>
        /// All three cases share the same forge and resources, so any refusal comes from the space
        /// or the surface alone.
        /// </summary>
        [Fact]
        public void TheKeelNeedsTheGroundOrTheWaterUnderItAndTheDeckRoomAboveIt()
        {
            Player player = Host.Start();
            Forge(new Vector3(-4f, 32f, -2f), 2);
            Host.Hammer("MA_Skitalets");
            GiveRecipe(player.GetSelectedPiece());
            Host.Stand(new Vector3(0f, 32f, 0f), Aim);

            // Under an overhang: the game's own need-space refusal.
            GameObject roof = Solid("overhang", Aim + Vector3.up * 6f, new Vector3(6f, 0.5f, 6f));
            EngineHost.Frames(15);
            Assert.Equal(Player.PlacementStatus.MoreSpace, player.GetPlacementStatus());
            Assert.True(Tinted(AirshipBuildRules.Ghost(player)));
            Host.Click(Aim);
            Assert.Contains("[Message Center] Needs more space", Host.Output);
            Object.Destroy(roof);

            // Aimed at a cliff face, the ghost hangs in the air beside it.
            GameObject cliff = Solid("cliff", new Vector3(0f, 38f, 14f), new Vector3(20f, 12f, 1f));
            // The cliff is centred at z 14 with a depth of 1, so its near face is at z 13.5. Its
            // height runs from 32 to 44, so the aim lands on the face at height 40.
            Host.Click(new Vector3(0f, 40f, 13.5f));
            Assert.Equal(Player.PlacementStatus.Invalid, player.GetPlacementStatus());
            Assert.True(Keel(AirshipBuildRules.Ghost(player)).y > 38f);
            Assert.Contains("[Message Center] Place the airship on solid ground, a platform, or the water surface.", Host.Output);
            Assert.Empty(Placed());
            Object.Destroy(cliff);

            // Over open water the ghost floats on the surface, not on the sea bed.
            GameHost.MarkWater(new Vector2(-30f, 4f), new Vector2(30f, 60f));
            Vector3 sea = new Vector3(0f, ZoneSystem.instance.m_waterLevel, 20f);
            Host.Aim(sea);
            EngineHost.Frames(2);
            Assert.Equal(Player.PlacementStatus.Valid, player.GetPlacementStatus());
            // Keel height equal to the sea level shows the ghost rests on the surface, not on the
            // sea bed below it.
            Assert.Equal(sea.y, Keel(AirshipBuildRules.Ghost(player)).y, 0.05f);
            Host.Click(sea);
            Assert.Single(Placed());
        }

        [Fact]
        public void CaravanGhostStaysCentredOnTheAimNeedsALevelThreeForgeAndUnfoldsItsLadderOncePlaced()
        {
            Player player = Host.Start();
            // Host.LoadLog holds the plug-in's start-up output. This warning would mean the
            // Caravan's ghost centring could not be set up.
            Assert.DoesNotContain("Caravan placement: the native collider offset was not found", Host.LoadLog);
            // The forge stands by the player, outside the Caravan's clearance box.
            CraftingStation forge = Forge(new Vector3(-3f, 32f, -3f), 2);
            Host.Hammer("MA_Caravan");
            GiveRecipe(player.GetSelectedPiece());
            Vector3 aim = new Vector3(0f, 32f, 25f);
            Host.Stand(new Vector3(0f, 32f, 0f), aim);
            Host.Click(aim);
            // The keel point must meet the aim even on a refused click, because the ghost keeps
            // following the aim.
            Assert.True(Vector3.Distance(aim, Keel(AirshipBuildRules.Ghost(player))) < 0.01f);
            Assert.Contains("[Message Center] Build within range of a level 3 forge.", Host.Output);
            Assert.Equal(("2/3", Color.red), ForgeCard(player));

            // On a wall's face the hull's keel, not the float box's nearest side, meets the aim.
            GameObject wall = Solid("wall", new Vector3(0f, 38f, 30f), new Vector3(20f, 12f, 1f));
            Vector3 onWall = new Vector3(0f, 40f, 29.5f);
            Host.Aim(onWall);
            EngineHost.Frames(2);
            Assert.True(Vector3.Distance(onWall, Keel(AirshipBuildRules.Ghost(player))) < 0.01f);
            Object.Destroy(wall);

            forge.m_level = 3;
            Host.Click(aim);
            SkitaletsController caravan = Assert.Single(Placed());
            Assert.Same(AirshipDefinition.Caravan, AirshipDefinition.For(caravan.gameObject));
            // Placed by a player, it starts with the ladder folded and lets it down.
            ZDO zdo = Host.Data(caravan);
            // The -1 default tells a missing key apart from a real phase. Right after placement
            // the phase is above 0.9, meaning folded, and after 4 seconds it has reached 0.
            Assert.True(zdo.GetFloat("ma_v4_ladder_phase", -1f) > 0.9f);
            EngineHost.Run(4f);
            Assert.Equal(0f, zdo.GetFloat("ma_v4_ladder_phase", -1f));
        }

        [Fact]
        public void ASavedSokolLoadsAsACaravanWithItsOldRefundList()
        {
            Host.Start();
            // The prefab is spawned under the old name, then Reload gives back a fresh object
            // built from the same saved data.
            GameObject saved = Object.Instantiate(ZNetScene.instance.GetPrefab("MA_Sokol"), new Vector3(0f, 37f, 25f), Quaternion.identity);
            EngineHost.Frames(5);
            GameObject loaded = GameHost.Reload(saved);
            EngineHost.Frames(5);
            Assert.Equal("MA_Sokol".GetStableHashCode(), Host.Data(loaded).GetPrefab());
            Assert.Same(AirshipDefinition.Caravan, AirshipDefinition.For(loaded));
            Assert.NotNull(loaded.GetComponentInChildren<AirshipCrane>());
            // Only requirements marked m_recover are listed, as "name:amount" in the prefab's
            // order. The order of this array matters to Assert.Equal.
            Assert.Equal(new[] { "FineWood:80", "ElderBark:60", "Iron:30", "DeerHide:40", "Silver:40", "WolfPelt:12", "FreezeGland:10", "SurtlingCore:10" },
                loaded.GetComponent<Piece>().m_resources.Where(r => r.m_recover).Select(r => r.m_resItem.name + ":" + r.m_amount));
        }

        /// <summary>
        /// The diagnostics flag is read when the plug-in starts, so the game is started again with
        /// it set in the config file: the mod and the stand-ins are loaded afresh in a load context
        /// of their own, and DeniedPlacements plays there.
        /// </summary>
        [Fact]
        public void WithPlacementDiagnosticsOnARefusedPlacementIsLogged()
        {
            // Without the flag the refusals log nothing of it.
            string plain = DeniedPlacements();
            Assert.Contains("[Message Center] Build within range of a level 2 forge.", plain);
            Assert.DoesNotContain("AIRSHIP PLACEMENT", plain);

            // The config text is kept so the finally block can write it back, and later tests
            // start without the flag.
            string config = Host.ConfigFile, kept = File.ReadAllText(config);
            TextWriter console = System.Console.Out;
            string output;
            File.WriteAllText(config, "[Diagnostics]\nPlacement = true\n");
            try
            {
                // The same test assembly is loaded into Restart, so its types, including Host, are
                // separate copies with their own static state.
                Assembly tests = new Restart().LoadFromAssemblyPath(typeof(BuildTests).Assembly.Location);
                // Only DeniedPlacements's returned output is compared. The running copies never
                // see the restarted game's objects.
                output = (string)tests.GetType(typeof(BuildTests).FullName).GetMethod(nameof(DeniedPlacements)).Invoke(null, null);
            }
            finally
            {
                // Console.Out is put back even when the invoke throws, so later output goes to the
                // original writer again.
                System.Console.SetOut(console);
                File.WriteAllText(config, kept);
            }
            Assert.DoesNotContain("Airship placement diagnostic: the native Invalid branches changed", output);
            Assert.Contains("AIRSHIP PLACEMENT PATCH OWNERS: HaveRequirements=selrelia.valheimairships;", output);
            Assert.Contains("AIRSHIP PLACEMENT DENIED: prefab=MA_Skitalets; check=Forge; debugFly=False; noPlacementCost=False; localAdminOrHost=True; "
                + "gameStatus=Valid; finalStatus=Invalid; ray=terrain at (0.00, 32.00, 12.00); water=False; forge=0/2", output);
            Assert.Contains("AIRSHIP PLACEMENT DENIED: prefab=MA_Skitalets; check=Clearance;", output);
            Assert.Contains("finalStatus=MoreSpace; ray=terrain at (0.00, 32.00, 12.00); water=False; obstruction=overhang/static_solid", output);
            Assert.Contains("AIRSHIP PLACEMENT DENIED: prefab=MA_Skitalets; check=TestGhostClipping;", output);
        }

        /// <summary>Played in the restarted game: placing with no forge, under an overhang, and into a rock.</summary>
        public static string DeniedPlacements()
        {
            Player player = Host.Start();
            Host.Hammer("MA_Skitalets");
            GiveRecipe(player.GetSelectedPiece());
            Host.Stand(new Vector3(0f, 32f, 0f), Aim);
            Host.Click(Aim);
            // The forge comes after the first click, so the first denial is check=Forge. The
            // overhang and the rock then each add one more denial.
            Forge(new Vector3(-4f, 32f, -2f), 2);
            GameObject roof = Solid("overhang", Aim + Vector3.up * 6f, new Vector3(6f, 0.5f, 6f));
            Host.Click(Aim);
            Object.Destroy(roof);
            // The 2-unit box centred 1.5 units beside the aim and 0.5 units up spans x 0.5..2.5, y
            // 32..34 and z 11..13. It overlaps the ghost, which gives the TestGhostClipping
            // denial.
            GameObject rock = Solid("rock", Aim + new Vector3(1.5f, 0.5f, 0f), Vector3.one * 2f);
            Host.Click(Aim);
            Object.Destroy(rock);
            // Object.Destroy only takes effect at the end of a frame, so one frame passes before
            // the output is read.
            EngineHost.Frame();
            return Host.Output;
        }

        /// <summary>Loads the mod, the stand-ins and these tests again, apart from the running ones; Harmony and the rest are shared.</summary>
        private sealed class Restart : AssemblyLoadContext
        {
            /// <summary>
            /// Names are compared with AssemblyName.Name, without version or extension. Each one is
            /// loaded from the test output folder.
            /// </summary>
            private static readonly string[] Own = { "UnityEngine", "assembly_valheim", "BepInEx", "Jotunn", "Airships.Core", "ValheimAirships", "Airships.Tests" };

            /// <summary>
            /// Returning null hands the name to the default context, which is how unlisted
            /// assemblies such as Harmony stay shared with the running tests.
            /// </summary>
            protected override Assembly Load(AssemblyName name) =>
                Array.IndexOf(Own, name.Name) >= 0 ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll")) : null;
        }

        private static CraftingStation Forge(Vector3 at, int level)
        {
            CraftingStation forge = Object.Instantiate(ZNetScene.instance.GetPrefab("forge"), at, Quaternion.identity).GetComponent<CraftingStation>();
            forge.m_level = level;
            return forge;
        }

        private static GameObject Solid(string name, Vector3 center, Vector3 size)
        {
            // static_solid is one of the layers the game's own ray masks include. The box
            // therefore both blocks placement and shows as "name/static_solid" in the obstruction
            // text.
            GameObject solid = new GameObject(name) { layer = LayerMask.NameToLayer("static_solid") };
            solid.transform.position = center;
            solid.AddComponent<BoxCollider>().size = size;
            return solid;
        }

        private static void GiveRecipe(Piece piece)
        {
            // Each requirement is given by its item prefab name in the recipe amount, for example
            // FineWood 80, so the player holds exactly one build's worth.
            foreach (Piece.Requirement requirement in piece.m_resources) Host.Give(requirement.m_resItem.name, requirement.m_amount);
        }

        /// <summary>The airships placed in the world (the ghost is not networked).</summary>
        private static SkitaletsController[] Placed() =>
            Object.FindObjectsOfType<SkitaletsController>().Where(ship => ship.GetComponent<ZNetView>().IsValid()).ToArray();

        /// <summary>Whether every renderer of the ghost is drawn red.</summary>
        private static bool Tinted(GameObject ghost) => ghost.GetComponentsInChildren<Renderer>().All(renderer =>
        {
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block);
            // Exact equality with red, so any other tint, or no block colour set, counts as not
            // tinted. All() on a ghost with no renderers returns true.
            return block.GetColor(BaseColor) == Color.red;
        });

        /// <summary>The requirement card after the resources' cards: the forge level in range against the one needed.</summary>
        private static (string, Color) ForgeCard(Player player)
        {
            // Cards are indexed in resource order, so index Length is the first card after them.
            // For a two-resource recipe that is card 2.
            GameObject card = Hud.instance.m_requirementItems[player.GetSelectedPiece().m_resources.Length];
            Assert.True(card.activeSelf);
            TMP_Text text = card.transform.Find("res_amount").GetComponent<TMP_Text>();
            return (text.text, text.color);
        }

        /// <summary>
        /// The bottom centre of the hull bounds, turned into world space. This keel point is what
        /// the tests compare against the aim or the sea level.
        /// </summary>
        private static Vector3 Keel(GameObject ghost)
        {
            Bounds hull = PrototypeVisuals.HullBounds(ghost.transform, ghost.GetComponent<Ship>().m_floatCollider);
            return ghost.transform.TransformPoint(new Vector3(hull.center.x, hull.min.y, hull.center.z));
        }
    }
}
