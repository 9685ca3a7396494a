/*
 * Finds devices to update over USB serial or Ethernet and fills DeviceInfo entries with each one's
 * address, version and serial number. The USB path asks CRegistry for matching COM ports, then
 * opens each through the main form's shared serial port and queries it with CUsbCommand or the
 * UWPComm singleton, depending on config.deviceType. The Ethernet path broadcasts on every network
 * interface, keeps the interface with the most replies and stores its IPInformation in
 * GVar.sIpInfo, which SubnetCheck later reads. Each candidate address then goes through a UDP
 * connection request, a TCP connect and a model code check. GetSerialNum and VersionCheck repeat
 * that handshake for a single device and turn any exception into a false return. Serial numbers
 * below cSERIAL_NUM_DISP_MAX_VAL are shown as six zero-padded digits, for example 1234 as
 * "001234", and larger ones as "------".
 */
using System;
using System.Net;
using System.Windows.Forms;
using Sony.PelraVia.DWX.Updater.UWP;

namespace Sony.PelraVia.DWX.Updater
{
	/// <summary>
	/// デバイス探索クラス。
	/// </summary>
	class CSearchDevice
	{
		CRegistry Registry;
		CUsbCommand UCmd;
		CEthernetCommand ECmd;
		CEthernet Ether;
		CSerialPort SerialPort;
		CTimer Tim;
		private CProgressBar ProgressBar;
		mainForm MainForm;

		public CSearchDevice(mainForm Form)
		{
			UCmd = new CUsbCommand(Form);
			SerialPort = new CSerialPort(Form);
			ECmd = new CEthernetCommand(Form);
			Ether = new CEthernet(Form);
			ProgressBar = new CProgressBar(Form);
			Tim = new CTimer(Form);
			Registry = new CRegistry(Form);
			MainForm = Form;
		}

