/*
 * Builds binary command packets for flash erase, program and read, version and identity reads, and
 * UDP device contact, sends them through a CEthernet instance, and turns the reply into a result.
 * Each command method fills a fresh request array, hands it to one of CEthernet's send methods,
 * and checks a single status byte against ACK: offset 6 for length-framed packets, offset 3 for
 * checksummed ones. The only state carried between calls is seqNo. It is stamped into byte 1 of
 * every request and advanced by incSeqNo once a reply is accepted, and in some methods also on
 * NAK, so a failed send leaves it unchanged. The UDP connection request also polls the global
 * receive state and buffer in GVar against a CTimer, and clears that buffer when it finishes.
 */
using System;
using System.Net;
using System.Windows.Forms;

namespace Sony.PelraVia.DWX.Updater
{
    /// <summary>
    /// Each public Cmd method is self-contained: it allocates its own request and reply buffers.
    /// The only per-instance state shared between calls is seqNo and the two helper objects created
    /// in the constructor.
    /// </summary>
    public class CEthernetCommand
    {
        /// <summary>
        /// Transport used by every command method; built from the form passed to the constructor.
        /// </summary>
        private CEthernet Ethernet;
        /// <summary>
        /// Only CmdUdpConnectionRequest uses this timer: it reads WAIT_FOR_ETHER during its wait
        /// and stops it in its finally block.
        /// </summary>
        private CTimer Tim;

        /// <summary>
        /// Status value meaning the device accepted the command; compared at parcv[6] for
        /// length-framed replies and at parcv[3] for checksummed ones.
        /// </summary>
        private const byte CMD_ACK = 0x41;
        /// <summary>
        /// Status value for a rejected command; only some read methods test for it, and those still
        /// advance seqNo when it arrives.
        /// </summary>
        private const byte CMD_NAK = 0x4E;

        /// <summary>
        /// Sequence number written into byte 1 of each request. It starts at zero as a field
        /// default and changes only through incSeqNo after an accepted reply, so a send that fails
        /// is retried with the same number.
        /// </summary>
        private byte seqNo;

        /// <summary>
        /// Both helpers receive the same form; each CEthernetCommand owns its own CEthernet and
        /// CTimer.
        /// </summary>
        public CEthernetCommand(mainForm Form)
        {
            Ethernet = new CEthernet(Form);
            Tim = new CTimer(Form);
        }
        
        #region Main Function
        /// <summary>
        /// Returns the next sequence number, wrapping 0xFF to 0x00, e.g. 0xFE gives 0xFF and then
        /// 0x00. The byte is passed by value, so callers must store the result back into seqNo.
        /// </summary>
        private byte incSeqNo(byte seq)
        {
            if (seq == 0xFF) seq = 0x00;
            else seq++;
            return seq;
        }

        /// <summary>
        /// Clamps a payload length so a copy loop stays inside both arrays: count is limited by the
        /// bytes left in the source after srcOffset and by the destination length, and never drops
        /// below zero. Example: rcvSize 263 on a 300-byte buffer at offset 7 into a 256-byte page
        /// gives min(256, min(293, 256)) = 256; a 5-byte reply gives 5 - 7 = -2, clamped to 0, so
        /// nothing is copied.
        /// </summary>
        private static int boundedCount(int count, int srcLength, int srcOffset, int dstLength)
        {
            return Math.Max(0, Math.Min(count, Math.Min(srcLength - srcOffset, dstLength)));
        }
        #endregion
        
        #region Command (CFG Flash ROM)
        /// <summary>
        /// Queries the CFG flash target's type. Only the ACK is checked; no reply data is handed
        /// back to the caller.
        /// </summary>
        public bool CmdCfgFlashTypeRead()
        {
            bool ret = false;
            byte[] pacmd = new byte[6];
            byte[] parcv = new byte[20];
            int cmdSize = pacmd.Length;
            int rcvSize = 0;

            // Create Command Packet
            pacmd[0] = Constant.cCMD_ETHER_PACKET_KIND;
            pacmd[1] = seqNo;
            // Bytes 2-3 hold the count of bytes after the 4-byte header (kind, sequence, two
            // length bytes), big-endian; for this 6-byte packet that is 2, sent as 0x00, 0x02.
            pacmd[2] = (byte)((cmdSize - 4) / 256);
            pacmd[3] = (byte)((cmdSize - 4) % 256);
            pacmd[4] = Constant.cTARGET_FPGA_CFG;
            pacmd[5] = Constant.cCMD_ETHER_CFG_FLASH_TYPE_READ;

            // SendEthernetPacket fills parcv and rcvSize; a false return skips the status check
            // and leaves seqNo unchanged.
            if (Ethernet.SendEthernetPacket(pacmd, cmdSize, ref parcv, ref rcvSize))
            {
                // Anything other than ACK at byte 6, NAK included, returns false without advancing
                // seqNo.
                if (parcv[6] == CMD_ACK)
                {
                    // Advancing only after ACK means a retried command reaches the device with the
                    // same sequence number.
                    seqNo = incSeqNo(seqNo);
                    ret = true;
                }
            }
            return ret;
        }

        /// <summary>
        /// Erases one CFG flash sector chosen by sectorNo; the two bytes after it are sent as zero.
        /// </summary>
        public bool CmdCfgFlashSectorErase(byte sectorNo)
        {
            bool ret = false;
            byte[] pacmd = new byte[9];
            byte[] parcv = new byte[20];
            int cmdSize = pacmd.Length;
            int rcvSize = 0;

            // Create Command Packet
            pacmd[0] = Constant.cCMD_ETHER_PACKET_KIND;
            pacmd[1] = seqNo;
            // With a 9-byte packet the length field is 5, sent as 0x00, 0x05.
            pacmd[2] = (byte)((cmdSize - 4) / 256);
            pacmd[3] = (byte)((cmdSize - 4) % 256);
            pacmd[4] = Constant.cTARGET_FPGA_CFG;
            pacmd[5] = Constant.cCMD_ETHER_CFG_FLASH_SECTOR_ERASE;
            pacmd[6] = sectorNo;
            pacmd[7] = 0x00;
            pacmd[8] = 0x00;

            if (Ethernet.SendEthernetPacket(pacmd, cmdSize, ref parcv, ref rcvSize))
            {
                if (parcv[6] == CMD_ACK)
                {
                    seqNo = incSeqNo(seqNo);
                    ret = true;
                }
            }
            return ret;
        }

