/*
 * Builds a textured tray GameObject at runtime from OBJ mesh text and MTL material text stored as
 * assembly resources. LoadEmbeddedTray reads both resources and looks through truck-related scene
 * objects for a textured material whose shader it borrows. ParseMtl turns each MTL material into a
 * new Material with a procedurally generated rust and grime texture. ParseObj then builds one mesh
 * with a submesh per material name, matched to those materials by name, mirrored on X with
 * reversed winding. ObjResourceOwner, attached to the result, destroys the mesh, materials and
 * their main textures along with it, and values read from Plugin scale rust, grime, gloss,
 * metallic and texture filtering.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace TruckStorage
{
    /// <summary>Loads the custom-modeled storage tray from an OBJ+MTL assembly resource.</summary>
    internal static class ObjModelLoader
    {
        /// <summary>
        /// Returns null when the OBJ resource is absent or empty. A missing MTL only means every
        /// submesh gets a plain material from ParseObj's fallback shader. truckAnchor is optional;
        /// when given, its root is added to the material search.
        /// </summary>
        public static GameObject LoadEmbeddedTray(Transform truckAnchor = null, string name = "TruckStorageTray3D")
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            string obj = ReadEmbedded(asm, "truck_storage_tray.obj");
            string mtl = ReadEmbedded(asm, "truck_storage_tray.mtl");
            if (string.IsNullOrEmpty(obj)) return null;
            
            // The found material is only used for its shader: ParseMtl creates new Materials from
            // that shader and never modifies this one.
            Material nativeMat = FindNativeTruckMaterial(truckAnchor);
            Dictionary<string, Material> map = !string.IsNullOrEmpty(mtl)
                ? ParseMtl(mtl, nativeMat)
                : new Dictionary<string, Material>();
                
            return ParseObj(name, obj, map);
        }

        /// <summary>
        /// Scores each textured, non-decorative material on MeshRenderers under up to three roots
        /// and returns the highest scorer, or null. Example: a material under the TruckHealer with
        /// a normal map and "metal" in its name scores 1 + 10 + 3 + 5 = 19. Because the comparison
        /// is strictly greater, the first material reaching a score wins ties.
        /// </summary>
        private static Material FindNativeTruckMaterial(Transform truckAnchor)
        {
            List<Transform> candidateRoots = new List<Transform>();
            if (TruckHealer.instance != null) candidateRoots.Add(TruckHealer.instance.transform);
            if (ChargingStation.instance != null) candidateRoots.Add(ChargingStation.instance.transform);
            if (truckAnchor != null) candidateRoots.Add(truckAnchor.root);

            Material best = null;
            int bestScore = -1;

            foreach (Transform root in candidateRoots)
            {
                MeshRenderer[] renderers = root.GetComponentsInChildren<MeshRenderer>(true);
                foreach (MeshRenderer renderer in renderers)
                {
                    if (renderer == null) continue;
                    Material[] mats = renderer.sharedMaterials;
                    foreach (Material m in mats)
                    {
                        if (m == null) continue;
                        string nameLower = m.name.ToLowerInvariant();
                        // Substring tests on the lowercased name, so "ui" also matches names like
                        // "building" and "light" matches "highlight".
                        if (nameLower.Contains("emission") || nameLower.Contains("laser") || nameLower.Contains("screen") || 
                            nameLower.Contains("glow") || nameLower.Contains("glass") || nameLower.Contains("ui") || 
                            nameLower.Contains("text") || nameLower.Contains("font") || nameLower.Contains("light"))
                        {
                            continue;
                        }

                        // Materials without a _MainTex texture are skipped, so any returned
                        // material has a main texture.
                        Texture tex = m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null;
                        if (tex == null) continue;

                        int score = 1;
                        // The bonus goes to any root other than the anchor's root; with no anchor,
                        // truckAnchor?.root is null and every root gets it.
                        if (root != truckAnchor?.root) score += 10; // external truck exterior!
                        if (m.HasProperty("_BumpMap") && m.GetTexture("_BumpMap") != null) score += 3;
                        if (nameLower.Contains("rust") || nameLower.Contains("metal") || nameLower.Contains("grime") || nameLower.Contains("worn")) score += 5;

                        if (score > bestScore)
                        {
                            bestScore = score;
                            best = m;
                        }
                    }
                }
                // Checked after each whole root: a score of 11 or more is only reachable with the
                // +10 bonus, since otherwise the maximum is 1 + 3 + 5 = 9.
                if (best != null && bestScore >= 11) break; // found high-confidence external truck metal
            }

            if (best != null)
                Plugin.Log.LogInfo("Cloned native rusty material '" + best.name + "' (tex='" + best.mainTexture?.name + "')");
            return best;
        }

        /// <summary>
        /// Returns the first manifest resource whose name ends with the suffix, compared
        /// case-insensitively, read as text, or null if none matches. Matching on the suffix means
        /// the namespace prefix in the resource name does not matter.
        /// </summary>
        private static string ReadEmbedded(Assembly asm, string suffix)
        {
            foreach (string res in asm.GetManifestResourceNames())
            {
                if (res.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                {
                    using (Stream s = asm.GetManifestResourceStream(res))
                    {
                        // If the first match yields no stream, later matches are not tried.
                        if (s == null) return null;
                        using (StreamReader r = new StreamReader(s))
                            return r.ReadToEnd();
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Produces a 128x128 mipmapped, repeating texture: baseColor darkened by streaky grime,
        /// overlaid with rust patches, plus fine grain. The seed shifts where the noise is sampled,
        /// so each material gets a different pattern.
        /// </summary>
        private static Texture2D CreateRustyTexture(Color baseColor, float rustAmount, float grimeAmount, int seed)
        {
            Texture2D tex = new Texture2D(128, 128, TextureFormat.RGBA32, true);
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Bilinear;

            Color ginger = new Color(0.26f, 0.12f, 0.06f, 1f);
            Color rustOrange = new Color(0.45f, 0.21f, 0.09f, 1f);
            Color grimeBlack = new Color(0.07f, 0.08f, 0.07f, 1f);

            // Example: seed 1 gives offsets 37.1 and 53.7; seed 3 gives 111.3 % 100 = 11.3 and
            // 161.1 % 100 = 61.1.
            float offset1 = (seed * 37.1f) % 100f;
            float offset2 = (seed * 53.7f) % 100f;

            Color[] pixels = new Color[128 * 128];
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    float u = x / 128f;
                    float v = y / 128f;

                    float n1 = Mathf.PerlinNoise(u * 4.5f + offset1, v * 4.5f + offset2);
                    float n2 = Mathf.PerlinNoise(u * 11.0f + offset1 * 1.7f, v * 11.0f + offset2 * 1.3f);
                    float n3 = Mathf.PerlinNoise(u * 24.0f + offset1 * 2.3f, v * 24.0f + offset2 * 2.1f);

                    // Three noise octaves with weights 0.55, 0.30 and 0.15 summing to 1, so
                    // combined stays in the same range as a single PerlinNoise sample.
                    float combined = n1 * 0.55f + n2 * 0.30f + n3 * 0.15f;

                    // A frequency of 14 in u but only 2.5 in v stretches this noise along v,
                    // giving vertical streaks.
                    float streaks = Mathf.PerlinNoise(u * 14.0f + offset1, v * 2.5f + offset2);
                    Color col = baseColor;

                    // Example: streaks 0.6 and grimeAmount 0.5 give (0.6 - 0.35) * 1.6 = 0.4,
                    // times 0.5 = 0.2, so a 20% blend toward grimeBlack.
                    float grimeMask = Mathf.Clamp01((streaks - 0.35f) * 1.6f) * grimeAmount;
                    col = Color.Lerp(col, grimeBlack, grimeMask);

                    if (rustAmount > 0.01f)
                    {
                        // Higher rustAmount lowers the threshold so more area rusts. Example:
                        // rustAmount 0.65 gives threshold 0.398; combined 0.5 then gives (0.102 *
                        // 4.2) * 0.65, about 0.278 of patch color.
                        float threshold = 0.58f - (rustAmount * 0.28f);
                        float rustMask = Mathf.Clamp01((combined - threshold) * 4.2f) * rustAmount;
                        Color patchColor = Color.Lerp(ginger, rustOrange, n2);
                        col = Color.Lerp(col, patchColor, rustMask);
                    }

                    // grain ranges from -0.05 to +0.05 and is added equally to all three channels
                    // before each is clamped.
                    float grain = (n3 - 0.5f) * 0.10f;
                    col.r = Mathf.Clamp01(col.r + grain);
                    col.g = Mathf.Clamp01(col.g + grain);
                    col.b = Mathf.Clamp01(col.b + grain);
                    col.a = 1f;

                    // Row-major order with y as the row, matching the bottom-to-top row layout
                    // SetPixels expects.
                    pixels[y * 128 + x] = col;
                }
            }

            tex.SetPixels(pixels);
            // Apply uploads the pixels and, since the texture was created with mipmaps, also
            // regenerates the mip levels.
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Parses MTL text line by line into a case-insensitive name-to-Material map. The cur,
        /// curName, curKd and isEmissive locals describe the material currently being built; each
        /// newmtl finalizes the previous one before resetting them, and the call after the loop
        /// finalizes the last.
        /// </summary>
        private static Dictionary<string, Material> ParseMtl(string mtlText, Material nativeTruckMetal)
        {
            Dictionary<string, Material> map = new Dictionary<string, Material>(StringComparer.OrdinalIgnoreCase);
            // Uses the borrowed material's shader when one was found; otherwise tries URP Lit,
            // then Standard, then Sprites/Default.
            Shader s = nativeTruckMetal != null ? nativeTruckMetal.shader : (Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard") ?? Shader.Find("Sprites/Default"));
            Material cur = null;
            string curName = "";
            Color curKd = Color.gray;
            bool isEmissive = false;
            int matIdx = 0;

            // Skips emissive materials, picks rust and grime levels by case-sensitive name
            // substring with the first matching branch winning, scales them by plugin settings and
            // assigns a generated texture. Example: "GunmetalSteel" takes the Gunmetal values, and
            // with RustIntensity 1.5 its rust becomes 0.75 * 1.5 = 1.125, clamped to 1.
            void FinalizeCurrent()
            {
                if (cur == null || isEmissive) return;

                float rust = 0.65f;
                float grime = 0.55f;

                if (curName.Contains("Rubber"))
                {
                    rust = 0.20f;
                    grime = 0.60f;
                }
                else if (curName.Contains("HazardYellow"))
                {
                    rust = 0.45f;
                    grime = 0.50f;
                }
                else if (curName.Contains("HazardBlack"))
                {
                    rust = 0.35f;
                    grime = 0.55f;
                }
                else if (curName.Contains("ScreenBG"))
                {
                    rust = 0.15f;
                    grime = 0.45f;
                }
                else if (curName.Contains("Gunmetal"))
                {
                    rust = 0.75f;
                    grime = 0.60f;
                }
                else if (curName.Contains("Steel"))
                {
                    rust = 0.55f;
                    grime = 0.50f;
                }

                float finalRust = Mathf.Clamp01(rust * Plugin.RustIntensity.Value);
                float finalGrime = Mathf.Clamp01(grime * Plugin.GrimeIntensity.Value);

                // ++matIdx gives each finalized material its own seed, starting at 1; emissive
                // materials return earlier and use no seed.
                Texture2D rustTex = CreateRustyTexture(curKd, finalRust, finalGrime, ++matIdx);
                rustTex.filterMode = Plugin.PixelatedTexture.Value ? FilterMode.Point : FilterMode.Bilinear;

                if (cur.HasProperty("_MainTex")) cur.SetTexture("_MainTex", rustTex);
                // Kd is already baked into the texture as its base color, so _Color is reset to
                // white; _BaseColor, set from Kd earlier, is left unchanged.
                if (cur.HasProperty("_Color")) cur.SetColor("_Color", Color.white);

                // These overwrite the _Metallic and _Glossiness values derived from Pm and Pr with
                // plugin settings whenever the property exists; _Smoothness from Pr is left as
                // parsed.
                if (cur.HasProperty("_Glossiness"))
                    cur.SetFloat("_Glossiness", Plugin.Glossiness.Value);
                if (cur.HasProperty("_Metallic"))
                    cur.SetFloat("_Metallic", Plugin.Metallic.Value);
            }

            // Splitting on '\n' and then trimming also removes the '\r' of CRLF line endings.
            string[] lines = mtlText.Split('\n');
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                string[] p = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                // Lines with a keyword but no value are dropped here, so every case below can read
                // p[1].
                if (p.Length < 2) continue;
                switch (p[0].ToLowerInvariant())
                {
                    case "newmtl":
                        FinalizeCurrent();
                        curName = p[1];
                        curKd = Color.gray;
                        isEmissive = false;
                        cur = new Material(s);
                        cur.name = curName;
                        // A repeated newmtl name replaces the earlier map entry, leaving the
                        // earlier Material finalized but unreachable through the map.
                        map[curName] = cur;
                        break;
                    case "kd":
                        // Kd and Ke need three numbers; lines with fewer or unparsable values are
                        // ignored and the previous color stays.
                        if (cur != null && p.Length >= 4 && TryColor(p, out Color kd))
                        {
                            curKd = kd;
                            if (cur.HasProperty("_BaseColor")) cur.SetColor("_BaseColor", kd);
                            if (cur.HasProperty("_Color")) cur.SetColor("_Color", kd);
                        }
                        break;
                    case "ke":
                        if (cur != null && p.Length >= 4 && TryColor(p, out Color ke))
                        {
                            // Only a Ke with some channel above 0.01 counts as emissive. Such
                            // materials skip the rust texture, keep their Kd color and emit at
                            // twice the Ke color.
                            if (ke.r > 0.01f || ke.g > 0.01f || ke.b > 0.01f)
                            {
                                isEmissive = true;
                                cur.EnableKeyword("_EMISSION");
                                if (cur.HasProperty("_EmissionColor")) cur.SetColor("_EmissionColor", ke * 2f);
                            }
                        }
                        break;
                    // Keys were lowercased, so "Pm" and "Pr" match these cases. Metallic is scaled
                    // to 70% of Pm; for Pr 0.4, smoothness is (1 - 0.4) * 0.65 = 0.39.
                    case "pm":
                        float metal;
                        if (cur != null && float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out metal))
                        {
                            if (cur.HasProperty("_Metallic")) cur.SetFloat("_Metallic", metal * 0.7f);
                        }
                        break;
                    case "pr":
                        float rough;
                        if (cur != null && float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out rough))
                        {
                            float smoothness = Mathf.Clamp01((1f - rough) * 0.65f);
                            if (cur.HasProperty("_Smoothness")) cur.SetFloat("_Smoothness", smoothness);
                            if (cur.HasProperty("_Glossiness")) cur.SetFloat("_Glossiness", smoothness);
                        }
                        break;
                }
            }
            FinalizeCurrent();
            return map;
        }

        /// <summary>
        /// Reads p[1] to p[3] as invariant-culture floats; callers check for at least four entries
        /// first. On failure, c is white and the callers ignore it.
        /// </summary>
        private static bool TryColor(string[] p, out Color c)
        {
            c = Color.white;
            float r, g, b;
            if (float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out r) &&
                float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out g) &&
                float.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out b))
            {
                c = new Color(r, g, b, 1f);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Triangulating OBJ parser: supports v / vt / vn, usemtl, negative scale fix for L/R mirror.
        /// </summary>
        private static GameObject ParseObj(string name, string objText, Dictionary<string, Material> matMap)
        {
            // v, vt and vn values are collected here for lookup by OBJ's 1-based indices; the out
            // lists get one entry per face corner, so no vertex is shared between faces.
            List<Vector3> verts = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<Vector3> norms = new List<Vector3>();

            List<Vector3> outV = new List<Vector3>();
            List<Vector2> outU = new List<Vector2>();
            List<Vector3> outN = new List<Vector3>();

            // perMat groups triangle indices by material name, and matOrder keeps first-use order,
            // which becomes the submesh index order.
            Dictionary<string, List<int>> perMat = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
            List<string> matOrder = new List<string>();
            // Faces that appear before any usemtl line are grouped under "default".
            string curMat = "default";

            string[] lines = objText.Split('\n');
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                string[] p = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (p.Length < 2) continue;

                if (p[0] == "v" && p.Length >= 4)
                {
                    // A malformed coordinate makes float.Parse throw, which ends the whole load
                    // with an exception.
                    float x = float.Parse(p[1], CultureInfo.InvariantCulture);
                    float y = float.Parse(p[2], CultureInfo.InvariantCulture);
                    float z = float.Parse(p[3], CultureInfo.InvariantCulture);
                    verts.Add(new Vector3(-x, y, z)); // invert X
                }
                else if (p[0] == "vt" && p.Length >= 3)
                {
                    float u = float.Parse(p[1], CultureInfo.InvariantCulture);
                    float v = float.Parse(p[2], CultureInfo.InvariantCulture);
                    uvs.Add(new Vector2(u, v));
                }
                else if (p[0] == "vn" && p.Length >= 4)
                {
                    float nx = float.Parse(p[1], CultureInfo.InvariantCulture);
                    float ny = float.Parse(p[2], CultureInfo.InvariantCulture);
                    float nz = float.Parse(p[3], CultureInfo.InvariantCulture);
                    // Normals are mirrored the same way as positions so lighting matches the
                    // mirrored geometry.
                    norms.Add(new Vector3(-nx, ny, nz)); // invert X normal
                }
                else if (p[0] == "usemtl")
                {
                    curMat = p[1];
                    if (!perMat.ContainsKey(curMat))
                    {
                        perMat[curMat] = new List<int>();
                        matOrder.Add(curMat);
                    }
                }
                else if (p[0] == "f" && p.Length >= 4)
                {
                    if (!perMat.ContainsKey(curMat))
                    {
                        perMat[curMat] = new List<int>();
                        matOrder.Add(curMat);
                    }
                    List<int> tris = perMat[curMat];
                    // Index in outV of this face's first corner; each face appends nv new corners
                    // after it.
                    int baseIdx = outV.Count;
                    int nv = p.Length - 1;

                    for (int i = 1; i <= nv; i++)
                    {
                        string[] parts = p[i].Split('/');
                        // int.Parse throws on a malformed index. Negative, relative indices are
                        // not resolved: "-1" becomes vi -2 and yields Vector3.zero, as does any
                        // out-of-range index.
                        int vi = int.Parse(parts[0], CultureInfo.InvariantCulture) - 1;
                        outV.Add(vi >= 0 && vi < verts.Count ? verts[vi] : Vector3.zero);

                        int ti;
                        // For "5//3" the parts are "5", "" and "3": the empty UV field fails
                        // TryParse, giving UV (0,0), while normal 3 is used. A missing normal
                        // falls back to Vector3.up.
                        if (parts.Length >= 2 && int.TryParse(parts[1], out ti) && ti - 1 >= 0 && ti - 1 < uvs.Count)
                            outU.Add(uvs[ti - 1]);
                        else
                            outU.Add(Vector2.zero);

                        int ni;
                        if (parts.Length >= 3 && int.TryParse(parts[2], out ni) && ni - 1 >= 0 && ni - 1 < norms.Count)
                            outN.Add(norms[ni - 1]);
                        else
                            outN.Add(Vector3.up);
                    }
                    // Fan triangulation around the first corner. Example: a quad with baseIdx 10
                    // gives triangles (10,12,11) and (10,13,12).
                    for (int i = 1; i < nv - 1; i++)
                    {
                        // Because we invert X (creates mirror scale), we swap triangle winding order (0, i+1, i)
                        // to keep faces pointing outwards.
                        tris.Add(baseIdx);
                        tris.Add(baseIdx + i + 1);
                        tris.Add(baseIdx + i);
                    }
                }
            }

            Mesh mesh = new Mesh();
            mesh.name = name;
            mesh.SetVertices(outV);
            mesh.SetUVs(0, outU);
            mesh.SetNormals(outN);
            // One submesh per name in matOrder; a usemtl with no following faces yields an empty
            // submesh.
            mesh.subMeshCount = matOrder.Count;
            Material[] mats = new Material[matOrder.Count];
            Shader s = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard") ?? Shader.Find("Sprites/Default");
            for (int i = 0; i < matOrder.Count; i++)
            {
                mesh.SetTriangles(perMat[matOrder[i]], i);
                // Names missing from matMap, including "default" when the MTL does not define it,
                // get a plain untextured Material using the fallback shader.
                mats[i] = matMap.TryGetValue(matOrder[i], out Material m) ? m : new Material(s);
            }
            mesh.RecalculateBounds();

            GameObject go = new GameObject(name);
            MeshFilter mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            // Material i lines up with submesh i because both come from matOrder.
            mr.sharedMaterials = mats;

            // The owner keeps references to the runtime-created mesh and materials so they are
            // destroyed together with this GameObject.
            ObjResourceOwner owner = go.AddComponent<ObjResourceOwner>();
            owner.Mesh = mesh;
            owner.Materials = mats;
            return go;
        }
    }

    /// <summary>Deterministic cleanup for runtime OBJ mesh/material resources.</summary>
    internal sealed class ObjResourceOwner : MonoBehaviour
    {
        /// <summary>
        /// Assigned by ParseObj right after AddComponent; both stay null if the component is added
        /// elsewhere.
        /// </summary>
        public Mesh Mesh;
        public Material[] Materials;

        /// <summary>
        /// Destroys the mesh, each material's main texture when it is a Texture2D (the generated
        /// rust texture for MTL materials), and then the material itself.
        /// </summary>
        private void OnDestroy()
        {
            if (Mesh != null) Destroy(Mesh);
            if (Materials != null)
            {
                foreach (Material m in Materials)
                {
                    if (m == null) continue;
                    if (m.HasProperty("_MainTex"))
                    {
                        Texture2D t = m.mainTexture as Texture2D;
                        if (t != null) Destroy(t);
                    }
                    Destroy(m);
                }
            }
        }
    }
}
