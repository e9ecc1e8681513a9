using System;
using System.Collections.Generic;
using UnityEngine;

namespace DangerousWaters
{
    // <summary>
    // Gun and crew noises. Recorded clips are used where they are loaded, and
    // synthesised clips are the fallback.
    //
    // Kept deliberately cheap: one clip per distinct sound, built once, shared.
    // </summary>
    internal static class GunSound
    {
        private static AudioClip _cannon;
        private static AudioClip _swivel;
        private static AudioClip _crunch;
        private static AudioClip[] _woodImpacts;
        private static bool _woodLooked;

        // <summary>A broadside gun.</summary>
        public static void Cannon(Vector3 pos)
        {
            Cannon(pos, 1.8f);
        }

        // <summary>
        // The launch report. A recorded report, scaled to the shot, is used when
        // enough report samples are configured; otherwise the synthesised boom.
        // </summary>
        public static void Cannon(Vector3 pos, float shotKg)
        {
            // A missing config entry leaves gun audio on; only an explicit false mutes it. The
            // same check opens every public sound here.
            if (DWConfig.GunAudio != null && !DWConfig.GunAudio.Value) return;
            // Near reports need the sample setting at 2 or more, while distant ones need only 1.
            // With the setting unset (read as 1), the near report is always the synthesised boom
            // and the distant report uses recordings.
            if (Recorded >= 2 && PlayRecordedReport(pos, shotKg, false)) return;

            if (_cannon == null) _cannon = Build(true);
            // Heard at full volume to 22 m, with logarithmic falloff out to 1400 m.
            Play(pos, _cannon, 1f, 22f, 1400f, UnityEngine.Random.Range(0.9f, 1.02f));
        }

        // <summary>
        // A gun on another ship, heard from a distance: carried with its own
        // rolloff and delayed by the time the sound takes to arrive.
        // </summary>
        public static void CannonDistant(Vector3 pos, float shotKg)
        {
            if (DWConfig.GunAudio != null && !DWConfig.GunAudio.Value) return;
            if (Recorded >= 1 && PlayRecordedReport(pos, shotKg, true)) return;
            if (_cannon == null) _cannon = Build(true);
            PlayCarried(pos, _cannon, 1f, UnityEngine.Random.Range(0.9f, 1.02f));
        }

        /// <summary>
        /// Volume follows the Carry curve over 30–3000 m. Playback is delayed by distance at 340
        /// m/s, so a gun 1700 m from the camera is heard 5 s after the call.
        /// </summary>
        internal static void PlayCarried(Vector3 pos, AudioClip clip, float volume, float pitch)
        {
            try
            {
                GameObject go = new GameObject("DW_GunReportFar");
                go.transform.position = pos;
                // Passing true keeps the world position the object was given; after that it
                // follows the parent's transform.
                if (FloatingOriginManager.instance != null)
                    go.transform.SetParent(FloatingOriginManager.instance.transform, true);

                AudioSource src = go.AddComponent<AudioSource>();
                src.clip = clip;
                src.spatialBlend = 1f;
                src.minDistance = 30f;
                src.maxDistance = 3000f;
                src.rolloffMode = AudioRolloffMode.Custom;
                // Carry keys are fractions of maxDistance (3000 m): 0.9 at 60 m, 0.55 at 300 m,
                // 0.25 at 900 m, 0.08 at 1800 m, and silence at 3000 m.
                src.SetCustomCurve(AudioSourceCurveType.CustomRolloff, Carry);
                // No Doppler shift, so the random pitch below is the only pitch change.
                src.dopplerLevel = 0f;
                src.pitch = pitch;
                src.volume = volume;
                // Priority 0 is Unity's most important, so these outlast the priority-16 sources
                // from Play when voices run short.
                src.priority = 0;
                // With no main camera, both stay 0 and the report plays at once.
                float heard = 0f, lag = 0f;
                Camera cam = Camera.main;
                if (cam != null)
                {
                    heard = Vector3.Distance(cam.transform.position, pos);
                    lag = heard / 340f;
                }
                // Delays of 0.05 s or less (within about 17 m) are skipped and the clip starts
                // now.
                if (lag > 0.05f) src.PlayDelayed(lag);
                else src.Play();
                // The lifetime covers the delay plus the clip's length at this pitch, with 0.5 s
                // spare. A 3 s clip at pitch 0.9 after a 2 s lag lives 2 + 3.33 + 0.5 = 5.83 s.
                // The 0.1 floor stops a zero or tiny pitch from blowing up the division.
                UnityEngine.Object.Destroy(go, lag + clip.length / Mathf.Max(0.1f, pitch) + 0.5f);
            }
            catch (Exception ex) { DWLog.Warn("Carried report: " + ex.Message); }
        }

