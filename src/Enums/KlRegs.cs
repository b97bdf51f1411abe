/*
 * KL register addresses. FindDevice reads two registers starting at TYPE.
 */
namespace Enums
{
    internal enum KlRegs
    {
        TYPE = 976,
        MODBUS = 997
    }
}
