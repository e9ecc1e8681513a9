using System.Collections.Generic;
using UnityEngine;

namespace DangerousWaters
{
    /// <summary>
    /// The gun crew's stores: the powder kegs and shot aboard a boat, spending them, and Alt+K,
    /// which charges and shots every carriage gun on the player's deck out of them.
    /// </summary>
    internal static class DWServeGun
    {
        /// <summary>
        /// Nothing of the game's to patch: the crew works through the guns' own feed. Says so once.
        /// </summary>
        internal static void Apply()
        {
            DWLog.Info("Serve the guns: " + (DWConfig.KeyServeGuns != null ? DWConfig.KeyServeGuns.Value.ToString() : "Alt+K") + " charges and shots every carriage gun on your deck from the kegs and shot aboard.");
        }

        /// <summary>
        /// Every keg and every round of shot or canister of ours aboard the boat, booth stock left
        /// out. Empty kegs are listed too; the caller reads their count.
        /// </summary>
        internal static List<DWItem> Stores(Transform boat)
        {
            List<DWItem> stores = new List<DWItem>();
            Transform hull = DWItem.BoatOf(boat);
            if (hull == null) return stores;
            foreach (DWItem it in Object.FindObjectsOfType<DWItem>())
            {
                if (it == null || it.salePrice > 0) continue;
                if (!DWItem.IsKeg(it.kind) && !DWItem.IsShot(it.kind)) continue;
                if (DWItem.BoatOf(it.transform) == hull) stores.Add(it);
            }
            return stores;
        }

        /// <summary>A store the gun used up leaves the hand and the world.</summary>
        internal static void Spend(DWItem it)
        {
            if (it == null) return;
            DWLog.Info("Stores: the " + DWItem.NameOf(it.kind) + " is used up.");
            DWNativeItem.LetGo(it.gameObject);
            DWNativeItem.Discard(it.gameObject);
            DWItemSaves.SaveSoon();
        }

        /// <summary>
        /// Alt+K: every carriage gun on the player's deck that is neither loaded nor in her drill
        /// gets one charge out of a keg and one ball of her calibre. A gun the lockers cannot
        /// serve is left as she is, and the player is told what is short.
        /// </summary>
        internal static void ServeAll()
        {
            Transform hull = GameState.currentBoat != null ? DWItem.BoatOf(GameState.currentBoat) : null;
            if (hull == null) { DWNotify.Show("Board your ship first - the crew serves the guns on her deck.", 3f); return; }

            List<DWDeckGun> guns = new List<DWDeckGun>();
            foreach (DWDeckGun g in DWDeckGun.All)
                if (g != null && !g.IsLoaded && !g.IsReloading && DWItem.BoatOf(g.transform) == hull) guns.Add(g);
            if (guns.Count == 0) { DWNotify.Show("No empty carriage gun on this deck to serve.", 3f); return; }

            List<DWItem> stores = Stores(hull);
            int served = 0;
            string short_ = null;
            foreach (DWDeckGun g in guns)
            {
                ItemKind ball = GunSpecs.Of(g.type).shotItem;
                DWItem keg = null, shot = null;
                foreach (DWItem it in stores)
                {
                    if (it == null) continue;
                    if (keg == null && DWItem.IsKeg(it.kind) && it.count > 0) keg = it;
                    if (shot == null && it.kind == ball) shot = it;
                }
                if (keg == null || shot == null)
                {
                    short_ = keg == null ? "no powder" : "no " + DWItem.NameOf(ball);
                    continue;
                }
                // Powder first, then the ball; a gun that already has her charge refuses the keg.
                bool ate;
                if (DWItem.FeedGun(g, keg, out ate) && ate) { stores.Remove(keg); Spend(keg); }
                if (!DWItem.FeedGun(g, shot, out ate)) continue;
                if (ate) { stores.Remove(shot); Spend(shot); }
                served++;
            }

            DWLog.Info("Serve the guns: " + served + " of " + guns.Count + " served from the stores" + (short_ != null ? " - " + short_ + " aboard for the rest." : "."));
            if (served == 0) DWNotify.Show("The lockers are bare -\n" + (short_ ?? "nothing to serve them with") + " aboard.", 4f);
            else DWNotify.Show(served + " gun(s) charged and shotted." + (short_ != null ? "\nThe rest wait - " + short_ + " aboard." : ""), 4f);
        }
    }
}
