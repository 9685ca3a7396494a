/*
 * Holds the updater's non-UI helpers as static methods in one class: byte utilities (bit
 * mirroring, checksum, hex and stream conversion), checks for IP addresses, versions, numbers and
 * status text, a mapping from error codes to resource messages, in-place AES encryption of one ROM
 * data block, and a shared log record. LogInfo is process-wide mutable state. Callers fill its
 * fields, and each subCommunicationLogWrite call stamps the time and passes the whole record to
 * CLog, so every entry carries whatever fields were last set. Encryption uses that logger when its
 * key setup fails. The Is/Check validators report bad input by returning false, while
 * ConvStringToBytes and ConvStreamToByteArray let exceptions reach the caller.
 */
using System;
using System.Text;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Sony.PelraVia.DWX.Updater
{
    /// <summary>
    /// この定義は処理に関する維持に使用するファイルにあり、UI処理は含めない
    /// </summary>
    internal static class CSub
    {
        /// <summary>
        /// ログの保存期間
        /// </summary>
        public static readonly UInt16 LogRetentionPeriod = 3;

        /// <summary>
        /// MSBとLSBを入れ替える。
        /// </summary>
        /// <param name="inData">入れ替えるデータ</param>
        /// <returns>入れ替えた結果</returns>
        public static byte ChangeMsbLsb(byte inData)
        {
            // Masks are listed in index order so that index i can be paired with its mirror,
            // Length - 1 - i, below. The mapping depends only on this order, not on the mask
            // values.
            byte[] hantei =
                {
                    Constant.BIT_00, Constant.BIT_01, Constant.BIT_02, Constant.BIT_03,
                    Constant.BIT_04, Constant.BIT_05, Constant.BIT_06, Constant.BIT_07
                };
            // Starts with every bit clear, so a bit whose mask is not found stays clear, and zero
            // in gives zero out.
            byte outData = 0x00;

            for (int i = 0; i <= hantei.Length - 1; i++)
            {
                // Each mask found set in inData turns on the mask at the mirrored index in the
                // result, moving bit i to 7 - i. If the masks run from 0x01 up to 0x80, then 0x03
                // becomes 0xC0 and 0x80 becomes 0x01.
                if ((hantei[i] & inData) != 0)
                {
                    outData |= hantei[hantei.Length - 1 - i];
                }
            }

            return outData;
        }

        /// <summary>
        /// チェックサムを計算する
        /// </summary>
        /// <param name="inData">計算のもとになるデータ</param>
        /// <returns>計算結果のチェックサム</returns>
        public static UInt16 MakeCheckSum(byte[] inData)
        {
            uint sum = 0x00000000;

            // Only bytes before the last cCHECK_SUM_SIZE are summed, so whatever sits in that
            // trailing region cannot affect the result. An array no longer than that sums nothing
            // and yields 0xFFFF.
            for (int i = 0; i < inData.Length - Constant.cCHECK_SUM_SIZE; i++)
            {
                sum += inData[i];
            }
            // One's complement of the sum, then the low 16 bits. For example, bytes summing to 3
            // give ~3 = 0xFFFFFFFC, which is returned as 0xFFFC.
            sum = ~sum;
            return ((UInt16)(sum % 0x00010000));
        }

        /// <summary>
        /// 16進文字列をバイト配列に変換
        /// </summary>
        /// <param name="inData">変換対象文字列</param>
        /// <returns>変換結果バイト配列</returns>
        public static byte[] ConvStringToBytes(string inData)
        {
            //空白の除去
            string tmpStr = inData.Replace(" ", "");

            //返却値
            byte[] outValues = new byte[1];

            //変換結果バイト配列のサイズ変更
            Array.Resize<Byte>(ref outValues, tmpStr.Length / 2);
            // Each pair of characters is one hex byte, in either case. An odd length drops the
            // final character because Length / 2 rounds down. Only spaces were removed, so tabs or
            // other separators, like any non-hex pair, make Convert.ToByte throw FormatException
            // to the caller. Example: "0A 1f" becomes "0A1f" and then {0x0A, 0x1F}. An empty
            // string gives an empty array.
            for (int i = 0; i < tmpStr.Length / 2; i++)
            {
                outValues[i] = Convert.ToByte(
                    tmpStr.Substring(i * 2, 2),
                    16);
            }

            //変換結果
            return outValues;
        }

        /// <summary>
        /// ストリームをバイトに変換する
        /// </summary>
        /// <param name="inStream">変換対象ストリーム</param>
        /// <returns>変換結果byte</returns>
        public static byte[] ConvStreamToByteArray(Stream inStream)
        {
            using(var mS = new MemoryStream())
            {
                // CopyTo reads from the stream's current position to its end, so a stream that was
                // already partly read yields only the remainder. inStream itself is not disposed
                // here; only the MemoryStream is.
                inStream.CopyTo(mS);
                return mS.ToArray();
            }
        }

        /// <summary>
        /// IPアドレスチェック処理
        /// </summary>
        /// <param name="strIP">参照IP</param>
        /// <param name="pOutIP">出力IP</param>
        /// <param name="ErrorCode">エラーコードを出力する</param>
        /// <returns></returns>
        public static bool CheckIPAddress(string strIP, ref string pOutIP, ref errCode ErrorCode)
        {
            // Stays false unless every check passes. pOutIP is written only on success.
            bool breturn = false;

            // A null address is given er_IllegalIpAddress directly, without entering the try.
            if (strIP != null)
            {
                // DWXUpdaterException is thrown only as an early exit into the catch below. That
                // catch also absorbs parse failures, so the method returns false instead of
                // throwing.
                try
                {
                    //変数宣言
                    string[] strbuf = strIP.Split(new char[] { '.' }); //IPアドレスを"."で分割

                    //IPアドレス判定
                    if (strbuf.Length != 4)
                    {
                        //IPアドレスが4つ以外
                        ErrorCode = errCode.er_IllegalIpAddress;
                        throw new DWXUpdaterException(); //判定終了
                    }

                    //IPアドレス取得
                    Int32 C1 = Convert.ToInt32(strbuf[0]);
                    // Convert.ToInt32 accepts leading zeros and surrounding whitespace, so " 001"
                    // parses as 1. An empty or non-numeric part throws FormatException and the
                    // method returns false.
                    Int32 C2 = Convert.ToInt32(strbuf[1]);
                    Int32 C3 = Convert.ToInt32(strbuf[2]);
                    Int32 C4 = Convert.ToInt32(strbuf[3]);

                    if (C1 < 0 || C2 < 0 || C3 < 0 || C4 < 0 ||
                        C1 > 255 || C2 > 255 || C3 > 255 || C4 > 255)
                    {
                        //0〜255以外
                        ErrorCode = errCode.er_IllegalIpAddress;
                        throw new DWXUpdaterException(); //判定終了
                    }

                    if (C4 == 0 || C4 == 255)
                    {
                        //ネットワーク部またはブロードキャスト部
                        ErrorCode = errCode.er_ProhibitedIpAddress;
                        throw new DWXUpdaterException();
                    }

                    pOutIP = C1.ToString() +
                        "." + C2.ToString() +
                        "." + C3.ToString() +
                        "." + C4.ToString();
                    breturn = true;
                }
                catch (Exception ex)
                {
                }
            }
            else
            {
                //IPアドレス未入力
                ErrorCode = errCode.er_IllegalIpAddress;
            }
            return breturn;
        }

        /// <summary>
        /// IPアドレスをゼロ埋め
        /// </summary>
        /// <param name="baseIP">ゼロ埋めするIP</param>
        /// <returns>ゼロ埋めされたIP</returns>
        public static string ZeroFillStrIp(string baseIP)
        {
            //変数宣言
            string tmpIP = null;
            // A null baseIP throws here, outside the try, so the exception reaches the caller
            // instead of the method returning null.
            string[] octets = baseIP.Split(new char[] { '.' });

            try
            {
                // Anything other than exactly four parts ends in the empty catch and the method
                // returns null. So does an empty part, as in "1..2.3", or a non-numeric part.
                if (octets.Length == 4)
                {
                    for (int i = 0; i < octets.Length; i++)
                    {
                        if (octets[i] == "")
                        {
                            throw new Exception();
                        }
                    }
                    string octet1 = Convert.ToInt32(octets[0]).ToString("D3");
                    string octet2 = Convert.ToInt32(octets[1]).ToString("D3");
                    string octet3 = Convert.ToInt32(octets[2]).ToString("D3");
                    string octet4 = Convert.ToInt32(octets[3]).ToString("D3");
                    tmpIP = octet1 +
                        "." + octet2 +
                        "." + octet3 +
                        "." + octet4;
                }
                else
                {
                    throw new Exception();
                }
            }
            catch
            {
                ;
            }
            return tmpIP;
        }

        /// <summary>
        /// 機器種別からTCP・UDPポート番号を決定
        /// </summary>
        /// <param name="deviceType">機器種別</param>
        /// <param name="tcpPortNo">TCPポート番号</param>
        /// <param name="udpPortNo">UDPポート番号</param>
        /// <returns>TURE 成功 FALSE 失敗</returns>
        public static bool GetPortNum(Int16 deviceType, ref int tcpPortNo, ref int udpPortNo)
        {
            bool breturn = false;
            // An unknown device type leaves both ref values as the caller set them and returns
            // false, so check the result before using the ports.
            switch (deviceType)
            {
                case Constant.cKIND_MODEL_RX:
                    tcpPortNo = Constant.cGUI_TCP_PORT_RX;
                    udpPortNo = Constant.cGUI_UDP_PORT_RX;
                    breturn = true;
                    break;
                case Constant.cKIND_MODEL_BC:
                    tcpPortNo = Constant.cGUI_TCP_PORT_BC;
                    udpPortNo = Constant.cGUI_UDP_PORT_BC;
                    breturn = true;
                    break;
                case Constant.cKIND_MODEL_RMU:
                    tcpPortNo = Constant.cGUI_TCP_PORT_RMU;
                    udpPortNo = Constant.cGUI_UDP_PORT_RMU;
                    breturn = true;
                    break;
                default:
                    break;
            }
            return breturn;
        }

        /// <summary>
        ///バージョンの比較
        /// </summary>
        /// <param name="bkVersion">比較する送受信機側のバージョン</param>
        /// <param name="pkgVersion">パッケージのバージョン</param>
        /// <returns>true:アップデート対象 false:アップデート対象外</returns>
        public static bool IsVersion(string bkVersion, string pkgVersion)
        {
            bool bresult = false;
            // An empty or null version throws inside the try (Substring with index -1, or Replace
            // on null), and the catch leaves the result false.
            try
            {
                //数値以外を除く
                string bkVer = bkVersion.Replace(".", "").Trim();
                // Dots and edge whitespace are removed first, so "1.2.3" becomes "123". After
                // that, only the final character of each string is examined.
                string pkgVer = pkgVersion.Replace(".", "").Trim();

                int tmpBkVer = 0;
                // A device version of "*****" counts as an update target whatever the package
                // version is.
                if (bkVer == "*****")
                {
                    //送受信機のバージョンが*****の場合
                    bresult = true;
                }
                else if (int.TryParse(bkVer.Substring(bkVer.Length - 1, 1), out tmpBkVer) &&
                    int.TryParse(pkgVer.Substring(pkgVer.Length - 1, 1), out tmpBkVer))
                {
                    //数値と補正値が正しく取得できる場合
                    bresult = true;
                }
                else if ((!int.TryParse(bkVer.Substring(bkVer.Length - 1, 1), out tmpBkVer)) &&
                    (!int.TryParse(pkgVer.Substring(pkgVer.Length - 1, 1), out tmpBkVer)))
                {
                    //数値以外と補正値が正しく取得できない場合
                    bresult = true;
                }
            }
            catch
            {
                //エラーキャッチ
            }
            return bresult;
        }

        /// <summary>
        /// 半角，数値判定
        /// </summary>
        /// <param name="number">確認対象</param>
        /// <returns>true:半角数値 false:それ以外</returns>
        public static bool IsNumber(string number)
        {
            bool bresult = false;
            try
            {
                // int.Parse with default styles accepts a leading sign, so "-5" and " +7 " pass.
                // Decimals, thousands separators and values beyond the Int32 range fail. A null
                // argument throws on Trim and also yields false.
                int.Parse(number.Trim());
                bresult = true;
            }
            catch
            {
                bresult = false;
            }
            return bresult;
        }
        
        /// <summary>
        /// ステータス判定
        /// </summary>
        /// <param name="status">判定対象文字列</param>
        /// <returns>true:対象ステータス文字列 false:それ以外</returns>
        public static bool IsStatus(string status)
        {
            bool bresult = false;

            // The comparison is exact and case-sensitive, so "done" or "Done " returns false. A
            // null status fails every comparison and returns false.
            if ((status == "Done") ||
                (status == "Updating") ||
                (status == "Failed") ||
                (status == "Not Updated")||
                (status == "Not Found"))
            {
                bresult = true ;
            }
            return bresult;
        }

        /// <summary>
        /// 配列同士の比較
        /// </summary>
        /// <param name="arrayA">配列A</param>
        /// <param name="arrayB">配列B</param>
        /// <returns>true 一致 false 不一致</returns>
        public static bool ArrayCompare(byte[] arrayA, byte[] arrayB)
        {
            bool bresult = false ;

            // A length mismatch and the first differing byte both throw into the empty catch, so
            // the result is false as soon as any difference is found. Two empty arrays compare
            // equal. A null argument also ends in the catch and gives false.
            try
            {
                //配列の数を比較
                if (arrayA.Length == arrayB.Length)
                {
                    for (int i = 0; i < arrayA.Length ; i++)
                    {
                        if(arrayA[i] !=  arrayB[i])
                        {
                            throw new DWXUpdaterException();
                        }
                    }
                    bresult = true;
                }
                else
                {
                    throw new DWXUpdaterException();
                }
            }
            catch
            {
            }

            return bresult;
        }

        /// <summary>
        /// エラーメッセージの作成
        /// </summary>
        /// <param name="ErrorCode">エラーコード</param>
        /// <returns>エラーメッセージ</returns>
        public static string MakeErrorMessage(errCode ErrorCode)
        {
            string strMessage = "";

            // noError and any code not listed return the empty string, so an empty result means
            // there is no message to show.
            switch (ErrorCode)
            {
                case errCode.noError:
                    break;

                // Communication errors and missing upload or erase responses all share one
                // update-failure message.
                case errCode.er_CommunicationError:
                case errCode.er_NoUploadResponce:
                case errCode.er_NoEraseResponce:
                    strMessage = Properties.Resources.ERROR_MSG_UPDATE;
                    break;

                case errCode.er_InvalidPackageFile:    //パッケージファイル異常
                    strMessage = Properties.Resources.ERROR_MSG_OPEN_FILE;   //「ファイル読み込みに失敗しました」
                    break;

                case errCode.er_FileNotFound:
                    strMessage = Properties.Resources.ERROR_MSG_FILE_NOTFOUND;   //「ファイルが見つかりません」
                    break;

                case errCode.er_OldPackageFile:
                    strMessage = Properties.Resources.ERROR_MSG_OLD_PACKAGE;   //「パッケージバージョンが低い」
                    break;

                case errCode.er_UnsupportedPackageFile:
                    strMessage = Properties.Resources.ERROR_MSG_UNSUPPORT_PKG;   //「非対応パッケージ」
                    break;

                case errCode.er_UnavailableVersionError:
                    strMessage = Properties.Resources.ERROR_MSG_UNAVAILABLE_BOOTVERSION;
                    break;

                case errCode.er_RelativeFilePathError:
                    strMessage = Properties.Resources.ERROR_MSG_RELATIVE_FILEPATH;   //相対パスが入っている
                    break;

                // These five codes all show the same search message. er_ProhibitedIpAddress, which
                // CheckIPAddress sets for a host part of 0 or 255, has its own text.
                case errCode.er_DeviceNotFound:
                case errCode.er_IllegalIpAddress:
                case errCode.er_IllegalComPort:
                case errCode.er_IllegalDevice:
                case errCode.er_OutSideLocalArea:
                    strMessage = Properties.Resources.ERROR_MSG_SEARCH;
                    break;

                case errCode.er_ProhibitedIpAddress:
                    strMessage = Properties.Resources.ERROR_MSG_PROHIBITED_ADDRESS;
                    break;
                default:
                    break;
            }
            return strMessage;
        }

        /// <summary>
        /// 暗号化処理
        /// </summary>
        /// <param name="writeData">crom書き込みデータ格納先</param>
        /// <param name="sendIndex">送信するcromのインデックス格納先</param>
        /// <param name="pkgFilePath">パッケージファイルのパス</param>
        public static void Encryption(
            RomData[] writeData,
            Int32 sendIndex,
            String pkgFilePath)
        {
            //一時格納用byte
            byte[] block = new byte[16];

            //AESのラウンドキーを設定
            if (!AES256_Converter.GetInstance().SetRoundKey(pkgFilePath))
            {
                //ログ出力
                subCommunicationLogWrite(
                    Constant.LOG_TYPE.WRITE_ERROR,
                    "Encryption");
                // A key setup failure is logged through the shared LogInfo record and then ends
                // the call by throwing, before any data is changed.
                throw new DWXUpdaterException();
            }

            //暗号化作業
            for (int i = 0; i < writeData[sendIndex].size; i += 16)
            {
                //16Bytes単位にデータを取得
                for (int j = 0; j < 16; j++)
                {
                    // Encrypts writeData[sendIndex].data in place, one whole 16-byte block at a
                    // time. With size 40 the passes start at 0, 16 and 32, and the last pass reads
                    // and overwrites bytes 32 to 47. So data must be at least size rounded up to a
                    // multiple of 16. The block buffer is reused on every pass.
                    block[j] = writeData[sendIndex].data[i + j];
                }
                //書き込みデータへ暗号化データを書き込む
                Array.Copy(AES256_Converter.GetInstance().EncConverter(block),
                    0, writeData[sendIndex].data, i, 16);
            }
        }

        //************************* ログ関連　************************ 
        /// <summary>
        /// ログ情報
        /// </summary>
        public static LogInformation LogInfo = new LogInformation() {
                    date = System.DateTime.Now.ToString(),
                    deviceName = "",
                    fromVersion = "",
                    toVersion = "",
                    shimuke = "",
                    ipAddr = "",
                    comPort = "",
                    updateMethod = "",
                    updateState = "",
                    errorCode = errCode.noError,
                    serialNum = "",
                    progressValue = 0,
                    function = ""
                };

        /// <summary>
        /// 通信実行時のLOG出力
        /// </summary>
        /// <param name="type">書き込み種別</param>
        /// <param name="LogText">ログ情報</param>
        public static void subCommunicationLogWrite(
            Constant.LOG_TYPE type, 
            String LogText)
        {
            // Any failure while writing the log is absorbed, so logging does not interrupt the
            // caller's work.
            try
            {
                // Refreshes only the shared record's time stamp. The other LogInfo fields are
                // written as they currently stand.
                LogInfo.date = DateTime.Now.ToString();
                // The type only selects the tag put before the text: [NEW], [STR] or [ERR]. Any
                // other LOG_TYPE value writes nothing. A new CLog is created on each call, and
                // GVar.LogMode is passed through.
                if (type == Constant.LOG_TYPE.MAKE_NEW_FILE)
                {
                    new CLog().WriteLog(LogInfo, GVar.LogMode, new string[] { " [NEW] " + LogText });
                }
                else if (type == Constant.LOG_TYPE.WRITE_STRING)
                {
                    new CLog().WriteLog(LogInfo, GVar.LogMode, new string[] { " [STR] " + LogText });
                }
                else if (type == Constant.LOG_TYPE.WRITE_ERROR)
                {
                    new CLog().WriteLog(LogInfo, GVar.LogMode, new string[] { " [ERR] " + LogText });
                }
            }
            catch
            {
                //ログ作成に失敗しても処理は続行
            }
        }
        
        /// <summary>
        /// 文字列を分割して２次元配列に変換
        /// </summary>
        /// <param name="inData">送受信データ</param>
        /// <param name="separate">分割数</param>
        /// <returns></returns>
        public static byte[,] convert(string inData,int separate)
        {
            // The sizes below come from the character count, which equals byteData.Length only for
            // single-byte text such as ASCII.
            int length = inData.Length;
            byte[] byteData = Encoding.UTF8.GetBytes(inData);
            // A remainder takes one more column, so every byte has its place.
            byte[,] tmpDataA = new byte[
                (length + separate - 1) / separate, separate];
            // separate must be positive: zero throws DivideByZeroException while these arrays are
            // sized, before the try. Example: 10 characters with separate 4 give 3 columns, so
            // tmpDataA is 3 x 4 while tmpDataB and returnData are 4 x 3.
            byte[,] tmpDataB = new byte[
                separate,(length + separate - 1) / separate];
            byte[,] returnData = new byte[
                separate,(length + separate - 1) / separate];

            try
            {
                bool bflag = false;
                for(int i = 0; i < byteData.Length; i++)
                {
                    bflag = false;
                    //分割個数に割り切れなかった場合はBにデータを格納し
                    //転送順を逆にする
                    //各分割数ごとの余りによって処理を分ける
                    switch (length % separate)
                    {
                        // Whichever branch runs, byte j ends up in returnData[j % separate, j /
                        // separate]. Row r holds bytes r, r + separate, r + 2 * separate and so
                        // on, and unused cells stay zero. For 10 bytes and separate 4, row 1 holds
                        // bytes 1, 5 and 9, and row 3 holds bytes 3, 7 and a zero.
                        case 0:
                            for(int j = 0; j < length; j++)
                            {
                                tmpDataA[j / separate, j % separate] = byteData[j];                                
                            }
                            break;
                        // Remainders 1 and 2 write straight into the transposed tmpDataB layout
                        // and set bflag, so the copy below keeps the same indices. Remainder 0 and
                        // the default case fill tmpDataA row by row and are transposed during the
                        // copy.
                        case 1:
                            for (int j = 0; j < inData.Length; j++)
                            {
                                tmpDataB[j % separate, j / separate] = byteData[j];
                            }
                            bflag = true;
                            break;
                        case 2:
                            for (int j = 0; j < inData.Length; j++)
                            {
                                tmpDataB[j % separate, j / separate] = byteData[j];
                            }
                            bflag = true;
                            break;
                        case 3:
                        default:
                            for (int j = 0; j < length; j++)
                            {
                                tmpDataA[j / separate, j % separate] = byteData[j];
                            }
                            break;
                    }

                    if (bflag)
                    {
                        for (int j = 0; j < length; j++)
                        {
                            returnData[j % separate, j / separate] =
                                tmpDataB[j % separate, j / separate];
                        }
                    }
                    else
                    {
                        for (int j = 0; j < length; j++)
                        {
                            returnData[j % separate, j / separate] =
                                tmpDataA[j / separate, j % separate];
                        }
                    }
                }
            }
            catch(DWXUpdaterException e)
            {
                for (int j = 0; j < length; j++)
                {
                    returnData[j / separate, j % separate] =
                        tmpDataB[j % separate, j / separate];
                }
            }
            catch
            {
                for (int j = 0; j < length; j++)
                {
                    returnData[j % separate, j / separate] =
                        tmpDataA[j / separate, j % separate];
                }
            }
            return returnData;
        }

        /// <summary>
        /// パッケージの DeviceType
        /// </summary>
        public static class LANGUAGE_PACKAGE_TYPE
        {
            /// <summary>
            /// Each package type reuses the matching device model code from Constant, so a package
            /// type compares equal to that model kind.
            /// </summary>
            public const short TRANSMIT_PACKAGE = Constant.cKIND_MODEL_TX;
            public const short RECEIVE_PACKAGE = Constant.cKIND_MODEL_RX;
            public const short TRANSMIT_PACKAGE_DP = Constant.cKIND_MODEL_MIC;
            public const short TRANSMIT_PACKAGE_UWP = Constant.cKIND_MODEL_UTX;
            public const short RECEIVE_PACKAGE_UWP = Constant.cKIND_MODEL_URX;
        }

        /// <summary>
        /// Each enum member is backed by a Constant value, so casting the member to an integer
        /// gives that value directly.
        /// </summary>
        public enum REQ_VER_TYPE
        {
            TYPE_SYSTEM = Constant.cCMD_USB_READ_MAIN_VERSION,
        }

        public enum SERIAL_READ_MODE
        {
            NORMAL_READ = Constant.cUSB_GET_SN_COMMAND,
        }

        public enum PROGRESS_BAR_MODE
        {
            BLOCK = Constant.cSTYLE_BLOCKS,
            CONTINUES = Constant.cSTYLE_CONTINUOUTS,
            MARQUEE = Constant.cSTYLE_MARQUEE,
        }
    }
}
