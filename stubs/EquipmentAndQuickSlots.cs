// Stand-in for the Equipment and Quick Slots plug-in: its GUID and the API that reports how many
// backpack rows it leaves visible. The host sets VisibleRows; 0 means no report.
using BepInEx;

namespace EquipmentAndQuickSlots
{
    [BepInPlugin("modauthor.mods.equipmentandquickslots", "Equipment and Quick Slots", "1.0.0")]
    public sealed class EquipmentAndQuickSlotsPlugin : BaseUnityPlugin { }

    public static class API
    {
        public static int VisibleRows;

        public static int GetVisibleRows() => VisibleRows;
    }
}
