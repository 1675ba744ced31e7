/*
 * Tests rein drawing on a ridden saddle. Once the rider is seated, the saddle's skinned mesh is
 * swapped for its "_noRein" mesh, and a mesh named MissingAnimations_ReinBent or
 * MissingAnimations_Rein is drawn from two points on the saddle to the rider's palms. The tests
 * cover when this starts relative to the Climber, the tube fallback and the no-swap case, and
 * putting the real saddle back when the feature is switched off or the rider dismounts or dies.
 * They also check that a remote copy's hands are the ones the reins follow.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace MissingAnimations.Tests {
    public class ReinTests {
        /// <summary>
        /// Resources.FindObjectsOfTypeAll includes inactive objects, and SingleOrDefault throws if
        /// two rein drawings exist.
        /// </summary>
        static MeshFilter Drawing() => Resources.FindObjectsOfTypeAll<MeshFilter>().SingleOrDefault(f => f.name == "MissingAnimations_Rein");
        static string Shown(Sadle s) => s.GetComponent<SkinnedMeshRenderer>().sharedMesh.name;

        /// <summary>
        /// A point 6 cm past the hand bone along the forearm-to-hand direction.
        /// </summary>
        static Vector3 Palm(Player p, string side) {
            Vector3 h = World.Bone(p, side + "Hand").position, f = World.Bone(p, side + "ForeArm").position;
            return h + (h - f).normalized * 0.06f;
        }

        // How far the drawn rein comes to a point.
        static float Gap(MeshFilter d, Vector3 at) => d.sharedMesh.vertices.Min(v => (d.transform.TransformPoint(v) - at).magnitude);

        /// <summary>
        /// Steps three frames before spawning so the saddle is set up; the rider stands 1.3 m to
        /// its left facing it, and the RPC grants the ride.
        /// </summary>
        static (Player, Sadle) Ride(string mesh = "LoxSaddle", int verts = 20, bool reins = true) {
            Sadle s = MountTests.Mount("lox", Vector3.zero, mesh, verts, reins);
            World.Step(null, 3);
            Player p = World.Spawn(new Vector3(-1.3f, 0f, 0f), Vector3.right);
            s.RPC_RequestRespons(0L, true);
            return (p, s);
        }

        [Fact]
        public void RidingSwapsInTheReinlessSaddleAndDrawsReinsToTheHands() {
            using var world = new World();
            var (p, s) = Ride();
            var k = p.GetComponent<Climber>();
            Assert.True(k.Climbing);
            // Nothing is swapped or drawn while the rider is still climbing.
            while (k.Climbing) { Assert.True(Shown(s) == "LoxSaddle" && !Drawing()); World.Step(p, 1); }
            // Fourteen frames after the climb ends there is still no rein; by sixteen the swap has
            // happened.
            World.Step(p, 14);
            Assert.True(Shown(s) == "LoxSaddle" && !Drawing());
            World.Step(p, 2);
            Assert.Equal("LoxSaddle_noRein", Shown(s));
            MeshFilter d = Drawing();
            Assert.Equal("MissingAnimations_ReinBent", d.sharedMesh.name);
            Assert.True(Gap(d, Palm(p, "Left")) < 0.03f && Gap(d, Palm(p, "Right")) < 0.03f);
            // Both reins also reach the saddle points at x ±0.22, y 0.04, z 1.56 in saddle space.
            foreach (float x in new[] { -0.22f, 0.22f }) Assert.True(Gap(d, s.transform.TransformPoint(new Vector3(x, 0.04f, 1.56f))) < 0.03f);
            Vector3 was = Palm(p, "Left");
            // Turning the left upper arm moves the palm over 30 cm, and after one frame the rein
            // follows it and leaves the old spot.
            World.Bone(p, "LeftArm").localRotation = Quaternion.Euler(0f, 0f, -20f);
            World.Step(p, 1);
            Assert.True((Palm(p, "Left") - was).magnitude > 0.3f);
            Assert.True(Gap(d, Palm(p, "Left")) < 0.03f && Gap(d, was) > 0.2f);
        }

        [Theory]
        [InlineData("MooseSaddle", 20, false, "MissingAnimations_Rein")]
        [InlineData("AskvinSaddle", 24, true, null)]
        public void ReinsWithoutReinTrianglesAreATubeAndNoneWithoutAResource(string mesh, int verts, bool reins, string drawn) {
            using var world = new World("[Mounts]", "Climb = false");
            var (p, s) = Ride(mesh, verts, reins);
            World.Step(p, 20);
            Assert.Equal(drawn == null ? mesh : mesh + "_noRein", Shown(s));
            MeshFilter d = Drawing();
            Assert.Equal(drawn, d ? d.sharedMesh.name : null);
            if (d) Assert.True(Gap(d, Palm(p, "Left")) < 0.03f && Gap(d, Palm(p, "Right")) < 0.03f);
        }

        [Theory]
        [InlineData("reins")]
        [InlineData("all")]
        [InlineData("dismount")]
        [InlineData("dead")]
        public void SwitchingOffOrLeavingPutsTheRealSaddleBack(string how) {
            using var world = new World("[Mounts]", "Climb = false");
            var (p, s) = Ride();
            World.Step(p, 20);
            Assert.True(Drawing());
            if (how == "reins") MotionSettings.HandsOnReins.Value = false;
            else if (how == "all") MotionSettings.All.Value = false;
            else if (how == "dead") p.m_dead = true;
            else p.AttachStop();
            World.Step(p, 1);
            Assert.True(Shown(s) == "LoxSaddle" && !Drawing());
            if (how == "dismount") return;
            MotionSettings.HandsOnReins.Value = MotionSettings.All.Value = true;
            p.m_dead = false;
            World.Step(p, 1);
            Assert.True(Shown(s) == "LoxSaddle_noRein" && Drawing());
        }

        [Fact]
        public void AnotherClientsCopyOfTheRiderHoldsTheReins() {
            // With AllAnimations off, the remote copy's arm is turned 60° while the local one is
            // not. Since both stand in the same place, the rein reaching the copy's palm and not
            // p's shows it follows the copy.
            using var world = new World("[General]", "AllAnimations = false");
            Sadle s = MountTests.Mount("lox", Vector3.zero);
            World.Step(null, 3);
            Player p = World.Spawn(new Vector3(-1.3f, 0f, 0f), Vector3.right), r = Player.SpawnRemote(p);
            World.Bone(r, "LeftArm").localRotation = Quaternion.Euler(0f, 0f, 60f);
            s.RPC_RequestRespons(0L, true);
            World.Step(p, 20);
            MeshFilter d = Drawing();
            Assert.Equal(r.transform.position, p.transform.position);
            Assert.True(Gap(d, Palm(r, "Left")) < 0.03f && Gap(d, Palm(p, "Left")) > 0.2f);
            // After the local rider dismounts, the real saddle returns within two frames.
            p.AttachStop();
            World.Step(p, 2);
            Assert.True(Shown(s) == "LoxSaddle" && !Drawing());
        }
    }
}
