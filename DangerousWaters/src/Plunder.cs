using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace DangerousWaters
{
    /// <summary>
    /// Takes the loser's share of coin and cargo after a lost sea fight. All state changes go
    /// through TakeGold and TakeCargo.
    /// </summary>
    internal static class Plunder
    {
        // The field that marks an item held inside a cargo carrier. Resolved
        // reflectively, once, so a build of the game without it still works.
        private static readonly FieldInfo CarrierField =
            typeof(ShipItem).GetField("currentCargoCarrier",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        // The last taking's items' player-facing names, for the match-end
        // line - cleared and rebuilt by TakeCargo on every call.
        private static readonly List<string> LastTaken = new List<string>();

        /// <summary>
        /// Pick what the enemy keeps. The two are rolled independently - a mode decides
        /// which are on the table - and each can come up empty, which leaves a clean
        /// "they are cleaned out". Returns the line shown on the match-end screen.
        /// </summary>
        public static string TakePlunder()
        {
            PlunderStyle mode = DWConfig.PlunderMode.Value;
            // Any mode other than GoldOnly rolls cargo, and any mode other than CargoOnly rolls
            // gold, so a mode that is neither does both.
            bool cargoMode = mode != PlunderStyle.GoldOnly;
            bool goldMode = mode != PlunderStyle.CargoOnly;

            // Falls back to two items when the setting is not bound.
            int carried = cargoMode ? TakeCargo(DWConfig.PlunderItemsMax != null ? DWConfig.PlunderItemsMax.Value : 2) : 0;

            int goldPercent = DWConfig.PlunderGoldPercent.Value;
            // Only fires when cargo was actually rolled, so GoldOnly mode never gets the bonus.
            if (goldMode && cargoMode && carried == 0)
            {
                // Nothing worth carrying, so the cash pays for the cargo you did not answer for.
                int bonus = DWConfig.PlunderBareHoldBonus != null ? DWConfig.PlunderBareHoldBonus.Value : 5;
                goldPercent += bonus;
                DWLog.Info("Plunder: nothing worth carrying - coin share raised to " + goldPercent + "%.");
            }

            int gold = goldMode ? TakeGold(goldPercent) : 0;

            // Only read when carried > 0, and then TakeCargo has just rebuilt LastTaken.
            string haul = NameHaul(LastTaken);
            if (carried > 0 && gold > 0) return "They take " + haul + "\nand " + gold + " coin.";
            if (carried > 0) return "They take " + haul + ".";
            if (gold > 0) return cargoMode ? "Nothing worth carrying -\nthey take " + gold + " coin." : "They take " + gold + " coin.";
            return "They find nothing.";
        }

        // ------------------------------------------------------------------
        // Gold
        // ------------------------------------------------------------------

        public static int TakeGold(int percent)
        {
            // A zero or negative share takes nothing and leaves the purse as it is.
            if (percent <= 0) return 0;

            try
            {
                // PlayerGold.currency is an int[] with one entry per currency;
                // the same share is taken from each.
                int[] currency = PlayerGold.currency;
                if (currency == null || currency.Length == 0)
                {
                    DWLog.Warn("Plunder: PlayerGold.currency is unavailable.");
                    return 0;
                }

                // 0 = no cap.
                int maxPerCurrency = DWConfig.PlunderGoldMax.Value;

                int total = 0;
                for (int i = 0; i < currency.Length; i++)
                {
                    int have = currency[i];
                    if (have <= 0) continue;

                    // Example: 250 coin at 10% takes 25. 3 coin at 10% is 0.3, which rounds to 0
                    // and is then raised to 1.
                    int take = Mathf.RoundToInt(have * (percent / 100f));
                    if (take < 1) take = 1; // a pocket with coin left in it should lose some
                    // The cap is applied after the floor of 1, and the clamp to what is held comes
                    // last, so take always ends between 1 and have.
                    if (maxPerCurrency > 0 && take > maxPerCurrency)
                    {
                        DWLog.Info("Plunder: capping currency " + i + " at " + maxPerCurrency + " (percentage would have taken " + take + ").");
                        take = maxPerCurrency;
                    }
                    // This matters when percent is over 100 or the floor of 1 exceeds a tiny
                    // balance, and it keeps the balance from going negative.
                    if (take > have) take = have;

                    currency[i] = have - take;
                    total += take;

                    string name = "currency " + i;
                    // A failed name lookup keeps the "currency i" fallback and does not abort the
                    // loop.
                    try { name = PlayerGold.GetCurrencyName(i); } catch { }
                    DWLog.Info("Plunder: took " + take + " " + name + " (had " + have + ").");
                }

                if (total == 0) DWLog.Info("Plunder: purse is empty.");
                return total;
            }
            catch (Exception e)
            {
                DWLog.Warn("Plunder: could not take gold - " + e.Message);
                return 0;
            }
        }

        // ------------------------------------------------------------------
        // Cargo
        // ------------------------------------------------------------------

        /// <summary>
        /// Make up to <paramref name="atMost"/> of the player's items vanish, provided the item
        /// was bought and it lives on their ship. Anything else is left untouched.
        /// </summary>
        public static int TakeCargo(int atMost)
        {
            // Cleared before the early returns, so a taking that finds nothing never reports an
            // earlier call's items.
            LastTaken.Clear(); // fresh taking, fresh haul for the match-end line
            if (atMost <= 0) return 0;

            Transform boat = GameState.currentBoat;
            if (boat == null)
            {
                DWLog.Warn("Plunder: no current boat.");
                return 0;
            }

            List<ShipItem> carried = FindCargoAboard(boat);
            DWLog.Info("Plunder: " + carried.Count + " owned item(s) aboard to choose from; taking at most " + atMost + ".");

            // The list comes back in scene order - walk them in a random order so the
            // same crate is not always the one that goes.
            for (int i = carried.Count - 1; i > 0; i--)
            {
                // Fisher-Yates shuffle. The integer Range excludes its upper end, so j covers 0..i
                // inclusive.
                int j = UnityEngine.Random.Range(0, i + 1);
                ShipItem tmp = carried[i]; carried[i] = carried[j]; carried[j] = tmp;
            }

            // A failure on one item is logged and the rest are still tried.
            foreach (ShipItem item in carried)
            {
                // Only successful takings count toward the limit, so an item that throws does not
                // use up a slot.
                if (LastTaken.Count >= atMost) break;
                if (item == null) continue;

                // The name is read before the item is destroyed.
                string display = PrettyName(item);
                try
                {
                    // Must come before DestroyItem, while the crate can still find the item in its
                    // list.
                    LeaveCrate(item);
                    item.DestroyItem();
                    DWLog.Info("Plunder: taking " + display);
                    LastTaken.Add(display);
                }
                catch (Exception e)
                {
                    DWLog.Warn("Plunder: could not take " + display + " - " + e.Message);
                }
            }

            DWLog.Info("Plunder: took " + LastTaken.Count + " item(s).");
            return LastTaken.Count;
        }

        /// <summary>
        /// An item still in a crate is withdrawn from that crate before being destroyed,
        /// so the crate does not keep an entry pointing at nothing.
        /// </summary>
        private static void LeaveCrate(ShipItem item)
        {
            try
            {
                SaveablePrefab sp = item.GetComponent<SaveablePrefab>();
                // A crate id of 0 means the item is not in a crate.
                if (sp == null || sp.currentCrateId == 0) return; // loose cargo, or never crated

                CrateInventory crate = null;
                // FindObjectsOfTypeAll also returns inactive crates, so an item held by a crate
                // deactivated in the hold is still withdrawn.
                foreach (CrateInventory c in Resources.FindObjectsOfTypeAll<CrateInventory>())
                {
                    if (c == null || c.containedItems == null) { continue; }
                    if (c.containedItems.Contains(item))
                    {
                        crate = c;
                        break;
                    }
                }
                if (crate == null) return; // not manifested in any crate right now

                crate.WithdrawItem(item);
                ShipItemCrate sic = crate.GetComponent<ShipItemCrate>();
                // Refreshes the crate's hover text so it stops counting the removed item.
                if (sic != null) sic.UpdateLookText();
                DWLog.Info("Plunder: '" + item.name + "' taken out of '" + crate.name + "' first, so the crate does not keep reaching for it.");
            }
            catch (Exception e)
            {
                // The failure is only logged, and the caller still destroys the item.
                DWLog.Warn("Plunder: could not take the item out of its crate - " + e.Message);
            }
        }

        // Every live ShipItem that is actually on the player's ship and was actually bought,
        // and is not held, not inside a cargo carrier, and not a quest item.
        private static List<ShipItem> FindCargoAboard(Transform boat)
        {
            var found = new List<ShipItem>();

            // currentActualBoat is the boat's root - so compare roots, not the boat itself.
            Transform boatRoot = DWGunSaves.BoatRootOf(boat);

            // FindObjectsOfType cannot see inactive items, but cargo sitting in a hold is mostly
            // deactivated. FindObjectsOfTypeAll is the full scan, so use that.
            ShipItem[] all = Resources.FindObjectsOfTypeAll<ShipItem>();

            int total = 0, notOnBoat = 0, unsold = 0, held = 0, inCarCar = 0, spared = 0, assets = 0;
            var unsoldNames = new List<string>();

            foreach (ShipItem it in all)
            {
                if (it == null) continue;

                // ShipItems live either in the scene or in a prefab asset (project).
                // Destroying a project asset destroys the asset itself. Only ever touch scene objects.
                if (it.gameObject.scene.rootCount == 0) { assets++; continue; }

                total++;

                // Each item is counted once, under the first test it fails, so the order of these
                // tests decides the scan totals.
                bool onPlayerBoat = it.currentActualBoat != null &&
                                    DWGunSaves.BoatRootOf(it.currentActualBoat) == boatRoot;
                if (!onPlayerBoat) { notOnBoat++; continue; }

                // At most six unsold names are kept, and the rest show as "+N more".
                if (!it.sold) { unsold++; if (unsoldNames.Count < 6) unsoldNames.Add(PrettyName(it)); continue; }
                if (it.held != null) { held++; continue; }
                if (InCarrier(it)) { inCarCar++; continue; }
                if (!IsPlunderable(it)) { spared++; continue; }

                found.Add(it);
            }

            DWLog.Info(string.Format(
                "Plunder scan: {0} scene ShipItem(s) | on your ship and yours: {1} | not on your ship: {2} | unsold aboard: {3} | in hand: {4} | inside a carrier: {5} | quest-spared: {6} | assets skipped: {7}",
                total, found.Count, notOnBoat, unsold, held, inCarCar, spared, assets));

            if (unsoldNames.Count > 0)
                DWLog.Info("Plunder scan: unsold items aboard, NOT taken: " + string.Join(", ", unsoldNames.ToArray()) +
                           (unsold > unsoldNames.Count ? " +" + (unsold - unsoldNames.Count) + " more" : ""));

            return found;
        }

        /// <summary>
        /// Whether <paramref name="item"/> is currently held inside a cargo carrier.
        /// Reports "not carried" if the field failed to resolve or cannot be read.
        /// </summary>
        private static bool InCarrier(ShipItem item)
        {
            // If the field did not resolve, no item is treated as in a carrier, so carrier
            // contents become eligible.
            if (CarrierField == null) return false;
            try
            {
                return CarrierField.GetValue(item) != null;
            }
            catch
            {
                return false;
            }
        }

        // Quest / tutorial / letter objects should not be spirited away. Names are a weak
        // test, so this is only used to keep them OFF the plunder list, never to add to it.
        private static bool IsPlunderable(ShipItem item)
        {
            // An unbound setting spares quest items, the same as when it is on.
            if (DWConfig.PlunderSparesQuestItems == null || DWConfig.PlunderSparesQuestItems.Value)
            {
                string n = SafeName(item).ToLowerInvariant();
                if (n.Contains("tutorial") || n.Contains("mission") || n.Contains("quest") || n.Contains("letter"))
                    return false;
            }
            return true;
        }

        // Falls back to the GameObject's name when the item's own name is empty.
        private static string SafeName(ShipItem item)
        {
            if (!string.IsNullOrEmpty(item.name)) return item.name;
            return item.gameObject.name;
        }

        private static string PrettyName(ShipItem item)
        {
            string n = SafeName(item);
            int clone = n.IndexOf("(Clone)");
            if (clone >= 0) n = n.Substring(0, clone);
            n = n.Replace('_', ' ').Trim();
            // Example: "Rum_Barrel(Clone)" becomes "rum barrel". A name that trims to nothing
            // becomes "something".
            return n.Length == 0 ? "something" : n.ToLowerInvariant();
        }

        // Results-screen room: a couple of names and a count, not a packing list.
        private static string NameHaul(List<string> names)
        {
            // Only reached when there is no haul, and then TakePlunder does not use this text.
            if (names == null || names.Count == 0) return "your goods";
            // Example: five names show the first three followed by " +2 more".
            int shown = Mathf.Min(3, names.Count);
            string line = string.Join(", ", names.GetRange(0, shown).ToArray());
            if (names.Count > shown) line += " +" + (names.Count - shown) + " more";
            return line;
        }
    }
}
