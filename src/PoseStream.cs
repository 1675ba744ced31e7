/*
 * Streams a humanoid player's bone pose through the player's ZDO and replays it on other clients.
 * On the owning client, LateUpdate samples the human bones, the hips offset and the visual
 * transform while any animation component reports activity. It writes a packed record and bumps a
 * sequence number. On other clients, each new record is decoded and buffered by sender time, then
 * played back with interpolation, blended over whatever the local animation produced. Sender and
 * receiver share the bone lookup from Find, and Release puts back any value this component wrote
 * that nothing else has changed since.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace MissingAnimations
{
    /// <summary>
    /// Sends the local player's bone pose while a custom animation plays and replays it on remote copies.
    /// </summary>
    [UnityEngine.DefaultExecutionOrder(30000)]
    internal sealed class PoseStream : MonoBehaviour
    {
        /// <summary>
        /// Harmony field reference to Character's private m_visual; Find takes the streamed visual
        /// transform from it.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, GameObject> fVisual = AccessTools.FieldRefAccess<Character, GameObject>("m_visual");

        /// <summary>
        /// Covers HumanBodyBones indices 0 to 54. Each index owns one bit of the 64-bit presence
        /// mask, so the count must stay at or below 64.
        /// </summary>
        private const int BoneCount = 55;

        /// <summary>Fifteen times a second.</summary>
        private const float SendInterval = 0.06666667f;
        /// <summary>
        /// Length of the fade-in ramp passed to Body.Smooth, measured from the first sample of a
        /// run.
        /// </summary>
        private const float FadeIn = 0.1f;
        /// <summary>
        /// Length of the fade-out ramp; Receive calls Release once endedFor reaches it.
        /// </summary>
        private const float FadeOut = 0.15f;
        /// <summary>How long without an arrival before treating the sender as gone.</summary>
        private const float Timeout = 0.75f;
        /// <summary>
        /// Seconds after the end record before the sender replaces the pose with a single byte,
        /// which Read rejects because it is shorter than 16 bytes.
        /// </summary>
        private const float ClearAfter = 1f;

        private Player player;
        private Transform visual;
        private Transform[] bones;
        /// <summary>
        /// Set on the first Find so the lookup runs once; later calls only report whether it
        /// succeeded.
        /// </summary>
        private bool lookedUp;

        private Climber climber;
        private Dismounter dismounter;
        private Sitter sitter;
        private Sleeper sleeper;
        private Helmsman helmsman;
        private ShipBoarder boarder;

        /// <summary>
        /// True while records are going out; its drop to false triggers exactly one end record.
        /// </summary>
        private bool sending;
        private float nextSend;
        /// <summary>
        /// -1 means no clear is pending.
        /// </summary>
        private float clearAt = -1f;
        /// <summary>
        /// Incremented on every write, so receivers notice a new record even when its bytes repeat.
        /// </summary>
        private int seq;
        /// <summary>
        /// First byte of every record; Read discards records with any other value.
        /// </summary>
        private const byte Version = 1;

        /// <summary>
        /// One decoded record. Entries of rot are meaningful only for bones whose bit is set in
        /// mask, and t is the sender's Time.time, which drives the playback clock.
        /// </summary>
        private sealed class Sample
        {
            public float t;
            public readonly Quaternion[] rot = new Quaternion[BoneCount];
            public Vector3 hips;
            public Vector3 visPos;
            public Quaternion visRot;
            public bool end;
            public ulong mask;
        }

        /// <summary>
        /// False for a null player or one without this component; otherwise true only while a
        /// streamed pose is being replayed.
        /// </summary>
        internal static bool Receiving(Player p)
        {
            var s = p ? p.GetComponent<PoseStream>() : null;
            return s && s.playing;
        }

        private void Awake()
        {
            player = GetComponent<Player>();
            climber = GetComponent<Climber>();
            dismounter = GetComponent<Dismounter>();
            sitter = GetComponent<Sitter>();
            sleeper = GetComponent<Sleeper>();
            helmsman = GetComponent<Helmsman>();
            boarder = GetComponent<ShipBoarder>();
        }

        /// <summary>
        /// Succeeds only when the Animator is humanoid, has a hips bone, and the visual is a
        /// transform other than the player's own. Other missing bones stay null and are left out of
        /// the mask later.
        /// </summary>
        private bool Find()
        {
            if (lookedUp) return bones != null && visual;
            lookedUp = true;
            GameObject vis = fVisual(player);
            var vt = vis ? vis.transform : null;
            // A player without its own visual gets the controller itself back.
            visual = vt == player.transform ? null : vt;
            var animator = player.GetComponentInChildren<Animator>();
            if (!animator || !animator.isHuman) return false;
            bones = new Transform[BoneCount];
            for (int i = 0; i < BoneCount; i++) bones[i] = animator.GetBoneTransform((HumanBodyBones)i);
            // Write and Apply always stream the hips position, so a missing hips bone fails the
            // whole lookup.
            if (!bones[(int)HumanBodyBones.Hips]) bones = null;
            return bones != null && visual != null;
        }

        /// <summary>
        /// True while one of the custom animations plays.
        /// </summary>
        private bool Animating
        {
            get
            {
                if (climber && climber.Climbing) return true;
                if (dismounter && dismounter.Active) return true;
                if (sitter && sitter.Playing) return true;
                if (sleeper && sleeper.Playing) return true;
                if (helmsman && helmsman.ClipActive) return true;
                if (boarder && boarder.Active) return true;
                return false;
            }
        }

        /// <summary>
        /// Runs after scripts with a lower execution order and after animation has posed the bones,
        /// so the sender samples the final pose and the receiver's overrides land last.
        /// </summary>
        private void LateUpdate()
        {
            if (!player) return;
            try
            {
                if (Net.IsLocal(player))
                {
                    Send();
                    Net.Publish(player);
                }
                else
                {
                    Receive();
                }
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[MissingAnimations] Pose sync failed: " + e.Message);
                // Any error restores the written values and stops playback, so the body is not
                // left holding a streamed pose.
                Release();
            }
        }

        // ----------------------------------------------------------------- sending

        private void Send()
        {
            // Nothing is sent without a ZDO from Net.Own or when the bone lookup failed.
            var z = Net.Own(player);
            if (z == null || !Find()) return;
            if (Animating)
            {
                // The first active frame writes at once; after that, writes are throttled to one
                // per SendInterval. At 60 fps that is about every fourth frame.
                if (!sending || Time.time >= nextSend)
                {
                    sending = true;
                    nextSend = Time.time + SendInterval;
                    clearAt = -1f;
                    Write(z, false);
                }
                return;
            }
            // On the frame the animation stops, one record flagged end carries the last pose, and
            // the clear is scheduled ClearAfter seconds later.
            if (sending)
            {
                sending = false;
                Write(z, true);
                clearAt = Time.time + ClearAfter;
            }
            else if (clearAt >= 0f && Time.time >= clearAt)
            {
                // seq is not bumped, so receivers that already read the end record never re-read
                // this. A receiver starting with lastSeq -1 reads the single byte, gets null and
                // does not start from a stale pose.
                clearAt = -1f;
                z.Set(Net.KPose, new byte[1]);
            }
        }

        /// <summary>
        /// Record layout: version, end flag, sender time, bone mask, one packed uint per present
        /// bone in index order, hips position, visual position, packed visual rotation. With all 55
        /// bones that is 1+1+4+8+220+12+12+4 = 262 bytes, inside the 280-byte initial capacity.
        /// </summary>
        private void Write(ZDO z, bool end)
        {
            var ms = new MemoryStream(280);
            var w = new BinaryWriter(ms);
            w.Write(Version);
            w.Write(end);
            w.Write(Time.time);
            ulong mask = 0;
            for (int i = 0; i < BoneCount; i++) if (bones[i]) mask |= 1UL << i;
            w.Write(mask);
            for (int i = 0; i < BoneCount; i++)
            {
                if (!bones[i]) continue;
                w.Write(Pack(bones[i].localRotation));
            }
            WriteV(w, bones[(int)HumanBodyBones.Hips].localPosition);
            WriteV(w, visual.localPosition);
            w.Write(Pack(visual.localRotation));
            w.Flush();
            z.Set(Net.KPose, ms.ToArray());
            // Receivers key off this number rather than comparing arrays.
            z.Set(Net.KPoseSeq, ++seq);
        }

        private static void WriteV(BinaryWriter w, Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
        private static Vector3 ReadV(BinaryReader r) { return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }

        /// <summary>
        /// Smallest-three packing: the largest component is dropped and the other three are kept
        /// in ten bits each.
        /// </summary>
        private static uint Pack(Quaternion q)
        {
            // After the largest-magnitude component is dropped, each remaining one lies within
            // ±1/√2. Multiplying by 0.70710677 and adding 0.5 maps that range onto 0..1, then onto
            // 0..1023.
            var f = new float[] { q.x, q.y, q.z, q.w };
            float len = Mathf.Sqrt(f[0] * f[0] + f[1] * f[1] + f[2] * f[2] + f[3] * f[3]);
            // A zero-length input becomes identity so the division below stays finite.
            if (len < 1e-6f) { f[0] = f[1] = f[2] = 0f; f[3] = 1f; len = 1f; }
            int drop = 0;
            for (int i = 1; i < 4; i++) if (Mathf.Abs(f[i]) > Mathf.Abs(f[drop])) drop = i;
            // q and -q are the same rotation, so flipping by this sign makes the dropped component
            // positive, which is what Unpack rebuilds.
            float sign = f[drop] < 0f ? -1f : 1f;
            // Bits 31-30 hold the dropped index; the kept components fill bits 29-20, 19-10 and
            // 9-0 in index order. Identity packs to drop 3 with 512 in each field.
            uint r = (uint)drop << 30;
            int shift = 20;
            for (int i = 0; i < 4; i++)
            {
                if (i == drop) continue;
                int v = Mathf.Clamp(Mathf.RoundToInt((f[i] / len * sign * 0.70710677f + 0.5f) * 1023f), 0, 1023);
                r |= (uint)v << shift;
                shift -= 10;
            }
            return r;
        }

        /// <summary>
        /// Rebuilds the three stored components, then recovers the dropped one as the positive
        /// square root of the remaining length. Max keeps rounding from taking the root of a
        /// negative number.
        /// </summary>
        private static Quaternion Unpack(uint r)
        {
            int drop = (int)(r >> 30);
            var f = new float[4];
            int shift = 20;
            float sum = 0f;
            for (int i = 0; i < 4; i++)
            {
                if (i == drop) continue;
                float v = ((r >> shift & 1023u) / 1023f - 0.5f) / 0.70710677f;
                f[i] = v;
                sum += v * v;
                shift -= 10;
            }
            f[drop] = Mathf.Sqrt(Mathf.Max(0f, 1f - sum));
            return new Quaternion(f[0], f[1], f[2], f[3]).normalized;
        }

        /// <summary>
        /// Returns null for a missing array, one under 16 bytes such as the clear marker, or
        /// another version byte. A truncated longer array makes BinaryReader throw, which
        /// LateUpdate catches.
        /// </summary>
        private static Sample Read(byte[] data)
        {
            if (data == null || data.Length < 16) return null;
            using (var r = new BinaryReader(new MemoryStream(data)))
            {
                if (r.ReadByte() != Version) return null;
                var s = new Sample();
                s.end = r.ReadBoolean();
                s.t = r.ReadSingle();
                s.mask = r.ReadUInt64();
                for (int i = 0; i < BoneCount; i++)
                    if ((s.mask & (1UL << i)) != 0) s.rot[i] = Unpack(r.ReadUInt32());
                s.hips = ReadV(r);
                s.visPos = ReadV(r);
                s.visRot = Unpack(r.ReadUInt32());
                return s;
            }
        }

        // --------------------------------------------------------------- receiving

        private int lastSeq = -1;
        /// <summary>
        /// Ordered by sender time; buffer[0] and buffer[1] bracket renderT, and the last entry is
        /// the newest.
        /// </summary>
        private readonly List<Sample> buffer = new List<Sample>();
        private bool playing;
        /// <summary>
        /// Playback clock in the sender's time units, never ahead of the newest sample.
        /// </summary>
        private float renderT;
        private float startedAt;
        private float lastArrival;
        /// <summary>
        /// Seconds spent caught up on an ended or silent stream; drives the fade-out.
        /// </summary>
        private float endedFor;

        /// <summary>
        /// The base fields keep what the local animation set before the override, and the wrote
        /// fields keep what was written. A later mismatch means something else posed the value in
        /// between, so the base is captured again.
        /// </summary>
        private readonly Quaternion[] baseRot = new Quaternion[BoneCount];
        private Vector3 baseHips;
        private Vector3 wroteHips;
        private Vector3 baseVisPos;
        private Vector3 wroteVisPos;
        private Quaternion baseVisRot;
        private Quaternion wroteVisRot;
        private readonly Quaternion[] wroteRot = new Quaternion[BoneCount];
        private bool wrote;
        private ulong wroteMask;

        /// <summary>
        /// Each frame on a remote copy: take in a new record if the sequence changed, advance the
        /// clock, trim the buffer, compute the fade weight, then Apply or Release.
        /// </summary>
        private void Receive()
        {
            var z = Net.Zdo(player);
            if (z == null || !Find()) { Release(); return; }

            int remoteSeq = z.GetInt(Net.KPoseSeq, 0);
            if (remoteSeq != lastSeq)
            {
                lastSeq = remoteSeq;
                var s = Read(z.GetByteArray(Net.KPose, null));
                if (s != null) Arrive(s);
            }
            if (!playing) return;

            float dt = Time.deltaTime;
            var newest = buffer[buffer.Count - 1];
            // Catch up a little faster when falling behind.
            float rate = newest.t - renderT > 0.25f ? 1.3f : 1f;
            renderT = Mathf.Min(renderT + dt * rate, newest.t);
            // Anything before the pair being rendered now is unused.
            while (buffer.Count > 2 && buffer[1].t <= renderT) buffer.RemoveAt(0);

            // Playback counts as gone only once it has reached the newest sample, and that sample
            // is an end record or nothing has arrived for Timeout seconds.
            bool gone = (newest.end || Time.time - lastArrival > Timeout) && renderT >= newest.t;
            // Fades out once the end has been reached or the sender has gone quiet.
            endedFor = gone ? endedFor + dt : 0f;

            float start = Body.Smooth(0f, FadeIn, Time.time - startedAt);
            float end = 1f - Body.Smooth(0f, FadeOut, endedFor);
            // Multiplying the ramps lets a fade-out start from the partial weight of an unfinished
            // fade-in.
            float weight = start * end;

            // Once the fade-out completes, base values are restored rather than applying a zero
            // weight.
            if (endedFor >= FadeOut) { Release(); return; }
            Apply(weight);
        }

        /// <summary>
        /// Only samples newer than the newest buffered one are kept, so repeats and reordered
        /// records are dropped. An end record cannot start playback. A non-end sample after an end
        /// record starts a fresh run on the same clock, while startedAt is kept, so there is no
        /// second fade-in.
        /// </summary>
        private void Arrive(Sample s)
        {
            if (!playing)
            {
                if (s.end) return;
                buffer.Clear(); buffer.Add(s);
                playing = true;
                renderT = s.t;
                startedAt = Time.time;
                lastArrival = Time.time;
                endedFor = 0f;
                return;
            }
            var newest = buffer[buffer.Count - 1];
            if (s.t <= newest.t) return;
            if (newest.end && !s.end)
            {
                buffer.Clear();
                renderT = s.t;
                endedFor = 0f;
            }
            buffer.Add(s);
            lastArrival = Time.time;
        }

        private void Apply(float weight)
        {
            var a = buffer[0];
            var b = buffer.Count > 1 ? buffer[1] : buffer[0];
            float span = b.t - a.t;
            // Samples at 10.00 and 10.07 with renderT 10.035 give f = 0.5. A single sample or
            // equal times give f = 1, which is sample b.
            float f = span > 0f ? Mathf.Clamp01((renderT - a.t) / span) : 1f;
            // b's mask picks the bones to write. A bone missing from a falls back to b's rotation
            // instead of slerping from a default quaternion.
            ulong mask = b.mask;

            for (int i = 0; i < BoneCount; i++)
            {
                Transform t = bones[i];
                if (!t || (mask & (1UL << i)) == 0) continue;
                var cur = t.localRotation;
                // The base is captured again on the first write, when the bone was not written
                // last time, or when its rotation no longer matches what was written. Otherwise
                // the base saved before the override is kept.
                if (!wrote || (wroteMask & (1UL << i)) == 0 || cur != wroteRot[i]) baseRot[i] = cur;
                var rot = Quaternion.Slerp((a.mask & (1UL << i)) != 0 ? a.rot[i] : b.rot[i], b.rot[i], f);
                t.localRotation = Quaternion.Slerp(baseRot[i], rot, weight);
                wroteRot[i] = t.localRotation;
            }

            var hips = bones[(int)HumanBodyBones.Hips];
            if (!wrote || hips.localPosition != wroteHips) baseHips = hips.localPosition;
            hips.localPosition = Vector3.Lerp(baseHips, Vector3.Lerp(a.hips, b.hips, f), weight);
            wroteHips = hips.localPosition;

            if (!wrote || visual.localPosition != wroteVisPos) baseVisPos = visual.localPosition;
            if (!wrote || visual.localRotation != wroteVisRot) baseVisRot = visual.localRotation;
            visual.localPosition = Vector3.Lerp(baseVisPos, Vector3.Lerp(a.visPos, b.visPos, f), weight);
            visual.localRotation = Quaternion.Slerp(baseVisRot, Quaternion.Slerp(a.visRot, b.visRot, f), weight);
            wroteVisPos = visual.localPosition;
            wroteVisRot = visual.localRotation;

            wrote = true;
            wroteMask = mask;
        }

        /// <summary>
        /// Puts back a base value only where the current value still equals what was written,
        /// leaving values the animator has set since alone. It then clears playback state so the
        /// next record starts a new fade-in.
        /// </summary>
        private void Release()
        {
            if (wrote && bones != null)
            {
                for (int i = 0; i < BoneCount; i++)
                {
                    var t = bones[i];
                    if (t && (wroteMask & (1UL << i)) != 0 && t.localRotation == wroteRot[i]) t.localRotation = baseRot[i];
                }
                var hips = bones[(int)HumanBodyBones.Hips];
                if (hips && hips.localPosition == wroteHips) hips.localPosition = baseHips;
                if (visual)
                {
                    if (visual.localPosition == wroteVisPos) visual.localPosition = baseVisPos;
                    if (visual.localRotation == wroteVisRot) visual.localRotation = baseVisRot;
                }
            }
            wrote = false;
            wroteMask = 0;
            playing = false;
            buffer.Clear();
            endedFor = 0f;
        }

        /// <summary>
        /// Disabling restores the body the same way an ended stream does.
        /// </summary>
        private void OnDisable() { Release(); }
    }
}
