using System;
using System.Collections.Generic;
using System.Linq;

namespace M_BusWork
{
    /// <summary>
    /// Блок данных пользователя (EN 13757-3): принимает байты по одному, пока NextEnter,
    /// и отдаёт разобранные значения (OutputItem: имя, значение, единица).
    /// </summary>
    public abstract class DataBlock
    {
        protected readonly List<byte> bytes = new List<byte>();
        private readonly List<OutputItem> items = new List<OutputItem>();
        protected bool fNextEnter = true;

        public bool NextEnter
        {
            get { return fNextEnter; }
        }

        public int Count
        {
            get { return items.Count; }
        }

        public OutputItem this[int index]
        {
            get { return items[index]; }
        }

        /// <summary>Новый пустой блок того же вида (блоки в Const - образцы).</summary>
        public DataBlock GetNewObject()
        {
            return (DataBlock)Activator.CreateInstance(GetType());
        }

        public abstract void Add(byte b);

        protected void Output(string name, object value, string measure)
        {
            items.Add(new OutputItem(name, value, measure));
        }

        /// <summary>Число в BCD, младший байт первым.</summary>
        protected static long Bcd(IList<byte> data, int start, int count)
        {
            long v = 0;
            for (int i = start + count - 1; i >= start; i--) v = v * 100 + (data[i] >> 4) * 10 + (data[i] & 0x0F);
            return v;
        }

        /// <summary>Целое со знаком, младший байт первым.</summary>
        protected static long Integer(IList<byte> data, int start, int count)
        {
            long v = 0;
            for (int i = start + count - 1; i >= start; i--) v = (v << 8) | data[i];
            int shift = 64 - 8 * count;
            return count == 0 ? 0 : (v << shift) >> shift;
        }
    }

    /// <summary>Общее начало фиксированной и переменной структур: идентификационный номер (4 байта BCD).</summary>
    public class HeadDataBlock : DataBlock
    {
        public override void Add(byte b)
        {
            bytes.Add(b);
            if (bytes.Count < 4) return;
            Output("Иден.номер", Bcd(bytes, 0, 4).ToString("D8"), "");
            fNextEnter = false;
        }
    }

    /// <summary>
    /// Остаток фиксированной структуры (CI 73h/77h): номер доступа, статус, среда и единицы (2 байта),
    /// счётчики 1 и 2 (по 4 байта; BCD, если бит 2 статуса сброшен, иначе двоичные).
    /// </summary>
    public class FixedDataBlock : DataBlock
    {
        public override void Add(byte b)
        {
            bytes.Add(b);
            if (bytes.Count < 12) return;
            Output("Номер доступа", bytes[0], "");
            Output("Статус", bytes[1], "");
            bool binary = (bytes[1] & 0x04) != 0;
            Output("Счётчик 1", binary ? Integer(bytes, 4, 4) : Bcd(bytes, 4, 4), "");
            Output("Счётчик 2", binary ? Integer(bytes, 8, 4) : Bcd(bytes, 8, 4), "");
            fNextEnter = false;
        }
    }

    /// <summary>
    /// Остаток переменной структуры (CI 72h/76h): производитель (2 байта), версия, среда, номер доступа, статус,
    /// сигнатура (2 байта), затем записи DIF [DIFE] VIF [VIFE] данные; имя, единица и кодировка записи -
    /// из Const.VIFTable по её байтам DIF..VIF. Запись DIF 0Fh/1Fh (данные производителя) завершает разбор.
    /// </summary>
    public class RecordDataBlock : DataBlock
    {
        private const int HeadLength = 8;

        private bool headRead;

        public override void Add(byte b)
        {
            bytes.Add(b);
            if (headRead)
            {
                ParseRecord();
                return;
            }
            if (bytes.Count < HeadLength) return;
            int m = bytes[0] | bytes[1] << 8;
            Output("Производитель", new string(new[] { (char)((m >> 10 & 0x1F) + 64), (char)((m >> 5 & 0x1F) + 64), (char)((m & 0x1F) + 64) }), "");
            Output("Версия", bytes[2], "");
            Output("Среда", bytes[3], "");
            Output("Номер доступа", bytes[4], "");
            Output("Статус", bytes[5], "");
            bytes.Clear();
            headRead = true;
        }

