/*
 * Tests the pure rules helpers in TidyRules: the kind ranking, the tie-breaking order of item
 * comparison, stack merging, free-slot enumeration, slot encoding and parsing, and pad button
 * names. Each call uses plain numbers and strings, so no game world is needed.
 */
using System.Collections.Generic;
using Xunit;

namespace TidyInventory.Tests
{
    public class RulesTests
    {
        [Fact]
        public void KindRankPutsUnknownKindsLast()
        {
            Assert.True(TidyRules.KindRank("OneHandedWeapon") < TidyRules.KindRank("Helmet"));
            Assert.True(TidyRules.KindRank("Consumable") < TidyRules.KindRank("Material"));
            Assert.Equal(22, TidyRules.KindRank("Unknown"));
            Assert.Equal(22, TidyRules.KindRank(null));
        }

        [Fact]
        public void CompareBreaksTiesByNameThenQualityThenStackThenOrder()
        {
            // The first value of each item decides first: kind 1 sorts before kind 2 whatever the
            // names.
            Assert.True(TidyRules.Compare(1, "b", 1, 1, 0, 2, "a", 1, 1, 1) < 0);
            // "B" sorts after "a", so names are not compared by character code.
            Assert.True(TidyRules.Compare(1, "B", 1, 1, 0, 1, "a", 1, 1, 1) > 0);
            // A null name ties with an empty name, so the last value decides.
            Assert.True(TidyRules.Compare(1, null, 1, 1, 1, 1, "", 1, 1, 0) > 0);
            // Higher quality goes first (3 before 2) even against a larger stack; at equal quality
            // the larger stack goes first; when everything else is equal, the lower last value
            // goes first.
            Assert.True(TidyRules.Compare(1, "a", 3, 1, 1, 1, "a", 2, 9, 0) < 0);
            Assert.True(TidyRules.Compare(1, "a", 2, 9, 1, 1, "a", 2, 5, 0) < 0);
            Assert.True(TidyRules.Compare(1, "a", 2, 5, 0, 1, "a", 2, 5, 1) < 0);
        }

        [Fact]
        public void MergeStacksFillsFullStacksAndCopiesWhenNothingStacks()
        {
            // 30 + 25 + 10 = 65 makes one full stack of 50 and 15 left over.
            Assert.Equal(new[] { 50, 15 }, TidyRules.MergeStacks(new[] { 30, 25, 10 }, 50));
            // Zero and negative counts are dropped.
            Assert.Equal(new[] { 7 }, TidyRules.MergeStacks(new[] { 0, -3, 7 }, 50));
            // With a maximum of 1 nothing can merge, so the input comes back unchanged.
            Assert.Equal(new[] { 2, 0, -1 }, TidyRules.MergeStacks(new[] { 2, 0, -1 }, 1));
            Assert.Empty(TidyRules.MergeStacks(null, 50));
        }

        [Fact]
        public void OpenSlotsWalkRowsOrColumnsPastBlockedSlots()
        {
            HashSet<int> blocked = new HashSet<int> { TidyRules.Slot(1, 0) };
            // A row range of -1 to 2 yields only rows 0 and 1, walked row by row and skipping the
            // blocked 1,0.
            Assert.Equal(new[] { TidyRules.Slot(0, 0), TidyRules.Slot(0, 1), TidyRules.Slot(1, 1) },
                TidyRules.OpenSlots(2, -1, 2, blocked));
            // With columns set, rows 1 to 3 are walked one column at a time.
            Assert.Equal(new[] { TidyRules.Slot(0, 1), TidyRules.Slot(0, 2), TidyRules.Slot(1, 1), TidyRules.Slot(1, 2) },
                TidyRules.OpenSlots(2, 1, 3, null, columns: true));
            Assert.Empty(TidyRules.OpenSlots(2, 2, 2, null));
        }

        [Fact]
        public void SlotsRoundTripThroughTextAndBadPairsAreSkipped()
        {
            int slot = TidyRules.Slot(2, 5);
            // Slot packs y * 256 + x: 5 * 256 + 2 = 1282.
            Assert.Equal((1282, 2, 5), (slot, TidyRules.SlotX(slot), TidyRules.SlotY(slot)));
            // Non-numeric pairs, an x of 256, a negative y and a three-part pair are skipped, and
            // the repeated 0,0 is kept once.
            HashSet<int> parsed = TidyRules.ParseSlots("2,5;0,0;x,1;256,0;1,-1;1,2,3;0,0");
            Assert.Equal(new HashSet<int> { TidyRules.Slot(0, 0), slot }, parsed);
            // Output is in slot order, whatever the input order.
            Assert.Equal("0,0;2,5", TidyRules.FormatSlots(new[] { slot, TidyRules.Slot(0, 0) }));
            Assert.Equal("", TidyRules.FormatSlots(null));
            Assert.Empty(TidyRules.ParseSlots(null));
        }

        [Fact]
        public void PadNameMapsEachButtonAndNoneToNothing()
        {
            Assert.Equal("JoyRTrigger", TidyRules.PadName("RightTrigger"));
            Assert.Equal("JoyButtonX", TidyRules.PadName(PadButton.X.ToString()));
            Assert.Equal("", TidyRules.PadName(PadButton.None.ToString()));
        }
    }
}
