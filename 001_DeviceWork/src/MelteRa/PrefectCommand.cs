using System;
using System.Collections.Generic;

namespace MelteRa
{
    /// <summary>
    /// Коды команд протокола Пульсар и номера параметров по имени параметра.
    /// Ответ прибора повторяет код команды; PulsarM.DecodeData разбирает его так:
    /// 01h, 07h - значения каналов (float), 0Eh - значения каналов (uint), 04h - дата и время,
    /// 03h, 08h, 0Fh, 11h - маска записанных каналов, 05h - запись времени, 06h - архив,
    /// 09h, 19h, 44h - состояния каналов, 0Ah - параметр по номеру, 0Bh - запись параметра,
    /// 0Ch, 0Dh - журнал событий. У модели 264 коды сдвинуты на 20h (кроме 0Bh).
    /// </summary>
    public static class PrefectCommand
    {
        private const byte READ_PARAM = 0x0A, WRITE_PARAM = 0x0B;

        private static readonly Dictionary<string, byte> READ = new Dictionary<string, byte>
        {
            { "K", 0x01 }, { "V", 0x07 }, { "RN", 0x0E }, { "D", 0x04 }, { "S", 0x09 }, { "M", 0x19 },
            { "SABOT", 0x44 }, { "ER", 0x0C }, { "MODEM", 0x45 }
        };

        private static readonly Dictionary<string, byte> WRITE = new Dictionary<string, byte>
        {
            { "K", 0x03 }, { "V", 0x08 }, { "RN", 0x0F }, { "WADD", 0x11 }, { "D", 0x05 }
        };

        /// <summary>
        /// Номера параметров команд 0Ah/0Bh: по разбору ответа 0Ah - 20h состояния датчиков (NSB), 56h IP-адрес сервера (UINT32),
        /// 0Ah дата с батареей и уровнем сигнала (FD), 12h длительность (NoPit - время без питания),
        /// 03h, 04h, 21h..25h - вещественные QE1..QE7.
        /// </summary>
        private static readonly Dictionary<string, ushort> NUMBER = new Dictionary<string, ushort>
        {
            { "NSB", 0x20 }, { "IPUDP", 0x56 }, { "PORTUDP", 0x55 }, { "FD", 0x0A }, { "NoPit", 0x12 },
            { "QE1", 0x03 }, { "QE2", 0x04 }, { "QE3", 0x21 }, { "QE4", 0x22 }, { "QE5", 0x23 }, { "QE6", 0x24 }, { "QE7", 0x25 }
        };

        /// <summary>Смещения полей конфигурации модема (ответ MODEM): 7 строк по 32 байта, затем числа.</summary>
        private static readonly string[] MODEM_FIELDS =
        {
            "MODEM_HEAD", "MODEM_ID", "MODEM_LoginGPRS", "MODEM_PasswordGPRS", "MODEM_APNGPRS", "MODEM_IPTCPSERVER", "MODEM_IPTCPSERVERALARM",
            "MODEM_MODE", "MODEM_TCPPORTDATA", "MODEM_TCPPORTALARM", "MODEM_PORTCONFIG", "MODEM_TIMEOUTTCP", "MODEM_TMP", "MODEM_CRC16"
        };

        private static byte ForModel(byte code, int model)
        {
            return model == 264 && code != WRITE_PARAM ? (byte)(code + 0x20) : code;
        }

        /// <summary>Код чтения текущего значения; параметры по номеру (NPARAM, FD, QE... и прочие) - 0Ah.</summary>
        public static byte GetRCurrentComm(string name, int model)
        {
            byte code;
            return ForModel(READ.TryGetValue(name, out code) ? code : READ_PARAM, model);
        }

        /// <summary>Код записи текущего значения; параметры по номеру - 0Bh.</summary>
        public static byte GetWCurrentComm(string name, int model)
        {
            byte code;
            return ForModel(WRITE.TryGetValue(name, out code) ? code : WRITE_PARAM, model);
        }

        /// <summary>Код чтения архива: 06h - архив каналов, 0Dh - журнал событий (ER).</summary>
        public static byte GetRArhComm(string name, int model)
        {
            return ForModel(name == "ER" ? (byte)0x0D : (byte)0x06, model);
        }

        /// <summary>
        /// Номер параметра команд 0Ah/0Bh: NPARAM&lt;n&gt;[BIT&lt;b&gt;] - n (шестнадцатеричное), прочие - по таблице (0 - не известен).
        /// </summary>
        public static ushort GetNumbeParametr(string name)
        {
            int i = name.IndexOf("NPARAM", StringComparison.Ordinal);
            if (i >= 0)
            {
                // номер - шестнадцатеричный, как его разбирает PulsarM (до "BIT" или "byte")
                int start = i + "NPARAM".Length, end = start;
                while (end < name.Length && Uri.IsHexDigit(name[end]) && string.Compare(name, end, "BIT", 0, 3) != 0 && string.Compare(name, end, "byte", 0, 4) != 0) end++;
                return end > start ? Convert.ToUInt16(name.Substring(start, end - start), 16) : (ushort)0;
            }
            ushort number;
            return NUMBER.TryGetValue(name, out number) ? number : (ushort)0;
        }

        /// <summary>Смещение поля в конфигурации модема (-1 - поля нет).</summary>
        public static int GetIndexModemParametr(string name)
        {
            int i = Array.IndexOf(MODEM_FIELDS, name.Trim());
            if (i < 0) return -1;
            if (i < 7) return i * 32;
            int offset = 7 * 32;
            for (int j = 7; j < i; j++) offset += MODEM_FIELDS[j] == "MODEM_TIMEOUTTCP" ? 4 : 2;
            return offset;
        }
    }

    /// <summary>Типы приборов Пульсар в пакетах, которые они присылают сами.</summary>
    public enum PULSARTypes
    {
        Pulsar1C = 1
    }
}

namespace IO_System
{
    /// <summary>Коды качества OPC.</summary>
    public enum QualityCodes
    {
        OPCQualityBad = 0x00,
        OPCQualityGood = 0xC0
    }
}
