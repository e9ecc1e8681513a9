using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Host;
using UnityEngine;
using Xunit;

namespace Tests
{
    // The Cannon Merchant's booth at Fort Aestrin: founding, arranging, freezing, the booth and
    // pattern files, the restore on a later visit, the shelter, the old hand, the leash, laying
    // wares flat and the keeper's post. Each test starts and ends without the booth files.
    public class BoothTests
    {
        private const string Guid = "com.seafarer.dangerouswaters";
        private static readonly string[] Files = { "dw_merchants.txt", "dw_merchants.txt.bak", "dw_booth_layout.txt" };

        // Beside the plug-in's assembly, where it keeps them.
        private static string FileOf(string name) => Path.Combine(
            Path.GetDirectoryName(typeof(DangerousWaters.DangerousWatersPlugin).Assembly.Location), name);
        private static void ClearFiles() { foreach (string f in Files) File.Delete(FileOf(f)); }

        /// <summary>A fresh world with debug hotkeys on and no booth files; the player ashore beside
        /// the boat at Fort Aestrin, looking at the port's keeper. Restores all afterwards.</summary>
        private static void AtFortAestrin(Action act)
        {
            Session.NewWorld();
            ClearFiles();
            ConfigEntryBase debug = Session.Setting(Guid, "Debug", "Enable debug hotkeys");
            debug.BoxedValue = true;
            try
            {
                Ashore();
                act();
            }
            finally { debug.BoxedValue = false; ClearFiles(); }
        }

        private static void Ashore()
        {
            GameHost.Command("go 5760 38890");
            GameHost.Command("leave");
            GameHost.Command("look shopkeeper");
        }

        /// <summary>Ctrl+Alt+M, then long enough for the booth's shop to open (every 5 s).</summary>
        private static string Found() => Session.Logged(() =>
        {
            GameHost.Command("key LeftControl+LeftAlt+M");
            GameHost.Command("wait 6");
        });

        /// <summary>Ctrl+Alt+F: freezes the booth, or thaws a frozen one.</summary>
        private static string Freeze() => Session.Logged(() => GameHost.Command("key LeftControl+LeftAlt+F"));

        /// <summary>The log with notices unwrapped onto one line.</summary>
        private static string Said(string log) => log.Replace(" | ", " ");

        private static GameObject Booth() => GameObject.Find("DW_CANNON_MERCHANT");
        private static GameObject Piece(string name) => Booth().transform.Find(name).gameObject;

        private static MonoBehaviour[] Own(GameObject root, string type) =>
            root.GetComponentsInChildren<MonoBehaviour>(true).Where(c => c.GetType().Name == type).ToArray();

        [Fact]
        public void CtrlAltMFoundsTheBoothBesideTheKeeperAndRefusesAtSea()
        {
            AtFortAestrin(() =>
            {
                // Far from any port, at the boat's first mooring: no keeper to anchor to.
                Session.NewWorld();
                GameHost.Command("leave");
                Assert.Contains("No shopkeeper near enough to anchor the Cannon Merchant", Said(Found()));
                Assert.Null(Booth());

                Ashore();
                string log = Said(Found());
                Assert.Contains("Booth: founded at Fort Aestrin (port 0), anchored to 'shopkeeper'.", log);
                Assert.Contains("[Notification] Cannon Merchant kit laid out - ARRANGE it", log);
                foreach (string piece in new[] { "DW_ARMS_TABLE", "DW_MERCHANT_MAN", "DW_MERCHANT_MAN2", "DW_ARMS_CHAIR" })
                    Assert.NotNull(Booth().transform.Find(piece));
                Assert.Single(Own(Piece("DW_MERCHANT_MAN2"), "DWGunTalk"));
                // The kit's 21 berths but the swivel's (no model here) lie on the booth.
                Assert.Equal(20, Own(Booth(), "DWItem").Length);
                Assert.Same(GameHost.World.ShiftingWorld.transform, Booth().transform.parent);
            });
        }

