/*
 * Checks how `Zip` reads a firmware archive. Entry names supply the device type and the version
 * after the last underscore, with or without a file extension. `Decompress` verifies each image's
 * checksum before any firmware can be read. The constructor rejects a file that is not a zip.
 */
using System.IO;
using System.Linq;
using Common;
using Xunit;

namespace KL_Firmware.Tests
{
    public class ZipTests
    {
        [Fact]
        public void ArchiveListsItsFirmware()
        {
            var ipr = Archive.Image(300, 1);
            var ipdT = Archive.Image(129, 2);
            var zip = new Zip(Archive.Make(
                ("ИПР-И-А_5", ipr), ("ИПР-И-А_WORD_5", Archive.Text("ИПР: исправлена индикация")),
                ("ИПДSLSHТ-И_7.bin", ipdT), ("ИПДSLSHТ-И_WORD_7.txt", Archive.Text("ИПД/Т")),
                ("Library_3", Archive.Text("библиотека 3"))));

            zip.Decompress();

            // Only types that have an image are listed, in the order of `Zip.Devices`; the library
            // entry is not among them.
            Assert.Equal(new[] {CommonTypes.IprType, CommonTypes.IpdTType}, Zip.Devices.Where(zip.ContainsFirmware));
            Assert.Equal(5, zip.GetVersion(CommonTypes.IprType));
            Assert.Equal(7, zip.GetVersion(CommonTypes.IpdTType));
            // The stored image is longer than the firmware: only its first 300 bytes come back
            // from `GetFirmware`.
            Assert.Equal(ipr.Take(300), zip.GetFirmware(CommonTypes.IprType));
            Assert.Equal(ipdT.Take(129), zip.GetFirmware(CommonTypes.IpdTType));
            Assert.Equal("ИПР: исправлена индикация", zip.GetDescription()[CommonTypes.IprType].Item2);
            // The library entry yields its version as the string `"3"`, together with its text.
            Assert.Equal(("3", "библиотека 3"), zip.GetDescription()[Zip.LibraryStringType]);
        }

        [Fact]
        public void ImageWithWrongCrcIsRefused()
        {
            var image = Archive.Image(300, 1);
            // Inverting one byte inside the image breaks its checksum, so `Decompress` throws an
            // error naming the entry.
            image[10] ^= 0xFF;
            var zip = new Zip(Archive.Make(("ИПР-И-А_5", image)));

            var error = Assert.Throws<InvalidDataException>(() => zip.Decompress());

            Assert.Equal("Неверная контрольная сумма файла ИПР-И-А_5", error.Message);
        }

        [Fact]
        public void NonZipIsRefused()
        {
            var error = Assert.Throws<FileFormatException>(() => new Zip("/tmp/firmware.txt"));

            Assert.Equal("Ожидался файл формата zip", error.Message);
        }
    }
}
