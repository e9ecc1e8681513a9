/*
 * Launches shot for any gun. Discharge checks whether the first 40 m of the bore cross the firing
 * boat, throws kind.projectiles balls with only the first marked as the volley lead, then starts
 * the blast, the sound and the gun's after-shot watch. Throw builds each ball as a sphere with no
 * collider and an optional trail, parents it to the floating-origin root, scatters its direction
 * and speed, and tags it with a volley id taken from the static counter. Touchhole places the
 * breach flash, and Paint gives a renderer a fresh Standard material.
 */
using System;
using UnityEngine;

namespace DangerousWaters
{
    // Shared gunnery: throwing the shot, firing a gun and the touchhole flash. Static because a gun
    // carries no history of its own; the charge cost is the caller's business.
    public static class DWGunnery
    {
        internal static void Throw(Vector3 from, Vector3 dir, Transform ownBoat, DWGunKind kind, bool lead)
        {
            var ball = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            ball.name = kind.ballName;
            // DestroyImmediate removes the primitive's collider at once, so the ball never carries
            // it, not even until the end of the frame.
            UnityEngine.Object.DestroyImmediate(ball.GetComponent<Collider>());
            ball.transform.position = from;
            // round shot wears a trail; canister does not
            bool trail = kind.shotSize >= 0.75f;
            ball.transform.localScale = Vector3.one * kind.ballScale;
            Paint(ball, kind.ballColour);
            // The null check lets shot still be thrown when the ShotTrail setting is unbound.
            if (trail && DWConfig.ShotTrail != null && DWConfig.ShotTrail.Value)
            {
                try
                {
                    var tr = ball.AddComponent<TrailRenderer>();
                    tr.time = 0.2f;
                    tr.startWidth = kind.ballScale * 1.5f;
                    tr.endWidth = 0f;
                    tr.minVertexDistance = 0.5f;
                    tr.autodestruct = false;        // it must outlive the ball that leaves it
                    var sh = Shader.Find("Sprites/Default");
                    // Falls back to a second shader, and keeps the renderer's default material if
                    // neither shader is found.
                    if (sh == null) sh = Shader.Find("Legacy Shaders/Particles/Alpha Blended");
                    if (sh != null) tr.material = new Material(sh);
                    tr.startColor = new Color(0.9f, 0.9f, 0.9f, 0.15f);
                    tr.endColor = new Color(0.9f, 0.9f, 0.9f, 0f);
                    tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    tr.receiveShadows = false;
                }
                catch (Exception e) { DWLog.Warn("Shot trail: " + e.Message); }
            }

            // worldPositionStays is true, so the ball keeps its muzzle position while moving with
            // the floating-origin root.
            if (FloatingOriginManager.instance != null)
                ball.transform.SetParent(FloatingOriginManager.instance.transform, true);

            // Spread
            dir = dir.normalized;
            // Builds a right and up basis around the bore. For a bore straight down, the cross
            // product with up is zero, so world right stands in.
            Vector3 right = Vector3.Cross(Vector3.up, dir);
            if (right.sqrMagnitude < 0.0001f) right = Vector3.right;
            right.Normalize();
            Vector3 up = Vector3.Cross(dir, right);
            Vector3 d = dir;
            // Yaw and pitch are each drawn uniformly from minus to plus spreadDeg. With a
            // spreadDeg of 2, the ball can stray up to 2 degrees on each axis.
            d = Quaternion.AngleAxis(UnityEngine.Random.Range(-kind.spreadDeg, kind.spreadDeg), up) * d;
            d = Quaternion.AngleAxis(UnityEngine.Random.Range(-kind.spreadDeg, kind.spreadDeg), right) * d;

            var rb = ball.AddComponent<Rigidbody>();
            rb.useGravity = true;
            rb.mass = kind.ballMass;
            rb.drag = 0f;
            // With a config speed of 300, a speedMult of 1 and a jitter of 0.95 to 1.05, the ball
            // leaves at 285 to 315 m/s.
            rb.velocity = d * DWConfig.CannonBallSpeed.Value * kind.speedMult
                        * UnityEngine.Random.Range(kind.jitterLow, kind.jitterHigh);

            var cb = ball.AddComponent<DWCannonBall>();
            cb.ownBoat = ownBoat;
            cb.gunSize = kind.shotSize;
            cb.shotKg = kind.ballMass;
            // only the first ball of a volley draws the splash
            cb.drawsSplash = lead;
            // Only the lead ball advances the counter, so every ball of a volley shares one id.
            // The first volley gets id 1.
            if (lead) _volley++;
            cb.volleyId = _volley;
            cb.MarkFiredFrom(from);

            // a shot from the player's own ship, with pirates about, provokes them
            if (lead)
            {
                try
                {
                    // Comparing the boat roots means a gun on any part of the player's ship counts
                    // as hers.
                    var shipRoot = DWGunSaves.BoatRootOf(ownBoat);
                    var mine = GameState.currentBoat != null ? DWGunSaves.BoatRootOf(GameState.currentBoat) : null;
                    if (shipRoot != null && mine != null && shipRoot == mine
                        && UnityEngine.Object.FindObjectOfType<PirateShip>() != null)
                    { DWPirateNerve.OnPlayerFired(); DWPirateBattery.Provoke("your guns"); }
                }
                catch (Exception e) { DWLog.Warn("Pirate nerve: shot not noted - " + e.Message); }
            }
        }

