/*
 * Image key strings for the loading, done, ignore, error and book states.
 */
namespace KL_Firmware
{
    public static class Images
    {
        public const string Loading = "loading";
        public const string Done = "done";
        public const string Ignore = "ignore";
        public const string Error = "error";
        public const string Book = "book";
    }
}