        /// <summary>
        /// Erases the whole CFG flash with a 6-byte packet that carries no parameters.
        /// </summary>
        public bool CmdCfgFlashBulkErase()
        {
            bool ret = false;
            byte[] pacmd = new byte[6];
            byte[] parcv = new byte[20];
            int cmdSize = pacmd.Length;
            int rcvSize = 0;

            // Create Command Packet
            pacmd[0] = Constant.cCMD_ETHER_PACKET_KIND;
            pacmd[1] = seqNo;
            pacmd[2] = (byte)((cmdSize - 4) / 256);
            pacmd[3] = (byte)((cmdSize - 4) % 256);
            pacmd[4] = Constant.cTARGET_FPGA_CFG;
            pacmd[5] = Constant.cCMD_ETHER_CFG_FLASH_BULK_ERASE;

            if (Ethernet.SendEthernetPacket(pacmd, cmdSize, ref parcv, ref rcvSize))
            {
                if (parcv[6] == CMD_ACK)
                {
                    seqNo = incSeqNo(seqNo);
                    ret = true;
                }
            }
            return ret;
        }
        /// <summary>
        /// Writes one CFG flash page at twriteData.address. cmdSize follows twriteData.size, not
        /// the array: a 256-byte page gives cmdSize 265 and a length field of 261, sent as 0x01,
        /// 0x05.
        /// </summary>
        public bool CmdCfgFlashPageProgram(RomData twriteData)
        {
            bool ret = false;
            byte[] pacmd = new byte[265];
            byte[] parcv = new byte[20];
            int cmdSize = twriteData.size + 9;
            int rcvSize = 0;
            long wAdr = twriteData.address;

            // Create Command Packet
            pacmd[0] = Constant.cCMD_ETHER_PACKET_KIND;
            pacmd[1] = seqNo;
            pacmd[2] = (byte)((cmdSize - 4) / 256);
            pacmd[3] = (byte)((cmdSize - 4) % 256);
            pacmd[4] = Constant.cTARGET_FPGA_CFG;
            pacmd[5] = Constant.cCMD_ETHER_CFG_FLASH_PAGE_PROGRAM;
            // The address goes out as 3 big-endian bytes: 0x012345 gives 0x01, then the remainder
            // 0x2345 gives 0x23 and 0x45. Only the low 24 bits fit, because the byte cast drops
            // anything above them.
            pacmd[6] = (byte)(wAdr / 0x010000);
            wAdr = wAdr % 0x010000;
            pacmd[7] = (byte)(wAdr / 0x0100);
            pacmd[8] = (byte)(wAdr % 0x0100);

            // Copies cCFG_PAGE_SIZE bytes starting at offset 9, so twriteData.data must hold that
            // many bytes and 9 + cCFG_PAGE_SIZE must fit in the 265-byte array.
            for (int i = 0; i < Constant.cCFG_PAGE_SIZE; i++)
                pacmd[9 + i] = twriteData.data[i];

            if (Ethernet.SendEthernetPacket(pacmd, cmdSize, ref parcv, ref rcvSize))
            {
                if (parcv[6] == CMD_ACK)
                {
                    seqNo = incSeqNo(seqNo);
                    ret = true;
                }
            }
            return ret;
        }
        /// <summary>
        /// Reads one CFG flash page at a 3-byte address. On ACK, data is overwritten from index 0
        /// and size becomes the number of bytes actually copied; on failure both are left as passed
        /// in.
        /// </summary>
        public bool CmdCfgFlashPageRead(ref RomData ptReadData)
        {
            bool ret = false;
            byte[] pacmd = new byte[9];
            // The 300-byte reply buffer leaves 293 bytes of payload room after the 7-byte reply
            // header.
            byte[] parcv = new byte[300];
            int cmdSize = pacmd.Length;
            int rcvSize = 0;
            long rAdr = ptReadData.address;

            // Create Command Packet
            pacmd[0] = Constant.cCMD_ETHER_PACKET_KIND;
            pacmd[1] = seqNo;
            pacmd[2] = (byte)((cmdSize - 4) / 256);
            pacmd[3] = (byte)((cmdSize - 4) % 256);
            pacmd[4] = Constant.cTARGET_FPGA_CFG;
            pacmd[5] = Constant.cCMD_ETHER_CFG_FLASH_PAGE_READ;
            pacmd[6] = (byte)(rAdr / 0x010000);
            rAdr = rAdr % 0x010000;
            pacmd[7] = (byte)(rAdr / 0x0100);
            pacmd[8] = (byte)(rAdr % 0x0100);

            if (Ethernet.SendEthernetPacket(pacmd, cmdSize, ref parcv, ref rcvSize))
            {
                if (parcv[6] == CMD_ACK)
                {
                    // The payload length is rcvSize minus the 7 header bytes, clamped so it fits
                    // both parcv and ptReadData.data.
                    ptReadData.size = boundedCount(rcvSize - 7, parcv.Length, 7, ptReadData.data.Length);
                    for (int i = 0; i < ptReadData.size; i++)
                        ptReadData.data[i] = parcv[7 + i];

                    seqNo = incSeqNo(seqNo);
                    ret = true;
                }
            }
            return ret;
        }
        #endregion
        
        #region Command (RM Flash ROM)
        /// <summary>
        /// Queries the RM target's CPU type; as with the CFG type read, only the ACK is checked and
        /// nothing is returned.
        /// </summary>
        public bool CmdRmCpuTypeRead()
        {
            bool ret = false;
            byte[] pacmd = new byte[6];
            byte[] parcv = new byte[20];
            int cmdSize = pacmd.Length;
            int rcvSize = 0;

            // Create Command Packet
            pacmd[0] = Constant.cCMD_ETHER_PACKET_KIND;
            pacmd[1] = seqNo;
            pacmd[2] = (byte)((cmdSize - 4) / 256);
            pacmd[3] = (byte)((cmdSize - 4) % 256);
            pacmd[4] = Constant.cTARGET_RM_FLASH;
            pacmd[5] = Constant.cCMD_ETHER_RM_CPU_TYPE_READ;

            if (Ethernet.SendEthernetPacket(pacmd, cmdSize, ref parcv, ref rcvSize))
            {
                if (parcv[6] == CMD_ACK)
                {
                    seqNo = incSeqNo(seqNo);
                    ret = true;
                }
            }
            return ret;
        }

