// Stand-in for the game's world services: GameCamera, EnvMan, ZoneSystem, Floating, ZInput, Pathfinding and VisEquipment.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class GameCamera : MonoBehaviour {
    public static GameCamera instance;
    public float m_distance = 4f;
    Vector3 m_currentBaseOffset, m_offsetBaseVel, m_playerPos;

    void Awake() => instance = this;

    // Follows the local player: its place plus the eased base offset, m_distance behind along the camera's forward.
    void LateUpdate() {
        Player player = Player.m_localPlayer;
        if (!player) return;
        m_playerPos = player.transform.position;
        UpdateBaseOffset(player, Time.deltaTime);
        transform.position = m_playerPos + m_currentBaseOffset - transform.forward * m_distance;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateBaseOffset(Player player, float dt) {
        Vector3 was = m_currentBaseOffset;
        m_currentBaseOffset = Vector3.Lerp(was, GetCameraBaseOffset(player), 1f - Mathf.Exp(-dt / 0.1f));
        m_offsetBaseVel = dt > 0f ? (m_currentBaseOffset - was) / dt : Vector3.zero;
    }

    // The eyes, seen from the player's feet.
    [MethodImpl(MethodImplOptions.NoInlining)]
    Vector3 GetCameraBaseOffset(Player player) =>
        player.m_eye ? player.m_eye.position - player.transform.position : Vector3.up * 1.6f;
}

public class EnvMan : MonoBehaviour {
    static EnvMan s_instance;
    public static EnvMan instance => s_instance ? s_instance : s_instance = new GameObject("_EnvMan").AddComponent<EnvMan>();
    // Stand-in for the time of day: whether it is late enough to sleep.
    public bool m_canSleep = true;
    public static bool CanSleep() => instance.m_canSleep;
}

public class ZoneSystem : MonoBehaviour {
    static ZoneSystem s_instance;
    public static ZoneSystem instance => s_instance ? s_instance : s_instance = new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
    // The sea's surface; the stand-in's default -10000 means there is no water.
    public float m_waterLevel = -10000f;

    // The terrain under p, straight down from high above.
    public bool GetGroundHeight(Vector3 p, out float height) {
        bool hit = Physics.Raycast(new Vector3(p.x, 10000f, p.z), Vector3.down, out RaycastHit h, 20000f, LayerMask.GetMask("terrain"), QueryTriggerInteraction.Ignore);
        height = hit ? h.point.y : p.y;
        return hit;
    }
}

public enum LiquidType { All = 2 }

public static class Floating {
    // A flat sea without waves.
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All) => ZoneSystem.instance.m_waterLevel;
}

public static class ZInput {
    // Stand-in input state, set by the host or a test.
    public static readonly HashSet<string> m_buttons = new HashSet<string>();
    public static float m_joyLeftStickX;
    public static bool GetButton(string name) => m_buttons.Contains(name);
    public static float GetJoyLeftStickX() => m_joyLeftStickX;
}

public class Pathfinding : MonoBehaviour {
    public enum AgentType { Humanoid }
    public static Pathfinding instance;
    void Awake() => instance = this;

    // The stand-in has no navigation mesh: the path is the straight way.
    public bool GetPath(Vector3 from, Vector3 to, List<Vector3> path, AgentType agentType, bool requireFullPath = false, bool cleanup = true, bool havePartialPath = false) {
        path.Clear();
        path.Add(from);
        path.Add(to);
        return true;
    }
}

public class VisEquipment : MonoBehaviour {
    Player m_playerComponent;
    // Stand-in for the inventory: the hashes of the items worn (0 = none).
    public int m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem, m_capeItem, m_backpackItem;
    // What is shown.
    public int m_currentChestItemHash, m_currentLegItemHash, m_currentHelmetItemHash, m_currentShoulderItemHash, m_currentUtilityItemHash,
        m_currentTrinketItemHash, m_currentCapeItemHash, m_currentBackpackItemHash;

    void Awake() => m_playerComponent = GetComponent<Player>();

    void LateUpdate() {
        SetChestEquipped(m_chestItem);
        SetLegEquipped(m_legItem);
        SetHelmetEquipped(m_helmetItem);
        SetShoulderEquipped(m_shoulderItem);
        SetUtilityEquipped(m_utilityItem);
        SetTrinketEquipped(m_trinketItem);
        SetBackEquipped(m_capeItem, m_backpackItem);
    }

    static bool Show(ref int shown, int hash) {
        if (shown == hash) return false;
        shown = hash;
        return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)] bool SetChestEquipped(int hash) => Show(ref m_currentChestItemHash, hash);
    [MethodImpl(MethodImplOptions.NoInlining)] bool SetLegEquipped(int hash) => Show(ref m_currentLegItemHash, hash);
    [MethodImpl(MethodImplOptions.NoInlining)] bool SetHelmetEquipped(int hash) => Show(ref m_currentHelmetItemHash, hash);
    [MethodImpl(MethodImplOptions.NoInlining)] bool SetShoulderEquipped(int hash) => Show(ref m_currentShoulderItemHash, hash);
    [MethodImpl(MethodImplOptions.NoInlining)] bool SetUtilityEquipped(int hash) => Show(ref m_currentUtilityItemHash, hash);
    [MethodImpl(MethodImplOptions.NoInlining)] bool SetTrinketEquipped(int hash) => Show(ref m_currentTrinketItemHash, hash);
    [MethodImpl(MethodImplOptions.NoInlining)] bool SetBackEquipped(int cape, int backpack) =>
        Show(ref m_currentCapeItemHash, cape) | Show(ref m_currentBackpackItemHash, backpack);
}
