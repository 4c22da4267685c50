/*
 * Drives a metering device over a serial port using framed binary packets: four big-endian address
 * bytes, a command byte, optional data and a Modbus-style CRC-16. The reading and writing methods
 * follow the same path. They turn "KV" names into numeric addresses, pick a command code through
 * the nested CommandMerkury helper and build the packet with ByteCommand. They then exchange it
 * through the inherited ComPort, strip header, echo and CRC with GetDataByte, and decode
 * packed-BCD fields with GetValue. ByteCommand leaves the request in the inherited WriteArr, which
 * GetDataByte and FindE both read, so each exchange must be built before its reply is parsed or
 * checked. Results carry quality 192 after a reply, 12 when none came, and 4 in NewCurrPar and
 * GetArhPar for errors or unsupported requests.
 */
using System;
using System.Collections.Generic;
using DeviceWork;
using Logging;
using System.Collections;
namespace MerkurryWork
{
    /// <summary>
    /// Класс, описывающий команды Меркурия
    /// </summary>
    public class Merkury : DeviceBase
    {
        /// <summary>
        /// One helper instance shared by every method here; it maps command letters to protocol
        /// codes, builds request data, gives expected reply lengths and decodes reply fields.
        /// </summary>
        private CommandMerkury cmmerk = new CommandMerkury();
        /// <summary>
        /// Hour and day limits for GetArhPar; at their initial 0 a window of hours or days is
        /// pushed past the device's current hour or day, so those modes yield an empty list.
        /// </summary>
        private UInt16 LenHourArh = 0;
        private UInt16 LenDayArh = 0;
        /// <summary>
        /// Month limit for GetArhPar: the monthly window is pulled forward to at most the 12 months
        /// ending with the device's current month.
        /// </summary>
        private UInt16 LenMonthArh = 12;

        /// <summary>
        /// Вычисление CRC по массиву
        /// </summary>
        /// <param name="Arr">массив</param>
        /// <returns>массив, содержащий CRC</returns>
        public byte[] CRC(byte[] Arr)
        {
                    byte[] CRC = new byte[2];
                    // CRC-16 as used by Modbus: start value 0xFFFF, each byte XORed into the low
                    // half, then eight right shifts, XORing the reflected polynomial 0xA001
                    // whenever the bit shifted out was 1.
                    UInt16 crc16 = 0xFFFF;

                    int i = 0;
                    UInt16 carry;
                    // The do-while reads Arr[0] before testing the length, so the input must hold
                    // at least one byte; an empty array throws IndexOutOfRangeException.
                    do
                    {
                        int j = 0;

                        Byte b = Arr[i];
                        crc16 = (UInt16)(crc16 ^ b);
                        do
                        {
                            carry = (UInt16)(crc16 & 0x1);
                            // Division by 2 is the right shift. For byte 0x01: 0xFFFF ^ 0x01 =
                            // 0xFFFE; bit 0 is 0, giving 0x7FFF; bit 0 of 0x7FFF is 1, giving
                            // 0x3FFF ^ 0xA001 = 0x9FFE.
                            crc16 = (UInt16)(crc16 / 2);
                            if (carry > 0)
                                crc16 = (UInt16)(crc16 ^ 0xA001);
                            j++;
                        } while (j < 8);

                        i++;
                    }
                    while (i < Arr.Length);
                    // Low byte first, then high byte; FindE compares the last two received bytes
                    // in this same order.
                    CRC[0] = (byte)(crc16);
                    CRC[1] = (byte)(crc16 >> 8);
                    return CRC;
        }
        public Merkury()
        {
        }
        /// <summary>
        /// Формирование входного массива для запросов
        /// </summary>
        /// <param name="adr">адрес</param>
        /// <param name="CMD">код функции</param>
        /// <param name="Data">массив данных входной пакет</param>
        /// <returns>массив входной пакет</returns>
        private byte[] ByteCommand(string adr, byte CMD, ref byte[] Data)
        {
            byte[] Arr = null;
            byte[] CRC1 = null;

            // Packet layout is four address bytes, the command byte at index 4, the request data
            // from index 5, then two CRC bytes computed over everything before them.
            Arr = new byte[5 + Data.Length];

            // adr must be a decimal number; Convert.ToUInt64 throws on anything else, including a
            // "KV" name that switchaddres could not translate.
            UInt64 Addr = Convert.ToUInt64(adr);
            for (int i = 0; i < 4; i++)
            {
                // Big-endian: Arr[0] gets bits 24–31 and Arr[3] the low byte, and any bits above
                // 32 are dropped, so address 100 becomes 00 00 00 64.
                Arr[3 - i] = (byte)(Addr >> (8 * i));
            }

            Arr[4] = CMD;


            for (int i = 0; i < Data.Length; i++)
            {
                Arr[5 + i] = Data[i];
            }

            CRC1 = CRC(Arr);


            // The finished packet is stored in the inherited WriteArr as well as returned;
            // GetDataByte and FindE take its length and its command byte at index 4 from there, so
            // the reply they handle must belong to this request.
            WriteArr = null;
            WriteArr = new byte[(Arr.Length + 2)];


            Arr.CopyTo(WriteArr, 0);
            CRC1.CopyTo(WriteArr, Arr.Length);
            Arr = null;
            CRC1 = null;

            return WriteArr;

        }

