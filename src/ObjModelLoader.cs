/*
 * Reads an OBJ model and its MTL from the assembly's embedded resources and builds a single mesh
 * with one submesh per material group. Each material gets a procedurally generated texture based
 * on its diffuse colour. The first successful load caches the mesh and materials, and later calls
 * only build a new GameObject that shares them. ParseMtl runs before ParseObj because faces look
 * up their material by the name collected from the MTL.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace TruckArmory
{
    /// <summary>Embedded OBJ + MTL → Unity mesh/materials (cached).</summary>
    internal static class ObjModelLoader
    {
        /// <summary>
        /// Keyed by the OBJ resource suffix and compared without regard to case, so every rack
        /// instance shares one mesh and one material array.
        /// </summary>
        private static readonly Dictionary<string, (Mesh Mesh, Material[] Mats)> Cache =
            new Dictionary<string, (Mesh, Material[])>(StringComparer.OrdinalIgnoreCase);

        public static GameObject LoadEmbeddedRack(string name = "TruckArmoryRack3D")
        {
            return LoadEmbedded("truck_armory_rack.obj", "truck_armory_rack.mtl", name);
        }

        private static GameObject LoadEmbedded(string objSuffix, string mtlSuffix, string name)
        {
            // The Mesh null check also catches a cached mesh that Unity has destroyed, because a
            // destroyed object compares equal to null, and the model is then parsed again.
            if (Cache.TryGetValue(objSuffix, out var cached) && cached.Mesh != null)
            {
                var go = new GameObject(name);
                go.AddComponent<MeshFilter>().sharedMesh = cached.Mesh;
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterials = cached.Mats;
                return go;
            }

            var asm = Assembly.GetExecutingAssembly();
            var objText = ReadEmbedded(asm, objSuffix);
            var mtlText = ReadEmbedded(asm, mtlSuffix);
            // Without OBJ text there is no model and the caller gets null; a missing MTL only
            // means every group falls back to a plain material.
            if (string.IsNullOrEmpty(objText)) return null;

            var matMap = string.IsNullOrEmpty(mtlText) ? new Dictionary<string, Material>() : ParseMtl(mtlText);
            var model = ParseObj(name, objText, matMap);
            var mf = model.GetComponent<MeshFilter>();
            var modelRenderer = model.GetComponent<MeshRenderer>();
            // Caching happens only when a mesh was built; the flags keep
            // Resources.UnloadUnusedAssets from freeing the shared mesh, materials and textures
            // while no rack renderer uses them.
            if (mf != null && modelRenderer != null && mf.sharedMesh != null)
            {
                mf.sharedMesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
                foreach (var m in modelRenderer.sharedMaterials)
                {
                    if (m == null) continue;
                    m.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    if (m.mainTexture != null) m.mainTexture.hideFlags = HideFlags.DontUnloadUnusedAsset;
                }
                Cache[objSuffix] = (mf.sharedMesh, modelRenderer.sharedMaterials);
            }
            return model;
        }

        /// <summary>
        /// Returns the first manifest resource whose name ends with the suffix, ignoring case, so
        /// namespace prefixes on resource names do not matter; returns null if none matches.
        /// </summary>
        private static string ReadEmbedded(Assembly asm, string suffix)
        {
            foreach (var res in asm.GetManifestResourceNames())
            {
                if (!res.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) continue;
                using var stream = asm.GetManifestResourceStream(res);
                if (stream == null) return null;
                using var reader = new System.IO.StreamReader(stream);
                return reader.ReadToEnd();
            }
            return null;
        }

        /// <summary>
        /// Builds a 128x128 mipmapped tiling texture with point filtering, made of 16-pixel cells
        /// whose hole centre is at (7.5, 7.5).
        /// </summary>
        private static Texture2D CreatePegboardTexture(Color baseColor)
        {
            var tex = new Texture2D(128, 128, TextureFormat.RGBA32, true);
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Point;
            Color hole = new Color(0.03f, 0.035f, 0.04f, 1f);
            Color holeRim = new Color(0.2f, 0.23f, 0.26f, 1f);
            Color grime = new Color(0.08f, 0.09f, 0.1f, 1f);
            var pix = new Color[128 * 128];
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    float u = x / 128f;
                    float v = y / 128f;
                    float n = Mathf.PerlinNoise(u * 6f + 1.3f, v * 6f + 4.7f);
                    // Grime blends in only where the noise is above 0.45 and reaches at most about
                    // 0.25 (n = 1 gives 0.55 * 0.45).
                    Color c = Color.Lerp(baseColor, grime, Mathf.Clamp01((n - 0.45f) * 0.45f));
                    int xm = x % 16;
                    int ym = y % 16;
                    float dx = xm - 7.5f;
                    float dy = ym - 7.5f;
                    float d = dx * dx + dy * dy;
                    // A squared distance of 5 or less gives a hole about 2.2 pixels across; the
                    // ring out to 9 is lightened only where dy is negative, which gives a
                    // one-sided rim.
                    if (d <= 5f) c = hole;
                    else if (d <= 9f && dy < 0f) c = Color.Lerp(c, holeRim, 0.35f);
                    c.a = 1f;
                    pix[y * 128 + x] = c;
                }
            }
            tex.SetPixels(pix);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Noise offsets derived from the seed keep textures from different materials from lining
        /// up; both offsets stay within 0 to 100 for non-negative seeds.
        /// </summary>
        private static Texture2D CreateRustyTexture(Color baseColor, float rustAmount, float grimeAmount, int seed)
        {
            var tex = new Texture2D(128, 128, TextureFormat.RGBA32, true);
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Point;
            Color rust = new Color(0.26f, 0.12f, 0.06f, 1f);
            Color rustHi = new Color(0.45f, 0.21f, 0.09f, 1f);
            Color grime = new Color(0.07f, 0.08f, 0.07f, 1f);
            var s1 = (seed * 37.1f) % 100f;
            var s2 = (seed * 53.7f) % 100f;
            var pix = new Color[128 * 128];
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    float u = x / 128f;
                    float v = y / 128f;
                    float n1 = Mathf.PerlinNoise(u * 4.5f + s1, v * 4.5f + s2);
                    float n2 = Mathf.PerlinNoise(u * 11f + s1 * 1.7f, v * 11f + s2 * 1.3f);
                    float n3 = Mathf.PerlinNoise(u * 24f + s1 * 2.3f, v * 24f + s2 * 2.1f);
                    // Three noise octaves with weights 0.55, 0.3 and 0.15 always sum to a value
                    // between 0 and 1.
                    float n = n1 * 0.55f + n2 * 0.3f + n3 * 0.15f;
                    // The grime noise varies faster along u than along v, which stretches it into
                    // bands.
                    float gn = Mathf.PerlinNoise(u * 14f + s1, v * 2.5f + s2);

                    Color c = baseColor;
                    float gm = Mathf.Clamp01((gn - 0.35f) * 1.6f) * grimeAmount;
                    c = Color.Lerp(c, grime, gm);

                    if (rustAmount > 0.01f)
                    {
                        // More rust lowers the threshold. With rustAmount 0.14 the threshold is
                        // 0.5408, so n = 0.6 gives (0.0592 * 4.2) * 0.14, about 0.035 rust blend.
                        float ru = Mathf.Clamp01((n - (0.58f - rustAmount * 0.28f)) * 4.2f) * rustAmount;
                        Color rc = Color.Lerp(rust, rustHi, n2);
                        c = Color.Lerp(c, rc, ru);
                    }

                    // Fine noise shifts each channel by at most ±0.05 to darken or lighten small
                    // patches.
                    float cavity = (n3 - 0.5f) * 0.1f;
                    c.r = Mathf.Clamp01(c.r + cavity);
                    c.g = Mathf.Clamp01(c.g + cavity);
                    c.b = Mathf.Clamp01(c.b + cavity);
                    c.a = 1f;
                    pix[y * 128 + x] = c;
                }
            }
            tex.SetPixels(pix);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Reads only newmtl and Kd lines and ignores every other MTL key. A material is finished
        /// when the next newmtl starts and once more at the end of the text.
        /// </summary>
        private static Dictionary<string, Material> ParseMtl(string mtlText)
        {
            var map = new Dictionary<string, Material>(StringComparer.OrdinalIgnoreCase);
            // If the Standard shader cannot be found, Sprites/Default is used, and HasProperty
            // guards skip any property that shader lacks.
            Shader shader = Shader.Find("Standard") ?? Shader.Find("Sprites/Default");
            Material cur = null;
            string curName = "";
            Color curKd = Color.gray;
            int matIdx = 0;

            // Names containing Gunmetal get the pegboard pattern; all others get rust with
            // settings per name. matIdx advances only for rusty materials, so their seeds run 1,
            // 2, 3 in file order.
            void FinalizeCurrent()
            {
                if (cur == null) return;
                Texture2D tex;
                if (curName.Contains("Gunmetal"))
                {
                    tex = CreatePegboardTexture(curKd);
                }
                else
                {
                    float rust = 0.14f, grime = 0.25f;
                    if (curName.Contains("Rubber")) { rust = 0.04f; grime = 0.25f; }
                    else if (curName.Contains("HazardYellow")) { rust = 0.12f; grime = 0.2f; }
                    else if (curName.Contains("Steel")) { rust = 0.15f; grime = 0.22f; }
                    tex = CreateRustyTexture(curKd, rust, grime, ++matIdx);
                }
                if (cur.HasProperty("_MainTex")) cur.SetTexture("_MainTex", tex);
                // The diffuse colour is already baked into the texture, so the tint is reset to
                // white; otherwise the Kd colour set while parsing would multiply it a second
                // time.
                if (cur.HasProperty("_Color")) cur.SetColor("_Color", Color.white);
                if (cur.HasProperty("_Glossiness")) cur.SetFloat("_Glossiness", 0.24f);
                if (cur.HasProperty("_Metallic")) cur.SetFloat("_Metallic", 0.32f);
            }

            foreach (var raw in mtlText.Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                var p = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (p.Length < 2) continue;
                switch (p[0].ToLowerInvariant())
                {
                    case "newmtl":
                        FinalizeCurrent();
                        curName = p[1];
                        curKd = Color.gray;
                        cur = new Material(shader) { name = curName };
                        // A repeated material name replaces the earlier entry in the map.
                        map[curName] = cur;
                        break;
                    case "kd":
                        if (cur != null && p.Length >= 4 && TryColor(p, out var c))
                        {
                            curKd = c;
                            if (cur.HasProperty("_Color")) cur.SetColor("_Color", c);
                        }
                        break;
                }
            }
            FinalizeCurrent();
            return map;
        }

        /// <summary>
        /// All three components must parse with invariant culture, so a decimal comma fails and the
        /// caller keeps the previous colour.
        /// </summary>
        private static bool TryColor(string[] p, out Color c)
        {
            c = Color.white;
            if (float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var r) &&
                float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var g) &&
                float.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var b))
            {
                c = new Color(r, g, b, 1f);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Every face corner becomes its own vertex, with nothing shared between faces. X is
        /// negated to turn OBJ's right-handed coordinates into Unity's left-handed ones. Faces that
        /// come before any usemtl go into the default group.
        /// </summary>
        private static GameObject ParseObj(string name, string objText, Dictionary<string, Material> matMap)
        {
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var norms = new List<Vector3>();
            var outV = new List<Vector3>();
            var outUv = new List<Vector2>();
            var outN = new List<Vector3>();
            var groups = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
            var order = new List<string>();
            string cur = "default";

            foreach (var raw in objText.Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                var p = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (p.Length < 2) continue;
                // OBJ keywords are matched with case, unlike the lower-cased MTL keywords.
                switch (p[0])
                {
                    case "v":
                        if (p.Length >= 4)
                        {
                            float x = float.Parse(p[1], CultureInfo.InvariantCulture);
                            float y = float.Parse(p[2], CultureInfo.InvariantCulture);
                            float z = float.Parse(p[3], CultureInfo.InvariantCulture);
                            verts.Add(new Vector3(-x, y, z));
                        }
                        break;
                    case "vt":
                        if (p.Length >= 3)
                        {
                            float u = float.Parse(p[1], CultureInfo.InvariantCulture);
                            float v = float.Parse(p[2], CultureInfo.InvariantCulture);
                            uvs.Add(new Vector2(u, v));
                        }
                        break;
                    case "vn":
                        if (p.Length >= 4)
                        {
                            float x = float.Parse(p[1], CultureInfo.InvariantCulture);
                            float y = float.Parse(p[2], CultureInfo.InvariantCulture);
                            float z = float.Parse(p[3], CultureInfo.InvariantCulture);
                            norms.Add(new Vector3(-x, y, z));
                        }
                        break;
                    case "usemtl":
                        cur = p[1];
                        if (!groups.ContainsKey(cur))
                        {
                            groups[cur] = new List<int>();
                            order.Add(cur);
                        }
                        break;
                    case "f":
                        if (p.Length < 4) break;
                        if (!groups.ContainsKey(cur))
                        {
                            groups[cur] = new List<int>();
                            order.Add(cur);
                        }
                        var tris = groups[cur];
                        int baseIdx = outV.Count;
                        int n = p.Length - 1;
                        for (int i = 1; i <= n; i++)
                        {
                            var pt = p[i].Split('/');
                            // OBJ indices start at 1. A vertex index out of range yields the
                            // origin, a missing or bad UV yields zero, and a missing normal points
                            // up.
                            int vi = int.Parse(pt[0], CultureInfo.InvariantCulture) - 1;
                            outV.Add(vi >= 0 && vi < verts.Count ? verts[vi] : Vector3.zero);

                            if (pt.Length >= 2 && int.TryParse(pt[1], out var ti) && ti - 1 >= 0 && ti - 1 < uvs.Count)
                                outUv.Add(uvs[ti - 1]);
                            else
                                outUv.Add(Vector2.zero);

                            if (pt.Length >= 3 && int.TryParse(pt[2], out var ni) && ni - 1 >= 0 && ni - 1 < norms.Count)
                                outN.Add(norms[ni - 1]);
                            else
                                outN.Add(Vector3.up);
                        }
                        // Fan triangulation around the first corner with reversed winding, which
                        // makes up for the mirrored x: a quad gives (0,2,1) and (0,3,2), and a
                        // triangle gives one.
                        for (int i = 1; i < n - 1; i++)
                        {
                            tris.Add(baseIdx);
                            tris.Add(baseIdx + i + 1);
                            tris.Add(baseIdx + i);
                        }
                        break;
                }
            }

            var mesh = new Mesh { name = name };
            mesh.SetVertices(outV);
            mesh.SetUVs(0, outUv);
            mesh.SetNormals(outN);
            // Submesh order follows the order in which groups first appeared, and each group gets
            // its MTL material or a plain new one.
            mesh.subMeshCount = order.Count;
            var mats = new Material[order.Count];
            Shader shader = Shader.Find("Standard") ?? Shader.Find("Sprites/Default");
            for (int s = 0; s < order.Count; s++)
            {
                mesh.SetTriangles(groups[order[s]], s);
                mats[s] = matMap.TryGetValue(order[s], out var m) ? m : new Material(shader);
            }
            // Normals come from the file, so only the bounds are recalculated.
            mesh.RecalculateBounds();

            var go = new GameObject(name);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterials = mats;
            return go;
        }
    }
}
