/*
 * Fits a sliding lid onto a boat's bow deck and lets the player open and close it. The lid mesh is
 * decoded once from base64 byte arrays and cached. Fit places the lid under the boat at a seat
 * pose that ComputeSeat writes into static fields, then adds a material, collider, optional cap
 * block, button and lid behaviour. The nested DWHatchLid reads those same static seat fields to
 * slide the lid, and each frame keeps a thin twin collider under a separate walk transform in step
 * with it. ComputeSeat must therefore run before any slide or cap reads the seat.
 */
using System;
using System.Collections;
using System.Reflection;
using UnityEngine;

namespace DangerousWaters
{
    /// Fore hatch: a sliding lid fitted to the bow deck.
    ///
    /// THE MESH LIVES IN CODE.
    ///   The lid's vertices, normals, UVs and triangles are embedded as base64,
    ///   so the lid cannot go missing from the mod's folder. The decode runs once,
    ///   when the boat is fitted.
    internal static class DWForeHatch
    {
        /// <summary>
        /// Stretch applied to the lid's local X and Y (Z stays 1). ComputeSeat scales the mesh
        /// centre by the same factors, and Cap divides by ScaleL to turn metres into mesh units, so
        /// all three agree.
        /// </summary>
        private const float ScaleW = 1.1525f;
        private const float ScaleL = 1.5889f;
        /// <summary>
        /// Length of one open or close slide, measured in Time.time seconds.
        /// </summary>
        private const float SlideSeconds = 1.5f;

        /// <summary>
        /// Boat-local lid positions before pivot compensation. Open minus closed is (1.899, 0.135,
        /// 0), so opening moves the lid about 1.9 m along +X and rises 0.135 m.
        /// </summary>
        private static readonly Vector3 ClosedPos = new Vector3(5.54810f, 1.01720f, 0.00000f);
        private static readonly Vector3 OpenPos = new Vector3(7.44710f, 1.15220f, 0.00000f);
        /// <summary>
        /// Slide uses _seatRot at both ends, so the lid moves without turning.
        /// </summary>
        private static readonly Quaternion ClosedRot =
            new Quaternion(0.481944f, 0.517427f, 0.481944f, -0.517427f);
        private static readonly Quaternion OpenRot = new Quaternion(0.481944f, 0.517427f, 0.481944f, -0.517427f);
        /// <summary>
        /// Right-multiplied onto ClosedRot in ComputeSeat, so the half turn is about the lid's own
        /// local Z axis rather than the boat's.
        /// </summary>
        private static readonly Quaternion Turn180 = Quaternion.AngleAxis(180f, Vector3.forward);

        /// <summary>
        /// Static seat pose, one copy for every fitted boat. It holds the baked values until
        /// ComputeSeat overwrites it, and each later Fit call recomputes it.
        /// </summary>
        private static Vector3 _seatClosed = ClosedPos;
        private static Vector3 _seatOpen = OpenPos;
        private static Quaternion _seatRot = ClosedRot;

        private static void ComputeSeat(Mesh lidMesh)
        {
            // A missing config entry counts as turned; only an explicit false keeps the baked
            // orientation.
            bool turned = DWConfig.HatchTurned == null || DWConfig.HatchTurned.Value;
            _seatRot = turned ? ClosedRot * Turn180 : ClosedRot;
            Vector3 pivot = Vector3.zero;
            if (turned && lidMesh != null)
            {
                // Spinning about the mesh origin would move her centre; shift back so she turns in place.
                Vector3 centre = Vector3.Scale(lidMesh.bounds.center, new Vector3(ScaleW, ScaleL, 1f));
                // The unturned rotation puts the scaled mesh centre c at ClosedRot*c and the
                // turned one puts it at _seatRot*c. Adding the difference puts the centre back
                // where it was. Scale goes in first because Unity applies localScale before
                // rotation. Example: a centre on the local Z axis is unmoved by a turn about Z, so
                // pivot comes out zero.
                pivot = ClosedRot * centre - _seatRot * centre;
            }
            // Both ends get the same offset, so the slide vector stays OpenPos minus ClosedPos
            // whether or not the lid is turned.
            _seatClosed = ClosedPos + pivot;
            _seatOpen = OpenPos + pivot;
            DWLog.Info("Fore hatch: seated " + (turned ? "TURNED end for end" : "as baked") +
                ", pivot compensated by " + pivot.ToString("F3") + ".");

            // Pitch is the asin of the rotated forward axis's X component. The clamp keeps asin
            // defined if rounding pushes the value just past ±1. A change under 0.05 degrees
            // counts as held.
            float pitchBefore = Mathf.Asin(Mathf.Clamp((ClosedRot * Vector3.forward).x, -1f, 1f)) * Mathf.Rad2Deg;
            float pitchAfter = Mathf.Asin(Mathf.Clamp((_seatRot * Vector3.forward).x, -1f, 1f)) * Mathf.Rad2Deg;
            if (Mathf.Abs(pitchAfter - pitchBefore) < 0.05f)
                DWLog.Info("Fore hatch: pitch held through the turn - " + pitchBefore.ToString("+0.000;-0.000") +
                    " deg before, " + pitchAfter.ToString("+0.000;-0.000") +
                    " deg after (signed along the keel). She lies on her frame at the same angle as the deck she is cut into.");
            else
                DWLog.Warn("Fore hatch: THE TURN CHANGED HER PITCH - " + pitchBefore.ToString("+0.000;-0.000") +
                    " deg before, " + pitchAfter.ToString("+0.000;-0.000") + " deg after (signed along the keel). Expect a wedge of " +
                    Mathf.Abs(pitchAfter - pitchBefore).ToString("F2") + " deg at one end. The spin is not staying in her own plane.");

            // The pivot cancels out here, so slideV is (1.899, 0.135, 0) with these constants and
            // the bow branch is taken.
            Vector3 slideV = _seatOpen - _seatClosed;
            if (slideV.x > 0f)
                DWLog.Info("Fore hatch: opens TOWARD THE BOW - travel " + slideV.ToString("F3") + " boat-local, " +
                    slideV.magnitude.ToString("F2") + "m along the keel.");
            else
                DWLog.Warn("Fore hatch: OPENS TOWARD THE STERN - travel " + slideV.ToString("F3") +
                    ". That is wrong; she is a fore hatch and should slide to the bow. The baked closed and open positions have drifted apart.");
        }

