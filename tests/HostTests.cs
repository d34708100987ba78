/*
 * Runs the host through typed commands, as a player would enter them, and checks the printed
 * output for stored stacks, a locked slot and the button layout. Then it sends malformed or
 * unknown commands and expects exactly one line of output from each.
 */
using System.Linq;
using Xunit;

namespace TidyInventory.Tests
{
    public class HostTests
    {
        [Fact]
        public void TypedCommandsReachTheJobsAndBadInputGetsOneLine()
        {
            using World world = new World();
            string shown = world.Run("add backpack Wood Material 70", "add backpack Sword OneHandedWeapon 1", "add chest Wood Material 10",
                "open", "rightclick 0 0 LeftAlt", "set ButtonScale 1.5", "click TidyInventory_StoreAll", "show");
            Assert.Contains("[Center] Items stacked: 70", shown);
            Assert.Contains("  #Sword 1      .", shown);
            // The backpack's 70 wood joins the chest's 10, and the 80 are expected as stacks of 50
            // and 30.
            Assert.Contains("  Wood 50       Wood 30       .", shown);
            Assert.Contains("  TidyInventory_StoreAll: shown at (440, -250, 0), scale 1.5, label \"Store All\", tooltip \"\"", shown);
            Assert.Contains("  StackAll: hidden", shown);

            // Each entry fails in a different way: an unknown verb, an unknown target, an unknown
            // item kind, a missing count, out-of-range or non-numeric values, and unknown pad, key
            // or setting names.
            string[] bad = { "bogus", "add shelf Wood Material 1", "add backpack Wood Stuff 1", "add backpack Wood Material",
                "rightclick 9 0", "cursor x 1", "pad JoyFoo", "press Foo", "set Nope 1", "set StoreAll F", "set ButtonScale big", "equip 5 3" };
            foreach (string command in bad)
                Assert.Single(world.Run(command).Split('\n', System.StringSplitOptions.RemoveEmptyEntries));
            // After all the bad input, a valid frame command still makes Run return true.
            Assert.True(world.Host.Run("frame 2"));
        }
    }
}
