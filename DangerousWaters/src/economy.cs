using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace DangerousWaters
{
    // The money the merchant's figures mean. The game's own shop prices are already
    // local: the Shopkeeper's parentRegion.portRegion indexes PlayerGold.currency, so
    // taking currency[region] is taking the currency the player holds for that region.
    internal static class DWShopMoney
    {
        /// <summary>
        /// Reflection handles are looked up on first use and kept. A lookup that finds nothing
        /// stays null and is tried again on the next call.
        /// </summary>
        private static FieldInfo _fRegion;
        private static FieldInfo _fPort;
        private static MethodInfo _mBuyPrice;
        private static FieldInfo _fEconomy;
        private static FieldInfo _fPorts;
        private static FieldInfo _fPortIsland;
        private static FieldInfo _fPortRegion;

        // The game's own port region for this merchant's stall (-1 = unknown).
        internal static int RegionOf(DWMerchant stall)
        {
            try
            {
                if (stall == null || stall.anchor == null) return -1;
                if (_fRegion == null) _fRegion = AccessTools.Field(typeof(Shopkeeper), "parentRegion");
                object pr = _fRegion != null ? _fRegion.GetValue(stall.anchor) : null;
                // If there is no parentRegion, the region comes from the island match instead.
                if (pr == null) return PortRegionOf(stall.anchor);
                // This is cached from the first parentRegion's type and reused for every stall.
                if (_fPort == null) _fPort = AccessTools.Field(pr.GetType(), "portRegion");
                object v = _fPort != null ? _fPort.GetValue(pr) : null;
                if (v == null) return -1;
                // Convert accepts the field whether it is an int or an enum.
                return Convert.ToInt32(v);
            }
            catch { return -1; }
        }

        // When parentRegion is unset, the shopkeeper's economy island is matched against
        // the ports' islands, and that Port.region is the region index.
        private static int PortRegionOf(Shopkeeper keeper)
        {
            try
            {
                if (keeper == null) return -1;
                if (_fEconomy == null) _fEconomy = AccessTools.Field(typeof(Shopkeeper), "economy");
                object island = _fEconomy != null ? _fEconomy.GetValue(keeper) : null;
                if (island == null) return -1;
                // Port is found by name in the game's assembly.
                Type portT = typeof(Shopkeeper).Assembly.GetType("Port");
                if (portT == null) return -1;
                if (_fPorts == null) _fPorts = AccessTools.Field(portT, "ports");
                if (_fPortIsland == null) _fPortIsland = AccessTools.Field(portT, "island");
                if (_fPortRegion == null) _fPortRegion = AccessTools.Field(portT, "region");
                if (_fPorts == null || _fPortIsland == null || _fPortRegion == null) return -1;
                Array ports = _fPorts.GetValue(null) as Array;
                if (ports == null) return -1;
                foreach (object p in ports)
                {
                    if (p == null) continue;
                    // Islands match only when they are the same object, not merely equal.
                    if (!ReferenceEquals(_fPortIsland.GetValue(p), island)) continue;
                    object r = _fPortRegion.GetValue(p);
                    if (r != null) return Convert.ToInt32(r);
                }
            }
            catch (Exception e) { DWLog.Warn("Port region: " + e.Message); }
            return -1;
        }

        // The player's regional price for `baseValue` gold in `region`.
        internal static int LocalPrice(int baseValue, int region)
        {
            try
            {
                // A negative region, or no market, leaves the price at baseValue.
                if (region >= 0 && CurrencyMarket.instance != null)
                {
                    if (_mBuyPrice == null)
                        _mBuyPrice = AccessTools.Method(typeof(CurrencyMarket), "GetBuyPriceInCurrency");
                    if (_mBuyPrice != null)
                    {
                        // The region parameter may be an enum or an int, so the argument is built
                        // to match.
                        Type pt = _mBuyPrice.GetParameters()[0].ParameterType;
                        object regionArg = pt.IsEnum ? Enum.ToObject(pt, region) : (object)region;
                        object result = _mBuyPrice.Invoke(CurrencyMarket.instance,
                            new object[] { regionArg, (float)baseValue, false });
                        // Convert rounds the float result to the nearest whole number, with halves
                        // going to even: 12.5 becomes 12.
                        return Convert.ToInt32(result);
                    }
                }
            }
            catch (Exception e) { DWLog.Warn("Local price: " + e.Message); }
            // Any failure charges the unconverted base figure.
            return baseValue;
        }

        // The coin the merchant takes: the bucket's own currency, or gold as a last resort.
        internal static string CurrencyName(int region)
        {
            try { if (region >= 0) return global::PlayerGold.GetCurrencyName(region); } catch { }
            return "gold";
        }

        // Pay in the regional currency: dock the region's own bucket - the table the
        // game's shops already debit - else fall through to the gold purse.
        internal static bool TryPay(int amount, int region)
        {
            if (region < 0) return DWGold.TrySpend(amount);
            try
            {
                int[] cur = global::PlayerGold.currency;
                // A region beyond the currency table pays from the gold purse.
                if (cur == null || region >= cur.Length) return DWGold.TrySpend(amount);
                // If the regional bucket is short, the sale is refused rather than charged in
                // gold.
                if (cur[region] < amount) return false;
                cur[region] -= amount;
                // The debit is already made, so a failing sound or notice does not undo the
                // payment.
                try { UISoundPlayer.instance.PlayGoldSound(); } catch { }
                try { MoneyNotification.instance.PlayNotif(-amount, region); } catch { }
                return true;
            }
            catch (Exception e) { DWLog.Warn("Paying the merchant: " + e.Message); return DWGold.TrySpend(amount); }
        }
    }

    // One spot for the player's gold: a static playerGold or gold field, found once by
    // name, then read and written directly.
    internal static class DWGold
    {
        /// <summary>
        /// The search runs once per session. A failed search is never retried.
        /// </summary>
        private static bool _resolved;
        private static FieldInfo _field;

        private static void Resolve()
        {
            if (_resolved) return;
            _resolved = true;
            try
            {
                Assembly asm = typeof(GameState).Assembly;
                // The first static int or float named playerGold or gold wins, in the assembly's
                // type order.
                foreach (Type t in asm.GetTypes())
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
                    {
                        if (f.Name != "playerGold" && f.Name != "gold") continue;
                        if (f.FieldType != typeof(int) && f.FieldType != typeof(float)) continue;
                        _field = f;
                        DWLog.Info("Gold: found " + t.Name + "." + f.Name + " (" + f.FieldType.Name + ") = " + f.GetValue(null));
                        return;
                    }
                }
                DWLog.Warn("Gold: NO static playerGold/gold field found - the Cannon Merchant is trading on CREDIT until the money API is pinned.");
            }
            catch (Exception e) { DWLog.Warn("Gold: resolve failed - " + e.Message); }
        }

        internal static bool TrySpend(int amount)
        {
            Resolve();
            if (_field == null) return true;     // money API unknown: the goods still arrive
            try
            {
                // SetValue needs the field's own type, so each branch writes back a value of that
                // type.
                if (_field.FieldType == typeof(int))
                {
                    int g = (int)_field.GetValue(null);
                    if (g < amount) return false;
                    _field.SetValue(null, g - amount);
                }
                else
                {
                    float g = (float)_field.GetValue(null);
                    if (g < amount) return false;
                    _field.SetValue(null, g - amount);
                }
                return true;
            }
            catch (Exception e) { DWLog.Warn("Gold: spend failed (" + e.Message + ") - allowing on credit."); return true; }
        }
    }
}