        /// <summary>
        /// Bulk-erases RM flash. Its reply buffer is 21 bytes, but only byte 6 of it is read.
        /// </summary>
        public bool CmdRmFlashBulkErase()
        {
            bool ret = false;
            byte[] pacmd = new byte[6];
            byte[] parcv = new byte[21];
            int cmdSize = pacmd.Length;
            int rcvSize = 0;

            // Create Command Packet
            pacmd[0] = Constant.cCMD_ETHER_PACKET_KIND;
            pacmd[1] = seqNo;
            pacmd[2] = (byte)((cmdSize - 4) / 256);
            pacmd[3] = (byte)((cmdSize - 4) % 256);
            pacmd[4] = Constant.cTARGET_RM_FLASH;
            pacmd[5] = Constant.cCMD_ETHER_RM_FLASH_BULK_ERASE;

            if (Ethernet.SendEthernetPacket(pacmd, cmdSize, ref parcv, ref rcvSize))
            {
                if (parcv[6] == CMD_ACK)
                {
                    seqNo = incSeqNo(seqNo);
                    ret = true;
                }
            }
            return ret;
        }
        
        /// <summary>
        /// Writes one RM flash page. Here cmdSize is the fixed 265-byte array length whatever
        /// twriteData.size holds, so the length field is always 261, sent as 0x01, 0x05.
        /// </summary>
        public bool CmdRmFlashPageProgram(RomData twriteData)
        {
            bool ret = false;
            byte[] pacmd = new byte[265];
            byte[] parcv = new byte[20];
            int cmdSize = pacmd.Length;
            int rcvSize = 0;
            long wAdr = twriteData.address;

            // Create Command Packet
            pacmd[0] = Constant.cCMD_ETHER_PACKET_KIND;
            pacmd[1] = seqNo;
            pacmd[2] = (byte)((cmdSize - 4) / 256);
            pacmd[3] = (byte)((cmdSize - 4) % 256);
            pacmd[4] = Constant.cTARGET_RM_FLASH;
            pacmd[5] = Constant.cCMD_ETHER_RM_FLASH_PAGE_PROGRAM;
            pacmd[6] = (byte)(wAdr / 0x010000);
            wAdr = wAdr % 0x010000;
            pacmd[7] = (byte)(wAdr / 0x0100);
            pacmd[8] = (byte)(wAdr % 0x0100);

            // Copies cRM_CPU_PAGE_SIZE bytes from offset 9. Any bytes after them stay zero but are
            // still counted in cmdSize.
            for (int i = 0; i < Constant.cRM_CPU_PAGE_SIZE; i++)
                pacmd[9 + i] = twriteData.data[i];

            if (Ethernet.SendEthernetPacket(pacmd, cmdSize, ref parcv, ref rcvSize))
            {
                if (parcv[6] == CMD_ACK)
                {
                    seqNo = incSeqNo(seqNo);
                    ret = true;
                }
            }
            return ret;
        }

        /// <summary>
        /// Same request layout and reply clamping as CmdCfgFlashPageRead, addressed to the RM flash
        /// target.
        /// </summary>
        public bool CmdRmFlashPageRead(ref RomData ptReadData)
        {
            bool ret = false;
            byte[] pacmd = new byte[9];
            byte[] parcv = new byte[300];
            int cmdSize = pacmd.Length;
            int rcvSize = 0;
            long rAdr = ptReadData.address;

            // Create Command Packet
            pacmd[0] = Constant.cCMD_ETHER_PACKET_KIND;
            pacmd[1] = seqNo;
            pacmd[2] = (byte)((cmdSize - 4) / 256);
            pacmd[3] = (byte)((cmdSize - 4) % 256);
            pacmd[4] = Constant.cTARGET_RM_FLASH;
            pacmd[5] = Constant.cCMD_ETHER_RM_FLASH_PAGE_READ;
            pacmd[6] = (byte)(rAdr / 0x010000);
            rAdr = rAdr % 0x010000;
            pacmd[7] = (byte)(rAdr / 0x0100);
            pacmd[8] = (byte)(rAdr % 0x0100);

            if (Ethernet.SendEthernetPacket(pacmd, cmdSize, ref parcv, ref rcvSize))
            {
                if (parcv[6] == CMD_ACK)
                {
                    ptReadData.size = boundedCount(rcvSize - 7, parcv.Length, 7, ptReadData.data.Length);
                    for (int i = 0; i < ptReadData.size; i++)
                        ptReadData.data[i] = parcv[7 + i];

                    seqNo = incSeqNo(seqNo);
                    ret = true;
                }
            }
            return ret;
        }
        #endregion

