/*
 * Collects the compile-time numbers and strings that the rest of the program matches by value.
 * These cover protocol command and target codes for the Ethernet and USB paths, listen ports,
 * retry counts, waits and timeouts, flash and EEPROM page sizes, column indices for backup,
 * history and CSV records, GUI state and group names, and message, status and NAK codes. The class
 * has no methods; besides its constants and two enums it holds one settable static flag
 * (DebugMode) and two static readonly arrays. Many groups reuse the same small integers with
 * different meanings, so equal values from different groups are not interchangeable. Const values
 * are copied into each use at compile time, so changing one requires rebuilding the code that uses
 * it.
 */
using System;

namespace Sony.PelraVia.DWX.Updater
{
    /// <summary>
    /// 定数定義クラス
    /// </summary>
    internal static class Constant
    {
    #region 小定数

    #region 暗号化 | DESImpleEndecと連動 (key, IVec)
    /// <summary>
    /// Unlike the public constants, these key parts and the IV numbers below are internal; in an
    /// internal class both levels are limited to this assembly and any friend assemblies. Any
    /// change must be made together with DESImpleEndec, which the region header names as their
    /// counterpart.
    /// </summary>
    internal const string cKC      = "KEYPART1";  // key
    internal const string cTN      = "KEYPART2";  // key
    internal const string cJM      = "KEYPART3";  // key
    internal const string cYO      = "KEYPART4";  // key
    internal const string cJS      = "KEYPART5";  // key
    internal const string cTS      = "KEYPART6";  // key
    internal const string cRU      = "KEYPART7";  // key
    internal const string cKI      = "KEYPART8";  // key
    internal const string cTA      = "KEYPART9";  // key
    internal const string cYI      = "KEYPARTA";  // key
    /// <summary>
    /// These are kept as six separate named ints in this order, and code that builds the IV from
    /// them depends on each name keeping its value.
    /// </summary>
    internal const int    cRS      = 2;   // Iv
    internal const int    cYN      = 3;   // Iv
    internal const int    cMI      = 8;   // Iv
    internal const int    cKA      = 71;  // Iv
    internal const int    cSF      = 5;   // Iv
    internal const int    cHT      = 85;  // Iv
    #endregion

    /// <summary>
    /// Members take the implicit values 0, 1 and 2 in declaration order. Inserting a member above
    /// WRITE_ERROR shifts the numbers of the members after it, which matters wherever the enum is
    /// stored or compared as a number.
    /// </summary>
    public enum LOG_TYPE
    {
        MAKE_NEW_FILE,
        WRITE_STRING,
        WRITE_ERROR,
    }

    // 受信状態 (GVar.ComStatus)
    public enum COM_STATUS
    {
        /// <summary>
        /// Each member borrows its value from the cSTATUS_* constants further down (COM_WAIT 1,
        /// COM_ACK 3, COM_NAK 4, COM_TIMEOUT 5), so a matching cSTATUS_ value cast to COM_STATUS
        /// lands on the member with the same name. Statuses with no member, such as cSTATUS_SEND
        /// (0) or cSTATUS_RCV_FAIL (6), still cast without error but match no named member.
        /// </summary>
        COM_WAIT = cSTATUS_WAIT,
        COM_ACK = cSTATUS_ACK,
        COM_NAK = cSTATUS_NAK,
        COM_TIMEOUT = cSTATUS_TIMEOUT,
    }

    // ---------------------------------------
    // Key定義-Buttonの決定
    // ---------------------------------------
    public const string cBUTTON_TAG_OK = "OK";
    /// <summary>
    /// Button tags are compared as ordinary strings, which are case-sensitive, so "Cancel" would
    /// not equal cBUTTON_TAG_CANCEL.
    /// </summary>
    public const string cBUTTON_TAG_CANCEL = "CANCEL";
    public const string cBUTTON_TAG_RETRY = "RETRY";
    public const string cBUTTON_TAG_SKIP = "SKIP";
    public const string cBUTTON_TAG_ABORT = "ABORT";

    // 表示方法 
    public const short cMESSAGE_STYLE_OK = 0;
    /// <summary>
    /// Styles 0 to 3 are contiguous, and cMESSAGE_STYLE_VERSION_INFO continues the same numbering
    /// at 4, so a new style needs 5 or above to avoid colliding with an existing one.
    /// </summary>
    public const short cMESSAGE_STYLE_OK_CANCEL = 1;
    public const short cMESSAGE_STYLE_YES_NO = 2;
    public const short cMESSAGE_STYLE_ERROR = 3;

    public const short cMESSAGE_STYLE_VERSION_INFO = 4;
    public const int cTARGET_LIST_VIEW_LENGTH = 6;

    
    // ---------------------------------------
    // MessageBoxの最大表示行数（5行）+（En用）1行
    // ---------------------------------------
    public const int cMESSAGE_LINE_MAX = 6;

    // ---------------------------------------
    // Connection
    // ---------------------------------------
    public const int cCOM_PORT_OPEN_WAIT = 100; // 0.1s

    //ターゲットディレクトリ名
    public const string cTAG_MAIN_CPU = "CPU";
    /// <summary>
    /// cTAG_FPGA, cTAG_FPGA_1 and cTAG_FPGA_2 differ only by a suffix, so a prefix test for "FPGA"
    /// matches all three directory names.
    /// </summary>
    public const string cTAG_FPGA = "FPGA";
    public const string cTAG_FPGA_1 = "FPGA1";
    public const string cTAG_FPGA_2 = "FPGA2";
    public const string cTAG_RM_CPU = "RM";

    // GUIステートごとのグループ名
    public const string cGUI_GR_SEARCH = "SearchGroup";
    /// <summary>
    /// Group names are plain strings, so a copy spelled differently elsewhere still compiles but
    /// never compares equal to these.
    /// </summary>
    public const string cGUI_GR_SEARCH_MANUAL = "SearchGroup_Manual";
    public const string cGUI_GR_VER_CHECK = "VerCheckGroup";
    public const string cGUI_GR_FILE_CHOOSE = "FileChooseGroup";
    public const string cGUI_GR_FILE_CONFIG = "ConfigGroupe";
    public const string cGUI_GR_UPDATE = "UpdateGroup";
    public const string cGUI_GR_DEVICELIST = "DeviceListGroup";

    // 履歴関連
    public const string cFILE_PATH_HISTORY = "History";

    // ディレクトリパス
    public const string cDIR_PATH_HISTORY = ".History";
    /// <summary>
    /// cDIR_PATH_HISTORY above differs from cFILE_PATH_HISTORY only by its leading dot, so the two
    /// must not be swapped when paths are built.
    /// </summary>
    public const string cDIR_PATH_LOG = "Log";
    public const string cDIR_PATH_BACKUP = ".bk";

    // バックアップファイルの項目数
    public const ushort cBACKUP_INDEX_LENGTH = 5;
    /// <summary>
    /// Field positions 0 to 4 give exactly cBACKUP_INDEX_LENGTH (5) fields per backup record, with
    /// the state field last.
    /// </summary>
    public const ushort cBACKUP_INDEX_DEVICE_NAME = 0;
    public const ushort cBACKUP_INDEX_COMPORT = 1;
    /// <summary>
    /// This shares index 1 with cBACKUP_INDEX_COMPORT, so the second field of a record is read
    /// under either name. These indices do not record which meaning applies.
    /// </summary>
    public const ushort cBACKUP_INDEX_IPADDRESS = 1;
    public const ushort cBACKUP_INDEX_VERSION = 2;
    public const ushort cBACKUP_INDEX_SERIAL = 3;
    public const ushort cBACKUP_INDEX_STATE = 4;
   

