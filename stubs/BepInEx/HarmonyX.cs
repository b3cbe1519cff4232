// HarmonyX stand-in (the Harmony flavour that BepInEx 5 ships): the one member the plug-in calls
// that Lib.Harmony, which serves the rest of HarmonyLib, does not have.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Removes every patch made under this instance's ID.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
