/*
 * Harmony patches that read Plugin.MenuOpen on each call and keep no state of their own. The
 * postfixes overwrite the game's results, and the one prefix skips the menu update. Plugin.Awake
 * applies each class explicitly through its own Harmony instance, and OnDestroy removes them.
 */
using HarmonyLib;
using UnityEngine;

namespace BotanicOwnerDebug
{
    // While the settings window is open, game input, cursor capture, scrolling
    // and the pause menu are held back.
    [HarmonyPatch(typeof(Player), "TakeInput")]
    internal static class MenuInputHooks
    {
        [HarmonyPostfix]
        static void After(Player __instance, ref bool __result)
        {
            if (Plugin.MenuOpen && __instance == Player.m_localPlayer) __result = false;
        }
    }
    [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
    internal static class MenuCursorHooks
    {
        [HarmonyPostfix]
        static void After()
        {
            if (Plugin.MenuOpen) { ZCursor.LockState = CursorLockMode.None; ZCursor.Show(); }
        }
    }
    [HarmonyPatch(typeof(PlayerController), "TakeInput")]
    internal static class MenuControllerHooks
    {
        [HarmonyPostfix]
        static void After(ref bool __result) { if (Plugin.MenuOpen) __result = false; }
    }
    [HarmonyPatch(typeof(Menu), "Update")]
    internal static class MenuEscapeHooks
    {
        [HarmonyPrefix]
        static bool Before() { return !Plugin.MenuOpen && Plugin.ClosedOnFrame != Time.frameCount; }
    }
    [HarmonyPatch(typeof(ZInput), "GetMouseScrollWheel")]
    internal static class MenuScrollHooks
    {
        [HarmonyPostfix]
        static void After(ref float __result) { if (Plugin.MenuOpen) __result = 0f; }
    }
}
