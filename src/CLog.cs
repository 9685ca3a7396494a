/*
 * Builds text log entries for an update run and hands them as arrays of lines to a CFile instance
 * for writing. A caller first fills a LogInformation with LogInit_Usb or LogInit_Ethernet, and
 * StartLog writes a header from those fields. During the run, LogMethodUpdate and LogStateUpdate
 * stamp the time, method, state, error code and progress into the same LogInformation, and can
 * write it at once. Whether and how much is written depends on the logType level: NONE writes
 * nothing, NORMAL writes the core line and errors, and DETAIL adds progress, the failing function
 * and date-code dumps. EndLog closes the run with a separator line.
 */
using System;


namespace Sony.PelraVia.DWX.Updater
{
    class CLog
    {
        // ログ種別 (tagSetting.ini の logType)
        public enum LOG_TYPE_DEFINE
        {
            NONE = 0,
            NORMAL = 1,
            DETAIL = 2,
        }

        // 接続方式
        enum connect_def
        {
            /// <summary>
            /// Maps each connection kind to the shared constants so StartLog can compare them with
            /// config.connectType and choose between the port and IP address header lines.
            /// </summary>
            USB = Constant.cTARGET_USB_CONNECT,
            ETHERNET = Constant.cTARGET_ETHERNET_CONNECT,
        }

        #region テキストログ

        /// <summary>
        /// Every write in this class goes through this one instance, so all headers, entries and
        /// separators land wherever its WriteLogFile sends them.
        /// </summary>
        CFile CFile = new CFile();

        /// <summary>
        /// テキストログのメッセージの規定値を定めるための定数
        /// </summary>
        private const string log_progress = "[Progress] ";
        private const string log_error = "[ErrorCode] ";
        private const string log_debug = "[Debug]";

        /// <summary>
        /// Used as a custom DateTime format in which the brackets are copied literally, so 14:05:09
        /// becomes "[14:05.09]".
        /// </summary>
        private const string log_date = "[HH:mm.ss]";
        private const string log_function = "[function]:";
        private const string log_mainCpu = "MainCPU";
        private const string log_chPlan = "ChPlan";
        private const string log_rmCpu = "RemoteCPU";
        private const string log_fpga = "FPGA";
        private const string log_shimuke = "Shimuke";
        private const string log_separate_1 = "================================================";
        private const string log_separate_2 = "-----";
        private const string log_satate_start = "start";
        private const string log_header_model = "model";
        private const string log_header_pkgVer = "PkgVersion";
        private const string log_header_setVer = "SetVersion";
        private const string log_header_port = "Port";
        private const string log_header_ipAddr = "IpAddress";
        private const string log_header_serial = "SerialNum";

        /// <summary>
        /// テキストログの状態を更新するメソッド
        /// </summary>
        /// <param name="pLogInfo">更新する状態を格納するインスタンス</param>
        /// <param name="state">状態のテキスト</param>
        /// <param name="isWrite">直ちにログを書き込むかどうか (true</param>
        /// <param name="errorCode">errCode型のエラーコード</param>
        /// <param name="progressValue">0~100のprogress情報</param>
        public void LogStateUpdate
        (
            ref LogInformation pLogInfo,
            string state,
            bool isWrite,
            errCode errorCode,
            params int[] progressValue
        )
        {
            // pLogInfo is passed by ref, so the caller's own variable receives these assignments
            // even if LogInformation is a value type.
            DateTime now = DateTime.Now;
            pLogInfo.date = now.ToString(log_date);
            pLogInfo.updateState = state;
            pLogInfo.errorCode = errorCode;

            // Progress is optional; with no value given, the previous progressValue is kept and
            // WriteLog reuses it.
            if (progressValue.Length != 0)
            {
                if ((progressValue[0] > 0) || (progressValue[0] < 100))
                {
                    pLogInfo.progressValue = progressValue[0];
                }
            }

            // The write level comes from GVar.LogMode rather than from a parameter, so a NONE mode
            // turns this into a pure state update.
            if (isWrite)
                WriteLog(
                        pLogInfo,
                        GVar.LogMode
                     );
        }

        /// <summary>
        /// テキストログが吐けなくなるまたはアプリケーションのシステムに関するエラー発生時、
        /// あるいはSCSのErrDebug受信時などに使用するメソッド
        /// </summary>
        /// <param name="pLogInfo">更新する状態を格納するインスタンス</param>
        /// <param name="function">エラーが発生したメソッド</param>
        public void LogErrorFunctionUpdate
        (
            ref LogInformation pLogInfo,
            string function
        )
        {
            // Only records the function; nothing is written here. WriteLog prints it in DETAIL
            // mode, and only while errorCode is not noError.
            pLogInfo.function = function;
        }