        // <summary>The configured report-sample setting, 1 when it is not set.</summary>
        private static int Recorded
        {
            get { return DWConfig.GunReportSamples != null ? DWConfig.GunReportSamples.Value : 1; }
        }

        // <summary>
        // The recorded report, scaled to the shot. Each weight band is drawn among
        // the recordings that belong to it. Returns false if nothing is loaded.
        // </summary>
        private static bool PlayRecordedReport(Vector3 pos, float shotKg, bool hers)
        {
            // Weight bands: 7 kg and up, 3 kg up to 7, and under 3. The one-argument Cannon passes
            // 1.8 kg, so it always lands in the lightest band.
            string[] bank = hers
                ? (shotKg >= 7f ? HerRoyals : shotKg >= 3f ? HerChasers : HerFalcons)
                : (shotKg >= 7f ? Royals : shotKg >= 3f ? Chasers : Falcons);
            // The upper bound of the int Range is exclusive, so every bank must hold at least one
            // name.
            AudioClip c = DWSounds.Clip(bank[UnityEngine.Random.Range(0, bank.Length)]);
            // If the chosen recording is not loaded, the band's generic clip is tried before
            // giving up.
            if (c == null)
                c = DWSounds.Clip(shotKg >= 7f ? "cannon_boom" : shotKg >= 3f ? "cannon_2" : "cannon_1");
            if (c == null) return false;

            float pitch = UnityEngine.Random.Range(0.96f, 1.04f);
            // Near reports also go through PlayCarried, so they get the sound-travel delay and the
            // long carried falloff too.
            PlayCarried(pos, c, 1f, pitch);

            // A heavy gun on another ship gets a second, lower report layered
            // under the first for body.
            if (hers && shotKg >= 7f)
            {
                AudioClip body = DWSounds.Clip("cannon_2");
                // The body layer sits 6% below the main report's pitch, at 0.7 volume.
                if (body != null) PlayCarried(pos, body, 0.7f, pitch * 0.94f);
            }
            return true;
        }

        // <summary>The swivel gun. Smaller, sharper report.</summary>
        public static void Swivel(Vector3 pos)
        {
            if (DWConfig.GunAudio != null && !DWConfig.GunAudio.Value) return;

            if (_swivel == null)
            {
                DWLog.Info("  sound: building the swivel clip (first shot only).");
                _swivel = Build(false);
                DWLog.Info("  sound: clip built, " + _swivel.samples + " samples at " + _swivel.frequency + "Hz.");
            }
            Play(pos, _swivel, 1f, 16f, 900f, UnityEngine.Random.Range(0.96f, 1.06f));
        }

        // Volume against distance (as a fraction of the maximum distance) for the
        // carried reports.
        private static readonly AnimationCurve Carry = new AnimationCurve(
            new Keyframe(0f, 1f),
            new Keyframe(0.02f, 0.9f),
            new Keyframe(0.1f, 0.55f),
            new Keyframe(0.3f, 0.25f),
            new Keyframe(0.6f, 0.08f),
            new Keyframe(1f, 0f));

        // <summary>
        // Timber being worked at. Harder blows are louder.
        // </summary>
        public static void Crunch(Vector3 pos, float hard)
        {
            if (DWConfig.GunAudio != null && !DWConfig.GunAudio.Value) return;
            // Blows below 0.3 are raised so they stay audible, and values above 1 play at full
            // volume.
            float vol = Mathf.Clamp(hard, 0.3f, 1f);
            float pitch = UnityEngine.Random.Range(0.9f, 1.05f);
            // A recorded crack in place of the synthesised crunch when it is loaded.
            AudioClip c = DWSounds.Clip("hull_crunch");
            if (c == null)
            {
                if (_crunch == null) _crunch = BuildCrunch();
                c = _crunch;
            }
            PlayCarried(pos, c, vol, pitch);
        }

