// Stand-in for Unity's Camera (a plain pinhole projection), Ray, Physics raycasts and a box collider (Unity is not available here).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;   // vertical, in degrees

        // The first enabled camera in the active hierarchy.
        public static Camera main => Object.live.OfType<Camera>().FirstOrDefault(c => c.isActiveAndEnabled);

        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;

        // x and y in 0..1 across the view (0,0 bottom left), z the depth in front of the camera.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float tan = (float)Math.Tan(fieldOfView * Mathf.Deg2Rad / 2f), aspect = (float)pixelWidth / pixelHeight;
            return new Vector3(0.5f + p.x / (p.z * tan * aspect) / 2f, 0.5f + p.y / (p.z * tan) / 2f, p.z);
        }

        // Pixels from the bottom-left corner of the screen, z the depth in front of the camera.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }

        public Ray ViewportPointToRay(Vector3 position)
        {
            float tan = (float)Math.Tan(fieldOfView * Mathf.Deg2Rad / 2f), aspect = (float)pixelWidth / pixelHeight;
            Vector3 dir = new Vector3((position.x * 2f - 1f) * tan * aspect, (position.y * 2f - 1f) * tan, 1f);
            return new Ray(transform.position, transform.rotation * dir);
        }
    }

    public struct Ray
    {
        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = direction.normalized;
        }

        public Vector3 origin { get; }
        public Vector3 direction { get; }

        public Vector3 GetPoint(float distance)
        {
            return origin + direction * distance;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    // Layers are not modelled: every enabled collider in the active hierarchy can be hit.
    public static class Physics
    {
        /// <summary>
        /// queryTriggerInteraction is ignored in this stub, unlike Unity, where Ignore leaves
        /// trigger colliders out of the hits.
        /// </summary>
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            foreach (Collider c in Object.live.OfType<Collider>().ToArray())
                if (c.enabled && c.gameObject.activeInHierarchy && c.Intersect(ray, out float d) && d <= maxDistance)
                    hits.Add(new RaycastHit { point = ray.GetPoint(d), distance = d, collider = c });
            return hits.ToArray();
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return RaycastAll(new Ray(origin, direction), maxDistance, layerMask, queryTriggerInteraction);
        }
    }

    // An axis-aligned box in world space.
    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            this.size = size;
        }

        public Vector3 center { get; }
        public Vector3 size { get; }
        public Vector3 min => center - size / 2f;
        public Vector3 max => center + size / 2f;
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;

        // The ray is tested in the collider's local space; the ray parameter stays the world distance.
        internal bool Intersect(Ray ray, out float distance)
        {
            Matrix4x4 toLocal = transform.worldToLocalMatrix;
            return IntersectLocal(toLocal.MultiplyPoint3x4(ray.origin), toLocal.MultiplyVector(ray.direction), out distance) && distance >= 0f;
        }

        internal abstract bool IntersectLocal(Vector3 origin, Vector3 dir, out float distance);

        // The world box around the collider's local box, turned and scaled by its transform.
        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBox;
                Matrix4x4 toWorld = transform.localToWorldMatrix;
                Vector3 lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), hi = -lo;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 c = new Vector3((i & 1) == 0 ? local.min.x : local.max.x, (i & 2) == 0 ? local.min.y : local.max.y, (i & 4) == 0 ? local.min.z : local.max.z);
                    Vector3 w = toWorld.MultiplyPoint3x4(c);
                    lo = new Vector3(Math.Min(lo.x, w.x), Math.Min(lo.y, w.y), Math.Min(lo.z, w.z));
                    hi = new Vector3(Math.Max(hi.x, w.x), Math.Max(hi.y, w.y), Math.Max(hi.z, w.z));
                }
                return new Bounds((lo + hi) / 2f, hi - lo);
            }
        }

        internal abstract Bounds LocalBox { get; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBox => new Bounds(center, size);

        // Slab test against the three pairs of faces.
        internal override bool IntersectLocal(Vector3 origin, Vector3 dir, out float distance)
        {
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            float[] o = { origin.x - center.x, origin.y - center.y, origin.z - center.z };
            float[] d = { dir.x, dir.y, dir.z };
            float[] h = { size.x / 2f, size.y / 2f, size.z / 2f };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f)
                {
                    if (Math.Abs(o[i]) > h[i]) { distance = 0f; return false; }
                    continue;
                }
                float t1 = (-h[i] - o[i]) / d[i], t2 = (h[i] - o[i]) / d[i];
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
            }
            // A ray that starts inside the box still counts as a hit in this stub: near is then
            // negative, so the far face is returned (origin at the centre of a unit box, looking
            // along +z, gives 0.5). Unity raycasts miss colliders they start inside.
            distance = near >= 0f ? near : far;
            return near <= far;
        }
    }
}
