/*
 * Talks to a device over Ethernet. It pings and then opens a TCP connection, and exchanges request
 * and reply packets on it, where each reply starts with a header that gives its length. It also
 * sends UDP unicast requests whose replies arrive asynchronously in GVar fields. It broadcasts a
 * UDP detect request for a fixed window and collects the IPv4 addresses that answer into the
 * current NIC's list. The TCP client, its stream and the unicast UDP client are static, so every
 * instance, copies included, shares one connection, and ConnectTarget must succeed before either
 * TCP send method can succeed. Waits poll a CTimer inside Application.DoEvents loops so the form
 * keeps processing messages, and helper methods list local IPv4 interfaces and derive network and
 * broadcast addresses from an address and mask.
 */
using System;
using System.Windows.Forms;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace Sony.PelraVia.DWX.Updater
{
    public class CEthernet
    {
        /// <summary>
        /// Set while a broadcast receive is outstanding. It is cleared at the end of
        /// receivecallback_BroadCast, which lets UdpSendPacketBroadcast start the next receive.
        /// </summary>
        public bool BroadcastRcv;
        /// <summary>
        /// Recorded by ConnectTarget only after Connect succeeds, and used in the connect and
        /// disconnect log lines.
        /// </summary>
        private IPAddress targetIpAddr = null;
        private int targetPortNo = 0;
        /// <summary>
        /// Static, so every CEthernet instance shares this stream, the TCP client and the unicast
        /// UDP client below.
        /// </summary>
        private static NetworkStream objNetStream = null;
        private static TcpClient objTcpClient = null;
        private static UdpClient objUdpClient = null;

        /// <summary>
        /// Header length of a reply read by SendEthernetPacket. Bytes 2 and 3 of this header carry
        /// the payload length.
        /// </summary>
        private const int GET_RCV_SIZE = 4;
        /// <summary>
        /// Length of the checksum that follows the payload in UDP replies.
        /// </summary>
        private const int CHECK_SUM_SIZE = 2;

        /// <summary>
        /// Values written to GVar.sUdpRcvState: pending while a unicast reply is awaited, idle once
        /// receivecallback has stored one.
        /// </summary>
        private const int UDP_UNI_RCV_IDLE = 0;
        private const int UDP_UNI_PEND_RCV = 1;

        /// <summary>
        /// Compared with the UDP_BC_SEND timer value to end the broadcast listening window.
        /// </summary>
        private const int UDP_BROADCAST_SEND_500MSEC = 5;         // ブロードキャスト送信最小時間

        mainForm MainForm;
        /// <summary>
        /// Per-instance timer that drives every wait in this class. The copy constructor creates a
        /// new one rather than sharing it.
        /// </summary>
        CTimer tim;

        public CEthernet(mainForm Form)
        {
            this.MainForm = Form;
            tim = new CTimer(Form);
        }

        /// <summary>
        /// Copies only the form and creates its own timer. targetIpAddr and targetPortNo are not
        /// copied, while the static sockets are shared in any case.
        /// </summary>
        public CEthernet(CEthernet src)
        {
            this.MainForm = src.MainForm;
            tim = new CTimer(this.MainForm);
        }


        /// <summary>
        /// Pings tgtIpAddress with a 1000 ms timeout until it gets a reply, then connects the
        /// shared TcpClient to portNo and records the target. Returns true only after Connect
        /// succeeds, and pErrCode is left untouched then. Six failed pings set
        /// er_CommunicationError before the DWXUpdaterException is thrown, and its empty handler
        /// keeps that code. Any other exception, such as Connect failing, sets the same code in the
        /// general handler.
        /// </summary>
        internal bool ConnectTarget(int portNo, IPAddress tgtIpAddress , ref errCode pErrCode )
        {
            // 指定IPアドレスにピンを打ち到達確認を行い、OKならコネクト
            bool bRet = false;
            int RetryCount = 0;

            try
            {
                using (Ping png = new Ping())
                {
                    // A new TcpClient replaces the shared one on every call, even when the ping
                    // then fails, so IsConnect reports on this attempt only. The one it replaces
                    // is closed first.
                    if (objTcpClient != null) objTcpClient.Close();
                    objTcpClient = new TcpClient();

                    while (true)
                    {
                        // Lets the form process messages between the blocking pings and waits.
                        Application.DoEvents();
                        PingReply pRep = png.Send(tgtIpAddress, 1000);
                        if (pRep.Status == IPStatus.Success)
                        {
                            // Connect blocks until it connects or throws. A throw skips the target
                            // bookkeeping below and ends in the general handler.
                            objTcpClient.Connect(tgtIpAddress, portNo);

                            this.targetIpAddr = tgtIpAddress;
                            this.targetPortNo = portNo;

                            string strLog = string.Format("TCP-Client-Connect[{0}:{1}]", targetIpAddr.ToString(), targetPortNo);
                            CSub.subCommunicationLogWrite(Constant.LOG_TYPE.WRITE_STRING, strLog);
                            break;
                        }
                        else
                        {
                            // There are six pings in all: the first plus five retries, with
                            // SoftWait(Constant.cWAIT_ETHER_CONNECT) between them. The sixth failure ends the loop.
                            if ( RetryCount >= 5 )
                            {
                                pErrCode = errCode.er_CommunicationError;
                                throw new DWXUpdaterException();
                            }
                            RetryCount++;
                            tim.SoftWait(Constant.cWAIT_ETHER_CONNECT);
                        }
                    }
                    // Reached only through the break that follows a successful Connect.
                    bRet = true;
                }
            }
            catch( DWXUpdaterException )
            {
            }
            catch( Exception )
            {
                pErrCode = errCode.er_CommunicationError;
            }

            return bRet;
        }

        /// <summary>
        /// Closes the shared TcpClient and logs the recorded target, but only when IsConnect
        /// reports a connection. Otherwise it does nothing.
        /// </summary>
        public void DisconnectTarget()
        {
            if( this.IsConnect() == true)
            {
                objTcpClient.Close();
                string strLog = string.Format("TCP-Client-Disconnect[{0}:{1}]", targetIpAddr.ToString(), targetPortNo);

                CSub.subCommunicationLogWrite(Constant.LOG_TYPE.WRITE_STRING, strLog);
            }
            
        }

        /// <summary>
        /// Reports the shared client's Connected flag, which reflects its last socket operation.
        /// Returns false when ConnectTarget has not yet created a client.
        /// </summary>
        public bool IsConnect()
        {
            bool bRet = false;

            if (objTcpClient != null)
            {
                bRet = objTcpClient.Connected;
            }

            return bRet;
        }

        /// <summary>
        /// Writes sendSize bytes of sendData to the shared connection and reads one reply into
        /// pRcvData. The reply is a 4-byte header whose bytes 2 and 3 hold the payload length, high
        /// byte first, followed by that many payload bytes. pRcvSize becomes header plus payload.
        /// Returns false on timer expiry, on a reply too large for pRcvData, or on any exception,
        /// such as having no connection or a socket timeout, which the empty catch swallows.
        /// pRcvData is allocated by the caller and is never resized.
        /// </summary>
        public bool SendEthernetPacket(byte[] sendData, int sendSize, ref byte[] pRcvData, ref int pRcvSize)
        {
            bool bRet = false;

            int iRecvCount;
            int iRecvDt = 0;
            int iRecvStep = 0;
            int iRecvSum = 0;

            try
            {
                objTcpClient.SendTimeout = Constant.cTCP_SEND_TIMEOUT;
                objTcpClient.ReceiveTimeout = Constant.cTCP_RCV_TIMEOUT;

                // The stream is fetched on each call and stored in the static field that
                // SendEthernetFactPacket also uses.
                objNetStream = objTcpClient.GetStream();

                objNetStream.Write(sendData, 0, sendSize);
                // In debug mode only the first ten bytes, or fewer if sendSize is smaller, are
                // logged as hex. For example, bytes 0x02 and 0xA0 log as "Send : 02A0".
                if (Constant.DebugMode)
                {
                    string logStr = "Send : ";
                    LogInformation logInfo;

                    logInfo.date = System.DateTime.Now.ToString();
                    logInfo.errorCode = errCode.noError;

                    int RetMaxSize = 10;

                    for (int cnt = 0; (cnt < sendSize) && (cnt < RetMaxSize); cnt++)
                    {
                        logStr += string.Format("{0:X2}", sendData[cnt]);
                    }

                    CSub.subCommunicationLogWrite(Constant.LOG_TYPE.WRITE_STRING, logStr);
                }
                // Clearing and restarting the timer makes the reply window count from this send.
                tim.ClearTimer(E_TIMER_ID.WAIT_FOR_ETHER);
                tim.StartTimer(E_TIMER_ID.WAIT_FOR_ETHER);
                do
                {
                    Application.DoEvents();
                    // Checked before every read, and the method gives up with false once the
                    // WAIT_FOR_ETHER value reaches 3. A Read that blocks is bounded separately by
                    // cTCP_RCV_TIMEOUT, and a timeout there throws into the catch below.
                    if (tim.GetTimerValue(E_TIMER_ID.WAIT_FOR_ETHER) >= 3)
                    {
                        tim.StopTimer(E_TIMER_ID.WAIT_FOR_ETHER);
                        return false;
                    }
                    switch (iRecvStep)
                    {
                        case 0:
                            // Asks only for the header bytes still missing, so step 0 never reads
                            // into the payload.
                            iRecvCount = objNetStream.Read(pRcvData, iRecvSum, GET_RCV_SIZE - iRecvSum);
                            iRecvSum += iRecvCount;
                            // Step 0 waits for a full header. If the read returns fewer bytes, the
                            // step stays at 0 and the next pass reads the rest after them.
                            if (iRecvSum == GET_RCV_SIZE)
                            {
                                // Example: header bytes 2 and 3 of 0x01 and 0x10 give 1×256+16 =
                                // 272 payload bytes, so the full reply is 276 bytes.
                                iRecvDt = pRcvData[2] * 256 + pRcvData[3];
                                // A reply that cannot fit in the caller's buffer is refused before
                                // any payload is read, which keeps step 1's writes inside
                                // pRcvData.
                                if (GET_RCV_SIZE + iRecvDt > pRcvData.Length)
                                {
                                    tim.StopTimer(E_TIMER_ID.WAIT_FOR_ETHER);
                                    return false;
                                }
                                // iRecvSum is reused as the payload count in step 1, so it is
                                // reset here.
                                iRecvSum = 0;
                                iRecvStep = 1;
                            }
                            else
                            {
                                ;
                            }
                            break;
                        case 1:
                            // Payload lands after the header, at offset 4 plus what has already
                            // been read, and only the remaining iRecvDt - iRecvSum bytes are
                            // requested. With a length of zero this reads nothing and finishes at
                            // once.
                            iRecvCount = objNetStream.Read(pRcvData, GET_RCV_SIZE + iRecvSum, iRecvDt - iRecvSum );
                            iRecvSum += iRecvCount;
                            if( ( iRecvSum) == ( iRecvDt ) )
                            {
                                // Setting bRet ends the do-while. pRcvSize is written only on
                                // success.
                                pRcvSize = GET_RCV_SIZE + iRecvDt;
                                bRet = true;
                            }
                            else
                            {
                                ;
                            }
                            break;
                        default:
                            break;
                    }
                } while (bRet != true);


                // Logs the first ten reply bytes in the same way as the send.
                if (Constant.DebugMode)
                {
                    string logStr = "Recv : ";

                    LogInformation logInfo;

                    logInfo.date = System.DateTime.Now.ToString();
                    logInfo.errorCode = errCode.noError;

                    int RetMaxSize = 10;

                    for (int cnt = 0; (cnt < pRcvSize) && (cnt < RetMaxSize); cnt++)
                    {
                        logStr += string.Format("{0:X2}", pRcvData[cnt]);
                    }

                    CSub.subCommunicationLogWrite(Constant.LOG_TYPE.WRITE_STRING, logStr);
                }
                tim.StopTimer(E_TIMER_ID.WAIT_FOR_ETHER);
            }
            catch
            {
                ;
            }
            return bRet;
        }

        /// <summary>
        /// Performs the same send and two-step read as SendEthernetPacket, but the reply header is
        /// 8 bytes, the payload length sits in bytes 5 and 6 (high byte first), and nothing is
        /// logged. Example: bytes 5 and 6 of 0x00 and 0x20 give 32 payload bytes read at offset 8,
        /// so pRcvSize becomes 40. It returns false for the same cases: timer expiry, an oversized
        /// reply and exceptions.
        /// </summary>
        public bool SendEthernetFactPacket(byte[] sendData, int sendSize, ref byte[] pRcvData, ref int pRcvSize)
        {
            bool bRet = false;

            int iRecvCount;
            int iRecvDt = 0;
            int iRecvStep = 0;
            int iRecvSum = 0;

            try
            {
                objTcpClient.SendTimeout = Constant.cTCP_SEND_TIMEOUT;
                objTcpClient.ReceiveTimeout = Constant.cTCP_RCV_TIMEOUT;

                objNetStream = objTcpClient.GetStream();

                objNetStream.Write(sendData, 0, sendSize);
                tim.ClearTimer(E_TIMER_ID.WAIT_FOR_ETHER);
                tim.StartTimer(E_TIMER_ID.WAIT_FOR_ETHER);
                do
                {
                    Application.DoEvents();
                    if (tim.GetTimerValue(E_TIMER_ID.WAIT_FOR_ETHER) >= 3)
                    {
                        tim.StopTimer(E_TIMER_ID.WAIT_FOR_ETHER);
                        return false;
                    }

                    switch (iRecvStep)
                    {
                        case 0:
                            iRecvCount = objNetStream.Read(pRcvData, iRecvSum, 8 - iRecvSum);
                            iRecvSum += iRecvCount;
                            if (iRecvSum == 8)
                            {
                                iRecvDt = pRcvData[5] * 256 + pRcvData[6];
                                // Refuses a reply larger than pRcvData before any payload is read.
                                if (8 + iRecvDt > pRcvData.Length)
                                {
                                    tim.StopTimer(E_TIMER_ID.WAIT_FOR_ETHER);
                                    return false;
                                }
                                iRecvSum = 0;
                                iRecvStep = 1;
                            }
                            else
                            {
                                ;
                            }
                            break;
                        case 1:
                            iRecvCount = objNetStream.Read(pRcvData, 8 + iRecvSum, iRecvDt - iRecvSum);
                            iRecvSum += iRecvCount;
                            if ((iRecvSum) == (iRecvDt))
                            {
                                pRcvSize = 8 + iRecvDt;
                                bRet = true;
                            }
                            else
                            {
                                ;
                            }
                            break;
                        default:
                            break;
                    }

                } while (bRet != true);


                tim.StopTimer(E_TIMER_ID.WAIT_FOR_ETHER);
            }
            catch
            {
                ;
            }
            return bRet;
        }

        /// <summary>
        /// Leaves GVar.sNic with exactly nicNum entries and gives each one a timIp array of a
        /// single null slot, which is the empty state that setIpAddr and isThereIPAdr work with. A
        /// nicNum of zero or less leaves GVar.sNic unchanged.
        /// </summary>
        public void InitTmpIP(int nicNum)
        {
            // Resizing one step at a time ends at length nicNum, and each Resize keeps the entries
            // that fit in the new length.
            for (int num = 0; num <= nicNum - 1; num++)
            {
                Array.Resize(ref GVar.sNic, num + 1);
            }

            for (int num = 0; num <= nicNum - 1; num++)
            {
                Array.Resize(ref GVar.sNic[num].timIp, 1);
                GVar.sNic[num].timIp[0] = null;
            }
        }

        /// <summary>
        /// Builds the broadcast address for ipInfo. netAddrLen counts how many Constant.Bit8Value
        /// masks, taken byte by byte from the table's last entry to its first, are fully set in the
        /// mask. That many leading bits are copied from the address and every bit after them is
        /// set. Returns false only when the result cannot be made into an IPAddress. When every
        /// tested mask bit is set, pIP is left as passed in and the method still returns true.
        /// There is no try, so a null ipAddr or maskAddr throws to the caller.
        /// </summary>
        public bool GetBroadCastAddress(IPInformation ipInfo, ref IPAddress pIP)
        {
            // ブロードキャストアドレス取得
            // IPアドレスの#.#.#.255の場所を求める
            bool bRet = false;
            byte[] addr;
            byte[] mask;
            // srcAddr is resized to the address length, and its zeroed bytes are then built up by
            // OR-ing below.
            byte[] srcAddr = new byte[1];

            bool blCh = false;
            int netAddrLen = 0;
            int i;

            int hostAddressLen;

            addr = ipInfo.ipAddr.GetAddressBytes();
            mask = ipInfo.maskAddr.GetAddressBytes();

            Array.Resize(ref srcAddr, addr.Length);

            for (i = 0; i < mask.Length; i++)
            {
                for (int j = 0; j < Constant.Bit8Value.Length; j++)
                {
                    if ((mask[i] & Constant.Bit8Value[Constant.Bit8Value.Length - 1 - j]) == 
                        Constant.Bit8Value[Constant.Bit8Value.Length - 1 - j])
                    {
                        netAddrLen++;
                    }
                    else
                    {
                        // The first unset mask bit ends both loops, so a mask with gaps is treated
                        // as ending at its first zero.
                        blCh = true;
                        break;
                    }
                }
                if (blCh)
                {
                    break;
                }
            }

            // blCh stays false only if every tested mask bit was set.
            if(blCh)
            {
                hostAddressLen = 0;
                for (i = 0; ( i < addr.Length ); i++)
                {
                    for (int j = 0; j < Constant.Bit8Value.Length; j++)
                    {
                        // hostAddressLen counts bit positions from the start of the address.
                        // Positions past netAddrLen get their bit set, and earlier positions keep
                        // the address bit.
                        hostAddressLen++;
                        if (hostAddressLen > netAddrLen)
                        {
                            srcAddr[i] |= Constant.Bit8Value[Constant.Bit8Value.Length - 1 - j];
                        }
                        else
                        {
                            srcAddr[i] |= (byte)(addr[i] & Constant.Bit8Value[Constant.Bit8Value.Length - 1 - j]);
                        }
                    }
                }
                if (!getIpAddressFormatFromBinaryData(srcAddr, ref pIP))
                {
                    return bRet;
                }
            }
            bRet = true;

            return bRet;
        }


        /// <summary>
        /// Sends one datagram to ipAddr:portNum and starts an asynchronous receive on the same
        /// client without waiting for the reply. Returns true when both the send and BeginReceive
        /// were started. A reply, if one comes, is stored by receivecallback in GVar.sUdpRcvData
        /// and GVar.sUdpRcvSize, and GVar.sUdpRcvState then returns to UDP_UNI_RCV_IDLE. The
        /// WAIT_FOR_ETHER timer is restarted here but is not checked in this method.
        /// </summary>
        public bool UdpSendPacketUnicast(IPAddress ipAddr, int portNum,
            byte[] sendData, int sndSize, ref byte[] pRcvData, ref int pRcvSize)
        {
            // UDP送信
            bool bRet = true;
            UDPState udpState = new UDPState();
            AsyncCallback funcCB = new AsyncCallback(receivecallback);

            // UDPエンドポイント
            udpState.e = new IPEndPoint(ipAddr, portNum);

            // The client of the previous request is closed here, which also ends its receive if
            // no reply came.
            if (objUdpClient != null) objUdpClient.Close();
            // The client is also kept in the static field so that the next call can close it.
            udpState.u = objUdpClient = new UdpClient();

            try
            {
                udpState.u.Send(sendData, sndSize, udpState.e);

                // The debug log covers the whole sendData array, not only the first sndSize bytes.
                if (Constant.DebugMode)
                {
                    string logStr = string.Format("UDP-Unicast-Send[{0}:{1}]   : ", ipAddr.ToString(), portNum);

                    foreach (byte bData in sendData)
                    {
                        logStr += string.Format("{0:X2}", bData);
                    }

                    CSub.subCommunicationLogWrite(Constant.LOG_TYPE.WRITE_STRING, logStr);
                }
            }
            catch
            {
                bRet = false;
            }

            if (bRet == true)
            {
                try
                {
                    tim.ClearTimer(E_TIMER_ID.WAIT_FOR_ETHER);
                    tim.StartTimer(E_TIMER_ID.WAIT_FOR_ETHER);
                    // Pending is set before BeginReceive so that a reply completing quickly cannot
                    // have its idle state overwritten afterwards.
                    GVar.sUdpRcvState = UDP_UNI_PEND_RCV;

                    udpState.u.BeginReceive(funcCB, udpState);
                }
                catch
                {
                    bRet = false;
                }
            }
            return bRet;
        }


        /// <summary>
        /// Handles a completed unicast receive, possibly on a thread other than the form's. It
        /// accepts a datagram of at least 7 bytes that fits GVar.sUdpRcvData, where bytes 5 and 6
        /// give a payload length (high byte first) framed by 7 header bytes and a 2-byte checksum.
        /// Example: length bytes 0x00 and 0x04 give 4+2+7 = 13, so the datagram must hold at least
        /// 13 bytes. A rejected datagram returns early and leaves sUdpRcvState pending.
        /// </summary>
        void receivecallback(IAsyncResult AR)
        {
            try
            {
                UdpClient ucClient = ((UDPState)(AR.AsyncState)).u;
                IPEndPoint ipeEndPoint = ((UDPState)(AR.AsyncState)).e;

                Byte[] receiveBytes = ucClient.EndReceive(AR, ref ipeEndPoint);

                IPAddress senderIpAddr = ipeEndPoint.Address; 
                if ((receiveBytes.Length < 7) || (receiveBytes.Length > GVar.sUdpRcvData.Length))
                {
                    return;
                }
                int rcvSize = (receiveBytes[5] * 256 + receiveBytes[6] + CHECK_SUM_SIZE + 7 );
                if (rcvSize > receiveBytes.Length)
                {
                    return;
                }
                // sUdpRcvSize holds the computed frame size, which can be smaller than the
                // datagram, but the copy below still copies every received byte.
                GVar.sUdpRcvSize = rcvSize;

                for (int cnt = 0; cnt < receiveBytes.Length; cnt++)
                {
                    GVar.sUdpRcvData[cnt] = receiveBytes[cnt];
                }

                // Idle is written only after the data and size are stored, so a reader that sees
                // idle finds them complete.
                GVar.sUdpRcvState = UDP_UNI_RCV_IDLE;
                if (Constant.DebugMode)
                {
                    string logStr = string.Format("UDP-Unicast-Recv[{0}]   : ", senderIpAddr.ToString());

                    foreach (byte bData in receiveBytes)
                    {
                        logStr += string.Format("{0:X2}", bData);
                    }

                    CSub.subCommunicationLogWrite(Constant.LOG_TYPE.WRITE_STRING, logStr);
                }
            }
            catch
            {
                // When the client has been closed, for example by the next unicast call,
                // EndReceive throws, and the callback ends here with the state still pending.
                ;
            }
        }


        /// <summary>
        /// Sends one datagram to ipAddr:udpPortNum from a new UdpClient, then listens on that
        /// client while pumping messages until the UDP_BC_SEND timer reaches
        /// UDP_BROADCAST_SEND_500MSEC. Each reply is handled by receivecallback_BroadCast, which
        /// records new device addresses in GVar. Returns false only if the send throws, and the
        /// listening phase always ends with true. The client is closed before returning, so replies
        /// that arrive after the window are not read.
        /// </summary>
        public bool UdpSendPacketBroadcast(IPAddress ipAddr, int udpPortNum, 
            byte[] sendData, int sndSize, ref byte[] pRcvData, ref int pRcvSize)
        {
            bool bRet = true;
            int InitFlg = 0;


            UDPState udpState = new UDPState();
 
            // UDPエンドポイント
            udpState.e = new IPEndPoint(ipAddr, udpPortNum);

            udpState.u = new UdpClient();

            try
            {
                // BroadcastRcv false means no receive is outstanding, and it is cleared before the
                // first receive is started.
                BroadcastRcv = false;

                tim.ClearTimer(E_TIMER_ID.UDP_BC_SEND);
                // The window starts before Send, so the time spent sending counts against it.
                tim.StartTimer(E_TIMER_ID.UDP_BC_SEND);

                udpState.u.Send(sendData, sndSize, udpState.e);

                if (Constant.DebugMode)
                {
                    string logStr = string.Format("UDP-Broadcast-Send[{0}:{1}]   : ", ipAddr.ToString(), udpPortNum);

                    foreach (byte bData in sendData)
                    {
                        logStr += string.Format("{0:X2}", bData);
                    }

                    CSub.subCommunicationLogWrite(Constant.LOG_TYPE.WRITE_STRING, logStr);
                }
            }
            catch
            {
                bRet = false;
            }

            if (bRet == true)
            {
                bool bEnd = false;
                do
                {
                    Application.DoEvents();
                    switch (InitFlg)
                    {
                        case 0:
                            if( tim.GetTimerValue(E_TIMER_ID.UDP_BC_SEND) >= UDP_BROADCAST_SEND_500MSEC)
                            {
                                tim.StopTimer(E_TIMER_ID.UDP_BC_SEND);
                                bRet = true;
                                bEnd = true;
                            }
                            else
                            {
                                try
                                {
                                    // 送信データチェック(送信のみ行っているので共用化OK)
                                    if (BroadcastRcv == false)
                                    {
                                        // A new receive starts only after the callback has cleared
                                        // BroadcastRcv, so one receive is outstanding at a time
                                        // and several replies can be collected within the window.
                                        BroadcastRcv = true;
                                        udpState.u.BeginReceive(new AsyncCallback(receivecallback_BroadCast), udpState);
                                    }
                                }
                                catch
                                {
                                    // If BeginReceive throws, state 1 starts no further receives
                                    // and only waits out the same window.
                                    InitFlg = 1;
                                }

                            }
                            break;
                        case 1:
                            if (tim.GetTimerValue(E_TIMER_ID.UDP_BC_SEND) >= UDP_BROADCAST_SEND_500MSEC)
                            {
                                tim.StopTimer(E_TIMER_ID.UDP_BC_SEND);
                                bRet = true;
                                bEnd = true;
                            }
                            else
                            {
                                ;
                            }
                            break;
                    }
                } while (bEnd != true);
            }
            // Closing ends any receive still outstanding. Its callback's EndReceive then throws
            // and is caught there.
            udpState.u.Close();
            udpState = null;
           
            return bRet;
        }


        /// <summary>
        /// Validates one reply to the detect broadcast and records the device address it carries.
        /// The datagram is first copied to GVar.sUdpRcvData, then accepted when it has at least 7
        /// bytes, byte 3 equals cRCV_ACK, byte 4 equals cCMD_ETHER_UDP_DETECT_DEVICE, the length in
        /// bytes 5 and 6 is at least 4, and the datagram holds 7 + length bytes plus the 2-byte
        /// checksum. Payload offsets 7 to 10 form the IPv4 address.
        /// </summary>
        private void receivecallback_BroadCast(IAsyncResult AR)
        {
            UdpClient ucClient = ((UDPState)(AR.AsyncState)).u;
            IPEndPoint ipeEndPoint = ((UDPState)(AR.AsyncState)).e;
            Byte[] receiveBytes;
            IPAddress senderIpAddr = ipeEndPoint.Address;

            ushort rcvSize;
            ushort hCheckSum;
            IPAddress RcvIP = null;
            Byte[] RcvIPData = new Byte[4];


            try
            {
                receiveBytes = ucClient.EndReceive(AR, ref ipeEndPoint);
                senderIpAddr = ipeEndPoint.Address;

                // An oversized datagram throws to the catch, which skips the copy and the log.
                if (receiveBytes.Length > GVar.sUdpRcvData.Length)
                {
                    throw new DWXUpdaterException();
                }

                for (int cnt = 0; cnt < receiveBytes.Length; cnt++)
                {
                    GVar.sUdpRcvData[cnt] = receiveBytes[cnt];
                }
                if ((receiveBytes.Length >= 7) &&
                    (GVar.sUdpRcvData[3] == Constant.cRCV_ACK) &&
                    (GVar.sUdpRcvData[4] == Constant.cCMD_ETHER_UDP_DETECT_DEVICE))
                {
                    rcvSize = (ushort)((GVar.sUdpRcvData[5] * 256) + GVar.sUdpRcvData[6]);

                    if ((rcvSize >= RcvIPData.Length) &&
                        (rcvSize + 7 + CHECK_SUM_SIZE <= receiveBytes.Length))
                    {
                        // The checksum follows the payload, high byte first. With a length of 4 it
                        // sits at offsets 11 and 12 and covers offsets 0 to 10.
                        ushort rcvCheckSum = (ushort)((GVar.sUdpRcvData[rcvSize + 7] * 256) + GVar.sUdpRcvData[rcvSize + 8]);
                        hCheckSum = calcCheckSum_Ether(GVar.sUdpRcvData, 0, (7 + rcvSize));
                        if (rcvCheckSum == hCheckSum)
                        {
                            for (int cnt = 0; cnt < RcvIPData.Length; cnt++)
                            {
                                RcvIPData[cnt] = GVar.sUdpRcvData[(7 + cnt)];
                            }
                            if (getIpAddressFormatFromBinaryData(RcvIPData, ref RcvIP) == true)
                            {
                                // 記憶済みアドレスでない場合にのみデータ更新
                                if (isThereIPAdr(GVar.sNic[GVar.sNicIndex].timIp, RcvIP) != true)
                                {
                                    // 記憶済みアドレスの個数を１つ増やす
                                    setIpAddr(ref GVar.sNic[GVar.sNicIndex].timIp, RcvIP);

                                    // 新規受信IPアドレス件数を１つ以上に設定
                                    GVar.sGetDWRNum++;
                                }
                            }
                        }
                    }
                }

                if (Constant.DebugMode)
                {
                    string logStr = string.Format("UDP-Broadcast-Recv[{0}]   : ", senderIpAddr.ToString());

                    foreach (byte bData in receiveBytes)
                    {
                        logStr += string.Format("{0:X2}", bData);
                    }

                    CSub.subCommunicationLogWrite(Constant.LOG_TYPE.WRITE_STRING, logStr);
                }
            }
            catch
            {
                ;
            }
            // Runs after the try and its catch, so even a failed EndReceive clears the flag.
            BroadcastRcv = false;
        }

        /// <summary>
        /// Adds the bytes from startAddr up to index calcSize - 1, so calcSize is an end index
        /// rather than a count. It keeps the running sum below 0x10000 and returns its 16-bit two's
        /// complement. Example: bytes 0x01 and 0x02 sum to 3, which gives 0x10000 - 3 = 0xFFFD. A
        /// sum of zero gives 0.
        /// </summary>
        private UInt16 calcCheckSum_Ether(Byte[] bData, int startAddr, int calcSize)
        {
            // Ethernetパケットチェックサム計算（Ｇ機種）
            int sum = 0;

            for (int num = startAddr; num <= (calcSize - 1); num++)
            {
                sum += bData[num];
                // Each byte adds at most 0xFF, so a single subtraction is enough to wrap the sum.
                if (sum >= 0x10000)
                {
                    sum -= 0x10000;
                }
            }

            // Subtraction binds tighter than &, so this computes (0x10000 − sum) & 0xffff.
            sum = 0x10000 - sum & 0xffff;

            return (ushort)sum;
        }

        /// <summary>
        /// Searches linearly with object.Equals, which compares IPAddress values rather than
        /// references. It is false for the null spare slot that setIpAddr keeps at the end of the
        /// array.
        /// </summary>
        private bool isThereIPAdr(IPAddress[] SrcIpAddr, IPAddress DstIpAddr)
        {
            // 受信したIP情報が登録済みかをチェック
            bool bRet = false;

            for (int cnt = 0; cnt <= SrcIpAddr.Length - 1; cnt++)
            {
                if (object.Equals(SrcIpAddr[cnt], DstIpAddr))
                {
                    bRet = true;
                    break;
                }
            }
            return bRet;
        }

        /// <summary>
        /// Turns exactly four bytes into a dotted IPv4 address, so 192, 168, 0, 10 becomes
        /// 192.168.0.10. Any other length returns false and leaves pIpAddr unchanged.
        /// </summary>
        private bool getIpAddressFormatFromBinaryData(Byte[] bDat, ref IPAddress pIpAddr)
        {
            // バイナリフォーマットの文字列データから IPAddress型に変換する
            bool bRet = false;

            try
            {
                if (bDat.Length == 4)
                {
                    string tmpData = bDat[0].ToString() + ".";

                    tmpData += bDat[1].ToString() + ".";
                    tmpData += bDat[2].ToString() + ".";
                    tmpData += bDat[3].ToString();

                    pIpAddr = IPAddress.Parse(tmpData);
                    bRet = true;
                }
            }
            catch
            {
                ;
            }
            return bRet;
        }

        /// <summary>
        /// Builds a dotted string from the first four address bytes, which for an IPv6 address are
        /// only its first four bytes. A null address or one shorter than four bytes yields an empty
        /// string.
        /// </summary>
        internal string GetStringIpAddressFromIpAddress(IPAddress ipAddr)
        {
            // IPaddressから文字列のIPアドレスを取得
            string strIP = "";
            try
            {
                Byte[] valIp = ipAddr.GetAddressBytes();

                strIP = valIp[0].ToString() + ".";
                strIP += valIp[1].ToString() + ".";
                strIP += valIp[2].ToString() + ".";
                strIP += valIp[3].ToString();
            }
            catch
            {
                strIP = "";
                return strIP;
            }
            return strIP;
        }

        /// <summary>
        /// Fills ptIP with the IPv4 unicast address and mask of each interface that is up and is
        /// neither loopback nor tunnel, and returns the count. Each find writes at index iRet and
        /// then grows the array by one, and the final resize drops the spare slot. Example: with a
        /// length-1 array passed in, two addresses grow it to 3, the trim leaves 2, and 2 is
        /// returned. An empty array makes the first write throw. Any exception returns 0 and leaves
        /// ptIP as it was at that point.
        /// </summary>
        public int GetNetworkInterface(ref IPInformation[] ptIP)
        // IP情報取得
        {
            int iRet = 0;

            try
            {
                NetworkInterface[] adapter;
                adapter = NetworkInterface.GetAllNetworkInterfaces();

                int i;
                for (i = 0; i < adapter.Length; i++)
                {
                    NetworkInterface adap = adapter[i];

                    // 動作していて 自局/トンネル以外のインタフェース
                    if((adap.OperationalStatus == OperationalStatus.Up) && 
                        (adap.NetworkInterfaceType != NetworkInterfaceType.Loopback) &&
                        (adap.NetworkInterfaceType != NetworkInterfaceType.Tunnel))
                    {
                        IPInterfaceProperties props = adap.GetIPProperties();

                        if (props != null)
                        {
                            foreach (UnicastIPAddressInformation ip in props.UnicastAddresses)
                            {
                                if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                                {
                                    ptIP[iRet].ipAddr = ip.Address;
                                    ptIP[iRet].maskAddr = ip.IPv4Mask;

                                    // 配列は一つずつ増やしていく
                                    Array.Resize(ref ptIP, ptIP.Length + 1);

                                    iRet++;
                                }
                            }
                        }
                    }
                }
                // 一つ大きいサイズの配列のうち最後の一つを削除
                Array.Resize(ref ptIP, ptIP.Length - 1);
            }
            catch
            {
                iRet = 0;
            }
            return iRet;
        }

        /// <summary>
        /// Keeps the array ending in one spare slot: the new address goes into the last element,
        /// then the array grows by one. Example: [null] becomes [a, null] and then [a, b, null], so
        /// the stored addresses number Length - 1. An empty array throws, and the method returns
        /// false.
        /// </summary>
        private bool setIpAddr(ref IPAddress[] pSrcIpAddr, IPAddress DstIpAddr)
        {
            // 送信IPアドレスを1要素追加する
            bool bRet = false;

            try
            {
                pSrcIpAddr[pSrcIpAddr.Length - 1] = DstIpAddr;
                Array.Resize(ref pSrcIpAddr, pSrcIpAddr.Length + 1);
                bRet = true;
            }
            catch
            {
            }
            return bRet;
        }

        private enum E_TCP_SND_TYPE : int
        {
            BOOT = 0,
            APL = 1,
        };

        /// <summary>
        /// Uses the same mask count as GetBroadCastAddress, but keeps only the address bits within
        /// netAddrLen and leaves the rest zero. The try makes a null address or mask return false
        /// instead of throwing. When every tested mask bit is set, pNetAddr is left as passed in
        /// and true is returned.
        /// </summary>
        public bool GetNetworkAddress(IPInformation ipInfo, ref IPAddress pNetAddr)
        {
            // ネットワークアドレス取得
            // IPアドレスの#.#.#.0の場所を求める
            bool bRet = false;
            bool bChk = false;
            byte[] addr;
            byte[] mask;
            byte[] srcAddr = new byte[1];

            try
            {
                addr = ipInfo.ipAddr.GetAddressBytes();
                mask = ipInfo.maskAddr.GetAddressBytes();

                Array.Resize(ref srcAddr, addr.Length);

                int j;

                int netAddrLen = 0;
                for (int i = 0; i < mask.Length; i++)
                {
                    for (j = 0; j < Constant.Bit8Value.Length; j++)
                    {
                        if ((mask[i] & Constant.Bit8Value[Constant.Bit8Value.Length - 1 - j]) == Constant.Bit8Value[Constant.Bit8Value.Length - 1 - j])
                        {
                            netAddrLen++;
                        }
                        else
                        {
                            bChk = true;
                            break;
                        }
                    }
                    if (bChk)
                    {
                        break;
                    }
                }
                if (bChk)
                {
                    j = 0;
                    for (int i = 0; i < addr.Length; i++)
                    {
                        for (int k = 0; k < Constant.Bit8Value.Length; k++)
                        {
                            j++;
                            // j counts bit positions across the whole address. Bits past
                            // netAddrLen are never OR-ed in, so they stay zero.
                            if (j <= netAddrLen)
                            {
                                srcAddr[i] |= (byte)(addr[i] & Constant.Bit8Value[Constant.Bit8Value.Length - 1 - k]);
                            }
                        }
                    }
                    if (!getIpAddressFormatFromBinaryData(srcAddr, ref pNetAddr))
                    {
                        // IP情報の不備
                        throw new DWXUpdaterException();
                    }
                }

                bRet = true;
            }
            catch
            {
                ;
            }

            return bRet;
        }

        public bool CheckHostAddress(IPAddress dstIpAddr, IPAddress startIp, IPAddress endIp)
        {
            // 指定範囲の最終二つのアドレスをチェック
            bool bRet = false;

            byte[] dstIp = dstIpAddr.GetAddressBytes();
            byte[] startAddr = startIp.GetAddressBytes();
            byte[] endAddr = endIp.GetAddressBytes();

            uint dstAddr = 0;
            uint _startAddr = 0;
            uint _endAddr = 0;

            for (int cnt = 0; cnt < dstIp.Length; cnt++)
            {
                dstAddr |= (uint)dstIp[dstIp.Length - 1 - cnt] << (8 * cnt);
                _startAddr |= (uint)startAddr[dstIp.Length - 1 - cnt] << (8 * cnt);
                _endAddr |= (uint)endAddr[dstIp.Length - 1 - cnt] << (8 * cnt);
            }

            if ((dstAddr > _startAddr) && (dstAddr < _endAddr))
            {
                bRet = true;
            }

            return bRet;
        }
    }
}
