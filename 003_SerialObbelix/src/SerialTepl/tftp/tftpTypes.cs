/*
 * TFTP transfer modes and packet opcodes.
 */
namespace SerialTepl.tftp
{
    public enum Modes { Unknown, NetAscii, Octet, Mail }
    /// <summary>
    /// Unknown is 0, so Read to Error get TFTP's opcode numbers 1 to 5.
    /// </summary>
    public enum Opcodes { Unknown, Read, Write, Data, Ack, Error }
}
