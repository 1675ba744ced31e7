/*
 * Tests seating on Chair pieces through Sitter. Interacting from a distance starts an approach
 * walk, and a sit clip plays once the player is attached. Input while seated detaches at once and
 * plays a stand clip that holds the body in place until the clip settles. Boxes placed around the
 * chair check which sit or stand clip and which side, tight or in-place plan is chosen. Other
 * cases check clip choice per seat kind, and that turning a seat kind off leaves it to the game.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Xunit;
using static MissingAnimations.Tests.SitterProbe;

namespace MissingAnimations.Tests {
    public class SeatTests {
        /// <summary>
        /// Stops early once attached and does not fail on its own; callers assert the result.
        /// </summary>
        static void Seat(Player p, int frames = 150) { for (int i = 0; i < frames && !p.IsAttached(); i++) World.Step(p, 1); }
        /// <summary>
        /// Copies Body's current owners and checks whether this Sitter is among them.
        /// </summary>
        static bool Claimed(Sitter s) { var l = new List<object>(); Body.CopyOwners(l); return l.Contains(s); }

        [Fact]
        public void ChairFromThreeMetresWalksSitsAndStandsUp() {
            using var world = new World("[General]", "SitDownSpeed = 1.5", "StandUpSpeed = 1", "[Seats]", "ChairSitSpeed = 0.6", "ChairStandSpeed = 1.2");
            Chair c = World.Chair("piece_chair", Vector3.zero);
            Player p = World.Spawn(new Vector3(0f, 0f, 3f), Vector3.back);
            Sitter s = p.GetComponent<Sitter>();
            Transform hips = World.Bone(p, "Hips"), ap = c.m_attachPoint, visual = World.Bone(p, "Visual");
            World.Step(p, 3);
            // Interact returns false when the plug-in takes the seat over, and true when the game
            // handles it (see the settings-off and no-clip cases).
            Assert.False(c.Interact(p, false, false));
            Assert.True(s.Approaching);
            World.Step(p, 10);
            // After ten frames the player has walked from z 3 toward the chair but is not yet
            // attached.
            Assert.True(p.transform.position.z < 2.8f && !p.IsAttached());
            Seat(p);
            Assert.True(p.IsAttached() && s.Playing);
            Assert.Equal("ChairSit", F(s, "clipName"));
            // 0.9 is SitDownSpeed 1.5 times ChairSitSpeed 0.6.
            Assert.Equal(0.9f, Rate(p), 3);
            MountClip sit = MountClip.For(-1, "ChairSit");
            while (T(s) < sit.End - 0.02f) World.Step(p, 1);
            // At the clip's end the hips, measured from the attach point, are within 3 cm of the
            // clip's last hips key.
            Assert.True((ap.InverseTransformPoint(hips.position) - sit.Hips[sit.Hips.Length - 1]).magnitude < 0.03f);
            World.Step(p, 60);
            // Sixty frames later the clip has finished but the player stays seated.
            Assert.True(p.IsAttached() && !s.Playing);

            World.Step(p, 1, Vector3.forward);
            Assert.False(p.IsAttached());
            // Forward input detaches at once, while the stand clip plays with the Sitter still
            // claiming Body.
            Assert.True(s.Playing && Claimed(s));
            Assert.Equal("ChairStand", F(s, "clipName"));
            // 1.2 is StandUpSpeed 1 times ChairStandSpeed 1.2.
            Assert.Equal(1.2f, Rate(p), 3);
            Vector3 held = p.transform.position;
            Assert.True(Mathf.Abs(held.y) < 0.01f && held.z > 0.5f, "on the floor in front: " + held);
            // The player's position stays exactly where the stand began until the clip stops
            // playing.
            for (int i = 0; i < 200 && s.Playing; i++) { Assert.Equal(held, p.transform.position); World.Step(p, 1); }
            Assert.False(s.Playing || Claimed(s));
            // After the stand, the Visual bone is back exactly at identity.
            Assert.Equal(Vector3.zero, visual.localPosition);
            Assert.True(visual.localRotation == Quaternion.identity);
        }

        [Theory, InlineData(true), InlineData(false)]
        public void InputWhileWalkingCancelsTheApproach(bool move) {
            using var world = new World();
            Chair c = World.Chair("piece_chair", Vector3.zero);
            Player p = World.Spawn(new Vector3(0f, 0f, 3f), Vector3.back);
            Sitter s = p.GetComponent<Sitter>();
            c.Interact(p, false, false);
            World.Step(p, 5);
            // One row gives sideways input and the other no direction but the extra flag set;
            // either must end the approach and never seat the player.
            World.Step(p, 1, move ? Vector3.right : Vector3.zero, !move);
            Assert.False(s.Approaching);
            World.Step(p, 100);
            Assert.False(p.IsAttached() || s.Playing);
        }

        [Fact]
        public void StandIsHeldUntilSettledThenWalkedOut() {
            using var world = new World();
            // Spawning 0.8 m in front means a short walk, and the spawned player is taken back
            // from Player.m_localPlayer.
            World.Chair("piece_chair", Vector3.zero).Interact(World.Spawn(new Vector3(0f, 0f, 0.8f), Vector3.back), false, false);
            Player p = Player.m_localPlayer;
            Sitter s = p.GetComponent<Sitter>();
            World.Step(p, 100);
            World.Step(p, 1, Vector3.forward);
            Vector3 held = p.transform.position;
            float settled = MountClip.For(-1, "ChairStand").Settled;
            // Forward input is ignored and the position held until the clip time reaches Settled.
            while (s.Playing && T(s) < settled) { Assert.Equal(held, p.transform.position); World.Step(p, 1, Vector3.forward); }
            // Twelve more frames of input carry the player out more than 0.2 m forward.
            World.Step(p, 12, Vector3.forward);
            Assert.False(s.Playing);
            Assert.True(p.transform.position.z > held.z + 0.2f);
        }

        // Layouts around a chair at the origin facing +z: 1 a box in front; 2 that and walls shutting the normal side stances;
        // 3 walls shutting the tight side stances too; 4 those, the box in front reaching the knees.
        static void Layout(int kind) {
            if (kind == 1) World.Box("front", new Vector3(0f, 0.5f, 1f), new Vector3(0.8f, 1f, 0.6f));
            if (kind == 2) {
                // In layout 2 the front box spans z 0.9 to 1.5, and each wall spans 0.8 to 2.4 out
                // from the chair's centre.
                World.Box("front", new Vector3(0f, 0.5f, 1.2f), new Vector3(0.8f, 1f, 0.6f));
                foreach (float x in new[] { -1.6f, 1.6f }) World.Box("wall", new Vector3(x, 0.5f, 0.2f), new Vector3(1.6f, 1f, 1f));
            }
            if (kind >= 3) {
                // Layout 3's box spans z 0.75 to 1.35; layout 4's spans 0.3 to 1.4, reaching the
                // knees.
                World.Box("front", new Vector3(0f, 0.6f, kind == 3 ? 1.05f : 0.85f), new Vector3(0.6f, 1.2f, kind == 3 ? 0.6f : 1.1f));
                // These walls span 0.5 to 1.3 out from the centre, closer than layout 2's.
                foreach (float x in new[] { -0.9f, 0.9f }) World.Box("wall", new Vector3(x, 0.5f, 0.2f), new Vector3(0.8f, 1f, 1f));
            }
        }

        [Theory]
        [InlineData(1, -1.5f, 2f, "ChairSideSit", -1, false, false)]
        [InlineData(1, 1.5f, 2f, "ChairSideSit", 1, false, false)]
        [InlineData(2, -0.2f, 0.7f, "ChairSideSit", -1, true, false)]
        [InlineData(2, 0.2f, 0.7f, "ChairSideSit", 1, true, false)]
        [InlineData(3, 0.05f, 0.5f, "ChairSit", -1, true, false)]
        [InlineData(4, -0.1f, 1.45f, "ChairSit", 1, true, true)]
        public void NoRoomInFrontPicksSideThenTightThenInPlace(int layout, float x, float z, string clip, float side, bool tight, bool inPlace) {
            using var world = new World();
            Chair c = World.Chair("piece_chair", Vector3.zero);
            Layout(layout);
            Player p = World.Spawn(new Vector3(x, 0f, z), Vector3.back);
            Sitter s = p.GetComponent<Sitter>();
            c.Interact(p, false, false);
            Seat(p);
            Assert.True(s.Playing);
            // Expected clip name, side, tight and in-place plan are compared as one tuple so a
            // mismatch shows all four.
            Assert.Equal((clip, side, tight, inPlace), ((string)F(s, "clipName"), (float)F(s, "planSide"), (bool)F(s, "planTight"), (bool)F(s, "planInPlace")));
            // The clip in use must be the very object MountClip.For returns for that side and
            // name.
            Assert.Same(MountClip.For(side, clip), F(s, "clip"));
        }

        [Theory, InlineData(-1f), InlineData(1f)]
        public void StandWithNoRoomInFrontRisesToTheFreeSide(float free) {
            using var world = new World();
            Chair c = World.Chair("piece_chair", Vector3.zero);
            Player p = World.Spawn(new Vector3(free * 1.5f, 0f, 2f), Vector3.back);
            c.Interact(p, false, false);
            Seat(p);
            World.Step(p, 100);
            // The room in front and on the other side is blocked only after sitting, so the stand
            // alone must find the free side.
            Layout(1);
            World.Box("wall", new Vector3(-free, 0.5f, 0.2f), new Vector3(0.5f, 1f, 1f));
            World.Step(p, 1, Vector3.forward);
            Sitter s = p.GetComponent<Sitter>();
            Assert.Equal("ChairSideStand", F(s, "clipName"));
            Assert.Same(MountClip.For(free, "ChairSideStand"), F(s, "clip"));
            // The stand ends more than 0.5 m out to the free side.
            Assert.True(p.transform.position.x * free > 0.5f);
        }

        [Theory]
        [InlineData("piece_throne", "attach_throne", 0.95f, false, "ThroneHighSit")]
        [InlineData("piece_throne", "attach_throne", 0.8f, false, "ThroneSit")]
        [InlineData("piece_throne", "attach_throne", 0.95f, true, "ThroneSit")]
        [InlineData("ship_bench", "attach_sitship", 0f, false, "ShipSit")]
        [InlineData("piece_sled_seat", "attach_chair", 0f, false, null)]
        [InlineData("piece_bathtub", "attach_throne", 0f, false, null)]
        public void SeatKindPicksTheClips(string label, string anim, float arms, bool foreignArms, string clip) {
            using var world = new World();
            Chair c = World.Chair(label, Vector3.zero, anim);
            if (arms > 0) foreach (float x in new[] { -0.44f, 0.44f })
                    World.Box("arm", new Vector3(x, 0.45f + arms / 2, 0f), new Vector3(0.1f, arms, 0.5f), foreignArms ? null : c.transform);
            Player p = World.Spawn(new Vector3(0f, 0f, 3f), Vector3.back);
            Sitter s = p.GetComponent<Sitter>();
            Assert.Equal(clip == null, c.Interact(p, false, false));
            Seat(p);
            Assert.True(p.IsAttached());
            Assert.Equal(clip != null, s.Playing);
            if (clip != null) Assert.Equal(clip, F(s, "clipName"));
            World.Step(p, 120);
            World.Step(p, 1, Vector3.forward);
            Assert.Equal(clip != null, s.Playing);
            // The stand clip's name is the sit clip's with "Sit" replaced by "Stand".
            if (clip != null) Assert.Equal(clip.Replace("Sit", "Stand"), F(s, "clipName"));
        }

        [Theory]
        [InlineData("piece_chair", "attach_chair", "[Seats]", "Chairs = false")]
        [InlineData("piece_throne", "attach_throne", "[Seats]", "Thrones = false")]
        [InlineData("ship_bench", "attach_sitship", "[Seats]", "ShipBenches = false")]
        public void SettingOffLeavesTheSeatToTheGame(string label, string anim, string section, string line) {
            using var world = new World(section, line);
            Chair c = World.Chair(label, Vector3.zero, anim);
            Player p = World.Spawn(new Vector3(0f, 0f, 3f), Vector3.back);
            Sitter s = p.GetComponent<Sitter>();
            Assert.True(c.Interact(p, false, false));
            Assert.False(s.Approaching);
            World.Step(p, 5);
            Assert.False(s.Playing);
            World.Step(p, 1, Vector3.forward);
            Assert.False(p.IsAttached() || s.Playing);
        }
    }
}
