using UnityEngine;

namespace DangerousWaters
{
    // HOW THICK THE FOG IS, HOW DARK THE NIGHT IS, AND WHETHER EITHER IS ENOUGH TO LIMIT SIGHT.
    //
    // THE DENSITY IS SOMEONE ELSE'S. THIS FILE ONLY EVER READS RenderSettings.fogDensity - IT NEVER WRITES IT.
    //
    // FOG COUNTS WHEN THE DENSITY REACHES THE CONFIGURED LINE, NIGHT WHEN THE SUN'S NIGHT LERP REACHES ITS LINE. EITHER
    // CAN BE SWITCHED OFF IN THE CONFIG.
    internal static class DWFog
    {
        public static float Density
        {
            get
            {
                // WITH FOG SWITCHED OFF, DENSITY IS 0 WHATEVER THE STORED VALUE.
                try { return RenderSettings.fog ? RenderSettings.fogDensity : 0f; }
                catch { return 0f; }
            }
        }

        public static float DenseAt { get { return DWConfig.FogDense != null ? DWConfig.FogDense.Value : 0.02f; } }
        public static float Sight { get { return DWConfig.FogSight != null ? DWConfig.FogSight.Value : 200f; } }

        // FOG BLINDS ONLY WHILE ITS OPTION IS ON AND THE DENSITY IS AT THE LINE OR ABOVE.
        public static bool Dense
        {
            get
            {
                // A MISSING CONFIG ENTRY LEAVES FOG ABLE TO BLIND.
                if (DWConfig.FogBlinds != null && !DWConfig.FogBlinds.Value) return false;
                return Density >= DenseAt;
            }
        }

        public static float Darkness
        {
            get
            {
                // THE NIGHT LERP IS HELD TO 0..1. WITH NO SUN IT READS AS FULL DAY.
                try { return Sun.sun != null ? Mathf.Clamp01(Sun.sun.GetNightLerp()) : 0f; }
                catch { return 0f; }
            }
        }
        public static float DarkAt { get { return DWConfig.NightDarkAt != null ? DWConfig.NightDarkAt.Value : 0.5f; } }
        public static bool Dark
        {
            get
            {
                if (DWConfig.NightBlinds != null && !DWConfig.NightBlinds.Value) return false;
                return Darkness >= DarkAt;
            }
        }
        public static float Hour
        {
            // -1 MEANS NO SUN TO ASK.
            get { try { return Sun.sun != null ? Sun.sun.localTime : -1f; } catch { return -1f; } }
        }

        public static bool Poor { get { return Dense || Dark; } }

        public static string Why
        {
            get
            {
                // EACH IS READ ONCE, SO ALL THREE ANSWERS REST ON THE SAME READING.
                bool fog = Dense, night = Dark;
                if (fog && night) return "fog and night";
                return fog ? "fog" : (night ? "night" : "clear");
            }
        }

        // WHAT THE SHOUT SAYS - WHAT THE NUMBERS ARE, MEASURED NOW.
        public static string Measured()
        {
            return "fog density " + Density.ToString("0.0000") + " (dense at " + DenseAt.ToString("0.000")
                 + "), darkness " + Darkness.ToString("0.00") + " (night at " + DarkAt.ToString("0.00")
                 + ") at " + Hour.ToString("0.0") + " h";
        }

        // IN POOR SIGHT, A BOAT BEYOND SIGHT RANGE IS BLIND. ONE ALREADY BLIND STAYS BLIND UNTIL IT IS WITHIN 90% OF
        // THAT RANGE, SO IT DOES NOT FLICKER AT THE EDGE.
        public static bool Blind(bool wasBlind, float range)
        {
            // AS SOON AS SIGHT IS NO LONGER POOR, EVERY BOAT STOPS BEING BLIND, WHATEVER ITS
            // RANGE.
            if (!Poor) return false;
            float sight = Sight;
            // WITH A SIGHT OF 200 M, A BOAT GOES BLIND BEYOND 200 AND STAYS BLIND UNTIL IT IS
            // WITHIN 180.
            return wasBlind ? range > sight * 0.9f : range > sight;
        }

        // IN PLAY ONLY WHEN YOU ASK. THE OPTION CLEARS ITSELF AND ROLLS THE RandomEncounters DENSE FOG ONCE, SO THE
        // BLINDS CAN BE TRIED IN REAL FOG.
        public static void TickTestRoll()
        {
            if (DWConfig.FogTestRoll == null || !DWConfig.FogTestRoll.Value) return;
            // CLEARED BEFORE THE ROLL, SO A ROLL THAT FAILS OR THROWS IS NOT TRIED AGAIN EVERY
            // TICK.
            DWConfig.FogTestRoll.Value = false;
            RollDenseFogNow();
        }

        private static void RollDenseFogNow()
        {
            try
            {
                System.Type t = null;
                foreach (System.Reflection.Assembly a in System.AppDomain.CurrentDomain.GetAssemblies())
                {
                    // ONLY THE FIRST ASSEMBLY WITH THIS NAME IS SEARCHED.
                    if (a.GetName().Name != "RandomEncounters") continue;
                    t = a.GetType("RandomEncounters.API.EncounterRegistry");
                    break;
                }
                if (t == null) { DWLog.Warn("FOG TEST: RandomEncounters is not loaded - no fog to roll."); return; }

                System.Reflection.MethodInfo getByName = t.GetMethod("GetByName",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                object e = getByName != null ? getByName.Invoke(null, new object[] { "Dense Fog" }) : null;
                if (e == null) { DWLog.Warn("FOG TEST: RandomEncounters has no 'Dense Fog' encounter registered."); return; }

                System.Reflection.PropertyInfo isActive = e.GetType().GetProperty("IsActive");
                // AN ENCOUNTER WITH NO IsActive PROPERTY IS TRIGGERED ANYWAY.
                if (isActive != null && (bool)isActive.GetValue(e, null))
                { DWLog.Info("FOG TEST: the fog is already in (density " + Density.ToString("0.0000") + ")."); return; }

                System.Reflection.MethodInfo trigger = e.GetType().GetMethod("Trigger");
                if (trigger == null) { DWLog.Warn("FOG TEST: 'Dense Fog' has no Trigger method."); return; }
                trigger.Invoke(e, null);
                DWLog.Info("FOG TEST: rolled the RandomEncounters Dense Fog by hand - density " + Density.ToString("0.0000")
                         + " now, it climbs from here to 0.06; dense line " + DenseAt.ToString("0.000")
                         + ", her sight in it " + Sight.ToString("0") + " m.");
            }
            catch (System.Exception e) { DWLog.Warn("FOG TEST: could not roll the fog - " + e.Message); }
        }
    }
}
