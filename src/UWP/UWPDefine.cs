/*
 * Describes flash memory layouts, builds the page buffers used to send firmware, and shows the
 * updater's message dialogs. stCpuRomSizeTable gathers sector descriptors one at a time through
 * AddSector and maps an address back to the sector that holds it. stSectorData splits a sector
 * into fixed-size stPageData pages whose send and read buffers start filled with 0xFF. Its AddData
 * places each byte in the page that covers its address, and appends a page aligned down to the
 * page size when no page does. UWPMsg.SubMsg turns a MSG value into a title, text and button
 * style, shows a modal messageForm and returns its DialogResult.
 */
using System.Windows.Forms;

namespace Sony.PelraVia.DWX.Updater.UWP
{
    public class UWPDefine
    {
        // CPU_SECTOR パラメータの並び
        public enum DATACOUNT
        {
            /// <summary>
            /// Starting at zero lets each member act as a position within a CPU_SECTOR parameter
            /// list. BOOT_AREA comes before ERASE_ENABLE here, while AddSector takes EraseEnable
            /// before BootArea, so values must be matched by name and not by order.
            /// </summary>
            SECTOR_START = 0,
            SECTOR_SIZE,
            PAGE_SIZE,
            BOOT_AREA,
            ERASE_ENABLE,
        }

        // RFE2P_SECTOR パラメータの並び
        public enum RFE2P
        {
            /// <summary>
            /// START_ADDRS is 0 and END_ADDRS is 1, the positions of a sector's start and end
            /// address, matching the two fields of stRFE2PInfo.
            /// </summary>
            START_ADDRS = 0,
            END_ADDRS,
        }

        // 改行コード
        public const string CRLF = "\r\n";
        public const string CR   = "\r";
        public const string LF   = "\n";
        public const string TAB  = "\t";
        public const char BACK   = '\b';

        #region Parameter

        // FLASHパラメーター
        public const int DEF_FPGA_ROM_SIZE = 0x80000;
        /// <summary>
        /// A 0x80000-byte ROM with 0x10000-byte sectors and 0x100-byte pages gives the FPGA flash 8
        /// sectors of 256 pages each.
        /// </summary>
        public const int DEF_FPGA_SECTOR_SIZE = 0x10000;
        public const int DEF_FPGA_PAGE_SIZE = 0x100;
        public const int DEF_FPGA_CHECKSUM = 0x00000;

        /// <summary>
        /// The DSP flash is 0x100000 bytes split into 0x1000-byte sectors, which gives 256 sectors
        /// of 16 pages of 0x100 bytes.
        /// </summary>
        public const int DEF_DSP_ROM_SIZE = 0x100000;
        public const int DEF_DSP_SECTOR_SIZE = 0x1000;
        public const int DEF_DSP_PAGE_SIZE = 0x100;
        public const int DEF_DSP_CHECKSUM = 0x70000;

        /// <summary>
        /// The CPU uses the same 0x100-byte page as the other devices, so each sector holds 0x1000
        /// / 0x100 = 16 pages.
        /// </summary>
        public const int DEF_CPU_PAGE_SIZE = 0x100; // 09/06/16 : 内蔵フラッシュタイプ
        public const int DEF_CPU_SECTOR_SIZE = 0x1000;

        #endregion

        #region FirmwareRscTexts
        /// <summary>
        /// ファームウェアリソーステキスト構造体
        /// </summary>
        public struct stFirmwareRscTexts
        {
            public string[] PID_Data;
            public string[] Cpu;
            public string[] RFE2P;
        }
        /// <summary>
        /// One static copy is shared by every user of UWPDefine. Because the struct holds arrays,
        /// its members stay null until something assigns them.
        /// </summary>
        public static stFirmwareRscTexts FirmwareRscTexts;
        #endregion

        /// <summary>
        /// CPU機種別情報管理構造体
        /// </summary>
        public class stCpuRomSizeTable
        {
            /// <summary>
            /// Holds sectors in the order they were added. GetSectorIndex returns the first one
            /// that matches, so an earlier entry wins if ranges overlap.
            /// </summary>
            public stCpuSectorInfo[] Sector;

            public stCpuRomSizeTable()
            {
                Sector = new stCpuSectorInfo[0];
            }

