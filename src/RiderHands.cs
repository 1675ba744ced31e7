/*
 * While the player rides a mount whose saddle mesh has a rein-free variant, swaps that variant
 * onto the saddle's renderer and draws a rein from the saddle's trail points to the rider's hands.
 * Update decides each frame whether the rider counts as mounted, and swaps the mesh once Enter
 * seconds have passed. BeforeRender, hooked to Application.onBeforeRender, rebuilds the rein after
 * animation. It writes a tube of rings along the left trail, a sagging connector between the hands
 * and the right trail. When the saddle supplies rein triangles, those triangles are re-placed
 * along the tube's centre-line instead. Stop puts the original mesh back and discards every
 * generated object and cached measurement, and Find sets up state for a new attach point.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
namespace MissingAnimations
{
  internal sealed class RiderHands : MonoBehaviour
  {
    const float PalmOffset = .06f; // along the forearm, to the fist rather than wrist
    /// <summary>
    /// Seconds of riding that mountedFor must reach before Update swaps the mesh and BeforeRender
    /// draws; mountedFor stays -1 until Find accepts a saddle.
    /// </summary>
    const float Enter = .3f; // hands before the rope
    /// <summary>
    /// The tube has Rings + (Parts + 1) + Rings rings of Sides vertices each: (26 + 11 + 26) * 6 =
    /// 378 vertices.
    /// </summary>
    const int Parts = 10, Sides = 6;
    Player player;
    Body body;
    Transform ap;
    SkinnedMeshRenderer smr;
    Mesh original;
    SaddleNoRein saddle;
    GameObject drawing;
    Mesh rope;
    Vector3[] ropeVerts, ropeNormals;
    /// <summary>
    /// Tube radius; MeasureThickness replaces it once per mount, and Stop puts the default back.
    /// </summary>
    float Thickness = .018f;
    const int Rings = 26;
    float mountedFor = -1;
    /// <summary>
    /// Shared by all riders: maps each swapped-in mesh to the saddle mesh it replaced, so a rider
    /// who finds a saddle already showing the replacement still records the real mesh as original.
    /// </summary>
    static readonly Dictionary<Mesh, Mesh> realOf = new Dictionary<Mesh, Mesh>();
    bool measuredThickness;

    void Awake() { player = GetComponent<Player>(); body = new Body(player); }
    void OnEnable() { Application.onBeforeRender += BeforeRender; }
    /// <summary>
    /// Stop here gives the saddle its own mesh back when the component is switched off mid-ride.
    /// </summary>
    void OnDisable() { Application.onBeforeRender -= BeforeRender; Stop(); }
    void OnDestroy() { Stop(); if (rope) Destroy(rope); if (bentMesh) Destroy(bentMesh); }

    /// <summary>
    /// Returns to the unmounted state; every step checks for null, so repeated calls are harmless.
    /// </summary>
    internal void Stop()
    {
      if (smr && original && smr.sharedMesh != original) smr.sharedMesh = original;
      if (drawing) Destroy(drawing);
      drawing = null; mountedFor = -1; ap = null; smr = null; original = null; saddle = null;
      measuredThickness = false;
      Thickness = .018f;
      bendReady = false;
      if (bentMesh) { Destroy(bentMesh); bentMesh = null; }
      if (rope) { Destroy(rope); rope = null; }
    }

    Transform Seat() => Net.IsLocal(player) ? (player.IsAttached() ? player.GetAttachPoint() : null) : Net.RideAttach(player);

    /// <summary>
    /// False when the setting is off, the rider is climbing or dead, or no seat is given. A changed
    /// attach point tears down old state and runs Find, and the result is true only if Find
    /// accepted the saddle.
    /// </summary>
    bool Mounted(Transform a)
    {
      if (!MotionSettings.HandsOnReins.Value || Net.IsLocal(player) && !MotionSettings.Mine(MotionSettings.HandsOnReins) || !a || player.IsDead()) return false;
      Climber grip = GetComponent<Climber>();
      if (grip && grip.Climbing) return false;
      if (a != ap) { Stop(); Find(a); }
      return smr != null;
    }

    void Find(Transform a)
    {
      // Set before any early return, so a rejected attach point is remembered and not searched
      // again every frame.
      ap = a;
      Character rider = a ? a.GetComponentInParent<Character>() : null;
      Sadle sadle = rider ? rider.GetComponentInChildren<Sadle>() : null;
      // Only the attach point of the Sadle found on the ridden character counts.
      if (!sadle || sadle.m_attachPoint != a) return;
      SkinnedMeshRenderer saddleRenderer = sadle.GetComponent<SkinnedMeshRenderer>();
      if (!saddleRenderer) saddleRenderer = sadle.GetComponentInChildren<SkinnedMeshRenderer>();
      if (!saddleRenderer || !saddleRenderer.sharedMesh) return;
      Mesh mesh = saddleRenderer.sharedMesh;
      if (realOf.TryGetValue(mesh, out Mesh genuine) && genuine) mesh = genuine; // an earlier mount already swapped a mesh in
      SaddleNoRein swap = SaddleNoRein.For(mesh);
      // Rejected when no swap exists or the renderer has fewer bones than swap.Bind holds.
      if (swap == null || saddleRenderer.bones == null || saddleRenderer.bones.Length < swap.Bind.Length) return;
      smr = saddleRenderer; original = mesh; saddle = swap;
      mountedFor = 0;
      if (swap.MeshData) realOf[swap.MeshData] = mesh;
    }

    // While mounted the saddle's mesh is swapped for one without reins; it goes back on dismount.
    void Update()
    {
      Transform a = Seat();
      // No seat: tear down only if something was set up.
      if (!a) { if (ap != null) Stop(); return; }
      // Not mounted but still on the same seat: restore the mesh and drop the drawing while
      // keeping ap, so Find is not re-run.
      if (!Mounted(a))
      {
        if (smr && original && smr.sharedMesh != original) smr.sharedMesh = original;
        if (drawing) { Destroy(drawing); drawing = null; }
        return;
      }
      mountedFor += Time.deltaTime;
      // The sharedMesh check avoids reassigning the mesh every frame.
      if (mountedFor >= Enter && smr.sharedMesh != saddle.MeshData) smr.sharedMesh = saddle.MeshData;
    }

    // Arm end-joint (toward the fist) pushed out a little along the forearm.
    Vector3 Palm(int k) { Transform j = body.seg[k + 2], c = body.segChild[k + 2]; return c.position + (c.position - j.position).normalized * PalmOffset; }

    void BeforeRender()
    {
      // !this is true once the Unity object is destroyed while still subscribed.
      if (!this || !isActiveAndEnabled || mountedFor < Enter || smr == null || saddle == null || !body.Ready) return;
      if (!body.segChild[2] || !body.segChild[3] || smr.sharedMesh != saddle.MeshData) return; // mesh got reset elsewhere
      // Built lazily on the first drawn frame after Stop or Update removed the drawing.
      if (!drawing) Create();

      Transform[] b = smr.bones;
      // Measured once per mount, from the bone pose of that frame.
      if (!measuredThickness) { measuredThickness = true; Thickness = MeasureThickness(b); }
      Vector3 L = Palm(1), R = Palm(0);
      // The last index of each trail gives the rein end nearest the hands.
      Vector3 iL = saddle.Point(saddle.Trails[0][saddle.Trails[0].Length - 1], b);
      Vector3 iR = saddle.Point(saddle.Trails[1][saddle.Trails[1].Length - 1], b);

      // A twisted character model swaps left and right in their skeletons.
      bool Crossed = (iL - R).sqrMagnitude + (iR - L).sqrMagnitude < (iL - L).sqrMagnitude + (iR - R).sqrMagnitude;

      // k counts ropeVerts written, in the order Create's rings array expects: left run,
      // connector, right run; centers is refilled in the same order for NewSegments.
      int k = 0;
      centers.Clear();
      k = Line(k, Crossed ? 1 : 0, L, b);
      // The sag pulls the connector's middle 0.1 * 1.6 = 0.16 of the hand distance away; hands 0.5
      // apart sag by 0.08.
      k = Segment(k, L, R, .1f);
      k = Line(k, Crossed ? 0 : 1, R, b, inverted: true);
      // With a bent mesh the tube is still computed for its centres, but only the bent mesh is
      // uploaded.
      if (bentMesh != null) Bend(b, Crossed);
      else { rope.vertices = ropeVerts; rope.normals = ropeNormals; rope.RecalculateBounds(); }
    }

    // One rein: along the saddle mesh's own trail, then on to the hand.
    readonly List<Vector3> pts = new List<Vector3>();
    readonly List<Vector3> centers = new List<Vector3>();
    /// <summary>
    /// Writes Rings rings along the trail of rein l, ending at the hand, and returns the next free
    /// vertex index.
    /// </summary>
    int Line(int k, int l, Vector3 hand, Transform[] skeleton, bool inverted = false)
    {
      pts.Clear();
      foreach (int x in saddle.Trails[l]) pts.Add(saddle.Point(x, skeleton));
      // Cut the trail back until it runs ahead of the hand, then end it at the hand.
      Vector3 fwd = transform.forward;
      while (pts.Count > 1 && Vector3.Dot(pts[pts.Count - 1] - hand, fwd) < .15f) pts.RemoveAt(pts.Count - 1);
      pts.Add(hand);
      // Reversed for the right rein so that the tube runs on without a jump: trail to left hand,
      // hand to hand, right hand to trail.
      if (inverted) pts.Reverse();

      float len = 0;
      // len is the total polyline length, so rings are spaced evenly by arc length: ring 0 at 0,
      // ring 25 at len.
      for (int i = 1; i < pts.Count; i++) len += Vector3.Distance(pts[i - 1], pts[i]);
      for (int i = 0; i < Rings; i++)
      {
        float d = len * i / (Rings - 1), s = 0;
        int j = 1;
        // Finds the segment j holding distance d; s is the arc length at its start, and the walk
        // stops at the last segment.
        for (; j < pts.Count - 1 && s + Vector3.Distance(pts[j - 1], pts[j]) < d; s += Vector3.Distance(pts[j - 1], pts[j]), j++) ;
        // seg is floored so a zero-length segment cannot divide by zero.
        float seg = Mathf.Max(1e-5f, Vector3.Distance(pts[j - 1], pts[j])), f = Mathf.Clamp01((d - s) / seg);
        // Neighbours are clamped at the ends, repeating the end point.
        Vector3 P0 = pts[Mathf.Max(0, j - 2)], P1 = pts[j - 1], P2 = pts[j], P3 = pts[Mathf.Min(pts.Count - 1, j + 1)];
        float f2 = f * f, f3 = f2 * f;
        // Catmull-Rom form: p is P1 at f = 0 and P2 at f = 1.
        Vector3 p = .5f * (2 * P1 + (P2 - P0) * f + (2 * P0 - 5 * P1 + 4 * P2 - P3) * f2 + (3 * P1 - P0 - 3 * P2 + P3) * f3);
        // The tangent is the straight chord of the segment, not the spline's derivative.
        Vector3 t = (P2 - P1).normalized;
        k = Ring(k, p, t);
      }
      return k;
    }

    // The median distance of the mesh's rein vertices from their own path, so our tube is the
    // same size.
    float MeasureThickness(Transform[] skeleton)
    {
      // Any exception falls back to the default radius.
      try
      {
        List<float> dist = new List<float>();
        List<Vector3> pts = new List<Vector3>();
        for (int l = 0; l < 2; l++)
          if (saddle.Trails[l] != null) foreach (int x in saddle.Trails[l]) pts.Add(saddle.Point(x, skeleton));
        if (pts.Count < 2 || saddle.ReinVerts.Length == 0) return .018f;
        foreach (int i in saddle.ReinVerts)
        {
          Vector3 p = saddle.Point(i, skeleton);
          float near = float.MaxValue;
          for (int j = 0; j < pts.Count - 1; j++)
          {
            Vector3 a = pts[j], d = pts[j + 1] - a;
            // u projects p onto the segment, clamped to its ends; a zero-length segment uses its
            // start.
            float u = d.sqrMagnitude > 1e-8f ? Mathf.Clamp01(Vector3.Dot(p - a, d) / d.sqrMagnitude) : 0;
            near = Mathf.Min(near, (p - (a + d * u)).magnitude);
          }
          dist.Add(near);
        }
        dist.Sort();
        // Upper middle for an even count: with 10 distances, index 5; the result is clamped to
        // 0.008–0.07.
        return Mathf.Clamp(dist[dist.Count / 2], .008f, .07f);
      }
      catch { return .018f; }
    }

    // ---- bending the saddle's own rein between the hands -----------------------------------
    // Each vertex of their rein keeps its place along its trail and its offset from it, and
    // while mounted is moved to the same place along our centre-line.
    bool bendReady;
    /// <summary>
    /// Indices 0 and 1 hold the two trails; index 2 is the two-point segment joining their ends.
    /// created uses the same indices for the new centre-line.
    /// </summary>
    readonly List<Vector3>[] orig = { new List<Vector3>(), new List<Vector3>(), new List<Vector3>() };
    readonly List<Vector3>[] created = { new List<Vector3>(), new List<Vector3>(), new List<Vector3>() };
    /// <summary>
    /// n is world up with t taken out, or forward when t is vertical; b = t × n. The same rule
    /// records and reapplies offsets, so a straight rein gets its vertices back unchanged.
    /// </summary>
    static void Frame(Vector3 t, out Vector3 n, out Vector3 b)
    {
      n = Vector3.ProjectOnPlane(Vector3.up, t);
      if (n.sqrMagnitude < 1e-6f) n = Vector3.ProjectOnPlane(Vector3.forward, t);
      n.Normalize();
      b = Vector3.Cross(t, n);
    }

    /// <summary>
    /// Nearest point on a polyline with at least one point: returns its fraction of total length,
    /// with c the point, t the segment direction and dist the distance. On equal distance the
    /// earlier segment is kept.
    /// </summary>
    static float Closest(List<Vector3> pts, Vector3 p, out Vector3 c, out Vector3 t, out float dist)
    {
      float total = 0;
      for (int i = 1; i < pts.Count; i++) total += Vector3.Distance(pts[i - 1], pts[i]);
      float best = float.MaxValue, at = 0, walked = 0;
      c = pts[0]; t = pts.Count > 1 ? (pts[1] - pts[0]).normalized : Vector3.forward;
      for (int i = 1; i < pts.Count; i++)
      {
        Vector3 a = pts[i - 1], d = pts[i] - a;
        float m = d.magnitude, f = m > 1e-6f ? Mathf.Clamp01(Vector3.Dot(p - a, d) / (m * m)) : 0;
        Vector3 q = a + d * f;
        float s = (p - q).sqrMagnitude;
        // A zero-length polyline gives fraction 0.
        if (s < best) { best = s; c = q; t = m > 1e-6f ? d / m : t; at = total > 1e-6f ? (walked + m * f) / total : 0; }
        walked += m;
      }
      dist = Mathf.Sqrt(best);
      return at;
    }

    /// <summary>
    /// Inverse of Closest: the point at fraction f of the length, with its segment direction in t.
    /// </summary>
    static Vector3 AtFraction(List<Vector3> pts, float f, out Vector3 t)
    {
      float total = 0;
      for (int i = 1; i < pts.Count; i++) total += Vector3.Distance(pts[i - 1], pts[i]);
      float want = total * Mathf.Clamp01(f), walked = 0;
      for (int i = 1; i < pts.Count; i++)
      {
        float m = Vector3.Distance(pts[i - 1], pts[i]);
        // The last segment also catches rounding that leaves want just past the end.
        if (walked + m >= want || i == pts.Count - 1)
        {
          t = m > 1e-6f ? (pts[i] - pts[i - 1]) / m : Vector3.forward;
          return Vector3.Lerp(pts[i - 1], pts[i], m > 1e-6f ? Mathf.Clamp01((want - walked) / m) : 0);
        }
        walked += m;
      }
      // Reached only with fewer than two points.
      t = Vector3.forward;
      return pts[0];
    }

    void OriginalSegments(Transform[] skeleton)
    {
      for (int l = 0; l < 2; l++)
      {
        orig[l].Clear();
        foreach (int x in saddle.Trails[l]) orig[l].Add(saddle.Point(x, skeleton));
      }
      orig[2].Clear();
      orig[2].Add(orig[0][orig[0].Count - 1]);
      orig[2].Add(orig[1][orig[1].Count - 1]);
    }

    void NewSegments(bool swap)
    {
      int l = swap ? 1 : 0, o = 1 - l;
      foreach (List<Vector3> c in created) c.Clear();
      // The rings are appended left end first, then the connector, then the right end; the last
      // run is read backwards here so each run goes the way its reference trail does.
      for (int i = 0; i < Rings; i++) created[l].Add(centers[i]);
      // With Rings = 26 the right run is centers 37..62, read from 62 down.
      for (int i = Rings * 2 + Parts; i >= Rings + Parts + 1; i--) created[o].Add(centers[i]);
      // Centers 26..36 are the Parts + 1 connector rings, left hand first.
      for (int i = Rings; i < Rings + Parts + 1; i++) created[2].Add(centers[i]);
      // When crossed, the left run lands in created[1], so the connector is flipped to run from
      // created[0]'s end to created[1]'s end, as orig[2] does.
      if (swap) created[2].Reverse();
    }

    // Each vertex: which segment it started on, how far along it, and how far from it.
    int[] dVert, dSeg;
    float[] dFrac;
    Vector3[] dOff, dPos;

    void Bend(Transform[] skeleton, bool swap)
    {
      // Binding happens once per bent mesh, from the first frame's pose; CreateBent clears
      // bendReady so a new mesh is bound again.
      if (!bendReady)
      {
        bendReady = true;
        OriginalSegments(skeleton);
        dSeg = new int[dVert.Length]; dFrac = new float[dVert.Length]; dOff = new Vector3[dVert.Length]; dPos = new Vector3[dVert.Length];
        for (int i = 0; i < dVert.Length; i++)
        {
          Vector3 P = saddle.Point(dVert[i], skeleton), C, tt;
          float bestDist = float.MaxValue;
          // Each vertex binds to whichever of the three segments is nearest, the lower index on
          // ties.
          for (int k = 0; k < 3; k++)
          {
            float f = Closest(orig[k], P, out C, out tt, out float dd);
            // The offset is stored as components along n, b and tt, so it turns with the new
            // segment's frame.
            if (dd < bestDist) { bestDist = dd; dSeg[i] = k; dFrac[i] = f; Frame(tt, out Vector3 n, out Vector3 b); Vector3 off = P - C; dOff[i] = new Vector3(Vector3.Dot(off, n), Vector3.Dot(off, b), Vector3.Dot(off, tt)); }
          }
        }
      }
      NewSegments(swap);
      for (int i = 0; i < dVert.Length; i++)
      {
        Vector3 C = AtFraction(created[dSeg[i]], dFrac[i], out Vector3 tt);
        Frame(tt, out Vector3 n, out Vector3 b);
        // Positions go into drawing's local space, the space its MeshRenderer draws in.
        dPos[i] = drawing.transform.InverseTransformPoint(C + n * dOff[i].x + b * dOff[i].y + tt * dOff[i].z);
      }
      bentMesh.vertices = dPos;
      // Normals are recalculated because vertices moved.
      bentMesh.RecalculateNormals();
      bentMesh.RecalculateBounds();
    }

    Mesh bentMesh;

    /// <summary>
    /// Records the centre, writes Sides vertices from index k and returns k + Sides.
    /// </summary>
    int Ring(int k, Vector3 p, Vector3 t)
    {
      centers.Add(p);
      // n is perpendicular to t and up, falling back to right when t is vertical.
      Vector3 n = Vector3.Cross(t, Vector3.up);
      if (n.sqrMagnitude < 1e-6f) n = Vector3.Cross(t, Vector3.right);
      n.Normalize();
      Vector3 q = Vector3.Cross(n, t);
      for (int v = 0; v < Sides; v++)
      {
        // With Sides = 6 the vertices sit 60 degrees apart.
        float g = v * Mathf.PI * 2 / Sides;
        Vector3 o = n * Mathf.Cos(g) + q * Mathf.Sin(g);
        ropeVerts[k] = drawing.transform.InverseTransformPoint(p + o * Thickness);
        ropeNormals[k] = drawing.transform.InverseTransformDirection(o);
        k++;
      }
      return k;
    }

    /// <summary>
    /// Quadratic Bezier from a to b through control point c, giving Parts + 1 rings.
    /// </summary>
    int Segment(int k, Vector3 a, Vector3 b, float sag)
    {
      // c lies below the midpoint and half as far forward as down, along the rider's facing.
      Vector3 c = (a + b) * .5f + (Vector3.down + transform.forward * .5f).normalized * (sag * Vector3.Distance(a, b) * 1.6f);
      for (int s = 0; s <= Parts; s++)
      {
        float f = (float)s / Parts;
        Vector3 p = (1 - f) * (1 - f) * a + 2 * (1 - f) * f * c + f * f * b;
        // Derivative of the curve above, used as the ring tangent.
        Vector3 t = (2 * (1 - f) * (c - a) + 2 * f * (b - c)).normalized;
        k = Ring(k, p, t);
      }
      return k;
    }

    // The vertex of their rein that each ring of the created tube takes its look from.
    int RingOrigin(int seg, int r, int[] rings)
    {
      // Seg 0 reads Trails[0] and seg 2 reads Trails[1]; the connector takes Trails[0], or
      // Trails[1] when that is null, and uses its last vertex.
      int[] trail = seg == 2 ? saddle.Trails[1] : seg == 0 ? saddle.Trails[0] : (saddle.Trails[0] ?? saddle.Trails[1]);
      if (trail == null || trail.Length == 0) return -1;
      if (seg == 1) return trail[trail.Length - 1];
      // Maps ring r proportionally onto the trail: 26 rings on an 11-entry trail send r = 13 to
      // 13/25 * 10 = 5.2, so entry 5.
      return trail[Mathf.Clamp(Mathf.RoundToInt((float)r / (Mathf.Max(1, rings[seg] - 1)) * (trail.Length - 1)), 0, trail.Length - 1)];
    }

    // Gives every ring the tint and outline of the rein it belongs to.
    void RopeData(int[] rings)
    {
      int verts = 0;
      foreach (int rr in rings) verts += rr * Sides;
      bool hasColors = saddle.Colors != null, hasOutline = saddle.UV2 != null && saddle.UV2.Count > 0;
      // Neither colours nor a second UV channel: the rope keeps none.
      if (!hasColors && !hasOutline) return;
      Color[] colours = hasColors ? new Color[verts] : null;
      List<Vector2> outlines = hasOutline ? new List<Vector2>(verts) : null;
      int i = 0;
      for (int seg = 0; seg < rings.Length; seg++)
        for (int r = 0; r < rings[seg]; r++)
        {
          int o = RingOrigin(seg, r, rings);
          // Out-of-range or missing sources fall back to white and zero.
          Color c = hasColors && o >= 0 && o < saddle.Colors.Length ? saddle.Colors[o] : Color.white;
          Vector2 u = hasOutline && o >= 0 && o < saddle.UV2.Count ? saddle.UV2[o] : Vector2.zero;
          for (int v = 0; v < Sides; v++) { if (colours != null) colours[i] = c; if (outlines != null) outlines.Add(u); i++; }
        }
      if (colours != null) rope.colors = colours;
      if (outlines != null) rope.SetUVs(1, outlines);
    }

    /// <summary>
    /// Same proportional mapping as RingOrigin; connector rings take saddle.ReinUv.
    /// </summary>
    Vector2[] RopeUvs(int[] rings)
    {
      int verts = 0;
      foreach (int rr in rings) verts += rr * Sides;
      Vector2[] u = new Vector2[verts];
      int i = 0;
      for (int seg = 0; seg < rings.Length; seg++)
      {
        int[] trail = seg == 2 ? saddle.Trails[1] : seg == 0 ? saddle.Trails[0] : null;
        for (int r = 0; r < rings[seg]; r++)
        {
          Vector2 c = saddle.ReinUv;
          if (trail != null && trail.Length > 0 && saddle.UV != null)
          {
            int k = trail[Mathf.Clamp(Mathf.RoundToInt((float)r / (Mathf.Max(1, rings[seg] - 1)) * (trail.Length - 1)), 0, trail.Length - 1)];
            if (k >= 0 && k < saddle.UV.Length) c = saddle.UV[k];
          }
          for (int v = 0; v < Sides; v++) u[i++] = c;
        }
      }
      return u;
    }

    void Create()
    {
      int[] rings = { Rings, Parts + 1, Rings };
      int n = 0; foreach (int rr in rings) n += rr * Sides;
      // The rope mesh survives while only drawing is destroyed; Stop destroys both, so a new mount
      // rebuilds it.
      if (!rope)
      {
        rope = new Mesh { name = "MissingAnimations_Rein" };
        rope.MarkDynamic();
        ropeVerts = new Vector3[n]; ropeNormals = new Vector3[n];
        List<int> t = new List<int>();
        int from = 0;
        foreach (int rr in rings)
        {
          // Each pair of consecutive rings in a run is joined by Sides quads of two triangles,
          // wrapping v with % Sides; runs are not joined to one another.
          for (int i = 0; i < rr - 1; i++)
          for (int v = 0; v < Sides; v++)
          {
            int a = from + i * Sides + v, c = from + i * Sides + (v + 1) % Sides;
            int d = a + Sides, e = c + Sides;
            t.Add(a); t.Add(d); t.Add(c);
            t.Add(c); t.Add(d); t.Add(e);
          }
          from += rr * Sides;
        }
        // Vertices start at zero; BeforeRender fills them before the first draw.
        rope.vertices = ropeVerts;
        rope.uv = RopeUvs(rings);
        rope.triangles = t.ToArray();
      }
      else rope.uv = RopeUvs(rings);
      RopeData(rings);

      drawing = new GameObject("MissingAnimations_Rein");
      drawing.layer = smr.gameObject.layer;
      if (bentMesh) { Destroy(bentMesh); bentMesh = null; }
      // When CreateBent declines, the plain rope is drawn.
      if (!CreateBent()) bentMesh = null;
      drawing.AddComponent<MeshFilter>().sharedMesh = bentMesh != null ? bentMesh : rope;
      MeshRenderer r = drawing.AddComponent<MeshRenderer>();
      Material[] own = smr.sharedMaterials;
      // The saddle's material at ReinSubmesh when present, otherwise its first shared material.
      r.sharedMaterial = own != null && saddle.ReinSubmesh < own.Length && own[saddle.ReinSubmesh] ? own[saddle.ReinSubmesh] : smr.sharedMaterial;
      r.shadowCastingMode = smr.shadowCastingMode; r.receiveShadows = smr.receiveShadows;
    }

    // The vertices each triangle of their rein lives on, dense-packed; UVs, colours and channel-2
    // outlines follow it, so the rein is drawn as their mesh draws it. When there is nothing to
    // draw (no rein triangles), the caller keeps the straight rope instead.
    bool CreateBent()
    {
      // Needs at least one triangle's worth of indices and UVs.
      if (saddle.ReinTris == null || saddle.ReinTris.Length < 3 || saddle.UV == null) return false;
      Dictionary<int, int> into = new Dictionary<int, int>();
      List<int> from = new List<int>();
      int[] tris = new int[saddle.ReinTris.Length];
      for (int i = 0; i < tris.Length; i++)
      {
        int v = saddle.ReinTris[i];
        // Dense remap by first use: ReinTris {40, 41, 57, 41, 57, 58} gives from {40, 41, 57, 58}
        // and tris {0, 1, 2, 1, 2, 3}.
        if (!into.TryGetValue(v, out int kk)) { kk = from.Count; into[v] = kk; from.Add(v); }
        tris[i] = kk;
      }
      dVert = from.ToArray();
      bentMesh = new Mesh { name = "MissingAnimations_ReinBent" };
      bentMesh.MarkDynamic();
      // Vertices stay zero until Bend places them.
      Vector3[] v3 = new Vector3[dVert.Length];
      Vector2[] uv = new Vector2[dVert.Length];
      for (int i = 0; i < dVert.Length; i++) uv[i] = dVert[i] < saddle.UV.Length ? saddle.UV[dVert[i]] : saddle.ReinUv;
      bentMesh.vertices = v3; bentMesh.uv = uv; bentMesh.triangles = tris;
      if (saddle.Colors != null) { Color[] cc = new Color[dVert.Length]; for (int i = 0; i < dVert.Length; i++) cc[i] = saddle.Colors[dVert[i]]; bentMesh.colors = cc; }
      if (saddle.UV2 != null && saddle.UV2.Count > 0) { List<Vector2> o = new List<Vector2>(); for (int i = 0; i < dVert.Length; i++) o.Add(saddle.UV2[dVert[i]]); bentMesh.SetUVs(1, o); }
      // Forces Bend to bind the new dVert set.
      bendReady = false;
      return true;
    }
  }
}
