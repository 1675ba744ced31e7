/*
 * Builds and animates a leather harness with two tow ropes on a player who pulls a cart, from
 * generated meshes and line renderers. LateUpdate does this for any player but the local one: it
 * asks Net which cart is pulled and whether a tie is due. Draw then finds the humanoid bones and
 * creates the objects once. It may blend the CartTie clip onto the upper body, then rebuilds every
 * belt, strap and rope point from frames taken on the posed spine. Shapes are authored as
 * rest-pose points and mapped onto those frames, so they follow the body, while Update hides the
 * harness once drawing stops.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MissingAnimations
{
    // Draws a leather harness (belt, two straps and two ropes) on another player who pulls a cart,
    // rebuilt every LateUpdate after the Animator has posed the body.
    internal sealed class CartHarness : MonoBehaviour
    {
        /// <summary>
        /// Subtracted from the belt's texture offset in Draw, so it slides the leather crop along
        /// the belt; with the belt closed the offset is exactly -BuckleU.
        /// </summary>
        private const float BuckleU = 0.484375f;
        /// <summary>
        /// Rest-pose measures in the same space as SpinePiv: BeltPoint places the belt at height
        /// WaistY plus its offsets, and OnSpine moves those points onto the live spine.
        /// </summary>
        private const float WaistY = 1.12f;
        private const float WaistZ = -0.01f;
        private const float BeltH = 0.1f;
        private const float Padding = 0.022f;
        private const float StrapW = 0.05f;
        private const float StrapGap = 0.03f;
        /// <summary>
        /// Degrees from the front where a strap's front end meets the belt; StrapX uses -sx times
        /// this, so each strap starts on the side opposite its shoulder.
        /// </summary>
        private const float StrapFront = 14f;
        private const float BeltRound = 1.19f;
        /// <summary>
        /// BeltTaken and BeltShut are tie-clip times between which the belt's front gap closes;
        /// BeltOpen is that gap's half-width in degrees, and TieRope also uses it as the winding's
        /// maximum step count.
        /// </summary>
        private const float BeltTaken = 0.32f;
        private const float BeltShut = 0.52f;
        private const float BeltOpen = 40f;

        private Player player;
        private Transform hips, spine, spine1, spine2, neck, upL, upR, armL, armR;
        private Transform handL, handR, midL, midR;
        private GameObject root;
        private Mesh beltMesh, strapMeshL, strapMeshR;
        private LineRenderer ropeL, ropeR;
        private Material beltMat, strapMat;
        /// <summary>
        /// Tie clip state: tieBones holds the transforms bound to the clip's channels, tieUpper
        /// marks which of them are posed, tieHips is the clip's Hips channel, and tieStart is the
        /// start time, or -1 when no tie runs.
        /// </summary>
        private MountClip tie;
        private Transform[] tieBones;
        private bool[] tieUpper;
        private int tieHips = -1;
        private float tieStart = -1f;

        private void Awake()
        {
            player = GetComponent<Player>();
        }

        /// <summary>
        /// Caches the humanoid bones used by the frames, straps and grips; it fails while the
        /// player has no human Animator or lacks a required bone.
        /// </summary>
        private bool Bones()
        {
            // Once every bone was found, later calls return true without looking the bones up again.
            if (hips) return true;
            Animator a = player.GetComponentInChildren<Animator>();
            if (!a || !a.isHuman) return false;
            hips = a.GetBoneTransform(HumanBodyBones.Hips); spine = a.GetBoneTransform(HumanBodyBones.Spine);
            spine1 = a.GetBoneTransform(HumanBodyBones.Chest); spine2 = a.GetBoneTransform(HumanBodyBones.UpperChest);
            neck = a.GetBoneTransform(HumanBodyBones.Neck);
            upL = a.GetBoneTransform(HumanBodyBones.LeftUpperLeg); upR = a.GetBoneTransform(HumanBodyBones.RightUpperLeg);
            armL = a.GetBoneTransform(HumanBodyBones.LeftUpperArm); armR = a.GetBoneTransform(HumanBodyBones.RightUpperArm);
            // Without an upper-chest bone the chest stands in, so f2 in Draw is then built from
            // the same bone as f1.
            if (!spine2) spine2 = spine1;
            handL = a.GetBoneTransform(HumanBodyBones.LeftHand); handR = a.GetBoneTransform(HumanBodyBones.RightHand);
            // The grip point lies between the wrist and the middle finger's base.
            midL = a.GetBoneTransform(HumanBodyBones.LeftMiddleProximal); midR = a.GetBoneTransform(HumanBodyBones.RightMiddleProximal);
            if (!midL) midL = handL;
            if (!midR) midR = handR;
            if (handL && handR && hips && spine && spine1 && neck && upL && upR && armL && armR) return true;
            // Clearing hips defeats the early return above, so a later call looks every bone up
            // again.
            hips = null;
            return false;
        }

        /// <summary>
        /// Runs once per component: later calls return at the root check, so the vanilla renderer
        /// passed first fixes the materials and rope style.
        /// </summary>
        private void Build(LineRenderer vanilla)
        {
            if (root) return;
            root = new GameObject("MissingAnimations_CartHarness");
            // Belt and straps are textured with crops of the chest armour's leather texture; the colours
            // are the fallback if that texture is not found.
            Color leather = new Color(0.35f, 0.22f, 0.14f);
            Color raw = new Color(0.40f, 0.20f, 0.12f);
            beltMat = Leather(vanilla.sharedMaterial, "LeatherArmourChest_d",
                new Rect(0.017578125f, 0.845703125f, 0.24609375f, 0.01171875f), leather);
            strapMat = Leather(vanilla.sharedMaterial, "LeatherArmourChest_d",
                new Rect(0.095703125f, 0.873046875f, 0.08984375f, 0.0234375f), raw);
            beltMesh = Part("belt", beltMat);
            strapMeshL = Part("strapL", strapMat);
            strapMeshR = Part("strapR", strapMat);
            ropeL = Rope("traceL", vanilla);
            ropeR = Rope("traceR", vanilla);
        }

        /// <summary>
        /// Creates one child object with an empty dynamic mesh; Strip refills it each frame with
        /// world-space vertices, which show in place because root stays at the origin with no
        /// rotation.
        /// </summary>
        private Mesh Part(string n, Material m)
        {
            GameObject go = new GameObject(n);
            go.transform.SetParent(root.transform, false);
            Mesh mesh = new Mesh { name = n };
            mesh.MarkDynamic();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = m;
            return mesh;
        }

        // The rope's styling is taken from the vanilla renderer so material, texture mode and shadows match it.
        private LineRenderer Rope(string n, LineRenderer vanilla)
        {
            GameObject go = new GameObject(n);
            go.transform.SetParent(root.transform, false);
            LineRenderer lr = go.AddComponent<LineRenderer>();
            lr.sharedMaterial = vanilla.sharedMaterial;
            // The rope points are given as world positions, so the renderer must not apply its own
            // transform.
            lr.useWorldSpace = true;
            lr.textureMode = vanilla.textureMode;
            lr.widthMultiplier = 1f;
            // The vanilla start width is copied with a floor of 0.012, so the rope is never
            // thinner than that.
            lr.startWidth = lr.endWidth = Mathf.Max(0.012f, vanilla.startWidth);
            lr.numCornerVertices = 2;
            lr.shadowCastingMode = vanilla.shadowCastingMode;
            return lr;
        }

        // Copies the given part of a loaded texture into a new material based on the rope's material;
        // without that texture the material gets the fallback colour.
        private static Material Leather(Material basis, string texName, Rect part, Color fallback)
        {
            Material m = new Material(basis);
            Texture2D tex = null;
            foreach (Texture2D t in Resources.FindObjectsOfTypeAll<Texture2D>())
                if (t && t.name == texName) { tex = t; break; }
            if (tex)
            {
                // The crop keeps its pixel size but never drops below 8 pixels a side; for example
                // a part 0.25 wide on a 1024-pixel texture gives 256.
                int w = Mathf.Max(8, Mathf.RoundToInt(part.width * tex.width));
                int h = Mathf.Max(8, Mathf.RoundToInt(part.height * tex.height));
                RenderTexture rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32);
                // Blit with scale equal to the part's size and offset equal to its corner samples
                // only that UV rectangle and stretches it over the whole render texture.
                Graphics.Blit(tex, rt, new Vector2(part.width, part.height), new Vector2(part.x, part.y));
                // ReadPixels reads from the active render texture, so rt is made active for the
                // copy and the previous one restored afterwards.
                RenderTexture prev = RenderTexture.active;
                RenderTexture.active = rt;
                // Each call makes a new texture with mipmaps; OnDestroy destroys it through the
                // material's mainTexture.
                var copy = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = texName + "_harness" };
                copy.wrapMode = TextureWrapMode.Repeat; copy.filterMode = FilterMode.Bilinear;
                copy.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                copy.Apply();
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
                m.mainTexture = copy; m.mainTextureScale = Vector2.one; m.mainTextureOffset = Vector2.zero;
            }
            else { m.mainTexture = null; m.color = fallback; }
            return m;
        }

        /// <summary>
        /// Waist radius by angle from the front: 0 is the front, 90 the side and 180 the back,
        /// matched index for index with WaistR.
        /// </summary>
        private static readonly float[] WaistAng = { 0, 45, 90, 135, 180 };
        private static readonly float[] WaistR = { 0.144f, 0.157f, 0.181f, 0.173f, 0.150f };

        /// <summary>
        /// Interpolates WaistR linearly; the angle is folded to 0..180, so left and right match.
        /// For 67.5 or -67.5 it lies halfway between the 45 and 90 entries and gives 0.169.
        /// </summary>
        private static float Waist(float deg)
        {
            float a = Mathf.Abs(Mathf.DeltaAngle(0, deg));
            for (int i = 1; i < WaistAng.Length; ++i)
                if (a <= WaistAng[i]) return Mathf.Lerp(WaistR[i - 1], WaistR[i], (a - WaistAng[i - 1]) / (WaistAng[i] - WaistAng[i - 1]));
            return WaistR[WaistR.Length - 1];
        }

        /// <summary>
        /// An origin with right, up and forward axes; P maps a local offset onto them.
        /// </summary>
        private struct Frame
        {
            public Vector3 o, r, u, f;
            public Vector3 P(Vector3 v) { return o + r * v.x + u * v.y + f * v.z; }
        }

        /// <summary>
        /// Up points from o to upTo; right is the rightA-to-rightB direction with its up part
        /// removed, so the two are at right angles, and right × up completes the frame, which with
        /// Unity's axes points forward.
        /// </summary>
        private static Frame MakeFrame(Vector3 o, Vector3 upTo, Vector3 rightA, Vector3 rightB)
        {
            Vector3 up = (upTo - o).normalized;
            Vector3 right = Vector3.ProjectOnPlane(rightB - rightA, up).normalized;
            return new Frame { o = o, r = right, u = up, f = Vector3.Cross(right, up) };
        }

        /// <summary>
        /// Rest-pose positions of the spine, chest and upper-chest bones; strap points are authored
        /// relative to the latter two, belt points relative to SpinePiv.
        /// </summary>
        private static readonly Vector3 SpinePiv = new Vector3(0, 1.078f, -0.007f);
        private static readonly Vector3 Spine1Piv = new Vector3(0, 1.379f, -0.031f);
        private static readonly Vector3 Spine2Piv = new Vector3(0, 1.529f, -0.046f);
        /// <summary>
        /// The rest spine leans slightly, its pivots differing in z, so OnSpine measures height and
        /// depth along this tilted axis and its forward partner rather than along y and z.
        /// </summary>
        private static readonly Vector3 SpineUp = (Spine1Piv - SpinePiv).normalized;
        private static readonly Vector3 SpineFw = Vector3.Cross(Vector3.right, SpineUp);

        /// <summary>
        /// Expresses a rest point relative to SpinePiv in the rest spine's own right, up and
        /// forward axes, then rebuilds it on the live frame, so the point keeps its place on the
        /// body whatever the pose.
        /// </summary>
        private static Vector3 OnSpine(Frame s, Vector3 rest)
        {
            Vector3 l = rest - SpinePiv;
            return s.o + s.r * l.x + s.u * Vector3.Dot(l, SpineUp) + s.f * Vector3.Dot(l, SpineFw);
        }

        /// <summary>
        /// Places a point on the padded waist outline at angle deg, raised by dy and pushed out by
        /// extra. For deg 0 and no offsets, r is 0.144 + 0.022 = 0.166 and the rest point is (0,
        /// 1.12, 0.156) before OnSpine maps it.
        /// </summary>
        private static Vector3 BeltPoint(Frame s, float deg, float dy, float extra)
        {
            float a = deg * Mathf.Deg2Rad;
            float r = Waist(deg) + Padding + extra;
            return OnSpine(s, new Vector3(r * Mathf.Sin(a), WaistY + dy, WaistZ + r * Mathf.Cos(a)));
        }

        /// <summary>
        /// Time the harness was last drawn or marked; -1 until then.
        /// </summary>
        private float shownAt = -1f;

        /// <summary>
        /// True for 0.3 s after the last Draw or MarkPulling with a cart.
        /// </summary>
        internal bool Pulling { get { return pulled && shownAt >= 0 && Time.time - shownAt <= 0.3f; } }
        internal Vagon PulledCart { get { return pulled; } }
        private Vagon pulled;
        /// <summary>
        /// Since this sets pulled and shownAt, a Draw for the same cart within 0.3 s afterwards is
        /// not fresh and starts no tie.
        /// </summary>
        internal void MarkPulling(Vagon cart) { pulled = cart; shownAt = Time.time; if (root) root.SetActive(false); }

        private void LateUpdate()
        {
            // Only players other than the local one get the harness, and only with the cart option
            // on.
            if (Net.IsLocal(player) || !MotionSettings.CartEnabled.Value) return;
            try
            {
                bool tieOn;
                Vagon c = Net.Cart(player, out tieOn);
                if (!CartGeometry.IsCart(c)) return;
                LineRenderer vanilla = fRope(c);
                // Only drawn while the cart has its vanilla rope renderer.
                if (!vanilla) return;
                Draw(c, vanilla, tieOn);
            }
            catch (Exception e) { Debug.LogWarning("[MissingAnimations] Cart harness failed: " + e.Message); }
        }

        /// <summary>
        /// Reads the cart's private rope renderer field through Harmony.
        /// </summary>
        private static readonly AccessTools.FieldRef<Vagon, LineRenderer> fRope = AccessTools.FieldRefAccess<Vagon, LineRenderer>("m_lineRenderer");

        /// <summary>
        /// Returns false without drawing when the bones or either rope attach point are absent;
        /// otherwise it shows the harness and rebuilds every shape from the current pose.
        /// </summary>
        internal bool Draw(Vagon cart, LineRenderer vanilla, bool tieOn)
        {
            if (!Bones() || cart.m_lineAttachPoints0 == null || cart.m_lineAttachPoints1 == null) return false;
            Build(vanilla);
            // The tie starts only when the harness is newly shown or the cart changed.
            bool fresh = shownAt < 0f || Time.time - shownAt > 0.3f || pulled != cart;
            // A fresh showing without a tie cancels any tie still running, so the harness appears
            // already done up.
            if (fresh && tieOn) StartTie();
            if (fresh && !tieOn) tieStart = -1f;
            // The tie pose is applied before the frames are read, so belt, straps and ropes follow
            // the posed bones.
            PoseTie();
            // Refreshing shownAt keeps Update from hiding the harness and makes the next frame's
            // Draw not fresh.
            pulled = cart; root.SetActive(true); shownAt = Time.time;
            // The hip frame runs up the lower spine with the thighs giving its right axis; the two
            // chest frames use the upper arms instead.
            Frame fh = MakeFrame(spine.position, spine1.position, upL.position, upR.position);
            Frame f1 = MakeFrame(spine1.position, neck.position, armL.position, armR.position);
            Frame f2 = MakeFrame(spine2.position, neck.position, armL.position, armR.position);
            float tt = TieTime;
            // The belt stays open at the front until the tie closes it.
            float open = tt < 0 ? 0 : BeltOpen * (1f - Body.Smooth(BeltTaken, BeltShut, tt));
            List<Vector3> L = new List<Vector3>(), R = new List<Vector3>();
            for (int k = 0; k <= 36; k++)
            {
                // Samples 37 points from open to 360 - open degrees. With open 0 the last point
                // meets the first at 360 and closes the ring; with open 40 they run from 40 to
                // 320, leaving an 80-degree gap at the front.
                float d = open + (360f - 2f * open) * k / 36f;
                L.Add(BeltPoint(fh, d, StrapW, 0)); R.Add(BeltPoint(fh, d, -StrapW, 0));
            }
            // The u offset shifts by open/360 as the gap changes; with the belt closed it is
            // -BuckleU, and the texture repeats every BeltRound of belt length.
            Strip(beltMesh, L, R, BeltRound, (open / 360f) - BuckleU);
            // Each grip is halfway between the wrist and the middle finger's base bone, or the
            // wrist itself when that bone was not found.
            Vector3 gripR = (handR.position + midR.position) * 0.5f, gripL = (handL.position + midL.position) * 0.5f;
            StrapX(strapMeshR, fh, f1, f2, 1f, tt, StrapR, gripR);
            StrapX(strapMeshL, fh, f1, f2, -1f, tt, StrapL, gripL);
            // The right side uses attach point 0 and the right grip, the left side attach point 1
            // and the left grip.
            TieRope(ropeR, fh, 1f, cart.m_lineAttachPoints0.position, gripR, tt, TieR);
            TieRope(ropeL, fh, -1f, cart.m_lineAttachPoints1.position, gripL, tt, TieL);
            return true;
        }

        // Each strap runs from the belt up the chest, over the shoulder and down the back to the belt.
        private void StrapX(Mesh mesh, Frame fh, Frame f1, Frame f2, float sx, float tt, float[] k, Vector3 hand)
        {
            // Both ends lie on the belt on the side opposite the strap's shoulder: for the right
            // strap (sx 1) the front end is at -14 degrees and the back end at 215, both with
            // negative x.
            Vector3 frontEnd = BeltPoint(fh, -sx * StrapFront, StrapW, 0);
            Vector3 backEnd = BeltPoint(fh, 180f + sx * 35f, StrapW, 0);
            List<Vector3> path = new List<Vector3>
            {
                frontEnd,
                f1.P(new Vector3(-sx * 0.040f, 1.300f, 0.180f) - Spine1Piv),
                f1.P(new Vector3(sx * StrapGap, 1.420f, 0.172f) - Spine1Piv),
                f2.P(new Vector3(sx * 0.110f, 1.629f, 0.143f) - Spine2Piv),
                f2.P(new Vector3(sx * 0.150f, 1.742f, -0.045f) - Spine2Piv),
                f2.P(new Vector3(sx * 0.110f, 1.629f, -0.232f) - Spine2Piv),
                f1.P(new Vector3(sx * StrapGap, 1.420f, -0.210f) - Spine1Piv),
                f1.P(new Vector3(-sx * 0.040f, 1.300f, -0.202f) - Spine1Piv),
                backEnd
            };
            // With no tie, or past the strap's last key, the full nine-point path is used; k holds
            // three clip times.
            if (tt >= 0 && tt < k[2])
            {
                if (tt < k[0])
                {
                    // Not yet taken: it hangs from the belt at the side.
                    path = new List<Vector3> { BeltPoint(fh, sx * 118f, -0.17f, StrapW), backEnd };
                }
                else if (tt < k[1])
                {
                    // Taking up: it runs from the hand to the back of the belt.
                    path = new List<Vector3> { hand, backEnd };
                }
                else
                {
                    // Laid over the shoulder: from the hand it joins the path at the shoulder.
                    int wrap = hand.y < path[3].y ? 3 : 4;
                    // A hand below the front shoulder point joins at index 3, otherwise at the
                    // shoulder top, index 4; the rest of the path then runs down the back to
                    // backEnd.
                    path = path.GetRange(wrap, path.Count - wrap);
                    path.Insert(0, hand);
                }
            }
            // Sampling at 8 points a segment turns the full path into 65 points and a two-point
            // path into 9.
            List<Vector3> pts = Spline(path, 8);
            List<Vector3> L = new List<Vector3>(), R = new List<Vector3>();
            Vector3 a = hips.position, axis = neck.position - hips.position;
            for (int i = 0; i < pts.Count; ++i)
            {
                Vector3 tangent = (pts[Mathf.Min(i + 1, pts.Count - 1)] - pts[Mathf.Max(i - 1, 0)]).normalized;
                // t is the sample's clamped projection onto the hips-to-neck segment, so wide
                // points from the nearest axis point out to the strap, away from the body.
                float t = Mathf.Clamp01(Vector3.Dot(pts[i] - a, axis) / axis.sqrMagnitude);
                Vector3 wide = (pts[i] - (a + axis * t)).normalized;
                // Crossing the tangent with that outward direction gives a width vector lying
                // along the body's surface, so the strip lies flat on it with total width StrapW.
                Vector3 across = Vector3.Cross(tangent, wide).normalized * (StrapW * 0.5f);
                L.Add(pts[i] + across); R.Add(pts[i] - across);
            }
            // The strap texture repeats every 0.06 along the strap.
            Strip(mesh, L, R, 0.06f);
        }

        /// <summary>
        /// Tie-clip times in scaled clip seconds: ropes use four keys, straps three, and the right
        /// side of each comes before the left.
        /// </summary>
        private static readonly float[] TieR = { 2.72f, 2.91f, 3.39f, 3.50f };
        private static readonly float[] TieL = { 3.11f, 3.30f, 3.68f, 3.78f };
        private static readonly float[] StrapR = { 0.83f, 1.33f, 1.79f };
        private static readonly float[] StrapL = { 1.64f, 2.13f, 2.55f };

        // During the tie the rope goes through phases by the clip's keys: hanging at the side, then led
        // to the hand while it is wound around the belt; otherwise it is the wound trace.
        private static void TieRope(LineRenderer lr, Frame fh, float sx, Vector3 tip, Vector3 hand, float t, float[] k)
        {
            // With no tie, or once the rope's last key is passed, the wound trace runs from the
            // belt out to the cart.
            if (t < 0 || t >= k[3]) { Trace(lr, fh, sx, tip); return; }
            List<Vector3> pts = new List<Vector3> { tip };
            if (t < k[0])
                pts.Add(BeltPoint(fh, sx * 78f, -0.26f, 0.07f));
            else
            {
                // q is the winding progress. Below 0.01 the rope passes the side of the belt
                // straight to the hand; above it, n = max(2, round(40 q)) steps cover q of two
                // full turns, so q 0.5 gives 20 steps and one turn.
                float q = Body.Smooth(k[1], k[2], t);
                if (q < 0.01f) pts.Add(BeltPoint(fh, sx * 80f, 0, 0));
                else for (int n = Mathf.Max(2, Mathf.RoundToInt(BeltOpen * q)), i = 0; i <= n; ++i)
                {
                    float u = q * i / n, a = u * 4f * Mathf.PI;
                    pts.Add(BeltPoint(fh, sx * (82f + 16f * u), 0.062f * Mathf.Sin(a), 0.024f * Mathf.Cos(a)));
                }
                pts.Add(hand);
            }
            lr.positionCount = pts.Count;
            lr.SetPositions(pts.ToArray());
        }

        /// <summary>
        /// Two turns at the side of the belt, sweeping 82 to 98 degrees while swinging 0.062 up and
        /// down and 0.024 in and out, then on to the cart's attach point: the curve TieRope reaches
        /// at q 1, ending at the cart instead of the hand.
        /// </summary>
        private static void Trace(LineRenderer lr, Frame fh, float sx, Vector3 tip)
        {
            List<Vector3> pts = new List<Vector3>();
            for (int i = 0; i <= 36; ++i)
            {
                float u = i / 36f;
                float deg = sx * (82f + 16f * u), a = u * 4f * Mathf.PI;
                float x = 0.024f * Mathf.Cos(a), y = 0.062f * Mathf.Sin(a);
                pts.Add(BeltPoint(fh, deg, y, x));
            }
            pts.Add(tip);
            lr.positionCount = pts.Count;
            lr.SetPositions(pts.ToArray());
        }

        /// <summary>
        /// Uniform Catmull-Rom through every point, with the end points repeated as outer
        /// neighbours; each segment gives per samples from its start and the last point is added
        /// once, so n points yield per × (n - 1) + 1.
        /// </summary>
        private static List<Vector3> Spline(List<Vector3> p, int per)
        {
            List<Vector3> buf = new List<Vector3>();
            for (int s = 0; s < p.Count - 1; ++s)
            {
                Vector3 p0 = p[Mathf.Max(s - 1, 0)], p1 = p[s], p2 = p[s + 1], p3 = p[Mathf.Min(s + 2, p.Count - 1)];
                for (int i = 0; i < per; ++i)
                {
                    float u = (float)i / per, u2 = u * u, u3 = u2 * u;
                    buf.Add(0.5f * ((2f * p1) + (-p0 + p2) * u + (2f * p0 - 5f * p1 + 4f * p2 - p3) * u2 + (-p0 + 3f * p1 - 3f * p2 + p3) * u3));
                }
            }
            buf.Add(p[p.Count - 1]);
            return buf;
        }

        /// <summary>
        /// Builds a double-sided ribbon from edge lists a and b of equal length. Vertices are
        /// stored twice, once per face, so RecalculateNormals gives each side its own normals; u
        /// runs along the centreline's length and v is 1 on a and 0 on b. For 37 points this gives
        /// 148 vertices and 36 segments of 12 indices.
        /// </summary>
        private static void Strip(Mesh mesh, List<Vector3> a, List<Vector3> b, float tile, float uOffset = 0f)
        {
            int n = a.Count;
            Vector3[] v = new Vector3[n * 4];
            Vector2[] uv = new Vector2[n * 4];
            int[] t = new int[(n - 1) * 12];
            float[] acc = new float[n];
            for (int i = 1; i < n; ++i) acc[i] = acc[i - 1] + Vector3.Distance((a[i] + b[i]) * 0.5f, (a[i - 1] + b[i - 1]) * 0.5f);
            // A positive tile repeats the texture every tile of length; zero or less stretches one
            // copy over the whole strip, with a floor that avoids dividing by zero length.
            float per = tile > 0 ? 1f / tile : 1f / Mathf.Max(0.0001f, acc[n - 1]);
            for (int i = 0; i < n; ++i)
            {
                float du = acc[i] * per + uOffset;
                v[i * 2] = a[i]; v[i * 2 + 1] = b[i];
                uv[i * 2] = new Vector2(du, 1); uv[i * 2 + 1] = new Vector2(du, 0);
                // The second copy of the vertices starts at index 2n.
                v[2 * n + i * 2] = a[i]; v[2 * n + i * 2 + 1] = b[i];
                uv[2 * n + i * 2] = uv[i * 2]; uv[2 * n + i * 2 + 1] = uv[i * 2 + 1];
                if (i < n - 1)
                {
                    int p = i * 2, q = i * 2 + 1, r0 = i * 2 + 2, s = i * 2 + 3, o = i * 12, c = 2 * n;
                    // Front faces are p-r0-q and q-r0-s; the copy's triangles list the same
                    // corners in reverse winding.
                    t[o] = p; t[o + 1] = r0; t[o + 2] = q;
                    t[o + 3] = q; t[o + 4] = r0; t[o + 5] = s;
                    t[o + 6] = c + p; t[o + 7] = c + q; t[o + 8] = c + r0;
                    t[o + 9] = c + q; t[o + 10] = c + s; t[o + 11] = c + r0;
                }
            }
            mesh.Clear();
            mesh.vertices = v; mesh.uv = uv; mesh.triangles = t;
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
        }

        // Hides the harness shortly after the cart was last drawn.
        private void Update()
        {
            // Draw refreshes shownAt each frame it succeeds, so 0.2 s without it means drawing
            // stopped; since fresh needs over 0.3 s, drawing resumed between 0.2 and 0.3 s later
            // starts no new tie.
            if (root && root.activeSelf && Time.time - shownAt > 0.2f) root.SetActive(false);
        }

        private void OnDestroy()
        {
            // Destroying root removes the child objects together with their renderers.
            if (root) Destroy(root);
            // The meshes, materials and copied textures were made here, so they go too.
            foreach (UnityEngine.Object o in new UnityEngine.Object[] { beltMesh, strapMeshL, strapMeshR,
                         beltMat ? beltMat.mainTexture : null, strapMat ? strapMat.mainTexture : null, beltMat, strapMat })
                if (o) Destroy(o);
        }

        // Starts the tie clip on the upper body; legs and hips stay with the game's animation.
        private void StartTie()
        {
            // Cleared first so every early return leaves no tie running.
            tieStart = -1f;
            if (tie == null) tie = MountClip.For(-1, "CartTie");
            if (tie == null) return;
            if (tieBones == null)
            {
                // The binding and the upper-body mask are built once and reused for later ties; a
                // failed binding is tried again on the next tie.
                tieBones = tie.Bind(hips);
                if (tieBones == null) return;
                tieHips = System.Array.IndexOf(tie.Names, "Hips");
                tieUpper = new bool[tie.Names.Length];
                for (int i = 0; i < tie.Names.Length; i++)
                {
                    string n = tie.Names[i];
                    // Hips and any leg, foot or toe channel are left to the game's animation.
                    tieUpper[i] = n != "Hips" && !n.Contains("Leg") && !n.Contains("Foot") && !n.Contains("Toe");
                }
            }
            // Without a Hips channel PoseTie could not line the clip up with the body, so no tie
            // starts.
            if (tieHips < 0) return;
            tieStart = Time.time;
        }

        /// <summary>
        /// Scaled clip time since the tie started, or -1 with none.
        /// </summary>
        private float TieTime { get { return tieStart < 0 ? -1f : (Time.time - tieStart) * MotionSettings.CartTieRate(); } }

        private void PoseTie()
        {
            float clipT = TieTime;
            if (clipT < 0) return;
            // Reaching the clip's end clears the tie, which also ends the tie phases of the belt,
            // straps and ropes.
            if (clipT >= tie.End) { tieStart = -1f; return; }
            // The weight multiplies Body.Smooth over the clip's first 0.2 s by one minus
            // Body.Smooth over its last 0.35 s.
            float w = Body.Smooth(0f, 0.2f, clipT) * (1f - Body.Smooth(tie.End - 0.35f, tie.End, clipT));
            float ft = tie.Frame(clipT);
            // k and k2 are the keyframes around ft, with k2 clamped to the last, and kf is the
            // fraction between them.
            int k = (int)ft, k2 = Mathf.Min(k + 1, tie.Times.Length - 1);
            float kf = ft - k;
            // This rotation takes the clip's hips orientation to the live hips, so the clip's bone
            // rotations are re-based on where the body actually faces.
            Quaternion clipToWorld = hips.rotation * Quaternion.Inverse(Quaternion.Slerp(tie.Rotations[k, tieHips], tie.Rotations[k2, tieHips], kf));
            for (int i = 0; i < tieBones.Length; i++)
            {
                Transform b = tieBones[i];
                if (!b || !tieUpper[i]) continue;
                // Each upper-body bone is slerped from the Animator's pose toward the re-based
                // clip pose by w.
                b.rotation = Quaternion.Slerp(b.rotation, clipToWorld * Quaternion.Slerp(tie.Rotations[k, i], tie.Rotations[k2, i], kf), w);
            }
        }
    }
}
