/*
 * Starts a new world, then checks that the plug-in wrote its config with pirate encounters on and
 * put its version banner, force-spawn hotkey and SaveGuard line in the boot log. It also checks
 * that the assembly was loaded from the plug-in folder. Last, it checks that the scene's manager
 * object carries an EncounterManager and comes back after being destroyed.
 */
using System.IO;
using BepInEx;
using DangerousWaters;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class BootTests
    {
        [Fact]
        public void TheMainPluginBindsItsConfigLogsItsBannerAndKeepsAnEncounterManager()
        {
            string log = Session.NewWorld();
            string cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, "com.seafarer.dangerouswaters.cfg"));
            Assert.Contains("Enable pirate encounters = True", cfg);
            Assert.Contains("Dangerous Waters v0.1.1 loaded successfully.", Session.BootLog);
            Assert.Contains("Force spawn:   P + LeftAlt", Session.BootLog);
            Assert.Contains("SaveGuard armed", Session.BootLog);
            // The plug-in's assembly path must lie under Paths.PluginPath.
            Assert.StartsWith(Paths.PluginPath, typeof(DangerousWatersPlugin).Assembly.Location);

            // The manager comes with the scene, and again when something destroys it.
            GameObject manager = GameObject.Find("DangerousWatersManager");
            Assert.NotNull(manager.GetComponent<EncounterManager>());
            Object.DestroyImmediate(manager);
            // DestroyImmediate removes the manager at once, so only a frame run after it can show
            // it re-created. That frame's log is captured on its own, so the "created" line must
            // come from this frame.
            log = Session.Logged(() => Host.GameHost.Frames(1));
            Assert.Contains("Encounter manager created.", log);
            Assert.NotNull(GameObject.Find("DangerousWatersManager"));
        }
    }
}
