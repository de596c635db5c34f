// Stands in for the members that only the BepInEx fork of Harmony has; each hands on to Lib.Harmony.
namespace HarmonyLib
{
    public static class HarmonyForkExtensions
    {
        // Patches every patch method that the given class declares.
        public static void PatchAll(this Harmony harmony, System.Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
