using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MissingAnimations;

/// <summary>
/// Walks a sleeping player to a clear start beside the bed, then plays one of the
/// lying-down or getting-up clips over the shared humanoid bones. A death cancels it.
/// </summary>
internal sealed class Sleeper : MonoBehaviour, IPreCloth
{
    /// <summary>Set while this calls Bed.Interact itself at the end of an approach,
    /// so the interaction is let through instead of starting another approach.</summary>
    internal static bool Bypass;

    private readonly List<Vector3> path = new();
    private Bed approachBed;
    private int wp;
    private float approachT, bestDist, bestT;
    private Vector3 moveDir;

    private const float BlendOut = .3f;
    private const float MaxStart = 6f;
    private const float StartYaw = -90f;

    internal bool Approaching => approachBed;
    internal Vector3 ApproachDir() => moveDir;

    private static readonly MethodInfo mIsMine = AccessTools.Method(typeof(Bed), "IsMine");
    private static readonly int Floor = LayerMask.GetMask("Default","static_solid","Default_small","piece","terrain","vehicle");
    private static readonly AccessTools.FieldRef<Character, Rigidbody> fBody = AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
    private static readonly AccessTools.FieldRef<Character, float> fMaxAir = AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");
    private static readonly AccessTools.FieldRef<Character, ZSyncAnimation> fZanim = AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");
    private static readonly int LyingDown = Animator.StringToHash("lying_down");
    private static readonly int AttachBed = Animator.StringToHash("attach_bed");

    /// <summary>
    /// Local and World are inverses: an unrotated anchor at (10,0,0) maps world (11,0,2) to local (1,0,2)
    /// and back.
    /// </summary>
    private static Vector3 Local(Transform ap, Vector3 w) => Quaternion.Inverse(ap.rotation)*(w - ap.position);
    private static Vector3 World(Transform ap, Vector3 l) => ap.position + ap.rotation*l;

    /// <summary>Extent of the bed's colliders in the anchor's space, with a default
    /// rectangle when it has none.</summary>
    private static void BedBox(Bed b, out Vector2 min, out Vector2 max)
    {
        var ap = b.m_spawnPoint; var root = b.transform.root;
        // The default is a 1.4 by 2.4 rectangle; the first corner seen replaces it instead of
        // being merged into it.
        bool seen = false; min = new(-.7f, -1.2f); max = new(.7f, 1.2f);
        foreach (var c in root.GetComponentsInChildren<Collider>())
        {
            if (!c || c.isTrigger || !c.enabled) continue;
            var bd = c.bounds;
            for (int i = 0; i < 4; i++)
            {
                // The two low bits of i pick the four x/z corners; y is taken at the center since
                // only x and z are kept.
                var l = Local(ap, new(((i&1)==0 ? bd.min.x : bd.max.x), bd.center.y, ((i&2)==0 ? bd.min.z : bd.max.z)));
                if (!seen) { min = max = new(l.x, l.z); seen = true; }
                min = Vector2.Min(min, new(l.x, l.z)); max = Vector2.Max(max, new(l.x, l.z));
            }
        }
    }
    /// <summary>Clear space at a spot: a capsule the player would stand in, ignoring
    /// the bed itself and this body.</summary>
    private bool Free(Vector3 feet, Transform own)
    {
        // The capsule's lowest point is 0.22 above the feet, so the floor under them is not
        // counted.
        foreach (var c in Physics.OverlapCapsule(feet + Vector3.up*.5f, feet + Vector3.up*1.6f, .28f, Floor, QueryTriggerInteraction.Ignore))
            if (c && !(own && c.transform.IsChildOf(own)) && !c.transform.IsChildOf(transform)) return false;
        return true;
    }

    /// <summary>Every step of a route, so a walk around the bed has to be clear too.</summary>
    private bool RouteFree(List<Vector3> r, Transform own)
    {
        for (int i = 1; i < r.Count; i++)
        {
            float len = Vector3.Distance(r[i-1], r[i]);
            // Samples are taken about every 0.25 m: a 1 m step is checked at 0.25, 0.5, 0.75 and
            // 1. r[0], the player's own spot, is never tested.
            int n = Mathf.Max(1, Mathf.CeilToInt(len/.25f));
            for (int s = 1; s <= n; s++)
                if (!Free(Vector3.Lerp(r[i-1], r[i], s/(float)n), own)) return false;
        }
        return true;
    }