        /// <summary>
        /// Получение выходного массива
        /// </summary>
        /// <param name="CMD">код функции</param>
        /// <param name="Data">массив данных выходной пакет</param>
        /// <returns>массив байтов выходного пакета</returns>
        public byte[] GetDataByte(string CMD, ref byte[] Data)
        {
            byte[] DTB = null;
            int i0 = 0;
            // CMD is not read; the layout comes from the last request in WriteArr. A buffer
            // exactly as long as that request plus the expected reply length is taken to start
            // with an echo of the request, which is skipped along with the reply's own address and
            // command bytes; the two CRC bytes at the end are dropped either way.
            if (WriteArr.Length + cmmerk.LenRead(WriteArr[4]) == Data.Length)
            {
                // Example for the shared 0x63 request: WriteArr is 7 bytes and LenRead gives 14,
                // so a 21-byte buffer yields 21 − 7 − 5 − 2 = 7 data bytes from index 12.
                DTB = new byte[Data.Length - WriteArr.Length - 5 - 2];
                i0 = WriteArr.Length + 5;
            }
            else
            {
                // Any other length is read as a bare reply: a 14-byte 0x63 reply yields 7 bytes
                // from index 5, while a buffer under 7 bytes gives a negative size and the array
                // creation throws.
                DTB = new byte[Data.Length - 5 - 2];
                i0 = 5;
            }
            for (int i = 0; i < DTB.Length; i++)
            {
                DTB[i] = Data[i0 + i];
            }
            return DTB;
        }

        /// <summary>
        /// Функция спец. назначения записи параметров согласно протоколу
        /// </summary>
        /// <param name="NameP1">серийный номер</param>
        /// <param name="NameP2">код функции</param>
        /// <param name="NameP3">свойства записи</param>
        /// <param name="NameP4">"</param>
        /// <param name="NameP5">"</param>
        /// <param name="NewValue">новое значение</param>
        /// <returns>возвращает тип PaarametrValue, где входной параметр является значением, а выходной кодом доступа</returns>
        public override ParametrValue NewCurrPar(string NameP1, string NameP2, string NameP3, string NameP4, string NameP5, object NewValue)
        {
            // Turns a "KV" name into a numeric address; any other name passes through unchanged.
            NameP1 = switchaddres(NameP1);
            ParametrValue m = new ParametrValue();
            // The upper-cased first character of NameP2 selects the operation, so "d" and "D" are
            // treated alike; only the clock write is handled.
            string CMD = NameP2[0].ToString().ToUpper();
            DateTime dt;
            byte[] Data = null;
            byte[] Arr = null;

            switch (CMD)
            {
                case "D":
                    {

                        // The write goes out as the lowercase "d" command, code 0x02, whose
                        // request data is the new time as 7 BCD bytes.
                        CMD = "d";
                        try
                        {
                            // NewValue must convert to DateTime; failures in the conversion, the
                            // BCD packing or the parsing of a too-short reply all land in the
                            // catch below and give quality 4.
                            dt = Convert.ToDateTime(NewValue);
                            Data = cmmerk.DateToByte(dt);
                            Arr = ByteCommand(NameP1, cmmerk.GetCod(CMD), ref Data);
                            ReadArr = ComPort.SendArray(Arr);
                            m.Time = DateTime.Now;
                            // Any non-null reply counts as success, and Value is set to NewValue
                            // rather than to anything decoded from the reply.
                            if (ReadArr != null)
                            {
                                Data = null;
                                Data = GetDataByte(CMD, ref ReadArr);
                                m.Value = NewValue;
                                m.Qualit = 192;
                            }
                            else
                            {
                                // A null result from ComPort.SendArray means no reply and is
                                // reported as quality 12.
                                m.Qualit = 12;
                            }
                        }
                        catch
                        {
                            m.Qualit = 4;
                            m.Time = DateTime.Now;
                        }
                        break;
                    }
                default:
                    {
                        // Any other letter gives quality 4 without sending a request.
                        m.Time = DateTime.Now;
                        m.Qualit = 4;
                        break;
                    }
            }
            return m;
        }