        [Fact]
        public void AltFCarriesThePieceUnderTheCrosshairRTurnsItAndAClickSetsItDown()
        {
            AtFortAestrin(() =>
            {
                Found();
                Transform man = Piece("DW_MERCHANT_MAN2").transform;
                Vector3 was = man.position;
                float yaw = man.eulerAngles.y;
                string log = Said(Session.Logged(() =>
                {
                    GameHost.Command("look DW_MERCHANT_MAN2");
                    GameHost.Command("key LeftAlt+F");
                    GameHost.Command("look BOAT NORVOTEC (sloop)");
                    GameHost.Command("key R");
                    GameHost.Command("click");
                }));
                Assert.Contains("[Notification] Carrying it. R turns 15 degrees", log);
                Assert.True(Vector3.Distance(was, man.position) > 1f);
                Assert.Equal(15f, Mathf.DeltaAngle(yaw, man.eulerAngles.y), 1);
                // Set down, he stays put when the view moves on.
                Vector3 down = man.position;
                GameHost.Command("look shopkeeper");
                GameHost.Command("frames 2");
                Assert.Equal(down, man.position);
            });
        }

        [Fact]
        public void CtrlAltFFreezesTheBoothIntoTheBoothFileAndThawsIt()
        {
            AtFortAestrin(() =>
            {
                Found();
                string log = Freeze();
                Assert.Contains("Cannon Merchant booths saved (1 booth(s), ", log);
                Assert.Contains("[Notification] The Cannon Merchant is OPEN FOR BUSINESS", Said(log));
                string[] lines = File.ReadAllLines(FileOf("dw_merchants.txt"));
                Assert.StartsWith("BOOTH|shopkeeper@0|", lines[0]);
                Assert.Contains(lines, l => l.StartsWith("PIECE|DW_ARMS_TABLE|"));
                Assert.Equal(20, lines.Count(l => l.StartsWith("WARE|")));
                Assert.Equal("END", lines.Last());
                Assert.All(Own(Booth(), "DWArrangeable"), a => Assert.False(a.enabled));

                string thaw = Freeze();
                Assert.Contains("[Notification] Booth unfrozen - re-arrange it", Said(thaw));
                Assert.Contains("Cannon Merchant booths saved (1 booth(s), ", thaw);
                Assert.True(File.Exists(FileOf("dw_merchants.txt.bak")));
                Assert.All(Own(Booth(), "DWArrangeable"), a => Assert.True(a.enabled));
            });
        }

        [Fact]
        public void AFrozenArrangementIsThePatternTheNextKitIsLaidOutFrom()
        {
            AtFortAestrin(() =>
            {
                Found();
                // Arranged: the stool and the old hand a metre along the counter.
                Piece("DW_ARMS_CHAIR").transform.localPosition += Vector3.right;
                Piece("DW_MERCHANT_MAN2").transform.localPosition += Vector3.right;
                Vector3 chair = Piece("DW_ARMS_CHAIR").transform.localPosition - Piece("DW_ARMS_TABLE").transform.localPosition;
                string log = Freeze();
                Assert.Contains("Booth pattern saved, centred on the counter (24 pieces;", log);
                string[] pattern = File.ReadAllLines(FileOf("dw_booth_layout.txt"));
                Assert.Equal(4, pattern.Count(l => l.StartsWith("PIECE|")));

                // The next visit, to a port with no booth of its own yet: the kit comes out in the pattern.
                File.Delete(FileOf("dw_merchants.txt"));
                Session.NewWorld();
                Ashore();
                string next = Found();
                Assert.Contains("Booth laid out from the saved pattern: 4 piece(s), 20 ware(s)", next);
                Assert.Contains("[Notification] Cannon Merchant kit laid out to your saved pattern", Said(next));
                Vector3 again = Piece("DW_ARMS_CHAIR").transform.localPosition - Piece("DW_ARMS_TABLE").transform.localPosition;
                Assert.True(Vector3.Distance(chair, again) < 0.05f, chair + " vs " + again);
            });
        }

        [Fact]
        public void AFrozenBoothIsRestoredOnTheNextVisitWithoutDebugKeys()
        {
            AtFortAestrin(() =>
            {
                Found();
                Freeze();
                string[] berths = File.ReadAllLines(FileOf("dw_merchants.txt")).Where(l => l.StartsWith("WARE|")).Select(l => l.Split('|')[1]).ToArray();
                // The next session, debug hotkeys off, the player comes ashore at the port again.
                Session.NewWorld();
                Session.Setting(Guid, "Debug", "Enable debug hotkeys").BoxedValue = false;
                Assert.Null(Booth());
                string log = Session.Logged(() => { Ashore(); GameHost.Command("wait 6"); });
                Assert.Contains("Booth: restoring at Fort Aestrin (port 0)", log);
                Assert.Contains("Cannon Merchant restored, trading near 'shopkeeper@0'.", log);
                // Every saved berth is stocked again: by the game's own spawner, or as a DW item of its kind.
                Assert.Equal(20, berths.Length);
                Assert.All(berths, slot => Assert.True(Booth().transform.Find("DW_SHOP_" + slot) != null
                    || Booth().transform.Find("DW_" + slot.Split('#')[0]) != null, slot));
                Assert.NotNull(Booth().transform.Find("DW_MERCHANT_MAN2"));
                Assert.All(Own(Booth(), "DWArrangeable"), a => Assert.False(a.enabled));
            });
        }

