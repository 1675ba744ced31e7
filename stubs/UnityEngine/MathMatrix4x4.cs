// Stand-in for UnityEngine's Matrix4x4: column vectors (M * v), [row, column] indexing as in Unity.
using N = System.Numerics;

namespace UnityEngine {
    public struct Matrix4x4 {
        N.Matrix4x4 m;   // the same [row, column] elements; its product is the plain one
        Matrix4x4(N.Matrix4x4 m) { this.m = m; }
        public float this[int row, int column] { get => m[row, column]; set => m[row, column] = value; }
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new Matrix4x4(a.m * b.m);
        public Vector3 MultiplyPoint3x4(Vector3 p) => MultiplyVector(p) + new Vector3(m.M14, m.M24, m.M34);
        Vector3 MultiplyVector(Vector3 v) => new Vector3(
            m.M11 * v.x + m.M12 * v.y + m.M13 * v.z,
            m.M21 * v.x + m.M22 * v.y + m.M23 * v.z,
            m.M31 * v.x + m.M32 * v.y + m.M33 * v.z);
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) {
            Vector3 r = q * Vector3.right * s.x, u = q * Vector3.up * s.y, f = q * Vector3.forward * s.z;
            return new Matrix4x4(new N.Matrix4x4(r.x, u.x, f.x, pos.x, r.y, u.y, f.y, pos.y, r.z, u.z, f.z, pos.z, 0f, 0f, 0f, 1f));
        }
    }
}