        private string switchaddres(string nameP1)
        {
            // A name "KV<n>" maps to 4194304011 + (n − 1) × 8, so "KV1" gives 4194304011 and "KV3"
            // gives 4194304027; if the rest is not a uint the name is returned as is. Numeric
            // strings pass unchanged, so a second call on an already translated name gives the
            // same result.
            if (nameP1.IndexOf("KV") == 0)
            {
                try
                {
                    string s1 = nameP1.Substring(2);
                    uint a1 = uint.Parse(s1);
                    uint a2 = 4194304011 + (a1 - 1) * 8;
                    return a2.ToString();
                }
                catch
                {
                    return nameP1;
                }
            }
            else return nameP1;
        }
        /// <summary>
        /// Процедура GetCurrPar запрашивает у счётчика текущий параметр
        /// и записывает в переменную тип параметра, значение и время его получения
        /// </summary>
        /// <returns>Экземпляр класса ParamVal с записанными значениями и типом параметра</returns>
        public override ParametrValue GetCurrPar(string NameP1, string NameP2, string NameP3, string NameP4, string NameP5)
        {
            NameP1 = switchaddres(NameP1);
            ParametrValue m = new ParametrValue();
            // The upper-cased first letter of NameP2 picks the request; a letter not handled below
            // makes the method return null instead of a ParametrValue, so callers must check for
            // that.
            string CMD = NameP2[0].ToString().ToUpper();
            byte[] Arr = null;
            byte[] Data = null;
            byte[] DTB = null;
            switch (CMD)
            {
                case "I":
                case "U":
                case "P":
                    {
                        Data = cmmerk.DataByte(CMD, null);
                        WriteArr = null;
                        Arr = ByteCommand(NameP1, cmmerk.GetCod(CMD), ref Data);
                        ReadArr = ComPort.SendArray(Arr);
                        // Time is stamped right after the exchange, whether or not a reply came.
                        m.Time = DateTime.Now;
                        if (ReadArr != null)
                        {
                            Data = null;
                            Data = GetDataByte(CMD, ref ReadArr);
                            m.Value = cmmerk.GetValue(CMD, ref Data);
                            m.Qualit = 192;
                        }
                        else
                        {
                            m.Qualit = 12;
                        }
                        break;
                    }
                case "T":
                    {
                        Data = cmmerk.DataByte(CMD, null);
                        WriteArr = null;
                        Arr = ByteCommand(NameP1, cmmerk.GetCod(CMD), ref Data);
                        ReadArr = ComPort.SendArray(Arr);
                        m.Time = DateTime.Now;
                        if (ReadArr != null)
                        {
                            Data = null;
                            Data = GetDataByte(CMD, ref ReadArr);
                            byte[] DatTo = new byte[4];
                            // The 0x27 reply holds 16 data bytes read as four 4-byte values, and
                            // the digit after "T" selects one, so only 1–4 fit; a missing or other
                            // character throws to the caller because this method has no try.
                            int Index = Convert.ToInt32(NameP2[1].ToString());
                            for (int i = 0; i < 4; i++)
                            {
                                DatTo[i] = Data[4 * (Index - 1) + i];
                            }
                            m.Value = cmmerk.GetValue(CMD, ref DatTo);
                            m.Qualit = 192;
                        }
                        else
                        {
                            m.Qualit = 12;
                        }
                        break;
                    }
                // Reads the device clock with code 0x21; Value is a DateTime, or null when the BCD
                // fields do not form a valid date.
                case "D":
                    {
                        Data = cmmerk.DataByte(CMD, null);
                        WriteArr = null;
                        Arr = ByteCommand(NameP1, cmmerk.GetCod(CMD), ref Data);
                        ReadArr = ComPort.SendArray(Arr);
                        m.Time = DateTime.Now;
                        if (ReadArr != null)
                        {
                            Data = null;
                            Data = GetDataByte(CMD, ref ReadArr);
                            m.Value = cmmerk.GetValue(CMD, ref Data);
                            m.Qualit = 192;
                        }
                        else
                        {
                            m.Qualit = 12;
                        }
                        break;
                    }
                // Code 47 returns four bytes that GetValue reads as a big-endian UInt32.
                case "N":
                    {
                        Data = cmmerk.DataByte(CMD, null);
                        WriteArr = null;
                        Arr = ByteCommand(NameP1, cmmerk.GetCod(CMD), ref Data);
                        ReadArr = ComPort.SendArray(Arr);
                        m.Time = DateTime.Now;
                        if (ReadArr != null)
                        {
                            Data = null;
                            Data = GetDataByte(CMD, ref ReadArr);
                            m.Value = cmmerk.GetValue(CMD, ref Data);
                            m.Qualit = 192;
                        }
                        else
                        {
                            m.Qualit = 12;
                        }
                        break;
                    }
                default:
                    {
                        // Unsupported letters return null, not a ParametrValue with an error
                        // quality.
                        m = null;
                        break;
                    }
            }

            DTB = null;
            Arr = null;
            Data = null;
            return m;
        }

