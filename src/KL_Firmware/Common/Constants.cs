/*
 * Holds mutable static settings: a count of 250 and three byte-valued type codes.
 */
namespace KL_Firmware.Common
{
    public static class Constants
    {
        public static int MaCount = 250;

        public static byte KlAiType = 100;
        public static byte KlAiLoaderType = 99;

        public static byte BkuType = 60;
    }
}
