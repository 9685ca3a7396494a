/*
 * Runs a firmware update of a serially connected unit with a framed command/response protocol over
 * the one SerialPort owned by mainForm. fncSendCommand builds each frame from the ComTable row
 * chosen by device name, adding per-command address and data bytes. fncSendBinary writes the frame
 * and pumps window messages until GVar's receive buffer holds a valid reply, a NAK or a timeout.
 * Decoded results go into fields such as CpuMode, the version strings, SimukeCode and
 * E2PVerifyData, which later steps read. UpdateUsbUWPModel drives the sequence: product and
 * version checks, boot loader entry, CPU flash erase, program and read-back, return to application
 * mode, then RF EEPROM write and verify. Sizes, serial settings and the EEPROM range come from the
 * package parameter text that CheckPackageFolder parses once, and GetInstance hands out one shared
 * object.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using System.IO.Ports;

namespace Sony.PelraVia.DWX.Updater.UWP
{
    public partial class UWPComm : IDisposable
    {
        /// <summary>
        /// Used when the package parameters give BAUDRATE as 0; ComBaudrate also starts at this
        /// value before any parameters are parsed.
        /// </summary>
        private const int DEF_BAUDRATE = 9600;
        /// <summary>
        /// Compared as a string against the major version plus the first three minor characters of
        /// both the device boot version and the package version in BootPkgVersionCheck; the check
        /// is skipped when Config.force is 1.
        /// </summary>
        private const string UPDATE_AVAILABLE_VERSION = "1.010"; // バージョンチェック用、V1.010移行版のみ更新可能
        /// <summary>
        /// Number of send attempts fncSendBinary makes for one frame. Each failed write and each
        /// reply timeout uses up one attempt.
        /// </summary>
        private const Int16 MaxRetry = 5;

        /// <summary>
        /// All timeouts are in milliseconds. fncSendBinary divides them by TIMEOUT_GENERAL and
        /// compares the quotient with the WAIT timer value, so this one allows a count of 1 and
        /// TIMEOUT_BULK_ERASE a count of 10. A value below 1000 would give 0 and end the wait on
        /// the first pass.
        /// </summary>
        private const int TIMEOUT_GENERAL = 1000;			// general
        private const int TIMEOUT_BULK_ERASE = 10000;		// bulk erase
        private const int TIMEOUT_SECTOR_ERASE = 3000;		// sector erase
        private const int TIMEOUT_MODE_CHANGE = 2000;		// mode change
        /// <summary>
        /// Limit for the serial port to reappear after ENTER_BOOT. subEnterBootLoader keeps polling
        /// until the WAIT timer reaches 10000 / 1000 = 10.
        /// </summary>
        private const int TIMEOUT_USB_DETECT = 10 * 1000;	// USB detect
        private const int TIMEOUT_CPU_BULK_ERASE = 25 * 1000;	// bulk erase
        private const int TIMEOUT_CPU_SECTOR_ERASE = 5 * 1000;	// sector erase
        private const int TIMEOUT_CPU_PAGE_PROGRAM = 2 * 1000;	// page program
        /// <summary>
        /// The AES page frame carries one extra flag byte and gets the longer limit of 5000 / 1000
        /// = 5 timer counts.
        /// </summary>
        private const int TIMEOUT_CPU_PAGE_PROGRAM_AES = 5 * 1000;	// page program with AES
        private const int TIMEOUT_CPU_WORD_PROGRAM = 2 * 1000;	// word program

        private const int INTERVAL_PORT_OPEN_RETRY = 2000;
        private const int PORT_OPEN_RETRY = 5;

        /// <summary>
        /// Frame delimiters and the values of the ACK/NAK byte at CmdINDEX.ACK_NAK in replies.
        /// DEF_ACK means success. The four NAK codes make fncSendBinary report RX_RESULT_NAK, and
        /// any other value there counts as bad data and causes a resend.
        /// </summary>
        private const byte DEF_STX = 0x02;
        private const byte DEF_ETX = 0x03;
        private const byte DEF_ACK = 0x00;
        private const byte DEF_NAK_GENE = 0x80;
        private const byte DEF_NAK_CHKSUM = 0x81;
        private const byte DEF_NAK_PARA = 0x82;
        private const byte DEF_NAK_NOTSUPPORT = 0x83;
        private const byte DEF_NAK_MAX = 0xff;

        /// <summary>
        /// Values of the mode byte returned for REQUEST_CPU_MODE and kept in CpuMode.
        /// subEnterBootLoader treats only MODE_BOOT as already in boot mode, while subGetIsBootMode
        /// treats every value other than MODE_APL as boot mode.
        /// </summary>
        private const byte MODE_BOOT = 0xff;
        private const byte MODE_APL = 0x41;

        /// <summary>
        /// Number of reply data bytes read as text for GET_VER_BOOT, GET_VER_MICOM and
        /// REQUEST_SERIAL_NUMBER_READ.
        /// </summary>
        private const byte BOOTVER_DIGIT = 5;
        private const byte VERSION_DIGIT = 6;
        private const byte SERIALNO_DIGIT = 8;

        /// <summary>
        /// CHANGE_MODE_RETRY bounds the mode-change attempts in subEnterBootLoader and
        /// subExitBootLoader. CPU_ERASE_RETRY bounds the NAKed bulk erase commands in
        /// subWriteMainCpu_Boot.
        /// </summary>
        private const int CHANGE_MODE_RETRY = 5;
        private const int CPU_ERASE_RETRY = 5;

        /// <summary>
        /// Flash geometry filled by fncFileOpenPID. FPGA and DSP use uniform sector and page sizes,
        /// the CPU uses a list of sectors with boot-area and erase flags, and SizeRFE2P holds the
        /// EEPROM address range whose records are written and verified, both ends inclusive. A zero
        /// SectorEndAddress turns the EEPROM steps off.
        /// </summary>
        private UWPDefine.stRomSizeTable SizeFpga, SizeDsp;
        private UWPDefine.stCpuRomSizeTable SizeCpu = new UWPDefine.stCpuRomSizeTable();
        private UWPDefine.stRFE2PInfo SizeRFE2P;
        private string ModelName;
        /// <summary>
        /// E2PData is the 34-byte payload of an EEP_ROM_WRITE frame: address MSB, address LSB and
        /// 32 data bytes. E2PVerifyData receives the data bytes of an EEP_ROM_READ reply, as many
        /// as its current length.
        /// </summary>
        private byte[] E2PData;
        private byte[] E2PVerifyData;
        /// <summary>
        /// Address bytes sent by EEP_ROM_READ. The readers set them from the current HexTable row
        /// just before each read.
        /// </summary>
        private byte E2PAdrsMSB;
        private byte E2PAdrsLSB;
        /// <summary>
        /// Replaced by fncFileOpenRFE2P with the parsed RF EEPROM records. The EEPROM write and
        /// read steps walk its rows two at a time.
        /// </summary>
        private DataTable HexTable = new DataTable("Hex");
        /// <summary>
        /// Reply results stored by fncSendCommand. StrComVersion and StrBootVersion come from the
        /// version commands, and StrSerialNumber from the serial read; it is also the source for
        /// the serial write. SimukeCode comes from USER_GET_SIMUKE_CODE.
        /// </summary>
        private string StrComVersion;
        private string StrSerialNumber;
        private byte SimukeCode = 0x00;
        private string StrBootVersion;
        /// <summary>
        /// Selects which version GET_VER_MICOM asks for. It is sent as the command's single
        /// parameter and also decides whether the reply is stored in StrComVersion or
        /// StrBootVersion.
        /// </summary>
        private byte VersionType;
        /// <summary>
        /// Last mode byte from REQUEST_CPU_MODE. It starts as MODE_APL, and fncSendCommand only
        /// changes it on a successful reply, so a failed request keeps the old value.
        /// </summary>
        private int CpuMode = MODE_APL;
        /// <summary>
        /// File names handed through the writers and readers to the debug dump calls. They only
        /// name output; the data always comes from the resource text arrays.
        /// </summary>
        private string DummyCpuFileNameForDebugMode = "CPU_For_Debug_Mode.hex";
        private string DummyRFE2PFileNameForDebugMode = "RFE2P_For_Debug_Mode.hex";
        /// <summary>
        /// Gates the USER_GET_POWER_STATUS query in subEnterBootLoader. A reply whose data byte is
        /// 0 sets it to false, which skips later queries until UpdateUsbUWPModel sets it back to
        /// true at the start of a run.
        /// </summary>
        private bool SetLastPower = true;
        /// <summary>
        /// Whether the CPU image is expected to carry the ENCRYPTION marker line. The constructor
        /// replaces the initializer with Config.isFarmwareEncryption, and fncFileOpenHEX_STM
        /// rejects an image whose marker disagrees with it.
        /// </summary>
        private readonly bool Encryption_File_Exist = true;

        /// <summary>
        /// One command in the table: its command byte and the total frame length in bytes, split
        /// into the high and low bytes that go out at positions 2 and 3.
        /// </summary>
        internal class CmdTable
        {
            public byte CmdCode;
            public byte CmdLengthH;
            public byte CmdLengthL;
            /// <summary>
            /// Whole frame length from STX to ETX. Example: FPGA_FLASH_PAGE_PROGRAM has 0x01, 0x09,
            /// so 1 * 256 + 9 = 265 bytes: 4 header bytes, 3 address bytes, 256 data bytes, the
            /// checksum and ETX.
            /// </summary>
            public int Length
            {
                get
                {
                    return CmdLengthH * 256 + CmdLengthL;
                }
            }
            public CmdTable(byte Code, byte LengthH, byte LengthL)
            {
                CmdCode = Code;
                CmdLengthH = LengthH;
                CmdLengthL = LengthL;
            }

            private CmdTable()
            {
            }
        }

        /// <summary>
        /// Serial settings used by every PortOpen call. fncFileOpenPID overwrites them from
        /// BAUDRATE and PARITY; until then ComParity has its enum default, Parity.None.
        /// </summary>
        private int ComBaudrate = DEF_BAUDRATE;
        private Parity ComParity;

        /// <summary>
        /// Each value is the column index into ComTable, so the order here must match the table
        /// columns in both rows; COMMAND_MAX has no column. A new command needs an entry at the
        /// same position in both rows.
        /// </summary>
        private enum COMMAND
        {
            GET_VER_MICOM = 0,
            REQUEST_SERIAL_NUMBER_WRITE,
            REQUEST_SERIAL_NUMBER_READ,
            FPGA_FLASH_SILICON_ID_READ,
            FPGA_FLASH_SECTOR_ERASE,
            FPGA_FLASH_BULK_ERASE,
            FPGA_FLASH_PAGE_PROGRAM,
            FPGA_FLASH_PAGE_READ,
            FPGA_FLASH_GET_CHECKSUM,
            DSP_FLASH_JEDEC_ID_READ,
            DSP_FLASH_SECTOR_ERASE,
            DSP_FLASH_BULK_ERASE,
            DSP_FLASH_PAGE_PROGRAM,
            DSP_FLASH_PAGE_READ,
            DSP_FLASH_GET_CHECKSUM,
            CPU_FLASH_SECTOR_ERASE,
            CPU_FLASH_BULK_ERASE,
            CPU_FLASH_PAGE_PROGRAM,
            CPU_FLASH_PAGE_READ,
            CPU_FLASH_ALL_ERASE,
            CPU_FLASH_WORD_PROGRAM,
            CPU_FLASH_PAGE_PROGRAM_AES,
            CPU_FLASH_PAGE_READ_AES,
            ENTER_BOOT,
            EXIT_BOOT,
            REQUEST_CPU_MODE,
            EEP_ROM_PAGE_PROGRAM,
            EEP_ROM_PAGE_READ,
            EEP_ROM_WRITE,
            EEP_ROM_READ,
            USER_GET_POWER_STATUS,
            USER_SET_POWER_OFF,
            USER_GET_SIMUKE_CODE,
            USB_UPDATE_ENABLE,
            USB_DISABLE,
            USB_ENABLE,
            GET_VER_BOOT,
            COMMAND_MAX
        }

        #region Response Format
        /// <summary>
        /// Byte positions in a frame. Requests carry parameters from index 4 on. In replies, index
        /// 4 holds the ACK/NAK code and data starts at DATA (5). In both directions the checksum is
        /// the byte just before the final ETX.
        /// </summary>
        private enum CmdINDEX
        {
            STX = 0,
            COMMAND,
            LENGTH_HG,
            LENGTH_LO,
            ACK_NAK = 4,
            DATA,
        }
        #endregion

        #region IntelHex Format
        /// <summary>
        /// Character offsets within an Intel HEX line ':LLAAAATT…'. The byte count is at 1 and the
        /// 16-bit address at 3, with its high byte at 3 and its low byte at 5. The record type is
        /// at 7 and data starts at 9.
        /// </summary>
        private enum IntelHexINDEX
        {
            STARTCODE = 0,
            BYTECOUNT,
            ADDRESS = 3,
            ADDRESS_MSB = 3,
            ADDRESS_LSB = 5,
            RECORDTYPE = 7,
            DATA = 9,
            OFFSET = 9
        }
        #endregion

        #region Command Table
        /// <summary>
        /// Rows are indexed by GetCommandType and columns by COMMAND. The two rows differ only in
        /// the command bytes for REQUEST_SERIAL_NUMBER_WRITE and REQUEST_SERIAL_NUMBER_READ. Each
        /// length counts the whole frame; CPU_FLASH_PAGE_PROGRAM_AES is 0x010b = 267 = 4 header + 1
        /// flag + 4 address + 256 data + checksum + ETX. Page data must therefore supply exactly
        /// 256 bytes. USER_GET_SIMUKE_CODE uses the same code and length as EEP_ROM_READ.
        /// </summary>
        private static readonly CmdTable[,] ComTable = new[,]{
            //GET_VER_MICOM			
            {new CmdTable(0x13, 0x00, 0x07),
			 //REQUEST_SERIAL_NUMBER_WRITE
			 new CmdTable(0x99, 0x00, 0x0e),
			 //REQUEST_SERIAL_NUMBER_READ
			 new CmdTable(0x9A, 0x00, 0x06),
			 //FPGA_FLASH_SILICON_ID_READ
			 new CmdTable(0x80, 0x00, 0x06),
			 //FPGA_FLASH_SECTOR_ERASE
			 new CmdTable(0x81, 0x00, 0x09),
			 //FPGA_FLASH_BULK_ERASE
			 new CmdTable(0x82, 0x00, 0x06),
			 //FPGA_FLASH_PAGE_PROGRAM
			 new CmdTable(0x83, 0x01, 0x09),
			 //FPGA_FLASH_PAGE_READ
			 new CmdTable(0x84, 0x00, 0x09),
			 //FPGA_FLASH_GET_CHECKSUM
			 new CmdTable(0x85, 0x00, 0x0c),
			 //DSP_FLASH_JEDEC_ID_READ
			 new CmdTable(0x90, 0x00, 0x06),
			 //DSP_FLASH_SECTOR_ERASE
			 new CmdTable(0x91, 0x00, 0x09),
			 //DSP_FLASH_BULK_ERASE
			 new CmdTable(0x92, 0x00, 0x06),
			 //DSP_FLASH_PAGE_PROGRAM
			 new CmdTable(0x93, 0x01, 0x09),
			 //DSP_FLASH_PAGE_READ
			 new CmdTable(0x94, 0x00, 0x09),
			 //DSP_FLASH_GET_CHECKSUM
			 new CmdTable(0x95, 0x00, 0x0c),
			 //CPU_FLASH_SECTOR_ERASE
			 new CmdTable(0xa1, 0x00, 0x0a),
			 //CPU_FLASH_BULK_ERASE
			 new CmdTable(0xa2, 0x00, 0x0a),
			 //CPU_FLASH_PAGE_PROGRAM
			 new CmdTable(0xa3, 0x01, 0x0a),
			 //CPU_FLASH_PAGE_READ
			 new CmdTable(0xa4, 0x00, 0x0a),
			 //CPU_FLASH_ALL_ERASE
			 new CmdTable(0xa5, 0x00, 0x06),
			 //CPU_FLASH_WORD_PROGRAM
			 new CmdTable(0xa6, 0x01, 0x0a),
			 //CPU_FLASH_PAGE_PROGRAM_AES
			 new CmdTable(0xa7, 0x01, 0x0b),
			 //CPU_FLASH_PAGE_READ_AES
			 new CmdTable(0xa8, 0x00, 0x0b),
			 //ENTER_BOOT
			 new CmdTable(0xb1, 0x00, 0x06),
			 //EXIT_BOOT
			 new CmdTable(0xb2, 0x00, 0x06),
			 //REQUEST_CPU_MODE
			 new CmdTable(0xb3, 0x00, 0x06),
			 //EEP_ROM_PAGE_PROGRAM				
			 new CmdTable(0xb8, 0x00, 0x28),
			 //EEP_ROM_PAGE_READ
			 new CmdTable(0xb9, 0x00, 0x08),
			 //EEP_ROM_WRITE
			 new CmdTable(0xca, 0x00, 0x28),
			 //EEP_ROM_READ
			 new CmdTable(0xcb, 0x00, 0x08),
			 //USER_GET_POWER_STATUS
			 new CmdTable(0x20, 0x00, 0x06),
			 //USER_SET_POWER_OFF
			 new CmdTable(0x21, 0x00, 0x07),
			 //USER_GET_SIMUKE_CODE
			 new CmdTable(0xcb, 0x00, 0x08),
			 //USB_UPDATE_ENABLE
			 new CmdTable(0x1c, 0x00, 0x07),
			 //USB_DISABLE
			 new CmdTable(0x1d, 0x00, 0x06),
			 //USB_ENABLE
			 new CmdTable(0x1e, 0x00, 0x06),
			 //GET_VER_BOOT
			 new CmdTable(0xb4, 0x00, 0x06)},
            //GET_VER_MICOM			
			{new CmdTable(0x13, 0x00, 0x07),
			 //REQUEST_SERIAL_NUMBER_WRITE
			 new CmdTable(0x1a, 0x00, 0x0e),
			 //REQUEST_SERIAL_NUMBER_READ
			 new CmdTable(0x1b, 0x00, 0x06),
			 //FPGA_FLASH_SILICON_ID_READ
			 new CmdTable(0x80, 0x00, 0x06),
			 //FPGA_FLASH_SECTOR_ERASE
			 new CmdTable(0x81, 0x00, 0x09),
			 //FPGA_FLASH_BULK_ERASE
			 new CmdTable(0x82, 0x00, 0x06),
			 //FPGA_FLASH_PAGE_PROGRAM
			 new CmdTable(0x83, 0x01, 0x09),
			 //FPGA_FLASH_PAGE_READ
			 new CmdTable(0x84, 0x00, 0x09),
			 //FPGA_FLASH_GET_CHECKSUM
			 new CmdTable(0x85, 0x00, 0x0c),
			 //DSP_FLASH_JEDEC_ID_READ
			 new CmdTable(0x90, 0x00, 0x06),
			 //DSP_FLASH_SECTOR_ERASE
			 new CmdTable(0x91, 0x00, 0x09),
			 //DSP_FLASH_BULK_ERASE
			 new CmdTable(0x92, 0x00, 0x06),
			 //DSP_FLASH_PAGE_PROGRAM
			 new CmdTable(0x93, 0x01, 0x09),
			 //DSP_FLASH_PAGE_READ
			 new CmdTable(0x94, 0x00, 0x09),
			 //DSP_FLASH_GET_CHECKSUM
			 new CmdTable(0x95, 0x00, 0x0c),
			 //CPU_FLASH_SECTOR_ERASE
			 new CmdTable(0xa1, 0x00, 0x0a),
			 //CPU_FLASH_BULK_ERASE
			 new CmdTable(0xa2, 0x00, 0x0a),
			 //CPU_FLASH_PAGE_PROGRAM
			 new CmdTable(0xa3, 0x01, 0x0a),
			 //CPU_FLASH_PAGE_READ
			 new CmdTable(0xa4, 0x00, 0x0a),
			 //CPU_FLASH_ALL_ERASE
			 new CmdTable(0xa5, 0x00, 0x06),
			 //CPU_FLASH_WORD_PROGRAM
			 new CmdTable(0xa6, 0x01, 0x0a),
			 //CPU_FLASH_PAGE_PROGRAM_AES
			 new CmdTable(0xa7, 0x01, 0x0b),
			 //CPU_FLASH_PAGE_READ_AES
			 new CmdTable(0xa8, 0x00, 0x0b),
			 //ENTER_BOOT
			 new CmdTable(0xb1, 0x00, 0x06),
			 //EXIT_BOOT
			 new CmdTable(0xb2, 0x00, 0x06),
			 //REQUEST_CPU_MODE
			 new CmdTable(0xb3, 0x00, 0x06),
			 //EEP_ROM_PAGE_PROGRAM				
			 new CmdTable(0xb8, 0x00, 0x28),
			 //EEP_ROM_PAGE_READ
			 new CmdTable(0xb9, 0x00, 0x08),
			 //EEP_ROM_WRITE
			 new CmdTable(0xca, 0x00, 0x28),
			 //EEP_ROM_READ
			 new CmdTable(0xcb, 0x00, 0x08),
			 //USER_GET_POWER_STATUS
			 new CmdTable(0x20, 0x00, 0x06),
			 //USER_SET_POWER_OFF
			 new CmdTable(0x21, 0x00, 0x07),
			 //USER_GET_SIMUKE_CODE
			 new CmdTable(0xcb, 0x00, 0x08),
			 //USB_UPDATE_ENABLE
			 new CmdTable(0x1c, 0x00, 0x07),
			 //USB_DISABLE
			 new CmdTable(0x1d, 0x00, 0x06),
			 //USB_ENABLE
			 new CmdTable(0x1e, 0x00, 0x06),
			 //GET_VER_BOOT
			 new CmdTable(0xb4, 0x00, 0x06)}
        };
        #endregion

        /// <summary>
        /// Row indexes into ComTable, chosen by GetCommandType from Config.deviceName.
        /// </summary>
        enum UWPTYPE
        {
            UWP_TYPE_URX_P41D = 0,
            UWP_TYPE_UWP_OTHER,
            UWP_TYPE_MAX
        }

        /// <summary>
        /// Collaborators built or taken once in the constructor: the form that owns the serial
        /// port, label and timers, plus wrappers for its timer, progress bar and registry access.
        /// </summary>
        readonly mainForm MainForm;
        readonly CTimer Tim;
        readonly CProgressBar ProgressBar;
        readonly DWXConfigurations Config;
        readonly CRegistry Registry;

        /// <summary>
        /// Set by UpdateUsbUWPModel once the product check passes. Its comPort is the port that the
        /// boot loader, flash and EEPROM steps open.
        /// </summary>
        DeviceInfo DeviceInfo;

        /// <summary>
        /// Byte sent as the USB_UPDATE_ENABLE parameter: 0 when UsbAccessEnable is true, 1 when it
        /// is false.
        /// </summary>
        enum UsbAccess : byte
        {
            ENABLE = 0,
            DISABLE
        }

        /// <summary>
        /// Shared instance handed out by GetInstance. The parameterless constructor is private, and
        /// the other constructor is only called from GetInstance.
        /// </summary>
        static UWPComm instance;
        UWPComm() { }
        /// <summary>
        /// Builds the helpers around the form and copies the encryption and force flags from
        /// Config. IsForceUpdate is true only when Config.force is exactly 1; the PID and USB flags
        /// start false.
        /// </summary>
        UWPComm(mainForm Form, DWXConfigurations Config)
        {
            this.MainForm = Form;
            this.Tim = new CTimer(Form);
            this.ProgressBar = new CProgressBar(Form);
            this.Config = Config;
            this.Registry = new CRegistry(Form);
            Encryption_File_Exist = Config.isFarmwareEncryption;           
            IsPIDOpened = false;
            UsbAccessEnable = false;
            IsForceUpdate = Config.force == 1;
        }

        /// <summary>
        /// Only drops the shared reference so that the next GetInstance(Form, Config) builds a
        /// fresh object; the serial port is not touched.
        /// </summary>
        public void Dispose()
        {
            if (instance != null)
            {
                instance = null;
            }
        }

        /// <summary>
        /// Creates the instance on the first call only. Later calls return the same object and
        /// ignore both arguments.
        /// </summary>
        public static UWPComm GetInstance(mainForm Form, DWXConfigurations Config)
        {
            if (instance == null)
            {
                instance = new UWPComm(Form, Config);
            }

            return instance;
        }

        /// <summary>
        /// Returns null until GetInstance(Form, Config) has run, and again after Dispose.
        /// </summary>
        public static UWPComm GetInstance()
        {
            return instance;
        }

        /// <summary>
        /// Opens the form's serial port with the given settings, closing it first if it is still
        /// open. Each pass that finds the port open closes it and waits about one second; after 10
        /// such passes the method returns false. Once the port is closed, it waits the form's open
        /// delay, applies the settings, opens the port and empties both buffers. An exception from
        /// Open propagates to the caller.
        /// </summary>
        private bool PortOpen(string PortName, int BaudRate, Parity Parity, int Retry = 0)
        {
            int cnt = 0;
            while (true)
            {
                // A closed port ends the loop at once. An open one counts a pass, then is closed
                // before the port is checked again.
                if (MainForm.serialPort.IsOpen == false)
                {
                    Tim.ComPortOpenSoftWait(Constant.cCOM_PORT_OPEN_WAIT);
                    break;
                }
                cnt++;
                if (cnt >= 10)
                {
                    return false;
                }
                PortClose();
                TimerStartAndWait(TIMEOUT_GENERAL);
            }
            // Eight data bits, one stop bit and RTS/DTR off are fixed; only the port name, baud
            // rate and parity vary with the caller and the package parameters.
            MainForm.serialPort.PortName = PortName;
            MainForm.serialPort.BaudRate = BaudRate;
            MainForm.serialPort.Parity = Parity;
            MainForm.serialPort.StopBits = StopBits.One;
            MainForm.serialPort.RtsEnable = false;
            MainForm.serialPort.DtrEnable = false;
            MainForm.serialPort.DataBits = 8;
            // A threshold of one byte lets the receive side see every byte as it arrives, which
            // fncSendBinary's polling relies on to judge partial replies.
            MainForm.serialPort.ReceivedBytesThreshold = 1;
            MainForm.serialPort.Open();
            // Both buffers are emptied right after opening, so bytes left from an earlier session
            // cannot be taken as the first reply.
            MainForm.serialPort.DiscardOutBuffer();
            MainForm.serialPort.DiscardInBuffer();
            return MainForm.serialPort.IsOpen;
        }

        /// <summary>
        /// Reopens the port with whatever settings it already has. fncSendBinary uses it to recover
        /// after a write or line error. Returns true when the port was already open.
        /// </summary>
        private bool PortOpen()
        {
            bool FunResult = true;
            if (MainForm.serialPort.IsOpen == false)
            {
                MainForm.serialPort.Open();
                FunResult = MainForm.serialPort.IsOpen;
            }
            return FunResult;
        }

        /// <summary>
        /// An already closed port is skipped, so any failure path can call this.
        /// </summary>
        private void PortClose()
        {
            if (MainForm.serialPort.IsOpen == true)
            {
                MainForm.serialPort.Close();
            }
        }

        /// <summary>
        /// Value sent by the next USB_UPDATE_ENABLE. SetUsbAccessEnable sets it and puts the old
        /// value back if the command fails.
        /// </summary>
        private bool UsbAccessEnable;

        /// <summary>
        /// Set once CheckPackageFolder has parsed the parameter text, so CPU_SECTOR lines are not
        /// added to SizeCpu a second time.
        /// </summary>
        private bool IsPIDOpened;

        /// <summary>
        /// Progress step counter shared by the update steps. UpdateUsbUWPModel resets it to 1, and
        /// each IncProgressStep call moves it toward TotalStep.
        /// </summary>
        private ushort CurrentStep;

        /// <summary>
        /// Number of progress steps the update is divided into; IncProgressStep receives it
        /// together with CurrentStep.
        /// </summary>
        readonly ushort TotalStep = 13;

        /// <summary>
        /// When true, BootPkgVersionCheck reads and logs the versions but skips the minimum-version
        /// comparison.
        /// </summary>
        private bool IsForceUpdate;

        #region Update
        /// <summary>
        /// Runs the full update on one device and returns true only when every step passes;
        /// pErrCode and CSub.LogInfo carry the failure reason, and each exit closes the log. After
        /// a failed step, the handler returns false only when the message dialog returns OK. For
        /// any other dialog result it continues with the next step.
        /// </summary>
        public bool UpdateUsbUWPModel(DeviceInfo target, string pkgFilePath, UpdateFile[] updateFile, UpdateFile[] chPlanFile, ref errCode pErrCode)
        {
            this.CurrentStep = 1;
            pErrCode = errCode.noError;
            // The log record starts fresh for this run; fromVersion is the device's reported
            // version and toVersion the package's version.
            CSub.LogInfo.date = DateTime.Now.ToString();
            CSub.LogInfo.deviceName = Config.deviceName;
            CSub.LogInfo.fromVersion = target.version;
            CSub.LogInfo.toVersion = Config.version;
            CSub.LogInfo.comPort = target.comPort;
            CSub.LogInfo.updateMethod = "";
            CSub.LogInfo.updateState = "";
            CSub.LogInfo.errorCode = errCode.noError;
            CSub.LogInfo.progressValue = 0;
            CSub.LogInfo.function = "";
            CSub.LogInfo.serialNum = target.serialNum;
            new CLog().StartLog(CSub.LogInfo, Config, GVar.LogMode);

            // Registry check that the port still belongs to a device with the configured product
            // id. It runs before any frame is sent.
            if (!this.UpdateFinalDeviceCheck(target, ref pErrCode))
            { 
                this.writeLabel(ContentAlignment.TopLeft, null); 
                CSub.LogInfo.errorCode = pErrCode;
                new CLog().EndLog(GVar.LogMode);
                return false;
            }
            // Stored before the first serial step, because the boot loader and flash methods open
            // DeviceInfo.comPort rather than taking a port argument.
            this.DeviceInfo = target;
           
            // Loads the decrypted CPU image lines from the first update entry into
            // FirmwareRscTexts.Cpu. A failure here closes the log and throws instead of returning
            // false.
            CFile Read = new CFile();
            if (Read.OpenEncryptedFile(pkgFilePath, updateFile[0].fileName, ref UWPDefine.FirmwareRscTexts.Cpu) == false)
            {
                new CLog().EndLog(GVar.LogMode);
                throw new DWXUpdaterException();
            }

            // Re-arms the power-status query for this run. USB access is then enabled with
            // USB_UPDATE_ENABLE before any other device command is sent.
            SetLastPower = true;
            //UsbAccessEnableフラグを立てＵＷＰ更新を行うので、ＣＯＭ引き渡しの後に更新を行う
            if (this.SetUsbAccessEnable(target.comPort, true) == false)
            {
                // The first USB enable failure shows FAIL without sending a disable request, since
                // USB access was not switched on.
                if (UWPMsg.SubMsg(UWPMsg.MSG.FAIL) == DialogResult.OK)
                {
                    pErrCode = errCode.er_CommunicationError;
                    CSub.LogInfo.errorCode = pErrCode;
                    this.writeLabel(ContentAlignment.TopLeft, null); 
                    if (Constant.DebugMode) CSub.subCommunicationLogWrite(Constant.LOG_TYPE.WRITE_ERROR, "UsbAccessEnable Set Failure(0x" + string.Format("{0:x}", (int)pErrCode) + ")");
                    new CLog().EndLog(GVar.LogMode);
                    return false;
                }
            }

            // The progress bar starts in marquee style, and from here each step calls
            // IncProgressStep with the shared counter.
            ProgressBar.ControlVisibleProgressBar(true);
            ProgressBar.SetProgressBarValue(0);
            ProgressBar.ControlBarStyleProgressBar((int)CSub.PROGRESS_BAR_MODE.MARQUEE);
            ProgressBar.IncProgressStep(ref CurrentStep, TotalStep);


            bool IsBootMode;
            // Asks the CPU for its mode in its own port session. The answer decides which version
            // check runs and whether the Simuke code can be read before flashing.
            if (!this.subGetIsBootMode(out IsBootMode))
            {
                this.SetUsbAccessEnable(target.comPort, false);
                if (UWPMsg.SubMsg(UWPMsg.MSG.FAIL) == DialogResult.OK)
                {
                    pErrCode = errCode.er_CommunicationError;
                    CSub.LogInfo.errorCode = pErrCode;
                    this.writeLabel(ContentAlignment.TopLeft, null); 
                    if (Constant.DebugMode) CSub.subCommunicationLogWrite(Constant.LOG_TYPE.WRITE_ERROR, "BootMode Get Failure(0x" + string.Format("{0:x}", (int)pErrCode) + ")");
                    new CLog().EndLog(GVar.LogMode);
                    return false;
                }
            }

            // Simu and IsSimukeMatched are reused after the CPU write, where the Simuke code is
            // read a second time.
            bool IsSimukeMatched;
            byte Simu = 0;
            if (!IsBootMode)
            {
                // In application mode both versions are read. The Simuke code must also match one
                // channel-plan file before anything is erased.
                if (false == this.BootPkgVersionCheck(target, UWPDefine.VERSIONTYPE.BOTH, IsBootMode, ref pErrCode))
                {
                    CSub.LogInfo.errorCode = pErrCode;
                    new CLog().EndLog(GVar.LogMode);
                    return false;
                }

                // A failed read and a code with no matching plan file both lead to the
                // DOES_NOT_SUPPORT message here.
                IsSimukeMatched = false;
                if (this.subGetSimukeCode(ref Simu))
                {
                    if (this.ConfirmSimukeCode(pkgFilePath, Simu, chPlanFile))
                    {
                        IsSimukeMatched = true;
                    }
                }

                if (IsSimukeMatched == false)
                {
                    this.SetUsbAccessEnable(target.comPort, false);
                    if (UWPMsg.SubMsg(UWPMsg.MSG.DOES_NOT_SUPPORT) == DialogResult.OK)
                    {
                        pErrCode = errCode.er_CommunicationError;
                        CSub.LogInfo.errorCode = pErrCode;
                        this.MainForm.Cursor = System.Windows.Forms.Cursors.Default;
                        ProgressBar.InitProgressBar();
                        this.writeLabel(ContentAlignment.TopLeft, null); 
                        if (Constant.DebugMode) CSub.subCommunicationLogWrite(Constant.LOG_TYPE.WRITE_ERROR, "SimukeCode Get Failure(0x" + string.Format("{0:x}", (int)pErrCode) + ")");
                        new CLog().EndLog(GVar.LogMode);
                        return false;
                    }
                }
            }
            else
            {
                // In boot mode only the boot version is read. The Simuke check happens only after
                // the CPU has been written and returned to application mode.
                if (false == this.BootPkgVersionCheck(target, UWPDefine.VERSIONTYPE.BOOT, IsBootMode, ref pErrCode))
                {
                    CSub.LogInfo.errorCode = pErrCode;
                    new CLog().EndLog(GVar.LogMode);
                    return false;
                }
            }

            // Enters the boot loader only when the CPU image has lines; the write call below runs
            // in either case.
            if (UWPDefine.FirmwareRscTexts.Cpu.Length > 0)
            {
                this.ProgressBar.IncProgressStep(ref this.CurrentStep, this.TotalStep);
                if (!this.subEnterBootLoader())
                {
                    this.SetUsbAccessEnable(target.comPort, false);
                    if (UWPMsg.SubMsg(UWPMsg.MSG.FAIL) == DialogResult.OK)
                    {
                        pErrCode = errCode.er_CommunicationError;
                        CSub.LogInfo.errorCode = pErrCode;
                        this.writeLabel(ContentAlignment.TopLeft, null);
                        if (Constant.DebugMode) CSub.subCommunicationLogWrite(Constant.LOG_TYPE.WRITE_ERROR, "BootMode Set Failure(0x" + string.Format("{0:x}", (int)pErrCode) + ")");
                        new CLog().EndLog(GVar.LogMode);
                        return false;
                    }
                }
            }

            // Programs the sectors whose EraseEnable flag is set (isBootArea false), erasing them
            // first and verifying by read-back.
            if (false == this.subWriteMainCpu_Boot(UWPDefine.FirmwareRscTexts.Cpu, ref DummyCpuFileNameForDebugMode, false))
            {
                this.SetUsbAccessEnable(target.comPort, false);
                if (UWPMsg.SubMsg(UWPMsg.MSG.FAIL) == DialogResult.OK)
                {
                    pErrCode = errCode.er_CommunicationError;
                    CSub.LogInfo.errorCode = pErrCode;
                    this.writeLabel(ContentAlignment.TopLeft, null);
                    if (Constant.DebugMode) CSub.subCommunicationLogWrite(Constant.LOG_TYPE.WRITE_ERROR, "CPU Write Failure(0x" + string.Format("{0:x}", (int)pErrCode) + ")");
                    new CLog().EndLog(GVar.LogMode);
                    return false;
                }
            }

            // Returns the CPU to application mode; the USB access, Simuke and EEPROM commands
            // below are all sent after this.
            this.ProgressBar.IncProgressStep(ref this.CurrentStep, this.TotalStep);
            if (!this.subExitBootLoader())
            {
                this.SetUsbAccessEnable(target.comPort, false);
                if (UWPMsg.SubMsg(UWPMsg.MSG.FAIL) == DialogResult.OK)
                {
                    pErrCode = errCode.er_CommunicationError;
                    CSub.LogInfo.errorCode = pErrCode;
                    this.writeLabel(ContentAlignment.TopLeft, null);
                    if (Constant.DebugMode) CSub.subCommunicationLogWrite(Constant.LOG_TYPE.WRITE_ERROR, "BootMode Set Failure(0x" + string.Format("{0:x}", (int)pErrCode) + ")");
                    new CLog().EndLog(GVar.LogMode);
                    return false;
                }
            }

            // USB access is sent again after the mode change. A failure here also sends the
            // disable request before the message.
            if (this.SetUsbAccessEnable(target.comPort, true) == false)
            {
                this.SetUsbAccessEnable(target.comPort, false);
                if (UWPMsg.SubMsg(UWPMsg.MSG.FAIL) == DialogResult.OK)
                {
                    pErrCode = errCode.er_CommunicationError;
                    CSub.LogInfo.errorCode = pErrCode;
                    this.writeLabel(ContentAlignment.TopLeft, null);
                    if (Constant.DebugMode) CSub.subCommunicationLogWrite(Constant.LOG_TYPE.WRITE_ERROR, "UsbAccessEnable Set Failure(0x" + string.Format("{0:x}", (int)pErrCode) + ")");
                    new CLog().EndLog(GVar.LogMode);
                    return false;
                }
            }

            // This read also reloads FirmwareRscTexts.RFE2P through ConfirmSimukeCode for the
            // matched code. A failed read takes the FAIL path with a communication error.
            IsSimukeMatched = false;
            if (this.subGetSimukeCode(ref Simu))
            {
                if (this.ConfirmSimukeCode(pkgFilePath, Simu, chPlanFile))
                {
                    IsSimukeMatched = true;
                }
            }
            else
            {
                this.SetUsbAccessEnable(target.comPort, false);
                if (UWPMsg.SubMsg(UWPMsg.MSG.FAIL) == DialogResult.OK)
                {
                    pErrCode = errCode.er_CommunicationError;
                    CSub.LogInfo.errorCode = pErrCode;
                    this.writeLabel(ContentAlignment.TopLeft, null);
                    if (Constant.DebugMode) CSub.subCommunicationLogWrite(Constant.LOG_TYPE.WRITE_ERROR, "SimukeCode Get Failure(0x" + string.Format("{0:x}", (int)pErrCode) + ")");
                    new CLog().EndLog(GVar.LogMode);
                    return false;
                }
            }

            // A code with no matching plan file takes the DOES_NOT_SUPPORT path, with
            // er_InvalidPackageFile as the error code.
            if (IsSimukeMatched == false)
            {
                this.SetUsbAccessEnable(target.comPort, false);
                if (UWPMsg.SubMsg(UWPMsg.MSG.DOES_NOT_SUPPORT) == DialogResult.OK)
                {
                    MainForm.Cursor = Cursors.Default;
                    pErrCode = errCode.er_InvalidPackageFile;
                    CSub.LogInfo.errorCode = pErrCode;
                    ProgressBar.InitProgressBar();
                    this.writeLabel(ContentAlignment.TopLeft, null);
                    if (Constant.DebugMode) CSub.subCommunicationLogWrite(Constant.LOG_TYPE.WRITE_ERROR, "SimukeCode Not Support(0x" + string.Format("{0:x}", Simu) + ")");
                    new CLog().EndLog(GVar.LogMode);
                    return false;
                }
            }

            // The EEPROM write runs only with a loaded image, a nonzero end address from the
            // parameters and a matched Simuke code.
            if ((UWPDefine.FirmwareRscTexts.RFE2P.Length > 0) && (this.SizeRFE2P.SectorEndAddress != 0) && (IsSimukeMatched == true))
            {
                this.ProgressBar.IncProgressStep(ref this.CurrentStep, this.TotalStep);
                if (false == this.subWriteE2P())
                {
                    this.SetUsbAccessEnable(target.comPort, false);
                    if (UWPMsg.SubMsg(UWPMsg.MSG.FAIL) == DialogResult.OK)
                    {
                        pErrCode = errCode.er_CommunicationError;
                        CSub.LogInfo.errorCode = pErrCode;
                        this.writeLabel(ContentAlignment.TopLeft, null);
                        if (Constant.DebugMode) CSub.subCommunicationLogWrite(Constant.LOG_TYPE.WRITE_ERROR, "E2P Write Failure(0x" + string.Format("{0:x}", (int)pErrCode) + ")");
                        new CLog().EndLog(GVar.LogMode);
                        return false;
                    }
                }
            }

            // Verification also needs a nonzero start address, so a range that starts at 0 is
            // written but not read back.
            if ((UWPDefine.FirmwareRscTexts.RFE2P.Length > 0) && (this.SizeRFE2P.SectorStartAddress != 0) && (this.SizeRFE2P.SectorEndAddress != 0) && (IsSimukeMatched == true))
            {
                this.ProgressBar.IncProgressStep(ref this.CurrentStep, this.TotalStep);
                if (false == this.subReadE2P())
                {
                    this.SetUsbAccessEnable(target.comPort, false);
                    if (UWPMsg.SubMsg(UWPMsg.MSG.FAIL) == DialogResult.OK)
                    {
                        pErrCode = errCode.er_CommunicationError;
                        CSub.LogInfo.errorCode = pErrCode;
                        this.writeLabel(ContentAlignment.TopLeft, null);
                        if (Constant.DebugMode) CSub.subCommunicationLogWrite(Constant.LOG_TYPE.WRITE_ERROR, "E2P Read Failure(0x" + string.Format("{0:x}", (int)pErrCode) + ")");
                        new CLog().EndLog(GVar.LogMode);
                        return false;
                    }
                }
            }

            // One more boot loader enter and exit follows the EEPROM steps. Each uses its own port
            // session and the same failure handling as before.
            this.ProgressBar.IncProgressStep(ref this.CurrentStep, this.TotalStep);

            if (false == this.subEnterBootLoader())
            {
                this.SetUsbAccessEnable(target.comPort, false);
                if (UWPMsg.SubMsg(UWPMsg.MSG.FAIL) == DialogResult.OK)
                {
                    pErrCode = errCode.er_CommunicationError;
                    CSub.LogInfo.errorCode = pErrCode;
                    this.writeLabel(ContentAlignment.TopLeft, null);
                    if (Constant.DebugMode) CSub.subCommunicationLogWrite(Constant.LOG_TYPE.WRITE_ERROR, "BootMode Set Failure(0x" + string.Format("{0:x}", (int)pErrCode) + ")");
                    new CLog().EndLog(GVar.LogMode);
                    return false;
                }
            }

            this.ProgressBar.IncProgressStep(ref this.CurrentStep, this.TotalStep);
            if (!this.subExitBootLoader())
            {
                this.SetUsbAccessEnable(target.comPort, false);
                if (UWPMsg.SubMsg(UWPMsg.MSG.FAIL) == DialogResult.OK)
                {
                    pErrCode = errCode.er_CommunicationError;
                    CSub.LogInfo.errorCode = pErrCode;
                    this.writeLabel(ContentAlignment.TopLeft, null);
                    if (Constant.DebugMode) CSub.subCommunicationLogWrite(Constant.LOG_TYPE.WRITE_ERROR, "BootMode Set Failure(0x" + string.Format("{0:x}", (int)pErrCode) + ")");
                    new CLog().EndLog(GVar.LogMode);
                    return false;
                }
            }

            // Last device command: sends USB_UPDATE_ENABLE with the disable value.
            if (false == this.SetUsbAccessEnable(target.comPort, false))
            {
                if (UWPMsg.SubMsg(UWPMsg.MSG.FAIL) == DialogResult.OK)
                {
                    pErrCode = errCode.er_CommunicationError;
                    this.writeLabel(ContentAlignment.TopLeft, null);
                    if (Constant.DebugMode) CSub.subCommunicationLogWrite(Constant.LOG_TYPE.WRITE_ERROR, "UsbAccessEnable Set Failure(0x" + string.Format("{0:x}", (int)pErrCode) + ")");
                    new CLog().EndLog(GVar.LogMode);
                    return false;
                }
            }

            // The success path resets the progress bar, cursor and label before closing the log.
            this.ProgressBar.InitProgressBar();
            this.MainForm.Cursor = System.Windows.Forms.Cursors.Default;
            this.writeLabel(ContentAlignment.TopLeft, null);
            new CLog().EndLog(GVar.LogMode);

            return true;
        }
        #endregion

        #region BootPkgVersionCheck
        /// <summary>
        /// Reads the device versions and, unless forced, refuses the update when the boot version
        /// or the package version is below UPDATE_AVAILABLE_VERSION. On a failed version read
        /// pErrCode is er_CommunicationError; on a version that is too low it is
        /// er_UnavailableVersionError. Before every false return the USB access disable request is
        /// sent.
        /// </summary>
        private bool BootPkgVersionCheck(DeviceInfo target, UWPDefine.VERSIONTYPE versionType, bool IsBootMode, ref errCode pErrCode)
        {
            string StrVersion = "";
            // In boot mode GET_VER_BOOT fills StrBootVersion. Otherwise GetVersion fills
            // StrComVersion, and also StrBootVersion for BOTH or BOOT.
            if (!(IsBootMode ? this.subGetBootVersion(target.comPort) : this.GetVersion(target.comPort, ref StrVersion, versionType)))
            {
                this.SetUsbAccessEnable(target.comPort, false);
                pErrCode = errCode.er_CommunicationError;
                if (UWPMsg.SubMsg(UWPMsg.MSG.FAIL) == DialogResult.OK)
                {
                    if (Constant.DebugMode) CSub.subCommunicationLogWrite(Constant.LOG_TYPE.WRITE_ERROR, "Boot Version Get Failure(0x" + string.Format("{0:x}", (int)pErrCode) + ")");
                }
                this.writeLabel(ContentAlignment.TopLeft, null);
                return false;
            }


            {
                // Debug log line; '---' marks a version this call did not read.
                string LogData = "";
                switch (versionType)
                {
                    case UWPDefine.VERSIONTYPE.APL:
                        LogData = string.Format("UWP Update Start Boot FirmVersion : {0} CPU FirmVersion : {1}", "---", this.StrComVersion);
                        break;
                    case UWPDefine.VERSIONTYPE.BOOT:
                        LogData = string.Format("UWP Update Start Boot FirmVersion : {0} CPU FirmVersion : {1}", this.StrBootVersion, "---");
                        break;
                    case UWPDefine.VERSIONTYPE.BOTH:
                        LogData = string.Format("UWP Update Start Boot FirmVersion : {0} CPU FirmVersion : {1}", this.StrBootVersion, this.StrComVersion);
                        break;
                }
                if (Constant.DebugMode) CSub.subCommunicationLogWrite(Constant.LOG_TYPE.WRITE_STRING, LogData);
            }

            // Inside this block the exception only jumps to the shared cleanup in the catch below;
            // it does not leave the method.
            if (!IsForceUpdate)
            {
                try
                {
                    string[] verArray;
                    // Keeps the major part plus the first three minor characters and compares them
                    // as strings. '1.0105' becomes '1.010', which equals UPDATE_AVAILABLE_VERSION
                    // and is allowed; '1.0095' becomes '1.009' and is refused.
                    verArray = this.StrBootVersion.Split('.');
                    //マイナー番号下１ケタ切り捨て
                    if ((verArray[0] + "." + verArray[1].Substring(0, 3)).CompareTo(UPDATE_AVAILABLE_VERSION) < 0)
                    {
                        pErrCode = errCode.er_UnavailableVersionError;
                        if (Constant.DebugMode) CSub.subCommunicationLogWrite(Constant.LOG_TYPE.WRITE_ERROR, "Unavailable Boot Version : " + this.StrBootVersion);
                        throw new DWXUpdaterException();
                    }

                    // The package version from Config gets the same truncation and comparison as
                    // the device boot version.
                    verArray = this.Config.version.Split('.');
                    //マイナー番号下１ケタ切り捨て
                    if ((verArray[0] + "." + verArray[1].Substring(0, 3)).CompareTo(UPDATE_AVAILABLE_VERSION) < 0)
                    {
                        pErrCode = errCode.er_UnavailableVersionError;
                        if (Constant.DebugMode) CSub.subCommunicationLogWrite(Constant.LOG_TYPE.WRITE_ERROR, "Unavailable Package Version : " + this.Config.version);
                        throw new DWXUpdaterException();
                    }
                }
                catch (DWXUpdaterException)
                {
                    // Tries to switch USB access off. If that fails, the error code becomes
                    // er_CommunicationError, replacing the version error.
                    if (!this.SetUsbAccessEnable(target.comPort, false))
                    {
                        pErrCode = errCode.er_CommunicationError;
                        if (UWPMsg.SubMsg(UWPMsg.MSG.FAIL) == DialogResult.OK)
                        {
                            if (Constant.DebugMode) CSub.subCommunicationLogWrite(Constant.LOG_TYPE.WRITE_ERROR, "UsbAccessEnable Set Failure(0x" + string.Format("{0:x}", (int)pErrCode) + ")");
                        }
                    }

                    this.writeLabel(ContentAlignment.TopLeft, null);

                    return false;
                }
            }
            return true;
        }
        #endregion

        #region UpdateFinalDeviceCheck
        /// <summary>
        /// Succeeds only when CRegistry confirms Config.productId for the port; pErrCode is passed
        /// through to that check.
        /// </summary>
        private bool UpdateFinalDeviceCheck(DeviceInfo target, ref errCode pErrCode)
        {
            if (!this.Registry.CheckProductId(target.comPort, Config.productId, ref pErrCode))
            {
                return false;
            }
            return true;
        }
        #endregion
       
        #region core
        /// <summary>
        /// Writes one complete frame and waits for its reply, trying at most MaxRetry (5) times.
        /// Returns RX_RESULT_SUCCSESS on ACK and RX_RESULT_NAK on any of the four NAK codes. It
        /// returns RX_RESULT_TIMEOUT otherwise, including after a serial line error. The reply
        /// stays in GVar.RxBuffer for fncSendCommand to decode. A 3000 ms sector erase waits until
        /// the WAIT timer reaches 3000 / 1000 = 3.
        /// </summary>
        private int fncSendBinary(ref byte[] bin, int timerWaitValue)
        {
            Int16 retryCount = 0;

            int RetCode = (int)E_RECV_RESULT.RX_RESULT_TIMEOUT;
            // retryCount only grows on a failed write or a timeout. A bad reply resends without
            // using up an attempt.
            while (retryCount < MaxRetry)
            {
                bool loop = false;
                // The loop below only reads GVar.RxBuffer and GVar.RxReceivedIndex. Pumping window
                // messages lets those values change while it waits.
                Application.DoEvents();
                GVar.ComStatus = (int)stComStatus.RxEventInit;

                try
                {
                    // The buffers are emptied before each write, so bytes from an earlier or
                    // failed exchange cannot be read as this reply.
                    clearRxBuffer();
                    MainForm.serialPort.DiscardOutBuffer();
                    MainForm.serialPort.DiscardInBuffer();
                    MainForm.serialPort.Write(bin, 0, bin.Length);
                }
                catch
                {
                    // A failed write closes and reopens the port with a pause of about one second
                    // on each side, and counts as one attempt. A failed reopen is logged and
                    // leaves the port closed for the next attempt.
                    TimerStartAndWait(TIMEOUT_GENERAL);
                    PortClose();
                    TimerStartAndWait(TIMEOUT_GENERAL);
                    try
                    {
                        PortOpen();
                    }
                    catch (Exception e)
                    {
                        PortClose();

                        if (Constant.DebugMode) CSub.subCommunicationLogWrite(Constant.LOG_TYPE.WRITE_ERROR, e.ToString());
                    }

                    retryCount++;
                    RetCode = (int)E_RECV_RESULT.RX_RESULT_TIMEOUT;
                    continue;
                }

                // Provisional expected length, used until the reply's own length bytes arrive.
                GVar.ReadRequestByteCount = 1000;

                this.TimerStart();

                do
                {
                    Application.DoEvents();
                    // Nothing is judged until four bytes are in, since bytes 2 and 3 hold the
                    // length. The checks run in order: STX first, the full length received, the
                    // length within the buffer, ETX at the last position, and all received bytes
                    // summing to 0 mod 256. Only then is byte 4 read as ACK or NAK.
                    if (GVar.RxReceivedIndex >= 4)
                    {
                        if (GVar.RxBuffer[0] == DEF_STX)
                        {
                            GVar.ReadRequestByteCount = (uint)((GVar.RxBuffer[(int)CmdINDEX.LENGTH_HG] * 256) + (GVar.RxBuffer[(int)CmdINDEX.LENGTH_LO]));
                            // A partial reply leaves ComStatus at RxEventInit, so the loop keeps
                            // waiting until the rest arrives or the timer runs out.
                            if (GVar.RxReceivedIndex >= GVar.ReadRequestByteCount)
                            {
                                // A length larger than the shared buffer can never be checked, so
                                // it is treated as bad data instead of waiting.
                                if (GVar.ReadRequestByteCount <= GVar.RxBuffer.Length)
                                {
                                    if (GVar.RxBuffer[GVar.ReadRequestByteCount - 1] == DEF_ETX)
                                    {
                                        Int32 sum;

                                        sum = 0;
                                        for (int i = 0; i < GVar.RxReceivedIndex; i++)
                                        {
                                            sum += GVar.RxBuffer[i];
                                        }

                                        // The sender's checksum makes the byte sum a multiple of
                                        // 256. The seven-byte reply 02 B1 00 07 00 43 03 sums to
                                        // 0x100, so (sum & 0xff) == 0.
                                        if ((sum & 0xff) == 0)
                                        {
                                            // Only DEF_ACK counts as success. The four listed NAK
                                            // codes are reported as NAK, and any other value there
                                            // counts as bad data.
                                            switch (GVar.RxBuffer[(int)CmdINDEX.ACK_NAK])
                                            {
                                                case DEF_ACK:
                                                    GVar.ComStatus = (int)stComStatus.RxEventFin;
                                                    break;
                                                case DEF_NAK_GENE:
                                                case DEF_NAK_CHKSUM:
                                                case DEF_NAK_PARA:
                                                case DEF_NAK_NOTSUPPORT:
                                                    GVar.ComStatus = (int)stComStatus.RxEventNak;
                                                    break;
                                                default:
                                                    GVar.ComStatus = (int)stComStatus.RxEventErrorData;
                                                    break;
                                            }
                                        }
                                        else
                                        {
                                            GVar.ComStatus = (int)stComStatus.RxEventErrorData;
                                        }
                                    }
                                    else
                                    {
                                        GVar.ComStatus = (int)stComStatus.RxEventErrorData;
                                    }
                                }
                                else
                                {
                                    GVar.ComStatus = (int)stComStatus.RxEventErrorData;
                                }
                            }
                        }
                        else
                        {
                            GVar.ComStatus = (int)stComStatus.RxEventErrorData;
                        }
                    }

                    // This test runs after the reply checks on each pass. A reply that completes
                    // on the pass where the limit is reached is still recorded as a timeout.
                    if (Tim.GetTimerValue(E_TIMER_ID.WAIT) >= (timerWaitValue / TIMEOUT_GENERAL))
                    {
                        GVar.ComStatus = (int)stComStatus.RxEventTout;
                    }
                } while (GVar.ComStatus == (int)stComStatus.RxEventInit);

                // Only ACK, NAK and line errors end the attempts. A timeout counts one retry,
                // while bad data or any other state resends without counting one.
                switch (GVar.ComStatus)
                {
                    case (int)stComStatus.RxEventFin:
                        RetCode = (int)E_RECV_RESULT.RX_RESULT_SUCCSESS;
                        this.Tim.StopTimer(E_TIMER_ID.WAIT);
                        // Restored to uint.MaxValue after a decided reply, the same parked value
                        // clearRxBuffer sets.
                        GVar.ReadRequestByteCount = uint.MaxValue;
                        loop = true;
                        break;
                    case (int)stComStatus.RxEventNak:
                        RetCode = (int)E_RECV_RESULT.RX_RESULT_NAK;
                        this.Tim.StopTimer(E_TIMER_ID.WAIT);
                        GVar.ReadRequestByteCount = uint.MaxValue;
                        loop = true;
                        break;
                    // Bad data stops the timer and logs the state, then the outer loop sends the
                    // same frame again.
                    case (int)stComStatus.RxEventErrorData:
                        this.Tim.StopTimer(E_TIMER_ID.WAIT);
                        GVar.ReadRequestByteCount = uint.MaxValue;
                        if (Constant.DebugMode) CSub.subCommunicationLogWrite(Constant.LOG_TYPE.WRITE_STRING, "GVar.ComStatus = " + GVar.ComStatus.ToString());
                        break;
                    case (int)stComStatus.RxEventErrorOVERRUN:
                    case (int)stComStatus.RxEventErrorFrame:
                    case (int)stComStatus.RxEventErrorParity:
                    case (int)stComStatus.RxEventErrorReceive:
                    case (int)stComStatus.RxEventErrorOther:
                        this.Tim.StopTimer(E_TIMER_ID.WAIT);
                        if (Constant.DebugMode) CSub.subCommunicationLogWrite(Constant.LOG_TYPE.WRITE_ERROR, "OVERRUN");
                        // Keeps trying to reopen until the port reports open, with about one
                        // second before and after each close. The result after a line error is
                        // RX_RESULT_TIMEOUT, since RetCode was not changed.
                        while (!MainForm.serialPort.IsOpen)
                        {
                            try
                            {
                                TimerStartAndWait(TIMEOUT_GENERAL);
                                PortClose();
                                TimerStartAndWait(TIMEOUT_GENERAL);
                                try
                                {
                                    PortOpen();
                                }
                                catch (Exception e)
                                {
                                    if (Constant.DebugMode) CSub.subCommunicationLogWrite(Constant.LOG_TYPE.WRITE_ERROR, e.ToString());
                                }
                            }
                            catch (Exception e)
                            {
                                if (Constant.DebugMode) CSub.subCommunicationLogWrite(Constant.LOG_TYPE.WRITE_ERROR, e.ToString());
                            }
                        }
                        GVar.ReadRequestByteCount = uint.MaxValue;
                        loop = true;
                        if (Constant.DebugMode) CSub.subCommunicationLogWrite(Constant.LOG_TYPE.WRITE_STRING, "GVar.ComStatus = " + GVar.ComStatus.ToString());
                        break;
                    // Each timeout uses one of the MaxRetry attempts. After the fifth, the loop
                    // ends with RetCode still RX_RESULT_TIMEOUT.
                    case (int)stComStatus.RxEventTout:
                        this.Tim.StopTimer(E_TIMER_ID.WAIT);
                        retryCount++;
                        if (Constant.DebugMode) CSub.subCommunicationLogWrite(Constant.LOG_TYPE.WRITE_STRING, "GVar.ComStatus = " + GVar.ComStatus.ToString());
                        break;
                    default:
                        this.Tim.StopTimer(E_TIMER_ID.WAIT);
                        if (Constant.DebugMode) CSub.subCommunicationLogWrite(Constant.LOG_TYPE.WRITE_STRING, "GVar.ComStatus = " + GVar.ComStatus.ToString());
                        break;
                }

                if (loop)
                {
                    break;
                }
            }

            return RetCode;
        }

        /// <summary>
        /// Builds the request for SendCommand, sends it through fncSendBinary and, on success,
        /// copies reply data into RomData or fields. SectorIndex and PageIndex select the RomData
        /// page whose address and data go into the address, program and read commands. Commands
        /// that use neither accept a null RomData. Returns the RX_RESULT code; a NOTSUPPORT NAK to
        /// USB_UPDATE_ENABLE is turned into success.
        /// </summary>
        private int fncSendCommand(COMMAND SendCommand, int SectorIndex, int PageIndex, ref UWPDefine.stSectorData[] RomData)
        {
            // Picks the ComTable row on every call, so a change of Config.deviceName takes effect
            // with the next frame.
            int CommandTypeIndex = this.GetCommandType();
            // The buffer has exactly the table length, so the parameters written below plus the
            // checksum and ETX must fill it. ENTER_BOOT, for example, is 6 bytes: 4 header bytes,
            // the checksum at index 4 and ETX at 5.
            byte[] FlashData = new byte[ComTable[CommandTypeIndex, (int)SendCommand].Length];
            int RetCode = (int)E_RECV_RESULT.RX_RESULT_TIMEOUT;

            #region Variable set
            int Index;
            Index = 0;
            // Index tracks the next free byte, so after the header it is 4, the first parameter
            // position.
            FlashData[(int)CmdINDEX.STX] = DEF_STX;
            Index++;
            FlashData[(int)CmdINDEX.COMMAND] = ComTable[CommandTypeIndex, (int)SendCommand].CmdCode;
            Index++;
            FlashData[(int)CmdINDEX.LENGTH_HG] = ComTable[CommandTypeIndex, (int)SendCommand].CmdLengthH;
            Index++;
            FlashData[(int)CmdINDEX.LENGTH_LO] = ComTable[CommandTypeIndex, (int)SendCommand].CmdLengthL;
            Index++;
            #endregion

            #region Command TimerValue
            // Each case appends its parameters after the header and sets the timeout handed to
            // fncSendBinary. Addresses go out big-endian, three bytes for FPGA and DSP and four
            // for the CPU, so 0x00123456 becomes 00 12 34 56. Cases without an Interval
            // assignment, and commands without a case such as USER_GET_POWER_STATUS, reuse the
            // last Interval set.
            switch (SendCommand)
            {
                case COMMAND.FPGA_FLASH_SILICON_ID_READ:
                case COMMAND.DSP_FLASH_JEDEC_ID_READ:
                    MainForm.TimWait.Interval = TIMEOUT_GENERAL;
                    break;
                case COMMAND.DSP_FLASH_PAGE_PROGRAM:
                    // FPGA and DSP page data pass through CSub.ChangeMsbLsb byte by byte. Their
                    // page reads use the same call, so SendData and ReadData are compared in the
                    // same form.
                    FlashData[Index] = (byte)((RomData[SectorIndex].PageData[PageIndex].PageStartAddress & 0xff0000) / 0x10000);
                    Index++;
                    FlashData[Index] = (byte)((RomData[SectorIndex].PageData[PageIndex].PageStartAddress & 0xff00) / 0x100);
                    Index++;
                    FlashData[Index] = (byte)((RomData[SectorIndex].PageData[PageIndex].PageStartAddress & 0xff) / 0x1);
                    Index++;
                    foreach (short SendData in RomData[SectorIndex].PageData[PageIndex].SendData)
                    {
                        FlashData[Index] = CSub.ChangeMsbLsb((byte)SendData);
                        Index++;
                    }
                    MainForm.TimWait.Interval = TIMEOUT_GENERAL;
                    break;
                case COMMAND.FPGA_FLASH_PAGE_PROGRAM:
                    FlashData[Index] = (byte)((RomData[SectorIndex].PageData[PageIndex].PageStartAddress & 0xff0000) / 0x10000);
                    Index++;
                    FlashData[Index] = (byte)((RomData[SectorIndex].PageData[PageIndex].PageStartAddress & 0xff00) / 0x100);
                    Index++;
                    FlashData[Index] = (byte)((RomData[SectorIndex].PageData[PageIndex].PageStartAddress & 0xff) / 0x1);
                    Index++;
                    foreach (short SendData in RomData[SectorIndex].PageData[PageIndex].SendData)
                    {
                        FlashData[Index] = CSub.ChangeMsbLsb((byte)SendData);
                        Index++;
                    }
                    MainForm.TimWait.Interval = TIMEOUT_GENERAL;
                    break;
                // Page reads send only the page address; the data comes back in the reply and is
                // copied below.
                case COMMAND.FPGA_FLASH_PAGE_READ:
                case COMMAND.DSP_FLASH_PAGE_READ:
                    FlashData[Index] = (byte)((RomData[SectorIndex].PageData[PageIndex].PageStartAddress & 0xff0000) / 0x10000);
                    Index++;
                    FlashData[Index] = (byte)((RomData[SectorIndex].PageData[PageIndex].PageStartAddress & 0xff00) / 0x100);
                    Index++;
                    FlashData[Index] = (byte)((RomData[SectorIndex].PageData[PageIndex].PageStartAddress & 0xff) / 0x1);
                    Index++;
                    MainForm.TimWait.Interval = TIMEOUT_GENERAL;
                    break;
                // Sector erase takes the sector's start address and gets the 3000 ms limit, longer
                // than a single page operation.
                case COMMAND.FPGA_FLASH_SECTOR_ERASE:
                case COMMAND.DSP_FLASH_SECTOR_ERASE:
                    FlashData[Index] = (byte)((RomData[SectorIndex].SectorStartAddress & 0xff0000) / 0x10000);
                    Index++;
                    FlashData[Index] = (byte)((RomData[SectorIndex].SectorStartAddress & 0xff00) / 0x100);
                    Index++;
                    FlashData[Index] = (byte)((RomData[SectorIndex].SectorStartAddress & 0xff) / 0x1);
                    Index++;
                    MainForm.TimWait.Interval = TIMEOUT_SECTOR_ERASE;
                    break;
                case COMMAND.FPGA_FLASH_BULK_ERASE:
                case COMMAND.DSP_FLASH_BULK_ERASE:
                    MainForm.TimWait.Interval = TIMEOUT_BULK_ERASE;
                    break;
                case COMMAND.FPGA_FLASH_GET_CHECKSUM:
                    // Checksum range: start 0x000000, end SizeFpga.Rom - 1. For a Rom of 0x200000
                    // the end bytes are 1F FF FF.
                    FlashData[Index] = 0;
                    Index++;
                    FlashData[Index] = 0;
                    Index++;
                    FlashData[Index] = 0;
                    Index++;
                    FlashData[Index] = (byte)(((SizeFpga.Rom - 1) & 0xff0000) / 0x10000);
                    Index++;
                    FlashData[Index] = (byte)(((SizeFpga.Rom - 1) & 0xff00) / 0x100);
                    Index++;
                    FlashData[Index] = (byte)(((SizeFpga.Rom - 1) & 0xff) / 0x1);
                    Index++;
                    MainForm.TimWait.Interval = TIMEOUT_GENERAL;
                    break;
                case COMMAND.DSP_FLASH_GET_CHECKSUM:
                    FlashData[Index] = 0;
                    Index++;
                    FlashData[Index] = 0;
                    Index++;
                    FlashData[Index] = 0;
                    Index++;
                    FlashData[Index] = (byte)(((SizeDsp.Rom - 1) & 0xff0000) / 0x10000);
                    Index++;
                    FlashData[Index] = (byte)(((SizeDsp.Rom - 1) & 0xff00) / 0x100);
                    Index++;
                    FlashData[Index] = (byte)(((SizeDsp.Rom - 1) & 0xff) / 0x1);
                    Index++;
                    MainForm.TimWait.Interval = TIMEOUT_GENERAL;
                    break;
                case COMMAND.CPU_FLASH_BULK_ERASE:
                    // The bulk erase uses the selected sector's start address, while
                    // CPU_FLASH_SECTOR_ERASE below uses the first page address of its sector.
                    FlashData[Index] = (byte)((RomData[SectorIndex].SectorStartAddress & 0xff000000) / 0x1000000);
                    Index++;
                    FlashData[Index] = (byte)((RomData[SectorIndex].SectorStartAddress & 0xff0000) / 0x10000);
                    Index++;
                    FlashData[Index] = (byte)((RomData[SectorIndex].SectorStartAddress & 0xff00) / 0x100);
                    Index++;
                    FlashData[Index] = (byte)((RomData[SectorIndex].SectorStartAddress & 0xff) / 0x1);
                    Index++;
                    MainForm.TimWait.Interval = TIMEOUT_CPU_BULK_ERASE;
                    break;
                case COMMAND.CPU_FLASH_SECTOR_ERASE:
                    // The caller passes page 0, so this is the first page address of the sector to
                    // be erased again.
                    FlashData[Index] = (byte)((RomData[SectorIndex].PageData[PageIndex].PageStartAddress & 0xff000000) / 0x1000000);
                    Index++;
                    FlashData[Index] = (byte)((RomData[SectorIndex].PageData[PageIndex].PageStartAddress & 0xff0000) / 0x10000);
                    Index++;
                    FlashData[Index] = (byte)((RomData[SectorIndex].PageData[PageIndex].PageStartAddress & 0xff00) / 0x100);
                    Index++;
                    FlashData[Index] = (byte)((RomData[SectorIndex].PageData[PageIndex].PageStartAddress & 0xff) / 0x1);
                    Index++;
                    MainForm.TimWait.Interval = TIMEOUT_CPU_SECTOR_ERASE;
                    break;
                case COMMAND.CPU_FLASH_PAGE_PROGRAM:
                    FlashData[Index] = (byte)((RomData[SectorIndex].PageData[PageIndex].PageStartAddress & 0xff000000) / 0x1000000);
                    Index++;
                    FlashData[Index] = (byte)((RomData[SectorIndex].PageData[PageIndex].PageStartAddress & 0xff0000) / 0x10000);
                    Index++;
                    FlashData[Index] = (byte)((RomData[SectorIndex].PageData[PageIndex].PageStartAddress & 0xff00) / 0x100);
                    Index++;
                    FlashData[Index] = (byte)((RomData[SectorIndex].PageData[PageIndex].PageStartAddress & 0xff) / 0x1);
                    Index++;
                    foreach (short SendData in RomData[SectorIndex].PageData[PageIndex].SendData)
                    {
                        FlashData[Index] = (byte)SendData;
                        Index++;
                    }
                    MainForm.TimWait.Interval = TIMEOUT_CPU_PAGE_PROGRAM;
                    break;
                case COMMAND.CPU_FLASH_PAGE_PROGRAM_AES:
                    // The AES variants put a one-byte encryption flag before the address. Their
                    // table lengths are one byte longer than the plain CPU commands to make room
                    // for it.
                    FlashData[Index] = (byte)UWPDefine.AES256ENCRYTION.ON;
                    Index++;
                    FlashData[Index] = (byte)((RomData[SectorIndex].PageData[PageIndex].PageStartAddress & 0xff000000) / 0x1000000);
                    Index++;
                    FlashData[Index] = (byte)((RomData[SectorIndex].PageData[PageIndex].PageStartAddress & 0xff0000) / 0x10000);
                    Index++;
                    FlashData[Index] = (byte)((RomData[SectorIndex].PageData[PageIndex].PageStartAddress & 0xff00) / 0x100);
                    Index++;
                    FlashData[Index] = (byte)((RomData[SectorIndex].PageData[PageIndex].PageStartAddress & 0xff) / 0x1);
                    Index++;
                    foreach (short SendData in RomData[SectorIndex].PageData[PageIndex].SendData)
                    {
                        FlashData[Index] = (byte)SendData;
                        Index++;
                    }
                    MainForm.TimWait.Interval = TIMEOUT_CPU_PAGE_PROGRAM_AES;
                    break;
                case COMMAND.CPU_FLASH_WORD_PROGRAM:
                    FlashData[Index] = (byte)((RomData[SectorIndex].PageData[PageIndex].PageStartAddress & 0xff000000) / 0x1000000);
                    Index++;
                    FlashData[Index] = (byte)((RomData[SectorIndex].PageData[PageIndex].PageStartAddress & 0xff0000) / 0x10000);
                    Index++;
                    FlashData[Index] = (byte)((RomData[SectorIndex].PageData[PageIndex].PageStartAddress & 0xff00) / 0x100);
                    Index++;
                    FlashData[Index] = (byte)((RomData[SectorIndex].PageData[PageIndex].PageStartAddress & 0xff) / 0x1);
                    Index++;
                    foreach (short SendData in RomData[SectorIndex].PageData[PageIndex].SendData)
                    {
                        FlashData[Index] = (byte)SendData;
                        Index++;
                    }
                    MainForm.TimWait.Interval = TIMEOUT_CPU_WORD_PROGRAM;
                    break;
                case COMMAND.CPU_FLASH_PAGE_READ:
                    FlashData[Index] = (byte)((RomData[SectorIndex].PageData[PageIndex].PageStartAddress & 0xff000000) / 0x1000000);
                    Index++;
                    FlashData[Index] = (byte)((RomData[SectorIndex].PageData[PageIndex].PageStartAddress & 0xff0000) / 0x10000);
                    Index++;
                    FlashData[Index] = (byte)((RomData[SectorIndex].PageData[PageIndex].PageStartAddress & 0xff00) / 0x100);
                    Index++;
                    FlashData[Index] = (byte)((RomData[SectorIndex].PageData[PageIndex].PageStartAddress & 0xff) / 0x1);
                    Index++;
                    MainForm.TimWait.Interval = TIMEOUT_GENERAL;
                    break;
                case COMMAND.CPU_FLASH_PAGE_READ_AES:
                    FlashData[Index] = (byte)UWPDefine.AES256ENCRYTION.ON;
                    Index++;
                    FlashData[Index] = (byte)((RomData[SectorIndex].PageData[PageIndex].PageStartAddress & 0xff000000) / 0x1000000);
                    Index++;
                    FlashData[Index] = (byte)((RomData[SectorIndex].PageData[PageIndex].PageStartAddress & 0xff0000) / 0x10000);
                    Index++;
                    FlashData[Index] = (byte)((RomData[SectorIndex].PageData[PageIndex].PageStartAddress & 0xff00) / 0x100);
                    Index++;
                    FlashData[Index] = (byte)((RomData[SectorIndex].PageData[PageIndex].PageStartAddress & 0xff) / 0x1);
                    Index++;
                    MainForm.TimWait.Interval = TIMEOUT_GENERAL;
                    break;
                // Copies the 34-byte E2PData prepared by subWriteE2P: two address bytes and 32
                // data bytes. With the header, checksum and ETX this makes the 0x28 = 40-byte
                // frame.
                case COMMAND.EEP_ROM_WRITE:
                    foreach (byte data in this.E2PData)
                    {
                        FlashData[Index] = data;
                        Index++;
                    }
                    MainForm.TimWait.Interval = TIMEOUT_GENERAL;
                    break;
                // Address bytes come from fields that the caller sets before each read.
                case COMMAND.EEP_ROM_READ:
                    FlashData[Index] = this.E2PAdrsMSB;
                    Index++;
                    FlashData[Index] = this.E2PAdrsLSB;
                    Index++;
                    MainForm.TimWait.Interval = TIMEOUT_GENERAL;
                    break;
                case COMMAND.ENTER_BOOT:
                case COMMAND.EXIT_BOOT:
                case COMMAND.REQUEST_CPU_MODE:
                    MainForm.TimWait.Interval = TIMEOUT_GENERAL;
                    break;
                case COMMAND.GET_VER_MICOM:
                    // The one parameter byte tells the device which version to report;
                    // subGetVersion sets VersionType before the call.
                    FlashData[Index] = this.VersionType;
                    Index++;
                    MainForm.TimWait.Interval = TIMEOUT_GENERAL;
                    break;
                case COMMAND.USER_SET_POWER_OFF:
                    FlashData[Index] = 0x00;
                    Index++;
                    break;
                // Two fixed parameter bytes, in the positions EEP_ROM_READ uses for its address;
                // the code table gives both commands the same command byte.
                case COMMAND.USER_GET_SIMUKE_CODE:
                    FlashData[Index] = 0x02;
                    Index++;
                    FlashData[Index] = 0x20;
                    Index++;
                    MainForm.TimWait.Interval = TIMEOUT_GENERAL;
                    break;
                // Each character of StrSerialNumber becomes one byte. The 14-byte frame leaves
                // room for exactly 8, so the string must be 8 characters long.
                case COMMAND.REQUEST_SERIAL_NUMBER_WRITE:
                    foreach (char data in this.StrSerialNumber.ToCharArray())
                    {
                        FlashData[Index] = (byte)data;
                        Index++;
                    }
                    MainForm.TimWait.Interval = TIMEOUT_GENERAL;
                    break;
                case COMMAND.REQUEST_SERIAL_NUMBER_READ:
                    MainForm.TimWait.Interval = TIMEOUT_GENERAL;
                    break;
                // The parameter mirrors UsbAccessEnable, as set by SetUsbAccessEnable just before
                // the call.
                case COMMAND.USB_UPDATE_ENABLE:
                    MainForm.TimWait.Interval = TIMEOUT_GENERAL;
                    if (this.UsbAccessEnable)
                    {
                        FlashData[Index] = (byte)UsbAccess.ENABLE;
                        Index++;
                    }
                    else
                    {
                        FlashData[Index] = (byte)UsbAccess.DISABLE;
                        Index++;
                    }
                    break;
                case COMMAND.GET_VER_BOOT:
                    MainForm.TimWait.Interval = TIMEOUT_GENERAL;
                    break;
            }
            #endregion

            // Index now points just past the last parameter: the checksum goes there and ETX after
            // it. The sum covers the whole frame while the checksum slot is still 0. For 02 B1 00
            // 06 __ 03 the sum is 0xBC, so the checksum is 0x44.
            FlashData[Index + 1] = DEF_ETX;
            int i, sum;
            sum = 0;
            for (i = 0; i < FlashData.Length; i++)
            {
                sum += FlashData[i];
            }
            // 256 - (sum & 0xff) makes the total a multiple of 256. A sum already ending in 00
            // gives 256, which the byte cast stores as 0.
            sum = 256 - (sum & 0xff);
            FlashData[Index] = (byte)(sum & 0xff);

            // Receive state is cleared here and again in fncSendBinary before each write.
            clearRxBuffer();
#region Send
            {
                String Log;
                Log = "Send   : ";
                foreach (byte data in FlashData)
                {
                    Log += string.Format("{0:X2}", data);
                }
                if (Constant.DebugMode) CSub.subCommunicationLogWrite(Constant.LOG_TYPE.WRITE_STRING, Log);
            }
#endregion

            int RetResult;
            // MainForm.TimWait.Interval is read into the argument here, before fncSendBinary's
            // TimerStart resets it to TIMEOUT_GENERAL, so the per-command timeout takes effect.
            RetResult = this.fncSendBinary(ref FlashData, MainForm.TimWait.Interval);
#region Receive
            switch (RetResult)
            {
                case (int)E_RECV_RESULT.RX_RESULT_SUCCSESS:
                    RetCode = (int)E_RECV_RESULT.RX_RESULT_SUCCSESS;
                    switch (SendCommand)
                    {
                        case COMMAND.FPGA_FLASH_PAGE_READ:
                            // Page reads copy 256 bytes from the reply's DATA offset, so ReadData
                            // must hold at least 256 entries.
                            for (i = 0; i <= 0xff; i++)
                            {
                                RomData[SectorIndex].PageData[PageIndex].ReadData[i] = CSub.ChangeMsbLsb(GVar.RxBuffer[i + (int)CmdINDEX.DATA]);
                            }
                            break;
                        case COMMAND.DSP_FLASH_PAGE_READ:
                            for (i = 0; i <= 0xff; i++)
                            {
                                RomData[SectorIndex].PageData[PageIndex].ReadData[i] = CSub.ChangeMsbLsb(GVar.RxBuffer[i + (int)CmdINDEX.DATA]);
                            }
                            break;
                        case COMMAND.CPU_FLASH_PAGE_READ:
                            for (i = 0; i <= 0xff; i++)
                            {
                                RomData[SectorIndex].PageData[PageIndex].ReadData[i] = GVar.RxBuffer[i + (int)CmdINDEX.DATA];
                            }
                            break;
                        case COMMAND.CPU_FLASH_PAGE_READ_AES:
                            for (i = 0; i <= 0xff; i++)
                            {
                                RomData[SectorIndex].PageData[PageIndex].ReadData[i] = GVar.RxBuffer[i + (int)CmdINDEX.DATA];
                            }
                            break;
                        // CpuMode is only updated on success, so a NAK leaves the previous mode in
                        // place.
                        case COMMAND.REQUEST_CPU_MODE:
                            this.CpuMode = GVar.RxBuffer[(int)CmdINDEX.DATA];
                            break;
                        case COMMAND.FPGA_FLASH_GET_CHECKSUM:
                            string str;
                            // The two reply bytes form a 16-bit value. Formatting it as hex and
                            // parsing it back as hex gives the same number: 0x12, 0x34 gives
                            // '1234', which gives 0x1234.
                            str = string.Format("{0:X}", (GVar.RxBuffer[(int)CmdINDEX.DATA] * 256 + GVar.RxBuffer[(int)CmdINDEX.DATA + 1]));
                            this.SizeFpga.ChecksumAns = Convert.ToInt32(str, 16);
                            break;
                        case COMMAND.DSP_FLASH_GET_CHECKSUM:
                            str = string.Format("{0:X}", (GVar.RxBuffer[(int)CmdINDEX.DATA] * 256 + GVar.RxBuffer[(int)CmdINDEX.DATA + 1]));
                            this.SizeDsp.ChecksumAns = Convert.ToInt32(str, 16);
                            break;
                        // Copies as many bytes as E2PVerifyData currently holds. Callers resize
                        // it, to 34 or 31 bytes, before sending.
                        case COMMAND.EEP_ROM_READ:
                            for (i = 0; i < E2PVerifyData.Length; i++)
                            {
                                E2PVerifyData[i] = GVar.RxBuffer[i + (int)CmdINDEX.DATA];
                            }
                            break;
                        case COMMAND.USER_GET_POWER_STATUS:
                            // Any nonzero status byte keeps the power-status query enabled for the
                            // next boot loader entry.
                            SetLastPower = (GVar.RxBuffer[(int)CmdINDEX.DATA] != 0x00);
                            break;
                        // Up to six bytes are read as characters and zero bytes are dropped, so a
                        // padded reply still yields a short string. VersionType decides which
                        // field receives it.
                        case COMMAND.GET_VER_MICOM:
                            string Version = "";
                            for (i = 0; i < VERSION_DIGIT; i++)
                            {
                                if (GVar.RxBuffer[i + (int)CmdINDEX.DATA] != 0x00)
                                {
                                    Version += ((char)GVar.RxBuffer[i + (int)CmdINDEX.DATA]).ToString();
                                }
                            }

                            if (this.VersionType == (byte)UWPDefine.VERSIONTYPE.APL)
                            {
                                this.StrComVersion = Version;
                            }
                            else
                            {
                                this.StrBootVersion = Version;
                            }
                            break;
                        case COMMAND.USER_GET_SIMUKE_CODE:
                            this.SimukeCode = GVar.RxBuffer[(int)CmdINDEX.DATA];
                            break;
                        // Each byte's decimal value is appended as text, so a byte of 7 adds '7'
                        // and a byte of 0x31 adds '49'.
                        case COMMAND.REQUEST_SERIAL_NUMBER_READ:
                            this.StrSerialNumber = "";
                            for (i = 0; i < SERIALNO_DIGIT; i++)
                            {
                                this.StrSerialNumber += GVar.RxBuffer[i + (int)CmdINDEX.DATA].ToString();
                            }
                            break;
                        // Five characters for the boot version; zero bytes are skipped as in the
                        // GET_VER_MICOM case.
                        case COMMAND.GET_VER_BOOT:
                            this.StrBootVersion = "";
                            for (i = 0; i < BOOTVER_DIGIT; i++)
                            {
                                if (GVar.RxBuffer[i + (int)CmdINDEX.DATA] != 0x00)
                                {
                                    this.StrBootVersion += ((char)GVar.RxBuffer[i + (int)CmdINDEX.DATA]).ToString();
                                }
                            }
                            break;
                    }
                    break;
                // A NOTSUPPORT NAK to USB_UPDATE_ENABLE counts as success, which lets the update
                // go on with a device that rejects that command as unsupported.
                case (int)E_RECV_RESULT.RX_RESULT_NAK:
                    RetCode = (int)E_RECV_RESULT.RX_RESULT_NAK;
                    if ((SendCommand == COMMAND.USB_UPDATE_ENABLE) && (GVar.RxBuffer[(int)CmdINDEX.ACK_NAK] == DEF_NAK_NOTSUPPORT))
                    {
                        RetCode = (int)E_RECV_RESULT.RX_RESULT_SUCCSESS;
                    }
                    break;
                case (int)E_RECV_RESULT.RX_RESULT_TIMEOUT:
                    RetCode = (int)E_RECV_RESULT.RX_RESULT_TIMEOUT;
                    break;
            }

            {
                // Debug dump of the reply as far as its own length field says, bounded by the
                // buffer size. After a timeout the buffer may hold a partial or zeroed reply.
                String Log;

                Log = "Return : ";
                for (i = 0; i < (GVar.RxBuffer[(int)CmdINDEX.LENGTH_HG] * 256) + (GVar.RxBuffer[(int)CmdINDEX.LENGTH_LO]); i++)
                {
                    if (i < GVar.RxBuffer.Length)
                    {
                        Log += string.Format("{0:X2}", GVar.RxBuffer[i]);
                    }
                }
                if (Constant.DebugMode) CSub.subCommunicationLogWrite(Constant.LOG_TYPE.WRITE_STRING, Log);
            }
#endregion
            return RetCode;
        }
        #endregion

        #region subEnterBootLoader
        /// <summary>
        /// Puts the CPU into boot mode and waits for its port to reappear. Returns true at once if
        /// REQUEST_CPU_MODE already reports MODE_BOOT. Otherwise it returns true only after
        /// ENTER_BOOT is acknowledged and fncCheckComNo finds DeviceInfo.comPort again within
        /// TIMEOUT_USB_DETECT. The progress bar ends in continuous style.
        /// </summary>
        private bool subEnterBootLoader()
        {
            UWPDefine.stSectorData[] RomData = null;
            int RetResult;
            bool FunResult = false;
            int RetryCount = 0;
            bool LoopEnd = false;
            do
            {
                Application.DoEvents();
                // PORT_OPEN_RETRY is passed as the retry count, but the close-and-wait loop inside
                // PortOpen sets how long opening takes.
                if (this.PortOpen(this.DeviceInfo.comPort, this.ComBaudrate, this.ComParity, PORT_OPEN_RETRY) == false)
                {
                    return FunResult;
                }
                this.writeLabel(ContentAlignment.TopLeft, "Enter firmware update mode...");
                this.ProgressBar.ControlBarStyleProgressBar((int)CSub.PROGRESS_BAR_MODE.MARQUEE);

                //Mode変更が必要かを確認
                if (this.fncSendCommand(COMMAND.REQUEST_CPU_MODE, 0, 0, ref RomData) == (int)(E_RECV_RESULT.RX_RESULT_TIMEOUT))
                {
                    //コマンド送信に失敗
                    return FunResult;
                }

                //boot modeならば終了
                if (this.CpuMode == MODE_BOOT)
                {
                    // Already in boot mode: the port is closed and no ENTER_BOOT is sent.
                    FunResult = true;
                    this.PortClose();
                    break;
                }

                // Queried before ENTER_BOOT. The result code is ignored; only a successful reply
                // changes SetLastPower.
                if (this.SetLastPower)
                {
                    this.fncSendCommand(COMMAND.USER_GET_POWER_STATUS, 0, 0, ref RomData);
                }

                RetResult = this.fncSendCommand(COMMAND.ENTER_BOOT, 0, 0, ref RomData);
                switch (RetResult)
                {
                    case (int)(E_RECV_RESULT.RX_RESULT_SUCCSESS):
                        // The port is closed and the method waits TIMEOUT_MODE_CHANGE, two timer
                        // counts, before polling for the port name. Success leaves the port closed
                        // for the next step to open.
                        this.PortClose();
                        this.TimerStartAndWait(TIMEOUT_MODE_CHANGE);
                        this.TimerStart();
                        do
                        {
                            Application.DoEvents();
                            // fncCheckComNo is polled in a tight loop with message pumping until
                            // the name appears or the WAIT timer reaches 10.
                            if (this.fncCheckComNo(this.DeviceInfo.comPort))
                            {
                                this.Tim.StopTimer(E_TIMER_ID.WAIT);
                                FunResult = true;
                                LoopEnd = true;
                                break;
                            }
                        }
                        while (TIMEOUT_USB_DETECT / TIMEOUT_GENERAL > this.Tim.GetTimerValue(E_TIMER_ID.WAIT));
                        if (FunResult == false)
                        {
                            this.Tim.StopTimer(E_TIMER_ID.WAIT);
                            FunResult = false;
                            // The loop ends here even when the port never reappears, so
                            // CHANGE_MODE_RETRY never allows a second ENTER_BOOT.
                            LoopEnd = true;//Retryの仕様が不備の可能性あり
                        }
                        // Counted after each ENTER_BOOT, but LoopEnd is already set on both
                        // outcomes of this case, so the loop ends here.
                        RetryCount++;
                        break;
                    // A NAK or timeout to ENTER_BOOT closes the port and ends with false.
                    case (int)(E_RECV_RESULT.RX_RESULT_NAK):
                    case (int)(E_RECV_RESULT.RX_RESULT_TIMEOUT):
                        FunResult = false;
                        this.PortClose();
                        LoopEnd = true;
                        break;
                }
            }
            while ((LoopEnd == false) && ((RetryCount < CHANGE_MODE_RETRY)));
            // Restores the continuous bar style on every path that reaches the end; the early
            // returns above skip it.
            this.ProgressBar.ControlBarStyleProgressBar((int)CSub.PROGRESS_BAR_MODE.CONTINUES);
            return FunResult;
        }
        #endregion

        #region subWriteFPGA
        /// <summary>
        /// Writes an FPGA image. The Intel HEX lines are parsed into sectors and pages, the flash
        /// is bulk-erased, and every page is programmed. Verification then reads every page back
        /// when SizeFpga.Checksum still holds the value fncFileOpenPID seeds (0x070000). Otherwise
        /// the device's checksum answer must equal SizeFpga.Checksum.
        /// </summary>
        private bool subWriteFPGA(string[] strRscText, ref string FileName)
        {
            UWPDefine.stSectorData[] RomData = new UWPDefine.stSectorData[0];
            bool FunResult = true;
            Stopwatch swatch = new Stopwatch();   // 実行時間計測用 

            swatch.Start();

            // Sectors and pages cover the image's addresses from 0 up to the highest byte in the
            // file, using the FPGA sector and page sizes.
            if (this.fncFileOpenHex(strRscText, FileName, ref RomData, this.SizeFpga.Sector, this.SizeFpga.Page) == false)
            {
                return false;
            }
            if (this.PortOpen(this.DeviceInfo.comPort, this.ComBaudrate, this.ComParity) == false)
            {
                if (UWPMsg.SubMsg(UWPMsg.MSG.UNABLECONNECT) == DialogResult.OK)
                {
                    this.MainForm.Cursor = System.Windows.Forms.Cursors.Default;
                    this.ProgressBar.InitProgressBar();
                    return false;
                }
            }

            this.writeLabel(ContentAlignment.TopLeft, "FPGA Update : Erasing old data ...");
            this.ProgressBar.SetProgressBarValue(0);
            ProgressBar.SetProgressBarMaximum(RomData.Length);
            this.ProgressBar.ControlBarStyleProgressBar((int)CSub.PROGRESS_BAR_MODE.MARQUEE);
            // fncSendCommand sets TimWait.Interval again for the bulk erase, so this assignment is
            // replaced before the send.
            MainForm.TimWait.Interval = TIMEOUT_BULK_ERASE;
            if (this.fncSendCommand(COMMAND.FPGA_FLASH_BULK_ERASE, 0, 0, ref RomData) == (int)(E_RECV_RESULT.RX_RESULT_TIMEOUT))
            {
                if (UWPMsg.SubMsg(UWPMsg.MSG.FAIL) == DialogResult.OK)
                {
                    this.MainForm.Cursor = System.Windows.Forms.Cursors.Default;
                    this.ProgressBar.InitProgressBar();
                    this.PortClose();
                    return false;
                }
            }

            this.ProgressBar.ControlBarStyleProgressBar((int)CSub.PROGRESS_BAR_MODE.CONTINUES);
            this.writeLabel(ContentAlignment.TopLeft, "FPGA Update : Writing new data ...");
            int Length = 0;
            // The progress maximum is the total page count across all parsed sectors.
            foreach (UWPDefine.stSectorData SectorData in RomData)
            {
                Length += SectorData.PageData.Length;
            }
            this.ProgressBar.SetProgressBarValue(0);
            this.ProgressBar.SetProgressBarMaximum(Length);
            string ProgressMonitor;

            for (int SectorCnt = 0; SectorCnt < RomData.Length; SectorCnt++)
            {
                for (int PageCnt = 0; PageCnt < RomData[SectorCnt].PageData.Length; PageCnt++)
                {
                    ProgressMonitor = "    0x" + string.Format("{0:X8}", RomData[SectorCnt].PageData[PageCnt].PageStartAddress);
                    this.writeLabel(ContentAlignment.TopLeft, "FPGA Update : Writing new data ..." + ProgressMonitor);
                    if (this.fncSendCommand(COMMAND.FPGA_FLASH_PAGE_PROGRAM, SectorCnt, PageCnt, ref RomData) == (int)(E_RECV_RESULT.RX_RESULT_TIMEOUT))
                    {
                        if (UWPMsg.SubMsg(UWPMsg.MSG.FAIL) == DialogResult.OK)
                        {
                            this.MainForm.Cursor = System.Windows.Forms.Cursors.Default;
                            this.ProgressBar.InitProgressBar();
                            this.PortClose();
                            return false;
                        }
                    }
                    this.ProgressBar.PerformStep();
                }
            }

            // Selects the verification method from the checksum parameter, as described for this
            // method.
            if (this.SizeFpga.Checksum == 0x070000)
            {
                this.writeLabel(ContentAlignment.TopLeft, "FPGA Update : Verify data ...");
                this.ProgressBar.InitProgressBar();
                this.PortClose();

                MainForm.TimWait.Interval = TIMEOUT_GENERAL;
                string ProgressMonitor2;
                for (int SectorCnt = 0; SectorCnt < RomData.Length; SectorCnt++)
                {
                    for (int PageCnt = 0; PageCnt < RomData[SectorCnt].PageData.Length; PageCnt++)
                    {
                        ProgressMonitor2 = "    0x" + string.Format("{0:X8}", RomData[SectorCnt].PageData[PageCnt].PageStartAddress);
                        this.writeLabel(ContentAlignment.TopLeft, "FPGA Update : Verify data ..." + ProgressMonitor2);
                        this.TimerStartAndWait(TIMEOUT_MODE_CHANGE);
                        if (this.fncSendCommand(COMMAND.FPGA_FLASH_PAGE_READ, SectorCnt, PageCnt, ref RomData) == (int)(E_RECV_RESULT.RX_RESULT_TIMEOUT))
                        {
                            if (UWPMsg.SubMsg(UWPMsg.MSG.FAIL) == DialogResult.OK)
                            {
                                this.MainForm.Cursor = System.Windows.Forms.Cursors.Default;
                                this.ProgressBar.InitProgressBar();
                                this.PortClose();
                                return false;
                            }
                        }
                        this.ProgressBar.PerformStep();
                    }
                }
            }
            else
            {
                this.writeLabel(ContentAlignment.TopLeft, "FPGA Update : Verify data ...");
                MainForm.TimWait.Interval = TIMEOUT_GENERAL;
                // Asks the device for a checksum over the whole ROM range; the answer lands in
                // SizeFpga.ChecksumAns.
                if (this.fncSendCommand(COMMAND.FPGA_FLASH_GET_CHECKSUM, 0, 0, ref RomData) == (int)(E_RECV_RESULT.RX_RESULT_TIMEOUT))
                {
                    if (UWPMsg.SubMsg(UWPMsg.MSG.FAIL) == DialogResult.OK)
                    {
                        this.MainForm.Cursor = System.Windows.Forms.Cursors.Default;
                        this.ProgressBar.InitProgressBar();
                        this.PortClose();
                        return false;
                    }
                }
            }
            this.PortClose();


            if (Constant.DebugMode) this.subRomData2TextFile(UWPDefine.DBG.WRITE_READ_DATA, RomData, FileName);

            // The read-back comparison stops at the first differing byte.
            if (this.SizeFpga.Checksum == 0x070000)
            {
                foreach (UWPDefine.stSectorData SectorData in RomData)
                {
                    foreach (UWPDefine.stPageData PageData in SectorData.PageData)
                    {
                        for (int i = 0; i < PageData.SendData.Length; i++)
                        {
                            if (PageData.SendData[i] != PageData.ReadData[i])
                            {
                                FunResult = false;
                                break;
                            }
                        }
                        if (FunResult == false)
                        {
                            break;
                        }
                    }
                    if (FunResult == false)
                    {
                        break;
                    }
                }
            }
            else if (this.SizeFpga.Checksum != this.SizeFpga.ChecksumAns)
            {
                FunResult = false;
            }

            swatch.Stop();
            return FunResult;
        }
        #endregion

        #region subReadFPGA
        /// <summary>
        /// Reads the whole FPGA flash page by page for the debug dump, as Rom / Sector equal
        /// sectors. A Rom of 0x200000 with a Sector of 0x10000 gives 32 sectors.
        /// </summary>
        private bool subReadFPGA(ref string FileName)
        {
            UWPDefine.stSectorData[] RomData = new UWPDefine.stSectorData[this.SizeFpga.Rom / this.SizeFpga.Sector];
            for (int i = 0; i < RomData.Length; i++)
            {
                RomData[i].Initialize(i * this.SizeFpga.Sector, this.SizeFpga.Sector, this.SizeFpga.Page);
            }

            if (this.PortOpen(this.DeviceInfo.comPort, this.ComBaudrate, this.ComParity) == false)
            {
                if (UWPMsg.SubMsg(UWPMsg.MSG.UNABLECONNECT) == DialogResult.OK)
                {
                    this.MainForm.Cursor = System.Windows.Forms.Cursors.Default;
                    this.ProgressBar.InitProgressBar();
                    return false;
                }
            }

            this.writeLabel(ContentAlignment.TopLeft, "FPGA Read : Read data ...");
            this.ProgressBar.SetProgressBarValue(0);
            // The maximum assumes every sector has as many pages as the first, which holds because
            // all were initialised with the same sizes.
            ProgressBar.SetProgressBarMaximum(RomData.Length * RomData[0].PageData.Length);
            for (int SectorCnt = 0; SectorCnt < RomData.Length; SectorCnt++)
            {
                for (int PageCnt = 0; PageCnt < RomData[SectorCnt].PageData.Length; PageCnt++)
                {
                    string ProgressMonitor = "    0x" + string.Format("{0:X8}", RomData[SectorCnt].PageData[PageCnt].PageStartAddress);
                    this.writeLabel(ContentAlignment.TopLeft, "FPGA Read : Read data ..." + ProgressMonitor);
                    if (this.fncSendCommand(COMMAND.FPGA_FLASH_PAGE_READ, SectorCnt, PageCnt, ref RomData) == (int)(E_RECV_RESULT.RX_RESULT_TIMEOUT))
                    {
                        if (UWPMsg.SubMsg(UWPMsg.MSG.FAIL) == DialogResult.OK)
                        {
                            this.MainForm.Cursor = System.Windows.Forms.Cursors.Default;
                            this.ProgressBar.InitProgressBar();
                            return false;
                        }
                    }
                    this.ProgressBar.PerformStep();
                }
            }
            this.PortClose();

            if (Constant.DebugMode) this.subRomData2TextFile(UWPDefine.DBG.WRITE_READ_DATA, RomData, FileName);
            return true;
        }
        #endregion

        #region subWriteDSP
        /// <summary>
        /// DSP counterpart of subWriteFPGA. It always verifies by reading every page back and
        /// comparing it with SendData, whatever the checksum parameter says.
        /// </summary>
        private bool subWriteDSP(string[] strRscText, ref string FileName)
        {
            UWPDefine.stSectorData[] RomData = null;
            if (this.fncFileOpenHex(strRscText, FileName, ref RomData, this.SizeDsp.Sector, this.SizeDsp.Page) == false)
            {
                return false;
            }
            if (this.PortOpen(this.DeviceInfo.comPort, this.ComBaudrate, this.ComParity) == false)
            {
                if (UWPMsg.SubMsg(UWPMsg.MSG.UNABLECONNECT) == DialogResult.OK)
                {
                    this.MainForm.Cursor = System.Windows.Forms.Cursors.Default;
                    this.ProgressBar.InitProgressBar();
                    return false;
                }
            }
            this.writeLabel(ContentAlignment.TopLeft, "DSP Update : Erasing old data ...");
            this.ProgressBar.SetProgressBarValue(0);
            ProgressBar.SetProgressBarMaximum(RomData.Length);
            this.ProgressBar.ControlBarStyleProgressBar((int)CSub.PROGRESS_BAR_MODE.MARQUEE);
            // The DSP bulk erase gets TIMEOUT_BULK_ERASE from fncSendCommand.
            if (this.fncSendCommand(COMMAND.DSP_FLASH_BULK_ERASE, 0, 0, ref RomData) == (int)(E_RECV_RESULT.RX_RESULT_TIMEOUT))
            {
                if (UWPMsg.SubMsg(UWPMsg.MSG.FAIL) == DialogResult.OK)
                {
                    this.MainForm.Cursor = System.Windows.Forms.Cursors.Default;
                    this.ProgressBar.InitProgressBar();
                    this.PortClose();
                    return false;
                }
            }

            this.ProgressBar.ControlBarStyleProgressBar((int)CSub.PROGRESS_BAR_MODE.CONTINUES);
            this.writeLabel(ContentAlignment.TopLeft, "DSP Update : Writing new data ...");
            bool FunResult = true;
            int Length = 0;
            foreach (UWPDefine.stSectorData SectorData in RomData)
            {
                Length += SectorData.PageData.Length;
            }
            this.ProgressBar.SetProgressBarValue(0);
            ProgressBar.SetProgressBarMaximum(Length);
            for (int SectorCnt = 0; SectorCnt < RomData.Length; SectorCnt++)
            {
                for (int PageCnt = 0; PageCnt < RomData[SectorCnt].PageData.Length; PageCnt++)
                {
                    string ProgressMonitor = "    0x" + string.Format("{0:X8}", RomData[SectorCnt].PageData[PageCnt].PageStartAddress);
                    this.writeLabel(ContentAlignment.TopLeft, "DSP Update : Writing new data ..." + ProgressMonitor);
                    if (this.fncSendCommand(COMMAND.DSP_FLASH_PAGE_PROGRAM, SectorCnt, PageCnt, ref RomData) == (int)(E_RECV_RESULT.RX_RESULT_TIMEOUT))
                    {
                        if (UWPMsg.SubMsg(UWPMsg.MSG.FAIL) == DialogResult.OK)
                        {
                            this.MainForm.Cursor = System.Windows.Forms.Cursors.Default;
                            this.ProgressBar.InitProgressBar();
                            this.PortClose();
                            return false;
                        }
                    }
                    this.ProgressBar.PerformStep();
                }
            }

            // The read-back pass reuses the page count as the progress maximum.
            this.writeLabel(ContentAlignment.TopLeft, "DSP Update : Verify data ...");
            this.ProgressBar.SetProgressBarValue(0);
            ProgressBar.SetProgressBarMaximum(Length);
            for (int SectorCnt = 0; SectorCnt < RomData.Length; SectorCnt++)
            {
                for (int PageCnt = 0; PageCnt < RomData[SectorCnt].PageData.Length; PageCnt++)
                {
                    string ProgressMonitor2 = "    0x" + string.Format("{0:X8}", RomData[SectorCnt].PageData[PageCnt].PageStartAddress);
                    this.writeLabel(ContentAlignment.TopLeft, "DSP Update : Verify data ..." + ProgressMonitor2);
                    if (this.fncSendCommand(COMMAND.DSP_FLASH_PAGE_READ, SectorCnt, PageCnt, ref RomData) == (int)(E_RECV_RESULT.RX_RESULT_TIMEOUT))
                    {
                        if (UWPMsg.SubMsg(UWPMsg.MSG.FAIL) == DialogResult.OK)
                        {
                            this.MainForm.Cursor = System.Windows.Forms.Cursors.Default;
                            this.ProgressBar.InitProgressBar();
                            this.PortClose();
                            return false;
                        }
                    }
                    this.ProgressBar.PerformStep();
                }
            }
            this.PortClose();

            if (Constant.DebugMode) this.subRomData2TextFile(UWPDefine.DBG.WRITE_READ_DATA, RomData, FileName);

            // Every byte of every page must match what was sent; the first mismatch ends the
            // comparison with false.
            FunResult = true;
            foreach (UWPDefine.stSectorData SectorData in RomData)
            {
                foreach (UWPDefine.stPageData PageData in SectorData.PageData)
                {
                    for (int i = 0; i < PageData.SendData.Length; i++)
                    {
                        if (PageData.SendData[i] != PageData.ReadData[i])
                        {
                            FunResult = false;
                            break;
                        }
                    }
                    if (FunResult == false)
                    {
                        break;
                    }
                }
                if (FunResult == false)
                {
                    break;
                }
            }
            return FunResult;
        }
        #endregion

        #region subReadDSP
        /// <summary>
        /// Reads the full DSP flash for the debug dump, in the same way subReadFPGA reads the FPGA
        /// flash.
        /// </summary>
        private bool subReadDSP(ref string FileName)
        {
            UWPDefine.stSectorData[] RomData = new UWPDefine.stSectorData[this.SizeDsp.Rom / this.SizeDsp.Sector];
            for (int i = 0; i < RomData.Length; i++)
            {
                RomData[i].Initialize(i * this.SizeDsp.Sector, this.SizeDsp.Sector, this.SizeDsp.Page);
            }

            if (this.PortOpen(this.DeviceInfo.comPort, this.ComBaudrate, this.ComParity) == false)
            {
                if (UWPMsg.SubMsg(UWPMsg.MSG.UNABLECONNECT) == DialogResult.OK)
                {
                    this.MainForm.Cursor = System.Windows.Forms.Cursors.Default;
                    this.ProgressBar.InitProgressBar();
                    return false;
                }
            }

            this.writeLabel(ContentAlignment.TopLeft, "DSP Read : Read data ...");
            this.ProgressBar.SetProgressBarValue(0);
            ProgressBar.SetProgressBarMaximum(RomData.Length * RomData[0].PageData.Length);
            for (int SectorCnt = 0; SectorCnt < RomData.Length; SectorCnt++)
            {
                for (int PageCnt = 0; PageCnt < RomData[SectorCnt].PageData.Length; PageCnt++)
                {
                    string ProgressMonitor = "    0x" + string.Format("{0:X8}", RomData[SectorCnt].PageData[PageCnt].PageStartAddress);
                    this.writeLabel(ContentAlignment.TopLeft, "DSP Read : Read data ..." + ProgressMonitor);
                    if (this.fncSendCommand(COMMAND.DSP_FLASH_PAGE_READ, SectorCnt, PageCnt, ref RomData) == (int)(E_RECV_RESULT.RX_RESULT_TIMEOUT))
                    {
                        if (UWPMsg.SubMsg(UWPMsg.MSG.FAIL) == DialogResult.OK)
                        {
                            this.MainForm.Cursor = System.Windows.Forms.Cursors.Default;
                            this.ProgressBar.InitProgressBar();
                            this.PortClose();
                            return false;
                        }
                    }
                    this.ProgressBar.PerformStep();
                }
            }
            this.PortClose();

            if (Constant.DebugMode) this.subRomData2TextFile(UWPDefine.DBG.WRITE_READ_DATA, RomData, FileName);
            return true;
        }
        #endregion

        #region ReadSerialNumber
        /// <summary>
        /// Reads the device serial into StrSerialNumber and returns its last six characters in
        /// SerialNo. The port is closed on every path after it was opened.
        /// </summary>
        public bool ReadSerialNumber(string PortNo, ref string SerialNo)
        {
            bool FunResult = false;
            if (this.PortOpen(PortNo, this.ComBaudrate, this.ComParity) == false)
            {
                if (UWPMsg.SubMsg(UWPMsg.MSG.UNABLECONNECT) == DialogResult.OK)
                {
                    this.MainForm.Cursor = System.Windows.Forms.Cursors.Default;
                    this.ProgressBar.InitProgressBar();
                    return FunResult;
                }
            }
            UWPDefine.stSectorData[] FlashRomData = new UWPDefine.stSectorData[1];
            switch (this.fncSendCommand(COMMAND.REQUEST_SERIAL_NUMBER_READ, 0, 0, ref FlashRomData))
            {
                case (int)E_RECV_RESULT.RX_RESULT_SUCCSESS:
                    FunResult = true;
                    // Keeps the last six characters, so a stored '12345678' yields '345678'.
                    int idx = this.StrSerialNumber.Length - 6;
                    SerialNo = this.StrSerialNumber.Substring(idx, (this.StrSerialNumber.Length - idx));
                    break;
                case (int)E_RECV_RESULT.RX_RESULT_NAK:
                case (int)E_RECV_RESULT.RX_RESULT_TIMEOUT:
                    this.PortClose();
                    return FunResult;
            }
            this.PortClose();

            return FunResult;
        }
        #endregion

        #region WriteSerialNumber
        /// <summary>
        /// Keeps the first two characters of the stored serial and replaces the rest with SerialNo,
        /// so the written string has 2 + SerialNo.Length characters; it must total 8 to fill the
        /// 14-byte frame. If the write fails, the old serial is put back in StrSerialNumber.
        /// </summary>
        public bool WriteSerialNumber(string PortNo, ref string SerialNo)
        {
            bool FunResult = false;
            if (this.PortOpen(PortNo, this.ComBaudrate, this.ComParity) == false)
            {
                if (UWPMsg.SubMsg(UWPMsg.MSG.UNABLECONNECT) == DialogResult.OK)
                {
                    this.MainForm.Cursor = System.Windows.Forms.Cursors.Default;
                    this.ProgressBar.InitProgressBar();
                    return FunResult;
                }
            }

            UWPDefine.stSectorData[] FlashRomData = new UWPDefine.stSectorData[1];

            // Reads the current serial first, because the write keeps its first two characters.
            int RetCode = this.fncSendCommand(COMMAND.REQUEST_SERIAL_NUMBER_READ, 0, 0, ref FlashRomData);
            switch (RetCode)
            {
                case (int)E_RECV_RESULT.RX_RESULT_NAK:
                case (int)E_RECV_RESULT.RX_RESULT_TIMEOUT:
                    this.PortClose();
                    return FunResult;
                default:
                    string TempSerial = this.StrSerialNumber;
                    // A six-character SerialNo gives the 8 characters the write frame expects.
                    this.StrSerialNumber = this.StrSerialNumber.Substring(0, 2) + SerialNo;
                    RetCode = this.fncSendCommand(COMMAND.REQUEST_SERIAL_NUMBER_WRITE, 0, 0, ref FlashRomData);
                    switch (RetCode)
                    {
                        case (int)E_RECV_RESULT.RX_RESULT_SUCCSESS:
                            FunResult = true;
                            break;
                        case (int)E_RECV_RESULT.RX_RESULT_NAK:
                        case (int)E_RECV_RESULT.RX_RESULT_TIMEOUT:
                            this.StrSerialNumber = TempSerial;
                            this.PortClose();
                            return FunResult;
                    }
                    this.PortClose();
                    return FunResult;
            }
        }
        #endregion

        #region subWriteMainCpu_Boot
        /// <summary>
        /// Writes the CPU image into the sectors selected by isBootArea: those flagged BootArea
        /// when true, those flagged EraseEnable when false. Sectors with no parsed pages are
        /// skipped. The steps are parse, erase, program page by page (re-erasing a sector on a
        /// NAK), read everything back and compare SendData with ReadData. Page program and read use
        /// the AES commands when Config.isFarmwareEncryption is set.
        /// </summary>
        private bool subWriteMainCpu_Boot(string[] strRscText, ref string FileName, bool isBootArea)
        {
            int EraseSector = 0;
            UWPDefine.stSectorData[] RomData = null;
            int RetValue;
            bool RetryFlg = false;
            #region File Open
            // Parsing also fails when the encryption marker does not match, and in that case the
            // parser has already tried to leave the boot loader.
            if (this.fncFileOpenHEX_STM(strRscText, FileName, ref RomData, this.SizeCpu) == false)
            {
                return false;
            }
            #endregion

            if (this.PortOpen(this.DeviceInfo.comPort, this.ComBaudrate, this.ComParity) == false)
            {
                return false;
            }

            // Counts the pages that will be programmed, for the progress maximum.
            int TotalPage = 0;
            foreach (UWPDefine.stSectorData SectorData in RomData)
            {
                if (isBootArea)
                {
                    if (((this.SizeCpu.Sector[this.SizeCpu.GetSectorIndex(SectorData.SectorStartAddress)].BootArea) == true) &&
                        (SectorData.PageData != null) && (SectorData.PageData.Length != 0))
                    {
                        TotalPage += SectorData.PageData.Length;
                    }
                }
                else
                {
                    if (((this.SizeCpu.Sector[this.SizeCpu.GetSectorIndex(SectorData.SectorStartAddress)].EraseEnable) == true) &&
                        (SectorData.PageData != null) && (SectorData.PageData.Length != 0))
                    {
                        TotalPage += SectorData.PageData.Length;
                    }
                }
            }

            // EraseSector becomes the first sector that is erasable and not a boot sector, and
            // stays 0 if there is none. Its start address is sent with the single bulk erase in
            // the non-boot branch.
            for (int SectorCnt = 0; SectorCnt < RomData.Length; SectorCnt++)
            {
                if (((this.SizeCpu.Sector[this.SizeCpu.GetSectorIndex(RomData[SectorCnt].SectorStartAddress)].BootArea) != true) &&
                    ((this.SizeCpu.Sector[this.SizeCpu.GetSectorIndex(RomData[SectorCnt].SectorStartAddress)].EraseEnable) == true))
                {
                    EraseSector = SectorCnt;
                    break;
                }
            }

            #region erase
            this.ProgressBar.ControlVisibleProgressBar(true);
            this.ProgressBar.SetProgressBarValue(0);

            this.writeLabel(ContentAlignment.TopLeft, "MAIN CPU Update : Erasing old data...");
            this.ProgressBar.IncProgressStep(ref this.CurrentStep, this.TotalStep);

            if (isBootArea)
            {
                this.ProgressBar.SetProgressBarValue(0);
                ProgressBar.SetProgressBarMaximum(TotalPage);
                this.ProgressBar.ControlBarStyleProgressBar((int)CSub.PROGRESS_BAR_MODE.MARQUEE);
                // One CPU_FLASH_BULK_ERASE is sent per boot sector that has data. The sector index
                // passed is 0, so each frame carries RomData[0]'s start address.
                for (int SectorCnt = 0; SectorCnt < RomData.Length; SectorCnt++)
                {
                    if ((((this.SizeCpu.Sector[this.SizeCpu.GetSectorIndex(RomData[SectorCnt].SectorStartAddress)].BootArea) == true) && (RomData[SectorCnt].PageData != null) && (RomData[SectorCnt].PageData.Length != 0)))
                    {
                        int RetryCount = 0;
                        bool LoopEnd = false;
                        do
                        {
                            RetValue = this.fncSendCommand(COMMAND.CPU_FLASH_BULK_ERASE, 0, 0, ref RomData);

                            switch (RetValue)
                            {
                                case (int)(E_RECV_RESULT.RX_RESULT_SUCCSESS):
                                    LoopEnd = true;
                                    break;
                                case (int)(E_RECV_RESULT.RX_RESULT_NAK):
                                    // The fifth NAK fails the erase.
                                    RetryCount++;
                                    if (RetryCount >= CPU_ERASE_RETRY)
                                    {
                                        this.PortClose();
                                        return false;
                                    }
                                    break;
                                case (int)(E_RECV_RESULT.RX_RESULT_TIMEOUT):
                                default:
                                    this.PortClose();
                                    return false;
                            }
                        } while ((LoopEnd == false) && (RetryCount < CPU_ERASE_RETRY));
                    }
                }
            }
            else
            {
                this.ProgressBar.SetProgressBarValue(0);
                ProgressBar.SetProgressBarMaximum(RomData.Length);
                this.ProgressBar.ControlBarStyleProgressBar((int)CSub.PROGRESS_BAR_MODE.MARQUEE);
                // A single bulk erase from EraseSector's address, with the same NAK limit as the
                // boot branch.
                int RetryCount = 0;
                bool LoopEnd = false;
                do
                {
                    RetValue = this.fncSendCommand(COMMAND.CPU_FLASH_BULK_ERASE, EraseSector, 0, ref RomData);

                    LoopEnd = false;
                    switch (RetValue)
                    {
                        case (int)(E_RECV_RESULT.RX_RESULT_SUCCSESS):
                            LoopEnd = true;
                            break;
                        case (int)(E_RECV_RESULT.RX_RESULT_NAK):
                            RetryCount++;
                            if (RetryCount >= CPU_ERASE_RETRY)
                            {
                                this.PortClose();
                                return false;
                            }
                            break;
                        case (int)(E_RECV_RESULT.RX_RESULT_TIMEOUT):
                        default:
                            return false;
                    }
                } while ((LoopEnd == false) && (RetryCount < CPU_ERASE_RETRY));
            }
            // The bar goes back to continuous style for the page-by-page write.
            this.ProgressBar.ControlBarStyleProgressBar((int)CSub.PROGRESS_BAR_MODE.CONTINUES);
            this.ProgressBar.IncProgressStep(ref this.CurrentStep, this.TotalStep);

            #endregion
            #region write
            this.writeLabel(ContentAlignment.TopLeft, "MAIN CPU Update : Writing new data ...");
            this.ProgressBar.SetProgressBarValue(0);
            MainForm.updateProgressBar.Step = 1;
            ProgressBar.SetProgressBarMaximum(TotalPage);
            // A while loop is used so that a sector whose page is NAKed can be erased and
            // programmed again without advancing WriteSectorCnt.
            int WriteSectorCnt = 0;
            while (WriteSectorCnt < RomData.Length)
            {
                if (((isBootArea && (this.SizeCpu.Sector[this.SizeCpu.GetSectorIndex(RomData[WriteSectorCnt].SectorStartAddress)].BootArea) == true) ||
                    (!isBootArea &&(this.SizeCpu.Sector[this.SizeCpu.GetSectorIndex(RomData[WriteSectorCnt].SectorStartAddress)].EraseEnable) == true)) &&
                    (RomData[WriteSectorCnt].PageData != null) && (RomData[WriteSectorCnt].PageData.Length != 0))
                {
                    for (int PageCnt = 0; PageCnt < RomData[WriteSectorCnt].PageData.Length; PageCnt++)
                    {
                        RetryFlg = false;
                        // A timeout or any result other than ACK or NAK closes the port and ends
                        // the whole write with false.
                        switch (this.fncSendCommand((Config.isFarmwareEncryption ? COMMAND.CPU_FLASH_PAGE_PROGRAM_AES : COMMAND.CPU_FLASH_PAGE_PROGRAM), WriteSectorCnt, PageCnt, ref RomData))
                        {
                            case (int)(E_RECV_RESULT.RX_RESULT_SUCCSESS):
                                this.ProgressBar.PerformStep();
                                RetryFlg = false;
                                break;
                            case (int)(E_RECV_RESULT.RX_RESULT_NAK):
                                // Takes back the progress of the pages already written in this
                                // sector, since the whole sector is programmed again. A NAK on
                                // page 3 removes 3 steps.
                                this.ProgressBar.AddProgressBarValue(-PageCnt);
                                RetryFlg = true;
                                break;
                            default:
                                this.PortClose();
                                return false;
                        }

                        if (RetryFlg)
                        {
                            break;
                        }
                    }

                    // Every page of the sector was acknowledged, so the loop moves on to the next
                    // sector.
                    if (!RetryFlg)
                    {
                        WriteSectorCnt++;
                        continue;
                    }

                    // After the erase, WriteSectorCnt is unchanged, so the same sector is
                    // programmed again; a page that keeps being NAKed repeats this without limit.
                    int RetryCount = 0;
                    bool LoopEnd = false;
                    do
                    {
                        // Erases the sector using its first page's address. A NAK is retried while
                        // RetryCount is at most 5, so the seventh NAK ends the update.
                        RetValue = this.fncSendCommand(COMMAND.CPU_FLASH_SECTOR_ERASE, WriteSectorCnt, 0, ref RomData);

                        switch (RetValue)
                        {
                            case (int)(E_RECV_RESULT.RX_RESULT_SUCCSESS):
                                LoopEnd = true;
                                break;
                            case (int)(E_RECV_RESULT.RX_RESULT_NAK):
                                if (RetryCount > CPU_ERASE_RETRY)
                                {
                                    this.PortClose();
                                    return false;
                                }
                                RetryCount++;
                                break;
                            case (int)(E_RECV_RESULT.RX_RESULT_TIMEOUT):
                            default:
                                this.PortClose();
                                return false;
                        }
                    } while (LoopEnd == false);

                }
                else
                {
                    WriteSectorCnt++;
                }
            }

            #endregion
            #region read
            // Read-back phase: every programmed page is read so the comparison below can run.
            this.ProgressBar.SetProgressBarValue(0);
            this.writeLabel(ContentAlignment.TopLeft, "MAIN CPU Update : Reading data ...");
            this.ProgressBar.IncProgressStep(ref this.CurrentStep, this.TotalStep);

            // The page count is recomputed with the same selection as the write loop, for the
            // read-back progress.
            TotalPage = 0;
            foreach (UWPDefine.stSectorData SectorData in RomData)
            {
                if ((((isBootArea) && (this.SizeCpu.Sector[this.SizeCpu.GetSectorIndex(SectorData.SectorStartAddress)].BootArea) == true) ||
                    (!isBootArea && (this.SizeCpu.Sector[this.SizeCpu.GetSectorIndex(SectorData.SectorStartAddress)].EraseEnable) == true)) &&
                    (SectorData.PageData != null) && (SectorData.PageData.Length != 0))
                {
                    TotalPage += SectorData.PageData.Length;
                }
            }

            this.ProgressBar.SetProgressBarValue(0);
            ProgressBar.SetProgressBarMaximum(TotalPage);
            for (int SectorCnt = 0; SectorCnt < RomData.Length; SectorCnt++)
            {
                if ((((isBootArea && (this.SizeCpu.Sector[this.SizeCpu.GetSectorIndex(RomData[SectorCnt].SectorStartAddress)].BootArea) == true) ||
                    (!isBootArea && (this.SizeCpu.Sector[this.SizeCpu.GetSectorIndex(RomData[SectorCnt].SectorStartAddress)].EraseEnable) == true)) &&
                    (RomData[SectorCnt].PageData != null) && (RomData[SectorCnt].PageData.Length != 0)))
                {
                    for (int PageCnt = 0; PageCnt < RomData[SectorCnt].PageData.Length; PageCnt++)
                    {
                        // Every selected page is read into ReadData, and any result other than
                        // success ends the method with false.
                        RetValue = this.fncSendCommand((Config.isFarmwareEncryption ? COMMAND.CPU_FLASH_PAGE_READ_AES : COMMAND.CPU_FLASH_PAGE_READ), SectorCnt, PageCnt, ref RomData);
                        if (RetValue == (int)(E_RECV_RESULT.RX_RESULT_SUCCSESS))
                        {
                            this.ProgressBar.PerformStep();
                        }
                        else
                        {
                            this.PortClose();
                            return false;
                        }
                    }
                }
            }
            this.PortClose();

            if (Constant.DebugMode) this.subRomData2TextFile(UWPDefine.DBG.WRITE_READ_DATA, RomData, FileName);

            // Compares every byte. On a mismatch the method returns false only if the VERIFY_ERROR
            // dialog returns OK; otherwise the comparison continues and the method can still
            // return true.
            foreach (UWPDefine.stSectorData SectorData in RomData)
            {

                if ((((isBootArea) && (this.SizeCpu.Sector[this.SizeCpu.GetSectorIndex(SectorData.SectorStartAddress)].BootArea) == true) ||
                    (!isBootArea && (this.SizeCpu.Sector[this.SizeCpu.GetSectorIndex(SectorData.SectorStartAddress)].EraseEnable) == true)) &&
                    (SectorData.PageData != null) && (SectorData.PageData.Length != 0))
                {
                    foreach (UWPDefine.stPageData PageData in SectorData.PageData)
                    {
                        for (int WriteDataCnt = 0; WriteDataCnt < PageData.SendData.Length; WriteDataCnt++)
                        {
                            if (PageData.SendData[WriteDataCnt] != PageData.ReadData[WriteDataCnt])
                            {
                                if (UWPMsg.SubMsg(UWPMsg.MSG.VERIFY_ERROR) == DialogResult.OK)
                                {
                                    this.MainForm.Cursor = System.Windows.Forms.Cursors.Default;
                                    this.ProgressBar.InitProgressBar();
                                    return false;
                                }
                            }
                        }
                    }
                }
            }
            #endregion
            return true;
        }
        #endregion

        #region subReadMainCpu
        /// <summary>
        /// Reads every page of every CPU sector in the sector table with the plain page-read
        /// command, for the debug dump. A failed page shows FAIL and stops only if the dialog
        /// returns OK.
        /// </summary>
        private bool subReadMainCpu(ref string FileName)
        {
            UWPDefine.stSectorData[] RomData = new UWPDefine.stSectorData[SizeCpu.Sector.Length];
            for (int i = 0; i < RomData.Length; i++)
            {
                RomData[i].Initialize(this.SizeCpu.Sector[i].SectorStartAddress, this.SizeCpu.Sector[i].SectorSize, this.SizeCpu.Sector[i].PageSize);
            }

            if (this.PortOpen(this.DeviceInfo.comPort, this.ComBaudrate, this.ComParity) == false)
            {
                if (UWPMsg.SubMsg(UWPMsg.MSG.UNABLECONNECT) == DialogResult.OK)
                {
                    this.MainForm.Cursor = System.Windows.Forms.Cursors.Default;
                    this.ProgressBar.InitProgressBar();
                    return false;
                }
            }
            this.ProgressBar.SetProgressBarValue(0);
            this.writeLabel(ContentAlignment.TopLeft, "MAIN CPU Update : Reading data ...");
            int TotalPage = 0;
            foreach (UWPDefine.stSectorData SectorData in RomData)
            {
                TotalPage += SectorData.PageData.Length;
            }

            this.ProgressBar.SetProgressBarValue(0);
            ProgressBar.SetProgressBarMaximum(TotalPage);
            for (int SectorCnt = 0; SectorCnt < RomData.Length; SectorCnt++)
            {
                for (int PageCnt = 0; PageCnt < RomData[SectorCnt].PageData.Length; PageCnt++)
                {
                    if (this.fncSendCommand(COMMAND.CPU_FLASH_PAGE_READ, SectorCnt, PageCnt, ref RomData) == (int)(E_RECV_RESULT.RX_RESULT_SUCCSESS))
                    {
                        this.ProgressBar.PerformStep();
                    }
                    else
                    {
                        if (UWPMsg.SubMsg(UWPMsg.MSG.FAIL) == DialogResult.OK)
                        {
                            this.MainForm.Cursor = System.Windows.Forms.Cursors.Default;
                            this.ProgressBar.InitProgressBar();
                            this.PortClose();
                            return false;
                        }
                    }

                }
            }
            this.PortClose();

            if (Constant.DebugMode) this.subRomData2TextFile(UWPDefine.DBG.WRITE_READ_DATA, RomData, FileName);

            this.MainForm.Cursor = System.Windows.Forms.Cursors.Default;

            return true;
        }
        #endregion

        #region subExitBootLoader
        /// <summary>
        /// Returns the CPU to application mode. It stops with true as soon as REQUEST_CPU_MODE
        /// reports MODE_APL or EXIT_BOOT is acknowledged. A failed EXIT_BOOT is retried after a
        /// TIMEOUT_MODE_CHANGE wait, and after six failures the method returns false. A timed-out
        /// mode request returns false at once. When the loop ends, the port is closed and another
        /// TIMEOUT_MODE_CHANGE wait follows.
        /// </summary>
        private bool subExitBootLoader()
        {
            bool FunResult = false;
            int RetryCount = 0;
            if (this.PortOpen(this.DeviceInfo.comPort, this.ComBaudrate, this.ComParity) == false)
            {
                return FunResult;
            }
            this.writeLabel(ContentAlignment.TopLeft, "Exit from firmware update mode ...");
            this.ProgressBar.ControlBarStyleProgressBar((int)CSub.PROGRESS_BAR_MODE.MARQUEE);
            bool LoopEnd = false;
            do
            {

                // Every pass asks for the mode first, so a CPU that has already switched is not
                // sent EXIT_BOOT again.
                UWPDefine.stSectorData[] RomData = null;
                //Mode変更が必要かを確認
                if (this.fncSendCommand(COMMAND.REQUEST_CPU_MODE, 0, 0, ref RomData) == (int)(E_RECV_RESULT.RX_RESULT_TIMEOUT))
                {
                    //コマンド送信に失敗
                    return FunResult;
                }

                //App modeならば終了
                if (this.CpuMode == MODE_APL)
                {
                    // Already in application mode: the loop is left and the closing wait still
                    // runs.
                    FunResult = true;
                    break;
                }

                switch (this.fncSendCommand(COMMAND.EXIT_BOOT, 0, 0, ref RomData))
                {
                    case (int)(E_RECV_RESULT.RX_RESULT_SUCCSESS):
                        LoopEnd = true;
                        FunResult = true;
                        break;
                    case (int)(E_RECV_RESULT.RX_RESULT_NAK):
                    case (int)(E_RECV_RESULT.RX_RESULT_TIMEOUT):
                        FunResult = false;
                        break;
                }
                if (FunResult == false)
                {
                    // RetryCount must exceed CHANGE_MODE_RETRY (5) to stop, so EXIT_BOOT is tried
                    // six times in all.
                    RetryCount++;
                    if (RetryCount > CHANGE_MODE_RETRY)
                    {
                        LoopEnd = true;
                        break;
                    }
                    this.TimerStartAndWait(TIMEOUT_MODE_CHANGE);
                }
            }
            while (LoopEnd == false);
            this.PortClose();
            // A wait after closing, before the next step opens the port again.
            this.TimerStartAndWait(TIMEOUT_MODE_CHANGE);
            this.ProgressBar.ControlBarStyleProgressBar((int)CSub.PROGRESS_BAR_MODE.CONTINUES);

            return FunResult;
        }
        #endregion

        #region subGetBootVersion専用
        /// <summary>
        /// Opens its own port session, sends GET_VER_BOOT and closes; on success the text is left
        /// in StrBootVersion.
        /// </summary>
        private bool subGetBootVersion(string PortNo)
        {
            UWPDefine.stSectorData[] RomData = null;
            bool FunResult = false;
            if (this.PortOpen(PortNo, this.ComBaudrate, this.ComParity) == false)
            {
                return FunResult;
            }
            FunResult = (this.fncSendCommand(COMMAND.GET_VER_BOOT, 0, 0, ref RomData) == (int)(E_RECV_RESULT.RX_RESULT_SUCCSESS));
            this.PortClose();
            return FunResult;
        }
        #endregion

        #region subGetVersion専用
        /// <summary>
        /// Opens its own port session for one GET_VER_MICOM exchange and closes it again.
        /// </summary>
        private bool subGetVersion(string PortNo, UWPDefine.VERSIONTYPE versionType)
        {
            UWPDefine.stSectorData[] RomData = null;
            bool FunResult = false;
            if (this.PortOpen(PortNo, this.ComBaudrate, this.ComParity) == false)
            {
                return FunResult;
            }
            // BOTH is sent as APL, so the reply lands in StrComVersion. VersionType keeps the
            // value sent, and GetVersion reads it afterwards.
            this.VersionType = (byte)((versionType == UWPDefine.VERSIONTYPE.BOTH) ? UWPDefine.VERSIONTYPE.APL : versionType);
            FunResult = (this.fncSendCommand(COMMAND.GET_VER_MICOM, 0, 0, ref RomData) == (int)(E_RECV_RESULT.RX_RESULT_SUCCSESS));
            this.PortClose();
            return FunResult;
        }
        #endregion

        #region GetVersion
        /// <summary>
        /// Fills pStrVersion from one or two GET_VER_MICOM exchanges, each in its own port session.
        /// APL gives StrComVersion and BOOT gives StrBootVersion. BOTH gives 'app / boot', such as
        /// '1.0105 / 1.0102'. pStrVersion stays null when any read fails.
        /// </summary>
        public bool GetVersion(string PortNo, ref string pStrVersion, UWPDefine.VERSIONTYPE versionType = UWPDefine.VERSIONTYPE.APL)
        {
            pStrVersion = null;

            //App mode
            if ((versionType == UWPDefine.VERSIONTYPE.APL) || (versionType == UWPDefine.VERSIONTYPE.BOTH))
            {
                if (this.subGetVersion(PortNo, UWPDefine.VERSIONTYPE.APL) == false)
                {
                    return false;
                }
            }

            //Boot mode
            if ((versionType == UWPDefine.VERSIONTYPE.BOOT) || (versionType == UWPDefine.VERSIONTYPE.BOTH))
            {
                if (this.subGetVersion(PortNo, UWPDefine.VERSIONTYPE.BOOT) == false)
                {
                    return false;
                }
            }

            if ((versionType == UWPDefine.VERSIONTYPE.APL) || (versionType == UWPDefine.VERSIONTYPE.BOOT))
            {
                // After a single read, VersionType tells which field was just filled.
                pStrVersion = (this.VersionType == (byte)UWPDefine.VERSIONTYPE.APL) ? this.StrComVersion : this.StrBootVersion;
            }
            else if (versionType == UWPDefine.VERSIONTYPE.BOTH)
            {
                // Both reads succeeded, so both fields hold fresh text.
                pStrVersion = string.Format("{0} / {1}", this.StrComVersion, this.StrBootVersion);
            }
            return true;
        }
        #endregion

        #region subGetIsBootMode専用
        /// <summary>
        /// isBootMode is false whenever the mode cannot be read; the port is closed on the paths
        /// that opened it.
        /// </summary>
        private bool subGetIsBootMode(out bool isBootMode)
        {
            UWPDefine.stSectorData[] RomData = null;
            bool FunResult = false;

            if (this.PortOpen(this.DeviceInfo.comPort, this.ComBaudrate, this.ComParity) == false)
            {
                isBootMode = false;
                return FunResult;
            }
            switch (this.fncSendCommand(COMMAND.REQUEST_CPU_MODE, 0, 0, ref RomData))
            {
                case (int)E_RECV_RESULT.RX_RESULT_SUCCSESS:
                    // Any mode byte other than MODE_APL counts as boot mode here.
                    isBootMode = (this.CpuMode != MODE_APL);
                    FunResult = true;
                    break;
                default:
                    isBootMode = false;
                    FunResult = false;
                    break;
            }
            this.PortClose();
            return FunResult;
        }
        #endregion

        #region Get Shimuke Code
        /// <summary>
        /// Reads the Simuke code through USER_GET_SIMUKE_CODE in its own port session; pSimukeCode
        /// is 0x00 on any failure.
        /// </summary>
        private bool subGetSimukeCode(ref byte pSimukeCode)
        {
            UWPDefine.stSectorData[] RomData = null;
            bool FunResult = false;
            byte shimukeCode;

            if (this.PortOpen(this.DeviceInfo.comPort, this.ComBaudrate, this.ComParity) == false)
            {
                pSimukeCode = 0x00;
                return FunResult;
            }
            switch (this.fncSendCommand(COMMAND.USER_GET_SIMUKE_CODE, 0, 0, ref RomData))
            {
                case (int)E_RECV_RESULT.RX_RESULT_SUCCSESS:
                    shimukeCode = this.SimukeCode;
                    FunResult = true;
                    break;
                default:
                    shimukeCode = 0x00;
                    FunResult = false;
                    break;
            }
            this.PortClose();
            pSimukeCode = shimukeCode;
            return FunResult;
        }
        #endregion

        #region subWriteE2P
        /// <summary>
        /// Writes the RF EEPROM image held in HexTable to the device two records (32 bytes) at a
        /// time. Only record pairs whose first address lies within SizeRFE2P's start and end, both
        /// inclusive, are written. USER_SET_POWER_OFF is sent first. A copy of the written bytes is
        /// built in RomData for the debug dump.
        /// </summary>
        private bool subWriteE2P()
        {
            UWPDefine.stSectorData[] RomData = new UWPDefine.stSectorData[1];
            // One page spanning the range plus 64 bytes, enough for the bytes placed at the
            // highest in-range address. A start of 0x0000 and an end of 0x07E0 give 0x820 bytes.
            RomData[0].AddPage(this.SizeRFE2P.SectorStartAddress, (this.SizeRFE2P.SectorEndAddress - this.SizeRFE2P.SectorStartAddress) + 64);
            RomData[0].SectorStartAddress = this.SizeRFE2P.SectorStartAddress;
            // fncFileOpenRFE2P rebuilds HexTable from FirmwareRscTexts.RFE2P, which
            // ConfirmSimukeCode loaded for the matched code.
            if (this.fncFileOpenRFE2P(UWPDefine.FirmwareRscTexts.RFE2P))
            {
                for (int i = 0; i < this.HexTable.Rows.Count; i++)
                {
                    int CompAddress = Convert.ToInt32(this.HexTable.Rows[i][0].ToString(), 16);
                    bool DowloadStart = (CompAddress == this.SizeRFE2P.SectorStartAddress) ? true : false;
                    bool DowloadEnd = (CompAddress == this.SizeRFE2P.SectorEndAddress) ? true : false;

                    if (DowloadStart & DowloadEnd)
                    {
                        break;
                    }
                }
            }
            bool FunResult = true;
            // No parsed records means nothing to write, and the step fails before the port is
            // opened.
            if (this.HexTable.Rows.Count == 0)
            {
                return false;
            }
            if (this.PortOpen(this.DeviceInfo.comPort, this.ComBaudrate, this.ComParity) == false)
            {
                return false;
            }
            // Only a timeout stops here; a NAK to the power-off command lets the write go ahead.
            if (this.fncSendCommand(COMMAND.USER_SET_POWER_OFF, 0, 0, ref RomData) == (int)(E_RECV_RESULT.RX_RESULT_TIMEOUT))
            {
                this.PortClose();
                return false;
            }

            this.ProgressBar.SetProgressBarValue(0);
            this.ProgressBar.SetProgressBarMaximum(0);
            this.ProgressBar.ControlBarStyleProgressBar((int)CSub.PROGRESS_BAR_MODE.CONTINUES);
            this.writeLabel(ContentAlignment.TopLeft, "RF E2P Update : Writing new data ...");
            this.ProgressBar.IncProgressStep(ref this.CurrentStep, this.TotalStep);
            string[] E2PArray = new string[100];
            DataRow NowProgressData;
            int Address, AdressMax, AddressMin;
            Address = AdressMax = AddressMin = 0;
            AddressMin = this.SizeRFE2P.SectorStartAddress;
            AdressMax = this.SizeRFE2P.SectorEndAddress;

            int FirstAddress = Convert.ToInt32(this.HexTable.Rows[0][0].ToString(), 16);
            int LastAddress = Convert.ToInt32(this.HexTable.Rows[this.HexTable.Rows.Count - 1][0].ToString(), 16);

            // The progress maximum gets 2 per in-range pair. The loop below steps once inside the
            // range test and once after it, so out-of-range pairs also move the bar by one.
            for (int NowProgress = 0; NowProgress < this.HexTable.Rows.Count; NowProgress += 2)
            {
                Address = Convert.ToInt32(this.HexTable.Rows[NowProgress][0].ToString(), 16);
                if ((AddressMin <= Address) && (AdressMax >= Address))
                {
                    ProgressBar.AddProgressBarMaximum(2);
                }
            }
            for (int NowProgress = 0; NowProgress < this.HexTable.Rows.Count; NowProgress += 2)
            {
                Application.DoEvents();
                Address = Convert.ToInt32(this.HexTable.Rows[NowProgress][0].ToString(), 16);
                // The range test uses only the first row's address of each pair.
                if ((AddressMin <= Address) && (AdressMax >= Address))
                {
                    this.ProgressBar.PerformStep();
                    // E2PData is rebuilt for each pair: the first row's columns 1-2 (address MSB
                    // and LSB) and its 16 data bytes in columns 3-18, then the second row's 16
                    // data bytes. Rows are taken two at a time, so each in-range record must be
                    // followed by its partner row.
                    NowProgressData = this.HexTable.NewRow();
                    NowProgressData = this.HexTable.Rows[NowProgress];
                    int E2PCheckSum = 0;
                    Array.Resize<byte>(ref this.E2PData, 34);
                    short DataCount = 0;
                    for (int i = 1; i <= 18; i++)
                    {
                        this.E2PData[DataCount] = Convert.ToByte(Convert.ToInt16(NowProgressData[i].ToString(), 16));
                        E2PCheckSum += this.E2PData[DataCount];
                        DataCount++;
                    }
                    NowProgressData = this.HexTable.NewRow();
                    // The second row's own address columns (1-2) are skipped; only its data bytes
                    // are appended.
                    NowProgressData = this.HexTable.Rows[NowProgress + 1];
                    for (int i = 3; i <= 18; i++)
                    {
                        this.E2PData[DataCount] = Convert.ToByte(Convert.ToInt16(NowProgressData[i].ToString(), 16));
                        E2PCheckSum += this.E2PData[DataCount];
                        DataCount++;
                    }
                    // Bytes 2..33, the data without the address, are mirrored at the record's
                    // offset from the range start for the debug dump.
                    for (int i = 0; i < 32; i++)
                    {
                        RomData[0].PageData[0].SendData[(Address - RomData[0].SectorStartAddress) + i] = this.E2PData[i + 2];
                    }
                    writeLabel(ContentAlignment.TopLeft, ("RF E2P Write : Write data ...0x" + this.HexTable.Rows[NowProgress][0].ToString().ToUpper()));
                    if (this.fncSendCommand(COMMAND.EEP_ROM_WRITE, 0, 0, ref RomData) == (int)(E_RECV_RESULT.RX_RESULT_TIMEOUT))
                    {
                        this.PortClose();
                        return false;
                    }
                    // A short pause between consecutive EEPROM write frames.
                    Thread.Sleep(1);
                }
                // Runs for every pair, whether in range or not.
                this.ProgressBar.PerformStep();
            }
            this.PortClose();
            if (Constant.DebugMode) this.subRomData2TextFile(UWPDefine.DBG.WRITE_SEND_DATA, RomData, this.DummyRFE2PFileNameForDebugMode);
            return FunResult;
        }
        #endregion

        #region subReadE2P
        /// <summary>
        /// Verifies the RF EEPROM against HexTable, reading one pair of records per EEP_ROM_READ
        /// and comparing the first 32 returned bytes with the pair's 32 data bytes. It stops at the
        /// first mismatch with a message giving the address and returns false; a timeout also
        /// returns false. HexTable must already be filled, as subWriteE2P does.
        /// </summary>
        private bool subReadE2P()
        {
            UWPDefine.stSectorData[] RomData = new UWPDefine.stSectorData[1];
            RomData[0].AddPage(this.SizeRFE2P.SectorStartAddress, (this.SizeRFE2P.SectorEndAddress - this.SizeRFE2P.SectorStartAddress) + 64);
            RomData[0].SectorStartAddress = this.SizeRFE2P.SectorStartAddress;
            bool FunResult = true;

            // The records come from the earlier write step's parse; this method does not reload
            // them.
            if (this.HexTable.Rows.Count == 0)
            {
                return false;
            }
            if (this.PortOpen(this.DeviceInfo.comPort, this.ComBaudrate, this.ComParity) == false)
            {
                return false;
            }

            this.ProgressBar.SetProgressBarValue(0);
            this.ProgressBar.SetProgressBarMaximum(0);
            this.ProgressBar.ControlBarStyleProgressBar((int)CSub.PROGRESS_BAR_MODE.CONTINUES);
            writeLabel(ContentAlignment.TopLeft, "RF E2P Verify : Reading data ...");
            this.ProgressBar.IncProgressStep(ref this.CurrentStep, this.TotalStep);

            string[] E2PArray = new string[100];
            DataRow NowProgressData;
            byte[] E2PData = new byte[31];
            int Address, AdressMax, AddressMin;
            Address = AdressMax = AddressMin = 0;
            AddressMin = this.SizeRFE2P.SectorStartAddress;
            AdressMax = this.SizeRFE2P.SectorEndAddress;
            int FirstAddress = Convert.ToInt32(this.HexTable.Rows[0][0].ToString(), 16);
            int LastAddress = Convert.ToInt32(this.HexTable.Rows[this.HexTable.Rows.Count - 1][0].ToString(), 16);

            // One progress step per in-range pair here, half of what the write step uses.
            for (int NowProgress = 0; NowProgress < this.HexTable.Rows.Count; NowProgress += 2)
            {
                Address = Convert.ToInt32(this.HexTable.Rows[NowProgress][0].ToString(), 16);
                if ((AddressMin <= Address) && (AdressMax >= Address))
                {
                    ProgressBar.AddProgressBarMaximum(1);
                }
            }

            for (int NowProgress = 0; NowProgress < this.HexTable.Rows.Count; NowProgress += 2)
            {
                Application.DoEvents();
                Address = Convert.ToInt32(this.HexTable.Rows[NowProgress][0].ToString(), 16);
                if ((AddressMin <= Address) && (AdressMax >= Address))
                {
                    this.ProgressBar.PerformStep();
                    NowProgressData = this.HexTable.NewRow();
                    NowProgressData = this.HexTable.Rows[NowProgress];
                    // Both buffers are 34 bytes: the 32 expected data bytes plus two trailing
                    // zeros, matched by the 34 reply bytes copied into E2PVerifyData.
                    Array.Resize<byte>(ref E2PData, 34);
                    Array.Resize<byte>(ref this.E2PVerifyData, 34);
                    short DataCount = 0;
                    for (int i = 1; i < 19; i++)
                    {
                        switch (i)
                        {
                            case 1:
                                // The row's address columns become the EEP_ROM_READ address, so a
                                // row at '0100' sends 01 00.
                                this.E2PAdrsMSB = (Convert.ToByte(Convert.ToInt16(NowProgressData[i].ToString(), 16)));
                                break;
                            case 2:
                                this.E2PAdrsLSB = (Convert.ToByte(Convert.ToInt16(NowProgressData[i].ToString(), 16)));
                                break;
                            default:
                                E2PData[DataCount] = Convert.ToByte(Convert.ToInt16(NowProgressData[i].ToString(), 16));
                                DataCount++;
                                break;
                        }
                    }
                    NowProgressData = this.HexTable.NewRow();
                    NowProgressData = this.HexTable.Rows[NowProgress + 1];
                    for (int i = 3; i < 19; i++)
                    {
                        E2PData[DataCount] = Convert.ToByte(Convert.ToInt16(NowProgressData[i].ToString(), 16));
                        DataCount++;
                    }
                    // Expected data is placed at the record's offset for the debug dump, including
                    // the two trailing zeros.
                    for (int i = 0; i < E2PData.Length; i++)
                    {
                        RomData[0].PageData[0].ReadData[(Address - RomData[0].SectorStartAddress) + i] = E2PData[i];
                    }
                    writeLabel(ContentAlignment.TopLeft, ("RF E2P Verify : Reading data ...0x" + this.HexTable.Rows[NowProgress][0].ToString().ToUpper()));
                    if (this.fncSendCommand(COMMAND.EEP_ROM_READ, 0, 0, ref RomData) == (int)(E_RECV_RESULT.RX_RESULT_TIMEOUT))
                    {
                        this.PortClose();
                        return false;
                    }
                    Thread.Sleep(1);
                }
                else
                {
                    // A pair outside the range was not read, so there is nothing to compare.
                    continue;
                }
                // Compared as hex text over Length - 2 = 32 bytes, so the two trailing bytes of
                // each buffer are ignored.
                string ComparisonSource = string.Empty;
                string ComparisonTarget = string.Empty;
                for (int i = 0; i < (E2PData.Length - 2); i++)
                {
                    ComparisonSource += string.Format("{0:X2}", E2PData[i]).ToUpper();
                }
                for (int i = 0; i < (this.E2PVerifyData.Length - 2); i++)
                {
                    ComparisonTarget += string.Format("{0:X2}", this.E2PVerifyData[i]).ToUpper();
                }
                if (ComparisonSource == ComparisonTarget)
                {
                    writeLabel(ContentAlignment.TopLeft, ("RF E2P Verify : Reading data ...0x" + this.HexTable.Rows[NowProgress][0].ToString().ToUpper()) + " OK");
                }
                else
                {
                    writeLabel(ContentAlignment.TopLeft, ("RF E2P Verify : Reading data ...0x" + this.HexTable.Rows[NowProgress][0].ToString().ToUpper()) + " NG");
                    // The address in the message comes from the same bytes sent with the read, so
                    // 01 and 00 give 'Address : 0x0100'.
                    string strErrAddress = string.Format("Address : 0x{0:x2}{1:x2}", this.E2PAdrsMSB, this.E2PAdrsLSB);
                    UWPMsg.SubMsg(UWPMsg.MSG.MSG_RFE2P_VERIFY_ERROR, strErrAddress);
                    FunResult = false;
                    break;
                }
            }
            // One final step after the loop, whether it ended normally or at a mismatch.
            this.ProgressBar.PerformStep();
            this.PortClose();
            if (Constant.DebugMode) this.subRomData2TextFile(UWPDefine.DBG.WRITE_READ_DATA, RomData, this.DummyRFE2PFileNameForDebugMode);
            return FunResult;
        }
        #endregion

        #region subOnlyReadE2P
        /// <summary>
        /// Reads the in-range RF EEPROM records without comparing anything. Once the port is open,
        /// a timeout is the only failure. It loads HexTable itself from FirmwareRscTexts.RFE2P.
        /// </summary>
        private bool subOnlyReadE2P()
        {
            UWPDefine.stSectorData[] RomData = new UWPDefine.stSectorData[0];
            Array.Resize<UWPDefine.stSectorData>(ref RomData, 1);
            RomData[0].AddPage(this.SizeRFE2P.SectorStartAddress, (this.SizeRFE2P.SectorEndAddress - this.SizeRFE2P.SectorStartAddress) + 64);
            RomData[0].SectorStartAddress = this.SizeRFE2P.SectorStartAddress;
            if (this.fncFileOpenRFE2P(UWPDefine.FirmwareRscTexts.RFE2P))
            {
                for (int i = 0; i < this.HexTable.Rows.Count; i++)
                {
                    int CompAddress = Convert.ToInt32(this.HexTable.Rows[i][0].ToString(), 16);
                    bool DowloadStart = (CompAddress == this.SizeRFE2P.SectorStartAddress) ? true : false;
                    bool DowloadEnd = (CompAddress == this.SizeRFE2P.SectorEndAddress) ? true : false;

                    if (DowloadStart & DowloadEnd)
                    {
                        break;
                    }
                }
            }
            if (this.HexTable.Rows.Count == 0)
            {
                return false;
            }
            if (this.PortOpen(this.DeviceInfo.comPort, this.ComBaudrate, this.ComParity) == false)
            {
                return false;
            }
            this.ProgressBar.SetProgressBarValue(0);
            this.ProgressBar.SetProgressBarMaximum(0);
            this.ProgressBar.ControlBarStyleProgressBar((int)CSub.PROGRESS_BAR_MODE.CONTINUES);
            this.writeLabel(ContentAlignment.TopLeft, "RF E2P Only Read : Reading data ...");
            string[] E2PArray = new string[100];
            DataRow NowProgressData;
            byte[] E2PData = new byte[31];
            short DataCount = 0;
            int Address, AdressMax, AddressMin;
            Address = AdressMax = AddressMin = 0;
            AddressMin = this.SizeRFE2P.SectorStartAddress;
            AdressMax = this.SizeRFE2P.SectorEndAddress;
            int FirstAddress = Convert.ToInt32(this.HexTable.Rows[0][0].ToString(), 16);
            int LastAddress = Convert.ToInt32(this.HexTable.Rows[this.HexTable.Rows.Count - 1][0].ToString(), 16);
            for (int NowProgress = 0; NowProgress < this.HexTable.Rows.Count; NowProgress += 2)
            {
                Address = Convert.ToInt32(this.HexTable.Rows[NowProgress][0].ToString(), 16);
                if ((AddressMin <= Address) && (AdressMax >= Address))
                {
                    ProgressBar.AddProgressBarMaximum(2);
                }
            }
            for (int NowProgress = 0; NowProgress < this.HexTable.Rows.Count; NowProgress += 2)
            {
                Application.DoEvents();
                Address = Convert.ToInt32(this.HexTable.Rows[NowProgress][0].ToString(), 16);
                if ((AddressMin <= Address) && (AdressMax >= Address))
                {
                    ProgressBar.AddProgressBarValue(2);
                    NowProgressData = this.HexTable.NewRow();
                    NowProgressData = this.HexTable.Rows[NowProgress];
                    // Here the buffers are 31 bytes, so 16 data bytes come from the first row and
                    // 15 from the second, and 31 reply bytes are copied.
                    Array.Resize<byte>(ref E2PData, 31);
                    Array.Resize<byte>(ref this.E2PVerifyData, 31);
                    DataCount = 0;
                    for (int i = 1; i < 19; i++)
                    {
                        switch (i)
                        {
                            case 1:
                                this.E2PAdrsMSB = (Convert.ToByte(Convert.ToInt16((string)NowProgressData[i], 16)));
                                break;
                            case 2:
                                this.E2PAdrsLSB = (Convert.ToByte(Convert.ToInt16((string)NowProgressData[i], 16)));
                                break;
                            default:
                                E2PData[DataCount] = Convert.ToByte(Convert.ToInt16((string)NowProgressData[i], 16));
                                DataCount++;
                                break;
                        }
                    }
                    NowProgressData = this.HexTable.NewRow();
                    NowProgressData = this.HexTable.Rows[NowProgress + 1];
                    int ColumnIndex = 3;
                    // Fills from column 3 of the second row until the 31-byte buffer is full,
                    // which stops at column 17.
                    while (DataCount < E2PData.Length)
                    {
                        E2PData[DataCount] = Convert.ToByte(Convert.ToInt16(NowProgressData[ColumnIndex].ToString(), 16));
                        DataCount++;
                        ColumnIndex++;
                    }
                    for (int i = 0; i < E2PData.Length; i++)
                    {
                        RomData[0].PageData[0].ReadData[(Address - RomData[0].SectorStartAddress) + i] = E2PData[i];
                    }
                    writeLabel(ContentAlignment.TopLeft, ("RF E2P Verify : Reading data ...0x" + this.HexTable.Rows[NowProgress][0].ToString().ToUpper()));
                    if (this.fncSendCommand(COMMAND.EEP_ROM_READ, 0, 0, ref RomData) == (int)(E_RECV_RESULT.RX_RESULT_TIMEOUT))
                    {
                        this.PortClose();
                        return false;
                    }
                    Thread.Sleep(1);
                }
            }
            this.ProgressBar.PerformStep();
            this.PortClose();
            if (Constant.DebugMode) this.subRomData2TextFile(UWPDefine.DBG.WRITE_READ_DATA, RomData, this.DummyRFE2PFileNameForDebugMode);
            return true;
        }
        #endregion

        /// <summary>
        /// Sends USB_UPDATE_ENABLE (ENABLE for true, DISABLE for false) in its own port session and
        /// returns whether the device accepted it. A NOTSUPPORT NAK counts as accepted.
        /// UsbAccessEnable keeps the new value on success and gets the previous one back on
        /// failure. When the port cannot be opened, false is returned only if the dialog returns
        /// OK; otherwise the command is still sent.
        /// </summary>
        public bool SetUsbAccessEnable(string ComPort, bool UsbAccess)
        {
            bool FunResult = false;

            if (this.PortOpen(ComPort, this.ComBaudrate, this.ComParity) == false)
            {
                if (UWPMsg.SubMsg(UWPMsg.MSG.UNABLECONNECT) == DialogResult.OK)
                {
                    this.MainForm.Cursor = System.Windows.Forms.Cursors.Default;
                    this.ProgressBar.InitProgressBar();
                    return FunResult;
                }
            }
            UWPDefine.stSectorData[] FlashRomData = null;
            // The old value is saved so a rejected or unanswered command leaves the flag as it
            // was.
            bool BefAccessValue = this.UsbAccessEnable;
            this.UsbAccessEnable = UsbAccess;

            switch (this.fncSendCommand(COMMAND.USB_UPDATE_ENABLE, 0, 0, ref FlashRomData))
            {
                case (int)E_RECV_RESULT.RX_RESULT_SUCCSESS:
                    FunResult = true;
                    break;
                case (int)E_RECV_RESULT.RX_RESULT_NAK:
                case (int)E_RECV_RESULT.RX_RESULT_TIMEOUT:
                    this.UsbAccessEnable = BefAccessValue;
                    this.PortClose();
                    return FunResult;
            }
            this.PortClose();

            return FunResult;
        }

        /// <summary>
        /// True only when PortName is among the device's ports listed now, so the wait after
        /// ENTER_BOOT lasts until the port reappears.
        /// </summary>
        private bool fncCheckComNo(string PortName)
        {
            // GetUseComNo fills Com; when it returns false the port counts as not found.
            UWPDefine.stPortAndPID[] Com = null;
            bool FunResult = false;
            if (this.GetUseComNo(ref Com))
            {
                foreach (UWPDefine.stPortAndPID Port in Com)
                {
                    if (Port.PortNo == PortName)
                    {
                        FunResult = true;
                        break;
                    }
                }
            }
            return FunResult;
        }

        /// <summary>
        /// Zeroes the whole shared receive buffer and resets the received count, so leftover bytes
        /// cannot pass the STX, length and ETX checks in fncSendBinary. ReadRequestByteCount is
        /// parked at uint.MaxValue.
        /// </summary>
        private void clearRxBuffer()
        {
            for (int i = 0; i < GVar.RxBuffer.Length; i++)
            {
                GVar.RxBuffer[i] = 0;
            }
            GVar.RxReceivedIndex = 0;
            GVar.ReadRequestByteCount = uint.MaxValue;
        }

        #region ConfirmSimukeCode
        /// <summary>
        /// Loads the RF EEPROM image for the device's region code. Returns false when no channel
        /// plan matches it.
        /// </summary>
        private bool ConfirmSimukeCode(string pkgFilePath, byte shimukeCode, UpdateFile[] chPlanFile)
        {
            // シムケコード合致するファイルからrfE2Pファイルを読み込み
            var updateFile = chPlanFile.Where(x => Convert.ToByte(x.shimukeCode, 16) == shimukeCode).FirstOrDefault();
            // chPlanFile's shimukeCode strings are parsed as hex, so '1A' matches a code of 0x1A,
            // and the first match wins. A non-hex entry reached before the match throws from
            // Convert.ToByte. With no match the result's fileName is null and false is returned.
            if (updateFile.fileName == null)
            {
                return false;
            }
            var openFile = new CFile();
            // A matching entry whose file cannot be opened throws instead of returning false, so
            // callers see it as an exception.
            if (openFile.OpenEncryptedFile(pkgFilePath, updateFile.fileName, ref UWPDefine.FirmwareRscTexts.RFE2P) == false)
            {
                throw new DWXUpdaterException();
            }

            return true;
        }
        #endregion
        #region GetCommandType
        /// <summary>
        /// Row 0 is used only for the one exact deviceName string tested here; every other name
        /// uses row 1.
        /// </summary>
        private int GetCommandType()
        {
            return this.Config.deviceName == "URX-P41D" ? (int)UWPTYPE.UWP_TYPE_URX_P41D : (int)UWPTYPE.UWP_TYPE_UWP_OTHER;
        }
        #endregion

        #region writeLabel
        /// <summary>
        /// Sets the label's alignment. Visibility follows the message: shown when it is non-empty,
        /// hidden for null or empty, which callers use to clear it after a step.
        /// </summary>
        private void writeLabel(ContentAlignment aligment, string message)
        {
            MainForm.messageLabel3.TextAlign = aligment;
            if (!string.IsNullOrEmpty(message))
            {
                MainForm.messageLabel3.Visible = true;
            }
            else
            {
                MainForm.messageLabel3.Visible = false;
            }
        }        
        #endregion
        #region Timer
        /// <summary>
        /// Restarts the WAIT timer from zero with a TIMEOUT_GENERAL interval. The timeouts
        /// elsewhere are divided by TIMEOUT_GENERAL before being compared with this timer.
        /// </summary>
        private void TimerStart()
        {
            Tim.StopTimer(E_TIMER_ID.WAIT);
            MainForm.TimWait.Enabled = true;
            MainForm.TimWait.Interval = TIMEOUT_GENERAL;
            Tim.ClearTimer(E_TIMER_ID.WAIT);
            Tim.StartTimer(E_TIMER_ID.WAIT);
        }
        /// <summary>
        /// Waits waitTime / TIMEOUT_GENERAL counts through SoftWait, so 2000 ms gives 2.
        /// </summary>
        private void TimerStartAndWait(int waitTime)
        {
            TimerStart();
            Tim.SoftWait(waitTime / TIMEOUT_GENERAL);
        }
        #endregion

        /// <summary>
        /// Turns Intel HEX lines into equally sized sectors and pages indexed by address. Record
        /// type 04 sets the upper 16 address bits, type 00 supplies data, and other types are
        /// ignored. RomData always starts with sector 0 holding one page and grows only as far as
        /// the highest address seen. Returns true; malformed lines throw from Substring or Convert.
        /// </summary>
        private bool fncFileOpenHex(string[] strRscText, string FileName, ref UWPDefine.stSectorData[] RomData, int SectorSize, int PageSize)
        {
            RomData = new UWPDefine.stSectorData[1];
            RomData[0].AddPage(0, PageSize);
            RomData[0].SectorStartAddress = 0;
            int Cnt = 0;
            int UpperAddr = 0;
            do
            {
                string val = strRscText[Cnt];
                // The record type is parsed as decimal, which gives the same numbers as hex for 00
                // and 04.
                short Record = Convert.ToInt16(val.Substring((int)IntelHexINDEX.RECORDTYPE, 2));
                switch (Record)
                {
                    case 0x04:
                        // Data '0801' sets UpperAddr to 0x08010000, which is added to the 16-bit
                        // address of each following data record.
                        UpperAddr = Convert.ToInt32(val.Substring((int)IntelHexINDEX.DATA, 4), 16) * 0x10000;
                        break;
                    case 0x00:
                        short ByteCount = Convert.ToInt16(val.Substring((int)IntelHexINDEX.BYTECOUNT, 2), 16);
                        int Address = UpperAddr + Convert.ToInt32(val.Substring((int)IntelHexINDEX.ADDRESS, 4), 16);
                        for (int DataCnt = 0; DataCnt < ByteCount; DataCnt++)
                        {
                            int NowAddress = Address + DataCnt;
                            // With a SectorSize of 0x10000 and a PageSize of 0x100, address
                            // 0x12345 goes to sector 1, page 0x23, byte 0x45.
                            int SetSectorIndex = NowAddress / SectorSize;
                            int SetPageIndex = (NowAddress % SectorSize) / PageSize;
                            // Sectors and pages are added in address order up to the one that
                            // holds the byte, so each index stands for its own address.
                            while (SetSectorIndex >= RomData.Length)
                            {
                                Array.Resize<UWPDefine.stSectorData>(ref RomData, RomData.Length + 1);
                                RomData[RomData.Length - 1].SectorStartAddress = (RomData.Length - 1) * SectorSize;
                                RomData[RomData.Length - 1].AddPage((RomData.Length - 1) * SectorSize, PageSize);
                            }
                            // Pages are appended in order up to the one holding the byte, so each
                            // page's start address is the sector start plus its index times
                            // PageSize.
                            while (SetPageIndex >= RomData[SetSectorIndex].PageData.Length)
                            {
                                RomData[SetSectorIndex].AddPage((SetSectorIndex * SectorSize) + (RomData[SetSectorIndex].PageData.Length * PageSize), PageSize);
                            }
                            RomData[SetSectorIndex].PageData[SetPageIndex].SendData[NowAddress - ((SetSectorIndex * SectorSize) + (SetPageIndex * PageSize))] = Convert.ToInt16(val.Substring(((int)IntelHexINDEX.OFFSET + (DataCnt * 2)), 2), 16);
                        }
                        break;
                }
                Cnt++;
            }
            while (Cnt < strRscText.Length);
            if (Constant.DebugMode) this.subRomData2TextFile(UWPDefine.DBG.WRITE_SEND_DATA, RomData, FileName);
            return true;
        }

        /// <summary>
        /// Motorola S-record counterpart that uses the CPU sector table. Lines whose two-character
        /// record field reads S1, S2 or S3 carry 4-, 6- or 8-digit addresses, and their data start
        /// shifts right by 0, 2 or 4 characters. Each byte is placed with GetSectorIndex and
        /// AddData, and other record types are skipped.
        /// </summary>
        private bool fncFileOpenMot(string[] strRscText, string FileName, ref UWPDefine.stSectorData[] RomData, UWPDefine.stCpuRomSizeTable SizeInfo)
        {
            RomData = new UWPDefine.stSectorData[SizeInfo.Sector.Length];
            for (int i = 0; i < RomData.Length; i++)
            {
                RomData[i].Initialize(SizeInfo.Sector[i].SectorStartAddress, SizeInfo.Sector[i].SectorSize, SizeInfo.Sector[i].PageSize);
            }
            int Cnt = 0;

            do
            {
                string val = strRscText[Cnt];
                string Record = val.Substring((int)IntelHexINDEX.STARTCODE + 1, 2);
                short ByteCount;
                int Address;
                switch (Record)
                {
                    case "S1":
                        ByteCount = Convert.ToInt16(val.Substring((int)IntelHexINDEX.BYTECOUNT + 2, 2), 16);
                        Address = Convert.ToInt32(val.Substring((int)IntelHexINDEX.ADDRESS_LSB, 4), 16);
                        for (int DataCnt = 0; DataCnt < (ByteCount - 4); DataCnt++)
                        {
                            int NowAddress = Address + DataCnt;
                            int SetSectorIndex = SizeInfo.GetSectorIndex(NowAddress);
                            RomData[SetSectorIndex].AddData(NowAddress, SizeInfo.Sector[SetSectorIndex].PageSize, Convert.ToByte(val.Substring(((int)IntelHexINDEX.DATA + (DataCnt * 2)), 2), 16));
                        }
                        break;
                    case "S2":
                        ByteCount = Convert.ToInt16(val.Substring((int)IntelHexINDEX.BYTECOUNT + 2, 2), 16);
                        Address = Convert.ToInt32(val.Substring((int)IntelHexINDEX.ADDRESS_LSB, 6), 16);
                        for (int DataCnt = 0; DataCnt < (ByteCount - 5); DataCnt++)
                        {
                            int NowAddress = Address + DataCnt;
                            int SetSectorIndex = SizeInfo.GetSectorIndex(NowAddress);
                            RomData[SetSectorIndex].AddData(NowAddress, SizeInfo.Sector[SetSectorIndex].PageSize, Convert.ToByte(val.Substring(((int)IntelHexINDEX.DATA + 2 + (DataCnt * 2)), 2), 16));
                        }
                        break;
                    case "S3":
                        ByteCount = Convert.ToInt16(val.Substring((int)IntelHexINDEX.BYTECOUNT + 2, 2), 16);
                        Address = Convert.ToInt32(val.Substring((int)IntelHexINDEX.ADDRESS_LSB, 8), 16);
                        for (int DataCnt = 0; DataCnt < (ByteCount - 6); DataCnt++)
                        {
                            int NowAddress = Address + DataCnt;
                            int SetSectorIndex = SizeInfo.GetSectorIndex(NowAddress);
                            RomData[SetSectorIndex].AddData(NowAddress, SizeInfo.Sector[SetSectorIndex].PageSize, Convert.ToByte(val.Substring(((int)IntelHexINDEX.DATA + 4 + (DataCnt * 2)), 2), 16));
                        }
                        break;
                }
                Cnt++;
            }
            while (Cnt < strRscText.Length);
            if (Constant.DebugMode)
            {
                this.subRomData2TextFile(UWPDefine.DBG.WRITE_SEND_DATA, RomData, FileName);
            }
            return true;
        }

        /// <summary>
        /// Intel HEX parser for the CPU image. Each data byte is placed through the sector table
        /// with GetSectorIndex and AddData, so sectors keep the table's addresses instead of
        /// growing by address. When the ENCRYPTION marker disagrees with Encryption_File_Exist, the
        /// user is told. If that dialog returns OK, it tries subExitBootLoader, throws when that
        /// fails and FAIL is acknowledged, and otherwise returns false.
        /// </summary>
        private bool fncFileOpenHEX_STM(string[] strRscText, string FileName, ref UWPDefine.stSectorData[] RomData, UWPDefine.stCpuRomSizeTable SizeInfo)
        {
            RomData = new UWPDefine.stSectorData[SizeInfo.Sector.Length];
            for (int i = 0; i < RomData.Length; i++)
            {
                RomData[i].Initialize(SizeInfo.Sector[i].SectorStartAddress, SizeInfo.Sector[i].SectorSize, SizeInfo.Sector[i].PageSize);
            }

            string EncryptionFlg = "";
            int Cnt = 0;
            int UpperAddr = 0;
            do
            {
                string val = strRscText[Cnt];

                // The marker line is only noted and skipped; it is not parsed as a record.
                if (val == "ENCRYPTION")
                {
                    EncryptionFlg = "ENCRYPTION_ON";
                    Cnt++;
                    continue;
                }
                short Record = Convert.ToInt16(val.Substring((int)IntelHexINDEX.RECORDTYPE, 2));
                switch (Record)
                {
                    case 0x04:
                        UpperAddr = Convert.ToInt32(val.Substring((int)IntelHexINDEX.DATA, 4), 16) * 0x10000;
                        break;
                    case 0x00:
                        short ByteCount = Convert.ToInt16(val.Substring((int)IntelHexINDEX.BYTECOUNT, 2), 16);
                        int Address = UpperAddr + Convert.ToInt32(val.Substring((int)IntelHexINDEX.ADDRESS, 4), 16);
                        for (int DataCnt = 0; DataCnt < ByteCount; DataCnt++)
                        {
                            int NowAddress = Address + DataCnt;
                            // An address outside every table sector is resolved by GetSectorIndex;
                            // the byte lands in the sector it returns.
                            int SetSectorIndex = SizeInfo.GetSectorIndex(NowAddress);
                            RomData[SetSectorIndex].AddData(NowAddress, SizeInfo.Sector[SetSectorIndex].PageSize, Convert.ToByte(val.Substring(((int)IntelHexINDEX.DATA + (DataCnt * 2)), 2), 16));
                        }
                        break;
                }
                Cnt++;
            }
            while (Cnt < strRscText.Length);
            if (Constant.DebugMode)
            {
                this.subRomData2TextFile(UWPDefine.DBG.WRITE_SEND_DATA, RomData, FileName);
            }

            // A mismatch means an encrypted image without encryption configured, or a plain image
            // with encryption configured.
            if (((EncryptionFlg == "ENCRYPTION_ON") && (!Encryption_File_Exist)) ||
                ((EncryptionFlg == "") && (Encryption_File_Exist)))
            {
                if (UWPMsg.SubMsg(UWPMsg.MSG.MSG_ENCRYPTION_TRANSFER_SET_ERROR) == DialogResult.OK)
                {
                    if (subExitBootLoader() == false && UWPMsg.SubMsg(UWPMsg.MSG.FAIL) == DialogResult.OK)
                    {
                        throw new DWXUpdaterException();
                    }
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Parses the package's parameter text once; later calls return true without parsing it
        /// again. Returns false when there is no parameter text.
        /// </summary>
        public bool CheckPackageFolder()
        {
            bool FunResult = false;
            if (this.IsPIDOpened)
            {
                return true;
            }
            else
            {
                if (UWPDefine.FirmwareRscTexts.PID_Data != null && UWPDefine.FirmwareRscTexts.PID_Data.Length > 0)
                {
                    this.IsPIDOpened = true;
                    FunResult = true;

                    this.fncFileOpenPID(UWPDefine.FirmwareRscTexts.PID_Data);
                }
            }

            return FunResult;
        }

        private void subRomData2TextFile(UWPDefine.DBG Mode, UWPDefine.stSectorData[] RomData, string FileName)
        {
        }

        private void subHexData2TextFile(UWPDefine.DBG Mode, UWPDefine.stSectorData[] RomData, string FileName)
        {
        }

        /// <summary>
        /// Parses 'NAME = value' lines. Text after '#' is dropped, the line is upper-cased, tabs
        /// become spaces and the prefixes 0X, &amp;H and $ are removed. '  fpga_page_size = 0x100 #
        /// note' therefore yields FPGA_PAGE_SIZE with 0x100 = 256. Sizes and checksums are hex and
        /// fall back to UWPDefine defaults when 0, while BAUDRATE is decimal. Unknown names are
        /// ignored; a known name with no '=' throws.
        /// </summary>
        private void fncFileOpenPID(string[] strRscText)
        {
            // Defaults for a fresh parse: no EEPROM range (an end of 0 turns the EEPROM steps off)
            // and FPGA checksum values that select page read-back verification.
            this.SizeRFE2P.SectorEndAddress = 0;
            this.SizeRFE2P.SectorStartAddress = 0;
            this.ModelName = string.Empty;
            this.SizeFpga.Checksum = 0x070000;
            this.SizeFpga.ChecksumAns = 0x070000;
            this.SizeDsp.Checksum = UWPDefine.DEF_DSP_CHECKSUM;
            this.SizeDsp.ChecksumAns = 0x070000;

            int Cnt = 0;
            do
            {
                string val = strRscText[Cnt];
                // Everything from the first '#' on is a comment, including a '#' inside a value.
                if (val.Contains("#"))
                {
                    val = val.Remove(val.IndexOf("#"));
                }
                val = val.ToUpper();
                val = val.Replace("\t", " ");
                val = val.Replace("0X", "");
                val = val.Replace("&H", "");
                val = val.Replace("$", "");
                string[] Param = val.Split('=');
                string[] ParamData;
                string ParamName = Param[0].Trim();
                switch (ParamName)
                {
                    case "BAUDRATE":
                        // Zero selects DEF_BAUDRATE. A nonzero value is parsed again without Trim,
                        // which int.Parse accepts with surrounding spaces.
                        this.ComBaudrate = (Int32.Parse(Param[1].Trim()) != 0) ? Int32.Parse(Param[1]) : DEF_BAUDRATE;
                        break;
                    case "PARITY":
                        // Any parity name other than NONE, ODD or EVEN falls back to Parity.None.
                        switch (Param[1].Trim())
                        {
                            case "NONE":
                                this.ComParity = Parity.None;
                                break;
                            case "ODD":
                                this.ComParity = Parity.Odd;
                                break;
                            case "EVEN":
                                this.ComParity = Parity.Even;
                                break;
                            default:
                                this.ComParity = Parity.None;
                                break;
                        }
                        break;
                    case "FPGA_ROM_SIZE":
                        // Each size is parsed as hex, so '10000' means 0x10000 = 65536 bytes.
                        this.SizeFpga.Rom = (Convert.ToInt32(Param[1].Trim(), 16) != 0) ? Convert.ToInt32(Param[1].Trim(), 16) : UWPDefine.DEF_FPGA_ROM_SIZE;
                        break;
                    case "FPGA_SECTOR_SIZE":
                        this.SizeFpga.Sector = (Convert.ToInt32(Param[1].Trim(), 16) != 0) ? Convert.ToInt32(Param[1].Trim(), 16) : UWPDefine.DEF_FPGA_SECTOR_SIZE;
                        break;
                    case "FPGA_PAGE_SIZE":
                        this.SizeFpga.Page = (Convert.ToInt32(Param[1].Trim(), 16) != 0) ? Convert.ToInt32(Param[1].Trim(), 16) : UWPDefine.DEF_FPGA_PAGE_SIZE;
                        break;
                    case "FPGA_CHECK_SUM":
                        this.SizeFpga.Checksum = (Convert.ToInt32(Param[1].Trim(), 16) != 0) ? Convert.ToInt32(Param[1].Trim(), 16) : UWPDefine.DEF_FPGA_CHECKSUM;
                        break;
                    case "DSP_ROM_SIZE":
                        this.SizeDsp.Rom = (Convert.ToInt32(Param[1].Trim(), 16) != 0) ? Convert.ToInt32(Param[1].Trim(), 16) : UWPDefine.DEF_DSP_ROM_SIZE;
                        break;
                    case "DSP_SECTOR_SIZE":
                        this.SizeDsp.Sector = (Convert.ToInt32(Param[1].Trim(), 16) != 0) ? Convert.ToInt32(Param[1].Trim(), 16) : UWPDefine.DEF_DSP_SECTOR_SIZE;
                        break;
                    case "DSP_PAGE_SIZE":
                        this.SizeDsp.Page = (Convert.ToInt32(Param[1].Trim(), 16) != 0) ? Convert.ToInt32(Param[1].Trim(), 16) : UWPDefine.DEF_DSP_PAGE_SIZE;
                        break;
                    case "DSP_CHECK_SUM":
                        this.SizeDsp.Checksum = (Convert.ToInt32(Param[1].Trim(), 16) != 0) ? Convert.ToInt32(Param[1].Trim(), 16) : UWPDefine.DEF_DSP_CHECKSUM;
                        break;
                    case "CPU_SECTOR":
                        ParamData = Param[1].Split(',');
                        // Needs exactly five comma-separated fields, and lines with another count
                        // are skipped. The TRUE/FALSE flags are compared after upper-casing, so
                        // 'true' also works. Each accepted line adds one sector to SizeCpu.
                        if (ParamData.Length == 5)
                        {
                            Int32 StartAddress = Convert.ToInt32(ParamData[(int)UWPDefine.DATACOUNT.SECTOR_START].Trim(), 16);
                            Int32 Size = Convert.ToInt32(ParamData[(int)UWPDefine.DATACOUNT.SECTOR_SIZE].Trim(), 16);
                            Int32 PageSize = Convert.ToInt32(ParamData[(int)UWPDefine.DATACOUNT.PAGE_SIZE].Trim(), 16);
                            bool BootArea = ParamData[(int)UWPDefine.DATACOUNT.BOOT_AREA].Trim() == "TRUE";
                            bool Erase = ParamData[(int)UWPDefine.DATACOUNT.ERASE_ENABLE].Trim() == "TRUE";
                            this.SizeCpu.AddSector(StartAddress, Size, PageSize, Erase, BootArea);
                        }
                        break;
                    case "RFE2P_SECTOR":
                        ParamData = Param[1].Split(',');
                        // Needs exactly a start and an end field, both hex. A line with another
                        // count leaves the range at its zero default.
                        if (ParamData.Length == 2)
                        {
                            this.SizeRFE2P.SectorStartAddress = Convert.ToInt32(ParamData[(int)UWPDefine.RFE2P.START_ADDRS].Trim(), 16);
                            this.SizeRFE2P.SectorEndAddress = Convert.ToInt32(ParamData[(int)UWPDefine.RFE2P.END_ADDRS].Trim(), 16);
                        }
                        break;
                    case "MODEL":
                        ParamData = Param[1].Split(',');
                        if (ParamData.Length == 1)
                        {
                            this.ModelName = ParamData[0].Trim();
                        }
                        break;
                    default:
                        break;
                }
                Cnt++;
            }
            while (Cnt < strRscText.Length);
        }

        /// <summary>
        /// Builds HexTable from the RF EEPROM Intel HEX lines. Only 43-character lines are kept,
        /// which are 16-byte data records. Column 0 holds the 4-digit hex address and columns 1-2
        /// its two bytes; data bytes fill columns 3-18 and the record checksum goes in column 20.
        /// </summary>
        private bool fncFileOpenRFE2P(string[] strRscText)
        {
            // The table has three address columns plus 43 numbered ones, more than the 21 that a
            // 16-byte record fills.
            DataTable WriteTable = new DataTable("Hex");
            WriteTable.Columns.Add("Addrs");
            WriteTable.Columns.Add("AddrsUpper");
            WriteTable.Columns.Add("AddrsDowner");
            for (int i = 0; i < 43; i++)
            {
                WriteTable.Columns.Add(i.ToString());
            }
            int Cnt = 0;
            do
            {
                DataRow NewRow;
                string val = strRscText[Cnt];
                short ColumnIndex = 3;
                // Other lengths, including records with other byte counts and end-of-file lines,
                // are dropped.
                if (val.Length == 43)
                {
                    NewRow = WriteTable.NewRow();
                    NewRow[0] = val.Substring((int)IntelHexINDEX.ADDRESS, 4);
                    NewRow[1] = val.Substring((int)IntelHexINDEX.ADDRESS_MSB, 2);
                    NewRow[2] = val.Substring((int)IntelHexINDEX.ADDRESS_LSB, 2);
                    int CheckSum = Convert.ToInt16(val.Substring((int)IntelHexINDEX.BYTECOUNT, 2), 16);
                    CheckSum += Convert.ToInt16(val.Substring((int)IntelHexINDEX.ADDRESS_MSB, 2), 16);
                    CheckSum += Convert.ToInt16(val.Substring((int)IntelHexINDEX.ADDRESS_LSB, 2), 16);
                    int ByteCount = Convert.ToInt16(val.Substring((int)IntelHexINDEX.BYTECOUNT, 2), 16);
                    // For a 16-byte record the loop takes 17 two-character fields: 16 data bytes
                    // into columns 3-18, then the checksum field once ColumnIndex reaches 19.
                    for (int DataCnt = 0; DataCnt < ((ByteCount * 2) + 1); DataCnt += 2)
                    {
                        if (ColumnIndex == (ByteCount + 3))
                        {
                            NewRow[ColumnIndex + 1] = val.Substring(((int)IntelHexINDEX.DATA + DataCnt), 2);
                            break;
                        }
                        NewRow[ColumnIndex] = val.Substring(((int)IntelHexINDEX.DATA + DataCnt), 2);
                        CheckSum += Convert.ToInt16((string)NewRow[ColumnIndex], 16);
                        ColumnIndex++;
                    }
                    WriteTable.Rows.Add(NewRow);
                }
                Cnt++;
            }
            while (Cnt < strRscText.Length);
            // Replaces HexTable outright, so rows from an earlier image do not remain.
            this.HexTable = WriteTable;
            return true;
        }

        #region IsReadComplete
        /// <summary>
        /// Obsolete with error set to true, so any call to this method fails to compile.
        /// </summary>
        [Obsolete("このメソッドは廃止されました", true)]
        private bool IsReadComplete(ref string pStrRsrc, ref string pTmp, ref long pStartIndex, ref long pBackGetSize)
        {
            long x;
            x = pStrRsrc.IndexOf("\n");
            bool rslt;
            if (x > 0)
            {
                pBackGetSize = x - pStartIndex + 1;
                pTmp = pStrRsrc.Substring((int)pStartIndex, (int)pBackGetSize - 1);
                pStartIndex = pStartIndex + pBackGetSize;
                rslt = false;
            }
            else if (pStrRsrc.Length >= pStartIndex)
            {
                pBackGetSize = pStrRsrc.Length - pStartIndex + 1;
                pTmp = pStrRsrc.Substring((int)pStartIndex, (int)pBackGetSize);
                pStartIndex = pStartIndex + pBackGetSize;
                rslt = false;
            }
            else
            {
                pTmp = null;
                rslt = true;
            }
            return rslt;
        }
        #endregion
    }
}
