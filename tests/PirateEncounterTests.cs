using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using DangerousWaters;
using Host;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class PirateEncounterTests
    {
        private const string Guid = "com.seafarer.dangerouswaters";

        // A point of the Bone Isle grounds, outside the Fort Aestrin patrol (about lon 1.5, lat 38.8).
        private const string BoneIsle = "go 13500 25180";

        /// <summary>A fresh world; <paramref name="act"/> runs in it with the given settings, which are then put back.</summary>
        internal static void With(Action act, params (string section, string key, object value)[] settings)
        {
            Session.NewWorld();
            // Her spawn bearing is drawn at random: the same draw whatever ran before.
            UnityEngine.Random.InitState(7);
            try { Session.WithSettings(act, settings); }
            finally
            {
                // The manager outlives worlds: a fresh one, no cooldown, and he ends aboard in patrolled waters.
                Session.NewWorld();
                UnityEngine.Object.DestroyImmediate(GameObject.Find("DangerousWatersManager"));
                Session.Logged(() => { GameHost.Command("board"); GameHost.Command("wait 3.5"); });
            }
        }

        /// <summary>By day, the player aboard in the Bone Isle grounds, and Alt+P: the log
        /// of the spawn and the pirate.</summary>
        private static PirateShip Spawn(out string log)
        {
            log = Session.Logged(() =>
            {
                GameHost.Command("time 12");
                GameHost.Command("board");
                GameHost.Command(BoneIsle);
                GameHost.Command("wait 4");
                GameHost.Command("key LeftAlt+P");
                GameHost.Command("frames 2");
            });
            Assert.Contains("Pirate encounter started at", log);
            return Assert.Single(UnityEngine.Object.FindObjectsOfType<PirateShip>());
        }

        private static readonly (string, string, object) ForceSpawn = ("Debug", "Force spawn works without debug hotkeys", true);
        // She appears 25 m off his quarter, so she is alongside in bounded time.
        private static readonly (string, string, object) Near = ("Pirate", "Spawn distance (m)", 25f);
        private static readonly (string, string, object) NoJitter = ("Pirate", "Spawn distance variation (m)", 0f);

        /// <summary>Runs frames until <paramref name="until"/> holds or <paramref name="seconds"/> of game time pass; the log.</summary>
        private static string RunUntil(Func<bool> until, float seconds) => Session.Logged(() =>
        {
            for (float t = 0f; t < seconds && !until(); t += 1f) GameHost.Command("wait 1");
        });

        [Fact]
        public void TheGameRigsHerMastAndSheRigsHerBareMizzenByHand()
        {
            With(() =>
            {
                PirateShip pirate = Spawn(out string spawn);
                string log = spawn + Session.Logged(() => GameHost.Command("wait 3"));
                // Her mizzen, a shipyard option not fitted, is left bare by the game.
                Assert.Contains("RIG SCAN: 2 mast component(s) on the pirate.", log);
                Assert.Contains("  mast 'mast': single=SAIL gaff (prefab) array=0 offsets=0 sails=1 active=True", log);
                Assert.Contains("  mast 'mizzen': single=SAIL gaff (prefab) array=0 offsets=0 sails=0 active=False", log);
                Assert.Contains("RIGGED BY HAND: attached 1 sail(s), 1 mast(s) already rigged, 0 failed.", log);
                Assert.Contains("Sail dressing (deferred): 2 sail(s) coloured", log);
                foreach (Mast mast in pirate.GetComponentsInChildren<Mast>(true))
                    Assert.Same(pirate.GetComponent<Rigidbody>(), Assert.Single(mast.sails).GetComponent<Sail>().shipRigidbody);
            }, ForceSpawn, Near, NoJitter);
        }

        [Fact]
        public void SheDressesHerCanvasAndCoversHerDeckOpening()
        {
            With(() =>
            {
                PirateShip pirate = Spawn(out string spawn);
                string log = spawn + Session.Logged(() => GameHost.Command("wait 4"));
                Assert.Contains("SAIL CENSUS (1 active): sail cloth@", log);
                Assert.Contains("Canvas pass: hid 0 ghost panel(s) lying on deck, weathered 2 sail renderer(s) dark.", log);
                // Her cabin hatch, and her fore hatch too when the lid fitter has reached her first.
                Assert.Matches(@"Covered [13] open deck opening\(s\) with a solid slab: cabin_hatch\(boxcollider\)", log);
                Renderer cloth = pirate.transform.Find("mast").GetComponentInChildren<Sail>().GetComponentInChildren<Renderer>();
                Assert.NotEqual(Color.white, cloth.material.color);
            }, ForceSpawn, Near, NoJitter);
        }

        [Fact]
        public void SheFliesTheBlackFlagFromHerMast()
        {
            With(() =>
            {
                PirateShip pirate = Spawn(out string spawn);
                string log = spawn + Session.Logged(() => GameHost.Command("wait 4"));
                Assert.Contains("Black flag bolted to 'mast' at ", log);
                Assert.DoesNotContain("Black flag: no mast found", log);
                Transform flag = pirate.transform.Find("mast/DW_BlackFlag");
                Assert.NotNull(flag);
                Assert.True(flag.position.y > pirate.transform.position.y + 9f);
            }, ForceSpawn, Near, NoJitter);
        }

        [Fact]
        public void SheApproachesPursuesAndComesAlongsideAndGrapples()
        {
            With(() =>
            {
                PirateShip pirate = Spawn(out string spawn);
                Assert.Contains("Sail ho!", spawn);
                Assert.Contains("Pirate announced to player at 25m", spawn);
                string chase = spawn + RunUntil(() => pirate.State == PirateState.Alongside, 90f);
                Assert.Equal(PirateState.Alongside, pirate.State);
                Assert.Contains("HE HAS STOPPED", chase);
                Assert.Contains("GRAPPLE", chase);
                Assert.Contains("RESULT: GRAPPLED after", chase);
                Assert.Contains("You have been grappled!", chase);
                Assert.Contains("Grapple: player boat has 2 cleat(s);", chase);   // his own two, not hers
                Assert.True(Vector3.Distance(pirate.transform.position, GameHost.World.Boat.transform.position) < 25f);
            }, ForceSpawn, Near, NoJitter);
        }

        [Fact]
        public void HisGunAndStoresStowedAtThePortSailWithHimToTheGroundsWhereTheyAreServedFiredAndPlundered()
        {
            With(() =>
            {
                ShopArea area = Guns.OpenBooth();
                Guns.Stow(area, "GunFalcon", Vector3.right);
                Guns.Stow(area, "KegSmall", Vector3.left);
                Guns.Stow(area, "Shot4", Vector3.back);
                string log = Guns.Run("board", "go 13500 25180", "wait 1", "key LeftAlt+K", "wait 1", "key LeftAlt+L", "wait 2");
                Assert.Contains("Serve the guns: 1 of 1 served from the stores.", log);
                Assert.Contains("FIRE 4/4: gun fired cleanly", log);

                int gold = PlayerGold.currency[3];
                Guns.Run("time 12", "key LeftAlt+P", "frames 2");
                string plunder = RunUntil(() => PlayerGold.currency[3] < gold, 150f);
                Assert.Contains("Plunder: taking falcon (4-pdr)", plunder);
                Assert.Contains("Plunder: taking small powder keg", plunder);
            }, ForceSpawn, Near, NoJitter, ("Pirate", "Last-stand window (s)", 2f), ("Pirate", "Plunder window (s)", 5f));
        }

        // With nothing of his to carry off, both halves take the bare hold's extra 5% with the 5%; coin alone takes the 5%.
        [Theory]
        [InlineData("Both", 500, "Nothing worth carrying -\nthey take 2000 coin.")]
        [InlineData("GoldOnly", 250, "They take 1000 coin.")]
        public void SheTakesPlunderFromHisPurseThenFleesOutOfRange(string mode, int taken, string said)
        {
            With(() =>
            {
                PirateShip pirate = Spawn(out string spawn);
                int gold = PlayerGold.currency[3];
                string log = RunUntil(() => pirate == null, 150f);
                Assert.Contains("Colours struck - plunder: " + said, log);
                Assert.Contains("Plunder: took " + taken + " gold (had 5000).", log);
                Assert.Equal(gold - taken, PlayerGold.currency[3]);
                Assert.Contains("THE PIRATES MADE OFF WITH:", log);
                Assert.Contains("Boarding finished - pirate departs.", log);
                Assert.Contains("Running:", log);
                Assert.Contains("Fleeing pirate out of range - despawning.", log);
                Assert.Empty(UnityEngine.Object.FindObjectsOfType<PirateShip>());
            }, ForceSpawn, Near, NoJitter, ("Pirate", "Last-stand window (s)", 2f), ("Pirate", "Plunder window (s)", 5f),
               ("Pirate", "Despawn distance (m)", 40f), ("Plunder", "What the pirates take", Enum.Parse(typeof(PlunderStyle), mode)));
        }

        [Fact]
        public void WhenSheIsGoneTheEncounterEndsAndTheNextRollRestsForTheCooldown()
        {
            With(() =>
            {
                // The manager outlives worlds; a fresh one starts its roll loop afresh (20 s, then every 2 s).
                UnityEngine.Object.DestroyImmediate(GameObject.Find("DangerousWatersManager"));
                PirateShip pirate = Spawn(out string spawn);
                // He opens the range past her despawn line: she gives up, runs and is gone.
                Session.Setting(Guid, "Pirate", "Despawn distance (m)").BoxedValue = 20f;
                string end = RunUntil(() => pirate == null, 30f);
                Assert.Contains("Player opened the range - pirate gives up.", end);
                Assert.Contains("Fleeing pirate out of range - despawning.", end);
                Assert.Contains("Encounter finished - ready for the next roll.", end);
                Assert.Contains("Encounter over - no new pirate for 45 min.", end);
                string roll = Session.Logged(() => GameHost.Command("wait 20"));
                Assert.Contains("Encounter roll skipped: resting after the last encounter, 45 min to go", roll);
                Assert.Empty(UnityEngine.Object.FindObjectsOfType<PirateShip>());
            }, ForceSpawn, Near, NoJitter, ("Pirate", "Despawn distance (m)", 2600f),
               ("General", "Minimum seconds between rolls", 2), ("General", "Random extra seconds between rolls", 0));
        }

        [Fact]
        public void TheTimedRollIsSkippedInPortWatersAndInAGaleWithItsReasonLogged()
        {
            With(() =>
            {
                // The manager outlives worlds; a fresh one starts its roll loop afresh (20 s, then every 2 s).
                UnityEngine.Object.DestroyImmediate(GameObject.Find("DangerousWatersManager"));
                string port = Session.Logged(() =>
                {
                    GameHost.Command("time 12");
                    GameHost.Command("board");
                    GameHost.Command("go 5760 38890");
                    GameHost.Command("wait 23");
                });
                // A fresh world (the port trip moved the floating origin); the manager rolls on.
                Session.NewWorld();
                string gale = Session.Logged(() =>
                {
                    GameHost.Command("time 12");
                    GameHost.Command("board");
                    GameHost.Command(BoneIsle);
                    GameHost.Command("wind 40");
                    GameHost.Command("wait 6");
                });
                Assert.Contains("Next encounter roll in 2s", port);
                Assert.Contains("Encounter roll skipped: inside patrolled waters", port);
                Assert.Contains("Player entered dangerous waters", gale);
                Assert.Contains("Encounter roll skipped: weather too rough (wind", gale);
                Assert.Empty(UnityEngine.Object.FindObjectsOfType<PirateShip>());
            }, ("General", "Minimum seconds between rolls", 2), ("General", "Random extra seconds between rolls", 0));
        }
    }
}
