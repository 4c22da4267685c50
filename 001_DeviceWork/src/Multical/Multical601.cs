/*
 * Talks to a Multical 601 heat meter over a binary request/response protocol. Every request is
 * built the same way: the address and an operation code, then the operation's payload and a
 * big-endian CRC over all of those bytes. The result is byte-stuffed and framed between a start
 * byte and a stop byte. Replies go the other way: the framing bytes are removed, the data is
 * unstuffed, and the first two bytes and the trailing CRC are dropped. FindE decides when a
 * received reply is complete and valid. GetCurrPars reads several current registers in one
 * request, while GetArhPar reads the daily archive in chunks through GetArchiveRecords. Register
 * names map to numeric IDs through MulticalParameters, and RegisterValue decodes the reply bytes.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using DeviceWork;

namespace Multical
{
    public class Multical601 : DeviceWork.DeviceBase
    {
        #region Device Specific

        /// <summary>
        /// Checks whether the received text holds a whole reply frame. Each char is treated as one
        /// byte. The payload between the response start byte and the stop byte is unstuffed, and
        /// its last two bytes are compared with a CRC computed over everything before them, high
        /// byte first.
        /// </summary>
        public override int FindE(string sbIn, string sbOut)
        {
            try
            {
                if (sbOut.Length > 1)
                {
                    byte[] package = new byte[sbOut.Length];

                    int startByte = 0;
                    int endByte = 0;

                    // конвертирование строки в байты
                    for (int i = 0; i < package.Length; i++)
                    {
                        package[i] = (byte)sbOut[i];

                        // Both positions keep the last occurrence in the buffer, not the first.
                        if (package[i] == PhysicalLayer.ResponseStartByte) startByte = i;
                        if (package[i] == PhysicalLayer.StopByte) endByte = i;
                    }

                    if (endByte > 0)
                    {
                        // извлечение данных из пакета
                        ByteStuffer bytestuffer = new ByteStuffer();
                        // The payload excludes both framing bytes. For example, start at 0 and
                        // stop at 9 give an 8-byte payload.
                        byte[] stuffedData = new byte[endByte - startByte - 1];

                        Array.Copy(package, startByte + 1, stuffedData, 0, stuffedData.Length);

                        byte[] data = bytestuffer.UnstuffArray(stuffedData);

                        // подсчет контрольной суммы
                        CrcCalculator crcCalculator = new CrcCalculator();

                        // The CRC covers the whole unstuffed payload except its final two bytes,
                        // which hold the received CRC.
                        ushort crc = crcCalculator.CalculateCrc(data, 0, data.Length - 2);

                        // сравнение контрольной суммы
                        if (crc >> 8 == data[data.Length - 2] && (crc & 0xFF) == data[data.Length - 1])
                            return SerialTepl.ErrorFindEnd.NoError;
                        else
                            return SerialTepl.ErrorFindEnd.CrcError;

                    }
                    else
                        return SerialTepl.ErrorFindEnd.NoEnd;
                }
            }
            catch
            {
                // Any exception during decoding, such as a payload too short for a CRC, is
                // reported as a CRC error.
                return SerialTepl.ErrorFindEnd.CrcError;
            }

            // Reached when the buffer holds at most one character, so there cannot yet be a frame
            // to check.
            return SerialTepl.ErrorFindEnd.NoEnd;
        }

        /// <summary>
        /// Wraps a single parameter into a one-element batch, so the same request path serves both
        /// the single and the batch call.
        /// </summary>
        public override DeviceWork.ParametrValue GetCurrPar(string NameP1, string NameP2, string NameP3, string NameP4, string NameP5)
        {
            DeviceWork.ParamVal pv = new DeviceWork.ParamVal();
            pv.NameP1 = NameP1;
            pv.NameP2 = NameP2;

            GetCurrPars(new DeviceWork.ParamVal[] { pv });

            return pv.val;
        }

        /// <summary>
        /// Reads all requested registers in one request, using the address from the first entry for
        /// the whole batch. On success every entry gets quality 192. If any step throws, every
        /// entry gets quality 12 and no value.
        /// </summary>
        public override void GetCurrPars(DeviceWork.ParamVal[] PVs)
        {
            ParametrValue pval = new ParametrValue();
            pval.Time = DateTime.Now;

            try
            {
                // извлечение данных из ParamVal[]
                byte MagADDRESS = byte.Parse(PVs[0].NameP1);

                // формирование запроса в счетчик
                ArrayList registers = new ArrayList();
                MulticalParameters multicalParameters = new MulticalParameters();

                foreach (ParamVal pv in PVs)
                {
                    // The combined date-time parameter needs two registers, DATE and CLOCK, which
                    // are merged into one DateTime when the reply is parsed.
                    if (pv.NameP2 == MulticalParameters.D)
                    {
                        registers.Add(multicalParameters.GetRegisterId(MulticalParameters.DATE));
                        registers.Add(multicalParameters.GetRegisterId(MulticalParameters.CLOCK));
                    }
                    else
                        registers.Add(multicalParameters.GetRegisterId(pv.NameP2));
                }

                ArrayList fifthLevel = new ArrayList();

                // Example: asking for V1 and D sends registers 68, 1003 and 1002. The bytes are
                // address, 16, 3, then 0,68, 3,235, 3,234, because each ID is split into its high
                // byte and its low byte.
                fifthLevel.Add(MagADDRESS); //адрес прибора
                fifthLevel.Add((byte)16); //тип операции пакета
                fifthLevel.Add((byte)registers.Count); //количество параметров

                foreach (ushort i in registers) //идентификаторы считываемых параметров
                {
                    fifthLevel.Add((byte)(i >> 8));
                    fifthLevel.Add((byte)(i & 0xFF));
                }

                // расчет контрольной суммы (CRC)
                CrcCalculator crcCalculator = new CrcCalculator();
                // The CRC is computed before stuffing, over the unframed bytes. It is appended
                // high byte first.
                ushort crc = crcCalculator.CalculateCrc((byte[])fifthLevel.ToArray(typeof(byte)));

                fifthLevel.Add((byte)(crc >> 8));
                fifthLevel.Add((byte)(crc & 0xFF));

                // произведение байтстаффинга пакета
                ByteStuffer bytestuffer = new ByteStuffer();
                // Stuffing runs after the CRC is appended, so the CRC bytes are escaped as well.
                // The framing bytes added next are not stuffed.
                byte[] stuffedData = bytestuffer.StuffArray((byte[])fifthLevel.ToArray(typeof(byte)));

                // формирование транспортного пакета
                ArrayList transportPack = new ArrayList();

                transportPack.Add(PhysicalLayer.RequestStartByte); //байт начала пакета
                transportPack.AddRange(stuffedData); //сформированный пакет с данными
                transportPack.Add(PhysicalLayer.StopByte); //байт окончания пакета

                // отправка пакета и получение ответа
                byte[] answer = ComPort.SendArray((byte[])transportPack.ToArray(typeof(byte)));

                // удаление из пакета ненужных байт
                byte[] stuffedData2 = new byte[answer.Length - 2];
                // Drops the first and the last byte of the reply, which are the framing bytes.
                Array.Copy(answer, 1, stuffedData2, 0, stuffedData2.Length);

                // расстаффинг отбросленного пакета
                byte[] data = bytestuffer.UnstuffArray(stuffedData2);

                // удаление поля контрольной суммы
                byte[] registerValues = new byte[data.Length - 4];
                // Skips the first two bytes of the unstuffed reply and the two CRC bytes at the
                // end. Only the register records remain.
                Array.Copy(data, 2, registerValues, 0, registerValues.Length);

                // формирование выходных данных
                RegisterValue registerVal = new RegisterValue();
                // The table is keyed by register name. Registers whose ID has no known name are
                // left out.
                Hashtable htRegisterValues = registerVal.Parse(registerValues);

                foreach (ParamVal pv in PVs)
                {
                    pv.val = new ParametrValue();

                    // Takes the date part from the DATE register and the time of day from the
                    // CLOCK register.
                    if (pv.NameP2 == MulticalParameters.D)
                    {
                        DateTime date = (DateTime)htRegisterValues[MulticalParameters.DATE];
                        DateTime clock = (DateTime)htRegisterValues[MulticalParameters.CLOCK];

                        pv.val.Value = new DateTime(date.Year, date.Month, date.Day, clock.Hour, clock.Minute, clock.Second);
                    }
                    else
                    {
                        pv.val = new ParametrValue();
                        pv.val.Value = htRegisterValues[pv.NameP2];
                    }

                    pv.val.Time = DateTime.Now;
                    // Quality 192 marks a good reading. The timestamp is the moment of decoding,
                    // not a time reported by the meter.
                    pv.val.Qualit = 192;
                }
            }
            catch
            {
                // A failure anywhere marks the whole batch as bad with quality 12, because all
                // entries share one request.
                foreach (ParamVal pv in PVs)
                {
                    pv.val = new ParametrValue();
                    pv.val.Time = DateTime.Now;
                    pv.val.Qualit = 12;
                }
            }
        }

        // получение архивных данных второго типа
        public override object GetArhPar(string NameP1, string NameP2, string NameP3, string NameP4, string NameP5, DateTime DateStart, DateTime DateEnd)
        {
            //NameP1 - адрес счетчика
            //NameP2 - имя сигнала
            //NameP3 - тип архива
            string nameP2 = NameP2;

            // Reads one signal from the daily archive. NameP1 is the meter address, NameP2 is the
            // register name and NameP3 is the archive type. On success it returns an ArrayList of
            // ParametrValue sorted by date. On failure it returns a single ParametrValue: quality
            // 4 for an unsupported archive type, or quality 12 when an exception occurs.
            ParametrValue pv = new ParametrValue();
            pv.Time = DateTime.Now;

            try
            {
                int typeArchive = 0;

                switch (NameP3)
                {
                    case "1":
                        typeArchive = 1;
                        break;
                    case "2":
                        typeArchive = 2;
                        break;
                    case "3":
                        typeArchive = 3;
                        break;
                }

                // Only archive type 2 is read here. Type 1, type 3 and any unrecognised text fall
                // to the default branch.
                switch (typeArchive)
                {
                    case 2:
                        {
                            // получение данных о сигнале из первого регистра
                            DateTime dateStart = DateStart < DateEnd ? DateStart.Date : DateEnd.Date;
                            DateTime dateEnd = DateStart > DateEnd ? DateStart.Date : DateEnd.Date;

                            MulticalParameters multicalParameters = new MulticalParameters();
                            byte address = byte.Parse(NameP1);

                            // определение количества записей первого регистра
                            object[] lastDates = GetArchiveRecords(address, multicalParameters.GetRegisterId(MulticalParameters.DATE), 1, 1);
                            // Record 1 holds the newest archived day. Record numbers grow
                            // backwards in time from there, one day per record.
                            DateTime lastDate = (DateTime)lastDates[0];

                            // определение количества считываемых даннных
                            int daysRange = (dateEnd - dateStart).Days + 1;
                            ushort startRecord = 1;
                            byte recordCount = (byte)(daysRange > 10 ? 10 : daysRange);

                            var hashRecords = new Hashtable();

                            // записей позже последней архивной нет: чтение начинается с неё
                            DateTime currDate = dateEnd > lastDate ? lastDate : dateEnd;

                            // Works backwards from the newer of the range end and the newest
                            // archive day. For example, with the newest day being the 10th and a
                            // range from the 3rd to the 5th, currDate is the 5th and startRecord
                            // is 6. Records 6 to 8 cover the 5th back to the 3rd, and after that
                            // currDate moves 3 days earlier, which ends the loop.
                            while (currDate >= dateStart)
                            {
                                // расчет позиции начальной записи считываемых данных
                                startRecord = (ushort)((lastDate - currDate).Days + 1);

                                // Dates and values are requested over the same record span, so
                                // dates[i] and values[i] belong to the same archive day.
                                object[] dates = GetArchiveRecords(address, multicalParameters.GetRegisterId(MulticalParameters.DATE), startRecord, recordCount);
                                object[] values = GetArchiveRecords(address, multicalParameters.GetRegisterId(nameP2), startRecord, recordCount);

                                for (int i = 0; i < dates.Length; i++)
                                {
                                    DateTime date = (DateTime)dates[i];

                                    // Empty records decode to DateTime.MinValue. These, and days
                                    // outside the range returned by a chunk that overreaches, are
                                    // skipped.
                                    if (date == DateTime.MinValue || date < dateStart || date > dateEnd)
                                        continue;

                                    var value = new ParametrValue();
                                    value.Qualit = 192;
                                    value.Time = date;
                                    value.Value = Convert.ToDouble(values[i]);

                                    // Keying by date removes duplicates when chunks overlap.
                                    hashRecords[date] = value;
                                }

                                currDate = currDate.AddDays(-recordCount);
                            }

                            var keys = new DateTime[hashRecords.Keys.Count];
                            hashRecords.Keys.CopyTo(keys, 0);

                            var values2 = new ParametrValue[hashRecords.Values.Count];
                            hashRecords.Values.CopyTo(values2, 0);

                            // Sorts the values by their date keys, because the Hashtable gives no
                            // ordering.
                            Array.Sort(keys, values2);

                            return new ArrayList(values2);
                        }
                    // Archive types other than 2 return a single value with quality 4 and no data.
                    default:
                        pv.Qualit = 4;
                        return pv;
                }
            }
            catch
            {
                // Any exception returns a single value with quality 12 instead of a list, so
                // callers must check the type of the returned object.
                pv.Qualit = 12;
                return pv;
            }
        }

        /// <summary>
        /// Sends an archive read request for one register. The request carries operation code 102,
        /// the big-endian register ID, the big-endian first record number and the record count. It
        /// returns one decoded value per record in the reply.
        /// </summary>
        private object[] GetArchiveRecords(byte address, ushort registerId, ushort startRecord, byte recordCount)
        {
            // формирование запроса в счетчик
            ArrayList fifthLevel = new ArrayList();

            fifthLevel.Add(address); //адрес прибора
            // This operation code selects the archive read, unlike the 16 used for current
            // registers.
            fifthLevel.Add((byte)102);
            fifthLevel.Add((byte)(registerId >> 8));
            fifthLevel.Add((byte)(registerId & 0xFF));
            fifthLevel.Add((byte)(startRecord >> 8));
            fifthLevel.Add((byte)(startRecord & 0xFF));
            fifthLevel.Add(recordCount);

            CrcCalculator crcCalculator = new CrcCalculator();
            ushort crc = crcCalculator.CalculateCrc((byte[])fifthLevel.ToArray(typeof(byte)));

            fifthLevel.Add((byte)(crc >> 8));
            fifthLevel.Add((byte)(crc & 0xFF));

            // произведение байтстаффинга пакета
            ByteStuffer bytestuffer = new ByteStuffer();
            byte[] stuffedData = bytestuffer.StuffArray((byte[])fifthLevel.ToArray(typeof(byte)));

            // формирование транспортного пакета
            ArrayList transportPack = new ArrayList();

            transportPack.Add(PhysicalLayer.RequestStartByte); //байт начала пакета
            transportPack.AddRange(stuffedData); //сформированный пакет с данными
            transportPack.Add(PhysicalLayer.StopByte); //байт окончания пакета

            // отправка пакета и получение ответа
            byte[] answer = ComPort.SendArray((byte[])transportPack.ToArray(typeof(byte)));

            // удаление из пакета ненужных байт
            byte[] stuffedData2 = new byte[answer.Length - 2];
            // The reply is unwrapped exactly as in GetCurrPars: the framing bytes come off, then
            // the unstuffed first two bytes and the trailing CRC.
            Array.Copy(answer, 1, stuffedData2, 0, stuffedData2.Length);

            // расстаффинг отбросленного пакета
            byte[] data = bytestuffer.UnstuffArray(stuffedData2);

            // удаление поля контрольной суммы
            byte[] registerValues = new byte[data.Length - 4];
            Array.Copy(data, 2, registerValues, 0, registerValues.Length);

            // формирование выходных данных
            RegisterValue registerVal = new RegisterValue();

            // ParseArchive reads one shared header after two leading bytes, then decodes each
            // following value with that header. Dates decode to DateTime and other registers
            // decode to double.
            return registerVal.ParseArchive(registerValues);
        }

        #endregion
    }
}
