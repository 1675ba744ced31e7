// Stand-in for HarmonyX's Harmony.UnpatchSelf extension, handing on to Lib.Harmony.
namespace HarmonyLib {
    public static class HarmonyXExtensions {
        // Removes only the patches registered under this instance's id.
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
