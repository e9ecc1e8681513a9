using System;
using System.Reflection;
using UnityEngine;

namespace DangerousWaters
{
    // Better Drag, when installed, is reached by reflection only. A hull it does not know by name
    // gets its generic defaults; here she is registered under the tuned row of the vanilla hull
    // she was built from. The row is asked of Better Drag and handed back as it is, not copied,
    // so Better Drag's tuning stays Better Drag's.
    internal static class DWBetterDrag
    {
        private static bool _looked; private static MethodInfo _setCustom, _getDefault;
        private static string _why = "not looked for yet";
        internal static bool Installed() { Look(); return _setCustom != null && _getDefault != null; }

        private static void Look()
        {
            // Look runs once per session and caches whatever it found, including failure, so a
            // later call never searches again.
            if (_looked) return; _looked = true;
            try {
                System.Type manager = null, defaults = null;
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies()) {
                    // The two types are searched for separately because they may sit in different
                    // assemblies; the loop stops once both are found.
                    if (manager  == null) manager  = asm.GetType("BetterDrag.ShipConfiguration.ShipDragConfigManager", false);
                    if (defaults == null) defaults = asm.GetType("BetterDrag.ShipConfiguration.DefaultShipConfigurations", false);
                    if (manager != null && defaults != null) break;
                }
                if (manager == null || defaults == null) { _why = "Better Drag is not installed"; return; }
                const BindingFlags F = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
                _setCustom  = manager.GetMethod("SetCustomPerformance", F);
                _getDefault = defaults.GetMethod("GetDefaultPerformanceByName", F);
                if (_setCustom == null || _getDefault == null) {
                    _why = "Better Drag is installed but its shape has changed - " +
                           (_setCustom == null ? "SetCustomPerformance" : "GetDefaultPerformanceByName") +
                           " is gone. DW will leave it alone rather than guess.";
                    // Both are cleared when either is missing, so Installed() is all-or-nothing
                    // and Register never calls just one of them.
                    _setCustom = null; _getDefault = null; return;
                }
                _why = "found";
            } catch (Exception ex) { _why = "look failed (" + ex.Message + ")"; }
        }

        // Ask Better Drag to treat this hull as the hull it was built from.
        internal static void Register(Transform ship)
        {
            if (ship == null) return;
            if (DWConfig.BetterDragRegister != null && !DWConfig.BetterDragRegister.Value) return;
            if (!Installed()) {
                // Say nothing when there is nothing to say about: no Better Drag, no work to do.
                if (_why != "Better Drag is not installed") DWLog.Warn("Better Drag: " + _why);
                return;
            }

            // Better Drag is keyed by hull name, so Unity's "(Clone)" suffix is dropped:
            // "Hull(Clone)" registers as "Hull".
            string hull  = ship.name.Replace("(Clone)", "").Trim();
            string donor = DWConfig.BetterDragDonor != null ? DWConfig.BetterDragDonor.Value : "";
            // A configured donor always wins; LastDonor is used only when the setting is empty or
            // absent.
            if (string.IsNullOrEmpty(donor)) donor = LastDonor;
            // A null donor becomes empty, and the "(Clone)", "(live)" and "(prefab)" markers are
            // stripped so only the bare hull name is looked up.
            donor = (donor ?? "").Replace("(Clone)", "").Replace("(live)", "")
                                 .Replace("(prefab)", "").Trim();
            if (string.IsNullOrEmpty(donor)) {
                DWLog.Warn("Better Drag: she could be registered, but DW does not know which " +
                           "vanilla hull she was built from, so there is no row to borrow. Name " +
                           "one in [Pirate hull (bundled)] Better Drag - the vanilla hull she " +
                           "sails like.");
                return;
            }
            try {
                object row = _getDefault.Invoke(null, new object[] { donor });
                if (row == null) {
                    DWLog.Warn("Better Drag: it has no tuned row for '" + donor + "', so there is " +
                               "nothing to give her. She will use Better Drag's generic defaults.");
                    return;
                }
                // The row object from Better Drag is passed back unchanged under her own hull
                // name.
                _setCustom.Invoke(null, new object[] { hull, row });
                DWLog.Info("Better Drag: '" + hull + "' registered to sail like '" + donor + "' - " +
                    "she now gets the same hand-tuned hydrostatics the player's hull gets (" +
                    row.ToString() + "). Asked of Better Drag, not copied, so his tuning stays his.");
            } catch (Exception ex) {
                DWLog.Warn("Better Drag: registering '" + hull + "' failed (" + ex.Message + "). " +
                           "She keeps Better Drag's generic defaults; nothing else is affected.");
            }
        }

