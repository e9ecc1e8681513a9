namespace DangerousWaters
{
    // How her gunnery scores, by band: under 100 yd, 100-300 yd and beyond. Kept as running counters
    // reported on every shot; wipe with Reset() when the fight ends.
    internal static class DWGunneryScore
    {
        static readonly int[] _shots = new int[3], _hits = new int[3];

        public static void Reset() { for (int i = 0; i < 3; i++) { _shots[i] = 0; _hits[i] = 0; } }

        public static void Add(float range, bool hit)
        {
            // The range is in metres: 91 m is about 100 yd and 274 m about 300 yd. A range of
            // exactly 91 m counts in the middle band.
            int b = range < 91f ? 0 : (range < 274f ? 1 : 2); // <100 yd, 100-300 yd, beyond (91 m / 274 m)
            _shots[b]++; if (hit) _hits[b]++;
            int n = _shots[0] + _shots[1] + _shots[2];
            DWLog.Info("Her gunnery this fight (" + n + " round" + (n == 1 ? "" : "s") + ", last at " + range.ToString("0")
                + " m " + (hit ? "HIT" : "missed") + "): under 100 yd " + Band(0) + ", 100-300 yd " + Band(1) + ", beyond " + Band(2) + "."
                + "  [Hale's table: over half / 10-20% / 1-5%; spread "
                + (DWConfig.PirateGunSpread != null ? DWConfig.PirateGunSpread.Value.ToString("0.0") : "?") + " deg]");
        }
        /// <summary>
        /// A band with no shots prints "-", which also keeps the percentage clear of a divide by
        /// zero.
        /// </summary>
        static string Band(int b) => _shots[b] == 0 ? "-"
            : _hits[b] + " of " + _shots[b] + " (" + UnityEngine.Mathf.RoundToInt(100f * _hits[b] / _shots[b]) + "%)";
    }
}
