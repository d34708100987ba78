/*
 * Loads the mod with a settings file and checks the settings it binds: the value read from the
 * file, the entry count and tags per section, the text written back and the clamping of the button
 * scale. It then checks what loading changes in the game, one locked slot, four added buttons and
 * a hidden stack-all button, and disposes the world to confirm each change is undone.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Xunit;

namespace TidyInventory.Tests
{
    public class LoadTests
    {
        [Fact]
        public void LoadingBindsPatchesAndBuildsAndDestroyingUndoesIt()
        {
            World world = new World(settings: "[1 - Rules (server)]\nSortBy = Weight\n");
            ConfigFile config = world.Host.Mod.Config;
            Assert.Contains("Sorting, quick stacking, storing and slot locking are ready.", world.Log);
            Assert.Equal(SortOrder.Weight, Plugin.SortBy.Value);
            // Entry counts per section in the order the sections first appear.
            Assert.Equal(new[] { 8, 5, 5, 13 }, config.GroupBy(e => e.Definition.Section).Select(g => g.Count()));
            Assert.All(config, e => Assert.False(string.IsNullOrEmpty(e.Description.Description)));
            // The eight admin-only entries match the eight entries in the server rules section.
            Assert.Equal(8, config.Count(e => e.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly)));
            Assert.All(config.Where(e => e.Definition.Section.StartsWith("1")), e => Assert.Single(e.Description.Tags));
            string file = File.ReadAllText(config.ConfigFilePath);
            Assert.Contains("[4 - Buttons]", file);
            Assert.Contains("FavoriteHoldKey = LeftAlt", file);

            int version = Plugin.SettingsVersion;
            // ButtonScale is clamped to 0.5 through 2, and each assignment, clamped or not, raises
            // SettingsVersion by one.
            Plugin.ButtonScale.Value = 5f;
            Assert.Equal(2f, Plugin.ButtonScale.Value);
            Plugin.ButtonScale.Value = 0.1f;
            Assert.Equal(0.5f, Plugin.ButtonScale.Value);
            Assert.Equal(version + 2, Plugin.SettingsVersion);
            Assert.Contains("ButtonScale = 0.5", File.ReadAllText(config.ConfigFilePath));

            Favorites.ToggleSlot(0, 0);
            // A locked slot no longer counts as empty: 32 becomes 31.
            Assert.Equal(31, world.Backpack.GetEmptySlots());
            Assert.Equal(4, world.Gui.GetComponentsInChildren<UnityEngine.UI.Button>(true).Count(b => b.name.StartsWith("TidyInventory_")));
            // The game's stack-all button is hidden by scaling it to zero.
            Assert.Equal(0f, world.Gui.m_stackAllButton.transform.localScale.x);

            // Disposed by hand rather than with using, so the undo can be checked afterwards.
            world.Dispose();
            Assert.Equal(32, world.Backpack.GetEmptySlots());
            Assert.Equal(2, world.Gui.GetComponentsInChildren<UnityEngine.UI.Button>(true).Length);
            Assert.Equal(1f, world.Gui.m_stackAllButton.transform.localScale.x);
        }
    }
}
