// Stand-in for the one Harmony member that Lib.Harmony 2.4.3 lacks: UnpatchSelf hands on to the real
// UnpatchAll for the instance's own id.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
