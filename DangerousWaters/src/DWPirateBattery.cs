using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace DangerousWaters
{
    /// <summary>
    /// DWPirateBattery - the pirate's guns. ArmHer mounts them 5 s after she spawns: on a Norvotec
    /// eight Falcons at Bram's stations, four a side, with a bow chaser and the Smasher over her
    /// taffrail; on any other hull her own cannon. Tick serves them every physics step under the
    /// orders PirateShip gives. Beyond point blank a side fires together, as a broadside, once every
    /// gun of it bears; inside point blank, and at her chasers, each crew fires as its gun bears.
    /// Every gun then waits for her roll to bring its bore to the lay. Unless she shoots first she
    /// only answers: each volley of his runs up a reply she owes, each broadside of hers pays one
    /// off, and the grudge lapses when he leaves her alone. One pirate at a time; ResetForNewPirate
    /// wipes the battery, her gunnery score and the quarter.
    /// </summary>
    internal static class DWPirateBattery
    {
        internal enum Orders { Silent, ChasersOnly, Free }

        /// <summary>Inside this range every crew fires as its gun bears.</summary>
        private const float PointBlank = 40f;
        /// <summary>He must make this much way (m/s) before she lays on his rigging.</summary>
        private const float RiggingSpeed = 2f;
        /// <summary>His shots this close together (s) are one volley, so a broadside owes one reply.</summary>
        private const float VolleyGap = 2f;
        /// <summary>Left alone this long (s), she forgets what he owes her.</summary>
        private const float GrudgeLapse = 120f;

        /// <summary>
        /// Bram's stations on his Norvotec, starboard side (the larboard mirrors z), in her hull's
        /// own frame, the frame of DWGunPort's port table: x along the keel, y up, z to starboard.
        /// One Falcon behind each of her four ports, its trucks on the deck a metre inboard.
        /// </summary>
        private static readonly Vector3[] Stations = {
            new Vector3(-2.36f, 0.7f, 1.9f), new Vector3(0.04f, 0.7f, 1.9f),
            new Vector3( 2.58f, 0.7f, 1.9f), new Vector3(4.90f, 0.75f, 1.9f),
        };
        /// <summary>The chasers stand on her centreline this high in the hull frame, this far
        /// inboard of her stem and her taffrail.</summary>
        private const float ChaserDeck = 1.0f;
        private const float ChaserInboard = 1.5f;

        private static readonly List<DWNpcGun> _guns = new List<DWNpcGun>();
        private static Orders _orders = Orders.Silent;
        private static int _owed;
        private static float _lastShot = -999f;
        private static float _replyAt;
        // Per side, starboard 0 and larboard 1: when its broadside is reloaded, since when some of
        // it bears (-1 none), and whether its broadside has yet to pay off a reply.
        private static readonly float[] _sideReadyAt = new float[2];
        private static readonly float[] _bearSince = { -1f, -1f };
        private static readonly bool[] _pay = new bool[2];
        private static float _holdSince = -1f;
        private static float _lastHoldAsk = -999f;
        private static bool _holdSaid;
        private static float _nextWarn;

        /// <summary>His volleys (lead balls) since this pirate came; it only grows until the next
        /// pirate.</summary>
        internal static int PlayerShots { get; private set; }
        /// <summary>The root of the boat she last laid on. Set before any of her balls spawns.</summary>
        internal static Transform LastTarget { get; private set; }

        private static float F(ConfigEntry<float> e, float d) { return e != null ? e.Value : d; }
        private static bool B(ConfigEntry<bool> e, bool d) { return e != null ? e.Value : d; }

        internal static void ResetForNewPirate()
        {
            PlayerShots = 0; LastTarget = null;
            _guns.Clear();
            _orders = Orders.Silent;
            _owed = 0; _lastShot = -999f; _replyAt = 0f;
            for (int s = 0; s < 2; s++) { _sideReadyAt[s] = 0f; _bearSince[s] = -1f; _pay[s] = false; }
            _holdSince = -1f; _lastHoldAsk = -999f; _holdSaid = false;
            DWGunneryScore.Reset();
            DWQuarter.Reset();
            DWLog.Info("Pirate battery: a clean slate for a new pirate - ledger, gunnery score and quarter wiped.");
        }

        /// <summary>Her hull mark: this high above his boat origin.</summary>
        internal static Vector3 AimPoint(Transform target)
        {
            return DWGunSaves.BoatRootOf(target).position + Vector3.up * F(DWConfig.PirateAimHeight, 0.5f);
        }

        /// <summary>
        /// The pause before her guns answer: after his first shot, after he refuses a hail, and
        /// after he fires on her as she leaves with his plunder.
        /// </summary>
        internal static void HoldFire(string why)
        {
            float delay = F(DWConfig.PirateReplyDelay, 4f);
            _replyAt = Time.time + delay;
            DWLog.Info("Pirate battery: " + why + " - her guns answer in " + delay.ToString("0.0") + " s.");
        }

        /// <summary>A shot of his at her. A new volley owes her a reply; the first since she stood
        /// easy also starts her reply delay.</summary>
        internal static void Provoke(string why)
        {
            PlayerShots++;
            float now = Time.time;
            if (now - _lastShot > VolleyGap)
            {
                bool standingEasy = _owed == 0;
                _owed++;
                DWLog.Info("Pirate battery: " + why + " - she owes you " + _owed + " repl" + (_owed == 1 ? "y" : "ies") + ".");
                if (standingEasy && !B(DWConfig.PirateShootsFirst, false)) HoldFire(why);
            }
            _lastShot = now;
        }

        internal static void ArmHer(Transform her)
        {
            _guns.Clear();
            if (!B(DWConfig.ArmThePirate, true))
            {
                DWLog.Info("Pirate battery: 'Give her a battery' is off - she sails unarmed.");
                return;
            }
            if (her.name.ToUpperInvariant().Contains("NORVOTEC")) MountStations(her);
            else AdoptHerCannon(her);
            int chasers = 0;
            foreach (DWNpcGun g in _guns) if (IsChaser(g)) chasers++;
            DWLog.Info("Pirate battery: armed with " + _guns.Count + " gun(s), " + chasers + " of them chasers"
                + (B(DWConfig.PirateGunsFire, true) ? "." : " - 'Let her shoot back' is off, so she wears them and never uses them."));
        }

        private static void MountStations(Transform her)
        {
            // Her hull's frame is the embark collider's parent, as for the port lids.
            Transform hull = her;
            foreach (BoatEmbarkCollider e in her.GetComponentsInChildren<BoatEmbarkCollider>(true))
                if (e != null && e.transform.parent != null) { hull = e.transform.parent; break; }
            float trim = F(DWConfig.PirateGunHeight, 0f);
            // The stations' keel and starboard axes are read along her bow, whichever way her hull's
            // own axes lie; only their origin is the hull's.
            string how, spanHow;
            Vector3 bow = DWRig.BowDirLocal(her, out how);
            Vector3 stbd = Vector3.Cross(Vector3.up, bow), origin = her.InverseTransformPoint(hull.position);
            int n = 0;
            for (int side = 0; side < 2; side++)
            {
                float sgn = side == 0 ? 1f : -1f;
                foreach (Vector3 st in Stations)
                {
                    Vector3 outward = her.TransformDirection(stbd * sgn);
                    _guns.Add(DWNpcGun.Mount(her, GunType.Falcon, SideOf(her, outward),
                        her.TransformPoint(origin + bow * st.x + Vector3.up * (st.y + trim) + stbd * (st.z * sgn)), outward, "DW_NpcFalcon_" + n++));
                }
            }

            // The chasers go at the ends of her hull, measured along her bow.
            float lo, hi;
            if (!DWNerveScan.VisibleHullSpan(her, out lo, out hi, out spanHow))
            {
                DWLog.Info("Pirate battery: no chasers - her hull's length could not be read (" + spanHow + ").");
                return;
            }
            Vector3 centre = her.InverseTransformPoint(hull.TransformPoint(new Vector3(0f, ChaserDeck + trim, 0f)));
            float along = Vector3.Dot(centre, bow);
            Vector3 bowWorld = her.TransformDirection(bow);
            _guns.Add(DWNpcGun.Mount(her, GunType.Chaser, DWNpcGun.Role.BowChaser,
                her.TransformPoint(centre + bow * (hi - ChaserInboard - along)), bowWorld, "DW_NpcChaser_bow"));
            _guns.Add(DWNpcGun.Mount(her, GunType.Smasher, DWNpcGun.Role.SternChaser,
                her.TransformPoint(centre + bow * (lo + ChaserInboard - along)), -bowWorld, "DW_NpcSmasher_stern"));
        }

        /// <summary>Her own cannon, the ones ShowXebecCannons wakes, each firing out of the side it
        /// stands on.</summary>
        private static void AdoptHerCannon(Transform her)
        {
            foreach (Transform t in her.GetComponentsInChildren<Transform>(true))
            {
                if (t == null || !t.gameObject.activeInHierarchy) continue;
                string n = t.name.ToLowerInvariant();
                bool cannon = (n.StartsWith("cannon") && !n.Contains("ball")) || n.StartsWith("carronade");
                // A part of a cannon already taken is not a second gun.
                if (!cannon || t.GetComponentInParent<DWNpcGun>() != null) continue;
                Vector3 outward = Vector3.Dot(t.position - her.position, her.right) >= 0f ? her.right : -her.right;
                _guns.Add(DWNpcGun.Adopt(her, t, n.StartsWith("carronade") ? GunType.Smasher : GunType.Falcon,
                    SideOf(her, outward), outward));
            }
        }

        private static DWNpcGun.Role SideOf(Transform her, Vector3 outward)
        {
            return Vector3.Dot(outward, her.right) >= 0f ? DWNpcGun.Role.Starboard : DWNpcGun.Role.Larboard;
        }

        private static bool IsChaser(DWNpcGun g)
        {
            return g.role == DWNpcGun.Role.BowChaser || g.role == DWNpcGun.Role.SternChaser;
        }

        /// <summary>Whether she means to fire at all: on sight, or while he owes her a reply.</summary>
        private static bool Willing()
        {
            return B(DWConfig.PirateShootsFirst, false) || _owed > 0;
        }

        internal static void Tick(Transform her, Transform target, PirateShip ship, Orders orders)
        {
            if (orders != _orders) { _orders = orders; DWLog.Info("Pirate battery: her guns' orders - " + orders + "."); }
            LastTarget = DWGunSaves.BoatRootOf(target);
            if (her == null || LastTarget == null || _guns.Count == 0) return;
            try
            {
                float now = Time.time;
                if (_owed > 0 && now - _lastShot > GrudgeLapse)
                {
                    _owed = 0;
                    DWLog.Info("Pirate battery: you have left her alone " + GrudgeLapse.ToString("0") + " s - her grudge lapses.");
                }
                Vector3 mark = AimPoint(LastTarget);
                float range = Vector3.Distance(her.position, mark);
                if (orders == Orders.Silent || !B(DWConfig.PirateGunsFire, true) || now < _replyAt
                    || range > F(DWConfig.PirateGunRange, 300f))
                {
                    Stand();
                    return;
                }
                bool pointBlank = range < PointBlank;
                if (Willing())
                {
                    Rigidbody body = target.GetComponentInParent<Rigidbody>();
                    bool running = !pointBlank && body != null && body.velocity.magnitude >= RiggingSpeed;
                    if (orders == Orders.Free && !pointBlank)
                    {
                        Broadside(her, DWNpcGun.Role.Starboard, mark, range, running, now);
                        Broadside(her, DWNpcGun.Role.Larboard, mark, range, running, now);
                    }
                    foreach (DWNpcGun g in _guns)
                    {
                        if (g == null || g.orderedAt >= 0f || g.readyAt > now) continue;
                        if (!IsChaser(g) && !(pointBlank && orders == Orders.Free)) continue;
                        if (Bears(her, g, mark)) Order(g, running, now, false);
                    }
                }
                foreach (DWNpcGun g in _guns)
                {
                    if (g == null || g.orderedAt < 0f) continue;
                    // Running, she uses her chase guns only.
                    if (orders == Orders.ChasersOnly && !IsChaser(g)) { g.orderedAt = -1f; continue; }
                    Lay(her, g, mark, now);
                }
            }
            catch (Exception e)
            {
                if (Time.time >= _nextWarn) { _nextWarn = Time.time + 10f; DWLog.Warn("Pirate battery: " + e.Message); }
            }
        }

        /// <summary>Every standing order to fire is withdrawn.</summary>
        private static void Stand()
        {
            foreach (DWNpcGun g in _guns) if (g != null) g.orderedAt = -1f;
            _bearSince[0] = -1f; _bearSince[1] = -1f;
        }

        /// <summary>Whether the gun can train on the mark: within its arc of its rest line.</summary>
        private static bool Bears(Transform her, DWNpcGun g, Vector3 mark)
        {
            Vector3 rest = her.TransformDirection(g.rest); rest.y = 0f;
            Vector3 to = mark - g.muzzle.position; to.y = 0f;
            float arc = g.role == DWNpcGun.Role.BowChaser ? F(DWConfig.BowChaserArc, 50f)
                : g.role == DWNpcGun.Role.SternChaser ? F(DWConfig.SternChaserArc, 50f)
                : F(DWConfig.BroadsideBearsWithin, 20f);
            return Vector3.Angle(rest, to) <= arc;
        }

        private static void Order(DWNpcGun g, bool running, float now, bool broadside)
        {
            g.orderedAt = now;
            g.broadside = broadside;
            int percent = DWConfig.PirateRiggingShotPercent != null ? DWConfig.PirateRiggingShotPercent.Value : 40;
            g.rigging = running && UnityEngine.Random.value * 100f < percent;
        }

        /// <summary>
        /// A side fires together once every loaded gun of it bears, or, when some bear and the rest
        /// have not come round within her patience, with those that bear. Then the side reloads.
        /// </summary>
        private static void Broadside(Transform her, DWNpcGun.Role side, Vector3 mark, float range, bool running, float now)
        {
            int s = (int)side;
            if (now < _sideReadyAt[s]) return;
            int loaded = 0, bear = 0;
            foreach (DWNpcGun g in _guns)
            {
                if (g == null || g.role != side || g.orderedAt >= 0f || g.readyAt > now) continue;
                loaded++;
                if (Bears(her, g, mark)) bear++;
            }
            if (bear == 0) { _bearSince[s] = -1f; return; }
            if (_bearSince[s] < 0f) _bearSince[s] = now;
            if (bear < loaded && now - _bearSince[s] < F(DWConfig.BroadsidePatience, 8f)) return;
            foreach (DWNpcGun g in _guns)
            {
                if (g == null || g.role != side || g.orderedAt >= 0f || g.readyAt > now) continue;
                if (Bears(her, g, mark)) Order(g, running, now, true);
            }
            _sideReadyAt[s] = now + F(DWConfig.PirateBroadsideReload, 60f) * UnityEngine.Random.Range(0.8f, 1.2f);
            _bearSince[s] = -1f;
            _pay[s] = true;
            DWLog.Info("Pirate battery: her " + (side == DWNpcGun.Role.Starboard ? "starboard" : "larboard") + " broadside - "
                + bear + " of " + loaded + " gun(s) bear at " + range.ToString("0") + " m.");
        }

        /// <summary>
        /// Lays an ordered gun for the range on a level deck, then fires when her roll brings the
        /// bore within tolerance of that lay. A gun whose moment does not come within her patience
        /// is held rather than fired into the sea; it stays loaded.
        /// </summary>
        private static void Lay(Transform her, DWNpcGun g, Vector3 mark, float now)
        {
            Vector3 from = g.muzzle.position;
            Vector3 aim = g.rigging ? mark + Vector3.up * F(DWConfig.PirateRiggingMarkHeight, 9f) : mark;
            Vector3 flat = aim - from; flat.y = 0f;
            float dx = flat.magnitude;
            if (dx < 1f) { g.orderedAt = -1f; return; }
            flat /= dx;
            // The low solution of the ball's arc for the speed it leaves her gun at.
            float v = F(DWConfig.CannonBallSpeed, 200f) * GunSpecs.Of(g.type).speedMult;
            float gr = -Physics.gravity.y;
            float disc = v * v * v * v - gr * (gr * dx * dx + 2f * (aim.y - from.y) * v * v);
            if (disc < 0f) { g.orderedAt = -1f; return; }      // beyond her reach
            float lay = Mathf.Atan2(v * v - Mathf.Sqrt(disc), gr * dx) * Mathf.Rad2Deg;
            Vector3 want = Quaternion.AngleAxis(-lay, Vector3.Cross(Vector3.up, flat)) * flat;
            // The crew lays her as if her deck were level; her heel and pitch carry the bore off it.
            Vector3 bore = her.rotation * Quaternion.Inverse(Quaternion.Euler(0f, her.eulerAngles.y, 0f)) * want;
            float off = Mathf.Asin(Mathf.Clamp(bore.y, -1f, 1f)) * Mathf.Rad2Deg - lay;
            if (Mathf.Abs(off) > F(DWConfig.FireOnRollTolerance, 1.5f))
            {
                if (now - g.orderedAt > F(DWConfig.FireOnRollPatience, 5f))
                {
                    g.orderedAt = -1f;
                    DWLog.Info("Pirate battery: " + g.name + " held - her roll kept the bore " + off.ToString("+0.0;-0.0;0.0")
                        + " deg off the lay.");
                }
                return;
            }

            g.Fire(her, bore);
            g.orderedAt = -1f;
            int s = (int)g.role;
            g.readyAt = g.broadside ? _sideReadyAt[s]
                : now + F(DWConfig.PirateGunReload, 30f) * UnityEngine.Random.Range(0.9f, 1.2f);
            DWLog.Info("Pirate battery: " + g.name + " fires at " + Vector3.Distance(from, aim).ToString("0") + " m, laid on your "
                + (g.rigging ? "rigging" : "hull") + " (" + off.ToString("+0.0;-0.0;0.0") + " deg off the lay on her roll).");
            if (g.broadside && _pay[s])
            {
                _pay[s] = false;
                if (_owed > 0)
                {
                    _owed--;
                    DWLog.Info("Pirate battery: that broadside pays off a reply - " + _owed + " still owed.");
                }
            }
            DWHullProbe.Tick(her);
        }

        /// <summary>
        /// Before the grapples fly: while she is armed, free to fire and means to, and a loaded gun
        /// of the side that faces him has yet to fire, she holds her station - at most for the
        /// configured time, counted from the first ask of this hold.
        /// </summary>
        internal static bool HoldForBroadside(Transform her, Transform hull)
        {
            float most = F(DWConfig.BroadsideBeforeBoarding, 20f);
            if (most <= 0f || her == null || hull == null || _guns.Count == 0 || _orders != Orders.Free
                || !B(DWConfig.PirateGunsFire, true) || !Willing()) return false;
            float now = Time.time;
            // Asked again after a gap, it is a new hold.
            if (now - _lastHoldAsk > 1f) { _holdSince = now; _holdSaid = false; }
            _lastHoldAsk = now;
            if (now - _holdSince > most) return false;
            DWNpcGun.Role side = SideOf(her, hull.position - her.position);
            foreach (DWNpcGun g in _guns)
            {
                if (g == null || g.role != side || g.readyAt > now) continue;
                if (!_holdSaid)
                {
                    _holdSaid = true;
                    DWLog.Info("Pirate battery: she holds her station to fire her " + (side == DWNpcGun.Role.Starboard ? "starboard" : "larboard")
                        + " side before the grapples fly (at most " + most.ToString("0") + " s).");
                }
                return true;
            }
            return false;
        }
    }
}
