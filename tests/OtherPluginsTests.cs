/*
 * Exercises the main plug-in's hooks into other plug-ins: taking over Le Requin's cannons and
 * firing her batteries by key, and rolling the dense fog from a config toggle. A separate host
 * process, loaded with only two plug-ins, checks the messages given when the others are missing.
 * The in-process tests undo the config or render settings they change in finally blocks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using DangerousWaters;
using Host;
using UnityEngine;
using Xunit;

namespace Tests
{
    // The other plug-ins the main plug-in looks up by reflection, present (their stand-ins load with
    // the host) and absent (a host started with the two plug-ins alone).
    public class OtherPluginsTests
    {
        private const string Guid = "com.seafarer.dangerouswaters";

        [Fact]
        public void TheRequinsCannonsAreTakenOverAndItsBatteriesLoadAndFireByKey()
        {
            // The first world's manager takes command as it starts, a later world's at its next scan.
            string world = Session.NewWorld();
            ConfigEntryBase debug = Session.Setting(Guid, "Debug", "Enable debug hotkeys");
            debug.BoxedValue = true;
            try
            {
                string log = Session.Logged(() =>
                {
                    GameHost.Command("board BOAT LE REQUIN");
                    GameHost.Command("wait 6");
                    GameHost.Command("key LeftAlt+U");
                    GameHost.Command("wait 4");
                    GameHost.Command("key LeftAlt+J");
                    GameHost.Command("wait 3");
                });
                // The log of the world start and the later log are joined, since the takeover line
                // may land in either one.
                Assert.Contains("took command of 4 Le Requin cannon(s)", world + log);
                Assert.Equal(4, UnityEngine.Object.FindObjectsOfType<DWShipGun>().Length);
                Assert.Contains("Loading larboard battery:", log);
                Assert.Contains("BROADSIDE: 2 gun(s) to Left.", log);

                // Her starboard pair, each toed toward the bank's mean: their balls' tracks cross to starboard, about
                // the 200 m they converge at, not astern of the guns.
                Transform requin = GameObject.Find("BOAT LE REQUIN").transform;
                Rigidbody[] balls = null;
                string starboard = Session.Logged(() =>
                {
                    GameHost.Command("key LeftAlt+O");
                    GameHost.Command("wait 4");
                    GameHost.Command("key LeftAlt+L");
                    // Polls for up to 100 frames for two balls moving to starboard. Testing the
                    // sign of the velocity against her right axis leaves out the larboard balls
                    // still in flight.
                    for (int i = 0; i < 100 && (balls == null || balls.Length < 2); i++)
                    {
                        GameHost.Command("frames 1");
                        balls = UnityEngine.Object.FindObjectsOfType<Rigidbody>()
                            .Where(b => b.name == "DW_CannonBall" && Vector3.Dot(b.velocity, requin.right) > 0f).ToArray();
                    }
                });
                Assert.Contains("BROADSIDE: 2 gun(s) to Right.", starboard);
                Assert.Equal(2, balls.Length);
                Vector3 p1 = requin.InverseTransformPoint(balls[0].position), p2 = requin.InverseTransformPoint(balls[1].position);
                Vector3 v1 = requin.InverseTransformDirection(balls[0].velocity), v2 = requin.InverseTransformDirection(balls[1].velocity);
                // In her local frame each track is z = p.z + k(x - p.x) with k = dz/dx. Setting
                // the two equal gives the x where they cross, her starboard distance. Example: p1
                // = (0, 0) with k1 = 0.05 and p2 = (0, 20) with k2 = -0.05 gives 20 / 0.1 = 200.
                float k1 = v1.z / v1.x, k2 = v2.z / v2.x;
                float crossAt = (p2.z - p1.z + k1 * p1.x - k2 * p2.x) / (k1 - k2);
                // The window brackets the 200 m convergence with 50 m either way. A crossing
                // astern or to larboard would fall outside it.
                Assert.InRange(crossAt, 150f, 250f);
            }
            finally { debug.BoxedValue = false; }
        }

        [Fact]
        public void TheFogTestRollTriggersTheDenseFogAndClearsItself()
        {
            Session.NewWorld();
            ConfigEntryBase roll = Session.Setting(Guid, "Fog", "Fog - TEST roll the dense fog now");
            try
            {
                // Two frames let the plug-in see the toggle change and roll the fog.
                string log = Session.Logged(() => { roll.BoxedValue = true; GameHost.Frames(2); });
                Assert.Contains("FOG TEST: rolled the RandomEncounters Dense Fog by hand", log);
                // The toggle turns itself back off after the roll, so it fires only once.
                Assert.False((bool)roll.BoxedValue);
                Assert.True(RenderSettings.fog);
                GameHost.Command("wait 10");
                // Ten seconds later the fog is still dense, so it has not cleared at once.
                Assert.True(RenderSettings.fogDensity > 0f);
            }
            finally { RenderSettings.fog = false; RenderSettings.fogDensity = 0f; }
        }

        [Fact]
        public void WithoutTheOtherPluginsTheirJobsSayTheyAreNotInstalled()
        {
            string root = Path.Combine(Session.Root, "alone");
            string cfg = Path.Combine(root, "BepInEx", "config", Guid + ".cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(cfg));
            // The config is written before the host starts, so the fog roll is tried at startup
            // without touching any setting in-process.
            File.WriteAllText(cfg, "[Fog]\nFog - TEST roll the dense fog now = True\n");
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            // Only the main plug-in and the hatch plug-in are loaded in the new root, so every
            // lookup of another plug-in fails.
            foreach (string a in new[] { Path.Combine(AppContext.BaseDirectory, "host.dll"), "--root", root, "--plugins", "DangerousWaters,NorvotecHatchFix" })
                start.ArgumentList.Add(a);
            using Process host = Process.Start(start);
            // The host reads commands from stdin. ReadToEnd returns once it quits and closes its
            // output, and WaitForExit then bounds the wait to 60 s.
            host.StandardInput.WriteLine("wait 6");
            host.StandardInput.WriteLine("quit");
            string output = host.StandardOutput.ReadToEnd();
            Assert.True(host.WaitForExit(60000));
            Assert.Contains("FOG TEST: RandomEncounters is not loaded - no fog to roll.", output);
            // With no Le Requin plug-in, neither detection nor takeover may be logged.
            Assert.DoesNotContain("Le Requin detected", output);
            Assert.DoesNotContain("took command", output);
        }
    }
}
