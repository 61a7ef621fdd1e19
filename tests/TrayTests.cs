/*
 * Tests the tray model that appears when a level is generated. Tray() calls GenerateDone and finds
 * "TruckStorageZoneVisual" under the spawn point. The tests check its mesh, materials, colliders
 * and how its resources are released, and the value display and its styling. They also check the
 * placement and dev hotkeys and what they write back to the config file, the tray following
 * setting changes, and how it finds the floor. The OBJ parser is called directly through
 * reflection.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Xunit;

namespace TruckStorage.Tests;

public class TrayTests
{
    private static Transform Tray()
    {
        // J6 calls this twice and gets the same tray, so generating again must not add a second
        // one.
        LevelGenerator.instance.GenerateDone();
        return Host.Truck.Find("TruckStorageZoneVisual");
    }

    private static Vector3 SavedOffset()
    {
        // The offset is read back from the config file, where it is stored as JSON like the
        // ZoneSize line in LoadTests.
        var line = File.ReadAllLines(Host.ConfigFile).Single(l => l.StartsWith("ZoneLocalOffset = "));
        return JsonUtility.FromJson<Vector3>(line.Substring("ZoneLocalOffset = ".Length));
    }

    [Fact]
    public void J6_APlayableLevelBuildsOneTexturedTrayThatTakesItsResourcesAlong()
    {
        Host.NewLevel("j6");
        var tray = Tray();
        Assert.Same(tray, Tray());
        Assert.Single(Host.Truck.GetComponentsInChildren<MeshFilter>(true));
        // X and Z come from the offset, but Y is -1.595, resting on the floor's top at -1.6 rather
        // than at the offset's -1.5512.
        Host.Near(new Vector3(-0.4367f, -1.595f, -1.5808f), tray.localPosition);
        Assert.Equal(4, tray.GetComponentsInChildren<BoxCollider>(true).Length);
        var mesh = tray.GetComponent<MeshFilter>().sharedMesh;
        var materials = tray.GetComponent<MeshRenderer>().sharedMaterials;
        Assert.Equal(2, mesh.subMeshCount);
        Assert.Equal(new[] { "Steel", "HazardYellow" }, materials.Select(m => m.name));
        var texture = (Texture2D)materials[0].mainTexture;
        Assert.Equal(FilterMode.Point, texture.filterMode);
        // More than 100 distinct pixel colours shows a generated pattern rather than one flat
        // fill.
        Assert.True(texture.GetPixels().Distinct().Count() > 100);
        Assert.Equal(Plugin.Glossiness.Value, materials[1].GetFloat("_Glossiness"));

        Object.Destroy(tray.gameObject);
        // Unity's == null is true for destroyed objects, so this checks the tray's mesh, material
        // and texture are destroyed with it.
        Assert.True(mesh == null && materials[1] == null && texture == null);
    }

    [Fact]
    public void J7_TheDisplayShowsTheSumInTheTrayInTheExtractionStyle()
    {
        Host.NewLevel("j7");
        var screen = Host.Child(Host.Game.transform, "Extraction", Vector3.zero).AddComponent<ExtractionPoint>();
        screen.haulGoalScreen = screen.gameObject.AddComponent<TextMeshPro>();
        // The display is expected to borrow this extraction screen's font.
        screen.haulGoalScreen.font = new TMP_FontAsset();
        var display = Tray().Find("ValueDisplayText").GetComponent<TextMeshPro>();
        Host.Place(Host.GemPath, new Vector3(-0.4f, -1.5f, -1.5f), 12000f);
        Host.Place(Host.GemPath, new Vector3(-0.8f, -1.5f, -1.2f), 500.4f);
        // Only the first two lie on the tray: 12000 + 500.4 = 12500.4 shows as 12,500, the count
        // is 2, and the 7 at (1, -1.5, 2) is left out.
        Host.Place(Host.GemPath, new Vector3(1f, -1.5f, 2f), 7f);
        Host.Frames(1);
        Assert.Equal("<color=#bd4300>$</color>12,500", display.text);
        Assert.Same(screen.haulGoalScreen.font, display.font);

        Plugin.DisplayShowItemCount.Value = true;
        Host.Frames(1);
        Assert.Equal("<color=#bd4300>$</color>12,500 (2)", display.text);
    }

    [Fact]
    public void J9_HotkeysMoveTheTrayToThePlayerOnTheFloorAndTurnIt()
    {
        Host.NewLevel("j9");
        Plugin.EnablePlacementHotkeys.Value = true;
        var tray = Tray();
        // F8 is expected to move the tray under this player's X and Z (0.3, 0.2) on the floor, and
        // F9 to turn it 90 degrees.
        Host.Child(Host.Truck, "Player", new Vector3(0.3f, 0.5f, 0.2f)).AddComponent<PlayerAvatar>();
        Input.PressKey(KeyCode.F8);
        Host.Frames(1);
        Input.PressKey(KeyCode.F9);
        Host.Frames(1);

        Host.Near(new Vector3(0.3f, -1.595f, 0.2f), tray.localPosition);
        // The moved position is written back to ZoneLocalOffset in the config file.
        Host.Near(tray.localPosition, SavedOffset());
        Assert.Equal(Quaternion.Euler(0f, 90f, 0f).y, tray.localRotation.y, 4);
        Assert.Contains("ZoneLocalRotationY = 90", File.ReadAllText(Host.ConfigFile));
    }

    [Fact]
    public void J10_ChangingThePlacementSettingsMovesTheTray()
    {
        Host.NewLevel("j10");
        var tray = Tray();
        Plugin.ZoneLocalOffset.Value = new Vector3(0.5f, -1f, 0.25f);
        Plugin.ZoneVisualScale.Value = new Vector3(2f, 1f, 1f);
        Plugin.ZoneLocalRotationY.Value = 180f;

        Host.Near(new Vector3(0.5f, -1f, 0.25f), tray.localPosition);
        Assert.Equal(2f, tray.localScale.x);
        // A 180-degree turn about Y is the quaternion (0, 1, 0, 0), so its y component is 1.
        Assert.Equal(1f, tray.localRotation.y, 4);
    }

    [Fact]
    public void J11_DevHotkeysSpawnAnOrbOnTheTrayAndSkipTheLevel()
    {
        Host.NewLevel("j11");
        Plugin.EnableDevTestHotkeys.Value = true;
        var tray = Tray();
        Input.PressKey(KeyCode.F6);
        Host.Frames(1);
        var orb = Assert.Single(Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None));
        Assert.Equal("Enemy Valuable Small(Clone)", orb.gameObject.name);
        // The spawned orb is expected 0.25 above the tray.
        Host.Near(tray.position + Vector3.up * 0.25f, orb.transform.position);

        Input.PressKey(KeyCode.F7);
        Host.Frames(1);
        Assert.Equal("Shop", RunManager.instance.levelCurrent);
        // F7 leaves for the shop, which captures the orb that F6 put on the tray.
        Assert.Equal("Enemy Valuable Small", Assert.Single(Host.Saved("j11")).Name);
    }

    [Fact]
    public void TheTraySitsOnTheNearestSolidFloorBelowTheSpawnPointOrAtTheOffset()
    {
        Host.NewLevel("floor");
        // The collider at -0.5 and the trigger at -1 are both expected to be passed over; the
        // first solid floor below is the truck floor at -1.6, above the ground at -2.5.
        Host.Child(Host.Truck, "Player", new Vector3(0f, -0.5f, 0f)).AddComponent<BoxCollider>();
        Host.Child(Host.Truck, "Ledge", new Vector3(0f, -1f, 0f)).AddComponent<BoxCollider>().isTrigger = true;
        Host.Child(Host.Truck, "Ground", new Vector3(0f, -2.5f, 0f)).AddComponent<BoxCollider>();
        Assert.Equal(-1.595f, Tray().localPosition.y, 4);

        Host.NewLevel("floor");
        // The new level has no Ground, and without the floor nothing lies below, so the tray falls
        // back to the offset's Y.
        Object.Destroy(Host.Truck.parent.Find("Floor").gameObject);
        Assert.Equal(-1.5512f, Tray().localPosition.y, 4);
    }

    [Fact]
    public void FacesAreFannedWoundForTheMirroredXAndACornerMayLackUvAndNormal()
    {
        // One five-corner face mixes v/vt/vn, v, v//vn and v/vt: it fans into (0, 2, 1), (0, 3,
        // 2), (0, 4, 3) with reversed winding, X and normal X negated (2 becomes -2), corners
        // without vt get UV x 0, and a corner without vn gets up.
        var obj = "v 1 0 0\nv 2 0 0\nv 2 1 0\nv 1 1 0\nv 1 2 0\nvt 0.5 0.5\nvn 1 0 0\nf 1/1/1 2 3//1 4/1 5\n";
        // ParseObj is private and static; with an empty material map the face's material uses the
        // Standard shader.
        var tray = (GameObject)AccessTools.Method(typeof(ObjModelLoader), "ParseObj").Invoke(null, new object[] { "t", obj, new Dictionary<string, Material>() })!;
        var mesh = tray.GetComponent<MeshFilter>().sharedMesh;

        Assert.Equal(new[] { 0, 2, 1, 0, 3, 2, 0, 4, 3 }, mesh.GetTriangles(0));
        Assert.Equal(-2f, mesh.vertices[1].x);
        Assert.Equal(-1f, mesh.normals[0].x);
        Assert.Equal(new[] { 0.5f, 0f, 0f, 0.5f }, mesh.uv.Take(4).Select(uv => uv.x));
        Host.Near(Vector3.up, mesh.normals[1]);
        Assert.Equal("Standard", tray.GetComponent<MeshRenderer>().sharedMaterials[0].shader.name);
        Object.Destroy(tray);
    }
}
