/*
 * Decides whether the player's current boat is in dangerous waters, and reports why. Positions are
 * converted from the game's shifting coordinates to real ones and then, through a fixed affine
 * map, to longitude/latitude. There they are tested against drawn ground and patrol polygons:
 * dangerous means inside a ground and outside every patrol. The first port lookup runs a one-time
 * frame check of known ports against their drawn centres; if any is too far off, the zones stay
 * off for the session and the older rule applies, which is dangerous beyond the nearest port's
 * configured reach. InDangerousWaters refreshes at most every three seconds, and its cached
 * results feed the Last* properties and the status texts.
 */
using System;
using UnityEngine;

namespace DangerousWaters
{
    /// <summary>
    /// Determines which waters count as "far from port" and what the weather is
    /// doing in them.
    /// </summary>
    internal static class DangerZone
    {
        // --- zones, drawn in longitude/latitude ----------------------------------
        // A ground is where pirates hunt; a patrol is a port's protected water and
        // cancels the danger of any ground it overlaps.
        internal enum Kind { Ground, Patrol }

        /// <summary>
        /// An immutable named polygon whose vertices are stored flat as lon0, lat0, lon1, lat1 and
        /// so on.
        /// </summary>
        internal sealed class Zone
        {
            public readonly string Name;
            public readonly Kind Kind;
            private readonly float[] _v;

            public Zone(string name, Kind kind, float[] lonLat)
            {
                Name = name;
                Kind = kind;
                _v = lonLat;
            }

            /// <summary>
            /// Point-in-polygon over longitude/latitude, ray casting across the boundary.
            /// </summary>
            public bool Contains(float lon, float lat)
            {
                bool inside = false;
                // Vertex count from the flat pairs; integer halving ignores an odd trailing value.
                int n = _v.Length / 2;
                // Each edge from vertex j to vertex i that straddles the point's latitude is
                // intersected with that latitude, and every crossing east of the point flips
                // inside. The division only runs once the straddle test passed, so yi and yj
                // differ and it cannot divide by zero. Example with the square
                // (0,0),(2,0),(2,2),(0,2) and point (1,1): edge (0,2)->(0,0) crosses at lon 0,
                // which is not east of 1; edge (2,0)->(2,2) crosses at lon 2, east of 1, so inside
                // ends true.
                for (int i = 0, j = n - 1; i < n; j = i++)
                {
                    float xi = _v[2 * i], yi = _v[2 * i + 1];
                    float xj = _v[2 * j], yj = _v[2 * j + 1];
                    if ((yi > lat) != (yj > lat) &&
                        lon < (xj - xi) * (lat - yi) / (yj - yi) + xi)
                        inside = !inside;
                }
                return inside;
            }
        }

        /// <summary>
        /// Order matters: GroundAt and PatrolAt return the first polygon of their kind that
        /// contains the point, so where two grounds overlap the earlier one is reported.
        /// </summary>
        private static readonly Zone[] Zones = new Zone[]
        {
            // GROUNDS first.
            new Zone("Bone Isle", Kind.Ground, new float[]{-0.2402f,41.3381f,-0.3005f,37.7741f,0.9814f,37.9809f,2.2058f,38.7175f,2.9802f,39.7654f,3.3199f,41.2879f}),
            new Zone("Dead Cove", Kind.Ground, new float[]{3.1117f,30.7241f,3.5801f,30.2769f,4.2952f,30.0893f,4.9021f,30.2233f,5.4245f,30.6635f,5.7148f,31.528f,5.4501f,32.3798f,4.2889f,32.9859f,3.6567f,32.8366f,3.1947f,32.4659f,2.8469f,31.5376f}),
            new Zone("Eleann Island", Kind.Ground, new float[]{-6.4554f,32.7737f,-6.4751f,29.1954f,-4.808f,29.5848f,-3.7006f,30.4731f,-3.0678f,31.6535f,-2.873f,32.7488f,-2.873f,32.7731f,-3.1085f,34.0192f,-3.9263f,35.3043f,-5.0556f,36.0831f,-6.4386f,36.3509f}),
            new Zone("Sen'na", Kind.Ground, new float[]{2.591f,27.6931f,3.1493f,27.4289f,3.6627f,27.6333f,3.8755f,28.1392f,3.6427f,28.685f,3.1617f,28.8628f,2.6159f,28.6202f,2.4349f,28.1425f}),

            // PATROLS, one around each harbour.
            new Zone("Dragon Cliffs", Kind.Patrol, new float[]{4.267f,31.3342f,4.3546f,31.0585f,4.7727f,30.8324f,5.1582f,31.0114f,5.2745f,31.3446f,5.1778f,31.6426f,4.7662f,31.8477f,4.4657f,31.7353f,4.308f,31.528f}),
            new Zone("Fort Aestrin", Kind.Patrol, new float[]{-0.0717f,40.2266f,0.182f,39.7772f,0.6098f,39.6084f,1.0484f,39.743f,1.2811f,40.0232f,1.3035f,40.6006f,0.9589f,40.9698f,0.6404f,41.0498f,0.2111f,40.9078f,-0.0472f,40.5435f}),
            new Zone("Gold Rock City", Kind.Patrol, new float[]{-5.5615f,31.0953f,-5.3905f,30.6231f,-4.8597f,30.3934f,-4.3876f,30.5619f,-4.1375f,31.0927f,-4.2651f,31.5342f,-4.8342f,31.8302f,-5.4263f,31.5444f}),
            new Zone("New Port", Kind.Patrol, new float[]{4.3661f,31.7877f,4.7617f,31.6116f,5.0577f,31.7341f,5.2517f,32.1093f,5.1496f,32.4181f,4.7566f,32.6197f,4.4299f,32.5125f,4.2411f,32.1297f}),
            new Zone("Oasis", Kind.Patrol, new float[]{-5.6326f,32.2874f,-5.105f,32.0277f,-4.5791f,32.2221f,-4.3716f,32.748f,-4.4582f,33.091f,-5.074f,33.4651f,-5.5966f,33.2478f,-5.7926f,32.7546f}),
        };

