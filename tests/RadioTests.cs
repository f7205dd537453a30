/*
 * Runs radio detection end to end through the window against Radio instances on fixed paths, one
 * path per test, and checks RadioProbe's frame parsing directly. Detect uses the detect button as
 * the signal that a probe has ended. SetProbing disables the button while the worker runs, and
 * Post re-enables it once the result text is shown.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace AlvaBex.Tests
{
    public class RadioTests
    {
        // Picks the port's row and the protocol, presses the detect button and waits for the result.
        static string Detect(Form f, string port, int protocol, int waitMs)
        {
            // Rescans first so that the radio's port is in the list.
            Ui.Find<Button>(f, "btnScan").PerformClick();
            var list = Ui.Find<ListView>(f, "listPorts");
            list.Items.Cast<ListViewItem>().Single(i => i.Text == port).Selected = true;
            Ui.Find<ComboBox>(f, "cmbProtocol").SelectedIndex = protocol;
            var detect = Ui.Find<Button>(f, "btnDetect");
            detect.PerformClick();
            // The button is disabled at once, before the worker thread reports anything.
            Assert.False(detect.Enabled);
            Assert.True(Ui.WaitFor(() => detect.Enabled, waitMs));
            return Ui.Find<TextBox>(f, "txtResult").Text;
        }

        [Fact]
        public void CivDetectsIcomRadio()
        {
            using (var radio = new Radio("/dev/ttyUSB71", "icom", "94", 19200))
            using (var f = Ui.Open())
            {
                string res = Detect(f, radio.Path, 0, 12000);
                Assert.Contains("Model: IC-7300", res);
                Assert.Contains("Baud: 19200 bps", res);
                Assert.Contains("Alamat CI-V: 94h", res);
                Assert.Contains("Frekuensi: 14.074000 MHz", res);
                // The log holds a 9600 bps attempt before the 19200 bps answer, so the probe steps
                // through baud rates.
                Assert.Contains("CI-V 9600 bps", Ui.Find<TextBox>(f, "txtLog").Text);
            }
        }

        [Fact]
        public void CatDetectsYaesuRadio()
        {
            using (var radio = new Radio("/dev/ttyUSB72", "cat", "0570", 38400))
            using (var f = Ui.Open())
            {
                string res = Detect(f, radio.Path, 1, 12000);
                Assert.Contains("Model: Yaesu FT-991/991A", res);
                Assert.Contains("Baud: 38400 bps", res);
                // A CAT result reports its stop bits, and this radio is expected at two.
                Assert.Contains("Stop bit: 2", res);
                Assert.Contains("Frekuensi: 14.074000 MHz", res);
            }
        }

        [Fact]
        public void CivFindsRadioAtAnotherAddressThanPreferred()
        {
            using (var radio = new Radio("/dev/ttyUSB73", "icom", "94", 19200))
            {
                // Asks for address A4h first while the radio answers at 94h; the probe must still
                // find it and report the real address.
                ProbeResult r = RadioProbe.ProbeIcom(radio.Path, 0xA4, s => { }, () => false);
                Assert.True(r.Found);
                Assert.Equal("94", r.Address);
                Assert.Equal(14074000, r.FreqHz);
            }
        }

        [Fact]
        public void NotFoundGivesDiagnosis()
        {
            using (var cat = new Radio("/dev/ttyUSB74", "cat", "0570", 38400))
            using (var icom = new Radio("/dev/ttyUSB75", "icom", "94", 19200))
            using (var f = Ui.Open())
            {
                // Nothing answers CI-V on a CAT radio; an Icom radio only echoes CAT commands.
                Assert.Contains("Tidak ada data sama sekali", Detect(f, cat.Path, 0, 12000));
                Assert.Contains("Hanya echo", Detect(f, icom.Path, 1, 12000));
            }
        }

        [Fact]
        public void CancelEndsRunningProbe()
        {
            using (var cat = new Radio("/dev/ttyUSB76", "cat", "0570", 38400))
            using (var f = Ui.Open())
            {
                Ui.Find<ListView>(f, "listPorts").Items.Cast<ListViewItem>().Single(i => i.Text == cat.Path).Selected = true;
                var detect = Ui.Find<Button>(f, "btnDetect");
                detect.PerformClick();
                // Cancels 300 ms into a CI-V probe of a CAT radio, which never answers; the probe
                // must stop within a second and show the cancel text.
                Ui.WaitFor(() => false, 300);
                Ui.Find<Button>(f, "btnCancel").PerformClick();
                Assert.True(Ui.WaitFor(() => detect.Enabled, 1000));
                Assert.Equal("Deteksi dibatalkan.", Ui.Find<TextBox>(f, "txtResult").Text);
            }
        }

        [Fact]
        public void DetectNeedsAnOpenablePort()
        {
            using (var radio = new Radio("/dev/ttyUSB77", "icom", "94", 19200))
            using (var f = Ui.Open())
            {
                var detect = Ui.Find<Button>(f, "btnDetect");
                var result = Ui.Find<TextBox>(f, "txtResult");
                detect.PerformClick();
                // With no row selected, the hint appears at once and no probe starts, so the
                // button stays enabled.
                Assert.StartsWith("Pilih", result.Text);
                Assert.True(detect.Enabled);

                Ui.Find<ListView>(f, "listPorts").Items.Cast<ListViewItem>().Single(i => i.Text == radio.Path).Selected = true;
                radio.Dispose(); // the port goes away, so opening it fails
                detect.PerformClick();
                Assert.True(Ui.WaitFor(() => detect.Enabled, 3000));
                // The open failure goes through the worker's catch, which logs the error and
                // reports Gagal.
                Assert.StartsWith("Gagal", result.Text);
                Assert.Contains("Error: ", Ui.Find<TextBox>(f, "txtLog").Text);
            }
        }

        [Fact]
        public void CivFramesAreSplitOnPreambleAndEnd()
        {
            // The leading 00 is dropped and the three-FE preamble opens the first frame. FE FE FD
            // gives an empty frame, and the trailing FE FE 94 has no FD end, so it yields no
            // frame.
            var bytes = new List<byte> { 0x00, 0xFE, 0xFE, 0xFE, 0xE0, 0x94, 0xFB, 0xFD, 0xFE, 0xFE, 0xFD, 0xFE, 0xFE, 0x94 };
            List<byte[]> frames = RadioProbe.ParseIcom(bytes);
            Assert.Equal(2, frames.Count);
            Assert.Equal(new byte[] { 0xE0, 0x94, 0xFB }, frames[0]);
            Assert.Empty(frames[1]);
            // A frequency of 0 is shown as a dash.
            Assert.Equal("-", RadioProbe.FormatFreq(0));
        }
    }
}
