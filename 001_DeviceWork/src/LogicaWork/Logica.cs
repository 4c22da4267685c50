/*
 * Drives a metering device over a serial link using byte frames delimited by DLE sequences, each
 * ending in a two-byte CRC. GetCurrPar reads one parameter, and NewCurrPar writes one; each builds
 * a frame, sends it through ComPort.SendArray and pulls the answer out of the reply. GetArhPar
 * first reads the device clock (the "D" request) and, for daily and monthly archives, its boundary
 * settings. It then splits the wanted range into windows, fetches each window through
 * GetArchiveData and ParseArchive, and drops the records into pre-built time slots. FindE checks
 * whether received data holds a complete frame with a valid CRC. Failures come back as
 * ParametrValue objects carrying a Qualit code rather than as exceptions.
 */
using System;
using System.Collections;
using DeviceWork;
using Logging;
using System.Globalization;
using System.Collections.Generic;

namespace LogicaWork
{
    /// <summary>
    /// Holds no per-instance fields of its own: every request is built, sent and parsed within a
    /// single call, and the only shared data are the static date/time format tables.
    /// </summary>
    public class Logica : DeviceBase
    {    
        #region FrameSymbols
        /// <summary>
        /// WRITE and ETX have the same value, so a byte's meaning depends only on its position in
        /// the frame, for example after DLE or in the command slot.
        /// </summary>
        class Symbols
        {
            public const byte SAD = 0x80; // Установка адреса
            public const byte DLE = 0x10; // Индикатор начала команды 
            public const byte SOH = 0x01; // Начало заголовка
            public const byte ISI = 0x1F; // Индентификатор специального исполнения
            public const byte STX = 0x02; // Начало текста
            public const byte ETX = 0x03; // Конец текста
            public const byte READ = 0x1D; // Считать данные ОЗУ
            public const byte WRITE = 0x03; // Записать данные в параметр
            public const byte READARC= 0x0E; // Получить данные из архива
            public const byte HT = 0x09; // Конец текущего поля данных
            public const byte FF = 0x0C; // Конец данных
        }
        #endregion
        #region RequestParams

        class RequestParams
        {
            public byte address;
            public int parameter;
            public byte channel;
        }
        #endregion
        
        #region Variables
        /// <summary>
        /// Used both to build the combined formats below and by GetCurrPar to join the date and
        /// time strings before parsing, so the two uses must stay the same.
        /// </summary>
        private static string dateTimeDelimiter = "/";

        private static string[] timeFormats = new string[] { "HH:mm:ss" };
        private static string[] dateFormats = new string[] { "dd-MM-yy", "dd:MM:yy", "dd/MM/yy" };

        /// <summary>
        /// Rebuilt on every read as the cross product of dateFormats and timeFormats (3 × 1 = 3
        /// entries, date first), e.g. "dd-MM-yy/HH:mm:ss", so ParseExact accepts any of the three
        /// date separators.
        /// </summary>
        private static string[] dateTimeformats
        {
            get
            {
                string[] tf = new string[dateFormats.Length * timeFormats.Length];
                for (int i = 0; i < dateFormats.Length; i++)
                    for (int j = 0; j < timeFormats.Length; j++)
                        tf[i * timeFormats.Length + j] = dateFormats[i] + dateTimeDelimiter + timeFormats[j];

                return tf;
            }
        }
        #endregion
        #region Constructors

        public Logica() //конструктор класса Logica
        {
        }

        #endregion
        #region ParseRequest
        /// <summary>
        /// Example: NameP1 "3" and NameP2 "060t0" give address 3; the text is upper-cased and split
        /// on 'T' into "060" and "0", giving parameter 60 and channel 0. A missing 'T', non-digits
        /// or an address above 255 throw, and every caller turns that into an error quality.
        /// </summary>
        RequestParams ParseRequest(string NameP1, string NameP2)
        {
            RequestParams requestParams = new RequestParams();
            requestParams.address = byte.Parse(NameP1);
            string[] address = NameP2.ToUpper().Split('T');
            requestParams.parameter = int.Parse(address[0]);
            requestParams.channel = byte.Parse(address[1]);

            return requestParams;
        }
        #endregion

