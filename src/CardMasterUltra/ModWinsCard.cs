/*
 * Declares the PC/SC smart-card functions of winscard.dll for P/Invoke and turns their return
 * codes into text. Under PC/SC a context from SCardEstablishContext comes first, a card handle
 * from SCardConnect is then needed for SCardStatus and SCardTransmit, and SCardDisconnect and
 * SCardReleaseContext end them in that order. Each function returns an int that equals
 * SCARD_S_SUCCESS on success, and any other value can be passed to GetScardErrMsg.
 */
using System.Runtime.InteropServices;

namespace CardMasterUltra
{
	/// <summary>
	/// The calls into winscard.dll that CardSysUltra makes, with the constants of winscard.h that it
	/// names. Handles are 32-bit ints, so the process must run as 32-bit.
	/// </summary>
	static class ModWinsCard
	{
		public const int SCARD_S_SUCCESS = 0;
		public const int SCARD_SCOPE_USER = 0;
		/// <summary>
		/// Lets other applications connect to the same card while this handle is open.
		/// </summary>
		public const int SCARD_SHARE_SHARED = 2;
		/// <summary>
		/// The protocol values are bit flags, so SCARD_PROTOCOL_T0 | SCARD_PROTOCOL_T1 = 3 lets the
		/// reader pick either one.
		/// </summary>
		public const int SCARD_PROTOCOL_T0 = 0x01;
		public const int SCARD_PROTOCOL_T1 = 0x02;
		/// <summary>
		/// A Disposition value for SCardDisconnect: the card is powered down when the handle is
		/// released.
		/// </summary>
		public const int SCARD_UNPOWER_CARD = 2;

		/// <summary>
		/// Sequential layout keeps the two 32-bit fields in the order of the native struct, so it
		/// is 8 bytes long, and cbPciLength holds that size.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct SCARD_IO_REQUEST
		{
			public int dwProtocol;
			public int cbPciLength;
		}

		[DllImport("winscard.dll")]
		public static extern int SCardEstablishContext(int dwScope, int pvReserved1, int pvReserved2, ref int phContext);

		[DllImport("winscard.dll")]
		public static extern int SCardReleaseContext(int phContext);

		/// <summary>
		/// Byte arrays are used rather than strings because the reader list is a multi-string:
		/// names separated by NULs and ended by a double NUL. Passing null for Readers returns the
		/// needed length in pcchReaders.
		/// </summary>
		[DllImport("winscard.dll", EntryPoint = "SCardListReadersA", CharSet = CharSet.Ansi)]
		public static extern int SCardListReaders(int hContext, byte[] Groups, byte[] Readers, ref int pcchReaders);

		/// <summary>
		/// On success phCard receives the card handle, and ActiveProtocol receives the one protocol
		/// chosen from the dwPrefProtocol flags.
		/// </summary>
		[DllImport("winscard.dll", EntryPoint = "SCardConnectA", CharSet = CharSet.Ansi)]
		public static extern int SCardConnect(int hContext, string szReaderName, int dwShareMode, int dwPrefProtocol, ref int phCard, ref int ActiveProtocol);

		[DllImport("winscard.dll")]
		public static extern int SCardDisconnect(int hCard, int Disposition);

		/// <summary>
		/// The ATR is passed as ref to the first byte of an array, so the native side writes into
		/// that array. ATRLen goes in as the buffer size and comes back as the ATR length.
		/// </summary>
		[DllImport("winscard.dll", EntryPoint = "SCardStatusA", CharSet = CharSet.Ansi)]
		public static extern int SCardStatus(int hCard, string szReaderName, ref int pcchReaderLen, ref int State, ref int Protocol, ref byte ATR, ref int ATRLen);

		/// <summary>
		/// Both buffers are passed as ref to their first byte. RecvBuffLen goes in as the receive
		/// buffer's capacity and comes back as the number of bytes received.
		/// </summary>
		[DllImport("winscard.dll")]
		public static extern int SCardTransmit(int hCard, ref SCARD_IO_REQUEST pioSendRequest, ref byte SendBuff, int SendBuffLen, ref SCARD_IO_REQUEST pioRecvRequest, ref byte RecvBuff, ref int RecvBuffLen);

		/// <summary>
		/// The text of a PC/SC return code; a code not listed here is shown as its hex value.
		/// </summary>
		public static string GetScardErrMsg(int ReturnCode)
		{
			// PC/SC error codes have the top bit set, so as an int they are negative: 0x80100003
			// arrives as -2146435069. The cast to uint lets the case labels be written in hex.
			switch ((uint)ReturnCode)
			{
				case 0x00000000: return "No error was encountered.";
				case 0x80100001: return "An internal consistency check failed.";
				case 0x80100002: return "The action was cancelled by an SCardCancel request.";
				case 0x80100003: return "The supplied handle was invalid.";
				case 0x80100004: return "One or more of the supplied parameters could not be properly interpreted.";
				case 0x80100005: return "Registry startup information is missing or invalid.";
				case 0x80100006: return "Not enough memory available to complete this command.";
				case 0x80100007: return "An internal consistency timer has expired.";
				case 0x80100008: return "The data buffer to receive returned data is too small for the returned data.";
				case 0x80100009: return "The specified reader name is not recognized.";
				case 0x8010000A: return "The user-specified timeout value has expired.";
				case 0x8010000B: return "The smart card cannot be accessed because of other connections outstanding.";
				case 0x8010000C: return "The operation requires a smart card, but no smart card is currently in the device.";
				case 0x8010000D: return "The specified smart card name is not recognized.";
				case 0x8010000E: return "The system could not dispose of the media in the requested manner.";
				case 0x8010000F: return "The requested protocols are incompatible with the protocol currently in use with the smart card.";
				case 0x80100010: return "The reader or smart card is not ready to accept commands.";
				case 0x80100011: return "One or more of the supplied parameters values could not be properly interpreted.";
				case 0x80100012: return "The action was cancelled by the system, presumably to log off or shut down.";
				case 0x80100013: return "An internal communications error has been detected.";
				case 0x80100014: return "An internal error has been detected, but the source is unknown.";
				case 0x80100015: return "An ATR obtained from the registry is not a valid ATR string.";
				case 0x80100016: return "An attempt was made to end a non-existent transaction.";
				case 0x80100017: return "The specified reader is not currently available for use.";
				case 0x80100018: return "The operation has been aborted to allow the server application to exit.";
				case 0x80100019: return "The PCI Receive buffer was too small.";
				case 0x8010001A: return "The reader driver does not meet minimal requirements for support.";
				case 0x8010001B: return "The reader driver did not produce a unique reader name.";
				case 0x8010001C: return "The smart card does not meet minimal requirements for support.";
				case 0x8010001D: return "The Smart card resource manager is not running.";
				case 0x8010001E: return "The Smart card resource manager has shut down.";
				case 0x8010001F: return "An unexpected card error has occurred.";
				case 0x8010002E: return "Cannot find a smart card reader.";
				case 0x80100065: return "The reader cannot communicate with the smart card, due to ATR configuration conflicts.";
				case 0x80100066: return "The smart card is not responding to a reset.";
				case 0x80100067: return "Power has been removed from the smart card, so that further communication is not possible.";
				case 0x80100068: return "The smart card has been reset, so any shared state information is invalid.";
				case 0x80100069: return "The smart card has been removed, so further communication is not possible.";
				// "X8" prints the int's two's-complement bits, so an unlisted code such as
				// 0x80100070 shows as "80100070", not as a negative number.
				default: return "Unknown PC/SC error 0x" + ReturnCode.ToString("X8") + ".";
			}
		}
	}
}
