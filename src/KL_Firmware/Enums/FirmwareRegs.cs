/*
 * Firmware loader register map. The packet window runs from 30006 to 30069, which is 64 registers.
 * StateTableBku and RequestedPacketNumber share address 31226.
 */
namespace KL_Firmware.Enums
{
    public enum FirmwareRegs : ushort
    {
        Command = 30_000,
        Preamble1 = 30_001,
        Preamble2 = 30_002,
        Preamble3 = 30_003,
        Preamble4 = 30_004,
        PacketHeader = 30_005,

        PacketStart = 30_006,
        PacketEnd = 30_006 + 63,

        VersionTableStart = 31_000,
        VersionTableStartBku = 31_021,
        LoaderVersion = 1000,
        PatchTable = 30_135,
        StateTable = 31_100,
        StateTableBku = 31_226,
        RequestedPacketNumber = 31_226,
        PatchingDataStart = 31_227
    }
}
