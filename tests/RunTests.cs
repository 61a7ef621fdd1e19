/*
 * Tests capturing valuables when a level ends and restoring them in the next. Each test builds a
 * level with Host.NewLevel, places gems or orbs at truck-local spots, and leaves through
 * RunManager.ChangeLevel. It then checks the slot's truck_storage.json or Plugin.StoredValuables.
 * Restore is driven by GenerateDone and enough frames, after which stored items appear in the
 * truck and the file holds an empty list. Settings changed after NewLevel decide what is kept and
 * how it returns: zone, filters, cap, retention, persistence and the Photon flags.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace TruckStorage.Tests;

public class RunTests
{
    /// <summary>
    /// InTray lies inside the default zone around the offset (-0.4367, -1.5512, -1.5808); InTruck
    /// lies inside the truck volume but outside that zone.
    /// </summary>
    private static readonly Vector3 InTray = new Vector3(-0.4f, -1.5f, -1.5f);
    private static readonly Vector3 InTruck = new Vector3(1f, -1.4f, 2f);
    /// <summary>
    /// Counted by a static Harmony postfix on PhotonNetwork.InstantiateRoomObject, which Harmony
    /// requires to be static.
    /// </summary>
    private static int _roomObjects;

    private static ValuableObject[] Valuables() => Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None);

    /// <summary>
    /// Values are sorted so assertions do not depend on capture order.
    /// </summary>
    private static float[] SavedValues() => Host.Saved(Host.Slot).Select(i => i.Value).OrderBy(v => v).ToArray();

    private static void LeaveLevel() => RunManager.instance.ChangeLevel(true, false, RunManager.ChangeLevelType.Normal);

    /// <summary>The level is generated and frames run past the spawn delay; the valuables in the scene.</summary>
    private static ValuableObject[] Generate()
    {
        // Frames run 1 s past generation, enough for the delayed restore J3 measures.
        LevelGenerator.instance.GenerateDone();
        Host.Frames(4);
        return Valuables();
    }

    [Fact]
    public void J2_LeavingALevelSavesWhatLiesInTheTruckOnce()
    {
        Host.NewLevel("j2");
        Host.Place(Host.GemPath, InTray, 1200f);
        // Turned 30 degrees relative to the truck; the stored RotY is the y component of that
        // truck-relative quaternion, about 0.2588.
        Host.Place(Host.GemPath, InTruck, 300f).transform.rotation = Host.Truck.rotation * Quaternion.Euler(0f, 30f, 0f);
        // This one lies outside the truck volume, so it is not expected to be saved.
        Host.Place(Host.GemPath, new Vector3(0f, 0f, 20f), 50f);
        // This first change already captures 1200 and 300; the 80 placed afterwards is missing
        // from the file, so leaving again does not capture a second time.
        RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.Normal);
        Host.Place(Host.GemPath, InTruck, 80f);
        LeaveLevel();

        Assert.Equal("Shop", RunManager.instance.levelCurrent);
        Assert.Equal(new[] { ("Gem", 300f), ("Gem", 1200f) }, Host.Saved("j2").OrderBy(i => i.Value));
        // The in-memory list keeps truck-local position and rotation, not world ones.
        var truckItem = Plugin.StoredValuables.Single(i => i.DollarValue == 300f);
        Assert.Equal(InTruck.z, truckItem.PosZ, 3);
        Assert.Equal(Quaternion.Euler(0f, 30f, 0f).y, truckItem.RotY, 3);
    }

    [Fact]
    public void J3_TheNextLevelRestoresTheStoredValuablesInTheTruck()
    {
        Host.NewLevel("j3");
        // 1000 × 0.75 gives the 750 expected after restore.
        Plugin.ValueRetentionMultiplier.Value = 0.75f;
        Host.Place(Host.GemPath, InTruck, 1000f);
        LeaveLevel();
        // Scene valuables are cleared, so only restored items can be found later.
        foreach (var valuable in Valuables()) Object.Destroy(valuable.gameObject);
        LevelGenerator.instance.GenerateDone();
        RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.Normal);
        LevelGenerator.instance.GenerateDone();
        // 2 frames are only 0.5 s, too early for the restore.
        Host.Frames(2);
        Assert.Empty(Valuables());

        Host.Frames(2);
        var restored = Assert.Single(Valuables());
        Assert.Equal("Gem(Clone)", restored.gameObject.name);
        Assert.Equal(750f, Host.Value(restored));
        var local = Host.Truck.InverseTransformPoint(restored.transform.position);
        // The item comes back 0.05 above its stored height, with Z unchanged.
        Assert.Equal(InTruck.y + 0.05f, local.y, 3);
        Assert.Equal(InTruck.z, local.z, 3);
        Assert.Equal(0f, restored.GetComponent<Rigidbody>().velocity.magnitude);
        Assert.Empty(Host.Saved("j3"));
    }

    [Fact]
    public void J4_LoadingASaveSlotLoadsItsOwnStoredList()
    {
        Host.NewLevel("j4");
        Host.Place(Host.GemPath, InTruck, 400f);
        LeaveLevel();

        // Another slot has its own empty list; going back to j4 brings the 400 back at full value,
        // since the multiplier was reset to 1.
        Host.NewLevel("j4-empty");
        Assert.Empty(Generate());
        Host.NewLevel("j4");
        Assert.Equal(400f, Host.Value(Assert.Single(Generate())));
    }

    [Fact]
    public void J5_GameOverEmptiesTheStoredList()
    {
        Host.NewLevel("j5");
        Host.Place(Host.GemPath, InTruck, 400f);
        // With the second argument true the items are still written once, and the list is emptied
        // only when the next level, the Arena, is generated.
        RunManager.instance.ChangeLevel(false, true, RunManager.ChangeLevelType.Normal);
        Assert.Single(Host.Saved("j5"));

        LevelGenerator.instance.GenerateDone();
        Assert.Equal("Arena", RunManager.instance.levelCurrent);
        Assert.Empty(Host.Saved("j5"));
    }

    [Fact]
    public void J8_ValuablesInTheTrayDoNotBreakAndTheWholeTruckIsAnOption()
    {
        Host.NewLevel("j8");
        var inTray = Host.Place(Host.GemPath, InTray, 500f);
        var inTruck = Host.Place(Host.GemPath, InTruck, 500f);
        // The same Break(100) lowers the truck item from 500 to 400 but leaves the tray item at
        // 500.
        inTray.GetComponent<PhysGrabObjectImpactDetector>().Break(100f);
        inTruck.GetComponent<PhysGrabObjectImpactDetector>().Break(100f);
        Assert.Equal(new[] { 500f, 400f }, new[] { Host.Value(inTray), Host.Value(inTruck) });

        Plugin.IndestructibleInEntireTruck.Value = true;
        inTruck.GetComponent<PhysGrabObjectImpactDetector>().Break(100f);
        Assert.Equal(400f, Host.Value(inTruck));
    }

    [Fact]
    public void WithTheModOffNothingIsCapturedOrProtected()
    {
        Host.NewLevel("off");
        var inTray = Host.Place(Host.GemPath, InTray, 500f);
        // The mod is switched off after placing, so neither the break nor leaving the level is
        // expected to be handled.
        Plugin.EnableMod.Value = false;
        inTray.GetComponent<PhysGrabObjectImpactDetector>().Break(100f);
        LeaveLevel();

        Assert.Equal(400f, Host.Value(inTray));
        Assert.False(File.Exists(Path.Combine(Host.Root, "saves", "off", "truck_storage.json")));
    }

    [Fact]
    public void TheTrayZoneRunsFromBelowTheTrayFloorToItsFullHeight()
    {
        Host.NewLevel("zone");
        Plugin.RequireStorageZone.Value = true;
        var c = Plugin.ZoneLocalOffset.Value;
        // Taking c as the zone centre, these two corners are inside at ±0.87 on X, ±0.52 on Z and
        // from 0.29 below to 1.39 above; the next four, just past 0.88, 0.31, 1.41 and 0.53, are
        // outside, and InTruck is outside the zone.
        Host.Place(Host.GemPath, new Vector3(c.x + 0.87f, c.y - 0.29f, c.z + 0.52f), 1f);
        Host.Place(Host.GemPath, new Vector3(c.x - 0.87f, c.y + 1.39f, c.z - 0.52f), 2f);
        Host.Place(Host.GemPath, new Vector3(c.x + 0.88f, c.y, c.z), 3f);
        Host.Place(Host.GemPath, new Vector3(c.x, c.y - 0.31f, c.z), 4f);
        Host.Place(Host.GemPath, new Vector3(c.x, c.y + 1.41f, c.z), 5f);
        Host.Place(Host.GemPath, new Vector3(c.x, c.y, c.z - 0.53f), 6f);
        Host.Place(Host.GemPath, InTruck, 7f);
        LeaveLevel();

        Assert.Equal(new[] { 1f, 2f }, SavedValues());

        // Turned a quarter, the tray's long side runs along the truck's Z, and so does the zone.
        Host.NewLevel("zone");
        Plugin.RequireStorageZone.Value = true;
        // Turned 90 degrees, the extents swap: 0.8 along Z now fits and 0.8 along X no longer
        // does.
        Plugin.ZoneLocalRotationY.Value = 90f;
        Host.Place(Host.GemPath, new Vector3(c.x + 0.5f, c.y, c.z + 0.8f), 8f);
        Host.Place(Host.GemPath, new Vector3(c.x + 0.8f, c.y, c.z), 9f);
        LeaveLevel();

        Assert.Equal(new[] { 8f }, SavedValues());
    }

    [Fact]
    public void AValuableCountsAsInTheTruckByItsRoomItsFlagOrTheLooseBox()
    {
        Host.NewLevel("checks");
        Host.Place(Host.GemPath, InTruck, 1f);
        // (3, 0, 6) is outside the 4 by 4 by 9 room volume yet is expected to be kept by the
        // looser box, while (0, 0, 7) below is expected to be left out.
        Host.Place(Host.GemPath, new Vector3(3f, 0f, 6f), 2f);
        var flagged = Host.Place(Host.GemPath, new Vector3(0f, 0f, 30f), 3f);
        // This one is 30 m away, but its private inTruck flag is set, so it counts by the flag
        // alone.
        AccessTools.Field(typeof(RoomVolumeCheck), "inTruck").SetValue(flagged.GetComponent<RoomVolumeCheck>(), true);
        Host.Place(Host.GemPath, new Vector3(0f, 0f, 7f), 4f);
        LeaveLevel();

        Assert.Equal(new[] { 1f, 2f, 3f }, SavedValues());
    }

    [Fact]
    public void OrbsAndValuablesAreKeptOnlyWhenAllowed()
    {
        Host.NewLevel("orbs");
        Plugin.AllowOrbs.Value = false;
        Host.Place(Host.GemPath, InTruck, 1f);
        Host.Place("Valuables/Enemy Valuable Small", InTruck, 2f);
        LeaveLevel();
        Assert.Equal(new[] { 1f }, SavedValues());

        Host.NewLevel("orbs");
        Plugin.AllowValuables.Value = false;
        Host.Place(Host.GemPath, InTruck, 1f);
        Host.Place("Valuables/Enemy Valuable Small", InTruck, 2f);
        LeaveLevel();
        // The saved prefab name carries no "(Clone)" suffix.
        Assert.Equal(new[] { ("Enemy Valuable Small", 2f) }, Host.Saved("orbs"));
    }

    [Fact]
    public void MaxStoredItemsKeepsTheMostValuable()
    {
        Host.NewLevel("max");
        Plugin.MaxStoredItems.Value = 2;
        // The cap keeps the two highest values, 500 and 300, whatever order they were placed in.
        foreach (var value in new[] { 100f, 500f, 300f }) Host.Place(Host.GemPath, InTruck, value);
        LeaveLevel();

        Assert.Equal(new[] { 300f, 500f }, SavedValues());
    }

    [Fact]
    public void ARestoredValueIsAtLeastOneAndAnUnknownPrefabIsSkipped()
    {
        Host.NewLevel("restore");
        Host.Place(Host.GemPath, InTruck, 4f);
        // No prefab is registered for this name: it is still saved (2 entries) but not spawned on
        // restore.
        var unknown = new GameObject("Mystery Vase");
        unknown.transform.position = Host.Truck.TransformPoint(InTruck);
        unknown.AddComponent<ValuableObject>();
        LeaveLevel();
        Assert.Equal(2, Host.Saved("restore").Length);

        Host.NewLevel("restore");
        // 4 × 0.1 = 0.4, which the restore raises to 1.
        Plugin.ValueRetentionMultiplier.Value = 0.1f;
        Assert.Equal(1f, Host.Value(Assert.Single(Generate())));
        Assert.Empty(Host.Saved("restore"));
    }

    private static void CountRoomObject() => _roomObjects++;

    [Fact]
    public void InMultiplayerTheHostSpawnsThroughPhotonAndAClientNothing()
    {
        // The postfix counts room-object spawns; the patch stays in place for the rest of the
        // process.
        new Harmony("tests.photon").Patch(AccessTools.Method(typeof(PhotonNetwork), nameof(PhotonNetwork.InstantiateRoomObject)),
            postfix: new HarmonyMethod(typeof(RunTests), nameof(CountRoomObject)));
        Host.NewLevel("photon");
        Host.Place(Host.GemPath, InTruck, 10f);
        Host.Place(Host.GemPath, InTray, 20f);
        LeaveLevel();

        Host.NewLevel("photon");
        // A client in a room spawns nothing and leaves the list in place, since the master client
        // then spawns both items.
        PhotonNetwork.InRoom = true;
        Assert.Empty(Generate());
        PhotonNetwork.IsMasterClient = true;
        Assert.Equal(2, Generate().Length);
        Assert.Equal(2, _roomObjects);
    }

    [Fact]
    public void WithoutPersistenceNothingIsWrittenOrRead()
    {
        Host.NewLevel("persist");
        Host.Place(Host.GemPath, InTruck, 10f);
        LeaveLevel();

        Host.NewLevel("persist");
        Plugin.PersistAcrossSaves.Value = false;
        // LoadGame runs again after persistence is turned off, so the slot's saved 10 is not read,
        // and leaving the level does not overwrite it.
        StatsManager.instance.LoadGame("persist");
        Assert.Empty(Generate());
        Host.Place(Host.GemPath, InTruck, 20f);
        LeaveLevel();
        Assert.Equal(new[] { 10f }, SavedValues());
    }
}
