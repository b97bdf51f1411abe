// Stand-in for the NullFX.CRC package, which no registry here serves: only the CRC-16 that the
// program (Zip, the upload preamble) and the Modbus RTU replacement call.
namespace NullFX.CRC
{
    public enum Crc16Algorithm
    {
        /// <summary>CRC-16/ARC: polynomial 0x8005 reflected, initial value 0.</summary>
        Standard,
        /// <summary>CRC-16/MODBUS: the same polynomial, initial value 0xFFFF.</summary>
        Modbus
    }

    public static class Crc16
    {
        public static ushort ComputeChecksum(Crc16Algorithm algorithm, byte[] data)
        {
            ushort crc = algorithm == Crc16Algorithm.Modbus ? (ushort) 0xFFFF : (ushort) 0;
            foreach (var b in data)
            {
                crc ^= b;
                for (var i = 0; i < 8; i++)
                {
                    crc = (crc & 1) != 0 ? (ushort) ((crc >> 1) ^ 0xA001) : (ushort) (crc >> 1);
                }
            }

            return crc;
        }
    }
}