        /// <summary>
        /// Процедура GetCurrsPar запрашивает у счётчика массив значений
        /// и записывает в переменную класса ParamVal значение параметра, тип и время его получения
        /// переменные id и NameParamIn являются входными значениями, и не изменяются
        /// при вызове из драйвера все значения данной функции и переменные id и NameParamIn
        /// будут записаны в ParamVal
        /// </summary>
        /// <param name="PVs">Массив экземпляра класса ParamVal с записанными id, NameParamIn, NameParamOut</param>
        public override void GetCurrPars(ParamVal[] PVs)
        {
            // Batches requests: one 0x27 exchange serves every "T" item and one 0x63 exchange
            // serves every "P", "U" or "I" item, while the rest fall back to one GetCurrPar call
            // each. An empty array does nothing.
            if (PVs.Length > 0)
            {

                byte[] Arr = null;
                byte[] Data = null;
            
                
                string Addr;
                    // Both batches go to the address of PVs[0]; only the fallback calls below use
                    // each item's own NameP1.
                    Addr = Addr = switchaddres(PVs[0].NameP1);
                

                    // Lst starts with every item and loses each batched one, so the last loop
                    // handles only what neither batch took.
                    ArrayList Lst = new ArrayList(PVs);
                    ArrayList Lst1 = new ArrayList();
                
                    foreach (ParamVal pv in PVs)
                    {
                        // This letter test is case-sensitive, unlike GetCurrPar, so a lowercase
                        // "t" item is left for the fallback, where it is upper-cased.
                        if (pv.NameP2[0].ToString() == "T")
                        {
                            Lst1.Add(pv);
                            Lst.Remove(pv);
                        }
                    }
                    
                    if (Lst1.Count > 0)
                    {
                        Data = cmmerk.DataByte("T", null);
                        WriteArr = null;
                        Arr = ByteCommand(Addr, cmmerk.GetCod("T"), ref Data);
                        ReadArr = ComPort.SendArray(Arr);
                        // One timestamp is shared by every item in the batch, on success and on
                        // failure.
                        DateTime Dt = DateTime.Now;
                        if (ReadArr != null)
                        {
                            Data = null;
                            Data = GetDataByte("T", ref ReadArr);
                            byte[] Data1 = new byte[4];
                            

                            foreach (ParamVal pv in Lst1)
                            {
                                pv.val = new ParametrValue();
                                // Same slot choice as GetCurrPar: the digit after "T" must be 1–4
                                // for the 16-byte block; Data1 is refilled for each item before
                                // decoding.
                                int Index = Convert.ToInt32(pv.NameP2[1].ToString());
                                for (int i = 0; i < 4; i++)
                                {
                                    Data1[i] = Data[4 * (Index - 1) + i];
                                }
                                pv.val.Time = Dt;
                                pv.val.Value = cmmerk.GetValue("T", ref Data1);
                                pv.val.Qualit = 192;
                            }
                        }
                        else
                        {
                            // With no reply every "T" item gets quality 12 and no value.
                            foreach (ParamVal pv in Lst1)
                            {
                                pv.val = new ParametrValue();
                                pv.val.Time = Dt;
                                pv.val.Qualit = 12;
                            }
                        }
                    }

                    Lst1.Clear();
                    foreach (ParamVal pv in PVs)
                    {
                        if (pv.NameP2[0].ToString() == "P"
                            || pv.NameP2[0].ToString() == "U"
                            || pv.NameP2[0].ToString() == "I")
                        {
                            Lst1.Add(pv);
                            Lst.Remove(pv);
                        }
                    }


                    if (Lst1.Count > 0)
                    {
                        Data = cmmerk.DataByte("U", null);
                        WriteArr = null;
                        Arr = ByteCommand(Addr, cmmerk.GetCod("U"), ref Data);
                        ReadArr = ComPort.SendArray(Arr);
                        DateTime Dt = DateTime.Now;
                        if (ReadArr != null)
                        {

                            foreach (ParamVal pv in Lst1)
                            {
                                pv.val = new ParametrValue();
                                Data = null;
                                // Each item re-extracts the same 7 bytes from ReadArr. GetValue is
                                // keyed by the whole NameP2 here, so only names that are exactly
                                // "P", "U" or "I" decode; a longer name reaches its default branch
                                // and gets the byte 0.
                                Data = GetDataByte(pv.NameP2, ref ReadArr);
                                pv.val.Time = Dt;
                                pv.val.Value = cmmerk.GetValue(pv.NameP2, ref Data);
                                pv.val.Qualit = 192;
                            }
                        }
                        else
                        {

                            foreach (ParamVal pv in Lst1)
                            {
                                pv.val = new ParametrValue();
                                pv.val.Time = Dt;
                                pv.val.Qualit = 12;
                            }
                        }
                    }


                    // Leftover items go one at a time through GetCurrPar, which translates their
                    // own address and may set val to null for letters it does not handle.
                    foreach (ParamVal pv in Lst)
                    {
                        pv.val = GetCurrPar(pv.NameP1, pv.NameP2, pv.NameP3, "", "");
                    }
                    
            }


        }

