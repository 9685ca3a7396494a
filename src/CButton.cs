/*
 * Carries out the main form's button actions: choosing a package, opening and verifying it,
 * searching for devices, running the update, comparing versions, and querying device serials,
 * versions and subnets. OpenButtonJob fills the DWXConfigurations that search and update take, and
 * stores the package hash in GVar.sPkgSha. For UTX and URX devices it also loads PID data and
 * rebinds the UWPComm singleton. Search fills both the caller's device array and the form's list
 * box. Update dispatches on connection and device type to the USB, Ethernet or UWP updater.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Net;
using Sony.PelraVia.DWX.Updater.UWP;

namespace Sony.PelraVia.DWX.Updater
{
	class CButton
	{
        private mainForm MainForm;          // メインフォーム
		private CUsbUpdate UsbUpdate;
		private CEthernetUpdate EtherUpdate;
		private CSearchDevice Search;
		/// <summary>
		/// Entry names of the package archive, refilled by each OpenButtonJob call.
		/// </summary>
		private string[] FileList;
		public CButton(mainForm Form)
		{
			this.MainForm = Form;
			this.UsbUpdate = new CUsbUpdate(Form);
			this.EtherUpdate = new CEthernetUpdate(Form);
			this.Search = new CSearchDevice(Form);
		}
		private CFile cFile = new CFile();

		#region "メソッド :: BrowseButton処理"
		/// <summary>
		/// 一部処理(BrowseFileボタン押下後の処理)
		/// 状況：Browseボタンを押下し、ファイルが指定されてからの処理を行います。
		/// 「.TGZ」以外のファイルが指定された場合はメッセージを表示。
		/// Filepathに指定ファイルのパスを入力しフィニッシュ。
		/// </summary>
		/// <param name="filePath">パッケージファイルパスを渡す変数(戻り値)</param>
		/// <returns>処理結果(true：処理成功　false：処理失敗)が戻り値</returns>
		public bool BrowseButtonJob(ref string filePath)
		{
			return this.cFile.GetFilePath(ref filePath);
		}
		#endregion "メソッド :: BrowseButton処理"

		#region "メソッド :: OpenButton処理"
		/// <summary>
		/// 一部処理(Openボタン押下後の処理)
		/// 状況：Openボタンを押下された時の処理。
		/// パッケージファイルのオープン、ファイルの存在確認、ハッシュ値の確認、管理ファイルの読込
		/// </summary>
		/// <param name="filePath">ファイルパス</param>
		/// <param name="pConfig">DWXコンフィグ(戻り値)</param>
		/// <param name="pErrCode">エラーコード</param>
		/// <returns>処理結果(true：処理成功　false：処理失敗)</returns>
		public bool OpenButtonJob(string filePath, ref DWXConfigurations pConfig, ref errCode pErrCode)
		{
			// The steps run in a fixed order, and any failing step throws DWXUpdaterException. The
			// archive is listed, the hash manifest is found and decrypted, and each listed file's
			// SHA-256 is checked. Then the whole package is hashed and the management file is
			// decrypted and parsed. True is returned only when every step passes.
			bool retStatus = false;

			FileList = new string[1];
            bool searched;
            FileHash[] fileHashes = new FileHash[1];
            string[] csvLines = null;
            string manageFileName = null;
            string hashFileName = null;
            string[] hashLines = null;

			try
			{
                if (this.cFile.OpenArchiveFile(filePath,ref FileList))
                {
                    // マニフェスト読込
                    if (!this.cFile.SearchHashFileName(FileList, ref hashFileName))
                    {
                        throw new DWXUpdaterException();
                    }
                    if (!this.cFile.OpenEncryptedFile(filePath, hashFileName, ref hashLines))
                    {
                        throw new DWXUpdaterException();
                    }
                    if (!this.cFile.ReadHashFile(hashLines,ref fileHashes))
                    {
                        throw new DWXUpdaterException();
                    }
                    // マニフェスト比較
                    for (int i = 0; i < fileHashes.Length; i++)
                    {
                        searched = false;
                        for (int j = 0; j < FileList.Length; j++)
                        {
                            if (FileList[j] == fileHashes[i].file)
                            {
                                searched = true;
                                // Plain string equality is used, so it is case-sensitive and the
                                // manifest's hash text must match the exact text GetSha256
                                // returns.
                                if (this.cFile.GetSha256(filePath, FileList[j]) == fileHashes[i].hash)
                                {
                                    break;
                                }
                                else
                                {
                                    throw new DWXUpdaterException();
                                }
                            }
                        }
                        if (!searched)
                        {
                            throw new DWXUpdaterException();
                        }
                    }

                    // Set only after every manifest entry has matched, so GVar.sPkgSha holds the
                    // hash of a package whose contents passed the check.
                    GVar.sPkgSha = this.cFile.GetSha256(filePath);

                    // 管理ファイル読込
                    if (!this.cFile.SearchManageFileName(FileList, ref manageFileName))
                    {
                        throw new DWXUpdaterException();             // マニフェスト内に管理ファイルが存在しない場合
                    }
                    if (!this.cFile.OpenEncryptedFile(filePath, manageFileName,ref csvLines))
                    {
                        throw new DWXUpdaterException();
                    }
                    if (!this.cFile.ReadManageFile(csvLines, ref pConfig, ref pErrCode))
                    {
                        throw new DWXUpdaterException();
                    }
                    // For UTX and URX devices, the product's PID file, named productId plus
                    // ".txt", is decrypted into UWPDefine.FirmwareRscTexts.PID_Data. Any existing
                    // UWPComm instance is disposed before a new one is obtained for this form and
                    // config, and its package folder is checked.
                    if (pConfig.deviceType == Constant.cKIND_MODEL_UTX || pConfig.deviceType == Constant.cKIND_MODEL_URX)
                    {
                        // Open File
                        string pidFileName = pConfig.productId + ".txt";
                        UWPDefine.FirmwareRscTexts.PID_Data = new string[] { };
                        if (!this.cFile.OpenEncryptedFile(filePath, pidFileName, ref UWPDefine.FirmwareRscTexts.PID_Data))
                        {
                            throw new DWXUpdaterException();
                        }
                        // Extract File to temp.
                        if (UWPComm.GetInstance() != null)
                        {
                            UWPComm.GetInstance().Dispose();
                        }
                        UWPComm.GetInstance(this.MainForm, pConfig).CheckPackageFolder();
                    }
                    retStatus = true;
                }
                else
                {
                    throw new DWXUpdaterException();
                }
			}
			catch (DWXUpdaterException)
			{
				// A code already set by a step, such as ReadManageFile, is kept; only a failure
				// with no code becomes er_InvalidPackageFile. Exceptions of other types are not
				// caught here and reach the caller.
				if (pErrCode == errCode.noError)
				{
					pErrCode = errCode.er_InvalidPackageFile;
				}
			}

			return retStatus;
		}
		#endregion "メソッド :: OpenButton処理"

		#region "メソッド :: SearchButton処理"
		/// <summary>
		/// 一部処理(Searchボタン押下後の処理)
		/// 状況：Searchボタンを押下された時の処理。
		/// デバイス領域を確保
		/// コネクタ毎(USBまたはNETIO)のSerchメソッドをコール。
		/// </summary>
		/// <param name="pDeviceList">検索したデバイスリスト(戻り値)</param>
		/// <param name="config">コンフィグパラメータ</param>
		/// <param name="pErrCode">エラーコード</param>
		/// <returns>処理結果(true：処理成功　false：処理失敗)</returns>
		public bool SearchButtonJob(ref DeviceInfo[] pDeviceList, DWXConfigurations config, ref errCode pErrCode)
		{
			bool retStatus = false;
			// The device array is cut to one re-initialized entry before searching, so results
			// from an earlier search are dropped.
			Array.Resize(ref pDeviceList, 1);
			pDeviceList[0].Initialize();

			string itemText;

            if (config.connectType == Constant.cTARGET_USB_CONNECT)
			{
				// Any search failure is reported as er_DeviceNotFound, replacing whatever code
				// SearchUsbDevice set.
				if (!this.Search.SearchUsbDevice(config, ref pDeviceList, ref pErrCode))
                {
					pErrCode = errCode.er_DeviceNotFound;
				}
				else
				{
					for (int i = 0; i < pDeviceList.Length; i++)
					{
						// Each found device adds one unchecked list-box item: the COM port (or,
						// over Ethernet, the IP address), a tab, then the serial number and
						// version.
						itemText = pDeviceList[i].comPort + "\t: S/N " + pDeviceList[i].serialNum + " : " + pDeviceList[i].version;
						MainForm.deviceListBox.Items.Add(itemText, false);
					}
                    retStatus = true;
				}
			}
            else if (config.connectType == Constant.cTARGET_ETHERNET_CONNECT)
			{
				if (!this.Search.SearchEthernetDevice(config, ref pDeviceList, ref pErrCode))
                {
					pErrCode = errCode.er_DeviceNotFound;
				}
				else
				{
                    for (int i = 0; i < pDeviceList.Length; i++)
                    {
                        itemText = pDeviceList[i].ipAddress.ToString() + "\t: S/N " + pDeviceList[i].serialNum + " : " + pDeviceList[i].version;
                        MainForm.deviceListBox.Items.Add(itemText, false);
                    }
                    retStatus = true;
				}
			}

			// If connectType matches neither constant, nothing is searched and false is returned
			// with pErrCode unchanged.
			return retStatus;
		}
		#endregion "メソッド :: SearchButton処理"

		#region "メソッド :: UpdateButton処理"
		/// <summary>
		/// 一部処理(Updateボタン押下後の処理)
		/// 状況：Updateボタンを押下された時の処理。
		/// USBかNETIOか、ターゲットデバイスがTXかRXかでアップデートメソッドをコール。
		/// </summary>
		/// <param name="target">表示対象デバイス</param>
		/// <param name="filePath">ファイルパス</param>
		/// <param name="config">DWXConfigパラメータ</param>
		/// <param name="pErrCode">エラーコード</param>
		/// <returns>処理結果(true：処理成功　false：処理失敗)が戻り値</returns>
		public bool UpdateButtonJob(DeviceInfo target, string filePath, DWXConfigurations config, ref errCode pErrCode)
		{
			bool retStatus = false;

            UpdateFile[] upFilesMetadata = null;
            UpdateFile[] upFilesProductdata = null;

            // A CSV read failure sets er_InvalidPackageFile and throws, so in that case the caller
            // receives DWXUpdaterException rather than false.
            if (!this.cFile.ReadCsvFile(filePath, ref upFilesMetadata, ref upFilesProductdata, config))
            {
                pErrCode = errCode.er_InvalidPackageFile;
                throw new DWXUpdaterException();
            }

            // Cleared before the update starts, so the error dialogs, which show GVar.ErrMsg,
            // display only text set during this run.
            GVar.ErrMsg = "";

            if (config.connectType == Constant.cTARGET_USB_CONNECT)
            {
                if (config.deviceType == Constant.cKIND_MODEL_RX)
                {
                    retStatus = UsbUpdate.UpdateUsbRxModel(target,filePath, config, upFilesMetadata,upFilesProductdata, ref pErrCode);
                }
                else if (config.deviceType == Constant.cKIND_MODEL_TX || config.deviceType == Constant.cKIND_MODEL_MIC)
                {
                    retStatus = UsbUpdate.UpdateUsbTxModel(target,filePath, config, upFilesMetadata, upFilesProductdata, ref pErrCode);
                }
                else if (config.deviceType == Constant.cKIND_MODEL_UTX || config.deviceType == Constant.cKIND_MODEL_URX)
                {
                    // The UWPComm instance is disposed when this block ends, whatever the result.
                    // Its package folder is checked again before updating, and the update runs
                    // only if that check passes.
                    using (UWPComm uwpTool = UWPComm.GetInstance(this.MainForm, config))
                    {
                        retStatus = uwpTool.CheckPackageFolder();
                        if (retStatus)
                        {
                            retStatus = uwpTool.UpdateUsbUWPModel(target, filePath, upFilesMetadata, upFilesProductdata, ref pErrCode);
                        }
                    }
                }
            }
            else if (config.connectType == Constant.cTARGET_ETHERNET_CONNECT)
            {
                // Over Ethernet only RX devices are handled; any other type returns false with no
                // error code set.
                if (config.deviceType == Constant.cKIND_MODEL_RX)
                {
                    retStatus = EtherUpdate.UpdateEthernetRxModel(target,filePath, config, upFilesMetadata,upFilesProductdata, ref pErrCode);
                }
            }
			return retStatus;
		}
		#endregion "メソッド :: UpdateButton処理"

		#region "メソッド :: アプリ(DWX-Updater.exe)のバージョン確認処理"
		/// <summary>
		/// 一部処理(パッケージファイルから得たアプリケーションのバージョンが有効か判断する処理)
		/// 状況：アプリケーションのバージョン確認をするときの処理。
		/// </summary>
		/// <param name="setVersion">アップデータのアプリバージョン</param>
		/// <param name="packageVersion">パッケージに記載されているアプリバージョン</param>
		/// <returns>処理結果(true：処理成功　false：処理失敗)が戻り値</returns>
		public bool VersionCheckJob(string setVersion, string packageVersion)
		{
			// Starts as true and becomes false only when the updater version is strictly newer
			// than the package's, so equal versions pass. A parse error falls into the empty catch
			// and also leaves it true.
			bool retStatus = true;
			string fixedVersionStr = setVersion.Replace(".", "").Trim();
			string fixedPackageVersionStr = packageVersion.Replace(".", "").Trim();
			Version app;     // アプリバージョン
			Version package; // パッケージバージョン

			byte[] versionBytes = null;
			int tempInt = 0;

			try
			{
				// アプリケーションバージョンが有効かどうかを判断
				if (Int32.TryParse(fixedVersionStr.Substring(fixedVersionStr.Length - 1, 1), out tempInt))
				{
					app.numVersion = Convert.ToInt32(fixedVersionStr);
					app.sufVersion = 0;
				}
				else
				{
					versionBytes = null;
					app.numVersion = Convert.ToInt32(fixedVersionStr.Substring(0, fixedVersionStr.Length - 1));
					versionBytes = Encoding.ASCII.GetBytes(fixedVersionStr.ToUpper());
					app.sufVersion = versionBytes[versionBytes.Length - 1];
				}

				// パッケージバージョンが有効かどうかを判断
				if (Int32.TryParse(fixedPackageVersionStr.Substring(fixedPackageVersionStr.Length - 1, 1), out tempInt))
				{
					package.numVersion = Convert.ToInt32(fixedPackageVersionStr);
					package.sufVersion = 0;
				}
				else
				{
					versionBytes = null;
					package.numVersion = Convert.ToInt32(fixedPackageVersionStr.Substring(0, fixedPackageVersionStr.Length - 1));
					versionBytes = Encoding.ASCII.GetBytes(fixedPackageVersionStr.ToUpper());
					package.sufVersion = versionBytes[versionBytes.Length - 1];
				}

				// アップデータのバージョンがパッケージのバージョンより新しかったらfalseを返す
				if (app.numVersion > package.numVersion)
				{
					retStatus = false;
				}
				else if (app.numVersion == package.numVersion && app.sufVersion > package.sufVersion)
				{
					retStatus = false;
				}
			}
			catch
			{
			}

			return retStatus;
		}
		#endregion "メソッド :: アプリ(DWX-Updater.exe)のバージョン確認処理"


		public void GetSerialJob(DWXConfigurations config, ref DeviceInfo[] pTargetDevice, ref errCode pErrCode)
		{
			// Each device entry is passed by reference, so GetSerialNum writes into the caller's
			// array; all devices share the one pErrCode.
			for (int i = 0; i < pTargetDevice.Length; i++)
			{
				Search.GetSerialNum(config, ref pTargetDevice[i], ref pErrCode);    //IpアドレスからシリアルNoを取得する
			}
		}

		#region  "メソッド :: ダイレクト接続デバイスのバージョン取得処理"
        public bool GetDirectIpVersion(IPAddress ipAddr, ref string pVersion, ref byte pModelCode, DWXConfigurations config, ref errCode pErrCode)
		{
			// Passes the version and model-code references straight through to
			// CSearchDevice.VersionCheck for the given address.
			return Search.VersionCheck(ipAddr, ref pVersion, ref pModelCode, config, ref pErrCode);
		}
		#endregion  "メソッド :: ダイレクト接続デバイスのバージョン取得処理"

		public bool CheckIpArea(IPAddress dstIpAddr)
		{
			return Search.SubnetCheck(dstIpAddr);
		}
	}
}
