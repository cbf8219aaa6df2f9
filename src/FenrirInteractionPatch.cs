using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace FenrirCurseMod
{
    /// <summary>
    /// Runs after every hover update, so a Use press is caught on the same frame while aiming at
    /// Kvastur.
    /// </summary>
    [HarmonyPatch(typeof(Player), "UpdateHover")]
    public static class KvasturInteractPatch
    {
        public static void Postfix(Player __instance)
        {
            // Make sure the action button is pressed
            if (ZInput.GetButtonDown("Use"))
            {
                GameObject hoverObj = __instance.GetHoverObject();

                // Check if player is actually hovering over the Kvastur NPC
                if (hoverObj != null && hoverObj.name.Contains("Kvastur"))
                {
                    SEMan sem = __instance.GetSEMan();
                    if (sem != null && sem.HaveStatusEffect("SE_FenrirCurse".GetStableHashCode()))
                    {
                        // Initialize fallback state to 0 if the string doesn't exist yet
                        __instance.m_customData.TryGetValue("KvasturDialogState", out string state);
                        // Only "0" and "1" are handled. Each press shows one line and flips the
                        // stored state, so the two lines alternate.
                        if (string.IsNullOrEmpty(state))
                        {
                            state = "0";
                        }

                        if (state == "0")
                        {
                            Chat.instance.SetNpcText(hoverObj, Vector3.up * 1.5f, 20f, 5f, "Kvastur", "Wait! I've seen this before! You have a curse on yourself!", false);
                            __instance.m_customData["KvasturDialogState"] = "1";
                        }
                        else if (state == "1")
                        {
                            Chat.instance.SetNpcText(hoverObj, Vector3.up * 1.5f, 20f, 5f, "Kvastur", "Bring me the head of a cultist and i'll unlock your true power!", false);
                            __instance.m_customData["KvasturDialogState"] = "0";
                        }
                    }
                }
            }
        }
    }

    [HarmonyPatch(typeof(Player), "UseHotbarItem")]
    public static class KvasturUseItemPatch
    {
        public static bool Prefix(Player __instance, int index)
        {
            // UseHotbarItem uses index starting at 1
            ItemDrop.ItemData item = __instance.GetInventory().GetItemAt(index - 1, 0);

            // Check if active item is a Cultist Head
            if (item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == "TrophyCultist")
            {
                GameObject hoverObj = __instance.GetHoverObject();

                // The trophy only goes to Kvastur while the player is hovering him and holds the
                // base curse. Any other use falls through to the normal item handling.
                if (hoverObj != null && hoverObj.name.Contains("Kvastur"))
                {
                    SEMan sem = __instance.GetSEMan();

                    if (sem != null && sem.HaveStatusEffect("SE_FenrirCurse".GetStableHashCode()))
                    {
                        // Player is looking at Kvastur and has the curse! 
                        // Consume the item and upgrade the SE

                        // 1. Remove one Cultist Head
                        __instance.GetInventory().RemoveItem(item, 1);

                        // 2. Remove the base curse and apply the enhanced SE_EnhancedCurse
                        __instance.Message(MessageHud.MessageType.Center, "Curse Empowered");
                        // The base curse is removed before the enhanced one is added, so only the
                        // enhanced effect remains.
                        sem.RemoveStatusEffect("SE_FenrirCurse".GetStableHashCode());
                        sem.AddStatusEffect("SE_EnhancedCurse".GetStableHashCode(), true);

                        // Return false to stop the game from using the item normally
                        return false;
                    }
                }
            }

            // Otherwise, let Valheim process the item normally
            return true;
        }
    }
}
