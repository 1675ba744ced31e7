using UnityEngine;

namespace MissingAnimations {
    // How far the helm moved the player this frame; HelmCameraPatch takes it off the camera's offset.
    internal static class HelmCamera {
        internal static Vector3 kick;
    }
}
