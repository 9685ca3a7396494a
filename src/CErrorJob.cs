/*
 * Manages the backup file that records per-device update results, and shows the error dialogs. At
 * startup, ReadBackup looks for a backup. Over USB it lists the devices whose state is "Failed"
 * and deletes the file when the user presses OK or when nothing failed. Over Ethernet it offers to
 * reuse the saved device list. After an update, UpdateBackup merges the latest device states into
 * the backup list and deletes the file once no device remains "Failed". Matching is by serial
 * number or, for "*****" serials, by IP address.
 */
using System;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Text;

namespace Sony.PelraVia.DWX.Updater
{
	class CErrorJob
	{
        ///<summary>ファイル処理クラス</summary>
        private CFile CFile = new CFile();


        #region "メソッド :: バックアップファイル処理"
        /// <summary>
        /// 一部処理(バックアップファイルの読み込み確認処理)
        /// バックアップファイルが存在すれば、内容を一時デバイスが保存
        /// 状況：起動時、バックアップファイルが存在していた時の処理を行います。
        /// バックアップファイルが存在していれば、表示確認後、バックアップファイルから読み込みを行います。
        /// </summary>
        /// <param name="pTarget">ターゲットデバイス(戻り値)</param>
        /// <param name="config">DWXConfigパラメータ</param>
        /// <returns>処理結果(true：処理成功　false：処理失敗)が戻り値</returns>
        public bool ReadBackup(ref DeviceInfo[] pTarget, DWXConfigurations config)
        {
            bool retStatus = false;      // 関数の戻り値
            DialogResult result;
            StringBuilder backupMaterial = new StringBuilder();   // バックアップデバイス内部情報格納

            // pTarget is reset to one initialized entry, so with no backup file the caller gets
            // that single entry and false.
            Array.Resize(ref pTarget, 1);
            pTarget[0].Initialize();

            // バックアップファイルが存在していたら
            if (this.CFile.SearchBackupFile(config))
            {
                // The USB path never sets retStatus, so it returns false even after a successful
                // read; pTarget keeps whatever ReadBackupFile loaded.
                if (config.connectType == Constant.cTARGET_USB_CONNECT)
                {
                    // visible[0] holds the fixed heading, and one line is appended for each failed
                    // device, so a length above 1 means at least one failure. With no failures the
                    // backup is deleted without showing anything.
                    string[] visible = new string[1];   // 表示欄(1行目は固定文章)
                    int visibleCnt = 0;                 // 表示欄の数

                    // バックアップファイルから読み込み
                    if (this.CFile.ReadBackupFile(config, ref pTarget))
                    {
                        visible[0] = Properties.Resources.MSG_FORM_USE_BACKUP_USB;
                        // アップデート失敗してるやつをピックアップ
                        foreach (DeviceInfo device in pTarget)
                        {
                            if (device.state == "Failed")
                            {
                                Array.Resize(ref visible, visible.Length + 1);
                                visible[visible.Length - 1] = "   - S/N : " + device.serialNum;
                            }
                        }

                        if (visible.Length != 0)
                        {
                            // When there are more lines than cMESSAGE_LINE_MAX, only that many are
                            // shown, heading included, and " +" is appended to the entry at index
                            // 5.
                            if (visible.Length > Constant.cMESSAGE_LINE_MAX)
                            {
                                visibleCnt = Constant.cMESSAGE_LINE_MAX;
                                visible[5] += " +";
                            }
                            else
                            {
                                visibleCnt = visible.Length;
                            }

                            for (int i = 0; i < visibleCnt; i++)
                            {
                                backupMaterial.AppendLine(visible[i]);
                            }
                        }

                        // 更新できていないやつがあった場合
                        if (visible.Length > 1)
                        {
                            using (messageForm message = new messageForm(Constant.cMESSAGE_STYLE_OK))
                            {
                                message.FormTitle = Properties.Resources.MSG_FORM_TITLE_ALERT;
                                message.ErrCode = errCode.noError;
                                // AppendSize is the number of lines shown, heading included.
                                message.AppendSize = visibleCnt;
                                message.FormMessage = backupMaterial.ToString();
                                result = message.ShowDialog();
                            }
                            // はい(にする)を押したら
                            if (result == DialogResult.OK)
                            {
                                this.CFile.DeleteBackupFile(config);
                            }
                        }
                        else // 更新完了のデバイスのみだったら
                        {
                            // バックアップを削除
                            this.CFile.DeleteBackupFile(config);
                        }
                    }
                }
                else
                {
                    // The Ethernet list is read into a separate array and copied to pTarget only
                    // if the user accepts, so declining leaves pTarget as the one-entry reset
                    // array.
                    DeviceInfo[] backupDevices = null;   // メソッド内部で使う一時配列

                    // バックアップファイルから読み込み
                    if (!this.CFile.ReadBackupFile(config, ref backupDevices))
                    {
                        // A failed read throws to the caller; the catch below covers only the
                        // prompt.
                        throw new DWXUpdaterException();
                    }

                    // Any exception here deletes the backup file, including the one raised when
                    // the loaded list is empty or null.
                    try
                    {
                        // IPアドレスが存在していたら
                        if (backupDevices[0].ipAddress != null)
                        {
                            // The prompt appears only when the first saved entry has an IP
                            // address; otherwise the file is kept and false is returned.
                            using (messageForm message = new messageForm(Constant.cMESSAGE_STYLE_YES_NO))
                            {
                                message.FormTitle = Properties.Resources.MSG_FORM_TITLE_ALERT;
                                message.FormMessage = Properties.Resources.MSG_FORM_USE_BACKUP_ETHER;
                                result = message.ShowDialog();
                            }
                            // はい(にする)を押したら
                            if (result == DialogResult.OK)
                            {
                                // Accepting hands the saved device list to the caller, and this is
                                // the only path that returns true.
                                pTarget = backupDevices;
                                retStatus = true;
                            }

                            // いいえ(にしない)を押したら
                            else
                            {
                                // バックアップを削除
                                this.CFile.DeleteBackupFile(config);
                                // Declining deletes the backup first and then shows a notice.
                                using (messageForm message = new messageForm(Constant.cMESSAGE_STYLE_OK))
                                {
                                    message.FormTitle = Properties.Resources.MSG_FORM_TITLE_ALERT;
                                    message.FormMessage = Properties.Resources.MSG_FORM_HISTORY;
                                    result = message.ShowDialog();
                                }
                            }
                        }
                    }
                    catch
                    {
                        // バックアップを削除
                        this.CFile.DeleteBackupFile(config);
                    }
                }
            }

            return retStatus;
        }
        #endregion "メソッド :: バックアップファイルの読み込み確認処理"

