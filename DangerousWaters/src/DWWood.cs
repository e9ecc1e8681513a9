/*
 * Gives gun carriages and carronades their materials, building each shared material once and
 * keeping it in a static field. DressCarriage sorts renderers by lower-cased object name: barrel
 * and tube parts get an iron tint and a metal surface, and carriage, wheel, cart, truck and slide
 * parts get a timber tint or the oak material. DressCarronade needs the slide's readable mesh and
 * falls back to DressCarriage when it cannot read it. Otherwise BuildSplit groups the triangles
 * into connected bodies with a union-find over welded positions, and sorts each body into timber
 * or iron submeshes. The split is cached per mesh, and a separate upper-carriage mesh is put on an
 * object named SmasherUpperName.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DangerousWaters
{
    /// <summary>
    /// Dresses gun carriages and carronade slides: timber as oak, barrels and fittings as iron.
    /// </summary>
    internal static class DWWood
    {
        /// <summary>
        /// Lazily created shared materials: Wood, Metal, Plank, CastIron and BarrelIron each build
        /// theirs on first call, and every later caller gets that same instance.
        /// </summary>
        private static Material _wood;
        private static Material _metal;
        /// <summary>
        /// Set only once a sample of the game's wood succeeds, so a failed sample is tried again on
        /// the next WoodTint read.
        /// </summary>
        private static bool _sampled;
        private static Material _plank;

        /// <summary>
        /// Metallic and gloss shared by CastIron and by the barrel dressing in DressCarriage, so
        /// both give the same surface response.
        /// </summary>
        internal const float IronMetallic = 0.15f;
        internal const float IronGloss = 0.14f;

        private static Material _castIron;
        /// <summary>
        /// Static, so the bare-barrel explanation is logged at most once per run, however many guns
        /// are dressed.
        /// </summary>
        private static bool _saidSkin;
        private static Material _barrelIron;

        /// <summary>
        /// Exact name of the object that holds the carronade's upper-carriage mesh; DressCarronade
        /// looks for it first, so a second call reuses the object instead of adding another.
        /// </summary>
        internal const string SmasherUpperName = "DW_SMASHER_UPPER";

        internal static void Register(Material m)
        {
        }

        /// <summary>
        /// The timber: warm oak, no metal, low gloss.
        /// </summary>
        internal static Material Wood()
        {
            if (_wood == null)
            {
                // Shader.Find is only called when the cached field is null, so every later call
                // returns the same oak material.
                _wood = new Material(Shader.Find("Standard"));
                _wood.name = "DW_Oak";
                _wood.color = new Color(0.36f, 0.26f, 0.16f);
                if (_wood.HasProperty("_Metallic")) _wood.SetFloat("_Metallic", 0f);
                if (_wood.HasProperty("_Glossiness")) _wood.SetFloat("_Glossiness", 0.08f);
            }
            return _wood;
        }

        /// <summary>
        /// Strip a material of every authored surface map and pin it to an exact calm metal.
        /// </summary>
        internal static void Calm(Material m, float metallic, float gloss)
        {
            if (m == null) return;
            string[] maps =
            {
                "_MetallicGlossMap", "_SpecGlossMap", "_BumpMap", "_DetailNormalMap", "_ParallaxMap",
                "_OcclusionMap", "_DetailAlbedoMap", "_DetailMask", "_EmissionMap"
            };
            // Only the listed maps are cleared; the albedo _MainTex is not among them, so a
            // textured material keeps its texture and only loses relief, detail and emission.
            foreach (string prop in maps) if (m.HasProperty(prop)) m.SetTexture(prop, null);
            // The Standard shader picks its variants from these keywords, so clearing the textures
            // alone would still leave those shader features switched on.
            m.DisableKeyword("_NORMALMAP");
            m.DisableKeyword("_METALLICGLOSSMAP");
            m.DisableKeyword("_SPECGLOSSMAP");
            m.DisableKeyword("_PARALLAXMAP");
            m.DisableKeyword("_DETAIL_MULX2");
            m.DisableKeyword("_EMISSION");
            if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metallic);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", gloss);
            // _GlossMapScale is set to the same gloss value, so the smoothness stays the same
            // whichever smoothness source the shader reads.
            if (m.HasProperty("_GlossMapScale")) m.SetFloat("_GlossMapScale", gloss);
        }

        /// <summary>Ironwork: mid grey, metallic.</summary>
        internal static Material Metal()
        {
            if (_metal == null)
            {
                _metal = new Material(Shader.Find("Standard"));
                _metal.name = "DW_Ironwork";
                _metal.color = new Color(0.42f, 0.43f, 0.45f);
                if (_metal.HasProperty("_Metallic")) _metal.SetFloat("_Metallic", 0.72f);
                if (_metal.HasProperty("_Glossiness")) _metal.SetFloat("_Glossiness", 0.34f);
            }
            return _metal;
        }

        /// <summary>Ship timber: smooth, with its tone taken from the player setting on _Color.</summary>
        internal static Material Plank()
        {
            if (_plank == null)
            {
                _plank = new Material(Shader.Find("Standard"));
                _plank.name = "DW_Plank";
                if (_plank.HasProperty("_Metallic")) _plank.SetFloat("_Metallic", 0f);
                if (_plank.HasProperty("_Glossiness")) _plank.SetFloat("_Glossiness", 0.06f);
            }
            // Unlike the cached oak, the tone is read again on every call, so a changed setting
            // recolours the shared plank the next time Plank is called.
            string hex = DWConfig.BoothTimberTint != null ? DWConfig.BoothTimberTint.Value : "6E4A2B";
            if (string.IsNullOrEmpty(hex)) hex = "6E4A2B";
            // ColorUtility.TryParseHtmlString needs the leading '#'; for example "6E4A2B" becomes
            // "#6E4A2B" and parses, while an unparseable string falls through to the fixed brown.
            if (hex[0] != '#') hex = "#" + hex;
            if (ColorUtility.TryParseHtmlString(hex, out Color tone)) _plank.color = tone;
            else _plank.color = new Color(0.43f, 0.29f, 0.17f);
            return _plank;
        }

        /// <summary>The brass tint from the player setting, with a default.</summary>
        internal static Color Brass
        {
            get
            {
                string hex = DWConfig.BrassTint != null ? DWConfig.BrassTint.Value : "B3955A";
                if (string.IsNullOrEmpty(hex)) hex = "B3955A";
                if (hex[0] != '#') hex = "#" + hex;
                return ColorUtility.TryParseHtmlString(hex, out Color c) ? c : new Color(0.70f, 0.58f, 0.35f);
            }
        }

        /// <summary>Barrel metallic from the player setting, clamped; 0.85 by default.</summary>
        internal static float BarrelMetallic
        {
            // A null setting object gives 0.85; otherwise the value is clamped into [0, 1], so an
            // entry of 1.4 reads as 1.
            get { return DWConfig.BarrelMetallic != null ? Mathf.Clamp01(DWConfig.BarrelMetallic.Value) : 0.85f; }
        }

        /// <summary>
        /// Same pattern as BarrelMetallic: the value is clamped into [0, 1], with 0.42 used when
        /// the setting object is null.
        /// </summary>
        internal static float BarrelGloss
        {
            get { return DWConfig.BarrelGloss != null ? Mathf.Clamp01(DWConfig.BarrelGloss.Value) : 0.42f; }
        }

        /// <summary>The iron wash over a textured barrel, from the player setting.</summary>
        internal static Color IronTint
        {
            get
            {
                float v = DWConfig.IronBarrelTint != null ? Mathf.Clamp01(DWConfig.IronBarrelTint.Value) : 0.32f;
                // A single grey level becomes a slightly warm iron; for example v = 0.32 gives
                // (0.32, 0.3072, 0.2912).
                return new Color(v, v * 0.96f, v * 0.91f);
            }
        }

        internal static Material CastIron()
        {
            if (_castIron == null)
            {
                _castIron = new Material(Shader.Find("Standard"));
                _castIron.name = "DW_CastIron";
                _castIron.color = new Color(0.16f, 0.16f, 0.18f);
                // Calm strips any maps and pins the surface to the shared iron values before the
                // material is handed out.
                Calm(_castIron, IronMetallic, IronGloss);
            }
            return _castIron;
        }

        /// <summary>The cast-iron colour of a bare barrel: constant.</summary>
        internal static Color BarrelIronTint
        {
            // A fresh copy of the same dark colour is built on each read.
            get { return new Color(0.085f, 0.085f, 0.095f); }
        }

        internal static Material BarrelIron()
        {
            if (_barrelIron == null)
            {
                _barrelIron = new Material(Shader.Find("Standard"));
                _barrelIron.name = "DW_BarrelIron";
                _barrelIron.color = new Color(0.05f, 0.05f, 0.06f);
                // Metallic and gloss are both zero, so this iron is fully matte and non-metallic.
                Calm(_barrelIron, 0f, 0f);
            }
            return _barrelIron;
        }

        /// <summary>The timber's tone: a hex from the player setting, or on "auto" sampled once from the
        /// game's own barrels.</summary>
        private static Color _sampledWood = new Color(0.78f, 0.57f, 0.35f);
        internal static Color WoodTint
        {
            get
            {
                string hex = DWConfig.CarriageWoodTint != null ? DWConfig.CarriageWoodTint.Value : "F3BD82";
                // An empty setting, or "auto" in any case with surrounding spaces, switches to
                // sampling the game's own wood.
                if (string.IsNullOrEmpty(hex) || hex.Trim().ToLowerInvariant() == "auto")
                {
                    if (_sampled) return _sampledWood;
                    if (DWSurface.SampleGameWood(out Color g))
                    {
                        // Each channel of the sample is divided by 0.45 and clamped; for example r
                        // = 0.36 gives 0.8, and any channel at or above 0.45 becomes 1.
                        _sampledWood = new Color(Mathf.Clamp01(g.r / 0.45f), Mathf.Clamp01(g.g / 0.45f), Mathf.Clamp01(g.b / 0.45f), 1f);
                        _sampled = true;
                        DWLog.Info("Carriage timber set from Sailwind's barrels: #" + ColorUtility.ToHtmlStringRGB(_sampledWood)
                            + " (set a hex in F1 to override).");
                        return _sampledWood;
                    }
                    // A failed sample returns the fixed oak but leaves _sampled false, so the next
                    // read samples again.
                    return new Color(0.78f, 0.57f, 0.35f);
                }
                string v = hex;
                if (string.IsNullOrEmpty(v)) v = "F3BD82";
                if (v[0] != '#') v = "#" + v;
                // A parsed hex is returned as it is on every read and is never cached.
                if (ColorUtility.TryParseHtmlString(v, out Color c)) return c;
                DWLog.Warn("Carriage tint '" + v + "' is not a colour - using default oak.");
                return new Color(0.78f, 0.57f, 0.35f);
            }
        }

        /// <summary>
        /// Dresses a gun carriage by part name: textured materials are tinted and calmed, bare ones on the
        /// barrel are given cast iron and bare timber is replaced by oak.
        /// </summary>
        internal static void DressCarriage(GameObject root)
        {
            try
            {
                int dressed = 0;
                int bare = 0;
                Material ironSample = null;   // a cast body material, for reading back what the gun became
                // The true argument includes inactive children, so parts hidden at dressing time
                // are dressed as well.
                foreach (Renderer rend in root.GetComponentsInChildren<Renderer>(true))
                {
                    if (rend == null) continue;
                    string n = rend.gameObject.name.ToLowerInvariant();
                    // Names are matched by substring after lower-casing, so "Left_Wheel_01" counts
                    // as timber; a name that also contains "barrel" or "tube" is treated as barrel
                    // because the caster checks come first.
                    bool box = n.Contains("carriage") || n.Contains("wheel")
                        || n.Contains("cart") || n.Contains("truck") || n.Contains("slide");
                    bool caster = n.Contains("barrel") || n.Contains("tube");
                    if (!box && !caster) continue;

                    // Renderer.materials returns per-renderer material instances, so tinting them
                    // does not touch shared assets; the array is written back after the loop so
                    // that replaced slots take effect.
                    Material[] mats = rend.materials;
                    for (int i = 0; i < mats.Length; i++)
                    {
                        Material m = mats[i];
                        if (m == null) continue;
                        if (m.mainTexture != null)
                        {
                            // Textured parts keep their texture and only get a tint multiplied
                            // over it: the iron wash on barrels and the timber tone on everything
                            // else.
                            if (m.HasProperty("_Color")) m.color = caster ? IronTint : WoodTint;
                            if (caster)
                            {
                                Texture bump = m.HasProperty("_BumpMap") ? m.GetTexture("_BumpMap") : null;
                                // The barrel's own normal map is passed on to DWSurface.Dress
                                // together with the shared iron values.
                                DWSurface.Dress(m, IronMetallic, IronGloss, null, bump);
                                // The first barrel material dressed is kept as a sample of the
                                // finished iron and passed to DWCarriageMetal.Apply.
                                if (ironSample == null) ironSample = m;
                            }
                            else Calm(m, 0f, 0.1f);
                            dressed++;
                        }
                        else
                        {
                            if (caster)
                            {
                                Texture bump = m.HasProperty("_BumpMap") ? m.GetTexture("_BumpMap") : null;
                                // Untextured barrels keep their own material and normal map and
                                // are only given the dark cast-iron colour, so surface detail
                                // survives.
                                if (m.HasProperty("_Color")) m.color = BarrelIronTint;
                                DWSurface.Dress(m, IronMetallic, IronGloss, null, bump);
                                if (!_saidSkin)
                                {
                                    _saidSkin = true;
                                    DWLog.Info("Gun dressing: a bare barrel keeps her own cast skin"
                                        + (bump != null ? " ('" + bump.name + "')" : " (no normal map in the bundle)")
                                        + " and is coloured, not replaced - flat charcoal shows no detail.");
                                }
                                if (ironSample == null) ironSample = m;
                            }
                            else mats[i] = box ? Wood() : BarrelIron();
                            bare++;
                        }
                    }
                    rend.materials = mats;
                }
                // Runs after every renderer is dressed, so the iron sample reflects the final
                // barrel look; the returned count is reported as meshes whose ironwork was
                // separated.
                int separated = DWCarriageMetal.Apply(root, Metal(), ironSample);
                DWLog.Info(
                    "Gun dressing on '" + root.name + "': " + dressed + " authored material(s) dressed, " + bare
                    + " bare one(s) given paint (barrel iron, timber oak)"
                    + (separated > 0 ? ", ironwork separated on " + separated + " mesh(es)" : "") + ".");
            }
            catch (System.Exception e) { DWLog.Warn("Gun dressing: " + e.Message); }
        }

        /// <summary>
        /// Dresses a carronade: her slide mesh is split once into timber and ironwork, and an upper carriage
        /// found in it gets its own object beside the slide.
        /// </summary>
        internal static void DressCarronade(GameObject root)
        {
            try
            {
                MeshFilter slide = null;
                // The first mesh filter whose name contains "slide" or "carriage" is taken as the
                // slide, and any later matches are ignored.
                foreach (MeshFilter mf in root.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (mf == null || mf.sharedMesh == null) continue;
                    string n = mf.gameObject.name.ToLowerInvariant();
                    if (n.Contains("slide") || n.Contains("carriage"))
                    {
                        slide = mf;
                        break;
                    }
                }
                if (slide == null)
                {
                    DWLog.Warn("Carronade: no slide mesh found - left as authored.");
                    return;
                }
                // BuildSplit reads vertices and triangles, which needs a readable mesh, so an
                // unreadable slide only gets the name-based dressing.
                if (!slide.sharedMesh.isReadable)
                {
                    DressCarriage(root);
                    DWLog.Warn("Carronade: mesh 'carronade_slide' is not readable, so her ironwork cannot be separated and the stray pins cannot be dropped. Tick Read/Write Enabled on DW_CANNON_SMASHER.fbx in Unity and rebuild the dwpirates bundle; no code change needed.");
                    return;
                }
                Split split;
                // A cached null is found by TryGetValue as well, so a mesh that failed to split is
                // not split again.
                if (!_splits.TryGetValue(slide.sharedMesh, out split))
                {
                    // Converts the root's up direction into the slide's local axes, which are the
                    // mesh's coordinate axes that BuildSplit works in.
                    Vector3 upMesh = slide.transform.InverseTransformDirection(root.transform.up);
                    split = BuildSplit(slide.sharedMesh, upMesh);
                    _splits[slide.sharedMesh] = split;
                    // The split mesh is also cached under its own key; once the slide carries the
                    // split mesh, a later call finds the cached result instead of splitting that
                    // mesh again.
                    if (split != null && split.mesh != null) _splits[split.mesh] = split;
                }
                // When there is no split the object is left with its authored mesh and materials.
                if (split == null || split.mesh == null) return;
                slide.sharedMesh = split.mesh;
                Renderer rend = slide.GetComponent<Renderer>();
                // Material order matches the submesh order made by MakeTwoPart: slot 0 for timber,
                // slot 1 for iron.
                if (rend != null) rend.materials = new[] { Wood(), Metal() };
                if (split.upper != null)
                {
                    Transform upper = null;
                    foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                    {
                        if (t != null && t.name == SmasherUpperName)
                        {
                            upper = t;
                            break;
                        }
                    }
                    if (upper == null)
                    {
                        GameObject go = new GameObject(SmasherUpperName);
                        go.layer = slide.gameObject.layer;
                        upper = go.transform;
                        // The new object is a sibling with the slide's local position, rotation
                        // and scale, so the upper mesh, built in the slide's coordinates, lines up
                        // exactly.
                        upper.SetParent(slide.transform.parent, false);
                        upper.localPosition = slide.transform.localPosition;
                        upper.localRotation = slide.transform.localRotation;
                        upper.localScale = slide.transform.localScale;
                        go.AddComponent<MeshFilter>();
                        go.AddComponent<MeshRenderer>();
                    }
                    MeshFilter upperFilter = upper.GetComponent<MeshFilter>();
                    if (upperFilter != null) upperFilter.sharedMesh = split.upper;
                    Renderer upperRend = upper.GetComponent<Renderer>();
                    if (upperRend != null) upperRend.materials = new[] { Wood(), Metal() };
                }
            }
            catch (System.Exception e) { DWLog.Warn("Carronade dressing: " + e.Message); }
        }

        private static readonly Dictionary<Mesh, Split> _splits = new Dictionary<Mesh, Split>();

        /// <summary>
        /// Splits the carronade's slide mesh into a timber sub-mesh and an iron sub-mesh, drops stray pins,
        /// and separates her upper carriage into a second mesh where one is found.
        /// </summary>
        private static Split BuildSplit(Mesh src, Vector3 upMesh)
        {
            Vector3[] verts = src.vertices;
            int[] tris = src.triangles;
            // An empty mesh yields null, which DressCarronade caches and treats as nothing to
            // split.
            if (verts.Length == 0 || tris.Length == 0) return null;

            // (1) Triangle components of her own topology. Welding shared vertex positions bridges a
            //     quad's split at a shared edge so a ring is one body.
            int[] weld = new int[verts.Length];
            // Vertices that round to the same Key map to the first vertex seen with that key, so
            // seams duplicated for UVs or normals end up in one body.
            var rep = new Dictionary<long, int>(verts.Length);
            for (int i = 0; i < verts.Length; i++)
            {
                long k = Key(verts[i]);
                int r;
                if (rep.TryGetValue(k, out r)) weld[i] = r;
                else { rep[k] = i; weld[i] = i; }
            }
            int[] parent = new int[verts.Length];
            // Each vertex starts under its weld representative, which is its own root, so welded
            // copies begin as one set before any triangle is joined.
            for (int i = 0; i < verts.Length; i++) parent[i] = weld[i];
            for (int t = 0; t < tris.Length; t += 3)
            {
                // Joining the three corners of each triangle leaves every connected body with a
                // single root, which later stands for the whole body.
                Union(parent, Find(parent, tris[t]),     Find(parent, tris[t + 1]));
                Union(parent, Find(parent, tris[t + 1]), Find(parent, tris[t + 2]));
            }

            var boxes = new Dictionary<int, Bounds>();
            for (int i = 0; i < verts.Length; i++)
            {
                int r = Find(parent, i);
                Bounds b;
                // Every vertex is added to its body's box, including vertices used by no triangle,
                // which form single-point bodies of zero size.
                if (boxes.TryGetValue(r, out b)) { b.Encapsulate(verts[i]); boxes[r] = b; }
                else boxes[r] = new Bounds(verts[i], Vector3.zero);
            }

            // (2) The bed: the body with the largest diagonal.
            int bedRoot = -1;
            // Starting at -1 ensures the first body, even one of zero size, is taken, so bedRoot
            // is always set once the mesh has vertices.
            float bedDiag = -1f;
            foreach (KeyValuePair<int, Bounds> kv in boxes)
            {
                float d = kv.Value.size.magnitude;
                if (d > bedDiag) { bedDiag = d; bedRoot = kv.Key; }
            }
            Bounds bed = boxes[bedRoot];

            // The timber: bodies long enough to be a side rather than a scrap, and not thin.
            var timber = new HashSet<int>();
            foreach (KeyValuePair<int, Bounds> kv in boxes)
            {
                Vector3 s = kv.Value.size;
                float thinest = Mathf.Min(s.x, Mathf.Min(s.y, s.z));
                // For example, with a bed diagonal of 2.0 a body needs a diagonal of at least 0.5
                // and its thinnest box side at least 0.05 to count as timber.
                if (s.magnitude >= bedDiag * 0.25f && thinest >= 0.05f) timber.Add(kv.Key);
            }

            // Stray pins: non-timber bodies lying wholly outside the bed's x span are dropped.
            var dropped = new HashSet<int>();
            foreach (KeyValuePair<int, Bounds> kv in boxes)
            {
                if (timber.Contains(kv.Key)) continue;
                // The test uses the mesh's x axis only: a non-timber body wholly to the left or
                // right of the bed's x range is dropped.
                if (kv.Value.min.x > bed.max.x || kv.Value.max.x < bed.min.x) dropped.Add(kv.Key);
            }

            // (3) Sort every kept triangle into timber or iron, lower or upper carriage.
            var upper = UpperCarriage(boxes, bedRoot, bedDiag, timber, dropped, upMesh);
            var woodIdx = new List<int>();
            var ironIdx = new List<int>();
            var upWood = new List<int>();
            var upIron = new List<int>();
            for (int t = 0; t < tris.Length; t += 3)
            {
                // After the union all three corners share one root, so the first corner decides
                // the triangle's bucket.
                int r = Find(parent, tris[t]);
                if (dropped.Contains(r)) continue;
                bool up = upper != null && upper.Contains(r);
                var bucket = timber.Contains(r) ? (up ? upWood : woodIdx) : (up ? upIron : ironIdx);
                bucket.Add(tris[t]);
                bucket.Add(tris[t + 1]);
                bucket.Add(tris[t + 2]);
            }
            // The lower mesh is always built, even when the upper carriage takes some of the
            // bodies.
            Mesh split = MakeTwoPart(src, verts, woodIdx, ironIdx, "_DWSplit");
            Mesh top = upper != null ? MakeTwoPart(src, verts, upWood, upIron, "_DWUpper") : null;
            DWLog.Info("Carronade slide split: " + boxes.Count + " bodies ("
                + timber.Count + " timber, " + (boxes.Count - timber.Count - dropped.Count)
                + " ironwork, " + dropped.Count + " stray pin part(s) dropped) -> " + (woodIdx.Count / 3)
                + " + " + (ironIdx.Count / 3) + " tris" + (upper != null
                ? "; upper carriage " + upper.Count + " bodies, " + ((upWood.Count + upIron.Count) / 3)
                  + " tris, lifted off to slide on her bed." : "; NO upper carriage found - she recoils whole."));
            // mesh carries the slide with any upper bodies removed; upper stays null when no upper
            // carriage was found.
            return new Split { mesh = split, upper = top };
        }

        /// <summary>
        /// The carronade's sliding top: the largest timber body raised above the bed, the bodies beside it at
        /// or above the bed's top, and at most one raised bar beneath it inside the bed column.
        /// </summary>
        private static HashSet<int> UpperCarriage(Dictionary<int, Bounds> boxes, int bedRoot,
            float bedDiag, HashSet<int> timber, HashSet<int> dropped, Vector3 upMesh)
        {
            try
            {
                Vector3 up = new Vector3(Mathf.Abs(upMesh.x), Mathf.Abs(upMesh.y), Mathf.Abs(upMesh.z));
                // The up axis is the mesh axis most aligned with upMesh, with ties going to x,
                // then y; for example (0.1, -0.9, 0.2) gives axis 1 with sign -1.
                int upAxis = up.x >= up.y && up.x >= up.z ? 0 : (up.y >= up.z ? 1 : 2);
                float sign = upMesh[upAxis] >= 0f ? 1f : -1f;
                Bounds bed = boxes[bedRoot];
                int bore = -1;
                float boreLen = -1f;
                for (int a = 0; a < 3; a++)
                {
                    if (a == upAxis) continue;
                    // The bore is the longer of the bed's two horizontal sides, and sideAxis is
                    // the remaining one, since the three indices sum to 3.
                    if (bed.size[a] > boreLen) { boreLen = bed.size[a]; bore = a; }
                }
                int sideAxis = 3 - upAxis - bore;
                // Multiplying by sign makes larger values mean higher whichever way the mesh
                // faces; for a downward axis bedHigh is -bed.min, the bed's top in that frame.
                System.Func<Bounds, float> high = b => b.center[upAxis] * sign;
                float bedHigh = sign > 0f ? bed.max[upAxis] : -bed.min[upAxis];
                float bedLow = sign > 0f ? bed.min[upAxis] : -bed.max[upAxis];
                int top = -1;
                float topSize = -1f;
                foreach (KeyValuePair<int, Bounds> kv in boxes)
                {
                    if (kv.Key == bedRoot || !timber.Contains(kv.Key)) continue;
                    // The top must be a timber body other than the bed whose centre sits above the
                    // bed's top face; the largest such body wins.
                    if (high(kv.Value) <= bedHigh) continue;
                    float size = kv.Value.size.magnitude;
                    if (size > topSize) { topSize = size; top = kv.Key; }
                }
                if (top < 0) return null;
                Bounds col = boxes[top];
                // A small margin along the bore; for example a top 1.0 long there admits centres
                // from 0.05 before to 0.05 beyond its ends.
                float blind = col.size[bore] * 0.05f;
                float half = col.extents[sideAxis];
                var set = new HashSet<int> { top };
                int bar = -1;
                float barSize = -1f;
                foreach (KeyValuePair<int, Bounds> kv in boxes)
                {
                    int r = kv.Key;
                    // Non-timber bodies are not skipped here, so ironwork on the top joins it just
                    // as timber does.
                    if (r == bedRoot || r == top || dropped.Contains(r)) continue;
                    Bounds b = kv.Value;
                    bool under = b.center[bore] >= col.min[bore] - blind
                              && b.center[bore] <= col.max[bore] + blind;
                    if (!under) continue;
                    float off = Mathf.Abs(b.center[sideAxis] - col.center[sideAxis]);
                    float b_high = high(b);
                    // A body level with the top, within 2% of the bed diagonal below the bed's top
                    // (0.46 for bedHigh 0.5 and diagonal 2), and within 1.2 half-widths sideways,
                    // joins the upper set.
                    if (b_high >= bedHigh - bedDiag * 0.02f && off <= half * 1.2f) { set.Add(r); continue; }
                    // A bar must have its centre between the bed's bottom and top, lie near the
                    // middle, be narrow, and measure at least a fifth of the top; only the largest
                    // such body is added.
                    bool raised = b_high < bedHigh && b_high > bedLow
                              && off <= half * 0.6f
                              && b.extents[sideAxis] <= half * 0.6f
                              && b.size.magnitude >= topSize * 0.2f;
                    if (raised && b.size.magnitude > barSize) { barSize = b.size.magnitude; bar = r; }
                }
                if (bar >= 0) set.Add(bar);
                return set;
            }
            catch (System.Exception e)
            {
                // On any exception no upper carriage is returned, and BuildSplit then builds only
                // the one split mesh.
                DWLog.Warn("Carronade upper carriage: " + e.Message);
                return null;
            }
        }

        internal static long Key(Vector3 v)
        {
            // Positions are rounded to steps of 1/2000 of a unit; for example x = 0.12345 gives
            // 246.9, which rounds to 247, so points closer than that step usually share a key.
            long x = (long)Mathf.Round(v.x * 2000f);
            long y = (long)Mathf.Round(v.y * 2000f);
            long z = (long)Mathf.Round(v.z * 2000f);
            // Each rounded coordinate is multiplied by a large constant and the three results are
            // combined with XOR into one dictionary key.
            return x * 73856093L ^ y * 19349663L ^ z * 83492791L;
        }

        internal static int Find(int[] p, int i)
        {
            while (p[i] != i)
            {
                // Path halving: each step points a node at its grandparent, so repeated lookups
                // get shorter chains.
                p[i] = p[p[i]];
                i = p[i];
            }
            return i;
        }

        internal static void Union(int[] p, int a, int b)
        {
            // Callers pass roots from Find; a is hung under b, and equal roots are left alone so
            // no cycle forms.
            if (a != b) p[a] = b;
        }

        internal static Mesh MakeTwoPart(Mesh src, Vector3[] verts, List<int> wood, List<int> iron, string suffix)
        {
            Mesh m = new Mesh();
            m.name = src.name + suffix;
            // The full source vertex array is kept, including vertices of dropped triangles, so
            // the original indices stay valid without remapping.
            m.vertices = verts;
            Vector3[] n = src.normals;
            if (n != null && n.Length == verts.Length) m.normals = n;
            Vector2[] uv = src.uv;
            if (uv != null && uv.Length == verts.Length) m.uv = uv;
            m.subMeshCount = 2;
            m.SetTriangles(wood.ToArray(), 0);
            m.SetTriangles(iron.ToArray(), 1);
            // Normals are recalculated only when the source had none or a mismatched count, after
            // the triangles are set, since that calculation needs them.
            if (n == null || n.Length != verts.Length) m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// Result cached per source mesh: the slide mesh split into timber and iron, and the
        /// optional upper-carriage mesh.
        /// </summary>
        private class Split
        {
            public Mesh mesh;
            public Mesh upper;
        }
    }
}
