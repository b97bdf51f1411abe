/*
 * Outcome of sending one firmware packet to a device.
 */
namespace KL_Firmware.Enums
{
    public enum PacketState
    {
        Success,
        WrongPacketNumber,
        SlaveBusy,
        Error
    }
}
