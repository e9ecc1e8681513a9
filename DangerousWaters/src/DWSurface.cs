using System;
using System.Collections.Generic;
using UnityEngine;

namespace DangerousWaters
{
    /// <summary>
    /// Surface treatment shared by anything the mod draws itself: material
    /// dressing, texture repacking and the sampled barrel wood colour.
    /// </summary>
    internal static class DWSurface
    {
        /// <summary>
        /// Caches are keyed by source texture for the whole session. A null value marks a texture
        /// that failed, so it is not read back again.
        /// </summary>
        static readonly Dictionary<Texture, Texture2D> _gloss = new Dictionary<Texture, Texture2D>();
        static readonly Dictionary<Texture, Texture2D> _normal = new Dictionary<Texture, Texture2D>();
        static readonly Dictionary<Texture, Color> _average = new Dictionary<Texture, Color>();

        /// <summary>
        /// Strip a transferred material down to what actually draws: clear the
        /// detail, parallax, specular and emission maps, then set metallic/gloss
        /// either from a repacked glTF ORM texture or from the given values, and
        /// the normal map from a repacked copy or none.
        /// </summary>
        /// <param name="gltfOrm">
        /// The glTF occlusion/roughness/metallic texture, when there is one.
        /// </param>
        internal static void Dress(UnityEngine.Material m, float metallic, float gloss,
                                   Texture gltfOrm, Texture normal)
        {
            if (m == null) return;
            try
            {
                string[] sterile = { "_SpecGlossMap",
                    "_DetailNormalMap", "_ParallaxMap", "_DetailAlbedoMap", "_DetailMask",
                    "_EmissionMap" };
                foreach (string p in sterile)
                    if (m.HasProperty(p)) m.SetTexture(p, null);
                // Clearing a texture is not enough: the Standard shader picks its variant by
                // keyword, so the matching keywords are switched off too.
                m.DisableKeyword("_SPECGLOSSMAP");
                m.DisableKeyword("_PARALLAXMAP");
                m.DisableKeyword("_DETAIL_MULX2");
                m.DisableKeyword("_EMISSION");
                if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);

                /* Metal: a repacked copy of the ORM texture when one is given,
                 * otherwise flat values. */
                Texture2D mg = gltfOrm != null ? MetallicGloss(gltfOrm) : null;
                if (mg != null && m.HasProperty("_MetallicGlossMap"))
                {
                    // With a map, _GlossMapScale scales the map's alpha. For example, a gloss of
                    // 0.5 halves every texel's smoothness.
                    m.SetTexture("_MetallicGlossMap", mg);
                    m.EnableKeyword("_METALLICGLOSSMAP");
                    if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 1f);
                    if (m.HasProperty("_GlossMapScale")) m.SetFloat("_GlossMapScale", gloss);
                }
                else
                {
                    if (m.HasProperty("_MetallicGlossMap")) m.SetTexture("_MetallicGlossMap", null);
                    m.DisableKeyword("_METALLICGLOSSMAP");
                    if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metallic);
                    if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", gloss);
                }

