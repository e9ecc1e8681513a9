using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace DangerousWaters
{
    // SHIP VOICES - loudness ceilings on the ship's own sounds, an ambient sailing loop,
    // a capstan loop at the anchor winch and a cabin loop below decks.
    //
    // (a) LOUDNESS CEILINGS. Hull wash, wheel, wave slam, bow crest and sea sources on the
    //     ship are held at or below a configured multiplier, never raised; a ceiling near
    //     zero mutes them once it has held still for half a second.
    //
    // (b) THE ROSE. A looping sailing sound, played under way with canvas set, on ships
    //     named in ShipVoiceShips (an empty list means every ship).
    //
    // (c) THE CAPSTAN. A loop at the anchor winch while it turns.
    internal class DWShipVoice : MonoBehaviour
    {
        /// <summary>
        /// A missing config entry counts as switched on.
        /// </summary>
        static bool On { get { return DWConfig.ShipVoiceOn == null || DWConfig.ShipVoiceOn.Value; } }

        Transform _root;
        float _nextScan;
        string _shipLogged = "";
        Rigidbody _body;
        bool _shipListed;

        readonly List<AudioSource> _hullWash = new List<AudioSource>();
        readonly List<AudioSource> _wheel = new List<AudioSource>();
        readonly List<AudioSource> _slam = new List<AudioSource>();
        readonly List<AudioSource> _crest = new List<AudioSource>();
        readonly List<AudioSource> _sea = new List<AudioSource>();
        Sail[] _sails = new Sail[0];

        // (A2) The same ceilings on the sources carried by live pirate ships: wash, wheel,
        // slam and bow crest only.
        readonly List<AudioSource> _herWash = new List<AudioSource>();
        readonly List<AudioSource> _herWheel = new List<AudioSource>();
        readonly List<AudioSource> _herSlam = new List<AudioSource>();
        readonly List<AudioSource> _herCrest = new List<AudioSource>();
        int _herLogged = -1;
        float _nextHerScan;

        // When each source was last seen starting to play; its ceiling ramps up from there.
        readonly Dictionary<AudioSource, float> _onset = new Dictionary<AudioSource, float>();
        readonly HashSet<AudioSource> _wasPlaying = new HashSet<AudioSource>();

        readonly HashSet<AudioSource> _muted = new HashSet<AudioSource>();

        // A change between muted and not is applied only once the setting has held still
        // for half a second.
        readonly Dictionary<BepInEx.Configuration.ConfigEntry<float>, float> _muteSince =
            new Dictionary<BepInEx.Configuration.ConfigEntry<float>, float>();
        readonly Dictionary<BepInEx.Configuration.ConfigEntry<float>, float> _herMuteSince =
            new Dictionary<BepInEx.Configuration.ConfigEntry<float>, float>();

        const float Floor = 0.02f;          // the lowest a ceiling or its ramp goes
        const float RampUp = 0.3f;          // seconds a fresh onset takes to reach its ceiling

        // ── (b) THE ROSE ────────────────────────────────────────────────────────────
        AudioSource _rose;
        float _roseTarget;
        bool _roseMissingLogged;
        bool _roseWanted;                   // latched on speed and sail set, with a gap between
                                            // the level that starts it and the one that stops it

        // ── (c) THE CAPSTAN - a loop at the anchor winch while it turns ─────────────
        RopeControllerAnchor _anchor;
        float _anchorLast;              // the winch's length the last frame it was read
        float _anchorNext;              // rescan for it no sooner than this time (every 5 s)
        int _anchorTurnFrames;          // frames in a row the winch read turning
        float _capstanHeld;             // the capstan plays until this time (0.6 s after turning)
        bool _capstanProved;            //   for the one-shot log line

        AudioSource _capstan;
        float _capstanTarget;
        bool _capstanMissingLogged;

        // (d) THE CABIN.
        AudioSource _cabin;
        float _cabinTarget;
        bool _cabinMissingLogged;

        bool _countsLogged;

        /// <summary>
        /// LateUpdate runs after every Update in the frame, so volumes the game's components set in
        /// Update are lowered afterwards in the same frame.
        /// </summary>
        void LateUpdate()
        {
            try
            {
                if (!On) { Quiet(); return; }
                if (!GameState.playing) { Quiet(); return; }

                TickPirates();

                Transform t = GameState.currentBoat;
                Transform root = t != null ? DWGunSaves.BoatRootOf(t) : null;
                // No boat, or a pirate's boat: keep working on the last ship found.
                if (root == null || DWSaveGuard.LivePirates.Contains(root))
                {
                    // No ship has been found yet, so there is nothing to keep working on.
                    if (_root == null) { Quiet(); return; }
                    root = _root;
                }

                // The ten-second rescan picks up sources added to or removed from the same ship.
                if (root != _root || Time.time >= _nextScan)
                {
                    if (root != _root) OnNewShip(root);
                    Scan(root);
                }

                if (!_shipListed)
                {
                    Quiet();            // not on the list: nothing of ours plays,
                    return;             // and no ceilings are held
                }

                Ceiling(_hullWash, DWConfig.ShipVoiceWashCap);
                Ceiling(_wheel, DWConfig.ShipVoiceWheelCap);
                Ceiling(_slam, DWConfig.ShipVoiceSlamCap);
                Ceiling(_crest, DWConfig.ShipVoiceCrestCap);
                Ceiling(_sea, DWConfig.ShipVoiceSeaCap);

                Rose();
                Capstan();
                Cabin();
            }
            catch (Exception ex)
            {
                // Errors are logged only on frames that are multiples of 600. Errors on all other
                // frames pass silently so a repeating fault cannot flood the log.
                if (Time.frameCount % 600 == 0) DWLog.Warn("Ship voice: " + ex.Message);
            }
        }

        // PIRATE VOICES (A2) - rescanned every ten seconds, held under the same ceilings.
        void TickPirates()
        {
            try
            {
                if (Time.time >= _nextHerScan)
                {
                    _nextHerScan = Time.time + 10f;
                    ScanPirates();
                }
                Ceiling(_herWash, DWConfig.ShipVoiceWashCap, hers: true);
                Ceiling(_herWheel, DWConfig.ShipVoiceWheelCap, hers: true);
                Ceiling(_herSlam, DWConfig.ShipVoiceSlamCap, hers: true);
                Ceiling(_herCrest, DWConfig.ShipVoiceCrestCap, hers: true);
            }
            catch { }
        }

        void ScanPirates()
        {
            _herWash.Clear();
            _herWheel.Clear();
            _herSlam.Clear();
            _herCrest.Clear();

            List<Transform> live = DWSaveGuard.LivePirates;
            // With no pirate list, the lists stay empty and no pruning or logging happens.
            if (live == null) return;
            if (live.Count == 0)
            {
                // Reset so the next pirate is logged even if it carries the same number of sources
                // as the last.
                _herLogged = -1;            // for the next pirate found, if one comes
                Prune();
                return;
            }

            int total = 0;
            HashSet<string> clips = new HashSet<string>();
            // The herSet built below starts from lists gathered across all pirates so far. A source
            // is never added to two lists, and never added twice.
            foreach (Transform pirate in live)
            {
                if (pirate == null) continue;
                foreach (AudioSource src in pirate.GetComponentsInChildren<AudioSource>(true))
                {
                    if (src == null) continue;
                    total++;
                    // Lower-cased only for matching. The logged set keeps the clip's own spelling.
                    string clip = src.clip != null && src.clip.name != null ? src.clip.name.ToLowerInvariant() : "";
                    if (clip.Length > 0) clips.Add(src.clip.name);

                    // Order matters: "creak" is tested first, so a clip named with both "creak"
                    // and "hull" counts as wheel. No clip name leads to the slam list; only
                    // AnimSplash components fill it.
                    if (clip.Contains("creak")) _herWheel.Add(src);
                    else if (clip.Contains("hitting-bow") || clip.Contains("hull")) _herWash.Add(src);
                    else if (clip.Contains("oceanwave") || clip.Contains("wave")
                        || clip.Contains("splash") || clip.Contains("ocean")) _herCrest.Add(src);
                    else continue;
                }

                // The sound components themselves, for sources whose clip names did not match.
                HashSet<AudioSource> herSet = new HashSet<AudioSource>(_herWash);
                herSet.UnionWith(_herWheel); herSet.UnionWith(_herSlam); herSet.UnionWith(_herCrest);
                foreach (GPButtonSteeringWheel w in pirate.GetComponentsInChildren<GPButtonSteeringWheel>(true))
                {
                    AudioSource a = w != null ? w.GetComponent<AudioSource>() : null;
                    if (a != null && herSet.Add(a)) _herWheel.Add(a);
                }
                foreach (HullSplash8 h in pirate.GetComponentsInChildren<HullSplash8>(true))
                {
                    AudioSource a = h != null ? h.GetComponent<AudioSource>() : null;
                    if (a != null && herSet.Add(a)) _herWash.Add(a);
                }
                foreach (AnimSplash r in pirate.GetComponentsInChildren<AnimSplash>(true))
                {
                    AudioSource a = r != null ? r.GetComponent<AudioSource>() : null;
                    if (a != null && herSet.Add(a)) _herSlam.Add(a);
                }
                foreach (BoatSplashCrest c in pirate.GetComponentsInChildren<BoatSplashCrest>(true))
                {
                    AudioSource a = c != null ? c.GetComponent<AudioSource>() : null;
                    if (a != null && herSet.Add(a)) _herCrest.Add(a);
                }
            }
            Prune();

            int now = _herWash.Count + _herWheel.Count + _herSlam.Count + _herCrest.Count;
            // Logged only when the total held changes, not on every ten-second rescan.
            if (now == _herLogged) return;
            _herLogged = now;
            DWLog.Info("Ship voice: the pirate carries " + total + " audio source(s); holding "
                + _herWheel.Count + " wheel, " + _herWash.Count + " hull wash, " + _herSlam.Count
                + " wave slam and " + _herCrest.Count + " bow crest under your own ceilings"
                + (clips.Count > 0 ? ". Her clips: " + string.Join(", ", new List<string>(clips).ToArray()) : "."));
        }

        // Drops destroyed sources from the onset and playing records.
        void Prune()
        {
            try
            {
                // Destroyed Unity objects compare equal to null but stay in the collections as
                // keys. They are gathered first and removed afterwards, because a collection
                // cannot be changed while it is being enumerated.
                List<AudioSource> dead = null;
                foreach (KeyValuePair<AudioSource, float> kv in _onset)
                    if (kv.Key == null) { if (dead == null) dead = new List<AudioSource>(); dead.Add(kv.Key); }
                if (dead != null) for (int i = 0; i < dead.Count; i++) _onset.Remove(dead[i]);

                List<AudioSource> deadP = null;
                foreach (AudioSource p in _wasPlaying)
                    if (p == null) { if (deadP == null) deadP = new List<AudioSource>(); deadP.Add(p); }
                if (deadP != null) for (int i = 0; i < deadP.Count; i++) _wasPlaying.Remove(deadP[i]);
            }
            catch { }
        }

        void OnNewShip(Transform root)
        {
            _root = root;
            // Reset so Scan logs the source counts once for each new ship.
            _countsLogged = false;

            // Everything built for the last ship goes with it.
            if (_rose != null) { UnityEngine.Object.Destroy(_rose.gameObject); _rose = null; }
            if (_capstan != null) { UnityEngine.Object.Destroy(_capstan.gameObject); _capstan = null; }
            if (_cabin != null) { UnityEngine.Object.Destroy(_cabin.gameObject); _cabin = null; }
            _anchor = null;
            _anchorNext = 0f;
            _anchorTurnFrames = 0;
            _capstanProved = false;

            _shipListed = Listed(root.name);

            // Logged once per ship name, so going back to the same ship does not repeat the line.
            if (_shipLogged != root.name)
            {
                _shipLogged = root.name;
                DWLog.Info("Ship voice: aboard '" + root.name + "' - "
                    + (_shipListed ? "on the list; ceilings and the Rose apply." : "not on the list; untouched."));
            }
        }

        /// <summary>
        /// Case-insensitive substring match against a comma-separated list. "brig, cog" matches a
        /// ship named "Brig (2)". Blank entries are skipped.
        /// </summary>
        static bool Listed(string shipName)
        {
            string list = DWConfig.ShipVoiceShips != null ? DWConfig.ShipVoiceShips.Value : "";
            if (string.IsNullOrEmpty(list.Trim())) return true;      // empty list: every ship

            string name = shipName.ToLowerInvariant();
            string[] names = list.Split(',');
            for (int i = 0; i < names.Length; i++)
            {
                string want = names[i].Trim().ToLowerInvariant();
                // A list entry of "aelasyl" is matched as "chronian" instead.
                if (want == "aelasyl") want = "chronian";
                if (want.Length > 0 && name.Contains(want)) return true;
            }
            return false;
        }

        /// <summary>For the sound probe: the voice is on and works on this ship (it is on the list).</summary>
        internal bool WorksOn(Transform root) { return On && root == _root && _shipListed; }

        /// <summary>For the sound probe: the ceiling or the loop of ours that holds this source, or null.</summary>
        internal string Holds(AudioSource a)
        {
            if (!On) return null;
            if (_hullWash.Contains(a) || _herWash.Contains(a)) return "hull wash";
            if (_wheel.Contains(a) || _herWheel.Contains(a)) return "wheel";
            if (_slam.Contains(a) || _herSlam.Contains(a)) return "wave slam";
            if (_crest.Contains(a) || _herCrest.Contains(a)) return "bow crest";
            if (_sea.Contains(a)) return "sea";
            if (a == _rose) return "Rose loop";
            if (a == _capstan) return "capstan loop";
            return a == _cabin ? "cabin loop" : null;
        }

        void Scan(Transform root)
        {
            _nextScan = Time.time + 10f;
            if (_muted.Count > 0) Unmute();
            _hullWash.Clear(); _wheel.Clear(); _slam.Clear(); _crest.Clear(); _sea.Clear();
            if (!_shipListed) return;

            foreach (HullSplash8 h in root.GetComponentsInChildren<HullSplash8>(true))
            {
                AudioSource a = h != null ? h.GetComponent<AudioSource>() : null;
                if (a != null) _hullWash.Add(a);
            }
            foreach (HullSplash4 h in root.GetComponentsInChildren<HullSplash4>(true))
            {
                AudioSource a = h != null ? h.GetComponent<AudioSource>() : null;
                if (a != null) _hullWash.Add(a);
            }

            foreach (GPButtonSteeringWheel w in root.GetComponentsInChildren<GPButtonSteeringWheel>(true))
            {
                AudioSource a = w != null ? w.GetComponent<AudioSource>() : null;
                if (a != null) _wheel.Add(a);
            }

            foreach (AnimSplash r in root.GetComponentsInChildren<AnimSplash>(true))
            {
                AudioSource a = r != null ? r.GetComponent<AudioSource>() : null;
                if (a != null) _slam.Add(a);
            }

            foreach (BoatSplashCrest c in root.GetComponentsInChildren<BoatSplashCrest>(true))
            {
                AudioSource a = c != null ? c.GetComponent<AudioSource>() : null;
                if (a != null) _crest.Add(a);
            }

            foreach (WaveSound s in root.GetComponentsInChildren<WaveSound>(true))
            {
                AudioSource a = s != null ? s.GetComponent<AudioSource>() : null;
                if (a != null) _sea.Add(a);
            }

            _sails = root.GetComponentsInChildren<Sail>(true);
            _body = root.GetComponent<Rigidbody>();
            // The Rigidbody is taken from the root if it has one; otherwise the first one found
            // below it is used. With none, speed reads 0 and the Rose never starts.
            if (_body == null) _body = root.GetComponentInChildren<Rigidbody>();

            if (!_countsLogged)
            {
                _countsLogged = true;
                DWLog.Info("Ship voice: holding " + _hullWash.Count + " hull wash, "
                    + _wheel.Count + " wheel, " + _slam.Count + " wave slam, " + _crest.Count
                    + " bow crest, " + _sea.Count + " sea-at-your-ear source(s) below their ceilings; "
                    + _sails.Length + " sail(s) watched for the Rose.");
            }
        }

        void Unmute()
        {
            foreach (AudioSource s in _muted)
                if (s != null) s.mute = false;
            _muted.Clear();
        }

        // The mute state changes only after the wanted state has held for half a second.
        bool MuteSettled(BepInEx.Configuration.ConfigEntry<float> cap, bool wantMute, bool isMuted, bool hers)
        {
            Dictionary<BepInEx.Configuration.ConfigEntry<float>, float> since = hers ? _herMuteSince : _muteSince;
            // Once the wanted and actual states agree again, any pending change is dropped. A
            // setting dipped to zero for under half a second never mutes.
            if (wantMute == isMuted) { since.Remove(cap); return isMuted; }
            float t0;
            // First frame of disagreement starts the clock. For example, a change at 10.0 s takes
            // effect on the first call at or after 10.5 s.
            if (!since.TryGetValue(cap, out t0)) { since[cap] = Time.time; return isMuted; }
            if (Time.time - t0 < 0.5f) return isMuted;   // not yet held long enough
            since.Remove(cap);
            return wantMute;
        }

        // A multiplier ceiling: lowers each source to the configured level, never raises it,
        // and ramps a fresh onset up to it over RampUp seconds.
        void Ceiling(List<AudioSource> list, BepInEx.Configuration.ConfigEntry<float> cap, bool hers = false)
        {
            if (cap == null) return;
            float c = cap.Value;
            bool anyMuted = false;
            for (int i = 0; i < list.Count; i++)
                if (list[i] != null && _muted.Contains(list[i])) { anyMuted = true; break; }
            // One settled mute state per config entry. Own and pirate lists share entries, so each
            // keeps its own timing dictionary. A list counts as muted when any of its members is
            // in _muted.
            bool mute = MuteSettled(cap, c <= 0.001f, anyMuted, hers);
            // A nonzero setting under Floor still plays at Floor: 0.01 becomes 0.02. Only 0.001
            // and below mutes.
            float target = Mathf.Max(c, Floor);

            for (int i = 0; i < list.Count; i++)
            {
                AudioSource src = list[i];
                if (src == null) continue;

                if (mute)
                {
                    if (!src.mute) { src.mute = true; _muted.Add(src); }   // our own: unmuted on a rescan
                    continue;                                              // and when the setting rises
                }
                if (_muted.Contains(src)) { src.mute = false; _muted.Remove(src); }
                // At 0.999 and above, the onset and playing records are not updated either. A
                // later lowering of the setting treats already-playing sources as having no fresh
                // onset, and they get the plain ceiling.
                if (c >= 0.999f) continue;                                 // full setting: nothing to ceil

                bool now = src.isPlaying;
                bool was = _wasPlaying.Contains(src);
                // An onset is a frame where the source plays but was not playing on the previous
                // pass through this method.
                if (now && !was) _onset[src] = Time.time;
                if (now) _wasPlaying.Add(src); else _wasPlaying.Remove(src);

                float want = target;
                float onset;
                if (now && _onset.TryGetValue(src, out onset))
                {
                    // Squared ramp from onset: with a ceiling of 0.5 and RampUp 0.3 s, at 0.15 s f
                    // is 0.5 and the limit is 0.5 × 0.25 = 0.125. At 0.3 s and after, it is the
                    // full 0.5. It never goes below Floor.
                    float f = Mathf.Clamp01((Time.time - onset) / RampUp);
                    want = Mathf.Max(Floor, target * f * f);
                }
                // Only ever lowers. A source already quieter than the limit keeps its own volume,
                // so the game's quieter moments stay as they are.
                if (src.volume > want) src.volume = want;
            }
        }

        // ── (b) THE ROSE ────────────────────────────────────────────────────────────

        void Rose()
        {
            bool want = DWConfig.ShipVoiceRoseOn == null || DWConfig.ShipVoiceRoseOn.Value;
            float vol = DWConfig.ShipVoiceRoseVolume != null ? DWConfig.ShipVoiceRoseVolume.Value : 0.8f;
            if (!want || vol <= 0.001f) { _roseTarget = 0f; Fade(); return; }

            if (_rose == null && !Build()) return;

            float speed = _body != null ? _body.velocity.magnitude : 0f;
            float unroll = 0f;
            for (int i = 0; i < _sails.Length; i++)
            {
                Sail s = _sails[i];
                if (s != null && s.currentUnroll > unroll) unroll = s.currentUnroll;
            }

            // Under way with canvas set: starts at 2 m/s and 0.3 unrolled, stops below 1 m/s or 0.15.
            if (_roseWanted)
            {
                if (speed < 1f || unroll < 0.15f) _roseWanted = false;
            }
            else
            {
                if (speed >= 2f && unroll >= 0.3f) _roseWanted = true;
            }

            _roseTarget = _roseWanted ? vol : 0f;
            Fade();
        }

        bool Build()
        {
            AudioClip clip = DWSounds.Clip("hms_rose_sailing");
            if (clip == null) clip = DWSounds.Clip("hms_rose_creaks");
            if (clip == null)
            {
                if (!_roseMissingLogged)
                {
                    _roseMissingLogged = true;
                    DWLog.Warn("Ship voice: neither 'hms_rose_sailing.wav' nor 'hms_rose_creaks.wav'"
                        + " is in the Sounds folder - no Rose.");
                }
                return false;
            }

            AudioSource src = MakeLoop("DW_ShipVoice_Rose", clip, _root, new Vector3(0f, 2.5f, 0f), 6f, 90f);
            // Each new loop starts from a random point in its clip rather than its beginning.
            src.time = UnityEngine.Random.Range(0f, clip.length);
            src.Play();

            _rose = src;
            DWLog.Info("Ship voice: the HMS Rose is aboard '" + _root.name + "' - " + clip.length.ToString("0")
                + " s loop, plays under way with canvas set.");
            return true;
        }

        AudioSource MakeLoop(string name, AudioClip clip, Transform parent, Vector3 localPos,
            float minDist, float maxDist)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;

            AudioSource src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.loop = true;
            // A distance of zero or less gives a flat 2D source, with minDistance set to 1 so the
            // value stays valid.
            src.spatialBlend = minDist > 0f ? 1f : 0f;   // no distance given: flat 2D
            src.minDistance = minDist > 0f ? minDist : 1f;
            src.maxDistance = maxDist;
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            // No pitch shift from the ship's own motion relative to the listener.
            src.dopplerLevel = 0f;
            src.priority = 64;
            src.volume = 0f;                              // faded in over time
            src.playOnAwake = false;
            // The ship's own mixer group, where the ship has one.
            try
            {
                // The first source on the ship that has a mixer group supplies it. With none
                // found, the loop plays through the default output.
                foreach (AudioSource s in _root.GetComponentsInChildren<AudioSource>(true))
                    if (s != null && s.outputAudioMixerGroup != null) { src.outputAudioMixerGroup = s.outputAudioMixerGroup; break; }
            }
            catch { }
            return src;
        }

        // ── THE CAPSTAN ─────────────────────────────────────────────────────────────

        void Capstan()
        {
            bool want = DWConfig.ShipVoiceCapstanOn == null || DWConfig.ShipVoiceCapstanOn.Value;
            float vol = DWConfig.ShipVoiceCapstanVolume != null ? DWConfig.ShipVoiceCapstanVolume.Value : 0.8f;
            if (!want || vol <= 0.001f) { _capstanTarget = 0f; FadeTo(_capstan, _capstanTarget, 1f); return; }

            if (_anchor == null)
            {
                if (Time.time < _anchorNext) { FadeTo(_capstan, 0f, 1f); return; }
                _anchorNext = Time.time + 5f;
                try { _anchor = _root.GetComponentInChildren<RopeControllerAnchor>(true); }
                catch { _anchor = null; }
                // Not found: the next try comes after five seconds, and until then the capstan
                // fades at 1 per second.
                if (_anchor == null) return;
                _anchorLast = _anchor.currentLength;
                DWLog.Info("Ship voice: anchor winch found on '" + _root.name + "' at '" + _anchor.name
                    + "' - the capstan will play while it turns.");
            }

            float len = _anchor.currentLength;
            // Any change in winch length between frames counts as turning, paying out or hauling
            // in alike.
            bool turning = Mathf.Abs(len - _anchorLast) > 0.00001f;
            _anchorLast = len;
            _anchorTurnFrames = turning ? _anchorTurnFrames + 1 : 0;
            // Two changed frames in a row are needed, so a single-frame flicker in length does not
            // start it.
            if (_anchorTurnFrames >= 2)
            {
                // The hold carries it across short pauses. It stops fading in 0.6 s after the last
                // pair of turning frames.
                _capstanHeld = Time.time + 0.6f;
                if (!_capstanProved)
                {
                    _capstanProved = true;
                    DWLog.Info("Ship voice: CAPSTAN turning on '" + _root.name + "' - winch length "
                        + len.ToString("0.000") + ".");
                }
            }

            bool heaving = Time.time < _capstanHeld;
            if (heaving && _capstan == null)
            {
                AudioClip clip = DWSounds.Clip("hms_rose_capstan");
                if (clip == null)
                {
                    if (!_capstanMissingLogged)
                    {
                        _capstanMissingLogged = true;
                        DWLog.Warn("Ship voice: 'hms_rose_capstan.wav' is not in the Sounds folder - no capstan.");
                    }
                    return;
                }
                _capstan = MakeLoop("DW_ShipVoice_Capstan", clip, _anchor.transform, Vector3.zero, 3f, 40f);
                _capstan.time = UnityEngine.Random.Range(0f, clip.length);
                _capstan.Play();
            }

            _capstanTarget = heaving ? vol : 0f;
            // At volume 0.8, it fades in within about 0.27 s and out in 0.8 s.
            FadeTo(_capstan, _capstanTarget, heaving ? 3f : 1f);   // up fast; down over a second
        }

        void Cabin()
        {
            bool want = DWConfig.ShipVoiceCabinOn == null || DWConfig.ShipVoiceCabinOn.Value;
            float vol = DWConfig.ShipVoiceCabinVolume != null ? DWConfig.ShipVoiceCabinVolume.Value : 0.8f;
            // The cabin follows the Rose's latch, so it shares the same start and stop speeds and
            // sail set, and sounds only when indoors.
            bool enter = want && vol > 0.001f && GameState.indoors && _roseWanted;
            if (enter && _cabin == null)
            {
                AudioClip clip = DWSounds.Clip("hms_rose_cabin");
                if (clip == null)
                {
                    if (!_cabinMissingLogged)
                    {
                        _cabinMissingLogged = true;
                        DWLog.Warn("Ship voice: 'hms_rose_cabin.wav' is not in the Sounds folder - no cabin layer.");
                    }
                    return;
                }
                // No distance given: a flat 2D layer heard anywhere below decks.
                _cabin = MakeLoop("DW_ShipVoice_Cabin", clip, _root, Vector3.zero, 0f, 50f);
                _cabin.time = UnityEngine.Random.Range(0f, clip.length);
                _cabin.Play();
                DWLog.Info("Ship voice: the Rose's cabin is aboard '" + _root.name + "' - " + clip.length.ToString("0")
                    + " s loop, plays below decks under way.");
            }
            _cabinTarget = enter ? vol : 0f;
            FadeTo(_cabin, _cabinTarget, 1f);
        }

        static void FadeTo(AudioSource a, float target, float perSecond)
        {
            if (a == null) return;
            a.volume = Mathf.MoveTowards(a.volume, target, perSecond * Time.deltaTime);
            // Restarts a loop that has stopped while it is still wanted. Disabled sources are left
            // alone.
            if (target > 0f && a.isActiveAndEnabled && !a.isPlaying) a.Play();
        }

        void Fade()
        {
            if (_rose == null) return;
            // A slide, not a step: 0.5 per second either way.
            float step = 0.5f * Time.deltaTime;
            _rose.volume = Mathf.MoveTowards(_rose.volume, _roseTarget, step);
            if (_roseTarget > 0f && _rose.isActiveAndEnabled && !_rose.isPlaying) _rose.Play();
        }

        void Quiet()
        {
            _roseTarget = 0f;
            Fade();
            _capstanTarget = 0f;
            FadeTo(_capstan, 0f, 1f);
            _cabinTarget = 0f;
            FadeTo(_cabin, 0f, 1f);
            // Releases every source this component muted, its own ship's and the pirates' alike,
            // since both share _muted.
            if (_muted.Count > 0) Unmute();
        }
    }
}
