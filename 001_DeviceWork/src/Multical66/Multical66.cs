/*
 * Reads a Multical 66 meter through a text protocol of short commands, with replies made of
 * digits, separators and 0x0D line ends. For current values, ReadCurrParams sends one command per
 * block letter, B, C and D, and each reply is parsed into a multical_curr_data that maps symbol
 * names to values. For archives, GetArhPar creates an ArchiveArray in the cache field before
 * sending a single command. While the reply streams in, FindE is called repeatedly with the
 * growing buffer, and it feeds each complete record into the cache. FindE also stops reception
 * once a record older than the requested start arrives. SendArray stamps the shared ticks field at
 * every send, and FindE uses that stamp for its 5-second idle check.
 */
using System;
using System.Collections;
using System.IO.Ports;
using System.Timers;
using DeviceWork;
using SerialTepl;
using SerialObbelix;

namespace Multical66
{
    /// <summary>
    /// Реализация Multical66
    /// </summary>
    public partial class Multical66: DeviceWork.DeviceBase
    {
        private partial class multical_data
        {
            /// <summary>
            /// Symbols and data are parallel arrays: the symbol at position i names the value in
            /// data[i]. D holds the record's timestamp.
            /// </summary>
            public string[] Symbols;
            public DateTime D;

            protected int typeArchive;
            protected double[] data;
            public int TypeArchive
            {
                get { return typeArchive; }
            }

            /// <summary>
            /// Returns the value whose symbol matches exactly, or null if no symbol matches.
            /// Callers treat null as a missing parameter.
            /// </summary>
            public virtual object ExtractValue(string p_3)
            {
                for (int i = 0; i < Symbols.Length; i++)
                    if (Symbols[i] == p_3)
                        return data[i];

                return null;
            }

            /// <summary>
            /// Always returns false here.
            /// </summary>
            public virtual bool CompareDate(ref DateTime date)
            {
                return false;
            }

        }
        /// <summary>
        /// Current readings from the B, C and D replies. The base data array is not used, because
        /// ExtractValue maps symbol positions straight onto B, C, D and D_.
        /// </summary>
        private class multical_curr_data : multical_data
        {
            public double[] B               = new double[12];
            public double[] C               = new double[8];
            public string[] D_              = new string[8];

            public multical_curr_data()
            {
                Symbols = new string[] { 
                "E1-E2",
                "E_cold",
                "Vol1",
                "Vol2",
                "Mass1",
                "Mass2",
                "Bxod-A",
                "Bxod-B",
                "TA2",
                "TA3",
                "m3tf",
                "m3tr",
                "T1",
                "T3",
                "T2",
                "P1",
                "P2",
                "Flow1",
                "Flow2",
                "Effect1",
                "Npotr",
                "ABCCCCC",
                "CDDEFFGGMN",
                "D",
                "Hour",
                "Ekspl",
                "D_Neisp",
                "Nal"
            };

            }
            /// <summary>
            /// Expects 12 fields. The first nine are divided by 100 and the last three are kept as
            /// read. Double.Parse uses the current culture's number format, and any field that
            /// fails to parse makes the method return false.
            /// </summary>
            public bool ParseAnswerB(ref string data)
            {
                string[] retStr = new string[12];

                if (!ParseAnswer(ref retStr, 0, ref data))
                    return false;

                try
                {
                    for (int i = 0; i < retStr.Length; i++)
                        if (i < 9) { B[i] = Double.Parse(retStr[i]) / 100; }
                        else       { B[i] = Double.Parse(retStr[i]); }
                }
                catch { return false; }

                return true;
            }
            /// <summary>
            /// Expects 8 fields. The first five are divided by 100 and the rest are kept as read.
            /// </summary>
            public bool ParseAnswerC(ref string data)
            {
                string[] retStr = new string[8];

                if (!ParseAnswer(ref retStr, 0, ref data))
                    return false;
                try
                {
                    for (int i = 0; i < retStr.Length; i++)
                        if (i < 5) { C[i] = Double.Parse(retStr[i]) / 100; }
                        else       { C[i] = Double.Parse(retStr[i]); }
                }
                catch { return false; }

                return true;
            }
            /// <summary>
            /// The fourth field is a date: characters 0–2 give the year after 2000, 3–4 the month
            /// and 5–6 the day. The fifth field gives the time in the same positions: hour, minute,
            /// second. A field shorter than 7 characters, or an invalid value, makes the method
            /// return false.
            /// </summary>
            public bool ParseAnswerD(ref string data)
            {
                if (!ParseAnswer(ref D_, 0, ref data))
                    return false;
                try
                {
                    D = new DateTime(Int32.Parse(D_[3][0] + "" + D_[3][1] + "" + D_[3][2]) + 2000,
                                     Int32.Parse(D_[3][3] + "" + D_[3][4])    , Int32.Parse(D_[3][5] + "" + D_[3][6]),
                                     Int32.Parse(D_[4][0] + "" + D_[4][1] + "" + D_[4][2]), Int32.Parse(D_[4][3] + "" + D_[4][4]), Int32.Parse(D_[4][5] + "" + D_[4][6]));
                }
                catch { return false; }

                return true;
            }

