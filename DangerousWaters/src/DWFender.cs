using System;
using UnityEngine;

namespace DangerousWaters
{
    // KEEPS YOUR BOAT OUT OF HER HULL. NOTHING IN THE ENGINE KEEPS ONE BOAT OUT OF ANOTHER'S MESH.
    //
    // FIVE POINTS ALONG YOUR CENTRELINE ARE TESTED AGAINST HER HULL BOX. A POINT INSIDE YOUR BEAM PLUS THE GAP IS
    // STOPPED AND PUSHED OUT AS A FORCE. ON A NEW CONTACT, A SHARE OF THE PUSH GOES TO HER HULL AS AN IMPULSE.
    internal sealed class DWFender
    {
        private float _nextLog;
        private int _contacts;

        // THE FAR BOAT'S BODY, FOUND ONCE - HER ROOT CARRIES NO RIGIDBODY, THE ONE ABOVE IT DOES.
        private Rigidbody _hisBody;
        private Transform _hisBodyOf;

        // THE SPRING AND ITS LIMITS. A CONTACT COUNTS AS NEW ONLY AFTER 3S WITHOUT ONE.
        private const float SpringPerMetre = 3f;        // M/S^2 OF PUSH PER METRE INSIDE
        private const float SpringMax = 8f;             // THE MOST PUSH, HOWEVER DEEP
        private const float ClearAfter = 3f;
        private const float DeadBand = 0.15f;           // CLOSING SPEED BELOW THIS IS NOT STOPPED
        private const float StopRate = 6f;              // HOW MUCH CLOSING SPEED IS TAKEN OFF PER SECOND

        /// <summary>
        /// A MISSING CONFIG ENTRY MEANS ON, A 2 M GAP, AND A 0.33 SHARE. THE SHARE IS HELD TO 0..1.
        /// </summary>
        private static bool On { get { return DWConfig.FenderOn == null || DWConfig.FenderOn.Value; } }
        private static float Gap { get { return DWConfig.FenderGap != null ? DWConfig.FenderGap.Value : 2f; } }
        private static float HisShare
        {
            get { return DWConfig.FenderPushesYou != null ? Mathf.Clamp01(DWConfig.FenderPushesYou.Value) : 0.33f; }
        }

        // CALL EVERY FRAME. ONLY A NON-KINEMATIC BOAT IS PUSHED.
        internal void Tick(Transform her, Rigidbody rb, Transform his,
                           float hisHalfLen, float hisHalfBeam, Vector3 hisCentre,
                           float herHalfLen, float herHalfBeam, Vector3 herCentre)
        {
            // A KINEMATIC BODY IGNORES VELOCITY WRITES AND FORCES, SO IT IS LEFT ALONE.
            if (!On || her == null || rb == null || rb.isKinematic) return;
            if (his == null) return;
            // A HULL LESS THAN A METRE WIDE HAS NOT BEEN MEASURED YET
            if (hisHalfBeam < 0.5f || herHalfBeam < 0.5f) return;
            try
            {
                Run(her, rb, his, hisHalfLen, hisHalfBeam, hisCentre, herHalfLen, herHalfBeam, herCentre);
            }
            catch (Exception e)
            {
                // A THROW EVERY FRAME IS LOGGED AT MOST ONCE EVERY TEN SECONDS.
                if (Time.time >= _nextLog)
                {
                    _nextLog = Time.time + 10f;
                    DWLog.Warn("Fender: " + e.Message);
                }
            }
        }

