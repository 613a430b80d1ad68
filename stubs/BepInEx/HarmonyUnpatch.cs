// A plain stand-in of BepInEx's Harmony flavour holding only the member this mod calls, so that its code runs; not the real BepInEx.
namespace HarmonyLib
{
    public static class HarmonyUnpatch
    {
        /// <summary>Removes every patch that this Harmony instance's id made.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
