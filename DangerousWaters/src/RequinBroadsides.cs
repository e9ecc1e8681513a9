using System;
using System.Reflection;
using UnityEngine;

namespace DangerousWaters
{
    /// <summary>
    /// Detects Le Requin's broadside cannon buttons (GPButtonCannonL/R) without a
    /// compile-time dependency, by looking their types up reflectively, and replaces
    /// each found button with a DWShipGun of the same side. Whole sides can then be
    /// loaded and fired as a battery.
    /// </summary>
    internal static class RequinBroadsides
    {
        /// <summary>
        /// The availability check and the type lookup each run once per session, and their results
        /// are never refreshed.
        /// </summary>
        private static bool _checked;
        private static bool _available;
        private static Type _typeL;
        private static Type _typeR;
        private static bool _typesLookedUp;

        public static bool Available
        {
            get
            {
                if (!_checked)
                {
                    _checked = true;
                    // Checks the BepInEx plugin registry for that plugin id.
                    _available = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("Romance.LeRequin");
                    if (_available) DWLog.Info("Le Requin detected - broadside module armed.");
                }
                return _available;
            }
        }

        private static void LookUpTypes()
        {
            if (_typesLookedUp) return;
            // Set before the scan, so a lookup that finds nothing is not retried and the missing
            // type stays null.
            _typesLookedUp = true;
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Tries the namespaced name first, then the bare one, in each loaded assembly
                // until both are found.
                if (_typeL == null) _typeL = asm.GetType("LeRequin.GPButtonCannonL") ?? asm.GetType("GPButtonCannonL");
                if (_typeR == null) _typeR = asm.GetType("LeRequin.GPButtonCannonR") ?? asm.GetType("GPButtonCannonR");
                if (_typeL != null && _typeR != null) break;
            }
            DWLog.Info("Broadsides: cannon types " + (_typeL != null && _typeR != null ? "found." : "NOT found."));
        }

