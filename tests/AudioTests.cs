/*
 * Drives the audio tabs end to end through raw PCM files named in WINMM_IN and WINMM_OUT, and
 * checks LevelAnalyzer and AudioIn directly. Input tests write a known tone and read the meter's
 * labels, bar and spectrum. Output tests run the tone tab and analyse the file it wrote. Samples
 * are read as one stream of signed 16-bit values at 48 kHz.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace AlvaBex.Tests
{
    public class AudioTests
    {
        /// <summary>
        /// Deletes any file left from an earlier run so each test reads only what it wrote;
        /// File.Delete does nothing when the file is absent.
        /// </summary>
        static string Temp(string name)
        {
            string p = Path.Combine(Path.GetTempPath(), name);
            File.Delete(p);
            return p;
        }

        static float[] ReadPcm(string path)
        {
            byte[] b = File.ReadAllBytes(path);
            var s = new float[b.Length / 2];
            // Each pair of bytes is a signed 16-bit sample, scaled into -1..1 by dividing by
            // 32768.
            for (int i = 0; i < s.Length; i++) s[i] = BitConverter.ToInt16(b, 2 * i) / 32768f;
            return s;
        }

        /// <summary>
        /// Feeds one window of N samples, starting at from, into a fresh 48 kHz analyzer and
        /// returns its strongest frequency.
        /// </summary>
        static double Dominant(float[] s, int from)
        {
            var a = new LevelAnalyzer(48000);
            a.Add(s.Skip(from).Take(LevelAnalyzer.N).ToArray());
            return a.DominantHz;
        }

        [Fact]
        public void MeterShowsLevelAndSpectrumOfInput()
        {
            // One second of 1000 Hz at -20 dBFS RMS.
            string path = Temp("alvabex-in.raw");
            var pcm = new byte[96000];
            // An amplitude of 0.1 times the square root of 2 gives an RMS of 0.1, which is -20
            // dBFS; 48000 two-byte samples make 96000 bytes.
            for (int i = 0; i < 48000; i++) BitConverter.GetBytes((short)(Math.Sin(2 * Math.PI * 1000 * i / 48000.0) * 0.1 * Math.Sqrt(2) * 32768)).CopyTo(pcm, 2 * i);
            File.WriteAllBytes(path, pcm);
            Environment.SetEnvironmentVariable("WINMM_IN", path);
            using (var f = Ui.Open())
            {
                Ui.Find<TabControl>(f, "tabs").SelectedIndex = 1;
                var listen = Ui.Find<Button>(f, "btnListen");
                var bar = Ui.Find<LevelBar>(f, "levelBar");
                var level = Ui.Find<Label>(f, "lblLevel");
                // Runs listen and stop twice, so a restart after a stop must meter as well.
                for (int run = 0; run < 2; run++)
                {
                    listen.PerformClick();
                    Assert.Equal("Stop", listen.Text);
                    Assert.True(Ui.WaitFor(() => level.Text.Contains("Dominan 1000 Hz"), 2000));
                    // JtdxDb for this input is expected at 70, within one.
                    Assert.InRange(bar.Value, 69, 71);
                    Assert.Contains("RMS -20.0 dBFS", level.Text);
                    float[] spec = Ui.Find<SpectrumView>(f, "spectrum").Data;
                    // The expected index assumes spectrum bins start at 100 Hz and step by 25 Hz:
                    // (1000 - 100) / 25 = 36.
                    Assert.Equal((1000 - 100) / 25, Array.IndexOf(spec, spec.Max()));
                    Assert.Equal("", Ui.Find<Label>(f, "lblClip").Text);
                    listen.PerformClick();
                    Assert.Equal("Dengar", listen.Text);
                }
            }
            Environment.SetEnvironmentVariable("WINMM_IN", null);
        }

        [Fact]
        public void TuneWritesToneAtChosenFrequencyAndVolume()
        {
            string path = Temp("alvabex-tune.raw");
            Environment.SetEnvironmentVariable("WINMM_OUT", path);
            using (var f = Ui.Open())
            {
                Ui.Find<TabControl>(f, "tabs").SelectedIndex = 2;
                Ui.Find<NumericUpDown>(f, "numFreq").Value = 1200;
                var tune = Ui.Find<Button>(f, "btnTune");
                tune.PerformClick();
                // The condition is never true, so WaitFor only lets about 0.4 s of tone be
                // written.
                Ui.WaitFor(() => false, 400);
                // A change applies while it plays.
                Ui.Find<TrackBar>(f, "trkVolume").Value = 20;
                Ui.WaitFor(() => false, 400);
                tune.PerformClick();
                Assert.Equal("Tune", tune.Text);
            }
            Environment.SetEnvironmentVariable("WINMM_OUT", null);
            float[] s = ReadPcm(path);
            // Skips the first 4800 samples, which is 0.1 s at 48 kHz, before measuring.
            Assert.Equal(1200, Dominant(s, 4800));
            // Volume 50 reaches ToneOut as 0.5, and the peak is expected just under that, from
            // 0.44 to 0.46.
            Assert.InRange(s.Skip(4800).Take(4800).Max(), 0.44, 0.46);
            // The last 0.1 s was written after the volume dropped to 20, so its peak is expected
            // near 0.18.
            Assert.InRange(s.Skip(s.Length - 4800).Max(), 0.17, 0.19);
        }

        [Fact]
        public void TwoToneAlternatesEveryQuarterSecondUntilWindowCloses()
        {
            string path = Temp("alvabex-two.raw");
            Environment.SetEnvironmentVariable("WINMM_OUT", path);
            var f = Ui.Open();
            Ui.Find<TabControl>(f, "tabs").SelectedIndex = 2;
            Ui.Find<CheckBox>(f, "chkTwoTone").Checked = true;
            Ui.Find<Button>(f, "btnTune").PerformClick();
            Ui.WaitFor(() => false, 700);
            // Closing without pressing stop must end the tone; the file length is read and checked
            // again 200 ms later to show nothing more was written.
            f.Close();
            Environment.SetEnvironmentVariable("WINMM_OUT", null);
            long written = new FileInfo(path).Length;
            Ui.WaitFor(() => false, 200);
            Assert.Equal(written, new FileInfo(path).Length);
            float[] s = ReadPcm(path);
            // A quarter second is 12000 samples, so windows at 4000, 16000 and 28000 fall in the
            // first, second and third quarters: 700, 1900 and 700 Hz.
            Assert.Equal(700, Dominant(s, 4000));
            Assert.Equal(1900, Dominant(s, 16000));
            Assert.Equal(700, Dominant(s, 28000));
        }

        [Fact]
        public void ClippingNeedsMoreThanTwoSamplesNearFullScale()
        {
            // Two near-full-scale samples do not set Clipping, but three do. A silent block then
            // brings JtdxDb to 0 and RMS to -140 dBFS.
            var a = new LevelAnalyzer(48000);
            a.Add(new float[] { 0.99f, -0.99f, 0.5f });
            Assert.False(a.Clipping);
            a.Add(new float[] { 0.99f, -0.99f, 0.99f });
            Assert.True(a.Clipping);
            a.Add(new float[100]);
            Assert.Equal(0, a.JtdxDb);
            Assert.Equal(-140, a.RmsDbfs, 6);
        }

        [Fact]
        public void UnknownDeviceGivesTheOpenError()
        {
            using (var input = new AudioIn())
            {
                // Device 5 is expected not to exist; Start must throw with the open error code in
                // its message and leave IsRunning false.
                var e = Assert.Throws<Exception>(() => input.Start(5, 48000, 2400));
                Assert.StartsWith("Input audio tidak bisa dibuka (kode 2)", e.Message);
                Assert.False(input.IsRunning);
            }
        }
    }
}
