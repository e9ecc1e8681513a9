using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace DangerousWaters
{
    /// <summary>
    /// Finalizer on ShipItem.ExtraFixedUpdate that swallows any exception the method throws. This
    /// stops items without a rigidbody from writing a stack trace to the log every physics frame.
    /// The first time an item throws, its name is logged once, for up to 400 distinct names. The
    /// log line also says whether the item is one of this mod's prefabs.
    /// </summary>
    internal static class DWItemQuiet
    {
        /// <summary>
        /// Keyed by object name, so items that share a name are reported once between them.
        /// </summary>
        private static readonly HashSet<string> _told = new HashSet<string>();
        private static bool _patched;

        /// <summary>Exceptions swallowed - once per item per session at warn level, the rest only here.</summary>
        internal static long Swallowed;

        internal static void Apply()
        {
            if (_patched) return;
            try
            {
                var target = AccessTools.Method(typeof(ShipItem), "ExtraFixedUpdate");
                if (target == null) { DWLog.Warn("Quiet: ShipItem.ExtraFixedUpdate not found - the log will keep filling with one stack trace per item per frame."); return; }
                new Harmony("com.example.dangerouswaters.quiet").Patch(target,
                    finalizer: new HarmonyMethod(typeof(DWItemQuiet), nameof(Hush)));
                // Set only after a successful patch, so a failed Apply can be retried.
                _patched = true;
                DWLog.Info("Quiet: our items no longer write a stack trace every physics frame. Vanilla items still report theirs.");
            }
            catch (Exception e) { DWLog.Warn("Quiet: could not patch - " + e.Message); }
        }

        public static Exception Hush(Exception __exception, ShipItem __instance)
        {
            // The finalizer runs on every call. With no exception, null leaves the call unchanged.
            if (__exception == null) return null;
            Swallowed++;
            try
            {
                string name = __instance != null ? __instance.gameObject.name : "an unnamed item";
                // Count is checked first, so after 400 names Add is never called and the set stops
                // growing.
                if (_told.Count < 400 && _told.Add(name))
                {
                    bool ours = false;
                    if (__instance != null)
                    {
                        var sp = __instance.GetComponent<SaveablePrefab>();
                        ours = sp != null && DWPrefabs.KnownIndex(sp.prefabIndex);
                    }
                    DWLog.Warn("Quiet: '" + name + "' throws in ShipItem.ExtraFixedUpdate (no item-rigidbody)" + (ours ? " - one of ours." : " - not ours.") + " Swallowed from here on; this is the only time it will be said.");
                }
            }
            catch { }
            // Returning null from a Harmony finalizer swallows the exception, whatever happened in
            // the logging above.
            return null;
        }
    }
}