        [Fact]
        public void EveryWareOfARestoredBoothIsForSaleTheGunsSummonedOntoTheKitToo()
        {
            AtFortAestrin(() =>
            {
                Found();
                // A carronade and a great gun summoned onto the counter's shared spot, then frozen.
                GameHost.Command("key LeftControl+LeftAlt+1");
                GameHost.Command("key LeftControl+LeftAlt+2");
                Freeze();
                Session.NewWorld();
                Ashore();
                GameHost.Command("wait 11");
                ShopArea shop = Piece("DW_SHOP_AREA").GetComponent<ShopArea>();
                ShipItem[] wares = Booth().GetComponentsInChildren<ShipItem>();
                Assert.Equal(22, wares.Length);
                Assert.All(wares, w => Assert.Contains(w, shop.itemsForSale));
                Assert.NotNull(Booth().transform.Find("DW_SHOP_GunGreat#1"));
                Assert.True(Guns.Buy(shop, "Shot4").sold);
            });
        }

        /// <summary>A named empty at an offset from the player's feet, to look at.</summary>
        private static void Mark(string name, Vector3 offset)
        {
            var mark = new GameObject(name);
            mark.transform.SetParent(GameHost.World.ShiftingWorld.transform, true);
            mark.transform.position = GameHost.World.Player.transform.position + offset;
        }

        [Fact]
        public void CtrlAltNRaisesAShelterCopiedFromThePortsMarketStallAndTakesItDown()
        {
            AtFortAestrin(() =>
            {
                Found();
                // Looking at the quay, with the port's own covered stall across it.
                Mark("open ground", new Vector3(5f, 0f, -2f));
                GameHost.Command("look open ground");
                string log = Said(Session.Logged(() => GameHost.Command("key LeftControl+LeftAlt+N")));
                Assert.Contains("Shelter: built from the port's own 'market stall' - 1 part(s), mesh 'market_stall_roof'", log);
                Assert.Contains("[Notification] Shelter raised. Alt+F to move it", log);
                Transform shelter = Booth().transform.Find("DW_ARMS_SHELTER");
                Assert.NotNull(shelter);
                // Frozen, the booth keeps it in its file.
                Freeze();
                Assert.Contains(File.ReadAllLines(FileOf("dw_merchants.txt")), l => l.StartsWith("SHELTER|market_stall_roof|"));
                Freeze();

                GameHost.Command("look DW_ARMS_SHELTER");
                string down = Said(Session.Logged(() => GameHost.Command("key LeftControl+LeftAlt+N")));
                Assert.Contains("[Notification] Shelter taken down.", down);
                GameHost.Command("frames 1");
                Assert.Null(Booth().transform.Find("DW_ARMS_SHELTER"));
            });
        }

        [Fact]
        public void TheOldHandOfAFrozenBoothPagesThroughTheGunSpecsOnClicks()
        {
            AtFortAestrin(() =>
            {
                Found();
                Transform oldHand = Piece("DW_MERCHANT_MAN2").transform;
                GameHost.Command("stand DW_MERCHANT_MAN2");
                // Thawed, he has nothing to say.
                string Read() => Session.Logged(() => GameHost.Command("read"));
                Assert.Contains("[Host] Nothing to read there", Read());
                Freeze();
                GameHost.Command("frames 1");
                Assert.Contains("[Host] Reads: the old hand | click to hear him out", Read());
                GameHost.Command("click");
                Assert.Contains("[Host] Reads: Gun Specifications | (click for more info)", Read());
                for (int i = 0; i < 5; i++) GameHost.Command("click");
                Assert.Matches(@"\[Host\] Reads: Name:  Swivel Guns \| .*\(click to start over\)", Read());
            });
        }

