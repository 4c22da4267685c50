/*
 * Escapes reserved bytes in a byte stream and restores them. StuffArray replaces each byte found
 * in stuffingByteList with the marker 0x1B followed by the byte's bitwise complement, so 0x0D goes
 * out as 1B F2. UnstuffArray reverses this: it turns a marker and the byte after it into that
 * byte's complement. The marker is itself in the list, so a literal 0x1B is sent as 1B E4.
 */
namespace Multical
{
    public class ByteStuffer
    {
        public const byte stuffMarker = 0x1B;  // \33
        /// <summary>
        /// Only StuffArray reads this list, while UnstuffArray treats every 0x1B as a marker; if
        /// 0x1B were removed from the list, a literal 0x1B could not be restored.
        /// </summary>
        public System.Collections.ArrayList stuffingByteList =
            new System.Collections.ArrayList(new byte[] {0x80, 0x40, 0x0d, 0x06, 0x1b});

        public ByteStuffer()
        {
        }
        public byte[] StuffArray(byte[] data)
        {
            System.Collections.ArrayList stuffedData = new System.Collections.ArrayList();
            foreach(byte current in data)
            {
                if (stuffingByteList.Contains(current))
                {
                    stuffedData.Add(stuffMarker);
                    // The cast matters because ~ on a byte yields an int, and
                    // ToArray(typeof(byte)) below needs every element to be a boxed byte.
                    stuffedData.Add((byte) ~current);
                }
                else
                {
                    stuffedData.Add(current);
                }
            }
            return (byte[]) stuffedData.ToArray( typeof( byte ) );
        }
        public byte[] UnstuffArray(byte[] data)
        {
            System.Collections.ArrayList unstuffedData = new System.Collections.ArrayList();
            for(int i = 0; i < data.Length; i++)
            {
                byte current = data[i];
                if (current == stuffMarker)
                {
                    //if stuffMarker is the last byte in the array
                    //we take it as a part of useful information.
                    //It is not so elegant but simple 
                    if (i+1 < data.Length)
                        current = (byte) ~data[++i];
                }
                unstuffedData.Add(current);
            }
            return (byte[]) unstuffedData.ToArray( typeof( byte ) );
        }
    }
}
