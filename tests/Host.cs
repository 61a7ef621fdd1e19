/*
 * Sets up one shared game for all tests. The static constructor writes a config file with
 * MaxStoredItems = 7 into a fresh temp root and points the config and persistent-data paths there.
 * It then adds Plugin to a manager object with console output captured, and records the config
 * text, log and setting value as they stood at load. Each test calls NewLevel to wipe the scene
 * except the manager, reset settings and build a truck, floor and save slot. Place, Saved, Near
 * and Frames then put valuables in truck-local space, read the slot's JSON and advance frames.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TruckStorage.Tests;

/// <summary>
/// The host's part for the tests: the game adds the plug-in once, as BepInEx does, and each test
/// builds a fresh level with a truck around it.
/// </summary>
internal static class Host
{
    internal const string GemPath = "Valuables/01 Tiny/Gem";
    /// <summary>
    /// The GUID gives every test process its own root, so saves and config from an earlier run are
    /// never read.
    /// </summary>
    internal static readonly string Root = Path.Combine(Path.GetTempPath(), "truckstorage-tests-" + Guid.NewGuid().ToString("N"));
    internal static readonly string ConfigFile = Path.Combine(Root, "config", "com.velvatec.truckstorage.cfg");
    internal static readonly string ConfigTextAtLoad;
    internal static readonly string LogAtLoad;
    internal static readonly int MaxStoredItemsAtLoad;
    internal static readonly GameObject Manager;
    internal static readonly GameObject Orb;
    /// <summary>
    /// Game, Truck and Slot are replaced by every NewLevel call and stay null placeholders until
    /// the first one.
    /// </summary>
    internal static GameObject Game = null!;
    internal static Transform Truck = null!;
    internal static string Slot = "";

    static Host()
    {
        // The config is written before Plugin is added, so binding finds MaxStoredItems = 7
        // already present instead of only writing defaults; LoadTests checks both.
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile)!);
        File.WriteAllText(ConfigFile, "[General]\nMaxStoredItems = 7\n");
        Paths.ConfigPath = Path.GetDirectoryName(ConfigFile)!;
        Application.persistentDataPath = Root;
        // The whole temp root, config and save slots included, is deleted when the process exits.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(Root, true);

        // Output is redirected only around AddComponent, so LogAtLoad holds just what the plugin
        // wrote while loading, and the original writer is back before anything else logs.
        var console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        Manager = new GameObject("BepInEx_Manager");
        Manager.AddComponent<Plugin>();
        Console.SetOut(console);
        LogAtLoad = log.ToString();
        // These are read right after load and before any NewLevel, which sets MaxStoredItems to 0,
        // so they show the values binding produced.
        ConfigTextAtLoad = File.ReadAllText(ConfigFile);
        MaxStoredItemsAtLoad = Plugin.MaxStoredItems.Value;

        // Registering the prefabs under resource paths lets Place load them, and the orb prefab is
        // also handed to AssetManager in NewLevel.
        Resources.Register(GemPath, Prefab("Gem"));
        Orb = Prefab("Enemy Valuable Small");
        Resources.Register("Valuables/Enemy Valuable Small", Orb);
    }

    /// <summary>
    /// The Rigidbody starts moving downward, so a restore that zeroes velocity can be seen (J3
    /// asserts a magnitude of 0).
    /// </summary>
    private static GameObject Prefab(string name)
    {
        var prefab = new GameObject(name);
        prefab.AddComponent<RoomVolumeCheck>();
        prefab.AddComponent<ValuableObject>();
        prefab.AddComponent<Rigidbody>().velocity = Vector3.down;
        prefab.AddComponent<PhysGrabObjectImpactDetector>();
        return prefab;
    }

    /// <summary>
    /// A new playable level in single player with the given save slot loaded: managers, a truck
    /// turned 90 degrees whose room volume is marked as the truck, and its floor 1.6 m below the
    /// spawn point. Settings the tests change go back to their defaults.
    /// </summary>
    internal static void NewLevel(string slot)
    {
        // Only root objects are destroyed, which takes their children along; Manager is kept so
        // the plugin is loaded once per process.
        foreach (var t in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None))
        {
            if (t != null && t.parent == null && t.gameObject != Manager) UnityEngine.Object.Destroy(t.gameObject);
        }
        // Every setting any test changes is reset here, so no test depends on the order tests run
        // in.
        Plugin.EnableMod.Value = true;
        Plugin.MaxStoredItems.Value = 0;
        Plugin.RequireStorageZone.Value = false;
        Plugin.AllowOrbs.Value = true;
        Plugin.AllowValuables.Value = true;
        Plugin.PersistAcrossSaves.Value = true;
        Plugin.ValueRetentionMultiplier.Value = 1f;
        Plugin.IndestructibleInEntireTruck.Value = false;
        Plugin.DisplayShowItemCount.Value = false;
        Plugin.EnablePlacementHotkeys.Value = false;
        Plugin.EnableDevTestHotkeys.Value = false;
        // This is the default tray offset; TrayTests expects the tray at this x and z.
        Plugin.ZoneLocalOffset.Value = new Vector3(-0.4367f, -1.5512f, -1.5808f);
        Plugin.ZoneLocalRotationY.Value = 0f;
        Plugin.ZoneVisualScale.Value = Vector3.one;
        // Single player by default; the multiplayer test switches these itself.
        PhotonNetwork.InRoom = false;
        PhotonNetwork.IsMasterClient = false;

        Game = new GameObject("Game");
        Game.AddComponent<RunManager>();
        Game.AddComponent<StatsManager>();
        Game.AddComponent<LevelGenerator>();
        Game.AddComponent<AssetManager>().enemyValuableSmall = Orb;

        // The truck sits at (10, 0, 5) turned 90 degrees, so truck-local and world axes differ and
        // every placement goes through Truck.TransformPoint.
        var truck = new GameObject("Truck");
        truck.transform.position = new Vector3(10f, 0f, 5f);
        truck.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        var volume = truck.AddComponent<BoxCollider>();
        volume.isTrigger = true;
        // This trigger box is the truck's room volume: truck-local (0, 0, 20) lies well past its
        // 4.5 m half-length along Z.
        volume.size = new Vector3(4f, 4f, 9f);
        truck.AddComponent<RoomVolume>().Truck = true;
        // Truck is the spawn point, not the truck root; it sits at the root's origin unrotated, so
        // tests' truck-local coordinates are the same in both frames.
        Truck = Child(truck.transform, "Spawn Point", Vector3.zero).AddComponent<TruckSafetySpawnPoint>().transform;
        // The floor's top is at -1.7 + 0.1 = -1.6, the surface the tray tests expect the tray to
        // rest on.
        var floor = Child(truck.transform, "Floor", new Vector3(0f, -1.7f, 0f)).AddComponent<BoxCollider>();
        floor.size = new Vector3(3.5f, 0.2f, 8f);

        Slot = slot;
        // The slot folder is created before LoadGame, so it already exists when the slot's
        // truck_storage.json is read or written there.
        Directory.CreateDirectory(Path.Combine(Root, "saves", slot));
        StatsManager.instance.LoadGame(slot);
    }

    internal static GameObject Child(Transform parent, string name, Vector3 localPosition)
    {
        var child = new GameObject(name);
        // With worldPositionStays false, the next line's position is taken relative to the parent.
        child.transform.SetParent(parent, false);
        child.transform.localPosition = localPosition;
        return child;
    }

    /// <summary>A valuable from a prefab, placed at a truck-local spot with a value.</summary>
    internal static ValuableObject Place(string path, Vector3 truckLocal, float value)
    {
        // Position and rotation are converted from spawn-point space, and the value is written
        // through reflection to the private dollarValueCurrent field.
        var item = UnityEngine.Object.Instantiate(Resources.Load<GameObject>(path), Truck.TransformPoint(truckLocal), Truck.rotation);
        var valuable = item.GetComponent<ValuableObject>();
        AccessTools.Field(typeof(ValuableObject), "dollarValueCurrent").SetValue(valuable, value);
        return valuable;
    }

    internal static float Value(ValuableObject valuable) => (float)AccessTools.Field(typeof(ValuableObject), "dollarValueCurrent").GetValue(valuable)!;

    /// <summary>The slot's truck_storage.json as (prefab, value) pairs.</summary>
    internal static (string Name, float Value)[] Saved(string slot)
    {
        // This throws if the slot has no file, which is why the mod-off test checks File.Exists
        // instead.
        var json = JsonDocument.Parse(File.ReadAllText(Path.Combine(Root, "saves", slot, "truck_storage.json")));
        return json.RootElement.GetProperty("Items").EnumerateArray()
            .Select(i => (i.GetProperty("PrefabName").GetString()!, i.GetProperty("DollarValue").GetSingle())).ToArray();
    }

    /// <summary>
    /// Each axis is compared to 3 decimal places, because positions pass through rotated transforms
    /// in float math.
    /// </summary>
    internal static void Near(Vector3 expected, Vector3 actual)
    {
        Assert.Equal(expected.x, actual.x, 3);
        Assert.Equal(expected.y, actual.y, 3);
        Assert.Equal(expected.z, actual.z, 3);
    }

    /// <summary>
    /// At the default 0.25 s, Generate's 4 frames make 1 s; J3 sees nothing after 2 frames and the
    /// restore after 4.
    /// </summary>
    internal static void Frames(int count, float deltaTime = 0.25f)
    {
        for (var i = 0; i < count; i++) Application.RunFrame(deltaTime);
    }
}
