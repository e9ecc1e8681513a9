using System;
using System.Collections.Generic;
using UnityEngine;

namespace DangerousWaters
{
    // The Pirate's nerve, scored during the fight.
    //
    // It falls when her timbers do, hit by hit.
    //
    // The starting nerve is set by the scan (DWNerveScan): 100 - fear + cargo
    // points. Shock and hits that come before the scan are held back and
    // applied together once it has run.
    public class DWPirateNerve : MonoBehaviour
    {
        const string Tag = "Pirate nerve: ";

        // live tuning, read every time they're needed
        internal static float AttackAt => DWConfig.NerveAttackAtOrAbove != null ? DWConfig.NerveAttackAtOrAbove.Value : 30f;
        /// <summary>
        /// The strike test runs before the run test, so a nerve at or below this strikes even
        /// though it is also below AttackAt. With the defaults 30 and 0, nerve 30 attacks, 29.9
        /// runs and 0 strikes.
        /// </summary>
        internal static float StrikeAt => DWConfig.NerveStrikeAtOrBelow != null ? DWConfig.NerveStrikeAtOrBelow.Value : 0f;
        static float Shock => DWConfig.NerveShock != null ? DWConfig.NerveShock.Value : 15f;
        static float HitSwivel => DWConfig.NerveHitSwivel != null ? DWConfig.NerveHitSwivel.Value : 2.5f;
        static float Hit4  => DWConfig.NerveHit4lb  != null ? DWConfig.NerveHit4lb.Value  : 5f;
        static float Hit12 => DWConfig.NerveHit12lb != null ? DWConfig.NerveHit12lb.Value : 7.5f;
        static float Hit18 => DWConfig.NerveHit18lb != null ? DWConfig.NerveHit18lb.Value : 10f;
        static float RakeMult => DWConfig.NerveRakeMultiplier != null ? DWConfig.NerveRakeMultiplier.Value : 1.5f;
        /// <summary>
        /// This is degrees either side of her keel line, counted at both ends. With 30, a ball
        /// travelling 0-30 deg off the keel rakes from astern, and one at 150-180 deg rakes from
        /// ahead.
        /// </summary>
        static float RakeCone => DWConfig.NerveRakeConeDeg != null ? DWConfig.NerveRakeConeDeg.Value : 30f;
        static float GrapeMult  => DWConfig.NerveGrapeMultiplier != null ? DWConfig.NerveGrapeMultiplier.Value : 2f;
        /// <summary>
        /// This is metres from the muzzle. Grape at or inside it costs GrapeMult times as much, so
        /// the default 2.5 becomes 5.
        /// </summary>
        static float GrapeRange => DWConfig.NerveGrapeRange != null ? DWConfig.NerveGrapeRange.Value : 30f;
        // What each one costs HER, exposed for the scan's first-broadside test,
        // which has to ask the same question before any volley has been seen.
        internal static float ShockCost { get { return Shock; } }
        internal static float HitCost(GunType t)
        {
            // Royal, Smasher and any other type all cost the 18-lb price here, matching the
            // prefab-name ladder in OnHit.
            switch (t) { case GunType.Falcon: return Hit4; case GunType.Chaser: return Hit12; default: return Hit18; }
        }
        static float RiggingMult => DWConfig.NerveRiggingMultiplier != null ? DWConfig.NerveRiggingMultiplier.Value : 0.5f;

        // Count every hit, not just the fatal one.
        // The ball's weight is proxied by its prefab name rather than its mass,
        // because the table is in 4 lb / 12 lb / 18 lb round shot.
        public float Nerve { get; private set; }
        public bool IsSet { get; private set; }
        public string WouldMode { get; private set; }
        bool _shocked;
        bool _pendingShock;
        float _pendingHits;
        public bool Shocked => _shocked;

        // Read off her keel, not off heading + 180: she might not be
        // square-rigged, and there may be an angle in her hull.
        readonly HashSet<int> _grapeVolleys = new HashSet<int>();
        /// <summary>
        /// This stays forward until her bow has been looked up, and stays forward if that lookup
        /// throws.
        /// </summary>
        Vector3 _keelLocal = Vector3.forward;
        string _keelHow = "";
        bool _keelKnown;
        void Awake()
        {
            // This stays SPAWN until the scan sets it; Evaluate does nothing before then.
            WouldMode = "SPAWN";
        }

        public int HitsCounted => _hitsCounted;
        int _hitsCounted;

