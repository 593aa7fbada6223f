/*
 * Bind looks up an optional assembly's visual bridge type and debug API type by name. It turns
 * their static methods into delegates only when the parameter and return types match, and each
 * call first clears earlier bindings. Category, Phase and Presenting call those delegates when
 * they are bound. Otherwise they fall back to DebugCategories.Classify, to -1, and to a phase of
 * at least 2.
 */
using System;
using System.Reflection;

namespace BotanicOwnerDebug
{
    // Optional read-only bridge to the TooManyLags debug API, bound by
    // reflection for each network connection.
    internal static class TmlDebug
    {
        private static Func<ZNetView, int> category;
        private static Func<ZDO, int> phase;
        private static Func<ZDOID, bool> presenting;
        internal static bool Installed { get; private set; }

        /// <summary>
        /// Supported means the Phase method was found, even if Category or Contains were not.
        /// </summary>
        internal static bool Supported { get { return phase != null; } }

        internal static void Bind(Assembly assembly)
        {
            Installed = assembly != null;
            category = null;
            phase = null;
            presenting = null;
            if (!Installed) return;
            Type bridge = assembly.GetType("TooManyLags.MobBridgeVisual");
            MethodInfo contains = bridge == null ? null : bridge.GetMethod(
                "Contains", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy, null, new[] { typeof(ZDOID) }, null);
            if (contains != null && contains.ReturnType == typeof(bool))
                presenting = (Func<ZDOID, bool>)Delegate.CreateDelegate(typeof(Func<ZDOID, bool>), contains);
            Type debug = assembly.GetType("TooManyLags.OwnerDebugApi");
            // Without the debug API type, Installed stays true but Supported is false, which the
            // settings window reports to the user.
            if (debug == null) return;
            category = Read<ZNetView>(debug, "Category");
            phase = Read<ZDO>(debug, "Phase");
        }

        private static Func<T, int> Read<T>(Type api, string name)
        {
            MethodInfo method = api.GetMethod(name, BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(T) }, null);
            return method != null && method.ReturnType == typeof(int) ? (Func<T, int>)Delegate.CreateDelegate(typeof(Func<T, int>), method) : null;
        }

        internal static int Category(ZNetView view) { return category != null ? category(view) : DebugCategories.Classify(view); }

        internal static int Phase(ZDO data) { return phase != null ? phase(data) : -1; }

        internal static bool Presenting(ZDO data)
        {
            // Without the Contains method, a phase of 2 or higher counts as presenting. With no
            // phase bound either, the -1 fallback makes the result false.
            return data != null && (presenting != null ? presenting(data.m_uid) : Phase(data) >= 2);
        }
    }
}
