/*
 * Holds one КЛ found on the Modbus line: its address, type and firmware versions, plus two tables
 * keyed by МА address that ReadMas fills from two 125-register blocks. PresentMas and GetMaType
 * read only those tables, and a missing or zero type code means no МА at that address.
 */
using System.Collections.Generic;
using System.Linq;
using Common;
using Enums;
using KL_Firmware.Common;
using KL_Firmware.Models;
using Modbus.Device;

namespace KL
{
    public class Kl : IDevice
    {
        public byte Address { get; }

        public byte Type { get; }

        public bool IsChecked { get; set; }

        public bool IsLoaderChecked { get; set; }

        public byte Version { get; set; }

        public byte LoaderVersion { get; set; }

        /// <summary>
        /// Коды типов МА, ключ - адрес МА (1..250), 0 - МА нет
        /// </summary>
        public IDictionary<int, byte> MaTypes { get; } = new Dictionary<int, byte>();

        /// <summary>
        /// Коды состояний УА, ключ - адрес МА
        /// </summary>
        public IDictionary<int, byte> MaStates { get; } = new Dictionary<int, byte>();

        /// <summary>
        /// Адреса отмеченных МА
        /// </summary>
        public ISet<int> CheckedMas { get; } = new SortedSet<int>();

        public Kl(byte loaderVersion, byte address, byte type, byte version)
        {
            LoaderVersion = loaderVersion;
            Address = address;
            Type = type;
            Version = version;
        }

        /// <summary>
        /// An address that was never read is passed on as type code 0, so it gets the same name as
        /// an empty address.
        /// </summary>
        public string GetMaType(int address)
        {
            return CommonTypes.GetMaType(MaTypes.TryGetValue(address, out var type) ? type : (byte) 0);
        }

        /// <summary>
        /// Чтение типов МА и состояний УА из КЛ
        /// </summary>
        public ModbusError ReadMas(IModbusSerialMaster modbus)
        {
            // The type block is required: on any error the method returns at once and leaves both
            // tables unchanged.
            var (types, error) = modbus.ReadRegisters(Address, (ushort) MaRegs.TYPE, 125);
            if (error != ModbusError.None) return error;
            // A failure here does not stop the method; its error is kept and returned only after
            // the types are stored.
            var (states, stateError) = modbus.ReadRegisters(Address, (ushort) MaRegs.NE_STATE, 125);

            var rawTypes = types.GetBytes(true);
            // When the state read yields no registers, rawStates stays null and every state below
            // is stored as 0.
            var rawStates = states?.GetBytes(true);
            for (var i = 0; i < rawTypes.Count; i++)
            {
                // Byte index i becomes МА address i + 1, so the first byte is address 1 and key 0
                // is never written.
                MaTypes[i + 1] = rawTypes[i];
                MaStates[i + 1] = rawStates?[i] ?? 0;
            }

            return stateError;
        }

        /// <summary>
        /// Адреса, на которых есть МА
        /// </summary>
        public IEnumerable<int> PresentMas => MaTypes.Where(pair => pair.Value != 0).Select(pair => pair.Key);
    }
}
