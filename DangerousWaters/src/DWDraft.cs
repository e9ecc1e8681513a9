using System;
using System.Reflection;
using UnityEngine;

namespace DangerousWaters
{
    // HOW DEEP A BOAT SITS. EVERY FIVE SECONDS, WHILE THE REPORT IS ON, WE ASK THE SEA HOW HIGH IT STANDS UNDER EACH
    // BOAT, FIND THE LOWEST SOLID HULL PIECE OF YOURS AND OF THE PIRATE AFLOAT, AND LOG HOW FAR EACH KEEL IS UNDER.
    //
    // THE DIFFERENCE IS HER DRAFT AGAINST YOURS. WITH MATCHING ON, HER BUOYANCY MULTIPLIER IS MOVED A SMALL STEP AT A
    // TIME TOWARDS YOUR DRAFT. WITH IT OFF, THE STEP IS ONLY REPORTED.
    internal static class DWDraft
    {
        private static float _next;
        private static int _settled;
        private static bool _latched;

        internal static void Tick()
        {
            // WITH THE CONFIG ENTRY MISSING OR OFF, NOTHING IS SAMPLED AND NOTHING IS TRIMMED.
            if (DWConfig.DraftReport == null || !DWConfig.DraftReport.Value) return;
            if (Time.time < _next) return;
            // SET BEFORE LOOK RUNS, SO A LOOK THAT THROWS IS RETRIED AND WARNED ABOUT AT MOST ONCE
            // EVERY FIVE SECONDS. _next STARTS AT ZERO, SO THE FIRST TICK LOOKS AT ONCE.
            _next = Time.time + 5f;
            try { Look(); }
            catch (Exception e) { DWLog.Warn("Draft: " + e.Message); }
        }

        private static void Look()
        {
            if (GameState.currentBoat == null) return;
            Transform her = DWGunSaves.BoatRootOf(GameState.currentBoat);
            if (her == null) return;
            PirateShip his = UnityEngine.Object.FindObjectOfType<PirateShip>();
            Transform hishull = his != null ? his.transform : null;

            string herPiece = "", hisPiece = "";
            float herKeel = KeelBelowSea(her, ref herPiece);
            if (float.IsNaN(herKeel)) return;                       // NO SEA READING YET - SAY NOTHING RATHER THAN SAY ZERO

            if (hishull == null)
            {
                DWLog.Info("DRAFT: your '" + her.name + "' floats with her keel " + herKeel.ToString("0.00")
                         + " m under the sea (lowest solid hull piece: '" + herPiece + "'). No pirate afloat to compare her with.");
                return;
            }

            float hisKeel = KeelBelowSea(hishull, ref hisPiece);
            if (float.IsNaN(hisKeel)) return;
            float diff = hisKeel - herKeel;                         // POSITIVE = THE PIRATE SITS DEEPER THAN YOUR BOAT

            string verdict;
            // THE SAME 0.15 M LINE THAT COUNTS TOWARDS THE LATCH IN CORRECT.
            if (Mathf.Abs(diff) < 0.15f) verdict = "  They match within " + Mathf.Abs(diff).ToString("0.00") + " m - she is floating as he floats.";
            else verdict = "  *** SHE SWIMS " + Mathf.Abs(diff).ToString("0.00") + " m "
                         + (diff > 0 ? "DEEPER" : "SHALLOWER") + " THAN HE DOES. ***";

            // CALLED EVEN WHEN THEY MATCH, BECAUSE MATCHING READINGS ARE WHAT BUILD UP THE LATCH.
            string act = Correct(hishull, diff);
            DWLog.Info("DRAFT: your keel " + herKeel.ToString("0.00") + " m under ('" + herPiece + "'), hers "
                     + hisKeel.ToString("0.00") + " m under ('" + hisPiece + "')." + verdict + act);
        }

        // THE LOWEST SOLID HULL PIECE OF A BOAT, MEASURED TO THE SEA UNDER IT.
        //
        // Triggers are not in here, nor the root's own collider, nor anything further from the root than a whole boat.
        // The names below are cheap and remove fixtures no hull is made of, so a deck fitting or a wind panel can never
        // be what the boat is measured by.
        private static float KeelBelowSea(Transform root, ref string what)
        {
            float sea;
            // THE SEA IS SAMPLED ONCE, UNDER THE ROOT. THE KEEL IS MEASURED AGAINST THAT ONE
            // HEIGHT.
            if (!_ocean.TryGetHeight(root.position, out sea)) return float.NaN;

            float low = float.MaxValue;
            string lowName = "?";
            foreach (Collider c in root.GetComponentsInChildren<Collider>(true))
            {
                if (c == null || c.isTrigger) continue;
                if (c.transform == root) continue;                  // THE WHOLE-BOAT BOX ON THE ROOT IS NOT A FIXTURE
                // DISTANCE IN THE ROOT'S LOCAL UNITS FROM THE ROOT TO THE PIECE'S WORLD BOUNDS
                // CENTRE.
                if (root.InverseTransformPoint(c.bounds.center).magnitude > THE_WHOLE_BOAT) continue;

                // UPPER-CASED SO THE NotHull WORDS MATCH IN ANY CASE.
                string n = c.name.ToUpperInvariant();
                bool skip = false;
                for (int i = 0; i < NotHull.Length; i++) if (n.Contains(NotHull[i])) { skip = true; break; }
                if (skip) continue;

                float bottom = c.bounds.min.y;
                if (bottom < low) { low = bottom; lowName = c.name; }
            }
            // EVERY COLLIDER WAS FILTERED OUT, SO THERE IS NO KEEL. THE CALLER THEN SAYS NOTHING.
            if (low == float.MaxValue) return float.NaN;

            // ONLY WRITTEN ON SUCCESS. ON NaN THE CALLER'S STRING IS LEFT AS IT WAS.
            what = lowName;
            // SEA AT 0.2 AND LOWEST BOUND AT -1.3 GIVES 1.5 M UNDER.
            return sea - low;                                       // POSITIVE = THE KEEL IS UNDER THE WATER BY THAT MUCH
        }

