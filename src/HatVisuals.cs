/*
 * Generates hats, crates, stall props, vendor figures and 64x64 hat icons from code, using Unity
 * HDRP. Mesh builders (frustum, torus, swept tube, lathe, brim, tarp, head, hair shell) feed Part.
 * Part wraps each mesh and material in a child GameObject, and Build, BuildCrate and BuildVendor
 * stack those children under named pivots into one object tree. Every material starts in NewBase,
 * which copies the best-scoring HDRP/Lit material found once by FindTemplate; results are cached
 * under string keys, and GetMaterial reads the shared CurrentWear that Build sets before it makes
 * any hat material. PaintIcon redraws the same design as a flat front view through the nested
 * Painter, and Icon caches the result as a sprite. Cached meshes and the primitive sphere and cube
 * count as shared, so Unweld and DoubleSided never destroy them, while they do destroy any other
 * mesh they copy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;

namespace HatHunt
{
    public static partial class HatVisuals
    {
        /// <summary>
        /// Frustum, Torus and HeadMesh cache their output here under a key built from their
        /// arguments. An entry whose mesh Unity has destroyed compares equal to null and is rebuilt
        /// rather than returned.
        /// </summary>
        static readonly Dictionary<string, Mesh> meshCache = new Dictionary<string, Mesh>();
        /// <summary>
        /// Every mesh stored in meshCache is also added here. IsSharedMesh checks this set, so
        /// Unweld and DoubleSided leave cached meshes alive instead of destroying them after
        /// copying.
        /// </summary>
        static readonly HashSet<Mesh> sharedMeshes = new HashSet<Mesh>();
        /// <summary>
        /// GetMaterial's cache. The key holds the colour as hex RGB with alpha dropped, then the
        /// emissive, smoothness and metal values, and for textured materials also the surface kind
        /// and quantized wear. Two calls that differ only in alpha therefore share one material.
        /// </summary>
        static readonly Dictionary<string, Material> matCache = new Dictionary<string, Material>();
        /// <summary>
        /// PropMaterial's cache, keyed only by the caller's string. A later call with the same key
        /// but a different colour, surface or wear gets the first material back.
        /// </summary>
        static readonly Dictionary<string, Material> propMats = new Dictionary<string, Material>();
        /// <summary>
        /// Per-hat part materials, keyed by the hat key's serialized form plus a part name such as
        /// crown, band, brim or hair. Build reads these entries back to hand this hat's materials
        /// to HatAnimator.
        /// </summary>
        static readonly Dictionary<string, Material> patternMats = new Dictionary<string, Material>();
        /// <summary>
        /// Icon sprites, keyed by the hat key's hash code.
        /// </summary>
        static readonly Dictionary<int, Sprite> iconCache = new Dictionary<int, Sprite>();
        /// <summary>
        /// Unity's built-in sphere and cube meshes, fetched lazily through the Sphere and Cube
        /// properties. IsSharedMesh treats both as shared.
        /// </summary>
        static Mesh sphere, cube;
        /// <summary>
        /// The HDRP/Lit material that FindTemplate chose and NewBase copies. It stays null when no
        /// eligible material was found.
        /// </summary>
        static Material template;
        /// <summary>
        /// Set at the start of the first FindTemplate call. This keeps the scan of every loaded
        /// material to a single run, even when that run finds nothing or throws.
        /// </summary>
        static bool templateSearched;
        /// <summary>
        /// Records whether the chosen template has tangent-space normal mapping and mask mapping
        /// switched on. TexturedMaterial assigns generated normal and mask maps to a template copy
        /// only when the matching flag is true.
        /// </summary>
        static bool tplNormal, tplMask;
        /// <summary>
        /// Lazily created 4x4 solid textures: plain white as the neutral base colour map, and a
        /// flat tangent-space normal map.
        /// </summary>
        static Texture2D whiteTex, flatNormalTex;
        /// <summary>
        /// HDRP/Lit shader keywords. In FindTemplate each one that is enabled on a candidate lowers
        /// its score by 3, so materials with fewer extra shader features win.
        /// </summary>
        static readonly string[] AwkwardKeywords = {
            "_DETAIL_MAP", "_EMISSIVE_COLOR_MAP", "_HEIGHTMAP", "_PIXEL_DISPLACEMENT",
            "_VERTEX_DISPLACEMENT", "_TESSELLATION_DISPLACEMENT", "_BENTNORMALMAP",
            "_SPECULARCOLORMAP", "_MATERIAL_FEATURE_SPECULAR_COLOR",
            "_MATERIAL_FEATURE_SUBSURFACE_SCATTERING", "_MATERIAL_FEATURE_TRANSMISSION",
            "_MATERIAL_FEATURE_ANISOTROPY", "_MATERIAL_FEATURE_IRIDESCENCE",
            "_MATERIAL_FEATURE_CLEAR_COAT", "_ALPHATEST_ON", "_ANISOTROPYMAP",
            "_TANGENTMAP", "_THICKNESSMAP", "_IRIDESCENCE_THICKNESSMAP",
            "_SUBSURFACE_MASK_MAP", "_TRANSMISSION_MASK_MAP", "_REQUIRE_UV2", "_REQUIRE_UV3",
            "_MAPPING_PLANAR", "_MAPPING_TRIPLANAR", "_EMISSIVE_MAPPING_PLANAR",
            "_EMISSIVE_MAPPING_TRIPLANAR", "_SURFACE_TYPE_TRANSPARENT",
            "_NORMALMAP_TANGENT_SPACE_OS", "_DISPLACEMENT_LOCK_TILING_SCALE",
        };
        /// <summary>
        /// Solid mask textures made by MaskTex, keyed by metal quantized to 21 steps and smoothness
        /// to 41 steps.
        /// </summary>
        static readonly Dictionary<int, Texture2D> maskTexCache = new Dictionary<int, Texture2D>();
        /// <summary>
        /// When false, GetMaterial, PropMaterial and PartMaterial build flat-colour materials
        /// instead of generating surface textures. Only GetMaterial's cache key changes with this
        /// flag, so prop and part materials cached earlier are returned as they were built.
        /// </summary>
        public static bool DetailedMaterials = true;
        /// <summary>
        /// Wear level read by GetMaterial, rounded to quarter steps for its cache key and texture
        /// wear (0.3 becomes step 1 of 4). Build sets it to each hat's wear, and BuildVendor swaps
        /// in 0.1 and then restores the old value. Whatever value it holds applies to every later
        /// GetMaterial call until it is set again.
        /// </summary>
        public static float CurrentWear = 0.3f;
        /// <summary>
        /// Build stores the hat's material seed here, next to CurrentWear.
        /// </summary>
        public static int CurrentSeed = 1;

        /// <summary>
        /// Centre of the head shape. The head-hugging pieces (arcs, headphones, anger mark) and the
        /// icon's head shadow are placed around it.
        /// </summary>
        static readonly Vector3 HeadCenter = new Vector3(0f, -0.1f, 0f);

        /// <summary>
        /// Label colours for crates, indexed by the crate type's byte value, so BuildCrate supports
        /// only types whose value is 0 to 3.
        /// </summary>
        static readonly Color[] CratePaint = {
            new Color(0.55f, 0.42f, 0.25f), new Color(0.95f, 0.45f, 0.7f),
            new Color(0.35f, 0.7f, 0.95f), new Color(1f, 0.78f, 0.25f),
        };

        // ---------------------------------------------------------------
        // primitives
        // ---------------------------------------------------------------

        static Mesh PrimitiveMesh(PrimitiveType t)
        {
            // Creates a throwaway primitive only to borrow its built-in shared mesh. The object is
            // destroyed at once so nothing is left in the scene, while the mesh, which is Unity's
            // own asset, survives.
            GameObject g = GameObject.CreatePrimitive(t);
            Mesh m = g.GetComponent<MeshFilter>().sharedMesh;
            UnityEngine.Object.DestroyImmediate(g);
            return m;
        }

        /// <summary>
        /// The mesh is fetched again whenever Unity reports the cached one as destroyed.
        /// </summary>
        static Mesh Sphere { get { if (sphere == null) sphere = PrimitiveMesh(PrimitiveType.Sphere); return sphere; } }
        static Mesh Cube { get { if (cube == null) cube = PrimitiveMesh(PrimitiveType.Cube); return cube; } }

        /// <summary>
        /// Public read-only access to the same lazily fetched primitives.
        /// </summary>
        public static Mesh SphereMesh { get { return Sphere; } }
        public static Mesh CubeMesh { get { return Cube; } }

        static Texture2D White
        {
            get
            {
                // Opaque white, sRGB and point-filtered. NewBase puts it in the base colour map so
                // that the material colour alone decides the albedo.
                if (whiteTex == null) whiteTex = SolidTex(new Color32(255, 255, 255, 255), false, "HatHunt_white");
                return whiteTex;
            }
        }

        static Texture2D FlatNormal
        {
            get
            {
                // RGB (128, 128, 255) is the standard encoding of an unperturbed tangent-space
                // normal. The texture is linear, so those values are not gamma-converted.
                if (flatNormalTex == null) flatNormalTex = SolidTex(new Color32(128, 128, 255, 255), true, "HatHunt_flatnormal");
                return flatNormalTex;
            }
        }

        /// <summary>
        /// Truncated cone standing on the origin along +y, with radius rBottom at y = 0, radius
        /// rTop at y = height, and seg sides. Results are cached per argument set and marked
        /// shared. Example: Frustum(0.1, 0, 0.2, 12) is a 12-sided cone, and its top cap is skipped
        /// because that radius is zero.
        /// </summary>
        public static Mesh Frustum(float rBottom, float rTop, float height, int seg = 24)
        {
            // The key uses each number's default string form, so the same arguments always map to
            // the same cached mesh.
            string key = "f" + rBottom + "_" + rTop + "_" + height + "_" + seg;
            if (meshCache.TryGetValue(key, out Mesh cached) && cached != null) return cached;

            List<Vector3> v = new List<Vector3>();
            List<Vector3> n = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> t = new List<int>();

            // Radius lost per unit of height, used as the y part of every side normal so the
            // normals tilt with the wall. Example: radii 0.1 and 0.05 over height 0.1 give slope
            // 0.5, so normals point along (cos, 0.5, sin). The Max stops a zero height from
            // dividing by zero.
            float slope = (rBottom - rTop) / Mathf.Max(height, 0.0001f);
            // There are seg + 1 columns: the last repeats the first position with u = 1, so the
            // texture wraps without jumping at the seam.
            for (int i = 0; i <= seg; i++)
            {
                float a = i / (float)seg * Mathf.PI * 2f;
                float c = Mathf.Cos(a), s = Mathf.Sin(a);
                Vector3 nn = new Vector3(c, slope, s).normalized;
                // Each column adds a bottom vertex and then a top vertex, so column i holds
                // indices 2i and 2i + 1.
                v.Add(new Vector3(c * rBottom, 0f, s * rBottom));
                n.Add(nn);
                uv.Add(new Vector2(i / (float)seg, 0f));
                v.Add(new Vector3(c * rTop, height, s * rTop));
                n.Add(nn);
                uv.Add(new Vector2(i / (float)seg, 1f));
            }
            // Two triangles per side quad join column i (a, a + 1) to column i + 1 (a + 2, a + 3),
            // wound to face outward.
            for (int i = 0; i < seg; i++)
            {
                int a = i * 2;
                t.Add(a); t.Add(a + 1); t.Add(a + 2);
                t.Add(a + 1); t.Add(a + 3); t.Add(a + 2);
            }
            // The caps are appended after the side and get their own vertices, so their flat up
            // and down normals do not blend with the sloped side normals.
            AddCap(v, n, uv, t, rTop, height, seg, true);
            AddCap(v, n, uv, t, rBottom, 0f, seg, false);

            Mesh m = new Mesh { name = "HatHunt_" + key };
            m.SetVertices(v);
            m.SetNormals(n);
            m.SetUVs(0, uv);
            m.SetTriangles(t, 0);
            m.RecalculateBounds();
            SafeTangents(m);
            // Both the cache and the shared set take the mesh, so callers may reuse it, and Unweld
            // or DoubleSided will not destroy it.
            meshCache[key] = m;
            sharedMeshes.Add(m);
            return m;
        }

        /// <summary>
        /// Tangents are optional here: any exception is swallowed and the mesh is kept without
        /// them.
        /// </summary>
        static void SafeTangents(Mesh m)
        {
            try { m.RecalculateTangents(); } catch { }
        }

        /// <summary>
        /// Adds a flat disc of radius r at height y as a triangle fan around a centre vertex,
        /// facing up or down. A radius at or below 0.0001 adds nothing, which is why a cone gets no
        /// cap at its pointed end. UVs map the disc into the unit square around (0.5, 0.5).
        /// </summary>
        static void AddCap(List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> t,
            float r, float y, int seg, bool up)
        {
            if (r <= 0.0001f) return;
            // Index of the centre vertex. The ring vertices follow it, with ring vertex i at first
            // + 1 + i.
            int first = v.Count;
            Vector3 nn = up ? Vector3.up : Vector3.down;
            v.Add(new Vector3(0f, y, 0f));
            n.Add(nn);
            uv.Add(new Vector2(0.5f, 0.5f));
            for (int i = 0; i <= seg; i++)
            {
                float a = i / (float)seg * Mathf.PI * 2f;
                v.Add(new Vector3(Mathf.Cos(a) * r, y, Mathf.Sin(a) * r));
                n.Add(nn);
                uv.Add(new Vector2(0.5f + Mathf.Cos(a) * 0.5f, 0.5f + Mathf.Sin(a) * 0.5f));
            }
            for (int i = 0; i < seg; i++)
            {
                // The two winding orders make the up cap face +y and the down cap face -y.
                if (up) { t.Add(first); t.Add(first + i + 2); t.Add(first + i + 1); }
                else { t.Add(first); t.Add(first + i + 1); t.Add(first + i + 2); }
            }
        }

        /// <summary>
        /// Ring of radius major around the y axis with a tube of radius minor, built as a (segA +
        /// 1) by (segB + 1) grid. The last row and column repeat the first for UV wrapping, and
        /// normals come straight from the tube angle. Example: Torus(0.03, 0.005) puts its
        /// outermost vertex at x = 0.035. It is cached and shared like Frustum.
        /// </summary>
        public static Mesh Torus(float major, float minor, int segA = 32, int segB = 10)
        {
            string key = "t" + major + "_" + minor + "_" + segA + "_" + segB;
            if (meshCache.TryGetValue(key, out Mesh cached) && cached != null) return cached;

            List<Vector3> v = new List<Vector3>();
            List<Vector3> n = new List<Vector3>();
            List<int> t = new List<int>();
            List<Vector2> uv = new List<Vector2>();
            for (int i = 0; i <= segA; i++)
            {
                float a = i / (float)segA * Mathf.PI * 2f;
                Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                for (int j = 0; j <= segB; j++)
                {
                    float b = j / (float)segB * Mathf.PI * 2f;
                    // Unit normal pointing outward from the ring's centre line, tilted up or down
                    // by the tube angle b. The vertex is this normal times minor, added to the
                    // point on the major circle.
                    Vector3 nn = dir * Mathf.Cos(b) + Vector3.up * Mathf.Sin(b);
                    v.Add(dir * major + nn * minor);
                    n.Add(nn);
                    uv.Add(new Vector2(i / (float)segA, j / (float)segB));
                }
            }
            // The vertices for ring step i start at index i * stride.
            int stride = segB + 1;
            for (int i = 0; i < segA; i++)
                for (int j = 0; j < segB; j++)
                {
                    int a = i * stride + j, b = a + 1, c = a + stride, d = c + 1;
                    t.Add(a); t.Add(b); t.Add(c);
                    t.Add(b); t.Add(d); t.Add(c);
                }
            Mesh m = new Mesh { name = "HatHunt_" + key };
            m.SetVertices(v);
            m.SetNormals(n);
            m.SetUVs(0, uv);
            m.SetTriangles(t, 0);
            m.RecalculateBounds();
            SafeTangents(m);
            meshCache[key] = m;
            sharedMeshes.Add(m);
            return m;
        }

        // tube swept along a polyline, radius going from r0 to r1, both ends capped
        public static Mesh Tube(IList<Vector3> pts, float r0, float r1, int sides = 10)
        {
            // Makes a new, uncached mesh on every call, with one ring of sides + 1 vertices per
            // point and the seam repeated. pts needs at least two entries, since count - 1 divides
            // both the radius step and the v coordinate. Normals are recalculated after the end
            // caps are added.
            List<Vector3> v = new List<Vector3>();
            List<int> t = new List<int>();
            List<Vector2> uv = new List<Vector2>();
            int count = pts.Count;
            Vector3 prevSide = Vector3.zero;
            for (int i = 0; i < count; i++)
            {
                // Direction from the previous point to the next one. The two end points fall back
                // to their single neighbour.
                Vector3 dir = (pts[Mathf.Min(count - 1, i + 1)] - pts[Mathf.Max(0, i - 1)]).normalized;
                Vector3 side;
                if (i == 0)
                {
                    // For the first frame any vector perpendicular to the direction will do. It is
                    // taken from up, or from forward when the path starts nearly vertical and the
                    // cross product with up vanishes.
                    side = Vector3.Cross(dir, Vector3.up);
                    if (side.sqrMagnitude < 0.0001f) side = Vector3.Cross(dir, Vector3.forward);
                    side.Normalize();
                }
                else
                    side = (prevSide - Vector3.Dot(prevSide, dir) * dir).normalized;   // carry the frame along so it does not twist
                // Kept so the next point can project it onto its own cross-section plane.
                prevSide = side;
                // Second axis of the ring, perpendicular to both the direction and the side
                // vector.
                Vector3 other = Vector3.Cross(dir, side);
                // The radius tapers by point index, not by distance along the path. Example: with
                // 11 points and radii 0.007 to 0.0015, point 5 gets 0.00425.
                float r = Mathf.Lerp(r0, r1, i / (float)(count - 1));
                for (int k = 0; k <= sides; k++)
                {
                    float a = k / (float)sides * Mathf.PI * 2f;
                    v.Add(pts[i] + (side * Mathf.Cos(a) + other * Mathf.Sin(a)) * r);
                    uv.Add(new Vector2(k / (float)sides, i / (float)(count - 1)));
                }
            }
            int row = sides + 1;
            for (int i = 0; i < count - 1; i++)
                for (int k = 0; k < sides; k++)
                {
                    int a = i * row + k, b = a + 1, c = a + row, d = c + 1;
                    t.Add(a); t.Add(b); t.Add(c);
                    t.Add(b); t.Add(d); t.Add(c);
                }
            // Each end is capped by a fan from a new centre vertex at the end point to that end's
            // existing ring. The start cap is wound opposite to the end cap, so both face away
            // from the tube.
            for (int end = 0; end < 2; end++)
            {
                int ring = end != 0 ? (count - 1) * row : 0;
                int center = v.Count;
                v.Add(pts[end != 0 ? count - 1 : 0]);
                uv.Add(new Vector2(0.5f, end));
                for (int k = 0; k < sides; k++)
                {
                    if (end == 0) { t.Add(center); t.Add(ring + k + 1); t.Add(ring + k); }
                    else { t.Add(center); t.Add(ring + k); t.Add(ring + k + 1); }
                }
            }
            Mesh m = new Mesh { name = "HatHunt_tube" };
            m.SetVertices(v);
            m.SetUVs(0, uv);
            m.SetTriangles(t, 0);
            // Normals are recalculated rather than set by hand, so ring vertices shared with the
            // caps average the side and cap directions.
            m.RecalculateNormals();
            m.RecalculateBounds();
            SafeTangents(m);
            return m;
        }

        // arc over the top of the head around HeadCenter, from -phiMax to phiMax side to
        // side, tipped back by tiltBack degrees
        static List<Vector3> HeadArc(float radius, float phiMax, float tiltBack, int steps = 24)
        {
            // Returns steps + 1 points. phi is the angle from straight up: x = sin(phi) * radius,
            // and the height cos(phi) * radius is split into y and z by the tilt. Example: radius
            // 0.132, phi 0 and tilt 0 give HeadCenter + (0, 0.132, 0). A phiMax of 1.75 rad takes
            // the ends below the height of HeadCenter.
            List<Vector3> pts = new List<Vector3>();
            // Negated, so a positive tiltBack moves the top of the arc toward -z.
            float tb = -tiltBack * Mathf.Deg2Rad;
            float cb = Mathf.Cos(tb), sb = Mathf.Sin(tb);
            for (int i = 0; i <= steps; i++)
            {
                float phi = Mathf.Lerp(-phiMax, phiMax, i / (float)steps);
                float c = Mathf.Sin(phi) * radius;
                float h = Mathf.Cos(phi) * radius;
                pts.Add(HeadCenter + new Vector3(c, h * cb, h * sb));
            }
            return pts;
        }

        /// <summary>
        /// Builds the head piece that replaces the crown for anime-style designs, chosen by
        /// d.Anime, using the crown and trim materials from Build. Headband and Maid follow a
        /// HeadArc, while Hachimaki, Kasa and Kabuto use Lathe on the design's own profile. Any
        /// other AnimeBase value adds nothing.
        /// </summary>
        static void BuildAnimeBase(Transform t, Hat hat, Material crownMat, Material trimMat)
        {
            HatDesign d = hat.Design;
            // Comes from GetMaterial's cache, so every Maid frill shares one white material.
            Material whiteTrim = GetMaterial(new Color(0.98f, 0.98f, 1f), 0f, 0.4f);
            switch (d.Anime)
            {
                case AnimeBase.Headband:
                    Part(t, Tube(HeadArc(0.132f, 1.75f, 12f), 0.009f, 0.009f, 10), crownMat,
                        Vector3.zero, Quaternion.identity, Vector3.one);
                    break;

                case AnimeBase.Maid:
                    // HeadArc with its default 24 steps gives 25 points.
                    List<Vector3> frill = HeadArc(0.132f, 1.6f, 18f);
                    Part(t, Tube(frill, 0.011f, 0.011f, 10), trimMat, Vector3.zero, Quaternion.identity, Vector3.one);
                    // The odd interior indices 1, 3, ..., 23 give twelve frill balls. Each is
                    // pushed 0.006 out from HeadCenter and 0.012 toward +z, and flattened to half
                    // depth.
                    for (int i = 1; i < frill.Count - 1; i += 2)
                        Part(t, SphereMesh, whiteTrim, frill[i] + (frill[i] - HeadCenter).normalized * 0.006f + Vector3.forward * 0.012f,
                            Quaternion.identity, new Vector3(0.032f, 0.032f, 0.016f));
                    break;

                case AnimeBase.Hachimaki:
                    // A band from 0.12 to 0.42 of the profile, pushed 4.5% out past the surface.
                    // It is made double-sided because the lathe strip is open along both edges.
                    Part(t, DoubleSided(Lathe(d, 0.12f, 0.42f, 1.045f, 4, false)), crownMat,
                        Vector3.zero, Quaternion.identity, Vector3.one);
                    // little knot at the front
                    Vector3 knot = d.Surface(0.27f, 0f, 1.06f);
                    // A very flat disc marks the knot; the 90-degree turn about x points its axis
                    // along z.
                    Part(t, Frustum(0.022f, 0.022f, 0.004f), GetMaterial(d.Accent, 0f, 0.4f),
                        knot, Quaternion.Euler(90f, 0f, 0f), Vector3.one);
                    // the tails hang from the back
                    Vector3 tail = d.Surface(0.3f, Mathf.PI, 1.07f);
                    Part(t, SphereMesh, crownMat, tail, Quaternion.identity, new Vector3(0.035f, 0.03f, 0.025f));
                    for (int i = -1; i <= 1; i += 2)
                    {
                        Vector3 end = tail + new Vector3(i * 0.05f, -0.1f, -0.09f);
                        // Each tail is a cube centred halfway between tail and end, rotated so its
                        // y axis runs along the span and stretched in y to the span's length. That
                        // makes a thin strip reaching exactly from tail to end. Example: side 1
                        // gives a span of (0.05, -0.1, -0.09), about 0.143 long.
                        Part(t, CubeMesh, crownMat, (tail + end) * 0.5f,
                            Quaternion.FromToRotation(Vector3.up, end - tail),
                            new Vector3(0.028f, (end - tail).magnitude, 0.004f));
                    }
                    break;

                case AnimeBase.Kasa:
                    // A full capped lathe with 8 rings, then a lining disc across the opening just
                    // inside the surface (push 0.995).
                    Part(t, Lathe(d, 0f, 1f, 1f, 8, true), crownMat, Vector3.zero, Quaternion.identity, Vector3.one);
                    Part(t, LatheBottom(d, 0f, 0.995f), LiningMaterial(d), Vector3.zero, Quaternion.identity, Vector3.one);
                    // ball at the tip
                    Part(t, SphereMesh, crownMat, new Vector3(0f, d.Sink + d.Height, 0f), Quaternion.identity, Vector3.one * 0.025f);
                    // Collar starting 0.02 below the opening, narrowing from radius 0.115 to 0.1
                    // over a height of 0.05.
                    Part(t, Frustum(0.115f, 0.1f, 0.05f), trimMat, new Vector3(0f, d.Sink - 0.02f, 0f), Quaternion.identity, Vector3.one);
                    break;

                case AnimeBase.Kabuto:
                    // 16 rings give the helmet dome a finer profile than the Kasa's 8.
                    Part(t, Lathe(d, 0f, 1f, 1f, 16, true), crownMat, Vector3.zero, Quaternion.identity, Vector3.one);
                    Part(t, LatheBottom(d, 0f, 0.995f), LiningMaterial(d), Vector3.zero, Quaternion.identity, Vector3.one);
                    // three rows of plates flaring down around the back
                    Material brimMat = GetMaterial(d.Secondary, 0f, 0.6f, 0.4f);
                    // Three rows, each stepping 0.022 further out and 0.026 lower. The angle runs
                    // from 105 to 255 degrees in 15-degree steps, which gives 11 plates per row
                    // and 33 in all. With dir = (sin, 0, cos), that span is centred on 180
                    // degrees, the -z side.
                    for (int ring = 0; ring < 3; ring++)
                    {
                        float r = 0.142f + ring * 0.022f;
                        float y = -0.08f - ring * 0.026f;
                        for (float deg = 105f; deg <= 255f; deg += 15f)
                        {
                            float a = deg * Mathf.Deg2Rad;
                            Vector3 dir = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
                            // Each plate faces outward along dir and is pitched 25 degrees about
                            // its own x axis.
                            Part(t, CubeMesh, brimMat, dir * r + new Vector3(0f, y, 0f),
                                Quaternion.LookRotation(dir, Vector3.up) * Quaternion.Euler(-25f, 0f, 0f),
                                new Vector3(0.042f, 0.026f, 0.006f));
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Builds one anime-style decoration for BuildDecor's default case. It returns how far the
        /// decoration adds above the top point, and Build keeps the running maximum of that value.
        /// All materials are requested up front from GetMaterial's cache. Unknown types add nothing
        /// and return 0.
        /// </summary>
        static float BuildAnimeDecor(Transform t, Hat hat, Decor dec, float topExtra)
        {
            HatDesign d = hat.Design;
            float s = dec.Size;
            Vector3 up = Vector3.up;
            Vector3 tip = d.TopPoint;
            Material mat = GetMaterial(dec.Color, 0f, 0.55f);
            // Inner colour: the decoration colour pulled 60% toward a fixed pink, used for ear
            // linings and bow knots.
            Material innerMat = GetMaterial(Color.Lerp(dec.Color, new Color(1f, 0.55f, 0.7f), 0.6f), 0f, 0.4f);
            Material gold = GetMaterial(dec.Color, 3f, 0.8f, 0f);
            Material whiteM = GetMaterial(dec.Color, 0f, 0.85f, 0.95f);
            Material darkPad = GetMaterial(new Color(0.06f, 0.05f, 0.07f), 0f, 0.6f);

            switch (dec.Type)
            {
                case DecorType.BunnyEars:
                    // (int)(Angle * 10) % 3 picks the ear pose: 1 folds the tip of the side -1
                    // ear, 2 folds the side +1 ear, and 0 folds neither. Example: Angle 0.25 gives
                    // 2, so the side +1 tip bends. Negative angles give negative remainders in C#,
                    // so neither ear folds.
                    bool folded = ((int)(dec.Angle * 10f) % 3) == 1;
                    for (int side = -1; side <= 1; side += 2)
                    {
                        // Each ear is rooted high on the surface, 0.35 rad either side of the
                        // front and slightly inside it (push 0.95). It leans out sideways and a
                        // little toward -z.
                        Vector3 pivotP = d.Surface(0.93f, side * 0.35f, 0.95f);
                        Vector3 lean = (Vector3.up + new Vector3(side * 0.18f, 0f, -0.08f)).normalized;
                        Transform piv = Pivot(t, "bunnyEar", pivotP, Quaternion.FromToRotation(Vector3.up, lean));
                        Part(piv, SphereMesh, mat, new Vector3(0f, 0.065f * s, 0f), Quaternion.identity,
                            new Vector3(0.048f, 0.13f * s, 0.022f));
                        Part(piv, SphereMesh, innerMat, new Vector3(0f, 0.065f * s, 0.007f), Quaternion.identity,
                            new Vector3(0.028f, 0.1f * s, 0.012f));
                        bool flop = (folded && side < 0) || ((int)(dec.Angle * 10f) % 3 == 2 && side > 0);
                        // The tip hangs from its own pivot 0.12 * s up the ear. A folded tip is
                        // rotated 70 degrees about x.
                        Transform earTip = Pivot(piv, "tip", new Vector3(0f, 0.12f * s, 0f), Quaternion.Euler(flop ? 70f : 0f, 0f, 0f));
                        Part(earTip, SphereMesh, mat, new Vector3(0f, 0.05f * s, 0f), Quaternion.identity,
                            new Vector3(0.044f, 0.11f * s, 0.02f));
                        Part(earTip, SphereMesh, innerMat, new Vector3(0f, 0.05f * s, 0.006f), Quaternion.identity,
                            new Vector3(0.025f, 0.08f * s, 0.011f));
                    }
                    // The ears reach about 0.2 * s above the top.
                    return 0.2f * s;

                case DecorType.OniHorns:
                    for (int side = -1; side <= 1; side += 2)
                    {
                        // Horns sit 0.5 rad either side of the front, at band 0.82 on
                        // head-anchored designs and 0.6 otherwise.
                        float a = side * 0.5f;
                        Vector3 dir = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
                        Vector3 p = d.Surface(d.HeadAnchored ? 0.82f : 0.6f, a, 0.98f);
                        float r = 0.02f * s;
                        // Three stacked cones, each starting where the last ended. The outward
                        // lean drops from 0.35 to 0.2 to 0.05, so the horn straightens upward. The
                        // radius shrinks to 65% per segment, and the last segment closes to a
                        // point.
                        for (int seg = 0; seg < 3; seg++)
                        {
                            Vector3 dd = (up * 1f + dir * (0.35f - seg * 0.15f)).normalized;
                            float r1 = seg == 2 ? 0f : r * 0.65f;
                            Cone(t, mat, p, dd, r, r1, 0.028f * s);
                            p += dd * 0.026f * s;
                            r = r1;
                        }
                    }
                    return 0.07f * s;

                case DecorType.Headphones:
                    Material padMat = GetMaterial(dec.Color, 0f, 0.7f, 0.3f);
                    Material ringMat = GetMaterial(d.Accent, 3f, 0.8f);
                    for (int side = -1; side <= 1; side += 2)
                    {
                        // The cups sit at x = ±0.128 from HeadCenter. The ±90-degree roll about z
                        // turns each frustum's y axis to point outward along x.
                        Vector3 cup = HeadCenter + new Vector3(side * 0.128f, 0.005f, 0f);
                        var q = Quaternion.Euler(0f, 0f, side * -90f);
                        Part(t, Frustum(0.045f, 0.04f, 0.03f), padMat, cup, q, Vector3.one);
                        // The ring sits 0.031 further out, just beyond the cup's 0.03 height.
                        Part(t, Torus(0.03f, 0.005f), ringMat, cup + new Vector3(side * 0.031f, 0f, 0f), q, Vector3.one);
                    }
                    return 0.01f;

                case DecorType.BigBow:
                    // Only the sign of sin(Angle) matters here. The bow goes on that side, 0.7 rad
                    // from the front on head-anchored designs and 0.9 rad otherwise.
                    float side2 = Mathf.Sin(dec.Angle) < 0f ? -1f : 1f;
                    float a2 = side2 * (d.HeadAnchored ? 0.7f : 0.9f);
                    Vector3 d2 = new Vector3(Mathf.Sin(a2), 0f, Mathf.Cos(a2));
                    // The pivot looks outward and upward. Local x then runs along the surface for
                    // the two loops, and local -y carries the tails downward.
                    Transform piv2 = Pivot(t, "bigBow",
                        d.Surface(d.HeadAnchored ? 0.85f : 0.5f, a2, 1.05f),
                        Quaternion.LookRotation((d2 + up * 0.6f).normalized, up));
                    Part(piv2, SphereMesh, mat, new Vector3(0.055f * s, 0.01f, 0f), Quaternion.Euler(0f, 0f, 20f),
                        new Vector3(0.1f * s, 0.065f * s, 0.03f));
                    Part(piv2, SphereMesh, mat, new Vector3(-0.055f * s, 0.01f, 0f), Quaternion.Euler(0f, 0f, -20f),
                        new Vector3(0.1f * s, 0.065f * s, 0.03f));
                    Part(piv2, SphereMesh, innerMat, Vector3.zero, Quaternion.identity, new Vector3(0.035f, 0.035f, 0.035f) * s);
                    Part(piv2, CubeMesh, mat, new Vector3(0.022f, -0.05f * s, 0f), Quaternion.Euler(0f, 0f, 18f),
                        new Vector3(0.022f, 0.08f * s, 0.005f));
                    Part(piv2, CubeMesh, mat, new Vector3(-0.022f, -0.05f * s, 0f), Quaternion.Euler(0f, 0f, -18f),
                        new Vector3(0.022f, 0.08f * s, 0.005f));
                    return 0.05f;

                case DecorType.Ahoge:
                    List<Vector3> curve = new List<Vector3>();
                    // 11 points starting just behind the top point, rising 0.1 * s while swaying
                    // in z along a sine, with a small quadratic drift toward -z.
                    Vector3 baseP = tip + Vector3.back * 0.01f;
                    for (int i = 0; i <= 10; i++)
                    {
                        float u = i / 10f;
                        curve.Add(baseP + new Vector3(0f, u * 0.1f * s,
                            Mathf.Sin(u * Mathf.PI * 1.3f) * 0.05f * s - u * u * 0.02f));
                    }
                    // Two tapering strands. The second is shifted, turned 25 degrees and squashed
                    // to 85% height, so the tuft has two visible strands.
                    Part(t, Tube(curve, 0.007f, 0.0015f, 6), mat, Vector3.zero, Quaternion.identity, Vector3.one);
                    Part(t, Tube(curve, 0.007f, 0.0015f, 6), mat, new Vector3(0.008f, 0f, 0.004f),
                        Quaternion.Euler(0f, 25f, 0f), new Vector3(1f, 0.85f, 1f));
                    return 0.1f * s;

                case DecorType.FoxMask:
                    // The side comes from the sign of cos(Angle). At ±1.9 rad the direction's z
                    // part, cos(1.9), is negative, so the mask sits toward the -z half of the
                    // head.
                    float side3 = Mathf.Cos(dec.Angle) < 0f ? -1f : 1f;
                    float a3 = side3 * 1.9f;
                    Vector3 d3 = new Vector3(Mathf.Sin(a3), 0f, Mathf.Cos(a3));
                    // Pushed 8% out from the surface, then dropped another 0.02.
                    Vector3 center = d.Surface(d.HeadAnchored ? 0.45f : 0.2f, a3, 1.08f) + Vector3.down * 0.02f;
                    // The mask faces outward along d3, with a 12-degree roll toward its own side.
                    Transform piv3 = Pivot(t, "foxMask", center, Quaternion.LookRotation(d3, up) * Quaternion.Euler(0f, 0f, side3 * 12f));
                    // face shell and snout
                    Material red = GetMaterial(new Color(0.9f, 0.1f, 0.15f), 0f, 0.5f);
                    Part(piv3, SphereMesh, mat, Vector3.zero, Quaternion.identity, new Vector3(0.10f, 0.115f, 0.045f) * s);
                    Part(piv3, SphereMesh, mat, new Vector3(0f, -0.03f, 0.02f) * s, Quaternion.identity,
                        new Vector3(0.05f, 0.05f, 0.06f) * s);
                    // ears
                    for (int ear = -1; ear <= 1; ear += 2)
                    {
                        Part(piv3, Frustum(0.02f, 0.002f, 0.045f, 8), mat, new Vector3(ear * 0.032f, 0.045f, 0f) * s,
                            Quaternion.Euler(0f, 0f, -ear * 18f), new Vector3(1f, 1f, 0.5f) * s);
                        // eye pads
                        Part(piv3, CubeMesh, darkPad, new Vector3(ear * 0.022f, 0.012f, 0.022f) * s,
                            Quaternion.Euler(0f, 0f, ear * 20f), new Vector3(0.026f, 0.006f, 0.004f) * s);
                        // stripes under the eyes
                        Part(piv3, CubeMesh, red, new Vector3(ear * 0.035f, -0.012f, 0.019f) * s,
                            Quaternion.Euler(0f, 0f, -ear * 25f), new Vector3(0.022f, 0.005f, 0.004f) * s);
                        Part(piv3, CubeMesh, red, new Vector3(ear * 0.035f, -0.022f, 0.018f) * s,
                            Quaternion.Euler(0f, 0f, -ear * 25f), new Vector3(0.018f, 0.005f, 0.004f) * s);
                    }
                    Part(piv3, SphereMesh, red, new Vector3(0f, 0.035f, 0.022f) * s, Quaternion.identity, new Vector3(0.012f, 0.018f, 0.006f) * s);
                    return 0f;

                case DecorType.SweatDrop:
                    float side4 = Mathf.Sin(dec.Angle) < 0f ? -1f : 1f;
                    // Push 1.3 floats the drop well clear of the surface at band 0.8, 1.15 rad to
                    // one side.
                    Vector3 dropPos = d.Surface(0.8f, side4 * 1.15f, 1.3f) + Vector3.up * 0.02f;
                    Transform piv4 = Pivot(t, "sweat", dropPos, Quaternion.identity);
                    Material dropMat = GetMaterial(dec.Color, 0.6f, 0.95f);
                    Part(piv4, SphereMesh, dropMat, Vector3.zero, Quaternion.identity, new Vector3(0.032f, 0.036f, 0.022f) * s);
                    Part(piv4, Frustum(0.015f, 0f, 0.03f, 10), dropMat, new Vector3(0f, 0.008f, 0f) * s,
                        Quaternion.identity, new Vector3(1f, 1f, 0.65f) * s);
                    // The pivot gets HatBob with Amount 0.008. The drop adds no height.
                    piv4.gameObject.AddComponent<HatBob>().Amount = 0.008f;
                    return 0f;

                case DecorType.AngerMark:
                    float side5 = Mathf.Sin(dec.Angle) < 0f ? -1f : 1f;
                    Vector3 pos = d.Surface(0.78f, side5 * 0.75f, 1.25f);
                    // Direction from HeadCenter to the mark; the pivot's z axis points along it.
                    Vector3 outward = (pos - HeadCenter).normalized;
                    Transform piv5 = Pivot(t, "anger", pos, Quaternion.LookRotation(outward, up));
                    Material am = GetMaterial(dec.Color, 1.5f, 0.6f);
                    // Four short bars at 45, 135, 225 and 315 degrees around the centre, in the
                    // pivot's xy plane. Each sits 0.016 * s out and is turned 90 degrees, so it
                    // lies across its own radial direction.
                    for (int i = 0; i < 4; i++)
                    {
                        float ang = 45f + i * 90f;
                        Vector3 x = Quaternion.Euler(0f, 0f, ang) * Vector3.right;
                        Part(piv5, CubeMesh, am, x * 0.016f * s, Quaternion.Euler(0f, 0f, ang + 90f),
                            new Vector3(0.026f * s, 0.008f, 0.006f));
                    }
                    piv5.gameObject.AddComponent<HatPulse>();
                    return 0f;

                case DecorType.Hearts:
                    // A ring of dec.Count hearts 0.04 above the top point. A Count of 0 adds no
                    // hearts.
                    Transform piv6 = Pivot(t, "hearts", tip + up * 0.04f, Quaternion.identity);
                    Material heart = GetMaterial(dec.Color, 1.2f, 0.7f);
                    for (int i = 0; i < dec.Count; i++)
                    {
                        float a = i * Mathf.PI * 2f / dec.Count;
                        // The hearts are evenly spaced on a circle of radius 0.17, with a vertical
                        // wave of three cycles per turn. Each heart pivot looks outward
                        // horizontally.
                        Vector3 local = new Vector3(Mathf.Cos(a), 0.2f * Mathf.Sin(a * 3f), Mathf.Sin(a)) * 0.17f;
                        Transform heartPivot = Pivot(piv6, "heart", local,
                            Quaternion.LookRotation(new Vector3(local.x, 0f, local.z).normalized, up));
                        // Each heart is two flattened spheres side by side over a cube turned 45
                        // degrees, which forms the point.
                        Part(heartPivot, SphereMesh, heart, new Vector3(-0.009f, 0.006f, 0f), Quaternion.identity,
                            new Vector3(0.022f, 0.022f, 0.012f));
                        Part(heartPivot, SphereMesh, heart, new Vector3(0.009f, 0.006f, 0f), Quaternion.identity,
                            new Vector3(0.022f, 0.022f, 0.012f));
                        Part(heartPivot, CubeMesh, heart, new Vector3(0f, -0.005f, 0f), Quaternion.Euler(0f, 0f, 45f),
                            new Vector3(0.022f, 0.022f, 0.011f));
                        heartPivot.gameObject.AddComponent<HatBob>().Amount = 0.01f;
                    }
                    // The whole ring gets HatSpin with Speed 40, and each heart has its own
                    // HatBob.
                    piv6.gameObject.AddComponent<HatSpin>().Speed = 40f;
                    return 0.05f;

                case DecorType.Sparkles:
                    for (int i = 0; i < dec.Count; i++)
                    {
                        // Angle steps of 2.4 rad scatter the sparkles around the hat. The band
                        // cycles through 0.4, 0.52, 0.64 and 0.76, and the height offset through
                        // 0, 0.02 and 0.04, with the index.
                        float a = dec.Angle + i * 2.4f;
                        float band = 0.4f + 0.12f * (i % 4);
                        Vector3 sp = d.Surface(band, a, 1.35f) + up * 0.02f * (i % 3);
                        // Each sparkle faces away from the y axis at its own height.
                        Transform piv7 = Pivot(t, "sparkle", sp,
                            Quaternion.LookRotation((sp - new Vector3(0f, sp.y, 0f)).normalized, up));
                        float sc = (0.7f + 0.15f * (i % 3)) * s;
                        // A small 45-degree diamond plus one long thin vertical bar and one
                        // horizontal bar make a four-pointed star. sc grows with s and with the
                        // index.
                        Part(piv7, CubeMesh, gold, Vector3.zero, Quaternion.Euler(0f, 0f, 45f),
                            new Vector3(0.008f, 0.008f, 0.004f) * sc * 3f);
                        Part(piv7, CubeMesh, gold, Vector3.zero, Quaternion.identity,
                            new Vector3(0.004f, 0.045f, 0.003f) * sc);
                        Part(piv7, CubeMesh, gold, Vector3.zero, Quaternion.identity,
                            new Vector3(0.045f, 0.004f, 0.003f) * sc);
                        piv7.gameObject.AddComponent<HatPulse>();
                    }
                    return 0f;

                case DecorType.Crest:
                    List<Vector3> crest = new List<Vector3>();
                    // 25 points along a U: x = sin(u) * 0.12s and y = (1 - cos(u)) * 0.12s for u
                    // within ±1.45 rad. The bottom of the U sits at the origin, and the ends rise
                    // about 0.106 * s.
                    for (int i = 0; i <= 24; i++)
                    {
                        float u = Mathf.Lerp(-1.45f, 1.45f, i / 24f);
                        crest.Add(new Vector3(Mathf.Sin(u) * 0.12f * s, -Mathf.Cos(u) * 0.12f * s + 0.12f * s, 0f));
                    }
                    Vector3 at = d.Surface(0.45f, 0f, 1.03f);
                    // The crest is placed at the front (angle 0), 0.01 toward +z, tipped 12
                    // degrees about x, with a flattened ball at its base.
                    Part(t, Tube(crest, 0.011f, 0.004f, 8), whiteM, at + Vector3.forward * 0.01f,
                        Quaternion.Euler(-12f, 0f, 0f), Vector3.one);
                    Part(t, SphereMesh, whiteM, at + Vector3.forward * 0.012f, Quaternion.identity,
                        new Vector3(0.03f, 0.03f, 0.015f));
                    return 0.03f;

                case DecorType.Tiara:
                    Material jewel = GetMaterial(d.Accent, 2f, 0.9f);
                    // Five points from -0.5 to 0.5 rad. The centre point is 0.05 * s high, the
                    // next pair 0.035 * s and the outer pair 0.022 * s. Each leans outward by 0.6
                    // from straight up.
                    for (int i = -2; i <= 2; i++)
                    {
                        float a = i * 0.25f;
                        Vector3 dir = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
                        Vector3 at2 = d.Surface(0.78f, a, 1.02f);
                        float h = (i == 0 ? 0.05f : Mathf.Abs(i) == 1 ? 0.035f : 0.022f) * s;
                        Cone(t, whiteM, at2, (up + dir * 0.6f).normalized, 0.012f, 0f, h);
                        if (i == 0) Part(t, SphereMesh, jewel, at2 + dir * 0.012f + up * 0.006f, Quaternion.identity,
                            Vector3.one * 0.02f * s);
                    }
                    // A thin two-ring strip from 0.74 to 0.78 of the profile forms the tiara's
                    // base.
                    Part(t, Lathe(d, 0.74f, 0.78f, 1.02f, 2, false), whiteM, Vector3.zero, Quaternion.identity, Vector3.one);
                    return 0.03f;
            }
            return 0f;
        }

        // draws the anime base shapes into the hat icon
        static void PaintAnimeBase(Painter p, HatDesign d)
        {
            // Draws in the icon's x-y plane; Painter ignores z. Head-anchored designs first get a
            // semi-transparent head circle and a small ellipse just above HeadCenter, so the base
            // shapes sit over a head outline.
            Color shadow = new Color(0.22f, 0.21f, 0.25f, 0.6f);
            if (d.HeadAnchored) { p.Circle(HeadCenter, 0.125f, shadow); p.Ellipse(0f, HeadCenter.y + 0.02f, 0.03f, 0.01f, new Color(0.28f, 0.27f, 0.31f, 0.6f)); }
            switch (d.Anime)
            {
                case AnimeBase.Headband:
                {
                    // A flat, untilted arc of 31 points, drawn as 30 thick line segments.
                    List<Vector3> arc = HeadArc(0.132f, 1.75f, 0f, 30);
                    for (int i = 0; i < arc.Count - 1; i++) p.Line(arc[i], arc[i + 1], 0.009f, d.Primary);
                    break;
                }
                case AnimeBase.Maid:
                {
                    List<Vector3> arc = HeadArc(0.132f, 1.6f, 0f, 30);
                    for (int i = 0; i < arc.Count - 1; i++) p.Line(arc[i], arc[i + 1], 0.011f, d.Secondary);
                    // Every third point from index 1 gets a white frill dot just outside the arc.
                    for (int i = 1; i < arc.Count - 1; i += 3) p.Circle(arc[i] + (arc[i] - HeadCenter).normalized * 0.01f, 0.016f, Color.white);
                    break;
                }
                case AnimeBase.Hachimaki:
                {
                    // The band spans 0.12 to 0.42 of the height, matching the 3D Hachimaki lathe.
                    float yLow = d.Sink + 0.12f * d.Height, yHigh = d.Sink + 0.42f * d.Height;
                    // Rows are stepped half a pixel apart (0.5 / Scale world units), so the filled
                    // band has no gaps. Each row spans the profile radius times 1.045, like the 3D
                    // band.
                    for (float y = yLow; y <= yHigh; y += 0.5f / p.Scale)
                    {
                        float u = (y - d.Sink) / d.Height;
                        float r = d.ProfileR(u) * 1.045f;
                        p.Line(new Vector3(-r, y, 0f), new Vector3(r, y, 0f), 0.0015f, d.Primary);
                    }
                    // knot at the front, tails off to the side
                    p.Circle(new Vector3(0f, (yLow + yHigh) * 0.5f, 0f), 0.02f, d.Accent);
                    // The tail anchor is offset to x = 0.12, so both tails hang off one side in
                    // the front view.
                    Vector3 knot = new Vector3(0.12f, (yLow + yHigh) * 0.5f, 0f);
                    p.Line(knot, knot + new Vector3(0.06f, -0.1f, 0f), 0.012f, Shade(d.Primary, 0.85f));
                    p.Line(knot, knot + new Vector3(0.09f, -0.07f, 0f), 0.012f, Shade(d.Primary, 0.75f));
                    break;
                }
                case AnimeBase.Kasa:
                    // PaintIcon calls this for Kasa only after painting the crown, so this collar
                    // ellipse lands on top of the crown.
                    p.Ellipse(0f, d.Sink - 0.01f, 0.11f, 0.02f, d.Secondary);
                    break;
                case AnimeBase.Kabuto:
                    // Six short strokes, three per side. They follow the 3D plate rows' radius and
                    // height steps and darken by 10% per row.
                    for (int ring = 0; ring < 3; ring++)
                        for (int side = -1; side <= 1; side += 2)
                        {
                            Vector3 e = new Vector3(side * (0.13f + ring * 0.02f), -0.08f - ring * 0.026f, 0f);
                            p.Line(e, e + new Vector3(side * 0.03f, -0.01f, 0f), 0.012f, Shade(d.Secondary, 0.9f - ring * 0.1f));
                        }
                    break;
            }
        }

        /// <summary>
        /// Front-view counterpart of BuildAnimeDecor. It reuses the same surface placements and
        /// sizes but keeps only x and y, and forces some positions to one side so they stay
        /// visible. Types it does not handle draw nothing.
        /// </summary>
        static void PaintAnimeDecor(Painter p, HatDesign d, Decor dec)
        {
            float s = dec.Size;
            Vector3 up = Vector3.up;
            Vector3 tip = d.TopPoint;
            Color c = dec.Color;
            Color inner = Color.Lerp(dec.Color, new Color(1f, 0.55f, 0.7f), 0.6f);
            switch (dec.Type)
            {
                case DecorType.BunnyEars:
                    for (int side = -1; side <= 1; side += 2)
                    {
                        Vector3 bp = d.Surface(0.93f, side * 0.35f, 0.95f);
                        // x is pinned to ±0.045 so the two ears sit symmetrically in the picture.
                        bp.x = side * 0.045f;
                        Vector3 lean = new Vector3(side * 0.18f, 1f, 0f).normalized;
                        // The ellipses are centred 0.1 * s above the root and shifted sideways by
                        // the lean, with a smaller inner ellipse drawn over them.
                        p.Ellipse(bp.x + lean.x * 0.1f * s, bp.y + 0.1f * s, 0.024f, 0.11f * s, c);
                        p.Ellipse(bp.x + lean.x * 0.1f * s, bp.y + 0.1f * s, 0.013f, 0.085f * s, inner);
                    }
                    break;
                case DecorType.OniHorns:
                    for (int side = -1; side <= 1; side += 2)
                    {
                        Vector3 bp = d.Surface(d.HeadAnchored ? 0.82f : 0.6f, side * 0.5f, 0.98f);
                        // Each spike runs along (±0.3, 1), tapering from a base width of 0.018 *
                        // s.
                        p.Spike(bp, new Vector3(side * 0.3f, 1f, 0f), 0.075f * s, 0.018f * s, c);
                    }
                    break;
                case DecorType.Headphones:
                    for (int side = -1; side <= 1; side += 2)
                    {
                        // The cups are drawn at ±0.14, a little further out than the 3D cups at
                        // ±0.128.
                        Vector3 cup = HeadCenter + new Vector3(side * 0.14f, 0.005f, 0f);
                        p.Ellipse(cup.x, cup.y, 0.022f, 0.048f, c);
                        p.Ellipse(cup.x + side * 0.012f, cup.y, 0.008f, 0.03f, Color.Lerp(d.Accent, Color.white, 0.3f));
                    }
                    break;
                case DecorType.BigBow:
                    float side2 = Mathf.Sin(dec.Angle) < 0f ? -1f : 1f;
                    // The same surface point as the 3D bow, with the loops drawn 0.05 * s either
                    // side of it.
                    Vector3 ctr = d.Surface(d.HeadAnchored ? 0.85f : 0.5f, side2 * (d.HeadAnchored ? 0.7f : 0.9f), 1.05f);
                    p.Ellipse(ctr.x - 0.05f * s, ctr.y + 0.01f, 0.05f * s, 0.032f * s, c);
                    p.Ellipse(ctr.x + 0.05f * s, ctr.y + 0.01f, 0.05f * s, 0.032f * s, c);
                    p.Circle(ctr, 0.018f * s, inner);
                    break;
                case DecorType.Ahoge:
                    // Ten segments from the top point, thinning from 0.006 to 0.002. The 3D tuft's
                    // sway in z becomes a sway in x.
                    Vector3 prev = tip;
                    for (int i = 1; i <= 10; i++)
                    {
                        float u = i / 10f;
                        Vector3 q = tip + new Vector3(Mathf.Sin(u * Mathf.PI * 1.3f) * 0.05f * s, u * 0.1f * s, 0f);
                        p.Line(prev, q, Mathf.Lerp(0.006f, 0.002f, u), c);
                        prev = q;
                    }
                    break;
                case DecorType.FoxMask:
                    float side3 = Mathf.Cos(dec.Angle) < 0f ? -1f : 1f;
                    // The mask centre is fixed at x = ±0.12: beside the head on head-anchored
                    // designs, otherwise just above the opening. Ears, eye slits and red stripes
                    // are placed around it, all scaled by s.
                    Vector3 fc = new Vector3(side3 * 0.12f, d.HeadAnchored ? HeadCenter.y + 0.03f : d.Sink + 0.02f, 0f);
                    p.Ellipse(fc.x, fc.y, 0.045f * s, 0.055f * s, c);
                    p.Spike(fc + new Vector3(-0.03f, 0.04f, 0f) * s, up, 0.035f * s, 0.012f, c);
                    p.Spike(fc + new Vector3(0.03f, 0.04f, 0f) * s, up, 0.035f * s, 0.012f, c);
                    p.Line(fc + new Vector3(-0.032f, 0.01f, 0f) * s, fc + new Vector3(-0.012f, 0.004f, 0f) * s, 0.003f, Color.black);
                    p.Line(fc + new Vector3(0.012f, 0.004f, 0f) * s, fc + new Vector3(0.032f, 0.01f, 0f) * s, 0.003f, Color.black);
                    p.Line(fc + new Vector3(-0.04f, -0.02f, 0f) * s, fc + new Vector3(-0.022f, -0.012f, 0f) * s, 0.003f, new Color(0.9f, 0.1f, 0.15f));
                    p.Line(fc + new Vector3(0.022f, -0.012f, 0f) * s, fc + new Vector3(0.04f, -0.02f, 0f) * s, 0.003f, new Color(0.9f, 0.1f, 0.15f));
                    break;
                case DecorType.SweatDrop:
                    float side4 = Mathf.Sin(dec.Angle) < 0f ? -1f : 1f;
                    Vector3 sw = d.Surface(0.8f, side4 * 1.15f, 1.3f) + up * 0.02f;
                    // The x magnitude is kept, but its sign is forced to the chosen side.
                    sw.x = side4 * Mathf.Abs(sw.x);
                    p.Circle(sw, 0.017f * s, c);
                    p.Spike(sw, up, 0.035f * s, 0.013f * s, c);
                    break;
                case DecorType.AngerMark:
                    float side5 = Mathf.Sin(dec.Angle) < 0f ? -1f : 1f;
                    Vector3 em = d.Surface(0.78f, side5 * 0.75f, 1.25f);
                    for (int i = 0; i < 4; i++)
                    {
                        // The same four 45-degree bars as the 3D mark, drawn as lines
                        // perpendicular to each radial direction.
                        float ang = (45f + i * 90f) * Mathf.Deg2Rad;
                        Vector3 dir = new Vector3(Mathf.Cos(ang), Mathf.Sin(ang), 0f);
                        Vector3 perp = new Vector3(-dir.y, dir.x, 0f);
                        Vector3 c0 = em + dir * 0.016f * s;
                        p.Line(c0 - perp * 0.012f * s, c0 + perp * 0.012f * s, 0.004f, c);
                    }
                    break;
                case DecorType.Hearts:
                    for (int i = 0; i < dec.Count; i++)
                    {
                        // The hearts are spread on a flat ellipse 0.17 wide and 0.03 tall, offset
                        // by 0.3 rad. Each is two circles over a downward spike.
                        float a = i * Mathf.PI * 2f / dec.Count + 0.3f;
                        Vector3 hc = tip + up * 0.04f + new Vector3(Mathf.Cos(a) * 0.17f, Mathf.Sin(a) * 0.03f + 0.03f, 0f);
                        p.Circle(hc + new Vector3(-0.009f, 0.005f, 0f), 0.011f, c);
                        p.Circle(hc + new Vector3(0.009f, 0.005f, 0f), 0.011f, c);
                        p.Spike(hc + new Vector3(0f, 0.004f, 0f), Vector3.down, 0.022f, 0.016f, c);
                    }
                    break;
                case DecorType.Sparkles:
                    for (int i = 0; i < dec.Count; i++)
                    {
                        float a = dec.Angle + i * 2.4f;
                        float band = 0.4f + 0.12f * (i % 4);
                        // Same positions as the 3D sparkles. Each is drawn as a plus sign with a
                        // white dot in the middle.
                        Vector3 sk = d.Surface(band, a, 1.35f) + up * 0.02f * (i % 3);
                        float sc = (0.7f + 0.15f * (i % 3)) * s;
                        p.Line(sk + Vector3.left * sc * 0.022f, sk + Vector3.right * sc * 0.022f, 0.002f, c);
                        p.Line(sk + Vector3.down * sc * 0.022f, sk + Vector3.up * sc * 0.022f, 0.002f, c);
                        p.Circle(sk, 0.005f, Color.white);
                    }
                    break;
                case DecorType.Crest:
                    Vector3 at = d.Surface(0.45f, 0f, 1.03f);
                    Vector3 last = Vector3.zero;
                    for (int i = 0; i <= 24; i++)
                    {
                        float u = Mathf.Lerp(-1.45f, 1.45f, i / 24f);
                        Vector3 q = at + new Vector3(Mathf.Sin(u) * 0.12f * s, -Mathf.Cos(u) * 0.12f * s + 0.12f * s, 0f);
                        // The line width tapers by |u| / 1.45, from 0.011 at the centre to 0.004
                        // at the ends.
                        if (i > 0) p.Line(last, q, Mathf.Lerp(0.011f, 0.004f, Mathf.Abs(u) / 1.45f), c);
                        last = q;
                    }
                    p.Circle(at, 0.015f, c);
                    break;
                case DecorType.Tiara:
                    for (int i = -2; i <= 2; i++)
                    {
                        float a = i * 0.25f;
                        Vector3 at2 = d.Surface(0.78f, a, 1.02f);
                        float h = (i == 0 ? 0.05f : Mathf.Abs(i) == 1 ? 0.035f : 0.022f) * s;
                        // The same five heights as the 3D tiara; only the centre spike gets a
                        // jewel dot.
                        p.Spike(at2, up, h, 0.011f, c);
                        if (i == 0) p.Circle(at2 + up * 0.006f, 0.01f * s, d.Accent);
                    }
                    break;
            }
        }

        /// <summary>
        /// Builds a closed crate about 0.44 wide, 0.25 tall and 0.32 deep, standing on its root's
        /// origin. The lid and padlock each hang from their own named pivot. The lid pivot sits on
        /// the back top edge, so rotating it about x turns the lid around that edge. Wood, slat,
        /// iron and label materials are keyed by crate type, so all crates of one type share one
        /// set, and brass is shared by every crate.
        /// </summary>
        public static GameObject BuildCrate(CrateType type)
        {
            GameObject root = new GameObject("HatHunt_Crate_" + type);
            Transform t = root.transform;
            // Golden crates get darker wood, lower wear values and gold-coloured iron, plus an
            // emissive strip added further down.
            bool gold = type == CrateType.Golden;

            Material wood = PropMaterial("crate_wood_" + (byte)type, SurfaceKind.Wood,
                gold ? new Color(0.3f, 0.18f, 0.1f) : new Color(0.5f, 0.36f, 0.2f),
                gold ? 0.15f : 0.6f, 128);
            Material slat = PropMaterial("crate_slat_" + (byte)type, SurfaceKind.Wood,
                gold ? new Color(0.22f, 0.13f, 0.07f) : new Color(0.4f, 0.28f, 0.15f), 0.6f, 64);
            Material iron = PropMaterial("crate_iron_" + (byte)type, SurfaceKind.Metal,
                gold ? new Color(1f, 0.78f, 0.3f) : new Color(0.42f, 0.42f, 0.44f), gold ? 0.1f : 0.7f, 64);
            Material brass = PropMaterial("crate_brass", SurfaceKind.Metal, new Color(0.85f, 0.65f, 0.3f), 0.35f, 64);
            // The label colour comes from CratePaint, indexed by the type's value.
            Material label = PropMaterial("crate_paint_" + (byte)type, SurfaceKind.Canvas, CratePaint[(byte)type], 0.5f, 64);

            Quaternion noRot = Quaternion.identity;

            // body, inside and the lid on its hinge pivot
            Part(t, CubeMesh, wood, new Vector3(0f, 0.126f, 0f), noRot, new Vector3(0.44f, 0.252f, 0.32f));
            // A near-black plate just above the top of the body, inset 0.02 on each side, showing
            // as the inside under the lid.
            Part(t, CubeMesh, GetMaterial(new Color(0.06f, 0.045f, 0.03f), 0f, 0.1f),
                new Vector3(0f, 0.253f, 0f), noRot, new Vector3(0.40f, 0.002f, 0.28f));

            // The lid pivot sits on top of the body (y 0.2492) at the back edge (z -0.16). Lid
            // parts are offset +0.16 in z so they cover the body while the pivot is unrotated. The
            // lid is 0.0336 thick and centred at 0.0168, which puts its underside exactly at the
            // pivot.
            Transform lid = Pivot(t, "lid", new Vector3(0f, 0.2492f, -0.16f), noRot);
            Part(lid, CubeMesh, wood, new Vector3(0f, 0.0168f, 0.16f), noRot, new Vector3(0.45f, 0.0336f, 0.33f));

            // three horizontal slats on the front and back
            for (int i = 0; i < 3; i++)
            {
                // Slats at heights 0.05, 0.135 and 0.22, set at z = ±0.164 so they stand out from
                // the 0.16 body faces.
                float y = 0.05f + i * 0.085f;
                Part(t, CubeMesh, slat, new Vector3(0f, y, 0.164f), noRot, new Vector3(0.4f, 0.055f, 0.012f));
                Part(t, CubeMesh, slat, new Vector3(0f, y, -0.164f), noRot, new Vector3(0.4f, 0.055f, 0.012f));
            }

            // straps, on the body and the lid
            foreach (float x in new float[] { -0.1408f, 0.1408f })
            {
                // Each strap is split into a piece on the body and a matching piece parented to
                // the lid, which moves with the lid pivot.
                Part(t, CubeMesh, iron, new Vector3(x, 0.1246f, 0f), noRot, new Vector3(0.03f, 0.2552f, 0.336f));
                Part(lid, CubeMesh, iron, new Vector3(x, 0.0168f, 0.16f), noRot, new Vector3(0.03f, 0.0456f, 0.338f));
            }

            // corner blocks
            for (int sx = -1; sx <= 1; sx += 2)
                for (int sz = -1; sz <= 1; sz += 2)
                {
                    // Corner blocks sit at the bottom of the body and on the lid's four corners.
                    Part(t, CubeMesh, iron, new Vector3(sx * 0.205f, 0.015f, sz * 0.145f), noRot, Vector3.one * 0.045f);
                    Part(lid, CubeMesh, iron, new Vector3(sx * 0.205f, 0.0188f, 0.16f + sz * 0.145f), noRot, Vector3.one * 0.045f);
                }

            // label on the lid
            Part(lid, CubeMesh, label, new Vector3(0f, 0.0381f, 0.16f), noRot, new Vector3(0.1848f, 0.006f, 0.332f));

            // padlock
            Transform pad = Pivot(t, "padlock", new Vector3(0f, 0.1736f, 0.18f), noRot);
            // Padlock parts relative to their pivot on the front face: an iron back plate, the
            // brass body, an iron ring turned 90 degrees about x and stretched by 1.3 in one axis,
            // and a dark keyhole.
            Part(pad, CubeMesh, iron, new Vector3(0f, 0.03f, -0.012f), noRot, new Vector3(0.09f, 0.08f, 0.01f));
            Part(pad, CubeMesh, brass, Vector3.zero, noRot, new Vector3(0.05f, 0.045f, 0.02f));
            Part(pad, Torus(0.016f, 0.004f, 16, 6), iron, new Vector3(0f, 0.028f, 0f),
                Quaternion.Euler(90f, 0f, 0f), new Vector3(1f, 1f, 1.3f));
            Part(pad, SphereMesh, GetMaterial(new Color(0.05f, 0.05f, 0.05f), 0f, 0.4f),
                new Vector3(0f, -0.005f, 0.0105f), noRot, new Vector3(0.008f, 0.012f, 0.002f));

            // a mark for the special crates
            if (gold)
            {
                // Golden: an emissive strip slightly larger than the body, straddling the seam
                // between body and lid.
                Material gleam = GetMaterial(new Color(1f, 0.75f, 0.3f), 5f, 0.5f);
                Part(t, CubeMesh, gleam, new Vector3(0f, 0.2478f, 0f), noRot, new Vector3(0.444f, 0.006f, 0.324f));
            }
            else if (type == CrateType.Otaku)
            {
                // Otaku: a small glowing heart on the front face at x ≈ -0.08.
                Material pink = GetMaterial(new Color(1f, 0.5f, 0.75f), 1.5f, 0.6f);
                Transform heart = Pivot(t, "heart", new Vector3(-0.0792f, 0.154f, 0.172f), noRot);
                Part(heart, SphereMesh, pink, new Vector3(-0.012f, 0.008f, 0f), noRot, new Vector3(0.03f, 0.03f, 0.008f));
                Part(heart, SphereMesh, pink, new Vector3(0.012f, 0.008f, 0f), noRot, new Vector3(0.03f, 0.03f, 0.008f));
                Part(heart, CubeMesh, pink, new Vector3(0f, -0.006f, 0f), Quaternion.Euler(0f, 0f, 45f), new Vector3(0.03f, 0.03f, 0.007f));
            }
            else if (type == CrateType.Wig)
            {
                // Wig: five thin glowing bars under a crossbar on the front face, also centred at
                // x ≈ -0.08.
                Material blue = GetMaterial(new Color(0.4f, 0.75f, 1f), 1.2f, 0.6f);
                for (int i = 0; i < 5; i++)
                    Part(t, CubeMesh, blue, new Vector3(-0.0192f + -0.09f + i * 0.015f, 0.14f, 0.172f), noRot,
                        new Vector3(0.006f, 0.05f, 0.006f));
                Part(t, CubeMesh, blue, new Vector3(-0.0792f, 0.17f, 0.172f), noRot, new Vector3(0.08f, 0.015f, 0.007f));
            }

            // Every renderer casts shadows, inactive ones included.
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
                r.shadowCastingMode = ShadowCastingMode.On;
            return root;
        }

        // merged mesh of a hat rack: base, pole and crossbars
        public static Mesh RackGhostMesh()
        {
            // Merges several meshes into one vertex list. Each copy is scaled, then rotated, then
            // moved, and its triangle indices are offset by the number of vertices before it. The
            // result has no UVs and is not cached, so each call makes a new mesh.
            List<Vector3> verts = new List<Vector3>();
            List<int> tris = new List<int>();
            System.Action<Mesh, Vector3, Quaternion, Vector3> add = delegate (Mesh m, Vector3 pos, Quaternion rot, Vector3 scale)
            {
                int start = verts.Count;
                foreach (Vector3 q in m.vertices)
                    verts.Add(pos + rot * Vector3.Scale(scale, q));
                foreach (int i in m.triangles)
                    tris.Add(start + i);
            };
            add(Frustum(0.34f, 0.3f, 0.05f, 16), Vector3.zero, Quaternion.identity, Vector3.one);
            add(Frustum(0.04f, 0.03f, 1.85f, 10), Vector3.zero, Quaternion.identity, Vector3.one);
            // Four bars at 0, 45, 90 and 135 degrees, each centred on the pole at height 1.45,
            // give eight arms.
            for (int i = 0; i < 4; i++)
                add(CubeMesh, new Vector3(0f, 1.45f, 0f), Quaternion.Euler(0f, i * 45f, 0f), new Vector3(0.7f, 0.04f, 0.04f));
            // Scaling happens after merging, so every piece, the pole included, scales around the
            // origin together.
            for (int i = 0; i < verts.Count; i++)
                verts[i] *= HatRack.VisualScale;
            Mesh mesh = new Mesh { name = "HatHunt_RackGhost" };
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        // --- stalls ------------------------------------------------------

        // cloth sheet sagging in the middle, the front edge ragged with a few holes;
        // two layers facing opposite ways
        public static Mesh Tarp(float w, float d, float sag, float frontDrop, int seed)
        {
            // Seeded generator, so the same seed and sizes always give the same tarp. Random
            // numbers are drawn in a fixed order: the front-row jitter for each layer in turn,
            // then the hole choices. Changing that order changes every tarp.
            System.Random r = new System.Random(seed);
            List<Vector3> v = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> t = new List<int>();
            // 17 by 11 vertices per layer, which makes 16 by 10 quads.
            const int gx = 16, gz = 10;
            for (int face = 0; face < 2; face++)
            {
                for (int row = 0; row <= gz; row++)
                    for (int col = 0; col <= gx; col++)
                    {
                        float u = col / (float)gx, k = row / (float)gz;
                        float x = (u - 0.5f) * w, z = (k - 0.5f) * d;
                        // The sag term sin(u * pi) * sin(k * pi) is zero on all four edges and at
                        // full depth in the centre. frontDrop then lowers the sheet linearly
                        // toward the k = 1 row. Example: u = k = 0.5 gives y = -sag - frontDrop /
                        // 2.
                        float y = -sag * Mathf.Sin(u * Mathf.PI) * Mathf.Sin(k * Mathf.PI) - frontDrop * k;
                        // The last row (k = 1) gets an extra random drop of 0.04 to 0.16 and a
                        // shift of up to 0.03 in z, which makes a ragged edge.
                        if (row == gz) { y -= 0.04f + (float)r.NextDouble() * 0.12f; z += (float)r.NextDouble() * 0.03f; }
                        // The second layer sits 0.004 lower.
                        v.Add(new Vector3(x, y - face * 0.004f, z));
                        uv.Add(new Vector2((u * 2f), k * 1.4f));
                    }
            }
            int stride = gx + 1;
            // Index offset of the second layer's vertices.
            int back = stride * (gz + 1);
            for (int row = 0; row < gz; row++)
                for (int col = 0; col < gx; col++)
                {
                    // Quads in the last two rows are dropped with a 12% chance, from both layers
                    // at once, which leaves holes.
                    if (row >= gz - 2 && r.NextDouble() < 0.12) continue;
                    int a = row * stride + col, b = a + 1, c = a + stride, e = c + 1;
                    // The first layer is wound a, c, b. The second layer below uses the reverse
                    // order, so its normals face the other way.
                    t.Add(a); t.Add(c); t.Add(b); t.Add(b); t.Add(c); t.Add(e);
                    t.Add(a + back);
                    t.Add(b + back);
                    t.Add(c + back);
                    t.Add(b + back);
                    t.Add(e + back);
                    t.Add(c + back);
                }
            Mesh m = new Mesh { name = "HatHunt_tarp" };
            m.SetVertices(v);
            m.SetUVs(0, uv);
            m.SetTriangles(t, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            SafeTangents(m);
            return m;
        }

        // small dark fedora with a red band
        public static GameObject Fedora(Transform parent, Vector3 pos)
        {
            // Both materials come from PropMaterial's cache, so every fedora shares them.
            Material felt = PropMaterial("vendor_felt", SurfaceKind.Felt, new Color(0.09f, 0.08f, 0.08f), 0.6f);
            Material band = PropMaterial("vendor_band", SurfaceKind.Silk, new Color(0.35f, 0.05f, 0.06f), 0.4f, 64);
            // The whole hat is tipped 6 degrees about x on its own pivot. The z scales of 1.1 to
            // 1.15 make the brim and crown oval.
            Transform piv = Pivot(parent, "fedora", pos, Quaternion.Euler(-6f, 0f, 0f));
            Part(piv, Frustum(0.25f, 0.25f, 0.012f), felt, Vector3.zero, Quaternion.identity, new Vector3(1f, 1f, 1.1f));
            Part(piv, Frustum(0.125f, 0.105f, 0.14f), felt, new Vector3(0f, 0.008f, 0f), Quaternion.identity, new Vector3(1f, 1f, 1.15f));
            Part(piv, Frustum(0.127f, 0.12f, 0.03f), band, new Vector3(0f, 0.012f, 0f), Quaternion.identity, new Vector3(1f, 1f, 1.15f));
            // A flattened sphere closes the crown top at height 0.15, just above the crown
            // frustum, which ends at 0.008 + 0.14.
            Part(piv, SphereMesh, felt, new Vector3(0f, 0.15f, 0f), Quaternion.identity, new Vector3(0.2f, 0.04f, 0.22f));
            return piv.gameObject;
        }

        // copies the local player's night-vision or helmet light, so the clone keeps
        // its HDRP light setup
        public static Light CloneLight(Transform parent, Vector3 pos, Color c, float range, float lumens)
        {
            // Returns null when there is no local player or neither light exists. The night-vision
            // light is preferred over the helmet light.
            PlayerControllerB lp = HatManager.LocalPlayer;
            Light src = lp != null ? (lp.nightVision != null ? lp.nightVision : lp.helmetLight) : null;
            if (src == null) return null;
            try
            {
                // drop whatever is attached below the light so only the light is copied
                GameObject go = UnityEngine.Object.Instantiate(src.gameObject, parent, false);
                // Unity defers Destroy to the end of the frame, so removing children while
                // iterating over the transform does not disturb the loop.
                foreach (Transform child in go.transform)
                    UnityEngine.Object.Destroy(child.gameObject);
                go.name = "HatHunt_Light";
                go.transform.localPosition = pos;
                go.transform.localRotation = Quaternion.identity;
                // The source may be disabled; the copy is forced active and enabled.
                go.SetActive(true);
                Light l = go.GetComponent<Light>();
                l.enabled = true;
                l.type = LightType.Point;
                l.color = c;
                l.range = range;
                l.shadows = LightShadows.Soft;
                // HDRP keeps range and intensity in its additional light data, so both are set
                // there too, with intensity in lumens.
                var hd = go.GetComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalLightData>();
                if (hd != null) hd.SetRange(range);
                if (hd != null) hd.SetIntensity(lumens, UnityEngine.Rendering.HighDefinition.LightUnit.Lumen);
                return l;
            }
            catch (Exception e)
            {
                // A failure is logged and returns null, the same result as having no source light.
                Plugin.Log.LogWarning("booth light: " + e.Message);
                return null;
            }
        }

        // cached material for props, with generated surface textures unless detailed
        // materials are turned off
        public static Material PropMaterial(string key, SurfaceKind kind, Color c, float wear, int size = 128)
        {
            // Cached by key only; see propMats.
            if (propMats.TryGetValue(key, out Material mm) && mm != null) return mm;
            // Without detail, metal props get smoothness 0.6 and metallic 0.9, and everything else
            // 0.25 and 0. With detail, the texture seed is key.Length * 131 plus the kind's value,
            // so keys of equal length and kind share that seed. Example: "crate_brass" (11
            // characters) seeds 1441 plus Metal's value.
            if (!DetailedMaterials)
                mm = PlainMaterial("prop_" + key, c, 0f, kind == SurfaceKind.Metal ? 0.6f : 0.25f, kind == SurfaceKind.Metal ? 0.9f : 0f);
            else
                mm = TexturedMaterial("prop_" + key, MatTex.Generate(kind, size, size, c, null, wear,
                    key.Length * 131 + (byte)kind, false), 0f, Color.black);
            propMats[key] = mm;
            return mm;
        }

        /// <summary>
        /// Goes through GetMaterial's cache. Any positive intensity sends it down the untextured
        /// path.
        /// </summary>
        public static Material GlowMaterial(Color c, float intensity)
        {
            return GetMaterial(c, intensity, 0.5f);
        }

        public static Material NewGlowMaterial(Color c, float intensity)
        {
            // The random number in the name only makes the name unique. The material is stored in
            // no cache, so each call returns a separate instance that the caller can change on its
            // own.
            return PlainMaterial("glow_" + UnityEngine.Random.value, c, intensity, 0.5f, 0f);
        }

        /// <summary>
        /// Public wrappers that expose the private Part, Cone, Stick and Pivot helpers to other
        /// classes.
        /// </summary>
        public static GameObject PropPart(Transform p, Mesh mesh, Material m, Vector3 pos, Quaternion rot, Vector3 scale)
        {
            return Part(p, mesh, m, pos, rot, scale);
        }

        public static GameObject PropCone(Transform p, Material m, Vector3 from, Vector3 dir, float r0, float r1, float len)
        {
            return Cone(p, m, from, dir, r0, r1, len);
        }

        public static GameObject PropStick(Transform p, Material m, Vector3 a, Vector3 b, float r)
        {
            return Stick(p, m, a, b, r);
        }

        public static Transform PropPivot(Transform p, string n, Vector3 pos, Quaternion rot)
        {
            return Pivot(p, n, pos, rot);
        }

        public static bool IsSharedMesh(Mesh m)
        {
            // Null counts as shared, so callers never try to destroy it.
            return m == null || m == sphere || m == cube || sharedMeshes.Contains(m);
        }

        /// <summary>
        /// Scans every loaded Material, assets included, for the opaque HDRP/Lit material with the
        /// highest score, and remembers it as the template. Scoring: +5 each for tangent-space
        /// normal mapping and for mask mapping, -10 for normal maps in another space, -3 per
        /// awkward keyword, -1 for double-sided, and -6 for a material type other than 1. Example:
        /// normal and mask maps and nothing else score 10; the same material double-sided scores 9.
        /// On a tie the first material found is kept.
        /// </summary>
        static Material FindTemplate()
        {
            if (templateSearched) return template;
            templateSearched = true;
            try
            {
                // Starts at the lowest int, so the first eligible material always becomes the
                // template.
                int best = int.MinValue;
                foreach (Material m in Resources.FindObjectsOfTypeAll<Material>())
                {
                    // Only materials using the HDRP/Lit shader qualify.
                    if (m == null || m.shader == null || m.shader.name != "HDRP/Lit") continue;
                    // In HDRP, a _SurfaceType above 0.5 means transparent; transparent materials
                    // are skipped.
                    if (m.HasProperty("_SurfaceType") && m.GetFloat("_SurfaceType") > 0.5f) continue;
                    // NewBase gives every material it makes this prefix, so those materials never
                    // become the template.
                    if (m.name.StartsWith("HatHunt_")) continue;
                    bool nm = m.IsKeywordEnabled("_NORMALMAP") && m.IsKeywordEnabled("_NORMALMAP_TANGENT_SPACE");
                    bool mk = m.IsKeywordEnabled("_MASKMAP");
                    int score = (nm ? 5 : 0) + (mk ? 5 : 0);
                    if (m.IsKeywordEnabled("_NORMALMAP") && !m.IsKeywordEnabled("_NORMALMAP_TANGENT_SPACE"))
                        score -= 10;            // world/object space normals need UVMappingMask setup
                    foreach (string kw in AwkwardKeywords)
                        if (m.IsKeywordEnabled(kw)) score -= 3;
                    if (m.IsKeywordEnabled("_DOUBLESIDED_ON")) score -= 1;
                    if (m.HasProperty("_MaterialID") && Mathf.RoundToInt(m.GetFloat("_MaterialID")) != 1)
                        score -= 6;             // clear-coat/subsurface variants crash or go black
                    if (score > best)
                    {
                        best = score;
                        template = m;
                    }
                }
                // tplNormal and tplMask stay false when nothing was found.
                if (template != null)
                {
                    tplNormal = template.IsKeywordEnabled("_NORMALMAP") && template.IsKeywordEnabled("_NORMALMAP_TANGENT_SPACE");
                    tplMask = template.IsKeywordEnabled("_MASKMAP");
                    Plugin.Log.LogInfo($"HatHunt: material template '{template.name}' (normal map {tplNormal}, mask map {tplMask}, keywords: {string.Join(" ", template.shaderKeywords)})");
                }
                else
                    Plugin.Log.LogWarning("HatHunt: no HDRP/Lit material found to copy; using a fresh one.");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Material search failed: " + e.Message); }
            // May return null; NewBase then falls back to a fresh shader.
            return template;
        }

        static Texture2D SolidTex(Color32 c, bool linear, string name)
        {
            // Sixteen copies of the colour fill a 4x4 texture without mipmaps, point-filtered so
            // the colour is exact.
            var px = new Color32[16];
            for (int i = 0; i < 16; i++) px[i] = c;
            Texture2D t = new Texture2D(4, 4, TextureFormat.RGBA32, false, linear)
            {
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Point,
                name = name,
            };
            t.SetPixels32(px);
            // Uploaded without mipmaps, and the texture stays readable.
            t.Apply(false, false);
            // DontUnloadUnusedAsset keeps Resources.UnloadUnusedAssets from freeing these shared
            // textures while nothing references them.
            t.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return t;
        }

        static Texture2D MaskTex(float metal, float smooth)
        {
            // The key packs metal into 0-20 and smoothness into 0-40. Example: metal 0.95 and
            // smoothness 0.75 give 19 * 100 + 30 = 1930. The texture itself uses the unrounded
            // values, so the first call for a key decides its exact contents.
            int key = Mathf.RoundToInt(Mathf.Clamp01(metal) * 20f) * 100 + Mathf.RoundToInt(Mathf.Clamp01(smooth) * 40f);
            if (maskTexCache.TryGetValue(key, out Texture2D t) && t != null) return t;
            // HDRP mask layout: metallic in red, ambient occlusion in green, detail mask in blue,
            // smoothness in alpha. Green and blue are set to full.
            t = SolidTex(new Color32((byte)(Mathf.Clamp01(metal) * 255f), 255, 255, (byte)(Mathf.Clamp01(smooth) * 255f)), true, "HatHunt_mask" + key);
            maskTexCache[key] = t;
            return t;
        }

        // scale that fits the hat's opening to a head of radius headR
        public static float FitScale(Hat hat, float headR)
        {
            // Picks the radius of the hat's opening. Wigs use 0.135, head-anchored designs 0.125,
            // Kasa 0.115 and Kabuto 0.135; any other design uses the profile's base radius times
            // the narrower squash. The checks run in order, so a wig wins over the other cases.
            HatDesign d = hat.Design;
            float r;
            if (d.Wig != WigStyle.None) r = 0.135f;
            else if (d.HeadAnchored) r = 0.125f;
            else if (d.Anime == AnimeBase.Kasa) r = 0.115f;
            else if (d.Anime == AnimeBase.Kabuto) r = 0.135f;
            else r = d.ProfileR(0f) * Mathf.Min(d.SquashX, d.SquashZ);
            // The radius is floored at 0.05 and the scale clamped to 0.8..2.2. Example: headR 0.15
            // on a 0.125 opening gives 1.2.
            return Mathf.Clamp(headR / Mathf.Max(0.05f, r), 0.8f, 2.2f);
        }

        // scale and height offset for putting the hat on a head of radius R
        public static void HeadPlacement(Hat hat, float R, out float s, out float h)
        {
            // s is the scale and h the height offset. Head-anchored designs divide R by 0.124 and
            // sit 0.1 * s up; BuildVendorHair uses the same ratio and lift for vendor wigs.
            HatDesign d = hat.Design;
            if (d.HeadAnchored)
            {
                s = R / 0.124f;
                h = 0.1f * s;
            }
            else if (d.Anime == AnimeBase.Kabuto)
            {
                s = R / 0.126f;
                h = 0.075f * s;
            }
            else if (d.Anime == AnimeBase.Kasa)
            {
                // Kasa example: R 0.2 gives s ≈ 1.518 and h ≈ 0.105 + 0.083 = 0.189.
                s = 0.85f * R / 0.112f;
                h = 0.527f * R + 0.055f * s;
            }
            else
            {
                // Plain crowns: s fits 90% of R to the opening radius, and h lifts by 0.436 R
                // minus the scaled Sink. Example: R 0.2, opening 0.12 and Sink 0.02 give s = 1.5
                // and h = 0.0872 - 0.03 = 0.0572.
                float r = Mathf.Max(0.05f, d.ProfileR(0f) * Mathf.Min(d.SquashX, d.SquashZ));
                s = 0.9f * R / r;
                h = 0.436f * R - d.Sink * s;
            }
        }

        public static float ItemScale(Hat hat)
        {
            // The item size comes from the head scale for a fixed R of 0.2, reduced to 85% and
            // clamped to 0.9..2.4. Example: s 1.5 gives 1.275.
            HeadPlacement(hat, 0.2f, out float s, out _);
            return Mathf.Clamp(s * 0.85f, 0.9f, 2.4f);
        }

        public static Material PlainBulb()
        {
            // A warm emissive material at intensity 6. The random name keeps it out of every
            // cache, so each bulb gets its own instance.
            return PlainMaterial("bulb_" + UnityEngine.Random.value, new Color(1f, 0.7f, 0.35f), 6f, 0.5f, 0f);
        }

        // texture slots cleared on a copied template so none of its maps show through
        static readonly string[] TextureSlots = {
            "_BaseColorMap", "_NormalMap", "_MaskMap", "_EmissiveColorMap", "_DetailMap", "_BentNormalMap",
            "_CoatMaskMap", "_HeightMap", "_SpecularColorMap", "_ThicknessMap", "_AnisotropyMap",
            "_TangentMap", "_SubsurfaceMaskMap", "_TransmissionMaskMap", "_IridescenceThicknessMap",
            "_IridescenceMaskMap", "_NormalMapOS", "_BentNormalMapOS", "_TangentMapOS"
        };

        /// <summary>
        /// Makes the starting point for every plain and textured material. That is a copy of the
        /// template with its maps cleared, or a fresh HDRP/Lit (or Standard) material when there is
        /// no template. Every property write is guarded by HasProperty, so the same code works with
        /// either shader. Metal and smoothness go both into the float properties and into a solid
        /// mask texture with 0-to-1 remaps.
        /// </summary>
        static Material NewBase(string name, float metal, float smooth)
        {
            Material template = FindTemplate();
            Material inst;
            if (template != null)
            {
                // Copying keeps the template's shader keywords, which is why the template's normal
                // and mask flags matter later in TexturedMaterial.
                inst = new Material(template);
                foreach (string slot in TextureSlots)
                    if (inst.HasProperty(slot)) inst.SetTexture(slot, null);
            }
            else
            {
                // Without a template, the HDRP/Lit shader is used, or Standard when HDRP/Lit is
                // not found.
                Shader shader = Shader.Find("HDRP/Lit") ?? Shader.Find("Standard");
                inst = new Material(shader);
            }
            // This prefix is what FindTemplate looks for in order to skip materials made here.
            inst.name = "HatHunt_" + name;

            // plain white base map with no tiling or offset left over from the template
            if (inst.HasProperty("_BaseColorMap"))
            {
                inst.SetTexture("_BaseColorMap", White);
                inst.SetTextureScale("_BaseColorMap", Vector2.one);
                inst.SetTextureOffset("_BaseColorMap", Vector2.zero);
            }
            // Both UV mapping masks select UV0 only.
            if (inst.HasProperty("_UVMappingMask")) inst.SetVector("_UVMappingMask", new Vector4(1f, 0f, 0f, 0f));
            if (inst.HasProperty("_UVDetailsMappingMask")) inst.SetVector("_UVDetailsMappingMask", new Vector4(1f, 0f, 0f, 0f));
            if (inst.HasProperty("_NormalMapSpace")) inst.SetFloat("_NormalMapSpace", 0f);
            // Emission intensity mode, albedo-to-emission, height amplitude and the detail
            // strengths are switched off or zeroed. That leaves the look to the values set below
            // and by the callers.
            if (inst.HasProperty("_UseEmissiveIntensity")) inst.SetFloat("_UseEmissiveIntensity", 0f);
            if (inst.HasProperty("_AlbedoAffectEmissive")) inst.SetFloat("_AlbedoAffectEmissive", 0f);
            if (inst.HasProperty("_HeightAmplitude")) inst.SetFloat("_HeightAmplitude", 0f);
            if (inst.HasProperty("_DetailAlbedoScale")) inst.SetFloat("_DetailAlbedoScale", 0f);
            if (inst.HasProperty("_DetailNormalScale")) inst.SetFloat("_DetailNormalScale", 0f);
            if (inst.HasProperty("_DetailSmoothnessScale")) inst.SetFloat("_DetailSmoothnessScale", 0f);
            if (inst.HasProperty("_Metallic")) inst.SetFloat("_Metallic", metal);
            if (inst.HasProperty("_Smoothness")) inst.SetFloat("_Smoothness", smooth);
            if (inst.HasProperty("_NormalMap"))
            {
                // The flat normal map replaces the cleared one; TexturedMaterial may swap in a
                // generated map later.
                inst.SetTexture("_NormalMap", FlatNormal);
                if (inst.HasProperty("_NormalScale")) inst.SetFloat("_NormalScale", 1f);
            }
            if (inst.HasProperty("_MaskMap"))
            {
                // Remap ranges of 0 to 1 let the mask's channels pass through unchanged.
                inst.SetTexture("_MaskMap", MaskTex(metal, smooth));
                foreach (string k in new[] { "_MetallicRemapMin", "_SmoothnessRemapMin", "_AORemapMin" })
                    if (inst.HasProperty(k)) inst.SetFloat(k, 0f);
                foreach (string k in new[] { "_MetallicRemapMax", "_SmoothnessRemapMax", "_AORemapMax" })
                    if (inst.HasProperty(k)) inst.SetFloat(k, 1f);
            }

            if (template == null)
            {
                // Only a fresh material needs ValidateMaterial to set its keywords from its
                // properties. Any failure there is ignored.
                try { UnityEngine.Rendering.HighDefinition.HDMaterial.ValidateMaterial(inst); } catch { }
            }
            return inst;
        }

        static Material PlainMaterial(string key, Color c, float emissive, float smooth, float metal)
        {
            // The colour goes to both the HDRP and the legacy property names. Emission is the
            // colour times the factor, or black at 0 or below. Example: (1, 0.7, 0.35) at factor 6
            // emits (6, 4.2, 2.1).
            Material inst = NewBase(key, metal, smooth);
            if (inst.HasProperty("_BaseColor")) inst.SetColor("_BaseColor", c);
            if (inst.HasProperty("_Color")) inst.SetColor("_Color", c);
            if (inst.HasProperty("_EmissiveColor"))
                inst.SetColor("_EmissiveColor", emissive <= 0f ? Color.black : c * emissive);
            return inst;
        }

        static Texture2D ToTexture(Color32[] px, int w, int h, bool linear, string name)
        {
            // Mipmapped, bilinear and repeating. Apply(true) builds the mip chain and leaves the
            // texture readable.
            var t = new Texture2D(w, h, TextureFormat.RGBA32, true, linear)
            {
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Bilinear,
                name = name,
            };
            t.SetPixels32(px);
            t.Apply(true);
            return t;
        }

        public static Material TexturedMaterial(string key, TexSet set, float emissive, Color emisColor)
        {
            // Before NewBase is called, the base metal and smoothness are averaged from the red
            // and alpha of every 7th mask pixel; a 4096-pixel mask gives 586 samples. An empty
            // mask keeps metal 0 and smoothness 0.3.
            float metal = 0f, smooth = 0.3f;
            // average mask for the base values so everything stays consistent with the maps
            float mSum = 0f, sSum = 0f;
            int n = 0;
            for (int i = 0; i < set.Mask.Length; i += 7) { mSum += set.Mask[i].r; sSum += set.Mask[i].a; n++; }
            metal = n <= 0 ? 0f : mSum / n / 255f;
            smooth = n <= 0 ? 0.3f : sSum / n / 255f;

            // NewBase runs FindTemplate, so the template, tplNormal and tplMask checks below read
            // the results of that search.
            Material inst = NewBase(key, metal, smooth);
            // The base colour is white, so the albedo texture alone sets the colour.
            if (inst.HasProperty("_BaseColor")) inst.SetColor("_BaseColor", Color.white);
            if (inst.HasProperty("_Color")) inst.SetColor("_Color", Color.white);

            Texture2D alb = ToTexture(set.Albedo, set.W, set.H, false, key + "_albedo");
            if (inst.HasProperty("_BaseColorMap")) inst.SetTexture("_BaseColorMap", alb);
            if (inst.HasProperty("_MainTex")) inst.SetTexture("_MainTex", alb);
            // A template copy keeps the template's keywords. The generated normal or mask map is
            // assigned only when the matching keyword was on; otherwise NewBase's flat normal map
            // and solid mask stay in place.
            if (inst.HasProperty("_NormalMap") && (tplNormal || template == null))
                inst.SetTexture("_NormalMap", ToTexture(set.Normal, set.W, set.H, true, key + "_normal"));
            if (inst.HasProperty("_MaskMap") && (tplMask || template == null))
                inst.SetTexture("_MaskMap", ToTexture(set.Mask, set.W, set.H, true, key + "_mask"));
            // Emission uses emisColor, not the albedo.
            if (inst.HasProperty("_EmissiveColor"))
                inst.SetColor("_EmissiveColor", emissive <= 0f ? Color.black : emisColor * emissive);
            if (template == null)
            {
                try { UnityEngine.Rendering.HighDefinition.HDMaterial.ValidateMaterial(inst); } catch { }
            }
            return inst;
        }

        static SurfaceKind AutoSurface(float smooth, float metal)
        {
            // Metal is checked first, then smoothness bands. Examples: metal 0.85 gives Metal;
            // with metal 0, smoothness 0.85 gives Lacquer, 0.6 Plastic, 0.35 Canvas and 0.2 Felt.
            if (metal > 0.5f) return SurfaceKind.Metal;
            if (smooth >= 0.8f) return SurfaceKind.Lacquer;   // glossy
            if (smooth >= 0.5f) return SurfaceKind.Plastic;
            if (smooth <= 0.2f) return SurfaceKind.Felt;      // matte
            return SurfaceKind.Canvas;
        }

        public static Material GetMaterial(Color c, float emissive, float smooth = 0.35f, float metal = 0f)
        {
            // Emissive materials always take the plain path; generated textures are used only when
            // there is no emission.
            bool detailed = DetailedMaterials && emissive <= 0f;
            SurfaceKind surf = AutoSurface(smooth, metal);
            int wi = Mathf.RoundToInt(CurrentWear * 4f);   // quantized so the cache stays small
            // The float parts use their default string form, and the colour's alpha is not part of
            // the key.
            string key = ColorUtility.ToHtmlStringRGB(c) + "_" + emissive + "_" + smooth + "_" + metal +
                         (detailed ? "_" + surf + "_w" + wi : "");
            if (matCache.TryGetValue(key, out Material m) && m != null) return m;
            if (!detailed)
                m = PlainMaterial(key, c, emissive, smooth, metal);
            else
            {
                // A 64x64 texture. Its wear is wi / 4 * 0.7, so CurrentWear 0.3 gives 0.175. The
                // seed is the colour's hash masked to 16 bits, plus 97 per surface kind value.
                TexSet set = MatTex.Generate(surf, 64, 64, c, null, wi / 4f * 0.7f, (c.GetHashCode() & 0xFFFF) + (byte)surf * 97, false);
                m = TexturedMaterial(key, set, 0f, Color.black);
            }
            matCache[key] = m;
            return m;
        }

        /// <summary>
        /// Makes a flat-shaded copy with one vertex per triangle corner, so RecalculateNormals
        /// gives each face its own normal. The input is destroyed unless it is shared, so callers
        /// must use only the returned mesh.
        /// </summary>
        static Mesh Unweld(Mesh m)
        {
            // gives every triangle its own vertices with flat normals, no shared corners
            Vector3[] v = m.vertices;
            Vector2[] uv = m.uv;
            int[] tri = m.triangles;
            var vv = new Vector3[tri.Length];
            var uvv = new Vector2[tri.Length];
            var tt = new int[tri.Length];
            for (int i = 0; i < tri.Length; i++)
            {
                vv[i] = v[tri[i]];
                // A mesh without UVs gets zero UVs.
                uvv[i] = uv.Length > 0 ? uv[tri[i]] : Vector2.zero;
                tt[i] = i;
            }
            Mesh flat = new Mesh { name = m.name + "_flat" };
            // Above 65000 vertices the mesh switches to 32-bit indices, since the default 16-bit
            // format holds at most 65535.
            if (vv.Length > 65000) flat.indexFormat = IndexFormat.UInt32;
            flat.vertices = vv;
            flat.uv = uvv;
            flat.triangles = tt;
            flat.RecalculateNormals();
            flat.RecalculateBounds();
            SafeTangents(flat);
            if (!IsSharedMesh(m)) UnityEngine.Object.Destroy(m);
            return flat;
        }

        /// <summary>
        /// Closes a ring of the design's surface at band t0 with a flat fan. The ring has d.Sides
        /// points with no repeated seam vertex, because the last triangle wraps with modulo. The
        /// fan's centre is their average, raised 0.004. Build places it at the opening with push
        /// 0.995, just inside the crown wall.
        /// </summary>
        public static Mesh LatheBottom(HatDesign d, float t0, float push)
        {
            int sides = d.Sides;
            List<Vector3> v = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> t = new List<int>();
            Vector3 sum = Vector3.zero;
            for (int k = 0; k < sides; k++)
            {
                float a = k / (float)sides * Mathf.PI * 2f;
                Vector3 p = d.Surface(t0, a, push);
                v.Add(p);
                uv.Add(new Vector2(0.5f + 0.5f * Mathf.Sin(a), 0.5f + 0.5f * Mathf.Cos(a)));
                sum += p;
            }
            // The Max guards against a side count of zero.
            sum /= Mathf.Max(1, sides);
            sum.y += 0.004f;
            v.Add(sum);
            uv.Add(new Vector2(0.5f, 0.5f));
            for (int k = 0; k < sides; k++)
            {
                // Each fan triangle is wound centre, k + 1, k.
                t.Add(sides);
                t.Add((k + 1) % sides);
                t.Add(k);
            }
            Mesh m = new Mesh { name = "HatHunt_bottom" };
            m.SetVertices(v);
            m.SetUVs(0, uv);
            m.SetTriangles(t, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            SafeTangents(m);
            return m;
        }

        // copy of the mesh with a second, reversed face, so thin sheets show from both sides
        public static Mesh DoubleSided(Mesh m)
        {
            // Null passes straight through.
            if (m == null) return m;
            Vector3[] v = m.vertices;
            Vector2[] uv = m.uv;
            int[] tri = m.triangles;
            int n = v.Length;
            // The copy doubles the vertex count so the two faces can carry opposite normals. The
            // second half's triangles swap their last two indices, which flips their winding.
            var v2 = new Vector3[n * 2];
            var uv2 = new Vector2[n * 2];
            var t2 = new int[tri.Length * 2];
            for (int i = 0; i < n; i++)
            {
                v2[i] = v[i];
                v2[i + n] = v[i];
                // UVs are copied only when the source has exactly one per vertex.
                Vector2 q = uv.Length == n ? uv[i] : Vector2.zero;
                uv2[i] = q;
                uv2[i + n] = q;
            }
            for (int i = 0; i < tri.Length; i += 3)
            {
                t2[i] = tri[i]; t2[i + 1] = tri[i + 1]; t2[i + 2] = tri[i + 2];
                t2[tri.Length + i] = tri[i] + n;
                t2[tri.Length + i + 1] = tri[i + 2] + n;
                t2[tri.Length + i + 2] = tri[i + 1] + n;
            }
            Mesh o = new Mesh { name = m.name + "_2s" };
            if (v2.Length > 65000) o.indexFormat = IndexFormat.UInt32;
            o.vertices = v2;
            o.uv = uv2;
            o.triangles = t2;
            o.RecalculateNormals();
            o.RecalculateBounds();
            SafeTangents(o);
            // As in Unweld, the source is destroyed unless it is shared.
            if (!IsSharedMesh(m)) UnityEngine.Object.Destroy(m);
            return o;
        }

        // darker, browner version of the main colour for the underside
        static Material LiningMaterial(HatDesign d)
        {
            // Example: primary red (1, 0, 0) is pulled 45% toward (0.2, 0.16, 0.13), giving (0.64,
            // 0.072, 0.059), and then shaded to 55%, about (0.352, 0.040, 0.032). A smoothness of
            // 0.2 maps to Felt.
            return GetMaterial(Shade(Color.Lerp(d.Primary, new Color(0.2f, 0.16f, 0.13f), 0.45f), 0.55f), 0f, 0.2f);
        }


        /// <summary>
        /// Surface of revolution built from d.Surface, with rings rows from band t0 to t1. Each row
        /// has d.Sides + 1 vertices with the seam repeated, and v equals the band value. rings must
        /// be at least 2, since rings - 1 divides the band step. With capTop, the top is closed by
        /// a rounded dome when d.CapHeight is above 0, and otherwise by a fan to one apex. The mesh
        /// is not cached, and designs with fewer than 10 sides come back unwelded and faceted.
        /// </summary>
        public static Mesh Lathe(HatDesign d, float t0, float t1, float push, int rings, bool capTop)
        {
            int sides = d.Sides;
            List<Vector3> v = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> t = new List<int>();
            int row = sides + 1;
            int rowsDone = 0;
            for (int i = 0; i < rings; i++)
            {
                float u = Mathf.Lerp(t0, t1, i / (float)(rings - 1));
                for (int k = 0; k <= sides; k++)
                {
                    float a = k / (float)sides * Mathf.PI * 2f;
                    v.Add(d.Surface(u, a, push));
                    uv.Add(new Vector2(k / (float)sides, u));
                }
                rowsDone++;
            }
            if (capTop)
            {
                float ch = d.CapHeight;
                // Apex on the axis at the design's full height, shifted by the bend at the top.
                Vector3 apex = new Vector3(0f, d.Sink + d.Height, 0f) + d.BendOffset(1f);
                if (ch > 0f)
                {
                    // rounded cap: 5 more rings curving in from the last ring and up by CapHeight
                    int lastRingStart = (rowsDone - 1) * row;
                    // The last regular ring, which the dome rings shrink from.
                    List<Vector3> lastRing = v.GetRange(lastRingStart, row);
                    for (int b = 1; b <= 5; b++)
                    {
                        // e runs from 18 to 90 degrees. Each dome ring is the last ring pulled
                        // toward the apex by cos(e) and lifted by CapHeight * sin(e), so at b = 5
                        // the ring shrinks to about one point, CapHeight above the apex. Example:
                        // b = 1 keeps 95% of the offset and lifts 0.31 of CapHeight.
                        float e = b / 5f * Mathf.PI * 0.5f;
                        for (int k = 0; k <= sides; k++)
                        {
                            v.Add(apex + (lastRing[k] - apex) * Mathf.Cos(e) + Vector3.up * ch * Mathf.Sin(e));
                            // Over the dome, v runs from 1 up to 1.3.
                            uv.Add(new Vector2(k / (float)sides, 1f + 0.3f * b / 5f));
                        }
                        rowsDone++;
                    }
                }
            }
            // Quads join each row to the next, across regular and dome rows alike.
            for (int i = 0; i < rowsDone - 1; i++)
                for (int k = 0; k < sides; k++)
                {
                    int a = i * row + k, b = a + 1, c = a + row, d2 = c + 1;
                    t.Add(a); t.Add(b); t.Add(c);
                    t.Add(b); t.Add(d2); t.Add(c);
                }
            // A pointed or flat top: a fan from one apex vertex to the last ring, used only when
            // there is no dome.
            if (capTop && d.CapHeight <= 0f)
            {
                int apex = v.Count;
                v.Add(new Vector3(0f, d.Sink + d.Height, 0f) + d.BendOffset(1f));
                uv.Add(new Vector2(0.5f, 1f));
                int last = (rowsDone - 1) * row;
                for (int k = 0; k < sides; k++)
                {
                    t.Add(apex); t.Add(last + k); t.Add(last + k + 1);
                }
            }
            Mesh m = new Mesh { name = "HatHunt_lathe" };
            m.SetVertices(v);
            m.SetUVs(0, uv);
            m.SetTriangles(t, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            SafeTangents(m);
            // fewer than 10 sides gets flat-shaded facets
            return sides >= 10 ? m : Unweld(m);
        }

        // center-to-outer multiplier across the disc: 1 at the center, 0 past the edge
        static float BrimShape(HatDesign d, float th)
        {
            // th = 0 is +z, since BrimMesh uses sin for x and cos for z. Visor: full width at the
            // front and none over the back half. Tricorn: 1 at 0, 120 and 240 degrees and 0.1
            // halfway between. Sloped: 1.15 at the front down to 0.45 at the back. Every other
            // style keeps full width.
            switch (d.Brim)
            {
                case BrimStyle.Visor: return Mathf.Pow(Mathf.Max(0f, Mathf.Cos(th)), 0.7f);
                case BrimStyle.Tricorn: return 0.55f + 0.45f * Mathf.Cos(3f * th);
                case BrimStyle.Sloped: return 0.8f + 0.35f * Mathf.Cos(th);
                default: return 1f;
            }
        }

        /// <summary>
        /// Height offset of the brim at angle th and radial fraction s (0 at the crown, 1 at the
        /// outer edge), scaled by BrimCurl. Examples with curl 0.04 at the edge: Wide -0.01,
        /// Drooping -0.04, Visor -0.014, Tricorn +0.056 and Rolled +0.032. Upturned rises 0.064 at
        /// the sides and stays flat front and back; Sloped drops at the front and rises at the
        /// back. Unlisted styles stay flat.
        /// </summary>
        static float BrimY(HatDesign d, float th, float s)
        {
            float c = d.BrimCurl;
            switch (d.Brim)
            {
                case BrimStyle.Wide: return -c * 0.25f * s * s;
                case BrimStyle.Upturned: return c * 1.6f * s * s * Mathf.Pow(Mathf.Sin(th), 2f);
                case BrimStyle.Drooping: return -c * Mathf.Pow(s, 1.5f);
                case BrimStyle.Visor: return -c * 0.35f * s;
                case BrimStyle.Tricorn: return c * 1.4f * s * s;
                case BrimStyle.Rolled: return c * 0.8f * s * s * s;
                case BrimStyle.Sloped: return -c * 0.8f * s * Mathf.Cos(th);
            }
            return 0f;
        }

        /// <summary>
        /// Builds two sheets of 57 columns (the last repeats the first) by 7 rows, the second 0.007
        /// below the first, giving the brim thickness. Vertex index is face * 399 + k * 7 + i. The
        /// inner edge starts at 92% of the crown's base radius times AngularMul and is left open; a
        /// strip closes the outer edge.
        /// </summary>
        public static Mesh BrimMesh(HatDesign d)
        {
            List<Vector3> v = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> t = new List<int>();
            const int RING = 6;           // top and under the brim is one shell: 6 bands, 7 rows
            const int RINGS = 7;
            for (int face = 0; face < 2; face++)
            {
                float drop = face == 0 ? 0f : -0.007f;
                for (int k = 0; k <= 56; k++)
                {
                    float th = k / 56f * Mathf.PI * 2f;
                    // The width at each angle is BrimWidth times BrimShape, added to this inner
                    // radius.
                    float r0 = d.ProfileR(0f) * d.AngularMul(th) * 0.92f;
                    float width = d.BrimWidth * BrimShape(d, th);
                    for (int i = 0; i <= RING; i++)
                    {
                        float s = i / (float)RING;
                        float r = r0 + width * s;
                        // The height is 0.004 above Sink plus the style's curve; the squash
                        // factors stretch the whole ring into an oval.
                        v.Add(new Vector3(Mathf.Sin(th) * r * d.SquashX,
                            d.Sink + 0.004f + BrimY(d, th, s) + drop, Mathf.Cos(th) * r * d.SquashZ));
                        uv.Add(new Vector2(k / 56f, s * 0.5f));
                    }
                }
            }
            // Vertices per sheet: 57 columns by 7 rows.
            int stride = 57 * RINGS;
            for (int k = 0; k < 56; k++)
                for (int i = 0; i < RING; i++)
                {
                    int a = k * RINGS + i, b = a + 1, c = a + RINGS, d2 = c + 1;
                    t.Add(a); t.Add(b); t.Add(c);
                    t.Add(b); t.Add(d2); t.Add(c);
                    // The bottom sheet reuses the same quads with reversed winding.
                    a += stride; b += stride; c += stride; d2 += stride;
                    t.Add(a); t.Add(c); t.Add(b);
                    t.Add(b); t.Add(c); t.Add(d2);
                }
            // outer edge closes the gap between the two sheets
            for (int k = 0; k < 56; k++)
            {
                // Strip between the top sheet's outer row (i = RING) and the bottom sheet's outer
                // row.
                int a = k * RINGS + RING, b = a + RINGS, c = a + stride, d2 = c + RINGS;
                t.Add(a); t.Add(c); t.Add(b);
                t.Add(b); t.Add(c); t.Add(d2);
            }
            Mesh m = new Mesh { name = "HatHunt_brim" };
            m.SetVertices(v);
            m.SetUVs(0, uv);
            m.SetTriangles(t, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            SafeTangents(m);
            return m;
        }

        static void FinishValues(Finish f, out float smooth, out float metal)
        {
            // Fixed smoothness and metal per finish; PartMaterial's untextured path uses these
            // values.
            switch (f)
            {
                case Finish.Matte: smooth = 0.12f; metal = 0f; break;
                case Finish.Glossy: smooth = 0.82f; metal = 0f; break;
                case Finish.Metallic: smooth = 0.75f; metal = 0.95f; break;
                default: smooth = 0.4f; metal = 0f; break;
            }
        }

        // one material per hat part so the painted patterns can bake per colour set;
        // crown and brim share an instance when a brim is patterned
        static Material PartMaterial(Hat hat, string part, SurfaceKind surf, Color baseCol, bool patterned, int size)
        {
            HatDesign d = hat.Design;
            // Cached per hat key and part name. The key does not include DetailedMaterials, so a
            // cached material stays as it was built when the flag changes.
            string key = hat.Key.Serialize() + "_" + part;
            if (patternMats.TryGetValue(key, out Material m) && m != null) return m;

            if (!DetailedMaterials)
            {
                // Flat material: only the base colour and the finish's smoothness and metal are
                // used, and the surface kind and pattern are ignored.
                FinishValues(d.Finish, out float smooth, out float metal);
                m = PlainMaterial(key, baseCol, 0f, smooth, metal);
                patternMats[key] = m;
                return m;
            }
            Func<float, float, Color> paint = null;
            // Only patterned parts of non-solid designs paint the pattern into the texture, with
            // the pattern's v stretched by 1.3.
            if (patterned && d.Pattern != Pattern.Solid)
                paint = (u, v) => d.PatternAt(u, v * 1.3f);
            int salt = 0;
            // Base-31 polynomial hash of the part name, so each part of one hat gets a different
            // texture seed from the same MatSeed.
            foreach (char ch in part) salt = salt * 31 + ch;
            int surfSeed = d.MatSeed * 7 + (salt & 0xFFFF);
            // Only the crown passes true as the last Generate argument.
            TexSet set = MatTex.Generate(surf, size, size, baseCol, paint, d.Wear, surfSeed, part == "crown");
            m = TexturedMaterial(key, set, 0f, Color.black);
            patternMats[key] = m;
            return m;
        }

        static Material PatternMaterial(Hat hat)
        {
            // The crown material is generated at 256 pixels with the design's pattern painted in.
            HatDesign d = hat.Design;
            return PartMaterial(hat, "crown", d.CrownSurface, d.Primary, true, 256);
        }

        static GameObject Part(Transform parent, Mesh mesh, Material mat, Vector3 pos, Quaternion rot, Vector3 scale)
        {
            // Every visible piece goes through here, as a child named part with a local position,
            // rotation and scale. sharedMesh and sharedMaterial assign without copying, so cached
            // meshes and materials stay shared.
            GameObject g = new GameObject("part");
            g.transform.SetParent(parent, false);
            g.transform.localPosition = pos;
            g.transform.localRotation = rot;
            g.transform.localScale = scale;
            g.AddComponent<MeshFilter>().sharedMesh = mesh;
            g.AddComponent<MeshRenderer>().sharedMaterial = mat;
            return g;
        }

        static GameObject Ball(Transform p, Material m, Vector3 pos, float diameter)
        {
            // Unity's sphere primitive has a diameter of 1, so the scale given here is the
            // diameter.
            return Part(p, SphereMesh, m, pos, Quaternion.identity, Vector3.one * diameter);
        }

        static GameObject Cone(Transform p, Material m, Vector3 from, Vector3 dir, float rBase, float rTip, float len)
        {
            // Uses a cached 12-sided frustum of unit height and stretches it to len along y, so
            // only each new pair of radii adds a cache entry. The rotation turns +y onto dir.
            return Part(p, Frustum(rBase, rTip, 1f, 12), m, from,
                Quaternion.FromToRotation(Vector3.up, dir.normalized), new Vector3(1f, len, 1f));
        }

        static GameObject Stick(Transform p, Material m, Vector3 a, Vector3 b, float r)
        {
            // A cylinder from a to b: both radii equal r, and the length is the distance between
            // the points.
            return Cone(p, m, a, b - a, r, r, (b - a).magnitude);
        }

        static Transform Pivot(Transform parent, string name, Vector3 pos, Quaternion rot)
        {
            // An empty transform that groups parts so they can be moved, rotated or given
            // behaviour components together.
            Transform t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = pos;
            t.localRotation = rot;
            return t;
        }

        // the full hat: crown or wig or anime base, band, brim, decorations and animation
        public static GameObject Build(Hat hat)
        {
            // CurrentWear is set before any material is made, because GetMaterial reads it for
            // every material created below.
            HatDesign d = hat.Design;
            GameObject root = new GameObject("HatHunt_Hat_" + hat.Key.Serial);
            // Every part hangs off the body pivot, which HatAnimator gets as Body. The root holds
            // the body and the components added at the end.
            Transform body = Pivot(root.transform, "body", Vector3.zero, Quaternion.identity);
            CurrentWear = d.Wear;
            CurrentSeed = d.MatSeed;
            Material crownMat = PatternMaterial(hat);
            Material bandMat = PartMaterial(hat, "band", d.BandSurface, d.Secondary, false, 128);
            // A patterned brim reuses the crown material instance.
            Material brimMat = d.BrimPatterned ? crownMat : PartMaterial(hat, "brim", d.BrimSurface, d.Primary, false, 128);

            // Exactly one base is built: a wig wins over an anime base, which wins over the
            // regular crown.
            if (d.Wig != WigStyle.None)
                BuildWig(body, hat);
            else if (d.Anime != AnimeBase.None)
                BuildAnimeBase(body, hat, crownMat, bandMat);
            else
            {
                // Tiered crowns get 40 lathe rings instead of 18.
                Part(body, Lathe(d, 0f, 1f, 1f, d.Crown == CrownStyle.Tiered ? 40 : 18, true), crownMat,
                    Vector3.zero, Quaternion.identity, Vector3.one);
                Part(body, LatheBottom(d, 0f, 0.995f), LiningMaterial(d), Vector3.zero, Quaternion.identity, Vector3.one);
                if (d.Band != BandStyle.None)
                {
                    float b0 = d.BandPos;
                    // The top of the band is capped at 0.95 of the height.
                    float b1 = Mathf.Min(0.95f, d.BandPos + d.BandHeight);
                    if (d.Band == BandStyle.Double)
                    {
                        // A double band is two strips. The lower runs from b0 to 60% of the way to
                        // the middle, and the upper from 40% past the middle to b1. Example: b0
                        // 0.2 and b1 0.4 give strips at 0.2-0.26 and 0.34-0.4.
                        float mid = (b0 + b1) * 0.5f;
                        Part(body, Lathe(d, b0, Mathf.Lerp(b0, mid, 0.6f), 1.03f, 3, false), bandMat,
                            Vector3.zero, Quaternion.identity, Vector3.one);
                        Part(body, Lathe(d, Mathf.Lerp(mid, b1, 0.4f), b1, 1.03f, 3, false), bandMat,
                            Vector3.zero, Quaternion.identity, Vector3.one);
                    }
                    else
                        Part(body, Lathe(d, b0, b1, 1.03f, 4, false), bandMat, Vector3.zero, Quaternion.identity, Vector3.one);
                }
                // Brims 0.005 wide or narrower are skipped.
                if (d.Brim != BrimStyle.None && d.BrimWidth > 0.005f)
                    Part(body, BrimMesh(d), brimMat, Vector3.zero, Quaternion.identity, Vector3.one);
            }

            // Running maximum of how high the decorations reach. Each decoration is given the
            // value so far, so a halo built after tall pieces sits above them, and the order of
            // decorations matters.
            float topExtra = 0f;
            foreach (Decor dec in d.Decors)
            {
                // A failing decoration is logged and skipped, and the others are still built.
                try { topExtra = Mathf.Max(topExtra, BuildDecor(body, hat, dec, topExtra)); }
                catch (Exception e) { Plugin.Log.LogWarning("Decor " + dec.Type + " failed: " + e.Message); }
            }

            // Inactive renderers are included.
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                r.shadowCastingMode = ShadowCastingMode.On;
                r.receiveShadows = true;
            }

            if (d.Anim != HatAnim.None)
            {
                HatAnimator anim = root.AddComponent<HatAnimator>();
                anim.Anim = d.Anim;
                anim.Body = body;
                anim.Glow = Color.Lerp(d.Accent, Color.white, 0.2f);
                List<Material> mats = new List<Material>();
                // Collects this hat's part materials without duplicates, so a brim sharing the
                // crown material is listed once. Parts that were never built have no entry and are
                // skipped.
                foreach (string part in new[] { "crown", "brim", "band", "hair", "hairsolid", "hairtip" })
                    if (patternMats.TryGetValue(hat.Key.Serialize() + "_" + part, out Material pm) && pm != null && !mats.Contains(pm))
                        mats.Add(pm);
                anim.Mats = mats.ToArray();
            }
            // Added to every hat root after all parts are in place.
            root.AddComponent<HatMeshOwner>();
            return root;
        }

        // builds one decoration and returns how far it reaches above the crown
        static float BuildDecor(Transform t, Hat hat, Decor dec, float topExtra)
        {
            // Returns how far the decoration reaches above the top point. Most cases return 0
            // because they sit on the sides.
            HatDesign d = hat.Design;
            float s = dec.Size;
            bool glows = hat.Glows;
            Material mat = GetMaterial(dec.Color, 0f, 0.6f);
            // The shiny material glows only on glowing Legendary hats.
            Material shiny = GetMaterial(dec.Color, glows && hat.Key.Rarity == Rarity.Legendary ? 1.5f : 0f, 0.85f, 0.85f);
            Material glow = GetMaterial(dec.Color, 4f, 0.8f, 0.3f);
            Material black = GetMaterial(new Color(0.05f, 0.05f, 0.06f), 0f, 0.9f);
            Material steel = GetMaterial(new Color(0.75f, 0.76f, 0.8f), 0f, 0.8f, 0.95f);
            Vector3 tip = d.TopPoint;
            Vector3 up = Vector3.up;
            // Middle of the band region. Side decorations use it even when the design has no band.
            float bandMid = d.BandPos + d.BandHeight * 0.5f;

            switch (dec.Type)
            {
                case DecorType.Pompom:
                    // Ball of diameter 0.065 * s, centred 0.02 * s above the top.
                    Ball(t, mat, tip + up * 0.02f * s, 0.065f * s);
                    return 0.06f * s;

                case DecorType.Antenna:
                    Stick(t, steel, tip, tip + up * 0.11f * s, 0.004f);
                    Ball(t, glow, tip + up * 0.115f * s, 0.03f * s);
                    return 0.13f * s;

                case DecorType.Propeller:
                {
                    Stick(t, steel, tip, tip + up * 0.045f, 0.006f);
                    Transform hub = Pivot(t, "propeller", tip + up * 0.05f, Quaternion.identity);
                    Material bladeMat = GetMaterial(dec.Color, 0f, 0.7f, 0.2f);
                    // Blade count is 2 + (int)(s * 2) % 3: s 0.8 gives 3, s 1 gives 4, and s 1.5
                    // gives 2. Each blade is one bar through the hub, turned 180 / blades degrees
                    // from the previous one and pitched 8 degrees.
                    int blades = 2 + (int)(s * 2f) % 3;
                    for (int i = 0; i < blades; i++)
                        Part(hub, CubeMesh, bladeMat, Vector3.zero, Quaternion.Euler(8f, i * 180f / blades, 0f),
                            new Vector3(0.22f * s, 0.005f, 0.035f));
                    Ball(hub, steel, Vector3.zero, 0.02f);
                    // Spin speed grows with size: 900 at s = 1.
                    hub.gameObject.AddComponent<HatSpin>().Speed = 600f + 300f * s;
                    return 0.06f;
                }

                case DecorType.Star:
                {
                    Transform star = Pivot(t, "star", tip + up * 0.05f * s, Quaternion.identity);
                    // Five cones at 72-degree steps around z form the star's points in the xy
                    // plane.
                    for (int i = 0; i < 5; i++)
                        Cone(star, shiny, Vector3.zero, Quaternion.Euler(0f, 0f, i * 72f) * up, 0.014f * s, 0f, 0.045f * s);
                    Ball(star, shiny, Vector3.zero, 0.03f * s);
                    star.gameObject.AddComponent<HatSpin>().Speed = 60f;
                    return 0.1f * s;
                }

                case DecorType.Flame:
                {
                    Transform flame = Pivot(t, "flame", tip, Quaternion.identity);
                    // The outer flame cone uses the glow material. A smaller, brighter inner cone
                    // at intensity 6 sits 0.004 up inside it.
                    Part(flame, Frustum(0.035f * s, 0f, 0.11f * s, 14), glow, Vector3.zero, Quaternion.identity, Vector3.one);
                    Part(flame, Frustum(0.02f * s, 0f, 0.065f * s, 12), GetMaterial(new Color(1f, 0.95f, 0.5f), 6f, 0.5f),
                        new Vector3(0f, 0.004f, 0f), Quaternion.identity, Vector3.one);
                    flame.gameObject.AddComponent<HatFlicker>();
                    return 0.12f * s;
                }

                case DecorType.Tassel:
                {
                    Ball(t, mat, tip, 0.022f);
                    // The cord runs from the top along the Angle direction and downward. The
                    // tassel frustum's narrow end meets the cord's end, and its wide end is 0.045
                    // * s below.
                    Vector3 side = new Vector3(Mathf.Sin(dec.Angle), 0f, Mathf.Cos(dec.Angle));
                    Vector3 end = tip + side * 0.09f * s + Vector3.down * 0.07f * s;
                    Stick(t, mat, tip, end, 0.003f);
                    Part(t, Frustum(0.016f * s, 0.004f, 0.045f * s, 10), mat, end - up * 0.045f * s, Quaternion.identity, Vector3.one);
                    return 0.02f;
                }

                case DecorType.Feathers:
                    for (int i = 0; i < dec.Count; i++)
                    {
                        // Feathers fan out 0.35 rad apart, centred on Angle. Example: Count 3 with
                        // Angle 0 gives -0.35, 0 and 0.35.
                        float a = dec.Angle + (i - (dec.Count - 1) * 0.5f) * 0.35f;
                        Vector3 dir = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
                        // Each feather is rooted just above the band middle, never above band 0.9.
                        Vector3 root = d.Surface(Mathf.Min(0.9f, bandMid + 0.05f), a, 1.02f);
                        Vector3 lean = (up * 0.9f + dir * 0.45f + Vector3.back * 0.35f).normalized;
                        // Odd-numbered feathers use a lighter colour.
                        Material featherMat = i % 2 != 0 ? GetMaterial(Color.Lerp(dec.Color, Color.white, 0.4f), 0f, 0.5f) : mat;
                        // A sphere stretched to 0.18 * s along lean and centred 0.085 * s out, so
                        // its lower end sits near the root. A thin quill stick runs beside it.
                        GameObject feather = Part(t, SphereMesh, featherMat, root + lean * 0.085f * s,
                            Quaternion.FromToRotation(up, lean) * Quaternion.Euler(0f, a * Mathf.Rad2Deg, 0f),
                            new Vector3(0.05f, 0.18f * s, 0.016f));
                        feather.name = "feather";
                        Stick(t, GetMaterial(new Color(0.9f, 0.88f, 0.8f), 0f, 0.4f), root, root + lean * 0.16f * s, 0.002f);
                    }
                    return 0f;

                case DecorType.Horns:
                    for (int side = -1; side <= 1; side += 2)
                    {
                        // The horns sit at ±90 degrees, on the sides.
                        float a = side * Mathf.PI * 0.5f;
                        Vector3 dir = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
                        Vector3 p = d.Surface(0.35f, a, 0.95f);
                        float r = 0.032f * s;
                        for (int seg = 0; seg < 5; seg++)
                        {
                            // Over five segments the direction turns from outward toward
                            // up-and-forward, reaching 85% of the way at the last one. The radius
                            // shrinks to 72% per segment but never below 0.003. Each segment
                            // starts 95% along the previous one, so the joins overlap.
                            Vector3 segDir = Vector3.Slerp(dir, up + Vector3.forward * 0.2f, seg / 4f * 0.85f).normalized;
                            float len = 0.04f * s;
                            float r1 = Mathf.Max(0.003f, r * 0.72f);
                            Cone(t, mat, p, segDir, r, r1, len);
                            p += segDir * len * 0.95f;
                            r = r1;
                        }
                    }
                    return 0f;

                case DecorType.Spikes:
                {
                    // Flat-topped crowns (top radius above 0.045 and no dome) get spikes around
                    // the top rim, pointing up and out. Other crowns get them around the middle,
                    // pointing outward. Only the flat-top case adds height.
                    bool flatTop = d.ProfileR(1f) > 0.045f && d.CapHeight <= 0f;
                    float band = flatTop ? 1f : 0.5f;
                    for (int i = 0; i < dec.Count; i++)
                    {
                        float a = dec.Angle + i * Mathf.PI * 2f / dec.Count;
                        Vector3 dir = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
                        Vector3 p = d.Surface(band, a, 0.96f);
                        Vector3 spikeDir = flatTop ? up + dir * 0.35f : dir + up * 0.3f;
                        Cone(t, shiny, p, spikeDir, 0.018f * s, 0f, 0.065f * s);
                    }
                    return flatTop ? 0.06f * s : 0f;
                }

                case DecorType.Gems:
                    for (int i = 0; i < dec.Count; i++)
                    {
                        float a = dec.Angle + i * Mathf.PI * 2f / dec.Count;
                        // Gems evenly spaced around the band middle, 5% out from the surface.
                        Ball(t, shiny, d.Surface(bandMid, a, 1.05f), 0.024f * s);
                    }
                    return 0f;

                case DecorType.Ears:
                    for (int side = -1; side <= 1; side += 2)
                    {
                        float a = side * 0.85f;
                        Vector3 dir = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
                        // Cone crowns get their ears lower (band 0.35) than other crowns (band
                        // 0.8).
                        float band = d.Crown == CrownStyle.Cone ? 0.35f : 0.8f;
                        Vector3 p = d.Surface(band, a, 0.85f);
                        Vector3 lean = (up + dir * 0.5f).normalized;
                        // Flattened to 40% depth and turned to face along its angle.
                        GameObject ear = Part(t, Frustum(0.038f * s, 0.003f, 0.08f * s, 10), mat, p,
                            Quaternion.FromToRotation(up, lean) * Quaternion.Euler(0f, a * Mathf.Rad2Deg, 0f), new Vector3(1f, 1f, 0.4f));
                        ear.name = "ear";
                    }
                    return 0.03f;

                case DecorType.Bow:
                {
                    float a = dec.Angle;
                    Vector3 dir = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
                    // The bow pivot faces outward at Angle, on the band middle.
                    Transform bow = Pivot(t, "bow", d.Surface(bandMid, a, 1.06f), Quaternion.LookRotation(dir, up));
                    Part(bow, SphereMesh, mat, new Vector3(0.028f * s, 0f, 0f), Quaternion.Euler(0f, 0f, 25f),
                        new Vector3(0.05f * s, 0.034f * s, 0.015f));
                    Part(bow, SphereMesh, mat, new Vector3(-0.028f * s, 0f, 0f), Quaternion.Euler(0f, 0f, -25f),
                        new Vector3(0.05f * s, 0.034f * s, 0.015f));
                    Ball(bow, mat, Vector3.zero, 0.02f * s);
                    return 0f;
                }

                case DecorType.Buckle:
                {
                    // The buckle always sits at the front (angle 0): a square frame of four bars
                    // with a side of 0.045 * s.
                    Transform buckle = Pivot(t, "buckle", d.Surface(bandMid, 0f, 1.05f), Quaternion.LookRotation(Vector3.forward, up));
                    Material metal = GetMaterial(Color.Lerp(dec.Color, new Color(1f, 0.8f, 0.3f), 0.7f), 0f, 0.85f, 0.95f);
                    float w = 0.045f * s;
                    float th = 0.008f;
                    Part(buckle, CubeMesh, metal, new Vector3(0f, w * 0.5f, 0f), Quaternion.identity, new Vector3(w, th, th));
                    Part(buckle, CubeMesh, metal, new Vector3(0f, -w * 0.5f, 0f), Quaternion.identity, new Vector3(w, th, th));
                    Part(buckle, CubeMesh, metal, new Vector3(w * 0.5f, 0f, 0f), Quaternion.identity, new Vector3(th, w, th));
                    Part(buckle, CubeMesh, metal, new Vector3(-w * 0.5f, 0f, 0f), Quaternion.identity, new Vector3(th, w, th));
                    return 0f;
                }

                case DecorType.Flower:
                {
                    float a = dec.Angle;
                    Vector3 dir = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
                    // Five petals around the centre, with a yellow ball 0.004 forward in the
                    // middle.
                    Transform flower = Pivot(t, "flower", d.Surface(bandMid, a, 1.07f), Quaternion.LookRotation(dir, up));
                    for (int i = 0; i < 5; i++)
                    {
                        float pa = i * Mathf.PI * 2f / 5f;
                        Part(flower, SphereMesh, mat, new Vector3(Mathf.Cos(pa), Mathf.Sin(pa), 0f) * 0.02f * s,
                            Quaternion.identity, new Vector3(0.026f, 0.026f, 0.01f) * s);
                    }
                    Ball(flower, GetMaterial(new Color(1f, 0.85f, 0.2f), 0f, 0.5f), new Vector3(0f, 0f, 0.004f), 0.018f * s);
                    return 0f;
                }

                case DecorType.Halo:
                {
                    // The halo is placed above everything recorded so far, and returns that height
                    // plus 0.09, so later decorations start above it.
                    Transform halo = Pivot(t, "halo", tip + up * (0.07f + topExtra), Quaternion.identity);
                    // The radius is 0.11 times s clamped to 0.9..1.2.
                    Part(halo, Torus(0.11f * Mathf.Clamp(s, 0.9f, 1.2f), 0.011f), glow, Vector3.zero, Quaternion.identity, Vector3.one);
                    halo.gameObject.AddComponent<HatBob>().Amount = 0.012f;
                    halo.gameObject.AddComponent<HatSpin>().Speed = 25f;
                    return topExtra + 0.09f;
                }

                case DecorType.Orbiters:
                {
                    Transform orbit = Pivot(t, "orbit", tip + up * 0.03f, Quaternion.identity);
                    for (int i = 0; i < dec.Count; i++)
                    {
                        float a = i * Mathf.PI * 2f / dec.Count;
                        // Balls on a circle of radius 0.16 * s, with a vertical wave of two cycles
                        // per turn.
                        Ball(orbit, glow, new Vector3(Mathf.Cos(a), 0.15f * Mathf.Sin(a * 2f), Mathf.Sin(a)) * 0.16f * s, 0.024f);
                    }
                    orbit.gameObject.AddComponent<HatSpin>().Speed = 90f;
                    return 0.05f;
                }

                case DecorType.GooglyEyes:
                {
                    // The band is chosen so the eyes sit near height 0.06: (0.06 - Sink) / Height,
                    // with Height floored at 0.05, clamped to 0..1 and then capped at 0.75.
                    // Example: Sink -0.02 and Height 0.2 give 0.4.
                    float band = Mathf.Clamp01((0.06f - d.Sink) / Mathf.Max(0.05f, d.Height));
                    band = Mathf.Min(band, 0.75f);
                    Material white = GetMaterial(Color.white, 0f, 0.9f);
                    for (int side = -1; side <= 1; side += 2)
                    {
                        float a = side * 0.33f;
                        Vector3 dir = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
                        Vector3 p = d.Surface(band, a, 1f);
                        Ball(t, white, p + dir * 0.008f, 0.042f * s);
                        // Each pupil sits 0.017 * s in front of its white and 0.006 lower, and
                        // gets a HatWobble.
                        GameObject pupil = Ball(t, black, p + dir * (0.008f + 0.017f * s) + Vector3.down * 0.006f, 0.018f * s);
                        pupil.AddComponent<HatWobble>();
                    }
                    return 0f;
                }

                case DecorType.Mohawk:
                    for (int i = 0; i < dec.Count; i++)
                    {
                        // u runs from -1 (back) to 1 (front). Count 5 gives -1, -0.5, 0, 0.5 and
                        // 1, and Count 1 gives a single central spike.
                        float u = dec.Count == 1 ? 0f : Mathf.Lerp(-1f, 1f, i / (float)(dec.Count - 1));
                        float a = u < 0f ? Mathf.PI : 0f;
                        Vector3 dir = new Vector3(0f, 0f, Mathf.Cos(a));
                        // The middle spikes sit at the top (band 1) and the end spikes halfway
                        // down. Push 0.6 sinks the bases into the crown.
                        float band = 1f - Mathf.Abs(u) * 0.5f;
                        Vector3 p = d.Surface(band, a, 0.6f);
                        // Spikes are raised by the dome height toward the middle, so they follow a
                        // rounded top.
                        p.y += d.CapHeight * (1f - Mathf.Abs(u));
                        Vector3 lean = (dir * Mathf.Abs(u) + up).normalized;
                        // End spikes lean toward their own end and are up to 35% shorter.
                        Cone(t, mat, p, lean, 0.018f, 0f, 0.075f * s * (1f - Mathf.Abs(u) * 0.35f));
                    }
                    return 0.06f * s;

                case DecorType.Ribbons:
                {
                    // The knot sits at the back of the band middle. Two flat strips hang 0.15 * s
                    // down and 0.06 toward -z, splayed 0.03 to each side.
                    Vector3 knot = d.Surface(bandMid, Mathf.PI, 1.03f);
                    for (int side = -1; side <= 1; side += 2)
                    {
                        Vector3 end = knot + new Vector3(side * 0.03f, -0.15f * s, -0.06f);
                        Vector3 span = end - knot;
                        Part(t, CubeMesh, mat, (knot + end) * 0.5f, Quaternion.FromToRotation(up, span),
                            new Vector3(0.025f, span.magnitude, 0.004f));
                    }
                    return 0f;
                }

                default:
                    // Any other type is built as an anime decoration.
                    return BuildAnimeDecor(t, hat, dec, topExtra);
            }
        }

        // small point light on the hat, copied from a source light
        public static void AddLantern(GameObject hatRoot, Light source, Hat hat, float range)
        {
            // Does nothing without a source light or with a range of 0 or less.
            if (source == null || range <= 0f) return;
            try
            {
                // Same copy-and-strip approach as CloneLight, placed under the hat root 0.15 above
                // it.
                GameObject go = UnityEngine.Object.Instantiate(source.gameObject, hatRoot.transform, false);
                foreach (Transform child in go.transform)
                    UnityEngine.Object.Destroy(child.gameObject);
                go.name = "HatHunt_Lantern";
                go.transform.localPosition = new Vector3(0f, 0.15f, 0f);
                go.transform.localRotation = Quaternion.identity;
                go.SetActive(true);
                Light l = go.GetComponent<Light>();
                l.enabled = true;
                l.type = LightType.Point;
                l.shadows = LightShadows.None;
                // The light colour is the hat's accent pulled 35% toward white.
                l.color = Color.Lerp(hat.Accent, Color.white, 0.35f);
                l.range = range;
                var hd = go.GetComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalLightData>();
                if (hd != null)
                {
                    hd.SetRange(range);
                    // Intensity grows with range as 120 + 25 * range lumens, e.g. 220 at range 4.
                    // Without HDRP light data, a plain intensity of 1.5 is used instead.
                    hd.SetIntensity(120f + 25f * range, UnityEngine.Rendering.HighDefinition.LightUnit.Lumen);
                    hd.affectsVolumetric = false;
                }
                else
                    l.intensity = 1.5f;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Lantern failed: " + e.Message);
            }
        }

        static Color Shade(Color c, float k)
        {
            // Scales RGB by k and forces alpha to 1. A k above 1 brightens, and the later
            // conversion to Color32 clamps the result.
            return new Color(c.r * k, c.g * k, c.b * k, 1f);
        }

        // cached 64px sprite of the hat
        public static Sprite Icon(Hat hat)
        {
            // Cached by the hat key's hash code. The texture has no mipmaps and is clamped at its
            // edges.
            int key = hat.Key.GetHashCode();
            if (iconCache.TryGetValue(key, out Sprite sprite) && sprite != null) return sprite;
            Color32[] px = PaintIcon(hat);
            Texture2D tex = new Texture2D(Painter.N, Painter.N, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
            };
            tex.SetPixels32(px);
            tex.Apply();
            // The sprite covers the full 64x64 rect, with a centred pivot and 100 pixels per unit.
            sprite = Sprite.Create(tex, new Rect(0f, 0f, Painter.N, Painter.N), new Vector2(0.5f, 0.5f), 100f);
            iconCache[key] = sprite;
            return sprite;
        }

        static Vector3 RotZ(Vector3 v, float deg)
        {
            // Rotates counter-clockwise in the x-y plane by deg degrees and keeps z. Example: up
            // rotated by 90 degrees becomes (-1, 0, 0).
            float a = deg * Mathf.Deg2Rad;
            float c = Mathf.Cos(a), s = Mathf.Sin(a);
            return new Vector3(v.x * c - v.y * s, v.x * s + v.y * c, v.z);
        }

        static Vector3 NLerp(Vector3 a, Vector3 b, float t)
        {
            // Normalized linear blend between two directions; the icon uses it to bend horns.
            return Vector3.Lerp(a, b, t).normalized;
        }

        // front view of the hat painted into a 64x64 pixel buffer, with a rarity dot
        public static Color32[] PaintIcon(Hat hat)
        {
            // Paints back to front, later strokes overwriting earlier pixels: back brim, ribbons,
            // wig or anime base, crown rows, Kasa collar, front brim, decorations, and finally the
            // rarity dot.
            HatDesign d = hat.Design;
            Painter p = new Painter();

            // fit the whole hat, its decorations and hair into the frame
            float crownW = 0f;
            // Widest crown half-width over 21 samples, including the lobe bulge and the sideways
            // bend.
            for (int i = 0; i <= 20; i++)
            {
                float u = i / 20f;
                crownW = Mathf.Max(crownW, d.ProfileR(u) * d.SquashX * (1f + d.LobeAmt) + Mathf.Abs(d.BendOffset(u).x));
            }
            float brimW = d.Brim != BrimStyle.None ? d.ProfileR(0f) + d.BrimWidth : 0f;
            bool horns = d.HasDecor(DecorType.Horns);
            bool orbiters = d.HasDecor(DecorType.Orbiters);
            // The half-width also leaves room for horns, orbiters and, below, some wigs.
            float halfW = Mathf.Max(crownW, brimW, horns ? crownW + 0.1f : 0f, orbiters ? 0.18f : 0f);
            float top = d.Sink + d.Height + d.CapHeight;
            float extra = 0f;
            // extra is the height that decorations add above the top; a halo stacks on top of the
            // rest.
            foreach (Decor dec in d.Decors)
            {
                if (dec.IsTop) extra = Mathf.Max(extra, 0.13f * dec.Size);
                if (dec.Type == DecorType.Halo) extra += 0.1f;
                if (dec.Type == DecorType.Spikes || dec.Type == DecorType.Mohawk || dec.Type == DecorType.Ears)
                    extra = Mathf.Max(extra, 0.07f);
                if (dec.Type == DecorType.BunnyEars) extra = Mathf.Max(extra, 0.22f * dec.Size);
                if (dec.Type == DecorType.Ahoge || dec.Type == DecorType.Hearts || dec.Type == DecorType.OniHorns)
                    extra = Mathf.Max(extra, 0.11f * dec.Size);
                if (dec.Type == DecorType.Tiara || dec.Type == DecorType.BigBow) extra = Mathf.Max(extra, 0.06f);
                if (dec.Type == DecorType.Crest) extra = Mathf.Max(extra, 0.06f * dec.Size);
            }
            // The bottom leaves 0.05 below the opening, and more for hair that hangs down.
            float bottom = d.Sink - 0.05f;
            if (d.Wig != WigStyle.None)
            {
                float len = d.HairLength;
                switch (d.Wig)
                {
                    case WigStyle.Bob:
                    case WigStyle.Mullet:
                        bottom = Mathf.Min(bottom, d.Sink - 0.25f * len);
                        break;
                    case WigStyle.Long:
                    case WigStyle.TwinTails:
                    case WigStyle.Ponytail:
                    case WigStyle.Braids:
                    case WigStyle.Drills:
                        bottom = Mathf.Min(bottom, d.Sink - 0.34f * len - 0.04f);
                        break;
                    case WigStyle.Afro:
                        extra = Mathf.Max(extra, 0.13f);
                        halfW = Mathf.Max(halfW, 0.22f);
                        break;
                    case WigStyle.Pompadour:
                    case WigStyle.Buns:
                        extra = Mathf.Max(extra, 0.07f);
                        break;
                    case WigStyle.Spiky:
                        extra = Mathf.Max(extra, 0.12f);
                        halfW = Mathf.Max(halfW, 0.24f);
                        break;
                }
                if (d.Wig == WigStyle.TwinTails || d.Wig == WigStyle.Ponytail) halfW = Mathf.Max(halfW, 0.26f);
            }
            float tall = top + extra - bottom;
            // Fits the larger of the width (plus a 0.02 margin) and the height into 54 of the 64
            // pixels. Example: half-width 0.2 and height 0.35 give 54 / 0.42 ≈ 128.6 pixels per
            // unit.
            p.Scale = 54f / Mathf.Max(halfW * 2f + 0.02f, tall);
            p.CenterX = 32f;
            // Bottom is lowered by 30% of the unused vertical space, which lifts the picture off
            // the lower edge. In the example above 0.07 is unused, so Bottom drops by 0.021.
            p.Bottom = bottom - Mathf.Max(0f, (54f / p.Scale - tall) * 0.3f);

            // The front brim is shaded to 75%; the back brim below uses 55%.
            Color brimCol = Shade(d.Primary, 0.75f);
            float brimY = d.Sink + 0.004f;
            // back of the brim, behind the crown
            if (d.Brim != BrimStyle.None && d.Brim != BrimStyle.Visor)
            {
                // Upturned and tricorn brims lift by 1.4 curl, and drooping ones drop by one curl.
                // The back ellipse moves by half that lift and grows by half its size.
                float lift = d.Brim == BrimStyle.Upturned || d.Brim == BrimStyle.Tricorn ? d.BrimCurl * 1.4f
                    : d.Brim == BrimStyle.Drooping ? -d.BrimCurl : 0f;
                p.Ellipse(0f, brimY + lift * 0.5f, brimW, 0.018f + Mathf.Abs(lift) * 0.5f, Shade(d.Primary, 0.55f));
            }
            // ribbons hang behind the crown
            foreach (Decor dec in d.Decors)
            {
                if (dec.Type != DecorType.Ribbons) continue;
                float band = d.BandPos + d.BandHeight * 0.5f;
                for (int side = -1; side <= 1; side += 2)
                {
                    // Ribbon knots at ±0.6π around the crown, each drawn as a short line down and
                    // outward.
                    Vector3 knot = d.Surface(band, side * Mathf.PI * 0.6f, 0.9f);
                    p.Line(knot, knot + new Vector3(side * 0.06f, -0.09f * dec.Size, 0f), 0.009f, Shade(dec.Color, 0.8f));
                }
            }
            // Kasa is left out here and painted after the crown.
            if (d.Wig != WigStyle.None) PaintWig(p, d);
            else if (d.Anime != AnimeBase.None && d.Anime != AnimeBase.Kasa) PaintAnimeBase(p, d);

            // crown, row by row, with simple round shading
            int y0 = p.Y(d.Sink);
            int y1 = p.Y(top);
            // Head-anchored designs paint no crown rows.
            if (d.HeadAnchored) y1 = y0 - 1;
            for (int py = y0; py <= y1; py++)
            {
                // World height of pixel row py, the inverse of Painter.Y.
                float wy = p.Bottom + (py - 4f) / p.Scale;
                float u = (wy - d.Sink) / Mathf.Max(0.001f, d.Height);
                float r, cx;
                if (u <= 1f)
                {
                    // Inside the crown body: the radius comes from the profile, and the centre is
                    // shifted by the bend, with its z part added into x at 35%.
                    u = Mathf.Clamp01(u);
                    r = d.ProfileR(u) * d.SquashX;
                    cx = d.BendOffset(u).x + d.BendOffset(u).z * 0.35f;
                }
                else
                {
                    // Above the body, the dome is drawn as a quarter ellipse of height CapHeight.
                    // Rows stop when there is no dome or past its top, and u continues from 1 up
                    // to 1.3 for the pattern.
                    float cap = d.CapHeight;
                    if (cap <= 0f) break;
                    float k = (wy - (d.Sink + d.Height)) / cap;
                    if (k > 1f) break;
                    r = d.ProfileR(1f) * d.SquashX * Mathf.Sqrt(Mathf.Max(0f, 1f - k * k));
                    cx = d.BendOffset(1f).x + d.BendOffset(1f).z * 0.35f;
                    u = 1f + k * 0.3f;
                }
                // Rows inside the band take the secondary colour. A double band shows the pattern
                // again across its middle 40%.
                bool inBand = d.Band != BandStyle.None && u >= d.BandPos && u <= d.BandPos + d.BandHeight;
                if (inBand && d.Band == BandStyle.Double)
                {
                    float bu = (u - d.BandPos) / d.BandHeight;
                    inBand = bu < 0.3f || bu > 0.7f;
                }
                int x0 = p.X(cx - r), x1 = p.X(cx + r);
                for (int px = x0; px <= x1; px++)
                {
                    float wx = (px - p.CenterX) / p.Scale - cx;
                    float sx = Mathf.Clamp(wx / Mathf.Max(r, 0.001f), -1f, 1f);
                    // Maps the visible front half onto pattern u 0 to 0.5: sx -1 gives 0, 0 gives
                    // 0.25, and 1 gives 0.5.
                    float around = 0.25f + Mathf.Asin(sx) / (Mathf.PI * 2f);
                    Color col = inBand ? d.Secondary : d.PatternAt(around, u);
                    // Round shading runs from 0.62 at the edges to 1 in the middle. Glossy and
                    // metallic finishes add a highlight of up to 0.25 that peaks at sx = -0.4 and
                    // is gone 0.25 either side of it. Example: sx -0.4 gives about 0.97 + 0.25 =
                    // 1.22.
                    float light = 0.62f + 0.38f * Mathf.Sqrt(1f - sx * sx) +
                        (d.Finish == Finish.Glossy || d.Finish == Finish.Metallic ? 0.25f * Mathf.Max(0f, 1f - Mathf.Abs(sx + 0.4f) * 4f) : 0f);
                    p.Set(px, py, Shade(col, light));
                }
            }
            // Kasa's collar is drawn over the crown.
            if (d.Anime == AnimeBase.Kasa) PaintAnimeBase(p, d);

            // front of the brim
            if (d.Brim != BrimStyle.None)
            {
                switch (d.Brim)
                {
                    case BrimStyle.Upturned:
                    case BrimStyle.Tricorn:
                        // The front brim uses only the lower half of each ellipse, so the crown
                        // above stays visible. Upturned and tricorn brims add a rising spike at
                        // each end.
                        p.Ellipse(0f, brimY, brimW, 0.014f, brimCol, true);
                        p.Spike(new Vector3(-brimW * 0.85f, brimY, 0f), new Vector3(-0.3f, 1f, 0f), d.BrimCurl * 1.6f + 0.02f, 0.018f, brimCol);
                        p.Spike(new Vector3(brimW * 0.85f, brimY, 0f), new Vector3(0.3f, 1f, 0f), d.BrimCurl * 1.6f + 0.02f, 0.018f, brimCol);
                        break;
                    case BrimStyle.Drooping:
                        p.Ellipse(0f, brimY - d.BrimCurl * 0.5f, brimW, 0.012f + d.BrimCurl * 0.5f, brimCol, true);
                        break;
                    case BrimStyle.Visor:
                        // Visor: a lower half-ellipse as wide as the opening, deeper for wider
                        // brims.
                        p.Ellipse(0f, brimY - 0.006f, d.ProfileR(0f) * 0.95f, d.BrimWidth * 0.45f, brimCol, true);
                        break;
                    default:
                        p.Ellipse(0f, brimY, brimW, 0.014f + (d.Brim == BrimStyle.Rolled ? 0.008f : 0f), brimCol, true);
                        break;
                }
            }

            // decorations
            Vector3 tip = d.TopPoint;
            // The top point is shifted by the same 35% z-to-x offset as the crown rows, so
            // decorations line up with the painted crown.
            tip.x += d.BendOffset(1f).z * 0.35f;
            Vector3 up = Vector3.up;
            float bandMid = d.BandPos + d.BandHeight * 0.5f;
            // Height of the last top decoration, read by the halo. It is overwritten, not kept as
            // a maximum.
            float topExtra = 0f;
            foreach (Decor dec in d.Decors)
            {
                float s = dec.Size;
                Color c = dec.Color;
                switch (dec.Type)
                {
                    case DecorType.Pompom:
                        p.Circle(tip + up * 0.02f * s, 0.032f * s, c);
                        topExtra = 0.06f;
                        break;
                    case DecorType.Antenna:
                        p.Line(tip, tip + up * 0.11f * s, 0.004f, new Color(0.7f, 0.7f, 0.75f));
                        p.Circle(tip + up * 0.115f * s, 0.016f * s, Color.Lerp(c, Color.white, 0.4f));
                        topExtra = 0.13f;
                        break;
                    case DecorType.Propeller:
                        p.Line(tip, tip + up * 0.05f, 0.005f, Color.gray);
                        p.Line(tip + up * 0.05f + Vector3.left * 0.11f * s, tip + up * 0.05f + Vector3.right * 0.11f * s, 0.008f, c);
                        topExtra = 0.06f;
                        break;
                    case DecorType.Star:
                        for (int i = 0; i < 5; i++)
                            p.Spike(tip + up * 0.05f * s, RotZ(up, i * 72f), 0.045f * s, 0.012f * s, c);
                        topExtra = 0.1f;
                        break;
                    case DecorType.Flame:
                        p.Spike(tip, up, 0.11f * s, 0.03f * s, c);
                        p.Spike(tip + up * 0.005f, up, 0.065f * s, 0.017f * s, new Color(1f, 0.95f, 0.5f));
                        topExtra = 0.12f;
                        break;
                    case DecorType.Tassel:
                    {
                        Vector3 end = tip + new Vector3(0.09f * s, -0.07f * s, 0f);
                        p.Line(tip, end, 0.003f, c);
                        p.Spike(end + Vector3.down * 0.04f, up, 0.04f, 0.015f, c);
                        break;
                    }
                    case DecorType.Feathers:
                    {
                        // All feathers go on one side, chosen by the sign of sin(Angle), and fan
                        // wider with the index.
                        float side = Mathf.Sin(dec.Angle) < 0f ? -1f : 1f;
                        for (int i = 0; i < dec.Count; i++)
                        {
                            Vector3 root = d.Surface(Mathf.Min(0.9f, bandMid + 0.05f), side * Mathf.PI * 0.5f, 1.02f);
                            Vector3 dir = new Vector3(side * (0.4f + i * 0.15f), 1f, 0f);
                            p.Spike(root, dir, 0.17f * s, 0.022f, i % 2 != 0 ? Color.Lerp(c, Color.white, 0.4f) : c);
                        }
                        break;
                    }
                    case DecorType.Horns:
                        for (int side = -1; side <= 1; side += 2)
                        {
                            Vector3 at = d.Surface(0.35f, side * Mathf.PI * 0.5f, 0.95f);
                            float w = 0.03f * s;
                            Vector3 outward = new Vector3(side, 0f, 0f);
                            for (int seg = 0; seg < 5; seg++)
                            {
                                // Five tapered strokes bending from outward toward up, each 72% as
                                // wide as the last.
                                Vector3 dir = NLerp(outward, up, seg / 4f * 0.85f);
                                p.Spike(at, dir, 0.045f * s, w, c);
                                at += dir * 0.04f * s;
                                w *= 0.72f;
                            }
                        }
                        break;
                    case DecorType.Spikes:
                    {
                        bool flatTop = d.ProfileR(1f) > 0.045f && d.CapHeight <= 0f;
                        for (int i = 0; i < dec.Count; i++)
                        {
                            float a = dec.Angle + i * Mathf.PI * 2f / dec.Count;
                            // Spikes on the back (cos below -0.2) are hidden in the front view.
                            if (Mathf.Cos(a) < -0.2f) continue;
                            Vector3 at = d.Surface(flatTop ? 1f : 0.5f, a, 0.96f);
                            Vector3 side = new Vector3(Mathf.Sin(a), 0f, 0f);
                            p.Spike(at, flatTop ? up + side * 0.35f : side + up * 0.3f, 0.065f * s, 0.016f * s, Color.Lerp(c, Color.white, 0.2f));
                        }
                        break;
                    }
                    case DecorType.Gems:
                        for (int i = 0; i < dec.Count; i++)
                        {
                            float a = dec.Angle + i * Mathf.PI * 2f / dec.Count;
                            // Only gems facing the front (cos of at least 0.1) are drawn.
                            if (Mathf.Cos(a) < 0.1f) continue;
                            p.Circle(d.Surface(bandMid, a, 1.05f), 0.012f * s, Color.Lerp(c, Color.white, 0.25f));
                        }
                        break;
                    case DecorType.Ears:
                        for (int side = -1; side <= 1; side += 2)
                        {
                            float band = d.Crown == CrownStyle.Cone ? 0.35f : 0.8f;
                            Vector3 at = d.Surface(band, side * 0.85f, 0.85f);
                            p.Spike(at, new Vector3(side * 0.5f, 1f, 0f), 0.08f * s, 0.034f * s, c);
                        }
                        break;
                    case DecorType.Bow:
                    {
                        // The bow goes to ±0.4π by the sign of sin(Angle), so it always sits off
                        // to one side; the flower below does the same at ±0.35π.
                        Vector3 at = d.Surface(bandMid, Mathf.Sin(dec.Angle) < 0f ? -0.4f * Mathf.PI : 0.4f * Mathf.PI, 1.06f);
                        p.Ellipse(at.x - 0.025f * s, at.y, 0.025f * s, 0.017f * s, c);
                        p.Ellipse(at.x + 0.025f * s, at.y, 0.025f * s, 0.017f * s, c);
                        p.Circle(at, 0.01f * s, Shade(c, 0.8f));
                        break;
                    }
                    case DecorType.Buckle:
                    {
                        Vector3 at = d.Surface(bandMid, 0f, 1.05f);
                        Color metal = Color.Lerp(c, new Color(1f, 0.8f, 0.3f), 0.7f);
                        float r = 0.022f * s;
                        p.Line(at + new Vector3(-r, -r, 0f), at + new Vector3(r, -r, 0f), 0.004f, metal);
                        p.Line(at + new Vector3(-r, r, 0f), at + new Vector3(r, r, 0f), 0.004f, metal);
                        p.Line(at + new Vector3(-r, -r, 0f), at + new Vector3(-r, r, 0f), 0.004f, metal);
                        p.Line(at + new Vector3(r, -r, 0f), at + new Vector3(r, r, 0f), 0.004f, metal);
                        break;
                    }
                    case DecorType.Flower:
                    {
                        Vector3 at = d.Surface(bandMid, Mathf.Sin(dec.Angle) < 0f ? -0.35f * Mathf.PI : 0.35f * Mathf.PI, 1.07f);
                        for (int i = 0; i < 5; i++)
                        {
                            float a = i * Mathf.PI * 0.4f;
                            p.Circle(at + new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f) * 0.02f * s, 0.013f * s, c);
                        }
                        p.Circle(at, 0.009f * s, new Color(1f, 0.85f, 0.2f));
                        break;
                    }
                    case DecorType.Halo:
                    {
                        // 60 dots on an ellipse 0.11 * s wide and 0.025 tall, above the top plus
                        // the height of any earlier top decoration.
                        float hy = tip.y + 0.07f + topExtra;
                        float hr = 0.11f * s;
                        for (int i = 0; i < 60; i++)
                        {
                            float a = i / 60f * Mathf.PI * 2f;
                            p.Circle(new Vector3(tip.x + Mathf.Cos(a) * hr, hy + Mathf.Sin(a) * 0.025f, 0f), 0.009f, Color.Lerp(c, Color.white, 0.3f));
                        }
                        break;
                    }
                    case DecorType.Orbiters:
                        for (int i = 0; i < dec.Count; i++)
                        {
                            float a = i * Mathf.PI * 2f / dec.Count + 0.4f;
                            p.Circle(tip + up * 0.03f + new Vector3(Mathf.Cos(a) * 0.16f * s, Mathf.Sin(a) * 0.03f, 0f), 0.013f, Color.Lerp(c, Color.white, 0.4f));
                        }
                        break;
                    case DecorType.GooglyEyes:
                    {
                        // Same band rule as the 3D googly eyes.
                        float band = Mathf.Min(0.75f, Mathf.Clamp01((0.06f - d.Sink) / Mathf.Max(0.05f, d.Height)));
                        for (int side = -1; side <= 1; side += 2)
                        {
                            Vector3 at = d.Surface(band, side * 0.33f, 1f);
                            p.Circle(at, 0.021f * s, Color.white);
                            p.Circle(at + Vector3.down * 0.006f, 0.009f * s, Color.black);
                        }
                        break;
                    }
                    case DecorType.Mohawk:
                        for (int i = 0; i < dec.Count; i++)
                        {
                            float u = dec.Count == 1 ? 0f : Mathf.Lerp(-1f, 1f, i / (float)(dec.Count - 1));
                            // The mohawk is drawn as a small row of spikes spread 0.02 wide, set
                            // lower toward the ends.
                            Vector3 at = tip + new Vector3(u * 0.02f, -Mathf.Abs(u) * 0.03f, 0f);
                            p.Spike(at, up, 0.075f * s * (1f - Mathf.Abs(u) * 0.35f), 0.016f, c);
                        }
                        break;
                    default:
                        // Anime decorations have their own painter.
                        PaintAnimeDecor(p, d, dec);
                        break;
                }
            }

            // rarity dot in the top right corner
            Color rarity = HatGen.RarityColors[(byte)hat.Key.Rarity];
            for (int y = 0; y < Painter.N; y++)
                for (int x = 0; x < Painter.N; x++)
                    if ((x - 58) * (x - 58) + (y - 58) * (y - 58) <= 16)
                        p.Px[y * Painter.N + x] = rarity;
            return p.Px;
        }

        static float VF(string[] t, int i, float def = 0f)
        {
            // Reads token i as an invariant-culture float. A missing or unparsable token gives
            // def. Example: "0.5" reads as 0.5, and "x" gives def.
            return t.Length > i && float.TryParse(t[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : def;
        }

        // unit-size head: jaw narrows the lower sides, chin pushes the lower front out,
        // back fills out the upper back; cached per shape
        public static Mesh HeadMesh(float jaw, float chin, float back)
        {
            // Cached and shared per combination of jaw, chin and back values.
            string key = "head" + jaw + "_" + chin + "_" + back;
            if (meshCache.TryGetValue(key, out Mesh cached) && cached != null) return cached;
            // 25 latitude rows from the top pole to the bottom pole, and 33 columns with the seam
            // repeated.
            const int LAT = 24, LON = 32;
            const int row = LON + 1;
            Vector3[] v = new Vector3[(LAT + 1) * row];
            Vector2[] uv = new Vector2[v.Length];
            for (int i = 0; i <= LAT; i++)
            {
                float th = Mathf.PI * i / LAT;
                for (int j = 0; j <= LON; j++)
                {
                    float ph = Mathf.PI * 2f * j / LON;
                    float x = Mathf.Sin(th) * Mathf.Cos(ph);
                    float y = Mathf.Cos(th);
                    float z = Mathf.Sin(th) * Mathf.Sin(ph);
                    // side weights the lower half and backWeight the upper half; both are 0 at the
                    // equator.
                    float side = Mathf.Max(0f, -y);
                    float backWeight = Mathf.Max(0f, y);
                    // Jaw narrows x toward the bottom. At the bottom pole rx = 1 - jaw; halfway
                    // down (y = -0.5) with jaw 0.3 it is 0.925.
                    float rx = 1f - jaw * side * side;
                    // The z ≤ 0 half grows with back toward the top and narrows by 28% toward the
                    // bottom. The z > 0 half shrinks by up to 6% toward the top and is pushed out
                    // by chin * side³ toward the bottom.
                    float zs = z <= 0f ? z * (1f + back * backWeight - 0.28f * side) : z * (1f - 0.06f * (1f - side)) + chin * side * side * side * z;
                    // Halved so the undeformed head has a diameter of 1. The lower half is also
                    // stretched by up to 4% in y.
                    v[i * row + j] = new Vector3(x * rx * 0.5f, y * (1f + 0.04f * side) * 0.5f, zs * 0.5f);
                    uv[i * row + j] = new Vector2(j / (float)LON, 1f - i / (float)LAT);
                }
            }
            List<int> t = new List<int>();
            for (int i = 0; i < LAT; i++)
                for (int j = 0; j < LON; j++)
                {
                    int a = i * row + j, b = a + 1, c = a + row, d = c + 1;
                    t.Add(a); t.Add(b); t.Add(c);
                    t.Add(b); t.Add(d); t.Add(c);
                }
            // smooth normals: the vertical seam shares one normal between both sides, the
            // pole rows collapse to a single point, everything else is averaged over the
            // triangles it belongs to
            System.Func<int, int> canon = delegate (int k)
            {
                // Maps duplicate vertices to one representative: every top-row vertex to index 0,
                // every bottom-row vertex to the first bottom index, and the seam column LON to
                // column 0 of its row.
                int ii = k / row, jj = k % row;
                if (ii == 0) return 0;
                if (ii == LAT) return LAT * row;
                return jj == LON ? ii * row : k;
            };
            Vector3[] sum = new Vector3[v.Length];
            for (int i = 0; i < t.Count; i += 3)
            {
                // The face normal is left unnormalized, so larger triangles weigh more in the
                // average.
                Vector3 nf = Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]);
                sum[canon(t[i])] += nf;
                sum[canon(t[i + 1])] += nf;
                sum[canon(t[i + 2])] += nf;
            }
            Vector3[] n = new Vector3[v.Length];
            for (int i = 0; i < v.Length; i++)
            {
                Vector3 s = sum[canon(i)];
                // Falls back to the vertex's direction from the centre when the summed normal
                // vanishes.
                n[i] = s.sqrMagnitude > 1e-12f ? s.normalized : v[i].normalized;
            }
            Mesh m = new Mesh { name = "HatHunt_head" };
            m.vertices = v;
            m.normals = n;
            m.uv = uv;
            m.SetTriangles(t, 0);
            m.RecalculateBounds();
            SafeTangents(m);
            meshCache[key] = m;
            sharedMeshes.Add(m);
            return m;
        }

        /// <summary>
        /// VendorMaterial's cache, keyed by the vendor plus the whole material line after the
        /// command word.
        /// </summary>
        static readonly Dictionary<string, Material> vendorMats = new Dictionary<string, Material>();

        /// <summary>
        /// Line format: mat, name, kind, r, g, b, smoothness (default 0.4), emission. Kinds plain
        /// and metal make flat materials, and glow makes an emissive one at the given emission or
        /// 3. Any other kind is parsed case-insensitively as a SurfaceKind, falling back to Canvas.
        /// </summary>
        static Material VendorMaterial(string vendor, string[] t)
        {
            string key = vendor + "/" + string.Join(" ", t, 1, t.Length - 1);
            if (vendorMats.TryGetValue(key, out Material m) && m != null) return m;
            string kind = t[2];
            Color c = new Color(VF(t, 3), VF(t, 4), VF(t, 5));
            float smooth = VF(t, 6, 0.4f), emission = VF(t, 7);
            switch (kind)
            {
                case "plain": m = PlainMaterial("vendor_" + key, c, 0f, smooth, 0f); break;
                case "metal": m = PlainMaterial("vendor_" + key, c, 0f, smooth, 0.95f); break;
                case "glow": m = PlainMaterial("vendor_" + key, c, emission <= 0f ? 3f : emission, 0.5f, 0f); break;
                default:
                    SurfaceKind surf;
                    try { surf = (SurfaceKind)Enum.Parse(typeof(SurfaceKind), kind, true); }
                    catch { surf = SurfaceKind.Canvas; }
                    // For surface kinds, the smoothness token is passed as PropMaterial's wear
                    // argument. PropMaterial also caches the result under its own key.
                    m = PropMaterial("vendor_" + key, surf, c, smooth);
                    break;
            }
            vendorMats[key] = m;
            return m;
        }

        /// <summary>
        /// Scale stays local to the parent pivot. Position and rotation are set in world space
        /// through the root, so a part lands in the same place whichever pivot it hangs from.
        /// </summary>
        static GameObject VPart(Transform root, Transform parent, Mesh mesh, Material mat,
            Vector3 pos, Quaternion rot, Vector3 scale)
        {
            // pos and rot are in the rig root's own space, so map them through the root
            GameObject p = Part(parent, mesh, mat, Vector3.zero, Quaternion.identity, scale);
            p.transform.position = root.TransformPoint(pos);
            p.transform.rotation = root.rotation * rot;
            return p;
        }

        /// <summary>
        /// Builds a vendor figure from the text lines stored for its key, one command per line, and
        /// returns null when there are none. Named pivots are collected in parts, root included,
        /// and handed to VendorRig.Init at the end.
        /// </summary>
        public static VendorRig BuildVendor(VendorId id, Transform parent, Vector3 localPos, Quaternion localRot)
        {
            VendorDef def = Vendors.Get(id);
            if (!VendorModelData.Lines.TryGetValue(def.Key, out string[] lines)) return null;
            Transform root = new GameObject("HatHunt_Vendor_" + def.Key).transform;
            root.SetParent(parent, false);
            root.localPosition = localPos;
            root.localRotation = localRot;

            // Part and material names are looked up in these maps, so a mat or pivot line must
            // come before any line that uses it.
            var parts = new Dictionary<string, Transform> { { "root", root } };
            var mats = new Dictionary<string, Material>();
            // Vendor parts use wear 0.1; the old value is put back after the loop.
            float keep = CurrentWear;
            CurrentWear = 0.1f;     // vendors look nearly new
            foreach (string line in lines)
            {
                // Tokens are split on single spaces, so an empty token from a double space shifts
                // every later index.
                string[] t = line.Split(' ');
                try
                {
                    Transform par = null;
                    Material m = null;
                    // Drawing commands need a known parent in t[1] and, except for hair, a known
                    // material in t[2]. A line missing either is skipped without a log.
                    if (t[0] != "mat" && t[0] != "pivot" && !parts.TryGetValue(t[1], out par)) continue;
                    if (t[0] != "mat" && t[0] != "pivot" && t[0] != "hair" && !mats.TryGetValue(t[2], out m)) continue;
                    switch (t[0])
                    {
                        case "mat":
                            mats[t[1]] = VendorMaterial(def.Key, t);
                            break;
                        case "pivot":
                            // pivot: t[1] is the new name and t[2] its parent, then the position
                            // and Euler angles in root space. A pivot with an unknown parent is
                            // skipped.
                            if (parts.TryGetValue(t[2], out Transform pivotParent))
                            {
                                Transform piv = new GameObject(t[1]).transform;
                                piv.SetParent(pivotParent, false);
                                piv.position = root.TransformPoint(new Vector3(VF(t, 3), VF(t, 4), VF(t, 5)));
                                piv.rotation = root.rotation * Quaternion.Euler(VF(t, 6), VF(t, 7), VF(t, 8));
                                parts[t[1]] = piv;
                            }
                            break;
                        case "ell":
                            // ell and box: position in tokens 3-5, scale in 6-8 and Euler angles
                            // in 9-11, applied to the unit sphere or cube.
                            VPart(root, par, SphereMesh, m, new Vector3(VF(t, 3), VF(t, 4), VF(t, 5)),
                                Quaternion.Euler(VF(t, 9), VF(t, 10), VF(t, 11)), new Vector3(VF(t, 6), VF(t, 7), VF(t, 8)));
                            break;
                        case "box":
                            VPart(root, par, CubeMesh, m, new Vector3(VF(t, 3), VF(t, 4), VF(t, 5)),
                                Quaternion.Euler(VF(t, 9), VF(t, 10), VF(t, 11)), new Vector3(VF(t, 6), VF(t, 7), VF(t, 8)));
                            break;
                        case "head":
                            // head: HeadMesh shape from tokens 9-11 (jaw, chin, back), and
                            // rotation from 12-14.
                            VPart(root, par, HeadMesh(VF(t, 9), VF(t, 10), VF(t, 11)), m, new Vector3(VF(t, 3), VF(t, 4), VF(t, 5)),
                                Quaternion.Euler(VF(t, 12), VF(t, 13), VF(t, 14)), new Vector3(VF(t, 6), VF(t, 7), VF(t, 8)));
                            break;
                        case "cyl":
                            // along local y from the base: bottom radius, top radius, height
                            VPart(root, par, Frustum(VF(t, 6), VF(t, 7), VF(t, 8), 32), m,
                                new Vector3(VF(t, 3), VF(t, 4), VF(t, 5)), Quaternion.Euler(VF(t, 9), VF(t, 10), VF(t, 11)),
                                Vector3.one);
                            break;
                        case "torus":
                            // torus: major and minor radius in tokens 6-7, then rotation from
                            // token 8.
                            VPart(root, par, Torus(VF(t, 6), VF(t, 7), 48, 14), m,
                                new Vector3(VF(t, 3), VF(t, 4), VF(t, 5)), Quaternion.Euler(VF(t, 8), VF(t, 9), VF(t, 10)),
                                Vector3.one);
                            break;
                        case "limb":
                        {
                            Vector3 a = new Vector3(VF(t, 3), VF(t, 4), VF(t, 5));
                            Vector3 b = new Vector3(VF(t, 6), VF(t, 7), VF(t, 8));
                            // limb: a frustum between two points, with radius ra at a and rb at b
                            // (rb defaults to ra), plus a sphere at each end. A limb of zero
                            // length draws nothing.
                            float ra = VF(t, 9), rb = VF(t, 10, ra);
                            float len = (b - a).magnitude;
                            if (len >= 0.0001f)
                            {
                                VPart(root, par, Frustum(ra, rb, 1f, 20), m, a,
                                    Quaternion.FromToRotation(Vector3.up, b - a), new Vector3(1f, len, 1f));
                                VPart(root, par, SphereMesh, m, a, Quaternion.identity, Vector3.one * (ra * 2f));
                                VPart(root, par, SphereMesh, m, b, Quaternion.identity, Vector3.one * (rb * 2f));
                            }
                            break;
                        }
                        case "hair":
                            // hair needs no material, since BuildVendorHair makes its own. It
                            // calls Build, which sets CurrentWear to the wig's wear, so later
                            // lines use that wear until the value is restored below.
                            BuildVendorHair(def, root, par, t);
                            break;
                        case "sweep":
                        case "tube":
                        case "hand":
                        {
                            Vector3 pos;
                            Quaternion rot;
                            // VendorShape builds the mesh and its pose; a null mesh skips the
                            // line.
                            Mesh shape = VendorShape(def.Key, line, t, out pos, out rot);
                            if (shape != null)
                                VPart(root, par, shape, m, pos, rot, Vector3.one);
                            break;
                        }
                    }
                }
                catch (Exception e)
                {
                    // An error in one line is logged, and the rest of the lines are still built.
                    Plugin.Log.LogWarning("HatHunt: vendor " + def.Key + " [" + line + "]: " + e.Message);
                }
            }
            CurrentWear = keep;
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                r.shadowCastingMode = ShadowCastingMode.On;
                r.receiveShadows = true;
            }
            var rig = root.gameObject.AddComponent<VendorRig>();
            rig.Init(parts);
            return rig;
        }

        // a wig generated from the seed, restyled and recoloured to the vendor's hair
        // and set on their head; scales with the head radius
        static void BuildVendorHair(VendorDef def, Transform root, Transform par, string[] t)
        {
            // Tokens: style, r g b, position 6-8, head radius R (default 0.11), bang style, hair
            // length, volume, and seed (default 1). An unknown style name throws, and BuildVendor
            // logs it.
            WigStyle style = (WigStyle)Enum.Parse(typeof(WigStyle), t[2], true);
            Color col = new Color(VF(t, 3), VF(t, 4), VF(t, 5));
            Vector3 pos = new Vector3(VF(t, 6), VF(t, 7), VF(t, 8));
            float R = VF(t, 9, 0.11f);
            float hairLen = VF(t, 11, 1f), volume = VF(t, 12, 1f);
            int bang = (int)VF(t, 10), seed = (int)VF(t, 13, 1f);
            // Generates a wig from the seed, then overrides style, colours, pattern, bangs, length
            // and volume from the line. AssignLooks runs after these overrides.
            HatDesign d = HatDesign.GenerateWig(new System.Random(seed), Rarity.Common);
            d.Wig = style;
            d.Primary = d.Secondary = d.PatternColor = col;
            d.TwoTone = false;
            d.Pattern = Pattern.Solid;
            d.Accent = Color.Lerp(col, Color.black, 0.55f);
            d.BangStyle = bang;
            d.HairLength = hairLen;
            d.Volume = volume;
            // Base radius and height follow volume: volume 1 gives 0.14.
            d.BaseR = 0.14f * volume;
            d.Height = 0.14f * volume;
            d.Decors.Clear();
            HatDesign.AssignLooks(d, seed, Rarity.Common);
            d.Wear = 0.05f;
            d.Anim = HatAnim.None;
            // The serial is -1000 minus the vendor id, so each vendor id has its own serial.
            Hat hat = new Hat { Key = new HatKey(seed, Rarity.Common, -1000 - (byte)def.Id), Design = d,
                Name = def.Name + "'s hair" };
            GameObject go = Build(hat);
            // Uses the same scale and 0.1 * scale lift as HeadPlacement does for head-anchored
            // designs. Example: R 0.11 gives a scale of about 0.887.
            float scale = R / 0.124f;
            go.transform.SetParent(par, false);
            go.transform.position = root.TransformPoint(pos + Vector3.up * (0.1f * scale));
            go.transform.rotation = root.rotation;
            go.transform.localScale = Vector3.one * scale;
        }

        // hair cap over the crown, reaching down to frontT/sideT/backT around the head
        static Mesh HairShell(HatDesign d, float frontT, float sideT, float backT, float push)
        {
            // 36 columns around by 12 rows up. Each column starts at its own band and rises to the
            // top at band 1.
            const int LON = 36, LAT = 12;
            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            var t = new List<int>();
            for (int i = 0; i <= LON; i++)
            {
                float ang = i / (float)LON * Mathf.PI * 2f;
                float cos = Mathf.Cos(ang);
                // The band blends from sideT at the sides to frontT at the front, or to backT at
                // the back, by cos²; at 45 degrees it is halfway.
                float band = cos < 0f ? Mathf.Lerp(sideT, backT, cos * cos) : Mathf.Lerp(sideT, frontT, cos * cos);
                for (int j = 0; j <= LAT; j++)
                {
                    float lat = j / (float)LAT;
                    // Square-root spacing puts rows wide apart near the hairline and close
                    // together near the top. The first row step covers 29% of the span and the
                    // last about 4%.
                    float bt = Mathf.Lerp(band, 1f, Mathf.Sqrt(lat));
                    v.Add(d.Surface(bt, ang, push));
                    // v is 1 at the hairline and 0 at the top.
                    uv.Add(new Vector2(i / (float)LON, 1f - lat));
                }
            }
            int stride = LAT + 1;
            for (int i = 0; i < LON; i++)
                for (int j = 0; j < LAT; j++)
                {
                    int a = i * stride + j, b = a + 1, c = a + stride, dd = c + 1;
                    t.Add(a); t.Add(c); t.Add(b);
                    t.Add(b); t.Add(c); t.Add(dd);
                }
            Mesh m = new Mesh { name = "HatHunt_hairShell" };
            m.SetVertices(v);
            m.SetUVs(0, uv);
            m.SetTriangles(t, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            SafeTangents(m);
            return m;
        }

        // cubic bezier through 4 points, used to bend a strand so it hangs off the
        // hairline instead of popping straight out
        static List<Vector3> Curve(Vector3 a, Vector3 b, Vector3 c, Vector3 e, int steps = 14)
        {
            // Cubic Bézier with Bernstein weights, giving steps + 1 points from a to e. b and c
            // are control points that the curve does not pass through.
            List<Vector3> pts = new List<Vector3>();
            for (int i = 0; i <= steps; i++)
            {
                float u = i / (float)steps;
                float k = 1f - u;
                pts.Add(a * (k * k * k) + b * (3f * k * k * u) + c * (3f * k * u * u) + e * (u * u * u));
            }
            return pts;
        }

        static void BuildWig(Transform t, Hat hat)
        {
            // Builds the wig from parts: a hair shell for every style but the afro, optional
            // bangs, then per-style volumes. With TwoTone, the main hair material gets the painted
            // pattern, solid pieces get a plain primary material and tip pieces the secondary
            // colour. Without TwoTone all three are one material.
            HatDesign d = hat.Design;
            Material m = PartMaterial(hat, "hair", SurfaceKind.Hair, d.Primary, d.TwoTone, 256);
            Material solid = d.TwoTone ? PartMaterial(hat, "hairsolid", SurfaceKind.Hair, d.Primary, false, 128) : m;
            Material tip = d.TwoTone ? PartMaterial(hat, "hairtip", SurfaceKind.Hair, d.Secondary, false, 128) : solid;
            Material trim = GetMaterial(d.Accent, 0f, 0.6f, 0.1f);
            Vector3 crown = new Vector3(0f, d.Sink, 0f);
            float len = d.HairLength;

            Vector3 up = Vector3.up;
            // how far down the shell reaches (front, side, back); each style sets its own
            float frontT = 0.42f, sideT = -0.15f, backT = -0.45f;
            // Bob, Long and Drills reach lower at the sides and back. Pompadour, Spiky and Mullet
            // stay higher at the sides, and Afro raises only the front.
            switch (d.Wig)
            {
                case WigStyle.Bob: sideT = -0.55f; backT = -0.60f; break;
                case WigStyle.Long: case WigStyle.Drills: sideT = -0.6f; backT = -0.8f; break;
                case WigStyle.Afro: frontT = 0.5f; break;
                case WigStyle.Pompadour: case WigStyle.Spiky: case WigStyle.Mullet: sideT = 0.05f; backT = -0.35f; break;
            }

            // every style but the afro starts from the hair shell
            if (d.Wig != WigStyle.Afro)
                Part(t, DoubleSided(HairShell(d, frontT, sideT, backT, 1f)), m, Vector3.zero, Quaternion.identity, Vector3.one);

            // bangs: the shell covers the crown, the front of the head hangs down over it
            if (d.Wig != WigStyle.Afro && d.Wig != WigStyle.Pompadour && d.BangStyle > 0)
            {
                // Bang style 2 uses seven flat lobes, and other styles use six tapered strands,
                // spread from -0.75 to 0.75 rad across the front.
                int n = d.BangStyle == 2 ? 7 : 6;
                for (int i = 0; i < n; i++)
                {
                    float ang = Mathf.Lerp(-0.75f, 0.75f, i / (float)(n - 1));
                    if (d.BangStyle == 3) ang += 0.25f;          // heavy curtain offset to one side
                    Vector3 p = d.Surface(frontT + 0.12f, ang, 1.01f);
                    Vector3 outward = new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang));
                    // Strands hang down and slightly outward; style 3 also swings them toward -x.
                    Vector3 hang = (Vector3.down + outward * 0.35f + (d.BangStyle == 3 ? new Vector3(-0.4f, 0f, 0f) : Vector3.zero)).normalized;
                    if (d.BangStyle == 2)
                        Part(t, SphereMesh, solid, d.Surface(frontT + 0.02f, ang, 1f),
                            Quaternion.LookRotation(outward, up), new Vector3(0.055f, 0.075f, 0.022f));
                    else
                    {
                        // tapered strongly so the free end disappears against the face
                        float h = i % 2 != 0 ? 0.06f : 0.075f;
                        // A frustum of unit height, stretched to h and flattened to 35% depth.
                        Part(t, Frustum(0.03f, 0.002f, 1f, 8), solid, p,
                            Quaternion.FromToRotation(up, hang) * Quaternion.Euler(0f, ang * Mathf.Rad2Deg, 0f),
                            new Vector3(1f, h, 0.35f));
                    }
                }
            }

            switch (d.Wig)
            {
                // Bob adds a double-sided lower band from -0.6 to -0.45, pushed 6% out and made in
                // the tip material.
                case WigStyle.Bob:
                    // a lower layer in the tip colour
                    Part(t, DoubleSided(Lathe(d, -0.6f, -0.45f, 1.06f, 3, false)), tip, Vector3.zero, Quaternion.identity,
                        new Vector3(1f, 1f, 1f));
                    break;
                case WigStyle.Long:
                    // flat curtain of hair down the back
                    Part(t, Sphere, m, crown + new Vector3(0f, -0.13f * len, -0.085f),
                        Quaternion.Euler(8f, 0f, 0f), new Vector3(0.27f, 0.36f * len, 0.08f));
                    // nine curled strands fanned around the back
                    for (int i = 0; i < 9; i++)
                    {
                        // Nine strands spread 1.5 rad either side of the back, each hanging from
                        // the hairline along a curve. Their lengths vary by 0.02 in a cycle of
                        // three, and odd strands use the tip material.
                        float ang = Mathf.PI + Mathf.Lerp(-1.5f, 1.5f, i / 8f);
                        Vector3 hairline = d.Surface(-0.2f, ang, 0.98f);
                        Vector3 outward = new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang));
                        Vector3 end = hairline + Vector3.down * (0.2f * len + 0.02f * (i % 3)) + outward * 0.02f;
                        Part(t, Tube(Curve(hairline, hairline + outward * 0.03f,
                            end + outward * 0.02f + up * 0.05f, end, 14), 0.022f, 0.006f, 8),
                            i % 2 != 0 ? tip : m, Vector3.zero, Quaternion.identity, Vector3.one);
                    }
                    break;
                case WigStyle.TwinTails:
                    for (int side = -1; side <= 1; side += 2)
                    {
                        // Tails at ±2 rad, at band 0.45, curving outward and dropping 0.3 * len,
                        // with a ring tie at each root.
                        Vector3 t0 = d.Surface(0.45f, side * 2f, 1f);
                        Vector3 outDir = new Vector3(side, 0f, -0.3f).normalized;
                        Vector3 end = t0 + outDir * 0.09f + Vector3.down * 0.3f * len;
                        Part(t, Tube(Curve(t0, t0 + outDir * 0.12f + up * 0.06f,
                            end + outDir * 0.06f + up * 0.1f, end, 14), 0.04f, 0.008f, 10), m, Vector3.zero, Quaternion.identity, Vector3.one);
                        Part(t, Torus(0.03f, 0.01f), trim, t0 + outDir * 0.012f, Quaternion.FromToRotation(up, outDir), Vector3.one);
                    }
                    break;
                case WigStyle.Ponytail:
                {
                    // The ponytail leaves the back of the head, curves out and down, and has a
                    // ring tie at its root.
                    Vector3 t0 = d.Surface(0.45f, Mathf.PI, 1f);
                    Vector3 end = t0 + new Vector3(0f, -0.3f * len, -0.08f);
                    Part(t, Tube(Curve(t0, t0 + new Vector3(0f, 0.05f, -0.12f),
                        end + new Vector3(0f, 0.12f, -0.06f), end, 14), 0.045f, 0.008f, 10), m, Vector3.zero, Quaternion.identity, Vector3.one);
                    Part(t, Torus(0.035f, 0.011f), trim, t0 + new Vector3(0f, 0f, -0.012f), Quaternion.Euler(90f, 0f, 0f), Vector3.one);
                    break;
                }
                case WigStyle.Afro:
                    // one big round volume over the crown, pushed back a little
                    Vector3 bc = crown + new Vector3(0f, 0.08f, -0.05f);
                    // The sphere's scale is a diameter, so the volume's radii are half of rad.
                    // Puffs placed rad * 0.5 along a direction therefore sit on its surface.
                    Vector3 rad = new Vector3(0.42f, 0.36f, 0.38f) * d.Volume;
                    Part(t, Sphere, solid, bc, Quaternion.identity, rad);
                    // small puffs scattered over its surface
                    System.Random ar = new System.Random(hat.Key.Seed);
                    for (int i = 0; i < 26; i++)
                    {
                        float a = (float)ar.NextDouble() * Mathf.PI * 2f;
                        // Latitude from -0.3 to 1.1 rad above the horizontal.
                        float lat = (float)ar.NextDouble() * 1.4f - 0.3f;    // mostly upward, some lower
                        Vector3 outward = new Vector3(Mathf.Cos(lat) * Mathf.Sin(a), Mathf.Sin(lat),
                            Mathf.Cos(lat) * Mathf.Cos(a));
                        // Of the 26 tries, directions low on the front are skipped, so fewer than
                        // 26 puffs may be placed.
                        if (outward.z > 0.55f && outward.y < 0.1f) continue;  // none over the face
                        Vector3 tipPos = bc + Vector3.Scale(outward, rad * 0.5f);
                        Part(t, Sphere, i % 4 != 0 ? solid : tip, tipPos, Quaternion.identity,
                            Vector3.one * (0.09f + 0.03f * (float)ar.NextDouble()));
                    }
                    break;
                case WigStyle.Pompadour:
                    // one tall flat dome, slightly pulled forward and with a lifted front edge
                    Part(t, Sphere, m, crown + new Vector3(0f, 0.135f, 0.06f), Quaternion.Euler(-25f, 0f, 0f),
                        new Vector3(0.21f, 0.13f, 0.19f) * d.Volume);
                    Part(t, Sphere, tip, crown + new Vector3(0f, 0.15f, 0.13f), Quaternion.Euler(-35f, 0f, 0f),
                        new Vector3(0.17f, 0.09f, 0.1f) * d.Volume);
                    break;
                case WigStyle.Spiky:
                    // Seed xor 77 gives a different random sequence from the afro's for the same
                    // key.
                    System.Random sr = new System.Random(hat.Key.Seed ^ 77);
                    for (int i = 0; i < 16; i++)
                    {
                        float band = 0.25f + 0.75f * (float)sr.NextDouble();
                        float a = (float)sr.NextDouble() * Mathf.PI * 2f;
                        // Low spikes aimed at the front are turned 0.6π away.
                        if (Mathf.Cos(a) > 0.6f && band < 0.6f) a += Mathf.PI * 0.6f;       // no low spikes over the face
                        Vector3 outward = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
                        Vector3 where = d.Surface(band, a, 0.95f);
                        // spikes higher up point more upward
                        Vector3 spikeDir = (up * (0.6f + band) + outward * 0.8f + Vector3.back * 0.3f).normalized;
                        Cone(t, i % 3 != 0 ? solid : tip, where, spikeDir, 0.035f, 0f, (0.09f + 0.06f * (float)sr.NextDouble()) * len);
                    }
                    break;
                case WigStyle.Buns:
                    for (int side = -1; side <= 1; side += 2)
                    {
                        // Buns 0.95 rad either side, high on the crown, pushed out along their
                        // direction from the crown point, each with a ring tie.
                        Vector3 bun = d.Surface(0.8f, side * 0.95f, 1f);
                        Vector3 outward = (bun - crown).normalized;
                        Part(t, Sphere, solid, bun + outward * 0.03f, Quaternion.identity, Vector3.one * 0.10f * d.Volume);
                        Part(t, Torus(0.038f, 0.008f), trim, bun + outward * 0.005f, Quaternion.FromToRotation(up, outward), Vector3.one);
                    }
                    break;
                case WigStyle.Mullet:
                    // longer hair hanging at the nape
                    Part(t, Sphere, m, crown + new Vector3(0f, -0.11f * len, -0.1f), Quaternion.Euler(10f, 0f, 0f),
                        new Vector3(0.22f, 0.25f * len, 0.08f));
                    break;
                case WigStyle.Braids:
                    for (int side = -1; side <= 1; side += 2)
                    {
                        Vector3 root = d.Surface(-0.15f, side * 1.45f, 1f);
                        // The segment count scales with length: len 1.2 gives round(8.4) = 8. The
                        // last segment uses the tip material, and a ring ties off below it.
                        int n = Mathf.RoundToInt(7 * len);
                        for (int i = 0; i < n; i++)
                        {
                            // Segments zigzag ±0.008 sideways, step 0.038 down and 0.01 toward +z,
                            // and shrink 3% each.
                            Vector3 p = root + new Vector3(side * 0.008f * (i % 2 != 0 ? -1 : 1), -i * 0.038f, 0.01f * i);
                            Part(t, Sphere, i != n - 1 ? solid : tip, p, Quaternion.identity,
                                new Vector3(0.045f, 0.05f, 0.04f) * (1f - i * 0.03f));
                        }
                        Part(t, Torus(0.016f, 0.006f), trim, root + new Vector3(0f, -n * 0.038f + 0.02f, 0.01f * n), Quaternion.identity, Vector3.one);
                    }
                    break;
                case WigStyle.Drills:
                    for (int side = -1; side <= 1; side += 2)
                    {
                        // Each drill starts low on the side at ±1.75 rad, nudged 0.02 further out
                        // in x.
                        Vector3 c0 = d.Surface(-0.25f, side * 1.75f, 1.02f) + new Vector3(side * 0.02f, 0f, 0f);
                        List<Vector3> curl = new List<Vector3>();
                        for (int i = 0; i <= 40; i++)
                        {
                            float u = i / 40f;
                            // A helix of 3.5 turns over 41 points, its radius narrowing from 0.035
                            // to 0.012 while it drops 0.24 * len.
                            float ang = u * Mathf.PI * 2f * 3.5f;
                            float rr = Mathf.Lerp(0.035f, 0.012f, u);
                            curl.Add(c0 + new Vector3(Mathf.Cos(ang) * rr, -u * 0.24f * len, Mathf.Sin(ang) * rr));
                        }
                        Part(t, Tube(curl, 0.02f, 0.006f, 8), m, Vector3.zero, Quaternion.identity, Vector3.one);
                    }
                    break;
            }
        }

        // draws the wig into the hat icon
        static void PaintWig(Painter p, HatDesign d)
        {
            // Front-view wig. Hair that hangs behind the head is drawn first, then a head shadow
            // and the hair cap, then per-style volume and bangs on top.
            Color main = d.Primary, alt = d.TwoTone ? d.Secondary : d.Primary;
            Vector3 crown = new Vector3(0f, d.Sink, 0f);
            float R = d.BaseR, len = d.HairLength;
            Color shadow = new Color(0.22f, 0.21f, 0.25f, 0.6f);
            switch (d.Wig)
            {
                case WigStyle.Bob:
                    p.Ellipse(0f, crown.y - 0.03f, R * 1.06f, R * 0.9f, alt);
                    break;
                case WigStyle.Long:
                    p.Ellipse(0f, crown.y - 0.13f * len, 0.15f, 0.2f * len, alt);
                    break;
                case WigStyle.Mullet:
                    p.Ellipse(0f, crown.y - 0.11f * len, 0.11f, 0.13f * len, alt);
                    break;
            }
            // head shadow
            if (d.Wig != WigStyle.Afro) p.Circle(crown, 0.122f, shadow);
            // hair cap, shading from main to alt going down
            if (d.Wig == WigStyle.Afro)
            {
                p.Ellipse(0f, crown.y + 0.08f, 0.21f * d.Volume, 0.18f * d.Volume, main);
                p.Circle(crown + new Vector3(0f, -0.03f, 0f), 0.08f, shadow);   // face opening
            }
            else
            {
                // Below front (30% of R above the crown point), the middle of each row is cut out
                // by up to 0.085 each side, which leaves the face open.
                float front = crown.y + R * 0.3f;
                for (int py = p.Y(crown.y - R * 0.6f); py <= p.Y(crown.y + R); py++)
                {
                    float wy = p.Bottom + (py - 4f) / p.Scale;
                    float dy = wy - crown.y;
                    if (Mathf.Abs(dy) > R) continue;
                    float half = Mathf.Sqrt(R * R - dy * dy);
                    bool fullWidth = wy >= front;
                    float cut = fullWidth ? 0f : Mathf.Min(half, 0.085f);
                    // The colour shades from main at the top toward alt, reaching alt 1.6 R below
                    // the top. Example: R 0.14 at the crown point's height gives 0.625.
                    float h = Mathf.Clamp01((crown.y + R - wy) / (R * 1.6f));
                    Color c = Color.Lerp(main, alt, h);
                    for (int px = p.X(-half); px <= p.X(half); px++)
                    {
                        float wx = (px - p.CenterX) / p.Scale;
                        if (Mathf.Abs(wx) < cut) continue;
                        // these styles leave the lower part of the cap bare
                        if (wy < crown.y - R * 0.15f && (d.Wig == WigStyle.Pompadour || d.Wig == WigStyle.Spiky || d.Wig == WigStyle.Mullet)) continue;
                        p.Set(px, py, c);
                    }
                }
            }
            // style-specific volume
            switch (d.Wig)
            {
                case WigStyle.TwinTails:
                    for (int side = -1; side <= 1; side += 2)
                    {
                        Vector3 root = crown + new Vector3(side * 0.11f, 0.07f, 0f);
                        // Each tail is two strokes, first out from the root and then down by 0.3 *
                        // len, with a tie dot at the root.
                        p.Line(root, root + new Vector3(side * 0.1f, -0.06f, 0f), 0.035f, main);
                        p.Line(root + new Vector3(side * 0.1f, -0.06f, 0f), root + new Vector3(side * 0.12f, -0.3f * len, 0f), 0.025f, alt);
                        p.Circle(root + new Vector3(side * 0.02f, 0f, 0f), 0.014f, d.Accent);
                    }
                    break;
                case WigStyle.Ponytail:
                    p.Line(crown + new Vector3(0.1f, 0.05f, 0f), crown + new Vector3(0.16f, -0.22f * len, 0f), 0.028f, alt);
                    break;
                case WigStyle.Pompadour:
                    // one tall dome rather than a band of humps
                    p.Ellipse(0f, crown.y + 0.14f, 0.11f * d.Volume, 0.07f * d.Volume, main);
                    p.Ellipse(0f, crown.y + 0.16f, 0.08f * d.Volume, 0.045f * d.Volume, alt);
                    break;
                case WigStyle.Spiky:
                    // Nine spikes fanned over ±1.3 rad around the top of the cap, every third in
                    // the alt colour.
                    for (int i = 0; i < 9; i++)
                    {
                        float ang = Mathf.Lerp(-1.3f, 1.3f, i / 8f);
                        Vector3 where = crown + new Vector3(Mathf.Sin(ang) * R * 0.9f, Mathf.Cos(ang) * R * 0.9f, 0f);
                        p.Spike(where, new Vector3(Mathf.Sin(ang) * 1.3f, Mathf.Cos(ang) + 0.3f, 0f), 0.11f * len, 0.03f, i % 3 != 0 ? main : alt);
                    }
                    break;
                case WigStyle.Buns:
                    for (int side = -1; side <= 1; side += 2)
                        p.Circle(crown + new Vector3(side * 0.1f, 0.12f, 0f), 0.05f * d.Volume, main);
                    break;
                case WigStyle.Braids:
                    for (int side = -1; side <= 1; side += 2)
                        for (int i = 0; i < 7; i++)
                            p.Circle(crown + new Vector3(side * 0.12f, -0.03f - i * 0.038f * len, 0f), 0.022f, i != 6 ? main : alt);
                    break;
                case WigStyle.Drills:
                    for (int side = -1; side <= 1; side += 2)
                        for (int i = 0; i < 6; i++)
                        {
                            Vector3 c = crown + new Vector3(side * 0.13f, -0.04f - i * 0.04f * len, 0f);
                            // Six ellipses per side, narrowing from 0.035 to 0.015.
                            p.Ellipse(c.x, c.y, Mathf.Lerp(0.035f, 0.015f, i / 5f), 0.018f, i % 2 != 0 ? Color.Lerp(main, alt, 0.6f) : main);
                        }
                    break;
            }
            // fringe bangs
            if (d.Wig != WigStyle.Afro && d.Wig != WigStyle.Pompadour && d.BangStyle > 0)
            {
                // Bangs start 55% of R above the crown point.
                float fy = crown.y + R * 0.55f;
                if (d.BangStyle == 2)   // straight across
                    p.Ellipse(0f, fy - 0.02f, 0.09f, 0.03f, main);
                else
                    for (int i = 0; i < 6; i++)
                    {
                        // Six strands spaced evenly from x = -0.08 to 0.08, shifted 0.02 for style
                        // 3, which also slants them toward -x. Their lengths alternate between
                        // 0.07 and 0.055.
                        float ang = Mathf.Lerp(-0.08f, 0.08f, i / 5f) + (d.BangStyle == 3 ? 0.02f : 0f);
                        p.Spike(new Vector3(ang, fy, 0f), new Vector3(d.BangStyle == 3 ? -0.4f : 0f, -1f, 0f), i % 2 != 0 ? 0.055f : 0.07f, 0.016f, main);
                    }
            }
        }

        // 64x64 pixel canvas in world units: Scale pixels per unit, CenterX the pixel
        // column of x = 0, Bottom the world height drawn at pixel row 4
        class Painter
        {
            /// <summary>
            /// Canvas side in pixels; PaintIcon's fit leaves 54 of them for the hat.
            /// </summary>
            public const int N = 64;
            public float Scale;
            public float CenterX;
            public float Bottom;
            public readonly Color32[] Px = new Color32[N * N];

            /// <summary>
            /// Converts a world x to a pixel column, rounded to the nearest pixel.
            /// </summary>
            public int X(float wx)
            {
                return Mathf.RoundToInt(CenterX + wx * Scale);
            }

            public int Y(float wy)
            {
                // Rows count upward, and Unity stores texture row 0 at the bottom, so greater
                // world heights appear higher in the sprite.
                return Mathf.RoundToInt(4f + (wy - Bottom) * Scale);
            }

            public void Set(int x, int y, Color c)
            {
                // Pixels outside the canvas are silently dropped, so shapes may run off the edge.
                if (x < 0 || y < 0 || x >= N || y >= N) return;
                Px[y * N + x] = c;
            }

            public void Circle(Vector3 w, float wr, Color c)
            {
                float cx = CenterX + w.x * Scale;
                float cy = 4f + (w.y - Bottom) * Scale;
                // At least 1.2 pixels, so thin strokes never vanish.
                float r = Mathf.Max(1.2f, wr * Scale);
                for (int y = (int)(cy - r - 1f); y <= cy + r + 1f; y++)
                    for (int x = (int)(cx - r - 1f); x <= cx + r + 1f; x++)
                        if ((x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r)
                            Set(x, y, c);
            }

            public void Ellipse(float wcx, float wcy, float wrx, float wry, Color c, bool lowerHalfOnly = false)
            {
                float cx = CenterX + wcx * Scale;
                float cy = 4f + (wcy - Bottom) * Scale;
                float rx = Mathf.Max(1f, wrx * Scale);
                float ry = Mathf.Max(1f, wry * Scale);
                for (int y = (int)(cy - ry - 1f); y <= cy + ry + 1f; y++)
                {
                    // lowerHalfOnly keeps the rows at or below the centre, the part in front of
                    // the crown.
                    if (lowerHalfOnly && y > cy) continue;
                    for (int x = (int)(cx - rx - 1f); x <= cx + rx + 1f; x++)
                    {
                        float dx = (x - cx) / rx;
                        float dy = (y - cy) / ry;
                        if (dx * dx + dy * dy <= 1f)
                            Set(x, y, c);
                    }
                }
            }

            public void Line(Vector3 a, Vector3 b, float wThick, Color c)
            {
                // About two stamps per pixel of length, and at least two in total, each a circle
                // of radius wThick.
                float steps = Mathf.Max(2f, (b - a).magnitude * Scale * 2f);
                for (int i = 0; i <= steps; i++)
                    Circle(Vector3.Lerp(a, b, i / steps), wThick, c);
            }

            public void Spike(Vector3 a, Vector3 dir, float len, float wBase, Color c)
            {
                float steps = Mathf.Max(2f, len * Scale * 2f);
                for (int i = 0; i <= steps; i++)
                {
                    float u = i / steps;
                    // Tapers from wBase to 0.002 at the tip. The circle's minimum radius keeps the
                    // tip at least 1.2 pixels wide.
                    Circle(a + dir.normalized * len * u, Mathf.Lerp(wBase, 0.002f, u), c);
                }
            }
        }
    }
}
