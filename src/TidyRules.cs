/*
 * Pure helpers with no shared state: KindRank gives a numeric rank for an item type, Compare
 * orders items with tie-breaks down to their original index, and MergeStacks pools counts into
 * full stacks. Slot packs a cell into one int that OpenSlots, ParseSlots and FormatSlots all use,
 * so reserved slots parsed from settings can serve directly as OpenSlots' blocked set.
 */
using System;
using System.Collections.Generic;

namespace TidyInventory
{
    public static class TidyRules
    {
        // Natural kind order derived from Valheim itemType groups: weapons, then gear, then consumables, then misc.
        private static readonly string[] KindOrder =
        {
            "OneHandedWeapon", "TwoHandedWeapon", "TwoHandedWeaponLeft", "Bow", "Shield",
            "Torch", "Tool", "Helmet", "Chest", "Legs", "Shoulder", "Hands", "Utility",
            "Trinket", "Ammo", "AmmoNonEquipable", "Consumable", "Fish", "Material",
            "Trophy", "Misc", "Customization"
        };

        /// <summary>Index of an item type in the kind order; unknown types sort last.</summary>
        public static int KindRank(string itemType)
        {
            // Types not listed, and null, get -1 from IndexOf and so share rank 22, after
            // Customization.
            int i = Array.IndexOf(KindOrder, itemType);
            return i >= 0 ? i : KindOrder.Length;
        }

        /// <summary>Comparison used for every sort: primary key, then name, then quality desc,
        /// then stack desc, then original index for stability.</summary>
        public static int Compare(double firstA, string nameA, int qualityA, int stackA, int orderA,
                                  double firstB, string nameB, int qualityB, int stackB, int orderB)
        {
            // Later keys only break ties; the final index check keeps the unstable List.Sort
            // stable.
            if (firstA != firstB) return firstA.CompareTo(firstB);
            // Null names count as empty; case is ignored and no culture rules apply.
            int c = string.Compare(nameA ?? "", nameB ?? "", StringComparison.OrdinalIgnoreCase);
            if (c != 0) return c;
            // Operands are swapped so higher quality, then larger stacks, come first.
            if (qualityA != qualityB) return qualityB.CompareTo(qualityA);
            if (stackA != stackB) return stackB.CompareTo(stackA);
            return orderA.CompareTo(orderB);
        }

        /// <summary>Repartition stack sizes into chunks of at most maxStack.</summary>
        public static List<int> MergeStacks(IList<int> stacks, int maxStack)
        {
            List<int> result = new List<int>();
            if (stacks == null) return result;
            // A limit of 0 or 1 allows no merging, so counts are copied unchanged, including zero
            // or negative ones.
            if (maxStack <= 1) { foreach (int s in stacks) result.Add(s); return result; }
            long remaining = 0;
            // Only positive counts are summed, in a long so large totals can't overflow.
            foreach (int s in stacks) if (s > 0) remaining += s;
            // E.g. [30, 25, 10] with limit 50 totals 65 and yields [50, 15]; an empty input yields
            // an empty list.
            while (remaining > 0)
            {
                int take = (int)Math.Min(remaining, maxStack);
                result.Add(take);
                remaining -= take;
            }
            return result;
        }

        /// <summary>Packed key for a cell: y * 256 + x.</summary>
        public static int Slot(int x, int y)
        {
            // x is masked to 8 bits, so only 0–255 round-trips: Slot(2, 5) is 1282, and
            // SlotX/SlotY give back 2 and 5.
            return (y << 8) | (x & 0xFF);
        }

        public static int SlotX(int slot) { return slot & 0xFF; }

        public static int SlotY(int slot) { return slot >> 8; }

        /// <summary>
        /// Lists the open slots from firstRow up to endRow, walking row by row or column by
        /// column, skipping the given slots.
        /// </summary>
        public static List<int> OpenSlots(int width, int firstRow, int endRow, ICollection<int> blocked,
                                          bool columns = false)
        {
            List<int> slots = new List<int>();
            // Negative firstRow clamps to 0; if endRow is not above it, the list is empty.
            int start = Math.Max(0, firstRow);
            int outerEnd = columns ? width : endRow;
            int innerEnd = columns ? endRow : width;
            // With width 2 and rows 0–1, rows give (0,0),(1,0),(0,1),(1,1) and columns give
            // (0,0),(0,1),(1,0),(1,1), written as (x,y).
            for (int outer = columns ? 0 : start; outer < outerEnd; outer++)
            {
                for (int inner = columns ? start : 0; inner < innerEnd; inner++)
                {
                    int slot = columns ? Slot(outer, inner) : Slot(inner, outer);
                    // Blocked entries must be packed keys from Slot; a null set blocks nothing.
                    if (blocked == null || !blocked.Contains(slot)) slots.Add(slot);
                }
            }
            return slots;
        }

        /// <summary>Key name for a pad button; empty for None or unknown buttons.</summary>
        public static string PadName(string button)
        {
            switch (button)
            {
                case "A": return "JoyButtonA";
                case "B": return "JoyButtonB";
                case "X": return "JoyButtonX";
                case "Y": return "JoyButtonY";
                case "LeftBumper": return "JoyLBumper";
                case "RightBumper": return "JoyRBumper";
                case "LeftTrigger": return "JoyLTrigger";
                case "RightTrigger": return "JoyRTrigger";
                case "LeftStick": return "JoyLStick";
                case "RightStick": return "JoyRStick";
                case "DPadUp": return "JoyDPadUp";
                case "DPadDown": return "JoyDPadDown";
                case "DPadLeft": return "JoyDPadLeft";
                case "DPadRight": return "JoyDPadRight";
                case "Back": return "JoyBack";
                case "Start": return "JoyStart";
                // "None", null and any other name fall through to the empty string.
                default: return "";
            }
        }

        /// <summary>Parses a free-slots config string like "0,0;2,5" into packed slot keys.</summary>
        public static HashSet<int> ParseSlots(string text)
        {
            HashSet<int> result = new HashSet<int>();
            if (string.IsNullOrEmpty(text)) return result;
            foreach (string pair in text.Split(';'))
            {
                string[] xy = pair.Split(',');
                int x, y;
                // Malformed pairs, extra parts, x outside 0–255 or negative y are skipped
                // silently; repeats collapse in the set.
                if (xy.Length == 2 && int.TryParse(xy[0], out x) && int.TryParse(xy[1], out y)
                    && x >= 0 && x < 256 && y >= 0)
                {
                    result.Add(Slot(x, y));
                }
            }
            return result;
        }

        /// <summary>Formats packed slot keys back into config string form.</summary>
        public static string FormatSlots(IEnumerable<int> slots)
        {
            List<int> list = new List<int>(slots ?? new int[0]);
            // Sorted packed keys order by y then x, so the text doesn't depend on input order;
            // null input yields an empty string.
            list.Sort();
            List<string> parts = new List<string>();
            foreach (int s in list) parts.Add(SlotX(s) + "," + SlotY(s));
            return string.Join(";", parts);
        }
    }
}
