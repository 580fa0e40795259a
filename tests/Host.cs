using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using StackingEnhancement;
using UnityEngine;
using xiaoye97;
using Xunit;

// Harmony patches are process-wide: the plug-in is loaded once for the run and the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StackingEnhancement.Tests
{
    /// <summary>Does the host's part for the tests: loads the plug-in as the loader does and plays the game's steps.</summary>
    internal static class Host
    {
        public static readonly Shader GameCargoShader = new Shader { name = "VF Shaders/Batching/Cargo Instancing" };

        static Host()
        {
            Configs.builtin = new BuiltinConfig { cargoMat = new Material(GameCargoShader) };
            Load();
        }

        public static Plugin Plugin { get; private set; }

        /// <summary>Adds the plug-in with a config file that turns the pile sorter setting on; returns what it logged.</summary>
        public static string Load()
        {
            Directory.CreateDirectory(Path.Combine("BepInEx", "config"));
            File.WriteAllText(Path.Combine("BepInEx", "config", Plugin.ModGuid + ".cfg"), "[Gameplay]\nEnhancePileSorter = true\n");
            return CaptureConsole(() => Plugin = new GameObject().AddComponent<Plugin>());
        }

        /// <summary>Destroys the plug-in and removes its patches, so that a later Load starts afresh.</summary>
        public static void Unload()
        {
            UnityEngine.Object.Destroy(Plugin);
            new Harmony(Plugin.ModGuid).UnpatchAll(Plugin.ModGuid);
        }

        public static string CaptureConsole(Action action)
        {
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }

            return output.ToString();
        }

        /// <summary>The game's data load with the given techs; returns the techs added by the data actions.</summary>
        public static TechProto[] LoadGameData(params TechProto[] gameTechs)
        {
            LDB.techs = new TechProtoSet { dataArray = gameTechs };
            LDB.techs.OnAfterDeserialize();
            LDBTool.LoadData();
            return LDB.techs.dataArray.Skip(gameTechs.Length).ToArray();
        }

        public static TechProto StationPilerTech(int id) => new TechProto
        {
            ID = id,
            Published = true,
            Position = new Vector2(20f, 10f),
            IconPath = "Icons/Tech/" + id,
            IconTag = "tag" + id,
            UnlockFunctions = new[] { 29 },
            UnlockValues = new[] { 3.0 }
        };

        public static GameHistoryData StartGame(int stationPilerLevel)
        {
            GameMain.data = new GameData { history = new GameHistoryData { stationPilerLevel = stationPilerLevel } };
            return GameMain.history;
        }
    }
}
