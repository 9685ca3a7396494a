/*
 * Runs a full firmware update of a USB-connected receiver or transmitter over a serial port. It
 * checks the device, indexes the package files and reads the installed date codes, then writes the
 * channel plan, main CPU, FPGA and RM CPU images in that order and reboots the main CPU. The two
 * update entry points share the private step methods, and most of those open the port themselves
 * and close it in a finally block, so the port is closed between steps. The totalStep field and
 * GVar.sProgressStep carry the progress count across all steps, and every step updates the LogInfo
 * field by reference. Step methods return false on failure, usually after setting the errCode
 * passed by reference, and the entry points turn that into a DWXUpdaterException caught at their
 * end.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace Sony.PelraVia.DWX.Updater
{
    /// <summary>
    /// Holds one set of serial, command, timer, progress and registry helpers bound to the form
    /// given at construction. totalStep and LogInfo are instance fields that every step reads and
    /// writes, so two updates running on one instance would share them.
    /// </summary>
    internal class CUsbUpdate
    {
        /// <summary>
        /// Package helper used by every image step: CheckPackage validates the package path before
        /// each step opens its encrypted entry, and the parse methods turn that entry into page
        /// arrays.
        /// </summary>
        private CFile CFile = new CFile();
        private CLog Log = new CLog();

        private CTimer Tim;
        private CProgressBar ProgressBar;
        private CSerialPort SerialPort;
        private CUsbCommand UsbCommand;
        private CRegistry Registry;
        /// <summary>
        /// Denominator for every IncProgressStep call. Each entry point resets it to its INIT
        /// constant and adds the step constant for each image found in the package, and
        /// reWriteMainCPU adds 4 more when the main CPU has to be rewritten before the destination
        /// can be read.
        /// </summary>
        private ushort totalStep;
        /// <summary>
        /// Log record filled by LogInit_Usb at the start of an update and passed by reference to
        /// the Log calls, so the steps add their method names, states and the destination code to
        /// the same record.
        /// </summary>
        private LogInformation LogInfo;

        /// <summary>
        /// Builds all form-bound helpers from the same form; CFile and Log are created by the field
        /// initialisers instead because they take no form.
        /// </summary>
        public CUsbUpdate(mainForm Form)
        {
            ProgressBar = new CProgressBar(Form);
            SerialPort = new CSerialPort(Form);
            UsbCommand = new CUsbCommand(Form);
            Tim = new CTimer(Form);
            Registry = new CRegistry(Form);
        }

        /// <summary>
        /// Returns true only when the device check, package indexing, destination lookup, every
        /// image step and the final reset all succeed. The first failing step stops the rest, so
        /// images written before it stay written. pErrCode starts as noError and ends with whatever
        /// the failing step stored.
        /// </summary>
        public bool UpdateUsbRxModel(DeviceInfo target, string pkgFilePath, DWXConfigurations config, UpdateFile[] updateFile, UpdateFile[] chPlanFile, ref errCode pErrCode)
        {
            bool bResult = false;
            pErrCode = errCode.noError;
            byte shimuke = 0;
            short i = 0;
            // Each index keeps cFILE_INDEX_INITIAL_VAL until the loop below finds its target,
            // which is how a missing image or channel plan is detected later.
            short mainCpuFlle = Constant.cFILE_INDEX_INITIAL_VAL;
            short rmCpuFile = Constant.cFILE_INDEX_INITIAL_VAL;
            short fpgaFile = Constant.cFILE_INDEX_INITIAL_VAL;
            short chPlanIndex = Constant.cFILE_INDEX_INITIAL_VAL;
            // One-element start buffer. getDestination fills it by reference, and
            // SearchChannelPlanFileIndex hands it to checkDestination_V1 as the list of band-code
            // addresses.
            int[] readAdr = new int[1];
            DateCode s_dateCode = new DateCode();

            // The progress total starts from the model's base steps on each run; the file loop and
            // reWriteMainCPU add to it before any step advances GVar.sProgressStep.
            totalStep = Constant.cUPDATE_STEP_USB_RX_INIT;
            GVar.sProgressStep = 0;


            try
            {
                // The log record is initialised before the device check, but the log itself is
                // only started when that check fails or after the date codes are read.
                Log.LogInit_Usb(ref LogInfo, config, target);

                if (false == UpdateUsbFinalDeviceCheck(target, config, ref pErrCode))
                {
                    Log.StartLog(LogInfo, config, GVar.LogMode);
                    Log.LogErrorFunctionUpdate(ref LogInfo, "CheckProductId");
                    throw new DWXUpdaterException();
                }

                // コンフィグとpackage記載の接続先および製品情報のチェック
                i = 0;
                // Index cFILE_INDEX_INITIAL_VAL means that target has not been found yet. When FPGA, FPGA1 and FPGA2
                // all appear, the last one listed wins.
                foreach (UpdateFile myData in updateFile)
                {
                    // Target names are compared exactly and case-sensitively; any other target in
                    // the package is ignored and adds no progress steps.
                    if (myData.target == "CPU")
                    {
                        mainCpuFlle = i;
                        totalStep += Constant.cUPDATE_STEP_USB_RX_MAIN;
                    }
                    else if (myData.target == "RM")
                    {
                        rmCpuFile = i;
                        totalStep += Constant.cUPDATE_STEP_USB_RX_RM;
                    }
                    else if (myData.target == "FPGA" || myData.target == "FPGA1" || myData.target == "FPGA2")
                    {
                        fpgaFile = i;
                        totalStep += Constant.cUPDATE_STEP_USB_RX_FPGA;
                    }

                    i++;
                }

                // Every image is written below, so a package without one is refused before any image
                // is written.
                if (mainCpuFlle == Constant.cFILE_INDEX_INITIAL_VAL || rmCpuFile == Constant.cFILE_INDEX_INITIAL_VAL || fpgaFile == Constant.cFILE_INDEX_INITIAL_VAL)
                {
                    pErrCode = errCode.er_InvalidPackageFile;
                    throw new DWXUpdaterException();
                }


                // Closes any port left open by the device check so that getDestination can open it
                // afresh.
                SerialPort.PortClose();
                ProgressBar.ControlBarStyleProgressBar(CConstant.CProgressBar.STEP_DOING);

                // Mode check
                i = 0;
                // The first channel-plan file supplies both the start address and the format
                // version used for all files; an empty chPlanFile raises IndexOutOfRangeException
                // here, which the generic catch logs. On success getDestination leaves the port
                // open, and the destination reads below use it.
                if (true == getDestination(target.comPort, config, chPlanFile[0].startAddress, ref readAdr))
                {
                    switch (chPlanFile[0].formatVersion)
                    {
                        case Constant.cCHECK_DEST_V3:
                            // Format 3 reads a single destination byte from the page after
                            // startAddress, and stores the device's channel-plan date code into
                            // s_dateCode.chPlan for the skip test further down.
                            if (true == checkDestination(config, chPlanFile[0], ref shimuke, ref s_dateCode.chPlan))
                            {
                                // Parsing example: a shimukeCode of 0x1A becomes 1A and parses as
                                // 26, so it matches when the device returned that byte. A code
                                // that is not valid hex throws FormatException, which the generic
                                // catch handles; i counts file positions from the 0 set before the
                                // mode check.
                                foreach (UpdateFile myData in chPlanFile)
                                {
                                    // Picks the first file whose hex destination code equals the
                                    // code read from the device. When none matches, chPlanIndex
                                    // stays cFILE_INDEX_INITIAL_VAL and the update fails.
                                    if (shimuke == Convert.ToByte(myData.shimukeCode.Replace("0x", "").Trim(), 16))
                                    { //main-cpu formatのshimuke指定あり
                                        chPlanIndex = i;
                                        break;
                                    }

                                    i++;
                                }

                                // Recorded for the log in two-digit upper-case hex, so a byte of
                                // 26 is written as 0x1A, whether or not a file matched.
                                LogInfo.shimuke = "0x" + shimuke.ToString("X2");
                                break;
                            }
                            else
                            {
                                Log.LogErrorFunctionUpdate(ref LogInfo, "checkDestination");
                                pErrCode = errCode.er_TerminatedDuringUpdating;
                                throw new DWXUpdaterException();
                            }
                        case Constant.cCHECK_DEST_V1:
                        case Constant.cCHECK_DEST_V2:
                        case Constant.cCHECK_DEST_V4:
                            // Formats 1, 2 and 4 match on band codes and a band-block byte
                            // instead. A false result means no file matched and leaves pErrCode as
                            // it was, while a failed device read throws from inside the search
                            // with er_TerminatedDuringUpdating already set.
                            if (SearchChannelPlanFileIndex(config, chPlanFile, readAdr, ref s_dateCode, ref chPlanIndex, ref pErrCode) == true)
                            {
                                break;
                            }
                            else
                            {
                                throw new DWXUpdaterException();
                            }
                        // An unknown format version picks no file, so chPlanIndex stays at its
                        // initial value and the check after this block fails the update.
                        default:
                            break;
                    }
                }
                else
                {
                    // The destination is unreadable, so the main CPU image is written first and
                    // the read is retried once. The port is closed and the bar reset because
                    // updateMainCPU opens the port itself and drives the bar through its own
                    // steps.
                    SerialPort.PortClose();
                    ProgressBar.SetProgressBarValue(CConstant.CProgressBar.ED_MIN);
                    // mainCpuFlle is valid here because the package check above has already
                    // refused any package without a CPU image.
                    if (reWriteMainCPU(pkgFilePath, updateFile[mainCpuFlle], config, target.comPort, ref pErrCode, s_dateCode) == false)
                    {
                        throw new DWXUpdaterException();
                    }

                    // Second and last attempt. The same format switch runs on its result, with i
                    // still 0 because the first switch was never entered.
                    if (getDestination(target.comPort, config, chPlanFile[0].startAddress, ref readAdr) == true)
                    {
                        switch (chPlanFile[0].formatVersion)
                        {
                            case Constant.cCHECK_DEST_V3:
                                if (checkDestination(config, chPlanFile[0], ref shimuke, ref s_dateCode.chPlan) == true)
                                {
                                    foreach (UpdateFile myData in chPlanFile)
                                    {
                                        if (shimuke == Convert.ToByte(myData.shimukeCode.Replace("0x", "").Trim(), 16))
                                        { //main-cpu formatのshimuke指定あり
                                            chPlanIndex = i;
                                            break;
                                        }

                                        i++;
                                    }

                                    LogInfo.shimuke = "0x" + shimuke.ToString("X2");
                                    break;
                                }
                                else
                                {
                                    Log.LogErrorFunctionUpdate(ref LogInfo, "checkDestination");
                                    pErrCode = errCode.er_TerminatedDuringUpdating;
                                    throw new DWXUpdaterException();
                                }
                            case Constant.cCHECK_DEST_V1:
                            case Constant.cCHECK_DEST_V2:
                            case Constant.cCHECK_DEST_V4:
                                if (SearchChannelPlanFileIndex(config, chPlanFile, readAdr, ref s_dateCode, ref chPlanIndex, ref pErrCode) == true)
                                {
                                    break;
                                }
                                else
                                {
                                    throw new DWXUpdaterException();
                                }
                            default:
                                break;
                        }
                    }
                    else
                    {
                        // A second unreadable destination ends the update after the main CPU has
                        // already been rewritten.
                        pErrCode = errCode.er_TerminatedDuringUpdating;
                        throw new DWXUpdaterException();
                    }
                }

                // No channel plan of the package has the device's destination code.
                if (chPlanIndex == Constant.cFILE_INDEX_INITIAL_VAL)
                {
                    throw new DWXUpdaterException();
                }

                // Closes the port still open from getDestination; getDateCode opens it again and
                // closes it in its own finally.
                SerialPort.PortClose();

                // Fills the main, RM and FPGA date codes, while s_dateCode.chPlan was already set
                // by the destination read. A read that fails leaves its field unchanged, and the
                // flow goes on whatever this returns.
                getDateCode(config, ref s_dateCode, target.comPort, ref pErrCode);

                // The log starts only now so that the date codes can be written into it before the
                // first image step.
                Log.StartLog(LogInfo, config, GVar.LogMode);
                Log.WriteLog_DateCode(s_dateCode, LogInfo, GVar.LogMode);

                Log.LogMethodUpdate(ref LogInfo, Properties.Resources.UPDATE_MSG_TYPE_CH_PLAN, false);
                // Write rule shared by all four images: FORCE_ON always writes, FORCE_OFF writes
                // only when the device's date code differs from the package file's dateVersion,
                // and any other force value takes the skip branch. Skipping still advances
                // progress by that image's step constant in one call.
                if ((CConstant.CItemOption.FORCE_ON == config.force) || ((CConstant.CItemOption.FORCE_OFF == config.force) && (s_dateCode.chPlan != chPlanFile[chPlanIndex].dateVersion)))
                {
                    if (updateChannelPlan(pkgFilePath, chPlanFile[chPlanIndex], config, target.comPort, ref pErrCode) == false)
                    {
                        throw new DWXUpdaterException();
                    }
                }
                else
                {
                    Log.LogStateUpdate(ref LogInfo, "skip", true, pErrCode);
                    ProgressBar.IncProgressStep(ref GVar.sProgressStep, totalStep, Constant.cUPDATE_STEP_USB_RX_CHP);
                }

                Log.LogMethodUpdate(ref LogInfo, Properties.Resources.UPDATE_MSG_TYPE_MAIN_CPU, false);
                // When reWriteMainCPU already wrote the main CPU above and the date code read
                // afterwards equals the package's dateVersion, FORCE_OFF does not write it a
                // second time.
                if ((CConstant.CItemOption.FORCE_ON == config.force) || ((CConstant.CItemOption.FORCE_OFF == config.force) && (s_dateCode.mainCpu != updateFile[mainCpuFlle].dateVersion)))
                {
                    if (updateMainCPU(pkgFilePath, updateFile[mainCpuFlle], config, target.comPort, ref pErrCode, s_dateCode) == false)
                    {
                        throw new DWXUpdaterException();
                    }
                }
                else
                {
                    Log.LogStateUpdate(ref LogInfo, "skip", true, pErrCode);
                    ProgressBar.IncProgressStep(ref GVar.sProgressStep, totalStep, Constant.cUPDATE_STEP_USB_RX_MAIN);
                }

                Log.LogMethodUpdate(ref LogInfo, Properties.Resources.UPDATE_MSG_TYPE_FPGA, false);
                // updateFPGA re-reads the package and opens its own port; its date comparison uses
                // s_dateCode.fpga, which getDateCode read before any image was written.
                if ((CConstant.CItemOption.FORCE_ON == config.force) || ((CConstant.CItemOption.FORCE_OFF == config.force) && (s_dateCode.fpga != updateFile[fpgaFile].dateVersion)))
                {
                    if (updateFPGA(pkgFilePath, updateFile[fpgaFile], config, target.comPort, ref pErrCode) == false)
                    {
                        throw new DWXUpdaterException();
                    }
                }
                else
                {
                    Log.LogStateUpdate(ref LogInfo, "skip", true, pErrCode);
                    ProgressBar.IncProgressStep(ref GVar.sProgressStep, totalStep, Constant.cUPDATE_STEP_USB_RX_FPGA);
                }

                Log.LogMethodUpdate(ref LogInfo, Properties.Resources.UPDATE_MSG_TYPE_RM_CPU, false);
                // The RM CPU is written after the main CPU step, so the main CPU version that
                // updateRmCPU reads from the device is the one on it at that point.
                if ((CConstant.CItemOption.FORCE_ON == config.force) || ((CConstant.CItemOption.FORCE_OFF == config.force) && (s_dateCode.rmCpu != updateFile[rmCpuFile].dateVersion)))
                {
                    if (updateRmCPU(pkgFilePath, updateFile[rmCpuFile], config, target.comPort, ref pErrCode, s_dateCode) == false)
                    {
                        throw new DWXUpdaterException();
                    }
                }
                else
                {
                    Log.LogStateUpdate(ref LogInfo, "skip", true, pErrCode);
                    ProgressBar.IncProgressStep(ref GVar.sProgressStep, totalStep, Constant.cUPDATE_STEP_USB_RX_RM);
                }

                // The final reset runs even when every image was skipped, so a successful run ends
                // with the main CPU entering the boot loader and then applying.
                if (resetMainCPU(target.comPort, ref pErrCode) == false)
                {
                    throw new DWXUpdaterException();
                }

                bResult = true;
            }
            catch (DWXUpdaterException)
            {
                // Expected failures: the failing step already stored pErrCode, and the progress
                // value at the moment of failure is logged with it.
                Log.LogStateUpdate(ref LogInfo, "failure", true, pErrCode, ProgressBar.getProgressBarValue());
            }
            catch (Exception e)
            {
                // Any other exception, for example from parsing a hex destination code, has its
                // message kept in GVar.ErrMsg and written to the log; pErrCode keeps whatever
                // value it had.
                GVar.ErrMsg = e.Message;
                Log.LogStateUpdate(ref LogInfo, "failure", false, pErrCode, ProgressBar.getProgressBarValue());
                Log.WriteLog(LogInfo, GVar.LogMode, GVar.ErrMsg);
            }
            finally
            {
                // Runs on every path, so the port is closed and the log ended even after an
                // unexpected exception.
                SerialPort.PortClose();
                Log.EndLog(GVar.LogMode);
            }
            // The bar is set to its finished style whether the update succeeded or not; the
            // outcome is known only from the return value and pErrCode.
            ProgressBar.StartProgressBar(CConstant.CProgressBar.STEP_FINISH);

            return bResult;
        }
        /// <summary>
        /// Follows the receiver sequence with extra steps. For two device names it puts the device
        /// into USB update mode before the device check, reads the main and boot CPU versions,
        /// refuses versions that updateCheckVersion rejects unless forced, and leaves the mode
        /// again in finally. One other device name has its write protection released first, and a
        /// written channel plan is followed by the band check.
        /// </summary>
        public bool UpdateUsbTxModel(DeviceInfo target, string pkgFilePath, DWXConfigurations config, UpdateFile[] updateFile, UpdateFile[] chPlanFile, ref errCode pErrCode)
        {
            bool bResult = false;
            pErrCode = errCode.noError;
            byte shimuke = 0;
            short i = 0;
            short mainCpuFlle = Constant.cFILE_INDEX_INITIAL_VAL;
            short rmCpuFile = Constant.cFILE_INDEX_INITIAL_VAL;
            short fpgaFile = Constant.cFILE_INDEX_INITIAL_VAL;
            short chPlanIndex = Constant.cFILE_INDEX_INITIAL_VAL;
            int[] readAdr = new int[1];
            DateCode s_dateCode = new DateCode();

            totalStep = Constant.cUPDATE_STEP_USB_TX_INIT;
            GVar.sProgressStep = 0;

            try
            {
                Log.LogInit_Usb(ref LogInfo, config, target);

                // USB update mode is enabled before the device check for these two device names,
                // and the port is closed again afterwards so the check can reopen it.
                if ((CConstant.CTargetChargerType.DWT_B30 == config.deviceName) || (CConstant.CTargetChargerType.DWT_B03R == config.deviceName))
                {
                    SerialPort.PortClose();
                    if (true != SerialPort.PortOpen(target.comPort))
                    {
                        Log.LogErrorFunctionUpdate(ref LogInfo, "UsbUpdate:PortOpen");
                        pErrCode = errCode.er_TerminatedDuringUpdating;
                        throw new DWXUpdaterException();
                    }

                    if (UsbCommand.SubReadUsbUpdate(true) != true)
                    {
                        Log.LogErrorFunctionUpdate(ref LogInfo, "ReadUsbUpdate(ENABLE)");
                        pErrCode = errCode.er_TerminatedDuringUpdating;
                        throw new DWXUpdaterException();
                    }

                    SerialPort.PortClose();
                }

                if (false == UpdateUsbFinalDeviceCheck(target, config, ref pErrCode))
                {
                    Log.StartLog(LogInfo, config, GVar.LogMode);
                    Log.LogErrorFunctionUpdate(ref LogInfo, "CheckProductId");
                    throw new DWXUpdaterException();
                }

                // The port is reopened to read the main and boot CPU versions. Both are stored
                // with NUL padding and outer spaces removed, so 1.07 followed by NUL bytes becomes
                // 1.07.
                if ((CConstant.CTargetChargerType.DWT_B30 == config.deviceName) || (CConstant.CTargetChargerType.DWT_B03R == config.deviceName))
                {
                    SerialPort.PortClose();
                    if (true != SerialPort.PortOpen(target.comPort))
                    {
                        Log.LogErrorFunctionUpdate(ref LogInfo, "UsbUpdate:PortOpen");
                        pErrCode = errCode.er_TerminatedDuringUpdating;
                        throw new DWXUpdaterException();
                    }

                    string s_mainCpuVersion = "0";
                    // When a read fails, the field keeps the value the new DateCode started with;
                    // updateCheckVersion switches to its smaller table only when mainCpuNum is
                    // null.
                    if (UsbCommand.SubReadVersion((byte)CConstant.ContentsIndex.MainCPU, ref s_mainCpuVersion) == true)
                    {
                        s_dateCode.mainCpuNum = s_mainCpuVersion.Replace("\0", "").Trim();
                    }

                    string s_bootCpuVersion = "0";
                    if (UsbCommand.SubReadVersion((byte)CConstant.ContentsIndex.BootCPU, ref s_bootCpuVersion) == true)
                    {
                        s_dateCode.bootCpu = s_bootCpuVersion.Replace("\0", "").Trim();
                    }

                    SerialPort.PortClose();
                    // The version gate applies only under FORCE_OFF, so a forced update skips it;
                    // a rejection sets er_UnavailableVersionError before any image is written.
                    if ((config.force == CConstant.CItemOption.FORCE_OFF)
                        && !updateCheckVersion(config, s_dateCode))
                    {
                        pErrCode = errCode.er_UnavailableVersionError;
                        Log.LogErrorFunctionUpdate(ref LogInfo, "UnavailableVersionError");
                        Log.LogStateUpdate(ref LogInfo, "failure", false, pErrCode, ProgressBar.getProgressBarValue());
                        throw new DWXUpdaterException();
                    }
                }

                if (CConstant.CTargetChargerType.DWT_B01NI == config.deviceName)
                {
                    // B01NI専用　電源が入ったままのUSB Powerのみの場合、BBramにWriteProetectがかかったままで
                    // Readコマンドまでは通る、Writeが出来なくなり、想定外Powerが入ったままだと更新できない
                    // 対応としてDATEのR/W前に解除シーケンス発行
                    UsbCommand.ReleaseWriteProtect(target.comPort);
                }

                // コンフィグとpackage記載の接続先および製品情報のチェック
                i = 0;
                // Same indexing as the receiver update, but the transmitter step constants are
                // added to totalStep.
                foreach (UpdateFile myData in updateFile)
                {
                    if (myData.target == "CPU")
                    {
                        mainCpuFlle = i;
                        totalStep += Constant.cUPDATE_STEP_USB_TX_MAIN;
                    }
                    else if (myData.target == "RM")
                    {
                        rmCpuFile = i;
                        totalStep += Constant.cUPDATE_STEP_USB_TX_RM;
                    }
                    else if (myData.target == "FPGA" || myData.target == "FPGA1" || myData.target == "FPGA2")
                    {
                        fpgaFile = i;
                        totalStep += Constant.cUPDATE_STEP_USB_TX_FPGA;
                    }

                    i++;
                }

                // Every image is written below, so a package without one is refused before any image
                // is written.
                if (mainCpuFlle == Constant.cFILE_INDEX_INITIAL_VAL || rmCpuFile == Constant.cFILE_INDEX_INITIAL_VAL || fpgaFile == Constant.cFILE_INDEX_INITIAL_VAL)
                {
                    pErrCode = errCode.er_InvalidPackageFile;
                    throw new DWXUpdaterException();
                }

                SerialPort.PortClose();
                ProgressBar.ControlBarStyleProgressBar(CConstant.CProgressBar.STEP_DOING);

                // Mode check
                i = 0;
                // From here to the date-code read the flow matches the receiver update, including
                // the main CPU rewrite when the destination cannot be read.
                if (true == getDestination(target.comPort, config, chPlanFile[0].startAddress, ref readAdr))
                {
                    switch (chPlanFile[0].formatVersion)
                    {
                        case Constant.cCHECK_DEST_V3:
                            if (true == checkDestination(config, chPlanFile[0], ref shimuke, ref s_dateCode.chPlan))
                            {
                                foreach (UpdateFile myData in chPlanFile)
                                {
                                    if (shimuke == Convert.ToByte(myData.shimukeCode.Replace("0x", "").Trim(), 16))
                                    { //main-cpu formatのshimuke指定あり
                                        chPlanIndex = i;
                                        break;
                                    }

                                    i++;
                                }

                                LogInfo.shimuke = "0x" + shimuke.ToString("X2");
                                break;
                            }
                            else
                            {
                                Log.LogErrorFunctionUpdate(ref LogInfo, "checkDestination");
                                pErrCode = errCode.er_TerminatedDuringUpdating;
                                throw new DWXUpdaterException();
                            }
                        case Constant.cCHECK_DEST_V1:
                        case Constant.cCHECK_DEST_V2:
                        case Constant.cCHECK_DEST_V4:
                            if (SearchChannelPlanFileIndex(config, chPlanFile, readAdr, ref s_dateCode, ref chPlanIndex, ref pErrCode) == true)
                            {
                                break;
                            }
                            else
                            {
                                throw new DWXUpdaterException();
                            }
                        default:
                            break;
                    }
                }
                else
                {
                    SerialPort.PortClose();
                    ProgressBar.SetProgressBarValue(CConstant.CProgressBar.ED_MIN);
                    if (reWriteMainCPU(pkgFilePath, updateFile[mainCpuFlle], config, target.comPort, ref pErrCode, s_dateCode) == false)
                    {
                        throw new DWXUpdaterException();
                    }

                    if (getDestination(target.comPort, config, chPlanFile[0].startAddress, ref readAdr) == true)
                    {
                        switch (chPlanFile[0].formatVersion)
                        {
                            case Constant.cCHECK_DEST_V3:
                                if (checkDestination(config, chPlanFile[0], ref shimuke, ref s_dateCode.chPlan) == true)
                                {
                                    foreach (UpdateFile myData in chPlanFile)
                                    {
                                        if (shimuke == Convert.ToByte(myData.shimukeCode.Replace("0x", "").Trim(), 16))
                                        { //main-cpu formatのshimuke指定あり
                                            chPlanIndex = i;
                                            break;
                                        }

                                        i++;
                                    }

                                    LogInfo.shimuke = "0x" + shimuke.ToString("X2");
                                    break;
                                }
                                else
                                {
                                    Log.LogErrorFunctionUpdate(ref LogInfo, "checkDestination");
                                    pErrCode = errCode.er_TerminatedDuringUpdating;
                                    throw new DWXUpdaterException();
                                }
                            case Constant.cCHECK_DEST_V1:
                            case Constant.cCHECK_DEST_V2:
                            case Constant.cCHECK_DEST_V4:
                                if (SearchChannelPlanFileIndex(config, chPlanFile, readAdr, ref s_dateCode, ref chPlanIndex, ref pErrCode) == true)
                                {
                                    break;
                                }
                                else
                                {
                                    throw new DWXUpdaterException();
                                }
                            default:
                                break;
                        }
                    }
                    else
                    {
                        pErrCode = errCode.er_TerminatedDuringUpdating;
                        throw new DWXUpdaterException();
                    }
                }

                // No channel plan of the package has the device's destination code.
                if (chPlanIndex == Constant.cFILE_INDEX_INITIAL_VAL)
                {
                    throw new DWXUpdaterException();
                }

                SerialPort.PortClose();

                getDateCode(config, ref s_dateCode, target.comPort, ref pErrCode);

                Log.StartLog(LogInfo, config, GVar.LogMode);
                Log.WriteLog_DateCode(s_dateCode, LogInfo, GVar.LogMode);

                Log.LogMethodUpdate(ref LogInfo, Properties.Resources.UPDATE_MSG_TYPE_CH_PLAN, false);
                if ((CConstant.CItemOption.FORCE_ON == config.force) || ((CConstant.CItemOption.FORCE_OFF == config.force) && (s_dateCode.chPlan != chPlanFile[chPlanIndex].dateVersion)))
                {
                    if (updateChannelPlan(pkgFilePath, chPlanFile[chPlanIndex], config, target.comPort, ref pErrCode) == false)
                    {
                        throw new DWXUpdaterException();
                    }

                    // Channel Planの更新後にDestinationのBandとOUT LevelのBandが一致しているかをチェック
                    if (checkBandcodeAndDestination((byte)config.deviceType, target.comPort, ref pErrCode) == false)
                    {
                        throw new DWXUpdaterException();
                    }
                }
                else
                {
                    Log.LogStateUpdate(ref LogInfo, "skip", true, pErrCode);
                    ProgressBar.IncProgressStep(ref GVar.sProgressStep, totalStep, Constant.cUPDATE_STEP_USB_TX_CHP);
                }

                Log.LogMethodUpdate(ref LogInfo, Properties.Resources.UPDATE_MSG_TYPE_MAIN_CPU, false);
                if ((CConstant.CItemOption.FORCE_ON == config.force) || ((CConstant.CItemOption.FORCE_OFF == config.force) && (s_dateCode.mainCpu != updateFile[mainCpuFlle].dateVersion)))
                {
                    if (updateMainCPU(pkgFilePath, updateFile[mainCpuFlle], config, target.comPort, ref pErrCode, s_dateCode) == false)
                    {
                        throw new DWXUpdaterException();
                    }
                }
                else
                {
                    Log.LogStateUpdate(ref LogInfo, "skip", true, pErrCode);
                    ProgressBar.IncProgressStep(ref GVar.sProgressStep, totalStep, Constant.cUPDATE_STEP_USB_TX_MAIN);
                }

                Log.LogMethodUpdate(ref LogInfo, Properties.Resources.UPDATE_MSG_TYPE_FPGA, false);
                if ((CConstant.CItemOption.FORCE_ON == config.force) || ((CConstant.CItemOption.FORCE_OFF == config.force) && (s_dateCode.fpga != updateFile[fpgaFile].dateVersion)))
                {
                    if (updateFPGA(pkgFilePath, updateFile[fpgaFile], config, target.comPort, ref pErrCode) == false)
                    {
                        throw new DWXUpdaterException();
                    }
                }
                else
                {
                    Log.LogStateUpdate(ref LogInfo, "skip", true, pErrCode);
                    ProgressBar.IncProgressStep(ref GVar.sProgressStep, totalStep, Constant.cUPDATE_STEP_USB_TX_FPGA);
                }

                Log.LogMethodUpdate(ref LogInfo, Properties.Resources.UPDATE_MSG_TYPE_RM_CPU, false);
                if ((CConstant.CItemOption.FORCE_ON == config.force) || ((CConstant.CItemOption.FORCE_OFF == config.force) && (s_dateCode.rmCpu != updateFile[rmCpuFile].dateVersion)))
                {
                    if (updateRmCPU(pkgFilePath, updateFile[rmCpuFile], config, target.comPort, ref pErrCode, s_dateCode) == false)
                    {
                        throw new DWXUpdaterException();
                    }
                }
                else
                {
                    Log.LogStateUpdate(ref LogInfo, "skip", true, pErrCode);
                    ProgressBar.IncProgressStep(ref GVar.sProgressStep, totalStep, Constant.cUPDATE_STEP_USB_TX_RM);
                }

                if (resetMainCPU(target.comPort, ref pErrCode) == false)
                {
                    throw new DWXUpdaterException();
                }

                bResult = true;
            }
            catch (DWXUpdaterException)
            {
                Log.LogStateUpdate(ref LogInfo, "failure", true, pErrCode, ProgressBar.getProgressBarValue());
            }
            catch (Exception e)
            {
                GVar.ErrMsg = e.Message;
                Log.LogStateUpdate(ref LogInfo, "failure", false, pErrCode, ProgressBar.getProgressBarValue());
                Log.WriteLog(LogInfo, GVar.LogMode, GVar.ErrMsg);
            }
            finally
            {
                // Switching out of USB update mode runs whether the update succeeded or failed. It
                // first waits for the port, because the device may still be restarting.
                // A failure there fails the update, and the port is still closed and the log ended.
                if ((CConstant.CTargetChargerType.DWT_B30 == config.deviceName) || (CConstant.CTargetChargerType.DWT_B03R == config.deviceName))
                {
                    try
                    {
                        // waitComPort first waits out its timer cycles so the device can come
                        // back, and returns with the port open; that port is then closed and
                        // reopened before the mode is switched off.
                        if (waitComPort(target.comPort, ref pErrCode) != true)
                        {
                            pErrCode = errCode.er_CommunicationError;
                            Log.LogErrorFunctionUpdate(ref LogInfo, "waitComPort");
                            Log.LogStateUpdate(ref LogInfo, "failure", false, pErrCode, ProgressBar.getProgressBarValue());
                            throw new DWXUpdaterException();
                        }

                        SerialPort.PortClose();

                        if (true != SerialPort.PortOpen(target.comPort))
                        {
                            Log.LogErrorFunctionUpdate(ref LogInfo, "UsbUpdate:PortOpen");
                            pErrCode = errCode.er_TerminatedDuringUpdating;
                            throw new DWXUpdaterException();
                        }

                        if (UsbCommand.SubReadUsbUpdate(false) != true)
                        {
                            Log.LogErrorFunctionUpdate(ref LogInfo, "UsbUpdate(DISABLE)");
                            pErrCode = errCode.er_TerminatedDuringUpdating;
                            throw new DWXUpdaterException();
                        }

                        SerialPort.PortClose();
                    }
                    catch (DWXUpdaterException)
                    {
                        // A failure while leaving USB update mode turns an otherwise successful
                        // update into a false result, with pErrCode holding the code set above.
                        bResult = false;
                    }

                }

                // Closes the port whichever branch ran, and ends the log after the mode switch so
                // that its errors are still recorded.
                SerialPort.PortClose();
                Log.EndLog(GVar.LogMode);
            }
            ProgressBar.StartProgressBar(CConstant.CProgressBar.STEP_FINISH);

            return bResult;
        }

        /// <summary>
        /// Opens the port, reads the installed date codes into dateCode and closes the port in
        /// finally. TX_RX and DUAL_CHARGE devices read the main CPU date with the date-version
        /// command, RX uses the version read for the main CPU index, and other device types leave
        /// mainCpu unchanged; RM and FPGA are read for every type. Returns false only when the port
        /// cannot be opened, and pErrCode then ends as er_TerminatedDuringUpdating, replacing the
        /// er_CommunicationError set first.
        /// </summary>
        private bool getDateCode(DWXConfigurations config, ref DateCode dateCode, string portName, ref errCode pErrCode)
        {
            bool bResult = false;
            string d_version = "";

            try
            {
                if (SerialPort.PortOpen(portName) != true)
                {
                    pErrCode = errCode.er_CommunicationError;
                    Log.LogErrorFunctionUpdate(ref LogInfo, "PortOpen");
                    throw new DWXUpdaterException();
                }

                if ((config.deviceType == CConstant.CTargetDeviceType.TX_RX) || (config.deviceType == CConstant.CTargetDeviceType.DUAL_CHARGE))
                {
                    if (UsbCommand.SubReadDateVersionForDWT(ref d_version) == true)
                    {
                        dateCode.mainCpu = d_version.Replace("\0", "").Trim();
                    }
                }
                else if (config.deviceType == CConstant.CTargetDeviceType.RX)
                {
                    if (UsbCommand.SubReadVersion((byte)CConstant.ContentsIndex.MainCPU, ref d_version) == true)
                    {
                        dateCode.mainCpu = d_version.Replace("\0", "").Trim();
                    }
                }

                // d_version is reused by all reads; a failed read leaves its field unchanged and
                // does not stop the remaining reads.
                if (UsbCommand.SubReadVersion((byte)CConstant.ContentsIndex.RmCPU, ref d_version) == true)
                {
                    dateCode.rmCpu = d_version.Replace("\0", "").Trim();
                }

                if (UsbCommand.SubReadVersion((byte)CConstant.ContentsIndex.FPGA, ref d_version) == true)
                {
                    dateCode.fpga = d_version.Replace("\0", "").Trim();
                }

                bResult = true;
            }
            catch (DWXUpdaterException)
            {
                pErrCode = errCode.er_TerminatedDuringUpdating;
            }
            finally
            {
                SerialPort.PortClose();
            }
            return bResult;
        }

        /// <summary>
        /// Writes the channel plan only when it differs from what the device holds. It checks the
        /// package, parses the encrypted text entry into pages of EEPINFO_EEPSIZE bytes, opens the
        /// port, reads the same number of pages from targetFile.startAddress and compares them byte
        /// by byte. Only text entries (filetype YES) are accepted. Advances the shared progress
        /// count twice and also returns true when the write is skipped because the contents match.
        /// </summary>
        private bool updateChannelPlan(string pkgFilePath, UpdateFile targetFile, DWXConfigurations config, string portName, ref errCode pErrCode)
        {
            bool bResult = false;
            RomData[] readResource = new RomData[1];
            RomData[] channelPlanRom = new RomData[1];

            string readData = null;
            int chPlanSize = CConstant.ChannelPlan.EEPINFO_EEPSIZE;

            try
            {
                if (this.CFile.CheckPackage(pkgFilePath) == false)
                {
                    pErrCode = errCode.er_InvalidPackageFile;
                    throw new DWXUpdaterException();
                }

                if (targetFile.filetype == CConstant.YES)
                {
                    // channelplanデータの取得
                    if (!this.CFile.OpenEncryptedTextFile(pkgFilePath, targetFile.fileName, ref readData))
                    {
                        Log.LogErrorFunctionUpdate(ref LogInfo, "OpenEncryptedTextFile");
                        pErrCode = errCode.er_InvalidPackageFile;
                        throw new DWXUpdaterException();
                    }

                    // Only the first page is sized before parsing. ChannelPlanData may grow the
                    // array by reference, and readResource is then resized to the same page count
                    // so that the read and the compare cover the same pages.
                    channelPlanRom[0].Initialize(chPlanSize);
                    if (!this.CFile.ChannelPlanData(readData, targetFile, ref channelPlanRom, config))
                    {
                        Log.LogErrorFunctionUpdate(ref LogInfo, "ChannelPlanData");
                        pErrCode = errCode.er_InvalidPackageFile;
                        throw new DWXUpdaterException();
                    }
                    Array.Resize(ref readResource, channelPlanRom.Length);
                }
                else
                {
                    pErrCode = errCode.er_InvalidPackageFile;
                    throw new DWXUpdaterException();
                }


                if (SerialPort.PortOpen(portName) != true)
                {
                    Log.LogErrorFunctionUpdate(ref LogInfo, "PortOpen");
                    pErrCode = errCode.er_CommunicationError;
                    throw new DWXUpdaterException();
                }

                //リード
                for (int i = 0; i < readResource.Length; i++)
                {
                    // Every page buffer, including those added by the resize, is initialised
                    // before the device read fills it.
                    readResource[i].Initialize(chPlanSize);
                }
                ProgressBar.IncProgressStep(ref GVar.sProgressStep, totalStep);
                ProgressBar.StartProgressBar(CConstant.CProgressBar.STEP_FINISH);

                Log.LogMethodUpdate(ref LogInfo, "ChannelPlan Read", true);
                if (readChannelPlan(config, targetFile.startAddress, ref readResource) != true)
                {
                    Log.LogErrorFunctionUpdate(ref LogInfo, "readChannelPlan");
                    pErrCode = errCode.er_TerminatedDuringUpdating;
                    throw new DWXUpdaterException();
                }
                Log.LogStateUpdate(ref LogInfo, "success", true, pErrCode);


                Log.LogMethodUpdate(ref LogInfo, "ChannelPlan Write", false);
                //ライト
                ProgressBar.IncProgressStep(ref GVar.sProgressStep, totalStep);
                // compareBuffer takes the package pages first and the device pages second, and
                // returns true only when every byte matches, so the write runs only on a
                // difference; a skipped write is logged as skip and still counts as success.
                if (!compareBuffer(config.deviceType, channelPlanRom, readResource))
                {
                    ProgressBar.StartProgressBar(CConstant.CProgressBar.STEP_FINISH);
                    if (true != writeChannelPlan(channelPlanRom, config.deviceType))
                    {
                        Log.LogErrorFunctionUpdate(ref LogInfo, "writeChannelPlan");
                        pErrCode = errCode.er_TerminatedDuringUpdating;
                        throw new DWXUpdaterException();
                    }
                    Log.LogStateUpdate(ref LogInfo, "success", true, pErrCode);
                }
                else
                {
                    Log.LogStateUpdate(ref LogInfo, "skip", false, pErrCode);
                }
                bResult = true;
            }
            catch (DWXUpdaterException)
            {

            }
            finally
            {
                SerialPort.PortClose();
            }
            return bResult;
        }

        /// <summary>
        /// Parses the FPGA configuration from the package into pages, opens the port, checks the
        /// flash type, erases the configuration flash in bulk or by sector, and then sends the
        /// pages from last to first. Binary entries (filetype NO) go through the rpd parser and
        /// text entries (filetype YES) through the hex parser. Advances the shared progress count
        /// twice and writes the log in finally on both outcomes.
        /// </summary>
        private bool updateFPGA(string pkgFilePath, UpdateFile targetFile, DWXConfigurations config, string portName, ref errCode pErrCode)
        {
            bool bResult = false;
            RomData[] fpgaRom = new RomData[1];
            int fpgaRomExtent = CConstant.EXTENT_MEMBERINFO;

            short flashType = 0;

            try
            {
                if (this.CFile.CheckPackage(pkgFilePath) == false)
                {
                    pErrCode = errCode.er_InvalidPackageFile;
                    throw new DWXUpdaterException();
                }
                // The first page is sized to EXTENT_MEMBERINFO; the parsers fill fpgaRom by
                // reference and may add pages.
                fpgaRom[0].Initialize(fpgaRomExtent);

                // FpgaCfgCreate
                if (targetFile.filetype == CConstant.NO)
                {
                    // Fのファイルはバイナリ　要求パッケージファイルを展開し指定のバイナリファイル名から結合
                    byte[] buffer = null;
                    if (this.CFile.OpenEncryptedBinaryFile(pkgFilePath, targetFile.fileName, ref buffer) != true)
                    {
                        Log.LogErrorFunctionUpdate(ref LogInfo, "OpenEncryptedBinaryFile");
                        pErrCode = errCode.er_InvalidPackageFile;
                        throw new DWXUpdaterException();
                    }
                    if (!this.CFile.FpgaCfgDataRpd(buffer, ref fpgaRom))
                    {
                        Log.LogErrorFunctionUpdate(ref LogInfo, "FpgaCfgDataRpd");
                        pErrCode = errCode.er_InvalidPackageFile;
                        throw new DWXUpdaterException();
                    }
                }
                else if (targetFile.filetype == CConstant.YES)
                {
                    string buffer = null;
                    if (this.CFile.OpenEncryptedTextFile(pkgFilePath, targetFile.fileName, ref buffer) != true)
                    {
                        Log.LogErrorFunctionUpdate(ref LogInfo, "OpenEncryptedTextFile");
                        pErrCode = errCode.er_InvalidPackageFile;
                        throw new DWXUpdaterException();
                    }

                    // A successful open can still hand back null, which is refused as an invalid
                    // package before the hex parser sees it.
                    if (buffer == null)
                    {
                        Log.LogErrorFunctionUpdate(ref LogInfo, "OpenEncryptedTextFile");
                        pErrCode = errCode.er_InvalidPackageFile;
                        throw new DWXUpdaterException();
                    }
                    if (!this.CFile.FpgaCfgDataHex(buffer, ref fpgaRom))
                    {
                        Log.LogErrorFunctionUpdate(ref LogInfo, "FpgaCfgDataHex");
                        pErrCode = errCode.er_InvalidPackageFile;
                        throw new DWXUpdaterException();
                    }
                }

                //FPGA更新
                if (SerialPort.PortOpen(portName) != true)
                {
                    Log.LogErrorFunctionUpdate(ref LogInfo, "PortOpen");
                    pErrCode = errCode.er_CommunicationError;
                    throw new DWXUpdaterException();
                }
                // Waits cCOM_PORT_OPEN_WAIT after opening, before the first command is sent.
                Tim.ComPortOpenSoftWait(Constant.cCOM_PORT_OPEN_WAIT);

                // フラッシュタイプ検出
                if (UsbCommand.SubSendReadFlashType(ref flashType) != true)
                {
                    Log.LogErrorFunctionUpdate(ref LogInfo, "SubSendReadFlashType");
                    pErrCode = errCode.er_TerminatedDuringUpdating;
                    throw new DWXUpdaterException();
                }

                // Runs after the flash type read so that an EPCQ16A flash has its non-volatile
                // register checked, and rewritten if needed, before the erase.
                if (flashTypeProcess(flashType) != true)
                {
                    Log.LogErrorFunctionUpdate(ref LogInfo, "flashTypeProcess");
                    pErrCode = errCode.er_TerminatedDuringUpdating;
                    throw new DWXUpdaterException();
                }

                ProgressBar.IncProgressStep(ref GVar.sProgressStep, totalStep);

                // イレース
                Log.LogMethodUpdate(ref LogInfo, "FPGA Erase", true);
                // fpgaEraseMode picks the erase. Bulk erase sets the bar to its bulk style and
                // reports no per-sector values, while sector erase sets a percentage after each
                // sector.
                if (config.fpgaEraseMode == CConstant.CFpga.BULK_ERASE)
                {
                    ProgressBar.StartProgressBar(CConstant.CProgressBar.STEP_BULK);
                    if (!eraseFpgaCfg_bulk())
                    {
                        pErrCode = errCode.er_TerminatedDuringUpdating;
                        Log.LogStateUpdate(ref LogInfo, "failure", false, pErrCode, ProgressBar.getProgressBarValue());
                        throw new DWXUpdaterException();
                    }
                }
                else
                {
                    ProgressBar.StartProgressBar(CConstant.CProgressBar.STEP_FINISH);
                    if (!eraseFpgaCfg_sector(config))
                    {
                        pErrCode = errCode.er_TerminatedDuringUpdating;
                        Log.LogStateUpdate(ref LogInfo, "failure", false, pErrCode, ProgressBar.getProgressBarValue());
                        throw new DWXUpdaterException();
                    }
                }
                Log.LogStateUpdate(ref LogInfo, "success", true, pErrCode);

                Log.LogMethodUpdate(ref LogInfo, "FPGA Write", true);
                ProgressBar.IncProgressStep(ref GVar.sProgressStep, totalStep);

                // ライト
                ProgressBar.StartProgressBar(CConstant.CProgressBar.STEP_FINISH);
                // Pages are sent from the last index down to 0, and the bar counts the pages sent:
                // with 4 pages it shows 25, 50, 75 and 100.
                for (int rom = fpgaRom.Length - 1; rom >= 0; rom--)
                {
                    if (!UsbCommand.SubSendPageData(fpgaRom, config.deviceType, rom))
                    {
                        pErrCode = errCode.er_TerminatedDuringUpdating;
                        Log.LogErrorFunctionUpdate(ref LogInfo, "SubSendPageData");
                        Log.LogStateUpdate(ref LogInfo, "failure", false, pErrCode, ProgressBar.getProgressBarValue());
                        throw new DWXUpdaterException();
                    }
                    ProgressBar.SetProgressBarValue(((fpgaRom.Length - rom) * 100) / fpgaRom.Length);
                }

                Log.LogStateUpdate(ref LogInfo, "success", false, pErrCode);
                bResult = true;
            }
            catch (DWXUpdaterException)
            {

            }
            finally
            {
                // The log is written before the port closes, on success and on failure.
                Log.WriteLog(LogInfo, GVar.LogMode);
                SerialPort.PortClose();
            }
            return bResult;
        }

        /// <summary>
        /// Writes the RM CPU image. Only text entries (filetype YES) are accepted; MakeCpuData
        /// turns them into pages, then the port is opened, the flash type checked, the RM flash
        /// bulk-erased and the pages sent from last to first. For two device names the pages go
        /// with checksum mode on when the device's main CPU version has reached the scramble
        /// version, the package is encrypted and config.encryptionTarget contains RM. Advances the
        /// shared progress count twice.
        /// </summary>
        private bool updateRmCPU(string pkgFilePath, UpdateFile targetFile, DWXConfigurations config, string portName, ref errCode pErrCode, DateCode s_dateCode)
        {
            bool bResult = false;
            string readData = null;
            RomData[] buffer = new RomData[1];
            RomData[] binData = new RomData[1];
            int binSize = CConstant.EXTENT_MEMBERINFO;

            try
            {
                // 要求パッケージファイルが正常かどうか確認
                if (this.CFile.CheckPackage(pkgFilePath) == false)
                {
                    pErrCode = errCode.er_InvalidPackageFile;
                    throw new DWXUpdaterException();
                }

                if (targetFile.filetype == CConstant.NO)
                {
                    pErrCode = errCode.er_InvalidPackageFile;
                    throw new DWXUpdaterException();
                }
                else if (targetFile.filetype == CConstant.YES)
                {
                    // Sのファイルはデータ列　スクリプト編集
                    if (!this.CFile.OpenEncryptedTextFile(pkgFilePath, targetFile.fileName, ref readData))
                    {
                        Log.LogErrorFunctionUpdate(ref LogInfo, "OpenEncryptedTextFile");
                        pErrCode = errCode.er_InvalidPackageFile;
                        throw new DWXUpdaterException();
                    }
                    buffer[0].Initialize(binSize);
                    if (!this.CFile.MakeCpuData(readData, ref buffer, ref binData, CConstant.NO, CConstant.DataName.DN_RmCPU))
                    {
                        Log.LogErrorFunctionUpdate(ref LogInfo, "MakeCpuData");
                        pErrCode = errCode.er_InvalidPackageFile;
                        throw new DWXUpdaterException();
                    }
                    // binData is resized to the page count MakeCpuData produced in buffer; the
                    // loop below sizes each of its pages to EXTENT_MEMBERINFO bytes and copies the
                    // page address.
                    Array.Resize(ref binData, buffer.Length);
                }

                for (int i = 0; i < buffer.Length; i++)
                {
                    Array.Resize(ref binData[i].data, binSize);
                    binData[i].address = buffer[i].address;
                }

                if (SerialPort.PortOpen(portName) != true)
                {
                    Log.LogErrorFunctionUpdate(ref LogInfo, "PortOpen");
                    pErrCode = errCode.er_CommunicationError;
                    throw new DWXUpdaterException();
                }

                // DWT-B30/B03RはMainVesion(ex.1.07)もチェックに入れる
                if ((CConstant.CTargetChargerType.DWT_B30 == config.deviceName)
                    || (CConstant.CTargetChargerType.DWT_B03R == config.deviceName))
                {
                    // カレントのMainCPU１次バージョンの読み出し
                    string s_readBuffer = "0";
                    // The main CPU step runs before this one in both update flows, so the version
                    // read here reflects the main CPU now on the device; a failed read keeps the
                    // earlier mainCpuNum.
                    if (UsbCommand.SubReadVersion((byte)CConstant.ContentsIndex.MainCPU, ref s_readBuffer) == true)
                    {
                        s_dateCode.mainCpuNum = s_readBuffer.Replace("\0", "").Trim();
                    }
                }

                // フラッシュタイプ検出
                if (!UsbCommand.SubSendReadFlashTypeForRM())
                {
                    Log.LogErrorFunctionUpdate(ref LogInfo, "SubSendReadFlashTypeForRM");
                    pErrCode = errCode.er_TerminatedDuringUpdating;
                    throw new DWXUpdaterException();
                }

                // First of the two progress steps this method adds; the second comes after the
                // erase.
                ProgressBar.IncProgressStep(ref GVar.sProgressStep, totalStep);

                // イレース
                Log.LogMethodUpdate(ref LogInfo, "RmCPU Erase", true);
                // The whole RM flash is erased by one command before any page is sent.
                if (!UsbCommand.SubSendBulkEraseForRM())
                {
                    Log.LogErrorFunctionUpdate(ref LogInfo, "SubSendBulkEraseForRM");
                    pErrCode = errCode.er_TerminatedDuringUpdating;
                    Log.LogStateUpdate(ref LogInfo, "failure", false, pErrCode, ProgressBar.getProgressBarValue());
                    throw new DWXUpdaterException();
                }
                Log.LogStateUpdate(ref LogInfo, "success", true, pErrCode);

                Log.LogMethodUpdate(ref LogInfo, "RmCPU Write", true);
                ProgressBar.IncProgressStep(ref GVar.sProgressStep, totalStep);

                // ライト
                ProgressBar.StartProgressBar(CConstant.CProgressBar.STEP_FINISH);

                bool bEnableChecksum = false;

                // MainCPUバージョンによるスクランブルON/OFF
                bool bTargetScrambleOn = false;

                if ((CConstant.CTargetChargerType.DWT_B30 == config.deviceName)
                    || (CConstant.CTargetChargerType.DWT_B03R == config.deviceName))
                {
                    // The scramble threshold is 1.07 for the device name the ternary tests and
                    // 1.05 for the other; every other device keeps scrambling off.
                    string s_scrambleVersion = (CConstant.CTargetChargerType.DWT_B30 == config.deviceName) ? "1.07" : "1.05";
                    // Versions are compared as strings with String.CompareTo. A mainCpuNum of 1.07
                    // against 1.07 gives 0 and turns scrambling on, while 1.06 gives a negative
                    // result and leaves it off.
                    bTargetScrambleOn = (0 <= s_dateCode.mainCpuNum.CompareTo(s_scrambleVersion));
                }

                string jpgComment0 = null;
                // RndFileContein runs on every call, and only its boolean result is used, as the
                // encrypted flag in the condition below.
                bool bEncrypted = AES256_Converter.GetInstance().RndFileContein(pkgFilePath, ref jpgComment0);

                // 暗号化 または スクランブル時対応
                if ((bTargetScrambleOn && config.encryptionTarget.Contains("RM")) & bEncrypted)
                {
                    // Checksum mode is switched on only when scrambling applies, RM is listed in
                    // encryptionTarget and the package is encrypted; the single & evaluates both
                    // sides, which changes nothing here because bEncrypted is already computed.
                    if (UsbCommand.SubReadCheckSumSwitch(Constant.cCMD_USB_TARGET_RM, true) != true)
                    {
                        Log.LogErrorFunctionUpdate(ref LogInfo, "SubReadCheckSumOnOff");
                        pErrCode = errCode.er_TerminatedDuringUpdating;
                        Log.LogStateUpdate(ref LogInfo, "failure", false, pErrCode, ProgressBar.getProgressBarValue());
                        throw new DWXUpdaterException();
                    }
                    bEnableChecksum = true;
                }

                // bEnableChecksum is passed to every page send, so all pages use the mode chosen
                // above; with 4 pages the bar shows 25, 50, 75 and 100.
                for (int i = buffer.Length - 1; i >= 0; i--)
                {
                    if (!UsbCommand.SubSendPageDataForRM(buffer, i, pkgFilePath, bEnableChecksum))
                    {
                        Log.LogErrorFunctionUpdate(ref LogInfo, "SubSendPageDataForRM");
                        pErrCode = errCode.er_TerminatedDuringUpdating;
                        Log.LogStateUpdate(ref LogInfo, "failure", false, pErrCode, ProgressBar.getProgressBarValue());
                        throw new DWXUpdaterException();
                    }

                    ProgressBar.SetProgressBarValue(((buffer.Length - i) * 100) / buffer.Length);
                }

                Log.LogStateUpdate(ref LogInfo, "success", false, pErrCode);
                bResult = true;
            }
            catch (DWXUpdaterException)
            {

            }
            finally
            {
                Log.WriteLog(LogInfo, GVar.LogMode);
                SerialPort.PortClose();
            }
            return bResult;
        }

        /// <summary>
        /// Writes the main CPU image through the boot loader. It parses the text entry into pages,
        /// opens the port, enters the boot loader and waits for the port to return. It then erases
        /// every page, writes the pages from last to first, reads them back and verifies them
        /// unless checksum mode is on, applies the image and waits for the port again. Its four
        /// IncProgressStep calls are what reWriteMainCPU adds to totalStep; for two device names it
        /// ends by re-enabling USB update mode, and for one other it releases write protection.
        /// </summary>
        private bool updateMainCPU(string pkgFilePath, UpdateFile targetFile, DWXConfigurations config, string portName, ref errCode pErrCode, DateCode s_dateCode)
        {
            bool bResult = false;
            UsbReceive receiveCheck;
            byte[] erasebuffer = new byte[CConstant.ERASE_READ_SIZE];
            RomData[] readData = new RomData[1];
            RomData[] readBuffer = new RomData[1];
            int extent = Constant.cMAIN_CPU_PAGE_SIZE_USB;
            int i;
            int j = 0;

            // Logged before the try, so the method name is recorded even when the package check
            // fails.
            Log.LogMethodUpdate(ref LogInfo, Properties.Resources.UPDATE_MSG_TYPE_MAIN_CPU, true);

            try
            {
                if (this.CFile.CheckPackage(pkgFilePath) == false)
                {
                    pErrCode = errCode.er_InvalidPackageFile;
                    throw new DWXUpdaterException();
                }

                if (targetFile.filetype == CConstant.YES)
                {
                    // Sのファイルはデータ列　スクリプト編集
                    string readDataString = null;
                    if (!this.CFile.OpenEncryptedTextFile(pkgFilePath, targetFile.fileName, ref readDataString))
                    {
                        Log.LogErrorFunctionUpdate(ref LogInfo, "OpenEncryptedTextFile");
                        pErrCode = errCode.er_InvalidPackageFile;
                        throw new DWXUpdaterException();
                    }
                    // Only the first page is sized before parsing. MakeCpuData fills readData with
                    // the image pages, and readBuffer is resized to the same count so it can
                    // receive the read-back for the verify.
                    Array.Resize(ref readData[0].data, extent);
                    if (!this.CFile.MakeCpuData(readDataString, ref readData, ref readBuffer, CConstant.NO, CConstant.DataName.DN_MainCPU))
                    {
                        Log.LogErrorFunctionUpdate(ref LogInfo, "MakeCpuData");
                        pErrCode = errCode.er_InvalidPackageFile;
                        throw new DWXUpdaterException();
                    }
                    Array.Resize(ref readBuffer, readData.Length);
                }

                if (SerialPort.PortOpen(portName) != true)
                {
                    Log.LogErrorFunctionUpdate(ref LogInfo, "PortOpen");
                    pErrCode = errCode.er_CommunicationError;
                    throw new DWXUpdaterException();
                }

                ProgressBar.IncProgressStep(ref GVar.sProgressStep, totalStep);
                ProgressBar.StartProgressBar(CConstant.CProgressBar.STEP_FINISH);

                Log.LogMethodUpdate(ref LogInfo, "Enter Bootloader", true);

                // ブートローダ起動
                if (UsbCommand.SubSendEnterBootLoaderForMainCpu(Constant.cENTER_BOOT_LOADER) != true)
                {
                    Log.LogErrorFunctionUpdate(ref LogInfo, "MakeCpuData");
                    pErrCode = errCode.er_TerminatedDuringUpdating;
                    throw new DWXUpdaterException();
                }
                // After the boot loader is entered the port is closed; waitComPort reopens it
                // under the same name, and the erase commands below use that reopened port.
                SerialPort.PortClose();
                if (waitComPort(portName, ref pErrCode) != true)
                {
                    pErrCode = errCode.er_CommunicationError;
                    Log.LogErrorFunctionUpdate(ref LogInfo, "waitComPort");
                    Log.LogStateUpdate(ref LogInfo, "failure", false, pErrCode, ProgressBar.getProgressBarValue());
                    throw new DWXUpdaterException();
                }

                Log.LogStateUpdate(ref LogInfo, "success", true, pErrCode);

                ProgressBar.IncProgressStep(ref GVar.sProgressStep, totalStep);
                ProgressBar.StartProgressBar(CConstant.CProgressBar.STEP_FINISH);

                // FORCEはEEPROM書込みしないのと併せて存在がBoot-Loaderのバージョンをチェックに内包させておく
                // Boot-Loader　Ver.1.01以降は新しいプロトコルをサポートしている
                if (CConstant.CItemOption.FORCE_ON == config.force)
                {
                    // bootCpu is refreshed here only under FORCE_ON. Otherwise it keeps the value
                    // passed in, which the transmitter update reads before the device check for
                    // these two device names.
                    if ((CConstant.CTargetChargerType.DWT_B30 == config.deviceName) || (CConstant.CTargetChargerType.DWT_B03R == config.deviceName))
                    {
                        // カレントのBoot-Loaderバージョンの読み出し
                        string s_readBuffer = "0";
                        if (UsbCommand.SubReadVersion((byte)CConstant.ContentsIndex.BootCPU, ref s_readBuffer) == true)
                        {
                            s_dateCode.bootCpu = s_readBuffer.Replace("\0", "").Trim();
                        }
                    }
                }

                Log.LogMethodUpdate(ref LogInfo, "MainCPU Erase", true);

                // Erase loop over page indexes 0 to ERASE_SIZE-1. An ACK moves on, a NAK is
                // accepted only if the page reads back as all 0xFF bytes, and any other reply or a
                // failed read stops the update. The bar shows i*100/ERASE_SIZE, so with 4 pages it
                // shows 0, 25, 50 and 75.
                for (i = 0; i < CConstant.ERASE_SIZE; i++)
                {
                    receiveCheck = UsbCommand.SubErasePageDataForMainCpu(i);
                    if (receiveCheck != UsbReceive.ACK)
                    {
                        if (receiveCheck == UsbReceive.NAK)
                        {
                            if (UsbCommand.SubReadPageDataForMainCpu_ErasePage(i, ref erasebuffer) == true)
                            {
                                for (j = 0; j < erasebuffer.Length; j++)
                                {
                                    // A single byte other than 0xFF after a NAK fails the erase
                                    // with er_CommunicationError.
                                    if (erasebuffer[j] != 0xFF)
                                    {
                                        pErrCode = errCode.er_CommunicationError;
                                        throw new DWXUpdaterException();
                                    }
                                }
                            }
                            else
                            {
                                pErrCode = errCode.er_CommunicationError;
                                Log.LogErrorFunctionUpdate(ref LogInfo, "SubErasePageDataForMainCpu -- NAK");
                                Log.LogStateUpdate(ref LogInfo, "failure", false, pErrCode, ProgressBar.getProgressBarValue());
                                throw new DWXUpdaterException();
                            }
                        }
                        else
                        {
                            pErrCode = errCode.er_TerminatedDuringUpdating;
                            Log.LogErrorFunctionUpdate(ref LogInfo, "SubErasePageDataForMainCpu");
                            Log.LogStateUpdate(ref LogInfo, "failure", false, pErrCode, ProgressBar.getProgressBarValue());
                            throw new DWXUpdaterException();
                        }
                    }
                    ProgressBar.SetProgressBarValue((i * 100) / CConstant.ERASE_SIZE);
                }

                Log.LogStateUpdate(ref LogInfo, "success", true, pErrCode);

                Log.LogMethodUpdate(ref LogInfo, "MainCPU Write", true);
                ProgressBar.IncProgressStep(ref GVar.sProgressStep, totalStep);
                ProgressBar.StartProgressBar(CConstant.CProgressBar.STEP_FINISH);

                bool bEnableChecksum = false;

                bool bTargetScrambleOn;

                bTargetScrambleOn = false;

                // 暗号化 または スクランブル時対応
                // デバイスによってスクランブル有効の仕様が異なる
                if ((CConstant.CTargetChargerType.DWT_B30 == config.deviceName) || (CConstant.CTargetChargerType.DWT_B03R == config.deviceName))
                {
                    // For these two device names scrambling applies once the boot loader version
                    // compares as a string at or above 1.01; for every other device it stays off.
                    bTargetScrambleOn = (0 <= s_dateCode.bootCpu.CompareTo("1.01"));

                }

                bool bEncrypted;
                string jpgComment0 = null;
                bEncrypted = AES256_Converter.GetInstance().RndFileContein(pkgFilePath, ref jpgComment0);

                // Checksum mode needs scrambling, CPU listed in encryptionTarget and an encrypted
                // package; when it is on, the read-back verify below is also skipped.
                if ((bTargetScrambleOn && config.encryptionTarget.Contains("CPU")) & bEncrypted)
                {
                    if (UsbCommand.SubReadCheckSumSwitch(Constant.cCMD_USB_TARGET_SELF_PROGRAMING, true) != true)
                    {
                        pErrCode = errCode.er_TerminatedDuringUpdating;
                        Log.LogErrorFunctionUpdate(ref LogInfo, "SubReadCheckSumSwitch");
                        Log.LogStateUpdate(ref LogInfo, "failure", false, pErrCode, ProgressBar.getProgressBarValue());
                        throw new DWXUpdaterException();
                    }
                    bEnableChecksum = true;
                }

                // Pages go from the last index down to 0 in the chosen checksum mode; with 4 pages
                // the bar shows 25, 50, 75 and 100.
                for (i = readData.Length - 1; i >= 0; i--)
                {
                    if (!UsbCommand.SubSendPageDataForMainCpu(readData, i, pkgFilePath, bEnableChecksum))
                    {
                        pErrCode = errCode.er_TerminatedDuringUpdating;
                        Log.LogErrorFunctionUpdate(ref LogInfo, "SubSendPageDataForMainCpu");
                        Log.LogStateUpdate(ref LogInfo, "failure", false, pErrCode, ProgressBar.getProgressBarValue());
                        throw new DWXUpdaterException();
                    }
                    ProgressBar.SetProgressBarValue(((readData.Length - i) * 100) / readData.Length);
                }
                Log.LogStateUpdate(ref LogInfo, "success", true, pErrCode);

                Log.LogMethodUpdate(ref LogInfo, "MainCPU Read", true);
                ProgressBar.IncProgressStep(ref GVar.sProgressStep, totalStep);
                ProgressBar.StartProgressBar(CConstant.CProgressBar.STEP_FINISH);
                // ベリファイには暗号化できない(してもBoot-Loader内のリードで正常に複合できない)
                if (!bEnableChecksum)
                {
                    // The read-back runs in the same reverse order into readBuffer, whose page
                    // count was matched to readData after parsing.
                    for (i = readBuffer.Length - 1; i >= 0; i--)
                    {
                        if (!UsbCommand.SubReadPageDataForMainCpu(readBuffer, i))
                        {
                            pErrCode = errCode.er_TerminatedDuringUpdating;
                            Log.LogStateUpdate(ref LogInfo, "failure", false, pErrCode, ProgressBar.getProgressBarValue());
                            throw new DWXUpdaterException();
                        }
                        ProgressBar.SetProgressBarValue(((readBuffer.Length - i) * 100) / readBuffer.Length);
                    }
                    Log.LogStateUpdate(ref LogInfo, "success", true, pErrCode);

                    Log.LogMethodUpdate(ref LogInfo, "Verify", true);
                    // Every page is compared over the byte length of page 0, and the first
                    // differing byte fails the step with er_VerificationFailed.
                    for (i = 0; i < readData.Length; i++)
                    {
                        for (j = 0; j < readData[0].data.Length; j++)
                        {
                            if (readBuffer[i].data[j] != readData[i].data[j])
                            {
                                pErrCode = errCode.er_VerificationFailed;
                                Log.LogErrorFunctionUpdate(ref LogInfo, "Verify");
                                Log.LogStateUpdate(ref LogInfo, "failure", false, pErrCode, ProgressBar.getProgressBarValue());
                                throw new DWXUpdaterException();
                            }
                        }
                    }
                    Log.LogStateUpdate(ref LogInfo, "success", true, pErrCode);
                }
                Log.LogStateUpdate(ref LogInfo, "success", true, pErrCode);

                Log.LogMethodUpdate(ref LogInfo, "Reboot", true);
                // The bar is reset for the reboot. cENTER_APPLY makes the boot loader apply the
                // image, after which the port is closed and waitComPort waits for the device to
                // come back.
                ProgressBar.SetProgressBarValue(CConstant.CProgressBar.ED_MIN);

                // ブートローダ起動
                if (UsbCommand.SubSendEnterBootLoaderForMainCpu(Constant.cENTER_APPLY) != true)
                {
                    pErrCode = errCode.er_TerminatedDuringUpdating;
                    Log.LogErrorFunctionUpdate(ref LogInfo, "SubSendEnterBootLoaderForMainCpu");
                    Log.LogStateUpdate(ref LogInfo, "failure", false, pErrCode, ProgressBar.getProgressBarValue());
                    throw new DWXUpdaterException();
                }

                SerialPort.PortClose();
                if (waitComPort(portName, ref pErrCode) != true)
                {
                    pErrCode = errCode.er_CommunicationError;
                    Log.LogErrorFunctionUpdate(ref LogInfo, "waitComPort");
                    Log.LogStateUpdate(ref LogInfo, "failure", false, pErrCode, ProgressBar.getProgressBarValue());
                    throw new DWXUpdaterException();
                }

                // USB update mode is turned back on after the reboot for these two device names; a
                // failure is written to the communication log and ends the step without changing
                // pErrCode.
                if ((CConstant.CTargetChargerType.DWT_B30 == config.deviceName) || (CConstant.CTargetChargerType.DWT_B03R == config.deviceName))
                {
                    if (UsbCommand.SubReadUsbUpdate(true) != true)
                    {
                        CSub.subCommunicationLogWrite(Constant.LOG_TYPE.WRITE_ERROR, "SubReadUsbUpdate(ENABLE)");
                        throw new DWXUpdaterException();
                    }
                }

                // 更新終了後に、B01NI専用　電源が入ったままのUSB Powerのみの場合、BBramにWriteProetectがかかったままでReadコマンドまでは通る、Writeが出来なくなり、想定外Powerが入ったままだと更新できない
                // 対応としてMainCPUバージョン確認後にDate R/W前に解除シーケンス発行をおこなっているのでここは開放したほうが良い。
                if ((CConstant.CTargetChargerType.DWT_B01NI == config.deviceName))
                {
                    // B01NI専用　電源が入ったままのUSB Powerのみの場合、BBramにWriteProetectがかかったままで
                    // Readコマンドまでは通る、Writeが出来なくなり、想定外Powerが入ったままだと更新できない
                    // 対応としてDATEのR/W前に解除シーケンス発行
                    if (false == UsbCommand.ReleaseWriteProtect(portName))
                    {
                        throw new DWXUpdaterException();
                    }

                }
                Log.LogStateUpdate(ref LogInfo, "success", true, pErrCode);
                bResult = true;
            }
            catch (DWXUpdaterException)
            {

            }
            finally
            {
                // Runs on every exit and closes whichever port waitComPort left open.
                SerialPort.PortClose();
                Log.WriteLog(LogInfo, GVar.LogMode);
            }
            return bResult;
        }

        /// <summary>
        /// Reboots the main CPU at the end of an update: it enters the boot loader, waits for the
        /// port to return and sends the apply command on the reopened port. It advances the shared
        /// progress count once and sets the bar to its bulk style; it returns false, with pErrCode
        /// set, when the port or any command fails.
        /// </summary>
        private bool resetMainCPU(string portName, ref errCode pErrCode)
        {
            bool bResult = false;

            try
            {
                if (SerialPort.PortOpen(portName) != true)
                {
                    Log.LogErrorFunctionUpdate(ref LogInfo, "PortOpen");
                    pErrCode = errCode.er_CommunicationError;
                    throw new DWXUpdaterException();
                }

                ProgressBar.IncProgressStep(ref GVar.sProgressStep, totalStep);
                ProgressBar.StartProgressBar(CConstant.CProgressBar.STEP_BULK);

                // ブートローダ起動
                if (UsbCommand.SubSendEnterBootLoaderForMainCpu(Constant.cENTER_BOOT_LOADER) != true)
                {
                    Log.LogErrorFunctionUpdate(ref LogInfo, "SubSendEnterBootLoaderForMainCpu");
                    pErrCode = errCode.er_TerminatedDuringUpdating;
                    throw new DWXUpdaterException();
                }

                SerialPort.PortClose();
                if (waitComPort(portName, ref pErrCode) != true)
                {
                    pErrCode = errCode.er_CommunicationError;
                    Log.LogErrorFunctionUpdate(ref LogInfo, "waitComPort");
                    Log.LogStateUpdate(ref LogInfo, "failure", false, pErrCode, ProgressBar.getProgressBarValue());
                    throw new DWXUpdaterException();
                }

                if (UsbCommand.SubSendEnterBootLoaderForMainCpu(Constant.cENTER_APPLY) != true)
                {
                    Log.LogErrorFunctionUpdate(ref LogInfo, "SubSendEnterBootLoaderForMainCpu");
                    pErrCode = errCode.er_TerminatedDuringUpdating;
                    throw new DWXUpdaterException();
                }
                bResult = true;
            }
            catch (DWXUpdaterException)
            {

            }
            finally
            {
                SerialPort.PortClose();
            }
            return bResult;
        }

        /// <summary>
        /// Only the EPCQ16A flash type needs extra work. Its non-volatile register is read and left
        /// alone when it equals the default value, and is written otherwise; every other flash type
        /// passes. Returns false only when that read or write fails.
        /// </summary>
        private bool flashTypeProcess(short flashType)
        {

            bool bResult;
            UInt16 dataBuff = 0;

            if (flashType == CConstant.CFlash.FLS_SPANSION_EPCQ16A)
            {
                if (UsbCommand.SubSendReadEpcqNVR(ref dataBuff) != true)
                {
                    bResult = false;
                }
                else if (dataBuff == CConstant.CFlash.FLS_EPCQ16A_READ_NVR_DEFAULT) { bResult = true; }
                else if (UsbCommand.SubSendWriteEpcqNVR() != true)
                {
                    bResult = false;
                }
                else { bResult = true; }
            }
            else { bResult = true; }

            return bResult;
        }

        /// <summary>
        /// Sends the channel plan pages, from the last index down to 0, to the BB_CHPLAN_UNDER_MAIN
        /// target. Only the TX_RX, RX and DUAL_CHARGE device types are accepted; any other type
        /// returns false before anything is sent. The bar counts the pages written, so 2 pages show
        /// 50 and then 100.
        /// </summary>
        private bool writeChannelPlan(RomData[] eepRom, short targetType)
        {
            bool bResult = false;

            try
            {
                // 対象による分岐
                if (targetType == CConstant.CTargetDeviceType.TX_RX ||
                    targetType == CConstant.CTargetDeviceType.RX ||
                    targetType == CConstant.CTargetDeviceType.DUAL_CHARGE)
                {
                    byte channelPlanTarget = CConstant.ChannelPlan.BB_CHPLAN_UNDER_MAIN;
                    for (int pageData = eepRom.Length - 1; pageData >= 0; pageData--)
                    {
                        if (!UsbCommand.SubSendWritePageDataForChannelPlan(eepRom, pageData, channelPlanTarget))
                        {
                            Log.LogErrorFunctionUpdate(ref LogInfo, "SubSendEnterBootLoaderForMainCpu");
                            throw new DWXUpdaterException();
                        }
                        ProgressBar.SetProgressBarValue(((eepRom.Length - pageData) * 100) / eepRom.Length);
                    }

                    bResult = true;
                }
                else
                {
                    throw new DWXUpdaterException();
                }
            }
            catch (DWXUpdaterException)
            {

            }
            return bResult;

        }

        /// <summary>
        /// Reads pReadData.Length pages from channelPlanStartAddr in ascending order into the array
        /// passed by reference, for the same three device types that writeChannelPlan accepts. The
        /// bar is set before each page, so with 2 pages it shows 0 and 50.
        /// </summary>
        private bool readChannelPlan(DWXConfigurations config, int channelPlanStartAddr, ref RomData[] pReadData)
        {
            bool bResult = false;

            try
            {
                short targetType = config.deviceType;

                // 対象による分岐
                if (targetType == CConstant.CTargetDeviceType.TX_RX ||
                    targetType == CConstant.CTargetDeviceType.RX ||
                    targetType == CConstant.CTargetDeviceType.DUAL_CHARGE)
                {
                    byte channelPlanTarget = CConstant.ChannelPlan.BB_CHPLAN_UNDER_MAIN;
                    for (int pageData = 0; pageData < pReadData.Length; pageData++)
                    {
                        if (!UsbCommand.SubSendReadPageDataForChannelPlan(pageData, channelPlanStartAddr, channelPlanTarget, ref pReadData))
                        {
                            Log.LogErrorFunctionUpdate(ref LogInfo, "SubSendReadPageDataForChannelPlan");
                            throw new DWXUpdaterException();
                        }

                        ProgressBar.SetProgressBarValue((pageData * 100) / pReadData.Length);
                    }

                    bResult = true;
                }
                else
                {
                    throw new DWXUpdaterException();
                }
            }
            catch (DWXUpdaterException)
            {

            }
            return bResult;
        }

        /// <summary>
        /// Returns true only when every page of the first array matches the second over its first
        /// EEPINFO_EEPSIZE bytes; the first mismatch, or an unsupported device type, returns false.
        /// The second array needs at least as many pages as the first, and updateChannelPlan
        /// ensures this by resizing it.
        /// </summary>
        private bool compareBuffer(short targetType, RomData[] readResource, RomData[] readRomData)
        {
            bool bResult = false;
            try
            {
                // 対象による分岐
                if (targetType == CConstant.CTargetDeviceType.TX_RX ||
                    targetType == CConstant.CTargetDeviceType.RX ||
                    targetType == CConstant.CTargetDeviceType.DUAL_CHARGE)
                {
                    for (int pageData = 0; pageData < readResource.Length; pageData++)
                    {
                        for (int dataList = 0; dataList < CConstant.ChannelPlan.EEPINFO_EEPSIZE; dataList++)
                        {
                            if (readResource[pageData].data[dataList] != readRomData[pageData].data[dataList])
                            {
                                throw new DWXUpdaterException();
                            }
                        }
                    }
                    bResult = true;
                }
                else
                {
                    throw new DWXUpdaterException();
                }
            }
            catch (DWXUpdaterException)
            {

            }
            return bResult;

        }

        /// <summary>
        /// Gives a restarting device time to come back. It runs ten COM_PORT_WAIT timer cycles,
        /// pumping window messages with Application.DoEvents so the form stays responsive and
        /// moving the bar in steps of 10 up to 100. It then tries to open the port up to
        /// cMAX_PORT_OPEN times, with another timer wait before each try; on success the port is
        /// left open for the caller.
        /// </summary>
        private bool waitComPort(string portName, ref errCode pErrCode)
        {
            bool bResult = false;
            short count = 0;

            try
            {
                while (10 > count)
                {
                    Tim.StartTimer(E_TIMER_ID.COM_PORT_WAIT);
                    while (Tim.IsTimerEnable(E_TIMER_ID.COM_PORT_WAIT))
                    {
                        Application.DoEvents();
                    }
                    count++;
                    ProgressBar.SetProgressBarValue((count * 100) / 10);
                }

                for (count = 0; count < Constant.cMAX_PORT_OPEN; count++)
                {
                    SerialPort.PortClose();
                    Tim.StartTimer(E_TIMER_ID.COM_PORT_WAIT);
                    while (Tim.IsTimerEnable(E_TIMER_ID.COM_PORT_WAIT))
                    {
                        Application.DoEvents();
                    }
                    // A failed open is retried; only a failure on the try numbered 9 is reported,
                    // with er_CommunicationError.
                    if (SerialPort.PortOpen(portName) != true)
                    {
                        if (9 == count)
                        {
                            Log.LogErrorFunctionUpdate(ref LogInfo, "waitComPort");
                            pErrCode = errCode.er_CommunicationError;
                            throw new DWXUpdaterException();
                        }
                    }
                    else
                    {
                        break;
                    }
                }
                bResult = true;
            }
            catch (DWXUpdaterException)
            {
                pErrCode = errCode.er_CommunicationError;
            }
            return bResult;
        }

        /// <summary>
        /// Reads the destination page addresses into pReadAdr after opening the port. A start
        /// address of 0 returns false without touching the port, and a failed open also returns
        /// false. The port is not closed here, because the destination reads that follow use it and
        /// the callers close it themselves.
        /// </summary>
        private bool getDestination(string pStrPortName, DWXConfigurations config, int startAddress, ref int[] pReadAdr)
        {
            bool bResult = false;
            try
            {
                if (startAddress == 0)
                {
                    throw new DWXUpdaterException();
                }

                if (SerialPort.PortOpen(pStrPortName)) //Destination port
                {
                    bResult = UsbCommand.SubSendReadEepromPage_Address(config.deviceType, startAddress, ref pReadAdr);
                }
            }
            catch (DWXUpdaterException) { }
            finally { }

            return bResult;
        }

        /// <summary>
        /// Reads one band code for each address in srcAddr into pBandCode, which is resized to that
        /// count. It then reads the date code, the destination name and the band-block byte from
        /// the page after startAddress, and returns both strings with NUL padding and outer spaces
        /// removed. Returns false when srcAddr is null or any read fails; all commands go over the
        /// port the caller already opened.
        /// </summary>
        private bool checkDestination_V1(DWXConfigurations config, UpdateFile chPlanFile, int[] srcAddr, ref byte[] pBandCode, ref string pDestName, ref string pDateCode, ref byte pBandblockCode)
        {
            bool bResult = false;
            string bufDateCode = "";
            string bufDestName = "";
            int dstAddr;
            int sizeAddr;

            try
            {
                if (srcAddr == null)
                {
                    throw new DWXUpdaterException();
                }

                // BandCode取得
                sizeAddr = srcAddr.Length;
                Array.Resize(ref pBandCode, sizeAddr);
                for (int i = 0; i < sizeAddr; i++)
                {
                    if (false == UsbCommand.SubSendReadEepromPage_Destination_V1(config.deviceType, srcAddr[i], chPlanFile.formatVersion, ref pBandCode[i]))
                    {
                        throw new DWXUpdaterException();
                    }
                }

                // JpgCode, DestName取得
                dstAddr = chPlanFile.startAddress + CConstant.CPage.PAGE_SIZE;
                if (false == UsbCommand.SubSendReadEepromPage_DateCode_V1(config.deviceType, dstAddr, ref bufDateCode, ref bufDestName, ref pBandblockCode))
                {
                    throw new DWXUpdaterException();
                }

                // 文字列末尾のnull消し
                pDateCode = bufDateCode.Replace("\0", "").Trim();
                pDestName = bufDestName.Replace("\0", "").Trim();

                bResult = true;
            }
            catch (DWXUpdaterException) { }
            finally { }

            return bResult;
        }

        /// <summary>
        /// Format 3 counterpart: reads a single destination byte and the date code from the page
        /// after chPlanFile.startAddress, over the port the caller opened. A start address of 0 or
        /// a failed read returns false and leaves pDateCode unchanged.
        /// </summary>
        private bool checkDestination(DWXConfigurations config, UpdateFile chPlanFile, ref byte pShimukeCode, ref string pDateCode)
        {
            bool bResult = false;
            string bufDateCode = "";

            try
            {
                int srcAddr = chPlanFile.startAddress;
                if (srcAddr == 0)
                {
                    throw new DWXUpdaterException();
                }

                // ShimukeCode取得
                int dstAddr = srcAddr + CConstant.CPage.PAGE_SIZE;
                if (false == UsbCommand.SubSendReadEepromPage_Destination_V3(config.deviceType, dstAddr, chPlanFile.formatVersion, ref pShimukeCode, ref bufDateCode))
                {
                    throw new DWXUpdaterException();
                }

                // 文字列末尾のnull消し
                pDateCode = bufDateCode.Replace("\0", "").Trim();

                bResult = true;
            }
            catch (DWXUpdaterException) { }
            finally { }

            return bResult;
        }

        /// <summary>
        /// Wraps updateMainCPU for the case where the destination cannot be read. It first adds 4
        /// to totalStep, matching the four IncProgressStep calls inside updateMainCPU, so the extra
        /// write does not push the bar past its total.
        /// </summary>
        private bool reWriteMainCPU(string pkgFilePath, UpdateFile targetFile, DWXConfigurations config, string portName, ref errCode pErrCode, DateCode s_dateCode)
        {
            bool bResult = false;
            totalStep += 4;

            try
            {
                if (updateMainCPU(pkgFilePath, targetFile, config, portName, ref pErrCode, s_dateCode) == false)
                {
                    throw new DWXUpdaterException();
                }

                bResult = true;
            }
            catch (DWXUpdaterException)
            {
            }
            return bResult;
        }

        /// <summary>
        /// Erases the FPGA configuration flash one sector at a time. The sector count comes from
        /// config.fpgaSectorSize when that is not zero and otherwise from the device type, and
        /// other types fail. The bar shows sect*100/(count-1), so 8 sectors show 0, 14, 28, 42, 57,
        /// 71, 85 and 100; any failure logs the command name and returns false.
        /// </summary>
        private bool eraseFpgaCfg_sector(DWXConfigurations config)
        {
            bool bResult = false;

            try
            {
                short fpgaSectorSize;
                if (config.fpgaSectorSize != 0)
                {
                    fpgaSectorSize = config.fpgaSectorSize;
                }
                else
                {
                    switch (config.deviceType)
                    {
                        case CConstant.CTargetDeviceType.TX_RX:
                        case CConstant.CTargetDeviceType.DUAL_CHARGE:
                            fpgaSectorSize = CConstant.CFpga.SECTOR_ERASE_8;
                            break;
                        case CConstant.CTargetDeviceType.RX:
                            fpgaSectorSize = CConstant.CFpga.SECTOR_ERASE_32;
                            break;
                        default:
                            throw new DWXUpdaterException();
                    }
                }

                for (short sect = 0; sect < fpgaSectorSize; sect++)
                {
                    if (UsbCommand.SubSendCfgFlashSectorErase(ref sect) != true)
                    {
                        throw new DWXUpdaterException();
                    }
                    ProgressBar.SetProgressBarValue(sect * 100 / (fpgaSectorSize - 1));
                }
                bResult = true;
            }
            catch (DWXUpdaterException)
            {
                Log.LogErrorFunctionUpdate(ref LogInfo, "SubSendCfgFlashSectorErase");
            }

            return bResult;
        }

        /// <summary>
        /// Sends one bulk erase command; the bare catch turns both a refused command and any
        /// exception it throws into a logged false result.
        /// </summary>
        private bool eraseFpgaCfg_bulk()
        {
            bool bResult = false;

            try
            {
                if (UsbCommand.SubSendCfgFlashBulkErase() != true)
                {
                    throw new DWXUpdaterException();
                }
                bResult = true;
            }
            catch
            {
                Log.LogErrorFunctionUpdate(ref LogInfo, "SubSendCfgFlashBulkErase");
            }
            return bResult;
        }

        /// <summary>
        /// Runs after a channel plan write. It compares two band values in the transmitter EEPROM
        /// with their copies read by SubPageReadMainEepRom, and overwrites each copy that differs
        /// with 0xFF. Each pair is read, compared and written if needed before the next is read,
        /// and the bar moves in sevenths, showing 0, 14, 28, 42, 57, 71 and 85. On failure the
        /// state is logged with the previous pErrCode, which then becomes
        /// er_TerminatedDuringUpdating; the port is closed in finally.
        /// </summary>
        private bool checkBandcodeAndDestination(byte deviceType, string PortName, ref errCode pErrCode)
        {
            bool bResult = false;
            int maxStep = 7;    // このメソッド内のプログレスバーの最大ステップ
            int internalStepCount = 0;        // このメソッド内のプログレスバーのステップカウント
            byte chPlanBand = 0xFF;     // Channel Planに格納されている現在のバンド
            byte destBand = 0xFF;       // Destinationに格納されているバンド
            byte[] tmpChPlanEeprom = new byte[32];
            byte[] tmpEepromData = new byte[CConstant.EEPROM_BACKUP_SIZE];   // Main-EepromReadコマンドの戻り値に対応したbyte数
            byte[] tmpChPlanEeprom2 = new byte[32];
            byte[] tmpEepromData2 = new byte[CConstant.EEPROM_BACKUP_SIZE];   // Main-EepromReadコマンドの戻り値に対応したbyte数

            try
            {
                ProgressBar.IncProgressStep(ref GVar.sProgressStep, totalStep);
                Log.LogMethodUpdate(ref LogInfo, "Check BandCode", true);
                ProgressBar.SetProgressBarValue((internalStepCount * 100) / maxStep);

                // シリアルポートを開く
                if (SerialPort.PortOpen(PortName) != true)
                {
                    Log.LogErrorFunctionUpdate(ref LogInfo, "SerialPort.PortOpen");
                    throw new DWXUpdaterException();
                }
                internalStepCount++;
                ProgressBar.SetProgressBarValue((internalStepCount * 100) / maxStep);

                // Destinationに記載されているバンド情報をEEPROMから読み込む
                // Destinationはディレクトリ32Byte + 1Page先頭から1Byteの合計0x21Byteだが、BandCodeはディレクトリ末尾のbitしか持っていないため0x20Byte分だけ取ってくる
                if (UsbCommand.SubPageReadTxMainEepRom(deviceType, Constant.cTX_EEP_BANDCODE, ref tmpChPlanEeprom) != true)
                {
                    Log.LogErrorFunctionUpdate(ref LogInfo, "SubPageReadTxMainEepRom");
                    throw new DWXUpdaterException();
                }
                // Only the first byte of the 32-byte read is the band used in the comparison.
                chPlanBand = tmpChPlanEeprom[0];
                internalStepCount++;
                ProgressBar.SetProgressBarValue((internalStepCount * 100) / maxStep);

                // OUT LevelのデータをBackupRamから読み込む 0x18がバンド情報のアドレス
                if (UsbCommand.SubPageReadMainEepRom(CConstant.RfOutData.CONTROL_OUT_BAND, ref tmpEepromData) != true)
                {
                    Log.LogErrorFunctionUpdate(ref LogInfo, "SubPageReadMainEepRom");
                    throw new DWXUpdaterException();
                }
                destBand = tmpEepromData[0];
                internalStepCount++;
                ProgressBar.SetProgressBarValue((internalStepCount * 100) / maxStep);

                // OUT LevelのバンドとChannel Planのバンドが不一致だったときにはBackupRamデータを消す(0xFFを書き込む)
                if (chPlanBand != destBand)
                {
                    // Only the first byte is replaced; the rest of the buffer read above is
                    // written back unchanged.
                    tmpEepromData[0] = 0xFF;
                    if (UsbCommand.SubPageWriteMainEepRom(CConstant.RfOutData.CONTROL_OUT_BAND, tmpEepromData) != true)
                    {
                        Log.LogErrorFunctionUpdate(ref LogInfo, "SubPageWriteMainEepRom");
                        throw new DWXUpdaterException();
                    }
                }
                internalStepCount++;
                ProgressBar.SetProgressBarValue((internalStepCount * 100) / maxStep);

                // BandCodeがEEPにディレクトリとして4ビット分記録されているので2バンドのみ有効な製品は0,1以外はBackupRamにデータを消す
                //DWT-RX01S / DWT-UX01S / DWT-RX01S2 / DWT-RXD1のためだけに、2バンドだけ対応するのではなく3バンド以上にする際に戻すときは忘れないこと

                // 製品の2バンドのバンド情報(テレメ用バンド、テレメOFSET)をEEPから読み込む
                if (UsbCommand.SubPageReadTxMainEepRom(deviceType, Constant.cTX_EEP_DESTINATION, ref tmpChPlanEeprom2) != true)
                {
                    Log.LogErrorFunctionUpdate(ref LogInfo, "SubPageReadTxMainEepRom");
                    throw new DWXUpdaterException();
                }
                chPlanBand = tmpChPlanEeprom2[0];
                internalStepCount++;
                ProgressBar.SetProgressBarValue((internalStepCount * 100) / maxStep);

                // OUT LevelのデータをBackupRamから読み込む 0x10がテレメ用バンドのアドレス *DWX-B02_Group_RfOutData仕様書(設定メモリマップ.xlsx)を参照
                if (UsbCommand.SubPageReadMainEepRom(CConstant.RfOutData.CONTROL_OUT_BAND_TELEM_CH, ref tmpEepromData2) != true)
                {
                    Log.LogErrorFunctionUpdate(ref LogInfo, "SubPageReadMainEepRom");
                    throw new DWXUpdaterException();
                }
                // For the second pair the stored value sits at index 7 of the read buffer, and
                // only that byte is replaced before the write-back.
                destBand = tmpEepromData2[7];
                internalStepCount++;
                ProgressBar.SetProgressBarValue((internalStepCount * 100) / maxStep);

                // OUT LevelのバンドとChannel Planのバンドが不一致だったときにはBackupRamデータを消す(0xFFを書き込む)
                if (chPlanBand != destBand)
                {
                    // 0xFFを書き込む
                    tmpEepromData2[7] = 0xFF;
                    if (UsbCommand.SubPageWriteMainEepRom(CConstant.RfOutData.CONTROL_OUT_BAND_TELEM_CH, tmpEepromData2) != true)
                    {
                        Log.LogErrorFunctionUpdate(ref LogInfo, "SubPageWriteMainEepRom");
                        throw new DWXUpdaterException();
                    }
                }
                internalStepCount++;
                ProgressBar.SetProgressBarValue((internalStepCount * 100) / maxStep);

                bResult = true;
                Log.LogStateUpdate(ref LogInfo, "success", true, pErrCode);
            }
            catch (DWXUpdaterException)
            {
                Log.LogStateUpdate(ref LogInfo, "failure", true, pErrCode, ProgressBar.getProgressBarValue());
                pErrCode = errCode.er_TerminatedDuringUpdating;
            }
            finally
            {
                SerialPort.PortClose();
            }

            return bResult;
        }

        /// <summary>
        /// 機器の確認（シリアルナンバー＋製品ID＋接続先）
        /// </summary>
        public bool UpdateUsbFinalDeviceCheck(DeviceInfo target, DWXConfigurations config, ref errCode pErrCode)
        {
            // Passes when the product ID check passes and either target.serialNum is one of the
            // two placeholder strings, or the port opens and the serial read matches. A serial
            // read that fails is accepted. An open failure, a mismatch or a value at or above
            // cSERIAL_NUM_DISP_MAX_VAL fails the check, and of these only the mismatch sets
            // er_IllegalDevice here.
            bool bResult = true;
            int readSerial = 0;

            // 製品IDチェック
            if (Registry.CheckProductId(target.comPort, config.productId, ref pErrCode) != true)
            {
                bResult = false;
            }
            // シリアルNoチェック
            else if (target.serialNum != "*****" && target.serialNum != "------")
            {
                // シリアルポートを開く
                SerialPort.PortClose();
                if (SerialPort.PortOpen(target.comPort) != true)
                {
                    Log.LogErrorFunctionUpdate(ref LogInfo, "SerialPort.PortOpen");
                    bResult = false;
                }
                else
                {
                    // デバイスからシリアル番号の読出
                    bool bRet = false;
                    // getSerialMode picks the command: Sx06 uses the dedicated serial read, and
                    // any other mode reads from the EEPROM address and length given in the
                    // configuration.
                    if (config.getSerialMode == CConstant.GetSerialMode.Sx06)
                    {
                        bRet = UsbCommand.SubReadSerialNumber(ref readSerial);

                    }
                    else
                    {
                        bRet = UsbCommand.SubReadSerialNumber_S0xD(config.getSerialEEPAddr, config.getSerialEEPLength, ref readSerial);

                    }
                    // シリアルNoチェック
                    if (bRet)
                    {
                        // シリアルNoが8桁以上の場合は異常値
                        if (readSerial < Constant.cSERIAL_NUM_DISP_MAX_VAL)
                        {
                            // ６桁以下の場合は、先頭に０を付けて文字列化
                            if (readSerial.ToString("D6") != target.serialNum)
                            {
                                // The device number is formatted with at least six digits before
                                // the comparison, so 1234 becomes 001234 and must equal
                                // target.serialNum exactly.
                                pErrCode = errCode.er_IllegalDevice;
                                bResult = false;
                            }
                            else
                            {
                                bResult = true;
                            }
                        }
                        else
                        {
                            bResult = false;
                        }
                    }
                    else
                    {
                        bResult = true;
                    }

                    SerialPort.PortClose();
                }
            }

            return bResult;
        }

        /// <summary>
        /// Finds the channel plan file for format versions 1, 2 and 4. It reads the device's band
        /// codes and band-block byte through checkDestination_V1, which also writes the destination
        /// name into LogInfo.shimuke and the date code into s_dateCode.chPlan. It then walks
        /// chPlanFile in order and stores the index of the first match in s_chPlanFile. Returns
        /// false when nothing matches, leaving the index unchanged, and throws DWXUpdaterException
        /// with er_TerminatedDuringUpdating when the device read fails.
        /// </summary>
        private bool SearchChannelPlanFileIndex(DWXConfigurations config, UpdateFile[] chPlanFile, int[] s_readAdr,ref DateCode s_dateCode,ref short s_chPlanFile,ref errCode pErrCode)
        {
            byte[] shimukeCode = null;
            short i = 0;
            bool bResult = false;
            byte destShimuke = 0xFF;

            if (true == checkDestination_V1(config, chPlanFile[0], s_readAdr, ref shimukeCode, ref LogInfo.shimuke, ref s_dateCode.chPlan, ref destShimuke))
            {
                // main-cpu formatのshimuke指定が無い場合
                foreach (UpdateFile myData in chPlanFile)
                {
                    // shimuke指定を確認する
                    string[] shimukeTexts = myData.shimukeCode.Split('/');
                    // shimukeCode holds one hex value or several separated by '/'; for example,
                    // 0x01/0x02 splits into two entries.
                    byte[] shimukeValues = new byte[shimukeTexts.Length];

                    // shimuke listの場合
                    if (shimukeValues.Length == 1)
                    {
                        // EEPromから読出したshimuke情報が無い場合は、main-cpuからのfirmなので互換として許可する
                        shimukeValues[0] = Convert.ToByte(shimukeTexts[0].Replace("0x", "").Trim(), 16);
                        // A single value is compared with the band-block byte, so 0x0A parses to
                        // 10 and matches only when destShimuke is 10.
                        if (shimukeValues[0] != destShimuke)
                        {
                            ++i;
                            continue;
                        }

                        s_chPlanFile = i;
                        bResult = true;
                        break;
                    }
                    // shimuke arryの場合
                    else
                    {
                        // Several values are all parsed and then compared with CSub.ArrayCompare
                        // against the band codes read for each address.
                        for (int j = 0; j < shimukeValues.Length; j++)
                        {
                            shimukeValues[j] = Convert.ToByte(shimukeTexts[j].Replace("0x", "").Trim(), 16);
                        }

                        // shimuke records comparison
                        if (CSub.ArrayCompare(shimukeValues, shimukeCode))
                        {
                            s_chPlanFile = i;
                            bResult = true;
                            break;
                        }
                    }
                    // i follows the file position on every path: the single-value branch
                    // increments it before continue, and the array branch increments it here.
                    ++i;
                }
            }
            else
            {
                Log.LogErrorFunctionUpdate(ref LogInfo, "checkDestination_V1");
                pErrCode = errCode.er_TerminatedDuringUpdating;
                throw new DWXUpdaterException();
            }
            return bResult;
        }

        /// <summary>
        /// Decides whether an update with FORCE_OFF may go on for the two version-checked device
        /// names. It builds a table index from three string comparisons: boot loader at or above
        /// 1.01 adds 2, config.version at or above the limit adds 1, and the device main version at
        /// or above the same limit adds 4. Only the all-true index passes: 3 in the four-entry
        /// table used when mainCpuNum is null, and 7 in the eight-entry table.
        /// </summary>
        private bool updateCheckVersion(DWXConfigurations config,DateCode s_dateCode)
        {
            bool  result = false;

            // boot-program V1.01対応（DWX-B02/04/B02Z）のチェック
            // 常に、MainCPUのバージョンチェック情報ありとなります
            // old firmware(V1.05/V1.07) bootcpu >= 1.01 errcode-->17ページ,18ページ
            // new firmware(V1.07/V1.07) bootcpu >= 1.01 normal-->18ページ
            // new firmware(V2.01/V1.07) bootcpu >= 1.01 normal-->18ページ
            // 新規のFWは常に18ページ。新規FWはBootV1.01対応
            bool[] flag8 = new bool[] { false, false, false, false, false, false, false, true };
            bool[] flag4 = new bool[] { false, false, false, true };
            // Example: bootCpu 1.01, config.version 1.07 and mainCpuNum 1.05 on the device name
            // whose limit is 1.07 give 2 + 1 + 0 = 3, and flag8[3] is false, so the update is
            // refused.
            int boot = Convert.ToInt32((0 <= s_dateCode.bootCpu.CompareTo("1.01"))) << 1;
            // The limit is 1.07 for the device name the ternary tests and 1.05 for the other; the
            // same choice is repeated for the main version below.
            string pkgVersionLimit = (config.deviceName == CConstant.CTargetChargerType.DWT_B30) ? "1.07" : "1.05";
            int ver = Convert.ToInt32((0 <= config.version.CompareTo(pkgVersionLimit)));

            if (s_dateCode.mainCpuNum == null)
            {
                result = flag4[boot + ver];
            }
            else
            {
                string mainVersionLimit = (config.deviceName == CConstant.CTargetChargerType.DWT_B30) ? "1.07" : "1.05";
                int main = Convert.ToInt32((0 <= s_dateCode.mainCpuNum.CompareTo(mainVersionLimit))) << 2;
                result = flag8[main + boot + ver];
            }

            return result;
        }
    }

}
