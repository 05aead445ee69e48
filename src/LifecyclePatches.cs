/*
 * Harmony postfixes link the armory manager to the game's lifecycle: it calls OnLevelReady when
 * level generation finishes, Cleanup when leaving to the main menu, and ReleaseAllForOutro when
 * the outro starts.
 */
using HarmonyLib;

namespace TruckArmory
{
    [HarmonyPatch]
    internal static class LifecyclePatches
    {
        [HarmonyPatch(typeof(SemiFunc), "OnLevelGenDone")]
        [HarmonyPostfix]
        static void OnLevelGenDonePostfix() => ArmoryManager.OnLevelReady();

        [HarmonyPatch(typeof(RunManager), "LeaveToMainMenu")]
        [HarmonyPostfix]
        static void OnLeaveToMainMenuPostfix() => ArmoryManager.Cleanup();

        [HarmonyPatch(typeof(GameDirector), "OutroStart")]
        [HarmonyPostfix]
        static void OnOutroStartPostfix() => ArmoryManager.ReleaseAllForOutro();
    }
}
