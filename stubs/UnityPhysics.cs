// Stand-in for Unity physics (UnityEngine): colliders on layers, rigidbodies, joints; ray and overlap queries answered from the axis-aligned boxes of enabled BoxColliders.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
    }

    // World box: center at transform.TransformPoint(center), extent size/2 along the world axes (rotation of the extents is ignored).
    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity, angularVelocity;
        public bool isKinematic;
    }

    public class Joint : Component { public Rigidbody connectedBody; }
    public class FixedJoint : Joint { }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider != null ? collider.transform : null;
    }

    public struct LayerMask
    {
        static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", "Map", "Terrain", "Character", "Item" };
        public int value;
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new() { value = value };
        public static int NameToLayer(string layerName) => layerName == null ? -1 : Array.IndexOf(names, layerName);
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2), AllLayers = ~0;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.FirstOrDefault();
            return hits.Length > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        // Sorted by distance; a ray starting inside a box does not hit that box (as in Unity).
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var d = direction.normalized;
            var hits = new List<RaycastHit>();
            if (d.sqrMagnitude == 0f) return hits.ToArray();
            foreach (var (box, min, max) in Boxes(layerMask, queryTriggerInteraction))
            {
                float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
                var normal = Vector3.zero;
                var miss = false;
                for (var i = 0; i < 3 && !miss; i++)
                {
                    if (Math.Abs(d[i]) < 1e-9f) { miss = origin[i] < min[i] || origin[i] > max[i]; continue; }
                    float t1 = (min[i] - origin[i]) / d[i], t2 = (max[i] - origin[i]) / d[i];
                    if (t1 > t2) (t1, t2) = (t2, t1);
                    if (t1 > enter) { enter = t1; normal = Axis(i, -Math.Sign(d[i])); }
                    exit = Math.Min(exit, t2);
                }
                if (!miss && enter >= 0 && enter <= exit && enter <= maxDistance)
                    hits.Add(new RaycastHit { point = origin + d * enter, normal = normal, distance = enter, collider = box });
            }
            return hits.OrderBy(h => h.distance).ToArray();
        }

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var result = new List<Collider>();
            foreach (var (box, min, max) in Boxes(layerMask, queryTriggerInteraction))
            {
                float Dist(float t) { var p = point0 + (point1 - point0) * t; return (p - new Vector3(Mathf.Clamp(p.x, min.x, max.x), Mathf.Clamp(p.y, min.y, max.y), Mathf.Clamp(p.z, min.z, max.z))).magnitude; }
                float lo = 0f, hi = 1f;
                for (var i = 0; i < 60; i++) { float a = lo + (hi - lo) / 3, b = hi - (hi - lo) / 3; if (Dist(a) < Dist(b)) hi = b; else lo = a; }
                if (Math.Min(Dist(lo), Math.Min(Dist(0f), Dist(1f))) <= radius) result.Add(box);
            }
            return result.ToArray();
        }

        /// <summary>
        /// Empty here, whereas in Unity this pushes pending Transform changes to the physics
        /// engine; the queries in this stub read each collider's transform at the moment they run.
        /// </summary>
        public static void SyncTransforms() { }

        static Vector3 Axis(int i, int sign) => i == 0 ? new Vector3(sign, 0, 0) : i == 1 ? new Vector3(0, sign, 0) : new Vector3(0, 0, sign);

        static IEnumerable<(BoxCollider box, Vector3 min, Vector3 max)> Boxes(int layerMask, QueryTriggerInteraction q) =>
            Simulation.Live<BoxCollider>()
                .Where(b => b.enabled && (layerMask & (1 << b.gameObject.layer)) != 0 && !(b.isTrigger && q == QueryTriggerInteraction.Ignore))
                .Select(b => { var c = b.transform.TransformPoint(b.center); var h = b.size / 2; return (b, c - h, c + h); });
    }
}
