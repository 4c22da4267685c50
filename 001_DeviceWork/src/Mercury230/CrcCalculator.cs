/*
 * Computes the Modbus-style CRC-16 (initial value 0xFFFF, reflected polynomial 0xA001) over a byte
 * range; the shorter overloads delegate to the three-argument one.
 */
namespace Mercury230
{
  public class CrcCalculator
  {
    public ushort CalculateCrc(byte[] data)
    {
      return CalculateCrc(data, 0, data.Length);
    }

    public ushort CalculateCrc(byte[] data, int startIndex)
    {
      return CalculateCrc(data, startIndex, data.Length);
    }

    public ushort CalculateCrc(byte[] data, int startIndex, int length)
    {
      ushort crc = 0xFFFF;
      // The third argument acts as an exclusive end index, not a count.
      for (int i = startIndex; i < length; i++)
      {
        crc ^= (ushort)(data[i] & 0xFF);
        for (int k = 0; k < 8; k++)
        {
          bool C15 = (crc & 1) > 0;
          crc >>= 1;
          if (C15) crc ^= 0xA001;
        }
      }
      // Swaps the two bytes, so the CRC's low byte ends up in the high half of the result.
      return (ushort)((crc >> 8) + (crc << 8));
    }
  }
}
