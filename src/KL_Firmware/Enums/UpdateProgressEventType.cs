/*
 * Which device family a progress update refers to: Kl, Ma or Bku.
 */
namespace KL_Firmware.Enums
{
    public enum UpdateProgressEventType
    {
        Kl,
        Ma,
        Bku
    }
}
