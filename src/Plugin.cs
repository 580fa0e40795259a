/*
 * Adds four lab techs that raise the station piler level step by step from 5 to 8 layers, and
 * stretches cargo handling and rendering to match. RegisterProtos builds the tech chain before
 * LDBTool adds data. PostAddData then relinks the protos, seeds tech states and swaps the cargo
 * shader. Harmony patches seed tech states on new or loaded games and rework the station piler
 * slider. They also replace the piler's hard-coded 4-layer cap with the current level, split tall
 * stacks for drawing when the stack shader is off, and can raise pile sorter output for a single
 * update.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using CommonAPI;
using CommonAPI.Systems;
using CommonAPI.Systems.ModLocalization;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using xiaoye97;

namespace StackingEnhancement
{
    /// <summary>
    /// Plugin entry point; all state is static, so the Harmony patch classes nested below read and
    /// write the same fields as the loader code.
    /// </summary>
    [BepInPlugin(ModGuid, ModName, Version)]
    [BepInDependency(CommonAPI.CommonAPIPlugin.GUID, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("me.xiaoye97.plugin.Dyson.LDBTool", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("org.SampleAuthor.OrbitalRing", BepInDependency.DependencyFlags.SoftDependency)]
    [CommonAPISubmoduleDependency(nameof(LocalizationModule), nameof(ProtoRegistry))]
    public class Plugin : BaseUnityPlugin
    {
        public const string ModGuid = "com.sytetor.dsp.stackingenhancement";
        public const string ModName = "堆叠增强";
        public const string Version = "0.1.1";

        /// <summary>
        /// Vanilla stack cap. Every tech index i maps to stack level DefaultPilerStack + i + 1, so
        /// indices 0..3 mean 5..8 layers.
        /// </summary>
        private const int DefaultPilerStack = 4;
        private const int MaxPilerStack = 8;
        /// <summary>
        /// Height by which the upper part of a split stack is lifted along the cargo's own up axis,
        /// so it sits on top of the lower 4-layer block.
        /// </summary>
        private const float TallCargoUpperBlockOffset = 0.4f;
        private const string ShaderBundleFileName = "stacking-enhancement-shaders";
        private const string CargoShaderAssetPath = "Assets/CargoInstancing8.shader";
        private const string CargoShaderName = "VF Shaders/Batching/Cargo Instancing 8";
        private const int FunctionStationPilerLevel = 29;
        private const int ItemUniverseMatrix = 6006;
        private const int FallbackPreTechLogisticsPiler = 1607;
        private const string FallbackTechIconPath = "Icons/Tech/1607";
        /// <summary>
        /// Preferred ids for the four new techs; ResolveFreeTechIds moves each one past any id
        /// already taken.
        /// </summary>
        private static readonly int[] DefaultTechIds = { 9442, 9443, 9444, 9445 };
        /// <summary>
        /// Also read when syncing the station level, with the same index-to-level mapping as the
        /// new techs, so index 2 unlocked means 7 layers.
        /// </summary>
        private static readonly int[] LegacyStationStackTechIds = { 9446, 9447, 9448, 9449 };

        private static ManualLogSource _logger;
        /// <summary>
        /// Cloned so that replacing or editing the live id list never touches DefaultTechIds.
        /// </summary>
        private static int[] _techIds = (int[])DefaultTechIds.Clone();
        /// <summary>
        /// Prerequisite of the first new tech and the origin for placing all four in the tech tree.
        /// </summary>
        private static int _stationAnchorTechId = FallbackPreTechLogisticsPiler;
        private static AssetBundle _shaderBundle;
        private static Shader _cargoShader;
        private static Shader _originalCargoShader;
        /// <summary>
        /// Set on the first load attempt so a missing or broken bundle is not searched for again on
        /// every draw.
        /// </summary>
        private static bool _cargoShaderLoadAttempted;
        private static bool _cargoShaderAppliedLogged;
        /// <summary>
        /// The two Disabled flags turn off the shader swap or the stack split after an exception or
        /// an undersized buffer, for as long as the plugin stays loaded.
        /// </summary>
        private static bool _cargoShaderDrawPatchDisabled;
        private static bool _cargoStackRenderPatchDisabled;
        /// <summary>
        /// Shared scratch array for split cargo before upload; it grows and is never shrunk.
        /// </summary>
        private static Cargo[] _cargoRenderBuffer = new Cargo[128];
        /// <summary>
        /// Entry count written by the last upload. DrawPrefix resets it to 0, and
        /// GetCargoRenderDrawCount falls back to the container cursor while it is 0.
        /// </summary>
        private static int _cargoRenderDrawCount;

        private static ConfigEntry<bool> _enableCargoStackShader;
        private static ConfigEntry<bool> _enhancePileSorter;

        private static readonly Color SliderAutoNormalColor = new Color(1f, 1f, 1f, 0.1f);
        private static readonly Color SliderAutoHighlightColor = new Color(1f, 1f, 1f, 0.2f);
        private static readonly Color SliderFixedNormalColor = new Color(1f, 1f, 1f, 0.5f);
        private static readonly Color SliderFixedHighlightColor = new Color(1f, 1f, 1f, 1f);
        /// <summary>
        /// Research cost per tech index; index 0 (5 layers) needs 115200000 and index 3 (8 layers)
        /// needs 201600000.
        /// </summary>
        private static readonly long[] EnhancementHashNeededByLevel = { 115200000L, 144000000L, 172800000L, 201600000L };

        private void Awake()
        {
            // Static copy so the static helpers and the patch classes can log.
            _logger = Logger;

            // When true, the custom shader draws tall stacks, and the upload path below sends
            // cargo data unchanged instead of splitting it.
            _enableCargoStackShader = Config.Bind(
                "Rendering",
                "EnableCargoStackShader",
                true,
                "Enables cargo rendering with native stack height and side layer support up to 8 layers.");
            // Read only by InserterBidirectionalPatch.Prepare, which Harmony runs during PatchAll.
            // This bind must therefore come before PatchAll, and a changed value applies only
            // after a restart.
            _enhancePileSorter = Config.Bind(
                "Gameplay",
                "EnhancePileSorter",
                false,
                "When enabled, pile sorters output stacks matching the Stacking Enhancement tech level instead of the default 4-layer cap.");

            Logger.LogInfo($"{ModName} loaded.");

            RegisterLocalizations();
            LDBTool.PreAddDataAction += RegisterProtos;
            LDBTool.PostAddDataAction += PostAddData;
            // Applies every [HarmonyPatch] class nested in Plugin; the transpilers log a warning
            // if the target IL does not match what they expect.
            new Harmony(ModGuid).PatchAll();
            LogPatchStatus();
        }

        private void OnDestroy()
        {
            // Unhooks the LDBTool callbacks so a destroyed instance is not called back.
            LDBTool.PreAddDataAction -= RegisterProtos;
            LDBTool.PostAddDataAction -= PostAddData;
            if (_shaderBundle != null)
            {
                // Unload(false) frees the bundle but keeps the loaded shader object alive on any
                // material that still uses it.
                _shaderBundle.Unload(false);
                _shaderBundle = null;
                _cargoShader = null;
                _cargoShaderLoadAttempted = false;
                _cargoShaderAppliedLogged = false;
                _cargoShaderDrawPatchDisabled = false;
                _cargoStackRenderPatchDisabled = false;
            }
        }

        private void RegisterProtos()
        {
            // Techs that already unlock the station piler level function; sorted by id, the last
            // one becomes the anchor.
            var stationTechs = ResolveStationPilerTechs();
            _techIds = ResolveFreeTechIds(DefaultTechIds);
            // Falls back to FallbackPreTechLogisticsPiler when no such tech exists.
            _stationAnchorTechId = stationTechs.Count > 0 ? stationTechs[stationTechs.Count - 1].ID : FallbackPreTechLogisticsPiler;
            var previousTechId = _stationAnchorTechId;
            for (var index = 0; index < _techIds.Length; index++)
            {
                // index 0..3 gives stack levels 5..8.
                var stackLevel = DefaultPilerStack + index + 1;
                Proto tech = CreateStackingTech(_techIds[index], stackLevel, previousTechId, index);
                LDBTool.PreAddProto(tech);
                // Chains the techs: each new tech requires the previous one, and the first
                // requires the anchor.
                previousTechId = tech.ID;
            }

            Logger.LogInfo($"Registered stacking enhancement techs: ids={string.Join(",", _techIds)}, anchor={_stationAnchorTechId}");
        }

        private static void RegisterLocalizations()
        {
            // Registers name, description and conclusion texts for levels 5 through 8, using the
            // same keys that CreateStackingTech puts on the protos.
            for (var stackLevel = 5; stackLevel <= MaxPilerStack; stackLevel++)
            {
                LocalizationModule.RegisterTranslation(
                    TechNameKey(stackLevel),
                    $"Stacking Enhancement {stackLevel}",
                    $"堆叠增强 {stackLevel} 层",
                    "");
                LocalizationModule.RegisterTranslation(
                    TechDescriptionKey(stackLevel),
                    $"Improves logistics station cargo output stacking to {stackLevel} layers. Automatic pilers can also combine cargo up to {stackLevel} layers, while pile sorters keep their normal stacking limits.",
                    $"将物流运输站输出货物堆叠上限提升至 {stackLevel} 层，并允许自动集装机生成最高 {stackLevel} 层货物。",
                    "");
                LocalizationModule.RegisterTranslation(
                    TechConclusionKey(stackLevel),
                    $"Logistics station cargo output stacking has been improved to {stackLevel} layers. Automatic pilers can now output cargo stacks up to {stackLevel} layers.",
                    $"物流运输站输出货物堆叠已提升至 {stackLevel} 层。自动集装机现在可以输出最高 {stackLevel} 层货物。",
                    "");
            }
        }

        private void PostAddData()
        {
            // Order matters here: the protos are relinked first, and tech states are then seeded
            // for the current history, which may be null this early.
            RefreshTechProtoLinks();
            EnsureTechStates(GameMain.history);
            // A null material only touches the shared built-in cargo material.
            ApplyCargoShader(null);
        }

        private static TechProto CreateStackingTech(int techId, int stackLevel, int preTechId, int index)
        {
            // Can be null if the anchor id is absent; the position and icon helpers then fall back
            // to fixed values.
            var anchorTech = LDB.techs.Select(_stationAnchorTechId);
            return CreateBaseTech(
                techId,
                TechNameKey(stackLevel),
                TechDescriptionKey(stackLevel),
                TechConclusionKey(stackLevel),
                GetTechPosition(anchorTech, index),
                GetIconPath(anchorTech),
                GetIconTag(anchorTech),
                preTechId > 0 ? new[] { preTechId } : Array.Empty<int>(),
                new[] { ItemUniverseMatrix },
                new[] { 1 },
                EnhancementHashNeededByLevel[Math.Min(index, EnhancementHashNeededByLevel.Length - 1)],
                new[] { FunctionStationPilerLevel },
                new[] { 1.0 });
        }

        private static TechProto CreateBaseTech(
            int techId,
            string name,
            string description,
            string conclusion,
            Vector2 position,
            string iconPath,
            string iconTag,
            int[] preTechs,
            int[] items,
            int[] itemPoints,
            long hashNeeded,
            int[] unlockFunctions,
            double[] unlockValues)
        {
            // Builds a plain, non-levelled lab tech. All arrays not passed in are set to empty
            // rather than null so later code can enumerate them.
            var tech = new TechProto();
            tech.ID = techId;
            tech.Name = name;
            tech.Desc = description;
            tech.Conclusion = conclusion;
            tech.IconPath = iconPath;
            tech.IconTag = iconTag;
            tech.IsHiddenTech = false;
            tech.PreItem = Array.Empty<int>();
            tech.Position = position;
            tech.PreTechs = preTechs;
            tech.PreTechsImplicit = Array.Empty<int>();
            tech.Items = items;
            tech.ItemPoints = itemPoints;
            tech.HashNeeded = hashNeeded;
            tech.UnlockRecipes = Array.Empty<int>();
            tech.UnlockFunctions = unlockFunctions;
            tech.UnlockValues = unlockValues;
            tech.Published = true;
            tech.Level = 0;
            tech.MaxLevel = 0;
            tech.LevelCoef1 = 0;
            tech.LevelCoef2 = 0;
            tech.IsLabTech = true;
            tech.PreTechsMax = false;
            tech.AddItems = Array.Empty<int>();
            tech.AddItemCounts = Array.Empty<int>();
            tech.PropertyOverrideItems = Array.Empty<int>();
            tech.PropertyItemCounts = Array.Empty<int>();
            return tech;
        }

        private static Vector2 GetTechPosition(TechProto anchorTech, int index)
        {
            // With no anchor the fixed point (41, 33) is used, so the techs land at x = 45, 49,
            // 53, 57 on row 33.
            var anchor = anchorTech == null ? new Vector2(41f, 33f) : anchorTech.Position;
            return new Vector2(anchor.x + 4f + index * 4f, anchor.y);
        }

        private static string GetIconPath(TechProto anchorTech)
        {
            return string.IsNullOrEmpty(anchorTech?.IconPath) ? FallbackTechIconPath : anchorTech.IconPath;
        }

        private static string GetIconTag(TechProto anchorTech)
        {
            // The fallback tag is used only when the anchor has no tag of its own.
            return string.IsNullOrEmpty(anchorTech?.IconTag) ? "ddzq" : anchorTech.IconTag;
        }

        private static List<TechProto> ResolveStationPilerTechs()
        {
            // Tolerates an unloaded tech table and null entries by treating them as no techs.
            return (LDB.techs?.dataArray ?? Array.Empty<TechProto>())
                .Where(tech => tech != null && tech.Published && tech.UnlockFunctions != null && tech.UnlockFunctions.Contains(FunctionStationPilerLevel))
                .OrderBy(tech => tech.ID)
                .ToList();
        }

        private static int[] ResolveFreeTechIds(IEnumerable<int> defaultIds)
        {
            // Seeds the used set with every existing tech id, so new ids never collide with loaded
            // protos or with each other.
            HashSet<int> usedIds = new HashSet<int>((LDB.techs?.dataArray ?? Array.Empty<TechProto>()).Where(tech => tech != null).Select(tech => tech.ID));
            List<int> result = new List<int>();
            foreach (var defaultId in defaultIds)
            {
                var candidate = defaultId;
                // Walks upward to the next free id. If 9442 and 9443 are taken, the defaults 9442
                // to 9445 become 9444, 9445, 9446 and 9447.
                while (usedIds.Contains(candidate))
                {
                    candidate++;
                }
                // The chosen id is marked used, so the next default cannot land on it.
                usedIds.Add(candidate);
                result.Add(candidate);
            }

            return result.ToArray();
        }

        private static void RefreshTechProtoLinks()
        {
            // Rebuilds the tech table's internal state after LDBTool has added the new protos.
            LDB.techs.OnAfterDeserialize();
            // Two separate loops make every tech's Preload run before any tech's Preload2.
            foreach (var tech in LDB.techs.dataArray)
            {
                tech?.Preload();
            }

            foreach (var tech in LDB.techs.dataArray)
            {
                if (tech == null)
                {
                    continue;
                }

                // Drops implicit prerequisites that are also listed as explicit ones, and removes
                // duplicate recipe unlocks.
                tech.PreTechsImplicit = (tech.PreTechsImplicit ?? Array.Empty<int>()).Except(tech.PreTechs ?? Array.Empty<int>()).ToArray();
                tech.UnlockRecipes = (tech.UnlockRecipes ?? Array.Empty<int>()).Distinct().ToArray();
                tech.Preload2();
            }
        }

        private static void EnsureTechStates(GameHistoryData history)
        {
            // Returns without effect on a null history, as in PostAddData before a game is loaded.
            if (history?.techStates == null)
            {
                return;
            }

            foreach (var techId in _techIds)
            {
                // Only missing entries are added; existing states, including unlocked ones from a
                // save, are left as they are.
                if (!history.techStates.ContainsKey(techId))
                {
                    TechProto tech = LDB.techs.Select(techId);
                    if (tech != null)
                    {
                        var pointIndex = Array.IndexOf(tech.Items ?? Array.Empty<int>(), ItemUniverseMatrix);
                        var hashUploaded = 0;
                        if (pointIndex >= 0 && tech.ItemPoints != null && pointIndex < tech.ItemPoints.Length)
                        {
                            hashUploaded = tech.ItemPoints[pointIndex];
                        }

                        // Adds a locked state with the proto's level bounds and the hash needed
                        // for its current level.
                        history.techStates.Add(techId, new TechState(
                            false,
                            tech.Level,
                            tech.MaxLevel,
                            0L,
                            tech.GetHashNeeded(tech.Level),
                            hashUploaded));
                    }
                }
            }
            // Runs even when nothing was added, so a loaded game with unlocked techs gets its
            // station level raised.
            SyncStationPilerLevelFromUnlockedTechs(history);
        }

        public static int GetMaxPilerStack()
        {
            // Result is clamped to 4..8: a station level of 3 gives 4, 6 gives 6, 10 gives 8, and
            // no history gives 4. PilerComponent calls this in place of its constant 4.
            var stationLevel = GameMain.history?.stationPilerLevel ?? DefaultPilerStack;
            return Math.Min(MaxPilerStack, Math.Max(DefaultPilerStack, stationLevel));
        }

        public static float GetMaxPilerStackFloat()
        {
            // Float form of the same cap, used where the piler IL loaded the float 4.
            return GetMaxPilerStack();
        }

        private static int GetStationOutputStackLevel(GameHistoryData history)
        {
            // Clamped to 1..8 and used for the station slider: a missing history or level 0 gives
            // 1, and 12 gives 8.
            var level = history?.stationPilerLevel ?? 1;
            return Math.Min(MaxPilerStack, Math.Max(1, level));
        }

        private static void SyncStationPilerLevelFromUnlockedTechs(GameHistoryData history)
        {
            if (history?.techStates == null)
            {
                return;
            }

            // Only ever raises the stored level, and never past 8. With level 4 and the first two
            // new techs unlocked it becomes 6; with level 7 and only the first one unlocked it
            // stays 7.
            var level = history.stationPilerLevel;
            level = Math.Max(level, GetHighestUnlockedStackLevel(history, _techIds));
            level = Math.Max(level, GetHighestUnlockedStackLevel(history, LegacyStationStackTechIds));
            level = Math.Min(MaxPilerStack, level);
            if (level > history.stationPilerLevel)
            {
                history.stationPilerLevel = level;
            }
        }

        /// <summary>
        /// Returns the level of the highest unlocked id in the list, or 0 if none is unlocked.
        /// Position i stands for level 5 + i.
        /// </summary>
        private static int GetHighestUnlockedStackLevel(GameHistoryData history, int[] techIds)
        {
            var highestLevel = 0;
            for (var index = 0; index < techIds.Length; index++)
            {
                if (history.techStates.TryGetValue(techIds[index], out TechState state) && state.unlocked)
                {
                    highestLevel = Math.Max(highestLevel, DefaultPilerStack + index + 1);
                }
            }

            return highestLevel;
        }

        private static string TechNameKey(int stackLevel)
        {
            return $"StackingEnhancement.Tech.{stackLevel}.Name";
        }

        private static string TechDescriptionKey(int stackLevel)
        {
            return $"StackingEnhancement.Tech.{stackLevel}.Description";
        }

        private static string TechConclusionKey(int stackLevel)
        {
            return $"StackingEnhancement.Tech.{stackLevel}.Conclusion";
        }

        /// <summary>
        /// These reflection helpers tolerate a missing field. A null FieldInfo reads as null, false
        /// or 0, and a write to it does nothing.
        /// </summary>
        private static T GetFieldValue<T>(FieldInfo field, object instance) where T : class => field?.GetValue(instance) as T;

        private static bool GetBoolFieldValue(FieldInfo field, object instance) => field?.GetValue(instance) is true;

        private static int GetIntFieldValue(FieldInfo field, object instance) => field?.GetValue(instance) is int value ? value : 0;

        private static void SetBoolFieldValue(FieldInfo field, object instance, bool value)
        {
            field?.SetValue(instance, value);
        }

        /// <summary>
        /// Private UI fields resolved once by name; AccessTools yields null for a name that does
        /// not exist.
        /// </summary>
        private static class StationWindowFields
        {
            public static readonly FieldInfo EventLock = AccessTools.Field(typeof(UIStationWindow), "event_lock");
            public static readonly FieldInfo Transport = AccessTools.Field(typeof(UIStationWindow), "transport");
            public static readonly FieldInfo StationId = AccessTools.Field(typeof(UIStationWindow), "_stationId");
            public static readonly FieldInfo MinPilerSlider = AccessTools.Field(typeof(UIStationWindow), "minPilerSlider");
            public static readonly FieldInfo MinPilerSliderFillImage = AccessTools.Field(typeof(UIStationWindow), "minPilerSliderFillImage");
            public static readonly FieldInfo MinPilerValue = AccessTools.Field(typeof(UIStationWindow), "minPilerValue");
            public static readonly FieldInfo TechPilerCheck = AccessTools.Field(typeof(UIStationWindow), "techPilerCheck");
        }

        /// <summary>
        /// Same field set as StationWindowFields, for the control panel inspector, which gets its
        /// own copies of the helpers below.
        /// </summary>
        private static class StationInspectorFields
        {
            public static readonly FieldInfo EventLock = AccessTools.Field(typeof(UIControlPanelStationInspector), "event_lock");
            public static readonly FieldInfo Transport = AccessTools.Field(typeof(UIControlPanelStationInspector), "transport");
            public static readonly FieldInfo StationId = AccessTools.Field(typeof(UIControlPanelStationInspector), "_stationId");
            public static readonly FieldInfo MinPilerSlider = AccessTools.Field(typeof(UIControlPanelStationInspector), "minPilerSlider");
            public static readonly FieldInfo MinPilerSliderFillImage = AccessTools.Field(typeof(UIControlPanelStationInspector), "minPilerSliderFillImage");
            public static readonly FieldInfo MinPilerValue = AccessTools.Field(typeof(UIControlPanelStationInspector), "minPilerValue");
            public static readonly FieldInfo TechPilerCheck = AccessTools.Field(typeof(UIControlPanelStationInspector), "techPilerCheck");
        }

        private static class CargoContainerFields
        {
            public static readonly FieldInfo CargoPool = AccessTools.Field(typeof(CargoContainer), "cargoPool");
            public static readonly FieldInfo Cursor = AccessTools.Field(typeof(CargoContainer), "cursor");
            public static readonly FieldInfo PoolCapacity = AccessTools.Field(typeof(CargoContainer), "poolCapacity");
            public static readonly FieldInfo CargoMatInst = AccessTools.Field(typeof(CargoContainer), "cargoMatInst");
        }

        private static class CargoContainerMethods
        {
            /// <summary>
            /// Null if the method cannot be found; EnsureCargoRenderCapacity then throws, and
            /// DrawPrefix turns that into a disabled patch.
            /// </summary>
            public static readonly MethodInfo Expand2x = AccessTools.Method(typeof(CargoContainer), "Expand2x");
        }

        private static void LogPatchStatus()
        {
            // Counts only the patches on CargoContainer.Draw whose owner is this mod's Harmony id,
            // and logs them once at startup.
            var patchInfo = Harmony.GetPatchInfo(AccessTools.Method(typeof(CargoContainer), "Draw"));
            var pluginPrefixes = patchInfo?.Prefixes?.Count(patch => patch.owner == ModGuid) ?? 0;
            var pluginPostfixes = patchInfo?.Postfixes?.Count(patch => patch.owner == ModGuid) ?? 0;
            var pluginFinalizers = patchInfo?.Finalizers?.Count(patch => patch.owner == ModGuid) ?? 0;
            var pluginTranspilers = patchInfo?.Transpilers?.Count(patch => patch.owner == ModGuid) ?? 0;
            _logger?.LogInfo($"CargoContainer.Draw patches: prefix={pluginPrefixes}, postfix={pluginPostfixes}, finalizer={pluginFinalizers}, transpiler={pluginTranspilers}");
        }

        private static Shader LoadCargoShader()
        {
            if (_cargoShader != null)
            {
                return _cargoShader;
            }

            // After one failed attempt it returns null at once, until OnDestroy clears the flag.
            if (_cargoShaderLoadAttempted)
            {
                return null;
            }

            _cargoShaderLoadAttempted = true;
            // The bundle is expected next to the plugin's own assembly file.
            var executingAssemblyPath = Assembly.GetExecutingAssembly().Location;
            var directory = Path.GetDirectoryName(executingAssemblyPath) ?? string.Empty;
            var bundlePath = Path.Combine(directory, ShaderBundleFileName);
            if (!File.Exists(bundlePath))
            {
                _logger?.LogWarning($"Cargo shader bundle missing: {bundlePath}");
                return null;
            }

            _shaderBundle = AssetBundle.LoadFromFile(bundlePath);
            if (_shaderBundle == null)
            {
                _logger?.LogWarning($"Failed to load cargo shader bundle: {bundlePath}");
                return null;
            }

            // Tries the asset path first, then any shader in the bundle with the expected shader
            // name.
            _cargoShader = _shaderBundle.LoadAsset<Shader>(CargoShaderAssetPath);
            if (_cargoShader == null)
            {
                _cargoShader = _shaderBundle.LoadAllAssets<Shader>().FirstOrDefault(shader => shader != null && shader.name == CargoShaderName);
            }

            if (_cargoShader == null)
            {
                _logger?.LogWarning($"Cargo shader asset missing in bundle: {bundlePath}");
            }
            else
            {
                _logger?.LogInfo($"Loaded cargo shader: {_cargoShader.name}");
            }

            return _cargoShader;
        }

        private static void ApplyCargoShader(Material material)
        {
            var shader = LoadCargoShader();
            var cargoMaterial = Configs.builtin?.cargoMat;
            // When disabled it puts back the shader that was saved before the first swap. If no
            // swap ever happened there is nothing saved and nothing changes.
            if (_enableCargoStackShader?.Value != true)
            {
                if (_originalCargoShader != null)
                {
                    if (cargoMaterial != null && cargoMaterial.shader != _originalCargoShader)
                    {
                        cargoMaterial.shader = _originalCargoShader;
                    }

                    if (material != null && material.shader != _originalCargoShader)
                    {
                        material.shader = _originalCargoShader;
                    }
                }

                return;
            }

            if (shader == null)
            {
                return;
            }

            if (cargoMaterial != null && cargoMaterial.shader != shader)
            {
                // Saved once, before the first swap, so restoring later returns the game's own
                // shader and not this one.
                if (_originalCargoShader == null)
                {
                    _originalCargoShader = cargoMaterial.shader;
                }

                cargoMaterial.shader = shader;
            }

            // Per-container material, passed in from DrawPrefix; it is switched separately from
            // the shared built-in material.
            if (material != null && material.shader != shader)
            {
                material.shader = shader;
            }

            // Logs the switch only once, and only after the shared material exists.
            if (!_cargoShaderAppliedLogged && cargoMaterial != null)
            {
                _cargoShaderAppliedLogged = true;
                _logger?.LogInfo($"Applied cargo shader: {shader.name}");
            }
        }

        private static void EnsureCargoRenderCapacity(CargoContainer container)
        {
            // The split path runs only when the stack shader is off, because that shader draws the
            // full stack height itself.
            if (_enableCargoStackShader?.Value is true || _cargoStackRenderPatchDisabled)
            {
                return;
            }

            var cargoPool = GetFieldValue<Cargo[]>(CargoContainerFields.CargoPool, container);
            var cursor = GetIntFieldValue(CargoContainerFields.Cursor, container);
            if (cargoPool == null || cursor <= 0)
            {
                return;
            }

            // Each tall stack of 5 to 8 takes two render entries, so the pool capacity is grown,
            // by repeated Expand2x calls, until it covers the expanded count.
            var cargoCount = Math.Min(cursor, cargoPool.Length);
            var renderCount = CalculateCargoRenderCount(cargoPool, cargoCount);
            while (GetIntFieldValue(CargoContainerFields.PoolCapacity, container) < renderCount)
            {
                if (CargoContainerMethods.Expand2x == null)
                {
                    throw new MissingMethodException(nameof(CargoContainer), nameof(CargoContainerMethods.Expand2x));
                }

                CargoContainerMethods.Expand2x.Invoke(container, null);
            }
        }

        private static void UploadCargoRenderData(ComputeBuffer buffer, Array source, int managedBufferStartIndex, int computeBufferStartIndex, int count)
        {
            // Any case that is not a split falls through to the original SetData call with the
            // original arguments, so vanilla behavior is kept.
            if (_enableCargoStackShader?.Value is true || _cargoStackRenderPatchDisabled || source is not Cargo[] cargos)
            {
                _cargoRenderDrawCount = count;
                buffer.SetData(source, managedBufferStartIndex, computeBufferStartIndex, count);
                return;
            }
            // Counts only entries that exist past the start offset; zero or less uploads as normal
            // and leaves the draw count at 0, so the cursor is used.
            int cargoCount = Math.Min(count, cargos.Length - managedBufferStartIndex);
            if (cargoCount <= 0)
            {
                _cargoRenderDrawCount = 0;
                buffer.SetData(source, managedBufferStartIndex, computeBufferStartIndex, count);
                return;
            }

            int renderCount = CalculateCargoRenderCount(cargos, cargoCount, managedBufferStartIndex);
            // No stack in range needs splitting, so the upload is unchanged.
            if (renderCount <= count)
            {
                _cargoRenderDrawCount = count;
                buffer.SetData(source, managedBufferStartIndex, computeBufferStartIndex, count);
                return;
            }

            // If the split data would overrun the GPU buffer, the split is switched off for good
            // and the data is uploaded unchanged.
            if (renderCount > (buffer.count - computeBufferStartIndex))
            {
                _cargoStackRenderPatchDisabled = true;
                _cargoRenderDrawCount = count;
                _logger?.LogWarning($"Cargo stack render patch disabled: renderCount={renderCount}, bufferCount={buffer.count}, uploadOffset={computeBufferStartIndex}");
                buffer.SetData(source, managedBufferStartIndex, computeBufferStartIndex, count);
                return;
            }

            EnsureCargoRenderBufferCapacity(renderCount);
            var renderIndex = 0;
            for (var cargoIndex = managedBufferStartIndex; cargoIndex < managedBufferStartIndex + cargoCount; cargoIndex++)
            {
                Cargo cargo = cargos[cargoIndex];
                var stack = cargo.stack;
                // Empty slots and stacks of 4 or fewer are copied as they are.
                if (cargo.item <= 0 || stack <= DefaultPilerStack || stack > MaxPilerStack)
                {
                    _cargoRenderBuffer[renderIndex++] = cargo;
                    continue;
                }

                // A stack of 6 becomes a lower block of 4 at the original spot and an upper block
                // of 2, lifted 0.4 along the cargo's rotated up axis.
                Cargo lowerBlock = cargo;
                lowerBlock.stack = (byte)DefaultPilerStack;
                _cargoRenderBuffer[renderIndex++] = lowerBlock;

                Cargo upperBlock = cargo;
                upperBlock.stack = (byte)(stack - DefaultPilerStack);
                upperBlock.position += upperBlock.rotation * new Vector3(0f, TallCargoUpperBlockOffset, 0f);
                _cargoRenderBuffer[renderIndex++] = upperBlock;
            }

            _cargoRenderDrawCount = renderIndex;
            // Uploads the expanded copy from index 0 of the scratch buffer, and records its length
            // for the draw count.
            buffer.SetData(_cargoRenderBuffer, 0, computeBufferStartIndex, renderIndex);
        }

        private static int GetCargoRenderDrawCount(CargoContainer container)
        {
            // Takes the place of the cursor value that Draw stored into an int array element. It
            // returns the split count once an upload has set one.
            return _cargoRenderDrawCount > 0 ? _cargoRenderDrawCount : GetIntFieldValue(CargoContainerFields.Cursor, container);
        }

        private static int CalculateCargoRenderCount(Cargo[] cargos, int cargoCount, int startIndex = 0)
        {
            // Starts at one entry per cargo and adds one for each stack that will be split. Stacks
            // 2, 6 and 8 with items give 3 + 2 = 5.
            var renderCount = cargoCount;
            var endIndex = Math.Min(cargos.Length, startIndex + cargoCount);
            for (var i = startIndex; i < endIndex; i++)
            {
                Cargo cargo = cargos[i];
                var stack = cargo.stack;
                if (cargo.item > 0 && stack > DefaultPilerStack && stack <= MaxPilerStack)
                {
                    renderCount++;
                }
            }

            return renderCount;
        }

        private static void EnsureCargoRenderBufferCapacity(int capacity)
        {
            if (_cargoRenderBuffer.Length >= capacity)
            {
                return;
            }

            // Grows to at least double the current size, so repeated small increases do not resize
            // on every draw.
            var newCapacity = Math.Max(capacity, _cargoRenderBuffer.Length * 2);
            Array.Resize(ref _cargoRenderBuffer, newCapacity);
        }

        private static void ApplyFixedPilerCount(UIStationWindow window, float value)
        {
            var station = GetStationComponent(window);
            var techPilerCheck = GetFieldValue<Image>(StationWindowFields.TechPilerCheck, window);
            // Ignores slider changes with no valid station, while the UI is being refreshed
            // (event_lock), or while automatic mode is on (check mark shown).
            if (station == null || GetBoolFieldValue(StationWindowFields.EventLock, window) || techPilerCheck?.enabled == true)
            {
                return;
            }

            // Rounds and clamps to 1..current level: 0.6 becomes 1, and 9 at level 6 becomes 6.
            station.pilerCount = ClampStationPilerCount(Mathf.RoundToInt(value), GameMain.history);
            RefreshPilerUi(window);
        }

        private static void ApplyFixedPilerCount(UIControlPanelStationInspector inspector, float value)
        {
            var station = GetStationComponent(inspector);
            var techPilerCheck = GetFieldValue<Image>(StationInspectorFields.TechPilerCheck, inspector);
            if (station == null || GetBoolFieldValue(StationInspectorFields.EventLock, inspector) || techPilerCheck?.enabled == true)
            {
                return;
            }

            station.pilerCount = ClampStationPilerCount(Mathf.RoundToInt(value), GameMain.history);
            RefreshPilerUi(inspector);
        }

        private static void ApplyTechPilerToggle(UIStationWindow window)
        {
            var station = GetStationComponent(window);
            if (station == null || GetBoolFieldValue(StationWindowFields.EventLock, window))
            {
                return;
            }

            // The check mark shows automatic mode, so a click flips it. If it was shown, the count
            // is fixed at the current level; otherwise it goes to 0, which means automatic.
            var enableAutomatic = GetFieldValue<Image>(StationWindowFields.TechPilerCheck, window)?.enabled != true;
            station.pilerCount = enableAutomatic ? 0 : GetStationOutputStackLevel(GameMain.history);
            RefreshPilerUi(window);
        }

        private static void ApplyTechPilerToggle(UIControlPanelStationInspector inspector)
        {
            var station = GetStationComponent(inspector);
            if (station == null || GetBoolFieldValue(StationInspectorFields.EventLock, inspector))
            {
                return;
            }

            var enableAutomatic = GetFieldValue<Image>(StationInspectorFields.TechPilerCheck, inspector)?.enabled != true;
            station.pilerCount = enableAutomatic ? 0 : GetStationOutputStackLevel(GameMain.history);
            RefreshPilerUi(inspector);
        }

        private static void RefreshPilerUi(UIStationWindow window)
        {
            var station = GetStationComponent(window);
            if (station == null)
            {
                return;
            }

            // Holds event_lock while the widgets are set and then restores its earlier value, so a
            // value-change handler that reaches ApplyFixedPilerCount returns early at its lock
            // check.
            var previousEventLock = GetBoolFieldValue(StationWindowFields.EventLock, window);
            SetBoolFieldValue(StationWindowFields.EventLock, window, true);
            RefreshPilerUi(
                station,
                GetFieldValue<Slider>(StationWindowFields.MinPilerSlider, window),
                GetFieldValue<Image>(StationWindowFields.MinPilerSliderFillImage, window),
                GetFieldValue<Text>(StationWindowFields.MinPilerValue, window),
                GetFieldValue<Image>(StationWindowFields.TechPilerCheck, window));
            SetBoolFieldValue(StationWindowFields.EventLock, window, previousEventLock);
        }

        private static void RefreshPilerUi(UIControlPanelStationInspector inspector)
        {
            var station = GetStationComponent(inspector);
            if (station == null)
            {
                return;
            }

            // Same lock-and-restore pattern as the station window version.
            var previousEventLock = GetBoolFieldValue(StationInspectorFields.EventLock, inspector);
            SetBoolFieldValue(StationInspectorFields.EventLock, inspector, true);
            RefreshPilerUi(
                station,
                GetFieldValue<Slider>(StationInspectorFields.MinPilerSlider, inspector),
                GetFieldValue<Image>(StationInspectorFields.MinPilerSliderFillImage, inspector),
                GetFieldValue<Text>(StationInspectorFields.MinPilerValue, inspector),
                GetFieldValue<Image>(StationInspectorFields.TechPilerCheck, inspector));
            SetBoolFieldValue(StationInspectorFields.EventLock, inspector, previousEventLock);
        }

        private static void RefreshPilerUi(
            StationComponent station,
            Slider slider,
            Image sliderFillImage,
            Text valueText,
            Image techPilerCheck)
        {
            // A fixed count above the current level is lowered to that level. A count of 0 is left
            // alone, because it means automatic.
            var maxStackLevel = GetStationOutputStackLevel(GameMain.history);
            if (station.pilerCount > maxStackLevel)
            {
                station.pilerCount = maxStackLevel;
            }

            // In automatic mode the slider sits at the maximum, cannot be moved and uses the
            // dimmer colors, and the label shows the maximum level.
            var automatic = station.pilerCount == 0;
            if (slider != null)
            {
                slider.maxValue = maxStackLevel;
                slider.value = automatic ? maxStackLevel : station.pilerCount;
                slider.interactable = !automatic;
                var colors = slider.colors;
                colors.normalColor = automatic ? SliderAutoNormalColor : SliderFixedNormalColor;
                colors.highlightedColor = automatic ? SliderAutoHighlightColor : SliderFixedHighlightColor;
                colors.pressedColor = automatic ? SliderAutoHighlightColor : SliderFixedHighlightColor;
                slider.colors = colors;
            }

            if (sliderFillImage != null)
            {
                sliderFillImage.color = automatic ? SliderAutoNormalColor : SliderFixedNormalColor;
            }

            if (techPilerCheck != null)
            {
                techPilerCheck.enabled = automatic;
            }

            if (valueText != null)
            {
                valueText.text = (automatic ? maxStackLevel : station.pilerCount).ToString();
            }
        }

        private static int ClampStationPilerCount(int value, GameHistoryData history)
        {
            // Lower bound 1 keeps a fixed setting from becoming 0, which would switch the station
            // to automatic.
            return Math.Min(GetStationOutputStackLevel(history), Math.Max(1, value));
        }

        private static StationComponent GetStationComponent(UIStationWindow window)
        {
            var transport = GetFieldValue<PlanetTransport>(StationWindowFields.Transport, window);
            var stationId = GetIntFieldValue(StationWindowFields.StationId, window);
            // Rejects id 0, ids outside the pool, and a slot whose component records a different
            // id.
            if (window == null || transport == null || transport.stationPool == null || stationId <= 0 || stationId >= transport.stationPool.Length)
            {
                return null;
            }

            var station = transport.stationPool[stationId];
            return station != null && station.id == stationId ? station : null;
        }

        private static StationComponent GetStationComponent(UIControlPanelStationInspector inspector)
        {
            var transport = GetFieldValue<PlanetTransport>(StationInspectorFields.Transport, inspector);
            var stationId = GetIntFieldValue(StationInspectorFields.StationId, inspector);
            if (inspector == null || transport == null || transport.stationPool == null || stationId <= 0 || stationId >= transport.stationPool.Length)
            {
                return null;
            }

            var station = transport.stationPool[stationId];
            return station != null && station.id == stationId ? station : null;
        }

        /// <summary>
        /// Seeds the new tech states after a new game is set up and after a save is imported, so
        /// the station level follows any unlocked techs.
        /// </summary>
        [HarmonyPatch]
        private static class GameDataPatch
        {
            [HarmonyPostfix]
            [HarmonyPatch(typeof(GameData), nameof(GameData.SetForNewGame))]
            private static void SetForNewGamePostfix(GameData __instance)
            {
                Plugin.EnsureTechStates(__instance?.history);
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(GameData), nameof(GameData.Import))]
            private static void ImportPostfix(GameData __instance)
            {
                Plugin.EnsureTechStates(__instance?.history);
            }
        }

        /// <summary>
        /// Replaces the station window's piler handlers; the prefixes return false, so the game's
        /// own handler never runs.
        /// </summary>
        [HarmonyPatch(typeof(UIStationWindow))]
        private static class UIStationWindowPatch
        {
            [HarmonyPostfix]
            [HarmonyPatch("OnStationIdChange")]
            private static void OnStationIdChangePostfix(UIStationWindow __instance)
            {
                // Refreshes the piler widgets after the window switches to another station.
                Plugin.RefreshPilerUi(__instance);
            }

            [HarmonyPrefix]
            [HarmonyPatch("OnMinPilerValueChange")]
            private static bool OnMinPilerValueChangePrefix(UIStationWindow __instance, float value)
            {
                Plugin.ApplyFixedPilerCount(__instance, value);
                return false;
            }

            [HarmonyPrefix]
            [HarmonyPatch("OnTechPilerClick")]
            private static bool OnTechPilerClickPrefix(UIStationWindow __instance)
            {
                Plugin.ApplyTechPilerToggle(__instance);
                return false;
            }
        }

        /// <summary>
        /// Mirror of UIStationWindowPatch for the control panel station inspector.
        /// </summary>
        [HarmonyPatch(typeof(UIControlPanelStationInspector))]
        private static class UIControlPanelStationInspectorPatch
        {
            [HarmonyPostfix]
            [HarmonyPatch("OnStationIdChange")]
            private static void OnStationIdChangePostfix(UIControlPanelStationInspector __instance)
            {
                Plugin.RefreshPilerUi(__instance);
            }

            [HarmonyPrefix]
            [HarmonyPatch("OnMinPilerValueChange")]
            private static bool OnMinPilerValueChangePrefix(UIControlPanelStationInspector __instance, float value)
            {
                Plugin.ApplyFixedPilerCount(__instance, value);
                return false;
            }

            [HarmonyPrefix]
            [HarmonyPatch("OnTechPilerClick")]
            private static bool OnTechPilerClickPrefix(UIControlPanelStationInspector __instance)
            {
                Plugin.ApplyTechPilerToggle(__instance);
                return false;
            }
        }

        /// <summary>
        /// DrawPrefix readies capacity and the shader before each draw, and the transpiler sends
        /// the upload and the draw count through the helpers above.
        /// </summary>
        [HarmonyPatch(typeof(CargoContainer), "Draw")]
        private static class CargoContainerPatch
        {
            [HarmonyPrefix]
            private static void DrawPrefix(CargoContainer __instance)
            {
                // Clears the last draw's count so a stale value is never used if this draw's
                // upload does not set one.
                _cargoRenderDrawCount = 0;
                if (!_cargoStackRenderPatchDisabled)
                {
                    try
                    {
                        EnsureCargoRenderCapacity(__instance);
                    }
                    catch (Exception exception)
                    {
                        _cargoStackRenderPatchDisabled = true;
                        _logger?.LogWarning($"Cargo stack render patch disabled: {exception}");
                    }
                }

                if (_cargoShaderDrawPatchDisabled)
                {
                    return;
                }

                try
                {
                    ApplyCargoShader(GetFieldValue<Material>(CargoContainerFields.CargoMatInst, __instance));
                }
                catch (Exception exception)
                {
                    _cargoShaderDrawPatchDisabled = true;
                    _logger?.LogWarning($"Cargo shader draw patch disabled: {exception}");
                }
            }

            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> DrawTranspiler(IEnumerable<CodeInstruction> instructions)
            {
                var setDataMethod = AccessTools.Method(
                    typeof(ComputeBuffer),
                    nameof(ComputeBuffer.SetData),
                    new[] { typeof(Array), typeof(int), typeof(int), typeof(int) });
                var uploadMethod = AccessTools.Method(typeof(Plugin), nameof(UploadCargoRenderData));
                var drawCountMethod = AccessTools.Method(typeof(Plugin), nameof(GetCargoRenderDrawCount));
                var cursorField = CargoContainerFields.Cursor;
                var patchedInstructions = new List<CodeInstruction>(instructions);
                var uploadReplacements = 0;
                var drawCountReplacements = 0;

                for (var index = 0; index < patchedInstructions.Count; index++)
                {
                    var instruction = patchedInstructions[index];
                    // SetData(Array, int, int, int) is an instance call, so the buffer and its
                    // four arguments are already on the stack. The static UploadCargoRenderData
                    // takes them in the same order.
                    if ((instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt) && Equals(instruction.operand, setDataMethod))
                    {
                        patchedInstructions[index] = new CodeInstruction(OpCodes.Call, uploadMethod)
                        {
                            labels = instruction.labels,
                            blocks = instruction.blocks
                        };
                        uploadReplacements++;
                        continue;
                    }

                    // Only a cursor load followed by a stelem.i4 is replaced. The container
                    // reference that ldfld would read is passed to GetCargoRenderDrawCount
                    // instead.
                    if (instruction.opcode == OpCodes.Ldfld && Equals(instruction.operand, cursorField)
                        && index + 1 < patchedInstructions.Count && patchedInstructions[index + 1].opcode == OpCodes.Stelem_I4)
                    {
                        patchedInstructions[index] = new CodeInstruction(OpCodes.Call, drawCountMethod)
                        {
                            labels = instruction.labels,
                            blocks = instruction.blocks
                        };
                        drawCountReplacements++;
                    }
                }

                // Exactly one site of each kind is expected; any other count is logged, but the
                // edited IL is still returned.
                if (uploadReplacements != 1 || drawCountReplacements != 1)
                {
                    Debug.LogWarning($"[{ModName}] Unexpected CargoContainer.Draw patch shape. Replaced uploads={uploadReplacements}, drawCounts={drawCountReplacements}.");
                }

                return patchedInstructions;
            }
        }

        [HarmonyPatch(typeof(PilerComponent), "InternalUpdate")]
        private static class PilerComponentPatch
        {
            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> InternalUpdateTranspiler(IEnumerable<CodeInstruction> instructions)
            {
                var int4Replacements = 0;
                var float4Replacements = 0;
                var patchedInstructions = new List<CodeInstruction>();

                foreach (var instruction in instructions)
                {
                    // Every integer constant 4 in the method becomes a call to GetMaxPilerStack,
                    // so each one follows the station level.
                    if (instruction.opcode == OpCodes.Ldc_I4_4)
                    {
                        int4Replacements++;
                        patchedInstructions.Add(new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Plugin), nameof(GetMaxPilerStack))));
                        continue;
                    }

                    // A float 4 is matched with a small tolerance and replaced by the float form
                    // of the same cap.
                    if (instruction.opcode == OpCodes.Ldc_R4 && instruction.operand is float value && Math.Abs(value - DefaultPilerStack) < 0.001f)
                    {
                        float4Replacements++;
                        patchedInstructions.Add(new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Plugin), nameof(GetMaxPilerStackFloat))));
                        continue;
                    }

                    patchedInstructions.Add(instruction);
                }

                // Expects three integer sites and one float site, and only warns on any other
                // count.
                if (int4Replacements != 3 || float4Replacements != 1)
                {
                    Debug.LogWarning($"[{ModName}] Unexpected PilerComponent.InternalUpdate patch shape. Replaced int4={int4Replacements}, float4={float4Replacements}.");
                }

                return patchedInstructions;
            }
        }

        [HarmonyPatch(typeof(InserterComponent), "InternalUpdate_Bidirectional")]
        private static class InserterBidirectionalPatch
        {
            [HarmonyPrepare]
            private static bool Prepare()
            {
                // Returning false makes Harmony skip this patch class entirely, so pile sorters
                // keep vanilla limits when the option is off.
                return _enhancePileSorter?.Value == true;
            }

            [HarmonyPrefix]
            private static void Prefix(ref InserterComponent __instance, out byte __state)
            {
                // Saves the configured value so the finalizer can put it back.
                __state = __instance.stackOutput;
                var maxPilerStack = GetMaxPilerStack();
                // Raises only a sorter set to the default 4-layer cap, so a lower setting is kept,
                // and never lowers a sorter that is already set above the current limit.
                if (__instance.stackOutput >= DefaultPilerStack && maxPilerStack > __instance.stackOutput)
                {
                    __instance.stackOutput = (byte)maxPilerStack;
                }
            }

            [HarmonyFinalizer]
            private static void Finalizer(ref InserterComponent __instance, byte __state)
            {
                // A finalizer runs even when the original throws, so the raised cap lasts only for
                // this one update and the stored value is never left changed.
                __instance.stackOutput = __state;
            }
        }
    }
}
