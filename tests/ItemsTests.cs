/*
 * Buys wares at the booth that Guns.OpenBooth sets up, then checks the posted prices and a refused
 * sale, the debug purge of owned guns, and that bought items and a carved swivel come back after a
 * save and a load. It also checks that an empty swivel reloads from stores carried aboard, and
 * that a keg's charges pass once between the plug-in's per-slot item file and the game's save.
 * Outcomes are read both from the log text that Session.Logged returns and from live scene
 * objects.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using DangerousWaters;
using Host;
using UnityEngine;
using Xunit;

namespace Tests
{
    // Wares bought at the Cannon Merchant's booth at Fort Aestrin, and the swivel carved aboard Le Requin.
    public class ItemsTests
    {
        /// <summary>
        /// Index of the purse the booth charges in, matching the "Medi coin" money lines.
        /// </summary>
        private const int Medi = (int)PortRegion.Medi;

        [Fact]
        public void TheBoothSellsAGunShotAndAKegAtThePostedPriceAndRefusesWhenThePlayerIsShort()
        {
            ShopArea area = Guns.OpenBooth();
            // The posted prices: gold x "Gold to item value" (251): the Smasher's 14, an 18 lb
            // ball at 0.01 a pound, the small keg's 3.
            const int gunPrice = 14 * 251, shotPrice = 45, kegPrice = 3 * 251;
            // The purse is read before buying, so the asserts check the net drop rather than a
            // fixed balance.
            int purse = PlayerGold.currency[Medi];
            string bought = "";
            foreach (string kind in new[] { "GunSmasher", "Shot18", "KegSmall" })
            {
                ShipItem ware = Guns.Ware(area, kind);
                bought += Session.Logged(() => Guns.Buy(area, kind));
                Assert.True(ware.sold);
                Assert.DoesNotContain(ware, area.itemsForSale);
                // Mouse1 lets go of the ware just bought, leaving the hand free for the next
                // purchase.
                GameHost.Command("key Mouse1");
            }
            Assert.Contains("[Money] -" + gunPrice + " Medi coin", bought);
            Assert.Equal(purse - gunPrice - shotPrice - kegPrice, PlayerGold.currency[Medi]);

            // A Falcon (11 x 251) is more than he has left: refused, nothing taken.
            ShipItem falcon = Guns.Ware(area, "GunFalcon");
            string refused = Session.Logged(() => Guns.Buy(area, "GunFalcon"));
            // 2761 = 11 x 251. The refusal leaves the ware unsold and the purse exactly where the
            // three purchases left it.
            Assert.Contains("You cannot afford that (2761 Medi coin)", refused);
            Assert.False(falcon.sold);
            Assert.Equal(purse - gunPrice - shotPrice - kegPrice, PlayerGold.currency[Medi]);
        }

        [Fact]
        public void CtrlAltXPurgesTheOwnedGunsAndLeavesTheBoothStockAndStores()
        {
            ShopArea area = Guns.OpenBooth();
            ShipItem gun = Guns.Stow(area, "GunSmasher", Vector3.right);
            ShipItem keg = Guns.Stow(area, "KegSmall", Vector3.left);
            ShipItem stock = Guns.Ware(area, "GunFalcon");

            // The debug hotkeys are on only inside WithSettings. The keg is owned as well, yet the
            // purge counts 1 gun.
            string log = Session.Logged(() => Session.WithSettings(() => Guns.Run("key LeftControl+LeftAlt+X", "frames 1"), ("Debug", "Enable debug hotkeys", true)));
            Assert.Contains("PURGE: 1 owned gun(s) removed from the world and the saves.", log);
            // Unity's == reports a destroyed object as null, so the gun was destroyed while the
            // keg and the stock Falcon still exist.
            Assert.True(gun == null);
            Assert.False(keg == null);
            Assert.False(stock == null);
            // The purge also takes the gun out of the prefab list the game's save writes.
            Assert.DoesNotContain(SaveLoadManager.instance.GetCurrentPrefabs(), p => p == null || p.name.Contains("GunSmasher"));
        }

        [Fact]
        public void BoughtItemsAboardComeBackAfterASaveAndALoad()
        {
            ShopArea area = Guns.OpenBooth();
            Guns.Stow(area, "GunSmasher", Vector3.right);
            Vector3 at = Guns.Stow(area, "KegSmall", Vector3.left).transform.position;
            string saved = Guns.Run("save");
            // Two prefabs are queued: the Smasher and the keg, both bought here.
            Assert.Contains("SaveList[pre-save]: 2 prefab(s) queued, 2 of them ours.", saved);
            Assert.Contains("idx=31005 'KegSmall'  saveable.item=True  sold=True  parentObj=1", saved);

            string log = Guns.Run("load", "wait 2");
            Transform boat = GameHost.World.Boat.transform;
            // Only sold items whose current boat is the player's count, so booth stock does not
            // match.
            ShipItem[] aboard = UnityEngine.Object.FindObjectsOfType<ShipItem>().Where(i => i.sold && i.currentActualBoat == boat).ToArray();
            Assert.Contains(aboard, i => i.gameObject.name.StartsWith("DW_PREFAB_GunSmasher"));
            // The keg must come back within 1 cm of where it was let go.
            Assert.Contains(aboard, i => i.gameObject.name.StartsWith("DW_PREFAB_KegSmall") && Vector3.Distance(at, i.transform.position) < 0.01f);
            // The gun is a deck gun again, on her side.
            Assert.Contains("(Smasher (18-pdr carronade)) bears to starboard", log);
        }

        [Fact]
        public void ASwivelCarvedAboardLeRequinIsCarriedToHisDeckAndComesBackAfterTheSaveIsReloaded()
        {
            Session.NewWorld();
            Guns.WithCarvedSwivel(log =>
            {
                Assert.Contains("CARRONADE FOUND by name at", log);
                Assert.Contains("Swivel gun model cloned from 'carronade L0'.", log);
                Assert.Contains("Swivel gun saved as an item:", log);
                Assert.Contains("CARRY toggle ('DW_Cannon', click on her handle).", log);
                Assert.Contains("Swivel set down on 'BOAT NORVOTEC (sloop)'", log);
                Assert.Contains("Guns saved: 1 (0 carried for absent ships).", log);
                // Assert.Single also proves that exactly one swivel exists after carving and
                // setting down.
                DWCannon gun = Assert.Single(UnityEngine.Object.FindObjectsOfType<DWCannon>());
                Vector3 at = gun.transform.localPosition;

                // The game saved; a fresh world (the game started again), and the save loaded.
                GameHost.Command("save");
                // A fresh world before loading means the swivel must be rebuilt from the saved
                // files, not found still in the scene.
                Session.NewWorld();
                string loaded = Guns.Run("load", "frames 3");
                Assert.Contains("Swivels restored: 1, 0 waiting for absent ships.", loaded);
                DWCannon back = Assert.Single(UnityEngine.Object.FindObjectsOfType<DWCannon>());
                // She comes back parented to his boat, at the same local position within 1 cm.
                Assert.Same(GameHost.World.Boat.transform, back.transform.parent);
                Assert.True(Vector3.Distance(at, back.transform.localPosition) < 0.01f, back.transform.localPosition.ToString());
            });
        }

        [Fact]
        public void AnEmptySwivelReloadsFromTheStoresAboardAndFires()
        {
            ShopArea area = Guns.OpenBooth();
            Guns.Stow(area, "KegSmall", Vector3.left);
            ShipItem canister = Guns.Stow(area, "Canister", Vector3.back);
            Guns.WithCarvedSwivel(_ => Session.WithSettings(() =>
            {
                // E lays the gun and the first click starts the auto-load; wait 6 outlasts the 5 s
                // reload set below, so the second click fires her.
                string log = Guns.Run("stand DW_GunBarrel", "key E", "click", "wait 6", "click", "wait 2");
                Assert.Contains("auto-load begun", log);
                Assert.Contains("auto-load done - one charge of powder and one canister spent from the stores.", log);
                // The canister is destroyed when it is spent from the stores, so Unity's == reads
                // it as null.
                Assert.True(canister == null);
                Assert.Contains("FIRE 4/4: gun fired cleanly", log);
            }, ("Gunnery", "Swivel gun reload (seconds)", 5f)));
        }

        // His slot 16 holds a keg of 24 charges aboard in the plug-in's own item file. He opens the
        // slot (her line stays while no game save holds her), saves (it leaves), opens it again
        // (another slot between), loads and saves.
        [Fact]
        public void AKegFromTheItemFileKeepsHerChargesThroughTheGamesSaveAndComesBackOnce()
        {
            Session.NewWorld();
            string dir = Application.persistentDataPath;
            // One line per item, with fields split by '|'. Its last field holds the 24 charges
            // that the final assert looks for.
            File.WriteAllText(Path.Combine(dir, "slot16_dw_items.txt"), "BOAT NORVOTEC (sloop)|KegSmall|0,1,0.5|24\n");
            try
            {
                SaveSlots.currentSlot = 16;
                GameHost.Command("board");
                GameHost.Command("wait 3");
                string file = Path.Combine(dir, "slot16_dw_items.txt");
                Assert.Contains("|KegSmall|", File.ReadAllText(file));
                GameHost.Command("save");
                // Once the game's save holds the keg, her line leaves the item file, so she is not
                // carried twice.
                Assert.DoesNotContain("|KegSmall|", File.ReadAllText(file));
                // Switching to slot 17 and back, with a frame for each, opens slot 16 again with
                // another slot in between.
                SaveSlots.currentSlot = 17;
                GameHost.Command("frames 1");
                SaveSlots.currentSlot = 16;
                GameHost.Command("frames 1");
                GameHost.Command("load");
                GameHost.Command("stand DW_PREFAB_KegSmall(Clone)");
                string log = Session.Logged(() => GameHost.Command("save"));
                // Only one prefab is queued: the keg comes back once, not once from the file and
                // again from the save.
                Assert.Contains("SaveList[pre-save]: 1 prefab(s) queued", log);
                Assert.Contains("(24 charges left)", GameObject.Find("DW_PREFAB_KegSmall(Clone)").GetComponent<ShipItem>().lookText);
            }
            finally
            {
                // The slot is reset and every slot16 file deleted, so no later test picks up this
                // keg.
                SaveSlots.currentSlot = 0;
                GameHost.Command("frames 1");
                foreach (string f in Directory.GetFiles(dir, "slot16*")) File.Delete(f);
            }
        }
    }
}
