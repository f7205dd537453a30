/*
 * Builds the list of serial ports shown to the user by merging three sources:
 * SerialPort.GetPortNames, Plug and Play entries from WMI whose name contains "(COMn)", and the
 * registry SERIALCOMM map. Results are keyed by port name, ignoring case, in one dictionary. A
 * port seen by several sources therefore yields a single ComPortInfo that each stage fills in
 * further. Chip names come first from vendor and product IDs, then from the driver name, then from
 * words in the friendly name. Optionally, each port is opened briefly to tell free from busy.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

namespace AlvaBex
{
    /// <summary>Informasi satu port serial: tipe chip, kondisi bebas/terpakai.</summary>
    public class ComPortInfo
    {
        /// <summary>
        /// Strings start empty so the later IsNullOrEmpty checks and concatenations never meet null
        /// from this class.
        /// </summary>
        public string Port = "", Name = "", Manufacturer = "", Vid = "", Pid = "";
        public string Chip = "", Note = "";
        /// <summary>
        /// Busy is true only when opening was refused with access denied. OpenOk is true when the
        /// test open succeeded or the port was skipped as Bluetooth.
        /// </summary>
        public bool Busy, OpenOk;
        public string Status = "";

        public override string ToString() { return Port + "  " + Name; }
    }

    /// <summary>
    /// Pendeteksi port/chip USB-serial + pengecek kondisi bebas/terpakai.
    /// Dipisah dari form agar mudah dites.
    /// </summary>
    public static class PortScanner
    {
        /// <summary>
        /// Guesses a chip family from a SERIALCOMM value name by the first matching substring, so
        /// order matters. For example, a name containing both "BTH" and "SERIAL" is reported as
        /// Bluetooth. Returns empty when nothing matches.
        /// </summary>
        private static string ChipFromDriver(string dev)
        {
            dev = dev.ToUpperInvariant();
            if (dev.Contains("VCP")) return "FTDI";
            if (dev.Contains("SILABSER")) return "Silicon Labs CP210x";
            if (dev.Contains("CH34")) return "WCH CH340/CH341";
            if (dev.Contains("PROLIFIC") || dev.Contains("PL2303")) return "Prolific PL2303";
            if (dev.Contains("USBSER")) return "USB CDC (driver bawaan Windows)";
            if (dev.Contains("BTHMODEM") || dev.Contains("BTH")) return "Bluetooth";
            if (dev.Contains("SERIAL")) return "Port bawaan PC";
            return "";
        }

        /// <summary>Kumpulkan semua COM aktif + detail VID/PID + cek bebas/terpakai.</summary>
        public static List<ComPortInfo> Scan(bool checkBusy)
        {
            // Names are trimmed, including trailing NUL characters, and deduplicated ignoring
            // case. These ports get a placeholder name until WMI supplies one.
            var names = SerialPort.GetPortNames().Select(p => p.Trim().TrimEnd('\0')).Where(p => p.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var dict = new Dictionary<string, ComPortInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (string n in names) dict[n] = new ComPortInfo { Port = n, Name = "(serial port)" };

            // Any WMI failure is swallowed; ports then keep the names and empty IDs from
            // GetPortNames.
            try
            {
                using (var ms = new ManagementObjectSearcher("SELECT Name, DeviceID, Manufacturer FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'"))
                foreach (ManagementObject mo in ms.Get())
                {
                    string nm = Convert.ToString(mo["Name"]);
                    Match m = Regex.Match(nm ?? "", @"\((COM\d+)\)");
                    if (!m.Success) continue;
                    string port = m.Groups[1].Value;
                    ComPortInfo ci;
                    // Ports that WMI reports but GetPortNames missed are added here.
                    if (!dict.TryGetValue(port, out ci)) { ci = new ComPortInfo { Port = port }; dict[port] = ci; }
                    // Keeps the friendly name without its "(COMn)" suffix, e.g. "USB Serial Port
                    // (COM5)" becomes "USB Serial Port".
                    ci.Name = nm.Replace("(" + port + ")", "").Trim();
                    ci.Manufacturer = Convert.ToString(mo["Manufacturer"]) ?? "";

                    string dev = Convert.ToString(mo["DeviceID"]) ?? "";
                    // Vendor and product IDs are the four hex digits after VID_ and PID_ in the
                    // PnP device ID. They are uppercased so IdentifyChip's case labels match.
                    Match vm = Regex.Match(dev, @"VID_([0-9A-Fa-f]{4})");
                    Match pm = Regex.Match(dev, @"PID_([0-9A-Fa-f]{4})");
                    if (vm.Success) ci.Vid = vm.Groups[1].Value.ToUpperInvariant();
                    if (pm.Success) ci.Pid = pm.Groups[1].Value.ToUpperInvariant();
                }
            }
            catch { }

            try
            {
                // SERIALCOMM maps a driver device name (the value name) to a port name (the value
                // data). It is used only for ports already in the dictionary that have no vendor
                // ID, and failures are ignored.
                using (var root = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM"))
                {
                    if (root != null)
                        foreach (string valName in root.GetValueNames())
                        {
                            string port = Convert.ToString(root.GetValue(valName));
                            ComPortInfo ci;
                            if (!string.IsNullOrEmpty(port) && dict.TryGetValue(port, out ci))
                                if (string.IsNullOrEmpty(ci.Vid)) ci.Chip = ChipFromDriver(valName);
                        }
                }
            }
            catch { }

            // Chip precedence starts with the vendor ID table, which overwrites any driver guess.
            // The registry guess comes next, then "Bluetooth" or "Communications Port" in the
            // friendly name.
            foreach (var ci in dict.Values)
            {
                if (!string.IsNullOrEmpty(ci.Vid)) IdentifyChip(ci);
                if (string.IsNullOrEmpty(ci.Chip) && ci.Name.IndexOf("Bluetooth", StringComparison.OrdinalIgnoreCase) >= 0) ci.Chip = "Bluetooth";
                if (string.IsNullOrEmpty(ci.Chip) && ci.Name.IndexOf("Communications Port", StringComparison.OrdinalIgnoreCase) >= 0) ci.Chip = "Port bawaan PC";
                if (checkBusy)
                {
                    // Bluetooth ports are not opened and are reported as usable without a test.
                    if (ci.Chip == "Bluetooth") { ci.Status = "Bluetooth (tidak dicek)"; ci.OpenOk = true; }
                    else CheckBusy(ci);
                }
            }
            // Sorted by the number after "COM", so COM10 follows COM9. Names that do not parse
            // sort last with key 999.
            return dict.Values.OrderBy(c =>
            {
                int n;
                return Int32.TryParse(c.Port.Replace("COM", ""), out n) ? n : 999;
            }).ToList();
        }

        /// <summary>Tebak nama chip berdasarkan Vendor ID / Product ID.</summary>
        public static void IdentifyChip(ComPortInfo ci)
        {
            // Matches the uppercased VID; an unknown vendor gets "USB VID:PID". In the first case,
            // an unlisted PID leaves a trailing space that the Trim below removes.
            switch (ci.Vid)
            {
                case "0403": ci.Chip = "FTDI " + (ci.Pid == "6001" ? "FT232R" : ci.Pid == "6014" ? "FT232H" : ci.Pid == "6010" ? "FT2232" : ci.Pid == "6015" ? "FT231X/FT230X" : ""); ci.Note = "Interface FTDI (seperti buatan Bro). DTR/RTS untuk PTT/keying."; break;
                case "10C4": ci.Chip = "Silicon Labs CP210x"; ci.Note = "Chip USB bawaan IC-7300 / IC-9700 / IC-705 / IC-7610 / FT-991A / FT-891 / FTDX10."; break;
                case "1A86": ci.Chip = "WCH CH340/CH341"; ci.Note = "Kabel CAT/CI-V murah. Jika tidak terdeteksi, install driver CH341SER."; break;
                case "067B": ci.Chip = "Prolific PL2303"; ci.Note = "Hati-hati: PL2303 palsu/lama sering error di Windows 10/11 (\"PHASED OUT\" / kode 10)."; break;
                case "0C26": ci.Chip = "Icom (USB langsung)"; break;
                default: ci.Chip = "USB " + ci.Vid + ":" + ci.Pid; break;
            }
            ci.Chip = ci.Chip.Trim();
        }

        /// <summary>Cek apakah port masih bebas dibuka program lain (RS-232 tidak menampilkan kabel bebas/terpakai).</summary>
        public static void CheckBusy(ComPortInfo ci)
        {
            // Opens at 9600 bps and closes at once; the attempt itself is the test. DTR and RTS
            // are held low before and after Open, since the note in IdentifyChip ties these lines
            // to PTT/keying. Access denied is read as busy. Any other error leaves Busy and OpenOk
            // false, with the message in Status.
            try
            {
                using (var sp = new SerialPort(ci.Port, 9600))
                {
                    sp.DtrEnable = false; sp.RtsEnable = false; sp.Open();
                    sp.DtrEnable = false; sp.RtsEnable = false; sp.Close();
                }
                ci.Busy = false; ci.OpenOk = true; ci.Status = "Bebas";
            }
            catch (UnauthorizedAccessException) { ci.Busy = true; ci.OpenOk = false; ci.Status = "DIPAKAI aplikasi lain"; }
            catch (Exception e) { ci.Busy = false; ci.OpenOk = false; ci.Status = "Error: " + e.Message; }
        }

    }
}
