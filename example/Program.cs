/*
 * Main drives commands through the simulated board and prints one line for each of five cases: a
 * command that is only acknowledged, a read whose bytes come back in the answer, a data packet, a
 * packet type the board refuses, and one DataReader pass over two read commands. Each send queues
 * the board's answer, which the same command then reads back, so the first four cases run one
 * after another on this thread. The last case is run by the reader itself, and Main waits for it
 * on stopReadData for up to five seconds before ending the reader.
 */
using System;
using System.Collections.Generic;

namespace DebugService
{
    /// <summary>
    /// Plays the debugger program's part against the stand-in board in stubs/UsbHID.cs.
    /// </summary>
    public class Program
    {
        public static void Main(String[] args)
        {
            // 1. A command that the board acknowledges.
            UsbCommand runCmd = new UsbCommand(UsbCommand.PKG_TYPE_CMD, 0x21, "Run");
            runCmd.SendForAck();
            Console.WriteLine("1. Run: ACK OK");

            // 2. A read command whose payload comes back in the answer.
            UsbCommand readCmd = new UsbCommand(UsbCommand.PKG_TYPE_CMD, 0x22, "Read Ram");
            // The board copies report bytes from 5 on into its answer, so these two bytes come
            // back at ReadBuf[5] and ReadBuf[6].
            readCmd.Dat[0] = 0x10;
            readCmd.Dat[1] = 0x20;
            readCmd.SendForData();
            // Eight bytes cover the answer header and ACK OK id at 0 to 4, then 10 20 00 from Dat.
            Console.WriteLine("2. " + DebugServiceGlobal.GetDatString(readCmd.Description, readCmd.ReadBuf, 8));

            // 3. A data packet.
            UsbDataCommand dataCmd = new UsbDataCommand(0x03, "Write Ram");
            // DatLen goes out at byte 5 ahead of Dat, so the answer carries 02 at 5 and AB CD at 6
            // and 7.
            dataCmd.DatLen = 2;
            dataCmd.Dat[0] = 0xAB;
            dataCmd.Dat[1] = 0xCD;
            dataCmd.SendForAck();
            Console.WriteLine("3. Write Ram: ACK OK");

            // 4. A report of a packet type the board does not know.
            UsbCommand badCmd = new UsbCommand(0x07, 0x21, "Unknown Type");
            // The board answers type 0x07 with ACK NG and error id 0x01 at byte 5; registering
            // text for that id makes the thrown message carry it instead of the default text.
            badCmd.ErrMsgs.Add(new USBErrMsg(0x01, "未知的包类型"));
            try
            {
                badCmd.SendForAck();
            }
            catch (Exception e)
            {
                Console.WriteLine("4. " + e.Message);
            }

            // 5. One pass of a DataReader over two read commands.
            DataReader reader = new DataReader();
            reader.Name = "Ram";
            reader.CmdAckOK = new UsbCommand(UsbCommand.PKG_TYPE_ACK, UsbCommand.CMD_ID_ACK_OK, "ACK OK");
            reader.ReadDataCommandList = new List<UsbCommand>();
            for (int i = 0; i < 2; i++)
            {
                UsbCommand cmd = new UsbCommand(UsbCommand.PKG_TYPE_CMD, 0x22, "Read Ram");
                UsbCommandExtraDatReadRam extra = new UsbCommandExtraDatReadRam();
                // i = 0 gives 0x10 to 0x30, and i = 1 gives 0x30 to 0x50.
                extra.StartAddr = 0x10 + i * 0x20;
                extra.Length = 0x20;
                extra.EndAddr = extra.StartAddr + extra.Length;
                cmd.ExtraDat = extra;
                // Only the low byte of the start address fits here; both 0x10 and 0x30 fit without
                // loss.
                cmd.Dat[0] = (Byte)extra.StartAddr;
                reader.ReadDataCommandList.Add(cmd);
            }
            // The handler is raised once per pass, after the reads, and prints each command's
            // answer.
            reader.OnUpdateValue += (sender, e) =>
            {
                foreach (UsbCommand cmd in ((DataReader)sender).ReadDataCommandList)
                {
                    Console.WriteLine("5. " + cmd.ExtraDat + " " + DebugServiceGlobal.GetDatString(cmd.Description, cmd.ReadBuf, 8));
                }
            };
            // Resetting before setting start keeps an earlier completion from satisfying the wait;
            // the timed Wait's result is not checked.
            reader.stopReadData.Reset();
            reader.startReadData.Set();
            reader.stopReadData.Wait(5000);
            // Without this call the reader stays waiting for another start signal.
            reader.RamReaderExit();
        }
    }
}
