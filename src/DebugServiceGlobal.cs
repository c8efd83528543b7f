using System;
using System.Linq;

namespace DebugService
{
    public enum DebugActionCycle
    {
    }

    public enum ProcessorStateAction
    {
    }

    public static class DebugServiceGlobal
    {
        public static void DebugOutput(String msg)
        {
            System.Diagnostics.Debug.WriteLine(msg);
        }

        public static void ErrorOutput(String msg)
        {
            Console.Error.WriteLine(msg);
        }

        /// <summary>
        /// The description, ':', then the first len bytes of dat as upper-case hex separated by
        /// spaces, e.g. "ACK OK:00 4C 6F 02 01".
        /// </summary>
        public static String GetDatString(String description, Byte[] dat, int len)
        {
            return description + ":" + String.Join(" ", dat.Take(len).Select(b => b.ToString("X2")));
        }
    }
}
