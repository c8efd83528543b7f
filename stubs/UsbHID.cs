// Stand-in for the USB HID link to the robot controller board, a device these machines lack.
// It is not the real link: each report sent is answered at once by the small simulated board
// below, and the answers wait in order until they are read.
using System;
using System.Collections.Generic;

namespace DebugService
{
    public static class UsbHID
    {
        private static readonly Queue<Byte[]> answers = new Queue<Byte[]>();

        public static void MemCopy(Byte[] dst, int dstIndex, Byte[] src, int srcIndex, int len)
        {
            Array.Copy(src, srcIndex, dst, dstIndex, len);
        }

        /// <summary>
        /// sync is accepted and changes nothing: each write completes at once.
        /// </summary>
        public static void SendData(Byte[] report, bool sync)
        {
            Byte[] answer = SimulatedBoard.Answer(report);
            if (answer != null)
            {
                lock (answers)
                {
                    answers.Enqueue(answer);
                }
            }
        }

        public static void GetRevData(Byte[] buf)
        {
            lock (answers)
            {
                if (answers.Count == 0)
                {
                    throw new TimeoutException("No answer from the board");
                }
                Byte[] answer = answers.Dequeue();
                Array.Copy(answer, buf, Math.Min(answer.Length, buf.Length));
            }
        }

        public static void StartRevData()
        {
            lock (answers)
            {
                answers.Clear();
            }
        }
    }

    /// <summary>
    /// The simulated board: it answers a command or data packet with ACK OK and the bytes from 5
    /// on as received, takes a master ACK without answer, ignores a report without the master
    /// header, and refuses any other packet type with ACK NG and its error id at 5.
    /// </summary>
    internal static class SimulatedBoard
    {
        public const Byte ERR_ID_UNKNOWN_TYPE = 0x01;

        public static Byte[] Answer(Byte[] report)
        {
            if (report[1] != UsbCommand.PKG_M_HEADER0 || report[2] != UsbCommand.PKG_M_HEADER1)
            {
                return null;
            }
            if (report[3] == UsbCommand.PKG_TYPE_ACK)
            {
                return null;
            }
            Byte[] answer = new Byte[report.Length];
            answer[1] = UsbCommand.PKG_S_HEADER0;
            answer[2] = UsbCommand.PKG_S_HEADER1;
            answer[3] = UsbCommand.PKG_TYPE_ACK;
            if (report[3] == UsbCommand.PKG_TYPE_CMD || report[3] == UsbCommand.PKG_TYPE_DAT)
            {
                answer[4] = UsbCommand.CMD_S_ID_OK;
                Array.Copy(report, 5, answer, 5, report.Length - 5);
            }
            else
            {
                answer[4] = UsbCommand.CMD_S_ID_NG;
                answer[5] = ERR_ID_UNKNOWN_TYPE;
            }
            return answer;
        }
    }
}
