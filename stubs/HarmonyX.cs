// Stand-in for HarmonyX's Harmony.UnpatchSelf(), which the served Lib.Harmony does not have.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
