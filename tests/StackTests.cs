/*
 * Checks how the station piler level set by Host.StartGame sizes cargo stacks. The piler holds
 * items until it has a full stack, and the limit is clamped to 4 through 8. The pile sorter sends
 * one stack at the level without changing its stored setting.
 */
using Xunit;

namespace StackingEnhancement.Tests
{
    public class StackTests
    {
        [Fact]
        public void PilerSendsOutStacksOfTheStationPilerLevel()
        {
            Host.StartGame(6);
            var piler = new PilerComponent();
            // At level 6 the first five single items each return a stack of 0, and the sixth
            // releases all 6.
            for (var update = 1; update < 6; update++)
            {
                Assert.Equal(0, piler.InternalUpdate(new Cargo { item = 1101, stack = 1 }).stack);
            }

            Assert.Equal(6, piler.InternalUpdate(new Cargo { item = 1101, stack = 1 }).stack);
        }

        [Fact]
        public void PilerLimitIsClampedTo4Through8()
        {
            // With no game data the limit falls back to 4, level 1 is raised to 4, and level 9 is
            // cut to 8.
            GameMain.data = null;
            Assert.Equal(4, Plugin.GetMaxPilerStack());
            Host.StartGame(1);
            Assert.Equal(4, Plugin.GetMaxPilerStack());
            Host.StartGame(9);
            Assert.Equal(8f, Plugin.GetMaxPilerStackFloat());
        }

        [Fact]
        public void PileSorterOutputsTheLevelForOneUpdateAndKeepsItsSetting()
        {
            Host.StartGame(6);
            var sorter = new InserterComponent { stackOutput = 4, itemId = 1101, itemCount = 8 };
            Assert.Equal(6, sorter.InternalUpdate_Bidirectional().stack);
            Assert.Equal(4, sorter.stackOutput);
        }

        [Theory]
        [InlineData(7)]
        [InlineData(1)]
        public void PileSorterSetAboveTheLevelOrBelowTheDefaultCapKeepsItsOwn(byte stackOutput)
        {
            Host.StartGame(5);
            var sorter = new InserterComponent { stackOutput = stackOutput, itemId = 1101, itemCount = 8 };
            Assert.Equal(stackOutput, sorter.InternalUpdate_Bidirectional().stack);
        }
    }
}
