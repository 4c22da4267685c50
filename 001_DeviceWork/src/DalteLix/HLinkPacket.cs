/*
 * Declares packet header fields: three signature chars, then byte-count, CRC and type bytes.
 */
namespace DalteLix
{
    // пакет обмена с прибором 
    public struct HLinkPacket
    {
        public char signatureH;
        public char signatureP;
        public char signatureT;
        public byte nbytes;
        public byte crc;
        public byte type;
    } ;
}
