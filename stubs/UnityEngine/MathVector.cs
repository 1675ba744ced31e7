// Stand-in for UnityEngine's Vector2, Vector3 and Vector4: the members the plug-in calls, as Unity documents them.
using System;
#pragma warning disable CS0660, CS0661

namespace UnityEngine {
    /// <summary>
    /// Unlike Unity's Vector2, this one overrides neither ToString nor Equals and GetHashCode, and
    /// has no == operator, so printing it gives the type name and Equals is the default value-type
    /// compare.
    /// </summary>
    public struct Vector2 {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public float magnitude => MathF.Sqrt(x * x + y * y);
        public static Vector2 Min(Vector2 a, Vector2 b) => new Vector2(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y));
        public static Vector2 Max(Vector2 a, Vector2 b) => new Vector2(Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
    }

    /// <summary>
    /// Equals and GetHashCode stay the default value-type versions here, whereas Unity's Vector3
    /// overrides them to compare the three components exactly.
    /// </summary>
    public struct Vector3 {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 back => new Vector3(0f, 0f, -1f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized {
            get { float m = magnitude; return m > 1e-5f ? this / m : zero; }
        }
        public void Normalize() => this = normalized;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        // Unity's approximate compare: squared distance below 1e-10.
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) =>
            new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
        public static float Angle(Vector3 from, Vector3 to) {
            float den = MathF.Sqrt(from.sqrMagnitude * to.sqrMagnitude);
            if (den < 1e-15f) return 0f;
            return MathF.Acos(Mathf.Clamp(Dot(from, to) / den, -1f, 1f)) * Mathf.Rad2Deg;
        }
        public static float SignedAngle(Vector3 from, Vector3 to, Vector3 axis) =>
            Angle(from, to) * Mathf.Sign(Dot(axis, Cross(from, to)));
        public static Vector3 ProjectOnPlane(Vector3 v, Vector3 normal) {
            float sq = Dot(normal, normal);
            return sq < 1e-15f ? v : v - normal * (Dot(v, normal) / sq);
        }
        // Turns the direction by at most maxRadians and moves the length by at most maxMagnitude.
        public static Vector3 RotateTowards(Vector3 current, Vector3 target, float maxRadians, float maxMagnitude) {
            float cm = current.magnitude, tm = target.magnitude;
            float m = cm + Mathf.Clamp(tm - cm, -maxMagnitude, maxMagnitude);
            if (cm < 1e-5f || tm < 1e-5f) return current + Vector3.ClampLength(target - current, maxMagnitude);
            float ang = MathF.Acos(Mathf.Clamp(Dot(current, target) / (cm * tm), -1f, 1f));
            return Turn(current / cm, target / tm, Mathf.Min(maxRadians, ang)) * m;
        }
        // Direction and length both interpolate: the direction along the great circle.
        public static Vector3 Slerp(Vector3 a, Vector3 b, float t) {
            t = Mathf.Clamp01(t);
            float am = a.magnitude, bm = b.magnitude;
            if (am < 1e-5f || bm < 1e-5f) return Lerp(a, b, t);
            float ang = MathF.Acos(Mathf.Clamp(Dot(a, b) / (am * bm), -1f, 1f));
            return Turn(a / am, b / bm, ang * t) * (am + (bm - am) * t);
        }
        static Vector3 ClampLength(Vector3 v, float max) => v.sqrMagnitude > max * max ? v.normalized * max : v;
        // Unit direction a turned by rad radians toward unit direction b.
        static Vector3 Turn(Vector3 a, Vector3 b, float rad) {
            Vector3 axis = Cross(a, b);
            if (axis.sqrMagnitude < 1e-12f) {
                if (Dot(a, b) > 0f) return a;
                axis = Cross(a, MathF.Abs(a.x) < 0.9f ? right : up);
            }
            return Quaternion.AngleAxis(rad * Mathf.Rad2Deg, axis) * a;
        }
    }

    /// <summary>
    /// Unlike Unity's Vector4, ToString is not overridden here, so printing it gives the type name.
    /// </summary>
    public struct Vector4 {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }
}
