/*
 * Hangs hinged lids on the gun ports of two known hulls and keeps a registry of the boats already
 * fitted. FitAll runs at most every four seconds. It finds each boat through its embark colliders
 * and hands the root to Fit, which skips roots that already hold a live battery and otherwise
 * calls Build. Build picks the hull collider, matches it to a port table, reads the hull frame and
 * chooses a material. It then calls MakeLid once per port on each side, and each lid takes its
 * pose from the baked table for that side and keel. Sweep, at most every five seconds, drops
 * registry entries whose boat or battery has been destroyed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace DangerousWaters
{
    /// <summary>
    /// The gun ports get their LIDS, on both broadsides of the two measured builds.
    ///
    /// The hinge lies along the BEAM, at the head of the port, and the lid hangs below it.
    ///
    /// WHERE, AND THE TABLE: the port positions live in <see cref="Norvotec"/> and
    /// <see cref="Aelasyl"/>, one <see cref="Port"/> per line as keel coordinates,
    /// and each lid's closed and open poses are baked per side in the matching
    /// <see cref="LidPose"/> table.
    ///
    /// The FRAME is read from the hull itself: the keel is the longest axis of the
    /// hull box, the height is whichever remaining axis points most nearly up in
    /// the world, and that axis's SIGN is taken from the world transform.
    ///
    /// HULLS THAT ARE NOT OURS: the tables are keyed to our own hull mesh and ship
    /// names and to nothing else, so an unrecognised hull draws no lids and is left
    /// exactly as it shipped. See <see cref="TableFor"/>.
    /// </summary>
    internal static class DWGunPort
    {
        /// <summary>
        /// Radius of the metal hinge barrel on frigate lids; MakeLid doubles it for the cylinder's
        /// diameter, giving 0.11 m.
        /// </summary>
        private const float HingeBarrelRadius = 0.055f;
        private const float AelasylTrimAftM = 0.25f;
        internal const float SwingDegrees = 175f;      // hung fully open
        internal const float SwingSpeed = 125f;        // the fold, degrees per second
        private const float Proud = 0.015f;            // lid plank above the sill
        /// <summary>
        /// Depth of the plain cube lid that is built when the lid model cannot be loaded from the
        /// bundle.
        /// </summary>
        private const float Thickness = 0.055f;

        /// <summary>
        /// Time.time stamps before which Sweep and FitAll return at once; both start at zero, so
        /// the first call of each runs.
        /// </summary>
        private static float _nextSweep;
        private static float _nextFitAll;

        /// <summary>
        /// One gun port in keel coordinates. MakeLid takes the opening height as head minus sill,
        /// rejects openings too small, and uses keel to find the baked pose, so each keel here must
        /// also appear in the matching LidPose table.
        /// </summary>
        internal struct Port
        {
            public float keel; public float sill; public float head; public float width;
            public Port(float k, float s, float h, float w) { keel = k; sill = s; head = h; width = w; }
        }

        /// <summary>
        /// Baked placement of one lid in the lid holder's local space: sgn is the side (+1 or -1),
        /// keel is matched against a Port within 1 cm, pos is the hinge position, and closed and
        /// open are the rotations at either end of the swing. In both tables pos.x repeats the keel
        /// and pos.y the port's head: keel -2.36 with head 1.74 gives (-2.36, 1.74, 2.81), and the
        /// -1 entries negate pos.z.
        /// </summary>
        internal struct LidPose { public float sgn, keel; public Vector3 pos; public Quaternion closed, open; public LidPose(float s, float k, Vector3 p, Quaternion c, Quaternion o) { sgn = s; keel = k; pos = p; closed = c; open = o; } }

        /// <summary>
        /// Maps the hull's own axes onto keel, height and beam, so positions can be written without
        /// regard to how the model is oriented. len, up and beam hold axis indices 0 to 2 (x, y,
        /// z), and FrameOf always makes them three different axes; upSign is +1 or -1.
        /// </summary>
        internal struct Frame
        {
            public int len;
            public int up;
            public int beam;
            public float upSign;

            /// <summary>
            /// Places a beam offset, a height and a keel distance on their axes. Height is
            /// multiplied by upSign, so a positive height lies toward world up as measured when the
            /// frame was built. With beam 0, up 1, len 2 and upSign -1, Point(0.5, 2, 3) gives
            /// (0.5, -2, 3).
            /// </summary>
            public Vector3 Point(float beamOff, float height, float along)
            {
                Vector3 point = Vector3.zero;
                point[beam] = beamOff;
                point[up] = height * upSign;
                point[len] = along;
                return point;
            }
        }

        /// <summary>
        /// Port table for the smaller build: four ports a side, each 0.49 m wide. Build compares
        /// this array by reference to choose the sloop model, sizes and poses.
        /// </summary>
        private static readonly Port[] Norvotec = {
            new Port(-2.36f, 1.14f, 1.74f, 0.49f), new Port(0.04f, 1.12f, 1.74f, 0.49f),
            new Port( 2.58f, 1.14f, 1.74f, 0.49f), new Port(4.90f, 1.22f, 1.79f, 0.49f),
        };
        /// <summary>
        /// Port table for the larger build: eleven ports a side, each 0.78 m wide, with sill and
        /// head varying along the keel; the first opening is 4.12 - 3.34 = 0.78 m tall.
        /// </summary>
        private static readonly Port[] Aelasyl = {
            new Port(-13.75f, 3.34f, 4.12f, 0.78f), new Port(-11.05f, 3.12f, 3.90f, 0.78f),
            new Port( -8.33f, 2.96f, 3.74f, 0.78f),
            new Port( -5.55f, 2.80f, 3.58f, 0.78f), new Port( -2.89f, 2.70f, 3.48f, 0.78f),
            new Port( -0.13f, 2.64f, 3.42f, 0.78f), new Port(  2.63f, 2.58f, 3.36f, 0.78f),
            new Port(  5.33f, 2.58f, 3.36f, 0.78f), new Port(  8.09f, 2.58f, 3.36f, 0.78f),
            new Port( 10.81f, 2.68f, 3.46f, 0.78f), new Port( 13.51f, 2.74f, 3.52f, 0.78f),
        };

        // The lap moves a lid outward along its closed face by `shift` metres and
        // tilts it about its hinge by `ease` degrees.
        internal struct Lap { public float keel, shift, ease; public Lap(float k, float s, float e) { keel = k; shift = s; ease = e; } }

        /// <summary>
        /// Baked poses for the four Norvotec keels, the +1 side first and then the -1 side; MakeLid
        /// hangs a lid only where a Port keel finds an entry here on the same side.
        /// </summary>
        private static readonly LidPose[] NorvotecLids = {
            new LidPose( 1f, -2.36f, new Vector3(-2.36f, 1.74f, 2.81f), new Quaternion(-0.021804f, 0, -0, 0.999762f), new Quaternion(-0.866019f, 0, 0, 0.500009f)),
            new LidPose( 1f,  0.04f, new Vector3( 0.04f, 1.74f, 2.972f), new Quaternion(-0.006050f, 0, -0, 0.999982f), new Quaternion(-0.865997f, 0, 0, 0.500052f)),
            new LidPose( 1f,  2.58f, new Vector3( 2.58f, 1.74f, 2.984f), new Quaternion(-0.002400f, 0, -0, 0.999997f), new Quaternion(-0.865916f, 0, 0, 0.500189f)),
            new LidPose( 1f,  4.90f, new Vector3( 4.90f, 1.79f, 2.926f), new Quaternion(-0.011100f, 0, -0, 0.999938f), new Quaternion(-0.865902f, 0, 0, 0.500211f)),
            // The port side.
            new LidPose(-1f, -2.36f, new Vector3(-2.36f, 1.74f, -2.81f), new Quaternion(0, 0.999764f, 0.021704f, 0), new Quaternion(0, 0.500096f, 0.865968f, 0)),
            new LidPose(-1f,  0.04f, new Vector3( 0.04f, 1.74f, -2.972f), new Quaternion(0, 0.999982f, 0.006050f, 0), new Quaternion(0, 0.500052f, 0.865997f, 0)),
            new LidPose(-1f,  2.58f, new Vector3( 2.58f, 1.74f, -2.984f), new Quaternion(0, 0.999997f, 0.002450f, 0), new Quaternion(0, 0.500145f, 0.865941f, 0)),
            new LidPose(-1f,  4.90f, new Vector3( 4.90f, 1.79f, -2.926f), new Quaternion(0, 0.999938f, 0.011100f, 0), new Quaternion(0, 0.500211f, 0.865902f, 0)),
        };
        /// <summary>
        /// Baked poses for the eleven Aelasyl keels on each side, ordered as in the port table,
        /// with the +1 side before the -1 side.
        /// </summary>
        private static readonly LidPose[] AelasylLids = {
            new LidPose( 1f, -13.75f, new Vector3(-13.75f, 4.12f, 3.806f), new Quaternion(-0.028561f, 0, -0, 0.999592f), new Quaternion(-0.865908f, 0, 0, 0.500202f)),
            new LidPose( 1f, -11.05f, new Vector3(-11.05f, 3.90f, 4.055f), new Quaternion(-0.028710f, 0, -0, 0.999588f), new Quaternion(-0.865984f, 0, 0, 0.500072f)),
            new LidPose( 1f,  -8.33f, new Vector3( -8.33f, 3.74f, 4.226f), new Quaternion(-0.039982f, 0, -0, 0.999200f), new Quaternion(-0.865948f, 0, 0, 0.500129f)),
            new LidPose( 1f,  -5.55f, new Vector3( -5.55f, 3.58f, 4.347f), new Quaternion(-0.069521f, 0, -0, 0.997581f), new Quaternion(-0.865908f, 0, 0, 0.500207f)),
            new LidPose( 1f,  -2.89f, new Vector3( -2.89f, 3.48f, 4.475f), new Quaternion(-0.092095f, 0, -0, 0.995750f), new Quaternion(-0.865886f, 0, 0, 0.500239f)),
            new LidPose( 1f,  -0.13f, new Vector3( -0.13f, 3.42f, 4.499f), new Quaternion(-0.107219f, 0, -0, 0.994235f), new Quaternion(0.866067f, -0, 0, -0.499923f)),
            new LidPose( 1f,   2.63f, new Vector3(  2.63f, 3.36f, 4.516f), new Quaternion(-0.112367f, 0, -0, 0.993667f), new Quaternion(0.866042f, -0, 0, -0.499974f)),
            new LidPose( 1f,   5.33f, new Vector3(  5.33f, 3.36f, 4.511f), new Quaternion(-0.112054f, 0, -0, 0.993702f), new Quaternion(-0.865883f, 0, 0, 0.500246f)),
            new LidPose( 1f,   8.09f, new Vector3(  8.09f, 3.36f, 4.483f), new Quaternion(-0.108594f, 0, -0, 0.994086f), new Quaternion(-0.865887f, 0, 0, 0.500238f)),
            new LidPose( 1f,  10.81f, new Vector3( 10.81f, 3.46f, 4.394f), new Quaternion(-0.077285f, 0, -0, 0.997009f), new Quaternion(-0.865873f, 0, 0, 0.500264f)),
            new LidPose( 1f,  13.51f, new Vector3( 13.51f, 3.52f, 4.098f), new Quaternion(-0.021454f, 0, -0, 0.999770f), new Quaternion(-0.865846f, 0, 0, 0.500313f)),
            // The port side.
            new LidPose(-1f, -13.75f, new Vector3(-13.75f, 4.12f, -3.806f), new Quaternion(0, 0.999592f, 0.028561f, 0), new Quaternion(0, 0.500202f, 0.865908f, 0)),
            new LidPose(-1f, -11.05f, new Vector3(-11.05f, 3.90f, -4.055f), new Quaternion(0, 0.999588f, 0.028710f, 0), new Quaternion(0, 0.500072f, 0.865984f, 0)),
            new LidPose(-1f,  -8.33f, new Vector3( -8.33f, 3.74f, -4.226f), new Quaternion(0, 0.999200f, 0.039982f, 0), new Quaternion(0, 0.500129f, 0.865948f, 0)),
            new LidPose(-1f,  -5.55f, new Vector3( -5.55f, 3.58f, -4.347f), new Quaternion(0, 0.997581f, 0.069521f, 0), new Quaternion(0, 0.500207f, 0.865908f, 0)),
            new LidPose(-1f,  -2.89f, new Vector3( -2.89f, 3.48f, -4.475f), new Quaternion(0, 0.995750f, 0.092095f, 0), new Quaternion(0, 0.500239f, 0.865886f, 0)),
            new LidPose(-1f,  -0.13f, new Vector3( -0.13f, 3.42f, -4.499f), new Quaternion(0, 0.994235f, 0.107219f, 0), new Quaternion(0, 0.499923f, 0.866067f, 0)),
            new LidPose(-1f,   2.63f, new Vector3(  2.63f, 3.36f, -4.516f), new Quaternion(0, 0.993667f, 0.112367f, 0), new Quaternion(0, 0.499974f, 0.866042f, 0)),
            new LidPose(-1f,   5.33f, new Vector3(  5.33f, 3.36f, -4.511f), new Quaternion(0, 0.993702f, 0.112054f, 0), new Quaternion(0, 0.500246f, 0.865883f, 0)),
            new LidPose(-1f,   8.09f, new Vector3(  8.09f, 3.36f, -4.483f), new Quaternion(0, 0.994086f, 0.108594f, 0), new Quaternion(0, 0.500238f, 0.865887f, 0)),
            new LidPose(-1f,  10.81f, new Vector3( 10.81f, 3.46f, -4.394f), new Quaternion(0, 0.997009f, 0.077285f, 0), new Quaternion(0, 0.500264f, 0.865873f, 0)),
            new LidPose(-1f,  13.51f, new Vector3( 13.51f, 3.52f, -4.098f), new Quaternion(0, 0.999770f, 0.021454f, 0), new Quaternion(0, 0.500313f, 0.865846f, 0)),
        };
        /// <summary>
        /// Applied in MakeLid only to frigate lids (authW at or above 0.6). Every Aelasyl keel has
        /// an entry, so each frigate lid is shifted, eased and given a hinge barrel; keel -8.33,
        /// for example, moves 0.096 m outward and tilts -2.96 degrees.
        /// </summary>
        private static readonly Lap[] AelasylLap = {
            new Lap(-13.75f, 0.117f, 0f),        new Lap(-11.05f, 0.111f, 0f),
            new Lap( -8.33f, 0.096f, -2.96f), new Lap( -5.55f, 0.081f, -1.66f), new Lap( -2.89f, 0.063f, -2.59f),
            new Lap( -0.13f, 0.057f, -0.99f), new Lap(  2.63f, 0.054f, -0.62f), new Lap(  5.33f, 0.071f, 0.00f),
            new Lap(  8.09f, 0.064f, -2.00f), new Lap( 10.81f, 0.112f, -1.45f), new Lap( 13.51f, 0.152f, -1.13f),
        };

        /// <summary>
        /// Maps each boat root to the battery fitted on it. Fit consults it so a boat is not fitted
        /// twice, and Sweep prunes it. Boats that fail to fit are never stored, so FitAll keeps
        /// retrying them.
        /// </summary>
        private static readonly Dictionary<Transform, DWPortBattery> _fitted = new Dictionary<Transform, DWPortBattery>();
        /// <summary>
        /// Keys of log lines already written, so repeated FitAll passes over the same boat do not
        /// repeat a message; keys are built from the root's name, so two roots with the same name
        /// share them.
        /// </summary>
        private static readonly HashSet<string> _said = new HashSet<string>();

        /// <summary>
        /// Matching is by case-insensitive substring of the mesh name or the boat name, and null
        /// counts as empty. Norvotec is checked first, so a name that matches both tables gets
        /// Norvotec.
        /// </summary>
        private static Port[] TableFor(string hullMesh, string boatName)
        {
            string mesh = (hullMesh ?? "").ToUpperInvariant();
            string boat = (boatName ?? "").ToUpperInvariant();
            // A mesh name containing CAE_HULL returns Norvotec here even if the boat name also
            // contains AELASYL.
            if (mesh.Contains("CAE_HULL") || boat.Contains("NORVOTEC")) return Norvotec;
            if (mesh.Contains("HMS_HULL") || boat.Contains("CHRONIAN") || boat.Contains("AELASYL")) return Aelasyl;
            return null;
        }

        internal static void FitAll()
        {
            // Throttle: at most one scene-wide search every four seconds.
            if (Time.time < _nextFitAll) return;
            _nextFitAll = Time.time + 4f;
            try
            {
                // Logged only once; HashSet.Add returns false on every later pass.
                if (_said.Add("alive")) DWLog.Info("Gun port lids: fitter alive, watching for measured hulls.");
                // A boat may carry several embark colliders, so one root can reach Fit more than
                // once per pass; Fit's registry check makes the repeats return early.
                foreach (BoatEmbarkCollider embark in UnityEngine.Object.FindObjectsOfType<BoatEmbarkCollider>())
                {
                    if (embark == null) continue;
                    Fit(DWGunSaves.BoatRootOf(embark.transform));
                }
            }
            catch (Exception e)
            {
                // Fit catches and logs its own failures with the full exception, so this only sees
                // errors from the search or from BoatRootOf.
                DWLog.Warn("Gun port lids, FitAll: " + e.Message);
            }
        }

        internal static void Fit(Transform boatRoot)
        {
            if (boatRoot == null) return;
            DWPortBattery existing;
            // Unity's == treats a destroyed battery as null, so a boat whose battery was destroyed
            // is built again rather than skipped.
            if (_fitted.TryGetValue(boatRoot, out existing) && existing != null) return;
            try
            {
                DWPortBattery battery = Build(boatRoot);
                // A null result (no hull or no table) is not stored, so the boat is tried again on
                // the next FitAll.
                if (battery != null) _fitted[boatRoot] = battery;
            }
            catch (Exception e)
            {
                DWLog.Warn("Gun port lids on '" + boatRoot.name + "': " + e);
            }
        }

        internal static void Sweep()
        {
            // Runs at most every five seconds.
            if (Time.time < _nextSweep) return;
            _nextSweep = Time.time + 5f;
            List<Transform> alive = new List<Transform>();
            foreach (KeyValuePair<Transform, DWPortBattery> pair in _fitted)
                if (pair.Key != null && pair.Value != null) alive.Add(pair.Key);
            // Nothing was destroyed since the last pass, so the dictionary is left as it is.
            if (alive.Count == _fitted.Count) return;
            // _fitted is readonly, so the survivors are copied out and written back into the same
            // instance.
            Dictionary<Transform, DWPortBattery> kept = new Dictionary<Transform, DWPortBattery>();
            foreach (Transform key in alive) kept[key] = _fitted[key];
            _fitted.Clear();
            foreach (KeyValuePair<Transform, DWPortBattery> pair in kept) _fitted[pair.Key] = pair.Value;
        }

        private static DWPortBattery Build(Transform boatRoot)
        {
            // boat starts as the root and is narrowed below to the parent of the first embark
            // collider that has a walk collider; walk stays null when none has one.
            Transform boat = boatRoot;
            Transform walk = null;
            try
            {
                // walkCollider is read by reflection; if the field is absent, walkField is null
                // and every collider is skipped, and any exception leaves boat and walk as they
                // were.
                FieldInfo walkField = AccessTools.Field(typeof(BoatEmbarkCollider), "walkCollider");
                foreach (BoatEmbarkCollider embark in boatRoot.GetComponentsInChildren<BoatEmbarkCollider>(true))
                {
                    if (embark == null || walkField == null || embark.transform.parent == null) continue;
                    Transform walkCollider = walkField.GetValue(embark) as Transform;
                    if (walkCollider == null) continue;
                    walk = walkCollider;
                    boat = embark.transform.parent;
                    break;
                }
            }
            catch
            {
            }

            // The hull is the bulkiest solid mesh collider anywhere under the root, not only under
            // boat.
            MeshCollider hull = FindHull(boatRoot, boat);
            if (hull == null)
            {
                // Warned once per root name; the null return keeps the boat out of _fitted.
                if (_said.Add(boatRoot.name + ":hull")) DWLog.Warn("Gun port lids: no usable hull collider under '" + boatRoot.name + "' - no lids for her.");
                return null;
            }
            string meshName = hull.sharedMesh != null ? hull.sharedMesh.name : null;
            // Only the hull mesh name and the root's name decide the table.
            Port[] table = TableFor(meshName, boatRoot.name);
            if (table == null)
            {
                if (_said.Add(boatRoot.name + ":table")) DWLog.Info("Gun port lids: '" + boatRoot.name + "' (hull mesh '" + (hull.sharedMesh != null ? hull.sharedMesh.name : "?") + "') has no measured port table - not one of ours.");
                return null;
            }

            // The hull box is measured in boat's space, so the frame's axes are boat's local axes.
            Bounds box = LocalBox(hull, boat);
            Frame frame = FrameOf(boat, box);
            float halfBeam = box.size[frame.beam] * 0.5f;

            Material wood = null;
            try
            {
                // First choice is a material named with 'trim'. The renderQueue limit of 2500
                // keeps to Unity's opaque queues and leaves out transparent ones.
                Material trim = TrimMaterial(boatRoot);
                if (trim != null && trim.shader != null && trim.renderQueue <= 2500) wood = trim;
            }
            catch
            {
            }
            if (wood == null)
            {
                try
                {
                    // Second choice is a wearable material from the hull's renderer or the
                    // renderers near it, under the same opaque limit.
                    Material hullMaterial = HullMaterial(boatRoot, hull);
                    if (hullMaterial != null && hullMaterial.shader != null && hullMaterial.renderQueue <= 2500) wood = hullMaterial;
                }
                catch
                {
                }
            }
            // Last choice is the shared plank material from DWWood.
            if (wood == null) wood = DWWood.Plank();
            DWLog.Info("Port lids dressed in the ship's own trim: '" + (wood != null ? wood.name : "none") + "'.");
            // If even that gives nothing with a shader, a brown material is made from the shader
            // of the first enabled renderer found, so the lids can still render.
            if (wood == null || wood.shader == null)
            {
                Shader shader = null;
                foreach (MeshRenderer renderer in boatRoot.GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (renderer != null && renderer.enabled && renderer.sharedMaterial != null && renderer.sharedMaterial.shader != null)
                    {
                        shader = renderer.sharedMaterial.shader;
                        break;
                    }
                }
                if (shader != null)
                {
                    wood = new Material(shader);
                    wood.name = "DW_Plank_fallback";
                    wood.color = new Color(0.43f, 0.29f, 0.17f);
                }
            }
            DWLog.Info("Gun port lids: timber '" + (wood != null ? wood.name : "NONE") + "', shader '" + (wood != null && wood.shader != null ? wood.shader.name : "NONE") + "'. A lid draws nothing if either of those reads NONE.");
            // A negative determinant means an odd number of negative scales in boat's chain, which
            // flips handedness.
            DWLog.Info("Gun port lids: '" + boatRoot.name + "' matrix determinant " + boat.localToWorldMatrix.determinant.ToString("F3") + " (negative = mirrored rig).");
            string ancestry = "";
            Transform step = boat;
            // Walks at most 12 transforms from boat toward the scene root, prepending each one, so
            // the line reads from the highest ancestor down to boat, each with its local scale.
            for (int depth = 0; step != null && depth++ < 12; step = step.parent)
            {
                ancestry = step.name + " " + step.localScale.ToString("F2") + (step.parent != null ? "  <-  " : "") + ancestry;
            }
            DWLog.Info("  ancestry: " + ancestry);

            GameObject holder = new GameObject("DW_GUNPORTS");
            // The holder sits at the chosen parent's origin with no rotation, so each baked
            // LidPose is in effect expressed in that parent's local space.
            holder.transform.SetParent(DWPortPart.LidsParent(boatRoot, boat), false);
            holder.transform.localPosition = Vector3.zero;
            holder.transform.localRotation = Quaternion.identity;
            DWPortBattery battery = holder.AddComponent<DWPortBattery>();
            // The table is compared by reference. Only the Norvotec array selects the sloop model,
            // sizes and poses.
            bool sloop = table == Norvotec;
            string modelName = sloop ? "dw_port_lid_sloop" : "dw_port_lid_frigate";
            // authW and authH are the lid model's authored width and height; MakeLid divides the
            // port sizes by them to scale the model.
            float authW = sloop ? 0.49f : 0.78f;
            float authH = sloop ? 0.55f : 0.78f;
            LidPose[] baked = sloop ? NorvotecLids : AelasylLids;
            GameObject lidModel = DWBundle.LoadGunModel(modelName);
            DWLog.Info("Gun port lids: model '" + modelName + "' " + (lidModel != null ? "loaded from the bundle." : "MISSING from the bundle - plank fallback."));

            int hung = 0;
            // Side 0 is sgn +1 and side 1 is sgn -1. Each port is tried on both sides, so Norvotec
            // can hang at most 8 lids and Aelasyl 22.
            for (int side = 0; side < 2; side++)
            {
                float sgn = side == 0 ? 1f : -1f;
                for (int n = 0; n < table.Length; n++)
                {
                    DWPortLid lid = MakeLid(holder.transform, boat, walk, frame, table[n], sgn, halfBeam, wood, battery, lidModel, authW, authH, baked);
                    if (lid != null)
                    {
                        battery.Add(lid, side);
                        hung++;
                    }
                }
            }
            DWLog.Info("Gun port lids on '" + boatRoot.name + "': " + hung + " hung (" + table.Length + " a side), hull mesh '" + (hull.sharedMesh != null ? hull.sharedMesh.name : "?") + "'" + (DWPortPart.Has(boatRoot) ? " - in the shipyard as 'Gun Port Lids'." : "."));

            // Runs after every lid exists, so each lid's twin is moved under the walk parent when
            // DWPortPart supplies one.
            Transform walkParent = DWPortPart.WalkParent(boatRoot);
            if (walkParent != null)
            {
                foreach (DWPortLid lid in holder.GetComponentsInChildren<DWPortLid>(true)) lid.ReparentTwin(walkParent);
            }
            // Only the sloop gets the fore hatch and only Aelasyl the trim leveller; the trim
            // value falls back to 0.4 when no config entry is bound.
            if (sloop) DWForeHatch.Fit(boatRoot, boat, walk);
            float trimAft = DWConfig.AelasylTrimAft != null ? DWConfig.AelasylTrimAft.Value : 0.4f;
            if (table == Aelasyl) DWTrimLeveller.FitAelasyl(boatRoot, hull.transform, trimAft);

            // "XYZ"[index] turns an axis index into its letter, so len 2 logs keel=Z.
            DWLog.Info(string.Concat(new string[] {
                "  frame: keel=", "XYZ"[frame.len].ToString(),
                " height=", "XYZ"[frame.up].ToString(), frame.upSign < 0f ? "(inverted)" : "",
                " beam=", "XYZ"[frame.beam].ToString(),
                "   hull box centre ", box.center.ToString("F2"), " size ", box.size.ToString("F2"),
                "   parent '", boat.name, "' scale ", boat.lossyScale.ToString("F2")
            }));
            // Enumerating a Transform visits its direct children, here one hinge per lid; 'board'
            // is the name MakeLid gives the lid body.
            foreach (Transform child in holder.transform)
            {
                Transform board = child.Find("board");
                string detail = "  NO BOARD";
                if (board != null)
                {
                    MeshRenderer renderer = board.GetComponent<MeshRenderer>();
                    detail = "  board scale " + board.lossyScale.ToString("F3")
                        + "  renderer " + (renderer != null && renderer.enabled ? "on" : "OFF")
                        + "  mat " + (renderer != null && renderer.sharedMaterial != null ? renderer.sharedMaterial.name : "NONE");
                }
                DWLog.Info("  " + child.name + "  local " + child.localPosition.ToString("F2") + "  world " + child.position.ToString("F1") + detail);
            }
            return battery;
        }

        private static DWPortLid MakeLid(Transform parent, Transform boat, Transform walk, Frame f, Port p, float sgn, float halfBeam, Material wood, DWPortBattery battery, GameObject lidModel, float authW, float authH, LidPose[] baked)
        {
            // Ports whose opening is 5 cm or less tall or wide are skipped; Norvotec's first port
            // gives 1.74 - 1.14 = 0.60 m.
            float height = p.head - p.sill;
            if (height <= 0.05f || p.width <= 0.05f) return null;

            // LidPose is a struct, so pose is a copy and the lap adjustments below never change
            // the baked table.
            LidPose pose = default(LidPose);
            bool found = false;
            for (int n = 0; n < baked.Length; n++)
            {
                // Matches on the same side (a positive product of signs) and a keel within 1 cm,
                // so floating-point keels from the two tables still pair up.
                if (baked[n].sgn * sgn > 0f && Mathf.Abs(baked[n].keel - p.keel) < 0.01f)
                {
                    pose = baked[n];
                    found = true;
                    break;
                }
            }
            if (!found)
            {
                DWLog.Warn("Gun port lid " + (sgn > 0f ? "S " : "P ") + p.keel.ToString("F2") + ": no baked pose in the table - lid not hung.");
                return null;
            }

            float barrel = 0f;
            // authW is 0.78 for the frigate and 0.49 for the sloop, so only frigate lids look for
            // a lap entry.
            if (authW >= 0.6f)
            {
                for (int n = 0; n < AelasylLap.Length; n++)
                {
                    if (Mathf.Abs(AelasylLap[n].keel - p.keel) > 0.01f) continue;
                    // The closed pose's forward axis, with its holder-local y removed, is the
                    // outward direction; when that flattened vector is shorter than 1 cm, no shift
                    // is applied.
                    Vector3 outward = pose.closed * Vector3.forward;
                    outward.y = 0f;
                    if (outward.sqrMagnitude > 0.0001f) pose.pos += outward.normalized * AelasylLap[n].shift;
                    // Right-multiplying applies the ease in the hinge's own frame, about its local
                    // x axis after the closed rotation.
                    pose.closed = pose.closed * Quaternion.AngleAxis(AelasylLap[n].ease, Vector3.right);
                    // The barrel is set only when a lap entry matched; otherwise the lid gets two
                    // knuckles further down.
                    barrel = HingeBarrelRadius;
                    break;
                }
            }

            // The name carries side and keel, e.g. DW_PORTLID_S_-2.36; this hinge object holds the
            // closed pose and, at the end, the DWPortLid component.
            GameObject hinge = new GameObject("DW_PORTLID_" + (sgn > 0f ? "S" : "P") + "_" + p.keel.ToString("F2"));
            hinge.transform.SetParent(parent, false);
            hinge.transform.localPosition = pose.pos;
            hinge.transform.localRotation = pose.closed;
            DWLog.Info("    " + hinge.name + ": baked, deep-skirt  pos " + pose.pos.ToString("F2") + "  swing " + Quaternion.Angle(pose.closed, pose.open).ToString("F0") + " deg");

            GameObject board;
            if (lidModel != null)
            {
                board = UnityEngine.Object.Instantiate(lidModel);
                board.name = "board";
                board.transform.SetParent(hinge.transform, false);
                board.transform.localPosition = Vector3.zero;
                // Turns the model half a turn about local up, on top of the rotation it was
                // authored with.
                board.transform.localRotation = Quaternion.AngleAxis(180f, Vector3.up) * board.transform.localRotation;
                float skirt = 0.22f;
                // Scales the model to the port plus 10 cm of width and 22 cm of skirt along local
                // z. The Norvotec keel -2.36 port gives x = 0.59 / 0.49 ≈ 1.20 and z = 0.82 / 0.55
                // ≈ 1.49, with y left at 1.
                board.transform.localScale = new Vector3((p.width + 0.1f) / authW, 1f, (height + skirt) / authH);
                DWBundle.RepairShadersOn(board);
                if (wood != null)
                {
                    // Every renderer in the model takes the chosen material in place of the one
                    // the bundle supplied.
                    foreach (MeshRenderer renderer in board.GetComponentsInChildren<MeshRenderer>(true))
                        if (renderer != null) renderer.sharedMaterial = wood;
                }
            }
            else
            {
                // When the model is missing, a cube is used; its box collider is removed at once
                // so the collider added below is the only one.
                board = GameObject.CreatePrimitive(PrimitiveType.Cube);
                board.name = "board";
                UnityEngine.Object.DestroyImmediate(board.GetComponent<BoxCollider>());
                board.transform.SetParent(hinge.transform, false);
                // Lowered by half its height so its top edge lies on the hinge line and the slab
                // hangs below it, 12 cm taller than the opening.
                board.transform.localPosition = new Vector3(0f, -height * 0.5f, 0f);
                board.transform.localRotation = Quaternion.identity;
                board.transform.localScale = new Vector3(p.width + 0.1f, height + 0.12f, Thickness);
                MeshRenderer renderer = board.GetComponent<MeshRenderer>();
                if (renderer != null && wood != null) renderer.sharedMaterial = wood;
            }

            Transform meshHolder = null;
            // The collider goes on the first object in the board that has a mesh (the cube itself
            // in the fallback case), so that the mesh bounds and that object's scale line up.
            foreach (MeshFilter filter in board.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter != null && filter.sharedMesh != null)
                {
                    meshHolder = filter.transform;
                    break;
                }
            }
            if (meshHolder == null) meshHolder = board.transform;
            BoxCollider collider = meshHolder.gameObject.AddComponent<BoxCollider>();
            MeshFilter meshFilter = meshHolder.GetComponent<MeshFilter>();
            if (meshFilter != null && meshFilter.sharedMesh != null)
            {
                Bounds meshBounds = meshFilter.sharedMesh.bounds;
                collider.center = meshBounds.center;
                // The padding is 1 cm each way across the face and 3 cm each way in depth, in mesh
                // units before the object's scale applies.
                collider.size = meshBounds.size + new Vector3(0.02f, 0.02f, 0.06f);
            }
            // Gives the lid the layer of the first game button found. The trigger flag set there
            // is replaced on the next line, so the lid's collider stays solid.
            MatchGameInteractable(meshHolder.gameObject, collider);
            collider.isTrigger = false;

            // Knuckle offset from the hinge along local z is 0.1 for the sloop and 0.11 for the
            // frigate; span is the lid width including its 10 cm margin.
            float knuckleOut = authW < 0.6f ? 0.1f : 0.11f;
            float span = p.width + 0.1f;
            if (barrel > 0f)
            {
                GameObject hingeBarrel = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                hingeBarrel.name = "DW_HINGE_BARREL";
                UnityEngine.Object.DestroyImmediate(hingeBarrel.GetComponent<Collider>());
                hingeBarrel.transform.SetParent(hinge.transform, false);
                hingeBarrel.transform.localPosition = Vector3.zero;
                hingeBarrel.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
                // Unity's cylinder primitive is 1 unit across and 2 units long on local y, and the
                // 90 degree turn about z lays it along local x, so the barrel is 0.11 m thick and
                // exactly span long.
                hingeBarrel.transform.localScale = new Vector3(barrel * 2f, span * 0.5f, barrel * 2f);
                MeshRenderer barrelRenderer = hingeBarrel.GetComponent<MeshRenderer>();
                if (barrelRenderer != null) barrelRenderer.sharedMaterial = DWWood.Metal();

                // The plug is at least 10 cm wide and tall, starts 2 cm below the hinge, and is 18
                // cm deep, centred 9 cm back along -z; the first frigate port gives plugHeight
                // 0.74 with its centre at -0.39.
                float plugWidth = Mathf.Max(0.1f, p.width + 0.05f);
                float plugHeight = Mathf.Max(0.1f, height - 0.04f);
                GameObject plug = GameObject.CreatePrimitive(PrimitiveType.Cube);
                plug.name = "DW_PORTLID_PLUG";
                UnityEngine.Object.DestroyImmediate(plug.GetComponent<Collider>());
                plug.transform.SetParent(hinge.transform, false);
                plug.transform.localPosition = new Vector3(0f, -0.02f - plugHeight * 0.5f, -0.09f);
                plug.transform.localRotation = Quaternion.identity;
                plug.transform.localScale = new Vector3(plugWidth, plugHeight, 0.18f);
                MeshRenderer plugRenderer = plug.GetComponent<MeshRenderer>();
                if (plugRenderer != null && wood != null) plugRenderer.sharedMaterial = wood;
            }
            else
            {
                // Two knuckles sit at plus and minus 30% of span along the hinge line, each 0.065
                // m thick and 0.1 m long, given the primitive's 2-unit length.
                for (int side = -1; side <= 1; side += 2)
                {
                    GameObject knuckle = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                    knuckle.name = "DW_HINGE_KNUCKLE";
                    UnityEngine.Object.DestroyImmediate(knuckle.GetComponent<Collider>());
                    knuckle.transform.SetParent(hinge.transform, false);
                    knuckle.transform.localPosition = new Vector3(side * span * 0.3f, 0f, knuckleOut);
                    knuckle.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
                    knuckle.transform.localScale = new Vector3(0.065f, 0.05f, 0.065f);
                    MeshRenderer knuckleRenderer = knuckle.GetComponent<MeshRenderer>();
                    if (knuckleRenderer != null) knuckleRenderer.sharedMaterial = DWWood.Metal();
                }
            }

            // Init receives the board, the object that carries the collider, the walk collider,
            // the boat, the frame, the side and the open pose.
            DWPortLid portLid = hinge.AddComponent<DWPortLid>();
            portLid.Init(battery, board.transform, meshHolder.gameObject, walk, boat, f, sgn, pose.open);
            return portLid;
        }

        internal static void MatchGameInteractable(GameObject go, Collider col)
        {
            // FindObjectsOfType returns only active objects, and the first button that qualifies
            // decides both the layer and the trigger flag.
            int layer = -1;
            bool trigger = true;
            foreach (GoPointerButton button in UnityEngine.Object.FindObjectsOfType<GoPointerButton>())
            {
                // DWGunPortButton instances are skipped, so the sample always comes from a button
                // of another type.
                if (button == null || button is DWGunPortButton) continue;
                Collider buttonCollider = button.GetComponent<Collider>();
                if (buttonCollider == null) continue;
                layer = button.gameObject.layer;
                trigger = buttonCollider.isTrigger;
                break;
            }
            if (layer >= 0)
            {
                go.layer = layer;
                col.isTrigger = trigger;
            }
            else col.isTrigger = true;
        }

        /// <summary>
        /// Picks the mesh collider with the largest scaled volume: mesh bounds times the absolute
        /// lossy scale on each axis, ignoring rotation; bounds (2, 3, 12) at unit scale give 72.
        /// Triggers and layers 5, 13, 22, 23 and 24 are excluded, and Unity reserves layer 5 for
        /// UI. A strict comparison keeps the earlier collider on ties, and a zero volume is never
        /// chosen, so only flat colliders yields null.
        /// </summary>
        private static MeshCollider FindHull(Transform boatRoot, Transform boat)
        {
            MeshCollider best = null;
            float bestVolume = 0f;
            foreach (MeshCollider candidate in boatRoot.GetComponentsInChildren<MeshCollider>(true))
            {
                if (candidate == null || candidate.sharedMesh == null || candidate.isTrigger) continue;
                int layer = candidate.gameObject.layer;
                if (layer == 5 || layer == 13 || layer == 22 || layer == 23 || layer == 24) continue;
                Vector3 size = candidate.sharedMesh.bounds.size;
                Vector3 scale = candidate.transform.lossyScale;
                float volume = size.x * Mathf.Abs(scale.x) * size.y * Mathf.Abs(scale.y) * size.z * Mathf.Abs(scale.z);
                if (volume > bestVolume)
                {
                    bestVolume = volume;
                    best = candidate;
                }
            }
            return best;
        }

        /// <summary>
        /// Scans every renderer under the root, inactive ones included, and returns the first
        /// material whose name contains 'trim' in any case, has a shader and sits at queue 2500 or
        /// below. A null root or any exception yields null.
        /// </summary>
        internal static Material TrimMaterial(Transform boatRoot)
        {
            try
            {
                if (boatRoot == null) return null;
                foreach (MeshRenderer renderer in boatRoot.GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (renderer == null) continue;
                    Material[] materials = renderer.sharedMaterials;
                    if (materials == null) continue;
                    foreach (Material material in materials)
                    {
                        if (material == null || material.shader == null) continue;
                        if (material.renderQueue > 2500) continue;
                        if (material.name.ToLowerInvariant().Contains("trim")) return material;
                    }
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Three tries, each taking the first wearable material of a renderer: the hull's own
        /// object first, then every renderer under the hull's parent (which includes the hull's
        /// object again), then, among renderers named with HULL, TRIM or WALL, the one with the
        /// largest world bounding-box diagonal. Any exception yields null.
        /// </summary>
        private static Material HullMaterial(Transform boatRoot, Collider hull)
        {
            try
            {
                Material found = FromRenderer(hull != null ? hull.GetComponent<MeshRenderer>() : null);
                if (found != null) return found;
                if (hull != null && hull.transform.parent != null)
                {
                    foreach (MeshRenderer renderer in hull.transform.parent.GetComponentsInChildren<MeshRenderer>(true))
                    {
                        found = FromRenderer(renderer);
                        if (found != null) return found;
                    }
                }
                float biggest = 0f;
                Material best = null;
                foreach (MeshRenderer renderer in boatRoot.GetComponentsInChildren<MeshRenderer>(true))
                {
                    // A null renderer becomes an empty name and is skipped before its bounds are
                    // read.
                    string name = (renderer != null ? renderer.name : "").ToUpperInvariant();
                    if (!name.Contains("HULL") && !name.Contains("TRIM") && !name.Contains("WALL")) continue;
                    found = FromRenderer(renderer);
                    if (found == null) continue;
                    // renderer.bounds is the world-space box, so the comparison already includes
                    // each renderer's scale.
                    float size = renderer.bounds.size.magnitude;
                    if (size > biggest)
                    {
                        biggest = size;
                        best = found;
                    }
                }
                return best;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the first non-null material, in slot order, whose name passes Wearable; no
        /// shader or queue check is made here.
        /// </summary>
        private static Material FromRenderer(MeshRenderer r)
        {
            if (r == null) return null;
            Material[] materials = r.sharedMaterials;
            if (materials == null) return null;
            for (int n = 0; n < materials.Length; n++)
                if (materials[n] != null && Wearable(materials[n].name)) return materials[n];
            return null;
        }

        /// <summary>
        /// Rejects names that contain any of eight words in any case; a null name counts as empty
        /// and passes.
        /// </summary>
        private static bool Wearable(string name)
        {
            string upper = (name ?? "").ToUpperInvariant();
            return !upper.Contains("DAMAGE") && !upper.Contains("OVERLAY") && !upper.Contains("DIRT") && !upper.Contains("GLASS")
                && !upper.Contains("MASK") && !upper.Contains("SPLASH") && !upper.Contains("WATER") && !upper.Contains("FOAM");
        }

        private static float SkinAndNormal(Transform boat, Frame f, float sgn, float y, float z, float halfBeam, float spread, out Vector3 normalLocal)
        {
            Vector3 outward = Unit(f.beam) * sgn;
            normalLocal = outward;
            float reach = halfBeam * 1.35f + 1f;
            Vector3 direction = boat.TransformDirection(Unit(f.beam)) * -sgn;
            float[][] samples = { new float[] { y, z - spread }, new float[] { y, z + spread }, new float[] { y + spread, z } };
            Vector3 sum = Vector3.zero;
            float skin = -1f;
            int count = 0;
            foreach (float[] sample in samples)
            {
                Vector3 from = boat.TransformPoint(f.Point(sgn * reach, sample[0], sample[1]));
                RaycastHit[] hits = Physics.RaycastAll(from, direction, reach, -1, QueryTriggerInteraction.Ignore);
                float nearest = float.MaxValue;
                int nearestIndex = -1;
                for (int n = 0; n < hits.Length; n++)
                {
                    Collider hit = hits[n].collider;
                    if (hit == null) continue;
                    int layer = hit.gameObject.layer;
                    if (layer == 13 || layer == 5) continue;
                    if (hits[n].distance < nearest)
                    {
                        nearest = hits[n].distance;
                        nearestIndex = n;
                    }
                }
                if (nearestIndex < 0) continue;
                Vector3 normal = boat.InverseTransformDirection(hits[nearestIndex].normal);
                if (Vector3.Dot(normal, outward) < 0f) normal = -normal;
                if (Vector3.Dot(normal.normalized, outward) < 0.5f) continue;
                sum += normal.normalized;
                count++;
                float depth = reach - nearest;
                if (depth > skin) skin = depth;
            }
            if (count > 0 && sum.sqrMagnitude > AelasylTrimAftM)
            {
                Vector3 average = sum.normalized;
                float angle = Vector3.Angle(outward, average);
                if (angle > 15f) average = Vector3.Slerp(outward, average, 15f / angle).normalized;
                normalLocal = average;
            }
            return skin;
        }

        private static float SkinAt(Transform boat, Frame f, float sgn, float y, float z, float halfBeam)
        {
            float reach = halfBeam * 1.35f + 1f;
            Vector3 from = boat.TransformPoint(f.Point(sgn * reach, y, z));
            Vector3 direction = boat.TransformDirection(Unit(f.beam)) * -sgn;
            RaycastHit[] hits = Physics.RaycastAll(from, direction, reach, -1, QueryTriggerInteraction.Ignore);
            float nearest = float.MaxValue;
            for (int n = 0; n < hits.Length; n++)
            {
                Collider hit = hits[n].collider;
                if (hit == null) continue;
                int layer = hit.gameObject.layer;
                if (layer == 13 || layer == 5) continue;
                if (hits[n].distance < nearest) nearest = hits[n].distance;
            }
            if (nearest == float.MaxValue) return -1f;
            return reach - nearest;
        }

        /// <summary>
        /// Basis vector for axis 0, 1 or 2; Vector3's indexer throws for any other value.
        /// </summary>
        internal static Vector3 Unit(int axis)
        {
            Vector3 unit = Vector3.zero;
            unit[axis] = 1f;
            return unit;
        }

        private static Vector3 Abs(Vector3 v)
        {
            return new Vector3(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));
        }

        internal static Frame FrameOf(Transform space, Bounds box)
        {
            Frame frame = default(Frame);
            frame.len = 0;
            // The longest side of the box becomes the keel; the strict comparisons send a tie to
            // the lower axis, x before y before z.
            if (box.size.y > box.size[frame.len]) frame.len = 1;
            if (box.size.z > box.size[frame.len]) frame.len = 2;
            // The other two axes are taken cyclically after len, so len 2 gives first 0 and second
            // 1.
            int first = (frame.len + 1) % 3;
            int second = (frame.len + 2) % 3;
            float firstUp = Vector3.Dot(space.TransformDirection(Unit(first)), Vector3.up);
            float secondUp = Vector3.Dot(space.TransformDirection(Unit(second)), Vector3.up);
            // The axis whose world direction has the larger dot product with world up, by
            // magnitude, becomes the height axis; a tie goes to first. A box of (2, 3, 12) on an
            // upright boat gives len 2, up 1, beam 0 and upSign +1; capsized, the dot is near -1
            // and upSign becomes -1.
            if (Mathf.Abs(firstUp) >= Mathf.Abs(secondUp))
            {
                frame.up = first;
                frame.beam = second;
                frame.upSign = Mathf.Sign(firstUp);
            }
            else
            {
                frame.up = second;
                frame.beam = first;
                frame.upSign = Mathf.Sign(secondUp);
            }
            if (frame.upSign == 0f) frame.upSign = 1f;
            return frame;
        }

        /// <summary>
        /// Measures a mesh collider's bounds in another transform's space: each corner of the mesh
        /// bounds goes from local to world to space, and the result encloses all eight, so rotation
        /// between the frames widens it. A collider that is not a mesh collider, or has no mesh,
        /// gives the default box with zero centre and size.
        /// </summary>
        internal static Bounds LocalBox(Collider c, Transform space)
        {
            Bounds box = default(Bounds);
            bool started = false;
            MeshCollider meshCollider = c as MeshCollider;
            if (meshCollider == null || meshCollider.sharedMesh == null) return box;
            Bounds meshBounds = meshCollider.sharedMesh.bounds;
            // Bits 0, 1 and 2 of corner choose min or max on x, y and z, so 0 to 7 covers each
            // corner once; corner 5 is (max.x, min.y, max.z).
            for (int corner = 0; corner < 8; corner++)
            {
                Vector3 local = new Vector3(
                    (corner & 1) == 0 ? meshBounds.min.x : meshBounds.max.x,
                    (corner & 2) == 0 ? meshBounds.min.y : meshBounds.max.y,
                    (corner & 4) == 0 ? meshBounds.min.z : meshBounds.max.z);
                Vector3 point = space.InverseTransformPoint(c.transform.TransformPoint(local));
                if (!started)
                {
                    // The first corner seeds a zero-size box, so Encapsulate does not also take in
                    // the default box's origin.
                    box = new Bounds(point, Vector3.zero);
                    started = true;
                }
                else box.Encapsulate(point);
            }
            return box;
        }
    }
}
