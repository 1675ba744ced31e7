using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MissingAnimations {
  internal static class BedClips {
    // How close and how recent an enemy must be for the player to count as under attack from a bed.
    internal const float AlertRadius = 12f;
    /// <summary>
    /// Measured in seconds of Time.time.
    /// </summary>
    internal const float AlertMemory = 6f;

    // The clip is chosen per bed, from the name of the piece the bed belongs to.
    internal static string ForBed(Bed b) {
      if (!b) return null;
      Piece piece = b.GetComponentInParent<Piece>();
      string n = (piece ? piece.gameObject : b.transform.root.gameObject).name.ToLowerInvariant();
      // The result is a clip key. Any other name returns null, and the callers then leave that bed
      // to the game's own animation.
      if (n.StartsWith("piece_bed02")) return "piece_bed02";
      if (n.StartsWith("ashwood_bed")) return "ashwood_bed";
      if (n.StartsWith("bed")) return "bed";
      return null;
    }

    internal static Bed BedFor(Transform attach) {
      if (!attach) return null;
      // Inactive beds are included. A bed matches only if its m_spawnPoint is this exact
      // transform.
      Bed[] beds = attach.GetComponentsInParent<Bed>(true);
      for (int i = 0; i < beds.Length; ++i) if (beds[i] && beds[i].m_spawnPoint == attach) return beds[i];
      return null;
    }

    // Recent enemy attacks, by time and position, pruned by age.
    internal struct Hit { public float time; public Vector3 pos; }
    static readonly List<Hit> attacks = new List<Hit>();
    internal static void NoteAttack(Vector3 pos) {
      float now = Time.time;
      // Pruning happens only here, so Alert must still skip stale entries itself.
      attacks.RemoveAll(a => now - a.time > AlertMemory);
      // The list is capped at 64. Attacks beyond that within the window are dropped, and one
      // nearby entry is enough to alert.
      if (attacks.Count < 64) { Hit h; h.time = now; h.pos = pos; attacks.Add(h); }
    }
    // Under attack: a recent enemy attack swing close by, or an alerted enemy close by — checked at the
    // moment the player starts getting up, never cached.
    internal static bool Alert(Player p) {
      if (!p) return false;
      Vector3 pp = p.transform.position;
      float now = Time.time, r2 = AlertRadius * AlertRadius;
      foreach (Hit a in attacks) {
        if (now - a.time > AlertMemory) continue;
        Vector3 d = a.pos - pp;
        if (d.sqrMagnitude <= r2) return true;
      }
      foreach (Character c in Character.GetAllCharacters()) {
        // Players, tamed creatures and the dead never count.
        if (!c || c.IsPlayer() || c.IsTamed() || c.IsDead()) continue;
        Vector3 d = c.transform.position - pp;
        if (d.sqrMagnitude > r2) continue;
        BaseAI ai = c.GetBaseAI();
        if (ai && BaseAI.IsEnemy(c, p) && ai.IsAlerted()) return true;
      }
      return false;
    }
  }

  // Records every enemy attack that starts while the local player is in a bed or attached.
  [HarmonyPatch(typeof(Humanoid), "StartAttack")]
  static class BedAttackWatchPatch {
    static void Postfix(Humanoid __instance, Character target, bool __result) {
      try {
        // Only attacks that actually started, by untamed non-players, are recorded.
        if (!__result || !__instance || __instance.IsPlayer() || __instance.IsTamed()) return;
        Player p = Player.m_localPlayer;
        // Attacks are ignored unless the player is in a bed or attached, which keeps the list
        // small.
        if (!p || !(p.InBed() || p.IsAttached())) return;
        if (!BaseAI.IsEnemy(__instance, p)) return;
        BedClips.NoteAttack(__instance.transform.position);
      } catch { }
    }
  }

  [HarmonyPatch(typeof(Bed), "Interact")]
  static class BedLiePatch {
    /// <summary>
    /// Harmony's __state holds one value, so the rotation lives here. The Prefix and Postfix of a
    /// single call always pair up on the game's thread.
    /// </summary>
    static Quaternion preRot;

    static bool Prefix(Bed __instance, Humanoid human, bool repeat, out Vector3 __state) {
      Player lp = Player.m_localPlayer;
      bool mine = lp && !lp.IsAttached() && human == lp;
      // An x of NaN marks a call that is not the local player's, or one already taken over by the
      // approach; the Postfix skips it.
      __state = mine ? lp.transform.position : new Vector3(float.NaN, 0, 0);
      preRot = mine ? lp.transform.rotation : Quaternion.identity;
      try {
        // repeat and Sleeper.Bypass skip the approach, so only a fresh interaction can start one.
        if (mine && !repeat && !Sleeper.Bypass && MotionSettings.Mine(MotionSettings.BedEnabled) && BedClips.ForBed(__instance) != null) {
          Sleeper s = lp.GetComponent<Sleeper>();
          // Returning false skips the game's Interact while the Sleeper walks the player to the
          // bed.
          if (s && s.NeedsApproach(__instance)) { s.Approach(__instance); __state = new Vector3(float.NaN, 0, 0); return false; }
        }
      } catch (System.Exception e) { Debug.LogWarning("[MissingAnimations] Bed approach failed: " + e); }
      return true;
    }

    static void Postfix(Bed __instance, Vector3 __state) {
      try {
        Player lp = Player.m_localPlayer;
        if (!lp || float.IsNaN(__state.x) || !MotionSettings.Mine(MotionSettings.BedEnabled)) return;
        // Lie runs only if the game really attached the player to this bed's spawn point.
        if (!lp.IsAttached() || !__instance.m_spawnPoint || lp.GetAttachPoint() != __instance.m_spawnPoint) return;
        Sleeper s = lp.GetComponent<Sleeper>();
        if (s) s.Lie(__instance, __state, preRot);
      } catch (System.Exception e) { Debug.LogWarning("[MissingAnimations] Bed animation failed, using the game's: " + e); }
    }
  }

  [HarmonyPatch(typeof(Player), "AttachStop")]
  static class BedRisePatch {
    /// <summary>
    /// The attach point is captured before AttachStop clears it, and only for beds that have a
    /// clip.
    /// </summary>
    static void Prefix(Player __instance, out Transform __state) {
      __state = null;
      try {
        if (__instance != Player.m_localPlayer || !__instance.IsAttached() || !MotionSettings.Mine(MotionSettings.BedEnabled)) return;
        Transform attach = __instance.GetAttachPoint();
        if (BedClips.ForBed(BedClips.BedFor(attach)) != null) __state = attach;
      } catch (System.Exception e) { Debug.LogWarning("[MissingAnimations] Bed get-up check failed: " + e); __state = null; }
    }

    static void Postfix(Player __instance, Transform __state) {
      try {
        // If the player is still attached, the stop did not happen and no get-up plays.
        if (!__state || __instance.IsAttached()) return;
        Sleeper s = __instance.GetComponent<Sleeper>();
        if (s) s.Rise(__state);
      } catch (System.Exception e) { Debug.LogWarning("[MissingAnimations] Bed get-up animation failed: " + e); }
    }
  }

  // Steers the local player while approaching a bed, cancels the approach when the player moves or acts,
  // and lets movement walk out of the bed.
  [HarmonyPatch(typeof(Player), "SetControls")]
  static class BedApproachControlsPatch {
    static void Postfix(Player __instance, Vector3 movedir, bool attack, bool secondaryAttack, bool block, bool jump, bool crouch, bool dodge) {
      if (__instance != Player.m_localPlayer) return;
      Sleeper s = __instance.GetComponent<Sleeper>();
      if (!s) return;
      // Any movement calls WalkOut, whether or not an approach is running.
      if (movedir.sqrMagnitude > 0.01f) s.WalkOut();
      if (!s.Approaching) return;
      // Any movement or action input cancels the approach and hands control back to the player.
      if (movedir.sqrMagnitude > 0.01f || attack || secondaryAttack || block || jump || crouch || dodge) { s.CancelApproach(); return; }
      // This runs after the game's SetControls, so it overrides the move direction the game just
      // set.
      __instance.SetMoveDir(s.ApproachDir());
    }
  }

  // Finishes the bed get-up late in the frame.
  [DefaultExecutionOrder(29000)]
  sealed class SleeperLate : MonoBehaviour {
    Sleeper s;
    /// <summary>
    /// The component is looked up again until one is found, then cached.
    /// </summary>
    void LateUpdate() { if (!s) s = GetComponent<Sleeper>(); if (s) s.RiseLate(); }
  }
}
