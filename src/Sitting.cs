using HarmonyLib;
using UnityEngine;

namespace MissingAnimations
{
    // Sitting down: if the player is not yet at the chair, walk them to it
    // first; once the chair has accepted them, play the sit-down animation.
    [HarmonyPatch(typeof(Chair), nameof(Chair.Interact))]
    internal static class SeatSitPatch
    {
        /// <summary>
        /// The rotation is kept here because __state already carries the position, so each Prefix
        /// must be followed by its own Postfix.
        /// </summary>
        private static Quaternion preRot;

        // Remembers where the local player stood before the chair moved them.
        // A NaN x in the state means there is nothing to animate afterwards.
        private static bool Prefix(Chair __instance, Humanoid human, bool hold, out Vector3 __state)
        {
            Player player = human as Player;
            bool free = player && player == Player.m_localPlayer && !player.IsAttached();
            __state = free ? player.transform.position : new Vector3(float.NaN, 0f, 0f);
            preRot = free ? player.transform.rotation : Quaternion.identity;
            try
            {
                if (free && !hold && !Sitter.Bypass && SeatClips.On(__instance))
                {
                    Sitter sitter = player.GetComponent<Sitter>();
                    if (sitter && sitter.NeedsApproach(__instance))
                    {
                        sitter.Approach(__instance);
                        // Harmony still runs the Postfix when this Prefix skips Interact, so the
                        // NaN stops it animating a sit that never happened.
                        __state = new Vector3(float.NaN, 0f, 0f);
                        return false;
                    }
                }
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[MissingAnimations] Chair approach failed: " + e);
            }
            // On failure the game's own Interact still runs.
            return true;
        }

        // Runs once the chair has accepted the player and put them in it.
        private static void Postfix(Chair __instance, Humanoid human, Vector3 __state)
        {
            try
            {
                Player player = human as Player;
                if (!player || float.IsNaN(__state.x) || !SeatClips.On(__instance)) return;
                // The chair can leave the player unseated, so animate only if they ended up on
                // this chair's attach point.
                if (!player.IsAttached() || player.GetAttachPoint() != __instance.m_attachPoint) return;
                Sitter sitter = player.GetComponent<Sitter>();
                if (sitter) sitter.Sit(__instance.m_attachPoint, __state, preRot);
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[MissingAnimations] Chair animation failed, using the game's: " + e);
            }
        }
    }

    // Standing up: when the game puts the player back on their feet, run the
    // stand-up animation instead.
    [HarmonyPatch(typeof(Player), nameof(Player.AttachStop))]
    internal static class SeatStandPatch
    {
        // Remembers the attach point of the local player while they are
        // attached to a chair that has animations.
        private static void Prefix(Player __instance, out Transform __state)
        {
            __state = null;
            try
            {
                // The attach point must be read before AttachStop runs, because afterwards the
                // player is no longer attached.
                if (__instance != Player.m_localPlayer || !__instance.IsAttached()) return;
                Transform point = __instance.GetAttachPoint();
                if (SeatClips.On(SeatClips.ChairFor(point))) __state = point;
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[MissingAnimations] Chair stand-up check failed: " + e);
                __state = null;
            }
        }

        private static void Postfix(Player __instance, Transform __state)
        {
            try
            {
                // Stand up only if the stop actually detached the player, and never for a dead
                // one.
                if (!__state || __instance.IsAttached() || __instance.IsDead()) return;
                Sitter sitter = __instance.GetComponent<Sitter>();
                if (sitter) sitter.Stand(__state);
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[MissingAnimations] Chair stand-up animation failed: " + e);
            }
        }
    }

    // Approaching the chair: while the player is being walked to a seat,
    // the walk keeps steering them; any movement key or action cancels it.
    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    internal static class SeatApproachControlsPatch
    {
        private static void Postfix(Player __instance, Vector3 movedir,
            bool attack, bool secondaryAttack, bool block, bool jump, bool crouch, bool dodge)
        {
            if (__instance != Player.m_localPlayer) return;
            Sitter sitter = __instance.GetComponent<Sitter>();
            if (!sitter) return;

            if (movedir.sqrMagnitude > 0.01f) sitter.WalkOut();
            if (!sitter.Approaching) return;

            // A squared length of 0.01 is a stick length of 0.1, so smaller drift does not cancel.
            if (movedir.sqrMagnitude > 0.01f | attack | secondaryAttack | block | jump | crouch | dodge)
                sitter.CancelApproach();
            else
                __instance.SetMoveDir(sitter.ApproachDir());
        }
    }
}
