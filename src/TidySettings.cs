/*
 * Enumerations behind the mod's settings: the ranking used for tidying, row- or column-first
 * filling, and the bindable pad buttons.
 */
using BepInEx.Configuration;

namespace TidyInventory
{
    /// <summary>Packing order when the inventory is tidied.</summary>
    public enum SortOrder { Kind, Name, Weight, Value }

    /// <summary>Order in which items are packed into the open grid slots.</summary>
    public enum FillOrder { Rows, Columns }

    /// <summary>Configurable gamepad buttons.</summary>
    public enum PadButton
    {
        /// <summary>
        /// None has no case in PadName, which returns an empty string for it.
        /// </summary>
        None, A, B, X, Y, LeftBumper, RightBumper, LeftTrigger, RightTrigger,
        LeftStick, RightStick, DPadUp, DPadDown, DPadLeft, DPadRight, Back, Start
    }
}