        #region Convertation
        /// <summary>
        /// Casts each UTF-16 char to its low byte. The callers only pass numeric strings, which map
        /// one-to-one to ASCII.
        /// </summary>
        private byte[] GetBytes(string text)
        {
            byte[] bytes = new byte[text.Length];
            for (int i = 0; i < text.Length; i++)
                bytes[i] = (byte)text[i];

            return bytes;
        }
        #endregion
        #region CRC count
        ///<summary>
        ///Рассчет контрольной суммы данных
        ///</summary>
        ///<return>Контрольная сумма данных</return>
        public byte[] CRC(byte[] data, int startIndex)
        {
            // MSB-first 16-bit CRC with polynomial 0x1021 and a zero start value. Each byte is
            // XORed into the high half, then shifted through eight steps, with the polynomial
            // applied whenever the top bit falls out.
            ushort result = 0;
            for (int i = startIndex; i < data.Length; i++)
            {
                result = (ushort)(result ^ (data[i] << 8));
                for (int j = 0; j < 8; j++)
                    result = (ushort)(((result & 0x8000) > 0) ? ((result << 1) ^ 0x1021) : (result << 1));
            }
            // High byte first, the order in which frames carry it and in which FindE compares it.
            return new byte[] { (byte)(result >> 8), (byte)result };
        }
        #endregion
        #region FindE
        /// <summary>
        /// Scans the received text one character pair at a time. DLE SOH marks where CRC coverage
        /// starts. The first DLE ETX that has two more characters after it ends the frame, and
        /// those two characters must equal the CRC of everything from just after SOH through ETX.
        /// This matches how requests here are built: CRC from index 2, right after DLE SOH.
        /// </summary>
        public override int FindE(string sbIn, string sbOut)
        {
            try
            {
                int indexOfData = -1;
                for (int i = 1; i < sbOut.Length; i++)
                {
                    if (sbOut[i - 1] == Symbols.DLE && sbOut[i] == Symbols.SOH)
                        indexOfData = i + 1;
                    // The i + 2 bound makes sure both CRC characters have arrived; until then the
                    // scan goes on and may end in NoEnd.
                    if (sbOut[i - 1] == Symbols.DLE && sbOut[i] == Symbols.ETX && i + 2 < sbOut.Length)
                    {
                        // A terminator with no DLE SOH seen earlier is accepted without any CRC
                        // check.
                        if (indexOfData < 0) return SerialTepl.ErrorFindEnd.NoError;
                        // Length i - indexOfData + 1 includes the ETX itself in the checksummed
                        // bytes.
                        byte[] header = new byte[i - indexOfData + 1];
                        for (int j = 0; j < header.Length; j++)
                            header[j] = (byte)sbOut[indexOfData + j];
                        byte[] crc = CRC(header, 0);
                        if (crc[0] == sbOut[i + 1] && crc[1] == sbOut[i + 2])
                            return SerialTepl.ErrorFindEnd.NoError;
                        else
                            return SerialTepl.ErrorFindEnd.CrcError;

                    }
                }
            }
            catch
            {
                // Any exception, such as a null string, is reported as a CRC error rather than as
                // an incomplete frame.
                return SerialTepl.ErrorFindEnd.CrcError;
            }
            // No DLE ETX followed by two characters was found yet, so the caller should keep
            // reading.
            return SerialTepl.ErrorFindEnd.NoEnd;
        }
        #endregion
        #region ParseParameterValue
        /// <summary>
        /// Walks the marker chain DLE, STX, FF, HT; the value is the ASCII text between that HT and
        /// the next one. The request argument is not read.
        /// </summary>
        ParametrValue ParseParameterValue(byte[] response,byte[] request)
        {
            ParametrValue pv = new ParametrValue();
            pv.Time = DateTime.Now;
            try
            {
                int startHeader = Array.IndexOf<byte>(response, Symbols.DLE);
                startHeader = Array.IndexOf<byte>(response, Symbols.STX, startHeader + 1);
                startHeader = Array.IndexOf<byte>(response, Symbols.FF, startHeader + 1);
                startHeader = Array.IndexOf<byte>(response, Symbols.HT, startHeader + 1);

                int startData = startHeader + 1;
                // If no closing HT exists, endData becomes 0 and the negative length makes
                // GetString throw, which yields quality 0x0C.
                startHeader = Array.IndexOf<byte>(response, Symbols.HT, startHeader + 1);
                int endData = startHeader + 1;
                string strPars = System.Text.Encoding.ASCII.GetString(response, startData, endData - startData - 1);
                // Swapping a decimal comma for a dot lets "12,5" parse as 12.5 under the invariant
                // culture; text that still fails to parse is kept as a string.
                strPars = strPars.Replace(',', '.');
                double fPars;
                if (double.TryParse(strPars, NumberStyles.Number, CultureInfo.InvariantCulture, out fPars))
                    pv.Value = fPars;
                else
                    pv.Value = strPars;
                pv.Qualit = 0xC0;
            }
            catch
            {
                pv.Qualit = 0x0C;
            }
            return pv;
        }
        #endregion
        #region Logica.ParseArchive
        /// <summary>
        /// Returns a ParametrValue[] of the records found (empty if none), or a single
        /// ParametrValue with quality 0x0C when parsing throws, e.g. on a null response or an
        /// unparsable timestamp.
        /// </summary>
        public object ParseArchive(byte[] response, byte[] request)
        {
            ArrayList ret = new ArrayList();
            try
            {
                // Skips the echoed header: DLE, STX, then three FF markers. The records start
                // after the third FF.
                int startHeader = Array.IndexOf<byte>(response, Symbols.DLE);
                startHeader = Array.IndexOf<byte>(response, Symbols.STX, startHeader + 1);
                startHeader = Array.IndexOf<byte>(response, Symbols.FF, startHeader + 1);
                startHeader = Array.IndexOf<byte>(response, Symbols.FF, startHeader + 1);
                startHeader = Array.IndexOf<byte>(response, Symbols.FF, startHeader + 1);

                // Each record is read as HT value HT … HT timestamp FF: the value lies between the
                // first two HTs, and the timestamp between the third HT and the next FF. The loop
                // stops at the first missing marker, so a cut-off last record is dropped.
                while (startHeader > 0)
                {
                    ParametrValue pv = new ParametrValue();
                    // Placeholder; it is overwritten below with the timestamp parsed from the
                    // record.
                    pv.Time = DateTime.Now;
                    startHeader = Array.IndexOf<byte>(response, Symbols.HT, startHeader + 1);
                    if (startHeader < 0)
                        break;
                    int startData = startHeader + 1;
                    startHeader = Array.IndexOf<byte>(response, Symbols.HT, startHeader + 1);
                    if (startHeader < 0)
                        break;
                    int endData = startHeader + 1;
                    string strPars = System.Text.Encoding.ASCII.GetString(response, startData, endData - startData - 1);
                    strPars = strPars.Replace(',', '.');
                    double fPars;
                    if (double.TryParse(strPars, NumberStyles.Number, CultureInfo.InvariantCulture, out fPars))
                        pv.Value = fPars;
                    else
                        pv.Value = strPars;
                    startHeader = Array.IndexOf<byte>(response, Symbols.HT, startHeader + 1);
                    if (startHeader < 0)
                        break;
                    startData = startHeader + 1;
                    startHeader = Array.IndexOf<byte>(response, Symbols.FF, startHeader + 1);
                    if (startHeader < 0)
                        break;
                    endData = startHeader + 1;
                    strPars = System.Text.Encoding.ASCII.GetString(response, startData, endData - startData - 1);
                    // The timestamp must match one of dateTimeformats exactly, e.g.
                    // "15-03-24/10:20:30". A single bad one makes the whole reply a single error
                    // value.
                    pv.Time = DateTime.ParseExact(strPars, dateTimeformats, CultureInfo.InvariantCulture, DateTimeStyles.None);
                    pv.Qualit = 0xC0;

                    ret.Add(pv);
                }
            }
            catch
			{
                ParametrValue pv1 = new ParametrValue();
                pv1.Time = DateTime.Now;
                pv1.Qualit = 0x0C;
                return pv1;
            }
            return (ParametrValue[])ret.ToArray(typeof(ParametrValue));
        }
        #endregion
        
