// Stand-in for MagicaCloth2: the cloth component, its inertia settings and the manager's late-update hooks.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace MagicaCloth2 {
    // Simulates nothing: it holds the settings the plug-in reads and writes.
    public class MagicaCloth : MonoBehaviour {
        public ClothSerializeData SerializeData { get; } = new ClothSerializeData();
        public void SetParameterChange() { }
        // Stand-in only: how many times the simulation was started again from the current pose.
        public int m_resets;
        public void ResetCloth(bool keepPose) => m_resets++;
    }

    public class ClothSerializeData {
        public InertiaConstraint.SerializeData inertiaConstraint = new InertiaConstraint.SerializeData();
    }

    public class InertiaConstraint {
        public class SerializeData {
            public Transform anchor;
            public float anchorInertia;
        }
    }

    public static class ClothManager {
        // The cloth reads the bones between these two calls; the plug-in patches both.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnBeforeLateUpdate() { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnAfterLateUpdate() { }
    }
}