        // The drawn zones are used unless the config turns them off or the frame
        // check below found the ports away from their drawn centres.
        private static bool UseZones
        {
            // A missing UseDrawnZones entry counts as on. Once CheckFrame sets _frameFailed, the
            // zones stay off for the rest of the session whatever the config says.
            get { return (DWConfig.UseDrawnZones == null || DWConfig.UseDrawnZones.Value) && !_frameFailed; }
        }

        // The ports whose drawn centres confirm the frame, by their in-game names.
        private static readonly string[] CheckNames = {
            "Fort Aestrin", "Oasis", "Gold Rock City", "New Port", "Dragon Cliffs"
        };
        /// <summary>
        /// Lon/lat pairs aligned with CheckNames: the centre for name k sits at indices 2k and
        /// 2k+1.
        /// </summary>
        private static readonly float[] CheckLonLat = {
            0.6402f, 40.3306f,   -5.0796f, 32.7437f,   -4.8521f, 31.1106f,
            4.7427f, 32.1135f,    4.7712f, 31.3399f
        };
        /// <summary>
        /// _frameChecked becomes true only after at least one port matched a check name;
        /// _frameFailed is only ever set, never cleared.
        /// </summary>
        private static bool _frameChecked;
        private static bool _frameFailed;

        // Affine map from the game's real position to longitude/latitude.
        private const double A00 = 0.00011114712745472089;
        private const double A01 = 8.685949198147633e-09;
        private const double A10 = -7.189769585571879e-08;
        private const double A11 = 0.00011120198619762964;
        private const double A20 = -0.00016078455851615455;
        private const double A21 = 36.00005563211932;

        /// <summary>
        /// Only x and z of the real position feed the map, so height is ignored; each output is a
        /// weighted sum of x and z plus its own constant offset.
        /// </summary>
        internal static void LonLatOf(Vector3 real, out float lon, out float lat)
        {
            lon = (float)(real.x * A00 + real.z * A10 + A20);
            lat = (float)(real.x * A01 + real.z * A11 + A21);
        }

        /// <summary>
        /// If the floating-origin manager is missing or its call throws, the input position is
        /// returned unchanged.
        /// </summary>
        internal static Vector3 RealPos(Vector3 shifting)
        {
            try { if (FloatingOriginManager.instance != null) return FloatingOriginManager.instance.ShiftingPosToRealPos(shifting); }
            catch { /* fall back to the shifting position */ }
            return shifting;
        }

        internal static Zone GroundAt(float lon, float lat)
        {
            // The first ground that claims the point.
            for (int i = 0; i < Zones.Length; i++) if (Zones[i].Kind == Kind.Ground && Zones[i].Contains(lon, lat)) return Zones[i];
            // Null means the point lies in no ground.
            return null;
        }

        internal static Zone PatrolAt(float lon, float lat)
        {
            for (int i = 0; i < Zones.Length; i++) if (Zones[i].Kind == Kind.Patrol && Zones[i].Contains(lon, lat)) return Zones[i];
            return null;
        }

