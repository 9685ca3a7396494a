/*
 * Declares the data shapes shared across the updater: structs for versions, network and device
 * identity, log records, update file entries, package configuration, ROM write buffers and device
 * status. It also declares enums for command and USB reply results, AES key modes, error codes and
 * timer IDs. Only DWXConfigurations, RomData and DeviceInfo carry behavior, each an Initialize
 * method that resets the value to its defaults.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Management;
using System.IO.Ports;

#region 暗号化、復号化関係の宣言
using System.Security.Cryptography;
using System.Windows.Forms;
#endregion

namespace Sony.PelraVia.DWX.Updater
{
    /* for Split Package */
    struct Version
    {
        public int numVersion;
        public byte sufVersion;
    }

    /* NIC情報構造体 */
    struct NetworkInterfaceCard
    {
        /* IPアドレス文字列 */
        public IPAddress[] timIp;
    }
    /* TIMDevice情報構造体 */
    struct DateCode
    {
        public string mainCpu;
        public string rmCpu;
        public string fpga;
        public string chPlan;
        public string bootCpu;
        public string mainCpuNum;
    }
    /* HistoryInformation情報構造体 */
    struct History
    {
        public string deviceName;
        public string ipAddress;
    }
    /* log用ファイル情報構造体 */
    struct LogInformation
    {
        public string date;
        public string deviceName;
        public string fromVersion;
        public string toVersion;
        public string shimuke;
        public string ipAddr;
        public string comPort;
        public string updateMethod;
        public string updateState;
        public errCode errorCode;
        public string serialNum;
        public int progressValue;
        public string function;
    }
    /* アップデートスクラッチブック情報構造体 */
    public struct UpdateFile
    {
        public string fileName;
        public string target;
        public string shimukeCode;
        public string dateVersion;
        public short formatVersion;
        public short filetype;
        public int startAddress;
        public int endAddress;
    }
    /* IP情報構造体 */
    public struct IPInformation
    {
        public IPAddress ipAddr;
        public IPAddress maskAddr;
    }
    /* パッケージ設定情報構造体 (Manageファイルの内容) */
    public struct DWXConfigurations
    {
        public uint pkgFormat;
        public string deviceName;
        public short connectType;
        public short deviceType;
        public string version;
        public int port;
        public string productId;
        public byte modelCode;
        public string dateCode;
        public short fpgaEraseMode;
        public short fpgaSectorSize;
        public byte mainCpuSectorAreaStart;
        public byte mainCpuSectorAreaEnd;
        public short getSerialMode;
        public ushort getSerialEEPAddr;
        public short getSerialEEPLength;
        public string pkgFWList;
        public string pkgCHList;
        public short force;
        public bool isFarmwareEncryption;
        public string[] encryptionTarget;

        public void Initialize()
        {
            // Assigning a fresh default value to this first zeroes every field. Members not set
            // below, such as pkgFormat, port and force, end up as 0, and isFarmwareEncryption ends
            // up false.
            this = new DWXConfigurations();
            deviceName = version = productId = dateCode = pkgFWList = pkgCHList = "";
            connectType = deviceType = Constant.cCONFIG_DEFAULT_VALUE;
            modelCode = Constant.cCONFIG_DEFAULT_VALUE;
            fpgaEraseMode = Constant.cFPGA_ERASE_DEFAULT;
            // An empty array rather than null lets callers loop over encryptionTarget or read its
            // Length right after Initialize.
            encryptionTarget = new string[0];
        }
    }
    /* 書き込みデータ構造体 */
    public struct RomData
    {
        public byte[] data;
        public int size;
        public int address;
        public byte checkSum;

        /// <summary>
        /// Replaces any previous buffer with a new zero-filled one of n bytes and keeps size equal
        /// to its length. A negative n makes the allocation throw OverflowException.
        /// </summary>
        public void Initialize(int n)
        {
            data = new byte[n];
            size = n;
            address = 0;
            checkSum = 0;
        }
    }
    /* デバイス情報構造体 */
    public struct DeviceInfo
    {
        public string deviceName;
        public string comPort;
        public IPAddress ipAddress;
        public string version;
        public string serialNum;
        public string state;

        public void Initialize()
        {
            deviceName = comPort = "";
            ipAddress = null;
            // Version and serial number start as a placeholder constant rather than empty, while
            // ipAddress and state stay null until assigned.
            version = serialNum = Constant.cDEVICEINFO_TEMPORARY;
            state = null;
        }
    }
    /* ファイルハッシュ */
    struct FileHash
    {
        public string file;
        public string hash;
    }   
    public enum E_CMD_RET
    {
        /// <summary>
        /// Members count up from zero, so E_NAK is 1 and E_NG is 2.
        /// </summary>
        E_ACK = 0,	// ACK
        E_NAK,		// NAK
        E_NG		// NG
    };
    /* USB受信結果 */
    enum UsbReceive : short
    {
        /* ACK */
        ACK = 0,
        /* NAK */
        NAK,
        /* TIMEOUT */
        TIMEOUT,
        /* NG */
        NG
    };
    /* 暗号化のVer */
    enum AESMODE
    {        
        /// <summary>
        /// Members count up from zero, so AES192 is 1 and AES256 is 2.
        /// </summary>
        AES128 = 0,    
        AES192,    
        AES256,
    };
    /* エラーコード */
    public enum errCode : int
    {
        /// <summary>
        /// By value, the codes fall into groups by the upper hex digit of the low byte. 0x1_ covers
        /// package and file problems, 0x2_ device and address checks, 0x3_ the update run and 0x4_
        /// communication, with 0xFF meaning no error.
        /// </summary>
        er_InvalidPackageFile = 0x000010,
        er_FileNotFound = 0x000011,
        er_OldPackageFile = 0x000013,
	    er_UnsupportedPackageFile = 0x000014,
        er_UnavailableVersionError = 0x000015,
        er_RelativeFilePathError = 0x000016,
        er_DeviceNotFound = 0x000020,
        er_IllegalIpAddress = 0x000021,
        er_IllegalComPort = 0x000022,
        er_IllegalDevice = 0x000023,
        er_OutSideLocalArea = 0x000024,
        er_ProhibitedIpAddress = 0x000025,
        er_TerminatedDuringUpdating = 0x000030,
        er_VerificationFailed = 0x000031,
        er_CommunicationError = 0x000040,
        er_NoUploadResponce = 0x000041,
        er_NoEraseResponce = 0x000042,
        noError = 0x0000FF
    };
    /* タイマーID */
    public enum E_TIMER_ID
    {
        /// <summary>
        /// Members count up from zero, so UDP_BC_SEND is 4.
        /// </summary>
        COM_PORT_WAIT = 0,
        TIMEOUT,
        WAIT,
        WAIT_FOR_ETHER,
        UDP_BC_SEND,
    };
}