            /// <summary>
            /// Each call copies the array into one that is a single element longer and writes the
            /// new descriptor at the end. The null branch rebuilds the array when Sector has been
            /// set to null after construction.
            /// </summary>
            public void AddSector(int SectorStartAddress, int SectorSize, int PageSize, bool EraseEnable, bool BootArea)
            {
                if (Sector == null)
                {
                    Sector = new stCpuSectorInfo[1];
                }
                else
                {
                    System.Array.Resize(ref Sector, Sector.Length + 1);
                }

                Sector[Sector.Length - 1] = new stCpuSectorInfo()
                {
                    SectorStartAddress = SectorStartAddress,
                    SectorSize = SectorSize,
                    PageSize = PageSize,
                    EraseEnable = EraseEnable,
                    BootArea = BootArea,
                };
            }

            // 指定したアドレスが存在するセクタのインデックスを返す(但し、一つのセクタ内に最初/最後のアドレスが存在することが条件)
            public int GetSectorIndex(int address)
            {
                int index = 0;
                int ret = -1;

                // A sector covers the half-open range from its start up to start plus size. With
                // two sectors at 0x0000 and 0x1000, each 0x1000 long, address 0x0FFF gives 0 and
                // 0x1000 gives 1. Address 0x2000 matches nothing and leaves -1.
                for (index = 0; index < Sector.Length; index++)
                {
                    if (Sector[index].SectorStartAddress <= address && address < Sector[index].SectorStartAddress + Sector[index].SectorSize)
                    {
                        ret = index;
                        break;
                    }
                }

                return ret;
            }
        }

        /// <summary>
        /// CPU機種別情報管理構造体
        /// </summary>
        public struct stCpuSectorInfo
        {
            public int SectorStartAddress;
            public int SectorSize;
            public int PageSize;
            public bool EraseEnable;
            public bool BootArea;
        }

        /// <summary>
        /// データ転送単位ページのデータ管理構造体
        /// </summary>
        public struct stPageData
        {
            public int PageStartAddress;
            /// <summary>
            /// Each element holds one byte value widened to short. Initialize sizes both arrays to
            /// the page size.
            /// </summary>
            public short[] SendData;
            public short[] ReadData;

            public void Initialize(int PageStartAddress, int PageSize)
            {
                // Array.Resize creates a new array when the field is null and otherwise keeps the
                // old contents. The loop below then overwrites those contents, so a page reused
                // through Initialize never keeps earlier bytes.
                System.Array.Resize(ref this.SendData, PageSize);
                System.Array.Resize(ref this.ReadData, PageSize);

                // Because of this fill, any byte that AddData never sets is sent as 0xFF.
                for (int i = 0; i < this.SendData.Length; i++)
                {
                    this.SendData[i] = 0xFF;
                    this.ReadData[i] = 0xFF;
                }

                this.PageStartAddress = PageStartAddress;
            }
        }

        /// <summary>
        /// データ転送単位セクタのデータ管理構造体
        /// </summary>
        public struct stSectorData
        {
            public int SectorStartAddress;
            public stPageData[] PageData;

            public void Initialize(int SectorStartAddress, int SectorSize, int PageSize)
            {
                // Integer division drops any remainder. A 0x1000-byte sector with 0x100-byte pages
                // gives 16 pages starting at SectorStartAddress, then +0x100, +0x200 and so on. A
                // PageSize of zero throws DivideByZeroException.
                this.PageData = new stPageData[SectorSize / PageSize];

                for (int i = 0; i < this.PageData.Length; i++)
                {
                    // Calling Initialize on the array element itself changes the stored struct in
                    // place. Calling it on a copied local would leave the array unchanged.
                    this.PageData[i].Initialize(SectorStartAddress + i * PageSize, PageSize);
                }

                this.SectorStartAddress = SectorStartAddress;
            }

            /// <summary>
            /// Appends without checking order or whether a page at that address already exists.
            /// </summary>
            public void AddPage(int PageStartAddress, int PageSize)
            {
                if (this.PageData == null)
                {
                    this.PageData = new stPageData[1];
                }
                else
                {
                    System.Array.Resize(ref this.PageData, this.PageData.Length + 1);
                }

                this.PageData[this.PageData.Length - 1].Initialize(PageStartAddress, PageSize);
            }

