// Stand-in for Unity's physics queries (UnityEngine.Physics): plain ray, sphere and line casts against box
// colliders, filtered by layer mask. A sphere cast tests each box grown by the radius.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public enum QueryTriggerInteraction { UseGlobal, Ignore }

public struct RaycastHit
{
    public float distance { get; set; }
    public Collider collider { get; set; }
}

public class Collider : Component { }

public class BoxCollider : Collider
{
    public Vector3 size { get; set; } = Vector3.one;

    // Distance along the ray to where it enters the box (grown by radius), or null. A ray that starts
    // inside does not hit it, as in Unity.
    internal float? Enter(Vector3 origin, Vector3 dir, float radius)
    {
        Vector3 o = transform.InverseTransformPoint(origin);
        Vector3 d = transform.InverseTransformPoint(origin + dir) - o;
        Vector3 s = transform.lossyScale;
        // Growing each half-extent by the radius makes a larger box with square edges and corners,
        // so a sphere cast can report a hit near a corner where Unity's rounded sweep would pass
        // by.
        Vector3 half = size * 0.5f + new Vector3(radius / Mathf.Abs(s.x), radius / Mathf.Abs(s.y), radius / Mathf.Abs(s.z));
        float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
        for (int i = 0; i < 3; i++)
        {
            float lo = -half[i], hi = half[i];
            if (Mathf.Abs(d[i]) < 1e-9f)
            {
                if (o[i] < lo || o[i] > hi) return null;
                continue;
            }
            float a = (lo - o[i]) / d[i], b = (hi - o[i]) / d[i];
            tMin = Mathf.Max(tMin, Mathf.Min(a, b));
            tMax = Mathf.Min(tMax, Mathf.Max(a, b));
        }
        return tMin <= tMax && tMin >= 0f ? tMin : null;
    }
}

public static class Physics
{
    private static IEnumerable<RaycastHit> Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask)
    {
        Vector3 dir = direction.normalized;
        // Only box colliders are cast against here, and queryTriggerInteraction is never read,
        // whereas Unity tests every collider type and uses that argument to decide whether
        // triggers are hit.
        foreach (BoxCollider box in Object.Live.OfType<BoxCollider>().ToArray())
        {
            if (!box.gameObject.activeInHierarchy || (layerMask & (1 << box.gameObject.layer)) == 0) continue;
            float? t = box.Enter(origin, dir, radius);
            if (t.HasValue && t.Value <= maxDistance)
                yield return new RaycastHit { distance = t.Value, collider = box };
        }
    }

    private static bool Nearest(IEnumerable<RaycastHit> hits, out RaycastHit hitInfo)
    {
        hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
        return hitInfo.collider != null;
    }

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
        int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Nearest(Cast(origin, 0f, direction, maxDistance, layerMask), out hitInfo);

    public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
        int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Nearest(Cast(origin, radius, direction, maxDistance, layerMask), out hitInfo);

    public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity,
        int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        int n = 0;
        foreach (RaycastHit hit in Cast(origin, radius, direction, maxDistance, layerMask))
        {
            if (n == results.Length) break;
            results[n++] = hit;
        }
        return n;
    }

    public static bool Linecast(Vector3 start, Vector3 end, int layerMask = -5,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Cast(start, 0f, end - start, (end - start).magnitude, layerMask).Any();
}
