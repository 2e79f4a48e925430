/*
 * Harmony patches that send the Shredder chest's alt-use to the settings window and extend its
 * hover text. While SettingsUI is open, further patches clear the player's hover target, report
 * the store as visible and let Escape close the window. Each patch first checks for a
 * ShredderPiece or for SettingsUI.IsOpen, so ordinary containers and normal play run the game's
 * own code.
 */
using HarmonyLib;
using UnityEngine;

namespace PritaNex
{
    /// Alt+Use opens our window instead of the chest. Someone without access to the
    /// chest gets the game's can't-open message and nothing else.
    [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
    internal static class ContainerInteractPatch
    {
        /// <summary>
        /// High priority orders this prefix ahead of prefixes of normal priority on
        /// Container.Interact.
        /// </summary>
        [HarmonyPriority(Priority.High)]
        private static bool Prefix(Container __instance, Humanoid character, bool hold, bool alt, ref bool __result)
        {
            var shredder = __instance.GetComponent<ShredderPiece>();
            // Plain use, a held use, or any container without a ShredderPiece falls through to the
            // game's own Interact.
            if (shredder == null || hold || !alt) return true;

            // Only the local player gets a message or the window; any other character gets
            // neither, but the original is still skipped below.
            if (character is Player p && p == Player.m_localPlayer)
            {
                if (!Access.ContainerCheckAccess(__instance, p.GetPlayerID()))
                {
                    p.Message(MessageHud.MessageType.Center, "$msg_cantopen");
                }
                else
                {
                    SettingsUI.Open(shredder);
                }
            }

            // Reporting success and returning false skips the game's Interact, so alt-use on a
            // Shredder never opens the chest inventory.
            __result = true;
            return false;
        }
    }

    /// The container hover text gets the settings hint, the shredder's status and
    /// the number of items shredded so far.
    [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
    internal static class ContainerHoverPatch
    {
        private static void Postfix(Container __instance, ref string __result)
        {
            var s = __instance.GetComponent<ShredderPiece>();
            // A Shredder whose Valid is false keeps the game's hover text unchanged.
            if (s == null || !s.Valid) return;

            string line = "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Settings\n" + s.StatusLine();
            int shredded = s.ShreddedCount;
            // A count of zero adds nothing, so a fresh Shredder shows only the hint and its
            // status.
            if (shredded > 0) line += $"  <color=#aaaaaa>({shredded} shredded)</color>";

            // Localize expands the $KEY_ and $ tokens; without a Localization instance the raw
            // tokens stay in the text.
            if (Localization.instance != null) line = Localization.instance.Localize(line);
            __result = __result + line;
        }
    }

    /// While our window is open the crosshair picks up nothing, so nothing is
    /// offered behind the window.
    [HarmonyPatch(typeof(Player), "UpdateHover")]
    internal static class PlayerUpdateHoverPatch
    {
        private static readonly AccessTools.FieldRef<Player, GameObject> Hovering =
            AccessTools.FieldRefAccess<Player, GameObject>("m_hovering");
        private static readonly AccessTools.FieldRef<Player, Character> HoveringCreature =
            AccessTools.FieldRefAccess<Player, Character>("m_hoveringCreature");

        private static void Postfix(Player __instance)
        {
            // Runs after the game has chosen its hover target and then clears it, for the local
            // player only.
            if (!SettingsUI.IsOpen || __instance != Player.m_localPlayer) return;
            Hovering(__instance) = null;
            HoveringCreature(__instance) = null;
        }
    }

    /// The store counts as visible while our window is open.
    [HarmonyPatch(typeof(StoreGui), "IsVisible")]
    internal static class StoreGuiVisiblePatch
    {
        private static void Postfix(ref bool __result)
        {
            // Any caller of StoreGui.IsVisible then acts as though a store window were showing.
            if (SettingsUI.IsOpen) __result = true;
        }
    }

    /// Escape, or the controller's menu button, closes our window instead of
    /// reaching the game's own menu handling.
    [HarmonyPatch(typeof(Menu), nameof(Menu.Update))]
    internal static class MenuUpdatePatch
    {
        private static bool Prefix()
        {
            if (!SettingsUI.IsOpen) return true;
            if (ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyMenu"))
            {
                SettingsUI.Close();
                // Returning false skips Menu.Update for this frame, so the same keypress does not
                // also open the game menu.
                return false;
            }
            return true;
        }
    }
}
