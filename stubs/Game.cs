// Stand-in for the game (a host, not rebuilt): the tech protos and their set, the game's data and history with
// its tech unlock, the logistics station and its two windows, the piler, the sorter and the cargo container.
// Each keeps only what the plug-in, the example and the tests use; the game's own logic is written plainly.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

public class Proto
{
    public int ID;
    public string Name;
}

public class TechProto : Proto
{
    public string Desc;
    public string Conclusion;
    public string IconPath;
    public string IconTag;
    public bool IsHiddenTech;
    public bool Published;
    public bool IsLabTech;
    public bool PreTechsMax;
    public int[] PreItem;
    public int[] PreTechs;
    public int[] PreTechsImplicit;
    public int[] Items;
    public int[] ItemPoints;
    public int[] UnlockRecipes;
    public int[] UnlockFunctions;
    public double[] UnlockValues;
    public int[] AddItems;
    public int[] AddItemCounts;
    public int[] PropertyOverrideItems;
    public int[] PropertyItemCounts;
    public Vector2 Position;
    public long HashNeeded;
    public int Level;
    public int MaxLevel;
    public int LevelCoef1;
    public int LevelCoef2;

    /// <summary>The game loads the icon here; not rebuilt.</summary>
    public void Preload()
    {
    }

    /// <summary>The game links the tech to its items and recipes here; not rebuilt.</summary>
    public void Preload2()
    {
    }

    public long GetHashNeeded(int level) => HashNeeded;
}

public class TechProtoSet
{
    public TechProto[] dataArray = Array.Empty<TechProto>();
    private readonly Dictionary<int, TechProto> _index = new Dictionary<int, TechProto>();

    /// <summary>Builds the ID index that Select reads.</summary>
    public void OnAfterDeserialize()
    {
        _index.Clear();
        foreach (var tech in dataArray)
        {
            if (tech != null)
            {
                _index[tech.ID] = tech;
            }
        }
    }

    public TechProto Select(int id) => _index.TryGetValue(id, out var tech) ? tech : null;
}

public static class LDB
{
    public static TechProtoSet techs;
}

/// <summary>Only whether the tech is unlocked is kept; the game's research progress is not rebuilt.</summary>
public struct TechState
{
    public bool unlocked;

    public TechState(bool unlocked, int curLevel, int maxLevel, long hashUploaded, long hashNeeded, int pointsPerHash)
    {
        this.unlocked = unlocked;
    }
}

public class GameHistoryData
{
    private const int FunctionStationPilerLevel = 29;

    public Dictionary<int, TechState> techStates = new Dictionary<int, TechState>();
    public int stationPilerLevel;

    /// <summary>The game's tech unlock: marks the tech researched and applies its unlock functions.</summary>
    public void UnlockTech(int techId)
    {
        techStates.TryGetValue(techId, out var state);
        state.unlocked = true;
        techStates[techId] = state;
        var tech = LDB.techs.Select(techId);
        for (var index = 0; index < tech.UnlockFunctions.Length; index++)
        {
            if (tech.UnlockFunctions[index] == FunctionStationPilerLevel)
            {
                stationPilerLevel += (int)tech.UnlockValues[index];
            }
        }
    }
}

public class GameData
{
    public GameHistoryData history;

    public void SetForNewGame()
    {
        history = new GameHistoryData { stationPilerLevel = 1 };
    }

    /// <summary>Reads a saved history: the station piler level, then a count and each tech's ID and unlocked flag.</summary>
    public void Import(BinaryReader reader)
    {
        history = new GameHistoryData { stationPilerLevel = reader.ReadInt32() };
        for (var count = reader.ReadInt32(); count > 0; count--)
        {
            history.techStates[reader.ReadInt32()] = new TechState(reader.ReadBoolean(), 0, 0, 0L, 0L, 0);
        }
    }
}

public static class GameMain
{
    public static GameData data;

    /// <summary>The current game's history; null before a game.</summary>
    public static GameHistoryData history => data?.history;
}

public class StationComponent
{
    public int id;

    /// <summary>The station's output stack count; 0 means automatic.</summary>
    public int pilerCount;
}

public class PlanetTransport
{
    public StationComponent[] stationPool;
}

public class UIStationWindow
{
    public bool event_lock;
    public PlanetTransport transport;
    public int _stationId;
    public Slider minPilerSlider = new Slider();
    public Image minPilerSliderFillImage = new Image();
    public Text minPilerValue = new Text();
    public Image techPilerCheck = new Image();

    public void OnStationIdChange()
    {
    }

    public void OnMinPilerValueChange(float value)
    {
    }

    public void OnTechPilerClick()
    {
    }
}

public class UIControlPanelStationInspector
{
    public bool event_lock;
    public PlanetTransport transport;
    public int _stationId;
    public Slider minPilerSlider = new Slider();
    public Image minPilerSliderFillImage = new Image();
    public Text minPilerValue = new Text();
    public Image techPilerCheck = new Image();

    public void OnStationIdChange()
    {
    }

    public void OnMinPilerValueChange(float value)
    {
    }

    public void OnTechPilerClick()
    {
    }
}

public struct Cargo
{
    public int item;
    public byte stack;
    public Vector3 position;
    public Quaternion rotation;
}

/// <summary>The game's piler: gathers cargo from its input into one stack of at most 4 layers, then sends it out.</summary>
public struct PilerComponent
{
    public int item;
    public int stack;
    public float fill;

    /// <summary>Takes one cargo from the input; returns the stack sent out, or an empty cargo.</summary>
    public Cargo InternalUpdate(Cargo input)
    {
        if (input.item > 0 && stack < 4)
        {
            item = input.item;
            stack = Math.Min(4, stack + input.stack);
        }

        fill = stack / 4f;
        if (stack < 4)
        {
            return default;
        }

        var output = new Cargo { item = item, stack = (byte)stack };
        stack = 0;
        return output;
    }
}

/// <summary>The game's sorter; a two-way one puts what it holds on the belt in stacks of up to stackOutput layers.</summary>
public struct InserterComponent
{
    public byte stackOutput;
    public int itemId;
    public int itemCount;

    public Cargo InternalUpdate_Bidirectional()
    {
        var stack = Math.Min(itemCount, stackOutput);
        itemCount -= stack;
        return new Cargo { item = itemId, stack = (byte)stack };
    }
}

public class BuiltinConfig
{
    public Material cargoMat;
}

public static class Configs
{
    public static BuiltinConfig builtin;
}

public class CargoContainer
{
    public Cargo[] cargoPool;
    public int cursor;
    public int poolCapacity;
    public Material cargoMatInst;
    public ComputeBuffer computeBuffer;
    public uint[] args = new uint[5];

    public CargoContainer(int capacity)
    {
        poolCapacity = capacity;
        cargoPool = new Cargo[capacity];
        computeBuffer = new ComputeBuffer(capacity);
        cargoMatInst = new Material(Configs.builtin.cargoMat.shader);
    }

    public void Expand2x()
    {
        poolCapacity *= 2;
        Array.Resize(ref cargoPool, poolCapacity);
        computeBuffer = new ComputeBuffer(poolCapacity);
    }

    /// <summary>Uploads the cargo in use and sets the instance count of the draw; the renderer is not rebuilt.</summary>
    public void Draw()
    {
        computeBuffer.SetData(cargoPool, 0, 0, cursor);
        args[1] = (uint)cursor;
    }
}
