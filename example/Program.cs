// The start: does the part of the game and of BepInEx that the plugin needs, and no more.
// It loads the plugin, starts the game's scene with a few prefabs, lets it rain and unloads the plugin.
using BepInEx;
using FloorsLaddersStairsAreRoofs;
using UnityEngine;

Paths.ConfigPath = args.Length > 0 ? args[0] : Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");

// Load the plugin as BepInEx and the engine would.
var loader = new GameObject("BepInEx_Manager");
loader.AddComponent<FloorsLaddersStairsAreRoofsPlugin>();
loader.SendMessage("Awake");

// Start the game's scene with one prefab for each thing the plugin changes or leaves alone.
GameObject floor = Prefab("wood_floor", Piece.PieceUsage.Roof, leaky: true);
floor.AddComponent<WearNTear>();
GameObject stair = Prefab("wood_stair", Piece.PieceUsage.StairLadder, leaky: true);
GameObject leakyFloor = Prefab("wood_floor_slanted", 0, leaky: true);
GameObject fire = Prefab("fire_pit", 0, leaky: false);
fire.AddComponent<Fireplace>();
fire.GetComponent<Piece>().m_groundOnly = true;
GameObject smelter = Prefab("smelter", 0, leaky: false);
smelter.AddComponent<Smelter>();
smelter.AddComponent<WearNTear>();
smelter.GetComponent<Piece>().m_notOnWood = true;
smelter.GetComponent<Piece>().m_groundPiece = true;
GameObject wall = Prefab("wood_wall", 0, leaky: false);
wall.AddComponent<WearNTear>();

var scene = new GameObject("_NetScene").AddComponent<ZNetScene>();
scene.m_prefabs.AddRange([floor, stair, leakyFloor, fire, smelter, wall]);
scene.gameObject.SendMessage("Awake");

// Let it rain on the floor and the wall for ten minutes.
floor.SendMessage("Awake");
wall.SendMessage("Awake");
WearNTear floorWear = floor.GetComponent<WearNTear>(), wallWear = wall.GetComponent<WearNTear>();
for (float time = 1; time <= 600; time++)
{
    floorWear.UpdateWear(time);
    wallWear.UpdateWear(time);
}
Console.WriteLine($"After ten minutes of rain: floor health {floorWear.m_health}, wall health {wallWear.m_health}");

// Unload the plugin; it saves its settings.
loader.SendMessage("OnDestroy");

static GameObject Prefab(string name, Piece.PieceUsage usage, bool leaky)
{
    var prefab = new GameObject(name);
    prefab.AddComponent<Piece>().m_usage = usage;
    if (leaky) new GameObject("leak_marker") { tag = "leaky" }.transform.SetParent(prefab.transform);
    return prefab;
}
