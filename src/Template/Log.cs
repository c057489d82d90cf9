using BepInEx.Logging;

namespace Shadow.RayRisk.Template
{
    /// <summary>
    /// The plug-in's log, reachable from every class. Messages before Init are dropped, so code
    /// that runs without the plug-in (tests) can still log.
    /// </summary>
    internal static class Log
    {
        static ManualLogSource source;

        internal static void Init(ManualLogSource logSource) => source = logSource;

        internal static void Info(string message) => source?.LogInfo(message);

        internal static void Warning(string message) => source?.LogWarning(message);
    }
}
