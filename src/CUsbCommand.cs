/*
 * Builds fixed-format binary command frames and exchanges them over a serial link with a device's
 * main CPU, FPGA configuration flash, RM module and self-programming area, reading each reply from
 * the shared GVar.RxBuffer. Each public method fills a frame (STX, a two-byte big-endian length
 * counting every byte after it, a target byte, a command byte, then address and data), clears the
 * receive buffer, and hands the frame to fncSendBinary, or to fncSendBinary_erasePage for a page
 * erase. Those helpers log the frame, write it, and poll with Application.DoEvents until
 * GVar.ComStatus leaves COM_WAIT. They take the reply length from RxBuffer[1..2] and ACK or NAK
 * from RxBuffer[3], and any payload starts at RxBuffer[4]. All receive state (RxBuffer,
 * RxReceivedIndex, ReadRequestByteCount, ComStatus) lives in GVar, so calls must not overlap, and
 * most methods close the port when the exchange reports NG. Results come back as a bool or
 * UsbReceive plus ref parameters.
 */
using System;
using System.Windows.Forms;



namespace Sony.PelraVia.DWX.Updater
{
#pragma warning disable 0414, 0219

	/// <summary>
	/// Apart from UsbUpdateEnableDone, no state is kept between calls; every reply passes through
	/// GVar.
	/// </summary>
	internal class CUsbCommand
	{
		//インスタンス化
		private CTimer        Tim;
		/// <summary>
		/// Every frame is written through this wrapper, and most methods close it after a failed
		/// exchange; ReleaseWriteProtect is the only method here that reopens it.
		/// </summary>
		private CSerialPort    SerialPort;

		/// <summary>
		/// Set when SubReadUsbUpdate sends the enable value. Cleared when it sends disable, or when
		/// fncSendBinary sees the USB-update command rejected as unknown. While it is true,
		/// SubReadUsbUpdate(false) still sends the disable command.
		/// </summary>
		bool UsbUpdateEnableDone;		

		/// <summary>
		/// Both helpers are built from the same form; Tim supplies the TIMEOUT timer that the send
		/// helpers start before waiting for a reply.
		/// </summary>
		public CUsbCommand(mainForm Form)
		{
			SerialPort	= new CSerialPort(Form);
			Tim			= new CTimer(Form);
		}

		/// <summary>
		/// TXメインEEPROM読み出し
		/// </summary>
		/// <param name="type">責コマンドタイプ</param>
		/// <param name="s_readAddress">読み出しアドレス</param>
		/// <param name="pData">読み出しデータ(戻り値)</param>
		/// <returns>OKorNG</returns>
		public bool SubPageReadTxMainEepRom(byte type, int s_readAddress, ref byte[] pData)
		{
			bool		e				= false;
			byte[]	sbyDst			= new byte[7];

			// The length bytes count every byte after themselves, so this 7-byte frame declares 4:
			// target, command and two address bytes.
			sbyDst[0] = Constant.cCMD_USB_STX;			/* コマンド開始コード		*/
			sbyDst[1] = 0x00;			/* コマンド長(上位)			*/
			sbyDst[2] = 4;				/* コマンド長(下位)			*/
			sbyDst[3] = Constant.cCMD_USB_TARGET_MAIN_CPU;				/* コマンドタイプ			*/

			// TX and MIC share the TX page-read command and RX uses the RX1 one; any other type
			// returns false before the buffer is cleared or anything is sent.
			switch (type)
			{
				case Constant.cKIND_MODEL_TX:
				case Constant.cKIND_MODEL_MIC:
					sbyDst[4] = Constant.cCMD_TX_READ_EEPROM_PAGE;		/* コマンド					*/
					break;
				case Constant.cKIND_MODEL_RX:
					sbyDst[4] = Constant.cCMD_RX1_READ_EEPROM_PAGE;		/* コマンド					*/
					break;
				default:
					return e;
			}

			// The address goes high byte first, so 0x1234 is sent as 12 34; bits above 16 are
			// dropped by the byte casts.
			sbyDst[5] = (byte)(s_readAddress / 256);			/* eepRom Address	*/
			sbyDst[6] = (byte)(s_readAddress % 256);			/* eepRom Address	*/

			/********************************/

			clearRxBuffer();

			// fncSendBinary returns only ACK or NG, so any non-NG result means the device
			// acknowledged; on NG the port is closed and false is returned.
			if (fncSendBinary(ref sbyDst) == UsbReceive.NG)
			{
				SerialPort.PortClose();
			}
			else
			{
				// Eight payload bytes are copied from RxBuffer[4], so pData must hold at least
				// eight.
				for (int i = 0; i < 8; i++)
				{
					pData[i] = GVar.RxBuffer[4 + i];
				}
				e = true;
			}
			return e;
		}

		/// <summary>
		/// メインEEPROM読み出し
		/// </summary>
		/// <param name="s_readAddress">読み出しアドレス</param>
		/// <param name="pData">読み出しデータ(戻り値)</param>
		/// <returns>OKorNG</returns>
		public bool SubPageReadMainEepRom(ushort s_readAddress, ref byte[] pData)
		{
			bool		e				= false;
			byte[]	sbyDst			= new byte[7];


			sbyDst[0] = Constant.cCMD_USB_STX;			/* コマンド開始コード		*/
			sbyDst[1] = 0x00;			/* コマンド長(上位)			*/
			sbyDst[2] = 4;			/* コマンド長(下位)			*/
			sbyDst[3] = Constant.cCMD_USB_TARGET_MAIN_CPU;			/* コマンドタイプ			*/
			sbyDst[4] = Constant.cCMD_READ_MAIN_EEPROM_PAGE;			/* コマンド				*/

			// Unlike the TX page read, this address goes low byte first, so 0x1234 is sent as 34
			// 12.
			sbyDst[5] = (byte)(s_readAddress % 256);		/* eepRom Address	*/
			sbyDst[6] = (byte)(s_readAddress / 256);		/* eepRom Address	*/

			/********************************/

			clearRxBuffer();

			if (fncSendBinary(ref sbyDst) == UsbReceive.NG)
			{
				SerialPort.PortClose();
			}
			else
			{
				// This is the same eight-byte copy as the TX read; SubReadSerialNumber_S0xD
				// depends on this size when it passes its eight-byte buffer.
				for (int i = 0; i < 8; i++)
				{
					pData[i] = GVar.RxBuffer[4 + i];
				}
				e = true;
			}
			return e;
		}

		/// <summary>
		/// メインEEPROM書込み
		/// </summary>
		/// <param name="writeAdr">書込みアドレス</param>
		/// <param name="writeData">書込みデータ</param>
		/// <returns>OKorNG</returns>
		public bool SubPageWriteMainEepRom(ushort writeAdr, byte[] writeData)
		{
			bool		e				= false;
			byte[]	sbyDst			= new byte[15];

			sbyDst[0] = Constant.cCMD_USB_STX;			/* コマンド開始コード		*/
			sbyDst[1] = 0x00;			/* コマンド長(上位)			*/
			sbyDst[2] = 12;				/* コマンド長(下位)			*/
			sbyDst[3] = Constant.cCMD_USB_TARGET_MAIN_CPU;				/* コマンドタイプ			*/
			sbyDst[4] = Constant.cCMD_WRITE_MAIN_EEPROM_PAGE;				/* コマンド			*/

			// The byte order is low first, matching SubPageReadMainEepRom; SubPageWriteMainEepRom2
			// sends the same frame with the two address bytes swapped.
			sbyDst[5] = (byte)(writeAdr % 256);				/* eepRom Address	*/
			sbyDst[6] = (byte)(writeAdr / 256);				/* eepRom Address	*/

			// Exactly eight bytes are taken from writeData[0..7], so a shorter array throws here.
			// The length 12 counts target, command, two address bytes and these eight.
			for (int i = 0; i < 8; i++)
			{
				sbyDst[7 + i] = writeData[i];
			}

			/********************************/

			clearRxBuffer();

			// A write returns no payload, so success is only the ACK.
			if (fncSendBinary(ref sbyDst) == UsbReceive.NG)
			{
				SerialPort.PortClose();
			}
			else
			{
				e = true;
			}
			return e;
		}

		/// <summary>
		/// メインEEPROM書込み
		/// </summary>
		/// <param name="writeAdr">書込みアドレス</param>
		/// <param name="writeData">書込みデータ</param>
		/// <returns>OKorNG</returns>
		public bool SubPageWriteMainEepRom2(ushort writeAdr, byte[] writeData)
		{
			bool		e				= false;
			byte[]	sbyDst			= new byte[15];


			sbyDst[0] = Constant.cCMD_USB_STX;			/* コマンド開始コード		*/
			sbyDst[1] = 0x00;			/* コマンド長(上位)			*/
			sbyDst[2] = 12;				/* コマンド長(下位)			*/
			sbyDst[3] = Constant.cCMD_USB_TARGET_MAIN_CPU;				/* コマンドタイプ			*/
			sbyDst[4] = Constant.cCMD_WRITE_MAIN_EEPROM_PAGE;				/* コマンド			*/

			// The address goes high byte first, so 0x1234 is sent as 12 34, the reverse of
			// SubPageWriteMainEepRom.
			sbyDst[5] = (byte)(writeAdr / 256);			/* eepRom Address	*/
			sbyDst[6] = (byte)(writeAdr % 256);			/* eepRom Address	*/

			for (int i = 0; i < 8; i++)
			{
				sbyDst[7 + i] = writeData[i];
			}

			/********************************/

			clearRxBuffer();

			if (fncSendBinary(ref sbyDst) == UsbReceive.NG)
			{
				SerialPort.PortClose();
			}
			else
			{
				e = true;
			}
			return e;
		}