        /// <summary>
        /// Процедура GetArhPar запрашивает архивное значение
        /// Ее алгоритм заключается в том, что она делает запросcы не на сервер, а на счетчик. Она запрашивает
        /// текущую дату, округляет необходимый архив (в методе) по центрированию, проверяет есть ли еще место для архивов.
        /// При этом формируется массив, который возвращается. Процедура отдает последовательность архивных
        /// значений заданной группы.
        /// </summary>
        /// <param name="DateStart">начальная дата</param>
        /// <param name="DateEnd">конечная дата</param>
        /// <returns>массив записей со значениями полученными в указанное время</returns>
        public override object GetArhPar(string NameP1, string NameP2, string NameP3, string NameP4, string NameP5, DateTime DateStart, DateTime DateEnd)
        {
            // Reads the device clock first, because the archive window is measured against it; if
            // that read fails, the failed ParametrValue is returned with its Value cleared.
            NameP1 = switchaddres(NameP1);
            ParametrValue Pr = GetCurrPar(NameP1, "D", "", "", "");
            if (Pr.Qualit == 192)
            {
                string CMD = NameP2[0].ToString().ToUpper();
                byte[] Arr = null;
                byte[] Data = null;
                byte[] Arr1 = null;
                DateTime tek = (DateTime)Pr.Value;
                DateTime DS = DateStart;
                DateTime DE = DateEnd;
                int Chk = 0;
                int Ind = 0;
                // NameP3 "1", "2" or "3" selects alignment to hours, days or months; any other
                // value leaves Ind at 0.
                switch (NameP3)
                {
                    case "1":
                        {
                            Ind = 1;
                            break;
                        }
                    case "2":
                        {
                            Ind = 2;
                            break;
                        }
                    case "3":
                        {
                            Ind = 3;
                            break;
                        }
                }
                // For Model 6 only the monthly mode is accepted; the other modes return quality 4
                // at once.
                switch (Model)
                {
                    case 6:
                        {
                            if (Ind != 3)
                            {
                                return new ParametrValue() { Time = DateTime.Now, Qualit = 4 };
                            }
                            break;
                        }
                }
                switch (Ind)
                {
                    case 1:
                        {
                            // The start is rounded up to the next whole hour, while the end and
                            // the device time are truncated to their hour.
                            BeginLoc = new DateTime(DS.Year, DS.Month, DS.Day, DS.Hour, 0, 0);
                            if (DS.Minute > 0 || DS.Second > 0 || DS.Millisecond > 0)
                            {
                                BeginLoc = BeginLoc.AddHours(1);
                            }

                            DateEnd = new DateTime(DE.Year, DE.Month, DE.Day, DE.Hour, 0, 0);

                            EndLoc = new DateTime(tek.Year, tek.Month, tek.Day, tek.Hour, 0, 0);

                            // ts counts the hours from BeginLoc through the device's current hour,
                            // and a negative Chk moves BeginLoc forward so at most LenHourArh
                            // hours remain. With LenHourArh at 0, a start of 10:00 and a device
                            // hour of 12:00 give ts 3 h, Chk −3 and BeginLoc 13:00, which is after
                            // the clamped end.
                            TimeSpan ts = (EndLoc.AddHours(1) - BeginLoc);
                            Chk = (int)(LenHourArh - ts.TotalHours);
                            if (Chk < 0)
                                BeginLoc = BeginLoc.AddHours(-Chk);
                            break;
                        }
                    case 2:
                        {
                            // The daily case uses the same scheme with days: the start is rounded
                            // up to the next midnight, and a negative Chk trims the window to
                            // LenDayArh days.
                            BeginLoc = new DateTime(DS.Year, DS.Month, DS.Day, 0, 0, 0, 0);
                            if (DS.Hour > 0 || DS.Minute > 0 || DS.Second > 0 || DS.Millisecond > 0)
                            {
                                BeginLoc = BeginLoc.AddDays(1);
                            }

                            DateEnd = new DateTime(DE.Year, DE.Month, DE.Day, 0, 0, 0, 0);

                            EndLoc = new DateTime(tek.Year, tek.Month, tek.Day, 0, 0, 0, 0);

                            TimeSpan ts = (EndLoc.AddDays(1) - BeginLoc);
                            Chk = (int)(LenDayArh - ts.TotalDays);
                            if (Chk < 0)
                                BeginLoc = BeginLoc.AddDays(-Chk);
                            break;
                        }
                    case 3:
                        {
                            // The start is rounded up to the first of the next month, while the
                            // end and the device time are truncated to the first of their month.
                            BeginLoc = new DateTime(DS.Year, DS.Month, 1, 0, 0, 0, 0);
                            if (DS.Day > 1 || DS.Hour > 0 || DS.Minute > 0 || DS.Second > 0 || DS.Millisecond > 0)
                            {
                                BeginLoc = BeginLoc.AddMonths(1);
                            }

                            DateEnd = new DateTime(DE.Year, DE.Month, 1, 0, 0, 0, 0);
                            EndLoc = new DateTime(tek.Year, tek.Month, 1, 0, 0, 0, 0);
                            Chk = 0;
                            if (BeginLoc < EndLoc)
                            {
                                // Chk counts how far BeginLoc must move to land after EndLoc minus
                                // 12 months. If BeginLoc is 15 months before the device month M,
                                // the loop stops at Chk 4, leaving months M − 11 through M.
                                while ((BeginLoc.AddMonths(Chk)) <= (EndLoc.AddMonths(-LenMonthArh)))
                                {
                                    Chk++;
                                }
                            }
                            BeginLoc = BeginLoc.AddMonths(Chk);
                            break;
                        }
                    default:
                        {
                            BeginLoc = new DateTime(0);
                            DateEnd = new DateTime(0);
                            EndLoc = new DateTime(1);
                            break;
                        }
                }

                // The end never goes past the device's current period.
                if (DateEnd > EndLoc)
                    DateEnd = new DateTime(EndLoc.Ticks);

                ArrayList LInput = new ArrayList();

                // If the aligned start is after the end, an empty ArrayList is returned without
                // any request.
                if (BeginLoc <= DateEnd)
                {
                    DateTime Temp = BeginLoc;
                    ParametrValue InputParam = null;
                    byte cod = 0;
                    CMD = NameP2[0].ToString().ToUpper();

                    // Only "T" can be read from the archive; it is sent as "A" with code 0x32, and
                    // any other letter returns quality 4.
                    switch (CMD)
                    {
                        case "T":
                            {
                                CMD = "A";
                            }
                            break;
                        default:
                            {
                                InputParam = new ParametrValue();
                                InputParam.Time = DateTime.Now;
                                InputParam.Qualit = 4;
                                return InputParam;
                                
                            }
                    }

                    do
                    {
                        // The request byte is the month index 0–11 taken from Temp.Month − 1,
                        // without the year; in monthly mode the 12-month limit above keeps the
                        // months of one window distinct.
                        cod = (byte)(Temp.Month - 1);
                        Data = null;
                        Data = cmmerk.DataByte(CMD, cod);
                        WriteArr = null;
                        Arr = ByteCommand(NameP1, cmmerk.GetCod(CMD), ref Data);
                        ReadArr = ComPort.SendArray(Arr);
                        if (ReadArr != null)
                        {
                            InputParam = new ParametrValue();
                            InputParam.Time = Temp;
                            Data = null;
                            Data = GetDataByte(CMD, ref ReadArr);

                            Arr1 = new byte[4];
                            // Ind is reused as the slot number from the digit after "T", which
                            // must be 1–4 for the 16-byte block.
                            Ind = Convert.ToInt32(NameP2[1].ToString());
                            for (int i = 0; i < 4; i++)
                            {
                                Arr1[i] = Data[4 * (Ind - 1) + i];
                            }
                            InputParam.Value = cmmerk.GetValue(CMD, ref Arr1);
                            InputParam.Qualit = 192;
                            LInput.Add(InputParam);
                        }
                        else
                        {
                            // A missing reply ends the loop; the records gathered so far are not
                            // returned, only this single quality-12 value.
                            InputParam = new ParametrValue();
                            InputParam.Time = DateTime.Now;
                            InputParam.Qualit = 12;
                        }
                        Temp = Temp.AddMonths(1);

                    } while ((InputParam.Qualit != 12) && Temp <= DateEnd);

                    // The result is either an ArrayList of ParametrValue whose Time is each
                    // month's start, or a single ParametrValue on failure, so callers must test
                    // which type they received.
                    if (InputParam.Qualit == 12)
                    {
                        InputParam.Time = DateTime.Now;
                        InputParam.Value = null;
                        return InputParam;
                    }
                    else
                        return LInput;
                }
                else
                    return LInput;
            }
            else
            {
                Pr.Value = null;
                return Pr;
            }
        }      


