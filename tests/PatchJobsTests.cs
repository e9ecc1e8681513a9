using System.Linq;
using Host;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>The jobs behind the game methods the main plug-in patches (saves, items, crates,
    /// the embark collider) and the gun-port lids, fore hatch and trim they lead to.</summary>
    public class PatchJobsTests
    {
        private const string Guid = "com.seafarer.dangerouswaters";

        /// <summary>A fresh world, and the lid fitter's next pass (every 4 s).</summary>
        private static string Fitted() => Session.NewWorld() + Session.Logged(() => GameHost.Command("wait 4"));

        private static Transform[] Lids(Transform under, string side) =>
            under.GetComponentsInChildren<Transform>(true).Where(t => t.name.StartsWith("DW_PORTLID_" + side + "_")).ToArray();

        [Fact]
        public void AChronianOffersGunPortLidsInTheShipyardGetsHerElevenASideHiddenUntilBoughtAndIsTrimmedAft()
        {
            // The host's Chronian wakes with the world; the fitter's next pass hangs eleven lids a
            // side under the shipyard option, and trims her.
            string woke = Fitted();
            Assert.Contains("Gun port lids: 'BOAT CHRONIAN (brig)' offers 'Gun Port Lids' in the shipyard (part 0); none fitted until bought.", woke);
            Assert.Contains("Gun port lids on 'BOAT CHRONIAN (brig)': 22 hung (11 a side), hull mesh 'Cube' - in the shipyard as 'Gun Port Lids'.", woke);
            Transform boat = GameObject.Find("BOAT CHRONIAN (brig)").transform;
            BoatPart part = Assert.Single(boat.GetComponent<BoatCustomParts>().availableParts);
            Assert.Equal((1, 0), (part.category, part.activeOption));
            Assert.Equal(new[] { "(No Gun Port Lids)", "Gun Port Lids" }, part.partOptions.Select(o => o.optionName));
            BoatPartOption lids = part.partOptions[1];
            Assert.Equal((760, 220, 22f), (lids.basePrice, lids.installCost, lids.mass));
            Transform option = boat.Find("GUN'/DW_GUNPORTS_OPTION");
            Assert.False(option.gameObject.activeSelf);
            Assert.Equal(11, Lids(option, "S").Length);
            Assert.Equal(11, Lids(option, "P").Length);

            // Bought at the shipyard, the lids and their walk marker are fitted.
            Session.Logged(() => { GameHost.Command("board BOAT CHRONIAN (brig)"); GameHost.Command("fit Gun Port Lids"); });
            Assert.True(option.gameObject.activeSelf);
            Assert.True(boat.Find("walk cols/WALK DW_GUNPORTS").gameObject.activeSelf);

            // Her fixed trim: the keel's centre of mass is moved aft (her bow, her hull mesh's +X, is her +Z).
            Assert.Contains("Trim leveller [fixed] on 'BOAT CHRONIAN (brig)'", woke);
            Assert.True(boat.GetComponent<BoatKeel>().centerOfMass.z < -0.1f, "keel centre of mass " + boat.GetComponent<BoatKeel>().centerOfMass);
        }

        [Fact]
        public void TheBrigRidesTheSeaAndAboardHerTheLevellerLogsHerPitchAndReadsAChangedTrim()
        {
            string log = "";
            Session.WithSettings(() =>
            {
                log = Fitted() + Session.Logged(() => { GameHost.Command("board BOAT CHRONIAN (brig)"); GameHost.Command("wait 3"); });
                Session.WithSettings(() => log += Session.Logged(() => GameHost.Command("wait 1")), ("Old Chronian ships", "Aelasyl trim aft (m)", 0f));
            }, ("Debug", "Diagnostic instruments", true));
            // Afloat, her keel's weight moved aft lifts her bow a little; a new setting is read at once.
            Assert.Matches(@"Trim leveller \[fixed\] 'BOAT CHRONIAN \(brig\)': pitch 0\.\d\d deg \(positive = bow up\)", log);
            Assert.Contains("Trim leveller [fixed] 'BOAT CHRONIAN (brig)': setting changed - keel shift now 0.00 m toward her stern", log);
        }

        [Fact]
        public void TheLidsHangOnBothBoatsSidesAlongTheirHullsAndTheForeHatchLiesOnTheSloopsForedeck()
        {
            // On a flat calm, so the brig lies level.
            Session.NewWorld();
            GameHost.Command("swell 0");
            GameHost.Command("wait 4");
            foreach (GameObject boat in new[] { GameHost.World.Boat, GameObject.Find("BOAT CHRONIAN (brig)") })
            {
                Bounds hull = boat.transform.Find("hull").GetComponent<Collider>().bounds;
                foreach (Transform lid in Lids(boat.transform, "S").Concat(Lids(boat.transform, "P")))
                {
                    Vector3 at = lid.position - hull.center;
                    Assert.InRange(Mathf.Abs(at.x) - hull.extents.x, -0.7f, 0.2f);     // at her side
                    Assert.InRange(at.z, -hull.extents.z, hull.extents.z);           // between stern and stem
                    Assert.InRange(lid.position.y - hull.max.y, 0f, 2f);            // hinged above her deck edge
                }
            }
            Bounds sloop = GameHost.World.Boat.transform.Find("hull").GetComponent<Collider>().bounds;
            Bounds hatch = GameHost.World.Boat.transform.Find("GUN'/DW_FOREHATCH/DW_FOREHATCH_LID").GetComponent<Collider>().bounds;
            Assert.InRange(hatch.center.x - sloop.center.x, -0.1f, 0.1f);
            Assert.InRange(hatch.center.z, sloop.center.z, sloop.max.z);
            Assert.InRange(hatch.min.y - sloop.max.y, -0.3f, 0.3f);
        }

        [Fact]
        public void TheSloopGetsFourLidsASideAndAClickSwingsHerWholeBatteryOpenAndShut()
        {
            // Without the "dwpirates" bundle the lids are hung as planks, without an error.
            string fitted = Fitted();
            GameObject boat = GameHost.World.Boat;
            Assert.Contains("Gun port lids: model 'dw_port_lid_sloop' MISSING from the bundle - plank fallback.", fitted);
            Assert.Contains("Gun port lids on 'BOAT NORVOTEC (sloop)': 8 hung (4 a side)", fitted);
            Assert.DoesNotContain("[Error", fitted);
            GameHost.Command("board");
            GameHost.Command("fit Gun Port Lids");
            Transform[] starboard = Lids(boat.transform, "S"), larboard = Lids(boat.transform, "P");
            Assert.Equal(4, starboard.Length);
            Assert.Equal(4, larboard.Length);
            Quaternion[] shut = starboard.Select(l => l.localRotation).ToArray();
            Quaternion[] shutP = larboard.Select(l => l.localRotation).ToArray();

            // A click on one starboard lid swings the four of them open (about 1.4 s); the larboard
            // battery stays shut.
            string opening = Session.Logged(() =>
            {
                GameHost.Command("stand DW_PORTLID_S_0.04");
                GameHost.Command("click");
                GameHost.Command("wait 2");
            });
            Assert.Contains("Gun ports: starboard battery opening (4 lids).", opening);
            for (int i = 0; i < 4; i++) Assert.True(Quaternion.Angle(shut[i], starboard[i].localRotation) > 100f, starboard[i].name);
            for (int i = 0; i < 4; i++) Assert.True(Quaternion.Angle(shutP[i], larboard[i].localRotation) < 1f, larboard[i].name);

            string closing = Session.Logged(() => { GameHost.Command("click"); GameHost.Command("wait 2"); });
            Assert.Contains("Gun ports: starboard battery closing (4 lids).", closing);
            for (int i = 0; i < 4; i++) Assert.True(Quaternion.Angle(shut[i], starboard[i].localRotation) < 1f, starboard[i].name);
        }

        [Fact]
        public void TheSloopGetsAForeHatchThatSlidesOpenTowardTheBowOnAClickAndShutsOnTheNext()
        {
            // The cap height the player set: the hatch is fitted as the world comes up.
            string fitted = "";
            Session.WithSettings(() => fitted = Fitted(), ("Fore hatch", "Cap height in metres", 0.12f));
            GameObject boat = GameHost.World.Boat;
            GameHost.Command("board");
            Assert.Contains("Fore hatch: seated TURNED end for end", fitted);
            Assert.Contains("Fore hatch cap: fitted at the mesh", fitted);
            Assert.Contains("height 0.120m", fitted);
            Assert.Contains("Trapdoor census on 'BOAT NORVOTEC (sloop)': 1 trapdoor(s).", fitted);
            Assert.Contains("Fore hatch baked onto 'BOAT NORVOTEC (sloop)'", fitted);
            Transform lid = boat.transform.Find("GUN'/DW_FOREHATCH/DW_FOREHATCH_LID");
            Assert.NotNull(lid);
            Assert.NotNull(lid.Find("DW_FOREHATCH_CAP"));
            Vector3 closed = lid.localPosition;

            // Walk forward to the bow and click the lid.
            GameHost.World.Player.transform.localPosition = new Vector3(0f, 1f, 3.5f);
            Session.Logged(() =>
            {
                GameHost.Command("look DW_FOREHATCH_LID");
                GameHost.Command("click");
                GameHost.Command("wait 2");
            });
            Assert.Equal(1.90f, (lid.localPosition - closed).x, 2);
            // Beside it, through the walk plate flush with it (the pointer looks past the walk layer), it shuts.
            Session.Logged(() => { GameHost.Command("stand DW_FOREHATCH_LID"); GameHost.Command("click"); GameHost.Command("wait 2"); });
            Assert.Equal(closed, lid.localPosition);
        }
            private static PrefabsDirectory Directory => PrefabsDirectory.instance;

        private static string SaveFile() =>
            System.IO.File.ReadAllText(System.IO.Path.Combine(Application.persistentDataPath, "slot" + SaveSlots.currentSlot + ".save"));

        /// <summary>A copy of a directory prefab, as the game makes one: active, at a point.</summary>
        private static GameObject Copy(int index, string name, Vector3 at, bool sold)
        {
            GameObject go = Object.Instantiate(Directory.directory[index], at, Quaternion.identity);
            go.name = name;
            go.GetComponent<ShipItem>().sold = sold;
            go.SetActive(true);
            return go;
        }

        private static Vector3 Aboard(float z) => GameHost.World.Boat.transform.position + new Vector3(0f, 1.5f, z);

        [Fact]
        public void DWItemsAreInTheGamesPrefabDirectory()
        {
            Session.NewWorld();
            string[] kinds = { "Shot4", "Shot12", "Shot18", "Canister", "KegSmall", "KegLarge", "GunFalcon", "GunChaser", "GunGreat", "GunSmasher" };
            Assert.True(Directory.directory.Length >= 31017);
            for (int i = 0; i < kinds.Length; i++)
            {
                GameObject t = Directory.directory[31001 + i];
                Assert.Equal("DW_PREFAB_" + kinds[i], t.name);
                Assert.Equal(31001 + i, t.GetComponent<SaveablePrefab>().prefabIndex);
                Assert.NotNull(t.GetComponent<ShipItem>());
            }
        }

        [Fact]
        public void TheCratesOfThirtyRoundsAreBuiltOnTheGamesFirewoodCrateKeepTheirPriceThroughASaveAndOpenOnASixByFiveGrid()
        {
            // Built on the game's firewood crate in the directory (its price setter stripped).
            Session.NewWorld();
            GameObject template = Directory.directory[31015];
            Assert.Equal("DW_PREFAB_CrateCanister", template.name);
            ShipItemCrate made = template.GetComponent<ShipItemCrate>();
            Assert.Equal(("crate of canister", 30f), (made.name, made.amount));
            Assert.Same(Directory.directory[31004], made.containedPrefab);
            Assert.Null(template.GetComponent<CrateValueSetter>());
            int price = made.value;

            // Bought, aboard, saved and loaded: the game prices a crate from its contents on load;
            // ours gets its own price back.
            Copy(31015, "crate of canister aboard", Aboard(2f), true);
            GameHost.Command("frames 2");
            GameHost.Command("save");
            string loaded = Session.Logged(() => GameHost.Command("load"));
            Assert.Contains("Crates: the game re-priced 'crate of canister' at ", loaded);
            ShipItemCrate crate = Assert.Single(Object.FindObjectsOfType<ShipItemCrate>(), c => c.GetComponent<SaveablePrefab>().prefabIndex == 31015);
            Assert.Equal(price, crate.value);

            // Opened in the crate window: a 6 x 5 grid, the rounds as the window turns them; shut, the
            // canister rounds lie on their sides.
            GameHost.Command("stand DW_PREFAB_CrateCanister(Clone)");   // made again by the load
            string rounds = "30 '" + Directory.directory[31004].GetComponent<ShipItem>().name + "' ";
            Assert.Contains("[Host] Opened 'crate of canister': 30 inside, a 6 x 5 grid; in the window: " + rounds + "upright", Session.Logged(() => GameHost.Command("open")));
            Assert.Contains("[Host] Crate shut; in it: " + rounds + "flat", Session.Logged(() => GameHost.Command("open")));

            // Emptied from the window, she still reads as a crate of canister where the game would say "crate".
            GameHost.Command("open");
            for (int i = 0; i < 30; i++) Guns.Run("take", "look mast spar", "key Mouse1");   // let go of, up by the mast
            GameHost.Command("open");
            Assert.Contains("[Host] The pointer shows: crate of canister" + System.Environment.NewLine, Session.Logged(() => GameHost.Command("stand DW_PREFAB_CrateCanister(Clone)")));
        }

        [Fact]
        public void TheSaveGuardPutsThePlayerBackInSlotZeroBeforeASaveAndFindsTheTableCleanBeforeALoad()
        {
            Session.NewWorld();
            // Something else claims slot 0, the player's.
            var stray = new GameObject("stray barrel").AddComponent<SaveableObject>();
            GameHost.Command("frames 1");
            Assert.Same(stray, SaveLoadManager.instance.GetObject(0));

            string saved = Session.Logged(() => GameHost.Command("save"));
            Assert.Contains("SaveGuard[pre-save]: slot 0 (player position) was held by 'stray barrel' - restored to 'Player'.", saved);
            Assert.Contains("SaveList[pre-save]: ", saved);
            Assert.Same(GameHost.World.Player.GetComponent<SaveableObject>(), SaveLoadManager.instance.GetObject(0));

            string loaded = Session.Logged(() => GameHost.Command("load"));
            Assert.Contains("SaveGuard[pre-load]: table clean (slot 0 = 'Player').", loaded);
        }

        [Fact]
        public void AnItemWithNoItemRigidbodyIsSavedInNoInventorySlotInsteadOfKillingTheSave()
        {
            Session.NewWorld();
            // An owned item that keeps its own body, so the game never gave it an item-rigidbody.
            var oar = new GameObject("oar");
            oar.transform.position = Aboard(-2f);
            oar.AddComponent<Rigidbody>().isKinematic = true;
            oar.AddComponent<ShipItem>().sold = true;
            oar.AddComponent<SaveablePrefab>().prefabIndex = 3;   // an empty slot of the directory
            Assert.Null(oar.GetComponent<ShipItem>().itemRigidbodyC);
            GameHost.Command("frames 2");

            string saved = Session.Logged(() => GameHost.Command("save"));
            Assert.Contains("Game saved to", saved);
            Assert.Contains(SaveFile().Split('\n'), l => l.StartsWith("PREFAB 3 1 ") && l.EndsWith(" 1 1 0 -1"));
        }

        [Fact]
        public void ShipItemGuardsRefuseAStrayEmbarkTriggerHushAThrowingItemAndClaimAnUnsoldDWItemDroppedWithNoShop()
        {
            Session.NewWorld();
            // A trigger tagged EmbarkCol that is not a boat's, and a cup that drifts into it.
            var stray = new GameObject("stray embark trigger");
            stray.tag = "EmbarkCol";
            stray.transform.position = new Vector3(60f, 0f, 60f);
            var box = stray.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = new Vector3(4f, 4f, 4f);
            var cup = new GameObject("tin cup");
            cup.transform.position = new Vector3(60f, 0f, 60f);
            cup.AddComponent<ShipItem>().sold = true;
            // A vanilla lamp with its own body aboard the sloop: the game's ExtraFixedUpdate throws on it.
            var lamp = new GameObject("brass lamp");
            lamp.transform.position = Aboard(-1f);
            lamp.AddComponent<Rigidbody>().isKinematic = true;
            lamp.AddComponent<ShipItem>().sold = true;
            // One of ours aboard, with no item-rigidbody either: her ExtraFixedUpdate is skipped.
            Copy(31001, "round of 4 lb shot aboard", Aboard(0.5f), true);

            string log = Session.Logged(() => GameHost.Command("frames 3"));
            Assert.Contains("'tin cup' met a trigger tagged EmbarkCol with no BoatEmbarkCollider behind it ('stray embark trigger') - refused politely.", log);
            Assert.Null(cup.GetComponent<ShipItem>().currentActualBoat);
            Assert.Contains("Quiet: 'brass lamp' throws in ShipItem.ExtraFixedUpdate (no item-rigidbody) - not ours.", log);
            Assert.Same(GameHost.World.Boat.transform, lamp.GetComponent<ShipItem>().currentActualBoat);
            Assert.DoesNotContain("Quiet: 'round of 4 lb shot aboard'", log);

            // An unsold keg of ours with no shop, in the player's hand, is let go of (right click):
            // the game would fly her to a shop that does not exist; she is claimed and stays put.
            GameObject keg = Copy(31005, "small keg", Aboard(0f), false);
            GameHost.Command("board");
            var pointer = GameHost.World.Camera.GetComponent<GoPointer>();
            pointer.heldItem = keg.GetComponent<ShipItem>();
            keg.GetComponent<ShipItem>().held = pointer;
            GameHost.Command("frames 1");
            Vector3 inHand = keg.transform.position;
            string dropped = Session.Logged(() => GameHost.Command("key Mouse1"));
            Assert.Contains("DROP 'small keg': was marked UNSOLD with no shop to return to - claimed as owned", dropped);
            Assert.Contains("DROP 'small keg': sold=True shopArea=False", dropped);
            Assert.True(keg.GetComponent<ShipItem>().sold);
            Assert.Null(pointer.heldItem);
            Assert.True(Vector3.Distance(inHand, keg.transform.position) < 0.01f);
        }

        [Fact]
        public void TheLoadWatchCountsTheSecondsWhileTheGameIsNotPlayingAndSaysWhenTheWorldIsUp()
        {
            Session.NewWorld();
            string log = Session.Logged(() => GameHost.Command("loading 2.5"));
            Assert.Contains("Load watch 1: t=", log);
            Assert.Contains("Load watch 2: t=", log);
            Assert.Contains("  slot=0  guns=", log);
            Assert.Contains("scenesLoading=True  currentlyLoading=True", log);
            Assert.Matches(@"Load watch: the world is up at t=[\d.]+s after [23] second\(s\) of watching\.", log);
        }
    }
}
