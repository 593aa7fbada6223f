/*
 * Maps the enabled flag plus the two filter flags to a display mode, with mobs-only taking
 * precedence over interactive-only, and steps through modes in a fixed cycle.
 */
namespace BotanicOwnerDebug
{
    internal enum DisplayMode { Off, All, InteractiveAndMobs, MobsOnly }
    internal static class DisplayModes
    {
        internal static DisplayMode Current(bool enabled, bool interactiveOnly, bool mobsOnly = false)
        {
            if (!enabled) return DisplayMode.Off;
            return mobsOnly
                ? DisplayMode.MobsOnly
                : interactiveOnly ? DisplayMode.InteractiveAndMobs : DisplayMode.All;
        }
        /// <summary>
        /// Cycles Off → MobsOnly → InteractiveAndMobs → All → Off. The default branch handles All
        /// and any other value.
        /// </summary>
        internal static DisplayMode Next(DisplayMode mode)
        {
            switch (mode)
            {
                case DisplayMode.MobsOnly: return DisplayMode.InteractiveAndMobs;
                case DisplayMode.Off: return DisplayMode.MobsOnly;
                case DisplayMode.InteractiveAndMobs: return DisplayMode.All;
                default: return DisplayMode.Off;
            }
        }
    }
}
