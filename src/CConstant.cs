/*
 * Gives the USB update code short names, grouped by area, for values that are nearly all taken
 * from Constant, so the two must stay in step. A few values are literal here: 64 erase pages, 8
 * EEPROM bytes per command, sector erase sizes of 8 and 32, and three model-name strings. The
 * nested static classes only group names and hold no state. Because these are compile-time
 * constants, each value is built into every place that uses it.
 */
using System;

namespace Sony.PelraVia.DWX.Updater
{
    /// <summary>
    /// USB アップデート処理で使用する定数定義。
    /// </summary>
    internal static class CConstant
    {
        /// <summary>
        /// YES and NO are the text and binary file-format codes, and NO also stands for a USB
        /// connection, so those two meanings share one value.
        /// </summary>
        public const int YES = Constant.cFILE_FORMAT_TXT;                // テキスト形式
        public const int NO = Constant.cFILE_FORMAT_BIN;                 // バイナリ形式 / USB接続
        public const int ERASE_SIZE = 64;                                // 消去ページ数
        public const int ERASE_READ_SIZE = Constant.cMAIN_CPU_PAGE_SIZE_USB;   // 消去確認の読み出しサイズ
        public const int EXTENT_MEMBERINFO = Constant.cCFG_PAGE_SIZE;    // FPGA/RM ページサイズ
        /// <summary>
        /// Eight bytes per main EEPROM command, so backing up N bytes takes N / 8 commands; for
        /// example, 64 bytes take 8 commands.
        /// </summary>
        public const int EEPROM_BACKUP_SIZE = 8;                         // メインEEPROM 1コマンドのバイト数

        public static class CFlash
        {
            public const int FLS_SPANSION_EPCQ16A = Constant.cFLASH_ALTERA_EPCQ;
            public const int FLS_EPCQ16A_READ_NVR_DEFAULT = Constant.cNVR_EPCQ_X1;
        }

        public static class CFpga
        {
            public const int BULK_ERASE = Constant.cFPGA_BULK_ERASE;
            public const int SECTOR_ERASE_8 = 8;
            public const int SECTOR_ERASE_32 = 32;
        }

        public static class CItemOption
        {
            public const int FORCE_ON = Constant.cFILE_FORCE_IS_TRUE;
            public const int FORCE_OFF = Constant.cFILE_FORCE_IS_FALSE;
        }

        public static class CPage
        {
            /// <summary>
            /// Has the same value as ChannelPlan.EEPINFO_EEPSIZE, since both copy
            /// Constant.cEEPROM_PAGE_SIZE.
            /// </summary>
            public const int PAGE_SIZE = Constant.cEEPROM_PAGE_SIZE;
        }

        public static class CProgressBar
        {
            public const int ED_MIN = 0;
            public const int STEP_FINISH = Constant.cSTYLE_BLOCKS;
            public const int STEP_DOING = Constant.cSTYLE_CONTINUOUTS;
            public const int STEP_BULK = Constant.cSTYLE_MARQUEE;
        }

        public static class CTargetChargerType
        {
            public const string DWT_B30 = "DWT-B30";
            public const string DWT_B03R = "DWT-B03R";
            public const string DWT_B01NI = "DWT-B01NI";
        }

        public static class CTargetDeviceType
        {
            public const int TX_RX = Constant.cKIND_MODEL_TX;
            public const int RX = Constant.cKIND_MODEL_RX;
            public const int DUAL_CHARGE = Constant.cKIND_MODEL_MIC;
        }

        public static class ChannelPlan
        {
            public const int EEPINFO_EEPSIZE = Constant.cEEPROM_PAGE_SIZE;
            public const int BB_CHPLAN_UNDER_MAIN = Constant.cCHANNEL_PLAN;
        }

        /// <summary>
        /// Each member's value is the matching read-version command code from Constant, so casting
        /// a member to int yields that command code.
        /// </summary>
        public enum ContentsIndex
        {
            MainCPU = Constant.cCMD_USB_READ_MAIN_VERSION,
            FPGA = Constant.cCMD_USB_READ_FPGA_VERSION,
            RmCPU = Constant.cCMD_USB_READ_RM_VERSION,
            BootCPU = Constant.cCMD_USB_READ_SELF_PROGRAM_VERSION,
        }

        public static class DataName
        {
            public const int DN_MainCPU = Constant.cTYPE_MAIN_CPU;
            public const int DN_RmCPU = Constant.cTYPE_RM_CPU;
        }

        public static class GetSerialMode
        {
            public const int Sx06 = Constant.cUSB_GET_SN_COMMAND;
        }

        public static class RfOutData
        {
            /// <summary>
            /// Both are ushort, so the Constant values they copy must be constants in 0 to 65535,
            /// or the build fails.
            /// </summary>
            public const ushort CONTROL_OUT_BAND = Constant.cTX_MAIN_EEP_BANDCODE;
            public const ushort CONTROL_OUT_BAND_TELEM_CH = Constant.cTX_MAIN_EEP_DESTINATION;
        }
    }
}
