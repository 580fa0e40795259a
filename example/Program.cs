// The host's part: loads the plug-in as the loader does, then plays the game's steps that reach each of its jobs.
using System;
using System.IO;
using System.Linq;
using CommonAPI.Systems.ModLocalization;
using StackingEnhancement;
using UnityEngine;
using xiaoye97;

var plugin = new GameObject().AddComponent<Plugin>();

// The game's data load, with a station piler tech as anchor and one of the plug-in's default IDs already taken.
Configs.builtin = new BuiltinConfig { cargoMat = new Material(new Shader { name = "VF Shaders/Batching/Cargo Instancing" }) };
LDB.techs = new TechProtoSet
{
    dataArray = new[]
    {
        new TechProto { ID = 1607, Published = true, Position = new Vector2(41f, 33f), IconPath = "Icons/Tech/1607", UnlockFunctions = new[] { 29 }, UnlockValues = new[] { 3.0 } },
        new TechProto { ID = 9443, Published = true, UnlockFunctions = new int[0] },
    }
};
LDB.techs.OnAfterDeserialize();
LDBTool.LoadData();
var newTechs = LDB.techs.dataArray.Skip(2).ToArray();
foreach (var tech in newTechs)
{
    Console.WriteLine($"Tech {tech.ID} \"{LocalizationModule.Translate(tech.Name)}\": requires {string.Join(",", tech.PreTechs)}, at {tech.Position}");
}

// A new game; the station piler research brings the level to 4, then two of the new techs are researched.
GameMain.data = new GameData();
GameMain.data.SetForNewGame();
var history = GameMain.history;
Console.WriteLine($"New game: {newTechs.Count(tech => history.techStates.ContainsKey(tech.ID))} of the new techs have a state");
foreach (var techId in new[] { 1607, newTechs[0].ID, newTechs[1].ID })
{
    history.UnlockTech(techId);
    Console.WriteLine($"Researched {techId}: station piler level {history.stationPilerLevel}, GetMaxPilerStack {Plugin.GetMaxPilerStack()}");
}

// A station with a fixed count of 2, opened in the station window and in the control panel inspector.
var transport = new PlanetTransport { stationPool = new[] { null, new StationComponent { id = 1 } } };
foreach (dynamic window in new object[] { new UIStationWindow(), new UIControlPanelStationInspector() })
{
    transport.stationPool[1].pilerCount = 2;
    window.transport = transport;
    window._stationId = 1;
    void Show(string step) => Console.WriteLine($"{window.GetType().Name} {step}: pilerCount {transport.stationPool[1].pilerCount}, slider {window.minPilerSlider.value} of {window.minPilerSlider.maxValue}, label {window.minPilerValue.text}");
    window.OnStationIdChange();
    Show("opened");
    window.OnMinPilerValueChange(8f);
    Show("slider to 8");
    window.OnMinPilerValueChange(3f);
    Show("slider to 3");
    window.OnTechPilerClick();
    Show("check clicked");
    window.OnTechPilerClick();
    Show("check clicked again");
}

// A piler fed single items, and pile sorters set to 4 and to 1, each holding 8 items.
var piler = new PilerComponent();
for (var update = 0; update < 12; update++)
{
    var output = piler.InternalUpdate(new Cargo { item = 1101, stack = 1 });
    if (output.stack > 0)
    {
        Console.WriteLine($"Piler sends out a stack of {output.stack}");
    }
}

var sorter = new InserterComponent { stackOutput = 4, itemId = 1101, itemCount = 8 };
Console.WriteLine($"Pile sorter set to 4 puts a stack of {sorter.InternalUpdate_Bidirectional().stack} on the belt; its setting is {sorter.stackOutput} again");
var singleSorter = new InserterComponent { stackOutput = 1, itemId = 1101, itemCount = 8 };
Console.WriteLine($"Pile sorter set to 1 puts a stack of {singleSorter.InternalUpdate_Bidirectional().stack} on the belt");

// A cargo container holding stacks 2, 5 and 8, the last one turned on its side.
var container = new CargoContainer(4) { cursor = 3 };
container.cargoPool[0] = new Cargo { item = 1101, stack = 2 };
container.cargoPool[1] = new Cargo { item = 1101, stack = 5, position = new Vector3(1f, 0f, 0f) };
container.cargoPool[2] = new Cargo { item = 1101, stack = 8, position = new Vector3(2f, 0f, 0f), rotation = new Quaternion(0.7071068f, 0f, 0f, 0.7071068f) };
container.Draw();
Console.WriteLine($"Cargo shader: {Configs.builtin.cargoMat.shader.name}; {container.args[1]} instances drawn, pool capacity {container.poolCapacity}");
for (var index = 0; index < container.args[1]; index++)
{
    var cargo = (Cargo)container.computeBuffer.contents[index];
    Console.WriteLine($"  stack {cargo.stack} at {cargo.position}");
}

// A saved game whose history has the legacy 7-layer tech unlocked.
var save = new MemoryStream();
var writer = new BinaryWriter(save);
writer.Write(4);
writer.Write(1);
writer.Write(9448);
writer.Write(true);
save.Position = 0;
GameMain.data.Import(new BinaryReader(save));
Console.WriteLine($"Save loaded: {newTechs.Count(tech => GameMain.history.techStates.ContainsKey(tech.ID))} of the new techs have a state, station piler level {GameMain.history.stationPilerLevel}, GetMaxPilerStack {Plugin.GetMaxPilerStack()}");

UnityEngine.Object.Destroy(plugin);
Console.WriteLine($"Plug-in destroyed; LDBTool actions hooked: {LDBTool.PreAddDataAction != null}, {LDBTool.PostAddDataAction != null}");
