/*
 * Carries valuables left in the truck from one level to the next. When a level ends,
 * CaptureTruckValuables records each qualifying valuable's prefab name, truck-local pose and
 * current dollar value into StoredValuables, then writes that list to a JSON file for the current
 * save. OnLevelReady later builds the tray inside the truck. On the host it also starts
 * SpawnRoutine, which recreates the items relative to the truck, applies their stored values, then
 * empties the list and saves again. IsInsideStorageZone is the box test shared by the live dollar
 * display, the capture step and the breakage-protection check, and private game fields are reached
 * through cached reflection handles.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;

namespace TruckStorage;

[BepInPlugin("com.velvatec.truckstorage", "TruckStorage", "1.2.1")]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Both are assigned in Awake and stay null until it runs. Instance exists so that static code
    /// such as OnLevelReady can start a coroutine on this MonoBehaviour.
    /// </summary>
    internal static ManualLogSource Log = null!;
    internal static Plugin Instance = null!;

    /// <summary>
    /// JsonUtility serializes this as plain public fields. The position is in the truck's local
    /// space and the rotation is relative to the truck's rotation, so a restore depends only on
    /// where the truck is in the next level.
    /// </summary>
    [Serializable]
    internal class SavedValuable
    {
        public string PrefabName = "";
        public float PosX, PosY, PosZ;
        public float RotX, RotY, RotZ, RotW;
        public float DollarValue;

        public Vector3 LocalPos => new Vector3(PosX, PosY, PosZ);
        public Quaternion LocalRot => new Quaternion(RotX, RotY, RotZ, RotW);
    }

    /// <summary>
    /// This list is shared state for the whole class. It is filled by a capture or by LoadFromDisk,
    /// drained by SpawnRoutine and emptied when the arena is entered, and SaveToDisk writes
    /// whatever it holds at the time.
    /// </summary>
    internal static readonly List<SavedValuable> StoredValuables = new List<SavedValuable>();

    internal static ConfigEntry<bool> EnableMod = null!;
    internal static ConfigEntry<bool> ShowStorageZone = null!;
    internal static ConfigEntry<bool> RequireStorageZone = null!;
    internal static ConfigEntry<bool> PersistAcrossSaves = null!;
    internal static ConfigEntry<bool> ClearOnGameOver = null!;
    internal static ConfigEntry<int> MaxStoredItems = null!;
    internal static ConfigEntry<bool> AllowOrbs = null!;
    internal static ConfigEntry<bool> AllowValuables = null!;
    internal static ConfigEntry<float> ValueRetentionMultiplier = null!;
    internal static ConfigEntry<bool> IndestructibleInTray = null!;
    internal static ConfigEntry<bool> IndestructibleInEntireTruck = null!;
    internal static ConfigEntry<bool> ZeroVelocityOnSpawn = null!;
    internal static ConfigEntry<float> SpawnHeightOffset = null!;
    internal static ConfigEntry<float> SpawnDelaySeconds = null!;
    internal static ConfigEntry<bool> ShowValueDisplay = null!;
    internal static ConfigEntry<float> DisplayUpdateInterval = null!;
    internal static ConfigEntry<bool> DisplayShowItemCount = null!;
    internal static ConfigEntry<float> DisplayFontSizeMin = null!;
    internal static ConfigEntry<float> DisplayFontSizeMax = null!;
    internal static ConfigEntry<string> DisplayDollarColorHex = null!;
    internal static ConfigEntry<float> RustIntensity = null!;
    internal static ConfigEntry<float> GrimeIntensity = null!;
    internal static ConfigEntry<float> Glossiness = null!;
    internal static ConfigEntry<float> Metallic = null!;
    internal static ConfigEntry<bool> PixelatedTexture = null!;
    internal static ConfigEntry<bool> EnableSolidRails = null!;
    internal static ConfigEntry<Vector3> ZoneLocalOffset = null!;
    internal static ConfigEntry<float> ZoneLocalRotationY = null!;
    internal static ConfigEntry<Vector3> ZoneVisualScale = null!;
    internal static ConfigEntry<Vector3> ZoneSize = null!;
    internal static ConfigEntry<bool> EnablePlacementHotkeys = null!;
    internal static ConfigEntry<KeyCode> MoveTrayKey = null!;
    internal static ConfigEntry<KeyCode> RotateTrayKey = null!;
    internal static ConfigEntry<bool> EnableDevTestHotkeys = null!;
    internal static ConfigEntry<KeyCode> SpawnTestOrbKey = null!;
    internal static ConfigEntry<KeyCode> SkipLevelKey = null!;

    /// <summary>
    /// AccessTools.Field gives null when a field cannot be found, which is why each use below
    /// checks the handle first or goes through ?. before reading it.
    /// </summary>
    private static readonly FieldInfo FldRoomVolumeCheck = AccessTools.Field(typeof(ValuableObject), "roomVolumeCheck");
    private static readonly FieldInfo FldInTruck = AccessTools.Field(typeof(RoomVolumeCheck), "inTruck");
    private static readonly FieldInfo FldDollarValueCurrent = AccessTools.Field(typeof(ValuableObject), "dollarValueCurrent");
    private static readonly FieldInfo FldDollarValueOverride = AccessTools.Field(typeof(ValuableObject), "dollarValueOverride");
    private static readonly FieldInfo FldSaveFileCurrent = AccessTools.Field(typeof(StatsManager), "saveFileCurrent");

    /// <summary>
    /// FindResourcePath walks these folders in this order, and the first folder whose
    /// Resources.Load succeeds decides the path.
    /// </summary>
    private static readonly string[] SearchFolders =
    {
        "Valuables", "Valuables/01 Tiny", "Valuables/02 Small", "Valuables/03 Medium",
        "Valuables/04 Big", "Valuables/05 Wide", "Valuables/06 Tall", "Valuables/07 Very Tall"
    };

    /// <summary>
    /// This flag limits a capture to one per level. OnLevelReady and ResetCaptureFlag clear it
    /// again.
    /// </summary>
    private static bool _capturedThisLevel;
    /// <summary>
    /// _valueDisplayText is created by CreateValueDisplay and rewritten by Update. The styled flag
    /// stops Update from retrying TryApplyExtractionStyle once that has succeeded, and the timer
    /// counts down to the next refresh of the readout.
    /// </summary>
    private static TMPro.TextMeshPro? _valueDisplayText;
    private static bool _displayStyledFromExtraction = false;
    private static float _displayUpdateTimer;

    /// <summary>
    /// Binds every config entry, hooks the three placement entries so that editing them moves an
    /// existing tray at once, and then applies the Harmony patches.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        Log = Logger;

        EnableMod = Config.Bind("General", "EnableMod", true, "Master switch for TruckStorage.");
        ShowStorageZone = Config.Bind("General", "ShowStorageZone", true, "Show the 3D storage tray inside the truck.");
        RequireStorageZone = Config.Bind("General", "RequireStorageZone", false, "If true, only valuables placed inside the 3D storage tray are saved. If false, anything inside the truck is saved.");
        PersistAcrossSaves = Config.Bind("General", "PersistAcrossSaves", true, "Save and load stored truck items to disk (truck_storage.json) per save slot.");
        ClearOnGameOver = Config.Bind("General", "ClearOnGameOver", true, "Clear stored truck items when entering the Arena / Game Over.");
        // A value of 0 turns the trimming step in CaptureTruckValuables off, and any positive
        // value keeps that many of the most valuable items.
        MaxStoredItems = Config.Bind("General", "MaxStoredItems", 0, new ConfigDescription("Maximum number of items saved per transition (0 = unlimited, keeps highest value first).", new AcceptableValueRange<int>(0, 100)));
        AllowOrbs = Config.Bind("General", "AllowOrbs", true, "Allow enemy orbs (Enemy Valuable) to be saved in the truck.");
        AllowValuables = Config.Bind("General", "AllowValuables", true, "Allow regular map valuables to be saved in the truck.");
        ValueRetentionMultiplier = Config.Bind("General", "ValueRetentionMultiplier", 1.0f, new ConfigDescription("Multiplier applied to saved item values on restore (1.0 = 100%, <1.0 = storage tax, >1.0 = bonus).", new AcceptableValueRange<float>(0.1f, 2.0f)));

        IndestructibleInTray = Config.Bind("Protection", "IndestructibleInTray", true, "Prevent valuables and orbs from breaking or losing value while inside the 3D storage tray.");
        IndestructibleInEntireTruck = Config.Bind("Protection", "IndestructibleInEntireTruck", false, "Prevent valuables and orbs from breaking anywhere inside the truck.");
        ZeroVelocityOnSpawn = Config.Bind("Protection", "ZeroVelocityOnSpawn", true, "Zero out linear and angular velocity when restoring items so they settle cleanly.");
        SpawnHeightOffset = Config.Bind("Protection", "SpawnHeightOffset", 0.05f, new ConfigDescription("Vertical height offset (meters) when restoring items onto the tray.", new AcceptableValueRange<float>(0f, 0.5f)));
        SpawnDelaySeconds = Config.Bind("Protection", "SpawnDelaySeconds", 0.6f, new ConfigDescription("Delay (seconds) after level generation before restoring stored items.", new AcceptableValueRange<float>(0.1f, 3.0f)));

        ShowValueDisplay = Config.Bind("Display", "ShowValueDisplay", true, "Show the live Extraction-style $ readout on the tray display.");
        DisplayUpdateInterval = Config.Bind("Display", "DisplayUpdateInterval", 0.25f, new ConfigDescription("How often (seconds) the live $ display refreshes.", new AcceptableValueRange<float>(0.05f, 2.0f)));
        DisplayShowItemCount = Config.Bind("Display", "DisplayShowItemCount", false, "Also show the number of items in the tray on the display (e.g. $12,500 (5)).");
        DisplayFontSizeMin = Config.Bind("Display", "DisplayFontSizeMin", 0.6f, new ConfigDescription("Minimum auto-size font scale for the $ display.", new AcceptableValueRange<float>(0.2f, 2.0f)));
        DisplayFontSizeMax = Config.Bind("Display", "DisplayFontSizeMax", 1.6f, new ConfigDescription("Maximum auto-size font scale for the $ display.", new AcceptableValueRange<float>(0.4f, 3.0f)));
        DisplayDollarColorHex = Config.Bind("Display", "DisplayDollarColorHex", "#bd4300", "Hex color for the '$' symbol on the display (default #bd4300 matches ExtractionPoint).");

        RustIntensity = Config.Bind("Appearance", "RustIntensity", 1f, new ConfigDescription("Rust intensity on the 3D tray (0 = clean metal, 1.5 = heavy rust).", new AcceptableValueRange<float>(0f, 1.5f)));
        GrimeIntensity = Config.Bind("Appearance", "GrimeIntensity", 1f, new ConfigDescription("Grime/dirt streak intensity on the 3D tray.", new AcceptableValueRange<float>(0f, 1.5f)));
        Glossiness = Config.Bind("Appearance", "Glossiness", 0.2f, new ConfigDescription("Surface glossiness (0 = fully matte, 1 = glossy).", new AcceptableValueRange<float>(0f, 1f)));
        Metallic = Config.Bind("Appearance", "Metallic", 0.3f, new ConfigDescription("Surface metallic strength.", new AcceptableValueRange<float>(0f, 1f)));
        PixelatedTexture = Config.Bind("Appearance", "PixelatedTexture", true, "Use crisp pixelated Point filtering to match R.E.P.O.'s art style.");
        EnableSolidRails = Config.Bind("Appearance", "EnableSolidRails", true, "Enable solid colliders on the 3 side guard rails so orbs cannot roll out.");

        ZoneLocalOffset = Config.Bind("Placement", "ZoneLocalOffset", new Vector3(-0.4367f, -1.5512f, -1.5808f), "Local offset of the 3D storage tray relative to TruckSafetySpawnPoint.");
        ZoneLocalRotationY = Config.Bind("Placement", "ZoneLocalRotationY", 0f, new ConfigDescription("Y rotation (degrees) of the 3D storage tray inside the truck.", new AcceptableValueRange<float>(0f, 360f)));
        ZoneVisualScale = Config.Bind("Placement", "ZoneVisualScale", Vector3.one, "Scale (width, height, depth) of the 3D storage tray.");
        ZoneSize = Config.Bind("Placement", "ZoneSize", new Vector3(1.75f, 1.4f, 1.05f), "Size (width, height, depth) of the 3D storage zone.");
        EnablePlacementHotkeys = Config.Bind("Hotkeys", "EnablePlacementHotkeys", false, "Enable in-game hotkeys to move and rotate the 3D tray.");
        MoveTrayKey = Config.Bind("Hotkeys", "MoveTrayKey", KeyCode.F8, "Hotkey to move the 3D tray to your current position.");
        RotateTrayKey = Config.Bind("Hotkeys", "RotateTrayKey", KeyCode.F9, "Hotkey to rotate the 3D tray by 90 degrees.");
        EnableDevTestHotkeys = Config.Bind("Hotkeys", "EnableDevTestHotkeys", false, "Enable dev test hotkeys (spawn test orb / skip level).");
        SpawnTestOrbKey = Config.Bind("Hotkeys", "SpawnTestOrbKey", KeyCode.F6, "Hotkey to spawn a test orb on the tray.");
        SkipLevelKey = Config.Bind("Hotkeys", "SkipLevelKey", KeyCode.F7, "Hotkey to skip to the next shop/level.");

        // ZoneSize gets no hook here, because IsInsideStorageZone reads it afresh on every call.
        ZoneLocalOffset.SettingChanged += (_, _) => ApplyLiveTrayTransform();
        ZoneLocalRotationY.SettingChanged += (_, _) => ApplyLiveTrayTransform();
        ZoneVisualScale.SettingChanged += (_, _) => ApplyLiveTrayTransform();

        // PatchAll applies every Harmony patch class found in this assembly.
        new Harmony("com.velvatec.truckstorage").PatchAll();
        Log.LogInfo("TruckStorage 1.2.1 loaded.");
    }

    /// <summary>
    /// Does nothing until a tray named TruckStorageZoneVisual exists under the truck. It copies the
    /// raw configured offset, so unlike CreateStorageZoneVisual it does not probe the floor height.
    /// </summary>
    private static void ApplyLiveTrayTransform()
    {
        if (TruckSafetySpawnPoint.instance == null) return;
        var tray = TruckSafetySpawnPoint.instance.transform.Find("TruckStorageZoneVisual");
        if (tray == null) return;
        tray.localPosition = ZoneLocalOffset.Value;
        tray.localRotation = Quaternion.Euler(0f, ZoneLocalRotationY.Value, 0f);
        tray.localScale = ZoneVisualScale.Value;
    }

    /// <summary>
    /// Clearing the flag lets CaptureTruckValuables run again within the same level.
    /// </summary>
    internal static void ResetCaptureFlag()
    {
        _capturedThisLevel = false;
    }

    /// <summary>
    /// The skip-level hotkey is handled first and returns early. Everything after it needs both the
    /// truck and the tray to exist: first the throttled dollar readout, then the placement hotkeys,
    /// then the test-orb hotkey.
    /// </summary>
    private void Update()
    {
        if (!EnableMod.Value) return;

        // Only the host or a singleplayer game may change the level. The return also stops
        // anything else from running on that frame.
        if (EnableDevTestHotkeys.Value && SemiFunc.IsMasterClientOrSingleplayer() && Input.GetKeyDown(SkipLevelKey.Value))
        {
            if (RunManager.instance != null)
            {
                Log.LogInfo("[DevTest] Triggering ChangeLevel(true, false, Normal)...");
                RunManager.instance.ChangeLevel(true, false, RunManager.ChangeLevelType.Normal);
                return;
            }
        }

        if (TruckSafetySpawnPoint.instance == null) return;
        var truck = TruckSafetySpawnPoint.instance.transform;
        var tray = truck.Find("TruckStorageZoneVisual");
        if (tray == null) return;

        // Auto-updating Extraction style $ display on tray
        if (ShowValueDisplay.Value && _valueDisplayText != null)
        {
            // Styling is retried on every frame until an ExtractionPoint that has a haulGoalScreen
            // can be found.
            if (!_displayStyledFromExtraction)
            {
                TryApplyExtractionStyle(_valueDisplayText);
            }

            // The timer counts down by frame time. With the default interval of 0.25 s at 60 fps,
            // the readout is rebuilt about every 15 frames.
            _displayUpdateTimer -= Time.deltaTime;
            if (_displayUpdateTimer <= 0f)
            {
                _displayUpdateTimer = DisplayUpdateInterval.Value;

                // Each value is rounded before it is added. For example, 100.4 and 200.6 give 100
                // + 201 = 301.
                int totalDollars = 0;
                int itemCount = 0;
                var all = FindObjectsByType<ValuableObject>(FindObjectsSortMode.None);
                foreach (var valuable in all)
                {
                    if (valuable == null || !valuable.gameObject.activeInHierarchy) continue;
                    var localPos = truck.InverseTransformPoint(valuable.transform.position);
                    if (!IsInsideStorageZone(localPos)) continue;

                    float dv = FldDollarValueCurrent != null ? (float)FldDollarValueCurrent.GetValue(valuable) : 0f;
                    totalDollars += Mathf.RoundToInt(dv);
                    itemCount++;
                }

                // A blank or whitespace-only setting falls back to the default colour, and any
                // other value is trimmed.
                string symColor = string.IsNullOrWhiteSpace(DisplayDollarColorHex.Value) ? "#bd4300" : DisplayDollarColorHex.Value.Trim();
                // Mathf.Max keeps a negative total from being shown, so the display reads $0
                // instead.
                string displayStr = $"<color={symColor}>$</color>{SemiFunc.DollarGetString(Mathf.Max(0, totalDollars))}";
                if (DisplayShowItemCount.Value)
                {
                    displayStr += $" ({itemCount})";
                }

                // Taking the minimum keeps the auto-size range valid when the config has min above
                // max. For example, min 2.0 and max 0.5 both become 0.5.
                _valueDisplayText.fontSizeMin = Mathf.Min(DisplayFontSizeMin.Value, DisplayFontSizeMax.Value);
                _valueDisplayText.fontSizeMax = DisplayFontSizeMax.Value;
                _valueDisplayText.text = displayStr;
            }
        }

        if (EnablePlacementHotkeys.Value)
        {
            // The player's position is converted into truck-local space, and its Y is snapped to
            // the floor using the player's own Y as the fallback. The result is then stored in the
            // config and saved, and the SettingChanged hook applies that same value to the tray
            // again.
            if (Input.GetKeyDown(MoveTrayKey.Value) && PlayerAvatar.instance != null)
            {
                var localPos = truck.InverseTransformPoint(PlayerAvatar.instance.transform.position);
                localPos.y = GetTruckFloorLocalY(truck, localPos.y);
                tray.localPosition = localPos;
                ZoneLocalOffset.Value = localPos;
                Config.Save();
                Log.LogInfo($"Moved TruckStorage tray to local={localPos} (saved to config)");
            }
            else if (Input.GetKeyDown(RotateTrayKey.Value))
            {
                // The angle wraps so it stays within the accepted 0–360 range. For example, 270 +
                // 90 gives 360, which wraps to 0.
                var y = (ZoneLocalRotationY.Value + 90f) % 360f;
                tray.localRotation = Quaternion.Euler(0f, y, 0f);
                ZoneLocalRotationY.Value = y;
                Config.Save();
                Log.LogInfo($"Rotated TruckStorage tray to Y={y} (saved to config)");
            }
        }

        // Host or singleplayer only. Online, the orb is spawned as a Photon room object under the
        // Valuables resource folder, and offline it is a plain local Instantiate.
        if (EnableDevTestHotkeys.Value && SemiFunc.IsMasterClientOrSingleplayer() && Input.GetKeyDown(SpawnTestOrbKey.Value))
        {
            if (AssetManager.instance != null && AssetManager.instance.enemyValuableSmall != null)
            {
                var spawnPos = tray.position + Vector3.up * 0.25f;
                if (SemiFunc.IsMultiplayer())
                {
                    PhotonNetwork.InstantiateRoomObject("Valuables/" + AssetManager.instance.enemyValuableSmall.name, spawnPos, Quaternion.identity, 0, null);
                }
                else
                {
                    UnityEngine.Object.Instantiate(AssetManager.instance.enemyValuableSmall, spawnPos, Quaternion.identity);
                }
                Log.LogInfo($"[DevTest] Spawned test orb on tray at {spawnPos}");
            }
        }
    }

    /// <summary>
    /// True only inside a real level, which rules out the shop, the lobby and the arena. This gate
    /// applies to both capturing and restoring.
    /// </summary>
    private static bool IsPlayableLevel()
    {
        return RunManager.instance != null
            && SemiFunc.RunIsLevel()
            && !SemiFunc.RunIsShop()
            && !SemiFunc.RunIsLobby()
            && !SemiFunc.RunIsArena();
    }

    /// <summary>
    /// Runs only on the host or in singleplayer, and at most once per level. It scans every active
    /// ValuableObject and keeps those that pass the orb or valuable switches and the location rule,
    /// then trims the result, replaces StoredValuables and saves.
    /// </summary>
    internal static void CaptureTruckValuables()
    {
        if (!EnableMod.Value || _capturedThisLevel) return;
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !IsPlayableLevel()) return;
        if (TruckSafetySpawnPoint.instance == null) return;

        _capturedThisLevel = true;
        var truck = TruckSafetySpawnPoint.instance.transform;
        var captured = new List<SavedValuable>();

        var all = FindObjectsByType<ValuableObject>(FindObjectsSortMode.None);
        foreach (var valuable in all)
        {
            if (valuable == null || valuable.gameObject == null || !valuable.gameObject.activeInHierarchy) continue;

            // Removing "(Clone)" makes the name match the prefab asset, which FindResourcePath
            // later needs in order to load it.
            string goName = valuable.gameObject.name.Replace("(Clone)", "").Trim();
            // An object counts as an orb when its name contains "Enemy Valuable", in any letter
            // case. Everything else is treated as a regular valuable.
            bool isOrb = goName.IndexOf("Enemy Valuable", StringComparison.OrdinalIgnoreCase) >= 0;

            if (isOrb && !AllowOrbs.Value) continue;
            if (!isOrb && !AllowValuables.Value) continue;

            var localPos = truck.InverseTransformPoint(valuable.transform.position);
            bool insideZone = IsInsideStorageZone(localPos);

            if (RequireStorageZone.Value)
            {
                if (!insideZone) continue;
            }
            else
            {
                // Default: If at least anywhere inside the truck
                bool inTruck = false;
                // Any one of four tests keeps the item: the room volume at its position is marked
                // Truck, its roomVolumeCheck reports inTruck, it lies inside the tray zone, or it
                // falls within a loose truck-local box of ±3.5 in X, -2.5 to 3.5 in Y and ±6.5 in
                // Z.
                if (SemiFunc.GetRoomVolumeAtPosition(valuable.transform.position, out RoomVolume rv, out _) && rv != null && rv.Truck)
                {
                    inTruck = true;
                }

                var roomCheck = FldRoomVolumeCheck?.GetValue(valuable) as RoomVolumeCheck;
                bool fallbackInTruck = roomCheck != null && FldInTruck != null && (bool)FldInTruck.GetValue(roomCheck);
                bool looseFallback = Mathf.Abs(localPos.x) <= 3.5f && localPos.y >= -2.5f && localPos.y <= 3.5f && Mathf.Abs(localPos.z) <= 6.5f;

                if (!inTruck && !fallbackInTruck && !insideZone && !looseFallback) continue;
            }

            float dollarValue = FldDollarValueCurrent != null ? (float)FldDollarValueCurrent.GetValue(valuable) : 0f;
            // Removing the truck's rotation here lets SpawnRoutine multiply by the new truck's
            // rotation to rebuild the same orientation.
            var relRot = Quaternion.Inverse(truck.rotation) * valuable.transform.rotation;

            captured.Add(new SavedValuable
            {
                PrefabName = goName,
                PosX = localPos.x, PosY = localPos.y, PosZ = localPos.z,
                RotX = relRot.x, RotY = relRot.y, RotZ = relRot.z, RotW = relRot.w,
                DollarValue = dollarValue
            });
        }

        // Items are sorted by value, highest first, and the tail is cut off. For example, with a
        // maximum of 3 and values 50, 400, 10, 300, 200, the sort gives 400, 300, 200, 50, 10 and
        // the items kept are 400, 300 and 200.
        if (MaxStoredItems.Value > 0 && captured.Count > MaxStoredItems.Value)
        {
            captured.Sort((a, b) => b.DollarValue.CompareTo(a.DollarValue));
            captured.RemoveRange(MaxStoredItems.Value, captured.Count - MaxStoredItems.Value);
        }

        // The new capture replaces whatever was stored before rather than being added to it.
        StoredValuables.Clear();
        StoredValuables.AddRange(captured);
        foreach (var item in StoredValuables)
        {
            Log.LogInfo($"  + Captured {item.PrefabName} (${item.DollarValue:0})");
        }
        Log.LogInfo($"Captured {StoredValuables.Count} valuables/orbs inside the truck.");

        // If no save file name is available, SaveToDisk returns without writing anything.
        SaveToDisk(GetCurrentSaveFileName());
    }

    internal static bool IsInsideStorageZone(Vector3 localPos)
    {
        // A box in the tray's frame: the truck-local point is turned back about the offset by the
        // tray's Y rotation. X and Z are centred on the configured offset, but Y runs from 0.3 below
        // the offset up to a full ZoneSize.y above it, because the offset marks the tray floor,
        // not its middle. With the default size (1.75, 1.4, 1.05) that is ±0.875 along the tray's
        // X, ±0.525 along its Z, and -0.3 to +1.4 in Y.
        var center = ZoneLocalOffset.Value;
        localPos = center + Quaternion.Inverse(Quaternion.Euler(0f, ZoneLocalRotationY.Value, 0f)) * (localPos - center);
        var half = ZoneSize.Value * 0.5f;
        return Mathf.Abs(localPos.x - center.x) <= half.x
            && localPos.y >= center.y - 0.3f
            && localPos.y <= center.y + ZoneSize.Value.y
            && Mathf.Abs(localPos.z - center.z) <= half.z;
    }

    /// <summary>
    /// Returns true when the position is inside the tray zone and tray protection is on, or when it
    /// is inside a room volume marked Truck and whole-truck protection is on. In every other case
    /// it returns false, including when the mod is off or no truck exists.
    /// </summary>
    internal static bool IsProtectedInTruck(Vector3 worldPos)
    {
        if (!EnableMod.Value || TruckSafetySpawnPoint.instance == null) return false;
        if (!IndestructibleInTray.Value && !IndestructibleInEntireTruck.Value) return false;

        var localPos = TruckSafetySpawnPoint.instance.transform.InverseTransformPoint(worldPos);

        if (IndestructibleInTray.Value && IsInsideStorageZone(localPos))
        {
            return true;
        }

        if (IndestructibleInEntireTruck.Value)
        {
            if (SemiFunc.GetRoomVolumeAtPosition(worldPos, out var rv, out _) && rv != null && rv.Truck)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// In the arena, with ClearOnGameOver set, the stored list is emptied and that empty list is
    /// saved before returning. Otherwise only playable levels go on to reset the capture flag,
    /// build the tray and, on the host, start the restore.
    /// </summary>
    internal static void OnLevelReady()
    {
        if (!EnableMod.Value) return;

        if (ClearOnGameOver.Value && SemiFunc.RunIsArena())
        {
            StoredValuables.Clear();
            SaveToDisk(GetCurrentSaveFileName());
            return;
        }

        if (!IsPlayableLevel()) return;

        _capturedThisLevel = false;

        if (ShowStorageZone.Value)
        {
            CreateStorageZoneVisual();
        }

        if (SemiFunc.IsMasterClientOrSingleplayer() && StoredValuables.Count > 0)
        {
            Instance.StartCoroutine(SpawnRoutine());
        }
    }

    /// <summary>
    /// Building the tray happens only once per truck, because an existing child named
    /// TruckStorageZoneVisual ends the method early. If LoadEmbeddedTray returns null, a warning is
    /// logged and nothing is added.
    /// </summary>
    private static void CreateStorageZoneVisual()
    {
        if (TruckSafetySpawnPoint.instance == null) return;
        var truck = TruckSafetySpawnPoint.instance.transform;

        if (truck.Find("TruckStorageZoneVisual") != null) return;

        var tray = ObjModelLoader.LoadEmbeddedTray(truck, "TruckStorageZoneVisual");
        if (tray == null)
        {
            Log.LogWarning("Failed to load embedded 3D tray model.");
            return;
        }

        // Passing false for worldPositionStays makes the local values set below relative to the
        // truck.
        tray.transform.SetParent(truck, false);

        // Dynamically adjust Y offset to match truck floor height
        var pos = ZoneLocalOffset.Value;
        // Only the tray's placed Y is adjusted to the floor. ZoneLocalOffset itself stays as
        // configured, and that unadjusted value is what IsInsideStorageZone uses.
        pos.y = GetTruckFloorLocalY(truck, pos.y);
        tray.transform.localPosition = pos;

        tray.transform.localRotation = Quaternion.Euler(0f, ZoneLocalRotationY.Value, 0f);
        tray.transform.localScale = ZoneVisualScale.Value;

        // Layout alignment colliders
        AddBoxCollider(tray, new Vector3(0f, 0.033f, 0f), new Vector3(1.75f, 0.067f, 1.05f));

        if (EnableSolidRails.Value)
        {
            // The three rails sit at the back (z = -0.47) and at both sides (x = ±0.82), which
            // leaves the +Z edge open.
            AddBoxCollider(tray, new Vector3(0f, 0.18f, -0.47f), new Vector3(1.75f, 0.28f, 0.1f));
            AddBoxCollider(tray, new Vector3(-0.82f, 0.18f, 0f), new Vector3(0.1f, 0.28f, 1.05f));
            AddBoxCollider(tray, new Vector3(0.82f, 0.18f, 0f), new Vector3(0.1f, 0.28f, 1.05f));
        }

        if (ShowValueDisplay.Value)
        {
            CreateValueDisplay(tray);
        }
    }

    /// <summary>
    /// Creates a TextMeshPro label parented to the tray, 0.62 above it near the back rail and
    /// turned 180 degrees. It resets the styled flag so that this new label gets styled, then hands
    /// the label to Update through _valueDisplayText.
    /// </summary>
    private static void CreateValueDisplay(GameObject tray)
    {
        var obj = new GameObject("ValueDisplayText");
        obj.transform.SetParent(tray.transform, false);

        obj.transform.localPosition = new Vector3(0f, 0.62f, -0.425f);
        obj.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
        obj.transform.localScale = Vector3.one;

        var tmp = obj.AddComponent<TMPro.TextMeshPro>();
        tmp.alignment = TMPro.TextAlignmentOptions.Center;
        tmp.fontSize = 1.45f;
        tmp.enableAutoSizing = true;
        tmp.fontSizeMin = Mathf.Min(DisplayFontSizeMin.Value, DisplayFontSizeMax.Value);
        tmp.fontSizeMax = DisplayFontSizeMax.Value;
        tmp.rectTransform.sizeDelta = new Vector2(0.6f, 0.18f);
        tmp.color = new Color(1f, 0.85f, 0.22f, 1f); // Temporary initial gold color

        // Use configured color for symbol + placeholder $0
        string symColor = string.IsNullOrWhiteSpace(DisplayDollarColorHex.Value) ? "#bd4300" : DisplayDollarColorHex.Value.Trim();
        tmp.text = $"<color={symColor}>$</color>0";

        _displayStyledFromExtraction = false;
        TryApplyExtractionStyle(tmp);

        _valueDisplayText = tmp;
    }

    private static void TryApplyExtractionStyle(TMPro.TextMeshPro target)
    {
        // FindObjectsInactive.Include means an inactive extraction point can also supply the font.
        // The flag is set only when a haulGoalScreen was found and copied.
        var extractionPoint = UnityEngine.Object.FindFirstObjectByType<ExtractionPoint>(FindObjectsInactive.Include);
        if (extractionPoint != null && extractionPoint.haulGoalScreen != null)
        {
            target.font = extractionPoint.haulGoalScreen.font;
            target.fontSharedMaterial = extractionPoint.haulGoalScreen.fontSharedMaterial;
            target.color = extractionPoint.haulGoalScreen.color;
            _displayStyledFromExtraction = true;
        }
    }

    /// <summary>
    /// Unity allows several BoxColliders on one GameObject, so each call adds a new collider rather
    /// than replacing one.
    /// </summary>
    private static void AddBoxCollider(GameObject parent, Vector3 center, Vector3 size)
    {
        var col = parent.AddComponent<BoxCollider>();
        col.center = center;
        col.size = size;
    }

    /// <summary>
    /// Casts down 4 m from 0.2 above the truck's origin, skipping triggers and colliders whose
    /// names contain TruckStorageZoneVisual or Player. RaycastAll returns hits in no guaranteed
    /// order, so the loop keeps the nearest one itself. For example, with an unrotated truck, the
    /// nearest hit 1.5 below the origin gives local Y -1.5 + 0.005 = -1.495, and with no hit at all
    /// the fallback is returned.
    /// </summary>
    private static float GetTruckFloorLocalY(Transform truck, float fallbackY)
    {
        var hits = Physics.RaycastAll(truck.position + Vector3.up * 0.2f, Vector3.down, 4.0f);
        float closest = float.MaxValue;
        float result = fallbackY;
        foreach (var hit in hits)
        {
            if (hit.collider == null || hit.collider.isTrigger) continue;
            string n = hit.collider.gameObject.name;
            if (n.Contains("TruckStorageZoneVisual") || n.Contains("Player")) continue;
            if (hit.distance < closest)
            {
                closest = hit.distance;
                var local = truck.InverseTransformPoint(hit.point);
                result = local.y + 0.005f;
            }
        }
        return result;
    }

    private static IEnumerator SpawnRoutine()
    {
        // The wait gives level generation time to settle before the items appear.
        yield return new WaitForSeconds(SpawnDelaySeconds.Value);

        if (TruckSafetySpawnPoint.instance == null)
        {
            Log.LogWarning("TruckSafetySpawnPoint not found on level load.");
            yield break;
        }

        var truck = TruckSafetySpawnPoint.instance.transform;
        int spawned = 0;

        foreach (var item in StoredValuables)
        {
            string? path = FindResourcePath(item.PrefabName);
            if (path == null)
            {
                Log.LogWarning($"Could not find resource path for '{item.PrefabName}'.");
                continue;
            }

            // Items come back at their saved truck-local pose, raised by SpawnHeightOffset in
            // world up so they do not start inside the floor.
            var pos = truck.TransformPoint(item.LocalPos) + Vector3.up * SpawnHeightOffset.Value;
            var rot = truck.rotation * item.LocalRot;

            GameObject? newObj = null;

            // Online, a Photon room object takes the same resource path. Offline, the prefab is
            // loaded and instantiated locally, and a failed load simply leaves newObj null.
            if (SemiFunc.IsMultiplayer())
            {
                newObj = PhotonNetwork.InstantiateRoomObject(path, pos, rot, 0, null);
            }
            else
            {
                var prefab = Resources.Load<GameObject>(path);
                if (prefab != null)
                {
                    newObj = UnityEngine.Object.Instantiate(prefab, pos, rot);
                }
            }

            if (newObj != null)
            {
                var valuable = newObj.GetComponent<ValuableObject>();
                if (valuable != null)
                {
                    // For example, 1234 × 0.8 = 987.2, which rounds to 987. The Max keeps tiny
                    // results from reaching zero, so 0.4 × 1 rounds to 0 and becomes 1.
                    int restored = Mathf.Max(1, Mathf.RoundToInt(item.DollarValue * ValueRetentionMultiplier.Value));
                    // The value is written into the private dollarValueOverride field, and the
                    // write is skipped if that field could not be found.
                    FldDollarValueOverride?.SetValue(valuable, restored);
                }

                if (ZeroVelocityOnSpawn.Value)
                {
                    var rb = newObj.GetComponent<Rigidbody>();
                    if (rb != null)
                    {
                        rb.velocity = Vector3.zero;
                        rb.angularVelocity = Vector3.zero;
                    }
                }
                spawned++;
            }
        }

        // The spawned count can be lower than the list size when a path or prefab could not be
        // resolved. The list is still cleared and saved afterwards, so no item is restored twice.
        Log.LogInfo($"Restored {spawned}/{StoredValuables.Count} valuables/orbs into the truck.");
        StoredValuables.Clear();
        SaveToDisk(GetCurrentSaveFileName());
    }

    /// <summary>
    /// Returns null when StatsManager is not ready or its saveFileCurrent field could not be found.
    /// </summary>
    internal static string? GetCurrentSaveFileName()
    {
        if (StatsManager.instance == null || FldSaveFileCurrent == null) return null;
        return FldSaveFileCurrent.GetValue(StatsManager.instance) as string;
    }

    [Serializable]
    private class StorageSaveData
    {
        public List<SavedValuable> Items = new List<SavedValuable>();
    }

    /// <summary>
    /// Writes only when persistence is on, a name is given and the save folder already exists. An
    /// empty list is still written, which is how clearing the list survives a reload, and any I/O
    /// error is logged rather than thrown.
    /// </summary>
    internal static void SaveToDisk(string? saveFileName)
    {
        if (!PersistAcrossSaves.Value || string.IsNullOrWhiteSpace(saveFileName)) return;
        try
        {
            string gameSavesRoot = Path.Combine(Application.persistentDataPath, "saves");
            string saveDir = Path.Combine(gameSavesRoot, saveFileName);
            if (!Directory.Exists(saveDir)) return;

            string filePath = Path.Combine(saveDir, "truck_storage.json");
            // A fresh list wrapped in StorageSaveData is written, because JsonUtility cannot
            // serialize a bare List as its root value.
            var data = new StorageSaveData { Items = new List<SavedValuable>(StoredValuables) };
            File.WriteAllText(filePath, JsonUtility.ToJson(data, true));
        }
        catch (Exception ex)
        {
            Log.LogError($"SaveToDisk error: {ex.Message}");
        }
    }

    internal static void LoadFromDisk(string? saveFileName)
    {
        // The list is cleared first, so it ends up empty whenever persistence is off, the name is
        // blank, the file is missing or reading fails.
        StoredValuables.Clear();
        if (!PersistAcrossSaves.Value || string.IsNullOrWhiteSpace(saveFileName)) return;
        try
        {
            string gameSavesRoot = Path.Combine(Application.persistentDataPath, "saves");
            string filePath = Path.Combine(gameSavesRoot, saveFileName, "truck_storage.json");

            if (File.Exists(filePath))
            {
                var data = JsonUtility.FromJson<StorageSaveData>(File.ReadAllText(filePath));
                if (data?.Items != null)
                {
                    StoredValuables.AddRange(data.Items);
                    Log.LogInfo($"Loaded {StoredValuables.Count} stored truck valuables from {saveFileName}.");
                }
            }
        }
        catch (Exception ex)
        {
            Log.LogError($"LoadFromDisk error: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns the first folder-plus-name path that Resources.Load can find, or null if none of the
    /// folders holds it. That path is used both for Photon spawning and for local loading.
    /// </summary>
    private static string? FindResourcePath(string prefabName)
    {
        foreach (var folder in SearchFolders)
        {
            var candidate = folder + "/" + prefabName;
            if (Resources.Load<GameObject>(candidate) != null)
                return candidate;
        }
        return null;
    }
}