        /// <summary>
        /// 各メソッドの開始時に使用して、メソッドの名前を記録する
        /// </summary>
        /// <param name="pLogInfo">更新する状態を格納するインスタンス</param>
        /// <param name="method">現在実行しているメソッドの名前</param>
        /// <param name="isWrite">直ちにログを書き込むかどうか (true</param>
        public void LogMethodUpdate
        (
        ref LogInformation pLogInfo,
        string method,
        bool isWrite
        )
        {
            DateTime now = DateTime.Now;
            pLogInfo.date = now.ToString(log_date);
            pLogInfo.updateMethod = method;
            // Resets the state to "start" so that the entry for a new method does not carry over
            // the previous method's state text.
            pLogInfo.updateState = log_satate_start;
            if (isWrite)
                WriteLog(
                    pLogInfo,
                    GVar.LogMode
                 );
        }

        /// <summary>
        /// LogInformation型の各変数の初期化メソッド
        /// </summary>
        /// <param name="pLogInfo">初期化するLogInformation型のインスタンス</param>
        /// <param name="config">config情報</param>
        /// <param name="target">deviceInfo情報</param>
        public void LogInit_Usb
        (
            ref LogInformation pLogInfo,
            DWXConfigurations config,
            DeviceInfo target
        )
        {
            DateTime now = DateTime.Now;
            // Uses the default full date and time format, not log_date, because StartLog writes
            // this value as the first header line of a run.
            pLogInfo.date = now.ToString();
            pLogInfo.deviceName = config.deviceName;
            pLogInfo.fromVersion = target.version;
            pLogInfo.toVersion = config.version;
            pLogInfo.comPort = target.comPort;
            // Clears the per-method fields, error and progress so that entries from an earlier
            // device or run do not leak into this one.
            pLogInfo.updateMethod = "";
            pLogInfo.updateState = "";
            pLogInfo.errorCode = errCode.noError;
            pLogInfo.progressValue = 0;
            pLogInfo.function = "";
            pLogInfo.serialNum = target.serialNum;
        }

        /// <summary>
        /// LogInformation型の各変数の初期化メソッド
        /// </summary>
        /// <param name="pLogInfo">初期化するLogInformation型のインスタンス</param>
        /// <param name="config">config情報</param>
        /// <param name="target">deviceInfo情報</param>
        public void LogInit_Ethernet
        (
            ref LogInformation pLogInfo,
            DWXConfigurations config,
            DeviceInfo target
        )
        {
            DateTime now = DateTime.Now;
            pLogInfo.date = now.ToString();
            pLogInfo.deviceName = config.deviceName;
            pLogInfo.fromVersion = target.version;
            pLogInfo.toVersion = config.version;
            // Only the Ethernet variant fills ipAddr, and only the USB variant fills comPort;
            // StartLog reads whichever one matches config.connectType.
            pLogInfo.ipAddr = target.ipAddress.ToString();
            pLogInfo.updateMethod = "";
            pLogInfo.updateState = "";
            pLogInfo.errorCode = errCode.noError;
            pLogInfo.progressValue = 0;
            pLogInfo.function = "";
            pLogInfo.serialNum = target.serialNum;
        }

        /// <summary>
        /// アップデート開始時のログに書き込むことで繰り返し動作ごとに明確に区別するために使用するメソッド
        /// </summary>
        public void StartLog(LogInformation logInfo, DWXConfigurations config, short logType)
        {
            // Only NORMAL and DETAIL produce a header; NONE and any other value return silently.
            if ((logType != (short)LOG_TYPE_DEFINE.NORMAL) && (logType != (short)LOG_TYPE_DEFINE.DETAIL))
                return;
            else
            {
                string[] log = {
                    logInfo.date,
                    string.Join(" : ", log_header_model, logInfo.deviceName),
                    string.Join(" : ", log_header_pkgVer, logInfo.toVersion),
                    string.Join(" : ", log_header_setVer, logInfo.fromVersion),
                    (config.connectType == (short)connect_def.USB) ? string.Join(" : ", log_header_port, logInfo.comPort)
                        : (config.connectType == (short)connect_def.ETHERNET) ? string.Join(" : ", log_header_ipAddr, logInfo.ipAddr) : null,
                    string.Join(" : ", log_header_serial, logInfo.serialNum),
                };

                CFile.WriteLogFile(log);
            }
        }

        /// <summary>
        /// アップデート終了時のログに書き込むことで繰り返し動作ごとに明確に区別するために使用するメソッド
        /// </summary>
        public void EndLog(short logType)
        {
            if ((logType != (short)LOG_TYPE_DEFINE.NORMAL) && (logType != (short)LOG_TYPE_DEFINE.DETAIL))
                return;
            else
            {
                // The separator marks the end of one update run, so consecutive runs in the same
                // file can be told apart.
                string[] log = { log_separate_1 };
                CFile.WriteLogFile(log);
            }
        }