		/// <summary>
		/// USBデバイスの検出を行います。
		/// </summary>
		/// <param name="config">機器の種類</param>
		/// <param name="deviceList">検索したデバイスの COM ポート</param>
		/// <param name="pErrCode">エラーコード</param>
		/// <returns>true=成功</returns>
		public bool SearchUsbDevice(DWXConfigurations config, ref DeviceInfo[] deviceList, ref errCode pErrCode)
		{
			bool Ret = false;
			// SearchComNo needs one spare slot in this array to start from.
			String[] pComPortList = new string[1];
			String strDwxVer = "";
			// The serial port object is shared through the main form, so it is freed here before
			// any port is opened.
			SerialPort.PortClose();

			if (Registry.SearchComNo(config.productId, ref pComPortList))
			{
				// Device分のスペース確保
				Array.Resize(ref deviceList, pComPortList.Length);
				for (int i = 0; i < pComPortList.Length; i++)
				{
					// Each entry is reset before use; an entry whose port fails to open keeps a
					// null comPort.
					deviceList[i].Initialize();
					if (SerialPort.PortOpen(pComPortList[i]))
					{
						int serialNumber = 0;

						// Ret becomes true as soon as any port opens, even when none of the reads
						// that follow succeed.
						Ret = true;

						// P/Qでバージョン取得方法が異なる
						// GetIdentifyParam相当の処理だとワイヤレスマイクUSBに接続しているときにハングアップするので

						switch (config.deviceType)
						{
							case CSub.LANGUAGE_PACKAGE_TYPE.TRANSMIT_PACKAGE:
							case CSub.LANGUAGE_PACKAGE_TYPE.TRANSMIT_PACKAGE_DP:
								// For these two models, USB update reading is switched on before
								// the version and serial reads and switched off again after them;
								// a failure either way aborts the whole search with an exception.
								if (config.deviceName == "DWT-B30" || config.deviceName == "DWT-B03R")
								{
									if (!UCmd.SubReadUsbUpdate(true))
									{
										CSub.subCommunicationLogWrite(Constant.LOG_TYPE.WRITE_ERROR, "SubReadUsbUpdate(ENABLE)");
										throw new DWXUpdaterException();
									}
								}
								if (!UCmd.SubReadVersion((Byte)CSub.REQ_VER_TYPE.TYPE_SYSTEM, ref strDwxVer))
								{
									deviceList[i].comPort = pComPortList[i];
								}
								else
								{
									deviceList[i].comPort = pComPortList[i];
									// NUL characters are stripped and the text trimmed, so padded
									// version buffers show only the version text.
									deviceList[i].version = strDwxVer.Replace("\0", "").Trim();
								}
								if (UCmd.SubReadSerialNumber(ref serialNumber))
								{
									if (serialNumber < Constant.cSERIAL_NUM_DISP_MAX_VAL)
									{
										deviceList[i].serialNum = serialNumber.ToString("D6");
									}
									else
									{
										deviceList[i].serialNum = "------";
									}
								}
								if ((config.deviceName == "DWT-B30" || config.deviceName == "DWT-B03R") && !UCmd.SubReadUsbUpdate(false))
								{
									CSub.subCommunicationLogWrite(Constant.LOG_TYPE.WRITE_ERROR, "SubReadUsbUpdate(DISABLE)");
									throw new DWXUpdaterException();
								}
								break;

							case CSub.LANGUAGE_PACKAGE_TYPE.RECEIVE_PACKAGE:
								if (!UCmd.SubReadSystemVersionForS0xD(ref strDwxVer))
								{
									deviceList[i].comPort = pComPortList[i];
								}
								else
								{
									deviceList[i].comPort = pComPortList[i];
									deviceList[i].version = strDwxVer.Replace("\0", "").Trim();
								}
								// Receivers read the serial number either the normal way or from
								// the EEP address and length given in config.
								if (config.getSerialMode == (int)CSub.SERIAL_READ_MODE.NORMAL_READ)
								{
									if (UCmd.SubReadSerialNumber(ref serialNumber))
									{
										if (serialNumber < Constant.cSERIAL_NUM_DISP_MAX_VAL)
										{
											deviceList[i].serialNum = serialNumber.ToString("D6");
										}
										else
										{
											deviceList[i].serialNum = "------";
										}
									}
								}
								else if (UCmd.SubReadSerialNumber_S0xD(config.getSerialEEPAddr, config.getSerialEEPLength, ref serialNumber))
								{
									if (serialNumber < Constant.cSERIAL_NUM_DISP_MAX_VAL)
									{
										deviceList[i].serialNum = serialNumber.ToString("D6");
									}
									else
									{
										deviceList[i].serialNum = "------";
									}
								}
								break;

							case CSub.LANGUAGE_PACKAGE_TYPE.TRANSMIT_PACKAGE_UWP:
							case CSub.LANGUAGE_PACKAGE_TYPE.RECEIVE_PACKAGE_UWP:
								deviceList[i].comPort = pComPortList[i];

								// The version and serial number are read only while USB access is
								// enabled, and access is disabled again afterwards; if enabling
								// fails, the entry keeps only its COM port.
								if (UWPComm.GetInstance().SetUsbAccessEnable(deviceList[i].comPort, true))
								{
									if (UWPComm.GetInstance().GetVersion(deviceList[i].comPort, ref strDwxVer, UWPDefine.VERSIONTYPE.APL))
									{
										deviceList[i].version = strDwxVer.Replace("\0", "").Trim();
									}

									string serialNo = "";
									if (UWPComm.GetInstance().ReadSerialNumber(deviceList[i].comPort, ref serialNo))
									{
										deviceList[i].serialNum = serialNo;
									}
									else
									{
										deviceList[i].serialNum = "------";
									}

									UWPComm.GetInstance().SetUsbAccessEnable(deviceList[i].comPort, false);
								}
								break;
						}
						SerialPort.PortClose();
					}
				}
				// The entry of a port that did not open stays empty and is not listed.
				deviceList = Array.FindAll(deviceList, device => device.comPort != null);
			}
			else
			{
				// Only a failed port search sets an error code; ports that were found but did not
				// open return false with pErrCode unchanged.
				pErrCode = errCode.er_DeviceNotFound;
			}
			SerialPort.PortClose();
			return Ret;
		}

