/*
 * Keeps the local player's locked backpack slots as a set of slot numbers, stored as text under
 * one custom-data key. Every query first calls Load, which parses the text again only when the
 * player object or the saved text differs from the cached pair, so a character switch or an
 * outside edit is picked up. ToggleSlot edits the set and writes the formatted text back.
 */
using System.Collections.Generic;

namespace TidyInventory
{
    /// <summary>The player's locked slots, saved in the character's custom data.</summary>
    internal static class Favorites
    {
        private const string SlotKey = "TidyInventory.slots";
        private static Player owner;
        private static string slotText;
        private static HashSet<int> slots = new HashSet<int>();

        private static bool Load()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return false;

            player.m_customData.TryGetValue(SlotKey, out string saved);
            if (player != owner || saved != slotText)
            {
                owner = player;
                slotText = saved;
                slots = TidyRules.ParseSlots(saved);
            }
            return true;
        }

        /// <summary>True when a slot of the backpack is locked.</summary>
        internal static bool IsSlot(int x, int y) => Load() && slots.Contains(TidyRules.Slot(x, y));

        /// <summary>Every locked slot.</summary>
        internal static ICollection<int> Slots()
        {
            if (!Load()) return new HashSet<int>();
            return slots;
        }

        /// <summary>Locks an unlocked slot and unlocks a locked one.</summary>
        internal static void ToggleSlot(int x, int y)
        {
            if (!Load() || x < 0 || y < 0) return;

            int slot = TidyRules.Slot(x, y);
            if (!slots.Remove(slot)) slots.Add(slot);

            // Keeping the new text in slotText as well means the next Load sees no change and does
            // not parse again what was just written.
            slotText = TidyRules.FormatSlots(slots);
            owner.m_customData[SlotKey] = slotText;
        }
    }
}