        #region Command (Test)
        /// <summary>
        /// Returns one of three results. E_ACK comes after copying 11 version bytes (parcv[7..17])
        /// into pCPUVersion, which must have at least 11 elements. E_NAK means the command was
        /// rejected. E_NG means the send failed or the status byte was neither value.
        /// </summary>
        public E_CMD_RET CmdTestReadMainCpuVersion(ref Byte[] pCPUVersion)
        {
            E_CMD_RET ret = E_CMD_RET.E_NG;
            byte[] pacmd = new byte[6];
            byte[] parcv = new byte[20];
            int cmdSize = pacmd.Length;
            int rcvSize = 0;

            // Create Command Packet
            pacmd[0] = Constant.cCMD_ETHER_PACKET_KIND;
            pacmd[1] = seqNo;
            pacmd[2] = (byte)((cmdSize - 4) / 256);
            pacmd[3] = (byte)((cmdSize - 4) % 256);
            pacmd[4] = Constant.cTARGET_TEST;
            pacmd[5] = Constant.cCMD_TEST_READ_MAIN_CPU_VERSION;

            // Send CMD, Receive ACK/NAK
            if (Ethernet.SendEthernetPacket(pacmd, cmdSize, ref parcv, ref rcvSize))
            {
                if (parcv[6] == CMD_ACK)
                {
                    // Analize Data
                    for (int i = 0; i <= 10; i++)
                        pCPUVersion[i] = parcv[7 + i];

                    seqNo = incSeqNo(seqNo);
                    ret = E_CMD_RET.E_ACK;
                }
                else if (parcv[6] == CMD_NAK)
                {
                    // NAK advances seqNo here as well, unlike the flash commands, which keep it on
                    // NAK.
                    seqNo = incSeqNo(seqNo);
                    ret = E_CMD_RET.E_NAK;
                }
            }
            return ret;
        }
        /// <summary>
        /// Reads a version selected by target, using the checksummed packet form sent through
        /// SendEthernetFactPacket. On ACK it copies 13 bytes, parcv[7..19], which ends exactly at
        /// the last element of the 20-byte reply buffer, so pCPUVersion needs at least 13 elements.
        /// </summary>
        private bool CmdReadVersion(ref Byte[] pCPUVersion, byte target)
        {
            bool ret = false;
            byte[] pacmd = new byte[10];
            byte[] parcv = new byte[20];
            int cmdSize = pacmd.Length;
            int rcvSize = 0;

            // Create Command Packet
            pacmd[0] = Constant.cCMD_ETHER_PACKET_FACT;
            pacmd[1] = seqNo;
            pacmd[2] = 0x00;
            pacmd[3] = 0x00;
            pacmd[4] = target;      // MACHINE VERSION
            pacmd[5] = 0x00;
            pacmd[6] = 0x01;
            pacmd[7] = Constant.cDATA_DUMMY;
            // The checksum is computed over the whole array before bytes 8 and 9 are written, so
            // those two bytes are zero when it runs.
            ushort CheckSum = CSub.MakeCheckSum(pacmd);
            // The 16-bit checksum goes out big-endian: 0x1234 becomes 0x12, 0x34.
            pacmd[8] = (byte)((CheckSum) / 0x100);
            pacmd[9] = (byte)((CheckSum) % 0x100);

            // Send CMD, Receive ACK/NAK
            if (Ethernet.SendEthernetFactPacket(pacmd, cmdSize, ref parcv, ref rcvSize))
            {
                // Checksummed replies carry their status at byte 3, not byte 6.
                if (parcv[3] == CMD_ACK)
                {
                    // Analize Data
                    for (int i = 0; i <= 12; i++)
                        pCPUVersion[i] = parcv[7 + i];

                    seqNo = incSeqNo(seqNo);
                    ret = true;
                }
                else if (parcv[3] == CMD_NAK)
                {
                    // A NAK advances seqNo but returns false, the same result the caller sees from
                    // a failed send.
                    seqNo = incSeqNo(seqNo);
                    ret = false;
                }
            }
            return ret;
        }
        /// <summary>
        /// Reads one RX EEPROM page. The fixed 8-byte packet gives a length field of 4, with a
        /// 16-bit big-endian address in bytes 6-7.
        /// </summary>
        public bool CmdTestReadRxEepromPage(ref RomData ptReadData)
        {
            bool ret = false;
            byte[] pacmd = new byte[8];
            byte[] parcv = new byte[50];
            int cmdSize = pacmd.Length;
            int rcvSize = 0;
            long rAdr = ptReadData.address;

            // Create Command Packet
            pacmd[0] = Constant.cCMD_ETHER_PACKET_KIND;
            pacmd[1] = seqNo;
            pacmd[2] = (byte)((cmdSize - 4) / 256);
            pacmd[3] = (byte)((cmdSize - 4) % 256);
            pacmd[4] = Constant.cTARGET_TEST;
            pacmd[5] = Constant.cCMD_TEST_READ_RX_EEPROM_PAGE;
            // Only the low 16 bits of the address are sent, e.g. 0x1234 becomes 0x12, 0x34.
            pacmd[6] = (byte)(rAdr / 0x0100);
            pacmd[7] = (byte)(rAdr % 0x0100);

            // Send CMD, Receive ACK/NAK
            if (Ethernet.SendEthernetPacket(pacmd, cmdSize, ref parcv, ref rcvSize))
            {
                if (parcv[6] == CMD_ACK)
                {
                    // Analize Data
                    ptReadData.size = rcvSize - 7;
                    // size records rcvSize - 7 without clamping, while this loop copies a fixed
                    // cEEPROM_PAGE_SIZE bytes from parcv[7]. data must hold a full page, and 7 +
                    // cEEPROM_PAGE_SIZE must not exceed the 50-byte parcv.
                    for (int i = 0; i < Constant.cEEPROM_PAGE_SIZE; i++)
                        ptReadData.data[i] = parcv[7 + i];

                    seqNo = incSeqNo(seqNo);
                    ret = true;
                }
            }
            return ret;
        }
        /// <summary>
        /// Writes one RX EEPROM page; ptWriteData is passed by ref but only read. The fixed 40-byte
        /// packet gives a length field of 36, sent as 0x00, 0x24.
        /// </summary>
        public bool CmdTestWriteRxEepromPage(ref RomData ptWriteData)
        {
            bool ret = false;
            byte[] pacmd = new byte[40];
            byte[] parcv = new byte[50];
            int cmdSize = pacmd.Length;
            int rcvSize = 0;
            long wAdr = ptWriteData.address;

            // Create Command Packet
            pacmd[0] = Constant.cCMD_ETHER_PACKET_KIND;
            pacmd[1] = seqNo;
            pacmd[2] = (byte)((cmdSize - 4) / 256);
            pacmd[3] = (byte)((cmdSize - 4) % 256);
            pacmd[4] = Constant.cTARGET_TEST;
            pacmd[5] = Constant.cCMD_TEST_WRITE_RX_EEPROM_PAGE;
            pacmd[6] = (byte)(wAdr / 0x0100);
            pacmd[7] = (byte)(wAdr % 0x0100);

            // Page data starts at byte 8, leaving 32 bytes of room; any bytes not filled by
            // cEEPROM_PAGE_SIZE stay zero.
            for (int i = 0; i < Constant.cEEPROM_PAGE_SIZE; i++)
                pacmd[8 + i] = ptWriteData.data[i];

            // Send CMD, Receive ACK/NAK
            if (Ethernet.SendEthernetPacket(pacmd, cmdSize, ref parcv, ref rcvSize))
            {
                if (parcv[6] == CMD_ACK)
                {
                    seqNo = incSeqNo(seqNo);
                    ret = true;
                }
            }
            return ret;
        }
        #endregion

