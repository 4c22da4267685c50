namespace Multical
{
    public class CrcCalculator
    {
        public const ushort Polly = 0x1021;
        public const ushort InitialValue = 0x0; // we take initial vlue 0.

        //calculates the CRC for the whole buffer starting at the index 0
        public ushort CalculateCrc(byte[] data)
        {
            return CalculateCrc(data,0, data.Length);
        }

        //calculates the CRC for the whole buffer ending at the data.Lenth
        public ushort CalculateCrc(byte[] data, int startIndex)
        {
            return CalculateCrc(data,startIndex, data.Length - startIndex);
        }

        //calculates the CRC for the "length" bytes in thee buffer beginning at the "startIndex"
        public ushort CalculateCrc(byte[] data, int startIndex, int length)
        {
            ushort result = InitialValue;

            for(int i = startIndex; i < startIndex + length; i++)
            {
                // The byte enters the high half so its top bit is the first one tested against
                // 0x8000.
                result ^= (ushort)(data[i] << 8);
                for (int j = 0; j < 8; j++)
                {
                    bool firstBitIsOne = (result & 0x8000) > 0;
                    result <<= 1;
                    if (firstBitIsOne) 
                        result ^= Polly;
                }
            }

            return result;
        }
    }
}