    private bool StartOf(Bed b, string kind, float sd, out Vector3 w)
    {
        w = Vector3.zero;
        var c = MountClip.For(sd, "BedLie_"+kind); if (c == null) return false;
        var h = c.Hips[0]; var ap = b.m_spawnPoint;
        w = World(ap, new(h.x, c.Ground, h.z));
        // Ground is looked for from 0.5 above to 0.7 below; when none is hit, the clip's height is
        // kept.
        if (Physics.Raycast(w + Vector3.up*.5f, Vector3.down, out var hit, 1.2f, Floor, QueryTriggerInteraction.Ignore))
            w.y = hit.point.y;
        return true;
    }
    private bool WillSleep(Bed b) =>
        b && b.m_spawnPoint && !player.IsEncumbered() && mIsMine != null &&
        mIsMine.Invoke(b, null) is true && b.IsCurrent() && EnvMan.CanSleep();

    internal bool NeedsApproach(Bed b)
    {
        if (Playing || Approaching || !WillSleep(b)) return false;
        string kind = BedClips.ForBed(b);
        // The player's side of the anchor's x axis picks side -1 for x >= 0, the same rule Lie
        // uses.
        float near = Local(b.m_spawnPoint, transform.position).x >= 0 ? -1f : 1f;
        foreach (float sd in new[]{near, -near})
        {
            if (!StartOf(b, kind, sd, out var start) || !Free(start, b.transform.root)) continue;
            var d = start - transform.position; d.y = 0;
            // The first clear side decides; within 0.35 m no walk is needed.
            return d.magnitude > .35f;
        }
        return false;
    }

    internal void Approach(Bed b)
    {
        string kind = BedClips.ForBed(b);
        var ap = b.m_spawnPoint; var root = b.transform.root;
        var pos = transform.position;
        var here = Local(ap, pos);   // which side of the bed the player is on
        BedBox(b, out var bmin, out var bmax);

        // Try the near side, then the far one: first a found path, then a walk
        // around the bed, and only doze in place when none clears.
        List<Vector3> best = null;
        float near = here.x >= 0 ? -1f : 1f;
        foreach (float sd in new[]{near, -near})
        {
            if (!StartOf(b, kind, sd, out var start) || !Free(start, root)) continue;
            var route = new List<Vector3>();
            if (Pathfinding.instance && Pathfinding.instance.GetPath(pos, start, route, Pathfinding.AgentType.Humanoid, false, true, false) && route.Count >= 2)
            {
                // A route that passes over the bed is not used.
                bool through = false;
                for (var i = 1; i < route.Count && !through; i++)
                    for (int s = 0; s <= 10; s++)
                    {
                        var q = Local(ap, Vector3.Lerp(route[i-1], route[i], s/10f));
                        // bmin.y and bmax.y hold z extents, widened by 0.2 m.
                        if (q.x > bmin.x-.2f && q.x < bmax.x+.2f && q.z > bmin.y-.2f && q.z < bmax.y+.2f) { through = true; break; }
                    }
                if (!through)
                {
                    // The step from the path's end to start is checked with the rest.
                    route.Add(start);
                    if (RouteFree(route, root)) { best = route; break; }
                }
            }
            // No usable path to that side: walk around instead.
            float bx = sd < 0 ? bmax.x + .55f : bmin.x - .55f;
            float bz = here.z >= 0 ? bmax.y + .55f : bmin.y - .55f;
            var raw = new List<Vector3> { pos };
            // The corner is used only when the player is not already beyond that edge; otherwise
            // the walk is straight to start.
            if (sd < 0 ? here.x <= bmax.x : here.x >= bmin.x)
            {
                // From beside the bed, first step out past its end.
                if (here.z < bmax.y + .3f && here.z > bmin.y - .3f) raw.Add(World(ap, new(here.x, 0, bz)));
                raw.Add(World(ap, new(bx, 0, bz)));
            }
            raw.Add(start);
            // Every point is flattened to the player's height, including start, so checks run at
            // the current height.
            for (int i = 0; i < raw.Count; i++) { var p = raw[i]; p.y = pos.y; raw[i] = p; }
            if (RouteFree(raw, root)) { best = raw; break; }
        }
        if (best == null)
        {
            // Nowhere clear: doze where standing.
            Bypass = true;
            try { b.Interact(player, false, false); } finally { Bypass = false; }
            return;
        }
        // path[0] is the player's own position, so steering begins at the next point.
        path.Clear(); path.AddRange(best); wp = 1;
        // bestDist starts at MaxValue so the first frame always counts as progress.
        approachBed = b; approachT = 0; bestDist = float.MaxValue; bestT = 0;
    }

