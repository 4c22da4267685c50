/*
 * Connection types, each carrying its display text in a Description attribute; RS232 starts at 1.
 */
using System.ComponentModel;

namespace SerialTepl.ConfigConnect
{
	public enum EnTypeConnect
	{
		[Description("RS232")]
		RS232 = 1,
		[Description("TCP Client")]
		TCPClient,
		[Description("TCP Server")]
		TCPServer,
		[Description("GSM-CSD")]
		GSM,
        /// <summary>
        /// UDP is set to 13, so TFTPMeltera is 14 and TCPServerID 15.
        /// </summary>
        [Description("UDP Client")]
        UDP = 13,
        [Description("tftp Meltera")]
        TFTPMeltera,
		[Description("TCP Server ID ")]
		TCPServerID
	}

}