    // 履歴ファイルの項目数
    public const ushort cHISTORY_INDEX_DATE = 0;
    /// <summary>
    /// History fields run 0 to 3. Unlike the backup layout, the serial (1) comes before the device
    /// name (2).
    /// </summary>
    public const ushort cHISTORY_INDEX_SERIAL = 1;
    public const ushort cHISTORY_INDEX_DEVICE_NAME = 2;
    public const ushort cHISTORY_INDEX_IPADDRESS = 3;
        
    public const int cHISTORY_LENGTH_MAX = 50;

    // GUI State Machine
    public const ushort cGUI_STATE_FILE_CHOOSE = 0;
    /// <summary>
    /// The GUI states are consecutive numbers 0 to 5 starting with file choice, so a state value
    /// can index a six-entry table kept in this order.
    /// </summary>
    public const ushort cGUI_STATE_SEARCH = 1;
    public const ushort cGUI_STATE_UPDATE = 2;
    public const ushort cGUI_STATE_COMPLETE = 3;
    public const ushort cGUI_STATE_FAIL = 4;
    public const ushort cGUI_STATE_CATCHUP = 5;

    //ファイルフォーマット
    public const short cFILE_FORMAT_BIN = 0;
    public const short cFILE_FORMAT_TXT = 1;

    // TCP/UDP ports to listen on.
    public const int cGUI_TCP_PORT_RX = 51000;
    /// <summary>
    /// Each TCP/UDP pair puts the UDP port ten above the TCP port: 51000 pairs with 51010 here.
    /// </summary>
    public const int cGUI_UDP_PORT_RX = 51010;

    // TCP/UDP ports to listen on.
    public const int cGUI_TCP_PORT_BC = 51003;
    /// <summary>
    /// The BC pair keeps the same +10 rule (51003 and 51013). Ports 51002 and 51012 are not
    /// assigned in this class.
    /// </summary>
    public const int cGUI_UDP_PORT_BC = 51013;

    // TCP/UDP ports to listen on.
    public const int cGUI_TCP_PORT_RMU = 51001;
    /// <summary>
    /// The RMU pair, 51001 and 51011, sits between the RX and BC pairs.
    /// </summary>
    public const int cGUI_UDP_PORT_RMU = 51011;
    
    /// <summary>
    /// True means manual entry, so a bool compared with cETHER_MANUAL_IP is false when automatic
    /// detection is selected.
    /// </summary>
    public const bool cETHER_MANUAL_IP = true;    // 手動IPアドレス入力
    public const bool cETHER_AUTO_IP = false;     // IPアドレス自動検出

    // チャンネルプラン
    public const int cCHPLAN_DATECODE_START = 2;
    /// <summary>
    /// The date code spans 9 characters from position 2, ending at position 10. The destination
    /// name is also 9 long.
    /// </summary>
    public const int cCHPLAN_DATECODE_LENGTH = 9;
    public const int cCHPLAN_DESTNAME_LENGTH = 9;
    public const int cCHPLAN_USB_BAND_BLOCK_CODE = 4;

    /// <summary>
    /// On the USB layout the 9-character date code starts at 6 and ends at 14, just before
    /// cCHPLAN_USB_DESTNAME_START (15). Moving one start without the other would make the fields
    /// overlap or leave a gap.
    /// </summary>
    public const int cCHPLAN_USB_DATECODE_START = 6;
    public const int cCHPLAN_USB_DESTNAME_START = 15;
    
    public const short cFILEFLAG_FW = 0;
    /// <summary>
    /// Firmware is 0 and channel plan is 1; cFILE_FORMAT_BIN and cFILE_FORMAT_TXT use the same 0
    /// and 1 with an unrelated meaning.
    /// </summary>
    public const short cFILEFLAG_CH = 1;

    public const short cFILE_INDEX_INITIAL_VAL = 255;   // インデックス判別用のGUI初期値
   
    #endregion  // 小定数
    
    #region メッセージ
    /*****************************************************
     * メッセージ
     *****************************************************/
    // ---------------------------------------
    // 終了コード
    // ---------------------------------------
    /* 復帰可能エラー */
    public const byte cMSG_UNABLECONNECT = 0x00;
    /// <summary>
    /// Result codes are grouped by their upper hex digit: 0x0_ general results, 0x1_ package file,
    /// 0x2_ device and address, 0x3_ update, and 0x4_ communication.
    /// </summary>
    public const byte cMSG_COMPLETE = 0x01;
    public const byte cMSG_GUI_DETAIL_VERSION = 0x02;
    public const byte cMSG_VERSION = 0x03;
    public const byte cMSG_ABLECONNECT = 0x04;
    public const byte cMSG_REWRITE_START = 0x05;
    public const byte cMSG_REWRITE_COMPLETE = 0x06;

    /* 復帰不可能エラー */
    public const byte cMSG_ERR_INVALID_PKG = 0x10;
    public const byte cMSG_ERR_FILE_NOT_FOUND = 0x11;
    public const byte cMSG_ERR_OLD_PACKAGE_FILE = 0x13;
    public const byte cMSG_ERR_UNSUPPORTED_PACKAGE_FILE = 0x14;
    public const byte cMSG_ERR_UNAVAILABLE_BOOTVERSION = 0x15;
    public const byte cMSG_ERR_RELATIVE_FILEPATH = 0x16;

    public const byte cMSG_ERR_DEVICE_NOT_FOUND = 0x20;
    public const byte cMSG_ERR_ILLEGAL_IPADDRESS = 0x21;
    public const byte cMSG_ERR_ILLEGAL_COMPORT = 0x22;
    public const byte cMSG_ERR_ILLEGAL_DEVICE = 0x23;
    public const byte cMSG_ERR_OUTSIDE_LOCAL_AREA = 0x24;
    public const byte cMSG_ERR_PROHIBITED_IP_ADDRESS = 0x25;

    public const byte cMSG_ERR_TERMINATED_UPDATE = 0x30;
    public const byte cMSG_ERR_VERIFY_ERROR = 0x31;

    public const byte cMSG_ERR_COMMUNICATION_ERROR = 0x40;

    /// <summary>
    /// 0x80 lies above every error group (0x10 to 0x40), so a test such as code &gt;= 0x10 on its
    /// own does not single out errors.
    /// </summary>
    public const byte cMSG_UPDATE_COMPLETE = 0x80;
    /// <summary>
    /// 0xff is the largest byte value, so it stays clear of the grouped codes as long as new groups
    /// stay below 0xf0.
    /// </summary>
    public const byte cMSG_ERR_NO_ERROR = 0xff;
    #endregion //メッセージ