    internal void CancelApproach()
    {
        if (!approachBed) return;
        approachBed = null; moveDir = Vector3.zero;
        player.SetMoveDir(Vector3.zero);
    }

    private void Steer(float dt)
    {
        var b = approachBed;
        if (!b || !b.m_spawnPoint || player.IsDead() || player.IsAttached()) { CancelApproach(); return; }
        approachT += dt;
        var pos = transform.position;
        var goal = path[path.Count-1];
        var to = new Vector2(goal.x-pos.x, goal.z-pos.z);
        float dist = to.magnitude, wd = new Vector2(path[wp].x-pos.x, path[wp].z-pos.z).magnitude;
        // No progress toward the next waypoint for half a second means something is holding it; sleep here.
        if (wd < bestDist - .05f) { bestDist = wd; bestT = approachT; }
        // Finishes on arrival within 0.15 m, after 6 s overall, or after 0.5 s without progress.
        if (dist < .15f || approachT > 6f || approachT - bestT > .5f)
        {
            approachBed = null; moveDir = Vector3.zero;
            player.SetMoveDir(Vector3.zero);
            Bypass = true; try { b.Interact(player, false, false); } finally { Bypass = false; }
            return;
        }
        // A waypoint within 0.3 m is passed; the last one is never skipped.
        while (wp < path.Count-1)
        {
            var n = new Vector2(path[wp].x-pos.x, path[wp].z-pos.z);
            if (n.magnitude >= .3f) break;
            wp++; bestDist = float.MaxValue;
        }
        var dir = path[wp] - pos; dir.y = 0;
        moveDir = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.zero;
        // Slow down close to the goal, to no less than half speed.
        if (wp == path.Count-1 && dist < .5f) moveDir *= Mathf.Clamp(dist/.5f, .5f, 1f);
    }

    /// <summary>A bed clip is playing.</summary>
    internal bool Playing => t >= 0;
    private int hipsIndex = -1;
    /// <summary>
    /// A negative t means no clip is playing.
    /// </summary>
    private float t = -1, side = -1;
    private int posedFrame = -1;
    /// <summary>Walking off early blends out quicker than a full clip.</summary>
    private float Out => walked ? WalkBlend : BlendOut;
    private float Duration => endT + Out;
    /// <summary>Ends a get-up early, but only once the clip has settled.</summary>
    internal void WalkOut()
    {
        // Only a get-up, only once, only after Settled and before the end; endT = t starts the
        // blend-out now.
        if (!Playing || lying || walked || clip == null || t < clip.Settled || t >= endT) return;
        walked = true;
        endT = t;
    }

    private Player player;
    private Body body;
    private Transform attach;
    private MountClip clip;
    private Transform[] bones;
    private PoseBase clipBase;
    private Quaternion[] snapshot;
    private Quaternion snapshotHips;
    private bool capeHold;

    // Lying down starts from where the player stood and settles to the clip's
    // own place and heading; getting up holds the player at the clip's end.
    private bool lying;
    private Vector3 p0, offset, pivot, endLocal;
    private float dyaw, fade, lift, endT;
    private bool waitLoop;
    private Animator anim;
    private bool walked;
    private const float WalkBlend = .2f;

    void Awake()
    {
        player = GetComponent<Player>();
        body = new Body(player);
    }

    private bool Load(string name, Transform ap, float s)
    {
        clip = MountClip.For(s, name);
        // Only one side may have a clip; fall back to it.
        if (clip == null && s > 0) { s = -1f; clip = MountClip.For(s, name); }
        side = s;
        bones = clip != null && body.Ready && body.hips ? clip.Bind(body.hips) : null;
        clipBase = bones != null ? new PoseBase(bones) : null;
        // Without bones or the body's claim the clip is dropped, so t stays negative and nothing
        // plays.
        if (bones == null || !body.Claim(this)) { clip = null; return false; }
        attach = ap;
        return true;
    }

    private void Snapshot(Quaternion priorRot)
    {
        snapshot = new Quaternion[bones.Length];
        hipsIndex = -1;
        for (int i = 0; i < bones.Length; i++)
            if (bones[i])
            {
                snapshot[i] = bones[i].localRotation;
                // The hips are kept in world space, relative to the heading the
                // player had before, and restored that way in Pose.
                if (bones[i] == body.hips)
                {
                    hipsIndex = i;
                    // With priorRot equal to the current rotation this is the hips' world rotation
                    // unchanged; otherwise it is that rotation moved to the old heading.
                    snapshotHips = priorRot * Quaternion.Inverse(transform.rotation) * bones[i].rotation;
                }
            }
    }

