// The debug probes (issue 9): each Ctrl+Alt key writes its survey of the host's world to the log
// when the debug hotkeys are on, and does nothing when they are off; Alt+B writes the boat catalog
// and the ship census.
using System;
using Host;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class ProbeTests
    {
        private const string Guid = "com.seafarer.dangerouswaters";

        /// <summary>Runs <paramref name="act"/> with the "Enable debug hotkeys" setting on, and returns what was logged.</summary>
        private static string WithDebugKeys(Action act)
        {
            // Saves the previous value, turns the hotkeys on, and restores the value in the
            // finally even when act throws.
            var dbg = Session.Setting(Guid, "Debug", "Enable debug hotkeys");
            object old = dbg.BoxedValue;
            dbg.BoxedValue = true;
            try { return Session.Logged(act); }
            finally { dbg.BoxedValue = old; }
        }

        private static void Key(string combo) => GameHost.Command("key " + combo);

        [Fact]
        public void CtrlAltTPutsAShipItemOnATestCubeListsWhatItBringsAndClearsItAway()
        {
            Session.NewWorld();
            // Ctrl+Alt+T adds a ShipItem to a probe cube and logs the components it brings along,
            // for example the ItemRigidbody and GoPointer fields.
            string log = WithDebugKeys(() => Key("LeftControl+LeftAlt+T"));
            Assert.Contains("=============== SHIPITEM PROBE ===============", log);
            Assert.Contains("After AddComponent<ShipItem>: [MeshFilter MeshRenderer BoxCollider ShipItem]", log);
            Assert.Contains("SaveablePrefab dragged in: no   itemRigidbodyC: 'DW_SHIPITEM_PROBE body'", log);
            Assert.Contains("ShipItem.itemRigidbodyC (ItemRigidbody) =", log);
            Assert.Contains("PickupableItem.held (GoPointer) = null", log);
            Assert.Contains("============= END SHIPITEM PROBE =============", log);
            // Reads only: the cube and its item body are gone again.
            Assert.Null(GameObject.Find("DW_SHIPITEM_PROBE"));
            Assert.Null(GameObject.Find("DW_SHIPITEM_PROBE body"));
        }

        [Fact]
        public void CtrlAltANamesTheSoundSourcesOfYourShip()
        {
            Session.NewWorld();
            // Under way the game drives her wash up; the ship's voice takes new sources in hand on its ten-second rescan.
            GameHost.Command("way 6");
            GameHost.Command("board");
            // The ten-second wait lets one rescan run before the probe reads the sources.
            GameHost.Command("wait 10");

            string log = WithDebugKeys(() => Key("LeftControl+LeftAlt+A"));
            Assert.Contains("============== SHIP SOUND PROBE ==============", log);
            // The count covers every audio source on his sloop. Each line names the path of a
            // source, its components, and the ceiling the ship's voice applies.
            Assert.Contains("'BOAT NORVOTEC (sloop)': 7 sound source(s).", log);
            Assert.Contains("'_shifting world/BOAT NORVOTEC (sloop)/hull splash'  [AudioSource HullSplash8]  ship voice ceiling: hull wash", log);
            // The volumes are the ones the voice leaves, under its ceiling.
            Assert.Contains("ship voice ceiling: hull wash\n      clip 'hull wash' 1.0 s  volume 0.15", log);
            Assert.Contains("BoxCollider]  ship voice ceiling: wheel", log);
            // The section of creak players belongs to the same report and is checked by its
            // heading only.
            Assert.Contains("Creak players off this ship:\n", log);
            Assert.Contains("============ END SHIP SOUND PROBE ============", log);
        }

        [Fact]
        public void CtrlAltSDescribesTheStallLookedAtAndItsRow()
        {
            Session.NewWorld();
            // Ashore at Fort Aestrin, looking at the port's market stall.
            foreach (string c in new[] { "go 5760 38890", "leave", "look market stall" }) GameHost.Command(c);

            string log = WithDebugKeys(() => Key("LeftControl+LeftAlt+S"));
            Assert.Contains("================ STALL PROBE ================", log);
            Assert.Contains("Looking at '_shifting world/Fort Aestrin island/scenery/market stall'", log);
            Assert.Contains("STALL PIECE '_shifting world/Fort Aestrin island/scenery/market stall' at", log);
            // The stall is reported with its drawn height, its mesh, its collider size and layer,
            // and then the row of pieces that share its mesh.
            Assert.Contains("drawn 2.50 m tall (roof)", log);
            Assert.Contains("part 'market stall' mesh 'market_stall_roof' 24 verts", log);
            Assert.Contains("collider BoxCollider on 'market stall' size (3.00, 2.50, 3.00) layer 0", log);
            // The row search looks for the same mesh within 120 m, sorts along world x, and marks
            // the stall being looked at.
            Assert.Contains("ROW of 'market_stall_roof': 1 within 120 m, along world x:", log);
            Assert.Contains("<-- THIS ONE", log);
            Assert.Contains("============== END STALL PROBE ==============", log);
        }

        [Fact]
        public void CtrlAltBListsTheCollidersAroundYourHeadNearestFirstAndMarksOurs()
        {
            Session.NewWorld();
            GameHost.Command("board");

            string log = WithDebugKeys(() => Key("LeftControl+LeftAlt+B"));
            Assert.Contains("=============== COLLIDER PROBE ===============", log);
            // On board the head sits at (0, 2.70, 0), and six colliders lie within 2 m of it.
            Assert.Contains("6 collider(s) within 2 m of your head at (0.00, 2.70, 0.00), nearest first", log);
            int embark = log.IndexOf("0.00 m  'embark'  BoxCollider  TRIGGER  layer 2 Ignore Raycast", StringComparison.Ordinal);
            int deck = log.IndexOf("1.75 m  'deck'  BoxCollider  layer 13 ", StringComparison.Ordinal);
            // Comparing the two indexes checks the nearest-first order: the trigger at 0.00 m must
            // be listed before the deck at 1.75 m. The log is passed as the failure message.
            Assert.True(embark >= 0 && deck > embark, log);
            Assert.Contains("_shifting world/BOAT NORVOTEC (sloop)/walk cols/deck", log);
            // The hull clone Dangerous Waters laid over her hull is marked as ours.
            Assert.Contains("[DW] 'hull'  MeshCollider concave  layer 12", log);
            Assert.Contains("============= END COLLIDER PROBE =============", log);
        }

        [Fact]
        public void AltBWritesTheBoatCatalogAndTheShipCensusForPlayersToo()
        {
            Session.NewWorld();
            var players = Session.Setting(Guid, "Debug", "Force spawn works without debug hotkeys");
            // Alt+B is allowed for players through the force-spawn setting, without the debug
            // hotkeys; the finally sets it off again.
            players.BoxedValue = true;
            string log;
            try { log = Session.Logged(() => Key("LeftAlt+B")); }
            finally { players.BoxedValue = false; }
            Assert.Contains("===== BOATS IN MEMORY =====", log);
            Assert.Contains("BOAT NORVOTEC (sloop)   <-- YOUR BOAT", log);
            Assert.Contains("===== SHIP CENSUS =====", log);
            Assert.Contains("Master prefabs in memory: 1", log);
            Assert.Contains("'BOAT NORVOTEC (prefab)'  masts 1", log);
            // The census row for his sloop is checked as one whole line, separators included.
            Assert.Contains("      1 |   13.0 |     1 |    4000 | YOURS  | BOAT NORVOTEC (sloop)", log);
            // Every " | " in the log is collapsed to a space before this match.
            Assert.Contains("[Notification] Ship census written to the log.", log.Replace(" | ", " "));
        }

        [Fact]
        public void WithTheDebugHotkeysOffTheCtrlAltProbeKeysDoNothing()
        {
            Session.NewWorld();
            GameHost.Command("board");
            string log = Session.Logged(() =>
            {
                // All four probe keys are pressed with the debug hotkeys left off.
                foreach (string k in new[] { "T", "A", "S", "B" }) Key("LeftControl+LeftAlt+" + k);
            });
            // No probe or census heading is logged, and the T key leaves no probe cube behind.
            Assert.DoesNotContain("PROBE", log);
            Assert.DoesNotContain("CENSUS", log);
            Assert.Null(GameObject.Find("DW_SHIPITEM_PROBE"));
        }
    }
}