        /// <summary>
        /// logTypeに記載のモードに従ってログを書き込むメソッド
        /// </summary>
        /// <param name="logInfo">LogInformation型のログ情報</param>
        /// <param name="logType">tagSetting.ini内のlogTypeから格納したログ情報</param>
        /// <param name="msg">省略可能。リストに格納された順にログに書き込む</param>
        /// <returns>ファイル書き込み成功時にtrue、失敗時はfalse</returns>
        public bool WriteLog(
            LogInformation logInfo,
            short logType,
            params string[] msg
        )
        {
            bool result = false;

            // Starts with one slot for the main line and grows it with Array.Resize as optional
            // lines are added, which keeps the output order fixed: main, progress, error,
            // function, then msg.
            string[] log = new string[1];

            try
            {
                switch (logType)
                {
                    // Example: progressValue 42, a nonzero errorCode, function "Init" and one msg
                    // give five lines: "[HH:mm.ss] : method : state", "[Progress]  : 42",
                    // "[ErrorCode] 0x..", "[function]:Init" and the msg text.
                    case (short)LOG_TYPE_DEFINE.DETAIL:
                        
                        log[0] = string.Join(" : ", logInfo.date, logInfo.updateMethod, logInfo.updateState);
                        // Progress lines are written only strictly between 0 and 100, so the
                        // initial 0 and a finished 100 produce no extra line.
                        if (logInfo.progressValue > 0 && logInfo.progressValue < 100)
                        {
                            Array.Resize(ref log, log.Length + 1);
                            log[log.Length - 1] = string.Join(" : ", log_progress, logInfo.progressValue.ToString());
                        }

                        if (logInfo.errorCode != errCode.noError)
                        {
                            Array.Resize(ref log, log.Length + 1);
                            // Formats the enum as hex and keeps the two characters at offset 6,
                            // the low byte of an eight-digit value. If the hex text is shorter,
                            // Substring throws, the catch below swallows it and false is returned.
                            log[log.Length - 1] = "[ErrorCode] 0x" + logInfo.errorCode.ToString("X").Substring(6, 2);
                            if (logInfo.function != "")
                            {
                                Array.Resize(ref log, log.Length + 1);
                                log[log.Length - 1] = log_function + logInfo.function;
                            }
                        }

                        if (msg.Length != 0)
                        {
                            // i marks where the fixed lines end, so the caller's messages are
                            // appended in their given order after them.
                            Int32 i = log.Length;
                            Array.Resize(ref log, log.Length + msg.Length);
                            for (int j = 0; j < msg.Length; j++)
                            {
                                log[i + j] = msg[j];
                            }
                        }

                        result = CFile.WriteLogFile(log);
                        break;

                    case (short)LOG_TYPE_DEFINE.NORMAL:
                        
                        // NORMAL writes the same main line as DETAIL but never writes progress or
                        // the function name.
                        log[0] = string.Join(" : ", logInfo.date, logInfo.updateMethod, logInfo.updateState);

                        if (logInfo.errorCode != errCode.noError)
                        {
                            Array.Resize(ref log, log.Length + 1);
                            log[log.Length - 1] = "[ErrorCode] 0x" + logInfo.errorCode.ToString("X").Substring(6, 2);
                        }

                        if (msg.Length != 0)
                        {
                            Int32 i = log.Length;
                            Array.Resize(ref log, log.Length + msg.Length);
                            for (int j = 0; j < msg.Length; j++)
                            {
                                log[i + j] = msg[j];
                            }
                        }

                        result = CFile.WriteLogFile(log);
                        break;

                    case (short)LOG_TYPE_DEFINE.NONE:
                    // NONE and any unknown level count as success without writing, so callers only
                    // get false from an actual exception or from a failed WriteLogFile.
                    default:
                        result = true;
                        break;
                }
            }
            catch { }

            return result;
        }

        public bool WriteLog_DateCode(DateCode dateCode, LogInformation logInfo, short logType)
        {
            bool result = false;

            // Exactly seven lines: the "[Debug]" marker, four date codes, the shimuke value from
            // logInfo and a short separator.
            string[] log = new string[7];

            try
            {
                // Date codes are dumped only in DETAIL mode; other levels report success without
                // writing anything.
                if (logType == (short)LOG_TYPE_DEFINE.DETAIL)
                {
                    log[0] = log_debug;
                    log[1] = string.Join(" : ", log_mainCpu, dateCode.mainCpu);
                    log[2] = string.Join(" : ", log_chPlan, dateCode.chPlan);
                    log[3] = string.Join(" : ", log_rmCpu, dateCode.rmCpu);
                    log[4] = string.Join(" : ", log_fpga, dateCode.fpga);
                    log[5] = string.Join(" : ", log_shimuke, logInfo.shimuke);
                    log[6] = log_separate_2;

                    result = CFile.WriteLogFile(log);
                }
                else
                {
                    result = true;
                }
            }
            catch { }

            return result;
        }

        #endregion テキストログ

        #region 変数

        public CLog() { }

        #endregion 変数
    }
}