            /// <summary>
            /// Symbol positions 0–11 come from B and 12–19 come from C. For example, "T1" at
            /// position 12 returns C[0]. "D" and "Hour" both return the combined DateTime. The
            /// other positions from 20 to 27 return raw text from D_, so "Npotr" gives D_[0].
            /// </summary>
            public override object ExtractValue(string p_3)
            {
                for (int i = 0; i < Symbols.Length; i++)
                    if (Symbols[i] == p_3)
                    {
                        if (i < 12)  return B[i];
                        if (i < 20)  return C[i-12];
                        if (i == 23 || i == 24)  return D;
                        if (i < 28)  return D_[i-20];
                        break;
                    }

                return null;
            }

        }
        /// <summary>
        /// One hourly archive record: a date field followed by 11 values. The day archive uses the
        /// same layout and the month archive the same parsing. Hourly records carry only a date,
        /// and ArrayOfParam assigns their hours.
        /// </summary>
        private class multical_hour_data : multical_data
        {
            public multical_hour_data()
            {
                typeArchive = 1;
                Symbols = new string[] {
                "E1-E2",
                "Mass1",
                "Mass2",
                "Bxod-A",
                "Bxod-B",
                "P1",
                "P2",
                "T1",
                "T3",
                "T2",
                "Info_cyt"
            };
                data = new double[11];

            }

            /// <summary>
            /// retStr[0] is the record date, with the time set to midnight. retStr[1..11] fill
            /// data[0..10].
            /// </summary>
            public bool ParseAnswer(int beginOffset, ref string dataBytes)
            {
                string[] retStr = new string[12];

                if (!ParseAnswer(ref retStr, beginOffset, ref dataBytes))
                    return false;

                try
                {
                    D = new DateTime(Int32.Parse(retStr[0][0] + "" + retStr[0][1] + "" + retStr[0][2]) + 2000,
                                     Int32.Parse(retStr[0][3] + "" + retStr[0][4]),
                                     Int32.Parse(retStr[0][5] + "" + retStr[0][6]), 0, 0, 0);
                    for (int i = 0; i < data.Length; i++)
                    {
                        // Scaling depends only on position: positions 1 and 2 are divided by 10,
                        // position 10 is kept as read, and all others are divided by 100. The
                        // month archive inherits this, so its Vol1 and TA2 are divided by 10 as
                        // well.
                        switch (i)
                        {
                            case 1:
                            case 2:
                                data[i] = Double.Parse(retStr[i + 1]) / 10;
                                break;
                            case 10:
                                data[i] = Double.Parse(retStr[i + 1]);
                                break;
                            default:
                                data[i] = Double.Parse(retStr[i + 1]) / 100;
                                break;
                        }
                    }
                }
                catch { return false; }
                return true;
            }
        }
        /// <summary>
        /// Same layout and symbols as the hourly record. Only the archive type differs.
        /// </summary>
        private class multical_day_data : multical_hour_data
        {
            public multical_day_data()
                : base()
            {
                typeArchive = 2;
            }
        }
        /// <summary>
        /// Replaces the symbol names but keeps the hourly parsing, so scaling follows position and
        /// not meaning.
        /// </summary>
        private class multical_month_data: multical_hour_data 
        {
            public multical_month_data()
                : base()
            {
                typeArchive = 3;
                Symbols = new string[] {
                "E1-E2",
                "Vol1",
                "TA2",
                "TA3",
                "Bxod-A",
                "Bxod-B",
                "Effect1",
                "Flow1",
                "Vol2",
                "E_cold",
                "inf_m"
            };
                data = new double[11];
            }
        }
        /// <summary>
        /// Массив архивных записей который включает в себя все записи начиная со стартовой даты и заканчивая конечной 
        /// а также включает в себя все записи прибора если не удалось определить стартовую дату или конечную
        /// </summary>
        private class ArchiveArray
        {
            /// <summary>
            /// Collects the parsed records that fall inside the requested range, in the order the
            /// meter sent them.
            /// </summary>
            private ArrayList strs;