    #region 定数定義
    /*****************************************************
    * 定数定義
    *****************************************************/
    public const byte cMAIN_CPU = 0;          // MainCPU
    /// <summary>
    /// Selectors 0 to 9 put CPUs, FPGAs, channel plans and boot/application transitions into one
    /// byte space. Their numbering differs from the cTYPE_* set further down, where the RM CPU is 3
    /// and FPGA_1 is 1.
    /// </summary>
    public const byte cRM_CPU = 1;            // RM-CPU
    public const byte cFPGA = 2;              // FPGA
    public const byte cFPGA_1 = 3;            // FPGA_1
    public const byte cFPGA_2 = 4;            // FPGA_2
    public const byte cCHANNEL_PLAN = 5;      // 周波数プラン
    public const byte cCHANNEL_PLAN_RX1 = 6;  // 周波数プラン RX1
    public const byte cCHANNEL_PLAN_RX2 = 7;  // 周波数プラン RX2
    public const byte cENTER_BOOT_LOADER = 8; // BOOT_LOADERへの遷移
    public const byte cENTER_APPLY = 9;       // APLへの遷移
    
    /*--共通---------------------------------------------------------------*/
    public const short cMAX_PORT_OPEN = 10;    // ポートオープンリトライ数
    public const short cMAX_SEND_RETRY = 10;   // 送信リトライ数
    /// <summary>
    /// A substring test for this two-letter marker also matches longer names that contain it, such
    /// as "URX".
    /// </summary>
    public const string cTARGET_KIND_RX = "RX";// ターゲット機種がRXかどうかを判定するための文字


    /*--Update--------------------------------------------------------------*/
    public const long cAPL_START_ADDRESS = 0x20000;  // アプリケーションプログラム格納開始アドレス
    /// <summary>
    /// Counting both ends, the application area spans 0xE0000 bytes (917,504). That is 896 pages of
    /// cMAIN_CPU_PAGE_SIZE_ETHER (0x400) or 3,584 pages of cMAIN_CPU_PAGE_SIZE_USB (0x100).
    /// </summary>
    public const long cAPL_END_ADDRESS = 0xFFFFF;    // アプリケーションプログラム格納終了アドレス

    //EEPROM
    public const int cEEP_CH_PLAN_SHIMUKE = 32;                                //周波数プラン
    /// <summary>
    /// With cEEPROM_PAGE_SIZE at 32 bytes, 8 main pages hold 256 bytes and 32 TX pages hold 1,024
    /// bytes.
    /// </summary>
    public const int cMAX_MAIN_EEPROM_PAGE = 8;                                //EepromのPage数(max):MAIN
    public const int cMAX_TX_EEPROM_PAGE = 32;                                 //EepromのPageMAX数

    //3桁記号対応 ｰS
    public const ushort cEEP_S0XD_SERIALNUM_BEGIN = 512;                       //ｼﾘｱﾙﾅﾝﾊﾞｰ開始ｱﾄﾞﾚｽ
    /// <summary>
    /// With 32-byte pages, addresses 512 to 514 fall at the start of page 16 (512 / 32 = 16),
    /// offsets 0 to 2.
    /// </summary>
    public const ushort cEEP_S0XD_SERIALNUM_END   = 514;                       //ｼﾘｱﾙﾅﾝﾊﾞｰ終了ｱﾄﾞﾚｽ

    /// <summary>
    /// 544 is 17 × 32, so this address is the first byte of page 17. The main-controller addresses
    /// 16 and 24 below both fall inside page 0.
    /// </summary>
    public const ushort cTX_EEP_BANDCODE          = 544;                       //ﾊﾞﾝﾄﾞｺｰﾄﾞｱﾄﾞﾚｽ(ﾒﾝｲｺﾝﾄﾛｰﾗEEPからは別途取得してます)
    public const ushort cTX_EEP_DESTINATION       = 0;
    public const ushort cTX_MAIN_EEP_BANDCODE     = 24;
    public const ushort cTX_MAIN_EEP_DESTINATION  = 16;
    //3桁記号対応 ｰE

    /*--Update--------------------------------------------------------------*/
    // Ethernet/TCP Update Command CPU種別取得
    public const byte cCMD_ETHER_TCP_READ_SYSTEM_VERSION = 0x02;  // システムバージョン
    /// <summary>
    /// These TCP read codes are not in numeric order: model code is 0x01, system version 0x02 and
    /// destination 0x07.
    /// </summary>
    public const byte cCMD_ETHER_TCP_READ_MODEL_CODE = 0x01;      // モデルコード取得
    public const byte cCMD_ETHER_TCP_READ_DEST_CODE = 0x07;       // 仕向け地取得

    // UDP Detect
    public const byte cCMD_ETHER_UDP_DETECT_DEVICE = 0x0a;
    /// <summary>
    /// Detect (0x0a) and connection request (0x0b) are consecutive UDP codes.
    /// </summary>
    public const byte cCMD_ETHER_UDP_CONNECTION_REQ = 0x0b;

    // MainCPUバージョン取得コマンド
    public const byte cPACKET_MAIN_CPU_VERSION = 0x73;
   
    // RM_CPUバージョン取得コマンド
    public const byte cPACKET_REMOTE_CPU_VERSION = 0x74;
    
    // FPGAバージョン取得コマンド
    public const byte cPACKET_FPGA_VERSION = 0x75;
   
    // 現品ラベル情報
    public const byte cPACKET_SERIAL_NUMBER = 0x92;
    /// <summary>
    /// 0xff is also the value of cMSG_ERR_NO_ERROR and cCONFIG_DEFAULT_VALUE; only the constant
    /// name tells which role a byte plays.
    /// </summary>
    public const byte cDATA_DUMMY = 0xff;
    // ==========================================================


    //GUI表示で使うために定義を追加
    public const int MAX_VER_STRING_LENGTH = 13;
    /// <summary>
    /// MAX_VER_STRING_LENGTH and MAX_SYSVER_STRING_LENGTH hold the same values (13 and 8) as
    /// cMAX_VER_STRING_LENGTH and cMAX_SYSVER_STRING_LENGTH further down. They are separate
    /// constants, so changing one pair leaves the other unchanged.
    /// </summary>
    public const int MAX_SYSVER_STRING_LENGTH = 8;

    // Update_Command Kind
    public const byte cCMD_ETHER_PACKET_KIND = 0x01;
    // Update_Command Fact
    public const byte cCMD_ETHER_PACKET_FACT = 0x03;

    // CH指定
    public const byte cPACKET_ETHER_CH0 = 0x00;
    public const byte cPACKET_ETHER_CH1 = 0x01;

    // ターゲット指定
    public const byte cTARGET_FPGA_CFG = 0x01;    // FPGA
    /// <summary>
    /// The Ethernet target codes are 1, 2, 3 and 5. On USB, 0x03 is the main CPU and 0x05 is
    /// self-programming, so the same byte selects different targets on the two transports.
    /// </summary>
    public const byte cTARGET_RM_FLASH = 0x02;    // STD_CPU
    public const byte cTARGET_TEST = 0x03;
    public const byte cTARGET_MAIN_CPU = 0x05;    // Main_CPU

    // 機種取得:ターゲットCPU読出し/書込、型式を示すId
    public const byte cPACKET_READ = 0x00;
    public const byte cPACKET_WRITE = 0x01;

    #region FPGAコマンド
    // コマンド種別
    public const byte cCMD_ETHER_CFG_FLASH_TYPE_READ = 0x00;
    /// <summary>
    /// The Ethernet and USB FPGA flash command codes 0x00 to 0x04 match one for one. The USB set
    /// adds the NVR read and program commands at 0x05 and 0x06.
    /// </summary>
    public const byte cCMD_ETHER_CFG_FLASH_SECTOR_ERASE = 0x01;
    public const byte cCMD_ETHER_CFG_FLASH_BULK_ERASE = 0x02;
    public const byte cCMD_ETHER_CFG_FLASH_PAGE_PROGRAM = 0x03;
    public const byte cCMD_ETHER_CFG_FLASH_PAGE_READ = 0x04;
    #endregion

