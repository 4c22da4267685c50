/*
 * Drives a family of metering devices over a framed binary serial protocol. It builds request
 * frames, sends them through ComPort, checks the replies, and turns reply bytes into ParametrValue
 * results that carry numeric quality codes. PrepeaRCurr, PrepeaWCurr, PrepeaWCurrDouble and
 * PrepeaRArh build command bodies whose byte 1 is left free. GetStreamData wraps each body with
 * the 4-byte address, the total length, two random bytes and a CRC. FindE accepts a reply only
 * when its CRC and random pair match, and DecodeData interprets it by the reply's command code and
 * the current Model, reading the request still held in WriteArr for some codes. The Model setter
 * fills MaxChannel and nRecMax, which the read, archive and write paths depend on, so Model has to
 * be set before any exchange.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SerialTepl;
using DeviceWork;
using Logging;

namespace MelteRa
{
    /// <summary>
    /// The class uses ComPort, WriteArr, ReadArr, InternalTime, InfoGetBytes and InfoSendBytes,
    /// which it does not declare. WriteArr and ReadArr always hold the last request and reply, and
    /// every exchange in this class overwrites them. So a decode step has to run before the next
    /// send, or it reads the wrong frames.
    /// </summary>
    public class PulsarM : DeviceWork.DeviceBase
    {
        /// <summary>
        /// Created only by the Model setter, for models 311 and 313, and otherwise null.
        /// GetCurrPars and NewCurrPars use it only under that same model test, for names starting
        /// with G44 or G251. For those calls they copy the port and the byte-count members into it
        /// and swap its FindE into the port.
        /// </summary>
        protected ModemPulsar4K modem_pulsar;

        #region Константы pulsar

        /// <summary>
        /// Command byte for reading a numbered parameter. PrepeaRCurr writes it into byte 0 of
        /// NPARAM request bodies, and model 264 raises it by 0x20 to 0x2A. ReadParameter sends the
        /// same value 0x0A and requires the reply's command byte to echo it.
        /// </summary>
        public const byte COMMAND_CODE_READ_PARAM = 0x0A;
        /// <summary>
        /// Parameter numbers passed to ReadParameter: 0 for __DETECT_MODEL, 1 for __ADDRESS and
        /// __DETECT_ADDRESS, and 2 for both __VERSION names. ReadParameter sends the number
        /// little-endian in body bytes 2 and 3, so these go out as 00 00, 01 00 and 02 00.
        /// </summary>
        public const int PARAMETER_CODE_DEVICE_MODEL = 0;
        public const int PARAMETER_CODE_DEVICE_ADDRESS = 1;
        public const int PARAMETER_CODE_DEVICE_VERSION = 2;
        /// <summary>
        /// Stored little-endian, 0xE000 gives the bytes 0x00, 0xE0. That is the same pair
        /// PrepeaWCurr writes into body bytes 2 and 3 when the name is exactly __PASSWORD.
        /// </summary>
        public const int PARAMETER_CODE_PASSWORD = 0xE000;

        #endregion

        /// <summary>
        /// Supplies the two random bytes that GetStreamData places just before the CRC of each
        /// request. FindE compares these two bytes with the same position in the reply, so a reply
        /// is accepted only for the request it answers.
        /// </summary>
        private Random rn = new Random();
        /// <summary>
        /// Channel limit set by the Model setter; it is 0 for models the setter does not list. It
        /// sizes the S array for model 103 and bounds the channel-mask walks in DecodeData and in
        /// the V and RN groups of GetCurrPars. It is kept separately from the ChannelMax property,
        /// so changing one table does not change the other.
        /// </summary>
        private ushort MaxChannel = 0;
        /// <summary>
        /// Set by NewCurrPar before it builds a write body. PrepeaWCurr uses it for
        /// read-modify-write bit writes, where it reads the current register through GetCurrPar
        /// with this address. Calling PrepeaWCurr by any other route leaves it at its previous
        /// value.
        /// </summary>
        private string NetAdr = "";
        /// <summary>
        /// Largest number of extra archive steps one archive request may span. The Model setter
        /// changes it, but models the setter does not list keep whatever value it had before,
        /// starting at 20. GetArhPar and GetMaxDateArhiv use it to split long ranges into chunks.
        /// </summary>
        private int nRecMax = 20;

        /// <summary>
        /// GetAdr left-pads this to eight zero digits, so frames sent to it carry four zero address
        /// bytes. GetCurrPars sends a parameter-1 read to it for __DETECT_ADDRESS when the driver
        /// from LegacyDriver returns no address.
        /// </summary>
        public const string ADDRESS_BROADCAST = "0";

        public PulsarM()
        {
        }

        #region Перевод даты

        /// <summary>
        /// Reads six consecutive bytes as year offset from 2000, month, day, hour, minute and
        /// second. Bytes out of range, such as month 0 or hour 24, make the DateTime constructor
        /// throw ArgumentOutOfRangeException. ParsePacket catches that and reports a parsing error.
        /// The array must reach startindex + 5, or indexing throws first.
        /// </summary>
        protected DateTime ByteToDate(ref byte[] databyte, int startindex)
        {
            DateTime dt;

            dt = new DateTime(2000 + databyte[startindex], databyte[startindex + 1], databyte[startindex + 2], databyte[startindex + 3], databyte[startindex + 4], databyte[startindex + 5]);
            return dt;
        }

        /// <summary>
        /// В строковом представлении ищет индекс параметра ("012" вернет 12).
        /// </summary>
        /// <param name="cmd">Строковое представление параметра.</param>
        /// <returns>Число в строковом представлении параметра или -1 если число не было найдено.</returns>
        public static int FindParamIndex(string cmd)
        {
            // Returns the number formed by the digits after the last non-digit character, so
            // "Mod_12" gives 12 and "K5" gives 5. A string made only of digits, such as "012",
            // contains no non-digit, so sepIndex stays -1 and the result is -1. Null, a string
            // ending in a non-digit, and a digit run too long for int all give -1 as well.
            if (cmd == null)
                return -1;
            // Ищем последний индекс, который отделен от основных символов возможно разделителем
            var sepIndex = -1;
            // Scans from the end. The first non-digit met is the separator, so the characters
            // after it are the longest trailing run of digits.
            for (var i = cmd.Length - 1; i >= 0; i--)
                if (cmd[i] < '0' || cmd[i] > '9')
                {
                    sepIndex = i;
                    break;
                }

            // Если после основных символов нету чего-то отделимого -- то не возвращаем ничего
            if (sepIndex < 0 || sepIndex >= cmd.Length - 1)
                return -1;

            // Извлекаем число (если удалось)
            if (!int.TryParse(cmd.Substring(sepIndex + 1, cmd.Length - sepIndex - 1), out int val))
                return -1;
            return val;
        }

        #endregion

        #region ParsePacket

        /// <summary>
        /// Parses a packet handed in as bs: a header with the address, device type, firmware, the
        /// offset of the first archive record and the device clock, followed by archive records.
        /// The packet must pass its CRC and hold at least 100 bytes, or the result keeps
        /// ParsingError true with no other fields set. Any exception, such as an impossible date or
        /// a record running past the end, is logged and also leaves ParsingError true.
        /// </summary>
        public override DeviceWork.ParametrsValuesRecieved ParsePacket(ref byte[] bs)
        {
            // Header layout: address in bytes 0..3, type in byte 4, firmware in byte 5, a 16-bit
            // record offset at 6 and the device clock at 8..13. Each record holds the channel at
            // +0, the value count at +1, a step type at +2, its start time at +3..+8, and 4-byte
            // values from +9 onward.
            ushort minsize = 0x64;
            ushort netaddressbegin = 0;
            ushort typedeviceindex = 4;
            ushort firmwareversionindex = 5;
            ushort arhbeginindex = 6;
            ushort datechasindex = 8;
            // A record that holds one value is 13 bytes long, and each further value adds
            // reccountbyte, that is 4, bytes. The variable names do not match their use below:
            // channelbyte selects the count and datatypebyte selects the step type.
            ushort recordsize = 13;
            ushort reccountbyte = 4;
            ushort channelbyte = 1;
            ushort datatypebyte = 2;
            ushort datebyte = 3;
            ushort datalenbyte = 9;

            DeviceWork.ParametrsValuesRecieved p;
            p = new DeviceWork.ParametrsValuesRecieved();
            // Starts as an error and is cleared only after the whole record loop finishes without
            // an exception.
            p.ParsingError = true;

            bool crcOK;
            byte[] arr2, chsum;
            string a;
            ushort i, netadr;
            int n;
            byte ichannel, itypeval, reccount;
            DateTime dt;
            DeviceWork.ParametrValueArhivs val;
            byte[] bj;
            int x;
            DeviceWork.ParametrValue pv;
            float fl;

            try
            {
                if (bs != null)
                {
                    crcOK = false;
                    // A packet shorter than two bytes gives a negative array length here. The
                    // outer catch logs that and the error result is returned.
                    arr2 = new byte[bs.Length - 2];
                    chsum = null;

                    Array.Copy(bs, 0, arr2, 0, bs.Length - 2);

                    try
                    {
                        // CRC over every byte except the last two. It is compared below with those
                        // two bytes, low byte first. If the CRC routine throws, the exception is
                        // logged and chsum stays null, which counts as a mismatch.
                        chsum = CRC(arr2);
                    }
                    catch (Exception ex_)
                    {
                        Logger.AddMessage(ex_);
                    }

                    if (chsum != null)
                        if (chsum.Length == 2)
                            if (chsum[0] == bs[bs.Length - 2] && chsum[1] == bs[bs.Length - 1])
                            {
                                crcOK = true;
                            }

                    // minsize is 0x64, that is 100 bytes. Shorter packets are rejected even when
                    // their CRC is correct.
                    if (crcOK && bs.Length >= minsize)
                    {
                        try
                        {
                            a = "";
                            // Builds the address as eight hex digits, two per byte. This is the
                            // reverse of GetAdr, which turns such a string back into four bytes.
                            for (i = netaddressbegin; i < netaddressbegin + 4; i++)
                            {
                                // Convert.ToString with base 16 gives lowercase digits without
                                // padding, hence the leading zero added below. For example 0x0A
                                // becomes "0a", not "a".
                                a = Convert.ToString(bs[i], 16);
                                if (a.Length == 1)
                                {
                                    a = "0" + a;
                                }

                                p.NetAdress = p.NetAdress + a;
                            }

                            p.TypeDevice = bs[typedeviceindex];
                            p.FirmwareVersion = bs[firmwareversionindex];
                            // Despite its name, this value is used as the byte offset at which the
                            // first archive record starts.
                            netadr = BitConverter.ToUInt16(bs, arhbeginindex);

                            // The device clock at 8..13. A bad date throws here and leaves
                            // ParsingError set.
                            p.DeviceDate = ByteToDate(ref bs, datechasindex);

                            p.ArhivList = new List<DeviceWork.ParametrValueArhivs>();

                            n = netadr;
                            // The loop stops when 13 or fewer bytes remain after n. A record whose
                            // declared values run past the end makes Array.Copy throw, which
                            // aborts the parse with ParsingError still true.
                            while (n + recordsize < bs.Length)
                            {
                                ichannel = bs[n];
                                itypeval = bs[n + channelbyte];
                                reccount = bs[n + datatypebyte];
                                dt = ByteToDate(ref bs, n + datebyte);
                                // Records with a value count of 0 are skipped. The step below
                                // still advances n by 13 + (0 - 1) * 4 = 9 bytes. The two other
                                // conditions hold for every byte value.
                                if (itypeval > 0 && reccount >= 0 && ichannel >= 0)
                                {
                                    val = new DeviceWork.ParametrValueArhivs();
                                    val.Arhivs = new List<DeviceWork.ParametrValue>();
                                    // The byte at +2 is stored as the archive type. It also sets
                                    // the time step between values through AddDateTime: 1 for
                                    // hours, 2 for days, 3 for months. Any other value keeps every
                                    // value of the record at the same time.
                                    val.typearh = reccount;
                                    // Records are named K plus the channel number, the same form
                                    // used for channel parameters in the rest of this class.
                                    val.ParametrRead = "K" + ichannel.ToString();
                                    bj = new byte[4];
                                    for (x = 0; x < itypeval; x++)
                                    {
                                        pv = new DeviceWork.ParametrValue();
                                        pv.Time = dt;
                                        // Value x sits at n + 9 + 4x. For a count of 3, the values
                                        // are at n+9, n+13 and n+17, and the record is 13 + 2 * 4
                                        // = 21 bytes long.
                                        Array.Copy(bs, n + datalenbyte + reccountbyte * x, bj, 0, reccountbyte);
                                        fl = Tofloat(bj);
                                        if (Single.IsNaN(fl))
                                        {
                                            // A NaN value gets quality 0x200000 and no Value. A
                                            // real number gets quality 192 and its Value.
                                            pv.Qualit = 0x200000;
                                        }
                                        else
                                        {
                                            pv.Value = fl;
                                            pv.Qualit = 192;
                                        }

                                        val.Arhivs.Add(pv);
                                        // Consecutive values of one record are one archive step
                                        // apart, starting at the record's own time.
                                        dt = AddDateTime(dt, reccount, 1);
                                    }

                                    p.ArhivList.Add(val);
                                }
                                // Advances n by 9 + 4 * count bytes, which equals recordsize +
                                // (count - 1) * reccountbyte.
                                n += recordsize + (itypeval - 1) * reccountbyte;
                            }

                            p.ParsingError = false;
                        }
                        catch (Exception ex_)
                        {
                            Logger.AddMessage(ex_);
                        }
                    }
                }
            }
            catch (Exception ex_)
            {
                Logger.AddMessage(ex_);
            }

            return p;
        }

        #endregion

        #region Преобразование входных данных



        /// <summary>
        /// Reads one parameter and returns its value and quality. Some names are answered without a
        /// direct exchange of their own: S for models 98, 132, 166 and 103, and B for models 98 and
        /// 25088. All other names are encoded by PrepeaRCurr, sent once, and decoded by DecodeData
        /// while WriteArr still holds the request. The quality is 12 when no reply arrives and 4
        /// when the reply's command byte is 0. Otherwise it is the quality DecodeData reports, or
        /// 192.
        /// </summary>
        public override DeviceWork.ParametrValue GetCurrPar(string NameP1, string NameP2, string NameP3, string NameP4, string NameP5)
        {
            // NameP2 must not be empty, because str[0] below throws on an empty name. The
            // upper-cased copy only feeds the model 103 test, and NameP2 keeps its own case unless
            // that test rewrites it.
            string str = NameP2.ToUpper();

            // For model 103, a name J<n> is treated as V<n>. GetCurrPars and NewCurrPar apply the
            // same remapping.
            if (Model == 103)
            {
                if (str[0].ToString() == "J")
                {
                    str = "V" + str.Substring(1, str.Length - 1);
                    NameP2 = str;
                }
            }

            DeviceWork.ParametrValue ret;
            ret = new DeviceWork.ParametrValue();
            // Models 98 and 132 report a fixed one-channel status array {1}, and model 166 a fixed
            // two-channel array {1, 1}, without talking to the device. GetCurrPars uses this array
            // for its S and M groups.
            if (NameP2 == "S" && (Model == 98 || Model == 132))
            {
                byte[] b = new byte[1];
                b[0] = 1;
                ret.Value = b;
                ret.Time = DateTime.Now;
                return ret;
            }
            else if (NameP2 == "S" && Model == 166)
            {
                byte[] b = new byte[2];
                b[0] = 1;
                b[1] = 1;
                ret.Value = b;
                ret.Time = DateTime.Now;
                return ret;
            }
            else if (NameP2 == "S" && Model == 103)
            {
                // Model 103 builds its S array from SENON1..SENONn, read through GetCurrPars,
                // which serves them all from one NSB request. The array is sized by MaxChannel and
                // filled for ChannelMax entries; both are 10 for model 103.
                DeviceWork.ParamVal[] p = new DeviceWork.ParamVal[MaxChannel];

                for (int i = 0; i < ChannelMax; i++)
                {
                    p[i] = new DeviceWork.ParamVal();
                    p[i].NameP1 = NameP1;
                    p[i].NameP2 = "SENON" + (i + 1);
                }

                GetCurrPars(p);

                ret = new DeviceWork.ParametrValue();
                // Time and quality come from the first channel. The byte array is built only when
                // that quality is 192; otherwise Value stays unset and the caller sees only the
                // quality.
                ret.Time = p[0].val.Time;
                ret.Qualit = p[0].val.Qualit;

                if (p[0].val.Qualit == 192)
                {
                    byte[] S = new byte[MaxChannel];

                    for (int i = 0; i < MaxChannel; i++)
                    {
                        S[i] = (byte)p[i].val.Value;
                    }

                    ret.Value = S;
                }
                return ret;
            }
            else if (NameP2 == "B" && (Model == 98 || Model == 25088))
            {
                // For models 98 and 25088, B goes through GetCurrPars. There it is derived from a
                // K1 read and a clock read and returned as a short text.
                DeviceWork.ParamVal[] p = new DeviceWork.ParamVal[1];
                p[0] = new DeviceWork.ParamVal();
                p[0].NameP1 = NameP1;
                p[0].NameP2 = NameP2;
                p[0].NameP3 = NameP3;
                p[0].NameP4 = NameP4;
                p[0].NameP5 = NameP5;
                GetCurrPars(p);

                return p[0].val;
            }
            else
            {
                byte[] arrval;

                // General path: encode the name, wrap it with address, length, random pair and
                // CRC, then send the frame and take the reply from ComPort.SendArray.
                arrval = PrepeaRCurr(NameP2);
                WriteArr = GetStreamData(NameP1, arrval);
                ReadArr = ComPort.SendArray(WriteArr);
                ret.Time = DateTime.Now;
                if (ReadArr != null)
                {
                    // In that case quality 4 is returned at once, and DecodeData is not called.
                    if (ReadArr[4] == 0)// сообщение об ошибке
                    {
                        ret.Qualit = 4;
                        return ret;
                    }

                    // Element 0 of DecodeData's result becomes the value. When a second element
                    // exists, it is taken as the quality; for example, the device-date branch sets
                    // 20000 there. Otherwise the quality is 192.
                    var data = DecodeData(ReadArr, NameP2);
                    ret.Value = data[0];
                    if (data.Length > 1)
                        ret.Qualit = (int)data[1];
                    else
                        ret.Qualit = 192;
                }
                else
                {
                    // A null reply from SendArray gives quality 12. GetCurrPars treats 12 from any
                    // single read as a reason to mark every unread entry failed and stop.
                    ret.Qualit = 12;
                }

                return ret;
            }
        }

        /// <summary>
        /// Поиск максимального числа каналов для модели прибора.
        /// </summary>
        public ushort ChannelMax
        {
            get
            {
                // Channel count per model. DecodeData uses it to size the per-channel status
                // arrays for codes 0x44, 0x9 and 0x19, and GetCurrPar uses it on the model 103 S
                // path. Unknown models give 0, which makes those arrays empty. This table is kept
                // separately from MaxChannel, which the Model setter assigns.
                switch (Model)
                {
                    case 98:
                    case 196:
                    case 197:
                    case 198:
                        return 1;

                    case 12:
                    case 100:
                    case 102:
                    case 103:
                    case 148:
                        return 10;

                    case 99:
                    case 101:
                        return 16;

                    case 145:
                    case 154:
                    case 166:
                    case 275:
                        return 2;

                    case 153:
                    case 180:
                    case 226:
                    case 311:
                        return 4;

                    case 205:
                    case 313:
                        return 3;

                    case 299:
                        return 5;

                    case 120:
                    case 171:
                    case 279:
                    case 280:
                        return 24;

                    case 172:
                        return 6;

                    case 179:
                    case 192:
                    case 264:
                    case 271:
                    case 272:
                    case 289:
                    case 290:
                        return 32;

                    case 227:
                    case 295:
                    case 317:
                        return 13;

                    case 260:
                    case 266:
                    case 297:
                        return 18;

                    case 308:
                        return 28;

                    default:
                        return 0;
                }
            }
        }

        /// <summary>
        /// Turns a reply frame into an object array. Element 0 is the value, or a quality code for
        /// acknowledgements; element 1 is a quality that defaults to 192. The branch is chosen by
        /// the reply's command byte at offset 4, and the payload starts at offset 6. Several
        /// branches read WriteArr to learn what was asked, such as the channel mask, archive type
        /// or parameter number. So this must be called for the reply to the request currently in
        /// WriteArr. Some branches replace the array, so its length and meaning differ by code.
        /// </summary>
        private object[] DecodeData(byte[] ArrData, string NameP2)
        {
            byte i = ArrData[4];
            // PrepeaRCurr sends model 264 parameter reads with command 0x2A. Subtracting 32 maps a
            // reply code like that back to 0x0A, so the shared branches below apply. Code 11 is
            // left as it is.
            if (Model == 264)
            {
                if (i != 11)
                {
                    i = (byte)(i - 32);
                }
            }
            object[] obj = null;
            obj = new object[2];
            // Default quality. GetCurrPar uses obj[1] as the quality when the array has a second
            // element.
            obj[1] = 192;

            switch (i)
            {
                // Code 0x13: a 16-bit result of 0 is reported as 192, and any other result as 4.
                case 0x13:
                    {
                        ushort err = BitConverter.ToUInt16(ArrData, 6);
                        if (err == 0)
                        {
                            obj[0] = 192;
                        }
                        else
                            obj[0] = 4;
                        return obj;
                    }

                // Code 0x12: a length byte at offset 6, then that many ASCII bytes. A length
                // reaching past the frame throws, and the catch turns that into the text
                // ErrorDevice.
                case 0x12:
                    try
                    {
                        int n1 = ArrData[6];
                        string str = System.Text.Encoding.ASCII.GetString(ArrData, 7, n1);
                        obj[0] = str;
                    }
                    catch
                    {
                        obj[0] = "ErrorDevice";
                    }
                    return obj;

                // Codes 1 and 7: the payload holds only 4-byte values. Their count is the frame
                // length minus 6 header, 2 random and 2 CRC bytes, divided by 4, so an 18-byte
                // reply gives 2 values. The array is replaced, so it has no quality element. With
                // more than one value, element 1 is the second value.
                case 1:
                case 7:
                    int size = (ArrData.Length - 6 - 2 - 2) / 4;
                    obj = new object[size];
                    for (int itr = 0; itr < obj.Length; itr++)
                    {
                        byte[] d1 = new byte[4];
                        for (int i1 = 0; i1 < d1.Length; i1++)
                        {
                            d1[i1] = ArrData[6 + 4 * itr + i1];
                        }
                        // Model 100 returns the raw unsigned integer. Models 260, 266 and 297
                        // divide it by 1000, so 4500 becomes 4.5. All other models read the four
                        // bytes as a float.
                        bool intValue = Model == 260 || Model == 266 || Model == 297;
                        if (Model == 100 || intValue)
                        {
                            //целочисленное значение
                            uint rawValue = BitConverter.ToUInt32(d1, 0);
                            obj[itr] = rawValue;
                            if (intValue)
                                obj[itr] = rawValue / 1000f;
                        }
                        else
                        {
                            float f = Tofloat(d1);
                            obj[itr] = f;
                        }
                    }
                    break;
                case 0xE:
                    // Code 0xE: same layout and count as codes 1 and 7, but every value is an
                    // unsigned integer.
                    int size2 = (ArrData.Length - 6 - 2 - 2) / 4;
                    obj = new object[size2];
                    for (int itr = 0; itr < obj.Length; itr++)
                    {
                        byte[] d1 = new byte[4];
                        for (int i1 = 0; i1 < d1.Length; i1++)
                        {
                            d1[i1] = ArrData[6 + 4 * itr + i1];
                        }

                        uint rawValue = 0;
                        if (Model == 120)
                        {
                            // Model 120 reads the two low bytes as packed decimal digits, so a
                            // high byte 0x12 and a low byte 0x34 give 100 * 12 + 34 = 1234. A
                            // nibble above 9 makes uint.Parse throw, and that exception is not
                            // caught inside DecodeData.
                            rawValue = 100 * uint.Parse(d1[1].ToString("X"));
                            rawValue += uint.Parse(d1[0].ToString("X"));
                        }
                        else
                        {
                            rawValue = BitConverter.ToUInt32(d1, 0);
                        }
                        obj[itr] = rawValue;
                    }
                    break;
                case 4:
                    try
                    {
                        // Code 4: the device clock as six bytes from offset 6. An impossible date
                        // sets quality 4 and leaves element 0 empty.
                        DateTime dt = new DateTime(2000 + ArrData[6], ArrData[7], ArrData[8], ArrData[9], ArrData[10], ArrData[11]);
                        obj[0] = dt;
                    }
                    catch
                    {
                        obj[1] = 4;
                    }
                    break;

                case 0x44:
                    // Code 0x44: a 32-bit mask at offset 6 becomes one byte per channel, 0 or 1,
                    // for ChannelMax channels. For example, mask 0b101 gives 1, 0, 1, 0 and so on.
                    byte[] stta = new byte[ChannelMax];
                    uint sum = BitConverter.ToUInt32(ArrData, 6);
                    for (int i1 = 0; i1 < ChannelMax; i1++)
                    {
                        stta[i1] = (byte)((((1 << i1) & sum)) >> i1);
                    }

                    obj[0] = stta;

                    break;
                case 0x9:
                case 0x19:
                    // Codes 0x9 and 0x19: a 64-bit mask at offset 6 becomes one byte per channel,
                    // 1 for a clear bit and 2 for a set bit. For code 0x9 the mask is inverted
                    // first, so the meanings swap. Only the low 32 bits are tested, because of the
                    // cast to uint.
                    byte[] stt3 = new byte[ChannelMax];
                    ulong sum1 = BitConverter.ToUInt64(ArrData, 6);
                    if (i == 0x9)
                    {
                        sum1 = ~sum1;
                    }

                    for (int i1 = 0; i1 < stt3.Length; i1++)
                    {
                        stt3[i1] = (byte)((((1 << i1) & (uint)sum1) >> i1) + 1);
                    }

                    obj[0] = stt3;
                    break;
                case 3:
                case 8:
                case 0xF:
                case 0x11:
                    {
                        // Codes 3, 8, 0xF and 0x11 acknowledge a channel write. The requested
                        // channel mask is read back from WriteArr bytes 6..9, and the mask of
                        // accepted channels from the reply. Each requested channel below
                        // MaxChannel gets one result, in channel order: 192 when its bit is set in
                        // the reply and 4 otherwise. Request mask 0b0101 with reply 0b0001 gives
                        // {192, 4}.
                        uint cmd = BitConverter.ToUInt32(WriteArr, 6);
                        uint err = BitConverter.ToUInt32(ArrData, 6);
                        int kol = 0;
                        byte j2 = 0;
                        if (Model != 112)
                        {
                            for (j2 = 0; j2 < MaxChannel; j2++)
                            {
                                if ((1 << j2 & cmd) != 0)
                                {
                                    kol++;
                                }
                            }

                            obj = new object[kol];
                            int k2 = 0;
                            for (j2 = 0; j2 < MaxChannel; j2++)
                            {
                                if ((1 << j2 & cmd) != 0)
                                {
                                    if ((1 << j2 & err) != 0)
                                    {
                                        obj[k2] = 192;
                                    }
                                    else
                                    {
                                        obj[k2] = 4;
                                    }

                                    k2++;
                                }
                            }
                        }
                        else
                        {
                            // Model 112, whose MaxChannel is 256, compares the two masks as a
                            // whole instead and gives a single result.
                            if (cmd == err)
                            {
                                obj[0] = 192;
                            }
                            else
                            {
                                obj[0] = 4;
                            }
                        }

                        break;//Если = 4 то ошибка нет то все ОК
                    }

                case 0x5:
                    // Code 0x5: a 32-bit value of exactly 1 is reported as 192; any other value as
                    // 4.
                    uint err1 = BitConverter.ToUInt32(ArrData, 6);
                    if (err1 == 1)
                    {
                        obj[0] = 192;
                    }
                    else
                    {
                        obj[0] = 4;
                    }

                    break;
                case 0x6:
                    // Code 0x6: archive reply for one channel. The channel number comes from the
                    // name after K, so a name that is not K followed by digits throws here. The
                    // value count is the length byte at offset 5 minus 18 bytes of overhead,
                    // divided by 4; a length of 34 gives 4 values. The start time comes from bytes
                    // 10..15 and the values from byte 16 on. The step type is read back from
                    // request bytes 10..11, where PrepeaRArh puts the archive type.
                    int ichannelarh = int.Parse(NameP2.Substring("K".Length, NameP2.Length - "K".Length));

                    byte nk = (byte)((ArrData[5] - 10 - 2 - 6) / 4);
                    ArrayList arr = new ArrayList();
                    DateTime dt2 = new DateTime(2000 + ArrData[10], ArrData[11], ArrData[12], ArrData[13], ArrData[14], ArrData[15]);
                    ushort dt1 = BitConverter.ToUInt16(WriteArr, 10);
                    byte[] dt2_1 = new byte[4];
                    for (int i1 = 0; i1 < nk; i1++)
                    {
                        DeviceWork.ParametrValue pv = new DeviceWork.ParametrValue();
                        pv.Time = dt2;
                        pv.Qualit = 192;
                        Array.Copy(ArrData, 16 + i1 * 4, dt2_1, 0, 4);

                        // On these five models, channel 20 holds an unsigned counter. Values from
                        // uint.MaxValue - 15 upward are replaced by 0 with quality 20000; other
                        // values are kept with quality 192.
                        if ((Model == 289 || Model == 290 || Model == 279 || Model == 280 || Model == 308) && ichannelarh == 20)
                        {
                            uint v = BitConverter.ToUInt32(dt2_1, 0);
                            if (v >= (uint.MaxValue - 15)) // Проблема с архивом на стороне вычислителя
                            {
                                v = 0;
                                pv.Qualit = 20000;
                            }
                            pv.Value = v;
                        }
                        else if (Model == 280 && ichannelarh == 29)
                        {
                            // Model 280, channel 29, is returned as its 32 bits, most significant
                            // first, in eight groups of four, each group preceded by a space. For
                            // example, 1 becomes " 0000 0000 0000 0000 0000 0000 0000 0001",
                            // including the leading space.
                            uint v = BitConverter.ToUInt32(dt2_1, 0);
                            string ss = "";
                            uint kk = 0;
                            for (int itr = 0; itr < 8; itr++)
                            {
                                for (int kj = 0; kj < 4; kj++)
                                {
                                    if ((v & (1 << (int)kk)) != 0)
                                    {
                                        ss = "1" + ss;
                                    }
                                    else
                                    {
                                        ss = "0" + ss;
                                    }
                                    kk++;
                                }
                                ss = " " + ss;
                            }
                            pv.Value = ss;
                        }
                        else
                        {
                            float fl;
                            // Models 260, 266 and 297 store signed integers scaled by 1000, and
                            // the others store floats. A value of -1 or NaN is kept without a
                            // Value and gets quality 20000.
                            if (Model == 260 || Model == 266 || Model == 297)
                                fl = BitConverter.ToInt32(dt2_1, 0) / 1000f;
                            else
                                fl = Tofloat(dt2_1);
                            
                            // Если считываемое число NaN или -1, то выставляем недоступность архива
                            if (fl != -1 && !Single.IsNaN(fl))
                                pv.Value = fl;
                            else
                                pv.Qualit = 20000;
                        }
                        
                        arr.Add(pv);
                        // Each value is one archive step after the previous one. The loop stops
                        // once the next time would pass InternalTime, so a reply reaching beyond
                        // that time is cut there. The first value is always kept.
                        dt2 = AddDateTime(dt2, dt1, 1);
                        if (dt2 > InternalTime)
                        {
                            break;
                        }
                    }

                    obj = new object[1];
                    obj[0] = arr;
                    break;
                case 0x10:
                    // Code 0x10, used by GetArhPar for model 100: 10-byte records, each holding
                    // six date bytes and a 32-bit value. The count is (length byte - 10) / 10.
                    // Records with impossible dates are dropped without a placeholder.
                    byte nnk = (byte)((ArrData[5] - 10) / 10);
                    ArrayList arr2 = new ArrayList();
                    for (int i1 = 0; i1 < nnk; i1++)
                    {
                        DeviceWork.ParametrValue pv = new DeviceWork.ParametrValue();
                        try
                        {
                            pv.Time = new DateTime(2000 + ArrData[6 + 10 * i1], ArrData[7 + 10 * i1], ArrData[8 + 10 * i1], ArrData[9 + 10 * i1], ArrData[10 + 10 * i1], ArrData[11 + 10 * i1]);
                            pv.Value = BitConverter.ToUInt32(ArrData, 12 + 10 * i1);
                            pv.Qualit = 192;
                            arr2.Add(pv);
                        }
                        catch
                        {
                        }
                    }

                    obj[0] = arr2;
                    break;
                case 0xA:
                    {
                        // Code 0xA, parameter read. The parameter number is read back from request
                        // bytes 6..7. For model 264, the 512 that PrepeaRCurr added is removed, so
                        // the tables below use the plain numbers.
                        ushort ncomm = BitConverter.ToUInt16(WriteArr, 6);
                        if (Model == 264)
                        {
                            ncomm = (ushort)(ncomm - 512);
                        }

                        // For NPARAM names, the number in the name is hex while the cases below
                        // are decimal: NPARAM1C arrives as case 28 and NPARAM10 as case 16. Each
                        // model has its own table of value widths. Most tables fall back to float,
                        // but the model 299 table leaves element 0 null for numbers it does not
                        // list. Other names take their number from PrefectCommand.GetNumbeParametr
                        // and are decoded by that number alone.
                        if (NameP2.IndexOf("NPARAM") >= 0)
                        {
                            switch (Model)
                            {
                                // Model 311 table. PrepeaWCurr writes the writable subset with the
                                // same widths, for example parameter 28 (0x1C) as 16 bits and
                                // parameters 21 and 22 as 32 bits.
                                case 311:
                                    switch (ncomm)
                                    {
                                        case 0:
                                        case 10:
                                        case 27:
                                        case 28:
                                            obj[0] = BitConverter.ToUInt16(ArrData, 6);
                                            break;
                                        case 1:
                                        case 21:
                                        case 22:
                                        case 24:
                                            obj[0] = BitConverter.ToUInt32(ArrData, 6);
                                            break;
                                        case 3:
                                        case 4:
                                        case 7:
                                        case 25:
                                        case 26:
                                            obj[0] = BitConverter.ToSingle(ArrData, 6);
                                            break;
                                        case 5:
                                        case 11:
                                        case 23:
                                            obj[0] = ArrData[6];
                                            break;
                                        default:
                                            obj[0] = BitConverter.ToSingle(ArrData, 6);
                                            break;
                                    }
                                    break;
                                // Model 313 table. PrepeaWCurr uses the same widths for writes,
                                // but rounds the floats 3..5 to four decimals before sending them.
                                case 313:
                                    switch (ncomm)
                                    {
                                        case 3:
                                        case 4:
                                        case 5:
                                            obj[0] = BitConverter.ToSingle(ArrData, 6);
                                            break;
                                        case 6:
                                        case 7:
                                        case 10:
                                            obj[0] = BitConverter.ToUInt32(ArrData, 6);
                                            break;
                                        case 8:
                                        case 9:
                                        case 11:
                                        case 17:
                                        case 18:
                                        case 20:
                                        case 21:
                                            obj[0] = ArrData[6];
                                            break;
                                        case 12:
                                        case 13:
                                        case 14:
                                        case 15:
                                        case 16:
                                        case 19:
                                            obj[0] = BitConverter.ToUInt16(ArrData, 6);
                                            break;
                                        default:
                                            obj[0] = BitConverter.ToSingle(ArrData, 6);
                                            break;
                                    }
                                    break;
                                // Table for models 260, 266 and 297. Numbers not listed leave
                                // element 0 null, because the default case here does nothing.
                                case 260:
                                case 266:
                                case 297:
                                    switch (ncomm)
                                    {
                                        case 2:
                                            {
                                                // Parameter 2 is packed decimal. Bytes 6..9 are
                                                // printed as hex pairs, most significant (byte 9)
                                                // first, and the result is read as a decimal number,
                                                // so 78 56 34 12 gives 12345678. obj[0] is
                                                // overwritten on each pass and ends up holding all
                                                // four bytes. A nibble above 9 throws
                                                // FormatException.
                                                string a = "";
                                                for (int i1 = 0; i1 < 4; i1++)
                                                {
                                                    a = ArrData[6 + i1].ToString("X2") + a;
                                                    obj[0] = uint.Parse(a);
                                                }
                                                break;
                                            }
                                        case 3:
                                            // Parameters 3 and 4 pass the float through
                                            // Utils.FloatFractionFix with 2 and 5 as the second
                                            // argument.
                                            obj[0] = Utils.FloatFractionFix(BitConverter.ToSingle(ArrData, 6), 2);
                                            break;
                                        case 4:
                                            obj[0] = Utils.FloatFractionFix(BitConverter.ToSingle(ArrData, 6), 5);
                                            break;
                                        case 5:
                                        case 7:
                                        case 16:
                                        case 19:
                                            obj[0] = BitConverter.ToUInt16(ArrData, 6);
                                            break;
                                        case 1:
                                        case 8:
                                        case 9:
                                        case 14:
                                        case 15:
                                        case 40:
                                        case 41:
                                        case 80:
                                        case 81:
                                        case 82:
                                        case 88:
                                        case 95:
                                            obj[0] = ArrData[6];
                                            break;
                                        case 10:
                                        case 11:
                                        case 21:
                                        case 39:
                                            obj[0] = BitConverter.ToSingle(ArrData, 6);
                                            break;
                                        case 20:
                                            obj[0] = BitConverter.ToInt32(ArrData, 6);
                                            break;
                                        case 36:
                                        case 37:
                                            obj[0] = "0x" + BitConverter.ToUInt32(ArrData, 6).ToString("X8");
                                            break;
                                        case 24:
                                        case 25:
                                        case 26:
                                        case 27:
                                        case 28:
                                        case 29:
                                        case 30:
                                        case 59136:
                                        case 59137:
                                            {
                                                // For these numbers, the name must end in byte<n>,
                                                // and payload byte n is returned. NPARAM18byte3 asks
                                                // for parameter 0x18, that is 24, and returns
                                                // ArrData[9]. A name without byte<n> makes
                                                // ushort.Parse throw.
                                                int index = NameP2.IndexOf("byte");
                                                ushort nbyte = ushort.Parse(NameP2.Substring(index + "byte".Length));
                                                obj[0] = ArrData[6 + nbyte];
                                                break;
                                            }
                                        case 6:
                                            {
                                                // Parameter 6 is a 16-bit word. With BIT<n> in the
                                                // name, only bit n is returned, as 0 or 1; word
                                                // 0x0008 with BIT3 gives 1. Without BIT, the word is
                                                // shown as 16 binary digits in four space-separated
                                                // groups, most significant first, with the leading
                                                // space trimmed.
                                                ushort numar = BitConverter.ToUInt16(ArrData, 6);
                                                int index = NameP2.IndexOf("BIT");
                                                if (index > 0)
                                                {
                                                    string ss = NameP2.Substring(index + "BIT".Length);
                                                    ushort bit = ushort.Parse(ss);
                                                    numar = (ushort)((numar & (ushort)(1 << bit)) >> bit);
                                                    obj[0] = numar;
                                                }
                                                else
                                                {
                                                    string a = "";
                                                    ushort shift = 0;
                                                    for (int i1 = 0; i1 < 4; i1++)
                                                    {
                                                        for (int kj = 0; kj < 4; kj++)
                                                        {
                                                            if ((numar & (1 << shift)) > 0)
                                                            {
                                                                a = "1" + a;
                                                            }
                                                            else
                                                            {
                                                                a = "0" + a;
                                                            }

                                                            shift++;
                                                        }
                                                        a = " " + a;
                                                    }
                                                    obj[0] = a.Trim();
                                                }
                                                break;
                                            }
                                        default:
                                            break;
                                    }
                                    break;
                                // Model 299 table. This inner switch has no default, so an
                                // unlisted number leaves element 0 null while the quality stays
                                // 192.
                                case 299:
                                    switch (ncomm)
                                    {
                                        case 2:
                                            {
                                                // Packed decimal, read the same way as parameter 2
                                                // for models 260, 266 and 297 above.
                                                string a = "";
                                                for (int i1 = 0; i1 < 4; i1++)
                                                {
                                                    a = ArrData[6 + i1].ToString("X2") + a;
                                                    obj[0] = uint.Parse(a);
                                                }
                                                break;
                                            }
                                        case 1:
                                        case 52:

                                            obj[0] = BitConverter.ToUInt16(ArrData, 6);
                                            break;
                                        case 16:
                                        case 33:
                                        case 34:
                                        case 49:
                                        case 50:
                                        case 51:
                                        case 53:
                                        case 81:
                                            obj[0] = BitConverter.ToSingle(ArrData, 6);
                                            break;
                                        case 32:
                                            // Parameter 32 is rounded to three decimals, so the
                                            // value comes back as a double.
                                            float a_ = BitConverter.ToSingle(ArrData, 6);
                                            obj[0] = Math.Round(a_, 3);
                                            break;
                                        case 3:
                                        case 4:
                                        case 5:
                                        case 7:

                                        case 17:
                                        case 18:
                                        case 48:
                                        case 54:
                                        case 64:
                                        case 80:
                                        case 82:
                                        case 83:
                                            obj[0] = ArrData[6];
                                            break;
                                        case 6:
                                        case 96:
                                            {
                                                // Parameters 6 and 96 return a single bit with
                                                // BIT<n>, otherwise the raw 16-bit word.
                                                ushort numar = BitConverter.ToUInt16(ArrData, 6);
                                                int index = NameP2.IndexOf("BIT");
                                                if (index > 0)
                                                {
                                                    string ss = NameP2.Substring(index + "BIT".Length);
                                                    ushort bit = ushort.Parse(ss);
                                                    numar = (ushort)((numar & (ushort)(1 << bit)) >> bit);
                                                    obj[0] = numar;
                                                }
                                                else
                                                {
                                                    obj[0] = numar;
                                                }
                                                break;
                                            }
                                    }
                                    break;
                                // Table for models 271, 279, 280, 289 and 308. Unlisted numbers
                                // are read as floats.
                                case 271:
                                case 279:
                                case 280:
                                case 289:
                                case 308:
                                    switch (ncomm)
                                    {
                                        case 2:
                                            {
                                                string a = "";
                                                for (int i1 = 0; i1 < 4; i1++)
                                                {
                                                    a = ArrData[6 + i1].ToString("X2") + a;
                                                    obj[0] = uint.Parse(a);
                                                }
                                                break;
                                            }
                                        case 6:
                                            {
                                                ushort numar = BitConverter.ToUInt16(ArrData, 6);
                                                int index = NameP2.IndexOf("BIT");
                                                if (index > 0)
                                                {
                                                    string ss = NameP2.Substring(index + "BIT".Length);
                                                    ushort bit = ushort.Parse(ss);
                                                    numar = (ushort)((numar & (ushort)(1 << bit)) >> bit);
                                                    obj[0] = numar;
                                                }
                                                else
                                                {
                                                    // The same binary grouping as for models 260, 266
                                                    // and 297, except that the leading space is kept
                                                    // here.
                                                    string a = "";
                                                    ushort shift = 0;
                                                    for (int i1 = 0; i1 < 4; i1++)
                                                    {
                                                        for (int kj = 0; kj < 4; kj++)
                                                        {
                                                            if ((numar & (1 << shift)) > 0)
                                                            {
                                                                a = "1" + a;
                                                            }
                                                            else
                                                            {
                                                                a = "0" + a;
                                                            }

                                                            shift++;
                                                        }
                                                        a = " " + a;
                                                    }
                                                    obj[0] = a;
                                                }
                                                break;
                                            }
                                        case 7:
                                        case 10:
                                        case 560:
                                        case 580:
                                        case 581:
                                            obj[0] = BitConverter.ToUInt16(ArrData, 6);
                                            break;
                                        case 8:
                                        case 9:
                                        case 11:
                                        case 21:
                                        case 22:
                                        case 95:
                                        case 144:
                                        case 145:
                                        case 146:
                                        case 154:
                                        case 208:
                                        case 210:
                                        case 548:
                                        case 549:
                                        case 550:
                                            obj[0] = ArrData[6];
                                            break;
                                        case 12:
                                        case 13:
                                        case 27:
                                        case 156:
                                        case 157:
                                            obj[0] = BitConverter.ToUInt32(ArrData, 6);
                                            break;
                                        case 14:
                                        case 15:
                                            // Parameters 14 and 15 are shown as 0x followed by
                                            // eight uppercase hex digits. Parameters 26 and 209
                                            // below get four digits.
                                            obj[0] = "0x" + BitConverter.ToUInt32(ArrData, 6).ToString("X8");
                                            break;
                                        case 16:
                                        case 17:
                                        case 18:
                                        case 19:
                                        case 20:
                                        case 23:
                                        case 24:
                                        case 25:
                                        case 92:
                                            // Signed bytes, so 0xFF reads as -1. PrepeaWCurr
                                            // writes these numbers back through sbyte.Parse.
                                            obj[0] = (sbyte)ArrData[6];
                                            break;
                                        case 26:
                                        case 209:
                                            obj[0] = "0x" + BitConverter.ToUInt16(ArrData, 6).ToString("X4");
                                            break;
                                        case 28:
                                        case 155:
                                        case 510:
                                        case 59136:
                                            // 64-bit unsigned values, which fill payload bytes
                                            // 6..13.
                                            obj[0] = BitConverter.ToUInt64(ArrData, 6);
                                            break;
                                        default:
                                            obj[0] = BitConverter.ToSingle(ArrData, 6);
                                            break;
                                    }
                                    break;
                                // Table for models 227 and 295. Unlisted numbers are read as
                                // floats.
                                case 227:
                                case 295:
                                    switch (ncomm)
                                    {
                                        case 1:
                                        case 8:
                                        case 9:
                                        case 13:
                                        case 21:
                                        case 40:
                                        case 80:
                                        case 82:
                                        case 88:
                                            obj[0] = ArrData[6];
                                            break;

                                        case 2:
                                            {
                                                string a = "";
                                                for (int i1 = 0; i1 < 4; i1++)
                                                {
                                                    a = ArrData[6 + i1].ToString("X2") + a;
                                                    obj[0] = uint.Parse(a);
                                                }
                                                break;
                                            }

                                        case 5:
                                        case 6:
                                        case 7:
                                        case 16:
                                            obj[0] = BitConverter.ToUInt16(ArrData, 6);
                                            break;

                                        default:
                                            obj[0] = BitConverter.ToSingle(ArrData, 6);
                                            break;
                                    }
                                    break;
                                // Table for model 252. PrepeaWCurr uses the same widths: 32 bits
                                // for 21, 22 and 24, and 16 bits for 10, 11 and 23.
                                case 252:
                                    switch (ncomm)
                                    {
                                        case 21:
                                        case 22:
                                        case 24:
                                            obj[0] = BitConverter.ToUInt32(ArrData, 6);
                                            break;
                                        case 10:
                                        case 11:
                                        case 23:
                                            obj[0] = BitConverter.ToUInt16(ArrData, 6);
                                            break;
                                        default:
                                            obj[0] = BitConverter.ToSingle(ArrData, 6);
                                            break;
                                    }
                                    break;
                                default:
                                    // Table for every model not listed above.
                                    switch (ncomm)
                                    {
                                        case 0x01:
                                        case 0x08:
                                        case 0x09:
                                        case 0x11:
                                        case 0x12:
                                            obj[0] = BitConverter.ToUInt32(ArrData, 6);
                                            break;
                                        case 0x02:
                                            // Models 192, 264 and 98 store parameter 2 as packed
                                            // decimal, read as for the other tables. All other
                                            // models store it as a plain 32-bit integer.
                                            if (Model == 192 || Model == 264 || Model == 98)
                                            {
                                                string a = "";
                                                for (int i1 = 0; i1 < 4; i1++)
                                                {
                                                    a = ArrData[6 + i1].ToString("X2") + a;
                                                    obj[0] = uint.Parse(a);
                                                }
                                            }
                                            else
                                                obj[0] = BitConverter.ToUInt32(ArrData, 6);

                                            break;
                                        case 0x05:
                                        case 0x06:
                                        case 0x07:
                                        case 0x0B:
                                        case 16:
                                        case 25:
                                        case 0x1c:
                                            {
                                                // For 0x1c, a word 0b11 read without BIT gives 1.
                                                // With BIT0 it gives 1 + 1 = 2, and with BIT1 it
                                                // gives 1.
                                                ushort numar = BitConverter.ToUInt16(ArrData, 6);
                                                int index = NameP2.IndexOf("BIT");
                                                if (ncomm == 0x1c && index == -1)
                                                {
                                                    // Так как в корешке настроек не предусмотрена битовая настройка опроса,
                                                    // то пришлось от опроса 30-го и 31-го слота сделать битовый сдвиг
                                                    numar >>= 1;
                                                }
                                                if (index > 0)
                                                {
                                                    string ss = NameP2.Substring(index + "BIT".Length);
                                                    ushort bit = ushort.Parse(ss);
                                                    numar = (ushort)((numar & (ushort)(1 << bit)) >> bit);
                                                    if (ncomm == 0x1c && bit == 0)
                                                        ++numar; // При опросе 30-го слота на Пульсаре битовая настройка должна быть равна 1
                                                }
                                                obj[0] = numar;
                                                // Parameter 0x06 is returned as eight binary digits
                                                // of the low byte, most significant first, so 5
                                                // gives 00000101. With BIT<n>, the 0/1 result is
                                                // rendered the same way.
                                                if (ncomm == 0x06)
                                                {
                                                    byte mask = 0x01;
                                                    string a = "";
                                                    for (int j = 0; j < 8; j++)
                                                        a = (((numar & (mask << j)) >> j)).ToString() + a;

                                                    obj[0] = a;
                                                }

                                                break;
                                            }
                                        case 0x16:
                                            // Models 192 and 264 show parameter 0x16 as eight
                                            // comma-separated decimal bytes; other models read it
                                            // as a float.
                                            if (Model == 192 || Model == 264)
                                                obj[0] = ArrData[6] + ", " + ArrData[7] + ", " + ArrData[8] + ", " + ArrData[9] + ", " + ArrData[10] + ", " + ArrData[11] + ", " + ArrData[12] + ", " + ArrData[13];
                                            else
                                                obj[0] = BitConverter.ToSingle(ArrData, 6);

                                            break;
                                        case 21:
                                        case 24:
                                        case 256:
                                            obj[0] = BitConverter.ToUInt32(ArrData, 6);
                                            break;
                                        case 10:
                                            obj[0] = BitConverter.ToUInt16(ArrData, 6);
                                            break;
                                        default:
                                            obj[0] = BitConverter.ToSingle(ArrData, 6);
                                            break;
                                    }
                                    break;
                            }
                        }
                        else
                        {
                            // For names that are not NPARAM, the number comes from the name
                            // through PrefectCommand.GetNumbeParametr, not from the request bytes.
                            ncomm = PrefectCommand.GetNumbeParametr(NameP2);
                            switch (ncomm)
                            {
                                case 0x03:
                                case 0x04:
                                case 0x21:
                                case 0x22:
                                case 0x23:
                                case 0x24:
                                case 0x25:
                                    obj[0] = BitConverter.ToSingle(ArrData, 6);
                                    break;
                                case 0x06://Номер ошибки
                                {
                                    string strError = "";
                                    // A byte 6 of zero becomes the text OK; any other value
                                    // becomes Ошибка followed by the number.
                                    if (ArrData[6] == 0)
                                        strError = "OK";
                                    else
                                        strError = "Ошибка " + ArrData[6].ToString();
                                    obj[0] = strError;
                                    break;
                                }
                                case 0x01:
                                case 0x02:
                                case 0x05:
                                case 0x99:
                                    obj[0] = ArrData[6];
                                    break;
                                case 0xA://Дата
                                    // Device date. If it lies at least one day ahead of the local
                                    // clock, quality 20000 is placed in element 1. A name with an
                                    // underscore after its first character returns the DateTime
                                    // itself. Other names return a text that adds byte 12 as a
                                    // percentage and uses byte 13 twice: divided by 100 with a dot
                                    // as decimal separator, and as a signed byte.
                                    DateTime dt = new DateTime(2000 + ArrData[6], ArrData[7], ArrData[8], ArrData[9], ArrData[10], ArrData[11]);
                                    if (dt > DateTime.Now)
                                        if (dt.Subtract(DateTime.Now).TotalDays >= 1)
                                            obj[1] = 20000;
                                    
                                    if (NameP2.IndexOf('_') > 0)
                                    {
                                        obj[0] = dt;
                                    }
                                    else
                                    {
                                        obj[0] = string.Format("{0}, bat {1}%, {2}V, RSSI={3}dBm", dt, ArrData[12], Math.Round(ArrData[13] / 100.0, 2).ToString().Replace(',', '.'), (sbyte)ArrData[13]);
                                    }
                                    break;
                                case 0x07:
                                    {
                                        // Code 0x07: eight bytes rendered as 16 uppercase hex
                                        // digits, two per byte, in payload order.
                                        string adr = "";
                                        for (int i1 = 0; i1 < 8; i1++)
                                        {
                                            string epmtAdr = ArrData[6 + i1].ToString("X");
                                            if (epmtAdr.Length == 1)
                                            {
                                                epmtAdr = "0" + epmtAdr;
                                            }

                                            adr = adr + epmtAdr;
                                        }

                                        obj[0] = adr;
                                        break;
                                    }
                                case 0x55:
                                    UInt16 status = BitConverter.ToUInt16(ArrData, 6);
                                    obj[0] = status;
                                    break;
                                case 0x56://IP адрес сервера в формате DWORD (UINT32)
                                    // The 32-bit value is turned back into bytes and reversed. On
                                    // a little-endian host, payload bytes a b c d give the dotted
                                    // text d.c.b.a. The array is replaced by a one-element array,
                                    // so GetCurrPar falls back to quality 192.
                                    UInt32 ip = BitConverter.ToUInt32(ArrData, 6);
                                    byte[] ips = BitConverter.GetBytes(ip);
                                    List<byte> ipsList = new List<byte>(ips);
                                    ipsList.Reverse();/// byte order reverse
                                    System.Net.IPAddress ips2 = new System.Net.IPAddress(ipsList.ToArray());
                                    obj = new object[1];
                                    obj[0] = ips2.ToString();
                                    break;
                                case 0x13:
                                    obj[0] = ArrData[6];
                                    break;
                                case 0x12:
                                    // A 64-bit count of seconds. Multiplying by 10,000,000
                                    // converts it to TimeSpan ticks, so 3600 gives one hour.
                                    ulong time = BitConverter.ToUInt64(ArrData, 6);
                                    System.TimeSpan ts = new System.TimeSpan(((long)time) * 10000000);
                                    obj[0] = ts;
                                    break;
                                case 0x15:
                                case 0x16:
                                case 0x17:
                                case 0x18:
                                case 0x19:
                                case 0x1a:
                                case 0x1b:
                                    uint _data = BitConverter.ToUInt32(ArrData, 6);
                                    obj[0] = _data;
                                    break;
                                case 0x20:
                                    // Status block. NSB returns the whole 64-bit word, and the
                                    // other status names pick single bits out of the payload
                                    // bytes. A status name that matches none of the four prefixes
                                    // leaves element 0 null.
                                    if (NameP2 == "NSB")
                                    {
                                        ulong status_ = BitConverter.ToUInt64(ArrData, 6);
                                        obj[0] = status_;
                                    }
                                    else if (NameP2.IndexOf("SENON") == 0)
                                    {
                                        // SENON<n> packs two channels per byte. It reads byte 6 +
                                        // (n + 1) / 2 - 1, bit 0 for odd n and bit 1 for even n.
                                        // So n = 3 reads bit 0 of byte 7, and n = 4 reads bit 1 of
                                        // byte 7.
                                        int n_ = int.Parse(NameP2.Substring("SENON".Length, NameP2.Length - "SENON".Length));

                                        int m_ = Math.DivRem(n_ + 1, 2, out int x_);
                                        x_++;
                                        obj[0] = (byte)((ArrData[6 + (m_ - 1)] & ((byte)(x_))) >> (x_ - 1));
                                    }
                                    else if (NameP2.IndexOf("PRESON") == 0)
                                    {
                                        // PRESON<n> reads the same byte as SENON<n>, but bit 2 for
                                        // odd n and bit 3 for even n. PRESON1 reads bit 2 of byte
                                        // 6.
                                        int  n_ = int.Parse(NameP2.Substring("PRESON".Length, NameP2.Length - "PRESON".Length));

                                        int m_ = Math.DivRem(n_ + 1, 2, out int x_);
                                        x_++;
                                        obj[0] = (byte)((ArrData[6 + (m_ - 1)] & ((byte)(x_ << 2))) >> (2 + x_ - 1));
                                    }
                                    else if (NameP2.IndexOf("RAZNMINON") == 0)//0x10//Разница больше для минимального расхода в канале номер N
                                    {
                                        int n_ = int.Parse(NameP2.Substring("RAZNMINON".Length, NameP2.Length - "RAZNMINON".Length));

                                        // RAZNMINON<n> uses one byte per channel, byte 6 + n - 1,
                                        // and reads its bit 4. RAZNMAXON<n> below reads bit 5 of
                                        // the same byte.
                                        obj[0] = (byte)((ArrData[6 + (n_ - 1)] & (0x10)) >> 4);
                                    }
                                    else if (NameP2.IndexOf("RAZNMAXON") == 0)//0x20//Разница больше для максимального расхода в канале номер N
                                    {
                                        int n_ = int.Parse(NameP2.Substring("RAZNMAXON".Length, NameP2.Length - "RAZNMAXON".Length));

                                        obj[0] = (byte)((ArrData[6 + (n_ - 1)] & (0x20)) >> 5);
                                    }
                                    break;
                            }
                        }

                        break;
                    }

                case 0xB:
                    // Code 0xB, write acknowledgement: a 16-bit result of 0 gives 192 and anything
                    // else 4. NewCurrPar takes element 0 as the quality of the write.
                    ushort iResult = BitConverter.ToUInt16(ArrData, 6);
                    if (iResult == 0)
                    {
                        obj[0] = 192;
                    }
                    else
                    {
                        obj[0] = 4;
                    }

                    break;
                case 0xC:
                case 0xD:
                    // Codes 0xC and 0xD: a 16-bit record count at offset 6, then 8-byte records
                    // from offset 8, each holding six date bytes and a 16-bit code. Each record
                    // becomes the text "0x<code> : ". A record with an impossible date, or one
                    // running past the frame, becomes a null value with quality 4 stamped with the
                    // current time.
                    ushort reccount = BitConverter.ToUInt16(ArrData, 6);
                    ArrayList arr1 = new ArrayList();
                    for (int i1 = 0; i1 < reccount; i1++)
                    {
                        int ichas = i1 * 8;
                        try
                        {
                            DateTime dtRec = new DateTime(2000 + ArrData[8 + ichas], ArrData[8 + ichas + 1], ArrData[8 + ichas + 2], ArrData[8 + ichas + 3], ArrData[8 + ichas + 4], ArrData[8 + ichas + 5]);
                            ushort valade = BitConverter.ToUInt16(ArrData, 14 + ichas);
                            string r = "";
                            string valadrs = "0x" + Convert.ToString(valade, 16) + " : " + r;
                            DeviceWork.ParametrValue pv = new DeviceWork.ParametrValue();
                            pv.Time = dtRec;
                            pv.Value = valadrs;
                            pv.Qualit = 192;
                            arr1.Add(pv);
                        }
                        catch
                        {
                            arr1.Add(new DeviceWork.ParametrValue() { Time = DateTime.Now, Value = null, Qualit = 4 });
                        }
                    }

                    obj[0] = arr1;
                    break;
                default:
                    //Ошибка
                    obj[1] = 4;
                    obj[0] = 4;
                    break;
            }

            return obj;
        }

        /// <summary>
        /// CRC-16 with initial value 0xFFFF and reflected polynomial 0xA001, the same CRC Modbus
        /// uses, returned low byte first. Arr must hold at least one byte, because the do-while
        /// reads Arr[0] before it tests the length.
        /// </summary>
        protected byte[] CRC(byte[] Arr)
        {
            byte[] CRCArr;
            UInt16 CRC;
            byte ch;

            CRCArr = new byte[2];
            CRC = 0xFFFF;

            int i = 0;
            do
            {

                int j = 0;
                ch = Arr[i];
                CRC ^= ch;
                do
                {
                    bool bitCheck = ((CRC & 1) == 1);
                    // Shifts right by one bit. When the bit shifted out was 1, the CRC is XORed
                    // with the polynomial.
                    CRC = (UInt16)(CRC / 2);
                    if (bitCheck)
                    {
                        CRC = (UInt16)(CRC ^ 0xA001);
                    }

                    j++;
                } while (j < 8);

                i++;
            } while (i < Arr.Length);

            CRCArr[0] = (byte)(CRC);
            CRCArr[1] = (byte)(CRC >> 8);

            return CRCArr;
        }

        /// <summary>
        /// Turns an address string into four bytes. The string is trimmed, left-padded with zeros
        /// to eight hex digits and read in pairs, so "12345" becomes 00 01 23 45. Only the first
        /// eight characters count, and a pair that is not hex becomes 0.
        /// </summary>
        protected byte[] GetAdr(string NamePar)
        {
            byte[] retArr = new byte[4];
            string str = "";

            NamePar = NamePar.Trim();

            while (NamePar.Length < 8)
            {
                NamePar = "0" + NamePar;
            }

            for (int i = 0; i < 4; i++)
            {
                str = NamePar.Substring(2 * i, 2);
                try
                {

                    retArr[i] = Convert.ToByte(str, 16);

                }
                catch
                {
                    retArr[i] = 0;
                }
            }

            return retArr;
        }

        /// <summary>
        /// Builds the frame: 4 address bytes, the body from offset 4, then two random bytes and the
        /// CRC. Body byte 1 (frame byte 5) is overwritten with the total frame length including the
        /// CRC, so every body leaves that byte free. For a 4-byte body, arr1 has 10 bytes, byte 5
        /// becomes 12, and the frame is 12 bytes long. With an empty body, the random pair
        /// overwrites the length byte.
        /// </summary>
        protected byte[] GetStreamData(string Adress, byte[] DataComm)
        {
            byte[] arr1 = new byte[4 + DataComm.Length + 2];

            byte[] arr0 = GetAdr(Adress);

            Array.Copy(arr0, 0, arr1, 0, arr0.Length);
            Array.Copy(DataComm, 0, arr1, 4, DataComm.Length);
            arr1[5] = (byte)(arr1.Length + 2);

            // FindE checks that the reply carries this same pair. Random.Next(0, 65535) never
            // yields 65535.
            ushort randI = (ushort)rn.Next(0, 65535);
            byte[] rnd = BitConverter.GetBytes(randI);
            Array.Copy(rnd, 0, arr1, arr1.Length - 2, 2);

            byte[] check1 = CRC(arr1);

            byte[] ret = new byte[arr1.Length + check1.Length];
            Array.Copy(arr1, 0, ret, 0, arr1.Length);
            Array.Copy(check1, 0, ret, arr1.Length, check1.Length);
            return ret;
        }

        #endregion

        #region Подготовка строк для запроса

        /// <summary>
        /// Builds one read body for several channels that share a command. Byte 0 is the command
        /// from PrefectCommand for K, V or RN, byte 1 is left for GetStreamData, and bytes 2..5
        /// hold the channel mask. The kind is decided by param[0] alone, so every name in the array
        /// must share its prefix. Status names are sent as the single NSB read, and unknown
        /// prefixes give an empty body.
        /// </summary>
        private byte[] PrepeaRCurr(string[] param)
        {
            int j = 0;
            bool bret = false;
            // Any status name is served by one NSB read. GetCurrPars then decodes each status name
            // from that reply.
            j = param[0].IndexOf("SENON");
            if (j == 0) 
                bret = true;
            j = param[0].IndexOf("PRESON");
            if (j == 0) 
                bret = true;
            j = param[0].IndexOf("RAZNMINON");
            if (j == 0) 
                bret = true;
            j = param[0].IndexOf("RAZNMAXON");
            if (j == 0) 
                bret = true;
            if (bret)
                return PrepeaRCurr("NSB");

            j = param[0].IndexOf("K");
            if (j == 0)
            {
                byte[] channel = GetChackChannel(param);
                byte[] retArr = new byte[6];
                retArr[0] = PrefectCommand.GetRCurrentComm("K", Model);
                Array.Copy(channel, 0, retArr, 2, channel.Length);
                return retArr;
            }
            else
            {
                j = param[0].IndexOf("V");
                if (j == 0)
                {
                    byte[] channel = GetChackChannel(param);
                    byte[] retArr = new byte[6];
                    retArr[0] = PrefectCommand.GetRCurrentComm("V", Model);
                    Array.Copy(channel, 0, retArr, 2, channel.Length);
                    return retArr;
                }
                else
                {
                    j = param[0].IndexOf("RN");
                    if (j == 0)
                    {
                        // RN names are rewritten as K names, because GetChackChannel drops exactly
                        // one leading character and would otherwise try to parse N3. RN3 becomes
                        // K3 and sets bit 2.
                        string[] param1 = new string[param.Length];
                        for (int i = 0; i < param1.Length; i++)
                        {
                            string s = param[i].Substring(2, param[i].Length - 2);
                            param1[i] = "K" + s;
                        }
                        byte[] channel = GetChackChannel(param1);
                        byte[] retArr = new byte[6];
                        retArr[0] = PrefectCommand.GetRCurrentComm("RN", Model);
                        Array.Copy(channel, 0, retArr, 2, channel.Length);
                        return retArr;
                    }
                    else
                    {
                        byte[] retArr = new byte[0];
                        return retArr;
                    }
                }
            }
        }

        /// <summary>
        /// Builds the read body for one name. The tests are prefix tests applied in a fixed order,
        /// so a longer name must be tested before a shorter one with the same start. For example,
        /// SH, SABOT and the status names come before S, LN before L, and M applies only to names
        /// under four characters. Bodies are 2 bytes (command only), 4 bytes (command and a 16-bit
        /// parameter number at 2..3) or 6 bytes (command and channel mask). Unmatched names return
        /// null.
        /// </summary>
        private byte[] PrepeaRCurr(string param)
        {
            int j = 0;
            j = param.IndexOf("M");
            // M and M<n> up to two digits: a 6-byte body with channel byte 1 set. Longer names
            // starting with M fall through to the later tests.
            if (j == 0 && param.Length < 4)
            {
                byte[] retArr = new byte[6];
                retArr[0] = PrefectCommand.GetRCurrentComm("M", Model);
                retArr[2] = 1;
                return retArr;
            }
            else if (param == "MODEM")
            {
                byte[] retArr = new byte[2];
                retArr[0] = PrefectCommand.GetRCurrentComm("MODEM", Model);
                return retArr;
            }
            else if (param.IndexOf("NPARAM") >= 0)
            {
                // NPARAM<hex>, optionally followed by BIT<n> or byte<n>. The text between NPARAM
                // and BIT, byte or the end is a hex parameter number. NPARAM1CBIT0 asks for
                // parameter 0x1C = 28, and NPARAM18byte3 for 0x18 = 24. A number that is not hex
                // makes Convert.ToUInt16 throw out of this method.
                int ii = param.IndexOf("BIT");
                if (ii == -1)
                {
                    ii = param.IndexOf("byte");
                    if (ii == -1)
                    {
                        ii = param.Length;
                    }
                }

                string ss = param.Substring("NPARAM".Length, param.Length - "NPARAM".Length - (param.Length - ii));
                UInt16 numpar = Convert.ToUInt16(ss.Trim(), 16);

                byte[] retArr = new byte[4];
                retArr[0] = COMMAND_CODE_READ_PARAM;
                // Model 264 uses command 0x2A and adds 512 to the parameter number. NPARAM02
                // becomes 514, sent as 02 02.
                if (Model == 264)
                {
                    retArr[0] = (byte)(0x20 + retArr[0]);
                    numpar += 512;
                }

                byte[] param_ar = BitConverter.GetBytes(numpar);
                Array.Copy(param_ar, 0, retArr, 2, 2);
                return retArr;
            }

            // Network and modem names share one body shape. Both the command and the parameter
            // number come from PrefectCommand for the full name.
            int j1 = param.IndexOf("IPUDP");
            int j2 = param.IndexOf("PORTUDP");
            int j4 = param.IndexOf("APNGPRS");
            int j5 = param.IndexOf("LOGINGPRS");
            int j6 = param.IndexOf("PASSWORDGPRS");
            int j7 = param.IndexOf("PINGPRS");

            j = param.IndexOf("SH");
            if (j == 0 || j1 == 0 || j2 == 0 || j4 == 0 || j5 == 0 || j6 == 0 || j7 == 0)
            {
                byte[] retArr = new byte[4];
                retArr[0] = PrefectCommand.GetRCurrentComm(param, Model);
                ushort ncom = PrefectCommand.GetNumbeParametr(param);
                byte[] coman = BitConverter.GetBytes(ncom);
                Array.Copy(coman, 0, retArr, 2, 2);
                return retArr;
            }
            j = param.IndexOf("NSB");
            if (j == 0)
            {
                byte[] retArr = new byte[4];
                retArr[0] = PrefectCommand.GetRCurrentComm(param, Model);
                ushort ncom = PrefectCommand.GetNumbeParametr(param);
                byte[] coman = BitConverter.GetBytes(ncom);
                Array.Copy(coman, 0, retArr, 2, 2);
                return retArr;
            }

            bool bret = false;
            j = param.IndexOf("SENON");
            if (j == 0) 
                bret = true;
            j = param.IndexOf("PRESON");
            if (j == 0) 
                bret = true;
            j = param.IndexOf("RAZNMINON");
            if (j == 0) 
                bret = true;
            j = param.IndexOf("RAZNMAXON");
            if (j == 0) 
                bret = true;
            if (bret)
                return PrepeaRCurr("NSB");

            // K<n>: a one-channel mask. A number outside the byte range makes GetChackChannel
            // throw, and the catch returns an empty body.
            j = param.IndexOf("K");
            if (j == 0)
            {
                try
                {
                    byte[] channel = GetChackChannel(param);
                    byte[] retArr = new byte[6];
                    retArr[0] = PrefectCommand.GetRCurrentComm("K", Model);
                    Array.Copy(channel, 0, retArr, 2, channel.Length);
                    return retArr;
                }
                catch
                {
                    return new byte[0];
                }
            }
            else
            {
                // D and SABOT are command-only bodies of two bytes.
                j = param.IndexOf("D");
                if (j == 0)
                {
                    byte[] retArr = new byte[2];
                    retArr[0] = PrefectCommand.GetRCurrentComm("D", Model);
                    return retArr;
                }
                else
                {
                    j = param.IndexOf("SABOT");
                    if (j == 0)
                    {
                        byte[] retArr = new byte[2];
                        retArr[0] = PrefectCommand.GetRCurrentComm("SABOT", Model);
                        return retArr;
                    }
                    else
                    {
                        // S: a 6-byte body with channel byte 1 set, like M. GetCurrPar answers S
                        // itself for models 98, 132, 166 and 103, before this point is reached.
                        j = param.IndexOf("S");
                        if (j == 0)
                        {
                            byte[] retArr = new byte[6];
                            retArr[0] = PrefectCommand.GetRCurrentComm("S", Model);
                            retArr[2] = 1;
                            return retArr;
                        }
                        else
                        {
                            j = param.IndexOf("ER");
                            if (j == 0)
                            {
                                byte[] retArr = new byte[2];
                                retArr[0] = PrefectCommand.GetRCurrentComm("ER", Model);
                                return retArr;
                            }
                            else
                            {
                                j = param.IndexOf("V");
                                if (j == 0)
                                {
                                    // V<n> is rewritten as K<n> before the mask is built, so V4
                                    // sets bit 3.
                                    string s = param.Substring(1, param.Length - 1);
                                    s = "K" + s;
                                    byte[] channel = GetChackChannel(s);
                                    byte[] retArr = new byte[6];
                                    retArr[0] = PrefectCommand.GetRCurrentComm("V", Model);
                                    Array.Copy(channel, 0, retArr, 2, channel.Length);
                                    return retArr;
                                }
                                else
                                {
                                    j = param.IndexOf("RN");
                                    if (j == 0)
                                    {
                                        string s = param.Substring(2, param.Length - 2);
                                        s = "K" + s;
                                        byte[] channel = GetChackChannel(s);
                                        byte[] retArr = new byte[6];
                                        retArr[0] = PrefectCommand.GetRCurrentComm("RN", Model);
                                        Array.Copy(channel, 0, retArr, 2, channel.Length);
                                        return retArr;
                                    }
                                    else
                                    {
                                        // FD, FP and QE1..QE7 take their command and parameter
                                        // number from PrefectCommand under their short name, not
                                        // the full name.
                                        j = param.IndexOf("FD");
                                        if (j == 0)
                                        {
                                            byte[] retArr = new byte[4];
                                            retArr[0] = PrefectCommand.GetRCurrentComm("FD", Model);
                                            ushort ncom = PrefectCommand.GetNumbeParametr("FD");
                                            byte[] coman = BitConverter.GetBytes(ncom);
                                            Array.Copy(coman, 0, retArr, 2, 2);
                                            return retArr;
                                        }
                                        else
                                        {
                                            j = param.IndexOf("FP");
                                            if (j == 0)
                                            {
                                                byte[] retArr = new byte[4];
                                                retArr[0] = PrefectCommand.GetRCurrentComm("FP", Model);
                                                ushort ncom = PrefectCommand.GetNumbeParametr("FP");
                                                byte[] coman = BitConverter.GetBytes(ncom);
                                                Array.Copy(coman, 0, retArr, 2, 2);
                                                return retArr;
                                            }
                                            else
                                            {
                                                j = param.IndexOf("QE1");
                                                if (j == 0)
                                                {
                                                    byte[] retArr = new byte[4];
                                                    retArr[0] = PrefectCommand.GetRCurrentComm("QE1", Model);
                                                    ushort ncom = PrefectCommand.GetNumbeParametr("QE1");
                                                    byte[] coman = BitConverter.GetBytes(ncom);
                                                    Array.Copy(coman, 0, retArr, 2, 2);
                                                    return retArr;
                                                }
                                                else
                                                {
                                                    j = param.IndexOf("QE2");
                                                    if (j == 0)
                                                    {
                                                        byte[] retArr = new byte[4];
                                                        retArr[0] = PrefectCommand.GetRCurrentComm("QE2", Model);
                                                        ushort ncom = PrefectCommand.GetNumbeParametr("QE2");
                                                        byte[] coman = BitConverter.GetBytes(ncom);
                                                        Array.Copy(coman, 0, retArr, 2, 2);
                                                        return retArr;
                                                    }
                                                    else
                                                    {
                                                        j = param.IndexOf("QE3");
                                                        if (j == 0)
                                                        {
                                                            byte[] retArr = new byte[4];
                                                            retArr[0] = PrefectCommand.GetRCurrentComm("QE3", Model);
                                                            ushort ncom = PrefectCommand.GetNumbeParametr("QE3");
                                                            byte[] coman = BitConverter.GetBytes(ncom);
                                                            Array.Copy(coman, 0, retArr, 2, 2);
                                                            return retArr;
                                                        }
                                                        else
                                                        {
                                                            j = param.IndexOf("QE4");
                                                            if (j == 0)
                                                            {
                                                                byte[] retArr = new byte[4];
                                                                retArr[0] = PrefectCommand.GetRCurrentComm("QE4", Model);
                                                                ushort ncom = PrefectCommand.GetNumbeParametr("QE4");
                                                                byte[] coman = BitConverter.GetBytes(ncom);
                                                                Array.Copy(coman, 0, retArr, 2, 2);
                                                                return retArr;
                                                            }
                                                            else
                                                            {
                                                                j = param.IndexOf("QE5");
                                                                if (j == 0)
                                                                {
                                                                    byte[] retArr = new byte[4];
                                                                    retArr[0] = PrefectCommand.GetRCurrentComm("QE5", Model);
                                                                    ushort ncom = PrefectCommand.GetNumbeParametr("QE5");
                                                                    byte[] coman = BitConverter.GetBytes(ncom);
                                                                    Array.Copy(coman, 0, retArr, 2, 2);
                                                                    return retArr;
                                                                }
                                                                else
                                                                {
                                                                    j = param.IndexOf("QE6");
                                                                    if (j == 0)
                                                                    {
                                                                        byte[] retArr = new byte[4];
                                                                        retArr[0] = PrefectCommand.GetRCurrentComm("QE6", Model);
                                                                        ushort ncom = PrefectCommand.GetNumbeParametr("QE6");
                                                                        byte[] coman = BitConverter.GetBytes(ncom);
                                                                        Array.Copy(coman, 0, retArr, 2, 2);
                                                                        return retArr;
                                                                    }
                                                                    else
                                                                    {
                                                                        j = param.IndexOf("QE7");
                                                                        if (j == 0)
                                                                        {
                                                                            byte[] retArr = new byte[4];
                                                                            retArr[0] = PrefectCommand.GetRCurrentComm("QE7", Model);
                                                                            ushort ncom = PrefectCommand.GetNumbeParametr("QE7");
                                                                            byte[] coman = BitConverter.GetBytes(ncom);
                                                                            Array.Copy(coman, 0, retArr, 2, 2);
                                                                            return retArr;
                                                                        }
                                                                        else
                                                                        {
                                                                            // Mod names: when the name ends in a number n, the
                                                                            // parameter number is derived from it. Models 171
                                                                            // and 99 use n + 9 for n up to 8 and (n - 8) + 47
                                                                            // above that; other models use n + 79. Mod_3 gives
                                                                            // 12 on model 171 and 82 elsewhere, and Mod_10 gives
                                                                            // 49 on model 171. Without a trailing number,
                                                                            // PrefectCommand supplies the parameter number.
                                                                            j = param.IndexOf("Mod");
                                                                            if (j == 0)
                                                                            {

                                                                                byte[] retArr = new byte[4];
                                                                                retArr[0] = PrefectCommand.GetRCurrentComm(param, Model);
                                                                                int modIndex = FindParamIndex(param);

                                                                                ushort ncom;
                                                                                if (modIndex < 0)
                                                                                    ncom = PrefectCommand.GetNumbeParametr(param);
                                                                                else if (Model == 171 || Model == 99)
                                                                                {
                                                                                    if (modIndex <= 8)
                                                                                        ncom = (ushort)(modIndex + 9);
                                                                                    else
                                                                                        ncom = (ushort)((modIndex - 8) + 47);
                                                                                }
                                                                                else
                                                                                    ncom = (ushort)(modIndex + 79);

                                                                                byte[] coman = BitConverter.GetBytes(ncom);
                                                                                Array.Copy(coman, 0, retArr, 2, 2);
                                                                                return retArr;
                                                                            }
                                                                            else
                                                                            {
                                                                                // Rep, NoPit and TelN use the full name for both
                                                                                // lookups, unlike FD or QE.
                                                                                j = param.IndexOf("Rep");
                                                                                if (j == 0)
                                                                                {
                                                                                    byte[] retArr = new byte[4];
                                                                                    retArr[0] = PrefectCommand.GetRCurrentComm(param, Model);
                                                                                    ushort ncom = PrefectCommand.GetNumbeParametr(param);
                                                                                    byte[] coman = BitConverter.GetBytes(ncom);
                                                                                    Array.Copy(coman, 0, retArr, 2, 2);
                                                                                    return retArr;
                                                                                }
                                                                                else
                                                                                {
                                                                                    j = param.IndexOf("NoPit");
                                                                                    if (j == 0)
                                                                                    {
                                                                                        byte[] retArr = new byte[4];
                                                                                        retArr[0] = PrefectCommand.GetRCurrentComm(param, Model);
                                                                                        ushort ncom = PrefectCommand.GetNumbeParametr(param);
                                                                                        byte[] coman = BitConverter.GetBytes(ncom);
                                                                                        Array.Copy(coman, 0, retArr, 2, 2);
                                                                                        return retArr;
                                                                                    }
                                                                                    else
                                                                                    {
                                                                                        j = param.IndexOf("TelN");
                                                                                        if (j == 0)
                                                                                        {
                                                                                            byte[] retArr = new byte[4];
                                                                                            retArr[0] = PrefectCommand.GetRCurrentComm(param, Model);
                                                                                            ushort ncom = PrefectCommand.GetNumbeParametr(param);
                                                                                            byte[] coman = BitConverter.GetBytes(ncom);
                                                                                            Array.Copy(coman, 0, retArr, 2, 2);
                                                                                            return retArr;
                                                                                        }
                                                                                        else
                                                                                        {
                                                                                            // B, LN, L and P follow. LN is tested before L,
                                                                                            // because a test for L would also match LN.
                                                                                            j = param.IndexOf("B");
                                                                                            if (j == 0)
                                                                                            {
                                                                                                byte[] retArr = new byte[4];
                                                                                                retArr[0] = PrefectCommand.GetRCurrentComm("B", Model);
                                                                                                ushort ncom = PrefectCommand.GetNumbeParametr("B");
                                                                                                byte[] coman = BitConverter.GetBytes(ncom);
                                                                                                Array.Copy(coman, 0, retArr, 2, 2);
                                                                                                return retArr;
                                                                                            }
                                                                                            else
                                                                                            {
                                                                                                j = param.IndexOf("LN");
                                                                                                if (j == 0)
                                                                                                {
                                                                                                    byte[] retArr = new byte[4];
                                                                                                    retArr[0] = PrefectCommand.GetRCurrentComm("LN", Model);
                                                                                                    ushort ncom = PrefectCommand.GetNumbeParametr("LN");
                                                                                                    byte[] coman = BitConverter.GetBytes(ncom);
                                                                                                    Array.Copy(coman, 0, retArr, 2, 2);
                                                                                                    return retArr;
                                                                                                }
                                                                                                else
                                                                                                {
                                                                                                    j = param.IndexOf("L");
                                                                                                    if (j == 0)
                                                                                                    {
                                                                                                        byte[] retArr = new byte[4];
                                                                                                        retArr[0] = PrefectCommand.GetRCurrentComm("L", Model);
                                                                                                        ushort ncom = PrefectCommand.GetNumbeParametr("L");
                                                                                                        byte[] coman = BitConverter.GetBytes(ncom);
                                                                                                        Array.Copy(coman, 0, retArr, 2, 2);
                                                                                                        return retArr;
                                                                                                    }
                                                                                                    else
                                                                                                    {
                                                                                                        j = param.IndexOf("P");
                                                                                                        if (j == 0)
                                                                                                        {
                                                                                                            byte[] retArr = new byte[4];
                                                                                                            retArr[0] = PrefectCommand.GetRCurrentComm("P", Model);
                                                                                                            ushort ncom = PrefectCommand.GetNumbeParametr("P");
                                                                                                            byte[] coman = BitConverter.GetBytes(ncom);
                                                                                                            Array.Copy(coman, 0, retArr, 2, 2);
                                                                                                            return retArr;
                                                                                                        }
                                                                                                        else
                                                                                                            return null;
                                                                                                    }
                                                                                                }
                                                                                            }
                                                                                        }
                                                                                    }
                                                                                }
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        #endregion

        #region Подготовка строк для записи

        /// <summary>
        /// Builds a 14-byte write body for a K channel that carries an 8-byte value. NewCurrPar
        /// uses it for a second attempt when a 4-byte write with command 0x03 or 0x23 was answered
        /// with an error. NewVal must be a string, and any failure returns an empty body. Other
        /// names return an empty body too.
        /// </summary>
        private byte[] PrepeaWCurrDouble(string param, object NewVal)
        {
            int j = 0;
            j = param.IndexOf("K");
            if (j == 0)
            {
                try
                {
                    byte[] channel = GetChackChannel(param);
                    byte[] retArr = new byte[14];
                    retArr[0] = PrefectCommand.GetWCurrentComm("K", Model);
                    Array.Copy(channel, 0, retArr, 2, channel.Length);

                    var v = Convert.ToDouble((string)NewVal);
                    // Model 299 splits the number. The integer part goes at 6..9 as a 32-bit
                    // value, and the digits after the decimal separator, read as an integer, go at
                    // 10..13. For example, 12.5 gives 12 and 5.
                    if (Model == 299)
                    {
                        uint left = (uint)Math.Truncate(v);
                        byte[] left_ = BitConverter.GetBytes(left);
                        double right = v - left;
                        string r = right.ToString();
                        if (r.Length > 2)
                        {
                            r = r.Substring(2);
                        }

                        uint right1 = Convert.ToUInt32(r);
                        byte[] right1_ = BitConverter.GetBytes(right1);
                        
                        Array.Copy(left_, 0, retArr, 6, 4);
                        Array.Copy(right1_, 0, retArr, 10, 4);
                    }
                    else
                    {
                        // Other models put the double at 6..13 in BitConverter's byte order.
                        byte[] val = BitConverter.GetBytes(v);

                        Array.Copy(val, 0, retArr, 6, 8);
                    }

                    return retArr;
                }
                catch
                {
                    return new byte[0];
                }
            }
            else
            {
                return new byte[0];
            }
        }

        /// <summary>
        /// Builds the write body for one name and value. It returns null when the name has no write
        /// form, in which case NewCurrPar returns quality 12, and an empty array when a conversion
        /// fails. Names arrive upper-cased from NewCurrPar, which is why several prefixes are
        /// upper-cased before the test. NPARAM writes use command 0x0B, with the parameter number
        /// at 2..3 and the value from byte 4 encoded by a per-model table. Every other name has its
        /// own layout.
        /// </summary>
        private byte[] PrepeaWCurr(string param, object NewVal)
        {
            int j = 0;
            string val = NewVal.ToString();
            byte[] retarr;
            if (param == "__ADDRESS")
            {
                // __ADDRESS: command 0x0B, parameter 1 (the address parameter ReadParameter reads)
                // and the new address as a little-endian 32-bit value at 4..7. An address that is
                // not a uint gives null.
                byte[] retArr = new byte[12];
                retArr[0] = 0x0B;
                retArr[2] = 1;
                uint newAdrInt;
                if (!UInt32.TryParse(val, out newAdrInt)) return null;
                byte[] newAdrByte = BitConverter.GetBytes(newAdrInt);
                Array.Copy(newAdrByte, 0, retArr, 4, 4);
                return retArr;
            }
            else if (param == "__VERSION_INTERNAL" || param == "__VERSION_EXTERNAL")
            {
                // Version names cannot be written. Null makes NewCurrPar return quality 12.
                return null;
            }
            else if (param.IndexOf("NPARAM") >= 0)
            {

                // Only BIT ends the number here. NPARAM10BIT3 writes parameter 0x10 = 16, and the
                // bit number is used by the model tables below.
                int ii = param.IndexOf("BIT");
                if (ii == -1)
                {
                    ii = param.Length;
                }

                string ss = param.Substring("NPARAM".Length, ii - "NPARAM".Length);
                UInt16 numpar16 = Convert.ToUInt16(ss.Trim(), 16);
                byte[] numpar;
                // Model 264 adds 512 to the number, as for reads, but keeps command 0x0B.
                if (Model == 264)
                {
                    numpar = BitConverter.GetBytes((UInt16)(numpar16 + 512));
                }
                else
                {
                    numpar = BitConverter.GetBytes(numpar16);
                }

                byte[] retArr = new byte[12];
                retArr[0] = 0x0B;
                Array.Copy(numpar, 0, retArr, 2, 2);

                // Value encoding. retarr is copied from byte 4, so values of up to 8 bytes fit in
                // the 12-byte body. Byte-sized values are sent as 2-byte shorts.
                retarr = new byte[4];
                switch (Model)
                {
                    // Model 311. Numbers not listed send four zero bytes.
                    case 311:
                        {
                            switch (numpar16)
                            {
                                case 0x0B:
                                case 0x17:
                                    {
                                        byte n = byte.Parse(val);
                                        retarr = BitConverter.GetBytes((short)n);
                                        break;
                                    }

                                case 0x0A:
                                case 0x1C:
                                    {
                                        ushort n = ushort.Parse(val);
                                        retarr = BitConverter.GetBytes(n);
                                        break;
                                    }

                                case 0x15:
                                case 0x16:
                                    {
                                        uint n = uint.Parse(val);
                                        retarr = BitConverter.GetBytes(n);
                                        break;
                                    }

                                case 3:
                                case 4:
                                case 7:
                                case 0x19:
                                case 0x1A:
                                    {
                                        float n = float.Parse(val);
                                        // Rounded to 2 decimals before encoding. Model 313 rounds
                                        // to 4 decimals and model 299 to 1.
                                        n = (float)Math.Round(n, 2);
                                        NewVal = n;
                                        retarr = BitConverter.GetBytes(n);
                                        break;
                                    }

                                default:
                                    break;
                            }

                            break;
                        }

                    // Models 98, 260, 266 and 297. Numbers not listed send no value bytes, so
                    // bytes 4..11 stay zero.
                    case 98:
                    case 260:
                    case 266:
                    case 297:
                        switch (numpar16)
                        {
                            case 2:
                                {
                                    // Hex text. Parameter 2 given as 12345678 becomes bytes 78 56
                                    // 34 12, the packed-decimal form DecodeData reads back as
                                    // 12345678.
                                    uint n = Convert.ToUInt32(val, 16);
                                    retarr = BitConverter.GetBytes(n);
                                    break;
                                }

                            case 1:
                            case 14:
                            case 15:
                            case 40:
                            case 41:
                            case 80:
                            case 81:
                            case 82:
                            case 88:
                            case 95:
                                {
                                    byte n = byte.Parse(val);
                                    retarr = BitConverter.GetBytes((short)n);
                                    break;
                                }

                            case 3:
                            case 4:
                            case 21:
                            case 39:
                                {
                                    float n = float.Parse(val);
                                    retarr = BitConverter.GetBytes(n);
                                    break;
                                }

                            case 16:
                            case 19:
                                {
                                    ushort n = ushort.Parse(val);
                                    retarr = BitConverter.GetBytes(n);
                                    break;
                                }

                            case 37:
                                {
                                    ushort n = Convert.ToUInt16(val, 16);
                                    retarr = BitConverter.GetBytes(n);
                                    break;
                                }

                            default:
                                retarr = new byte[0];
                                break;
                        }
                        break;

                    // Models 271, 279, 280, 289 and 308. Numbers not listed are written as floats.
                    case 271:
                    case 279:
                    case 280:
                    case 289:
                    case 308:
                        switch (numpar16)
                        {
                            case 2:
                                {
                                    uint n = Convert.ToUInt32(val, 16);
                                    retarr = BitConverter.GetBytes(n);
                                    break;
                                }

                            case 12:
                            case 13:
                            case 27:
                                {
                                    uint n = uint.Parse(val);
                                    retarr = BitConverter.GetBytes(n);
                                    break;
                                }

                            case 14:
                            case 15:
                            case 26:
                                {
                                    uint n = Convert.ToUInt32(val, 16);
                                    retarr = BitConverter.GetBytes(n);
                                    break;
                                }

                            case 16:
                            case 17:
                            case 18:
                            case 19:
                            case 20:
                            case 23:
                            case 24:
                            case 25:
                            case 92:
                                {
                                    // Signed bytes, matching the sbyte reads in DecodeData. For
                                    // example, -1 is sent as FF FF.
                                    sbyte n = sbyte.Parse(val);
                                    retarr = BitConverter.GetBytes((short)n);
                                    break;
                                }

                            case 21:
                            case 22:
                            case 95:
                            case 144:
                            case 145:
                            case 146:
                            case 154:
                            case 208:
                            case 210:
                            case 548:
                            case 549:
                            case 550:
                                {
                                    byte n = byte.Parse(val);
                                    retarr = BitConverter.GetBytes((short)n);
                                    break;
                                }

                            case 28:
                            case 510:
                                {
                                    ulong n = ulong.Parse(val);
                                    retarr = BitConverter.GetBytes(n);
                                    break;
                                }

                            case 209:
                                {
                                    ushort n = Convert.ToUInt16(val, 16);
                                    retarr = BitConverter.GetBytes(n);
                                    break;
                                }

                            case 560:
                            case 580:
                            case 581:
                                {
                                    ushort n = ushort.Parse(val);
                                    retarr = BitConverter.GetBytes(n);
                                    break;
                                }

                            default:
                                {
                                    float n = float.Parse(val);
                                    retarr = BitConverter.GetBytes(n);
                                    break;
                                }
                        }
                        break;

                    // Models 227 and 295. Numbers not listed are written as floats.
                    case 227:
                    case 295:
                        switch (numpar16)
                        {
                            case 1:
                            case 13:
                            case 21:
                            case 80:
                                {
                                    bool flag;
                                    try
                                    {
                                        // Flags accept true or false text. Failing that, the text
                                        // 1 means true and any other text false. The flag is sent
                                        // as one byte.
                                        flag = bool.Parse(val);
                                    }
                                    catch
                                    {
                                        flag = val.Trim() == "1";
                                    }
                                    retarr = BitConverter.GetBytes(flag);
                                    break;
                                }

                            case 2:
                                {
                                    uint n = Convert.ToUInt32(val, 16);
                                    retarr = BitConverter.GetBytes(n);
                                    break;
                                }

                            case 16:
                                {
                                    ushort n = ushort.Parse(val);
                                    retarr = BitConverter.GetBytes(n);
                                    break;
                                }

                            case 40:
                            case 82:
                            case 88:
                                {
                                    byte n = byte.Parse(val);
                                    retarr = BitConverter.GetBytes((short)n);
                                    break;
                                }

                            default:
                                {
                                    float n = float.Parse(val);
                                    retarr = BitConverter.GetBytes(n);
                                    break;
                                }
                        }
                        break;

                    // Model 252. Numbers not listed are written as floats.
                    case 252:
                        switch (numpar16)
                        {
                            case 21:
                            case 22:
                            case 24:
                                {
                                    uint n = uint.Parse(val);
                                    retarr = BitConverter.GetBytes(n);
                                    break;
                                }

                            case 10:
                            case 11:
                            case 23:
                                {
                                    ushort n = ushort.Parse(val);
                                    retarr = BitConverter.GetBytes(n);
                                    break;
                                }

                            default:
                                {
                                    float n = float.Parse(val);
                                    retarr = BitConverter.GetBytes(n);
                                    break;
                                }
                        }
                        break;

                    // Model 313. Numbers not listed are written as 32-bit unsigned integers, not
                    // floats.
                    case 313:
                        switch (numpar16)
                        {
                            case 3:
                            case 4:
                            case 5:
                                {
                                    float n = float.Parse(val);
                                    n = (float)Math.Round(n, 4);
                                    NewVal = n;
                                    retarr = BitConverter.GetBytes(n);
                                    break;
                                }

                            case 6:
                            case 7:
                            case 10:
                                {
                                    uint n = uint.Parse(val);
                                    retarr = BitConverter.GetBytes(n);
                                    break;
                                }

                            case 8:
                            case 9:
                            case 11:
                            case 17:
                            case 18:
                            case 20:
                            case 21:
                                {
                                    byte n = byte.Parse(val);
                                    retarr = BitConverter.GetBytes((short)n);
                                    break;
                                }

                            case 12:
                            case 13:
                            case 14:
                            case 15:
                            case 16:
                            case 19:
                                {
                                    ushort n = ushort.Parse(val);
                                    retarr = BitConverter.GetBytes(n);
                                    break;
                                }

                            default:
                                {
                                    uint n = uint.Parse(val);
                                    retarr = BitConverter.GetBytes(n);
                                    break;
                                }
                        }
                        break;

                    // Model 299. Numbers not listed are written as floats.
                    case 299:
                        switch (numpar16)
                        {
                            case 2:
                                {
                                    UInt32 numar2 = Convert.ToUInt32(val, 16);
                                    retarr = BitConverter.GetBytes(numar2);
                                    break;
                                }

                            case 5:
                            case 7:
                            case 17:
                            case 18:
                            case 48:
                            case 54:
                            case 64:
                            case 80:
                            case 82:
                            case 83:
                                {
                                    byte n = byte.Parse(val);
                                    retarr = BitConverter.GetBytes((short)n);
                                    break;
                                }

                            case 16:
                            case 33:
                            case 34:
                            case 49:
                            case 50:
                            case 51:
                            case 53:
                            case 81:
                                {
                                    float n = float.Parse(val);
                                    n = (float)Math.Round(n, 1);
                                    NewVal = n;
                                    retarr = BitConverter.GetBytes(n);
                                    break;
                                }

                            case 52:
                            case 96:
                                {
                                    ushort numar = ushort.Parse(val);
                                    retarr = BitConverter.GetBytes(numar);
                                    break;
                                }

                            case 6:
                                {
                                    // Parameter 6 with BIT<n> is a read-modify-write. The current
                                    // byte is read as NPARAM06 from NetAdr, and bit n is set when
                                    // the value is above 0 or cleared otherwise. A current 0b0101
                                    // with BIT1 = 1 gives 0b0111, and BIT2 = 0 gives 0b0001. If
                                    // the read does not give 192, null aborts the write.
                                    byte numar = byte.Parse(val);
                                    int index = param.IndexOf("BIT");
                                    if (index > 0)
                                    {
                                        var PV2 = GetCurrPar(NetAdr, "NPARAM06", "", "", "");
                                        if (PV2.Qualit == 192)
                                        {
                                            byte numar2 = Convert.ToByte(PV2.Value);
                                            string sbit = param.Substring(index + "BIT".Length);
                                            ushort bit = ushort.Parse(sbit);
                                            if (numar > 0)
                                            {
                                                numar <<= bit;
                                                numar = (byte)(numar2 | numar);
                                            }
                                            else
                                            {
                                                numar = (byte)(numar2 & ~(1 << bit));
                                            }
                                        }
                                        else
                                            return null;
                                    }
                                    // Only the low byte carries the value; the second byte stays
                                    // 0.
                                    retarr = new byte[2];
                                    retarr[0] = numar;
                                    break;
                                }
                            
                            default:
                                {
                                    float n = float.Parse(val);
                                    retarr = BitConverter.GetBytes(n);
                                    break;
                                }
                        }
                        
                        break;

                    // All other models.
                    default:
                        switch (numpar16)
                        {
                            case 0x01:
                            case 0x08:
                            case 0x09:
                            case 0x11:
                            case 0x12:
                            case 0x100:
                                {
                                    uint n = uint.Parse(val);
                                    retarr = BitConverter.GetBytes(n);
                                    break;
                                }
                            case 0x02:
                                {
                                    if (Model == 192 || Model == 264)
                                    {
                                        UInt32 numar2 = Convert.ToUInt32(val, 16);
                                        retarr = BitConverter.GetBytes(numar2);
                                    }
                                    else
                                    {
                                        uint n = uint.Parse(val);
                                        retarr = BitConverter.GetBytes(n);
                                    }
                                    break;
                                }
                            case 0x05:
                            case 0x07:
                            case 0x0B:
                            case 25:
                                {
                                    ushort n = ushort.Parse(val);
                                    retarr = BitConverter.GetBytes(n);
                                    break;
                                }

                            // Parameter 0x10 with BIT<n> reads NPARAM10 from NetAdr, clears bit n
                            // and ORs in the value shifted to n. A current 0x00F0 with BIT2 = 1
                            // gives 0x00F4, and BIT4 = 0 gives 0x00E0. A value above 1 also sets
                            // higher bits after the shift. If the read fails, null is returned.
                            case 0x10:
                                {
                                    ushort numar = ushort.Parse(val);
                                    int index = param.IndexOf("BIT");
                                    if (index > 0)
                                    {
                                        var PV2 = GetCurrPar(NetAdr, "NPARAM10", "", "", "");
                                        if (PV2.Qualit == 192)
                                        {
                                            ushort numar2 = Convert.ToUInt16(PV2.Value);
                                            string sbit = param.Substring(index + "BIT".Length);
                                            ushort bit = ushort.Parse(sbit);
                                            numar <<= bit;
                                            numar = (ushort)((numar2 & (ushort)~(1 << bit)) | numar);
                                        }
                                        else
                                            return null;
                                    }
                                    retarr = BitConverter.GetBytes(numar);
                                    break;
                                }

                            case 0x15:
                            case 0x16:
                                if (Model == 192 || Model == 264)
                                {
                                    uint n = uint.Parse(val);
                                    retarr = BitConverter.GetBytes(n);
                                }
                                else
                                {
                                    float n2 = float.Parse(val);
                                    retarr = BitConverter.GetBytes(n2);
                                }

                                break;
                            default:
                                {
                                    float n2 = float.Parse(val);
                                    retarr = BitConverter.GetBytes(n2);
                                    break;
                                }
                        }

                        // Models 192 and 264 always send parameters 0x60..0x7F as floats,
                        // overriding the table above.
                        if ((Model == 192 || Model == 264) && (numpar16 >= 0x60) && (numpar16 < 0x80))
                        {
                            float n2 = float.Parse(val);
                            retarr = BitConverter.GetBytes(n2);
                        }

                        break;
                }

                Array.Copy(retarr, 0, retArr, 4, retarr.Length);
                return retArr;
            }
            else
            {
                j = 0;
                j = param.IndexOf("K");
                // K<n> write: a 10-byte body with the channel mask at 2..5 and a 4-byte value at
                // 6..9. The channel number is parsed again below for the model-specific cases.
                if (j == 0)
                {
                    try
                    {
                        byte[] channel = GetChackChannel(param);
                        byte[] retArr = new byte[10];
                        retArr[0] = PrefectCommand.GetWCurrentComm("K", Model);
                        Array.Copy(channel, 0, retArr, 2, channel.Length);

                        int ichannel = int.Parse(param.Substring("K".Length, param.Length - "K".Length));
                        switch (Model)
                        {
                            case 260:
                            case 266:
                            case 297:
                                // Scaled integer for models 260, 266 and 297: 2.5 becomes 2500,
                                // matching the division by 1000 on read.
                                retarr = BitConverter.GetBytes((int)Math.Round(Convert.ToSingle(NewVal) * 1000));
                                break;
                            default:
                                {
                                    // Channel 20 on these models is an unsigned integer, the same
                                    // channel DecodeData reads as a uint.
                                    if ((Model == 289 || Model == 290 || Model == 279 || Model == 280 || Model == 308) && (ichannel == 20))
                                        retarr = BitConverter.GetBytes(Convert.ToUInt32(NewVal));
                                    else
                                    {
                                        float fl;
                                        try
                                        {
                                            fl = Convert.ToSingle(NewVal);
                                        }
                                        catch
                                        {
                                            fl = Convert.ToSingle((string)NewVal);
                                        }
                                        retarr = FloatToBytes(fl);
                                    }
                                    break;
                                }
                        }

                        Array.Copy(retarr, 0, retArr, 6, 4);
                        return retArr;
                    }
                    catch
                    {
                        return new byte[0];
                    }
                }
                else
                {
                    // IPUDP: the address bytes are stored in reversed order at 4..7. DecodeData's
                    // 0x56 branch reverses this order back. Text that is not an address gives an
                    // empty body.
                    j = param.IndexOf("IPUDP");
                    if (j == 0)
                    {
                        try
                        {
                            byte[] retArr = new byte[12];
                            retArr[0] = PrefectCommand.GetWCurrentComm("IPUDP", Model);
                            retArr[2] = (byte)PrefectCommand.GetNumbeParametr("IPUDP");
                            retArr[3] = 0;


                            string ipAdr = (string)NewVal;
                            System.Net.IPAddress ipv1;
                            if (System.Net.IPAddress.TryParse(ipAdr, out ipv1))
                            {
                                byte[] adr = ipv1.GetAddressBytes();
                                for (int j1 = 0; j1 < 4; j1++)
                                {
                                    retArr[4 + j1] = adr[3 - j1];
                                }



                                return retArr;
                            }
                            else
                            {
                                return new byte[0];
                            }
                        }
                        catch
                        {
                            return new byte[0];
                        }
                    }
                    else
                    {
                        j = param.IndexOf("PORTUDP");
                        if (j == 0)
                        {
                            try
                            {
                                byte[] retArr = new byte[12];
                                retArr[0] = PrefectCommand.GetWCurrentComm("PORTUDP", Model);
                                retArr[2] = (byte)PrefectCommand.GetNumbeParametr("PORTUDP");
                                retArr[3] = 0;
                                // PORTUDP: the port as a 16-bit little-endian value at 4..5. Text
                                // outside 0..65535 gives an empty body.
                                ushort port = ushort.Parse((string)NewVal);
                                byte[] ipval = BitConverter.GetBytes(port);
                                for (int j1 = 0; j1 < 2; j1++)
                                {
                                    retArr[4 + j1] = ipval[j1];
                                }

                                return retArr;

                            }
                            catch
                            {
                                return new byte[0];
                            }
                        }
                        else
                        {
                            // Every name containing PASSWORD ends here, PASSWORDGPRS included. The
                            // value is two numbers separated by |, such as 1234|5678, written as
                            // 32-bit values at 4..7 and 8..11. Text without | makes Substring
                            // throw, and an empty body is returned.
                            if (param.IndexOf("PASSWORD") >= 0)
                            {
                                try
                                {
                                    byte[] retArr = new byte[12];

                                    retArr[0] = PrefectCommand.GetWCurrentComm("PASSWORD", Model);

                                    // Parameter-number bytes: F0 FF for model 299, 00 E0 for
                                    // __PASSWORD, otherwise the low byte from PrefectCommand.
                                    if (Model == 299)
                                    {
                                        retArr[2] = 0xF0;
                                        retArr[3] = 0xFF;
                                    }
                                    else
                                    {
                                        if (param == "__PASSWORD")
                                        {
                                            retArr[2] = 0x00;
                                            retArr[3] = 0xE0;
                                        }
                                        else
                                        {
                                            retArr[2] = (byte)PrefectCommand.GetNumbeParametr("PASSWORD");
                                            retArr[3] = 0;
                                        }
                                    }

                                    string passVal = (string)NewVal;
                                    int poz = passVal.IndexOf("|");
                                    string pas1 = passVal.Substring(0, poz);
                                    string pas2 = passVal.Substring(poz + 1, passVal.Length - poz - 1);

                                    uint passval1 = uint.Parse(pas1);
                                    uint passval2 = uint.Parse(pas2);

                                    byte[] ipval1 = BitConverter.GetBytes(passval1);
                                    byte[] ipval2 = BitConverter.GetBytes(passval2);
                                    for (int j1 = 0; j1 < 4; j1++)
                                    {
                                        retArr[4 + j1] = ipval1[j1];
                                        retArr[8 + j1] = ipval2[j1];
                                    }

                                    return retArr;

                                }
                                catch
                                {
                                    return new byte[0];
                                }
                            }
                            else
                            {
                                //=================================================================Modem
                                int j4 = param.IndexOf("APNGPRS");
                                int j5 = param.IndexOf("LOGINGPRS");
                                int j6 = param.IndexOf("PASSWORDGPRS");
                                int j7 = param.IndexOf("PINGPRS");

                                // APNGPRS, LOGINGPRS and PINGPRS use a variable-length body:
                                // command, placeholder, 16-bit parameter number, a length byte and
                                // the ASCII text. GetStreamData overwrites the placeholder at
                                // index 1 with the frame length.
                                if (j4 == 0 || j5 == 0 || j6 == 0 || j7 == 0)
                                {
                                    List<byte> b = new List<byte>();
                                    //номер команды
                                    b.Add(PrefectCommand.GetWCurrentComm(param, Model));
                                    //количество
                                    b.Add(0);
                                    //начало записи
                                    byte[] nchar = BitConverter.GetBytes(PrefectCommand.GetNumbeParametr(param));
                                    b.AddRange(nchar);
                                    string snew1 = (string)NewVal;
                                    byte[] arno = System.Text.Encoding.ASCII.GetBytes(snew1);
                                    b.Add((byte)arno.Length);
                                    foreach (byte b1 in arno)
                                    {
                                        b.Add(b1);
                                    }
                                    return b.ToArray();

                                }
                                // WADD<n> and RN<n> are rewritten as K<n> for the channel mask.
                                // V<n> is passed as it is, because GetChackChannel drops its first
                                // character.
                                j = param.IndexOf("WADD");
                                if (j == 0)
                                {
                                    try
                                    {
                                        string name = param.Substring("WADD".Length, param.Length - "WADD".Length);
                                        name = "K" + name;
                                        byte[] channel = GetChackChannel(name);
                                        byte[] retArr = new byte[10];
                                        retArr[0] = PrefectCommand.GetWCurrentComm("WADD", Model);
                                        Array.Copy(channel, 0, retArr, 2, channel.Length);

                                        float fl = Convert.ToSingle((string)NewVal);
                                        retarr = FloatToBytes(fl);
                                        Array.Copy(retarr, 0, retArr, 6, 4);

                                        return retArr;
                                    }
                                    catch
                                    {
                                        return new byte[0];
                                    }
                                }
                                else
                                {
                                    j = param.IndexOf("V");
                                    if (j == 0)
                                    {
                                        try
                                        {
                                            byte[] channel = GetChackChannel(param);
                                            byte[] retArr = new byte[10];
                                            retArr[0] = PrefectCommand.GetWCurrentComm("V", Model);
                                            Array.Copy(channel, 0, retArr, 2, channel.Length);

                                            float fl = Convert.ToSingle((string)NewVal);
                                            retarr = FloatToBytes(fl);
                                            Array.Copy(retarr, 0, retArr, 6, 4);

                                            return retArr;
                                        }
                                        catch
                                        {
                                            return new byte[0];
                                        }
                                    }
                                    else
                                    {
                                        j = param.IndexOf("RN");
                                        if (j == 0)
                                        {
                                            try
                                            {
                                                string name = param.Substring("RN".Length, param.Length - "RN".Length);
                                                name = "K" + name;
                                                byte[] channel = GetChackChannel(name);
                                                byte[] retArr = new byte[10];
                                                retArr[0] = PrefectCommand.GetWCurrentComm("RN", Model);
                                                Array.Copy(channel, 0, retArr, 2, channel.Length);

                                                uint un = 0;
                                                // Model 120 takes the RN value as hex text, so 1234
                                                // is sent as 0x1234. That is the packed-decimal form
                                                // the RN read in GetCurrPars decodes back to 1234.
                                                // Other models take the text as decimal.
                                                if (Model == 120)
                                                {
                                                    un = Convert.ToUInt32((string)NewVal, 16);
                                                }
                                                else
                                                {
                                                    un = Convert.ToUInt32((string)NewVal);
                                                }

                                                retarr = BitConverter.GetBytes(un);
                                                Array.Copy(retarr, 0, retArr, 6, 4);

                                                return retArr;
                                            }
                                            catch
                                            {
                                                return new byte[0];
                                            }
                                        }
                                        else
                                        {
                                            j = param.IndexOf("LN");
                                            if (j == 0)
                                            {
                                                try
                                                {
                                                    byte[] retArr = new byte[12];
                                                    retArr[0] = PrefectCommand.GetWCurrentComm("LN", Model);
                                                    // LN writes parameter 2 with a one-byte value.
                                                    retArr[2] = 0x02;
                                                    retArr[3] = 0x00;
                                                    retArr[4] = Convert.ToByte((string)NewVal);
                                                    return retArr;
                                                }
                                                catch
                                                {
                                                    return new byte[0];
                                                }
                                            }
                                            else
                                            {
                                                // SH names take the command and parameter number
                                                // from PrefectCommand and carry a float at 4..7.
                                                j = param.IndexOf("SH");
                                                if (j == 0)
                                                {
                                                    try
                                                    {
                                                        byte[] retArr = new byte[12];
                                                        retArr[0] = PrefectCommand.GetWCurrentComm(param, Model);
                                                        retArr[2] = (byte)PrefectCommand.GetNumbeParametr(param);
                                                        retArr[3] = 0;
                                                        float fl = Convert.ToSingle((string)NewVal);
                                                        retarr = FloatToBytes(fl);
                                                        Array.Copy(retarr, 0, retArr, 4, 4);

                                                        return retArr;
                                                    }
                                                    catch
                                                    {
                                                        return new byte[0];
                                                    }
                                                }
                                                else
                                                {
                                                    // TELN: the value is hex text, left-padded to 16
                                                    // digits and stored as 8 bytes at 4..11, so 123
                                                    // becomes 00 00 00 00 00 00 01 23. A pair that is
                                                    // not hex becomes 0, and beyond 16 digits only the
                                                    // first 16 are used.
                                                    j = param.IndexOf("TelN".ToUpper());
                                                    if (j == 0)
                                                    {
                                                        try
                                                        {
                                                            byte[] retArr = new byte[12];
                                                            retArr[0] = PrefectCommand.GetWCurrentComm("TelN", Model);
                                                            retArr[2] = (byte)PrefectCommand.GetNumbeParametr("TelN");
                                                            retArr[3] = 0;
                                                            string adr = (string)NewVal;

                                                            while (adr.Length < 16)
                                                            {
                                                                adr = "0" + adr;
                                                            }

                                                            for (int i = 0; i < 8; i++)
                                                            {
                                                                string str1 = adr.Substring(2 * i, 2);
                                                                try
                                                                {
                                                                    retArr[4 + i] = Convert.ToByte(str1, 16);

                                                                }
                                                                catch
                                                                {
                                                                    retArr[4 + i] = 0;
                                                                }
                                                            }

                                                            return retArr;
                                                        }
                                                        catch
                                                        {
                                                            return new byte[0];
                                                        }
                                                    }
                                                    else
                                                    {
                                                        j = param.IndexOf("FD");
                                                        if (j == 0)
                                                        {
                                                            try
                                                            {
                                                                byte[] retArr = new byte[12];
                                                                retArr[0] = PrefectCommand.GetWCurrentComm("FD", Model);
                                                                // FD writes parameter 3 as a float. FP below writes
                                                                // parameter 4 the same way.
                                                                retArr[2] = 3;
                                                                retArr[3] = 0;
                                                                float fl = Convert.ToSingle((string)NewVal);
                                                                retarr = FloatToBytes(fl);
                                                                Array.Copy(retarr, 0, retArr, 4, 4);

                                                                return retArr;
                                                            }
                                                            catch
                                                            {
                                                                return new byte[0];
                                                            }
                                                        }
                                                        else
                                                        {
                                                            j = param.IndexOf("Rep".ToUpper());
                                                            if (j == 0)
                                                            {
                                                                try
                                                                {
                                                                    byte[] retArr = new byte[12];
                                                                    retArr[0] = PrefectCommand.GetWCurrentComm("Rep", Model);
                                                                    // REP writes parameter 19, and QE5 parameter 25, as
                                                                    // 64-bit unsigned values at 4..11.
                                                                    retArr[2] = 19;
                                                                    retArr[3] = 0;
                                                                    ulong rp = Convert.ToUInt64((string)NewVal);
                                                                    retarr = BitConverter.GetBytes(rp);
                                                                    Array.Copy(retarr, 0, retArr, 4, 8);

                                                                    return retArr;
                                                                }
                                                                catch
                                                                {
                                                                    return new byte[0];
                                                                }
                                                            }
                                                            else
                                                            {
                                                                j = param.IndexOf("QE5");
                                                                if (j == 0)
                                                                {
                                                                    try
                                                                    {
                                                                        byte[] retArr = new byte[12];
                                                                        retArr[0] = PrefectCommand.GetWCurrentComm("QE5", Model);
                                                                        retArr[2] = 25;
                                                                        retArr[3] = 0;
                                                                        ulong rp = Convert.ToUInt64((string)NewVal);
                                                                        retarr = BitConverter.GetBytes(rp);
                                                                        Array.Copy(retarr, 0, retArr, 4, 8);

                                                                        return retArr;
                                                                    }
                                                                    catch
                                                                    {
                                                                        return new byte[0];
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    j = param.IndexOf("NoPit".ToUpper());
                                                                    if (j == 0)
                                                                    {
                                                                        try
                                                                        {
                                                                            byte[] retArr = new byte[12];
                                                                            retArr[0] = PrefectCommand.GetWCurrentComm("NoPit", Model);
                                                                            retArr[2] = 18;
                                                                            retArr[3] = 0;
                                                                            // NOPIT writes parameter 18 with an 8-byte zero. The
                                                                            // supplied value is not used.
                                                                            ulong rp = 0;
                                                                            retarr = BitConverter.GetBytes(rp);
                                                                            Array.Copy(retarr, 0, retArr, 4, 8);

                                                                            return retArr;
                                                                        }
                                                                        catch
                                                                        {
                                                                            return new byte[0];
                                                                        }
                                                                    }
                                                                    else
                                                                    {
                                                                        j = param.IndexOf("FP");
                                                                        if (j == 0)
                                                                        {
                                                                            try
                                                                            {
                                                                                byte[] retArr = new byte[12];
                                                                                retArr[0] = PrefectCommand.GetWCurrentComm("FP", Model);
                                                                                retArr[2] = 4;
                                                                                retArr[3] = 0;
                                                                                float fl = Convert.ToSingle((string)NewVal);
                                                                                retarr = FloatToBytes(fl);
                                                                                Array.Copy(retarr, 0, retArr, 4, 4);

                                                                                return retArr;
                                                                            }
                                                                            catch
                                                                            {
                                                                                return new byte[0];
                                                                            }
                                                                        }
                                                                        else
                                                                        {
                                                                            j = param.IndexOf("L");
                                                                            if (j == 0)
                                                                            {
                                                                                try
                                                                                {
                                                                                    byte[] retArr = new byte[12];
                                                                                    retArr[0] = PrefectCommand.GetWCurrentComm("L", Model);
                                                                                    // L writes parameter 1 as one byte.
                                                                                    retArr[2] = 1;
                                                                                    retArr[3] = 0;
                                                                                    byte nn = Convert.ToByte((string)NewVal);
                                                                                    retArr[4] = nn;

                                                                                    return retArr;
                                                                                }
                                                                                catch
                                                                                {
                                                                                    return new byte[0];
                                                                                }
                                                                            }
                                                                            else
                                                                            {
                                                                                j = param.IndexOf("D");
                                                                                if (j == 0)
                                                                                {
                                                                                    // D sets the clock. Bytes 2..7 hold year minus 2000,
                                                                                    // month, day, hour, minute and second of the parsed
                                                                                    // text.
                                                                                    byte[] retArr = new byte[8];
                                                                                    retArr[0] = PrefectCommand.GetWCurrentComm("D", Model);
                                                                                    DateTime d1 = Convert.ToDateTime((string)NewVal);

                                                                                    retArr[2] = (byte)(d1.Year - 2000);
                                                                                    retArr[3] = (byte)(d1.Month);
                                                                                    retArr[4] = (byte)(d1.Day);
                                                                                    retArr[5] = (byte)(d1.Hour);
                                                                                    retArr[6] = (byte)(d1.Minute);
                                                                                    retArr[7] = (byte)(d1.Second);

                                                                                    return retArr;
                                                                                }
                                                                                else
                                                                                {
                                                                                    j = param.IndexOf("S");
                                                                                    if (j == 0)
                                                                                    {
                                                                                        // S writes an empty body, so the frame carries only
                                                                                        // the header, length and random pair.
                                                                                        byte[] retArr = new byte[0];
                                                                                        return retArr;
                                                                                    }
                                                                                    else return null;
                                                                                }
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        #endregion

        #region Расчет показаний и проверка Response
        /// <summary>
        /// Сравнение запроса и ответа
        /// </summary>
        /// <param name="sbIn">Строка запрос</param>
        /// <param name="sbOut">Строка ответ</param>
        /// <returns></returns>
        public override int FindE(string sbIn, string sbOut)
        {
            // Decides whether sbOut, one character per byte, holds a complete and valid reply to
            // sbIn. Byte 5 of the reply is its declared total length. Until that many characters,
            // and at least 10, have arrived, the result is NoEnd. The frame is then accepted only
            // if its CRC matches and the two bytes before the CRC equal the request's random pair;
            // otherwise the result is CrcError. A declared length under 4 throws inside the try
            // and is logged as CrcError.
            if (sbOut.Length < 10)
            {
                return ErrorFindEnd.NoEnd;
            }

            byte isu = Convert.ToByte(sbOut[5]);
            if (sbOut.Length < isu)
            {
                return ErrorFindEnd.NoEnd;
            }

            try
            {
                byte[] arr1 = new byte[isu - 2];
                byte[] arr2 = new byte[2];
                for (int i1 = 0; i1 < isu; i1++)
                {
                    if (i1 < isu - 2)
                    {
                        arr1[i1] = Convert.ToByte(sbOut[i1]);
                    }
                    else
                    {
                        arr2[i1 - isu + 2] = Convert.ToByte(sbOut[i1]);
                    }
                }

                byte[] CRCC = CRC(arr1);
                if (CRCC[0] == arr2[0]
                    && CRCC[1] == arr2[1]
                    && sbIn.Substring(sbIn.Length - 4, 2) == sbOut.Substring(isu - 4, 2))
                {
                    return ErrorFindEnd.NoError;
                }
                else
                {
                    return ErrorFindEnd.CrcError;
                }
            }
            catch (Exception)
            {
                Logger.Debug("Прилетел мусор = " + sbOut);
                return ErrorFindEnd.CrcError;
            }
        }

        /// <summary>
        /// Marks every entry of PVs that has no value yet with the given time and quality, 12 by
        /// default. Entries that already hold a value are left alone, so it can be called after
        /// partial success.
        /// </summary>
        private void SetFilure(DeviceWork.ParamVal[] PVs, DateTime dtfailure, int quality = 12)
        {
            foreach (DeviceWork.ParamVal pv in PVs)
                if (pv.val == null)
                    pv.val = new ParametrValue() { Time = dtfailure, Qualit = quality };
        }

        /// <summary>
        /// Reads one numbered parameter with command 0x0A and returns its payload: the reply
        /// without its 6-byte header, random pair and CRC, so a 14-byte reply gives 4 bytes. error
        /// gives the reason: 12 when no reply came, 4 when the reply's command is not 0x0A, 192 on
        /// success.
        /// </summary>
        private byte[] ReadParameter(string address, int parameterIndex, out int error)
        {
            error = 12;
            byte[] ret;
            string adr = address;
            byte[] arval = new byte[4];
            arval[0] = 0x0A;
            // The parameter number goes little-endian into body bytes 2..3.
            arval[2] = (byte)(parameterIndex);
            arval[3] = (byte)(parameterIndex >> 8);

            ret = GetStreamData(adr, arval);
            ret = ComPort.SendArray(ret);
            if (ret == null)
                return null;

            error = 4;
            if (ret[4] != 0x0A)
                return null;

            byte[] data = new byte[ret.Length - 10];
            Array.Copy(ret, 6, data, 0, data.Length);

            error = 192;
            return data;
        }

        /// <summary>
        /// Creates a Pulsar driver that shares this driver's port and its InfoGetBytes and
        /// InfoSendBytes members. The callers in GetCurrPars point ComPort.FindE at its FindE while
        /// they use it, and restore this class's FindE afterwards.
        /// </summary>
        private Pulsar LegacyDriver()
        {
            return new Pulsar()
            {
                InfoGetBytes = this.InfoGetBytes,
                InfoSendBytes = this.InfoSendBytes,
                ComPort = this.ComPort
            };
        }

        /// <summary>
        /// Reads a batch of parameters and fills each entry's val. Special names, NPARAM,
        /// SUMM/DIFF/OR, Mod and similar names are read one by one as they are met. K, V, RN,
        /// SABOT, S, M, MODEM and status names are collected and read after the loop, one request
        /// per group, in the order statuses, S, M, MODEM, K, V, SABOT, RN. A quality 12 on a
        /// one-by-one read, or a failed status, S, M or V group, stops the call early.
        /// </summary>
        public override void GetCurrPars(DeviceWork.ParamVal[] PVs)
        {
            // For model 103, J names are read as V names, the same remapping GetCurrPar and
            // NewCurrPar apply.
            if (Model == 103)
            {
                for (int j = 0; j < PVs.Length; j++)
                {
                    if (PVs[j].NameP2[0].ToString() == "J")
                    {
                        PVs[j].NameP2 = "V" + PVs[j].NameP2.Substring(1, PVs[j].NameP2.Length - 1);
                    }
                }
            }

            ArrayList SABOT = new ArrayList();
            ArrayList K = new ArrayList();
            ArrayList R = new ArrayList();
            ArrayList RN = new ArrayList();
            ArrayList S_M = new ArrayList();
            ArrayList M = new ArrayList();
            ArrayList Statuses = new ArrayList();
            List<DeviceWork.ParamVal> ModemList = new List<DeviceWork.ParamVal>();

            uint channelR = 0;
            uint channelRN = 0;
            int i;

            for (i = 0; i < PVs.Length; i++)
            {
                // For models 311 and 313, G44 and G251 names are read through modem_pulsar.
                // ComPort.FindE is switched to modem_pulsar's FindE for that exchange and set back
                // to this class's FindE before the next entry.
                if ((Model == 311 || Model == 313) && ((PVs[i].NameP2.IndexOf("G44") == 0) || (PVs[i].NameP2.IndexOf("G251") == 0)))
                {
                    modem_pulsar.InfoGetBytes = this.InfoGetBytes;
                    modem_pulsar.InfoSendBytes = this.InfoSendBytes;
                    modem_pulsar.ComPort = this.ComPort;
                    ComPort.FindE = new SerialTepl.FindEnd(modem_pulsar.FindE);
                    PVs[i].val = modem_pulsar.GetCurrPar(PVs[i].NameP1, PVs[i].NameP2, "", "", "");
                    ComPort.FindE = new SerialTepl.FindEnd(FindE);
                    continue;
                }

                var s = PVs[i].NameP2;
                switch (s)
                {
                    case "__ADDRESS":     // Считывание сетевого адреса прибора
                    {
                        PVs[i].val = new DeviceWork.ParametrValue();
                        PVs[i].val.Time = DateTime.Now;

                        // ReadParameter writes the quality straight into val.Qualit. On failure,
                        // the loop moves on to the next entry with that quality and no value.
                        byte[] data = ReadParameter(PVs[i].NameP1, PARAMETER_CODE_DEVICE_ADDRESS, out PVs[i].val.Qualit);
                        if (data == null)
                            continue;
                        PVs[i].val.Value = BitConverter.ToUInt32(data, 0);
                        break;
                    }

                    case "__DETECT_ADDRESS":     // Поиск адреса прибора
                    {
                        PVs[i].val = new DeviceWork.ParametrValue();
                        PVs[i].val.Time = DateTime.Now;

                        // Address detection asks the driver from LegacyDriver first. Only when
                        // that returns no address is a parameter-1 read broadcast to address 0.
                        // The finally restores this class's FindE on every path, including the
                        // continue.
                        var legacy = LegacyDriver();
                        ComPort.FindE = new FindEnd(legacy.FindE);
                        try
                        {
                            string address = legacy.GetDeviceAddress();
                            if (!string.IsNullOrEmpty(address))
                            {
                                PVs[i].val.Value = address;
                                PVs[i].val.Qualit = 192;
                                continue;
                            }
                        }
                        finally
                        {
                            ComPort.FindE = new FindEnd(FindE);
                        }

                        // Широковещательный запрос адреса
                        byte[] data = ReadParameter(ADDRESS_BROADCAST, PARAMETER_CODE_DEVICE_ADDRESS, out PVs[i].val.Qualit);
                        if (data == null)
                            continue;
                        PVs[i].val.Value = BitConverter.ToUInt32(data, 0);
                        break;
                    }

                    case "__DETECT_MODEL":     // Определение модели прибора по его адресу
                    {
                        PVs[i].val = new DeviceWork.ParametrValue();
                        PVs[i].val.Time = DateTime.Now;

                        // Model detection tries the legacy driver only when NameP3 is empty, and
                        // takes any type of 0 or more as the answer. Otherwise parameter 0 is
                        // read, and its first 16 bits are returned as an Int32.
                        if (string.IsNullOrEmpty(PVs[i].NameP3))
                        {
                            var legacy = LegacyDriver();
                            ComPort.FindE = new FindEnd(legacy.FindE);
                            try
                            {
                                int type = legacy.GetDeviceType(PVs[i].NameP1);
                                if (type >= 0)
                                {
                                    PVs[i].val.Value = type;
                                    PVs[i].val.Qualit = 192;
                                    continue;
                                }
                            }
                            finally
                            {
                                ComPort.FindE = new FindEnd(FindE);
                            }
                        }

                        byte[] data = ReadParameter(PVs[i].NameP1, PARAMETER_CODE_DEVICE_MODEL, out PVs[i].val.Qualit);
                        if (data == null)
                            continue;
                        PVs[i].val.Value = (Int32)BitConverter.ToUInt16(data, 0);
                        break;
                    }

                    case "__VERSION_EXTERNAL":
                    case "__VERSION_INTERNAL":     // Считывание текущего значения
                    {
                        PVs[i].val = new DeviceWork.ParametrValue();
                        PVs[i].val.Time = DateTime.Now;

                        var data = ReadParameter(PVs[i].NameP1, PARAMETER_CODE_DEVICE_VERSION, out PVs[i].val.Qualit);
                        if (data == null)
                            continue;

                        // From the parameter-2 payload, __VERSION_EXTERNAL returns the 16-bit word
                        // at offset 4 as text. __VERSION_INTERNAL formats the words at 0, 2 and 4
                        // and bytes 6 and 7 with zero padding, so 1, 2, 3, 4, 5 gives
                        // 001-02.003-04.05.
                        if (s == "__VERSION_EXTERNAL")
                        {
                            PVs[i].val.Value = BitConverter.ToUInt16(data, 4).ToString();
                        }
                        else
                        {
                            PVs[i].val.Value = string.Format("{0}-{1}.{2}-{3}.{4}", BitConverter.ToUInt16(data, 0).ToString("D3"), BitConverter.ToUInt16(data, 2).ToString("D2"), BitConverter.ToUInt16(data, 4).ToString("D3"), data[6].ToString("D2"), data[7].ToString("D2"));
                        }

                        break;
                    }

                    case "__PASSWORD":     // Пароль в прибор не считывается
                    {
                        // __PASSWORD is never read from the device. Quality 24 is set instead.
                        PVs[i].val = new DeviceWork.ParametrValue();
                        PVs[i].val.Time = DateTime.Now;
                        PVs[i].val.Qualit = 24;
                        break;
                    }

                    default:
                    {
                        // SUMM, DIFF and OR names are computed by SUMMParametr.
                        if ((PVs[i].NameP2.IndexOf("SUMM") == 0) || (PVs[i].NameP2.IndexOf("DIFF") == 0) || (PVs[i].NameP2.IndexOf("OR") == 0))
                        {
                            PVs[i].val = SUMMParametr(PVs[i].NameP1, PVs[i].NameP2);
                        }
                        else if (PVs[i].NameP2.IndexOf("NPARAM") >= 0)
                        {
                            PVs[i].val = GetCurrPar(PVs[i].NameP1, PVs[i].NameP2, "", "", "");
                        }
                        else if (PVs[i].NameP2.IndexOf("MODEM") == 0)
                        {
                            ModemList.Add(PVs[i]);
                        }
                        else if (PVs[i].NameP2.IndexOf("SENON") >= 0 || PVs[i].NameP2.IndexOf("PRESON") >= 0 || PVs[i].NameP2.IndexOf("RAZNMINON") >= 0 || PVs[i].NameP2.IndexOf("RAZNMAXON") >= 0)
                        {
                            Statuses.Add(PVs[i]);
                        }
                        else
                        {
                            // From here on the tests are substring tests, not prefix tests, and
                            // they are not exclusive. A name can match several of them, and a
                            // later GetCurrPar call overwrites an earlier one's result. A K
                            // anywhere in the name adds the entry to the K group.
                            if (!(PVs[i].NameP2.IndexOf("K") < 0))
                                K.Add(PVs[i]);

                            if (PVs[i].NameP2.IndexOf("VE1") >= 0)
                            {
                                // VE1 is derived as QE6 divided by QE2, with QE1 used in place of
                                // QE6 when QE6 gets quality 12 and QE1 succeeds. QE6 = 500 and QE2
                                // = 4 give 125. A QE2 of 0, or a QE2 read that fails, returns
                                // QE2's own result.
                                ParametrValue QE6 = GetCurrPar(PVs[i].NameP1, "QE6", "", "", "");
                                if (QE6.Qualit == 12)
                                {
                                    ParametrValue QE1 = GetCurrPar(PVs[i].NameP1, "QE1", "", "", "");
                                    if (QE1.Qualit == 192)
                                        QE6 = QE1;
                                }

                                if (QE6.Qualit == 192)
                                {
                                    ParametrValue QE2 = GetCurrPar(PVs[i].NameP1, "QE2", "", "", "");
                                    if (QE2.Qualit == 192)
                                        if (Convert.ToInt32(QE2.Value) != 0)
                                        {
                                            PVs[i].val = new ParametrValue();
                                            PVs[i].val.Time = QE2.Time;
                                            PVs[i].val.Qualit = 192;
                                            PVs[i].val.Value = Convert.ToDouble(QE6.Value) / Convert.ToDouble(QE2.Value);
                                        }
                                        else
                                            PVs[i].val = QE2;
                                    else
                                        PVs[i].val = QE2;
                                }
                                else
                                {
                                    PVs[i].val = QE6;
                                }
                            }

                            if (PVs[i].NameP2.IndexOf("VE2") >= 0)
                            {
                                // VE2 is derived the same way: QE7, or QE3 in its place, divided
                                // by QE4.
                                ParametrValue QE7 = GetCurrPar(PVs[i].NameP1, "QE7", "", "", "");
                                if (QE7.Qualit == 12)
                                {
                                    ParametrValue QE3 = GetCurrPar(PVs[i].NameP1, "QE3", "", "", "");
                                    if (QE3.Qualit == 192)
                                        QE7 = QE3;
                                }

                                if (QE7.Qualit == 192)
                                {
                                    ParametrValue QE4 = GetCurrPar(PVs[i].NameP1, "QE4", "", "", "");
                                    if (QE4.Qualit == 192)
                                        if (Convert.ToInt32(QE4.Value) != 0)
                                        {
                                            PVs[i].val = new ParametrValue();
                                            PVs[i].val.Time = QE4.Time;
                                            PVs[i].val.Qualit = 192;
                                            PVs[i].val.Value = Convert.ToDouble(QE7.Value) / Convert.ToDouble(QE4.Value);
                                        }
                                        else
                                            PVs[i].val = QE4;
                                    else
                                        PVs[i].val = QE4;
                                }
                                else
                                {
                                    PVs[i].val = QE7;
                                }
                            }

                            // V<n>, excluding VE1 and VE2, sets bit n - 1 of channelR, so V3 sets
                            // bit 2. The rest of the name must be a number from 0 to 255, or
                            // Convert.ToByte throws.
                            if (PVs[i].NameP2.IndexOf("V") >= 0 && PVs[i].NameP2.IndexOf("VE1") < 0 && PVs[i].NameP2.IndexOf("VE2") < 0)
                            {
                                string s1 = PVs[i].NameP2.Substring("V".Length, PVs[i].NameP2.Length - "V".Length);
                                byte n1 = Convert.ToByte(s1);
                                channelR = channelR | (uint)((1) << (n1 - 1));

                                R.Add(PVs[i]);
                            }


                            if (!(PVs[i].NameP2.IndexOf("RN") < 0))
                            {
                                // RN<n> sets bit n - 1 of channelRN in the same way.
                                string s1 = PVs[i].NameP2.Substring("RN".Length, PVs[i].NameP2.Length - "RN".Length);
                                byte n1 = Convert.ToByte(s1);
                                channelRN = channelRN | (uint)((1) << (n1 - 1));

                                RN.Add(PVs[i]);
                            }


                            // SABOT names are only grouped; the continue skips the remaining
                            // tests.
                            if (!(PVs[i].NameP2.IndexOf("SABOT") < 0))
                            {
                                SABOT.Add(PVs[i]);
                                continue;
                            }


                            if (!(PVs[i].NameP2.IndexOf("Mod") < 0))
                            {
                                PVs[i].val = GetCurrPar(PVs[i].NameP1, PVs[i].NameP2, "", "", "");
                            }

                            // The plain name PASSWORD is never read and gets quality 20000.
                            if (PVs[i].NameP2 == "PASSWORD")
                            {
                                PVs[i].val = new DeviceWork.ParametrValue();
                                PVs[i].val.Time = DateTime.Now;
                                PVs[i].val.Qualit = 20000;
                                continue;
                            }

                            if (!(PVs[i].NameP2.IndexOf("D") < 0))
                            {
                                PVs[i].val = GetCurrPar(PVs[i].NameP1, PVs[i].NameP2, "", "", "");
                            }

                            if (!(PVs[i].NameP2.IndexOf("FD") < 0))
                            {
                                PVs[i].val = GetCurrPar(PVs[i].NameP1, PVs[i].NameP2, "", "", "");
                            }

                            if (!(PVs[i].NameP2.IndexOf("FP") < 0))
                            {
                                PVs[i].val = GetCurrPar(PVs[i].NameP1, PVs[i].NameP2, "", "", "");
                            }

                            if (!(PVs[i].NameP2.IndexOf("B") < 0))
                            {
                                // B: the listed models read it directly. Models 98 and 25088 build
                                // a text from a K1 read and a clock read: OK, a note when K1 is
                                // negative, and a note when the clock read does not give 192.
                                // Quality 12 results when K1 does not give 192, or when the clock
                                // read gives 12.
                                switch (Model)
                                {
                                    case 12:
                                    case 99:
                                    case 100:
                                    case 101:
                                    case 102:
                                    case 103:
                                    case 120:
                                    case 145:
                                    case 148:
                                    case 153:
                                    case 154:
                                    case 166:
                                    case 171:
                                    case 172:
                                    case 179:
                                    case 180:
                                        PVs[i].val = GetCurrPar(PVs[i].NameP1, PVs[i].NameP2, "", "", "");
                                        break;

                                    case 98:
                                    case 25088:
                                        {
                                            PVs[i].val = new DeviceWork.ParametrValue();
                                            DeviceWork.ParamVal[] PV1 = new DeviceWork.ParamVal[1];
                                            PV1[0] = new DeviceWork.ParamVal();
                                            PV1[0].NameP1 = PVs[i].NameP1;
                                            PV1[0].NameP2 = "K1";
                                            GetCurrPars(PV1);
                                            ParametrValue p = PV1[0].val;
                                            if (p.Qualit == 192)
                                            {
                                                string str = "";
                                                // The unboxing cast requires K1's value to be a
                                                // boxed float.
                                                float b = (float)p.Value;
                                                if (b < 0)
                                                {
                                                    str = "не корр. канал";
                                                }

                                                var a = GetCurrPar(PVs[i].NameP1, "D", "", "", "");
                                                if (a.Qualit == 12)
                                                {
                                                    PVs[i].val.Time = DateTime.Now;
                                                    PVs[i].val.Qualit = 12;
                                                }
                                                else
                                                {
                                                    if (a.Qualit != 192)
                                                    {
                                                        str = str + ", не корр дата";
                                                    }

                                                    if (str == "")
                                                    {
                                                        str = "OK";
                                                    }

                                                    PVs[i].val.Time = DateTime.Now;
                                                    PVs[i].val.Qualit = 192;
                                                    PVs[i].val.Value = str;
                                                }
                                            }
                                            else
                                            {
                                                PVs[i].val.Time = DateTime.Now;
                                                PVs[i].val.Qualit = 12;
                                            }
                                            break;
                                        }
                                }
                            }

                            // Modem network names are read one by one. APNGPRS appears twice in
                            // this test.
                            if (PVs[i].NameP2.IndexOf("PINGPRS") >= 0 || PVs[i].NameP2.IndexOf("PASSWORDGPRS") >= 0 || PVs[i].NameP2.IndexOf("PORTUDP") >= 0 || PVs[i].NameP2.IndexOf("APNGPRS") >= 0 || PVs[i].NameP2.IndexOf("IPUDP") >= 0 || PVs[i].NameP2.IndexOf("APNGPRS") >= 0 || PVs[i].NameP2.IndexOf("LOGINGPRS") >= 0)
                            {
                                PVs[i].val = GetCurrPar(PVs[i].NameP1, PVs[i].NameP2, "", "", "");
                            }

                            if (!(PVs[i].NameP2.IndexOf("L") < 0))
                            {
                                PVs[i].val = GetCurrPar(PVs[i].NameP1, PVs[i].NameP2, "", "", "");
                            }

                            if (!(PVs[i].NameP2.IndexOf("LN") < 0))
                            {
                                PVs[i].val = GetCurrPar(PVs[i].NameP1, PVs[i].NameP2, "", "", "");
                            }

                            if (!(PVs[i].NameP2.IndexOf("P") < 0))
                            {
                                PVs[i].val = GetCurrPar(PVs[i].NameP1, PVs[i].NameP2, "", "", "");
                            }

                            if (!(PVs[i].NameP2.IndexOf("Rep") < 0))
                            {
                                PVs[i].val = GetCurrPar(PVs[i].NameP1, PVs[i].NameP2, "", "", "");
                            }

                            if (!(PVs[i].NameP2.IndexOf("NoPit") < 0))
                            {
                                PVs[i].val = GetCurrPar(PVs[i].NameP1, PVs[i].NameP2, "", "", "");
                            }

                            if (!(PVs[i].NameP2.IndexOf("QE1") < 0))
                            {
                                PVs[i].val = GetCurrPar(PVs[i].NameP1, PVs[i].NameP2, "", "", "");
                            }

                            if (!(PVs[i].NameP2.IndexOf("QE2") < 0))
                            {
                                PVs[i].val = GetCurrPar(PVs[i].NameP1, PVs[i].NameP2, "", "", "");
                            }

                            if (!(PVs[i].NameP2.IndexOf("TelN") < 0))
                            {
                                PVs[i].val = GetCurrPar(PVs[i].NameP1, PVs[i].NameP2, "", "", "");
                            }

                            if (!(PVs[i].NameP2.IndexOf("QE3") < 0))
                            {
                                PVs[i].val = GetCurrPar(PVs[i].NameP1, PVs[i].NameP2, "", "", "");
                            }

                            if (!(PVs[i].NameP2.IndexOf("QE4") < 0))
                            {
                                PVs[i].val = GetCurrPar(PVs[i].NameP1, PVs[i].NameP2, "", "", "");
                            }

                            if (!(PVs[i].NameP2.IndexOf("QE5") < 0))
                            {
                                PVs[i].val = GetCurrPar(PVs[i].NameP1, PVs[i].NameP2, "", "", "");
                            }

                            if (!(PVs[i].NameP2.IndexOf("QE6") < 0))
                            {
                                PVs[i].val = GetCurrPar(PVs[i].NameP1, PVs[i].NameP2, "", "", "");
                            }

                            if (!(PVs[i].NameP2.IndexOf("QE7") < 0))
                            {
                                PVs[i].val = GetCurrPar(PVs[i].NameP1, PVs[i].NameP2, "", "", "");
                            }

                            // SH names are read directly. Any other name starting with S joins the
                            // S group.
                            if (PVs[i].NameP2.IndexOf("SH") == 0)
                            {
                                PVs[i].val = GetCurrPar(PVs[i].NameP1, PVs[i].NameP2, "", "", "");
                            }
                            else
                            {
                                if (PVs[i].NameP2.IndexOf("S") == 0)
                                {
                                    S_M.Add(PVs[i]);
                                }
                            }

                            // Names starting with M join the M group, except names starting with
                            // Mod, which were read above.
                            if (PVs[i].NameP2.IndexOf("M") == 0)
                            {
                                if (PVs[i].NameP2.IndexOf("Mod") != 0)
                                {
                                    M.Add(PVs[i]);
                                }
                            }

                            // A quality 12 from any one-by-one read ends the batch. Every entry
                            // still without a val gets quality 12, and the method returns.
                            if (PVs[i].val != null)
                                if (PVs[i].val.Qualit == 12)
                                {
                                    SetFilure(PVs, PVs[i].val.Time);
                                    return;
                                }
                        }
                        break;
                    }
                }
            }

            // All status names share one NSB read, and each is decoded from that same reply in
            // ReadArr and WriteArr. Nothing may be sent between that read and these decodes. A
            // decode that throws gives that entry quality 4.
            if (Statuses.Count > 0)
            {
                ParametrValue val = GetCurrPar(PVs[0].NameP1, "NSB", "", "", "");

                DeviceWork.ParamVal[] PV = (DeviceWork.ParamVal[])Statuses.ToArray(typeof(DeviceWork.ParamVal));
                if (val.Qualit == 192)
                {
                    for (i = 0; i < PV.Length; i++)
                    {
                        PV[i].val = new DeviceWork.ParametrValue();
                        PV[i].val.Time = val.Time;
                        try
                        {
                            PV[i].val.Value = DecodeData(ReadArr, PV[i].NameP2)[0];
                            PV[i].val.Qualit = 192;
                        }
                        catch
                        {
                            PV[i].val.Qualit = 4;
                        }
                    }
                }
                else
                {
                    for (i = 0; i < PV.Length; i++)
                    {
                        PV[i].val = new DeviceWork.ParametrValue();
                        PV[i].val.Time = val.Time;
                        PV[i].val.Qualit = val.Qualit;
                        PV[i].val.Value = null;
                    }
                    SetFilure(PVs, val.Time);
                    return;
                }
            }

            if (S_M.Count > 0)
            {
                // S group: one S read returns one byte per channel, and S<n> takes byte n - 1.
                // S118 is mapped to channel 18. A channel beyond the array length throws
                // IndexOutOfRangeException.
                ParametrValue val = GetCurrPar(PVs[0].NameP1, "S", "", "", "");

                DeviceWork.ParamVal[] PV = (DeviceWork.ParamVal[])S_M.ToArray(typeof(DeviceWork.ParamVal));
                if (val.Qualit == 192)
                {
                    byte[] arS = (byte[])val.Value;

                    for (i = 0; i < PV.Length; i++)
                    {
                        string s = PV[i].NameP2.Substring("S".Length, PV[i].NameP2.Length - "S".Length);
                        byte n = Convert.ToByte(s);

                        PV[i].val = new DeviceWork.ParametrValue();
                        PV[i].val.Time = val.Time;
                        PV[i].val.Qualit = val.Qualit;
                        if (n == 118)
                            n = 18;

                        PV[i].val.Value = arS[n - 1];
                    }
                }
                else
                {
                    for (i = 0; i < PV.Length; i++)
                    {
                        PV[i].val = new DeviceWork.ParametrValue();
                        PV[i].val.Time = val.Time;
                        PV[i].val.Qualit = val.Qualit;
                        PV[i].val.Value = null;
                    }
                    SetFilure(PV, val.Time);
                    return;
                }
            }

            if (M.Count > 0)
            {
                // M group: reads M, and falls back to S when M gets quality 4. M<n> takes byte n -
                // 1.
                ParametrValue val = GetCurrPar(PVs[0].NameP1, "M", "", "", "");
                if (val.Qualit == 4)
                {
                    val = GetCurrPar(PVs[0].NameP1, "S", "", "", "");
                }

                DeviceWork.ParamVal[] PV = (DeviceWork.ParamVal[])M.ToArray(typeof(DeviceWork.ParamVal));
                if (val.Qualit == 192)
                {
                    byte[] arS = (byte[])val.Value;

                    for (i = 0; i < PV.Length; i++)
                    {
                        string s = PV[i].NameP2.Substring("M".Length, PV[i].NameP2.Length - "M".Length);
                        byte n = Convert.ToByte(s);
                        PV[i].val = new DeviceWork.ParametrValue();
                        PV[i].val.Time = val.Time;
                        PV[i].val.Qualit = val.Qualit;
                        PV[i].val.Value = arS[n - 1];
                    }
                }
                else
                {
                    for (i = 0; i < PV.Length; i++)
                    {
                        PV[i].val = new DeviceWork.ParametrValue();
                        PV[i].val.Time = val.Time;
                        PV[i].val.Qualit = val.Qualit;
                        PV[i].val.Value = null;
                    }
                    SetFilure(PV, val.Time);
                    return;
                }
            }

            // MODEM group: one read of the whole modem block. Each field is found at offset 6 plus
            // the index PrefectCommand gives for its name.
            if (ModemList.Count > 0)
            {
                byte[] arr = PrepeaRCurr("MODEM");
                WriteArr = GetStreamData(PVs[0].NameP1, arr);

                ReadArr = ComPort.SendArray(WriteArr);
                DateTime dtt = DateTime.Now;
                if (ReadArr != null)
                {
                    foreach (DeviceWork.ParamVal PV in ModemList)
                    {
                        PV.val = new DeviceWork.ParametrValue();
                        PV.val.Time = dtt;
                        PV.val.Qualit = 192;
                        string s = PV.NameP2.Trim();
                        switch (s)
                        {
                            case "MODEM_HEAD":
                            case "MODEM_ID":
                            case "MODEM_LoginGPRS":
                            case "MODEM_PasswordGPRS":
                            case "MODEM_APNGPRS":
                            case "MODEM_IPTCPSERVER":
                            case "MODEM_IPTCPSERVERALARM":
                                {
                                    int poz = 6 + PrefectCommand.GetIndexModemParametr(PV.NameP2);
                                    // A text field ends at the first zero byte within its 32
                                    // bytes. Without one, IndexOf returns -1 and GetString throws.
                                    int num0 = Array.IndexOf(ReadArr, (byte)0x00, poz, 32);
                                    PV.val.Value = Encoding.ASCII.GetString(ReadArr, poz, num0 - poz);

                                    break;
                                }
                            case "MODEM_MODE":
                            case "MODEM_TCPPORTDATA":
                            case "MODEM_TCPPORTALARM":
                            case "MODEM_PORTCONFIG":
                            case "MODEM_TMP":
                            case "MODEM_CRC16":
                                {
                                    ushort num = BitConverter.ToUInt16(ReadArr, 6 + PrefectCommand.GetIndexModemParametr(PV.NameP2));
                                    PV.val.Value = num;
                                    break;
                                }
                            case "MODEM_TIMEOUTTCP":
                                {
                                    uint num = BitConverter.ToUInt32(ReadArr, 6 + PrefectCommand.GetIndexModemParametr(PV.NameP2));
                                    PV.val.Value = num;
                                    break;
                                }
                            case "MODEM":
                                {
                                    // Plain MODEM returns the raw payload, whose length is the
                                    // length byte at offset 5 minus 6 header bytes and 4 trailing
                                    // bytes.
                                    byte[] ARR = new byte[ReadArr[5] - 6 - 4];
                                    Array.Copy(ReadArr, 6, ARR, 0, ARR.Length);
                                    PV.val.Value = ARR;
                                    break;
                                }
                            default:
                                PV.val.Qualit = 4;
                                break;
                        }
                    }
                }
                else
                {
                    SetFilure(PVs, DateTime.Now);
                }
            }

            // The K group is read in requests of at most 30 channels each.
            int numParamsInQuery = 30;

            if (K.Count > 0)
            {
                // Values are assigned to paramsInQuery in list order. Sorting by channel number
                // lines the list up with the ascending bit order of the mask.
                K.Sort(new ComparerParametrs());
                DateTime dtParamRead = DateTime.Now;
                List<DeviceWork.ParamVal> paramsForRead = new List<DeviceWork.ParamVal>(K.ToArray(typeof(DeviceWork.ParamVal)) as DeviceWork.ParamVal[]);

                while (paramsForRead.Count > 0)
                {
                    List<DeviceWork.ParamVal> paramsInQuery = new List<DeviceWork.ParamVal>();
                    List<string> stringParamsInQuery = new List<string>();
                    // Moves up to 30 entries from the front of paramsForRead into this request.
                    while (true)
                    {
                        DeviceWork.ParamVal p = paramsForRead[0];
                        paramsInQuery.Add(p);
                        paramsForRead.Remove(p);
                        stringParamsInQuery.Add(p.NameP2);

                        if (paramsForRead.Count <= 0 || paramsInQuery.Count >= numParamsInQuery)
                            break;
                    }
                    byte[] paramsCommandArray = PrepeaRCurr(stringParamsInQuery.ToArray());
                    WriteArr = GetStreamData(paramsInQuery[0].NameP1, paramsCommandArray);

                    ReadArr = ComPort.SendArray(WriteArr);
                    // No reply: this batch is marked failed and the loop ends. The SetFilure after
                    // the loop marks the batches that were never sent.
                    if (ReadArr == null)
                    {
                        SetFilure(paramsInQuery.ToArray(), dtParamRead);
                        break;
                    }

                    // A reply with a different command byte, such as the 0 error reply, marks this
                    // batch with quality 4 and moves on to the next batch.
                    if (WriteArr[4] != ReadArr[4])
                    {
                        SetFilure(paramsInQuery.ToArray(), dtParamRead, 4);
                        continue;
                    }

                    // The length byte gives the value width: 10 bytes of framing plus 4 or 8 bytes
                    // per channel. Three channels give 22 for floats and 34 for doubles. Any other
                    // length gives quality 0x18.
                    int fullSize = 10 + paramsInQuery.Count * 4;
                    int halfSize = 10 + paramsInQuery.Count * 8;
                    int sizeOfParameter = 0;

                    if (ReadArr[5] == fullSize)
                        sizeOfParameter = 4;
                    else if (ReadArr[5] == halfSize)
                        sizeOfParameter = 8;
                    else
                    {
                        SetFilure(paramsInQuery.ToArray(), dtParamRead, 0x18);
                        continue;
                    }

                    // poz starts one width before offset 6, because it is advanced before each
                    // value is read.
                    int poz = 6 - sizeOfParameter;
                    foreach (DeviceWork.ParamVal p in paramsInQuery)
                    {
                        poz += sizeOfParameter;
                        // Channel number minus one, so paramNum 12 is K13, 19 is K20 and 28 is
                        // K29.
                        int paramNum = int.Parse(p.NameP2.Substring(1, p.NameP2.Length - 1)) - 1;
                        p.val = new ParametrValue() { Time = dtParamRead, Qualit = 192 };
                        switch (Model)
                        {
                            case 100:
                            case 260:
                            case 266:
                            case 297:
                                {
                                    // Models 100, 260, 266 and 297 read unsigned integers. The
                                    // last three divide them by 1000, so 4500 becomes 4.5.
                                    double val_ = BitConverter.ToUInt32(ReadArr, poz);
                                    if (Model == 260 || Model == 266 || Model == 297)
                                        val_ /= 1000d;
                                    p.val.Value = (float)val_;
                                    continue;
                                }

                            case 227:
                            case 295:
                            case 317:
                                // K13 on models 227, 295 and 317 carries a 16-bit code and 16-bit
                                // flags. Each set flag among the low four bits appends its own
                                // text, giving "<code> | <texts>".
                                if (paramNum == 12)
                                {
                                    ushort code = BitConverter.ToUInt16(ReadArr, poz);
                                    ushort flags = BitConverter.ToUInt16(ReadArr, poz + 2);
                                    StringBuilder sbFlags = new StringBuilder();
                                    if ((flags & 1) > 0) sbFlags.Append("Разряд батареи \r\n");
                                    if ((flags & 2) > 0) sbFlags.Append("Ошибка EEPROM \r\n");
                                    if ((flags & 4) > 0) sbFlags.Append("Сброс даты и всех счётчиков \r\n");
                                    if ((flags & 8) > 0) sbFlags.Append("Обратный поток \r\n");
                                    p.val.Value = string.Format("{0} | {1}", code, sbFlags);
                                    continue;
                                }
                                break;

                            case 279:
                            case 280:
                            case 289:
                            case 290:
                            case 308:
                                // K20 on these models is an unsigned counter. K29 on model 280 is
                                // rendered as a 32-bit binary string grouped by four, as in
                                // DecodeData.
                                if (paramNum == 19)
                                {
                                    p.val.Value = BitConverter.ToUInt32(ReadArr, poz);
                                    continue;
                                }
                                if (Model == 280 && paramNum == 28)
                                {
                                    uint in3=BitConverter.ToUInt32(ReadArr, poz);
                                    string s_uch = "";
                                    uint j1 = 0;
                                    for (int i1 = 0; i1 < 8; i1++)
                                    {
                                        for (int nibbleBit = 0; nibbleBit < 4; nibbleBit++)
                                        {
                                            if ((in3 & (1 << (int)j1)) != 0)
                                            {
                                                s_uch = "1" + s_uch;
                                            }
                                            else
                                            {
                                                s_uch = "0" + s_uch;
                                            }

                                            j1++;
                                        }
                                        s_uch = " " + s_uch;
                                    }
                                    p.val.Value = s_uch;
                                    continue;
                                }
                                break;
                        }

                        // Every other channel is a float or a double, chosen by the reply width.
                        if (sizeOfParameter == 4)
                            p.val.Value = BitConverter.ToSingle(ReadArr, poz);
                        else
                            p.val.Value = BitConverter.ToDouble(ReadArr, poz);
                    }
                }

                // Entries from batches never sent after a missing reply get quality 12.
                SetFilure(paramsForRead.ToArray(), dtParamRead);
            }

            // V group: one request covers all channels. Values come back in ascending channel
            // order at offset 6 + 4 * i2.
            if (R.Count > 0)
            {
                DeviceWork.ParamVal[] PV = (DeviceWork.ParamVal[])R.ToArray(typeof(DeviceWork.ParamVal));
                string[] param = new string[PV.Length];

                for (i = 0; i < PV.Length; i++)
                {
                    param[i] = PV[i].NameP2;
                }

                byte[] arr = PrepeaRCurr(param);
                WriteArr = GetStreamData(PVs[0].NameP1, arr);

                ReadArr = ComPort.SendArray(WriteArr);
                if (ReadArr != null)
                {
                    DateTime dtt = DateTime.Now;
                    ComparerParametrs CT = new ComparerParametrs();
                    R.Sort(CT);

                    int i2 = 0;
                    byte j = 0;
                    // Walks the mask bits in ascending order and gives the next sorted entry to
                    // each set bit. Two entries for the same channel set only one bit, so only the
                    // first of them gets a value. Channels at or above MaxChannel, or at 32 and
                    // above, are not assigned.
                    for (j = 0; j < MaxChannel && j < 32; j++) // маска каналов - 32 бита
                    {
                        if (((1 << j) & channelR) != 0)
                        {
                            DeviceWork.ParamVal x = (DeviceWork.ParamVal)R[i2];
                            x.val = new DeviceWork.ParametrValue();
                            x.val.Time = dtt;
                            float f = BitConverter.ToSingle(ReadArr, 6 + 4 * i2);
                            x.val.Value = f;
                            x.val.Qualit = 192;
                            i2++;
                        }
                    }
                }
                else
                {
                    for (i = 0; i < param.Length; i++)
                    {
                        ParametrValue Pv = new ParametrValue();
                        Pv.Time = DateTime.Now;
                        Pv.Qualit = 12;
                        ((DeviceWork.ParamVal)R[i]).val = Pv;
                    }
                    SetFilure(PVs, DateTime.Now);
                    return;
                }
            }

            // SABOT group: one command-only read. SABOT<n> takes reply byte 5 + n, so SABOT1 is
            // the first payload byte, at offset 6. A failure marks only these entries, with 12.
            if (SABOT.Count > 0)
            {
                byte[] arr = PrepeaRCurr("SABOT");
                WriteArr = GetStreamData(PVs[0].NameP1, arr);

                ReadArr = ComPort.SendArray(WriteArr);
                DateTime dtt = DateTime.Now;
                if (ReadArr != null)
                {
                    for (i = 0; i < SABOT.Count; i++)
                    {
                        DeviceWork.ParamVal x = (DeviceWork.ParamVal)SABOT[i];
                        x.val = new DeviceWork.ParametrValue();
                        x.val.Time = dtt;
                        x.val.Qualit = 192;

                        string s = x.NameP2.Substring("SABOT".Length, x.NameP2.Length - "SABOT".Length);
                        byte n = Convert.ToByte(s);
                        x.val.Value = ReadArr[5 + n];
                    }
                }
                else
                {
                    for (i = 0; i < SABOT.Count; i++)
                    {
                        DeviceWork.ParamVal x = (DeviceWork.ParamVal)SABOT[i];
                        x.val = new DeviceWork.ParametrValue();
                        x.val.Time = dtt;
                        x.val.Qualit = 12;
                        x.val.Value = null;
                    }
                }
            }

            // RN group: works like the V group, but entries are sorted by the number after two
            // characters and the values are 32-bit integers.
            if (RN.Count > 0)
            {
                DeviceWork.ParamVal[] PV = (DeviceWork.ParamVal[])RN.ToArray(typeof(DeviceWork.ParamVal));
                string[] param = new string[PV.Length];
                for (i = 0; i < PV.Length; i++)
                {
                    param[i] = PV[i].NameP2;
                }

                byte[] arr = PrepeaRCurr(param);
                WriteArr = GetStreamData(PVs[0].NameP1, arr);

                ReadArr = ComPort.SendArray(WriteArr);
                if (ReadArr != null)
                {
                    DateTime dtt = DateTime.Now;
                    ComparerMod CT = new ComparerMod();
                    RN.Sort(CT);
                    int i1;
                    int i2 = 0;
                    byte j;
                    for (j = 0; j < MaxChannel && j < 32; j++) // маска каналов - 32 бита
                    {
                        if (((1 << j) & channelRN) != 0)
                        {
                            DeviceWork.ParamVal x = (DeviceWork.ParamVal)RN[i2];
                            x.val = new DeviceWork.ParametrValue();
                            x.val.Time = dtt;

                            // Model 120 reads packed decimal: bytes 34 12 00 00 give "00001234",
                            // that is 1234. A nibble above 9 gives 0.
                            if (Model == 120)
                            {
                                try
                                {
                                    string bcdDigits = "";
                                    for (i1 = 0; i1 < 4; i1++)
                                    {
                                        bcdDigits = ReadArr[6 + 4 * i2 + i1].ToString("X2") + bcdDigits;
                                    }

                                    x.val.Value = uint.Parse(bcdDigits);
                                }
                                catch
                                {
                                    x.val.Value = 0u;
                                }
                            }
                            else
                                x.val.Value = BitConverter.ToUInt32(ReadArr, 6 + 4 * i2);
                            x.val.Qualit = 192;
                            i2++;
                        }
                    }
                }
                else
                {
                    for (i = 0; i < param.Length; i++)
                    {
                        ParametrValue Pv = new ParametrValue();
                        Pv.Time = DateTime.Now;
                        Pv.Qualit = 12;
                        ((DeviceWork.ParamVal)RN[i]).val = Pv;
                    }
                    SetFilure(PVs, DateTime.Now);
                }
            }
        }

        #endregion

        #region Перебор моделей
        /// <summary>
        /// Изменяет значения переменных реализующих каналы
        /// </summary>
        public override int Model
        {
            // Setting Model also sets MaxChannel and nRecMax and, for models 311 and 313, creates
            // modem_pulsar. Unlisted models get MaxChannel 0 and keep the previous nRecMax.
            get
            {
                return base.Model;
            }
            set
            {
                base.Model = value;

                switch (value)
                {
                    case 98:
                    case 132:
                    case 196:
                    case 197:
                    case 198:
                    case 25088:
                        MaxChannel = 1;
                        nRecMax = 0x08;
                        break;

                    case 205:
                        MaxChannel = 3;
                        nRecMax = 0x08;
                        break;

                    case 275:
                        MaxChannel = 2;
                        nRecMax = 0x08;
                        break;

                    case 12:
                    case 14:
                    case 100:
                    case 102:
                    case 103:
                    case 148:
                        MaxChannel = 10;
                        nRecMax = 57;
                        break;

                    case 99:
                    case 101:
                        MaxChannel = 16;
                        nRecMax = 57;
                        break;

                    case 112:
                        MaxChannel = 256;
                        nRecMax = 57;
                        break;

                    case 145:
                    case 154:
                    case 166:
                        MaxChannel = 2;
                        nRecMax = 57;
                        break;

                    case 153:
                    case 180:
                    case 226:
                        MaxChannel = 4;
                        nRecMax = 57;
                        break;

                    case 252:
                        MaxChannel = 8;
                        nRecMax = 57;
                        break;

                    case 299:
                        MaxChannel = 5;
                        nRecMax = 18;
                        break;

                    case 313:
                        // Setting Model to 311 or 313 creates a new ModemPulsar4K each time.
                        modem_pulsar = new ModemPulsar4K();
                        MaxChannel = 3;
                        nRecMax = 57;
                        break;

                    case 311:
                        modem_pulsar = new ModemPulsar4K();
                        MaxChannel = 4;
                        nRecMax = 57;
                        break;

                    case 172:
                        MaxChannel = 6;
                        nRecMax = 57;
                        break;

                    case 120:
                    case 171:
                        MaxChannel = 25;
                        nRecMax = 57;
                        break;

                    case 179:
                        MaxChannel = 32;
                        nRecMax = 50;
                        break;

                    case 192:
                    case 264:
                    case 271:
                    case 272:
                    case 279:
                    case 280:
                    case 289:
                    case 290:
                    case 308:
                        MaxChannel = 32;
                        nRecMax = 5;
                        break;

                    case 227:
                    case 295:
                        MaxChannel = 19;
                        nRecMax = 5;
                        break;

                    case 260:
                    case 266:
                    case 297:
                        MaxChannel = 18;
                        nRecMax = 5;
                        break;

                    case 317:
                        MaxChannel = 13;
                        nRecMax = 18;
                        break;

                    default:
                        MaxChannel = 0;
                        break;
                }
            }
        }
        #endregion

        /// <summary>
        /// Orders ParamVal entries by the number after the first character of NameP2, so K3 sorts
        /// before K12, unlike string order. A name whose remainder is not a number throws, and
        /// ArrayList.Sort reports that as an InvalidOperationException.
        /// </summary>
        private class ComparerParametrs : IComparer
        {
            #region IComparer Members

            public int Compare(object x, object y)
            {
                DeviceWork.ParamVal par1 = (DeviceWork.ParamVal)x;
                DeviceWork.ParamVal par2 = (DeviceWork.ParamVal)y;

                int n1 = Convert.ToInt32(par1.NameP2.Substring(1, par1.NameP2.Length - 1));
                int n2 = Convert.ToInt32(par2.NameP2.Substring(1, par2.NameP2.Length - 1));
                return n1 - n2;
            }
            #endregion
        }

        /// <summary>
        /// Same as ComparerParametrs, but skips two characters, for RN&lt;n&gt; names.
        /// </summary>
        private class ComparerMod : IComparer
        {
            #region IComparer Members

            public int Compare(object x, object y)
            {
                DeviceWork.ParamVal par1 = (DeviceWork.ParamVal)x;
                DeviceWork.ParamVal par2 = (DeviceWork.ParamVal)y;

                int n1 = Convert.ToInt32(par1.NameP2.Substring(2, par1.NameP2.Length - 2));
                int n2 = Convert.ToInt32(par2.NameP2.Substring(2, par2.NameP2.Length - 2));
                return n1 - n2;
            }
            #endregion
        }

        /// <summary>
        /// Writes one parameter and returns the device's verdict. NameP1 is kept in NetAdr for
        /// read-modify-write bits, the value is converted to text, and NameP2 is upper-cased, with
        /// J turned into V on model 103. B, P, QE1..QE4, and names containing MOD on models other
        /// than 252 are not written; their result has no fields set here. Otherwise PrepeaWCurr
        /// builds the body, and a null body gives quality 12.
        /// </summary>
        public override DeviceWork.ParametrValue NewCurrPar(string NameP1, string NameP2, string NameP3, string NameP4, string NameP5, object NewValue)
        {
            NetAdr = NameP1;
            NewValue = NewValue.ToString();

            string str = NameP2.ToUpper();

            if (Model == 103)
            {
                if (str[0].ToString() == "J")
                {
                    str = "V" + str.Substring(1, str.Length - 1);
                }
            }

            NameP2 = str;

            DeviceWork.ParametrValue RetPV;
            RetPV = new DeviceWork.ParametrValue();

            byte[] arval;

            if (NameP2 != "B" && NameP2 != "P" && (NameP2.IndexOf("MOD", 0, NameP2.Length) < 0 || Model == 252) && (NameP2 != "QE1" && NameP2 != "QE2" && NameP2 != "QE3" && NameP2 != "QE4"))
            {
                arval = PrepeaWCurr(NameP2, NewValue);
                if (arval == null)
                {
                    return new DeviceWork.ParametrValue() { Time = DateTime.Now, Qualit = 12 };
                }

                // Before writing parameter 2, these models first get a fixed 12-byte command. No
                // reply gives 12 and an error reply gives 4, and in both cases the write itself is
                // not attempted.
                if (NameP2 == "NPARAM2" || NameP2 == "NPARAM02")
                {
                    if (Model == 192 ||
                        Model == 271 ||
                        Model == 227 ||
                        Model == 295 ||
                        Model == 260 ||
                        Model == 297 ||
                        Model == 264 ||
                        Model == 98 ||
                        Model == 266 ||
                        Model == 289 ||
                        Model == 279 ||
                        Model == 280 ||
                        Model == 308)
                    {
                        //модели которым обязательно нужно сначало записать команду сброса
                        byte[] reset = new byte[12] { 0x0B, 0x00, 0xF2, 0xE7, 0xD2, 0x0A, 0x1F, 0xEB, 0x8C, 0xA9, 0x54, 0xAB };
                        WriteArr = GetStreamData(NameP1, reset);
                        ReadArr = ComPort.SendArray(WriteArr);
                        if (ReadArr == null)
                        {
                            RetPV.Time = DateTime.Now;
                            RetPV.Qualit = 12;
                            return RetPV;
                        }

                        if (ReadArr[4] == 0)// сообщение об ошибке
                        {
                            RetPV.Time = DateTime.Now;
                            RetPV.Qualit = 4;
                            return RetPV;
                        }
                    }
                }

                WriteArr = GetStreamData(NameP1, arval);

                ReadArr = ComPort.SendArray(WriteArr);

                if (ReadArr != null)
                {
                    // A refused write with command 0x03 or 0x23 is retried once with the 8-byte
                    // form from PrepeaWCurrDouble. The reply to the retry is the one decoded
                    // below.
                    if (ReadArr[4] == 0)
                    {
                        if (WriteArr[4] == 0x03 || WriteArr[4] == 0x23)
                        {
                            arval = PrepeaWCurrDouble(NameP2, NewValue);
                            WriteArr = GetStreamData(NameP1, arval);
                            ReadArr = ComPort.SendArray(WriteArr);
                        }
                    }
                }

                RetPV.Time = DateTime.Now;
                if (ReadArr != null)
                {
                    RetPV.Value = NewValue;
                    // The unboxing cast requires element 0 to be a boxed int, which the
                    // acknowledgement branches of DecodeData produce.
                    RetPV.Qualit = (int)(DecodeData(ReadArr, NameP2))[0];
                }
                else
                    RetPV.Qualit = 12;
            }

            return RetPV;
        }
        #region Перебираем
        /// <summary>
        /// Reads the four bytes in BitConverter's host byte order, low byte first on little-endian
        /// machines. Every float field of the protocol goes through it.
        /// </summary>
        protected float Tofloat(byte[] Arr)
        {
            float ret = BitConverter.ToSingle(Arr, 0);
            return ret;
        }

        private byte[] FloatToBytes(float val)
        {
            return BitConverter.GetBytes(val);
        }

        /// <summary>
        /// Six-byte date in the same order ByteToDate reads. The year is stored as year - 2000, so
        /// years outside 2000..2255 wrap in the byte cast.
        /// </summary>
        private byte[] DateTimeToByte(DateTime dt)
        {
            return new byte[]{ (byte)(dt.Year - 2000),
               (byte)dt.Month, (byte)dt.Day, (byte)dt.Hour, (byte)dt.Minute,
               (byte)dt.Second };
        }

        #region Архив

        /// <summary>
        /// Delegates entirely to the base class.
        /// </summary>
        public override void GetArhPars(DeviceWork.ParamValArh[] PVs)
        {
            base.GetArhPars(PVs);
        }

        /// <summary>
        /// Reads the archive values of one channel between DateStart and DateEnd. Model 100 uses
        /// its own 0x10 request. The other models round the range to whole steps, clip its end to
        /// the device clock and request it in chunks. Chunk results are returned as an ArrayList of
        /// ParametrValue. Otherwise the result is a ParametrValue holding a quality: 2097152 for an
        /// empty range and 12 for no reply.
        /// </summary>
        public override object GetArhPar(string NameP1, string NameP2, string NameP3, string NameP4, string NameP5, DateTime DateStart, DateTime DateEnd)
        {
            DeviceWork.ParametrValue pv;
            byte[] arr;

            if (Model == 100)
            {
                // Model 100 body: command 0x10, channel mask at 2..5 and the archive type from
                // NameP3 at 6..7. The reply's first decoded element is cast to an ArrayList.
                byte[] channel = GetChackChannel(NameP2);
                ushort ntype = Convert.ToUInt16(NameP3);
                arr = new byte[8];
                arr[0] = 0x10;
                Array.Copy(channel, 0, arr, 2, channel.Length);
                byte[] ntypearr = BitConverter.GetBytes(ntype);
                Array.Copy(ntypearr, 0, arr, 6, ntypearr.Length);

                WriteArr = GetStreamData(NameP1, arr);

                ReadArr = ComPort.SendArray(WriteArr);
                if (ReadArr != null)
                {
                    ArrayList v_arr = (ArrayList)DecodeData(ReadArr, NameP2)[0];
                    return v_arr;
                }
                else
                {
                    pv = new DeviceWork.ParametrValue();
                    pv.Time = DateTime.Now;
                    pv.Qualit = 12;
                    return pv;
                }
            }
            else
            {
                int TypeArh = Convert.ToInt32(NameP3);
                // The start rounds up and the end rounds down to whole steps (1 hour, 2 day, 3
                // month). An hourly range from 10:15 to 13:40 becomes 11:00 to 13:00.
                DateTime Date1 = RoundDate(DateStart, TypeArh, true);
                DateTime Date2 = RoundDate(DateEnd, TypeArh, false);

                if (Date1 <= Date2)
                {
                    // pv.Value must be a DateTime here. The end is clipped to the rounded device
                    // clock when the clock is earlier.
                    pv = GetCurrPar(NameP1, "D", "", "", "");

                    if (pv.Qualit == 192)
                    {
                        DateTime Date = (DateTime)pv.Value;

                        if (Date < Date2)
                        {
                            Date2 = RoundDate(Date, TypeArh, false);
                        }

                        if (Date1 <= Date2)
                        {
                            DeviceWork.ParametrValue dd = null;
                            // Models 120, 112 and 171 first read a Mod_<n> value for the channel.
                            // Model 171 maps channel n to n / 2 + n % 2, so channels 3 and 4 both
                            // use Mod_2 and channel 5 uses Mod_3. A quality other than 20000 or
                            // 192 is returned at once.
                            if (Model == 120 || Model == 112 || Model == 171)
                            {
                                int ii = FindParamIndex(NameP2);
                                if (ii >= 0)
                                {
                                    if (Model == 171)
                                    {
                                        int j;
                                        ii = Math.DivRem(ii, 2, out j) + j;
                                    }

                                    dd = GetCurrPar(NameP1, "Mod_" + ii, string.Empty, string.Empty, string.Empty);

                                    if (dd.Qualit != 20000 && dd.Qualit != 192)
                                        return dd;
                                }
                            }

                            ArrayList Ret;
                            // ER, the event archive: requests repeat from Date1 to Date2, and
                            // events inside the range are kept. The next request starts one second
                            // after the last event. The loop stops when a reply has no events or
                            // its last event lies outside the range. A result that is not a list
                            // is returned as it is, and no reply gives quality 12.
                            if (NameP2 == "ER")
                            {
                                Ret = new ArrayList();
                                ArrayList Event = null;

                                do
                                {
                                    arr = PrepeaRArh(NameP2, Date1, Date2);
                                    WriteArr = GetStreamData(NameP1, arr);

                                    ReadArr = ComPort.SendArray(WriteArr);
                                    if (ReadArr != null)
                                    {
                                        object[] dt1 = DecodeData(ReadArr, NameP2);
                                        object dt0 = dt1[0];
                                        if (dt0 is ArrayList)
                                        {
                                            Event = (ArrayList)dt0;

                                            if (Event.Count > 0)
                                            {
                                                for (int i = 0; i < Event.Count; i++)
                                                {
                                                    DeviceWork.ParametrValue PV1 = (DeviceWork.ParametrValue)Event[i];

                                                    if (PV1.Time >= Date1 && PV1.Time <= Date2)
                                                    {
                                                        Ret.Add(Event[i]);
                                                    }
                                                }
                                                DeviceWork.ParametrValue PV2 = (DeviceWork.ParametrValue)Event[Event.Count - 1];
                                                if (PV2.Time < Date1)
                                                    return Ret;
                                                else if (PV2.Time > Date2)
                                                    return Ret;
                                                else
                                                {
                                                    Date1 = PV2.Time.AddSeconds(1);
                                                }

                                            }
                                            else
                                            {
                                                return Ret;
                                            }
                                        }
                                        else
                                        {
                                            return dt0;
                                        }
                                    }
                                    else
                                    {
                                        pv = new DeviceWork.ParametrValue();
                                        pv.Time = DateTime.Now;
                                        pv.Qualit = 12;
                                        return pv;
                                    }
                                } while (Event.Count > 0);
                            }

                            // The request uses NameP2's channel mask, or, when NameP5 is set, the
                            // comma-separated names in NameP5. Decoding still uses NameP2's
                            // channel number.
                            byte[] channel = GetChackChannel(NameP2);
                            uint nchannel = BitConverter.ToUInt32(channel, 0);
                            DateTime Date1New = Date1;
                            DateTime Date2New;

                            ArrayList Big = new ArrayList();

                            do
                            {
                                //Количество записей
                                int numrec = CountRecArh(ref Date1New, ref Date2, ref TypeArh);
                                if (numrec > nRecMax)
                                {
                                    Date2New = GetMaxDateArhiv(ref Date1New, ref TypeArh);
                                    numrec = nRecMax;
                                }
                                else
                                {
                                    Date2New = Date2;
                                }

                                if (NameP5 == "")
                                {
                                    arr = PrepeaRArh(NameP2, TypeArh, Date1New, Date2New);
                                }
                                else
                                {
                                    string[] NameP2New = NameP5.Split(',');
                                    arr = PrepeaRArh(NameP2New, TypeArh, Date1New, Date2New);
                                }

                                WriteArr = GetStreamData(NameP1, arr);
                            
                                ReadArr = ComPort.SendArray(WriteArr);
                                if (ReadArr != null)
                                {
                                    object t1 = DecodeData(ReadArr, NameP2)[0];
                                    if (t1 is ArrayList)
                                    {
                                        Big.AddRange((ArrayList)t1);
                                        if (dd != null)
                                        {
                                            // With a Mod reading, every record gathered so far
                                            // gets quality 20000 if that reading was not 192.
                                            // Otherwise, records timed more than one hour after
                                            // the Mod value get 38080.
                                            foreach (object o in Big)
                                            {
                                                DeviceWork.ParametrValue value = (DeviceWork.ParametrValue)o;
                                                if (dd.Qualit != 192) value.Qualit = 20000;
                                                else if (value.Qualit == 192 && value.Time.AddHours(-1) > (DateTime)dd.Value) value.Qualit = 38080;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        pv = new DeviceWork.ParametrValue();
                                        pv.Time = DateTime.Now;
                                        // A decode that gives no list returns its first element as
                                        // the quality, for example 4 from an unknown reply code.
                                        pv.Qualit = (int)t1;
                                        return pv;
                                    }
                                }
                                else
                                {
                                    // A missing reply after earlier chunks returns the records
                                    // gathered so far. A missing first reply gives quality 12.
                                    if (Big.Count == 0)
                                    {
                                        pv = new DeviceWork.ParametrValue();
                                        pv.Time = DateTime.Now;
                                        pv.Qualit = 12;
                                        return pv;
                                    }
                                    else
                                    {
                                        return Big;
                                    }
                                }

                                Date1New = AddDateTime(Date1New, TypeArh, numrec + 1);

                            } while (Date1New <= Date2);

                            return Big;
                        }
                        else
                        {
                            pv = new DeviceWork.ParametrValue();
                            pv.Time = DateTime.Now;
                            // 2097152 is 0x200000, the same quality ParsePacket gives NaN values.
                            // Here it marks a range left with no whole step after clipping.
                            pv.Qualit = 2097152;
                            return pv;
                        }
                    }
                    else
                    {
                        pv = new DeviceWork.ParametrValue();
                        pv.Time = DateTime.Now;
                        pv.Qualit = 12;
                        return pv;
                    }
                }
                else
                {
                    pv = new DeviceWork.ParametrValue();
                    pv.Time = DateTime.Now;
                    pv.Qualit = 2097152;
                    return pv;
                }
            }
        }

        /// <summary>
        /// Rounds to the step of TypeArh. A start is moved up to the next whole step whenever any
        /// smaller field is non-zero, and an end is cut down. Types other than 1..3 return the time
        /// unchanged.
        /// </summary>
        private DateTime RoundDate(DateTime Dt, int TypeArh, bool BeginInterval)
        {
            DateTime dt;
            switch (TypeArh)
            {
                case 1:
                    dt = new DateTime(Dt.Year, Dt.Month, Dt.Day, Dt.Hour, 0, 0);

                    if (BeginInterval == true && (Dt.Minute > 0 || Dt.Second > 0 || Dt.Millisecond > 0))
                    {
                        dt = dt.AddHours(1);
                    }

                    return dt;


                case 2:
                    dt = new DateTime(Dt.Year, Dt.Month, Dt.Day, 0, 0, 0);
                    if (BeginInterval == true && (Dt.Hour > 0 || Dt.Minute > 0 || Dt.Second > 0 || Dt.Millisecond > 0))
                    {
                        dt = dt.AddDays(1);
                    }

                    return dt;

                case 3:
                    dt = new DateTime(Dt.Year, Dt.Month, 1, 0, 0, 0);
                    if (BeginInterval == true && (Dt.Day > 1 || Dt.Hour > 0 || Dt.Minute > 0 || Dt.Second > 0 || Dt.Millisecond > 0))
                    {
                        dt = dt.AddMonths(1);
                    }

                    return dt;

            }
            return Dt;
        }

        /// <summary>
        /// Moves dt by nRecord archive steps. Unknown types return dt unchanged, so callers then
        /// give every value the same time.
        /// </summary>
        protected DateTime AddDateTime(DateTime dt, int TypArh, int nRecord)
        {
            switch (TypArh)
            {
                case 1:
                    return dt.AddHours(nRecord);

                case 2:
                    return dt.AddDays(nRecord);

                case 3:
                    return dt.AddMonths(nRecord);
            }
            return dt;
        }

        /// <summary>
        /// End of a full chunk: nRecMax steps after dt, so the chunk spans nRecMax + 1 records.
        /// </summary>
        private DateTime GetMaxDateArhiv(ref DateTime dt, ref int TypeArh)
        {
            switch (TypeArh)
            {
                case 1:
                    return dt.AddHours(nRecMax);

                case 2:
                    return dt.AddDays(nRecMax);

                case 3:
                    return dt.AddMonths(nRecMax);
            }
            return dt;
        }

        /// <summary>
        /// Builds a 32-bit mask with bit n - 1 set for each name. Both branches drop exactly one
        /// leading character, for K or V, so RN names must be rewritten first. The mask is returned
        /// as four bytes in host order, for body bytes 2..5. K0 sets bit 31 and K33 sets bit 0,
        /// because C# masks int shift counts to five bits. A number above 255 throws.
        /// </summary>
        protected virtual byte[] GetChackChannel(string[] param)
        {
            uint chanAll = 0;
            string ksab;
            byte n;
            for (int j = 0; j < param.Length; j++)
            {
                if (param[j].IndexOf("K") >= 0)
                    ksab = param[j].Substring("K".Length, param[j].Length - "K".Length);
                else
                    ksab = param[j].Substring("V".Length, param[j].Length - "V".Length);

                n = Convert.ToByte(ksab);
                chanAll |= (uint)((1) << (n - 1));
            }

            byte[] retArr = BitConverter.GetBytes(chanAll);

            return retArr;

        }

        /// <summary>
        /// Single-name form of the mask builder.
        /// </summary>
        protected virtual byte[] GetChackChannel(string param)
        {
            string[] param1 = new string[1];
            param1[0] = param;
            return GetChackChannel(param1);
        }

        /// <summary>
        /// Event archive body: the command from PrefectCommand, a byte at index 1 that
        /// GetStreamData overwrites with the frame length, then the start and end as six date bytes
        /// each. Other names give null.
        /// </summary>
        private byte[] PrepeaRArh(string Name2, DateTime DateStart, DateTime DateEnd)
        {
            if (Name2 == "ER")
            {
                byte[] d01 = DateTimeToByte(DateStart);
                byte[] d02 = DateTimeToByte(DateEnd);
                List<byte> Ret = new List<byte>();
                Ret.Add(PrefectCommand.GetRArhComm(Name2, Model));
                Ret.Add(0x16);
                Ret.AddRange(d01);
                Ret.AddRange(d02);
                return Ret.ToArray();
            }

            return null;
        }

        private byte[] PrepeaRArh(string Name2, int TypeArh, DateTime DateStart, DateTime DateEnd)
        {
            string[] param = new string[1];
            param[0] = Name2;

            return PrepeaRArh(param, TypeArh, DateStart, DateEnd);
        }

        /// <summary>
        /// Channel archive body of 20 bytes: command, placeholder, channel mask at 2..5, archive
        /// type at 6..7, start at 8..13 and end at 14..19. DecodeData's 0x6 branch reads the type
        /// back from frame bytes 10..11, which are these body bytes 6..7.
        /// </summary>
        private byte[] PrepeaRArh(string[] Name2, int TypeArh, DateTime DateStart, DateTime DateEnd)
        {
            byte[] Ret = new byte[20];

            byte[] channel = GetChackChannel(Name2);

            byte[] d01 = DateTimeToByte(DateStart);
            byte[] d02 = DateTimeToByte(DateEnd);
            ushort arhnum = (ushort)TypeArh;
            byte[] ttarhum = BitConverter.GetBytes(arhnum);

            Ret[0] = PrefectCommand.GetRArhComm("K", Model);
            Array.Copy(channel, 0, Ret, 2, channel.Length);
            Array.Copy(ttarhum, 0, Ret, 2 + channel.Length, ttarhum.Length);
            Array.Copy(d01, 0, Ret, 2 + channel.Length + ttarhum.Length, d01.Length);
            Array.Copy(d02, 0, Ret, 2 + channel.Length + ttarhum.Length + d01.Length, d02.Length);

            return Ret;
        }

        /// <summary>
        /// Counts archive records from Date1 to Date2. Hours and days count both ends and drop
        /// partial steps, so 0:00..12:00 hourly gives 13. Months count steps while still below
        /// Date2, so from the 1st of one month to the 1st two months later gives 2. Unknown types
        /// give 0.
        /// </summary>
        private int CountRecArh(ref DateTime Date1, ref DateTime Date2, ref int TypeArh)
        {
            TimeSpan TS;

            switch (TypeArh)
            {
                case 1:
                    TS = Date2 - Date1;
                    int min = (int)TS.TotalHours;
                    return min + 1;

                case 2:
                    TS = Date2 - Date1;
                    int min1 = (int)TS.TotalDays;
                    return min1 + 1;

                case 3:
                    int nrec = 0;
                    DateTime Date3 = Date1;
                    while (Date3 < Date2)
                    {
                        Date3 = Date3.AddMonths(1);
                        nrec++;
                    }

                    return nrec;
            }
            return 0;
        }

        #endregion
        #endregion

        #region Очки Варьете
        /// <summary>
        /// Writes a batch. For models 311 and 313, G44 and G251 names go to modem_pulsar with its
        /// FindE swapped in, and every other entry is collected. Model 252 writes non-MODEM names
        /// through NewCurrPar, and writes all MODEM_* names together in one modem-block write with
        /// command 70. Other models pass the collected entries to the base class and return its
        /// result. New values come from each entry's val.Value, which is replaced by the write
        /// result.
        /// </summary>
        public override DeviceWork.ParametrValue[] NewCurrPars(DeviceWork.ParamVal[] PVs)
        {            
            List<DeviceWork.ParametrValue> Pvals = new List<DeviceWork.ParametrValue>();
            List<DeviceWork.ParamVal> ModemList = new List<DeviceWork.ParamVal>();

            for (int i = 0; i < PVs.Length; i++)
            {
                if ((Model == 311 || Model == 313) && ((PVs[i].NameP2.IndexOf("G44") == 0) || (PVs[i].NameP2.IndexOf("G251") == 0)))
                {
                    modem_pulsar.InfoGetBytes = this.InfoGetBytes;
                    modem_pulsar.InfoSendBytes = this.InfoSendBytes;
                    modem_pulsar.ComPort = this.ComPort;
                    ComPort.FindE = new SerialTepl.FindEnd(modem_pulsar.FindE);
                    PVs[i].val = modem_pulsar.NewCurrPar(PVs[i].NameP1, PVs[i].NameP2, "", "", "", PVs[i].val.Value);
                    ComPort.FindE = new SerialTepl.FindEnd(this.FindE);
                    continue;
                }
                
                // Despite its name, this list holds every entry that was not written through
                // modem_pulsar.
                ModemList.Add(PVs[i]);
            }

            if (Model == 252)
            {
                List<DeviceWork.ParamVal> Mdm = new List<DeviceWork.ParamVal>();
                // For model 252 this loop covers all of PVs, since no entry took the modem_pulsar
                // branch above.
                foreach (DeviceWork.ParamVal PV in PVs)
                {
                    if (PV.NameP2.IndexOf("MODEM") == 0)
                    {
                        Mdm.Add(PV);
                    }
                    else
                        PV.val = NewCurrPar(PV.NameP1, PV.NameP2, "", "", "", PV.val.Value);
                }
                if (Mdm.Count > 0)
                {
                    DeviceWork.ParamVal[] PVAL = new DeviceWork.ParamVal[1];
                    PVAL[0] = new DeviceWork.ParamVal();
                    PVAL[0].NameP1 = Mdm[0].NameP1;
                    PVAL[0].NameP2 = "MODEM";
                    // The current block is read first, so fields that are not being written keep
                    // their values.
                    GetCurrPars(PVAL);
                    if (PVAL[0].val.Qualit == 192)
                    {
                        List<byte> LT = new List<byte>();
                        LT.Add(70);
                        LT.Add(0);
                        byte[] arr = (byte[])PVAL[0].val.Value;
                        foreach (DeviceWork.ParamVal PV in Mdm)
                        {
                            // The offsets index the payload block returned for MODEM, so no 6-byte
                            // header is added here, unlike in GetCurrPars.
                            int i1 = PrefectCommand.GetIndexModemParametr(PV.NameP2);
                            switch (PV.NameP2.Trim())
                            {
                                case "MODEM_HEAD":
                                case "MODEM_ID":
                                case "MODEM_LoginGPRS":
                                case "MODEM_PasswordGPRS":
                                case "MODEM_APNGPRS":
                                case "MODEM_IPTCPSERVER":
                                case "MODEM_IPTCPSERVERALARM":
                                    // The text is copied at its offset, and the rest of its
                                    // 32-byte field is filled with zeros.
                                    byte[] arval0 = Encoding.ASCII.GetBytes(PV.val.Value.ToString());
                                    Array.Copy(arval0, 0, arr, i1, arval0.Length);
                                    for (int j = i1 + arval0.Length; j < i1 + 32; j++)
                                    {
                                        arr[j] = 0;
                                    }
                                    break;
                                case "MODEM_MODE":
                                case "MODEM_TCPPORTDATA":
                                case "MODEM_TCPPORTALARM":
                                case "MODEM_PORTCONFIG":
                                case "MODEM_TMP":
                                case "MODEM_CRC16":
                                    // Unboxing casts: the value must be a boxed ushort here, and a
                                    // boxed uint for MODEM_TIMEOUTTCP below, or
                                    // InvalidCastException is thrown.
                                    ushort val3 = (ushort)PV.val.Value;
                                    arval0 = BitConverter.GetBytes(val3);
                                    Array.Copy(arval0, 0, arr, i1, arval0.Length);
                                    break;
                                case "MODEM_TIMEOUTTCP":
                                    uint val2 = (uint)PV.val.Value;
                                    arval0 = BitConverter.GetBytes(val2);
                                    Array.Copy(arval0, 0, arr, i1, arval0.Length);
                                    break;
                                default:
                                    PV.val.Qualit = 4;
                                    break;
                            }
                        }
                        // Body: command 70, a placeholder for the length byte, then the whole
                        // patched block.
                        LT.AddRange(arr);
                        WriteArr = GetStreamData(Mdm[0].NameP1, LT.ToArray());
                        ReadArr = ComPort.SendArray(WriteArr);
                        DateTime dtpar = DateTime.Now;
                        foreach (DeviceWork.ParamVal PV in Mdm)
                        {
                            PV.val.Time = dtpar;
                            // Only the presence of a reply is checked; its contents are not
                            // decoded.
                            if (ReadArr == null)
                            {
                                PV.val.Qualit = 12;
                            }
                            else
                            {
                                PV.val.Qualit = 192;
                            }
                        }
                    }
                    else
                    {
                        foreach (DeviceWork.ParamVal PV in Mdm)
                        {
                            PV.val = new DeviceWork.ParametrValue();
                            PV.val.Time = PVAL[0].val.Time;
                            PV.val.Qualit = PVAL[0].val.Qualit;
                        }
                    }
                }
            }
            else
            {
                return base.NewCurrPars(ModemList.ToArray());
            }
            foreach (DeviceWork.ParamVal PV in PVs) Pvals.Add(PV.val); // результаты записи, а не исходные значения
            return Pvals.ToArray();
        }
        #endregion
    }
}
