using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using DangerousWaters;
using Host;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>The pirate's battery from the host's start: a pirate force-spawned (Alt+P) on the Bone Isle grounds by
    /// day, set where the test wants her off the player's boat.</summary>
    public class PirateBatteryTests
    {
        private const string Guid = "com.seafarer.dangerouswaters";
        private const string ShootFirst = "Let her shoot first";

        private static void WithSettings(Action body, params (string section, string key, object value)[] settings)
        {
            Session.NewWorld();
            try
            {
                Session.WithSettings(() =>
                {
                    GameHost.Command("time 12");
                    GameHost.Command("board");
                    GameHost.Command("go 13500 25180");
                    GameHost.Command("wait 4");
                    body();
                }, settings.Prepend(("Debug", "Force spawn works without debug hotkeys", (object)true)).ToArray());
            }
            finally
            {
                // Back to patrolled waters, so the manager (which outlives worlds) sees him leave the grounds.
                GameHost.Command("go 5760 38890");
                GameHost.Command("wait 4");
            }
        }

        private static PirateShip Spawn()
        {
            GameHost.Command("key LeftAlt+P");
            GameHost.Command("frames 5");
            return Assert.Single(UnityEngine.Object.FindObjectsOfType<PirateShip>());
        }

        /// <summary>Puts her <paramref name="abeam"/> m to starboard of his boat, on his heading, so he lies on her larboard side.
        /// She floats and sails, so her body is then held where she lies: these tests are of her guns, not of her helm.</summary>
        private static void Place(PirateShip p, float abeam)
        {
            Transform boat = GameHost.World.Boat.transform;
            p.transform.position = boat.position + boat.right * abeam + Vector3.up;
            p.transform.rotation = boat.rotation;
            Rigidbody body = p.GetComponent<Rigidbody>();
            body.isKinematic = true;
            body.velocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
        }

        private static BoatDamage HisDamage => GameHost.World.Boat.GetComponent<BoatDamage>();

        private static string[] Fired(string log) =>
            log.Split('\n').Where(l => l.Contains("Pirate battery: DW_Npc") && l.Contains(" fires at ")).ToArray();

        /// <summary>The game time of a log line ("[Info:…] 69.5s | …").</summary>
        private static float At(string line) =>
            float.Parse(line.Substring(line.IndexOf("] ") + 2).Split('s')[0], System.Globalization.CultureInfo.InvariantCulture);

        [Fact]
        public void SheArmsTenGunsAndKeepsThemSilentWhileHerQuarterIsOnOffer()
        {
            WithSettings(() =>
            {
                PirateShip p = Spawn();
                Place(p, 100f);
                HisDamage.waterLevel = 0.5f;    // his bilge past the first quarter line
                string log = Session.Logged(() => GameHost.Command("wait 12"));

                Assert.Contains("Pirate battery: armed with 10 gun(s), 2 of them chasers.", log);
                Assert.Contains("QUARTER: hail 1 - bilge", log);
                Assert.DoesNotContain("her guns' orders - Free", log);
                Assert.Empty(Fired(log));
                Assert.Null(GameObject.Find("DW_NpcShot_Falcon"));
                // Four Falcons a side on her deck, a bow chaser forward and the Smasher aft.
                Transform her = p.transform;
                var guns = her.GetComponentsInChildren<Transform>(true).Where(t => t.name.StartsWith("DW_Npc") && t.parent == her).ToList();
                Assert.Equal(10, guns.Count);
                Assert.Equal(4, Enumerable.Range(0, 4).Count(i => her.InverseTransformPoint(her.Find("DW_NpcFalcon_" + i).position).x > 1f));
                Assert.Equal(4, Enumerable.Range(4, 4).Count(i => her.InverseTransformPoint(her.Find("DW_NpcFalcon_" + i).position).x < -1f));
                Assert.True(her.InverseTransformPoint(her.Find("DW_NpcChaser_bow").position).z > 1f);
                Assert.True(her.InverseTransformPoint(her.Find("DW_NpcSmasher_stern").position).z < -1f);
            }, ("Pirate", ShootFirst, true));
        }

        [Fact]
        public void HerLarboardBroadsideBearsOnHimAbeamAndHerBallsHoleHisHull()
        {
            WithSettings(() =>
            {
                PirateShip p = Spawn();
                Place(p, 60f);
                bool ballSeen = false;
                string log = Session.Logged(() =>
                {
                    for (int i = 0; i < 15 * 50 && !ballSeen; i++)
                    {
                        GameHost.Command("frames 1");
                        ballSeen = GameObject.Find("DW_NpcShot_Falcon") != null;
                    }
                    GameHost.Command("wait 5");
                });

                Assert.True(ballSeen, "no ball of hers in flight");
                Assert.Contains("Pirate battery: her guns' orders - Free.", log);
                Assert.Contains("Pirate battery: her larboard broadside - 4 of 4 gun(s) bear at", log);
                string[] fired = Fired(log);
                Assert.Equal(4, fired.Length);
                // Only her larboard Falcons (4-7) bear; her starboard side and her chasers stay quiet.
                Assert.All(fired, l => Assert.Matches("DW_NpcFalcon_[4-7] fires", l));
                Assert.Contains("(YOUR SHIP - HER BALL)", log);
                Assert.Contains("DAMAGE: ", log);
                Assert.Contains("Her gunnery this fight (", log);
                Assert.True(HisDamage.hullDamage > 0f, "his hull took no damage");
            }, ("Pirate", ShootFirst, true), ("Pirate", "Her gunners spread (deg)", 0f));
        }

        [Fact]
        public void HerBallInHisRiggingBringsDownHisSailWhileHeHasWayOn()
        {
            WithSettings(() =>
            {
                GameHost.Command("swell 0"); GameHost.Command("way 6");
                Place(Spawn(), 60f);
                string log = Session.Logged(() => GameHost.Command("wait 15"));
                GameHost.Command("way 0");
                Assert.Contains(Fired(log), l => l.Contains("laid on your rigging"));
                Assert.Contains("Cannonball THROUGH the canvas of 'SAIL gaff (prefab)(Clone)' - she flies on.", log);
                Assert.Contains("Rigging: YOUR gaff comes down - a halyard shot through. Haul it back up at the winch.", log);
                Assert.Contains("[Notification] Your gaff is shot away! | Haul it back up at the winch.", log);
            }, ("Pirate", ShootFirst, true), ("Pirate", "Chance she fires into your rigging while you run (%)", 100), ("Damage", "Rigging hit drops a sail (%)", 100f),
               ("Pirate", "Height of her rigging mark (m)", 5.5f), ("Pirate", "Her gunners spread (deg)", 0f));   // laid mid-sail on the host's sloop
        }

        [Fact]
        public void HisGunFiredAtHerProvokesHerAndSheAnswersAfterHerReplyDelay()
        {
            ShopArea area = Guns.OpenBooth();
            Guns.Stow(area, "KegSmall", Vector3.left);
            Guns.Stow(area, "Canister", Vector3.back);
            Guns.WithCarvedSwivel(_ => Session.WithSettings(() =>
            {
                PirateShip p = Guns.Abeam(20f);
                string quiet = Session.Logged(() => GameHost.Command("wait 10"));
                Assert.Contains("Pirate battery: armed with 10 gun(s)", quiet);
                Assert.Empty(Fired(quiet));     // she does not shoot first

                // His swivel, laid on her, loads from the stores and fires.
                string her = "look " + p.name;
                Guns.Place(p, 20f);
                string log = Guns.Run("stand DW_GunBarrel", "key E", her, "click", "wait 6", her, "click", "wait 1");
                Guns.Place(p, 20f);     // laid on his heading again as her reply comes due: her larboard side bears
                log += Guns.Run("wait 14");
                Assert.Contains("FIRE 4/4: gun fired cleanly", log);
                Assert.Contains("Pirate battery: your guns - she owes you 1 reply.", log);
                Assert.Contains("Pirate battery: your guns - her guns answer in 4.0 s.", log);
                // She answers with the first gun of hers that bears.
                Assert.NotEmpty(Fired(log));
                Assert.True(log.IndexOf("she owes you 1 reply") < log.IndexOf(Fired(log)[0]));
            }, ("Debug", "Force spawn works without debug hotkeys", true), ("Gunnery", "Swivel gun reload (seconds)", 5f)));
        }

        [Fact]
        public void AlongsideSheHoldsHerStationToFireHerBroadsideBeforeTheGrapplesFly()
        {
            WithSettings(() =>
            {
                PirateShip p = Spawn();
                // Armed while still out of range, then laid alongside him in the boarding box.
                string armed = Session.Logged(() => GameHost.Command("wait 7"));
                Assert.Contains("Pirate battery: armed with 10 gun(s)", armed);
                Assert.Empty(Fired(armed));
                Place(p, 5f);
                string log = Session.Logged(() => GameHost.Command("wait 30"));

                string[] lines = log.Split('\n');
                string hold = lines.FirstOrDefault(l => l.Contains("Pirate battery: she holds her station to fire her larboard side before the grapples fly (at most 20 s)."));
                string grapple = lines.FirstOrDefault(l => l.Contains("GRAPPLE"));
                Assert.NotNull(hold);
                Assert.NotNull(grapple);
                // Her larboard gun that bears fires before the grapples fly ...
                Assert.Matches("DW_NpcFalcon_[4-7] fires at", log.Substring(0, log.IndexOf(grapple)));
                // ... and the lock, due 2 s after she lies close alongside, waits out her hold.
                Assert.True(At(grapple) - At(hold) >= 19f, hold + "\n" + grapple);
            }, ("Pirate", ShootFirst, true));
        }

        [Fact]
        public void ASecondPirateStartsWithACleanBatteryScoreAndQuarter()
        {
            WithSettings(() =>
            {
                PirateShip first = Spawn();
                Place(first, 60f);
                string one = Session.Logged(() =>
                {
                    GameHost.Command("wait 12");
                    HisDamage.waterLevel = 0.5f;
                    GameHost.Command("wait 2");
                });
                Assert.Contains("Her gunnery this fight (", one);
                Assert.Contains("QUARTER: hail 1", one);
                Assert.Contains("Pirate battery: her guns' orders - Silent.", one);

                HisDamage.waterLevel = 0f;
                HisDamage.hullDamage = 0f;
                string two = Session.Logged(() =>
                {
                    PirateShip second = Spawn();
                    Assert.NotSame(first, second);
                    Place(second, 60f);
                    GameHost.Command("wait 12");
                });
                Assert.Contains("Pirate battery: a clean slate for a new pirate - ledger, gunnery score and quarter wiped.", two);
                Assert.Contains("Pirate battery: her guns' orders - Free.", two);
                Assert.DoesNotContain("QUARTER: hail", two);
                Assert.NotEmpty(Fired(two));
                Assert.Contains("Her gunnery this fight (1 round,", two);
            }, ("Pirate", ShootFirst, true));
        }
    }
}