    #region RM_CPUコマンド
    // コマンド種別
    public const byte cCMD_ETHER_RM_CPU_TYPE_READ = 0x00;      // 型取得
    /// <summary>
    /// Ethernet RM-CPU erase, program and read codes are each one below their USB counterparts:
    /// 0x01, 0x02 and 0x03 here against 0x02, 0x03 and 0x04 on USB. The type read is 0x00 on both.
    /// </summary>
    public const byte cCMD_ETHER_RM_FLASH_BULK_ERASE = 0x01;   // 一括消去
    public const byte cCMD_ETHER_RM_FLASH_PAGE_PROGRAM = 0x02;
    public const byte cCMD_ETHER_RM_FLASH_PAGE_READ = 0x03;    // バージョン取得
    #endregion

    #region TestCoammndコマンド
    /// <summary>
    /// Test codes skip 0x01. EEPROM access comes in read/write pairs, 0x03/0x04 for the CPU and
    /// 0x05/0x06 for RX, while 0x81 stands apart in the high range.
    /// </summary>
    public const byte cCMD_TEST_READ_MAIN_CPU_VERSION = 0x00;
    public const byte cCMD_TEST_READ_RM_CPU_VERSION = 0x02;
    public const byte cCMD_TEST_READ_CPU_EEPROM_PAGE = 0x03;
    public const byte cCMD_TEST_WRITE_CPU_EEPROM_PAGE = 0x04;
    public const byte cCMD_TEST_READ_RX_EEPROM_PAGE = 0x05;
    public const byte cCMD_TEST_WRITE_RX_EEPROM_PAGE = 0x06;
    public const byte cCMD_TEST_SET_USB_UPDATE = 0x81;
    #endregion

    #region Main_CPUコマンド
    /// <summary>
    /// The main-CPU command codes run 0x00 to 0x08 with no gaps.
    /// </summary>
    public const byte cCMD_MAIN_CPU_FLASH_SECTOR_ERASE = 0x00;
    public const byte cCMD_MAIN_CPU_FLASH_PAGE_WRITE = 0x01;
    public const byte cCMD_MAIN_CPU_FLASH_PAGE_READ = 0x02;
    public const byte cCMD_MAIN_CPU_FLASH_WORD_WRITE = 0x03;
    public const byte cCMD_MAIN_CPU_FLASH_WORD_READ = 0x04;
    public const byte cCMD_MAIN_CPU_REBOOT_REQUEST = 0x05;
    public const byte cCMD_MAIN_CPU_ENTER_SELF_PROGRAM = 0x06;
    public const byte cCMD_MAIN_CPU_BOOT_VERSION_INFO = 0x07;
    public const byte cCMD_MAIN_CPU_CFG_FLASH_SELECT = 0x08;
    #endregion

    /*--Verify--------------------------------------------------------------*/
    // Ethernet/UDP Update Command CPU種別取得
    // TargetMainCPU Versionチェック
    public const byte cCMD_ETHER_READ_MAIN_VERSION = 0x73;

    // TargetFPGAプログラムバージョン読出し要求
    public const byte cCMD_ETHER_READ_FPGA_VERSION = 0x74;

    // RM-CPUバージョン取得
    public const byte cCMD_ETHER_READ_RM_VERSION = 0x75;


    //USB
    #region 送受信コマンド(Update)
    public const byte cCMD_USB_STX = 0x02;
    /// <summary>
    /// cCMD_USB_STX and cCMD_USB_TARGET_RM are both 0x02, so the same byte value serves two roles
    /// in the USB set.
    /// </summary>
    public const byte cCMD_USB_TARGET_FPGA_CFG = 0x01;              // FPGAライト
    public const byte cCMD_USB_TARGET_RM = 0x02;                    // 制御CPUライト
    public const byte cCMD_USB_TARGET_MAIN_CPU = 0x03;              // メインCPUライト
    public const byte cCMD_USB_TARGET_SELF_PROGRAMING = 0x05;       // 自己書き換え
    /// <summary>
    /// Main EEPROM (0x07/0x08) and TX EEPROM (0x09/0x0A) codes come as read-then-write pairs. The
    /// NAK table below lists Data Error for 0x07 and 0x08 when the model-info check fails.
    /// </summary>
    public const byte cCMD_READ_MAIN_EEPROM_PAGE = 0x07;            // メイン制御CPU EEPROMページ読み出し
    public const byte cCMD_WRITE_MAIN_EEPROM_PAGE = 0x08;           // メイン制御CPU EEPROMページ書き込み
    public const byte cCMD_TX_READ_EEPROM_PAGE = 0x09;              // バンドコード変換用 EEPROM Read
    public const byte cCMD_TX_WRITE_EEPROM_PAGE = 0x0A;             // バンドコード変換用 EEPROM Write
    public const byte cCMD_RX1_READ_EEPROM_PAGE = 0x1D;             // 無線CPU EEPROMページ読み出し（RX1/4/5）
    public const byte cCMD_RX1_WRITE_EEPROM_PAGE = 0x1E;            // 無線CPU EEPROMページ書き込み（RX1/4/5）
    public const byte cCMD_RX2_READ_EEPROM_PAGE = 0x1F;             // 無線CPU EEPROMページ読み出し（RX2）
    public const byte cCMD_RX2_WRITE_EEPROM_PAGE = 0x20;            // 無線CPU EEPROMページ書き込み（RX2）
    #endregion
    #region USB-CMD
    /// <summary>
    /// Codes 0x00 to 0x02 read main, FPGA and RM versions in that order, while the variant reads
    /// sit far apart at 0x3A and 0x38.
    /// </summary>
    public const byte cCMD_USB_READ_MAIN_VERSION = 0x00;
    public const byte cCMD_USB_READ_FPGA_VERSION = 0x01;
    public const byte cCMD_USB_READ_RM_VERSION = 0x02;
    public const byte cCMD_USB_READ_SELF_PROGRAM_VERSION = 0x0D;
    public const byte cCMD_USB_READ_MAIN_VERSION_S0XD = 0x3A;
    public const byte cCMD_USB_READ_MAIN_DATE_CODE_TX = 0x38;       // Szx7～TX用にDateCode読み出し対応
    #endregion

    #region FPGAコマンド
    //コマンド種別
    public const byte cCMD_USB_CFG_FLASH_TYPE_READ = 0x00;
    public const byte cCMD_USB_CFG_FLASH_SECTOR_ERASE = 0x01;
    public const byte cCMD_USB_CFG_FLASH_BULK_ERASE = 0x02;
    public const byte cCMD_USB_CFG_FLASH_PAGE_PROGRAM = 0x03;
    public const byte cCMD_USB_CFG_FLASH_PAGE_READ = 0x04;
    public const byte cCMD_USB_CFG_FLASH_EPCQ_NVR_READ = 0x05;
    public const byte cCMD_USB_CFG_FLASH_EPCQ_NVR_PROGRAM = 0x06;
    #endregion

