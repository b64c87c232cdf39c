/*
 * Builds procedural hand meshes out of swept tubes. Hand lays out a palm profile and the finger
 * and thumb paths, and FingerPath bends each path one segment at a time. Tube turns a path into
 * rows of position and radius. Sweep smooths those rows with CatmullRom, carries a frame along
 * them, and emits rings, side triangles and optional caps, which WeldedNormals then shades. Append
 * merges each piece into one Geo by shifting its indices and group ids, and ToMesh converts the
 * result into a Unity Mesh.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HatHunt {
  public static class VendorGeo {
    /// <summary>
    /// Mutable mesh buffers: V, G, UV and N are indexed per vertex, T holds vertex indices in
    /// triples, and G tags which vertices may share a smoothed normal.
    /// </summary>
    public sealed class Geo {
      public readonly List<Vector3> V = new List<Vector3>();
      public readonly List<int> T = new List<int>();
      public readonly List<int> G = new List<int>();
      public readonly List<Vector2> UV = new List<Vector2>();
      /// <summary>
      /// Normals parallel to V; null until Sweep assigns it or Append rebuilds it.
      /// </summary>
      public Vector3[] N;
      public void Append(Geo o) {
        int vo = V.Count;
        V.AddRange(o.V);
        UV.AddRange(o.UV);
        // Group ids are shifted by 1000 times (offset + 1), which keeps the groups of pieces
        // appended at different offsets apart if normals are recomputed on the merged data; e.g. a
        // piece appended at vo = 0 has its groups 0, 1, 2 mapped to 1000, 1001, 1002.
        for (int i = 0; i < o.G.Count; i++) G.Add(o.G[i] + 1000 * (vo + 1));
        // Triangle indices are rebased onto the positions where the appended vertices now sit.
        for (int i = 0; i < o.T.Count; i++) T.Add(o.T[i] + vo);
        // Normals go into a fresh array sized to the merged vertex count; slots whose source N is
        // null stay zero vectors.
        Vector3[] n = new Vector3[V.Count];
        if (N != null) System.Array.Copy(N, n, vo);
        if (o.N != null) System.Array.Copy(o.N, 0, n, vo, o.N.Length);
        N = n;
      }
    }

    // Uniform Catmull-Rom spline. P[i] = [x,y,z,rx,ry].
    public static List<float[]> CatmullRom(List<float[]> P, int sub) {
      // With fewer than two rows or sub ≤ 1, the same list object is returned, so changes to the
      // result also change the input.
      if (P.Count < 2 || sub <= 1) return P;
      int dim = P[0].Length;
      List<float[]> Ex = new List<float[]>();
      float[] a = new float[dim], b = new float[dim];
      for (int k = 0; k < dim; k++) {
        // Phantom end points mirror the second point through the first, and the second-to-last
        // through the last, so the curve leaves each end along the slope of its end segment.
        a[k] = 2 * P[0][k] - P[1][k];
        b[k] = 2 * P[P.Count - 1][k] - P[P.Count - 2][k];
      }
      Ex.Add(a);
      Ex.AddRange(P);
      Ex.Add(b);
      List<float[]> R = new List<float[]>();
      // Each original segment yields sub samples from t = 0 up to, but not including, 1, and the
      // last row is added afterwards, so n rows give (n - 1) * sub + 1 outputs; e.g. 5 rows with
      // sub 4 give 17. At t = 0 a sample equals p1 exactly.
      for (int i = 1; i < Ex.Count - 2; i++) {
        float[] p0 = Ex[i - 1], p1 = Ex[i], p2 = Ex[i + 1], p3 = Ex[i + 2];
        for (int s = 0; s < sub; s++) {
          float t = s / (float)sub, t2 = t * t, t3 = t2 * t;
          float[] o = new float[dim];
          // Every component, radii included, goes through the same cubic, so values can overshoot
          // between rows.
          for (int k = 0; k < dim; k++)
            o[k] = 0.5f * ((2 * p1[k]) + (-p0[k] + p2[k]) * t + (2 * p0[k] - 5 * p1[k] + 4 * p2[k] - p3[k]) * t2 +
                           (-p0[k] + 3 * p1[k] - 3 * p2[k] + p3[k]) * t3);
          R.Add(o);
        }
      }
      // The last row is cloned so no output row shares an array with the input.
      R.Add((float[])P[P.Count - 1].Clone());
      return R;
    }

    // --- welded smooth normals (hard edges stay crisp via a group id: 0 side, 1/2 caps) ---
    public static Vector3[] WeldedNormals(List<Vector3> V, List<int> T, List<int> G) {
      // Positions are snapped to a 1e-5 grid and keyed together with their group id. When a key is
      // already taken by a different point or group, it is incremented until a matching entry or a
      // free slot turns up. canon[i] then names the first vertex seen with that position and
      // group.
      Dictionary<long, int> map = new Dictionary<long, int>();
      int[] canon = new int[V.Count];
      for (int i = 0; i < V.Count; i++) {
        long x = (long)Mathf.Round(V[i].x * 100000f);
        long y = (long)Mathf.Round(V[i].y * 100000f);
        long z = (long)Mathf.Round(V[i].z * 100000f);
        // When G is null or shorter than V, the missing groups count as 0.
        long g = (G != null && i < G.Count) ? G[i] : 0;
        long key = x * 73856093L ^ y * 19349663L ^ z * 83492791L ^ g * 2654435761L;
        while (map.TryGetValue(key, out int c)) {
          Vector3 other = V[c];
          long cg = (G != null && c < G.Count) ? G[c] : 0;
          if ((long)Mathf.Round(other.x * 100000f) == x &&
              (long)Mathf.Round(other.y * 100000f) == y &&
              (long)Mathf.Round(other.z * 100000f) == z && cg == g) break;
          key++;
        }
        if (!map.TryGetValue(key, out int cano)) { map[key] = i; cano = i; }
        canon[i] = cano;
      }
      Vector3[] acc = new Vector3[V.Count];
      for (int f = 0; f < T.Count; f += 3) {
        Vector3 p0 = V[T[f]], p1 = V[T[f + 1]], p2 = V[T[f + 2]];
        // The cross product is left unnormalized, so larger triangles weigh more, and its
        // direction follows the winding of the triple.
        Vector3 fn = Vector3.Cross(p1 - p0, p2 - p0);
        acc[canon[T[f]]] += fn;
        acc[canon[T[f + 1]]] += fn;
        acc[canon[T[f + 2]]] += fn;
      }
      Vector3[] N = new Vector3[V.Count];
      for (int i = 0; i < V.Count; i++) {
        Vector3 a = acc[canon[i]];
        float m = a.magnitude;
        // A vertex whose summed normal is essentially zero, such as one used by no triangle, falls
        // back to up.
        N[i] = m > 1e-20f ? a / m : Vector3.up;
      }
      return N;
    }

    // Sweep an elliptical cross-section along a spline, carrying the frame along smoothly.
    public static Geo Sweep(List<float[]> rows, int sides, int caps, Vector3 hint, int sub) {
      List<float[]> S = CatmullRom(rows, sub);
      int m = S.Count;
      Vector3[] c = new Vector3[m];
      for (int i = 0; i < m; i++) c[i] = new Vector3(S[i][0], S[i][1], S[i][2]);
      Vector3[] tan = new Vector3[m];
      for (int i = 0; i < m; i++) {
        // Central difference of the neighbours, one-sided at the two ends; coincident neighbours
        // fall back to up.
        Vector3 d = c[Mathf.Min(m - 1, i + 1)] - c[Mathf.Max(0, i - 1)];
        float mag = d.magnitude;
        tan[i] = mag > 1e-9f ? d / mag : Vector3.up;
      }
      Vector3[] rx = new Vector3[m], ry = new Vector3[m];
      Vector3 u = hint;
      // The side axis is carried from ring to ring by removing its component along the current
      // tangent, starting from hint. If it collapses because it is parallel to the tangent, right
      // and then forward crossed with the tangent supply a replacement.
      for (int i = 0; i < m; i++) {
        u = u - Vector3.Dot(u, tan[i]) * tan[i];
        if (u.magnitude < 1e-6f) u = Vector3.Cross(tan[i], Vector3.right);
        if (u.magnitude < 1e-6f) u = Vector3.Cross(tan[i], Vector3.forward);
        u.Normalize();
        rx[i] = u;
        ry[i] = Vector3.Cross(tan[i], u).normalized;
      }
      Geo o = new Geo();
      // Each ring has sides + 1 vertices: the last repeats the first position at angle 2π, so U
      // runs from 0 to 1 without wrapping.
      int ring = sides + 1;
      for (int i = 0; i < m; i++) {
        for (int s = 0; s <= sides; s++) {
          float a = 2f * Mathf.PI * s / sides;
          // Row values 3 and 4 are the radii along ry (cosine) and rx (sine), so each row needs at
          // least five entries.
          o.V.Add(c[i] + ry[i] * (S[i][3] * Mathf.Cos(a)) + rx[i] * (S[i][4] * Mathf.Sin(a)));
          o.G.Add(0);
          o.UV.Add(new Vector2((float)s / sides, (float)i / Mathf.Max(1, m - 1)));
        }
      }
      for (int i = 0; i < m - 1; i++) {
        for (int s = 0; s < sides; s++) {
          // The quad between ring i and ring i + 1 is split into two triangles.
          int a = i * ring + s, b = (i + 1) * ring + s, cc = a + 1, d = b + 1;
          o.T.Add(a); o.T.Add(b); o.T.Add(cc);
          o.T.Add(b); o.T.Add(d); o.T.Add(cc);
        }
      }
      // Bit 1 of caps closes the first ring and bit 2 closes the last. Cap vertices duplicate the
      // ring positions under group 1 or 2, so WeldedNormals keeps the rim edge hard against the
      // side, which is group 0.
      for (int ci = 0; ci < 2; ci++) {
        int grp = (ci == 0) ? 1 : 2;
        if ((caps & grp) == 0) continue;
        int ri = (ci == 0) ? 0 : m - 1;
        int cIdx = o.V.Count;
        o.V.Add(c[ri]); o.G.Add(grp); o.UV.Add(new Vector2(0.5f, 0.5f));
        for (int s = 0; s < sides; s++) {
          o.V.Add(o.V[ri * ring + s]); o.G.Add(grp);
          float a = 2f * Mathf.PI * s / sides;
          o.UV.Add(new Vector2(0.5f + 0.5f * Mathf.Cos(a), 0.5f + 0.5f * Mathf.Sin(a)));
        }
        for (int s = 0; s < sides; s++) {
          int nexti = cIdx + 1 + s, next2 = cIdx + 1 + ((s + 1) % sides);
          o.T.Add(cIdx);
          // The winding is swapped between the two caps so that they face opposite ways.
          o.T.Add(ci == 0 ? nexti : next2);
          o.T.Add(ci == 0 ? next2 : nexti);
        }
      }
      o.N = WeldedNormals(o.V, o.T, o.G);
      return o;
    }

    /// <summary>
    /// Needs at least two points, because P[1] and P[n - 2] are read. The radius runs linearly from
    /// r0 to r1, and an extra row set 0.55 radius beyond each end at 0.62 of the radius rounds the
    /// tips, with both caps (3) closing the tube.
    /// </summary>
    public static Geo Tube(List<Vector3> P, float r0, float r1, int sides, int sub) {
      int n = P.Count;
      List<float[]> rows = new List<float[]>();
      Vector3 t0 = (P[0] - P[1]).normalized, t1 = (P[n - 1] - P[n - 2]).normalized;
      Vector3 cap0 = P[0] + t0 * (r0 * 0.55f), cap1 = P[n - 1] + t1 * (r1 * 0.55f);
      rows.Add(new float[] { cap0.x, cap0.y, cap0.z, r0 * 0.62f, r0 * 0.62f });
      for (int i = 0; i < n; i++) {
        float r = r0 + (r1 - r0) * (n > 1 ? (float)i / (n - 1) : 0f);
        rows.Add(new float[] { P[i].x, P[i].y, P[i].z, r, r });
      }
      rows.Add(new float[] { cap1.x, cap1.y, cap1.z, r1 * 0.62f, r1 * 0.62f });
      // The hint is perpendicular to both the first segment and world up; a vertical first segment
      // gives zero, so forward is used instead.
      Vector3 hint = Vector3.Cross(P[Mathf.Min(1, n - 1)] - P[0], Vector3.up);
      if (hint.magnitude < 1e-6f) hint = Vector3.forward;
      return Sweep(rows, sides, 3, hint, sub);
    }

    /// <summary>
    /// Rodrigues rotation of v about axis by deg degrees; axis is expected to be unit length.
    /// </summary>
    static Vector3 Rotate(Vector3 v, Vector3 axis, float deg) {
      float a = deg * Mathf.Deg2Rad, c = Mathf.Cos(a), s = Mathf.Sin(a);
      return v * c + Vector3.Cross(axis, v) * s + axis * (Vector3.Dot(axis, v) * (1 - c));
    }
    // Each segment after the first bends the direction by `curl` degrees.
    static List<Vector3> FingerPath(Vector3 b, Vector3 d, Vector3 nrm, float[] lens, float curl) {
      // Returns lens.Length + 1 points. The bend axis is fixed from the starting direction and
      // nrm, so every curl rotates in the same plane.
      List<Vector3> pts = new List<Vector3>();
      pts.Add(b);
      d.Normalize();
      Vector3 bend = Vector3.Cross(d, nrm).normalized;
      for (int i = 0; i < lens.Length; i++) {
        if (i > 0) d = Rotate(d, bend, curl).normalized;
        pts.Add(pts[pts.Count - 1] + d * lens[i]);
      }
      return pts;
    }

    /// <summary>
    /// side mirrors the hand along x and is expected to be ±1. L scales every dimension, and curl,
    /// spread and thumbCurl are in degrees.
    /// </summary>
    public static Geo Hand(float side, float L, float curl, float spread, float thumbCurl, int sides, float[] fingerCurl = null) {
      Geo o = new Geo();
      // Palm profile rows rise along y; each row gives a position, then the radius across the palm
      // and the radius along the forward-hint axis.
      List<float[]> pr = new List<float[]> {
        new float[]{0f, 0f, 0f, 0.20f * L, 0.075f * L},
        new float[]{0f, 0.12f * L, 0.004f * L, 0.235f * L, 0.085f * L},
        new float[]{0f, 0.30f * L, 0.006f * L, 0.255f * L, 0.080f * L},
        new float[]{0f, 0.43f * L, 0f, 0.250f * L, 0.070f * L},
        new float[]{0f, 0.47f * L, -0.004f * L, 0.210f * L, 0.050f * L}
      };
      o.Append(Sweep(pr, 18, 3, Vector3.forward, 4));

      // Per finger: knuckle x and y as fractions of L, then a finger length fraction.
      float[][] knu = { new float[]{-0.165f, 0.45f, 0.48f}, new float[]{-0.055f, 0.47f, 0.54f},
                        new float[]{ 0.058f, 0.46f, 0.50f}, new float[]{ 0.16f, 0.42f, 0.39f} };
      for (int f = 0; f < 4; f++) {
        // Fingers fan symmetrically by factors -1.5, -0.5, 0.5 and 1.5 times spread; with spread
        // 10, finger 0 tilts -15°.
        float fan = (f - 1.5f) * spread * Mathf.Deg2Rad;
        Vector3 d = new Vector3(Mathf.Sin(fan) * side, Mathf.Cos(fan), 0f);
        Vector3 b = new Vector3(knu[f][0] * L * side, knu[f][1] * L, 0.004f * L);
        float L3 = knu[f][2] * L * 0.90f;
        float r0 = 0.057f * L * (f == 3 ? 0.85f : 1f);
        // The per-finger override applies unless the array is null or too short, or the value is
        // NaN or ≤ -500; e.g. {20, NaN} gives finger 0 a curl of 20 and the other fingers curl.
        float fc = (fingerCurl != null && f < fingerCurl.Length && !float.IsNaN(fingerCurl[f]) && fingerCurl[f] > -500f)
                   ? fingerCurl[f] : curl;
        // Finger length is split 45/31/24 percent over three segments.
        float[] lens = { L3 * 0.45f, L3 * 0.31f, L3 * 0.24f };
        List<Vector3> pts = FingerPath(b, d, Vector3.forward, lens, fc);
        o.Append(Tube(pts, r0, r0 * 0.78f, sides, 4));
      }

      Vector3 tb = new Vector3(-0.17f * L * side, 0.080f * L, 0.035f * L);
      Vector3 td = new Vector3(-0.55f * side, 0.75f, 0.38f);
      List<Vector3> tp = FingerPath(tb, td, new Vector3(0.6f * side, 0.1f, 0.8f), new float[] { 0.20f * L, 0.17f * L, 0.14f * L }, thumbCurl);
      o.Append(Tube(tp, 0.068f * L, 0.050f * L, sides, 4));
      return o;
    }

    public static Mesh ToMesh(Geo g, string name) {
      Mesh me = new Mesh { name = name };
      // Above 65000 vertices 32-bit indices are used, since 16-bit indices stop at 65535.
      if (g.V.Count > 65000) me.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
      me.SetVertices(g.V);
      if (g.N != null && g.N.Length == g.V.Count) me.normals = g.N;
      if (g.UV.Count == g.V.Count) me.SetUVs(0, g.UV);
      me.SetTriangles(g.T, 0);
      // Recalculation runs after SetTriangles because it needs the triangles.
      if (g.N == null || g.N.Length != g.V.Count) me.RecalculateNormals();
      me.RecalculateBounds();
      // Any exception from tangent calculation is swallowed, and the mesh is returned without
      // tangents.
      try { me.RecalculateTangents(); } catch { }
      return me;
    }
  }
}
