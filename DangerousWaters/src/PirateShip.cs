/*
 * Controls one pirate ship in a Unity sailing game from spawn to despawn, with all of its ongoing
 * work done in FixedUpdate. Start registers her with the save guard, trims a heavy hull, turns off
 * collisions with the player's hull and takes hold of her sail controllers. Each physics step then
 * runs a row of one-shot dressing and cleanup passes, each gated on her own _lifetime clock,
 * before the fog, nerve and gun checks. A state switch carries her from Approach to Pursue to
 * Alongside and out through Flee, with Surrender entered from the nerve check, and Finish or
 * OnDestroy tells the EncounterManager she is gone. Outside the grapple lock her helm ends in
 * SteerToward for yaw torque and MoveForward for thrust toward the speed that CurrentMoveSpeed
 * builds from the speed law, her rig, her point of sail and the wind; SteerAlongsideLane, the
 * speed laws and the canvas caps share a set of approach flags that LeaveRail and the stall watch
 * reset together.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace DangerousWaters
{
    /// <summary>
    /// A live pirate ship. She spawns, announces herself and sails for the player. She
    /// grapples, plunders and casts off, or she runs or strikes her colours. When she is
    /// gone she notifies the EncounterManager.
    /// </summary>
    public class PirateShip : MonoBehaviour
    {
        /// <summary>
        /// Her behaviour state, which FixedUpdate switches on each step. It starts in Approach, and
        /// DoApproach leaves that for Pursue on its first call.
        /// </summary>
        private PirateState _state = PirateState.Approach;
        /// <summary>
        /// The fraction of canvas she is ordered to carry before the heel and hove-to caps are
        /// applied. It is reefed toward zero alongside and under surrender, and set back to the
        /// configured amount when she breaks off or runs.
        /// </summary>
        private float _sailAmount = 1f;
        /// <summary>
        /// Whole seconds last shown on the surrender countdown. -1 makes the first surrender step
        /// show it; after that a notice goes out only when the rounded-up second changes.
        /// </summary>
        private int _surrenderShown = -1;
        /// <summary>
        /// The player's shot count taken when the plunder ends; -1 means the plunder has not ended.
        /// OrdersToHerGuns keeps her silent while the count still matches, so only a fresh shot
        /// from him wakes her chasers.
        /// </summary>
        private int _shotsAtPlunder = -1;

        /// <summary>
        /// The player's boat transform. Start and FixedUpdate fill it from GameState.currentBoat
        /// whenever it is null, and the state switch does not run without it.
        /// </summary>
        public Transform target;
        /// <summary>
        /// Reef controllers she holds at the capped canvas amount each step. They are re-collected
        /// while the array is empty, and replaced when a larger set turns up during her first 25
        /// seconds.
        /// </summary>
        private RopeControllerSailReef[] _reefs;
        /// <summary>
        /// Range at the previous Pursue step, compared with the current one to decide whether she
        /// is opening the range.
        /// </summary>
        private float _lastRange;
        /// <summary>
        /// Seconds the range has grown without a break; when this passes the GiveUpSeconds setting
        /// she breaks off.
        /// </summary>
        private float _notClosingFor;
        private bool _announced;
        /// <summary>
        /// Seconds of play since spawn, advanced by the fixed step only while the game is playing.
        /// Nearly every one-shot pass waits for a threshold on this clock, so a pause does not
        /// bring any of them forward.
        /// </summary>
        private float _lifetime;
        /// <summary>
        /// Fifteen minutes of lifetime; past it FixedUpdate finishes her in any state except Done.
        /// </summary>
        private const float MaxLifetimeSeconds = 900f;
        /// <summary>
        /// CleanUpPatrol runs in Start and then again on every physics step while her lifetime is
        /// under this.
        /// </summary>
        private const float CleanUpSeconds = 3f;
        private bool _disguiseShed;
        /// <summary>
        /// Scheduled against Time.time rather than _lifetime, giving the save-component sweep its
        /// two-second period.
        /// </summary>
        private float _nextSaveSweep;
        private bool _gratingsCovered;
        private bool _sailsDoubleSided;
        private bool _ghostPanelsSwept;
        private bool _walkCensusDone;
        private bool _nerveScanned;
        private bool _struck;
        private bool _ranOnNerve;
        /// <summary>
        /// Seconds left on the surrender clock. DoSurrender only counts it down while he is within
        /// the prize-claim range.
        /// </summary>
        private float _surrenderTimer;
        private bool _prizePaid;
        private bool _hisColoursStruck;
        private bool _insultLogged;
        private bool _flagHoisted;
        private static Texture2D _jollyRoger;
        /// <summary>
        /// True while fog or dark hides him from her. Her guns go silent and Pursue holds
        /// _blindCourse instead of steering for him.
        /// </summary>
        private bool _blind;
        private Vector3 _blindCourse;
        /// <summary>
        /// Why she last lost sight of him. It is kept after she regains sight so the sighted log
        /// can say whether day came or the fog thinned.
        /// </summary>
        private string _lostIn = "";
        /// <summary>
        /// Pursue only steers for his lane inside this range; beyond it DoPursue neither steers nor
        /// drives her.
        /// </summary>
        private const float LaneRange = 5000f;
        private const float QuarterOffset = 0f;
        private const float LaneEntryAstern = 90f;
        private const float JoinRange = 90f;
        /// <summary>
        /// Keep-out box and station distance in metres. These are starting values that MeasureHulls
        /// overwrites from the two hulls' measured sizes.
        /// </summary>
        private float _keepOutLength = 32f;
        private float _keepOutBeam = 14f;
        /// <summary>
        /// How far abeam of his origin her station lies: half the sum of both beams plus the fender
        /// gap, once the hulls are measured.
        /// </summary>
        private float _stationOffset = 16f;
        private bool _hullsMeasured;
        /// <summary>
        /// Half-lengths and half-beams of his hull and hers, and each hull's centre relative to its
        /// root. MeasureHulls fills them once, and they are handed to the fender every step.
        /// </summary>
        private float _hisHalfLen;
        private float _hisHalfBeam;
        private float _herHalfLen;
        private float _herHalfBeam;
        private Vector3 _hisCentre;
        private Vector3 _herCentre;
        /// <summary>
        /// Ticked at the end of every FixedUpdate with both hulls' measurements.
        /// </summary>
        private readonly DWFender _fender = new DWFender();
        /// <summary>
        /// Canvas cap from heel, kept between 0.1 and 1. It walks down when she heels past the
        /// configured angle and back up when she stands up again.
        /// </summary>
        private float _pressedCap = 1f;
        /// <summary>
        /// Heel in degrees, smoothed over roughly a second and a half so a single roll does not
        /// reef her.
        /// </summary>
        private float _heelAvg;
        private bool _eased;
        /// <summary>
        /// Canvas cap from the hove-to logic. It moves toward its target at the reef rate rather
        /// than jumping.
        /// </summary>
        private float _stopCap = 1f;
        /// <summary>
        /// Seconds that must pass since the last hove-to change before she may read him as hove to
        /// again.
        /// </summary>
        private const float HoveDwell = 8f;
        /// <summary>
        /// Least canvas fraction she carries while closing on a hove-to prize.
        /// </summary>
        private const float HoveCanvas = 0.15f;
        /// <summary>
        /// Metres over which the hove-to canvas ramps from HoveCanvas up to full.
        /// </summary>
        private const float HoveRamp = 40f;
        private float _stuckSince;
        private bool _shookOut;
        /// <summary>
        /// She is eligible for the hove-to cap only when less than this many metres astern of his
        /// waist.
        /// </summary>
        private const float HoveAstern = 80f;
        private bool _hoveTo;
        /// <summary>
        /// Starts far in the past so the first hove-to decision is not held back by HoveDwell.
        /// </summary>
        private float _hoveChanged = -999f;
        private DWHeelProbe _heelProbe;
        private bool _closeSweepDone;
        private bool _grappleSweepDone;
        private float _nextNearSweep;
        private float _nextClearLog;
        private float _nextRoundLog;
        private float _nextHullTry;
        /// <summary>
        /// Set by DoApproach. From then on the speed law uses the lane branch, and the Pursue
        /// give-up timer only counts beyond LaneRange.
        /// </summary>
        private bool _laneChosen;
        /// <summary>
        /// +1 puts her on his starboard side (along his hull's right vector), -1 on his larboard
        /// side.
        /// </summary>
        private float _laneSide;
        /// <summary>
        /// Distance astern of his origin, along his course, at which the blue star sits in the
        /// ordinary astern approach.
        /// </summary>
        private const float BlueStarAstern = 150f;
        /// <summary>
        /// Within this many metres of the star she counts it reached and moves on to the boarding
        /// box.
        /// </summary>
        private const float BlueStarReached = 30f;
        /// <summary>
        /// Bounds for the look-ahead distance when she closes from astern: her forward speed times
        /// eight, held between these two values.
        /// </summary>
        private const float LaneLookAheadMin = 60f;
        private const float LaneLookAheadMax = 90f;
        /// <summary>
        /// Default half-length of the boarding box along his keel, and the fixed half-width allowed
        /// around her station line. BoardAbeamWindow in the config replaces the half-length for the
        /// main hold test.
        /// </summary>
        private const float BoardBoxHalfLength = 22f;
        private const float BoardBoxHalfWidth = 8f;
        /// <summary>
        /// Degrees her heading may differ from his and still count as on course in the box.
        /// </summary>
        private const float BoardHeadingTol = 30f;
        /// <summary>
        /// Default seconds she must stay in the box on course before she grapples.
        /// </summary>
        private const float BoardHold = 4f;
        private const float BoardFailsafe = 30f;
        /// <summary>
        /// True once the star has been reached, or skipped for a stopped prize under sweeps. The
        /// speed law and the sail caps switch to box behaviour on it.
        /// </summary>
        private bool _atBlueStar;
        /// <summary>
        /// True once _laneSide has been decided for this run, so later stages do not pick a side
        /// again.
        /// </summary>
        private bool _sidePicked;
        /// <summary>
        /// Set when she grapples. From then SteerAlongsideLane holds her on station with direct
        /// forces, InContact reports contact, and fog cannot blind her.
        /// </summary>
        private bool _locked;
        /// <summary>
        /// Seconds since she started working the box this run, compared with BoardGiveUpSeconds.
        /// </summary>
        private float _approachTimer;
        /// <summary>
        /// Seconds she has held the box on course without a break.
        /// </summary>
        private float _boxTimer;
        /// <summary>
        /// Best range to the mark seen by the one-second watch, when that best was set, and when
        /// the last not-closing warning went out.
        /// </summary>
        private float _watchBest;
        private float _watchSince;
        private float _watchSaid;
        /// <summary>
        /// Accumulates fixed steps so the telemetry and the watch run once a second.
        /// </summary>
        private float _telemetry;
        private float _nextGuardLog;
        /// <summary>
        /// This ship's run number, taken from the shared static counter and tagged on the approach
        /// logs.
        /// </summary>
        private int _runNumber;
        private static int _runCounter;
        /// <summary>
        /// Run number for which the no-star line was already logged, so it appears once per run.
        /// </summary>
        private int _saidNoStarRun = -1;
        /// <summary>
        /// Star distance at the previous telemetry tick, used only to label the log as closing or
        /// losing ground.
        /// </summary>
        private float _lastStarDist = float.MaxValue;
        private bool _fleeCourseLogged;
        /// <summary>
        /// Flee tack state: whether a tack has been picked, which one, when, how long the other
        /// tack has led, and how many changes this run.
        /// </summary>
        private bool _fleeTackChosen;
        private bool _fleeStbdTack;
        private float _fleeTackSince;
        private float _fleeOtherBetterFor;
        private int _fleeTackChanges;
        /// <summary>
        /// Sub-phase while alongside. DoAlongside moves it from LastStand to Plunder to Done.
        /// </summary>
        private BoardPhase _boardPhase;
        /// <summary>
        /// Seconds left in the current boarding sub-phase.
        /// </summary>
        private float _phaseTimer;
        private int _countShown = -1;
        private string _plunderHaul;
        /// <summary>
        /// Side of his hull she grappled on, with the same sign as _laneSide. It fixes the station
        /// side and the direction the grapple-rope ends point.
        /// </summary>
        private float _boardedSide = 1f;
        /// <summary>
        /// Visible rope cylinders between the two rails, created and destroyed in this class.
        /// </summary>
        private readonly List<GameObject> _ropes = new List<GameObject>();
        private float _targetYaw;
        private Rigidbody _body;
        private const float BoardDwell = 45f;
        /// <summary>
        /// Range inside which the fallback speed law slows her toward his speed plus
        /// ClosingAtGrapple.
        /// </summary>
        private const float SlowRadius = 100f;
        private const float ClosingAtGrapple = 1f;
        /// <summary>
        /// His forward speed along his keel, never negative.
        /// </summary>
        private float _lastTargetSpeed;
        /// <summary>
        /// His signed speed along his own keel, positive when he makes way ahead. The stopped and
        /// hove-to tests use its magnitude.
        /// </summary>
        private float _hisAlongKeel;
        private bool _keelChecked;
        /// <summary>
        /// Time of the last log line of each kind. Starting at -999 lets the first one through at
        /// once.
        /// </summary>
        private float _footSaid = -999f;
        private float _boardChanged = -999f;
        /// <summary>
        /// The tack she is on for BestHeadingToward: +1 or -1 by which side of the wind her bow
        /// lies, 0 while not yet read.
        /// </summary>
        private float _boardSide = 0f;
        private float _rudderSaid = -999f;
        private float _helmSaid;
        /// <summary>
        /// Seconds she has stayed close abeam at low relative speed; two seconds of it grapples.
        /// </summary>
        private float _nearTimer;
        /// <summary>
        /// On the final run to a stopped ship, her speed blends from full at BrakeFar metres down
        /// to landing speed at BrakeNear. BrakeCreep is the margin over his way she keeps at the
        /// outer edge of the landing band.
        /// </summary>
        private const float BrakeFar = 80f;
        private const float BrakeNear = 30f;
        private const float BrakeCreep = 1f;
        /// <summary>
        /// True while he sails close to the wind and she lies ahead of him; the star then goes
        /// ahead of him and she lands head-to-tail. It comes on below HeadOnEnter degrees off the
        /// wind and goes off above HeadOnLeave, so a course near 55 degrees does not flicker
        /// between the two approaches.
        /// </summary>
        private bool _headOn;
        private const float HeadOnEnter = 50f;
        private const float HeadOnLeave = 60f;
        /// <summary>
        /// How far ahead of his origin the star sits in the head-on approach.
        /// </summary>
        private const float StarAhead = 100f;
        /// <summary>
        /// _runDown means she is closing a stopped or head-on prize directly instead of working up
        /// from astern. _onFinal means she is on the last straight leg to the slot, which switches
        /// on the braking speed law.
        /// </summary>
        private bool _runDown;
        private bool _onFinal;
        /// <summary>
        /// AboveSlot is how far to windward of the slot she works up to when the slot lies too
        /// close to the wind. Inside FullNelson metres of the slot she goes straight at it
        /// regardless.
        /// </summary>
        private const float AboveSlot = 60f;
        private const float FullNelson = 60f;
        private float _nelsonSaid = -999f;
        private float _runDownSaid = -999f;
        /// <summary>
        /// Range to the slot inside which she may take to her sweeps, and beyond which a reached
        /// star is abandoned for a fresh run.
        /// </summary>
        private const float SweepsRange = 250f;
        /// <summary>
        /// Rowing: she ignores the wind for her heading and holds a raised minimum speed.
        /// FixedUpdate clears it whenever she is not in Pursue.
        /// </summary>
        private bool _sweeps;
        /// <summary>
        /// Whether she grappled facing against his heading. The locked helm then holds her on the
        /// reverse of his course.
        /// </summary>
        private bool _lockedReversed;
        /// <summary>
        /// Latched reading of whether he has stopped, with separate thresholds for entering and
        /// leaving.
        /// </summary>
        private bool _heStopped;
        private bool _hoveWarned;
        /// <summary>
        /// How hard she should close, from 0 to 1, based on how far astern or outboard of her
        /// station she is. It blends her box speed from his speed up to her own.
        /// </summary>
        private float _closingTrim = 1f;
        /// <summary>
        /// Her fore-and-aft offset from his origin, positive ahead, and her gap outside her station
        /// line, both from the last box step. The hove-to cap and the speed law read them.
        /// </summary>
        private float _aheadOfWaist;
        private float _acrossGap;
        /// <summary>
        /// Time of the last close-in-to-claim reminder, plus flags so the matching log lines are
        /// written once each.
        /// </summary>
        private float _claimAsked;
        private bool _claimLogged;
        private bool _claimMet;
        /// <summary>
        /// Set in Start from her name. It changes her buoyancy trim, her deck handling, the gun
        /// census and her speed multiplier.
        /// </summary>
        private bool _heavyHull;
        /// <summary>
        /// Area-weighted upwind efficiency of her sails, read once; -1 means not yet read.
        /// </summary>
        private float _upwindEff = -1f;
        private float _polarSaid;
        private bool _heldUp;
        /// <summary>
        /// Seconds without closing after which the watch abandons the approach and she comes round
        /// for a fresh run.
        /// </summary>
        private const float StallReset = 90f;
        private int _stalls;
        /// <summary>
        /// Distance to the current mark on a run-down or head-on approach. The watch uses it
        /// instead of the box range.
        /// </summary>
        private float _markDist;
        /// <summary>
        /// Which way along his keel she lands on a stopped ship: +1 with his heading, -1
        /// head-to-tail. It is latched once per run-down so she does not swap ends mid-approach.
        /// </summary>
        private float _alongSign = 1f;
        private bool _alongLatched;
        /// <summary>
        /// True when she lands facing against his heading; his speed is then left out of her
        /// landing speed.
        /// </summary>
        private bool _landingReversed;
        /// <summary>
        /// Fraction of her speed she keeps in a flat calm.
        /// </summary>
        private const float LightAirFloor = 0.45f;
        /// <summary>
        /// The world's wind range, shared by every pirate and read once from the wind object. The
        /// defaults stand if that read fails or gives an unusable pair.
        /// </summary>
        private static bool _windRangeRead;
        private static float _windLo = 6f;
        private static float _windHi = 18f;
        /// <summary>
        /// His last position, for estimating his velocity when he has no rigidbody.
        /// </summary>
        private Vector3 _lastTargetPos;
        private bool _haveLastTargetPos;
        /// <summary>
        /// True only between striking his sails and putting them back, so RestorePlayerSails acts
        /// once per strike.
        /// </summary>
        private bool _struckPlayerSails;
        private Rigidbody _playerBody;
        private BoatMooringRopes _mooring;
        private PickupableBoatMooringRope _grappleRope;

        public PirateState State
        {
            get { return _state; }
        }

        /// <summary>
        /// One-time setup before her first physics step: resolve the target, register her, trim a
        /// heavy hull, optionally hook his body for diagnostics, seed the range, break hull
        /// collisions, take her sails and run the first cleanup.
        /// </summary>
        void Start()
        {
            DWPirateBattery.ResetForNewPirate();

            // Re-resolve the player's boat rather than trusting the encounter manager.
            if (target == null && GameState.currentBoat != null) target = GameState.currentBoat;
            // Remembered so the current-boat guard (see GuardCurrentBoat) can undo the game
            // binding her in as his boat.
            _playerBoatOriginal = GameState.currentBoat;
            // The Contains check keeps her from being listed twice; OnDestroy takes her out of the
            // list again.
            if (!DWSaveGuard.LivePirates.Contains(transform)) DWSaveGuard.LivePirates.Add(transform);

            // She is heavy.
            _heavyHull = name.ToLowerInvariant().Contains("requin");
            // Heavy-hull trim: every Buoyancy component under her, inactive ones included, gets
            // 1.6 times its lift and 2.2 times its damping. A component with magnitude 10 and
            // dampCoeff 1 ends at 16 and 2.2.
            if (_heavyHull)
            {
                int bouyant = 0;
                foreach (Buoyancy b in GetComponentsInChildren<Buoyancy>(true))
                {
                    if (b == null) continue;
                    b.magnitude *= 1.6f;
                    b.dampCoeff *= 2.2f;
                    bouyant++;
                }
                Rigidbody rb = Body();
                if (rb != null)
                {
                    // Angular drag is raised to at least 2 and never lowered. The centre of mass
                    // moves 1.2 m down in her local frame, which steadies her roll.
                    rb.angularDrag = Mathf.Max(rb.angularDrag, 2f);
                    rb.centerOfMass += Vector3.down * 1.2f;
                }
                DWLog.Info("Xebec trim: buoyancy +60%, damping x2.2, CoM lowered 1.2m, angular drag 2.0 - steady ride, hull left structurally intact.");
                if (bouyant > 0) DWLog.Info("Xebec ride height: buoyancy +60%, damping x2.2, hull stiffened on " + bouyant + " component(s) - she should ride with her deck clear now.");
                else DWLog.Info("Xebec ride height: no Buoyancy component found - she floats on another system; tell me and I'll find its knob.");
            }

            // A diagnostics interceptor goes onto his boat's rigidbody only when diagnostics are
            // on, and only if that body does not already carry one.
            if (target != null)
            {
                Rigidbody playerRb = target.GetComponentInParent<Rigidbody>();
                if (playerRb != null && playerRb.GetComponent<PlayerPhysicsInterceptor>() == null
                    && DWConfig.Diagnostics != null && DWConfig.Diagnostics.Value)
                    playerRb.gameObject.AddComponent<PlayerPhysicsInterceptor>();
            }

            // Seed the previous range so the first Pursue step has something to compare with.
            _lastRange = CurrentRange();
            // One pass now, then five more two seconds apart from 1.5 s of lifetime through
            // MaintainCollisionIgnore, to catch colliders that appear as her rig builds.
            IgnorePlayerBoatCollision();
            _ignoreSweepsLeft = 5;
            _nextIgnoreSweep = 1.5f;
            // Take whatever reef controllers exist now and hold them at the configured canvas;
            // FixedUpdate keeps looking if there are none yet.
            _reefs = SailControl.CollectSails(transform);
            _sailAmount = DWConfig.PirateSailAmount.Value;
            SailControl.HoldSails(_reefs, _sailAmount);

            DWLog.Info("Pirate spawned at range " + _lastRange.ToString("0")
                       + "m, holding " + (_reefs == null ? 0 : _reefs.Length) + " sail(s) at "
                       + _sailAmount.ToString("0.00"));
            SailControl.DumpSailComponents(transform, "PIRATE " + transform.name);

            CleanUpPatrol();
        }

        /// <summary>
        /// Logs the component types found on her sail and rig objects.
        /// </summary>
        private void DumpSailComponents()
        {
            // Walks every transform under her, inactive included, and keeps those whose lowercased
            // name suggests sail or rig. The distinct component type names on them go into a set,
            // so each type is listed once however many objects carry it. Any exception is logged
            // as a warning rather than passed on.
            try
            {
                HashSet<string> typeNames = new HashSet<string>();
                int count = 0;
                foreach (Transform t in GetComponentsInChildren<Transform>(true))
                {
                    string nm = t.name.ToLowerInvariant();
                    bool sailish = nm.Contains("sail") || nm.Contains("cloth") || nm.Contains("reef")
                                   || nm.Contains("halyard") || nm.Contains("winch") || nm.Contains("rope_winch");
                    if (!sailish) continue;
                    count++;
                    foreach (Component c in t.GetComponents<Component>())
                        if (c != null) typeNames.Add(c.GetType().Name);
                }
                DWLog.Info("SAIL DIAG: " + count + " sail/rig object(s). Component types present: "
                           + string.Join(", ", new List<string>(typeNames).ToArray()));
            }
            catch (Exception ex)
            {
                DWLog.Warn("SAIL DIAG failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Mast.AttachInitialSail is private, so it is reached through reflection.
        /// </summary>
        private static MethodInfo _attachMi;
        /// <summary>
        /// Looks the private method up once and caches it. A null result means it was not found,
        /// and every caller here checks for that before invoking.
        /// </summary>
        private static MethodInfo attachSailMi()
        {
            if (_attachMi == null)
                _attachMi = typeof(Mast).GetMethod("AttachInitialSail",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return _attachMi;
        }

        /// <summary>
        /// Set before the rigging work begins, so RigMastsByHand runs at most once even if a hoist
        /// throws.
        /// </summary>
        private bool _rigged;

        /// <summary>
        /// Her masts can arrive bare. Hoist her sail plan ourselves: first the recorded plan
        /// from ShipReferences, then each remaining empty mast's own starting sails.
        /// </summary>
        private void RigMastsByHand()
        {
            // Disabled by config, already done, or less than 1.5 s after spawn: do nothing. The
            // delay gives her masts time to exist before they are scanned.
            if (DWConfig.HoistSails != null && !DWConfig.HoistSails.Value) return;
            if (_rigged || _lifetime < 1.5f) return;
            _rigged = true;

            int attached = 0, already = 0, failed = 0;
            Mast[] all = GetComponentsInChildren<Mast>(true);
            DWLog.Info("RIG SCAN: " + all.Length + " mast component(s) on the pirate.");

            // First pass: the recorded plan for her name. Each entry goes to the first mast with
            // that name that still has no sails, so a mast already carrying sails is passed over.
            List<ShipReferences.SailSpec> plan = ShipReferences.SailsFor(name);
            if (plan != null && attachSailMi() != null && PrefabsDirectory.instance != null)
            {
                foreach (ShipReferences.SailSpec spec in plan)
                {
                    Mast m = null;
                    foreach (Mast cand in all)
                        if (cand != null && cand.name == spec.mast && (cand.sails == null || cand.sails.Count == 0))
                        { m = cand; break; }
                    if (m == null) continue; // already given sails, or not on this hull
                    // The plan's prefab index must point at a non-null entry in the game's sail
                    // prefab list; otherwise the entry is logged and skipped.
                    if (spec.prefabIndex < 0 || PrefabsDirectory.instance.sails == null
                        || spec.prefabIndex >= PrefabsDirectory.instance.sails.Length
                        || PrefabsDirectory.instance.sails[spec.prefabIndex] == null)
                    { DWLog.Warn("Sail plan: prefab index " + spec.prefabIndex + " not available for mast '" + spec.mast + "'."); continue; }
                    try
                    {
                        // A bundled hull gets its sail from DWRig's own hoist. Any other hull goes
                        // through the game's private AttachInitialSail by reflection.
                        if (GetComponent<DWBundleHull>() != null)
                        {
                            if (DWRig.HoistPlanSail(m, spec) == null)
                                throw new Exception("winch-free hoist returned null");
                        }
                        else
                        {
                            attachSailMi().Invoke(m, new object[] { PrefabsDirectory.instance.sails[spec.prefabIndex], spec.height });
                        }
                        attached++;
                        // The newly attached sail is taken to be the last entry in the mast's sail
                        // list. That entry may be a Sail, another component or a GameObject, so
                        // each form is tried.
                        Sail fresh = null;
                        if (m.sails != null && m.sails.Count > 0)
                        {
                            object last = m.sails[m.sails.Count - 1];
                            fresh = last as Sail;
                            if (fresh == null) { var c = last as Component; var go = last as GameObject; if (c != null) fresh = c.GetComponentInChildren<Sail>(true); else if (go != null) fresh = go.GetComponentInChildren<Sail>(true); }
                        }
                        if (fresh != null)
                        {
                            // The sail is moved by the difference between where it sits and where
                            // the plan wants it: installed at 2.0 with a planned height of 3.5, it
                            // moves by +1.5. Scale is applied only when both plan values are above
                            // 0.01.
                            float hauledNow = fresh.GetCurrentInstallHeight();
                            fresh.ChangeInstallHeight(spec.height - hauledNow);
                            fresh.UpdateInstallPosition();
                            if (spec.scaleY > 0.01f && spec.scaleZ > 0.01f) fresh.LoadScale(spec.scaleY, spec.scaleZ);
                        }
                        DWLog.Info("  hoisted sail " + spec.prefabIndex + " on '" + spec.mast
                                   + "' at height " + spec.height.ToString("0.00") + ".");
                    }
                    catch (Exception ex)
                    {
                        failed++;
                        // Reflection wraps the called method's exception, so the inner one carries
                        // the useful message.
                        Exception root = ex.InnerException ?? ex;
                        DWLog.Warn("Sail plan hoist on '" + spec.mast + "': " + root.Message);
                    }
                }
            }

            // Second pass over every mast: log its state, count those that already have sails
            // (including any the plan just rigged), and for the rest attach the mast's own
            // starting sail and each starting sail in its array.
            foreach (Mast m in all)
            {
                if (m == null) continue;
                DWLog.Info("  mast '" + m.name + "': single=" + (m.startSailPrefab != null ? m.startSailPrefab.name : "null")
                           + " array=" + (m.startSailPrefabs == null ? "null" : m.startSailPrefabs.Length.ToString())
                           + " offsets=" + (m.startSailsHeightOffsets == null ? "null" : m.startSailsHeightOffsets.Length.ToString())
                           + " sails=" + (m.sails == null ? "null" : m.sails.Count.ToString())
                           + " active=" + m.gameObject.activeInHierarchy + " enabled=" + m.enabled);
                if (m.sails != null && m.sails.Count > 0) { already++; continue; }
                try
                {
                    if (m.startSailPrefab != null)
                        { attachSailMi().Invoke(m, new object[] { m.startSailPrefab, m.startSailHeightOffset }); attached++; }
                    if (m.startSailPrefabs != null)
                        for (int i = 0; i < m.startSailPrefabs.Length; i++)
                        {
                            if (m.startSailPrefabs[i] == null) continue;
                            // Each array sail uses its own height offset when the offsets array is
                            // long enough, and the single starting offset otherwise; with three
                            // prefabs and two offsets the third uses startSailHeightOffset.
                            float h = (m.startSailsHeightOffsets != null && i < m.startSailsHeightOffsets.Length)
                                      ? m.startSailsHeightOffsets[i] : m.startSailHeightOffset;
                            attachSailMi().Invoke(m, new object[] { m.startSailPrefabs[i], h });
                            attached++;
                        }
                }
                catch (Exception ex)
                {
                    failed++;
                    Exception root = ex.InnerException ?? ex;
                    DWLog.Warn("Rigging mast '" + m.name + "' by hand: " + root.Message);
                }
            }
            DWLog.Info("RIGGED BY HAND: attached " + attached + " sail(s), " + already + " mast(s) already rigged, " + failed + " failed.");

            // The new sails are children of the masts; give them a couple of frames to
            // finish building before colouring them.
            if (attached > 0)
                StartCoroutine(DeferredSailColours());
        }

        /// <summary>
        /// Colours the hand-hoisted sails once they have built. On the bundled hull it also
        /// hides the rope renderers that dangle from them.
        /// </summary>
        private IEnumerator DeferredSailColours()
        {
            // Two end-of-frame waits give the new sail objects time to build before they are
            // coloured.
            yield return new WaitForEndOfFrame();
            yield return new WaitForEndOfFrame();
            int coloured = 0, hidden = 0;
            // The rope-hiding step applies only to the bundled hull.
            bool builtin = GetComponent<DWBundleHull>() != null;
            Mast[] all = GetComponentsInChildren<Mast>(true);
            foreach (Mast m in all)
            {
                if (m == null || m.sails == null) continue;
                foreach (GameObject so in m.sails)
                {
                    if (so == null) continue;
                    Sail s = so.GetComponent<Sail>();
                    if (s == null) continue;
                    // Each sail takes its mast's starting colour. A failure on one sail is ignored
                    // so the rest still get theirs.
                    try { s.ChangeSailColor(m.startingSailColor); coloured++; } catch { }
                    if (!builtin) continue;
                    foreach (Renderer r in so.GetComponentsInChildren<Renderer>(true))
                    {
                        if (r == null || !r.enabled) continue;
                        string rn = r.gameObject.name.ToLowerInvariant();
                        // Line renderers, or renderers whose object name contains rope, are
                        // switched off; only ones currently enabled are counted.
                        if (r is LineRenderer || rn.Contains("rope"))
                        {
                            r.enabled = false;
                            hidden++;
                        }
                    }
                }
            }
            if (coloured > 0 || hidden > 0) DWLog.Info("Sail dressing (deferred): " + coloured + " sail(s) coloured, " + hidden + " dangling rope renderer(s) hidden.");
        }

        /// <summary>
        /// How many more collision-ignore passes MaintainCollisionIgnore will make after the one in
        /// Start.
        /// </summary>
        private int _ignoreSweepsLeft;

        /// <summary>
        /// Lifetime at which the next of those passes is due.
        /// </summary>
        private float _nextIgnoreSweep;

        /// <summary>
        /// Each due pass moves the next one two seconds on and spends one of the remaining passes.
        /// With five left from 1.5 s, they fall at 1.5, 3.5, 5.5, 7.5 and 9.5 s of lifetime.
        /// </summary>
        private void MaintainCollisionIgnore()
        {
            if (_ignoreSweepsLeft <= 0) return;
            if (_lifetime < _nextIgnoreSweep) return;
            _nextIgnoreSweep = _lifetime + 2f;
            _ignoreSweepsLeft--;
            IgnorePlayerBoatCollision();
        }

        /// <summary>
        /// Climbs from the given transform, itself included, to the first node whose name starts
        /// with BOAT in any letter case. If none does, it returns the hierarchy root.
        /// </summary>
        private static Transform BoatNodeOf(Transform t)
        {
            for (Transform n = t; n != null; n = n.parent)
                if (n.name.StartsWith("BOAT", StringComparison.OrdinalIgnoreCase)) return n;
            return t.root != null ? t.root : t;
        }

        /// <summary>
        /// Ignores every collision pair between her hull and the player's, and kills her
        /// embark triggers so the player cannot be boarded onto her.
        /// </summary>
        private void IgnorePlayerBoatCollision()
        {
            // Her colliders are paired with every collider under his boat node, inactive ones
            // included. Forty solid colliders of hers against 25 of his make 1000 ignore calls, so
            // this runs only on the schedule set in Start and FixedUpdate.
            try
            {
                if (target == null) return;
                Transform playerNode = BoatNodeOf(target);
                Collider[] mine = GetComponentsInChildren<Collider>(true);
                Collider[] his = playerNode.GetComponentsInChildren<Collider>(true);
                int pairs = 0, embarkKilled = 0;
                foreach (Collider c in mine)
                {
                    if (c == null) continue;
                    bool embark = false;
                    // CompareTag can throw when a tag is not defined in the project, so that case
                    // is treated as not an embark collider.
                    try { embark = c.CompareTag("EmbarkCol") || c.CompareTag("EmbarkColPlayer"); } catch { }
                    if (embark)
                    {
                        // Embark colliders are disabled and retagged so nothing finds them by tag
                        // later. They are not paired, since they no longer collide.
                        c.enabled = false;
                        try { c.gameObject.tag = "Untagged"; } catch { }
                        embarkKilled++;
                        continue;
                    }
                    // Triggers on either side are left out; only solid colliders are paired.
                    if (c.isTrigger) continue;
                    foreach (Collider p in his)
                    {
                        if (p == null || p.isTrigger) continue;
                        Physics.IgnoreCollision(c, p, true);
                        pairs++;
                    }
                }
                DWLog.Info("Hull-vs-hull collision disabled (" + pairs + " pairs); embark triggers killed: " + embarkKilled + " - she can't board the player onto herself.");
            }
            catch (Exception ex) { DWLog.Warn("IgnorePlayerBoatCollision: " + ex.Message); }
        }

        private Transform _playerBoatOriginal;

        private bool _boatGuardLogged;

        /// <summary>If the game binds the player's current boat to her, put it back.</summary>
        private void GuardCurrentBoat()
        {
            // Nothing to guard until Start has recorded his boat.
            if (_playerBoatOriginal == null) return;
            Transform cur = GameState.currentBoat;
            // Only a switch onto her own hull, or onto a child of it, is undone. A switch to any
            // other boat is left as it is.
            if (cur == null || cur == _playerBoatOriginal) return;
            if (cur == transform || cur.IsChildOf(transform))
            {
                GameState.currentBoat = _playerBoatOriginal;
                // The boat is put back every time, but this is logged only the first time.
                if (!_boatGuardLogged)
                {
                    _boatGuardLogged = true;
                    DWLog.Info("Current-boat guard: the game bound the player onto the pirate (identical NORVOTEC); snapped it back to his real boat.");
                }
            }
        }

        /// <summary>
        /// Removes her own mooring ropes and gives back any save slot they took over, using
        /// the spawner's snapshot of the slots.
        /// </summary>
        private void PurgeMooringRopes()
        {
            // Waits half a second of lifetime for her ropes to appear. Once the purge has run, or
            // twelve seconds pass with no rope found, it never runs again.
            if (_ropesPurged || _lifetime < 0.5f) return;
            try
            {
                PickupableBoatMooringRope[] own = GetComponentsInChildren<PickupableBoatMooringRope>(true);
                if (own == null || own.Length == 0)
                {
                    // Watch for a short window, then stop looking.
                    if (_lifetime > 12f) _ropesPurged = true;
                    return;
                }
                SaveableObject[] snapshot = PirateSpawner.LastSlotSnapshot;
                SaveLoadManager slm = SaveLoadManager.instance;
                int killed = 0, restored = 0;
                foreach (PickupableBoatMooringRope r in own)
                {
                    if (r == null) continue;
                    SaveableObject ro = r.GetComponent<SaveableObject>();
                    // The slot index is read before the rope is destroyed, since it is needed
                    // afterward to find the snapshot entry.
                    int slot = ro != null ? ro.sceneIndex : -1;
                    UnityEngine.Object.Destroy(r.gameObject);
                    killed++;
                    // Restore only a slot this rope took over.
                    if (slot >= 0 && snapshot != null && slm != null && slot < snapshot.Length)
                    {
                        // The snapshot's object for that index is put back only if it is a
                        // different object still claiming the same index. An index outside the
                        // snapshot, or a missing snapshot or save manager, skips the restore.
                        SaveableObject orig = snapshot[slot];
                        if (orig != null && orig != ro && orig.sceneIndex == slot) { slm.AddObject(orig); restored++; }
                    }
                }
                _ropesPurged = true;
                if (killed > 0) DWLog.Info("Save-fix: purged " + killed + " mooring rope(s) and restored " + restored + " hijacked save slot(s) (incl. the player's index-0 position) - no more spawn-in-the-ocean on reload.");
            }
            catch (Exception ex) { DWLog.Warn("PurgeMooringRopes: " + ex.Message); }
        }

        private bool _ropesPurged;

        /// <summary>
        /// Keeps the game's saveable components off her for as long as she lives: other mods
        /// may add them at runtime. Re-swept every couple of seconds.
        /// </summary>
        private void KeepSaveComponentsOff()
        {
            // Runs once every two seconds of Time.time.
            if (Time.time < _nextSaveSweep) return;
            _nextSaveSweep = Time.time + 2f;
            int removed = 0;
            foreach (Component c in GetComponentsInChildren<Component>(true))
            {
                if (c == null) continue;
                string cn = c.GetType().Name;
                // Components are matched by type name string, so this covers these four save types
                // wherever they are defined.
                if (cn == "SaveableObject" || cn == "SaveablePrefab" || cn == "SaveableBoatCustomization" || cn == "BoatLocalItems")
                {
                    UnityEngine.Object.Destroy(c);
                    removed++;
                }
            }
            if (removed > 0) DWLog.Info("Pirate: swept off " + removed + " save component(s) mods re-added (keeps her out of the save; no more spawn-in-the-ocean bug).");
            // The save guard is sanitized on every sweep, whether or not anything was removed
            // here.
            DWSaveGuard.Sanitize("periodic", true);
        }

        /// <summary>
        /// Once her rig has built, rename her so no save system matches her, strip her saveable
        /// components, disable the water effects and log a census of splash emitters.
        /// </summary>
        private void ShedDisguise()
        {
            // Runs once, six seconds after spawn.
            if (_disguiseShed || _lifetime < 6f) return;
            _disguiseShed = true;
            // Renamed only when her name begins with BOAT exactly as written; this check is
            // case-sensitive.
            if (name.StartsWith("BOAT"))
            {
                name = "DW_PirateShip";
                DWLog.Info("Pirate renamed to DW_PirateShip (rig built; no save system will match her now).");
            }
            int killed = 0;
            foreach (Component c in GetComponentsInChildren<Component>(true))
            {
                if (c == null) continue;
                string cn = c.GetType().Name;
                // Only the two basic saveable types are removed here. KeepSaveComponentsOff
                // handles its wider list on its own timer.
                if (cn == "SaveableObject" || cn == "SaveablePrefab") { UnityEngine.Object.Destroy(c); killed++; }
            }
            PirateSpawner.DisableWaterEffects(gameObject);
            try
            {
                StringBuilder outLog = new StringBuilder();
                int nParticles = 0;
                // The census counts every particle system under her but names only the first 25,
                // marking each as playing or idle along with its parent's name.
                foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true))
                {
                    if (ps == null) continue;
                    bool alive = ps.gameObject.activeInHierarchy && ps.isPlaying;
                    if (nParticles < 25)
                        outLog.Append(ps.name).Append(alive ? "[LIVE]" : "[idle]").Append(" <").Append(ps.transform.parent != null ? ps.transform.parent.name : "-").Append(">  |  ");
                    nParticles++;
                }
                DWLog.Info("SPLASH CENSUS: " + nParticles + " particle system(s): " + outLog);
                outLog.Length = 0; int nRend = 0;
                // Only active renderers are scanned. One counts as foam-like when its object or
                // shared material name carries a splash-type word; at most 20 are named.
                foreach (Renderer r in GetComponentsInChildren<Renderer>(false))
                {
                    if (r == null || !r.enabled) continue;
                    string rn = r.name.ToLowerInvariant();
                    string mn = r.sharedMaterial != null ? r.sharedMaterial.name.ToLowerInvariant() : "";
                    if (rn.Contains("foam") || rn.Contains("splash") || rn.Contains("spray") || rn.Contains("wake") || rn.Contains("wash")
                        || mn.Contains("foam") || mn.Contains("splash") || mn.Contains("spray"))
                    {
                        if (nRend < 20) outLog.Append(r.name).Append("(mat:").Append(mn).Append(")  |  ");
                        nRend++;
                    }
                }
                DWLog.Info("SPLASH CENSUS: " + nRend + " foam-ish renderer(s): " + outLog);
            }
            catch (Exception ex) { DWLog.Warn("Splash census: " + ex.Message); }
            if (killed > 0) DWLog.Info("Pirate: removed " + killed + " runtime-added saveable component(s) (mods like ShipShape re-add them; she must never enter a save).");
        }

        /// <summary>
        /// Runs in Start and then every physics step while her lifetime is under CleanUpSeconds, so
        /// each of its steps is repeated many times over.
        /// </summary>
        private void CleanUpPatrol()
        {
            PirateSpawner.PurgeForeignScripts(gameObject, false);
            HideOversizedParts();
            StowPirateRopes();
        }

        /// <summary>
        /// A limit of zero or less turns the check off.
        /// </summary>
        private void HideOversizedParts()
        {
            float limit = DWConfig.HideRenderersLargerThan.Value;
            if (limit <= 0f) return;
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                // Only renderers on active objects are measured, and anything named sail or furled
                // is exempt whatever its size.
                if (!r.gameObject.activeInHierarchy) continue;
                string n = r.gameObject.name.ToLowerInvariant();
                if (n.Contains("sail") || n.Contains("furled")) continue;
                Vector3 size = r.bounds.size;
                // The largest world-space axis of the renderer's bounds decides. With a 60 m limit
                // a part 80 m across is deactivated, and one 50 m across is kept.
                float biggest = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
                if (biggest <= limit) continue;
                DWLog.Info("Hid oversized part '" + r.gameObject.name + "' (" + biggest.ToString("0") + "m across) - runaway sail/slab.");
                r.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Lays solid covers over her open deck gratings and hatches, and on the sloop lays
        /// boards over the open patches a grid of downward probes finds in her deck.
        /// </summary>
        private void CoverDeckGratings()
        {
            // Runs once, 1.5 s after spawn. The bundled hull and the heavy hull are left as they
            // are.
            if (_gratingsCovered || _lifetime < 1.5f) return;
            _gratingsCovered = true;
            if (GetComponent<DWBundleHull>() != null)
            {
                DWLog.Info("Deck covers: skipped on the bundled hull - her hatch is plated in the asset, so the runtime grid scan has nothing to do but make a mess.");
                return;
            }
            if (_heavyHull)
            {
                DWLog.Info("Deck covers: skipped on the Xebec (her own decking is sound - the boards we used to lay on her rope holders and trapdoors WERE the ghost walls).");
                return;
            }
            try
            {
                // Cover material: first a hatch renderer's material (doors excluded), then any
                // deck renderer's, and if neither exists a plain brown Standard material.
                Material deckMat = null;
                foreach (Transform t in GetComponentsInChildren<Transform>(true))
                {
                    if (t == null) continue;
                    string n = t.name.ToLowerInvariant();
                    if (n.Contains("hatch") && !n.Contains("door"))
                    {
                        Renderer r = t.GetComponent<Renderer>();
                        if (r != null && r.sharedMaterial != null) { deckMat = r.sharedMaterial; break; }
                    }
                }
                if (deckMat == null)
                {
                    foreach (Transform t in GetComponentsInChildren<Transform>(true))
                    {
                        if (t == null) continue;
                        string n = t.name.ToLowerInvariant();
                        if (n.Contains("deck") || n == "cae_decks")
                        {
                            Renderer r = t.GetComponent<Renderer>();
                            if (r != null && r.sharedMaterial != null) { deckMat = r.sharedMaterial; break; }
                        }
                    }
                }
                Material fallbackMat = null;
                if (deckMat == null)
                {
                    Shader standard = Shader.Find("Standard");
                    if (standard != null)
                    {
                        fallbackMat = new Material(standard);
                        fallbackMat.color = new Color(0.32f, 0.2f, 0.11f);
                    }
                }

                int covered = 0;
                string coveredNames = "";
                foreach (Transform t in GetComponentsInChildren<Transform>(true))
                {
                    if (t == null) continue;
                    string n = t.name.ToLowerInvariant();
                    // Openings are found by name; cabin doors are excluded.
                    bool opening = (n.Contains("grat") || n.Contains("hatch") || n.Contains("trapdoor") || n.Contains("hold")) && !n.Contains("cabin_door");
                    if (!opening) continue;
                    Transform host;
                    Bounds box;
                    string source;
                    // A cover is sized from the opening's mesh bounds when it has a mesh, on
                    // itself or a child, and otherwise from a box collider. An opening with
                    // neither is skipped.
                    MeshFilter mf = t.GetComponent<MeshFilter>();
                    if (mf == null || mf.sharedMesh == null) mf = t.GetComponentInChildren<MeshFilter>(true);
                    if (mf != null && mf.sharedMesh != null)
                    {
                        host = mf.transform;
                        box = mf.sharedMesh.bounds;
                        source = "mesh";
                    }
                    else
                    {
                        Collider col = t.GetComponent<Collider>();
                        if (col == null) col = t.GetComponentInChildren<Collider>(true);
                        BoxCollider bc = col as BoxCollider;
                        if (bc == null)
                        {
                            DWLog.Info("  deck-opening '" + t.name + "' has no mesh or box collider to size a cover from - skipped (report this).");
                            continue;
                        }
                        host = bc.transform;
                        box = new Bounds(bc.center, bc.size);
                        source = "boxcollider";
                    }
                    // A host that already has a cover is skipped, so a second slab is never
                    // stacked on the same opening.
                    if (host.Find("DW_GrateCover") != null) continue;
                    GameObject cover = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    cover.name = "DW_GrateCover";
                    Collider cc = cover.GetComponent<Collider>();
                    // The cube's collider is removed, so the cover is visual only and changes
                    // nothing about walking or physics.
                    if (cc != null) UnityEngine.Object.Destroy(cc);
                    // Parented without keeping world pose, so the mesh or collider bounds, which
                    // are in the host's local space, place the cover directly.
                    cover.transform.SetParent(host, false);
                    cover.transform.localPosition = box.center;
                    cover.transform.localRotation = Quaternion.identity;
                    Vector3 size = new Vector3(Mathf.Max(Mathf.Abs(box.size.x), 0.05f), Mathf.Max(Mathf.Abs(box.size.y), 0.05f), Mathf.Max(Mathf.Abs(box.size.z), 0.05f));
                    // The thinnest axis is thickened to at least 0.3 m and the other axes shrunk
                    // to 98%, so the slab fills the opening without its edges showing past it.
                    // Bounds of 2 x 0.1 x 1.5 give a cover of 1.96 x 0.3 x 1.47.
                    float thin = Mathf.Min(size.x, Mathf.Min(size.y, size.z));
                    cover.transform.localScale = new Vector3(
                        Mathf.Approximately(size.x, thin) ? Mathf.Max(thin, 0.3f) : size.x * 0.98f,
                        Mathf.Approximately(size.y, thin) ? Mathf.Max(thin, 0.3f) : size.y * 0.98f,
                        Mathf.Approximately(size.z, thin) ? Mathf.Max(thin, 0.3f) : size.z * 0.98f);
                    Renderer cr = cover.GetComponent<Renderer>();
                    if (cr != null) cr.sharedMaterial = deckMat != null ? deckMat : fallbackMat;
                    covered++;
                    coveredNames = coveredNames + (coveredNames.Length > 0 ? ", " : "") + t.name + "(" + source + ")";
                }

                if (!_heavyHull)
                {
                    // The first renderer whose name contains deck gives the deck level, as the
                    // height of its bounds centre in her local frame.
                    Transform deck = null;
                    float deckY = 0f;
                    foreach (Transform t in GetComponentsInChildren<Transform>(true))
                    {
                        if (t == null) continue;
                        if (!t.name.ToLowerInvariant().Contains("deck")) continue;
                        Renderer r = t.GetComponent<Renderer>();
                        if (r == null) continue;
                        deck = t;
                        deckY = transform.InverseTransformPoint(r.bounds.center).y;
                        break;
                    }
                    // Boards are parented straight under her, so finding a child of that name
                    // means the scan has already run.
                    if (deck != null && transform.Find("DW_FrontHatchCover") == null)
                    {
                        List<Vector2> open = new List<Vector2>();
                        Vector3 up = transform.up;
                        // A grid of downward probes across her local deck: x from -3 to 3 and z
                        // from -12 to 16 in half-metre steps, 13 by 57 or 741 probes.
                        for (float x = -3f; x <= 3f; x += 0.5f)
                        {
                            for (float z = -12f; z <= 16f; z += 0.5f)
                            {
                                // Each probe starts 1.2 m above deck level and looks 2.4 m down,
                                // so it only sees surfaces within 1.2 m of the deck height.
                                Vector3 probe = transform.TransformPoint(new Vector3(x, deckY + 1.2f, z));
                                bool floored = false;
                                foreach (RaycastHit hit in Physics.RaycastAll(probe, -up, 2.4f))
                                {
                                    if (hit.collider == null) continue;
                                    Transform ht = hit.collider.transform;
                                    // Only her own colliders count, and the mod's own dw_ objects
                                    // are ignored, so earlier covers cannot hide a hole. A probe
                                    // is floored when it hits something named deck, hull or walk.
                                    if (ht != transform && !ht.IsChildOf(transform)) continue;
                                    string hn = hit.collider.name.ToLowerInvariant();
                                    if (hn.StartsWith("dw_")) continue;
                                    if (hn.Contains("deck") || hn.Contains("hull") || hn.Contains("walk")) { floored = true; break; }
                                }
                                if (!floored) open.Add(new Vector2(x, z));
                            }
                        }
                        List<Vector2> clusters = new List<Vector2>();
                        List<int> counts = new List<int>();
                        // Greedy clustering: each open point joins the first cluster whose centre
                        // is within 2.5 m, and that centre becomes the running mean. A cluster at
                        // (0, 5) holding one point takes (0, 5.5) and moves to (0, 5.25) with a
                        // count of two.
                        foreach (Vector2 p in open)
                        {
                            bool joined = false;
                            for (int i = 0; i < clusters.Count; i++)
                            {
                                if (Vector2.Distance(clusters[i], p) < 2.5f)
                                {
                                    clusters[i] = (clusters[i] * counts[i] + p) / (counts[i] + 1);
                                    counts[i] = counts[i] + 1;
                                    joined = true;
                                    break;
                                }
                            }
                            if (!joined) { clusters.Add(p); counts.Add(1); }
                        }
                        string laidAt = "";
                        int laid = 0;
                        for (int i = 0; i < clusters.Count; i++)
                        {
                            // A lone open probe is left alone; only clusters of two or more probes
                            // get a board.
                            if (counts[i] < 2) continue;
                            Vector2 spot = clusters[i];
                            GameObject board = GameObject.CreatePrimitive(PrimitiveType.Cube);
                            board.name = "DW_FrontHatchCover";
                            Collider bcol = board.GetComponent<Collider>();
                            if (bcol != null) UnityEngine.Object.Destroy(bcol);
                            board.transform.SetParent(transform, false);
                            // Each board is 2.2 m square and 0.16 m thick, laid 0.3 m above deck
                            // level at the cluster centre, without a collider.
                            board.transform.localPosition = new Vector3(spot.x, deckY + 0.3f, spot.y);
                            board.transform.localRotation = Quaternion.identity;
                            board.transform.localScale = new Vector3(2.2f, 0.16f, 2.2f);
                            Renderer br = board.GetComponent<Renderer>();
                            if (br != null) br.sharedMaterial = deckMat != null ? deckMat : fallbackMat;
                            laidAt = laidAt + "(" + spot.x.ToString("0.0") + "," + spot.y.ToString("0.0") + ")x" + counts[i] + " ";
                            laid++;
                        }
                        DWLog.Info("Sloop deck openings: grid scan found " + open.Count + " open probe(s) in " + clusters.Count + " cluster(s); laid " + laid + " board(s) at " + laidAt);
                    }
                }
                if (covered > 0) DWLog.Info("Covered " + covered + " open deck opening(s) with a solid slab: " + coveredNames + " - no more ocean showing through the NPC's deck.");
            }
            catch (Exception ex) { DWLog.Warn("CoverDeckGratings: " + ex.Message); }
        }

        /// <summary>
        /// Logs a census of her active sails and, when configured, weathers her canvas dark.
        /// </summary>
        private void DoubleSideSails()
        {
            // Runs once, 2.5 s after spawn.
            if (_sailsDoubleSided || _lifetime < 2.5f) return;
            _sailsDoubleSided = true;
            try
            {
                int listed = 0;
                StringBuilder census = new StringBuilder();
                foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
                {
                    if (r == null) continue;
                    string n = r.gameObject.name.ToLowerInvariant();
                    if (!n.Contains("sail") && !n.Contains("cloth") && !n.Contains("canvas") && !n.Contains("furl")) continue;
                    // The census lists at most 30 active sail-like renderers, each with its centre
                    // in her local frame.
                    if (r.gameObject.activeInHierarchy && listed < 30)
                    {
                        Vector3 local = transform.InverseTransformPoint(r.bounds.center);
                        census.Append(r.gameObject.name).Append("@(").Append(local.x.ToString("0.0")).Append(",").Append(local.y.ToString("0.0")).Append(",").Append(local.z.ToString("0.0")).Append(")  |  ");
                        listed++;
                    }
                }
                DWLog.Info("SAIL CENSUS (" + listed + " active): " + census);
                int hidden = 0, weathered = 0;
                foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
                {
                    if (r == null) continue;
                    string n = r.gameObject.name.ToLowerInvariant();
                    bool sail = n.Contains("sail") || n.Contains("cloth") || n.Contains("canvas") || n.Contains("furl");
                    if (!sail) continue;
                    // Rope and attachment renderers are skipped, and darkening happens only when
                    // DarkPirateSails is on.
                    if (n.Contains("rope") || n.Contains("att")) continue;
                    if (!DWConfig.DarkPirateSails.Value) continue;
                    // Reading materials gives this renderer its own instances, so the darkening
                    // stays on this ship; the array is assigned back afterward.
                    Material[] mats = r.materials;
                    bool changed = false;
                    foreach (Material m in mats)
                    {
                        if (m == null) continue;
                        Color was = m.HasProperty("_Color") ? m.GetColor("_Color") : Color.white;
                        // Each colour channel is scaled down separately and alpha is kept: a white
                        // sail becomes (0.3, 0.29, 0.27). Both _Color and _BaseColor are written
                        // so either shader family picks it up.
                        Color dark = new Color(was.r * 0.3f, was.g * 0.29f, was.b * 0.27f, was.a);
                        m.color = dark;
                        if (m.HasProperty("_Color")) m.SetColor("_Color", dark);
                        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", dark);
                        changed = true;
                    }
                    if (changed)
                    {
                        r.materials = mats;
                        weathered++;
                    }
                }
                if (hidden > 0 || weathered > 0) DWLog.Info("Canvas pass: hid " + hidden + " ghost panel(s) lying on deck, weathered " + weathered + " sail renderer(s) dark.");
            }
            catch (Exception ex) { DWLog.Warn("DoubleSideSails: " + ex.Message); }
        }

        /// <summary>
        /// Hides thin upright panels standing over her deck that are not part of her rig or
        /// structure. If none is found by name, logs a census of shape-matched panels instead.
        /// </summary>
        private void GhostPanelSweep()
        {
            // Runs once, four seconds after spawn, over active enabled renderers only.
            if (_ghostPanelsSwept || _lifetime < 4f) return;
            _ghostPanelsSwept = true;
            try
            {
                int hidden = 0;
                StringBuilder hiddenLog = new StringBuilder();
                foreach (Renderer r in GetComponentsInChildren<Renderer>(false))
                {
                    if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                    string n = r.gameObject.name.ToLowerInvariant();
                    if (n.StartsWith("dw_")) continue;
                    // Rigging, deck, rope and the hull mesh are never candidates, nor anything the
                    // mod made.
                    if (n.Contains("sail") || n.Contains("cloth") || n.Contains("mast") || n.Contains("boom") || n.Contains("yard")
                        || n.Contains("deck") || n.Contains("rope") || n.Contains("stay") || n.Contains("shroud") || n.Contains("hull with interior")) continue;
                    bool primitive = n.StartsWith("cube") || n.StartsWith("plane") || n.StartsWith("quad") || n.StartsWith("polysurface");
                    bool interior = n.Contains("interior") || n.Contains("bulkhead") || n.Contains("wall") || n.Contains("cloison")
                                    || n.Contains("cabin") || n.Contains("partition") || n.Contains("room") || n.Contains("door");
                    // Panel shape: thinnest axis at most 0.35 m, longest at least 1.5 m, and the
                    // middle axis, found as the sum less the smallest and largest, at least 1 m.
                    // Bounds of 0.1 x 2.5 x 3 pass, with a middle of 2.5.
                    Vector3 size = r.bounds.size;
                    float thin = Mathf.Min(size.x, Mathf.Min(size.y, size.z));
                    float longest = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
                    float middle = size.x + size.y + size.z - thin - longest;
                    if (thin > 0.35f || longest < 1.5f || middle < 1f) continue;
                    // It must also stand upright, more than 1 m tall and at least three times as
                    // tall as it is thin, with its centre at least 1 m above her origin.
                    bool upright = size.y > 1f && size.y >= thin * 3f;
                    if (!upright) continue;
                    Vector3 local = transform.InverseTransformPoint(r.bounds.center);
                    if (local.y < 1f) continue;
                    // Her cabin doors are exempt by name.
                    if (n == "doorrear" || n == "frontdoor" || n.Contains("reardoor") || n.Contains("frontdoor")) continue;
                    // Primitive or interior-named panels are hidden outright; any other name is
                    // hidden unless it sounds structural.
                    if (!primitive && !interior)
                    {
                        bool structural = n.Contains("rail") || n.Contains("bulwark") || n.Contains("hull") || n.Contains("deck")
                                          || n.Contains("stair") || n.Contains("ladder") || n.Contains("window");
                        if (structural) continue;
                    }
                    r.gameObject.SetActive(false);
                    hidden++;
                    if (hidden <= 12)
                        hiddenLog.Append(r.gameObject.name).Append("[").Append(size.x.ToString("0.0")).Append("x").Append(size.y.ToString("0.0")).Append("x").Append(size.z.ToString("0.0")).Append("]@y=").Append(local.y.ToString("0.0")).Append("  |  ");
                }
                if (hidden > 0)
                {
                    DWLog.Info("GHOST PANELS: hid " + hidden + " displaced panel(s) on the Xebec: " + hiddenLog);
                }
                else
                {
                    // With nothing hidden, a looser shape test between 1 and 8 m up lists up to 15
                    // candidates with their mesh names, hiding none.
                    int matched = 0;
                    StringBuilder census = new StringBuilder();
                    foreach (Renderer r in GetComponentsInChildren<Renderer>(false))
                    {
                        if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                        string n = r.gameObject.name.ToLowerInvariant();
                        if (n.StartsWith("dw_") || n.Contains("sail") || n.Contains("cloth")) continue;
                        Vector3 size = r.bounds.size;
                        float thin = Mathf.Min(size.x, Mathf.Min(size.y, size.z));
                        float longest = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
                        float middle = size.x + size.y + size.z - thin - longest;
                        if (thin > 0.35f || longest < 1.2f || middle < 0.8f) continue;
                        Vector3 local = transform.InverseTransformPoint(r.bounds.center);
                        if (local.y < 1f || local.y > 8f) continue;
                        if (matched < 15)
                        {
                            MeshFilter mf = r.GetComponent<MeshFilter>();
                            string meshName = (mf != null && mf.sharedMesh != null) ? mf.sharedMesh.name : "-";
                            census.Append(r.gameObject.name).Append("(mesh:").Append(meshName).Append(")[").Append(longest.ToString("0.0")).Append("x").Append(middle.ToString("0.0")).Append("]@y=").Append(local.y.ToString("0.0")).Append("  |  ");
                        }
                        matched++;
                    }
                    DWLog.Info("GHOST PANELS: name-net empty; PANEL CENSUS (" + matched + " shape-matched, any name): " + census);
                }
            }
            catch (Exception ex) { DWLog.Warn("GhostPanelSweep: " + ex.Message); }
        }

        /// <summary>
        /// Builds a slash-separated path upward from the transform, stopping after 12 parents so a
        /// very deep hierarchy is cut off at the top. A null transform gives NONE.
        /// </summary>
        private static string PathOf(Transform t)
        {
            if (t == null) return "NONE";
            string path = t.name;
            int depth = 0;
            while (t.parent != null && depth++ < 12)
            {
                t = t.parent;
                path = t.name + "/" + path;
            }
            return path;
        }

        /// <summary>
        /// Logs her embark colliders, their walk colliders and the walk spaces inside her hull,
        /// with the player's walk node for comparison.
        /// </summary>
        private void WalkColCensus()
        {
            // Runs once, five seconds after spawn, and only logs; nothing is changed.
            if (_walkCensusDone || _lifetime < 5f) return;
            _walkCensusDone = true;
            try
            {
                int embarks = 0;
                // The embark collider's private walkCollider field is read through Harmony's
                // AccessTools. If the field is not found, her walk nodes all log as NULL and the
                // player comparison is skipped.
                FieldInfo walkField = AccessTools.Field(typeof(BoatEmbarkCollider), "walkCollider");
                foreach (BoatEmbarkCollider ec in GetComponentsInChildren<BoatEmbarkCollider>(true))
                {
                    if (ec == null) continue;
                    embarks++;
                    Transform walk = walkField != null ? walkField.GetValue(ec) as Transform : null;
                    DWLog.Info("PIRATE WALK CENSUS: embark collider at '" + PathOf(ec.transform) + "'; its walkCollider = " + (walk == null ? "NULL" : "'" + PathOf(walk) + "'") + ".");
                }
                if (embarks == 0) DWLog.Warn("PIRATE WALK CENSUS: she has NO BoatEmbarkCollider at all - nothing pairs her hull with a walk space, so boarding her needs one authored, not just re-parented.");
                foreach (Transform t in GetComponentsInChildren<Transform>(true))
                {
                    // Walk spaces are found by a name beginning with WALK and a space, compared in
                    // upper case. Each logs its mesh colliders, how many are not convex, and the
                    // nearest rigidbody above it.
                    if (t == null || !t.name.ToUpperInvariant().StartsWith("WALK ")) continue;
                    Rigidbody above = t.GetComponentInParent<Rigidbody>();
                    int nonConvex = 0, meshCols = 0;
                    foreach (MeshCollider mc in t.GetComponentsInChildren<MeshCollider>(true))
                    {
                        if (mc == null) continue;
                        meshCols++;
                        if (!mc.convex) nonConvex++;
                    }
                    DWLog.Warn("PIRATE WALK CENSUS: '" + PathOf(t) + "' hangs INSIDE her hull. " + meshCols + " mesh collider(s), " + nonConvex + " non-convex. Rigidbody above = " + (above == null ? "none" : "'" + above.name + "' kinematic=" + above.isKinematic) + ".");
                }
                Transform playerBoat = GameState.currentBoat;
                if (playerBoat != null)
                {
                    // Only the first of his embark colliders is logged, as a single reference
                    // line.
                    foreach (BoatEmbarkCollider ec in DWGunSaves.BoatRootOf(playerBoat).GetComponentsInChildren<BoatEmbarkCollider>(true))
                    {
                        if (ec == null || walkField == null) continue;
                        Transform walk = walkField.GetValue(ec) as Transform;
                        DWLog.Info("PIRATE WALK CENSUS: for comparison, the PLAYER'S boat walk node = " + (walk == null ? "NULL" : "'" + PathOf(walk) + "'") + ".");
                        break;
                    }
                }
            }
            catch (Exception ex) { DWLog.Warn("PIRATE WALK CENSUS: " + ex.Message); }
        }

        /// <summary>
        /// Runs once, after NerveScanDelay seconds of lifetime (20 when the setting is absent), and
        /// only with a target.
        /// </summary>
        private void RunNerveScan()
        {
            if (_nerveScanned || target == null) return;
            float delay = DWConfig.NerveScanDelay != null ? DWConfig.NerveScanDelay.Value : 20f;
            if (_lifetime < delay) return;
            _nerveScanned = true;
            // The scan is taken outside the try, so a failure there is not caught here; only
            // handing the result to her nerve component is guarded.
            DWNerveScan.Result scan = DWNerveScan.Report(transform, target);
            try
            {
                DWPirateNerve nerve = DWPirateNerve.On(this);
                if (nerve != null) nerve.SetFromScan(scan);
            }
            catch (Exception ex) { DWLog.Warn("Pirate nerve: could not set her nerve from the scan - " + ex.Message); }
        }

        /// <summary>
        /// Checked every physics step once the scan has run. It is skipped after she has struck,
        /// after his colours are struck, or once she is done.
        /// </summary>
        private void ActOnNerve()
        {
            if (!_nerveScanned || _struck || _hisColoursStruck || _state == PirateState.Done) return;
            if (target == null) return;
            DWPirateNerve nerve = GetComponent<DWPirateNerve>();
            if (nerve == null || !nerve.IsSet) return;
            // Striking comes first: nerve at or below StrikeAt makes her surrender, but only if
            // she has been shocked or has counted a hit, so a low scan alone never makes her
            // strike.
            if (nerve.Nerve <= DWPirateNerve.StrikeAt && (nerve.Shocked || nerve.HitsCounted > 0))
            {
                Surrender(nerve);
            }
            else if (nerve.Nerve < DWPirateNerve.AttackAt && _state != PirateState.Flee && !_ranOnNerve)
            {
                // Once the plunder has started she does not run on nerve; during the last stand
                // she still can.
                if (_state == PirateState.Alongside && _boardPhase != BoardPhase.LastStand) return;
                _ranOnNerve = true;
                // With no shock and no hits the low nerve came from the scan itself, which picks
                // the never-came-on message.
                bool neverCame = !nerve.Shocked && nerve.HitsCounted == 0;
                DWLog.Info("DW[run " + _runNumber + "] RESULT: SHE RUNS - nerve " + nerve.Nerve.ToString("F1") + " is below " + DWPirateNerve.AttackAt.ToString("F0")
                           + (neverCame ? " at the scan; she never came on." : " after " + nerve.HitsCounted + " hit(s)")
                           + " (" + _lifetime.ToString("0") + "s, " + CurrentRange().ToString("0") + "m).");
                BreakOff(neverCame ? "She sizes you up and thinks better of it.\nShe hauls her wind and runs." : "Her nerve fails!\nShe breaks off and runs for it.");
            }
        }

        /// <summary>
        /// Makes her a surrendered prize once; later calls return at the first check.
        /// </summary>
        private void Surrender(DWPirateNerve n)
        {
            if (_struck) return;
            _struck = true;
            DWLog.Info("DW[run " + _runNumber + "] RESULT: SHE STRIKES HER COLOURS - nerve " + n.Nerve.ToString("F1") + " after " + n.HitsCounted + " hit(s), at " + _lifetime.ToString("0") + "s and " + CurrentRange().ToString("0") + "m.");
            // If she is alongside, the rail, ropes and mooring are released and his sails put back
            // before the state changes.
            if (_state == PirateState.Alongside)
            {
                LeaveRail();
                RemoveGrappleRopes();
                Ungrapple();
                RestorePlayerSails();
            }
            _state = PirateState.Surrender;
            // The prize clock starts at SurrenderSeconds, 30 by default, but DoSurrender only runs
            // it down while he is close enough to claim her.
            _surrenderTimer = DWConfig.SurrenderSeconds != null ? DWConfig.SurrenderSeconds.Value : 30f;
            _surrenderShown = -1;
            _prizePaid = false;
            StrikeBlackFlag();
            // A reason string goes into DWGunBase.PlayerGunsLocked here; BreakOff, Finish,
            // OnDestroy and both surrender exits put null back.
            DWGunBase.PlayerGunsLocked = "she has struck her colours.";
            DWNotify.Show("SHE STRIKES HER COLOURS!\nHer guns fall silent - and so do yours.", 6f);
        }

        /// <summary>
        /// Each surrender step reefs her and takes her way off; the prize logic then decides
        /// whether the clock may run.
        /// </summary>
        private void DoSurrender()
        {
            float reef = DWConfig.ReefSpeed != null ? DWConfig.ReefSpeed.Value : 0.25f;
            // Canvas falls at ReefSpeed per second: at the 0.25 default she goes from full to bare
            // in four seconds.
            _sailAmount = Mathf.MoveTowards(_sailAmount, 0f, reef * Time.fixedDeltaTime);
            Rigidbody rb = Body();
            if (rb != null && !rb.isKinematic)
            {
                // Three percent of her linear and angular velocity comes off each physics step, so
                // she drifts to a stop rather than halting dead.
                rb.velocity *= 0.97f;
                rb.angularVelocity *= 0.97f;
            }
            if (!_prizePaid)
            {
                float claimRange = DWConfig.PrizeClaimRange != null ? DWConfig.PrizeClaimRange.Value : 30f;
                // A claim range of zero or less lets the clock run at any distance.
                if (claimRange > 0f && target != null)
                {
                    float dist = Vector3.Distance(transform.position, target.position);
                    // Past the despawn distance the prize is given up: no gold, the gun lock
                    // cleared, full canvas back, and she runs. _prizePaid is set so the payout
                    // block is skipped.
                    if (DWConfig.DespawnDistance != null && dist > DWConfig.DespawnDistance.Value)
                    {
                        DWLog.Info("Surrender: the prize was never claimed - " + dist.ToString("0") + "m and out of sight. She is lost, and no gold is paid.");
                        DWNotify.Show("The prize is lost from sight.\nShe was never taken.", 5f);
                        _prizePaid = true;
                        DWGunBase.PlayerGunsLocked = null;
                        _sailAmount = DWConfig.PirateSailAmount != null ? DWConfig.PirateSailAmount.Value : 1f;
                        _state = PirateState.Flee;
                        _fleeTackChosen = false;
                        _fleeOtherBetterFor = 0f;
                        return;
                    }
                    // Out of claim range the method returns before the clock is touched, so the
                    // countdown pauses whenever he drifts off again, not just before he first
                    // arrives. A reminder goes out at most every six seconds.
                    if (dist > claimRange)
                    {
                        if (Time.time - _claimAsked > 6f)
                        {
                            _claimAsked = Time.time;
                            DWNotify.Show("She has struck her colours.\nClose within " + claimRange.ToString("0") + " m to put a prize crew aboard. (" + dist.ToString("0") + " m)", 5f);
                        }
                        if (!_claimLogged)
                        {
                            _claimLogged = true;
                            DWLog.Info("Surrender: she has struck at " + dist.ToString("0") + "m - the prize waits until he closes to " + claimRange.ToString("0") + "m.");
                        }
                        return;
                    }
                    if (_claimLogged && !_claimMet)
                    {
                        _claimMet = true;
                        DWLog.Info("Surrender: he has closed to " + dist.ToString("0") + "m - the prize crew may board and the clock runs.");
                    }
                }
            }
            // The countdown shows whole seconds rounded up, and only when the shown value changes.
            _surrenderTimer -= Time.fixedDeltaTime;
            int secs = Mathf.CeilToInt(Mathf.Max(0f, _surrenderTimer));
            if (secs != _surrenderShown)
            {
                _surrenderShown = secs;
                DWNotify.Show("She lies under your guns, colours struck.  " + secs + "s", 1.2f);
            }
            if (_surrenderTimer > 0f) return;
            // Paid once; she then sails off as a prize under full canvas in the Flee state.
            if (!_prizePaid)
            {
                _prizePaid = true;
                int gold = DWConfig.SurrenderGold != null ? DWConfig.SurrenderGold.Value : 40;
                string currency = PayPrize(gold);
                DWNotify.Show("THE PIRATES YIELD.\nA prize crew takes her in to turn over to the authorities.\nHer hull and strongbox fetch " + gold + " " + currency + ".", 12f);
                DWLog.Info("Surrender: " + gold + " " + currency + " paid to the player (the prize and her strongbox). The prize crew sails her off under struck colours - her guns stay silent to the horizon.");
            }
            DWGunBase.PlayerGunsLocked = null;
            _sailAmount = DWConfig.PirateSailAmount != null ? DWConfig.PirateSailAmount.Value : 1f;
            _state = PirateState.Flee;
            _fleeTackChosen = false;
            _fleeOtherBetterFor = 0f;
        }

        /// <summary>
        /// Adds the prize to the player's purse array in place and returns the currency name for
        /// the message.
        /// </summary>
        private static string PayPrize(int amount)
        {
            string currencyName = "gold";
            try
            {
                int[] purse = PlayerGold.currency;
                // Currency slot from config, 3 by default. An index outside the purse falls back
                // to the last slot, and a negative amount adds nothing.
                int index = DWConfig.SurrenderCurrency != null ? DWConfig.SurrenderCurrency.Value : 3;
                if (purse == null || purse.Length == 0)
                {
                    DWLog.Warn("Surrender: PlayerGold.currency unavailable - no prize paid.");
                    return currencyName;
                }
                if (index < 0 || index >= purse.Length) index = purse.Length - 1;
                purse[index] += Mathf.Max(0, amount);
                // If the currency name cannot be read, the default wording stays.
                try { currencyName = PlayerGold.GetCurrencyName(index); } catch { }
            }
            catch (Exception ex) { DWLog.Warn("Surrender: prize not paid - " + ex.Message); }
            return currencyName;
        }

        /// <summary>
        /// Hides every object named DW_BlackFlag under her; the flag staff stays up.
        /// </summary>
        private void StrikeBlackFlag()
        {
            try
            {
                int hidden = 0;
                foreach (Transform t in GetComponentsInChildren<Transform>(true))
                {
                    if (t == null || t.name != "DW_BlackFlag") continue;
                    t.gameObject.SetActive(false);
                    hidden++;
                }
                DWLog.Info("Surrender: black flag " + (hidden > 0 ? "hauled down." : "not found to haul down."));
            }
            catch (Exception ex) { DWLog.Warn("Surrender: flag - " + ex.Message); }
        }

        /// <summary>
        /// What her guns answer with. Silent once she has struck, while boarding is under way,
        /// while she is blind or quarter is on offer, and after the plunder unless the player
        /// fires on her. Running, she fights with her chasers only.
        /// </summary>
        private DWPirateBattery.Orders OrdersToHerGuns()
        {
            // Checks run in order and the first match wins; silent covers the struck, surrendered
            // and finished states.
            if (_struck || _state == PirateState.Surrender || _state == PirateState.Done)
                return DWPirateBattery.Orders.Silent;

            // Alongside she fires only in the last stand, not once the plunder has begun.
            if (_state == PirateState.Alongside && _boardPhase != BoardPhase.LastStand)
                return DWPirateBattery.Orders.Silent;

            if (_blind) return DWPirateBattery.Orders.Silent;

            // Quarter offered and not yet refused keeps her guns quiet.
            if (DWQuarter.Offered && !DWQuarter.Refused) return DWPirateBattery.Orders.Silent;

            // After the plunder she stays silent until his shot count changes. The first change is
            // logged and passed to HoldFire once, and the checks fall through; since she is then
            // in Flee, the result is chasers only.
            if (_shotsAtPlunder >= 0)
            {
                if (DWPirateBattery.PlayerShots == _shotsAtPlunder) return DWPirateBattery.Orders.Silent;
                if (!_insultLogged)
                {
                    _insultLogged = true;
                    DWLog.Info("Pirate battery: he fired on her as she left with his plunder - her chasers answer.");
                    DWPirateBattery.HoldFire("fired on as she left with the plunder");
                }
            }

            if (_state == PirateState.Flee) return DWPirateBattery.Orders.ChasersOnly;

            return DWPirateBattery.Orders.Free;
        }

        private bool _batteryArmed;

        /// <summary>
        /// Arms her battery once, after five seconds. The flag is set before the call so a failure
        /// is not retried, and FixedUpdate ticks the battery only after this.
        /// </summary>
        private void ArmBattery()
        {
            if (_batteryArmed || _lifetime < 5f) return;
            _batteryArmed = true;
            try { DWPirateBattery.ArmHer(transform); }
            catch (Exception ex) { DWLog.Warn("Pirate battery: " + ex.Message); }
        }

        private bool _cannonsShown;

        /// <summary>
        /// Hides markers, template sail libraries, high floating objects and flags, and wakes
        /// her cannon along with the gun-port parents that hold them inactive.
        /// </summary>
        private void ShowXebecCannons()
        {
            // Runs once, 4.5 s after spawn, on every hull; the woken and blocked counts are kept
            // only for the heavy hull.
            if (_cannonsShown || _lifetime < 4.5f) return;
            _cannonsShown = true;
            try
            {
                int woke = 0, still_blocked = 0;
                string blockers = "";
                foreach (Transform t in GetComponentsInChildren<Transform>(true))
                {
                    if (t == null) continue;
                    string n = t.name.ToLowerInvariant();
                    if (n.StartsWith("dw_")) continue;
                    // The name tests run in order and each match ends that transform's turn:
                    // helper markers, the template library, small objects high over the rig, flags
                    // and pennants, and only then cannon.
                    if (n.Contains("placeholder") || n.Contains("gizmo") || n.Contains("marker") || n.Contains("pyramid")
                        || n.Contains("cone") || n.Contains("helper"))
                    {
                        if (t.gameObject.activeSelf) t.gameObject.SetActive(false);
                        continue;
                    }
                    if (n.Contains("template"))
                    {
                        if (t.gameObject.activeSelf)
                        {
                            t.gameObject.SetActive(false);
                            DWLog.Info("GHOST WALLS: disabled '" + t.name + "' - the mod's TEMPLATE sail library (was active at local y="
                                       + transform.InverseTransformPoint(t.position).y.ToString("0") + "m). These were the sail-shaped slabs over her deck.");
                        }
                        continue;
                    }
                    Renderer tr = t.GetComponent<Renderer>();
                    if (tr != null && tr.enabled && t.gameObject.activeInHierarchy)
                    {
                        Vector3 local = transform.InverseTransformPoint(tr.bounds.center);
                        Vector3 size = tr.bounds.size;
                        float biggest = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
                        // A visible object whose centre is more than 36 m above her origin but
                        // less than 6 m across is hidden.
                        if (local.y > 36f && biggest < 6f)
                        {
                            DWLog.Info("HIGH OBJECT hidden: '" + t.name + "' at local y=" + local.y.ToString("0.0") + "m, size " + biggest.ToString("0.0") + "m - floating above the rig, almost certainly a marker.");
                            t.gameObject.SetActive(false);
                            continue;
                        }
                    }
                    if (n.StartsWith("sabord") || n.Contains("telltale") || n.Contains("wind_flag") || n.Contains("windflag")
                        || n.Contains("pennant") || n.Contains("pennon") || n.Contains("banner") || n.Contains("ensign")
                        || n.Contains("vane") || n.Contains("streamer") || (n.Contains("flag") && !n.StartsWith("dw_")))
                    {
                        if (t.gameObject.activeSelf) t.gameObject.SetActive(false);
                        continue;
                    }
                    // Cannon are names starting with cannon (but not containing ball) or with
                    // carronade. Each is activated along with all its renderers.
                    bool cannon = (n.StartsWith("cannon") && !n.Contains("ball")) || n.StartsWith("carronade");
                    if (!cannon) continue;
                    if (!t.gameObject.activeSelf) { t.gameObject.SetActive(true); }
                    foreach (Renderer r in t.GetComponentsInChildren<Renderer>(true))
                        if (r != null) r.enabled = true;
                    // Open the gun-port parents that hold the cannon inactive; stop at any
                    // other node.
                    Transform gp = t.parent;
                    // Climb at most six parents while the cannon is still inactive in the
                    // hierarchy, activating each gun-named parent. The first parent with any other
                    // name stops the climb, so unrelated containers are never switched on.
                    int chain = 0;
                    while (gp != null && gp != transform && !t.gameObject.activeInHierarchy && chain++ < 6)
                    {
                        string pn = gp.name.ToLowerInvariant();
                        if (pn.Contains("cannon") || pn.Contains("gun") || pn.Contains("artiller") || pn.Contains("sabord") || pn.Contains("batter"))
                        {
                            if (!gp.gameObject.activeSelf) gp.gameObject.SetActive(true);
                            gp = gp.parent;
                        }
                        else break;
                    }
                    if (!_heavyHull) continue;
                    if (t.gameObject.activeInHierarchy) woke++;
                    else
                    {
                        still_blocked++;
                        if (blockers.Length < 200 && t.parent != null && !blockers.Contains(t.parent.name)) blockers += t.parent.name + "; ";
                    }
                }
                if (woke > 0)
                    DWLog.Info("XEBEC GUNS: woke " + woke + " cannon/sabord object(s) on deck." + (still_blocked > 0 ? " " + still_blocked + " still blocked by inactive parent(s): " + blockers + "- tell me these names and I'll open them next build." : ""));
                else DWLog.Info("XEBEC GUNS: found none to wake (" + still_blocked + " blocked by: " + blockers + ") - the guns may live under a differently-named container; the blocking names above are the lead.");
            }
            catch (Exception ex) { DWLog.Warn("ShowXebecCannons: " + ex.Message); }
        }

        /// <summary>
        /// The skull-and-crossed-bones texture. A PNG in the plugin folder wins; otherwise a
        /// 64 px one is painted.
        /// </summary>
        private static Texture2D JollyRoger()
        {
            // Built once and shared by every pirate through the static field.
            if (_jollyRoger != null) return _jollyRoger;
            try
            {
                string dir = Path.GetDirectoryName(typeof(DangerousWatersPlugin).Assembly.Location);
                if (!string.IsNullOrEmpty(dir))
                {
                    // The first of these file names that exists beside the plugin and loads as an
                    // image wins; LoadImage resizes the 2 x 2 placeholder to the file's size.
                    string[] candidates = new string[] { "pirate_flag.png", "jolly_roger.png", "flag.png" };
                    foreach (string file in candidates)
                    {
                        string path = Path.Combine(dir, file);
                        if (!File.Exists(path)) continue;
                        Texture2D loaded = new Texture2D(2, 2);
                        if (ImageConversion.LoadImage(loaded, File.ReadAllBytes(path)))
                        {
                            loaded.wrapMode = TextureWrapMode.Clamp;
                            _jollyRoger = loaded;
                            DWLog.Info("Black flag: flying '" + file + "' from the plugin folder.");
                            return _jollyRoger;
                        }
                    }
                }
            }
            catch (Exception ex) { DWLog.Warn("Flag PNG load: " + ex.Message); }

            // Painted fallback: each pixel is mapped to u and v from -0.5 to just under 0.5 around
            // the centre, starts black, and turns bone-coloured inside the drawn shapes.
            Texture2D tex = new Texture2D(64, 64);
            Color black = new Color(0.02f, 0.02f, 0.025f);
            Color bone = new Color(0.93f, 0.92f, 0.87f);
            Color[] pixels = new Color[64 * 64];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = black;
            for (int py = 0; py < 64; py++)
            {
                for (int px = 0; px < 64; px++)
                {
                    float u = (px - 32f) / 64f;
                    float v = (py - 32f) / 64f;
                    bool white = false;
                    // Crossed bones with knobbed ends.
                    float boneY = v + 0.2f;
                    // Each bone is a thin band along a line of slope plus or minus 0.55, cut off
                    // at the sides, with a round knob at each of its two ends.
                    if (Mathf.Abs(boneY - u * 0.55f) < 0.035f && Mathf.Abs(u) < 0.34f) white = true;
                    if (Mathf.Abs(boneY + u * 0.55f) < 0.035f && Mathf.Abs(u) < 0.34f) white = true;
                    foreach (float ex in new float[] { -0.34f, 0.34f })
                    {
                        foreach (float ey in new float[] { -0.19f, 0.19f })
                            if (new Vector2(u - ex, boneY - ey).magnitude < 0.055f) white = true;
                    }
                    // Skull and jaw.
                    float skullY = v - 0.14f;
                    // The cranium is an ellipse and the jaw a rectangle below its centre. Eyes,
                    // nose and a row of teeth are then cut back to black, but only where the skull
                    // had turned the pixel white.
                    bool cranium = new Vector2(u / 0.3f, skullY / 0.26f).magnitude < 1f;
                    bool jaw = Mathf.Abs(u) < 0.16f && skullY < 0f && skullY > -0.3f;
                    if (cranium || jaw) white = true;
                    if (white)
                    {
                        // Eyes, nose and teeth.
                        if (new Vector2(u + 0.11f, skullY - 0.04f).magnitude < 0.075f) white = false;
                        if (new Vector2(u - 0.11f, skullY - 0.04f).magnitude < 0.075f) white = false;
                        if (Mathf.Abs(u) < 0.035f && skullY < -0.06f && skullY > -0.14f) white = false;
                        if (skullY < -0.18f && skullY > -0.3f && Mathf.Repeat(u * 22f, 1f) < 0.35f) white = false;
                    }
                    // Row-major with row 0 at the bottom, the order SetPixels expects.
                    pixels[py * 64 + px] = white ? bone : black;
                }
            }
            tex.SetPixels(pixels);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.Apply();
            _jollyRoger = tex;
            return tex;
        }

        /// <summary>
        /// Flies the black flag from her tallest mast whose top stands over the hull.
        /// </summary>
        private void HoistBlackFlag()
        {
            // Runs once, 3.5 s after spawn, and adds nothing if a flag already exists as her
            // child.
            if (_flagHoisted || _lifetime < 3.5f) return;
            _flagHoisted = true;
            try
            {
                if (transform.Find("DW_BlackFlag") != null) return;

                Transform bestMast = null;
                float bestTop = float.MinValue;
                Vector3 bestPoint = Vector3.zero;
                foreach (Transform t in GetComponentsInChildren<Transform>(true))
                {
                    if (t == null || !t.gameObject.activeInHierarchy) continue;
                    string n = t.name.ToLowerInvariant();
                    // Candidate masts: active, named mast, and not a bowsprit, sail, cloth,
                    // lateen, clone or mod object. A mast with no renderer borrows the first child
                    // named mast that has one.
                    if (!n.Contains("mast") || n.Contains("bowsprit")) continue;
                    if (n.StartsWith("dw_")) continue;
                    if (n.Contains("sail") || n.Contains("cloth") || n.Contains("lateen")) continue;
                    if (n.Contains("(clone)")) continue;

                    Renderer r = t.GetComponent<Renderer>();
                    if (r == null)
                    {
                        foreach (Transform child in t)
                        {
                            string cn = child.name.ToLowerInvariant();
                            if (!cn.Contains("mast")) continue;
                            if (cn.Contains("sail") || cn.Contains("cloth")) continue;
                            Renderer cr = child.GetComponent<Renderer>();
                            if (cr != null) { r = cr; break; }
                        }
                    }
                    if (r == null) continue;

                    float topY = r.bounds.max.y;
                    float height = topY - transform.position.y;
                    // Its top must stand between 3 and 45 m above her origin.
                    if (height > 45f || height < 3f) continue;

                    // Only masts whose top stays over the hull are eligible.
                    Vector3 hullLocal = transform.InverseTransformPoint(new Vector3(r.bounds.center.x, topY, r.bounds.center.z));
                    // Its top must also sit within 4 m athwartships and 22 m fore and aft of her
                    // origin. Of the masts that pass, the one with the highest top wins.
                    if (Mathf.Abs(hullLocal.x) > 4f || Mathf.Abs(hullLocal.z) > 22f)
                    {
                        DWLog.Info("Flag: rejected mast '" + t.name + "' - its top sits at local ("
                                   + hullLocal.x.ToString("0.0") + ", " + hullLocal.z.ToString("0.0") + "), off the hull. Not part of her standing rig.");
                        continue;
                    }
                    if (topY > bestTop)
                    {
                        bestTop = topY;
                        bestPoint = new Vector3(r.bounds.center.x, topY, r.bounds.center.z);
                        bestMast = t;
                    }
                }

                if (bestMast == null) { DWLog.Info("Black flag: no mast found to fly her from."); return; }

                // Parent first, then position.
                GameObject flag = GameObject.CreatePrimitive(PrimitiveType.Cube);
                // The cube's collider is removed so the flag cannot be walked into or hit.
                flag.name = "DW_BlackFlag";
                Collider bc = flag.GetComponent<Collider>();
                if (bc != null) UnityEngine.Object.Destroy(bc);
                // Scale is set before parenting without keeping world pose, so it stays a local
                // scale under the mast.
                flag.transform.localScale = new Vector3(0.05f, 2.2f, 3.4f);
                flag.transform.SetParent(bestMast, false);

                // The flag faces her backward direction and hangs 1.6 m aft of the mast top. Its
                // centre ends 0.1 m above the top once the 1.4 m drop and the 1.5 m lift are
                // combined.
                Vector3 away = -transform.forward; away.y = 0f; away.Normalize();
                Vector3 target = bestPoint + away * 1.6f + Vector3.down * 1.4f;
                flag.transform.position = target + Vector3.up * 1.5f;
                flag.transform.rotation = Quaternion.LookRotation(away, Vector3.up);

                // The staff stands 0.9 m above the mast top, world-upright, and also has its
                // collider removed.
                GameObject staff = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                staff.name = "DW_FlagStaff";
                Collider sc = staff.GetComponent<Collider>();
                if (sc != null) UnityEngine.Object.Destroy(sc);
                staff.transform.SetParent(bestMast, false);
                staff.transform.localScale = Vector3.one;
                staff.transform.position = bestPoint + Vector3.up * 0.9f;
                staff.transform.rotation = Quaternion.identity;
                staff.transform.localScale = new Vector3(0.07f, 0.9f, 0.07f);
                Renderer rs = staff.GetComponent<Renderer>();
                if (rs != null)
                {
                    Material sm = rs.material;
                    sm.color = new Color(0.23f, 0.16f, 0.1f);
                    if (sm.HasProperty("_Glossiness")) sm.SetFloat("_Glossiness", 0.1f);
                }
                Renderer flagRenderer = flag.GetComponent<Renderer>();
                if (flagRenderer != null)
                {
                    // A white tint lets the texture show its own colours; gloss, metal and
                    // emission are zeroed so the flag does not shine.
                    Material m = flagRenderer.material;
                    Texture2D tex = JollyRoger();
                    Color white = Color.white;
                    m.color = white;
                    if (m.HasProperty("_Color")) m.SetColor("_Color", white);
                    if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", white);
                    if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", tex);
                    if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0f);
                    if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
                    if (m.HasProperty("_EmissionColor")) { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", Color.black); }
                    flagRenderer.material = m;
                }
                DWLog.Info("Black flag bolted to '" + bestMast.name + "' at " + bestTop.ToString("0.0")
                           + "m (parented BEFORE placing, so she cannot drift free) - she flies her colours.");
            }
            catch (Exception ex) { DWLog.Warn("HoistBlackFlag: " + ex.Message); }
        }

        /// <summary>
        /// Lifetime at which the next headsail pass is due, and whether its log line has been
        /// written.
        /// </summary>
        private float _nextTrimHold;
        private bool _trimLogged;

        /// <summary>
        /// Lifetime of the next sail push during the first 25 s, and whether it has been logged.
        /// </summary>
        private float _nextCanvasPush;
        private bool _canvasLogged;

        /// <summary>
        /// Calms her headsails: disables their JibAngleMaster and damps their bodies.
        /// </summary>
        private void SteadyTheStaysails()
        {
            // From six seconds on, every quarter second. Each pass disables any jib controller
            // found enabled, catching ones switched back on, and raises each jib body's angular
            // drag to at least 8.
            if (_lifetime < 6f) return;
            if (_lifetime < _nextTrimHold) return;
            _nextTrimHold = _lifetime + 0.25f;
            try
            {
                int disabled = 0, damped = 0;
                foreach (JibAngleMaster jam in GetComponentsInChildren<JibAngleMaster>(true))
                {
                    if (jam == null) continue;
                    if (jam.enabled)
                    {
                        jam.enabled = false;
                        disabled++;
                    }
                }
                foreach (JibAngleMaster jam in GetComponentsInChildren<JibAngleMaster>(true))
                {
                    if (jam == null) continue;
                    Rigidbody rb = jam.GetComponent<Rigidbody>();
                    if (rb != null && rb.angularDrag < 8f)
                    {
                        rb.angularDrag = 8f;
                        damped++;
                    }
                }
                if ((disabled > 0 || damped > 0) && !_trimLogged)
                {
                    _trimLogged = true;
                    DWLog.Info("Headsails calmed: disabled JibAngleMaster on " + disabled + " jib(s), damped " + damped + " sail body/bodies. (Hinge CLAMPING was removed - it broke the Xebec's cloth badly.)");
                }
            }
            catch (Exception ex) { DWLog.Warn("SteadyTheStaysails: " + ex.Message); }
        }

        /// <summary>
        /// With no target the range reads as float.MaxValue, which every range comparison here
        /// takes as very far.
        /// </summary>
        private float CurrentRange()
        {
            if (target == null) return float.MaxValue;
            return Vector3.Distance(transform.position, target.position);
        }

        /// <summary>
        /// Fog and dark cannot blind her once she is alongside, grappled or done.
        /// </summary>
        private void UpdateFogSight()
        {
            if (_state == PirateState.Alongside || _state == PirateState.Done || _locked)
            {
                _blind = false;
                return;
            }
            float range = CurrentRange();
            // DWFog decides from her current blindness and the range; nothing changes unless its
            // answer differs.
            bool blind = DWFog.Blind(_blind, range);
            if (blind == _blind) return;
            _blind = blind;
            if (blind)
            {
                // On losing sight she freezes her present flat heading for Pursue to hold, falling
                // back to world forward if her bow points nearly straight up or down.
                _blindCourse = transform.forward;
                _blindCourse.y = 0f;
                if (_blindCourse.sqrMagnitude < 0.01f) _blindCourse = Vector3.forward;
                _blindCourse.Normalize();
                float heading = Quaternion.LookRotation(_blindCourse, Vector3.up).eulerAngles.y;
                string why = DWFog.Why;
                DWLog.Info("BLIND (" + why + "): she loses sight of you at " + range.ToString("0") + " m (her sight in this " + DWFog.Sight.ToString("0") + " m) - " + DWFog.Measured() + ". Holding her course " + heading.ToString("0") + " deg, guns silent.");
                DWNotify.Show(why == "night" ? "The dark closes between you." : "The fog closes between you.", 4f);
            }
            else
            {
                string sighted = DWFog.Poor
                    ? "she sights you again at " + range.ToString("0") + " m"
                    : "the " + (_lostIn == "night" ? "day comes" : "fog thins") + " - she sights you at " + range.ToString("0") + " m";
                DWLog.Info("SIGHTED: " + sighted + " - " + DWFog.Measured() + ". The chase is on.");
            }
            // The reason kept is the one from the last time she went blind.
            _lostIn = blind ? DWFog.Why : _lostIn;
        }

        /// <summary>
        /// Everything runs here, only while the game is playing, on the fixed step.
        /// </summary>
        void FixedUpdate()
        {
            if (!GameState.playing) return;
            _lifetime += Time.fixedDeltaTime;
            SteadyTheStaysails();
            // For her first three seconds she is set level each step, keeping her yaw, with her
            // spin zeroed, while she settles.
            if (_lifetime < 3f)
            {
                // Hold her upright while she settles.
                Rigidbody rb = Body();
                if (rb != null)
                {
                    rb.angularVelocity = Vector3.zero;
                    Vector3 e = transform.eulerAngles;
                    transform.rotation = Quaternion.Euler(0f, e.y, 0f);
                }
            }
            // Housekeeping passes. Each checks its own lifetime threshold and done flag, so most
            // of these calls return at once.
            GuardCurrentBoat();
            MaintainCollisionIgnore();
            ShedDisguise();
            KeepSaveComponentsOff();
            PurgeMooringRopes();
            RigMastsByHand();
            CoverDeckGratings();
            DoubleSideSails();
            GhostPanelSweep();
            ShowXebecCannons();
            ArmBattery();
            // The target is re-read while it is null, so the fog, quarter, nerve and battery calls
            // get the current boat.
            if (target == null) target = GameState.currentBoat;
            UpdateFogSight();
            DWQuarter.Tick(target);
            RunNerveScan();
            ActOnNerve();
            // Her gun orders are worked out fresh every step from her state.
            if (_batteryArmed) DWPirateBattery.Tick(transform, target, this, OrdersToHerGuns());
            HoistBlackFlag();
            WalkColCensus();
            DWRopeProbe.Tick(transform);
            TickHeelProbe();

            // The lifetime limit ends her in any state except Done; the return skips the rest of
            // the step.
            if (_lifetime > MaxLifetimeSeconds && _state != PirateState.Done)
            {
                DWLog.Info("Pirate exceeded max lifetime - despawning.");
                Finish();
                return;
            }

            if (_lifetime < CleanUpSeconds) CleanUpPatrol();

            // If no reef controllers have been found yet, keep looking every step, since masts may
            // build their default canvas late.
            if (_reefs == null || _reefs.Length == 0)
            {
                _reefs = SailControl.CollectSails(transform);
                if (_reefs != null && _reefs.Length != 0) DWLog.Info("Pirate rigged herself: found " + _reefs.Length + " sail(s) once her masts built their default canvas.");
            }
            // The canvas held each step is the lowest of her ordered amount, the heel cap and the
            // hove-to cap.
            SailControl.HoldSails(_reefs, EaseWhenPressed());

            // During her first 25 seconds, while not grappled, alongside or surrendered, every
            // half-second the sails are pushed straight to the ordered amount, and a larger set of
            // reef controllers replaces the held one.
            if (!_locked && _state != PirateState.Alongside && _state != PirateState.Surrender && _lifetime < 25f)
            {
                if (_lifetime >= _nextCanvasPush)
                {
                    _nextCanvasPush = _lifetime + 0.5f;
                    int forced = SailControl.SetSailsInstantly(transform, _sailAmount);
                    if (forced > 0 && !_canvasLogged)
                    {
                        _canvasLogged = true;
                        DWLog.Info("Canvas set: forced " + forced + " reef controller(s) to full sail at spawn - she sails in dressed, and only furls at the grapple.");
                    }
                    RopeControllerSailReef[] fresh = SailControl.CollectSails(transform);
                    if (fresh != null && fresh.Length > (_reefs == null ? 0 : _reefs.Length)) _reefs = fresh;
                }
            }

            // Without a boat there is nothing to steer for, so the state switch is skipped.
            if (target == null)
            {
                target = GameState.currentBoat;
                if (target == null) return;
            }

            // Sweeps belong to Pursue only; any other state ships them.
            if (_state != PirateState.Pursue) _sweeps = false;
            switch (_state)
            {
                case PirateState.Approach: DoApproach(); break;
                case PirateState.Pursue: DoPursue(); break;
                case PirateState.Alongside: DoAlongside(); break;
                case PirateState.Flee: DoFlee(); break;
                case PirateState.Surrender: DoSurrender(); break;
            }

            // Extra collision-ignore passes: once on first closing inside 80 m, every 15 s while
            // inside 60 m, and once on grappling, to cover colliders added since the last pass.
            if (!_closeSweepDone && CurrentRange() < 80f)
            {
                _closeSweepDone = true;
                IgnorePlayerBoatCollision();
            }
            if (Time.time >= _nextNearSweep && CurrentRange() < 60f)
            {
                _nextNearSweep = Time.time + 15f;
                IgnorePlayerBoatCollision();
            }
            if (_locked && !_grappleSweepDone)
            {
                _grappleSweepDone = true;
                IgnorePlayerBoatCollision();
            }
            // Measuring is retried here until it succeeds; the fender is ticked every step with
            // whatever measurements exist.
            MeasureHulls();
            _fender.Tick(transform, Body(), PlayerBoatRoot(), _hisHalfLen, _hisHalfBeam, _hisCentre, _herHalfLen, _herHalfBeam, _herCentre);
        }

        /// <summary>
        /// Runs on her first step: numbers the run from the shared counter, picks her side from
        /// where she lies, steers once, announces her and hands over to Pursue.
        /// </summary>
        private void DoApproach()
        {
            _laneChosen = true;
            _runNumber = ++_runCounter;
            _laneSide = ChooseBoardingSide();
            SteerAlongsideLane(CurrentRange());
            float range = CurrentRange();
            if (!_announced)
            {
                _announced = true;
                DWNotify.Show("Sail ho!\nShe flies the black flag.", 5f);
                DWLog.Info("Pirate announced to player at " + range.ToString("0") + "m");
            }
            _state = PirateState.Pursue;
        }

        /// <summary>Shortens sail when she heels past the configured angle.</summary>
        private float EaseWhenPressed()
        {
            // Easing is off at zero or below. The heel cap is then reset and the hove-to cap
            // bypassed as well, leaving only her ordered canvas.
            float easeAt = DWConfig.PirateEaseHeel != null ? DWConfig.PirateEaseHeel.Value : 12f;
            if (easeAt <= 0f)
            {
                _pressedCap = 1f;
                _eased = false;
                return _sailAmount;
            }
            try
            {
                // Heel comes from how far her right vector tips up or down: right.y of 0.2 is
                // about 11.5 degrees. The average follows it with a time constant of about 1.5 s.
                float heel = Mathf.Abs(Mathf.Asin(Mathf.Clamp(transform.right.y, -1f, 1f)) * Mathf.Rad2Deg);
                _heelAvg = Mathf.Lerp(_heelAvg, heel, Time.fixedDeltaTime / 1.5f);
                float over = _heelAvg - easeAt;
                // Within 1.5 degrees of the easing angle nothing changes. Past it the cap falls
                // 0.012 per degree per second and recovers at half that rate; averaging 20 degrees
                // against 12, it falls 0.096 a second, held between 0.1 and 1.
                if (Mathf.Abs(over) > 1.5f)
                {
                    float rate = over > 0f ? 0.012f : 0.006f;
                    _pressedCap = Mathf.Clamp(_pressedCap - over * rate * Time.fixedDeltaTime, 0.1f, 1f);
                }
                // The log flips with hysteresis: on below 0.75, off above 0.97.
                if (!_eased && _pressedCap < 0.75f)
                {
                    _eased = true;
                    DWLog.Info("EASED: she is pressed " + _heelAvg.ToString("0") + " deg - shortening sail (eases above " + easeAt.ToString("0") + " deg; canvas walks to whatever holds her there).");
                }
                else if (_eased && _pressedCap > 0.97f)
                {
                    _eased = false;
                    DWLog.Info("EASED: she stands up at " + _heelAvg.ToString("0") + " deg - full canvas again.");
                }
            }
            catch { }
            return Mathf.Min(_sailAmount, Mathf.Min(_pressedCap, HoveToCap()));
        }

        /// <summary>
        /// Speed in m/s along his keel below which he reads as hove to or stopped; 2.5 when unset.
        /// </summary>
        private static float HoveEnter
        {
            get { return DWConfig.HoveEnter != null ? DWConfig.HoveEnter.Value : 2.5f; }
        }

        /// <summary>
        /// The speed he must exceed to read as under way again, kept at least 0.1 above the
        /// entering threshold so the two cannot cross.
        /// </summary>
        private static float HoveLeave
        {
            get
            {
                float leave = DWConfig.HoveLeave != null ? DWConfig.HoveLeave.Value : 3.5f;
                return Mathf.Max(leave, HoveEnter + 0.1f);
            }
        }

        /// <summary>
        /// Canvas cap for coming alongside a prize that has no way on: she closes under
        /// shortened sail, and shakes out again if she stops closing.
        /// </summary>
        private float HoveToCap()
        {
            // Eligible only after the star, before grappling, in Pursue, and less than HoveAstern
            // metres astern of his waist; otherwise the hove-to reading drops.
            bool eligible = _atBlueStar && !_locked && _state == PirateState.Pursue && _aheadOfWaist > -HoveAstern;
            float way = Mathf.Abs(_hisAlongKeel);
            bool hove = _hoveTo;
            // Hysteresis on his way: on below HoveEnter, off above HoveLeave.
            if (!eligible) hove = false;
            else if (!_hoveTo && way < HoveEnter) hove = true;
            else if (_hoveTo && way > HoveLeave) hove = false;
            // Going hove to needs HoveDwell seconds since the last change; dropping it takes
            // effect at once.
            if (hove != _hoveTo && (!(hove && eligible) || Time.time - _hoveChanged >= HoveDwell))
            {
                _hoveTo = hove;
                _hoveChanged = Time.time;
                DWLog.Info(_hoveTo
                    ? "DW[run " + _runNumber + "] HOVE-TO PRIZE: you have no way on to speak of (" + _hisAlongKeel.ToString("0.00") + " m/s along your keel) - she reads you as hove to and comes alongside under bare steerage."
                    : "DW[run " + _runNumber + "] canvas back on - you are under way again (" + _hisAlongKeel.ToString("0.00") + " m/s), or she is going round.");
            }
            float reefRate = DWConfig.ReefSpeed != null ? DWConfig.ReefSpeed.Value : 0.5f;
            if (reefRate <= 0f) reefRate = 0.5f;
            float cap = 1f;
            if (_hoveTo)
            {
                // While hove to, the cap ramps from HoveCanvas to full over HoveRamp metres: on a
                // run-down by range to the slot less 10 m, otherwise by distance astern. With 30 m
                // to the slot the ramp is 0.5 and the cap about 0.58. More than 40 m astern, off a
                // run-down, she keeps full canvas.
                float ramp = _runDown ? Mathf.Clamp01((RangeToSlot() - 10f) / HoveRamp) : Mathf.Clamp01(-_aheadOfWaist / HoveRamp);
                if (_runDown || _aheadOfWaist > -40f) cap = Mathf.Lerp(HoveCanvas, 1f, ramp);
            }
            // If she sits under a reduced cap more than 6 m astern for over 25 seconds, she shakes
            // out to full until that clears.
            if (cap < 0.99f && _aheadOfWaist < -6f)
            {
                if (_stuckSince <= 0f) _stuckSince = Time.time;
                else if (Time.time - _stuckSince > 25f)
                {
                    cap = 1f;
                    if (!_shookOut)
                    {
                        _shookOut = true;
                        DWLog.Info("DW[run " + _runNumber + "] SHE SHAKES OUT: " + (-_aheadOfWaist).ToString("0") + " m astern under shortened sail and not closing for 25s - whatever read him as stopped was wrong. Full canvas until she is up with him.");
                    }
                }
            }
            else
            {
                _stuckSince = 0f;
                _shookOut = false;
            }
            // The cap falls at the reef rate but, while eligible, rises at a quarter of it: from
            // 0.15 to full at a reef rate of 0.5 that takes about 6.8 s.
            float rate = cap <= _stopCap ? reefRate : eligible ? reefRate * 0.25f : reefRate;
            _stopCap = Mathf.MoveTowards(_stopCap, cap, rate * Time.fixedDeltaTime);
            return _stopCap;
        }

        /// <summary>
        /// Adds the probe to her body's object once, then ticks it with the canvas she is actually
        /// carrying and a phase label.
        /// </summary>
        private void TickHeelProbe()
        {
            try
            {
                Rigidbody rb = Body();
                if (rb == null || target == null) return;
                if (_heelProbe == null) _heelProbe = rb.gameObject.AddComponent<DWHeelProbe>();
                string phase = _locked ? "locked alongside"
                    : _state == PirateState.Alongside ? "alongside/" + _boardPhase
                    : _atBlueStar ? _state + "/box"
                    : _state + "/run";
                _heelProbe.Tick(target, rb, Mathf.Min(_sailAmount, Mathf.Min(_pressedCap, _stopCap)), phase);
            }
            catch (Exception ex) { DWLog.Warn("Heel probe tick: " + ex.Message); }
        }

        /// <summary>
        /// Her heel in degrees, positive when she leans toward his side and negative when she leans
        /// away.
        /// </summary>
        private float HeelTowardHim(Transform boat)
        {
            if (boat == null) return 0f;
            float heel = Mathf.Asin(Mathf.Clamp(transform.right.y, -1f, 1f)) * Mathf.Rad2Deg;
            Vector3 toHim = boat.position - transform.position;
            toHim.y = 0f;
            float side = Mathf.Sign(Vector3.Dot(toHim, transform.right));
            if (side == 0f) side = 1f;
            return -heel * side;
        }

        /// <summary>
        /// The road to the star; if she lies close by his side ahead of his stern, she first
        /// goes round by his beam.
        /// </summary>
        private Vector3 RoadToStar(Transform boat, Vector3 course, Vector3 blueStar)
        {
            // The ordinary road runs straight to the star.
            Vector3 road = blueStar - transform.position;
            road.y = 0f;
            Vector3 fromHim = transform.position - boat.position;
            fromHim.y = 0f;
            float ahead = Vector3.Dot(fromHim, course);
            float across = Vector3.Dot(fromHim, boat.right);
            // If she is not well astern of him (less than his half-length plus 8 m behind his
            // origin), within 30 m of his centreline and within 120 m of him, she aims for a point
            // his half-length plus 15 m astern and 30 m out on her side. With a half-length of 10
            // that is 25 m astern and 30 m out.
            if (ahead > -_hisHalfLen - 8f && Mathf.Abs(across) < 30f && fromHim.magnitude < 120f)
            {
                float side = across >= 0f ? 1f : -1f;
                Vector3 roundPoint = boat.position - course * (_hisHalfLen + 15f) + boat.right * side * 30f;
                road = roundPoint - transform.position;
                road.y = 0f;
                if (Time.time >= _nextRoundLog)
                {
                    _nextRoundLog = Time.time + 3f;
                    DWLog.Info("DW[run " + _runNumber + "] ROUND HIS BEAM: she lies " + ahead.ToString("0") + " m ahead of your waist, " + Mathf.Abs(across).ToString("0") + " m off your " + (side > 0f ? "starboard" : "larboard") + " side - going round by your beam before the run for the star.");
                }
            }
            return road;
        }

        /// <summary>
        /// Retries every two seconds until his hull can be measured; her own hull falls back to 10
        /// by 4 m.
        /// </summary>
        private void MeasureHulls()
        {
            if (_hullsMeasured || target == null) return;
            if (_lifetime < _nextHullTry) return;
            float hisLen, hisBeam, herLen, herBeam;
            Vector3 hisCentre;
            if (!HullSize(target, out hisLen, out hisBeam, out hisCentre))
            {
                _nextHullTry = _lifetime + 2f;
                DWLog.Warn("Hulls measured: could not measure the player's hull yet - trying again in 2 s.");
                return;
            }
            Vector3 herCentre;
            if (!HullSize(transform, out herLen, out herBeam, out herCentre))
            {
                herLen = 10f;
                herBeam = 4f;
                herCentre = Vector3.zero;
            }
            _hullsMeasured = true;
            _hisCentre = hisCentre;
            _herCentre = herCentre;
            // With his hull 12 x 4, hers 20 x 6 and a 2 m gap, her station sits 7 m abeam and the
            // keep-out box is 18 m long and 6 m wide.
            float gap = DWConfig.FenderGap != null ? DWConfig.FenderGap.Value : 2f;
            _stationOffset = (hisBeam + herBeam) * 0.5f + gap;
            _keepOutBeam = (hisBeam + herBeam) * 0.5f + gap * 0.5f;
            _keepOutLength = (hisLen + herLen) * 0.5f + gap;
            _hisHalfLen = hisLen * 0.5f;
            _hisHalfBeam = hisBeam * 0.5f;
            _herHalfLen = herLen * 0.5f;
            _herHalfBeam = herBeam * 0.5f;
            DWLog.Info(string.Format("Hulls measured: player {0:0}x{1:0}m (centre {7:0.0}m fwd, {8:0.0}m stbd of his origin), pirate {2:0}x{3:0}m (centre {9:0.0}m fwd of hers) -> station {4:0}m abeam, keep-out {5:0}x{6:0}m",
                hisLen, hisBeam, herLen, herBeam, _stationOffset, _keepOutLength, _keepOutBeam, hisCentre.z, hisCentre.x, herCentre.z));
        }

        /// <summary>
        /// Length, beam and centre of a ship, from the local bounds of her hull and deck meshes.
        /// </summary>
        private static bool HullSize(Transform anyPartOfShip, out float length, out float beam, out Vector3 centre)
        {
            // Climbs from any part of the ship to the node just below the floating origin, at most
            // 20 steps, and measures from there.
            length = beam = 0f;
            centre = Vector3.zero;
            Transform origin = FloatingOriginManager.instance != null ? FloatingOriginManager.instance.transform : null;
            Transform root = anyPartOfShip;
            int depth = 0;
            while (root.parent != null && root.parent != origin && depth++ < 20) root = root.parent;
            bool any = false;
            float minX = 0f, maxX = 0f, minZ = 0f, maxZ = 0f;
            foreach (MeshFilter mf in root.GetComponentsInChildren<MeshFilter>(false))
            {
                if (mf == null || mf.sharedMesh == null) continue;
                Renderer r = mf.GetComponent<Renderer>();
                // Only active, enabled renderers whose object is named hull or deck count.
                if (r == null || !r.enabled) continue;
                string n = mf.gameObject.name.ToLowerInvariant();
                if (!n.Contains("hull") && !n.Contains("deck")) continue;
                Bounds b = mf.sharedMesh.bounds;
                Vector3 c = b.center;
                Vector3 ext = b.extents;
                // All eight corners of each mesh's local bounds are carried into the root's frame
                // and the horizontal extremes kept, so rotated or offset parts are measured where
                // they sit.
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 p = c + new Vector3((corner & 1) == 0 ? -ext.x : ext.x, (corner & 2) == 0 ? -ext.y : ext.y, (corner & 4) == 0 ? -ext.z : ext.z);
                    Vector3 local = root.InverseTransformPoint(mf.transform.TransformPoint(p));
                    if (!any)
                    {
                        minX = maxX = local.x;
                        minZ = maxZ = local.z;
                        any = true;
                    }
                    else
                    {
                        if (local.x < minX) minX = local.x;
                        if (local.x > maxX) maxX = local.x;
                        if (local.z < minZ) minZ = local.z;
                        if (local.z > maxZ) maxZ = local.z;
                    }
                }
            }
            if (!any) return false;
            float spanX = Mathf.Abs(maxX - minX);
            float spanZ = Mathf.Abs(maxZ - minZ);
            // The longer span is the length and the shorter the beam, whichever axis they lie on.
            // A beam over half the length is replaced by 0.28 of the length, so spans of 10 and 8
            // give a beam of 2.8.
            length = Mathf.Max(spanX, spanZ);
            beam = Mathf.Min(spanX, spanZ);
            centre = new Vector3((minX + maxX) * 0.5f, 0f, (minZ + maxZ) * 0.5f);
            if (beam > length * 0.5f) beam = length * 0.28f;
            // A ship a metre long or less counts as not measured.
            return length > 1f;
        }

        /// <summary>
        /// Her approach helm: held alongside once grappled; otherwise a run for the star
        /// (astern of him, or ahead when he is close-hauled), then into the box on his beam,
        /// or straight at the slot when he has stopped.
        /// </summary>
        private void SteerAlongsideLane(float range)
        {
            // The whole approach helm for one step, called from Pursue and from alongside. Each
            // branch below either steers and returns or falls through to the next stage, and the
            // flags it sets carry the stage from step to step.
            MeasureHulls();
            Transform hull = PlayerBoatRoot();
            if (hull == null) return;
            Vector3 course = hull.forward;
            course.y = 0f;
            if (course.sqrMagnitude < 0.01f) return;
            course.Normalize();

            // Grappled: no mark to steer for. A spring pulls her toward her station abeam of him
            // and matches his velocity; the result is an acceleration, multiplied by her mass into
            // a force.
            if (_locked)
            {
                _sweeps = false;
                Rigidbody rb = Body();
                if (rb == null || rb.isKinematic) return;
                Vector3 station = hull.position + hull.right * _laneSide * _stationOffset;
                Vector3 toStation = station - transform.position;
                toStation.y = 0f;
                Rigidbody hisRb = hull.GetComponentInParent<Rigidbody>();
                Vector3 hisVel = hisRb != null ? hisRb.velocity : Vector3.zero;
                Vector3 relVel = hisVel - rb.velocity;
                relVel.y = 0f;
                // 0.35 per metre of offset plus 0.9 of the speed difference, capped at 3: 4 m off
                // at equal speeds pulls 1.4.
                Vector3 pull = toStation * 0.35f + relVel * 0.9f;
                pull = Vector3.ClampMagnitude(pull, 3f);
                Vector3 fromHim = transform.position - hull.position;
                fromHim.y = 0f;
                float abeamNow = Mathf.Abs(Vector3.Dot(fromHim, hull.right));
                float minAbeam = _stationOffset * 0.85f;
                // Inside 85% of her station distance an outward push of 1.2 per metre of shortfall
                // is added, and the cap lifts to 4.
                if (abeamNow < minAbeam)
                {
                    Vector3 outward = hull.right * Mathf.Sign(Vector3.Dot(fromHim, hull.right));
                    pull += outward * (minAbeam - abeamNow) * 1.2f;
                    pull = Vector3.ClampMagnitude(pull, 4f);
                }
                rb.AddForce(pull * rb.mass);
                // Yaw is trimmed toward his heading, or its reverse if she locked head-to-tail,
                // with a 2 degree dead band and a capped torque.
                Vector3 wantHeading = _lockedReversed ? -course : course;
                float yawErr = Vector3.SignedAngle(transform.forward, wantHeading, Vector3.up);
                if (Mathf.Abs(yawErr) > 2f)
                    rb.AddTorque(Vector3.up * Mathf.Sign(yawErr) * Mathf.Min(Mathf.Abs(yawErr) * 0.05f, 1.5f) * rb.mass * 20f);
                return;
            }

            Vector3 windNow = WindFrom();
            float hisOffWind = windNow != Vector3.zero ? Vector3.Angle(course, windNow) : 180f;
            Vector3 rel = transform.position - hull.position;
            rel.y = 0f;
            float herAhead = Vector3.Dot(rel, course);
            // Head-on starts when he is within HeadOnEnter degrees of the wind, still moving, and
            // she is ahead of his bow. It ends past HeadOnLeave degrees, or once she is more than
            // his half-length plus 10 m astern of his origin; either change clears the stage flags
            // for a fresh approach.
            if (!_headOn && windNow != Vector3.zero && hisOffWind < HeadOnEnter && !HeHasStopped() && herAhead > _hisHalfLen)
            {
                _headOn = true;
                _atBlueStar = false;
                _sidePicked = false;
                _runDown = false;
                _onFinal = false;
                _watchBest = 0f;
                _watchSince = Time.time;
                _boxTimer = 0f;
                _approachTimer = 0f;
                _alongLatched = false;
                DWLog.Info("DW[run " + _runNumber + "] HE IS CLOSE-HAULED - his keel lies " + hisOffWind.ToString("0") + " deg off the wind. HEAD-ON APPROACH: the star goes " + StarAhead.ToString("0") + " m AHEAD of him; she comes down on his beam with the weather gauge. He cannot turn away from that without bearing off the wind.");
            }
            else if (_headOn && ((windNow != Vector3.zero && hisOffWind > HeadOnLeave && !HeHasStopped()) || herAhead < -(_hisHalfLen + 10f)))
            {
                bool passed = herAhead < -(_hisHalfLen + 10f);
                _headOn = false;
                _atBlueStar = false;
                _sidePicked = false;
                _runDown = false;
                _onFinal = false;
                _watchBest = 0f;
                _watchSince = Time.time;
                _boxTimer = 0f;
                _approachTimer = 0f;
                _alongLatched = false;
                DWLog.Info("DW[run " + _runNumber + "] " + (passed
                    ? "SHE HAS PASSED HIM - " + (-herAhead).ToString("0") + " m astern of his waist without a grapple."
                    : "HE HAS BORNE AWAY - his keel lies " + hisOffWind.ToString("0") + " deg off the wind now.")
                    + " Back to the ASTERN approach: the star goes behind him.");
            }

            float sweepsKnots = DWConfig.PirateSweepsKnots != null ? DWConfig.PirateSweepsKnots.Value : 3f;
            Vector3 sweepWind = WindFrom();
            float sweepOffWind = sweepWind != Vector3.zero ? Vector3.Angle(course, sweepWind) : 180f;
            float toSlotRange = RangeToSlot();
            // Sweeps are wanted within SweepsRange of the slot when he has stopped or is
            // close-hauled, unless they are configured near zero or she is grappled. The log fires
            // only on a change.
            bool wantSweeps = sweepsKnots > 0.01f && !_locked && toSlotRange < SweepsRange && (HeHasStopped() || sweepOffWind < HeadOnEnter);
            if (wantSweeps != _sweeps)
            {
                _sweeps = wantSweeps;
                if (wantSweeps)
                {
                    Vector3 toSlotVec = hull.position + hull.right * _laneSide * _stationOffset - transform.position;
                    toSlotVec.y = 0f;
                    float slotOffWind = (sweepWind != Vector3.zero && toSlotVec.sqrMagnitude > 0.01f) ? OffWind(toSlotVec.normalized) : 180f;
                    DWLog.Info("DW[run " + _runNumber + "] SWEEPS OUT - he " + (HeHasStopped() ? "lies stopped" : "is close-hauled, " + sweepOffWind.ToString("0") + " deg off the wind")
                               + " and his slot bears " + slotOffWind.ToString("0") + " deg off the wind at " + toSlotRange.ToString("0") + " m. She rows: straight at it at " + sweepsKnots.ToString("0.0") + " kn under her sweeps, tacking rules off, until she is alongside.");
                }
                else DWLog.Info("DW[run " + _runNumber + "] SWEEPS IN - " + (toSlotRange >= SweepsRange ? "he is " + toSlotRange.ToString("0") + " m off" : "he has borne away and made sail") + "; she sails.");
            }

            // The star is ahead of him head-on and astern of him otherwise; the slot is her
            // station point on the chosen side.
            Vector3 star = _headOn ? hull.position + course * StarAhead : hull.position - course * BlueStarAstern;
            Vector3 slot = hull.position + hull.right * _laneSide * _stationOffset;
            Vector3 offset = transform.position - hull.position;
            offset.y = 0f;
            float offsetFwd = Vector3.Dot(offset, course);
            float offsetSide = Mathf.Abs(Vector3.Dot(offset, hull.right));
            float offsetDist = offset.magnitude;
            float headingDiff = Vector3.Angle(transform.forward, course);
            // Ahead of his bow means past half his length while heading across him by over 40
            // degrees, or past his full half-length and inside 70% of her station abeam.
            bool aheadOfBow = (offsetFwd > _hisHalfLen * 0.5f && headingDiff > 40f) || (offsetFwd > _hisHalfLen && offsetSide < _stationOffset * 0.7f);
            // Within 45 m and ahead of his bow, she bears away for a point 20 m beyond his bow and
            // 35 m out, on the side her bow already points, so she does not cut across him. A
            // run-down onto a stopped or head-on ship is left to its own branch.
            if (!_locked && (!_runDown || (!HeHasStopped() && !_headOn)) && offsetDist < 45f && aheadOfBow)
            {
                _aheadOfWaist = 0f;
                float turnSide = Mathf.Sign(Vector3.Dot(transform.forward, hull.right));
                if (turnSide == 0f) turnSide = Mathf.Sign(Vector3.Dot(offset, hull.right));
                if (turnSide == 0f) turnSide = 1f;
                Vector3 clearPoint = hull.position + course * (_hisHalfLen + 20f) + hull.right * turnSide * 35f;
                Vector3 toClear = clearPoint - transform.position;
                toClear.y = 0f;
                if (toClear.sqrMagnitude > 0.01f) SteerToward(toClear.normalized);
                MoveForward();
                if (Time.time >= _nextClearLog)
                {
                    _nextClearLog = Time.time + 3f;
                    DWLog.Info("DW[run " + _runNumber + "] CLEAR HIS BOW: she lies " + offsetFwd.ToString("0") + " m ahead of your waist at " + offsetDist.ToString("0") + " m, " + Vector3.Angle(transform.forward, course).ToString("0") + " deg off your heading - bearing away to " + (turnSide > 0f ? "starboard" : "larboard") + " to clear your bow before she comes round astern.");
                }
                return;
            }

            Vector3 toHim = hull.position - transform.position;
            toHim.y = 0f;
            float himDist = toHim.magnitude;
            float bearing = Vector3.Angle(transform.forward, toHim);
            float crossing = Vector3.Angle(transform.forward, course);
            bool finalRun = _runDown && _onFinal;
            // Bow-cross guard: within 60 m, with him inside 28 degrees of her bow while she
            // crosses his course at 45 to 135 degrees, she turns for the star astern. It does not
            // apply on the final leg of a run-down.
            if (!finalRun && himDist < 60f && bearing < 28f && crossing > 45f && crossing < 135f)
            {
                _aheadOfWaist = 0f;
                Vector3 astern = hull.position - course * BlueStarAstern;
                Vector3 road = RoadToStar(hull, course, astern);
                if (road.sqrMagnitude > 0.01f) SteerToward(road.normalized);
                MoveForward();
                if (_lifetime >= _nextGuardLog)
                {
                    _nextGuardLog = _lifetime + 2f;
                    DWLog.Info("DW[run " + _runNumber + "] BOW-CROSS GUARD: was aiming through the player at " + himDist.ToString("0") + "m - breaking off astern.");
                }
                return;
            }

            // Beyond SweepsRange after the star, the approach is dropped and starts again from the
            // star.
            if (_atBlueStar && range > SweepsRange)
            {
                _atBlueStar = false;
                _runDown = false;
                _boxTimer = 0f;
                _approachTimer = 0f;
                _onFinal = false;
                _alongLatched = false;
                _watchBest = 0f;
                _watchSince = Time.time;
                DWLog.Info("DW[run " + _runNumber + "] RE-ENGAGE: fell " + range.ToString("0") + "m out after the star - coming around for a fresh run " + (_headOn ? "at the star ahead." : "astern."));
            }

            // A stopped prize under sweeps has no star to reach; she takes the slot on the side
            // she is already on.
            if (!_atBlueStar && _sweeps && HeHasStopped())
            {
                _atBlueStar = true;
                if (!_sidePicked)
                {
                    float herSide;
                    SlotOnHerSide(hull, out herSide);
                    _laneSide = herSide;
                    _sidePicked = true;
                }
                if (_saidNoStarRun != _runNumber)
                {
                    _saidNoStarRun = _runNumber;
                    DWLog.Info("DW[run " + _runNumber + "] no star for a stopped prize under sweeps - she takes the " + (_laneSide > 0f ? "starboard" : "larboard") + " slot from where she lies.");
                }
            }

            if (!_atBlueStar)
            {
                float starDist = Vector3.Distance(transform.position, star);
                // Reaching the star sets her side once per run. Head-on she keeps the side she is
                // on; astern she takes his weather side when the wind's source has a clear cross
                // component, over 0.2 along his right vector, and her own side otherwise.
                if (starDist < BlueStarReached)
                {
                    _atBlueStar = true;
                    if (!_sidePicked)
                    {
                        _sidePicked = true;
                        Vector3 wind = WindFrom();
                        float herSide;
                        SlotOnHerSide(hull, out herSide);
                        string why;
                        if (_headOn)
                        {
                            _laneSide = herSide;
                            why = "the side she is already on";
                        }
                        else
                        {
                            float weather = wind != Vector3.zero ? Vector3.Dot(wind, hull.right) : 0f;
                            if (Mathf.Abs(weather) > 0.2f)
                            {
                                _laneSide = Mathf.Sign(weather);
                                why = "his WEATHER side - the wind seals her on to him";
                            }
                            else
                            {
                                _laneSide = herSide;
                                why = "the side she is already on (wind is along his keel)";
                            }
                        }
                        DWLog.Info("DW[run " + _runNumber + "] at the " + (_headOn ? "star ahead" : "blue star") + " - choosing the " + (_laneSide > 0f ? "starboard" : "larboard") + " green zone: " + why + ".");
                    }
                }
                else
                {
                    Vector3 toStar;
                    if (_headOn)
                    {
                        toStar = star - transform.position;
                        toStar.y = 0f;
                    }
                    else toStar = RoadToStar(hull, course, star);
                    // Under sweeps the distance is passed as zero so she heads straight for the
                    // star; under sail a star more than 60 m off may be reached by tacks.
                    if (toStar.sqrMagnitude > 0.01f) SteerToward(toStar.normalized, _sweeps ? 0f : toStar.magnitude);
                    MoveForward();
                    _telemetry += Time.fixedDeltaTime;
                    if (_telemetry >= 1f)
                    {
                        _telemetry = 0f;
                        Rigidbody rb = Body();
                        float speed = rb != null ? Vector3.Dot(rb.velocity, transform.forward) : 0f;
                        DWLog.Info(string.Format(_headOn
                            ? "DW[run {0}] -> STAR AHEAD (head-on)  dist={1:0.0}  range={2:0}m  speed={3:0.0}/{4:0.0}m/s  {5}"
                            : "DW[run {0}] -> BLUE STAR  dist={1:0.0}  range={2:0}m  speed={3:0.0}/{4:0.0}m/s  {5}",
                            _runNumber, starDist, CurrentRange(), speed, CurrentMoveSpeed(), starDist < _lastStarDist ? "CLOSING" : "*** LOSING GROUND ***"));
                        _lastStarDist = starDist;
                    }
                    return;
                }
            }

            // From here she is working the box near his waist.
            _approachTimer += Time.fixedDeltaTime;
            Vector3 fromHull = transform.position - hull.position;
            fromHull.y = 0f;
            float foreAft = Vector3.Dot(fromHull, course);
            float abeam = Vector3.Dot(fromHull, hull.right);
            bool onHerSide = abeam * _laneSide > 0f;
            float laneErr = Mathf.Abs(Mathf.Abs(abeam) - _stationOffset);
            float window = DWConfig.BoardAbeamWindow != null ? DWConfig.BoardAbeamWindow.Value : BoardBoxHalfLength;
            // In the box: on her side, within the fore-and-aft window of his origin, and within 8
            // m of the station line.
            bool inBox = onHerSide && Mathf.Abs(foreAft) < window && laneErr < BoardBoxHalfWidth;
            float headErr = Mathf.Abs(Vector3.SignedAngle(transform.forward, course, Vector3.up));
            bool reversed = headErr > 150f;
            // On course: within 30 degrees of his heading, or nearly opposite to it when he has
            // stopped or she is head-on.
            bool onCourse = headErr < BoardHeadingTol || ((HeHasStopped() || _headOn) && reversed);
            if (inBox && onCourse)
            {
                _boxTimer += Time.fixedDeltaTime;
                float need = DWConfig.BoardHoldSeconds != null ? DWConfig.BoardHoldSeconds.Value : BoardHold;
                // A head-on pass against a moving ship is brief, so the hold is cut to at most 1.5
                // s. The grapple also waits while HoldForBroadside returns true.
                if (_headOn && reversed && !HeHasStopped()) need = Mathf.Min(need, 1.5f);
                if (_boxTimer >= need && !DWPirateBattery.HoldForBroadside(transform, hull))
                {
                    _locked = true;
                    _lockedReversed = Vector3.Dot(transform.forward, course) < 0f;
                    _runDown = false;
                    DWLog.Info("DW[run " + _runNumber + "] held station abeam for " + _boxTimer.ToString("0.0") + "s (needed " + need.ToString("0.0") + "s, within " + window.ToString("0") + "m of the waist) - GRAPPLE.");
                    return;
                }
            }
            else
            {
                if (_boxTimer > 0.25f) DWLog.Info("DW[run " + _runNumber + "] fell out of the box - hold reset.");
                _boxTimer = 0f;
            }

            Rigidbody herRb = Body();
            Rigidbody hisBody = hull.GetComponentInParent<Rigidbody>();
            float relSpeed = (herRb != null && hisBody != null) ? (herRb.velocity - hisBody.velocity).magnitude : 99f;
            // Close-enough lock: within twice her station abeam, within his half-length plus 10 m
            // fore and aft, and under 1.5 m/s relative speed for two seconds. With either
            // rigidbody missing the relative speed reads 99, so this cannot fire.
            bool near = Mathf.Abs(abeam) < _stationOffset * 2f && Mathf.Abs(foreAft) < _hisHalfLen + 10f && relSpeed < 1.5f;
            if (near) _nearTimer += Time.fixedDeltaTime; else _nearTimer = 0f;
            if (_nearTimer >= 2f && !_locked && !DWPirateBattery.HoldForBroadside(transform, hull))
            {
                _locked = true;
                _lockedReversed = Vector3.Dot(transform.forward, course) < 0f;
                _runDown = false;
                DWLog.Info("DW[run " + _runNumber + "] CLOSE ENOUGH - " + Mathf.Abs(abeam).ToString("0") + " m off his side, " + foreAft.ToString("+0;-0") + " m of his waist, " + relSpeed.ToString("0.0") + " m/s between them for " + _nearTimer.ToString("0.0") + " s, her head " + headErr.ToString("0") + " deg off his - GRAPPLE, and let the lines pull her square.");
                return;
            }

            float giveUp = DWConfig.BoardGiveUpSeconds != null ? DWConfig.BoardGiveUpSeconds.Value : 120f;
            // Past BoardGiveUpSeconds (120 by default) she boards without the hold from anywhere
            // in the fixed 22 m by 8 m box, if she is on her side and on course.
            if (_approachTimer > giveUp && onHerSide && onCourse && Mathf.Abs(foreAft) < BoardBoxHalfLength && laneErr < BoardBoxHalfWidth && !DWPirateBattery.HoldForBroadside(transform, hull))
            {
                _locked = true;
                _lockedReversed = Vector3.Dot(transform.forward, course) < 0f;
                _runDown = false;
                DWLog.Info("DW[run " + _runNumber + "] out of patience at " + _approachTimer.ToString("0") + "s - she is abeam and on course, so she boards without the full hold.");
                return;
            }

            Vector3 toSlot = slot - transform.position;
            toSlot.y = 0f;
            bool stopped = HeHasStopped();
            // Stopped prize: she runs down on the slot directly.
            if (stopped)
            {
                if (!_runDown)
                {
                    _runDown = true;
                    DWLog.Info("DW[run " + _runNumber + "] HE HAS STOPPED (" + Mathf.Abs(_hisAlongKeel).ToString("0.00") + " m/s along his keel) - she steers for the slot on his beam, on her own side, and lands parallel; her way comes off by range from " + BrakeFar.ToString("0") + " m and she is at steerage by " + BrakeNear.ToString("0") + " m.");
                }
                float slotSide = _laneSide;
                if (!_sidePicked)
                {
                    SlotOnHerSide(hull, out slotSide);
                    _laneSide = slotSide;
                    _sidePicked = true;
                }
                Vector3 slotPoint = hull.position + hull.right * slotSide * _stationOffset;
                Vector3 toSlotPoint = slotPoint - transform.position;
                toSlotPoint.y = 0f;
                float slotDist = toSlotPoint.magnitude;
                Vector3 wind = WindFrom();
                float slotOffWind = (wind != Vector3.zero && slotDist > 0.1f) ? OffWind(toSlotPoint.normalized) : 180f;
                // She goes straight at the slot when it bears at least HeadOnEnter degrees off the
                // wind, or 40 once already on final, so a small wind shift does not throw her off
                // the leg. Sweeps, or being inside FullNelson, also force it.
                bool straightAtIt = _onFinal ? slotOffWind >= 40f : slotOffWind >= HeadOnEnter;
                if (_sweeps) straightAtIt = true;
                else if (slotDist < FullNelson)
                {
                    if (!straightAtIt && Time.time - _nelsonSaid > 20f)
                    {
                        _nelsonSaid = Time.time;
                        DWLog.Info("DW[run " + _runNumber + "] FULL NELSON (sweeps off) - " + slotDist.ToString("0") + " m off his slot and it bears only " + slotOffWind.ToString("0") + " deg off the wind. No getting above him from here: straight at it.");
                    }
                    straightAtIt = true;
                }
                Vector3 mark;
                if (straightAtIt)
                {
                    // The landing direction is latched once per run-down: from ahead of his waist
                    // she lands head-to-tail, from astern along his heading.
                    if (!_alongLatched)
                    {
                        _alongSign = foreAft > 0f ? -1f : 1f;
                        _alongLatched = true;
                    }
                    Vector3 along = course * _alongSign;
                    _landingReversed = _alongSign < 0f;
                    // The mark leads the slot along the landing direction by 0.6 of the distance,
                    // between 6 and 50 m, and stands off up to 4 m outboard, fading in between 30
                    // and 70 m. At 50 m the lead is 30 m and the offset 2 m.
                    float lead = Mathf.Clamp(slotDist * 0.6f, 6f, 50f);
                    float outboard = 4f * Mathf.Clamp01((slotDist - 30f) / 40f);
                    mark = toSlotPoint + hull.right * slotSide * outboard + along * lead;
                    if (Time.time - _runDownSaid > 20f)
                    {
                        _runDownSaid = Time.time;
                        DWLog.Info("DW[run " + _runNumber + "] CLOSING A STOPPED SHIP: " + slotDist.ToString("0") + " m to the slot on his " + (slotSide > 0f ? "starboard" : "larboard") + " side (it bears " + slotOffWind.ToString("0") + " deg off the wind - her sails draw), landing " + (along == course ? "on his heading" : "head-to-tail") + ", lead " + lead.ToString("0") + " m.");
                    }
                }
                else
                {
                    // Otherwise she works up to a point AboveSlot metres to windward and passes
                    // the distance on, so tacking may be used.
                    Vector3 above = slotPoint + wind * AboveSlot;
                    mark = above - transform.position;
                    mark.y = 0f;
                    if (Time.time - _runDownSaid > 20f)
                    {
                        _runDownSaid = Time.time;
                        DWLog.Info("DW[run " + _runNumber + "] GETTING ABOVE HIM: the slot on his " + (slotSide > 0f ? "starboard" : "larboard") + " side is " + slotDist.ToString("0") + " m off but bears only " + slotOffWind.ToString("0") + " deg off the wind - head-to-wind her sails push her aback, so she works up to a point " + AboveSlot.ToString("0") + " m to windward of it and comes down on it from there.");
                    }
                }
                _onFinal = straightAtIt;
                _markDist = mark.magnitude;
                if (mark.sqrMagnitude > 0.01f) SteerToward(mark.normalized, straightAtIt ? 0f : mark.magnitude);
            }
            else if (_headOn)
            {
                // Head-on with him moving: aim at the slot led back along his course, landing
                // head-to-tail and on final at once.
                float slotSide = _laneSide;
                if (!_sidePicked)
                {
                    SlotOnHerSide(hull, out slotSide);
                    _laneSide = slotSide;
                    _sidePicked = true;
                }
                Vector3 slotPoint = hull.position + hull.right * slotSide * _stationOffset;
                Vector3 toSlotPoint = slotPoint - transform.position;
                toSlotPoint.y = 0f;
                float slotDist = toSlotPoint.magnitude;
                float lead = Mathf.Clamp(slotDist * 0.6f, 6f, 50f);
                Vector3 mark = toSlotPoint + -course * lead;
                _runDown = true;
                _onFinal = true;
                _landingReversed = true;
                if (Time.time - _runDownSaid > 20f)
                {
                    _runDownSaid = Time.time;
                    DWLog.Info("DW[run " + _runNumber + "] HEAD-ON FINAL: " + slotDist.ToString("0") + " m to the slot on his " + (slotSide > 0f ? "starboard" : "larboard") + " side, coming down on him head-to-tail, lead " + lead.ToString("0") + " m; he makes " + Mathf.Abs(_hisAlongKeel).ToString("0.0") + " m/s toward her.");
                }
                _markDist = slotDist;
                if (mark.sqrMagnitude > 0.01f) SteerToward(mark.normalized);
            }
            else if (foreAft > 2f)
            {
                // More than 2 m ahead of his origin: sail roughly his course, edging toward her
                // station line by at most 4 m for every 12 m of run. On the wrong side no
                // correction is made.
                _runDown = false;
                _onFinal = false;
                float correction = _laneSide * _stationOffset - abeam;
                if (!onHerSide) correction = 0f;
                Vector3 heading = course * 12f + hull.right * Mathf.Clamp(correction, -4f, 4f);
                if (heading.sqrMagnitude > 0.01f) SteerToward(heading.normalized);
            }
            else
            {
                // Astern: aim at a point 60 to 90 m ahead along his course but never past his
                // origin, on her station line, up to 4 m wider while she is more than his
                // half-length astern.
                _runDown = false;
                _onFinal = false;
                Rigidbody rb = Body();
                float herSpeed = rb != null ? Mathf.Abs(Vector3.Dot(rb.velocity, transform.forward)) : 0f;
                float lookAhead = Mathf.Clamp(herSpeed * 8f, LaneLookAheadMin, LaneLookAheadMax);
                // At 5 m/s the look-ahead clamps up from 40 to 60 m; 100 m astern, the aim sits 40
                // m astern of his origin.
                float aimFwd = Mathf.Min(foreAft + lookAhead, 0f);
                float aimAbeam = _stationOffset + 4f * Mathf.Clamp01((-foreAft - _hisHalfLen) / 20f);
                Vector3 aim = hull.position + course * aimFwd + hull.right * _laneSide * aimAbeam;
                // Her sideways drift over the time to reach the aim point is taken off the aim, at
                // most 8 m, so she does not sag to leeward of her line.
                Vector3 drift = rb != null ? rb.velocity - transform.forward * Vector3.Dot(rb.velocity, transform.forward) : Vector3.zero;
                drift.y = 0f;
                aim -= Vector3.ClampMagnitude(drift * (lookAhead / Mathf.Max(herSpeed, 1f)), 8f);
                Vector3 toAim = aim - transform.position;
                toAim.y = 0f;
                if (toAim.sqrMagnitude > 0.01f) SteerToward(toAim.normalized);
                else if (toSlot.sqrMagnitude > 0.01f) SteerToward(toSlot.normalized);
            }

            // Keep-off push: while closer abeam than her station (85% of it when not well astern)
            // she is pushed out. Astern she goes to her chosen side; otherwise she is pushed away
            // on whichever side she already lies.
            Rigidbody body = Body();
            if (body != null && !body.isKinematic)
            {
                bool astern = foreAft < -(_hisHalfLen + 6f);
                float keepOff = astern ? _stationOffset : _stationOffset * 0.85f;
                if (Mathf.Abs(abeam) < keepOff)
                {
                    float pushSide = astern ? _laneSide : Mathf.Sign(abeam == 0f ? _laneSide : abeam);
                    Vector3 outward = hull.right * pushSide;
                    Vector3 push = outward * (keepOff - Mathf.Abs(abeam)) * 1.2f;
                    body.AddForce(Vector3.ClampMagnitude(push, 4f) * body.mass);
                }
            }

            float behind = -foreAft;
            float gap = Mathf.Abs(abeam) - _stationOffset;
            float worst = Mathf.Max(behind, gap);
            // Closing trim from the worse of how far astern and how far outside her line she is.
            // Hove to it is that over 30; otherwise that over 12 plus 0.25, between 0.25 and 1, so
            // 6 m astern gives 0.75.
            _closingTrim = _hoveTo ? Mathf.Clamp(worst / 30f, 0f, 1f) : Mathf.Clamp(worst / 12f + 0.25f, 0.25f, 1f);
            _aheadOfWaist = foreAft;
            _acrossGap = Mathf.Max(0f, gap);
            MoveForward();

            _telemetry += Time.fixedDeltaTime;
            // Once a second: box telemetry and the closing watch.
            if (_telemetry >= 1f)
            {
                _telemetry = 0f;
                float windSpeed = 0f;
                float windAngle = 0f;
                float stationOffWind = 999f;
                try
                {
                    Vector3 w = Wind.currentWind;
                    w.y = 0f;
                    windSpeed = w.magnitude;
                    if (windSpeed > 0.01f)
                    {
                        Vector3 wFrom = -w.normalized;
                        windAngle = Vector3.SignedAngle(transform.forward, wFrom, Vector3.up);
                        Vector3 toLane = hull.position + hull.right * _laneSide * _stationOffset - transform.position;
                        toLane.y = 0f;
                        if (toLane.sqrMagnitude > 1f) stationOffWind = Vector3.Angle(toLane.normalized, wFrom);
                    }
                }
                catch { }
                DWLog.Info(string.Format("DW[run {0}] BOX ({1}) fore/aft={2:0}m abeam={3:0}m laneErr={4:0}m hdg={5:0} heel={8:+0;-0} his={9:0.00}m/s canvas={10:0.00} hold={6:0.0}s{7} | wind {11:0.0}m/s {12:0} deg off her {13} bow; her station lies {14:0} deg off the wind{15}",
                    _runNumber, _laneSide > 0f ? "stbd" : "port", foreAft, abeam, laneErr, headErr, _boxTimer, inBox && onCourse ? " [IN BOX]" : "",
                    HeelTowardHim(hull), _hisAlongKeel, Mathf.Min(_sailAmount, Mathf.Min(_pressedCap, _stopCap)), windSpeed, Mathf.Abs(windAngle),
                    windAngle >= 0f ? "stbd" : "larb", stationOffWind, stationOffWind < 45f ? " (her lane point lies inside 45 deg of the wind)" : ""));
                // The watch range is straight to his origin, or the mark distance on a run-down or
                // head-on approach. Improving it by more than 2 m resets the watch.
                float markRange = Mathf.Sqrt(foreAft * foreAft + abeam * abeam);
                if (_runDown || _headOn) markRange = _markDist;
                if (_watchBest <= 0f || markRange < _watchBest - 2f)
                {
                    _watchBest = markRange;
                    _watchSince = Time.time;
                    _watchSaid = 0f;
                }
                else if (markRange > _stationOffset + 10f && Time.time - _watchSince > 30f && Time.time - _watchSaid > 30f)
                {
                    // Over 30 s without improvement, while more than 10 m beyond her station, a
                    // warning goes out every 30 s. The stall reset is checked only when a warning
                    // fires, so it lands on the first warning after StallReset seconds.
                    _watchSaid = Time.time;
                    DWLog.Warn(string.Format("DW[run {0}] NOT CLOSING for {1:0}s - range {2:0}m (fore/aft={3:0}m abeam={4:0}m, her lane {5:0}m) trim={6:0.00} canvas={7:0.00} his={8:0.00}m/s hove={9} locked={10}. She is engaged and going nowhere.",
                        _runNumber, Time.time - _watchSince, markRange, foreAft, abeam, _stationOffset, _closingTrim,
                        Mathf.Min(_sailAmount, Mathf.Min(_pressedCap, _stopCap)), _hisAlongKeel, _hoveTo, _locked));
                    if (Time.time - _watchSince > StallReset)
                    {
                        _stalls++;
                        DWLog.Warn("DW[run " + _runNumber + "] STALLED " + (Time.time - _watchSince).ToString("0") + "s at " + markRange.ToString("0") + " m (stall " + _stalls + " this run) - abandoning this approach; coming round for a fresh run at him.");
                        _atBlueStar = false;
                        _runDown = false;
                        _onFinal = false;
                        _boxTimer = 0f;
                        _aheadOfWaist = 0f;
                        _boardSide = 0f;
                        _boardChanged = -999f;
                        _watchBest = 0f;
                        _watchSince = Time.time;
                    }
                }
            }
        }

        /// <summary>
        /// His hull root: climb from the target to the node just below the floating origin, at most
        /// 20 steps.
        /// </summary>
        private Transform PlayerBoatRoot()
        {
            if (target == null) return null;
            Transform origin = FloatingOriginManager.instance != null ? FloatingOriginManager.instance.transform : null;
            Transform root = target;
            for (int depth = 0; root.parent != null && root.parent != origin && depth++ < 20; root = root.parent) { }
            return root;
        }

        /// <summary>
        /// Clears every approach and grapple flag so the next approach starts clean, and reparents
        /// her to the floating origin, keeping her world pose, if anything else had become her
        /// parent.
        /// </summary>
        private void LeaveRail()
        {
            _locked = false;
            _lockedReversed = false;
            _atBlueStar = false;
            _runDown = false;
            _onFinal = false;
            _headOn = false;
            _boardSide = 0f;
            _boardChanged = -999f;
            _alongLatched = false;
            _landingReversed = false;
            _heStopped = false;
            _nearTimer = 0f;
            _sidePicked = false;
            _approachTimer = 0f;
            _boxTimer = 0f;
            Transform origin = FloatingOriginManager.instance != null ? FloatingOriginManager.instance.transform : null;
            if (transform.parent != null && transform.parent != origin) transform.SetParent(origin, true);
        }

        /// <summary>
        /// Each step: refresh his speed along his keel, steer if within LaneRange, then run the
        /// contact, storm, range and give-up checks in that order.
        /// </summary>
        private void DoPursue()
        {
            float range = CurrentRange();
            try
            {
                Transform hull = PlayerBoatRoot();
                Vector3 keel = hull != null ? hull.forward : Vector3.zero;
                keel.y = 0f;
                if (keel.sqrMagnitude > 0.01f)
                {
                    keel.Normalize();
                    // Logged once, comparing his hull root's heading with the boat transform's
                    // own.
                    if (!_keelChecked)
                    {
                        _keelChecked = true;
                        Vector3 his = target.forward;
                        his.y = 0f;
                        string apart = his.sqrMagnitude > 0.01f ? Vector3.Angle(keel, his.normalized).ToString("0") + " deg apart" : "the other reads zero";
                        DWLog.Info("KEEL CHECK: your boat node '" + hull.name + "' heads (" + keel.x.ToString("0.00") + ", " + keel.z.ToString("0.00")
                                   + "); GameState.currentBoat.forward heads (" + his.normalized.x.ToString("0.00") + ", " + his.normalized.z.ToString("0.00")
                                   + ") - " + apart + ". Her speed laws read your way on along the FIRST (8f: the second points across your beam).");
                    }
                    // His speed is measured along his hull's keel; if his hull is missing or its
                    // keel points nearly straight up or down, the plain unsigned speed stands in.
                    _hisAlongKeel = Vector3.Dot(EstimateTargetVelocity(), keel);
                    _lastTargetSpeed = Mathf.Max(0f, _hisAlongKeel);
                }
                else
                {
                    _hisAlongKeel = EstimateTargetVelocity().magnitude;
                    _lastTargetSpeed = _hisAlongKeel;
                }
            }
            catch { }

            if (range < LaneRange)
            {
                // Blind: hold the frozen course and keep driving.
                if (_blind)
                {
                    _aheadOfWaist = 0f;
                    SteerToward(_blindCourse);
                    MoveForward();
                }
                else SteerAlongsideLane(range);
            }

            // Contact means the grapple lock, and it outranks the storm and range checks.
            if (InContact(range))
            {
                OnContact();
            }
            else if (DWWeather.StormNear())
            {
                DWLog.Info("Pirate breaks off - a storm is close aboard. She turned because " + DWWeather.Why + ".");
                BreakOff("A storm makes up to windward.\nShe hauls her wind and runs for shelter.");
            }
            else if (range > DWConfig.DespawnDistance.Value)
            {
                DWLog.Info("Player opened the range - pirate gives up.");
                BreakOff("She gives up the chase.");
            }
            else
            {
                // The give-up clock counts only while the range grows and she is beyond LaneRange
                // (_laneChosen is set from her first step), and resets otherwise.
                if (range > _lastRange && (!_laneChosen || range >= LaneRange)) _notClosingFor += Time.fixedDeltaTime;
                else _notClosingFor = 0f;
                _lastRange = range;
                if (_notClosingFor > DWConfig.GiveUpSeconds.Value)
                {
                    DWLog.Info("Pirate failed to close for " + DWConfig.GiveUpSeconds.Value + "s - gives up.");
                    BreakOff("She gives up the chase.");
                }
            }
        }

        /// <summary>
        /// Runs from the player: close-hauled on the better tack when that opens the range,
        /// otherwise away from him, never inside her least angle off the wind.
        /// </summary>
        private void DoFlee()
        {
            // Flees from his position. If the two coincide she drives ahead on her present heading
            // without steering.
            Vector3 away = transform.position - target.position;
            away.y = 0f;
            if (away.sqrMagnitude > 0.01f)
            {
                away.Normalize();
                Vector3 course = away;
                string why = "straight away (no wind to speak of)";
                try
                {
                    Vector3 wind = Wind.currentWind;
                    wind.y = 0f;
                    if (wind.sqrMagnitude > 0.5f)
                    {
                        Vector3 windFrom = -wind.normalized;
                        float minOff = DWConfig.FleeMinOffWind != null ? DWConfig.FleeMinOffWind.Value : 50f;
                        bool beat = DWConfig.FleeBeatsToWindward == null || DWConfig.FleeBeatsToWindward.Value;
                        // The two close-hauled headings lie minOff degrees either side of the
                        // wind's source. Each tack's gain is how well it points away from him; she
                        // starts on the better one, starboard on a tie.
                        Vector3 stbdTack = Quaternion.AngleAxis(minOff, Vector3.up) * windFrom;
                        Vector3 larbTack = Quaternion.AngleAxis(-minOff, Vector3.up) * windFrom;
                        float stbdGain = Vector3.Dot(stbdTack, away);
                        float larbGain = Vector3.Dot(larbTack, away);
                        float margin = 0.25f;
                        float hold = 5f;
                        if (!_fleeTackChosen)
                        {
                            _fleeTackChosen = true;
                            _fleeStbdTack = stbdGain >= larbGain;
                            _fleeTackSince = Time.time;
                            _fleeOtherBetterFor = 0f;
                        }
                        else
                        {
                            float current = _fleeStbdTack ? stbdGain : larbGain;
                            float other = _fleeStbdTack ? larbGain : stbdGain;
                            // She changes tack only after the other tack has led by more than 0.25
                            // for five seconds straight, and any lapse restarts the count. Inside
                            // FixedUpdate, Time.deltaTime reads the fixed step.
                            if (other - current > margin)
                            {
                                _fleeOtherBetterFor += Time.deltaTime;
                                if (_fleeOtherBetterFor >= hold)
                                {
                                    float stood = Time.time - _fleeTackSince;
                                    _fleeStbdTack = !_fleeStbdTack;
                                    _fleeTackChanges++;
                                    _fleeTackSince = Time.time;
                                    _fleeOtherBetterFor = 0f;
                                    DWLog.Info("Running: she comes about onto the " + (_fleeStbdTack ? "starboard" : "larboard") + " tack - the other board had opened the range better by " + (other - current).ToString("F2") + " for " + hold.ToString("F0") + "s straight. She had stood on the old board for " + stood.ToString("F0") + "s (change " + _fleeTackChanges + " this run).");
                                }
                            }
                            else _fleeOtherBetterFor = 0f;
                        }
                        bool onStbd = _fleeStbdTack;
                        Vector3 tack = onStbd ? stbdTack : larbTack;
                        // She beats on her tack while it still opens the range by more than 0.15.
                        // With the wind from north and away also pointing north at 50 degrees,
                        // each tack gains cos 50, about 0.64, so she beats.
                        if (beat && Vector3.Dot(tack, away) > 0.15f)
                        {
                            course = tack;
                            why = "close-hauled on the " + (onStbd ? "starboard" : "larboard") + " tack, " + minOff.ToString("F0") + " deg off the wind - she beats to windward to escape (this tack is hers until the other leads by " + margin.ToString("F2") + " for " + hold.ToString("F0") + "s)";
                        }
                        else
                        {
                            float awayOffWind = Vector3.Angle(away, windFrom);
                            // Otherwise, if away lies inside minOff of the wind she bears off to
                            // minOff on away's side of it; if not, she runs straight away.
                            if (awayOffWind < minOff)
                            {
                                float side = Mathf.Sign(Vector3.SignedAngle(windFrom, away, Vector3.up));
                                if (side == 0f) side = 1f;
                                course = Quaternion.AngleAxis(side * minOff, Vector3.up) * windFrom;
                                why = "bearing off to " + minOff.ToString("F0") + " deg off the wind on the " + (side > 0f ? "starboard" : "larboard") + " hand - straight away was " + awayOffWind.ToString("F0") + " deg off the wind, no course for a sailing ship";
                            }
                            else
                            {
                                course = away;
                                why = "running off " + awayOffWind.ToString("F0") + " deg off the wind - you lie to windward of her, so she cannot beat past you";
                            }
                        }
                    }
                }
                catch { }
                if (!_fleeCourseLogged)
                {
                    _fleeCourseLogged = true;
                    DWLog.Info("Running: " + why + ".");
                }
                SteerToward(course);
            }
            MoveForward();
            // Past the despawn distance she is finished.
            if (CurrentRange() > DWConfig.DespawnDistance.Value)
            {
                DWLog.Info("Fleeing pirate out of range - despawning.");
                Finish();
            }
        }

        /// <summary>
        /// Contact is the grapple lock alone; the range is not consulted.
        /// </summary>
        private bool InContact(float range)
        {
            return _locked;
        }

        /// <summary>
        /// A contact while fleeing ends her at once; otherwise she grapples and the last stand
        /// begins.
        /// </summary>
        private void OnContact()
        {
            if (_state == PirateState.Flee)
            {
                DWLog.Info("Player caught a fleeing pirate (capture comes in Stage 4).");
                Finish();
                return;
            }
            DWLog.Info("DW[run " + _runNumber + "] RESULT: GRAPPLED after " + _lifetime.ToString("0") + "s.");
            DWLog.Info("Pirate made contact - coming alongside.");
            _state = PirateState.Alongside;
            // The boarded side is the lane side when a lane was chosen, which DoApproach does on
            // her first step.
            _boardedSide = _laneChosen ? _laneSide : ChooseBoardingSide();
            _boardPhase = BoardPhase.LastStand;
            // The last stand lasts BoardingFightSeconds, 30 by default, and the small-arms
            // coroutine gets the same window.
            _phaseTimer = DWConfig.BoardingFightSeconds != null ? DWConfig.BoardingFightSeconds.Value : 30f;
            _countShown = -1;
            Grapple();
            DWNotify.Show("You have been grappled!\nLast chance to fight them off!", 6f);
            try { StartCoroutine(SmallArmsCascade(_phaseTimer)); }
            catch (Exception ex) { DWLog.Warn("Small arms: " + ex.Message); }
        }

        /// <summary>Two volleys of pistol and musket fire from her rail during the last stand.</summary>
        private IEnumerator SmallArmsCascade(float window)
        {
            // The second volley waits half the window, at least six seconds, after the first one
            // ends: 15 s in a 30 s window.
            float second = Mathf.Max(6f, window * 0.5f);
            for (int cascade = 0; cascade < 2; cascade++)
            {
                if (cascade == 1) yield return new WaitForSeconds(second);
                // Either volley stops as soon as the last stand ends or she leaves the alongside
                // state.
                if (_boardPhase != BoardPhase.LastStand || _state != PirateState.Alongside) yield break;
                // 8 to 14 shots, since the integer form of Random.Range excludes its top value.
                int shots = UnityEngine.Random.Range(8, 15);
                for (int i = 0; i < shots; i++)
                {
                    if (_boardPhase != BoardPhase.LastStand || _state != PirateState.Alongside) yield break;
                    // Each shot sounds 2.5 m off her side toward him when both ships head the same
                    // way, anywhere up to 6 m fore or aft of her middle, 2 m up.
                    Vector3 at = transform.position + transform.right * (_boardedSide > 0f ? -1f : 1f) * 2.5f
                                 + transform.forward * UnityEngine.Random.Range(-6f, 6f) + Vector3.up * 2f;
                    string clip = UnityEngine.Random.value < 0.5f
                        ? (UnityEngine.Random.value < 0.5f ? "pistol_1" : "pistol_2")
                        : (UnityEngine.Random.value < 0.5f ? "musket_1" : "musket_2");
                    if (DWConfig.GunAudio == null || DWConfig.GunAudio.Value)
                        DWSounds.Play(clip, at, UnityEngine.Random.Range(0.7f, 1f), 6f, 260f, UnityEngine.Random.Range(0.92f, 1.08f));
                    // Shots are spaced 0.2 to 1.3 s apart.
                    yield return new WaitForSeconds(UnityEngine.Random.Range(0.2f, 1.3f));
                }
                DWLog.Info("Small arms: " + shots + " shots from her rail (cascade " + (cascade + 1) + ").");
            }
        }

        /// <summary>
        /// +1 when she lies to his starboard, -1 to larboard; exactly on his centreline counts as
        /// starboard.
        /// </summary>
        private float ChooseBoardingSide()
        {
            Vector3 fromHim = transform.position - target.position;
            return Vector3.Dot(fromHim, target.right) >= 0f ? 1f : -1f;
        }

        /// <summary>
        /// Each alongside step holds station, reefs both ships and runs the boarding clock.
        /// </summary>
        private void DoAlongside()
        {
            HoldStationAlongside();
            float reef = DWConfig.ReefSpeed.Value;
            // His sails and hers come in at ReefSpeed per second, and his boat loses 3% of its way
            // each step.
            SailControl.ReefSails(target, reef);
            _sailAmount = Mathf.MoveTowards(_sailAmount, 0f, reef * Time.fixedDeltaTime);
            if (_playerBody == null) _playerBody = target.GetComponentInParent<Rigidbody>();
            if (_playerBody != null)
            {
                _playerBody.velocity *= 0.97f;
                _playerBody.angularVelocity *= 0.97f;
            }
            _phaseTimer -= Time.fixedDeltaTime;
            int secs = Mathf.CeilToInt(Mathf.Max(0f, _phaseTimer));
            if (_boardPhase == BoardPhase.LastStand)
            {
                if (secs != _countShown)
                {
                    _countShown = secs;
                    DWNotify.Show("Fight them off!  " + secs + "s\nor strike your colours", 1.2f);
                }
                // Last stand over: the plunder is taken at once, his sails struck, a reason set in
                // PlayerGunsLocked and his colours marked struck, which ends the nerve checks.
                if (_phaseTimer <= 0f)
                {
                    _boardPhase = BoardPhase.Plunder;
                    _phaseTimer = DWConfig.BoardingPlunderSeconds != null ? DWConfig.BoardingPlunderSeconds.Value : 30f;
                    _countShown = -1;
                    _plunderHaul = Plunder.TakePlunder();
                    StrikePlayerSailsViaAutoSails();
                    DWGunBase.PlayerGunsLocked = "your colours are struck and the pirates are aboard.";
                    _hisColoursStruck = true;
                    DWLog.Info("Colours struck - plunder: " + _plunderHaul);
                    DWNotify.Show("Your colours are struck!\nThe pirates board and ransack your ship.", 6f);
                }
            }
            else if (_boardPhase == BoardPhase.Plunder)
            {
                if (secs != _countShown)
                {
                    _countShown = secs;
                    DWNotify.Show("Pirates aboard, searching your ship...\n" + secs + "s", 1.2f);
                }
                if (_phaseTimer <= 0f)
                {
                    // Plunder over: his shot count is recorded so her guns stay silent unless he
                    // fires, and she breaks off with no message of her own so the haul notice
                    // stands.
                    _boardPhase = BoardPhase.Done;
                    _shotsAtPlunder = DWPirateBattery.PlayerShots;
                    string haul = string.IsNullOrEmpty(_plunderHaul) ? "They found nothing worth taking." : _plunderHaul;
                    DWNotify.Show("THE PIRATES MADE OFF WITH:\n" + haul + "\n\nThey cast off and make away.", 12f);
                    DWLog.Info("Boarding finished - pirate departs. Plunder taken: " + haul);
                    BreakOff("");
                }
            }
        }

        /// <summary>
        /// Fixes the lane to the grappled side and runs the lane helm, which takes its locked
        /// branch while the grapple holds.
        /// </summary>
        private void HoldStationAlongside()
        {
            _laneChosen = true;
            _laneSide = _boardedSide;
            SteerAlongsideLane(CurrentRange());
        }

        /// <summary>
        /// Any previous ropes are removed first, so the list holds at most these two.
        /// </summary>
        private void CreateGrappleRopes()
        {
            RemoveGrappleRopes();
            _ropes.Add(MakeRope());
            _ropes.Add(MakeRope());
            UpdateGrappleRopes();
        }

        /// <summary>
        /// A primitive cylinder without a collider, tinted rope brown through its own material
        /// instance.
        /// </summary>
        private static GameObject MakeRope()
        {
            GameObject rope = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            rope.name = "DW_GrappleRope";
            Collider c = rope.GetComponent<Collider>();
            if (c != null) UnityEngine.Object.Destroy(c);
            Renderer r = rope.GetComponent<Renderer>();
            if (r != null) r.material.color = new Color(0.32f, 0.24f, 0.14f);
            return rope;
        }

        /// <summary>
        /// Rope ends sit 4.5 m forward and aft along his keel, 2.5 m out from his origin toward her
        /// and 3.5 m in from hers toward him, both 1.5 m up.
        /// </summary>
        private void UpdateGrappleRopes()
        {
            if (target == null || _ropes.Count < 2) return;
            Vector3 toHer = target.right * _boardedSide;
            float[] alongs = new float[] { 4.5f, -4.5f };
            for (int i = 0; i < 2 && i < _ropes.Count; i++)
            {
                if (_ropes[i] == null) continue;
                Vector3 hisEnd = target.position + toHer * 2.5f + target.forward * alongs[i];
                Vector3 herEnd = transform.position - toHer * 3.5f + target.forward * alongs[i];
                hisEnd.y += 1.5f;
                herEnd.y += 1.5f;
                PositionRope(_ropes[i], hisEnd, herEnd);
            }
        }

        /// <summary>
        /// Unity's cylinder is two units tall, so a y scale of half the length makes it span
        /// exactly from a to b. A zero-length span is left as it is.
        /// </summary>
        private static void PositionRope(GameObject rope, Vector3 a, Vector3 b)
        {
            Vector3 span = b - a;
            float len = span.magnitude;
            if (len < 0.001f) return;
            rope.transform.position = (a + b) * 0.5f;
            rope.transform.up = span / len;
            rope.transform.localScale = new Vector3(0.14f, len * 0.5f, 0.14f);
        }

        /// <summary>
        /// Destroys each rope still alive and empties the list.
        /// </summary>
        private void RemoveGrappleRopes()
        {
            foreach (GameObject rope in _ropes)
                if (rope != null) UnityEngine.Object.Destroy(rope);
            _ropes.Clear();
        }

        /// <summary>
        /// Her rigidbody, cached on first use: the one on her root, or else the first found below
        /// her.
        /// </summary>
        private Rigidbody Body()
        {
            if (_body == null)
            {
                _body = GetComponent<Rigidbody>();
                if (_body == null) _body = GetComponentInChildren<Rigidbody>(true);
            }
            return _body;
        }

        /// <summary>
        /// When the mark lies too close to the wind, the best close-hauled heading by
        /// speed made good, with a penalty and a dwell for going about.
        /// </summary>
        private Vector3 BestHeadingToward(Vector3 want, Vector3 windFrom)
        {
            // A mark 70 degrees or more off the wind is steered for directly.
            float wantOff = Vector3.Angle(want, windFrom);
            if (wantOff >= 70f) return want;
            // Under sweeps, or within 60 m of the slot on a run-down, the wind is ignored.
            if (_sweeps || (_runDown && RangeToSlot() < 60f)) return want;
            Vector3 fwd = transform.forward;
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.0001f) fwd = want; else fwd.Normalize();
            // The board she is on is read from her heading the first time and kept until she goes
            // about.
            if (_boardSide == 0f)
            {
                _boardSide = Mathf.Sign(Vector3.SignedAngle(windFrom, fwd, Vector3.up));
                if (_boardSide == 0f) _boardSide = 1f;
            }
            float wantSide = Mathf.Sign(Vector3.SignedAngle(windFrom, want, Vector3.up));
            if (wantSide == 0f) wantSide = _boardSide;
            // She may change board only 45 s after her last change.
            bool mayGoAbout = Time.time - _boardChanged > 45f;
            float best = 0.05f;
            Vector3 bestHeading = want;
            float bestOff = wantOff;
            float bestSide = wantSide;
            bool straight = true;
            bool found = false;
            // The direct course competes when it lies on her current board or she may go about,
            // and it needs a factor of at least 0.05.
            if (wantSide == _boardSide || mayGoAbout)
            {
                float direct = PointOfSailFactor(wantOff);
                if (direct >= 0.05f)
                {
                    best = direct;
                    found = true;
                }
            }
            // Then close-hauled headings from 30 to 65 degrees off the wind on each allowed board,
            // scored by speed made good toward the mark, the other board at 85%. For a dead-upwind
            // mark with upwind efficiency 0.2: 45 degrees scores about 0.30, 55 about 0.324 and 60
            // about 0.318, so she foots off at 55.
            for (int board = -1; board <= 1; board += 2)
            {
                if (board != (int)_boardSide && !mayGoAbout) continue;
                for (float off = 30f; off <= 65f; off += 5f)
                {
                    Vector3 heading = Quaternion.AngleAxis(board * off, Vector3.up) * windFrom;
                    float madeGood = PointOfSailFactor(off) * Mathf.Cos(Vector3.Angle(heading, want) * Mathf.Deg2Rad);
                    if (board != (int)_boardSide) madeGood *= 0.85f;
                    if (madeGood > best)
                    {
                        best = madeGood;
                        bestHeading = heading;
                        bestOff = off;
                        bestSide = board;
                        straight = false;
                        found = true;
                    }
                }
            }
            // If nothing scores, she sails 50 degrees off the wind on her present board.
            if (!found)
            {
                bestHeading = Quaternion.AngleAxis(_boardSide * 50f, Vector3.up) * windFrom;
                bestOff = 50f;
                bestSide = _boardSide;
                straight = false;
            }
            bool wentAbout = bestSide != _boardSide;
            if (wentAbout)
            {
                _boardSide = bestSide;
                _boardChanged = Time.time;
            }
            // Logged at most every 20 s, and only when she foots off or goes about.
            if ((!straight || wentAbout) && Time.time - _footSaid > 20f)
            {
                _footSaid = Time.time;
                DWLog.Info("Her helm: the mark bears " + wantOff.ToString("0") + " deg off the wind; she " + (straight ? "steers straight for it" : "foots off to " + bestOff.ToString("0") + " deg")
                           + " on the " + (bestSide > 0f ? "starboard" : "larboard") + " board - x" + Mathf.Max(0f, best).ToString("0.00") + " made good against x" + PointOfSailFactor(wantOff).ToString("0.00")
                           + " straight at it" + (wentAbout ? " (SHE GOES ABOUT)" : "") + ".");
            }
            return bestHeading;
        }

        /// <summary>
        /// Her no-go angle, 45 when unset; here it only names her point of sail in the rig log.
        /// </summary>
        private static float NoGoDegrees
        {
            get { return DWConfig.PirateNoGo != null ? DWConfig.PirateNoGo.Value : 45f; }
        }

        /// <summary>
        /// The direction the wind comes from, flattened; zero in a calm under 0.1 m/s or if the
        /// wind cannot be read.
        /// </summary>
        private static Vector3 WindFrom()
        {
            try
            {
                Vector3 wind = Wind.currentWind;
                wind.y = 0f;
                if (wind.sqrMagnitude > 0.01f) return -wind.normalized;
            }
            catch { }
            return Vector3.zero;
        }

        /// <summary>
        /// Angle in degrees between a heading and the wind's source. It is 180 with no wind or no
        /// heading, which reads as running and keeps the tacking logic out.
        /// </summary>
        private float OffWind(Vector3 heading)
        {
            Vector3 windFrom = WindFrom();
            if (windFrom == Vector3.zero) return 180f;
            heading.y = 0f;
            if (heading.sqrMagnitude < 0.0001f) return 180f;
            return Vector3.Angle(heading.normalized, windFrom);
        }

        private void SteerToward(Vector3 direction)
        {
            SteerToward(direction, 0f);
        }

        /// <summary>
        /// Turns her toward a direction with yaw torque, going through BestHeadingToward when the
        /// wind blows and the mark is over 60 m off.
        /// </summary>
        private void SteerToward(Vector3 direction, float markDist)
        {
            Rigidbody rb = Body();
            if (rb == null || rb.isKinematic) return;
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.0001f) return;
            Vector3 windFrom = WindFrom();
            if (windFrom != Vector3.zero && markDist > 60f) direction = BestHeadingToward(direction.normalized, windFrom);
            float angle = Vector3.SignedAngle(transform.forward, direction.normalized, Vector3.up);
            // Within 3 degrees she is left to run.
            if (Mathf.Abs(angle) < 3f) return;
            float turnRate = Mathf.Clamp(DWConfig.PirateTurnRate.Value, 1f, 20f) * Mathf.Deg2Rad;
            float inertia = Mathf.Max(rb.inertiaTensor.y, rb.mass * 10f);
            float drag = Mathf.Max(rb.angularDrag, 0.5f);
            // Full helm is her turn rate in radians per second times her yaw inertia (at least ten
            // times her mass) times her angular drag (at least 0.5) times 1.35. At 6 deg/s with
            // mass 10000 and inertia 50000, the floor of 100000 applies, and with drag 2 that
            // comes to about 28,000 N.m.
            float fullHelm = turnRate * inertia * drag * 1.35f;
            if (Time.time - _rudderSaid > 60f)
            {
                _rudderSaid = Time.time;
                DWLog.Info("Her rudder: sized for " + DWConfig.PirateTurnRate.Value.ToString("0") + " deg/s against yaw inertia " + inertia.ToString("0") + " and angular drag " + drag.ToString("0.0") + " -> " + fullHelm.ToString("0") + " N.m at full helm (the old formula gave " + (0.5f * rb.mass * 20f).ToString("0") + ").");
            }
            bool damped = DWConfig.DampedSteering == null || DWConfig.DampedSteering.Value;
            // Undamped steering holds full helm to one side until she is inside the 3 degree band.
            if (!damped)
            {
                float side = angle > 0f ? 1f : -1f;
                rb.AddTorque(Vector3.up * side * fullHelm);
            }
            else
            {
                float helmGain = DWConfig.SteerHelm != null ? DWConfig.SteerHelm.Value : 0.09f;
                float meetGain = DWConfig.SteerMeet != null ? DWConfig.SteerMeet.Value : 0.55f;
                float swing = rb.angularVelocity.y * Mathf.Rad2Deg;
                // Damped: helm is 0.09 per degree of error less 0.55 per degree per second of
                // swing, within full either way. 30 degrees to go while swinging at 10 deg/s gives
                // 2.7 less 5.5, clamped to -1, so she meets the swing.
                float helm = Mathf.Clamp(helmGain * angle - meetGain * swing, -1f, 1f);
                rb.AddTorque(Vector3.up * helm * fullHelm);
                if (Time.time - _helmSaid > 30f && Mathf.Abs(angle) > 20f)
                {
                    _helmSaid = Time.time;
                    DWLog.Info("Her helm: " + Mathf.Abs(angle).ToString("0") + " deg to come round, swinging " + swing.ToString("+0.0;-0.0") + " deg/s -> helm " + helm.ToString("+0.00;-0.00") + " of full. (She meets her now instead of holding it hard over to the last degree - the swing is subtracted from the error, so the helm comes off by itself as the bow comes up.)");
                }
            }
            // The wanted yaw is stored after the torque is applied.
            _targetYaw = Quaternion.LookRotation(direction, Vector3.up).eulerAngles.y;
        }

        /// <summary>
        /// Latching test for a stopped prize, on his speed along his keel.
        /// </summary>
        private bool HeHasStopped()
        {
            float way = Mathf.Abs(_hisAlongKeel);
            float enter = HoveEnter;
            // The leave threshold defaults to 1.5 and is pushed up to the enter threshold plus
            // 0.1, so with enter at 2.5 he must pass 2.6.
            float leave = DWConfig.HoveLeave != null ? DWConfig.HoveLeave.Value : 1.5f;
            if (leave < enter + 0.1f) leave = enter + 0.1f;
            if (!_heStopped && way < enter) _heStopped = true;
            else if (_heStopped && way > leave) _heStopped = false;
            // Checked once; 1.944 converts m/s to knots for the warning.
            if (!_hoveWarned)
            {
                _hoveWarned = true;
                if (enter > 1f) DWLog.Warn("CONFIG: 'She reads you as hove to below (m per s)' is " + enter.ToString("0.0") + " m/s = " + (enter * 1.944f).ToString("0.0") + " kn. Anything SLOWER than that is approached as a STOPPED ship, never head-on. The intended value is 0.5 (the 14 Sep default); your config file kept the old one.");
            }
            return _heStopped;
        }

        /// <summary>
        /// The slot on the side of his centreline she is on, with that side passed out; exactly on
        /// the centreline counts as starboard.
        /// </summary>
        private Vector3 SlotOnHerSide(Transform hull, out float side)
        {
            Vector3 fromHim = transform.position - hull.position;
            fromHim.y = 0f;
            side = Mathf.Sign(Vector3.Dot(fromHim, hull.right));
            if (side == 0f) side = 1f;
            return hull.position + hull.right * side * _stationOffset;
        }

        /// <summary>
        /// Distance to her slot, using her current side until one is picked, and the plain range
        /// when his hull cannot be found.
        /// </summary>
        private float RangeToSlot()
        {
            Transform hull = PlayerBoatRoot();
            if (hull == null) return CurrentRange();
            float side = _laneSide;
            if (!_sidePicked) SlotOnHerSide(hull, out side);
            Vector3 toSlot = hull.position + hull.right * side * _stationOffset - transform.position;
            toSlot.y = 0f;
            return toSlot.magnitude;
        }

        /// <summary>
        /// The speed MoveForward works toward: the raw speed law times the rig factor, then the
        /// floors.
        /// </summary>
        private float CurrentMoveSpeed()
        {
            float speed = CurrentMoveSpeedRaw() * RigFactor();
            float leastKnots = DWConfig.PirateLeastWayKnots != null ? DWConfig.PirateLeastWayKnots.Value : 1.5f;
            if (_sweeps && _state == PirateState.Pursue && !_locked)
            {
                float sweepsKnots = DWConfig.PirateSweepsKnots != null ? DWConfig.PirateSweepsKnots.Value : 3f;
                if (sweepsKnots > leastKnots) leastKnots = sweepsKnots;
            }
            // Least way in m/s: the 1.5 knot default is about 0.77 m/s, and 3 knots under sweeps
            // about 1.54.
            float leastWay = leastKnots * 0.5144f;
            // Landing, on final within BrakeNear of the slot: the floor is his way plus 0.3
            // instead of the least way, with his way counted as zero when she lands head-to-tail.
            // _heldUp marks when the least-way floor took over.
            bool landing = _runDown && _onFinal && RangeToSlot() < BrakeNear;
            if (landing)
            {
                float hisWay = _landingReversed ? 0f : Mathf.Max(0f, _lastTargetSpeed);
                float creep = hisWay + 0.3f;
                if (speed < creep) speed = creep;
                _heldUp = false;
            }
            else if (speed < leastWay)
            {
                speed = leastWay;
                _heldUp = true;
            }
            else _heldUp = false;
            return speed;
        }

        /// <summary>
        /// Speed factor for an angle off the wind: drive rises from her upwind efficiency to 1 at
        /// 90 degrees, to the broad-reach figure at 120, then toward the dead-run figure at 180.
        /// Below 90 it is also scaled by the sine of the angle.
        /// </summary>
        private float PointOfSailFactor(float offWind)
        {
            float broadReach = DWConfig.PolarBroadReach != null ? DWConfig.PolarBroadReach.Value : 1.05f;
            float deadRun = DWConfig.PolarDeadRun != null ? DWConfig.PolarDeadRun.Value : 0.8f;
            float upwind = HerUpwindEfficiency();
            float drive;
            if (offWind <= 90f) drive = Mathf.Lerp(upwind, 1f, offWind / 90f);
            else if (offWind <= 120f) drive = Mathf.Lerp(1f, broadReach, Mathf.InverseLerp(90f, 120f, offWind));
            else drive = Mathf.Lerp(broadReach, deadRun, Mathf.InverseLerp(120f, 180f, offWind));
            // With upwind efficiency 0.2 and the defaults, the factor is 0 dead upwind, about 0.42
            // at 45 degrees, 1 at 90, 1.05 at 120 and 0.925 at 150.
            float lift = offWind < 90f ? Mathf.Sin(offWind * Mathf.Deg2Rad) : 1f;
            return drive * lift;
        }

        /// <summary>
        /// Read once and cached: her donor's sails first, then her own, then a fallback from the
        /// close-hauled setting.
        /// </summary>
        private float HerUpwindEfficiency()
        {
            if (_upwindEff >= 0f) return _upwindEff;
            float closeHauled = DWConfig.PolarCloseHauled != null ? DWConfig.PolarCloseHauled.Value : 0.6f;
            // At 45 degrees the drive line gives (u + 1) / 2, so a close-hauled setting c implies
            // u = 2c - 1; the 0.6 default gives 0.2.
            float fallback = Mathf.Clamp(2f * closeHauled - 1f, 0.05f, 1f);
            try
            {
                float eff;
                Transform donor = DWBundle.LastDonorRoot;
                if (donor != null && ReadUpwind(donor, "her donor " + donor.name, out eff))
                {
                    _upwindEff = eff;
                    return eff;
                }
                if (ReadUpwind(transform, "her own canvas", out eff))
                {
                    _upwindEff = eff;
                    return eff;
                }
                _upwindEff = fallback;
                DWLog.Warn("Her pointing: neither her donor nor her own sails carry a usable upwindEfficiency, so she falls back on " + fallback.ToString("0.00") + " dead in the eye - derived from Her speed close-hauled = " + closeHauled.ToString("0.00") + " at 45 deg on the game's own line. She will point like that instead of like real canvas.");
                return _upwindEff;
            }
            catch (Exception ex)
            {
                DWLog.Warn("Her pointing: " + ex.Message + " - falling back on " + fallback.ToString("0.00"));
                _upwindEff = fallback;
                return _upwindEff;
            }
        }

        /// <summary>
        /// Area-weighted mean of upwindEfficiency over sails whose value lies in (0, 1]. Sails at
        /// 0.3 with 20 m2 and 0.5 with 10 m2 give about 0.37; a sail with no area counts as 1 m2.
        /// Up to 12 raw values are logged.
        /// </summary>
        private bool ReadUpwind(Transform root, string label, out float eff)
        {
            eff = -1f;
            Sail[] sails = root.GetComponentsInChildren<Sail>(true);
            float weighted = 0f;
            float totalArea = 0f;
            int usable = 0;
            int listed = 0;
            StringBuilder list = new StringBuilder();
            for (int i = 0; i < sails.Length; i++)
            {
                Sail s = sails[i];
                if (s == null) continue;
                float area = s.sailArea;
                float up = s.upwindEfficiency;
                if (listed < 12)
                {
                    if (listed > 0) list.Append("; ");
                    list.Append(s.name).Append(" u=").Append(up.ToString("0.00")).Append(" a=").Append(area.ToString("0.0"));
                    listed++;
                }
                if (up <= 0f || up > 1f) continue;
                if (area <= 0.01f) area = 1f;
                weighted += up * area;
                totalArea += area;
                usable++;
            }
            DWLog.Info("Her pointing, RAW off " + label + ": " + sails.Length + " sail(s) [" + list + (sails.Length > listed ? "; ..." : "") + "]");
            if (usable == 0 || totalArea <= 0f) return false;
            eff = Mathf.Clamp(weighted / totalArea, 0.05f, 1f);
            DWLog.Info("Her pointing, READ off " + label + ": " + usable + " usable sail(s), area-weighted upwindEfficiency " + eff.ToString("0.00") + ". That is the fraction of her drive she keeps dead into the wind, rising straight to full at 90 deg - the same line the game applies to every sail in it.");
            return true;
        }

        /// <summary>
        /// Scales her speed with wind strength between the world's minimum and maximum: a calm
        /// gives LightAirFloor, the maximum or above gives 1.
        /// </summary>
        private float WindStrengthFactor()
        {
            try
            {
                Vector3 wind = Wind.currentWind;
                wind.y = 0f;
                float strength = wind.magnitude;
                if (strength <= 0.01f) return LightAirFloor;
                // The world's range is read once for all pirates from the wind object's
                // minimumMagnitude and maximumMagnitude fields, and reset to 6 and 18 if the pair
                // is less than 0.5 apart or reversed.
                if (!_windRangeRead)
                {
                    _windRangeRead = true;
                    try
                    {
                        object windObj = Wind.instance;
                        Type windType = windObj != null ? windObj.GetType() : null;
                        if (windType != null)
                        {
                            FieldInfo lo = windType.GetField("minimumMagnitude", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                            FieldInfo hi = windType.GetField("maximumMagnitude", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                            if (lo != null && lo.FieldType == typeof(float)) _windLo = (float)lo.GetValue(windObj);
                            if (hi != null && hi.FieldType == typeof(float)) _windHi = (float)hi.GetValue(windObj);
                        }
                    }
                    catch { }
                    if (_windHi <= _windLo + 0.5f)
                    {
                        _windLo = 6f;
                        _windHi = 18f;
                    }
                    DWLog.Info("Her wind law: this world blows between " + _windLo.ToString("0.0") + " and " + _windHi.ToString("0.0") + " kn, and she is scaled against that - " + LightAirFloor.ToString("0.00") + " of her speed in a flat calm, full at " + _windHi.ToString("0.0") + " kn and no faster above it. (The range is the game's own authored figures, so a world with different weather scales her without a DW build.)");
                }
                // With 6 to 18 and 12 blowing, t is 0.5 and the factor 0.725. The divisor is at
                // least 1, and a failure reads as full speed.
                float t = Mathf.Clamp01((strength - _windLo) / Mathf.Max(1f, _windHi - _windLo));
                return Mathf.Lerp(LightAirFloor, 1f, t);
            }
            catch
            {
                return 1f;
            }
        }

        /// <summary>
        /// Horizontal wind magnitude, or 0 if it cannot be read; used only in the rig log.
        /// </summary>
        private static float WindKnotsNow()
        {
            try
            {
                Vector3 wind = Wind.currentWind;
                wind.y = 0f;
                return wind.magnitude;
            }
            catch
            {
                return 0f;
            }
        }

        /// <summary>
        /// Multiplies canvas lost, point of sail and wind strength, each switchable in config and
        /// on when unset. A quarter of her canvas gone, a polar factor of 0.6 and a wind factor of
        /// 0.725 give about 0.33.
        /// </summary>
        private float RigFactor()
        {
            float factor = 1f;
            float lost = 0f;
            if (DWConfig.CanvasCostsSpeed == null || DWConfig.CanvasCostsSpeed.Value)
            {
                lost = DWRigging.CanvasLost(transform);
                factor *= Mathf.Clamp01(1f - lost);
            }
            float offWind = OffWind(transform.forward);
            float polar = 1f;
            if (DWConfig.PolarOn == null || DWConfig.PolarOn.Value)
            {
                polar = PointOfSailFactor(offWind);
                factor *= polar;
            }
            float windFactor = 1f;
            if (DWConfig.WindCostsSpeed == null || DWConfig.WindCostsSpeed.Value)
            {
                windFactor = WindStrengthFactor();
                factor *= windFactor;
            }
            float leastKnots = DWConfig.PirateLeastWayKnots != null ? DWConfig.PirateLeastWayKnots.Value : 1.5f;
            // Logged at most every 20 s, and only when some factor departs from 1.
            if (Time.time - _polarSaid > 20f && (lost > 0.01f || polar < 0.99f || polar > 1.01f || windFactor < 0.99f))
            {
                _polarSaid = Time.time;
                string pointOfSail = offWind >= 179f ? "dead before the wind"
                    : offWind <= NoGoDegrees + 1f ? "close-hauled"
                    : offWind < 90f ? "on a close reach"
                    : offWind < 110f ? "on a beam reach"
                    : "on a broad reach";
                DWLog.Info("Her rig: " + pointOfSail + " at " + offWind.ToString("0") + " deg off the wind -> x" + polar.ToString("0.00")
                           + (lost > 0.01f ? "; " + (lost * 100f).ToString("0") + "% of her canvas shot away -> x" + (1f - lost).ToString("0.00") : "")
                           + (windFactor < 0.995f ? "; " + DWWeather.WindText(WindKnotsNow()) + " -> x" + windFactor.ToString("0.00") : "")
                           + ".  Her speed this moment is x" + factor.ToString("0.00") + " of what the brain asked for"
                           + (_heldUp
                               ? (_sweeps
                                   ? " - ROWING under her sweeps at " + (DWConfig.PirateSweepsKnots != null ? DWConfig.PirateSweepsKnots.Value : 3f).ToString("0.0") + " kn"
                                   : " - HELD UP by her least way of " + leastKnots.ToString("0.0") + " kn")
                               : "")
                           + ".");
            }
            return factor;
        }

        /// <summary>
        /// The brain's wanted speed before the rig, polar and wind factors.
        /// </summary>
        private float CurrentMoveSpeedRaw()
        {
            float speed = DWConfig.PirateSpeed.Value;
            // Running uses the flee speed; blind, she sails at base speed, times 1.85 for the
            // heavy hull.
            if (_state == PirateState.Flee) return DWConfig.PirateFleeSpeed != null ? DWConfig.PirateFleeSpeed.Value : speed;
            if (_blind) return _heavyHull ? speed * 1.85f : speed;
            if (_heavyHull) speed *= 1.85f;
            float range = CurrentRange();
            // Beyond 150 m she is driven harder, from 1.15 times at 150 m up to twice at 900 m; at
            // 525 m the boost is about 1.58.
            if (range > 150f)
            {
                float boost = Mathf.Lerp(1.15f, 2f, Mathf.InverseLerp(150f, 900f, range));
                speed *= boost;
            }
            if (_runDown && !_onFinal && _state == PirateState.Pursue && !_locked) return speed;
            // Final run-down: capped by turn rate times distance to the slot, 0.7 of it or a
            // quarter when landing head-to-tail, never under 1. Landing speed is his way plus up
            // to BrakeCreep, fading to 0.3 at the slot. Inside BrakeNear that is the speed, and
            // toward BrakeFar it blends: at 55 m with a 6 deg/s turn and a stopped prize, cap
            // about 4.0, landing 1, blend about 2.5.
            if (_runDown && _onFinal && _state == PirateState.Pursue && !_locked)
            {
                float toSlot = RangeToSlot();
                float turnRate = Mathf.Clamp(DWConfig.PirateTurnRate.Value, 1f, 20f) * Mathf.Deg2Rad;
                speed = Mathf.Min(speed, Mathf.Max(1f, turnRate * toSlot * (_landingReversed ? 0.25f : 0.7f)));
                float hisWay = _landingReversed ? 0f : Mathf.Max(0f, _lastTargetSpeed);
                float landingSpeed = hisWay + Mathf.Max(0.3f, BrakeCreep * Mathf.Clamp01(toSlot / BrakeNear));
                if (toSlot <= BrakeNear) return landingSpeed;
                if (toSlot < BrakeFar) return Mathf.Lerp(landingSpeed, speed, Mathf.InverseLerp(BrakeNear, BrakeFar, toSlot));
                return speed;
            }
            // After the star: overrunning his waist with little gap, she drops below his speed
            // plus 0.6 by 0.4 for each metre past 2 m. Otherwise the closing trim blends from his
            // speed plus 0.6 to 1.2 times her own.
            if (_atBlueStar && !_locked)
            {
                if (_aheadOfWaist > 2f && _acrossGap < _stationOffset * 0.5f)
                    return Mathf.Max(0f, _lastTargetSpeed + 0.6f - (_aheadOfWaist - 2f) * 0.4f);
                return Mathf.Lerp(_lastTargetSpeed + 0.6f, speed * 1.2f, _closingTrim);
            }
            // Lane chosen, before the star: well ahead, wide, or more than 60 m off, she runs at
            // her own speed, or faster, up to half as much again, when he is quick. Close by she
            // matches his speed plus 1.2, at least 2.5, trimmed 0.45 per metre ahead or astern,
            // with no speed-up while tucked inside 60% of her station.
            if (_laneChosen && _state == PirateState.Pursue)
            {
                Vector3 fromHim = transform.position - target.position;
                fromHim.y = 0f;
                Transform hull = PlayerBoatRoot();
                Vector3 fwd = hull != null ? hull.forward : target.forward;
                Vector3 right = hull != null ? hull.right : target.right;
                fwd.y = 0f;
                right.y = 0f;
                if (fwd.sqrMagnitude > 0.01f) fwd.Normalize();
                if (right.sqrMagnitude > 0.01f) right.Normalize();
                float ahead = Vector3.Dot(fromHim, fwd);
                float across = Mathf.Abs(Vector3.Dot(fromHim, right));
                if (ahead > 5f || across > DWConfig.AlongsideOffset.Value * 2.5f)
                    return Mathf.Max(speed, Mathf.Min(_lastTargetSpeed + 1.8f, speed * 1.5f));
                float trim = Mathf.Clamp(-ahead * 0.45f, -4f, 4f);
                if (across < _stationOffset * 0.6f) trim = Mathf.Min(trim, 0f);
                if (CurrentRange() > 60f) return Mathf.Max(speed, Mathf.Min(_lastTargetSpeed + 1.8f, speed * 1.5f));
                return Mathf.Clamp(Mathf.Max(_lastTargetSpeed + 1.2f, 2.5f) + trim, 1.5f, speed * 1.5f);
            }
            // Fallback: full speed outside SlowRadius, blending down to his speed plus
            // ClosingAtGrapple at ContactRange.
            float r = CurrentRange();
            if (r >= SlowRadius) return speed;
            float slow = Mathf.Min(speed, _lastTargetSpeed + ClosingAtGrapple);
            float t = Mathf.InverseLerp(DWConfig.ContactRange.Value, SlowRadius, r);
            return Mathf.Lerp(slow, speed, t);
        }

        /// <summary>
        /// Drives her toward the wanted speed along her flattened bow with a force scaled by mass,
        /// so the figures below are accelerations.
        /// </summary>
        private void MoveForward()
        {
            Rigidbody rb = Body();
            if (rb == null || rb.isKinematic) return;
            float want = CurrentMoveSpeed();
            float have = Vector3.Dot(rb.velocity, transform.forward);
            float diff = want - have;
            Vector3 fwd = transform.forward;
            fwd.y = 0f;
            fwd.Normalize();
            if (diff > 0f)
            {
                // Short of speed: 1.2 per m/s of shortfall, at most 6, with the gain raised to 12
                // when a floor is holding her up or she rows. Her linear drag at the present speed
                // is added back.
                float accel = Mathf.Min(diff * 1.2f, 6f);
                if (_heldUp || _sweeps) accel = Mathf.Max(accel, Mathf.Min(diff * 12f, 6f));
                float dragComp = rb.drag * Mathf.Max(have, 0f);
                rb.AddForce(fwd * (accel + dragComp) * rb.mass);
            }
            else
            {
                // Too fast: a brake of half the excess, at most 1. Overrunning his waist after the
                // star she brakes at least 1 and up to 2.5.
                bool overrunning = _atBlueStar && !_locked && !_runDown && _aheadOfWaist > 2f && _acrossGap < _stationOffset * 0.5f;
                float maxBrake = overrunning ? 2.5f : 1f;
                float brake = Mathf.Min(Mathf.Max(-diff * 0.5f, overrunning ? 1f : 0f), maxBrake);
                rb.AddForce(-fwd * brake * rb.mass);
            }
        }

        /// <summary>
        /// His rigidbody's horizontal velocity when he has one; otherwise the change in position
        /// per fixed step, with zero on the first call.
        /// </summary>
        private Vector3 EstimateTargetVelocity()
        {
            Rigidbody rb = target.GetComponentInParent<Rigidbody>();
            if (rb != null) return new Vector3(rb.velocity.x, 0f, rb.velocity.z);
            if (!_haveLastTargetPos)
            {
                _lastTargetPos = target.position;
                _haveLastTargetPos = true;
                return Vector3.zero;
            }
            Vector3 vel = (target.position - _lastTargetPos) / Time.fixedDeltaTime;
            _lastTargetPos = target.position;
            vel.y = 0f;
            return vel;
        }

        /// <summary>
        /// Strikes his sails and records it, so a later restore puts them back.
        /// </summary>
        private void StrikePlayerSailsViaAutoSails()
        {
            DrivePlayerSails(false);
            _struckPlayerSails = true;
        }

        private void RestorePlayerSails()
        {
            if (!_struckPlayerSails) return;
            _struckPlayerSails = false;
            DrivePlayerSails(true);
        }

        /// <summary>
        /// Strikes or re-hoists the player's sails through the AutoSails mod's controllers,
        /// when that mod is loaded.
        /// </summary>
        private void DrivePlayerSails(bool hoistUp)
        {
            // The controller type is found by the loaded assembly's name and then by type name;
            // without it, nothing happens.
            try
            {
                Type controlType = null;
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (!asm.GetName().Name.Contains("AutoSails")) continue;
                    controlType = asm.GetType("AutoSails.AutoSailsControlSail");
                    if (controlType == null)
                    {
                        foreach (Type t in asm.GetTypes())
                            if (t.Name == "AutoSailsControlSail") { controlType = t; break; }
                    }
                    break;
                }
                if (controlType == null)
                {
                    DWLog.Info("AutoSails not present - gaff may stay up.");
                    return;
                }
                // Every live controller in the scene is found, and those not under his boat's root
                // are skipped.
                UnityEngine.Object[] controls = UnityEngine.Object.FindObjectsOfType(controlType);
                Transform playerRoot = target != null ? (target.root != null ? target.root : target) : null;
                int calls = 0, found = 0;
                bool listedMethods = false;
                foreach (UnityEngine.Object o in controls)
                {
                    MonoBehaviour mb = o as MonoBehaviour;
                    if (mb == null) continue;
                    if (playerRoot != null && !mb.transform.IsChildOf(playerRoot)) continue;
                    found++;
                    // The controller's declared methods are logged once, for the first controller
                    // found.
                    if (!listedMethods)
                    {
                        listedMethods = true;
                        StringBuilder sb = new StringBuilder();
                        foreach (MethodInfo mi in controlType.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                        {
                            sb.Append(mi.Name).Append("(");
                            ParameterInfo[] ps = mi.GetParameters();
                            for (int i = 0; i < ps.Length; i++) sb.Append(i > 0 ? "," : "").Append(ps[i].ParameterType.Name);
                            sb.Append(") | ");
                        }
                        DWLog.Info("AutoSails controller methods: " + sb);
                    }
                    MethodInfo hoist = controlType.GetMethod("PerformHoist", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (hoist == null) continue;
                    // PerformHoist is called in whichever form it has: with no parameters as it
                    // stands, or with a single bool given hoistUp. Any other form is skipped.
                    ParameterInfo[] pars = hoist.GetParameters();
                    try
                    {
                        if (pars.Length == 0)
                        {
                            hoist.Invoke(mb, null);
                            calls++;
                        }
                        else if (pars.Length == 1 && pars[0].ParameterType == typeof(bool))
                        {
                            hoist.Invoke(mb, new object[] { hoistUp });
                            calls++;
                        }
                    }
                    catch (Exception ex) { DWLog.Warn("PerformHoist failed: " + ex.Message); }
                }
                DWLog.Info("AutoSails " + (hoistUp ? "re-hoist" : "strike") + ": " + found + " controller(s) on your boat, " + calls + " call(s) made.");
            }
            catch (Exception ex) { DWLog.Warn("StrikePlayerSails: " + ex.Message); }
        }

        /// <summary>Moors one of her ropes to the nearest cleat on the player's boat.</summary>
        private void Grapple()
        {
            // Moors the first usable rope in her mooring set to his nearest cleat; with no ropes
            // or no cleat the ships just lie alongside.
            try
            {
                if (_mooring == null) _mooring = GetComponentInChildren<BoatMooringRopes>(true);
                if (_mooring == null || _mooring.ropes == null)
                {
                    DWLog.Info("Grapple: pirate has no mooring ropes to throw.");
                    return;
                }
                GPButtonDockMooring cleat = FindNearestPlayerCleat();
                if (cleat == null)
                {
                    DWLog.Info("Grapple: no cleat on the player's boat - ships just lie alongside.");
                    return;
                }
                foreach (PickupableBoatMooringRope rope in _mooring.ropes)
                {
                    if (rope == null) continue;
                    rope.MoorTo(cleat);
                    _grappleRope = rope;
                    try
                    {
                        SpringJoint spring = cleat.spring;
                        Rigidbody rb = Body();
                        if (spring != null && rb != null)
                        {
                            // The mooring spring is set to 1.5 times her mass with equal damping,
                            // and given a metre of extra slack.
                            spring.spring = rb.mass * 1.5f;
                            spring.damper = spring.spring;
                            spring.maxDistance = spring.maxDistance + 1f;
                            DWLog.Info("Grapple: line eased to a grapple - spring " + spring.spring.ToString("F0") + ", slack to " + spring.maxDistance.ToString("F1") + " m.");
                        }
                    }
                    catch (Exception ex) { DWLog.Warn("Grapple: could not ease the line - " + ex.Message); }
                    DWLog.Info("Grapple: moored pirate rope to player cleat '" + cleat.name + "'.");
                    return;
                }
                DWLog.Info("Grapple: found the mooring set but no usable rope.");
            }
            catch (Exception ex) { DWLog.Warn("Grapple failed: " + ex.Message); }
        }

        /// <summary>
        /// The cleat nearest her origin by straight-line distance, among all cleats under his boat
        /// root, inactive ones included.
        /// </summary>
        private GPButtonDockMooring FindNearestPlayerCleat()
        {
            if (target == null) return null;
            Transform root = DWGunSaves.BoatRootOf(target);
            GPButtonDockMooring[] cleats = root.GetComponentsInChildren<GPButtonDockMooring>(true);
            GPButtonDockMooring nearest = null;
            float best = float.MaxValue;
            foreach (GPButtonDockMooring c in cleats)
            {
                if (c == null) continue;
                float d = Vector3.Distance(c.transform.position, transform.position);
                if (d < best)
                {
                    best = d;
                    nearest = c;
                }
            }
            DWLog.Info("Grapple: player boat has " + (cleats == null ? 0 : cleats.Length) + " cleat(s); nearest at " + (nearest != null ? best.ToString("0") + "m" : "n/a") + ".");
            return nearest;
        }

        /// <summary>
        /// Her unmoored ropes, other than the grapple rope, are put back to their stowed position.
        /// </summary>
        private void StowPirateRopes()
        {
            try
            {
                if (_mooring == null) _mooring = GetComponentInChildren<BoatMooringRopes>(true);
                if (_mooring == null || _mooring.ropes == null) return;
                foreach (PickupableBoatMooringRope rope in _mooring.ropes)
                {
                    if (rope == null || rope == _grappleRope) continue;
                    if (!rope.IsMoored()) rope.ResetRopePos();
                }
            }
            catch (Exception ex) { DWLog.Warn("StowPirateRopes: " + ex.Message); }
        }

        /// <summary>
        /// Unmoors and stows the grapple rope and forgets it; does nothing if none is held.
        /// </summary>
        private void Ungrapple()
        {
            try
            {
                if (_grappleRope != null)
                {
                    _grappleRope.Unmoor();
                    _grappleRope.ResetRopePos();
                    _grappleRope = null;
                }
            }
            catch (Exception ex) { DWLog.Warn("Ungrapple: " + ex.Message); }
        }

        /// <summary>
        /// Sends her running from any state: the result is logged unless she was alongside, the gun
        /// lock is cleared, grapple and rail are released, his sails go back up and her canvas is
        /// reset. An empty message shows nothing.
        /// </summary>
        private void BreakOff(string message)
        {
            if (_state != PirateState.Alongside)
                DWLog.Info("DW[run " + _runNumber + "] RESULT: BROKE OFF without boarding after " + _lifetime.ToString("0") + "s, at " + CurrentRange().ToString("0") + "m.");
            _state = PirateState.Flee;
            _fleeTackChosen = false;
            _fleeOtherBetterFor = 0f;
            DWGunBase.PlayerGunsLocked = null;
            LeaveRail();
            RemoveGrappleRopes();
            Ungrapple();
            RestorePlayerSails();
            _sailAmount = DWConfig.PirateSailAmount.Value;
            if (!string.IsNullOrEmpty(message)) DWNotify.Show(message, 5f);
        }

        /// <summary>
        /// Tells the player, marks her done, clears the gun lock, notifies the manager and destroys
        /// her object.
        /// </summary>
        private void Finish()
        {
            DWNotify.Show(_struck ? "Your prize crew has taken the pirate in to the authorities.\n(Safe to save.)" : "The pirates have left these waters.\n(Safe to save.)", 5f);
            _state = PirateState.Done;
            DWGunBase.PlayerGunsLocked = null;
            EncounterManager.NotifyPirateGone(this);
            UnityEngine.Object.Destroy(gameObject);
        }

        /// <summary>
        /// Runs however her object is destroyed, including after Finish, so the gun-lock clear, the
        /// save-guard removal and the manager notice are repeated here along with the rope cleanup.
        /// </summary>
        void OnDestroy()
        {
            DWGunBase.PlayerGunsLocked = null;
            DWSaveGuard.LivePirates.Remove(transform);
            try { DWSaveGuard.Sanitize("pirate-despawn"); } catch { }
            RemoveGrappleRopes();
            Ungrapple();
            EncounterManager.NotifyPirateGone(this);
        }

        /// <summary>
        /// Boarding sub-phases, in the order DoAlongside steps through them.
        /// </summary>
        private enum BoardPhase
        {
            LastStand = 0,
            Plunder = 1,
            Done = 2,
        }
    }
}
