using System;
using System.Collections.Generic;
using DeviceWork;

namespace MelteRa
{
    /// <summary>
    /// Форматы сообщений узкополосных передатчиков, по которым NarrowbandReceiver.TransmitterInfo определяет модель
    /// (MESSAGE_FORMATS: код модели - формат типа устройства по версиям). Форматы в таблицу не внесены:
    /// передатчик без формата - модель -1, "Неизвестный прибор [тип.версия]".
    /// </summary>
    public static class NarrowbandTransmitter
    {
        /// <summary>Группа данных сообщения.</summary>
        public enum DataGroup
        {
        }

        /// <summary>
        /// Разметка данных сообщения: значение index - 4 байта (младшим вперёд) от index * 4; байты FFh - значения нет.
        /// </summary>
        public class MessagePrototype
        {
            public ParametrValue ReadData(NarrowbandReceiver.MessageInfo message, DataGroup group, int index)
            {
                var result = new ParametrValue { Time = message.TransmitTime ?? message.ReceiveTime, Qualit = SerialObbelix.Qualities.OPC_QUALITY_CONFIG_ERROR };
                int offset = index * 4;
                if (offset < 0 || offset + 4 > message.Data.Length || message.CheckEmptyData(offset, 4)) return result;
                result.Value = BitConverter.ToUInt32(message.Data, offset);
                result.Qualit = SerialObbelix.Qualities.OPC_QUALITY_GOOD;
                return result;
            }
        }

        /// <summary>Формат сообщений типа устройства: прототип по версии устройства.</summary>
        public class MessageFormat : Dictionary<int, MessagePrototype>
        {
            public int DeviceType { get; set; }
        }

        public static readonly Dictionary<int, MessageFormat> MESSAGE_FORMATS = new Dictionary<int, MessageFormat>();
    }
}