            private DateTime DateStart;
            private DateTime DateEnd;

            private int typeArchive;
            public int TypeArchive
            {
                get { return typeArchive; }
            }

            /// <summary>
            /// Characters of the reply already consumed. This lets repeated calls with the same
            /// growing buffer parse only the new records.
            /// </summary>
            private int globalOffset = 0;
            public int GlobalOffset
            {
                get { return globalOffset; }
            }


            public ArchiveArray(DateTime dateStart, DateTime dateEnd, int typeArch)
            {
                DateStart = dateStart;
                DateEnd = dateEnd;
                typeArchive = typeArch;

                strs = new ArrayList();
            }
            // если в массив была добавлена запись за прошедший день то возвращается -1 
            // если обработка массива завершена то возвращается 0 
            // если обработка произошла без ошибки то возвращается 1
            //
            public int AddToArray(int beginOffset, ref string data)
            {
                // Possible results: 0 means the record at the offset could not be parsed yet, for
                // example because it is still incomplete. -1 means reading should stop, because
                // the type is unknown or the record is older than DateStart. A positive value is
                // the length of the record including its 0x0D, which is also added to
                // globalOffset. If no 0x0D follows the offset, r stays at data.Length.
                multical_data r_d = null;
                int r = -1; // изначально вернуть прошедший день

                // Types other than 1, 2 and 3 leave r_d null, which returns -1 and stops reading
                // on the first call.
                switch (TypeArchive)
                {
                    case 1: // час
                        r_d = new multical_hour_data();
                        if (!((multical_hour_data)r_d).ParseAnswer(beginOffset, ref data)) return 0;
                        break;
                    case 2: // день
                        r_d = new multical_day_data();
                        if (!((multical_day_data)r_d).ParseAnswer(beginOffset, ref data)) return 0;
                        break;
                    case 3: // месяц
                        r_d = new multical_month_data();
                        if (!((multical_month_data)r_d).ParseAnswer(beginOffset, ref data)) return 0;
                        break;
                }
                // если невозможно выделить часть массива как архив то сообщить что массив закончется
                if (null == r_d) return r;

                // если считанные данные выходят за диапазон
                // текущая дата за пределы диапазона
                if (r_d.D < DateStart) return r;
                // иначе сообщить об ok
                r = beginOffset;

                // to is determined offset - number of bytes in the merged data
                for (; r < data.Length; r++) if (data[r] == 0x0D) { r = r - beginOffset + 1; break; }

                // Records newer than DateEnd are not stored, but their length still moves the
                // offset forward.
                if (r_d.D >= DateStart && r_d.D <= DateEnd)
                    strs.Add(r_d);

                globalOffset += r;
                return r;
            }

            /// <summary>
            /// Continues parsing from where the previous call stopped.
            /// </summary>
            public int AddToArray(ref string data)
            {
                return this.AddToArray(globalOffset, ref data);
            }

