/*
 * Called each frame, Tick logs one summary on entering play and otherwise stays silent while
 * playing. While not playing, it writes at most one status line per real-time second with slot,
 * gun count, swallowed item errors and game loading flags. Leaving play resets the counters so the
 * next load is watched afresh.
 */
using UnityEngine;

namespace DangerousWaters
{
    // Logs once a second while the world is loading, so a slow load shows where the time goes.
    // Stops after fifteen minutes and stays quiet while playing.
    internal static class DWLoadWatch
    {
        /// <summary>
        /// At one line per second, 900 lines make the fifteen minutes.
        /// </summary>
        const int MaxLines = 900;
        static float _next;
        static int _said;
        static long _lastSwallowed;
        static bool _wasPlaying;
        static bool _announced;

        internal static void Tick()
        {
            bool playing = false;
            try { playing = GameState.playing; } catch { }
            if (playing)
            {
                if (!_wasPlaying) { _wasPlaying = true; DWLog.Info("Load watch: the world is up at t=" + Time.realtimeSinceStartup.ToString("F1") + "s after " + _said + " second(s) of watching. Item errors swallowed so far: " + DWItemQuiet.Swallowed + ". Quiet from here until the next load."); }
                return;
            }
            if (_wasPlaying) { _wasPlaying = false; _said = 0; _announced = false; }
            // Real time keeps advancing regardless of timeScale.
            if (Time.realtimeSinceStartup < _next) return;
            _next = Time.realtimeSinceStartup + 1f;
            if (_said >= MaxLines)
            {
                if (!_announced) { _announced = true; DWLog.Info("Load watch: fifteen minutes without the world coming up. Standing down so the log stays readable. The last timestamped line above is where to start looking."); }
                return;
            }
            _said++;
            long sw = DWItemQuiet.Swallowed;
            // The difference from the previous line shows how many errors this second added.
            long dsw = sw - _lastSwallowed;
            _lastSwallowed = sw;
            // Each read is guarded, so an unreadable value leaves its default and the line is
            // still logged.
            int slot = -1; try { slot = SaveSlots.currentSlot; } catch { }
            int guns = 0; try { guns = DWGunBase.Roll.Count; } catch { }
            string flags = "";
            try
            {
                flags = "  scenesLoading=" + GameState.loadingScenes + "  currentlyLoading=" + GameState.currentlyLoading + "  boatItems=" + GameState.loadingBoatLocalItems
                    + "  boat=" + (GameState.currentBoat == null ? "none" : GameState.currentBoat.name);
            }
            catch { flags = "  (game flags unreadable)"; }
            DWLog.Info("Load watch " + _said + ": t=" + Time.realtimeSinceStartup.ToString("F1") + "s  slot=" + slot + "  guns=" + guns + "  swallowed=" + sw + " (+" + dsw + ")" + flags);
        }
    }
}
