using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using DeviceWork;
using SerialObbelix;

namespace MelteRa
{
    /// <summary>
    /// Обмен по протоколу Пульсар с одним прибором на линии (широковещательный адрес): запрос "команда, данные"
    /// в кадре, как у PulsarM (адрес, команда, длина, данные, ID, CRC16), ответ - данные кадра с той же командой.
    /// </summary>
    public class PulsarM2 : PulsarM
    {
        /// <summary>Коды качества ответа.</summary>
        protected static class Param
        {
            public const int QU_GOOD = Qualities.OPC_QUALITY_GOOD;
            /// <summary>Ответ не того вида (длина, содержимое).</summary>
            public const int QU_BFORM = Qualities.OPC_QUALITY_COMM_FAILURE;
        }

        private int lastQuality = Param.QU_GOOD;

        /// <summary>
        /// Посылает команду с данными; возвращает данные ответа (null - ответа нет или ответ об ошибке, см. ErrorToQuality).
        /// </summary>
        protected byte[] Request(byte command, byte[] data)
        {
            var body = new List<byte> { command, 0 };
            body.AddRange(data);
            WriteArr = GetStreamData(ADDRESS_BROADCAST, body.ToArray());
            ReadArr = ComPort.SendArray(WriteArr);
            lastQuality = Qualities.OPC_QUALITY_DEVICE_FAILURE;
            if (ReadArr == null) return null;
            lastQuality = Qualities.OPC_QUALITY_CONFIG_ERROR;
            if (ReadArr.Length < 10 || ReadArr[4] != command) return null;
            lastQuality = Param.QU_GOOD;
            byte[] result = new byte[ReadArr.Length - 10];
            Array.Copy(ReadArr, 6, result, 0, result.Length);
            return result;
        }

        /// <summary>Качество последнего запроса: 192 - ответ есть, 12 - нет ответа, 4 - ответ с ошибкой.</summary>
        protected int ErrorToQuality()
        {
            return lastQuality;
        }

        /// <summary>Дата и время из 6 байт: год - 2000, месяц, день, час, минута, секунда (null - не дата).</summary>
        protected static DateTime? DecodeDateTime(IList<byte> data, int index)
        {
            if (index + 6 > data.Count) return null;
            try
            {
                return new DateTime(2000 + data[index], data[index + 1], data[index + 2], data[index + 3], data[index + 4], data[index + 5]);
            }
            catch (ArgumentOutOfRangeException)
            {
                return null;
            }
        }

        protected static byte[] EncodeDateTime(DateTime dt)
        {
            ValidateDateTime(dt);
            return new[] { (byte)(dt.Year - 2000), (byte)dt.Month, (byte)dt.Day, (byte)dt.Hour, (byte)dt.Minute, (byte)dt.Second };
        }

        /// <summary>Дата, которую можно передать прибору (2000..2255 год).</summary>
        protected static void ValidateDateTime(DateTime dt)
        {
            if (dt.Year < 2000 || dt.Year > 2255)
                throw new ArgumentOutOfRangeException("dt");
        }

        /// <summary>Чтение параметра по номеру (команда 0Ah).</summary>
        protected ParameterValue<T?> ReadParameterValue<T>(ushort number) where T : unmanaged
        {
            var result = new ParameterValue<T?> { Time = DateTime.Now };
            byte[] data = Request(COMMAND_CODE_READ_PARAM, BitConverter.GetBytes(number));
            result.Qualit = ErrorToQuality();
            if (data == null) return result;
            result.Qualit = Param.QU_BFORM;
            if (data.Length < Marshal.SizeOf<T>()) return result;
            result.Value = MemoryMarshal.Read<T>(data);
            result.Qualit = Param.QU_GOOD;
            return result;
        }

        /// <summary>Запись параметра по номеру (команда 0Bh): прибор отвечает кодом ошибки, 0 - записано.</summary>
        protected ParameterValue<T?> WriteParameterParam<T>(ushort number, T value) where T : unmanaged
        {
            var result = new ParameterValue<T?> { Time = DateTime.Now };
            var request = new List<byte>(BitConverter.GetBytes(number));
            byte[] bytes = new byte[Marshal.SizeOf<T>()];
            MemoryMarshal.Write(bytes, in value);
            request.AddRange(bytes);
            byte[] data = Request(0x0B, request.ToArray());
            result.Qualit = ErrorToQuality();
            if (data == null) return result;
            result.Qualit = Param.QU_BFORM;
            if (data.Length < 2 || BitConverter.ToUInt16(data, 0) != 0) return result;
            result.Value = value;
            result.Qualit = Param.QU_GOOD;
            return result;
        }
    }
}