		///<summary>
		/// チャンネルプランEEPROM指定先頭アドレス読み出し
		///</summary>
		///<param name="type"></param>
		///<param name="srcAdr"></param>
		///<param name="pReadAdr"></param>
		///<returns></returns>
		public bool SubSendReadEepromPage_Address(int type, int srcAdr, ref int[] pReadAdr)
		{
			bool		e				= false;
			byte[]	sbyDst			= new byte[7];

			sbyDst[0] = Constant.cCMD_USB_STX;			/* コマンド開始コード		*/
			sbyDst[1] = 0x00;			/* コマンド長(上位)			*/
			sbyDst[2] = 4;				/* コマンド長(下位)			*/
			sbyDst[3] = Constant.cCMD_USB_TARGET_MAIN_CPU;				/* コマンドタイプ			*/
			// All three model kinds use the TX page-read command here, unlike
			// SubPageReadTxMainEepRom, which sends RX1 for RX.
			switch (type)
			{
				case Constant.cKIND_MODEL_TX:
				case Constant.cKIND_MODEL_RX:
				case Constant.cKIND_MODEL_MIC:
					sbyDst[4] = Constant.cCMD_TX_READ_EEPROM_PAGE;		/* コマンド					*/
					break;
				default:
					return e;
			}
			sbyDst[5] = (byte)(srcAdr / 256);			/* eepRom Address	*/
			sbyDst[6] = (byte)(srcAdr % 256);			/* eepRom Address	*/

			/********************************/

			clearRxBuffer();

			if (fncSendBinary(ref sbyDst) == UsbReceive.NG)
			{
				SerialPort.PortClose();
			}
			else
			{
				// RxBuffer[4] is the count of 16-bit addresses that follow from RxBuffer[5].
				// pReadAdr is resized to exactly that count, so a count of 0 leaves it empty.
				int		rcvLen			= GVar.RxBuffer[4];

				Array.Resize(ref pReadAdr, rcvLen);

				for (int i = 0; i < rcvLen; i++)
				{
					// Each address is stored low byte first: bytes 00 10 at [5] and [6] give
					// 0x1000, and the next pair at [7] and [8] gives the second entry.
					pReadAdr[i] = GVar.RxBuffer[5 + (2 * i)] + (256 * GVar.RxBuffer[6 + (2 * i)]);
				}
				e = true;
			}
			return e;
		}

		/// <summary>
		/// チャンネルプランEEPROM指定先頭アドレス読み出し（V3 DSランタイム用）
		/// </summary>
		/// <param name="type"></param>
		/// <param name="srcAdr"></param>
		/// <param name="chPlanV"></param>
		/// <param name="pDstSts"></param>
		/// <param name="pDateCode"></param>
		/// <returns></returns>
		public bool SubSendReadEepromPage_Destination_V3(int type, int srcAdr, Int16 chPlanV, ref byte pDstSts, ref string pDateCode)
		{
			bool		e			= false;
			byte[]	sbyDst			= new byte[7];

			// Every exception, including the one thrown for a wrong plan version, ends in the
			// empty catch, and the method returns false.
			try
			{
				sbyDst[0] = Constant.cCMD_USB_STX;			/* コマンド開始コード		*/
				sbyDst[1] = 0x00;			/* コマンド長(上位)			*/
				sbyDst[2] = 4;				/* コマンド長(下位)			*/
				sbyDst[3] = Constant.cCMD_USB_TARGET_MAIN_CPU;				/* コマンドタイプ			*/
				switch (type)
				{
				case Constant.cKIND_MODEL_TX:
				case Constant.cKIND_MODEL_RX:
				case Constant.cKIND_MODEL_MIC:
					sbyDst[4] = Constant.cCMD_TX_READ_EEPROM_PAGE;			/* コマンド					*/
					break;
				default:
					return e;
				}
				sbyDst[5] = (byte)(srcAdr / 256);			/* eepRom Address	*/
				sbyDst[6] = (byte)(srcAdr % 256);			/* eepRom Address	*/

				/********************************/

				clearRxBuffer();

				if (fncSendBinary(ref sbyDst) == UsbReceive.NG)
				{
					SerialPort.PortClose();
				}
				else
				{
					// Only the V3 plan version is accepted. Any other version throws after the
					// reply is already in, so the device was queried but pDstSts and pDateCode
					// stay unchanged.
					if (chPlanV == Constant.cCHECK_DEST_V3)
					{
						pDstSts = GVar.RxBuffer[4];
					}
					else
					{
						throw new DWXUpdaterException();
					}
					// Each byte becomes one char appended to whatever pDateCode already holds, so
					// the caller should pass null or an empty string to get only the date code.
					for (int i = 0; i < Constant.cCHPLAN_DATECODE_LENGTH; i++)
					{
						pDateCode += ((char)GVar.RxBuffer[Constant.cCHPLAN_USB_DATECODE_START + i]).ToString();
					}
					e = true;
				}
			}
			catch
			{
			}

			return e;
		}

		/// <summary>
		/// チャンネルプランEEPROM指定先頭アドレス読み出し
		/// </summary>
		/// <param name="type"></param>
		/// <param name="srcAdr"></param>
		/// <param name="chPlanV"></param>
		/// <param name="pBandCode"></param>
		/// <returns></returns>
		public bool SubSendReadEepromPage_Destination_V1(int type, int srcAdr, Int16 chPlanV, ref byte pBandCode)
		{
			bool		e			= false;
			byte[]	sbyDst			= new byte[7];

			try
			{
				sbyDst[0] = Constant.cCMD_USB_STX;			/* コマンド開始コード		*/
				sbyDst[1] = 0x00;			/* コマンド長(上位)			*/
				sbyDst[2] = 4;				/* コマンド長(下位)			*/
				sbyDst[3] = Constant.cCMD_USB_TARGET_MAIN_CPU;				/* コマンドタイプ			*/
				// Unlike the V3 reader, an unknown type throws instead of returning, but the catch
				// gives the same false result.
				switch (type)
				{
				case Constant.cKIND_MODEL_TX:
				case Constant.cKIND_MODEL_RX:
				case Constant.cKIND_MODEL_MIC:
					sbyDst[4] = Constant.cCMD_TX_READ_EEPROM_PAGE;			/* コマンド					*/
					break;
				default:
					throw new DWXUpdaterException();
				}
				sbyDst[5] = (byte)(srcAdr / 256);			/* eepRom Address	*/
				sbyDst[6] = (byte)(srcAdr % 256);			/* eepRom Address	*/

				/********************************/

				clearRxBuffer();

				if (fncSendBinary(ref sbyDst) == UsbReceive.NG)
				{
					SerialPort.PortClose();
				}
				else
				{
					// V1, V2 and V4 take the band code from RxBuffer[5]; V3 or any other value
					// throws and yields false even though the device acknowledged.
					switch (chPlanV)
					{
					case Constant.cCHECK_DEST_V1:
					case Constant.cCHECK_DEST_V2:
					case Constant.cCHECK_DEST_V4:
						pBandCode = GVar.RxBuffer[5];
						break;
					default:
						throw new DWXUpdaterException();
					}
					e = true;
				}
			}
			catch
			{
			}

			return e;
		}

		/// <summary>
		/// チャンネルプランEEPROM指定先頭アドレス読み出し
		/// </summary>
		/// <param name="type"></param>
		/// <param name="srcAdr"></param>
		/// <param name="pDateCode"></param>
		/// <param name="pDestName"></param>
		/// <param name="pBandblockCode"></param>
		/// <returns></returns>
		public bool SubSendReadEepromPage_DateCode_V1(int type, int srcAdr, ref string pDateCode, ref string pDestName, ref byte pBandblockCode)
		{
			bool e					= false;
			byte[] sbyDst			= new byte[7];

			try
			{
				sbyDst[0] = Constant.cCMD_USB_STX;			/* コマンド開始コード		*/
				sbyDst[1] = 0x00;			/* コマンド長(上位)			*/
				sbyDst[2] = 4;				/* コマンド長(下位)			*/
				sbyDst[3] = Constant.cCMD_USB_TARGET_MAIN_CPU;				/* コマンドタイプ			*/
				switch (type)
				{
				case Constant.cKIND_MODEL_TX:
				case Constant.cKIND_MODEL_RX:
				case Constant.cKIND_MODEL_MIC:
					sbyDst[4] = Constant.cCMD_TX_READ_EEPROM_PAGE;			/* コマンド					*/
					break;
				default:
					throw new DWXUpdaterException();
				}
				sbyDst[5] = (byte)(srcAdr / 256);			/* eepRom Address	*/
				sbyDst[6] = (byte)(srcAdr % 256);			/* eepRom Address	*/

				/********************************/

				clearRxBuffer();

				if (fncSendBinary(ref sbyDst) == UsbReceive.NG)
				{
					SerialPort.PortClose();
				}
				else
				{
					// The date code runs from cCHPLAN_USB_DATECODE_START up to but not including
					// cCHPLAN_USB_DESTNAME_START, one char per byte, appended to pDateCode.
					for (int i = Constant.cCHPLAN_USB_DATECODE_START; i < Constant.cCHPLAN_USB_DESTNAME_START; i++)
					{
						pDateCode += ((char)GVar.RxBuffer[i]).ToString();
					}
					// The destination name runs from cCHPLAN_USB_DESTNAME_START through
					// RxBuffer[23]. A byte of 0xFF is skipped instead of ending the name, so
					// padding anywhere in the field is dropped.
					for (int i = Constant.cCHPLAN_USB_DESTNAME_START; i < 24; i++)
					{
						if (GVar.RxBuffer[i] != 0xFF)
						{
							pDestName += ((char)GVar.RxBuffer[i]).ToString();
						}
					}
					// The band block code is a single byte at a fixed reply index and is read
					// regardless of the name contents.
					pBandblockCode = GVar.RxBuffer[Constant.cCHPLAN_USB_BAND_BLOCK_CODE];
					e = true;
				}
			}
			catch
			{
			}

			return e;
		}

