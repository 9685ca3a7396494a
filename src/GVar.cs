/*
 * Static fields shared across the program without locking. Bytes received on the serial port are
 * copied into RxBuffer on the UI thread by mainForm, while ComStatus is also written by timer
 * ticks and by the serial error handler.
 */
using System;
using System.Drawing;

namespace Sony.PelraVia.DWX.Updater
{
    /// <summary>
    /// 各クラスで共有するグローバル変数。
    /// </summary>
    internal static class GVar
    {
        /* シリアル受信 (mainForm の DataReceived が書き込む) */
        public static byte[] RxBuffer = new byte[1024];
        /// <summary>
        /// Next free slot in RxBuffer; mainForm stops copying once it reaches 1024.
        /// </summary>
        public static int RxReceivedIndex = 0;
        public static uint ReadRequestByteCount = uint.MaxValue;
        /// <summary>
        /// Holds Constant status codes; the timeout tick switches it to timeout only while it still
        /// shows waiting.
        /// </summary>
        public static int ComStatus = 0;

        /* ログ種別 (tagSetting.ini の logType) */
        public static short LogMode = (short)CLog.LOG_TYPE_DEFINE.NORMAL;

        public static string ErrMsg = "";
        public static string sPkgSha = "";
        public static UInt16 sProgressStep = 0;

        /* Ethernet */
        public static NetworkInterfaceCard[] sNic;
        public static int sNicIndex = 0;
        public static int sGetDWRNum = 0;
        public static byte[] sUdpRcvData = new byte[1280];
        public static int sUdpRcvState = Constant.cUDP_UNI_RCV_IDLE;
        public static int sUdpRcvSize = 0;
        public static byte[] sRcvData_Ether = new byte[1280];
        public static IPInformation sIpInfo;

        /* メニューの配色 */
        public static readonly Color cGUI_COLOR_MENU_SELECTED_GRAY = Color.Gainsboro;
        public static readonly Color cGUI_COLOR_MENU_DARKGRAY = Color.DarkGray;
    }
}
