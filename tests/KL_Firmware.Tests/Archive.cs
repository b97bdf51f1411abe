using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using NullFX.CRC;

namespace KL_Firmware.Tests
{
    /// <summary>
    /// Makes a firmware archive as design.md describes it, entry names in cp1251.
    /// </summary>
    public static class Archive
    {
        public static string Make(params (string Name, byte[] Data)[] entries)
        {
            var folder = Path.Combine(Path.GetTempPath(), $"kl_zip_{Guid.NewGuid():N}");
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, "firmware.zip");
            using (var archive = new ZipArchive(File.Create(path), ZipArchiveMode.Create, false, Encoding.GetEncoding(1251)))
            {
                foreach (var (name, data) in entries)
                {
                    using (var stream = archive.CreateEntry(name).Open())
                    {
                        stream.Write(data, 0, data.Length);
                    }
                }
            }

            return path;
        }

        public static byte[] Text(string text) => Encoding.UTF8.GetBytes(text);

        /// <summary>
        /// An image of the given length followed by its CRC (low byte first), which Zip checks and drops.
        /// </summary>
        public static byte[] Image(int length, byte seed)
        {
            var image = new byte[length + 2];
            for (var i = 0; i < length; i++) image[i] = (byte) (seed + i * 7);
            var crc = Crc16.ComputeChecksum(Crc16Algorithm.Standard, image.Take(length).ToArray());
            image[length] = (byte) crc;
            image[length + 1] = (byte) (crc >> 8);
            return image;
        }
    }
}