		//コンフィグフラッシュセクター消去
		public bool SubSendCfgFlashSectorErase(ref Int16 SectorNumber)
		{
			bool			e			= false;
			byte[]			sbyDst		= new byte[8];

			sbyDst[0] = Constant.cCMD_USB_STX;			/* コマンド開始コード		*/
			sbyDst[1] = 0x00;			/* コマンド長(上位)			*/
			sbyDst[2] = 5;				/* コマンド長(下位)			*/
			sbyDst[3] = Constant.cCMD_USB_TARGET_FPGA_CFG;				/* コマンドタイプ			*/
			sbyDst[4] = Constant.cCMD_USB_CFG_FLASH_SECTOR_ERASE;			/* コマンド					*/
			// Only the low byte of SectorNumber is sent and the upper address bytes are zero, so
			// sector 300 goes out as 44 (300 - 256). SectorNumber is only read, never written
			// back.
			sbyDst[5] = (byte)SectorNumber;	/* Address[7:0]				*/
			sbyDst[6] = 0x00;			/* Address[15:8]			*/
			sbyDst[7] = 0x00;			/* Address[23:16]			*/

			clearRxBuffer();

			if (fncSendBinary(ref sbyDst) == UsbReceive.NG)
			{
				SerialPort.PortClose();
			}
			else
			{
				e = true;
			}
			return e;
		}

		//コンフィグフラッシュバルク消去
		public bool SubSendCfgFlashBulkErase()
		{
			bool			e			= false;
			byte[]			sbyDst		= new byte[5];

			sbyDst[0] = Constant.cCMD_USB_STX;			/* コマンド開始コード		*/
			sbyDst[1] = 0x00;			/* コマンド長(上位)			*/
			sbyDst[2] = 0x02;			/* コマンド長(下位)			*/
			sbyDst[3] = Constant.cCMD_USB_TARGET_FPGA_CFG;			/* コマンドタイプ			*/
			sbyDst[4] = Constant.cCMD_USB_CFG_FLASH_BULK_ERASE;			/* コマンド					*/

			clearRxBuffer();

			// fncSendBinary resends after a NAK or timeout, so this erase command can reach the
			// device more than once before an ACK.
			if (fncSendBinary(ref sbyDst) == UsbReceive.NG)
			{
				SerialPort.PortClose();
			}
			else
			{
				e = true;
			}
			return e;
		}


		//コンフィグフラッシュデータ書込み
		public bool SubSendPageData(RomData[] fpgaRomData, Int16 type, int SendIndex)
		{
			bool			e			= false;
			// The frame is eight header bytes plus a 256-byte page. The length 0x0105 (261) counts
			// target, command, three address bytes and 256 data bytes. Shorter data leaves the
			// tail zero, and data over 256 bytes throws in the copy, uncaught here.
			byte[]			sbyDst		= new byte[256 + 8];

			sbyDst[0] = Constant.cCMD_USB_STX;										/* コマンド開始コード		*/
			sbyDst[1] = 0x01;										/* コマンド長(上位)			*/
			sbyDst[2] = 0x05;										/* コマンド長(下位)			*/
			sbyDst[3] = Constant.cCMD_USB_TARGET_FPGA_CFG;										/* コマンドタイプ			*/
			sbyDst[4] = Constant.cCMD_USB_CFG_FLASH_PAGE_PROGRAM;										/* コマンド					*/
			// x6 formats the address as six lowercase hex digits, and each pair becomes one byte,
			// high first: 0x01A300 becomes 01 A3 00.
			string hexAdr = string.Format("{0:x6}", fpgaRomData[SendIndex].address);				/* Address					*/
			sbyDst[5] = System.Convert.ToByte(hexAdr.Substring(0, 2), 16);			/* Address[23:16]			*/
			sbyDst[6] = System.Convert.ToByte(hexAdr.Substring(2, 2), 16);			/* Address[15:8]			*/
			sbyDst[7] = System.Convert.ToByte(hexAdr.Substring(4, 2), 16);			/* Address[7:0]				*/

			// DWN-S01はｼﾌﾄ無し。
			switch (type)
			{
			case Constant.cKIND_MODEL_TX:
			case Constant.cKIND_MODEL_RX:
			case Constant.cKIND_MODEL_MIC:
				// TX, RX and MIC types pass each byte through CSub.ChangeMsbLsb; other types send the
				// data as is.
				for (int i = 0; i <= fpgaRomData[SendIndex].data.Length - 1; i++)
				{
					sbyDst[8 + i] = CSub.ChangeMsbLsb( fpgaRomData[SendIndex].data[i]);
				}
				break;
			default:
				for (int i = 0; i <= fpgaRomData[SendIndex].data.Length - 1; i++)
				{
					sbyDst[8 + i] = fpgaRomData[SendIndex].data[i];
				}
				break;
			}


			clearRxBuffer();

			if (fncSendBinary(ref sbyDst) == UsbReceive.NG)
			{
				SerialPort.PortClose();
			}
			else
			{
				e = true;
			}
			return e;

		}



		//コンフィグフラッシュのメーカー情報を返す
		public bool SubSendReadFlashType(ref Int16 flashType)
		{
			bool			e			= false;
			byte[]			sbyDst		= new byte[5];

			sbyDst[0] = Constant.cCMD_USB_STX;			/* コマンド開始コード		*/
			sbyDst[1] = 0x00;			/* コマンド長(上位)			*/
			sbyDst[2] = 0x02;			/* コマンド長(下位)			*/
			sbyDst[3] = Constant.cCMD_USB_TARGET_FPGA_CFG;			/* コマンドタイプ			*/
			sbyDst[4] = Constant.cCMD_USB_CFG_FLASH_TYPE_READ;			/* コマンド					*/

			clearRxBuffer();

			if (fncSendBinary(ref sbyDst) == UsbReceive.NG)
			{
				SerialPort.PortClose();
			}
			else
			{
				flashType = Constant.cFLASH_TYPE_UNKNOWN;
				// flashType stays unknown for any unrecognised maker or device byte; EPCS, EPCQ and
				// Winbond mark the recognised parts.
				if (GVar.RxBuffer[4] == Constant.cFLASH_M_ID_ALTERA)			//製品コード
				{
					// RxBuffer[4] holds the maker ID and RxBuffer[5] the memory type, and both
					// must match for a known type.
					if (GVar.RxBuffer[5] == Constant.cFLASH_MEM_TYPE_EPCQ)			//NUMONYX製(AT25F128A-SSHB)
					{
						flashType = Constant.cFLASH_ALTERA_EPCQ;
					}
					else if (GVar.RxBuffer[5] == Constant.cFLASH_MEM_TYPE_EPCS)     //NUMONYX製(M25PE16-VMW6TG)
					{
						flashType = Constant.cFLASH_ALTERA_EPCS;
					}
					else
					{
						flashType = Constant.cFLASH_TYPE_UNKNOWN;
					}
				}
				else if (GVar.RxBuffer[4] == Constant.cFLASH_M_ID_WINBOND)     //WINBOND製
				{
					if (GVar.RxBuffer[5] == Constant.cFLASH_MEM_TYPE_WINBOND)         //W25Q128JVSIQ
					{
						flashType = Constant.cFLASH_ALTERA_WINBOND;
					}
					else
					{
						flashType = Constant.cFLASH_TYPE_UNKNOWN;
					}
				}

				// True means only that the device answered; an unrecognised part still returns
				// true with cFLASH_TYPE_UNKNOWN, so callers must check flashType as well.
				e = true;
			}
			return e;
		}