        internal static DWPirateNerve Live
        {
            get
            {
                // This takes the first nerve found anywhere, else adds one to the first PirateShip
                // found. It is null only when there is no pirate at all, and reading Live can add
                // a component.
                var dw = FindObjectOfType<DWPirateNerve>();
                if (dw != null) return dw;
                var pirate = FindObjectOfType<PirateShip>();
                return pirate == null ? null : pirate.gameObject.AddComponent<DWPirateNerve>();
            }
        }

        internal static DWPirateNerve On(PirateShip p)
        {
            if (p == null) return null;
            var dw = p.GetComponent<DWPirateNerve>();
            return dw != null ? dw : p.gameObject.AddComponent<DWPirateNerve>();
        }

        // Set once, from the scan.
        internal void SetFromScan(DWNerveScan.Result r)
        {
            // A second scan result is ignored, so the starting nerve can't be reset mid-fight.
            if (r == null || IsSet) return;
            Nerve = r.startingNerve;
            IsSet = true;
            DWLog.Info("Pirate nerve: SET " + Nerve.ToString("F1") + " at the scan (100 - fear " + r.fear.ToString("F0") + " + cargo " + r.cargoPoints.ToString("F1") + ").");
            // The mode comes straight from the scan here. The held shock and hits below then go
            // through Evaluate and may move it at once.
            WouldMode = r.wouldAttack ? "ATTACK" : "RUN";
            DWLog.Info("Pirate nerve: mode " + WouldMode + " (attack at or above " + AttackAt.ToString("F0") + ", run below it; strike her colours at or below " + StrikeAt.ToString("F0") + " through combat only)"
                + (r.breaksAtFirst ? " - she has the nerve to attack, but his first broadside would cost her " + r.firstBroadside.ToString("F0") + " and break her, so she declines." : "."));
            // Shock and hits from before the scan are applied now.
            if (_pendingShock)
            {
                _pendingShock = false; _shocked = true;
                Apply(-Shock, "shock - he had already fired on her before the scan");
            }
            if (_pendingHits > 0f)
            {
                // The pending total is cleared before Apply, so it is applied only once.
                float h = _pendingHits; _pendingHits = 0f;
                Apply(-h, "hits landed before the scan, applied together");
            }
        }

        // Shock, once: the first time he fires on her.
        internal static void OnPlayerFired()
        {
            var dw = Live;
            // Checking the pending flag as well keeps a second shot before the scan from queuing a
            // second shock.
            if (dw == null || dw._shocked || dw._pendingShock) return;

            // Fired before she's sized him up - the shock waits for the scan.
            if (!dw.IsSet) { dw._pendingShock = true; DWLog.Info("Pirate nerve: fired upon before she has sized you up - the shock waits for the scan."); }
            else { dw._shocked = true; dw.Apply(-Shock, "shock - first fired upon (prey that bites back)"); }
        }

