/*
 * Tests how a forced spawn builds the pirate hull and why the timed encounter roll gets skipped.
 * Each test starts a fresh world, changes the mod's settings through the BoxedValue of
 * Session.Setting or through Session.WithSettings, and puts them back afterwards, because settings
 * are shared by every later test. The host is driven by text commands, and the asserts read the
 * log captured by Session.Logged and the objects left in the scene. The "DangerousWatersManager"
 * object survives new worlds, so a test that relies on its roll timing or its cooldown destroys
 * that object first.
 */
using DangerousWaters;
using Host;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class PirateSpawnerTests
    {
        private const string Guid = "com.seafarer.dangerouswaters";

        // A point of the Bone Isle grounds, outside the Fort Aestrin patrol (about lon 1.5, lat 38.8).
        private const string BoneIsle = "go 13500 25180";

        [Fact]
        public void AltPWithForceSpawnOnPutsAPirateHullClonedFromTheNorvotecPrefabOutOfTheSaveTable()
        {
            Session.NewWorld();
            // The old value is kept in was so the finally can write it back even if an assert
            // fails.
            var force = Session.Setting(Guid, "Debug", "Force spawn works without debug hotkeys");
            object was = force.BoxedValue;
            force.BoxedValue = true;
            try
            {
                string there = Session.Logged(() =>
                {
                    // Noon, because the night test below shows that the roll is skipped when it is
                    // not daylight.
                    GameHost.Command("time 12");
                    GameHost.Command("board");
                    GameHost.Command("wait 4");          // at home first: the zone read of an earlier world is stale
                    GameHost.Command(BoneIsle);
                    GameHost.Command("wait 4");
                });
                // Confirms that the zone read has caught up with the move before the shortcut is
                // pressed.
                Assert.Contains("Player entered dangerous waters", there);

                // Five frames give the spawn time to log its hull choice, the clone and the range
                // it was placed at.
                string log = Session.Logged(() => { GameHost.Command("key LeftAlt+P"); GameHost.Command("frames 5"); });
                Assert.Contains("Force-spawn shortcut pressed.", log);
                // The hull is found as a master prefab and then cloned under a name ending in
                // DW_PIRATE, so the player's own sloop is left untouched.
                Assert.Contains("Pirate hull: master prefab 'BOAT NORVOTEC (prefab)'.", log);
                Assert.Contains("Pirate hull: 'BOAT NORVOTEC (prefab) DW_PIRATE' cloned from 'BOAT NORVOTEC (prefab)'.", log);
                Assert.Contains("Pirate encounter started at", log);
                Assert.Contains("Pirate spawned at range", log);

                // One pirate, a new hull and not the player's boat, with nothing of her in the save table.
                PirateShip pirate = Assert.Single(UnityEngine.Object.FindObjectsOfType<PirateShip>());
                // She is a separate object, and her chase target is the transform of his boat.
                Assert.NotSame(GameHost.World.Boat, pirate.gameObject);
                Assert.Same(GameHost.World.Boat.transform, pirate.target);
                // No spawn distance is set here, so the default range must put her more than 100 m
                // off.
                Assert.True(Vector3.Distance(pirate.transform.position, GameHost.World.Boat.transform.position) > 100f);
                // Nothing under her transform carries a SaveableObject or appears in the save
                // manager's current objects, so a save cannot record her.
                Assert.Empty(pirate.GetComponentsInChildren<SaveableObject>(true));
                Assert.DoesNotContain(SaveLoadManager.instance.GetCurrentObjects(),
                    o => o != null && o.transform.IsChildOf(pirate.transform));
                // The prefab's slot 0 is the player's: it still holds him, and slot 1 his boat.
                Assert.Same(GameHost.World.Player.GetComponent<SaveableObject>(), SaveLoadManager.instance.GetObject(0));
                // The clone came from the same prefab as his boat, and the save slots still point
                // at him and his boat.
                Assert.Same(GameHost.World.Boat.GetComponent<SaveableObject>(), SaveLoadManager.instance.GetObject(1));
            }
            finally { force.BoxedValue = was; }
        }

        [Fact]
        public void ACopyOfHisOwnBoatAsTheLastResortCarriesNeitherHimNorHisCamera()
        {
            Session.NewWorld();
            // With the master-prefab route turned off and the last-resort copy turned on, the hull
            // must be copied from his own boat; WithSettings restores all four settings
            // afterwards.
            string log = Session.Logged(() => Session.WithSettings(() => Guns.Run("time 12", "board", BoneIsle, "wait 4", "key LeftAlt+P", "frames 5"),
                ("Debug", "Force spawn works without debug hotkeys", true), ("Pirate", "Spawn from master prefab", false),
                ("Pirate", "Pirate hull boat numbers", ""), ("Pirate", "Copy your own boat (last resort)", true)));
            Assert.Contains("Pirate hull: LAST RESORT - copying your own boat 'BOAT NORVOTEC (sloop)'", log);
            PirateShip pirate = Assert.Single(UnityEngine.Object.FindObjectsOfType<PirateShip>());
            // Copying his boat could also copy what belongs to him: no camera, GoPointer or
            // PlayerControllerMirror may be on her, and he must still be riding his own boat.
            Assert.Empty(pirate.GetComponentsInChildren<Camera>(true));
            Assert.Empty(pirate.GetComponentsInChildren<GoPointer>(true));
            Assert.Null(pirate.GetComponentInChildren<PlayerControllerMirror>(true));
            Assert.Same(GameHost.World.Boat.transform, GameHost.World.RidingOn);
            // The manager outlives worlds: a fresh one, and he ends aboard in patrolled waters.
            Session.NewWorld();
            // The same cleanup as the shared helper in the encounter tests: a fresh world, a fresh
            // manager, and back aboard.
            UnityEngine.Object.DestroyImmediate(GameObject.Find("DangerousWatersManager"));
            Guns.Run("board", "wait 3.5");
        }

        [Fact]
        public void TheTimedRollIsSkippedAtNightAndOffTheBoatWithItsReasonLogged()
        {
            Session.NewWorld();
            var min = Session.Setting(Guid, "General", "Minimum seconds between rolls");
            var range = Session.Setting(Guid, "General", "Random extra seconds between rolls");
            object wasMin = min.BoxedValue, wasRange = range.BoxedValue;
            // A minimum of 2 s with 0 s extra gives a roll exactly every 2 s, which is what "Next
            // encounter roll in 2s" checks.
            min.BoxedValue = 2;
            range.BoxedValue = 0;
            try
            {
                // The manager outlives worlds; a fresh one starts its roll loop afresh (20 s, then every 2 s).
                UnityEngine.Object.DestroyImmediate(GameObject.Find("DangerousWatersManager"));
                string night = Session.Logged(() =>
                {
                    // Hour 23 is night. Waiting 23 s covers the first roll at 20 s and the next
                    // one at 22 s.
                    GameHost.Command("time 23");
                    GameHost.Command("board");
                    GameHost.Command(BoneIsle);
                    GameHost.Command("wait 23");
                });
                string ashore = Session.Logged(() =>
                {
                    GameHost.Command("time 12");
                    // Back at noon, so daylight cannot be the reason; three seconds ashore allow
                    // at least one 2 s roll.
                    GameHost.Command("leave");
                    GameHost.Command("wait 3");
                });
                Assert.Contains("Next encounter roll in 2s", night);
                Assert.Contains("Encounter roll skipped: not daylight", night);
                Assert.Contains("Encounter roll skipped: player is not on a boat", ashore);
                Assert.Empty(UnityEngine.Object.FindObjectsOfType<PirateShip>());
            }
            finally { min.BoxedValue = wasMin; range.BoxedValue = wasRange; }
        }
    }
}
