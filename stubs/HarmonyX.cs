// Plain stand-in for HarmonyX's Harmony.UnpatchSelf: MelonLoader ships HarmonyX, which has it, and
// the real Lib.Harmony used here has not.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        // Removes every patch made under this instance's id.
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
