/*
 * Copies a fixed 12-byte cell record out of a larger buffer and exposes its fields; ToString lists
 * them one per line. Two-byte fields are read in the host's byte order, with no byte swap.
 */
using System;

namespace DeviceWork
{
    public class NeighborOneCellInfo
    {
        /// <summary>
        /// Record length used for the copy. The source must hold at least 12 bytes from startindex,
        /// or Array.Copy throws.
        /// </summary>
        public static Int32 LenData = 12;
        protected Byte[] databyte;
        public NeighborOneCellInfo(Byte[] b, Int32 startindex)
        {
            databyte = new Byte[LenData];
            Array.Copy(b, startindex, databyte, 0, LenData);
        }
        public override String ToString()
        {
            String head = "vl_Arfcn=" + vl_Arfcn.ToString() + "\r\n";
            head = head + "vl_RxLevel=" + vl_RxLevel.ToString() + "\r\n";
            head = head + "vl_Bsic=" + vl_Bsic.ToString() + "\r\n";
            head = head + "vl_CellID=" + vl_CellID.ToString() + "\r\n";
            head = head + "vl_Mcc=" + vl_Mcc.ToString() + "\r\n";
            head = head + "vl_Mnc=" + vl_Mnc.ToString() + "\r\n";
            head = head + "vl_Lac=" + vl_Lac.ToString() + "\r\n";            
            return head;
        }
        public UInt16 vl_Arfcn
        {
            get
            {
                // Reads bytes 0 and 1. On a little-endian host, byte 0 is the low byte.
                return BitConverter.ToUInt16(databyte, 0);
            }
        }
        public Byte vl_RxLevel
        {
            get
            {
                return databyte[2];
            }
        }
        public Byte vl_Bsic
        {
            get
            {
                return databyte[3];
            }
        }
        public UInt16 vl_CellID
        {
            get
            {
                return BitConverter.ToUInt16(databyte, 4);
            }
        }
        public UInt16 vl_Mcc
        {
            get
            {
                UInt16 value = BitConverter.ToUInt16(databyte, 6);
                // Reads the stored value's hexadecimal digits as a decimal number, so 0x0123 gives
                // "123" and then 123. A value with any digit from A to F fails to parse and yields
                // 0.
                try
                {
                    //SimCard mcc
                    value = UInt16.Parse(value.ToString("X"));
                }
                catch
                {
                    value = 0;
                }                
                return value;
            }
        }
        public UInt16 vl_Mnc
        {
            get
            {
                UInt16 value = BitConverter.ToUInt16(databyte, 8);
                // Uses the same hex-digits-as-decimal conversion as vl_Mcc and yields 0 when a
                // digit is A to F.
                try
                {
                    //SimCard mnc
                    value = UInt16.Parse(value.ToString("X"));
                }
                catch
                {
                    value = 0;
                }
                return value;
            }
        }
        public UInt16 vl_Lac
        {
            get
            {
                return BitConverter.ToUInt16(databyte, 10);
            }
        }
    }
}