        #region GetCurrPar
        public override ParametrValue GetCurrPar(string NameP1, string NameP2,
                                        string NameP3, string NameP4, string NameP5)
        {
            try
            {
			    // The value of parameter 060 supplies the date part and the value of 061 the time
			    // part. Joined by the delimiter, "15-03-24" and "10:20:30" become
			    // "15-03-24/10:20:30", which dateTimeformats can parse.
			    if (NameP2 == "D")
			    {
			        ParametrValue d = GetCurrPar(NameP1, "060T0", null,null,null);
			        ParametrValue m = GetCurrPar(NameP1, "061T0", null,null,null);
			        // A failed sub-read is passed back as is, so the caller sees its quality code.
			        if (d.Qualit!=0xC0) return d;
			        if (m.Qualit!=0xC0) return m;
			        string day=GetCurrPar(NameP1, "060T0", null,null,null).Value.ToString();
			        string month = GetCurrPar(NameP1, "061T0", null, null, null).Value.ToString();
			        DateTime time = DateTime.ParseExact(day + dateTimeDelimiter + month, dateTimeformats, CultureInfo.InvariantCulture, DateTimeStyles.None);
			        return new ParametrValue { Time = DateTime.Now, Qualit = 0xC0, Value = time };
			    }
			    else
			    {
			        RequestParams rp = ParseRequest(NameP1, NameP2);
    				ArrayList req = new ArrayList();
    				req.Add(Symbols.DLE);//0
    				req.Add(Symbols.SOH);//1
    				req.Add(rp.address);//2
    				// Frame layout: DLE SOH, address, 0x80 + address (wrapping in a byte), DLE
    				// ISI, READ, DLE STX, HT channel HT parameter FF, DLE ETX, then the two CRC
    				// bytes. Numbers are sent as decimal text without leading zeros, so parameter
    				// 60 goes out as "60".
    				req.Add((byte)(Symbols.SAD + rp.address));//3
    				req.Add(Symbols.DLE);//4
    				req.Add(Symbols.ISI);//5
    				req.Add(Symbols.READ);//6
    				req.Add(Symbols.DLE);//7
    				req.Add(Symbols.STX);//8
    				req.Add(Symbols.HT);//9
    				req.AddRange(GetBytes(rp.channel.ToString()));//10,11,...
    				req.Add(Symbols.HT);//11
    				req.AddRange(GetBytes(rp.parameter.ToString()));//13,14,...
    				req.Add(Symbols.FF);//15
    				req.Add(Symbols.DLE);
    				req.Add(Symbols.ETX);
    				// The CRC covers everything from index 2 (the address) through ETX, leaving
    				// out the leading DLE SOH; this is the same span FindE checks.
    				req.AddRange(CRC((byte[])req.ToArray(typeof(byte)),2));
    				byte[] request = (byte[])req.ToArray(typeof(byte));
    				byte[] response = ComPort.SendArray(request);
    				// No reply gives quality 0x0C; an exception anywhere gives 0x04.
    				if (response == null)
    				{
    				    ParametrValue pv1 = new ParametrValue();
                        pv1.Time = DateTime.Now;
                        pv1.Qualit = 0x0C;
                        return pv1;
    				}
                    return ParseParameterValue(response,request);
			    }

            }
            catch
            {
                ParametrValue pv1 = new ParametrValue();
                pv1.Time = DateTime.Now;
                pv1.Qualit = 0x04;
                return pv1;
            }
        }
        #endregion
        #region GetArhPar
        /// <summary>
        /// NameP3 picks the archive: "1" hourly, "2" daily, "3" monthly. The result is an ArrayList
        /// of one ParametrValue per slot, sorted by time, where slots with no data keep
        /// OPCHDA_NODATA; any failure returns a single ParametrValue instead.
        /// </summary>
        public override object GetArhPar(string NameP1, string NameP2,
                                 string NameP3, string NameP4, string NameP5,
                                 DateTime DateStart, DateTime DateEnd)
        {
            try
            {
                //Read period to get datetime
                ParametrValue pv = GetCurrPar(NameP1, "D", null, null, null);
                if (pv.Qualit != 0xC0)
                    return pv;
                DateTime logicatime = (DateTime)pv.Value;
                //Low edge must be lesser than high edge
                DateTime timeMin = (DateStart < DateEnd) ? DateStart : DateEnd;
                DateTime timeMax = (DateStart > DateEnd) ? DateStart : DateEnd;

                if (timeMin > logicatime)
                    timeMin = logicatime;
                if (timeMax > logicatime)
                    timeMax = logicatime;

                int fromHour = 0;
                int fromDay = 1;

                DateTime startTime = timeMin;
                DateTime endTime = timeMin;

                int archType = 0;

                switch (NameP3)
                {
                    #region hours
                    case "1":
                        archType = 1;
                        // Example: device at 10:25 and timeMax 10:25. The clock truncates to
                        // 10:00, which is not after timeMax, so timeMax becomes 09:00 and the hour
                        // still in progress is left out.
                        logicatime = new DateTime(logicatime.Year, logicatime.Month, logicatime.Day,
                                                            logicatime.Hour, 0, 0);
                        if (logicatime <= timeMax)
                            timeMax = logicatime.AddHours(-1);

                        timeMax = new DateTime(timeMax.Year, timeMax.Month, timeMax.Day,
                                    timeMax.Hour, 0, 0);
                        // Rounds timeMin up to the next whole hour, e.g. 08:15 gives start 09:00,
                        // so a partial first hour is not included.
                        if (timeMin.Minute > 0 || timeMin.Second > 0 || timeMin.Millisecond > 0)
                            timeMin = timeMin.AddHours(1);

                        startTime = new DateTime(timeMin.Year, timeMin.Month, timeMin.Day,
                                     timeMin.Hour, 0, 0);

                        // Each hourly request covers at most one day; the request loop below moves
                        // the window forward one day at a time.
                        endTime = startTime.AddDays(1);
                        break;
                    #endregion
                    #region days
                    case "2":
                        archType = 2;
                        // Parameter 024 on channel 0 gives the hour at which the device's day
                        // ends.
                        fromHour = Convert.ToInt32(GetCurrPar(NameP1, "024T0", null, null, null).Value);
                        timeMax = timeMax.Date;
                        if (timeMin.Hour > 0 || timeMin.Minute > 0 || timeMin.Second > 0 || timeMin.Millisecond > 0)
                            timeMin = timeMin.AddDays(1);

                        startTime = timeMin.Date;

                        // If the device clock is on timeMax's date but before that hour, today's
                        // record is not closed yet. Example: hour 9 and clock at 07:30 make
                        // timeMax the previous day, so today's slot is not created.
                        if (logicatime.Date == timeMax.Date && logicatime.Hour < fromHour)
                            timeMax = logicatime.AddDays(-1);

                        // Daily requests cover at most one month per window.
                        endTime = startTime.AddMonths(1);
                        break;
                    #endregion
                    #region month
                    case "3":
                        archType = 3;
                        // Parameter 025 gives the day of the month on which the device's month
                        // ends; together with the hour it decides whether the current month is
                        // closed.
                        fromHour = Convert.ToInt32(GetCurrPar(NameP1, "024T0", null, null, null).Value);
                        fromDay = Convert.ToInt32(GetCurrPar(NameP1, "025T0", null, null, null).Value);
                        timeMax = new DateTime(timeMax.Year, timeMax.Month, 1);
                        if (timeMin.Day > 1 || timeMin.Hour > 0 || timeMin.Minute > 0 || timeMin.Second > 0 || timeMin.Millisecond > 0)
                            timeMin = timeMin.AddMonths(1);

                        startTime = new DateTime(timeMin.Year, timeMin.Month, 1);

                        // Example: day 5, hour 9 and the clock on the 3rd of timeMax's month. The
                        // month is not closed, so timeMax moves back one month.
                        if (logicatime.Year == timeMax.Year && logicatime.Month == timeMax.Month &&
                            (logicatime.Day < fromDay || (logicatime.Day == fromDay && logicatime.Hour < fromHour)))
                            timeMax = logicatime.AddMonths(-1);

                        endTime = startTime.AddYears(1);
                        break;
                    #endregion
                    #region default
                    default:
                        // An unknown archive type returns at once, with no time and quality 0x18.
                        return new ParametrValue { Qualit = 0x18 };
                    #endregion
                }
                // Guards against a range emptied by the rounding above. startTime was already
                // taken from the earlier timeMin, so the request windows do not change.
                if (timeMin > timeMax)
                    timeMin = timeMax;

                RequestParams rp = ParseRequest(NameP1, NameP2);
                ParameterMapping pm = new ParameterMapping();
                // The current-value parameter number is mapped to the number used for this archive
                // type before any archive request is built.
                rp.parameter = pm.GetParameterNumber(rp.parameter, archType);
                Hashtable ht = new Hashtable();

                DateTime ptime = startTime;
                if (archType != 1) ptime = ptime.Date;
                // Monthly slots sit on day fromDay of each month. A day-5 setting gives slots on
                // the 5th, so only records dated exactly on that day fill them.
                if (archType == 3) ptime = ptime.AddDays(fromDay-1);

                // Pre-fills one NODATA slot per period from the start up to timeMax, keyed by
                // time. Only these keys are filled later, so records outside the range are
                // ignored.
                while (ptime <= timeMax)
                {
                    ParametrValue p = new ParametrValue();
                    p.Qualit = SerialObbelix.Qualities.OPCHDA_NODATA;
                    p.Time = ptime;
                    ht[ptime] = p;
                    switch (archType)
                    {
                        case 1:
                            ptime = ptime.AddHours(1);
                            break;
                        case 2:
                            ptime = ptime.AddDays(1);
                            break;
                        case 3:
                            ptime = ptime.AddMonths(1);
                            break;
                    }
                }

                while (true)
                {
                    if (endTime > timeMax)
                        endTime = timeMax;
                    
                    // Each request starts one period before startTime, which lets the record that
                    // lands on the first slot after the shift below be included.
                    DateTime logicaStartTime = startTime;
                    switch (archType)
                    {
                        case 1:
                            logicaStartTime = startTime.AddHours(-1);
                            break;
                        case 2:
                            logicaStartTime = startTime.AddDays(-1);
                            break;
                        case 3:
                            logicaStartTime = startTime.AddMonths(-1);
                            break;
                    }
                    object val = GetArchiveData(rp, logicaStartTime, endTime);
                    if (val is Array)
                        foreach (ParametrValue p in (ICollection)val)//если массив - заполним хэш-таблицу
                        {
                            if (archType == 1)
                            {
                                // Hourly records are stamped at the start of their hour and moved
                                // one hour later, so a record at 09:xx fills the 10:00 slot; daily
                                // and monthly records are cut to their date.
                                p.Time = new DateTime (p.Time.Year,p.Time.Month, p.Time.Day, p.Time.Hour, 0, 0);
                                p.Time = p.Time.AddHours(1);
                            }
                            else p.Time = p.Time.Date;
                            if (ht.ContainsKey (p.Time))
                                ht[p.Time]=p;
                        }
                    else
                        if (val is ParametrValue)
                            return val;
                        else
                            return new ParametrValue { Qualit = 0x0C };

                    // Stops once a window reaches timeMax; otherwise both ends move forward by the
                    // window length (day, month or year).
                    if (endTime >= timeMax)
                        break;

                    switch (archType)
                    {
                        case 1:
                            startTime = startTime.AddDays(1);
                            endTime = endTime.AddDays(1);
                            break;
                        case 2:
                            startTime = startTime.AddMonths(1);
                            endTime = endTime.AddMonths(1);
                            break;
                        case 3:
                            startTime = startTime.AddYears(1);
                            endTime = endTime.AddYears(1);
                            break;
                    }
                }

                // Hashtable keys and values enumerate in matching order, so sorting the key array
                // with the values as items lines each value up with its time in ascending order.
                DateTime[] dt = new DateTime[ht.Keys.Count];
                ht.Keys.CopyTo(dt, 0);
                ParametrValue[] p1 = new ParametrValue[ht.Values.Count];
                ht.Values.CopyTo(p1, 0);
                Array.Sort(dt, p1);

                ArrayList args = new ArrayList(p1);
                return args;
            }
            catch
            {
                #region catch standart return
                return new ParametrValue { Time = DateTime.Now, Qualit = 0x04 };
                #endregion
            }
        }
        #endregion