        /// <summary>
        /// Compare the known ports' positions with their drawn centres once; if any
        /// is more than 1 km off, the drawn zones are switched off.
        /// </summary>
        private static void CheckFrame(Port[] ports)
        {
            // A null array, or a pass in which no port matches, leaves _frameChecked false so that
            // a later NearestPort call tries again.
            if (_frameChecked || ports == null) return;

            int found = 0, ok = 0;
            string report = "";

            for (int p = 0; p < ports.Length; p++)
            {
                Port port = ports[p];
                if (port == null) continue;

                string name;
                // A port whose name lookup throws or comes back empty is skipped rather than
                // aborting the whole check.
                try { name = port.GetPortName(); }
                catch { continue; }
                if (string.IsNullOrEmpty(name)) continue;

                for (int k = 0; k < CheckNames.Length; k++)
                {
                    // Case-insensitive substring match, so a port name with extra words around a
                    // check name still counts; a name containing two check names is measured
                    // against both.
                    if (!name.ToLowerInvariant().Contains(CheckNames[k].ToLowerInvariant())) continue;

                    Vector3 real = RealPos(port.transform.position);
                    float lon, lat;
                    LonLatOf(real, out lon, out lat);
                    float dx = lon - CheckLonLat[2 * k], dz = lat - CheckLonLat[2 * k + 1];
                    // The lon/lat offset is scaled by 8.995 into the figure compared against 1 and
                    // reported as km. Example: an offset of 0.1 in longitude and 0 in latitude
                    // gives 0.1 * 8.995 = 0.90, which is under the limit.
                    float km = Mathf.Sqrt(dx * dx + dz * dz) * 8.995f;
                    found++;
                    if (km < 1f) ok++;
                    report += "\n  " + name + " reads " + lon.ToString("0.000") + ", " + lat.ToString("0.000") +
                        " - drawn centre " + CheckLonLat[2 * k].ToString("0.000") + ", " + CheckLonLat[2 * k + 1].ToString("0.000") +
                        " (" + km.ToString("0.00") + " km off)";
                }
            }

            // No recognised ports yet: leave unchecked so a later call retries.
            if (found == 0) return;
            _frameChecked = true;
            // All or nothing: a single port at 1 or more turns the zones off.
            if (ok == found)
                DWLog.Info("ZONE CHECK: the drawn grounds and patrols sit on the game's own ports - frame agrees." + report);
            else
            {
                // Do not fall back silently - say what is happening.
                _frameFailed = true;
                DWLog.Warn("ZONE CHECK FAILED: " + (found - ok) + " of " + found +
                    " ports are more than 1 km from the drawn centre. The drawn zones are OFF and the old port-reach rule is in force." + report);
            }
        }

        public static bool IsDaylight()
        {
            // No sun object counts as night.
            if (Sun.sun == null) return false;
            float t = Sun.sun.localTime;
            // Both bounds are exclusive, so a time exactly at DawnHour or DuskHour is not
            // daylight.
            return t > DWConfig.DawnHour.Value && t < DWConfig.DuskHour.Value;
        }

        public static Port NearestPort(Vector3 position, out float distance)
        {
            // Stays at float.MaxValue, with null returned, when there are no ports or every entry
            // is null.
            distance = float.MaxValue;
            Port best = null;

            Port[] ports = Port.ports;
            if (ports == null) return null;

            // The frame check runs lazily on the first port query, before any caller reads
            // UseZones.
            CheckFrame(ports); // once, the first time anything asks

            for (int i = 0; i < ports.Length; i++)
            {
                Port p = ports[i];
                if (p == null) continue;
                // Straight-line distance in the game's shifting coordinates, height included.
                float d = Vector3.Distance(position, p.transform.position);
                if (d < distance) { distance = d; best = p; }
            }
            return best;
        }

        // ---------------------------------------------------------------------------

        // Updated every few seconds rather than per-frame: the zone lookup walks every
        // polygon in the world and InDangerousWaters is polled many times a second.
        private static float _cacheTimer;
        private static bool _cachedInDanger;
        private static Port _cachedNearestPort;
        private static float _cachedDistance;
        private static Zone _cachedGround, _cachedPatrol;
        private const float CacheSeconds = 3f;

