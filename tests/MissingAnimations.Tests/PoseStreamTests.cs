/*
 * Tests pose streaming between clients. The local player's playback writes samples into its ZDO
 * under Net.KPose and raises a counter under Net.KPoseSeq, and a copy made by Player.SpawnRemote
 * reads them and replays them on its bones. Hand-built samples check three cases: bad, truncated
 * or older samples are ignored or release the copy; an end flag alone never starts playback; a
 * sender that goes silent fades out. Poses are compared bone by bone as local rotation and
 * position.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace MissingAnimations.Tests {
    public class PoseStreamTests {
        // Bones the cloth pass leaves alone (it holds clavicles and upper arms for its read), then the visual.
        static readonly string[] Names = { "Hips", "Spine", "Spine1", "Spine2", "Neck", "Head", "LeftUpLeg", "LeftLeg", "LeftFoot", "RightUpLeg", "RightLeg", "RightFoot", "Visual" };
        /// <summary>
        /// Snapshots the bones in Names order, so Same can report which bone differs.
        /// </summary>
        static (Quaternion r, Vector3 p)[] Pose(Player p) => Names.Select(n => World.Bone(p, n)).Select(t => (t.localRotation, t.localPosition)).ToArray();
        /// <summary>
        /// Tolerances are degrees of rotation and metres of movement, and zero demands exact
        /// equality.
        /// </summary>
        static void Same((Quaternion r, Vector3 p)[] a, (Quaternion r, Vector3 p)[] b, float deg, float m) {
            for (int i = 0; i < a.Length; i++) {
                Assert.True(Quaternion.Angle(a[i].r, b[i].r) <= deg, $"{Names[i]} turned {Quaternion.Angle(a[i].r, b[i].r)}");
                Assert.True((a[i].p - b[i].p).magnitude <= m, $"{Names[i]} moved {(a[i].p - b[i].p).magnitude}");
            }
        }
        static ZDO Zdo(Player p) => p.GetComponent<ZNetView>().GetZDO();
        static Player Local() => World.Spawn(Vector3.zero, Vector3.forward);

        // A sample as another client writes it: hips only (mask bit 0), turned `yaw` degrees about up.
        static byte[] Sample(float t, float yaw, bool end = false, byte version = 1) {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // Maps sin(yaw/2) from the range -0.7071..0.7071 onto 0..1023; for yaw 30, sin 15° =
            // 0.2588, times 0.7071 is 0.1830, plus 0.5 is 0.6830, and times 1023 rounds to 699.
            uint y = (uint)Mathf.RoundToInt((Mathf.Sin(yaw * Mathf.Deg2Rad / 2f) * 0.70710677f + 0.5f) * 1023f);
            // Writes the version byte first and the end flag as byte 1, which is why the chair
            // test reads d[1], then the float time, a 64-bit mask of 1, and the packed word with
            // 512 in its other ten-bit fields.
            w.Write(version); w.Write(end); w.Write(t); w.Write(1UL); w.Write(3u << 30 | 512u << 20 | y << 10 | 512u);
            // Six floats whose first three, (0, 1, 0), match the hips position the theory asserts.
            foreach (float f in new[] { 0f, 1f, 0f, 0f, 0f, 0f }) w.Write(f);
            // A whole sample is 46 bytes, so the "cut" case's 30 bytes end inside these floats,
            // and the "short" case's 15 bytes hold one byte past the 14-byte header.
            w.Write(3u << 30 | 512u << 20 | 512u << 10 | 512u);
            return ms.ToArray();
        }
        /// <summary>
        /// Stores the data and then raises the counter by one, as the sender does.
        /// </summary>
        static void Send(ZDO z, byte[] data) { z.Set(Net.KPose, data); z.Set(Net.KPoseSeq, z.GetInt(Net.KPoseSeq) + 1); }
        /// <summary>
        /// Heading of the hips' forward vector about up, in degrees: 0 at rest and 30 after a 30°
        /// sample is applied.
        /// </summary>
        static float HipsYaw(Player r) { Vector3 f = World.Bone(r, "Hips").localRotation * Vector3.forward; return Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg; }

        [Fact]
        public void ChairSitIsSentFifteenTimesASecondAndReplayedOnAnotherClientsCopy() {
            using var world = new World();
            Chair c = World.Chair("piece_chair", Vector3.zero);
            Player p = World.Spawn(new Vector3(0f, 0f, 3f), Vector3.back), r = Player.SpawnRemote(p);
            // Lets the copy settle, so rest is its idle pose before any sample exists.
            World.Step(p, 5);
            var rest = Pose(r);
            ZDO z = Zdo(p);
            c.Interact(p, false, false);
            int seq = 0, sends = 0;
            float start = -1f, last = -1f, end = -1f;
            (Quaternion, Vector3)[] sent = null, before = Pose(r);
            while (end < 0f && Time.time < 10f) {
                World.Step(p, 1);
                int s = z.GetInt(Net.KPoseSeq);
                if (s != seq) {
                    // Each change of the counter must be exactly one, so no sample is skipped or
                    // written twice between frames.
                    Assert.Equal(seq + 1, s);
                    seq = s;
                    byte[] d = z.GetByteArray(Net.KPose);
                    // Byte 1 is the end flag, and it is only written once the Sitter has stopped
                    // playing.
                    if (d[1] == 1) { end = Time.time; Assert.False(p.GetComponent<Sitter>().Playing); break; }
                    Assert.True(p.GetComponent<Sitter>().Playing);
                    // On the first sample the copy has not applied anything yet and must still be
                    // exactly at rest.
                    if (start < 0f) { start = Time.time; Same(Pose(r), rest, 0f, 0f); }
                    else Assert.InRange(Time.time - last, 1f / 15f, 1f / 15f + 0.021f);
                    // The frame before a new sample the copy has caught up with the previous one: the sender's pose then.
                    if (sent != null && Time.time - start > 0.2f) Same(before, sent, 0.5f, 0.005f);
                    sent = Pose(p);
                    last = Time.time;
                    sends++;
                }
                // Playback and sending start together: no frame may play before the first sample
                // is sent.
                Assert.True(p.GetComponent<Sitter>().Playing == (start >= 0f));
                before = Pose(r);
            }
            // Between 10 and 60 samples at 15 a second means the sit lasted roughly 0.7 to 4
            // seconds.
            Assert.InRange(sends, 10, 60);
            World.Step(p, 5);
            // Five frames after the end sample the copy is still blending out; seven more and it
            // has let go and returned exactly to rest.
            Assert.True(PoseStream.Receiving(r), "fading out");
            World.Step(p, 7);
            Assert.False(PoseStream.Receiving(r));
            Same(Pose(r), rest, 0f, 0f);
            // The last sample stays in the ZDO for just under a second after the end.
            while (Time.time < end + 0.99f) { World.Step(p, 1); Assert.True(z.GetByteArray(Net.KPose).Length > 1); }
            World.Step(p, 2);
            // Then it is replaced by a single byte without raising the counter, so receivers do
            // not treat the clear as a new sample.
            Assert.Single(z.GetByteArray(Net.KPose));
            Assert.Equal(seq, z.GetInt(Net.KPoseSeq));
        }

        [Theory]
        [InlineData("version", true)]
        [InlineData("short", true)]
        [InlineData("older", true)]
        [InlineData("cut", false)]
        public void BadOrStaleSampleIsIgnoredOrReleasesWithoutHarm(string kind, bool keeps) {
            using var world = new World();
            Player p = Local(), r = Player.SpawnRemote(p);
            World.Step(p, 2);
            Quaternion hips = World.Bone(r, "Hips").localRotation;
            ZDO z = Zdo(p);
            Send(z, Sample(5f, 30f));
            World.Step(p, 10);
            Assert.InRange(HipsYaw(r), 29.5f, 30.5f);
            Send(z, kind == "version" ? Sample(5.1f, -30f, version: 2) : kind == "short" ? new byte[15]
                : kind == "older" ? Sample(4.9f, -30f) : Sample(5.1f, -30f).Take(30).ToArray());
            World.Step(p, 10);
            Assert.Equal(keeps, PoseStream.Receiving(r));
            if (keeps) Assert.InRange(HipsYaw(r), 29.5f, 30.5f);
            else Assert.Equal(hips, World.Bone(r, "Hips").localRotation);
            // The hips position is (0, 1, 0) in every case.
            Assert.Equal(new Vector3(0f, 1f, 0f), World.Bone(r, "Hips").localPosition);
        }

        [Fact]
        public void LoneEndNeverStartsAndASilentSenderFadesOutAfterThreeQuartersOfASecond() {
            using var world = new World();
            Player p = Local(), r = Player.SpawnRemote(p);
            World.Step(p, 2);
            ZDO z = Zdo(p);
            // An end-flagged sample with no playback running must start nothing.
            Send(z, Sample(5f, 30f, end: true));
            World.Step(p, 3);
            Assert.False(PoseStream.Receiving(r));
            Assert.Equal(0f, HipsYaw(r));
            // A cloth component under the copy, added before playback, lets the test see its
            // inertia anchor set to the hips while receiving and cleared afterwards.
            var cape = new GameObject("Cape").AddComponent<MagicaCloth2.MagicaCloth>();
            cape.transform.SetParent(r.transform, false);
            Send(z, Sample(6f, 30f));
            float from = Time.time;
            World.Step(p, 3);
            // Three frames in, the yaw is still blending toward 30°.
            Assert.InRange(HipsYaw(r), 5f, 25f);
            Assert.Same(World.Bone(r, "Hips"), cape.SerializeData.inertiaConstraint.anchor);
            // Within the first 0.1 s the blend may still be under way; after that the pose holds
            // at 30° through 0.75 s of silence.
            while (Time.time < from + 0.75f) { World.Step(p, 1); Assert.InRange(HipsYaw(r), Time.time - from < 0.1f ? 5f : 29.5f, 30.5f); }
            // Four frames past the silence the copy is still receiving but the yaw is falling;
            // five more and it is released at exactly 0°.
            World.Step(p, 4);
            Assert.True(PoseStream.Receiving(r));
            Assert.InRange(HipsYaw(r), 1f, 29f);
            World.Step(p, 5);
            Assert.False(PoseStream.Receiving(r));
            Assert.Equal(0f, HipsYaw(r));
            Assert.Null(cape.SerializeData.inertiaConstraint.anchor);
        }
    }
}
