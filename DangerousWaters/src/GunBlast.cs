/*
 * Builds cannon effects in code: the muzzle blast, its smoke, water splashes and flying wood. Each
 * effect is a fresh GameObject carrying a ParticleSystem that is configured, played and then
 * destroyed after a fixed number of seconds. Every builder first asks NewEffect for a seat from
 * one of two static counters: the air purse, shared by the Core and Extra tiers, or the water
 * purse. A builder that gets null returns quietly, and Release is the only way either counter goes
 * down. Placement goes through Weld, which parents to a muzzle transform when one is given, or
 * through Parent, which parents only to the floating-origin manager. Materials, textures and plank
 * meshes are built on first use and cached in static fields, so every effect of a kind shares
 * them.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace DangerousWaters
{
    /// <summary>
    /// The blast of a gun, built in code from particle layers.
    ///
    /// 1. <b>Flame.</b> Short and bright at the muzzle, with a brief point light.
    /// 2. <b>Sparks</b> - bright at first, then red as they cool.
    /// 3. <b>Powder grains</b> - burning grains that darken to soot.
    /// 4. <b>Jet smoke</b> - a fast white jet down the gun's line.
    /// 5. <b>Billow</b> - the long-lived cloud in front of the gun, drifting with the wind.
    /// 6. <b>Haze</b> - low over the deck, staying a long time.
    /// 7. <b>Dribble</b> - a thin trickle of smoke from the muzzle, on some shots.
    ///
    /// Splashes, grazes and splinters mark where the shot lands. Every size scales with gun
    /// size, and every effect takes a seat from a budget before it is drawn.
    /// </summary>
    internal static class GunBlast
    {
        // --- Blast directed down the gun's line.
        private const float ConeReach = 1.6f;

        /// <summary>
        /// Multiplier on every water particle's start size (crown, jet, spray and graze sheet). At
        /// power 1 a crown drop starts between 0.35 * 3 = 1.05 and 0.85 * 3 = 2.55 units.
        /// </summary>
        private const float SplashSize = 3f;

        /// <summary>
        /// Angle in degrees of the emission cone the small splinters fly in, around the ball's line
        /// of travel.
        /// </summary>
        private const float SplinterCone = 24f;

        // --- A budget and not a queue.
        //
        // Two purses, not one: one shared budget let the splashes starve the gunpowder layers.
        //
        //   _liveAir   - gunpowder, sparks, smoke, billows, splinters.
        //   _liveWater - splashes, sprays, mists, grazes.
        private static int _liveAir;
        /// <summary>
        /// Both counters rise only in NewEffect and fall only in Release, which never lets them
        /// drop below zero.
        /// </summary>
        private static int _liveWater;
        /// <summary>
        /// Time.time before which another 'water purse spent' warning is held back. NewEffect
        /// pushes it 30 s ahead each time it warns, so a long run of dropped splashes logs once
        /// every 30 seconds.
        /// </summary>
        private static float _nextWaterWarn;

        /// <summary>
        /// _glow, _smoke, _water and _wood are the shared particle materials. Each is built once by
        /// its getter and reused by every effect of that kind.
        /// </summary>
        private static Material _glow;
        private static Material _smoke;
        private static Material _water;
        /// <summary>
        /// The Tried flags make each shader search run only once. After a failed search the getter
        /// returns the cached null at once, instead of searching and logging again for every
        /// effect.
        /// </summary>
        private static bool _glowTried;
        private static bool _smokeTried;
        private static bool _waterTried;
        private static Material _wood;
        private static bool _woodTried;
        /// <summary>
        /// _chunk has no Tried flag, so ChunkMaterial repeats its search on each call for as long
        /// as it is still null.
        /// </summary>
        private static Material _chunk;

        /// <summary>
        /// How many gun effects are alive this instant, across both purses.
        /// </summary>
        public static int Live { get { return _liveAir + _liveWater; } }

        /// <summary>
        /// Read live from the config rather than frozen; 70 when the config is not loaded.
        /// </summary>
        private static int MaxLive { get { return DWConfig.EffectBudget != null ? DWConfig.EffectBudget.Value : 70; } }

        /// <summary>The splash purse: as many as the smoke purse, floored at 24.</summary>
        private static int MaxWater { get { return Mathf.Max(24, MaxLive); } }

        /// <summary>The ceiling for the extra layers, below the core budget.</summary>
        private static int ExtraCeiling { get { return Mathf.Max(4, MaxLive * 3 / 5); } }

        /// <summary>
        /// Plank meshes for the chunk and great-splinter particles, built on first request and kept
        /// in these static fields.
        /// </summary>
        private static Mesh _plank;

        private static Mesh _greatPlank;
        /// <summary>
        /// Effect quality factor from the config, clamped to 0.2..1.5 so a setting cannot zero out
        /// or balloon particle counts; 1 when the config is not loaded.
        /// </summary>
        private static float Quality
        {
            get
            {
                return DWConfig.EffectQuality != null ? Mathf.Clamp(DWConfig.EffectQuality.Value, 0.2f, 1.5f) : 1f;
            }
        }

        /// <summary>
        /// Particle count, scaled by the quality setting and never below 3.
        /// </summary>
        private static int Count(float wanted)
        {
            // Example: Count(34f) at quality 0.5 gives RoundToInt(17) = 17, while Count(10f) at
            // quality 0.2 gives 2, raised to the floor of 3. The result feeds both maxParticles
            // and burst counts, where it is cast to short.
            return Mathf.Max(3, Mathf.RoundToInt(wanted * Quality));
        }

        /// <summary>Takes a seat from the tier's purse, or returns null when it is spent.</summary>
        private static GameObject NewEffect(string name, Tier tier)
        {
            // Water seats are counted against MaxWater alone. With the default budget of 70 that
            // is max(24, 70) = 70; with a budget of 10 it is still 24.
            if (tier == Tier.Water)
            {
                if (_liveWater >= MaxWater)
                {
                    // Warns at most once per 30 seconds, but every drop still returns null.
                    if (Time.time >= _nextWaterWarn)
                    {
                        _nextWaterWarn = Time.time + 30f;
                        DWLog.Warn("  effects: water purse spent (" + _liveWater + "/" + MaxWater + ") - '" + name + "' not drawn. Raise 'Most effects at once' if this repeats.");
                    }
                    // Every builder checks for this null and returns at once. No GameObject is
                    // created and no seat is taken.
                    return null;
                }

                // The seat is counted here, before the GameObject exists.
                _liveWater = _liveWater + 1;
            }
            else
            {
                // Core layers may fill the whole air budget, but Extra layers stop at a lower
                // ceiling. When air effects pile up, sparks, grains, haze, dribble, touch-hole
                // puffs and splinters are dropped first. With the default budget of 70, Core
                // effects run up to 70 live air effects, while Extra effects stop once 42 = 70 * 3
                // / 5 of either tier are alive.
                int ceiling = tier == Tier.Core ? MaxLive : ExtraCeiling;
                if (_liveAir >= ceiling)
                {
                    // Silent on purpose: a warning per dropped layer would flood the log.
                    return null;
                }

                _liveAir = _liveAir + 1;
            }

            GameObject go = new GameObject(name);
            // The tier is stored on the DWEffectLife component, so the same tier can be handed
            // back to Release for this object.
            go.AddComponent<DWEffectLife>().tier = tier;
            return go;
        }

        /// <summary>Returns a seat to the tier's purse.</summary>
        internal static void Release(Tier tier)
        {
            // Mirrors the split in NewEffect: Water gives back a water seat, and Core and Extra
            // both give back an air seat.
            if (tier == Tier.Water)
            {
                // The zero guard keeps an extra release from pushing a counter negative, which
                // would give later effects more room than the budget allows.
                if (_liveWater > 0)
                {
                    _liveWater = _liveWater - 1;
                }
            }
            else
            {
                if (_liveAir > 0)
                {
                    _liveAir = _liveAir - 1;
                }
            }
        }

        /// <summary>Draws a single layer of the blast, by its number in the list above; 8 is a splash ahead of the muzzle.</summary>
        public static void FireLayer(int layer, Vector3 muzzle, Vector3 dir, float size, Transform deck, Transform muzzleT)
        {
            // The direction is normalised once, so every layer's offset along it is in true metres
            // whatever length the caller passed.
            dir = dir.normalized;
            // Each case calls the same builder Fire uses. Only layer 8 goes through Splash, the
            // one path here that checks the 'Gun effects' switch. Any other number draws nothing.
            switch (layer)
            {
                case 1:
                    Flame(muzzle, dir, size, muzzleT);
                    break;
                case 2:
                    Sparks(muzzle, dir, size, muzzleT);
                    break;
                case 3:
                    Granules(muzzle, dir, size, muzzleT);
                    break;
                case 4:
                    JetSmoke(muzzle, dir, size, muzzleT);
                    break;
                case 5:
                    // The billow starts ConeReach * size ahead of the muzzle: 1.6 m for a size-1
                    // gun, 0.8 m at size 0.5.
                    Billow(muzzle + dir * (ConeReach * size), dir, size, deck, muzzleT);
                    break;
                case 6:
                    Haze(muzzle, dir, size, deck);
                    break;
                case 7:
                    Dribble(muzzle, dir, size, muzzleT);
                    break;
                case 8:
                    // Splash with the default 1.8 kg shot, 12 m out along the normalised
                    // direction.
                    Splash(muzzle + dir * 12f, size);
                    break;
            }
        }

        /// <summary>The muzzle light alone: an instant and it is gone.</summary>
        public static void LightOnly(Vector3 pos, Vector3 dir, float size, Transform muzzleT)
        {
            // The light sits 1.2 * max(0.6, size) ahead of the muzzle, so even small guns place it
            // at least 0.72 m out. Weld passes on NewEffect's null when the Core budget is spent,
            // and the early return then skips the light.
            GameObject go = Weld(NewEffect("DW_MuzzleLight", Tier.Core), pos + dir.normalized * (1.2f * Mathf.Max(0.6f, size)), dir, muzzleT);
            if (go == null) return;
            Light light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.8f, 0.48f);
            // Range and intensity both scale with size but have floors. At size 0.2 the light
            // still reaches 16 * 0.5 = 8 m with intensity 7 * 0.4 = 2.8.
            light.range = 16f * Mathf.Max(0.5f, size);
            light.intensity = 7f * Mathf.Max(0.4f, size);
            // DWFlashFade is given the light's life of 0.13 s.
            go.AddComponent<DWFlashFade>().life = 0.13f;
        }

        /// <summary>
        /// Fires the full blast with no deck and no muzzle to weld to, so layers are placed under
        /// the floating-origin manager when it exists.
        /// </summary>
        public static void Fire(Vector3 muzzle, Vector3 dir, float size)
        {
            Fire(muzzle, dir, size, null, null);
        }

        /// <summary>
        /// As above, but the billow and haze are parented to the deck.
        /// </summary>
        public static void Fire(Vector3 muzzle, Vector3 dir, float size, Transform deck)
        {
            Fire(muzzle, dir, size, deck, null);
        }

        /// <summary>
        /// Builds every blast layer in turn for one shot. deck carries the billow and haze.
        /// muzzleT, when given, welds the flame, sparks, grains, jet and dribble to the muzzle so
        /// they simulate locally and ride the gun.
        /// </summary>
        public static void Fire(Vector3 muzzle, Vector3 dir, float size, Transform deck, Transform muzzleT)
        {
            // A null setting means the config is not loaded, and in that case effects are drawn.
            if (DWConfig.GunEffects != null && !DWConfig.GunEffects.Value)
            {
                DWLog.Info("  effects: SUPPRESSED - 'Gun effects' is off in the config that was loaded at startup. Editing the .cfg while the game is running has no effect; restart.");
                return;
            }

            // This check only logs. The layers below still run, and NewEffect turns each one away
            // on its own when its purse is full.
            if (_liveAir >= MaxLive)
            {
                DWLog.Warn("  effects: smoke budget spent (" + _liveAir + "/" + MaxLive + "). This gun will draw nothing.");
            }
            else
            {
                DWLog.Info("  effects: starting (smoke " + _liveAir + "/" + MaxLive + ", water " + _liveWater + "/" + MaxWater + ").");
            }

            dir = dir.normalized;
            // Order matters for the budget: earlier layers take seats first. When the air purse is
            // nearly full, the muzzle layers are the ones drawn and the longer-lived smoke is what
            // gets dropped.
            Flame(muzzle, dir, size, muzzleT);
            // Each fx line is logged after its call whether or not that layer got a seat, since
            // the builders return silently when turned away.
            DWLog.Info("    fx: flame");
            Sparks(muzzle, dir, size, muzzleT);
            DWLog.Info("    fx: sparks");
            Granules(muzzle, dir, size, muzzleT);
            DWLog.Info("    fx: grains");
            JetSmoke(muzzle, dir, size, muzzleT);
            DWLog.Info("    fx: jet");
            Billow(muzzle + dir * (ConeReach * size), dir, size, deck, muzzleT);
            DWLog.Info("    fx: billow");
            Haze(muzzle, dir, size, deck);
            DWLog.Info("    fx: haze");
            // Random.value lies in [0, 1], so about 55% of shots get a dribble.
            if (Random.value < 0.55f) Dribble(muzzle, dir, size, muzzleT);
            DWLog.Info("    fx: dribble - all layers built.");
        }

        private static void Flame(Vector3 pos, Vector3 dir, float size, Transform muzzleT)
        {
            try
            {
                // The flame starts 0.35 * max(0.6, size) ahead of the muzzle: 0.35 m at size 1,
                // and never closer than 0.21 m.
                Vector3 at = pos + dir * (0.35f * Mathf.Max(0.6f, size));
                // Weld returns null whenever NewEffect does, so the single null check below covers
                // a spent budget.
                GameObject go = Weld(NewEffect("DW_MuzzleFlame", Tier.Core), at, dir, muzzleT);
                if (go == null) return;
                ParticleSystem ps = go.AddComponent<ParticleSystem>();
                // A freshly added ParticleSystem may already be playing, and Unity will not change
                // duration while it plays. It is therefore stopped and cleared before being
                // configured.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

                ParticleSystem.MainModule main = ps.main;
                main.duration = 0.25f;
                main.loop = false;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.07f, 0.2f);
                // Speeds scale with size, 24..42 m/s at size 1, and the Stretch renderer below
                // turns them into streaks.
                main.startSpeed = new ParticleSystem.MinMaxCurve(24f * size, 42f * size);
                main.startSize = new ParticleSystem.MinMaxCurve(0.28f * size, 0.7f * size);
                main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                // Local simulation when welded, so the flame moves with a recoiling or swinging
                // gun instead of being left behind in world space.
                main.simulationSpace = LocalIfWelded(muzzleT);
                // The cap must hold both bursts. At size 1 and quality 1 they total 34 + 18 = 52,
                // well under Count(120f) = 120.
                main.maxParticles = Count(120f);

                ParticleSystem.EmissionModule emission = ps.emission;
                emission.rateOverTime = 0f;
                // Two bursts 0.04 s apart give a double flare. The Burst constructor takes a short
                // count, hence the casts.
                emission.SetBursts(new ParticleSystem.Burst[]
                {
                    new ParticleSystem.Burst(0f, (short)Count(Mathf.Max(14f, 34f * size))),
                    new ParticleSystem.Burst(0.04f, (short)Count(Mathf.Max(8f, 18f * size)))
                });

                ParticleSystem.ShapeModule shape = ps.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Cone;
                shape.angle = 24f;
                shape.radius = 0.04f;

                ParticleSystem.SizeOverLifetimeModule sol = ps.sizeOverLifetime;
                sol.enabled = true;
                // Particles grow from half their start size to 2.6 times it, so the flash swells
                // as it fades.
                sol.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.5f), new Keyframe(0.55f, 1.9f), new Keyframe(1f, 2.6f)));

                ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
                col.enabled = true;
                Gradient grad = new Gradient();
                // Colour runs from near-white through orange to dark red. Alpha stays high until
                // past halfway, then drops to zero at death.
                grad.SetKeys(
                    new GradientColorKey[]
                    {
                        new GradientColorKey(new Color(1f, 0.96f, 0.78f), 0f),
                        new GradientColorKey(new Color(1f, 0.66f, 0.18f), 0.4f),
                        new GradientColorKey(new Color(0.8f, 0.26f, 0.04f), 1f)
                    },
                    new GradientAlphaKey[]
                    {
                        new GradientAlphaKey(1f, 0f),
                        new GradientAlphaKey(0.85f, 0.55f),
                        new GradientAlphaKey(0f, 1f)
                    });
                col.color = new ParticleSystem.MinMaxGradient(grad);

                ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
                renderer.sharedMaterial = GlowMaterial();
                // Stretch draws each particle as a streak along its velocity. velocityScale
                // lengthens it with speed, and lengthScale sets its base length.
                renderer.renderMode = ParticleSystemRenderMode.Stretch;
                renderer.velocityScale = 0.04f;
                renderer.lengthScale = 1.4f;

                ps.Play();
                // Destroyed after 1.5 s, well past the second burst at 0.04 s plus the longest 0.2
                // s lifetime.
                Object.Destroy(go, 1.5f);
                // The muzzle light is a separate Core effect. It needs its own seat and can be
                // dropped even after the flame was drawn.
                LightOnly(pos, dir, size, muzzleT);
            }
            catch (System.Exception ex)
            {
                // Any failure while building is logged with the layer's name and swallowed, so one
                // bad layer does not stop Fire from building the rest.
                DWLog.Warn("Flame: " + ex.Message);
            }
        }

        private static void Sparks(Vector3 pos, Vector3 dir, float size, Transform muzzleT)
        {
            try
            {
                // Sparks start 0.2 * max(0.6, size) ahead of the muzzle, behind the flame's start
                // point.
                Vector3 at = pos + dir * (0.2f * Mathf.Max(0.6f, size));
                // Sparks are Extra, so they are among the first layers lost when the air budget is
                // crowded.
                GameObject go = Weld(NewEffect("DW_MuzzleSparks", Tier.Extra), at, dir, muzzleT);
                if (go == null) return;
                ParticleSystem ps = go.AddComponent<ParticleSystem>();
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

                ParticleSystem.MainModule main = ps.main;
                main.duration = 0.3f;
                main.loop = false;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.95f);
                // Launch speeds of 34..64 m/s are reined in towards 40 m/s by the velocity limit
                // below, trimming the fastest sparks.
                main.startSpeed = new ParticleSystem.MinMaxCurve(34f * size, 64f * size);
                main.startSize = new ParticleSystem.MinMaxCurve(0.045f, 0.13f);
                // A light gravity lets spent sparks sag a little over their life of up to 0.95 s.
                main.gravityModifier = 0.05f;
                main.simulationSpace = LocalIfWelded(muzzleT);
                main.maxParticles = Count(220f);

                ParticleSystem.EmissionModule emission = ps.emission;
                emission.rateOverTime = 0f;
                // One burst of max(20, 80 * size): 80 at size 1, and 20 for guns of size 0.25 or
                // smaller, before quality scaling.
                emission.SetBursts(new ParticleSystem.Burst[]
                {
                    new ParticleSystem.Burst(0f, (short)Count(Mathf.Max(20f, 80f * size)))
                });

                ParticleSystem.ShapeModule shape = ps.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Cone;
                shape.angle = 17f;
                shape.radius = 0.05f;

                ParticleSystem.LimitVelocityOverLifetimeModule limit = ps.limitVelocityOverLifetime;
                limit.enabled = true;
                // Speed above 40 is reduced towards the limit by the dampen fraction each frame,
                // so the limit bites gradually rather than at once.
                limit.limit = 40f;
                limit.dampen = 0.03f;

                ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
                col.enabled = true;
                Gradient grad = new Gradient();
                // Colour cools from white-yellow to dark red over life, and alpha stays full for
                // the first 55% of it.
                grad.SetKeys(
                    new GradientColorKey[]
                    {
                        new GradientColorKey(new Color(1f, 0.98f, 0.86f), 0f),
                        new GradientColorKey(new Color(1f, 0.8f, 0.35f), 0.3f),
                        new GradientColorKey(new Color(1f, 0.48f, 0.1f), 0.7f),
                        new GradientColorKey(new Color(0.7f, 0.16f, 0.02f), 1f)
                    },
                    new GradientAlphaKey[]
                    {
                        new GradientAlphaKey(1f, 0f),
                        new GradientAlphaKey(1f, 0.55f),
                        new GradientAlphaKey(0.85f, 0.8f),
                        new GradientAlphaKey(0f, 1f)
                    });
                col.color = new ParticleSystem.MinMaxGradient(grad);

                ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
                renderer.sharedMaterial = GlowMaterial();
                renderer.renderMode = ParticleSystemRenderMode.Stretch;
                renderer.velocityScale = 0.06f;
                renderer.lengthScale = 2.6f;

                ps.Play();
                // 3.5 s covers the 0.3 s duration plus the 0.95 s longest lifetime, with margin.
                Object.Destroy(go, 3.5f);
            }
            catch (System.Exception ex)
            {
                DWLog.Warn("Sparks: " + ex.Message);
            }
        }

        private static void Granules(Vector3 pos, Vector3 dir, float size, Transform muzzleT)
        {
            try
            {
                // Grains start 0.25 * max(0.6, size) ahead, between the sparks and the flame.
                Vector3 at = pos + dir * (0.25f * Mathf.Max(0.6f, size));
                GameObject go = Weld(NewEffect("DW_PowderGrains", Tier.Extra), at, dir, muzzleT);
                if (go == null) return;
                ParticleSystem ps = go.AddComponent<ParticleSystem>();
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

                ParticleSystem.MainModule main = ps.main;
                main.duration = 0.25f;
                main.loop = false;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.3f, 0.95f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(26f * size, 52f * size);
                main.startSize = new ParticleSystem.MinMaxCurve(0.02f, 0.055f);
                // Grains feel more gravity than sparks (0.15 against 0.05), so they drop as they
                // burn out.
                main.gravityModifier = 0.15f;
                main.simulationSpace = LocalIfWelded(muzzleT);
                main.maxParticles = Count(180f);

                ParticleSystem.EmissionModule emission = ps.emission;
                emission.rateOverTime = 0f;
                // max(20, 70 * size) grains in one burst: 70 at size 1.
                emission.SetBursts(new ParticleSystem.Burst[]
                {
                    new ParticleSystem.Burst(0f, (short)Count(Mathf.Max(20f, 70f * size)))
                });

                ParticleSystem.ShapeModule shape = ps.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Cone;
                shape.angle = 16f;
                shape.radius = 0.05f;

                ParticleSystem.LimitVelocityOverLifetimeModule limit = ps.limitVelocityOverLifetime;
                limit.enabled = true;
                limit.limit = 36f;
                limit.dampen = 0.03f;

                ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
                col.enabled = true;
                Gradient grad = new Gradient();
                // Colours go from glowing orange to near-black soot. The grains use the smoke
                // material, so they are alpha blended rather than additive like the flame and
                // sparks.
                grad.SetKeys(
                    new GradientColorKey[]
                    {
                        new GradientColorKey(new Color(0.95f, 0.62f, 0.22f), 0f),
                        new GradientColorKey(new Color(0.45f, 0.3f, 0.18f), 0.35f),
                        new GradientColorKey(new Color(0.16f, 0.14f, 0.12f), 1f)
                    },
                    new GradientAlphaKey[]
                    {
                        new GradientAlphaKey(1f, 0f),
                        new GradientAlphaKey(0.8f, 0.5f),
                        new GradientAlphaKey(0f, 1f)
                    });
                col.color = new ParticleSystem.MinMaxGradient(grad);

                ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
                renderer.sharedMaterial = SmokeMaterial();
                renderer.renderMode = ParticleSystemRenderMode.Stretch;
                renderer.velocityScale = 0.04f;
                renderer.lengthScale = 1.2f;

                ps.Play();
                Object.Destroy(go, 3f);
            }
            catch (System.Exception ex)
            {
                DWLog.Warn("Granules: " + ex.Message);
            }
        }

        private static void JetSmoke(Vector3 pos, Vector3 dir, float size, Transform muzzleT)
        {
            try
            {
                // The jet starts furthest out of the welded layers, 0.45 * max(0.6, size) ahead of
                // the muzzle.
                Vector3 at = pos + dir * (0.45f * Mathf.Max(0.6f, size));
                GameObject go = Weld(NewEffect("DW_JetSmoke", Tier.Core), at, dir, muzzleT);
                if (go == null) return;
                ParticleSystem ps = go.AddComponent<ParticleSystem>();
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

                ParticleSystem.MainModule main = ps.main;
                main.duration = 0.3f;
                main.loop = false;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.4f, 1f);
                // 13..23 m/s at size 1, slower than the flame, so the smoke trails behind it.
                main.startSpeed = new ParticleSystem.MinMaxCurve(13f * size, 23f * size);
                main.startSize = new ParticleSystem.MinMaxCurve(0.4f * size, 0.85f * size);
                main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                main.simulationSpace = LocalIfWelded(muzzleT);
                main.maxParticles = Count(260f);

                ParticleSystem.EmissionModule emission = ps.emission;
                emission.rateOverTime = 0f;
                // Two bursts 0.05 s apart: 110 then 60 at size 1, 170 in all, inside the cap of
                // 260.
                emission.SetBursts(new ParticleSystem.Burst[]
                {
                    new ParticleSystem.Burst(0f, (short)Count(Mathf.Max(45f, 110f * size))),
                    new ParticleSystem.Burst(0.05f, (short)Count(Mathf.Max(24f, 60f * size)))
                });

                ParticleSystem.ShapeModule shape = ps.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Cone;
                shape.angle = 18f;
                shape.radius = 0.05f;

                ParticleSystem.SizeOverLifetimeModule sol = ps.sizeOverLifetime;
                sol.enabled = true;
                // Each puff grows from 0.6 to 2.3 times its start size, widening the jet as it
                // slows.
                sol.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.6f), new Keyframe(1f, 2.3f)));

                ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
                col.enabled = true;
                Gradient grad = new Gradient();
                // Warm at birth, then white fading to grey; alpha holds full until 45% of life.
                grad.SetKeys(
                    new GradientColorKey[]
                    {
                        new GradientColorKey(new Color(1f, 0.9f, 0.7f), 0f),
                        new GradientColorKey(new Color(0.97f, 0.96f, 0.94f), 0.35f),
                        new GradientColorKey(new Color(0.9f, 0.9f, 0.9f), 1f)
                    },
                    new GradientAlphaKey[]
                    {
                        new GradientAlphaKey(1f, 0f),
                        new GradientAlphaKey(1f, 0.45f),
                        new GradientAlphaKey(0f, 1f)
                    });
                col.color = new ParticleSystem.MinMaxGradient(grad);

                ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
                renderer.sharedMaterial = SmokeMaterial();
                renderer.renderMode = ParticleSystemRenderMode.Stretch;
                renderer.velocityScale = 0.05f;
                renderer.lengthScale = 1.5f;

                ps.Play();
                Object.Destroy(go, 4f);
            }
            catch (System.Exception ex)
            {
                DWLog.Warn("JetSmoke: " + ex.Message);
            }
        }

        private static void Billow(Vector3 pos, Vector3 dir, float size, Transform deck, Transform muzzleT)
        {
            try
            {
                // The billow is not welded. It is parented to the deck, or else the
                // floating-origin manager, so it travels with the ship but does not swing with the
                // gun.
                GameObject go = NewEffect("DW_Billow", Tier.Core);
                if (go == null) return;
                go.transform.position = pos;
                // Pointing the object along dir aims the emission cone down the gun's line.
                go.transform.rotation = Quaternion.LookRotation(dir, Vector3.up);
                if (deck != null)
                {
                    // SetParent with worldPositionStays set to true keeps the placement just made.
                    go.transform.SetParent(deck, true);
                }
                else if (FloatingOriginManager.instance != null)
                {
                    go.transform.SetParent(FloatingOriginManager.instance.transform, true);
                }

                ParticleSystem ps = go.AddComponent<ParticleSystem>();
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

                ParticleSystem.MainModule main = ps.main;
                main.duration = 0.5f;
                main.loop = false;
                // Lifetimes of 5..9 s make this the long-lived cloud. The object is destroyed at
                // 11 s, after the last burst at 0.38 s plus the 9 s longest life.
                main.startLifetime = new ParticleSystem.MinMaxCurve(5f, 9f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(7f * size, 15f * size);
                main.startSize = new ParticleSystem.MinMaxCurve(1.8f * size, 3.6f * size);
                main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                main.gravityModifier = 0f;
                // With a deck parent, local space keeps the cloud with the ship, while the
                // world-space force from Drift still pushes it with the wind.
                main.simulationSpace = ParticleSystemSimulationSpace.Local;
                main.maxParticles = Count(178f);

                ParticleSystem.EmissionModule emission = ps.emission;
                emission.rateOverTime = 0f;
                // Four shrinking bursts over 0.38 s let the cloud keep rolling out after the blast
                // instead of appearing at once. At size 1 they hold 65, 52, 38 and 24 particles
                // before quality scaling.
                emission.SetBursts(new ParticleSystem.Burst[]
                {
                    new ParticleSystem.Burst(0f, (short)Count(Mathf.Max(33f, 65f * size))),
                    new ParticleSystem.Burst(0.08f, (short)Count(Mathf.Max(26f, 52f * size))),
                    new ParticleSystem.Burst(0.2f, (short)Count(Mathf.Max(19f, 38f * size))),
                    new ParticleSystem.Burst(0.38f, (short)Count(Mathf.Max(12f, 24f * size)))
                });

                ParticleSystem.ShapeModule shape = ps.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Cone;
                shape.angle = 16f;
                shape.radius = 0.15f;

                ParticleSystem.LimitVelocityOverLifetimeModule limit = ps.limitVelocityOverLifetime;
                limit.enabled = true;
                // A speed limit of 2.5 makes the 7..15 m/s launch slow hard, so the cloud piles up
                // a few metres ahead instead of flying off.
                limit.limit = 2.5f;
                limit.dampen = 0.06f;

                ParticleSystem.SizeOverLifetimeModule sol = ps.sizeOverLifetime;
                sol.enabled = true;
                // Puffs swell to 3.1 times their start size, so the cloud keeps thickening as it
                // ages.
                sol.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.5f), new Keyframe(0.45f, 1.6f), new Keyframe(1f, 3.1f)));

                ParticleSystem.NoiseModule noise = ps.noise;
                noise.enabled = true;
                // Noise strength grows with gun size, so bigger clouds churn more.
                noise.strength = 1f * size;
                noise.frequency = 0.3f;
                noise.scrollSpeed = 0.3f;
                noise.damping = true;

                ParticleSystem.RotationOverLifetimeModule rot = ps.rotationOverLifetime;
                rot.enabled = true;
                // A slow random spin of up to half a radian per second either way breaks up the
                // repeated puff texture.
                rot.z = new ParticleSystem.MinMaxCurve(-0.5f, 0.5f);

                ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
                col.enabled = true;
                Gradient grad = new Gradient();
                // Alpha starts at 0 and reaches near full by 14% of life, so the cloud fades in
                // behind the jet instead of popping. The first colour key gives a fire-lit tint at
                // birth.
                grad.SetKeys(
                    new GradientColorKey[]
                    {
                        new GradientColorKey(new Color(1f, 0.62f, 0.28f), 0f),
                        new GradientColorKey(new Color(0.96f, 0.94f, 0.9f), 0.12f),
                        new GradientColorKey(new Color(0.86f, 0.86f, 0.86f), 0.55f),
                        new GradientColorKey(new Color(0.72f, 0.74f, 0.76f), 1f)
                    },
                    new GradientAlphaKey[]
                    {
                        new GradientAlphaKey(0f, 0f),
                        new GradientAlphaKey(0.97f, 0.14f),
                        new GradientAlphaKey(0.84f, 0.55f),
                        new GradientAlphaKey(0f, 1f)
                    });
                col.color = new ParticleSystem.MinMaxGradient(grad);

                // Sinking drift with the full share: the push is 0.3 of the game's wind, plus a
                // steady downward pull of 0.55.
                Drift(ps, true, 1f, 0f);
                go.GetComponent<ParticleSystemRenderer>().sharedMaterial = SmokeMaterial();

                ps.Play();
                Object.Destroy(go, 11f);
            }
            catch (System.Exception ex)
            {
                DWLog.Warn("Billow: " + ex.Message);
            }
        }

        private static void Haze(Vector3 pos, Vector3 dir, float size, Transform deck)
        {
            try
            {
                // Haze is Extra and, like the billow, is parented to the deck rather than welded.
                GameObject go = NewEffect("DW_PowderHaze", Tier.Extra);
                if (go == null) return;
                // It sits half a metre along the line of fire and 1.8 m below the muzzle. The
                // identity rotation keeps its box flat in world space.
                go.transform.position = pos + dir * 0.5f - Vector3.up * 1.8f;
                go.transform.rotation = Quaternion.identity;
                if (deck != null)
                {
                    go.transform.SetParent(deck, true);
                }
                else if (FloatingOriginManager.instance != null)
                {
                    go.transform.SetParent(FloatingOriginManager.instance.transform, true);
                }

                ParticleSystem ps = go.AddComponent<ParticleSystem>();
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

                ParticleSystem.MainModule main = ps.main;
                main.duration = 4f;
                main.loop = false;
                // A start delay of 1.3..2 s holds the haze back until after the blast; it then
                // emits for its 4 s duration.
                main.startDelay = new ParticleSystem.MinMaxCurve(1.3f, 2f);
                main.startLifetime = new ParticleSystem.MinMaxCurve(11f, 18f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.35f);
                // Puffs are large, 4.55..8.45 at size 1, so few are needed to cover the deck.
                main.startSize = new ParticleSystem.MinMaxCurve(4.55f * size, 8.45f * size);
                main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                main.gravityModifier = 0f;
                main.simulationSpace = ParticleSystemSimulationSpace.Local;

                // Small guns leave a much thinner haze.
                float share = size >= 0.95f ? 1f : 0.35f;
                // Example: size 0.8 gives share 0.35 and a cap of Count(RoundToInt(29.75)) = 30,
                // while size 1 gives 85.
                main.maxParticles = Count(Mathf.RoundToInt(85f * share));

                ParticleSystem.EmissionModule emission = ps.emission;
                // At share 1 this is 16 per second over 4 s, about 64 puffs, inside the cap of 85.
                emission.rateOverTime = 16f * share;

                ParticleSystem.ShapeModule shape = ps.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Box;
                // A flat box 10.4 square at size 1 and only 0.4 tall spreads the haze low over the
                // deck.
                shape.scale = new Vector3(10.4f * size, 0.4f, 10.4f * size);

                ParticleSystem.SizeOverLifetimeModule sol = ps.sizeOverLifetime;
                sol.enabled = true;
                sol.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.9f), new Keyframe(0.5f, 1.4f), new Keyframe(1f, 2f)));

                ParticleSystem.RotationOverLifetimeModule rot = ps.rotationOverLifetime;
                rot.enabled = true;
                rot.z = new ParticleSystem.MinMaxCurve(-0.12f, 0.12f);

                ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
                col.enabled = true;
                Gradient grad = new Gradient();
                // Alpha peaks at 0.22 scaled by 0.25 + 0.75 * share: 0.22 for big guns and about
                // 0.113 for small ones. It then fades to zero at death.
                grad.SetKeys(
                    new GradientColorKey[]
                    {
                        new GradientColorKey(new Color(0.94f, 0.94f, 0.93f), 0f),
                        new GradientColorKey(new Color(0.88f, 0.88f, 0.89f), 1f)
                    },
                    new GradientAlphaKey[]
                    {
                        new GradientAlphaKey(0f, 0f),
                        new GradientAlphaKey(0.22f * (0.25f + 0.75f * share), 0.2f),
                        new GradientAlphaKey(0.17f * (0.25f + 0.75f * share), 0.6f),
                        new GradientAlphaKey(0f, 1f)
                    });
                col.color = new ParticleSystem.MinMaxGradient(grad);

                // A light drift that does not sink: a 0.2 share gives 0.06 of the game's wind.
                Drift(ps, false, 0.2f, 0f);
                go.GetComponent<ParticleSystemRenderer>().sharedMaterial = SmokeMaterial();

                ps.Play();
                // 24 s covers the 2 s longest delay, 4 s of emission and the 18 s longest
                // lifetime.
                Object.Destroy(go, 24f);
            }
            catch (System.Exception ex)
            {
                DWLog.Warn("Haze: " + ex.Message);
            }
        }

        private static void Dribble(Vector3 pos, Vector3 dir, float size, Transform muzzleT)
        {
            try
            {
                // Dribble is welded at the muzzle point itself, with no forward offset.
                GameObject go = Weld(NewEffect("DW_DribbleSmoke", Tier.Extra), pos, dir, muzzleT);
                if (go == null) return;
                ParticleSystem ps = go.AddComponent<ParticleSystem>();
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

                // The random duration is kept in a local so the destroy delay below can follow it.
                float duration = Random.Range(1f, 2.2f);
                ParticleSystem.MainModule main = ps.main;
                main.duration = duration;
                main.loop = false;
                // The trickle starts 0.2..0.7 s after the shot, once the blast has cleared.
                main.startDelay = new ParticleSystem.MinMaxCurve(Random.Range(0.2f, 0.7f));
                main.startLifetime = new ParticleSystem.MinMaxCurve(1.1f, 2.4f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(0.6f, 2f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.06f * size, 0.16f * size);
                main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                // Negative gravity lifts the thin smoke gently.
                main.gravityModifier = -0.04f;
                main.simulationSpace = LocalIfWelded(muzzleT);
                main.maxParticles = Count(40f);

                ParticleSystem.EmissionModule emission = ps.emission;
                // 12..18 per second for at most 2.2 s with 1.1..2.4 s lifetimes stays within the
                // Count(40f) cap at quality 1: 18 * 2.2 = 39.6.
                emission.rateOverTime = Random.Range(12f, 18f);

                ParticleSystem.ShapeModule shape = ps.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Cone;
                shape.angle = Random.Range(3f, 6f);
                shape.radius = 0.035f;

                ParticleSystem.SizeOverLifetimeModule sol = ps.sizeOverLifetime;
                sol.enabled = true;
                sol.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.6f), new Keyframe(1f, 1.8f)));

                // A peak alpha of 0.24..0.4 keeps the trickle faint.
                Whiten(ps, Random.Range(0.24f, 0.4f));
                // A 0.8 share gives 0.24 of the game's wind, with only the small -0.05 downward
                // pull.
                Drift(ps, false, 0.8f, 0f);
                go.GetComponent<ParticleSystemRenderer>().sharedMaterial = SmokeMaterial();

                ps.Play();
                // Destroyed 4 s after emission would end, which covers the 0.7 s longest delay
                // plus the 2.4 s longest lifetime.
                Object.Destroy(go, duration + 4f);
            }
            catch (System.Exception ex)
            {
                DWLog.Warn("Dribble: " + ex.Message);
            }
        }

        /// <summary>The priming flash's puff of smoke, rising from the touch hole.</summary>
        public static void Touchhole(Vector3 pos, float size, Transform deck)
        {
            // Touchhole checks the 'Gun effects' switch itself, since it is not reached through
            // Fire.
            if (DWConfig.GunEffects != null && !DWConfig.GunEffects.Value) return;
            try
            {
                GameObject go = NewEffect("DW_Touchhole", Tier.Extra);
                if (go == null) return;
                go.transform.position = pos;
                // LookRotation(up, forward) turns the object so its forward axis, which is the
                // cone's axis, points straight up.
                go.transform.rotation = Quaternion.LookRotation(Vector3.up, Vector3.forward);
                if (deck != null)
                {
                    go.transform.SetParent(deck, true);
                }
                else if (FloatingOriginManager.instance != null)
                {
                    go.transform.SetParent(FloatingOriginManager.instance.transform, true);
                }

                ParticleSystem ps = go.AddComponent<ParticleSystem>();
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

                ParticleSystem.MainModule main = ps.main;
                main.duration = 0.9f;
                main.loop = false;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.9f);
                // These speeds are not scaled by gun size; only the puff sizes are.
                main.startSpeed = new ParticleSystem.MinMaxCurve(7f, 13f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.07f * size, 0.17f * size);
                main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                main.gravityModifier = -0.03f;
                main.simulationSpace = ParticleSystemSimulationSpace.Local;
                main.maxParticles = Count(45f);

                ParticleSystem.EmissionModule emission = ps.emission;
                // Continuous emission over the 0.9 s duration gives a short stream rather than a
                // single pop.
                emission.rateOverTime = 55f;

                ParticleSystem.ShapeModule shape = ps.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Cone;
                shape.angle = 6f;
                shape.radius = 0.015f;

                ParticleSystem.SizeOverLifetimeModule sol = ps.sizeOverLifetime;
                sol.enabled = true;
                sol.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.5f), new Keyframe(1f, 2.6f)));

                Whiten(ps, 0.5f);
                go.GetComponent<ParticleSystemRenderer>().sharedMaterial = SmokeMaterial();

                ps.Play();
                Object.Destroy(go, 3.5f);
            }
            catch (System.Exception ex)
            {
                DWLog.Warn("Touchhole: " + ex.Message);
            }
        }

        /// <summary>A small crown on the water, for something light dropping in.</summary>
        public static void Dimple(Vector3 pos)
        {
            if (DWConfig.GunEffects != null && !DWConfig.GunEffects.Value) return;
            // Dimple goes straight to Crown and skips the clamp in Plume, so its 0.22 power is
            // used as is. That gives drop sizes of about 0.23..0.56 and Count(12.1) = 12 drops.
            Crown(pos, 0.22f);
        }

        /// <summary>Where a round ball has pitched, at the standard 1.8 kg shot weight.</summary>
        public static void Splash(Vector3 pos, float gunSize)
        {
            Splash(pos, gunSize, 1.8f);
        }

        /// <summary>
        /// Where a round ball has pitched into the sea. Small guns raise a scatter of small
        /// spouts, heavy shot a big plume and a mist, everything else a middling plume.
        /// </summary>
        public static void Splash(Vector3 pos, float gunSize, float shotKg)
        {
            // Suppressed only when the config is loaded and the switch is off; a missing config
            // still draws the splash.
            if (DWConfig.GunEffects != null && !DWConfig.GunEffects.Value)
            {
                DWLog.Info("  splash: suppressed, 'Gun effects' is off.");
                return;
            }

            // For small guns, Random.Range on ints excludes the upper bound, so n is 5, 6 or 7
            // spouts.
            if (gunSize < 0.75f)
            {
                int n = Random.Range(5, 8);
                for (int i = 0; i < n; i++)
                {
                    // Keep every spout inside a patch a few metres across.
                    Vector2 r = Random.insideUnitCircle * 3.2f;
                    // Each spout is a Plume at power 0.3..0.5 and takes three water seats (crown,
                    // jet and spray), so one small-gun splash can use up to 21.
                    Plume(pos + new Vector3(r.x, 0f, r.y), Random.Range(0.3f, 0.5f));
                }
                return;
            }
            if (IsHeavyShot(shotKg))
            {
                // Heavy shot reuses ConeReach, 1.6, as the plume's power, giving a jet speed of
                // 11.5 * sqrt(1.6), about 14.5 m/s.
                Plume(pos, ConeReach);
                // A sheet of thrown-up sea settles over the water again.
                Mist(pos, ConeReach);
            }
            else
            {
                // A middling plume: speed 11.5 * sqrt(0.62), about 9.1 m/s.
                Plume(pos, 0.62f);
            }
        }

        /// <summary>
        /// The single threshold for heavy shot, shared by Splash, Splinters and SplashGraze;
        /// exactly 3 kg counts as heavy.
        /// </summary>
        public static bool IsHeavyShot(float shotKg)
        {
            return shotKg >= 3f;
        }

        /// <summary>
        /// Wood thrown from a hit: splinters down the ball's line, plank chunks, sometimes great
        /// splinters or a plank sprung outward, and a puff of dust. Rigging hits (bar the masts)
        /// get only the splinters and the dust.
        /// </summary>
        public static void Splinters(Vector3 entry, Vector3 travel, float shotKg, Transform struck = null)
        {
            if (DWConfig.GunEffects != null && !DWConfig.GunEffects.Value) return;
            try
            {
                // A near-zero travel vector has no usable direction, so forward is used instead.
                Vector3 dir = travel.sqrMagnitude > 0.001f ? travel.normalized : Vector3.forward;
                bool heavy = IsHeavyShot(shotKg);
                // Heavy shot scales speeds and the largest sizes by 1.6.
                float scale = heavy ? 1.6f : 1f;
                bool woodHit = true;
                // With no struck transform the hit is treated as wood.
                if (struck != null)
                {
                    // Lower-casing first means 'Mast_' and 'MAST_' also count as masts.
                    string struckName = struck.name.ToLowerInvariant();
                    // Rigging hits lose the wood layers unless the name starts with mast_, so
                    // masts still throw chunks.
                    woodHit = !DWNerveScan.IsRigging(struckName) || struckName.StartsWith("mast_");
                }

                // Splinters start 0.3 m past the entry point along the ball's line. They are
                // parented only to the floating-origin manager, so they fly free of the ship.
                GameObject go = Parent(NewEffect("DW_Splinters", Tier.Extra), entry + dir * 0.3f, dir);
                if (go == null) return;
                ParticleSystem ps = go.AddComponent<ParticleSystem>();
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

                ParticleSystem.MainModule main = ps.main;
                main.duration = 0.2f;
                main.loop = false;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.7f, 1.8f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(8f * scale, 24f * scale);
                // Sizes run from fine slivers at 0.025 up to 0.22 * scale, which is 0.352 for
                // heavy shot.
                main.startSize = new ParticleSystem.MinMaxCurve(0.025f, 0.22f * scale);
                main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.62f, 0.46f, 0.28f), new Color(0.85f, 0.72f, 0.5f));
                // Full gravity makes the splinters arc over and fall.
                main.gravityModifier = 1f;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.maxParticles = Count(240f);

                ParticleSystem.EmissionModule emission = ps.emission;
                emission.rateOverTime = 0f;
                // Heavy shot throws 105 + 38 and light shot 60 + 18 before quality scaling, all
                // inside the cap of 240.
                emission.SetBursts(new ParticleSystem.Burst[]
                {
                    new ParticleSystem.Burst(0f, (short)Count(heavy ? 105 : 60)),
                    new ParticleSystem.Burst(0.05f, (short)Count(heavy ? 38 : 18))
                });

                ParticleSystem.ShapeModule shape = ps.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Cone;
                shape.angle = SplinterCone;
                shape.radius = 0.15f;

                ParticleSystem.RotationOverLifetimeModule rot = ps.rotationOverLifetime;
                rot.enabled = true;
                // A fast spin of up to 12 radians per second makes the splinters tumble.
                rot.z = new ParticleSystem.MinMaxCurve(-12f, 12f);

                ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
                col.enabled = true;
                Gradient grad = new Gradient();
                // The white gradient keeps the start colour's tint and only fades alpha over the
                // last 30% of life.
                grad.SetKeys(
                    new GradientColorKey[]
                    {
                        new GradientColorKey(Color.white, 0f),
                        new GradientColorKey(Color.white, 1f)
                    },
                    new GradientAlphaKey[]
                    {
                        new GradientAlphaKey(1f, 0f),
                        new GradientAlphaKey(1f, 0.7f),
                        new GradientAlphaKey(0f, 1f)
                    });
                col.color = new ParticleSystem.MinMaxGradient(grad);

                ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
                renderer.sharedMaterial = WoodMaterial();
                renderer.renderMode = ParticleSystemRenderMode.Stretch;
                // A large lengthScale stretches each particle into a thin splinter along its
                // velocity.
                renderer.lengthScale = 4f;
                renderer.velocityScale = 0.04f;

                ps.Play();
                Object.Destroy(go, 3f);

                // Chunks, great splinters and sprung planks are all skipped for rigging hits; the
                // dust still comes.
                if (woodHit)
                {
                    // Chunks start at the entry point itself and spray in a wide 70-degree cone.
                    GameObject chunks = Parent(NewEffect("DW_SplinterChunks", Tier.Extra), entry, dir);
                    if (chunks != null)
                    {
                        ParticleSystem cps = chunks.AddComponent<ParticleSystem>();
                        cps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

                        ParticleSystem.MainModule cmain = cps.main;
                        cmain.duration = 0.2f;
                        cmain.loop = false;
                        cmain.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 2.6f);
                        cmain.startSpeed = new ParticleSystem.MinMaxCurve(5f * scale, 15f * scale);
                        cmain.startSize = new ParticleSystem.MinMaxCurve(0.09f, 0.315f * scale);
                        // A 3D start rotation with random angles on each axis gives every mesh
                        // chunk its own tumble.
                        cmain.startRotation3D = true;
                        cmain.startRotationX = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                        cmain.startRotationY = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                        cmain.startRotationZ = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                        cmain.startColor = new ParticleSystem.MinMaxGradient(new Color(0.7f, 0.54f, 0.34f), new Color(0.88f, 0.76f, 0.54f));
                        cmain.gravityModifier = 1f;
                        cmain.simulationSpace = ParticleSystemSimulationSpace.World;
                        cmain.maxParticles = Count(36f);

                        ParticleSystem.EmissionModule cemission = cps.emission;
                        cemission.rateOverTime = 0f;
                        // 8 + 3 chunks for light shot and 15 + 6 for heavy, before quality
                        // scaling.
                        cemission.SetBursts(new ParticleSystem.Burst[]
                        {
                            new ParticleSystem.Burst(0f, (short)Count(heavy ? 15 : 8)),
                            new ParticleSystem.Burst(0.06f, (short)Count(heavy ? 6 : 3))
                        });

                        ParticleSystem.ShapeModule cshape = cps.shape;
                        cshape.enabled = true;
                        cshape.shapeType = ParticleSystemShapeType.Cone;
                        cshape.angle = 70f;
                        cshape.radius = 0.2f;

                        ParticleSystem.RotationOverLifetimeModule crot = cps.rotationOverLifetime;
                        crot.enabled = true;
                        crot.separateAxes = true;
                        crot.x = new ParticleSystem.MinMaxCurve(-16f, 16f);
                        crot.y = new ParticleSystem.MinMaxCurve(-16f, 16f);
                        crot.z = new ParticleSystem.MinMaxCurve(-16f, 16f);

                        ParticleSystemRenderer crenderer = chunks.GetComponent<ParticleSystemRenderer>();
                        // Mesh mode draws each particle as the plank mesh, scaled by its start
                        // size.
                        crenderer.renderMode = ParticleSystemRenderMode.Mesh;
                        crenderer.mesh = PlankMesh();
                        // World alignment lets the 3D rotation turn the mesh freely instead of
                        // facing the camera.
                        crenderer.alignment = ParticleSystemRenderSpace.World;
                        crenderer.sharedMaterial = ChunkMaterial();
                        crenderer.shadowCastingMode = ShadowCastingMode.Off;
                        crenderer.receiveShadows = false;

                        cps.Play();
                        Object.Destroy(chunks, 4f);
                    }
                }

                if (woodHit)
                {
                    // Heavy shot throws 2 or 1 great splinters with even odds. Light shot throws 1
                    // with a 45% chance, otherwise none, and then no object is made.
                    int great = heavy ? (Random.value < 0.5f ? 2 : 1) : (Random.value < 0.45f ? 1 : 0);
                    // A seat is taken only when there is at least one great splinter to throw.
                    GameObject greatGo = great > 0 ? Parent(NewEffect("DW_GreatSplinter", Tier.Extra), entry, dir) : null;
                    if (greatGo != null)
                    {
                        ParticleSystem gps = greatGo.AddComponent<ParticleSystem>();
                        gps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

                        ParticleSystem.MainModule gmain = gps.main;
                        gmain.duration = 0.1f;
                        gmain.loop = false;
                        gmain.startLifetime = new ParticleSystem.MinMaxCurve(2.2f, 3.2f);
                        gmain.startSpeed = new ParticleSystem.MinMaxCurve(4f * scale, 9f * scale);
                        gmain.startSize = new ParticleSystem.MinMaxCurve(0.6f, 0.9f);
                        gmain.startRotation3D = true;
                        gmain.startRotationX = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                        gmain.startRotationY = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                        gmain.startRotationZ = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                        gmain.startColor = new ParticleSystem.MinMaxGradient(new Color(0.62f, 0.47f, 0.3f), new Color(0.82f, 0.68f, 0.46f));
                        gmain.gravityModifier = 0.85f;
                        gmain.simulationSpace = ParticleSystemSimulationSpace.World;
                        // At most 2 great splinters are chosen, so a cap of 4 never cuts the
                        // burst.
                        gmain.maxParticles = 4;

                        ParticleSystem.EmissionModule gemission = gps.emission;
                        gemission.rateOverTime = 0f;
                        // The burst count is the number chosen above, emitted 0.02 s in.
                        gemission.SetBursts(new ParticleSystem.Burst[]
                        {
                            new ParticleSystem.Burst(0.02f, (short)great)
                        });

                        ParticleSystem.ShapeModule gshape = gps.shape;
                        gshape.enabled = true;
                        gshape.shapeType = ParticleSystemShapeType.Cone;
                        gshape.angle = 45f;
                        gshape.radius = 0.1f;

                        ParticleSystem.RotationOverLifetimeModule grot = gps.rotationOverLifetime;
                        grot.enabled = true;
                        grot.separateAxes = true;
                        grot.x = new ParticleSystem.MinMaxCurve(-3f, 3f);
                        grot.y = new ParticleSystem.MinMaxCurve(-8f, 8f);
                        grot.z = new ParticleSystem.MinMaxCurve(-8f, 8f);

                        ParticleSystemRenderer grenderer = greatGo.GetComponent<ParticleSystemRenderer>();
                        grenderer.renderMode = ParticleSystemRenderMode.Mesh;
                        // Great splinters use the thicker plank mesh.
                        grenderer.mesh = GreatPlankMesh();
                        grenderer.alignment = ParticleSystemRenderSpace.World;
                        grenderer.sharedMaterial = ChunkMaterial();
                        grenderer.shadowCastingMode = ShadowCastingMode.Off;
                        grenderer.receiveShadows = false;

                        gps.Play();
                        Object.Destroy(greatGo, 4.5f);
                        DWLog.Info("Splinters: " + great + " GREAT splinter(s) FLEW down the ball's line" + (heavy ? " (heavy ball)" : "") + ".");
                    }

                    // Only balls above 4 kg can spring a plank outward, likelier as they get heavier.
                    float sprungChance = Mathf.Lerp(0f, 0.55f, Mathf.InverseLerp(4f, 8.2f, shotKg));
                    // Example: a 6.1 kg ball gives InverseLerp = 0.5 and a 27.5% chance. 4 kg or
                    // less gives 0, and the threshold then skips the roll. From 8.2 kg up the
                    // chance is 55%.
                    if (sprungChance > 0.001f && Random.value < sprungChance)
                    {
                        // Outward points back against the ball's travel and tilts up. For travel
                        // along +z it is (0, 0.9, -1) normalised, about 42 degrees above the
                        // backward line.
                        Vector3 outward = (-dir + Vector3.up * 0.9f).normalized;
                        GameObject sprung = Parent(NewEffect("DW_SprungPlank", Tier.Extra), entry, outward);
                        if (sprung != null)
                        {
                            ParticleSystem sps = sprung.AddComponent<ParticleSystem>();
                            sps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

                            ParticleSystem.MainModule smain = sps.main;
                            smain.duration = 0.1f;
                            smain.loop = false;
                            smain.startLifetime = new ParticleSystem.MinMaxCurve(2.4f, 3.4f);
                            smain.startSpeed = new ParticleSystem.MinMaxCurve(3f * scale, 6.5f * scale);
                            smain.startSize = new ParticleSystem.MinMaxCurve(0.7f, 1f);
                            smain.startRotation3D = true;
                            smain.startRotationX = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                            smain.startRotationY = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                            smain.startRotationZ = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                            smain.startColor = new ParticleSystem.MinMaxGradient(new Color(0.62f, 0.47f, 0.3f), new Color(0.82f, 0.68f, 0.46f));
                            smain.gravityModifier = 0.9f;
                            smain.simulationSpace = ParticleSystemSimulationSpace.World;
                            // Only one plank is emitted.
                            smain.maxParticles = 2;

                            ParticleSystem.EmissionModule semission = sps.emission;
                            semission.rateOverTime = 0f;
                            semission.SetBursts(new ParticleSystem.Burst[]
                            {
                                new ParticleSystem.Burst(0.02f, (short)1)
                            });

                            ParticleSystem.ShapeModule sshape = sps.shape;
                            sshape.enabled = true;
                            sshape.shapeType = ParticleSystemShapeType.Cone;
                            sshape.angle = 30f;
                            sshape.radius = 0.1f;

                            ParticleSystem.RotationOverLifetimeModule srot = sps.rotationOverLifetime;
                            srot.enabled = true;
                            srot.separateAxes = true;
                            srot.x = new ParticleSystem.MinMaxCurve(-3f, 3f);
                            srot.y = new ParticleSystem.MinMaxCurve(-7f, 7f);
                            srot.z = new ParticleSystem.MinMaxCurve(-7f, 7f);

                            ParticleSystemRenderer srenderer = sprung.GetComponent<ParticleSystemRenderer>();
                            srenderer.renderMode = ParticleSystemRenderMode.Mesh;
                            srenderer.mesh = GreatPlankMesh();
                            srenderer.alignment = ParticleSystemRenderSpace.World;
                            srenderer.sharedMaterial = ChunkMaterial();
                            srenderer.shadowCastingMode = ShadowCastingMode.Off;
                            srenderer.receiveShadows = false;

                            sps.Play();
                            Object.Destroy(sprung, 4.5f);
                            DWLog.Info("Splinters: a plank SPRUNG OUTWARD from the hole (" + shotKg.ToString("0.0") + "kg ball, " + (sprungChance * 100f).ToString("0") + "% chance).");
                        }
                    }
                }

                // Dust blows back out of the hole, against the ball's travel, and is drawn even
                // for rigging hits.
                GameObject dust = Parent(NewEffect("DW_SplinterDust", Tier.Extra), entry, -dir);
                // If the dust is dropped, the method ends here; the splinter layers above are
                // already built.
                if (dust == null) return;
                ParticleSystem dps = dust.AddComponent<ParticleSystem>();
                dps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

                ParticleSystem.MainModule dmain = dps.main;
                dmain.duration = 0.1f;
                dmain.loop = false;
                dmain.startLifetime = new ParticleSystem.MinMaxCurve(0.8f, 1.6f);
                dmain.startSpeed = new ParticleSystem.MinMaxCurve(1.5f, 4f);
                dmain.startSize = new ParticleSystem.MinMaxCurve(0.6f * scale, 1.4f * scale);
                // Brownish at 0.55 alpha; the gradient then fades it to nothing over its life.
                dmain.startColor = new Color(0.55f, 0.45f, 0.32f, 0.55f);
                dmain.gravityModifier = 0.05f;
                dmain.simulationSpace = ParticleSystemSimulationSpace.World;
                dmain.maxParticles = Count(60f);

                ParticleSystem.EmissionModule demission = dps.emission;
                demission.rateOverTime = 0f;
                demission.SetBursts(new ParticleSystem.Burst[]
                {
                    new ParticleSystem.Burst(0f, (short)Count(15f))
                });

                ParticleSystem.ShapeModule dshape = dps.shape;
                dshape.enabled = true;
                dshape.shapeType = ParticleSystemShapeType.Cone;
                dshape.angle = 40f;
                dshape.radius = 0.2f;

                ParticleSystem.SizeOverLifetimeModule dsol = dps.sizeOverLifetime;
                dsol.enabled = true;
                dsol.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.6f), new Keyframe(1f, 2.2f)));

                ParticleSystem.ColorOverLifetimeModule dcol = dps.colorOverLifetime;
                dcol.enabled = true;
                Gradient dgrad = new Gradient();
                dgrad.SetKeys(
                    new GradientColorKey[]
                    {
                        new GradientColorKey(Color.white, 0f),
                        new GradientColorKey(Color.white, 1f)
                    },
                    new GradientAlphaKey[]
                    {
                        new GradientAlphaKey(1f, 0f),
                        new GradientAlphaKey(0f, 1f)
                    });
                dcol.color = new ParticleSystem.MinMaxGradient(dgrad);

                dust.GetComponent<ParticleSystemRenderer>().sharedMaterial = SmokeMaterial();

                dps.Play();
                Object.Destroy(dust, 3f);
            }
            catch (System.Exception ex)
            {
                DWLog.Warn("Splinters: " + ex.Message);
            }
        }

        /// <summary>A ball skipping off the water: a sheet thrown forward along its travel.</summary>
        public static void SplashGraze(Vector3 pos, Vector3 travel, float shotKg)
        {
            if (DWConfig.GunEffects != null && !DWConfig.GunEffects.Value) return;
            // Heavy shot throws the full sheet at power 1, other shot at half power.
            GrazeSheet(pos, travel, IsHeavyShot(shotKg) ? 1f : 0.5f);
        }

        private static void GrazeSheet(Vector3 pos, Vector3 travel, float power)
        {
            try
            {
                // Only the horizontal part of travel sets the heading.
                Vector3 flat = travel;
                flat.y = 0f;
                // When the horizontal length is under 0.1 there is no heading, so forward is used.
                if (flat.sqrMagnitude < 0.01f) flat = Vector3.forward;
                flat.Normalize();
                // Heading plus 0.7 up tilts the sheet about 35 degrees above the water.
                Vector3 dir = (flat + Vector3.up * 0.7f).normalized;

                GameObject go = Parent(NewEffect("DW_GrazeSheet", Tier.Water), pos, dir);
                if (go == null) return;
                ParticleSystem ps = go.AddComponent<ParticleSystem>();
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

                ParticleSystem.MainModule main = ps.main;
                main.duration = 0.25f;
                main.loop = false;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.3f);
                // Speed scales with sqrt(power): 7..13 m/s at power 1, and about 4.95..9.19 at
                // 0.5.
                main.startSpeed = new ParticleSystem.MinMaxCurve(7f * Mathf.Sqrt(power), 13f * Mathf.Sqrt(power));
                // Size scales linearly with power: 0.54..1.26 at power 1, and half that at 0.5.
                main.startSize = new ParticleSystem.MinMaxCurve(0.18f * power * SplashSize, 0.42f * power * SplashSize);
                main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                main.gravityModifier = 1.2f;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.maxParticles = Count(90f);

                ParticleSystem.EmissionModule emission = ps.emission;
                emission.rateOverTime = 0f;
                // 44 drops at power 1 and 22 at 0.5.
                emission.SetBursts(new ParticleSystem.Burst[]
                {
                    new ParticleSystem.Burst(0f, (short)Count(44f * power))
                });

                ParticleSystem.ShapeModule shape = ps.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Cone;
                shape.angle = 38f;
                shape.radius = 0.6f * power;

                ParticleSystem.SizeOverLifetimeModule sol = ps.sizeOverLifetime;
                sol.enabled = true;
                sol.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.7f), new Keyframe(1f, 1.8f)));

                // A peak alpha of 0.5 keeps the sheet thinner than a full splash.
                WaterFade(ps, 0.5f);
                go.GetComponent<ParticleSystemRenderer>().sharedMaterial = WaterMaterial();

                ps.Play();
                Object.Destroy(go, 4f);
            }
            catch (System.Exception ex)
            {
                DWLog.Warn("GrazeSheet: " + ex.Message);
            }
        }

        private static void Mist(Vector3 pos, float power)
        {
            try
            {
                // The mist sits 1.5 m above the impact and rises from there.
                GameObject go = Parent(NewEffect("DW_SplashMist", Tier.Water), pos + Vector3.up * 1.5f, Vector3.up);
                if (go == null) return;
                ParticleSystem ps = go.AddComponent<ParticleSystem>();
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

                ParticleSystem.MainModule main = ps.main;
                main.duration = 0.6f;
                main.loop = false;
                main.startLifetime = new ParticleSystem.MinMaxCurve(2.6f, 4f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(0.6f, 1.8f);
                main.startSize = new ParticleSystem.MinMaxCurve(2.2f * power, 4.5f * power);
                main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                // Slight negative gravity keeps the mist hanging and lifting.
                main.gravityModifier = -0.02f;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.maxParticles = Count(40f);

                ParticleSystem.EmissionModule emission = ps.emission;
                emission.rateOverTime = 0f;
                // Bursts at 0.25 and 0.55 s let the plume's jet rise first. At power 1.6 they hold
                // Count(16) = 16 and Count(9.6) = 10.
                emission.SetBursts(new ParticleSystem.Burst[]
                {
                    new ParticleSystem.Burst(0.25f, (short)Count(10f * power)),
                    new ParticleSystem.Burst(0.55f, (short)Count(6f * power))
                });

                ParticleSystem.ShapeModule shape = ps.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Cone;
                shape.angle = 35f;
                // The radius grows with power: 1.92 for heavy shot.
                shape.radius = 1.2f * power;

                ParticleSystem.SizeOverLifetimeModule sol = ps.sizeOverLifetime;
                sol.enabled = true;
                sol.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.6f), new Keyframe(0.5f, 1.4f), new Keyframe(1f, 2f)));

                // A peak alpha of 0.28 makes a faint veil.
                WaterFade(ps, 0.28f);
                go.GetComponent<ParticleSystemRenderer>().sharedMaterial = WaterMaterial();

                ps.Play();
                Object.Destroy(go, 6f);
            }
            catch (System.Exception ex)
            {
                DWLog.Warn("Mist: " + ex.Message);
            }
        }

        /// <summary>A tail of spray thrown forward and up along the shot's travel.</summary>
        public static void RoosterTail(Vector3 pos, Vector3 travel, float gunSize)
        {
            if (DWConfig.GunEffects != null && !DWConfig.GunEffects.Value) return;
            try
            {
                // travel is normalised without a length check; a zero vector stays zero, and the
                // cone then points straight up.
                Vector3 along = travel.normalized;
                // Gun size is clamped to 0.3..1.5 so very small or very large guns still give a
                // tail in range.
                float scale = Mathf.Clamp(gunSize, 0.3f, 1.5f);
                // Adding 0.55 up tilts horizontal travel about 29 degrees upward.
                Vector3 dir = (along + Vector3.up * 0.55f).normalized;

                GameObject go = Parent(NewEffect("DW_RoosterTail", Tier.Water), pos, dir);
                if (go == null) return;
                ParticleSystem ps = go.AddComponent<ParticleSystem>();
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

                ParticleSystem.MainModule main = ps.main;
                main.duration = 0.25f;
                main.loop = false;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 1.2f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(6f * scale, 15f * scale);
                main.startSize = new ParticleSystem.MinMaxCurve(0.14f * scale, 0.45f * scale);
                main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                main.gravityModifier = 1.2f;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.maxParticles = Count(100f);

                ParticleSystem.EmissionModule emission = ps.emission;
                emission.rateOverTime = 0f;
                // 34 drops at scale 1, and Count(10.2) = 10 at scale 0.3.
                emission.SetBursts(new ParticleSystem.Burst[]
                {
                    new ParticleSystem.Burst(0f, (short)Count(34f * scale))
                });

                ParticleSystem.ShapeModule shape = ps.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Cone;
                shape.angle = 24f;
                shape.radius = 0.15f;

                ParticleSystem.SizeOverLifetimeModule sol = ps.sizeOverLifetime;
                sol.enabled = true;
                sol.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.7f), new Keyframe(1f, 2.2f)));

                WaterFade(ps, 0.85f);
                go.GetComponent<ParticleSystemRenderer>().sharedMaterial = WaterMaterial();

                ps.Play();
                Object.Destroy(go, 4f);
            }
            catch (System.Exception ex)
            {
                DWLog.Warn("RoosterTail: " + ex.Message);
            }
        }

        /// <summary>A splash: a crown, a jet and a spray, all scaled by power.</summary>
        private static void Plume(Vector3 pos, float power)
        {
            // Clamping keeps speed and counts in range: power 3 is treated as 2, and power 0.1 as
            // 0.2.
            power = Mathf.Clamp(power, 0.2f, 2f);
            // Speed grows with sqrt(power), so doubling the power raises it by about 41%: 11.5 at
            // power 1 and 16.3 at power 2.
            float speed = 11.5f * Mathf.Sqrt(power);

            // The three parts take three separate water seats, so any one of them can be dropped
            // while the others still draw.
            Crown(pos, power);
            Jet(pos, speed, power);
            Spray(pos, speed, power);
        }

        private static void Crown(Vector3 pos, float power)
        {
            try
            {
                // An upward cone at the impact point.
                GameObject go = Parent(NewEffect("DW_SplashCrown", Tier.Water), pos, Vector3.up);
                if (go == null) return;
                ParticleSystem ps = go.AddComponent<ParticleSystem>();
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

                ParticleSystem.MainModule main = ps.main;
                main.duration = 0.3f;
                main.loop = false;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.7f, 1.6f);
                // Crown speeds scale linearly with power, so weak splashes stay low.
                main.startSpeed = new ParticleSystem.MinMaxCurve(2.8f * power, 6.5f * power);
                main.startSize = new ParticleSystem.MinMaxCurve(0.35f * power * SplashSize, 0.85f * power * SplashSize);
                main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                main.gravityModifier = 1.1f;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.maxParticles = Count(140f);

                ParticleSystem.EmissionModule emission = ps.emission;
                emission.rateOverTime = 0f;
                // 55 * power drops: 55 at power 1, and Count(34.1) = 34 at 0.62.
                emission.SetBursts(new ParticleSystem.Burst[]
                {
                    new ParticleSystem.Burst(0f, (short)Count(55f * power))
                });

                ParticleSystem.ShapeModule shape = ps.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Cone;
                // A wide 68-degree cone with a radius of 0.9 * power throws the ring out sideways.
                shape.angle = 68f;
                shape.radius = 0.9f * power;

                ParticleSystem.SizeOverLifetimeModule sol = ps.sizeOverLifetime;
                sol.enabled = true;
                sol.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.6f), new Keyframe(0.4f, 1.8f), new Keyframe(1f, 2.6f)));

                WaterFade(ps, 0.9f);
                go.GetComponent<ParticleSystemRenderer>().sharedMaterial = WaterMaterial();

                ps.Play();
                Object.Destroy(go, 4f);
            }
            catch (System.Exception ex)
            {
                DWLog.Warn("Crown: " + ex.Message);
            }
        }

        private static void Jet(Vector3 pos, float speed, float power)
        {
            try
            {
                GameObject go = Parent(NewEffect("DW_SplashJet", Tier.Water), pos, Vector3.up);
                if (go == null) return;
                ParticleSystem ps = go.AddComponent<ParticleSystem>();
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

                ParticleSystem.MainModule main = ps.main;
                main.duration = 0.35f;
                main.loop = false;
                main.startLifetime = new ParticleSystem.MinMaxCurve(1f, 2f);
                // The jet launches at 0.75..1.15 times the plume speed.
                main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.75f, speed * 1.15f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.26f * power * SplashSize, 0.62f * power * SplashSize);
                main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                main.gravityModifier = 1f;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.maxParticles = Count(180f);

                ParticleSystem.EmissionModule emission = ps.emission;
                emission.rateOverTime = 0f;
                // Two bursts 0.06 s apart thicken the column.
                emission.SetBursts(new ParticleSystem.Burst[]
                {
                    new ParticleSystem.Burst(0f, (short)Count(55f * power)),
                    new ParticleSystem.Burst(0.06f, (short)Count(30f * power))
                });

                ParticleSystem.ShapeModule shape = ps.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Cone;
                // A narrow 7-degree cone keeps the column upright.
                shape.angle = 7f;
                shape.radius = 0.26f * power;
                try
                {
                    shape.radiusThickness = 0.35f;
                }
                catch
                {
                    // Not every Unity version has radiusThickness.
                }

                ParticleSystem.SizeOverLifetimeModule sol = ps.sizeOverLifetime;
                sol.enabled = true;
                // Drops swell to 1.5 times their size by mid-life, then shrink back to 1.1.
                sol.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(0.5f, 1.5f), new Keyframe(1f, 1.1f)));

                WaterFade(ps, 1f);
                go.GetComponent<ParticleSystemRenderer>().sharedMaterial = WaterMaterial();

                ps.Play();
                Object.Destroy(go, 5f);
            }
            catch (System.Exception ex)
            {
                DWLog.Warn("Jet: " + ex.Message);
            }
        }

        private static void Spray(Vector3 pos, float speed, float power)
        {
            try
            {
                GameObject go = Parent(NewEffect("DW_SplashSpray", Tier.Water), pos, Vector3.up);
                if (go == null) return;
                ParticleSystem ps = go.AddComponent<ParticleSystem>();
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

                ParticleSystem.MainModule main = ps.main;
                main.duration = 0.3f;
                main.loop = false;
                main.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 2.4f);
                // Spray launches at 0.6..1.1 times the plume speed, reaching lower than the jet's
                // top.
                main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.6f, speed * 1.1f);
                // Spray droplet size does not scale with power: 0.18..0.54 for every splash.
                main.startSize = new ParticleSystem.MinMaxCurve(0.06f * SplashSize, 0.18f * SplashSize);
                main.gravityModifier = 1.15f;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.maxParticles = Count(120f);

                ParticleSystem.EmissionModule emission = ps.emission;
                emission.rateOverTime = 0f;
                emission.SetBursts(new ParticleSystem.Burst[]
                {
                    new ParticleSystem.Burst(0f, (short)Count(42f * power))
                });

                ParticleSystem.ShapeModule shape = ps.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Cone;
                shape.angle = 28f;
                shape.radius = 0.2f;

                WaterFade(ps, 1f);
                go.GetComponent<ParticleSystemRenderer>().sharedMaterial = WaterMaterial();

                ps.Play();
                Object.Destroy(go, 5f);
            }
            catch (System.Exception ex)
            {
                DWLog.Warn("Spray: " + ex.Message);
            }
        }

        /// <summary>White water fading to a pale sea tint, holding its peak alpha for the first half.</summary>
        private static void WaterFade(ParticleSystem ps, float peak)
        {
            // Example with peak 0.9: alpha is 0.9 until 45% of life, 0.54 at 72%, and 0 at death.
            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient grad = new Gradient();
            grad.SetKeys(
                new GradientColorKey[]
                {
                    new GradientColorKey(new Color(1f, 1f, 1f), 0f),
                    new GradientColorKey(new Color(0.93f, 0.97f, 0.98f), 0.5f),
                    new GradientColorKey(new Color(0.82f, 0.9f, 0.93f), 1f)
                },
                new GradientAlphaKey[]
                {
                    new GradientAlphaKey(peak, 0f),
                    new GradientAlphaKey(peak, 0.45f),
                    new GradientAlphaKey(peak * 0.6f, 0.72f),
                    new GradientAlphaKey(0f, 1f)
                });
            col.color = new ParticleSystem.MinMaxGradient(grad);
        }

        /// <summary>Thin white smoke fading out from the given peak alpha.</summary>
        private static void Whiten(ParticleSystem ps, float peak)
        {
            // Example with peak 0.5: alpha is 0.4 at half life and 0 at death.
            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient grad = new Gradient();
            grad.SetKeys(
                new GradientColorKey[]
                {
                    new GradientColorKey(new Color(0.98f, 0.98f, 0.97f), 0f),
                    new GradientColorKey(new Color(0.9f, 0.9f, 0.9f), 1f)
                },
                new GradientAlphaKey[]
                {
                    new GradientAlphaKey(peak, 0f),
                    new GradientAlphaKey(peak * 0.8f, 0.5f),
                    new GradientAlphaKey(0f, 1f)
                });
            col.color = new ParticleSystem.MinMaxGradient(grad);
        }

        /// <summary>Pushes the smoke along with a share of the game's wind; sinking smoke settles faster.</summary>
        private static void Drift(ParticleSystem ps, bool sink, float share, float hold)
        {
            try
            {
                // Example: a wind of (10, 0, 0) with share 1 pushes at 3 along x. The wind's y is
                // ignored and replaced by the fixed sink value.
                Vector3 wind = Wind.currentWind * (share * 0.3f);
                ParticleSystem.ForceOverLifetimeModule force = ps.forceOverLifetime;
                force.enabled = true;
                // The force is in world space, so the wind pushes the same way whether the system
                // simulates locally or in world space.
                force.space = ParticleSystemSimulationSpace.World;
                force.x = new ParticleSystem.MinMaxCurve(wind.x);
                force.z = new ParticleSystem.MinMaxCurve(wind.z);
                // Sinking smoke is pulled down at 0.55; other smoke only at 0.05.
                force.y = new ParticleSystem.MinMaxCurve(sink ? -0.55f : -0.05f);
            }
            catch
            {
                // No wind to follow; the smoke stays where it is.
            }
        }

        private static GameObject Weld(GameObject go, Vector3 pos, Vector3 dir, Transform muzzleT)
        {
            // Passing NewEffect's result straight through lets callers chain the two calls and
            // check for null once.
            if (go == null) return null;
            go.transform.position = pos;
            // Skip the rotation for a degenerate direction.
            if (dir.sqrMagnitude > 0.001f)
            {
                // World up as the up hint keeps the effect upright about the line of fire.
                go.transform.rotation = Quaternion.LookRotation(dir, Vector3.up);
            }
            if (muzzleT != null)
            {
                // Welded effects stay on the muzzle, keeping the world pose just set. With
                // LocalIfWelded they then simulate in the muzzle's space.
                go.transform.SetParent(muzzleT, true);
                return go;
            }
            // Floating origin: the engine rebases the world, and parenting to the manager
            // rides the rebase.
            if (FloatingOriginManager.instance != null)
            {
                go.transform.SetParent(FloatingOriginManager.instance.transform, true);
            }
            return go;
        }

        /// <summary>
        /// Where a particle system simulates: local when its effect is welded to a muzzle, so it
        /// rides the gun; world otherwise.
        /// </summary>
        private static ParticleSystemSimulationSpace LocalIfWelded(Transform muzzleT)
        {
            return muzzleT != null ? ParticleSystemSimulationSpace.Local : ParticleSystemSimulationSpace.World;
        }

        /// <summary>
        /// Same placement as Weld without a muzzle, used by splash and splinter effects that stay
        /// where they happen.
        /// </summary>
        private static GameObject Parent(GameObject go, Vector3 pos, Vector3 dir)
        {
            if (go == null) return null;
            go.transform.position = pos;
            if (dir.sqrMagnitude > 0.001f)
            {
                go.transform.rotation = Quaternion.LookRotation(dir, Vector3.up);
            }
            // Floating origin: parenting to the manager rides the rebase.
            if (FloatingOriginManager.instance != null)
            {
                go.transform.SetParent(FloatingOriginManager.instance.transform, true);
            }
            return go;
        }

        // ---- shaders ----------------------------------------------------------

        /// <summary>
        /// Returns the first of the named shaders present in this build, logging each one that
        /// is missing, so a shot that renders without its glow says which shader it was given.
        /// </summary>
        private static Shader FindShader(params string[] names)
        {
            // Names are tried in the order given and the first one found wins, so the preferred
            // shader must come first.
            foreach (string n in names)
            {
                Shader s = Shader.Find(n);
                if (s != null)
                {
                    DWLog.Info("Effect shader: using '" + n + "'.");
                    return s;
                }
                DWLog.Info("Effect shader: '" + n + "' is not in this build.");
            }
            // Returns null when none is found; the material getters then fall back to
            // BorrowParticleMaterial.
            return null;
        }

        /// <summary>
        /// The last resort: a copy of the material of a particle system already in the scene,
        /// which is proven to draw on this build.
        /// </summary>
        private static Material BorrowParticleMaterial()
        {
            // FindObjectsOfType returns only active scene objects, so this fallback can borrow
            // only when some particle system is already loaded.
            ParticleSystem[] alive = Object.FindObjectsOfType<ParticleSystem>();
            foreach (ParticleSystem ps in alive)
            {
                if (ps == null) continue;
                ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
                if (r == null || r.sharedMaterial == null || r.sharedMaterial.shader == null) continue;
                DWLog.Warn("Effect shader: none of the expected shaders exist in this build - borrowing '" + r.sharedMaterial.shader.name + "' from the game's own '" + ps.name + "'.");
                // The material is copied, so setting its texture later leaves the game's own
                // material unchanged.
                return new Material(r.sharedMaterial);
            }
            DWLog.Warn("Effect shader: nothing usable found. Gun effects will be skipped rather than risk drawing with no shader.");
            return null;
        }

        private static Material GlowMaterial()
        {
            // Returns the cached material, or a cached null without searching again after a failed
            // try.
            if (_glow != null || _glowTried) return _glow;
            _glowTried = true;
            Shader sh = FindShader(
                "Legacy Shaders/Particles/Additive",
                "Particles/Additive",
                "Mobile/Particles/Additive",
                "Sprites/Default");
            // Additive shaders come first so the glow brightens whatever lies behind it.
            _glow = sh != null ? new Material(sh) : BorrowParticleMaterial();
            // A hot 64-pixel puff: a bright core with a steep falloff.
            if (_glow != null) _glow.mainTexture = Puff(64, true);
            return _glow;
        }

        private static Material SmokeMaterial()
        {
            if (_smoke != null || _smokeTried) return _smoke;
            _smokeTried = true;
            Shader sh = FindShader(
                "Legacy Shaders/Particles/Alpha Blended",
                "Particles/Alpha Blended",
                "Mobile/Particles/Alpha Blended",
                "Sprites/Default");
            // Alpha-blended shaders so smoke can darken and hide what lies behind it.
            _smoke = sh != null ? new Material(sh) : BorrowParticleMaterial();
            if (_smoke != null) _smoke.mainTexture = Puff(64, false);
            return _smoke;
        }

        private static Mesh PlankMesh()
        {
            // A plank 1.0 long, 0.22 wide and 0.05 thick (twice each half-extent) before particle
            // size scaling.
            return _plank ?? (_plank = BuildPlank(0.5f, 0.11f, 0.025f, "DW_SplinterPlank"));
        }

        /// <summary>A bigger, thicker plank for the great splinters.</summary>
        private static Mesh GreatPlankMesh()
        {
            // 1.0 by 0.34 by 0.11 before particle size scaling.
            return _greatPlank ?? (_greatPlank = BuildPlank(0.5f, 0.17f, 0.055f, "DW_GreatSplinterPlank"));
        }

        /// <summary>
        /// A flat plank slab, centred, with the given half-extents.
        ///
        /// Hand-written rather than taken from Unity's Cube, so that each face gets its own
        /// corners, normals and a full 0..1 UV.
        /// </summary>
        private static Mesh BuildPlank(float hx, float hy, float hz, string name)
        {
            // Corners 0..3 lie on the -z face and 4..7 on the +z face, each set going -x-y, +x-y,
            // +x+y, -x+y.
            Vector3[] corner = new Vector3[]
            {
                new Vector3(-hx, -hy, -hz), new Vector3(hx, -hy, -hz), new Vector3(hx, hy, -hz), new Vector3(-hx, hy, -hz),
                new Vector3(-hx, -hy, hz),  new Vector3(hx, -hy, hz),  new Vector3(hx, hy, hz),  new Vector3(-hx, hy, hz)
            };
            // Six faces of four corners each - flat shading, so each corner exists once per face.
            int[][] faces = new int[][]
            {
                new int[] { 0, 3, 2, 1 }, new int[] { 4, 5, 6, 7 },
                new int[] { 0, 1, 5, 4 }, new int[] { 2, 3, 7, 6 },
                new int[] { 0, 4, 7, 3 }, new int[] { 1, 2, 6, 5 }
            };
            // The normals are listed in the same order as the faces above.
            Vector3[] normals = new Vector3[] { Vector3.back, Vector3.forward, Vector3.down, Vector3.up, Vector3.left, Vector3.right };
            // 6 faces of 4 corners give 24 vertices; 6 faces of 2 triangles of 3 indices give 36.
            Vector3[] v = new Vector3[24];
            Vector3[] n = new Vector3[24];
            Vector2[] uv = new Vector2[24];
            int[] tri = new int[36];
            for (int f = 0; f < 6; f++)
            {
                for (int i = 0; i < 4; i++)
                {
                    v[f * 4 + i] = corner[faces[f][i]];
                    n[f * 4 + i] = normals[f];
                    // Corner i gets the UV (0,0), (1,0), (1,1) or (0,1) for i = 0..3, so each face
                    // shows the whole texture.
                    uv[f * 4 + i] = new Vector2(i == 1 || i == 2 ? 1f : 0f, i >= 2 ? 1f : 0f);
                }
                // Each quad splits into triangles (0,1,2) and (0,2,3) of its four vertices. Face
                // 1, at vertices 4..7, gives 4,5,6 and 4,6,7.
                tri[f * 6] = f * 4;     tri[f * 6 + 1] = f * 4 + 1; tri[f * 6 + 2] = f * 4 + 2;
                tri[f * 6 + 3] = f * 4; tri[f * 6 + 4] = f * 4 + 2; tri[f * 6 + 5] = f * 4 + 3;
            }
            Mesh m = new Mesh();
            m.name = name;
            m.vertices = v;
            m.normals = n;
            m.uv = uv;
            m.triangles = tri;
            // Bounds are recalculated after the vertices are set, so the mesh is culled by its
            // real extent.
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// Lit timber for the plank meshes: "Standard" or a diffuse shader, falling back to
        /// <c>WoodMaterial()</c> when none is in the build.
        /// </summary>
        private static Material ChunkMaterial()
        {
            // No Tried flag here: while _chunk is null the lookup runs again on every call.
            if (_chunk != null) return _chunk;
            try
            {
                Shader sh = FindShader("Standard", "Legacy Shaders/Diffuse", "Diffuse");
                if (sh != null)
                {
                    _chunk = new Material(sh);
                    _chunk.name = "DW_SplinterChunk";
                    _chunk.color = new Color(0.6f, 0.45f, 0.28f);
                    // The property checks apply these only to shaders that have them, so the
                    // diffuse fallbacks get just the colour.
                    if (_chunk.HasProperty("_Metallic")) _chunk.SetFloat("_Metallic", 0f);
                    if (_chunk.HasProperty("_Glossiness")) _chunk.SetFloat("_Glossiness", 0.1f);
                }
            }
            catch
            {
                // Fall through.
            }
            // With no lit shader, the plank meshes fall back to WoodMaterial, which may itself be
            // null.
            if (_chunk == null) _chunk = WoodMaterial();
            // Logs once each time the material is built. The PlankMesh() call here also builds the
            // plank mesh if it was not made yet.
            DWLog.Info("Splinter chunks: material '" + (_chunk != null ? _chunk.shader.name : "none") + "' on the plank mesh (" + PlankMesh().vertexCount + " verts) - lit timber if 'Standard', a soft blob if the fallback.");
            return _chunk;
        }

        /// <summary>
        /// The flying splinters' material: an alpha-blended particle shader with a small hot puff,
        /// tinted by the particles' start colour.
        /// </summary>
        private static Material WoodMaterial()
        {
            if (_wood != null || _woodTried) return _wood;
            _woodTried = true;
            Shader sh = FindShader(
                "Legacy Shaders/Particles/Alpha Blended",
                "Particles/Alpha Blended",
                "Mobile/Particles/Alpha Blended",
                "Sprites/Default");
            _wood = sh != null ? new Material(sh) : BorrowParticleMaterial();
            // A smaller 32-pixel hot puff for the slim splinter streaks.
            if (_wood != null) _wood.mainTexture = Puff(32, true);
            return _wood;
        }

        /// <summary>The water effects' material - see WoodMaterial, which this mirrors.</summary>
        private static Material WaterMaterial()
        {
            if (_water != null || _waterTried) return _water;
            _waterTried = true;
            Shader sh = FindShader(
                "Legacy Shaders/Particles/Alpha Blended",
                "Particles/Alpha Blended",
                "Mobile/Particles/Alpha Blended",
                "Sprites/Default");
            _water = sh != null ? new Material(sh) : BorrowParticleMaterial();
            if (_water != null) _water.mainTexture = Puff(64, false);
            return _water;
        }

        /// <summary>
        /// A round, soft particle texture built in code, with a Perlin-roughened edge.
        ///
        /// <paramref name="hot"/> squares the falloff for a hot core falling to a ragged edge
        /// (the blast); with hot=false it gets a smooth, fuller puff.
        /// </summary>
        private static Texture2D Puff(int n, bool hot)
        {
            // RGBA32 with mipmaps. Every pixel is white and only alpha carries the shape, so start
            // colours and gradients set the tint.
            Texture2D t = new Texture2D(n, n, TextureFormat.RGBA32, true);
            // c is the centre in pixels. Distances are divided by it, so the rim of the inscribed
            // circle is at r = 1.
            float c = n * 0.5f;

            // One Perlin offset per texture gives that texture its own uneven edge.
            float seed = Random.Range(0f, 100f);
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    // Dead centre at 1, falling to 0 at the rim.
                    float dx = (x - c) / c;
                    float dy = (y - c) / c;
                    // Example at n = 64: pixel (48, 32) has dx = 0.5, r = 0.5 and v = 0.5.
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    float v = Mathf.Clamp01(1f - r);

                    // Continuing the example, hot gives 0.25 and SmoothStep gives 0.5. Pixels
                    // beyond r = 1, such as the corners, stay at 0.
                    v = hot ? v * v : Mathf.SmoothStep(0f, 1f, v);
                    // A scale of 0.09 makes the noise change slowly across the texture, about six
                    // noise cells over 64 pixels.
                    float wobble = Mathf.PerlinNoise(seed + x * 0.09f, seed + y * 0.09f);
                    // The noise scales alpha between 55% and 100%, roughening the edge without
                    // cutting the centre below 0.55.
                    v *= Mathf.Lerp(0.55f, 1f, wobble);
                    t.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(v)));
                }
            }
            // Apply uploads the pixels and, with mipmaps enabled, rebuilds the mip levels.
            t.Apply();
            return t;
        }

        /// <summary>
        /// Chooses which purse and ceiling an effect counts against. Core and Extra both use the
        /// air purse, but Extra stops at the lower ExtraCeiling; Water has its own purse.
        /// </summary>
        internal enum Tier
        {
            Core = 0,
            Extra = 1,
            Water = 2
        }
    }
}
