/*
 * Per-device firmware patch states, from not yet patched through in progress to success or several
 * failure kinds.
 */
namespace KL_Firmware.Common
{
    public enum FirmwareStateEnum
    {
        Undefined,
        NotYetPatched,
        NotToBePatched,
        PatchingInProgress,
        PatchingErrored,
        PatchingSuccessful,
        ParchingCrcError,
        UnableToPatchOrNoFirmware,
        UnableToPatchTypes,
        UnableToPatchLostConnection
    }
}
