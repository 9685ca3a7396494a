/*
 * Manages five WinForms timers owned by the main form, each paired with a static tick counter and
 * chosen through E_TIMER_ID. JobTimer advances the chosen counter by one per call and wraps it
 * from 60000 to 0. GetTimerValue reads a counter, ClearTimer zeroes it, and StartTimer, StopTimer
 * and IsTimerEnable act on the form's timer objects. The counters are static, so all instances
 * share them. The two busy-wait methods pump messages with Application.DoEvents until a counter
 * passes a target. They read counts in units that match the 1000 ms and 100 ms intervals InitTimer
 * sets, which fits one count per tick of the matching timer.
 */
using System.Windows.Forms;

namespace Sony.PelraVia.DWX.Updater
{
    /// <summary>
    /// タイマ関連の定義
    /// </summary>
    public class CTimer
    {
        /// <summary>
        /// The form whose timer components this class starts, stops and queries. The counters live
        /// in static fields, not on the form.
        /// </summary>
        private mainForm MainForm;
        /// <summary>
        /// These counters are static, so every CTimer instance reads and resets the same values.
        /// </summary>
        public static int gComportWait = 0;       //待機時間格納先
        public static int gTimeout = 0;           //待機時間格納先
        public static int gTimeWait = 0;          //待機用タイマ（ソフト待機に利用）
        public static int gTimeWaitForEther = 0;  //イーサの反応待機用カウント
        public static int gTimeUdpBroadCastSend;  //UDPブロードキャストの送信間隔を判断する際に用いるタイマー

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="form">mainForm</param>
        public CTimer(mainForm form)
        {
            MainForm = form;
        }

        /// <summary>
        /// ソフト起動時のタイマー設定初期値
        /// </summary>
        /// <returns> None </returns>
        public void InitTimer()
        {
            //Com受信用待機時間0.5秒
            MainForm.TimComportWait.Interval = 500;

            //フェールセーフ用10秒
            MainForm.TimTimeout.Interval = 10000;

            //Ether受信用待機時間1秒
            MainForm.TimWaitForEthernet.Interval = 1000;

            //UDPブロードキャスト送信間隔0.1秒
            MainForm.TimUDPBroadcastSend.Interval = 100;

            //タイマ用ウエイト1000msec
            MainForm.TimWait.Interval = 1000;

            // Only the WAIT timer is enabled here; the others stay off until StartTimer. SoftWait
            // depends on this, because it returns at once when WAIT is disabled.
            MainForm.TimWait.Enabled = true;
        }

