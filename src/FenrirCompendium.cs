/*
 * Keeps one compendium page in step with the player's curse flags. Refresh reads the curse flags
 * in the player's m_customData and then adds, swaps or removes a single entry in the player's
 * known-texts dictionary. The status effects' Setup methods and the spawn patch call Refresh after
 * they change those flags.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace FenrirCurseMod
{
    public static class FenrirCompendium
    {
        /// <summary>
        /// Refresh both writes and removes the entry under this key, so the player has at most one
        /// page from this code.
        /// </summary>
        private const string PageKey = "Fenrir's Curse";

        private const string Common =
            "You have been bitten, and the beast's blood is now in your veins. " +
            "You are infected with Fenrir's Curse. It does not wear off by itself, " +
            "and it will still be there after you die or log out. The beast's blood " +
            "also leaves you weaker against spirit damage.\n\n";

        private const string Ending =
            "\n\nThe curse is not a death sentence. Someone may know how to lift it: " +
            "probably a witch, or somebody who lives with her, will be able to help you. " +
            "Witches usually live in the swamps.";

        /// <summary>
        /// Both page texts are Common, then a form section, then Ending, joined at compile time;
        /// only the middle section differs between the basic and enhanced curse.
        /// </summary>
        private const string BasicText = Common +
            "TRANSFORMATIONS\n" +
            "- G: at night you become a Fenring, fast, light on your feet, immune to fall " +
            "damage, and you fight with claws instead of weapons. By day the beast rests " +
            "and G does nothing.\n" +
            "- H: you become a Wolf, at any hour. Slower than the Fenring, but with the " +
            "same stamina gains, and good for travelling quietly.\n" +
            "Press the same key again to return to human form. A form also ends if you " +
            "die or log out. On a gamepad, both are in the Fenrir Curse group of the " +
            "emote wheel." + Ending;

        private const string EnhancedText = Common +
            "Your curse has been empowered. The beast's blood boils, and it gives " +
            "you stronger forms.\n\n" +
            "TRANSFORMATIONS\n" +
            "- G: at night you become a Cultist, a Fenring that breathes fire (right mouse " +
            "button), with bonus Eitr while transformed. By day G does nothing.\n" +
            "- H: you become an Ulv, at any hour, the stronger cousin of the Wolf.\n" +
            "Press the same key again to return to human form. A form also ends if you " +
            "die or log out. On a gamepad, both are in the Fenrir Curse group of the " +
            "emote wheel." + Ending;

        public static void Refresh(Player player)
        {
            if (player == null) return;
            // m_knownTexts is read by reflection; if the lookup yields null, the method returns
            // without changing anything.
            var known = Traverse.Create(player).Field("m_knownTexts").GetValue<Dictionary<string, string>>();
            if (known == null) return;

            // The enhanced flag wins: the basic flag is only checked when enhanced is not set, so
            // a player with both flags gets the enhanced page. Each flag counts only when it is
            // exactly "true".
            bool enhanced = player.m_customData.TryGetValue("EnhancedCurse_Active", out var enh) && enh == "true";
            bool basic = !enhanced && player.m_customData.TryGetValue("FenrirCurse_Active", out var bas) && bas == "true";
            // When neither flag is set, for example after the cure removed both, the page is
            // deleted; removing a key that is absent does nothing.
            if (!enhanced && !basic)
            {
                known.Remove(PageKey);
                return;
            }
            known[PageKey] = enhanced ? EnhancedText : BasicText;
        }
    }
}
