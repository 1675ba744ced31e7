// Stand-in for UnityEngine's rendering types: meshes, materials, textures and renderers as plain holders of what is set; nothing is drawn.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering {
    public enum IndexFormat { UInt32 = 1 }
    public enum ShadowCastingMode { On = 1 }
}

namespace UnityEngine {
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum FilterMode { Bilinear = 1 }
    public enum TextureWrapMode { Repeat = 0 }
    public enum LineTextureMode { }

    public struct BoneWeight {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public sealed class Mesh : Object {
        // Arrays are copied on the way in and out, as Unity's accessors do.
        static T[] Copy<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();
        Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        Color[] cols = new Color[0];
        BoneWeight[] weights = new BoneWeight[0];
        Matrix4x4[] binds = new Matrix4x4[0];
        Vector2[][] uvs = new Vector2[8][];
        List<int[]> subs = new List<int[]> { new int[0] };

        public Rendering.IndexFormat indexFormat;
        public bool isReadable => true;
        public Bounds bounds;
        public int vertexCount => verts.Length;
        public Vector3[] vertices { get => Copy(verts); set => verts = Copy(value); }
        public Vector3[] normals { get => Copy(norms); set => norms = Copy(value); }
        public Color[] colors { get => Copy(cols); set => cols = Copy(value); }
        public Vector2[] uv { get => Copy(uvs[0]); set => uvs[0] = Copy(value); }
        public BoneWeight[] boneWeights { get => Copy(weights); set => weights = Copy(value); }
        public Matrix4x4[] bindposes { get => Copy(binds); set => binds = Copy(value); }

        public int subMeshCount {
            get => subs.Count;
            set { while (subs.Count > value) subs.RemoveAt(subs.Count - 1); while (subs.Count < value) subs.Add(new int[0]); }
        }
        // All submeshes' indices; setting makes one submesh.
        public int[] triangles {
            get => subs.SelectMany(s => s).ToArray();
            set { subs = new List<int[]> { Copy(value) }; }
        }
        public int[] GetTriangles(int submesh) => Copy(subs[submesh]);
        public void SetTriangles(int[] triangles, int submesh) => subs[submesh] = Copy(triangles);
        public void SetTriangles(List<int> triangles, int submesh) => subs[submesh] = triangles.ToArray();

        public void GetUVs(int channel, List<Vector2> uvs) { uvs.Clear(); if (this.uvs[channel] != null) uvs.AddRange(this.uvs[channel]); }
        public void SetUVs(int channel, List<Vector2> uvs) => this.uvs[channel] = uvs.ToArray();

        public void Clear() {
            verts = new Vector3[0]; norms = new Vector3[0]; cols = new Color[0]; weights = new BoneWeight[0];
            uvs = new Vector2[8][]; subs = new List<int[]> { new int[0] };
        }
        public void MarkDynamic() { }
        /// <summary>
        /// Does nothing. Unity computes per-vertex tangents from the normals and UVs, while this
        /// stub keeps no tangents at all.
        /// </summary>
        public void RecalculateTangents() { }

        public void RecalculateBounds() {
            if (verts.Length == 0) { bounds = default; return; }
            bounds = new Bounds(verts[0], Vector3.zero);
            foreach (Vector3 v in verts) bounds.Encapsulate(v);
        }

        // Area-weighted face normals summed per vertex.
        public void RecalculateNormals() {
            var n = new Vector3[verts.Length];
            foreach (int[] s in subs)
                for (int t = 0; t + 2 < s.Length; t += 3) {
                    Vector3 f = Vector3.Cross(verts[s[t + 1]] - verts[s[t]], verts[s[t + 2]] - verts[s[t]]);
                    n[s[t]] += f; n[s[t + 1]] += f; n[s[t + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
        }

        internal override void CopyFrom() { uvs = (Vector2[][])uvs.Clone(); subs = new List<int[]>(subs); }
    }

    public class Texture : Object {
        public int width, height;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
    }

    public sealed class Texture2D : Texture {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { this.width = width; this.height = height; }
        /// <summary>
        /// Copies nothing. Unity reads the given rectangle of the active RenderTexture into this
        /// texture, while this stub holds no pixel data.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY) { }
        public void Apply() { }
    }

    public sealed class RenderTexture : Texture {
        public static RenderTexture active;
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) =>
            new RenderTexture { width = width, height = height };
        public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
    }

    public static class Graphics {
        /// <summary>
        /// Draws nothing, so dest stays untouched. Unity copies source into dest using the scale
        /// and offset.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset) { }
    }

    public static class Resources {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.live.OfType<T>().ToArray();
    }

    public class Material : Object {
        public Texture mainTexture;
        public Vector2 mainTextureScale = Vector2.one, mainTextureOffset;
        public Color color = Color.white;
        // A null source gives a blank material (the stand-in has no shaders to start from).
        public Material(Material source) {
            if (source == null) return;
            name = source.name; mainTexture = source.mainTexture; color = source.color;
            mainTextureScale = source.mainTextureScale; mainTextureOffset = source.mainTextureOffset;
        }
    }

    public class Renderer : Component {
        public bool enabled = true, receiveShadows = true;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public Material[] sharedMaterials = new Material[0];
        public Material sharedMaterial {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set { if (sharedMaterials.Length == 0) sharedMaterials = new Material[1]; sharedMaterials[0] = value; }
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
    }

    public class MeshFilter : Component {
        public Mesh sharedMesh;
    }

    public class LineRenderer : Renderer {
        public bool useWorldSpace = true;
        public LineTextureMode textureMode;
        public float widthMultiplier = 1f, startWidth = 1f, endWidth = 1f;
        public int numCornerVertices;
        Vector3[] points = new Vector3[0];
        public int positionCount {
            get => points.Length;
            set => System.Array.Resize(ref points, value);
        }
        public void SetPositions(Vector3[] positions) {
            for (int i = 0; i < positions.Length && i < points.Length; i++) points[i] = positions[i];
        }
        public Vector3 GetPosition(int index) => points[index];
    }
}
