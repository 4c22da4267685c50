using System;

namespace SerialTepl.tftp
{
    public class TFTPUtils
    {
        /// <summary>
        /// Create a complete and valid request packet encoded in a byte array
        /// </summary>
        /// <param name="opCode">a valid enum opcode Read or Write</param>
        /// <param name="remoteFile">The remote file name</param>
        /// <param name="tftpMode">The TFTP transfer mode</param>
        /// <returns>byte array containing the request packet</returns>
        public static byte[] CreateRequestPacket(Opcodes opCode, String remoteFile, Modes tftpMode)
        {
            int position = 0;
            String mode = tftpMode.ToString().ToLowerInvariant();
            byte[] returnPacket = new byte[remoteFile.Length + mode.Length + 4];
            returnPacket[position++] = 0;
            returnPacket[position++] = (byte)opCode;
            position += System.Text.Encoding.ASCII.GetBytes(remoteFile, 0, remoteFile.Length, returnPacket, position);
            returnPacket[position++] = 0;
            position += System.Text.Encoding.ASCII.GetBytes(mode, 0, mode.Length, returnPacket, position);
            returnPacket[position] = 0;
            return returnPacket;
        }
    }
}