		//NVR値を返す
		public bool SubSendReadEpcqNVR(ref ushort NVR_Value)
		{
			bool			e			= false;
			byte[]			sbyDst		= new byte[5];

			sbyDst[0] = Constant.cCMD_USB_STX;			/* コマンド開始コード		*/
			sbyDst[1] = 0x00;			/* コマンド長(上位)			*/
			sbyDst[2] = 0x02;			/* コマンド長(下位)			*/
			sbyDst[3] = Constant.cCMD_USB_TARGET_FPGA_CFG;			/* コマンドタイプ			*/
			sbyDst[4] = Constant.cCMD_USB_CFG_FLASH_EPCQ_NVR_READ;			/* コマンド					*/

			clearRxBuffer();

			if (fncSendBinary(ref sbyDst) == UsbReceive.NG)
			{
				SerialPort.PortClose();
			}
			else
			{
				// The two reply bytes combine high first: 0x12 then 0x34 give 0x1234.
				NVR_Value = (UInt16)(GVar.RxBuffer[4] << 8 | GVar.RxBuffer[5]);
				e = true;
			}
			return e;
		}

		//NVR値を書込む
		public bool SubSendWriteEpcqNVR()
		{
			bool			e			= false;
			byte[]			sbyDst		= new byte[7];

			sbyDst[0] = Constant.cCMD_USB_STX;			/* コマンド開始コード		*/
			sbyDst[1] = 0x00;			/* コマンド長(上位)			*/
			sbyDst[2] = 0x04;			/* コマンド長(下位)			*/
			sbyDst[3] = Constant.cCMD_USB_TARGET_FPGA_CFG;			/* コマンドタイプ			*/
			sbyDst[4] = Constant.cCMD_USB_CFG_FLASH_EPCQ_NVR_PROGRAM;			/* コマンド					*/
			// The NVR value is fixed in the frame, not taken from a parameter, and is sent high
			// byte first, the same order SubSendReadEpcqNVR reads it back.
			sbyDst[5] = 0xEF;			/* NVRデータ(上位)			*/
			sbyDst[6] = 0x8F;			/* NVRデータ(下位)			*/

			clearRxBuffer();

			if (fncSendBinary(ref sbyDst) == UsbReceive.NG)
			{
				SerialPort.PortClose();
			}
			else
			{
				e = true;
			}
			return e;
		}

		//モジュールからフラッシュメモリのメーカー情報を読出し
		public bool SubSendReadFlashTypeForRM()
		{
			bool			e			= false;
			byte[]			sbyDst		= new byte[5];

			sbyDst[0] = Constant.cCMD_USB_STX;			/* コマンド開始コード		*/
			sbyDst[1] = 0x00;			/* コマンド長(上位)			*/
			sbyDst[2] = 0x02;			/* コマンド長(下位)			*/
			sbyDst[3] = Constant.cCMD_USB_TARGET_RM;			/* コマンドタイプ			*/
			sbyDst[4] = Constant.cCMD_USB_RM_CPU_TYPE_READ;			/* コマンド					*/

			clearRxBuffer();

			if (fncSendBinary(ref sbyDst) == UsbReceive.NG)
			{
				SerialPort.PortClose();
			}
			else
			{
				// Only the ACK is checked. Any payload stays in GVar.RxBuffer until the next
				// command's clearRxBuffer zeros it.
				e = true;
			}
			return e;
		}

		/// <summary>
		/// Sends one RM flash page, optionally encrypted. With encFlg the body is flag 1, three
		/// address bytes, data from index 9 and the checksum in the last byte, 265. Without it the
		/// address starts at index 5 and data at 8, leaving bytes 264 and 265 zero. The whole
		/// 266-byte array is passed to the writer either way.
		/// </summary>
		public bool SubSendPageDataForRM(RomData[] rmRomData, int sendIndex, string pkgFilePath, bool encFlg)
		{
			bool			e			= false;
			byte[]			sbyDst		= new byte[266];

			sbyDst[0] = Constant.cCMD_USB_STX;							/* コマンド開始コード		*/
			sbyDst[1] = 0x01;							/* コマンド長(上位)			*/
			sbyDst[2] = 0x05;							/* コマンド長(下位)			*/
			sbyDst[3] = Constant.cCMD_USB_TARGET_RM;							/* コマンドタイプ			*/
			// Encryption runs on the record before its address, data and checkSum are copied
			// below, so the frame carries the record as Encryption leaves it.
			if (encFlg)
			{
				// Raising the low length byte from 0x05 to 0x07 makes room for the flag byte and
				// the trailing checksum.
				sbyDst[2] += 2;
				sbyDst[4] = Constant.cCMD_USB_RM_FLASH_PAGE_PROGRAM_AES;						/* コマンド	- 暗号化有り	*/
				CSub.Encryption(rmRomData, sendIndex, pkgFilePath);
			}
			else
			{
				sbyDst[4] = Constant.cCMD_USB_RM_FLASH_PAGE_PROGRAM;						/* コマンド					*/
			}

			// index tracks the next free byte, so the address and data shift one place right when
			// the flag byte is present.
			int index = 5;

			if (encFlg)
			{
				sbyDst[index++] = 1;					/* 暗号化有り区別			*/
			}

			string hexAdr = string.Format("{0:x6}", rmRomData[sendIndex].address);				/* Address					*/
			sbyDst[index++] = System.Convert.ToByte(hexAdr.Substring(0, 2), 16);			/* Address[23:16]			*/
			sbyDst[index++] = System.Convert.ToByte(hexAdr.Substring(2, 2), 16);			/* Address[15:8]			*/
			sbyDst[index++] = System.Convert.ToByte(hexAdr.Substring(4, 2), 16);			/* Address[7:0]				*/


			// 256 data bytes fill indices 9 through 264 with the flag, or 8 through 263 without
			// it; the checksum is written afterwards, at 265.
			for (int i = 0; i < rmRomData[sendIndex].data.Length; i++)
			{
				sbyDst[i + index] = rmRomData[sendIndex].data[i];
			}

			if (encFlg)
			{
				sbyDst[265] = rmRomData[sendIndex].checkSum;
			}

			/********************************/

			clearRxBuffer();

			if (fncSendBinary(ref sbyDst) == UsbReceive.NG)
			{
				SerialPort.PortClose();
			}
			else
			{
				e = true;
			}
			return e;
		}

		//モジュールからフラッシュメモリを全消去
		public bool SubSendBulkEraseForRM()
		{
			bool			e			= false;
			byte[]			sbyDst		= new byte[5];

			sbyDst[0] = Constant.cCMD_USB_STX;			/* コマンド開始コード		*/
			sbyDst[1] = 0x00;			/* コマンド長(上位)			*/
			sbyDst[2] = 0x02;			/* コマンド長(下位)			*/
			// This is the same two-byte body as the configuration-flash bulk erase, but it is
			// addressed to the RM target.
			sbyDst[3] = Constant.cCMD_USB_TARGET_RM;			/* コマンドタイプ			*/
			sbyDst[4] = Constant.cCMD_USB_RM_FLASH_BULK_ERASE;			/* コマンド					*/

			clearRxBuffer();

			if (fncSendBinary(ref sbyDst) == UsbReceive.NG)
			{
				SerialPort.PortClose();
			}
			else
			{
				e = true;
			}
			return e;
		}

		/// <summary>
		/// Writes one channel-plan page to the TX, RX1 or RX2 EEPROM chosen by target; any other
		/// target returns false before the buffer is cleared or anything is sent.
		/// </summary>
		public bool SubSendWritePageDataForChannelPlan(RomData[] EepRom, int SendIndex, byte target)
		{
			bool			e			= false;
			byte[]			sbyDst		= new byte[40];

			sbyDst[0] = Constant.cCMD_USB_STX;										/* コマンド開始コード		*/
			sbyDst[1] = 0x00;										/* コマンド長(上位)			*/
			sbyDst[2] = 34;											/* コマンド長(下位)			*/
			sbyDst[3] = Constant.cCMD_USB_TARGET_MAIN_CPU;											/* コマンドタイプ			*/
			switch (target)
			{
				case Constant.cCHANNEL_PLAN:
					sbyDst[4] = Constant.cCMD_TX_WRITE_EEPROM_PAGE;									/* コマンド					*/
					break;
				case Constant.cCHANNEL_PLAN_RX1:
					sbyDst[4] = Constant.cCMD_RX1_WRITE_EEPROM_PAGE;									/* コマンド					*/
					break;
				case Constant.cCHANNEL_PLAN_RX2:
					sbyDst[4] = Constant.cCMD_RX2_WRITE_EEPROM_PAGE;									/* コマンド					*/
					break;
				default:
					return e;
			}
			// x4 gives four hex digits, so 0x0A40 goes out as 0A 40, high first. An address above
			// 0xFFFF yields more digits, of which only the first four are sent.
			string hexAdr = string.Format("{0:x4}", EepRom[SendIndex].address);				/* Address					*/
			sbyDst[5] = System.Convert.ToByte(hexAdr.Substring(0, 2), 16);			/* Address[15:8]			*/
			sbyDst[6] = System.Convert.ToByte(hexAdr.Substring(2, 2), 16);			/* Address[7:0]				*/
			// sbyDst has 33 slots from index 7, so data longer than 33 bytes throws
			// IndexOutOfRangeException, which is not caught here.
			for (int i = 0; i <= EepRom[SendIndex].data.Length - 1; i++)
			{
				sbyDst[7 + i] = EepRom[SendIndex].data[i];
			}

			/********************************/

			clearRxBuffer();

			if (fncSendBinary(ref sbyDst) == UsbReceive.NG)
			{
				SerialPort.PortClose();
			}
			else
			{
				e = true;
			}
			return e;
		}

