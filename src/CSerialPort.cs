// ----------------------------------------------------------------------
//
// CSerialPort.cs
//
// シリアルポート制御クラス。
//
// ----------------------------------------------------------------------
using System;
using System.IO.Ports;
using System.Windows.Forms;

namespace Sony.PelraVia.DWX.Updater
{
	/// <summary>
	/// COM ポート制御クラス。
	/// </summary>
	class CSerialPort
	{
		mainForm MainForm;	// メインフォーム

		CTimer Tim;

		/// <summary>コンストラクタ</summary>
		public CSerialPort(mainForm Form)
		{
			MainForm = Form;
			Tim = new CTimer(Form);
		}


		/// <summary>
		/// COM ポートをオープンします。
		/// </summary>
		/// <param name="portName">COM ポートの名前</param>
		/// <returns>true=成功</returns>
		public bool PortOpen(String portName)
		{
			const int RETRY_COUNT = 10;
			bool _ret = false;
			int _retryCnt = 0; // リトライカウンタ

			//すでにOPENされていればクローズする
			while (true)
			{
				if (!MainForm.serialPort.IsOpen)
				{
					// 待ち時間を入れたらなぜかクローズが成功するようになった
					Tim.ComPortOpenSoftWait(Constant.cCOM_PORT_OPEN_WAIT);	// 100ms本当は待ち時間とかを調べたらもっとはやくなるかもしれない
					break;
				}

				// Clse処理のリトライ
				if (++_retryCnt >= RETRY_COUNT)
				{
					// Port cloaseに失敗すると、次へは行けないので、返る
					return _ret;
				}


				PortClose();	// COM PortをCloseする
				Tim.SoftWait(Constant.cWAIT_USB_CONNECT);	// TimWait の 1 秒単位で待つ
			}//ループ

			MainForm.serialPort.BaudRate = 38400;			// ボーレートの値を38400bpsにする
			MainForm.serialPort.Parity = Parity.None;		// "なし"をパリティに設定する
			MainForm.serialPort.StopBits = StopBits.One;	// ストップビットは1に設定
			MainForm.serialPort.RtsEnable = false;			// nRTS OFF
			MainForm.serialPort.DtrEnable = false;          // nDTR OFF

			// The DataReceived event is raised as soon as 1 byte is waiting, so a reply whose last
			// piece is a single byte is read too.
			MainForm.serialPort.ReceivedBytesThreshold = 1; //受信イベント発生までの受信バイト数（1：1バイト受信要求）

			try
			{
				// The port name must be set before Open so that a port already in use is detected
				// when opening.
				MainForm.serialPort.PortName = portName;	// ポートNoをセット

				//更新ソフト起動時、接続備考を"通常で使用するCOMポートが使用中"の判断を行う
				//ためOpen前にセットしておく必要がある

				MainForm.serialPort.Open();							// ポートを開く
				// Clears stale bytes so that the first reply is not mixed with old data.
				MainForm.serialPort.DiscardOutBuffer();				// シリアルの送信バッファとフレームバッファを破棄
				MainForm.serialPort.DiscardInBuffer();				// 受信バッファを破棄

				_ret = MainForm.serialPort.IsOpen;

			}
			catch { }
			return _ret;
		}
		
		/// <summary>
		/// COM ポートをクローズします。
		/// </summary>
		public void PortClose()
		{
			if (MainForm.serialPort.IsOpen)
			{
				MainForm.serialPort.Close();
			}
		}
		/// <summary>
		/// COMポートにバイナリを送ります。
		/// </summary>
		/// <param name="bin">送るデータ</param>
		public void WriteData(ref byte[] bin)
		{
			// Unread input is discarded before each send, so any reply read afterward belongs to
			// this command.
			MainForm.serialPort.DiscardOutBuffer();				// シリアルの送信バッファとフレームバッファを破棄
			MainForm.serialPort.DiscardInBuffer();				// 受信バッファを破棄

			MainForm.serialPort.Write(bin, 0, bin.Length);
		}
	}
}
