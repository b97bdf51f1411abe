/*
 * Single-bit masks for bits 0 to 11 of a 16-bit register, plus LOW and HIGH byte masks.
 */
namespace Enums
{
    public enum Bit : ushort
    {
        FIRST = 0x0001,
        SECOND = 0x0002,
        THIRD = 0x0004,
        FOURTH = 0x0008,
        FIFTH = 0x0010,
        SIXTH = 0x0020,
        SEVENTH = 0x0040,
        EIGHTH = 0x0080,
        NINTH = 0x0100,
        TENTH = 0x0200,
        ELEVENTH = 0x0400,
        TWELFTH = 0x0800,
        LOW = 0x00FF,
        HIGH = 0xFF00
    }
        
}