        #region "メソッド :: バックアップファイルの書込み処理"
        /// <summary>
        /// 一部処理(バックアップファイルの書き込みを行う処理)
        /// 状況：一時的に保存しているデバイス一覧情報からバックアップファイルに書込みを行います。
        /// </summary>
        /// <param name="devices">変更したいデバイスリスト</param>
        /// <param name="config">DWXConfigパラメータ</param>
        /// <returns>処理結果(true：処理成功　false：処理失敗)が戻り値</returns>
        public bool MakeBackup(DeviceInfo[] devices, DWXConfigurations config)
        {
            return this.CFile.WriteBackupFile(devices, config);
        }

        /// <summary>
        /// 一部処理(バックアップファイルの再読込み)
        /// </summary>
        /// <param name="pTarget">ターゲットデバイス(戻り値)</param>
        /// <param name="config">DWXConfigパラメータ</param>
        /// <returns>バックアップファイルを読み込んだ場合はtrue</returns>
        public bool ReloadBackup(ref DeviceInfo[] pTarget, DWXConfigurations config)
        {
            bool loaded = false;
            // Returns false with pTarget untouched when no backup exists. A read failure throws
            // DWXUpdaterException instead of returning false.
            if (this.CFile.SearchBackupFile(config))
            {
                if (!this.CFile.ReadBackupFile(config, ref pTarget))
                {
                    throw new DWXUpdaterException();
                }
                loaded = true;
            }
            return loaded;
        }
        #endregion "メソッド :: バックアップファイルの書込み処理"

