/*
 * Runs a firmware update over Ethernet on a unit whose boot version reports RX.
 * UpdateEthernetRxModel checks the serial number, reads the installed date codes and enters the
 * boot program. It then writes and verifies the main CPU, channel plan, FPGA and RM CPU images
 * from a package file, and finally asks the unit to reboot. Each image goes through erase, page
 * write, page read-back and byte verify helpers, which return false instead of throwing so the
 * caller can set an error code. Every helper shares the totalStep and LogInfo fields and the
 * global GVar.sProgressStep, so one progress bar and one log record follow the whole run.
 */
using System;
using System.Reflection;
using System.Windows.Forms;

namespace Sony.PelraVia.DWX.Updater
{
    /// <summary>
    /// One instance holds the connection, command, timer, file and log objects for an update
    /// session, and its helpers all write to the same totalStep and LogInfo fields, so two updates
    /// should not run on one instance at the same time.
    /// </summary>
    internal class CEthernetUpdate
    {
        /// <summary>
        /// The enums give Constant values local names so they can be cast to int where a buffer
        /// length, command index or CPU selector is needed.
        /// </summary>
        enum BUFFER_SIZE
        {
            SIZE_32BYTE = Constant.cEEPROM_PAGE_SIZE,
            SIZE_256BYTE = Constant.cRM_CPU_PAGE_SIZE,
            SIZE_1024BYTE = Constant.cMAIN_CPU_PAGE_SIZE_ETHER,
        }

        enum CPU_NO
        {
            No1 = Constant.cTARGET_ETHERNET_CONNECT,
        }

        enum CPU_TYPE
        {
            TYPE_RM = Constant.cTYPE_RM_CPU,
        }

        enum CTL_CODE
        {
            RX_BOOT_VER_SIZE = Constant.cMAX_VER_STRING_LENGTH,
        }

        enum DATA_INDEX
        {
            CTL_RX_MAIN_DATE = Constant.cPACKET_MAIN_CPU_VERSION,
            CTL_RX_RM_DATE = Constant.cPACKET_REMOTE_CPU_VERSION,
            CTL_RX_FPGA_DATE = Constant.cPACKET_FPGA_VERSION,
        }

        /// <summary>
        /// Ether owns the TCP connection that is opened and closed several times during a run: for
        /// the serial check, for the date read, for the update itself and again after boot entry.
        /// </summary>
        CEthernet Ether;
        CEthernetCommand ECmd;
        CProgressBar ProgressBar;
        CTimer Tim;
        CFile CFile = new CFile();
        CLog Log = new CLog();
        CErrorJob ErrorJob = new CErrorJob();
        /// <summary>
        /// Denominator for every IncProgressStep call; it is set at the start of
        /// UpdateEthernetRxModel and grown for each image found in the package.
        /// </summary>
        UInt16 totalStep;
        /// <summary>
        /// Passed by ref to the Log helpers, which record each stage into it; the state strings
        /// written here end up in the log file.
        /// </summary>
        LogInformation LogInfo;
        /// <summary>
        /// Each helper object is built on the same form; CFile, Log and ErrorJob are created by
        /// their field initialisers and do not use it.
        /// </summary>
        public CEthernetUpdate(mainForm Form)
        {
            ECmd = new CEthernetCommand(Form);
            ProgressBar = new CProgressBar(Form);
            Tim = new CTimer(Form);
            Ether = new CEthernet(Form);
        }