        /// <summary>A booth founded and frozen, then restored on a later visit: its wares are stocked
        /// by the game's spawners and are the shop's.</summary>
        private static void Restored()
        {
            Found();
            Freeze();
            Session.NewWorld();
            Ashore();
            GameHost.Command("wait 6");
        }

        /// <summary>At the counter, inside the shop, a hand's reach from the ware nearest its middle: a
        /// click takes the ware it points at. Returns her, and where she stood.</summary>
        private static ShipItem TakeAWare(out Vector3 shelf)
        {
            Transform area = Piece("DW_SHOP_AREA").transform;
            ShopArea shop = area.GetComponent<ShopArea>();
            var shelves = shop.itemsForSale.ToDictionary(i => i, i => i.transform.position);
            ShipItem middle = shop.itemsForSale.OrderBy(i => Vector3.Distance(i.transform.position, area.position)).First();
            GameHost.Command("stand DW_SHOP_AREA");
            GameHost.Command("stand " + middle.gameObject.name);
            GameHost.Command("click");
            GoPointer pointer = GameHost.World.Camera.GetComponent<GoPointer>();
            ShipItem ware = pointer.heldItem as ShipItem;
            Assert.NotNull(ware);
            Assert.Same(pointer, ware.held);
            shelf = shelves[ware];
            return ware;
        }

        [Fact]
        public void AnUnpaidWareCarriedOffAFrozenBoothWalksBack()
        {
            AtFortAestrin(() =>
            {
                Restored();
                ShipItem ware = TakeAWare(out Vector3 shelf);
                // Ten metres off with it in hand, without paying.
                string log = Session.Logged(() =>
                {
                    GameHost.World.Player.transform.position += (GameHost.World.Player.transform.position - shelf).normalized * 10f;
                    GameHost.Command("wait 1");
                });
                Assert.Contains("'" + ware.name + "' left the stall unpaid - the dealer takes it back.", log);
                Assert.Null(ware.held);
                Assert.True(Vector3.Distance(shelf, ware.transform.position) < 0.01f);
            });
        }

        [Fact]
        public void AWareLetGoOfAtAThawedBoothStaysAndIsLaidFlatOnTheGround()
        {
            AtFortAestrin(() =>
            {
                Restored();
                Freeze();   // thawed for arranging
                ShipItem ware = TakeAWare(out Vector3 shelf);
                GameHost.Command("look BOAT NORVOTEC (sloop)");
                string log = Session.Logged(() => { GameHost.Command("key Mouse1"); GameHost.Command("frames 2"); });
                Assert.Contains("Booth: '" + ware.name + "' laid flat on 'quay', moved ", log);
                // Not sent back to the shelf: it lies where it was let go of, on the quay.
                Assert.True(Vector3.Distance(shelf, ware.transform.position) > 1f);
                Bounds b = ware.GetComponentsInChildren<Renderer>().Select(r => r.bounds).Aggregate((x, y) => { x.Encapsulate(y); return x; });
                Assert.Equal(GameObject.Find("quay").GetComponent<Collider>().bounds.max.y, b.min.y, 2);
            });
        }

        [Fact]
        public void AWareBoughtAndLetGoOfBesideTheStallLiesOnTheQuay()
        {
            ShipItem gun = Guns.Ware(Guns.OpenBooth(), "GunChaser");
            // At her side he picks her up, pays, and lets her go where she stood.
            string log = Guns.Run("stand DW_SHOP_AREA", "stand " + gun.gameObject.name, "click", "click", "key Mouse1", "wait 2");
            Assert.True(gun.sold);
            Assert.DoesNotContain("Gun sink", log);
            Assert.Equal(GameObject.Find("quay").GetComponent<Collider>().bounds.max.y, gun.transform.position.y, 2);
        }

        [Fact]
        public void TheBoothsKeeperFollowsTheBoothAndGoesWithIt()
        {
            AtFortAestrin(() =>
            {
                Found();
                GameObject keeper = GameObject.Find("DW_SHOPKEEPER");
                Assert.NotNull(keeper.GetComponent<Shopkeeper>());
                Vector3 was = keeper.transform.position;
                Booth().transform.position += new Vector3(3f, 0f, 0f);
                GameHost.Command("frames 1");
                Assert.True(Vector3.Distance(was + new Vector3(3f, 0f, 0f), keeper.transform.position) < 0.01f);
                // Re-laid, the old booth is scrapped and its keeper with it.
                Found();
                Assert.True(keeper == null);
            });
        }
    }
}
