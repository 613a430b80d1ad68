/*
 * Starts the plugin through Host, then checks its load log, the two buildable hammer pieces
 * (localized names, recipes and the Caravan's station), the legacy prefab kept in the scene but
 * off the hammer, and the written config file.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Airships.Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginStartsAndRegistersBothAirshipsAndTheLegacyAlias()
        {
            // Every later assertion reads LoadLog or game singletons, so startup must come first.
            Host.Start();
            Assert.Contains("Valheim Airships loaded. Game API signatures verified.", Host.LoadLog);
            Assert.Contains("Registered Skitalets and Caravan with the legacy MA_Sokol alias for saved ships.", Host.LoadLog);
            PieceTable hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            // Single throws when the name is missing or appears twice, so a duplicate registration
            // also fails.
            Piece skitalets = hammer.m_pieces.Select(p => p.GetComponent<Piece>()).Single(p => p.name == "MA_Skitalets");
            Piece caravan = hammer.m_pieces.Select(p => p.GetComponent<Piece>()).Single(p => p.name == "MA_Caravan");
            Assert.Equal("Skitalets", Localization.instance.Localize(skitalets.m_name));
            Assert.Equal("Caravan", Localization.instance.Localize(caravan.m_name));
            Assert.Equal(new[] { "Wood:60", "ElderBark:80", "Iron:40", "DeerHide:30", "LeatherScraps:20", "SurtlingCore:6" }, Recipe(skitalets));
            Assert.Equal(new[] { "FineWood:80", "ElderBark:60", "Iron:30", "BlackMetal:40", "LinenThread:40", "LoxPelt:12", "SurtlingCore:10" }, Recipe(caravan));
            Assert.Equal("forge", caravan.m_craftingStation.name);
            Assert.DoesNotContain(hammer.m_pieces, p => p.name == "MA_Sokol");
            // The alias is found by its stable name hash in ZNetScene, although the hammer no
            // longer offers it.
            Piece legacy = ZNetScene.instance.GetPrefab("MA_Sokol".GetStableHashCode()).GetComponent<Piece>();
            Assert.Equal(new[] { "FineWood:80", "ElderBark:60", "Iron:30", "DeerHide:40", "Silver:40", "WolfPelt:12", "FreezeGland:10", "SurtlingCore:10" }, Recipe(legacy));
            Assert.True(legacy.m_resources.All(r => r.m_recover));
            Assert.Contains("BurnerKey = F8", System.IO.File.ReadAllText(Host.ConfigFile));
        }

        /// <summary>
        /// Writes each requirement as name and amount, so Wood with 60 becomes "Wood:60"; order
        /// matters in the array comparisons.
        /// </summary>
        private static string[] Recipe(Piece piece) => piece.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount).ToArray();
    }
}