        /// <summary>
        /// Returns true only when every step through deleting the history line succeeds; otherwise
        /// it returns false and pErrCode holds the reason, starting from noError.
        /// DWXUpdaterException is the internal signal that a step has already set pErrCode. Any
        /// other exception, such as an empty chPlanFile or a malformed shimuke code, is caught
        /// separately and its message stored in GVar.ErrMsg.
        /// </summary>
        public bool UpdateEthernetRxModel(DeviceInfo device, string pkgFilePath, DWXConfigurations config, UpdateFile[] updateFile, UpdateFile[] chPlanFile, ref errCode pErrCode)
        {
            bool result = false;
            pErrCode = errCode.noError;
            Int16 updIndex;
            // shimuke stays 0 until checkDestination reads it from the EEPROM, so a failure before
            // that point logs it as 0x00.
            Byte shimuke = 0;
            DateCode datecode = new DateCode();
            string datecodes = "";
            // cFILE_INDEX_INITIAL_VAL marks an image as not found. The checks after the scan
            // compare each index against it to find missing images, and later to detect whether a
            // second FPGA file exists.
            Int16 mainCpu = Constant.cFILE_INDEX_INITIAL_VAL;
            Int16 rmCpu = Constant.cFILE_INDEX_INITIAL_VAL;
            Int16 fpga = Constant.cFILE_INDEX_INITIAL_VAL;
            Int16 fpga2 = Constant.cFILE_INDEX_INITIAL_VAL;
            Int16 chPlan = Constant.cFILE_INDEX_INITIAL_VAL;

            try
            {
                // The step counter is global and is reset here, so a second update in the same
                // process starts the bar from zero.
                GVar.sProgressStep = 0;
                // totalStep starts at the fixed init amount, and the scan below adds each image's
                // share. The serial check that follows fails the run with er_IllegalDevice. The
                // date-code read's result is ignored, so a failed read only leaves the matching
                // DateCode fields unset.
                totalStep = Constant.cUPDATE_STEP_ETHER_RX_INIT;

                //---最終デバイスの確認処理 　シリアル番号一致チェック
                if (UpdateEtherFinalDeviceCheck(device, config, ref pErrCode) == false)
                    throw new DWXUpdaterException();
                //---最終デバイスの確認処理            

                //get date code 
                getDateCode(config, ref datecode, device.ipAddress, ref pErrCode);

                //update target select
                Log.LogInit_Ethernet(ref LogInfo, config, device);
                // Each package entry is matched by its target name, and FPGA and FPGA1 both fill
                // the first FPGA slot. A later entry with the same target overwrites the earlier
                // index and adds its steps again: two CPU entries at positions 0 and 3 leave
                // mainCpu = 3, with the main step count added twice. Unrecognised targets only
                // advance updIndex.
                updIndex = 0;
                foreach (UpdateFile file in updateFile)
                {
                    if (file.target == "CPU")
                    {
                        mainCpu = updIndex;
                        totalStep += Constant.cUPDATE_STEP_ETHER_RX_MAIN;
                    }
                    else if (file.target == "RM")
                    {
                        rmCpu = updIndex;
                        totalStep += Constant.cUPDATE_STEP_ETHER_RX_RM;
                    }
                    else if (file.target == "FPGA" || file.target == "FPGA1")
                    {
                        fpga = updIndex;
                        totalStep += Constant.cUPDATE_STEP_ETHER_RX_FPGA1;
                    }
                    else if (file.target == "FPGA2")
                    {
                        fpga2 = updIndex;
                        totalStep += Constant.cUPDATE_STEP_ETHER_RX_FPGA2;
                    }
                    updIndex++;
                }

                // Every image but a second FPGA is written below, so a package without one is
                // refused before anything is written.
                if (mainCpu == Constant.cFILE_INDEX_INITIAL_VAL || rmCpu == Constant.cFILE_INDEX_INITIAL_VAL || fpga == Constant.cFILE_INDEX_INITIAL_VAL)
                {
                    pErrCode = errCode.er_InvalidPackageFile;
                    throw new DWXUpdaterException();
                }

                //connect initialize
                if (Ether.ConnectTarget(config.port, device.ipAddress, ref pErrCode) == false)
                {
                    // The error code from ConnectTarget is replaced with er_IllegalIpAddress.
                    // StartLog has not run yet on this path, so it is called here to give the
                    // error line a log to land in.
                    pErrCode = errCode.er_IllegalIpAddress;
                    LogInfo.shimuke = "0x" + shimuke.ToString("X2");
                    Log.StartLog(LogInfo, config, GVar.LogMode);
                    Log.LogErrorFunctionUpdate(ref LogInfo, "ConnectTarget");
                    throw new DWXUpdaterException();
                }

                //RX mode check
                if (checkTarget() == false)
                {
                    // checkTarget returns false both when the boot-version command fails and when
                    // the returned text lacks RX at its expected position.
                    pErrCode = errCode.er_TerminatedDuringUpdating;
                    throw new DWXUpdaterException();
                }

                //history file save
                if (CFile.WriteHistoryFile(device, config) == false)
                {
                    // The history file is written before any flash is touched. Its line is removed
                    // only after a successful reboot, so a run that stops midway leaves the entry
                    // in place.
                    pErrCode = errCode.er_TerminatedDuringUpdating;
                    throw new DWXUpdaterException();
                }

                // Opens the log for the normal path; the connection-failure branch above calls
                // StartLog itself because it exits before reaching this line.
                Log.StartLog(LogInfo, config, GVar.LogMode);

                //boot entry
                if (BootEntryJob(config.port, device.ipAddress, ref pErrCode) == false)
                    throw new DWXUpdaterException();

                // check chplan and shimuke
                if (checkDestination(chPlanFile[0], ref shimuke, ref datecodes, ref pErrCode) == false)
                    throw new DWXUpdaterException();

                // checkDestination appended raw EEPROM bytes as characters. Stripping the NUL
                // padding and the surrounding blanks lets this text compare equal to a package
                // dateVersion string.
                datecode.chPlan = datecodes.Replace("\0", "").Trim();
                updIndex = 0;
                // The channel-plan entry whose region code equals the unit's region byte is used.
                // If none matches, chPlan stays 255 and the update fails below.
                foreach (UpdateFile file in chPlanFile)
                {
                    // shimukeCode is parsed as hex after any 0x prefix is removed, so "0x1A"
                    // becomes 26. A malformed code throws FormatException, which ends the update
                    // through the general catch without setting a specific error code.
                    if ((shimuke == Convert.ToByte(file.shimukeCode.Replace("0x", "").Trim(), 16)) == true)
                    {
                        chPlan = updIndex;
                        break;
                    }
                    updIndex++;
                }
                // No channel-plan entry matched the unit's shimuke, so nothing is written and the
                // run ends with er_TerminatedDuringUpdating.
                if (chPlan == Constant.cFILE_INDEX_INITIAL_VAL)
                {
                    pErrCode = errCode.er_TerminatedDuringUpdating;
                    throw new DWXUpdaterException();
                }

                //---MetaFile保存
                LogInfo.shimuke = "0x" + shimuke.ToString("X2");
                // The installed date codes are logged once the channel-plan date and shimuke are
                // known, before any image is written.
                Log.WriteLog_DateCode(datecode, LogInfo, GVar.LogMode);

                // update mainCPU
                Log.LogMethodUpdate(ref LogInfo, Properties.Resources.UPDATE_MSG_TYPE_MAIN_CPU, false);

                // An image is written when force equals cFILE_FORCE_IS_TRUE, or when force equals
                // cFILE_FORCE_IS_FALSE and the installed date differs from the package date. Any
                // other force value skips the image. The FPGA and RM CPU blocks below use the same
                // rule.
                if (config.force == Constant.cFILE_FORCE_IS_TRUE ||  (config.force == Constant.cFILE_FORCE_IS_FALSE && datecode.mainCpu != updateFile[mainCpu].dateVersion))
                {
                    if (updateMainCpu(pkgFilePath, updateFile[mainCpu], config, ref pErrCode) == false)
                    {
                        throw new DWXUpdaterException();
                    }
                }
                else
                {
                    //---Write [skip] to MetaFile
                    Log.LogStateUpdate(ref LogInfo, "skip", true, pErrCode);
                    // A skipped image still advances the bar by the allotment the scan added for
                    // it, so later stages sit at the same fraction of the bar as when nothing is
                    // skipped.
                    ProgressBar.IncProgressStep(ref GVar.sProgressStep, totalStep, Constant.cUPDATE_STEP_ETHER_RX_MAIN);
                }

                // update channel plan
                Log.LogMethodUpdate(ref LogInfo, Properties.Resources.UPDATE_MSG_TYPE_CH_PLAN, false);

                // The channel plan is also processed when the main CPU date was never read and is
                // still null, whatever force says. updateChannelPlan then writes only if the
                // EEPROM bytes differ from the package.
                if (config.force == Constant.cFILE_FORCE_IS_TRUE || datecode.mainCpu == null || (config.force == Constant.cFILE_FORCE_IS_FALSE && datecode.chPlan != chPlanFile[chPlan].dateVersion))
                {
                    if (updateChannelPlan(pkgFilePath, chPlanFile[chPlan], config, ref pErrCode) == false)
                    {
                        throw new DWXUpdaterException();
                    }
                }
                else
                {
                    //---Write [skip] to MetaFile
                    Log.LogStateUpdate(ref LogInfo, "skip", true, pErrCode);
                    ProgressBar.IncProgressStep(ref GVar.sProgressStep, totalStep, Constant.cUPDATE_STEP_ETHER_RX_CHP);
                }


                // update fpga
                Log.LogMethodUpdate(ref LogInfo, Properties.Resources.UPDATE_MSG_TYPE_FPGA, false);

                // Only the first FPGA image's date is compared. A second FPGA image is written or
                // skipped together with the first.
                if (config.force == Constant.cFILE_FORCE_IS_TRUE || (config.force == Constant.cFILE_FORCE_IS_FALSE && datecode.fpga != updateFile[fpga].dateVersion))
                {
                    // With a single FPGA file no flash selection is sent. With two, flash 1
                    // and then flash 2 are selected and written in that order.
                    if (fpga2 == Constant.cFILE_INDEX_INITIAL_VAL)
                    {
                        if (updateFPGA(Constant.cCFG_FLASH_ONLY_ONE, pkgFilePath, updateFile[fpga], Properties.Resources.UPDATE_MSG_TYPE_FPGA_1, config, ref pErrCode) == false)
                        {
                            throw new DWXUpdaterException();
                        }
                    }
                    else
                    {
                        // Flash A is selected and written before flash B. If A fails, the run
                        // stops before B is touched.
                        if (updateFPGA(Constant.cCFG_FLASH_A, pkgFilePath, updateFile[fpga], Properties.Resources.UPDATE_MSG_TYPE_FPGA_1, config, ref pErrCode) == false)
                        {
                            throw new DWXUpdaterException();
                        }
                        if (updateFPGA(Constant.cCFG_FLASH_B, pkgFilePath, updateFile[fpga2], Properties.Resources.UPDATE_MSG_TYPE_FPGA_2, config, ref pErrCode) == false)
                        {
                            throw new DWXUpdaterException();
                        }
                    }
                }
                else
                {
                    //---Write [skip] to MetaFile
                    Log.LogStateUpdate(ref LogInfo, "skip", true, pErrCode);

                    if (fpga2 == Constant.cFILE_INDEX_INITIAL_VAL)
                    {
                        ProgressBar.IncProgressStep(ref GVar.sProgressStep, totalStep, Constant.cUPDATE_STEP_ETHER_RX_FPGA1);
                    }
                    else
                    {
                        // With two FPGA images the skip advances the bar by a fixed count rather
                        // than by the single-FPGA allotment.
                        ProgressBar.IncProgressStep(ref GVar.sProgressStep, totalStep, 8);
                    }
                }

                // update rm
                Log.LogMethodUpdate(ref LogInfo, Properties.Resources.UPDATE_MSG_TYPE_RM_CPU, false);

                // The RM CPU is the last image written before the reboot. updateRmCpu takes no
                // config, so its erase is always the bulk command.
                if (config.force == Constant.cFILE_FORCE_IS_TRUE || (config.force == Constant.cFILE_FORCE_IS_FALSE && datecode.rmCpu != updateFile[rmCpu].dateVersion))
                {
                    if (updateRmCpu(pkgFilePath, updateFile[rmCpu], ref pErrCode) == false)
                    {
                        throw new DWXUpdaterException();
                    }
                }
                else
                {
                    //---Write [skip] to MetaFile
                    Log.LogStateUpdate(ref LogInfo, "skip", true, pErrCode);
                    ProgressBar.IncProgressStep(ref GVar.sProgressStep, totalStep, Constant.cUPDATE_STEP_ETHER_RX_RM);
                }

                // reset request
                if (rebootJob() == false)
                {
                    // rebootJob has already closed the connection, whether or not it succeeded; a
                    // failure still reports er_TerminatedDuringUpdating.
                    pErrCode = errCode.er_TerminatedDuringUpdating;
                    throw new DWXUpdaterException();
                }

                //履歴ファイルのライン削除
                if (CFile.DeleteHistoryLine() == false)
                {
                    // Deleting the history line is the last step that can fail the run, so result
                    // becomes true only after it succeeds.
                    pErrCode = errCode.er_TerminatedDuringUpdating;
                    throw new DWXUpdaterException();
                }
                result = true;
            }
            catch (DWXUpdaterException)
            {
                // Every internal throw sets pErrCode first, so only the failure state and the
                // current bar value are added to the log here.
                Log.LogStateUpdate(ref LogInfo, "failure", true, pErrCode, ProgressBar.getProgressBarValue());
            }
            catch (Exception e)
            {
                // エラー表示
                GVar.ErrMsg = e.Message;

                //---Write [failure] to MetaFile
                Log.LogStateUpdate(ref LogInfo, "failure", false, pErrCode, ProgressBar.getProgressBarValue());

                // An unexpected exception leaves pErrCode as it was at that moment, which may
                // still be noError, so the exception message is the only detail written.
                Log.WriteLog(LogInfo, GVar.LogMode, GVar.ErrMsg);
            }
            finally
            {
                // Runs on every path: closes a connection a failure left open, and leaves the bar
                // in normal mode after the endless style used during boot entry and reboot.
                Ether.DisconnectTarget();
                ProgressBar.StartProgressBar(CProgressBar.BAR_NORMAL);
                //---Write ($") to MetaFile                
                Log.EndLog(GVar.LogMode);
            }
            return result;
        }
        // get date
        private bool getDateCode(DWXConfigurations config,
            ref DateCode dateCode, System.Net.IPAddress ipAddress, ref errCode pErrCode)
        {
            // Sends a UDP connection request on the device type's UDP port, then opens the device
            // type's command port and reads the main CPU, FPGA and RM CPU date strings. Each read
            // stands alone, so a failed read leaves only its own field unchanged. The method
            // returns false if the port lookup, the UDP request or the connect fails. The
            // connection is closed in finally on every path.
            bool result = false;
            int commandPortNumber = 0;
            int udpPortNumber = 0;
            byte[] SendResult = new byte[1000];
            string datecodes = "";
            try
            {
                if (CSub.GetPortNum(config.deviceType, ref commandPortNumber, ref udpPortNumber) == false)
                    throw new DWXUpdaterException();

                if (ECmd.CmdUdpConnectionRequest(ipAddress, udpPortNumber, ref SendResult) == false)
                {
                    throw new DWXUpdaterException();
                }

                if (Ether.ConnectTarget(commandPortNumber, ipAddress, ref pErrCode) == false)
                    throw new DWXUpdaterException();

                if (ECmd.CmdReadDateVersion(ref datecodes, (int)DATA_INDEX.CTL_RX_MAIN_DATE) == true)
                {
                    // Replies carry NUL padding. Removing it and trimming lets the stored date
                    // compare equal to a package dateVersion.
                    dateCode.mainCpu = datecodes.Replace("\0", "").Trim();
                }
                // datecodes is cleared between reads because the next command fills the same
                // string.
                datecodes = "";

                if (ECmd.CmdReadDateVersion(ref datecodes, (int)DATA_INDEX.CTL_RX_FPGA_DATE) == true)
                {
                    dateCode.fpga = datecodes.Replace("\0", "").Trim();
                }
                datecodes = "";

                if (ECmd.CmdReadDateVersion(ref datecodes, (int)DATA_INDEX.CTL_RX_RM_DATE) == true)
                {
                    dateCode.rmCpu = datecodes.Replace("\0", "").Trim();
                }

                result = true;
            }
            catch
            { }
            finally
            {
                Ether.DisconnectTarget();
            }
            return result;
        }

