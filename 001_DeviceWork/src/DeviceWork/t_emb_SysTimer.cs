/*
 * Holds a 7-byte date-time record. The year sits in the first two bytes in BitConverter host
 * order, followed by one byte each for month, day, hour, minute and second. One constructor copies
 * the record out of a received buffer at an offset. The other encodes a DateTime and drops its
 * milliseconds. DT rebuilds the date, and ToString falls back to fixed text when the bytes do not
 * form a valid date, e.g. month 0.
 */
using System;
using System.Text;

namespace DeviceWork
{
    public class t_emb_SysTimer
    {
        /// <summary>
        /// Record size; ModemPulsar4K copies exactly this many bytes into and out of its frames.
        /// </summary>
        public static Int32 LenData = 7;
        protected Byte[] databyte;
        /// <summary>
        /// Copies seven bytes, so the buffer must hold at least startindex + 7 bytes or Array.Copy
        /// throws.
        /// </summary>
        public t_emb_SysTimer(Byte[] b, Int32 startindex)
        {
            databyte = new Byte[LenData];
            Array.Copy(b, startindex, databyte, 0, LenData);
        }
        public t_emb_SysTimer(DateTime dt)
        {
            databyte = new Byte[LenData];
            year=(UInt16)dt.Year;
            month=(Byte)dt.Month;
            day=(Byte)dt.Day;
            hour=(Byte)dt.Hour;
            minute=(Byte)dt.Minute;
            second=(Byte)dt.Second;
        }
        public Byte[] GetDataBytes()
        {
            return databyte;
        }
        public DateTime DT
        {
            get
            {
                return (new DateTime(year, month, day, hour, minute, second));
            } 
        }
        public override String ToString()
        {
            try
            {
                return DT.ToString();
            }
            catch
            {
                return "не задано";
            }
                        
        }
        public UInt16 year
        {
            get
            {
                return BitConverter.ToUInt16(databyte, 0);
            }
            set
            {
                // Writes the two year bytes at positions 0 and 1.
                Array.Copy(BitConverter.GetBytes(value), databyte, 2);
            }
        }
        public Byte month
        {
            get
            {
                return databyte[2];
            }
            set
            {
                databyte[2] = value;
            }
        }
        public Byte day
        {
            get
            {
                return databyte[3];
            }
            set
            {
                databyte[3] = value;
            }
        }
        public Byte hour
        {
            get
            {
                return databyte[4];
            }
            set
            {
                databyte[4] = value;
            }
        }
        public Byte minute
        {
            get
            {
                return databyte[5];
            }
            set
            {
                databyte[5] = value;
            }
        }
        public Byte second
        {
            get
            {
                return databyte[6];
            }
            set
            {
                databyte[6] = value;
            }
        }
    }
}
