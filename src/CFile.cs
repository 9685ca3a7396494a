/*
 * Reads, checks and unpacks encrypted update packages, turns firmware and configuration images
 * into page-sized RomData blocks, and keeps the per-user backup, history and log files. Each time
 * an entry is needed, the shared CAesDecrypt instance decrypts the whole package into memory and
 * the result is opened as a zip archive. ReadManageFile fills DWXConfigurations from the Manage
 * file. ReadCsvFile then uses the list names stored there, together with the package hash already
 * held in GVar.sPkgSha. Intel HEX text is cut into records by isReadComplete and placed into
 * blocks prefilled with 0xFF. Most methods catch their own exceptions and report failure only
 * through a false return.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace Sony.PelraVia.DWX.Updater
{
    /// <summary>
    /// ファイル操作クラス
    /// </summary>
    internal class CFile
    {
        // 接続方式 (Manageファイルの Connect)
        public enum connectType
        {
            /// <summary>
            /// The numeric values come from Constant and are stored as short in
            /// DWXConfigurations.connectType. ReadManageFile, MakeCpuData and the backup writers
            /// compare against these members by casting them to short or int.
            /// </summary>
            USB = Constant.cTARGET_USB_CONNECT,
            ETHER = Constant.cTARGET_ETHERNET_CONNECT,
        }

        // 機種 (Manageファイルの DeviceType)、DWM は MakeCpuData の RM-CPU
        public enum deviceType
        {
            /// <summary>
            /// ReadManageFile maps the Manage file text "DWM" to DWMHST, never to the DWM member.
            /// DWM is only compared against the target argument that MakeCpuData receives.
            /// </summary>
            DWT = Constant.cKIND_MODEL_TX,
            DWR = Constant.cKIND_MODEL_RX,
            DWM = Constant.cTYPE_RM_CPU,
            DWMHST = Constant.cKIND_MODEL_MIC,
            UTX = Constant.cKIND_MODEL_UTX,
            URX = Constant.cKIND_MODEL_URX,
        }

        public enum FPGAEraseMode
        {
            /// <summary>
            /// Selected by either the FPGAEraseMode key or the FPGASectorSize key in the Manage
            /// file. Only sector mode also fills config.fpgaSectorSize.
            /// </summary>
            BulkErase = Constant.cFPGA_BULK_ERASE,
            SectorErase = Constant.cFPGA_SECTOR_ERASE,
        }

        public enum ForceMode
        {
            /// <summary>
            /// The Force key may give one of these two numbers directly, or the exact words "No" or
            /// "Yes"; any other value fails ReadManageFile.
            /// </summary>
            NO = Constant.cFILE_FORCE_IS_FALSE,
            YES = Constant.cFILE_FORCE_IS_TRUE,
        }

        public enum WriteFileType
        {
            /// <summary>
            /// Set from the CSV filetype column: only the exact text "binary" selects
            /// FILETYPE_BINARY, and any other text, including "Binary", selects FILETYPE_TEXT.
            /// </summary>
            FILETYPE_BINARY = Constant.cFILE_FORMAT_BIN,
            FILETYPE_TEXT = Constant.cFILE_FORMAT_TXT,
        }

        /// <summary>
        /// A single decryptor instance is shared by every method that opens the package. Each call
        /// decrypts the whole package again into a new MemoryStream rather than reusing an earlier
        /// result.
        /// </summary>
        private CAesDecrypt Decrypt = new CAesDecrypt( );
        /// <summary>
        /// AppFolder, Developer, App and Logs are combined into the log folder used by
        /// MakeDirectory, WriteLogFile and DeleteLogFile. The backup and history folders live under
        /// Application.UserAppDataPath instead.
        /// </summary>
        private readonly string AppFolder = System.Environment.GetFolderPath( System.Environment.SpecialFolder.LocalApplicationData );
        private readonly string Developer = "Sony";
        private readonly string App = "WSU";
        private readonly string Logs = "Logs";

        /// <summary>
        /// ファイルパス
        /// </summary>
        /// <param name="strArchivePath"></param>
        /// <returns></returns>
        public bool GetFilePath( ref string strArchivePath )
        {
            // Returns true only when the user confirms the dialog with OK. On Cancel or close,
            // strArchivePath keeps whatever value the caller passed in.
            bool ret = false;
            OpenFileDialog ofd = new OpenFileDialog( )
            {
                FileName = "" ,
                Filter = Properties.Resources.STR_FILE_DIALOG_FILTER ,
                FilterIndex = 0 ,
                Title = Properties.Resources.STR_FILE_DIALOG_MSG ,
                RestoreDirectory = true 
            };
            using ( ofd )
            {

                // ShowDialog blocks until the dialog closes. As with any WinForms dialog, the call
                // must come from the UI thread. RestoreDirectory puts the process current
                // directory back afterwards.
                if ( ofd.ShowDialog( ) == DialogResult.OK )
                {
                    strArchivePath = ofd.FileName;
                    ret = true;


                }
            }
            return ret;
        }

        /// <summary>
        /// アーカイブファイルを開き、中のファイル名一覧を取得（Manageファイルの検索用）
        /// </summary>
        /// <param name="strArchivePath">読み込むzipファイルのパス</param>
        /// <param name="pFileList">アーカイブ内のファイル名一覧</param>
        /// <returns>true:成功 false:エラー</returns>
        public bool OpenArchiveFile( string strArchivePath , ref string[] pFileList )
        {
            // Fills pFileList with the entry names of the decrypted package so that
            // SearchManageFileName and SearchHashFileName can look through them. Any failure
            // returns false, and pFileList may then already be partly changed.
            bool ret = false;
            string strExt = "";

            // The extension is the piece after the last '.', matched case-sensitively against
            // three accepted values. A path with no dot yields the whole path as its only piece,
            // so it fails the check. For example, "a.dwpkg" passes, while "a.DWPKG" throws into
            // the catch and returns false.
            string[] pathParts = strArchivePath.Split( '.' );
            try
            {
                if ( pathParts.Length != 0 )
                {
                    strExt = pathParts[ pathParts.Length - 1 ];
                }
                if ( strExt != "pkg" && strExt != "dwpkg" && strExt != "uwpkg" )
                {
                    throw new System.Exception( );
                }

                // DecryptFile receives the stream by ref and may replace it, which is why the null
                // and CanRead checks follow before the stream is handed to ZipArchive.
                MemoryStream pMemory = new MemoryStream( );
                Decrypt.DecryptFile( strArchivePath , ref pMemory );
                if ( pMemory == null )
                {
                    throw new System.Exception( );
                }
                if ( !pMemory.CanRead )
                {
                    throw new System.Exception( );
                }

                //ファイル関連付け用
                using ( ZipArchive archive = new ZipArchive( pMemory , ZipArchiveMode.Read ) )
                {
                    // Each name goes into the current last slot, and then the array grows by one
                    // so a spare slot is always left at the end. For example, a one-element array
                    // and two entries give [a], [a,_], [a,b], [a,b,_], and the final trim leaves
                    // [a,b]. ZipArchiveEntry.Name drops any folder part of the entry path. The
                    // caller must pass an array with at least one slot, and any existing elements
                    // before the last one are kept.
                    foreach ( ZipArchiveEntry entry in archive.Entries )
                    {
                        pFileList[ pFileList.Length - 1 ] = entry.Name;
                        System.Array.Resize( ref pFileList , pFileList.Length + 1 );
                    }
                    // Removes the spare slot. With no entries at all, this drops the caller's last
                    // original element instead.
                    System.Array.Resize( ref pFileList , pFileList.Length - 1 );
                }
                ret = true;
            }
            catch ( System.Exception ex )
            {

            }
            return ret;
        }
        /// <summary>
        /// Manageファイル名の検出
        /// </summary>
        /// <param name="fileList"></param>
        /// <param name="pManageFileName"></param>
        /// <returns></returns>
        public bool SearchManageFileName( string[] fileList , ref string pManageFileName )
        {
            // Returns the first name in which any piece contains "Manage", and leaves
            // pManageFileName unchanged when none matches. For example, "DWT_Manage_V1.txt" splits
            // into DWT, Manage, V1 and an empty piece, so it matches.
            bool ret = false;
            try
            {
                string[] splitMark = { "_" , ".txt" , ".rpd" , ".hexout" , ".hex" , ".csv" , "[" , "]" };
                for ( int i = 0 ; i < fileList.Length ; i++ )
                {
                    string[] data = fileList[ i ].Split( splitMark , System.StringSplitOptions.None );
                    for ( int j = 0 ; j < data.Length ; j++ )
                    {
                        // IsMatch with a plain word is a case-sensitive substring test, so a piece
                        // such as "XManageY" also matches, while "manage" does not.
                        if ( System.Text.RegularExpressions.Regex.IsMatch( data[ j ] , "Manage" ) )
                        {
                            ret = true;
                            pManageFileName = fileList[ i ];
                            break;
                        }
                    }
                    if ( ret )
                    {
                        break;
                    }
                }
            }
            catch ( System.Exception ex )
            {
            }
            return ret;
        }

        /// <summary>
        /// Manageファイル読み込み
        /// </summary>
        /// <param name="manageData">開いたManageファイルの内容</param>
        /// <param name="config">ファイルの情報を保存する構造体</param>
        /// <param name="pErrCode">エラーコード</param>
        /// <returns>true:成功 false:エラー</returns>
        public bool ReadManageFile( string[] manageData , ref DWXConfigurations config , ref errCode pErrCode )
        {
            // Parses Manage file lines of the form Key=Value into config, and then requires
            // config.pkgFormat to be one of Constant.SupportPkgVer. An unknown key is ignored. A
            // bad value for a known key, or a key with no value, throws into the catch and returns
            // false. pErrCode is set only for unsupported DeviceType or GetSerial values and for
            // an unsupported package format.
            bool ret = false;
            string[] splitMark = { "=" , "//" , "#" , "," };
            try
            {
                // Resets config first so values from an earlier package do not carry over. Keys
                // that are absent keep whatever Initialize sets.
                config.Initialize( );
                //リードoKなら情報を入れていく
                for ( int i = 0 ; i < manageData.Length ; i++ )
                {
                    //あらかじめ空白を削除して、を元に分割
                    string[] data = manageData[ i ].Replace( "\"" , "" ).Replace( " " , "" ).Split( splitMark , System.StringSplitOptions.None );


                    // Quotes and spaces are removed before splitting on "=", "//", "#" and ",".
                    // For example, "FPGAEraseMode = Sector, 64 // note" becomes FPGAEraseMode,
                    // Sector, 64 and note. A blank line becomes a single empty piece and falls to
                    // the default case.
                    switch ( data[ 0 ] )
                    {
                        // Parsed as a decimal unsigned number. It is checked against the supported
                        // list only after every line has been read, so its position in the file
                        // does not matter.
                        case "PkgFormat": config.pkgFormat = System.Convert.ToUInt32( data[ 1 ] ); break;                    //packageファイルバージョン
                        case "Model":           //パッケージ対象機種名
                            config.deviceName = data[ 1 ];
                            break;

                        case "Connect":         //"USB" or "Ethernet"
                            // Compared ignoring case, so "usb" and "ETHERNET" are accepted. Any
                            // other text ends parsing with false.
                            if ( string.Compare( data[ 1 ] , "USB" , true ) == 0 )
                            {
                                config.connectType = ( short )connectType.USB;  //0
                            }
                            else if ( string.Compare( data[ 1 ] , "Ethernet" , true ) == 0 )
                            {
                                config.connectType = ( short )connectType.ETHER;    //1
                            }
                            else
                            {
                                throw new DWXUpdaterException( );
                            }
                            break;
                        case "DeviceType":      //0:DWT, 1:DWR
                            // All five names are compared ignoring case. Any other device name
                            // also sets er_UnsupportedPackageFile before failing.
                            if ( string.Compare( data[ 1 ] , "DWR" , true ) == 0 )
                            {
                                config.deviceType = ( short )deviceType.DWR;    //1
                            }
                            else if ( string.Compare( data[ 1 ] , "DWT" , true ) == 0 )
                            {
                                config.deviceType = ( short )deviceType.DWT;    //0
                            }
                            //added v1.4:5 DWMHST
                            else if ( string.Compare( data[ 1 ] , "DWM" , true ) == 0 )
                            {
                                config.deviceType = ( short )deviceType.DWMHST;    //5
                            }
                            //added v1.5:6 UTX, 7 URX
                            else if ( string.Compare( data[ 1 ] , "UTX" , true ) == 0 )
                            {
                                config.deviceType = ( short )deviceType.UTX;    //6
                            }
                            else if ( string.Compare( data[ 1 ] , "URX" , true ) == 0 )
                            {
                                config.deviceType = ( short )deviceType.URX;    //7
                            }
                            else
                            {
                                pErrCode = errCode.er_UnsupportedPackageFile;
                                throw new DWXUpdaterException( );
                            }
                            break;

                        case "Version":     //更新対象バージョン
                            config.version = data[ 1 ];
                            break;

                        case "Port":        //DWR用ポート番号（Listen）、DWT用ポート番号（Connect）
                            //iniからの読み込み時の変換で不具合あったため変更。
                            config.port = System.Convert.ToInt32( data[ 1 ] );
                            break;
                        // Both key spellings fill the same field, and the value is kept as text,
                        // so a later line with either key overwrites an earlier one.
                        case "Pid":
                        case "ProductId":   //0x9001
                            config.productId = data[ 1 ];
                            break;
                        //v1.2.2
                        case "ModelCode":
                            // Any "0x" is removed and the rest is read as base 16. For example,
                            // "0x1A" becomes 26. A value above FF overflows a byte and fails the
                            // parse.
                            config.modelCode = System.Convert.ToByte( data[ 1 ].Replace( "0x" , "" ) , 16 );
                            break;
                        case "DateCode":
                            config.dateCode = data[ 1 ];
                            break;
                        case "FPGASectorSize":
                            // A sector size on its own also switches the erase mode to sector.
                            // Because lines apply in order, a later FPGAEraseMode=Bulk line
                            // changes the mode back but leaves the size stored.
                            config.fpgaEraseMode = ( short )FPGAEraseMode.SectorErase;
                            config.fpgaSectorSize = System.Convert.ToInt16( data[ 1 ] );
                            break;
                        case "FPGAEraseMode":
                            // Matched exactly, so "bulk" fails. "Sector" needs the size as the
                            // third piece, as in "FPGAEraseMode=Sector,64", or the index throws
                            // and parsing fails.
                            switch ( data[ 1 ] )
                            {
                                case "Bulk":
                                    config.fpgaEraseMode = ( short )FPGAEraseMode.BulkErase;
                                    break;
                                case "Sector":
                                    config.fpgaEraseMode = ( short )FPGAEraseMode.SectorErase;
                                    config.fpgaSectorSize = System.Convert.ToInt16( data[ 2 ] );
                                    break;
                                default:
                                    throw new DWXUpdaterException( );
                            }
                            break;
                        case "MainCpuSectorStart":   //0x67
                            // Start and end are read as hexadecimal bytes the same way as
                            // ModelCode. No check is made here that the start is not greater than
                            // the end.
                            config.mainCpuSectorAreaStart = System.Convert.ToByte( data[ 1 ].Replace( "0x" , "" ) , 16 );
                            break;
                        case "MainCpuSectorEnd":     //0x7F
                            config.mainCpuSectorAreaEnd = System.Convert.ToByte( data[ 1 ].Replace( "0x" , "" ) , 16 );
                            break;

                        case "GetSerial":
                            // The mode number picks how the serial number is read. The EEPROM mode
                            // also needs a hexadecimal address and a decimal length as the third
                            // and fourth pieces. Any other mode sets er_UnsupportedPackageFile.
                            config.getSerialMode = System.Convert.ToInt16( data[ 1 ] );
                            switch ( config.getSerialMode )
                            {
                                case Constant.cUSB_GET_SN_COMMAND: //none
                                    config.getSerialEEPAddr = 0;
                                    config.getSerialEEPLength = 0;
                                    break;
                                case Constant.cUSB_GET_SN_MAIN_EEP_1: //from EEP
                                    config.getSerialEEPAddr = System.Convert.ToUInt16( data[ 2 ].Replace( "0x" , "" ) , 16 );
                                    config.getSerialEEPLength = System.Convert.ToInt16( data[ 3 ] );
                                    break;
                                default:
                                    pErrCode = errCode.er_UnsupportedPackageFile;
                                    throw new DWXUpdaterException( );
                            }
                            break;

                        case "PKGFWList":
                            config.pkgFWList = data[ 1 ];
                            break;
                        case "PKGCHList":
                            config.pkgCHList = data[ 1 ];
                            break;

                        case "Force":   //0:NO,1:Yes
                            short s;
                            // A numeric value must equal one of the two ForceMode values. Text is
                            // tried only when the value is not a number, and then only the exact
                            // words "No" and "Yes" are accepted.
                            if ( short.TryParse( data[ 1 ] , out s ) )
                            {
                                if ( s == ( short )ForceMode.NO || s == ( short )ForceMode.YES )
                                {
                                    config.force = s;
                                }
                                else
                                {
                                    throw new DWXUpdaterException( );
                                }
                            }
                            else
                            {
                                switch ( data[ 1 ] )
                                {
                                    case "No":
                                        config.force = ( short )ForceMode.NO;
                                        break;
                                    case "Yes":
                                        config.force = ( short )ForceMode.YES;
                                        break;
                                    default:
                                        throw new DWXUpdaterException( );
                                }
                            }
                            break;

                        case "PKGFWEncryption":
                            // Only the exact words "On" and "Off" are accepted. "on" or "1" fail
                            // the whole parse.
                            switch ( data[ 1 ] )
                            {
                                case "On":
                                    config.isFarmwareEncryption = true;
                                    break;
                                case "Off":
                                    config.isFarmwareEncryption = false;
                                    break;
                                default:
                                    throw new DWXUpdaterException( );
                            }
                            break;
                        case "EncryptionTarget":
                            // Splits on single '/' characters. A "//" would already have cut the
                            // line apart at the first split, so for example "a/b" gives two
                            // targets.
                            config.encryptionTarget = data[ 1 ].Split( '/' );
                            break;
                        // Unknown keys, comment-only lines and blank lines are skipped without
                        // error.
                        default: break;
                    }
                }
                // The package format must equal one of the supported versions. Without a match,
                // the method records er_UnsupportedPackageFile and throws.
                foreach ( uint ver in Constant.SupportPkgVer )
                {
                    if ( config.pkgFormat == ver )
                    {
                        ret = true;
                        break;
                    }
                }
                if ( !ret )
                {
                    pErrCode = errCode.er_UnsupportedPackageFile;
                    throw new DWXUpdaterException( );
                }
                ret = true;
            }
            catch ( System.Exception ex )
            {
            }
            return ret;
        }
        /// <summary>
        /// 暗号化されたﾃｷｽﾄファイルを開いて、文字列にして返す
        /// </summary>
        /// <param name="archivePath"></param>
        /// <param name="fileName">アーカイブ内のファイル名</param>
        /// <param name="pReadData"></param>
        /// <returns>true:成功 false:エラー</returns>
        public bool OpenEncryptedTextFile( string archivePath , string fileName , ref string pReadData )
        {
            // Returns the whole text of one entry of the encrypted package. The entry name must
            // match the full entry path inside the archive.
            bool ret = false;
            MemoryStream pMemory = new MemoryStream( );
            try
            {
                //復号化してメモリストリームにコピー
                Decrypt.DecryptFile( archivePath , ref pMemory );

                if ( pMemory == null )
                {
                    throw new System.Exception( );
                }
                if ( !pMemory.CanRead )
                {
                    throw new System.Exception( );
                }
                //メモリストリームをアーカイブファイルに関連付ける
                using ( ZipArchive archive = new ZipArchive( pMemory , ZipArchiveMode.Read ) )
                {
                    ZipArchiveEntry pEntry = archive.GetEntry( fileName );
                    if ( pEntry == null )
                    {
                        throw new System.Exception( );
                    }
                    //エントリーを開いて、その内容を返す
                    using ( System.IO.StreamReader sr = new StreamReader( pEntry.Open( ) , System.Text.Encoding.Unicode ) )
                    {
                        // The reader uses UTF-16 little endian unless a byte order mark in the
                        // entry says otherwise, so entries saved in another encoding without a
                        // mark come out garbled.
                        pReadData = sr.ReadToEnd( );

                        if ( pReadData == null )
                        {
                            throw new System.Exception( );
                        }
                        ret = true;
                    }
                }
            }
            catch ( System.Exception ex )
            {
            }
            finally
            {
                // Disposing a ZipArchive built with this constructor also disposes pMemory. The
                // finally block still closes the stream on paths where the archive was never
                // created; closing an already disposed MemoryStream again has no effect.
                pMemory.Close( );
                pMemory.Dispose( );
            }
            return ret;
        }
        /// <summary>
        /// 暗号化されたバイナリファイルを配列にして返す
        /// </summary> 
        /// <param name="archivePath"></param>
        /// <param name="fileName"></param>
        /// <param name="pReadData"></param>
        /// <returns>true:成功 false:エラー</returns>
        public bool OpenEncryptedBinaryFile( string archivePath , string fileName , ref byte[] pReadData )
        {
            // pReadData is set to one element before anything else. After a failure, the caller
            // therefore holds a one-element array rather than its earlier contents; GetSha256 with
            // two arguments depends on this.
            bool ret = false;
            MemoryStream pMemory = new MemoryStream( );
            System.Array.Resize( ref pReadData , 1 );
            try
            {
                //復号化してメモリストリームにコピー
                Decrypt.DecryptFile( archivePath , ref pMemory );

                if ( pMemory == null )
                {
                    throw new System.Exception( );
                }
                if ( !pMemory.CanRead )
                {
                    throw new System.Exception( );
                }
                //メモリストリームをアーカイブファイルに関連付ける
                using ( ZipArchive archive = new ZipArchive( pMemory , ZipArchiveMode.Read ) )
                {
                    ZipArchiveEntry pEntry = archive.GetEntry( fileName );
                    if ( pEntry == null )
                    {
                        throw new System.Exception( );
                    }
                    //エントリーを開いて、その内容を配列にして返す
                    using ( Stream sr = pEntry.Open( ) )
                    {
                        // Copies the entry into a new array through CSub.ConvStreamToByteArray and
                        // replaces pReadData with it.
                        pReadData = CSub.ConvStreamToByteArray( sr );
                    }
                    if ( pReadData == null )
                    {
                        throw new System.Exception( );
                    }
                    ret = true;
                }
            }
            catch ( System.Exception ex )
            {
            }
            finally
            {
                pMemory.Close( );
                pMemory.Dispose( );
            }
            return ret;
        }
        /// <summary>
        /// 暗号化されたファイルを開く
        /// </summary>
        /// <param name="strArchivePath">読み込むzipファイルのパス</param>
        /// <param name="fileName">読み込み対象のファイルの相対パス</param>
        /// <param name="pstrReadData">ファイルの内容一行ずつ格納する文字列配列</param> 
        /// <returns>true:成功 false:エラー</returns>
        public bool OpenEncryptedFile( string strArchivePath , string fileName , ref string[] pstrReadData )
        {
            // Returns the entry as an array of lines with line breaks removed. It uses the same
            // spare-slot growth as OpenArchiveFile, starting from one slot. For example, a
            // three-line entry grows the array to four slots, and the last one is trimmed. An
            // empty entry ends as a zero-length array with true.
            bool ret = false;
            MemoryStream pMemory = new MemoryStream( );
            System.Array.Resize( ref pstrReadData , 1 );
            try
            {
                //zipをメモリに解凍
                Decrypt.DecryptFile( strArchivePath , ref pMemory );

                if ( pMemory == null )
                {
                    throw new System.Exception( );
                }
                if ( !pMemory.CanRead )
                {
                    throw new System.Exception( );
                }
                //パッケージファイル読み込み                
                using ( ZipArchive archive = new ZipArchive( pMemory , ZipArchiveMode.Read ) )
                {
                    ZipArchiveEntry pEntry = archive.GetEntry( fileName );
                    if ( pEntry == null )
                    {
                        throw new System.Exception( );
                    }
                    using ( System.IO.StreamReader sr = new StreamReader( pEntry.Open( ) , System.Text.Encoding.Unicode ) )//Entry.open()は読み込みモードとして開く
                    {
                        int i = 0;
                        string tmp;
                        while ( ( tmp = sr.ReadLine( ) ) != null )
                        {
                            pstrReadData[ i ] = tmp;
                            System.Array.Resize( ref pstrReadData , pstrReadData.Length + 1 );
                            ++i;
                        }
                        // Drops the spare slot that the loop always leaves behind.
                        System.Array.Resize( ref pstrReadData , pstrReadData.Length - 1 );
                        ret = true;
                    }
                }
            }
            catch ( System.Exception ex )
            {
            }
            finally
            {
                pMemory.Close( );
                pMemory.Dispose( );
            }
            return ret;
        }

        /// <summary>
        /// csvファイルを解凍して展開
        /// </summary>
        /// <param name="archivePath"></param>
        /// <param name="pFirmwareFiles"></param>
        /// <param name="pChannelPlanFiles"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        public bool ReadCsvFile( string archivePath , ref UpdateFile[] pFirmwareFiles , ref UpdateFile[] pChannelPlanFiles , DWXConfigurations config )
        {
            // Builds the firmware and channel plan file lists from two CSV entries of the package.
            // It needs GVar.sPkgSha for the hash check, and config.pkgFWList and config.pkgCHList
            // filled by ReadManageFile. Any failure returns false, and the output arrays may then
            // be unchanged.
            bool ret = false;
            string[] fwCsvData = new string[ 1 ];
            string[] chCsvData = new string[ 1 ];
            try
            {

                // The whole package file is hashed and compared before anything is decoded, so a
                // package whose hash differs from GVar.sPkgSha is rejected before either list is
                // read.
                if ( !CheckPackage( archivePath ) )
                {
                    throw new DWXUpdaterException( );
                }
                //暗号化ファイルおよびcsvファイルを分解・解析
                if ( !openEncryptedCsvFile( archivePath , config.pkgFWList , ref fwCsvData ) )
                {
                    throw new DWXUpdaterException( );
                }
                if ( !openEncryptedCsvFile( archivePath , config.pkgCHList , ref chCsvData ) )
                {
                    throw new DWXUpdaterException( );
                }
                // The lists are built only after both CSV entries decoded, so a failure on the
                // channel plan list leaves pFirmwareFiles untouched.
                makeUpdateFileList( ref pFirmwareFiles , fwCsvData , Constant.cFILEFLAG_FW );
                makeUpdateFileList( ref pChannelPlanFiles , chCsvData , Constant.cFILEFLAG_CH );
                ret = true;
            }
            catch ( System.Exception ex )
            {
            }
            return ret;
        }
        /// <summary>
        /// Makes one entry for each CSV line, including any header line, with columns chosen by
        /// fileFlag. An exception in any row ends the loop quietly. Rows from that one on are left
        /// as Resize made them, and the caller is not told. A fileFlag matching neither constant
        /// leaves every entry as Resize made it.
        /// </summary>
        private void makeUpdateFileList( ref UpdateFile[] pUpdateFile , string[] csvData , short fileFlag )
        {
            //必要なサイズ分確保しておく
            System.Array.Resize( ref pUpdateFile , csvData.Length );

            try
            {
                //配列にそれぞれ入れていく
                for ( int i = 0 ; i < csvData.Length ; i++ )
                {
                    // Splits on commas only, so quoted fields that contain commas would shift the
                    // column indexes.
                    string[] data = csvData[ i ].Split( ',' );
                    if ( fileFlag == Constant.cFILEFLAG_FW ) //Firmware List CSV
                    {
                        pUpdateFile[ i ].fileName = data[ Constant.cCSV_COLUMN_FILE_NAME ];
                        pUpdateFile[ i ].target = data[ Constant.cCSV_COLUMN_TARGET ];
                        // For firmware rows, the date version is trimmed of surrounding spaces.
                        // The file type is binary only for the exact text "binary".
                        pUpdateFile[ i ].dateVersion = data[ Constant.cCSV_COLUMN_FIRM_DATE_VER ].Trim( );
                        if ( data[ Constant.cCSV_COLUMN_FIRM_FILETYPE ] == "binary" )
                        {
                            pUpdateFile[ i ].filetype = ( short )WriteFileType.FILETYPE_BINARY;
                        }
                        else
                        {
                            pUpdateFile[ i ].filetype = ( short )WriteFileType.FILETYPE_TEXT;
                        }
                    }
                    else if ( fileFlag == Constant.cFILEFLAG_CH )    //Channel Plan List CSV
                    {
                        pUpdateFile[ i ].fileName = data[ Constant.cCSV_COLUMN_FILE_NAME ];
                        pUpdateFile[ i ].shimukeCode = data[ Constant.cCSV_COLUMN_CH_SHIMUKE ];
                        // Start and end addresses are parsed as base 16. ChannelPlanData later
                        // uses them as the allowed range for data record addresses.
                        pUpdateFile[ i ].startAddress = System.Convert.ToInt32( data[ Constant.cCSV_COLUMN_CH_START_ADDR ] , 16 );
                        pUpdateFile[ i ].endAddress = System.Convert.ToInt32( data[ Constant.cCSV_COLUMN_CH_END_ADDR ] , 16 );
                        // A "V" prefix is removed, so "V2" becomes 2. The date version has every
                        // space removed, not just the outer ones.
                        pUpdateFile[ i ].formatVersion = System.Convert.ToInt16( ( data[ Constant.cCSV_COLUMN_CH_FORMAT_VER ].Replace( "V" , "" ) ) );
                        pUpdateFile[ i ].dateVersion = data[ Constant.cCSV_COLUMN_CH_DATE_VER ].Replace( " " , "" );
                        if ( data[ Constant.cCSV_COLUMN_CH_FILETYPE ] == "binary" )
                        {
                            pUpdateFile[ i ].filetype = ( short )WriteFileType.FILETYPE_BINARY;
                        }
                        else
                        {
                            pUpdateFile[ i ].filetype = ( short )WriteFileType.FILETYPE_TEXT;
                        }

                    }
                }
            }
            catch ( System.Exception ex )
            {
            }
        }
        /// <summary>
        /// 暗号化されたcsvファイルを開く
        /// </summary>
        /// <param name="ArchivePath"></param>
        /// <param name="fileName"></param>
        /// <param name="pCsvData"></param>
        /// <returns></returns>
        private bool openEncryptedCsvFile( string ArchivePath , string fileName , ref string[] pCsvData )
        {
            // Reads a package entry into an array of lines, in the same way as OpenEncryptedFile.
            // ReadCsvFile uses it for the two list entries.
            bool ret = false;
            MemoryStream pMemory = new MemoryStream( );
            System.Array.Resize( ref pCsvData , 1 );
            try
            {
                Decrypt.DecryptFile( ArchivePath , ref pMemory );

                if ( pMemory == null )
                {
                    throw new System.Exception( );
                }
                if ( !pMemory.CanRead )
                {
                    throw new System.Exception( );
                }

                using ( ZipArchive archive = new ZipArchive( pMemory , ZipArchiveMode.Read ) )
                {
                    ZipArchiveEntry pEntry = archive.GetEntry( fileName );
                    if ( pEntry == null )
                    {
                        throw new System.Exception( );
                    }
                    using ( System.IO.StreamReader sr = new StreamReader( pEntry.Open( ) , System.Text.Encoding.Unicode ) )
                    {
                        int i = 0;
                        string tmp;
                        while ( ( tmp = sr.ReadLine( ) ) != null )
                        {
                            pCsvData[ i ] = tmp;
                            System.Array.Resize( ref pCsvData , pCsvData.Length + 1 );
                            ++i;
                        }
                        System.Array.Resize( ref pCsvData , pCsvData.Length - 1 );
                        ret = true;
                    }
                }
            }
            catch ( System.Exception ex )
            {
            }
            finally
            {
                pMemory.Close( );
                pMemory.Dispose( );
            }
            return ret;
        }

        /// <summary>
        /// CPUデータの作成
        /// </summary>
        /// <param name="strFile"></param>
        /// <param name="pWriteData"></param>
        /// <param name="ptReadData"></param>
        /// <param name="connect"></param>
        /// <param name="target"></param>
        /// <returns></returns>
        public bool MakeCpuData( string strFile , ref RomData[] pWriteData , ref RomData[] ptReadData , int connect , int target )
        {
            // Parses Intel HEX text into equal blocks of downsizedWriteDataSize bytes, with a
            // checksum for each block in pWriteData. ptReadData is kept as a zero-filled twin of
            // the same length and addresses. Only data records (type 0) and extended segment
            // address records (type 2) are used; other record types are skipped.
            bool ret = false;
            string tmp = "";
            short ByteNum, AddressMode;
            // Starts at 0 so that the first line keeps its ':' like every later line, which is
            // why the field offsets below begin at 1.
            long StartIndex = 0;
            long BackGetSize = 0;
            int HiAddress = 0;
            int downsizedWriteDataSize;

            System.Array.Resize( ref pWriteData , 1 );
            System.Array.Resize( ref ptReadData , 1 );

            try
            {
                // USB accepts DWT and DWM targets with 256-byte blocks. Ethernet accepts only DWM,
                // with cRM_CPU_PAGE_SIZE. Every other pairing throws into the catch, so the method
                // returns false with both arrays at one element.
                if ( connect == ( int )connectType.USB )
                {
                    switch ( target )
                    {
                        case ( int )deviceType.DWT:
                        case ( int )deviceType.DWM:
                            downsizedWriteDataSize = 256;
                            break;
                        default:
                            throw new System.Exception( );
                    }
                }
                else if ( connect == ( int )connectType.ETHER )
                {
                    switch ( target )
                    {
                        case ( int )deviceType.DWM:
                            downsizedWriteDataSize = Constant.cRM_CPU_PAGE_SIZE;
                            break;
                        default:
                            throw new System.Exception( );
                    }
                }
                else
                {
                    throw new System.Exception( );
                }

                //CPUリードデータ格納用
                byte[] dataSetLine = new byte[ downsizedWriteDataSize ];
                // Block 0 always exists, even if no data falls in it. Its address is not set here,
                // and later blocks get index times block size.
                pWriteData[ 0 ].Initialize( downsizedWriteDataSize );
                pWriteData[ 0 ].size = downsizedWriteDataSize;
                ptReadData[ 0 ].Initialize( downsizedWriteDataSize );
                ptReadData[ 0 ].size = downsizedWriteDataSize;

                //初期値　CPU:FFh
                for ( int i = 0 ; i < downsizedWriteDataSize ; i++ )
                {
                    dataSetLine[ i ] = 0xff;
                    pWriteData[ 0 ].data[ i ] = dataSetLine[ i ];
                    ptReadData[ 0 ].data[ i ] = 0;
                }
                // CRLF becomes LF because isReadComplete splits only on LF. A stray CR would
                // otherwise stay at the end of each record.
                string strRsrc = strFile.Replace( "\r\n" , "\n" );

                //1項目ずつ読み込んで格納する
                while ( !isReadComplete( ref strRsrc , ref tmp , ref StartIndex , ref BackGetSize ) )
                {
                    AddressMode = System.Convert.ToInt16( tmp.Substring( 7 , 2 ) , 16 );
                    switch ( AddressMode )
                    {
                        case 2:
                            // An extended segment address is shifted by multiplying by 16. For
                            // example, ":020000021000EC" gives 0x1000 * 16 = 0x10000 as the base
                            // for the following data records.
                            HiAddress = System.Convert.ToInt32( tmp.Substring( 9 , 4 ) , 16 ) * 16;
                            break;
                        case 0:
                            ByteNum = System.Convert.ToInt16( tmp.Substring( 1 , 2 ) , 16 );
                            // The full address picks the block and the offset within it. For
                            // example, ":10010000..." with base 0 and 256-byte blocks gives
                            // address 256, so 16 bytes go to block 1, offsets 0 to 15.
                            int nAddressL = System.Convert.ToInt32( tmp.Substring( 3 , 4 ) , 16 ) + HiAddress;
                            for ( int i = 0 ; i < ByteNum ; i++ )
                            {
                                // Blocks are appended until the one holding this address exists,
                                // so gaps in the HEX file become whole 0xFF blocks. Both arrays
                                // grow together so that their indexes and addresses stay paired.
                                while ( ( pWriteData.Length - 1 ) < ( nAddressL / downsizedWriteDataSize ) )
                                {
                                    System.Array.Resize( ref pWriteData , pWriteData.Length + 1 );
                                    pWriteData[ pWriteData.Length - 1 ].Initialize( downsizedWriteDataSize );
                                    pWriteData[ pWriteData.Length - 1 ].size = downsizedWriteDataSize;
                                    System.Array.Resize( ref ptReadData , ptReadData.Length + 1 );
                                    ptReadData[ ptReadData.Length - 1 ].Initialize( downsizedWriteDataSize );
                                    ptReadData[ ptReadData.Length - 1 ].size = downsizedWriteDataSize;
                                    for ( int j = 0 ; j < downsizedWriteDataSize ; j++ )
                                    {
                                        pWriteData[ pWriteData.Length - 1 ].data[ j ] = 0xff;
                                        ptReadData[ ptReadData.Length - 1 ].data[ j ] = 0;
                                    }
                                    pWriteData[ pWriteData.Length - 1 ].address = ( pWriteData.Length - 1 ) * downsizedWriteDataSize;
                                    ptReadData[ ptReadData.Length - 1 ].address = ( ptReadData.Length - 1 ) * downsizedWriteDataSize;
                                }
                                // Each data byte is the two hex digits at 9 + 2i. A byte count
                                // larger than the characters in the record makes Substring throw,
                                // and the method returns false.
                                pWriteData[ nAddressL / downsizedWriteDataSize ].data[ nAddressL % downsizedWriteDataSize ] = System.Convert.ToByte( tmp.Substring( 9 + i * 2 , 2 ) , 16 );
                                nAddressL++;
                            }
                            break;
                    }
                }

                // Each block gets the two's complement of its byte sum modulo 256, so the sum plus
                // the checksum is a multiple of 256. For example, a sum of 0x1234 gives 0x100 -
                // 0x34 = 0xCC. A sum divisible by 256 gives 0x100, which the cast to byte turns
                // into 0.
                for ( int i = 0 ; i < pWriteData.Length ; i++ )
                {
                    int SumInt = 0;
                    System.Array.ForEach( pWriteData[ i ].data , data =>
                    {
                        SumInt += data;
                    } );
                    pWriteData[ i ].checkSum = ( byte )( 0x100 - SumInt % 0x100 );
                }
                ret = true;
            }
            catch ( System.Exception ex )
            {
            }
            return ret;
        }

        /// <summary>
        /// 隠しCPU用(Ether用)
        /// </summary>
        /// <param name="strFile"></param>
        /// <param name="pData"></param>
        /// <returns></returns>
        public bool MakeMainCpuData_Ether( string strFile , ref RomData[] pData )
        {
            // Parses Intel HEX into pages of cMAIN_CPU_PAGE_SIZE_ETHER bytes and keeps only data
            // whose full address lies between cAPL_START_ADDRESS and cAPL_END_ADDRESS. It is used
            // for the Ethernet main CPU. The setup runs before the try block, so a null strFile
            // raises to the caller instead of returning false.
            bool ret = false;
            string tmp = "";
            string strRsrc;
            short ByteNum, AddressMode;
            long StartIndex = 0;
            long BackGetSize = 0;
            int HiAddress = 0;
            int LowAddress = 0;
            int LowReadBuf = 0;
            int nAddress;
            //CPUリードデータ格納用
            byte[] dataSetLine = new byte[ Constant.cMAIN_CPU_PAGE_SIZE_ETHER ];

            System.Array.Resize( ref pData , 1 );
            pData[ pData.Length - 1 ].Initialize( Constant.cMAIN_CPU_PAGE_SIZE_ETHER );
            pData[ pData.Length - 1 ].size = Constant.cMAIN_CPU_PAGE_SIZE_ETHER;

            //初期値　CPU:FFh
            strRsrc = strFile.Replace( "\r\n" , "\n" );
            for ( int i = 0 ; i < Constant.cMAIN_CPU_PAGE_SIZE_ETHER ; i++ )
            {
                dataSetLine[ i ] = 0xff;
                pData[ 0 ].data[ i ] = dataSetLine[ i ];
            }

            try
            {
                //sABのデータを取得
                while ( !isReadComplete( ref strRsrc , ref tmp , ref StartIndex , ref BackGetSize ) )
                {
                    // Pumps pending window messages on each record so the UI keeps responding
                    // during a long parse. Event handlers can therefore run while this method is
                    // partway through.
                    System.Windows.Forms.Application.DoEvents( );
                    // Records shorter than nine characters are skipped, so a line too short to
                    // hold a record type does not throw.
                    if ( tmp != null && tmp.Length >= 9 )
                    {
                        AddressMode = System.Convert.ToInt16( tmp.Substring( 7 , 2 ) , 16 );
                        switch ( AddressMode )
                        {
                            case 4: //上位32bit
                                HiAddress = System.Convert.ToInt32( tmp.Substring( 9 , 4 ) , 16 );
                                LowReadBuf = 0;
                                LowAddress = 0;
                                break;
                            case 0:
                                ByteNum = System.Convert.ToInt16( tmp.Substring( 1 , 2 ) , 16 );
                                LowAddress = System.Convert.ToInt32( tmp.Substring( 3 , 4 ) , 16 );
                                // An out-of-range record is skipped as a whole. The continue moves
                                // on to the next line, and the page buffer and its fill position
                                // stay as they were.
                                if ( ( HiAddress * 65536 + LowAddress ) < Constant.cAPL_START_ADDRESS
                                            || ( HiAddress * 65536 + LowAddress ) > Constant.cAPL_END_ADDRESS )
                                {
                                    continue;
                                }
                                // The position within the page comes from the low 16 address bits
                                // only, so the page boundary is taken relative to the record's own
                                // low address.
                                LowReadBuf = System.Convert.ToInt32( tmp.Substring( 3 , 4 ) , 16 ) % Constant.cMAIN_CPU_PAGE_SIZE_ETHER;
                                for ( int i = 0 ; i < ByteNum ; i++ )
                                {
                                    dataSetLine[ LowReadBuf ] = System.Convert.ToByte( tmp.Substring( 9 + i * 2 , 2 ) , 16 );
                                    LowReadBuf++;
                                    if ( LowReadBuf == Constant.cMAIN_CPU_PAGE_SIZE_ETHER )
                                    {
                                        LowReadBuf = 0;
                                        //DATA情報を格納
                                        nAddress = HiAddress * 65536 + LowAddress - 0x3ff;
                                        pData[ pData.Length - 1 ].address = nAddress;
                                        for ( int j = 0 ; j <= dataSetLine.Length - 1 ; j++ )
                                        {
                                            pData[ pData.Length - 1 ].data[ j ] = dataSetLine[ j ];
                                            dataSetLine[ j ] = 0xff;
                                        }
                                        System.Array.Resize( ref pData , pData.Length + 1 );
                                        pData[ pData.Length - 1 ].Initialize( Constant.cMAIN_CPU_PAGE_SIZE_ETHER );
                                        pData[ pData.Length - 1 ].size = Constant.cMAIN_CPU_PAGE_SIZE_ETHER;
                                    }
                                    LowAddress++;
                                }
                                break;
                            case 1: //EOF
                                // The partly filled page goes into the last slot at LowAddress
                                // minus the bytes buffered. For example, if 16 bytes were added
                                // from buffer offset 0 through low address 0x200F with a high part
                                // of 1, the address is 0x10000 + 0x2010 - 16 = 0x12000. Unlike the
                                // FPGA and channel plan parsers, the buffer is not reset to 0xFF
                                // afterwards.
                                nAddress = HiAddress * 65536 + LowAddress - LowReadBuf;
                                pData[ pData.Length - 1 ].address = nAddress;
                                for ( int i = 0 ; i < dataSetLine.Length ; i++ )
                                {
                                    pData[ pData.Length - 1 ].data[ i ] = dataSetLine[ i ];
                                }
                                LowReadBuf = 0;
                                break;
                            default:
                                break;
                        }

                    }
                }
                ret = true;
            }
            catch ( System.Exception e )
            {
            }
            return ret;
        }

        /// <summary>
        /// FPGA用
        /// </summary>
        /// <param name="strFile"></param>
        /// <param name="pData"></param>
        /// <returns></returns>
        public bool FpgaCfgDataHex( string strFile , ref RomData[] pData )
        {
            // Parses FPGA configuration Intel HEX into pages of cCFG_PAGE_SIZE bytes. It handles
            // extended linear address, data and EOF records as MakeMainCpuData_Ether does, but
            // with no address range filter and no check on record length.
            bool ret = false;
            string tmp;
            string strRsrc;
            short ByteNum, AddressMode;
            int HiAddress = 0;
            int LowAddress = 0;
            int LowReadBuf = 0;
            long StartIndex = 0;
            long BackGetSize = 0;
            int nAddress;
            byte[] dataSetLine = new byte[ Constant.cCFG_PAGE_SIZE ];

            try
            {
                //ヘッダー情報もクリアされる
                System.Array.Resize( ref pData , 1 );
                // Block 0 is re-created so that results from any earlier call are discarded, and
                // it is filled with 255 to match the unwritten state used for padding.
                pData[ 0 ].Initialize( Constant.cCFG_PAGE_SIZE );
                pData[ 0 ].size = Constant.cCFG_PAGE_SIZE;
                for ( int i = 0 ; i < pData[ 0 ].data.Length ; i++ )
                {
                    dataSetLine[ i ] = 255;
                    pData[ 0 ].data[ i ] = dataSetLine[ i ];
                }
                tmp = "";
                strRsrc = strFile.Replace( "\r\n" , "\n" );
                //sABのデータを取得
                while ( !isReadComplete( ref strRsrc , ref tmp , ref StartIndex , ref BackGetSize ) )
                {
                    System.Windows.Forms.Application.DoEvents( );
                    AddressMode = System.Convert.ToInt16( tmp.Substring( 7 , 2 ) , 16 );

                    switch ( AddressMode )
                    {
                        case 4: //上位32bit
                            HiAddress = System.Convert.ToInt32( tmp.Substring( 9 , 4 ) , 16 );
                            LowReadBuf = 0;
                            LowAddress = 0;
                            break;
                        case 0:
                            ByteNum = System.Convert.ToInt16( tmp.Substring( 1 , 2 ) , 16 );
                            LowAddress = System.Convert.ToInt32( tmp.Substring( 3 , 4 ) , 16 );
                            // The position within the page is the low address modulo
                            // cCFG_PAGE_SIZE, so a record that starts in the middle of a page
                            // fills from that offset.
                            LowReadBuf = System.Convert.ToInt32( tmp.Substring( 3 , 4 ) , 16 ) % Constant.cCFG_PAGE_SIZE;
                            for ( int i = 0 ; i < ByteNum ; i++ )
                            {
                                dataSetLine[ LowReadBuf ] = System.Convert.ToByte( tmp.Substring( 9 + i * 2 , 2 ) , 16 );
                                LowReadBuf++;
                                if ( LowReadBuf == Constant.cCFG_PAGE_SIZE )
                                {
                                    // When the page fills, its address is the low address of the
                                    // last byte written minus 255. For example, with a high part
                                    // of 0 and a last byte at 0x01FF, the address is 0x0100. The
                                    // buffer is then reset and a new last slot is appended.
                                    LowReadBuf = 0;
                                    //DAT情報を格納
                                    nAddress = HiAddress * 65536 + LowAddress - 255;
                                    pData[ pData.Length - 1 ].address = nAddress;
                                    for ( int j = 0 ; j < dataSetLine.Length ; j++ )
                                    {
                                        pData[ pData.Length - 1 ].data[ j ] = dataSetLine[ j ];
                                        dataSetLine[ j ] = 255;
                                    }
                                    System.Array.Resize( ref pData , pData.Length + 1 );
                                    pData[ pData.Length - 1 ].Initialize( Constant.cCFG_PAGE_SIZE );
                                    pData[ pData.Length - 1 ].size = Constant.cCFG_PAGE_SIZE;
                                }
                                LowAddress++;
                            }
                            break;
                        case 1: //EOF 
                            // Flushes the partial page at LowAddress minus the buffered count,
                            // then resets the buffer to 255. If the page had just been flushed,
                            // the appended slot receives an all-255 page at the current address.
                            nAddress = HiAddress * 65536 + LowAddress - LowReadBuf;
                            pData[ pData.Length - 1 ].address = nAddress;
                            for ( int i = 0 ; i < dataSetLine.Length ; i++ )
                            {
                                pData[ pData.Length - 1 ].data[ i ] = dataSetLine[ i ];
                                dataSetLine[ i ] = 255;
                            }
                            LowReadBuf = 0;
                            break;
                        default:
                            break;
                    }
                }
                ret = true;
            }
            catch ( System.Exception ex )
            {
            }
            return ret;
        }
        /// <summary>
        /// FPGA用(バイナリファイル専用)
        /// </summary>
        /// <param name="byteFile"></param>
        /// <param name="pData"></param>
        /// <returns></returns>
        public bool FpgaCfgDataRpd( byte[] byteFile , ref RomData[] pData )
        {
            // Cuts a raw binary image into cCFG_PAGE_SIZE pages, each addressed at its index times
            // the page size, and pads the last page with 0xFF. An empty array gives zero pages and
            // true.
            bool ret = false;
            int c = 0;
            long endIndex = 0;
            try
            {
                // The page count rounds up. For example, if cCFG_PAGE_SIZE were 4, a 10-byte file
                // gives 10 / 4 + 1 = 3 pages, while an 8-byte file gives exactly 2.
                if ( ( byteFile.Length % Constant.cCFG_PAGE_SIZE ) != 0 )
                {
                    System.Array.Resize( ref pData , ( byteFile.Length / Constant.cCFG_PAGE_SIZE ) + 1 );
                }
                else
                {
                    System.Array.Resize( ref pData , ( byteFile.Length / Constant.cCFG_PAGE_SIZE ) + 0 );
                }
                for ( int i = 0 ; i < pData.Length ; i++ )
                {
                    pData[ i ].size = Constant.cCFG_PAGE_SIZE;
                    pData[ i ].Initialize( Constant.cCFG_PAGE_SIZE );
                }

                // Tracing 10 bytes with pages of 4: reads at 0, 4 and 8 copy 4, 4 and 2 bytes, and
                // the third page gets two 0xFF bytes at the end. With endIndex at 10, the loop
                // runs once more, copies nothing and breaks, so no extra page is touched.
                do
                {
                    byte[] inputByte = new byte[ Constant.cCFG_PAGE_SIZE ];
                    int writeSize;
                    if ( endIndex + inputByte.Length <= byteFile.Length )
                    {
                        System.Array.Copy( byteFile , endIndex , inputByte , 0 , inputByte.Length );
                        writeSize = inputByte.Length;
                    }
                    else
                    {
                        System.Array.Copy( byteFile , endIndex , inputByte , 0 , byteFile.Length - endIndex );
                        writeSize = ( int )( byteFile.Length - endIndex );
                    }

                    if ( endIndex >= byteFile.Length )
                    {
                        break;
                    }
                    //addressを格納
                    pData[ c ].address = ( c * inputByte.Length );
                    for ( int j = 0 ; j < inputByte.Length ; j++ )
                    {
                        //inputByteのデータ長さを超えていたら
                        if ( j < writeSize )
                        {
                            pData[ c ].data[ j ] = inputByte[ j ];
                        }
                        else
                        {
                            pData[ c ].data[ j ] = 0xff;
                        }
                    }
                    c++;
                    endIndex += writeSize;
                } while ( endIndex <= byteFile.Length );
                ret = true;
            }
            catch ( System.Exception e )
            {
            }
            return ret;
        }

        /// <summary>
        /// EEPチャンネルプランファイル用
        /// </summary>
        /// <param name="strFile"></param>
        /// <param name="pData"></param>
        /// <returns></returns>
        public bool ChannelPlanData( string strFile , UpdateFile targetFile , ref RomData[] pData , DWXConfigurations config )
        {
            // Parses an EEPROM channel plan Intel HEX file into cEEPROM_PAGE_SIZE pages. Every
            // data record's low address must lie within targetFile.startAddress to endAddress. One
            // record outside that range aborts the parse with false. The high address is not part
            // of that check.
            bool ret = false;
            string tmp = "";
            short ByteNum, AddressMode;
            string strRsrc;
            // Like the other HEX parsers this starts at 0, so the first line read includes the
            // ':' at index 0 and every offset below lines up with it.
            long StartIndex = 0;
            long BackGetSize = 0;
            int HiAddress = 0;
            int LowAddress = 0;
            int LowReadBuf = 0;
            int nAddress;
            // The allowed range comes from the channel plan CSV entry that makeUpdateFileList
            // built for this file.
            int ChPlanStartAddr = targetFile.startAddress;
            int ChPlanEndAddr = targetFile.endAddress;

            //書き込み用データ1パケット32バイトの配列
            byte[] dataSetLine = new byte[ Constant.cEEPROM_PAGE_SIZE ];

            try
            {
                //RomData型の配列にリードしたすべてのデータを格納する
                System.Array.Resize( ref pData , 1 );
                pData[ 0 ].Initialize( Constant.cEEPROM_PAGE_SIZE );
                pData[ 0 ].size = Constant.cEEPROM_PAGE_SIZE;

                for ( int i = 0 ; i < Constant.cEEPROM_PAGE_SIZE ; i++ )
                {
                    dataSetLine[ i ] = 255;
                    pData[ pData.Length - 1 ].data[ i ] = dataSetLine[ i ];
                }

                strRsrc = strFile.Replace( "\r\n" , "\n" );
                //sABのデータを取得 
                while ( !isReadComplete( ref strRsrc , ref tmp , ref StartIndex , ref BackGetSize ) )
                {
                    System.Windows.Forms.Application.DoEvents( );
                    AddressMode = System.Convert.ToInt16( tmp.Substring( 7 , 2 ) , 16 );
                    switch ( AddressMode )
                    {
                        case 4: //上位32bit
                            HiAddress = System.Convert.ToInt32( tmp.Substring( 9 , 4 ) , 16 );
                            LowReadBuf = 0;
                            LowAddress = 0;
                            break;
                        case 0:
                            ByteNum = System.Convert.ToInt16( tmp.Substring( 1 , 2 ) , 16 );
                            LowAddress = System.Convert.ToInt32( tmp.Substring( 3 , 4 ) , 16 );
                            // Only the record's first address is checked. The bytes of a record
                            // that starts inside the range may continue past the end address, and
                            // the EOF handling below relies on that case.
                            if ( LowAddress < ChPlanStartAddr || LowAddress > ChPlanEndAddr )
                            {
                                throw new System.Exception( );
                            }
                            LowReadBuf = System.Convert.ToInt32( tmp.Substring( 3 , 4 ) , 16 ) % Constant.cEEPROM_PAGE_SIZE;
                            for ( int i = 0 ; i < ByteNum ; i++ )
                            {
                                dataSetLine[ LowReadBuf ] = System.Convert.ToByte( tmp.Substring( 9 + i * 2 , 2 ) , 16 );
                                LowReadBuf++;
                                if ( LowReadBuf == Constant.cEEPROM_PAGE_SIZE )
                                {
                                    // As in the other parsers, the page address is the low address
                                    // of the byte that filled the page minus 31. For example, a
                                    // last byte at 0x003F with a high part of 0 gives 0x0020.
                                    LowReadBuf = 0;//バッファクリアー
                                    //DAT情報を格納
                                    nAddress = HiAddress * 65536 + LowAddress - 31;
                                    pData[ pData.Length - 1 ].address = nAddress;
                                    for ( int j = 0 ; j <= dataSetLine.Length - 1 ; j++ )
                                    {
                                        pData[ pData.Length - 1 ].data[ j ] = dataSetLine[ j ];
                                        dataSetLine[ j ] = 255;
                                    }

                                    System.Array.Resize( ref pData , pData.Length + 1 );
                                    pData[ pData.Length - 1 ].Initialize( Constant.cEEPROM_PAGE_SIZE );
                                    pData[ pData.Length - 1 ].size = Constant.cEEPROM_PAGE_SIZE;
                                }
                                LowAddress++;
                            }
                            break;
                        case 1: //EOF
                            // Stores the partial page at LowAddress minus the buffered bytes. For
                            // example, 8 bytes added from buffer offset 0 ending at low address
                            // 0x0047 give 0x0048 - 8 = 0x0040.
                            nAddress = HiAddress * 65536 + LowAddress - LowReadBuf;
                            pData[ pData.Length - 1 ].address = nAddress;
                            for ( int i = 0 ; i < dataSetLine.Length ; i++ )
                            {
                                pData[ pData.Length - 1 ].data[ i ] = dataSetLine[ i ];
                                dataSetLine[ i ] = 255;
                            }
                            // A final position past the end address is taken to mean that the last
                            // flush created an extra trailing block, so that block is removed.
                            if ( LowAddress > ChPlanEndAddr )
                            {
                                System.Array.Resize( ref pData , pData.Length - 1 );
                            }
                            LowReadBuf = 0;
                            break;
                        default:
                            break;
                    }
                }
                ret = true;
            }
            catch ( System.Exception ex )
            {
            }
            return ret;
        }
        /// <summary>
        /// HEXファイルの解析
        /// </summary>
        /// <param name="pStrRsrc"></param>
        /// <param name="pLine"></param>
        /// <param name="pStartIndex"></param>
        /// <param name="pBackGetSize"></param>
        /// <returns></returns>
        private bool isReadComplete( ref string pStrRsrc , ref string pLine , ref long pStartIndex , ref long pBackGetSize )
        {
            bool ret;
            // The cursor is an index into the normalised text, so callers must have already
            // replaced CRLF with LF. lfIndex > 0 treats a newline at index 0 the same as none,
            // and a last line with no trailing newline is never returned, so the final record
            // (usually EOF) must end in LF to be seen.
            long lfIndex = pStrRsrc.IndexOf( "\n" , ( int )pStartIndex );
            // Tracing ":00000001FF\n" from index 0: LF is found at 11, the size is 12, the
            // returned line is the 11 characters before the LF, and the cursor moves to 12. The
            // next search finds nothing and the read reports completion.
            pBackGetSize = lfIndex - pStartIndex + 1;
            if ( lfIndex > 0 )
            {
                pLine = pStrRsrc.Substring( ( int )pStartIndex , ( int )( pBackGetSize - 1 ) );
                pStartIndex += pBackGetSize;
                ret = false;
            }
            else
            {
                ret = true;
            }
            return ret;
        }

        /// <summary>
        /// ユーザーデータフォルダにバックアップ・履歴を保存するディレクトリとログディレクトリを作る
        /// </summary>
        public void MakeDirectory( )
        {
            // Creates the user data folder, the hidden ".bk" backup and ".History" folders below
            // it, and the log folder under local application data. Failures are swallowed, so the
            // folders may still be missing afterwards.
            try
            {
                // Path.Combine with a single element returns that element unchanged, so this tests
                // the user data folder itself.
                string[] appDataFolder = { Application.UserAppDataPath };
                if ( !System.IO.Directory.Exists( Path.Combine( appDataFolder ) ) )
                {
                    System.IO.Directory.CreateDirectory( Application.UserAppDataPath );
                }

                //バックアップファイル格納場所フォルダが存在しない場合、隠しフォルダを作る
                if ( !System.IO.Directory.Exists( Path.Combine( Application.UserAppDataPath , ".bk" ) ) )
                {
                    // The hidden attribute is set only when the folder is created here. A folder
                    // that already exists keeps its current attributes.
                    System.IO.Directory.CreateDirectory( Path.Combine( Application.UserAppDataPath , ".bk" ) );
                    //フォルダをhiddenAttributeにする
                    System.IO.DirectoryInfo dirInfo = new DirectoryInfo( Path.Combine( Application.UserAppDataPath , ".bk" ) );
                    dirInfo.Attributes |= FileAttributes.Hidden;

                }
                //ログファイル格納場所フォルダが存在しない場合、フォルダを作る

                if ( !System.IO.Directory.Exists( Path.Combine( AppFolder , Developer , App , Logs ) ) )
                {
                    // CreateDirectory also makes any missing parent folders, so the developer and
                    // app levels appear in the same call.
                    System.IO.Directory.CreateDirectory( Path.Combine( AppFolder , Developer , App , Logs ) );
                }

                //ヒストリーファイル格納場所フォルダが存在しない場合、隠しフォルダを作る
                if ( !System.IO.Directory.Exists( Path.Combine( Application.UserAppDataPath , ".History" ) ) )
                {
                    System.IO.Directory.CreateDirectory( Path.Combine( Application.UserAppDataPath , ".History" ) );
                    //フォルダをhiddenAttributeにする
                    System.IO.DirectoryInfo dirInfo = new DirectoryInfo( Path.Combine( Application.UserAppDataPath , ".History" ) );
                    dirInfo.Attributes |= FileAttributes.Hidden;
                }
            }
            catch ( System.Exception e )
            {
            }
        }
        /// <summary>
        /// ハッシュ値ファイルのデータ取得
        /// </summary>
        /// <param name="hashLines"></param>
        /// <param name="pFileHash"></param>
        /// <returns></returns>
        public bool ReadHashFile( string[] hashLines , ref FileHash[] pFileHash )
        {
            // Fills one FileHash per line from "name = hash # comment" text. Spaces are removed,
            // the first piece becomes file and the second becomes hash. Null lines leave their
            // entry as Resize made it. A line without "=" or "#" throws, and the method returns
            // false with later entries unfilled.
            bool ret = false;
            System.Array.Resize( ref pFileHash , hashLines.Length );
            string[] splitMark = { "=" , "#" };

            try
            {
                for ( int i = 0 ; i < hashLines.Length ; i++ )
                {
                    if ( hashLines[ i ] != null )
                    {
                        // For example, "fw.hex = AB12 # note" becomes fw.hex, AB12 and note, so
                        // file is "fw.hex" and hash is "AB12".
                        string[] splitData = hashLines[ i ].Replace( " " , "" ).Split( splitMark , System.StringSplitOptions.None );
                        pFileHash[ i ].file = splitData[ 0 ].Trim( );
                        pFileHash[ i ].hash = splitData[ 1 ].Trim( );
                    }
                }
                ret = true;
            }
            catch ( System.Exception e )
            {
            }
            return ret;
        }
        /// <summary>
        /// 圧縮ファイルからハッシュ値ファイル名を検索
        /// </summary>
        /// <param name="fileList"></param>
        /// <param name="pHashFileName"></param>
        /// <returns></returns>
        public bool SearchHashFileName( string[] fileList , ref string pHashFileName )
        {
            bool ret = false;
            try
            {
                // Uses the same split marks as SearchManageFileName, but the position of the
                // matching piece matters here.
                string[] splitMark = { "_" , ".txt" , ".rpd" , ".hexout" , ".hex" , ".csv" , "[" , "]" };

                for ( int i = 0 ; i < fileList.Length ; i++ )
                {
                    string[] data = fileList[ i ].Split( splitMark , System.StringSplitOptions.None );
                    // Only the third piece from last is tested. Example: "X_Hash_V1.txt" splits
                    // into X, Hash, V1 and an empty piece, so "Hash" is tested. A name with fewer
                    // pieces (e.g. "FirmwareList.csv") is skipped, so the search goes on.
                    if ( data.Length >= 3 && System.Text.RegularExpressions.Regex.IsMatch( data[ data.Length - 3 ] , "Hash" ) )
                    {
                        ret = true;
                        pHashFileName = fileList[ i ];
                        break;
                    }
                }
            }
            catch ( System.Exception e )
            {
            }
            return ret;
        }
        
        /// <summary>
        /// Loads the backup file for the current device name and date code into pTargetDevice. Only
        /// lines with cBACKUP_INDEX_LENGTH fields that pass every check for this connection type
        /// and device are kept. A missing file, or a path that getBackupFilePath rejects, makes the
        /// reader throw, and the method returns false with one working slot left.
        /// </summary>
        public bool ReadBackupFile( DWXConfigurations config , ref DeviceInfo[] pTargetDevice )
        {
            bool ret = false;
            bool isCorrect;

            string filePath = getBackupFilePath( config );
            string[] splitMark = { ":" };

            string[] readData = new string[ 1 ];

            // Slot 0 is the working slot that each line is parsed into. Accepted lines move on by
            // appending a new working slot, which the final trim removes.
            System.Array.Resize( ref pTargetDevice , 1 );
            pTargetDevice[ 0 ].Initialize( );
            try
            {
                string tmp;
                using ( StreamReader sr = new StreamReader( filePath , System.Text.Encoding.Unicode ) )
                {
                    while ( ( tmp = sr.ReadLine( ) ) != null )
                    {
                        readData[ readData.Length - 1 ] = tmp;
                        System.Array.Resize( ref readData , readData.Length + 1 );
                    }
                }
                // Drops the spare line slot, so an empty file gives zero lines and the loop does
                // nothing.
                System.Array.Resize( ref readData , readData.Length - 1 );

                for ( int i = 0 ; i < readData.Length ; i++ )
                {
                    if ( readData[ i ] != null )
                    {
                        string[] splitData = readData[ i ].Trim( ).Split( splitMark , System.StringSplitOptions.None );
                        errCode err = errCode.noError;
                        // Only DWXUpdaterException is caught per line. Any other exception leaves
                        // the whole loop through the outer catch and returns false. An example is
                        // Substring on a port field shorter than three characters.
                        try
                        {
                            // A line whose field count differs is ignored entirely, so any extra
                            // ':' inside a field makes the line disappear.
                            if ( splitData.Length == Constant.cBACKUP_INDEX_LENGTH )
                            {
                                isCorrect = true;
                                //ポート情報
                                if ( config.connectType == ( int )connectType.USB )
                                {
                                    // For USB the port field must start with "COM". For Ethernet
                                    // the address is zero-filled and must pass
                                    // CSub.CheckIPAddress. The normalised form then returned in
                                    // okIP is the one parsed.
                                    if ( splitData[ Constant.cBACKUP_INDEX_COMPORT ].Substring( 0 , 3 ) == "COM" )
                                    {
                                        pTargetDevice[ pTargetDevice.Length - 1 ].comPort = splitData[ Constant.cBACKUP_INDEX_COMPORT ].Trim( );
                                    }
                                    else
                                    {
                                        isCorrect = false;
                                    }
                                }
                                else if ( config.connectType == ( int )connectType.ETHER )
                                {
                                    string okIP = null;
                                    if ( CSub.CheckIPAddress( CSub.ZeroFillStrIp( splitData[ Constant.cBACKUP_INDEX_IPADDRESS ] ) , ref okIP , ref err ) )
                                    {
                                        pTargetDevice[ pTargetDevice.Length - 1 ].ipAddress = System.Net.IPAddress.Parse( okIP );
                                    }
                                    else
                                    {
                                        isCorrect = false;
                                    }
                                }

                                //デバイス名取得
                                if ( splitData[ Constant.cBACKUP_INDEX_DEVICE_NAME ].Trim( ) == config.deviceName )
                                {
                                    // The device name must match config.deviceName exactly after
                                    // trimming, so backups of other models sharing this file name
                                    // are not loaded.
                                    pTargetDevice[ pTargetDevice.Length - 1 ].deviceName = config.deviceName;
                                }
                                else
                                {
                                    isCorrect = false;
                                }
                                //バージョン情報取得
                                if ( CSub.IsVersion( splitData[ Constant.cBACKUP_INDEX_VERSION ] , config.version ) )
                                {
                                    // A version accepted by CSub.IsVersion against config.version
                                    // is kept. "*****" or an empty field is stored as the
                                    // placeholder "*****", and anything else rejects the line.
                                    pTargetDevice[ pTargetDevice.Length - 1 ].version = splitData[ Constant.cBACKUP_INDEX_VERSION ].Trim( );
                                }
                                else if ( splitData[ Constant.cBACKUP_INDEX_VERSION ] == "*****" || splitData[ Constant.cBACKUP_INDEX_VERSION ] == "" )
                                {
                                    pTargetDevice[ pTargetDevice.Length - 1 ].version = "*****";
                                }
                                else
                                {
                                    isCorrect = false;
                                }
                                //S/N情報取得
                                if ( CSub.IsNumber( splitData[ Constant.cBACKUP_INDEX_SERIAL ] ) )
                                {
                                    // A numeric serial is kept. An empty field, "*****" or
                                    // "------" all become "*****", and any other text rejects the
                                    // line.
                                    pTargetDevice[ pTargetDevice.Length - 1 ].serialNum = splitData[ Constant.cBACKUP_INDEX_SERIAL ].Trim( );
                                }
                                else if ( splitData[ Constant.cBACKUP_INDEX_SERIAL ] == "" || splitData[ Constant.cBACKUP_INDEX_SERIAL ] == "*****" || splitData[ Constant.cBACKUP_INDEX_SERIAL ] == "------" )
                                {
                                    pTargetDevice[ pTargetDevice.Length - 1 ].serialNum = "*****";
                                }
                                else
                                {
                                    isCorrect = false;
                                }
                                //更新状態（上書き途中の個体がないように）
                                if ( CSub.IsStatus( splitData[ Constant.cBACKUP_INDEX_STATE ] ) )
                                {
                                    pTargetDevice[ pTargetDevice.Length - 1 ].state = splitData[ Constant.cBACKUP_INDEX_STATE ];
                                }
                                else
                                {
                                    isCorrect = false;
                                }

                                // Rejected lines leave their fields in the working slot. The next
                                // line overwrites only the fields it sets, such as comPort for USB
                                // and not ipAddress.
                                if ( isCorrect )
                                {
                                    System.Array.Resize( ref pTargetDevice , pTargetDevice.Length + 1 );
                                }
                            }
                        }
                        catch ( DWXUpdaterException err2 )
                        {
                        }
                    }
                }//for iのかっこ
                System.Array.Resize( ref pTargetDevice , pTargetDevice.Length - 1 );
                ret = true;
            }
            catch ( System.Exception e )
            {
            }
            return ret;
        }
        /// <summary>
        /// バックアップファイルの読み込み
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="pTargetDevice"></param>
        /// <returns></returns>
        public bool ReadBackupFile( string filePath , ref DeviceInfo[] pTargetDevice )
        {
            // Appends name, serial and state for each non-empty line of a backup file to
            // pTargetDevice, with no validation. A line with too few fields throws after the array
            // has already grown, so the appended slots stay partly filled.
            bool ret = false;
            // Path.Combine returns filePath itself when it is rooted. The full paths from
            // SearchBackupFile are therefore used as given, while a bare name is looked up in
            // ".bk".
            string path = Path.Combine( Application.UserAppDataPath , ".bk" , filePath );
            string[] splitMark = { ":" };

            string[] readData = new string[ 1 ];

            string tmp;
            // New entries start after the existing ones, so repeated calls accumulate devices from
            // several files.
            int addNo = pTargetDevice.Length;
            try
            {
                using ( StreamReader sr = new StreamReader( path , System.Text.Encoding.Unicode ) )
                {
                    while ( ( tmp = sr.ReadLine( ) ) != null )
                    {
                        if ( tmp != "" )
                        {
                            readData[ readData.Length - 1 ] = tmp;
                            System.Array.Resize( ref readData , readData.Length + 1 );
                        }
                    }
                    System.Array.Resize( ref readData , readData.Length - 1 );
                }
                // The array grows by the number of non-empty lines read, so an empty file leaves
                // pTargetDevice at its original length.
                System.Array.Resize( ref pTargetDevice , addNo + readData.Length );

                for ( int i = 0 ; i < readData.Length ; i++ )
                {
                    if ( readData[ i ] != null && readData[ i ] != "" )
                    {
                        string[] splitData = readData[ i ].Trim( ).Split( splitMark , System.StringSplitOptions.None );
                        pTargetDevice[ addNo + i ].deviceName = splitData[ Constant.cBACKUP_INDEX_DEVICE_NAME ];
                        if ( CSub.IsNumber( splitData[ Constant.cBACKUP_INDEX_SERIAL ] ) )
                        {
                            pTargetDevice[ addNo + i ].serialNum = splitData[ Constant.cBACKUP_INDEX_SERIAL ];
                        }
                        else
                        {
                            pTargetDevice[ addNo + i ].serialNum = "*****";
                        }
                        pTargetDevice[ addNo + i ].state = splitData[ Constant.cBACKUP_INDEX_STATE ];
                    }
                }
                ret = true;
            }
            catch ( System.Exception e )
            {
            }
            return ret;
        }
        /// <summary>
        /// backupフォルダ内にデータファイルがあるか検索する
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        public bool SearchBackupFile( DWXConfigurations config )
        {
            // getBackupFilePath gives null for a name that leaves the backup folder, and
            // File.Exists(null) is false, so such configurations report no backup.
            return File.Exists( getBackupFilePath( config ) );
        }

        /// <summary>
        /// backupフォルダ内のデータファイルのパス（フォルダ外を指す場合はnull）
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        private string getBackupFilePath( DWXConfigurations config )
        {
            // Builds the backup path from deviceName + "_" + dateCode inside ".bk". For example,
            // device "M" and date code "D1" give ".bk\M_D1". A result whose parent is not exactly
            // ".bk" returns null, such as a name containing a separator or "..". Invalid path
            // characters throw into the catch and also give null.
            try
            {
                string baseDir = Path.GetFullPath( Path.Combine( Application.UserAppDataPath , ".bk" ) );
                string fullPath = Path.GetFullPath( Path.Combine( baseDir , config.deviceName + "_" + config.dateCode ) );
                // The folder comparison ignores case, because Windows paths differ only in letter
                // case for the same folder.
                if ( string.Equals( Path.GetDirectoryName( fullPath ) , baseDir , System.StringComparison.OrdinalIgnoreCase ) )
                {
                    return fullPath;
                }
            }
            catch ( System.Exception e )
            {
            }
            return null;
        }
        /// <summary>
        /// backupフォルダ内のすべてのデータファイルを読み込む
        /// </summary>
        /// <param name="pDevice"></param>
        /// <returns></returns>
        public bool SearchBackupFile( ref DeviceInfo[] pDevice )
        {
            bool ret = false;
            // This lookup runs before any try, so a missing ".bk" folder raises to the caller.
            // MakeDirectory is expected to have created the folder.
            string[] aFileList = System.IO.Directory.GetFiles( Path.Combine( Application.UserAppDataPath , ".bk" ) , "*" );
            if ( aFileList.Length != 0 )
            {
                for ( int i = 0 ; i < aFileList.Length ; i++ )
                {
                    try
                    {
                        // Each file appends to pDevice. The result is true if at least one file
                        // was read without error, even when others failed.
                        if ( ReadBackupFile( aFileList[ i ] , ref pDevice ) )
                        {
                            ret = true;
                        }
                    }
                    catch ( System.Exception e )
                    {
                    }
                }
            }
            return ret;
        }
        /// <summary>
        /// 新規バックアップファイルの書き込み　機種名_日付コードというファイルにする
        /// </summary>
        /// <param name="updateDevices"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        public bool WriteBackupFile( DeviceInfo[] updateDevices , DWXConfigurations config )
        {
            // Writes one line per device still needing work to the backup file, replacing any
            // earlier contents. Devices in state "Done" or "Not Found" are left out, compared
            // exactly. When none remain, the file is not touched and true is still returned.
            bool ret = false;
            bool hasPendingDevice = false;
            DeviceInfo[] pTargetDevice = new DeviceInfo[ 1 ];
            pTargetDevice[ 0 ].Initialize( );
            string filePath = getBackupFilePath( config );
            try
            {
                //ユニット情報コピー
                foreach ( DeviceInfo item in updateDevices )
                {
                    // Each kept device is copied into the last slot, and a spare slot is appended,
                    // which the Resize after the loop removes.
                    if ( item.state != "Done" && item.state != "Not Found" )
                    {
                        pTargetDevice[ pTargetDevice.Length - 1 ] = item;
                        System.Array.Resize( ref pTargetDevice , pTargetDevice.Length + 1 );
                        hasPendingDevice = true;
                    }
                }
                System.Array.Resize( ref pTargetDevice , pTargetDevice.Length - 1 );

                if ( hasPendingDevice )
                {
                    //書き込み 
                    using ( System.IO.StreamWriter sw = new StreamWriter( filePath , false , System.Text.Encoding.Unicode ) )
                    {
                        foreach ( DeviceInfo target in pTargetDevice )
                        {
                            // The line is deviceName:port:version:serial:state, with the COM port
                            // for USB and the IP address for Ethernet. ReadBackupFile splits on
                            // ':' in the same field order.
                            if ( config.connectType == ( short )connectType.USB )
                                sw.WriteLine( string.Join( ":" , config.deviceName , target.comPort , target.version , target.serialNum , target.state ) );
                            else if ( config.connectType == ( short )connectType.ETHER )
                                sw.WriteLine( string.Join( ":" , config.deviceName , target.ipAddress , target.version , target.serialNum , target.state ) );
                        }
                    }
                }
                ret = true;
            }
            catch ( System.Exception ex )
            {
            }
            return ret;
        }

        /// <summary>
        /// 既存バックアップファイルの書き込み
        /// </summary>
        /// <param name="devices"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        public bool UpdateBackupFile( DeviceInfo[] devices , DWXConfigurations config )
        {
            // Rewrites the backup file with every device not in state "Done". Unlike
            // WriteBackupFile, "Not Found" devices are kept. The file is recreated even when no
            // line is written, leaving it empty.
            bool ret = false;
            string filePath = getBackupFilePath( config );
            try
            {
                using ( System.IO.StreamWriter sw = new StreamWriter( filePath , false , System.Text.Encoding.Unicode ) )
                {
                    for ( int i = 0 ; i < devices.Length ; i++ )
                    {
                        // For Ethernet configurations, ipAddress must be set on each written
                        // device, since ToString is called on it.
                        if ( devices[ i ].state != "Done" )
                        {
                            // The second field is the COM port for USB and the IP address for
                            // Ethernet, as in WriteBackupFile.
                            sw.WriteLine( config.deviceName + ":" + ( config.connectType == ( short )connectType.USB ? devices[ i ].comPort : devices[ i ].ipAddress.ToString( ) ) + ":" + devices[ i ].version + ":" + devices[ i ].serialNum + ":" + devices[ i ].state );
                        }
                    }
                }
                ret = true;
            }
            catch ( System.Exception ex )
            {
            }
            return ret;
        }
        /// <summary>
        /// バックアップファイルを削除する
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        public bool DeleteBackupFile( DWXConfigurations config )
        {
            bool ret = false;
            string filePath = getBackupFilePath( config );
            try
            {
                // File.Delete does nothing for a file that does not exist, so a missing backup
                // still returns true. A null path from getBackupFilePath throws and returns false.
                System.IO.File.Delete( filePath );
                ret = true;
            }
            catch ( System.Exception ex )
            {
            }
            return ret;
        }
        /// <summary>
        /// ログファイルを書き出す
        /// </summary>
        /// <param name="logMessage">書き出す内容</param>
        /// <returns></returns>
        public bool WriteLogFile( string[] logMessage )
        {
            bool ret = false;
            // One log file per day, named ComLog_ plus yyyyMMdd, so calls on the same date append
            // to the same file. The log folder must already exist because StreamWriter does not
            // create folders.
            string filePath = Path.Combine( AppFolder , Developer , App , Logs , @"ComLog_" + System.DateTime.Now.ToString( "yyyyMMdd" ) + ".log" );
            try
            {
                using ( StreamWriter sw = new StreamWriter( filePath , true , System.Text.Encoding.Unicode ) )
                {
                    // All parts of the message are joined with " : " on a single line. For
                    // example, {"TX", "OK"} is written as "TX : OK".
                    sw.WriteLine( string.Join( " : " , logMessage ) );
                }
                ret = true;
            }
            catch ( System.Exception ex )
            {
            }
            return ret;
        }
        /// <summary>
        /// ログファイルを削除する
        /// 通信ログの保存を指定期間で決めて運転中に自動でログファイル削除する
        /// </summary>
        /// <returns></returns>
        public bool DeleteLogFile( ushort month )
        {
            bool ret = false;
            System.DateTime date = System.DateTime.Now;
            // Dates are compared as yyyyMMdd integers with the day the given months ago. Example:
            // with 2 months on 20240315, a file of 20240110 is older than 20240115, so the file is
            // deleted; on 20240105 a file of 20231220 is kept.
            int limitDay = System.Convert.ToInt32( date.AddMonths( -month ).ToString( "yyyyMMdd" ) );
            int fileDay;
            string dirPath = Path.Combine( AppFolder , Developer , App , Logs );

            try
            {
                string[] aFileList = System.IO.Directory.GetFiles( dirPath , @"ComLog_*.log" );
                if ( aFileList.Length != 0 )
                {
                    foreach ( var path in aFileList )
                    {
                        try
                        {
                            // Substring(7) removes the "ComLog_" prefix, leaving the date. A file
                            // whose remainder is not a number throws inside the inner catch and is
                            // simply kept. A file dated exactly on the limit day is kept, since
                            // only smaller values are deleted.
                            fileDay = System.Convert.ToInt32( System.IO.Path.GetFileNameWithoutExtension( path ).Substring( 7 ) );
                            if ( fileDay < limitDay )
                            {
                                System.IO.File.Delete( path );
                            }
                        }
                        catch ( System.Exception e1 )
                        {
                        }
                    }
                }
                ret = true;
            }
            catch ( System.Exception e )
            {
            }
            return ret;
        }

        /// <summary>
        ///  書き込みが完了したファイル情報をHistoryに保存する
        /// </summary>
        /// <param name="device"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        public bool WriteHistoryFile( DeviceInfo device , DWXConfigurations config )
        {
            bool ret = false;
            System.DateTime dateTimeNow = System.DateTime.Now;
            string[] readData = new string[ 1 ];
            // Appends a line for the device to the shared History file. When the file already
            // holds more than cHISTORY_LENGTH_MAX lines, only the last cHISTORY_LENGTH_MAX are
            // kept before the new line.
            string filePath = Path.Combine( Application.UserAppDataPath , ".History" , @"History" );
            try
            {
                if ( readFile( filePath , ref readData ) )
                {
                    // readFile returns a single null line for a missing file, so the append branch
                    // is taken and creates the file. Trace with max M: at M lines it appends to M
                    // + 1; at M + 1 lines it rewrites the last M plus the new one, so the file
                    // stays at M + 1.
                    if ( readData.Length <= Constant.cHISTORY_LENGTH_MAX )
                    {
                        using ( StreamWriter sw = new StreamWriter( filePath , true , System.Text.Encoding.Unicode ) )
                        {
                            // The line is [yyyy/MM/dd/HH:mm]::serial::deviceName::ip. The
                            // timestamp holds only a single colon, so splitting on "::" in
                            // ReadHistoryFile keeps it intact. device.ipAddress must be non-null.
                            sw.WriteLine( string.Join( "::" , dateTimeNow.ToString( "[yyyy/MM/dd/HH:mm]" ) , device.serialNum , config.deviceName , device.ipAddress.ToString( ) ) );
                        }
                    }
                    else
                    {
                        //元の情報を50こだけ残して、最新のヒストリーを入力する
                        using ( StreamWriter sw = new StreamWriter( filePath , false , System.Text.Encoding.Unicode ) )
                        {
                            for ( int i = readData.Length - Constant.cHISTORY_LENGTH_MAX ; i < readData.Length ; i++ )
                            {
                                sw.WriteLine( readData[ i ] );
                            }
                            sw.WriteLine( string.Join( "::" , dateTimeNow.ToString( "[yyyy/MM/dd/HH:mm]" ) , device.serialNum , config.deviceName , device.ipAddress.ToString( ) ) );
                        }
                    }
                }
                ret = true;
            }
            catch ( System.Exception e )
            {
            }
            return ret;
        }
        /// <summary>
        /// 履歴情報を読み込んで、機種名が一致するものをリストに入れる
        /// </summary>
        /// <param name="pHistories"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        public bool ReadHistoryFile( ref History[] pHistories , DWXConfigurations config )
        {
            bool ret = false;
            string filePath = Path.Combine( Application.UserAppDataPath , ".History" , @"History" );
            string[] splitMark = { "::" };
            
            // Leaves one working slot. When the history file does not exist, that slot is returned
            // as is with false, because the trim happens only inside the file branch.
            System.Array.Resize( ref pHistories , 1 );
            errCode err = errCode.noError;
            
            if ( File.Exists( filePath ) )
            {
                string[] readData = new string[ 1 ];

                try
                {
                    readFile( filePath , ref readData );

                    for ( int i = 0 ; i < readData.Length ; i++ )
                    {
                        if ( readData[ i ] != null )
                        {
                            string[] splitData = readData[ i ].Trim( ).Split( splitMark , System.StringSplitOptions.None );
                            // Only lines whose device name equals config.deviceName exactly and
                            // whose address passes CSub.CheckIPAddress are kept. The normalised
                            // okIP is stored, not the raw text.
                            if ( splitData[ Constant.cHISTORY_INDEX_DEVICE_NAME ] == config.deviceName )
                            {
                                string okIP = null;
                                if ( CSub.CheckIPAddress( CSub.ZeroFillStrIp( splitData[ Constant.cHISTORY_INDEX_IPADDRESS ] ) , ref okIP , ref err ) )
                                {
                                    pHistories[ pHistories.Length - 1 ].deviceName = splitData[ Constant.cHISTORY_INDEX_DEVICE_NAME ];
                                    pHistories[ pHistories.Length - 1].ipAddress = okIP;
                                    
                                    System.Array.Resize( ref pHistories , pHistories.Length + 1 );
                                    ret = true;
                                }
                            }
                        }
                    }
                    // Removes the working slot. An exception in the loop skips this trim, so the
                    // array then ends with an unfilled slot.
                    System.Array.Resize( ref pHistories , pHistories.Length - 1 );
                }
                catch ( System.Exception e )
                {
                }
            }
            return ret;
        }
        /// <summary>
        /// 履歴ファイルの最終行を削除する
        /// </summary>
        /// <returns></returns>
        public bool DeleteHistoryLine( )
        {
            bool ret = false;
            string[] readData = new string[ 1 ];
            string filePath = Path.Combine( Application.UserAppDataPath , ".History" , @"History" );
            try
            {
                if ( readFile( filePath , ref readData ) )
                {
                    // Two or more lines are rewritten without the last, and a single line deletes
                    // the file. For a missing file, readFile yields one null line, so Delete runs
                    // on a path that does not exist and true is returned. An empty file matches
                    // neither case and stays.
                    if ( readData.Length >= 2 )
                    {
                        using ( StreamWriter sw = new StreamWriter( filePath , false , System.Text.Encoding.Unicode ) )
                        {
                            for ( int i = 0 ; i < readData.Length - 1 ; i++ )
                            {
                                sw.WriteLine( readData[ i ] );
                            }
                        }
                    }
                    else if ( readData.Length == 1 )
                    {
                        System.IO.File.Delete( filePath );
                    }
                    ret = true;
                }
            }
            catch ( System.Exception e )
            {

            }
            return ret;
        }

        /// <summary>
        /// ファイルを読み込む
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="pReadData"></param>
        /// <returns></returns>
        public bool readFile( string filePath , ref string[] pReadData )
        {
            // Returns false only when reading throws. A missing file gives true with one null
            // element. An existing file gives exactly its lines, and an empty file gives a
            // zero-length array.
            bool ret = true;
            System.Array.Resize( ref pReadData , 1 );
            pReadData[ 0 ] = null;
            try
            {
                if ( File.Exists( filePath ) )
                {
                    string tmp;
                    using ( StreamReader sr = new StreamReader( filePath , System.Text.Encoding.Unicode ) )
                    {
                        while ( ( tmp = sr.ReadLine( ) ) != null )
                        {
                            pReadData[ pReadData.Length - 1 ] = tmp;
                            System.Array.Resize( ref pReadData , pReadData.Length + 1 );
                        }
                    }
                    // Removes the spare slot left by the read loop. This trim only runs for an
                    // existing file, which is why a missing file keeps its null element.
                    System.Array.Resize( ref pReadData , pReadData.Length - 1 );
                }
            }
            catch ( System.Exception e )
            {
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Package file check
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public bool CheckPackage( string filePath )
        {
            bool ret = false;
            try
            {
                if ( System.IO.File.Exists( filePath ) )
                {
                    // The hash string is uppercase hex and compared with == on strings, so
                    // GVar.sPkgSha must hold the same uppercase form to match. A missing file
                    // returns false without hashing.
                    if ( GetSha256( filePath ) == GVar.sPkgSha )
                    {
                        ret = true;
                    }
                }
            }
            catch ( System.Exception e )
            {
            }
            return ret;
        }

        public string GetSha256( string pkgFilePath , string tgtFileName )
        {
            byte[] pReadData = null;
            // Whatever OpenEncryptedBinaryFile leaves in pReadData is hashed. After a failed open,
            // that is the one-element array it resized pReadData to.
            OpenEncryptedBinaryFile( pkgFilePath , tgtFileName , ref pReadData );
            return getSha256( pReadData );
        }

        public string GetSha256( string tgtFileName )
        {
            // Reads the whole file before hashing, and a read error raises to the caller because
            // this overload has no try block. CheckPackage calls it inside its own catch.
            byte[] indata = System.IO.File.ReadAllBytes( tgtFileName );
            return getSha256( indata );
        }

        private string getSha256( byte[] indata )
        {
            string resST = "";
            try
            {
                using ( SHA256 mySHA256 = new SHA256CryptoServiceProvider( ) )
                {
                    byte[] resBytes = mySHA256.ComputeHash( indata );
                    for ( int i = 0 ; i < resBytes.Length ; i++ )
                    {
                        // "X2" writes each byte as two uppercase hex digits, so 0x0A becomes "0A"
                        // and the 32-byte hash becomes 64 characters. A failure returns an empty
                        // string.
                        resST += resBytes[ i ].ToString( "X2" );
                    }
                }
            }
            catch ( System.Exception e )
            {
            }
            return resST;
        }

    }
}
