using System.Collections.Generic;
using UnityEngine;

namespace HatHunt
{
    public static partial class HatVisuals
    {
        /// <summary>
        /// The mesh of a sweep, tube or hand line of a vendor figure, built with VendorGeo.
        /// sweep: rows of five values (x y z, half width, half depth) from field 3, in root space.
        /// tube: start and end radius in fields 3 and 4, then x y z points, in root space.
        /// hand: side (1 right, -1 left), length and finger curl in fields 3 to 5, the wrist
        /// position in 6 to 8 and the Euler rotation in 9 to 11.
        /// Meshes are cached per vendor and line and shared, so a rebuilt figure reuses them.
        /// </summary>
        public static Mesh VendorShape(string vendorKey, string line, string[] t, out Vector3 pos, out Quaternion rot)
        {
            pos = Vector3.zero;
            rot = Quaternion.identity;
            if (t[0] == "hand")
            {
                pos = new Vector3(VF(t, 6), VF(t, 7), VF(t, 8));
                rot = Quaternion.Euler(VF(t, 9), VF(t, 10), VF(t, 11));
            }
            string key = "v" + vendorKey + line;
            if (meshCache.TryGetValue(key, out Mesh m) && m != null) return m;
            VendorGeo.Geo g;
            if (t[0] == "sweep")
            {
                var rows = new List<float[]>();
                for (int i = 3; i + 4 < t.Length; i += 5)
                    rows.Add(new[] { VF(t, i), VF(t, i + 1), VF(t, i + 2), VF(t, i + 3), VF(t, i + 4) });
                // A sweep needs two rows; a shorter line is skipped.
                if (rows.Count < 2) return null;
                g = VendorGeo.Sweep(rows, 24, 3, Vector3.forward, 4);
            }
            else if (t[0] == "tube")
            {
                var pts = new List<Vector3>();
                for (int i = 5; i + 2 < t.Length; i += 3)
                    pts.Add(new Vector3(VF(t, i), VF(t, i + 1), VF(t, i + 2)));
                if (pts.Count < 2) return null;
                g = VendorGeo.Tube(pts, VF(t, 3), VF(t, 4), 10, 4);
            }
            else
            {
                // The thumb curls as much as the fingers; the fingers fan 6 degrees apart.
                g = VendorGeo.Hand(VF(t, 3, 1f), VF(t, 4, 0.18f), VF(t, 5), 6f, VF(t, 5), 8);
            }
            m = VendorGeo.ToMesh(g, "HatHunt_vendor_" + vendorKey + "_" + t[0]);
            meshCache[key] = m;
            sharedMeshes.Add(m);
            return m;
        }
    }
}
