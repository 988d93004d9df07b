using HarmonyLib;
namespace CartChargingStation;
/// <summary>What the mod keeps across the levels of one run.</summary>
internal static class RunState
{
    /// <summary>Bought batteries not yet used, placed in the truck on each level.</summary>
    internal static int Pending;
    internal static int Generation;
    internal static bool TestGranted;
    internal static void Install(Harmony harmony)
    {
        System.Type run = Plugin.GameType("RunManager");
        harmony.Patch(Plugin.Method(run, "ChangeLevel", typeof(void)), postfix: new(typeof(RunState), nameof(NextLevel)));
        harmony.Patch(Plugin.Method(run, "ResetProgress", typeof(void)), postfix: new(typeof(RunState), nameof(NewRun)));
    }
    private static void NextLevel() => Generation++;
    private static void NewRun() { Pending = 0; TestGranted = false; }
}