        /// <summary>
        /// Внутренний класс, описывающий стандарт команд Меркурия
        /// </summary>
        private class CommandMerkury
        {

            /// <summary>
            /// Letters used as command keys: lowercase "d" is the clock write, "D" the clock read,
            /// and "A" the archive form of "T".
            /// </summary>
            public const string P = "P";
            public const string T = "T";
            public const string A = "A";
            public const string D = "D";
            public const string d = "d";
            public const string N = "N";
            public const string I = "I";
            public const string U = "U";
            public const string H = "H";


            public byte GetCod(string CMD)
            {
                // Maps a letter to the command byte placed at index 4 of a request; I, U and P
                // share 0x63, and an unknown letter gives 0, for which LenRead also gives 0.
                switch (CMD)
                {
                    case "T":
                        return 0x27;
                    case "D":
                        return 0x21;
                    case "d":
                        return 0x02;
                    case "A":
                        return 0x32;
                    case "N":
                        return 47;
                    case "U":
                        return 0x63;
                    case "I":
                        return 0x63;
                    case "P":
                        return 0x63;
                    default:
                        return 0;
                }
            }

            /// <summary>
            /// Only "A" carries data: a single byte that must arrive boxed as a byte, since
            /// unboxing a boxed int with the (byte) cast throws. Every other letter sends no data.
            /// </summary>
            public byte[] DataByte(string CMD, object Data)   //бинарный массив, содержащий данные запроса
            {
                switch (CMD)
                {
                    case "P":
                        return new byte[0];
                    case "T":
                        return new byte[0];
                    case "D":
                        return new byte[0];
                    case "A":
                        return new byte[] { (byte)Data };
                    case "N":
                        return new byte[0];
                    case "U":
                        return new byte[0];
                    case "I":
                        return new byte[0];
                    case "H":
                        return new byte[0];
                    default:
                        return new byte[0];
                }
            }

            private string tostr(byte b)
            {
                // Gives two lowercase hex digits per byte, zero-padded, so 0x05 becomes "05";
                // joining them and parsing as decimal reads packed BCD, and a nibble above 9
                // leaves a letter that makes the parse throw.
                string tmp = Convert.ToString(b, 16);
                if (tmp.Length == 1)
                    tmp = "0" + tmp;
                return tmp;
            }

