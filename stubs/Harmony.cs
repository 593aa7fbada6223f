// Lib.Harmony 2.4.3 has no UnpatchSelf(); this extension hands on to UnpatchAll with the
// instance's own id, so only that instance's patches go.
namespace HarmonyLib
{
    public static class HarmonyUnpatchSelf
    {
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
