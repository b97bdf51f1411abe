/*
 * Holds the state of one БКУ device: its address, type, versions and check flags. Each constructor
 * chains to the shorter one, so every instance starts with IsFirstLoadInSess true, and Type and
 * Version stay 0 unless they are passed in.
 */
namespace KL_Firmware.Models
{
    public class Bku : IDevice
    {
        public byte Address { get; }

        public byte Type { get; }

        public bool IsChecked { get; set; }

        public bool IsLoaderChecked { get; set; }

        public byte Version { get; set; }

        public byte LoaderVersion { get; set; }

        public bool IsFirstLoadInSess { get; set; }

        public Bku(byte loaderVersion, byte address)
        {
            Address = address;
            LoaderVersion = loaderVersion;
            IsFirstLoadInSess = true;
        }

        public Bku(byte loaderVersion, byte address, byte type) : this(loaderVersion, address)
        {
            Type = type;
        }

        public Bku(byte loaderVersion, byte address, byte type, byte version) : this(loaderVersion, address, type)
        {
            Version = version;
        }
    }
}
