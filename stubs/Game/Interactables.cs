// Stand-in for the game's seats and vehicles: Piece, Chair, Bed, Sadle, ShipControlls, Ship, Ladder and Vagon.
using System.Runtime.CompilerServices;
using UnityEngine;

// Marks the root of a built piece; its name says what it is.
public class Piece : MonoBehaviour { }

public class Chair : MonoBehaviour {
    public Transform m_attachPoint;
    public string m_attachAnimation = "attach_chair";
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    public bool m_inShip;

    // Sits the player down on the attach point (not on a held key).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool hold, bool alt) {
        Player player = human as Player;
        if (hold || !player || IsInUse()) return false;
        player.AttachStart(m_attachPoint, null, false, false, m_inShip, m_attachAnimation, m_detachOffset);
        return player.IsAttached();
    }

    public bool IsInUse() => Player.GetAllPlayers().Exists(p => p.IsAttached() && p.GetAttachPoint() == m_attachPoint);
}

public class Bed : MonoBehaviour {
    public Transform m_spawnPoint;
    // Stand-in for what the game keeps in the bed's ZDO and the player's profile: who owns the bed, and the bed that is
    // the local player's spawn point.
    public Player m_owner;
    public static Bed m_current;

    bool IsMine() => m_owner && m_owner == Player.m_localPlayer;
    public bool IsCurrent() => IsMine() && m_current == this;

    // An unowned bed is claimed, an own bed becomes the spawn point, and the current one is slept in when it is time.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool repeat, bool alt) {
        Player player = human as Player;
        if (repeat || !player) return false;
        if (!m_owner) m_owner = player;
        if (!IsMine()) return false;
        if (!IsCurrent()) { m_current = this; return true; }
        if (!EnvMan.CanSleep()) return false;
        player.AttachStart(m_spawnPoint, gameObject, true, true, false, "attach_bed", new Vector3(0f, 0.5f, 0f));
        return false;
    }
}

public class Sadle : MonoBehaviour, IDoodadController {
    public Transform m_attachPoint;
    public string m_attachAnimation = "attach_lox";
    public Vector3 m_detachOffset = new Vector3(1f, 0f, 0f);
    Character m_character;

    public Character GetCharacter() => m_character ? m_character : m_character = GetComponentInParent<Character>();

    // The mount's owner answers the ride request; granted, the local player mounts.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestRespons(long sender, bool granted) {
        Player player = Player.m_localPlayer;
        if (!granted || !player || !GetCharacter()) return;
        player.AttachStart(m_attachPoint, m_character.gameObject, false, false, false, m_attachAnimation, m_detachOffset);
        if (player.IsAttached()) player.m_doodadController = this;
    }

    // The rider's movement walks the mount.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block) {
        if (GetCharacter()) m_character.SetMoveDir(moveDir);
    }
}

public class ShipControlls : MonoBehaviour, IDoodadController {
    public Transform m_attachPoint;
    public Ship m_ship;
    public string m_attachAnimation = "attach_chair";
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);

    void Awake() { if (!m_ship) m_ship = GetComponentInParent<Ship>(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestRespons(long sender, bool granted) {
        Player player = Player.m_localPlayer;
        if (!granted || !player) return;
        player.AttachStart(m_attachPoint, null, false, false, true, m_attachAnimation, m_detachOffset);
        if (player.IsAttached()) player.m_doodadController = this;
    }

    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block) {
        if (m_ship) m_ship.ApplyControlls(moveDir);
    }
}

public class Ship : MonoBehaviour {
    public enum Speed { Back = 1, Slow }
    public Transform m_rudderObject;
    public float m_rudderRotationMax = 30f;
    float m_rudderValue, m_rudderPaddleTimer;
    Speed m_speed;

    // Stand-in steering from the helm: sideways turns the rudder (-1..1), forward rows slowly, back backs.
    internal void ApplyControlls(Vector3 dir) {
        m_rudderValue = Mathf.Clamp(m_rudderValue + dir.x * Time.deltaTime, -1f, 1f);
        if (dir.z > 0.1f) m_speed = Speed.Slow; else if (dir.z < -0.1f) m_speed = Speed.Back;
    }

    void Update() {
        bool steered = Player.GetAllPlayers().Exists(p => p.IsAttached() && p.m_doodadController is ShipControlls c && c.m_ship == this);
        UpdateRudder(Time.deltaTime, steered);
    }

    // The rudder turns with the wheel; at slow and back speed it also sways with the paddle strokes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRudder(float dt, bool haveControllingPlayer) {
        if (!m_rudderObject) return;
        Quaternion q = Quaternion.Euler(0f, m_rudderRotationMax * -m_rudderValue, 0f);
        m_rudderPaddleTimer += dt;
        if (haveControllingPlayer && (m_speed == Speed.Slow || m_speed == Speed.Back)) {
            float sway = m_speed == Speed.Slow ? Mathf.Sin(m_rudderPaddleTimer * 6f) * 20f : Mathf.Sin(m_rudderPaddleTimer * -3f) * 40f;
            q *= Quaternion.Euler(0f, sway, 0f);
        }
        m_rudderObject.localRotation = Quaternion.Slerp(m_rudderObject.localRotation, q, 0.5f);
    }
}

public class Ladder : MonoBehaviour {
    public Transform m_targetPos;

    // Climbing is a step: the character is put on the target spot.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt) {
        if (hold || !character || !m_targetPos) return false;
        character.Teleport(m_targetPos.position, m_targetPos.rotation);
        return false;
    }
}

public class Vagon : MonoBehaviour {
    public Transform m_lineAttachPoints0, m_lineAttachPoints1;
    public Vector3 m_lineAttachOffset = new Vector3(0f, 1f, 0f);
    LineRenderer m_lineRenderer;
    Character m_puller;

    void Awake() {
        m_lineRenderer = GetComponent<LineRenderer>();
        if (!m_lineRenderer) m_lineRenderer = gameObject.AddComponent<LineRenderer>();
    }

    // Stand-in only: hitches the cart to a player (null unhitches).
    public void AttachTo(Player player) => m_puller = player;
    public bool IsAttached(Character character) => m_puller && m_puller == character;

    // The rope runs from one shaft to the puller and back to the other.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void LateUpdate() {
        bool on = m_puller && m_lineAttachPoints0 && m_lineAttachPoints1;
        m_lineRenderer.enabled = on;
        if (!on) return;
        m_lineRenderer.positionCount = 3;
        m_lineRenderer.SetPositions(new[] { m_lineAttachPoints0.position, m_puller.transform.position + m_lineAttachOffset, m_lineAttachPoints1.position });
    }
}
