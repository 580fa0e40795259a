/*
 * Checks the four techs added at data load and how the game's new-game, research and save-import
 * paths treat them. Host.LoadGameData returns the added techs in chain order. The later tests feed
 * those techs through a fresh GameData and through the stream that Save builds.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace StackingEnhancement.Tests
{
    public class TechTests
    {
        [Fact]
        public void DataLoadChainsFourTechsAfterTheLastStationPilerTechAndCleansTheLinks()
        {
            // 1100 is both an explicit and an implicit prerequisite, and recipe 5 is listed twice;
            // the load cleans up both.
            var linkedTech = new TechProto { ID = 1200, PreTechs = new[] { 1100 }, PreTechsImplicit = new[] { 1100, 1101 }, UnlockRecipes = new[] { 5, 5, 6 } };
            // The unpublished 1700 must not become the anchor, so the chain starts after 1607
            // rather than after 1604 or 1700.
            var unpublished = Host.StationPilerTech(1700);
            unpublished.Published = false;
            var techs = Host.LoadGameData(Host.StationPilerTech(1604), Host.StationPilerTech(1607), unpublished, linkedTech);

            Assert.Equal(new[] { 9442, 9443, 9444, 9445 }, techs.Select(tech => tech.ID));
            // Research cost grows by 28800000 per tech, so each value is 115200000 + index *
            // 28800000.
            var hashes = new[] { 115200000L, 144000000L, 172800000L, 201600000L };
            for (var index = 0; index < 4; index++)
            {
                var tech = techs[index];
                Assert.Same(tech, LDB.techs.Select(tech.ID));
                Assert.Equal(index == 0 ? 1607 : techs[index - 1].ID, Assert.Single(tech.PreTechs));
                Assert.Equal((24f + index * 4f, 10f), (tech.Position.x, tech.Position.y));
                Assert.Equal(("Icons/Tech/1607", "tag1607"), (tech.IconPath, tech.IconTag));
                Assert.Equal((6006, 1, hashes[index]), (Assert.Single(tech.Items), Assert.Single(tech.ItemPoints), tech.HashNeeded));
                Assert.Equal((29, 1.0), (Assert.Single(tech.UnlockFunctions), Assert.Single(tech.UnlockValues)));
            }

            Assert.Equal(new[] { 1101 }, linkedTech.PreTechsImplicit);
            Assert.Equal(new[] { 5, 6 }, linkedTech.UnlockRecipes);
        }

        [Fact]
        public void TakenIdsMoveUpAndWithoutAStationPilerTechTheFallbackAnchorIsUsed()
        {
            // With 9443 and 9444 already used, free ids from 9442 upward are taken: 9442, then
            // 9445 to 9447.
            var techs = Host.LoadGameData(new TechProto { ID = 9443 }, new TechProto { ID = 9444 });

            Assert.Equal(new[] { 9442, 9445, 9446, 9447 }, techs.Select(tech => tech.ID));
            // With no station piler tech loaded, the chain still follows 1607 and takes the
            // fallback position and icon tag.
            Assert.Equal(1607, techs[0].PreTechs.Single());
            Assert.Equal((45f, 33f), (techs[0].Position.x, techs[0].Position.y));
            Assert.Equal(("Icons/Tech/1607", "ddzq"), (techs[0].IconPath, techs[0].IconTag));
        }

        [Fact]
        public void NewGameAndSaveGetTheTechStatesAndResearchRaisesTheStationPilerLevel()
        {
            var techs = Host.LoadGameData(Host.StationPilerTech(1607));
            GameMain.data = new GameData();
            GameMain.data.SetForNewGame();
            var history = GameMain.history;
            Assert.All(techs, tech => Assert.False(history.techStates[tech.ID].unlocked));

            // Unlocking the anchor alone leaves the limit at 4. Each added tech then raises the
            // level by one, reaching 8 after all four.
            history.UnlockTech(1607);
            Assert.Equal(4, Plugin.GetMaxPilerStack());
            foreach (var tech in techs)
            {
                history.UnlockTech(tech.ID);
                Assert.Equal(history.stationPilerLevel, Plugin.GetMaxPilerStack());
            }

            Assert.Equal(8, history.stationPilerLevel);

            // A level-1 save with only the third added tech unlocked imports as level 7, and techs
            // missing from the save still get states.
            GameMain.data.Import(Save(1, (techs[2].ID, true)));
            Assert.True(GameMain.history.techStates[techs[2].ID].unlocked);
            Assert.All(techs, tech => Assert.True(GameMain.history.techStates.ContainsKey(tech.ID)));
            Assert.Equal(7, GameMain.history.stationPilerLevel);
        }

        [Fact]
        public void LegacyTechsCountAndTheLevelIsNeverLowered()
        {
            var techs = Host.LoadGameData(Host.StationPilerTech(1607));
            var game = new GameData();

            // Both legacy ids 9446 and 9447 are unlocked, which raises a level-4 save to 6.
            game.Import(Save(4, (9447, true), (9446, true)));
            Assert.Equal(6, game.history.stationPilerLevel);

            // A save already at 8 with only the first tech unlocked keeps level 8, because the
            // level is never lowered.
            game.Import(Save(8, (techs[0].ID, true)));
            Assert.Equal(8, game.history.stationPilerLevel);
        }

        /// <summary>
        /// Writes the level, the state count, and then an id and a flag for each state, and rewinds
        /// so the import reads from the start.
        /// </summary>
        private static BinaryReader Save(int stationPilerLevel, params (int techId, bool unlocked)[] states)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write(stationPilerLevel);
            writer.Write(states.Length);
            foreach (var (techId, unlocked) in states)
            {
                writer.Write(techId);
                writer.Write(unlocked);
            }

            stream.Position = 0;
            return new BinaryReader(stream);
        }
    }
}