        // Cast two horizontal rays at her, one from ahead and one from astern, so the log states
        // outright whether her bow and stern can be found at all.
        internal static void ReportHullReadable(Transform ship)
        {
            if (ship == null) return;
            if (DWConfig.BetterDragRayReport != null && !DWConfig.BetterDragRayReport.Value) return;
            try {
                int solid = 0, trigger = 0;
                foreach (var col in ship.GetComponentsInChildren<Collider>(true)) {
                    if (col == null) continue;
                    if (col.isTrigger) trigger++; else solid++;
                }
                // The hull axis is flattened to horizontal. If she points nearly straight up or
                // down, world forward is used so the rays still run level.
                Vector3 axis = ship.forward; axis.y = 0f;
                if (axis.sqrMagnitude < 0.001f) axis = Vector3.forward;
                axis.Normalize();
                // Each ray starts 100 m out and reaches 200 m, as far as the opposite start point.
                // Length is 200 - bow - stern: bow found at 88 m and stern at 90 m gives 22 m.
                float bow   = RayToHer(ship, ship.position + axis * 100f, -axis);
                float stern = RayToHer(ship, ship.position - axis * 100f, axis);
                string verdict;
                if (bow < 0f || stern < 0f) verdict = "*** ONE OF THE RAYS NEVER FOUND HER. Better " +
                    "Drag measures every hull this way, so it cannot read her length and will fall " +
                    "back on whatever its model does with nothing - her hull needs solid collider " +
                    "at the " + (bow < 0 ? "BOW" : "STERN") + ". ***";
                else verdict = "her length on that line reads " + (200f - bow - stern).ToString("0.0") +
                               " m (bow found " + bow.ToString("0.0") + " m in, stern " +
                               stern.ToString("0.0") + " m in)";
                DWLog.Info("BETTER DRAG READABILITY: '" + ship.name + "' carries " + solid + " solid " +
                    "collider(s) and " + trigger + " trigger(s); a ray from 100 m ahead and one from " +
                    "100 m astern - the same two Better Drag casts to find a hull - " + verdict);
            } catch (Exception ex) { DWLog.Warn("Better Drag readability: " + ex.Message); }
        }

        // Append her name to Better Drag's own list of hulls whose flotation it leaves alone
        // (ModEnableCheck.DisableForShipList), so she keeps DW's flotation.
        // If Better Drag is not installed there is no list: stock behaviour, untouched.
        internal static void KeepHerOut(Transform ship)
        {
            if (ship == null) return;
            // With [Let Better Drag float her too] ON, her flotation is handed to Better Drag
            // and she is not put on its list.
            if (DWConfig.BetterDragFloatsHer != null && DWConfig.BetterDragFloatsHer.Value) {
                DWLog.Info("Better Drag: [Let Better Drag float her too] is ON - her flotation is " +
                    "handed to Better Drag. If she settles by the head or goes under, that switch " +
                    "is the first thing to turn back off.");
                return;
            }
            Look();
            try {
                System.Type ms = null;
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies()) {
                    ms = asm.GetType("BetterDrag.Utilities.ModEnableCheck", false);
                    if (ms != null) break;
                }
                // Look() above does not decide this: the leave-alone list is searched for on its
                // own.
                if (ms == null) return;   // Better Drag not installed: no list to join. Say nothing - common case.
                var field = ms.GetField("DisableForShipList",
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                // Only a string[] is accepted, because a grown string[] is what gets written back.
                if (field == null || field.FieldType != typeof(string[])) {
                    DWLog.Warn("Better Drag: its leave-alone list is not where it was, so DW cannot " +
                               "take her out of its hands. If she goes under, uninstall Better Drag " +
                               "or tell Quillbarrow DW asked for a door here.");
                    return;
                }
                string hull = ship.name.Replace("(Clone)", "").Trim();
                // A null list is treated as empty, so she becomes its only name.
                var cur = field.GetValue(null) as string[] ?? new string[0];
                // The case-insensitive duplicate check makes repeat calls for the same hull a
                // no-op.
                foreach (var e in cur) if (string.Equals(e, hull, StringComparison.OrdinalIgnoreCase)) return;
                // Arrays cannot grow, so a copy one longer is built and the static field is
                // pointed at it.
                var grown = new string[cur.Length + 1];
                Array.Copy(cur, grown, cur.Length);
                grown[cur.Length] = hull;
                field.SetValue(null, grown);
                DWLog.Info("Better Drag: '" + hull + "' added to its own leave-alone list (" + cur.Length +
                    " name(s) there before). Your ship keeps every bit of Better Drag; the pirate keeps " +
                    "DW's flotation, which is the one twelve minutes of stock testing proved floats her. " +
                    "Turn [Pirate hull (bundled)] Let Better Drag float her too ON to hand her back.");
            } catch (Exception ex) {
                DWLog.Warn("Better Drag: taking her out of its hands failed (" + ex.Message + "). If " +
                           "she goes under, that is why.");
            }
        }

        // A component on the body that logs her height against the sea ~1 Hz for her first 60 s,
        // then removes itself.
        internal static void WatchHerFloat(Transform ship)
        {
            if (ship == null) return;
            if (DWConfig.BetterDragSinkWatch != null && !DWConfig.BetterDragSinkWatch.Value) return;
            try {
                // Only one watcher per ship, so a second call does not double the log.
                if (ship.GetComponent<DWSinkWatch>() == null) ship.gameObject.AddComponent<DWSinkWatch>();
            } catch (Exception ex) { DWLog.Warn("Sink watch: " + ex.Message); }
        }

        // Shortest distance along the ray to one of her own solid colliders.
        // -1 means the ray left without ever meeting one of them.
        private static float RayToHer(Transform ship, Vector3 from, Vector3 dir)
        {
            // RaycastAll hits come back in no set order, so the loop keeps the shortest distance
            // itself.
            var hits = Physics.RaycastAll(from, dir, 200f);
            float best = -1f;
            for (int i = 0; i < hits.Length; i++) {
                Collider col = hits[i].collider;
                if (col == null || col.isTrigger) continue;
                // Colliders of other objects are ignored. IsChildOf is also true for the ship's
                // own transform.
                if (!col.transform.IsChildOf(ship)) continue;
                if (best < 0f || hits[i].distance < best) best = hits[i].distance;
            }
            return best;
        }

        /// <summary>
        /// Used as the donor only when no donor is configured. Empty means the base hull is
        /// unknown.
        /// </summary>
        internal static string LastDonor = "";   // last vanilla base
    }
}