        /// <summary>
        /// Puts the main CPU into self-programming mode and reconnects, because the connection is
        /// closed after the enter command. The steps are: send the command, close the link, wait
        /// cWAIT_ETHER_BOOT_REBOOT, then connect again on the same port. The method returns true
        /// only after the reconnect. On failure the connection is left as is, and the caller's
        /// finally closes it.
        /// </summary>
        private bool BootEntryJob(int portNo, System.Net.IPAddress ipAddress, ref errCode pErrCode)
        {
            bool result = false;

            //---Control Visible ProgressBar
            ProgressBar.ControlVisibleProgressBar(true);

            //---IncProgressStep
            ProgressBar.IncProgressStep(ref GVar.sProgressStep, totalStep);

            //---Start ProgressBar
            ProgressBar.StartProgressBar(CProgressBar.BAR_INFINITY);

            try
            {
                //---CmdMainCpuEnterSelfProgram
                if (ECmd.CmdMainCpuEnterSelfProgram() == false)
                {
                    Log.LogErrorFunctionUpdate(ref LogInfo, "CmdMainCpuEnterSelfProgram");

                    pErrCode = errCode.er_TerminatedDuringUpdating;
                    throw new DWXUpdaterException();
                }

                // The old connection is closed before the wait, so the reconnect below opens a
                // fresh one.
                Ether.DisconnectTarget();

                //9秒待つ
                Tim.SoftWait(Constant.cWAIT_ETHER_BOOT_REBOOT);

                ProgressBar.ControlBarStyleProgressBar(CProgressBar.BAR_INFINITY);

                //connect initialize
                if (Ether.ConnectTarget(portNo, ipAddress, ref pErrCode) == false)
                {
                    // Only the function name is logged here; pErrCode keeps whatever ConnectTarget
                    // set.
                    Log.LogErrorFunctionUpdate(ref LogInfo, "ConnectTarget");
                    throw new DWXUpdaterException();
                }
                result = true;
            }
            catch (DWXUpdaterException)
            { }
            return result;
        }