        public static bool InDangerousWaters()
        {
            // The countdown is reduced by Time.deltaTime on every call, and the cached answer is
            // returned until it runs out. It is reset before the refresh, so even an early return
            // below keeps its answer for the next window.
            _cacheTimer -= Time.deltaTime;
            if (_cacheTimer > 0f) return _cachedInDanger;
            _cacheTimer = CacheSeconds;

            Transform boat = GameState.currentBoat;
            // With no boat the answer is false for the next window, and the cached port, distance
            // and zones keep their previous values.
            if (boat == null) { _cachedInDanger = false; return false; }

            float dist;
            // Called even when the zones decide the answer: it fills LastNearestPort and
            // LastPortDistance and triggers the one-time frame check that UseZones reads just
            // below.
            Port port = NearestPort(boat.position, out dist);
            _cachedNearestPort = port;
            _cachedDistance = dist;

            // THE DRAWN ZONES: dangerous inside a ground and outside every patrol.
            if (UseZones)
            {
                float lon, lat;
                LonLatOf(RealPos(boat.position), out lon, out lat);
                _cachedGround = GroundAt(lon, lat);
                _cachedPatrol = PatrolAt(lon, lat);
                // Any patrol cancels the danger, even one unrelated to the ground found; a point
                // in no ground is safe whatever the patrols.
                _cachedInDanger = _cachedGround != null && _cachedPatrol == null;
                return _cachedInDanger;
            }

            // Cleared so that LastGround and LastPatrol read null whenever the old rule was used.
            _cachedGround = null;
            _cachedPatrol = null;

            // No ports in the world? Then judge by the distance to land.
            if (port == null)
            {
                // With no port to measure against, distance to land is compared with the default
                // patrol reach.
                _cachedInDanger = GameState.distanceToLand > DWConfig.PatrolReachDefault.Value;
                return _cachedInDanger;
            }

            // Beyond this port's patrol reach -> dangerous.
            float reach = DWConfig.PatrolReachFor(port.region);
            // Strictly beyond the region's reach is dangerous; a distance exactly at the reach
            // counts as patrolled.
            _cachedInDanger = dist > reach;
            return _cachedInDanger;
        }

        /// <summary>
        /// Position and the zones it lies in, for the log and status reports.
        /// </summary>
        private static string ZoneText(Vector3 shifting)
        {
            // Zones are computed afresh from the given position rather than taken from the cache.
            // A patrol is only named when a ground was found, so a point inside a patrol but
            // outside every ground reads as open sea.
            float lon, lat;
            LonLatOf(RealPos(shifting), out lon, out lat);
            Zone ground = GroundAt(lon, lat);
            Zone patrol = PatrolAt(lon, lat);
            string where = ground == null
                ? "open sea, no pirate grounds"
                : "the " + ground.Name + " grounds" + (patrol != null ? ", inside the " + patrol.Name + " patrol" : "");
            return string.Format("{0:0.000}, {1:0.000} - {2}", lon, lat, where);
        }

        public static string Describe()
        {
            Transform boat = GameState.currentBoat;
            if (boat == null) return "No current boat - are you aboard?";
            float dist;
            Port port = NearestPort(boat.position, out dist);

            string portName = port == null ? "none found" : port.GetPortName();
            string region = port == null ? "n/a" : port.region.ToString();
            // The old-rule reach is shown even while the zones are in force, so both rules can be
            // compared.
            float reach = port == null ? DWConfig.PatrolReachDefault.Value : DWConfig.PatrolReachFor(port.region);

            // The danger line uses InDangerousWaters, which may return a cached answer up to three
            // seconds old.
            return string.Format(
                "Nearest port: {0} ({1})\nDistance: {2:0}m   Patrol reach (old rule): {3:0}m\nPosition: {4}\nRule: {5}\nIn dangerous waters: {6}\nLocal time: {7}   Daylight: {8}\nDistance to land: {9:0}m",
                portName, region, dist, reach, ZoneText(boat.position),
                UseZones ? "the drawn grounds and patrols" : "beyond the nearest port's reach",
                InDangerousWaters() ? "YES" : "no",
                Sun.sun == null ? "?" : Sun.sun.localTime.ToString("0.0"),
                IsDaylight() ? "YES" : "no",
                GameState.distanceToLand);
        }

        /// <summary>One-line summary for an on-screen message.</summary>
        public static string ShortStatus()
        {
            Transform boat = GameState.currentBoat;
            if (boat == null) return "Not aboard a boat.";
            float dist;
            Port port = NearestPort(boat.position, out dist);
            // Returns before the zone branch, so with no ports the zones are not reported even
            // when they are in use.
            if (port == null) return "No ports found! (distance to land " + GameState.distanceToLand.ToString("0") + "m)";

            if (UseZones)
                return string.Format("{0} - {1} - {2}",
                    ZoneText(boat.position),
                    InDangerousWaters() ? "DANGEROUS" : "safe",
                    IsDaylight() ? "daylight" : "night");

            // The old-rule verdict is recomputed from this call's distance, not taken from the
            // cached answer.
            float reach = DWConfig.PatrolReachFor(port.region);
            return string.Format("{0} ({1}) {2:0}m / patrol {3:0}m - {4} - {5}",
                port.GetPortName(), port.region, dist, reach,
                dist > reach ? "DANGEROUS" : "patrolled",
                IsDaylight() ? "daylight" : "night");
        }

        /// <summary>
        /// These reflect the last refresh inside InDangerousWaters, not the last Describe or
        /// ShortStatus call.
        /// </summary>
        public static Port LastNearestPort { get { return _cachedNearestPort; } }
        public static float LastPortDistance { get { return _cachedDistance; } }
        public static Zone LastGround { get { return _cachedGround; } }
        public static Zone LastPatrol { get { return _cachedPatrol; } }
    }
}