		/// <summary>
		/// イーサネットデバイスの検出を行います。
		/// </summary>
		/// <param name="config">検出対象の機器設定</param>
		/// <param name="deviceList">検索したデバイスの IP アドレスの配列</param>
		/// <param name="pErrCode">エラーコード</param>
		/// <returns>true=成功</returns>
		public bool SearchEthernetDevice(DWXConfigurations config, ref DeviceInfo[] deviceList, ref errCode pErrCode)
		{
			bool ret = false;
			int tcpPortNo = 0;
			int portNoUdp = 0;
			byte model_code=0;
			int serialNumber;
			byte[] revBuff = new byte[1000];

			String strDwxVer = "";

			// deviceList is grown to one spare slot below; each matching device fills the last
			// slot and appends a fresh one, and the spare slot is dropped at the end, so no match
			// gives an empty array.
			IPAddress[] ipArray = null;

			// 結果は必要になるので、格納体を確保
			Array.Resize(ref deviceList, 1);

			//接続可能なTargetの検索
			if (detectAllEthernetDevice(config, ref ipArray, ref tcpPortNo, ref portNoUdp))
			{
				for (int i = 0; i < ipArray.Length; i++)
				{
					// Any failed step sets er_IllegalIpAddress and throws out of the method, so
					// one unreachable address ends the whole search.
					if (!ECmd.CmdUdpConnectionRequest(ipArray[i], portNoUdp, ref revBuff))
					{
						pErrCode = errCode.er_IllegalIpAddress;
						throw new DWXUpdaterException();
					}
					if (!Ether.ConnectTarget(tcpPortNo, ipArray[i], ref pErrCode))
					{
						pErrCode = errCode.er_IllegalIpAddress;
						throw new DWXUpdaterException();
					}
					if (!ECmd.CmdReadModelCode(ref model_code))
					{
						pErrCode = errCode.er_IllegalIpAddress;
						Ether.DisconnectTarget();
						throw new DWXUpdaterException();
					}
					// Devices whose model code differs from the configured one are disconnected
					// and skipped.
					if (model_code == config.modelCode)					//セットした機器とターゲット機器が一致する場合
					{
						ret = true;

						byte[] rcvData = new byte[Constant.cMAX_SYSVER_STRING_LENGTH];
						byte[] srlnum_data = new byte[4];
						serialNumber = 0;
						strDwxVer = "";
						deviceList[deviceList.Length - 1].ipAddress = ipArray[i];
						if (ECmd.CmdReadMainCpuVersion(ref rcvData))
						{
							for (int cnt = 0; cnt < rcvData.Length; cnt++)
							{
								// Each byte becomes one character; the NUL padding is removed on
								// the next line.
								strDwxVer += ((char)rcvData[cnt]).ToString();
							}
							deviceList[deviceList.Length - 1].version = strDwxVer.Replace("\0", "").Trim();
						}

						if (ECmd.CmdReadSerialNumber(ref srlnum_data))
						{
							if (srlnum_data != null)
							{
								// The four bytes are read as an Int32 in the machine's byte order.
								serialNumber = BitConverter.ToInt32(srlnum_data, 0);
								if (serialNumber < Constant.cSERIAL_NUM_DISP_MAX_VAL)
								{
									deviceList[deviceList.Length - 1].serialNum = serialNumber.ToString("D6");
								}
								else
								{
									deviceList[deviceList.Length - 1].serialNum = "------";
								}
							}
						}
						Array.Resize(ref deviceList, deviceList.Length + 1);
						deviceList[deviceList.Length - 1].Initialize();
					}
					Ether.DisconnectTarget();
				}
				Array.Resize(ref deviceList, deviceList.Length - 1);
			}
			else
			{
				pErrCode = errCode.er_DeviceNotFound;
			}

			return ret;
		}

