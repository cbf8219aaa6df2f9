using HarmonyLib;

namespace FenrirCurseMod
{
    [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
    public static class EnhancedFormEitrPatch
    {
        // Use a Postfix so we add 50 eitr to whatever the player ALREADY has from naturally eaten food
        public static void Postfix(Player __instance, ref float hp, ref float stamina, ref float eitr)
        {
            // Check if player has the enhanced status effect active
            SEMan sem = __instance?.GetSEMan();
            // The effect is matched by the stable hash of its name, so it must be registered as
            // exactly "SE_EnhancedForm". Hp and stamina pass through unchanged.
            if (__instance != null && sem != null && sem.HaveStatusEffect("SE_EnhancedForm".GetStableHashCode()))
            {
                // Add 50 free Eitr! 
                eitr += 50f;
            }
        }
    }
}
