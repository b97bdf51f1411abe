/*
 * Plain data holder for one event record: raw byte fields plus parsed text.
 */
namespace KL_Firmware.Models
{
    public class EventMessage
    {
        public byte Address;
        public byte AddressMa;
        public byte EntryNumber;
        public byte EventId;
        public byte Reserve;
        public string Parsed;
    }
}
