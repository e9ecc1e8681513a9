/*
 * Knocks sails down when rigging is hit, and puts the enemy's sails back up after a delay.
 * RiggingHit rolls a percentage chance, then picks the sail and its reef controller, and furls it
 * through SailControl. For the enemy ship, the reef goes into _shotAway with the time it comes
 * back. Tick is called repeatedly and re-sets each reef once its time passes. The player's reefs
 * are never recorded, so the player must re-hoist by hand. IsShotAway and CanvasLost only read
 * _shotAway.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DangerousWaters
{
    internal static class DWRigging
    {
        /// <summary>
        /// Maps each enemy reef that was shot away to the Time.time at which Tick re-hoists it. A
        /// reef is in here only while its sail is down from a hit.
        /// </summary>
        private static readonly Dictionary<RopeControllerSailReef, float> _shotAway = new Dictionary<RopeControllerSailReef, float>();
        /// <summary>
        /// Reused scratch list, so Tick can remove dictionary entries without changing the
        /// dictionary while it enumerates it.
        /// </summary>
        private static readonly List<RopeControllerSailReef> _done = new List<RopeControllerSailReef>();
        private static float _nextTick;
        private static float _nextWarn;

        internal static bool IsShotAway(RopeControllerSailReef reef)
        {
            if (reef == null || _shotAway.Count == 0) return false;
            return _shotAway.ContainsKey(reef);
        }

        /// <summary>
        /// Returns the fraction of the ship's sail area, from 0 to 1, whose reef is in _shotAway.
        /// For example, with sails of 100 and 50 where the 50 is shot away, it returns 50 / 150 =
        /// 0.33. It returns 0 when nothing is shot away, when no sail has area, or on any
        /// exception.
        /// </summary>
        internal static float CanvasLost(Transform root)
        {
            if (root == null || _shotAway.Count == 0) return 0f;
            try
            {
                Sail[] sails = root.GetComponentsInChildren<Sail>(true);
                if (sails == null || sails.Length == 0) return 0f;
                RopeControllerSailReef[] reefs = root.GetComponentsInChildren<RopeControllerSailReef>(true);
                float total = 0f, lost = 0f;
                for (int i = 0; i < sails.Length; i++)
                {
                    Sail s = sails[i];
                    if (s == null || s.sailArea <= 0f) continue;
                    total += s.sailArea;
                    // Only the first reef found for each sail is checked; the break ends the
                    // search whether or not that reef was shot away.
                    for (int k = 0; k < reefs.Length; k++)
                    {
                        RopeControllerSailReef r = reefs[k];
                        if (r == null || r.sail != s) continue;
                        if (_shotAway.ContainsKey(r)) lost += s.sailArea;
                        break;
                    }
                }
                if (total <= 0f) return 0f;
                return Mathf.Clamp01(lost / total);
            }
            catch { return 0f; }
        }

        /// <summary>
        /// Percent chance per rigging hit. It falls back to 20 when the config entry is absent.
        /// </summary>
        private static float Chance
        {
            get { return DWConfig.RiggingDropsSail != null ? DWConfig.RiggingDropsSail.Value : 20f; }
        }

        internal static void RiggingHit(Transform struck, Vector3 point, bool hisShip, Sail named)
        {
            try
            {
                if (Chance <= 0f) return;
                // Random.value lies in [0,1], so the roll is in [0,100). A chance of 20 lets rolls
                // below 20 through, and a chance of 100 or more always passes.
                if (UnityEngine.Random.value * 100f >= Chance) return;

                Transform root = struck != null ? DWGunSaves.BoatRootOf(struck) : null;
                // A sail passed in by the caller can still locate the boat when the struck
                // transform gives no root.
                if (root == null && named != null) root = DWGunSaves.BoatRootOf(named.transform);
                if (root == null) return;

                Sail sail = named != null ? named : ChooseSail(struck, point, root);
                if (sail == null) return;

                RopeControllerSailReef reef = ReefOf(sail, root);
                if (reef == null) return;
                // A reef already waiting in _shotAway or already furled is left alone, so a second
                // hit neither resets its timer nor furls it again.
                if (_shotAway.ContainsKey(reef)) return;
                if (AlreadyFurled(reef)) return;

                SailControl.FurlOne(reef);

                string name = SailName(sail);
                // The player's sail gets no timer and no _shotAway entry; it stays down until the
                // player hauls it at the winch.
                if (hisShip)
                {
                    DWLog.Info("Rigging: YOUR " + name + " comes down - a halyard shot through. Haul it back up at the winch.");
                    DWNotify.Show("Your " + name + " is shot away!\nHaul it back up at the winch.", 5f, true);
                }
                else
                {
                    float seconds = RehaulSeconds(sail, root);
                    // The entry is created only after FurlOne succeeds. An exception before this
                    // point leaves no record.
                    _shotAway[reef] = Time.time + seconds;
                    DWLog.Info("Rigging: her " + name + " comes down - a halyard shot through. Her crew need "
                        + seconds.ToString("0") + "s to splice and re-hoist. " + CanvasReport(root));
                    DWNotify.Show("Her " + name + " is shot away!", 4f, true);
                }
            }
            catch (Exception ex)
            {
                // Warnings share _nextWarn with Tick, so across both methods at most one warning
                // is logged per 10 seconds.
                if (Time.time >= _nextWarn)
                {
                    _nextWarn = Time.time + 10f;
                    DWLog.Warn("Rigging: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Does its work at most every 0.5 s. It re-sets every enemy reef whose timer has run out,
        /// and drops any reef that Unity has destroyed.
        /// </summary>
        internal static void Tick()
        {
            if (Time.time < _nextTick) return;
            _nextTick = Time.time + 0.5f;
            if (_shotAway.Count == 0) return;
            try
            {
                _done.Clear();
                foreach (KeyValuePair<RopeControllerSailReef, float> kv in _shotAway)
                    if (kv.Key == null || Time.time >= kv.Value) _done.Add(kv.Key);

                for (int i = 0; i < _done.Count; i++)
                {
                    RopeControllerSailReef reef = _done[i];
                    _shotAway.Remove(reef);
                    if (reef == null) continue;
                    // SetOne with 1f is used to put the sail back fully set.
                    SailControl.SetOne(reef, 1f);
                    Sail sail = reef.sail;
                    DWLog.Info("Rigging: her " + (sail != null ? SailName(sail) : "sail") + " is spliced and set again.");
                }
            }
            catch (Exception ex)
            {
                if (Time.time >= _nextWarn)
                {
                    _nextWarn = Time.time + 10f;
                    DWLog.Warn("Rigging tick: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Picks a sail in order of preference. First a Sail above the struck transform. Then a
        /// random standing sail on the struck Mast, meaning one not furled and not already shot
        /// away. Last, the nearest such sail on the whole ship.
        /// </summary>
        private static Sail ChooseSail(Transform struck, Vector3 point, Transform root)
        {
            if (struck == null) return null;
            Sail hit = struck.GetComponentInParent<Sail>();
            if (hit != null) return hit;

            Mast mast = struck.GetComponentInParent<Mast>();
            if (mast != null && mast.sails != null && mast.sails.Count > 0)
            {
                List<Sail> standing = new List<Sail>();
                for (int i = 0; i < mast.sails.Count; i++)
                {
                    GameObject go = mast.sails[i];
                    if (go == null) continue;
                    Sail s = go.GetComponent<Sail>();
                    if (s == null) continue;
                    RopeControllerSailReef reef = ReefOf(s, root);
                    // Sails with no reef controller still count as standing, so they can be chosen
                    // even though RiggingHit will then bail out at ReefOf.
                    if (reef != null && (AlreadyFurled(reef) || _shotAway.ContainsKey(reef))) continue;
                    standing.Add(s);
                }
                if (standing.Count > 0)
                    return standing[UnityEngine.Random.Range(0, standing.Count)];
            }

            return Nearest(root, point);
        }

        /// <summary>
        /// Compares squared distances from the point to each eligible sail's windcenter, or to its
        /// transform when there is no windcenter. It returns null if every sail is excluded.
        /// </summary>
        private static Sail Nearest(Transform root, Vector3 point)
        {
            Sail[] sails = root.GetComponentsInChildren<Sail>(true);
            if (sails == null || sails.Length == 0) return null;
            Sail best = null;
            float bestSq = float.MaxValue;
            for (int i = 0; i < sails.Length; i++)
            {
                Sail s = sails[i];
                if (s == null) continue;
                RopeControllerSailReef reef = ReefOf(s, root);
                if (reef != null && (AlreadyFurled(reef) || _shotAway.ContainsKey(reef))) continue;
                Transform c = s.windcenter != null ? s.windcenter : s.transform;
                float sq = (c.position - point).sqrMagnitude;
                if (sq < bestSq) { bestSq = sq; best = s; }
            }
            return best;
        }

        /// <summary>
        /// Linear scan of every reef on the ship, run again on each call. It returns the first reef
        /// whose sail field is this sail.
        /// </summary>
        private static RopeControllerSailReef ReefOf(Sail sail, Transform root)
        {
            RopeControllerSailReef[] reefs = root.GetComponentsInChildren<RopeControllerSailReef>(true);
            if (reefs == null) return null;
            for (int i = 0; i < reefs.Length; i++)
                if (reefs[i] != null && reefs[i].sail == sail) return reefs[i];
            return null;
        }

        private static bool AlreadyFurled(RopeControllerSailReef reef)
        {
            // With reverseReefing the furled end of currentLength is 1, otherwise it is 0. Within
            // 0.05 of that end counts as furled, so 0.04 is furled and 0.06 is not.
            float target = reef.reverseReefing ? 1f : 0f;
            return Mathf.Abs(reef.currentLength - target) < 0.05f;
        }

        /// <summary>
        /// Scales the splice time by where this sail's area sits between the smallest and largest
        /// positive areas on the ship. For example, with areas from 20 to 120 and defaults of 40
        /// and 90, a 70 m2 sail gives t = 0.5 and 65 s.
        /// </summary>
        private static float RehaulSeconds(Sail sail, Transform root)
        {
            float small = DWConfig.RehaulSmall != null ? DWConfig.RehaulSmall.Value : 40f;
            float large = DWConfig.RehaulLarge != null ? DWConfig.RehaulLarge.Value : 90f;
            try
            {
                Sail[] sails = root.GetComponentsInChildren<Sail>(true);
                float min = float.MaxValue, max = 0f;
                for (int i = 0; i < sails.Length; i++)
                {
                    if (sails[i] == null) continue;
                    float a = sails[i].sailArea;
                    if (a <= 0f) continue;
                    if (a < min) min = a;
                    if (a > max) max = a;
                }
                // When all sails share one area, or this sail has none, the midpoint is used: 65 s
                // with the defaults.
                if (max <= min || sail.sailArea <= 0f) return (small + large) * 0.5f;
                float t = Mathf.Clamp01((sail.sailArea - min) / (max - min));
                return Mathf.Lerp(small, large, t);
            }
            catch { return (small + large) * 0.5f; }
        }

        /// <summary>
        /// Builds a log line giving how much area is still set. A sail counts by how far its reef
        /// sits from the furled end, so currentLength 0.3 without reverseReefing counts as 30 % of
        /// its area. A sail with no reef counts as fully set.
        /// </summary>
        private static string CanvasReport(Transform root)
        {
            try
            {
                Sail[] sails = root.GetComponentsInChildren<Sail>(true);
                RopeControllerSailReef[] reefs = root.GetComponentsInChildren<RopeControllerSailReef>(true);
                if (sails == null || sails.Length == 0) return "";
                float total = 0f, unfurled = 0f;
                for (int i = 0; i < sails.Length; i++)
                {
                    Sail s = sails[i];
                    if (s == null || s.sailArea <= 0f) continue;
                    total += s.sailArea;
                    RopeControllerSailReef reef = null;
                    for (int k = 0; k < reefs.Length; k++)
                        if (reefs[k] != null && reefs[k].sail == s) { reef = reefs[k]; break; }
                    if (reef == null) { unfurled += s.sailArea; continue; }
                    float t = reef.reverseReefing ? 1f : 0f;
                    float set = Mathf.Clamp01(Mathf.Abs(reef.currentLength - t));
                    unfurled += s.sailArea * set;
                }
                if (total <= 0f) return "";
                return "Her canvas now " + (unfurled / total * 100f).ToString("0") + "% of her rig by area ("
                    + unfurled.ToString("0") + " of " + total.ToString("0")
                    + " m2) - the number Build E takes her speed from.";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Uses sailName, or the object name when that is empty, and cuts the text at the first '('
        /// unless the '(' is at position 0. So "Jib (1)" becomes "Jib".
        /// </summary>
        private static string SailName(Sail s)
        {
            string n = s != null ? s.sailName : null;
            if (string.IsNullOrEmpty(n)) n = s != null ? s.name : "sail";
            int paren = n.IndexOf('(');
            if (paren > 0) n = n.Substring(0, paren);
            return n.Trim();
        }
    }
}
