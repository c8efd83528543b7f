/*
 * The tests check UsbCommand and UsbDataCommand against the simulated board: the echoed payload,
 * ACK OK against ACK NG with registered error texts, failure when nothing answers, and the layout
 * of a data packet. Parallel runs are turned off because every test shares UsbHID's static answer
 * queue, which each constructor clears.
 */
using System;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DebugService.Tests
{
    public class UsbCommandTests
    {
        public UsbCommandTests()
        {
            new UsbCommand().StartRevData();
        }

        [Fact]
        public void SendForDataGetsAckOkWithPayloadBack()
        {
            UsbCommand cmd = new UsbCommand(UsbCommand.PKG_TYPE_CMD, 0x21, "Read");
            cmd.Dat[0] = 0x12;
            // Setting the last byte as well lets the echo check cover the full length of Dat.
            cmd.Dat[UsbCommand.USB_CMDDAT_LEN - 1] = 0x34;

            cmd.SendForData();

            Assert.True(cmd.IsAckOk(cmd.ReadBuf));
            // The board copies from byte 5 on, so Dat must sit at 5 through 5 + USB_CMDDAT_LEN -
            // 1.
            Assert.Equal(cmd.Dat, cmd.ReadBuf.Skip(5).Take(UsbCommand.USB_CMDDAT_LEN));
        }

        [Fact]
        public void SendForAckPassesOnOkAndThrowsRegisteredOrDefaultTextOnNg()
        {
            new UsbCommand(UsbCommand.PKG_TYPE_CMD, 0x21, "Run").SendForAck();

            UsbCommand refused = new UsbCommand(0x07, 0x21, "Unknown");
            // With no entry for the board's error id 0x01, the default text is used.
            Exception e = Assert.Throws<Exception>(() => refused.SendForAck());
            Assert.Contains("下位机操作失败", e.Message);

            // The 0x02 entry comes first but is passed over; the text is chosen by matching id.
            refused.ErrMsgs.Add(new USBErrMsg(0x02, "其他错误"));
            refused.ErrMsgs.Add(new USBErrMsg(0x01, "未知类型"));
            e = Assert.Throws<Exception>(() => refused.SendForAck());
            Assert.Contains("未知类型", e.Message);
            Assert.DoesNotContain("下位机操作失败", e.Message);

            // A null buffer and a four-byte buffer that has no result byte both count as not OK.
            Assert.False(refused.IsAckOk(null));
            Assert.False(refused.IsAckOk(new Byte[] { 0x00, UsbCommand.PKG_S_HEADER0, UsbCommand.PKG_S_HEADER1, UsbCommand.PKG_TYPE_ACK }));
        }

        [Fact]
        public void UnansweredSendThrowsWithDescription()
        {
            UsbCommand cmd = new UsbCommand(UsbCommand.PKG_TYPE_CMD, 0x21, "Lost");
            // The report then lacks the header the board checks, so no answer is queued and the
            // send fails.
            cmd.Header0 = 0x00;

            Exception e = Assert.Throws<Exception>(() => cmd.SendForData());
            Assert.StartsWith("命令:Lost 发送失败", e.Message);
        }

        [Fact]
        public void DataCommandSendsDatLenAndItsOwnDat()
        {
            UsbDataCommand cmd = new UsbDataCommand(0x03, "Data");
            cmd.DatLen = 2;
            cmd.Dat[0] = 0x55;
            cmd.Dat[UsbDataCommand.USB_DATA_LEN - 1] = 0x66;
            ((UsbCommand)cmd).Dat[0] = 0x77;

            cmd.SendForData();

            Assert.True(cmd.IsAckOk(cmd.ReadBuf));
            // DatLen comes back at byte 5, and the derived Dat follows from byte 6.
            Assert.Equal(2, cmd.ReadBuf[5]);
            Assert.Equal(cmd.Dat, cmd.ReadBuf.Skip(6).Take(UsbDataCommand.USB_DATA_LEN));
        }
    }
}