                /* Normals: a repacked copy when one is given. */
                Texture2D nr = normal != null ? AsNormalMap(normal) : null;
                if (nr != null && m.HasProperty("_BumpMap"))
                {
                    m.SetTexture("_BumpMap", nr);
                    m.EnableKeyword("_NORMALMAP");
                    if (m.HasProperty("_BumpScale")) m.SetFloat("_BumpScale", 1f);
                }
                else
                {
                    /* Otherwise the shipped map is cleared. */
                    if (m.HasProperty("_BumpMap")) m.SetTexture("_BumpMap", null);
                    m.DisableKeyword("_NORMALMAP");
                }
            }
            catch (Exception e) { DWLog.Warn("Surface dressing: " + e.Message); }
        }

        /// <summary>
        /// Repack a glTF occlusion/roughness/metallic texture into a Unity
        /// Standard metallic/gloss map: metallic in RGB (read linear), gloss in
        /// A (1 - roughness). Cached per source texture.
        /// </summary>
        static Texture2D MetallicGloss(Texture src)
        {
            Texture2D got;
            if (_gloss.TryGetValue(src, out got)) return got;
            // Set before the readback, so a failure below leaves null cached and later calls
            // return at once.
            _gloss[src] = null; /* remember a failure too */
            // Read linear so the roughness and metallic data are not gamma-converted.
            Texture2D tex = Readback(src, true);
            if (tex == null) return null;
            Color32[] px = tex.GetPixels32();
            /* glTF ORM: roughness in G, metallic in B. */
            for (int i = 0; i < px.Length; i++)
            {
                byte metal = px[i].b;
                // Roughness 64 becomes smoothness 191.
                byte smooth = (byte)(255 - px[i].g);
                px[i] = new Color32(metal, metal, metal, smooth);
            }
            tex.SetPixels32(px);
            // Mipmaps are rebuilt from the repacked pixels, and the texture stays readable.
            tex.Apply(true, false);
            tex.name = src.name + "_DW_MetallicGloss";
            _gloss[src] = tex;
            DWLog.Info("Repacked '" + src.name + "' into a Unity metallic/gloss map.");
            return tex;
        }

        /// <summary>
        /// Rewrite a normal map into the packed layout Unity reads (X in alpha,
        /// Y in green), since a transferred texture is never re-imported as a
        /// normal map. Cached per source texture.
        /// </summary>
        static Texture2D AsNormalMap(Texture src)
        {
            Texture2D got;
            if (_normal.TryGetValue(src, out got)) return got;
            _normal[src] = null; /* remember a failure too */
            Texture2D tex = Readback(src, true);
            if (tex == null) return null;
            Color32[] px = tex.GetPixels32();
            for (int i = 0; i < px.Length; i++)
            {
                /* Red moves to alpha, green stays; red and blue are filled. */
                px[i] = new Color32(255, px[i].g, 255, px[i].r);
            }
            tex.SetPixels32(px);
            tex.Apply(true, false);
            tex.name = src.name + "_DW_Normal";
            _normal[src] = tex;
            DWLog.Info("Rewrote '" + src.name + "' into a normal map Unity can read.");
            return tex;
        }

        /// <summary>
        /// The colour of the game's barrel timber: the average of the first
        /// barrel's main texture (cached per texture), tinted by its material
        /// colour.
        /// </summary>
        internal static bool SampleGameWood(out Color colour)
        {
            colour = Color.white;
            try
            {
                /* The first barrel with a textured material; guns and cannon are
                 * skipped. */
                Renderer r = null;
                foreach (Renderer mr in UnityEngine.Object.FindObjectsOfType<Renderer>())
                {
                    if (mr == null || mr.sharedMaterial == null) continue;
                    string n = mr.gameObject.name.ToLowerInvariant();
                    // Takes names containing "barrel" but neither "gun" nor "cannon", so "gun
                    // barrel" and "cannon barrel" are skipped.
                    if (!(n.Contains("barrel") && !n.Contains("gun")) || n.Contains("cannon")) continue;
                    if (mr.sharedMaterial.mainTexture == null) continue;
                    r = mr;
                    break;
                }
                if (r == null) return false;
                Material m = r.sharedMaterial;
                /* Keyed by the texture and cached for the rest of the session. */
                Color avg;
                // The cache holds the untinted average, so materials sharing a texture reuse it
                // and apply their own tint afterwards.
                if (!_average.TryGetValue(m.mainTexture, out avg))
                {
                    Texture2D tex = Readback(m.mainTexture, false);
                    // On failure the colour stays white and false is returned.
                    if (tex == null) return false;
                    Color32[] px = tex.GetPixels32();
                    // Sums are long because an int would overflow: 17,000,000 pixels × 255 =
                    // 4,335,000,000.
                    long rr = 0, gg = 0, bb = 0;
                    for (int i = 0; i < px.Length; i++)
                    {
                        rr += px[i].r; gg += px[i].g; bb += px[i].b;
                    }
                    // Readback refuses empty textures, so px.Length is never zero here.
                    avg = new Color(rr / (255f * px.Length), gg / (255f * px.Length),
                                    bb / (255f * px.Length), 1f);
                    _average[m.mainTexture] = avg;
                    // Only the average is kept, so the temporary texture is freed. The repacked
                    // maps, by contrast, stay in use.
                    UnityEngine.Object.Destroy(tex);
                }
                if (m.HasProperty("_Color")) avg = avg * m.color;
                colour = avg;
                DWLog.Info("Sailwind's barrel timber sampled from '" + r.gameObject.name + "': #"
                    + ColorUtility.ToHtmlStringRGB(colour) + ".");
                return true;
            }
            catch (Exception e) { DWLog.Warn("Barrel colour: " + e.Message); return false; }
        }

        /// <summary>
        /// Read a texture's pixels by blitting it into a temporary RenderTexture
        /// and reading that back, so the source need not be readable. Linear or
        /// sRGB as asked.
        /// </summary>
        static Texture2D Readback(Texture src, bool linear)
        {
            try
            {
                int w = src.width, h = src.height;
                /* Refuse empty and oversized textures. */
                if (w <= 0 || h <= 0 || (long)w * h > 17000000L) return null;
                RenderTexture rt = RenderTexture.GetTemporary(w, h, 0,
                    RenderTextureFormat.ARGB32,
                    linear ? RenderTextureReadWrite.Linear : RenderTextureReadWrite.sRGB);
                // Blit draws on the GPU, so it works even when the source is not CPU-readable.
                Graphics.Blit(src, rt);
                // ReadPixels reads from the active render texture, so it is switched in for the
                // read and the previous one put back.
                RenderTexture prev = RenderTexture.active;
                RenderTexture.active = rt;
                Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, true, linear);
                tex.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                // Mips are not regenerated here. Callers that change the pixels rebuild them with
                // their own Apply.
                tex.Apply(false, false);
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
                tex.wrapMode = src.wrapMode;
                tex.filterMode = src.filterMode;
                return tex;
            }
            catch (Exception e)
            {
                DWLog.Warn("Could not read texture '" + (src != null ? src.name : "?") + "': " + e.Message);
                return null;
            }
        }
    }
}
