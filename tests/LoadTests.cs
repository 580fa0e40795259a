/*
 * Runs one whole plugin lifecycle in a single test. The first read of Host.Plugin loads the
 * plugin, and then translations, the pile sorter prefix and a config value are checked. An unload
 * leaves data loading with no added techs, and a reload logs the draw patch counts and brings back
 * all four techs.
 */
using System.Linq;
using CommonAPI.Systems.ModLocalization;
using HarmonyLib;
using Xunit;

namespace StackingEnhancement.Tests
{
    public class LoadTests
    {
        [Fact]
        public void LoadBindsSettingsRegistersAndPatchesAndDestroyUnhooksTheDataActions()
        {
            // This is read only for its side effect, so the plugin exists before anything below is
            // checked.
            _ = Host.Plugin;
            for (var stackLevel = 5; stackLevel <= 8; stackLevel++)
            {
                Assert.Equal($"Stacking Enhancement {stackLevel}", LocalizationModule.Translate($"StackingEnhancement.Tech.{stackLevel}.Name"));
                Assert.StartsWith("Improves", LocalizationModule.Translate($"StackingEnhancement.Tech.{stackLevel}.Description"));
                Assert.StartsWith("Logistics", LocalizationModule.Translate($"StackingEnhancement.Tech.{stackLevel}.Conclusion"));
            }

            // EnhancePileSorter is true only in the config file, and its patch is applied only when it is on.
            var sorterPatches = Harmony.GetPatchInfo(AccessTools.Method(typeof(InserterComponent), "InternalUpdate_Bidirectional"));
            // The owner filter allows prefixes from other owners but requires exactly one from
            // this plugin.
            Assert.Single(sorterPatches.Prefixes, patch => patch.owner == Plugin.ModGuid);
            Assert.True(Host.Plugin.Config.Bind("Rendering", "EnableCargoStackShader", false, "").Value);

            Host.Unload();
            Assert.Empty(Host.LoadGameData(Host.StationPilerTech(1607)));

            var log = Host.Load();
            Assert.Contains("CargoContainer.Draw patches: prefix=1, postfix=0, finalizer=0, transpiler=1", log);
            Assert.Equal(4, Host.LoadGameData(Host.StationPilerTech(1607)).Length);
        }
    }
}