		// チャンネルプラン領域ページ読み出し
		public bool SubSendReadPageDataForChannelPlan(int index, int chPlanBegginAddress, Int16 target, ref RomData[] pReadEep)
		{
			bool			e			= false;
			byte[]			sbyDst		= new byte[7];

			int				startAdr	= chPlanBegginAddress;

			// A zero start address counts as unset, and the method returns false without clearing
			// the buffer or sending.
			if (startAdr == 0)
			{		// 開始アドレスが設定されていない場合
				return false;
			}

			// Pages are laid end to end, so page index sits at startAdr + index *
			// cEEPROM_PAGE_SIZE, and index 0 reads startAdr itself.
			int				begginAdr	= startAdr + (index * Constant.cEEPROM_PAGE_SIZE);

			sbyDst[0] = Constant.cCMD_USB_STX;										/* コマンド開始コード		*/
			sbyDst[1] = 0x00;										/* コマンド長(上位)			*/
			sbyDst[2] = 0x04;										/* コマンド長(下位)			*/
			sbyDst[3] = Constant.cCMD_USB_TARGET_MAIN_CPU;											/* コマンドタイプ			*/
			switch (target)
			{
				case Constant.cCHANNEL_PLAN:
					sbyDst[4] = Constant.cCMD_TX_READ_EEPROM_PAGE;									/* コマンド					*/
					break;
				case Constant.cCHANNEL_PLAN_RX1:
					sbyDst[4] = Constant.cCMD_RX1_READ_EEPROM_PAGE;									/* コマンド					*/
					break;
				case Constant.cCHANNEL_PLAN_RX2:
					sbyDst[4] = Constant.cCMD_RX2_READ_EEPROM_PAGE;									/* コマンド					*/
					break;
				default:
					return e;
			}
			// The address goes high byte first, like the other channel-plan and TX EEPROM reads.
			sbyDst[5] = (byte)(begginAdr / 256);					/* eepRom Address			*/
			sbyDst[6] = (byte)(begginAdr % 256);					/* eepRom Address			*/

			/********************************/

			clearRxBuffer();

			if (fncSendBinary(ref sbyDst) == UsbReceive.NG)
			{
				SerialPort.PortClose();
			}
			else
			{
				// cEEPROM_PAGE_SIZE bytes are copied from RxBuffer[4] into pReadEep[index].data,
				// which must already be allocated at least that long.
				for (int i = 0; i < Constant.cEEPROM_PAGE_SIZE; i++)
				{
					pReadEep[index].data[i] = GVar.RxBuffer[4 + i];
				}
				e = true;
			}
			return e;
		}

		//メインCPUフラッシュへデータ書込み
		public bool SubSendPageDataForMainCpu(RomData[]  writeData, int sendIndex, string pkgFilePath, bool encFlg)
		{
			// The frame layout matches SubSendPageDataForRM but targets self-programming with the
			// self page-write commands. 266 is 8 header bytes, 256 data bytes, plus room for the
			// flag and checksum when encFlg is set.
			bool			e			= false;
			byte[]			sbyDst		= new byte[256 + 8 + 2];

			sbyDst[0] = Constant.cCMD_USB_STX;							/* コマンド開始コード		*/
			sbyDst[1] = 0x01;							/* コマンド長(上位)			*/
			sbyDst[2] = 0x05;							/* コマンド長(下位)			*/
			sbyDst[3] = Constant.cCMD_USB_TARGET_SELF_PROGRAMING;							/* コマンドタイプ			*/
			if (encFlg)
			{
				sbyDst[2] += 2;
				sbyDst[4] = Constant.cCMD_USB_SELF_PAGE_WRITE_AES;						/* コマンド	- 暗号化有り	*/
				// Encryption runs before the record's address, data and checksum are copied, so
				// the frame carries the record as it leaves it.
				CSub.Encryption(writeData, sendIndex, pkgFilePath);
			}
			else
			{
				sbyDst[4] = Constant.cCMD_USB_SELF_PAGE_WRITE;						/* コマンド					*/
			}

			int index = 5;

			if (encFlg)
			{
				sbyDst[index++] = 1;					/* 暗号化有り区別			*/
			}

			string hexAdr = string.Format("{0:x6}", writeData[sendIndex].address);				/* Address					*/
			sbyDst[index++] = System.Convert.ToByte(hexAdr.Substring(0, 2), 16);			/* Address[23:16]			*/
			sbyDst[index++] = System.Convert.ToByte(hexAdr.Substring(2, 2), 16);			/* Address[15:8]			*/
			sbyDst[index++] = System.Convert.ToByte(hexAdr.Substring(4, 2), 16);			/* Address[7:0]				*/

			for (int i = 0; i < writeData[sendIndex].data.Length; i++)
			{
				sbyDst[i + index] = writeData[sendIndex].data[i];
			}
			// With encryption the checksum takes the last byte, just after data ending at index
			// 264 for a full 256-byte page.
			if (encFlg)
			{
				sbyDst[265] = writeData[sendIndex].checkSum;
			}

			/********************************/

			clearRxBuffer();

			if (fncSendBinary(ref sbyDst) == UsbReceive.NG)
			{
				SerialPort.PortClose();
			}
			else
			{
				e = true;
			}
			return e;
		}

		//メインCPUフラッシュデータ読み出し
		public bool SubReadPageDataForMainCpu(RomData[] readFlashRom, int sendIndex)
		{
			bool			e			= false;
			byte[]			sbyDst		= new byte[8];

			sbyDst[0] = Constant.cCMD_USB_STX;										/* コマンド開始コード		*/
			sbyDst[1] = 0x00;										/* コマンド長(上位)			*/
			sbyDst[2] = 0x05;										/* コマンド長(下位)			*/
			sbyDst[3] = Constant.cCMD_USB_TARGET_SELF_PROGRAMING;											/* コマンドタイプ			*/
			sbyDst[4] = Constant.cCMD_USB_SELF_PAGE_READ;										/* コマンド					*/
			// The address is the record's own address, sent as three bytes high first; the length
			// 5 counts target, command and these three bytes.
			string hexAdr = string.Format("{0:x6}", readFlashRom[sendIndex].address);		/* Address					*/
			sbyDst[5] = System.Convert.ToByte(hexAdr.Substring(0, 2), 16);			/* Address[23:16]			*/
			sbyDst[6] = System.Convert.ToByte(hexAdr.Substring(2, 2), 16);			/* Address[15:8]			*/
			sbyDst[7] = System.Convert.ToByte(hexAdr.Substring(4, 2), 16);			/* Address[7:0]				*/

			/********************************/

			clearRxBuffer();

			if (fncSendBinary(ref sbyDst) == UsbReceive.NG)
			{
				SerialPort.PortClose();
			}
			else
			{
				// As many bytes are copied as the record's data array holds, so the record's
				// length sets how much of the reply is used.
				for (int i = 0; i < readFlashRom[sendIndex].data.Length; i++)
				{
					readFlashRom[sendIndex].data[i] = GVar.RxBuffer[4 + i];
				}
				e = true;
			}
			return e;
		}

		//メインCPUフラッシュページ消去
		public UsbReceive SubErasePageDataForMainCpu(int pageNo)
		{
			// The result starts as NG, so a cMAX_SEND_RETRY of zero or less returns NG and closes
			// the port without sending.
			UsbReceive		e			= UsbReceive.NG;
			byte[]			sbyDst		= new byte[8];
			int				errcount	= 0;

			sbyDst[0] = Constant.cCMD_USB_STX;										/* コマンド開始コード		*/
			sbyDst[1] = 0x00;										/* コマンド長(上位)			*/
			sbyDst[2] = 0x05;										/* コマンド長(下位)			*/
			sbyDst[3] = Constant.cCMD_USB_TARGET_SELF_PROGRAMING;											/* コマンドタイプ			*/
			sbyDst[4] = Constant.cCMD_USB_SELF_PAGE_ERASE;										/* コマンド					*/
			// 256 bytes make a page. Page 0x12 gives address 0x001200, sent as 00 12 00.
			string hexAdr = string.Format("{0:x6}", pageNo * Constant.cMAIN_CPU_PAGE_SIZE_USB);				/* Address					*/
			sbyDst[5] = System.Convert.ToByte(hexAdr.Substring(0, 2), 16);			/* Address[23:16]			*/
			sbyDst[6] = System.Convert.ToByte(hexAdr.Substring(2, 2), 16);			/* Address[15:8]			*/
			sbyDst[7] = System.Convert.ToByte(hexAdr.Substring(4, 2), 16);			/* Address[7:0]				*/

			/********************************/

			clearRxBuffer();

			// Only NG and TIMEOUT are retried; ACK or NAK ends the loop at once, so a NAK reaches
			// the caller instead of being resent, unlike in fncSendBinary.
			while (errcount < Constant.cMAX_SEND_RETRY)
			{
				e = fncSendBinary_erasePage(ref sbyDst);
				if (e == UsbReceive.ACK)
				{
					break;
				}
				else if (e == UsbReceive.NAK)
				{
					break;
				}
				else if ((e == UsbReceive.NG) || (e == UsbReceive.TIMEOUT))
				{
					errcount++;
				}

			}

			// The port is closed only after the retries run out on NG or TIMEOUT; a NAK leaves it
			// open.
			if ((e == UsbReceive.NG) || (e == UsbReceive.TIMEOUT))
			{
				SerialPort.PortClose();
			}

			// Unlike the bool methods, this returns the raw UsbReceive, so the caller sees ACK,
			// NAK, TIMEOUT or NG.
			return e;
		}

