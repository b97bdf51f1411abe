/*
 * Identifies which of three views, table or graphic, is active.
 */
namespace KL_Firmware.Common
{
    public enum SelectedTab
    {
        UaTable,
        UaGraphic,
        KlGraphic
    }
}
