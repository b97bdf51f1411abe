/*
 * Progress stages of a send, from ready through preamble and transfer to outcomes.
 */
namespace KL_Firmware.Enums
{
    public enum SendState
    {
        Unknown,
        Ready,
        SendingPreamble,
        InProgress,
        Ignored,
        Error,
        Success,
        AlreadySent,
        Canceled
    }
}