            // значения параметра из накопленных архивных записей
            public object ArrayOfParam(string NameP2)
            {
                {
                    // Builds one ParametrValue per stored record, walking the list from its last
                    // entry to its first. An empty list throws on purpose and returns a single
                    // value with quality 2097152 instead of a list.
                    ArrayList retArr = new ArrayList();
                    ParametrValue tPr = new ParametrValue();

                    try
                    {
                        // зашита на время проверки
                        if (1 > strs.Count) throw new Exception();

                        int lastDay = 0;
                        int numMaxDailyHour = 0;

                        for (int i = strs.Count - 1; i >= 0; i--)
                        {
                            tPr = new ParametrValue();

                            tPr.Time = ((multical_data)strs[i]).D;
                            // Hourly records carry only a date. The first record met for each day
                            // gets hour 0, and each later record with the same day adds one hour.
                            // For example, three records of one day become 00:00, 01:00 and 02:00.
                            if (1 == typeArchive)
                            {
                                if (lastDay != tPr.Time.Day)
                                {
                                    lastDay = tPr.Time.Day;
                                    numMaxDailyHour = 0;
                                }
                                tPr.Time = tPr.Time.AddHours(numMaxDailyHour++);
                            }

                            tPr.Value = ((multical_data)strs[i]).ExtractValue(NameP2);
                            // A symbol not present in this archive type yields value 0 with
                            // quality 2097152.
                            if (null == tPr.Value)
                            {
                                tPr.Qualit = 2097152;
                                tPr.Value = 0;
                            }
                            else
                                tPr.Qualit = 192;

                            retArr.Add(tPr);
                        }
                    }
                    catch
                    {
                        // Also reached when the list is empty, so the caller gets a single value
                        // instead of an ArrayList.
                        tPr.Qualit = 2097152;
                        tPr.Time = DateTime.Now;
                        tPr.Value = 0;
                        return tPr;
                    }

                    return retArr;
                }
            }
        }
        // количество байтов в ключе
        private int lenSbOut = 0;
        /// <summary>
        /// lenSbOut counts the reply characters FindE has already checked. ticks is the time of the
        /// last send or of the last growth of the buffer, and FindE uses it for its 5-second idle
        /// test.
        /// </summary>
        private long ticks = 0;

        /// <summary>
        /// Set only for the length of a GetArhPar call, so that FindE can feed archive records
        /// while reception is still running.
        /// </summary>
        private ArchiveArray cache = null;

        /// <summary>
        /// конструктор
        /// </summary>
        public Multical66()
            : base()
        {

        }

        /// <summary>
        /// Called with the growing receive buffer. After more than 5 seconds without growth, a
        /// buffer ending in 0x0D counts as complete and an empty one as an error. Any new character
        /// other than a digit, '.', ',', space or 0x0D also ends reception. During an archive read,
        /// complete records are handed to the cache as they arrive, and -1 from the cache stops
        /// reception. An empty buffer makes a 300-baud link switch to 1200 baud.
        /// </summary>
        public override int FindE(string sbIn, string sbOut)
        {
            // если буффера нет то выдать E
            if (sbOut.Length == lenSbOut)
            {
                // The elapsed ticks are converted to milliseconds, so 5000 means 5 seconds without
                // new data.
                if ((System.DateTime.Now.Ticks - ticks) / TimeSpan.TicksPerMillisecond > 5000)
                {
                    if (sbOut.Length < 1) return ErrorFindEnd.CrcError;
                    if (0x0D == (byte)sbOut[sbOut.Length - 1]) return ErrorFindEnd.NoError;
                }
            }
            else
                ticks = System.DateTime.Now.Ticks;

            // Only characters past those already checked are scanned. lenSbOut is left at the
            // first disallowed character.
            for (lenSbOut = (lenSbOut < 0) ? 0 : lenSbOut; lenSbOut < sbOut.Length; lenSbOut++)
            {
                if (sbOut[lenSbOut] < '0' || sbOut[lenSbOut] > '9') // не является цифрой
                    if (sbOut[lenSbOut] != '.' && sbOut[lenSbOut] != ',' && sbOut[lenSbOut] != (byte)' ') // не является точкой, запятой или пробелом
                        if ((byte)sbOut[lenSbOut] != 0x0D) // не является концом пакета
                            return ErrorFindEnd.NoError;
            }

            // Parses as many complete records as the buffer holds. The loop stops on 0 when the
            // next record is incomplete, or on -1 when the range start has been passed.
            if (null != cache)
            {
                int res = 0;
                do
                {
                    // сюда с E2 не возвращается
                    res = cache.AddToArray(ref sbOut);
                } while (res > 0);

                // если необходимости читать далее нет 
                if (-1 == res) return ErrorFindEnd.CrcError; // то E2 с прочитанным массивом данных
            }

            // Marks the whole buffer as checked, so the next call scans only new characters.
            lenSbOut = sbOut.Length;

            // увеличиваем время на получение
            object old;
            // With nothing received yet, a link still at 300 baud is moved to 1200 baud. The
            // serial port is reconnected for this, and the TCP converter only has its config
            // updated.
            if (sbOut.Length < 1)
            {
                old = ComPort.GetConfig();
                if (old.GetType() == typeof(RS232Info))
                    if (300 == ((RS232Info)old).Speed)
                    {
                        ComPort.Close();
                        ((RS232Info)old).Speed = 1200;
                        ComPort.Connect(old);
                    }
                if (old.GetType() == typeof(TCPInfoMoxa))
                    if (300 == ((TCPInfoMoxa)old).Speed)
                    {
                        ((TCPInfoMoxa)old).Speed = 1200;
                        ComPort.SetConfig(old);
                    }
            }

            return ErrorFindEnd.NoEnd;
        }
        /// <summary>
        /// Получить мнгновенное значение параметра
        /// </summary>
        /// <param name="NameP1">адрес контроллера</param>
        /// <param name="NameP2">символьное обозначение параметра</param>
        /// <param name="NameP3">не используется</param>
        /// <param name="NameP4">не используется</param>
        /// <param name="NameP5">не используется</param>
        /// <returns></returns>
        public override ParametrValue GetCurrPar(string NameP1, string NameP2, string NameP3, string NameP4, string NameP5)
        {
            // Copies all five names into a one-element batch and returns that entry's result.
            ParamVal[] pVals = new ParamVal[1];
            pVals[0] = new ParamVal();
            pVals[0].NameP1 = NameP1;
            pVals[0].NameP2 = NameP2;
            pVals[0].NameP3 = NameP3;
            pVals[0].NameP4 = NameP4;
            pVals[0].NameP5 = NameP5;

            GetCurrPars(pVals);

            return pVals[0].val;
        }

