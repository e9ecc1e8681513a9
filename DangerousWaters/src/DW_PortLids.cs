/*
 * Gun port lids on a ship: each lid joins a static registry in Init, swings by coroutine between
 * the closed pose captured at Init and a supplied open pose, and copies its clickable board into a
 * box collider under the walk transform every LateUpdate. A click on the board's button is dropped
 * while any gun reports aiming; otherwise the lid's battery swings every lid on that side
 * together. Init must run while the lid sits closed, since its current local rotation becomes the
 * closed pose. With diagnostics on, the panel's pose is logged after Init and after each swing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace DangerousWaters
{
    /// <summary>
    /// A hinged lid over a gun port. A lid belongs to its side's battery (one click opens or
    /// shuts the whole side), reports its pose when diagnostics are on, and carries a walkable
    /// twin collider on the ship's walk layer.
    /// </summary>
    internal class DWPortLid : UnityEngine.MonoBehaviour
    {
        internal DWPortBattery battery;
        /// <summary>
        /// Replaced in Init by the angle between the two poses; it is the total travel and the
        /// divisor for the Slerp fraction. Identical poses give 0, so the swing loop never runs and
        /// the lid snaps.
        /// </summary>
        internal float swingDegrees = 175f;
        internal bool open;
        /// <summary>
        /// While true, Swing drops new requests rather than queueing them.
        /// </summary>
        internal bool moving;
        Quaternion _closedPose;
        Quaternion _openPose;
        /// <summary>
        /// The click object's transform, whose BoxCollider the twin copies.
        /// </summary>
        Transform _board;
        Transform _twin;
        Transform _walk;
        Transform _boat;
        /// <summary>
        /// Shared by every lid; OnDestroy removes entries, and Near prunes destroyed ones that
        /// Unity reports as null.
        /// </summary>
        static readonly List<DWPortLid> _all = new List<DWPortLid>();

        /// <summary>The active lid nearest a world point within reach, or null.</summary>
        internal static DWPortLid Near(Vector3 worldPoint, float reach)
        {
            DWPortLid best = null;
            // Squared distances avoid a square root; the strict comparison excludes a lid exactly
            // at reach, and a reach of 0 always returns null.
            float bestSqr = reach * reach;
            // Walks backwards so RemoveAt does not skip the next entry.
            for (int i = _all.Count - 1; i >= 0; i--)
            {
                DWPortLid lid = _all[i];
                if (lid == null) { _all.RemoveAt(i); continue; }   // a timber gone, its lids gone with it
                if (!lid.gameObject.activeInHierarchy) continue;
                float sqr = (lid.transform.position - worldPoint).sqrMagnitude;
                if (sqr < bestSqr) { bestSqr = sqr; best = lid; }
            }
            return best;
        }

        internal void Init(DWPortBattery b, Transform board, GameObject click, Transform walk, Transform boat,
                           DWGunPort.Frame f, float sgn, Quaternion openPose)
        {
            battery = b;
            _board = click.transform;
            _walk = walk;
            _boat = boat;
            // Guards against a second Init listing the lid twice.
            if (!_all.Contains(this)) _all.Add(this);
            _closedPose = transform.localRotation;
            _openPose = openPose;
            swingDegrees = Quaternion.Angle(_closedPose, _openPose);   // the hinge for any given open pose
            DWGunPortButton mark = click.AddComponent<DWGunPortButton>();
            // Without a button no twin is built and nothing is logged, though the lid stays
            // registered and can still be swung by its battery.
            if (mark == null)
            {
                DWLog.Warn("Gun port lid '" + name + "': the game refused a GoPointerButton - this lid cannot be clicked.");
                return;
            }
            mark.lid = this;
            mark.lookText = "gun port";
            mark.description = "";
            BuildTwin(_board);
            Testify("at rest");
        }

        void Testify(string when)
        {
            if (DWConfig.Diagnostics == null || !DWConfig.Diagnostics.Value) return;
            // The panel's tilt off level and whether it lies outboard or inboard, logged for tuning.
            try
            {
                if (_board == null || _boat == null) return;
                BoxCollider box = _board.GetComponent<BoxCollider>();
                Vector3 c = box != null ? _board.TransformPoint(box.center) : _board.position;
                // Both points are taken into boat space, so the offset runs from hinge to panel
                // centre in ship axes.
                Vector3 rel = _boat.InverseTransformPoint(c) - _boat.InverseTransformPoint(transform.position);
                if (rel.sqrMagnitude < 1e-6f) return;
                // Boat-local z picks the side: a hinge at z = -2 gives -1, so a panel offset z of
                // -0.5 becomes outward +0.5, OUTBOARD.
                float side = Mathf.Sign(_boat.InverseTransformPoint(transform.position).z);
                float outward = rel.z * side;
                // The horizontal leg is floored at 0.001 so a vertical panel still gives about
                // ±90; rel.y 0.3 with outward 0.3 gives 45 deg ABOVE.
                float tilt = Mathf.Atan2(rel.y, Mathf.Abs(outward) > 0.001f ? Mathf.Abs(outward) : 0.001f) * Mathf.Rad2Deg;
                DWLog.Info("Lid testimony " + name + " (" + when + "): panel " + Mathf.Abs(tilt).ToString("F0") + " deg "
                    + (tilt >= 0f ? "ABOVE" : "BELOW") + " level, " + (outward >= 0f ? "OUTBOARD" : "INBOARD")
                    + "  (keel " + rel.x.ToString("F2") + ", up " + rel.y.ToString("F2") + ", out " + outward.ToString("F2") + ")");
            }
            catch (Exception ex) { DWLog.Warn("Lid testimony: " + ex.Message); }
        }

        /// <summary>Moves the walkable twin under the given holder, keeping its world pose.</summary>
        internal void ReparentTwin(Transform holder)
        {
            if (_twin != null && holder != null) _twin.SetParent(holder, true);
        }

        void BuildTwin(Transform board)
        {
            if (_walk == null || _boat == null) return;
            try
            {
                BoxCollider box = board.GetComponent<BoxCollider>();
                if (box == null) return;
                GameObject o = new GameObject("DW_PORTLID_WALK");
                BoxCollider c = o.AddComponent<BoxCollider>();
                c.center = box.center;
                c.size = box.size;
                o.layer = _walk.gameObject.layer;
                o.transform.SetParent(_walk, false);
                _twin = o.transform;
                SyncTwin();
            }
            catch (Exception ex) { DWLog.Warn("Port lid twin: " + ex.Message); }
        }

        void SyncTwin()
        {
            if (_twin == null || _walk == null || _boat == null || _board == null) return;
            // Position goes through boat-local coordinates, so the twin sits where the board sits
            // relative to the hull, but in the walk frame.
            Vector3 l = _boat.InverseTransformPoint(_board.position);
            _twin.position = _walk.TransformPoint(l);
            // The board's rotation relative to the boat, re-expressed under the walk transform.
            _twin.rotation = _walk.rotation * (Quaternion.Inverse(_boat.rotation) * _board.rotation);
            // World scale set as local scale matches only when the walk transform is unscaled.
            _twin.localScale = _board.lossyScale;
        }

        /// <summary>
        /// Every frame, so the twin follows both the swing and the ship's motion.
        /// </summary>
        void LateUpdate() { if (_twin != null) SyncTwin(); }

        internal void Toggle()
        {
            if (battery != null) battery.ToggleSide(this);
        }

        internal void Swing(bool wantOpen)
        {
            if (moving || open == wantOpen) return;
            StartCoroutine(SwingRoutine(wantOpen ? 1 : -1));
        }

        IEnumerator SwingRoutine(int direction)
        {
            moving = true;
            float progress = 0f;
            // Between 112.5 and 125 degrees per second, so a 175 degree swing lasts roughly 1.4 to
            // 1.56 seconds.
            float speed = 125f * UnityEngine.Random.Range(0.9f, 1f);   // degrees per second, slightly varied
            Quaternion fromQ = direction > 0 ? _closedPose : _openPose;
            Quaternion toQ = direction > 0 ? _openPose : _closedPose;
            while (progress < swingDegrees)
            {
                float step = Time.deltaTime * speed;
                // Clamps the last step so progress lands exactly on swingDegrees and the fraction
                // reaches 1.
                if (progress + step > swingDegrees) step = swingDegrees - progress;
                progress += step;
                transform.localRotation = Quaternion.Slerp(fromQ, toQ, progress / swingDegrees);
                yield return new WaitForEndOfFrame();
            }
            // Snaps to the exact target; open changes only here, so mid-swing it still shows the
            // old state.
            transform.localRotation = toQ;
            open = direction > 0;
            moving = false;
            Testify(open ? "after opening" : "after closing");
        }

        void OnDestroy()
        {
            _all.Remove(this);
            // The twin lives under the walk transform, not under the lid, so it must be destroyed
            // explicitly.
            if (_twin != null) UnityEngine.Object.Destroy(_twin.gameObject);
        }
    }

    /// <summary>
    /// The lids of one ship, grouped by side (0 starboard, 1 larboard): one switch per side.
    /// </summary>
    internal class DWPortBattery : UnityEngine.MonoBehaviour
    {
        internal void Add(DWPortLid lid, int side)
        {
            // Sides other than 0 and 1 are ignored.
            if (lid == null || side < 0 || side > 1) return;
            _side[side].Add(lid);
        }

        internal void ToggleSide(DWPortLid any)
        {
            for (int s = 0; s < 2; s++)
            {
                // A lid in neither list leaves every lid unmoved.
                if (!_side[s].Contains(any)) continue;
                // One switch on a side: shut if ANY of that side's ports are open, else open them all.
                bool anyOpen = false;
                for (int i = 0; i < _side[s].Count; i++)
                    if (_side[s][i] != null && _side[s][i].open) { anyOpen = true; break; }
                // With three lids and one open, want is false: all close, and lids already shut
                // ignore the call.
                bool want = !anyOpen;
                _openSide[s] = want;
                for (int i = 0; i < _side[s].Count; i++)
                    if (_side[s][i] != null)
                        _side[s][i].Swing(want);
                DWLog.Info("Gun ports: " + (s == 0 ? "starboard" : "larboard") + " battery " + (want ? "opening" : "closing")
                    + " (" + _side[s].Count + " lids).");
                return;
            }
        }

        readonly List<DWPortLid>[] _side = new List<DWPortLid>[] { new List<DWPortLid>(), new List<DWPortLid>() };
        readonly bool[] _openSide = new bool[2];
    }

    public class DWGunPortButton : GoPointerButton
    {
        internal DWPortLid lid;

        public override void OnActivate(GoPointer activatingPointer)
        {
            try
            {
                // Searched on every click; any aiming gun cancels the toggle, and a failed search
                // is swallowed so the toggle still goes ahead.
                DWGunBase[] all = UnityEngine.Object.FindObjectsOfType<DWGunBase>();
                for (int i = 0; all != null && i < all.Length; i++)
                    if (all[i] != null && all[i].IsAiming) return;   // gunners have enough to watch
            }
            catch { }
            if (lid != null) lid.Toggle();
        }
    }
}
