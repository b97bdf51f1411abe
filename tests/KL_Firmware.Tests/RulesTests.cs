/*
 * Checks the program's pure helpers with worked values: byte and register conversions, MA and KL
 * type names against their raw codes, and how a state code is turned into a label and colour for a
 * given MA type.
 */
using System.Collections.Generic;
using System.Drawing;
using Common;
using Enums;
using Xunit;

namespace KL_Firmware.Tests
{
    public class RulesTests
    {
        [Fact]
        public void BytesConversions()
        {
            // GetBytes(true) puts each register's low byte first, so 0x1234 gives 0x34, 0x12; with
            // false the high byte comes first.
            Assert.Equal(new byte[] {0x34, 0x12, 0x78, 0x56}, new ushort[] {0x1234, 0x5678}.GetBytes(true));
            Assert.Equal(new byte[] {0x12, 0x34}, new ushort[] {0x1234}.GetBytes(false));
            // Half-bytes come out lowest nibble first, so 0x1234 gives 4, 3, 2, 1.
            Assert.Equal(new byte[] {4, 3, 2, 1}, Bytes.GetHalfBytes(new ushort[] {0x1234}));
            Assert.Equal(3, ((byte) 0xA3).GetHalfByte(Bit.LOW));
            Assert.Equal(10, ((byte) 0xA3).GetHalfByte(Bit.HIGH));
            // An odd trailing byte becomes a last register with a zero high byte, as 0x56 becomes
            // 0x0056.
            Assert.Equal(new ushort[] {0x1234, 0x0056}, Bytes.BytesToUshorts(new byte[] {0x34, 0x12, 0x56}));
            Assert.Equal(new ushort[] {0x0078}, Bytes.BytesToUshorts(new byte[] {0x78}));
            Assert.Equal(new ushort[] {0x0001, 0x0002}, Bytes.IntToUshorts(0x00010002));
            // The first bool is bit 0 and the sixteenth is bit 15, so true at both ends gives
            // 0x8001.
            Assert.Equal(new ushort[] {0x8001}, new List<bool> {true, false, false, false, false, false, false, false,
                false, false, false, false, false, false, false, true}.BitsToUshorts());
            Assert.Equal("001a ", Bytes.UshortToString(0x1A));
            Assert.Equal("null", Bytes.UshortToString(null));
        }

        [Fact]
        public void CommonTypesNamesAndCodes()
        {
            Assert.Equal(CommonTypes.IpdTType, CommonTypes.GetMaType(18));
            Assert.Equal("42", CommonTypes.GetMaType(42));
            Assert.Equal(99, CommonTypes.GetRawMaType(CommonTypes.LoaderCommonType));
            Assert.Equal(59, CommonTypes.GetRawMaType(CommonTypes.BkuLoaderType));
            Assert.Equal(8, CommonTypes.GetRawMaType(CommonTypes.Mkv2Type));
            // A name no table knows gives raw type 0.
            Assert.Equal(0, CommonTypes.GetRawMaType("нет такого"));
            Assert.Equal("АИ", CommonTypes.GetKlType(100));
        }

        [Fact]
        public void StateDictionaryPrefersTypeTables()
        {
            // The same code 4 reads differently for each type, so GetState looks in the type's own
            // table first; code 12, unknown for IprType, gives the unknown-state text in dark red.
            Assert.Equal((StateDictionary.Fire, Color.Red), StateDictionary.GetState(4, CommonTypes.IprType));
            Assert.Equal((StateDictionary.ContactShorted, Color.Red), StateDictionary.GetState(4, CommonTypes.Mkv4Type));
            Assert.Equal((StateDictionary.OptoRelay, Color.Red), StateDictionary.GetState(4, CommonTypes.Mkr2Type));
            Assert.Equal((StateDictionary.Fault, Color.Yellow), StateDictionary.GetState(2, CommonTypes.Mkr2Type));
            Assert.Equal(("Неизвестное состояние", Color.DarkRed), StateDictionary.GetState(12, CommonTypes.IprType));
        }
    }
}
