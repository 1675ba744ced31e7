/*
 * Harmony patches that tie the local player's climb, boarding and dismount motions into saddle
 * mounting and the game camera. When the saddle answers a mount request, the prefix records the
 * player's position and snapshots the Climber before the game attaches them. The postfix then
 * starts the climb from there once the player is attached to that saddle. While a climb runs the
 * mount's controls are skipped and both camera methods take their offset from the Climber;
 * otherwise ShipBoarder and Dismounter may set or shift it.
 */
using HarmonyLib;
using UnityEngine;

namespace MissingAnimations
{
    // When the saddle grants the mount request, the local player's position from before attaching is
    // handed to the climb so it can play from there.
    [HarmonyPatch(typeof(Sadle), "RPC_RequestRespons")]
    internal static class SaddleResponsePatch
    {
        private static void Prefix(Sadle __instance, bool granted, out Vector3 __state)
        {
            Player p = Player.m_localPlayer;
            // A NaN x marks that there was no unattached local player, so the postfix does
            // nothing.
            __state = p != null && !p.IsAttached() ? p.transform.position : new Vector3(float.NaN, 0, 0);
            if (p != null && !p.IsAttached())
            {
                Climber climber = p.GetComponent<Climber>();
                if (climber != null) climber.Snapshot();
            }
        }

        private static void Postfix(Sadle __instance, Vector3 __state)
        {
            Player p = Player.m_localPlayer;
            if (p == null || float.IsNaN(__state.x) || !MotionSettings.Mine(MotionSettings.ClimbEnabled)) return;
            // The climb plays only if the response actually attached the player to this saddle's
            // attach point.
            if (!p.IsAttached() || p.GetAttachPoint() != __instance.m_attachPoint) return;
            Climber climber = p.GetComponent<Climber>();
            if (climber != null) climber.Play(__instance, __state);
        }
    }

    // The climb owns the body while it lasts: the mount's own controls are skipped meanwhile.
    [HarmonyPatch(typeof(Sadle), "ApplyControlls")]
    internal static class SaddleControlsPatch
    {
        private static bool Prefix()
        {
            Player p = Player.m_localPlayer;
            Climber climber = p ? p.GetComponent<Climber>() : null;
            // Returning false makes Harmony skip the game's method.
            return climber == null || !climber.Climbing;
        }
    }

    [HarmonyPatch(typeof(GameCamera), "GetCameraBaseOffset")]
    internal static class CameraClimbPatch
    {
        private static void Postfix(Player player, ref Vector3 __result)
        {
            // Only the local player's camera is changed.
            if (!player || player != Player.m_localPlayer) return;
            Climber climber = player.GetComponent<Climber>();
            // A climb replaces the offset outright; otherwise a dismount offset is subtracted.
            if (climber != null && climber.Climbing) { __result = climber.OffsetCamera(); return; }
            Dismounter d = player.GetComponent<Dismounter>();
            if (d != null) __result -= d.Offset;
        }
    }

    // While climbing, boarding or dismounting, the camera offset is set directly and its smoothing
    // velocity cleared, so the camera does not jump.
    [HarmonyPatch(typeof(GameCamera), "UpdateBaseOffset")]
    internal static class CameraNoJumpPatch
    {
        /// <summary>
        /// Harmony accessors for the camera's private current offset, offset velocity and player
        /// position.
        /// </summary>
        private static readonly AccessTools.FieldRef<GameCamera, Vector3> fOffset = AccessTools.FieldRefAccess<GameCamera, Vector3>("m_currentBaseOffset");
        private static readonly AccessTools.FieldRef<GameCamera, Vector3> fVel = AccessTools.FieldRefAccess<GameCamera, Vector3>("m_offsetBaseVel");
        private static readonly AccessTools.FieldRef<GameCamera, Vector3> fPos = AccessTools.FieldRefAccess<GameCamera, Vector3>("m_playerPos");

        private static void Postfix(GameCamera __instance, Player player)
        {
            if (!player || player != Player.m_localPlayer) return;
            Climber climber = player.GetComponent<Climber>();
            // Climbing takes precedence, then boarding, then dismounting; only the first that
            // applies sets the offset.
            if (climber != null && climber.Climbing) { fOffset(__instance) = climber.OffsetCamera(); fVel(__instance) = Vector3.zero; return; }
            Vector3 at;
            ShipBoarder b = player.GetComponent<ShipBoarder>();
            // Boarding and dismount targets are world positions, so the camera's player position
            // is subtracted to get an offset.
            if (b && b.CameraTarget(out at)) { fOffset(__instance) = at - fPos(__instance); fVel(__instance) = Vector3.zero; return; }
            Dismounter d = player.GetComponent<Dismounter>();
            if (d != null && d.DismountCamera(out at)) { fOffset(__instance) = at - fPos(__instance); fVel(__instance) = Vector3.zero; }
        }
    }
}
