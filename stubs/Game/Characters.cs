// Stand-in for the game's creatures: Character, Humanoid, Player (with a stand-in spawner and rig), BaseAI and MonsterAI.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour {
    const float SwimDepth = 1.3f;   // the chest: deeper water than this floats the character
    static readonly List<Character> s_characters = new List<Character>();
    protected GameObject m_visual;
    protected Rigidbody m_body;
    protected ZNetView m_nview;
    protected ZSyncAnimation m_zanim;
    protected float m_maxAirAltitude;
    protected Vector3 m_moveDir;
    public Transform m_eye;
    public float m_walkSpeed = 2f, m_jumpForce = 8f, m_jumpForceForward = 2f;
    // Stand-in state the game keeps in health, taming and status effects.
    public bool m_dead, m_tamed, m_staggering;

    public static List<Character> GetAllCharacters() => s_characters;

    protected virtual void Awake() {
        m_visual = Array.Find(GetComponentsInChildren<Transform>(true), t => t.parent == transform && t.name == "Visual")?.gameObject;
        m_body = GetComponent<Rigidbody>();
        m_nview = GetComponent<ZNetView>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_maxAirAltitude = transform.position.y;
        s_characters.Add(this);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    // Only the owning copy moves; walks on the ground, swims at chest depth.
    protected virtual void Update() {
        if (m_nview && !m_nview.IsOwner()) return;
        bool ground = IsOnGround(), swim = IsSwimming();
        Vector3 p = transform.position;
        if (swim && (!m_body || !m_body.isKinematic)) {
            p.y = Floating.GetLiquidLevel(p) - SwimDepth;
            if (m_body && m_body.linearVelocity.y < 0f) m_body.linearVelocity = Vector3.Scale(m_body.linearVelocity, new Vector3(1f, 0f, 1f));
        }
        Vector3 d = new Vector3(m_moveDir.x, 0f, m_moveDir.z);
        if ((ground || swim) && !IsAttached() && !IsDead()) {
            p += d * (m_walkSpeed * Time.deltaTime);
            if (d.sqrMagnitude > 1e-4f) transform.rotation = Quaternion.LookRotation(d, Vector3.up);
        }
        transform.position = p;
        m_maxAirAltitude = ground ? p.y : Mathf.Max(m_maxAirAltitude, p.y);
    }

    // Stand-in for the game's transform sync: the owner writes its place to the ZDO, other copies follow it.
    protected virtual void LateUpdate() {
        ZDO z = m_nview ? m_nview.GetZDO() : null;
        if (z == null) return;
        if (m_nview.IsOwner()) { z.m_position = transform.position; z.m_rotation = transform.rotation; } else { transform.position = z.m_position; transform.rotation = z.m_rotation; }
    }

    internal void Teleport(Vector3 position, Quaternion rotation) {
        transform.position = position;
        transform.rotation = rotation;
        if (m_body) m_body.linearVelocity = Vector3.zero;
        m_maxAirAltitude = position.y;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Jump(bool force = false) {
        if (!m_body || IsAttached() || IsDead() || !force && !IsOnGround()) return;
        Vector3 v = m_body.linearVelocity;
        v.y = Mathf.Max(v.y, 0f) + m_jumpForce;
        m_body.linearVelocity = v + m_moveDir * m_jumpForceForward;
    }

    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;

    // A short ray down from the feet finds something that is not a character.
    public bool IsOnGround() {
        foreach (RaycastHit h in Physics.RaycastAll(transform.position + Vector3.up * 0.1f, Vector3.down, 0.2f, -1, QueryTriggerInteraction.Ignore))
            if (h.collider && !h.collider.GetComponentInParent<Character>()) return true;
        return false;
    }
    public bool InWater() => Floating.GetLiquidLevel(transform.position) > transform.position.y;
    public bool IsSwimming() => Floating.GetLiquidLevel(transform.position) - transform.position.y > SwimDepth - 0.05f;
    public bool IsDead() => m_dead;
    public bool IsTamed() => m_tamed;
    public bool IsStaggering() => m_staggering;
    public virtual bool IsPlayer() => false;
    public virtual bool IsEncumbered() => false;
    public virtual bool IsDebugFlying() => false;
    public virtual bool IsAttached() => false;
    public BaseAI GetBaseAI() => GetComponent<BaseAI>();
}

public class Humanoid : Character {
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack) => !IsDead() && !IsAttached() && !IsStaggering();
}

// What a player attached to a saddle or a helm steers.
public interface IDoodadController {
    void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block);
}

public class Player : Humanoid {
    static readonly List<Player> s_players = new List<Player>();
    public static Player m_localPlayer;
    // Stand-in state the game derives from the inventory and the console.
    public bool m_encumbered, m_debugFly;
    bool m_attached, m_inBed;
    Transform m_attachPoint;
    Vector3 m_detachOffset;
    string m_attachAnimation = "";
    internal IDoodadController m_doodadController;

    public static List<Player> GetAllPlayers() => s_players;

    protected override void Awake() { base.Awake(); s_players.Add(this); }
    protected override void OnDestroy() { base.OnDestroy(); s_players.Remove(this); }

    // While attached the player sits on its attach point.
    protected override void LateUpdate() {
        if (m_attached) {
            if (m_attachPoint) Teleport(m_attachPoint.position, m_attachPoint.rotation); else AttachStop();
        }
        base.LateUpdate();
    }

