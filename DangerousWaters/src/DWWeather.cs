using System;
using System.Reflection;
using UnityEngine;

namespace DangerousWaters {

// What the weather is doing, as far as she is concerned.
//
// Two things can make her break off: the live wind holding over her limit
// for long enough, and Sailwind's own storm (WeatherStorms.currentStorm)
// coming inside her limit by GetNormalizedDistance (0 = in it, 1 = clear).
// The storm fields are probed once at first use, so a build without them
// degrades to "storms never make her break off" instead of an exception.

internal static class DWWeather {

    private static bool _looked;
    private static bool _dead;          // this build has not got WeatherStorms.currentStorm
    private static FieldInfo _fCurrent;
    private static MethodInfo _mDistance;
    // Lower bounds, in knots, of Beaufort forces 1..12.
    private static readonly float[] BeaufortKnots = { 1f, 3f, 6f, 10f, 16f, 21f, 27f, 33f, 40f, 47f, 55f, 63f };
    private static readonly string[] BeaufortName = {
        "calm", "light air", "light breeze", "gentle breeze", "moderate breeze",
        "fresh breeze", "strong breeze", "near gale", "gale", "strong gale",
        "storm", "violent storm", "hurricane force" };

    // 0..12: the highest Beaufort number whose lower bound the wind makes.
    internal static int Beaufort(float knots) {
        // 28 kn is first below 33 at index 7, giving force 7. Under 1 kn gives 0, and 63 kn or
        // more gives 12.
        for (int i = 0; i < BeaufortKnots.Length; i++) if (knots < BeaufortKnots[i]) return i;
        return 12;
    }

    // "28.0 kn (force 7, near gale)" — the knots are kept as they are and
    // the Beaufort number rides alongside.
    internal static string WindText(float knots) {
        int b = Beaufort(knots);
        return knots.ToString("0.0") + " kn (force " + b.ToString() + ", " + BeaufortName[b] + ")";
    }

    // The range the wind is allowed to blow in here, probed like the storm
    // fields, and never fatal.
    private static FieldInfo _fMin, _fMax;
    private static bool _rangeLooked;

    private static string WindScale(float wind) {
        try {
            object w = Wind_Instance();
            if (w == null) return "";
            if (!_rangeLooked) {
                // The latch is set before the lookup, so a failed probe is never retried and the
                // suffix stays empty.
                _rangeLooked = true;
                Type t = w.GetType();
                _fMin = t.GetField("minimumMagnitude", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                _fMax = t.GetField("maximumMagnitude", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            }
            if (_fMin == null || _fMax == null) return "";
            // A field of another type throws here and falls to the empty suffix.
            float lo = (float)_fMin.GetValue(w), hi = (float)_fMax.GetValue(w);
            return "  [this world blows between " + lo.ToString("0.0") + " and " + hi.ToString("0.0")
                + " kn, force " + Beaufort(lo).ToString() + " to " + Beaufort(hi).ToString() + "]";
        } catch {
            return "";
        }
    }

    private static object Wind_Instance() {
        try {
            return Wind.instance;
        } catch {
            return null;
        }
    }

    // Normalized distance to the vanilla storm: 0 = in it, 1 = clear (or no
    // storm, or no way to tell).
    internal static float StormDistance() {
        // One failure or a missing member turns storm watch off for the rest of the session.
        if (_dead) return 1f;
        try {
            object storms = WeatherStorms.instance;
            if (storms == null) return 1f;
            if (!_looked) {
                _looked = true;
                Type t = storms.GetType();
                _fCurrent = t.GetField("currentStorm", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                _mDistance = t.GetMethod("GetNormalizedDistance", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                if (_fCurrent == null || _mDistance == null) {
                    _dead = true;
                    DWLog.Warn("Weather: this build of Sailwind does not carry WeatherStorms.currentStorm / GetNormalizedDistance - the storm break-off is off for this session.");
                    return 1f;
                }
                DWLog.Info("Weather: storm watch is live - she can be told when one makes up.");
            }
            // With no current storm, 1 is returned without calling the distance method.
            if (_fCurrent.GetValue(storms) == null) return 1f;
            object dist = _mDistance.Invoke(storms, null);
            // Anything but a float counts as clear.
            return dist is float ? (float)dist : 1f;
        } catch (Exception e) {
            _dead = true;
            DWLog.Warn("Weather: storm watch failed (" + e.Message + ") - off for this session.");
            return 1f;
        }
    }

    private static float _lastWindLog;
    private static float _highSince = -1f;
    private static string _why = "";

    // True when she should turn for shelter; Why says what made it so.
    internal static bool StormNear() {
        // The defaults when the settings are absent are 20 kn, 15 s and 0.33.
        float limit = DWConfig.StormBreakOffWind != null ? DWConfig.StormBreakOffWind.Value : 20f;
        float dwell = DWConfig.StormBreakOffDwell != null ? DWConfig.StormBreakOffDwell.Value : 15f;
        float wind = 0f;
        try {
            // If the wind cannot be read, it stays 0 and never counts as over.
            wind = Wind.currentWind.magnitude;
        } catch {
        }
        // A limit of zero or less turns the wind break-off off.
        bool over = limit > 0f && wind >= limit;
        // -1 marks "not over". Any step under the limit restarts the dwell.
        if (!over) _highSince = -1f;
        else if (_highSince < 0f) {
            _highSince = Time.time;
            DWLog.Info("Weather: wind " + WindText(wind) + " is over her limit of " + WindText(limit)
                + " - if it holds " + dwell.ToString("0") + "s she turns for shelter.");
        }
        // With a limit of 20 and a dwell of 15, wind first over at t=100 holds from t=115.
        bool held = over && Time.time - _highSince >= dwell;
        float dist = StormDistance();
        float stormLimit = DWConfig.StormBreakOff != null ? DWConfig.StormBreakOff.Value : 0.33f;
        // This is strictly inside, so a reading equal to the limit is not close. A limit of zero
        // or less turns the storm break-off off.
        bool stormClose = stormLimit > 0f && dist < stormLimit;
        // Because _lastWindLog starts at 0, the first status line waits until 30 s of game time.
        if (Time.time - _lastWindLog > 30f) {
            _lastWindLog = Time.time;
            DWLog.Info("Weather: wind " + WindText(wind) + " - her limit is " + WindText(limit)
                + (over ? ", over it for " + (Time.time - _highSince).ToString("0") + "s" : ", under it")
                + WindScale(wind) + "; vanilla storm reads " + dist.ToString("0.00")
                + " (0 = in it, 1 = clear, her limit " + stormLimit.ToString("0.00") + ").");
        }
        if (held || stormClose) {
            // When both hold, the wind is given as the reason.
            _why = held
                ? "the wind has held at " + WindText(wind) + " for " + (Time.time - _highSince).ToString("0")
                    + "s, past her limit of " + WindText(limit)
                : "the vanilla storm reads " + dist.ToString("0.00") + ", inside her limit of "
                    + stormLimit.ToString("0.00") + " (0 = in it, 1 = clear)";
            return true;
        }
        _why = "";
        return false;
    }

    internal static string Why {
        // This is the reason from the latest StormNear call only, and it is empty after a false
        // result.
        get { return _why; }
    }
}
}