    /// <summary>
    /// Dozing off: the clip starts from where the player stood before and settles
    /// into the clip's own place and heading. <paramref name="pre"/> and
    /// <paramref name="preRot"/> are that position and rotation.
    /// </summary>
    internal void Lie(Bed bed, Vector3 pre, Quaternion preRot)
    {
        // A running clip is finished first so the body is given back before a new claim.
        if (Playing) Finish();
        string kind = BedClips.ForBed(bed);
        var ap = bed.m_spawnPoint;
        if (kind == null || !ap) return;
        var inv = Quaternion.Inverse(ap.rotation);
        p0 = inv * (pre - ap.position);
        // Too far from the bed to blend from, so no clip is played.
        if (new Vector2(p0.x, p0.z).magnitude > MaxStart) return;
        if (!Load("BedLie_"+kind, ap, p0.x >= 0 ? -1f : 1f)) return;

        // Turned about the clip's first hip position, and the remaining offset
        // faded out, so the start matches where the player stood.
        var h0 = clip.Hips[0];
        pivot = new Vector3(h0.x, 0, h0.z);
        offset = new Vector3(p0.x - h0.x, 0, p0.z - h0.z);
        var f0 = inv * (preRot*Vector3.forward);
        // DeltaAngle keeps dyaw within -180..180. The clip starts at +90° for side 1 and -90° for
        // side -1; a player facing anchor +x (90°) on side 1 gives dyaw 0.
        dyaw = Mathf.DeltaAngle(StartYaw * -side, Mathf.Atan2(f0.x, f0.z) * Mathf.Rad2Deg);
        // Larger offsets and turns take longer to fade: offset 0.5 and dyaw 90 give 0.35 + 0.2 +
        // 0.15 = 0.7 s, always within 0.35..0.9.
        fade = Mathf.Clamp(.35f + .4f*offset.magnitude + Mathf.Abs(dyaw)/600f, .35f, .9f);

        lying = true;
        endT = clip.End;
        waitLoop = true;
        walked = false;
        t = 0;
        Snapshot(preRot);
        Pose();
    }

    /// <summary>
    /// Getting up: a clip that ends standing at the bed edge, the player held there
    /// while it plays.
    /// </summary>
    internal void Rise(Transform ap)
    {
        if (Playing) Finish();
        Bed bed = BedClips.BedFor(ap);
        string kind = BedClips.ForBed(bed);
        if (kind == null || !ap) return;
        float sd = -1f;
        var cam = GameCamera.instance;
        // Get up on the side facing the camera.
        if (cam) { var l = Quaternion.Inverse(ap.rotation)*(cam.transform.position - ap.position); sd = l.x >= 0 ? -1f : 1f; }
        // The jump variant is picked only when its side -1 clip exists.
        string name = (BedClips.Alert(player) && MountClip.For(-1, "BedJump_"+kind) != null ? "BedJump_" : "BedRise_") + kind;
        // The other side when only that one has room to stand.
        if (!SideFree(ap, bed, name, sd) && SideFree(ap, bed, name, -sd)) sd = -sd;
        if (!Load(name, ap, sd)) return;
        jumpRise = name.StartsWith("BedJump_");

        var e0 = clip.Hips[clip.Hips.Length-1];
        float surface = clip.Ground;
        // Ends on whatever is under the end pose, within a small range of the clip's ground.
        if (Physics.Raycast(W(new(e0.x, clip.Ground + 1.2f, e0.z)), -ap.up, out var hit, 2f, Floor, QueryTriggerInteraction.Ignore))
            surface = Mathf.Clamp((Quaternion.Inverse(ap.rotation)*(hit.point - ap.position)).y,
                clip.Ground - .3f, clip.Ground + .3f);
        lift = surface - clip.Ground;
        endLocal = new Vector3(e0.x, surface, e0.z);
        lying = false;
        endT = clip.End;
        waitLoop = false;
        walked = false;
        t = 0;
        // The current rotation is passed, so the hips snapshot keeps its world rotation from
        // before Hold turns the player.
        Snapshot(transform.rotation);
        Hold();
        Pose();
        // Set after the first pose, so Cape.Hold begins with the next one.
        capeHold = true;
    }