        #region Command (Main CPU Flash ROM)
        /// <summary>
        /// Erases one Main CPU flash sector; sectorArea is the single parameter byte, so the length
        /// field is 3. Only byte 6 of the 1280-byte reply buffer is read.
        /// </summary>
        public bool CmdMainCpuFlashSectorErase(byte sectorArea)
        {
            bool ret = false;
            byte[] pacmd = new byte[7];
            byte[] parcv = new byte[1280];
            int cmdSize = pacmd.Length;
            int rcvSize = 0;

            // Create Command Packet
            pacmd[0] = Constant.cCMD_ETHER_PACKET_KIND;        // Transfer Start code
            pacmd[1] = seqNo;       // Sequence No
            pacmd[2] = (byte)((cmdSize - 4) / 256);
            pacmd[3] = (byte)((cmdSize - 4) % 256);
            pacmd[4] = Constant.cTARGET_MAIN_CPU;        // MAIN_CPU-FLASH
            pacmd[5] = Constant.cCMD_MAIN_CPU_FLASH_SECTOR_ERASE;        // Sector Erase
            pacmd[6] = sectorArea;  // Erase sector index

            // Send CMD, Receive ACK/NAK
            if (Ethernet.SendEthernetPacket(pacmd, cmdSize, ref parcv, ref rcvSize))
            {
                if (parcv[6] == CMD_ACK)
                {
                    seqNo = incSeqNo(seqNo);
                    ret = true;
                }
            }
            return ret;
        }
        
        /// <summary>
        /// Writes a Main CPU flash page of any length, with the packet allocated at exactly
        /// twriteData.size + 10 bytes. Example: 1024 data bytes give cmdSize 1034 and a length
        /// field of 1030, sent as 0x04, 0x06.
        /// </summary>
        public bool CmdMainCpuFlashPageWrite(RomData twriteData)
        {
            bool ret = false;
            int cmdSize = twriteData.size + 10;
            int rcvSize = 0;
            long wAdr = twriteData.address;
            byte[] parcv = new byte[1280];
            byte[] pacmd = new byte[cmdSize];

            // Create Command Packet
            pacmd[0] = Constant.cCMD_ETHER_PACKET_KIND;        // Transfer Start code
            pacmd[1] = seqNo;       // Sequence No
            pacmd[2] = (byte)((cmdSize - 4) / 256);
            pacmd[3] = (byte)((cmdSize - 4) % 256);
            pacmd[4] = Constant.cTARGET_MAIN_CPU;        // MAIN_CPU-FLASH
            pacmd[5] = Constant.cCMD_MAIN_CPU_FLASH_PAGE_WRITE;        // Page Write
            // The address goes out as 4 big-endian bytes: 0x12345678 gives 0x12, then the
            // remainder 0x345678 gives 0x34, 0x56, 0x78.
            pacmd[6] = (byte)(wAdr / 0x01000000);
            wAdr = wAdr % 0x01000000;
            pacmd[7] = (byte)(wAdr / 0x010000);
            wAdr = wAdr % 0x010000;
            pacmd[8] = (byte)(wAdr / 0x0100);
            pacmd[9] = (byte)(wAdr % 0x0100);

            // twriteData.data must hold at least size bytes; with a size of zero only the 10-byte
            // header is sent.
            for (int i = 0; i < twriteData.size; i++)
                pacmd[10 + i] = twriteData.data[i];

            // Send CMD, Receive ACK/NAK
            if (Ethernet.SendEthernetPacket(pacmd, cmdSize, ref parcv, ref rcvSize))
            {
                if (parcv[6] == CMD_ACK)
                {
                    seqNo = incSeqNo(seqNo);
                    ret = true;
                }
            }
            return ret;
        }
        
        /// <summary>
        /// Reads a Main CPU flash page at a 4-byte address. The reply payload is clamped into
        /// ptReadData.data as in the CFG page read, with up to 1273 bytes of room after the 7-byte
        /// header.
        /// </summary>
        public bool CmdMainCpuFlashPageRead(ref RomData ptReadData)
        {
            bool ret = false;
            byte[] pacmd = new byte[10];
            byte[] parcv = new byte[1280];
            int cmdSize = pacmd.Length;
            int rcvSize = 0;
            long rAdr = ptReadData.address;

            // Create Command Packet
            pacmd[0] = Constant.cCMD_ETHER_PACKET_KIND;        // Transfer Start code
            pacmd[1] = seqNo;       // Sequence No
            pacmd[2] = (byte)((cmdSize - 4) / 256);
            pacmd[3] = (byte)((cmdSize - 4) % 256);
            pacmd[4] = Constant.cTARGET_MAIN_CPU;        // MAIN_CPU-FLASH
            pacmd[5] = Constant.cCMD_MAIN_CPU_FLASH_PAGE_READ;        // Page Read
            pacmd[6] = (byte)(rAdr / 0x01000000);
            rAdr = rAdr % 0x01000000;
            pacmd[7] = (byte)(rAdr / 0x010000);
            rAdr = rAdr % 0x010000;
            pacmd[8] = (byte)(rAdr / 0x0100);
            pacmd[9] = (byte)(rAdr % 0x0100);

            // Send CMD, Receive ACK/NAK
            if (Ethernet.SendEthernetPacket(pacmd, cmdSize, ref parcv, ref rcvSize))
            {
                if (parcv[6] == CMD_ACK)
                {
                    ptReadData.size = boundedCount(rcvSize - 7, parcv.Length, 7, ptReadData.data.Length);
                    for (int i = 0; i < ptReadData.size; i++)
                        ptReadData.data[i] = parcv[7 + i];

                    seqNo = incSeqNo(seqNo);
                    ret = true;
                }
            }
            return ret;
        }
        
        /// <summary>
        /// Sends the reboot request; it returns true only when ACK appears at reply byte 6, and no
        /// reply data is used.
        /// </summary>
        public bool CmdMainCpuRebootRequest()
        {
            bool ret = false;
            byte[] pacmd = new byte[6];
            byte[] parcv = new byte[1280];
            int cmdSize = pacmd.Length;
            int rcvSize = 0;

            // Create Command Packet
            pacmd[0] = Constant.cCMD_ETHER_PACKET_KIND;        // Transfer Start code
            pacmd[1] = seqNo;       // Sequence No
            pacmd[2] = (byte)((cmdSize - 4) / 256);
            pacmd[3] = (byte)((cmdSize - 4) % 256);
            pacmd[4] = Constant.cTARGET_MAIN_CPU;        // MAIN_CPU-FLASH
            pacmd[5] = Constant.cCMD_MAIN_CPU_REBOOT_REQUEST;        // Reboot request
            
            // Send CMD, Receive ACK/NAK
            if (Ethernet.SendEthernetPacket(pacmd, cmdSize, ref parcv, ref rcvSize))
            {
                if (parcv[6] == CMD_ACK)
                {
                    seqNo = incSeqNo(seqNo);
                    ret = true;
                }
            }
            return ret;
        }
        