		/// <summary>
		/// 各NICでブロードキャスト検索を行い、最も多くのデバイスが応答したNICのIPアドレスを配列に格納する。
		/// </summary>
		/// <param name="config">検出対象の機器設定</param>
		/// <param name="pIpAddrList">検出したデバイスのIPアドレスを格納する配列</param>
		/// <param name="pTcpPortNo">TCPポート番号</param>
		/// <param name="pUdpPortNo">UDPポート番号</param>
		/// <returns>true：</returns>
		private bool detectAllEthernetDevice(DWXConfigurations config, ref IPAddress[] pIpAddrList, ref int pTcpPortNo, ref int pUdpPortNo)
		{
			bool Ret = false;
			IPInformation[] ipInfo = new IPInformation[1];
			int ipNum;
			int maxInd = 0;
			int maxNum = 0;
			int[] detectNumber = null;
			IPAddress[] broadCast = null;
			int wait30sec = 0;

			// ネットワークインターフェース数と自PCのIPアドレス取得
			ipNum = Ether.GetNetworkInterface(ref ipInfo);
			// With zero interfaces, nothing else runs and false is returned.
			if (ipNum != 0)
			{
				// IPアドレスの情報を保持
				Ether.InitTmpIP(ipNum);

				// 使用portNoの設定
				if (!CSub.GetPortNum(config.deviceType, ref pTcpPortNo, ref pUdpPortNo))
				{
					throw new DWXUpdaterException();
				}

				// Array長さを変更
				Array.Resize(ref broadCast, ipInfo.Length);
				Array.Resize(ref detectNumber, ipInfo.Length);

				// ブロードキャストアドレスの取得
				for (int i = 0; i < ipInfo.Length; i++)
				{
					if (!Ether.GetBroadCastAddress(ipInfo[i], ref broadCast[i]))
					{
						throw new DWXUpdaterException();
					}
				}

				// プログレスバーを開始
				ProgressBar.StartProgressBar((int)CSub.PROGRESS_BAR_MODE.MARQUEE, Properties.Resources.STR_MSG_PLEASE_WAIT);
				ProgressBar.ControlVisibleProgressBar(true);

				// 各NICに対して所属しているIPを検索する
				for (int i = 0; i < ipNum; i++)
				{
					// The reply count for this interface is read from GVar.sGetDWRNum after the
					// sends, so it is reset first and the interface index is set before sending.
					GVar.sGetDWRNum = 0;
					GVar.sNicIndex = i;

					// The detect request is sent five times on each interface's broadcast address.
					for (int j = 0; j < 5; j++)
					{
						ECmd.CmdUdpDetectDevice(broadCast[i], pUdpPortNo, ref GVar.sRcvData_Ether);
						wait30sec++;
					}
					detectNumber[i] = GVar.sGetDWRNum;
					// Trims one element off the end of this interface's timIp array before it is
					// used as the address list.
					Array.Resize(ref GVar.sNic[i].timIp, GVar.sNic[i].timIp.Length - 1);
				}

				// 正常検出IPが多いNICを探索
				for (int i = 0; i < ipNum; i++)
				{
					// Strict comparison keeps the earliest interface on a tie; for counts {2, 3,
					// 3}, index 1 wins, and with all counts at 0, index 0 is used.
					if (detectNumber[i] > maxNum)
					{
						maxNum = detectNumber[i];
						maxInd = i;
					}
				}

				// 正常検出IPが多いNICの検出IPを格納
				Array.Resize(ref pIpAddrList, GVar.sNic[maxInd].timIp.Length);
				for (int i = 0; i < GVar.sNic[maxInd].timIp.Length; i++)
				{
					pIpAddrList[i] = GVar.sNic[maxInd].timIp[i];
				}
				// NICのIPアドレス情報をメモリに格納
				GVar.sIpInfo = ipInfo[maxInd];

				// プログレスバーを終了
				ProgressBar.StartProgressBar((int)CSub.PROGRESS_BAR_MODE.BLOCK);
				ProgressBar.ControlVisibleProgressBar(false);

				// Returns true once an interface has been chosen, even when its address list is
				// empty.
				Ret = true;
			}
			return Ret;
		}


		/// <summary>
		/// 選択したデバイスのシリアルナンバーを取得する
		/// </summary>
		/// <param name="config">機器設定</param>
		/// <param name="targetDevice">シリアル番号の取得対象デバイス</param>
		/// <param name="pErrCode">エラーコード</param>
		/// <returns>成功した場合 true</returns>
		public bool GetSerialNum(DWXConfigurations config, ref DeviceInfo targetDevice, ref errCode pErrCode)
		{
			bool Ret = false;
			byte[] revBuff = new byte[1000];
			int tcpPortNo = 0;
			int portNoUdp = 0;
			byte[] srlnum_data = new byte[4];

			try
			{
				// The first value returned is the TCP port.
				if (!CSub.GetPortNum(config.deviceType, ref tcpPortNo, ref portNoUdp))
				{
					throw new DWXUpdaterException();
				}

				if (!ECmd.CmdUdpConnectionRequest(targetDevice.ipAddress, portNoUdp, ref revBuff))
				{
					throw new DWXUpdaterException();
				}
				if (!Ether.ConnectTarget(tcpPortNo, targetDevice.ipAddress, ref pErrCode))
				{
					throw new DWXUpdaterException();
				}
				if (ECmd.CmdReadSerialNumber(ref srlnum_data))
				{
					// The serial number is set only when the read succeeds; otherwise targetDevice
					// keeps its previous value.
					int serialNumber = BitConverter.ToInt32(srlnum_data, 0);
					if (serialNumber < Constant.cSERIAL_NUM_DISP_MAX_VAL)
					{
						targetDevice.serialNum = serialNumber.ToString("D6");
					}
					else
					{
						targetDevice.serialNum = "------";
					}
				}
				// True means the port lookup, UDP request and TCP connect all succeeded; a failed
				// serial read still returns true.
				Ret = true;
			}
			catch { }
			finally
			{
				Ether.DisconnectTarget();
			}
			return Ret;
		}

