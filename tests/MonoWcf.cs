using System.ServiceModel;
using HarmonyLib;

namespace VALNEVIK.Huxley.ServiceModel.Server.Tests
{
    /// <summary>
    /// Mono's ServiceAuthorizationManager.CheckAccessCore is unfinished and denies every call;
    /// .NET Framework's grants it. Tests of the authorization managers patch Mono's to
    /// .NET Framework's answer, so the managers' own checks decide.
    /// </summary>
    internal static class MonoWcf
    {
        private static bool _patched;

        public static void GrantBaseAuthorization()
        {
            if (_patched)
            {
                return;
            }

            new Harmony("huxley.tests").Patch(
                AccessTools.Method(typeof(ServiceAuthorizationManager), "CheckAccessCore"),
                prefix: new HarmonyMethod(typeof(MonoWcf), nameof(Grant)));
            _patched = true;
        }

        private static bool Grant(ref bool __result)
        {
            __result = true;
            return false;
        }
    }
}
