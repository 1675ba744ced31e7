using System;
using System.IO;
using System.Linq;
using MissingAnimations;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MissingAnimations.Tests {
    /// <summary>
    /// One scene of the stand-in game with the plug-in loaded as examples/Host loads it: a fresh config folder, a floor, and
    /// a manager object given MissingAnimationsPlugin. Disposing destroys the plug-in and the scene.
    /// </summary>
    internal sealed class World : IDisposable {
        internal readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "ma-tests", Guid.NewGuid().ToString("N"));
        internal readonly GameObject Manager;
        internal MissingAnimationsPlugin Plugin => Manager.GetComponent<MissingAnimationsPlugin>();
        internal string ConfigPath => Path.Combine(ConfigDir, "com.renritix.missinganimations.cfg");

        /// <param name="config">Lines written into the .cfg before the plug-in loads, e.g. "[Seats]", "Chairs = false".</param>
        internal World(params string[] config) {
            Frame.Reset();
            Directory.CreateDirectory(ConfigDir);
            if (config.Length > 0) File.WriteAllLines(ConfigPath, config);
            Environment.SetEnvironmentVariable("BEPINEX_CONFIG_PATH", ConfigDir);
            Box("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(40f, 1f, 40f));
            Manager = new GameObject("BepInEx_Manager");
            Manager.AddComponent<MissingAnimationsPlugin>();
        }

        internal static BoxCollider Box(string name, Vector3 center, Vector3 size, Transform parent = null) {
            var box = new GameObject(name).AddComponent<BoxCollider>();
            if (parent) box.transform.SetParent(parent, false);
            box.transform.position = center;
            box.size = size;
            return box;
        }

        /// <summary>A seat piece at <paramref name="at"/> facing +z: a 0.45 m box with its attach point on top.</summary>
        internal static Chair Chair(string name, Vector3 at, string animation = "attach_chair") {
            var piece = new GameObject(name);
            piece.AddComponent<Piece>();
            piece.transform.position = at;
            Box("seat", at + new Vector3(0f, 0.22f, 0f), new Vector3(0.5f, 0.45f, 0.5f), piece.transform);
            var point = new GameObject("attach").transform;
            point.SetParent(piece.transform, false);
            point.localPosition = new Vector3(0f, 0.45f, 0f);
            var c = piece.AddComponent<Chair>();
            c.m_attachPoint = point;
            c.m_attachAnimation = animation;
            return c;
        }

        /// <summary>The local player, standing at <paramref name="at"/> and facing <paramref name="facing"/>.</summary>
        internal static Player Spawn(Vector3 at, Vector3 facing) => Player.Spawn(at, Quaternion.LookRotation(facing, Vector3.up));

        /// <summary>Frames with the game's input for each, as its player controller hands it on.</summary>
        internal static void Step(Player p, int frames, Vector3 move = default, bool jump = false) {
            for (int i = 0; i < frames; i++) {
                if (p) p.SetControls(move, false, false, false, false, false, false, jump && i == 0, false, false, false, false);
                Frame.Step(0.02f);
            }
        }

        internal static Transform Bone(Player p, string name) => p.GetComponentsInChildren<Transform>(true).First(t => t.name == name);

        public void Dispose() {
            if (Manager) UnityEngine.Object.Destroy(Manager);
            Frame.Reset();
            Environment.SetEnvironmentVariable("BEPINEX_CONFIG_PATH", null);
            try { Directory.Delete(ConfigDir, true); } catch (IOException) { }
        }
    }

    /// <summary>Sitter's private clip state, read by the seat and bath tests.</summary>
    internal static class SitterProbe {
        internal static object F(Sitter s, string n) => typeof(Sitter).GetField(n, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(s);
        internal static float T(Sitter s) => (float)F(s, "t");
        internal static float Rate(Player p) { Sitter s = p.GetComponent<Sitter>(); float a = T(s); World.Step(p, 1); return (T(s) - a) / 0.02f; }
    }
}