        #region GetArchiveData
        /// <summary>
        /// Builds a READARC frame for one window and sends it. The parsed records, or an error
        /// value, are returned to GetArhPar.
        /// </summary>
        object GetArchiveData(RequestParams requestParams, DateTime startDate, DateTime endDate)
        {
            try
            {
                DateTime timeMinid = (startDate < endDate) ? startDate : endDate;
                DateTime timeMaxid = (startDate > endDate) ? startDate : endDate;

                ArrayList req = new ArrayList();
                req.Add(Symbols.DLE);//0
                req.Add(Symbols.SOH);//1
                req.Add(requestParams.address);//2
                req.Add((byte)(Symbols.SAD + requestParams.address));//3
                req.Add(Symbols.DLE);//4
                req.Add(Symbols.ISI);//5
                req.Add(Symbols.READARC);//6
                req.Add(Symbols.DLE);//7
                req.Add(Symbols.STX);//8
                req.Add(Symbols.HT);//9
                req.AddRange(GetBytes(requestParams.channel.ToString()));//10,11,...
                req.Add(Symbols.HT);//11
                req.AddRange(GetBytes(requestParams.parameter.ToString()));//13,14,...
                req.Add(Symbols.FF);//15
                req.Add(Symbols.HT);
                // The later bound goes first as HT-separated day, month, four-digit year, hour,
                // minute and second, then FF, then the earlier bound in the same layout. Each
                // number is unpadded, so day 5 is sent as "5".
                req.AddRange(GetBytes(timeMaxid.Day.ToString()));
                req.Add(Symbols.HT);
                req.AddRange(GetBytes(timeMaxid.Month.ToString()));
                req.Add(Symbols.HT);
                req.AddRange(GetBytes(timeMaxid.Year.ToString()));
                req.Add(Symbols.HT);
                req.AddRange(GetBytes(timeMaxid.Hour.ToString()));
                req.Add(Symbols.HT);
                req.AddRange(GetBytes(timeMaxid.Minute.ToString()));
                req.Add(Symbols.HT);
                req.AddRange(GetBytes(timeMaxid.Second.ToString()));
                req.Add(Symbols.FF);
                req.Add(Symbols.HT);
                req.AddRange(GetBytes(timeMinid.Day.ToString()));
                req.Add(Symbols.HT);
                req.AddRange(GetBytes(timeMinid.Month.ToString()));
                req.Add(Symbols.HT);
                req.AddRange(GetBytes(timeMinid.Year.ToString()));
                req.Add(Symbols.HT);
                req.AddRange(GetBytes(timeMinid.Hour.ToString()));
                req.Add(Symbols.HT);
                req.AddRange(GetBytes(timeMinid.Minute.ToString()));
                req.Add(Symbols.HT);
                req.AddRange(GetBytes(timeMinid.Second.ToString()));
                req.Add(Symbols.FF);
                req.Add(Symbols.DLE);
                req.Add(Symbols.ETX);
                req.AddRange(CRC((byte[])req.ToArray(typeof(byte)), 2));

                byte[] request = (byte[])req.ToArray(typeof(byte));
                byte[] response = ComPort.SendArray(request);

                // A null reply is not checked here: ParseArchive throws on it and returns quality
                // 0x0C.
                return ParseArchive(response,request);
            }
            catch
            {
                // An exception while building or sending the frame gives quality 0x04.
                return new ParametrValue { Time = DateTime.Now, Qualit = 0x04 };
            }
        }
        #endregion

