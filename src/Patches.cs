using HarmonyLib;

namespace TruckStorage;

/// <summary>Captures the truck's valuables before the run moves on to the next level.</summary>
[HarmonyPatch(typeof(RunManager), nameof(RunManager.ChangeLevel))]
internal static class ChangeLevelPatch
{
    private static void Prefix() => Plugin.CaptureTruckValuables();
}

/// <summary>Builds the tray and restores the stored valuables once a level is generated.</summary>
[HarmonyPatch(typeof(LevelGenerator), nameof(LevelGenerator.GenerateDone))]
internal static class GenerateDonePatch
{
    private static void Postfix() => Plugin.OnLevelReady();
}

/// <summary>Loads the stored valuables of the save slot that was just loaded.</summary>
[HarmonyPatch(typeof(StatsManager), nameof(StatsManager.LoadGame))]
internal static class LoadGamePatch
{
    private static void Postfix()
    {
        Plugin.ResetCaptureFlag();
        Plugin.LoadFromDisk(Plugin.GetCurrentSaveFileName());
    }
}

/// <summary>Skips breaking a valuable that is protected in the truck.</summary>
[HarmonyPatch(typeof(PhysGrabObjectImpactDetector), nameof(PhysGrabObjectImpactDetector.Break))]
internal static class BreakPatch
{
    private static bool Prefix(PhysGrabObjectImpactDetector __instance) => !Plugin.IsProtectedInTruck(__instance.transform.position);
}
