using System.Linq;
using System.Reflection;
using DangerousWaters;
using Host;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class ShotsAndSoundsTests
    {
        private const string Guid = "com.seafarer.dangerouswaters";
        private const string Boat = "BOAT NORVOTEC (sloop)";
        private static readonly Assembly DW = typeof(DangerousWatersPlugin).Assembly;

        private static string Run(params string[] commands) => Session.Logged(() => { foreach (string c in commands) GameHost.Command(c); });

        // ---- ship sounds ----

        /// <summary>A fresh manager, so its ship voice starts with nothing logged and nothing built.</summary>
        private static void FreshManager()
        {
            UnityEngine.Object.DestroyImmediate(GameObject.Find("DangerousWatersManager"));
            GameHost.Frames(1);
            Assert.NotNull(GameObject.Find("DangerousWatersManager"));
        }

        [Fact]
        public void TheLoudSoundsOfYourShipAreHeldBelowTheirCeilings()
        {
            Session.NewWorld();
            FreshManager();
            string log = Run("way 16", "board", "look steering wheel", "click", "wait 1");
            Assert.Contains("Ship voice: aboard '" + Boat + "' - on the list; ceilings and the Rose apply.", log);
            Assert.Contains("Ship voice: holding 2 hull wash, 1 wheel, 1 wave slam, 1 bow crest, 1 sea-at-your-ear source(s) below their ceilings;", log);
            AudioSource wash = Built("hull splash"), wheel = Built("steering wheel"), slam = Built("bow slam"), crest = Built("bow crest"), sea = Built("wave sound");
            // At 8 m/s the game drives every one of them to full volume; the plug-in holds each at its ceiling.
            Assert.True(wash.isPlaying && slam.isPlaying && crest.isPlaying && sea.isPlaying);
            Assert.Equal(0.15f, wash.volume, 3);
            Assert.Equal(0.15f, Built("hull splash 4").volume, 3);
            // The wheel's creak came in at full volume and was ramped in from the floor; turned up again, it meets its ceiling.
            Assert.Equal(0.02f, wheel.volume, 3);
            wheel.volume = 1f;
            GameHost.Frames(1);
            Assert.Equal(0.27f, wheel.volume, 3);
            Assert.Equal(0.4f, slam.volume, 3);
            Assert.Equal(0.08f, crest.volume, 3);
            Assert.Equal(0.26f, sea.volume, 3);
        }

        private static AudioSource Built(string name) =>
            GameHost.World.Boat.GetComponentsInChildren<AudioSource>(true).SingleOrDefault(a => a.gameObject.name == name);

        [Fact]
        public void TheRoseCreaksUnderWayWithCanvasSetAndFallsSilentWhenSheStops()
        {
            // A fresh world has him aboard her: her voice builds the Rose from the recording in the Sounds folder.
            string log = Session.NewWorld() + Run("way 6", "board", "wait 1");
            Assert.Contains("Ship voice: the HMS Rose is aboard '" + Boat + "' - 3 s loop, plays under way with canvas set.", log);
            AudioSource rose = Built("DW_ShipVoice_Rose");
            Assert.True(rose.isPlaying && rose.loop);
            // It fades in at 0.5 a second, to the configured 0.8.
            Assert.InRange(rose.volume, 0.45f, 0.55f);
            Run("wait 1");
            Assert.Equal(0.8f, rose.volume, 3);

            // Hove to (below 1 m/s) she falls silent over 1.6 s.
            Run("way 1", "wait 2");
            Assert.Equal(0f, rose.volume, 3);
        }

        [Fact]
        public void TheCapstanPlaysWhileTheAnchorWinchTurns()
        {
            Session.NewWorld();
            FreshManager();
            string found = Run("board", "wait 1");
            Assert.Contains("Ship voice: anchor winch found on '" + Boat + "' at 'anchor winch' - the capstan will play while it turns.", found);
            Assert.Null(Built("DW_ShipVoice_Capstan"));

            // A click on the winch hauls a quarter of the rope in, at a quarter a second.
            string heave = Run("stand anchor winch", "click", "wait 0.5");
            Assert.Contains("Ship voice: CAPSTAN turning on '" + Boat + "' - winch length", heave);
            AudioSource capstan = Built("DW_ShipVoice_Capstan");
            Assert.True(capstan.isPlaying);
            Assert.Equal("anchor winch", capstan.transform.parent.name);
            Assert.Equal(0.8f, capstan.volume, 3);

            // Once the winch stops, the capstan dies away.
            Run("wait 3");
            Assert.Equal(0.75f, capstan.GetComponentInParent<RopeControllerAnchor>().currentLength, 3);
            Assert.Equal(0f, capstan.volume, 3);
        }

        [Fact]
        public void TheCabinLayerPlaysBelowDecksUnderWayAndNotOnDeck()
        {
            Session.NewWorld();
            FreshManager();
            string onDeck = Run("way 6", "board", "wait 1");
            Assert.DoesNotContain("the Rose's cabin", onDeck);
            Assert.Null(Built("DW_ShipVoice_Cabin"));
            string below = Run("below", "wait 1");
            Assert.Contains("Ship voice: the Rose's cabin is aboard '" + Boat + "' - 3 s loop, plays below decks under way.", below);
            AudioSource cabin = Built("DW_ShipVoice_Cabin");
            Assert.True(cabin.isPlaying);
            Assert.Equal(0f, cabin.spatialBlend);
            Assert.Equal(0.6f, cabin.volume, 2);
            // Below decks he is still aboard her: the sound probe finds her, and her cabin loop.
            string probe = Session.Logged(() => Session.WithSettings(() => Run("key LeftControl+LeftAlt+A"), ("Debug", "Enable debug hotkeys", true)));
            Assert.Contains("'_shifting world/" + Boat + "/DW_ShipVoice_Cabin'  [AudioSource]  ship voice ceiling: cabin loop\n      clip 'hms_rose_cabin' 3.0 s  volume 0.60", probe);
            Run("deck", "wait 1");
            Assert.Equal(0f, Built("DW_ShipVoice_Cabin").volume, 3);
            // Back on deck he rides her, no part of her.
            Assert.Null(GameHost.World.Player.transform.parent);
        }

        /// <summary>A pirate brought out by the force-spawn key at the Bone Isle grounds, the player aboard at noon.</summary>
        private static PirateShip Pirate()
        {
            var force = Session.Setting(Guid, "Debug", "Force spawn works without debug hotkeys");
            object was = force.BoxedValue;
            force.BoxedValue = true;
            try { Run("time 12", "board", "go 13500 25180", "wait 4", "key LeftAlt+P", "frames 5"); }
            finally { force.BoxedValue = was; }
            return Assert.Single(UnityEngine.Object.FindObjectsOfType<PirateShip>());
        }

        [Fact]
        public void ThePiratesWheelIsHeldUnderYourOwnCeiling()
        {
            Session.NewWorld();
            FreshManager();
            PirateShip pirate = Pirate();
            AudioSource wheel = pirate.transform.Find("steering wheel").GetComponent<AudioSource>();
            string log = Run("wait 10.5");
            Assert.Contains("Ship voice: the pirate carries 6 audio source(s); holding 1 wheel, 2 hull wash, 1 wave slam and 1 bow crest under your own ceilings. Her clips: ", log);
            wheel.volume = 1f;
            GameHost.Frames(1);
            Assert.Equal(0.27f, wheel.volume, 3);
        }

        // ---- his Falcon, bought at the booth and served: shot flight, effects and the gun's report ----

        private static int Effects() =>
            UnityEngine.Object.FindObjectsOfType<ParticleSystem>().Length;

        [Fact]
        public void HisBallSkipsOffTheSeaDrawsItsEffectsAndSoundsItsRecordingsAndWithBothOffDoesNeither()
        {
            ShopArea area = Guns.OpenBooth();
            Guns.ServedFalcon(area);
            int before = Effects();
            string fired = Run("swell 0", "key LeftAlt+L", "wait 2");
            Assert.Contains("FIRE 4/4: gun fired cleanly", fired);
            Assert.Matches(@"  effects: starting \(smoke \d+/70, water \d+/70\)\.", fired);
            Assert.Contains("    fx: dribble - all layers built.", fired);
            Assert.True(Effects() > before);
            AudioSource report = UnityEngine.Object.FindObjectsOfType<AudioSource>().Single(a => a.gameObject.name == "DW_GunReportFar");
            Assert.Matches("^falcon_[123]$", report.clip.name);
            Assert.True(report.isPlaying);
            fired += Run("wait 2");
            // Flat over the open sea, the ball skips flatter each time, and plunges after the third.
            Assert.Matches(@"Ball SKIPPED off the sea at \d\.\d degrees \(skip 3 of 3\)\.", fired);
            Assert.Contains("Cannonball plunged into the sea after 3 skip(s).", fired);
            // Its splash plays the recording in the Sounds folder (3 s at 8 kHz).
            AudioSource splash = UnityEngine.Object.FindObjectsOfType<AudioSource>().First(a => a.gameObject.name == "DW_GunReport");
            Assert.Equal("splash_light", splash.clip.name);
            Assert.Equal(24000, splash.clip.samples);
            Assert.True(splash.isPlaying);

            // With 'Gun effects' and ricochets off, the next round draws nothing and plunges at once.
            Session.WithSettings(() =>
            {
                // Every effect of the first shot has burnt out (the haze lasts longest, 24 s).
                Run("wait 25");
                Assert.Equal(before, Effects());
                Guns.Stow(area, "Shot4", Vector3.back);
                string dark = Run("key LeftAlt+K", "wait 1", "key LeftAlt+L", "wait 4");
                Assert.Contains("FIRE 4/4: gun fired cleanly", dark);
                Assert.Contains("  effects: SUPPRESSED - 'Gun effects' is off", dark);
                Assert.DoesNotContain("fx: flame", dark);
                Assert.True(Effects() <= before);
                Assert.DoesNotContain("SKIPPED", dark);
                Assert.Contains("Cannonball plunged into the sea after 0 skip(s).", dark);
            }, ("Effects", "Gun effects", false), ("Gunnery", "Shot skips off the sea", false));
        }

        [Fact]
        public void HisBroadsideAtHerAbeamFliesThroughHerCanvasAsOneHitOnHerNerve()
        {
            ShopArea area = Guns.OpenBooth();
            Guns.ServedFalcon(area);
            // A one-in-five draw may also part her halyard, whose held notice would hide the others: not here.
            Session.WithSettings(() =>
            {
                Guns.Abeam(30f);
                string log = Run("key LeftAlt+L", "wait 2");
                Assert.Contains("Cannonball THROUGH the canvas of 'SAIL gaff (prefab)(Clone)' (THE PIRATE!) - she flies on.", log);
                Assert.Contains("[Notification] Through her canvas!", log);
                // One ball through her sail is one hit against her nerve: no second on the cloth behind the sheet.
                Assert.Matches(@"hit #1 by 4-lb shot on 'SAIL gaff \(prefab\)\(Clone\)' .* RIGGING \(through her canvas\)", log);
                Assert.DoesNotContain("hit #2", log);
                Assert.DoesNotContain("Cannonball HIT", log);
                // His deck gun fired from his own boat provokes her.
                Assert.Contains("Pirate battery: your guns - she owes you 1 reply.", log);
                Assert.DoesNotContain("[Warning", log);
                Assert.Contains(UnityEngine.Object.FindObjectsOfType<AudioSource>(), a => a.gameObject.name.StartsWith("DW_GunReport") && a.clip.name.StartsWith("falcon_"));
            }, ("Debug", "Force spawn works without debug hotkeys", true), ("Damage", "Rigging hit drops a sail (%)", 0f));
        }
    }
}