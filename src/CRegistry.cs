/*
 * Scans the Win32_PnPEntity WMI instances for entries whose name holds a bracketed COM port and
 * whose DeviceID carries one of the two vendor ID constants and a given product ID. SearchComNo
 * collects every such port while a marquee progress bar on the main form runs. CheckProductId
 * tests one named port and reports through pErrCode whether the port was absent or held another
 * device. Both methods dispose the ManagementClass in a finally block, including when the scan
 * throws.
 */
using System;
using System.Windows.Forms;
using System.Management;
using Microsoft.Win32;

namespace Sony.PelraVia.DWX.Updater
{
	/// <summary>
	/// レジストリ検索クラス。
	/// </summary>
	class CRegistry
	{
		/// <summary>
		/// Works on the same progress bar control of the main form that other classes reach through
		/// their own CProgressBar instances.
		/// </summary>
		private CProgressBar ProgressBar;
		private const string STR_VID_SONY_DWX = "VID_054C";          // SONY の VID
		public const string STR_VID_SONY_UWP = "VID_054C";          // SONY の VID

		/// <summary>
		/// コンストラクタ。
		/// </summary>
		public CRegistry(mainForm Form)
		{
			ProgressBar = new CProgressBar(Form);
		}

		/// <summary>
		/// USB デバイスの COM ポート番号を探索します。
		/// </summary>
		/// <param name="targetProductID">PID</param>
		/// <param name="pComPortList">探索した COM ポート</param>
		/// <returns>デバイスが見つかった場合は true</returns>
		public bool SearchComNo(String targetProductID, ref String[] pComPortList)
		{
			// found becomes true only when a port with the target PID is added.
			bool found = false;
			String deviceName;
			String deviceID;
			String strVid;
			Int32 indexVid;

			ManagementClass managementClass = new ManagementClass("Win32_PnPEntity");

			try
			{
				// プログレスバーを開始
				ProgressBar.StartProgressBar((int)CSub.PROGRESS_BAR_MODE.MARQUEE, Properties.Resources.STR_MSG_PLEASE_WAIT);
				ProgressBar.ControlVisibleProgressBar(true);

				//全てのデバイスを走査する
				foreach (ManagementObject device in managementClass.GetInstances()) 
				{
					//デバイス名、DeviceIDを取得
					deviceName = (String)device.GetPropertyValue("Name");
					deviceID = (String)device.GetPropertyValue("DeviceID");

					if (!String.IsNullOrEmpty(deviceName))
					{
						// Only names containing "(COM" are considered; indexName is kept so the
						// port name can be cut out below.
						Int32 indexName = deviceName.IndexOf("(COM");
						if (indexName >= 0)
						{
							if (Constant.DebugMode) CSub.subCommunicationLogWrite(Constant.LOG_TYPE.WRITE_STRING, String.Format("USB All Device Name:[{0}] DeviceID:[{1}]", deviceName, deviceID));

							indexVid = deviceID.IndexOf("VID_");
							if (indexVid != -1)
							{
								// Takes "VID_" plus the next four characters, the same 8-character
								// form as the constants; the product ID is cut the same way, so
								// targetProductID must also be "PID_" plus four characters to
								// match.
								strVid = deviceID.Substring(indexVid, 8);
								if (strVid == STR_VID_SONY_DWX || strVid == STR_VID_SONY_UWP)
								{
									int indexPid = deviceID.IndexOf("PID_");
									if (indexPid != -1)
									{
										if (deviceID.Substring(indexPid, 8) == targetProductID)
										{
											if (Constant.DebugMode) CSub.subCommunicationLogWrite(Constant.LOG_TYPE.WRITE_STRING, String.Format("USB Detect Device Name:[{0}] DeviceID:[{1}]", deviceName, deviceID));
											// pComPortList keeps one empty slot at its end: the
											// name goes into that slot and the array then grows by
											// one. For a name ending in "(COM5)", the text after
											// the bracket is "COM5)", and removing ")" gives
											// "COM5".
											pComPortList[pComPortList.Length - 1] = deviceName.Substring(indexName + 1).Replace(")", "");
											Array.Resize(ref pComPortList, pComPortList.Length + 1);
											found = true;
										}
									}
								}
							}
						}
					}
				}
				// Drops the spare slot. Starting from one slot with two matches, the length goes
				// 1, 2, 3 and ends at 2; with no match it ends at 0.
				Array.Resize(ref pComPortList, pComPortList.Length - 1);

				// プログレスバーを終了
				ProgressBar.StartProgressBar((int)CSub.PROGRESS_BAR_MODE.BLOCK);
				ProgressBar.ControlVisibleProgressBar(false);
			}
			finally
			{
				managementClass.Dispose();
			}

			//見つからなかった場合はfalseを返す
			return found;
		}

		/// <summary>
		/// COMポートと指定VIDが一致するか判定する
		/// </summary>
		/// <param name="targetComPort">検査対象のCOMポート</param>
		/// <param name="pid">PID</param>
		/// <param name="pErrCode">エラーの種類</param>
		/// <returns>true=一致した</returns>
		public bool CheckProductId(String targetComPort, String pid, ref errCode pErrCode)
		{
			bool found = false;
			bool portFound = false;
			String deviceName;
			String deviceID;
			String strVid;

			ManagementClass managementClass = new ManagementClass("Win32_PnPEntity");

			try
			{
				//全てのデバイスを走査する
				foreach (ManagementObject device in managementClass.GetInstances())
				{
					//デバイス名、DeviceIDを取得
					deviceName = (String)device.GetPropertyValue("Name");
					deviceID = (String)device.GetPropertyValue("DeviceID");

					if (!String.IsNullOrEmpty(deviceName))
					{
						// The port is matched with its brackets, so "COM1" does not match "(COM10)".
						if (deviceName.IndexOf("(" + targetComPort + ")") >= 0)
						{
							portFound = true;

							int indexVid = deviceID.IndexOf("VID_");
							if (indexVid != -1)
							{
								strVid = deviceID.Substring(indexVid, 8);
								if (strVid == STR_VID_SONY_DWX || strVid == STR_VID_SONY_UWP)
								{
									int indexPid = deviceID.IndexOf("PID_");
									if (indexPid != -1)
									{
										if (deviceID.Substring(indexPid, 8) == pid)
										{
											found = true;
											// Stops at the first entry that matches both the port
											// and the IDs.
											break;
										}
									}
								}
							}
						}
					}
				}

				//見つからなかった場合はfalseを返す
				if (!found)
				{
					if (portFound)
					{
						// The port exists but no entry on it matched the vendor and product IDs;
						// when found is true, pErrCode is left unchanged.
						pErrCode = errCode.er_IllegalDevice;
					}
					else
					{
						pErrCode = errCode.er_IllegalComPort;
					}
				}
				return found;
			}
			finally
			{
				managementClass.Dispose();
			}
		}
	}
}
