/*
 * Reads a whole file into memory and sends it to the device in chunks of at most blocklen bytes,
 * each wrapped in a SoftDataStruct with its offset and the total length, through NewCurrPar; a
 * reply whose Qualit is not 192, or any exception, returns false.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace DeviceWork
{
    public class SoftWriter
    {        

        List<byte> softbytes = new List<byte>();

        public bool WriteSoft(string filename, ModemPulsar4K dev, int blocklen)
        {
            System.IO.BinaryReader br = null;
            try
            {
                
                softbytes.Clear();
                br = new System.IO.BinaryReader(System.IO.File.Open(filename, System.IO.FileMode.Open));

                byte[] bytes = new byte[br.BaseStream.Length];
                br.Read(bytes, 0, (int)br.BaseStream.Length);

                
                int i = 0;
                int j = blocklen;
                while (true)
                {

                    // The last chunk is cut to the bytes left: for 1000 bytes and blocklen 256, it
                    // is 232 bytes at offset 768.
                    if (i + j > bytes.Length)
                    {
                        j = bytes.Length - i;
                    }

                    SoftDataStruct v = new SoftDataStruct((ushort)i, (ushort)bytes.Length, bytes, i, j);

                    ParametrValue r = dev.NewCurrPar("", WriteParametr, "", "", "", v.Sendbytes);

                    if (r.Qualit != 192)
                    {
                        return false;
                    }

                    i += j;
                    if (i >= bytes.Length) break;
                    
                }
                return true;
            }
            catch { return false; }
            finally { if (br != null) br.Close(); }
        }

        /// <summary>
        /// Parameter name that every chunk is written to.
        /// </summary>
        string WriteParametr = "G251P35";
        
    }
}