        /// <summary>
        /// Same 6-byte packet as the reboot request; only the command code in byte 5 differs.
        /// </summary>
        public bool CmdMainCpuEnterSelfProgram()
        {
            bool ret = false;
            byte[] pacmd = new byte[6];
            byte[] parcv = new byte[1280];
            int cmdSize = pacmd.Length;
            int rcvSize = 0;

            // Create Command Packet
            pacmd[0] = Constant.cCMD_ETHER_PACKET_KIND;        // Transfer Start code
            pacmd[1] = seqNo;       // Sequence No
            pacmd[2] = (byte)((cmdSize - 4) / 256);
            pacmd[3] = (byte)((cmdSize - 4) % 256);
            pacmd[4] = Constant.cTARGET_MAIN_CPU;        // MAIN_CPU-FLASH
            pacmd[5] = Constant.cCMD_MAIN_CPU_ENTER_SELF_PROGRAM;        // Self Program

            // Send CMD, Receive ACK/NAK
            if (Ethernet.SendEthernetPacket(pacmd, cmdSize, ref parcv, ref rcvSize))
            {
                if (parcv[6] == CMD_ACK)
                {
                    seqNo = incSeqNo(seqNo);
                    ret = true;
                }
            }
            return ret;
        }
        
        /// <summary>
        /// Copies the reply payload into pBootVer, clamped to its length; elements past the copied
        /// count keep their old values.
        /// </summary>
        public bool CmdMainCpuBootVersionInfo(ref byte[] pBootVer)
        {
            bool ret = false;
            byte[] pacmd = new byte[6];
            byte[] parcv = new byte[1280];
            int cmdSize = pacmd.Length;
            int rcvSize = 0;

            // Create Command Packet
            pacmd[0] = Constant.cCMD_ETHER_PACKET_KIND;        // Transfer Start code
            pacmd[1] = seqNo;       // Sequence No
            pacmd[2] = (byte)((cmdSize - 4) / 256);
            pacmd[3] = (byte)((cmdSize - 4) % 256);
            pacmd[4] = Constant.cTARGET_MAIN_CPU;        // MAIN_CPU-FLASH
            pacmd[5] = Constant.cCMD_MAIN_CPU_BOOT_VERSION_INFO;        // Boot driver version request

            // Send CMD, Receive ACK/NAK
            if (Ethernet.SendEthernetPacket(pacmd, cmdSize, ref parcv, ref rcvSize))
            {
                if (parcv[6] == CMD_ACK)
                {
                    // Example: a 20-byte reply into an 8-element array gives min(13, min(1273, 8))
                    // = 8 bytes copied, and the remaining 5 reply bytes are dropped.
                    int count = boundedCount(rcvSize - 7, parcv.Length, 7, pBootVer.Length);
                    for (int i = 0; i < count; i++)
                        pBootVer[i] = parcv[7 + i];

                    seqNo = incSeqNo(seqNo);
                    ret = true;
                }
            }
            return ret;
        }
        #endregion

        #region Command (Etc. Main CPU Flash ROM)
        /// <summary>
        /// Sends the CFG flash select command to the Main CPU with Target as its only parameter
        /// byte; the reply is checked for ACK only.
        /// </summary>
        public bool CmdMainCpuSelectCfgFlash(byte Target)
        {
            bool ret = false;
            byte[] pacmd = new byte[7];
            byte[] parcv = new byte[20];
            int cmdSize = pacmd.Length;
            int rcvSize = 0;

            // Create Command Packet
            pacmd[0] = Constant.cCMD_ETHER_PACKET_KIND;        // Transfer Start code
            pacmd[1] = seqNo;       // Sequence No
            pacmd[2] = (byte)((cmdSize - 4) / 256);
            pacmd[3] = (byte)((cmdSize - 4) % 256);
            pacmd[4] = Constant.cTARGET_MAIN_CPU;        // MAIN_CPU-FLASH
            pacmd[5] = Constant.cCMD_MAIN_CPU_CFG_FLASH_SELECT;        // Select CFG Flash
            pacmd[6] = Target;

            // Send CMD, Receive ACK/NAK
            if (Ethernet.SendEthernetPacket(pacmd, cmdSize, ref parcv, ref rcvSize))
            {
                if (parcv[6] == CMD_ACK)
                {
                    seqNo = incSeqNo(seqNo);
                    ret = true;
                }
            }
            return ret;
        }
        #endregion

