/*
 * Flies one fired ball. Each frame it casts a ray ahead of its Rigidbody over a little more than
 * the distance it will cover, so a fast ball cannot pass through a hull between ticks. A struck
 * collider pins the ball where it hit. The hit is then sent to damage, sound, splinters, rigging
 * and the pirate's nerve, depending on whose ship it was, while canvas sheets are logged and flown
 * through. With no hit, small shot splashes once below height zero; a solid ball that drops under
 * the sampled sea either skips or splashes and is destroyed. Balls named with the DW_NpcShot
 * prefix also log near misses and fall of shot and feed the gunnery score once. DWGunKind bundles
 * a gun type's firing settings and has a swivel preset.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace DangerousWaters
{
    public class DWCannonBall : MonoBehaviour
    {
        /// <summary>
        /// The firing boat. Hits on its children count as own-ship hits and are ignored within 6 m
        /// of the launch point; when it is null, both checks are off.
        /// </summary>
        public Transform ownBoat = null;
        private Rigidbody _rb;
        /// <summary>
        /// Seconds since spawn. Past 12 s the ball is destroyed whatever its state, including when
        /// stuck.
        /// </summary>
        private float _life = 0f;
        /// <summary>
        /// Set once a collider is struck; after that Update only ages the ball until it is
        /// destroyed.
        /// </summary>
        private bool _stuck = false;
        /// <summary>
        /// Launch position, used only for the 6 m muzzle exclusion.
        /// </summary>
        private Vector3 _startPos;
        /// <summary>
        /// Last position found above the water line. CrossingPoint bisects between it and the
        /// current position.
        /// </summary>
        private Vector3 _prev;
        /// <summary>
        /// Stores the muzzle in the firing ship's local space, so FiredFrom follows the ship as it
        /// moves; with no ship root it keeps the world point. The ship is resolved from ownBoat at
        /// the moment of the call.
        /// </summary>
        internal void MarkFiredFrom(Vector3 scenePos)
        {
            _firedShip = DWGunSaves.BoatRootOf(ownBoat);
            _firedLocal = _firedShip != null
                ? _firedShip.InverseTransformPoint(scenePos) : scenePos;
        }
        /// <summary>
        /// Converted back to world space on each read, so ranges measured later use where that
        /// muzzle point is now, not where it was at firing.
        /// </summary>
        public Vector3 FiredFrom
        {
            get
            {
                return _firedShip != null
                    ? _firedShip.TransformPoint(_firedLocal) : _firedLocal;
            }
        }
        /// <summary>
        /// 0.75 or more makes the ball solid shot (see SolidShot), which can skip and is kept
        /// visible; smaller values splash at height zero.
        /// </summary>
        public float gunSize = 1f;
        public float shotKg = 1.8f;
        /// <summary>
        /// Consulted only for small shot: false gives a dimple instead of a full splash and its
        /// sound.
        /// </summary>
        internal bool drawsSplash = true;
        /// <summary>
        /// One sampler shared by every ball.
        /// </summary>
        private static readonly OceanSampler _ocean = new OceanSampler();
        /// <summary>
        /// Frame number of the cached sea height in _seaHere; -1 forces the first sample.
        /// </summary>
        private int _seaFrame = -1;
        private float _seaHere;
        public int volleyId;
        private Transform _firedShip = null;
        private Vector3 _firedLocal;
        /// <summary>
        /// Skips made so far, compared against the skip limit and written into the logs.
        /// </summary>
        private int _bounces;
        /// <summary>
        /// Defaults used when the matching config entry is null: degrees of grazing angle, metres
        /// per second, and the number of skips.
        /// </summary>
        private const float MaxSkipAngle = 9f;
        private const float MinSkipSpeed = 25f;
        private const int MaxSkips = 3;
        /// <summary>
        /// Buffer reused by all balls; each Update sorts and reads only the first n entries it just
        /// filled.
        /// </summary>
        private static readonly RaycastHit[] _hits = new RaycastHit[24];
        /// <summary>
        /// RaycastNonAlloc does not return hits in distance order, so they are sorted nearest first
        /// before the stopping collider is chosen.
        /// </summary>
        private sealed class ByDistance : IComparer<RaycastHit>
        {
            internal static readonly ByDistance Instance = new ByDistance();
            public int Compare(RaycastHit a, RaycastHit b)
            {
                return a.distance.CompareTo(b.distance);
            }
        }

        /// <summary>
        /// The default gunSize of 1 counts as solid.
        /// </summary>
        private bool SolidShot { get { return gunSize >= 0.75f; } }

        /// <summary>
        /// Samples the sea once per frame, keyed on Time.frameCount; later calls in the same frame
        /// return the cached height whatever point they pass. If the sampler has no height, 0 is
        /// used.
        /// </summary>
        private float SeaAt(Vector3 p)
        {
            if (_seaFrame == Time.frameCount) return _seaHere;
            _seaFrame = Time.frameCount;
            if (!_ocean.TryGetHeight(p, out _seaHere)) _seaHere = 0f;
            return _seaHere;
        }

        private bool _npc;
        private bool _scored;
        /// <summary>
        /// Range from muzzle to aim point at launch. It stays -1 unless an enemy solid ball had a
        /// target then, and Score ignores the ball while it is -1.
        /// </summary>
        private float _firedRange = -1f;
        /// <summary>
        /// Scale at spawn, the lower bound KeepSeen never goes under.
        /// </summary>
        private float _trueScale = 0.08f;
        /// <summary>
        /// Example: at 100 m from the camera the wanted scale is 0.35; at 20 m it is 0.07, below
        /// the default 0.08, so the true size is kept.
        /// </summary>
        private const float SeenPerMetre = 0.0035f;

        // The whine of a near miss.
        private int _howl = -1;
        private bool _whizzed;
        /// <summary>
        /// Metres: a predicted pass farther than this from the camera makes no sound.
        /// </summary>
        private const float WhizzRadius = 30f;

        private bool _passLogged;
        // What one frame's flight covered.
        private float _frameTravel;
        /// <summary>
        /// NaN until the first frame is measured, so passing the mark can only be detected from the
        /// second frame on.
        /// </summary>
        private float _lastAlong = float.NaN;
        private bool _fallLogged;
        /// <summary>
        /// Instance IDs of canvas colliders already handled. The ray reaches 10% beyond this
        /// frame's travel, so one sheet can appear in two consecutive frames; this set keeps it to
        /// one effect.
        /// </summary>
        private HashSet<int> _sheetsPassed;

        /// <summary>
        /// Runs before the first Update. For an enemy solid ball it records the range from
        /// FiredFrom to the battery's current aim point, which Score later reports against.
        /// </summary>
        private void Start()
        {
            _rb = GetComponent<Rigidbody>();
            _startPos = transform.position;
            _prev = transform.position;
            _npc = name != null && name.StartsWith("DW_NpcShot");
            // Only x is read; KeepSeen rewrites all three axes to one value.
            _trueScale = transform.localScale.x;
            if (_npc && SolidShot)
            {
                try
                {
                    Transform target = DWPirateBattery.LastTarget;
                    if (target != null) _firedRange = Vector3.Distance(FiredFrom, DWPirateBattery.AimPoint(target));
                }
                catch { }
            }
        }

        private void Update()
        {
            _life += Time.deltaTime;
            // Destroying here runs OnDestroy, which scores a miss for any enemy ball not already
            // scored.
            if (_life > 12f) { Destroy(gameObject); return; }
            if (_stuck || _rb == null) return;
            // Distance covered this frame. Example: 300 m/s at 60 fps gives 5 m, so the ray below
            // reaches 5.5 m.
            float frame = _rb.velocity.magnitude * Time.deltaTime;
            // Below 1 mm nothing is cast; this also avoids normalizing a zero velocity.
            if (frame < 0.001f) return;
            // The faster the shot, the further it goes between two ticks.
            Vector3 dir = _rb.velocity.normalized;
            PassingTheMark(dir);
            NearMiss();
            // Keep a solid ball visible over its whole flight, scaled with its
            // distance from the camera.
            KeepSeen();
            float step = frame * 1.1f;
            _frameTravel = frame;
            // Enemy balls and the player's balls use different layer masks, and trigger colliders
            // are never reported.
            int n = Physics.RaycastNonAlloc(transform.position, dir, _hits, step,
                _npc ? DWShotPath.NpcShotMask : DWShotPath.ShotMask,
                QueryTriggerInteraction.Ignore);
            RaycastHit first = new RaycastHit();
            bool got = false;
            if (n > 0)
            {
                Array.Sort(_hits, 0, n, ByDistance.Instance);
                // Within 6 m of the launch point, so a ball leaving the muzzle does not strike the
                // ship that fired it.
                bool nearMuzzle = ownBoat != null && Vector3.Distance(transform.position, _startPos) < 6f;
                for (int k = 0; k < n; k++)
                {
                    RaycastHit h = _hits[k];
                    if (h.collider == null) continue;
                    // Near the muzzle the firing ship (and, for her shot, the water) is ignored.
                    if (nearMuzzle && (h.collider.transform.IsChildOf(ownBoat)
                        || (_npc && h.collider.gameObject.layer == 12))) continue;
                    // A canvas sheet is passed through instead of stopping the ball;
                    // other colliders end the flight.
                    if (IsCanvasSheet(h.collider)) { ThroughCanvas(h, dir); continue; }
                    // After sorting, the first hit left is the nearest collider that is neither
                    // canvas nor excluded at the muzzle.
                    first = h;
                    got = true;
                    break;
                }
            }

            if (got)
            {
                // Measured before the ball is moved and reparented, from the muzzle's current
                // world position.
                float hitDist = Vector3.Distance(FiredFrom, first.point);
                _stuck = true;
                transform.position = first.point;
                // Stop the ball where it struck.
                _rb.isKinematic = true;
                _rb.velocity = Vector3.zero;
                // worldPositionStays keeps the ball at the strike point while it rides with the
                // struck object from now on.
                transform.SetParent(first.collider.transform, true);
                bool hitOwn = ownBoat != null && first.collider.transform.IsChildOf(ownBoat);
                PirateShip hitPirate = first.collider.GetComponentInParent<PirateShip>();
                bool hitPirateB = hitPirate != null;
                string hitName = first.collider.gameObject.name;
                // Her ball counts against you when it strikes the water, your boat,
                // or a body close to your mark.
                bool your = false;
                // Only an enemy ball that hit neither its own ship nor a PirateShip is tested
                // against the player.
                if (_npc && !hitOwn && !hitPirateB)
                {
                    try
                    {
                        Transform yours = GameState.currentBoat != null ? DWGunSaves.BoatRootOf(GameState.currentBoat) : null;
                        your = first.collider.gameObject.layer == 12
                            || (yours != null && first.collider.transform.IsChildOf(yours));
                        if (!your && DWPirateBattery.LastTarget != null)
                        {
                            Vector3 mark = DWPirateBattery.AimPoint(DWPirateBattery.LastTarget);
                            float off = Vector3.Distance(first.point, mark);
                            // A body within 20 m of the mark counts only if it has a Rigidbody;
                            // any other strike is logged with its hierarchy path to show what was
                            // hit.
                            if (off < 20f && first.collider.attachedRigidbody != null) your = true;
                            else DWLog.Info("Her ball's untagged strike: '" + PathOf(first.collider.transform)
                                + "' L" + first.collider.gameObject.layer
                                + ", " + off.ToString("F0") + "m from your mark, rigidbody "
                                + (first.collider.attachedRigidbody != null
                                    ? first.collider.attachedRigidbody.name : "none")
                                + ", your root " + (yours != null ? yours.name : "null") + ".");
                        }
                    }
                    catch { }
                }
                DWLog.Info("Cannonball HIT '" + hitName + "'" + (hitOwn ? " (YOUR OWN SHIP!)" : hitPirateB ? " (THE PIRATE!)" : (your ? " (YOUR SHIP - HER BALL)" : "")));
                // A strike on the player's ship scores a hit, then applies damage at the strike
                // point with the shot's weight.
                if (your)
                {
                    Score(true);
                    DWDamageProbe.Hit(first.point, first.collider, shotKg, hitDist);
                    DWDamage.Hit(first.point, first.collider, shotKg, dir);
                }
                // Strike sound, splinters and rigging damage apply only to ship hits; any other
                // object gets only the log line and the notice.
                if (hitOwn || hitPirateB || your)
                {
                    // StrikeOnHer scales the strike sound for hits on the pirate; every other ship
                    // hit uses 1.
                    GunSound.Strike(first.point, shotKg, hitPirateB && DWConfig.StrikeOnHer != null ? DWConfig.StrikeOnHer.Value : 1f);
                    GunBlast.Splinters(first.point, dir, shotKg, first.collider != null ? first.collider.transform : null);
                    // A shot into the rigging damages the rigging of either ship.
                    if (first.collider != null &&
                        DWNerveScan.IsRigging(first.collider.gameObject.name))
                    {
                        bool hitYours = OnPlayersShip(first.collider.transform);
                        if (hitYours || hitPirateB)
                            DWRigging.RiggingHit(first.collider.transform, first.point, hitYours, null);
                    }
                }
                // Order of precedence: own ship, then the pirate, then the player's ship hit by
                // her ball, then the struck object's name.
                DWNotify.Show(hitOwn ? "You hit your own ship!" : hitPirateB ? "A HIT on the pirate!" : your ? "YOU ARE HIT!" : ("HIT!\n" + DWNotify.Fit(hitName)), 4f);
                // Nerve counts only when the firing boat's root is the same as the root of the
                // boat the player is on.
                if (hitPirateB && !hitOwn)
                {
                    DWLog.Info("That one went home.");
                    // Only shot fired from the boat you are on counts against her nerve.
                    try
                    {
                        Transform ours = DWGunSaves.BoatRootOf(ownBoat);
                        Transform theirs = GameState.currentBoat != null ? DWGunSaves.BoatRootOf(GameState.currentBoat) : null;
                        if (ours != null && theirs != null && ours == theirs)
                            DWPirateNerve.OnHit(this, hitPirate, hitDist, dir, hitName,
                                first.collider.transform, false);
                    }
                    catch (Exception e)
                    {
                        DWLog.Warn("Pirate nerve: hit not counted - " + e.Message);
                    }
                }
            }
            else
            {
                // Small shot ends at height zero without sampling the sea and cannot skip; it
                // splashes at 0.1 m and is destroyed.
                if (!SolidShot)
                {
                    if (transform.position.y >= 0f) { _prev = transform.position; return; }
                    Vector3 whereG = transform.position; whereG.y = 0.1f;
                    if (drawsSplash) { GunBlast.Splash(whereG, gunSize, shotKg);
                        GunSound.Splash(whereG, false); }
                    else GunBlast.Dimple(whereG);
                    Destroy(gameObject); return;
                }
                // A solid ball may skip across the sea instead of plunging the
                // instant it crosses the surface.
                if (transform.position.y > MinSkipSpeed) { _prev = transform.position; return; }
                float sea = SeaAt(transform.position);
                // Still above the sampled surface, so the ball flies on.
                if (transform.position.y >= sea) { _prev = transform.position; return; }
                // Refines the crossing between last frame and this one and updates sea to the
                // height found there.
                Vector3 where = CrossingPoint(_prev, transform.position, ref sea);
                // Logged at the first meeting with the water only, so skips that follow do not log
                // again.
                FallOfShot(where);
                // True means the ball was sent back up and keeps flying.
                if (TrySkip(where, sea)) return;
                GunBlast.Splash(where + Vector3.up * 0.1f, gunSize, shotKg);
                GunSound.Splash(where, GunBlast.IsHeavyShot(shotKg));
                DWLog.Info("Cannonball plunged into the sea after " + _bounces + " skip(s).");
                // OnDestroy then scores a miss if this ball was not already scored.
                Destroy(gameObject);
            }
        }

        // Skips the ball off the sea when ricochets are on, it is fast enough,
        // has skips left and meets the surface at a shallow enough angle.
        private bool TrySkip(Vector3 where, float sea)
        {
            // A null config entry leaves ricochets on.
            if (DWConfig.Ricochet != null && !DWConfig.Ricochet.Value) return false;
            int maxSkips = DWConfig.RicochetMaxSkips != null ? DWConfig.RicochetMaxSkips.Value : MaxSkips;
            if (_bounces >= maxSkips) return false;
            Vector3 v = _rb.velocity;
            if (v.magnitude < MinSkipSpeed) return false;
            Vector3 normal = SurfaceNormal(where);
            float maxAngle = DWConfig.RicochetMaxAngle != null ? DWConfig.RicochetMaxAngle.Value : MaxSkipAngle;
            // Grazing angle above the surface. Example on a flat sea: falling 5 degrees below
            // horizontal, -v is 85 degrees from up, so the angle is 5, within 9, and it skips; at
            // 15 degrees it plunges.
            float angle = 90f - Vector3.Angle(-v.normalized, normal);
            if (angle > maxAngle) return false;
            Vector3 bounced = Vector3.Reflect(v, normal);
            Vector3 rise = Vector3.Project(bounced, normal);
            Vector3 flat = bounced - rise;
            float kept = DWConfig.RicochetSpeedKept != null ? DWConfig.RicochetSpeedKept.Value : 0.8f;
            // The part along the surface keeps the kept fraction and the rebound keeps only 0.375
            // of that. Example with 0.8: 100 m/s across becomes 80, and a reflected rise of 8.75
            // becomes 2.6.
            _rb.velocity = flat * kept + rise * (kept * 0.375f);
            // Lifted 0.25 m off the surface so next frame does not start under it and plunge at
            // once.
            transform.position = where + normal * 0.25f;
            _bounces++;
            // Only the first skip throws a splash and its sound; every skip leaves a rooster tail.
            if (_bounces == 1)
            {
                GunBlast.Splash(where + Vector3.up * 0.1f, gunSize, shotKg);
                GunBlast.SplashGraze(where, _rb.velocity, shotKg);
                GunSound.Splash(where, GunBlast.IsHeavyShot(shotKg), 0.7f);
            }
            GunBlast.RoosterTail(where, _rb.velocity, gunSize);
            DWLog.Info("Ball SKIPPED off the sea at " + angle.ToString("0.0") + " degrees (skip "
                + _bounces + " of " + maxSkips + ").");
            return true;
        }

        // The sea's upward normal at a point, from two nearby height samples.
        private Vector3 SurfaceNormal(Vector3 at)
        {
            // Finite difference over 1.5 m along x and z. On a flat sea the cross product is (0,
            // 2.25, 0), straight up. If either side sample fails, straight up is returned.
            float heightX, heightZ;
            // Samples the height at the point itself, falling back to the height SeaAt cached
            // this frame.
            float heightHere;
            if (!_ocean.TryGetHeight(at, out heightHere)) heightHere = _seaHere;
            if (!_ocean.TryGetHeight(at + new Vector3(1.5f, 0f, 0f), out heightX)) return Vector3.up;
            if (!_ocean.TryGetHeight(at + new Vector3(0f, 0f, 1.5f), out heightZ)) return Vector3.up;
            Vector3 alongX = new Vector3(1.5f, heightX - heightHere, 0f);
            Vector3 alongZ = new Vector3(0f, heightZ - heightHere, 1.5f);
            Vector3 normal = Vector3.Cross(alongZ, alongX).normalized;
            // Flipped if needed, so the normal always points up.
            return normal.y < 0f ? -normal : normal;
        }

        // The ball's first mark on the sea, from its previous frame to this one.
        private Vector3 CrossingPoint(Vector3 above, Vector3 below, ref float seaAt)
        {
            // Three bisection steps shrink the span to an eighth. Example: a 5 m frame is narrowed
            // to within about 0.6 m. The lower end is returned, set to the sea height last
            // sampled.
            Vector3 a = above, b = below;
            float sea = seaAt;
            for (int i = 0; i < 3; i++)
            {
                Vector3 mid = (a + b) * 0.5f;
                // A failed sample falls back to the height passed in.
                if (!_ocean.TryGetHeight(mid, out sea)) sea = seaAt;
                if (mid.y > sea) a = mid; else b = mid;
            }
            seaAt = sea;
            Vector3 p = b; p.y = sea;
            return p;
        }

        // Did this round pass through a sheet of canvas? By the collider's name.
        private static bool IsCanvasSheet(Collider c)
        {
            // Canvas is recognised only by "wind shadow" anywhere in the collider's name, ignoring
            // case.
            return c != null && c.gameObject.name.IndexOf("wind shadow", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Is this collider on the boat the player is aboard?
        private static bool OnPlayersShip(Transform t)
        {
            // Any exception, or no current boat, counts as not on the player's ship.
            try
            {
                if (t == null || GameState.currentBoat == null) return false;
                Transform theirs = DWGunSaves.BoatRootOf(GameState.currentBoat);
                return theirs != null && t.IsChildOf(theirs);
            }
            catch { return false; }
        }

        // A collider found among the rays and NOT stopping this round, because
        // it is canvas.
        private void ThroughCanvas(RaycastHit h, Vector3 travel)
        {
            // Each sheet takes effect once per ball, however many frames the ray meets it.
            if (_sheetsPassed == null) _sheetsPassed = new HashSet<int>();
            int id = h.collider.GetInstanceID();
            if (_sheetsPassed.Contains(id)) return;
            _sheetsPassed.Add(id);
            // The parent, when there is one, names the sheet in the log and is searched first for
            // the Sail component.
            Transform box = h.collider.transform.parent != null ? h.collider.transform.parent : h.collider.transform;
            string nm = box.name;
            bool own = ownBoat != null && h.collider.transform.IsChildOf(ownBoat);
            PirateShip hitP = h.collider.GetComponentInParent<PirateShip>();
            bool pirate = (hitP != null);
            DWLog.Info("Cannonball THROUGH the canvas of '" + nm + "'"
                + (own ? " (YOUR OWN SHIP!)" : pirate ? " (THE PIRATE!)" : "") + " - she flies on.");
            bool yours = OnPlayersShip(h.collider.transform);
            // Rigging damage applies only on the player's ship or the pirate.
            if ((yours || pirate))
            {
                Sail s = box.GetComponent<Sail>();
                if (s == null) s = h.collider.GetComponentInParent<Sail>();
                DWRigging.RiggingHit(h.collider.transform, h.point, yours, s);
            }
            if (pirate && !own) DWNotify.Show("Through her canvas!", 3f);
            // From here on the same nerve rule as a solid hit applies, with the canvas flag set.
            if (!pirate || own) return;
            try
            {
                Transform ours = DWGunSaves.BoatRootOf(ownBoat);
                Transform theirs = GameState.currentBoat != null ? DWGunSaves.BoatRootOf(GameState.currentBoat) : null;
                if (ours != null && theirs != null && ours == theirs)
                    DWPirateNerve.OnHit(this, hitP, Vector3.Distance(FiredFrom, h.point),
                        travel, nm, h.collider.transform, true);
            }
            catch (Exception e)
            {
                DWLog.Warn("Pirate nerve: canvas hit not counted - " + e.Message);
            }
        }

        // Logs where her ball first met the water against the range line to
        // your mark: `short` or `over`, and how far left or right of the line.
        private void FallOfShot(Vector3 fell)
        {
            // Set before the try, so a failure inside still stops any further attempt for this
            // ball.
            if (_fallLogged) return;
            _fallLogged = true;
            try
            {
                if (!(name != null && name.StartsWith("DW_NpcShot"))) return;
                Transform target = DWPirateBattery.LastTarget;
                if (target == null) return;
                Vector3 muzzle = FiredFrom;
                Vector3 mark = DWPirateBattery.AimPoint(target);
                // All measured flat. down is the distance along the muzzle-to-mark line and cross
                // is the sideways offset, positive to the right. Example: mark at 400 m and the
                // ball falls 380 m down the line, so over is 20, logged as 20m SHORT.
                Vector3 range = mark - muzzle; range.y = 0f;
                float rangeLen = range.magnitude;
                // Under 1 m of range the line has no usable direction, so nothing is logged.
                if (rangeLen < 1f) return;
                range /= rangeLen;
                Vector3 rel = fell - muzzle; rel.y = 0f;
                float down = Vector3.Dot(rel, range);
                float cross = Vector3.Dot(rel, Vector3.Cross(Vector3.up, range));
                float over = rangeLen - down;
                DWLog.Info("Fall of shot: her ball first met the water "
                    + (over >= 0f ? over.ToString("F0") + "m SHORT of" : (-over).ToString("F0") + "m OVER")
                    + " your ship's mark, " + Mathf.Abs(cross).ToString("F0") + "m "
                    + (cross >= 0f ? "right" : "left") + " of the line, at "
                    + rangeLen.ToString("F0") + "m range (skip " + _bounces
                    + ")" + " [muzzle " + muzzle.ToString("F0") + ", fell " + fell.ToString("F0")
                    + ", mark " + mark.ToString("F0") + ", root y " + target.position.y.ToString("F1")
                    + ", flew " + Vector3.Distance(muzzle, fell).ToString("F0") + "m]" + ".");
            }
            catch { }
        }

        // Where a collider actually is, as  Deck/DW_NpcSwivel_0, up to twelve parents.
        private static string PathOf(Transform t)
        {
            string s = t.name;
            int n = 0;
            // n++ is checked before each step, so at most twelve ancestors are added.
            while (t.parent != null && n++ < 12) { t = t.parent; s = t.name + "/" + s; }
            return s;
        }

        // Logs how far her ball passed above or below and beside your mark.
        private void PassingTheMark(Vector3 travel)
        {
            // along is the mark's offset projected on the flight direction. It is positive while
            // the mark is ahead, so a change from positive to zero or less marks the frame the
            // ball passes it. perp is the mark's offset from the ball at right angles to the
            // flight. A positive height means the ball is above the mark, and a positive sideways
            // offset means the mark is to the ball's right, so the ball passed LEFT.
            if (_passLogged || name == null || !name.StartsWith("DW_NpcShot")) return;
            try
            {
                Transform target = DWPirateBattery.LastTarget;
                if (target == null) return;
                Vector3 mark = DWPirateBattery.AimPoint(target);
                Vector3 rel = mark - transform.position;
                float along = Vector3.Dot(rel, travel);
                if (!float.IsNaN(_lastAlong) && _lastAlong > 0f && along <= 0f)
                {
                    _passLogged = true;
                    Vector3 perp = rel - travel * along;
                    Vector3 right = Vector3.Cross(Vector3.up, travel).normalized;
                    float sideways = Vector3.Dot(perp, right);
                    float height = -perp.y;
                    DWLog.Info("Miss: her ball passed the mark " + Mathf.Abs(height).ToString("F1")
                        + "m " + (height >= 0f ? "HIGH" : "LOW") + " and "
                        + Mathf.Abs(sideways).ToString("F1") + "m " + (sideways >= 0f ? "LEFT" : "RIGHT")
                        + " of it, " + Vector3.Distance(FiredFrom, transform.position).ToString("F0")
                        + "m from her muzzle (mark y " + mark.y.ToString("F1")
                        + ", ball y " + transform.position.y.ToString("F1")
                        + "; ray this frame " + _frameTravel.ToString("F2") + "m, dt "
                        + (Time.deltaTime * 1000f).ToString("F0") + "ms, "
                        + (_rb != null ? "interpolation " + _rb.interpolation : "no body") + ").");
                }
                // Updated every frame until the pass is logged.
                _lastAlong = along;
            }
            catch { }
        }

        // The whine of one of her balls that passes close to your head, once per ball.
        private void NearMiss()
        {
            // vv under 400 means a speed under 20 m/s, which is ignored.
            if (_whizzed || !_npc || _rb == null) return;
            Camera cam = Camera.main;
            if (cam == null) return;
            Vector3 v = _rb.velocity;
            float vv = v.sqrMagnitude;
            if (vv < 400f) return;
            Vector3 playerPos = cam.transform.position;
            Vector3 rel = playerPos - transform.position;
            // along is the time in seconds to the closest approach on a straight line. Example: at
            // 200 m/s with the camera 300 m ahead it is 1.5 s.
            float along = Vector3.Dot(rel, v) / vv;
            if (along < 0f) return;
            // Each round whines on its own.
            if (_howl < 0) _howl = UnityEngine.Random.Range(0, GunSound.Howls.Length);
            // Too early for this howl's lead time; the ball is checked again next frame without
            // being flagged.
            if (along > GunSound.HowlLeads[_howl]) return;
            // Predicted position at that time, with gravity drop added.
            Vector3 ball = transform.position + v * along + Physics.gravity * (0.5f * along * along);
            float miss = Vector3.Distance(ball, playerPos);
            // Once within the lead time, the ball is flagged either way, so each ball can whine at
            // most once.
            if (miss > WhizzRadius) { _whizzed = true; return; }
            _whizzed = true;
            GunSound.Whizz(_howl, ball, miss);
            DWLog.Info("Near miss: her ball will pass " + miss.ToString("F1") + "m from your head in "
                + along.ToString("F2") + "s - it howls (" + GunSound.Howls[_howl] + ").");
        }

        private void KeepSeen()
        {
            // Only solid shot is rescaled, so it stays visible at long range.
            if (!SolidShot) return;
            Camera cam = Camera.main;
            if (cam == null) return;
            float d = Vector3.Distance(cam.transform.position, transform.position);
            float want = Mathf.Max(_trueScale, d * SeenPerMetre);
            transform.localScale = Vector3.one * want;
        }

        // Score her solid ball once, hit or miss, against the range it was fired at.
        private void Score(bool hit)
        {
            // Counts once, and only for enemy balls that had a firing range recorded in Start.
            if (_scored || !_npc || _firedRange < 0f) return;
            _scored = true;
            DWGunneryScore.Add(_firedRange, hit);
        }

        /// <summary>
        /// Any enemy ball destroyed without a recorded hit, whether it stuck elsewhere, splashed or
        /// timed out, is scored as a miss.
        /// </summary>
        private void OnDestroy() { Score(false); }
    }
    /// <summary>
    /// Settings for one gun type. The field defaults match the Swivel preset except ballName and
    /// sound; speedMult is left at 1 by the preset.
    /// </summary>
    public class DWGunKind
    {
        public string ballName = "DW_Shot";
        public float blastSize = 0.9f;
        public float shotSize = 0.5f;

        public int projectiles = 9;
        public float spreadDeg = 3.2f;
        public float ballScale = 0.09f;
        public float ballMass = 0.6f;
        public float jitterLow = 0.88f;
        public float jitterHigh = 1.06f;
        public float primingBurn = 0.6f;
        public float speedMult = 1.0f;
        public Color ballColour = new Color(0.13f, 0.13f, 0.15f);
        public Action<UnityEngine.Vector3> sound;
        /// <summary>
        /// Pellet count comes from GrapePellets when that config entry exists, otherwise 9.
        /// </summary>
        internal static DWGunKind Swivel()
        {
            return new DWGunKind
            {
                ballName = "DW_GrapeShot",
                blastSize = 0.9f,
                shotSize = 0.5f,
                projectiles = DWConfig.GrapePellets != null ? DWConfig.GrapePellets.Value : 9,
                spreadDeg = 3.2f,
                ballScale = 0.09f,
                ballMass = 0.6f,
                jitterLow = 0.88f, jitterHigh = 1.06f,
                primingBurn = 0.6f,
                ballColour = new Color(0.13f, 0.13f, 0.15f),
                sound = GunSound.Swivel
            };
        }
    }
}
