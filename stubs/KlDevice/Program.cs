// Stand-in for the devices on the RS-485 line (КЛ-И, БКУ and devices of other types): reads
// Modbus RTU frames on standard input, answers on standard output, logs to standard error.
// Started under socat, see README.md. Arguments: kl:ADDR:T1,T2,... (МА types, T/S gives the УА
// state S, 0 leaves the address empty), bku:ADDR, other:ADDR:TYPE.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using NullFX.CRC;

namespace KlDevice
{
    public static class Program
    {
        private static readonly Dictionary<byte, Device> Devices = new Dictionary<byte, Device>();

        public static void Main(string[] args)
        {
            foreach (var arg in args)
            {
                var parts = arg.Split(':');
                var address = byte.Parse(parts[1]);
                Devices[address] = parts[0] == "kl" ? Device.Kl(address, parts.Length > 2 ? parts[2] : "")
                    : parts[0] == "bku" ? Device.Bku(address)
                    : Device.Other(address, byte.Parse(parts[2]));
                Log($"Устройство {arg}");
            }

            new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep(100);
                    foreach (var device in Devices.Values) device.Tick();
                }
            }) {IsBackground = true}.Start();

            var input = Console.OpenStandardInput();
            var output = Console.OpenStandardOutput();
            while (true)
            {
                var frame = ReadFrame(input);
                if (frame == null) return;
                if (!Devices.TryGetValue(frame[0], out var device)) continue;

                var crc = Crc16.ComputeChecksum(Crc16Algorithm.Modbus, frame.Take(frame.Length - 2).ToArray());
                if (frame[frame.Length - 2] != (byte) crc || frame[frame.Length - 1] != (byte) (crc >> 8))
                {
                    Log($"[{frame[0]}] неверная CRC запроса");
                    continue;
                }

                var answer = device.Handle(frame);
                var answerCrc = Crc16.ComputeChecksum(Crc16Algorithm.Modbus, answer);
                var bytes = answer.Concat(new[] {(byte) answerCrc, (byte) (answerCrc >> 8)}).ToArray();
                output.Write(bytes, 0, bytes.Length);
                output.Flush();
            }
        }

        public static void Log(string message) => Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {message}");

        /// <summary>
        /// The frame length here comes from the function code alone, while Modbus RTU itself
        /// delimits frames by at least 3.5 character times of line silence, which this stub never
        /// measures.
        /// </summary>
        private static byte[] ReadFrame(Stream input)
        {
            var head = ReadBytes(input, 2);
            if (head == null) return null;
            // 03: start, count, CRC; 16: start, count, byte count, data, CRC; others: address,
            // function, CRC (their length is unknown here, so the device refuses them).
            var rest = head[1] == 3 ? ReadBytes(input, 6)
                : head[1] == 16 ? ReadBytes(input, 5)
                : ReadBytes(input, 2);
            if (rest == null) return null;
            if (head[1] == 16)
            {
                var data = ReadBytes(input, rest[4] + 2);
                if (data == null) return null;
                rest = rest.Concat(data).ToArray();
            }

            return head.Concat(rest).ToArray();
        }

        private static byte[] ReadBytes(Stream input, int count)
        {
            var buffer = new byte[count];
            for (var read = 0; read < count;)
            {
                var n = input.Read(buffer, read, count - read);
                if (n <= 0) return null;
                read += n;
            }

            return buffer;
        }
    }

    public class Device
    {
        // Registers, as ../shared/design.md lists them.
        private const int TypeReg = 976, LoaderVersionReg = 1000, MaTypeReg = 10000, MaStateReg = 12134, CommandsReg = 5222;
        private const int CommandReg = 30000, PreambleReg = 30001, PacketReg = 30005, PatchTableReg = 30135;
        private const int VersionTableReg = 31000, StateTableReg = 31100, RequestedPacketReg = 31226, PatchingDataReg = 31227;
        // Firmware states (FirmwareStateEnum).
        private const int Undefined = 0, NotYetPatched = 1, NotToBePatched = 2, InProgress = 3, Errored = 4, Successful = 5,
            NoFirmware = 7, LostConnection = 9;
        private const int Units = 252, LoaderUnit = 251;

        private readonly ushort[] _regs = new ushort[65536];
        private readonly byte _address;
        private readonly bool _isKl;

        private byte _uploadType, _uploadVersion;
        private uint _uploadLength;
        private ushort _uploadCrc;
        private int _expectedPacket;
        private readonly List<byte> _image = new List<byte>();

        private readonly int[] _states = new int[Units];
        private readonly int[] _progress = new int[Units];
        private readonly List<int> _queue = new List<int>();
        private bool _parallel;
        private DateTime _started;

        private Device(byte address, byte type, byte version, byte loaderVersion, bool isKl)
        {
            _address = address;
            _isKl = isKl;
            _regs[TypeReg] = type;
            _regs[TypeReg + 1] = version;
            _regs[LoaderVersionReg] = loaderVersion;
        }

        public static Device Kl(byte address, string mas)
        {
            var device = new Device(address, 100, 12, 3, true);
            var ma = 1;
            foreach (var item in mas.Split(new[] {','}, StringSplitOptions.RemoveEmptyEntries))
            {
                var typeAndState = item.Split('/');
                device.SetByte(MaTypeReg, ma - 1, byte.Parse(typeAndState[0]));
                device.SetByte(MaStateReg, ma - 1, typeAndState.Length > 1 ? byte.Parse(typeAndState[1]) : (byte) 0);
                ma++;
            }

            return device;
        }

        public static Device Bku(byte address) => new Device(address, 60, 5, 2, false);

        public static Device Other(byte address, byte type) => new Device(address, type, 1, 0, false);

        private byte GetByte(int register, int index) => (byte) (_regs[register + index / 2] >> (index % 2 * 8));

        private void SetByte(int register, int index, byte value)
        {
            var shift = index % 2 * 8;
            _regs[register + index / 2] = (ushort) ((_regs[register + index / 2] & ~(0xFF << shift)) | (value << shift));
        }

        private void SetUnit(int unit, int state, int progress)
        {
            _states[unit] = state;
            _progress[unit] = progress;
            // КЛ-И: the whole byte is its state; the others: progress in the high nibble.
            SetByte(StateTableReg, unit, (byte) (unit == 0 ? state : (progress << 4) | state));
        }

        public byte[] Handle(byte[] frame)
        {
            lock (this)
            {
                var function = frame[1];
                if (function != 3 && function != 16) return Exception(function, 1);

                var start = (frame[2] << 8) | frame[3];
                var count = (frame[4] << 8) | frame[5];
                // A Modbus device answers exception 3 to a function 16 request whose byte count is
                // not twice the register count; this stub never checks frame[6] against count.
                if (count == 0 || count > (function == 3 ? 125 : 123)) return Exception(function, 3);
                if (start + count > 65536) return Exception(function, 2);

                if (function == 3)
                {
                    var answer = new List<byte> {_address, 3, (byte) (count * 2)};
                    for (var i = 0; i < count; i++)
                    {
                        answer.Add((byte) (_regs[start + i] >> 8));
                        answer.Add((byte) _regs[start + i]);
                    }

                    return answer.ToArray();
                }

                var values = new ushort[count];
                for (var i = 0; i < count; i++)
                {
                    values[i] = (ushort) ((frame[7 + i * 2] << 8) | frame[8 + i * 2]);
                    _regs[start + i] = values[i];
                }

                if (_isKl) Written(start, values);
                return frame.Take(6).ToArray();
            }
        }

        private byte[] Exception(byte function, byte code) => new[] {_address, (byte) (function | 0x80), code};

        private void Written(int start, ushort[] values)
        {
            switch (start)
            {
                case PreambleReg when values.Length >= 4:
                    _uploadType = (byte) (values[0] >> 8);
                    _uploadVersion = (byte) values[0];
                    _uploadLength = ((uint) values[1] << 16) | values[2];
                    _uploadCrc = values[3];
                    _image.Clear();
                    _expectedPacket = 0;
                    _regs[RequestedPacketReg] = 0;
                    Program.Log($"[{_address}] преамбула: тип {_uploadType}, версия {_uploadVersion}, длина {_uploadLength}");
                    break;
                case PacketReg:
                    if (values[0] != _expectedPacket) break;
                    for (var i = 1; i < values.Length && _image.Count < _uploadLength; i++)
                    {
                        _image.Add((byte) values[i]);
                        if (_image.Count < _uploadLength) _image.Add((byte) (values[i] >> 8));
                    }

                    _regs[RequestedPacketReg] = (ushort) ++_expectedPacket;
                    if (_image.Count >= _uploadLength) ImageDone();
                    break;
                case CommandReg when values[0] == 1 || values[0] == 2:
                    Start(values[0] == 2);
                    break;
                case CommandReg when values[0] == 3:
                    Stop();
                    break;
                case CommandsReg when values[0] == 1:
                    Reset();
                    break;
            }
        }

        private static int VersionEntry(byte type) => type == 100 ? 0 : type == 99 ? 20 : type >= 1 && type <= 19 ? type : -1;

        private void ImageDone()
        {
            var crcOk = Crc16.ComputeChecksum(Crc16Algorithm.Standard, _image.ToArray()) == _uploadCrc;
            var entry = VersionEntry(_uploadType);
            if (entry >= 0) _regs[VersionTableReg + entry] = (ushort) ((_uploadVersion << 8) | (crcOk ? 1 : 0));
            Program.Log($"[{_address}] образ типа {_uploadType} версии {_uploadVersion} принят, CRC {(crcOk ? "верна" : "неверна")}");
        }

        private void Start(bool parallel)
        {
            _queue.Clear();
            for (var unit = 0; unit < Units; unit++)
            {
                var flagged = ((_regs[PatchTableReg + unit / 16] >> (unit % 16)) & 1) == 1;
                var maType = unit == 0 || unit == LoaderUnit ? 0 : GetByte(MaTypeReg, unit - 1);
                var entry = unit == 0 ? 0 : unit == LoaderUnit ? 20 : VersionEntry((byte) maType);
                if (!flagged) SetUnit(unit, NotToBePatched, 0);
                else if (unit != 0 && unit != LoaderUnit && maType == 0) SetUnit(unit, LostConnection, 0);
                else if (entry < 0 || (_regs[VersionTableReg + entry] & 1) == 0) SetUnit(unit, NoFirmware, 0);
                else
                {
                    SetUnit(unit, NotYetPatched, 0);
                    _queue.Add(unit);
                }
            }

            _parallel = parallel;
            _started = DateTime.Now;
            UpdatePatchingData();
            Program.Log($"[{_address}] старт прошивки ({(parallel ? "параллельно" : "по очереди")}): {string.Join(", ", _queue)}");
        }

        private void Stop()
        {
            foreach (var unit in _queue) SetUnit(unit, Errored, _progress[unit]);
            _queue.Clear();
            UpdatePatchingData();
            Program.Log($"[{_address}] прошивка остановлена");
        }

        private void Reset()
        {
            _queue.Clear();
            for (var unit = 0; unit < Units; unit++) SetUnit(unit, Undefined, 0);
            UpdatePatchingData();
            Program.Log($"[{_address}] КЛ сброшен");
        }

        public void Tick()
        {
            lock (this)
            {
                if (_queue.Count == 0) return;
                foreach (var unit in _parallel ? _queue.ToList() : _queue.Take(1).ToList())
                {
                    if (_states[unit] == NotYetPatched)
                    {
                        SetUnit(unit, InProgress, 0);
                    }
                    else if (_progress[unit] < 10)
                    {
                        SetUnit(unit, InProgress, _progress[unit] + 1);
                    }
                    else
                    {
                        SetUnit(unit, Successful, 10);
                        _queue.Remove(unit);
                        Program.Log($"[{_address}] блок {unit} прошит");
                    }
                }

                UpdatePatchingData();
            }
        }

        private void UpdatePatchingData()
        {
            var steps = _queue.Select(unit => 11 - _progress[unit]).ToList();
            var remaining = steps.Count == 0 ? 0 : _parallel ? steps.Max() : steps.Sum();
            _regs[PatchingDataReg] = (ushort) _queue.Count;
            _regs[PatchingDataReg + 1] = (ushort) (DateTime.Now - _started).TotalSeconds;
            _regs[PatchingDataReg + 2] = (ushort) ((remaining + 9) / 10);
        }
    }
}
