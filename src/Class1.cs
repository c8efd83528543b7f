/*
 * Drives a USB HID link to a debug target: command and data packages are framed into 65-byte
 * buffers, handed to UsbHID, and the slave's reply is checked for an acknowledge. UsbCommand
 * frames a two-byte master header, a type byte, an ID byte and a 59-byte payload, while
 * UsbDataCommand puts a data type and a length byte in place of the ID and carries 58 bytes.
 * DataReader owns a background thread that, each time it is signalled, walks its command list,
 * sends each command for data, answers with CmdAckOK, and raises OnUpdateValue when at least one
 * package got through and the pass was not stopped. Two events tie the thread to callers:
 * startReadData starts a pass and stopReadData is set whenever the thread is idle. The remaining
 * classes carry event arguments, memory ranges, breakpoints and error texts.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;

namespace DebugService
{
    public class DebugEventArgs : EventArgs
    {
        public DebugActionCycle ActionCycle { get; set; }

        public DebugEventArgs()
        {
        }
    }

    public class DebugUpdateValueEventArgs : EventArgs
    {
        public string FilePath { get; set; }
        public int Line { get; set; }
        public UInt32 PCValue { get; set; }

        /// <summary>
        /// The parameters come in the order file, PC, line, which differs from the order of the
        /// properties, so callers must pass the PC second.
        /// </summary>
        public DebugUpdateValueEventArgs(string f, UInt32 pc, int l)
        {
            FilePath = f;
            Line = l;
            PCValue = pc;
        }
    }

    public class RamItem
    {
        public int StartAddr { get; set; }
        public int Size { get; set; }

        public RamItem()
        {
        }

        public RamItem(int addr, int size)
        {
            StartAddr = addr;
            Size = size;
        }
    }

    public class InstItem
    {
        public int Value;
        public int MaskValue;
        public InstItem()
        {
        }
        public InstItem(int v, int mv)
        {
            Value = v;
            MaskValue = mv;
        }
    }

    public class Breakpoint
    {
        public int LineNum { get; set; }

        public string FilePath { get; set; }

        public Breakpoint()
        {
        }
    }

    public class ProcessorStateEventArgs : EventArgs
    {
        /// <summary>
        /// Only code in this assembly can assign the state, while any subscriber can read it.
        /// </summary>
        public ProcessorState State { get; internal set; }
        public UsbCommand Command;
        public ProcessorStateEventArgs()
        {
        }
    }

    public class ProcessorState
    {
        public String Message { get; set; }

        public String Tip { get; set; }

        public String ButtonTip { get; set; }

        public ProcessorStateAction StateAction { get; set; }

        public bool Stop { get; set; }

        public ProcessorState()
        {
        }
    }

    /// <summary>
    /// Runs one pass over ReadDataCommandList per startReadData signal on a dedicated background
    /// thread, so a caller can start a pass and later wait on stopReadData to learn that the pass
    /// has ended.
    /// </summary>
    public class DataReader
    {
        private Thread readDataThread;
        internal ManualResetEventSlim startReadData;
        internal ManualResetEventSlim stopReadData;
        /// <summary>
        /// Set by another thread to end the current pass after the package in flight; the reader
        /// thread clears it itself, so one request stops exactly one pass.
        /// </summary>
        internal volatile bool stopReadNext = false;
        internal volatile bool readDataThreadStop = false;

        public Form MainWindow { get; set; }
        internal UsbCommand CmdAckOK { get; set; }
        internal UsbCommand CmdAckNG { get; set; }

        internal List<UsbCommand> ReadDataCommandList { get; set; }

        internal String Name { get; set; }

        /// <summary>
        /// Raised on the reader thread, not the UI thread, so handlers that touch Windows Forms
        /// controls must marshal the call themselves.
        /// </summary>
        internal event EventHandler<EventArgs> OnUpdateValue;

        /// <summary>
        /// The thread starts at once and blocks on startReadData; stopReadData is set last so a
        /// caller that waits for idle before the first pass does not block.
        /// </summary>
        public DataReader()
        {
            readDataThreadStop = false;
            stopReadNext = false;
            startReadData = new ManualResetEventSlim(false);
            stopReadData = new ManualResetEventSlim(false);
            readDataThread = new Thread(ReadData);
            readDataThread.IsBackground = true;
            readDataThread.Start(this);
            stopReadData.Set();
        }

        /// <summary>
        /// Wakes the thread with the exit flag set so it leaves its loop at the next flag check. If
        /// it has not ended within one second it is aborted, woken again and joined with no
        /// timeout, so this method only returns once the thread is gone.
        /// </summary>
        internal void RamReaderExit()
        {
            readDataThreadStop = true;
            startReadData.Set();
            if (!readDataThread.Join(1000))
            {
                readDataThread.Abort();
                DebugServiceGlobal.ErrorOutput(Name + ":ReadData thread exit failed,will exit by force");
                readDataThreadStop = true;
                startReadData.Set();
                readDataThread.Join();
            }
            String strMsg = Name + ":Ram reader exit";
            DebugServiceGlobal.DebugOutput(strMsg);
        }

        /// <summary>
        /// Each loop turn waits for a start signal, resets both events so callers see the reader as
        /// busy, and checks the exit flag before touching the command list. The finally block sets
        /// stopReadData after every turn, including the one that breaks out for exit, so a waiter
        /// is always released.
        /// </summary>
        void ReadData(Object sender)
        {
            bool needUpdateValue = false;
            DataReader thisReader = sender as DataReader;
            while (true)
            {
                try
                {
                    DebugServiceGlobal.DebugOutput(Name + ":ReadData Waiting start event...");
                    thisReader.startReadData.Wait();
                    thisReader.startReadData.Reset();
                    thisReader.stopReadData.Reset();
                    DebugServiceGlobal.DebugOutput(Name + ":ReadData running");

                    if (thisReader.readDataThreadStop)
                    {
                        String strMsg = Name + ":ReadData Thread Will Exit";
                        DebugServiceGlobal.DebugOutput(strMsg);
                        break;
                    }
                    needUpdateValue = false;
                    UsbCommand sendCmd = null;
                    DebugServiceGlobal.DebugOutput(Name + ":Read data package count:" + thisReader.ReadDataCommandList.Count);
                    for (int i = 0; i < thisReader.ReadDataCommandList.Count; i++)
                    {
                        try
                        {
                            // ExtraDat is used only through ToString here; for a RAM read it
                            // prints the range, e.g. "Length:16 StartAddr:0100 EndAddr:010F".
                            DebugServiceGlobal.DebugOutput(Name + ":" + String.Format(String.Format("Read Data:Package:{0} {1}", i, thisReader.ReadDataCommandList[i].ExtraDat.ToString())));
                            sendCmd = thisReader.ReadDataCommandList[i];
                            // SendForData leaves the reply in this command's own ReadBuf, where a
                            // handler of OnUpdateValue can read it after the pass.
                            thisReader.ReadDataCommandList[i].SendForData();
                            // Each data reply is answered with the shared OK acknowledge, sent
                            // without waiting.
                            thisReader.CmdAckOK.Send(false);
                            needUpdateValue = true;
                            // The stop flag is only looked at after a package has been sent and
                            // acknowledged, so a stop request never cuts a package in half and
                            // suppresses the update event for the whole pass.
                            if (thisReader.stopReadNext)
                            {
                                thisReader.stopReadNext = false;
                                needUpdateValue = false;
                                DebugServiceGlobal.DebugOutput(Name + ":Read Data:Stop By COMMAND");
                                break;
                            }
                        }
                        catch (Exception e)
                        {
                            String strMsg = Name + ":ReadData Thread Exception at package " + i + ",Message:" + e.Message + e.StackTrace;
                            DebugServiceGlobal.ErrorOutput(strMsg);
                            int k = i;
                            for (; k < thisReader.ReadDataCommandList.Count; k++, k++)
                            {
                                if (thisReader.ReadDataCommandList[k].CmdID != sendCmd.CmdID || thisReader.ReadDataCommandList[k].CmdType != sendCmd.CmdType)
                                {
                                    break;
                                }
                                DebugServiceGlobal.ErrorOutput("k++");
                            }

                            i = k - 1;
                            DebugServiceGlobal.DebugOutput(Name + ":Skip to next package " + i);
                        }
                    }
                    // needUpdateValue stays true once any package succeeded, even if later
                    // packages failed, and is only cleared by a stop request.
                    if (needUpdateValue)
                    {
                        if (OnUpdateValue != null)
                        {
                            OnUpdateValue(thisReader, new EventArgs());
                        }
                        DebugServiceGlobal.DebugOutput(Name + ":ReadData:OnUpdateValue");
                    }
                    continue;
                }
                catch (Exception e)
                {
                    String strMsg = Name + ":ReadData Thread Exception:" + e.Message + e.StackTrace;
                    DebugServiceGlobal.ErrorOutput(strMsg);
                    continue;
                }
                finally
                {
                    thisReader.stopReadData.Set();
                    DebugServiceGlobal.DebugOutput(Name + ":ReadData:stopReadData Event Set");
                }
            }
        }
    }

    public class UsbCommand
    {
        /// <summary>
        /// A command payload of 59 bytes fills bytes 5 to 63 of the 65-byte send buffer after the
        /// five leading bytes.
        /// </summary>
        public const byte USB_CMDDAT_LEN = 59;

        public const byte PKG_M_HEADER0 = 0x4C;// Master L
        public const byte PKG_M_HEADER1 = 0x6F;// Master o

        public const byte PKG_TYPE_DAT = 0x00;
        public const byte PKG_TYPE_CMD = 0x01;
        public const byte PKG_TYPE_ACK = 0x02;


        public const byte PKG_S_HEADER0 = 0x25; // Slave %
        public const byte PKG_S_HEADER1 = 0xDA;

        public const byte CMD_S_ID_OK = 0x01;
        public const byte CMD_S_ID_NG = 0x02;

        public const byte CMD_S_ID_PKG_TYPE_QUERY_STOP = 0x00;
        public const byte CMD_S_ID_ACK_QUERY_STOP = 0x11; // Slave respone stop when qurey

        public const byte CMD_ID_ACK_OK = 0x01;
        public const byte CMD_ID_ACK_NG = 0x02;

        public Byte Header0 { get; set; }
        public Byte Header1 { get; set; }

        public Byte CmdType { get; set; }
        public Byte CmdID { get; set; }

        /// <summary>
        /// Payload copied into every command package; callers fill it through the Dat array in
        /// place.
        /// </summary>
        private Byte[] _dat = new Byte[USB_CMDDAT_LEN];

        public Byte[] Dat
        {
            get { return _dat; }
        }

        /// <summary>
        /// Holds the most recent reply read for this command; IsAckOk and WaitForAckOk both inspect
        /// it from byte 1 onward.
        /// </summary>
        private Byte[] _readBuf = new Byte[65];

        public Byte[] ReadBuf
        {
            get { return _readBuf; }
        }

        /// <summary>
        /// Serializes the send methods of one command object across threads, so the buffer build,
        /// the send and the reply read happen as one step; each method releases it in finally.
        /// </summary>
        protected Mutex muxSend = new Mutex();

        public String Description { get; set; }

        public object ExtraDat { get; set; }

        public List<USBErrMsg> ErrMsgs { get; set; }

        public UsbCommand()
        {
            Header0 = PKG_M_HEADER0;
            Header1 = PKG_M_HEADER1;
            ErrMsgs = new List<USBErrMsg>();
        }

        public UsbCommand(Byte cmdType, Byte cmdID, String des)
            : this()
        {
            CmdType = cmdType;
            CmdID = cmdID;
            Description = des;
        }

        /// <summary>
        /// Byte 0 is not checked; a reply is an OK acknowledge only when bytes 1 to 4 hold the
        /// slave header, the ACK type and the OK ID, and anything shorter than five bytes counts as
        /// not OK.
        /// </summary>
        public bool IsAckOk(Byte[] dat)
        {
            if (dat == null || dat.Length < 5)
            {
                return false;
            }
            if (dat[1] == PKG_S_HEADER0 && dat[2] == PKG_S_HEADER1 && dat[3] == PKG_TYPE_ACK && dat[4] == CMD_ID_ACK_OK)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reads the reply into ReadBuf and throws unless it is an OK acknowledge. On failure byte
        /// 5, just after the ACK ID, is matched against each ErrMsgs entry, and the first match
        /// supplies the exception text; with no match a generic failure message is thrown.
        /// </summary>
        public void WaitForAckOk()
        {

            GetRevData();
            if (!IsAckOk(ReadBuf))
            {
                for (int i = 0; i < ErrMsgs.Count; i++)
                {
                    if (ReadBuf[1 + 4] == ErrMsgs[i].MsgID)
                    {
                        String strMsg = DebugServiceGlobal.GetDatString(Description, ReadBuf, ReadBuf.Length) + ":" + ErrMsgs[i].MsgText;
                        DebugServiceGlobal.ErrorOutput(strMsg);
                        throw new Exception(ErrMsgs[i].MsgText);
                    }
                }
                {
                    String strMsg = DebugServiceGlobal.GetDatString(Description, ReadBuf, ReadBuf.Length) + ":下位机操作失败";
                    DebugServiceGlobal.ErrorOutput(strMsg);
                    throw new Exception("下位机操作失败");
                }
            }
        }

        public void StartRevData()
        {
            UsbHID.StartRevData();
        }

        public void GetRevData()
        {
            UsbHID.GetRevData(ReadBuf);
        }
        /// <summary>
        /// Builds the buffer as zero at byte 0, then header, type and ID, then the payload; sync is
        /// passed through to UsbHID so a caller can skip waiting, as DataReader does for its
        /// acknowledge.
        /// </summary>
        public virtual void Send(bool sync = true)
        {

            String strMsg = "";
            muxSend.WaitOne();
            try
            {
                Byte[] sendBuf = new Byte[65];

                sendBuf[0] = 0x00;
                sendBuf[1] = Header0;
                sendBuf[2] = Header1;
                sendBuf[3] = CmdType;
                sendBuf[4] = CmdID;
                strMsg = DebugServiceGlobal.GetDatString(Description, sendBuf, sendBuf.Length);
                DebugServiceGlobal.DebugOutput(String.Format("Send CMD Package:{0}", Description));
                UsbHID.MemCopy(sendBuf, 5, Dat, 0, USB_CMDDAT_LEN);
                UsbHID.SendData(sendBuf, sync);
            }
            catch (Exception e)
            {
                String warnMsg = String.Format("数据:{0} 发送失败,原因:{1} " + e.StackTrace, Description, e.Message);
                DebugServiceGlobal.ErrorOutput(strMsg + ":" + warnMsg);
                throw new Exception(String.Format("命令:{0} 发送失败,原因:{1} ", Description, e.Message));
            }
            finally
            {
                muxSend.ReleaseMutex();
            }

        }

        /// <summary>
        /// Like Send but always synchronous, and the acknowledge is read and checked while the
        /// mutex is still held, so no other send of this command can interleave between request and
        /// reply.
        /// </summary>
        public virtual void SendForAck()
        {
            String strMsg = "";
            muxSend.WaitOne();
            try
            {
                Byte[] sendBuf = new Byte[65];

                sendBuf[0] = 0x00;
                sendBuf[1] = Header0;
                sendBuf[2] = Header1;
                sendBuf[3] = CmdType;
                sendBuf[4] = CmdID;
                strMsg = DebugServiceGlobal.GetDatString(Description, sendBuf, sendBuf.Length);
                DebugServiceGlobal.DebugOutput(String.Format("Send CMD Package:{0}", Description));
                UsbHID.MemCopy(sendBuf, 5, Dat, 0, USB_CMDDAT_LEN);
                UsbHID.SendData(sendBuf, true);
                WaitForAckOk();
            }
            catch (Exception e)
            {
                String warnMsg = String.Format("数据:{0} 发送失败,原因:{1} " + e.StackTrace, Description, e.Message);
                DebugServiceGlobal.ErrorOutput(strMsg + ":" + warnMsg);
                throw new Exception(String.Format("命令:{0} 发送失败,原因:{1} ", Description, e.Message));
            }
            finally
            {
                muxSend.ReleaseMutex();
            }
        }

        /// <summary>
        /// Sends synchronously and reads the reply into ReadBuf without judging it, leaving
        /// interpretation to the caller, as DataReader does.
        /// </summary>
        public virtual void SendForData()
        {
            String strMsg = "";
            muxSend.WaitOne();
            try
            {
                Byte[] sendBuf = new Byte[65];

                sendBuf[0] = 0x00;
                sendBuf[1] = Header0;
                sendBuf[2] = Header1;
                sendBuf[3] = CmdType;
                sendBuf[4] = CmdID;
                strMsg = DebugServiceGlobal.GetDatString(Description, sendBuf, sendBuf.Length);
                DebugServiceGlobal.DebugOutput(String.Format("Send CMD Package:{0}", Description));
                UsbHID.MemCopy(sendBuf, 5, Dat, 0, USB_CMDDAT_LEN);
                UsbHID.SendData(sendBuf, true);
                GetRevData();
            }
            catch (Exception e)
            {
                String warnMsg = String.Format("数据:{0} 发送失败,原因:{1} " + e.StackTrace, Description, e.Message);
                DebugServiceGlobal.ErrorOutput(strMsg + ":" + warnMsg);
                throw new Exception(String.Format("命令:{0} 发送失败,原因:{1} ", Description, e.Message));
            }
            finally
            {
                muxSend.ReleaseMutex();
            }

        }

    }

    /// <summary>
    /// Stored in UsbCommand.ExtraDat to describe a RAM range being read.
    /// </summary>
    public class UsbCommandExtraDatReadRam
    {
        public int Length { get; set; }
        public int StartAddr { get; set; }
        public int EndAddr { get; set; }

        public UsbCommandExtraDatReadRam()
            : base()
        {
        }

        public override string ToString()
        {
            // Addresses are printed as uppercase hex with at least four digits, so 0x1A appears as
            // 001A.
            return String.Format("Length:{0} StartAddr:{1:X4} EndAddr:{2:X4}", Length, StartAddr, EndAddr);
        }

    }

    /// <summary>
    /// This Dat hides the 59-byte Dat of UsbCommand; the overridden methods below copy from this
    /// 58-byte array, and code that holds the object as a UsbCommand reaches the other array.
    /// </summary>
    public class UsbDataCommand : UsbCommand
    {
        public const byte USB_DATA_LEN = 58;

        public Byte DatLen { get; set; }
        public Byte DatType { get; set; }

        private Byte[] _dat = new Byte[USB_DATA_LEN];

        public Byte[] Dat
        {
            get { return _dat; }
        }

        public UsbDataCommand()
        {

        }

        /// <summary>
        /// The base command ID is not set here; byte 4 of each data package comes from DatType
        /// instead.
        /// </summary>
        public UsbDataCommand(Byte type, String des)
            : this()
        {
            CmdType = PKG_TYPE_DAT;
            DatType = type;
            Description = des;
        }

        /// <summary>
        /// Byte 5 holds DatLen and the 58 data bytes follow from byte 6, so the frame spans bytes 1
        /// to 63 as for a command.
        /// </summary>
        public override void Send(bool sync = true)
        {
            String strMsg = "";
            muxSend.WaitOne();
            try
            {
                Byte[] sendBuf = new Byte[65];

                sendBuf[0] = 0x00;
                sendBuf[1] = Header0;
                sendBuf[2] = Header1;
                sendBuf[3] = CmdType;
                sendBuf[4] = DatType;
                sendBuf[5] = DatLen;
                strMsg = DebugServiceGlobal.GetDatString(Description, sendBuf, sendBuf.Length);
                DebugServiceGlobal.DebugOutput(String.Format("Send DAT Package:{0}", Description));
                UsbHID.MemCopy(sendBuf, 6, Dat, 0, USB_DATA_LEN);
                UsbHID.SendData(sendBuf, sync);
            }
            catch (Exception e)
            {
                String warnMsg = String.Format("数据:{0} 发送失败,原因:{1} " + e.StackTrace, Description, e.Message);
                DebugServiceGlobal.ErrorOutput(strMsg + ":" + warnMsg);
                throw new Exception(String.Format("数据:{0} 发送失败,原因:{1} ", Description, e.Message));
            }
            finally
            {
                muxSend.ReleaseMutex();
            }
        }

        /// <summary>
        /// Same framing as Send, always synchronous, then the acknowledge is checked under the
        /// mutex and a bad reply surfaces as a wrapped exception.
        /// </summary>
        public override void SendForAck()
        {
            String strMsg = "";
            muxSend.WaitOne();
            try
            {
                Byte[] sendBuf = new Byte[65];

                sendBuf[0] = 0x00;
                sendBuf[1] = Header0;
                sendBuf[2] = Header1;
                sendBuf[3] = CmdType;
                sendBuf[4] = DatType;
                sendBuf[5] = DatLen;
                strMsg = DebugServiceGlobal.GetDatString(Description, sendBuf, sendBuf.Length);
                DebugServiceGlobal.DebugOutput(String.Format("Send DAT Package:{0}", Description));
                UsbHID.MemCopy(sendBuf, 6, Dat, 0, USB_DATA_LEN);
                UsbHID.SendData(sendBuf, true);
                WaitForAckOk();
            }
            catch (Exception e)
            {
                String warnMsg = String.Format("数据:{0} 发送失败,原因:{1} " + e.StackTrace, Description, e.Message);
                DebugServiceGlobal.ErrorOutput(strMsg + ":" + warnMsg);
                throw new Exception(String.Format("数据:{0} 发送失败,原因:{1} ", Description, e.Message));
            }
            finally
            {
                muxSend.ReleaseMutex();
            }
        }
        /// <summary>
        /// Same framing as Send, always synchronous, with the raw reply left in ReadBuf for the
        /// caller.
        /// </summary>
        public override void SendForData()
        {
            String strMsg = "";
            muxSend.WaitOne();
            try
            {
                Byte[] sendBuf = new Byte[65];

                sendBuf[0] = 0x00;
                sendBuf[1] = Header0;
                sendBuf[2] = Header1;
                sendBuf[3] = CmdType;
                sendBuf[4] = DatType;
                sendBuf[5] = DatLen;
                strMsg = DebugServiceGlobal.GetDatString(Description, sendBuf, sendBuf.Length);
                DebugServiceGlobal.DebugOutput(String.Format("Send DAT Package:{0}", Description));
                UsbHID.MemCopy(sendBuf, 6, Dat, 0, USB_DATA_LEN);
                UsbHID.SendData(sendBuf, true);
                GetRevData();
            }
            catch (Exception e)
            {
                String warnMsg = String.Format("数据:{0} 发送失败,原因:{1} " + e.StackTrace, Description, e.Message);
                DebugServiceGlobal.ErrorOutput(strMsg + ":" + warnMsg);
                throw new Exception(String.Format("数据:{0} 发送失败,原因:{1} ", Description, e.Message));
            }
            finally
            {
                muxSend.ReleaseMutex();
            }
        }
    }

    /// <summary>
    /// Maps the error code at byte 5 of a failed acknowledge to the text thrown by WaitForAckOk.
    /// </summary>
    public class USBErrMsg
    {
        public int MsgID { get; set; }
        public String MsgText { get; set; }

        public USBErrMsg()
        {
        }

        public USBErrMsg(int id, String text)
        {
            MsgID = id;
            MsgText = text;
        }
    }
}
