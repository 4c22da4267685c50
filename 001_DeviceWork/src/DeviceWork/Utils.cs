/*
 * Static helpers for device data: display formatting and truncation of doubles, packing and
 * unpacking of BCD bytes, bit counting, binary stream I/O for dates and length-prefixed byte
 * arrays, and conversion between primitive values and byte arrays through BitConverter. The
 * methods do not share state. Some come in pairs whose formats must stay in step: ToBCD and
 * FromBCD, the Read and Write stream methods, and ConvertFrom, ConvertTo and DataWidth, which
 * handle the same set of primitive types.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace DeviceWork
{
    public static class Utils
    {
        /// <summary>
        /// Rounds to 6 decimal places and formats with F20 unless another format is given, then
        /// strips trailing zeros. For example, 2.5 becomes "2.50000000000000000000" and is cut to
        /// "2.5"; 3.0 is cut down to "3.0", and then the separator and the last zero go as well,
        /// giving "3".
        /// </summary>
        public static string FloatDisplayFix(double value, string defaultFormat = null)
        {
			value = Math.Round(value, 6);

            string s = value.ToString(defaultFormat ?? "F20");

			// удаляем нули в конце дробной части, оставляя один, если дробная часть равна нулю
            for (int i = s.Length - 1; i > 0 && s.Contains(System.Globalization.NumberFormatInfo.CurrentInfo.NumberDecimalSeparator); i--)
            {
                // A nonzero last character ends the stripping. Because the loop condition also
                // checks for the separator, integer text such as "100" keeps its zeros.
                if (s[i] != '0') break;
                if (s[i-1] >= '0' && s[i-1] <= '9') s = s.Remove(i,1);
                else
                {
                    // Reached when the character before the trailing zero is the separator. Both
                    // are removed, so "3.0" becomes "3".
                    s = s.Remove(i-1, 2);
                    break;
                }
            }
			
			return s;
        }
		
		/// <summary>
		/// Truncates toward zero to fracDigits places by scaling with 10^fracDigits and casting to
		/// long. With 2 digits, 1.239 gives 123.9, then 123, then 1.23; -1.239 gives -1.23.
		/// </summary>
		public static double FloatFractionFix(double value, int fracDigits)
		{
			long frac = 1;
			for (int i = 0; i < fracDigits; i++) frac *= 10;
			long int_v = (long)(value * frac);
			return int_v / ((double)frac);
		}

        /// <summary>
        /// Compares count elements pairwise from the two offsets, using object.Equals on the boxed
        /// values that GetValue returns. A count of 0 or less returns true, and the first mismatch
        /// returns false.
        /// </summary>
        public static bool Equals(Array v1, int offset1, Array v2, int offset2, int count)
        {
            while (count-- > 0)
                if (!object.Equals(v1.GetValue(offset1++), v2.GetValue(offset2++))) return false;
            return true;
        }

        /// <summary>
        /// Преобразует value в cyclic-BCD, записывает в dest[offset...offset+digits]
        /// </summary>
        /// <param name="dest"></param>
        /// <param name="offset"></param>
        /// <param name="value"></param>
        /// <param name="digits"></param>
        public static void ToBCD(byte[] dest, int offset, ulong value, int digits)
        {
            if (dest == null) throw new ArgumentNullException("dest");
            // digits counts bytes, so at most 8 bytes, which is 16 decimal digits.
            if (digits < 0 || digits > 8) throw new ArgumentOutOfRangeException("digits");
            if (offset < 0 || offset + digits > dest.Length) throw new ArgumentOutOfRangeException("offset");

            // Writes the decimal digits of value two per byte. For example, 1234 with digits 2 is
            // padded to "1234", and parsing each pair as hex gives the bytes 0x12 and 0x34.
            string s = value.ToString();
            while (s.Length < digits * 2) s = '0' + s;
            for (int i = 0; i < digits; i++)
                dest[offset + i] = Convert.ToByte(s.Substring(2*i, 2), 16);
        }

        /// <summary>
        /// Декодирует BCD-значение из данных типа data, начиная с offset, количетсво байт равно count
        /// </summary>
        /// <param name="data"></param>
        /// <param name="offset"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        public static ulong FromBCD(byte[] data, int offset, int count)
        {
            if (data == null) throw new ArgumentNullException("data");
            if (count < 0 || count > data.Length) throw new ArgumentOutOfRangeException("count");
            if (offset < 0 || offset + count > data.Length) throw new ArgumentOutOfRangeException("offset");

            // Each byte is printed as two hex digits and read back as a decimal number. The bytes
            // 0x12, 0x34 give 12, then 12*100+34 = 1234. A byte with a nibble above 9, such as
            // 0x1A, makes byte.Parse throw FormatException, and a count of 0 returns 0.
            ulong result = 0;
            for (int i = offset; i < offset + count; i++)
            {
                result *= 100;
                result += byte.Parse(data[i].ToString("X2"));
            }
            return result;
        }

        /// <summary>
        /// Counts set bits by shifting right until no bits remain, so 0b1011 gives 3 and 0 gives 0.
        /// </summary>
        public static int GetSettedBits(ulong data)
        {
            int result = 0;
            while (data != 0)
            {
                if ((data & 1) != 0)
                    result += 1;
                data >>= 1;
            }
            return result;
        }

        /// <summary>
        /// Returns the zero-based index of the lowest set bit; for example, 0b1000 gives 3. For 0
        /// the loop never runs, so the result is -1.
        /// </summary>
        public static int GetSettedBitIndex(ulong data)
        {
            int index = -1;
            while (data != 0)
            {
                ++index;
                if ((data & 1) != 0)
                    return index;
                data >>= 1;
            }
            return index;
        }

        /// <summary>
        /// Reads six Int32 values in the order WriteDateTimeToStream writes them. Milliseconds and
        /// Kind are not stored, and invalid fields make the DateTime constructor throw.
        /// </summary>
        public static DateTime ReadDateTimeFromStream(BinaryReader reader)
        {
            int year = reader.ReadInt32();
            int month = reader.ReadInt32();
            int day = reader.ReadInt32();
            int hour = reader.ReadInt32();
            int minute = reader.ReadInt32();
            int second = reader.ReadInt32();
            return new DateTime(year, month, day, hour, minute, second);
        }

        /// <summary>
        /// The field order must stay in step with ReadDateTimeFromStream.
        /// </summary>
        public static void WriteDateTimeToStream(BinaryWriter writer, DateTime value)
        {
            writer.Write(value.Year);
            writer.Write(value.Month);
            writer.Write(value.Day);
            writer.Write(value.Hour);
            writer.Write(value.Minute);
            writer.Write(value.Second);
        }

        /// <summary>
        /// Expects an Int32 length prefix followed by that many bytes, which is the layout
        /// WriteBytesToStream produces.
        /// </summary>
        public static byte[] ReadBytesFromStream(BinaryReader reader)
        {
            byte[] bytes = new byte[reader.ReadInt32()];
            reader.Read(bytes, 0, bytes.Length);
            return bytes;
        }

        public static void WriteBytesToStream(BinaryWriter writer, byte[] value)
        {
            writer.Write(value.Length);
            writer.Write(value);
        }

        /// <summary>
        /// Emits space-separated groups of four bits with the least significant group last, and
        /// ignores any bits past the last full group. Tracing 0x1F with bitcount 8: the first group
        /// inserts "1111", the second puts "0001" in front, and Trim removes the leading space,
        /// giving "0001 1111".
        /// </summary>
        public static string UintToBitmask(UInt64 data, int bitcount)
        {
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < bitcount / 4; ++i)
            {
                for (int j = 0; j < 4; ++j)
                {
                    builder.Insert(0, (data & 1) > 0 ? '1' : '0');
                    data >>= 1;
                }
                builder.Insert(0, ' ');
            }
            return builder.ToString().Trim();
        }

		/// <summary>
		/// Преобразует массив байт в значение выбранного типа начная с заданного индекса
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="data"></param>
		/// <param name="startIndex"></param>
		/// <returns></returns>
        public static object ConvertFrom<T>(byte[] data, int startIndex)
        {
            // Chooses the BitConverter reader by typeof(T) and returns the value boxed, in the
            // machine's byte order. For sbyte the byte is reinterpreted in the default unchecked
            // context, so 0xFF gives -1. Any unsupported T returns null.
            if (typeof(T) == typeof(byte)) return data[startIndex];
            else if (typeof(T) == typeof(sbyte)) return (sbyte)data[startIndex];
            else if (typeof(T) == typeof(bool)) return BitConverter.ToBoolean(data, startIndex);
            else if (typeof(T) == typeof(ushort)) return BitConverter.ToUInt16(data, startIndex);
            else if (typeof(T) == typeof(short)) return BitConverter.ToInt16(data, startIndex);
            else if (typeof(T) == typeof(uint)) return BitConverter.ToUInt32(data, startIndex);
            else if (typeof(T) == typeof(int)) return BitConverter.ToInt32(data, startIndex);
            else if (typeof(T) == typeof(float)) return BitConverter.ToSingle(data, startIndex);
            else if (typeof(T) == typeof(ulong)) return BitConverter.ToUInt64(data, startIndex);
            else if (typeof(T) == typeof(long)) return BitConverter.ToInt64(data, startIndex);
            else if (typeof(T) == typeof(double)) return BitConverter.ToDouble(data, startIndex);
            else return null;
        }

		/// <summary>
		/// Преобразует заданное значение в массив байт
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="value"></param>
		/// <returns></returns>
        public static byte[] ConvertTo<T>(T value)
        {
            // Boxing to object lets each branch unbox to the concrete type that its typeof check
            // has just matched. The returned length equals DataWidth<T>(), and any unsupported T
            // returns null.
            object o = value;
            if (typeof(T) == typeof(byte)) return new byte[] { (byte)o };
            else if (typeof(T) == typeof(sbyte)) return new byte[] { (byte)(sbyte)o };
            else if (typeof(T) == typeof(bool)) return BitConverter.GetBytes((bool)o);
            else if (typeof(T) == typeof(ushort)) return BitConverter.GetBytes((ushort)o);
            else if (typeof(T) == typeof(short)) return BitConverter.GetBytes((short)o);
            else if (typeof(T) == typeof(uint)) return BitConverter.GetBytes((uint)o);
            else if (typeof(T) == typeof(int)) return BitConverter.GetBytes((int)o);
            else if (typeof(T) == typeof(float)) return BitConverter.GetBytes((float)o);
            else if (typeof(T) == typeof(ulong)) return BitConverter.GetBytes((ulong)o);
            else if (typeof(T) == typeof(long)) return BitConverter.GetBytes((long)o);
            else if (typeof(T) == typeof(double)) return BitConverter.GetBytes((double)o);
            else return null;
        }

		/// <summary>
		/// Преобразует заданное значение в выбранный тип
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="dest"></param>
		/// <param name="startIndex"></param>
		/// <param name="value"></param>
        public static void ConvertTo<T>(byte[] dest, int startIndex, T value)
        {
            // A null from the value overload means T is unsupported, and it is turned into an
            // exception here. Array.Copy throws if dest has fewer bytes after startIndex than the
            // type's width.
            byte[] tmp = ConvertTo<T>(value);
            if (tmp == null) throw new ArgumentOutOfRangeException("unknown conversion type");
            Array.Copy(tmp, 0, dest, startIndex, tmp.Length);
        }

        /// <summary>
		/// Возвращает количество байт в текущем типе данных 
		/// </summary>
		/// <typeparam name="T"></typeparam>
        public static int DataWidth<T>()
        {
            // Covers the same types as ConvertFrom and ConvertTo, counting bool as one byte, as
            // BitConverter stores it. Any other type gives 0.
            if (typeof(T) == typeof(byte) ||
                typeof(T) == typeof(sbyte) ||
                typeof(T) == typeof(bool)) return 1;
            else if (typeof(T) == typeof(ushort) ||
                typeof(T) == typeof(short)) return 2;
            else if (typeof(T) == typeof(uint) ||
                typeof(T) == typeof(int) ||
                typeof(T) == typeof(float)) return 4;
            else if (typeof(T) == typeof(ulong) ||
                typeof(T) == typeof(long) ||
                typeof(T) == typeof(double)) return 8;
            else return 0;
        }

    }
}
