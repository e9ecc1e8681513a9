using System;
using System.IO;
using System.Linq;
using BepInEx;
using DangerousWaters;
using Host;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class ItemsTests
    {
        private const string Guid = "com.seafarer.dangerouswaters";
        private const int Medi = (int)PortRegion.Medi;
        private static string Booths => Path.Combine(Paths.PluginPath, "DangerousWaters", "dw_merchants.txt");

        // With debug hotkeys on: a booth founded at Fort Aestrin beside its shopkeeper (Ctrl+Alt+M)
        // and frozen (Ctrl+Alt+F); on the next visit (a fresh world) it stands again with its wares
        // on the game's own shop spawners, and the player is ashore beside it.
        private static ShopArea OpenBooth()
        {
            Session.NewWorld();
            GameHost.Command("go 5760 38890");
            GameHost.Command("leave");
            GameHost.Command("key LeftControl+LeftAlt+M");
            GameHost.Command("wait 1");
            GameHost.Command("key LeftControl+LeftAlt+F");
            GameHost.Command("wait 1");
            Session.NewWorld();
            GameHost.Command("go 5760 38890");
            GameHost.Command("leave");
            // Restored on the first scan (5 s); the next (10 s) takes the spawners' wares into the shop.
            GameHost.Command("wait 11");
            return UnityEngine.Object.FindObjectsOfType<ShopArea>().Single(a => a.gameObject.name == "DW_SHOP_AREA");
        }

        private static void WithDebugKeys(Action act)
        {
            Session.NewWorld();
            var dbg = Session.Setting(Guid, "Debug", "Enable debug hotkeys");
            object was = dbg.BoxedValue;
            dbg.BoxedValue = true;
            try { act(); }
            finally { dbg.BoxedValue = was; File.Delete(Booths); }
        }

        private static ShipItem Ware(ShopArea area, string kind) =>
            area.itemsForSale.FirstOrDefault(i => i.gameObject.name.StartsWith("DW_PREFAB_" + kind))
            ?? throw new Exception(kind + " is not for sale at the booth.");

        // The player steps up to the ware, looks at it and clicks twice: the first click picks it
        // up, the second buys it, as the game's pointer does.
        private static void PickAndBuy(ShipItem ware)
        {
            GameHost.World.Player.transform.position = ware.transform.position + new Vector3(0f, -1.7f, -2f);
            GameHost.Command("look " + ware.gameObject.name);
            GameHost.Command("click");
            GameHost.Command("click");
            GameHost.Command("frames 2");
        }

        private static GoPointer Pointer => GameHost.World.Camera.GetComponent<GoPointer>();

        [Fact]
        public void TheBoothSellsAGunShotAndAKegAtThePostedPriceAndRefusesWhenThePlayerIsShort()
        {
            WithDebugKeys(() =>
            {
                ShopArea area = OpenBooth();
                ShipItem gun = Ware(area, "GunSmasher"), shot = Ware(area, "Shot18"), keg = Ware(area, "KegSmall");
                // The posted prices: gold x "Gold to item value" (251): the Smasher's 14, an 18 lb
                // ball at 0.01 a pound, the small keg's 3.
                const int gunPrice = 14 * 251, shotPrice = 45, kegPrice = 3 * 251;

                // Short by one coin: refused, nothing taken.
                PlayerGold.currency[Medi] = gunPrice - 1;
                string refused = Session.Logged(() => PickAndBuy(gun));
                Assert.Contains("buy: " + gunPrice + " Medi coin", gun.lookText);
                Assert.Contains("You cannot afford that (" + gunPrice + " Medi coin)", refused);
                Assert.False(gun.sold);
                Assert.Equal(gunPrice - 1, PlayerGold.currency[Medi]);
                GameHost.Command("key Mouse1");

                PlayerGold.currency[Medi] = gunPrice + shotPrice + kegPrice;
                foreach (ShipItem ware in new[] { gun, shot, keg })
                {
                    PickAndBuy(ware);
                    Assert.True(ware.sold);
                    Assert.DoesNotContain(ware, area.itemsForSale);
                    GameHost.Command("key Mouse1");
                }
                Assert.Equal(0, PlayerGold.currency[Medi]);
            });
        }

        // Bought, carried aboard the player's boat and set down on her deck.
        private static ShipItem BuyAndStow(ShopArea area, string kind)
        {
            ShipItem ware = Ware(area, kind);
            PlayerGold.currency[Medi] = 100000;
            PickAndBuy(ware);
            Assert.True(ware.sold);
            GameHost.Command("board");
            GameHost.Command("key Mouse1");
            GameHost.Command("leave");
            return ware;
        }

        // Bought, carried aboard and clicked on the gun.
        private static string BuyAndServe(ShopArea area, string kind, ShipItem gun) => Session.Logged(() =>
        {
            PickAndBuy(Ware(area, kind));
            GameHost.Command("board");
            GameHost.Command("look " + gun.gameObject.name);
            GameHost.Command("click");
            GameHost.Command("frames 2");
        });

        [Fact]
        public void ABoughtKegAndShotFeedACarriageGunByHand()
        {
            WithDebugKeys(() =>
            {
                ShopArea area = OpenBooth();
                ShipItem gun = null;
                string rigged = Session.Logged(() => { gun = BuyAndStow(area, "GunSmasher"); GameHost.Command("wait 2"); });
                Assert.Contains("a Smasher", rigged);

                string powder = BuyAndServe(area, "KegSmall", gun);
                Assert.Contains("Charge rammed home. 24 left in | the keg. Now the ball.", powder);
                ShipItem keg = Pointer.heldItem as ShipItem;
                Assert.NotNull(keg);
                // The keg is set down behind the player, out of the gun's way.
                GameHost.World.Camera.transform.Rotate(0f, 180f, 0f);
                GameHost.Command("frames 1");
                GameHost.Command("key Mouse1");
                GameHost.Command("leave");

                string ball = BuyAndServe(area, "Shot18", gun);
                Assert.Contains("Shotted. E or right-click to | lay her.", ball);
                Assert.Contains("Discard 'DW_PREFAB_Shot18(Clone)'", ball);
                Assert.Null(Pointer.heldItem);
            });
        }

        [Fact]
        public void AltKServesTheGunsFromTheStoresAboardAndRefusesWithNoStores()
        {
            WithDebugKeys(() =>
            {
                ShopArea area = OpenBooth();
                BuyAndStow(area, "GunSmasher");
                GameHost.Command("board");
                GameHost.Command("wait 2");

                string bare = Session.Logged(() => GameHost.Command("key LeftAlt+K"));
                Assert.Contains("Serve the guns: 0 of 1 served from the stores - no powder aboard for the rest.", bare);
                Assert.Contains("The lockers are bare -", bare);

                BuyAndStow(area, "KegSmall");
                GameHost.World.Camera.transform.Rotate(0f, 90f, 0f);
                ShipItem shot = BuyAndStow(area, "Shot18");
                GameHost.Command("board");
                GameHost.Command("wait 1");
                string served = Session.Logged(() => GameHost.Command("key LeftAlt+K"));
                Assert.Contains("Serve the guns: 1 of 1 served from the stores.", served);
                Assert.Contains("Stores: the 18 lb shot is used up.", served);
                Assert.True(shot == null);

                // Served, she is not served again.
                string again = Session.Logged(() => GameHost.Command("key LeftAlt+K"));
                Assert.Contains("No empty carriage gun on this | deck to serve.", again);
            });
        }

        [Fact]
        public void CtrlAltXPurgesTheOwnedGunsAndLeavesTheBoothStockAndStores()
        {
            WithDebugKeys(() =>
            {
                ShopArea area = OpenBooth();
                ShipItem gun = BuyAndStow(area, "GunSmasher");
                ShipItem keg = BuyAndStow(area, "KegSmall");
                ShipItem stock = Ware(area, "GunFalcon");
                GameHost.Command("wait 2");

                string log = Session.Logged(() => GameHost.Command("key LeftControl+LeftAlt+X"));
                Assert.Contains("PURGE: 1 owned gun(s) removed from the world and the saves.", log);
                GameHost.Command("frames 1");
                Assert.True(gun == null);
                Assert.False(keg == null);
                Assert.False(stock == null);
                Assert.DoesNotContain(SaveLoadManager.instance.GetCurrentPrefabs(), p => p == null || p.name.Contains("GunSmasher"));
            });
        }

        [Fact]
        public void BoughtItemsAboardComeBackAfterASaveAndALoad()
        {
            WithDebugKeys(() =>
            {
                ShopArea area = OpenBooth();
                BuyAndStow(area, "GunSmasher");
                GameHost.World.Camera.transform.Rotate(0f, 90f, 0f);
                BuyAndStow(area, "KegSmall");
                GameHost.Command("board");
                GameHost.Command("wait 2");
                GameHost.Command("save");

                string log = Session.Logged(() => { GameHost.Command("load"); GameHost.Command("wait 2"); });
                Transform boat = GameHost.World.Boat.transform;
                ShipItem[] aboard = UnityEngine.Object.FindObjectsOfType<ShipItem>().Where(i => i.sold && i.currentActualBoat == boat).ToArray();
                Assert.Contains(aboard, i => i.gameObject.name.StartsWith("DW_PREFAB_GunSmasher"));
                Assert.Contains(aboard, i => i.gameObject.name.StartsWith("DW_PREFAB_KegSmall"));
                // The gun is a deck gun again.
                Assert.Contains("a Smasher", log);
            });
        }

        // Two boxes as one mesh: a barrel 1.4 m long along +z and a yoke under it.
        private static Mesh SwivelMesh()
        {
            var v = new System.Collections.Generic.List<Vector3>();
            var t = new System.Collections.Generic.List<int>();
            void Box(Vector3 lo, Vector3 hi)
            {
                int o = v.Count;
                for (int i = 0; i < 8; i++) v.Add(new Vector3((i & 1) == 0 ? lo.x : hi.x, (i & 2) == 0 ? lo.y : hi.y, (i & 4) == 0 ? lo.z : hi.z));
                int[] f = { 0,2,1, 1,2,3, 4,5,6, 5,7,6, 0,1,4, 1,5,4, 2,6,3, 3,6,7, 0,4,2, 2,4,6, 1,3,5, 3,7,5 };
                foreach (int i in f) t.Add(o + i);
            }
            Box(new Vector3(-0.08f, -0.08f, -0.3f), new Vector3(0.08f, 0.08f, 1.1f));
            Box(new Vector3(-0.2f, -0.35f, -0.1f), new Vector3(0.2f, -0.15f, 0.1f));
            var m = new Mesh { name = "test swivel" };
            m.vertices = v.ToArray();
            m.triangles = t.ToArray();
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        // The swivel the player carved earlier (the plug-in keeps it as swivelgun.mesh), rigged on
        // his deck with Ctrl+Alt+G.
        private static GameObject RigSwivel()
        {
            typeof(EncounterManager).Assembly.GetType("DangerousWaters.SwivelGunAsset")
                .GetMethod("Save", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
                .Invoke(null, new object[] { SwivelMesh(), null, 1.4f, 0.4f });
            GameHost.Command("board");
            GameHost.Command("key LeftControl+LeftAlt+G");
            GameHost.Command("frames 2");
            return GameObject.Find("DW_Cannon");
        }

        [Fact]
        public void AnEmptySwivelReloadsFromTheStoresAboard()
        {
            WithDebugKeys(() =>
            {
                var reload = Session.Setting(Guid, "Gunnery", "Swivel gun reload (seconds)");
                object was = reload.BoxedValue;
                try
                {
                    reload.BoxedValue = 5f;
                    ShopArea area = OpenBooth();
                    // The hatch button is clicked on a solid collider, as the game's buttons are;
                    // the swivel's handle is made like them.
                    GameHost.World.Boat.transform.Find("cabin_hatch").gameObject.AddComponent<BoxCollider>();
                    GameHost.World.Camera.transform.rotation = Quaternion.LookRotation(Vector3.left);
                    BuyAndStow(area, "KegSmall");
                    GameHost.World.Camera.transform.rotation = Quaternion.LookRotation(Vector3.right);
                    ShipItem canister = BuyAndStow(area, "Canister");
                    GameHost.World.Camera.transform.rotation = Quaternion.LookRotation(Vector3.forward);
                    RigSwivel();
                    string log = Session.Logged(() =>
                    {
                        GameHost.Command("look DW_GunBarrel");
                        GameHost.Command("key E");
                        GameHost.Command("click");
                        GameHost.Command("wait 6");
                    });
                    Assert.Contains("auto-load begun", log);
                    Assert.Contains("auto-load done - one charge of powder and one canister spent from the stores.", log);
                    Assert.True(canister == null);
                }
                finally { ForgetSwivel(); reload.BoxedValue = was; }
            });
        }

        private static void ForgetSwivel()
        {
            foreach (string f in new[] { "swivelgun.mesh", "swivelgun.png" })
                File.Delete(Path.Combine(Path.GetDirectoryName(typeof(EncounterManager).Assembly.Location), f));
            foreach (string f in Directory.GetFiles(Application.persistentDataPath, "*_dw_guns.txt")) File.Delete(f);
        }

        [Fact]
        public void ClickingTheSwivelsHandlePicksHerUpAndSetsHerDown()
        {
            WithDebugKeys(() =>
            {
                try
                {
                    GameHost.Command("go 5760 38890");
                    RigSwivel();
                    string up = Session.Logged(() => { GameHost.Command("look DW_GunBarrel"); GameHost.Command("click"); GameHost.Command("frames 2"); });
                    Assert.Contains("CARRY toggle ('DW_Cannon', click on her handle).", up);
                    Assert.Contains("Carrying the swivel gun.", up);

                    string down = Session.Logged(() => { GameHost.Command("look DW_GunBarrel"); GameHost.Command("click"); GameHost.Command("frames 2"); });
                    Assert.Contains("CARRY toggle ('DW_Cannon', click on her handle).", down);
                    Assert.Contains("Guns saved: 1", down);
                }
                finally { ForgetSwivel(); }
            });
        }

        // His slot 16 holds a keg of 24 charges aboard in the plug-in's own item file. He opens the
        // slot, saves, opens it again (another slot between), loads and saves.
        [Fact]
        public void AKegFromTheItemFileKeepsHerChargesThroughTheGamesSaveAndComesBackOnce()
        {
            Session.NewWorld();
            string dir = Application.persistentDataPath;
            File.WriteAllText(Path.Combine(dir, "slot16_dw_items.txt"), "BOAT NORVOTEC (sloop)|KegSmall|0,1,0.5|24\n");
            try
            {
                SaveSlots.currentSlot = 16;
                GameHost.Command("board");
                GameHost.Command("wait 3");
                GameHost.Command("save");
                SaveSlots.currentSlot = 17;
                GameHost.Command("frames 1");
                SaveSlots.currentSlot = 16;
                GameHost.Command("frames 1");
                GameHost.Command("load");
                GameHost.Command("look DW_PREFAB_KegSmall(Clone)");
                string log = Session.Logged(() => GameHost.Command("save"));
                Assert.Contains("SaveList[pre-save]: 1 prefab(s) queued", log);
                Assert.Contains("(24 charges left)", GameObject.Find("DW_PREFAB_KegSmall(Clone)").GetComponent<ShipItem>().lookText);
            }
            finally
            {
                SaveSlots.currentSlot = 0;
                GameHost.Command("frames 1");
                foreach (string f in Directory.GetFiles(dir, "slot16*")) File.Delete(f);
            }
        }
    }
}
