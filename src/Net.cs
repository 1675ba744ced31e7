/*
 * Shares what the local player is attached to: Publish, run on the owning local copy, stores the
 * ZDO ids of the helm, saddle and pulled cart in the player's ZDO, plus a cart-tie flag, each
 * written only on a change. Remote copies read them back through Helm, RideAttach and Cart, which
 * use Find to turn a stored id into a loaded instance and give null when none is found.
 */
using UnityEngine;

namespace MissingAnimations {
    // Multiplayer state on the player's ZDO: the local player publishes, remote copies read.
    internal static class Net {
        internal static readonly int KPose = StringExtensionMethods.GetStableHashCode("renritix.missinganimations.pose");
        internal static readonly int KPoseSeq = StringExtensionMethods.GetStableHashCode("renritix.missinganimations.poseseq");
        static readonly int KTie = StringExtensionMethods.GetStableHashCode("renritix.missinganimations.carttie");
        // Objects are named by the ZDO id of their network view; an empty id finds nothing.
        const string KHelm = "renritix.missinganimations.helm", KRide = "renritix.missinganimations.ride",
            KCart = "renritix.missinganimations.cart";

        internal static bool IsLocal(Player p) { return p && p == Player.m_localPlayer; }

        internal static ZDO Zdo(Player p) {
            ZNetView v = p ? p.GetComponent<ZNetView>() : null;
            return v && v.IsValid() ? v.GetZDO() : null;
        }

        // Only the local player's owning copy may write.
        internal static ZDO Own(Player p) {
            // Any other player, or a copy this client does not own, gives null, so Publish writes
            // nothing for it.
            if (!IsLocal(p)) return null;
            ZNetView v = p.GetComponent<ZNetView>();
            return v && v.IsValid() && v.IsOwner() ? v.GetZDO() : null;
        }

        internal static void Publish(Player p) {
            ZDO z = Own(p);
            if (z == null) return;
            // When the player is not attached, ap is null, so mount and saddle come out null and
            // Put clears their ids.
            Transform ap = p.IsAttached() ? p.GetAttachPoint() : null;
            ShipControlls helm = HelmClips.ControlsFor(ap);
            Character mount = ap ? ap.GetComponentInParent<Character>() : null;
            Sadle saddle = mount ? mount.GetComponentInChildren<Sadle>() : null;
            // A saddle counts only when the player sits on its own attach point, not on some other
            // point of the same creature.
            if (saddle && saddle.m_attachPoint != ap) saddle = null;
            CartHarness harness = p.GetComponent<CartHarness>();
            Vagon cart = harness && harness.Pulling ? harness.PulledCart : null;
            Put(z, KHelm, helm);
            Put(z, KRide, saddle);
            Put(z, KCart, cart);
            // The flag is true only while a cart is pulled, so it falls back to false once the
            // cart is let go.
            bool tie = cart && MotionSettings.Mine(MotionSettings.CartTie);
            if (z.GetBool(KTie) != tie) z.Set(KTie, tie);
        }

        // Written only on a change, so an unchanged state sends nothing.
        static void Put(ZDO z, string key, Component c) {
            ZNetView v = c ? c.GetComponentInParent<ZNetView>() : null;
            ZDOID id = v && v.IsValid() ? v.GetZDO().m_uid : default(ZDOID);
            if (!z.GetZDOID(key).Equals(id)) z.Set(key, id);
        }

        static T Find<T>(Player p, string key) where T : Component {
            ZDO z = Zdo(p);
            GameObject g = z != null && ZNetScene.instance ? ZNetScene.instance.FindInstance(z.GetZDOID(key)) : null;
            return g ? g.GetComponentInChildren<T>() : null;
        }

        internal static ShipControlls Helm(Player p) { return Find<ShipControlls>(p, KHelm); }

        internal static Transform RideAttach(Player p) {
            Sadle s = Find<Sadle>(p, KRide);
            return s ? s.m_attachPoint : null;
        }

        internal static Vagon Cart(Player p, out bool tieOn) {
            Vagon v = Find<Vagon>(p, KCart);
            // Find returned a cart only if Zdo(p) was not null, so this second call does not see
            // null here.
            tieOn = v && Zdo(p).GetBool(KTie);
            return v;
        }
    }
}