        #region "メソッド :: バックアップファイルの上書き処理"
        /// <summary>
        /// 一部処理(バックアップファイルの上書き確認処理)
        /// バックアップファイルが有る状態でUpdate処理が起こった場合の処理。
        /// Updateボタンが押され、とある１台がアップデートを完了した時には、すでにあるバックアップファイルの内容を更新終了したものに書き換える。
        /// 更新完了の機器だけしかアプデしていなかった場合はバックアップを消す
        /// </summary>
        /// <param name="pBackupDevices">バックアップデバイス(戻り値)</param>
        /// <param name="targetDevices">対象デバイス</param>
        /// <param name="config">DWXConfigパラメータ</param>
        public void UpdateBackup(ref DeviceInfo[] pBackupDevices, DeviceInfo[] targetDevices, DWXConfigurations config)
        {
            bool fileExists = false;   // バックアップファイルが存在してるかのフラグ
            bool noProblem = true;     // バックアップファイルに更新が完了していないやつが含まれているかのフラグ
            bool hit;

            // バックアップファイル内に何もなければ、なにもしないでいいのでループ脱出しちゃう
            for (int i = 0; i < pBackupDevices.Length; i++)
            {
                if (pBackupDevices[i].state != null)
                {
                    fileExists = true;
                    break;
                }
            }

            // バックアップファイルが存在していた場合
            if (fileExists)
            {
                // 全部マッチングして微妙なやつは入れる
                foreach (DeviceInfo target in targetDevices)
                {
                    // For each backup entry, a serial-number match is tried first. An entry whose
                    // serial is "*****" matches by IP address instead, compared with object.Equals
                    // so that two null addresses count as equal.
                    hit = false;
                    for (int i = 0; i < pBackupDevices.Length; i++)
                    {
                        // シリアル番号がマッチングした場合
                        if (pBackupDevices[i].serialNum == target.serialNum)
                        {
                            // バックアップデバイスの状態を変更
                            if (target.state == "Done")
                            {
                                pBackupDevices[i].state = target.state;
                            }
                            else if (target.state == "Failed")
                            {
                                pBackupDevices[i].state = target.state;
                            }
                            hit = true;
                            break;
                        }
                        // IPアドレスがマッチングした場合(Ether対応、シリアル番号　*****　で比較するのを忘れない)
                        else if (pBackupDevices[i].serialNum == "*****" && object.Equals(pBackupDevices[i].ipAddress, target.ipAddress))
                        {
                            // バックアップデバイスの状態を変更
                            if (target.state == "Done")
                            {
                                pBackupDevices[i].state = target.state;
                            }
                            else if (target.state == "Failed")
                            {
                                pBackupDevices[i].state = target.state;
                            }
                            hit = true;
                            break;
                        }
                    }
                    // A target with no match is appended to the backup list, which is why
                    // pBackupDevices is passed by reference.
                    if (!hit)
                    {
                        Array.Resize(ref pBackupDevices, pBackupDevices.Length + 1);
                        pBackupDevices[pBackupDevices.Length - 1] = target;
                    }
                }

                // 更新出来てないやつがいたかのフラグ
                for (int i = 0; i < pBackupDevices.Length; i++)
                {
                    if (pBackupDevices[i].state == "Failed")
                    {
                        noProblem = false;
                    }
                }

                // 更新できていないやつが存在しなかったら
                if (noProblem)
                {
                    // バックアップファイルを消す
                    this.CFile.DeleteBackupFile(config);
                }
                else
                {
                    this.CFile.UpdateBackupFile(pBackupDevices, config);
                }
            }
        }
        #endregion "メソッド :: バックアップファイルの上書き処理"

        #region "メソッド :: エラー確認関連処理"
        /// <summary>
        /// Error確認時の処理(OK/Cancel)メッセージフォーム
        /// 状況：すべての処理においてエラーになり、アプリが継続出来ない場合の処理。
        /// </summary>
        /// <param name="errorCode">エラーコード</param>
        /// <returns>押されたボタン</returns>
        public DialogResult ErrorDialog(errCode errorCode)
        {
            DialogResult retStatus;

            using (messageForm message = new messageForm(Constant.cMESSAGE_STYLE_ERROR))
            {
                message.FormTitle = Properties.Resources.MSG_FORM_TITLE_ERROR;
                message.ErrCode = errorCode;
                // The text shown is whatever GVar.ErrMsg holds at call time, and UpdateButtonJob
                // clears it before each update.
                message.FormMessage = GVar.ErrMsg;
                retStatus = message.ShowDialog();
            }
            return retStatus;
        }

        /// <summary>
        /// Error確認時の処理(OKボタンのみ)メッセージフォーム
        /// 状況：すべての処理においてエラーになり、アプリが継続出来ない場合の処理。
        /// </summary>
        /// <param name="errorCode">エラーコード</param>
        /// <returns>押されたボタン</returns>
        public DialogResult ErrorDialog_OK(errCode errorCode)
        {
            DialogResult retStatus;

            // Same as ErrorDialog except that the dialog uses the OK-only style.
            using (messageForm message = new messageForm(Constant.cMESSAGE_STYLE_OK))
            {
                message.FormTitle = Properties.Resources.MSG_FORM_TITLE_ERROR;
                message.ErrCode = errorCode;
                message.FormMessage = GVar.ErrMsg;
                retStatus = message.ShowDialog();
            }
            return retStatus;
        }
        #endregion "メソッド :: エラー確認関連処理"
    }
}
