/*
 * Builds and parses six-byte headers for block transfers. SoftDataStruct packs an address, a block
 * length and a size, each as two bytes with the high byte first on a little-endian host, and
 * appends the block bytes after them. CheckSendSoftData reads a six-byte reply with the same
 * layout, but with an error code where the size would be. The two classes share no state and agree
 * only on the byte layout.
 */
using System;
using System.Linq;
using System.Text;

namespace DeviceWork
{
    public class SoftDataStruct
    {
        /// <summary>
        /// The header sits in bytes 0 to 5 (Address, LenBlock, Size) and the block follows from
        /// byte 6. Every property reads and writes this one array.
        /// </summary>
        protected Byte[] databyte;
        public SoftDataStruct(UInt16 addr, UInt16 size, Byte[] blockwr)
        {
            init(addr, size, blockwr);
        }
       private void init(UInt16 addr, UInt16 size, Byte[] blockwr)
        {
            // The buffer must exist with its six header bytes before the setters run. BlockWR is
            // set last because its setter copies the current header into the enlarged array.
            databyte=new Byte[6];
            this.Address = addr;
            // LenBlock is taken from the block's actual length, not from size. A block longer than
            // 65535 bytes wraps in the cast.
            this.LenBlock = (UInt16)(blockwr.Length);
            this.Size = size;
            BlockWR = blockwr;
        }
        public  SoftDataStruct(UInt16 addr, UInt16 size, Byte[] blockwr,Int32 startindex,Int32 count)
        {
            Byte[] tmpBlockWR=new Byte[count];
            // Copies count bytes starting at startindex, so the caller's array is not kept.
            // Array.Copy throws if the range runs past the end of the array.
            Array.Copy(blockwr,startindex,tmpBlockWR,0,count);
            init(addr, size, tmpBlockWR);
        }
        public UInt16 Address
        {
            get
             {
                 Byte[] tmp=new Byte[2];
                 Array.Copy(databyte,tmp,2);
                 // Reversing before BitConverter undoes the swap made by the setter, so bytes 0x12
                 // 0x34 read back as 0x1234.
                 Array.Reverse(tmp);
                return BitConverter.ToUInt16(tmp,0);
             }
            set
            {
                Array.Copy(BitConverter.GetBytes(value), databyte, 2);
                Array.Reverse(databyte,0,2);
            }
        }
        public UInt16 LenBlock
        {
            get
            {
                Byte[] tmp = new Byte[2];
                Array.Copy(databyte,2, tmp,0, 2);
                Array.Reverse(tmp);
                return BitConverter.ToUInt16(tmp, 0);
            }
            set
            {
                Array.Copy(BitConverter.GetBytes(value), 0, databyte, 2, 2);
                Array.Reverse(databyte, 2, 2);
            }
        }
        public UInt16 Size
        {
            get
            {
                Byte[] tmp = new Byte[2];
                Array.Copy(databyte, 4, tmp, 0, 2);
                Array.Reverse(tmp);
                return BitConverter.ToUInt16(tmp, 0);
            }
            set{
                Array.Copy(BitConverter.GetBytes(value), 0, databyte, 4, 2);
                Array.Reverse(databyte, 4, 2);
                }
        }
        public Byte[] BlockWR
        {
            get
            {
                Byte[] tmp = new Byte[databyte.Length - 6];
                Array.Copy(databyte, 6, tmp, 0, tmp.Length);
                return tmp;
            }
            set
            {
                Byte[] newarr = new Byte[6+value.Length];
                Array.Copy(databyte, newarr, 6);
                Array.Copy(value, 0, newarr, 6, value.Length);
                databyte = newarr;
            }
        }
        public Byte[] Sendbytes
        {
            get
            {
                // Returns the live buffer, not a copy, so writes to it change this instance.
                return databyte;
            }
        }
    }
    public class CheckSendSoftData
    {
        protected Byte[] databyte;
        public CheckSendSoftData(Byte[] data)
        {
            // Keeps the caller's array without copying it or checking its length. The properties
            // throw if it holds fewer than six bytes.
            databyte = data;

        }
        public CheckSendSoftData(Byte[] data,Int32 startindex)
        {
            databyte = new Byte[6];
            Array.Copy(data, startindex, databyte, 0, databyte.Length);
        }
        public Byte[] Bytes
        {
            get
            {
                return databyte;
            }
        }
        public UInt16 Address
        {
            get
            {
                Byte[] tmp = new Byte[2];
                Array.Copy(databyte, 0, tmp, 0, 2);
                Array.Reverse(tmp);
                return BitConverter.ToUInt16(tmp, 0);
            }
        }
        public UInt16 LenBlock
        {
            get
            {
                Byte[] tmp = new Byte[2];
                Array.Copy(databyte, 2, tmp, 0, 2);
                Array.Reverse(tmp);
                return BitConverter.ToUInt16(tmp, 0);
            }
        }
        public UInt16 Error
        {
            get
            {
                Byte[] tmp = new Byte[2];
                Array.Copy(databyte, 4, tmp, 0, 2);
                Array.Reverse(tmp);
                return BitConverter.ToUInt16(tmp, 0);
            }
        }
    }
 }
