/*
 * Wraps the static EZioApi printer calls behind IPrinterConnection, plus USB discovery, driver and
 * network opening, DLL version lookup and firmware download. No handle is passed to any call, so
 * the instance holds no connection state of its own; it only forwards to EZioApi. The caller opens
 * a port (Open, OpenUSB, OpenDriver or OpenNet) before Send, SendRaw or Read, and then calls
 * Close. FindUsbPrinters lists devices through a FindFirstUSB/FindNextUSB loop.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace WelbeFen.API
{
    /// <summary>
    /// Godex ネイティブドライバー DLL（Ezio64）をラップした
    /// <see cref="IPrinterConnection"/> 実装。
    /// </summary>
    /// <remarks>
    /// EZio API は USB/Driver/Net の接続メソッドが個別に定義されているため、
    /// <see cref="OpenUSB"/> / <see cref="OpenDriver"/> などの専用メソッドで接続し、
    /// ファームウェア書き込み・USB 機器一覧取得等の機能もここで参照します。
    /// </remarks>
    public class GodexPrinter : IPrinterConnection
    {
        /// <summary>
        /// USB 接続可能な Godex プリンタ（デバイス ID）を一覧する。
        /// </summary>
        /// <returns>デバイス ID のリスト。見つからない場合は空。</returns>
        public static List<string> FindUsbPrinters()
        {
            // One 100-byte buffer is reused by every FindFirstUSB/FindNextUSB call, so each ID is
            // copied out by TrimId before the next call writes to it.
            byte[] buffer = new byte[100];
            List<string> ids = new List<string>();

            // 戻り値 1 = 見つかった
            if (EZioApi.FindFirstUSB(buffer) != 1)
            {
                return ids;
            }

            ids.Add(TrimId(buffer));

            // Enumeration stops at the first return value other than 1.
            while (EZioApi.FindNextUSB(buffer) == 1)
            {
                ids.Add(TrimId(buffer));
            }

            return ids;
        }

        private static string TrimId(byte[] data)
        {
            string raw = Encoding.ASCII.GetString(data);
            // This cuts at the first NUL so the unused tail of the buffer is dropped; for
            // "ABC\0\0…" end is 3 and the result is "ABC".
            int end = raw.IndexOf('\0');
            if (end > 0)
            {
                raw = raw.Substring(0, end);
            }
            return raw.Trim();
        }

        /// <summary>指定した USB デバイス ID で接続する。</summary>
        public void OpenUSB(string usbId)
        {
            EZioApi.OpenUSB(usbId);
        }

        /// <summary>Godex 用ドライバー経由でポートを開く。</summary>
        public bool OpenDriver(string portName)
        {
            return EZioApi.OpenDriver(portName);
        }

        /// <summary>TCP/IP でプリンタに接続する。</summary>
        public bool OpenNet(string ip, int port)
        {
            // The port goes to the DLL as a decimal string, for example 9100 becomes "9100".
            return EZioApi.OpenNet(ip, port.ToString());
        }

        /// <inheritdoc/>
        public bool Open(PortType portType)
        {
            // The enum's integer value is passed as is, so the PortType values must match the port
            // codes that openport expects.
            return EZioApi.openport((int)portType);
        }

        /// <inheritdoc/>
        public void Close()
        {
            EZioApi.closeport();
        }

        /// <inheritdoc/>
        public int Send(string command)
        {
            return EZioApi.sendcommand(command);
        }

        /// <inheritdoc/>
        public void SendRaw(byte[] data, int length)
        {
            EZioApi.sendbuf(data, length);
        }

        /// <inheritdoc/>
        public string Read(int idleReads = 6, int maxTotalMs = 40000)
        {
            // At most Length - 1 (8191) bytes are requested, so the last byte of the buffer stays
            // zero.
            byte[] readBuf = new byte[8192];
            string result = string.Empty;
            int emptyReads = 0;
            var sw = System.Diagnostics.Stopwatch.StartNew();

            // The loop ends after idleReads empty reads in a row or once maxTotalMs has passed.
            // With the defaults, six consecutive empty reads end it, and any read that returns
            // data resets the count.
            while (emptyReads < idleReads && sw.ElapsedMilliseconds < maxTotalMs)
            {
                if (EZioApi.RcvBuf(readBuf, readBuf.Length - 1) == 0)
                {
                    emptyReads++;
                }
                else
                {
                    emptyReads = 0;
                    // Each chunk is decoded with the system default encoding, and only the text
                    // before its first NUL is appended.
                    result += Encoding.Default.GetString(readBuf).Split('\0')[0];
                }
                // Clearing the buffer keeps the bytes of a longer earlier chunk from showing up
                // after a shorter later one.
                Array.Clear(readBuf, 0, readBuf.Length);
            }

            return result;
        }

        /// <inheritdoc/>
        public int SetBaudrate(int baud)
        {
            return EZioApi.setbaudrate(baud);
        }

        /// <summary>DLL のバージョン文字列を取得する。</summary>
        public string GetDllVersion()
        {
            byte[] ver = new byte[100];
            Array.Clear(ver, 0, ver.Length);
            EZioApi.GetDllVersion(ver);
            // The bytes are decoded as ASCII, and only the text before the first NUL is returned.
            return Encoding.ASCII.GetString(ver).Split('\0')[0];
        }

        /// <summary>
        /// プリンタファームウェアを書き込む。
        /// </summary>
        /// <param name="fileName">ファームウェアファイルのパス</param>
        /// <returns>DLL の戻り値</returns>
        public int DownloadFirmware(string fileName)
        {
            return EZioApi.Download_FW(fileName);
        }
    }
}
