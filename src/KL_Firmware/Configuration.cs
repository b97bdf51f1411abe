/*
 * Process-wide flag named for resetting KL after patching, which defaults to false.
 */
namespace KL_Firmware
{
    public static class Configuration
    {
        public static bool ResetKlAfterPatching;
    }
}