    private Vector3 W(Vector3 local) => attach.position + attach.rotation*local;

    /// <summary>Room for the get-up on a given side: the body where the rise ends.</summary>
    private bool SideFree(Transform ap, Bed bed, string name, float s)
    {
        var c = MountClip.For(s, name);
        if (c == null) return false;
        var h = c.Hips[^1];
        var w = ap.position + ap.rotation*new Vector3(h.x, c.Ground, h.z);
        var own = bed ? bed.transform.root : null;
        foreach (var k in Physics.OverlapCapsule(w + Vector3.up*.5f, w + Vector3.up*1.6f, .28f, Floor, QueryTriggerInteraction.Ignore))
            if (k && !(own && k.transform.IsChildOf(own)) && !k.transform.IsChildOf(transform)) return false;
        return true;
    }

    /// <summary>Getting up, the player is held at the end pose's position and heading;
    /// the clip only poses them.</summary>
    private void Hold()
    {
        var w = W(endLocal);
        // The player faces the anchor's x axis opposite to side, flattened.
        var face = attach.rotation * new Vector3(-side, 0, 0); face.y = 0;
        transform.position = w;
        if (face.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(face.normalized, Vector3.up);
        var rb = fBody(player);
        // The rigidbody is moved and stopped too, and m_maxAirAltitude is reset to the held
        // height.
        if (rb) { rb.position = w; rb.linearVelocity = Vector3.zero; }
        fMaxAir(player) = w.y;
    }

    /// <summary>Steers an approach, clears stuck lying states and advances the clip
    /// at the configured rate.</summary>
    void Update()
    {
        if (Approaching) Steer(UnityEngine.Time.deltaTime);
        ClearLying(UnityEngine.Time.deltaTime);
        if (!Playing) return;

        // Driven by our own time, scaled by the configured rate.
        float dt = Time.deltaTime;
        // t does not advance while deltaTime is zero.
        if (dt > 0f) t += dt * (lying ? MotionSettings.LieRate() : jumpRise ? MotionSettings.AlertGetUpRate() : MotionSettings.GetUpRate());
        // Lying ends when the player leaves the bed; getting up ends when they attach again.
        bool gone = attach == null || player.IsDead() || (lying ? !player.IsAttached() || player.GetAttachPoint() != attach : player.IsAttached());

        // Lying down holds the end until the animator settles in a looping state,
        // for at most three seconds past the clip.
        if (waitLoop && t >= endT)
        {
            if (!anim) anim = player.GetComponentInChildren<Animator>();
            // Until the animator is out of transition in a looping state, endT follows t so the
            // blend-out never begins; 3 s past clip.End it ends anyway.
            if (!anim || t - clip.End > 3f || (!anim.IsInTransition(0) && anim.GetCurrentAnimatorStateInfo(0).loop)) waitLoop = false;
            else endT = t;
        }

        if (t >= Duration || gone) { Finish(); return; }
        // Held every frame until walked out; after that the player can move.
        if (!lying && !walked) Hold();
        if (body.PoseInUpdate && lying) Pose();
    }

    /// <summary>How long the animator has stayed in a lying state while the
    /// player is no longer in bed.</summary>
    private float lyingStuck;

    private const int Idle = 229373857;
    private const int LieIntro = 337039637;
    private const int LieLoop = -1603096;

    /// <summary>
    /// An animator left in the lying intro or loop for a while, with the player no
    /// longer attached to a bed, is sent back to idle; on the local player the
    /// lying_down flag is cleared as well.
    /// </summary>
    private void ClearLying(float dt)
    {
        if (!player || player.IsDead()) { lyingStuck = 0; return; }
        if (!anim) anim = player.GetComponentInChildren<Animator>();
        if (!anim || anim.IsInTransition(0) || anim.GetBool(AttachBed)) { lyingStuck = 0; return; }
        // Attached or in-bed checks apply only to the local player.
        if (player == Player.m_localPlayer && (player.IsAttached() || player.InBed())) { lyingStuck = 0; return; }
        int s = anim.GetCurrentAnimatorStateInfo(0).shortNameHash;
        if (s != LieIntro && s != LieLoop) { lyingStuck = 0; return; }
        lyingStuck += dt;
        // The state must last 0.4 s before it is cleared.
        if (lyingStuck < .4f) return;
        lyingStuck = 0;
        if (player == Player.m_localPlayer && anim.GetBool(LyingDown))
        {
            // Cleared through m_zanim when present, else on the animator directly.
            var z = fZanim(player);
            if (z) z.SetBool("lying_down", false);
            else anim.SetBool(LyingDown, false);
        }
        anim.CrossFadeInFixedTime(Idle, .25f, 0);
    }

    /// <summary>Lying is posed here unless the body poses in Update; getting up
    /// is posed once per frame through RiseLate.</summary>
    void LateUpdate()
    {
        if (!Playing) return;
        if (lying) { if (!body.PoseInUpdate) Pose(); return; }
        RiseLate();
    }

    /// <summary>Poses a get-up once per frame no matter who calls.</summary>
    internal void RiseLate()
    {
        // LateUpdate, PreCloth and outside callers may all call this; the frame check poses once.
        if (!Playing || lying || posedFrame == Time.frameCount) return;
        posedFrame = Time.frameCount;
        Pose();
    }

    /// <summary>Posed before the cloth pass, so the cloth follows the clip.</summary>
    public void PreCloth() => LateUpdate();
    public Body ClothBody => body;
    internal void Stop() => Finish();

    private bool jumpRise;

    private void Finish()
    {
        capeHold = false;
        // capeHold is cleared even when nothing is playing.
        if (!Playing) return;
        t = -1;
        body.GiveBack();
        body.Unclaim(this);
    }
    void OnDisable() => Finish();

    /// <summary>
    /// The clip is posed over the clean base so nothing accumulates, with the hips
    /// moved to the clip's authored place, blended out over the clip's end.
    /// </summary>
    private void Pose()
    {
        if (!body.Ready || !attach) return;
        var visual = body.visual;
        // The visual and base are reset every pose, so rotations and offsets are rewritten each
        // frame and never accumulate.
        visual.localRotation = Quaternion.identity;
        visual.localPosition = Vector3.zero;
        body.RestoreBase();
        if (clipBase != null) clipBase.Restore();

        // Early on the clip blends from the pose the player had when it started.
        if (snapshot != null && t < .15f)
        {
            for (int i = 0; i < bones.Length; i++)
                if (bones[i]) bones[i].localRotation = snapshot[i];
            if (hipsIndex >= 0) bones[hipsIndex].rotation = snapshotHips;
        }

        float frame = clip.Frame(t);
        // i1 is clamped to the last frame, so the last frame interpolates with itself.
        int i0 = (int)frame, i1 = Mathf.Min(i0 + 1, clip.Times.Length - 1);
        float frac = frame - i0;
        // Blend is 1 until endT and 0 at endT + Out, so ending early through WalkOut fades over
        // 0.2 s instead of 0.3 s.
        float blend = 1f - Body.Smooth(endT, endT + Out, t);
        float weight = Body.Smooth(0f, .15f, t) * blend;   // enters from the untouched pose

        var hips = Vector3.Lerp(clip.Hips[i0], clip.Hips[i1], frac);
        var pivotRot = Quaternion.identity;
        if (lying)
        {
            float settle = Body.Smooth(0f, fade, t);
            pivotRot = Quaternion.AngleAxis(dyaw * (1f - settle), Vector3.up);
            // Early on, the hips are turned about the pivot and shifted by offset; both shrink to
            // nothing as settle reaches 1.
            hips = pivot + pivotRot * (hips - pivot) + offset * (1f - settle);
            // The height difference from the start fades over 1.2 s, separately from the turn.
            hips.y += (p0.y - clip.Ground) * (1f - Body.Smooth(0f, 1.2f, t));   // from the starting height
        }
        else hips.y += lift * Body.Smooth(clip.End*.5f, clip.End, t);   // up onto the surface below the end pose

        var frameRot = attach.rotation * pivotRot;
        for (int i = 0; i < bones.Length; i++)
        {
            var b = bones[i]; if (!b) continue;
            var want = frameRot * Quaternion.Slerp(clip.Rotations[i0, i], clip.Rotations[i1, i], frac);
            b.rotation = Quaternion.Slerp(b.rotation, want, weight);
        }

        // The hips shift uses blend only, not the 0.15 s entry ramp, so position follows the clip
        // from the first frame.
        if (body.hips) visual.position += (W(hips) - body.hips.position) * blend;
        body.RecordWritten();
        // Cape holding continues only while Cape.Hold returns true.
        if (capeHold) capeHold = Cape.Hold(this, body);
        if (clipBase != null) clipBase.Record();
    }
}
