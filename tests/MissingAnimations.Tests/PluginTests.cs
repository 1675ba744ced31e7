/*
 * Checks the plug-in end to end through the World harness. Loading it should write the full config
 * file, install Harmony patches under its own id, and add its components to every spawned player.
 * A constructor that throws while a player is being equipped should leave no plug-in component
 * behind. The game's own mount path should still seat a rider with the real saddle after that
 * failure.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace MissingAnimations.Tests {
    public class PluginTests {
        [Fact]
        public void LoadingWritesEverySettingPatchesAndEquipsPlayers() {
            using var world = new World();
            string cfg = File.ReadAllText(world.ConfigPath);
            foreach (string key in new[] { "[General]", "AllAnimations = true", "SitDownSpeed = 2", "[Seats]", "ChairSitSpeed = 0.7", "BathtubUndress = true",
                "[Beds]", "LieDownSpeed = 0.8", "[Mounts]", "HandsOnReins = true", "[Ships]", "BoardingSpeedAshlands = 1.4", "[Carts]", "TieKnot = true",
                "[Water]", "DiveUnderwaterSpeed = 1", "# Acceptable value range: From 0.3 to 2" })
                Assert.Contains(key, cfg);
            // Counts setting lines as uncommented lines containing " = ", so adding or removing
            // any setting changes the expected 41.
            Assert.Equal(41, cfg.Split('\n').Count(l => l.Contains(" = ") && !l.StartsWith("#")));
            Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(Chair), "Interact")).Owners, o => o == "com.renritix.missinganimations");
            Assert.NotEmpty(Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), "AttachStop")).Postfixes);

            // Spawned after loading, so these components must come from equipping new players and
            // not from existing ones.
            Player p = World.Spawn(Vector3.zero, Vector3.forward);
            Assert.True(p.GetComponent<Sitter>() && p.GetComponent<Sleeper>() && p.GetComponent<Climber>() && p.GetComponent<Dismounter>()
                && p.GetComponent<RiderHands>() && p.GetComponent<Helmsman>() && p.GetComponent<ShipBoarder>() && p.GetComponent<CartHarness>()
                && p.GetComponent<Diver>() && p.GetComponent<PoseStream>());
        }

        /// <summary>
        /// Finds any component whose type lives in the plug-in's assembly, reached through
        /// MotionSettings, so every plug-in component counts without naming each one.
        /// </summary>
        static bool Equipped(Player p) => p.GetComponents<Component>().Any(c => c.GetType().Assembly == typeof(MotionSettings).Assembly);
        /// <summary>
        /// Used as a Harmony prefix on the Helmsman constructor, so every Helmsman built while it
        /// is patched throws partway through equipping.
        /// </summary>
        static void Throw() => throw new System.MissingFieldException("Character", "m_moveDir");

        [Fact]
        public void InitFailingWhileEquippingAPlayerLeavesNothingOfThePlugin() {
            using var world = new World();
            // Spawned while the first plug-in is alive, so p starts equipped and must be stripped
            // by the destroy and the failed reload.
            Player p = World.Spawn(new Vector3(-1.3f, 0f, 0f), Vector3.right);
            Object.Destroy(world.Plugin);
            var fail = new Harmony("tests.initfails");
            fail.Patch(AccessTools.Constructor(typeof(Helmsman)), new HarmonyMethod(typeof(PluginTests), nameof(Throw)));
            // The finally block removes the throwing prefix even when AddComponent throws, so it
            // cannot reach later tests.
            try { world.Manager.AddComponent<MissingAnimationsPlugin>(); } finally { fail.UnpatchAll(fail.Id); }
            Assert.False(Equipped(p));
            // A player spawned after the failed init must get nothing either.
            Assert.False(Equipped(World.Spawn(new Vector3(3f, 0f, 0f), Vector3.forward)));
            // With the plug-in gone, granting the ride must still attach the rider within 40
            // frames and keep the saddle's real mesh.
            Sadle s = MountTests.Mount("lox", Vector3.zero);
            s.RPC_RequestRespons(0L, true);
            World.Step(p, 40);
            Assert.True(p.IsAttached());
            Assert.Equal("LoxSaddle", s.GetComponent<SkinnedMeshRenderer>().sharedMesh.name);
        }
    }
}
