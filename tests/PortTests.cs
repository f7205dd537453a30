/*
 * Checks that the port tab shows PortScanner's results and status, and exercises PortScanner's
 * chip naming and busy check directly. Radio provides a port at the given path for the scan to
 * list.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace AlvaBex.Tests
{
    public class PortTests
    {
        [Fact]
        public void WindowListsScannedPortsWithTheirStatus()
        {
            using (var radio = new Radio("/dev/ttyUSB70", "icom", "94", 19200))
            using (var f = Ui.Open())
            {
                var list = Ui.Find<ListView>(f, "listPorts");
                // The list shows every port the scanner returns.
                Assert.Equal(PortScanner.Scan(false).Count, list.Items.Count);
                ListViewItem row = list.Items.Cast<ListViewItem>().Single(i => i.Text == radio.Path);
                // Column 5 is the status. With the busy check on, the free port reads Bebas; a
                // rescan with the check off leaves the column empty.
                Assert.Equal("Bebas", row.SubItems[5].Text);

                Ui.Find<CheckBox>(f, "chkBusy").Checked = false;
                Ui.Find<Button>(f, "btnScan").PerformClick();
                row = list.Items.Cast<ListViewItem>().Single(i => i.Text == radio.Path);
                Assert.Equal("", row.SubItems[5].Text);
            }
        }

        [Theory]
        [InlineData("0403", "6001", "FTDI FT232R")]
        [InlineData("0403", "1234", "FTDI")]
        [InlineData("1A86", "7523", "WCH CH340/CH341")]
        [InlineData("2341", "0043", "USB 2341:0043")]
        public void ChipIsNamedFromVidAndPid(string vid, string pid, string chip)
        {
            // A known vendor and product give the full chip name, a known vendor alone gives only
            // the vendor name, and an unknown vendor falls back to USB VID:PID.
            var ci = new ComPortInfo { Vid = vid, Pid = pid };
            PortScanner.IdentifyChip(ci);
            Assert.Equal(chip, ci.Chip);
        }

        [Fact]
        public void PortThatCannotOpenIsNotBusyButReportsItsError()
        {
            var ci = new ComPortInfo { Port = "/dev/ttyUSB_none" };
            // A port that fails to open is not counted as busy; the failure shows in OpenOk and in
            // a status starting with Error.
            PortScanner.CheckBusy(ci);
            Assert.False(ci.Busy);
            Assert.False(ci.OpenOk);
            Assert.StartsWith("Error: ", ci.Status);
        }
    }
}
