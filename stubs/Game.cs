// Stand-in for the game's own classes (global namespace), which cannot be had here. It holds only
// what TruckStorage, its example and its tests call: the managers with their `instance` statics set
// in Awake, the run's levels, valuables and their values, room volumes and the truck.
using System.Globalization;
using System.Runtime.CompilerServices;
using Photon.Pun;
using TMPro;
using UnityEngine;

public class RunManager : MonoBehaviour
{
    public enum ChangeLevelType { Normal }

    public static RunManager instance;
    // The level the run is in: "Level", "Shop", "Lobby" or "Arena".
    public string levelCurrent = "Level";

    private void Awake() => instance = this;

    // Moves the run on: a completed level to the shop, a failed run to the arena, else to a level.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeLevel(bool _completedLevel, bool _levelFailed, ChangeLevelType _changeLevelType)
    {
        levelCurrent = _levelFailed ? "Arena" : _completedLevel && levelCurrent == "Level" ? "Shop" : "Level";
    }
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    private string saveFileCurrent = "";

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadGame(string fileName) => saveFileCurrent = fileName;
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator instance;

    private void Awake() => instance = this;

    // Called when the level is built; the level itself is the host's part here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateDone() { }
}

public class TruckSafetySpawnPoint : MonoBehaviour
{
    public static TruckSafetySpawnPoint instance;
    private void Awake() => instance = this;
}

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    private void Awake() => instance = this;
}

public class TruckHealer : MonoBehaviour
{
    public static TruckHealer instance;
    private void Awake() => instance = this;
}

public class ChargingStation : MonoBehaviour
{
    public static ChargingStation instance;
    private void Awake() => instance = this;
}

public class AssetManager : MonoBehaviour
{
    public static AssetManager instance;
    public GameObject enemyValuableSmall;
    private void Awake() => instance = this;
}

public class ExtractionPoint : MonoBehaviour
{
    public TextMeshPro haulGoalScreen;
}

public class RoomVolume : MonoBehaviour
{
    public bool Truck;
}

public class RoomVolumeCheck : MonoBehaviour
{
    private bool inTruck;
}

public class ValuableObject : MonoBehaviour
{
    private RoomVolumeCheck roomVolumeCheck;
    private float dollarValueCurrent;
    private int dollarValueOverride;

    private void Awake() => roomVolumeCheck = GetComponent<RoomVolumeCheck>();

    private void Start()
    {
        if (dollarValueOverride != 0) dollarValueCurrent = dollarValueOverride;
    }

    internal void LoseValue(float valueLost) => dollarValueCurrent -= valueLost;
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Break(float valueLost) => GetComponent<ValuableObject>()?.LoseValue(valueLost);
}

public static class SemiFunc
{
    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    public static bool IsMasterClientOrSingleplayer() => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;
    public static bool RunIsLevel() => RunManager.instance.levelCurrent == "Level";
    public static bool RunIsShop() => RunManager.instance.levelCurrent == "Shop";
    public static bool RunIsLobby() => RunManager.instance.levelCurrent == "Lobby";
    public static bool RunIsArena() => RunManager.instance.levelCurrent == "Arena";
    public static string DollarGetString(int value) => value.ToString("#,0", CultureInfo.InvariantCulture);

    // The room volume whose box collider holds the position, and the position in that volume.
    public static bool GetRoomVolumeAtPosition(Vector3 _position, out RoomVolume _roomVolume, out Vector3 _localPosition)
    {
        foreach (var volume in Object.FindObjectsByType<RoomVolume>(FindObjectsSortMode.None))
        {
            var box = volume.GetComponent<BoxCollider>();
            if (box == null || !box.Contains(_position)) continue;
            _roomVolume = volume;
            _localPosition = volume.transform.InverseTransformPoint(_position);
            return true;
        }
        _roomVolume = null;
        _localPosition = Vector3.zero;
        return false;
    }
}
