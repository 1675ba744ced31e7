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
            Assert.Equal(41, cfg.Split('\n').Count(l => l.Contains(" = ") && !l.StartsWith("#")));
            Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(Chair), "Interact")).Owners, o => o == "com.renritix.missinganimations");
            Assert.NotEmpty(Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), "AttachStop")).Postfixes);

            Player p = World.Spawn(Vector3.zero, Vector3.forward);
            Assert.True(p.GetComponent<Sitter>() && p.GetComponent<Sleeper>() && p.GetComponent<Climber>() && p.GetComponent<Dismounter>()
                && p.GetComponent<RiderHands>() && p.GetComponent<Helmsman>() && p.GetComponent<ShipBoarder>() && p.GetComponent<CartHarness>()
                && p.GetComponent<Diver>() && p.GetComponent<PoseStream>());
        }
    }
}
