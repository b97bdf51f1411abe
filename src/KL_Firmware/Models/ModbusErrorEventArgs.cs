/*
 * Event data pairing a Modbus error with a byte address, both fixed at construction.
 */
using System;
using Enums;

namespace KL_Firmware.Models
{
    public class ModbusErrorEventArgs : EventArgs
    {
        public ModbusErrorEventArgs(ModbusError error, byte address)
        {
            Error = error;
            Address = address;
        }

        public ModbusError Error { get; }

        public byte Address { get; }
    }
}
