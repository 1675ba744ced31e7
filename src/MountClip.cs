using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace MissingAnimations {
    // A recorded clip: per key the hips position and every bone's rotation, in the attach point's space.
    internal sealed class MountClip {
        const int Tag = 0x50494C43; // "CLIP"
        // Misses are cached too, so a missing resource is asked for once.
        static readonly Dictionary<string, MountClip> cache = new Dictionary<string, MountClip>();

        internal string[] Names;
        internal float[] Times;
        internal Vector3[] Hips;
        internal Quaternion[,] Rotations; // [key, bone]
        internal float End, Settled, Ground;

        // Side -1 is the recorded side, +1 the mirrored "Other" file.
        internal static MountClip For(float side, string name) {
            string file = name + (side > 0 ? "Other" : "") + ".bin";
            if (cache.TryGetValue(file, out MountClip c)) return c;
            try {
                using (Stream s = AnimFiles.Open(file)) c = s != null ? Read(s) : null;
            } catch (Exception e) {
                Debug.LogWarning("[MissingAnimations] Clip " + file + " unavailable: " + e.Message);
                c = null;
            }
            cache[file] = c;
            return c;
        }

        // A wrong tag reads as absent; a bad count or order throws and is logged by For.
        static MountClip Read(Stream s) {
            using (BinaryReader r = new BinaryReader(s, Encoding.ASCII)) {
                if (r.ReadInt32() != Tag) return null;
                int nb = r.ReadInt32(), nk = r.ReadInt32();
                if (nb <= 0 || nk <= 0) throw new InvalidDataException("empty clip");
                MountClip c = new MountClip { Settled = r.ReadSingle(), Ground = r.ReadSingle() };
                c.Names = new string[nb];
                for (int i = 0; i < nb; i++) c.Names[i] = Encoding.ASCII.GetString(r.ReadBytes(r.ReadByte()));
                c.Times = new float[nk];
                c.Hips = new Vector3[nk];
                c.Rotations = new Quaternion[nk, nb];
                for (int k = 0; k < nk; k++) {
                    c.Times[k] = r.ReadSingle();
                    if (k > 0 && c.Times[k] < c.Times[k - 1]) throw new InvalidDataException("times out of order");
                    c.Hips[k] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    for (int b = 0; b < nb; b++)
                        c.Rotations[k, b] = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()).normalized;
                }
                c.End = c.Times[nk - 1];
                return c;
            }
        }

        // Fractional key index: times {0, 0.1, 0.2} at 0.15 give 1.5; clamped to the first and last key.
        internal float Frame(float t) {
            int i = Array.BinarySearch(Times, t);
            if (i >= 0) return i;
            int next = ~i;
            if (next <= 0) return 0f;
            if (next >= Times.Length) return Times.Length - 1;
            return next - 1 + Mathf.InverseLerp(Times[next - 1], Times[next], t);
        }

        // Index-aligned with Names; a name not found stays null, a repeated one binds to the first match.
        internal Transform[] Bind(Transform hips) {
            if (!hips) return null;
            Transform[] all = hips.GetComponentsInChildren<Transform>(true);
            Transform[] bones = new Transform[Names.Length];
            bool found = false;
            for (int i = 0; i < Names.Length; i++) {
                string n = Names[i];
                bones[i] = Array.Find(all, b => b.name == n);
                if (bones[i] && n == "Hips") found = true;
            }
            return found ? bones : null;
        }
    }
}
