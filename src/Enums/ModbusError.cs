/*
 * Values 0x01 to 0x0B keep the standard Modbus exception codes, and None is 0. Values from 0x90 up
 * lie outside that standard range.
 */
namespace Enums
{
    public enum ModbusError
    {
        None = 0x00,
        IllegalFunction = 0x01,
        IllegalDataAddress = 0x02,
        IllegalDataValue = 0x03,
        SlaveDeviceFailure = 0x04,
        Acknowledge = 0x05,
        SlaveBusy = 0x06,
        NegativeAcknowledge = 0x07,
        MemoryParityError = 0x08,
        GatewayPathUnavailable = 0x0A,
        GatewayTargetFailedToRespond = 0x0B,
        BKU_Receive_BadP = 0x90,
        TimeOut = 0x91,
        CrcError = 0x92,
        Other = 0x93
    }
}