        // THE SEA SAMPLER, AND HER BUOYANCY MULTIPLIER AS WE LAST SET IT AND AS WE FIRST FOUND IT.
        private static readonly OceanSampler _ocean = new OceanSampler();
        /// <summary>
        /// -1 MEANS NOT YET READ. THE FIRST BoatProbes READING REPLACES BOTH.
        /// </summary>
        private static float _mult = -1f;        // WHAT HER BUOYANCY MULTIPLIER NOW IS
        private static float _mult0 = -1f;       // WHERE WE FOUND IT

        // ADJUST HER BUOYANCY TOWARDS YOUR DRAFT.
        //
        // THE LEVER IS _forceMultiplier ON HER BoatProbes. EACH READING MOVES IT BY 6% OF THE GAP, NEVER BY MORE THAN
        // 0.35, AND NEVER OUTSIDE HALF TO TWICE WHAT SHE SPAWNED WITH.
        private static string Correct(Transform hers, float gap)
        {
            bool go = DWConfig.DraftMatch != null && DWConfig.DraftMatch.Value;

            // MATCHED BY TYPE NAME AND REACHED BY REFLECTION, SO NO COMPILE-TIME REFERENCE TO THE
            // TYPE IS NEEDED. ONLY THE FIRST BoatProbes FOUND IS USED, BECAUSE EVERY PATH BELOW
            // RETURNS.
            foreach (Component c in hers.GetComponentsInChildren<Component>(true))
            {
                if (c == null) continue;
                Type t = c.GetType();
                if (t.Name != "BoatProbes") continue;

                FieldInfo mult = t.GetField("_forceMultiplier", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (mult == null || mult.FieldType != typeof(float)) return "  (her buoyancy multiplier is not where it was - nothing to trim with)";

                float was = (float)mult.GetValue(c);
                if (_mult0 < 0f) { _mult0 = was; _mult = was; }

                // A GAP OF 2 M STEPS BY 0.12. A GAP OF 10 M WOULD BE 0.6 AND IS HELD TO 0.35. A
                // POSITIVE GAP RAISES THE MULTIPLIER TO LIFT HER.
                float step = Mathf.Clamp(gap * 0.06f, -0.35f, 0.35f);
                // SPAWNED AT 1.0, SHE IS HELD BETWEEN 0.5 AND 2.0.
                float want = Mathf.Clamp(was + step, _mult0 * 0.5f, _mult0 * 2f);

                // THREE READINGS IN A ROW WITHIN 0.15M LATCH THE TRIM; ONE OUTSIDE IT UNLATCHES.
                if (Mathf.Abs(gap) < 0.15f) _settled++; else { _settled = 0; _latched = false; }
                // REPORTED ONCE, ON THE READING THAT LATCHES. LATER READINGS ONLY SAY LATCHED
                // UNTIL THE GAP LEAVES 0.15 M.
                if (_settled >= 3 && !_latched)
                {
                    _latched = true;
                    return "  She has sat at his draft for three readings - trim latched at " + was.ToString("0.00")
                         + " (she started at " + _mult0.ToString("0.00") + ").";
                }
                if (_latched) return "  (latched)";
                // MEASURE-ONLY STILL COUNTS READINGS TOWARDS THE LATCH.
                if (!go)
                    return "  MEASURE ONLY: her buoyancy is " + was.ToString("0.00") + " and this would move it to "
                         + want.ToString("0.00") + ". Turn ON [Pirate hull (bundled)] Trim her to float at your draft to let it.";
                mult.SetValue(c, want); _mult = want;
                return "  Buoyancy " + was.ToString("0.00") + " -> " + want.ToString("0.00")
                     + " to bring her " + (gap > 0 ? "up" : "down") + " (" + (_mult / Mathf.Max(0.0001f, _mult0)).ToString("0.00") + " of what she spawned with).";
            }
            return "  (no BoatProbes on her - nothing to trim with)";
        }

        // FIXTURES, NOT HULL - A COLLIDER WHOSE NAME HOLDS ANY OF THESE IS NEVER THE KEEL.
        private static readonly string[] NotHull = new string[]
        {
            "WIND SHADOW", "SHADOW",
            "EMBARK", "TRIGGER", "ZONE", "VOLUME",
            "SPLASH", "WAKE", "AUDIO", "SOUND",
            "LADDER", "PLATFORM", "FENDER", "BUMPER",
            "ROPE", "CHAIN", "ANCHOR",
            "BOARDING",
        };
        private const float THE_WHOLE_BOAT = 200f;       // A PIECE FURTHER THAN THIS FROM THE ROOT IS NOT PART OF THE BOAT
    }
}