        /// <summary>
        /// Sends the reboot request, closes the link and waits cWAIT_ETHER_APP_REBOOT. Any
        /// exception, not only the internal one, is caught and returns false. The bar is left in
        /// endless style, and the caller's finally returns it to normal.
        /// </summary>
        private bool rebootJob()
        {
            bool result = false;

            //---Control Visible ProgressBar
            ProgressBar.ControlVisibleProgressBar(true);

            //---IncProgressStep
            ProgressBar.IncProgressStep(ref GVar.sProgressStep, totalStep);

            //---Start ProgressBar
            ProgressBar.StartProgressBar(CProgressBar.BAR_INFINITY);

            try
            {
                if (ECmd.CmdMainCpuRebootRequest() == false)
                    throw new DWXUpdaterException();

                Ether.DisconnectTarget();

                Tim.SoftWait(Constant.cWAIT_ETHER_APP_REBOOT);

                result = true;
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Reads one EEPROM page at chPlanFile.startAddress plus one EEPROM page size. Byte 0
        /// becomes the shimuke code, and bytes 2 through 10 become the channel-plan date
        /// characters. A startAddress of 0 counts as an invalid package. pDatecode is appended to,
        /// so the caller must pass an empty string.
        /// </summary>
        private bool checkDestination(UpdateFile chPlanFile, ref Byte pShimukeCode, ref string pDatecode, ref errCode pErrCode)
        {
            bool result = false;
            RomData[] readRomData = new RomData[1];
            try
            {
                int startAddress = chPlanFile.startAddress;

                if (startAddress == 0)
                {
                    Log.LogErrorFunctionUpdate(ref LogInfo, "checkDestination");

                    pErrCode = errCode.er_InvalidPackageFile;
                    throw new DWXUpdaterException();
                }

                // The page buffer must be at least 11 bytes long, because bytes 0 to 10 are read
                // below.
                readRomData[0].Initialize((int)BUFFER_SIZE.SIZE_32BYTE);
                readRomData[0].address = startAddress + Constant.cEEPROM_PAGE_SIZE;
                if (ECmd.CmdTestReadRxEepromPage(ref readRomData[0]) == false)
                {
                    Log.LogErrorFunctionUpdate(ref LogInfo, "CmdTestReadRxEepromPage");
                    pErrCode = errCode.er_TerminatedDuringUpdating;
                    throw new DWXUpdaterException();
                }

                pShimukeCode = readRomData[0].data[0];

                // i runs from 2 to 10, giving nine characters; byte 1 is not read.
                for (int i = 2; i < 11; i++)
                {
                    pDatecode += (char)readRomData[0].data[i];
                }
                result = true;

            }
            catch (DWXUpdaterException)
            { }
            return result;
        }

        /// <summary>
        /// Writes one FPGA configuration image and verifies it. It selects the flash unless only
        /// one exists, loads and converts the package file, reads the flash type and converts every
        /// byte. It then erases, writes, reads back and compares. Pages are eight EEPROM-page sizes
        /// long. Any failure returns false with pErrCode set.
        /// </summary>
        private bool updateFPGA(byte targetFpga, string pkgFilePath, UpdateFile targetFile, string message,
                DWXConfigurations config, ref errCode pErrCode)
        {
            bool result = false;
            string strData = null;
            RomData[] tmpWriteData = new RomData[1];
            RomData[] tmpReadData = { new RomData() };
            int pageSize = (int)BUFFER_SIZE.SIZE_32BYTE * 8;
            try
            {
                //---Select ConfigFlash
                if ((targetFpga != Constant.cCFG_FLASH_ONLY_ONE) && (selectConfigFlash(targetFpga) == false))
                {
                    Log.LogErrorFunctionUpdate(ref LogInfo, "selectConfigFlash");

                    pErrCode = errCode.er_TerminatedDuringUpdating;
                    throw new DWXUpdaterException();
                }

                // The package file is checked again before each image is read from it.
                if (CFile.CheckPackage(pkgFilePath) == false)
                {
                    pErrCode = errCode.er_InvalidPackageFile;
                    throw new DWXUpdaterException();
                }

                tmpWriteData[0].Initialize(pageSize);

                // BIN images are converted by FpgaCfgDataRpd and TXT images by FpgaCfgDataHex.
                // Both may replace tmpWriteData with an array holding one entry per page.
                if (targetFile.filetype == Constant.cFILE_FORMAT_BIN)
                {
                    byte[] bin = null;
                    if (CFile.OpenEncryptedBinaryFile(pkgFilePath, targetFile.fileName, ref bin) == false)
                    {
                        Log.LogErrorFunctionUpdate(ref LogInfo, "OpenEncryptedBinaryFile");

                        pErrCode = errCode.er_InvalidPackageFile;
                        throw new DWXUpdaterException();
                    }

                    if (CFile.FpgaCfgDataRpd(bin, ref tmpWriteData) == false)
                    {
                        Log.LogErrorFunctionUpdate(ref LogInfo, "FpgaCfgDataRpd");

                        pErrCode = errCode.er_InvalidPackageFile;
                        throw new DWXUpdaterException();
                    }
                }
                else if (targetFile.filetype == Constant.cFILE_FORMAT_TXT)
                {
                    if (CFile.OpenEncryptedTextFile(pkgFilePath, targetFile.fileName, ref strData) == false)
                    {
                        Log.LogErrorFunctionUpdate(ref LogInfo, "OpenEncryptedTextFile");

                        pErrCode = errCode.er_InvalidPackageFile;
                        throw new DWXUpdaterException();
                    }
                    if (CFile.FpgaCfgDataHex(strData, ref tmpWriteData) == false)
                    {
                        Log.LogErrorFunctionUpdate(ref LogInfo, "FpgaCfgDataHex");
                        pErrCode = errCode.er_InvalidPackageFile;
                        throw new DWXUpdaterException();
                    }

                }

                // The read-back array gets one entry per write page, so verifyData can pair the
                // pages by index.
                Array.Resize(ref tmpReadData, tmpWriteData.Length);

                //---Get Configration Flash Type
                if (getCfgFlashType() == false)
                {
                    Log.LogErrorFunctionUpdate(ref LogInfo, "getCfgFlashType");

                    pErrCode = errCode.er_TerminatedDuringUpdating;
                    throw new DWXUpdaterException();
                }

                // Every byte is passed through CSub.ChangeMsbLsb before writing. verifyData later
                // compares against these converted bytes, so the read-back must return bytes in
                // the same form as they were programmed.
                for (int i = 0; i < tmpWriteData.Length; i++)
                {
                    for (int j = 0; j <= (tmpWriteData[i].data.Length - 1); j++)
                    {
                        tmpWriteData[i].data[j] = CSub.ChangeMsbLsb(tmpWriteData[i].data[j]);
                    }
                }

                // Each read entry takes the matching write page's address and a pageSize buffer,
                // so readFpgaCfg reads back exactly the pages that were programmed.
                for (int i = 0; i < tmpReadData.Length; i++)
                {
                    Array.Resize(ref tmpReadData[i].data, pageSize);
                    tmpReadData[i].address = tmpWriteData[i].address;
                }

                //---Erase
                Log.LogMethodUpdate(ref LogInfo, "FPGA Erase", true);

                // Sector erase is used only when the mode is cFPGA_SECTOR_ERASE and the configured
                // sector count is non-zero. Otherwise the whole flash is bulk-erased.
                if (config.fpgaEraseMode == Constant.cFPGA_SECTOR_ERASE && config.fpgaSectorSize != 0)
                {
                    //---Erase Configration SectorMode
                    if (eraseFpgaCfg_sector(config.fpgaSectorSize) == false)
                    {                        
                        pErrCode = errCode.er_TerminatedDuringUpdating;
                        //---Write [failure] to MetaFile
                        Log.LogStateUpdate(ref LogInfo, "failure", false, pErrCode, ProgressBar.getProgressBarValue());
                        throw new DWXUpdaterException();
                    }
                }
                else
                {
                    //---Erase Configration BulkMode
                    if (eraseFpgaCfg_bulk() == false)
                    {                       
                        pErrCode = errCode.er_TerminatedDuringUpdating;
                        //---Write [failure] to MetaFile
                        Log.LogStateUpdate(ref LogInfo, "failure", false, pErrCode, ProgressBar.getProgressBarValue());
                        throw new DWXUpdaterException();
                    }
                }

                //---Write [success] to MetaFile
                Log.LogStateUpdate(ref LogInfo, "success", true, pErrCode);

                //---Write
                Log.LogMethodUpdate(ref LogInfo, "FPGA Write", true);

                if (writeFpgaCfg(tmpWriteData, message) == false)
                {
                    pErrCode = errCode.er_TerminatedDuringUpdating;
                    //---Write [failure] to MetaFile
                    Log.LogStateUpdate(ref LogInfo, "failure", false, pErrCode, ProgressBar.getProgressBarValue());
                    throw new DWXUpdaterException();
                }

                //---Write [success] to MetaFile
                Log.LogStateUpdate(ref LogInfo, "success", true, pErrCode);

                //---Read
                Log.LogMethodUpdate(ref LogInfo, "FPGA Read", true);
                if (readFpgaCfg(ref tmpReadData, message) == false)
                {
                    pErrCode = errCode.er_TerminatedDuringUpdating;
                    //---Write [failure] to MetaFile
                    Log.LogStateUpdate(ref LogInfo, "failure", false, pErrCode, ProgressBar.getProgressBarValue());
                    throw new DWXUpdaterException();
                }

                //---Write [success] to MetaFile
                Log.LogStateUpdate(ref LogInfo, "success", true, pErrCode);

                //---Compare
                Log.LogMethodUpdate(ref LogInfo, "Verify", true);
                // A byte or address mismatch sets er_VerificationFailed, which is kept separate
                // from the communication failures above.
                if (verifyData(tmpWriteData, tmpReadData, message) == false)
                {
                    //---verify
                    pErrCode = errCode.er_VerificationFailed;
                    //---Write [failure] to MetaFile
                    Log.LogStateUpdate(ref LogInfo, "failure", false, pErrCode, ProgressBar.getProgressBarValue());
                    throw new DWXUpdaterException();
                }

                //---Write [success] to MetaFile
                Log.LogStateUpdate(ref LogInfo, "success", true, pErrCode);

                result = true;
            }
            catch (DWXUpdaterException)
            { }

            return result;
        }

        /// <summary>
        /// updateFPGA only checks that this command succeeds; the flash type is not inspected here.
        /// </summary>
        private bool getCfgFlashType()
        {
            return(ECmd.CmdCfgFlashTypeRead());
        }

        /// <summary>
        /// Reads the flash type again, then bulk-erases the whole config flash. The bar runs in
        /// endless style while the single command runs and is set to 100 once it returns. Like each
        /// erase, write, read and verify helper, it advances the shared step counter once.
        /// </summary>
        private bool eraseFpgaCfg_bulk()
        {
            bool result = false;

            //---IncProgressStep
            ProgressBar.IncProgressStep(ref GVar.sProgressStep, totalStep);

            //---Start ProgressBar
            ProgressBar.StartProgressBar(CProgressBar.BAR_INFINITY);

            try
            {
                //---Get Configration Flash Type
                if (ECmd.CmdCfgFlashTypeRead() == false)
                {
                    Log.LogErrorFunctionUpdate(ref LogInfo, "CmdCfgFlashTypeRead");
                    throw new DWXUpdaterException();
                }

                Application.DoEvents();

                //---Erase Bulk
                if (ECmd.CmdCfgFlashBulkErase() == false)
                {
                    Log.LogErrorFunctionUpdate(ref LogInfo, "CmdCfgFlashBulkErase");
                    throw new DWXUpdaterException();
                }
                // The bulk erase reports no partial progress, so the bar jumps straight to full.
                ProgressBar.SetProgressBarValue(100);
                result = true;
            }
            catch (DWXUpdaterException)
            {  }

            return result;
        }

        /// <summary>
        /// Reads the flash type, then erases sectors 0 to sectorSize - 1 one command at a time and
        /// stops at the first failure. After sector i the bar shows i * 100 / sectorSize, so 64
        /// sectors end at 98.
        /// </summary>
        private bool eraseFpgaCfg_sector(Int16 sectorSize)
        {
            bool result = false;

            ProgressBar.IncProgressStep(ref GVar.sProgressStep, totalStep);

            //---Start ProgressBar
            ProgressBar.StartProgressBar(CProgressBar.BAR_NORMAL);

            try
            {
                //---Get Configration Flash Type
                if (ECmd.CmdCfgFlashTypeRead() == false)
                {
                    Log.LogErrorFunctionUpdate(ref LogInfo, "CmdCfgFlashTypeRead");
                    throw new DWXUpdaterException();
                }

                // The counter is a Byte, so a sectorSize above 255 would loop forever.
                for (Byte i = 0; i < sectorSize; i++)
                {
                    //---Erase Sector
                    Application.DoEvents();

                    //---Erase Sector
                    if (ECmd.CmdCfgFlashSectorErase(i) == false)
                    {
                        Log.LogErrorFunctionUpdate(ref LogInfo, "CmdCfgFlashSectorErase");
                        throw new DWXUpdaterException();
                    }
                    // The value is computed in int before it is passed on, so the Byte counter
                    // cannot overflow the product.
                    ProgressBar.SetProgressBarValue(i * 100 / sectorSize);
                }

                result = true;
            }
            catch (DWXUpdaterException)
            { }

            return result;
        }

        /// <summary>
        /// Programs each page in array order and stops at the first failed command; pages written
        /// before that point stay written. After page i the bar shows i * 100 / count, so 4 pages
        /// show 0, 25, 50 and 75.
        /// </summary>
        private bool writeFpgaCfg(RomData[] writeData, string strMsg)
        {
            bool result = false;
            ProgressBar.IncProgressStep(ref GVar.sProgressStep, totalStep);
            //---Start ProgressBar
            ProgressBar.StartProgressBar(CProgressBar.BAR_NORMAL);
            try
            {
                for (int i = 0; i < writeData.Length; i++)
                {
                    Application.DoEvents();
                    if (ECmd.CmdCfgFlashPageProgram(writeData[i]) == false)
                    {
                        Log.LogErrorFunctionUpdate(ref LogInfo, "CmdCfgFlashPageProgram");
                        throw new DWXUpdaterException();
                    }
                    ProgressBar.SetProgressBarValue(i * 100 / writeData.Length);
                }
                result = true;
            }
            catch (DWXUpdaterException)
            { }
            return result;
        }

        /// <summary>
        /// Fills each ptReadData entry in place by reading the page at its preset address. Its
        /// catch takes every exception, so any error returns false.
        /// </summary>
        private bool readFpgaCfg(ref RomData[] ptReadData, string strMsg)
        {
            bool result = false;
            //---IncProgressStep
            ProgressBar.IncProgressStep(ref GVar.sProgressStep, totalStep);

            //---Start ProgressBar
            ProgressBar.StartProgressBar(CProgressBar.BAR_NORMAL);
            try
            {
                for (int i = 0; i < ptReadData.Length; i++)
                {
                    Application.DoEvents();
                    if (ECmd.CmdCfgFlashPageRead(ref ptReadData[i]) == false)
                    {
                        Log.LogErrorFunctionUpdate(ref LogInfo, "CmdCfgFlashPageRead");
                        throw new DWXUpdaterException();
                    }
                    ProgressBar.SetProgressBarValue(i * 100 / ptReadData.Length);
                }
                result = true;
            }
            catch
            { }
            return result;
        }

        /// <summary>
        /// Sends the flash selection byte, cCFG_FLASH_A or cCFG_FLASH_B from the caller, to the
        /// main CPU. updateFPGA calls it before the package is even loaded.
        /// </summary>
        private bool selectConfigFlash(Byte Target)
        {
            return (ECmd.CmdMainCpuSelectCfgFlash(Target));
        }

        /// <summary>
        /// Writes the RM CPU image with the same erase, write, read and verify sequence as the main
        /// CPU, in pages of cRM_CPU_PAGE_SIZE bytes. Only TXT images are loaded. MakeCpuData
        /// receives both arrays, together with the Ethernet target selector and the RM CPU type.
        /// </summary>
        private bool updateRmCpu(string pkgFilePath, UpdateFile targetFile, ref errCode pErrCode)
        {
            bool result = false;
            string strData = null;
            RomData[] ptWriteData = new RomData[1];
            RomData[] readRomData = new RomData[1];
            Int32 BufferSize = (int)BUFFER_SIZE.SIZE_256BYTE;
            try
            {
                if (CFile.CheckPackage(pkgFilePath) == false)
                {
                    pErrCode = errCode.er_InvalidPackageFile;
                    throw new DWXUpdaterException();
                }

                if (targetFile.filetype == Constant.cFILE_FORMAT_TXT)
                {
                    if (CFile.OpenEncryptedTextFile(pkgFilePath, targetFile.fileName, ref strData) == false)
                    {
                        Log.LogErrorFunctionUpdate(ref LogInfo, "OpenEncryptedTextFile");

                        pErrCode = errCode.er_InvalidPackageFile;
                        throw new DWXUpdaterException();
                    }

                    ptWriteData[0].Initialize(BufferSize);

                    if (CFile.MakeCpuData(strData, ref ptWriteData, ref readRomData, (int)CPU_NO.No1, (int)CPU_TYPE.TYPE_RM) == false)
                    {
                        Log.LogErrorFunctionUpdate(ref LogInfo, "MakeCpuData");

                        pErrCode = errCode.er_InvalidPackageFile;
                        throw new DWXUpdaterException();
                    }

                    // readRomData is resized to the page count MakeCpuData produced, so the loop
                    // below can index it alongside ptWriteData.
                    Array.Resize(ref readRomData, ptWriteData.Length);
                }

                for (int i = 0; i < ptWriteData.Length; i++)
                {
                    // Each read buffer gets a full page length and the write page's address, so
                    // the read-back covers the same pages.
                    Array.Resize(ref readRomData[i].data, BufferSize);
                    readRomData[i].address = ptWriteData[i].address;
                }

                //---Erase
                Log.LogMethodUpdate(ref LogInfo, "RmCPU Erase", true);

                if (eraseRmCpu(Properties.Resources.UPDATE_MSG_TYPE_RM_CPU) == false)
                {
                    pErrCode = errCode.er_TerminatedDuringUpdating;
                    //---Write [failure] to MetaFile
                    Log.LogStateUpdate(ref LogInfo, "failure", false, pErrCode, ProgressBar.getProgressBarValue());
                    throw new DWXUpdaterException();
                }

                //---Write [success] to MetaFile
                Log.LogStateUpdate(ref LogInfo, "success", true, pErrCode);

                //---Write
                Log.LogMethodUpdate(ref LogInfo, "RmCPU Write", true);

                if (writeRmCpu(ptWriteData) == false)
                {
                    pErrCode = errCode.er_TerminatedDuringUpdating;
                    //---Write [failure] to MetaFile
                    Log.LogStateUpdate(ref LogInfo, "failure", false, pErrCode, ProgressBar.getProgressBarValue());
                    throw new DWXUpdaterException();
                }

                //---Write [success] to MetaFile
                Log.LogStateUpdate(ref LogInfo, "success", true, pErrCode);

                //---Read
                Log.LogMethodUpdate(ref LogInfo, "RmCPU Read", true);

                if (readRmCpu(ref readRomData) == false)
                {
                    pErrCode = errCode.er_TerminatedDuringUpdating;
                    //---Write [failure] to MetaFile
                    Log.LogStateUpdate(ref LogInfo, "failure", false, pErrCode, ProgressBar.getProgressBarValue());
                    throw new DWXUpdaterException();
                }

                //---Write [success] to MetaFile
                Log.LogStateUpdate(ref LogInfo, "success", true, pErrCode);

                //---Compare
                Log.LogMethodUpdate(ref LogInfo, "Verify", true);
                // Passing the RM CPU message type lets verifyData's mismatch log lines belong to
                // this image's stage.
                if (verifyData(ptWriteData, readRomData, Properties.Resources.UPDATE_MSG_TYPE_RM_CPU) == false)
                {
                    //---verify
                    pErrCode = errCode.er_VerificationFailed;
                    //---Write [failure] to MetaFile
                    Log.LogStateUpdate(ref LogInfo, "failure", false, pErrCode, ProgressBar.getProgressBarValue());
                    throw new DWXUpdaterException();
                }

                //---Write [success] to MetaFile
                Log.LogStateUpdate(ref LogInfo, "success", true, pErrCode);

                result = true;
            }
            catch (DWXUpdaterException)
            { }

            return result;
        }

        /// <summary>
        /// Reads the RM CPU type, then bulk-erases its flash. The bar is set to 50 between the two
        /// commands and to 100 after the erase.
        /// </summary>
        private bool eraseRmCpu(string strMsg)
        {
            bool result = false;

            ProgressBar.IncProgressStep(ref GVar.sProgressStep, totalStep);

            ProgressBar.StartProgressBar(CProgressBar.BAR_NORMAL);

            try
            {
                //---CmdRmCpuTypeRead
                if (ECmd.CmdRmCpuTypeRead() == false)
                {
                    Log.LogErrorFunctionUpdate(ref LogInfo, "CmdRmCpuTypeRead");

                    throw new DWXUpdaterException();
                }

                Application.DoEvents();

                //---IncProgressValue
                ProgressBar.SetProgressBarValue(50);

                //---CmdRmFlashBulkErase
                if (ECmd.CmdRmFlashBulkErase() == false)
                {
                    Log.LogErrorFunctionUpdate(ref LogInfo, "CmdRmFlashBulkErase");

                    throw new DWXUpdaterException();
                }
                ProgressBar.SetProgressBarValue(100);
                result = true;
            }
            catch (DWXUpdaterException) { }

            return result;
        }

        /// <summary>
        /// Programs each RM CPU page in order, stops at the first failure and shows i * 100 / count
        /// after page i.
        /// </summary>
        private bool writeRmCpu(RomData[] writeData)
        {
            bool result = false;

            ProgressBar.IncProgressStep(ref GVar.sProgressStep, totalStep);

            ProgressBar.StartProgressBar(CProgressBar.BAR_NORMAL);

            try
            {
                for (int i = 0; i < writeData.Length; i++)
                {
                    Application.DoEvents();
                    if (ECmd.CmdRmFlashPageProgram(writeData[i]) == false)
                    {
                        Log.LogErrorFunctionUpdate(ref LogInfo, "CmdRmFlashPageProgram");
                        throw new DWXUpdaterException();
                    }

                    ProgressBar.SetProgressBarValue(i * 100 / writeData.Length);
                }
                result = true;
            }
            catch (DWXUpdaterException) { }
            return result;
        }

        /// <summary>
        /// Reads each RM CPU page into its entry in place, using the address copied from the write
        /// page. It stops at the first failed read.
        /// </summary>
        private bool readRmCpu(ref RomData[] ptReadData)
        {
            bool result = false;

            //---IncProgressStep
            ProgressBar.IncProgressStep(ref GVar.sProgressStep, totalStep);

            //---Start ProgressBar
            ProgressBar.StartProgressBar(CProgressBar.BAR_NORMAL);
            try
            {
                for (int i = 0; i < ptReadData.Length; i++)
                {
                    Application.DoEvents();
                    if (ECmd.CmdRmFlashPageRead(ref ptReadData[i]) == false)
                    {
                        Log.LogErrorFunctionUpdate(ref LogInfo, "CmdRmFlashPageRead");
                        throw new DWXUpdaterException();
                    }

                    ProgressBar.SetProgressBarValue(i * 100 / ptReadData.Length);
                }
                result = true;
            }
            catch (DWXUpdaterException)
            { }
            return result;
        }

        /// <summary>
        /// Brings the EEPROM channel plan in line with the package. It builds pages from a TXT
        /// file, reads what the EEPROM holds now, and only when the two differ does it write, read
        /// back and verify. Non-TXT files are rejected as invalid packages. The log is written in
        /// finally on every path.
        /// </summary>
        private bool updateChannelPlan(string pkgFilePath, UpdateFile targetFile,
                DWXConfigurations config, ref errCode pErrCode)
        {
            bool result = false;
            string strData = null;
            RomData[] tmpWriteData = new RomData[1];
            RomData[] readRomData = new RomData[1];
            Int32 BufferSize = (int)BUFFER_SIZE.SIZE_32BYTE;
            try
            {
                if (CFile.CheckPackage(pkgFilePath) == false)
                {
                    pErrCode = errCode.er_InvalidPackageFile;
                    throw new DWXUpdaterException();
                }

                if (targetFile.filetype == Constant.cFILE_FORMAT_TXT)
                {
                    if (CFile.OpenEncryptedTextFile(pkgFilePath, targetFile.fileName, ref strData) == false)
                    {
                        Log.LogErrorFunctionUpdate(ref LogInfo, "OpenEncryptedTextFile");

                        pErrCode = errCode.er_InvalidPackageFile;
                        throw new DWXUpdaterException();
                    }

                    // Only the first page is sized here. ChannelPlanData may return more pages,
                    // and the read buffers are sized from its final length.
                    Array.Resize(ref tmpWriteData[0].data, BufferSize);

                    if (CFile.ChannelPlanData(strData, targetFile, ref tmpWriteData, config) == false)
                    {
                        Log.LogErrorFunctionUpdate(ref LogInfo, "ChannelPlanData");

                        pErrCode = errCode.er_InvalidPackageFile;
                        throw new DWXUpdaterException();
                    }

                    // readRomData is grown to the page count ChannelPlanData produced.
                    Array.Resize(ref readRomData, tmpWriteData.Length);
                }
                else
                {
                    pErrCode = errCode.er_InvalidPackageFile;
                    throw new DWXUpdaterException();
                }

                for (int i = 0; i < tmpWriteData.Length; i++)
                {
                    Array.Resize(ref readRomData[i].data, BufferSize);
                    readRomData[i].address = tmpWriteData[i].address;
                }

                //---Read
                Log.LogMethodUpdate(ref LogInfo, "ChannelPlan Read", true);

                // The first read fetches the EEPROM's current content, so an unchanged plan is not
                // rewritten.
                if (readChannelPlan(ref readRomData) == false)
                {
                    pErrCode = errCode.er_TerminatedDuringUpdating;

                    throw new DWXUpdaterException();
                }

                //---Write [success] to MetaFile
                Log.LogStateUpdate(ref LogInfo, "success", true, pErrCode);

                //---Compare
                Log.LogMethodUpdate(ref LogInfo, "ChannelPlan Write", false);
                // Here a false result from compareBuffer means a write is needed, not an error.
                if (compareBuffer(tmpWriteData, readRomData) == false)
                {
                    // The log gathered so far is written out before the EEPROM is changed.
                    Log.WriteLog(LogInfo, GVar.LogMode);

                    //---Write
                    if (writeChPlan(tmpWriteData) == false)
                    {
                        pErrCode = errCode.er_TerminatedDuringUpdating;

                        throw new DWXUpdaterException();
                    }

                    //---Write [success] to MetaFile
                    Log.LogStateUpdate(ref LogInfo, "success", true, pErrCode);

                    //---Read
                    Log.LogMethodUpdate(ref LogInfo, "ChannelPlan Read", true);
                    // The same buffers are read a second time, now holding the newly written pages
                    // for verifyData.
                    if (readChannelPlan(ref readRomData) == false)
                    {
                        pErrCode = errCode.er_TerminatedDuringUpdating;
                        throw new DWXUpdaterException();
                    }

                    //---Write [success] to MetaFile
                    Log.LogStateUpdate(ref LogInfo, "success", true, pErrCode);

                    //---Compare
                    Log.LogMethodUpdate(ref LogInfo, "Verify", true);

                    if (verifyData(tmpWriteData, readRomData, Properties.Resources.UPDATE_MSG_TYPE_CH_PLAN) == false)
                    {
                        //---verify
                        pErrCode = errCode.er_VerificationFailed;
                        throw new DWXUpdaterException();
                    }

                    //---Write [success] to MetaFile
                    Log.LogStateUpdate(ref LogInfo, "success", false, pErrCode);
                }
                else
                {
                    //---Write [skip] to MetaFile
                    Log.LogStateUpdate(ref LogInfo, "skip", false, pErrCode);
                    // On the skip path the bar still advances by a fixed count, so later stages
                    // keep their position.
                    ProgressBar.IncProgressStep(ref GVar.sProgressStep, totalStep, 3);
                }

                result = true;
            }
            catch (DWXUpdaterException)
            { }
            finally
            {
                // The log is written after success, skip and failure alike.
                Log.WriteLog(LogInfo, GVar.LogMode);
            }
            return result;
        }

        /// <summary>
        /// Writes each channel-plan page with the EEPROM test-write command, passing each entry by
        /// ref, and stops at the first failure.
        /// </summary>
        private bool writeChPlan(RomData[] writeData)
        {
            bool result = false;

            ProgressBar.IncProgressStep(ref GVar.sProgressStep, totalStep);

            ProgressBar.StartProgressBar(CProgressBar.BAR_NORMAL);
            try
            {
                for (int i = 0; i < writeData.Length; i++)
                {
                    Application.DoEvents();
                    if (ECmd.CmdTestWriteRxEepromPage(ref writeData[i]) == false)
                    {
                        Log.LogErrorFunctionUpdate(ref LogInfo, "CmdTestWriteRxEepromPage");
                        throw new DWXUpdaterException();
                    }

                    ProgressBar.SetProgressBarValue(i * 100 / writeData.Length);
                }
                result = true;
            }
            catch (DWXUpdaterException)
            { }
            return result;
        }
        /// <summary>
        /// Reads each EEPROM page into its entry in place; updateChannelPlan calls it once before
        /// any write and once after the write.
        /// </summary>
        private bool readChannelPlan(ref RomData[] ptReadData)
        {
            bool result = false;

            //---IncProgressStep
            ProgressBar.IncProgressStep(ref GVar.sProgressStep, totalStep);

            //---Start ProgressBar
            ProgressBar.StartProgressBar(CProgressBar.BAR_NORMAL);
            try
            {
                for (int i = 0; i < ptReadData.Length; i++)
                {
                    Application.DoEvents();
                    if (ECmd.CmdTestReadRxEepromPage(ref ptReadData[i]) == false)
                    {
                        Log.LogErrorFunctionUpdate(ref LogInfo, "CmdTestReadRxEepromPage");
                        throw new DWXUpdaterException();
                    }
                    ProgressBar.SetProgressBarValue(i * 100 / ptReadData.Length);
                }
                result = true;
            }
            catch (DWXUpdaterException)
            { }

            return result;
        }

        /// <summary>
        /// Compares the first SIZE_32BYTE bytes of each page pair and returns false at the first
        /// difference, logging its own method name. readRomData must hold at least as many pages as
        /// readResource, and each page must have at least that many bytes. An index error is not
        /// caught here.
        /// </summary>
        private bool compareBuffer(RomData[] readResource, RomData[] readRomData)
        {
            bool result = false;
            try
            {
                for (int i = 0; i < readResource.Length; i++)
                {
                    for (int j = 0; j < (int)BUFFER_SIZE.SIZE_32BYTE; j++)
                    {
                        if (readResource[i].data[j] != readRomData[i].data[j])
                        {
                            throw new DWXUpdaterException();
                        }
                    }
                }
                result = true;
            }
            catch (DWXUpdaterException)
            {
                Log.LogErrorFunctionUpdate(ref LogInfo, MethodBase.GetCurrentMethod().Name);
            }
            return result;
        }

        /// <summary>
        /// Writes the main CPU application area. It loads the TXT image into
        /// cMAIN_CPU_PAGE_SIZE_ETHER pages through MakeMainCpuData_Ether, erases the configured
        /// sector range, writes, reads back and verifies. Each failure sets pErrCode and logs a
        /// failure state before returning false.
        /// </summary>
        private bool updateMainCpu(string pkgFilePath, UpdateFile targetFile, DWXConfigurations config, ref errCode pErrCode)
        {
            bool result = false;
            string strData = null;
            RomData[] ptWriteData = new RomData[1];
            RomData[] readRomData = new RomData[1];
            Int32 BufferSize = (int)BUFFER_SIZE.SIZE_1024BYTE;

            try
            {
                if (CFile.CheckPackage(pkgFilePath) == false)
                {
                    pErrCode = errCode.er_InvalidPackageFile;
                    throw new DWXUpdaterException();
                }

                if (targetFile.filetype == Constant.cFILE_FORMAT_TXT)
                {
                    if (CFile.OpenEncryptedTextFile(pkgFilePath, targetFile.fileName, ref strData) == false)
                    {
                        Log.LogErrorFunctionUpdate(ref LogInfo, "OpenEncryptedTextFile");

                        pErrCode = errCode.er_InvalidPackageFile;
                        throw new DWXUpdaterException();
                    }

                    Array.Resize(ref ptWriteData[0].data, BufferSize);

                    if (CFile.MakeMainCpuData_Ether(strData, ref ptWriteData) == false)
                    {
                        Log.LogErrorFunctionUpdate(ref LogInfo, "MakeMainCpuData_Ether");

                        pErrCode = errCode.er_InvalidPackageFile;
                        throw new DWXUpdaterException();
                    }

                    Array.Resize(ref readRomData, ptWriteData.Length);
                }

                for (int i = 0; i < ptWriteData.Length; i++)
                {
                    // Each read entry is initialised to a full page at the matching write page's
                    // address, so the read-back covers the same pages.
                    readRomData[i].Initialize(BufferSize);
                    readRomData[i].address = ptWriteData[i].address;
                }

                //---Erase
                Log.LogMethodUpdate(ref LogInfo, "MainCPU Erase", true);

                // Sectors from mainCpuSectorAreaStart up to, but not including,
                // mainCpuSectorAreaEnd are erased.
                if (eraseMainCpuAplArea(config.mainCpuSectorAreaStart, config.mainCpuSectorAreaEnd) == false)
                {
                    pErrCode = errCode.er_TerminatedDuringUpdating;
                    //---Write [failure] to MetaFile
                    Log.LogStateUpdate(ref LogInfo, "failure", false, pErrCode, ProgressBar.getProgressBarValue());
                    throw new DWXUpdaterException();
                }

                //---Write [success] to MetaFile
                Log.LogStateUpdate(ref LogInfo, "success", true, pErrCode);

                //---Write
                Log.LogMethodUpdate(ref LogInfo, "MainCPU Write", true);

                if (writeMainCpuAplArea(ptWriteData) == false)
                {
                    pErrCode = errCode.er_TerminatedDuringUpdating;
                    //---Write [failure] to MetaFile
                    Log.LogStateUpdate(ref LogInfo, "failure", false, pErrCode, ProgressBar.getProgressBarValue());
                    throw new DWXUpdaterException();
                }

                //---Write [success] to MetaFile
                Log.LogStateUpdate(ref LogInfo, "success", true, pErrCode);

                //---Read
                Log.LogMethodUpdate(ref LogInfo, "MainCPU Read", true);

                if (readMainCpuAplArea(ref readRomData) == false)
                {
                    pErrCode = errCode.er_TerminatedDuringUpdating;
                    //---Write [failure] to MetaFile
                    Log.LogStateUpdate(ref LogInfo, "failure", false, pErrCode, ProgressBar.getProgressBarValue());
                    throw new DWXUpdaterException();
                }

                //---Write [success] to MetaFile
                Log.LogStateUpdate(ref LogInfo, "success", true, pErrCode);

                //---Compare
                Log.LogMethodUpdate(ref LogInfo, "Verify", true);
                if (verifyData(ptWriteData, readRomData, Properties.Resources.UPDATE_MSG_TYPE_MAIN_CPU) == false)
                {
                    //---verify
                    pErrCode = errCode.er_VerificationFailed;
                    //---Write [failure] to MetaFile
                    Log.LogStateUpdate(ref LogInfo, "failure", false, pErrCode, ProgressBar.getProgressBarValue());
                    throw new DWXUpdaterException();
                }

                //---Write [success] to MetaFile
                Log.LogStateUpdate(ref LogInfo, "success", true, pErrCode);

                result = true;

            }
            catch (DWXUpdaterException)
            { }

            return result;

        }

        /// <summary>
        /// Erases sectors startSectorArea to endSectorArea - 1 and stops at the first failure. The
        /// bar shows (i - start) * 100 / end, so start 4 and end 8 erase sectors 4 to 7 and show 0,
        /// 12, 25 and 37. When start is not below end, nothing is erased and true is returned.
        /// </summary>
        private bool eraseMainCpuAplArea(byte startSectorArea, byte endSectorArea)
        {
            bool result = false;

            ProgressBar.IncProgressStep(ref GVar.sProgressStep, totalStep);

            ProgressBar.StartProgressBar(CProgressBar.BAR_NORMAL);
            try
            {
                for (byte i = startSectorArea; i < endSectorArea; i++)
                {
                    //---Erase Sector
                    Application.DoEvents();

                    //---Erase Main Create
                    if (ECmd.CmdMainCpuFlashSectorErase(i) == false)
                    {
                        Log.LogErrorFunctionUpdate(ref LogInfo, "CmdMainCpuFlashSectorErase");
                        throw new DWXUpdaterException();
                    }

                    ProgressBar.SetProgressBarValue((i - startSectorArea) * 100 / endSectorArea);
                }
                result = true;
            }
            catch (DWXUpdaterException)
            { }
            return result;
        }

        /// <summary>
        /// Writes each main CPU page in order, stops at the first failed command and shows i * 100
        /// / count after page i.
        /// </summary>
        private bool writeMainCpuAplArea(RomData[] writeData)
        {
            bool result = false;

            ProgressBar.IncProgressStep(ref GVar.sProgressStep, totalStep);

            ProgressBar.StartProgressBar(CProgressBar.BAR_NORMAL);

            try
            {
                for (Int32 i = 0; i < writeData.Length; i++)
                {
                    Application.DoEvents();

                    //---Write Main Create
                    if (ECmd.CmdMainCpuFlashPageWrite(writeData[i]) == false)
                    {
                        Log.LogErrorFunctionUpdate(ref LogInfo, "CmdMainCpuFlashPageWrite");
                        throw new DWXUpdaterException();
                    }
                    ProgressBar.SetProgressBarValue(i * 100 / writeData.Length);
                }
                result = true;
            }
            catch (DWXUpdaterException)
            { }
            return result;
        }

        /// <summary>
        /// Reads each main CPU page into its entry in place, at the address copied from the write
        /// page, and stops at the first failure.
        /// </summary>
        private bool readMainCpuAplArea(ref RomData[] ptReadData)
        {
            bool result = false;

            //---IncProgressStep
            ProgressBar.IncProgressStep(ref GVar.sProgressStep, totalStep);

            //---Start ProgressBar
            ProgressBar.StartProgressBar(CProgressBar.BAR_NORMAL);
            try
            {
                for (int i = 0; i < ptReadData.Length; i++)
                {
                    Application.DoEvents();

                    if (ECmd.CmdMainCpuFlashPageRead(ref ptReadData[i]) == false)
                    {
                        Log.LogErrorFunctionUpdate(ref LogInfo, "CmdMainCpuFlashPageRead");
                        throw new DWXUpdaterException();
                    }
                    ProgressBar.SetProgressBarValue(i * 100 / ptReadData.Length);
                }
                result = true;
            }
            catch (DWXUpdaterException)
            { }
            return result;
        }

        /// <summary>
        /// Reads cMAX_VER_STRING_LENGTH boot version bytes and turns each one into a character. It
        /// returns true only when the characters at positions 11 and 12 read RX. If the text is too
        /// short for that Substring, the call throws, and the catch-all turns this into false.
        /// </summary>
        private bool checkTarget()
        {
            bool result = false;
            Byte[] bootVersionInfo = new Byte[(Int16)CTL_CODE.RX_BOOT_VER_SIZE];
            string strBootVersion = null;
            try
            {
                if (ECmd.CmdMainCpuBootVersionInfo(ref bootVersionInfo) == false)
                {
                    Log.LogErrorFunctionUpdate(ref LogInfo, "CmdMainCpuBootVersionInfo");
                    throw new DWXUpdaterException();
                }
                // Each byte becomes one character, so NUL padding stays in the string; only the
                // two-character slice is tested.
                for (int i = 0; i < bootVersionInfo.Length; i++)
                {
                    strBootVersion += (char)bootVersionInfo[i];
                }
                if ((strBootVersion != null) && (strBootVersion.Length >= 12) && (strBootVersion.Substring(11, 2) == "RX"))
                {
                    result = true;
                }
            }
            catch
            { }

            return result;
        }

        /// <summary>
        /// Walks each write page together with its read-back twin. Addresses must match first, then
        /// bytes 0 to readData[i].size - 1 must match. The first mismatch is logged with its page
        /// and byte index and returns false. readData must have at least writeData.Length entries,
        /// which each caller ensures by resizing.
        /// </summary>
        private bool verifyData(RomData[] writeData, RomData[] readData, string strMsg)
        {
            bool result = false;

            //---IncProgressStep
            ProgressBar.IncProgressStep(ref GVar.sProgressStep, totalStep);

            //---Start ProgressBar
            ProgressBar.StartProgressBar(CProgressBar.BAR_NORMAL);
            try
            {
                for (int i = 0; i < writeData.Length; i++)
                {
                    // An address mismatch means the pages were paired wrongly, so the data bytes
                    // are not compared at all.
                    if (writeData[i].address != readData[i].address)
                    {
                        Log.WriteLog(LogInfo, GVar.LogMode, "verify : missmatch : RomData[" + i.ToString() + "]");
                        throw new DWXUpdaterException();
                    }
                    for (int j = 0; j <= (readData[i].size - 1); j++)
                    {
                        Application.DoEvents();

                        if (writeData[i].data[j] != readData[i].data[j])
                        {
                            Log.WriteLog(LogInfo, GVar.LogMode, "verify : missmatch : RomData[" + i.ToString() + "].data[" + j.ToString() + "]");
                            throw new DWXUpdaterException();
                        }
                    }

                    ProgressBar.SetProgressBarValue(i * 100 / writeData.Length);
                }
                result = true;
            }
            catch (DWXUpdaterException)
            { }

            return result;
        }

        /// <summary>
        /// Counts as a pass unless a serial number can be read and differs from target.serialNum. A
        /// masked serial (***** or ------), a failed UDP request, a failed connect or a failed
        /// serial read all pass. The check fails when GetPortNum fails, when the read value is at
        /// or above cSERIAL_NUM_DISP_MAX_VAL, or when its six-digit text differs. A failure sets
        /// pErrCode to er_IllegalDevice.
        /// </summary>
        private bool UpdateEtherFinalDeviceCheck(DeviceInfo target, DWXConfigurations config, ref errCode pErrCode)
        {
            bool result = false;
            int commandPortNumber = 0;
            int udpPortNumber = 0;
            byte[] SendResult = new byte[1000];
            byte[] snBuffer = new byte[4];
            int intsn;
            System.Net.IPAddress ipAddress = target.ipAddress;

            try
            {
                if (CSub.GetPortNum(config.deviceType, ref commandPortNumber, ref udpPortNumber) == false)
                    throw new DWXUpdaterException();

                if (target.serialNum == "*****" || target.serialNum == "------")
                {
                    // result is set before the throw, so leaving through the catch still counts as
                    // a pass.
                    result = true;
                    throw new DWXUpdaterException();
                }

                if (ECmd.CmdUdpConnectionRequest(ipAddress, udpPortNumber, ref SendResult) == false)
                {
                    result = true;
                    throw new DWXUpdaterException();
                }
                if (Ether.ConnectTarget(commandPortNumber, ipAddress, ref pErrCode) == false)
                {
                    result = true;
                    throw new DWXUpdaterException();
                }

                if ((ECmd.CmdReadSerialNumber(ref snBuffer) == true) && (snBuffer != null))
                {
                    // BitConverter reads the four bytes in the machine's byte order. On a
                    // little-endian PC, 0x39 0x30 0x00 0x00 gives 12345, which D6 formats as
                    // 012345 for the comparison.
                    intsn = BitConverter.ToInt32(snBuffer, 0);
                    if (intsn < Constant.cSERIAL_NUM_DISP_MAX_VAL)
                    {
                        if (target.serialNum == intsn.ToString("D6"))
                        {
                            result = true;
                        }
                    }
                }
                else
                {
                    result = true;
                }
            }
            catch { }
            finally
            {
                // The connection for this check is closed on every path, and the update later
                // connects again on config.port.
                Ether.DisconnectTarget();
            }


            if (result == false)
            {
                pErrCode = errCode.er_IllegalDevice;
            }

            return result;
        }
    }
}
