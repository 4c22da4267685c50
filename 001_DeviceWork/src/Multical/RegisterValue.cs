using System;
using System.Collections;
using System.Globalization;

namespace Multical
{
    /// <summary>
    /// Decodes register blocks. Each value has a 3-byte header (unit, byte count, sign/exponent
    /// byte) followed by a big-endian mantissa of that many bytes.
    /// </summary>
    public class RegisterValue
    {
        private struct RegisterUnitValue
        {
            public byte Uint;
            public double Value;
            public int NextValueIndex;
        }

        /// <summary>
        /// Производит разбор данных из байтового массива.
        /// </summary>
        /// <param name="data">Блок данных</param>
        /// <returns>
        /// Список разобранных регистров в виде пар (имя регистра, значение регистра).
        /// </returns>
        public Hashtable Parse(byte[] data)
        {
            // The layout is repeated [id high, id low, header, mantissa]. Unknown ids are still
            // consumed but not stored. Truncated input throws IndexOutOfRangeException.
            var valueRegisters = new Hashtable();

            int index = 0;

            var multicalParameters = new MulticalParameters();

            while (index < data.Length)
            {
                // получение идентификатора регистра
                ushort registerId = (ushort)((data[index] << 8) + data[index + 1]);

                // получение разбора блока данных
                index += 2;
                RegisterUnitValue value = Parse(data, index);

                // обозначение буфера для прихода значения следующего параметра
                index = value.NextValueIndex;

                // добавление параметра в списке разбираемых параметров
                string registerName = multicalParameters.GetRegisterName(registerId);

                if (registerName != null) valueRegisters[registerName] = GetValue(value);
            }

            return valueRegisters;
        }

        /// <summary>
        /// Archive replies carry one 2-byte id and one header shared by every value that follows.
        /// With a byte count of 4, the header sits at 2 to 4 and the values start at 5, 9, 13 and
        /// so on.
        /// </summary>
        public object[] ParseArchive(byte[] data)
        {
            var result = new ArrayList();

            int index = 0;

            index += 2;

            int indexDay = index;
            index += 3;

            while (index < data.Length)
            {
                RegisterUnitValue valueDay = Parse(data, indexDay, index);

                // обозначение буфера для прихода значения следующего параметра
                index = valueDay.NextValueIndex;

                result.Add(GetValue(valueDay));
            }

            return result.ToArray();
        }

        private object GetValue(RegisterUnitValue registerUnitValue)
        {
            switch (registerUnitValue.Uint)
            {
                case 47: // часы
                    // Clock values are the number hhmmss. A fixed date is prefixed only so
                    // ParseExact can read the time; 93005 pads to "093005", which gives 09:30:05.
                    return DateTime.ParseExact("010101 " + registerUnitValue.Value.ToString("000000"), "yyMMdd HHmmss", CultureInfo.InvariantCulture);
                case 48: // дата
                    // Dates are the number yymmdd. Zero becomes DateTime.MinValue, which GetArhPar
                    // treats as an empty record.
                    if (registerUnitValue.Value == 0)
                        return DateTime.MinValue;
                    else
                        return DateTime.ParseExact(registerUnitValue.Value.ToString("000000"), "yyMMdd", CultureInfo.InvariantCulture);
                default:
                    return registerUnitValue.Value;
            }
        }

        private RegisterUnitValue Parse(byte[] data, int index)
        {
            return Parse(data, index, index + 3);
        }

        private RegisterUnitValue Parse(byte[] data, int headerIndex, int dataIndex)
        {
            //единица измерения величины
            byte uint0 = data[headerIndex];

            //число байт данных
            byte uint1 = data[headerIndex + 1];

            //Знак величины минус 1 и плюс 1
            byte uint2 = data[headerIndex + 2];

            // Bit 7 makes the value negative, bit 6 makes the exponent negative, and bits 0 to 5
            // hold the exponent. A byte of 0x42 with mantissa 1234 gives 12.34.
            bool m1 = (uint2 & 0x80) == 0x80;

            //эл знак эксперонента десятой степени
            bool e10 = (uint2 & 0x40) == 0x40;

            //показатель степени десятичного множителя
            int exponent = uint2 & 0x3F;

            int base10 = 0;
            for (int i = 0; i < uint1; i++)
            {
                var val = (int)data[dataIndex + i];
                // The mantissa is big-endian: bytes 0x01 0x02 give 258.
                base10 += val << (((uint1 - i) - 1) * 8);
            }

            // целое число со знаком, перед которым следует поставить 
            // десятичную точку
            double result = (m1 ? -1 : 1) * base10 * Math.Pow(10, (e10 ? -1 : 1) * exponent);

            // NextValueIndex points just past the mantissa, where the next id or value begins.
            return new RegisterUnitValue { Uint = uint0, Value = result, NextValueIndex = dataIndex + uint1 };
        }
    }
}