        internal static void Discharge(MonoBehaviour host, Vector3 from, Vector3 dir, Transform ownBoat, DWGunKind kind)
        {
            try
            {
                // warn when the gun bears on her own ship
                RaycastHit hit;
                // The raycast ignores triggers, and the warning does not stop the gun from firing.
                if (Physics.Raycast(from, dir, out hit, 40f, DWShotPath.ShotMask, QueryTriggerInteraction.Ignore)
                    && hit.collider != null && ownBoat != null && hit.collider.transform.IsChildOf(ownBoat))
                {
                    DWNotify.Show("You are laid on your own ship!\nShifting your aim is advised.", 4f);
                    DWLog.Warn("Gun bears on own vessel: '" + hit.collider.gameObject.name + "'");
                }

                DWLog.Info("FIRE 1/4: throwing " + kind.projectiles + " shot.");
                for (int i = 0; i < kind.projectiles; i++)
                    DWGunnery.Throw(from, dir, ownBoat, kind, lead: i == 0);
                DWLog.Info("FIRE 2/4: shot away. Starting effects.");
                GunBlast.Fire(from, dir, kind.blastSize, ownBoat, null);
                DWLog.Info("FIRE 3/4: effects started. Starting sound.");
                if (kind.sound != null) kind.sound(from);
                DWLog.Info("FIRE 4/4: gun fired cleanly at " + DWConfig.CannonBallSpeed.Value.ToString("0") + " m/s.");

                var g = host as DWGunBase;
                // The watch runs as a coroutine on the host, so it only starts when the host is a
                // DWGunBase.
                if (g != null) host.StartCoroutine(g.WatchAfterShot());
            }
            catch (Exception e) { DWLog.Warn("Gun fire failed: " + e.Message); }
        }

        // The flash at the breach, three quarters of the barrel back from the muzzle.
        internal static void Touchhole(Transform muzzle, Transform ownBoat, float barrelLength)
        {
            if (muzzle == null) return;
            // With a barrelLength of 2, the flash sits 1.5 m behind the muzzle and 0.1 m above the
            // bore.
            var breach = muzzle.position - muzzle.forward * (barrelLength * 0.75f) + muzzle.up * 0.1f;
            GunBlast.Touchhole(breach, 0.5f, ownBoat);
        }
        #region Internal static Fields
        /// <summary>
        /// One counter serves every gun, so volley ids are unique across guns.
        /// </summary>
        private static int _volley;
        #endregion Internal static Fields

        #region Internal static Methods
        internal static void Paint(GameObject go, Color c)
        {
            var r = go.GetComponent<Renderer>();
            if (r == null) return;
            var sh = Shader.Find("Standard");
            // Accessing r.material gives the renderer its own material instance, so recolouring
            // one ball leaves the others unchanged.
            if (sh != null) r.material = new Material(sh);
            r.material.color = c;
        }
        #endregion Internal static Methods
    }
}