    public override bool IsPlayer() => true;
    public override bool IsEncumbered() => m_encumbered;
    public override bool IsDebugFlying() => m_debugFly;
    public override bool IsAttached() => m_attached;
    public Transform GetAttachPoint() => m_attachPoint;
    public bool InBed() => m_attached && m_inBed;

    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset) {
        if (m_attached || !attachPoint) return;
        m_attached = true;
        m_inBed = isBed;
        m_attachPoint = attachPoint;
        m_detachOffset = detachOffset;
        m_attachAnimation = attachAnimation;
        m_moveDir = Vector3.zero;
        if (m_zanim) m_zanim.SetBool(attachAnimation, true);
        if (m_body) m_body.isKinematic = true;
        Teleport(attachPoint.position, attachPoint.rotation);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AttachStop() {
        if (!m_attached) return;
        if (m_attachPoint) Teleport(m_attachPoint.TransformPoint(m_detachOffset), transform.rotation);
        if (m_zanim) m_zanim.SetBool(m_attachAnimation, false);
        if (m_body) m_body.isKinematic = false;
        m_attached = m_inBed = false;
        m_attachPoint = null;
        m_doodadController = null;
    }

    // Attached: a saddle or helm takes the movement, jump or crouch leaves; any other seat is left by moving.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold,
        bool jump, bool crouch, bool run, bool autoRun, bool dodge) {
        if (m_attached) {
            if (!jump && !crouch && (m_doodadController != null || movedir == Vector3.zero)) {
                m_doodadController?.ApplyControlls(movedir, transform.forward, run, autoRun, blockHold);
                return;
            }
            AttachStop();
            jump = false;
        }
        m_moveDir = movedir;
        if (jump) Jump();
    }

    // Stand-in only: a player with a humanoid rig facing +z (right side at +x), its body, capsule and network view.
    // The first one spawned becomes the local player.
    public static Player Spawn(Vector3 position, Quaternion rotation) {
        var go = new GameObject("Player") { layer = LayerMask.NameToLayer("character") };
        go.transform.position = position;
        go.transform.rotation = rotation;
        var bones = new Dictionary<string, Transform> { ["Visual"] = Bone("Visual", go.transform, Vector3.zero) };
        foreach (var (n, p, x, y, z) in s_rig) {
            bones[n] = Bone(n, bones[p], new Vector3(x, y, z));
            string r = n.Replace("Left", "Right");
            if (r != n) bones[r] = Bone(r, bones[p.Replace("Left", "Right")], new Vector3(-x, y, z));
        }
        bones["Visual"].gameObject.AddComponent<Animator>();
        Transform eye = Bone("EyePos", bones["Head"], new Vector3(0f, 0.08f, 0.1f));
        go.AddComponent<Rigidbody>();
        var capsule = go.AddComponent<CapsuleCollider>();
        capsule.height = 1.8f;
        capsule.radius = 0.3f;
        capsule.center = new Vector3(0f, 0.9f, 0f);
        go.AddComponent<ZNetView>();
        go.AddComponent<ZSyncAnimation>();
        Player player = go.AddComponent<Player>();
        player.m_eye = eye;
        go.AddComponent<VisEquipment>();
        if (!m_localPlayer) m_localPlayer = player;
        return player;
    }

    // Stand-in only: another client's copy of `of`, sharing its ZDO without owning it; it follows the owner's place.
    public static Player SpawnRemote(Player of) {
        Player copy = Spawn(of.transform.position, of.transform.rotation);
        copy.m_nview.Share(of.m_nview.GetZDO());
        copy.m_body.isKinematic = true;
        return copy;
    }

    static Transform Bone(string name, Transform parent, Vector3 local) {
        Transform t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.localPosition = local;
        return t;
    }

    // Name, parent, local offset; each Left bone gets a Right twin mirrored in x.
    static readonly (string, string, float, float, float)[] s_rig = {
        ("Hips", "Visual", 0f, 1f, 0f), ("Spine", "Hips", 0f, 0.1f, 0f), ("Spine1", "Spine", 0f, 0.15f, 0f),
        ("Spine2", "Spine1", 0f, 0.15f, 0f), ("Neck", "Spine2", 0f, 0.15f, 0f), ("Head", "Neck", 0f, 0.1f, 0f),
        ("LeftShoulder", "Spine2", -0.05f, 0.12f, 0f), ("LeftArm", "LeftShoulder", -0.12f, 0f, 0f),
        ("LeftForeArm", "LeftArm", -0.28f, 0f, 0f), ("LeftHand", "LeftForeArm", -0.25f, 0f, 0f),
        ("LeftHandIndex1", "LeftHand", -0.09f, 0f, 0.03f), ("LeftHandMiddle1", "LeftHand", -0.1f, 0f, 0f),
        ("LeftHandPinky1", "LeftHand", -0.08f, 0f, -0.03f), ("LeftUpLeg", "Hips", -0.1f, -0.05f, 0f),
        ("LeftLeg", "LeftUpLeg", 0f, -0.43f, 0f), ("LeftFoot", "LeftLeg", 0f, -0.42f, 0f), ("LeftToeBase", "LeftFoot", 0f, -0.07f, 0.14f),
    };
}

public class BaseAI : MonoBehaviour {
    public bool m_alerted;
    public bool IsAlerted() => m_alerted;
    public void StopMoving() { Character c = GetComponent<Character>(); if (c) c.SetMoveDir(Vector3.zero); }

    // Stand-in factions: players against untamed creatures.
    public static bool IsEnemy(Character a, Character b) =>
        a && b && a != b && a.IsPlayer() != b.IsPlayer() && !(a.IsPlayer() ? b : a).IsTamed();
}

public class MonsterAI : BaseAI { }