		/// <summary>
		/// Reads back a whole main-CPU page by page number, using the same page-to-address rule as
		/// SubErasePageDataForMainCpu. It copies cMAIN_CPU_PAGE_SIZE_USB bytes into pErasePage,
		/// which must be at least that long.
		/// </summary>
		public bool SubReadPageDataForMainCpu_ErasePage(int pageNo, ref byte[] pErasePage)
		{
			bool			e			= false;
			byte[]			sbyDst		= new byte[8];

			sbyDst[0] = Constant.cCMD_USB_STX;											/* コマンド開始コード		*/
			sbyDst[1] = 0x00;											/* コマンド長(上位)			*/
			sbyDst[2] = 0x05;											/* コマンド長(下位)			*/
			sbyDst[3] = Constant.cCMD_USB_TARGET_SELF_PROGRAMING;												/* コマンドタイプ			*/
			sbyDst[4] = Constant.cCMD_USB_SELF_PAGE_READ;											/* コマンド					*/
			// Page 3 reads address 0x000300, and 256 bytes are copied from RxBuffer[4].
			string hexAdr = string.Format("{0:x6}", pageNo * Constant.cMAIN_CPU_PAGE_SIZE_USB);					/* Address					*/
			sbyDst[5] = System.Convert.ToByte(hexAdr.Substring(0, 2), 16);				/* Address[23:16]			*/
			sbyDst[6] = System.Convert.ToByte(hexAdr.Substring(2, 2), 16);				/* Address[15:8]			*/
			sbyDst[7] = System.Convert.ToByte(hexAdr.Substring(4, 2), 16);				/* Address[7:0]				*/

			/********************************/

			clearRxBuffer();

			if (fncSendBinary(ref sbyDst) == UsbReceive.NG)
			{
				SerialPort.PortClose();
			}
			else
			{
				for (int i = 0; i < Constant.cMAIN_CPU_PAGE_SIZE_USB; i++)
				{
					pErasePage[i] = GVar.RxBuffer[4 + i];
				}
				e = true;
			}
			return e;
		}

		/// <summary>
		/// The device is switched between boot loader and application by mode; only the ACK
		/// matters, and no payload is read.
		/// </summary>
		public bool SubSendEnterBootLoaderForMainCpu(Int16 mode)
		{
			bool			e			= false;
			byte[]			sbyDst		= new byte[5];

			sbyDst[0] = Constant.cCMD_USB_STX;										/* コマンド開始コード		*/
			sbyDst[1] = 0x00;										/* コマンド長(上位)			*/
			sbyDst[2] = 0x02;										/* コマンド長(下位)			*/
			sbyDst[3] = Constant.cCMD_USB_TARGET_SELF_PROGRAMING;										/* コマンドタイプ			*/
			// Only boot-loader and application modes map to a command; others return false without sending.
			switch (mode)
			{
				case Constant.cENTER_BOOT_LOADER:
					sbyDst[4] = Constant.cCMD_USB_SELF_ENTER_SELF_PROGRAM;								/* コマンド-上位コブラ		*/
					break;
				case Constant.cENTER_APPLY:
					sbyDst[4] = Constant.cCMD_USB_SELF_REBOOT_REQUEST;								/* コマンド-下位コブラ		*/
					break;
				default:
					return e;
			}
			/********************************/

			clearRxBuffer();

			if (fncSendBinary(ref sbyDst) == UsbReceive.NG)
			{
				SerialPort.PortClose();
			}
			else
			{
				e = true;
			}
			return e;

		}

		/// <summary>
		/// Reads an eight-character version for the command byte in target. The self-program
		/// version command goes to the self-programming target and every other command to the main
		/// CPU.
		/// </summary>
		public bool SubReadVersion(byte target, ref string pVersion)
		{
			bool			e			= false;
			byte[]			sbyDst		= new byte[5];

			// pVersion starts null. Appending a string to null yields that string, so on success
			// it holds exactly eight chars and on failure stays null.
			pVersion = null;

			try
			{
				sbyDst[0] = Constant.cCMD_USB_STX;				/* コマンド開始コード		*/
				sbyDst[1] = 0x00;				/* コマンド長(上位)			*/
				sbyDst[2] = 0x02;				/* コマンド長(下位)			*/

				if (target == Constant.cCMD_USB_READ_SELF_PROGRAM_VERSION)
				{
					sbyDst[3] = Constant.cCMD_USB_TARGET_SELF_PROGRAMING;				/* コマンドタイプ			*/
				}
				else
				{
					sbyDst[3] = Constant.cCMD_USB_TARGET_MAIN_CPU;			/* コマンドタイプ			*/
				}
				sbyDst[4] = target;				/* コマンド					*/

				clearRxBuffer();

				// A failure throws to the catch and returns false, and unlike most methods here
				// the port is left open.
				if (fncSendBinary(ref sbyDst) == UsbReceive.NG)
				{
					throw new DWXUpdaterException();
				}

				// When fncSendBinary turns the unknown-command NAK for the self-program version
				// into an ACK, it zeros RxBuffer[4..11], so the version reads back as eight NUL
				// characters.
				for (int i = 0; i < 8; i++)
				{
					pVersion += ((char)GVar.RxBuffer[4 + i]).ToString();
				}
				e = true;
			}
			catch
			{
			}
			return e;
		}

		public bool SubReadDateVersionForDWT(ref string pDateVersion)
		{
			bool			e			= false;
			byte[]			sbyDst		= new byte[5];

			pDateVersion = null;

			sbyDst[0] = Constant.cCMD_USB_STX;				/* コマンド開始コード		*/
			sbyDst[1] = 0x00;				/* コマンド長(上位)			*/
			sbyDst[2] = 0x02;				/* コマンド長(下位)			*/
			sbyDst[3] = Constant.cCMD_USB_TARGET_MAIN_CPU;				/* コマンドタイプ			*/
			sbyDst[4] = Constant.cCMD_USB_READ_MAIN_DATE_CODE_TX;				/* コマンド					*/

			clearRxBuffer();

			if (fncSendBinary(ref sbyDst) == UsbReceive.NG)
			{
				SerialPort.PortClose();
			}
			else
			{
				// Reply bytes 4 to 11 become the eight-character date version; on NG it stays null
				// and the port is closed.
				for (int i = 0; i < 8; i++)
				{
					pDateVersion += ((char)GVar.RxBuffer[4 + i]).ToString();
				}
				e = true;
			}
			return e;
		}

		public bool SubReadSystemVersionForS0xD(ref string pVersion)
		{
			bool			e			= false;
			byte[]			sbyDst		= new byte[5];

			pVersion = null;

			sbyDst[0] = Constant.cCMD_USB_STX;				/* コマンド開始コード		*/
			sbyDst[1] = 0x00;				/* コマンド長(上位)			*/
			sbyDst[2] = 0x02;				/* コマンド長(下位)			*/
			sbyDst[3] = Constant.cCMD_USB_TARGET_MAIN_CPU;				/* コマンドタイプ			*/
			sbyDst[4] = Constant.cCMD_USB_READ_MAIN_VERSION_S0XD;				/* コマンド					*/

			clearRxBuffer();

			if (fncSendBinary(ref sbyDst) == UsbReceive.NG)
			{
				SerialPort.PortClose();
			}
			else
			{
				// Here e is set before the copy, but the result is the same eight characters from
				// RxBuffer[4].
				e = true;

				for (int i = 0; i < 8; i++)
				{
					pVersion += ((char)GVar.RxBuffer[4 + i]).ToString();
				}
			}
			return e;
		}

		//シリアルナンバー参照
		public bool SubReadSerialNumber(ref int pSerial)
		{
			bool			e			= false;
			byte[]			sbyDst		= new byte[5];
			byte[]			sbySrv		= new byte[4];

			sbyDst[0] = Constant.cCMD_USB_STX;				/* コマンド開始コード		*/
			sbyDst[1] = 0x00;				/* コマンド長(上位)			*/
			sbyDst[2] = 0x02;				/* コマンド長(下位)			*/
			sbyDst[3] = Constant.cCMD_USB_TARGET_MAIN_CPU;				/* コマンドタイプ			*/
			sbyDst[4] = 0x03;				/* コマンド					*/

			clearRxBuffer();

			if (fncSendBinary(ref sbyDst) == UsbReceive.NG)
			{
				SerialPort.PortClose();
			}
			else
			{
				for (int i = 0; i < sbySrv.Length; i++)
				{
					sbySrv[i] = GVar.RxBuffer[4 + i];
				}
				// Only three reply bytes count, because the fourth is zeroed first. Reply 78 56 34
				// 12 becomes 78 56 34 00, which BitConverter reads as 0x00345678 on a
				// little-endian machine.
				sbySrv[sbySrv.Length - 1] = 0x00;
				pSerial = System.BitConverter.ToInt32(sbySrv, 0);
				e = true;
			}
			return e;
		}