        private void Run(Transform her, Rigidbody rb, Transform his,
                         float hisHalfLen, float hisHalfBeam, Vector3 hisCentre,
                         float herHalfLen, float herHalfBeam, Vector3 herCentre)
        {
            // THE CACHE IS KEYED BY HIS TRANSFORM. A DIFFERENT SHIP TRIGGERS A NEW LOOKUP.
            if (_hisBodyOf != his) { _hisBodyOf = his; _hisBody = his.GetComponentInParent<Rigidbody>(); }
            Rigidbody hisRb = _hisBody;

            float reach = herHalfBeam + Gap;                // HER BEAM FROM HER CENTRELINE AND HER GAP TO STAY CLEAR
            Vector3 fwd = her.forward; fwd.y = 0f;
            // A BOW POINTING NEARLY STRAIGHT UP OR DOWN HAS NO HEADING TO LAY THE POINTS ALONG.
            if (fwd.sqrMagnitude < 0.01f) return;
            fwd.Normalize();

            // LENGTH 10 AND BEAM 2 GIVE A SPAN OF 4. THE POINTS SIT AT +4, +2, 0, -2 AND -4 M, AND
            // REACH ROUNDS THE ENDS.
            float span = Mathf.Max(0f, herHalfLen - herHalfBeam);       // BOW ~ STERN CAPSULE, NOT A BOX
            Vector3 herOriginW = her.TransformPoint(herCentre);         // HER CENTRE, IN THE WORLD

            float worst = 0f, approach = 0f;                // HOW DEEP THE DEEPEST INSIDE IS, AND HOW FAST IT IS CLOSING
            Vector3 at = Vector3.zero, hisNormal = Vector3.zero;
            string where = null;
            float shove = 0f;
            bool isNew;

            for (int i = 0; i < Along.Length; i++)
            {
                string w = Where[i];
                Vector3 pw = herOriginW + fwd * (span * Along[i]);      // A POINT ON HER CENTRELINE
                Vector3 p = his.InverseTransformPoint(pw) - hisCentre;  // THE SAME POINT IN HIS LOCAL SPACE

                // THE NEAREST POINT ON HIS HULL BOX, MEASURED FROM HIS HULL CENTRE RATHER THAN FROM HIS BOAT ROOT.
                Vector3 near = new Vector3(Mathf.Clamp(p.x, -hisHalfBeam, hisHalfBeam), 0f,
                                           Mathf.Clamp(p.z, -hisHalfLen, hisHalfLen));
                Vector3 inside = p - near; inside.y = 0f;               // OFF THE SIDE LEANS OUT, PERPENDICULAR
                float depth = inside.magnitude;
                if (depth >= reach) continue;

                float pen = reach - depth;
                // A POINT INSIDE HIS BOX HAS NO NEAREST-SIDE DIRECTION, SO IT IS PUSHED OUT HIS
                // SIDE THAT IT IS ON.
                Vector3 n = depth > 0.001f ? his.TransformDirection(inside / depth)
                                           : his.right * (p.x >= 0f ? 1f : -1f);
                n.y = 0f;
                if (n.sqrMagnitude < 0.01f) continue;
                n.Normalize();

                // ONLY THE SPEED CLOSING ON HIM IS STOPPED. MOVING ALONG BESIDE HIM IS LEFT ALONE.
                Vector3 hisVel = hisRb != null ? hisRb.velocity : Vector3.zero;
                Vector3 rel = rb.velocity - hisVel;
                rel.y = 0f;
                float closing = -Vector3.Dot(rel, n);
                // EACH STEP TAKES OFF AT MOST 6 M/S PER SECOND. AT A 0.02 S STEP THAT IS 0.12 M/S.
                if (closing > DeadBand) rb.velocity += n * Mathf.Min(closing, StopRate * Time.fixedDeltaTime);

                // 1.5 M INSIDE GIVES 4.5. 3 M INSIDE WOULD GIVE 9 AND IS HELD TO 8. MULTIPLYING BY
                // MASS TURNS IT INTO AN ACCELERATION.
                float force = Mathf.Min(pen * SpringPerMetre, SpringMax);      // M/S^2, CAPPED
                // APPLIED AT HER CENTRE-OF-MASS HEIGHT, SO THE PUSH CAN TURN HER BUT NOT ROLL HER.
                Vector3 lever = pw; lever.y = rb.worldCenterOfMass.y;
                rb.AddForceAtPosition(n * force * rb.mass, lever);

                if (pen > worst)
                {
                    worst = pen;
                    approach = Mathf.Max(0f, closing);
                    at = pw;
                    where = w;
                    hisNormal = n;
                    shove = force;
                }
            }

            if (where == null) return;

            // REFRESHED ON EVERY FRAME OF CONTACT. A LONG GRIND THEREFORE COUNTS ONCE, UNTIL 3 S
            // PASS WITH NO POINT INSIDE.
            isNew = Time.time - _contactAt > ClearAfter;
            _contactAt = Time.time;
            if (!isNew) return;
            _contacts++;

            // A NEW CONTACT: GIVE HIS HULL A SHARE OF THE PUSH, THE OTHER WAY, CAPPED AT TWICE HIS MASS.
            if (hisRb != null && HisShare > 0f && approach > 0.3f)
            {
                // 2 M/S INTO HIM AT 1000 KG WITH A 0.33 SHARE GIVES A 660 IMPULSE.
                float push = Mathf.Min(approach * rb.mass * HisShare, hisRb.mass * 2f);
                Vector3 on = at; on.y = hisRb.worldCenterOfMass.y;
                hisRb.AddForceAtPosition(-hisNormal * push, on, ForceMode.Impulse);
            }

            // 0 AT A STANDSTILL, 1 AT 4 M/S OR MORE. THIS PUTS THE CRUNCH VOLUME BETWEEN 0.45 AND
            // 1.0.
            float felt = Mathf.Clamp01(approach / 4f);
            DWLog.Info("FENDER: her " + where + " " + worst.ToString("F1") + "m inside your line, closing "
                     + approach.ToString("F1") + " m/s - stopped and shoved " + shove.ToString("F1")
                     + " m/s^2 (contact " + _contacts + ", your share " + HisShare.ToString("F2") + ").");
            GunSound.Crunch(at, 0.45f + 0.55f * felt);
            DWNotify.Show(approach >= 2f ? "SHE STRIKES YOUR HULL!" : "Hulls grind together", 3f);
        }

        /// <summary>
        /// FAR IN THE PAST, SO THE FIRST CONTACT COUNTS AS NEW.
        /// </summary>
        private float _contactAt = -99f;

        private static readonly string[] Where = { "bow", "forefoot", "waist", "quarter", "stern" };
        private static readonly float[] Along = { +1.0f, +0.5f, 0f, -0.5f, -1f };
    }
}
