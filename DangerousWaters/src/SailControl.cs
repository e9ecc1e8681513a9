/*
 * Moves the sails on a boat between furled and set by writing the game's RopeControllerSailReef
 * components directly. Each public method climbs from the given transform to the boat's top with
 * BoatTop. It then collects every reef controller beneath it, inactive ones included. It writes
 * currentLength, sets changed and mirrors the value through SetTarget. Amounts are given as 0 =
 * furled and 1 = set, and reverseReefing flips them per sail. The reflection lookup of the target
 * field is cached in static fields shared by every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DangerousWaters
{
    internal static class SailControl
    {
        // The sail's target length is looked up by name, once, on the type and its bases.
        private static FieldInfo _targetField;
        /// <summary>
        /// Set on the first SetTarget call even when the search finds nothing, so the reflection
        /// walk happens once per session; _saidNoTarget likewise limits the missing-field message
        /// to one log line.
        /// </summary>
        private static bool _targetLookedUp;
        private static bool _saidNoTarget;
        /// <summary>
        /// Writes the target through the cached FieldInfo. A failed write is swallowed, so the
        /// loops in the callers keep going over the remaining sails.
        /// </summary>
        private static void SetTarget(RopeControllerSailReef reef, float value)
        {
            if (!_targetLookedUp)
            {
                _targetLookedUp = true;
                // Type.GetField does not return private fields declared on a base type, so each
                // type up the chain is asked in turn until the field is found or the chain ends.
                for (Type t = typeof(RopeControllerSailReef); t != null && _targetField == null; t = t.BaseType)
                    _targetField = t.GetField("currentTargetLength",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            }
            if (_targetField != null)
            {
                try { _targetField.SetValue(reef, value); } catch { }
            }
            else if (!_saidNoTarget)
            {
                _saidNoTarget = true;
                DWLog.Info("Sails: RopeControllerSailReef has no 'currentTargetLength' in this game version - setting a sail's target does nothing, and never has. A furled sail stays furled because the game only rewrites currentLength while loading, so nothing depends on it.");
            }
        }

        // Like a ladder, the sails are on the boat at scene load and get reparented when a
        // configured ship is instantiated - so assume nothing once that has happened.
        private static Transform BoatTop(Transform any)
        {
            if (any == null) return null;
            // The floating-origin manager's transform is treated as a world container: climbing
            // stops just below it, so the boat's own top is returned rather than the shared root.
            Transform root = FloatingOriginManager.instance != null ? FloatingOriginManager.instance.transform : null;
            Transform t = any;
            // The loop has an empty body. It climbs while a parent exists, is not the container,
            // and fewer than 20 steps have been taken. For example, a sail three levels under a
            // boat parented to the container returns the boat; a chain deeper than 20 returns an
            // intermediate transform.
            for (int g = 0; t.parent != null && t.parent != root && g++ < 20; t = t.parent) { }
            return t;
        }

        // Drives every RopeControllerSailReef toward furled. 'speed' is
        // reef-fractions per second. Returns true once every sail has arrived.
        public static bool ReefSails(Transform boat, float speed)
        {
            Transform root = BoatTop(boat);
            // No boat, or no sails, counts as already arrived.
            if (root == null) return true;
            var reefs = root.GetComponentsInChildren<RopeControllerSailReef>(true);
            if (reefs == null || reefs.Length == 0) return true;
            bool allThere = true;
            foreach (var r in reefs)
            {
                if (r == null) continue;
                // On a reverse-reefed sail, furled is length 1 rather than 0.
                float target = r.reverseReefing ? 1f : 0f;
                SetTarget(r, target);
                if (!Mathf.Approximately(r.currentLength, target))
                {
                    // The step is per fixed frame. With speed 0.5 and fixedDeltaTime 0.02, each
                    // call moves 0.01, so a sail goes from 1 to 0 in 100 calls.
                    r.currentLength = Mathf.MoveTowards(r.currentLength, target, speed * Time.fixedDeltaTime);
                    r.changed = true;
                }
                // Arrival uses its own 0.001 tolerance, so the result does not depend on
                // Approximately's much tighter one.
                if (Mathf.Abs(r.currentLength - target) > 0.001f) allThere = false;
            }
            return allThere;
        }

        // Sets every sail to an exact reef amount: 0 = furled, 1 = fully set.
        // Returns how many sails were set.
        public static int SetSailsInstantly(Transform boat, float amount)
        {
            Transform root = BoatTop(boat);
            if (root == null) return 0;
            var reefs = root.GetComponentsInChildren<RopeControllerSailReef>(true);
            if (reefs == null || reefs.Length == 0) return 0;
            // Clamping first means 1.5 behaves as 1, which a reversed sail stores as 0.
            amount = Mathf.Clamp01(amount);
            int n = 0;
            foreach (var r in reefs)
            {
                if (r == null) continue;
                // Shot-away sails are left untouched and not counted in the returned total.
                if (DWRigging.IsShotAway(r)) continue;  // Fragment owns it now
                float a = r.reverseReefing ? (1f - amount) : amount;
                r.currentLength = a;
                SetTarget(r, a);
                r.changed = true;
                n++;
            }
            return n;
        }

        /// <summary>
        /// Holds an already collected array, such as one from CollectSails, at a fixed amount. It
        /// only marks a sail changed when its length actually differs, so repeated calls do not
        /// flag every sail each time; the target is rewritten on every call.
        /// </summary>
        public static void HoldSails(RopeControllerSailReef[] reefs, float amount)
        {
            if (reefs == null) return;
            amount = Mathf.Clamp01(amount);
            foreach (var r in reefs)
            {
                if (r == null) continue;
                if (DWRigging.IsShotAway(r)) continue;  // Fragment owns it now
                float a = r.reverseReefing ? (1f - amount) : amount;
                if (!Mathf.Approximately(r.currentLength, a)) { r.currentLength = a; r.changed = true; }
                SetTarget(r, a);
            }
        }

        // Sets one sail straight to fully furled, and nothing else.
        public static void FurlOne(RopeControllerSailReef reef)
        {
            if (reef == null) return;
            float target = reef.reverseReefing ? 1f : 0f;
            reef.currentLength = target;
            reef.changed = true;
            SetTarget(reef, target);
        }

        // Sets one sail to an exact reef amount: 0 = furled, 1 = fully set. Lengths are
        // written absolutely (never added).
        public static void SetOne(RopeControllerSailReef reef, float amount)
        {
            if (reef == null) return;
            // Unlike SetSailsInstantly and HoldSails, this does not consult DWRigging.IsShotAway.
            float target = reef.reverseReefing ? (1f - Mathf.Clamp01(amount)) : Mathf.Clamp01(amount);
            reef.currentLength = target;
            reef.changed = true;
            SetTarget(reef, target);
        }

        /// <summary>
        /// Returns null when there is no boat root, otherwise every reef controller under it,
        /// including ones on inactive objects.
        /// </summary>
        public static RopeControllerSailReef[] CollectSails(Transform boat)
        {
            Transform root = BoatTop(boat);
            if (root == null) return null;
            return root.GetComponentsInChildren<RopeControllerSailReef>(true);
        }

        public static int CountSails(Transform boat)
        {
            Transform root = BoatTop(boat);
            if (root == null) return 0;
            var r = root.GetComponentsInChildren<RopeControllerSailReef>(true);
            return r == null ? 0 : r.Length;
        }

        // Diagnostic: every component type on any transform that looks sail/rig related,
        // so we can see what actually exists around the ship's sails.
        public static void DumpSailComponents(Transform boat, string label)
        {
            // The whole diagnostic is wrapped, so any exception becomes one warning line instead
            // of escaping to the caller.
            try
            {
                Transform root = BoatTop(boat);
                if (root == null) { DWLog.Info("SAIL DIAG [" + label + "]: no boat root."); return; }
                var types = new HashSet<string>();
                int hits = 0, cloths = 0;
                foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                {
                    string n = t.name.ToLowerInvariant();
                    bool rigLike = n.Contains("sail") || n.Contains("cloth") || n.Contains("reef")
                                   || n.Contains("halyard") || n.Contains("winch") || n.Contains("rope_winch");
                    if (!rigLike) continue;
                    hits++;
                    foreach (var c in t.GetComponents<Component>())
                    {
                        if (c == null) continue;
                        string tn = c.GetType().Name;
                        var mb = c as MonoBehaviour;
                        // The set deduplicates, so several enabled instances of one type show
                        // once. An enabled and a disabled instance of the same type appear as two
                        // entries.
                        types.Add(tn + (mb != null ? (mb.enabled ? "(on)" : "(off)") : ""));
                        var rend = c as Renderer;
                        // Counts only enabled renderers on active objects whose lower-cased name
                        // contains "cloth".
                        if (rend != null && rend.enabled && rend.gameObject.activeInHierarchy && n.Contains("cloth"))
                            cloths++;
                    }
                }
                DWLog.Info("SAIL DIAG [" + label + "]: " + hits + " sail/rig object(s), " + cloths
                           + " live cloth renderer(s). Components: " + string.Join(", ", new List<string>(types).ToArray()));
            }
            catch (Exception e) { DWLog.Warn("SAIL DIAG [" + label + "] failed: " + e.Message); }
        }
    }
}
