/*
 * A device at a Modbus address with a type and two selection flags.
 */
namespace KL_Firmware.Models
{
    public interface IDevice
    {
        byte Address { get; }
        byte Type { get; }
        bool IsChecked { get; set; }
        bool IsLoaderChecked { get; set; }
    }
}
