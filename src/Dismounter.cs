/*
 * Plays a rider's stand-up from a seat, either as a procedural leg blend or as a recorded dismount
 * clip loaded from binary resources and cached per file name. PrepareClip, when it succeeds before
 * Play, selects the clip path: it places the clip in the world from the seated hip, finds the
 * landing ground, works out the launch velocity and freezes the mount. Without that step, Play
 * runs the procedural blend. Play claims the shared Body and starts the timeline t. Update then
 * advances t and steps the clip through its seated, airborne and landed phases, and decides when
 * to finish or fade out early. Posing runs in Update or in LateUpdate/PreCloth, depending on
 * Body.PoseInUpdate. Finish restores the bones, collisions, freeze and Body claim.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;
using MagicaCloth2;

namespace MissingAnimations {
    internal sealed class Dismounter : MonoBehaviour, IPreCloth {
        /// <summary>
        /// Direction targets for the six leg segments in the crouched start pose. Pose normalizes
        /// each one and slerps it toward the Upright entry at the same index, so both arrays must
        /// keep the same order and length.
        /// </summary>
        private static readonly Vector3[] Squat = {
            new(0.25f, -0.75f, 0.6f), // UpperLeg.L
            new(0.1f, -0.4f, 0.9f),   // LowerLeg.L
            new(0.12f, -0.2f, 0.97f), // Foot.L
            new(0.05f, -0.96f, -0.27f),   // UpperLeg.R
            new(0f, -0.25f, 0.97f),   // LowerLeg.R
            new(0f, 0.95f, 0.3f),     // Foot.R
        };
        /// <summary>
        /// End directions for the same six segments. The procedural pose reaches them fully once t
        /// passes Standing.
        /// </summary>
        private static readonly Vector3[] Upright = {
            new(0.15f, -0.98f, 0.05f),  // UpperLeg.L
            new(0.1f, -0.97f, 0.2f),    // LowerLeg.L
            new(0.06f, -1f, 0.03f),     // Foot.L
            new(0.04f, -1f, -0.03f),    // UpperLeg.R
            new(0f, -0.3f, 0.95f),      // LowerLeg.R
            new(0f, 1f, 0.05f),         // Foot.R
        };
        /// <summary>
        /// Torso up direction at the start of the procedural stand-up, slerped toward world up by
        /// the same weight as the legs.
        /// </summary>
        private static readonly Vector3 SquatTorso = new(0, 0.92f, 0.38f);
        /// <summary>
        /// Writable reference to the character's private rigidbody field, so the capsule's physics
        /// body can be placed and stopped alongside the transform.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Rigidbody> fBody
            = AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
        /// <summary>
        /// Writable reference to the character's recorded maximum air altitude; NoFall and the
        /// takeoff step overwrite it with a current height.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, float> fMaxAir
            = AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");

        /// <summary>
        /// Crouch, Standing and FinishTime are points on the procedural timeline t. Crouch is also
        /// reused below as a height above the seat and as a vertical speed threshold.
        /// </summary>
        private const float Crouch = 0.30f;
        private const float Standing = 0.65f;
        private const float FinishTime = 0.95f;

        private Player player;
        private Body body;
        /// <summary>
        /// A negative value means idle; IsActive is simply t &gt;= 0, and Finish sets it back to
        /// -1.
        /// </summary>
        private float t = -1f;
        /// <summary>
        /// seatedHip is the world hip at Play. o0 is the capsule-local gap from the unposed hips to
        /// that seated hip, measured once on the first procedural Pose.
        /// </summary>
        private Vector3 seatedHip, o0;
        private bool measured;
        private readonly Vector3[] dirs = new Vector3[11];
        /// <summary>
        /// Local rotations of the whole hip hierarchy, taken by Snapshot; PoseClip starts from
        /// these while its fade-in weight is below 1.
        /// </summary>
        private readonly Dictionary<Transform, Quaternion> snapshot = new();
        private float sideSign = 1f;
        private bool leavingEarly;
        private float leaveTime;
        private const float LeaveFade = 0.25f;
        private Quaternion snapshotHips;
        /// <summary>
        /// 0 while the clip still sits in the saddle before its takeoff frame, 1 while airborne, 2
        /// after landing.
        /// </summary>
        private int phase;
        private int kh; // first frame of descending airborne
        private int stillFrames; // consecutive grounded frames without vertical motion
        private Vector3 flightVel;
        /// <summary>
        /// tc is clip time, kept apart from t because the airborne part stretches or shrinks to
        /// match the real fall. airT counts airborne seconds, landT0 is t at landing, and groundY
        /// is the last ground height found in flight.
        /// </summary>
        private float tc, airT, landT0, groundY;
        private bool haveGround;
        private Vector3 rootTake; // capsule origin at the clip's takeoff frame (airborne root reference), world
        private Vector3 hipAboveRoot; // the hips' offset above the capsule at the same frame
        private Vector3 headOff;
        private Vector3 contact, clipOrigin; // world contact point on the ground; world clip origin
        private DismountClip dClip;
        private string clipMount;
        private bool clipReady;
        private bool groundReady;
        private Vector3 groundW;
        private float clipGroundOffset;
        private float clipGravity, clipFlightTime;
        /// <summary>
        /// saddleRot is the rider's yaw at PrepareClip and maps clip space into world space. endRot
        /// is the capsule facing used from Play onward.
        /// </summary>
        private Quaternion saddleRot, endRot;
        private float[] clipTimes;
        private Transform[] clipBones;
        private Vector3 airHip;
        /// <summary>
        /// clipBase holds bone rotations from before the clip wrote them, clipLast holds what the
        /// clip wrote last, and airPose holds the last airborne pose that the landing blend starts
        /// from.
        /// </summary>
        private Quaternion[] clipBase, clipLast, airPose;
        private float[] hipsAboveFeet;
        private Character mountChar;
        private readonly List<Collider> riderColliders = new(), mountColliders = new();
        private Frozen freeze;
        /// <summary>
        /// Layers that the ground rays in TryClipGround can hit.
        /// </summary>
        private static readonly int ClipTerrain =
            LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        private const float JumpImpulse = 0.67f;
        /// <summary>
        /// Upward launch speed added to the flight velocity. The "Askvin" clip gets none and simply
        /// falls.
        /// </summary>
        private float Impulse => clipMount == "Askvin" ? 0f : JumpImpulse;
        /// <summary>
        /// Shared by all instances and keyed by resource file name. A load that throws is not
        /// stored, so the next PrepareClip for that file tries again.
        /// </summary>
        private static readonly Dictionary<string, DismountClip> clips = new();
        /// <summary>
        /// The clip is done once it has landed and clip time reaches the last frame's time. It
        /// counts as lost after 8 seconds airborne.
        /// </summary>
        private bool ClipDone => phase == 2 && tc >= GroundDuration;
        private bool ClipLost => phase == 1 && airT > 8f;

        /// <summary>
        /// Binary layout read in order: tag, frame count, bone count, takeoff frame, landing frame,
        /// five contact points, length-prefixed bone names, then per frame a time, a hip point, a
        /// head point and one x,y,z,w quaternion per bone. A short stream makes the reader throw;
        /// leftover bytes are rejected below.
        /// </summary>
        private sealed class DismountClip {
            internal readonly string[] Names;
            internal readonly float[] Times;
            internal readonly Vector3[] Hips, Heads, Contacts;
            internal readonly Quaternion[,] Rotations;
            internal readonly int Takeoff, Landing;
            internal DismountClip(string resourceName)
            {
                using var stream = AnimFiles.Open(resourceName);
                using var reader = new System.IO.BinaryReader(stream);
                // The first int must equal the fixed tag, else the resource is rejected before
                // anything else is read.
                if (reader.ReadInt32() != 0x31584F4C) throw new System.IO.InvalidDataException("Invalid dismount resource.");
                var count = reader.ReadInt32();
                var boneCount = reader.ReadInt32();
                Takeoff = reader.ReadInt32();
                Landing = reader.ReadInt32();
                Contacts = new Vector3[5];
                for (var i = 0; i < Contacts.Length; i++) Contacts[i] = ReadPoint(reader);
                Names = new string[boneCount];
                for (var i = 0; i < boneCount; i++)
                    Names[i] = System.Text.Encoding.ASCII.GetString(reader.ReadBytes(reader.ReadByte()));
                Times = new float[count]; Hips = new Vector3[count]; Heads = new Vector3[count];
                Rotations = new Quaternion[count, boneCount];
                for (var f = 0; f < count; f++) {
                    Times[f] = reader.ReadSingle(); Hips[f] = ReadPoint(reader); Heads[f] = ReadPoint(reader);
                    for (var b = 0; b < boneCount; b++)
                        Rotations[f, b] = new Quaternion(
                            reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()).normalized;
                }
                // Bytes left after the last frame mean the counts do not match the data, and the
                // whole clip is refused.
                if (stream.Position != stream.Length) throw new System.IO.InvalidDataException("Invalid dismount resource length.");
            }
            private static Vector3 ReadPoint(System.IO.BinaryReader reader) => new(
                reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }
        private bool IsActive => t >= 0f;
        internal bool Active => IsActive;

        /// <summary>
        /// Records the local rotation of every transform under the hips, inactive ones included,
        /// plus the hips' world rotation. If the body is not ready, the snapshot is simply left
        /// empty, and PoseClip then skips the snapshot start.
        /// </summary>
        internal void Snapshot()
        {
            snapshot.Clear();
            if (!body.Ready || !body.hips) return;
            foreach (var t in body.hips.GetComponentsInChildren<Transform>(true))
                snapshot[t] = t.localRotation;
            snapshotHips = body.hips.rotation;
        }

        internal Vector3 Offset { get; private set; } // visual delta applied last Pose, for camera pivot

        private void Awake()
        {
            player = GetComponent<Player>();
            body = new Body(player);
        }

        /// <summary>
        /// The NaN x component is the marker that Play checks to refuse a start when no hips exist.
        /// </summary>
        internal Vector3 HipNow()
        {
            if (!body.Ready || !body.hips) return new Vector3(float.NaN, 0, 0);
            return body.hips.position;
        }

        // Starts the stand-up from a captured seated hip position (world).
        internal void Play(Vector3 seatedHip)
        {
            // Play is refused when already active, leaving the running stand-up as it is. It is
            // also refused when the hip is the NaN marker, when the body is not ready or when the
            // claim fails; any state PrepareClip set up is then dropped, and the mount's freeze
            // is given back.
            if (IsActive) return;
            // The checks short-circuit, so Claim is only attempted when the hip is valid and the
            // body is ready.
            if (float.IsNaN(seatedHip.x) || !body.Ready || !body.Claim(this)) {
                groundReady = false;
                clipReady = false;
                if (freeze != null) {
                    freeze.GiveBack();
                    freeze = null;
                }
                return;
            }
            this.seatedHip = seatedHip;
            measured = false;
            t = 0;
            // groundReady is only true after a successful PrepareClip, so the procedural path
            // never moves the capsule.
            if (groundReady) {
                // Mount-exit clip: the capsule starts where the clip's
                // takeoff frame puts it.
                IgnoreMount(true);
                // Transform and rigidbody are both set and the velocity is cleared, so the capsule
                // begins the clip at rest at rootTake.
                transform.position = rootTake;
                transform.rotation = endRot;
                var rb = fBody(player);
                if (rb) { rb.position = rootTake; rb.linearVelocity = Vector3.zero; }
            }
            // The altitude record is reset after any move, from the capsule's new height.
            NoFall();
            // The clip is posed at once, so the first rendered frame already shows its seated
            // pose.
            if (clipReady) Pose();
        }

        private void NoFall() => fMaxAir(player) = transform.position.y;

        /// <summary>
        /// The last frame's clip time; ClipDone and the phase-2 fade-out are measured against it.
        /// </summary>
        private float GroundDuration => clipTimes[^1];

        // Camera pivot for the lowering clip's airborne jump (like Frozen's):
        // the target tracks the composed clip's head through the jump, so
        // the thirdperson camera rides the dismount instead of snapping.
        internal bool DismountCamera(out Vector3 target)
        {
            target = Vector3.zero;
            if (!IsActive || !clipReady) return false;
            // While seated, the camera follows the clip head in world space. Afterwards it blends
            // from the takeoff head offset to 1.6 m above the capsule over 0.4 units of t after
            // the takeoff time.
            if (phase == 0) target = ClipPoint(dClip.Heads, ClipFrame);
            else {
                var w = Body.Smooth(dClip.Times[dClip.Takeoff], dClip.Times[dClip.Takeoff] + 0.4f, t);
                target = transform.position + Vector3.Lerp(headOff, Vector3.up * 1.6f, w);
            }
            return true;
        }

        // Which capsule-local side the camera leaves the mount on: side view
        // first (camera forward across body forward), else whichever side is
        // closer to where the camera stands.
        private float CameraSide()
        {
            var gc = GameCamera.instance;
            // Without a game camera the right side (1) is chosen.
            if (!gc) return 1f;
            var cam = gc.transform;
            var fwd = cam.forward;
            fwd.y = 0;
            // Horizontal camera forward against the body's right axis; a camera looking straight
            // down gives no horizontal forward and counts as 0.
            var across = fwd.sqrMagnitude > 1e-6f ? Vector3.Dot(fwd.normalized, transform.right) : 0f;
            // |dot| > 0.17 means the camera looks at least about 10° off the body's forward axis,
            // so it counts as a side view: looking toward the right means standing on the left.
            if (Mathf.Abs(across) > 0.17f) return across > 0 ? -1f : 1f;
            // Camera offset along the body's right axis. Only 0.6 m or more counts as right, so a
            // camera 0.3 m to the right still yields -1, the left side.
            var side = Vector3.Dot(cam.position - transform.position, transform.right);
            return side >= 0.6f ? 1f : -1f;
        }

        /// <summary>
        /// Keeps only the heading of a rotation, dropping pitch and roll; a forward pointing
        /// straight up or down gives identity.
        /// </summary>
        private static Quaternion YawOnly(Quaternion q)
        {
            var fwd = q * Vector3.forward;
            fwd.y = 0;
            return fwd.sqrMagnitude > 1e-6f
                ? Quaternion.LookRotation(fwd.normalized, Vector3.up)
                : Quaternion.identity;
        }

        /// <summary>
        /// Order each frame: advance t, step the clip or hold altitude, test the finish conditions,
        /// start an early fade if needed, keep the mount frozen, then pose if posing happens in
        /// Update.
        /// </summary>
        private void Update()
        {
            if (!IsActive) return;
            var dt = Time.deltaTime;
            // t advances by the game's climb rate setting; a frame with zero delta time leaves it
            // unchanged.
            if (dt > 0) t += dt * MotionSettings.ClimbRate(false);
            if (!clipReady)
                NoFall();
            else
                StepClip(dt);
            // Ends on completion, or at once if the player becomes attached or dies.
            if ((clipReady ? ClipDone : t >= FinishTime) || player.IsAttached() || player.IsDead()) {
                Finish();
                return;
            }
            if (clipReady && !leavingEarly
                             && (ClipLost || !mountChar || mountChar.IsDead()
                                          || player.InWater() || player.IsStaggering())) {
                // An abort before takeoff ends immediately. After takeoff the clip fades out over
                // LeaveFade instead, and StepClip stops moving the capsule.
                if (phase == 0) { Finish(); return; }
                leavingEarly = true;
                leaveTime = t;
            }
            if (leavingEarly && t - leaveTime >= LeaveFade) { Finish(); return; }
            if (groundReady && freeze != null) freeze.Keep();
            // Only one of Update and LateUpdate poses in a frame, chosen by the Body.
            if (body.PoseInUpdate) Pose();
        }

        private void LateUpdate()
        {
            if (IsActive && !body.PoseInUpdate) Pose();
        }

        /// <summary>
        /// Cloth preparation runs the same posing path as LateUpdate.
        /// </summary>
        public void PreCloth() => LateUpdate();
        public Body ClothBody => body;

        /// <summary>
        /// Returns at once when idle, so repeated calls (such as OnDisable after a normal finish)
        /// do nothing more. Bones are restored before the collision pairs, freeze and body claim
        /// are released.
        /// </summary>
        private void Finish()
        {
            if (!IsActive) return;
            if (player) NoFall();
            if (clipReady) RestoreClip();
            IgnoreMount(false);
            clipReady = false;
            leavingEarly = false;
            t = -1f;
            groundReady = false;
            if (freeze != null) { freeze.GiveBack(); freeze = null; }
            Offset = Vector3.zero;
            body.GiveBack();
            body.Unclaim(this);
            snapshot.Clear();
        }

        /// <summary>
        /// With on, it first undoes any earlier pair set, then collects the active non-trigger
        /// colliders of rider and mount and ignores every rider–mount pair. With off, it re-enables
        /// each pair whose colliders still exist and clears both lists. If there is no mount,
        /// enabling only undoes.
        /// </summary>
        private void IgnoreMount(bool on)
        {
            if (on) {
                IgnoreMount(false);
                if (!mountChar) return;
                foreach (var c in player.GetComponentsInChildren<Collider>())
                    if (c && !c.isTrigger)
                        riderColliders.Add(c);
                foreach (var c in mountChar.GetComponentsInChildren<Collider>())
                    if (c && !c.isTrigger)
                        mountColliders.Add(c);
                foreach (var a in riderColliders)
                    foreach (var b in mountColliders)
                        Physics.IgnoreCollision(a, b, true);
            } else {
                foreach (var a in riderColliders)
                    foreach (var b in mountColliders)
                        if (a && b)
                            Physics.IgnoreCollision(a, b, false);
                riderColliders.Clear();
                mountColliders.Clear();
            }
        }

        // Re-applies the player/mount collider immunity, inactive colliders
        // included.
        private void KeepIgnoring()
        {
            // Both lists are rebuilt on every call, so a later IgnoreMount(false) re-enables
            // exactly the latest set. Pair count is rider colliders times mount colliders, and
            // this runs every frame before landing.
            if (!mountChar) return;
            riderColliders.Clear();
            mountColliders.Clear();
            foreach (var c in player.GetComponentsInChildren<Collider>(true))
                if (c && !c.isTrigger)
                    riderColliders.Add(c);
            foreach (var c in mountChar.GetComponentsInChildren<Collider>(true))
                if (c)
                    mountColliders.Add(c);
            foreach (var a in riderColliders)
                foreach (var b in mountColliders)
                    if (a && b)
                        Physics.IgnoreCollision(a, b, true);
        }

        private void OnDisable()
        {
            Finish();
            if (freeze != null) { freeze.GiveBack(); freeze = null; }
        }

        /// <summary>
        /// Procedural stand-up: unpose, measure the seated offset once, tilt the visual root by the
        /// torso direction, write leg directions, then shift the visual so the feet reach the
        /// ground.
        /// </summary>
        private void Pose()
        {
            if (!body.Ready) return;
            if (clipReady) {
                PoseClip();
                return;
            }
            var visual = body.visual;
            // The pose ramps in over the first 0.15 and out between Standing and FinishTime.
            var pose = Body.Smooth(0, 0.15f, t) * (1 - Body.Smooth(Standing, FinishTime, t));
            var w = Body.Smooth(Crouch, Standing, t);
            for (var i = 0; i < 11; i++) {
                // Ten directions go two per segment (i 0..9 gives 0,0,1,1,…,4,4), and index 10
                // uses entry 5. For example, i = 7 reads entry 3.
                var m = i == 10 ? 5 : i / 2;
                dirs[i] = Vector3.Slerp(Squat[m].normalized, Upright[m].normalized, w);
            }
            var torso = Vector3.Slerp(SquatTorso.normalized, Vector3.up, w);
            // The visual root is reset and the base pose restored before measuring, so o0 compares
            // the seated hip with the unposed hips.
            visual.localRotation = Quaternion.identity;
            visual.localPosition = Vector3.zero;
            body.RestoreBase();
            if (!measured && body.hips) {
                o0 = transform.InverseTransformVector(seatedHip - body.hips.position);
                measured = true;
            }
            // When torso is world up, Cross(right, up) is forward, so the look rotation is
            // identity; the tilt grows as torso leans toward SquatTorso and as pose rises.
            visual.localRotation = Quaternion.Slerp(Quaternion.identity,
                Quaternion.LookRotation(Vector3.Cross(Vector3.right, torso), torso), pose);
            body.Write(dirs, pose, 0.8f);
            // Lift only enough that the lowest foot is back on the ground.
            var gap = Mathf.Min(L(body.segChild[6]).y, L(body.segChild[7]).y);
            var lift = new Vector3(0, -gap, 0);
            // The offset slides from the seated gap o0 to the foot lift between t = 0.05 and
            // Crouch, and is scaled by the ramp weight below.
            var o = Vector3.Lerp(o0, lift, Body.Smooth(0.05f, Crouch, t));
            var c = visual.position;
            visual.position += transform.TransformVector(o * pose);
            // The actual visual shift is stored for the camera pivot.
            Offset = visual.position - c;
            body.RecordWritten();
        }

        /// <summary>
        /// Capsule-local position of a transform, or zero when it is missing.
        /// </summary>
        private Vector3 L(Transform t)
            => t ? transform.InverseTransformPoint(t.position) : Vector3.zero;

        /// <summary>
        /// Reuses the bound bones while all of them still exist. Otherwise it searches the hip
        /// hierarchy, inactive bones included, taking the first transform with each clip name, and
        /// fails on the first name not found. Rebinding allocates fresh base and last arrays, which
        /// RestoreClip fills before they are trusted.
        /// </summary>
        private bool BindClip()
        {
            if (clipBones != null && Array.TrueForAll(clipBones, bone => bone)) return true;
            var skeleton = body.hips.GetComponentsInChildren<Transform>(true);
            var bones = new Transform[dClip.Names.Length];
            for (var i = 0; i < bones.Length; i++) {
                var name = dClip.Names[i];
                bones[i] = Array.Find(skeleton, bone => bone.name == name);
                if (!bones[i]) return false;
            }
            clipBones = bones;
            clipBase = new Quaternion[bones.Length];
            clipLast = new Quaternion[bones.Length];
            return true;
        }

        /// <summary>
        /// Returns false and leaves both ready flags cleared on any failure (no clip for the mount,
        /// load error or missing bones). Only success stores the mount and creates the freeze.
        /// </summary>
        internal bool PrepareClip(Character mount, Vector3 seatedHip)
        {
            if (IsActive) return false;
            clipReady = groundReady = false;
            sideSign = CameraSide();
            {
                clipMount = MountClips.ClipForMount(mount);
                if (clipMount == null) return false;
                // The file name is the mount's clip name, then "Dismount", then "Left" for the
                // left side, then ".bin".
                var resource = clipMount + "Dismount" + (sideSign > 0f ? "" : "Left") + ".bin";
                try {
                    if (!clips.TryGetValue(resource, out dClip))
                        clips[resource] = dClip = new DismountClip(resource);
                } catch (Exception e) {
                    UnityEngine.Debug.LogWarning("[MissingAnimations] Dismount clip "
                        + resource + " unavailable: " + e.Message);
                    return false;
                }
                clipBones = null;
                if (!BindClip()) {
                    UnityEngine.Debug.LogWarning("[MissingAnimations] Dismount clip "
                        + resource + ": bones not found.");
                    return false;
                }
                saddleRot = YawOnly(transform.rotation);
                // The origin is placed so the clip's first hip frame lands exactly on the seated
                // hip. For example, a first hip at (0,1,0) with no yaw puts the origin 1 m below
                // the seated hip.
                clipOrigin = seatedHip - saddleRot * dClip.Hips[0];
                var last = dClip.Times.Length - 1;
                var target = clipOrigin + saddleRot * dClip.Hips[last];
                // The ray starts Crouch above the seat at the last frame's hip position. On a
                // miss, the origin's height is kept unless the zone system reports a ground height
                // there.
                if (!TryClipGround(target, seatedHip.y + Crouch, mount, out groundW, out _)) {
                    groundW = new Vector3(target.x, clipOrigin.y, target.z);
                    if (ZoneSystem.instance
                        && ZoneSystem.instance.GetGroundHeight(groundW, out var h))
                        groundW.y = h;
                }
                // Positive when the landing ground lies above the clip origin, which shortens the
                // computed drop.
                clipGroundOffset = groundW.y - clipOrigin.y;
                PrepareClipFlight();
                var take = dClip.Takeoff;
                var land = dClip.Landing;
                var worldHip = clipOrigin + saddleRot * dClip.Hips[take];
                var hipDropM = dClip.Hips[land].y;
                // Capsule origin at the takeoff frame: the landing frame's hip
                // height below the takeoff hip.
                rootTake = worldHip - Vector3.up * hipDropM;
                // The frame 45% of the way through the flight. With takeoff 10 and landing 30 that
                // is 10 + round(9) = 19, and the airborne lift and the groundless clip time both
                // key off it.
                kh = take + Mathf.RoundToInt(0.45f * (land - take));
                hipAboveRoot = worldHip - rootTake;
                headOff = clipOrigin + saddleRot * dClip.Heads[take] - rootTake;
                {
                    // A flight shorter than 0.05 s is treated as 0.05 s, which keeps the division
                    // below bounded.
                    var dur = Mathf.Max(0.05f, dClip.Times[land] - dClip.Times[take]);
                    var d = dClip.Hips[land] - dClip.Hips[take];
                    d.y = 0;
                    // Horizontal speed is the clip's hip travel over its flight time, turned into
                    // world space. For example, 1 m over 0.5 s gives 2 m/s, plus Impulse upward.
                    flightVel = saddleRot * (d / dur) + Vector3.up * Impulse;
                }
                phase = 0;
                tc = 0;
                airT = 0;
                stillFrames = 0;
                MeasureFeet();
                // Finish facing to the dismounted side.
                endRot = saddleRot * Quaternion.Euler(0, (clipMount == "Moose" ? 90f : -90f) * sideSign, 0);
            }
            mountChar = mount;
            // The freeze is kept each Update while groundReady is true, and given back at Finish
            // or when Play is refused.
            freeze = new Frozen(mount);
            return groundReady = clipReady = true;
        }

        // Nearest ground under target.xz, ignoring the mount and the player.
        private bool TryClipGround(
            Vector3 target,
            float top,
            Character mount,
            out Vector3 ground,
            out float normalY)
        {
            // Casts 7 m down from height top and keeps the nearest hit that belongs to neither the
            // player nor the mount. Returns false when every hit is skipped or nothing is hit.
            ground = Vector3.zero;
            normalY = 0;
            var origin = new Vector3(target.x, top, target.z);
            var best = float.MaxValue;
            foreach (var hit in Physics.RaycastAll(
                         origin, Vector3.down, 7f, ClipTerrain, QueryTriggerInteraction.Ignore)) {
                if (Ours(hit.collider, mount) || hit.distance >= best) continue;
                best = hit.distance; ground = hit.point; normalY = hit.normal.y;
            }
            return best < float.MaxValue;
        }

        /// <summary>
        /// A missing collider counts as ours, so it is skipped as ground.
        /// </summary>
        private bool Ours(Collider col, Character mount)
            => !col || col.transform.IsChildOf(transform)
                    || (mount && col.transform.IsChildOf(mount.transform));

        /// <summary>
        /// Sets the gravity to use (9.81 if the physics gravity does not point down), the fall time
        /// from takeoff height with the Impulse launch, and a working copy of the frame times.
        /// </summary>
        private bool PrepareClipFlight()
        {
            clipGravity = -Physics.gravity.y;
            var take = dClip.Takeoff;
            var land = dClip.Landing;
            if (clipGravity <= 0f) clipGravity = 9.81f;
            var drop = Mathf.Max(
                dClip.Hips[take].y - dClip.Hips[land].y - clipGroundOffset,
                0.01f);
            // Solves Impulse·t − g·t²/2 = −drop for t. With Impulse 0.67, g 9.81 and drop 1, this
            // gives (0.67 + 4.48) / 9.81 ≈ 0.525 s.
            clipFlightTime = (Impulse + Mathf.Sqrt(Impulse * Impulse + 2f * clipGravity * drop)) / clipGravity;
            if (clipMount == "Askvin") clipFlightTime = Mathf.Max(0.15f, clipFlightTime);
            var times = dClip.Times;
            if (clipTimes == null || clipTimes.Length != times.Length) clipTimes = new float[times.Length];
            // The array is reused when the frame count matches, and its contents are refreshed
            // each time.
            Array.Copy(times, clipTimes, times.Length);
            return true;
        }

        /// <summary>
        /// Fractional frame for tc: an exact time gives its index, a time past the end clamps to
        /// the last frame, and anything else interpolates. With times 0, 0.1, 0.2 and tc 0.15 it
        /// returns 1.5.
        /// </summary>
        private float ClipFrame
        {
            get
            {
                var times = clipTimes;
                var index = Array.BinarySearch(times, tc);
                if (index >= 0) return index;
                var next = ~index;
                if (next >= times.Length) return times.Length - 1;
                var previous = next - 1;
                return previous + Mathf.InverseLerp(times[previous], times[next], tc);
            }
        }

        /// <summary>
        /// Phase 0 maps clip points into world via origin and yaw. Phase 1 follows the capsule:
        /// hips at hipAboveRoot, any other array at headOff. Phase 2 anchors the clip to the
        /// landing contact.
        /// </summary>
        private Vector3 ClipPoint(Vector3[] points, float frame)
        {
            var index = (int)frame;
            var nextIndex = Mathf.Min(index + 1, points.Length - 1);
            var local = Vector3.Lerp(points[index], points[nextIndex], frame - index);
            if (phase == 0) return clipOrigin + saddleRot * local;
            if (phase == 1) {
                if (points != dClip.Hips) return transform.position + headOff;
                var lifted = transform.position + hipAboveRoot;
                // Raise the pelvis to follow the animated source hip's clearance above
                // its own descending feet.
                if (haveGround && frame > kh && hipsAboveFeet != null)
                    lifted.y = Mathf.Max(lifted.y, groundY + Mathf.Lerp(
                        hipsAboveFeet[FrameIndex(frame)], hipsAboveFeet[Mathf.Min(FrameIndex(frame) + 1, hipsAboveFeet.Length - 1)],
                        frame - FrameIndex(frame)));
                return lifted;
            }
            // Subtracting the landing hip's horizontal position puts that frame's hip straight
            // over the contact point while keeping the clip's own heights.
            var rawContact = dClip.Hips[dClip.Landing];
            rawContact.y = 0;
            return contact + saddleRot * (local - rawContact);
        }

        /// <summary>
        /// Moves the capsule and clip time through the three phases; posing happens separately in
        /// PoseClip.
        /// </summary>
        private void StepClip(float dt)
        {
            var take = dClip.Takeoff;
            var land = dClip.Landing;
            var rb = fBody(player);
            if (phase < 2) KeepIgnoring();
            // During an early fade, the capsule and clip time are no longer driven, so the pose
            // freezes while it fades.
            if (leavingEarly) return;
            if (phase == 0) {
                tc = t;
                // Hold the capsule at the clip-derived root until the clip's
                // takeoff frame, then launch the flight.
                transform.position = rootTake;
                if (rb) rb.linearVelocity = Vector3.zero;
                NoFall();
                // At the takeoff time, the stored flight velocity is applied and the altitude
                // record restarts from the takeoff root height.
                if (tc >= dClip.Times[take]) {
                    phase = 1;
                    airT = 0;
                    if (rb) rb.linearVelocity = flightVel;
                    fMaxAir(player) = rootTake.y;
                }
                return;
            }
            if (phase == 1) {
                airT += dt;
                var now = transform.position;
                // The ray starts 0.5 m above the capsule, so ground slightly above its origin is
                // still found.
                haveGround = TryClipGround(now, now.y + 0.5f, mountChar, out var ground, out _);
                if (haveGround) groundY = ground.y;
                var onGround = haveGround && now.y - ground.y < 0.12f;
                var verticalSpeed = rb ? rb.linearVelocity.y : 0f;
                // Counts consecutive frames, after LeaveFade seconds aloft, in which the game
                // reports ground contact and vertical speed stays under Crouch. Any other frame
                // resets it.
                stillFrames = airT > LeaveFade && player.IsOnGround()
                              && Mathf.Abs(verticalSpeed) < Crouch ? stillFrames + 1 : 0;
                // Three such frames without the ray confirming ground within 0.12 m count as
                // stuck.
                var stuck = !onGround && stillFrames >= 3;
                // Stuck on the mount's own collider: slide the root off it sideways.
                if (stuck && IsOnMount(now)) {
                    var off = now - mountChar.transform.position;
                    off.y = 0;
                    if (off.sqrMagnitude < 0.0001f)
                        off = saddleRot * Vector3.right * sideSign;
                    // Slides at least 0.06 m per frame. At 60 fps, 3·dt is 0.05, so 0.06 is used.
                    var slid = now + off.normalized * Mathf.Max(0.06f, 3f * dt);
                    transform.position = slid;
                    if (rb) { rb.position = slid; rb.linearVelocity = new Vector3(0, Mathf.Min(0f, rb.linearVelocity.y), 0); }
                    stillFrames = 0;
                } else if (stuck) {
                    // Stuck on something else: treat it as the ground.
                    onGround = true;
                    ground = now;
                }
                var ct = dClip.Times;
                // The airborne frames follow the time left until the ground is reached.
                float descentTime;
                if (haveGround) {
                    var fall = Mathf.Max(0f, now.y - ground.y);
                    var down = rb ? -rb.linearVelocity.y : 0f;
                    // Time to fall the height `fall` already moving down at `down`: (√(down² +
                    // 2g·fall) − down)/g. With down 0 and fall 0.49 m, this is 3.1 / 9.81 ≈ 0.32
                    // s.
                    var toGround = (Mathf.Sqrt(Mathf.Max(0f, down * down + 2f * clipGravity * fall)) - down)
                                   / clipGravity;
                    // Clip time moves between takeoff and landing by the share of the fall already
                    // done. Without ground, it follows airtime but stops at frame kh.
                    descentTime = ct[take] + (ct[land] - ct[take])
                        * Mathf.Clamp01(airT / Mathf.Max(0.05f, airT + toGround));
                } else {
                    descentTime = Mathf.Min(ct[take] + airT, ct[kh]);
                }
                // Clip time never goes backward, gains at most 2·dt per frame, and stays just
                // short of the landing time until touchdown.
                tc = Mathf.Min(Mathf.Max(tc, Mathf.Min(descentTime, tc + 2f * dt)),
                               ct[land] - 1e-3f);
                // Touchdown needs a little airtime and a rigidbody that is not still rising faster
                // than 0.5.
                if (airT > 0.06f && onGround
                    && (!rb || rb.linearVelocity.y <= 0.5f)) {
                    phase = 2;
                    contact = new Vector3(now.x, ground.y, now.z);
                    landT0 = t;
                    tc = ct[land];
                }
                return;
            }
            // After landing, clip time runs with t from the landing frame's time while the capsule
            // stays pinned at the contact.
            tc = dClip.Times[land] + (t - landT0);
            transform.position = contact;
            if (rb) rb.linearVelocity = Vector3.zero;
            NoFall();
        }

        /// <summary>
        /// A 0.7 m ray from 0.4 m above the position, on all layers, reports whether any mount
        /// collider lies just under it.
        /// </summary>
        private bool IsOnMount(Vector3 pos)
        {
            if (!mountChar) return false;
            foreach (var hit in Physics.RaycastAll(pos + Vector3.up * 0.4f, Vector3.down, 0.7f,
                         ~0, QueryTriggerInteraction.Ignore)) {
                var c = hit.collider;
                if (c && !c.transform.IsChildOf(transform)
                      && c.transform.IsChildOf(mountChar.transform))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Whole frame index, clamped at 0.
        /// </summary>
        private static int FrameIndex(float frame) => Mathf.Max(0, (int)frame);

        // Per-frame pelvis height above the lowest foot, clip-derived, for the
        // airborne pelvis clearance: lowest foot = ankle or toe tip, down through
        // the leg's parent-relative offsets.
        private void MeasureFeet()
        {
            // Left null when the clip has no "Hips" bone, which switches off the airborne pelvis
            // lift in ClipPoint.
            hipsAboveFeet = null;
            var hip = Array.IndexOf(dClip.Names, "Hips");
            if (hip < 0) return;
            var result = new float[dClip.Times.Length];
            var chains = new[] { new[] { "LeftUpLeg", "LeftLeg", "LeftFoot", "LeftToeBase" },
                                 new[] { "RightUpLeg", "RightLeg", "RightFoot", "RightToeBase" } };
            for (var f = 0; f < result.Length; f++) {
                var low = 0f;
                foreach (var chain in chains) {
                    var parent = hip;
                    var delta = Vector3.zero;
                    for (var i = 0; i < chain.Length; i++) {
                        var b = Array.IndexOf(dClip.Names, chain[i]);
                        if (b < 0) break;
                        var t = clipBones[b];
                        // Each bone's scaled local offset is rotated by its parent's clip rotation
                        // for this frame. A chain stops at the first missing name, foot and toe
                        // take 0.08 and 0.03 margins, and low starts at 0, so heights are never
                        // negative.
                        delta += dClip.Rotations[f, parent] * Vector3.Scale(
                            t.parent ? t.parent.lossyScale : Vector3.one, t.localPosition);
                        parent = b;
                        if (i == 2) low = Mathf.Min(low, delta.y - 0.08f);
                        if (i == 3) low = Mathf.Min(low, delta.y - 0.03f);
                    }
                }
                result[f] = -low;
            }
            hipsAboveFeet = result;
        }

        /// <summary>
        /// A bone that still holds what the clip last wrote is put back to its base. A bone changed
        /// by something else keeps that change, which then becomes its new base, so the clip layers
        /// on top of other animation.
        /// </summary>
        private void RestoreClip()
        {
            for (var i = 0; i < clipBones.Length; i++) {
                var t = clipBones[i];
                if (!t) continue;
                if (clipWritten && t.localRotation == clipLast[i])
                    t.localRotation = clipBase[i];
                else clipBase[i] = t.localRotation;
            }
            clipWritten = false;
        }

        private bool clipWritten;

        /// <summary>
        /// Weights: start fades in over t 0..0.16, end fades out over the last LeaveFade of clip
        /// time after landing, and early fades out over LeaveFade from an abort.
        /// </summary>
        private void PoseClip()
        {
            var frame = ClipFrame;
            var i0 = (int)frame;
            var i1 = Mathf.Min(i0 + 1, dClip.Times.Length - 1);
            var start = Body.Smooth(0f, 0.16f, t);
            var end = phase == 2
                ? Body.Smooth(GroundDuration - LeaveFade, GroundDuration, tc)
                : 0f;
            var early = leavingEarly
                ? 1f - Body.Smooth(leaveTime, leaveTime + LeaveFade, t)
                : 1f;
            var weight = (1f - end) * early;
            var visual = body.visual;
            visual.localPosition = Vector3.zero;
            visual.localRotation = Quaternion.identity;
            RestoreClip();
            // While fading in, the bones start from the snapshot pose instead of their current
            // one.
            if (snapshot.Count > 0 && start < 1f) {
                foreach (var t in clipBones)
                    if (t && snapshot.TryGetValue(t, out var r)) t.localRotation = r;
                body.hips.rotation = snapshotHips;
            }
            var worldHip = ClipPoint(dClip.Hips, frame);
            // Around landing (t from landT0 − 0.03 to landT0 + 0.1), hip and bones blend from the
            // last airborne values to the grounded clip.
            var landing = phase == 2 ? Body.Smooth(landT0 - 0.03f, landT0 + 0.1f, t) : 1f;
            if (phase == 1) airHip = worldHip;
            else if (phase == 2 && landing < 1f) worldHip = Vector3.Lerp(airHip, worldHip, landing);
            if (airPose == null || airPose.Length != clipBones.Length)
                airPose = new Quaternion[clipBones.Length];
            // The visual root is shifted so the hips reach the clip hip, scaled by the fade
            // weight; at weight 0 nothing moves.
            Offset = (worldHip - body.hips.position) * weight;
            visual.position += Offset;
            for (var i = 0; i < clipBones.Length; i++) {
                var t = clipBones[i];
                var local = Quaternion.Slerp(
                    dClip.Rotations[i0, i], dClip.Rotations[i1, i], frame - i0);
                if (phase == 1) airPose[i] = local;
                else if (phase == 2 && landing < 1f) local = Quaternion.Slerp(airPose[i], local, landing);
                // Clip rotations are applied as world rotations under the saddle yaw, blended by
                // start·weight, and the resulting local rotation is saved for RestoreClip.
                var world = saddleRot * local;
                t.rotation = Quaternion.Slerp(t.rotation, world, start * weight);
                clipLast[i] = t.localRotation;
            }
            clipWritten = true;
        }
    }
}
