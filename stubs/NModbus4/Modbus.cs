// Stand-in for the NModbus4 package, which no registry here serves: Modbus RTU master over a
// SerialPort with only the members that KL_Firmware calls (functions 03 and 16).
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;
using NullFX.CRC;

namespace Modbus
{
    /// <summary>
    /// The slave answered with an exception: SlaveExceptionCode is the exception code that follows the
    /// answer's function code (the request's with bit 0x80 set).
    /// </summary>
    public class SlaveException : Exception
    {
        public SlaveException(byte slave, byte functionCode, byte slaveExceptionCode)
            : base($"Slave {slave} answered function {functionCode} with exception code {slaveExceptionCode}")
        {
            SlaveExceptionCode = slaveExceptionCode;
        }

        public byte SlaveExceptionCode { get; }
    }
}

namespace Modbus.Device
{
    public interface IModbusSerialMaster
    {
        ModbusSerialTransport Transport { get; }

        ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);

        void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data);
    }

    public class ModbusSerialTransport
    {
        private const byte SlaveBusyCode = 6;
        private readonly SerialPort _port;

        internal ModbusSerialTransport(SerialPort port) => _port = port;

        public int Retries { get; set; } = 3;

        public int WaitToRetryMilliseconds { get; set; } = 250;

        public bool SlaveBusyUsesRetryCount { get; set; }

        public int ReadTimeout
        {
            get => _port.ReadTimeout;
            set => _port.ReadTimeout = value;
        }

        public int WriteTimeout
        {
            get => _port.WriteTimeout;
            set => _port.WriteTimeout = value;
        }

        /// <summary>
        /// Sends the request (its CRC appended) and returns the answer without its CRC. A time-out,
        /// a bad CRC and, when SlaveBusyUsesRetryCount is set, a busy slave are tried again up to
        /// Retries times.
        /// </summary>
        internal byte[] Request(byte[] pdu, Func<byte[], int> answerLength)
        {
            for (var attempt = 0; ; attempt++)
            {
                // A busy slave is retried here only when SlaveBusyUsesRetryCount is set, and then
                // it counts against Retries; otherwise its SlaveException goes straight to the
                // caller, whereas NModbus4 keeps retrying a busy slave without counting the
                // attempts.
                try
                {
                    return RequestOnce(pdu, answerLength);
                }
                catch (Exception ex) when (attempt < Retries && (ex is TimeoutException || ex is IOException ||
                                                                 ex is SlaveException se && se.SlaveExceptionCode == SlaveBusyCode && SlaveBusyUsesRetryCount))
                {
                    Thread.Sleep(WaitToRetryMilliseconds);
                }
            }
        }

        private byte[] RequestOnce(byte[] pdu, Func<byte[], int> answerLength)
        {
            var frame = new byte[pdu.Length + 2];
            Array.Copy(pdu, frame, pdu.Length);
            var crc = Crc16.ComputeChecksum(Crc16Algorithm.Modbus, pdu);
            frame[pdu.Length] = (byte) crc;
            frame[pdu.Length + 1] = (byte) (crc >> 8);

            _port.DiscardInBuffer();
            _port.Write(frame, 0, frame.Length);

            // Slave address, function code and one more byte tell the length of the rest.
            var head = ReadExactly(3);
            var length = (head[1] & 0x80) != 0 ? 3 : answerLength(head);
            var answer = new byte[length + 2];
            Array.Copy(head, answer, 3);
            Array.Copy(ReadExactly(answer.Length - 3), 0, answer, 3, answer.Length - 3);

            var body = new byte[length];
            Array.Copy(answer, body, length);
            var expected = Crc16.ComputeChecksum(Crc16Algorithm.Modbus, body);
            if (answer[length] != (byte) expected || answer[length + 1] != (byte) (expected >> 8))
            {
                throw new IOException("Checksums failed to match");
            }

            if ((body[1] & 0x80) != 0)
            {
                throw new SlaveException(body[0], body[1], body[2]);
            }

            return body;
        }

        private byte[] ReadExactly(int count)
        {
            var buffer = new byte[count];
            for (var read = 0; read < count;)
            {
                read += _port.Read(buffer, read, count - read);
            }

            return buffer;
        }
    }

    public class ModbusSerialMaster : IModbusSerialMaster
    {
        private ModbusSerialMaster(SerialPort port) => Transport = new ModbusSerialTransport(port);

        public ModbusSerialTransport Transport { get; }

        public static ModbusSerialMaster CreateRtu(SerialPort serialPort) => new ModbusSerialMaster(serialPort);

        /// <summary>
        /// No bound on numberOfPoints is checked here, while NModbus4 rejects more than 125
        /// registers with an ArgumentException before anything is sent.
        /// </summary>
        public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            var answer = Transport.Request(
                new byte[] {slaveAddress, 3, (byte) (startAddress >> 8), (byte) startAddress, (byte) (numberOfPoints >> 8), (byte) numberOfPoints},
                head => 3 + head[2]);
            var result = new ushort[numberOfPoints];
            for (var i = 0; i < result.Length; i++)
            {
                result[i] = (ushort) ((answer[3 + i * 2] << 8) | answer[4 + i * 2]);
            }

            return result;
        }

        /// <summary>
        /// No bound on data.Length is checked here, while NModbus4 rejects more than 123 registers
        /// with an ArgumentException before anything is sent.
        /// </summary>
        public void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data)
        {
            var pdu = new byte[7 + data.Length * 2];
            pdu[0] = slaveAddress;
            pdu[1] = 16;
            pdu[2] = (byte) (startAddress >> 8);
            pdu[3] = (byte) startAddress;
            pdu[4] = (byte) (data.Length >> 8);
            pdu[5] = (byte) data.Length;
            pdu[6] = (byte) (data.Length * 2);
            for (var i = 0; i < data.Length; i++)
            {
                pdu[7 + i * 2] = (byte) (data[i] >> 8);
                pdu[8 + i * 2] = (byte) data[i];
            }

            Transport.Request(pdu, head => 6);
        }
    }
}
