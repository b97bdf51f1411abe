/*
 * Unpacks a firmware zip archive and loads its contents into memory, keyed by device name.
 * Decompress extracts the archive to a folder beside it, GetFilesInfo sorts each extracted file by
 * its name into a text entry (version and text) or a CRC-checked firmware binary, and the folder
 * is then deleted. The query methods only read the two dictionaries filled this way, so they find
 * nothing until Decompress has run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using NullFX.CRC;

namespace KL_Firmware
{
    public class Zip
    {
        private const string ZipExtension = ".zip";
        private const string BinExtension = ".bin";
        private const string TxtExtension = ".txt";
        public const string ExtensionErrorMes = "Неверный формат файла";
        public const string LibraryStringType = "Library";
        /// <summary>
        /// Device names recognised in archive file names; a file whose name prefix matches none of
        /// these and is not the library entry is ignored.
        /// </summary>
        private static readonly List<string> _devices = new List<string>
        {
            "Загрузчик КЛ",
            "Загрузчик БКУ",
            "КЛ-И",
            "ИПР-И-А",
            "ИПТ-И",
            "ИПТ-СИ",
            "ИПД-И",
            "ИПП-И",
            "ИПП-СИ",
            "УДП-И",
            "МКВ2-И",
            "МКР2-И",
            "МКВ4-И",
            "МКР4-И",
            "ИПР-И-В",
            "МКВ2Р2-И",
            "МКВ2А-И",
            "МКО(В)-И",
            "МКО(С)-И",
            "МКС-И",
            "ИПД/Т-И",
            "ИПД/Т-СИ",
            "БКУ"
        };

        public static IReadOnlyList<string> Devices => _devices;

        private string _pathToNewFolder;
        /// <summary>
        /// Maps a device name, or LibraryStringType, to (version text, file contents) for text
        /// entries.
        /// </summary>
        private readonly Dictionary<string, (string, string)> _filesInfo;
        /// <summary>
        /// Maps a device name to its firmware bytes, with the trailing CRC removed.
        /// </summary>
        private readonly Dictionary<string, byte[]> _filesFirmware;

        private string Filename { get; }

        public Zip(string filename)
        {
            Filename = filename;
            if (Path.GetExtension(filename) != ZipExtension)
            {
                throw new FileFormatException("Ожидался файл формата zip");
            }

            _filesInfo = new Dictionary<string, (string, string)>();
            _filesFirmware = new Dictionary<string, byte[]>();
        }

        /// <summary>
        /// Returns the index of the last directory separator, or 0 when there is none; each hit
        /// moves i past it. With '/' as separator, "a/b/c" finds 1, then 3, then nothing, giving 3.
        /// </summary>
        private int FindIndex(string name)
        {
            int currentIdx = 0;
            int idx = 0;
            for (int i = 0; i < name.Length; i++)
            {
                idx = name.IndexOf(Path.DirectorySeparatorChar, i);
                if (idx != -1)
                {
                    i = idx;
                    currentIdx = idx;
                }
            }

            return currentIdx;
        }

        private string GetFileNameWithoutPath(string file)
        {
            return file.Substring(FindIndex(file) + 1, file.Length - (FindIndex(file) + 1));
        }

        /// <summary>
        /// Uses the machine byte order, little-endian on common platforms, so the first byte passed
        /// is the low byte.
        /// </summary>
        private ushort BAToUInt16(params byte[] bytes)
        {
            return BitConverter.ToUInt16(bytes, 0);
        }

        /// <summary>
        /// The file's last two bytes hold a CRC-16 of everything before them. They are removed, the
        /// Standard CRC-16 is recomputed over the rest, and a mismatch throws InvalidDataException,
        /// so only the payload is returned.
        /// </summary>
        private List<byte> OpenBinFile(string name)
        {
            long length = new FileInfo(name).Length;

            if (File.Exists(name))
            {
                List<byte> byteList = new List<byte>();
                ushort crc;

                using (BinaryReader b = new BinaryReader(File.Open(name, FileMode.Open)))
                {
                    byteList = new List<byte>(b.ReadBytes((int) length));
                }

                byte[] bytes = {byteList[byteList.Count - 2], byteList[byteList.Count - 1]};

                ushort storedCrc = BAToUInt16(bytes);

                byteList.RemoveAt(byteList.Count - 1);
                byteList.RemoveAt(byteList.Count - 1);
                crc = Crc16.ComputeChecksum(Crc16Algorithm.Standard, byteList.ToArray());
                if (crc != storedCrc)
                {
                    throw new InvalidDataException($"Неверная контрольная сумма файла {GetFileNameWithoutPath(name)}");
                }

                return byteList;
            }

            return null;
        }

        private void GetFilesInfo()
        {
            foreach (var file in Directory.GetFiles(_pathToNewFolder))
            {
                // The name is split on '_': the first part is the device, the last is the version,
                // and more than two parts marks a text entry. For example, "КЛ-И_info_12.txt" is
                // text for КЛ-И at version 12, and "КЛ-И_12.bin" is its firmware.
                string[] fileInfo = Path.GetFileNameWithoutExtension(GetFileNameWithoutPath(file)).Split('_');
                string curDeviceName = fileInfo.First();
                string curFWVersion = fileInfo.Last();
                bool isScript = fileInfo.Length > 2;

                if (string.Equals(curDeviceName, LibraryStringType))
                {
                    string value = File.ReadAllText(file);
                    _filesInfo[LibraryStringType] = (curFWVersion, value);
                }

                foreach (string device in _devices)
                {
                    // "SLSH" in a name stands for '/', which device names such as "ИПД/Т-И"
                    // contain but file names cannot.
                    if (string.Equals(curDeviceName.Replace("SLSH", "/"), device))
                    {
                        if (isScript)
                        {
                            string value = File.ReadAllText(file);
                            _filesInfo[device] = (curFWVersion, value);
                        }
                        else
                        {
                            byte[] bytes = OpenBinFile(file)?.ToArray();
                            // Add throws on a second firmware file for the same device, while text
                            // entries above simply overwrite.
                            _filesFirmware.Add(device, bytes);
                        }
                    }
                }
            }
        }

        public void Decompress()
        {
            int idx = FindIndex(Filename);

            _pathToNewFolder = (idx == 0) ? Filename : Filename.Substring(0, idx);
            _pathToNewFolder += Path.DirectorySeparatorChar + "DecompressedFirmware";
            // Code page 1251 is used to decode entry names; it needs the code-pages provider that
            // Program registers at startup.
            ZipFile.ExtractToDirectory(Filename, _pathToNewFolder, Encoding.GetEncoding(1251));

            try
            {
                GetFilesInfo();
            }
            finally
            {
                // The extracted folder is removed even if parsing throws; the loaded data lives
                // only in the dictionaries.
                Directory.Delete(_pathToNewFolder, true);
            }
        }

        public Dictionary<string, (string, string)> GetDescription()
        {
            return _filesInfo;
        }

        public bool ContainsFirmware(string type)
        {
            return _filesFirmware.ContainsKey(type);
        }


        public byte GetVersion(string type)
        {
            if (_filesInfo.ContainsKey(type))
            {
                // byte.Parse throws if the stored version is not a number from 0 to 255; 255 is
                // returned when there is no text entry.
                return byte.Parse(_filesInfo[type].Item1);
            }

            return 255;
        }

        public byte[] GetFirmware(string type)
        {
            if (_filesFirmware.ContainsKey(type))
            {
                return _filesFirmware[type];
            }

            return null;
        }
    }
}