            /// <summary>
            /// банарные данные в нормальный вид
            /// </summary>
            public object GetValue(string CMD, ref byte[] Data)
            {
                // Any exception, such as a non-BCD byte or an array too short for the indexes
                // used, makes the method return null.
                try
                {
                    string HEX = "";
                    string HEX1 = "";

                    switch (CMD)
                    {
                        case "P":
                            {
                                // Reads bytes 4–6 of the 0x63 block: 0x12 0x34 0x56 read as
                                // 123456, and scaling by 0.001 gives 123.456.
                                HEX = tostr(Data[4]) + tostr(Data[5]) + tostr(Data[6]);
                                double Temp = Convert.ToDouble(HEX);
                                Temp = Temp * 0.001;
                                return Temp;
                            }
                        case "T":
                            {
                                // Three BCD bytes of whole units plus a fourth of hundredths: 00
                                // 12 34 56 give 1234 + 0.56 = 1234.56.
                                HEX = tostr(Data[0]) + tostr(Data[1]) + tostr(Data[2]);
                                HEX1 = tostr(Data[3]);
                                double Temp = Convert.ToDouble(HEX) + 0.01 * Convert.ToUInt16(HEX1);
                                return Temp;
                            }
                        case "A":
                            {
                                // Archive values share the "T" layout, so both reply kinds decode
                                // the same 4-byte slot format.
                                HEX = tostr(Data[0]) + tostr(Data[1]) + tostr(Data[2]);
                                HEX1 = tostr(Data[3]);
                                double Temp = Convert.ToDouble(HEX) + 0.01 * Convert.ToUInt16(HEX1);
                                return Temp;
                            }
                        case "D":
                            {
                                return ByteToDate(ref Data);
                            }
                        case "d":
                            {
                                return null;
                            }
                        case "N":
                            {
                                // The bytes are reversed before BitConverter, which on a
                                // little-endian machine yields the big-endian reading, so 00 00 01
                                // 02 gives 258.
                                byte[] Temp = new byte[4];
                                for (int i = 0; i < 4; i++)
                                    Temp[i] = Data[3 - i];
                                UInt32 AccActEn = BitConverter.ToUInt32(Temp, 0);
                                return AccActEn;
                            }
                        case "U":
                            {
                                // Reads bytes 0–1 as four BCD digits in tenths, so 0x22 0x05 gives
                                // 220.5.
                                HEX = tostr(Data[0]) + tostr(Data[1]);
                                double Temp = Convert.ToDouble(HEX) * 0.1;
                                return Temp;
                            }
                        case "I":
                            {
                                // Reads bytes 2–3 as four BCD digits in hundredths, so 0x01 0x50
                                // gives 1.5.
                                HEX = tostr(Data[2]) + tostr(Data[3]);
                                double Temp = Convert.ToDouble(HEX) * 0.01;
                                return Temp;
                            }
                        case "H":
                            {
                                HEX = tostr(Data[4]) + tostr(Data[5]) + tostr(Data[6]);
                                double Temp = 10 * Convert.ToByte(HEX) + 0.1 * Convert.ToByte(HEX1);
                                return Temp;
                            }
                        default:
                            {
                                // Unknown keys return the byte 0, not null, so the caller cannot
                                // tell them from a real zero by type alone.
                                return (byte)0;
                            }
                    }
                }
                catch
                {
                    return null;
                }
            }


            public object ByteToDate(ref byte[] Data)
            {
                string HEX = "";
                object Ret = null;
                try
                {
                    // Uses the 7-byte layout that DateToByte builds: byte 0 is skipped, bytes 1–3
                    // hold hour, minute and second, and bytes 4–6 hold day, month and year since
                    // 2000. Each byte is packed BCD and is read by printing it in hex and parsing
                    // that text as decimal, so 0x45 gives 45.
                    HEX = Data[3].ToString("X");
                    int sec = Convert.ToInt32(HEX);
                    HEX = Data[2].ToString("X");
                    int minut = Convert.ToInt32(HEX);
                    HEX = Data[1].ToString("X");
                    int chas = Convert.ToInt32(HEX);
                    HEX = Data[4].ToString("X");
                    int day = Convert.ToInt32(HEX);
                    HEX = Data[5].ToString("X");
                    int month = Convert.ToInt32(HEX);
                    HEX = Data[6].ToString("X");
                    int year = 2000 + Convert.ToInt32(HEX);
                    // An impossible date or a non-decimal nibble throws and is turned into null.
                    DateTime dt = new DateTime(year, month, day, chas, minut, sec, 0);
                    Ret = dt;
                }
                catch
                {
                    Ret = null;
                }
                return Ret;
            }