        #region Command (Factory setting, Save each flash memory.No Check2)
        /// <summary>
        /// Reads the one-byte model code through SendEthernetFactPacket, using the checksummed
        /// layout with cCMD_ETHER_PACKET_KIND in byte 0.
        /// </summary>
        public bool CmdReadModelCode(ref Byte pModelCode)
        {
            bool ret = false;
            byte[] pacmd = new byte[10];
            byte[] parcv = new byte[20];
            int cmdSize = pacmd.Length;
            int rcvSize = 0;

            // Create Command Packet
            pacmd[0] = Constant.cCMD_ETHER_PACKET_KIND;
            pacmd[1] = seqNo;
            pacmd[2] = 0x00;
            pacmd[3] = 0x00;
            pacmd[4] = Constant.cCMD_ETHER_TCP_READ_MODEL_CODE;        // MODEL_CODE
            pacmd[5] = 0x00;
            pacmd[6] = 0x01;
            pacmd[7] = Constant.cDATA_DUMMY;
            ushort CheckSum = CSub.MakeCheckSum(pacmd);
            pacmd[8] = (byte)((CheckSum) / 0x100);
            pacmd[9] = (byte)((CheckSum) % 0x100);

            // Send CMD, Receive ACK/NAK
            if (Ethernet.SendEthernetFactPacket(pacmd, cmdSize, ref parcv, ref rcvSize))
            {
                // Only ACK is handled here; a NAK or any other status returns false and keeps
                // seqNo as it was.
                if (parcv[3] == CMD_ACK)
                {
                    pModelCode = parcv[7];

                    seqNo = incSeqNo(seqNo);
                    ret = true;
                }
            }
            return ret;
        }
        /// <summary>
        /// Reads 8 Main CPU version bytes, parcv[7..14], into pVer, which needs at least 8
        /// elements.
        /// </summary>
        public bool CmdReadMainCpuVersion(ref byte[] pVer)
        {
            bool ret = false;
            byte[] pacmd = new byte[10];
            byte[] parcv = new byte[20];
            int cmdSize = pacmd.Length;
            int rcvSize = 0;

            // Create Command Packet
            pacmd[0] = Constant.cCMD_ETHER_PACKET_KIND;
            pacmd[1] = seqNo;
            pacmd[2] = 0x00;
            pacmd[3] = 0x00;
            pacmd[4] = Constant.cCMD_ETHER_TCP_READ_SYSTEM_VERSION;        // Main CPU Version
            pacmd[5] = 0x00;        // SIZE_H
            pacmd[6] = 0x01;        // SIZE_L
            pacmd[7] = Constant.cDATA_DUMMY;
            ushort CheckSum = CSub.MakeCheckSum(pacmd);
            pacmd[8] = (byte)((CheckSum) / 0x100);
            pacmd[9] = (byte)((CheckSum) % 0x100);

            // Send CMD, Receive ACK/NAK
            if (Ethernet.SendEthernetFactPacket(pacmd, cmdSize, ref parcv, ref rcvSize))
            {
                if (parcv[3] == CMD_ACK)
                {
                    // Analize Data
                    for (int i = 0; i < 8; i++)
                        pVer[i] = parcv[7 + i];

                    seqNo = incSeqNo(seqNo);
                    ret = true;
                }
                // Tested separately from the ACK check, but parcv[3] cannot equal both values, so
                // at most one branch runs.
                if (parcv[3] == CMD_NAK)
                {
                    seqNo = incSeqNo(seqNo);
                    ret = false;
                }
            }
            return ret;
        }
        /// <summary>
        /// Requests the serial number item using the checksummed packet; pSerial needs at least 3
        /// elements.
        /// </summary>
        public bool CmdReadSerialNumber(ref byte[] pSerial)
        {
            bool ret = false;
            byte[] pacmd = new byte[10];
            byte[] parcv = new byte[20];
            int cmdSize = pacmd.Length;
            int rcvSize = 0;

            // Create Command Packet
            pacmd[0] = Constant.cCMD_ETHER_PACKET_FACT;           // DESTNAITION
            pacmd[1] = seqNo;
            pacmd[2] = 0x00;
            pacmd[3] = 0x00;
            pacmd[4] = Constant.cPACKET_SERIAL_NUMBER;        // SERIAL_NUMBER
            pacmd[5] = 0x00;
            pacmd[6] = 0x01;
            pacmd[7] = Constant.cDATA_DUMMY;
            ushort CheckSum = CSub.MakeCheckSum(pacmd);
            pacmd[8] = (byte)((CheckSum) / 0x100);
            pacmd[9] = (byte)((CheckSum) % 0x100);

            // Send CMD, Receive ACK/NAK
            if (Ethernet.SendEthernetFactPacket(pacmd, cmdSize, ref parcv, ref rcvSize))
            {
                if (parcv[3] == CMD_ACK)
                {
                    // The serial is stored in reverse byte order: pSerial[0] = parcv[10],
                    // pSerial[1] = parcv[9], pSerial[2] = parcv[8]. Reply byte 7 is not copied.
                    for (int i = 0; i < 3; i++)
                        pSerial[i] = parcv[10 - i];

                    seqNo = incSeqNo(seqNo);
                    ret = true;
                }
                if (parcv[3] == CMD_NAK)
                {
                    seqNo = incSeqNo(seqNo);
                    ret = false;
                }
            }
            return ret;
        }