        /// <summary>
        /// タイマ処理
        /// </summary>
        /// <param name="eId">処理に使うタイマーのＩＤ</param>
        public void JobTimer(E_TIMER_ID eId)
        {
            switch (eId)
            {
                case E_TIMER_ID.COM_PORT_WAIT:
                    // Each counter runs from 0 to 60000, and the call after 60000 sets it back to
                    // 0 instead of incrementing. A wait that spans the wrap therefore sees a small
                    // value again.
                    if (CTimer.gComportWait == 60000)
                    {
                        CTimer.gComportWait = 0;
                    }
                    else
                    {
                        CTimer.gComportWait++;
                    }
                    break;

                case E_TIMER_ID.TIMEOUT:
                    if (CTimer.gTimeout == 60000)
                    {
                        CTimer.gTimeout = 0;
                    }
                    else
                    {
                        CTimer.gTimeout++;
                    }
                    break;

                case E_TIMER_ID.WAIT:
                    if (CTimer.gTimeWait == 60000)
                    {
                        CTimer.gTimeWait = 0;
                    }
                    else
                    {
                        CTimer.gTimeWait++;
                    }
                    break;

                case E_TIMER_ID.WAIT_FOR_ETHER:
                    if (CTimer.gTimeWaitForEther == 60000)
                    {
                        CTimer.gTimeWaitForEther = 0;
                    }
                    else
                    {
                        CTimer.gTimeWaitForEther++;
                    }
                    break;

                case E_TIMER_ID.UDP_BC_SEND:
                    if (CTimer.gTimeUdpBroadCastSend == 60000)
                    {
                        CTimer.gTimeUdpBroadCastSend = 0;
                    }
                    else
                    {
                        CTimer.gTimeUdpBroadCastSend++;
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// タイマ情報の取得
        /// </summary>
        /// <param name="eId">取得したいタイマのＩＤ</param>
        /// <returns>タイムアウト情報</returns>
        public int GetTimerValue(E_TIMER_ID eId)
        {
            // An unrecognised ID returns 0 rather than throwing.
            switch (eId)
            {
                case E_TIMER_ID.COM_PORT_WAIT:
                    return CTimer.gComportWait;

                case E_TIMER_ID.TIMEOUT:
                    return CTimer.gTimeout;

                case E_TIMER_ID.WAIT:
                    return CTimer.gTimeWait;

                case E_TIMER_ID.WAIT_FOR_ETHER:
                    return CTimer.gTimeWaitForEther;

                case E_TIMER_ID.UDP_BC_SEND:
                    return CTimer.gTimeUdpBroadCastSend;

                default:
                    break;
            }
            return 0;
        }

        /// <summary>
        /// タイマが有効が判断
        /// </summary>
        /// <param name="eId">対象のタイマ</param>
        /// <returns>電文受信処理の継続確認</returns>
        public bool IsTimerEnable(E_TIMER_ID eId)
        {
            // Reports the form timer's Enabled flag, not whether its counter has moved. Unknown
            // IDs give false.
            switch (eId)
            {
                case E_TIMER_ID.COM_PORT_WAIT:
                    return MainForm.TimComportWait.Enabled;

                case E_TIMER_ID.TIMEOUT:
                    return MainForm.TimTimeout.Enabled;

                case E_TIMER_ID.WAIT:
                    return MainForm.TimWait.Enabled;

                case E_TIMER_ID.WAIT_FOR_ETHER:
                    return MainForm.TimWaitForEthernet.Enabled;

                case E_TIMER_ID.UDP_BC_SEND:
                    return MainForm.TimUDPBroadcastSend.Enabled;

                default:
                    break;
            }
            return false;
        }

        /// <summary>
        /// Timerの起動
        /// </summary>
        /// <param name="eId">対象のタイマ</param>
        public void StartTimer(E_TIMER_ID eId)
        {
            switch (eId)
            {
                case E_TIMER_ID.COM_PORT_WAIT:
                    // The COM port wait is the only timer whose interval is reset, to 500 ms, on
                    // every start. The others keep whatever interval was last set, such as the one
                    // from InitTimer.
                    MainForm.TimComportWait.Interval = 500;
                    MainForm.TimComportWait.Start();
                    break;

                case E_TIMER_ID.TIMEOUT:
                    MainForm.TimTimeout.Start();
                    break;

                case E_TIMER_ID.WAIT:
                    MainForm.TimWait.Start();
                    break;

                case E_TIMER_ID.WAIT_FOR_ETHER:
                    MainForm.TimWaitForEthernet.Start();
                    break;

                case E_TIMER_ID.UDP_BC_SEND:
                    MainForm.TimUDPBroadcastSend.Start();
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// タイマーの停止
        /// </summary>
        /// <param name="eId">対象のタイマ</param>
        public void StopTimer(E_TIMER_ID eId)
        {
            // Stopping leaves the counter value in place; zeroing it is the separate ClearTimer
            // step.
            switch (eId)
            {
                case E_TIMER_ID.COM_PORT_WAIT:
                    MainForm.TimComportWait.Stop();
                    break;

                case E_TIMER_ID.TIMEOUT:
                    MainForm.TimTimeout.Stop();
                    break;

                case E_TIMER_ID.WAIT:
                    MainForm.TimWait.Stop();
                    break;

                case E_TIMER_ID.WAIT_FOR_ETHER:
                    MainForm.TimWaitForEthernet.Stop();
                    break;

                case E_TIMER_ID.UDP_BC_SEND:
                    MainForm.TimUDPBroadcastSend.Stop();
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// タイマーカウントを０クリア
        /// </summary>
        /// <param name="eId">対象のタイマ</param>
        public void ClearTimer(E_TIMER_ID eId)
        {
            switch (eId)
            {
                case E_TIMER_ID.COM_PORT_WAIT:
                    CTimer.gComportWait = 0;
                    break;

                case E_TIMER_ID.TIMEOUT:
                    CTimer.gTimeout = 0;
                    break;

                case E_TIMER_ID.WAIT:
                    CTimer.gTimeWait = 0;
                    break;

                case E_TIMER_ID.WAIT_FOR_ETHER:
                    CTimer.gTimeWaitForEther = 0;
                    break;

                case E_TIMER_ID.UDP_BC_SEND:
                    CTimer.gTimeUdpBroadCastSend = 0;
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        ///  ソフトウエアウエイトを実装
        /// </summary>
        /// <param name="waitSec">スリープさせたい秒数を指定</param>
        public void SoftWait(int waitSec)
        {
            // Zeroing first makes waitSec count from this call. The loop exits once the WAIT count
            // exceeds waitSec, so waitSec 2 returns when the count reaches 3. If WAIT is disabled,
            // the loop breaks at once without waiting.
            ClearTimer(E_TIMER_ID.WAIT);
            do
            {
                if (!IsTimerEnable(E_TIMER_ID.WAIT))
                {
                    //Timer設定されてなかった場合は処理中止
                    break;
                }
                // DoEvents lets form event handlers run while the loop spins on the UI thread.
                // Without it, nothing on that thread could advance the count.
                Application.DoEvents();
            } while (waitSec >= GetTimerValue(E_TIMER_ID.WAIT));
        }

        /// <summary>
        /// COMポートの場合はポートをオープンすると
        /// タイマーが動かなくなるためふるい形式のウエイト処理
        /// </summary>
        /// <param name="waitmSec">ミリ秒指定</param>
        public void ComPortOpenSoftWait(int waitmSec)
        {
            // Converts milliseconds to 100 ms counts by integer division, matching the UDP
            // broadcast interval from InitTimer. For example, 450 ms gives 4, and the loop runs
            // until the count reaches 5. Anything under 100 ms still waits for one count.
            int waitTicks = waitmSec / 100;
            // Borrows the UDP broadcast counter and timer: the count is zeroed on entry and the
            // timer is stopped on exit. This wait must therefore not overlap broadcast sending
            // that uses them.
            ClearTimer(E_TIMER_ID.UDP_BC_SEND);
            StartTimer(E_TIMER_ID.UDP_BC_SEND);
            do
            {
                Application.DoEvents();
            } while (waitTicks >= GetTimerValue(E_TIMER_ID.UDP_BC_SEND));

            StopTimer(E_TIMER_ID.UDP_BC_SEND);
        }
    }
}