            public byte[] DateToByte(DateTime DT)                 //набор данных в массив байтов
            {
                byte[] Ret = new byte[7];
                // Each field is printed in decimal and parsed as hex, which packs it as BCD, so
                // minute 45 becomes 0x45. Byte 0 holds the day of week, 0 for Sunday through 6.
                String str = ((int)(DT.DayOfWeek)).ToString();
                byte bt = Convert.ToByte(str, 16);
                Ret[0] = bt;
                str = DT.Hour.ToString();
                bt = Convert.ToByte(str, 16);
                Ret[1] = bt;
                str = DT.Minute.ToString();
                bt = Convert.ToByte(str, 16);
                Ret[2] = bt;
                str = DT.Second.ToString();
                bt = Convert.ToByte(str, 16);
                Ret[3] = bt;
                str = DT.Day.ToString();
                bt = Convert.ToByte(str, 16);
                Ret[4] = bt;
                str = DT.Month.ToString();
                bt = Convert.ToByte(str, 16);
                Ret[5] = bt;
                // The year goes in as two digits after 2000, so only years 2000–2099 fit one byte.
                str = (DT.Year - 2000).ToString();
                bt = Convert.ToByte(str, 16);
                Ret[6] = bt;
                return Ret;
            }

            public int LenRead(byte CMD)
            {
                // Expected reply length for a command byte: 7 bytes of address, command and CRC
                // plus the data, so 0x63 gives 7 + 7 and 0x27 gives 7 + 16; unknown codes give 0.
                switch (CMD)
                {
                    case 0x27:
                        return 23;
                    case 0x32:
                        return 23;
                    case 0x21:
                        return 7 + 7;
                    case 0x02:
                        return 7;
                    case 47:
                        return 7 + 4;
                    case 0x63:
                        return 7 + 7;
                    default:
                        return 0;
                }
            }
        }

        /// <summary>
        /// Процедура FindE с параметрами sbIn, sbOut, проверяет полученный для запроса пакет, 
        /// вызвращая значения от 0 до 2 в зависимости, позиционирует данные остальных процедур.
        /// </summary>
        /// <param name="sbIn">переменная для входного запроса</param>
        /// <param name="sbOut">проверяемый пакет</param>
        /// <returns>целочисленное значение согласно спецификации</returns>

        public override int FindE(string sbIn, string sbOut)
        {
            byte[] DataSend = null;
            int Ret = -1;
            // Works against the last request in WriteArr, with L the expected reply length for its
            // command. A reply one byte short gets a zero char appended, and one still shorter
            // than L returns −1 at once.
            if (sbOut.Length == cmmerk.LenRead(WriteArr[4])-1)
                sbOut += Convert.ToChar(0);
            if (sbOut.Length < cmmerk.LenRead(WriteArr[4]))
                return Ret;

            // If the received text begins with the request itself, the reply is taken to follow an
            // echo; sbIn must be at least as long as WriteArr for this comparison.
            bool Chk = true;
            for (int i = 0; i < WriteArr.Length; i++)
            {
                if (sbIn[i] != sbOut[i])
                {
                    Chk = false;
                    break;
                }
            }

            if (Chk)
            {

                // Applies the same one-short padding, this time counted after the echo.
                if (sbOut.Length == (WriteArr.Length + cmmerk.LenRead(WriteArr[4])-1))
                    sbOut += Convert.ToChar(0);
                
                if (sbOut.Length < (WriteArr.Length + cmmerk.LenRead(WriteArr[4])))
                {
                    Ret = SerialTepl.ErrorFindEnd.NoEnd;
                    return Ret;
                }
                else
                {
                    // DataSend keeps the reply's address, command and data bytes, without the echo
                    // and without the final two CRC bytes.
                    DataSend = new byte[sbOut.Length - 2 - WriteArr.Length];
                    for (int i = 0; i < DataSend.Length; i++)
                    {
                        DataSend[i] = Convert.ToByte(sbOut[i + WriteArr.Length]);
                    }
                }

            }
            else
            {
                DataSend = new byte[sbOut.Length - 2];
                for (int i = 0; i < DataSend.Length; i++)
                {
                    // Each char stands for one byte, so a char above 255 makes Convert.ToByte
                    // throw.
                    DataSend[i] = Convert.ToByte(sbOut[i]);
                }
            }



            int Len = DataSend.Length;
            
                // Only an exact length goes on to the CRC test, and longer input also ends as
                // NoEnd. For example, the 7-byte 0x63 request with a 21-char echoed reply gives 12
                // bytes in DataSend, and 12 + 2 equals L = 14.
                if (cmmerk.LenRead(WriteArr[4]) == DataSend.Length + 2)
                {
                        
                        byte[] CRC1 = CRC(DataSend);

                        byte b1 = Convert.ToByte(sbOut[sbOut.Length - 2]);
                        byte b2 = Convert.ToByte(sbOut[sbOut.Length - 1]);

                        // The CRC is compared low byte then high byte, the order in which CRC
                        // returns it.
                        if (CRC1[0] == b1 && CRC1[1] == b2)
                            Ret = SerialTepl.ErrorFindEnd.NoError;
                        else
                            Ret = SerialTepl.ErrorFindEnd.CrcError;
                }
                else
                {
                    Ret = SerialTepl.ErrorFindEnd.NoEnd;
                }

            return Ret;
        }


    }

}