        // ---------- mesh ----------
        private static Mesh LidMesh()
        {
            // Cached after the first decode. Fit calls this twice, once through ComputeSeat and
            // once for the MeshFilter, and gets the same Mesh both times.
            if (_mesh != null) return _mesh;
            byte[] pb = Convert.FromBase64String(PosB64);
            byte[] nb = Convert.FromBase64String(NrmB64);
            byte[] ub = Convert.FromBase64String(UvB64);
            byte[] ib = Convert.FromBase64String(IdxB64);
            // Each position and normal is three 4-byte floats (12 bytes) and each UV is two (8
            // bytes). The count comes from positions alone: a vertex past the normals reuses the
            // last one; shorter UV data makes BitConverter throw. BitConverter reads in the machine's byte order.
            int n = pb.Length / 12;
            Vector3[] v = new Vector3[n];
            Vector3[] nn = new Vector3[n];
            Vector2[] uv = new Vector2[n];
            for (int i = 0; i < n; i++)
            {
                v[i] = new Vector3(BitConverter.ToSingle(pb, i * 12), BitConverter.ToSingle(pb, i * 12 + 4), BitConverter.ToSingle(pb, i * 12 + 8));
                nn[i] = i * 12 + 12 <= nb.Length ? new Vector3(BitConverter.ToSingle(nb, i * 12), BitConverter.ToSingle(nb, i * 12 + 4), BitConverter.ToSingle(nb, i * 12 + 8)) : nn[i - 1];
                uv[i] = new Vector2(BitConverter.ToSingle(ub, i * 8), BitConverter.ToSingle(ub, i * 8 + 4));
            }
            // Indices are unsigned 16-bit, two bytes each, so the lid can address at most 65536
            // vertices. An odd trailing byte is dropped by the integer division.
            int[] tri = new int[ib.Length / 2];
            for (int i = 0; i < tri.Length; i++) tri[i] = BitConverter.ToUInt16(ib, i * 2);
            _mesh = new Mesh();
            _mesh.name = "DW_GAL_fore_hatch";
            // Vertices go in before triangles because Unity checks triangle indices against the
            // vertex count already set.
            _mesh.vertices = v;
            _mesh.normals = nn;
            _mesh.uv = uv;
            _mesh.triangles = tri;
            // These bounds feed the pivot in ComputeSeat, the BoxCollider in Fit and the cap
            // placement in Cap.
            _mesh.RecalculateBounds();


            return _mesh;
        }

        // ---------- fit ----------
        internal static void Fit(Transform boatRoot, Transform boat, Transform walk)
        {
            // Builds the lid hierarchy under the boat. Any exception is logged as a warning, and
            // whatever objects were already created stay in the scene.
            try
            {
                // A child named DW_FOREHATCH marks a boat that is already fitted, so repeated
                // calls do not stack lids.
                if (boat == null || boat.Find("DW_FOREHATCH") != null) return;

                var holder = new GameObject("DW_FOREHATCH");
                holder.transform.SetParent(boat, false);
                var go = new GameObject("DW_FOREHATCH_LID");
                go.transform.SetParent(holder.transform, false);
                // Must come before the pose assignments below, because it is what writes
                // _seatClosed and _seatRot.
                ComputeSeat(LidMesh());
                go.transform.localPosition = _seatClosed;
                go.transform.localRotation = _seatRot;
                go.transform.localScale = new Vector3(ScaleW, ScaleL, 1f);

                var mf = go.AddComponent<MeshFilter>();
                mf.sharedMesh = LidMesh();
                var mr = go.AddComponent<MeshRenderer>();
                Material trim = null;
                // A failed trim lookup is swallowed. The wood material is used when no trim comes
                // back or the trim has no shader.
                try { trim = DWGunPort.TrimMaterial(boatRoot); } catch { }
                mr.sharedMaterial = (trim != null && trim.shader != null) ? trim : DWWood.Wood();

                // The box is sized in mesh space, so the lid's ScaleW × ScaleL scale stretches it
                // along with the mesh. The padding adds 2 cm on X and Y and 4 cm on Z.
                var col = go.AddComponent<BoxCollider>();
                var b = mf.sharedMesh.bounds;
                col.center = b.center;
                col.size = b.size + new Vector3(0.02f, 0.02f, 0.04f);
                DWGunPort.MatchGameInteractable(go, col);
                // Set after MatchGameInteractable, so the lid starts solid whatever that call
                // leaves. SyncTwin later switches it with the open flag.
                col.isTrigger = false;

                // Receives the trim or wood material actually chosen above.
                Cap(go, mf.sharedMesh, mr.sharedMaterial);
                TrapdoorCensus(boatRoot);

                // Added last because Init reads the BoxCollider created above to size the walk
                // twin.
                var lid = go.AddComponent<DWHatchLid>();
                lid.Init(walk, boat);
                DWLog.Info("Fore hatch baked onto '" + boatRoot.name + "': closed " + ClosedPos.ToString("F2") + ", opens +1.90 fore onto the deck slope.");
            }
            catch (Exception e) { DWLog.Warn("Fore hatch: " + e.Message); }
        }