            /// <summary>
            /// PageSize must equal the size the pages were created with. It is used both to test
            /// which page covers the address and to compute the offset into that page's SendData.
            /// </summary>
            public void AddData(int DataAddress, int PageSize, byte data)
            {
                int i = 0;
                bool matched = false;

                // An empty or null page list is handled the same way as an address that no
                // existing page covers.
                if (this.PageData == null || this.PageData.Length == 0)
                {
                    // Rounds the address down to a page boundary. With address 0x1234 and page
                    // size 0x100, the new page starts at 0x1200 and the byte lands at offset 0x34.
                    this.AddPage((DataAddress / PageSize) * PageSize, PageSize);
                    this.PageData[this.PageData.Length - 1].SendData[DataAddress - this.PageData[this.PageData.Length - 1].PageStartAddress] = data;
                }
                else
                {
                    for (i = 0; i < this.PageData.Length; i++)
                    {
                        // Only the first page whose range contains the address is written, so the
                        // byte is never stored twice.
                        if (this.PageData[i].PageStartAddress <= DataAddress && DataAddress < this.PageData[i].PageStartAddress + PageSize)
                        {
                            this.PageData[i].SendData[DataAddress - this.PageData[i].PageStartAddress] = data;
                            matched = true;
                            break;
                        }
                    }
                    if (matched == false)
                    {
                        this.AddPage((DataAddress / PageSize) * PageSize, PageSize);
                        this.PageData[this.PageData.Length - 1].SendData[DataAddress - this.PageData[this.PageData.Length - 1].PageStartAddress] = data;
                    }

                }
            }
        }

        /// <summary>
        /// デバッグ書き出しデータ種別
        /// </summary>
        public enum DBG
        {
            WRITE_SEND_DATA,
            WRITE_READ_DATA,
        }

        /// <summary>
        /// 暗号化データ有無
        /// </summary>
        public enum AES256ENCRYTION : byte
        {
            OFF = 0,
            ON  = 1,
        }

        /// <summary>
        /// ダウンロードメモリデバイスバージョン管理形態
        /// </summary>
        public enum VERSIONTYPE : byte
        {
            APL = 0x00,
            BOOT = 0x01,
            BOTH = 0x02,
        }

        /// <summary>
        /// RFE2PのROMサイズ
        /// </summary>
        public struct stRomSizeTable
        {
            public int Rom;
            public int Sector;
            public int Page;
            public int Checksum;
            public int ChecksumAns;
        }

        /// <summary>
        /// RFE2P Verify用情報構造体
        /// </summary>
        public struct stRFE2PInfo
        {
            /// <summary>
            /// Stores a sector as a start and an end address, unlike stCpuSectorInfo, which stores
            /// a start and a size.
            /// </summary>
            public int SectorStartAddress;
            public int SectorEndAddress;
        }

        public struct stPortAndPID
        {
            public string PortNo;
            public string PID;
        }

    }

