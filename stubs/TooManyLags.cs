// Stand-in for the TooManyLags companion plugin: it registers under the companion's id and
// reports the ai_test phase the world has set for a mob's ZDO, -1 for any other ZDO.
using System.Collections.Generic;
using BepInEx;

namespace TooManyLags
{
    [BepInPlugin("botanic.toomanylags.fgnaddon", "TooManyLags", "0.0.0")]
    public sealed class TooManyLagsPlugin : BaseUnityPlugin { }

    public static class OwnerDebugApi
    {
        private static readonly Dictionary<ZDO, int> phases = new Dictionary<ZDO, int>();
        public static void SetPhase(ZDO zdo, int phase) { phases[zdo] = phase; }
        public static int Phase(ZDO zdo) { int phase; return zdo != null && phases.TryGetValue(zdo, out phase) ? phase : -1; }
    }
}
