/*
 * Builds and caches, per source mesh name and vertex count, a skinned saddle mesh with its rein
 * triangles removed, plus data about the removed part. Read parses an embedded binary resource
 * holding vertices, normals, UVs, bone weights, bind poses, the kept triangle list, ring and trail
 * data and an optional EXT1 block. CopyWithoutRein then tries to clone the live mesh and strip
 * every triangle not in the kept list. Only when that returns null is a new mesh built from the
 * resource. Point skins one resource vertex on the CPU against a given bone array.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace MissingAnimations
{
    /// <summary>
    /// A saddle's skinned mesh without its rein triangles, read from an embedded resource generated offline.
    /// </summary>
    internal sealed class SaddleNoRein
    {
        public Mesh MeshData;
        /// <summary>
        /// Resource positions in bind space, indexed like W; Point uses them.
        /// </summary>
        public Vector3[] V;
        public BoneWeight[] W;
        /// <summary>
        /// Weight indexes these by bone index, so they must line up with the skeleton array passed
        /// to Point.
        /// </summary>
        public Matrix4x4[] Bind;
        public int RingLeft;
        public int RingRight;
        public Vector2 ReinUv;
        public int ReinSubmesh;
        public int[] ReinTris;
        public Vector2[] UV;
        public Color[] Colors;
        /// <summary>
        /// Trails[0] falls back to a one-entry list of RingLeft and Trails[1] to RingRight when the
        /// resource gives no indices.
        /// </summary>
        public int[][] Trails = new int[2][];
        public int[][] Hoops = new int[2][];
        /// <summary>
        /// Sampled rein vertex indices; stays empty unless a build path fills it.
        /// </summary>
        public int[] ReinVerts = new int[0];
        /// <summary>
        /// Second UV channel of the live mesh, cleared when it does not cover every vertex.
        /// </summary>
        public List<Vector2> UV2 = new List<Vector2>();

        /// <summary>
        /// A failed read is stored as null too, so a missing resource is only looked up once.
        /// </summary>
        private static readonly Dictionary<string, SaddleNoRein> cache = new Dictionary<string, SaddleNoRein>();

        public static SaddleNoRein For(Mesh original)
        {
            // The "_noRein" suffix is stripped, so a stripped mesh with the same vertex count maps
            // to the same entry and resource.
            string key = original.name.Replace("_noRein", "") + "_" + original.vertexCount;
            SaddleNoRein s;
            if (cache.TryGetValue(key, out s)) return s;
            s = Read(key + ".bin", original);
            cache[key] = s;
            return s;
        }

        /// <summary>
        /// Returns null when the resource is missing or does not start with the SADL tag.
        /// </summary>
        private static SaddleNoRein Read(string resource, Mesh original)
        {
            using (Stream file = typeof(SaddleNoRein).Assembly.GetManifestResourceStream(resource))
            {
                if (file == null) return null;
                var r = new BinaryReader(file);
                if (new string(r.ReadChars(4)) != "SADL") return null;
                // Header, then per-vertex blocks: positions, normals, UVs, four bone indices per
                // vertex, four weights per vertex; then the bind matrices and the kept index list.
                int n = r.ReadInt32(), tris = r.ReadInt32(), binds = r.ReadInt32();

                var s = new SaddleNoRein();
                s.V = new Vector3[n];
                var normals = new Vector3[n];
                var uv = new Vector2[n];
                for (int i = 0; i < n; i++) s.V[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                for (int i = 0; i < n; i++) normals[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                for (int i = 0; i < n; i++) uv[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
                s.UV = uv;
                var bones = new int[n * 4];
                for (int i = 0; i < bones.Length; i++) bones[i] = r.ReadInt32();
                var weights = new float[n * 4];
                for (int i = 0; i < weights.Length; i++) weights[i] = r.ReadSingle();

                s.Bind = new Matrix4x4[binds];
                for (int i = 0; i < binds; i++)
                {
                    var m = new Matrix4x4();
                    // e / 4 is the row and e % 4 the column, so the 16 floats fill rows first.
                    for (int e = 0; e < 16; e++) m[e / 4, e % 4] = r.ReadSingle();
                    s.Bind[i] = m;
                }
                var idx = new int[tris];
                for (int i = 0; i < tris; i++) idx[i] = r.ReadInt32();
                s.RingLeft = r.ReadInt32();
                s.RingRight = r.ReadInt32();
                s.ReinUv = new Vector2(r.ReadSingle(), r.ReadSingle());
                for (int h = 0; h < 2; h++)
                {
                    // A count is read only while bytes remain, so a stream ending here yields
                    // empty lists.
                    int count = r.BaseStream.Position < r.BaseStream.Length ? r.ReadInt32() : 0;
                    var trail = new int[count];
                    for (int i = 0; i < count; i++) trail[i] = r.ReadInt32();
                    s.Trails[h] = count > 0 ? trail : new int[] { h == 0 ? s.RingLeft : s.RingRight };
                }
                for (int h = 0; h < 2; h++)
                {
                    int count = r.BaseStream.Position < r.BaseStream.Length ? r.ReadInt32() : 0;
                    var hoop = new int[count];
                    for (int i = 0; i < count; i++) hoop[i] = r.ReadInt32();
                    s.Hoops[h] = hoop;
                }

                List<int[]> submeshes = null;
                // The optional EXT1 block adds per-submesh index lists, rein triangle indices and,
                // when its flag is non-zero, per-vertex colours.
                if (r.BaseStream.Length - r.BaseStream.Position >= 4)
                {
                    var tag = r.ReadBytes(4);
                    if (tag[0] == 'E' && tag[1] == 'X' && tag[2] == 'T' && tag[3] == '1')
                    {
                        int subs = r.ReadInt32();
                        submeshes = new List<int[]>();
                        for (int sb = 0; sb < subs; sb++)
                        {
                            int c = r.ReadInt32();
                            var part = new int[c];
                            for (int t = 0; t < c; t++) part[t] = r.ReadInt32();
                            submeshes.Add(part);
                        }
                        int reinC = r.ReadInt32();
                        s.ReinTris = new int[reinC];
                        for (int t = 0; t < reinC; t++) s.ReinTris[t] = r.ReadInt32();
                        if (r.ReadInt32() != 0)
                        {
                            s.Colors = new Color[n];
                            for (int i = 0; i < n; i++) s.Colors[i] = new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                        }
                    }
                }

                // Built after parsing because bone indices and weights are stored in separate
                // blocks.
                s.W = new BoneWeight[n];
                for (int i = 0; i < n; i++)
                    s.W[i] = new BoneWeight
                    {
                        boneIndex0 = bones[i * 4], boneIndex1 = bones[i * 4 + 1], boneIndex2 = bones[i * 4 + 2], boneIndex3 = bones[i * 4 + 3],
                        weight0 = weights[i * 4], weight1 = weights[i * 4 + 1], weight2 = weights[i * 4 + 2], weight3 = weights[i * 4 + 3]
                    };

                // The live mesh is preferred. When the copy succeeds, it replaces ReinSubmesh,
                // ReinTris and ReinVerts from the EXT1 block with values from the live mesh, and
                // Colors too when the live colours cover every vertex.
                s.MeshData = CopyWithoutRein(original, idx, s);
                if (!s.MeshData)
                {
                    var mesh = new Mesh { name = original.name + "_noRein" };
                    // 16-bit indices cannot address this many vertices, so 32-bit indices are
                    // used.
                    if (n > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                    mesh.vertices = s.V;
                    mesh.normals = normals;
                    mesh.uv = uv;
                    mesh.boneWeights = s.W;
                    mesh.bindposes = s.Bind;
                    if (submeshes != null && submeshes.Count > 0)
                    {
                        mesh.subMeshCount = submeshes.Count;
                        for (int sm = 0; sm < submeshes.Count; sm++) mesh.SetTriangles(submeshes[sm], sm);
                        if (s.Colors != null) mesh.colors = s.Colors;
                        // The rein submesh is the one with the most index entries in the rein set.
                        // Ties keep the lower submesh, and without ReinTris it stays 0.
                        int bestC = 0, bestI = 0;
                        if (s.ReinTris != null)
                        {
                            var reinSet = new HashSet<int>(s.ReinTris);
                            for (int sm = 0; sm < submeshes.Count; sm++)
                            {
                                int c = 0;
                                foreach (int t in submeshes[sm]) if (reinSet.Contains(t)) c++;
                                if (c > bestC) { bestC = c; bestI = sm; }
                            }
                            // Sampled down to about eighty vertices.
                            var all = new List<int>(reinSet);
                            var sample = new List<int>();
                            // The step is count / 80, at least 1: 400 rein vertices give step 5
                            // and 80 samples, 170 give step 2 and 85.
                            for (int i = 0; i < all.Count; i += Mathf.Max(1, all.Count / 80)) sample.Add(all[i]);
                            s.ReinVerts = sample.ToArray();
                        }
                        s.ReinSubmesh = bestI;
                    }
                    else
                    {
                        // Without EXT1 submeshes, the kept index list becomes one submesh.
                        mesh.triangles = idx;
                    }
                    mesh.RecalculateTangents();
                    mesh.bounds = original.bounds;
                    s.MeshData = mesh;
                }
                return s;
            }
        }

        /// <summary>
        /// Clones the original and, per submesh, keeps only triangles whose vertex set appears in
        /// stay; every other triangle counts as rein. An unreadable mesh or any exception gives
        /// null, so Read falls back to the resource mesh.
        /// </summary>
        private static Mesh CopyWithoutRein(Mesh original, int[] stay, SaddleNoRein saddle)
        {
            try
            {
                if (!original || !original.isReadable) return null;
                var keep = new HashSet<long>();
                for (int t = 0; t + 2 < stay.Length; t += 3) keep.Add(Key(stay[t], stay[t + 1], stay[t + 2]));

                var mesh = Object.Instantiate(original);
                mesh.name = original.name + "_noRein";
                int main = 0, mainN = -1;
                var used = new HashSet<int>();
                var reinTris = new List<int>();
                for (int sm = 0; sm < mesh.subMeshCount; sm++)
                {
                    var old = original.GetTriangles(sm);
                    var cleaned = new List<int>(old.Length);
                    int reinN = 0;
                    for (int t = 0; t + 2 < old.Length; t += 3)
                    {
                        if (keep.Contains(Key(old[t], old[t + 1], old[t + 2])))
                        {
                            cleaned.Add(old[t]); cleaned.Add(old[t + 1]); cleaned.Add(old[t + 2]);
                        }
                        else
                        {
                            reinN++;
                            used.Add(old[t]); used.Add(old[t + 1]); used.Add(old[t + 2]);
                            reinTris.Add(old[t]); reinTris.Add(old[t + 1]); reinTris.Add(old[t + 2]);
                        }
                    }
                    mesh.SetTriangles(cleaned, sm);
                    // mainN starts at -1, so submesh 0 is chosen when nothing is removed, and ties
                    // keep the earlier submesh.
                    if (reinN > mainN) { mainN = reinN; main = sm; }
                }
                saddle.ReinSubmesh = main;
                saddle.ReinTris = reinTris.ToArray();
                var colours = original.colors;
                if (colours != null && colours.Length == original.vertexCount) saddle.Colors = colours;
                original.GetUVs(1, saddle.UV2);
                if (saddle.UV2.Count != original.vertexCount) saddle.UV2.Clear();
                var touched = new List<int>(used);
                var sampleV = new List<int>();
                for (int i = 0; i < touched.Count; i += Mathf.Max(1, touched.Count / 80)) sampleV.Add(touched[i]);
                saddle.ReinVerts = sampleV.ToArray();
                mesh.bounds = original.bounds;
                return mesh;
            }
            catch (System.Exception) { return null; }
        }

        /// <summary>
        /// Sorts the three indices and packs them at 21 bits each, so (7, 3, 5) and (5, 7, 3) both
        /// give (3 &lt;&lt; 42) | (5 &lt;&lt; 21) | 7. Winding and starting corner therefore do not
        /// matter. Keys stay distinct only for indices below 2097152.
        /// </summary>
        private static long Key(int a, int b, int c)
        {
            int lo = Mathf.Min(a, Mathf.Min(b, c)), hi = Mathf.Max(a, Mathf.Max(b, c));
            int mi = a + b + c - lo - hi;
            return ((long)lo << 42) | ((long)mi << 21) | (long)hi;
        }

        /// <summary>
        /// Linear blend skinning: each of the four influences maps V[i] through the bone's world
        /// matrix times its bind pose and scales it by its weight. The sum is the world position.
        /// Skipped influences are not renormalised, so missing bones pull the point toward the
        /// origin.
        /// </summary>
        public Vector3 Point(int i, Transform[] skeleton)
        {
            var bw = W[i];
            var v = V[i];
            return Vector3.zero
                + Weight(skeleton, bw.boneIndex0, bw.weight0, v)
                + Weight(skeleton, bw.boneIndex1, bw.weight1, v)
                + Weight(skeleton, bw.boneIndex2, bw.weight2, v)
                + Weight(skeleton, bw.boneIndex3, bw.weight3, v);
        }

        private Vector3 Weight(Transform[] skeleton, int bone, float w, Vector3 v)
        {
            // Non-positive weights, out-of-range indices and null or destroyed bones contribute
            // nothing.
            if (w <= 0f || bone < 0 || bone >= skeleton.Length || !skeleton[bone]) return Vector3.zero;
            return (skeleton[bone].localToWorldMatrix * Bind[bone]).MultiplyPoint3x4(v) * w;
        }
    }
}