    #region RM-CPUコマンド
    //コマンド種別    
    public const byte cCMD_USB_RM_CPU_TYPE_READ = 0x00;       // 型番取得
    /// <summary>
    /// Type read is 0x00 and bulk erase 0x02, skipping 0x01. The AES page program and FW type query
    /// follow at 0x0a and 0x0b.
    /// </summary>
    public const byte cCMD_USB_RM_FLASH_BULK_ERASE = 0x02;    // 一括消去
    public const byte cCMD_USB_RM_FLASH_PAGE_PROGRAM = 0x03;
    public const byte cCMD_USB_RM_FLASH_PAGE_READ = 0x04;     // バージョン取得
    //コマンド種別    
    public const byte cCMD_USB_RM_FLASH_PAGE_PROGRAM_AES = 0x0a;// ページ書込み(AES)
    public const byte cCMD_USB_RM_FLASH_FW_TYPE          = 0x0b;// FW Type取得
    #endregion

    #region 自己書き換え用コマンド
    //コマンド種別    
    public const byte cCMD_USB_SELF_CPU_TYPE_READ = 0x00;         // 型番取得
    /// <summary>
    /// The self-programming set shares 0x00, 0x03 and 0x04 with the RM set for type read, page
    /// write and page read. Here, however, 0x01 erases a single page instead of the RM set's bulk
    /// erase.
    /// </summary>
    public const byte cCMD_USB_SELF_PAGE_ERASE = 0x01;            // ページ消去
    public const byte cCMD_USB_SELF_PAGE_WRITE = 0x03;            // ページ書込み
    public const byte cCMD_USB_SELF_PAGE_READ = 0x04;            // ページ読み出し
    public const byte cCMD_USB_SELF_REBOOT_REQUEST = 0x0B;        // 再起動要求
    public const byte cCMD_USB_SELF_ENTER_SELF_PROGRAM = 0x0C;    // 自己書き換え状態に遷移
    //コマンド種別    
    public const byte cCMD_USB_SELF_PAGE_WRITE_AES     = 0x0E;    // ページ書込み
    /// <summary>
    /// These mirror the RM set's AES write and FW type codes but sit at 0x0E and 0x0F, after the
    /// reboot and enter codes at 0x0B and 0x0C.
    /// </summary>
    public const byte cCMD_USB_SELF_PAGE_FW_TYPE       = 0x0F;    // FW Type取得
    #endregion
    #endregion

    #region 定数
    // コンフィグフラッシュのバージョンを記述するStringのサイズ
    public const int cMAX_VER_STRING_LENGTH = 13;
    public const int cMAX_SYSVER_STRING_LENGTH = 8;

    //フラッシュの数
    public const byte cCFG_FLASH_A = 1;                 // CFG_FLASH_A     1
    public const byte cCFG_FLASH_B = 2;                 // CFG_FLASH_HELF  2
    public const byte cCFG_FLASH_ONLY_ONE = 0xff;       // CFG_FLASH_ONLY_ONE  255

    /// <summary>
    /// Sectors 32 to 255 and the release-build range 0 to 31 below are adjacent and together cover
    /// every byte value: 224 sectors in the upper range and 32 in the lower one.
    /// </summary>
    public const byte cSTART_SECTOR_AREA = 32;          // 開始Sector番号
    public const byte cEND_SECTOR_AREA = 255;           // 終了Sector番号
    public const byte cSTART_SECTOR_NUMBER = 0;         // ReleaseBuildのStartSecotr
    public const byte cEND_SECTOR_NUMBER = 31;          // ReleaseBuildのEndSector


    /*Update--------------------------------------------------------------*/
    // ポートオープン時のリトライウェイト時間
     #region Wait
    public const int cWAIT_USB_CONNECT = 1;          // USB　ポートオープン リトライウェイト(sec)
    /// <summary>
    /// All waits here are in seconds; the Ethernet boot-loader reboot wait (9) is three times the
    /// application reboot wait (3).
    /// </summary>
    public const int cWAIT_USB_REBOOT = 3;           // USB　制御CPU
    public const int cWAIT_ETHER_CONNECT = 2;        // ether ポートオープン リトライウェイト(sec)
    public const int cWAIT_ETHER_APP_REBOOT = 3;     // ether アプリケーション再起動
    public const int cWAIT_ETHER_BOOT_REBOOT = 9;    // ether ブートローダー再起動
    #endregion

    /// <summary>
    /// Both TCP timeouts are written as 10 * 1000 and evaluate to 10,000.
    /// </summary>
    public const int cTCP_SEND_TIMEOUT = 10 * 1000;  // TCP送受信のタイムアウト値
    public const int cTCP_RCV_TIMEOUT = 10 * 1000;   // TCP送受信のタイムアウト値

    #region グレースタイル
    //-グレースタイル
    public const int cSTYLE_BLOCKS = 1;    //-グレー(1ブロックのみ)
    public const int cSTYLE_CONTINUOUTS = 2;     //-グレー(ライン)
    public const int cSTYLE_MARQUEE = 3;      //-グレー(一定間隔で淡色表示がスライド)
    #endregion

    //-Version--------------------------------------------------------------
    //[Caution]InitComponentで設定している項目名と番号を連想させる事
    // Verify時に検証を行う項目
    public const short cVERIFY_MAIN_CPU = 0;
    public const short cVERIFY_FPGA = 1;
    public const short cVERIFY_RM_CPU = 2;
    public const short cVERIFY_CH_PLAN = 3;


    /*エラー処理関連 ここから*/
    /*-ページサイズ-------------------------------------------*/
    // CFGフラッシュ
    public const int cCFG_PAGE_SIZE = 0x100;             // 定義:ALTERA製品として定義
    // 制御CPU
    public const int cRM_CPU_PAGE_SIZE = 0x100;          // 定義:設計書記載
    /// <summary>
    /// EEPROM pages are 32 bytes, an eighth of the 0x100-byte (256) pages used for the
    /// configuration flash, the RM CPU and the main CPU over USB.
    /// </summary>
    public const int cEEPROM_PAGE_SIZE = 32;
    public const int cMAIN_CPU_PAGE_SIZE_USB = 0x100;
    /// <summary>
    /// The Ethernet main-CPU page is four USB pages long, so an image of 4,096 bytes takes 4
    /// Ethernet pages but 16 USB pages.
    /// </summary>
    public const int cMAIN_CPU_PAGE_SIZE_ETHER = 0x400;  // Ether:1Kbyte


    
    /*-機種取得用コマンドのパケット Offsetサイズ---------------------------*/
    // ターゲットCPUの種類
    public const short cTYPE_MAIN_CPU = 0;
    /// <summary>
    /// This numbering (main 0, FPGA_1 1, FPGA_2 2, RM 3) differs from the byte selectors cMAIN_CPU,
    /// cRM_CPU and cFPGA_1 above, so a value from one scheme must not be passed where the other is
    /// expected.
    /// </summary>
    public const short cTYPE_FPGA_1 = 1;
    public const short cTYPE_FPGA_2 = 2;
    public const short cTYPE_RM_CPU = 3;

    
    /*-メインCPUアプリケーションサイズ--------------------------------*/
    // IFlashWordProgramの書き込みサイズ
    public const int cMAIN_CPU_APL_SIZE_MAX = 480;