		/// <summary>
		/// アクセス先デバイスの各ソフトウェアバージョン取得を行う
		/// </summary>
		/// <param name="ipAddr">アクセス先デバイスのIPアドレス</param>
		/// <param name="pVersion">ソフトウェアバージョン(MAIN CPU)</param>
		/// <param name="pModelCode">モデルコード</param>
		/// <param name="config">機器設定</param>
		/// <param name="pErrCode">エラーコード</param>
		/// <returns></returns>
		public bool VersionCheck(IPAddress ipAddr, ref String pVersion, ref byte pModelCode, DWXConfigurations config, ref errCode pErrCode)
		{
			bool ret = false;
			int tcpPortNo = 0;
			int portNoUdp = 0;
			byte[] revBuff = new byte[1000];

			try
			{
				if (!CSub.GetPortNum(config.deviceType, ref tcpPortNo, ref portNoUdp))
				{
					// A failed port lookup is reported as er_InvalidPackageFile, unlike the
					// network failures below.
					pErrCode = errCode.er_InvalidPackageFile;
					throw new DWXUpdaterException();
				}

				if (!ECmd.CmdUdpConnectionRequest(ipAddr, portNoUdp, ref revBuff))
				{
					pErrCode = errCode.er_IllegalIpAddress;
					throw new DWXUpdaterException();
				}
				if (!Ether.ConnectTarget(tcpPortNo, ipAddr, ref pErrCode))
				{
					pErrCode = errCode.er_IllegalIpAddress;
					throw new DWXUpdaterException();
				}
				if (!ECmd.CmdReadModelCode(ref pModelCode))
				{
					pErrCode = errCode.er_IllegalIpAddress;
					throw new DWXUpdaterException();
				}

				byte[] rcvData = new byte[Constant.cMAX_SYSVER_STRING_LENGTH];
				String strDwxVer = "";
				if (ECmd.CmdReadMainCpuVersion(ref rcvData))
				{
					for (int cnt = 0; cnt < rcvData.Length; cnt++)
					{
						strDwxVer += ((char)rcvData[cnt]).ToString();
					}
                    // pVersion changes only when the version read succeeds, and ret is still set
                    // to true when it fails.
                    pVersion = strDwxVer.Replace("\0", "").Trim();
                }

				ret = true;
			}
			catch { }
			// Runs after any exception too, because the catch above swallows it.
			Ether.DisconnectTarget();

			return ret;
		}

		/// <summary>
		/// デバイスのIPアドレスと、自身のIPアドレスとサブネットマスクのネットワークアドレスを比較する
		/// </summary>
		/// <param name="ipAddr">選択したデバイスのIPアドレス</param>
		/// <returns>true：デバイスのIPアドレスがサブネット内にある場合は、true</returns>
		public bool SubnetCheck(IPAddress ipAddr)
		{
			bool ret = false;
			IPAddress netAddr = null;
			IPAddress broadAddr = null;

			try
			{
				// Uses the interface information stored by detectAllEthernetDevice; any failed
				// step, including an address outside the range, makes the method return false.
				if (!Ether.GetBroadCastAddress(GVar.sIpInfo, ref broadAddr))
				{
					throw new DWXUpdaterException();
				}
				if (!Ether.GetNetworkAddress(GVar.sIpInfo, ref netAddr))
				{
					throw new DWXUpdaterException();
				}
				if (!Ether.CheckHostAddress(ipAddr, netAddr, broadAddr))
				{
					throw new DWXUpdaterException();
				}
				ret = true;
			}
			catch { }

			return ret;
		}
	}
}