        /// <summary>
        /// Accepts only a target within the inclusive range cPACKET_MAIN_CPU_VERSION to
        /// cPACKET_FPGA_VERSION. Any other target returns false without sending anything or
        /// changing seqNo.
        /// </summary>
        public bool CmdReadDateVersion(ref string pVer, byte target)
        {
            bool ret = false;
            byte[] pacmd = new byte[10];
            byte[] parcv = new byte[20];
            int cmdSize = pacmd.Length;
            int rcvSize = 0;

            if ((target >= Constant.cPACKET_MAIN_CPU_VERSION) && (target <= Constant.cPACKET_FPGA_VERSION))
            {
                // Create Command Packet
                pacmd[0] = Constant.cCMD_ETHER_PACKET_FACT;            // DESTNAITION
                pacmd[1] = seqNo;
                pacmd[2] = 0x00;
                pacmd[3] = 0x00;
                pacmd[4] = target;
                pacmd[5] = 0x00;
                pacmd[6] = 0x01;
                pacmd[7] = Constant.cDATA_DUMMY;
                ushort CheckSum = CSub.MakeCheckSum(pacmd);
                pacmd[8] = (byte)((CheckSum) / 0x100);
                pacmd[9] = (byte)((CheckSum) % 0x100);

                // Send CMD, Receive ACK/NAK
                if (Ethernet.SendEthernetFactPacket(pacmd, cmdSize, ref parcv, ref rcvSize))
                {
                    if (parcv[3] == CMD_ACK)
                    {
                        // The 8 characters are appended to whatever pVer already holds rather than
                        // replacing it. Each byte becomes the char with the same numeric value.
                        for (int i = 0; i < 8; i++)
                            pVer += (Char)parcv[7 + i];

                        seqNo = incSeqNo(seqNo);
                        ret = true;
                    }
                    if (parcv[3] == CMD_NAK)
                    {
                        seqNo = incSeqNo(seqNo);
                        ret = false;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Reads the destination code using the checksummed layout, but sends it through
        /// SendEthernetPacket and reads the status at parcv[3].
        /// </summary>
        public bool CmdReadDestinationCode(ref Byte[] pDestCode)
        {
            bool ret = false;
            byte[] pacmd = new byte[10];
            byte[] parcv = new byte[20];
            int cmdSize = pacmd.Length;
            int rcvSize = 0;

            // Create Command Packet
            pacmd[0] = Constant.cCMD_ETHER_PACKET_KIND;           // DESTNAITION
            pacmd[1] = seqNo;
            pacmd[2] = 0x00;
            pacmd[3] = 0x00;
            pacmd[4] = Constant.cCMD_ETHER_TCP_READ_DEST_CODE;        // DESTINATION
            pacmd[5] = 0x00;
            pacmd[6] = 0x01;
            pacmd[7] = Constant.cDATA_DUMMY;
            ushort CheckSum = CSub.MakeCheckSum(pacmd);
            pacmd[8] = (byte)((CheckSum) / 0x100);
            pacmd[9] = (byte)((CheckSum) % 0x100);

            // Send CMD, Receive ACK/NAK
            if (Ethernet.SendEthernetPacket(pacmd, cmdSize, ref parcv, ref rcvSize))
            {
                if (parcv[3] == CMD_ACK)
                {
                    // Copying starts at parcv[3], the status byte itself, so pDestCode[0] receives
                    // CMD_ACK. Example: rcvSize 10 gives min(7, min(17, length)), i.e. parcv[3..9]
                    // when pDestCode holds at least 7 elements.
                    int count = boundedCount(rcvSize - 3, parcv.Length, 3, pDestCode.Length);
                    for (int i = 0; i < count; i++)
                        pDestCode[i] = parcv[3 + i];

                    seqNo = incSeqNo(seqNo);
                    ret = true;
                }
            }
            return ret;
        }
        #endregion

        #region Command (Ethernet Communication test)
        /// <summary>
        /// Sends the request by UDP unicast to IpAddr and portNum, then waits on the shared GVar
        /// receive state instead of on parcv; parcv and rcvSize are passed to the send but not read
        /// afterwards.
        /// </summary>
        public bool CmdUdpConnectionRequest(IPAddress IpAddr, int portNum, ref byte[] pDataDetail)
        {
            bool ret = false;
            byte[] pacmd = new byte[10];
            byte[] parcv = new byte[20];
            int cmdSize = pacmd.Length;
            int rcvSize = 0;

            // Create Command Packet
            pacmd[0] = Constant.cCMD_ETHER_PACKET_KIND;        // DESTNAITION
            pacmd[1] = seqNo;
            pacmd[2] = 0x00;
            // Byte 3 is 0x01 in both UDP requests, whereas the other checksummed requests send
            // 0x00.
            pacmd[3] = 0x01;
            pacmd[4] = Constant.cCMD_ETHER_UDP_CONNECTION_REQ;        // USER_TEST
            pacmd[5] = 0x00;
            pacmd[6] = 0x01;
            pacmd[7] = Constant.cDATA_DUMMY;
            ushort CheckSum = CSub.MakeCheckSum(pacmd);
            pacmd[8] = (byte)((CheckSum) / 0x100);
            pacmd[9] = (byte)((CheckSum) % 0x100);
            
            // Send CMD, Receive ACK/NAK
            if (Ethernet.UdpSendPacketUnicast(IpAddr, portNum, pacmd, cmdSize, ref parcv, ref rcvSize))
            {
                // A NAK or a timeout is thrown inside this block and swallowed by the empty catch,
                // so ret stays false. The finally block zeroes the shared buffer and stops the
                // timer on every exit path.
                try
                {
                    bool ackReceived = false;
                    // Idle means data has arrived. A reply whose byte 3 is not ACK ends the wait
                    // as a failure, since no further reply is received.
                    while (!ackReceived)
                    {
                        switch (GVar.sUdpRcvState)
                        {
                            case Constant.cUDP_UNI_RCV_IDLE:
                                if (GVar.sUdpRcvData[3] == CMD_ACK)
                                    ackReceived = true;
                                else
                                    throw new Exception("NAK");
                                break;

                            case Constant.cUDP_UNI_PEND_RCV:
                                // DoEvents lets the form process messages while the reply is
                                // pending. The wait gives up once WAIT_FOR_ETHER reads 3 or more,
                                // in whatever unit CTimer counts.
                                Application.DoEvents();
                                if (Tim.GetTimerValue(E_TIMER_ID.WAIT_FOR_ETHER) >= 3)
                                {
                                    ret = false;
                                    throw new Exception("Timeout error");
                                }
                                break;
                        }
                    }

                    // Copies pDataDetail.Length bytes from offset 7 of the shared buffer, which
                    // must be at least 7 + that length long; seqNo advances only on this ACK path.
                    for (int i = 0; i < pDataDetail.Length; i++)
                        pDataDetail[i] = GVar.sUdpRcvData[7 + i];

                    seqNo = incSeqNo(seqNo);
                    ret = true;
                }
                catch { }
                finally { clearUdpRcvBuff(); Tim.StopTimer(E_TIMER_ID.WAIT_FOR_ETHER); }
            }
            return ret;
        }
        /// <summary>
        /// Zeroes the shared UDP receive buffer, so byte 3 no longer equals ACK when the next wait
        /// begins.
        /// </summary>
        private void clearUdpRcvBuff()
        {
            for (int i = 0; i < GVar.sUdpRcvData.Length; i++)
                GVar.sUdpRcvData[i] = 0x00;
        }

        /// <summary>
        /// Broadcasts a detect-device packet and returns the transport's result directly.
        /// pDataDetail is not used here, and seqNo is not advanced.
        /// </summary>
        public bool CmdUdpDetectDevice(IPAddress ipAddr, int udpPortNum, ref byte[] pDataDetail)
        {
            byte[] pacmd = new byte[10];
            byte[] parcv = new byte[1280];
            int cmdSize = pacmd.Length;
            int rcvSize = 0x00;

            pacmd[0] = Constant.cCMD_ETHER_PACKET_KIND;        // DESTNAITION
            pacmd[1] = seqNo;
            pacmd[2] = 0x00;
            pacmd[3] = 0x01;
            pacmd[4] = Constant.cCMD_ETHER_UDP_DETECT_DEVICE;        // USER_TEST
            // The data length is cmdSize minus the 9 bytes around the single dummy data byte: 10 -
            // 9 = 1, sent as 0x00, 0x01, the value the other checksummed packets hardcode.
            pacmd[5] = (byte)((cmdSize - 9) / 0x100);
            pacmd[6] = (byte)((cmdSize - 9) % 0x100);
            pacmd[7] = Constant.cDATA_DUMMY;
            ushort CheckSum = CSub.MakeCheckSum(pacmd);
            pacmd[8] = (byte)((CheckSum) / 0x100);
            pacmd[9] = (byte)((CheckSum) % 0x100);

            return Ethernet.UdpSendPacketBroadcast(ipAddr, udpPortNum, pacmd, cmdSize, ref parcv, ref rcvSize);
        }
        #endregion
    }
}