    public static class UWPMsg
    {
        /// <summary>
        /// 画面表示メッセージを表示、帰り値を返す
        /// </summary>
        /// <param name="intMsg"></param>
        /// <returns></returns>
        static public DialogResult SubMsg(
            MSG intMsg, string strMsg = "")
        {
            // style is handed to messageForm. The two confirmation prompts set it to YES_NO, and
            // every other message passes OK.
            short style = Constant.cMESSAGE_STYLE_OK;
            // The title defaults to the error title. Only the prompt, completion, boot caution and
            // version display cases replace it with the application name.
            string strTitle, strMessage;

            strTitle = Properties.Resources.MSG_FORM_TITLE_ERROR;

            // メッセージを取り扱い
            switch (intMsg)
            {
                case MSG.UNABLECONNECT:
                    strMessage = "Unable to connect to Wireless Microphone." + System.Environment.NewLine + "Please be sure of the USB connection.";
                    break;
                case MSG.PREMIT_SEND:
                    style = Constant.cMESSAGE_STYLE_YES_NO;
                    strTitle = Properties.Resources.STR_APP_NAME;
                    strMessage = "Are you sure you want to write data?";
                    break;
                case MSG.COMPLETE_SEND:  // 07/11/06: ライト完了のメッセージ処理を追加()
                    strTitle = Properties.Resources.STR_APP_NAME;
                    strMessage = "Update is successfull.";
                    break;
                case MSG.FAIL:
                    strMessage = "Update is faild." + System.Environment.NewLine + "Please be sure of the USB connection." + System.Environment.NewLine + "Please turn off the Wireless Microphone and retry updating.";
                    break;
                case MSG.READ_VERSION_FAIL:
                    strMessage = "Reading version is faild." + System.Environment.NewLine + "Please be sure of the USB connection." + System.Environment.NewLine + "Please turn off the Wireless Microphone and retry reading version.";
                    break;
                case MSG.NO_FILES:
                    strMessage = "Required files are not found.";
                    break;
                case MSG.CANT_FOUND_FILES:
                    strMessage = "A file of the proposed name does not exist.";
                    break;
                case MSG.CANT_FOUND_FOLDER:
                    strMessage = "A directory of the proposed name does not exist.";
                    break;
                case MSG.CANT_FOUND_COM_PORT:
                    strMessage = "A port of the proposed name does not exist.";
                    break;
                case MSG.PACKAGE_UNMATCH:
                    strMessage = "Detected device is not match with selected package.";
                    break;
                case MSG.PREMIT_READ:
                    style = Constant.cMESSAGE_STYLE_YES_NO;
                    strTitle = Properties.Resources.STR_APP_NAME;
                    strMessage = "Are you sure you want to read data?";
                    break;
                case MSG.COMPLETE_READ:
                    strTitle = Properties.Resources.STR_APP_NAME;
                    strMessage = "Read rom data is complete." + System.Environment.NewLine + "Raed data are saved into the app folder.";
                    break;
                case MSG.VERIFY_ERROR:
                    strMessage = "Verify error are detected.";
                    break;
                case MSG.CAUTION_WRITING_BOOT:
	                strTitle = Properties.Resources.STR_APP_NAME;
                    strMessage = "Boot Writing functions was chosen. Please be careful.";
                    break;
                case MSG.DISPLAY_MICOM_VERSION:
                    strTitle = Properties.Resources.STR_APP_NAME;
                    // strMsg is read only here and in the RF E2P verify case; every other message
                    // ignores it.
                    strMessage = "Version : " + strMsg;
                    break;
                case MSG.DOES_NOT_SUPPORT:
                    strMessage = "This Version does not support.";
                    break;
                case MSG.CANT_READ_VERSION_WITH_BOOT_MODE:
                    strMessage = "With the boot mode, it is impossible to read a version." + System.Environment.NewLine + "Please update firmware.";
                    break;
                case MSG.MSG_SERIAL_WRITE_COMPLETE:
                    strTitle = Properties.Resources.STR_APP_NAME;   
                    strMessage = "Writing serial number is complete.";
                    break;
                case MSG.MSG_ENCRYPTION_TRANSFER_SET_ERROR:
                    strMessage = "Encryption File is detected. But compile Option is UWP_AES = 'NO'" + System.Environment.NewLine + "Or, Non-Encryption File is detected.But compile Option is UWP_AES = 'YES'";
                    break;
                case MSG.MSG_RFE2P_VERIFY_ERROR:
                    strMessage = "RF E2P Verify Error " + strMsg;
                    break;
                default:
                    // Every MSG member has a case, so this line is reached only for a value
                    // outside the enum. A new MSG member needs its own case here, or showing it
                    // will throw.
                    throw new DWXUpdaterException();
            }

            // The using block disposes the form once ShowDialog returns, including on the return
            // path. The DialogResult is passed straight back to the caller.
            using (messageForm msg = new messageForm(style))
            {
                msg.FormTitle = strTitle;
                msg.FormMessage = strMessage;
                return msg.ShowDialog();
            }
        }


        // 通知メッセージ
        public enum MSG
        {
            /// <summary>
            /// The switch in SubMsg matches members by name, so their implicit numeric values do
            /// not affect which text is shown.
            /// </summary>
            UNABLECONNECT,
            PREMIT_SEND,
            COMPLETE_SEND,
            FAIL,
            READ_VERSION_FAIL,
            NO_FILES,
            CANT_FOUND_FILES,
            CANT_FOUND_FOLDER,
            CANT_FOUND_COM_PORT,
            PACKAGE_UNMATCH,
            PREMIT_READ,
            COMPLETE_READ,
            VERIFY_ERROR,
            CAUTION_WRITING_BOOT,
            DISPLAY_MICOM_VERSION,
            DOES_NOT_SUPPORT,  // Firmware version information of Micom of 4.00 or more: 2014/03/12
            CANT_READ_VERSION_WITH_BOOT_MODE, // 2014/03/20 :Determine a boot mode in a version reading process. 
            MSG_SERIAL_WRITE_COMPLETE,
            MSG_ENCRYPTION_TRANSFER_SET_ERROR, // 2014/08/20 : Error of Transfer Enc Setting
            MSG_RFE2P_VERIFY_ERROR,
        }
    }
}
