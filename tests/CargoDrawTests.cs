/*
 * Tests what CargoContainer.Draw does with the plug-in loaded. With the EnableCargoStackShader
 * setting on, the cargo materials get the shader from the bundle file beside the plug-in's
 * assembly. With it off, the game's shader is put back and every stack above 4 is drawn as two
 * blocks, the pool growing first when they don't fit. Each test builds its container through
 * Container, and tests that turn the setting off turn it back on in finally, because the plug-in
 * and its config entry are shared by all tests, which run one at a time.
 */
using System.IO;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace StackingEnhancement.Tests
{
    public class CargoDrawTests
    {
        /// <summary>
        /// Bind returns the entry the plug-in already bound under this section and key, so setting
        /// Value here changes what the plug-in reads; the default given here is used only when no
        /// entry exists yet.
        /// </summary>
        private static BepInEx.Configuration.ConfigEntry<bool> ShaderSetting => Host.Plugin.Config.Bind("Rendering", "EnableCargoStackShader", true, "");

        private static CargoContainer Container(int capacity, params Cargo[] cargos)
        {
            var gameCargoShader = Host.GameCargoShader;
            // The shared built-in material is reset to the game's shader first, because a Draw
            // with the setting on replaces it.
            Configs.builtin.cargoMat.shader = gameCargoShader;
            // cursor is the count of cargos in use, and Draw uploads only the pool entries below
            // it.
            var container = new CargoContainer(capacity) { cursor = cargos.Length };
            cargos.CopyTo(container.cargoPool, 0);
            return container;
        }

        private static Cargo Drawn(CargoContainer container, int index) => (Cargo)container.computeBuffer.contents[index];

        [Fact]
        public void ShaderOnPutsTheBundlesShaderOnTheCargoMaterials()
        {
            var container = Container(4, new Cargo { item = 1, stack = 8 });
            container.Draw();

            Assert.Equal("VF Shaders/Batching/Cargo Instancing 8", Configs.builtin.cargoMat.shader.name);
            Assert.Same(Configs.builtin.cargoMat.shader, container.cargoMatInst.shader);
            // One instance of stack 8 is drawn, because with the shader on, stacks are not split.
            Assert.Equal((1u, (byte)8), (container.args[1], Drawn(container, 0).stack));
        }

        [Fact]
        public void ShaderOffDrawsTallStacksAsTwoBlocksAndPutsTheOriginalShaderBack()
        {
            var turned = new Quaternion(0.7071068f, 0f, 0f, 0.7071068f);
            var container = Container(
                8,
                new Cargo { item = 1, stack = 2 },
                new Cargo { item = 1, stack = 5, position = new Vector3(1f, 0f, 0f) },
                new Cargo { item = 0, stack = 8 },
                new Cargo { item = 1, stack = 8, position = new Vector3(2f, 0f, 0f), rotation = turned });
            // This first Draw, with the setting on, swaps in the bundle's shader, so the second
            // Draw shows that the shader is taken back out.
            container.Draw();
            try
            {
                ShaderSetting.Value = false;
                container.Draw();
            }
            finally
            {
                ShaderSetting.Value = true;
            }

            Assert.Same(Host.GameCargoShader, Configs.builtin.cargoMat.shader);
            Assert.Same(Host.GameCargoShader, container.cargoMatInst.shader);
            Assert.Equal(6u, container.args[1]);
            // Stacks of 5 and 8 split into a 4 and the rest, with the second block 0.4 up along
            // the cargo's own up axis. The 5 at x 1 gives a 1 at y 0.4. The 8 turned 90° about x
            // gives its second block at z 0.4. The item-0 cargo stays whole, so 4 cargos become 6.
            var expected = new (byte stack, float x, float y, float z)[] { (2, 0f, 0f, 0f), (4, 1f, 0f, 0f), (1, 1f, 0.4f, 0f), (8, 0f, 0f, 0f), (4, 2f, 0f, 0f), (4, 2f, 0f, 0.4f) };
            for (var index = 0; index < expected.Length; index++)
            {
                var cargo = Drawn(container, index);
                Assert.Equal(expected[index].stack, cargo.stack);
                Assert.Equal(expected[index].x, cargo.position.x, 4);
                Assert.Equal(expected[index].y, cargo.position.y, 4);
                Assert.Equal(expected[index].z, cargo.position.z, 4);
            }
        }

        [Fact]
        public void ThePoolGrowsBeforeTheUploadWhenTheExtraBlocksDoNotFit()
        {
            var container = Container(2, new Cargo { item = 1, stack = 8 }, new Cargo { item = 1, stack = 6 });
            try
            {
                ShaderSetting.Value = false;
                container.Draw();
            }
            finally
            {
                ShaderSetting.Value = true;
            }

            // The 8 and the 6 split into 4+4 and 4+2, which is four blocks for a capacity of 2, so
            // the pool reaches 4. The block at index 3 is the 2 left of the 6.
            Assert.Equal((4, 4u), (container.poolCapacity, container.args[1]));
            Assert.Equal((byte)2, Drawn(container, 3).stack);
        }

        [Fact]
        public void AMissingBundleWarnsKeepsTheOriginalShaderAndIsNotTriedAgain()
        {
            // This is the bundle file that the plug-in looks for beside its own assembly.
            var bundle = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "stacking-enhancement-shaders");
            // The plug-in is unloaded first, so that Load below builds a new one, which then finds
            // no bundle.
            Host.Unload();
            File.Move(bundle, bundle + ".away");
            try
            {
                Host.Load();
                var container = Container(4, new Cargo { item = 1, stack = 8 });
                // The first Draw tries the bundle and warns. After the file is back, the second
                // Draw logs nothing about the cargo shader, which shows that no second attempt is
                // made, and both materials keep the game's shader.
                Assert.Contains("Cargo shader bundle missing", Host.CaptureConsole(container.Draw));
                File.Move(bundle + ".away", bundle);
                Assert.DoesNotContain("cargo shader", Host.CaptureConsole(container.Draw));
                Assert.Same(Host.GameCargoShader, Configs.builtin.cargoMat.shader);
                Assert.Same(Host.GameCargoShader, container.cargoMatInst.shader);
            }
            finally
            {
                // The file is moved back here when an assertion failed before the test restored
                // it.
                if (File.Exists(bundle + ".away"))
                {
                    File.Move(bundle + ".away", bundle);
                }

                // Only a bundle that was loaded lets OnDestroy clear the attempt, so the other tests get it back here.
                typeof(Plugin).GetField("_cargoShaderLoadAttempted", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            }
        }
    }
}
