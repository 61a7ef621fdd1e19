/*
 * Runs TruckStorage through a short game: it builds a truck with a trigger volume, a spawn point
 * and a floor, registers three valuable prefabs, adds the plug-in, loads slot SLOT_1 and generates
 * level 1. It places four priced valuables, runs frames and prints the tray display. It then moves
 * to the shop, destroying every valuable, and on to level 2, where it prints each valuable found
 * with its value and truck-local position. The config path must be set before the plug-in is
 * added, because its base constructor opens the config file.
 */
using System;
using System.IO;
using BepInEx;
using HarmonyLib;
using TMPro;
using TruckStorage;
using UnityEngine;
using Object = UnityEngine.Object;

// The host's part: what the game and BepInEx do around the plug-in, played with the stand-ins.
var root = Path.Combine(Path.GetTempPath(), "TruckStorageExample");
if (Directory.Exists(root)) Directory.Delete(root, true);
Paths.ConfigPath = Path.Combine(root, "BepInEx", "config");
Application.persistentDataPath = root;
Directory.CreateDirectory(Path.Combine(root, "saves", "SLOT_1"));

var game = new GameObject("Game");
game.AddComponent<RunManager>();
game.AddComponent<StatsManager>();
game.AddComponent<LevelGenerator>();

// The truck: its room volume, the spawn point the tray hangs under, and a floor 1.6 m below it.
var truck = new GameObject("Truck");
truck.transform.position = new Vector3(20f, 0f, -8f);
var volume = truck.AddComponent<BoxCollider>();
volume.isTrigger = true;
volume.size = new Vector3(4f, 4f, 9f);
truck.AddComponent<RoomVolume>().Truck = true;
var spawnPoint = new GameObject("Truck Safety Spawn Point");
spawnPoint.transform.SetParent(truck.transform, false);
spawnPoint.AddComponent<TruckSafetySpawnPoint>();
var floor = new GameObject("Truck Floor");
floor.transform.SetParent(truck.transform, false);
floor.transform.localPosition = new Vector3(0f, -1.7f, 0f);
floor.AddComponent<BoxCollider>().size = new Vector3(3.5f, 0.2f, 8f);

foreach (var path in new[] { "Valuables/01 Tiny/Diamond", "Valuables/03 Medium/Vase", "Valuables/04 Big/Grandfather Clock" })
{
    var prefab = new GameObject(path.Substring(path.LastIndexOf('/') + 1));
    prefab.AddComponent<RoomVolumeCheck>();
    prefab.AddComponent<ValuableObject>();
    prefab.AddComponent<Rigidbody>();
    // Register takes each prefab out of the scene, so FindObjectsByType later sees only the placed
    // clones and never these templates.
    Resources.Register(path, prefab);
}

Console.WriteLine("== BepInEx adds the plug-in, the game loads save slot SLOT_1 and generates level 1");
new GameObject("BepInEx_Manager").AddComponent<Plugin>();
StatsManager.instance.LoadGame("SLOT_1");
LevelGenerator.instance.GenerateDone();

void Place(string path, float x, float y, float z, int value)
{
    // The spawn point sits at the unrotated truck's origin, so truck-local (-0.6, -1.5, -1.4)
    // becomes world (20 - 0.6, -1.5, -8 - 1.4) = (19.4, -1.5, -9.4).
    var item = Object.Instantiate(Resources.Load<GameObject>(path), spawnPoint.transform.TransformPoint(new Vector3(x, y, z)), Quaternion.identity);
    AccessTools.Field(typeof(ValuableObject), "dollarValueOverride").SetValue(item.GetComponent<ValuableObject>(), value);
    Console.WriteLine($"Placed {item.name} worth ${value} at truck-local ({x}, {y}, {z})");
}

Place("Valuables/01 Tiny/Diamond", -0.6f, -1.5f, -1.4f, 12000);
Place("Valuables/03 Medium/Vase", -0.2f, -1.5f, -1.7f, 2500);
Place("Valuables/04 Big/Grandfather Clock", 1.2f, -1.2f, 2.5f, 900);
// Local z 30 is far past the volume's half-depth of 4.5 (world z 22 against a volume spanning
// -12.5 to -3.5), so this vase lies outside the truck.
Place("Valuables/03 Medium/Vase", 0f, 0f, 30f, 4000);

string Display() => spawnPoint.transform.Find("TruckStorageZoneVisual").Find("ValueDisplayText").GetComponent<TextMeshPro>().text;
// Four frames of 0.25 s make one second: the first frame runs Start on the new behaviours, and a
// coroutine waiting one second resumes on the fourth, when 1 - 4 × 0.25 reaches 0.
for (var i = 0; i < 4; i++) Application.RunFrame(0.25f);
Console.WriteLine("Tray display: " + Display());

Console.WriteLine("== Level 1 is left for the shop");
RunManager.instance.ChangeLevel(true, false, RunManager.ChangeLevelType.Normal);
foreach (var valuable in Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None)) Object.Destroy(valuable.gameObject);
LevelGenerator.instance.GenerateDone();

Console.WriteLine("== The shop is left for level 2");
RunManager.instance.ChangeLevel(true, false, RunManager.ChangeLevelType.Normal);
LevelGenerator.instance.GenerateDone();
for (var i = 0; i < 4; i++) Application.RunFrame(0.25f);

foreach (var valuable in Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None))
{
    var value = (float)AccessTools.Field(typeof(ValuableObject), "dollarValueCurrent").GetValue(valuable)!;
    Console.WriteLine($"Restored {valuable.gameObject.name} worth ${value} at truck-local {spawnPoint.transform.InverseTransformPoint(valuable.transform.position)}");
}
Console.WriteLine("Tray display: " + Display());
