/*
 * Builds a three-tab window for finding radios on serial ports, metering an audio input and
 * playing a test tone. The port tab lists PortScanner results. Its detect button runs RadioProbe
 * on a background thread, which reports back to the UI thread through Post; cancel only sets a
 * flag that the probe polls. The input tab starts AudioIn, whose callback feeds the current
 * LevelAnalyzer while a 100 ms timer copies its results into the meter and spectrum. The tone tab
 * pushes each control change straight into ToneOut, and closing stops audio and waits briefly for
 * any probe.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;

namespace AlvaBex
{
    /// <summary>Jendela utama: port serial + deteksi radio, level input audio, dan output nada.</summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Each row's Tag holds its ComPortInfo, which StartProbe reads back to get the port name.
        /// </summary>
        readonly ListView listPorts = new ListView { Name = "listPorts", View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false, Location = new Point(8, 38), Size = new Size(744, 180) };
        readonly Button btnScan = new Button { Name = "btnScan", Text = "Scan", Location = new Point(8, 8), Width = 90 };
        readonly CheckBox chkBusy = new CheckBox { Name = "chkBusy", Text = "Cek bebas/terpakai", Checked = true, Location = new Point(110, 10), AutoSize = true };
        readonly ComboBox cmbProtocol = new ComboBox { Name = "cmbProtocol", DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(8, 228), Width = 170 };
        readonly ComboBox cmbAddress = new ComboBox { Name = "cmbAddress", DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(186, 228), Width = 170 };
        readonly Button btnDetect = new Button { Name = "btnDetect", Text = "Deteksi", Location = new Point(364, 227), Width = 90 };
        /// <summary>
        /// Enabled only while a probe runs, through SetProbing.
        /// </summary>
        readonly Button btnCancel = new Button { Name = "btnCancel", Text = "Batal", Location = new Point(462, 227), Width = 90, Enabled = false };
        readonly TextBox txtLog = new TextBox { Name = "txtLog", Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Location = new Point(8, 260), Size = new Size(368, 200) };
        readonly TextBox txtResult = new TextBox { Name = "txtResult", Multiline = true, ReadOnly = true, Location = new Point(384, 260), Size = new Size(368, 200) };

        readonly ComboBox cmbInput = new ComboBox { Name = "cmbInput", DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(8, 8), Width = 300 };
        readonly Button btnListen = new Button { Name = "btnListen", Text = "Dengar", Location = new Point(316, 7), Width = 90 };
        // The sizes are those the two controls' comments are worked out for.
        readonly LevelBar levelBar = new LevelBar { Name = "levelBar", Location = new Point(8, 44), Width = 401 };
        readonly Label lblLevel = new Label { Name = "lblLevel", Text = "-", Location = new Point(8, 86), AutoSize = true };
        readonly Label lblClip = new Label { Name = "lblClip", Text = "", ForeColor = Color.Red, Location = new Point(420, 54), AutoSize = true };
        readonly SpectrumView spectrum = new SpectrumView { Name = "spectrum", Location = new Point(8, 114), Size = new Size(680, 220) };
        /// <summary>
        /// Drives ShowLevel ten times a second and runs only while listening.
        /// </summary>
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };

        readonly ComboBox cmbOutput = new ComboBox { Name = "cmbOutput", DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(8, 8), Width = 300 };
        readonly Button btnTune = new Button { Name = "btnTune", Text = "Tune", Location = new Point(316, 7), Width = 90 };
        /// <summary>
        /// The tone range is tied to LevelAnalyzer's MinHz and MaxHz, the same constants the meter
        /// uses.
        /// </summary>
        readonly NumericUpDown numFreq = new NumericUpDown { Name = "numFreq", Minimum = (decimal)LevelAnalyzer.MinHz, Maximum = (decimal)LevelAnalyzer.MaxHz, Value = 1500, Location = new Point(110, 44), Width = 90 };
        readonly TrackBar trkVolume = new TrackBar { Name = "trkVolume", Minimum = 0, Maximum = 100, Value = 50, TickFrequency = 10, Location = new Point(104, 76), Width = 300 };
        readonly CheckBox chkTwoTone = new CheckBox { Name = "chkTwoTone", Text = "Two-tone (700/1900 Hz)", Location = new Point(8, 130), AutoSize = true };

        /// <summary>
        /// Keeps the address keys in the order their cmbAddress items are added, so a combo index
        /// maps straight back to an address byte.
        /// </summary>
        readonly List<byte> addrKeys = new List<byte>(RadioProbe.IcomModels.Keys);
        readonly AudioIn audioIn = new AudioIn();
        readonly ToneOut tone = new ToneOut();
        /// <summary>
        /// Replaced on each listen start and read from both the audio thread and the timer, hence
        /// volatile; while it is null, incoming samples are dropped.
        /// </summary>
        volatile LevelAnalyzer analyzer;
        Thread probeThread;
        /// <summary>
        /// Set by the UI on cancel or close, and polled by the probe thread through the cancel
        /// delegate.
        /// </summary>
        volatile bool cancelProbe;

        public MainForm()
        {
            Text = "SYRENIX Tools";
            ClientSize = new Size(784, 520);
            var tabs = new TabControl { Name = "tabs", Dock = DockStyle.Fill };
            tabs.TabPages.Add(Page("Port Serial dan Radio", btnScan, chkBusy, listPorts, cmbProtocol, cmbAddress, btnDetect, btnCancel, txtLog, txtResult));
            tabs.TabPages.Add(Page("Input Audio", cmbInput, btnListen, levelBar, lblClip, lblLevel, spectrum));
            tabs.TabPages.Add(Page("Output Nada", cmbOutput, btnTune, new Label { Text = "Frekuensi (Hz)", Location = new Point(8, 48), AutoSize = true }, numFreq,
                new Label { Text = "Volume", Location = new Point(8, 80), AutoSize = true }, trkVolume, chkTwoTone));
            Controls.Add(tabs);

            foreach (string c in new[] { "Port", "Nama", "Pembuat", "Chip", "VID:PID", "Status", "Catatan" })
                listPorts.Columns.Add(c, c == "Catatan" ? 220 : 90);
            // Index 0 must stay CI-V and index 1 CAT: StartProbe and the enable rule for
            // cmbAddress both test SelectedIndex == 0.
            cmbProtocol.Items.AddRange(new object[] { "Icom CI-V", "Yaesu/Kenwood CAT" });
            cmbProtocol.SelectedIndex = 0;
            foreach (byte a in addrKeys) cmbAddress.Items.Add(RadioProbe.IcomModels[a] + " (" + a.ToString("X2") + "h)");
            // Preselects the 94h entry.
            cmbAddress.SelectedIndex = addrKeys.IndexOf(0x94);
            // The address only matters for CI-V, so it is greyed out for CAT.
            cmbProtocol.SelectedIndexChanged += delegate { cmbAddress.Enabled = cmbProtocol.SelectedIndex == 0; };
            cmbInput.Items.AddRange(WinMM.InputDevices().ToArray());
            // With no devices, the combo stays unselected.
            if (cmbInput.Items.Count > 0) cmbInput.SelectedIndex = 0;
            cmbOutput.Items.AddRange(WinMM.OutputDevices().ToArray());
            if (cmbOutput.Items.Count > 0) cmbOutput.SelectedIndex = 0;

            btnScan.Click += delegate { ScanPorts(); };
            btnDetect.Click += delegate { StartProbe(); };
            btnCancel.Click += delegate { cancelProbe = true; };
            btnListen.Click += delegate { ToggleListen(); };
            btnTune.Click += delegate { ToggleTune(); };
            // ToneOut reads these fields on every buffer, so changes apply while it plays.
            numFreq.ValueChanged += delegate { tone.FrequencyHz = (float)numFreq.Value; };
            trkVolume.ValueChanged += delegate { tone.Volume = trkVolume.Value / 100f; };
            chkTwoTone.CheckedChanged += delegate { tone.TwoTone = chkTwoTone.Checked; };
            // The analyzer is fed on the audio thread; the UI only reads its latest results.
            audioIn.Samples += delegate(float[] f) { var a = analyzer; if (a != null) a.Add(f); };
            timer.Tick += delegate { ShowLevel(); };
            // Fills the port list as soon as the window first shows.
            Load += delegate { ScanPorts(); };
            FormClosing += delegate { CloseAll(); };
        }

        static TabPage Page(string text, params Control[] controls)
        {
            var p = new TabPage(text);
            p.Controls.AddRange(controls);
            return p;
        }

        /// <summary>
        /// Rebuilds the list from scratch; BeginUpdate and EndUpdate stop it repainting after every
        /// row.
        /// </summary>
        void ScanPorts()
        {
            listPorts.BeginUpdate();
            listPorts.Items.Clear();
            foreach (ComPortInfo ci in PortScanner.Scan(chkBusy.Checked))
            {
                // The VID:PID cell stays blank when no vendor ID is known, instead of showing a
                // lone colon.
                var it = new ListViewItem(new[] { ci.Port, ci.Name, ci.Manufacturer, ci.Chip, ci.Vid == "" ? "" : ci.Vid + ":" + ci.Pid, ci.Status, ci.Note }) { Tag = ci };
                listPorts.Items.Add(it);
            }
            listPorts.EndUpdate();
        }

        /// <summary>
        /// Without a selected row it only shows a hint and starts no thread, so the buttons stay
        /// enabled.
        /// </summary>
        void StartProbe()
        {
            if (listPorts.SelectedItems.Count == 0)
            {
                txtResult.Text = "Pilih dulu port di daftar.";
                return;
            }
            // Port, protocol and address are read here on the UI thread, so the worker never
            // touches the controls.
            string port = ((ComPortInfo)listPorts.SelectedItems[0].Tag).Port;
            bool civ = cmbProtocol.SelectedIndex == 0;
            byte addr = addrKeys[cmbAddress.SelectedIndex];
            cancelProbe = false;
            SetProbing(true);
            txtLog.Clear();
            txtResult.Text = "Mendeteksi radio di " + port + " ...";
            // Log lines are marshalled to the UI thread through Post; the worker itself only reads
            // cancelProbe.
            Action<string> log = s => Post(delegate { txtLog.AppendText(s + Environment.NewLine); });
            Func<bool> cancel = () => cancelProbe;
            // A probe takes up to about ten seconds, so it runs off the UI thread. Its
            // exceptions are caught here, because Program.cs's handler sees only the UI thread.
            probeThread = new Thread(delegate()
            {
                string text;
                try
                {
                    ProbeResult r = civ ? RadioProbe.ProbeIcom(port, addr, log, cancel) : RadioProbe.ProbeCat(port, log, cancel);
                    // A radio found before the cancel took effect is still reported; only a
                    // cancelled miss gets the cancel message.
                    text = cancelProbe && !r.Found ? "Deteksi dibatalkan." : Describe(r);
                }
                catch (Exception e)
                {
                    log("Error: " + e.Message);
                    text = "Gagal membuka/memakai port " + port + ": " + e.Message;
                }
                // Runs whether the probe found a radio, missed or threw, so the buttons are
                // re-enabled in every case.
                Post(delegate { txtResult.Text = text; SetProbing(false); });
            }) { IsBackground = true, Name = "RadioProbe" };
            probeThread.Start();
        }

        /// <summary>
        /// Queues m on the UI thread without waiting, so the worker never blocks on the UI.
        /// </summary>
        void Post(MethodInvoker m)
        {
            // The window may be closing while a probe still reports.
            try { if (!IsDisposed) BeginInvoke(m); }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Detect and scan are locked together while a probe runs; cancel is the only port action
        /// left enabled.
        /// </summary>
        void SetProbing(bool running)
        {
            btnDetect.Enabled = !running; btnScan.Enabled = !running;
            btnCancel.Enabled = running;
        }

        /// <summary>
        /// Builds the result text; for a miss it picks one diagnosis, checking echo first, then any
        /// data, then silence.
        /// </summary>
        static string Describe(ProbeResult r)
        {
            string nl = Environment.NewLine;
            if (r.Found)
                return "Radio ditemukan" + nl + "Protokol: " + r.Protocol + nl + "Model: " + r.Model + nl
                    + "Baud: " + r.Baud + " bps" + nl + "Stop bit: " + (r.Stop == StopBits.Two ? "2" : "1") + nl
                    + (r.Address != "" ? "Alamat CI-V: " + r.Address + "h" + nl : "")
                    + "Frekuensi: " + RadioProbe.FormatFreq(r.FreqHz);
            // An echo also counts as data, so it is checked first.
            string why = r.EchoSeen ? "Hanya echo yang terlihat: interface bekerja, tetapi radio tidak menjawab. Periksa baud CI-V dan alamat CI-V di menu radio."
                : r.AnyData ? "Ada data masuk, tetapi bukan jawaban yang sah: coba baud atau protokol lain."
                : "Tidak ada data sama sekali: periksa kabel, power radio, dan port yang dipilih.";
            return "Radio tidak ditemukan (" + r.Protocol + ")" + nl + why;
        }

        /// <summary>
        /// Stopping keeps the old analyzer and only halts the timer, so the last reading stays on
        /// screen.
        /// </summary>
        void ToggleListen()
        {
            if (audioIn.IsRunning)
            {
                audioIn.Stop();
                timer.Stop();
                btnListen.Text = "Dengar";
                return;
            }
            // Cleared before Start so that samples arriving during start-up are dropped instead of
            // reaching the previous analyzer.
            analyzer = null;
            // An error here goes to Program.cs's handler with AudioIn's own message.
            audioIn.Start(cmbInput.SelectedIndex, 48000, 2400);
            // Built from the rate AudioIn reports after starting, not from the 48000 requested. If
            // Start throws, these lines are skipped and the button keeps its text.
            analyzer = new LevelAnalyzer(audioIn.SampleRate);
            timer.Start();
            btnListen.Text = "Stop";
        }

        void ShowLevel()
        {
            // Read once, so every value in one tick comes from the same analyzer.
            var a = analyzer;
            if (a == null) return;
            levelBar.Value = a.JtdxDb;
            spectrum.Data = a.Spectrum;
            lblLevel.Text = string.Format("Level {0:0} dB   RMS {1:0.0} dBFS   Puncak {2:0.0} dBFS   Dominan {3:0} Hz", a.JtdxDb, a.RmsDbfs, a.PeakDbfs, a.DominantHz);
            lblClip.Text = a.Clipping ? "CLIPPING! Turunkan level input." : "";
            // LevelBar and SpectrumView are repainted by hand after their values change.
            levelBar.Invalidate();
            spectrum.Invalidate();
        }

        void ToggleTune()
        {
            if (tone.IsRunning)
            {
                tone.Stop();
                btnTune.Text = "Tune";
                return;
            }
            // Start takes only the device index; frequency, volume and two-tone reach ToneOut
            // through the control events.
            tone.Start(cmbOutput.SelectedIndex);
            btnTune.Text = "Stop";
        }

        /// <summary>
        /// Stops the meter timer before the audio objects are disposed, then signals any probe to
        /// cancel and waits up to three seconds for it.
        /// </summary>
        void CloseAll()
        {
            timer.Stop();
            audioIn.Dispose();
            tone.Dispose();
            cancelProbe = true;
            // A cancelled probe ends after its current step, well within this wait.
            if (probeThread != null) probeThread.Join(3000);
        }
    }
}
