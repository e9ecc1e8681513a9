// Issue 10, part a: the main plug-in's boot jobs (G1), the zone notices and report (J2.4-J2.6), the storm watch (J14.1)
// and the probes and reports reachable by keys or by a pirate afloat (G16), each through the host's own start.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using DangerousWaters;
using Host;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class StartAndProbeTests : IDisposable
    {
        // The manager outlives worlds and remembers whether the player was in dangerous waters, and the zone answer is
        // cached for 3 s: after each test the player sails home to open sea long enough for both to read "safe", so the
        // next test's first entry into the grounds is announced as on a fresh start. The separate games' folders go too.
        public void Dispose()
        {
            if (FloatingOriginManager.instance != null) Session.Logged(() => Do("board", "go 0 0", "wait 4"));   // none after a separate game alone
            foreach (string root in _games) Directory.Delete(root, true);
        }

        private readonly System.Collections.Generic.List<string> _games = new System.Collections.Generic.List<string>();

        private const string Guid = "com.seafarer.dangerouswaters";
        // A point of the Bone Isle grounds, outside the Fort Aestrin patrol.
        private const string BoneIsle = "go 13500 25180";

        private static ConfigEntryBase Setting(string section, string key) => Session.Setting(Guid, section, key);

        /// <summary>Runs <paramref name="act"/> with the given settings changed, and puts them back.</summary>
        private static string With(Action act, params (string section, string key, object value)[] settings) =>
            Session.Logged(() => Session.WithSettings(act, settings));

        private static void Do(params string[] commands)
        {
            foreach (string c in commands) GameHost.Command(c);
        }

        private static readonly (string, string, object) DebugKeys = ("Debug", "Enable debug hotkeys", true);
        private static readonly (string, string, object) ForceSpawn = ("Debug", "Force spawn works without debug hotkeys", true);

        /// <summary>A separate game: the host program started on its own game folder, fed typed commands.</summary>
        private static string RunHost(string root, string commands)
        {
            string dotnet = Environment.GetEnvironmentVariable("DOTNET_HOST_PATH");
            var psi = new ProcessStartInfo(string.IsNullOrEmpty(dotnet) ? "dotnet" : dotnet)
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "host.dll"));
            psi.ArgumentList.Add("--root");
            psi.ArgumentList.Add(root);
            using Process p = Process.Start(psi);
            p.StandardInput.Write(commands + "\nquit\n");
            p.StandardInput.Close();
            var err = p.StandardError.ReadToEndAsync();
            string output = p.StandardOutput.ReadToEnd();
            Assert.True(p.WaitForExit(60000), "the host did not quit");
            return output + err.Result;
        }

        /// <summary>The folder of the running DangerousWaters.dll, where the plug-in keeps its files.</summary>
        private static readonly string PluginDir = Path.GetDirectoryName(typeof(DangerousWatersPlugin).Assembly.Location);

        private string NewGameFolder()
        {
            string root = Path.Combine(Path.GetTempPath(), "dw-game-" + System.Guid.NewGuid().ToString("N"));
            _games.Add(root);
            Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
            return root;
        }

        // ---------------------------------------------------------------- G1 boot

        [Fact]
        public void J1_1_and_J1_4_EveryPatchApplierReportsAndTheTuningIsTaggedAdvancedForF1()
        {
            Session.NewWorld();
            foreach (string armed in new[] { "SaveGuard armed", "Prefabs: directory injection armed.", "Shop: keeper start-up gate armed",
                "Crates: our crates keep their own price", "Quiet: our items no longer write a stack trace", "ShipItem guards armed" })
                Assert.Contains(armed, Session.BootLog);
            Assert.Contains("Status report: I + LeftControl + LeftAlt", Session.BootLog);
            Assert.Matches(@"F1: \d+ key\(s\) shown to the player; \d+ tuning and diagnostic key\(s\) behind Configuration Manager's 'Advanced settings' box\.", Session.BootLog);

            bool Advanced(string section, string key) =>
                Setting(section, key).Description.Tags.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdvanced == true);
            Assert.False(Advanced("General", "Enable pirate encounters"));          // a shown section
            Assert.False(Advanced("Debug", "Enable debug hotkeys"));                 // a shown key
            Assert.True(Advanced("Debug", "Status report shortcut"));                // tuning behind "Advanced"
            // The range still clamps after the description was replaced.
            Assert.NotNull(Setting("General", "Chance an encounter occurs (%)").Description.AcceptableValues);
        }

        [Fact]
        public void J1_2_AConfigFileThatCannotBeWrittenLeavesThePluginInertWithConfigFailed()
        {
            // The .cfg's place is taken by a folder, so the first Bind cannot write it.
            string root = NewGameFolder();
            Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config", Guid + ".cfg"));
            string log = RunHost(root, "time 12\nboard\n" + BoneIsle + "\nwait 3\nsave");

            Assert.Contains("[Error:Dangerous Waters] CONFIG FAILED - the mod will not run.", log);
            Assert.DoesNotContain("loaded successfully", log);
            Assert.DoesNotContain("SaveGuard", log);                  // no patch applied, the save runs untouched
            Assert.DoesNotContain("Encounter manager created.", log);
            Assert.DoesNotContain("dangerous waters", log);           // nothing of it ticks
            Assert.Contains("[Host] World ready.", log);               // the game itself carries on
            Assert.Contains("Game saved", log);
        }

        [Fact]
        public void J1_3_and_J2_6_OldDefaultsAreMovedOnAndTheDrawnZonesAreCheckedOnceAgainstFortAestrin()
        {
            string root = NewGameFolder();
            string cfg = Path.Combine(root, "BepInEx", "config", Guid + ".cfg");
            File.WriteAllText(cfg,
                "[Cannon]\n" +
                "Serve the guns (crew loads from stores) = K + LeftControl + LeftAlt\n" +
                "Fire larboard battery = J + LeftControl + LeftAlt\n" +
                "[Debug]\n" +
                "Force spawn shortcut = P + LeftControl + LeftShift\n" +       // the player's own choice
                "Nerve scan the ship you are on = Y + LeftControl + LeftAlt\n" +
                "[Ship sounds]\n" +
                "Ship sounds - HMS Rose cabin volume (0-1) = 0.8\n");
            string log = RunHost(root, "board\nwait 1");   // the first zone question finds the check port

            Assert.Contains("Config: 4 value(s) still at a beta 1 default were moved to the hotfix 1 default", log);
            Assert.Contains("Force spawn:   P + LeftControl + LeftShift", log);
            string written = File.ReadAllText(cfg);
            Assert.Contains("Serve the guns (crew loads from stores) = K + LeftAlt", written);
            Assert.Contains("Fire larboard battery = J + LeftAlt", written);
            Assert.Contains("Nerve scan the ship you are on = Y + LeftAlt", written);
            Assert.Contains("Ship sounds - HMS Rose cabin volume (0-1) = 0.6", written);
            Assert.Contains("Force spawn shortcut = P + LeftControl + LeftShift", written);
            Assert.Contains("Dangerous Waters v0.1.1 loaded successfully.", log);
            Assert.Contains("ZONE CHECK: the drawn grounds and patrols sit on the game's own ports - frame agrees.", log);
        }

        [Fact]
        public void J1_6_WithVerboseLoggingOffInfoLinesGoButWarningsStay()
        {
            Session.NewWorld();
            Do("time 12");
            string log = With(() => Do("key LeftAlt+P", "board", "key LeftAlt+Y"),
                DebugKeys, ("Debug", "Verbose logging", false));
            Assert.DoesNotContain("[Info:Dangerous Waters]", log);
            Assert.Contains("[Warning:Dangerous Waters]", log);              // Alt+P ashore: "not on a boat"
            Assert.Contains("[Notification] Nerve scan written to the log.", log);
            // On again, the same key logs its info lines.
            Assert.Contains("[Info:Dangerous Waters]", Session.Logged(() => Do("key LeftAlt+Y")));
        }

        [Fact]
        public void J1_7_ALeRequinBundleBesideThePluginIsListedWhenTheManagerStartsAndAClashIsReported()
        {
            Session.NewWorld();
            string path = Path.Combine(PluginDir, "lerequin");
            Bundles.Install(PluginDir, "lerequin");
            try
            {
                UnityEngine.Object.DestroyImmediate(GameObject.Find("DangerousWatersManager"));
                string log = Session.Logged(() => GameHost.Frames(2));
                Assert.Contains("Encounter manager created.", log);
                Assert.Contains("Requin bundle loaded: 2 assets.", log);
                Assert.Contains("requin assets [0]: assets/lerequin/boat le requin.prefab | assets/lerequin/cannon.prefab | ", log);
                Assert.NotNull(EncounterManager.RequinBundle);

                // At the next start the bundle is still held (as when the old Requin mod loaded it): said, and no harm done.
                UnityEngine.Object.DestroyImmediate(GameObject.Find("DangerousWatersManager"));
                log = Session.Logged(() => GameHost.Frames(2));
                Assert.Contains("Requin bundle present but failed to load (already loaded by the old mod? uninstall it).", log);
                Assert.NotNull(GameObject.Find("DangerousWatersManager"));
            }
            finally
            {
                File.Delete(path);
                EncounterManager.RequinBundle = null;
            }
        }

        [Fact]
        public void AsInstalledWithItsBundlesThePirateIsSpawnedFromTheBundledSloopAndFloatsOnHisProbes()
        {
            // A separate game with the plug-in's bundles beside it, as the host lays them by default.
            string root = NewGameFolder();
            File.WriteAllText(Path.Combine(root, "BepInEx", "config", Guid + ".cfg"), "[Debug]\nForce spawn works without debug hotkeys = true\n");
            string log = RunHost(root, "time 12\nboard\n" + BoneIsle + "\nwait 4\nkey LeftAlt+P\nwait 3");
            Assert.Contains("dwpirates bundle loaded: 7 assets.", log);
            Assert.DoesNotContain("not in the dwpirates bundle", log);
            Assert.Contains("Pirate hull: 'BOAT DW_PIRATE_SLOOP' out of the dwpirates bundle.", log);
            Assert.Contains("flotation copied from 'BOAT NORVOTEC (sloop) (live)'.", log);
            Assert.Contains("FakeSails: built 1 lateen(s) on 1 mast(s).", log);
            Assert.Contains("Deck covers: skipped on the bundled hull", log);
            Assert.Contains("CENSUS 4/5  HER HULL - local centre (0.00, 0.20, 0.00), size (3.0, 1.6, 9.0)m.  grid 4 points", log);
            Assert.Matches(@"SINK WATCH \[02s\]: her origin sits [-+]0\.\d\d m", log);
            Assert.Contains("Trim leveller: pitch", log);
        }

        [Fact]
        public void AsInstalledWithItsBundlesASwivelBoughtAtTheBoothReloadsFromHisStoresAndHerShotProvokesThePirate()
        {
            // A separate game with the bundles, whose swivel the booth sells: founded and frozen, it trades at the next start.
            string root = NewGameFolder();
            File.WriteAllText(Path.Combine(root, "BepInEx", "config", Guid + ".cfg"), "[Debug]\nEnable debug hotkeys = true\n[Gunnery]\nSwivel gun reload (seconds) = 5\n");
            RunHost(root, "go 5760 38890\nleave\nkey LeftControl+LeftAlt+M\nwait 1\nkey LeftControl+LeftAlt+F\nwait 1");
            static string Stow(string ware, string spot) => $"stand DW_SHOP_AREA\nstand DW_PREFAB_{ware}(Clone)\nclick\nlook DW_SHOP_AREA\nclick\nframes 2\nboard\nstand {spot}\nkey Mouse1\nwait 2\n";
            string log = RunHost(root, "go 5760 38890\nleave\nwait 11\nkey LeftControl+LeftAlt+F\ngo 5760 38850\n" + Stow("SwivelGun", "cleat stern")
                + Stow("KegSmall", "cabin_hatch") + Stow("Canister", "cabin_hatch") + "time 12\nkey LeftAlt+P\nframes 2\nplace BOAT DW_PIRATE_SLOOP 5780 38850 0\n"
                + "stand swivel_yoke\nkey E\nlook BOAT DW_PIRATE_SLOOP\nclick\nwait 6\nclick\nwait 2");
            Assert.Contains("boat=BOAT NORVOTEC (sloop) parent=DW_SHOP_SwivelGun#0", log);
            Assert.Contains("auto-load done - one charge of powder and one canister spent from the stores.", log);
            Assert.Contains("FIRE 4/4: gun fired cleanly", log);
            Assert.Contains("Pirate battery: your guns - she owes you 1 reply.", log);
        }

        [Fact]
        public void AsInstalledWithItsBundlesEveryGunPortLidOfTheSloopAndTheBrigOpensAndShutsOnAClick()
        {
            // Each bundled lid has its walk twin flush with it; the pointer looks past the walk layer the twins lie on.
            Session.NewWorld();
            Do("wait 4");
            string[] lids = GameObject.Find("_shifting world").GetComponentsInChildren<Transform>(true).Select(t => t.name).Where(n => n.StartsWith("DW_PORTLID_S_") || n.StartsWith("DW_PORTLID_P_")).ToArray();
            Assert.Equal(30, lids.Length);
            string log = RunHost(NewGameFolder(), "board BOAT CHRONIAN (brig)\nfit Gun Port Lids\nboard\nfit Gun Port Lids\nwait 4\n"
                + string.Concat(lids.Select(l => "stand " + l + "\nclick\nwait 2\nclick\nwait 2\n")));
            Assert.Contains("model 'dw_port_lid_sloop' loaded from the bundle", log);
            Assert.Equal(30, log.Split("battery opening").Length - 1);
            Assert.Equal(30, log.Split("battery closing").Length - 1);
        }

        // ---------------------------------------------------------------- G2 zones and report

        [Fact]
        public void J2_4_EnteringThePiratesGroundsIsAnnouncedOnceAndLeavingThemIsLogged()
        {
            Session.NewWorld();
            Do("time 12", "board", "wait 4");                               // at home, in patrolled waters
            string entry = Session.Logged(() => Do(BoneIsle, "wait 4"));
            Assert.Contains("[Notification] Dangerous waters - the", entry);
            Assert.Contains("Player entered dangerous waters: 1.499, 38.800 - the Bone Isle grounds - DANGEROUS - daylight", entry);
            string exit = Session.Logged(() => Do("go 5760 38890", "wait 4"));   // off Fort Aestrin
            Assert.Contains("Player returned to patrolled waters.", exit);
            Assert.DoesNotContain("Dangerous waters -", exit);
            // A second trip in is announced again.
            Assert.Contains("Player entered dangerous waters", Session.Logged(() => Do(BoneIsle, "wait 4")));
        }

        [Fact]
        public void J2_5_CtrlAltIWithDebugHotkeysLogsTheZoneReportAndShowsTheShortStatus()
        {
            Session.NewWorld();
            Do("time 12", "board", BoneIsle, "wait 4");
            Assert.DoesNotContain("DANGEROUS WATERS REPORT", Session.Logged(() => Do("key LeftControl+LeftAlt+I")));
            string log = With(() => Do("key LeftControl+LeftAlt+I"), DebugKeys);
            Assert.Contains("===== DANGEROUS WATERS REPORT =====", log);
            Assert.Contains("Nearest port: Fort Aestrin (Medi)", log);
            Assert.Contains("Position: 1.499, 38.800 - the Bone Isle grounds", log);
            Assert.Contains("In dangerous waters: YES", log);
            Assert.Contains("Daylight: YES", log);
            Assert.Contains("Encounter active: no", log);
            Assert.Contains("[Notification] 1.499, 38.800 - the Bone Isle", log);
        }

        // ---------------------------------------------------------------- G14 weather and fog

        private static PirateShip SpawnPirate()
        {
            Do("time 12", "board", BoneIsle, "wait 2", "key LeftAlt+P", "frames 5");
            return Assert.Single(UnityEngine.Object.FindObjectsOfType<PirateShip>());
        }

        [Fact]
        public void J14_1_AGaleHeldPastHerLimitMakesThePirateBreakOffForShelter()
        {
            Session.NewWorld();
            string log = With(() => { SpawnPirate(); Do("wind 40", "wait 20"); }, ForceSpawn);
            Assert.Contains("Weather: wind 40.0 kn (force 9, strong gale) is over her limit of 34.0 kn (force 8, gale)", log);
            Assert.Contains("Pirate breaks off - a storm is close aboard.", log);
            Assert.Contains("[Notification] A storm makes up to windward.", log);
        }

        [Fact]
        public void J14_1_and_J4_3_AStormMadeUpCloseAboardMakesThePirateBreakOff()
        {
            Session.NewWorld();
            string log = With(() => { SpawnPirate(); Do("storm 600", "wait 2"); }, ForceSpawn);
            Assert.Contains("Pirate breaks off - a storm is close aboard. She turned because the vanilla storm reads 0.20, inside her limit of 0.33", log);
        }

        [Fact]
        public void J2_3_SheTakesHisWindwardBowWhenHeIsCloseHauledAndHisBeamWhenNoQuarterIsWeatherly()
        {
            Session.NewWorld();
            string log = With(() => { Do("wind 15 0"); SpawnPirate(); Do("wind 15 60"); for (int i = 0; i < 12; i++) Do("key LeftAlt+P", "frames 5"); }, ForceSpawn);
            Assert.Contains("HE IS CLOSE-HAULED (0 deg off the wind), so she takes his windward BOW", log);
            Assert.Contains("- on his windward BOW by design - he is close-hauled", log);
            Assert.Contains("NEITHER quarter is to windward (best +0.07), so she takes the windward BEAM instead.", log);
            // The beam rule puts her 75-120 deg off the bow, within 90 of it as often as not: every beam spawn is by design.
            Assert.Equal(12, Regex.Matches(log, "on his windward BEAM by design").Count);
            Assert.DoesNotContain("AHEAD - WRONG", log);
        }

        // ---------------------------------------------------------------- G16 probes and reports

        [Fact]
        public void J16_2_CtrlAltRRecordsTheBoatsVisiblePartsAsTheReference()
        {
            Session.NewWorld();
            ConfigEntryBase parts = Setting("Advanced", "Sanbuq reference parts");
            object was = parts.BoxedValue;
            string refs = Path.Combine(PluginDir, "ship_references.txt"), sails = Path.Combine(PluginDir, "ship_sails.txt");
            string[] files = { refs, sails };
            string[] before = files.Select(f => File.Exists(f) ? File.ReadAllText(f) : null).ToArray();
            try
            {
                // The brig: no pirate is made from her, so the reference kept in memory matches none of the other tests'.
                Do("time 12", "board BOAT CHRONIAN (brig)", "frames 2");
                string log = With(() => Do("key LeftControl+LeftAlt+R"), DebugKeys);
                Assert.Contains("===== REFERENCE SCAN =====", log);
                Assert.Matches(@"Boat: 'BOAT CHRONIAN \(brig\)'  index -?\d+  \| visible part types: 1", log);
                Assert.Contains("ref [0]: hull | ", log);
                Assert.Contains("Sail plan stored for 'BOAT CHRONIAN (brig)'", log);
                Assert.Contains("[Notification] Reference captured (1 parts).", log);
                Assert.Equal("hull", parts.BoxedValue);
                Assert.Contains("BOAT CHRONIAN (brig)", File.ReadAllText(refs));
                Assert.True(File.Exists(sails));
            }
            finally
            {
                parts.BoxedValue = was;
                for (int i = 0; i < files.Length; i++)
                    if (before[i] == null) File.Delete(files[i]); else File.WriteAllText(files[i], before[i]);
            }
        }

        [Fact]
        public void J16_3_AltYWritesANerveScanOfTheShipUnderfoot()
        {
            Session.NewWorld();
            Do("time 12", "board");
            string log = Session.Logged(() => Do("key LeftAlt+Y"));
            Assert.Contains("Pirate nerve: NERVE SCAN (on demand) of the ship you are standing on", log);
            Assert.Contains("Pirate nerve: NERVE SCAN of 'BOAT NORVOTEC (sloop)'.", log);
            Assert.Contains("STARTING NERVE = ", log);
            Assert.Contains("[Notification] Nerve scan written to the log.", log);
        }

        [Fact]
        public void J16_5_CtrlAltCListsTheCratesNearTheCamera()
        {
            Session.NewWorld();
            Do("time 12", "board");
            string log = With(() => Do("key LeftControl+LeftAlt+C"), DebugKeys);
            Assert.Contains("================ CRATE PROBE ================", log);
            Assert.Contains("    [0] 'crate'  4x3 = 12 slots", log);
            Assert.Contains("    idx=1  'firewood crate'  mesh='crate' -> 4x3 = 12 slots", log);
            Assert.Contains("    5 crate prefab(s) in the directory.", log);
            Assert.Contains("CRATES IN THE WORLD WITHIN 40m: 0", log);
            Assert.Contains("============== END CRATE PROBE ==============", log);
        }

        [Fact]
        public void J16_8_CtrlAltHSurveysTheHullUnderfootForGunPorts()
        {
            Session.NewWorld();
            Do("time 12", "board");
            string log = With(() => Do("key LeftControl+LeftAlt+H"), DebugKeys);
            Assert.Contains("=============== GUN PORT PROBE ===============", log);
            Assert.Contains("Vessel: BOAT NORVOTEC (sloop)   (you are ABOARD", log);
            Assert.Contains("hull surface: hull  layer 12   MeshCollider concave  mesh Cube", log);
            Assert.Contains("hull box: length 13.00 m,  height 1.60 m,  beam 5.80 m", log);
            Assert.Contains("--- STARBOARD: 0 candidate openings", log);   // a plain box has no ports cut
            Assert.Contains("============= END GUN PORT PROBE =============", log);
        }

        [Fact]
        public void J16_10_TheDraftReportComparesHisKeelWithHersOnceSheIsAfloat()
        {
            Session.NewWorld();
            // Every 5 s: two readings' time, so one falls aboard whatever the clock says; no timed roll raises a pirate meanwhile.
            string alone = With(() => Do("time 12", "board", "wait 11"), ("General", "Enable pirate encounters", false));
            Assert.Contains("DRAFT: your 'BOAT NORVOTEC (sloop)' floats with her keel", alone);
            Assert.Contains("No pirate afloat to compare her with.", alone);
            string log = With(() => { Do("swell 0"); SpawnPirate(); Do("wait 11"); }, ForceSpawn);
            // The same hull on the same calm sea: they match, and her probes' multiplier is read for the trim
            // (latched once three readings in a row have matched).
            Assert.Matches(@"DRAFT: your keel 1\.39 m under \('cabin_hatch'\), hers 1\.[34]\d m under \('cabin_hatch'\)\.  They match within 0\.0\d m"
                + @" - she is floating as he floats\.  (MEASURE ONLY: her buoyancy is 1\.00 |\(latched\)|She has sat at his draft)", log);
        }

        [Fact]
        public void J16_11_ThePirateHeelingNearHimIsLogged()
        {
            Session.NewWorld();
            string log = With(() =>
            {
                PirateShip pirate = SpawnPirate();
                // On a calm sea he lies 30 m off her starboard side; she rolls her starboard side up, her low side away from him.
                Do("swell 0");
                Vector3 at = FloatingOriginManager.instance.ShiftingPosToRealPos(pirate.transform.position + pirate.transform.right * 30f);
                GameHost.Command("go " + at.x.ToString(CultureInfo.InvariantCulture) + " " + at.z.ToString(CultureInfo.InvariantCulture));
                Do("wait 4");
                pirate.transform.rotation = pirate.transform.rotation * Quaternion.Euler(0f, 0f, 12f);
                Do("wait 4");
            }, ForceSpawn);
            Assert.Contains("HEEL PROBE: watching her roll within 80 m of you", log);
            Assert.Matches(@"HEEL PROBE: 1[12]\.\d deg AWAY from you at 3\d m \(", log);
        }

        [Fact]
        public void J16_12_TheRopeCensusReportsALongRopeSection()
        {
            Session.NewWorld();
            // Her mooring ropes are purged at half a second; the drawn line of each keeps its far end where
            // the rope was, and stretches as she sails on.
            string log = With(() => { SpawnPirate(); Do("wait 13"); }, ForceSpawn);
            Assert.Contains("Save-fix: purged 2 mooring rope(s)", log);
            Assert.Matches(@"ROPE CENSUS: '_shifting world/[^/]+/mooring line bow' - 2 points, longest section \d\dm \(segment 1\)", log);
            Assert.Contains("SimpleRope tied between", log);
        }

        [Fact]
        public void J16_13_WithDiagnosticsOnTheInterceptorWarnsWhenHisBodyIsFlipped()
        {
            Session.NewWorld();
            string log = With(() =>
            {
                SpawnPirate();
                Rigidbody body = GameHost.World.Boat.GetComponent<Rigidbody>();
                body.isKinematic = !body.isKinematic;
                Do("frames 3");
            }, ForceSpawn, ("Debug", "Diagnostic instruments", true));
            Assert.Contains("PhysicsInterceptor: watching player body 'BOAT NORVOTEC (sloop)'", log);
            Assert.Contains("PhysicsInterceptor: player isKinematic flipped", log);
        }

        [Fact]
        public void J16_14_ThePiratesWalkCollidersAreCensusedOnce()
        {
            Session.NewWorld();
            string log = With(() => { SpawnPirate(); Do("wait 8"); }, ForceSpawn);
            Assert.Contains("PIRATE WALK CENSUS: embark collider at", log);
            Assert.Contains("PIRATE WALK CENSUS: for comparison, the PLAYER'S boat walk node = '_shifting world/BOAT NORVOTEC (sloop)/walk cols'.", log);
            Assert.Single(log.Split('\n'), l => l.Contains("for comparison, the PLAYER'S"));
        }

        [Fact]
        public void J16_16_WithDiagnosticsOnEachLidHungTestifiesHowItLies()
        {
            string log = "";
            Session.WithSettings(() => log = Session.NewWorld() + Session.Logged(() => Do("wait 4")), ("Debug", "Diagnostic instruments", true));
            Assert.Contains("Gun port lids on 'BOAT NORVOTEC (sloop)': 8 hung (4 a side)", log);
            Assert.Contains("Gun port lids on 'BOAT CHRONIAN (brig)': 22 hung (11 a side)", log);
            // Shut, every lid of the two boats hangs down her side.
            string[] lids = log.Split('\n').Where(l => l.Contains("Lid testimony DW_PORTLID_") && l.Contains("(at rest): panel")).ToArray();
            Assert.Equal(30, lids.Length);
            Assert.All(lids, l => Assert.Matches(@"panel \d\d deg BELOW level, OUTBOARD", l));
        }
    }
}
