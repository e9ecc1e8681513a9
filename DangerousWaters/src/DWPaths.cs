using System.IO;
using System.Reflection;

namespace DangerousWaters
{
    // Where DW's files live, resolved from the running DLL rather than from BepInEx.Paths,
    // falling back to the DangerousWaters folder under BepInEx's plugin path.
    internal static class DWPaths
    {
        // The folder the running DangerousWaters.dll lives in.
        internal static string PluginDir
        {
            get
            {
                try {
                    // Location can be empty or unreadable. Then, or when the folder is missing,
                    // the DangerousWaters folder under BepInEx's plugin path is used instead.
                    string here = Path.GetDirectoryName(typeof(DangerousWatersPlugin).Assembly.Location);
                    if (!string.IsNullOrEmpty(here) && Directory.Exists(here)) return here;
                } catch {}
                return Path.Combine(BepInEx.Paths.PluginPath, "DangerousWaters");
            }
        }
    }
}
