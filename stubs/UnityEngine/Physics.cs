// Stand-in for UnityEngine's physics: colliders answer as their world axis-aligned bounds; the only simulation is a Rigidbody falling onto the box below it.
using System;
using System.Collections.Generic;

namespace UnityEngine {
    public enum QueryTriggerInteraction { Ignore = 1 }

    [Flags]
    public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeAll = 126 }

    public struct RaycastHit {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }

    public struct LayerMask {
        // A fixed layer table: the names the plug-in asks for, plus one for characters.
        static readonly string[] layers = { "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle", "character" };
        public static int NameToLayer(string layerName) => Array.IndexOf(layers, layerName);
        public static int GetMask(params string[] layerNames) {
            int mask = 0;
            foreach (string n in layerNames) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; }
            return mask;
        }
    }

    public abstract class Collider : Component {
        public bool enabled = true;
        public bool isTrigger;
        // World-space axis-aligned bounds.
        public abstract Bounds bounds { get; }
        internal bool Solid => enabled && !isTrigger && gameObject.activeInHierarchy;

        internal static Bounds Around(Transform t, Vector3 center, Vector3 half) {
            var b = new Bounds(t.TransformPoint(center - half), Vector3.zero);
            for (int i = 1; i < 8; i++)
                b.Encapsulate(t.TransformPoint(center + Vector3.Scale(half, new Vector3((i & 1) * 2 - 1, (i & 2) - 1, (i >> 1 & 2) - 1))));
            return b;
        }
    }

    public class BoxCollider : Collider {
        public Vector3 center = Vector3.zero, size = Vector3.one;
        public override Bounds bounds => Around(transform, center, size * 0.5f);
    }

    // Along the local Y axis.
    public class CapsuleCollider : Collider {
        public Vector3 center = Vector3.zero;
        public float radius = 0.5f, height = 2f;
        public override Bounds bounds {
            get {
                Vector3 s = transform.lossyScale;
                float r = radius * Math.Max(Math.Abs(s.x), Math.Abs(s.z));
                Vector3 reach = Vector3.up * Math.Max(height * 0.5f - radius, 0f);
                Bounds b = Around(transform, center, reach);
                b.extents += Vector3.one * r;
                return b;
            }
        }
    }

    public class Rigidbody : Component {
        public bool isKinematic, useGravity = true;
        public Vector3 linearVelocity, angularVelocity;
        public RigidbodyConstraints constraints;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Vector3 GetPointVelocity(Vector3 worldPoint) => linearVelocity + Vector3.Cross(angularVelocity, worldPoint - position);

        // Moves by the velocity under gravity; a downward move stops on the top of the highest box below.
        internal void Step(float dt) {
            // Only linear motion is stepped here. angularVelocity never turns the body, there is
            // no drag, and sideways or upward moves pass through other colliders. Unity's solver
            // handles all of these.
            Vector3 v = linearVelocity;
            if (useGravity) v += Physics.gravity * dt;
            if ((constraints & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0f;
            if ((constraints & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0f;
            if ((constraints & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0f;
            Vector3 d = v * dt;
            if (d.y < 0f) {
                var own = new List<Collider>();
                var me = new Bounds(position, Vector3.zero);
                foreach (Object o in Object.live)
                    if (o is Collider c && c.Solid && c.transform.IsChildOf(transform)) {
                        Bounds b = c.bounds;
                        if (own.Count == 0) me = b; else { me.Encapsulate(b.min); me.Encapsulate(b.max); }
                        own.Add(c);
                    }
                float bottom = me.min.y, floor = bottom + d.y;
                bool landed = false;
                foreach (Object o in Object.live) {
                    if (!(o is Collider c) || !c.Solid || c.transform.IsChildOf(transform) || own.Exists(m => Physics.GetIgnoreCollision(m, c))) continue;
                    Bounds b = c.bounds;
                    if (b.max.y > bottom + 0.05f || b.max.y < floor) continue;   // 5 cm skin: a body sunk that little is lifted out
                    if (b.min.x > me.max.x || b.max.x < me.min.x || b.min.z > me.max.z || b.max.z < me.min.z) continue;
                    floor = b.max.y;
                    landed = true;
                }
                if (landed) { d.y = floor - bottom; v.y = 0f; }
            }
            transform.position += d;
            linearVelocity = v;
        }
    }

    public static class Physics {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);
        static readonly HashSet<(int, int)> ignored = new HashSet<(int, int)>();

        static (int, int) Pair(Collider a, Collider b) {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true) {
            if (ignore) ignored.Add(Pair(collider1, collider2)); else ignored.Remove(Pair(collider1, collider2));
        }
        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => ignored.Contains(Pair(collider1, collider2));

        internal static void Clear() { ignored.Clear(); gravity = new Vector3(0f, -9.81f, 0f); }

        internal static void Simulate(float dt) {
            foreach (Object o in Object.live.ToArray())
                if (o is Rigidbody rb && rb && !rb.isKinematic && rb.gameObject.activeInHierarchy) rb.Step(dt);
        }

        static List<Collider> Candidates(int mask, QueryTriggerInteraction q) {
            var list = new List<Collider>();
            foreach (Object o in Object.live)
                if (o is Collider c && c.enabled && c.gameObject.activeInHierarchy && (mask & (1 << c.gameObject.layer)) != 0
                    && !(c.isTrigger && q == QueryTriggerInteraction.Ignore)) list.Add(c);
            return list;
        }

        static float A(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;
        static Vector3 Clamp(Vector3 p, Vector3 lo, Vector3 hi) =>
            new Vector3(Math.Clamp(p.x, lo.x, hi.x), Math.Clamp(p.y, lo.y, hi.y), Math.Clamp(p.z, lo.z, hi.z));

        // Slab test of a ray against [lo, hi]: entry distance (below 0 when it starts inside) and entry face normal.
        static bool Slab(Vector3 o, Vector3 d, Vector3 lo, Vector3 hi, out float tIn, out Vector3 n) {
            tIn = float.NegativeInfinity;
            float tOut = float.PositiveInfinity;
            n = Vector3.zero;
            for (int i = 0; i < 3; i++) {
                float oi = A(o, i), di = A(d, i);
                if (Math.Abs(di) < 1e-9f) {
                    if (oi < A(lo, i) || oi > A(hi, i)) return false;
                    continue;
                }
                float t1 = (A(lo, i) - oi) / di, t2 = (A(hi, i) - oi) / di;
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tIn) {
                    tIn = t1;
                    float s = di > 0f ? -1f : 1f;
                    n = new Vector3(i == 0 ? s : 0f, i == 1 ? s : 0f, i == 2 ? s : 0f);
                }
                tOut = Math.Min(tOut, t2);
            }
            return tIn <= tOut && tOut >= 0f;
        }

        // Sweeps the box [o + lo, o + hi] along dir (a ray when both are zero); sorted by distance. A sphere or capsule
        // sweeps as its bounding box. Colliders it starts in are skipped, or (startHits) reported Unity's way:
        // distance 0, point zero, normal against the sweep.
        static RaycastHit[] Sweep(Vector3 o, Vector3 lo, Vector3 hi, Vector3 dir, float max, int mask, QueryTriggerInteraction q, bool startHits) {
            dir = dir.normalized;
            var hits = new List<RaycastHit>();
            foreach (Collider c in Candidates(mask, q)) {
                Bounds b = c.bounds;
                if (!Slab(o, dir, b.min - hi, b.max - lo, out float t, out Vector3 n)) continue;
                if (t < 0f) {
                    if (startHits) hits.Add(new RaycastHit { collider = c, normal = -dir });
                } else if (t <= max) {
                    Vector3 at = o + dir * t + (lo + hi) * 0.5f;
                    hits.Add(new RaycastHit { collider = c, distance = t, normal = n, point = Clamp(at, b.min, b.max) });
                }
            }
            // Hits are sorted nearest first here. Unity returns RaycastAll and CapsuleCastAll hits
            // in no guaranteed order.
            hits.Sort((x, y) => x.distance.CompareTo(y.distance));
            return hits.ToArray();
        }

        static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) {
            RaycastHit[] all = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = all.Length > 0 ? all[0] : default;
            return all.Length > 0;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Sweep(origin, Vector3.zero, Vector3.zero, direction, maxDistance, layerMask, queryTriggerInteraction, false);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) {
            Vector3 r = Vector3.one * radius;
            RaycastHit[] all = Sweep(origin, -r, r, direction, maxDistance, layerMask, queryTriggerInteraction, false);
            hitInfo = all.Length > 0 ? all[0] : default;
            return all.Length > 0;
        }

        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) {
            Vector3 r = Vector3.one * radius, span = point2 - point1;
            return Sweep(point1, Min(span, Vector3.zero) - r, Max(span, Vector3.zero) + r, direction, maxDistance, layerMask, queryTriggerInteraction, true);
        }

        // The capsule as its bounding box.
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) {
            Vector3 r = Vector3.one * radius, lo = Min(point0, point1) - r, hi = Max(point0, point1) + r;
            return Candidates(layerMask, queryTriggerInteraction).FindAll(c => {
                Bounds b = c.bounds;
                return lo.x <= b.max.x && hi.x >= b.min.x && lo.y <= b.max.y && hi.y >= b.min.y && lo.z <= b.max.z && hi.z >= b.min.z;
            }).ToArray();
        }

        // Separating axes between the oriented box and each collider's bounds.
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction queryTriggerInteraction) {
            Vector3[] a = { orientation * Vector3.right, orientation * Vector3.up, orientation * Vector3.forward };
            Vector3[] w = { Vector3.right, Vector3.up, Vector3.forward };
            var axes = new List<Vector3>(a);
            axes.AddRange(w);
            foreach (Vector3 x in a) foreach (Vector3 y in w) axes.Add(Vector3.Cross(x, y));
            return Candidates(layerMask, queryTriggerInteraction).FindAll(c => {
                Bounds b = c.bounds;
                Vector3 d = b.center - center, e = b.extents;
                foreach (Vector3 ax in axes) {
                    if (ax.sqrMagnitude < 1e-8f) continue;
                    float ra = halfExtents.x * Math.Abs(Vector3.Dot(a[0], ax)) + halfExtents.y * Math.Abs(Vector3.Dot(a[1], ax)) + halfExtents.z * Math.Abs(Vector3.Dot(a[2], ax));
                    float rb = e.x * Math.Abs(ax.x) + e.y * Math.Abs(ax.y) + e.z * Math.Abs(ax.z);
                    if (Math.Abs(Vector3.Dot(d, ax)) > ra + rb) return false;
                }
                return true;
            }).ToArray();
        }
    }
}