    /*-送信ステータス-------------------------------*/
    // ステータス
    public const short cSTATUS_SEND = 0;
    /// <summary>
    /// Values 0 to 6 describe a send/receive exchange and 7 to 12 are receive errors, all in one
    /// short range. COM_STATUS above takes 1, 3, 4 and 5 from it.
    /// </summary>
    public const short cSTATUS_WAIT = 1;
    public const short cSTATUS_RCV_CR = 2;
    public const short cSTATUS_ACK = 3;
    public const short cSTATUS_NAK = 4;
    public const short cSTATUS_TIMEOUT = 5;
    public const short cSTATUS_RCV_FAIL = 6;
    // 受信エラー
    public const short cSTATUS_PARITY_ERROR = 7;
    public const short cSTATUS_FRAMING_ERROR = 8;
    public const short cSTATUS_TX_FULL_ERROR = 9;
    public const short cSTATUS_RX_OVER_ERROR = 10;
    public const short cSTATUS_OVERRUN_ERROR = 11;
    public const short cSTATUS_FORMAT_ERROR = 12;

    //-USB_NAK Packet
    public const short cSTATUS_USB_NAK_BUSY = 0x00;            // BUSY
    /// <summary>
    /// These NAK codes mix short (BUSY, Unknown Target) and byte (Unknown Command, Data Error)
    /// types. Both widen to int in a comparison, so checking a received byte against any of them
    /// behaves the same.
    /// </summary>
    public const short cSTATUS_USB_NAK_UNKNOWN_TARGET = 0x01;  // Unknown Target Code
    public const byte cSTATUS_USB_NAK_UNKNOWN_COMMAND = 0x02;  // Unknown Command Code
    public const byte cSTATUS_NAK_DATA_ERROR = 0x03;           // Data Error
    /*---表2.3.2 各コマンドのNAKコード -------------------------------
     * Command Code		NAK Code		名称						理由
     * 0x00		  	0x02			Unknown Command Code																	未定義のComamndCode
     * 0x02				0x00			BUSY					CFG/RMフラッシュ更新中など
     * 0x02				0x01			Unknown Target Code																		未定義のTargetCode
     * 0x02				0x03			Data Error																						フラッシュ消去が完了していない時のWrite
     * 0x07				0x03			Data Error																						EEPROM機種情報確認でNG
     * 0x08				0x03			Data Error																						EEPROM機種情報確認でNG
     * 0xff				0x02			Unknown Command Code																	未定義のCommandCode
     --------------------------------------------------*/

    #endregion


    /*エラー処理関連　ここまで*/


    #region 配列設定
    /*-定数定義--------------------------------------------------------------*/

    // 使用可能なパッケージバージョン
    // ※新しいバージョンを定義しなければならないときは、最新バージョンを
    // ※配列のインデックス0に記述してください
    public static readonly uint[] SupportPkgVer = new uint[]{ 1, 2, 3, 4, 5 };

    // CheckSum
    public const short cCHECK_DEST_V1 = 0x01;   // Ver.1
    /// <summary>
    /// Checksum versions 1 to 4 match their Ver. labels. SupportPkgVer above lists versions 1 to 5
    /// in ascending order, and its readonly modifier fixes only the array reference, so code that
    /// can see it may still overwrite its elements.
    /// </summary>
    public const short cCHECK_DEST_V2 = 0x02;   // Ver.2
    public const short cCHECK_DEST_V3 = 0x03;   // Ver.3
    public const short cCHECK_DEST_V4 = 0x04;   // Ver.4
    // 各ベンダのフラッシュタイプ
    public const short cFLASH_TYPE_UNKNOWN = 0x00;   // 未知なるフラッシュメモリの種類
    /// <summary>
    /// Unknown is 0, so a flash-type field left at its default value of zero reads as unknown.
    /// </summary>
    public const short cFLASH_XILINX_ = 0x01;        // Xilinx
    public const short cFLASH_ALTERA_EPCS = 0x02;    // Altera(EPCS)
    public const short cFLASH_ALTERA_EPCQ = 0x03;    // Altera(EPCQ+NVR)
    public const short cFLASH_ALTERA_WINBOND = 0x04;    // Altera(Winbond+NVR)

    /*--Update--------------------------------------------------------------*/
    // EPCQ + NVR使用時のNVR値
    public const UInt16 cNVR_EPCQ_X1 = 0xEF8F; 

    //M_ID値(Altera:EPCS)
    public const byte cFLASH_M_ID_ALTERA = 0x20;
    /// <summary>
    /// The EPCS memory type equals the 0x20 manufacturer ID, and the two 0xBA memory types below
    /// cannot be told apart by that byte alone. The manufacturer ID (0x20 or 0xEF) has to be
    /// checked along with it.
    /// </summary>
    public const byte cFLASH_MEM_TYPE_EPCS = 0x20;
    public const byte cFLASH_MEM_TYPE_EPCQ = 0xBA;

    //M_ID値(Winbond:EPCQ+NVR)
    public const byte cFLASH_M_ID_WINBOND = 0xEF;
    public const byte cFLASH_MEM_TYPE_WINBOND = 0xBA;


    /*--USB--------------------------------------------------------------*/
    // コマンド
    // Ack: A
    public const byte cRCV_ACK = ((byte)('A')); // 送受信共通
    /// <summary>
    /// ACK and NAK are the character codes of 'A' (0x41) and 'N' (0x4E).
    /// </summary>
    public const byte cRCV_NAK = ((byte)('N')); // 送受信共通

    public const byte cCHECK_SUM_SIZE = 0x02;  // 2Byte
    #endregion
    /**************************************
     * メインフォーム 
     ***************************************/
    // フォームタイプ
    public const int cFORM_TYPE_MAIN = 0x0;
    public const int cMAX_CONNECT_CNT = 5;
    public const int cUDP_UNI_RCV_IDLE = 0; // アイドルステータスの時
    public const int cUDP_UNI_PEND_RCV = 1; // Pendingステータスの時


    public const byte cUSB_UPDATE_ENABLE = 1;
    public const byte cUSB_UPDATE_DISABLE = 0;

    // WMICコマンド定義ファイルの値
    public const byte cCHECK_SUM_ON = 0x1;      // チェックサム有効(無線CPU(4B))
    /// <summary>
    /// These flags use 1 for on and 0 for off, the same as cUSB_UPDATE_ENABLE and
    /// cUSB_UPDATE_DISABLE.
    /// </summary>
    public const byte cCHECK_SUM_OFF = 0x0;     // チェックサム無効(無線CPU(4B以外))
    public const byte cDECRYPTION_ON = 0x1;      // 復号有効(有償ｵﾌﾟｼｮﾝ ON:有効 OFF:無効)
    public const byte cDECRYPTION_OFF = 0x0;     // 復号無効(有償ｵﾌﾟｼｮﾝ ON:有効 OFF:無効)



    // パッケージファイルマネージャーファイルの項目名定義
    public const string cMANAGE_KW_PKG_F_VER        = "PkgFormat";
    /// <summary>
    /// The keywords are fixed strings, so any comparison against file text with ordinary string
    /// equality depends on their exact spelling and case, for example "PKGFWList" and "Pid".
    /// </summary>
    public const string cMANAGE_KW_MODEL            = "Model";
    public const string cMANAGE_KW_CONNECT          = "Connect";
    public const string cMANAGE_KW_DEVICE_TYPE      = "DeviceType";
    public const string cMANAGE_KW_VERSION          = "Version";  
    public const string cMANAGE_KW_DATECODE         = "DateCode";
    public const string cMANAGE_KW_FW_LIST          = "PKGFWList";  
    public const string cMANAGE_KW_CH_LIST          = "PKGCHList";
    public const string cMANAGE_KW_FORCE            = "Force";
    public const string cMANAGE_KW_FPGA_S_SIZE      = "FPGASectorSize";
    public const string cMANAGE_KW_FPGA_ERASE_MODE  = "FPGAEraseMode";
    public const string cMANAGE_KW_PID = "Pid";
    public const string cMANAGE_KW_PORT = "Port";
    public const string cMANAGE_KW_MODEL_CODE = "ModelCode";
    public const string cMANAGE_KW_MAIN_SA_S = "MainCpuSectorStart";
    public const string cMANAGE_KW_MAIN_SA_E = "MainCpuSectorEnd";
    public const string cMANAGE_KW_GET_SERIAL = "GetSerial";

