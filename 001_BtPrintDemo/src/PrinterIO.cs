/*
 * Sends a ready-made byte buffer to a printer by one of three routes: a serial port, a raw TCP
 * socket, or the Windows print spooler through winspool.drv. It can also list the installed
 * Windows printers. Each send method returns null on success and a message string on failure, so
 * callers test for null instead of catching exceptions. The methods share no state and can be
 * called in any order.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO.Ports;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;

namespace BtPrintDemo
{
    public static class PrinterIO
    {
        /// <summary>
        /// Sequential layout and LPWStr fields match the native DOC_INFO_1 struct that the Unicode
        /// StartDocPrinter entry point reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DOC_INFO_1
        {
            [MarshalAs(UnmanagedType.LPWStr)] public string pDocName;
            [MarshalAs(UnmanagedType.LPWStr)] public string pOutputFile;
            [MarshalAs(UnmanagedType.LPWStr)] public string pDatatype;
        }

        /// <summary>
        /// SetLastError lets SendRaw read the failing call's error code with
        /// Marshal.GetLastWin32Error right after the call returns false.
        /// </summary>
        [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool StartDocPrinter(IntPtr hPrinter, int level, ref DOC_INFO_1 di);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, int dwCount, out int dwWritten);

        /// <summary>
        /// Opens the port as 8 data bits, no parity, one stop bit and no handshake, then writes the
        /// whole buffer. It pauses 400 ms after flushing, before the using block closes the port.
        /// Any exception, such as a missing port or a write timeout, becomes the returned message.
        /// </summary>
        public static string SendSerial(string com, int baud, byte[] data)
        {
            try
            {
                using (var port = new SerialPort(com, baud, Parity.None, 8, StopBits.One))
                {
                    port.WriteTimeout = 5000;
                    port.Handshake = Handshake.None;
                    port.Open();
                    port.Write(data, 0, data.Length);
                    port.BaseStream.Flush();
                    Thread.Sleep(400);
                }
                return null;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Splits the target at its last colon when that colon is not the first character. For
        /// example, "printer:9101" gives host "printer" and port 9101, while "printer:abc" keeps
        /// port 9100 and a target with no colon uses the whole string as the host.
        /// </summary>
        public static string SendTcp(string target, byte[] data)
        {
            try
            {
                string host = target;
                int port = 9100;
                int colon = target.LastIndexOf(':');
                if (colon > 0)
                {
                    host = target.Substring(0, colon).Trim();
                    int p;
                    if (int.TryParse(target.Substring(colon + 1).Trim(), out p) && p > 0 && p <= 65535)
                        port = p;
                }

                // An empty target, or one like " :9100", trims down to an empty host.
                if (host.Length == 0)
                    return "未填写打印机 IP";

                using (var client = new TcpClient())
                {
                    client.NoDelay = true;
                    // The 4-second wait acts as the connect timeout. If the connection fails,
                    // EndConnect throws and the catch turns the exception into the message.
                    var async = client.BeginConnect(host, port, null, null);
                    if (!async.AsyncWaitHandle.WaitOne(4000))
                        return "连接超时（" + host + ":" + port + "）";
                    client.EndConnect(async);

                    using (var stream = client.GetStream())
                    {
                        stream.WriteTimeout = 6000;
                        stream.Write(data, 0, data.Length);
                        stream.Flush();
                        Thread.Sleep(400);
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Calls OpenPrinter, StartDocPrinter, StartPagePrinter and WritePrinter in that order.
        /// Nested finally blocks undo only the steps that succeeded, in reverse order, including
        /// after an early return. This method has no catch, so exceptions reach the caller.
        /// </summary>
        public static string SendRaw(string printerName, byte[] data)
        {
            IntPtr h;
            if (!OpenPrinter(printerName, out h, IntPtr.Zero))
                return "无法打开打印机「" + printerName + "」（错误码 " + Marshal.GetLastWin32Error() + "）";

            try
            {
                // The RAW datatype passes the bytes to the printer without driver rendering.
                var di = new DOC_INFO_1 { pDocName = "自助点餐小票", pOutputFile = null, pDatatype = "RAW" };
                if (!StartDocPrinter(h, 1, ref di))
                    return "StartDocPrinter 失败（错误码 " + Marshal.GetLastWin32Error() + "）";

                try
                {
                    if (!StartPagePrinter(h))
                        return "StartPagePrinter 失败（错误码 " + Marshal.GetLastWin32Error() + "）";
                    try
                    {
                        // WritePrinter needs unmanaged memory, so the array is copied into
                        // CoTaskMem and freed in the finally block.
                        IntPtr buf = Marshal.AllocCoTaskMem(data.Length);
                        try
                        {
                            Marshal.Copy(data, 0, buf, data.Length);
                            int written;
                            if (!WritePrinter(h, buf, data.Length, out written))
                                return "WritePrinter 失败（错误码 " + Marshal.GetLastWin32Error() + "）";
                        }
                        finally
                        {
                            Marshal.FreeCoTaskMem(buf);
                        }
                    }
                    finally
                    {
                        EndPagePrinter(h);
                    }
                }
                finally
                {
                    EndDocPrinter(h);
                }
            }
            finally
            {
                ClosePrinter(h);
            }

            return null;
        }

        /// <summary>
        /// Skips empty names. Any exception during enumeration is swallowed, and the method returns
        /// the names collected so far, possibly none.
        /// </summary>
        public static List<string> WindowsPrinters()
        {
            var list = new List<string>();
            try
            {
                foreach (string name in PrinterSettings.InstalledPrinters)
                {
                    if (!string.IsNullOrEmpty(name))
                        list.Add(name);
                }
            }
            catch { }
            return list;
        }
    }
}
