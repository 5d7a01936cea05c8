// Stand-in for the one member of the plugin loader's own Harmony build that the served Lib.Harmony
// lacks: UnpatchSelf, handed on to UnpatchAll with the instance's own id.
namespace HarmonyLib {
    public static class HarmonyExtensions {
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