		/// <summary>
		/// Builds a serial number from the first length bytes of the main-EEPROM page at
		/// eepRomAddress, stored most significant first. It returns false for a length outside 1..4
		/// or a failed read.
		/// </summary>
		public bool SubReadSerialNumber_S0xD(ushort eepRomAddress, Int16 length, ref int pSerial)
		{
			bool e					= false;
			byte[] outData			= new byte[8];
			byte[] sbySrv			= new byte[4];

			try
			{
				// EEPROMからシリアル番号取得
				if ((length <= 0) || (length > sbySrv.Length))
				{
					throw new DWXUpdaterException();
				}

				// SubPageReadMainEepRom fills outData's eight bytes and closes the port itself on
				// failure.
				if (SubPageReadMainEepRom(eepRomAddress, ref outData) == false)
				{
					throw new DWXUpdaterException();
				}

				// The first length bytes are reversed into little-endian order. With length 3 and
				// bytes 12 34 56, sbySrv becomes 56 34 12 00, which reads as 0x00123456 on a
				// little-endian machine.
				for (int i = 0; i < length; i++) {
					sbySrv[i] = outData[length - 1 - i];
				}

				// The bytes past length are zeroed; sbySrv is freshly allocated, so this only
				// restates its default.
				for (int i = length; i < sbySrv.Length; i++) {
					sbySrv[i] = 0x00;
				}

				pSerial = System.BitConverter.ToInt32( sbySrv, 0 );

				e = true;

			}
			catch
			{
				; // 何もしない
			}

			return e;

		}

		#region メインCPU共通関数

		//===========================================
		//メインCPU用ページ消去送信関数(USB)
		//Args	:コマンド配列
		//Return:受信結果
		//===========================================
		private UsbReceive fncSendBinary_erasePage(ref byte[] bin)
		{
			// This helper makes one attempt only: it writes the frame, waits for ACK, NAK or
			// timeout and returns which. Retries are left to SubErasePageDataForMainCpu.
			UsbReceive		rRSlt		= UsbReceive.NG;

			try
			{
				// DoEvents lets pending window messages run before the receive index is reset and
				// the frame is written.
				Application.DoEvents();
				initRxIndex();

				string ss = "";
				int readsize = 0;
				// At most 11 frame bytes are logged: a body length of 8 or more logs 11, otherwise
				// 3 + bin[2] are logged, so the 8-byte erase frame with length 5 logs all 8.
				if (((bin[1] * 256) + bin[2]) >= 8)
				{
					readsize = 11;
				}
				else
				{
					readsize = (3 + bin[2]);
				}
				for (int ii = 0; ii <= readsize - 1; ii++)
				{
					ss += bin[ii].ToString("X2");
				}
				CSub.subCommunicationLogWrite(Constant.LOG_TYPE.WRITE_STRING, "[Send_erasePage] " + ss);

				SerialPort.WriteData(ref bin);

				// The expected count is 1000 until a reply header arrives; once three bytes are
				// in, the real body length replaces it.
				GVar.ReadRequestByteCount = 1000;
				GVar.ComStatus			= (int)Constant.COM_STATUS.COM_WAIT;

				// The TIMEOUT timer starts before polling. This loop itself sets only ACK or NAK,
				// so it ends on a timeout only if ComStatus is changed outside it while DoEvents
				// runs.
				Tim.StartTimer(E_TIMER_ID.TIMEOUT);
				do
				{
					Application.DoEvents();

					// The first three bytes are STX and the two-byte length, and the reply is
					// complete when RxReceivedIndex reaches length + 3; a body length of 2 needs
					// five bytes.
					if (GVar.RxReceivedIndex >= 3)
					{
						GVar.ReadRequestByteCount = 0;
						GVar.ReadRequestByteCount = GVar.RxBuffer[1] * 256U;
						GVar.ReadRequestByteCount += GVar.RxBuffer[2];

						if (GVar.RxReceivedIndex >= (GVar.ReadRequestByteCount + 3))
						{

							string rs = "";
							readsize = 0;
							if (((GVar.RxBuffer[1] * 256) + GVar.RxBuffer[2]) >= 9)
							{
								readsize = 12;
							}
							else
							{
								readsize = (3 + GVar.RxBuffer[2]);
							}
							for (int ii = 0; ii <= readsize - 1; ii++)
							{
								rs += GVar.RxBuffer[ii].ToString("X2");
							}
							CSub.subCommunicationLogWrite(Constant.LOG_TYPE.WRITE_STRING, "[Receive_erasePage] " + rs);

							// RxBuffer[3] is the status byte; any value other than ACK or NAK
							// leaves ComStatus at COM_WAIT, so polling goes on.
							switch (GVar.RxBuffer[3])
							{
								case Constant.cRCV_ACK:		// 'A' : ACK
									GVar.ComStatus		= (int)Constant.COM_STATUS.COM_ACK;
									GVar.RxReceivedIndex	= 0;
									// continue jumps to the while test, which now sees a non-wait
									// status and leaves the loop.
									continue;
								case Constant.cRCV_NAK:		// 'N' : NAK
									GVar.ComStatus		= (int)Constant.COM_STATUS.COM_NAK;
									GVar.RxReceivedIndex	= 0;
									continue;
							}
						}
					}
				} while (GVar.ComStatus == (int)Constant.COM_STATUS.COM_WAIT);

				switch (GVar.ComStatus)
				{
					case (int)Constant.COM_STATUS.COM_ACK:
						rRSlt = UsbReceive.ACK;
						Tim.StopTimer(E_TIMER_ID.TIMEOUT);
						initRxIndex();
						break;
					case (int)Constant.COM_STATUS.COM_NAK:
						rRSlt = UsbReceive.NAK;
						Tim.StopTimer(E_TIMER_ID.TIMEOUT);
						initRxIndex();
						break;
					// On a timeout or an unknown status the timer is not stopped, and only the
					// receive index is reset.
					case (int)Constant.COM_STATUS.COM_TIMEOUT:
						rRSlt	= UsbReceive.TIMEOUT;
						CSub.subCommunicationLogWrite(Constant.LOG_TYPE.WRITE_STRING, "<fncSendBinary_erasePage : Receive [TIMEOUT]>");
						GVar.RxReceivedIndex = 0;
						break;
					default:
						rRSlt	= UsbReceive.NG;
						CSub.subCommunicationLogWrite(Constant.LOG_TYPE.WRITE_STRING, "<fncSendBinary_erasePage : Receive [NG]>");
						GVar.RxReceivedIndex = 0;
						break;
				}
			}
			catch
			{
				;
			}
			return rRSlt;
		}


