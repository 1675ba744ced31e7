/*
 * Drives seat animation on the player from the walk to the chair through sitting and back to
 * standing. Plan probes the seat with physics casts in attach-point space and picks a technique:
 * front, side, tight, in place, or the bath and divan zones. Approach turns that plan into a
 * clearance-checked path that Steer follows each Update; on arrival Steer triggers the chair's
 * interaction with Bypass and planned set, so Sit reuses the plan instead of redoing it. Sit,
 * Stand and TryStand load a clip, claim the body and set up the blend state. Update advances t,
 * Pose writes the bones in Update, LateUpdate or PreCloth, and Finish returns the bones once t
 * reaches End plus the blend-out or the seat is lost.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MissingAnimations;

/// <summary>
/// Plays seat clips on the player: walks to where the chosen technique starts, blends from the standing pose into the sit clip,
/// holds its pose while seated, and plays a stand clip when getting up before handing the bones back to the animator.
/// </summary>
internal sealed class Sitter : MonoBehaviour, IPreCloth
{
    /// <summary>
    /// Built from the bound bones in Load. Pose calls Restore on it before writing bones and Record
    /// after, and skips both while it is null.
    /// </summary>
    private PoseBase seatBase;

    // Front start spot, and the side one used where no side clip supplies its first hips.
    private static readonly Vector3 Start = new(0.1f, 0, 0.8f);
    /// <summary>
    /// SideFeet mirrors x by side, so side -1 gives (0.62, 0, 0.18) and side 1 gives (-0.62, 0,
    /// 0.18).
    /// </summary>
    private static readonly Vector3 SideStart = new(-0.62f, 0, 0.18f);
    /// <summary>
    /// Tight front spot, checked with the slimmer 0.2 capsule in Plan and used as the arrival spot
    /// while planTight is set on a front plan.
    /// </summary>
    private static readonly Vector3 TightFront = new(0, 0, 0.48f);
    // Divan arrival zones in seat space (min x, max x, min z, max z): off the foot end, and in front of the seat.
    private static readonly Vector4 DivanFoot = new(1.25f, 1.95f, -0.3f, 0.45f);
    /// <summary>
    /// DivanZone selects DivanFront for the DivanSideSit clip and DivanFoot for DivanSit.
    /// </summary>
    private static readonly Vector4 DivanFront = new(-0.55f, 0.65f, 0.62f, 1.2f);

    /// <summary>
    /// Filled once per clip by Facing and never cleared, so later calls read the array stored by
    /// the first call.
    /// </summary>
    private static readonly Dictionary<MountClip, float[]> facing = new();
    /// <summary>
    /// Harmony field references to Character's private members. Hold writes the rigidbody's
    /// position and velocity through fBody and sets m_maxAirAltitude to the held height through
    /// fMaxAir.
    /// </summary>
    private static readonly AccessTools.FieldRef<Character, Rigidbody> fBody = AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
    private static readonly AccessTools.FieldRef<Character, float> fMaxAir = AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");

    /// <summary>Set while the approach itself triggers the chair's interaction.</summary>
    internal static bool Bypass;

    // Bath arrival zone in seat space.
    private const float BathMinX = -0.42f, BathMaxX = 0.38f, BathMinZ = -1.45f, BathMaxZ = -0.75f;
    /// <summary>
    /// extra widens all four edges. Sit passes 0.25 to decide whether the player is already close
    /// enough for the short 0.3 s fade.
    /// </summary>
    private static bool InBathZone(Vector3 l, float extra = 0)
        => l.x >= BathMinX - extra && l.x <= BathMaxX + extra && l.z >= BathMinZ - extra && l.z <= BathMaxZ + extra;
    /// <summary>
    /// Clamps 6 cm inside each edge and drops y; the upper z bound -0.81 equals BathMaxZ minus
    /// 0.06. Example: (1, 0, 0) becomes (0.32, 0, -0.81).
    /// </summary>
    private static Vector3 IntoBathZone(Vector3 l)
        => new(Mathf.Clamp(l.x, BathMinX + 0.06f, BathMaxX - 0.06f), 0, Mathf.Clamp(l.z, BathMinZ + 0.06f, -0.81f));

    /// <summary>
    /// Seconds of blend back to the animator after End.
    /// </summary>
    private const float BlendOut = 0.3f;
    /// <summary>
    /// Sit refuses to start when the player stands more than this far from the attach point
    /// horizontally, in seat space.
    /// </summary>
    private const float MaxStart = 6f;
    /// <summary>
    /// NeedsApproach asks for a walk when the player is farther than this from PlanStart.
    /// </summary>
    private const float StartTolerance = 0.8f;
    /// <summary>
    /// Steer's arrival distance for ordinary seats; bath and divan seats use 0.2 instead.
    /// </summary>
    private const float ArriveTolerance = 0.45f;
    /// <summary>
    /// Replaces BlendOut once WalkOut has set exitT.
    /// </summary>
    private const float WalkBlend = 0.2f;

    /// <summary>
    /// Set only by Plan on divan seats. It selects the clip and, through DivanZone, the arrival
    /// zone.
    /// </summary>
    private string divanClip;       // the divan clip chosen by Plan
    /// <summary>
    /// Both flags read planPrefix from the last Plan call, so they describe the seat last planned,
    /// not the seat currently played.
    /// </summary>
    private bool IsBath => planPrefix == "Bath";
    private bool IsDivan => planPrefix == "Divan";

    /// <summary>
    /// The Vector4 packs min x, max x, min z, max z of a seat-space rectangle; y is ignored.
    /// </summary>
    private static bool InZone(Vector4 z, Vector3 l, float extra = 0) => l.x >= z.x - extra && l.x <= z.y + extra && l.z >= z.z - extra && l.z <= z.w + extra;
    /// <summary>
    /// Example with DivanFoot and l = (0, 0, 0): x clamps to 1.31 and z stays 0, giving (1.31, 0,
    /// 0).
    /// </summary>
    private static Vector3 IntoZone(Vector4 z, Vector3 l) => new(Mathf.Clamp(l.x, z.x + 0.06f, z.y - 0.06f), 0, Mathf.Clamp(l.z, z.z + 0.06f, z.w - 0.06f));
    /// <summary>
    /// Horizontal distance from l to its clamped point, so it is near zero inside the zone and
    /// grows with the gap outside it.
    /// </summary>
    private static float ZoneDist(Vector4 z, Vector3 l) { Vector3 a = IntoZone(z, l); return new Vector2(l.x - a.x, l.z - a.z).magnitude; }
    private Vector4 DivanZone => divanClip == "DivanSideSit" ? DivanFront : DivanFoot;

    private Chair approachChair;    // seat we are walking over to, along path
    /// <summary>
    /// True while approachChair is set, through Unity's object-to-bool conversion.
    /// </summary>
    internal bool Approaching => approachChair;     // stop the ground animator using its leg poses while we walk
    /// <summary>
    /// World-space waypoints, all flattened to the player's starting height; index 0 is where the
    /// player stood.
    /// </summary>
    private readonly List<Vector3> path = new();
    /// <summary>
    /// Index of the waypoint Steer is currently heading for.
    /// </summary>
    private int wp;
    /// <summary>
    /// bestDist only improves by steps of 5 cm or more. Steer treats 0.3 s without such a step as a
    /// stall.
    /// </summary>
    private float approachT, bestDist, bestT; // walk time, best goal distance so far and when it was reached
    private Vector3 moveDir;        // what Steer last ordered over the normal movement
    private bool noRoute;           // no route passed the clearance check, so the fallback path must not be followed blind
    private Tech planTech;          // the seat technique, chosen by Plan from the player's spot
    private float planSide;         // the planned entry side
    private string planPrefix;      // the seat's clip prefix
    /// <summary>
    /// Steer sets this only around its Interact call, which makes Sit skip Plan; Approach skips
    /// Plan too while it is set.
    /// </summary>
    private bool planned;           // set while the approach hands its own plan over to Sit
    private bool planTight;         // the normal side or front stance has no room: use the tight stance
    private bool planInPlace;       // play the front clip from its settled pose with no hop

    // Clip time (-1 while idle), the walk-out cut time, and the last side a stand fell back to
    private float t = -1, exitT = -1, lastSide = -1;
    /// <summary>
    /// Used only by stand clips: Pose moves the hips along it by push near the clip's end.
    /// </summary>
    private Vector3 pushDir = Vector3.forward; // the way the stand endpose is pushed off the seat

    /// <summary>
    /// t is -1 whenever no clip runs; Finish puts it back there.
    /// </summary>
    internal bool Playing => t >= 0;
    /// <summary>
    /// 1.86 s of clip time is where Pose finishes lowering the bath lift for BathStand.
    /// </summary>
    internal bool LeavingBath => Playing && !sitting && clipName == "BathStand" && t < 1.86f;

    /// <summary>Cuts a playing stand clip short into walking, once it is past its settled pose.</summary>
    internal void WalkOut()
    {
        // Only a running stand clip past its Settled key and before End can be cut, and only once.
        // After that End is capped at exitT and Out becomes WalkBlend.
        if (!Playing || sitting || exitT >= 0 || clip == null || t < clip.Settled || t >= End) return;
        exitT = t;
    }

    /// <summary>How far the bath's own surface rises above the rim height the clip was made for, measured straight down in front of the seat.</summary>
    private float MeasureBathLift(Chair c, Transform ap)
    {
        // Casts straight down from 2.5 m above a grid in front of the seat, z from -0.65 to -0.1
        // and x at -0.3, 0 and 0.3. It keeps the highest hit on the seat's own colliders, in
        // seat-space height.
        Transform seat = SeatClips.Own(c);
        float top = float.MinValue;
        for (float z = -0.65f; z <= -0.1f; z += 0.05f)
            foreach (float x in new[] { -0.3f, 0, 0.3f })
                foreach (RaycastHit h in Physics.RaycastAll(World(ap, new(x, 2.5f, z)), Vector3.down, 3.5f, Mask(), QueryTriggerInteraction.Ignore))
                    if (h.collider && seat && h.collider.transform.IsChildOf(seat))
                        top = Mathf.Max(top, Local(ap, h.point).y);
        // Example: a highest hit at 1.18 gives a lift of 0.15. A hit below the rim, or no hit at
        // all, gives 0, and anything above 1.33 is capped at 0.3.
        return top > float.MinValue ? Mathf.Clamp(top - BathRim, 0, 0.3f) : 0; // reach is already in the clip, so count only what exceeds its face
    }
    /// <summary>
    /// cut wins over the clip's own end, and a walk-out time caps either one. Example: cut 1.05 and
    /// exitT 0.9 give an End of 0.9.
    /// </summary>
    private float End { get { float e = cut > 0 ? cut : clip.End; return exitT >= 0 ? Mathf.Min(e, exitT) : e; } }
    private float Out => exitT >= 0 ? WalkBlend : BlendOut; // unseating onto a walk start blends faster
    /// <summary>
    /// Update finishes the clip once t reaches this.
    /// </summary>
    private float Duration => End + Out;

    private Player player;
    private Body body;
    // Rim height of the bath the clips were made for, above the attach point.
    private const float BathRim = 1.03f;
    private Transform attach;
    private MountClip clip;
    private Transform[] bones;
    private bool sitting;
    private float clipYaw0, t0, push; // clip facing at its start; clip time the blend starts from; how far the stand endpose is pushed along pushDir
    /// <summary>
    /// p0 is the seat-space spot Sit started from. pivot and offset place the clip's hips at key k0
    /// onto that spot, and endLocal is the stand clip's seat-space end spot for Hold and the push.
    /// </summary>
    private Vector3 p0, offset, pivot, endLocal;
    /// <summary>
    /// dyaw is the facing gap Sit unwinds over fade seconds. groundFix is the feet height relative
    /// to the clip's ground, and bathLift is the extra rim height from MeasureBathLift.
    /// </summary>
    private float dyaw, fade, groundFix, bathLift;
    private int k0;                   // first pose key played when sitting
    /// <summary>
    /// Bone rotations taken at Sit and turned as if the body already faced preRot. Pose blends from
    /// them over the first 0.25 s.
    /// </summary>
    private Quaternion[] snap;
    /// <summary>
    /// The seat's parent rigidbody, if any. Hold copies its point velocity onto the player; without
    /// it the velocity is set to zero.
    /// </summary>
    private Rigidbody seatBody;
    /// <summary>
    /// Cached by Mask on first use.
    /// </summary>
    private static int groundMask;

    private string clipName;        // for the per-clip tuning in MotionSettings
    private float cut;              // clip seconds to stop at, for the in-place stand
    /// <summary>
    /// capeHold is set only for DivanStand and cleared by Finish or when Cape.Hold returns false.
    /// endBack makes bath stands push and face backwards.
    /// </summary>
    private bool capeHold, endBack;

    private void Awake()
    {
        player = GetComponent<Player>();
        // One Body per component, built from the player before any clip is loaded.
        body = new Body(player);
    }

    /// <summary>
    /// Binds the named clip to the player's hips and claims the body. It fails, clearing clip, when
    /// there is no clip, the body is not ready or has no hips, binding returns null, or the claim
    /// is refused; t is left alone, so nothing plays.
    /// </summary>
    private bool Load(string name, Transform ap, float side = -1)
    {
        clip = MountClip.For(side, name); clipName = name;
        // Short-circuit order means Bind runs only when the clip exists and the body is ready with
        // hips.
        bones = clip != null && body.Ready && body.hips ? clip.Bind(body.hips) : null;
        seatBase = bones != null ? new PoseBase(bones) : null;
        if (bones == null || !body.Claim(this)) { clip = null; return false; }
        attach = ap;
        // May be null for a seat with no rigidbody above the attach point.
        seatBody = ap.GetComponentInParent<Rigidbody>();
        return true;
    }

    /// <summary>
    /// Local and World are inverses of each other around the attach point. Local keeps y, so
    /// callers flatten it where they need only the ground plan.
    /// </summary>
    private static Vector3 Local(Transform ap, Vector3 w) => Quaternion.Inverse(ap.rotation) * (w - ap.position);
    private static Vector3 World(Transform ap, Vector3 l) => ap.position + ap.rotation * l;

    /// <summary>Feet spot for the side technique: the side clip's first hips, else the mirrored default.</summary>
    private Vector3 SideFeet(float side)
    {
        // A side clip's first hips key gives the feet spot, with its height dropped. Without such
        // a clip the mirrored SideStart is used: side -1 gives (0.62, 0, 0.18).
        MountClip m = planPrefix != null ? MountClip.For(side, planPrefix + "SideSit") : null;
        if (m == null) return new(SideStart.x * -side, 0, SideStart.z);
        return new(m.Hips[0].x, 0, m.Hips[0].z);
    }

    /// <summary>
    /// Looked up once; a zero result would be looked up again on the next call.
    /// </summary>
    private static int Mask() => groundMask == 0 ? groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle") : groundMask;

    private static bool GroundAt(Vector3 w, out float y)
    {
        y = w.y;
        // Searches from 0.45 above the spot down to 0.95 below it. On a miss y stays at the input
        // height and false is returned.
        if (Physics.Raycast(w + Vector3.up * 0.45f, Vector3.down, out RaycastHit h, 1.4f, Mask(), QueryTriggerInteraction.Ignore)) { y = h.point.y; return true; }
        return false;
    }

    /// <summary>Highest surface under the attach point that is neither part of the seat nor of the player.</summary>
    private float SeatFloor(Chair c, Transform ap, float fallback)
    {
        Transform seat = c ? SeatClips.Own(c) : null;
        float best = float.MinValue;
        // Casts from 10 cm above the attach point down 2.5 m and keeps the highest hit that
        // belongs to neither the seat nor the player, such as a floor or a platform the seat
        // stands on.
        foreach (RaycastHit h in Physics.RaycastAll(ap.position + Vector3.up * 0.1f, Vector3.down, 2.5f, Mask(), QueryTriggerInteraction.Ignore))
            if (h.collider && (!seat || !h.collider.transform.IsChildOf(seat))
                && !h.collider.transform.IsChildOf(transform) && h.point.y > best) best = h.point.y;
        return best > float.MinValue ? best : fallback;
    }

    /// <summary>Ground at a spot, accepted only within 30cm of the given floor height.</summary>
    private static bool FloorAt(Vector3 w, float floor, out float y)
    {
        y = floor;
        // Searches only from floor + 0.5 down to floor - 0.5. The first hit then has to lie within
        // 0.3 of floor: with a floor of 10, a hit at 10.35 is rejected and y stays 10.
        if (!Physics.Raycast(new Vector3(w.x, floor + 0.5f, w.z), Vector3.down, out RaycastHit h, 1f, Mask(), QueryTriggerInteraction.Ignore)) return false;
        if (Mathf.Abs(h.point.y - floor) > 0.3f) return false;
        y = h.point.y;
        return true;
    }

    /// <summary>Footing at a seat-space spot: floor there, and nothing but the seat and the player inside a standing capsule.
    /// <paramref name="r"/>: capsule radius.</summary>
    private bool FreeStand(Chair c, Vector3 local, float r = 0.28f)
    {
        Transform ap = c.m_attachPoint;
        Transform seat = SeatClips.Own(c);
        Vector3 spot = World(ap, new Vector3(local.x, 0, local.z));
        // The floor reference is the surface under the seat, falling back to 0.45 below the attach
        // point when nothing is hit.
        if (!FloorAt(spot, SeatFloor(c, ap, ap.position.y - 0.45f), out float y)) return false;
        Vector3 feet = new(spot.x, y, spot.z);
        // A capsule from 0.45 to 1.6 above the feet leaves room for low steps and the seat's own
        // overhang, which the filter below ignores anyway.
        foreach (Collider h in Physics.OverlapCapsule(feet + Vector3.up * 0.45f, feet + Vector3.up * 1.6f, r, Mask(), QueryTriggerInteraction.Ignore))
            if (h && (!seat || !h.transform.IsChildOf(seat)) && !h.transform.IsChildOf(transform)) return false;
        return true;
    }

    /// <summary>Nothing but the seat and the player in the box in front of the seat.</summary>
    private bool FrontClear(Chair c)
    {
        Transform ap = c.m_attachPoint;
        Transform seat = SeatClips.Own(c);
        // Seat-aligned box spanning z 0.34 to 0.9 and y 0.1 to 1.0 in front of the attach point,
        // 0.52 wide. Any collider here except the seat or the player stops the front stand.
        foreach (Collider h in Physics.OverlapBox(World(ap, new Vector3(0, 0.55f, 0.62f)), new Vector3(0.26f, 0.45f, 0.28f), ap.rotation, Mask(), QueryTriggerInteraction.Ignore))
            if (h && (!seat || !h.transform.IsChildOf(seat)) && !h.transform.IsChildOf(transform)) return false;
        return true;
    }

    /// <summary>Room for the shins just in front of the seat face, at knee level.</summary>
    private bool KneeRoom(Chair c)
    {
        Transform ap = c.m_attachPoint;
        Transform seat = SeatClips.Own(c);
        // Thin seat-aligned box at z 0.26 to 0.46 and y 0.12 to 0.52. Side techniques and the
        // tight front fallback in Plan require it to be empty.
        foreach (Collider h in Physics.OverlapBox(World(ap, new Vector3(0, 0.32f, 0.36f)), new Vector3(0.22f, 0.2f, 0.1f), ap.rotation, Mask(), QueryTriggerInteraction.Ignore))
            if (h && (!seat || !h.transform.IsChildOf(seat)) && !h.transform.IsChildOf(transform)) return false;
        return true;
    }

    /// <summary>Chooses the technique for this seat from the player's spot.</summary>
    private void Plan(Chair c, Vector3 from)
    {
        // Order of preference: bath, divan, front with full room, side, tight side with a 0.2
        // capsule, tight front, front in place, else None.
        Vector3 l = Local(c.m_attachPoint, from);
        planPrefix = SeatClips.ClipPrefix(c);
        // Reset on every call because the flags carry over into Approach, Arrival and Sit.
        planTight = planInPlace = false;
        if (IsBath)
        {
            // The bath always plays its front clip from side -1, or None when that clip is
            // missing.
            planTech = MountClip.For(-1, "BathSit") != null ? Tech.Front : Tech.None; planSide = -1; return;
        }
        if (IsDivan)
        {
            // The clip follows the nearer arrival zone.
            divanClip = ZoneDist(DivanFront, l) <= ZoneDist(DivanFoot, l) ? "DivanSideSit" : "DivanSit";
            planTech = MountClip.For(-1, divanClip) != null ? Tech.Front : Tech.None; planSide = -1;
            return;
        }
        // Both the start spot and a spot straight in front at 0.55 need a free 0.28 capsule, plus
        // a front clip for side -1.
        if (FreeStand(c, Start) && FreeStand(c, new Vector3(0, 0, 0.55f)) && MountClip.For(-1, planPrefix + "Sit") != null)
        {
            planTech = Tech.Front;
            Box(c, out _, out Vector2 mx);
            bool above = l.z > mx.y + 0.5f && Mathf.Abs(l.x) < Mathf.Max(0.8f, mx.x + 0.3f);
            // A player well ahead of the seat box plays side -1; otherwise the side follows the
            // player's x. Example with mx = (0.3, 0.3): l = (0.2, 0, 1.5) counts as ahead, giving
            // -1, while l = (-1, 0, 0.2) gives 1.
            planSide = above ? -1 : l.x >= 0 ? -1 : 1;
            return;
        }
        bool kneeRoom = KneeRoom(c);
        // Side -1 is called right here and side 1 left; each side needs knee room, a free feet
        // spot and its own mirrored side clip.
        bool right = kneeRoom && FreeStand(c, SideFeet(-1), 0.28f) && MountClip.For(-1, planPrefix + "SideSit") != null;
        bool left = kneeRoom && FreeStand(c, SideFeet(1), 0.28f) && MountClip.For(1, planPrefix + "SideSit") != null;
        if (right || left)
        {
            planTech = Tech.Side;
            // With both sides free, a player at x <= 0 takes side -1.
            planSide = right && left ? (l.x <= 0 ? -1 : 1) : right ? -1 : 1;
            return;
        }
        // No room for the normal stances: try the tight ones with a slimmer capsule.
        planTight = true;
        bool tightRight = kneeRoom && FreeStand(c, TightSide(-1), 0.2f) && MountClip.For(-1, planPrefix + "SideSit") != null;
        bool tightLeft = kneeRoom && FreeStand(c, TightSide(1), 0.2f) && MountClip.For(1, planPrefix + "SideSit") != null;
        if (tightRight || tightLeft)
        {
            planTech = Tech.Side;
            planSide = tightRight && tightLeft ? (l.x <= 0 ? -1 : 1) : tightRight ? -1 : 1;
            return;
        }
        if (MountClip.For(-1, planPrefix + "Sit") != null)
        {
            planTech = Tech.Front;
            planSide = l.x >= 0 ? -1 : 1;
            // The tight front spot is only checked here; the planned side still follows the
            // player's x.
            if (FreeStand(c, TightFront, 0.2f)) return;
            // A player 1.5 or more from the attach point falls through to None.
            if (new Vector2(l.x, l.z).magnitude < 1.5f) { planInPlace = true; return; }   // within reach: sit in place
        }
        planTech = Tech.None;
    }

    /// <summary>The tight side stance: the side feet pulled in towards the seat.</summary>
    private Vector3 TightSide(float side) { Vector3 f = SideFeet(side); return new(f.x * 0.72f, 0, f.z); }

    /// <summary>Where a fresh attempt would start, for the walk check.</summary>
    private Vector3 PlanStart() => planTech == Tech.Side ? (planTight ? TightSide(planSide) : SideFeet(planSide)) : (planTight ? TightFront : Start);

    /// <summary>Whether the player has to walk before this seat's technique can start from where they stand.</summary>
    internal bool NeedsApproach(Chair c)
    {
        // Plan runs on every call, overwriting the plan state, so this is not a read-only query.
        if (Playing || c.IsInUse() || player.IsEncumbered()) return false;
        Plan(c, transform.position);
        if (planTech == Tech.None || planInPlace) return false;
        Vector3 l = Local(c.m_attachPoint, transform.position), s = PlanStart();
        // Bath and divan seats use their arrival zones instead of the start spot's tolerance.
        if (IsBath) return !InBathZone(l);
        if (IsDivan) return !InZone(DivanZone, l);
        // Example: Start is (0.1, 0, 0.8); a player at (0.1, 0, 1.7) is 0.9 away, more than 0.8,
        // so a walk is needed.
        return new Vector2(l.x - s.x, l.z - s.z).magnitude > StartTolerance;
    }

    /// <summary>Hips facing per key, unwrapped from the first key and offset by <paramref name="yaw0"/>; cached per clip.</summary>
    private static float[] Facing(MountClip c, float yaw0)
    {
        if (facing.TryGetValue(c, out float[] yaws)) return yaws;
        // Column of the hips bone in the clip's rotation table.
        int hips = Array.IndexOf(c.Names, "Hips");
        yaws = new float[c.Times.Length];
        // Facing is measured relative to the first key. Each key's turn is summed with DeltaAngle
        // so the angle never wraps: keys at 0, 170 and -170 with yaw0 180 give 180, 350 and 370,
        // not 10.
        Quaternion inv0 = Quaternion.Inverse(c.Rotations[0, hips]);
        float prev = 0, turned = 0;
        for (int i = 0; i < yaws.Length; i++)
        {
            Vector3 f = c.Rotations[i, hips] * inv0 * Vector3.forward;
            float y = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
            if (i > 0) turned += Mathf.DeltaAngle(prev, y);
            prev = y;
            yaws[i] = yaw0 + turned;
        }
        facing[c] = yaws;
        return yaws;
    }

    /// <summary>The early key whose hips face closest to <paramref name="yaw"/>.</summary>
    private static int FrameFacing(MountClip c, float yaw, float yaw0)
    {
        float[] yaws = Facing(c, yaw0);
        int best = 0;
        float bestErr = 999;
        // Only keys up to 0.75 s of clip time are considered. A later key has to beat the best
        // error by 0.01 degrees, so ties keep the earliest key, and key 0 is returned if nothing
        // is closer.
        for (int k = 0; k < yaws.Length && c.Times[k] <= 0.75f; k++)
        {
            float err = Mathf.Abs(Mathf.DeltaAngle(yaws[k], yaw));
            if (err < bestErr - 0.01f) { bestErr = err; best = k; }
        }
        return best;
    }

    /// <summary>The seat's footprint in seat space from its solid colliders, with a default where it has none.</summary>
    private static void Box(Chair c, out Vector2 min, out Vector2 max)
    {
        // Default seat-space footprint, kept when no collider qualifies.
        min = new(-0.3f, -0.4f);
        max = new(0.3f, 0.3f);
        Transform seat = SeatClips.Own(c);
        bool any = false;
        foreach (Collider col in seat.GetComponentsInChildren<Collider>())
        {
            if (!col || col.isTrigger || !col.enabled) continue;
            Bounds b = col.bounds;
            if (b.size.y < 0.12f) continue;   // flat trims do not count
            for (int i = 0; i < 4; i++)
            {
                // Corners of each world-axis bounding box at its centre height, carried into seat
                // space. On a rotated seat this gives a footprint larger than the collider itself.
                Vector3 corner = new((i & 1) == 0 ? b.min.x : b.max.x, b.center.y, (i & 2) == 0 ? b.min.z : b.max.z);
                Vector3 l = Local(c.m_attachPoint, corner);
                if (!any) { min = max = new Vector2(l.x, l.z); any = true; }
                min = Vector2.Min(min, new Vector2(l.x, l.z));
                max = Vector2.Max(max, new Vector2(l.x, l.z));
            }
        }
    }

    /// <summary>Whether a seat-space segment passes within 30cm of the seat box.</summary>
    private static bool Crosses(Vector3 a, Vector3 b, Vector2 min, Vector2 max)
    {
        // Tests 21 evenly spaced points, ends included, against the box grown by 30 cm on every
        // side.
        for (int k = 0; k <= 20; k++)
        {
            Vector3 p = Vector3.Lerp(a, b, k / 20f);
            if (p.x > min.x - 0.3f && p.x < max.x + 0.3f && p.z > min.y - 0.3f && p.z < max.y + 0.3f) return true;
        }
        return false;
    }

    /// <summary>Starts the walk to the technique's start spot; Steer sits on arrival.</summary>
    internal void Approach(Chair c) => Approach(c, false);

    /// <summary>Builds the walk path to the arrival spot: the grid path where it keeps clear of the seat box, else a local detour around the box.
    /// <paramref name="otherFirst"/>: try the other side first and skip the grid.</summary>
    private void Approach(Chair c, bool otherFirst)
    {
        Transform ap = c.m_attachPoint;
        Transform seat = SeatClips.Own(c);
        Vector3 start = transform.position, l = Local(ap, start);
        Box(c, out Vector2 mn, out Vector2 mx);
        // The approach from Steer's own plan keeps it; otherwise the plan is made from where the
        // player stands now.
        if (!planned) Plan(c, start);
        // Front can be entered from either side.
        List<float> tryOrder = new() { planSide };
        if (planTech == Tech.Front)
        {
            // Only front plans try the mirrored side as well; otherFirst moves it to the front of
            // the list.
            if (otherFirst) tryOrder.Insert(0, -planSide); else tryOrder.Add(-planSide);
        }
        List<Vector3> computed = null, detour = null;
        float side = planSide;
        foreach (float s in tryOrder)
        {
            Arrival(c, s, l, mn, mx, out Vector3 arrive, out Vector3 pre, out float preSide);
            Vector3 target = World(ap, arrive), preW = World(ap, pre);
            // Waypoints are steering targets only, so they are flattened to the player's height.
            target.y = preW.y = start.y;
            // Within 0.5 of the arrival spot the path is just start and arrival, taken on this
            // side.
            if (new Vector2(l.x - arrive.x, l.z - arrive.z).magnitude < 0.5f) { computed = new() { start, target }; side = s; break; }   // already on the start
            List<Vector3> route = new();
            // The grid path is asked for only up to the pre point, and only when otherFirst is not
            // set; fewer than two points counts as no route.
            if (!otherFirst && Pathfinding.instance != null && Pathfinding.instance.GetPath(start, preW, route, Pathfinding.AgentType.Humanoid, false, true)
                && route.Count >= 2)
            {
                bool crosses = false;
                // Any segment passing within 30 cm of the seat box rejects the whole grid route.
                for (int k = 1; k < route.Count && !crosses; k++) crosses = Crosses(Local(ap, route[k - 1]), Local(ap, route[k]), mn, mx);
                if (!crosses)
                {
                    route.Add(target);
                    for (int k = 0; k < route.Count; k++) route[k] = new Vector3(route[k].x, start.y, route[k].z);
                    // The first candidate is kept as a fallback even if something blocks it.
                    detour ??= route;
                    // RouteFree lets only the last segment touch the seat, since the arrival spot
                    // sits against it.
                    if (RouteFree(route, seat)) { computed = route; side = s; break; }
                }
            }
            // local fallback: step out past the seat box on the pre point's side, then the pre point, then the arrival spot.
            foreach (float stepOut in new[] { 0.6f, 1f })
            {
                List<Vector3> alt = new() { start };
                float xOut = preSide > 0 ? mx.x + stepOut : mn.x - stepOut;
                // The point beside the box is added only when the player is not already ahead of
                // it.
                if (l.z < mx.y + 0.3f)
                    alt.Add(World(ap, new Vector3(xOut, 0, Mathf.Clamp(l.z, mn.y - stepOut, mx.y))));
                float outSign = Mathf.Abs(pre.x) > 0.001f ? Mathf.Sign(pre.x) : preSide;
                // With stepOut 1 the pre point is pushed 0.4 further out, and the true pre point
                // is then visited before the arrival spot.
                Vector3 preOut = new(pre.x + (stepOut - 0.6f) * outSign, 0, pre.z);
                alt.Add(World(ap, preOut));
                if (stepOut > 0.6f) alt.Add(preW);
                alt.Add(target);
                for (int k = 0; k < alt.Count; k++) alt[k] = new Vector3(alt[k].x, start.y, alt[k].z);
                detour ??= alt;
                if (RouteFree(alt, seat)) { computed = alt; side = s; break; }
            }
            // The fallback loop's break only leaves that loop, so success has to end the side loop
            // here.
            if (computed != null) break;
        }
        // With no free route Steer sits in place on its first update instead of walking the stored
        // path; start-to-start is only a placeholder so path is never empty.
        noRoute = computed == null;
        if (computed == null) computed = detour ?? new() { start, start };
        // The side that produced the path wins, so a front plan may switch sides here.
        planSide = side;
        path.Clear(); path.AddRange(computed); wp = 1;  // waypoint 0 is where the player stands
        // Steer's timers and best distance start fresh for each approach.
        approachChair = c; approachT = 0; bestDist = float.MaxValue; bestT = 0;
    }

    /// <summary>The arrival spot and the pre point before it for this side, in seat space; <paramref name="preSide"/> is the side the pre point lies on.</summary>
    private void Arrival(Chair c, float side, Vector3 l, Vector2 mn, Vector2 mx, out Vector3 arrive, out Vector3 pre, out float preSide)
    {
        if (IsBath)
        {
            // The pre point lies 0.5 behind the arrival spot in z, or at the player's own z if
            // that is further back.
            arrive = IntoBathZone(l);
            pre = new(arrive.x, 0, Mathf.Min(l.z, arrive.z - 0.5f));
            preSide = 1;
            return;
        }
        if (IsDivan)
        {
            arrive = IntoZone(DivanZone, l);
            preSide = 1;
            // DivanSideSit approaches from at least 0.5 in front of the zone, DivanSit from at
            // least 0.5 further along +x.
            pre = divanClip == "DivanSideSit" ? new(arrive.x, 0, Mathf.Max(l.z, arrive.z + 0.5f))
                : new(Mathf.Max(l.x, arrive.x + 0.5f), 0, arrive.z);
            return;
        }
        if (planTech == Tech.Side)
        {
            arrive = planTight ? TightSide(side) : SideFeet(side);
            preSide = Mathf.Sign(arrive.x);
            // The side pre point lies 0.6 further out along x, on the same side as the feet.
            pre = new(arrive.x + 0.6f * Mathf.Sign(arrive.x), 0, arrive.z);
            return;
        }
        // Front: straight in from ahead of the seat, else from the side at the key facing across the seat.
        bool above = l.z > mx.y + 0.5f && Mathf.Abs(l.x) < Mathf.Max(0.8f, mx.x + 0.3f);
        // The pre point lies opposite the planned side: side -1 approaches from +x.
        preSide = side < 0 ? 1 : -1;
        if (planTight)
        {
            arrive = TightFront;
            // At least 0.7 out, and at least 0.45 beyond the box on x.
            pre = new(preSide * Mathf.Max(0.7f, mx.x + 0.45f), 0, TightFront.z);
            return;
        }
        MountClip pair = MountClip.For(side, planPrefix + "Sit");
        // Ahead of the seat, or without a clip for this side, the walk ends on Start and comes in
        // from at least 0.6 beyond it.
        if (above || pair == null) { arrive = Start; pre = new(Start.x, 0, Mathf.Max(l.z, Start.z + 0.6f)); return; }
        // With a clip facing of 180 at its start, 270 or 90 picks the early key whose hips face
        // across the seat toward the pre point; the walk ends under that key's hips.
        int f = FrameFacing(pair, preSide > 0 ? 270 : 90, 180);
        Vector3 h = pair.Hips[f];
        arrive = new(h.x, 0, h.z);
        // Example: h.x = 0.2 and mx.x = 0.3 give max(1.0, 0.9), a pre point at x 1.0.
        float xOut = preSide > 0 ? Mathf.Max(h.x + 0.8f, mx.x + 0.6f) : Mathf.Min(h.x - 0.8f, mn.x - 0.6f);
        pre = new(xOut, 0, h.z);
    }

    /// <summary>Nothing blocks a body capsule swept along the segment; <paramref name="ignoreOwn"/> lets it touch the seat itself.</summary>
    private bool SegFree(Vector3 a, Vector3 b, Transform own, bool ignoreOwn)
    {
        // Only the horizontal direction is swept; moves under 5 cm count as free.
        Vector3 d = b - a; d.y = 0;
        float m = d.magnitude;
        if (m < 0.05f) return true;
        Vector3 lo = a + Vector3.up * 0.55f, hi = a + Vector3.up * 1.5f;
        // The capsule runs from 0.55 to 1.5 above the start with radius 0.3 and ignores the
        // player's own colliders.
        foreach (RaycastHit h in Physics.CapsuleCastAll(lo, hi, 0.3f, d / m, m, Mask(), QueryTriggerInteraction.Ignore))
            if (h.collider && !h.collider.transform.IsChildOf(transform) && (!ignoreOwn || !own || !h.collider.transform.IsChildOf(own))
                && !(h.distance <= 0 && h.point == Vector3.zero))   // colliders overlapping the capsule start report no usable hit
                return false;
        return true;
    }
    /// <summary>
    /// The own-seat exception applies only to the final segment.
    /// </summary>
    private bool RouteFree(List<Vector3> r, Transform own) { for (int k = 1; k < r.Count; k++) if (!SegFree(r[k - 1], r[k], own, k == r.Count - 1)) return false; return true; }

    internal Vector3 ApproachDir() => moveDir;     // the movement the approach overrides the player's input with

    /// <summary>Stops a started approach without touching its chair's use state.</summary>
    internal void CancelApproach()
    {
        if (!approachChair) return;
        // Clears both the stored direction and the player's move direction, so no stale steering
        // remains.
        approachChair = null; moveDir = Vector3.zero; player.SetMoveDir(Vector3.zero);
    }

    private void Steer(float dt)
    {
        Chair c = approachChair;
        // A lost chair, a dead player or one already attached ends the walk without sitting.
        if (!c || !c.m_attachPoint || player.IsDead() || player.IsAttached()) { CancelApproach(); return; }
        approachT += dt;
        Vector3 pos = transform.position, goal = path[path.Count - 1];
        // Horizontal distance only, so height differences along the way do not count.
        float d = new Vector2(goal.x - pos.x, goal.z - pos.z).magnitude;
        if (d < bestDist - 0.05f) { bestDist = d; bestT = approachT; }
        // Bypass and planned are set only for the Interact call and reset in finally, even if it
        // throws, so Sit reached through it keeps this plan.
        if (d < (IsBath || IsDivan ? 0.2f : ArriveTolerance)) { approachChair = null; moveDir = Vector3.zero; player.SetMoveDir(Vector3.zero); Bypass = true; planned = true; try { c.Interact(player, false, false); } finally { Bypass = false; planned = false; } return; }
        // No route, too long, or no progress: sit from where the player stands with the front clip in place.
        if (noRoute || approachT > 2.5f || approachT - bestT > 0.3f)
        {
            CancelApproach();
            // CancelApproach runs first, so Approaching is already false during Interact.
            Bypass = true; planned = true; planTech = Tech.Front; planInPlace = true; planTight = false; try { c.Interact(player, false, false); } finally { Bypass = false; planned = false; }
            return;
        }
        while (wp < path.Count - 1 && new Vector2(path[wp].x - pos.x, path[wp].z - pos.z).magnitude < 0.3f) wp++;
        Vector3 toWaypoint = path[wp] - pos; toWaypoint.y = 0;
        moveDir = toWaypoint.sqrMagnitude > 1e-6f ? toWaypoint.normalized : Vector3.zero;
        // Example: at 0.3 from the goal the speed is scaled by 0.6; below 0.25 it stays at half.
        if (wp == path.Count - 1 && d < 0.5f) moveDir *= Mathf.Clamp(d / 0.5f, 0.5f, 1); // ease into the arrival spot
    }

    /// <summary>Starts the sit clip, blending from the player's pose before attaching.</summary>
    internal void Sit(Transform ap, Vector3 pre, Quaternion preRot)
    {
        if (Playing) Finish(); // never leave a previous pose armed when starting a new one
        Chair chair = SeatClips.ChairFor(ap);
        Quaternion inv = Quaternion.Inverse(ap.rotation);
        // Seat-space position of the pre-sit spot, with height, used for the start offset and
        // groundFix.
        p0 = inv * (pre - ap.position);
        if (new Vector2(p0.x, p0.z).magnitude > MaxStart) return; // too far from the seat to blend from

        if (!planned && chair) Plan(chair, pre); // the approach already chose it for this seat
        // Falls back to the front clip in place when one exists; otherwise nothing plays.
        if (planTech == Tech.None)
        {
            // no technique fits: sit in place with the front clip where there is one
            if (planPrefix == null || MountClip.For(-1, planPrefix + "Sit") == null) return;
            planTech = Tech.Front;
            planInPlace = true;
            planSide = p0.x >= 0 ? -1 : 1;
        }
        if (!IsBath && !IsDivan && planTech == Tech.Front && p0.z < -0.05f && !planInPlace) planInPlace = true;  // already behind the seat face
        bool side = planTech == Tech.Side;
        // A failed Load leaves nothing armed, since Finish has already reset t.
        if (!Load(IsDivan ? divanClip : planPrefix + (side ? "SideSit" : "Sit"), ap, planSide)) return;
        // Stand-only state cleared so End and Out follow the sit clip alone.
        cut = 0;
        exitT = -1;
        // Clip facing at its first key: 0 for side and bath, -90 for DivanSit, 180 for the front
        // clip and DivanSideSit.
        clipYaw0 = side || IsBath ? 0 : (IsDivan && divanClip == "DivanSit" ? -90 : 180);
        Vector3 fw = inv * (preRot * Vector3.forward);
        float preYaw = Mathf.Atan2(fw.x, fw.z) * Mathf.Rad2Deg;
        // Only the front clip and DivanSideSit start at the key that best matches the player's
        // facing; the others start at key 0.
        k0 = side || IsBath || (IsDivan && divanClip == "DivanSit")
            ? 0 : FrameFacing(clip, preYaw, clipYaw0);
        // In place starts no earlier than the first key at or after 0.62 s, or the last key if
        // none.
        if (planInPlace) { int k = 0; while (k < clip.Times.Length - 1 && clip.Times[k] < 0.62f) k++; k0 = Mathf.Max(k0, k); }
        snap = new Quaternion[bones.Length];
        // dr turns the current bone rotations onto preRot, so the snapshot matches the pose the
        // player had at the pre-sit spot.
        Quaternion dr = preRot * Quaternion.Inverse(transform.rotation);
        for (int i = 0; i < bones.Length; i++) snap[i] = bones[i] ? dr * bones[i].rotation : Quaternion.identity;
        t0 = clip.Times[k0];                                        // skip the pre-roll
        Vector3 hip = clip.Hips[k0];
        pivot = new(hip.x, 0, hip.z);
        // Example: p0 = (0.1, 0, 1.5) and start hips at (0.05, _, 0.7) give offset (0.05, 0, 0.8),
        // which Pose unwinds to zero.
        offset = new(p0.x - hip.x, 0, p0.z - hip.z);
        dyaw = Mathf.DeltaAngle(Facing(clip, clipYaw0)[k0], preYaw);
        // Example: offset length 0.8 and dyaw 60 give 0.3 + 0.32 + 0.1 = 0.72 s. In place the fade
        // is clamped to 0.6–1 instead of 0.3–0.8.
        fade = Mathf.Clamp(0.3f + 0.4f * offset.magnitude + Mathf.Abs(dyaw) / 600f, planInPlace ? 0.6f : 0.3f, planInPlace ? 1f : 0.8f);
        bathLift = IsBath && chair ? MeasureBathLift(chair, ap) : 0;
        if (IsDivan) fade = InZone(DivanZone, p0, 0.25f) ? 0.3f : Mathf.Clamp(0.3f + 0.4f * offset.magnitude + Mathf.Abs(dyaw) / 600f, 0.3f, 0.8f); // already inside the zone: short blend
        if (IsBath) fade = InBathZone(p0, 0.25f) ? 0.3f : Mathf.Clamp(0.3f + 0.4f * offset.magnitude + Mathf.Abs(dyaw) / 600f, 0.3f, 0.8f);
        // height of the player's feet over the clip's ground, unwound while settling
        groundFix = p0.y - clip.Ground;
        sitting = true;
        // Starting at t0 skips the keys before k0.
        t = t0;
    }

    /// <summary>Plays a stand clip: front first, then side, then with a slimmer capsule, then in place.</summary>
    internal void Stand(Transform ap)
    {
        if (Playing) Finish();
        Chair chair = SeatClips.ChairFor(ap);
        // Without a chair the Chair clips are used.
        string prefix = chair ? SeatClips.ClipPrefix(chair) : "Chair";
        if (prefix == "Divan")
        {
            // Divan and bath try their front stand once normally and once forced.
            if (!TryStand(ap, chair, "DivanStand", -1, true, 0.28f, false, false))
                if (!TryStand(ap, chair, "DivanStand", -1, true, 0.28f, false, true)) Finish();
            return;
        }
        if (prefix == "Bath")
        {
            if (!TryStand(ap, chair, "BathStand", -1, true, 0.28f, false, false))
                if (!TryStand(ap, chair, "BathStand", -1, true, 0.28f, false, true)) Finish();
            return;
        }
        // A missing chair counts as clear.
        bool clear = !chair || FrontClear(chair);
        // Order: front, both sides starting with the rise side, then both with the 0.2 capsule,
        // the front even when blocked, then in place, and finally a forced in place.
        if (clear && TryStand(ap, chair, prefix + "Stand", -1, true)) return;
        float riseSide = StandSide(ap);
        if (chair) foreach (float s in new[] { riseSide, -riseSide }) if (TryStand(ap, chair, prefix + "SideStand", s, false)) return;
        if (clear && TryStand(ap, chair, prefix + "Stand", -1, true, 0.2f)) return;
        if (chair) foreach (float s in new[] { riseSide, -riseSide }) if (TryStand(ap, chair, prefix + "SideStand", s, false, 0.2f)) return;
        if (!clear && TryStand(ap, chair, prefix + "Stand", -1, true, 0.2f)) return;
        if (TryStand(ap, chair, prefix + "Stand", -1, true, 0.2f, true)) return;
        // Forced in place still needs its clip; failing that, the bones are simply handed back.
        if (TryStand(ap, chair, prefix + "Stand", -1, true, 0.2f, true, true)) return;
        Finish();
    }

    /// <summary>The side to rise towards: the strafe input, else the camera's view, else alternating.</summary>
    private float StandSide(Transform ap)
    {
        Transform cam = GameCamera.instance ? GameCamera.instance.transform : null;
        // The camera forward without height, falling back to the player's forward when the camera
        // is missing or looks straight down.
        Vector3 f = cam ? cam.forward : transform.forward;
        f.y = 0;
        if (f.sqrMagnitude < 1e-4f) f = transform.forward;
        Quaternion rot = Quaternion.LookRotation(f.normalized, Vector3.up);
        float strafe = 0;
        // Any exception while reading input leaves strafe at 0.
        try { if (ZInput.GetButton("Left")) strafe -= 1; if (ZInput.GetButton("Right")) strafe += 1; if (Mathf.Abs(strafe) < .5f) strafe = ZInput.GetJoyLeftStickX(); }
        catch { strafe = 0; }
        // Strafe over 0.3 rises sideways relative to the camera; otherwise toward where the camera
        // looks.
        Vector3 riseDir = Mathf.Abs(strafe) > .3f ? rot * new Vector3(Mathf.Sign(strafe), 0, 0) : f;
        float s = (Quaternion.Inverse(ap.rotation) * riseDir).x;
        // A rise direction almost along the seat's forward axis uses lastSide and flips it, so
        // repeated stands alternate sides.
        if (Mathf.Abs(s) < .05f) { s = lastSide; lastSide = -lastSide; }
        return s < 0 ? -1 : 1;
    }

    private bool TryStand(Transform ap, Chair chair, string name, float side, bool front, float r = 0.28f, bool inPlace = false, bool force = false)
    {
        // Checked before Load, so a missing clip does not touch the current claim.
        if (MountClip.For(side, name) == null) return false;
        if (!Load(name, ap, side)) return false;
        // Only DivanStand holds the cape.
        capeHold = name == "DivanStand";
        cut = 0;
        exitT = -1;
        endBack = false;
        if (inPlace)
        {
            // play only the first part of the clip, where the legs come under the hips, then the animator takes over
            int ci = 0;
            while (ci < clip.Times.Length - 1 && clip.Times[ci] < 1.05f) ci++;
            cut = clip.Times[ci];
            Vector3 e = clip.Hips[ci];
            Vector3 feet = W(new Vector3(e.x, clip.Ground, e.z));
            // The floor must lie within 0.3 of the surface under the seat; force uses that surface
            // itself.
            if (!FloorAt(feet, SeatFloor(chair, ap, feet.y), out float floorY))
            {
                if (!force) { Finish(); return false; }
                floorY = SeatFloor(chair, ap, feet.y);
            }
            // Only the height comes from the floor; x and z stay at the cut key's hips.
            endLocal = new(e.x, (Quaternion.Inverse(ap.rotation) * (new Vector3(feet.x, floorY, feet.z) - ap.position)).y, e.z);
            groundFix = endLocal.y - clip.Ground;
            push = 0; pushDir = Vector3.forward;
            sitting = false; t = 0; t0 = 0;
            // Hold runs at once so the player stands on the end spot before the first Update.
            Hold();
            return true;
        }
        // final hips relative to the seat; search outward along the rise direction for footing clear of anything but the seat.
        // The bath pose backs off behind the seat.
        Vector3 endHip = clip.Hips[clip.Hips.Length - 1];
        endBack = name.StartsWith("Bath");
        bathLift = endBack && chair ? MeasureBathLift(chair, ap) : 0;
        // Front stands push forward, or back for the bath; side stands push out along the side of
        // the clip's end hips.
        Vector3 dir = front ? (endBack ? Vector3.back : Vector3.forward)
                                : new(Mathf.Sign(endHip.x), 0, 0);
        Vector3 footSpot = Vector3.zero;
        float footY = 0;
        bool ok = false;
        push = 0; pushDir = dir;
        // The floor reference falls back to the clip's ground under the attach point when nothing
        // is found beneath the seat.
        float floor = SeatFloor(chair, ap, W(new Vector3(0, clip.Ground, 0)).y);
        // Side stands also try two directions angled back across the seat, at z -0.6 and -1.2
        // before normalizing.
        foreach (Vector3 tryDir in front ? new[] { dir } : new[] { dir, new Vector3(dir.x, 0, -0.6f).normalized, new Vector3(dir.x, 0, -1.2f).normalized })
        {
            for (int k = 0; k <= 6 && !ok; k++)
            {
                // Pushes of 0, 0.05 up to 0.30. Example: the first free spot at step 3 gives a
                // push of 0.15.
                float tryPush = k * 0.05f;
                Vector3 l = endHip + tryDir * tryPush;
                footSpot = W(new Vector3(l.x, clip.Ground, l.z));
                // Missing floor ends this direction, since going further would lead further off
                // the edge.
                if (!FloorAt(footSpot, floor, out footY)) break;
                // A blocked capsule ends front stands, but side stands keep pushing further out.
                if (Blocked(new(footSpot.x, footY, footSpot.z), chair, r)) { if (front) break; continue; }
                if (TouchesSeat(new(footSpot.x, footY, footSpot.z), chair)) continue;
                ok = true; push = tryPush; dir = tryDir; pushDir = tryDir;
            }
            if (ok) break;
        }
        if (!ok && force)   // no free footing: end on the clip's own spot anyway
        {
            push = 0;
            footSpot = W(new Vector3(endHip.x, clip.Ground, endHip.z));
            footY = floor;
            ok = true;
        }
        if (!ok) { Finish(); return false; }
        endLocal = new Vector3(endHip.x, clip.Ground, endHip.z) + dir * push;
        // The end height follows the found floor, not the clip's own ground.
        endLocal.y = (Quaternion.Inverse(ap.rotation) * (new Vector3(footSpot.x, footY, footSpot.z) - ap.position)).y;
        groundFix = endLocal.y - clip.Ground;
        sitting = false; t = 0; t0 = 0;
        Hold();
        return true;
    }

    /// <summary>Something other than the seat or the player inside a standing capsule at the feet; <paramref name="r"/> is its radius.</summary>
    private bool Blocked(Vector3 feet, Chair c, float r = 0.28f)
    {
        Transform seat = SeatClips.Own(c);
        // Starts 0.5 above the feet, slightly higher than FreeStand's 0.45.
        foreach (Collider h in Physics.OverlapCapsule(feet + Vector3.up * 0.5f, feet + Vector3.up * 1.6f, r, Mask(), QueryTriggerInteraction.Ignore))
            if (h && (!seat || !h.transform.IsChildOf(seat)) && !h.transform.IsChildOf(transform)) return true;
        return false;
    }

    /// <summary>Whether the player's own capsule, standing at the feet, would overlap any part of the seat.</summary>
    private bool TouchesSeat(Vector3 feet, Chair c)
    {
        Transform seat = SeatClips.Own(c);
        if (!seat) return false;
        CapsuleCollider cc = GetComponent<CapsuleCollider>();
        // Falls back to a 0.4 radius and 1.85 height capsule centred at 0.925. Example: lo lands
        // 0.4 above the feet and hi 1.45 above them.
        float rad = cc ? cc.radius : 0.4f, height = cc ? cc.height : 1.85f, mid = cc ? cc.center.y : 0.925f;
        Vector3 lo = feet + Vector3.up * Mathf.Max(rad, mid - height * 0.5f + rad), hi = feet + Vector3.up * Mathf.Max(rad, mid + height * 0.5f - rad);
        // Lifted 3 cm and widened 2 cm so resting on the seat's base does not count, while any
        // real overlap does.
        foreach (Collider h in Physics.OverlapCapsule(lo + Vector3.up * 0.03f, hi, rad + 0.02f, Mask(), QueryTriggerInteraction.Ignore))
            if (h && h.transform.IsChildOf(seat)) return true;
        return false;
    }

    /// <summary>
    /// Same as World on the current attach point.
    /// </summary>
    private Vector3 W(Vector3 local) => attach.position + attach.rotation * local;

    /// <summary>Keeps the player on the stand clip's end spot, facing away from the seat and moving with it.</summary>
    private void Hold()
    {
        Vector3 w = W(endLocal);
        // Faces away from the seat, or into it for bath stands, with the height dropped.
        Vector3 f = attach.rotation * (endBack ? Vector3.back : Vector3.forward);
        f.y = 0;
        transform.position = w;
        if (f.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(f.normalized, Vector3.up);
        Rigidbody rb = fBody.Invoke(player);
        // Matches the seat's velocity at that point so a moving seat carries the player.
        if (rb) { rb.position = w; rb.linearVelocity = seatBody ? seatBody.GetPointVelocity(w) : Vector3.zero; }
        fMaxAir.Invoke(player) = w.y;
    }

    private void Update()
    {
        // Steering runs even when no clip plays.
        if (approachChair) Steer(Time.deltaTime);
        if (!Playing) return;
        float dt = Time.deltaTime;
        // A zero delta, such as while paused, does not advance t; the rate comes per clip and
        // phase from MotionSettings.
        if (dt > 0) t += dt * MotionSettings.SeatRate(clipName, sitting);
        // While sitting, the player must stay attached to this attach point; while standing, they
        // must stay detached.
        bool lost = !attach || player.IsDead() || (sitting
            ? !player.IsAttached() || player.GetAttachPoint() != attach
            : player.IsAttached());
        if (t >= Duration || lost) { Finish(); return; }
        if (!sitting && exitT < 0) Hold();  // keep the player on the end spot until a walk-out cut
        // Body decides whether bones are written here or in LateUpdate.
        if (body.PoseInUpdate) Pose();
    }
    private void LateUpdate() { if (Playing && !body.PoseInUpdate) Pose(); }
    /// <summary>Poses before the cloth solver reads the bones.</summary>
    public void PreCloth() => LateUpdate();
    public Body ClothBody => body;

    /// <summary>Hands the bones back.</summary>
    internal void Stop() => Finish();

    /// <summary>
    /// Safe to call repeatedly: once t is -1 it only releases the claim.
    /// </summary>
    private void Finish()
    {
        capeHold = false;
        if (!Playing) { body.Unclaim(this); return; }   // never took the body: still give the claim back
        t = -1;
        body.GiveBack();
        body.Unclaim(this);
    }

    /// <summary>
    /// A disabled component never keeps the body.
    /// </summary>
    private void OnDisable() => Finish();

    /// <summary>Writes the clip pose over the animator's, blending in from the snapped pose and out to the animator.</summary>
    private void Pose()
    {
        if (!body.Ready || !attach) return;
        Transform v = body.visual;
        // The visual is reset each frame, so the hip correction below never accumulates.
        v.localRotation = Quaternion.identity; v.localPosition = Vector3.zero;
        body.RestoreBase();
        if (seatBase != null) seatBase.Restore();
        // Frame gives a fractional key index; a and b are the neighbouring keys and k the weight
        // between them.
        float c = clip.Frame(t);
        int a = (int)c, b = Mathf.Min(a + 1, clip.Times.Length - 1);
        float k = c - a;
        // Weight 1 until End, falling to 0 at End + Out.
        float final = 1 - Body.Smooth(End, End + Out, t);
        Vector3 hip = Vector3.Lerp(clip.Hips[a], clip.Hips[b], k);
        Quaternion yaw = Quaternion.identity;
        if (sitting)
        {
            // At w = 0 the hips sit at the player's start spot and facing; by w = 1 offset and
            // dyaw are gone.
            float w = Body.Smooth(t0, t0 + fade, t);        // drift in, spin, and sink unwind together
            yaw = Quaternion.AngleAxis(dyaw * (1 - w), Vector3.up);
            hip = pivot + yaw * (hip - pivot) + offset * (1 - w);
            // The feet height is unwound from t0 until 80% of End, but over at least 0.3 s.
            hip.y += groundFix * (1 - Body.Smooth(t0, Mathf.Max(t0 + 0.3f, End * 0.8f), t));
            if (bathLift > 0 && clipName == "BathSit")
                hip.y += bathLift * Body.Smooth(0.3f, 0.5f, t) * (1 - Body.Smooth(0.8f, 1.02f, t));  // lifted over the higher rim, lowered again at the end
        }
        else
        {
            // Standing moves the clip's ground onto the found floor between 25% and 80% of End.
            hip.y += groundFix * Body.Smooth(End * 0.25f, End * 0.8f, t);
            if (bathLift > 0 && clipName == "BathStand")
                hip.y += bathLift * Body.Smooth(1.12f, 1.36f, t) * (1 - Body.Smooth(1.62f, 1.86f, t));  // lifted over the higher rim while crossing it
            // The push is applied between 60% and 97% of End.
            hip += pushDir * (push * Body.Smooth(End * 0.6f, End * 0.97f, t));
        }
        Quaternion seatYaw = attach.rotation * yaw;
        for (int i = 0; i < bones.Length; i++)
        {
            Transform bone = bones[i];
            if (!bone) continue;
            Quaternion q = seatYaw * Quaternion.Slerp(clip.Rotations[a, i], clip.Rotations[b, i], k);
            // Only the sit blends from the snapshot, over the first 0.25 s after t0.
            if (sitting && snap != null && t < t0 + 0.25f)
                q = Quaternion.Slerp(snap[i], q, Body.Smooth(t0, t0 + 0.25f, t));
            bone.rotation = Quaternion.Slerp(bone.rotation, q, final);  // fades over the full exit
        }
        // Moves the whole visual so the hips land on the clip's spot, scaled by the same exit
        // weight as the bones.
        if (body.hips) v.position += (W(hip) - body.hips.position) * final;
        body.RecordWritten();
        // Cape holding stops for the rest of the clip once Cape.Hold returns false.
        if (capeHold) capeHold = Cape.Hold(this, body);
        if (seatBase != null) seatBase.Record();
    }

    private enum Tech
    {
        /// <summary>
        /// No technique fits; Sit then tries the front clip in place.
        /// </summary>
        None = 0,
        Front = 1,
        Side = 2,
    }
}