        // The impact is counted here.
        internal static void OnHit(DWCannonBall ball, PirateShip pirate, float rangeFromMuzzle, Vector3 travel, string struck, Transform part, bool throughCanvas)
        {
            if (ball == null || pirate == null) return;
            var dw = On(pirate);
            if (dw == null) return;

            // what it would have cost, before any of the placing-based modifiers
            string nm = ball.name ?? "";
            // Grape is tested first because its name is matched by Contains, not by the gun
            // suffix.
            bool grape = nm.Contains("GrapeShot");
            float cost; string kind;
            if (grape) { cost = HitSwivel; kind = "swivel grape"; }
            else if (nm.EndsWith("_" + GunType.Falcon))   { cost = Hit4;  kind = "4-lb shot"; }
            else if (nm.EndsWith("_" + GunType.Chaser))   { cost = Hit12; kind = "12-lb shot"; }
            else if (nm.EndsWith("_" + GunType.Royal))    { cost = Hit18; kind = "18-lb shot"; }
            else if (nm.EndsWith("_" + GunType.Smasher))  { cost = Hit18; kind = "18-lb carronade shot"; }
            else { cost = Hit4; kind = "unknown shot '" + nm + "' (counted as 4-lb)"; }

            string mods = "";

            // ONE hit per volley of grape, keyed by volley.
            if (grape)
            {
                // A volley id of 0 means ungrouped, so every such grape ball is charged. A repeat
                // volley returns before the hit counter moves.
                if (ball.volleyId != 0 && dw._grapeVolleys.Contains(ball.volleyId)) return;
                if (ball.volleyId != 0) dw._grapeVolleys.Add(ball.volleyId);

                // close grape
                if (rangeFromMuzzle <= GrapeRange) { cost *= GrapeMult; mods += " x" + GrapeMult.ToString("0.#") + " CLOSE GRAPE at " + rangeFromMuzzle.ToString("F0") + " m"; }
                else mods += " at " + rangeFromMuzzle.ToString("F0") + " m (beyond " + GrapeRange.ToString("F0") + ")";
            }

            // raking fire - along her keel, which is found once and kept
            Transform phys = pirate.transform;
            if (!dw._keelKnown)
            {
                // The keel is marked known before the lookup, so a lookup that throws is not
                // retried on every hit.
                dw._keelKnown = true;
                try { dw._keelLocal = DWRig.BowDirLocal(phys, out dw._keelHow); }
                catch (Exception ex) { dw._keelLocal = Vector3.forward; dw._keelHow = "failed: " + ex.Message; }
            }
            // Both directions are flattened so only the horizontal angle counts; heel and pitch
            // don't turn a broadside hit into a rake.
            Vector3 keel = phys.TransformDirection(dw._keelLocal); keel.y = 0f;
            travel.y = 0f;
            // The rake test is skipped when either flattened vector is too short to give a
            // direction: keel under 0.1 long, travel under 0.01.
            if (keel.sqrMagnitude > 0.01f && travel.sqrMagnitude > 0.0001f)
            {
                float off = Vector3.Angle(travel.normalized, keel.normalized);
                bool raking = off <= RakeCone || off >= 180f - RakeCone;
                if (raking) { cost *= RakeMult; mods += " x" + RakeMult.ToString("0.#") + " RAKING from " + (off <= RakeCone ? "astern" : "ahead") + " (" + (off <= RakeCone ? off : 180f - off).ToString("F0") + " deg off her keel, keel by " + dw._keelHow + ")"; }
                else mods += " (" + Mathf.Min(off, 180f - off).ToString("F0") + " deg off her keel)";
            }

            // Rigging: the ball passed through her canvas, or the part it
            // struck belongs to her rigging.
            bool rig = throughCanvas || DWNerveScan.IsRiggingPart(part, pirate.transform);
            // The multipliers compound. At defaults an 18-lb ball raking costs 10 x 1.5 = 15, or
            // 7.5 if it also went through her canvas; close raking grape costs 2.5 x 2 x 1.5 =
            // 7.5.
            if (rig) { cost *= RiggingMult; mods += " x" + RiggingMult.ToString("0.##") + " RIGGING" + (throughCanvas ? " (through her canvas)" : ""); }

            // Hits are counted even before the scan, so the held-back log lines and later ones
            // share one numbering.
            dw._hitsCounted++;
            string why = "hit #" + dw._hitsCounted + " by " + kind + " on '" + struck + "'" + mods;
            // Held back until her nerve has been set.
            if (!dw.IsSet) { dw._pendingHits += cost; DWLog.Info(Tag + why + " - before the scan; -" + cost.ToString("F1") + " held until she sizes you up."); }
            else dw.Apply(-cost, why);
        }

        /// <summary>
        /// Nerve is not clamped and may go below zero. Every change is logged and then
        /// re-evaluated.
        /// </summary>
        void Apply(float delta, string why)
        {
            float was = Nerve;
            Nerve += delta;
            DWLog.Info(Tag + was.ToString("F1") + " -> " + Nerve.ToString("F1") + "  (" + (delta >= 0 ? "+" : "") + delta.ToString("F1") + ", " + why + ").");
            Evaluate();
        }

        void Evaluate()
        {
            if (!IsSet) return;
            string now = Nerve <= StrikeAt ? "STRIKE" : Nerve < AttackAt ? "RUN" : "ATTACK";
            // Only a change of mode is logged, so repeated hits while she is already running stay
            // quiet.
            if (now == WouldMode) return;
            WouldMode = now;

            // Strike is decided from HER nerve only, hit by hit.
            switch (now)
            {
                case "STRIKE":
                    DWLog.Info("Pirate nerve: STRIKE HER COLOURS - nerve " + Nerve.ToString("F1") + " is at or below " + StrikeAt.ToString("F0") + " after " + _hitsCounted + " hit(s).");
                    break;
                case "RUN":
                    DWLog.Info("Pirate nerve: RUN - nerve " + Nerve.ToString("F1") + " is below " + AttackAt.ToString("F0") + " after " + _hitsCounted + " hit(s).");
                    break;
                default:
                    DWLog.Info("Pirate nerve: ATTACK - nerve " + Nerve.ToString("F1") + ".");
                    break;
            }
        }
    }

}