		//===========================================
		//メインCPU用ブート書込み関数(USB)
		//Args	:コマンド配列
		//Return:受信結果
		//===========================================
		private UsbReceive fncSendBinary(ref byte[] bin)
		{
			// errorCnt counts NAKs and timeouts; once it reaches cMAX_SEND_RETRY the last result
			// is returned, which is NG unless an ACK was set.
			Int16			errorCnt = 0;
			UsbReceive		rRSlt = UsbReceive.NG;

			try
			{
				// Each pass resends the whole frame, and the loop ends early only on ACK, so the
				// device may receive the same command several times.
				while (errorCnt < Constant.cMAX_SEND_RETRY)
				{
					Application.DoEvents();
					initRxIndex();

					string ss = "";
					int readsize = 0;
					if (((bin[1] * 256) + bin[2]) >= 8) {
						readsize = 11;
					} else {
						readsize = (3 + bin[2]);
					}
					for (int ii = 0; ii <= readsize - 1; ii++) {
						ss += bin[ii].ToString("X2");
					}
					CSub.subCommunicationLogWrite(Constant.LOG_TYPE.WRITE_STRING, "[Send]    " + ss);

					SerialPort.WriteData(ref bin);

					GVar.ReadRequestByteCount = 1000;
					GVar.ComStatus	= (int)Constant.COM_STATUS.COM_WAIT;

					Tim.StartTimer(E_TIMER_ID.TIMEOUT);
					do{
						Application.DoEvents();

						if (GVar.RxReceivedIndex >= 3)
						{
							GVar.ReadRequestByteCount = 0;
							GVar.ReadRequestByteCount = GVar.RxBuffer[1] * 256U;
							GVar.ReadRequestByteCount += GVar.RxBuffer[2];

							if (GVar.RxReceivedIndex >= (GVar.ReadRequestByteCount + 3))
							{

								string rs = "";
								readsize = 0;
								// Receive logging is capped at 12 bytes: a body length of 9 or
								// more logs 12, otherwise 3 + RxBuffer[2] are logged.
								if (((GVar.RxBuffer[1] * 256) + GVar.RxBuffer[2]) >= 9) {
									readsize = 12;
								} else {
									readsize = (3 + GVar.RxBuffer[2]);
								}
								for (int ii = 0; ii <= readsize - 1; ii++) {
									rs += GVar.RxBuffer[ii].ToString("X2");
								}
								CSub.subCommunicationLogWrite(Constant.LOG_TYPE.WRITE_STRING, "[Receive] " + rs);

								switch (GVar.RxBuffer[3])
								{
									case Constant.cRCV_ACK:		// 'A' : ACK
										GVar.ComStatus			= (int)Constant.COM_STATUS.COM_ACK;
										GVar.RxReceivedIndex	= 0;
										continue;
									case Constant.cRCV_NAK:		// 'N' : NAK
										GVar.ComStatus			= (int)Constant.COM_STATUS.COM_NAK;
										GVar.RxReceivedIndex	= 0;
										continue;
								}
							}
						}
					} while(GVar.ComStatus == (int)Constant.COM_STATUS.COM_WAIT);

					switch (GVar.ComStatus)
					{
						case (int)Constant.COM_STATUS.COM_ACK:
							rRSlt = UsbReceive.ACK;
							Tim.StopTimer(E_TIMER_ID.TIMEOUT);
							break;
						case (int)Constant.COM_STATUS.COM_NAK:
							// A plain NAK only counts as a retry and rRSlt stays NG, so using up
							// the retries on NAKs returns NG.
							errorCnt++;
							Tim.StopTimer(E_TIMER_ID.TIMEOUT);
							// initRxIndex resets only the index and the expected count, so
							// RxBuffer[4] still holds the NAK reason checked below.
							initRxIndex();
							// リードプロ対策（リードプロ設定不許可の応答を現状無視するための対策です）
							if ((bin[3] == Constant.cCMD_USB_TARGET_SELF_PROGRAMING) && (bin[4] == Constant.cCMD_USB_READ_SELF_PROGRAM_VERSION) && (GVar.RxBuffer[4] == Constant.cSTATUS_USB_NAK_UNKNOWN_COMMAND)) {
								// The zeroed payload is what SubReadVersion then turns into its
								// version string.
								rRSlt = UsbReceive.ACK;
								for (int i = 0; i < 8; i++) {
									GVar.RxBuffer[4 + i] = 0x00;
								}
							}
							// USBアップデート禁止フラグ対策
							if ((bin[3] == Constant.cCMD_USB_TARGET_MAIN_CPU) && (bin[4] == Constant.cCMD_TEST_SET_USB_UPDATE)) {
								// An unknown-command or unknown-target NAK to the USB-update
								// setting counts as success and clears UsbUpdateEnableDone, so a
								// later SubReadUsbUpdate(false) sends nothing.
								if ((GVar.RxBuffer[4] == Constant.cSTATUS_USB_NAK_UNKNOWN_COMMAND) || (GVar.RxBuffer[4] == Constant.cSTATUS_USB_NAK_UNKNOWN_TARGET)) {
									rRSlt = UsbReceive.ACK;
									UsbUpdateEnableDone = false;
								}
							}
							break;
						case (int)Constant.COM_STATUS.COM_TIMEOUT:
							errorCnt++;
							GVar.RxReceivedIndex = 0;
							CSub.subCommunicationLogWrite(Constant.LOG_TYPE.WRITE_STRING, "<fncSendBinary : Receive [TIMEOUT]>");
							break;
						// An unexpected status sets NG without raising errorCnt, so the loop sends
						// the frame again.
						default:
							rRSlt	= UsbReceive.NG;
							CSub.subCommunicationLogWrite(Constant.LOG_TYPE.WRITE_STRING, "<fncSendBinary : Receive [NG]>");
							GVar.RxReceivedIndex = 0;
							break;
					}

					if (rRSlt == UsbReceive.ACK)
					{
						break;
					}
						
				}
			}
			catch
			{
				// Any exception, such as one from the write, ends the retries, and the result
				// reached so far is returned.
				;
			}
			return rRSlt;

		}

		//===========================================
		//受信バッファクリア
		//Args	:なし
		//Return:なし
		//===========================================
		private void clearRxBuffer()
		{
			// The whole shared buffer is zeroed so that bytes from an earlier reply cannot be read
			// as payload, and then the receive counters are reset.
			for (Int32 i = 0; i <= (GVar.RxBuffer.Length - 1); i++)
			{
				GVar.RxBuffer[i] = 0;
			}
			initRxIndex();
		}


		//==========================================
		//受信バッファ初期化
		//Args	:なし
		//Return:なし
		//==========================================
		private void initRxIndex()
		{
			GVar.RxReceivedIndex		= 0;
			// The expected count is set to the uint maximum here; the send helpers replace it with
			// 1000 after writing and with the real length once a header arrives.
			GVar.ReadRequestByteCount	= 0xFFFFFFFF;
		}
		#endregion

		#region メインCPU初期化
		/// <summary>
		/// Closes and reopens the named port, then sends a one-data-byte command to the main CPU.
		/// Any failure, including a failed open, returns false without throwing.
		/// </summary>
		public bool ReleaseWriteProtect(string portName)
		{
			bool		e			= false;
			byte[]		sbyDst		= new byte[6];

			try
			{
				SerialPort.PortClose();

				if (SerialPort.PortOpen(portName) == false)
				{
					throw new DWXUpdaterException();
				}

				sbyDst[0] = Constant.cCMD_USB_STX;		/* コマンド開始コード		*/
				sbyDst[1] = 0x00;		/* コマンド長(上位)			*/
				sbyDst[2] = 0x03;		/* コマンド長(下位)			*/
				sbyDst[3] = Constant.cCMD_USB_TARGET_MAIN_CPU;		/* コマンドタイプ			*/
				// Command 0x00 and data 0x45 are literals, and the length 3 covers target, command
				// and this data byte.
				sbyDst[4] = 0x00;		/* コマンド					*/
				sbyDst[5] = 0x45;		/* データ					*/

				clearRxBuffer();

				if (fncSendBinary(ref sbyDst) == UsbReceive.NG)
				{
					throw new DWXUpdaterException();
				}

				e = true;
			}
			catch
			{
				// 何もしない
			}

			return e;

		}

		/// <summary>
		/// The USB-update setting is sent only when enabling or when an earlier enable is still
		/// recorded; a disable with nothing enabled sends nothing and still returns true.
		/// </summary>
		public bool SubReadUsbUpdate(bool UsbUpdate)
		{
			bool			e			= false;
			byte[]			sbyDst		= new byte[6];

			if (UsbUpdate || UsbUpdateEnableDone) {
				sbyDst[0] = Constant.cCMD_USB_STX;		/* コマンド開始コード		*/
				sbyDst[1] = 0x00;		/* コマンド長(上位)			*/
				sbyDst[2] = 0x03;		/* コマンド長(下位)			*/
				sbyDst[3] = Constant.cCMD_USB_TARGET_MAIN_CPU;		/* コマンドタイプ			*/
				sbyDst[4] = Constant.cCMD_TEST_SET_USB_UPDATE;		/* コマンド					*/
				if (UsbUpdate) {
					sbyDst[5] = Constant.cUSB_UPDATE_ENABLE;		/* USBアップデートを有効に設定　	*/
					// The flag is set before the send, and fncSendBinary clears it again if the
					// device rejects the command as unknown.
					UsbUpdateEnableDone = true;
				} else {
					sbyDst[5] = Constant.cUSB_UPDATE_DISABLE;		/* USBアップデートを無効に設定　	*/
					UsbUpdateEnableDone = false;
				}

				clearRxBuffer();

				if (fncSendBinary(ref sbyDst) == UsbReceive.NG)
				{
					// This is not caught here: a failed send throws DWXUpdaterException to the
					// caller instead of returning false, and the port is left open.
					throw new DWXUpdaterException();
				}
			}

			e = true;

			return e;
		}

		/// <summary>
		/// チェックサム有効無効切換
		/// </summary>
		/// <param name="target"></param>
		/// <param name="CheckSumFlg"></param>
		/// <returns></returns>
		public bool SubReadCheckSumSwitch(byte target, bool CheckSumFlg)
		{
			bool			e			= false;
			byte[]			sbyDst		= new byte[6];

			sbyDst[0] = Constant.cCMD_USB_STX;			// コマンド開始コード	
			sbyDst[1] = 0x00;			// コマンド長(上位)		
			sbyDst[2] = 0x03;			// コマンド長(下位)		
			sbyDst[3] = target;			// コマンドタイプ		
			// The RM and self-programming targets get their own command bytes; any other target
			// leaves command byte 0 and is still sent.
			switch (target)
			{
				case Constant.cCMD_USB_TARGET_RM:
					sbyDst[4] = 0x0B;		// コマンド  -- ライドモジュール
					break;
				case Constant.cCMD_USB_TARGET_SELF_PROGRAMING:
					sbyDst[4] = 0x0F;		// コマンド  -- マスタ
					break;
			}

			if (CheckSumFlg)
				sbyDst[5] = Constant.cCHECK_SUM_ON;		// ON
			else
				sbyDst[5] = Constant.cCHECK_SUM_OFF;		// OFF


			clearRxBuffer();

			if (fncSendBinary(ref sbyDst) == UsbReceive.NG)
			{
				// A failed send throws DWXUpdaterException to the caller instead of returning
				// false, and the port is not closed.
				throw new DWXUpdaterException();
			}

			e = true;

			return e;

		}
		#endregion


	}
#pragma warning restore 0414, 0219
}
