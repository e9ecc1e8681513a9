/*
 * Integration tests drive a running game host through text commands and read the captured log to
 * check two pirate-encounter flows. In the first, swivel grape drains the pirate's nerve until she
 * strikes her colours and a prize is paid. In the second, the plunder phase strikes the player's
 * sails through AutoSails and re-hoists them when she breaks off. Each test runs inside a settings
 * scope, so spawn distance, nerve loss and timers hold only for that run. Game time advances
 * through Spawn and RunUntil, which log as they go.
 */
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
    public class SurrenderAndStrikeTests
    {
        private const string Guid = "com.seafarer.dangerouswaters";

        /// <summary>
        /// Forwards the action and setting tuples to the helper in PirateEncounterTests, so both
        /// test classes apply settings the same way.
        /// </summary>
        private static void With(Action act, params (string section, string key, object value)[] settings) => PirateEncounterTests.With(act, settings);

        /// <summary>By day, aboard at the Bone Isle grounds, Alt+P: the pirate.</summary>
        private static PirateShip Spawn()
        {
            // Order matters: the time is set and the player boards before moving to the grounds.
            // The two frames after the key press come before the log is checked and the scene is
            // searched for exactly one pirate.
            string log = Session.Logged(() =>
            {
                foreach (string c in new[] { "time 12", "board", "go 13500 25180", "wait 4", "key LeftAlt+P", "frames 2" })
                    GameHost.Command(c);
            });
            Assert.Contains("Pirate encounter started at", log);
            return Assert.Single(UnityEngine.Object.FindObjectsOfType<PirateShip>());
        }

        /// <summary>
        /// The condition is tested before each wait, so no time passes if it already holds. With
        /// seconds = 10 at most ten "wait 1" commands run, and the log of all of them is returned.
        /// </summary>
        private static string RunUntil(Func<bool> until, float seconds) => Session.Logged(() =>
        {
            for (float t = 0f; t < seconds && !until(); t += 1f) GameHost.Command("wait 1");
        });

        private static readonly (string, string, object) ForceSpawn = ("Debug", "Force spawn works without debug hotkeys", true);
        /// <summary>
        /// Together with NoJitter, a 25 m distance and zero variation place every spawn at the same
        /// range.
        /// </summary>
        private static readonly (string, string, object) Near = ("Pirate", "Spawn distance (m)", 25f);
        private static readonly (string, string, object) NoJitter = ("Pirate", "Spawn distance variation (m)", 0f);

        [Fact]
        public void HisSwivelsGrapeBreaksHerNerveSheStrikesHerColoursHisGunsFallSilentAndThePrizeIsPaid()
        {
            ShopArea area = Guns.OpenBooth();
            Guns.Stow(area, "KegSmall", Vector3.left);
            Guns.Stow(area, "Canister", Vector3.back);
            // The finally block calls With with an empty action and no settings even when an
            // assertion inside fails.
            try
            {
                Guns.WithCarvedSwivel(_ => Session.WithSettings(() =>
                {
                    PirateShip pirate = Guns.Abeam(20f);
                    // She has sized him up and flies her black flag.
                    string scan = RunUntil(() => pirate.GetComponent<DWPirateNerve>() != null && pirate.GetComponent<DWPirateNerve>().IsSet
                                                 && pirate.transform.Find("mast/DW_BlackFlag") != null, 8f);
                    Assert.Contains("Pirate nerve: SET", scan);
                    // Gold is read after the scan and before any shot, so the later check measures
                    // only the prize.
                    int gold = PlayerGold.currency[3];

                    // Laid abeam again; his swivel, laid on her, loads from the stores and her grape goes home.
                    Guns.Place(pirate, 20f);
                    string her = "look " + pirate.name;
                    // Two shots are fired. The six-second wait after the first exceeds the
                    // five-second swivel reload set below, so the second click can fire.
                    string hit = Guns.Run("stand DW_GunBarrel", "key E", her, "click", "wait 6", her, "click", "wait 2");
                    Assert.Contains("Cannonball HIT 'deck' (THE PIRATE!)", hit);
                    Assert.Contains("That one went home.", hit);
                    // The grape sticks where it struck and rides along with her.
                    Rigidbody[] grape = pirate.GetComponentsInChildren<Rigidbody>().Where(b => b.GetComponent<DWCannonBall>() != null).ToArray();
                    Assert.NotEmpty(grape);
                    Assert.All(grape, b => Assert.True(b.isKinematic));
                    Assert.Contains("Pirate nerve: STRIKE HER COLOURS", hit);
                    // At 500 nerve lost per hitting discharge, one hit is expected to bring nerve
                    // to zero or below.
                    Assert.True(pirate.GetComponent<DWPirateNerve>().Nerve <= 0f);
                    Assert.Contains("RESULT: SHE STRIKES HER COLOURS", hit);
                    Assert.Contains("Surrender: black flag hauled down.", hit);
                    Assert.Contains("SHE STRIKES HER COLOURS!", hit);
                    Assert.Equal(PirateState.Surrender, pirate.State);
                    Assert.False(pirate.transform.Find("mast/DW_BlackFlag").gameObject.activeSelf);
                    Assert.Contains("Her guns fall silent - and so | do yours.", hit);

                    // She lies under his guns; he is within the claim range, so the clock runs out and the prize is paid.
                    string prize = RunUntil(() => pirate.State != PirateState.Surrender, 10f);
                    // This notice may land in either log, so both are searched together.
                    Assert.Contains("[Notification] She lies under your guns, | colours struck.", hit + prize);
                    Assert.Contains("[Notification] THE PIRATES YIELD.", prize);
                    Assert.Contains("Surrender: 40 gold paid to the player", prize);
                    Assert.Equal(gold + 40, PlayerGold.currency[3]);
                }, ForceSpawn, ("Nerve", "Scan the target after (s)", 1f), ("Nerve", "Nerve lost per swivel discharge that hits", 500f),
                   ("Nerve", "She lies under your guns for (s)", 5f), ("Gunnery", "Swivel gun reload (seconds)", 5f)));
            }
            finally { With(() => { }); }
        }

        [Fact]
        public void DuringPlunderHerCrewStrikesHisSailsThroughAutoSailsAndReHoistsThemAtBreakOff()
        {
            With(() =>
            {
                PirateShip pirate = Spawn();
                Sail sail = GameHost.World.Boat.GetComponentInChildren<Sail>();
                Assert.Equal(1f, sail.currentUnroll);
                // The 150 s budget covers the approach and the last-stand window before plunder.
                // The loop stops as soon as the sail is fully furled.
                string strike = RunUntil(() => sail.currentUnroll == 0f, 150f);
                Assert.Contains("Colours struck - plunder:", strike);
                Assert.Contains("AutoSails controller methods: PerformHoist(Boolean)", strike);
                Assert.Contains("AutoSails strike: 1 controller(s) on your boat, 1 call(s) made.", strike);
                Assert.Equal(0f, sail.currentUnroll);

                // The plunder window is 5 s, so up to 10 s is allowed for the pirate to reach
                // Flee.
                string off = RunUntil(() => pirate.State == PirateState.Flee, 10f);
                Assert.Contains("Boarding finished - pirate departs.", off);
                Assert.Contains("AutoSails re-hoist: 1 controller(s) on your boat, 1 call(s) made.", off);
                Assert.Equal(1f, sail.currentUnroll);
            }, ForceSpawn, Near, NoJitter, ("Pirate", "Last-stand window (s)", 2f), ("Pirate", "Plunder window (s)", 5f));
        }
    }
}
