// Stand-in for HarmonyX, the Harmony build that the BepInEx loader ships and NuGet does not serve: its
// UnpatchSelf hands on to Lib.Harmony's UnpatchAll for this instance's id, so only its own patches go.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