        #region NewCurrPar
        /// <summary>
        /// Sends a WRITE frame that carries the channel and parameter, then a field with the new
        /// value. Success is judged only by the shape of the reply, and on success the value
        /// reported back is the one that was sent, not one read from the device.
        /// </summary>
        public override ParametrValue NewCurrPar(string NameP1, string NameP2,
                                        string NameP3, string NameP4, string NameP5, Object NewValue)
        {
            ParametrValue pv = new ParametrValue();
            try
            {
                RequestParams rp = ParseRequest(NameP1, NameP2);
			    ArrayList req = new ArrayList();
			    req.Add(Symbols.DLE);
			    req.Add(Symbols.SOH);
			    req.Add(rp.address);
				req.Add(Symbols.SAD);
				req.Add(Symbols.DLE);
				req.Add(Symbols.ISI);
				req.Add(Symbols.WRITE);
				req.Add(Symbols.DLE);
				req.Add(Symbols.STX);

				req.Add(Symbols.HT);
				req.AddRange(GetBytes(rp.channel.ToString()));
				req.Add(Symbols.HT);
				req.AddRange(GetBytes(rp.parameter.ToString()));
				req.Add(Symbols.FF);

				req.Add(Symbols.HT);
				// The new value is sent as its text form with any comma changed to a dot, so 12,5
				// goes out as "12.5".
				req.AddRange(GetBytes(NewValue.ToString().Replace(',','.')));
				req.Add(Symbols.FF);

				req.Add (Symbols.DLE);
				req.Add(Symbols.ETX);
				req.AddRange(CRC((byte[])req.ToArray(typeof(byte)),2));
                byte[] request = (byte[])req.ToArray(typeof(byte));
                byte[] response = ComPort.SendArray(request);
                pv.Time = DateTime.Now;
                if (response == null)
                {
                    pv.Qualit = 0x0C;
                    return pv;
                }
                // The reply must have DLE, then STX, then FF, with HT FF right after that FF (an
                // empty field); anything else, including a short reply, gives quality 0x0C.
                int startData = Array.IndexOf<byte>(response, Symbols.DLE);
                startData = Array.IndexOf<byte>(response, Symbols.STX, startData+1);
                startData = Array.IndexOf<byte>(response, Symbols.FF, startData + 1);
                if (startData + 2 < response.Length &&
                    response[startData + 1] == Symbols.HT &&
                    response[startData + 2] == Symbols.FF)
                {
                    pv.Value = NewValue;
                    pv.Qualit = 0xC0;
                }
                else
                    pv.Qualit = 0x0C;

            }
            catch
            {
                // Exceptions such as a bad NameP2 or a null NewValue give quality 0x04; in that
                // case Time stays unset whenever the exception comes before the send.
                pv.Qualit = 0x04;
            }
            return pv;
        }
        #endregion
    }

}
