/*
 * Probes a serial port for an attached radio with two routines. ProbeIcom sends binary frames (FE
 * FE to from cmd … FD) at each baud in IcomBauds to a list of addresses, and ProbeCat sends the
 * text command "FA;" at each baud in CatBauds. Both open the port through Open and poll it with a
 * stopwatch-bounded read loop. Each returns a ProbeResult holding either the match or diagnostic
 * flags: whether any bytes arrived and whether only the sent command came back. Both block the
 * caller for the whole search and check the cancel delegate between attempts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace AlvaBex
{
    /// <summary>Hasil deteksi transceiver (radio) via CI-V atau CAT.</summary>
    public class ProbeResult
    {
        /// <summary>
        /// Set only by a recognised reply; when it stays false, EchoSeen and AnyData still tell
        /// whether the line carried anything.
        /// </summary>
        public bool Found;
        public string Protocol = "";
        public string Model = "";
        public int Baud;
        public StopBits Stop = StopBits.One;
        public string Address = "";      // alamat CI-V yang cocok
        public long FreqHz;              // frekuensi terbaca (0 = belum/tidak terbaca)
        public bool EchoSeen, AnyData;   // untuk diagnosis
    }

    /// <summary>
    /// Deteksi otomatis radio di sebuah port serial.
    /// CI-V (Icom): kirim "baca frekuensi" ke semua alamat umum hingga dijawab.
    /// CAT (Yaesu/Kenwood): kirim "FA;" untuk baca frekuensi.
    /// </summary>
    public static class RadioProbe
    {
        public static readonly int[] IcomBauds = new int[] { 9600, 19200, 4800, 1200 };
        public static readonly int[] CatBauds = new int[] { 4800, 9600, 38400, 19200, 57600, 115200 };

        /// <summary>
        /// Keyed by radio address; the keys are also the addresses ProbeIcom tries after the
        /// preferred one.
        /// </summary>
        public static readonly Dictionary<byte, string> IcomModels = new Dictionary<byte, string>
        {
            {0x5E,"IC-718"},{0x94,"IC-7300"},{0x88,"IC-7100"},{0x70,"IC-7000"},{0x6A,"IC-7200"},{0x80,"IC-7410"},
            {0x98,"IC-7610"},{0xA2,"IC-9700"},{0xA4,"IC-705"},{0x58,"IC-706MkIIG"},{0x4E,"IC-706MkII"},{0x48,"IC-706"},
            {0x76,"IC-7600"},{0x7A,"IC-7800"},{0x66,"IC-746PRO"},{0xB6,"IC-7300MK2"},
        };
        /// <summary>
        /// Keyed by the text after "ID" in the reply to "ID;", with the trailing ";" removed.
        /// </summary>
        public static readonly Dictionary<string, string> CatModels = new Dictionary<string, string>
        {
            {"0241","Yaesu FT-450/450D"},{"0310","Yaesu FT-950"},{"0251","Yaesu FT-2000"},{"0570","Yaesu FT-991/991A"},
            {"0650","Yaesu FT-891"},{"0761","Yaesu FTDX10"},{"0681","Yaesu FTDX101D"},{"0682","Yaesu FTDX101MP"},{"0800","Yaesu FT-710"},
            {"019","Kenwood TS-2000"},{"021","Kenwood TS-590S"},{"023","Kenwood TS-590SG"},{"024","Kenwood TS-990S"},{"020","Kenwood TS-480"},{"017","Kenwood TS-570"}
        };

        public static ProbeResult ProbeIcom(string port, byte preferredAddr, Action<string> log, Func<bool> cancel)
        {
            var res = new ProbeResult { Protocol = "Icom CI-V" };
            // The preferred address is tried first, then every table address not already listed,
            // so the list has 16 or 17 entries.
            List<byte> addrs = new List<byte> { preferredAddr };
            foreach (byte b in IcomModels.Keys) if (!addrs.Contains(b)) addrs.Add(b);

            foreach (int b in IcomBauds)
            {
                if (cancel()) break;
                log("CI-V " + b + " bps ...");
                using (var sp = Open(port, b, StopBits.One))
                {
                    // Listening for 150 ms before sending anything lets a radio that is already
                    // sending frames be recognised without a query.
                    var frames = ReadIcomFrames(sp, 150, res);
                    if (CheckIcom(frames, res, b)) return res;
                    foreach (byte a in addrs)
                    {
                        // This break leaves only the address loop; the outer loop's cancel check
                        // then stops the baud loop.
                        if (cancel()) break;
                        // Frame to address a from E0 with command 03. A reply from the radio
                        // therefore carries a as its sender, while E0 as sender marks the port's
                        // own echo.
                        byte[] cmd = new byte[] { 0xFE, 0xFE, a, 0xE0, 0x03, 0xFD };
                        // Discarding before each write keeps replies to an earlier address out of
                        // this read. The worst case per baud is 150 + 17 × 130 ms, about 2.4 s.
                        sp.DiscardInBuffer();
                        sp.Write(cmd, 0, cmd.Length);
                        frames = ReadIcomFrames(sp, 130, res);
                        if (CheckIcom(frames, res, b)) return res;
                    }
                }
            }
            return res;
        }
        /// <summary>
        /// Frames arrive without the FE FE prefix and the FD end, so f[0] is the destination, f[1]
        /// the sender and f[2] the command. The first frame from another sender counts as a match
        /// if it has command 03 or 00 with at least 8 bytes, or command FB, FA, 01 or 04. Frequency
        /// is read only from the first kind.
        /// </summary>
        private static bool CheckIcom(List<byte[]> frames, ProbeResult res, int baud)
        {
            foreach (var f in frames)
            {
                if (f.Length < 3) continue;
                if (f[1] == 0xE0) { res.EchoSeen = true; continue; } // echo sendiri
                byte sender = f[1], command = f[2];
                bool freqRead = false;
                if (command == 0x03 || command == 0x00)
                {
                    // The five bytes after the command hold ten BCD digits.
                    if (f.Length >= 8) { res.FreqHz = Bcd(f, 3, 5); freqRead = true; }
                }
                if (freqRead || command == 0xFB || command == 0xFA || command == 0x01 || command == 0x04)
                {
                    res.Found = true; res.Baud = baud;
                    res.Address = sender.ToString("X2");
                    string m; res.Model = IcomModels.TryGetValue(sender, out m) ? m : ("Icom (address " + sender.ToString("X2") + "h)");
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Collects every byte that arrives for the full ms period, never stopping early, and only
        /// then splits it into frames. AnyData is set even if the bytes are only the echo.
        /// </summary>
        private static List<byte[]> ReadIcomFrames(SerialPort sp, int ms, ProbeResult res)
        {
            var buf = new List<byte>();
            var sw = Stopwatch.StartNew();
            byte[] tmp = new byte[256];
            while (sw.ElapsedMilliseconds < ms)
            {
                int n = sp.BytesToRead;
                if (n > 0) { n = sp.Read(tmp, 0, Math.Min(n, tmp.Length)); for (int i = 0; i < n; i++) buf.Add(tmp[i]); res.AnyData = true; }
                else Thread.Sleep(5);
            }
            return ParseIcom(buf);
        }
        /// <summary>Pisahkan deretan byte jadi frame-frame CI-V: FE FE to from cmd... FD.</summary>
        public static List<byte[]> ParseIcom(List<byte> buf)
        {
            // Scans for two FE bytes, skips any further FE padding, and takes everything up to the
            // next FD. For example, FE FE FE 94 E0 03 FD yields one frame 94 E0 03. If a start has
            // no FD after it, parsing stops and the incomplete tail is dropped.
            var frames = new List<byte[]>();
            int i = 0;
            // Stops one byte early so buf[i + 1] is always in range.
            while (i < buf.Count - 1)
            {
                if (buf[i] == 0xFE && buf[i + 1] == 0xFE)
                {
                    int x = i + 2;
                    while (x < buf.Count && buf[x] == 0xFE) x++; // lewati padding FE berderet
                    int end = buf.IndexOf(0xFD, x);
                    if (end < 0) break;
                    frames.Add(buf.GetRange(x, end - x).ToArray());
                    i = end + 1;
                }
                else i++;
            }
            return frames;
        }

        /// <summary>
        /// Decodes little-endian BCD: each byte holds two digits, low nibble first, least
        /// significant byte first. Bytes 00 00 10 14 00 give 14,100,000. Stops early if the frame
        /// is shorter than start + count.
        /// </summary>
        private static long Bcd(byte[] f, int start, int count)
        {
            long v = 0, mult = 1;
            for (int i = 0; i < count && start + i < f.Length; i++)
            {
                byte b = f[start + i];
                v += (b & 0x0F) * mult; mult *= 10;
                v += ((b >> 4) & 0x0F) * mult; mult *= 10;
            }
            return v;
        }

        public static ProbeResult ProbeCat(string port, Action<string> log, Func<bool> cancel)
        {
            var res = new ProbeResult { Protocol = "Yaesu/Kenwood CAT" };
            // Each attempt uses two stop bits and a single query, so each baud costs one read of
            // up to 350 ms.
            foreach (int b in CatBauds)
            {
                if (cancel()) break;
                log("CAT " + b + " bps ...");
                using (var sp = Open(port, b, StopBits.Two))
                {
                    string ans = Ask(sp, "FA;", 350, res);
                    // A reply like "FA014074000;" passes: it has the prefix, the ";" end and at
                    // least 10 characters, and the digits between give 14,074,000 Hz. If the
                    // digits do not parse, the radio is still reported found with FreqHz 0.
                    if (ans.StartsWith("FA") && ans.EndsWith(";") && ans.Length >= 10)
                    {
                        long fh;
                        if (Int64.TryParse(ans.Substring(2, ans.Length - 3), out fh)) res.FreqHz = fh;
                        res.Found = true; res.Baud = b; res.Stop = StopBits.Two;
                        // The model is queried at the same baud; an empty or unknown ID falls back
                        // to a generic name.
                        string idans = Ask(sp, "ID;", 350, res);
                        string id = idans.StartsWith("ID") ? idans.Substring(2).TrimEnd(';') : "";
                        string m; res.Model = id != "" && CatModels.TryGetValue(id, out m) ? m : (id != "" ? "Radio CAT (ID " + id + ")" : "Radio Yaesu/Kenwood");
                        return res;
                    }
                    if (ans.Length > 0 && ans != "FA;") res.AnyData = true;
                    if (ans == "FA;") res.EchoSeen = true; // Icom di baud CAT: melihat echo
                }
            }
            return res;
        }
        /// <summary>
        /// Sends cmd and collects printable ASCII (32–126) until a reply ends with ";" or ms
        /// elapses. On timeout it returns whatever arrived, possibly empty. A leading echo of cmd
        /// is cut once more text follows it, e.g. "FA;FA014074000;" becomes "FA014074000;".
        /// </summary>
        private static string Ask(SerialPort sp, string cmd, int ms, ProbeResult res)
        {
            sp.DiscardInBuffer();
            byte[] data = Encoding.ASCII.GetBytes(cmd);
            sp.Write(data, 0, data.Length);
            StringBuilder sb = new StringBuilder();
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms)
            {
                int n = sp.BytesToRead;
                if (n > 0)
                {
                    byte[] tmp = new byte[n]; n = sp.Read(tmp, 0, n);
                    for (int i = 0; i < n; i++) if (tmp[i] >= 32 && tmp[i] < 127) sb.Append((char)tmp[i]);
                    res.AnyData = true;
                    string s = sb.ToString();
                    if (s.StartsWith(cmd) && s.Length > cmd.Length) { sb.Remove(0, cmd.Length); s = sb.ToString(); }
                    if (s.EndsWith(";") && s != cmd) return s; // jawaban radio
                }
                else Thread.Sleep(5);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Opens with 8 data bits, no parity and no handshake, keeping DTR and RTS low before and
        /// after Open. It then waits 30 ms and discards whatever arrived while opening. The caller
        /// owns and disposes the port. Exceptions from Open are caught neither here nor in the
        /// probes, so they reach the caller.
        /// </summary>
        private static SerialPort Open(string port, int baud, StopBits stop)
        {
            var sp = new SerialPort(port, baud, Parity.None, 8, stop);
            sp.Handshake = Handshake.None; sp.DtrEnable = false; sp.RtsEnable = false;
            sp.ReadTimeout = 300; sp.WriteTimeout = 500;
            sp.Open();
            sp.DtrEnable = false; sp.RtsEnable = false;
            Thread.Sleep(30);
            sp.DiscardInBuffer();
            return sp;
        }

        /// <summary>
        /// Returns "-" for zero or negative input. Otherwise it gives MHz with six decimals and a
        /// dot in any culture, e.g. 14074000 gives "14.074000 MHz".
        /// </summary>
        public static string FormatFreq(long hz)
        {
            if (hz <= 0) return "-";
            return (hz / 1e6).ToString("0.000000", CultureInfo.InvariantCulture) + " MHz";
        }
    }
}
