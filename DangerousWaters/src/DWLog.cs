/*
 * Sends messages to the plugin's BepInEx logger, prefixed with Time.time in seconds. Info is
 * dropped when debug logging is configured off, Warn always goes out, and Error carries no stamp.
 */
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace DangerousWaters
{
    internal static class DWLog
    {
        private static string Stamp()
        {
            // Seconds since load.
            try { return Time.time.ToString("0.0") + "s | "; }
            catch { return ""; }
        }

        public static void Info(string message)
        {
            // Before the config entry exists, Info still logs.
            if (DWConfig.DebugLogging != null && !DWConfig.DebugLogging.Value) return;
            if (DangerousWatersPlugin.Log != null) DangerousWatersPlugin.Log.LogInfo(Stamp() + message);
        }

        public static void Warn(string message)
        {
            if (DangerousWatersPlugin.Log != null) DangerousWatersPlugin.Log.LogWarning(Stamp() + message);
        }

        public static void Error(string message)
        {
            if (DangerousWatersPlugin.Log != null) DangerousWatersPlugin.Log.LogError(message);
        }
    }
}