    //MN14016セキュリティ対応モデルの追加
    public const string cMANAGE_KW_FW_ENCRYPT       = "PKGFWEncryption";
    public const string cMANAGE_KW_ENCRYPTION_TARGET= "EncryptionTarget";
    public const string cMANAGE_KW_PRODUCTID        = "ProductId";

    /// <summary>
    /// This 0xff equals cFPGA_ERASE_DEFAULT and cCFG_FLASH_ONLY_ONE in value, but the three are
    /// separate constants.
    /// </summary>
    public const byte cCONFIG_DEFAULT_VALUE = 0xff;

    // コネクションパラメーター
    public const string cCONNECT_PARAM_USB = "USB";
    public const string cCONNECT_PARAM_ETHER = "Ethernet";
    /// <summary>
    /// The "USB" and "Ethernet" texts correspond to the byte codes 0 and 1 by name only; nothing in
    /// this class maps one to the other.
    /// </summary>
    public const byte cTARGET_USB_CONNECT = 0x00;
    public const byte cTARGET_ETHERNET_CONNECT = 0x01;
     
    // ターゲットデバイスタイプパラメーター
    public const byte cKIND_MODEL_TX = 0x00;
    /// <summary>
    /// Kinds run 0 to 7. The string list below holds the same eight kinds but places PB before RMU,
    /// while here RMU is 3 and PB is 4, so the two lists must be paired by name, not by position.
    /// </summary>
    public const byte cKIND_MODEL_RX = 0x01;
    public const byte cKIND_MODEL_BC = 0x02;
    public const byte cKIND_MODEL_RMU = 0x03;
    public const byte cKIND_MODEL_PB = 0x04;
    public const byte cKIND_MODEL_MIC = 0x05;  // Semi追加
    public const byte cKIND_MODEL_UTX = 0x06;  // UTX
    public const byte cKIND_MODEL_URX = 0x07;  // URX
  
    // ターゲットデバイスタイプパラメーター
    public const string cDEVICE_TYPE_TX = "DWT";
    public const string cDEVICE_TYPE_RX = "DWR";
    public const string cDEVICE_TYPE_BC = "BC";
    public const string cDEVICE_TYPE_PB = "PB";
    public const string cDEVICE_TYPE_RMU = "RMU";
    public const string cDEVICE_TYPE_MIC = "DWM";  // Semi追加
    public const string cDEVICE_TYPE_UTX = "UTX";
    public const string cDEVICE_TYPE_URX = "URX";

    // -----------------------------------
    // パッケージファイルルート情報の定義
    // -----------------------------------
    // Force
    public const string cFILE_FORCE_PARAM_FALSE = "No";
    /// <summary>
    /// Force is written "No" or "Yes" in text and held as 0 or 1 in numbers.
    /// </summary>
    public const string cFILE_FORCE_PARAM_TRUE = "Yes";
    public const short cFILE_FORCE_IS_FALSE = 0x00;
    public const short cFILE_FORCE_IS_TRUE = 0x01;

    // FPGAの一括消去
    public const string cFPGA_ERASE_PARAM_BULK = "Bulk";
    public const string cFPGA_ERASE_PARAM_SECTOR = "Sector";
    /// <summary>
    /// The default 0xff lies outside both modes, so testing only for bulk (0) or sector (1) leaves
    /// a value still at the default unmatched.
    /// </summary>
    public const short cFPGA_BULK_ERASE = 0x00;
    public const short cFPGA_SECTOR_ERASE = 0x01;
    public const short cFPGA_ERASE_DEFAULT = 0xff;  // 初期化された状態を示す

    // USBのシリアルナンバー取得方法
    public const short cUSB_GET_SN_COMMAND = 0x00;
    public const short cUSB_GET_SN_MAIN_EEP_1 = 0x01;
    // Encryption設定
    //MN14016セキュリティ対応モデルの追加
    public const string cPKGFILE_ENCRYPTION_ON  = "On";
    /// <summary>
    /// The target texts "CPU" and "RM" are identical to cTAG_MAIN_CPU and cTAG_RM_CPU.
    /// </summary>
    public const string cPKGFILE_ENCRYPTION_OFF = "Off";
    public const string cPKGFILE_ENC_TARGET_CPU = "CPU";
    public const string cPKGFILE_ENC_TARGET_RM  = "RM";

    // リストファイルコンフィグテーブル名定義
    // 1. Firmware updated.
    // 2. Channel select.
    // 3. Channel data updated.
    public const string cLISTNAME_FIRMWARE = "FirmwareList";
    public const string cLISTNAME_CHPLAN = "ChannelPlanList";

    // UpdateGroupのリストビュー
    public const string cDEVICE_STATE_NOT_UPDATED = "Not Updated";
    public const string cDEVICE_STATE_UPDATING = "Updating";
    public const string cDEVICE_STATE_COMPLETE = "Done";
    public const string cDEVICE_STATE_FAILED = "Failed";
    public const string cDEVICE_STATE_NOT_FOUND = "Not Found";

    // DeviceListViewのSerialNumberとVersionを"------"に変更するための定数。
    public const string cDEVICEINFO_TEMPORARY = "*****";

    // ---------------------------------------
    // ビット値
    // ---------------------------------------
    public const byte BIT_00 = 0x01; // (1<<0)
    /// <summary>
    /// Each BIT_n equals 1 &lt;&lt; n, from 0x01 up to 0x80. Bit8Value after BIT_07 lists them in
    /// order, so Bit8Value[n] is the mask for bit n; for example, Bit8Value[3] is 0x08. Its
    /// elements can be changed at run time despite readonly.
    /// </summary>
    public const byte BIT_01 = 0x02; // (1<<1)
    public const byte BIT_02 = 0x04; // (1<<2)
    public const byte BIT_03 = 0x08; // (1<<3)
    public const byte BIT_04 = 0x10; // (1<<4)
    public const byte BIT_05 = 0x20; // (1<<5)
    public const byte BIT_06 = 0x40; // (1<<6)
    public const byte BIT_07 = 0x80; // (1<<7)
    //MN14016セキュリティ対応モデルの追加
    public static readonly byte[] Bit8Value = { Constant.BIT_00, Constant.BIT_01, Constant.BIT_02, Constant.BIT_03, Constant.BIT_04, Constant.BIT_05, Constant.BIT_06, Constant.BIT_07 };

    // ---------------------------------------
    // Search
    // ---------------------------------------
    public const int cDETECT_DEVICE_NUM = 5;      // 最大サーチ数

    public const int cSEARCH_USB_MAX_VAL = 20;
    /// <summary>
    /// The Ethernet search limit (80) is four times the USB limit (20).
    /// </summary>
    public const int cSEARCH_ETHER_MAX_VAL = 80;
    /// <summary>
    /// 10,000,000 is the smallest eight-digit number, so every serial number of up to seven digits
    /// falls below it.
    /// </summary>
    public const int cSERIAL_NUM_DISP_MAX_VAL = 10000000;
    public const string cSERIAL_NUM_DISP_MAX = "------";


