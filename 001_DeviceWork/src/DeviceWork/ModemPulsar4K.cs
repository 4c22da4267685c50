/*
 * Reads and writes parameters of a modem over a serial link, where each parameter is named as text
 * like "G251P12" (group 251, parameter 12). GetCurrPar and NewCurrPar are the entry points. They
 * parse the name with ParseCommand, build a frame with PrepeaRead or PrepeaWrite sized by
 * GetLenParametr, send it through ComPort.SendArray, and decode the reply with ParseReadBytes.
 * FindE decides from the data received so far whether a reply is complete, and it reads the shared
 * WriteArr to learn what was sent, so WriteArr must hold the current request. A write is confirmed
 * by reading the value back, and reading G251P12 pulls a text log in chunks through ReadLogFram.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SerialTepl;
using SerialObbelix;

namespace DeviceWork
{
    /// <summary>
    /// Works through the members inherited from DeviceBase: WriteArr holds the last frame sent,
    /// ReadArr the last reply, and ComPort the link used for sending.
    /// </summary>
    public class ModemPulsar4K:DeviceBase
    {
        private const Byte Group1 = 44;
        /// <summary>
        /// ParseReadBytes matches this value as the group byte of replies to group 44 requests;
        /// replies to group 251 are matched as 0xFB, which is the same number.
        /// </summary>
        private const Byte Group1AnsweRead = 0x90;
        private const Byte Group2 = 251;
        /// <summary>
        /// Offset of the payload inside every frame, right after the four header bytes FF FA, group
        /// and parameter.
        /// </summary>
        private Byte IndexParametr = 4;
        /// <summary>
        /// Last byte of every frame built here; FindE checks the reply byte at position minarrlen-1
        /// against it.
        /// </summary>
        private Byte EndByte = 0xF0;
        /// <summary>
        /// Set by NewCurrPar just before sending, so FindE can measure how long an empty reply to a
        /// write has been waited for.
        /// </summary>
        private DateTime SendDatetime;
        /// <summary>
        /// Returns the payload size in bytes for a group and parameter, and 0 for any unlisted
        /// pair, so such a frame is just the 6 bytes of header and tail. Every frame length in this
        /// class is 6 plus this value.
        /// </summary>
        protected Byte GetLenParametr(Byte Ngr,Byte nParam)
        {
            switch (Ngr)
            {
                case 44:
                    {
                        switch (nParam) 
                        {
                            case 1:return 4;
                            case 2:
                            case 3:
                            case 4:
                                return 1;
                            default :return 0;                            
                        }                       
                    }
                   
                case 251:
                    {
                        switch (nParam)
                        {
                            case 1:
                            case 9:
                            case 13:   
                            case 14:
                            case 15:
                            case 16:
                            case 38:
                            case 41:
                            case 48:
                            case 49:
                                return 1;
                            //string 32
                            case 2:
                            case 3:
                            case 4:
                            case 11:
                            case 19:
                            case 20:
                            case 21:
                            case 22:
                            case 23:
                            case 24:
                            case 25:
                            case 26:
                            case 27:return 32;
                            //string 18
                            case 5:
                            case 6:
                            case 7:
                            case 18:
                            case 43:
                            case 51:
                            case 52:
                                     
                                return 18;
                            //2 byte
                            case 8:
                            case 10:
                            case 17:
                            case 28:
                            case 29:
                            case 30:
                            case 33:
                            case 34:
                            case 36:
                            case 37:
                            case 44:
                            case 53:
                            case 54: return 2;
                            //4 byte
                            case 12:
                            case 42:
                            case 45:
                            case 46:
                            case 47:
                            case 50: return 4;
                            //16 bytes
                            case 31:
                                return 16;
                            //7 bytes
                            case 39:
                                return 7;
                            //6*12 byte
                            case 32:
                                // The result is cast to Byte, so six neighbour records must fit in
                                // 255 bytes.
                                return (Byte)(6*NeighborOneCellInfo.LenData);
                            //info about power for year
                            case 40:
                                // Fixed size used for read frames; FindE computes the real reply
                                // length for this parameter from the record count in the reply.
                                return 100;
                            case 35://sendatasoft
                                return 6;
                                
                        }
                        // Unlisted group 251 parameters fall out of the switch and get 0 from the
                        // return below.
                        break;
                    }
            }
            return 0;           
        }
        /// <summary>
        /// Splits a name like "G251P12": the first character is skipped, the digits up to 'P'
        /// become the group and the rest becomes the parameter. A missing 'P', non-digits or a
        /// number above 255 throw, and the catch turns that into false with both outputs set to 0.
        /// </summary>
        protected Boolean ParseCommand(String parm,out Byte nGroup,out Byte nParametr)
        {
            try
            {
            Int32 indexpost=parm.IndexOf("P");
            nGroup=Byte.Parse(parm.Substring(1,indexpost-1));
            nParametr=Byte.Parse(parm.Substring(indexpost+1,parm.Length-indexpost-1));
            return true;
            }
            catch
            {
                nGroup=0;
                nParametr=0;
                return false;
            }
        }
        /// <summary>
        /// Returns 0 when the reply in sbOut is judged complete and 1 while more data is needed;
        /// sbIn is not read. Each received char is stored as a byte in ReadArr, so any char above
        /// 255 makes Convert.ToByte throw.
        /// </summary>
        public override Int32 FindE(String sbIn, String sbOut)
        {
            ReadArr = new Byte[sbOut.Length];
            for (Int32 index = 0; index < sbOut.Length; index++)
            {
                ReadArr[index] = Convert.ToByte(sbOut[index]);
            }
            Byte nGr = WriteArr[2];
            Byte nParam = WriteArr[3];
            Byte LenParam = GetLenParametr(nGr, nParam);
            Boolean isNullArr = true;
            // Expected reply length is header, payload and tail, e.g. G44P1 gives 6 + 4 = 10
            // bytes.
            Byte minarrlen=(Byte) (6 + LenParam);
            // A payload of all zeros is taken as a read request, because PrepeaRead zero-fills it;
            // any nonzero byte is taken as a write, apart from the cases below.
            for (Int32 index = IndexParametr;index<IndexParametr+LenParam;index++ )
            {
                if (WriteArr[index] > 0)
                {
                    isNullArr = false;
                    break;
                }
            }
            if (!isNullArr)
            {
                switch (WriteArr[3])
                {
                    //IMSI
                    case 9:
                        {
                            // For 9 and 38, PrepeaRead fills the payload with 0x55, so a first
                            // byte of 0x55 still marks a read.
                            isNullArr = WriteArr[4] == 0x55;
                            
                            break;
                        }
                    //callgap
                    case 12:
                        {
                            // A log request from ReadLogFram is always handled as a read. The
                            // minimum becomes the low byte of the requested length, WriteArr[7],
                            // plus 10; e.g. a 128-byte portion needs 138 bytes. When that byte is
                            // 0, the default 6 + 4 stays.
                            isNullArr = true;
                            if (WriteArr[7] != 0)
                                minarrlen = (Byte)(WriteArr[7] + 10);
                            break;
                        }
                    //defCall
                    case 38:{
                            isNullArr = WriteArr[4] == 0x55;
                            break;
                            }
                    case 45:
                    case 46:
                        {
                            // For 45 and 46, PrepeaRead fills the payload with 0xFF, so 0xFF in
                            // the first byte marks a read.
                            isNullArr = WriteArr[4] == 0xFF;
                            break;
                        }
                    //sendatasoft
                    case 35:
                        {
                            break;
                        }
                    
                    

                }
            }
            else
            {
                switch (WriteArr[3])
                {
                    case 38:
                        {
                            // A zero payload for 38 cannot be a read, since reads carry 0x55, so
                            // it is a write of value 0.
                            isNullArr = false;
                            break;
                        }
                    case 40:
                        {if (sbOut.Length > 5)
                        minarrlen = (Byte)(Convert.ToByte(sbOut[4]) * PowerDet.LenData + 7);
                        break;
                        }
                }
            }
            if (isNullArr)
            {
                // A read is complete once at least minarrlen bytes are present, the last received
                // byte is 0xF0, and the byte at minarrlen-1 is EndByte.
                if (sbOut.Length < minarrlen )
                        return 1;
                else
                {
                    if (Convert.ToByte(sbOut[sbOut.Length - 1]) == 0xF0)
                    {
                        if (ReadArr[minarrlen - 1] == EndByte)
                        {
                            return 0;
                            
                        }
                        else
                        {
                            return 1;
                        }
                    }
                    else
                        return 1;
                }
            }
            else
            {
                
                // A write with no answer yet counts as done once 80% of ComPort.AfteTime has
                // passed since SendDatetime, e.g. 800 ms when AfteTime is 1000. A parameter 35
                // write instead waits for a real answer, because NewCurrPar parses one.
                if (sbOut.Length == 0&&WriteArr[3]!=35)
                {
                    TimeSpan ts = new TimeSpan(DateTime.Now.Ticks - SendDatetime.Ticks);
                    if (ts.TotalMilliseconds >= 0.8 * ComPort.AfteTime)
                        return 0;
                    else
                        return 1;
                }
                else
                {
                    if (sbOut.Length < minarrlen)
                        return 1;
                    else
                    {
                        if (ReadArr[minarrlen-1] == EndByte)
                        {
                            return 0;
                        }
                        else
                        {
                            return 1;
                        }
                    }
                }            
            }
        }
        /// <summary>
        /// Builds the read frame FF FA group param payload FF F0, or returns null when the name
        /// does not parse. For example, "G44P2" gives FF FA 2C 02 00 FF F0.
        /// </summary>
        protected Byte[] PrepeaRead(String NameP2)
        {
            Byte nGroup;
            Byte nParametr;
            if (ParseCommand(NameP2, out nGroup, out nParametr))
            {
                Byte LenParametr = GetLenParametr(nGroup, nParametr);
                Int32 lenArr = 6 + LenParametr;
                Byte[] arr = new Byte[lenArr];
                arr[0] = 0xFF;
                arr[1] = 0xFA;
                arr[2] = nGroup;
                arr[3] = nParametr;
                for (Int32 index = 4; index < 4 + LenParametr; index++)
                {
                    // The payload is zero except for parameters 9 and 38 (every byte 0x55) and 45
                    // and 46 (every byte 0xFF); FindE relies on these fillers to tell reads from
                    // writes.
                    arr[index] = 0x00;
                //В качестве параметров в команде чтения стоят константы (с учетом порядка байт в команде), которые равны:
                //IMSI – 5555 0010  0000 0003
                    if (nParametr == 9)
                        arr[index] = 0x55;
                    if (nParametr == 38)
                        arr[index] = 0x55;
                    if (nParametr == 46 || nParametr == 45)
                        arr[index]=0xFF;
                }
                arr[4 + LenParametr] = 0xFF;
                arr[4 + LenParametr + 1] = EndByte;
                return arr;
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// Builds a write frame with the same layout as PrepeaRead and encodes NewValue by the
        /// parameter type. NewValue.ToString() is called first, so a null value throws here. A name
        /// that does not parse returns null. Any parameter without an encoding case keeps a zero
        /// payload.
        /// </summary>
        protected Byte[] PrepeaWrite(String NameP2, Object NewValue)
        {
            String strNewValue=NewValue.ToString();
            Byte nGroup;
            Byte nParametr;
            Byte[] arr = null;
            if (ParseCommand(NameP2, out nGroup, out nParametr))
            {
                UInt16 LenParametr = 0;
                switch (nParametr)
                {
                    case 35:
                        {
                            // For 35 the payload is the raw Byte[] passed as NewValue, so the size
                            // comes from the array rather than from GetLenParametr. LenParametr is
                            // UInt16 so this payload may exceed 255.
                            Byte[] dataarr=(Byte[])NewValue;
                            LenParametr=(UInt16)dataarr.Length;
                            break;
                        }
                    default:
                        {
                            LenParametr = GetLenParametr(nGroup, nParametr);
                            break;
                        }
                }
                Int32 lenArr = 6 + LenParametr;
                Byte[] arr2 = new Byte[lenArr];
                arr2[0] = 0xFF;
                arr2[1] = 0xFA;
                arr2[2] = nGroup;
                arr2[3] = nParametr;
                for (Int32 index = 4; index < 4 + LenParametr; index++)
                {
                    arr2[index] = 0x00;
                }
                switch (nGroup)
                {
                    case 44:
                        {
                            switch (nParametr)
                            {
                                case 1:
                                    {
                                        UInt32 value = UInt32.Parse(strNewValue);
                                        arr = BitConverter.GetBytes(value);
                                        // Multi-byte integers are reversed so the most significant
                                        // byte goes first on a little-endian host; ParseReadBytes
                                        // reverses them back.
                                        Array.Reverse(arr);
                                        Array.Copy(arr, 0, arr2, IndexParametr, 4);
                                    }
                                    break;
                                //BTSOffBeforePwrInfo
                                case 2:
                                case 3:
                                case 4:
                                    {
                                        Byte value = Byte.Parse(strNewValue);
                                        arr2[IndexParametr] = value;
                                    }
                                    break;                                
                            }
                        }
                        break;
                    case 251:
                        {
                            switch (nParametr)
                            {
                                //mode UART модема
                                //mode fact
                                //IDTYPE
                                //IDSUBTYPE
                                //Mode
                                //DefaultSMS
                                case 1:
                                case 13:
                                case 14:
                                case 15:
                                case 16:
                                case 38:
                                case 48:
                                case 49:
                                    {
                                        Byte value = Byte.Parse(strNewValue);
                                        arr2[IndexParametr] = value;
                                    }
                                    break;
                                case 9:
                                    {//C поправкой на часовой пояс
                                        // A signed value is stored as its two's-complement byte,
                                        // e.g. -3 becomes 0xFD; ParseReadBytes casts it back to
                                        // sbyte.
                                        sbyte value = sbyte.Parse(strNewValue);
                                        arr2[IndexParametr] = (Byte)value;
                                    }
                                    break;
                                //string 32
                                //string 18
                                case 2:
                                case 3:
                                case 4:
                                case 11:
                                case 18:
                                case 19:
                                case 20:
                                case 21:
                                case 22:
                                case 23:
                                case 24:
                                case 25:
                                case 26:
                                case 27:
                                    {
                                        // ASCII bytes are copied to the start of the zero-filled
                                        // slot; a shorter string leaves trailing zeros, and
                                        // ParseReadBytes uses the first one as the terminator.
                                        arr = Encoding.ASCII.GetBytes(strNewValue);
                                        Array.Copy(arr, 0, arr2, IndexParametr, arr.Length);
                                    }
                                    break;
                                case 5:
                                case 6:
                                case 7:
                                case 43:
                                case 51:
                                case 52:
                                    {
                                        arr = Encoding.ASCII.GetBytes(strNewValue);
                                        Array.Copy(arr, 0, arr2, IndexParametr, arr.Length);
                                    }
                                    break;
                                //uint 2                                
                                case 8:
                                case 10:
                                case 17:
                                case 28:
                                case 29:
                                case 30:
                                case 33:
                                case 34:
                                case 36:
                                case 37:
                                    //MCCMNC
                                case 44:
                                case 53:
                                case 54:
                                    {
                                        UInt16 uintValue = UInt16.Parse(strNewValue);
                                        arr = BitConverter.GetBytes(uintValue);
                                        Array.Reverse(arr);
                                        Array.Copy(arr, 0, arr2, IndexParametr, 2);
                                    }
                                    break;
                                //UINT 4
                                //ID for sendnstring
                                case 47:                               
                                    //SigStd[2]
                                case 50:
                                    {
                                        UInt32 value = UInt32.Parse(strNewValue);
                                        arr = BitConverter.GetBytes(value);
                                        Array.Reverse(arr);
                                        Array.Copy(arr, 0, arr2, IndexParametr, 4);
                                    }
                                    break;                                
                                //  float 4                                
                                case 45:
                                case 46:
                                    {
                                        // Floats are copied in host byte order without reversal,
                                        // matching the unreversed BitConverter.ToSingle in
                                        // ParseReadBytes.
                                        float value = float.Parse(strNewValue);
                                        arr = BitConverter.GetBytes(value);
                                        Array.Copy(arr, 0, arr2, IndexParametr, 4);
                                    }
                                    break;
                                //TimeArr                                
                                case 39:
                                    {
                                        // The text is parsed as a DateTime and laid out as the
                                        // 7-byte t_emb_SysTimer record.
                                        DateTime dtValue = DateTime.Parse(strNewValue);
                                        t_emb_SysTimer tarr = new t_emb_SysTimer(dtValue);
                                        arr = tarr.GetDataBytes();
                                        Array.Copy(arr, 0, arr2, IndexParametr, t_emb_SysTimer.LenData);

                                    }
                                    break;
                               //sendatasoft
                                case 35:
                                    {
                                        arr = (Byte[])NewValue;
                                        Array.Copy(arr, 0, arr2, IndexParametr, arr.Length);
                                    }
                                    break;
                            }
                        }
                        break;
                }
                // The tail bytes FF and EndByte close the frame right after the payload.
                arr2[4 + LenParametr] = 0xFF;
                arr2[4 + LenParametr + 1] = EndByte;                
                return arr2;
            }
            else
            {
                return null;
            }
           
        }
        /// <summary>
        /// Decodes the value from a reply frame. Group and parameter come from bytes 2 and 3, and
        /// the payload starts at IndexParametr. Decoded values get Qualit 0xC0, and unknown groups
        /// or parameters get 0x04. Array.Reverse works in place, so the caller's array (ReadArr) is
        /// changed.
        /// </summary>
        protected ParametrValue ParseReadBytes(Byte[] readbytes)
        {
            ParametrValue pv = new ParametrValue();
            pv.Time = DateTime.Now;
            Byte nGroup = readbytes[2];
            Byte nParametr = readbytes[3];
            switch (nGroup)
            {
                case 0x90:
                    {
                        switch (nParametr)
                        {
                            case 1:
                                {
                                    Array.Reverse(readbytes, IndexParametr, 4);
                                    pv.Value = BitConverter.ToUInt32(readbytes, IndexParametr);
                                    pv.Qualit = 0xC0;
                                    break;
                                }
                            case 2:
                            case 3:
                            case 4:
                                {
                                    pv.Value = readbytes[IndexParametr];
                                    pv.Qualit = 0xC0;
                                    break;
                                }
                            default:
                                {
                                    pv.Value = null;
                                    pv.Qualit = 0x04;
                                    break;
                                }
                        }
                        break;
                    }
                case 0xFB:
                    {
                        switch (nParametr)
                        {
                            //mode UART модема
                            //IDTYPE
                            //IDSUBTYPE
                            //defaultSMS
                            case 1:
                            case 13:
                            case 14:
                            case 15:
                            case 16:
                            case 38:
                            case 41:
                            case 48:
                            case 49:
                                {
                                    pv.Value = readbytes[IndexParametr];
                                    pv.Qualit = 0xC0;
                                    break;
                                }
                            case 9:
                                {
                                    // Reinterprets the byte as signed, e.g. 0xFD reads as -3.
                                    pv.Value = (sbyte)readbytes[IndexParametr];
                                    pv.Qualit = 0xC0;
                                    break;
                                }
                            //string 32                            
                            //string 18                            
                            case 2:
                            case 3:
                            case 4:
                            case 11:
                            case 18:
                            case 19:
                            case 20:
                            case 21:
                            case 22:
                            case 23:
                            case 24:
                            case 25:
                            case 26:
                            case 27:
                            case 43:
                                {
                                    // The string ends at the first zero byte found at or after the
                                    // payload start, e.g. "ABC" followed by zeros gives n = 7 and
                                    // a length of 3. With no zero, the last two frame bytes are
                                    // cut off.
                                    Int32 n = Array.IndexOf<Byte>(readbytes, 0, IndexParametr);
                                    if (n == -1)
                                    {
                                        n = readbytes.Length - 2; // без хвоста кадра FF F0
                                    }
                                    String strvalue = Encoding.ASCII.GetString(readbytes, IndexParametr, n - IndexParametr);
                                    pv.Value = strvalue;
                                    pv.Qualit = 0xC0;
                                    break;                                    
                                }
                            //IMSI
                            case 5:
                            case 6:
                            case 7:
                            case 51:
                            case 52:
                                {
                                    Int32 n = Array.IndexOf<Byte>(readbytes, 0, IndexParametr);
                                    if (n == -1)
                                    {
                                        n = readbytes.Length - 2; // без хвоста кадра FF F0
                                    }
                                    String valuestr = Encoding.ASCII.GetString(readbytes, IndexParametr, n - IndexParametr);
                                    pv.Value = valuestr;
                                    pv.Qualit = 0xC0;
                                    break;
                                }
                            //uint 2
                            case 8:
                            case 10:
                            case 17:
                            case 28:
                            case 29:
                            case 30:
                            case 33:
                            case 34:
                            case 36:
                            case 44:
                            case 53:
                            case 54:
                                {
                                    Array.Reverse(readbytes, IndexParametr, 2);
                                    pv.Value = BitConverter.ToUInt16(readbytes, IndexParametr);
                                    pv.Qualit = 0xC0;
                                    break;
                                }
                            //SigStd
                            case 42: 
                            //sigsoft float
                            case 45:
                            case 46:
                                {
                                    // Read in host byte order without reversal, unlike the integer
                                    // cases.
                                    pv.Value = BitConverter.ToSingle(readbytes, IndexParametr);
                                    pv.Qualit = 0xC0;
                                    break;
                                }
                            //ID
                            case 47:
                            case 50:
                                {
                                    Array.Reverse(readbytes, IndexParametr, 4);
                                    pv.Value= BitConverter.ToUInt32(readbytes, IndexParametr);
                                    pv.Qualit=0xC0;
                                    break;
                                }      
                            
                            case 37:
                                {
                                    // The two payload bytes are shown as text, e.g. "RSSI=20,
                                    // BER=0".
                                    String strvalue = String.Format("RSSI={0}, BER={1}", readbytes[IndexParametr].ToString(), readbytes[IndexParametr + 1].ToString());
                                    pv.Value = strvalue;
                                    pv.Qualit = 0xC0;
                                    break;
                                }
                            //ID Подмены для TE   
                            case 12:
                                {
                                    Array.Reverse(readbytes, IndexParametr, 4);
                                    // Decoded as a big-endian UInt32; GetCurrPar then uses it as
                                    // the log length to fetch.
                                    pv.Value = BitConverter.ToUInt32(readbytes, IndexParametr);
                                    pv.Qualit = 0xC0;
                                    break;
                                }
               
              
                            //ServCellINfo 16 байт
                            case 31:
                                {
                                    ServiceCellInformation fc = new ServiceCellInformation(readbytes, IndexParametr);
                                    pv.Value= "\r\n"+ fc.ToString();
                                    pv.Qualit = 0xC0;
                                    break;
                                }
                            //NeigInfo
                            case 32:
                                {
                                    String strvalue = "\r\n";
                                    for (Int32 index = 0; index < 6; index++)
                                    {
                                        // Six neighbour records are read back to back, each
                                        // NeighborOneCellInfo.LenData bytes long, matching the
                                        // size given by GetLenParametr.
                                        NeighborOneCellInfo ncell = new NeighborOneCellInfo(readbytes,IndexParametr+index*NeighborOneCellInfo.LenData);
                                        strvalue = strvalue + "[" + index.ToString() + "]:\r\n";
                                        strvalue+=ncell.ToString();
                                    }
                                    strvalue+= "\r\n";
                                    pv.Value = strvalue;
                                    pv.Qualit = 0xC0;
                                    break;
                                }
                            //TimeArr
                            case 39:
                                {
                                    t_emb_SysTimer smt = new t_emb_SysTimer(readbytes, IndexParametr);
                                    pv.Value = smt.ToString();
                                    pv.Qualit = 0xC0;
                                    break;
                                }
                            case 40:{
                                     String strvalue = "\r\n";
                                     // Byte 4 holds the record count, and the records start one
                                     // byte later at offset 5, each PowerDet.LenData long.
                                     for (Int32 index = 0; index < readbytes[4]; index++)
                                    {
                                    PowerDet pdt = new PowerDet(readbytes,IndexParametr+1+index*PowerDet.LenData);
                                    strvalue = strvalue + "[" + index.ToString() + "]:\r\n";
                                    strvalue+=pdt.ToString();
                                    }
                                    strvalue+= "\r\n";
                                    pv.Value = strvalue;
                                    pv.Qualit = 0xC0;
                                    break;
                                    }
                            default:
                                pv.Qualit = 0x04;
                                break;
                            
                        }
                        break;
                    }
                default:
                    pv.Qualit = 0x04;
                    break;
                
            }
            return pv;
        }
        /// <summary>
        /// Fetches one portion of the text log. It reuses the G251P12 read frame and overwrites its
        /// payload with the start address and length as big-endian 16-bit values. Because it sends
        /// through ComPort, WriteArr and ReadArr are replaced by this portion's frames.
        /// </summary>
        protected String ReadLogFram(UInt16 StartAdr,UInt16 Len)
        {
            WriteArr = PrepeaRead("G251P12");
            Byte[] ArrAddr = BitConverter.GetBytes(StartAdr);
            Array.Reverse(ArrAddr);
            Array.Copy(ArrAddr, 0, WriteArr, IndexParametr,2);            
            ArrAddr = BitConverter.GetBytes(Len);
            Array.Reverse(ArrAddr);            
            Array.Copy(ArrAddr, 0, WriteArr, IndexParametr+2, 2);
            ReadArr = ComPort.SendArray(WriteArr);            
            if (ReadArr != null)
            {
                Int32 n = IndexParametr;
                do
                {
                    // Every zero byte from the payload onward becomes a space, so the ASCII text
                    // is not cut at embedded zeros. IndexOf returns -1 or a value of at least 4,
                    // which ends the loop.
                    n = Array.IndexOf<Byte>(ReadArr, 0, n );
                    if (n > 0)
                        ReadArr[n] = 0x20;//space
                    else
                        break;
                }
                while (true);
                // Takes exactly Len characters from the payload start, with no check against the
                // reply length.
                String strvalue = Encoding.ASCII.GetString(ReadArr, IndexParametr, Len);
                return strvalue;
            }
            else
                return "";
            
        }
        /// <summary>
        /// Reads one parameter. Qualit is 4 when the name does not parse and 0x0C when no reply
        /// comes; otherwise it comes from ParseReadBytes. For G251P12 the decoded number is a log
        /// length, and the log itself is then read in 128-byte portions and joined into one string.
        /// </summary>
        public override ParametrValue GetCurrPar(String NameP1, String NameP2, String NameP3, String NameP4, String NameP5)
        {
            WriteArr = PrepeaRead(NameP2);
            ParametrValue pv;
            if (WriteArr != null)
            {
                ReadArr = ComPort.SendArray(WriteArr);
                if (ReadArr != null)
                {
                    pv = ParseReadBytes(ReadArr);
                    if (pv.Qualit == 0xC0)
                    {
                        //чтению лога 
                        Byte nGr,nParametr;
                        ParseCommand(NameP2, out nGr, out nParametr);
                        if (nGr == 0xFB && nParametr == 12)
                        {
                            UInt16 StartAdr = 0;
                            UInt16 addr = StartAdr;
                            UInt16 lenPortion = 128;
                            // The byte shuffle below yields the low 16 bits of the value, e.g.
                            // 0x00000150 gives len 336. That is read as portions of 128, 128 and
                            // 80 bytes.
                            UInt32 lenAll = (UInt32)pv.Value;
                            Byte[] arrtmp = BitConverter.GetBytes(lenAll);
                            Array.Reverse(arrtmp);
                            Array.Reverse(arrtmp, 0, 2);
                            Array.Reverse(arrtmp, 2, 2);
                            UInt16 len = BitConverter.ToUInt16(arrtmp, 2);
                            String strValue = "";
                            do
                            {
                                UInt16 lenpos;
                                // Each portion is 128 bytes except the last, which takes what
                                // remains. When len is 0, one zero-length request is still sent
                                // because of the do-while.
                                if (addr + lenPortion < StartAdr + len)
                                    lenpos = lenPortion;
                                else                                
                                    lenpos = (UInt16)(StartAdr + len - addr);
                                String tmp=ReadLogFram(addr, lenpos);
                                strValue+=tmp;
                                addr += lenpos;
                            } while (addr < StartAdr + len);
                            pv.Value = strValue;
                            pv.Qualit = 0xC0;
                            pv.Time = DateTime.Now;
                        }
                    }
                }
                else
                {
                    pv = new ParametrValue();
                    pv.Time = DateTime.Now;
                    pv.Qualit = 0x0C;                   
                }
            }
            else
            {
                pv = new ParametrValue();
                pv.Qualit=4;
                pv.Time = DateTime.Now;
            }
            return pv;
        }
        /// <summary>
        /// Writes one parameter and returns a quality. No reply gives 0x0C. A nonempty reply is
        /// expected only for parameter 35, and any other nonempty reply gives 4. An empty reply
        /// means the write went through, and the value is then read back with GetCurrPar to confirm
        /// it.
        /// </summary>
        public override ParametrValue NewCurrPar(String NameP1, String NameP2, String NameP3, String NameP4, String NameP5, Object NewValue)
        {
            ParametrValue pv=new ParametrValue();
            WriteArr = PrepeaWrite(NameP2, NewValue);
            // Marks the send time that FindE uses to end the wait for an empty write reply.
            SendDatetime = DateTime.Now;
            ReadArr = ComPort.SendArray(WriteArr);
            pv.Time = DateTime.Now;
            if (ReadArr == null) { pv.Qualit = 0x0C; return pv; }
            if (ReadArr.Length > 0)
            {
                //Answe for write SendDataSoft
                if (WriteArr[3] == 35)
                {
                    try
                    {
                        pv.Qualit = 192;
                        // The reply to parameter 35 is parsed from offset 4; if parsing throws,
                        // Qualit becomes 4.
                        CheckSendSoftData check = new CheckSendSoftData(ReadArr, 4);
                        pv.Value = check.Bytes;                        
                    }
                    catch
                    {
                        pv.Qualit=4;
                    }
                    return pv;
                }
                else
                {
                    pv.Qualit = 4;
                    return pv;
                }
            }
            else
            {
                //Если пишутся расширенные филды
                if (NameP2 == "G251P14")
                    System.Threading.Thread.Sleep(15000);
                //Если пишется скорость или паритет через модем
                if (ComPort.GetType() == typeof(SeriallPort))
                {
                    SeriallPort serpor = ComPort as SeriallPort;
                    Object objrs232 = serpor.GetConfig();
                    RS232Info rsinfo = objrs232 as RS232Info;
                    switch (NameP2)
                    {                        
                        case "G44P1"://скорость CTRAB
                            {
                                rsinfo.Speed = Int32.Parse(NewValue.ToString());
                                ComPort.SetConfig(rsinfo);
                                break;
                            }
                        case "G44P3"://линейка паритетов
                            {
                                // Maps 1, 2 and 3 to none, odd and even parity; any other value
                                // leaves the parity unchanged but still reapplies the config.
                                switch (Int32.Parse(NewValue.ToString()))
                                {
                                    case 1:
                                        {
                                            rsinfo.Parity2 = EParity.Parity_none;
                                            break;
                                        }
                                    case 2:
                                        {
                                            rsinfo.Parity2 = EParity.Parity_odd;
                                            break;
                                        }
                                    case 3:
                                        {
                                            rsinfo.Parity2 = EParity.Parity_even;
                                            break;
                                        }
                                    default:
                                        {
                                            break;
                                        }
                                }

                                ComPort.SetConfig(rsinfo);
                                break;
                            }
                    };
                }
                // Pauses 200 ms before the read-back.
                System.Threading.Thread.Sleep(200);
                ParametrValue rv2 = GetCurrPar(NameP1, NameP2, NameP3, NameP4, NameP5);
                if (rv2.Qualit == 0xC0)
                {
                    // A write succeeds when the read-back text equals the written text. G251P13
                    // and G251P14 count as successful whenever the read itself succeeds, whatever
                    // value comes back.
                    if (rv2.Value.ToString() == NewValue.ToString() || NameP2 == @"G251P13" || NameP2 == @"G251P14")
                    {
                        rv2.Qualit = 0xC0;
                        return rv2;
                    }
                    else
                    {
                        pv.Qualit = 0x04;
                        return pv;
                    }
                }
                else
                {
                    pv.Qualit=0x0C;
                    return pv;
                }
            }
        }

        /// <summary>
        /// Formats a schedule mask as "flag|hours": bit 31 is the flag and bits 0 to 23 are the
        /// hours. For example, 0x80000005 gives "1|0;2". Bits 24 to 30 are ignored.
        /// </summary>
        public static String ToStringSchedule(UInt32 Schedule)
        {
            String time0 = ((Schedule & 0x80000000)>> 31).ToString()+"|";
            List<String> times = new List<String>();
            for (Byte index = 0; index < 24; index++)
            {
                UInt32 index2 = ((UInt32)1 << index);
                if ((Schedule & index2) == index2)
                {
                    times.Add(index.ToString());
                }
            }
            time0 += String.Join(";", times.ToArray());
            return time0;
        }
        /// <summary>
        /// Reverses ToStringSchedule. Text without exactly one '|' returns 0. A first part equal to
        /// "1" sets bit 31, and anything else leaves it clear. For example, "0|8;20" gives
        /// 0x00100100.
        /// </summary>
        public static UInt32 ScheduleParser(String sSchedule)
        {
            UInt32 schedu = 0;
            String[] colondivs = sSchedule.Split('|');
            if (colondivs.Length != 2)
                return 0;
            if (colondivs[0] == "1")
                schedu |= 0x80000000;
            String[] hourssplits = colondivs[1].Split(';');
            foreach (String hourssplit in hourssplits)
            {
                // Entries that are not numbers or are above 23 are skipped silently, so "1|" gives
                // just 0x80000000.
                try
                {
                    Byte hour = Byte.Parse(hourssplit);
                    if (hour >= 0 && hour <= 23)
                    {
                        UInt32 index2 = (UInt32)1 << hour;
                            schedu |= index2;
                    }
                }
                catch
                {

                }
            }
            return schedu;
        }
    }
}