        private static readonly int[] DataLength = { 0, 1, 2, 3, 4, 4, 6, 8, 0, 1, 2, 3, 4, -1, 6, 0 };

        private void ParseRecord()
        {
            if (bytes[0] == 0x2F)
            {
                bytes.Clear();
                return;
            }
            if ((bytes[0] & 0x0F) == 0x0F)
            {
                fNextEnter = false;
                return;
            }
            int i = 0;
            while (i < bytes.Count && (bytes[i] & 0x80) != 0) i++;   // DIF и DIFE
            int vif = ++i;
            while (i < bytes.Count && (bytes[i] & 0x80) != 0) i++;   // VIF и VIFE
            int head = ++i, length = DataLength[bytes[0] & 0x0F];
            if (head > bytes.Count || head + length > bytes.Count) return;
            if (length < 0)
            {
                fNextEnter = false;
                return;
            }

            byte[] key = bytes.Take(head).ToArray();
            object[] row = Const.VIFTable.FirstOrDefault(r => ((byte[])r[0]).SequenceEqual(key));
            int coding = (bytes[0] & 0x0F) >= 9 ? 1 : (bytes[0] & 0x0F) == 5 ? 2 : 0;   // 1 - BCD, 2 - вещественное
            double raw = coding == 1 ? Bcd(bytes, head, length) : coding == 2 ? BitConverter.ToSingle(bytes.ToArray(), head) : Integer(bytes, head, length);
            object value = raw;
            byte type = row == null ? Const.TYPECODING.INTEGER : (byte)row[5];
            if (type == Const.TYPECODING.DATETIME) value = Date(bytes.Skip(head).Take(length).ToArray());
            else if (type == Const.TYPECODING.A_ID) value = Bcd(bytes, head, length).ToString("D8");
            else if (type == Const.TYPECODING.FLOAT) value = raw * Scale(bytes[vif] & 0x7F);
            Output(row == null ? "VIF " + bytes[vif].ToString("X2") : (string)row[1], value, row == null ? "" : (string)row[2]);
            bytes.RemoveRange(0, head + length);
        }

        /// <summary>
        /// Множитель значения по VIF в единицах таблицы: энергия (кВт*ч), мощность (кВт), объём и расход (м3, м3/ч),
        /// температуры и их разность.
        /// </summary>
        private static double Scale(int vif)
        {
            int n = vif & 0x07;
            if (vif <= 0x07 || vif >= 0x28 && vif <= 0x2F || vif >= 0x10 && vif <= 0x17 || vif >= 0x38 && vif <= 0x3F) return Math.Pow(10, n - 6);
            if (vif >= 0x58 && vif <= 0x67) return Math.Pow(10, (vif & 0x03) - 3);
            return 1;
        }

        /// <summary>Дата (тип G, 2 байта) или дата и время (тип F, 4 байта).</summary>
        private static DateTime Date(byte[] d)
        {
            int at = d.Length == 4 ? 2 : 0;
            int year = 2000 + ((d[at] & 0xE0) >> 5 | (d[at + 1] & 0xF0) >> 1);
            var date = new DateTime(year, d[at + 1] & 0x0F, d[at] & 0x1F);
            return d.Length == 4 ? date.AddHours(d[1] & 0x1F).AddMinutes(d[0] & 0x3F) : date;
        }
    }

    /// <summary>
    /// Переменная структура данных: заголовок и записи DIF/VIF (Const.FLOATBLOCK);
    /// два последних байта поля данных - контрольная сумма и стоп кадра.
    /// </summary>
    public class FloatStructure : DateStructure
    {
        protected override bool Parse()
        {
            if (Empty()) return false;
            byte[] arr = fData.GetData();
            int ind = 0;
            foreach (DataBlock block in Const.FLOATBLOCK)
            {
                DataBlock db = block.GetNewObject();
                while (db.NextEnter && ind < arr.Length - 2) db.Add(arr[ind++]);
                for (int j = 0; j < db.Count; j++) fOutputData.Add(db[j]);
            }
            return true;
        }
    }
}
