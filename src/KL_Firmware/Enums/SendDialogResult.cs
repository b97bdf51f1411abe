/*
 * Choices returned from a send dialog, including retry and ignore.
 */
namespace KL_Firmware.Enums
{
    public enum SendDialogResult
    {
        Undefined,
        Cancel,
        NoErrors,
        Retry,
        Ignore
    }
}
