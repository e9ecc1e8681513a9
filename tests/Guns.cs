// The player's guns as a player gets them: bought at the Cannon Merchant's booth at Fort Aestrin
// and set on his deck; the pirate raised at the Bone Isle grounds and placed abeam of him.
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
    public static class Guns
    {
        public static string Run(params string[] commands) => Session.Logged(() => { foreach (string c in commands) GameHost.Command(c); });

        /// <summary>With debug hotkeys on: a booth founded beside the keeper (Ctrl+Alt+M) and frozen (Ctrl+Alt+F);
        /// on the next visit (a fresh world) it stands again with its wares on the game's own shop spawners, and is
        /// thawed (Ctrl+Alt+F), so a ware far along the stall is not pulled back while it is being bought.
        /// <paramref name="arranging"/> runs on the kit before it is frozen.</summary>
        public static ShopArea OpenBooth(params string[] arranging)
        {
            Session.NewWorld();
            UnityEngine.Random.InitState(7);
            Session.WithSettings(() => { Run("go 5760 38890", "leave", "key LeftControl+LeftAlt+M", "wait 1"); Run(arranging); Run("key LeftControl+LeftAlt+F", "wait 1"); },
                ("Debug", "Enable debug hotkeys", true));
            // Restored on the first scan (5 s); the next (10 s) takes the spawners' wares into the shop. His boat
            // is then moved 40 m off, clear of the stall. The booth files go.
            Session.Logged(() => { GameHost.NewWorld(); Run("go 5760 38890", "leave", "wait 11"); });
            Session.WithSettings(() => Run("key LeftControl+LeftAlt+F"), ("Debug", "Enable debug hotkeys", true));
            Vector3 off = FloatingOriginManager.instance.ShiftingPosToRealPos(GameHost.World.Boat.transform.position + Vector3.back * 40f);
            Run(FormattableString.Invariant($"go {off.x} {off.z}"));
            foreach (string f in new[] { "dw_merchants.txt", "dw_merchants.txt.bak", "dw_booth_layout.txt" })
                File.Delete(Path.Combine(Path.GetDirectoryName(typeof(DangerousWatersPlugin).Assembly.Location), f));
            return UnityEngine.Object.FindObjectsOfType<ShopArea>().Single(a => a.gameObject.name == "DW_SHOP_AREA");
        }

        public static ShipItem Ware(ShopArea area, string kind) => area.itemsForSale.First(i => i.gameObject.name.StartsWith("DW_PREFAB_" + kind));

        /// <summary>From the middle of the shop he steps up to the ware and clicks: it is in his hand; he turns back to
        /// the middle of the shop and clicks again to buy it.</summary>
        public static ShipItem Buy(ShopArea area, string kind)
        {
            ShipItem ware = Ware(area, kind);
            Run("stand DW_SHOP_AREA", "stand " + ware.gameObject.name, "click", "look DW_SHOP_AREA", "click", "frames 2");
            return ware;
        }

        /// <summary>Bought, carried aboard and let go of facing <paramref name="facing"/> (boat-local), from the other side of her deck.</summary>
        public static ShipItem Stow(ShopArea area, string kind, Vector3 facing)
        {
            ShipItem ware = Buy(area, kind);
            Assert.True(ware.sold, kind + " not bought");
            GameHost.Command("board");
            Transform boat = GameHost.World.Boat.transform;
            GameHost.World.Player.transform.position = boat.TransformPoint(Vector3.up - facing);
            GameHost.World.Camera.transform.rotation = Quaternion.LookRotation(boat.TransformDirection(facing));
            Run("frames 1", "key Mouse1", "wait 2");
            ware.gameObject.name = kind;
            return ware;
        }

        /// <summary>Aboard Le Requin beside her carronade, Ctrl+Alt+Shift+G (the shortcut rebound to take Shift) carves
        /// a swivel gun off it; a click on her handle picks her up, and aboard his sloop the shortcut sets her down.
        /// Runs <paramref name="then"/>, then forgets the carved swivel's files.</summary>
        public static void WithCarvedSwivel(Action<string> then)
        {
            try
            {
                string log = Session.Logged(() => Session.WithSettings(() => Guns.Run(
                    "board BOAT LE REQUIN", "stand carronade L0", "key LeftControl+LeftAlt+LeftShift+G", "frames 2",
                    "stand DW_GunBarrel", "click", "frames 2", "board", "key LeftControl+LeftAlt+LeftShift+G", "frames 2"),
                    ("Debug", "Enable debug hotkeys", true),
                    ("Debug", "Spawn test cannon shortcut", new KeyboardShortcut(KeyCode.G, KeyCode.LeftControl, KeyCode.LeftAlt, KeyCode.LeftShift))));
                then(log);
            }
            finally
            {
                foreach (string f in new[] { "swivelgun.mesh", "swivelgun.png" })
                    File.Delete(Path.Combine(Path.GetDirectoryName(typeof(DangerousWatersPlugin).Assembly.Location), f));
                foreach (string f in Directory.GetFiles(Application.persistentDataPath, "*_dw_guns.txt")) File.Delete(f);
            }
        }

        /// <summary>A Falcon bought, carried aboard <paramref name="out"/> m east of the port, and let go of beside his
        /// boat: she falls into the sea (the port's shallows reach 200 m out).</summary>
        public static ShipItem OverTheSide(float @out)
        {
            ShipItem gun = Buy(OpenBooth(), "GunFalcon");
            Vector3 b = FloatingOriginManager.instance.ShiftingPosToRealPos(GameHost.World.Boat.transform.position);
            Run("board", FormattableString.Invariant($"go {b.x + @out} {b.z}"), "leave", "key Mouse1");
            return gun;
        }

        /// <summary>A Falcon bought and set on his deck facing starboard, a keg and a round of 4 lb shot stowed
        /// aboard, and Alt+K: she is charged and shotted. The log of the serving.</summary>
        public static string ServedFalcon(ShopArea area)
        {
            Stow(area, "GunFalcon", Vector3.right);
            Stow(area, "KegSmall", Vector3.left);
            Stow(area, "Shot4", Vector3.back);
            return Run("key LeftAlt+K", "wait 1");
        }

        /// <summary>By day, Alt+P (force spawn on), and she is placed <paramref name="abeam"/> metres off his
        /// starboard beam, on his heading.</summary>
        public static PirateShip Abeam(float abeam)
        {
            Run("time 12", "key LeftAlt+P", "frames 2");
            PirateShip pirate = UnityEngine.Object.FindObjectsOfType<PirateShip>().Single();
            Place(pirate, abeam);
            return pirate;
        }

        public static void Place(PirateShip pirate, float abeam)
        {
            Transform boat = GameHost.World.Boat.transform;
            Vector3 at = FloatingOriginManager.instance.ShiftingPosToRealPos(boat.position + boat.right * abeam);
            Run(FormattableString.Invariant($"place {pirate.name} {at.x} {at.z} {boat.eulerAngles.y}"));
        }
    }
}
