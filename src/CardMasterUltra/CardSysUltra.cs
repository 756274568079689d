/*
 * Polls a PC/SC smart-card reader through the ModWinsCard wrapper and reads and writes blocks on a
 * contactless card placed on it. A dispatcher timer runs the tick handler every 500 ms. While
 * nothing is connected, the tick lists the readers, which also creates the context handle. It then
 * connects to the first reader and, if that works, reads the card status and ATR to name the card
 * and set MaxBlocks. Changes of state reach the owner as strings through the callback given to the
 * constructor. Every command goes through Transmit, which shares one receive buffer and one length
 * field, so each caller sets RcvLen before sending and checks the trailing 90 00 status bytes
 * afterwards.
 */
using System;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace CardMasterUltra
{

	/// <summary>
	/// Holds one context handle and one card handle at a time. FindAllReaders must have set
	/// hContext before ConnectToCard, and a connect must succeed before any method that calls
	/// Transmit.
	/// </summary>
	class CardSysUltra
	{

		/// <summary>
		/// SCardConnect writes the protocol it agreed into Protocol, and each Transmit copies it
		/// into ioRequest. hCard and hContext stay zero until the native calls fill them.
		/// </summary>
		int Protocol, hCard, hContext;
		int ATRLen;
		int dwState;
		ModWinsCard.SCARD_IO_REQUEST ioRequest;

		/// <summary>
		/// Every command shares this buffer. Transmit writes the response here and callers read
		/// data and status bytes from it, so a response is only valid until the next command is
		/// sent.
		/// </summary>
		readonly byte[] RcvBuff = new byte[263];
		/// <summary>
		/// SCardStatus writes the ATR here. CheckCard passes a capacity of 32 bytes.
		/// </summary>
		readonly byte[] ATRVal = new byte[257];

		DispatcherTimer CardSysTimer;
		/// <summary>
		/// In/out length for SCardTransmit. The caller sets it to the response size it expects, and
		/// the call replaces it with the number of bytes actually received, which the read methods
		/// then use to find the status bytes.
		/// </summary>
		int RcvLen;

		string ReaderName = "";
		private bool _ConnectionActive;
		public bool ConnectionActive { get => _ConnectionActive; set => _ConnectionActive = value; }

		public delegate void CardEventDel(string CardName);

		/// <summary>
		/// Receives text such as "NO READER", "Reader Found: ..." or the Near Field status strings.
		/// The timer tick calls it on the dispatcher thread.
		/// </summary>
		public CardEventDel TimerCallback;

		private byte _pollOptionsByte = 0xE1;
		private int _MaxBlocks;
		public int MaxBlocks { get => _MaxBlocks; set => _MaxBlocks = value; }
		private string _CardName = "";
		public string CardName { get => _CardName; set => _CardName = value; }
		/// <summary>
		/// The tick compares against these exact strings, so editing one text changes when the
		/// callback fires.
		/// </summary>
		private string _CardStatus = "Near Field: Ready";
		public string CardStatus { get => _CardStatus; set => _CardStatus = value; }

		bool _CardInRange = false;
		public bool CardInRange { get => _CardInRange; set => _CardInRange = value; }

		public CardSysUltra(CardEventDel cb)
		{
			TimerCallback = cb;
		}

		/// <summary>
		/// Ticks run on the dispatcher of the thread that calls this, every 500 ms.
		/// </summary>
		public void SetupTimer()
		{
			CardSysTimer = new System.Windows.Threading.DispatcherTimer();
			CardSysTimer.Tick += CardSysTimer_Tick;
			int scantime = 500;

			CardSysTimer.Interval = new TimeSpan(0, 0, 0, 0, scantime);
			CardSysTimer.Start();
		}
		/// <summary>
		/// Needs SetupTimer to have run first, because the timer object is created there.
		/// </summary>
		public void StopTimer()
		{
			CardSysTimer.Stop();
		}

		void CardSysTimer_Tick(object sender, EventArgs e)
		{
			// Readers are listed again only while idle. FindAllReaders releases and recreates
			// hContext and resets ReaderName to the first reader found.
			if (!ConnectionActive && !CardInRange)
			{
				if (FindAllReaders().Count == 0)
				{
					TimerCallback("NO READER");
					return;
				}
				else
				{
					TimerCallback("Reader Found: "+ ReaderName);
				}
			}

			// A connect is tried on every tick, even with a card present. ConnectToCard first
			// disconnects the previous handle, so hCard is replaced each time.
			if (!ConnectToCard(ReaderName))
			{
				// State is cleared only on the change from in range to out of range, so the
				// callback fires once per removal rather than every 500 ms.
				if (CardInRange)
				{
					CardInRange = false;
					CardStatus = "Near Field: Ready";
					CardName = "";
					MaxBlocks = 0;
					TimerCallback(CardStatus);
				}
				return;
			}

			// CheckCard reinterprets the ATR on every successful tick, so CardName and MaxBlocks
			// are refreshed even when no callback fires.
			if (CheckCard())
			{
				// The flag makes the arrival callback fire once per card placement.
				if (!CardInRange)
				{
					CardInRange = true;
					if (CardStatus != "Near Field: Unit Connected")
					{
						CardStatus = "Near Field: Unit Connected";
						TimerCallback(CardStatus);
					}
				}
			}
		}

		/// <summary>
		/// Uses the usual two-call pattern. The first SCardListReaders call, with a null buffer,
		/// returns the needed length in cch. The second call fills a buffer of that size. This also
		/// establishes hContext, which ConnectToCard depends on, so this method must run before any
		/// connect. The context of an earlier call is released first.
		/// </summary>
		public StringCollection FindAllReaders()
		{
			StringCollection readerNames = new StringCollection();
			int retCode = -1;
			int cch = 0;
			try
			{
				// Releasing the old context first means each call leaves exactly one context open,
				// held in hContext.
				if (hContext != 0)
				{
					ModWinsCard.SCardReleaseContext(hContext);
				}
				//Establish context.
				retCode = ModWinsCard.SCardEstablishContext(
					ModWinsCard.SCARD_SCOPE_USER,
					0,
					0,
					ref hContext);
			}
			catch (SystemException)
			{
				MessageBox.Show("An error has occurred while attempting to locate a NFC reader device.\r\n\r\n" +
					"Suspected driver error.\r\n\r\n" +
					"Re-install your NFC reader or update driver.", "Reader Error", MessageBoxButton.OK, MessageBoxImage.Hand);

				return readerNames;
			}

			// Failures return an empty collection, which the tick reports as "NO READER".
			if (retCode != ModWinsCard.SCARD_S_SUCCESS)
			{
				ZalleRia.iDSPLog.WriteLine("InitReader ModWinsCard.SCardEstablishContext:" + ModWinsCard.GetScardErrMsg(retCode));
				return readerNames;
			}

			//Retrieve the required buffersize
			retCode = ModWinsCard.SCardListReaders(
				hContext,
				null,
				null,
				ref cch);
			if (retCode != ModWinsCard.SCARD_S_SUCCESS)
			{
				ZalleRia.iDSPLog.WriteLine("FindAllReaders().SCardListReaders FAILED: " + ModWinsCard.GetScardErrMsg(retCode) + " (Returning Empty StringCollection)");
				return new StringCollection();
			}

			//Retrieve the names of all installed readers.
			byte[] rName = new byte[cch];

			retCode = ModWinsCard.SCardListReaders(
				hContext,
				null,
				rName,
				ref cch);
			if (retCode != ModWinsCard.SCARD_S_SUCCESS)
			{
				ZalleRia.iDSPLog.WriteLine("FindAllReaders() Failed: " + ModWinsCard.GetScardErrMsg(retCode));
				return new StringCollection();
			}

			//Parse the readers buffer
			//The multi-string is a null-separated array of null-terminated strings.
			//Array is terminated with two '\0'.
			string devstring = "";
			// Each byte is cast straight to a char. For example, the bytes 'A' 0 'B' 0 0 add "A"
			// at the first zero, add "B" at the next zero, and then stop because the byte after
			// that zero is also zero.
			for (int count = 0; count < rName.Length; count++)
			{
				if (rName[count] != '\0')
				{
					devstring = devstring + new string((Char)rName[count], 1);
				}
				else
				{
					if (devstring != "")
					{
						readerNames.Add(devstring);
						devstring = "";
					}
					if (rName[count + 1] == '\0')
					{
						break;
					}
				}
			}

			//Set field variable to the first reader name in list.
			ReaderName = readerNames[0];

			return readerNames; //return list of reader names found...
		}

		/// <summary>
		/// Powers the card down and releases the context. hContext must then be created again by
		/// FindAllReaders before the next connect.
		/// </summary>
		public void ResetReader()
		{
			ModWinsCard.SCardDisconnect(hCard, ModWinsCard.SCARD_UNPOWER_CARD);
			ConnectionActive = false;
			ModWinsCard.SCardReleaseContext(hContext);
		}

		/// <summary>
		/// Returns 0x00 when the query fails. Otherwise it returns the second response byte, the
		/// option that follows the 90 status byte, and caches it.
		/// </summary>
		public byte GetPollingOptions()
		{
			if (!GetParam())
			{
				return 0x00;
			}

			_pollOptionsByte = RcvBuff[1];

			return _pollOptionsByte;
		}

		public bool SetPollingOptions(byte pollOpt)
		{
			ZalleRia.iDSPLog.WriteLine("Setting Card Reader polling options");

			// The cached byte changes before sending, so it holds the requested value even if the
			// transmit fails.
			_pollOptionsByte = pollOpt;

			byte[] b = new byte[5];
			b[0] = 0xFF;
			b[1] = 0x00;
			b[2] = 0x51;
			b[3] = _pollOptionsByte;
			b[4] = 0x00;

			// The reply is 2 bytes, the 90 status byte and the option.
			RcvLen = 2;
			int retCode = Transmit(b);
			// Only the transport result is checked. The status bytes left in RcvBuff are not
			// inspected here.
			if (retCode != ModWinsCard.SCARD_S_SUCCESS)
			{
				ZalleRia.iDSPLog.WriteLine("FAIL In SetPollingOptions() :" + ModWinsCard.GetScardErrMsg(retCode));
				return false;
			}
			else
			{
				return true;
			}
		}

		/// <summary>
		/// Sends the query for the reader's option byte. True means only that the transmit
		/// succeeded, and the reply stays in RcvBuff for GetPollingOptions to read.
		/// </summary>
		bool GetParam()
		{
			int byteCount = 5;
			// Expects 2 response bytes, and RcvBuff[1] is then taken as the option byte.
			RcvLen = 2;

			byte[] p = new byte[byteCount];
			p[0] = 0xFF;
			p[1] = 0x00;
			p[2] = 0x50;
			p[3] = 0x00;
			p[4] = 0x00;

			int retCode = Transmit(p);
			if (retCode != ModWinsCard.SCARD_S_SUCCESS)
			{
				ZalleRia.iDSPLog.WriteLine("FAIL In GetParam() :" + ModWinsCard.GetScardErrMsg(retCode));
				return false;
			}
			return true;
		}

		public bool ConnectToCard(string rdrName)
		{
			ReaderName = rdrName;

			if (ConnectionActive)
			{
				ModWinsCard.SCardDisconnect(hCard, ModWinsCard.SCARD_UNPOWER_CARD);
			}

			// Shared mode leaves the reader open to other processes. Either T0 or T1 is accepted,
			// and the one chosen comes back in Protocol.
			int ioSts = ModWinsCard.SCardConnect(
					hContext,
					rdrName,
					ModWinsCard.SCARD_SHARE_SHARED,
					ModWinsCard.SCARD_PROTOCOL_T0 | ModWinsCard.SCARD_PROTOCOL_T1,
					ref hCard,
					ref Protocol);

			if (ioSts != ModWinsCard.SCARD_S_SUCCESS)
			{
				ConnectionActive = false;
				return false;
			}

			ConnectionActive = true;
			return true;
		}

		public bool CheckCard()
		{
			int readerLen = 0;
			// ATRLen is in/out: 32 bytes of capacity going in, the real ATR length coming out.
			// InterpretATR then picks its branches by that length.
			ATRLen = 32;

			int ioSts = ModWinsCard.SCardStatus(hCard, ReaderName, ref readerLen, ref dwState, ref Protocol, ref ATRVal[0], ref ATRLen);
			if (ioSts != ModWinsCard.SCARD_S_SUCCESS)
			{
				ZalleRia.iDSPLog.WriteLine("SCardStatus in CheckCard() Failed : " + ModWinsCard.GetScardErrMsg(ioSts));
				// MaxBlocks is zeroed so that ReadAll reads nothing after a failed status check.
				MaxBlocks = 0;
				return false;
			}

			InterpretATR();
			return true;
		}

		/// <summary>
		/// Sets CardName from the ATR and, for three MIFARE types, MaxBlocks. Other card types
		/// leave MaxBlocks as it was.
		/// </summary>
		void InterpretATR()
		{
			string strTP;
			string strTP2;
			string RATR; // Historical byte string in the format, 1B 8X 80
			string RID;
			string strTemp;

			string strCardName = "NO CARD";

			// ATRs of 14 bytes or fewer leave the name as "NO CARD". Names found below start with
			// a space, for example " Mifare Ultralight".
			if (ATRLen > 14)
			{
				RATR = "";
				strTP2 = "";
				RID = "";

				for (var i = 7; i <= 11; i++)
				{
					RATR = RATR + " " + $"{ATRVal[i]:X2}";
				}

				for (var i = 0; i <= 4; i++)
				{
					strTemp = ATRVal[i].ToString();

					for (var j = 1; j <= 4; j++)
					{
						// Halving four times keeps the high nibble of the byte. For example, 0x8F
						// = 143 goes to 71, then 35, then 17, then 8.
						strTemp = System.Convert.ToString(System.Convert.ToInt32(strTemp) / 2);
					}

					if (i == 49 & strTemp == "8")
					{
						RID += "8X";
						strTP2 += "8X";
					}
					else if (i == 4)
					{
						RID = RID + " " + $"{ATRVal[i]:X2}";
					}
					else
					{
						RID = RID + " " + $"{ATRVal[i]:X2}";
						strTP2 = strTP2 + " " + $"{ATRVal[i]:X2}";
					}
				}

				// for Mifare Standard 1K/4K, Mifare Ultralight
				// atr(12/13/14) are 00
				strCardName = "";

				// This branch and the next both test byte 12 = 0x03. With bytes 13 and 14 as F0
				// 11, this one names FeliCa 212K and the next adds nothing, because byte 13 is
				// neither 0x00 nor 0xFF.
				if (ATRVal[12] == 0x03 && ATRVal[13] == 0xf0)
				{
					switch (ATRVal[14])
					{
						case 0x11:         // for Felica 212K
							strCardName = " FeliCa 212K";
							break;
						case 0x12:         // for Felica 424K
							strCardName = " Felica 424K";
							break;
						case 0x04:         // for Topaz
							strCardName = " Topaz";
							break;
					}
				}

				if (ATRVal[12] == 0x03)
				{
					if (ATRVal[13] == 0x00)
					{
						// Byte 14 picks the card. For example, 0x03 gives " Mifare Ultralight"
						// with MaxBlocks 16, which ReadAll then uses as its upper bound.
						switch (ATRVal[14])
						{
							case 0x01:
								strCardName += " Mifare Standard 1K";
								MaxBlocks = 64;
								break;
							case 0x02:
								strCardName += " Mifare Standard 4K";
								MaxBlocks = 256;
								break;
							case 0x03:
								strCardName += " Mifare Ultralight";
								MaxBlocks = 16;
								break;
							case 0x04:
								strCardName += " SLE55R_XXXX";
								break;
							case 0x06:
								strCardName += " SR176";
								break;
							case 0x07:
								strCardName += " SRI X4K";
								break;
							case 0x08:
								strCardName += " AT88RF020";
								break;
							case 0x09:
								strCardName += " AT88SC0204CRF";
								break;
							case 0x0A:
								strCardName += " AT88SC0808CRF";
								break;
							case 0x0B:
								strCardName += " AT88SC1616CRF";
								break;
							case 0x0C:
								strCardName += " AT88SC3216CRF";
								break;
							case 0x0D:
								strCardName += " AT88SC6416CRF";
								break;
							case 0x0E:
								strCardName += " SRF55V10P";
								break;
							case 0x0F:
								strCardName += " SRF55V02P";
								break;
							case 0x10:
								strCardName += " SRF55V10S";
								break;
							case 0x11:
								strCardName += " SRF55V02S";
								break;
							case 0x12:
								strCardName += " TAG IT";
								break;
							case 0x13:
								strCardName += " LRI512";
								break;
							case 0x14:
								strCardName += " ICODESLI";
								break;
							case 0x15:
								strCardName += " TEMPSENS";
								break;
							case 0x16:
								strCardName += " I.CODE1";
								break;
							case 0x17:
								strCardName += " PicoPass 2K";
								break;
							case 0x18:
								strCardName += " PicoPass 2KS";
								break;
							case 0x19:
								strCardName += " PicoPass 16K";
								break;
							case 0x1A:
								strCardName += " PicoPass 16KS";
								break;
							case 0x1B:
								strCardName += " PicoPass 16K(8x2)";
								break;
							case 0x1C:
								strCardName += " PicoPass 16KS(8x2)";
								break;
							case 0x1D:
								strCardName += " PicoPass 32KS(16+16)";
								break;
							case 0x1E:
								strCardName += " PicoPass 32KS(16+8x2)";
								break;
							case 0x1F:
								strCardName += " PicoPass 32KS(8x2+16)";
								break;
							case 0x20:
								strCardName += " PicoPass 32KS(8x2+8x2)";
								break;
							case 0x21:
								strCardName += " LRI64";
								break;
							case 0x22:
								strCardName += " I.CODE UID";
								break;
							case 0x23:
								strCardName += " I.CODE EPC";
								break;
							case 0x24:
								strCardName += " LRI12";
								break;
							case 0x25:
								strCardName += " LRI128";
								break;
							case 0x26:
								strCardName += " Mifare Mini";
								break;
						}
					}
					else if(ATRVal[13] == 0xff && ATRVal[14] == 0x09)
					{
						strCardName += " Mifare Mini";
					}
				}
			}

			// ATS = Mifare Plus 4K Ev1 or Mifare Plus 2K EV1
			if (ATRLen == 11)
			{
				RATR = "";

				for (var i = 4; i <= 9; i++)
				{
					RATR = RATR + " " + $"{ATRVal[i]:X2}";
				}

				if (RATR == " 06 75 77 81 02 80")
				{
					// Mifare Plus 4K EV1
				}
			}

			// ATS = SmartMX P5C036  with Mifare 1K emulation or
			//       SmartMX P5C072  with Mifare 4K emulation or
			//       SmartMX P5CN072 with Mifare 4K emulation
			if (ATRLen == 17)
			{
				RATR = "";

				for (var i = 4; i <= 15; i++)
				{
					RATR = RATR + " " + $"{RcvBuff[i]:X2}";
				}

				if (RATR == "50122345561253544E3381C3")
				{
					// SmartMX with Mifare emulation
				}
			}

			// For MIFARE DESFire, ATR(i) are as follows:
			strTemp = "";

			strTP = "3B8X800150";
			strTP2 = "3B8X8001";

			if (strTemp == strTP || strTemp == strTP2)
			{
				// Mifare DESFire
			}

			// The name is stored even when empty, which happens when the ATR is longer than 14
			// bytes but matches no pattern.
			CardName = strCardName;

		}

		int Transmit(byte[] OutBuf)
		{
			// The same SCARD_IO_REQUEST serves as both send and receive PCI. Its length 8 covers
			// its two 32-bit fields.
			ioRequest.dwProtocol = Protocol;
			ioRequest.cbPciLength = 8;
			// If the native call throws, the exception is logged and iStatus keeps this starting
			// value.
			int iStatus = 0x00;

			try
			{
				iStatus = ModWinsCard.SCardTransmit(hCard, ref ioRequest, ref OutBuf[0], OutBuf.Length, ref ioRequest, ref RcvBuff[0], ref RcvLen);
			}
			catch (SystemException Ex)
			{
				ZalleRia.iDSPLog.WriteLine("Exception while transmitting to NFC Reader\r\n" + Ex.Message);
			}

			return iStatus;
		}

		/// <summary>
		/// Reads blocks strtBlk to MaxBlocks − 1 and stops at the first failure. With MaxBlocks 0
		/// the loop does not run and the method returns true. The table must have a row for every
		/// block number read.
		/// </summary>
		public bool ReadAll(byte strtBlk, DataTable theDataTable)
		{
			ZalleRia.iDSPLog.WriteLine("Reading All NFC Card Blocks");

			for (int i = strtBlk; i < MaxBlocks; i++)
			{
				if (!ReadBlock((byte)i, theDataTable))
				{
					return false;
				}
			}
			return true;
		}

		public bool ReadBlock(byte blkNum, DataTable theDataTable)
		{
			// read the nfc card
			int byteCount = 4;

			byte[] readBlockCmd = new byte[5];

			readBlockCmd[0] = 0xFF;
			readBlockCmd[1] = 0xB0;
			readBlockCmd[2] = 0x00;
			readBlockCmd[3] = blkNum;	// Starting Block number
			readBlockCmd[4] = (byte)byteCount;        // bytes to read

			// 4 data bytes plus the 2 status bytes give 6.
			RcvLen = readBlockCmd[4] + 2;

			int retCode = 0;
			try
			{
				retCode = Transmit(readBlockCmd);
			}
			catch (SystemException Ex)
			{
				ZalleRia.iDSPLog.WriteLine("Exception transmitting in CardSysUltra.ReadBlock()\r\n" + Ex.Message);
				return false;
			}

			if (retCode != ModWinsCard.SCARD_S_SUCCESS)
			{
				ZalleRia.iDSPLog.WriteLine("ReadBlock Error in Transmit:" + ModWinsCard.GetScardErrMsg(retCode));
				return false;
			}

			if (RcvLen < 2)
			{
				ZalleRia.iDSPLog.WriteLine("RcvLen was less than 2 in CardSysUltra.ReadBlock(), terminated process");
				return false;
			}

			// checking if we have valid data in block
			// ensure two last bytes are 9000
			if ((RcvBuff[RcvLen - 2] == 0x90) && (RcvBuff[RcvLen - 1] == 0))
			{
				for (var i = 0; i < RcvLen - 2; i++)
				{
					// Row index is the block number and the column name is the byte offset in hex,
					// "00" to "03" for a 4-byte read.
					theDataTable.Rows[blkNum][i.ToString("X2")] = RcvBuff[i];
				}
			}
			else
			{
				// Only a 63 00 status is logged. Any other non-90 00 status fails silently.
				if ((RcvBuff[RcvLen - 2] == 0x63) && (RcvBuff[RcvLen - 1] == 0))
				{
					ZalleRia.iDSPLog.WriteLine("ERR: ReadBlock: " + blkNum + " The Operation Failed [" +
					   $"{RcvBuff[RcvLen - 2]:X2}" +
						" " +
					   $"{RcvBuff[RcvLen - 1]:X2}" +
					   "]");
				}
				return false;
			}

			return true;
		}

		public bool ReadString(byte blkNum, ref string readStr)
		{
			readStr = "";
			int byteCount = 4;

			byte[] readBlockCmd = new byte[5];

			readBlockCmd[0] = 0xFF;
			readBlockCmd[1] = 0xB0;
			readBlockCmd[2] = 0x00;
			readBlockCmd[3] = blkNum;	// Starting Block number
			readBlockCmd[4] = (byte)byteCount;        // bytes to read

			RcvLen = readBlockCmd[4] + 2;
			
			int retCode = 0;
			try
			{
				retCode = Transmit(readBlockCmd);
			}
			catch (SystemException Ex)
			{
				ZalleRia.iDSPLog.WriteLine("Exception in CardSysUltra.ReadString()\r\n" + Ex.Message);
				return false;
			}

			if (retCode != ModWinsCard.SCARD_S_SUCCESS)
			{
				ZalleRia.iDSPLog.WriteLine("ReadBlock Error in Transmit:" + ModWinsCard.GetScardErrMsg(retCode));
				return false;
			}

			if (RcvLen < 2)
			{
				ZalleRia.iDSPLog.WriteLine("RcvLen was less than 2 in CardSysUltra.ReadString(), terminated process");
				return false;
			}

			// checking if we have valid data in block
			// ensure two last bytes are 9000
			if ((RcvBuff[RcvLen - 2] == 0x90) && (RcvBuff[RcvLen - 1] == 0))
			{
				for (var i = 0; i < RcvLen - 2; i++)
				{
					// Bytes of 128 and above are dropped. Zero bytes are kept as '\0' chars for
					// the caller to trim.
					if (RcvBuff[i] <= 127)
					{
						readStr += ((char)RcvBuff[i]).ToString();
					}
				}
			}
			else
			{
				if ((RcvBuff[RcvLen - 2] == 0x63) && (RcvBuff[RcvLen - 1] == 0))
				{
					ZalleRia.iDSPLog.WriteLine("ERR: ReadBlock: " + blkNum + " The Operation Failed [" +
					   $"{RcvBuff[RcvLen - 2]:X2}" +
						" " +
					   $"{RcvBuff[RcvLen - 1]:X2}" +
					   "]");
				}
				return false;
			}

			return true;
		}

		public bool ReadIDNameFromCard(ref string IDName, ref string IDSerial, ref int IDCount)
		{
			ZalleRia.iDSPLog.WriteLine("Reading IDName from Card");

			string temp = "";

			string result = "";

			// The name is the concatenation of blocks 4 to 7, each with trailing zeros trimmed.
			// The serial comes from blocks 8 to 10, and the count from block 15.
			if (!ReadString(4, ref temp))
			{
				return false;
			}
			result += temp.TrimEnd(new char[] { '\0' });
			if (!ReadString(5, ref temp))
			{
				return false;
			}
			result += temp.TrimEnd(new char[] { '\0' });

			if (!ReadString(6, ref temp))
			{
				return false;
			}
			result += temp.TrimEnd(new char[] { '\0' });

			if (!ReadString(7, ref temp))
			{
				return false;
			}
			result += temp.TrimEnd(new char[] { '\0' });

			// IDName is assigned before the serial blocks are read, so it may already hold a value
			// when the method returns false.
			IDName = result;

			temp = "";
			result = "";
			if (!ReadString(8, ref temp))
			{
				return false;
			}
			result += temp.TrimEnd(new char[] { '\0' });
			if (!ReadString(9, ref temp))
			{
				return false;
			}
			result += temp.TrimEnd(new char[] { '\0' });

			if (!ReadString(10, ref temp))
			{
				return false;
			}
			result += temp.TrimEnd(new char[] { '\0' });

			IDSerial = result;

			int count = 0;
			if (!ReadCount(15, ref count))
			{
				return false;
			}
			IDCount = count;

			return true;
		}

		public bool ReadCount(byte blkNum, ref int count)
		{
			int byteCount = 4;

			byte[] readBlockCmd = new byte[5];

			readBlockCmd[0] = 0xFF;
			readBlockCmd[1] = 0xB0;
			readBlockCmd[2] = 0x00;
			readBlockCmd[3] = blkNum;    // milestoneplus chip is 1 block per 1 page!
			readBlockCmd[4] = (byte)byteCount;        // bytes to read

			RcvLen = readBlockCmd[4] + 2;
			
			uint finalCount = 0;

			int retCode = 0;
			try
			{
				retCode = Transmit(readBlockCmd);
			}
			catch (SystemException Ex)
			{
				ZalleRia.iDSPLog.WriteLine("Exception during CardSysUltra.ReadCount()\r\n" + Ex.Message);
				return false;
			}

			if (retCode != ModWinsCard.SCARD_S_SUCCESS)
			{
				ZalleRia.iDSPLog.WriteLine("ReadBlock Error in Transmit:" + ModWinsCard.GetScardErrMsg(retCode));
				return false;
			}

			if (RcvLen < 2)
			{
				ZalleRia.iDSPLog.WriteLine("RcvLen was less than 2 in CardSysUltra.ReadCount(), terminated process");
				return false;
			}

			// checking if we have valid data in block
			// ensure two last bytes are 9000
			if ((RcvBuff[RcvLen - 2] == 0x90) && (RcvBuff[RcvLen - 1] == 0))
			{
				for (var i = 0; i < RcvLen - 2; i++)
				{
					uint temp1 = RcvBuff[i];
					// Little-endian. For example, the bytes 01 02 00 00 give 1 + (2 << 8) = 513.
					finalCount += (temp1 << (i * 8));
				}
			}
			else if ((RcvBuff[RcvLen - 2] == 0x63) && (RcvBuff[RcvLen - 1] == 0))
			{
				ZalleRia.iDSPLog.WriteLine("ERR: ReadBlock: " + blkNum + " The Operation Failed [" +
				   $"{RcvBuff[RcvLen - 2]:X2}" +
					" " +
				   $"{RcvBuff[RcvLen - 1]:X2}" +
				   "]");
				return false;
			}
			else
			{
				return false;
			}

			// The cast keeps the 32 bits, so a value of 0x80000000 or more becomes a negative int.
			count = (int)finalCount;

			return true;
		}

		/// <summary>
		/// Read-modify-write on block 15, in the same little-endian layout that ReadCount uses. For
		/// example, a count of 513 becomes 514 and is written as 02 02 00 00.
		/// </summary>
		public bool IncCheckOutCount()
		{
			int count = 0;
			if (!ReadCount(15, ref count))
			{
				return false;
			}

			count++;

			byte[] buff = new byte[4];

			buff[0] = (byte)count;
			buff[1] = (byte)(count >> 8);
			buff[2] = (byte)(count >> 16);
			buff[3] = (byte)(count >> 24);

			if (!WriteBlock(15, buff))
			{
				ZalleRia.iDSPLog.WriteLine("Failed Writing count TO Block 15");
				return false;
			}

			return true;
		}

		public bool WriteBlock(byte blkNum, byte[] dataToWrite)
		{
			// Five header bytes followed by the data. For example, 4 data bytes give a 9-byte
			// command whose length byte is 4.
			byte[] writeBlockCmd = new byte[((dataToWrite.Count()) + 5)];

			writeBlockCmd[0] = 0xFF;
			writeBlockCmd[1] = 0xD6;
			writeBlockCmd[2] = 0x00;
			writeBlockCmd[3] = blkNum;    // milestoneplus chip is 1 block per 1 page!
			writeBlockCmd[4] = (byte)(dataToWrite.Count());        // bytes to write

			for (int i = 0; i < dataToWrite.Count(); i++)
			{
				writeBlockCmd[i + 5] = dataToWrite[i];
			}

			// A write returns no data, only the two status bytes.
			RcvLen = 2;

			int retCode = 0;
			try
			{
				retCode = Transmit(writeBlockCmd);
			}
			catch (SystemException Ex)
			{
				ZalleRia.iDSPLog.WriteLine("Exception in CardSysUltra.WriteBlock()\r\n" + Ex.Message);
				return false;
			}

			if (retCode != ModWinsCard.SCARD_S_SUCCESS)
			{
				return false;
			}
			else
			{
				// With no data in the reply, the 90 00 status sits at offsets 0 and 1.
				if ((RcvBuff[0] == 0x90) && (RcvBuff[1] == 0))
				{
					return true;
				}
				else
				{
					return false;
				}
			}
		}
	}
}
