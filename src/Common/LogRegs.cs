/*
 * Event-count and event register addresses, with a separate BKU pair at 32000.
 */
namespace Common
{
    public enum LogRegs
    {
        COUNTOFEVENTS = 0,
        EVENTS = 1,
        BKU_COUNTOFEVENTS = 32000,
        BKU_EVENTS = 32001
    }
}
