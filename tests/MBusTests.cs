using System;
using System.Linq;
using M_BusWork;
using Xunit;

namespace Tests
{
    /// <summary>Кадры M-Bus (EN 13757-2/-3), собранные здесь вручную.</summary>
    public class MBusTests
    {
        /// <summary>Длинный кадр: 68h L L 68h, C, A, CI, данные, контрольная сумма, 16h.</summary>
        static byte[] Long(byte c, byte a, byte ci, params byte[] data)
        {
            byte[] body = new[] { c, a, ci }.Concat(data).ToArray();
            byte cs = (byte)body.Sum(b => b);
            return new byte[] { 0x68, (byte)body.Length, (byte)body.Length, 0x68 }.Concat(body).Concat(new byte[] { cs, 0x16 }).ToArray();
        }

        /// <summary>Ответ RSP_UD с переменной структурой: заголовок (номер 12345678, KAM) и шесть записей.</summary>
        static readonly byte[] RspUd = Long(0x08, 0x01, 0x72,
            0x78, 0x56, 0x34, 0x12, 0x2D, 0x2C, 0x01, 0x04, 0x2A, 0x00, 0x00, 0x00,
            0x0C, 0x78, 0x78, 0x56, 0x34, 0x12,          // идентификационный номер, 8 цифр BCD
            0x04, 0x05, 0x39, 0x30, 0x00, 0x00,          // энергия: 12345 * 100 Вт*ч
            0x04, 0x6D, 0x1E, 0x0A, 0x4B, 0x3C,          // дата и время (тип F): 11.12.2026 10:30
            0x02, 0x5B, 0x41, 0x00,                      // температура подачи: 65 °C
            0x14, 0x3B, 0xDC, 0x05, 0x00, 0x00,          // максимум расхода: 1500 л/ч
            0x44, 0x05, 0x10, 0x27, 0x00, 0x00);         // энергия на расчётную дату 1: 10000 * 100 Вт*ч

        [Fact]
        public void FramesBuildStartLengthFieldsChecksumAndStop()
        {
            Assert.Equal(new byte[] { 0x10, 0x5B, 0x01, 0x5C, 0x16 }, new ShortFrame(0x01, 0x5B).GetMessage());
            Assert.Equal(new byte[] { 0x68, 0x03, 0x03, 0x68, 0x53, 0x01, 0x51, 0xA5, 0x16 }, new ControlFrame(0x53, 0x01, 0x51).GetMessage());
            Assert.Equal(Long(0x53, 0x01, 0x51, 0x01, 0x7A), new LongFrame(0x53, 0x01, 0x51, new byte[] { 0x01, 0x7A }).GetMessage());
            Assert.Null(new ShortFrame(0x01, 0x99).GetMessage());

            // начало длинного кадра отдаёт все четыре байта
            var begin = new BEGIN(0x68);
            foreach (byte b in new byte[] { 0x68, 0x03, 0x03, 0x68 }) begin.Add(b);
            Assert.Equal(new byte[] { 0x68, 0x03, 0x03, 0x68 }, begin.GetData());
        }

        [Fact]
        public void RspUdVariableRecordsGiveValuesAndUnitsFromVif()
        {
            var mbus = new M_Bus { Message = RspUd };
            Assert.True(mbus.Parsed());
            Assert.Equal(RspUd, mbus.Message);
            string[] items = Enumerable.Range(0, mbus.Length).Select(i => ((OutputItem)mbus[i]).ToString()).ToArray();
            Assert.Equal(new[]
            {
                "Иден.номер 12345678 ", "Производитель KAM ", "Версия 1 ", "Среда 4 ", "Номер доступа 42 ", "Статус 0 ",
                "Иден.номер 12345678 ", "Энергия 1234.5 kWh", "Остановки во времени " + new DateTime(2026, 12, 11, 10, 30, 0) + " ",
                "Темп. подачи 65 C", "Макс. расход 1.5 mi/h", "Энергия расчётная дата 1 1000 kWh"
            }, items);
        }

        [Fact]
        public void FixedStructureShortFrameAndWrongChecksum()
        {
            // фиксированная структура: номер, доступ, статус (BCD), среда/единицы, счётчики 00001234 и 00000056
            byte[] fixedFrame = Long(0x08, 0x01, 0x73, 0x78, 0x56, 0x34, 0x12, 0x05, 0x00, 0x00, 0x00, 0x34, 0x12, 0x00, 0x00, 0x56, 0x00, 0x00, 0x00);
            var mbus = new M_Bus(fixedFrame, 2);
            Assert.True(mbus.Parsed());
            Assert.Equal(new object[] { "12345678", (byte)5, (byte)0, 1234L, 56L }, Enumerable.Range(0, mbus.Length).Select(i => ((OutputItem)mbus[i]).Value));

            byte[] shortFrame = { 0x10, 0x5B, 0x01, 0x5C, 0x16 };
            Assert.True(new M_Bus(shortFrame).Parsed());
            // короткий кадр после длинного: сохраняется, данные длинного не остаются
            var changed = new M_Bus { Message = RspUd };
            changed.Message = shortFrame;
            Assert.Equal(shortFrame, changed.Message);
            Assert.Equal(0, changed.Length);
            Assert.False(new M_Bus(new byte[] { 0x10, 0x5B, 0x01, 0x5D, 0x16 }).Parsed());
            Assert.True(new M_Bus(new byte[] { 0xE5 }).Parsed());

            byte[] bad = (byte[])RspUd.Clone();
            bad[bad.Length - 2]++;
            Assert.False(new M_Bus(bad).Parsed());

            // копия структуры разбирает данные в свой вывод, не дописывая их к выводу оригинала
            var data = new FIELD_DATA();
            foreach (byte b in fixedFrame.Skip(7)) data.Add(b);
            data.EnterMessage(fixedFrame);
            var structure = new FixedStructure { CI = new FIELD_CI { ItemValue = 0x73 }, Data = data };
            var copy = (FixedStructure)structure.Clone();
            copy.Data = data;
            Assert.Equal(new[] { 5, 5 }, new[] { structure.Length, copy.Length });

            var output = new OutputData();
            output[2] = new OutputItem("Счётчик", 56L);
            Assert.Equal(3, output.Count);
            Assert.Equal("Счётчик", output[2].Name);
        }
    }
}
