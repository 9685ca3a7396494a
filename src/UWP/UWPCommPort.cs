/*
 * Finds the COM ports of attached devices by vendor ID through a WMI query of Win32_PnPEntity, and
 * declares the result and status codes used with UWPComm. Both enums reuse Constant's status
 * values.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace Sony.PelraVia.DWX.Updater.UWP
{
    public partial class UWPComm
    {
        // 受信結果 (fncSendCommand / fncSendBinary の戻り値)
        enum E_RECV_RESULT
        {
            /// <summary>
            /// SUCCSESS and NAK share their values with RxEventFin and RxEventNak, but a timeout
            /// result uses cSTATUS_RCV_FAIL, not cSTATUS_TIMEOUT.
            /// </summary>
            RX_RESULT_SUCCSESS = Constant.cSTATUS_ACK,
            RX_RESULT_NAK = Constant.cSTATUS_NAK,
            RX_RESULT_TIMEOUT = Constant.cSTATUS_RCV_FAIL,
        }

        // 受信状態 (GVar.ComStatus)
        internal enum stComStatus
        {
            RxEventInit = Constant.cSTATUS_WAIT,
            RxEventFin = Constant.cSTATUS_ACK,
            RxEventNak = Constant.cSTATUS_NAK,
            RxEventTout = Constant.cSTATUS_TIMEOUT,
            RxEventErrorParity = Constant.cSTATUS_PARITY_ERROR,
            RxEventErrorFrame = Constant.cSTATUS_FRAMING_ERROR,
            RxEventErrorOther = Constant.cSTATUS_TX_FULL_ERROR,
            RxEventErrorReceive = Constant.cSTATUS_RX_OVER_ERROR,
            RxEventErrorOVERRUN = Constant.cSTATUS_OVERRUN_ERROR,
            RxEventErrorData = Constant.cSTATUS_FORMAT_ERROR,
        }

        /// <summary>
        /// 機器のベンダーIDを持つ COM ポートを PID に関係なく列挙します。
        /// </summary>
        /// <param name="Com">見つかったポートと PID</param>
        /// <returns>1 つ以上見つかった場合は true</returns>
        private bool GetUseComNo(ref UWPDefine.stPortAndPID[] Com)
        {
            // Matches are collected first, so Com is assigned only after the whole query has
            // finished.
            List<UWPDefine.stPortAndPID> list = new List<UWPDefine.stPortAndPID>();
            using (ManagementClass managementClass = new ManagementClass("Win32_PnPEntity"))
            {
                // A device qualifies only if its Name holds "(COM" and its DeviceID holds both
                // "VID_" and "PID_"; a device with a null or empty Name or DeviceID is skipped.
                foreach (ManagementObject device in managementClass.GetInstances())
                {
                    string deviceName = (string)device.GetPropertyValue("Name");
                    string deviceID = (string)device.GetPropertyValue("DeviceID");
                    if (string.IsNullOrEmpty(deviceName) || string.IsNullOrEmpty(deviceID))
                    {
                        continue;
                    }
                    int indexName = deviceName.IndexOf("(COM");
                    int indexVid = deviceID.IndexOf("VID_");
                    int indexPid = deviceID.IndexOf("PID_");
                    // The eight characters starting at "VID_" must equal the vendor ID string in
                    // CRegistry; the PID is not checked, so any product ID of that vendor
                    // qualifies.
                    if (indexName >= 0 && indexVid >= 0 && indexPid >= 0 && deviceID.Substring(indexVid, 8) == CRegistry.STR_VID_SONY_UWP)
                    {
                        // Example: the Name "USB Serial Device (COM5)" gives Substring "COM5)",
                        // and removing ")" leaves "COM5"; the DeviceID "...&PID_1234\..." gives
                        // the PID "PID_1234".
                        list.Add(new UWPDefine.stPortAndPID() { PortNo = deviceName.Substring(indexName + 1).Replace(")", ""), PID = deviceID.Substring(indexPid, 8) });
                    }
                }
            }
            Com = list.ToArray();
            // When nothing matches, Com becomes an empty array, not null.
            return Com.Length > 0;
        }
    }
}
