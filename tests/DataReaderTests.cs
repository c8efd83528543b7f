/*
 * The tests drive DataReader passes against the simulated board and count OnUpdateValue calls.
 * Each test clears the shared answer queue, gives the reader a command list, signals startReadData
 * and waits up to five seconds on stopReadData. Commands built with Header0 cleared get no answer,
 * so their reads fail. Dispose ends the reader after every test.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace DebugService.Tests
{
    public class DataReaderTests : IDisposable
    {
        private readonly DataReader reader = new DataReader();
        private int updates;

        public DataReaderTests()
        {
            // The answer queue is static, so leftovers from an earlier test would be read as
            // answers here.
            new UsbCommand().StartRevData();
            reader.Name = "Test";
            reader.CmdAckOK = new UsbCommand(UsbCommand.PKG_TYPE_ACK, UsbCommand.CMD_ID_ACK_OK, "ACK OK");
            reader.OnUpdateValue += (s, e) => updates++;
        }

        public void Dispose()
        {
            reader.RamReaderExit();
        }

        private static UsbCommand ReadCommand(Byte id, int startAddr)
        {
            UsbCommand cmd = new UsbCommand(UsbCommand.PKG_TYPE_CMD, id, "Read Ram");
            cmd.ExtraDat = new UsbCommandExtraDatReadRam { Length = 16, StartAddr = startAddr, EndAddr = startAddr + 16 };
            // WasRead compares this byte with the echoed ReadBuf[5], so each command checks its
            // own answer.
            cmd.Dat[0] = (Byte)startAddr;
            return cmd;
        }

        private static UsbCommand FailingCommand(Byte id)
        {
            UsbCommand cmd = ReadCommand(id, 0x90);
            cmd.Header0 = 0x00;
            return cmd;
        }

        private static bool WasRead(UsbCommand cmd)
        {
            // A stale answer from another command would carry a different byte at 5 and fail this
            // check.
            return cmd.IsAckOk(cmd.ReadBuf) && cmd.ReadBuf[5] == cmd.Dat[0];
        }

        private void RunPass(params UsbCommand[] cmds)
        {
            reader.ReadDataCommandList = new List<UsbCommand>(cmds);
            reader.stopReadData.Reset();
            reader.startReadData.Set();
            // Wait returns false if the pass has not finished within five seconds, which fails the
            // test.
            Assert.True(reader.stopReadData.Wait(5000));
        }

        [Fact]
        public void PassReadsEveryPackageAndRaisesOneUpdate()
        {
            UsbCommand a = ReadCommand(0x21, 0x10);
            UsbCommand b = ReadCommand(0x21, 0x20);

            RunPass(a, b);

            Assert.True(WasRead(a));
            Assert.True(WasRead(b));
            Assert.Equal(1, updates);
        }

        [Fact]
        public void FailedPackageIsSkippedWithTheEntryAfterIt()
        {
            UsbCommand b = ReadCommand(0x23, 0x20);
            UsbCommand c = ReadCommand(0x22, 0x30);

            // The valid b is not read, so after a failed package the pass also skips the next
            // entry, and c is read again.
            RunPass(FailingCommand(0x21), b, c);

            Assert.False(WasRead(b));
            Assert.True(WasRead(c));
        }

        [Fact]
        public void StopReadNextEndsPassAfterFirstPackageWithoutUpdate()
        {
            UsbCommand a = ReadCommand(0x21, 0x10);
            UsbCommand b = ReadCommand(0x21, 0x20);
            // Set before the pass starts, this ends the pass after a, and no update is raised.
            reader.stopReadNext = true;

            RunPass(a, b);

            Assert.True(WasRead(a));
            Assert.False(WasRead(b));
            Assert.Equal(0, updates);
        }

        [Fact]
        public void PassWhereEveryReadFailsRaisesNoUpdate()
        {
            RunPass(ReadCommand(0x21, 0x10));
            // Every read fails in this pass, so the count stays at 1 from the first pass.
            RunPass(FailingCommand(0x21));

            Assert.Equal(1, updates);
        }

        [Fact]
        public void RamReaderExitEndsTheThread()
        {
            reader.RamReaderExit();

            reader.stopReadData.Reset();
            reader.startReadData.Set();
            // Once the reader has exited, no pass answers the start signal, so the wait times out.
            Assert.False(reader.stopReadData.Wait(500));
        }
    }
}
