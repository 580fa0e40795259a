/*
 * Drives two window types through the same dynamic calls, so only member names matter, and reads
 * results back from the station rather than from the controls. A stored piler count of 0 means the
 * station follows the tech level, which locks and dims the slider. Any other count is fixed and
 * kept between 1 and the level. Edits are dropped while event_lock is set, when the count is 0, or
 * when the station id is 0 or not found.
 */
using System;
using Xunit;

namespace StackingEnhancement.Tests
{
    /// <summary>Each test runs in the station window and in the control panel inspector, through the game's handlers.</summary>
    public class StationWindowTests
    {
        /// <summary>
        /// Pool slot 0 stays null so station 1 sits at its own index. OnStationIdChange is called
        /// last, after transport and _stationId are set, so the controls refresh from station 1.
        /// </summary>
        private static dynamic OpenStation(Type windowType, int stationPilerLevel, int pilerCount)
        {
            Host.StartGame(stationPilerLevel);
            dynamic window = Activator.CreateInstance(windowType);
            window.transport = new PlanetTransport { stationPool = new[] { null, new StationComponent { id = 1, pilerCount = pilerCount } } };
            window._stationId = 1;
            window.OnStationIdChange();
            return window;
        }

        private static int PilerCount(dynamic window) => window.transport.stationPool[1].pilerCount;

        [Theory]
        [InlineData(typeof(UIStationWindow))]
        [InlineData(typeof(UIControlPanelStationInspector))]
        public void OpenDragAndClickSetTheStationsPilerCount(Type windowType)
        {
            var window = OpenStation(windowType, 6, 2);
            // A count of 2 at level 6 gives a slider maximum of 6, a value of 2, an editable
            // slider, a tech checkbox that is not enabled, the text "2" and a fill at half alpha.
            Assert.Equal((6f, 2f, true, false, "2"), ((float)window.minPilerSlider.maxValue, (float)window.minPilerSlider.value, (bool)window.minPilerSlider.interactable, (bool)window.techPilerCheck.enabled, (string)window.minPilerValue.text));
            Assert.Equal(0.5f, (float)window.minPilerSliderFillImage.color.a);

            // The value 3.4 is stored as a count of 3.
            window.OnMinPilerValueChange(3.4f);
            Assert.Equal((3, "3"), (PilerCount(window), (string)window.minPilerValue.text));

            // The first click switches the station to following the level, and the second click
            // stores the current level 6 as a fixed count.
            window.OnTechPilerClick();
            Assert.Equal(0, PilerCount(window));
            Assert.Equal((6f, false, true, "6"), ((float)window.minPilerSlider.value, (bool)window.minPilerSlider.interactable, (bool)window.techPilerCheck.enabled, (string)window.minPilerValue.text));
            Assert.Equal(0.1f, (float)window.minPilerSlider.colors.normalColor.a);
            Assert.False((bool)window.event_lock);

            window.OnTechPilerClick();
            Assert.Equal(6, PilerCount(window));
        }

        [Theory]
        [InlineData(typeof(UIStationWindow))]
        [InlineData(typeof(UIControlPanelStationInspector))]
        public void CountsAreClampedAndOnlyAFixedLiveUnlockedStationIsEdited(Type windowType)
        {
            // Opening with a stored 8 above level 6 already lowers the count to 6.
            var window = OpenStation(windowType, 6, 8);
            Assert.Equal(6, PilerCount(window));
            window.OnMinPilerValueChange(9f);
            Assert.Equal(6, PilerCount(window));
            window.OnMinPilerValueChange(0f);
            Assert.Equal(1, PilerCount(window));

            window.event_lock = true;
            window.OnMinPilerValueChange(4f);
            window.OnTechPilerClick();
            Assert.Equal(1, PilerCount(window));
            Assert.True((bool)window.event_lock);

            window = OpenStation(windowType, 6, 0);
            window.OnMinPilerValueChange(4f);
            Assert.Equal(0, PilerCount(window));

            var station = window.transport.stationPool[1];
            station.id = 0;
            window.OnTechPilerClick();
            window.OnStationIdChange();
            Assert.Equal(0, (int)station.pilerCount);
            window._stationId = 2;
            window.OnTechPilerClick();
            Assert.Equal(0, (int)station.pilerCount);
        }
    }
}
