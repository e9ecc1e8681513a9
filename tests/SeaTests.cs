/*
 * Tests the deck-water reading, the setting that keeps the sea out of the hull, and a loose gun
 * sinking in deep water. Each test changes settings through Session.Setting and writes them back
 * in a finally. Results are checked from the logged lines or from a private field read by
 * reflection.
 */
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Host;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class SeaTests
    {
        private const string Guid = "com.seafarer.dangerouswaters";

        [Fact]
        public void TheDeckWaterProbeLogsItsLineEveryFewSecondsAboard()
        {
            Session.NewWorld();
            var probe = Session.Setting(Guid, "Debug", "Watch the water against your deck");
            var every = Session.Setting(Guid, "Debug", "Water-against-deck reading every (s)");
            object wasProbe = probe.BoxedValue, wasEvery = every.BoxedValue;
            try
            {
                probe.BoxedValue = true;
                // With one reading every 2 s, the 10.1 s wait yields readings at 2, 4, 6, 8 and 10
                // s, five in all; the extra 0.1 s lets the last one land.
                every.BoxedValue = 2f;
                string log = Session.Logged(() => { GameHost.Command("board"); GameHost.Command("wait 10.1"); });
                // Five readings in ten seconds, each the deck (y 1.00) over the swell (0.3 m either way) at five points.
                var lines = Regex.Matches(log, @"\| DECK WATER on 'BOAT NORVOTEC \(sloop\)' \(deck at y 1\.00\): bow \+(0\.[7-9]|1\.[0-3])\d m, fore \+[01]\.\d\d m, waist \+[01]\.\d\d m, aft \+[01]\.\d\d m, stern \+[01]\.\d\d m");
                Assert.Equal(5, lines.Count);
                Assert.Equal(5, Regex.Matches(log, "DECK WATER").Count);
                // The swell moves between readings, so the five lines must not all be identical.
                Assert.True(lines.Select(m => m.Value).Distinct().Count() > 1);
            }
            finally { probe.BoxedValue = wasProbe; every.BoxedValue = wasEvery; }
        }

        [Fact]
        public void KeepingTheSeaOutHoldsTheHullsClipVolumeUpAndGivesItBackWhenTurnedOff()
        {
            Session.NewWorld();
            var keep = Session.Setting(Guid, "Debug", "Keep the sea out of your hull");
            var clip = GameHost.World.Boat.GetComponentInChildren<Crest.RegisterClipSurfaceInput>();
            // The private flag is read by reflection: the setting holds it false, and it is true
            // again once the setting is off.
            FieldInfo far = clip.GetType().GetField("_disableClipSurfaceWhenTooFarFromSurface", BindingFlags.Instance | BindingFlags.NonPublic);
            try
            {
                keep.BoxedValue = true;
                string log = Session.Logged(() => { GameHost.Command("board"); GameHost.Command("wait 2.5"); });
                Assert.Contains("the sea is kept out of 'BOAT NORVOTEC (sloop)'", log);
                Assert.False((bool)far.GetValue(clip));
                keep.BoxedValue = false;
                // Another 2.5 s gives the mod time to notice the setting change and give the
                // volume back.
                GameHost.Command("wait 2.5");
                Assert.True((bool)far.GetValue(clip));
            }
            finally { keep.BoxedValue = false; }
        }

        [Fact]
        public void ALooseGunInTheSeaSinksAndIsGoneFifteenMetresUnder()
        {
            GameObject gun = Guns.OverTheSide(300f).gameObject;
            string log = Session.Logged(() => GameHost.Command("wait 8"));
            Assert.Contains("Gun sink: 'DW_PREFAB_GunFalcon(Clone)' is in the sea at", log);
            // In deep water the gun is removed once it is 15 m down, rather than after lying a
            // minute on the bottom.
            Assert.Contains("Gun sink: 'DW_PREFAB_GunFalcon(Clone)' went down - gone 15 m under. She is gone.", log);
            Assert.True(gun == null);
        }
    }
}
