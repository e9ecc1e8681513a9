/*
 * Shared base for the mod's player guns. Fire clears the load at once and starts a coroutine that
 * waits the kind's priming burn and then discharges. The Reload coroutine walks five timed chores
 * before it sets the load back. A static registry fills in Awake and is pruned by Muster. A static
 * lock string, while set, refuses every player shot. Aim mode saves the main camera's local pose,
 * moves the camera behind the muzzle every LateUpdate, and puts the saved pose back when aiming
 * ends. Subclasses supply the muzzle, boat, kind, barrel length and pivot, and may override Busy
 * to stop firing, reloading and aiming.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DangerousWaters
{
    public abstract class DWGunBase : MonoBehaviour
    {
        protected bool _loaded;
        protected bool _reloading;
        /// <summary>
        /// While this is non-null, LockedOut refuses every player gun, and the string itself is
        /// shown as the reason.
        /// </summary>
        internal static string PlayerGunsLocked;
        /// <summary>
        /// Time.time before which the lock notice is not shown again.
        /// </summary>
        private static float _lockNagAt;
        private static bool _saidTrigger;
        private static bool _saidShell;

        internal bool IsLoaded { get { return _loaded; } }
        internal bool IsReloading { get { return _reloading; } }

        protected abstract Transform Muzzle { get; }
        protected abstract Transform OwnBoat { get; }
        protected abstract DWGunKind Kind { get; }
        protected abstract float BarrelLength { get; }

        protected virtual bool Busy { get { return false; } }

        /// <summary>
        /// The boat the game has her item aboard (a bought gun's item rides it, not under it); else
        /// her own boat root, and with none found, the gun's own scene root stands in.
        /// </summary>
        protected Transform BoatAboard()
        {
            ShipItem item = GetComponent<ShipItem>();
            Transform r = DWGunSaves.BoatRootOf(item != null && item.currentActualBoat != null ? item.currentActualBoat : transform);
            return r != null ? r : transform.root;
        }

        internal static DWGunBase UnderPointer(Camera cam, float range, Transform ignore, out Vector3 hitPoint)
        {
            hitPoint = Vector3.zero;
            if (cam == null) return null;

            // ~Physics.IgnoreRaycastLayer skips layer 2, and triggers are hit on purpose, because
            // a nailed gun's colliders are triggers.
            RaycastHit[] all = Physics.RaycastAll(cam.transform.position, cam.transform.forward, range, ~Physics.IgnoreRaycastLayer, QueryTriggerInteraction.Collide);
            if (all == null || all.Length == 0) return null;

            Array.Sort(all, delegate(RaycastHit a, RaycastHit b) { return a.distance.CompareTo(b.distance); });
            foreach (RaycastHit h in all)
            {
                if (h.collider == null) continue;
                if (ignore != null && h.collider.transform.IsChildOf(ignore)) continue;
                DWGunBase g = h.collider.GetComponentInParent<DWGunBase>();
                if (g != null)
                {
                    if (h.collider.isTrigger && !_saidTrigger)
                    {
                        _saidTrigger = true;
                        DWLog.Info("Pointer: '" + g.name + "' reached only through a trigger collider (a nailed gun's colliders are triggers) - found her anyway.");
                    }
                    hitPoint = h.point;
                    return g;
                }
                // A ship item that a gun stands in counts as the gun itself.
                ShipItem item = h.collider.GetComponentInParent<ShipItem>();
                DWGunBase inner = item != null ? item.GetComponentInChildren<DWGunBase>() : null;
                if (inner != null)
                {
                    if (!_saidShell)
                    {
                        _saidShell = true;
                        DWLog.Info("Pointer: '" + item.name + "' is a ship item with a gun standing in her - read as the gun herself (" + (h.collider.isTrigger ? "through her trigger box" : "through a solid collider") + ").");
                    }
                    hitPoint = h.point;
                    return inner;
                }
                // The nearest solid collider that is not a gun blocks the look, so null is
                // returned. Triggers that are not guns are passed through to the next hit.
                if (!h.collider.isTrigger) return null;
            }
            return null;
        }

        internal static bool LockedOut()
        {
            // Returns true for as long as the lock string is set. The notice and log appear at
            // most once every two seconds, so a held click does not flood them.
            if (PlayerGunsLocked == null) return false;
            if (Time.time >= _lockNagAt)
            {
                _lockNagAt = Time.time + 2f;
                DWNotify.Show("Your guns are silent -\n" + PlayerGunsLocked, 3f);
                DWLog.Info("Player gun refused: " + PlayerGunsLocked);
            }
            return true;
        }

        public void Fire()
        {
            try
            {
                if (Muzzle == null || Busy) return;
                if (!_loaded) { OnClickedEmpty(); return; }
                if (LockedOut()) return;
                // The load is spent before the delay, so a second click during priming finds her
                // empty.
                _loaded = false;
                DWGunnery.Touchhole(Muzzle, OwnBoat, BarrelLength);
                StartCoroutine(PrimeThenDischarge());
            }
            catch (Exception e) { DWLog.Warn("Gun fire failed: " + e.Message); }
        }

        private IEnumerator PrimeThenDischarge()
        {
            yield return new WaitForSeconds(Kind.primingBurn);
            if (Busy || Muzzle == null) yield break;
            // If the lock comes on during priming, the load is given back instead of being lost,
            // and the reason is shown.
            if (PlayerGunsLocked != null) { _loaded = true; LockedOut(); yield break; }
            Discharge();
        }

        protected virtual void Discharge()
        {
            DWGunnery.Discharge(this, Muzzle.position, ShotDirection, OwnBoat, Kind);
        }

        protected virtual Vector3 ShotDirection
        {
            get { return Muzzle != null ? Muzzle.forward : transform.forward; }
        }

        protected virtual void OnClickedEmpty()
        {
            DWNotify.Show("She is empty.", 3f);
        }

        protected IEnumerator Reload(Func<bool> takeStores)
        {
            _reloading = true;
            // The total time is split evenly over the five chores: 30 s gives 6 s each. The third
            // chore (i=2) first shows 30−12=18 s, then 15 s at its halfway point.
            float total = DWConfig.ReloadSeconds != null ? DWConfig.ReloadSeconds.Value : 30f;
            string[] step = { "Sponging out the bore", "Ramming home the cartridge", "Wad and rammer", "Shot down the barrel", "Priming the vent" };
            GunSound.Chore[] noise = { GunSound.Chore.Sponge, GunSound.Chore.Powder, GunSound.Chore.Ram, GunSound.Chore.Shot, GunSound.Chore.Prime };
            float each = total / step.Length;

            for (int i = 0; i < step.Length; i++)
            {
                Vector3 at = Muzzle != null ? Muzzle.position : transform.position;
                GunSound.Work(noise[i], at);
                float left = total - i * each;
                DWNotify.Show(step[i] + "...\n" + Mathf.CeilToInt(left) + " seconds", each + 0.4f);
                yield return new WaitForSeconds(each * 0.5f);
                DWNotify.Show(step[i] + "...\n" + Mathf.CeilToInt(left - each * 0.5f) + " seconds", each * 0.6f);
                yield return new WaitForSeconds(each * 0.5f);
                // Busy abandons the reload part-way, and nothing is loaded.
                if (Busy) { _reloading = false; yield break; }
            }

            // Stores are taken only after all five chores are done. If takeStores returns false,
            // she stays unloaded.
            if (takeStores != null && !takeStores()) { _reloading = false; yield break; }

            _loaded = true;
            _reloading = false;
            DWNotify.Show("Ready to fire.", 4f);
            DWLog.Info("Gun loaded after " + total.ToString("0") + "s, from the ship's stores.");
        }

        internal IEnumerator WatchAfterShot()
        {
            for (int f = 1; f <= 8; f++)
            {
                yield return null;
                // FindObjectsOfType runs on every one of the eight frames, to count the shot still
                // in flight.
                DWLog.Info("  after shot: frame +" + f + " survived (" + GunBlast.Live + " effects, " + UnityEngine.Object.FindObjectsOfType<DWCannonBall>().Length + " shot in the air).");
            }
            DWLog.Info("  after shot: eight frames clear - the shot itself is not the fault.");
        }

        protected virtual void Awake()
        {
            // Awake registers the gun. The Contains check keeps the roll free of duplicates.
            if (!_roll.Contains(this)) _roll.Add(this);
            DWGunPointer.Ensure();
        }

        private static readonly List<DWGunBase> _roll = new List<DWGunBase>();

        internal static List<DWGunBase> Roll { get { return _roll; } }

        internal static void Muster()
        {
            // Runs backwards so that RemoveAt does not skip entries. Destroyed guns compare equal
            // to null through Unity's overloaded equality.
            for (int i = _roll.Count - 1; i >= 0; i--) if (_roll[i] == null) _roll.RemoveAt(i);
        }

        private bool _aiming;
        private Vector3 _savedCamLocalPos;
        private Quaternion _savedCamLocalRot;
        private bool _savedCamValid;
        internal bool IsAiming { get { return _aiming; } }

        protected virtual float MaxElevation { get { return 60f; } }

        protected virtual float MaxTraverse { get { return 180f; } }

        protected virtual Vector3 RestHeading { get { return transform.forward; } }

        protected virtual float LookHeight { get { return 1f; } }

        internal void ToggleAim()
        {
            if (Busy) return;
            // Allows at most one toggle per frame. Without it, two input paths firing in the same
            // frame would switch aim on and straight off again.
            if (_lastAimToggleFrame == Time.frameCount) return;
            _lastAimToggleFrame = Time.frameCount;
            _aiming = !_aiming;
            Camera cam = Camera.main;
            if (_aiming)
            {
                if (cam != null)
                {
                    _savedCamLocalPos = cam.transform.localPosition;
                    _savedCamLocalRot = cam.transform.localRotation;
                    _savedCamValid = true;
                }
            }
            else if (cam != null && _savedCamValid)
            {
                cam.transform.localPosition = _savedCamLocalPos;
                cam.transform.localRotation = _savedCamLocalRot;
                _savedCamValid = false;
            }
            OnAimChanged(_aiming);
            if (_aiming) DWNotify.Show("Aim mode.\nClick to fire.\nE or right-click to leave.", 3f);
        }

        /// <summary>
        /// One-way exit from aim. It does nothing when not aiming and skips the per-frame guard.
        /// </summary>
        internal void ClearAim()
        {
            if (!_aiming) return;
            _aiming = false;
            Camera cam = Camera.main;
            if (cam != null && _savedCamValid)
            {
                cam.transform.localPosition = _savedCamLocalPos;
                cam.transform.localRotation = _savedCamLocalRot;
                _savedCamValid = false;
            }
            OnAimChanged(false);
        }

        protected virtual void OnAimChanged(bool aiming) { }

        internal virtual void LayToLook(Camera cam)
        {
            if (cam == null || Busy) return;
            Vector3 dir = cam.transform.forward;
            Vector3 heading = dir;
            heading.y = 0f;
            // A look almost straight up or down has a horizontal part under 0.1 long, so it gives
            // no heading and is ignored.
            if (heading.sqrMagnitude <= 0.01f) return;
            heading.Normalize();

            float traverse = MaxTraverse;
            // Below 180° the swing away from the rest heading is clamped. With a limit of 60° and
            // a look 100° to starboard, the gun turns 60°. By default the rest heading is the
            // gun's own current forward.
            if (traverse < 180f)
            {
                Vector3 rest = RestHeading;
                rest.y = 0f;
                if (rest.sqrMagnitude > 0.01f)
                {
                    rest.Normalize();
                    float swing = Vector3.SignedAngle(rest, heading, Vector3.up);
                    swing = Mathf.Clamp(swing, -traverse, traverse);
                    heading = Quaternion.AngleAxis(swing, Vector3.up) * rest;
                }
            }
            transform.rotation = Quaternion.LookRotation(heading, Vector3.up);

            // The pitch is asin of the look's vertical part: dir.y 0.5 gives 30°, then it is
            // clamped to ±MaxElevation. A negative X rotation raises the barrel.
            float elevation = Mathf.Clamp(Mathf.Asin(Mathf.Clamp(dir.y, -1f, 1f)) * Mathf.Rad2Deg, -MaxElevation, MaxElevation);
            if (Pivot != null) Pivot.localRotation = Quaternion.Euler(-elevation, 0f, 0f);
        }

        protected virtual void LateUpdate()
        {
            if (!_aiming || Busy || Muzzle == null) return;
            Camera cam = Camera.main;
            if (cam == null) return;
            // The camera is set in world space every frame: 1.4 m behind the muzzle and 0.45 m up.
            cam.transform.position = Muzzle.position - Muzzle.forward * 1.4f + Vector3.up * 0.45f;
        }

        protected abstract Transform Pivot { get; }

        /// <summary>
        /// Gives the side distance from the camera ray to a point LookHeight up the gun's axis, or
        /// float.MaxValue when it is out of reach. At 10 m with a 5° cone the allowed radius is
        /// max(0.9, 0.875) = 0.9; at 20 m it is 1.75. The smallest offset marks the gun nearest the
        /// crosshair.
        /// </summary>
        internal float PointerOffset(Camera cam, float reach, float coneDeg)
        {
            if (cam == null) return float.MaxValue;
            Vector3 target = transform.position + transform.up * LookHeight;
            Vector3 to = target - cam.transform.position;
            float along = Vector3.Dot(to, cam.transform.forward);
            // A target up to 0.4 m behind the camera still counts, so a gun right at the player's
            // feet can be picked.
            if (along < -0.4f || along > reach) return float.MaxValue;
            float off = (to - cam.transform.forward * along).magnitude;
            float allowed = Mathf.Max(0.9f, Mathf.Abs(along) * Mathf.Tan(coneDeg * Mathf.Deg2Rad));
            return off <= allowed ? off : float.MaxValue;
        }

        internal virtual bool CanCarry { get { return false; } }
        internal virtual bool Carried { get { return false; } }
        internal virtual void ToggleCarry() { }

        private int _lastAimToggleFrame = -1;
    }
}