        // A shot landing in the water.
        public static void Splash(Vector3 pos, bool heavy)
        {
            Splash(pos, heavy, 1f);
        }

        public static void Splash(Vector3 pos, bool heavy, float volume)
        {
            if (DWConfig.GunAudio != null && !DWConfig.GunAudio.Value) return;
            // The heavy splash is both louder and carries further (900 m against 500 m).
            if (heavy) DWSounds.Play("splash_heavy", pos, 1f * volume, 18f, 900f,
                           UnityEngine.Random.Range(0.92f, 1.04f));
            else DWSounds.Play("splash_light", pos, 0.85f * volume, 10f, 500f,
                           UnityEngine.Random.Range(0.95f, 1.1f));
        }

        // <summary>
        // A shot passing close by, played at its closest point and quieter the
        // further it misses.
        // </summary>
        public static void Whizz(int howl, Vector3 closest, float missMetres)
        {
            if (DWConfig.GunAudio != null && !DWConfig.GunAudio.Value) return;
            // Full volume within 5m, falling to 0.35 by 30m.
            float vol = missMetres <= 5f ? 1f : Mathf.Lerp(1f, 0.35f, Mathf.Clamp01((missMetres - 5f) / 25f));
            // An out-of-range index plays the first or last clip instead of throwing.
            howl = Mathf.Clamp(howl, 0, Howls.Length - 1);
            // Heard only from 4 m to 140 m around the closest point.
            DWSounds.Play(Howls[howl], closest, vol, 4f, 140f, UnityEngine.Random.Range(0.96f, 1.06f));
        }

        // <summary>
        // A hit landing on a ship: a recorded strike chosen by shot weight, with
        // one of the game's own wood-impact clips under it.
        // </summary>
        public static void Strike(Vector3 pos, float shotKg, float loudness = 1f)
        {
            if (DWConfig.GunAudio != null && !DWConfig.GunAudio.Value) return;
            // Zero or negative loudness plays nothing, and loudness above 1 is capped at 1.
            if (loudness <= 0f) return;
            loudness = Mathf.Clamp01(loudness);
            // Two recordings rather than one clip shifted around the pitch: a
            // heavier ball should be a heavier sound, not the same crack heard
            // faster.
            bool heavy = shotKg >= 3f;
            // Uses the same 3 kg threshold as the lower edge of the middle report band.
            AudioClip clip = DWSounds.Clip(heavy ? "hull_strike_heavy" : "hull_strike_light");
            if (clip == null) clip = DWSounds.Clip("splinter_crack");
            // If no strike clip is loaded, the wood layer is skipped as well.
            if (clip == null) return;
            PlayCarried(pos, clip,
                        (heavy ? 1f : 0.9f) * loudness, heavy ? UnityEngine.Random.Range(0.92f, 1.0f)
                        : UnityEngine.Random.Range(0.98f, 1.08f));

            // The game's own wood impact, quieter for a light shot.
            AudioClip timber = GameWoodImpact();
            if (timber != null)
            {
                // Scaled by the same loudness as the strike itself and played
                // carried.
                PlayCarried(pos, timber,
                            (heavy ? 0.7f : 0.5f) * loudness,
                            UnityEngine.Random.Range(0.85f, 1.0f));
            }
        }

        private static AudioClip GameWoodImpact()
        {
            // The game's wood-impact clips, found by name among the loaded clips.
            // Sought once and kept.
            try
            {
                // The flag is set before the search, so a search that throws or finds nothing is
                // never repeated. Clips loaded later are not picked up.
                if (!_woodLooked)
                {
                    _woodLooked = true;
                    var found = new System.Collections.Generic.List<AudioClip>();
                    // Also returns loaded clips that are not in use in the scene.
                    var all = Resources.FindObjectsOfTypeAll<AudioClip>();
                    foreach (AudioClip c in all)
                    {
                        if (c == null || c.name == null) continue;
                        string n = c.name.ToLowerInvariant();
                        // Lowercasing first makes the prefix match ignore case.
                        if (n.StartsWith("wood impact")) found.Add(c);
                    }
                    _woodImpacts = found.ToArray();
                    DWLog.Info("Sounds: " + _woodImpacts.Length + " of the game's wood-impact clip(s) found for strike variety"
                               + (_woodImpacts.Length > 0
                                  ? " (" + string.Join(", ", Array.ConvertAll(_woodImpacts, x => x.name)) + ")."
                                  : "."));
                }
                if (_woodImpacts == null || _woodImpacts.Length == 0) return null;
                return _woodImpacts[UnityEngine.Random.Range(0, _woodImpacts.Length)];
            }
            catch
            {
                // Any failure just drops the wood layer; the strike itself still plays.
                return null;
            }
        }

