/*
 * Intercepts terminal input: while the hat menu is open it answers every sentence and blocks the
 * normal submit; otherwise it handles the rack and hat commands before falling through to the
 * game's parser.
 */
using HarmonyLib;
using UnityEngine;

// Terminal commands: the `rack` variants retrieve the Hat Rack, `hats` opens the hat menu, and
// the menu handles input while it is open.
namespace HatHunt
{
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.ParsePlayerSentence))]
    static class Patch_TerminalParse
    {
        static bool Prefix(Terminal __instance, ref TerminalNode __result)
        {
            try
            {
                if (TerminalMenu.IsOpen) { __result = TerminalMenu.CurrentNode(); return false; }
                string all = __instance.screenText.text;
                int added = Mathf.Clamp(__instance.textAdded, 0, all.Length);
                // Only the last textAdded characters are the player's input; the clamp keeps
                // Substring in range, so 40 characters of text with textAdded 50 reads all 40.
                string cmd = all.Substring(all.Length - added).Trim().ToLowerInvariant();
                if (cmd == "rack" || cmd == "hat rack" || cmd == "hatrack" || cmd == "hats rack")
                {
                    var n = ScriptableObject.CreateInstance<TerminalNode>();
                    n.displayText = "\n\n" + RackSpawner.Retrieve() + "\n\n";
                    n.clearPreviousText = true;
                    __result = n;
                    return false;
                }
                // Matches hat and hats alone or followed by a space and further words.
                if (cmd == "hats" || cmd == "hat" || cmd.StartsWith("hats ") || cmd.StartsWith("hat "))
                {
                    __result = TerminalMenu.Open(__instance);
                    return false;
                }
            }
            catch (System.Exception e) { Plugin.Log.LogError("HatHunt terminal: " + e); }
            return true;
        }
    }

    [HarmonyPatch(typeof(Terminal), nameof(Terminal.OnSubmit))]
    static class Patch_TerminalSubmit
    {
        /// <summary>
        /// Returning false skips the game's OnSubmit whenever the menu is open.
        /// </summary>
        static bool Prefix() => !TerminalMenu.IsOpen; // menu owns Return while open
    }
}