        /// <summary>
        /// All requested parameters are taken from one full read of the B, C and D blocks, so the
        /// batch costs the same as a single value. The port config is read before the read and
        /// written back afterwards. AfteTime and MaxRepeat are set on ComPort directly.
        /// </summary>
        public override void GetCurrPars(ParamVal[] PVs)
        {
            if (null == PVs) return;
            if (1 > PVs.Length) return;

            // Null or empty input returns before the port is touched.
            object old = ComPort.GetConfig();
            ComPort.AfteTime = 120000;
            ComPort.MaxRepeat = 1;

            multical_curr_data mcd = new multical_curr_data();
            bool res = ReadCurrParams(ref mcd);

            foreach (ParamVal pV in PVs)
            {
                pV.val = new ParametrValue();
                pV.val.Time = System.DateTime.Now;

                // если ответа не было то значение параметра отмечается как ненадежное
                if (!res)
                {
                    // When any block failed to read or parse, every entry gets quality 12 and no
                    // value.
                    pV.val.Qualit = 12;
                    continue;
                }

                pV.val.Value = mcd.ExtractValue(pV.NameP2);
                // если значение прочитано из массива нужное значение
                if (null != pV.val.Value)
                    pV.val.Qualit = 192;
                else
                {
                    // An unknown symbol gives quality 4 with value 0.
                    pV.val.Qualit = 4;
                    pV.val.Value = 0;
                }
            }

            // Writes back the config captured before the read.
            ComPort.SetConfig(old);
        }

