using System;
using HarmonyLib;
using UnityEngine;

namespace MissingAnimations {
    // The harness is drawn for the cart the local player pulls. The game's own
    // rope is hidden only when the harness drew; otherwise, or on any failure,
    // the game's rope stays.
    [HarmonyPatch(typeof(Vagon), "LateUpdate")]
    internal static class CartHarnessPatch {
        static readonly AccessTools.FieldRef<Vagon, LineRenderer> fLine =
            AccessTools.FieldRefAccess<Vagon, LineRenderer>("m_lineRenderer");

        static void Postfix(Vagon __instance) {
            try {
                // Runs after the game's own LateUpdate, only for the cart the local player pulls.
                if (!CartGeometry.Mine(__instance)) { Mark(__instance); return; }
                CartHarness harness = Player.m_localPlayer.GetComponent<CartHarness>();
                LineRenderer line = fLine(__instance);
                // The rope is switched off only when Draw reports it drew. Any exception is logged
                // here and not passed on.
                if (harness && line && harness.Draw(__instance, line, MotionSettings.CartTie.Value)) line.enabled = false;
                else if (harness) harness.MarkPulling(__instance);
            } catch (Exception e) {
                Debug.LogWarning("[MissingAnimations] Cart harness failed, keeping the game's rope: " + e.Message);
            }
        }

        // A cart the local player pulls without the harness drawn is still recorded, so others see it (Net.Publish).
        static void Mark(Vagon v) {
            Player p = Player.m_localPlayer;
            CartHarness h = p && CartGeometry.IsCart(v) && v.IsAttached(p) ? p.GetComponent<CartHarness>() : null;
            if (h) h.MarkPulling(v);
        }
    }
}
