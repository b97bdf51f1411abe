/*
 * Converts between 16-bit register values and smaller units: bytes, nibbles, bit pairs, single
 * bits and hex text. Most methods handle one register at a time and work on their own. GetBits
 * builds on GetBit, BytesToUshorts builds on TwoBytesToUshort, and every Combine overload ends in
 * one array concatenation. No state is shared, so the helpers can be called in any order. Byte
 * order differs by method: GetBytes (by default) and BytesToUshorts put the low byte first, while
 * IntToUshorts puts the high word first.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Enums;

namespace Common
{
    public static class Bytes
    {
        /// <summary>
        /// With reverse set, each register yields its low byte and then its high byte, so 0x1234
        /// gives 0x34, 0x12. With reverse cleared it gives 0x12, 0x34. An empty array gives an
        /// empty list.
        /// </summary>
        public static List<byte> GetBytes(this ushort[] registers, bool reverse = true)
        {
            var result = new List<byte>();
            foreach (var t in registers)
            {
                if (reverse)
                {
                    result.Add((byte) (t & 0xFF));
                    result.Add((byte) ((t & 0xFF00) >> 8));
                }
                else
                {
                    result.Add((byte) ((t & 0xFF00) >> 8));
                    result.Add((byte) (t & 0xFF));
                }
            }

            return result;
        }

        /// <summary>
        /// Position 0 selects the low byte; any other value, including a negative one, selects the
        /// high byte.
        /// </summary>
        public static byte GetByte(ushort t, int position)
        {
            return position == 0 ? (byte) (t & 0xFF) : (byte) ((t & 0xFF00) >> 8);
        }

        /// <summary>
        /// Emits four nibbles per register from least to most significant, so 0x1234 gives 4, 3, 2,
        /// 1.
        /// </summary>
        public static List<byte> GetHalfBytes(ushort[] registers)
        {
            var result = new List<byte>();
            foreach (var t in registers)
            {
                result.Add((byte) (t & 0xFF & 0x0F));
                result.Add((byte) ((t & 0xFF) >> 4));
                result.Add((byte) ((t & 0xFF00) >> 8 & 0x0F));
                result.Add((byte) ((t & 0xFF00) >> 12));
            }

            return result;
        }

        /// <summary>
        /// LOW keeps bits 0–3 and HIGH shifts bits 4–7 down; any other Bit value raises an
        /// ArgumentException.
        /// </summary>
        public static byte GetHalfByte(this byte t, Bit position)
        {
            switch (position)
            {
                case Bit.LOW:
                    return (byte) (t & 0x0F);
                case Bit.HIGH:
                    return (byte) (t >> 4);
                default:
                    throw new System.ArgumentException(
                        $"Попытка использовать невалидное значение позиции {position} для функции GetHalfByte(byte, Bit)");
            }
        }

        /// <summary>
        /// Positions 0, 1 and 2 select nibbles from the least significant upward; every other
        /// value, not only 3, returns the top nibble, so 0xABCD at position 7 gives 0xA.
        /// </summary>
        public static byte GetHalfByte(ushort t, int position)
        {
            switch (position)
            {
                case 0:
                    return (byte) (t & 0xFF & 0x0F);
                case 1:
                    return (byte) ((t & 0xFF) >> 4);
                case 2:
                    return (byte) ((t & 0xFF00) >> 8 & 0x0F);
                default:
                    return (byte) ((t & 0xFF00) >> 12);
            }
        }

        /// <summary>
        /// Uses the same least-significant-first order as BitsToUshorts, so packing the result
        /// gives back the original registers.
        /// </summary>
        public static List<bool> GetBits(ushort[] registers)
        {
            var bitList = new List<bool>();

            foreach (var t in registers)
            {
                for (var j = 0; j < 16; j++)
                {
                    bitList.Add(GetBit(t, j));
                }
            }

            return bitList;
        }

        /// <summary>
        /// Packs bits LSB-first, 16 per register. A trailing partial word is kept even when it is
        /// all zero, so the output length is always ceil(count/16).
        /// </summary>
        public static ushort[] BitsToUshorts(this List<bool> bits)
        {
            var result = new List<ushort>();
            ushort value = 0;
            for (var i = 0; i < bits.Count; i++)
            {
                var pos = i % 16;
                // Each position is written only once per word, so the addition acts as a bitwise
                // OR; true, false, true sets bits 0 and 2 and packs to 5.
                value += (ushort) ((bits[i] ? 1 : 0) << pos);
                if (pos == 15)
                {
                    result.Add(value);
                    value = 0;
                }
            }

            if (bits.Count % 16 != 0)
            {
                result.Add(value);
            }

            return result.ToArray();
        }


        /// <summary>
        /// Returns the two bits starting at position. Above 7 the high byte is masked first, but
        /// the shift still uses the full position, so 0x0C00 at position 10 gives 3.
        /// </summary>
        public static byte GetTwoBits(ushort element, int position)
        {
            if (position > 7)
            {
                return (byte) ((element & 0xFF00) >> position & 3);
            }

            return (byte) ((element & 0xFF) >> position & 3);
        }

        /// <summary>
        /// Position counts from bit 0 of the whole word; for positions 0–15 the byte mask does not
        /// change the result, so 0x0100 at position 8 gives true.
        /// </summary>
        public static bool GetBit(ushort element, int position)
        {
            if (position > 7)
            {
                return System.Convert.ToBoolean((element & 0xFF00) >> position & 1);
            }

            return System.Convert.ToBoolean((element & 0xFF) >> position & 1);
        }

        /// <summary>
        /// Функция конвертации по позиции
        /// </summary>
        /// <param name="element"> 16 битное именение</param>
        /// <param name="position"> Позиция</param>
        public static byte GetByteFromUshort(ushort element, Bit position)
        {
            return position == Bit.HIGH
                ? System.Convert.ToByte((element & 0xFF00) >> 8)
                : System.Convert.ToByte(element & 0xFF);
        }

        /// <summary>
        /// Packs four bytes into two registers, with the first byte of each pair in the high half:
        /// 5, 0x10, 1, 2 gives 0x0510, 0x0102.
        /// </summary>
        public static ushort[] FourBytesToCommand(byte addressMa, byte code, byte param1, byte param2)
        {
            return new ushort[] {(ushort) ((addressMa << 8) | code), (ushort) ((param1 << 8) | param2)};
        }

        public static ushort TwoBytesToUshort(byte high, byte low)
        {
            // After the shift the two bytes cannot overlap, so the addition equals a bitwise OR:
            // 0x12, 0x34 gives 0x1234.
            return (ushort) ((high << 8) + low);
        }

        /// <summary>
        /// Bytes are read little-endian in pairs: data[i] is the low byte. With an odd length the
        /// last byte goes alone into the low byte of the last register.
        /// </summary>
        public static ushort[] BytesToUshorts(byte[] data)
        {
            var result = new List<ushort>();

            // Stopping at Length - 1 keeps data[i + 1] in range. An empty array skips both steps
            // and returns an empty array. {0x34, 0x12, 0x56} gives 0x1234, 0x0056.
            for (var i = 0; i < data.Length - 1; i += 2)
            {
                result.Add(TwoBytesToUshort(data[i + 1], data[i]));
            }

            if (data.Length % 2 == 1)
            {
                result.Add(TwoBytesToUshort(0, data.Last()));
            }

            return result.ToArray();
        }

        /// <summary>
        /// 0x00010002 gives {0x0001, 0x0002}.
        /// </summary>
        public static ushort[] IntToUshorts(uint value)
        {
            var (low, high) = ((ushort) value, (ushort) (value >> 16));
            return new[] {high, low};
        }

        /// <summary>
        /// Each Combine overload returns a new array with the first argument's values ahead of the
        /// second's.
        /// </summary>
        public static ushort[] Combine(this ushort value, ushort[] values)
        {
            return Combine(new[] {value}, values);
        }

        public static ushort[] Combine(this ushort[] values, ushort value)
        {
            return Combine(values, new[] {value});
        }
        
        public static ushort[] Combine(this ushort value1, ushort value2)
        {
            return new[] {value1, value2};
        }

        public static ushort[] Combine(this ushort[] values1, ushort[] values2)
        {
            return values1.Concat(values2).ToArray();
        }

        /// <summary>
        /// Writes each value as four lowercase hex digits followed by a space, so 0x00AB, 0x1234
        /// gives "00ab 1234 " with a trailing space; an empty array gives an empty string.
        /// </summary>
        public static string UshortToString(params ushort[] data)
        {
            if (data == null)
            {
                return "null";
            }
            
            var result = new StringBuilder();

            foreach (var d in data)
            {
                result.Append(System.Convert.ToString(d, 16).PadLeft(4, '0')).Append(' ');
            }

            return result.ToString();
        }
    }
}