        /// <summary>
        /// Получает архивные значения параметров в течение указанного интервала
        ///     Имя 1 - адрес контроллера
        ///     Имя 2 - Имя считываемого параметра
        ///     Имя 3 - Тип архива в который нужно прочитать
        ///     Имя 4 - Интервал считывания (в секундах)
        ///            Не используется
        ///     Имя 5 - 
        /// </summary>
        /// <returns></returns>
        public override object GetArhPar(string NameP1, string NameP2, string NameP3, string NameP4, string NameP5, DateTime DateStart, DateTime DateEnd)
        {
            // The reply streams through FindE, which fills the cache during SendArray. Reading the
            // cache afterwards gives the records. NameP3 must be "1", "2" or "3" for hour, day or
            // month. Text that is not a number throws from byte.Parse.
            ComPort.AfteTime = 600000;
            ComPort.MaxRepeat = 1;

            byte typeArch = byte.Parse(NameP3);

            {
                // если нет массива со значениями которые надо считать 
                cache = new ArchiveArray(DateStart, DateEnd, typeArch);
                // The base command is adjusted by archive type in its third byte. Unlike the
                // current-reading command it has no trailing 0x0D. For a type outside 1–3 the
                // command is sent unchanged.
                this.WriteArr = new byte[3] { 0x2F, 0x23, 0x30 };
                switch (typeArch)
                {                        // час   день   месяц
                    case 1: this.WriteArr[2] += 0x07; break; // E
                    case 2: this.WriteArr[2] += 0x06; break; // D
                    case 3: this.WriteArr[2] += 0x08; break; // m
                }

                // The reply bytes are not used here. Records reach the cache only through FindE
                // while the reply arrives.
                SendArray(ref this.WriteArr);

                // The cache is cleared straight afterwards, so later FindE calls skip archive
                // parsing.
                object retObj = cache.ArrayOfParam(NameP2);

                cache = null;
                return retObj;
            }
        }

        /// <summary>
        /// Sends one command first and discards its reply, then requests blocks B, C and D in turn.
        /// A null reply or a failed parse stops the read with false, so a false result can leave
        /// mcd partly filled.
        /// </summary>
        private bool ReadCurrParams(ref multical_curr_data mcd)
        {
            if (null == mcd) return false;

            // The fourth byte, 0x0D, stays in place. Only the third byte changes for each block
            // request in the loop.
            this.WriteArr = new byte[4] { 0x2F, 0x23, 0x32, 0x0D };
            ReadArr = SendArray(ref this.WriteArr);

            string l_retStr = "";
            // The loop variable is a byte, so the range 'B'..'D' gives exactly three requests in
            // that order.
            for (byte i = (byte)'B'; i <= (byte)'D'; i++)
            {
                this.WriteArr[2] = i;
                ReadArr = SendArray(ref WriteArr);

                // Each reply byte becomes one char before parsing.
                if (null == ReadArr) return false;

                l_retStr = "";
                for (int j = 0; j < ReadArr.Length; j++)
                    l_retStr += (char)ReadArr[j];

                switch (i)
                {
                    case (byte)'B': if (!mcd.ParseAnswerB(ref l_retStr)) return false; break;
                    case (byte)'C': if (!mcd.ParseAnswerC(ref l_retStr)) return false; break;
                    case (byte)'D': if (!mcd.ParseAnswerD(ref l_retStr)) return false; break;
                }
                l_retStr = "";
            }

            return true;
        }

        // отправка в массив для всех счётчиков
        private byte[] SendArray(ref byte[] OutBytes)
        {
            // Sends through the port using the current config, with the speed forced to 1200 for a
            // serial link during the send. Afterwards it restores the previous speed value and
            // writes the config back. Resetting ticks starts FindE's 5-second idle window from
            // this send.
            if (null == OutBytes) return null;

            ticks = System.DateTime.Now.Ticks;

            object old = ComPort.GetConfig();
            int oldSpeed = 0;

            // Only a serial config has its speed changed. For a TCP converter the speed is just
            // remembered so it can be written back.
            if (old.GetType() == typeof(RS232Info))
            {
                oldSpeed = ((RS232Info)old).Speed;
                ((RS232Info)old).Speed = 1200;
            }
            if (old.GetType() == typeof(TCPInfoMoxa)) oldSpeed = ((TCPInfoMoxa)old).Speed;

            // не убирать!!! Введено временно до устранении проблемы с кэшем ( 5 сек на исключения)
            byte[] ReadArr = ComPort.SendArray(OutBytes, old);// 200

            // Writes the remembered speed back into the same config object that was passed to the
            // send.
            if (old.GetType() == typeof(RS232Info)) ((RS232Info)old).Speed = oldSpeed;
            if (old.GetType() == typeof(TCPInfoMoxa)) ((TCPInfoMoxa)old).Speed = oldSpeed;

            // A zero remembered speed, as with a config of any other type, skips writing the
            // config back.
            if (oldSpeed > 0) ComPort.SetConfig(old);// чтобы перечитать реальную конфигурацию (speed была на приеме 300)

            return ReadArr;
        }
    }
}
