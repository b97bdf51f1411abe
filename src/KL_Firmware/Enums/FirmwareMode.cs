/*
 * Firmware target family, KL or BKU, with None meaning no selection.
 */
namespace KL_Firmware.Enums
{
    public enum FirmwareMode
    {
        KL,
        BKU,
        None
    }
}