        // A synthesised woody crack, noise through a pair of resonant filters with a
        // short sharp attack: the attack is what reads as "hit" rather than "thump".
        private static AudioClip BuildCrunch()
        {
            int rate = AudioSettings.outputSampleRate;
            // Falls back to 44100 Hz when the output rate is not reported. 1.6 s then gives 70560
            // samples.
            if (rate <= 0) rate = 44100;
            float dur = 1.6f;
            int n = (int)(rate * dur);
            float[] s = new float[n];
            // A fixed seed makes every build produce the identical clip.
            System.Random rnd = new System.Random(4409);
            float z1 = 0f, z2 = 0f;
            float[] hits = { 0.020f, 0.110f, 0.230f, 0.410f, 0.680f };
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)rate;
                float white = (float)(rnd.NextDouble() * 2 - 1);
                // Two one-pole low-pass stages in series turn the white noise into a dull rumble.
                z1 += (white - z1) * 0.035f;
                z2 += (z1 - z2) * 0.035f;
                // Ramps up over the first 60 ms, then decays; by t = 1 s the envelope is
                // exp(-2.6), about 0.074.
                float env = Mathf.Min(1f, t / 0.06f) * Mathf.Exp(-t * 2.6f);
                float v = z2 * 9f * env;
                for (int h = 0; h < hits.Length; h++)
                {
                    float dt = t - hits[h];
                    if (dt < 0f || dt > 0.08f) continue;
                    // Each hit is an 80 ms burst of raw noise. Hit strengths fall 0.9, 0.78, 0.66,
                    // 0.54, 0.42.
                    v += white * Mathf.Exp(-dt * 90f) * (0.9f - h * 0.12f);
                }
                // Soft clip: v / (1 + |0.7v|) stays below 1/0.7 in size, and 2 becomes 0.83. The
                // clamp then bounds it to ±1.
                v /= 1f + Mathf.Abs(v * 0.7f);
                s[i] = Mathf.Clamp(v, -1f, 1f);
            }
            AudioClip clip = AudioClip.Create("DW_HullCrunch", n, 1, rate, false);
            clip.SetData(s, 0);
            return clip;
        }

        // <summary>
        // Gun chores, each its own sound, built on first use and kept.
        //
        // Played at the gun, not at the listener, and only heard close by.
        // </summary>
        public static void Work(Chore what, Vector3 pos)
        {
            if (DWConfig.GunAudio != null && !DWConfig.GunAudio.Value) return;
            AudioClip clip;
            // One clip per chore, built the first time that chore is heard.
            if (!_chores.TryGetValue(what, out clip))
            {
                clip = BuildChore(what);
                _chores[what] = clip;
            }
            // Heard only from 3 m out to 40 m.
            Play(pos, clip, 0.85f, 3f, 40f, UnityEngine.Random.Range(0.93f, 1.08f));
        }

        private static AudioClip BuildChore(Chore what)
        {
            int rate = AudioSettings.outputSampleRate;
            if (rate <= 0) rate = 44100;
            // Each chore has its own length; sponging is the longest.
            float dur = what == Chore.Sponge ? 1.4f : what == Chore.Powder ? 0.9f
                      : what == Chore.Ram ? 0.7f : what == Chore.Shot ? 0.8f : 0.6f;
            int n = (int)(rate * dur);
            float[] s = new float[n];
            // The seed comes from the enum value. Reordering Chore changes every chore's sound,
            // though each stays the same between builds.
            System.Random rnd = new System.Random(1700 + (int)what);
            float z = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)rate;
                float white = (float)(rnd.NextDouble() * 2 - 1);
                float v = 0f;
                switch (what)
                {
                    case Chore.Sponge:
                        // Wet fabric wiped down a barrel: filtered noise, a
                        // rub rather than a hiss.
                        z += (white - z) * 0.06f;
                        // Swells at 1.2 Hz, so the 1.4 s sponge has about 1.7 strokes.
                        v = z * (0.5f + 0.5f * Mathf.Sin(t * Mathf.PI * 2.4f)) * 1.6f;
                        break;
                    case Chore.Powder:
                        // Grained powder poured in: a soft scatter of low ticks.
                        z += (white - z) * 0.5f;
                        // This draw uses up an extra random number per sample, so it shifts the
                        // noise that follows.
                        v = z * ((float)rnd.NextDouble() < 0.5f ? 1f : 0.3f)
                              * Mathf.Exp(-t * 1.5f) * 0.9f;
                        break;
                    case Chore.Ram:
                        // The rammer driven down the bore: three heavy thuds,
                        // each a little lower than the last.
                        for (int k = 0; k < 3; k++)
                        {
                            // Thuds start at 0.06, 0.26 and 0.46 s at 150, 138 and 126 Hz, each
                            // lasting to the end of the clip.
                            float hit = 0.06f + k * 0.20f;
                            if (t < hit) continue;
                            float e = t - hit;
                            v += Mathf.Sin(Mathf.PI * 2f * (150f - k * 12f) * e)
                                 * Mathf.Exp(-e * 34f) * 0.85f;
                            v += white * Mathf.Exp(-e * 60f) * 0.4f;
                        }
                        break;
                    case Chore.Shot:
                        // The ball rolling onto the deck and settling: random
                        // bounces that thin out rather than sitting on a grid.
                        z += (white - z) * 0.35f;
                        v = z * ((float)rnd.NextDouble() < 0.25f ? 1.4f : 0.15f) * Mathf.Exp(-t * 2.2f);
                        break;
                    default:
                        z += (white - z) * 0.25f;
                        v = z * Mathf.Exp(-t * 3.5f) * 0.8f;
                        break;
                }
                v /= 1f + Mathf.Abs(v * 0.6f);
                s[i] = Mathf.Clamp(v, -1f, 1f);
            }
            // A ramp of rate/400 samples (2.5 ms, 110 at 44100 Hz) keeps the first sample from
            // clicking.
            int fadeIn = Mathf.Max(1, rate / 400);
            for (int i = 0; i < fadeIn && i < n; i++) s[i] *= i / (float)fadeIn;
            AudioClip clip = AudioClip.Create("DW_" + what, n, 1, rate, false);
            clip.SetData(s, 0);
            return clip;
        }

        /// <summary>
        /// The order of values feeds the chore seeds and names the clips ("DW_Ram").
        /// </summary>
        public enum Chore { Sponge, Powder, Ram, Shot, Prime }

        internal static void Play(Vector3 pos, AudioClip clip, float volume,
                                   float minDist, float maxDist, float pitch)
        {
            try
            {
                GameObject go = new GameObject("DW_GunReport");
                go.transform.position = pos;
                if (FloatingOriginManager.instance != null)
                    go.transform.SetParent(FloatingOriginManager.instance.transform, true);

                AudioSource src = go.AddComponent<AudioSource>();
                src.clip = clip;
                src.spatialBlend = 1f;
                src.minDistance = minDist;
                src.maxDistance = maxDist;
                src.rolloffMode = AudioRolloffMode.Logarithmic;
                src.dopplerLevel = 0f;
                src.pitch = pitch;
                src.volume = volume;
                // Lower priority than carried reports (0), so these are dropped first when voices
                // run out.
                src.priority = 16;
                DWLog.Info("  sound: playing.");
                src.Play();
                DWLog.Info("  sound: playing OK.");
                UnityEngine.Object.Destroy(go, clip.length / Mathf.Max(0.1f, pitch) + 0.5f);
            }
            catch (Exception ex) { DWLog.Warn("Gun report: " + ex.Message); }
        }

        private static readonly string[] Falcons   = { "falcon_1", "falcon_2", "falcon_3" };
        private static readonly string[] Chasers   = { "chaser_1", "chaser_2" };
        private static readonly string[] Royals    = { "royal_1", "royal_2" };
        // Reports for guns on other ships, heard from a distance.
        private static readonly string[] HerFalcons = { "cannon_1" };
        private static readonly string[] HerChasers = { "cannon_2" };
        private static readonly string[] HerRoyals  = { "cannon_boom" };


        // The whizz clips, and a lead time for each.
        internal static readonly string[] Howls = { "whizz_1", "whizz_2", "whizz_3" };
        /// <summary>
        /// One lead per entry in Howls, in the same order. Whizz clamps only against Howls, so the
        /// two arrays must stay the same length.
        /// </summary>
        internal static readonly float[] HowlLeads = { 1.0f, 0.25f, 0.40f };

        private static readonly Dictionary<Chore, AudioClip> _chores = new Dictionary<Chore, AudioClip>();

        private static AudioClip Build(bool bigBore)
        {
            int rate = AudioSettings.outputSampleRate;
            if (rate <= 0) rate = 44100;
            // A broadside gun is heard as a long rolling boom, not a crack:
            // a three-second impulse with a low tone under it, falling in pitch.
            float dur = bigBore ? 3.0f : 1.8f;
            int n = (int)(rate * dur);
            float[] s = new float[n];
            // Fixed seeds keep each bore's clip identical on every build.
            System.Random rnd = new System.Random(bigBore ? 1805 : 4711);
            float f0 = bigBore ? 88f : 105f;
            float f1 = bigBore ? 26f : 38f;
            float airDecay = bigBore ? 20f : 26f;
            float highDecay = bigBore ? 4.2f : 6.5f;
            float thumpDecay = bigBore ? 2.6f : 4.2f;
            float swellDecay = bigBore ? 1.5f : 2.6f;
            float lp = 0f, hp = 0f, thump = 0f, phase = 0f;
            float echo = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)rate;
                float white = (float)(rnd.NextDouble() * 2 - 1);
                float air = white * Mathf.Exp(-t * airDecay) * 1.3f;
                lp += (white - lp) * (bigBore ? 0.055f : 0.085f);
                float high = lp * Mathf.Exp(-t * highDecay) * 3.0f;
                hp += (white - hp) * (bigBore ? 0.010f : 0.016f);
                float body = hp * Mathf.Exp(-t * thumpDecay) * 9.0f;
                // Pitch glides from f0 down to f1. For the big bore at t = 0.1 s: 26 +
                // 62·exp(-1.4) ≈ 41 Hz.
                float f = f1 + (f0 - f1) * Mathf.Exp(-t * 14f);
                // Phase is accumulated sample by sample, so the glide changes frequency without
                // jumps in the waveform.
                phase += 2f * Mathf.PI * f / rate;
                float tone = Mathf.Sin(phase) * Mathf.Exp(-t * 22f) * 0.5f;
                thump += (white - thump) * 0.5f;
                // About 35% of samples let the snap through, which gives it a crackle.
                float crack = (float)rnd.NextDouble() < 0.35f ? 1f : 0f;
                float snap = thump * crack * Mathf.Exp(-t * 9f) * 0.8f;
                // A slow low rumble under the rest, which gives the report its
                // length rather than just a sharp decay.
                echo += (white - echo) * 0.020f;
                float reply = echo * Mathf.Exp(-t * swellDecay) * 1.4f;
                float v = air + high + body + tone + snap + reply;
                // Soft clip first, then the 1.5 gain. The clamp catches what the gain pushes past
                // ±1.
                v /= 1f + Mathf.Abs(v * 0.55f);
                s[i] = Mathf.Clamp(v * 1.5f, -1f, 1f);
            }
            // rate/2000 samples is 22 at 44100 Hz, about 0.5 ms.
            int fadeIn = Mathf.Max(1, rate / 2000);
            for (int i = 0; i < fadeIn; i++) s[i] *= i / (float)fadeIn;
            AudioClip clip = AudioClip.Create(bigBore ? "DW_CannonBoom" : "DW_SwivelBoom", n, 1, rate, false);
            clip.SetData(s, 0);
            return clip;
        }
    }
}