    // ---------------------------------------
    // Update
    // ---------------------------------------
    public static bool DebugMode = true;

    /* アップデート時のタスクバーステップの割り当て */
    // USB 受信Device
    public const UInt16 cUPDATE_STEP_USB_RX_MAIN = 4;
    /// <summary>
    /// The USB receive steps sum to 14 (4+2+2+2+1+3). DebugMode just above is a settable static
    /// field that starts at true, and any change to it is seen by all later readers.
    /// </summary>
    public const UInt16 cUPDATE_STEP_USB_RX_FPGA = 2;
    public const UInt16 cUPDATE_STEP_USB_RX_RM = 2;
    public const UInt16 cUPDATE_STEP_USB_RX_CHP = 2;
    public const UInt16 cUPDATE_STEP_USB_RX_RESET = 1;
    public const UInt16 cUPDATE_STEP_USB_RX_INIT = 3;
    // USB 送信Device
    public const UInt16 cUPDATE_STEP_USB_TX_MAIN = 4;
    /// <summary>
    /// The USB transmit steps sum to 16 (4+2+2+3+1+4), one more than receive for the channel plan
    /// (3 against 2) and for init (4 against 3).
    /// </summary>
    public const UInt16 cUPDATE_STEP_USB_TX_FPGA = 2;
    public const UInt16 cUPDATE_STEP_USB_TX_RM = 2;
    public const UInt16 cUPDATE_STEP_USB_TX_CHP = 3;
    public const UInt16 cUPDATE_STEP_USB_TX_RESET = 1;
    public const UInt16 cUPDATE_STEP_USB_TX_INIT = 4;

    // Ethernet 受信Device(BC9301K、RM9201K)
    public const UInt16 cUPDATE_STEP_ETHER_RX_ENTERBOOT = 1;
    /// <summary>
    /// The Ethernet receive steps sum to 28 (1+4+4+4+4+4+1+6), with enter-boot and reboot taking
    /// one step each.
    /// </summary>
    public const UInt16 cUPDATE_STEP_ETHER_RX_MAIN = 4;
    public const UInt16 cUPDATE_STEP_ETHER_RX_FPGA1 = 4;
    public const UInt16 cUPDATE_STEP_ETHER_RX_FPGA2 = 4;
    public const UInt16 cUPDATE_STEP_ETHER_RX_RM = 4;
    public const UInt16 cUPDATE_STEP_ETHER_RX_CHP = 4;
    public const UInt16 cUPDATE_STEP_ETHER_RX_REBOOT = 1;
    public const UInt16 cUPDATE_STEP_ETHER_RX_INIT = 6;

    // CSVファイルの各カラム
    public const short cCSV_COLUMN_FILE_NAME = 0;
    /// <summary>
    /// Firmware list columns 0 to 3 hold file name, target, date/version and file type.
    /// </summary>
    public const short cCSV_COLUMN_TARGET = 1;
    public const short cCSV_COLUMN_FIRM_DATE_VER = 2;
    public const short cCSV_COLUMN_FIRM_FILETYPE = 3;

    /// <summary>
    /// Channel-plan columns reuse indices 1 to 3 for fields unlike the firmware columns
    /// (destination, start and end address) and run up to 6, so each index set fits only its own
    /// list's rows.
    /// </summary>
    public const short cCSV_COLUMN_CH_SHIMUKE = 1;
    public const short cCSV_COLUMN_CH_START_ADDR = 2;
    public const short cCSV_COLUMN_CH_END_ADDR = 3;
    public const short cCSV_COLUMN_CH_FORMAT_VER = 4;
    public const short cCSV_COLUMN_CH_DATE_VER = 5;
    public const short cCSV_COLUMN_CH_FILETYPE = 6;

    // CSV 上記のうち 
    // FIRM_FILETYPE
    // CH_FILETYPE
    public const string cCSV_COLUMN_FILETYPE_BIN = "binary";
    /// <summary>
    /// The file type is stored as the lowercase texts "binary" and "text", separate from the
    /// numeric cFILE_FORMAT_BIN (0) and cFILE_FORMAT_TXT (1).
    /// </summary>
    public const string cCSV_COLUMN_FILETYPE_TXT = "text";


    // ---------------------------------------
    // デバッグファイルの出力データタイプ
    // ---------------------------------------
    public const short cLOG_TYPE_NON = 0;
    /// <summary>
    /// Log types ascend from none (0) through release (1) to debug (2).
    /// </summary>
    public const short cLOG_TYPE_RELEASE = 1;
    public const short cLOG_TYPE_DEBUG = 2;

    // ログ処理 Save Flag 
    public const bool cLOG_SAVE = true;         // ログ処理 
    public const bool cLOG_NOT_SAVE = false;    // ログ処理なし 

    // ログ用
    public const string cLOG_MSG_SKIP = "skip";
    public const string cLOG_MSG_SUCCESS = "success";   // パスを通過した場合の仕分け文
    public const string cLOG_MSG_FAILURE = "failure";   // 最終地点を通過しなかった場合の仕分け文
    /// <summary>
    /// The step labels combine a target (MainCPU, ChannelPlan, FPGA, RmCPU) with Erase, Write or
    /// Read, followed by three standalone labels.
    /// </summary>
    public const string cLOG_MSG_MAIN_ERASE = "MainCPU Erase";
    public const string cLOG_MSG_MAIN_WRITE = "MainCPU Write";
    public const string cLOG_MSG_MAIN_READ = "MainCPU Read";
    public const string cLOG_MSG_CHPLAN_ERASE = "ChannelPlan Erase";
    public const string cLOG_MSG_CHPLAN_WRITE = "ChannelPlan Write";
    public const string cLOG_MSG_CHPLAN_READ = "ChannelPlan Read";
    public const string cLOG_MSG_FPGA_ERASE = "FPGA Erase";
    public const string cLOG_MSG_FPGA_WRITE = "FPGA Write";
    public const string cLOG_MSG_FPGA_READ = "FPGA Read";
    public const string cLOG_MSG_REMOTE_ERASE = "RmCPU Erase";
    public const string cLOG_MSG_REMOTE_WRITE = "RmCPU Write";
    public const string cLOG_MSG_REMOTE_READ = "RmCPU Read";
    public const string cLOG_MSG_ENTER_BOOT = "Enter Bootloader";
    public const string cLOG_MSG_REBOOT = "Reboot";
    public const string cLOG_MSG_VERIFY = "Verify";
    
    // バックアップもしくは履歴を保存する際に使用するタイプ
    public const short cBACKUP_TYPE_MAKE = 0;
    public const short cBACKUP_TYPE_DELETE = 1;
    public const short cBACKUP_TYPE_READ = 2;

    // CPUVersion定数
    public const string cVERSION_CPU_BOOT = "1.01";
    /// <summary>
    /// Versions are stored as text. Comparing "1.05" with "1.07" as text gives numeric order
    /// because both have the same layout, but "1.10" would sort before "1.9", so a numeric ordering
    /// needs the strings parsed.
    /// </summary>
    public const string cVERSION_CPU_MAIN_B30 = "1.07";
    public const string cVERSION_CPU_MAIN_B03R = "1.05";

    }
}
