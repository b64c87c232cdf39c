// Stands in for Unity's physics queries (Physics, Ray, RaycastHit, Collider, BoxCollider, LayerMask):
// rays, line casts and box checks against the enabled box colliders of active objects.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Answers ray, line and box queries by scanning the box colliders found in the scene when the
    /// call is made, with no physics engine behind them. Boxes filters those colliders by mask and
    /// trigger setting, and Box turns each one into an oriented world-space box that the tests work
    /// on.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
    }

    public struct LayerMask
    {
        // Stand-in only: the project's layer names (Tags and Layers settings); the host names its own.
        public static readonly string[] Names = new string[32];
        static LayerMask() { Names[0] = "Default"; Names[1] = "TransparentFX"; Names[2] = "Ignore Raycast"; Names[4] = "Water"; Names[5] = "UI"; }

        public static int NameToLayer(string layerName) => System.Array.IndexOf(Names, layerName);
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = default;
            foreach (var h in hits) if (hitInfo.collider == null || h.distance < hitInfo.distance) hitInfo = h;
            return hitInfo.collider != null;
        }

        // Like Unity's, in no set order.
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(start, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction).Count > 0;

        // Separating-axis test of the oriented box against every box collider.
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layermask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3[] a = Axes(orientation);
            foreach (var b in Boxes(layermask, queryTriggerInteraction))
            {
                Box(b, out Vector3 c, out Vector3 e, out Quaternion q);
                Vector3[] bx = Axes(q);
                var axes = new List<Vector3>(a); axes.AddRange(bx);
                foreach (var u in a) foreach (var v in bx) { var w = Vector3.Cross(u, v); if (w.sqrMagnitude > 1e-8f) axes.Add(w); }
                bool apart = false;
                foreach (var n in axes)
                    if (Mathf.Abs(Vector3.Dot(c - center, n)) > Reach(a, halfExtents, n) + Reach(bx, e, n)) { apart = true; break; }
                if (!apart) return true;
            }
            return false;
        }

        static Vector3[] Axes(Quaternion q) => new[] { q * Vector3.right, q * Vector3.up, q * Vector3.forward };
        static float Reach(Vector3[] ax, Vector3 e, Vector3 n)
            => e.x * Mathf.Abs(Vector3.Dot(ax[0], n)) + e.y * Mathf.Abs(Vector3.Dot(ax[1], n)) + e.z * Mathf.Abs(Vector3.Dot(ax[2], n));

        // The enabled box colliders of active objects on the mask; UseGlobal hits triggers (Unity's default).
        static IEnumerable<BoxCollider> Boxes(int mask, QueryTriggerInteraction q)
        {
            // Only BoxCollider is searched, so objects with other collider shapes are never hit or
            // overlapped here, unlike Unity, which tests every collider type.
            foreach (var b in Object.FindObjectsOfType<BoxCollider>())
                if (b.enabled && (mask & (1 << b.gameObject.layer)) != 0
                    && !(b.isTrigger && q == QueryTriggerInteraction.Ignore))
                    yield return b;
        }

        // The collider as a world box: centre, half extents (lossy scale applied) and rotation.
        static void Box(BoxCollider b, out Vector3 c, out Vector3 e, out Quaternion q)
        {
            Transform t = b.transform;
            c = t.TransformPoint(b.center);
            Vector3 s = Vector3.Scale(b.size, t.lossyScale) * 0.5f;
            e = new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
            q = t.rotation;
        }

        // Slab test in each box's frame; a ray starting inside a box doesn't hit it (as in Unity).
        static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction qti)
        {
            var hits = new List<RaycastHit>();
            direction = direction.normalized;
            foreach (var b in Boxes(mask, qti))
            {
                Box(b, out Vector3 c, out Vector3 e, out Quaternion q);
                Quaternion inv = Quaternion.Inverse(q);
                Vector3 o = inv * (origin - c), d = inv * direction;
                float tin = float.NegativeInfinity, tout = float.PositiveInfinity;
                Vector3 n = Vector3.zero;
                for (int i = 0; i < 3 && tin <= tout; i++)
                {
                    if (d[i] == 0f) { if (Mathf.Abs(o[i]) > e[i]) tout = float.NegativeInfinity; continue; }
                    float t1 = (-e[i] - o[i]) / d[i], t2 = (e[i] - o[i]) / d[i];
                    if (t1 > t2) { float tmp = t1; t1 = t2; t2 = tmp; }
                    if (t1 > tin) { tin = t1; n = Vector3.zero; n[i] = d[i] > 0f ? -1f : 1f; }
                    if (t2 < tout) tout = t2;
                }
                if (tin > tout || tin < 0f || tin > maxDistance) continue;
                hits.Add(new RaycastHit { point = origin + direction * tin, normal = q * n, distance = tin, collider = b });
            }
            return hits;
        }
    }
}
