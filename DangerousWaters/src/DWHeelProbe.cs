// While he is near, this probe watches her hull roll on its long axis, and
// when she heels past a set angle it logs a line: how far and to which side,
// her pitch, the wind, her sail forces, the joints on her and the colliders
// that touched her since the last line. READS ONLY: no forces, no checks.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace DangerousWaters
{
  /// <summary>
  /// Logs only. Something else calls Tick with his transform and her Rigidbody. Contacts and the
  /// pitch band gather between lines and are cleared once a line is written.
  /// </summary>
  internal class DWHeelProbe : MonoBehaviour
  {
    private const float HeelOfNote = 6f;     // deg off her level deck
    private const float NearHim = 80f;       // m: nothing is read past this
    private const float Every = 3f;

    // What touched her and how hard, and the pitch range between lines.
    private readonly Dictionary<string, int> _contacts = new Dictionary<string, int>();
    private float _impulse;
    /// <summary>
    /// The sentinels make the first sample set both ends of the band.
    /// </summary>
    private float _pitchLow = 999f, _pitchHigh = -999f;

    private float _nextLine;
    private float _nextClear;
    private bool _wasHeeled;     // the last logged tick had her down
    private bool _said;          // the one introduction line has been printed

    private void FixedUpdate()
    {
      // Track the pitch range every physics step, so short swings between
      // log lines still show in the band.
      float p = -Mathf.Asin(Mathf.Clamp(transform.forward.y, -1f, 1f)) * Mathf.Rad2Deg;
      if (p < _pitchLow) _pitchLow = p;
      if (p > _pitchHigh) _pitchHigh = p;
    }

    private void OnCollisionEnter(Collision c) { Note(c); }
    private void OnCollisionStay(Collision c) { Note(c); }

    private void Note(Collision c)
    {
      try
      {
        if (c == null || c.collider == null) return;
        Transform r = c.collider.transform.root;
        string key = c.collider.name + " [" +
          (r != null ? r.name : "?") + "]";
        int n;
        // A missing key leaves n at 0. OnCollisionStay adds one every physics step, so the counts
        // are steps of contact, not separate hits.
        _contacts.TryGetValue(key, out n);
        _contacts[key] = n + 1;
        _impulse += c.impulse.magnitude;
      }
      catch { }
    }

    internal void Tick(Transform target, Rigidbody rb, float sailSet, string phase)
    {
      if (target == null || rb == null) return;
      try
      {
        var to = target.position - transform.position;
        to.y = 0f;
        float dist = to.magnitude;
        // Past 80 m nothing is logged. _wasHeeled is dropped so that coming back in range prints
        // no "eased" line.
        if (dist > NearHim)
        {
          _wasHeeled = false;
          ForgetOldContacts();
          return;
        }

        // Heel, degrees, signed, and whether her low side is toward him.
        float roll = Mathf.Clamp(transform.right.y, -1f, 1f);
        // right.y is the sine of the roll. A right.y of 0.1 gives 5.7 deg, below the 6 deg of
        // note. A right.y of 0.11 gives 6.3 deg.
        float heel = Mathf.Asin(roll) * Mathf.Rad2Deg;        // + = her deck dipped to starboard
        float toward = Mathf.Sign(Vector3.Dot(to, transform.right));
        if (toward == 0f) toward = 1f;
        // The heel sign combined with the side he is on. A value of zero or more logs as TOWARD.
        float heelToward = -heel * toward;

        bool heeled = Mathf.Abs(heel) >= HeelOfNote;
        if (!heeled)
        {
          // Say once when she comes back near level.
          if (_wasHeeled && Mathf.Abs(heel) < 3f && Time.time >= _nextLine)
          {
            _wasHeeled = false;
            _nextLine = Time.time + Every;
            DWLog.Info("HEEL PROBE: eased to " + Mathf.Abs(heel).ToString("0.0") +
              " deg at " + dist.ToString("0") + " m (" + phase +
              ", canvas " + sailSet.ToString("0.00") + ").");
            _contacts.Clear(); _impulse = 0f;
          }
          else
            ForgetOldContacts();
          return;
        }
        // At most one heel line every 3 s. _wasHeeled is set only when a line is actually due.
        if (Time.time < _nextLine) return;
        _nextLine = Time.time + Every;
        _wasHeeled = true;

        if (!_said)
        {
          _said = true;
          DWLog.Info("HEEL PROBE: watching her roll within " +
            NearHim.ToString("0") + " m of you; a line every " +
            Every.ToString("0") + " s while she heels " +
            HeelOfNote.ToString("0") + " deg or more. Reads only.");
        }

        string wind = "wind n/a";
        try
        {
          Vector3 w = Wind.currentWind;
          w.y = 0f;
          // Below 0.1 m/s the wind direction is unreliable, so it stays "wind n/a".
          if (w.sqrMagnitude > 0.01f)
          {
            // The angle from her bow to the direction the wind comes from, -w. Positive is
            // reported as starboard.
            float fromOff = Vector3.SignedAngle(transform.forward, -w.normalized,
              Vector3.up);
            wind = "wind " + w.magnitude.ToString("0.0") + " m/s from " +
              Mathf.Abs(fromOff).ToString("0") + " deg off her " +
              (fromOff >= 0f ? "starboard" : "larboard") + " bow";
          }
        }
        catch { }

        string forces = SailForces(rb);

        // The joints on her, and those on his boat that hold her.
        string joints = "no joints";
        try
        {
          var joined = new StringBuilder();
          int jn = 0;
          Joint[] local = GetComponentsInChildren<Joint>(true);
          if (local != null) foreach (Joint jt in local)
          {
            if (jt == null) continue;
            // jn still counts past the cap. Only 3 of her joints are written out, but the total in
            // the line is the full count.
            if (++jn > 3) continue;
            joined.Append(jt.GetType().Name).Append(" on her '")
              .Append(jt.name).Append("' -> ")
              .Append(jt.connectedBody != null
                ? jt.connectedBody.name : "(world)").Append("; ");
          }
          Transform other = DWGunSaves.BoatRootOf(target);
          if (other != null)
          {
            Joint[] theirs = other.GetComponentsInChildren<Joint>(true);
            if (theirs != null) foreach (Joint jt in theirs)
            {
              // Only his joints that are attached to her Rigidbody count. The cap of 6 includes
              // her own joints.
              if (jt == null || jt.connectedBody != rb) continue;
              if (++jn > 6) continue;
              joined.Append(jt.GetType().Name).Append(" on HIS '")
                .Append(jt.name).Append("' -> her; ");
            }
          }
          if (jn > 0) joints = jn + " joint(s): " + joined.ToString();
        }
        catch { }

        string strike = "no contacts";
        if (_contacts.Count > 0)
        {
          var ranked = new List<KeyValuePair<string, int>>(_contacts);
          // Sorted by contact count, highest first. Only the top 4 are printed, but the collider
          // total counts them all.
          ranked.Sort((a, b) => b.Value.CompareTo(a.Value));
          var sb = new StringBuilder();
          sb.Append(_contacts.Count).Append(" collider(s) touched, impulse ")
            .Append(_impulse.ToString("0")).Append(" Ns: ");
          for (int i = 0; i < ranked.Count && i < 4; i++)
            sb.Append(ranked[i].Key).Append(" x").Append(ranked[i].Value).Append("; ");
          strike = sb.ToString();
          _contacts.Clear(); _impulse = 0f;
        }

        // Angular velocity about her long axis in deg/s, signed by his side. It is logged as the
        // roll rate.
        float rollRate = Vector3.Dot(rb.angularVelocity, transform.forward)
                      * Mathf.Rad2Deg * toward;
        float headWay = Vector3.Dot(rb.velocity, transform.forward);
        float rise = -Mathf.Asin(Mathf.Clamp(transform.forward.y, -1f, 1f))
                     * Mathf.Rad2Deg;
        float pitchRate = Vector3.Dot(rb.angularVelocity, transform.right)
                          * Mathf.Rad2Deg;            // + = bow up
        // The current pitch is folded into the band before printing. The reset below starts a
        // fresh band for the next line.
        if (rise < _pitchLow) _pitchLow = rise;
        if (rise > _pitchHigh) _pitchHigh = rise;
        string pitchLine = "pitch " + rise.ToString("+0.0;-0.0") +
          " deg (+ = bow up), rate " + pitchRate.ToString("+0.0;-0.0") +
          " deg/s, swing " + (_pitchHigh - _pitchLow).ToString("0.0") +
          " deg since the last line (" + _pitchLow.ToString("+0.0;-0.0") +
          " to " + _pitchHigh.ToString("+0.0;-0.0") + ")";
        _pitchLow = 999f; _pitchHigh = -999f;

        DWLog.Info("HEEL PROBE: " + Mathf.Abs(heel).ToString("0.0") +
          " deg " + (heelToward >= 0f ? "TOWARD" : "AWAY from") + " you at " +
          dist.ToString("0") + " m (" + phase + "), roll rate " +
          rollRate.ToString("+0.0;-0.0") + " deg/s, her speed " +
          headWay.ToString("0.0") + " m/s, canvas " + sailSet.ToString("0.00") +
          " | " + pitchLine + " | " + wind + " | " + forces + " | " + joints +
          " | " + strike);
      }
      catch (Exception e)
      {
        DWLog.Warn("Heel probe: " + e.Message);
      }
    }

    private void ForgetOldContacts()
    {
      // contacts from long ago must not show up in the next line
      if (Time.time < _nextClear) return;
      _nextClear = Time.time + Every;
      if (_contacts.Count > 0) { _contacts.Clear(); _impulse = 0f; }
    }

    // Her sails' own forces, read from the game's private fields. The lookups
    // are resolved once; a missing field reads as 0.
    private static System.Reflection.FieldInfo _fFwd, _fSide;
    private static bool _fieldsLooked;

    private string SailForces(Rigidbody rb)
    {
      try
      {
        // Static, and resolved only once for every probe. A missing field stays null and reads as
        // 0 from then on.
        if (!_fieldsLooked)
        {
          _fieldsLooked = true;
          var f = System.Reflection.BindingFlags.Instance |
            System.Reflection.BindingFlags.Public |
            System.Reflection.BindingFlags.NonPublic;
          _fFwd = typeof(Sail).GetField("unamplifiedForwardForce", f);
          _fSide = typeof(Sail).GetField("unamplifiedSidewayForce", f);
        }
        Sail[] sails = GetComponentsInChildren<Sail>(true);
        if (sails == null || sails.Length == 0) return "no Sail components on her";
        int live = 0, mine = 0;
        float push = 0f, side = 0f, absSide = 0f, rollF = 0f, aboveKeel = 0f;
        foreach (Sail s in sails)
        {
          if (s == null || !s.isActiveAndEnabled) continue;
          live++;
          if (s.shipRigidbody == rb) mine++;
          rollF += s.currentUnroll;
          // The unboxing cast throws if the field is not a float. The catch then reports the sails
          // as unreadable.
          float fwd = _fFwd != null ? (float)_fFwd.GetValue(s) : 0f;
          float sd = _fSide != null ? (float)_fSide.GetValue(s) : 0f;
          push += fwd; absSide += Mathf.Abs(sd); side += sd;
          if (s.windcenter != null)
            aboveKeel += s.windcenter.position.y - rb.worldCenterOfMass.y;
        }
        // This guards the averages below, which divide by live.
        if (live == 0) return sails.Length + " Sail(s), none live";
        return live + " live sail(s) (" + mine + " pushing HER hull), unroll " +
          (rollF / live).ToString("0.00") + ", game force fwd " + push.ToString("0") +
          " / side " + side.ToString("+0;-0") + " (|" + absSide.ToString("0") +
          "|), windcenter " + (aboveKeel / live).ToString("0.0") + " m above her CoM";
      }
      catch (Exception x) { return "sails unreadable (" + x.Message + ")"; }
    }
  }
}
