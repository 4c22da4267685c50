/*
 * Copies a fixed 16-byte cell record out of a larger buffer and exposes its fields; ToString lists
 * them one per line. Fields are packed without alignment, so the two-byte values start at offsets
 * 0, 4, 6, 9 and 13 and are read in the host's byte order.
 */
using System;

namespace DeviceWork
{
    public class ServiceCellInformation
    {
        public static Int32 LenData = 16;
        protected Byte[] databyte;
        public ServiceCellInformation(Byte[] b,Int32 startindex)
        {
            databyte = new Byte[LenData];
            // The source must hold at least 16 bytes from startindex, or Array.Copy throws.
            Array.Copy(b,startindex,databyte,0,LenData);
        }
        /// <summary>
        /// Returns a LenData-long buffer of zeros, which can be passed to the constructor with
        /// startindex 0 to build an all-zero record.
        /// </summary>
        public static Byte[] GetZeroArray()
        {
            Byte[] b = new Byte[LenData];
            for (int index = 0; index < LenData; index++ )
            {
                b[index] = 0;
            }
            return b;
        }
        public override String ToString()
        {
             String head = "vl_Arfcn="+vl_Arfcn.ToString()+"\r\n";
            head = head + "vl_RxLevel=" + vl_RxLevel.ToString() + "\r\n";
            head = head + "vl_Ber=" + vl_Ber.ToString() + "\r\n";
            head = head + "vl_Mcc=" + vl_Mcc.ToString() + "\r\n";
            head = head + "vl_Mnc=" + vl_Mnc.ToString() + "\r\n";
            head = head + "vl_Bsic=" + vl_Bsic.ToString() + "\r\n";
            head = head + "vl_CellID=" + vl_CellID.ToString() + "\r\n";
            head = head + "vl_RxLevAccessMin=" + vl_RxLevAccessMin.ToString() + "\r\n";
            head = head + "vl_MsTxpwrMaxCch=" + vl_MsTxpwrMaxCch.ToString() + "\r\n";
            head = head + "vl_Lac=" + vl_Lac.ToString() + "\r\n";
            head = head + "vl_TA=" + vl_TA.ToString() + "\r\n";
            return head;
        }
        public UInt16 vl_Arfcn
        {
            get
            {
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
        public Byte vl_Ber
        {
            get
            {
                return databyte[3];
            }
        }
        public UInt16 vl_Mcc
        {
            get
            {
                return BitConverter.ToUInt16(databyte, 4);
            }
        }
        public UInt16 vl_Mnc
        {
            get
            {
                return BitConverter.ToUInt16(databyte, 6);
            }
        }
        public Byte vl_Bsic
        {
            get
            {
                return databyte[8];
            }
        }
        /// <summary>
        /// Declared without an access modifier, so it is private and reachable here only through
        /// ToString.
        /// </summary>
        UInt16 vl_CellID
        {
            get
            {
                // Starts at the odd offset 9 because the one-byte vl_Bsic at offset 8 comes before
                // it. It spans bytes 9 and 10.
                return BitConverter.ToUInt16(databyte, 9);
            }
        }
        public Byte vl_RxLevAccessMin
        {
            get
            {
                return databyte[11];
            }
        }
        public Byte vl_MsTxpwrMaxCch
        {
            get
            {
                return databyte[12];
            }
        }
        public UInt16 vl_Lac
        {
            get
            {
                // Reads bytes 13 and 14, which follow the one-byte fields at offsets 11 and 12.
                // vl_TA then takes the last byte, 15.
                return BitConverter.ToUInt16(databyte, 13);
            }
        }
        public Byte vl_TA
        {
            get
            {
                return databyte[15];
            }
        }
    }
}
