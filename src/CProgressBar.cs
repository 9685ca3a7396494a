// ----------------------------------------------------------------------
//
// CProgressBar.cs
//
// ----------------------------------------------------------------------
using System;
using System.Text;
using System.Windows.Forms;

namespace Sony.PelraVia.DWX.Updater
{
	/// <summary>
	/// フォームの表示に関する操作クラス。
	/// </summary>
	public class CProgressBar
	{
		mainForm MainForm;	// メインフォーム

		public const int BAR_NORMAL = Constant.cSTYLE_BLOCKS;		// 通常表示
		public const int BAR_INFINITY = Constant.cSTYLE_MARQUEE;	// 終了時間不明

		/// <summary>
		/// コンストラクタ。
		/// </summary>
		/// <param name="Form">フォーム</param>
		public CProgressBar(mainForm Form)
		{
			MainForm = Form;
		}


		/// <summary>
		/// プログレスバーの初期化を行います。
		/// </summary>
		public void InitProgressBar()
		{
			// Resets the value before hiding so the next search starts from an empty bar.
			MainForm.updateProgressBar.Value = 0;
			MainForm.updateProgressBar.Visible = false;
		}

		/// <summary>
		/// プログレスバーのスタイルを設定します。 <br/>
		/// Blocks 既定のスタイル。
		/// 進行の度合いが計算されて単一のブロックずつ増加します。<br/>
		/// Continuous 進行中のブロックは滑らかに途切れることなく流れるように表示されます。<br/>
		/// Marquee プログレス バーはマーキー モードで動作し、
		/// 要求されている操作が進行していることをユーザーに示します。<br/>
		/// </summary>
		/// <param name="style">1:Blocks, 2:Continuous. 3:Marquee.</param>
		public void ControlBarStyleProgressBar(int style)
		{
			// The int is compared with PROGRESS_BAR_MODE values; any other value leaves the
			// current style unchanged.
			switch (style)
			{
				case (int)CSub.PROGRESS_BAR_MODE.BLOCK:
					MainForm.updateProgressBar.Style = ProgressBarStyle.Blocks;
					break;
				case (int)CSub.PROGRESS_BAR_MODE.CONTINUES:
					MainForm.updateProgressBar.Style = ProgressBarStyle.Continuous;
					break;
				case (int)CSub.PROGRESS_BAR_MODE.MARQUEE:
					MainForm.updateProgressBar.Style = ProgressBarStyle.Marquee;
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// プログレスバーの表示／非表示を制御します。
		/// </summary>
		/// <param name="visible">true=表示</param>
		public void ControlVisibleProgressBar(bool visible)
		{
			MainForm.updateProgressBar.Visible = visible;
		}

		/// <summary>
		/// プログレスバーに値を設定します。
		/// </summary>
		/// <param name="value">プログレスバーの値 （省略不可）</param>
		public void SetProgressBarValue(int value)
		{
			MainForm.updateProgressBar.Value = value;
		}

		/// <summary>
		/// プログレスバーに値を加算します。
		/// </summary>
		/// <param name="value">加算する値 （省略不可）</param>
		public void AddProgressBarValue(int value)
		{
			// ProgressBar throws ArgumentOutOfRangeException if the sum leaves the range
			// Minimum..Maximum, so callers must keep the total within Maximum.
			MainForm.updateProgressBar.Value += value;
		}

		/// <summary>
		/// プログレスバー現在値を取得します。
		/// </summary>
		public int getProgressBarValue()
		{
			return MainForm.updateProgressBar.Value;
		}

		/// <summary>
		/// プログレスバーの最大値を設定します。
		/// </summary>
		/// <param name="value">最大値 （省略不可）</param>
		public void SetProgressBarMaximum(int value)
		{
			MainForm.updateProgressBar.Maximum = value;
		}

		/// <summary>
		/// プログレスバーに最大値を加算します。
		/// </summary>
		/// <param name="value">加算する最大値 （省略不可）</param>
		public void AddProgressBarMaximum(int value)
		{
			// Raising Maximum does not move Value, so the filled fraction shrinks; for example, 50
			// of 100 becomes 50 of 150.
			MainForm.updateProgressBar.Maximum += value;
		}

		/// <summary>
		/// プログレスバー最大値を取得します。
		/// </summary>
		public int getProgressBarMaximum()
		{
			return MainForm.updateProgressBar.Maximum;
		}

		/// <summary>
		/// ステータスに文字列を表示します。
		/// </summary>
		/// <param name="message">表示する文字列 （省略不可）</param>
		public void PutProgressBarMsg(String message)
		{
			MainForm.messageLabel2.Text = message;
		}

		/// <summary>
		/// プログレスバーを開始します。
		/// </summary>
		/// <param name="style">1:Blocks(既定) ,2:Continuous,3:Marquee, (省略不可)</param>
		/// <param name="message">メッセージを設定する場合は指定します。 （省略可、可変長引数）</param>
		public void StartProgressBar(int style, params String[] message)
		{
			ControlBarStyleProgressBar(style);
			SetProgressBarValue(0);

			// With no message given, the status label keeps its previous text rather than being
			// cleared.
			if (message.Length != 0) {
				StringBuilder sb = new StringBuilder();
				for (int i = 0; i < message.Length; i++)
				{
					// AppendLine puts each message on its own line, so two arguments show as two
					// lines with a trailing newline.
					sb.AppendLine(message[i]);
				}
				PutProgressBarMsg(sb.ToString());
			}
		}

		/// <summary>
		/// Medium以上のレイアウトで処理ステップを表示する
		/// </summary>
		/// <param name="currentStep">現在の処理ステップ</param>
		/// <param name="totalStep">総処理ステップ</param>
		/// <param name="incStep">ステップ数を増やすときに指定</param>
		public void IncProgressStep(ref UInt16 currentStep, UInt16 totalStep, params UInt16[] incStep)
		{
			// Only the first extra argument is used; with none given the step advances by one.
			if (incStep.Length != 0)
			{
				currentStep += incStep[0];
			}
			else
			{
				currentStep += 1;
			}
			MainForm.messageLabel3.TextAlign = System.Drawing.ContentAlignment.TopLeft;
			// The label is written before the wrap check, so a step past the total is shown once;
			// for example, "4/3" appears before the counter resets to 0.
			MainForm.messageLabel3.Text = Properties.Resources.UPDATE_MSG_PHASE + currentStep.ToString() + "/" + totalStep.ToString();
			// currentStep is a UInt16, so an increment past 65535 wraps to a small value before
			// this check.
			if (currentStep > totalStep)
			{
				currentStep = 0;
			}
		}

		/// <summary>
		/// プログレスバーを1ステップ進める
		/// </summary>
		public void PerformStep()
		{
			MainForm.updateProgressBar.PerformStep();
		}
	}
}