        // Replace each of Le Requin's cannon buttons of the given type with a DWShipGun
        // of the same side; buttons that already have one are skipped.
        private static int Attach(Type buttonType, DWShipGun.Side side)
        {
            if (buttonType == null) return 0;

            int count = 0;
            // Only active buttons are found, so inactive ones keep their original behaviour until
            // a later scan.
            foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsOfType(buttonType))
            {
                MonoBehaviour mb = o as MonoBehaviour;
                // Destroy is deferred to the end of the frame, so a second scan in the same frame
                // still sees the button. This check stops it from getting a second gun.
                if (mb == null || mb.GetComponent<DWShipGun>() != null) continue;

                DWShipGun cmd = mb.gameObject.AddComponent<DWShipGun>();
                // Set here because the gun's Start, which builds the prompt, runs later.
                cmd.side = side;
                UnityEngine.Object.Destroy(mb);
                count++;
            }
            return count;
        }

        /// <summary>
        /// NoInlining keeps this method's body out of its callers, so the types it references are
        /// resolved only when it runs.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static int ScanAndAttach()
        {
            LookUpTypes();
            int count = Attach(_typeL, DWShipGun.Side.Left) + Attach(_typeR, DWShipGun.Side.Right);
            if (count > 0) DWLog.Info("Broadsides: took command of " + count + " Le Requin cannon(s).");
            return count;
        }

        // Whether any DWShipGun shares a root with the player's current boat.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool PlayerIsAboard()
        {
            Transform boat = GameState.currentBoat;
            if (boat == null) return false;

            // With no floating origin the walk climbs to the true scene root. Otherwise it stops
            // just below the origin, which parents every ship.
            Transform origin = FloatingOriginManager.instance != null
                ? FloatingOriginManager.instance.transform : null;

            Transform boatRoot = boat;
            // The climb is capped at 20 parents. The same root walk is repeated for each gun and
            // in DWShipGun.OwnBoat, so all three must stop at the same level to compare.
            int guard = 0;
            while (boatRoot.parent != null && boatRoot.parent != origin && guard++ < 20) boatRoot = boatRoot.parent;

            foreach (DWShipGun gun in UnityEngine.Object.FindObjectsOfType<DWShipGun>())
            {
                if (gun == null) continue;
                Transform gunRoot = gun.transform;
                int gunGuard = 0;
                while (gunRoot.parent != null && gunRoot.parent != origin && gunGuard++ < 20) gunRoot = gunRoot.parent;
                if (gunRoot == boatRoot) return true;
            }
            return false;
        }

        public static void LoadBattery(DWShipGun.Side side)
        {
            int count = 0;
            foreach (DWShipGun gun in UnityEngine.Object.FindObjectsOfType<DWShipGun>())
                if (gun.side == side && gun.LoadIfPossible()) count++;
            if (count > 0)
                DWNotify.Show("Loading " + (side == DWShipGun.Side.Left ? "larboard" : "starboard") + " battery:\n" + count + " gun(s).", 3f);
        }

        // Every loaded, run-out gun on one side fires, each after a small random delay.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void FireBattery(DWShipGun.Side side)
        {
            // Nothing is queued while DWGunBase reports a lockout.
            if (DWGunBase.LockedOut()) return;

            int count = 0;
            foreach (DWShipGun gun in UnityEngine.Object.FindObjectsOfType<DWShipGun>())
                if (gun.side == side && gun.QueueBatteryFire(UnityEngine.Random.Range(0f, 0.85f))) count++;

            if (count > 0)
            {
                DWNotify.Show((side == DWShipGun.Side.Left ? "Larboard" : "Starboard") + " broadside!\n" + count + " gun(s) fire.", 4f);
                DWLog.Info("BROADSIDE: " + count + " gun(s) to " + side + ".");
            }
            else
            {
                DWNotify.Show("No guns loaded and run out\non that side.", 3f);
            }
        }
    }

    /// <summary>
    /// One broadside gun - replaces a Le Requin cannon button (see RequinBroadsides.Attach).
    /// Each click loads and runs out the gun, or fires it once run out; whole sides are
    /// loaded and fired through RequinBroadsides.LoadBattery and FireBattery.
    ///
    /// The muzzle is fixed rather than aiming: a gun cannot traverse.
    /// </summary>
    public class DWShipGun : MonoBehaviour
    {
        public enum Side { Left, Right }
        public Side side;

        private bool _loaded;
        private bool _out;
        private bool _moving;
        private DWShipGunButton _button;

        // Time between lighting the touchhole and the shot.
        private const float PrimingBurn = 1f;

        /// <summary>
        /// The button is shared with the gun component, so replacing a Le Requin button leaves a
        /// single pointer target on the object.
        /// </summary>
        private void Start()
        {
            // Reuse or add the button the player's pointer interacts with.
            _button = gameObject.GetComponent<DWShipGunButton>();
            if (_button == null) _button = gameObject.AddComponent<DWShipGunButton>();
            _button.gun = this;
            UpdatePrompt();
        }

        private void UpdatePrompt()
        {
            if (_button == null) return;
            _button.lookText = _moving ? "Working..."
                               : !_out ? "Load and run out"
                               : (_loaded ? "FIRE" : "Cannon (fired) - hauling in");
            _button.description = "Broadside gun. Load when hauled in; fire when run out.";
        }

        // Direct-click path, via DWShipGunButton below.
        public void OnClicked()
        {
            if (_moving) return;
            // A click while run out but unloaded is ignored.
            if (!_out) LoadIfPossible();
            else if (_loaded) Fire();
        }

        // Public, control-free actions - the mod, not a hold on a button, decides when these run.

        /// <summary>Load a run-in gun and run it out.</summary>
        public bool LoadIfPossible()
        {
            if (_moving || _out) return false;
            // _loaded is set when the run-out starts, but _out only becomes true when the slide
            // ends, so the gun cannot fire mid-slide.
            _loaded = true;
            StartCoroutine(Slide(true));
            return true;
        }

        /// <summary>Queue a loaded, run-out gun to fire after <paramref name="delay"/> seconds.</summary>
        public bool QueueBatteryFire(float delay)
        {
            if (_moving || !_out || !_loaded) return false;
            StartCoroutine(DelayedFire(delay));
            return true;
        }

        private System.Collections.IEnumerator DelayedFire(float delay)
        {
            yield return new WaitForSeconds(delay);
            // State is checked again after the wait, because a click or a reload may have changed
            // the gun in the meantime.
            if (!_out || !_loaded || _moving) yield break;

            // The lit taper goes to the touchhole, behind and above the gun's origin.
            Transform boat = OwnBoat();
            // The vent sits 0.7 m behind the gun's origin and 0.55 m above it.
            Vector3 vent = transform.position - transform.forward * 0.7f + Vector3.up * 0.55f;
            GunBlast.Touchhole(vent, PrimingBurn, boat);

            yield return new WaitForSeconds(PrimingBurn);
            // If a click fired the gun during the priming burn, _loaded is already false, so this
            // check prevents a second shot.
            if (_out && _loaded && !_moving) Fire();
        }

        // Converge the battery: toe each gun's bearing toward the bank's mean position
        // so the shots of one side cross at the configured range.
        private UnityEngine.Vector3 Converge(UnityEngine.Vector3 dir, UnityEngine.Vector3 flat)
        {
            try
            {
                float range = DWConfig.ConvergeRange != null ? DWConfig.ConvergeRange.Value : 200f;
                // Ranges under 20 turn convergence off and leave the bearing untouched.
                if (range < 20f) return dir;

                UnityEngine.Transform boat = OwnBoat();
                if (boat == null) return dir;

                UnityEngine.Vector3 f = boat.forward;

                // How each gun sits along the keel, and the bank's mean.
                float mine = UnityEngine.Vector3.Dot(transform.position - boat.position, f);
                float sum = 0f;
                int n = 0;
                foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsOfType<DWShipGun>())
                {
                    DWShipGun g = o as DWShipGun;
                    if (g == null || g.side != side) continue;
                    // The sum includes this gun, so n counts it as well.
                    sum += UnityEngine.Vector3.Dot(g.transform.position - boat.position, f);
                    n++;
                }
                if (n < 2) return dir;              // a lone gun has nothing to converge WITH

                // How far this gun sits forward (+) or aft (-) of the bank's mean.
                float off = mine - sum / n;
                // A gun within 5 cm of the bank's mean keeps its own bearing.
                if (UnityEngine.Mathf.Abs(off) < 0.05f) return dir;

                // Example: 3 m forward of the mean at a 200 m range gives atan2(3, 200), about
                // 0.86 degrees, before any sign flip.
                float angle = UnityEngine.Mathf.Atan2(off, range) * UnityEngine.Mathf.Rad2Deg;

                // Turn toward the mean, not away from it; the larboard side needs the sign flipped.
                if (side == Side.Left) angle = -angle;

                return UnityEngine.Quaternion.AngleAxis(angle, UnityEngine.Vector3.up) * dir;
            }
            catch { return dir; }
        }

        private UnityEngine.Transform OwnBoat()
        {
            // Climbs at most 20 parents and stops below the floating origin, matching the root
            // walk in PlayerIsAboard.
            UnityEngine.Transform t = transform;
            UnityEngine.Transform origin = FloatingOriginManager.instance != null
                ? FloatingOriginManager.instance.transform : null;
            int guard = 0;
            while (t.parent != null && t.parent != origin && guard++ < 20) t = t.parent;
            return t;
        }

        private void Fire()
        {
            // Cleared first, so a DelayedFire still pending sees an unloaded gun and does not fire
            // a second time.
            _loaded = false;

            Vector3 barrel = transform.position + transform.forward * 1.4f + Vector3.up * 0.25f;
            Vector3 flat = transform.forward; flat.y = 0f;
            // If the forward vector is nearly vertical, the unflattened forward is used instead.
            if (flat.sqrMagnitude < 0.001f) flat = transform.forward;
            flat.Normalize();

            // Rotate toward up around the axis the gun stands on, so elevation actually lifts the shot.
            Vector3 axis = Vector3.Cross(Vector3.up, flat);   // horizontal, at right angles to the fall
            // Rotating the flat bearing by the negated elevation about up x flat lifts the shot,
            // so a positive BroadsideElevation aims above the horizon.
            Vector3 dir = Quaternion.AngleAxis(-DWConfig.BroadsideElevation.Value, axis) * flat;
            dir = Converge(dir, flat);

            // Warn, naming the collider, when the shot would go into the gun's own ship.
            RaycastHit ownHit;
            // Probes 3 m from the muzzle. The mask skips only Unity's layer 2, Ignore Raycast.
            if (Physics.Raycast(barrel, dir, out ownHit, 3f, ~Physics.IgnoreRaycastLayer))
            {
                if (ownHit.collider.transform.root == transform.root)
                    DWLog.Warn("Gun fired into own ship: '" + ownHit.collider.gameObject.name + "'");
            }

            // A primitive sphere without its collider; DWCannonBall handles the flight.
            GameObject ball = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            ball.name = "DW_CannonBall";
            // DestroyImmediate removes the collider in this frame, before the Rigidbody is added.
            // A plain Destroy would wait until the end of the frame.
            UnityEngine.Object.DestroyImmediate(ball.GetComponent<Collider>());
            ball.transform.position = barrel;
            ball.transform.localScale = new Vector3(0.3f, 0.3f, 0.3f);
            // worldPositionStays keeps the ball at the muzzle when it moves under the floating
            // origin.
            if (FloatingOriginManager.instance != null)
                ball.transform.SetParent(FloatingOriginManager.instance.transform, true);
            Rigidbody rb = ball.AddComponent<Rigidbody>();
            rb.useGravity = true;
            rb.mass = 4f;
            rb.drag = 0f;
            // Velocity is set directly, so the 4 kg mass does not change the muzzle speed.
            rb.velocity = dir * DWConfig.CannonBallSpeed.Value;
            DWCannonBall cannonBall = ball.AddComponent<DWCannonBall>();
            Transform ownBoat = OwnBoat();
            cannonBall.ownBoat = ownBoat;
            cannonBall.gunSize = 1f;

            GunBlast.Fire(barrel, dir, 1f, ownBoat, transform);
            GunSound.Cannon(barrel);
            // The haul-in starts as soon as the shot leaves, and the prompt shows "Working..."
            // until it ends.
            StartCoroutine(Slide(false));
        }

        private System.Collections.IEnumerator Slide(bool runOut)
        {
            _moving = true;
            UpdatePrompt();

            // Randomised slide speed so the sequence of sounds is not the same every run,
            // and run-in is the faster of the two.
            float speed = runOut ? UnityEngine.Random.Range(1.2f, 2f) : UnityEngine.Random.Range(3f, 4.5f);

            Vector3 from = transform.localPosition;
            // The gun travels 0.5 along its own local forward, measured in parent space. Running
            // out and in use equal and opposite offsets.
            Vector3 to = from + transform.localRotation * (new Vector3(0f, 0f, runOut ? 1f : -1f) * 0.5f);

            float t = 0f;
            while (t < 1f)
            {
                t += Time.deltaTime * speed;
                // The clamp lands the last step exactly on the target even when t overshoots 1.
                transform.localPosition = Vector3.Lerp(from, to, Mathf.Clamp01(t));
                yield return null;
            }

            // _out only changes once the slide has finished.
            _out = runOut;
            _moving = false;
            UpdatePrompt();
        }
    }

    /// <summary>
    /// Forwards pointer activation to its gun and does nothing when no gun is set.
    /// </summary>
    public class DWShipGunButton : GoPointerButton
    {
        public DWShipGun gun;
        public override void OnActivate(GoPointer activatingPointer)
        {
            if (gun != null) gun.OnClicked();
        }
    }
}
