/*
 * Modbus register addresses for MA devices, listed unordered. Several neighbours lie exactly 125
 * apart, such as TYPE 10000 and TYPE251 10125, or INSTATE1 11508 and INSTATE2 11633.
 */
namespace Enums
{
    public enum MaRegs
    {
        TYPE = 10_000,
        TYPE251 = 10_125,
        VERSION_PO = 10_126,
        TEMPERATURES = 10_251,
        IS_FIRE = 10_376,
        ISWATER = 10_392,
        KEYS = 12_008,
        CONNECTION = 11_441,
        COMMANDS = 5_222,
        NE_STATE = 12_134,
        YA_CONNECTION = 10_689,
        SENSOR_STATE = 12_335,
        THRESHOLD_TEMPERATURE = 5_000,
        INSTATE1 = 11_508,
        INSTATE2 = 11_633,
        OUT_STATE_1 = 11_758,
        OUT_STATE_2 = 11_883,
        BLOCKING = 5_125,
        IPR_BUTTON = 12_259,
        UDP_СASE_STATE = 12_291,
        UDP_BUTTON = 12_323
    }
}