        // Logs every trapdoor on the boat with the size of its walk box, read off the
        // button's walkCol field, so thick boxes that block a companionway can be spotted.
        private static void TrapdoorCensus(Transform boatRoot)
        {
            try
            {
                if (boatRoot == null) return;
                FieldInfo walkField = null;
                try
                {
                    // Public and non-public flags so a private field is found too. If the field
                    // cannot be found, walkField stays null and every door logs that it has no
                    // walk box.
                    walkField = typeof(GPButtonTrapdoor).GetField("walkCol", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                }
                catch { }
                // true includes inactive trapdoors in the census.
                GPButtonTrapdoor[] doors = boatRoot.GetComponentsInChildren<GPButtonTrapdoor>(true);
                if (doors == null || doors.Length == 0) return;
                DWLog.Info("Trapdoor census on '" + boatRoot.name + "': " + doors.Length.ToString() +
                    " trapdoor(s). A walk box about 0.30 thick is the fault Tomas fixed on cabin_hatch; his fix covers that one name only.");
                foreach (GPButtonTrapdoor door in doors)
                {
                    if (door == null) continue;
                    // The as-cast yields null when the field holds something other than a
                    // Transform, which sends that door to the no-walk-box line.
                    Transform walkT = walkField != null ? walkField.GetValue(door) as Transform : null;
                    BoxCollider box = walkT != null ? walkT.GetComponent<BoxCollider>() : null;
                    if (box == null)
                    {
                        DWLog.Info("  '" + door.gameObject.name + "' - no walk box found.");
                    }
                    else
                    {
                        // A box counts as thick when even its smallest side exceeds 0.15. For
                        // example, size (1.2, 0.8, 0.30) gives 0.30 and is flagged, while (1.2,
                        // 0.8, 0.06) gives 0.06 and is slim.
                        float thinnest = Mathf.Min(box.size.x, Mathf.Min(box.size.y, box.size.z));
                        DWLog.Info("  '" + door.gameObject.name + "' walk box centre " + box.center.ToString("F3") + " size " +
                            box.size.ToString("F3") + (thinnest > 0.15f ? "  <- THICK. This one can block the companionway." : "  (already slim)"));
                    }
                }
            }
            catch (Exception e) { DWLog.Warn("Trapdoor census: " + e.Message); }
        }

        // A trim-coloured block across the bow end of the lid, sized from the config.
        private static void Cap(GameObject lid, Mesh lidMesh, Material trim)
        {
            try
            {
                // With no height entry there is no cap and nothing is logged. A height at or below
                // 0.001 counts as zero.
                if (DWConfig.HatchCapHeight == null) return;
                float height = DWConfig.HatchCapHeight.Value;
                if (height <= 0.001f)
                {
                    DWLog.Info("Fore hatch cap: height is zero - no cap fitted.");
                    return;
                }
                // Missing thickness or nudge entries fall back to 0.05 m and 0 m.
                float thick = DWConfig.HatchCapThickness != null ? DWConfig.HatchCapThickness.Value : 0.05f;
                float nudge = DWConfig.HatchCapNudge != null ? DWConfig.HatchCapNudge.Value : 0f;
                Bounds b = lidMesh.bounds;
                // Picks the mesh end whose local +Y or -Y direction points toward boat +X, the way
                // the lid opens.
                float side = (_seatRot * Vector3.up).x >= 0f ? 1f : -1f;
                GameObject cap = GameObject.CreatePrimitive(PrimitiveType.Cube);
                // The cube's own collider is removed, so hits on the lid land only on the lid's
                // BoxCollider.
                UnityEngine.Object.Destroy(cap.GetComponent<Collider>());
                cap.name = "DW_FOREHATCH_CAP";
                cap.transform.SetParent(lid.transform, false);
                // The cap sits under the lid and inherits its scale. X uses the raw mesh width, so
                // it ends up as wide as the lid. Y is divided by ScaleL so the world thickness
                // equals the config value. Example: 0.05 m / 1.5889 ≈ 0.0315 local, which becomes
                // 0.05 m after scaling. Z is unscaled.
                cap.transform.localScale = new Vector3(b.size.x, thick / ScaleL, height);
                // Along Y the cap sits just past the mesh edge: the mesh half-length plus half the
                // cap thickness, plus the nudge, all converted to mesh units. Along Z it spans
                // from b.center.z down by the full height.
                cap.transform.localPosition = new Vector3(b.center.x,
                    b.center.y + side * (b.extents.y + thick * 0.5f / ScaleL) + side * (nudge / ScaleL),
                    b.center.z - height * 0.5f);
                var capRenderer = cap.GetComponent<MeshRenderer>();
                // The trim argument is the renderer's chosen material, so the cap matches the lid.
                if (capRenderer != null && trim != null) capRenderer.sharedMaterial = trim;
                DWLog.Info("Fore hatch cap: fitted at the " + (side > 0f ? "mesh +Y" : "mesh -Y") + " end (that is the bow end) - height " +
                    height.ToString("F3") + "m, thickness " + thick.ToString("F3") + "m, nudge " + nudge.ToString("F3") +
                    "m. All three live in F1 under Fore hatch - move them until she looks right and tell me the numbers.");
            }
            catch (Exception e) { DWLog.Warn("Fore hatch cap: " + e.Message); }
        }

        private const string PosB64 =
            "mJLiPgt3mD7LUZC83rrFPgt3mD7LUZC83rrFPnNnlj4wnqA9mJLiPt1Blz4VYR49mJLiPn4elj5L0bs93rrFPhZElT53nwY+5oukPg6vlD4YZyI+5oukPmzSlT51Ldg9H9tuPuA+lD51UDc+H9tuPj9ilT4VAAE+9G5ZsuA+lD51UDc+Txpbsj5ilT4VAAE+Ittuvj5ilT4VAAE+Ittuvt8+lD51UDc+54ukvmvSlT51Ldg954ukvg2vlD4YZyI+3rrFvnJnlj4wnqA93rrFvhRElT53nwY+mJLivn0elj5L0bs9mJLivttBlz4VYR49mJLivgl3mD7LUZC83rrFvgl3mD7LUZC83rrFPgt3mD7LUZC84LrFPmxjTb8gHpG84LrFPmxjTb9Ul6A93rrFPnNnlj4wnqA9mZLiPmxjTb8gHpG8mJLiPgt3mD7LUZC8mJLiPt1Blz4VYR49mZLiPmxjTb/ALh49mZLiPppLXL8gHpG8mZLiPppLXL/ALh49mZLiPppLXL+L0Ls9mZLiPmxjTb+L0Ls9mJLiPn4elj5L0bs93rrFPgt3mD7LUZC8mJLiPgt3mD7LUZC8mZLiPmxjTb8gHpG84LrFPmxjTb8gHpG84LrFPppLXL8gHpG8mZLiPppLXL8gHpG86IukPmxjTb8gHpG86IukPppLXL8gHpG8I9tuPmxjTb8gHpG8I9tuPppLXL8gHpG8+XghM2xjTb8gHpG8mGcsM5pLXL8gHpG8HttuvppLXL8gHpG8HttuvmxjTb8gHpG85IukvppLXL8gHpG85IukvmxjTb8gHpG83brFvppLXL8gHpG83brFvmxjTb8gHpG8l5LivmxjTb8gHpG8l5LivppLXL8gHpG83rrFvgl3mD7LUZC8mJLivgl3mD7LUZC84LrFPppLXL8gHpG8mZLiPppLXL8gHpG8mZLiPppLXL/ALh494LrFPppLXL9Ul6A96IukPppLXL8gHpG84LrFPppLXL9AqAY+mZLiPppLXL+L0Ls96IukPppLXL8VM9g9I9tuPppLXL8gHpG86IukPppLXL8fdiI+I9tuPppLXL+aBwE+I9tuPppLXL8vZDc+mGcsM5pLXL8gHpG8mGcsM5pLXL+aBwE+mGcsM5pLXL8vZDc+HttuvppLXL8vZDc+HttuvppLXL+aBwE+HttuvppLXL8gHpG85IukvppLXL8fdiI+5IukvppLXL8VM9g95IukvppLXL8gHpG83brFvppLXL9AqAY+3brFvppLXL9Ul6A93brFvppLXL8gHpG8l5LivppLXL/ALh49l5LivppLXL+L0Ls9l5LivppLXL8gHpG84LrFPmxjTb9Ul6A95oukPmzSlT51Ldg93rrFPnNnlj4wnqA96IukPmxjTb93QdY9H9tuPj9ilT4VAAE+I9tuPmxjTb956f89Txpbsj5ilT4VAAE++XghM2xjTb/gQwM+HttuvmxjTb956f89Ittuvj5ilT4VAAE+5IukvmxjTb93QdY954ukvmvSlT51Ldg93brFvmxjTb9Ul6A93rrFvnJnlj4wnqA94LrFPmxjTb8gHpG86IukPmxjTb93QdY94LrFPmxjTb9Ul6A96IukPmxjTb8gHpG8I9tuPmxjTb956f89I9tuPmxjTb8gHpG8+XghM2xjTb/gQwM++XghM2xjTb8gHpG8HttuvmxjTb8gHpG8HttuvmxjTb956f895IukvmxjTb8gHpG85IukvmxjTb93QdY93brFvmxjTb8gHpG83brFvmxjTb9Ul6A93rrFvgl3mD7LUZC83rrFvnJnlj4wnqA93brFvmxjTb9Ul6A93brFvmxjTb8gHpG8l5LivmxjTb8gHpG8mJLivttBlz4VYR49mJLivgl3mD7LUZC8l5LivmxjTb/ALh49l5LivppLXL8gHpG8l5LivppLXL/ALh49l5LivppLXL+L0Ls9l5LivmxjTb+L0Ls9mJLivn0elj5L0bs94LrFPmxjTb9AqAY+mZLiPmxjTb+L0Ls9mJLiPn4elj5L0bs9mZLiPppLXL+L0Ls94LrFPppLXL9AqAY+3rrFPhZElT53nwY+6IukPppLXL8fdiI+6IukPmxjTb8fdiI+5oukPg6vlD4YZyI+I9tuPppLXL8vZDc+I9tuPmxjTb8vZDc+H9tuPuA+lD51UDc+mGcsM5pLXL8vZDc++XghM2xjTb8vZDc+9G5ZsuA+lD51UDc+Ittuvt8+lD51UDc+HttuvmxjTb8vZDc+HttuvppLXL8vZDc+54ukvg2vlD4YZyI+5IukvmxjTb8fdiI+5IukvppLXL8fdiI+3rrFvhRElT53nwY+3brFvmxjTb9AqAY+3brFvppLXL9AqAY+mJLivn0elj5L0bs9l5LivppLXL+L0Ls9l5LivmxjTb+L0Ls9";

        private const string NrmB64 =
            "AAAAAIXGfz/Ngys9AAAAAIXGfz/Ngys9AAAAAIXGfz9Fgys9AAAAAIXGfz+Xgys9AAAAAIXGfz8igys9AAAAAIXGfz8dgys9AAAAAIXGfz+1gys9AAAAAIXGfz+Cgys9AAAAAIXGfz94gys9AAAAAIXGfz+Pgys9AAAAAIXGfz8/gys9AAAAAIXGfz8/gys9AAAAAIXGfz+kgys9AAAAAIXGfz+hgys9AAAAAIXGfz+2gys9AAAAAIXGfz+1gys9AAAAAIXGfz+rgys9AAAAAIXGfz+8gys9AAAAAIXGfz/Jgys9AAAAAIXGfz96gys9AAAAAIXGfz9Zgys9AAAAAIXGfz9Zgys9AACAvwAAAAAAAAAAAACAvwAAAAAAAAAAAACAvwAAAAAAAAAAAACAvwAAAAAAAAAAAACAPwAAAAAAAAAAAACAPwAAAAAAAAAAAACAPwAAAAAAAAAAAACAPwAAAAAAAAAAAACAPwAAAAAAAAAAAACAPwAAAAAAAAAAAACAPwAAAAAAAAAAAACAPwAAAAAAAAAAAAAAABm+uTgAAIC/AAAAABm+uTgAAIC/AAAAABm+OTgAAIC/AAAAACKo9zcAAIC/AAAAAAAAAAAAAIC/AAAAAAAAAAAAAIC/AAAAAAAAAAAAAIC/AAAAAAAAAAAAAIC/AAAAAAAAAAAAAIC/AAAAAAAAAAAAAIC/AAAAAAAAAAAAAIC/AAAAAAAAAAAAAIC/AAAAAAAAAAAAAIC/AAAAAAAAAAAAAIC/AAAAAAAAAAAAAIC/AAAAAAAAAAAAAIC/AAAAAAAAAAAAAIC/AAAAACmo9zcAAIC/AAAAAB++OTgAAIC/AAAAAAAAAAAAAIC/AAAAAB++uTgAAIC/AAAAAB++uTgAAIC/AAAAAAAAgL8AAAAAAAAAAAAAgL8AAAAAAAAAAAAAgL8AAAAAAAAAAAAAgL8AAAAAAAAAAAAAgL8AAAAAAAAAAAAAgL8AAAAAAAAAAAAAgL8AAAAAAAAAAAAAgL8AAAAAAAAAAAAAgL8AAAAAAAAAAAAAgL8AAAAAAAAAAAAAgL8AAAAAAAAAAAAAgL8AAAAAAAAAAAAAgL8AAAAAAAAAAAAAgL8AAAAAAAAAAAAAgL8AAAAAAAAAAAAAgL8AAAAAAAAAAAAAgL8AAAAAAAAAAAAAgL8AAAAAAAAAAAAAgL8AAAAAAAAAAAAAgL8AAAAAAAAAAAAAgL8AAAAAAAAAAAAAgL8AAAAAAAAAAAAAgL8AAAAAAAAAAAAAgL8AAAAAAAAAAAAAgL8AAAAAAAAAAAAAgL8AAAAAAAAAAAAAgL8AAAAAcdDCvnCM0jmHvmy/jY2WvmxdLzqqrnS/cdDCvnCM0jmHvmy/MJGWvi9IJzobrnS/UN+LvT44Hrn6Zn+/jeOLvfVXKznwZn+/AAAAAMnKDrr+/3+/AAAAAMnKDrr+/3+/F+SLPWMdG7nuZn+/Vd+LPYkVHrn6Zn+/NZGWPngYLzobrnS/vY2WPlOdVTqhrnS/ddDCPuGR0jmFvmy/ddDCPuGR0jmFvmy/AAAAAAAAgD8AAAAAAAAAAAAAgD8AAAAAAAAAAAAAgD8AAAAAAAAAAAAAgD8AAAAAAAAAAAAAgD8AAAAAAAAAAAAAgD8AAAAAAAAAAAAAgD8AAAAAAAAAAAAAgD8AAAAAAAAAAAAAgD8AAAAAAAAAAAAAgD8AAAAAAAAAAAAAgD8AAAAAAAAAAAAAgD8AAAAAAAAAAAAAgD8AAAAAAAAAAAAAgD8AAAAAAACAPwAAAAAAAAAAAACAPwAAAAAAAAAAAACAPwAAAAAAAAAAAACAPwAAAAAAAAAAAACAvwAAAAAAAAAAAACAvwAAAAAAAAAAAACAvwAAAAAAAAAAAACAvwAAAAAAAAAAAACAvwAAAAAAAAAAAACAvwAAAAAAAAAAAACAvwAAAAAAAAAAAACAvwAAAAAAAAAAAACAvwAAAAAAAAAAHpj3PoMWyzeWE2A/Fa8TPwAAAAA5G1E/iakTP5Y+STclH1E/orQTPwAAAABOF1E/g5v3PgAAAACmEmA/+pH3PrWD1DdIFWA/1SKYPgAAAAD6b3Q/BRqYPprSSDhacXQ/dhiYPsiNUDiYcXQ/KRCCPQAAAAC1e38/O/uBPajCBzjge38/o/OBPehyhzjwe38/AAAAAAAAAAAAAIA/AAAAAL6JEDgAAIA/AAAAAL6JkDgAAIA/r/OBvVq4hzjue38/Q/uBveMSeDjge38/3PWBvVkGkjfqe38/hxiYvs0OdLiVcXQ/AxqYvsezRjhacXQ/0CKYvgAAAAD8b3Q/upf3vmYn1DeyE2A/FJj3vrpgyjeYE2A/t6z3vgAAAADkDWA/h6kTv6fFSDclH1E/m7QTvwAAAABSF1E/Ea8TvwAAAAA8G1E/";

        private const string UvB64 =
            "nFCiPm1oSz+cUKI+gRRLPzsyoT6BFEs/yaihPm1oSz+hCqE+bWhLPxOUoD6BFEs/L0OgPvOzSj9W4aA+87NKP0oGoD6sMEo/cqSgPqwwSj9KBqA+LNVIP3KkoD4s1Ug/cqSgPqx5Rz9KBqA+rHlHP1bhoD5l9kY/L0OgPmX2Rj87MqE+15VGPxOUoD7XlUY/oQqhPutBRj/JqKE+60FGP5xQoj7rQUY/nFCiPteVRj8Jvko/x8yWPem9Sj+kA8o9Hk1LP6ADyj0eTUs/vPyWPcAdRT/quH4+nB1FP3wdZT7CyUQ/iitlPtTJRD/quH4+wB1FP/UJgD7UyUQ/9QmAPr56RD/1CYA+vnpEP+q4fj6+ekQ/yThlPqEd2z7HBig/esXbPscGKD96xds+7J8hP6Ed2z7snyE/oR3bPixJIT96xds+LEkhP4Zc2j7snyE/hlzaPixJIT/2Vdk+7J8hP/ZV2T4sSSE/957WPuyfIT/3ntY+LEkhP/jn0z4sSSE/+OfTPuyfIT9o4dI+LEkhP2jh0j7snyE/TSDSPixJIT9NINI+7J8hP3R40T7snyE/dHjRPixJIT9NINI+xwYoP3R40T7HBig/wEQIP8vuRT/ARAg/35pFP9PwBz/fmkU/irUHP8vuRT/ARAg/WU9GP3RmBz/L7kU/vaEHP9+aRT8XjQc/WU9GP8BECD+h0kY/AT4HP1lPRj+kbgc/odJGP40fBz+h0kY/wEQIPyEuSD+kbgc/IS5IP40fBz8hLkg/jR8HP6CJST+kbgc/oIlJP8BECD+giUk/AT4HP+gMSj8XjQc/6AxKP8BECD/oDEo/dGYHP3ZtSj+KtQc/dm1KP8BECD92bUo/0/AHP2LBSj+9oQc/YsFKP8BECD9iwUo/MHTGPnVIJj8Vs8U+oKcsPzB0xj5SqSw/FbPFPnVIJj+FrMQ+WaYsP4WsxD51SCY/hvXBPlmmLD+G9cE+dUgmP4c+vz51SCY/hz6/PlmmLD/3N74+dUgmP/c3vj6gpyw/3Ha9PnVIJj/cdr0+UqksPwTDEz9toFE/MnkUP/sAUj8sUhQ/baBRPwTDEz/7AFI/fZcUP0OEUj8EwxM/Q4RSP02cFD/C31M/BMMTP8LfUz8EwxM/QjtVP32XFD9CO1U/BMMTP4m+VT8yeRQ/ib5VPwTDEz8XH1Y/LFIUPxcfVj8JWEs/6BT2PvTISj/gIPY+1MhKP0xxAT8JWEs/UHEBP9y4RD/oYSE+2gxFP4jUBz4AuUQ/esYHPsgMRT/oYSE+3LhEP+i8Ij7IDEU/57wiPt9bRT/nvCI+31tFP+hhIT7fW0U/x+EHPvob8D6pASQ/IXTvPqkBJD8hdO8+sWEqPyF07z7pqiM/+hvwPumqIz/6G/A+Nl8qPxXd8D7pqiM/Fd3wPqkBJD8V3fA+hF0qP6Xj8T7pqiM/pePxPqkBJD+l4/E+PlwqP6Sa9D7pqiM/pJr0PqkBJD+kmvQ+PlwqP6NR9z4+XCo/o1H3PqkBJD+jUfc+6aojPzNY+D6EXSo/M1j4PqkBJD8zWPg+6aojP04Z+T42Xyo/Thn5PqkBJD9OGfk+6aojPyfB+T6xYSo/J8H5PumqIz8nwfk+qQEkPw==";

        private const string IdxB64 =
            "AAABAAIAAAACAAMAAgAEAAMAAgAFAAQAAgAGAAUAAgAHAAYABwAIAAYABwAJAAgACQAKAAgACQALAAoADAAKAAsADAANAAoADgANAAwADgAPAA0AEAAPAA4AEAARAA8AEAASABEAEAATABIAFAATABAAFAAQABUAFgAXABgAFgAYABkAGgAbABwAGgAcAB0AHQAeABoAHQAfAB4AHQAgAB8AHQAhACAAHAAhAB0AHAAiACEAIwAkACUAIwAlACYAJQAnACYAJQAoACcAJwApACYAJwAqACkAKgArACkAKgAsACsALAAtACsALAAuAC0ALwAtAC4ALwAwAC0AMQAwAC8AMQAyADAAMwAyADEAMwA0ADIANQA0ADMANQAzADYANwA0ADUANwA1ADgAOQA6ADsAOQA7ADwAPAA9ADkAOwA+ADwAOwA/AD4APABAAD0APgBAADwAQABBAD0APgBCAEAAQABDAEEAQgBDAEAAQgBEAEMAQwBFAEEARABGAEMAQwBGAEUARABHAEYASABGAEcASQBFAEYASABJAEYASQBKAEUASwBJAEgATABKAEkASwBMAEkATABNAEoATgBMAEsATwBNAEwATgBPAEwATwBQAE0AUQBPAE4AUABPAFEAUQBOAFIAUABRAFMAVABVAFYAVABXAFUAVwBYAFUAVwBZAFgAWQBaAFgAWQBbAFoAXABaAFsAXABdAFoAXgBdAFwAXgBfAF0AYABfAF4AYABhAF8AYgBjAGQAYgBlAGMAZQBmAGMAZQBnAGYAZwBoAGYAZwBpAGgAagBoAGkAagBrAGgAbABrAGoAbABtAGsAbgBtAGwAbgBvAG0AcABxAHIAcAByAHMAdAB1AHYAdAB3AHUAdwB0AHgAdwB4AHkAdwB5AHoAdwB6AHsAdQB3AHsAdQB7AHwAfQB+AH8AfQCAAH4AfQCBAIAAfQB/AIIAfQCDAIEAggCEAH0AfQCEAIMAggCFAIQAhACGAIMAhQCHAIQAhACHAIYAhQCIAIcAhwCJAIYAiACKAIcAhwCKAIkAiACLAIoAjACKAIsAjQCJAIoAjACNAIoAjQCOAIkAjwCNAIwAkACOAI0AjwCQAI0AkACRAI4AkgCQAI8AkwCRAJAAkgCTAJAAkwCUAJEAkwCSAJUAkwCWAJQAkwCVAJcAkwCXAJYA";

        private static Mesh _mesh;

        /// <summary>
        /// Runtime side of the lid: the button toggles it, a coroutine slides it, and a walk-layer
        /// twin collider mirrors it.
        /// </summary>
        internal class DWHatchLid : MonoBehaviour
        {
            /// <summary>
            /// Flipped only when a slide finishes, so during a slide it still describes the
            /// starting state.
            /// </summary>
            internal bool open;
            /// <summary>
            /// True while a Slide coroutine is running. Toggle checks it so presses mid-slide are
            /// ignored.
            /// </summary>
            private bool _moving;
            private Transform _twin;
            private Transform _walk;
            private Transform _boat;

            internal void Init(Transform walk, Transform boat)
            {
                _walk = walk;
                _boat = boat;
                // The back-reference lets the button's OnActivate reach Toggle. The empty texts
                // are written onto the button.
                GoPointerButton button = gameObject.AddComponent<DWHatchButton>();
                if (button != null)
                {
                    button.lookText = "";
                    button.description = "";
                    ((DWHatchButton)button).lid = this;
                }
                try
                {
                    if (_walk != null)
                    {
                        // The walk layer gets a thin top plate that follows the lid.
                        BoxCollider lidBox = GetComponent<BoxCollider>();
                        var twinGo = new GameObject("DW_FOREHATCH_WALK");
                        BoxCollider twinBox = twinGo.AddComponent<BoxCollider>();
                        // The twin is the top 0.06 slab of the lid box, with the same top face.
                        // Example: lid centre z 0 and size z 0.10 put the top at 0.05. The twin
                        // centre is 0.02, so it spans -0.01 to 0.05.
                        twinBox.center = new Vector3(lidBox.center.x, lidBox.center.y, lidBox.center.z + lidBox.size.z * 0.5f - 0.03f);
                        twinBox.size = new Vector3(lidBox.size.x, lidBox.size.y, 0.06f);
                        DWLog.Info("Fore hatch twin: thinned to a top plate - was " + lidBox.size.ToString("F3") + ", now " +
                            twinBox.size.ToString("F3") + " (Tomas's NorvotecHatchFix shape, applied forward).");
                        // Copies the walk object's layer, so the twin collides the way other
                        // objects under the walk transform do.
                        twinGo.layer = _walk.gameObject.layer;
                        twinGo.transform.SetParent(_walk, false);
                        _twin = twinGo.transform;
                        // Places the twin immediately instead of waiting for the first LateUpdate.
                        SyncTwin();
                    }
                }
                catch (Exception e) { DWLog.Warn("Fore hatch twin: " + e.Message); }
            }

            private void SyncTwin()
            {
                if (_twin == null || _walk == null || _boat == null) return;
                // Maps the lid pose from boat space into walk space. Position goes through the
                // boat's inverse and the walk's forward transform; rotation puts the lid's
                // rotation relative to the boat onto the walk's rotation.
                Vector3 local = _boat.InverseTransformPoint(transform.position);
                _twin.position = _walk.TransformPoint(local);
                _twin.rotation = _walk.rotation * (Quaternion.Inverse(_boat.rotation) * transform.rotation);
                // The lid's world scale becomes the twin's local scale, so the twin box carries
                // the ScaleW × ScaleL stretch.
                _twin.localScale = transform.lossyScale;
                BoxCollider twinBox = _twin.GetComponent<BoxCollider>();
                // An open hatch disables the walk plate and turns the lid box into a trigger; a
                // closed one restores both. The values are compared first, so a steady state
                // writes nothing each frame.
                if (twinBox != null && twinBox.enabled == open) twinBox.enabled = !open;
                BoxCollider lidBox = GetComponent<BoxCollider>();
                if (lidBox != null && lidBox.isTrigger != open) lidBox.isTrigger = open;
            }

            private void LateUpdate()
            {
                // Runs after Update each frame, so the twin follows both the slide and any boat
                // motion.
                if (_twin != null) SyncTwin();
            }

            internal void Toggle()
            {
                if (_moving) return;
                // Heads toward the opposite of the current open state.
                StartCoroutine(Slide(!open));
            }

            private IEnumerator Slide(bool toOpen)
            {
                _moving = true;
                // Both ends are read from the static seat fields when the slide starts.
                Vector3 fromP = toOpen ? _seatClosed : _seatOpen;
                Vector3 toP = toOpen ? _seatOpen : _seatClosed;
                Quaternion fromQ = _seatRot;
                Quaternion toQ = _seatRot;
                float t0 = Time.time;
                while (Time.time - t0 < SlideSeconds)
                {
                    // SmoothStep eases the start and finish. Example: a quarter of the way through
                    // the time, 3t²−2t³ gives k ≈ 0.156; at half time, k = 0.5.
                    float k = Mathf.SmoothStep(0f, 1f, (Time.time - t0) / SlideSeconds);
                    transform.localPosition = Vector3.Lerp(fromP, toP, k);
                    transform.localRotation = Quaternion.Slerp(fromQ, toQ, k);
                    yield return null;
                }
                // The loop exits before k reaches 1, so the end pose is set exactly here.
                transform.localPosition = toP;
                transform.localRotation = toQ;
                // Set only after arrival, which is why SyncTwin swaps the colliders only when the
                // slide completes.
                open = toOpen;
                _moving = false;
            }

            private void OnDestroy()
            {
                // The twin is parented under the walk transform rather than the lid, so it would
                // outlive the lid without this.
                if (_twin != null) Destroy(_twin.gameObject);
            }
        }

        /// <summary>
        /// Pointer button that forwards activation to its lid.
        /// </summary>
        internal class DWHatchButton : GoPointerButton
        {
            internal DWHatchLid lid;

            public override void OnActivate(GoPointer activatingPointer)
            {
                // A button without a lid does nothing when pressed.
                if (lid != null) lid.Toggle();
            }
        }
    }
}
